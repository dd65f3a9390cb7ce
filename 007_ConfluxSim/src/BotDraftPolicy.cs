namespace Conflux.Sim;


/// <summary>
/// Draft choices shared by the single-player and room-bot policies. The table stays an advisory prior;
/// the callers apply their own vetoes.
/// </summary>
public static class BotDraftPolicy
{
    /// <summary>Stated builds, in a fixed order shared by every event and seat.</summary>
    public static readonly BotTheme[] Themes =
    {
        BotTheme.SingleTarget, BotTheme.AreaClear, BotTheme.CrowdControl, BotTheme.Support
    };

    /// <summary>The stated build as words.</summary>
    public static string Title(BotTheme theme) => theme switch
    {
        BotTheme.SingleTarget => "Single target",
        BotTheme.AreaClear => "Area clear",
        BotTheme.CrowdControl => "Crowd control",
        BotTheme.Support => "Support",
        _ => "Auto",
    };

    /// <summary>Ordered item table; the caller walks it with its own taken/owned vetoes.</summary>
    public static RelicId[][] Items(BotTheme theme) => ThemeItems[theme is >= BotTheme.SingleTarget and <= BotTheme.Support ? (int)theme - 1 : 1];

    /// <summary>
    /// Rank only a card's fit for the stated build. Positive is a real preference; zero defers to
    /// the caller's ordinary fallback order, so an unstated bot still means what it always did.
    /// </summary>
    public static int PickCard(RunPlayer m, BotTheme theme, bool hurt = false)
    {
        // Score starts below any real score so the first dealt card always wins; an empty hand
        // returns slot 0 with score untouched, and ties keep the lowest slot because only a
        // strictly higher score replaces it.
        int best = 0, score = int.MinValue;
        // Three held abilities counts as a full spellbook, the same limit Refit uses; a full book
        // tilts ties toward tier-ups over new facets.
        bool full = m.Spellbook.Count >= 3;
        for (int i = 0; i < m.Hand.Length; i++)
            if (m.Hand[i].Kind != CardKind.None && Score(m.Hand[i], theme, hurt, full) is var points && points > score)
            {
                best = i;
                score = points;
            }

        return best;
    }

    /// <summary>
    /// A newly taken ultimate invests into the bot's stated plan when the second facet fits it
    /// better than the base facet.
    /// </summary>
    public static int PickUltimateFacet(RunPlayer member, BotTheme theme)
    {
        // Ties keep the base facet: the second facet is taken only when it strictly beats the
        // first for this theme.
        var target = UltimateCatalog.FacetThemes(member.Ultimate, 2);
        return target.For(theme) > UltimateCatalog.FacetThemes(member.Ultimate, 1).For(theme) ? 2 : 1;
    }

    /// <summary>
    /// Fit is scaled by three so one point of theme fit outweighs the +1/+2 kind bonus; with zero
    /// fit a new ability (2) still beats a new facet (1), and a heal only counts when hurt.
    /// </summary>
    private static int Score(Card card, BotTheme theme, bool hurt, bool full) => card.Kind switch
    {
        // A new loadout slot lands in the stated build's line.
        CardKind.NewAbility => FacetCatalog.AbilityThemes(card.Ability).For(theme) * 3 + 2,
        CardKind.NewFacet => FacetCatalog.Get(card.Facet).Themes.For(theme) * 3 + 1,
        CardKind.TierUp => FacetCatalog.Get(card.Facet).Themes.For(theme) * 3 + (full ? 2 : 1),
        CardKind.Heal => hurt ? 1 : 0,
        _ => 0,
    };

    /// <summary>
    /// Deal the seat's build without repeats while the four seats can still differ, entirely off
    /// the room seed.
    /// </summary>
    public static BotTheme Assign(int runSeed, int seat, int taken)
    {
        // Count the builds no earlier seat has taken; taken is a bitmask built with Bit.
        int left = 0;
        foreach (var theme in Themes)
            if ((taken & Bit(theme)) == 0) left++;
        // Seed mixes run seed and seat so each seat draws its own value, yet every peer derives
        // the same one. Once all four are taken, left is zero and the pick falls back to the full
        // list, allowing repeats.
        var pick = (int)(new SimRandom(runSeed ^ (seat * unchecked((int)0x9E3779B1)) ^ unchecked((int)0x5BD1E995)).NextUInt() % (uint)(left == 0 ? Themes.Length : left));
        // Walk the same order again, counting down only over eligible builds, so pick indexes the
        // pick-th free build.
        foreach (var theme in Themes)
            if (left == 0 || (taken & Bit(theme)) == 0)
                if (pick-- == 0) return theme;

        // Reached only if the count and the walk disagree; keeps the result a stated build.
        return Themes[0];
    }

