/*
 * Builds a fixed, static roster of relics, each with exactly three tiers, and lets callers list it
 * or look a relic up by id. Every entry in the table is built through the Def helper, either
 * directly or through Charm, which itself calls Def. Def fixes the slot and packs three TierDef
 * objects. Each TierDef comes from T, which pairs an array of modifier rows, built with M or the
 * shared NoMods, with an optional RuleId and up to three rule parameters. Lookups walk the same
 * array that All exposes, so table order is also lookup order.
 */
using System;
using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>
/// One tier's effect: flat modifier rows, plus an optional named rule for
/// behaviour no row can express.
/// </summary>
public sealed class TierDef
{
    /// <summary>None: the tier is just its rows. Named rules carry their shape in A/B/C.</summary>
    public RuleId Rule;
    /// <summary>
    /// Rule parameters whose meaning depends on Rule; any that T is not given stay at
    /// default(SimScalar), and rule-only tiers here pass them in A, B, C order.
    /// </summary>
    public SimScalar A, B, C;
    /// <summary>
    /// Starts as an empty array, so a TierDef built without rows has an empty list rather than
    /// null.
    /// </summary>
    public Modifier[] Modifiers = new Modifier[0];
}

/// <summary>Data for one relic across its three tiers.</summary>
public sealed class RelicDef
{
    /// <summary>
    /// Def always builds exactly this many tiers, so valid arguments to Tier run from 1 to 3.
    /// </summary>
    public const int TierCount = 3;

    public RelicId Id;
    public string Name;
    /// <summary>Where it fits. Fixed per relic, not per run.</summary>
    public EquipSlot Slot;
    /// <summary>
    /// Index 0 holds tier 1, so Tier(1) reads Tiers[0]; Tier(0) or Tier(4) on a three-element array
    /// throws IndexOutOfRangeException.
    /// </summary>
    public TierDef[] Tiers;

    /// <summary>Tier is 1-based, as the player experiences it.</summary>
    public TierDef Tier(int tier) => Tiers[tier - 1];
}

/// <summary>
/// The relic roster. Flat table pattern: add a row, not a class.
/// </summary>
public static class RelicCatalog
{
    /// <summary>
    /// One empty array, shared by every tier whose effect comes only from its named rule.
    /// </summary>
    private static readonly Modifier[] NoMods = new Modifier[0];

    /// <summary>
    /// Leaves Rule at None and the parameters at default unless given, so a pure-modifier tier is
    /// just T(M(...)) and a rule tier lists only the parameters it uses.
    /// </summary>
    private static TierDef T(Modifier[] modifiers, RuleId rule = RuleId.None, SimScalar a = default, SimScalar b = default, SimScalar c = default)
    {
        return new TierDef { Modifiers = modifiers, Rule = rule, A = a, B = b, C = c };
    }

    /// <summary>
    /// Returns the params array as is, letting a table row write its modifier rows inline; each
    /// call with arguments gets its own new array from C#.
    /// </summary>
    private static Modifier[] M(params Modifier[] modifiers)
    {
        return modifiers;
    }

