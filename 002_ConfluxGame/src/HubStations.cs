using Conflux.Sim;

namespace Conflux.Game;

/// <summary>
/// The hub: one place per class, waiting. The rule that emerged from the pilot was that anything
/// with an effect waits to be used, and this is that rule at its least negotiable. Answered off an
/// ordinary pickup — E where you already stand, like everything else — and the way out waits too.
///
/// Each pedestal's station is the class it answers for. Until characters are chosen, a pedestal
/// tunes a class: free, no alternate energy, and it says which class it is before you answer for
/// it.
/// </summary>
public static class HubStations
{
    /// <summary>The enclosure reads as its doorway — not as five unexplained box prompts at its back. A world word should name something the player can
    /// enter and leave; keeping it beside the host boundary is its acceptable pre-preview dependency. This is the consulted word, not a guess.</summary>
    public const string RiftName = "Rift";
    /// <summary>The training chamber's own doorway, and what its gateway panel says. A gateway is an occupied lane, so it needs a name distinct from the
    /// enclosure it sits beside — the hub's first, and until now its only, lane that isn't the rift. Consulted, named with
    /// identity-system's <c>Skirmish</c> answered for at this panel: a place to be alone and work.</summary>
    public const string PracticeName = "Practice";

    /// <summary>Which zone a station stands in: 0 for the rift's room, 1 for the training room, -1 for every other station.</summary>
    public static int ZoneOf(Station station)
    {
        // Only the two doorways have zones; pedestals, waystone, ledger and other stations all
        // report -1.
        switch (station.Kind)
        {
            case HubPromptKind.Rift: return 0;
            case HubPromptKind.Practice: return 1;
            default: return -1;
        }
    }

    /// <summary>
    /// Every station in the hub, in hint order:
    /// <c>Pick a class · Waystone · Ledger · Rift · Practice</c> (RiftRoomLayout).
    /// </summary>
    public static readonly Station[] All =
    {
        new Station(HubPromptKind.Pedestal, ClassId.Pyromancer, "Pyromancer"),
        new Station(HubPromptKind.Pedestal, ClassId.Cryomancer, "Cryomancer"),
        new Station(HubPromptKind.Pedestal, ClassId.Stormcaller, "Stormcaller"),
        new Station(HubPromptKind.Waystone, ClassId.Pyromancer, "Waystone"),
        new Station(HubPromptKind.Ledger, ClassId.Pyromancer, "Ledger"),
        new Station(HubPromptKind.Rift, ClassId.Pyromancer, RiftName),
        new Station(HubPromptKind.Practice, ClassId.Pyromancer, PracticeName),
        // The companion station, and the doorway to choosing yours.
        new Station(HubPromptKind.Companions, ClassId.Pyromancer, "Companions"),
        new Station(HubPromptKind.Wardrobe, ClassId.Pyromancer, "Wardrobe"),
    };

    /// <summary>
    /// Stations are matched by Kind and Class only; Name is display text.
    /// </summary>
    public readonly struct Station
    {
        public readonly HubPromptKind Kind;
        /// <summary>Pedestals and waystones tune one class; the rift is class-agnostic (ClassId.Pyromancer).</summary>
        public readonly ClassId Class;
        public readonly string Name;

        public Station(HubPromptKind kind, ClassId cls, string name)
        {
            Kind = kind;
            Class = cls;
            Name = name;
        }
    }
}