    /// <summary>
    /// Shifts by the enum value itself, so None and each theme each own a distinct bit.
    /// </summary>
    public static int Bit(BotTheme theme) => 1 << (int)theme;

    /// <summary>
    /// Once the spellbook is full a stated build yields to what the bot has become; one still
    /// filling the line keeps it.
    /// </summary>
    public static BotTheme Refit(RunPlayer m, BotTheme current) => m.Spellbook.Count >= 3 ? Dominant(m, current) : current;

    public static BotTheme Dominant(RunPlayer m, BotTheme current = BotTheme.None)
    {
        // Stays None when every weight is zero, since only a weight strictly above zero can
        // replace it.
        var best = BotTheme.None;
        var score = 0;
        foreach (var theme in Themes)
        {
            var weight = Weight(m, theme);
            // On a tie the current build wins, but only with positive weight; otherwise the
            // earlier theme in Themes keeps it.
            if (weight > score || (weight == score && weight > 0 && theme == current)) { best = theme; score = weight; }
        }

        return best;
    }

    private static int Weight(RunPlayer m, BotTheme theme)
    {
        var weight = 0;
        // Abilities and equipped facets add equally; empty facet slots are skipped.
        foreach (var id in m.Spellbook) weight += FacetCatalog.AbilityThemes(id).For(theme);
        foreach (var facet in m.Facets)
            if (facet != FacetId.None) weight += FacetCatalog.Get(facet).Themes.For(theme);

        return weight;
    }

    /// <summary>
    /// Score one atlas node from what the bot actually is, in the same spirit as the card score: the
    /// element/form the node keys on and the player already uses, a reaction the kit can trigger, a
    /// status its kit can apply, the stats its stated theme leans on -- plus a flat value for raw
    /// progression, the one thing that is never a wrong place to put a point.
    /// </summary>
    public static int TreeScore(SkillNode node, RunPlayer m, BotTheme theme)
    {
        var score = 0;
        foreach (var mod in node.Modifiers)
        {
            // Progression is never negative, always available: the floor under every fit.
            score += 2;

            // Stats every archetype leans on: raw hull, movement, dash recharge, damage taken,
            // ultimate cooldown recovery and the duration of a timed ultimate.
            if (mod.Stat is StatId.MaxHealth or StatId.MoveSpeed or StatId.DashRecharge or StatId.DamageTaken)
                score += 4;
            // Duration only counts when scoped to ultimates; other durations get just the floor
            // and any theme bonus.
            if (mod.Stat == StatId.UltimateCooldownRecovery
                || (mod.Stat == StatId.Duration && mod.Scope == ScopeKind.Ultimates))
                score += 4;

            // A stat the current theme lives on, own or not.
            if (ThemeStat(theme, mod.Stat)) score += 3;

            switch (mod.Scope)
            {
                case ScopeKind.Element:
                    if (Holds(m, mod.Element)) score += 6;
                    break;
                case ScopeKind.ElementPair:
                    // Each side of the pair counts on its own, so half a match still earns 3 and a
                    // full match equals a single-element node at 6.
                    score += (Holds(m, mod.Element) ? 3 : 0) + (Holds(m, mod.OtherElement) ? 3 : 0);
                    break;
                case ScopeKind.Reaction:
                    if (Reacts(m, mod.Reaction)) score += 6;
                    break;
                case ScopeKind.Status:
                    if (Applies(m, mod.Status)) score += 6;
                    break;
                case ScopeKind.Ability:
                    // A node for an ability the kit already carries.
                    if (Kits.Position(m, mod.Ability) >= 0) score += 4;
                    break;
                case ScopeKind.Form:
                    // A form node counts only when a held kit member has that form.
                    if (mod.Form != AbilityForm.None && HoldsForm(m, mod.Form)) score += 6;
                    break;
            }
        }

        return score;
    }

    /// <summary>The stat a theme lives on.</summary>
    private static bool ThemeStat(BotTheme theme, StatId stat) => (theme, stat) switch
    {
        (BotTheme.SingleTarget, StatId.DirectDamage or StatId.HitDamageVsStatus)
            or (BotTheme.AreaClear, StatId.Area or StatId.ReactionDamage)
            or (BotTheme.CrowdControl, StatId.StatusEffect or StatId.StatusSeconds) => true,
        (BotTheme.Support, StatId.MaxHealth or StatId.DamageTaken or StatId.CooldownRecovery) => true,
        _ => false,
    };

