namespace Conflux.Sim;

/// <summary>
/// What a modifier is tagged against — the element (and ability) of whatever the stat is being
/// consulted for. Scope ElementPair matches if Element is either of the pair's two elements. A
/// Status modifier (the "more damage vs Chilled/Blinded/…" motes) fires only on a context
/// carrying the matching status.
/// </summary>
public readonly struct StatContext
{
    /// <summary>
    /// Slot defaults to -1, which matches neither BasicAttack (slot 0) nor QAndE (slots 2 and 3),
    /// so a context built without a slot never meets slot-scoped modifiers.
    /// </summary>
    public StatContext(Element element, AbilityId ability = AbilityId.None, int slot = -1, ReactedState reaction = ReactedState.None, StatusKind status = StatusKind.None)
    {
        // Every field is copied as given; the constructor does not validate or normalize any of
        // them.
        Element = element;
        Ability = ability;
        Slot = slot;
        Reaction = reaction;
        Status = status;
    }

    /// <summary>
    /// Element and Ability default to None; ElementPair matches when Element equals either of the
    /// pair's two elements.
    /// </summary>
    public readonly Element Element;
    public readonly AbilityId Ability;
    public readonly int Slot;
    public readonly ReactedState Reaction; // the resolved reaction this damage represents (None off a reaction)
    public readonly StatusKind Status;     // the target's status for this hit (None off a targeted-status hit)

    /// <summary>A context that carries a resolved reaction (Plasma/Blizzard/Steam/Meltdown) and nothing else.</summary>
    public static StatContext ForReaction(ReactedState reaction) => new(Element.None, AbilityId.None, -1, reaction);
    /// <summary>A context that carries only a status — the gate for a NodeStatus/Blind/Convert damage bonus.</summary>
    public static StatContext ForStatus(StatusKind status) => new(Element.None, AbilityId.None, -1, ReactedState.None, status);
    /// <summary>
    /// This carries no element, ability, reaction or status and slot -1, so only All-scoped
    /// modifiers match it, together with any Element-, Ability- or Form-scoped one whose tag equals
    /// the None value of its field.
    /// </summary>
    public static readonly StatContext None = new(Element.None);
}
