namespace Conflux.Sim;

/// <summary>What an ultimate is for, as the bot sees it: picked per slot — the
/// staff ultimate and the hat ultimate are different kits and want different
/// ground.</summary>
public enum BotTheme {
    /// <summary>Not for us: the facets pick something else, or it is a
    /// consumable. Held, never cast.</summary>
    None,
    /// <summary>One worthwhile target: stand on it and pay (Stormline, the
    /// Storm Eye — its easy font target).</summary>
    SingleTarget,
    /// <summary>An area that wants clearing: concentrate in range, then pay
    /// (Firestorm, the nova, Ice Age, Overdrive, Soulshock — the thinning one).</summary>
    AreaClear,
    /// <summary>An area that wants the pack NOT cleared: bait it together
    /// (Polarity — the Convergence fills on a settled pack).</summary>
    CrowdControl,
    /// <summary>An effigy to claim: stand on it, then overlap its owner's reaction (Frozen Idol).</summary>
    Support,
}