    private static bool Holds(RunPlayer m, Element element)
    {
        // None never counts as held, so unscoped element modifiers earn nothing.
        if (element == Element.None) return false;
        if (ClassCatalog.Get(m.Class).Element == element) return true;
        foreach (var id in m.Spellbook)
            if (AbilityCatalog.Get(id).Element == element) return true;

        return false;
    }

    private static bool HoldsForm(RunPlayer m, AbilityForm form)
    {
        foreach (var id in m.Spellbook)
            if (AbilityForms.Of(id) == form) return true;

        return false;
    }

    private static bool Reacts(RunPlayer m, ReactedState reaction)
    {
        // The class element pairs with every ability; abilities then pair with each other once
        // each, order-independently.
        var left = ClassCatalog.Get(m.Class).Element;
        for (var i = 0; i < m.Spellbook.Count; i++)
        {
            var element = AbilityCatalog.Get(m.Spellbook[i]).Element;
            if (Pairs(left, element, reaction)) return true;

            for (var j = i + 1; j < m.Spellbook.Count; j++)
                if (Pairs(element, AbilityCatalog.Get(m.Spellbook[j]).Element, reaction)) return true;
        }

        return false;
    }

    private static bool Pairs(Element a, Element b, ReactedState reaction)
        => a != Element.None && b != Element.None && a != b && ReactionRules.For(a, b) == reaction;

    /// <summary>The preconditions that make the stated status reachable from the bot's own kit.</summary>
    private static bool Applies(RunPlayer m, StatusKind status) => status switch
    {
        StatusKind.Burn => Holds(m, Element.Fire),
        StatusKind.Chill => Holds(m, Element.Frost),
        StatusKind.Shocked => Holds(m, Element.Storm),
        StatusKind.Blind => Reacts(m, ReactedState.Steam),
        StatusKind.Volatile => Reacts(m, ReactedState.Plasma),
        StatusKind.Brittle => Reacts(m, ReactedState.Blizzard),
        _ => false,
    };

    /// <summary>
    /// One ordered candidate list per theme: every archetype reads the same table shape,
    /// only its vetoes and choices differ.
    /// </summary>
    private static readonly RelicId[][][] ThemeItems =
    {
        new[] // SingleTarget
        {
            new[] { RelicId.OverchargeRod, RelicId.FarLens, RelicId.SigilOfRecovery },
            new[] { RelicId.StormHeart, RelicId.BlizzardPrism, RelicId.RimeHeart, RelicId.EmberHeart,
                    RelicId.PlasmaPrism, RelicId.SteamPrism },
            new[] { RelicId.StormTreads, RelicId.SprintersLaces, RelicId.SwiftWraps },
            new[] { RelicId.LastBreath, RelicId.PhantomVeil, RelicId.WardStone },
        },
        new[] // AreaClear
        {
            new[] { RelicId.SigilOfRecovery, RelicId.NearLens, RelicId.EchoStone, RelicId.OverchargeRod },
            new[] { RelicId.EmberHeart, RelicId.PlasmaPrism, RelicId.SteamPrism, RelicId.StormHeart,
                    RelicId.RimeHeart, RelicId.BlizzardPrism },
            new[] { RelicId.EmberTreads, RelicId.SwiftWraps, RelicId.SprintersLaces },
            new[] { RelicId.BloodVial, RelicId.WardStone, RelicId.IronCharm },
        },
        new[] // CrowdControl
        {
            new[] { RelicId.NearLens, RelicId.OverchargeRod, RelicId.SigilOfRecovery },
            new[] { RelicId.RimeHeart, RelicId.BlizzardPrism, RelicId.SteamPrism, RelicId.StormHeart,
                    RelicId.EmberHeart, RelicId.PlasmaPrism },
            new[] { RelicId.FrostTreads, RelicId.SprintersLaces },
            new[] { RelicId.IronCharm, RelicId.FrostShell, RelicId.WardStone },
        },
        new[] // Support
        {
            new[] { RelicId.ConductorsBaton, RelicId.SigilOfRecovery, RelicId.NearLens },
            new[] { RelicId.BlizzardPrism, RelicId.SteamPrism, RelicId.RimeHeart, RelicId.EmberHeart,
                    RelicId.StormHeart, RelicId.PlasmaPrism },
            new[] { RelicId.RallyBoots, RelicId.FrostTreads, RelicId.EmberTreads },
            new[] { RelicId.WardStone, RelicId.FrostShell, RelicId.PhantomVeil },
        },
    };
}