    /// <summary>
    /// Every row yields three tiers through Def or Charm. Rows are not grouped by slot, and lookups
    /// scan in this order, so if an id appeared twice the first row would win. Several rows reuse
    /// the same raw SimScalar values across tiers; a tier that repeats the previous tier's rows
    /// usually differs by the named rule and parameters it adds.
    /// </summary>
    private static readonly RelicDef[] Defs =
    {
        Def(
            RelicId.EmberTreads,
            "Ember Treads",
            EquipSlot.Boots,
            T(NoMods, RuleId.EmberTreads, SimScalar.FromRaw(12884901888L)),
            T(NoMods, RuleId.EmberTreads, SimScalar.FromRaw(12884901888L), SimScalar.One),
            T(NoMods, RuleId.EmberTreads, SimScalar.FromRaw(12884901888L), SimScalar.One,
                SimScalar.One)),

        Def(
            RelicId.FrostShell,
            "Frost Talisman",
            EquipSlot.Amulet,
            T(NoMods, RuleId.FrostShell, SimScalar.One, SimScalar.FromRaw(12884901888L)),
            T(NoMods, RuleId.FrostShell, SimScalar.Two, SimScalar.FromRaw(12884901888L)),
            T(NoMods, RuleId.FrostShell, SimScalar.Two, SimScalar.FromRaw(21474836480L))),

        Def(
            RelicId.StormTreads,
            "Storm Treads",
            EquipSlot.Boots,
            T(NoMods, RuleId.StormTreads, SimScalar.FromRaw(12884901888L)),
            T(NoMods, RuleId.StormTreads, SimScalar.FromRaw(12884901888L), SimScalar.One),
            T(NoMods, RuleId.StormTreads, SimScalar.FromRaw(12884901888L), SimScalar.One,
                SimScalar.One)),

        Def(
            RelicId.BloodVial,
            "Blood Locket",
            EquipSlot.Amulet,
            T(NoMods, RuleId.BloodVial, SimScalar.FromRaw(858993472L), SimScalar.FromRaw(34359738368L)),
            T(NoMods, RuleId.BloodVial, SimScalar.FromRaw(1288490240L), SimScalar.FromRaw(34359738368L)),
            T(NoMods, RuleId.BloodVial, SimScalar.Half, SimScalar.FromRaw(17179869184L))),

        Def(
            RelicId.SigilOfRecovery,
            "Quickening Wand",
            EquipSlot.Focus,
            T(M(Modifier.More(StatId.CooldownRecovery, SimScalar.FromRaw(4939212288L)).ForAbilities())),
            T(M(Modifier.More(StatId.CooldownRecovery, SimScalar.FromRaw(5583457280L)).ForAbilities())),
            T(M(Modifier.More(StatId.CooldownRecovery, SimScalar.FromRaw(5583457280L)).ForAbilities()),
                RuleId.WandReset, SimScalar.FromRaw(858993472L))),

        Charm(RelicId.PlasmaPrism, "Plasma Prism", StatusKind.Volatile,
            SimScalar.FromRaw(4939212288L), SimScalar.FromRaw(5583457280L),
            SimScalar.FromRaw(6227702784L), SimScalar.FromRaw(5583457280L)),

        Def(
            RelicId.LastBreath,
            "Last Breath Locket",
            EquipSlot.Amulet,
            T(NoMods, RuleId.LastBreath, SimScalar.One, SimScalar.Zero),
            T(NoMods, RuleId.LastBreath, SimScalar.One, SimScalar.One),
            T(NoMods, RuleId.LastBreath, SimScalar.Two, SimScalar.One)),

        Def(
            RelicId.EchoStone,
            "Echo Orb",
            EquipSlot.Focus,
            T(NoMods, RuleId.EchoStone, SimScalar.FromRaw(21474836480L), SimScalar.One),
            T(NoMods, RuleId.EchoStone, SimScalar.FromRaw(12884901888L), SimScalar.One),
            T(NoMods, RuleId.EchoStone, SimScalar.FromRaw(12884901888L), SimScalar.Two)),
        Def(
            RelicId.FarLens,
            "Far Lens",
            EquipSlot.Focus,
            T(NoMods, RuleId.FarLens, SimScalar.FromRaw(1288490240L)),
            T(NoMods, RuleId.FarLens, SimScalar.FromRaw(2576980480L)),
            T(NoMods, RuleId.FarLens, SimScalar.One)),

        Def(
            RelicId.OverchargeRod,
            "Overcharge Rod",
            EquipSlot.Focus,
            T(M(Modifier.More(StatId.Damage, SimScalar.FromRaw(4939212288L)).ForAbilities())),
            T(M(Modifier.More(StatId.Damage, SimScalar.FromRaw(5583457280L)).ForAbilities())),
            T(M(Modifier.More(StatId.Damage, SimScalar.FromRaw(5583457280L)).ForAbilities()),
                RuleId.OverchargeCrit, SimScalar.FromRaw(1288490240L))),

        Def(
            RelicId.NearLens,
            "Near Lens",
            EquipSlot.Focus,
            T(NoMods, RuleId.NearLens, SimScalar.FromRaw(1288490240L)),
            T(NoMods, RuleId.NearLens, SimScalar.FromRaw(2576980480L)),
            T(NoMods, RuleId.NearLens, SimScalar.One)),
        Def(
            RelicId.ConductorsBaton,
            "Conductor's Baton",
            EquipSlot.Focus,
            T(NoMods, RuleId.ConductorsBaton, SimScalar.FromRaw(257698032L)),
            T(NoMods, RuleId.ConductorsBaton, SimScalar.FromRaw(515396064L)),
            T(NoMods, RuleId.ConductorsBaton, SimScalar.FromRaw(1030792128L))),

        Charm(RelicId.EmberHeart, "Ember Heart", StatusKind.Burn,
            SimScalar.FromRaw(4724464128L), SimScalar.FromRaw(5153960960L),
            SimScalar.FromRaw(5583457280L), SimScalar.FromRaw(5153960960L)),
        Charm(RelicId.RimeHeart, "Rime Heart", StatusKind.Chill,
            SimScalar.FromRaw(4724464128L), SimScalar.FromRaw(5153960960L),
            SimScalar.FromRaw(5583457280L), SimScalar.FromRaw(5153960960L)),
        Charm(RelicId.StormHeart, "Storm Heart", StatusKind.Shocked,
            SimScalar.FromRaw(4724464128L), SimScalar.FromRaw(5153960960L),
            SimScalar.FromRaw(5583457280L), SimScalar.FromRaw(5153960960L)),
        Charm(RelicId.SteamPrism, "Steam Prism", StatusKind.Blind,
            SimScalar.FromRaw(4939212288L), SimScalar.FromRaw(5583457280L),
            SimScalar.FromRaw(6227702784L), SimScalar.FromRaw(5583457280L)),
        Charm(RelicId.BlizzardPrism, "Blizzard Prism", StatusKind.Brittle,
            SimScalar.FromRaw(4939212288L), SimScalar.FromRaw(5583457280L),
            SimScalar.FromRaw(6227702784L), SimScalar.FromRaw(5583457280L)),

        Def(
            RelicId.FrostTreads,
            "Frost Treads",
            EquipSlot.Boots,
            T(NoMods, RuleId.FrostTreads, SimScalar.FromRaw(12884901888L)),
            T(NoMods, RuleId.FrostTreads, SimScalar.FromRaw(12884901888L), SimScalar.One),
            T(NoMods, RuleId.FrostTreads, SimScalar.FromRaw(12884901888L), SimScalar.One,
                SimScalar.One)),
        Def(
            RelicId.SwiftWraps,
            "Swift Wraps",
            EquipSlot.Boots,
            T(M(Modifier.More(StatId.MoveSpeed, SimScalar.FromRaw(4724464128L)))),
            T(M(Modifier.More(StatId.MoveSpeed, SimScalar.FromRaw(5153960960L)))),
            T(M(Modifier.More(StatId.MoveSpeed, SimScalar.FromRaw(5153960960L))),
                RuleId.SwiftWraps)),

        Def(
            RelicId.SprintersLaces,
            "Sprinter's Laces",
            EquipSlot.Boots,
            T(M(Modifier.More(StatId.DashRecharge, SimScalar.FromRaw(5153960960L)))),
            T(M(Modifier.More(StatId.DashRecharge, SimScalar.FromRaw(6012954112L)))),
            T(M(Modifier.More(StatId.DashRecharge, SimScalar.FromRaw(6012954112L)),
                Modifier.Flat(StatId.DashCharges, SimScalar.One)))),

        Def(
            RelicId.RallyBoots,
            "Rally Boots",
            EquipSlot.Boots,
            T(NoMods, RuleId.RallyBoots, SimScalar.FromRaw(4724464128L), SimScalar.One),
            T(NoMods, RuleId.RallyBoots, SimScalar.FromRaw(5153960960L), SimScalar.One),
            T(NoMods, RuleId.RallyBoots, SimScalar.FromRaw(5153960960L), SimScalar.FromRaw(4724464128L))),

        Def(
            RelicId.IronCharm,
            "Iron Pendant",
            EquipSlot.Amulet,
            T(M(Modifier.More(StatId.DamageTaken, SimScalar.FromRaw(3865470464L)))),
            T(M(Modifier.More(StatId.DamageTaken, SimScalar.FromRaw(3435973888L)))),
            T(M(Modifier.More(StatId.DamageTaken, SimScalar.FromRaw(3435973888L))),
                RuleId.IronPendantLow, SimScalar.Half, SimScalar.FromRaw(1288490240L))),

        Def(
            RelicId.WardStone,
            "Ward Gem",
            EquipSlot.Amulet,
            T(NoMods, RuleId.WardGem, SimScalar.FromRaw(429496736L)),
            T(NoMods, RuleId.WardGem, SimScalar.FromRaw(858993472L)),
            T(NoMods, RuleId.WardGem, SimScalar.FromRaw(858993472L), SimScalar.One)),
        Def(
            RelicId.PhantomVeil,
            "Phantom Talisman",
            EquipSlot.Amulet,
            T(NoMods, RuleId.PhantomVeil, SimScalar.FromRaw(429496736L)),
            T(NoMods, RuleId.PhantomVeil, SimScalar.FromRaw(858993472L)),
            T(NoMods, RuleId.PhantomVeil, SimScalar.FromRaw(1288490240L), SimScalar.One)),
    };

