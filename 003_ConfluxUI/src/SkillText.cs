/*
 * Turns ability, facet, skill-tree rule, dash and status data into tooltip text. Each public entry
 * point picks a template with {name} placeholders and hands it to Resolve. Resolve looks each name
 * up as a Token: a base figure read from the ability's AbilityDef or from Tuning, a Fold saying
 * how the player's StatSheet changes it, and a Unit for formatting. The base figure prints first,
 * and when the sheet moves it, the effective figure follows in an ember-coloured parenthesis.
 * Facet and ultimate-facet figures go through TierNumbers, which lists all three tiers with the
 * active one bold. Numbers are rounded to two decimals in the invariant culture, and units are
 * held to their figures by no-break spaces.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.UI
{
    /// <summary>
    /// Keeps no per-call state. The template and token tables are built once, and the cached ember
    /// tag is the only field ever reassigned, so the entry points can be called in any order.
    /// </summary>
    public static class SkillText
    {
        /// <summary>
        /// Resolved by Dash with no AbilityDef, so both tokens take bases that ignore it. Both are
        /// Fixed, so the sheet never changes them and no ember figure appears.
        /// </summary>
        private const string DashTemplate = "Dashes {dash-distance} m. You can't be hurt for the first {dash-safe} s.";

        public const string UltimateChoiceNote = "Chosen after the floor 1 boss; facet after floor 4";

        /// <summary>
        /// Display name for option 1 or 2 of the three ultimates. Any other pair gives the empty
        /// string, which UltimateFacetSegment takes as "no facet" and answers with an empty string.
        /// </summary>
        public static string UltimateFacetName(AbilityId ultimate, int option) => (ultimate, option) switch
        {
            (AbilityId.Inferno, 1)  => "Firestorm",
            (AbilityId.Inferno, 2)  => "Heat Shock",
            (AbilityId.Whiteout, 1) => "Icebreak",
            (AbilityId.Whiteout, 2) => "Glacial Draw",
            (AbilityId.Tempest, 1)  => "Lightning Rod",
            (AbilityId.Tempest, 2)  => "Stormline",
            _ => string.Empty,
        };

        /// <summary>
        /// U+00A0 no-break space. It glues a figure to its unit or to its ember parenthesis so a
        /// line wrap can't split them. Resolve also uses its single char, Nb[0], to overwrite a
        /// plain space in place.
        /// </summary>
        private const string Nb = "\u00A0";

        private static string _emberOpen;
        /// <summary>
        /// Built on first use from UiPalette.Ember as a six-digit RGB hex colour tag, then reused.
        /// A palette change made after the first call won't show here. Ember and every ember figure
        /// depend on it.
        /// </summary>
        private static string EmberOpen => _emberOpen ??
            (_emberOpen = "<color=#" + ColorUtility.ToHtmlStringRGB(UiPalette.Ember) + ">");

        /// <summary>
        /// Named figures for the templates. Each Token carries a base (a lambda over the ability's
        /// AbilityDef, or a Tuning or constant value that ignores it), the Fold Evaluate applies
        /// and the Unit. Entries whose lambda reads d need a def, but Dash, DashRow and Node
        /// resolve with null, so their templates may use only the entries that ignore it. Percent
        /// entries hold fractions: chain-loss is 1 − ArcChainFraction, so a fraction of 0.7 would
        /// print as 30%.
        /// </summary>
        private static readonly Dictionary<string, Token> Tokens = new()
        {
            ["firestorm-radius"] = new Token(Fold.Scaled, StatId.Area, _ => 3f, Unit.Metres),
            ["icebreak-width"]   = new Token(Fold.Scaled, StatId.Area, _ => 8f, Unit.Metres),
            ["icebreak-travel"]  = new Token(Fold.Scaled, StatId.Area, _ => 10f, Unit.Metres),
            ["icebreak-freeze"]  = new Token(_ => 3f, Unit.Seconds),
            ["stormline-width"]  = new Token(_ => 4f, Unit.Metres),
            ["damage"]           = new Token(Fold.Hit, StatId.Damage, d => (float)d.Damage, Unit.Damage),
            ["dps"]              = new Token(Fold.HitPerSecond, StatId.Damage, d => (float)d.Damage, Unit.Damage),
            ["radius"]           = new Token(Fold.Scaled, StatId.Area, d => (float)d.Radius, Unit.Metres),
            ["length"]           = new Token(Fold.Scaled, StatId.Area, d => (float)d.Length, Unit.Metres),
            ["splash"]           = new Token(Fold.Scaled, StatId.Area, d => (float)d.SplashRadius, Unit.Metres),
            ["duration"]         = new Token(Fold.Value, StatId.Duration, d => (float)d.Duration, Unit.Seconds),
            ["delay"]            = new Token(d => (float)d.Delay, Unit.Seconds),
            ["knockback"]        = new Token(d => (float)d.Knockback, Unit.Metres),
            ["cooldown"]         = new Token(Fold.Time, StatId.CooldownRecovery, d => (float)d.Cooldown, Unit.Seconds),
            ["dash-recharge"]    = new Token(Fold.TimeNoContext, StatId.DashRecharge, _ => (float)Tuning.DashRecharge, Unit.Seconds),
            ["dash-distance"]    = new Token(_ => (float)(Tuning.DashSpeed * Tuning.DashDuration), Unit.Metres),
            ["dash-safe"]        = new Token(_ => (float)Tuning.DashInvulnerable, Unit.Seconds),
            ["strike-range"]     = new Token(Fold.Value, StatId.Area, _ => (float)Tuning.TempestRange, Unit.Metres),
            ["strike-splash"]    = new Token(Fold.Value, StatId.Area, _ => (float)Tuning.TempestSplashRadius, Unit.Metres),
            ["strike-duration"]  = new Token(Fold.Value, StatId.Duration, _ => (float)Tuning.TempestDuration, Unit.Seconds),
            ["sweep-distance"]   = new Token(_ => (float)Tuning.FiresweepDistance, Unit.Metres),
            ["freeze-seconds"]   = new Token(_ => (float)Tuning.FreezeDuration, Unit.Seconds),
            ["shower-delay"]     = new Token(_ => (float)Tuning.AfterfallDelay, Unit.Seconds),
            ["shower-damage"]    = new Token(Fold.Hit, StatId.Damage, _ => (float)Tuning.AfterfallDamage, Unit.Damage),
            ["shower-radius"]    = new Token(Fold.Scaled, StatId.Area, _ => (float)Tuning.AfterfallRadius, Unit.Metres),
            ["nova-radius"]      = new Token(Fold.Scaled, StatId.Area, _ => (float)Tuning.WideNovaRadius, Unit.Metres),
            ["lance-damage"]     = new Token(Fold.Hit, StatId.Damage, _ => (float)Tuning.ThunderlanceDamage, Unit.Damage),
            ["lance-length"]     = new Token(Fold.Scaled, StatId.Area, _ => (float)Tuning.ThunderlanceLength, Unit.Metres),
            ["lance-width"]      = new Token(Fold.Scaled, StatId.Area, _ => (float)(Tuning.ThunderlanceRadius * SimScalar.FromRaw(2L << 32)), Unit.Metres),
            ["backdraft-damage"] = new Token(Fold.Hit, StatId.Damage, _ => (float)Tuning.BackdraftDamage, Unit.Damage),
            ["backdraft-radius"] = new Token(Fold.Scaled, StatId.Area, _ => (float)Tuning.BackdraftRadius, Unit.Metres),
            ["crater-dps"]       = new Token(Fold.Hit, StatId.Damage, _ => (float)Tuning.ImpactCraterDps, Unit.Damage),
            ["crater-radius"]    = new Token(Fold.Scaled, StatId.Area, _ => (float)Tuning.ImpactCraterRadius, Unit.Metres),
            ["lingering-frost-seconds"] = new Token(_ => (float)Tuning.LingeringFrostSeconds, Unit.Seconds),
            ["crater-seconds"]   = new Token(_ => (float)Tuning.ImpactCraterSeconds, Unit.Seconds),
            ["pyro-splash"]      = new Token(Fold.Scaled, StatId.Area, d => (float)(d.SplashRadius * Tuning.PyroblastArea), Unit.Metres),
            ["pyro-damage"]      = new Token(Fold.Hit, StatId.Damage, d => (float)(d.Damage * Tuning.PyroblastMore), Unit.Damage),
            ["chain-count"]      = new Token(Fold.ChainCount, StatId.Damage, _ => 2f, Unit.Damage),
            ["chain-range"]      = new Token(Fold.ChainRange, StatId.Damage, _ => (float)Tuning.ArcChainRange, Unit.Metres),
            ["chain-loss"]       = new Token(_ => 1f - (float)Tuning.ArcChainFraction, Unit.Percent),
            ["ramp-step"]        = new Token(Fold.HitPerSecond, StatId.Damage, d => (float)(d.Damage * Tuning.DeepeningColdPerSecond), Unit.Damage),
            ["ramp-cap"]         = new Token(Fold.HitPerSecond, StatId.Damage, d => (float)(d.Damage * Tuning.DeepeningColdCap), Unit.Damage),
            ["taunt-radius"]     = new Token(Fold.Scaled, StatId.Area, _ => (float)Tuning.EffigyTauntRadius, Unit.Metres),
            ["fire-dance-travel"]= new Token(Fold.Scaled, StatId.Area, _ => 4f, Unit.Metres),
            ["lifeline-range"]   = new Token(Fold.Scaled, StatId.Area, _ => 10f, Unit.Metres),
            ["summon-damage"]    = new Token(Fold.Hit, StatId.Damage, _ => (float)Tuning.EffigySummonDamage, Unit.Damage),
            ["orbs"]             = new Token(_ => 3f, Unit.Damage),
            ["orb-radius"]       = new Token(Fold.Scaled, StatId.Area, _ => (float)Tuning.CinderOrbHitRadius, Unit.Metres),
            ["orbit-radius"]     = new Token(_ => (float)Tuning.CinderOrbitRadius, Unit.Metres),
            ["sling-reach"]      = new Token(_ => (float)Tuning.SlingshotReach, Unit.Metres),
            ["sling-damage"]     = new Token(Fold.Hit, StatId.Damage, _ => (float)Tuning.SlingshotDamageByTier[0], Unit.Damage),
            ["lance-knockback"]  = new Token(_ => 1f, Unit.Metres),
            ["sling-radius"]     = new Token(Fold.Scaled, StatId.Area, _ => (float)Tuning.SlingshotRadius, Unit.Metres),
            ["echo-delay"]       = new Token(_ => (float)Tuning.EchoingNovaDelay, Unit.Seconds),
            ["echo-damage"]      = new Token(Fold.Hit, StatId.Damage, _ => (float)Tuning.EchoingNovaDamageByTier[0], Unit.Damage),
            ["shatter-damage"]   = new Token(Fold.Hit, StatId.Damage, _ => (float)Tuning.ShatteringEffigyDamage, Unit.Damage),
            ["pulse-damage"]     = new Token(Fold.Hit, StatId.Damage, _ => (float)Tuning.FrozenIdolPulseDamage, Unit.Damage),
            ["idol-seconds"]     = new Token(_ => (float)Tuning.FrozenIdolSeconds, Unit.Seconds),
            ["thunder-radius"]   = new Token(Fold.Scaled, StatId.Area, _ => (float)Tuning.DistantThunderRadius, Unit.Metres),
            ["effigy-health"]    = new Token(_ => (float)Tuning.EffigyHealthFraction, Unit.Percent),
            ["idol-health"]      = new Token(_ => (float)Tuning.FrozenIdolHealthFraction, Unit.Percent),
            ["stun-seconds"]     = new Token(_ => (float)Tuning.ThunderstruckSecondsByTier[0], Unit.Seconds),
            ["aftershock-delay"] = new Token(_ => (float)Tuning.AftershockDelay, Unit.Seconds),
            ["aftershock-damage"]= new Token(Fold.Hit, StatId.Damage, _ => (float)Tuning.AftershockDamageByTier[0], Unit.Damage),
            ["shock-range"]      = new Token(_ => (float)Tuning.ShockRange, Unit.Metres),
            ["overload-range"]   = new Token(_ => (float)Tuning.OverloadShockRange, Unit.Metres),
            ["lingering-range"]  = new Token(Element.Fire, _ => (float)Tuning.LingeringFlamesRange),
            ["wildfire-radius"]  = new Token(Element.Fire, _ => (float)Tuning.WildfireSplashRadius),
            ["wildfire-share"]   = new Token(_ => (float)Tuning.WildfireShare, Unit.Percent),
            ["quickening-share"] = new Token(_ => (float)Tuning.QuickeningShare, Unit.Percent),
            ["unyielding-less"]  = new Token(_ => 1f - (float)Tuning.UnyieldingReviveMore, Unit.Percent),
            ["unyielding-seconds"] = new Token(_ => (float)Tuning.UnyieldingInvulnerableSeconds, Unit.Seconds),
            ["closecall-share"]  = new Token(_ => (float)Tuning.CloseCallShare, Unit.Percent),
            ["spread-radius"]    = new Token(_ => (float)Tuning.VolatileExplosionRadius, Unit.Metres),
            ["chain-share"]      = new Token(_ => (float)Tuning.ChainReactionStoreShare, Unit.Percent),
            ["fork-share"]       = new Token(_ => (float)Tuning.BoltForkFraction, Unit.Percent),
            ["pierce-loss"]      = new Token(_ => 1f - (float)Tuning.BoltPierceFade, Unit.Percent),
            ["explosive-share"]  = new Token(_ => (float)Tuning.BoltExplosiveFraction, Unit.Percent),
            ["boulder-damage"]   = new Token(Fold.Hit, StatId.Damage, _ => (float)Tuning.RollingBoulderDamage, Unit.Damage),
            ["brand-seconds"]    = new Token(_ => (float)Tuning.SearingBrandSeconds, Unit.Seconds),
            ["sentinel-damage"]  = new Token(Fold.Hit, StatId.Damage, _ => (float)Tuning.SentinelDamage, Unit.Damage),
            ["detonation-radius"]= new Token(Fold.Scaled, StatId.Area, _ => (float)Tuning.DetonationRadius, Unit.Metres),
            ["discharge-radius"] = new Token(Fold.Scaled, StatId.Area, _ => (float)Tuning.DischargeRadius, Unit.Metres),
            ["discharge-interval"]= new Token(_ => (float)Tuning.DischargeInterval, Unit.Seconds),
            ["trail-seconds"]    = new Token(_ => (float)Tuning.ChargedTrailSeconds, Unit.Seconds),
            ["ground-seconds"]   = new Token(_ => (float)Tuning.StaticGroundSeconds, Unit.Seconds),
        };

        /// <summary>
        /// Ability body texts keyed by AbilityId. {name} prints the base and any moved figure,
        /// {a:name} or {an:name} adds a fitting article, and {=name} prints only the effective
        /// figure in ember. Ability returns an empty description for an id missing here or from
        /// AbilityCatalog.
        /// </summary>
        private static readonly Dictionary<AbilityId, string> Abilities = new()
        {
            [AbilityId.Fireball]      = "Fires a fireball that bursts on impact, dealing {damage} Fire dmg to enemies within {splash} m and applying Burn.",
            [AbilityId.FlameWall]     = "Creates {a:length} m wall of fire at the aim for {duration} s, dealing {dps} Fire dmg/s to enemies in it.",
            [AbilityId.Meteor]        = "After {delay} s, a meteor lands at the aim, dealing {damage} Fire dmg to enemies within {radius} m.",
            [AbilityId.IceLance]      = "Fires an ice lance that pierces 1 enemy, dealing {damage} Frost dmg to each and applying Chill.",
            [AbilityId.FrostNova]     = "Deals {damage} Frost dmg to enemies within {radius} m of you.",
            [AbilityId.GlacialField]  = "Creates {a:radius} m radius frost zone at the aim for {duration} s, dealing {dps} Frost dmg/s to enemies inside.",
            [AbilityId.ArcLightning]  = "Fires a bolt that deals {damage} Storm dmg to its target, applying Shock, then chains to {chain-count} more nearby enemies within {chain-range} m of it. Each chain deals {chain-loss} less dmg than the previous hit.",
            [AbilityId.ArcBeam]       = "Channels {an:length} m beam for up to {duration} s, dealing {dps} Storm dmg/s to enemies it touches. The beam turns toward your aim at 90°/s. You can't move or attack while channelling. Recast or dash to end it early.",
            [AbilityId.LightningOrb]  = "Sends {a:radius} m radius orb forward for {duration} s, dealing {dps} Storm dmg/s to enemies inside.",
            [AbilityId.Inferno]       = "Creates {a:radius} m radius flame aura around you for {duration} s, dealing {dps} Fire dmg/s to enemies inside.",
            [AbilityId.Whiteout]      = "Creates {a:radius} m radius frost aura around you for {duration} s, dealing {dps} Frost dmg/s to enemies inside. Freezes enemies inside for {freeze-seconds} s, once per cast.",
            [AbilityId.Tempest]       = "Creates {a:strike-range} m radius storm aura around you for {strike-duration} s. Every 0.33 s it strikes the nearest enemy inside, dealing {damage} Storm dmg to enemies within {strike-splash} m of it.",
            [AbilityId.CinderOrbit]   = "{orbs} fire orbs of {orb-radius} m radius circle you at {orbit-radius} m for {duration} s, each dealing {damage} Fire dmg to enemies it passes through and applying Burn, once per enemy each revolution.",
            [AbilityId.IceEffigy]     = "Summons an ice effigy at the aim for {duration} s with {effigy-health} of your max health, dealing {summon-damage} Frost dmg to enemies within {taunt-radius} m of it. They are forced to attack it once, and it applies Chill to each enemy that hits it.",
            [AbilityId.Thunderclap]   = "Deals {damage} Storm dmg to enemies within {radius} m of the aim.",
            [AbilityId.EmberTrail]    = "The line of fire Ember Treads leaves behind a dash.",
            [AbilityId.StormTrail]    = "The line of lightning Storm Treads leaves behind a dash.",
            [AbilityId.EmberBlast]    = "The blast of fire Ember Treads sets off where a dash ends.",
            [AbilityId.FrostBlast]    = "The blast of frost Frost Treads sets off where a dash ends.",
            [AbilityId.StormBlast]    = "The blast of lightning Storm Treads sets off where a dash ends.",
            [AbilityId.FrostTrail]    = "The line of frost Frost Treads leaves behind a dash.",
            [AbilityId.FrostShell]    = "The frost burst the Frost Talisman releases when you are hit.",
            [AbilityId.Bolt]          = "Fires a bolt of your element, dealing {damage} dmg of that element to the first enemy it hits and applying its status (Burn, Chill or Shock).",
        };

        /// <summary>
        /// Skill-tree rule texts, resolved by Node with no AbilityDef, slot -1 and
        /// StatContext.None. Every token they name therefore reads only Tuning, while folds such as
        /// Scaled or ElementArea still let the sheet move the figure.
        /// </summary>
        private static readonly Dictionary<RuleId, string> Rules = new()
        {
            [RuleId.Overload]         = "Your Shock spreads to enemies within {overload-range} m instead of {shock-range} m.",
            [RuleId.LingeringFlames]  = "When an enemy with your Burn dies, its remaining Burn dmg passes to the nearest enemy within {lingering-range} m (scaled by Fire area).",
            [RuleId.Wildfire]         = "Each tick of your Burn also deals {wildfire-share} of its dmg to other enemies within {wildfire-radius} m of the burning enemy.",
            [RuleId.Quickening]       = "Casting your ultimate hastens all your cooldown by {quickening-share} of their full cooldown.",
            [RuleId.Unyielding]       = "Others revive you {unyielding-less} faster. Grants invulnerability for {unyielding-seconds}s after getting revived.",
            [RuleId.CloseCall]        = "Dodging a hit with dash replenishes {closecall-share} of a dash charge.",
            [RuleId.PressureFront]    = "A Blinded enemy that dies spreads your Blind to enemies within {spread-radius} m (scaled by area).",
            [RuleId.Splinter]         = "A Brittle enemy that dies spreads your Brittle to enemies within {spread-radius} m (scaled by area).",
            [RuleId.ChainReaction]    = "Your Volatile blast ({spread-radius} m, scaled by area) makes the enemies it hits Volatile, storing {chain-share} of what the dead enemy stored.",
        };

        /// <summary>
        /// Facet texts. {a-kind} and {b-kind} read the facet's A or B parameter at each tier and
        /// list all three tiers, with kind choosing the fold and unit. {s} pluralises off the
        /// figure before it. Other names come from Tokens and are priced against the facet's parent
        /// ability, so {radius} here is that ability's radius.
        /// </summary>
        private static readonly Dictionary<FacetId, string> FacetTemplates = new()
        {
            [FacetId.Fork]             = "On its first hit, the bolt splits into {a-n} bolts in a {fork-fan}° fan, each dealing {fork-share} of its dmg.",
            [FacetId.Pierce]           = "Passes through {a-n} enemies, dealing {pierce-loss} less dmg after each.",
            [FacetId.Explosive]        = "Each hit bursts, dealing {explosive-share} of its dmg to other enemies within {a-area} m of it.",
            [FacetId.Knockback]        = "Each hit pushes the enemy {a-push} m along the bolt's flight.",
            [FacetId.Backdraft]        = "When the wall ends, it erupts, dealing {a-dmg} Fire dmg to enemies within {backdraft-radius} m of it. Recast to erupt early.",
            [FacetId.Firesweep]        = "Slides {a-m} m forward over {b-s} s from where it was cast, pushing enemies along, then burns in place. Recast to stop it early.",
            [FacetId.EscalatingBurn]   = "Adds {a-dps} Fire dmg/s every second the wall stands.",
            [FacetId.FiringLine]       = "Allied basic projectiles that pass through the wall deal {a-pct} more dmg for the rest of their flight.",
            [FacetId.Afterfall]        = "On impact, it breaks into {a-n} rock chunks that scatter within the blast and land {shower-delay} s later, each dealing {shower-damage} Fire dmg to enemies within {shower-radius} m.",
            [FacetId.ImpactCrater]     = "On impact, leaves {a:crater-radius} m radius burning zone for {crater-seconds} s, dealing {a-dps} Fire dmg/s.",
            [FacetId.Concussion]       = "Each impact stuns enemies hit for {a-stun} s.",
            [FacetId.RollingBoulder]   = "The impact sets a boulder rolling {a-m} m away from you, dealing {boulder-damage} Fire dmg to enemies it touches.",
            [FacetId.Corona]           = "{a-n} more orb{s}, {a-orbs} in all.",
            [FacetId.Slingshot]        = "Launches all orbs outwards when the orbit ends. Each flies up to {sling-reach} m and explodes in a {sling-radius} m radius, dealing {a-dmg} Fire dmg to enemies hit. Recast to launch early.",
            [FacetId.HeatShove]        = "Orb hits push enemies {a-push} m away from you.",
            [FacetId.SearingBrand]     = "Brands enemies hit for {brand-seconds} s. A branded enemy takes {a-spct} more dmg from every source.",
            [FacetId.EchoingNova]      = "The nova erupts again {echo-delay} s later where you stand, dealing {a-dmg} Frost dmg.",
            [FacetId.DeepFreeze]       = "Freezes enemies hit for {a-freeze} s.",
            [FacetId.LingeringFrost]   = "Each nova leaves frost ground for {lingering-frost-seconds} s, dealing {a-dps} Frost dmg/s.",
            [FacetId.FrostStep]        = "Blinks you to the aim first, up to {a-m} m away; the nova goes off where you land.",
            [FacetId.DeepeningCold]    = "Adds {a-dps} Frost dmg/s every second the field stands.",
            [FacetId.GlacialBastion]   = "Allies and allied summons inside take {a-spct} less dmg. The field blocks enemy projectiles and leaping enemies.",
            [FacetId.Frostwind]        = "Allies and allied summons inside the field have {a-pct} more cooldown recovery. Applies to basic attacks and other active abilities.",
            [FacetId.FlashFreeze]      = "When the field ends, it freezes every enemy inside for {a-freeze} s. Recast to end it early.",
            [FacetId.ShatteringEffigy] = "When it ends, it shatters, dealing {a-dmg} Frost dmg to enemies within {radius} m of it. Recast to shatter early.",
            [FacetId.FrozenIdol]       = "Has {a-pct} of your max health and lasts {b-s} s. Pulses every second, dealing {pulse-damage} Frost dmg to enemies within {taunt-radius} m of it.",
            [FacetId.Sentinel]         = "Every {a-s} s, it fires a frost bolt at the nearest enemy, dealing {sentinel-damage} Frost dmg.",
            [FacetId.Entomb]           = "When it ends, it freezes enemies within {taunt-radius} m for {a-freeze} s. Recast to end it early.",
            [FacetId.Thunderlance]     = "When the channel ends, it fires {a:lance-width} m wide, {lance-length} m long lance, dealing {a-dmg} Storm dmg to enemies it hits.",
            [FacetId.RunningCurrent]   = "You can move at {a-pct} speed and dash while channelling.",
            [FacetId.Surge]            = "Adds {a-dps} Storm dmg/s every second of the channel.",
            [FacetId.Paralysis]        = "Each beam tick stuns enemies hit for {a-stun} s.",
            [FacetId.Magnetic]         = "Pulls enemies within {a-area} m of the orb toward it at {b-push} m/s.",
            [FacetId.Detonation]       = "When the orb ends, it explodes, dealing {a-dmg} Storm dmg to enemies within {detonation-radius} m. Recast to explode early.",
            [FacetId.Discharge]        = "Every {discharge-interval} s, lightning strikes beneath the orb, dealing {a-dmg} Storm dmg to enemies within {discharge-radius} m of the strike.",
            [FacetId.ChargedTrail]     = "Leaves a trail that lasts {trail-seconds} s, dealing {a-dps} Storm dmg/s.",
            [FacetId.Aftershock]       = "Claps again at the same spot {aftershock-delay} s later, dealing {a-dmg} Storm dmg.",
            [FacetId.Thunderstruck]    = "Each clap stuns enemies hit for {a-stun} s.",
            [FacetId.StaticGround]     = "Each clap leaves shocked ground for {ground-seconds} s, dealing {a-dps} Storm dmg/s to enemies on it.",
            [FacetId.Feedback]         = "Each enemy hit reduces this ability’s remaining cooldown by {a-s} s.",
            [FacetId.Homing]           = "Launches toward your aim and locks onto an enemy within {a-n}° of that heading.",
            [FacetId.UndyingFlame]     = "Enemies killed under the effect of Flame Wall extend the wall by {a-s} s.",
            [FacetId.Polarity]         = "At cast start, pulls enemies within {a-area} m toward the impact center.",
            [FacetId.FireDance]        = "When dashing, each orbiting cinder sends out a 120° crescent of fire that travels {fire-dance-travel} m and deals {a-dmg} Fire dmg.",
            [FacetId.SharpEdge]        = "Deals {a-pct} more dmg to enemies already Chilled before the hit.",
            [FacetId.ImbueFrost]       = "Allied basic projectiles that pass through the field freeze enemies they hit directly for {a-freeze} s.",
            [FacetId.Lifeline]         = "While you’re within {lifeline-range} m of your effigy, it takes {a-pct} of your incoming dmg. Attackers that hit you are Chilled.",
            [FacetId.ScatteringBeam]   = "The beam fans outward at a {a-n}° angle while channelling.",
            [FacetId.Seeking]          = "Steers toward the densest group of enemies, turning at up to {a-n}°/s.",
            [FacetId.EyeOfTheStorm]    = "Deals up to {a-pct} more dmg at the center, falling off toward the edge.",
        };

        /// <summary>
        /// Sets the order of StatusKeywords' output lines. "Shock" maps to StatusKind.Shocked.
        /// Matching is whole-word, so "Shocked" or "Burning" in a text match nothing.
        /// </summary>
        private static readonly (string Word, StatusKind Kind)[] StatusWords =
        {
            ("Burn", StatusKind.Burn),
            ("Chill", StatusKind.Chill),
            ("Shock", StatusKind.Shocked),
        };

        /// <summary>
        /// Immutable description of one figure. Evaluate switches on Fold, PerSecond checks it for
        /// HitPerSecond, and Format reads Unit. Stat is read only by the folds that price through a
        /// named stat, and Element only by ElementArea.
        /// </summary>
        private readonly struct Token
        {
            public readonly Fold Fold;
            public readonly StatId Stat;
            /// <summary>
            /// Base figure before the sheet. It receives whatever AbilityDef Resolve was given,
            /// which can be null.
            /// </summary>
            public readonly System.Func<AbilityDef, float> Base;
            public readonly Unit Unit;
            /// <summary>
            /// Set only through the ElementArea constructor, where it builds the context for Fire
            /// area scaling and the like. It is 0 everywhere else.
            /// </summary>
            public readonly Element Element;

            /// <summary>
            /// Fixed fold with zero stat and element. Evaluate's default branch returns the base
            /// unchanged, so these figures never get an ember value.
            /// </summary>
            public Token(System.Func<AbilityDef, float> baseOf, Unit unit)
                : this(Fold.Fixed, 0, baseOf, unit, 0) { }
            // An element's own reach.
            public Token(Element element, System.Func<AbilityDef, float> baseOf)
                : this(Fold.ElementArea, StatId.Area, baseOf, Unit.Metres, element) { }
            /// <summary>
            /// The general form. Element defaults to 0 because only ElementArea tokens use it.
            /// </summary>
            public Token(Fold fold, StatId stat, System.Func<AbilityDef, float> baseOf,
                Unit unit, Element element = 0)
            {
                Fold = fold;
                Stat = stat;
                Base = baseOf;
                Unit = unit;
                Element = element;
            }
        }

        /// <summary>
        /// How Evaluate turns a base into the effective figure. Hit and HitPerSecond go through
        /// Damage and DirectDamage. Scaled and ElementArea multiply the base by an area multiplier.
        /// Value applies the stat to the base, and Time and TimeNoContext use sheet.Time.
        /// GeneralStatusEffect multiplies by the context-free status multiplier. ChainCount and
        /// ChainRange follow rules, and Fixed stays as is.
        /// </summary>
        private enum Fold { Hit, HitPerSecond, Scaled, Value, Time, TimeNoContext, ChainCount,
                            ChainRange, GeneralStatusEffect, ElementArea, Fixed }

        /// <summary>
        /// Percent values are fractions that Format multiplies by 100 and suffixes with %. Damage
        /// also serves as the unit for plain counts such as orbs and chains. Metres and Seconds
        /// matter only to ember-only placeholders, which put the unit inside the parenthesis.
        /// </summary>
        private enum Unit { Damage, Metres, Seconds, Percent }

        // ---------------------------------------------------------------- entry points

        public static SkillDescription Ability(AbilityId id, StatSheet sheet, int slot = -1,
            Element element = Element.None)
        {
            // Needs both a template and a catalog def; if either is missing the result is an empty
            // description instead of a throw.
            if (!Abilities.TryGetValue(id, out var template) || !AbilityCatalog.TryGet(id, out var def))
                return new SkillDescription(string.Empty);
            // The staff's bolt is a commitment, not a skin choice: it takes the element stoked to.
            if (id == AbilityId.Bolt && element != Element.None)
                template = $"Fires a {element} bolt, dealing {{damage}} {element} dmg to the first enemy it hits and applying {StatusNoun(element)}.";
            // For a Bolt with an element, the template is first rebuilt: {{damage}} in the
            // interpolated string becomes a literal {damage} for Resolve, and the element name and
            // status noun are written in as plain text. The passed element reaches the StatContext
            // only when the def's own element is None.
            return Resolve(template, def, sheet, slot, null, 0, 0, element);
        }

        /// <summary>
        /// Only Frost and Fire are named. Every other element, None included, reads as Shock.
        /// </summary>
        private static string StatusNoun(Element element) => element switch
        {
            Element.Frost => "Chill",
            Element.Fire => "Burn",
            _ => "Shock",
        };

        /// <summary>
        /// Lets callers check for a text first, since Facet otherwise returns an empty description.
        /// </summary>
        public static bool HasFacet(FacetId id) => FacetTemplates.ContainsKey(id);

        public static SkillDescription Facet(FacetId id, int tier, StatSheet sheet = null, int slot = -1,
            int from = 0, Element element = Element.None)
        {
            if (!FacetTemplates.TryGetValue(id, out var template)) return new SkillDescription(string.Empty);
            // These lookups use Get, not TryGet. A facet with a template must therefore also exist
            // in FacetCatalog and point at an ability that AbilityCatalog holds.
            var facet = FacetCatalog.Get(id);
            // The parent ability supplies the def and the element context, so shared tokens such
            // as {radius} or {taunt-radius} are priced against that ability. Tier is only the
            // highlighted tier; all three are listed.
            return Resolve(template, AbilityCatalog.Get(facet.Ability), sheet, slot, facet, tier, from, element);
        }

        /// <summary>
        /// An iterator, so nothing runs until it is enumerated. It yields the held facets of one
        /// ability's kit position with their resolved texts, cast in the class's element when the
        /// class catalog has one, else None.
        /// </summary>
        public static IEnumerable<(FacetId Id, int Tier, string Text)> HeldFacets(
            RunPlayer member, AbilityId id, StatSheet sheet, int slot)
        {
            // A null member, or an ability not in the member's kit, gives -1 and ends the sequence
            // before any facet array is read.
            var position = member == null ? -1 : Kits.Position(member, id);
            if (position < 0) yield break;
            // The element a stoked run casts in, so the descriptions name the numbers the run has.
            var element = ClassCatalog.Get(member.Class)?.Element ?? Element.None;
            // Each kit position owns two adjacent facet slots. Position 2 reads Facets[4] and
            // Facets[5] and the matching FacetTiers entries.
            for (var i = 0; i < 2; i++)
            {
                var index = position * 2 + i;
                var facet = member.Facets[index];
                var tier = member.FacetTiers[index];
                // Empty slots and tier-0 entries are skipped, so a position can yield zero, one or
                // two facets.
                if (facet != FacetId.None && tier >= 1)
                    yield return (facet, tier, Facet(facet, tier, sheet, slot, element: element).Text);
            }
        }

        public static SkillDescription Node(SkillNode node, StatSheet sheet, int slot = -1)
        {
            // `is Normal or Notable` binds before &&, so a template is resolved only for those two
            // kinds when a rule template exists. Any other node, or one of those kinds without a
            // template, shows node.Text verbatim.
            if (node.Kind is NodeKind.Normal or NodeKind.Notable && Rules.TryGetValue(node.Rule, out var template))
                return Resolve(template, null, sheet, -1);
            return new SkillDescription(node.Text);
        }

        // ---------------------------------------------------------------- composed blocks

        // "Cooldown X s", the effective figure beside it in ember when haste or a combo took something off it.
        public static string CooldownRow(AbilityId id, StatSheet sheet, int slot) =>
            CooldownRow(id, sheet, slot, 0);

        /// <summary>
        /// The catalog cooldown, with the effective one in ember beside it. Worked: for a 6 s base,
        /// suppose sheet.Time gives 4; a 50% combo on slot 1 then divides by 1.5, giving 2.67. That
        /// prints "Cooldown 6 (2.67) s", joined by no-break spaces.
        /// </summary>
        public static string CooldownRow(AbilityId id, StatSheet sheet, int slot, int comboPercent,
            Element boltElement = Element.None)
        {
            // No row for an unknown ability or one whose cooldown is zero or negative.
            if (!AbilityCatalog.TryGet(id, out var def) || def.Cooldown <= SimScalar.Zero) return string.Empty;
            sheet ??= StatSheet.Neutral;
            // The staff's cooldown follows the bolt being cast - a char and a frost bolt are not the
            // same cast time once the current element is asked against.
            var element = id == AbilityId.Bolt ? boltElement : def.Element;
            // The Bolt takes the caller's boltElement, other abilities their own. Element, ability
            // and slot all go into the context, so element-, ability- or slot-specific recovery
            // applies.
            var raw = (float)sheet.Time(StatId.CooldownRecovery, def.Cooldown, new StatContext(element, def.Id, slot));
            // Slot 0 never takes the combo division, and a zero or negative comboPercent leaves
            // raw alone.
            if (slot != 0 && comboPercent > 0) raw /= 1f + comboPercent / 100f;
            // Both figures are rounded the same way before they are compared, so a change that
            // rounds away prints no ember value.
            var baseShown = System.Math.Round((double)def.Cooldown, 2, System.MidpointRounding.AwayFromZero);
            var shown = System.Math.Round((double)raw, 2, System.MidpointRounding.AwayFromZero);
            // The base goes through Format and the effective figure through its own "0.##" format,
            // both in the invariant culture, so equal values look identical.
            var text = "Cooldown" + Nb + Format((float)def.Cooldown, Unit.Seconds);
            if (shown != baseShown) text += Nb + Ember("(" + shown.ToString("0.##", C) + ")");
            return text + Nb + "s";
        }

        /// <summary>
        /// One-line summary of a status with the sheet applied. Kinds other than Burn, Shocked and
        /// Chill give an empty string.
        /// </summary>
        public static string Status(StatusKind status, StatSheet sheet)
        {
            sheet ??= StatSheet.Neutral;
            // The status power multiplier, read by applying StatusEffect to One in that status's
            // context. The Burn, Shock and Chill figures are all scaled by it.
            var sheetPower = (float)sheet.Value(StatId.StatusEffect, SimScalar.One, StatContext.ForStatus(status));
            switch (status)
            {
                case StatusKind.Burn:
                    // Burn length is StatusSeconds applied to the shared StatusDuration, separate
                    // from the power multiplier.
                    var burnSeconds = (float)sheet.Value(StatId.StatusSeconds, Tuning.StatusDuration, StatContext.ForStatus(StatusKind.Burn));
                    return $"Burns for {Moved((float)Tuning.BurnPerSecond, (float)Tuning.BurnPerSecond * sheetPower, Unit.Percent)} of the hit's dmg per second for {Moved((float)Tuning.StatusDuration, burnSeconds, Unit.Seconds)}{Nb}s";
                // Target count is 3, or 5 when the sheet holds Overload. Moved then shows 5 in
                // ember after the base 3.
                case StatusKind.Shocked: return $"Deals {Moved((float)Tuning.ShockFraction, (float)Tuning.ShockFraction * sheetPower, Unit.Percent)} of the hit to up to {Moved(3f, sheet.Has(RuleId.Overload) ? 5 : 3, Unit.Damage)} nearby enemies chosen at random";
                case StatusKind.Chill: return $"{Moved((float)Tuning.ChillSlow, (float)Tuning.ChillSlow * sheetPower, Unit.Percent)} slow";
            }
            return string.Empty;
        }

        /// <summary>
        /// Adds one explanation line for each status word found in the text, in StatusWords order,
        /// joined with newlines. A word is listed once however often it appears, and null text or
        /// no match gives an empty string.
        /// </summary>
        public static string StatusKeywords(string text, StatSheet sheet)
        {
            var lines = new List<string>();
            foreach (var (word, kind) in StatusWords)
            {
                // Case-sensitive and bounded by word breaks, so "Burn." matches but "burn" and
                // "Burning" do not.
                if (Regex.IsMatch(text ?? string.Empty, $@"\b{word}\b"))
                    lines.Add($"{word}: {Status(kind, sheet)}.");
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Compares the formatted strings, not the floats, so a change hidden by two-decimal
        /// rounding shows only the base.
        /// </summary>
        private static string Moved(float baseValue, float effective, Unit unit)
        {
            var shown = Format(baseValue, unit);
            var moved = Format(effective, unit);
            return moved == shown ? shown : shown + Nb + Ember("(" + moved + ")");
        }

        public static string UltimateRow() => "Charges from kills";

        /// <summary>
        /// No def and slot -1, so the context is StatContext.None and both figures stay fixed.
        /// </summary>
        public static SkillDescription Dash(StatSheet sheet) => Resolve(DashTemplate, null, sheet, -1);

        // The two charges' own recharge, on the [Space] row.
        public static string DashRow(StatSheet sheet, int charges)
        {
            // {dash-recharge} is TimeNoContext, so DashRecharge is scaled by sheet.Time with no
            // ability context. The trailing " s" becomes a no-break space through Resolve's unit
            // handling.
            var recharge = Resolve("Recharge" + Nb + "{dash-recharge} s", null, sheet, -1).Text;
            // The maximum always prints as 2, and the actual count follows in ember only when it
            // differs. The noun is singular only for exactly 1. Worked: charges 1 gives "Recharge
            // … · 2 (1) charge".
            return $"{recharge} · {2.ToString(C) + (charges == 2 ? "" : Nb + Ember("(" + charges.ToString(C) + ")"))}{Nb}{(charges == 1 ? "charge" : "charges")}";
        }

        // The slot a skill is wearing, -1 on one the kit has left - what picks its numbers for the
        // player in hand.
        public static int SlotOf(PlayerState player, AbilityId id)
        {
            // A linear scan that returns the first slot holding the id. A null player, or an id in
            // no slot, gives -1.
            if (player == null) return -1;
            for (var i = 0; i < player.Slots.Length; i++)
                if (player.Slots[i] == id) return i;
            return -1;
        }

        /// <summary>
        /// Wraps text in the cached rich-text colour tag; the tag is built on the first call.
        /// </summary>
        public static string Ember(string text) => EmberOpen + text + "</color>";

        /// <summary>
        /// The template reader behind every text. It walks the template once, copying literal runs
        /// and replacing each {…} placeholder. A leading '=' prints only the effective figure, and
        /// 'a:' or 'an:' adds an article. a-/b- names read a facet's tiers, and {s} pluralises.
        /// facet and tier are passed only by Facet, and ultimateTier and ultimateFacet only by
        /// UltimateFacetEffect.
        /// </summary>
        private static SkillDescription Resolve(string template, AbilityDef def, StatSheet sheet, int slot,
            FacetDef facet = null, int tier = 0, int from = 0, Element element = Element.None, int ultimateTier = 1,
            bool ultimateFacet = false)
        {
            sheet ??= StatSheet.Neutral;
            // The passed element is used only when the ability has none. Without a def the context
            // is StatContext.None.
            var context = def != null
                ? new StatContext(def.Element == Element.None ? element : def.Element, def.Id, slot)
                : StatContext.None;

            // Figures written literally into a template, as in "Every 0.33 s", get a no-break
            // space before a lone m or s. The lookahead skips words such as "more" and a unit
            // letter followed by '{'. Placeholder figures are handled in the loop, since the char
            // before their unit is '}', not a digit.
            template = Regex.Replace(template, @"(?<=\d) (?=[ms](?![A-Za-z{]))", Nb);
            var sb = new System.Text.StringBuilder(template.Length + 32);
            // Text of the last figure appended, which {s} reads. It starts empty, so a {s} before
            // any figure gives "s".
            var spoken = string.Empty;
            var i = 0;
            while (i < template.Length)
            {
                var open = template.IndexOf('{', i);
                // No more placeholders: copy the tail and stop.
                if (open < 0) { sb.Append(template, i, template.Length - i); break; }
                // Every '{' needs a later '}'. Otherwise close is -1, the Substring length goes
                // negative and it throws.
                var close = template.IndexOf('}', open);
                sb.Append(template, i, open - i);
                var name = template.Substring(open + 1, close - open - 1);
                i = close + 1;
                // {s} is a literal plural, off the last figure spoken.
                if (name == "s")
                {
                    // Only an exact "1" stays singular: "orb" after 1, but "orbs" after 2 or 1.5.
                    if (spoken != "1") sb.Append('s');
                    continue;
                }
                // Stripped before the article is split off. The ember-only branch below never
                // prints an article.
                var ember = name.StartsWith("=", System.StringComparison.Ordinal);
                if (ember) name = name.Substring(1);
                // `{a:name}` takes an article by whether the figure starts with a vowel sound.
                string article = null;
                var at = name.IndexOf(':');
                // Only the case of the article's first letter is used; TakesAn decides between "a"
                // and "an". With a length of 8, {a:length} becomes "an 8" and {an:length} becomes
                // "an 8" too.
                if (at >= 0) { article = name.Substring(0, at); name = name.Substring(at + 1); }
                // `{a-kind}`/`{b-kind}` is the facet's first or second figure of that kind, at its three tiers.
                if (facet != null && (name.StartsWith("a-", System.StringComparison.Ordinal)
                    || name.StartsWith("b-", System.StringComparison.Ordinal)))
                {
                    var first = name[0] == 'a';
                    var kind = name.Substring(2);
                    // 'a' reads facet.A and 'b' reads facet.B at each tier. The kind after the
                    // dash shapes the Token: n, m, push, s, stun and freeze are fixed, and dmg and
                    // dps are Hit without a per-second factor. area is Scaled, spct uses the
                    // general status multiplier, and orbs adds 3 (Corona's a-n of 2 shows 5). An
                    // unknown kind throws ArgumentException.
                    var figure = TierNumbers(t => FacetToken(kind, (float)(first ? facet.A(t) : facet.B(t))),
                        tier, def, sheet, context, out var count);
                    // The article follows count, the spoken figure. That is the tier-1 figure when
                    // the tiers differ (raised to "2" if it is "1"), otherwise the active tier's
                    // figure.
                    if (article != null)
                        sb.Append(TakesAn(count) ? char.IsUpper(article[0]) ? "An " : "an "
                            : char.IsUpper(article[0]) ? "A " : "a ");
                    sb.Append(figure);
                    spoken = count;
                    // A unit right after the figure is held to it by a non-breaking space.
                    if (i + 1 < template.Length && template[i] == ' '
                        && (template[i + 1] == 'm' || template[i + 1] == 's')
                        && (i + 2 >= template.Length || !char.IsLetter(template[i + 2])))
                    {
                        // A figure followed by " m" or " s" that doesn't start a word: the space
                        // becomes a no-break space and is consumed. "{a-m} m forward" keeps the
                        // figure and m together, while "{a-n} more" is left alone.
                        sb.Append(Nb);
                        i++;
                    }
                    continue;
                }
                // An ultimate facet's own figures, and a fork's fan, run across the tiers too.
                if (((ultimateFacet && !Tokens.ContainsKey(name))
                    || (facet != null && name == "fork-fan")))
                {
                    // Names outside Tokens in an ultimate facet are the per-tier figures computed
                    // by UltimateRules. Inside a facet, fork-fan is (bolts − 1) ×
                    // BoltForkSpreadDegrees, so 3 bolts with a 15° spread would show 30. Facets
                    // use their own tier and ultimate facets use ultimateTier. TierNumbers writes
                    // spoken directly.
                    sb.Append(TierNumbers(t => NamedToken(name, facet, t), facet != null ? tier : ultimateTier,
                        def, sheet, context, out spoken));
                    if (i + 1 < template.Length && template[i] == ' ' && (template[i + 1] == 'm' || template[i + 1] == 's')
                        && (i + 2 >= template.Length || !char.IsLetter(template[i + 2])))
                    {
                        sb.Append(Nb);
                        i++;
                    }
                    continue;
                }
                // Everything else is a single figure. Names not computed per tier are looked up in
                // Tokens at ultimateTier, and a name found nowhere throws KeyNotFoundException, as
                // does an a-/b- name resolved without a facet.
                var token = NamedToken(name, facet, ultimateTier);
                var baseValue = token.Base(def);
                // The shown base includes the per-second factor, matching Evaluate, which applies
                // the same factor to HitPerSecond. Worked: damage 10 with a 0.5 s tick shows 20.
                // If the sheet priced 10 damage at 15, the effective figure is 30, printed "20
                // (30)".
                var shown = Format(baseValue * PerSecond(token, def), token.Unit);
                var effective = Evaluate(token, def, sheet, context, baseValue);
                var moved = Format(effective, token.Unit);
                // Ember-only form. The preceding space becomes a no-break space and only the
                // effective figure prints, with m or s inside the parenthesis, so the template
                // must not repeat the unit.
                if (ember)
                {
                    // The parenthesis is the whole figure - the unit goes with it, inside the ember.
                    if (sb.Length > 0 && sb[sb.Length - 1] == ' ') sb[sb.Length - 1] = Nb[0];
                    var unit = token.Unit == Unit.Metres ? "\u00A0m" : token.Unit == Unit.Seconds ? "\u00A0s" : string.Empty;
                    sb.Append(Ember("(" + moved + unit + ")"));
                }
                else
                {
                    // The article is chosen on the base figure, not the moved one.
                    if (article != null)
                        sb.Append(TakesAn(shown) ? char.IsUpper(article[0]) ? "An " : "an "
                            : char.IsUpper(article[0]) ? "A " : "a ");
                    sb.Append(shown);
                    // The effective figure follows the base in ember when the sheet moved it.
                    if (moved != shown) sb.Append(Nb).Append(Ember("(" + moved + ")"));
                    if (i + 1 < template.Length && template[i] == ' '
                        && (template[i + 1] == 'm' || template[i + 1] == 's')
                        && (i + 2 >= template.Length || !char.IsLetter(template[i + 2])))
                    {
                        sb.Append(Nb);
                        i++;
                    }
                }
            }
            return new SkillDescription(sb.ToString());
        }

        // A token by name at a tier: the fork's fan and the ultimate facets' figures, else the table's.
        private static Token NamedToken(string name, FacetDef facet, int t) => name switch
        {
            "fork-fan" => FacetToken("n", (float)((facet.A(t) - (SimScalar)1) * Tuning.BoltForkSpreadDegrees)),
            "eruption-interval" => FacetToken("s", (float)UltimateRules.EruptionInterval(t)),
            "firestorm-damage" => FacetToken("dmg", UltimateRules.FirestormDamage(t)),
            "heatshock-seconds" => FacetToken("stun", (float)UltimateRules.HeatShockSeconds(t)),
            "heatshock-radius" => FacetToken("area", 3f),
            "icebreak-damage" => FacetToken("dmg", UltimateRules.IcebreakDamage(t)),
            "stormline-damage" => FacetToken("dmg", UltimateRules.StormlineDamageAt(t)),
            "lightning-rod-bonus" => FacetToken("pct", (float)UltimateRules.LightningRodBonus(t)),
            "glacial-draw-speed" => new Token(_ => UltimateRules.GlacialDrawSpeedAt(t), Unit.Metres),
            "glacial-draw-freeze" => FacetToken("freeze", (float)UltimateRules.GlacialDrawFreezeSeconds(t)),
            _ => Tokens[name],
        };

        // A facet's param figure {a-kind}/{b-kind} as the catalog names them - one kind's first and
        // second, at a tier.
        private static Token FacetToken(string kind, float value) => kind switch
        {
            "n" => new Token(_ => value, Unit.Damage),
            "orbs" => new Token(_ => 3f + value, Unit.Damage),         // The body's orbs plus the facet's.
            "dmg" or "dps" => new Token(Fold.Hit, StatId.Damage, _ => value, Unit.Damage),
            "m" => new Token(_ => value, Unit.Metres),
            "push" => new Token(_ => value, Unit.Metres),
            "s" => new Token(_ => value, Unit.Seconds),
            "duration" => new Token(Fold.Value, StatId.Duration, _ => value, Unit.Seconds),
            "stun" => new Token(_ => value, Unit.Seconds),
            "freeze" => new Token(_ => value, Unit.Seconds),
            "pct" => new Token(_ => value, Unit.Percent),
            "area" => new Token(Fold.Scaled, StatId.Area, _ => value, Unit.Metres),
            "spct" => new Token(Fold.GeneralStatusEffect, StatId.StatusEffect, _ => value, Unit.Percent),
            _ => throw new System.ArgumentException($"No facet token kind '{kind}'.", nameof(kind)),
        };

        /// <summary>
        /// Effect text of an ultimate facet option at a tier. Its own figures list all three tiers,
        /// while shared Tokens such as firestorm-radius print once.
        /// </summary>
        public static string UltimateFacetEffect(AbilityId ultimate, int option, StatSheet sheet = null, int tier = 1)
        {
            var template = (ultimate, option) switch
            {
                (AbilityId.Inferno, 1) => "Every {eruption-interval} s, a meteor falls inside the aura, dealing {firestorm-damage} Fire dmg to enemies within {firestorm-radius} m.",
                (AbilityId.Inferno, 2) => "Every {eruption-interval} s, a random {heatshock-radius} m radius ground eruption stuns enemies hit for {heatshock-seconds} s.",
                (AbilityId.Whiteout, 1) => "Every {eruption-interval} s, launches an {icebreak-width} m wide ice wave that travels {icebreak-travel} m in your facing direction, dealing {icebreak-damage} Frost dmg. Freezes enemies hit for {icebreak-freeze} s. Each enemy can be frozen once per ultimate cast.",
                (AbilityId.Whiteout, 2) => "Pulls enemies toward its center at {glacial-draw-speed} m/s. Freezes enemies for {glacial-draw-freeze} s, once per cast.",
                (AbilityId.Tempest, 1)  => "Locks onto one enemy. Each consecutive strike after the first deals +{lightning-rod-bonus} dmg, stacking up to 3 times. The bonus resets when switching targets.",
                (AbilityId.Tempest, 2)  => "Strikes the farthest enemy in range. The {stormline-width} m wide lightning line deals a separate hit of {stormline-damage} Storm dmg to enemies on it.",
                _ => string.Empty,
            };
            // An unknown pair gives an empty string without resolving. Otherwise the ultimate's
            // catalog def, read with Get, prices the shared tokens, with slot -1 and no facet.
            return template.Length == 0
                ? string.Empty
                : Resolve(template, AbilityCatalog.Get(ultimate), sheet, -1, null, 0, 0, Element.None, tier, true).Text;
        }

        // The facet's name with its tier, over its effect.
        public static string UltimateFacetSegment(AbilityId ultimate, int option, StatSheet sheet = null, int tier = 1)
        {
            var name = UltimateFacetName(ultimate, option);
            // A bold header of the name and BuildText.TierName(tier), a newline, then the effect
            // at that same tier.
            return name.Length == 0 ? string.Empty : "<b>" + name + " " + BuildText.TierName(tier) + "</b>\n" + UltimateFacetEffect(ultimate, option, sheet, tier);
        }

        // The figure at each of the three tiers, the active one bold with its effective figure, the
        // others dimmed - or the one figure when the tiers don't move it.
        private static string TierNumbers(System.Func<int, Token> tokenAt, int active, AbilityDef def, StatSheet sheet,
            in StatContext context, out string spoken)
        {
            // Base figures for tiers 1 to 3, each with its per-second factor. Only the active tier
            // is also priced through the sheet.
            var figures = new string[3];
            for (var t = 1; t <= 3; t++)
            {
                var token = tokenAt(t);
                figures[t - 1] = Format(token.Base(def) * PerSecond(token, def), token.Unit);
            }
            // Out-of-range tiers are clamped: 0 reads as 1 and 5 reads as 3.
            active = System.Math.Max(1, System.Math.Min(3, active));
            var current = tokenAt(active);
            var moved = Format(Evaluate(current, def, sheet, context, current.Base(def)), current.Unit);
            var shown = figures[active - 1] + (moved == figures[active - 1] ? "" : Nb + Ember("(" + moved + ")"));
            // Compares formatted figures, so tiers that differ only beyond two decimals count as
            // equal and print once.
            var varies = figures[0] != figures[1] || figures[1] != figures[2];
            spoken = varies ? figures[0] : figures[active - 1];
            // Keeps a following {s} plural after a tier list that opens with 1, as in "1 / 2 / 3
            // more orbs".
            if (varies && spoken == "1") spoken = "2";
            // When the tiers agree, only the active figure and any ember value print, with no bold
            // or dimming.
            if (!varies) return shown;
            var dimOpen = "<color=#" + ColorUtility.ToHtmlStringRGB(UiPalette.SandstoneDim) + ">";
            for (var i = 0; i < 3; i++)
                figures[i] = i == active - 1 ? "<b>" + shown + "</b>" : dimOpen + figures[i] + "</color>";
            // Worked: tiers 2, 3 and 4 with tier 2 active and the sheet moving it to 3.6 print a
            // dimmed 2, a bold "3 (3.6)" and a dimmed 4, separated by " / ".
            return string.Join(" / ", figures);
        }

        // Whether a figure is read with "an": eight..., eleven..., eighteen... (and their thousands).
        private static bool TakesAn(string number)
        {
            // Reads only the digits before any decimal point. A leading 8 takes "an" (8, 80, 800),
            // and so does a whole part starting with 11 or 18 whose length is 2, 5, 8 and so on
            // (11, 18, 11000). An empty whole part gives false.
            var dot = number.IndexOf('.');
            var whole = dot >= 0 ? number.Substring(0, dot) : number;
            if (whole.Length == 0) return false;
            if (whole[0] == '8') return true;
            // The length test keeps 110 and 1800 on "a" while 11 and 18000 take "an".
            return whole.Length % 3 == 2 && (whole.StartsWith("11", System.StringComparison.Ordinal)
                || whole.StartsWith("18", System.StringComparison.Ordinal));
        }

        private static float PerSecond(in Token token, AbilityDef def)
        {
            // Only HitPerSecond tokens with a def and a positive TickInterval get a factor, 1 /
            // TickInterval: a 0.25 s tick gives 4. Everything else gets 1.
            return token.Fold == Fold.HitPerSecond && def != null && def.TickInterval > SimScalar.Zero
                ? (float)(SimScalar.One / def.TickInterval)
                : 1f;
        }

        // The figure as the sim prices it.
        private static float Evaluate(in Token token, AbilityDef def, StatSheet sheet, in StatContext context, float baseValue)
        {
            // The figure the sheet produces from a base. The cases differ in which stat is read,
            // whether the ability context is passed, and whether the sheet sees the base itself or
            // only 1 as a multiplier.
            switch (token.Fold)
            {
                case Fold.Hit:
                case Fold.HitPerSecond:
                    // Damage is read in the ability context, but DirectDamage is read without one,
                    // so it applies to every ability alike. The per-second factor turns a per-tick
                    // hit into a rate.
                    return (float)(sheet.Value(StatId.Damage, SimScalar.FromSingle(baseValue), context) * sheet.Value(StatId.DirectDamage, SimScalar.FromSingle(1f)))
                        * PerSecond(token, def);
                case Fold.Scaled:
                    // The sheet prices 1 and the base is multiplied outside, so the area stat acts
                    // as a pure multiplier on any base.
                    return baseValue * (float)sheet.Value(token.Stat, SimScalar.FromSingle(1f), context);
                case Fold.Value:
                    // The sheet sees the base itself here, unlike Scaled.
                    return (float)sheet.Value(token.Stat, SimScalar.FromSingle(baseValue), context);
                case Fold.Time:
                    return (float)sheet.Time(token.Stat, SimScalar.FromSingle(baseValue), context);
                case Fold.TimeNoContext:
                    // Same as Time but without the ability context, as DashRow needs.
                    return (float)sheet.Time(token.Stat, SimScalar.FromSingle(baseValue));
                case Fold.GeneralStatusEffect:
                    // Context-free status multiplier on the base, as for SearingBrand's or
                    // GlacialBastion's percentages.
                    return baseValue * (float)sheet.Value(token.Stat, SimScalar.One);
                case Fold.ElementArea:
                    // The token's own element with a default ability and slot -1, so area bonuses
                    // for that element apply to rule texts that have no ability.
                    return baseValue * (float)sheet.Value(StatId.Area, SimScalar.FromSingle(1f),
                        new StatContext(token.Element, default, -1));
                case Fold.ChainCount:
                    // WideArc replaces the base with 3, and FocusedBolt takes one off. With both
                    // held the count is 2; with only FocusedBolt it is 1.
                    return (sheet.Has(RuleId.WideArc) ? 3f : baseValue) - (sheet.Has(RuleId.FocusedBolt) ? 1f : 0f);
                case Fold.ChainRange:
                    // WideArc replaces the range with WideArcRange, then Storm area for
                    // ArcLightning scales whichever applies.
                    return (sheet.Has(RuleId.WideArc) ? (float)Tuning.WideArcRange : baseValue)
                        * (float)sheet.Value(StatId.Area, SimScalar.FromSingle(1f), new StatContext(Element.Storm, AbilityId.ArcLightning, -1));
                default:
                    // Fixed lands here and keeps the base.
                    return baseValue;
            }
        }

        private static string Format(float value, Unit unit)
        {
            // Percent fractions become percentages first: 0.125 gives 12.5%.
            var displayed = unit == Unit.Percent ? value * 100f : value;
            // Rounded to two decimals away from zero, then printed with "0.##" in the invariant
            // culture: 3.0 gives "3" and 1.256 gives "1.26".
            return System.Math.Round((double)displayed, 2, System.MidpointRounding.AwayFromZero).ToString("0.##", C)
                + (unit == Unit.Percent ? "%" : string.Empty);
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal mark, which TakesAn relies on to find the
        /// whole part.
        /// </summary>
        private static readonly System.Globalization.CultureInfo C = System.Globalization.CultureInfo.InvariantCulture;
    }
}
