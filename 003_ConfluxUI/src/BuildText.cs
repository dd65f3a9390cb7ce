/*
 * Turns relic tiers, room modifiers, skill-tree nodes and stat modifiers into the short English
 * lines the UI shows. Item describes a relic's full effect at one tier from its catalog TierDef,
 * reading that tier's A, B and C scalars, its Modifiers array and its Rule in a way chosen per
 * relic. ItemChange compares a tier with the one below it and phrases only the difference, through
 * Move ("a → b") and New ("New: x"). RoomModifier reads tier-scaled values from Tuning, and
 * Modifier joins a verb phrase picked by the modifier's kind with a subject that Subject and Noun
 * build from its scope and stat. Most numbers pass through the rounding helpers, which format with
 * the invariant culture; the SimScalar overloads at the end convert fixed-point values to float
 * first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Conflux.Presentation;
using Conflux.Sim;
using RoomModifierKind = Conflux.Sim.RoomModifier;

namespace Conflux.UI;

/// <summary>What relics, room modifiers and skill-tree modifiers read as on screen:
/// "14% more ability dmg.", "Enemies move 20% faster.".</summary>
public static class BuildText
{
    /// <summary>
    /// Every formatted number goes through this culture, so decimals always use "." whatever the
    /// player's locale is: a 0.25 s delay reads "0.25", never "0,25".
    /// </summary>
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    /// <summary>Roman numerals for tiers 1-3; empty for any other tier.</summary>
    public static string TierName(int tier) => tier switch
    {
        3 => "III",
        2 => "II",
        1 => "I",
        _ => "",
    };

    /// <summary>One relic's whole line at a tier, what it actually does. Empty for a tier
    /// outside 1..3 or an id the catalog doesn't know.</summary>
    public static string Item(RelicId id, int tier)
    {
        // The tier range is checked before the catalog lookup, so def is only read after TryGet
        // has succeeded.
        if (tier < 1 || tier > 3 || !RelicCatalog.TryGet(id, out var def)) return "";
        // t holds this tier's scalars A, B and C, its Modifiers and its Rule; each case below
        // reads a different mix of them.
        var t = def.Tier(tier);
        switch (id)
        {
            case RelicId.EchoStone:
                // B is compared with the raw value 2L << 32, the same factor that scales the delay
                // for the second copy. At or above it the line names two delays: the base delay
                // and that delay times the factor.
                return t.B >= SimScalar.FromRaw(2L << 32)
                    ? $"Every {Ord(t.A)} basic attack fires {N(t.B)} copies, "
                        + $"{S(Tuning.EchoStoneDelay)} s and "
                        + $"{S(Tuning.EchoStoneDelay * SimScalar.FromRaw(2L << 32))} s later."
                    : $"Every {Ord(t.A)} basic attack fires a copy "
                        + $"{S(Tuning.EchoStoneDelay)} s later.";
            case RelicId.SigilOfRecovery:
                // The first modifier is a multiplier read as "more": 1.25 gives "25% more". The
                // reset clause appears only when the tier's Rule is WandReset, so a tier that
                // lacks the rule shows just the recovery rate.
                return More(t.Modifiers[0].Value)
                    + "% more ability cooldown recovery rate."
                    + (t.Rule is RuleId.WandReset
                        ? $" Each cast has a {P(t.A)}% chance to reset its cooldown."
                        : "");
            // A is the largest bonus, as a fraction; the near and far distances come from Tuning,
            // not from the tier.
            case RelicId.FarLens:
                return $"Basic attacks deal more dmg the farther the target: none at "
                    + $"{N(Tuning.LensNear)} m, up to {P(t.A)}% more at "
                    + $"{N(Tuning.LensFar)} m and beyond.";
            case RelicId.NearLens:
                return $"Basic attacks deal more dmg the nearer the target: none at "
                    + $"{N(Tuning.LensNear)} m, up to {P(t.A)}% more at point-blank.";
            case RelicId.OverchargeRod:
                // The crit clause is added only when the tier carries RuleId.OverchargeCrit. The
                // crit multiplier is a Tuning constant shared by every tier.
                return More(t.Modifiers[0].Value)
                    + "% more ability dmg."
                    + (t.Rule is RuleId.OverchargeCrit
                        ? $" Their hits have a {P(t.A)}% chance to crit for "
                            + $"{N(Tuning.CritMultiplier)}x dmg."
                        : "");
            case RelicId.ConductorsBaton:
                return $"Ability hits mark enemies for {N(Tuning.MarkSeconds)} s. "
                    + $"Marked enemies take {P(t.A)}% more dmg from all sources.";
            case RelicId.EmberHeart:
            case RelicId.PlasmaPrism:
            case RelicId.RimeHeart:
            case RelicId.SteamPrism:
            case RelicId.StormHeart:
            case RelicId.BlizzardPrism:
                // The six element relics share one template. The first modifier's Status picks the
                // adjective, and its Value is the damage multiplier.
                var status = t.Modifiers[0].Status;
                var itemSentence = "Hits deal " + More(t.Modifiers[0].Value)
                    + "% more dmg to " + ItemStatusName(status) + " enemies.";
                // A second modifier, when the tier has one, adds the status-strength sentence. Its
                // noun comes from StatusNoun, so Shocked reads as "Shock effect".
                if (t.Modifiers.Length > 1)
                    itemSentence += " " + More(t.Modifiers[1].Value) + "% more "
                        + StatusNoun(status) + " effect.";
                return itemSentence;
            case RelicId.EmberTreads:
                return Treads(t, AbilityId.EmberTrail, AbilityId.EmberBlast, "Fire", "fire");
            case RelicId.FrostTreads:
                return Treads(t, AbilityId.FrostTrail, AbilityId.FrostBlast, "Frost", "frost");
            case RelicId.StormTreads:
                return Treads(t, AbilityId.StormTrail, AbilityId.StormBlast, "Storm", "lightning");
            case RelicId.SwiftWraps:
                return More(t.Modifiers[0].Value)
                    + "% more move speed."
                    + (t.Rule is RuleId.SwiftWraps
                        ? " Free Pathing lets you move through enemies. Walls and obstacles still block you."
                        : "");
            case RelicId.SprintersLaces:
            {
                return More(t.Modifiers[0].Value)
                    + "% more dash recharge rate."
                    + (t.Modifiers.Length > 1 ? " +1 dash charge." : "");
            }
            case RelicId.RallyBoots:
                // A and B are both multipliers read as "more". The damage clause appears only when
                // B is above One: B = 1.1 adds " and 10% more dmg", and B = 1 adds nothing.
                return $"At the end of each dash, you and living allies within "
                    + $"{N(Tuning.RallyRadius)} m gain {More(t.A)}% more move speed"
                    + (t.B > SimScalar.One ? $" and {More(t.B)}% more dmg" : "")
                    + $" for {N(Tuning.RallySeconds)} s.";
            case RelicId.IronCharm:
            {
                // The damage-taken multiplier reads as "less": 0.85 gives "15". The low-health
                // clause needs the IronPendantLow rule, and then A is a second multiplier and B a
                // health fraction.
                var @base = Less(t.Modifiers[0].Value);
                var extra = t.Rule is RuleId.IronPendantLow
                    ? $" Another {Less(t.A)}% less while under {P(t.B)}% health."
                    : "";
                return $"{@base}% less dmg taken.{extra}";
            }
            case RelicId.BloodVial:
                return $"Regain {P(t.A)}% of the health you lose over {N(t.B)} s.";
            case RelicId.WardStone:
                // A positive B switches the refill wording to every room; a zero or negative B
                // keeps the buy-and-full-heal wording.
                return $"A ward worth {P(t.A)}% of your max health, "
                    + (t.B > SimScalar.Zero
                        ? "refilled at the start of every room."
                        : "refilled when bought and when you are fully healed.")
                    + $" When it breaks, it stuns enemies within "
                    + $"{N(Tuning.WardStunRadius)} m for {N(Tuning.WardStunSeconds)} s.";
            case RelicId.FrostShell:
            {
                // A cooldown of exactly One reads as "once per second"; any other value is spelled
                // out in seconds.
                var cadence = Tuning.FrostTalismanCooldown == SimScalar.One
                    ? "At most once per second."
                    : $"At most once every {N(Tuning.FrostTalismanCooldown)} s.";
                return $"When hit, deals {P(t.A)}% of the hit as Frost dmg to enemies within "
                    + $"{N(t.B)} m and Chills them. " + cadence;
            }
            case RelicId.LastBreath:
                // A at or above the raw 2L << 32 threshold reads "Twice"; anything lower reads
                // "Once". A positive B adds the invulnerability window.
                return (t.A >= SimScalar.FromRaw(2L << 32) ? "Twice" : "Once")
                    + " per room, a killing hit leaves you at 1 health."
                    + (t.B > SimScalar.Zero ? $" You can't be hurt for {N(t.B)} s after." : "");
            case RelicId.PhantomVeil:
                // A positive B adds the dash-refund sentence, and its cooldown comes from Tuning.
                return $"{P(t.A)}% chance to dodge a hit."
                    + (t.B > SimScalar.Zero
                        ? $" A dodge returns a dash charge, at most once every {N(Tuning.PhantomRefundCooldown)} s."
                        : "");
            // A relic the catalog knows but this switch does not list gets an empty line, just
            // like an unknown id.
            default:
                return "";
        }
    }

    /// <summary>What an upgrade to <paramref name="toTier"/> adds, as a delta ("Copy every
    /// 3rd → 2nd", "New: 2 copies, 0.25 s apart"), not what the relic does in total. Empty for
    /// a tier outside 2..3 or an id the catalog doesn't know.</summary>
    public static string ItemChange(RelicId id, int toTier)
    {
        // Tier 1 has no tier below it, so only upgrades to 2 or 3 can be described.
        if (toTier < 2 || toTier > 3 || !RelicCatalog.TryGet(id, out var def))
            return "";
        var from = def.Tier(toTier - 1);
        var to = def.Tier(toTier);
        // newTier is true only for the step to tier 3. In most cases the step to 2 is a Move of a
        // number, and the step to 3 is a New feature or an extra clause.
        var newTier = toTier is 3;

        switch (id)
        {
            case RelicId.EchoStone:
                return newTier
                    ? New("2 copies, " + S(Tuning.EchoStoneDelay) + " s apart")
                    : Move(
                        "Copy every",
                        Ord(from.A),
                        Ord(to.A)
                    );
            case RelicId.SigilOfRecovery:
                return newTier
                    ? New($"{P(to.A)}% chance to reset on cast")
                    : Move(
                        "Cooldown recovery",
                        "+" + More(from.Modifiers[0].Value) + "%",
                        "+" + More(to.Modifiers[0].Value) + "%");
            case RelicId.FarLens:
            case RelicId.NearLens:
                return Move("Max bonus", $"+{P(from.A)}%", $"+{P(to.A)}%");
            case RelicId.OverchargeRod:
                return newTier
                    ? New($"{P(to.A)}% chance to crit for {N(Tuning.CritMultiplier)}x dmg")
                    : Move(
                        "Damage",
                        "+" + More(from.Modifiers[0].Value) + "%",
                        "+" + More(to.Modifiers[0].Value) + "%");
            case RelicId.ConductorsBaton:
                return Move(
                    "Mark bonus",
                    $"+{P(from.A)}%",
                    $"+{P(to.A)}%");
            case RelicId.EmberHeart:
            case RelicId.PlasmaPrism:
            case RelicId.RimeHeart:
            case RelicId.SteamPrism:
            case RelicId.StormHeart:
            case RelicId.BlizzardPrism:
            {
                // The tier-3 branch reads to.Modifiers[1] without checking the length, so every
                // element relic must define a second modifier at tier 3. Item, by contrast, checks
                // for it.
                var status = to.Modifiers[0].Status;
                return newTier
                    ? Move(
                        "vs " + ItemStatusName(status),
                        "+" + More(from.Modifiers[0].Value) + "%",
                        "+" + More(to.Modifiers[0].Value) + "%")
                    + ", +" + More(to.Modifiers[1].Value) + "% effect"
                    : Move(
                        "vs " + ItemStatusName(status),
                        "+" + More(from.Modifiers[0].Value) + "%",
                        "+" + More(to.Modifiers[0].Value) + "%");
            }
            case RelicId.EmberTreads:
            case RelicId.StormTreads:
            case RelicId.FrostTreads:
            {
                // One case serves all three tread relics. The two flags pick both the blast
                // ability and the lowercase element word. Storm treads read "storm" here, while
                // Item calls their line "lightning".
                var isFireTreads = id is RelicId.EmberTreads;
                var isStormTreads = id is RelicId.StormTreads;

                var emberBlast = AbilityCatalog.Get(isFireTreads ? AbilityId.EmberBlast
                    : isStormTreads ? AbilityId.StormBlast : AbilityId.FrostBlast);

                var element = isFireTreads ? "fire" : isStormTreads ? "storm" : "frost";
                // The step to tier 2 announces the explosion using the blast ability's own Radius
                // and Damage from AbilityCatalog, not any tier value. The step to tier 3 announces
                // ground immunity.
                return newTier
                    ? New($"immune to {element} ground")
                    : New(
                        $"{N(emberBlast.Radius)} m, {N(emberBlast.Damage)} dmg explosion at dash end");
            }
            case RelicId.SwiftWraps:
                return newTier
                    ? New("Free Pathing through enemies")
                    : Move(
                        "Move speed",
                        $"+{More(from.Modifiers[0].Value)}%",
                        $"+{More(to.Modifiers[0].Value)}%");
            case RelicId.SprintersLaces:
                return newTier
                    ? New("+1 dash charge")
                    : Move(
                        "Dash recharge",
                        $"+{More(from.Modifiers[0].Value)}%",
                        $"+{More(to.Modifiers[0].Value)}%");
            case RelicId.RallyBoots:
                // Tier 3 adds the damage part of the buff from B. Tier 2 only raises the speed
                // multiplier A.
                return newTier
                    ? New($"buff adds {More(to.B)}% more dmg")
                    : Move(
                        "Speed buff",
                        $"+{More(from.A)}%",
                        $"+{More(to.A)}%");
            case RelicId.IronCharm:
                // The tier-2 labels use the minus sign character "−", not a hyphen. The tier-3
                // clause reads A as a multiplier and B as a health fraction.
                return newTier
                    ? New($"{Less(to.A)}% less again under {P(to.B)}% health")
                    : Move(
                        "Damage taken",
                        $"−{Less(from.Modifiers[0].Value)}%",
                        $"−{Less(to.Modifiers[0].Value)}%");
            case RelicId.BloodVial:
                // Both tiers compare the regained fraction A; only the step to 3 appends the new
                // duration from B.
                return newTier
                    ? Move("Regained", P(from.A) + "%", P(to.A) + "%")
                    + ", over " + N(to.B) + " s"
                    : Move("Regained", P(from.A) + "%", P(to.A) + "%");
            case RelicId.WardStone:
                // The step to 2 compares the ward size A as a share of max health. The step to 3
                // only announces the per-room refill.
                return newTier
                    ? New("ward refills at the start of every room")
                    : Move("Ward", P(from.A) + "%", P(to.A) + "%") + " of max health";
            case RelicId.FrostShell:
                // Here the step to 3 is a Move, of the burst radius B, and the step to 2 compares
                // the burst share A.
                return newTier
                    ? Move(
                        "Burst radius",
                        $"{N(from.B)} m",
                        $"{N(to.B)} m")
                    : Move(
                        "Burst",
                        $"{P(from.A)}%",
                        $"{P(to.A)}%")
                    + " of the hit";
            case RelicId.LastBreath:
                // The save counts "1" and "2" are fixed text, not read from the tiers. The step to
                // 2 announces the invulnerability time from to.B.
                return newTier
                    ? Move(
                        "Saves per room",
                        "1",
                        "2")
                    : New("can't be hurt for " + N(to.B) + " s after");
            case RelicId.PhantomVeil:
                // Both steps compare the dodge chance A; the step to 3 also names the dash refund.
                return newTier
                    ? Move(
                        "Dodge",
                        P(from.A) + "%",
                        P(to.A) + "%")
                    + ", refunds a dash"
                    : Move(
                        "Dodge",
                        P(from.A) + "%",
                        P(to.A) + "%");
            default:
                return "";
        }
    }

    // The delta vocabulary: "a → b" and "New: x".
    private static string Move(string label, string from, string to)
        => $"{label} {from} → {to}";

    private static string New(string clause) => $"New: {clause}";

    /// <summary>
    /// Rounds to the nearest whole number, then picks the English suffix from the last digit, with
    /// 11, 12 and 13 taking "th": 3 gives "3rd", 12 gives "12th", 22 gives "22nd".
    /// </summary>
    private static string Ord(float n)
    {
        var rounded = (int)Math.Round(n);
        return rounded + (rounded % 10 is 1 && rounded != 11 ? "st"
            : rounded % 10 is 2 && rounded != 12 ? "nd"
            : rounded % 10 is 3 && rounded != 13 ? "rd" : "th");
    }

    /// <summary>
    /// Builds the tread line in up to three stages. The trail always appears. The explosion appears
    /// only when t.B is positive. Immunity appears only when t.C is also positive.
    /// </summary>
    private static string Treads(TierDef t, AbilityId line, AbilityId blast,
        string element, string lineName)
    {
        var lineDef = AbilityCatalog.Get(line);
        // Damage per second is the trail's damage per tick divided by its tick interval: 6 dmg
        // every 0.5 s shows as "12".
        var lineDmg = N((float)(lineDef.Damage / lineDef.TickInterval));
        var sentence =
            $"Each dash leaves a line of {lineName} for {N(t.A)} s, "
            + $"dealing {lineDmg} {element} dmg/s";
        // A zero or negative B ends the sentence here. Because of this, a positive C with no B
        // never shows the immunity clause.
        if (t.B <= SimScalar.Zero) return sentence + ".";
        var d2 = AbilityCatalog.Get(blast);
        sentence += $", and ends in a {N(d2.Radius)} m, {N(d2.Damage)} "
            + $"{element} dmg explosion.";
        // element arrives capitalised ("Fire"), so it is lowered for this clause: "Immune to fire
        // ground."
        if (t.C > SimScalar.Zero) sentence += $" Immune to {element.ToLowerInvariant()} ground.";
        return sentence;
    }

    /// <summary>
    /// The adjective used in element-relic lines. Unlike the other status helpers, it also maps
    /// Blind to "Blinded"; any status not listed shows its enum name.
    /// </summary>
    private static string ItemStatusName(StatusKind status) => status switch
    {
        StatusKind.Burn => "Burning",
        StatusKind.Chill => "Chilled",
        StatusKind.Shocked => "Shocked",
        StatusKind.Blind => "Blinded",
        _ => status.ToString()
    };

    /// <summary>
    /// The noun for the status-strength sentence. Shocked becomes "Shock", while Burn and Chill
    /// keep their adjective forms.
    /// </summary>
    private static string StatusNoun(StatusKind status) => status switch
    {
        StatusKind.Burn => "Burning",
        StatusKind.Chill => "Chilled",
        StatusKind.Shocked => "Shock",
        _ => status.ToString(),
    };

    /// <summary>
    /// Rounds to two decimals and drops trailing zeros: 2.50 gives "2.5", 3.0 gives "3", 1.234
    /// gives "1.23".
    /// </summary>
    private static string N(float value)
        => Math.Round(value, 2).ToString("0.##", C);

    // Seconds, always shown with at least one decimal.
    private static string S(float value)
        => Math.Round(value, 2).ToString("0.0#", C);

    /// <summary>
    /// Turns a fraction into a percent with at most one decimal and no "%" sign: 0.1944 gives
    /// "19.4", 0.5 gives "50".
    /// </summary>
    private static string P(float fraction)
        => Math.Round(fraction * 100d, 1).ToString("0.#", C);

    /// <summary>"19.4" from a multiplier of 1.194.</summary>
    private static string More(float multiplier) => P(multiplier - 1);

    /// <summary>
    /// The "less" counterpart of More: a multiplier of 0.85 gives P(0.15), which is "15".
    /// </summary>
    private static string Less(float multiplier) => P(1 - multiplier);

    /// <summary>One skill-tree node's text, with its price on a new line when it has one.</summary>
    public static string Node(SkillNode node)
        => string.IsNullOrEmpty(node.Price)
            ? node.Text
            : node.Text + "\nPrice: " + node.Price;

    /// <summary>The slot's own enum name, for display.</summary>
    public static string SlotName(EquipSlot slot) => slot.ToString();

    /// <summary>
    /// The ability text comes from SkillText, given StatSheet.Neutral, -1 and Element.None; only
    /// its Text is kept.
    /// </summary>
    public static string Ability(AbilityId id)
        => SkillText.Ability(id, StatSheet.Neutral, -1, Element.None).Text;

    /// <summary>
    /// Ids missing from this table fall back to their enum name in AbilityName. Some entries differ
    /// from the enum name, such as FrostShell, which shows as "Frost Talisman".
    /// </summary>
    private static readonly Dictionary<AbilityId, string> Names = new Dictionary<AbilityId, string>
    {
        [AbilityId.Fireball] = "Fireball",
        [AbilityId.FlameWall] = "Flame Wall",
        [AbilityId.Meteor] = "Meteor",
        [AbilityId.IceLance] = "Ice Lance",
        [AbilityId.FrostNova] = "Frost Nova",
        [AbilityId.GlacialField] = "Glacial Field",
        [AbilityId.ArcLightning] = "Arc Lightning",
        [AbilityId.ArcBeam] = "Arc Beam",
        [AbilityId.LightningOrb] = "Lightning Orb",
        [AbilityId.Inferno] = "Inferno",
        [AbilityId.Whiteout] = "Whiteout",
        [AbilityId.Tempest] = "Tempest",
        [AbilityId.EmberTrail] = "Ember Trail",
        [AbilityId.StormTrail] = "Storm Trail",
        [AbilityId.EmberBlast] = "Ember Blast",
        [AbilityId.FrostBlast] = "Frost Blast",
        [AbilityId.StormBlast] = "Storm Blast",
        [AbilityId.FrostTrail] = "Frost Trail",
        [AbilityId.FrostShell] = "Frost Talisman",
        [AbilityId.CinderOrbit] = "Cinder Orbit",
        [AbilityId.IceEffigy] = "Ice Effigy",
        [AbilityId.Thunderclap] = "Thunderclap",
    };

    /// <summary>An ability's display name; its enum name when it has none.</summary>
    public static string AbilityName(AbilityId id)
        => Names.TryGetValue(id, out var name) ? name : id.ToString();

    /// <summary>"Shock" for Shocked; every other status reads as its own name.</summary>
    public static string StatusName(StatusKind status) => status switch
    {
        StatusKind.Shocked => "Shock",
        _ => status.ToString(),
    };

    /// <summary>
    /// Unlike the relic text, tiers here are not range-checked. t scales values either directly, as
    /// in t * 20 and 2 * t, or through Tuning.Tier for the tuned tables.
    /// </summary>
    public static string RoomModifier(RoomMod mod)
    {
        var t = mod.Tier;
        // Several lines show floor scaling as (FloorScale − 1) × 100: a FloorScale of 1.15 would
        // read "+15% per floor". Stormfront picks "strike" or "strikes" from the count, and an
        // unknown kind yields an empty line.
        var sentence = mod.Kind switch
        {
            RoomModifierKind.OrbitalDrop => $"{t * 20}% of enemies land from above, dealing 20 base "
                + $"damage on impact, scaled by floor.",
            RoomModifierKind.Demolition => $"Up to {2 * t} explosive barrels replenish during combat."
                + " Blasts hit players and enemies.",
            RoomModifierKind.VolatileDead => $"Slain enemies explode after "
                + $"{Number(Tuning.Tier(Tuning.VolatileDeadFuse, t))} s, dealing {Number(Tuning.VolatileDeadBaseDamage)} base dmg "
                + $"(+{Number((Tuning.FloorScale - SimScalar.One) * SimScalar.FromRaw(100L << 32))}% per floor): "
                + $"{Number(Tuning.VolatileDeadRadiusRunner)} m for small runners, "
                + $"{Number(Tuning.VolatileDeadRadiusNormal)} m for most enemies, "
                + $"{Number(Tuning.VolatileDeadRadiusElite)} m for elites.",
            RoomModifierKind.Brood => $"{Percent(Tuning.Tier(Tuning.BroodSplitChance, t))} of kills split into "
                + $"{Tuning.Tier(Tuning.BroodChildren, t).ToString(C)} Small Runners.",
            RoomModifierKind.Shrouded =>
                $"{Percent(Tuning.Tier(Tuning.ShroudShare, t))} of normal enemies carry a "
                + $"{Percent(Tuning.WardFraction)} Ward.",
            RoomModifierKind.Swift => $"Enemies move {Percent(Tuning.Tier(Tuning.SwiftSpeed, t))} faster.",
            RoomModifierKind.Enrage => $"Enemies below half health attack and wind up {Tuning.Tier(Tuning.EnrageCutPercent, t).ToString(C)}% faster.",
            RoomModifierKind.LavaFloor => $"Grates cover {Tuning.Tier(Tuning.GrateSharePercent, t).ToString(C)}% of the floor. Half "
                + $"erupt every {Number(Tuning.LavaCycle)} s for {Number(Tuning.LavaBaseDps)} base Fire dmg/s "
                + $"(+{Number((Tuning.FloorScale - SimScalar.One) * SimScalar.FromRaw(100L << 32))}% per floor).",
            RoomModifierKind.Stormfront => $"{Tuning.Tier(Tuning.StormStrikes, t).ToString(C)} lightning "
                + $"{(Tuning.Tier(Tuning.StormStrikes, t) == 1 ? "strike" : "strikes")} "
                + $"every {Number(Tuning.Tier(Tuning.StormInterval, t))} s for {Number(Tuning.StormBaseDamage)} base dmg "
                + $"(+{Number((Tuning.FloorScale - SimScalar.One) * SimScalar.FromRaw(100L << 32))}% per floor). A hit Shocks.",
            RoomModifierKind.Permafrost => $"{Tuning.Tier(Tuning.PermafrostSharePercent, t).ToString(C)}% of the floor "
                + "is frost. It Chills you.",
            RoomModifierKind.Horde =>
                $"Adds normal enemies equal to {Tuning.Tier(Tuning.HordeCountPercent, t).ToString(C)}% of the original monster count.",
            RoomModifierKind.Escort =>
                $"Adds elites equal to {Tuning.Tier(Tuning.EscortCountPercent, t).ToString(C)}% of the original monster count.",
            _ => "",
        };
        return sentence;
    }

    /// <summary>"14% increased Fire dmg"; a multiplier reads as "more" at or above 1 and as
    /// "less" below it; anything else is a flat "+value".</summary>
    public static string Modifier(Modifier m)
    {
        // The subject is built first, so every kind of modifier shares the same scope and stat
        // wording.
        var subject = Subject(m);
        // Increased shows the value itself as a percent: 0.14 gives "14% increased". More splits
        // at One: 1.2 gives "20% more" and 0.8 gives "20% less". Any other kind shows the value as
        // a flat number.
        return m.Kind switch
        {
            ModKind.Increased => $"{Percent(m.Value)} increased {subject}",
            ModKind.More => m.Value >= SimScalar.One
                ? $"{Percent(m.Value - SimScalar.One)} more {subject}"
                : $"{Percent(SimScalar.One - m.Value)} less {subject}",
            _ => $"+{Number(m.Value)} {subject}",
        };
    }

    /// <summary>
    /// Puts a scope word (element, ability, form, status and so on) in front of the stat noun from
    /// Noun.
    /// </summary>
    private static string Subject(Modifier m)
    {
        var noun = Noun(m);
        // Guarded arms must come before the general arm for the same scope. Ultimates scope shows
        // "ultimate duration" only for the Duration stat; any other Ultimates stat falls through
        // to the bare noun. HitDamageVsStatus skips the status prefix because its noun already
        // names the status.
        return m.Scope switch
        {
            ScopeKind.Element => $"{m.Element} {noun}",
            ScopeKind.ElementPair => $"{m.Element} and {m.OtherElement} {noun}",
            ScopeKind.Ability => $"{AbilityName(m.Ability)} {noun}",
            ScopeKind.Reaction => $"{m.Reaction} {noun}",
            ScopeKind.BasicAttack => $"Bolt {noun}",
            ScopeKind.QAndE => $"Q and E {noun}",
            ScopeKind.Abilities => $"ability {noun}",
            ScopeKind.Ultimates when m.Stat == StatId.Duration => "ultimate duration",
            ScopeKind.Form => $"{FormName(m.Form)} {noun}",
            ScopeKind.Status when m.Stat == StatId.HitDamageVsStatus => noun,
            ScopeKind.Status => $"{StatusName(m.Status)} {noun}",
            _ => noun,
        };
    }

    /// <summary>
    /// Form names are lowercase so they sit mid-phrase; Sustained covers both summons and channels.
    /// </summary>
    private static string FormName(AbilityForm form) => form switch
    {
        AbilityForm.Zone => "zone",
        AbilityForm.Projectile => "projectile",
        AbilityForm.Burst => "burst",
        AbilityForm.Sustained => "summon and channel",
        _ => form.ToString(),
    };

    /// <summary>The line's noun, chosen by stat; a status effect reads as plain "effect"
    /// when the scope already names the status.</summary>
    private static string Noun(Modifier m) => m.Stat switch
    {
        StatId.DamageTaken => "damage taken",
        StatId.Damage => "dmg",
        StatId.Area => "area",
        StatId.CooldownRecovery => "cooldown recovery rate",
        StatId.DashRecharge => "dash recharge rate",
        StatId.DirectDamage => "direct dmg",
        StatId.ReactionDamage => "reaction dmg",
        StatId.UltimateCooldownRecovery => "ultimate charge",
        StatId.StatusEffect when m.Scope != ScopeKind.Status => "status effect",
        StatId.StatusEffect => "effect",
        StatId.StatusSeconds => "duration",
        StatId.HitDamageVsStatus => $"dmg with hits against {HitStatusName(m.Status)} enemies",
        StatId.MaxHealth => "max health",
        StatId.StatusDamage => "status dmg",
        StatId.MoveSpeed => "move speed",
        StatId.DashCharges => "dash charges",
        StatId.GoldGain => "gold from kills",
        StatId.OrbChance => "healing orb chance",
        _ => m.Stat.ToString(),
    };

    /// <summary>
    /// The adjective inside "dmg with hits against … enemies". Statuses not listed here show their
    /// enum name.
    /// </summary>
    private static string HitStatusName(StatusKind status) => status switch
    {
        StatusKind.Burn => "Burning",
        StatusKind.Chill => "Chilled",
        StatusKind.Shocked => "Shocked",
        _ => status.ToString(),
    };

    /// <summary>
    /// Like P, but with the "%" sign attached: 0.2 gives "20%", so a Swift tier value of 0.2 reads
    /// "Enemies move 20% faster."
    /// </summary>
    private static string Percent(float fraction)
        => Math.Round(fraction * 100d, 1).ToString("0.#", C) + "%";

    /// <summary>
    /// Formats the same way as N, with two decimals at most and trailing zeros dropped.
    /// </summary>
    private static string Number(float value)
        => Math.Round(value, 2).ToString("0.##", C);

    // The same helpers for the fixed-point values that relic tiers and Tuning hold.
    private static string Ord(SimScalar n) => Ord((float)n);
    /// <summary>
    /// Each overload casts to float and forwards to its float twin, so the rounding and format
    /// strings are defined only once.
    /// </summary>
    private static string N(SimScalar value) => N((float)value);
    private static string S(SimScalar value) => S((float)value);
    private static string P(SimScalar fraction) => P((float)fraction);
    private static string More(SimScalar multiplier) => More((float)multiplier);
    private static string Less(SimScalar multiplier) => Less((float)multiplier);
    private static string Percent(SimScalar fraction) => Percent((float)fraction);
    private static string Number(SimScalar value) => Number((float)value);
}
