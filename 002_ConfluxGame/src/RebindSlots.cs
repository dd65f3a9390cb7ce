using UnityEngine.InputSystem;

namespace Conflux.Game;

/// <summary>
/// What the settings screen offers to rebind, in the order it offers it: the four
/// Move directions, then dash, the attack and the abilities, interact, pause and inspect.
///
/// Composite parts are addressed by their index, so a slot is an action and the
/// binding's index inside it. Move's part order is the one Controls.inputactions
/// binds: up 1, down 2, left 3, right 4.
/// </summary>
public readonly struct RebindSlot
{
    public readonly string Label;
    public readonly string Action;
    public readonly int Index;

    public RebindSlot(string label, string action, int index)
    {
        Label = label;
        Action = action;
        Index = index;
    }
}

/// <summary>One binding of one action, by its index among the action's bindings.</summary>
public readonly struct BindingRef
{
    public readonly InputAction Action;
    public readonly int Index;

    public BindingRef(InputAction action, int index)
    {
        Action = action;
        Index = index;
    }
}

public static class RebindSlots
{
    /// <summary>
    /// The order here is the order on screen; each index must match the binding's position in the
    /// asset.
    /// </summary>
    public static readonly RebindSlot[] All =
    {
        new("Move up", "Move", 1),
        new("Move down", "Move", 2),
        new("Move left", "Move", 3),
        new("Move right", "Move", 4),
        new("Dash", "Dash", 0),
        new("Basic attack", "Primary", 0),
        new("Ability 1", "Secondary", 0),
        new("Ability 2", "SlotQ", 0),
        new("Ability 3", "SlotE", 0),
        new("Ultimate", "Ultimate", 0),
        new("Interact", "Interact", 0),
        new("Pause", "Cancel", 0),
        new("Inspect", "Inspect", 0),
    };

    // Another binding in the map on the same path as the given one, if any, so a
    // press is not read as two actions at once.
    public static BindingRef? ConflictWith(InputActionMap map, string action, int index)
    {
        // An unknown action name throws rather than returning no conflict.
        var owner = map.FindAction(action, throwIfNotFound: true);
        // Index must lie within the action's bindings, or this throws.
        var path = owner.bindings[index].effectivePath;
        // An unbound slot conflicts with nothing.
        if (string.IsNullOrEmpty(path)) return null;

        foreach (var other in map.actions)
        {
            if (other.name is "Point") continue; // a pointer position, not something held

            var bindings = other.bindings;
            for (var i = 0; i < bindings.Count; i++)
            {
                if (bindings[i].isComposite) continue; // a composite's parts carry the paths
                if (ReferenceEquals(other, owner) && i == index) continue;
                // Paths compare case-insensitively; the first match in map order is returned, not
                // every match.
                if (!string.Equals(bindings[i].effectivePath, path, System.StringComparison.OrdinalIgnoreCase)) continue;
                return new BindingRef(other, i);
            }
        }
        return null;
    }

    /// <summary>Whether <paramref name="binding"/> is one the settings screen offers to rebind.</summary>
    public static bool IsListed(BindingRef binding)
    {
        foreach (var slot in All)
            if (slot.Action == binding.Action.name && slot.Index == binding.Index) return true;
        return false;
    }

    /// <summary>What the settings screen shows a binding as.</summary>
    public static string LabelOf(BindingRef binding)
    {
        foreach (var slot in All)
            if (slot.Action == binding.Action.name && slot.Index == binding.Index) return slot.Label;
        // An unlisted binding falls back to its action's name, with Tree shown as Skill tree.
        return binding.Action.name == "Tree" ? "Skill tree" : binding.Action.name;
    }
}
