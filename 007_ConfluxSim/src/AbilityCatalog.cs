/*
 * Holds every ability definition in four static stores: the class spells, the shared Bolt, the
 * three ultimates and the relic effects. It also resolves an AbilityId to its definition. All
 * exposes only the class spells, which AbilityForms reads to build its id-to-form table, and
 * Ultimates exposes the ultimate array; relics are reachable only through TryGet or Get. TryGet
 * scans the stores in a fixed order, so Get and every caller see the first definition carrying an
 * id. Fields an initializer leaves unset keep AbilityDef's defaults; MaxRange, for example, falls
 * back to Tuning.CastRange.
 */
using System;
using System.Collections.Generic;

namespace Conflux.Sim
{
    /// <summary>All ability definitions. The catalog is immutable and shared.</summary>
    public static class AbilityCatalog
    {
        /// <summary>
        /// Class spells, the only store that sets Form and the only one AbilityForms reads. Integer
        /// literals such as Cooldown = 12 are converted to SimScalar, and FromRaw values are raw
        /// fixed-point bits. For zone, aura and beam bodies, Damage lands once per TickInterval,
        /// and DamagePerSecond is Damage / TickInterval. FlameWall's (SimScalar)30 / (SimScalar)3
        /// is therefore 10 per tick.
        /// </summary>
        private static readonly AbilityDef[] Defs =
        {
            // -------- Fire --------
            new AbilityDef
            {
                // Projectile entries carry Reach = Tuning.BasicReach because
                // AbilityDef.TravelBudget starts from Reach. ReachTicks then divides that budget
                // by Speed times the tick length and rounds up.
                Id = AbilityId.Fireball, Form = AbilityForm.Projectile, Element = Element.Fire, Body = Body.Projectile,
                Damage = 16, Cooldown = SimScalar.FromRaw(3435973888L), Speed = 14, Radius = SimScalar.FromRaw(1503238528L), Duration = SimScalar.FromRaw(6442450944L), SplashRadius = SimScalar.FromRaw(6442450944L),
                Reach = Tuning.BasicReach,
            },
            new AbilityDef
            {
                Id = AbilityId.FlameWall, Form = AbilityForm.Zone, Element = Element.Fire, Body = Body.Zone,
                Shape = ZoneShape.Line, Damage = (SimScalar)30 / (SimScalar)3, TickInterval = Tuning.AreaTickInterval, Cooldown = 12, Length = 6, Radius = 1, Duration = 5,
            },
            new AbilityDef
            {
                Id = AbilityId.Meteor, Form = AbilityForm.Burst, Element = Element.Fire, Body = Body.Burst,
                Origin = BurstOrigin.AimPoint, Damage = 150, Cooldown = 18, Radius = 4, Delay = SimScalar.FromRaw(3435973888L),
            },
            // -------- Frost --------
            new AbilityDef
            {
                Id = AbilityId.IceLance, Form = AbilityForm.Projectile, Element = Element.Frost, Body = Body.Projectile,
                Damage = 25, Cooldown = 1, Speed = 22, Radius = SimScalar.FromRaw(1288490240L), Duration = SimScalar.FromRaw(5153960960L), Pierce = 1,
                Reach = Tuning.BasicReach,
            },
            new AbilityDef
            {
                Id = AbilityId.FrostNova, Form = AbilityForm.Burst, Element = Element.Frost, Body = Body.Burst,
                Origin = BurstOrigin.Caster, Damage = 120, Cooldown = 12, Radius = 4,
            },
            new AbilityDef
            {
                Id = AbilityId.GlacialField, Form = AbilityForm.Zone, Element = Element.Frost, Body = Body.Zone,
                Shape = ZoneShape.Circle, Damage = 7, TickInterval = Tuning.AreaTickInterval, Cooldown = 18, Radius = 5, Duration = 6,
            },
            // -------- Storm --------
            new AbilityDef
            {
                Id = AbilityId.ArcLightning, Form = AbilityForm.Projectile, Element = Element.Storm, Body = Body.Projectile,
                Damage = 20, Cooldown = SimScalar.FromRaw(2576980480L), Speed = 30, Radius = SimScalar.FromRaw(1073741824L), Duration = SimScalar.FromRaw(3435973888L), Pierce = 0,
                Reach = Tuning.BasicReach,
            },
            new AbilityDef
            {
                Id = AbilityId.ArcBeam, Form = AbilityForm.Sustained, Element = Element.Storm, Body = Body.Beam,
                Damage = 25, TickInterval = Tuning.AreaTickInterval, Cooldown = 15, Length = 8, Radius = SimScalar.Half, Duration = 3,
            },
            new AbilityDef
            {
                Id = AbilityId.LightningOrb, Form = AbilityForm.Projectile, Element = Element.Storm, Body = Body.Zone,
                Shape = ZoneShape.Circle, Damage = 20, TickInterval = Tuning.AreaTickInterval, Cooldown = 18, Radius = 3, Duration = 4,
                Speed = Tuning.OrbSpeed,
            },
            new AbilityDef
            {
                Id = AbilityId.IceEffigy, Form = AbilityForm.Sustained, Element = Element.Frost, Body = Body.Summon,
                Damage = 0, Cooldown = 15, Radius = 4, Duration = 4,
            },
            new AbilityDef
            {
                Id = AbilityId.Thunderclap, Form = AbilityForm.Burst, Element = Element.Storm, Body = Body.Burst,
                Origin = BurstOrigin.AimPoint, Damage = 80, Cooldown = 12, Radius = 4,
            },
            new AbilityDef
            {
                Id = AbilityId.CinderOrbit, Form = AbilityForm.Sustained, Element = Element.Fire, Body = Body.Summon,
                Damage = 15, Cooldown = 15, Duration = 6, Radius = Tuning.CinderOrbHitRadius,
            },
        };

