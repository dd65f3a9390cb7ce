using System;
using Conflux.Sim;

namespace Conflux.Game;

/// <summary>
/// The local-only choices behind optional floating text. Off hides these labels;
/// the simulation still emits the events.
/// </summary>
public static class FloatingTextRules
{
    /// <summary>
    /// Self needs a real local player id; 0 or below never matches, so Self then shows nothing.
    /// </summary>
    public static bool Shows(FloatingTextVisibility mode, int owner, int localPlayer) =>
        mode == FloatingTextVisibility.On ||
        (mode == FloatingTextVisibility.Self && localPlayer > 0 && owner == localPlayer);

    /// <summary>The simulation names a hit by its dealer; an effect's own tick is 0.</summary>
    public static int DamageOwner(in SimEvent hit, Func<int, EffectState?>? findEffect) =>
        hit.Owner != 0 ? hit.Owner : findEffect?.Invoke(hit.Other)?.OwnerId ?? 0;

    /// <summary>
    /// A reaction may have no named player. Self shows it when an effect or orbit
    /// involved in it belongs to the local player; a reaction owned by -2 never
    /// shows in Self mode.
    /// </summary>
    public static bool ShowsReaction(
        FloatingTextVisibility mode,
        in SimEvent reaction,
        int localPlayer,
        Func<int, EffectState?>? findEffect,
        Func<int, int>? findOrbitOwner)
    {
        if (mode == FloatingTextVisibility.On) return true;
        // Off and any unknown mode hide the reaction.
        if (mode != FloatingTextVisibility.Self || localPlayer <= 0 || reaction.Owner == -2) return false;
        if (reaction.Owner != 0) return reaction.Owner == localPlayer;
        return Owner(reaction.Subject, findEffect, findOrbitOwner) == localPlayer ||
               Owner(reaction.Other, findEffect, findOrbitOwner) == localPlayer;
    }

    /// <summary>
    /// An effect's owner wins; the orbit lookup is asked only when no effect has that id, and id 0
    /// never looks anything up.
    /// </summary>
    static int Owner(int id, Func<int, EffectState?>? findEffect, Func<int, int>? findOrbitOwner) =>
        id == 0 ? 0 : findEffect?.Invoke(id)?.OwnerId ?? findOrbitOwner?.Invoke(id) ?? 0;
}