    /// <summary>
    /// Hands out the Defs array itself through a read-only interface, in table order, without
    /// copying it.
    /// </summary>
    public static IReadOnlyList<RelicDef> All => Defs;

    /// <summary>
    /// Throws instead of returning null, so callers that expect every id to exist fail at the
    /// lookup rather than later.
    /// </summary>
    public static RelicDef Get(RelicId id)
    {
        // Delegates the search to TryGet, so both lookups agree on which row matches.
        if (TryGet(id, out RelicDef def))
        {
            return def;
        }

        // The message embeds the id's ToString, and nameof(id) sets ArgumentException.ParamName to
        // "id".
        throw new ArgumentException($"No relic '{id}'.", nameof(id));
    }

    /// <summary>
    /// Checks each row in turn until its Id matches, so cost grows with the roster size. It returns
    /// the first matching row.
    /// </summary>
    public static bool TryGet(RelicId id, out RelicDef def)
    {
        foreach (RelicDef candidate in Defs)
        {
            // Compares the id only; name and slot play no part in matching.
            if (candidate.Id == id)
            {
                def = candidate;
                return true;
            }
        }

        // The out parameter must be assigned on every path, so a failed lookup returns false with
        // def set to null.
        def = null;
        return false;
    }

    /// <summary>More hit damage against one status; the top tier also strengthens that status.</summary>
    private static RelicDef Charm(
        RelicId id,
        string name,
        StatusKind status,
        SimScalar hit1,
        SimScalar hit2,
        SimScalar hit3,
        SimScalar effect3)
    {
        // Every relic built here goes in the Charm slot. Tiers 1 and 2 each carry one More row on
        // HitDamageVsStatus, limited to the given status by ForStatus. Tier 3 uses hit3 and adds a
        // second More row on StatusEffect for the same status, so effect3 matters only at the top
        // tier. For example, the Ember Heart row passes StatusKind.Burn, and all four of its rows
        // are scoped to Burn.
        return Def(
            id,
            name,
            EquipSlot.Charm,
            T(M(Modifier.More(StatId.HitDamageVsStatus, hit1).ForStatus(status))),
            T(M(Modifier.More(StatId.HitDamageVsStatus, hit2).ForStatus(status))),
            T(
                M(
                    Modifier.More(StatId.HitDamageVsStatus, hit3).ForStatus(status),
                    Modifier.More(StatId.StatusEffect, effect3).ForStatus(status))));
    }

    /// <summary>
    /// Stores i, ii and iii in that order, so Tier(1) returns i and Tier(3) returns iii. Slot is
    /// set once here and is the same for all three tiers.
    /// </summary>
    private static RelicDef Def(RelicId id, string name, EquipSlot slot, TierDef i, TierDef ii, TierDef iii)
    {
        return new RelicDef { Id = id, Name = name, Slot = slot, Tiers = new[] { i, ii, iii } };
    }
}