        /// <summary>The class-less basic attack every class has alongside its own spell.</summary>
        public static readonly AbilityDef Bolt = new AbilityDef
        {
            Id = AbilityId.Bolt, Element = Element.None, Body = Body.Projectile,
            Damage = Tuning.BoltDamage, Cooldown = Tuning.BoltCooldown, Speed = 24, Radius = SimScalar.FromRaw(1288490240L), Pierce = 0,
            Reach = Tuning.BasicReach,
        };

        /// <summary>Every ultimate, indexed by its element slot: fire, frost, storm.</summary>
        private static readonly AbilityDef[] UltimateDefs =
        {
            new AbilityDef
            {
                // Ultimates set neither Cooldown nor Form, so both keep their defaults.
                // ClassCatalog names Inferno, Whiteout and Tempest as the classes' ultimates.
                // Inferno and Whiteout are auras, so their HitValue comes from Damage over
                // TickInterval. Tempest is a burst at the aim point, so its HitValue is its
                // Damage, 25.
                Id = AbilityId.Inferno, Element = Element.Fire, Body = Body.Aura,
                Damage = 20, TickInterval = Tuning.AreaTickInterval, Radius = 6, Duration = 6,
            },
            new AbilityDef
            {
                Id = AbilityId.Whiteout, Element = Element.Frost, Body = Body.Aura,
                Damage = 15, TickInterval = Tuning.AreaTickInterval, Radius = 6, Duration = 6,
            },
            new AbilityDef
            {
                Id = AbilityId.Tempest, Element = Element.Storm, Body = Body.Burst,
                Origin = BurstOrigin.AimPoint, Damage = 25, Radius = SimScalar.FromRaw(429496736L),
            },
        };

