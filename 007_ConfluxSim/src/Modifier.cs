namespace Conflux.Sim;

/// <summary>
/// A typed stat modifier. Value is a percent fraction (0.3 = 30% for a percent stat) for
/// Increased/More kinds, or the raw amount for Flat. Scope narrows which contexts it applies to.
/// </summary>
public readonly struct Modifier
{
    // Form is last with a None default so every existing positional construction (Increased/More/
    // Flat, and the call sites that don't care about Form) is unaffected.
    private Modifier(StatId stat, ModKind kind, SimScalar value, ScopeKind scope, Element element, Element otherElement, AbilityId ability, ReactedState reaction, StatusKind status, AbilityForm form = AbilityForm.None)
    {
        // Form is the only optional argument, so existing positional calls compile unchanged and
        // get AbilityForm.None.
        Stat = stat;
        Kind = kind;
        Value = value;
        Scope = scope;
        Element = element;
        OtherElement = otherElement;
        Ability = ability;
        Reaction = reaction;
        Status = status;
        Form = form;
    }

    /// <summary>
    /// Only the tag fields that the Scope reads are meaningful; the For* helpers set the others to
    /// None.
    /// </summary>
    public readonly StatId Stat;
    public readonly ModKind Kind;
    public readonly SimScalar Value;
    public readonly ScopeKind Scope;
    public readonly Element Element;
    public readonly Element OtherElement;   // second element, used by ElementPair
    public readonly AbilityId Ability;      // used by Ability
    public readonly ReactedState Reaction;  // used by Reaction (a resolved reaction / cross-element result)
    public readonly StatusKind Status;      // used by Status (a target status that gates a damage bonus)
    public readonly AbilityForm Form;       // used by Form (cast/directed/ground forms are stored separately)

    // --- Factories -------------------------------------------------------

    public static Modifier Increased(StatId stat, SimScalar fraction) => All(stat, ModKind.Increased, fraction);
    /// <summary>
    /// Value is stored as given for every kind; a More modifier carries the multiplier itself, and
    /// how Increased, More and Flat combine is left to whoever sums them.
    /// </summary>
    public static Modifier More(StatId stat, SimScalar multiplier) => All(stat, ModKind.More, multiplier);
    public static Modifier Flat(StatId stat, SimScalar amount) => All(stat, ModKind.Flat, amount);

    /// <summary>
    /// Every factory starts unscoped, so a bare Increased/More/Flat applies to any context until a
    /// For* call narrows it.
    /// </summary>
    private static Modifier All(StatId stat, ModKind kind, SimScalar value)
        => new(stat, kind, value, ScopeKind.All, Element.None, Element.None, AbilityId.None, ReactedState.None, StatusKind.None);

    /// <summary>
    /// Each For* call replaces the whole scope and clears the other tag fields, so chaining two of
    /// them keeps only the last one rather than intersecting them.
    /// </summary>
    public Modifier ForElement(Element element) => With(ScopeKind.Element, element, Element.None, AbilityId.None, ReactedState.None, StatusKind.None);
    public Modifier ForPair(Element a, Element b) => With(ScopeKind.ElementPair, a, b, AbilityId.None, ReactedState.None, StatusKind.None);
    public Modifier ForAbility(AbilityId ability) => With(ScopeKind.Ability, Element.None, Element.None, ability, ReactedState.None, StatusKind.None);
    /// <summary>A resolved reaction / cross-element result (Plasma, Blizzard, Steam, Meltdown, …).</summary>
    public Modifier ForReaction(ReactedState reaction) => With(ScopeKind.Reaction, Element.None, Element.None, AbilityId.None, reaction, StatusKind.None);
    /// <summary>
    /// Slot 0 is treated as the basic attack; it reads only the context's Slot, never the Ability.
    /// </summary>
    public Modifier ForBasicAttack() => With(ScopeKind.BasicAttack, Element.None, Element.None, AbilityId.None, ReactedState.None, StatusKind.None);
    /// <summary>
    /// This matches slots 2 and 3 only.
    /// </summary>
    public Modifier ForQAndE() => With(ScopeKind.QAndE, Element.None, Element.None, AbilityId.None, ReactedState.None, StatusKind.None);
    /// <summary>A target status (Burn/Chill/Shocked/Blind/Brittle/Volatile) that gates a damage bonus — "more vs
    /// Chilled/Blinded/…". The status the next cast's on-hit lands on is the context a NodeStatus/Blind/Convert
    /// damage bonus reads.</summary>
    public Modifier ForStatus(StatusKind status) => With(ScopeKind.Status, Element.None, Element.None, AbilityId.None, ReactedState.None, status);
    /// <summary>Every non-Basic non-ultimate cast (slots 1-4). Build data tags these blanket modifiers
    /// "non-ultimate cast" (Damned/Inferno Eternal "50% less damage from Abilities").</summary>
    public Modifier ForAbilities() => With(ScopeKind.Abilities, Element.None, Element.None, AbilityId.None, ReactedState.None, StatusKind.None);
    /// <summary>An ability FORM: the cast form (Hailstorm → every impact pays, a rich
    /// cast sits on it) or the directed form (a Directed Ball marks for Burst and pays the post-burst rich hit). A
    /// modifier tagged with a directed form does NOT double-cash against the rich cast's same-window mark. The value
    /// CARRIES the form: a rich cast's effective form is its CastForm, exactly a directed Throw's DirectedForm —
    /// so `reaches` one tag serves both, and a cast↔directed form control is simply static aggregation ("X% more cast
    /// speed" buffs whichever form the ability fields). A None form
    /// matches nothing.</summary>
    public Modifier ForForm(AbilityForm form) => With(ScopeKind.Form, Element.None, Element.None, AbilityId.None, ReactedState.None, StatusKind.None, form);
    /// <summary>Every ultimate cast (Exuberance's spell-and-ultimates-damage side).
    /// The ability roster classifies the player's autocast ULTIMATE
    /// as a rich cast; scripted targeted ultimates stay opaque cast_direct and don't match.</summary>
    public Modifier ForUltimates() => With(ScopeKind.Ultimates, Element.None, Element.None, AbilityId.None, ReactedState.None, StatusKind.None);

    /// <summary>
    /// Stat, Kind and Value always carry over from the receiver; only the scope and its tags
    /// change, and the struct is immutable, so this returns a new value.
    /// </summary>
    private Modifier With(ScopeKind scope, Element element, Element other, AbilityId ability, ReactedState reaction, StatusKind status, AbilityForm form = AbilityForm.None)
        => new(Stat, Kind, Value, scope, element, other, ability, reaction, status, form);

    // --- Matching --------------------------------------------------------

    public bool Matches(in StatContext context) => Scope switch
    {
        ScopeKind.All => true,
        ScopeKind.Element => context.Element == Element,
        ScopeKind.ElementPair => context.Element == Element || context.Element == OtherElement,
        ScopeKind.Ability => context.Ability == Ability,
        ScopeKind.Reaction => context.Reaction != ReactedState.None
            && (context.Reaction == Reaction
                || (context.Reaction == ReactedState.Conflux
                    && (Reaction == ReactedState.Plasma || Reaction == ReactedState.Steam || Reaction == ReactedState.Blizzard))),
        ScopeKind.BasicAttack => context.Slot == 0,
        ScopeKind.QAndE => context.Slot == 2 || context.Slot == 3,
        ScopeKind.Status => context.Status != StatusKind.None && context.Status == Status,
        ScopeKind.Abilities => UltimateRules.IsAbilityCast(context.Slot, context.Ability),
        ScopeKind.Form => Form != AbilityForm.None && AbilityForms.Of(context.Ability) == Form,
        ScopeKind.Ultimates => UltimateCatalog.IsUltimate(context.Ability),
        _ => false,
    };
}