        /// <summary>
        /// Relic effects, reachable only by id through TryGet or Get; none sets Cooldown, Duration
        /// or Form. FrostShell's Damage of 0 gives it a HitValue of 0, since a burst's HitValue is
        /// its Damage.
        /// </summary>
        private static readonly AbilityDef[] RelicDefs =
        {
            new AbilityDef
            {
                // The three trails differ only in Id and Element, as do the three blasts.
                Id = AbilityId.EmberTrail, Element = Element.Fire, Body = Body.Zone,
                Shape = ZoneShape.Line, Damage = 5, TickInterval = Tuning.AreaTickInterval, Radius = SimScalar.FromRaw(2576980480L),
            },
            new AbilityDef
            {
                Id = AbilityId.FrostTrail, Element = Element.Frost, Body = Body.Zone,
                Shape = ZoneShape.Line, Damage = 5, TickInterval = Tuning.AreaTickInterval, Radius = SimScalar.FromRaw(2576980480L),
            },
            new AbilityDef
            {
                Id = AbilityId.StormTrail, Element = Element.Storm, Body = Body.Zone,
                Shape = ZoneShape.Line, Damage = 5, TickInterval = Tuning.AreaTickInterval, Radius = SimScalar.FromRaw(2576980480L),
            },
            new AbilityDef
            {
                Id = AbilityId.EmberBlast, Element = Element.Fire, Body = Body.Burst,
                Origin = BurstOrigin.Caster, Damage = 60, Radius = 3,
            },
            new AbilityDef
            {
                Id = AbilityId.FrostBlast, Element = Element.Frost, Body = Body.Burst,
                Origin = BurstOrigin.Caster, Damage = 60, Radius = 3,
            },
            new AbilityDef
            {
                Id = AbilityId.StormBlast, Element = Element.Storm, Body = Body.Burst,
                Origin = BurstOrigin.Caster, Damage = 60, Radius = 3,
            },
            new AbilityDef
            {
                Id = AbilityId.FrostShell, Element = Element.Frost, Body = Body.Burst,
                Origin = BurstOrigin.Caster, Damage = 0, Radius = 3,
            },
        };

        /// <summary>The three ultimates, fire then frost then storm.</summary>
        public static IReadOnlyList<AbilityDef> Ultimates
        {
            // Returns the array itself typed as a read-only list, so indices 0, 1 and 2 are fire,
            // frost and storm as declared.
            get { return UltimateDefs; }
        }

        /// <summary>
        /// Only the class spells; Bolt, ultimates and relics are absent, so AbilityForms.Of reads
        /// its array's default entry for them.
        /// </summary>
        public static IReadOnlyList<AbilityDef> All
        {
            get { return Defs; }
        }

        /// <summary>Looks up an ability. False for ids not in the catalog.</summary>
        public static bool TryGet(AbilityId id, out AbilityDef ability)
        {
            // Linear scan over 23 definitions in all, class spells first. The first id match wins,
            // so an id placed in two stores resolves to the earlier store.
            for (int i = 0; i < Defs.Length; i++)
            {
                if (Defs[i].Id == id)
                {
                    ability = Defs[i];
                    return true;
                }
            }

            // Ultimates are searched second, then relics.
            for (int i = 0; i < UltimateDefs.Length; i++)
            {
                if (UltimateDefs[i].Id == id)
                {
                    ability = UltimateDefs[i];
                    return true;
                }
            }

            for (int i = 0; i < RelicDefs.Length; i++)
            {
                if (RelicDefs[i].Id == id)
                {
                    ability = RelicDefs[i];
                    return true;
                }
            }

            // Bolt sits outside every array, so it is matched by id last; every class's Basic
            // names it.
            if (id == AbilityId.Bolt)
            {
                ability = Bolt;
                return true;
            }

            // Null with false for any id found in no store, so callers must check the result
            // before using ability.
            ability = null;
            return false;
        }

        /// <summary>
        /// Throwing wrapper over TryGet for ids that must exist.
        /// </summary>
        public static AbilityDef Get(AbilityId id)
        {
            AbilityDef result;
            if (!TryGet(id, out result))
            {
                // The message includes the enum value, so an undefined cast such as (AbilityId)999
                // reads "No ability '999' in the catalog."
                throw new ArgumentException(string.Format("No ability '{0}' in the catalog.", id), "id");
            }

            return result;
        }
    }
}
