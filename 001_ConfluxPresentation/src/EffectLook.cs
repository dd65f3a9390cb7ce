using System;
using System.Collections.Generic;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// The authored character of each cast, telegraph, projectile, zone and impact — the render's side
    /// of it. The sim says what a thing is and how big its budget reaches; this decides how it reads:
    /// the preview shape per ability, the visual variant of a body, the camera shake of an impact, the
    /// ground mark it leaves and the cues it plays. Read off the EffectState's sim numbers every frame,
    /// so a reused effect whose pose changes underneath its client entry changes with it.
    /// </summary>
    public static class EffectLook
    {
        /// <summary>
        /// The charge window must stay shorter than the discharge interval. Otherwise the charge
        /// ramp starts at phase below 0 and reads part-charged from the cycle's start.
        /// </summary>
        public const float DischargeChargeSeconds = 0.5f;
        public const float DischargeFlashSeconds = 0.16f;
        public const float ForkChildPitch = 1.25f;
        public const float ForkChildGainDb = -6f;
        public const float BastionRisePitch = 0.8f;
        public const float BastionRiseGainDb = -5f;
        public const float FreezeCrashPitch = 0.85f;
        public const float FreezeHoldSeconds = 0.4f;
        public const float EntombAfterShatter = 0.08f;
        public const float EchoPitch = 0.9f;
        public const float EchoGainDb = 0f;
        public const float BreakGainDb = -6f;
        public const float BoulderTickGainDb = -12f;
        public const float RollingLandingGainDb = -7f;
        public const float RollingCraterLandingGainDb = -11f;
        public const float DetonationImpactDb = -7f;
        public const float DetonationClapDb = -3.5f;
        public const float DischargePitch = 0.9f;
        public const float DischargeBodyPitch = 0.8f;
        public const float DischargeStrikeDb = -2.5f;
        public const float DischargeFirstStrikeDb = -2f;
        public const float DetonationBoomPitch = 0.75f;
        public const float DetonationBoomDb = -1f;
        public const float DischargeBuildPitch = 1.75f;
        public const float DischargeBuildDb = 5f;
        public const float OrbCastGainDb = -5f;
        public const float OrbLoopGainDb = -3f;
        public const float DischargeFirstBuildDb = -1f;
        public const int DischargeBuildLeadTicks = 18;
        public const float FrostStepArrivalDelay = 0.06f;
        public const float FrostStepArrivalGainDb = -9f;
        public const float ExplosivePitch = 1.1f;
        public const float FiringLinePitch = 1.35f;
        public const float RefundChimeGainDb = -6f;
        public const float RefundChimeDelay = 0.12f;
        public const float FrostCrackDiameter = 2.2f;

        /// <summary>
        /// Render-side seconds convert to sim ticks at 30 per second. The 0.5 s charge is 15 ticks
        /// and the 18-tick build-up lead is 0.6 s.
        /// </summary>
        private const float TicksPerSecond = 30f;

        public enum ElementView
        {
            None,
            Projectile,
            Line,
            Round,
            Burst,
            Meteor,
            Empowered,
            Piercing,
            Heavy,
            Shattering,
            Orb,
            SlowOrb,
            UnstableOrb,
            Lance,
            Focused,
            Forked,
            Beam,
            Blast,
            Combustion,
            Thunderclap,
            Cinder,
            Boulder,
            Detonation,
        }

        /// How a predicted cast corrects into its confirmed effect: a frost field, a moving storm orb
        /// and a meteor's fall reuse their prediction; bodies without an entry stay a snap.
        public enum ReuseFamily
        {
            None,
            Field,
            Orb,
            Meteor,
        }

        /// <summary>The aiming preview's layout for a slot ability.</summary>
        public static PreviewLayout PreviewLayoutOf(AbilityId ability)
        {
            switch (ability)
            {
                case AbilityId.Bolt:
                    return PreviewLayout.Bolt;
                case AbilityId.FlameWall:
                    return PreviewLayout.Wall;
                case AbilityId.Meteor:
                case AbilityId.Thunderclap:
                    return PreviewLayout.PlacedBurst;
                case AbilityId.CinderOrbit:
                    return PreviewLayout.Orbit;
                case AbilityId.FrostNova:
                    return PreviewLayout.CasterBurst;
                case AbilityId.GlacialField:
                    return PreviewLayout.Field;
                case AbilityId.IceEffigy:
                    return PreviewLayout.Effigy;
                case AbilityId.ArcBeam:
                    return PreviewLayout.Beam;
                case AbilityId.LightningOrb:
                    return PreviewLayout.Orb;
                default:
                    return PreviewLayout.Aimed;
            }
        }

        /// <summary>The aiming preview's layout for an ultimate under its chosen option.</summary>
        public static PreviewLayout UltimatePreviewLayoutOf(AbilityId ultimate, int option)
        {
            switch (ultimate)
            {
                case AbilityId.Inferno:
                    // Option 2 adds the interrupt. Every other option, including unknown ones,
                    // shows the plain aura.
                    return option == 2 ? PreviewLayout.AuraInterrupt : PreviewLayout.Aura;
                case AbilityId.Whiteout:
                    // Option 1 dashes and option 2 draws. Any other option is the plain aura.
                    if (option == 1)
                    {
                        return PreviewLayout.AuraDash;
                    }
                    if (option == 2)
                    {
                        return PreviewLayout.AuraDraw;
                    }
                    return PreviewLayout.Aura;
                case AbilityId.Tempest:
                    return option == 2 ? PreviewLayout.StrikeLine : PreviewLayout.Strike;
                default:
                    return PreviewLayout.Aura;
            }
        }

        public static ReuseFamily ReuseFor(EffectState effect)
        {
            // Overlap regions never reuse a prediction, whatever their source.
            if (effect == null || effect.IsOverlapRegion)
            {
                return ReuseFamily.None;
            }
            if (ReusableField(effect))
            {
                return ReuseFamily.Field;
            }
            // Only a moving storm zone from the orb ability reuses as an orb. A still one falls
            // through to a snap.
            if (effect.Source == AbilityId.LightningOrb && effect.Element == Element.Storm && effect.Body == Body.Zone && effect.Speed > Sim.SimScalar.Zero)
            {
                return ReuseFamily.Orb;
            }
            if (effect.Source == AbilityId.Meteor && effect.Element == Element.Fire && effect.Body == Body.Burst)
            {
                return ReuseFamily.Meteor;
            }
            return ReuseFamily.None;
        }

        /// A frost field's zone, which the confirmed effect takes over.
        public static bool ReusableField(EffectState effect)
        {
            return effect != null && effect.Source == AbilityId.GlacialField && effect.Element == Element.Frost && effect.Body == Body.Zone;
        }

        /// <summary>
        /// A storm zone of a cast group that is neither the orb itself nor a fork joins the group's
        /// shared trail.
        /// </summary>
        public static bool JoinsTrail(EffectState effect)
        {
            // Cast group 0 means no group, so such zones never join a trail.
            return effect != null && effect.Source == AbilityId.LightningOrb && effect.Body == Body.Zone && !effect.IsOrb && effect.CastGroup != 0 && !effect.Forked;
        }

        /// <summary>
        /// A persistent ground effect alone in its room: lingering frost, or a storm zone. These read
        /// false here when several overlap, and the room's overlap intensities carry their presence then.
        /// </summary>
        public static bool GroundAlone(EffectState effect)
        {
            // An overlap region is already excluded by PersistentGround, so this only sees lone
            // effects.
            return PersistentGround(effect) && (effect.IsLingeringFrost || (effect.Element == Element.Storm && effect.Body == Body.Zone));
        }

        /// <summary>
        /// A storm ground effect alone in its room. Reads false among overlaps, as `GroundAlone` does.
        /// </summary>
        public static bool StormGroundExtras(EffectState effect)
        {
            return GroundAlone(effect) && effect.Element == Element.Storm;
        }

        /// <summary>
        /// A zone its own body already reads as an area (the flame wall, an orb, a boulder), so the
        /// generic shape behind it would only bloat it.
        /// </summary>
        public static bool BodyCarriesArea(EffectState effect)
        {
            return effect != null && effect.Body == Body.Zone && !effect.IsOverlapRegion && (effect.Source == AbilityId.FlameWall || effect.IsOrb || effect.IsBoulder);
        }

        /// The bolt skill's projectiles, which stay a compact core rather than taking mastery's weight.
        public static bool CompactBolt(EffectState effect)
        {
            return effect != null && effect.Source == AbilityId.Bolt;
        }

        /// <summary>
        /// A storm orb's burst reads as a discharge when its caster holds the discharge facet. With the
        /// detonation facet held too, the burst's radius decides: the one closer to the discharge's wins.
        /// </summary>
        public static bool IsDischarge(SimWorld world, EffectState effect)
        {
            if (world == null || effect == null || effect.Source != AbilityId.LightningOrb || effect.Body != Body.Burst)
            {
                return false;
            }
            bool frost = CastingSystem.Facet(world, effect.OwnerId, FacetId.Discharge) > Sim.SimScalar.Zero;
            bool ember = CastingSystem.Facet(world, effect.OwnerId, FacetId.Detonation) > Sim.SimScalar.Zero;
            // With only one facet held, that facet decides alone. Only when both are held does the
            // radius comparison below break the tie.
            if (!frost || !ember)
            {
                return frost;
            }
            // Both radii compared at the orb's own area scale.
            float haloScale = OrbAreaScale(world, effect);
            // The burst's own radius is compared with each facet's tuned radius, both scaled the
            // same way.
            float burstRadius = (float)effect.Radius;
            // The comparison is strict, so a burst exactly midway between the two reads as a
            // detonation, not a discharge.
            return Math.Abs(burstRadius - (float)Tuning.DischargeRadius * haloScale) < Math.Abs(burstRadius - (float)Tuning.DetonationRadius * haloScale);
        }

        // A live orb of the same cast slot gives the scale; otherwise the caster's Area stat does.
        private static float OrbAreaScale(SimWorld world, EffectState burst)
        {
            AbilityDef lightning = AbilityCatalog.Get(AbilityId.LightningOrb);
            // The first live orb matching both owner and cast slot wins.
            foreach (EffectState orb in world.Effects)
            {
                if (!orb.Dead && orb.IsOrb && orb.OwnerId == burst.OwnerId && orb.CastSlot == burst.CastSlot)
                {
                    // The ratio of the live orb's radius to the catalog's base radius is the area
                    // multiplier the orb was built with. For example, 3 over a base of 2 gives
                    // 1.5.
                    return (float)(orb.Radius / lightning.Radius);
                }
            }
            StatSheet sheet = Builds.SheetFor(world, burst.OwnerId);
            StatContext context = new StatContext(burst.Element, AbilityId.LightningOrb, burst.CastSlot, default, StatusKind.None);
            // With no live orb of the slot left, the caster's current Area stat stands in, applied
            // to a base of 1 so it reads as a pure multiplier.
            return (float)sheet.Value(StatId.Area, (Sim.SimScalar)1, ref context);
        }

        public static bool IsDetonation(SimWorld world, EffectState effect)
        {
            // With a null world this reads false. Callers that pass no world never get the
            // detonation branch.
            return world != null && effect != null && effect.Source == AbilityId.LightningOrb && effect.Body == Body.Burst && CastingSystem.Facet(world, effect.OwnerId, FacetId.Detonation) > Sim.SimScalar.Zero && !IsDischarge(world, effect);
        }

        /// <summary>
        /// How charged a live discharge orb reads at a render tick: rising over the last stretch before
        /// each pulse, nothing where the next pulse would fall after the orb ends.
        /// </summary>
        public static float DischargeCharge01(SimWorld world, EffectState orb, float tick)
        {
            if (!DischargePhase(world, orb, tick, out float phase, out int interval, out float age))
            {
                return 0;
            }
            // StartTick + age - phase is the tick of the latest pulse, so adding one interval
            // gives the next pulse. When that pulse would land after EndTick the orb never fires
            // it, and the charge stays at zero rather than building toward nothing.
            if (orb.StartTick + age - phase + interval > orb.EndTick)
            {
                return 0;
            }
            float chargeTicks = DischargeChargeSeconds * TicksPerSecond;
            // The charge rises over the last DischargeChargeSeconds of each cycle, which is 0.5 ×
            // 30 = 15 ticks. With a 60-tick interval it reads 0 up to phase 45, 0.5 at phase 52.5
            // and 1 at phase 60.
            return Mathf.Clamp01((phase - (interval - chargeTicks)) / chargeTicks);
        }

        /// <summary>
        /// The flash right after each discharge pulse, fading over a short span; none before the
        /// orb's first pulse.
        /// </summary>
        public static float DischargeFlash01(SimWorld world, EffectState orb, float tick)
        {
            if (!DischargePhase(world, orb, tick, out float phase, out int _, out float age))
            {
                return 0;
            }
            // While age is still inside the first cycle, phase equals age, so this is true until
            // the first pulse has fired. The extra half tick keeps a render tick just past the
            // start from counting as a pulse.
            if (age < phase + 0.5f)
            {
                return 0;
            }
            // The flash fades from 1 to 0 over DischargeFlashSeconds × 30 = 4.8 ticks. Phase 2.4
            // reads 0.5, and from phase 4.8 on it reads 0.
            return Mathf.Clamp01(1 - phase / (DischargeFlashSeconds * TicksPerSecond));
        }

        /// <summary>
        /// The orb's first discharge pulse at or after a tick, on the fixed interval from its start.
        /// </summary>
        public static int NextDischargeTick(EffectState orb, int tick)
        {
            int interval = DischargeIntervalTicks;
            // Age is clamped to at least 1, so a query at or before the start tick returns the
            // first pulse one interval later and never the start tick itself.
            int age = Math.Max(1, tick - orb.StartTick);
            // This rounds up to the next multiple of the interval. With StartTick 100 and interval
            // 30, tick 100 gives 130, tick 130 gives 130 and tick 131 gives 160.
            return orb.StartTick + interval * ((age + interval - 1) / interval);
        }

        /// <summary>The discharge interval in ticks, at least one.</summary>
        public static int DischargeIntervalTicks
        {
            get
            {
                // The clamp keeps the interval at least one tick. Every modulo and division by the
                // interval relies on that.
                return Math.Max(1, Tuning.Ticks(Tuning.DischargeInterval));
            }
        }

        /// <summary>
        /// Where a render tick falls in a discharge orb's cycle; false where the orb is gone or its
        /// caster does not hold the discharge facet.
        /// </summary>
        private static bool DischargePhase(SimWorld world, EffectState orb, float tick, out float phase, out int interval, out float age)
        {
            phase = 0;
            interval = DischargeIntervalTicks;
            age = 0;
            if (world == null || orb == null || orb.Dead || !orb.IsOrb)
            {
                return false;
            }
            if (CastingSystem.Facet(world, orb.OwnerId, FacetId.Discharge) <= Sim.SimScalar.Zero)
            {
                return false;
            }
            age = tick - orb.StartTick;
            // A render tick before the orb's start has no cycle yet. Without this check the
            // floored modulo would still produce a phase there.
            if (age < 0)
            {
                return false;
            }
            // This is a floored modulo on floats, so fractional render ticks get a phase in [0,
            // interval). With interval 30 and age 75.5, the phase is 15.5.
            phase = age - interval * Mathf.Floor(age / interval);
            return true;
        }

        /// True once a held beam has ended, released or elapsed, while its living caster holds the
        /// beam discharge facet.
        public static bool HandsOffToLance(SimWorld world, EffectState beam)
        {
            if (world == null || beam == null || !beam.Dead || beam.Source != AbilityId.ArcBeam || beam.Body != Body.Beam)
            {
                return false;
            }
            // Beams ended any other way, for example by interruption, never become a lance.
            if (beam.EndReason != EndReason.Released && beam.EndReason != EndReason.Expired)
            {
                return false;
            }
            PlayerState caster = world.FindPlayer(beam.OwnerId);
            // A dead or missing caster never hands off, even with the facet held.
            return caster != null && caster.Alive && CastingSystem.Facet(world, beam.OwnerId, FacetId.Thunderlance) > Sim.SimScalar.Zero;
        }

        /// The firestorm meteor's falling burst.
        internal static bool IsFirestormMeteor(EffectState effect)
        {
            return effect.Source == AbilityId.Inferno && effect.Body == Body.Burst;
        }

        internal static bool IsFireDance(EffectState effect)
        {
            return OrbitSystem.IsFireDance(effect);
        }

        internal static bool IsIcebreak(EffectState effect)
        {
            return UltimateRules.IsIcebreak(effect);
        }

        internal static bool IsStormline(EffectState effect)
        {
            return UltimateRules.IsStormline(effect);
        }

        internal static bool IsGlacialDraw(EffectState effect, SimWorld world)
        {
            // Glacial draw counts only with ultimate facet 2 and only while it holds the ultimate
            // cooldown. A missing run or run player reads false.
            return effect.Source == AbilityId.Whiteout && effect.HoldsUltimateCooldown && world.Run?.For(effect.OwnerId)?.UltimateFacet == 2;
        }

        internal static bool IsLightningRod(EffectState effect, SimWorld world)
        {
            // The lightning rod counts only with ultimate facet 1. Unlike the glacial draw, it
            // does not need to hold the cooldown.
            return effect.Source == AbilityId.Tempest && world.Run?.For(effect.OwnerId)?.UltimateFacet == 1;
        }

        /// True for an event the firestorm meteor caused.
        internal static bool IsHeatShockStun(in SimEvent e)
        {
            return e.Ability == AbilityId.Inferno;
        }

        /// <summary>
        /// True where the slot has something to recast at, unless the slot holds the cinder orbit.
        /// </summary>
        public static bool UntargetedRecast(SimWorld world, PlayerState caster, int slot)
        {
            // A cinder orbit slot never counts as an untargeted recast, even with a target.
            return RecastRules.TargetId(world, caster, slot) != 0 && !(caster.Slots[slot] == AbilityId.CinderOrbit);
        }

        /// True where the caster holds the channel a recast steers and the slot cues the aim.
        public static bool SteersChannel(PlayerState caster, int slot)
        {
            return caster.ChannelEffectId != 0 && caster.ChannelSlot == slot;
        }

        /// <summary>
        /// The effect, orbit or effigy a recast aims at, only while it outlives the command tick;
        /// 0 otherwise.
        /// </summary>
        public static int RecastId(SimWorld world, PlayerState caster, int slot, int commandTick)
        {
            // Effects are checked first, then orbits, then effigies. The first store holding the
            // id decides, and a target ending at or before the command tick reads as 0.
            int id = RecastRules.TargetId(world, caster, slot);
            if (id == 0)
            {
                return 0;
            }
            EffectState effect = world.FindEffect(id);
            if (effect != null)
            {
                // An effect found here is never looked up among orbits or effigies, even when it
                // has expired.
                return effect.EndTick > commandTick ? id : 0;
            }
            foreach (OrbitState o in world.Orbits)
            {
                if (o.Id == id)
                {
                    return o.EndTick > commandTick ? id : 0;
                }
            }
            foreach (EffigyState g in world.Effigies)
            {
                if (g.Id == id)
                {
                    return g.EndTick > commandTick ? id : 0;
                }
            }
            return 0;
        }

        /// <summary>
        /// The ability the cast predictor targets with: the caster's ability resized and retimed to
        /// the effect it would become now.
        /// </summary>
        public static AbilityDef Targeting(SimWorld world, PlayerState caster, AbilityDef ability, int slot, int? recastId = null)
        {
            EffectState preview = TargetPreview(world, caster, ability, slot, caster.Position + caster.Facing, recastId);
            Body body = ability.Body;
            BurstOrigin origin = ability.Origin;
            // A cinder orbit in its slingshot window throws a projectile instead of circling.
            OrbitState orbit = ability.Id == AbilityId.CinderOrbit ? OrbitSystem.OwnedBy(world, caster.Id) : null;
            // A recast aimed at some other id does not count as slingshotting. Only no recast, or
            // one aimed at this orbit, does.
            bool slingshotting = orbit != null && orbit.Slingshot && world.Tick < orbit.EndTick && (recastId == null || recastId.Value == orbit.Id);
            // A flame wall whose preview carries velocity is a sweeping wall. Its reach becomes
            // the sweep distance and its speed the velocity's length.
            bool dashTracer = ability.Id == AbilityId.FlameWall && preview.Velocity != Sim.Vec2.Zero;
            if (ability.Id == AbilityId.CinderOrbit)
            {
                body = slingshotting ? Body.Projectile : Body.Summon;
            }
            // The lightning rod previews as a range around the caster.
            if (ability.Id == AbilityId.Tempest)
            {
                body = Body.Summon;
            }
            return new AbilityDef
            {
                Id = ability.Id,
                Element = ability.Element,
                Body = body,
                Origin = origin,
                // The preview already resolves the projectile's enchants onto its own size.
                Radius = preview.Radius,
                Length = preview.Length,
                Shape = ability.Shape,
                MaxRange = ability.MaxRange,
                // A slingshot ball flies its short traverse, not the caster's range out.
                Reach = slingshotting ? Tuning.SlingshotReach : dashTracer ? Tuning.FiresweepDistance : ability.Reach,
                Speed = dashTracer ? preview.Velocity.Length : preview.Speed,
                Duration = (Sim.SimScalar)(preview.EndTick - preview.StartTick) * Tuning.TickSeconds,
            };
        }

        public static EffectState TargetPreview(SimWorld world, PlayerState caster, AbilityDef ability, int slot, Sim.Vec2 aim, int? recastId = null)
        {
            // Aiming exactly at the caster normalizes to zero. The caster's current facing is used
            // instead so the built preview still has a direction.
            Sim.Vec2 facing = (aim - caster.Position).Normalized();
            // The cast is built from a stand-alone player carrying only id, position, aim and
            // facing, so the preview never alters the caster's state.
            PlayerState aimed = new PlayerState
            {
                Id = caster.Id,
                Position = caster.Position,
                AimPoint = aim,
                Facing = facing == Sim.Vec2.Zero ? caster.Facing : facing,
            };
            EffectState preview = CastingSystem.Build(world, aimed, ability, slot);
            if (ability.Id == AbilityId.CinderOrbit)
            {
                preview.Position = caster.Position;
                // The orbit's preview ring is the orbiting body's radius plus the orbit radius,
                // centred on the caster.
                preview.Radius += Tuning.CinderOrbitRadius;
                OrbitState orbit = OrbitSystem.OwnedBy(world, caster.Id);
                // The same slingshot test as in Targeting. The two must agree or the preview body
                // and its reach would disagree.
                if (orbit != null && orbit.Slingshot && world.Tick < orbit.EndTick && (recastId == null || recastId.Value == orbit.Id))
                {
                    preview.Body = Body.Projectile;
                    preview.Direction = aimed.Facing;
                    preview.Radius = Tuning.SlingshotOrbRadius;
                    preview.SplashRadius = Tuning.SlingshotRadius;
                }
            }
            else if (ability.Id == AbilityId.IceEffigy)
            {
                // The effigy stands at the aim, within its range, and taunts across its scaled area.
                preview.Position = caster.Position + (aim - caster.Position).ClampLength(ability.MaxRange);
                StatContext context = new StatContext(ability.Element, ability.Id, slot, default, StatusKind.None);
                preview.Radius = Tuning.EffigyTauntRadius * Builds.SheetFor(world, caster.Id).Value(StatId.Area, (Sim.SimScalar)1, ref context);
            }
            else if (ability.Id == AbilityId.Tempest)
            {
                preview.Body = Body.Summon;
                preview.Position = caster.Position;
                preview.Radius = UltimateRules.TempestRange(Builds.SheetFor(world, caster.Id), ability);
            }
            return preview;
        }

        /// A forked meteor burst.
        public static bool MeteorFragment(EffectState effect)
        {
            return effect.Source == AbilityId.Meteor && effect.Body == Body.Burst && effect.Forked;
        }

        /// <summary>
        /// Where a swept wall ends: its sweep along its velocity, cut short at the nearest wall that
        /// any point across its width meets.
        /// </summary>
        public static Sim.Vec2 SweptWallPreviewEnd(SimWorld world, EffectState effect)
        {
            Sim.Vec2 direction = effect.Velocity.Normalized();
            Sim.Vec2 end = effect.Position + direction * Tuning.FiresweepDistance;
            Sim.Vec2 half = effect.LineHalf * Sim.SimScalar.FromSingle(0.5f);
            // Samples across the wall's width are spaced about half the body radius apart, with at
            // least one step. A half-span of length 2 and radius 1 gives 4 / 0.5 = 8 steps, so 9
            // samples from one end to the other.
            int steps = Sim.SimMath.Max(1, (int)Sim.SimMath.Ceiling(half.Length * (Sim.SimScalar)2 / (effect.Radius * Sim.SimScalar.FromSingle(0.5f))));
            Sim.Vec2 hit = default;
            for (int n = 0; n <= steps; n++)
            {
                // Offsets run from -half at n = 0 to +half at n = steps, evenly spaced.
                Sim.Vec2 offset = -half + half * ((Sim.SimScalar)2 * (Sim.SimScalar)n / (Sim.SimScalar)steps);
                Sim.Collision.SweepHitsWall(world.Room, effect.Position + offset, end + offset, effect.Radius, out hit, true, null);
                // Subtracting the offset maps each sample's hit back onto the centre line. The
                // nearest such stop across all samples becomes the wall's end.
                Sim.Vec2 stop = hit - offset;
                if ((stop - effect.Position).LengthSquared < (end - effect.Position).LengthSquared)
                {
                    end = stop;
                }
            }
            return end;
        }

        /// <summary>
        /// Where a projectile would stop: its travel budget along its direction, cut at the first wall
        /// or live solid. A slingshot ball flies from its own spawn for its own traverse.
        /// </summary>
        public static Sim.Vec2 ProjectilePreviewEnd(SimWorld world, PlayerState caster, AbilityDef ability, EffectState effect)
        {
            Sim.Vec2 spawn = effect.Position;
            // An ability with a reach uses its travel budget at this radius. One without a reach
            // flies speed × lifetime: for example, 12 units/s over 30 ticks at 1/30 s per tick
            // gives 12 units.
            Sim.SimScalar reach = ability.Reach > Sim.SimScalar.Zero ? ability.TravelBudget(effect.Radius) : effect.Speed * (Sim.SimScalar)(effect.EndTick - effect.StartTick) * Tuning.TickSeconds;
            if (ability.Id == AbilityId.CinderOrbit)
            {
                spawn = CastingSystem.ProjectileSpawn(world, caster, effect.Direction, effect.Radius);
                // A slingshot ball ignores the ability's reach and flies its own speed for its own
                // duration, from its own spawn point.
                reach = Tuning.SlingshotSpeed * Tuning.SlingshotSeconds;
            }
            Sim.Vec2 end = spawn + effect.Direction * reach;
            Sim.Vec2 hit = default;
            Sim.Collision.SweepHitsWall(world.Room, spawn, end, effect.Radius, out hit, true, RoomSolids.Live(world));
            return hit;
        }

        /// <summary>
        /// A ground zone or orbit that takes the generic persistent shape: not neutral, not an overlap
        /// region, not an ultimate's, and not one whose own body already carries its area.
        /// </summary>
        public static bool PersistentGround(EffectState effect)
        {
            // Neutral effects, overlap regions, the three ultimates and zones whose body carries
            // their own area never take the generic shape.
            return effect != null && effect.Element != Element.None && !effect.IsOverlapRegion && effect.Source != AbilityId.Inferno && effect.Source != AbilityId.Whiteout && effect.Source != AbilityId.Tempest && ((effect.Body == Body.Zone || effect.Body == Body.Summon) && !BodyCarriesArea(effect));
        }

        /// <summary>
        /// The register a cast's body and burst share: light, medium or heavy.
        /// </summary>
        public static CastWeight CastWeight(AbilityId ability)
        {
            switch (ability)
            {
                case AbilityId.Fireball:
                case AbilityId.IceLance:
                case AbilityId.ArcLightning:
                    return Presentation.CastWeight.Light;
                case AbilityId.Meteor:
                case AbilityId.Inferno:
                case AbilityId.Whiteout:
                case AbilityId.Tempest:
                case AbilityId.Thunderclap:
                    return Presentation.CastWeight.Heavy;
                default:
                    return Presentation.CastWeight.Medium;
            }
        }

        /// <summary>A pulse an effigy emitted.</summary>
        public static bool EffigyPulse(EffectState effect)
        {
            return effect.EffigyPulse;
        }

        /// The meteor's calling mark is a glowing point where it is about to fall.
        public static bool GlowMarker(AbilityId source)
        {
            return source == AbilityId.Meteor;
        }

        /// Lightning chains across what it hits, and says so.
        public static bool ChainsOnHit(AbilityId source)
        {
            return source == AbilityId.ArcLightning;
        }

        /// The tempest strikes again and again.
        public static bool StrikesOverTime(AbilityId source)
        {
            return source == AbilityId.Tempest;
        }

        public static bool GathersStorm(AbilityId ability)
        {
            return ability == AbilityId.Tempest;
        }

        /// A blast filling a burning wall's shape, rather than carrying a wider zone.
        public static bool FillsBlast(EffectState effect)
        {
            return effect != null && effect.Body == Body.Burst && effect.Source == AbilityId.FlameWall;
        }

        /// The meteor falls as a rock.
        public static bool FallingRock(AbilityId source)
        {
            return source == AbilityId.Meteor;
        }

        /// How hard the camera shakes for an effect's end.
        public static FeedbackRules.ShakeTier ImpactTier(EffectState effect, bool empowered, SimWorld world = null)
        {
            // A null effect and a stormline end never shake.
            if (effect == null || IsStormline(effect))
            {
                return FeedbackRules.ShakeTier.None;
            }
            // The orb detonation is checked before the generic burst rules so it gets Medium. It
            // needs a world: with none it falls through.
            if (IsDetonation(world, effect))
            {
                return FeedbackRules.ShakeTier.Medium;
            }
            // A cinder projectile's burst shakes Small whatever its end reason.
            if (Detonates(effect))
            {
                return FeedbackRules.ShakeTier.Small;
            }
            // Only bursts that actually triggered get the per-ability tiers. Other bursts go on to
            // the empowered check.
            if (effect.Body == Body.Burst && effect.EndReason == EndReason.Fired)
            {
                if (FallingRock(effect.Source) || ChargedLance(effect) || FillsBlast(effect))
                {
                    return FeedbackRules.ShakeTier.Medium;
                }
                switch (effect.Source)
                {
                    case AbilityId.FrostNova:
                    case AbilityId.Thunderclap:
                        return FeedbackRules.ShakeTier.Medium;
                    case AbilityId.Tempest:
                    case AbilityId.FrostShell:
                    case AbilityId.StormBlast:
                    case AbilityId.FrostBlast:
                    case AbilityId.EmberBlast:
                        return FeedbackRules.ShakeTier.Small;
                }
            }
            // A caster's loss never shakes, even for an empowered impact.
            if (empowered && FeedbackRules.LeavesImpact(effect) && effect.EndReason != EndReason.OwnerGone)
            {
                return FeedbackRules.ShakeTier.Small;
            }
            return FeedbackRules.ShakeTier.None;
        }

        /// True for the ultimates, which shake the camera only on a hit.
        public static bool ShakesOnlyOnAHit(AbilityId source)
        {
            return source == AbilityId.Inferno || source == AbilityId.Whiteout || source == AbilityId.Tempest;
        }

        /// <summary>
        /// A damage tick's shake: small for the firestorm meteor and the glacial draw, none otherwise.
        /// </summary>
        public static FeedbackRules.ShakeTier TickTier(AbilityId source)
        {
            return source == AbilityId.Inferno || source == AbilityId.Whiteout ? FeedbackRules.ShakeTier.Small : FeedbackRules.ShakeTier.None;
        }

        /// <summary>
        /// The element's look for one effect. The first match wins, strongest read first; everything
        /// else reads as nothing, for the caller to give its own baseline.
        /// </summary>
        public static ElementView Elemental(EffectState effect, SimWorld world = null)
        {
            // A meteor burst reads as a meteor before any body rule, so no burst rule below ever
            // sees one.
            if (effect.Body == Body.Burst && FallingRock(effect.Source))
            {
                return ElementView.Meteor;
            }
            switch (effect.Body)
            {
                case Body.Projectile:
                    // Order sets precedence. A bolt always stays compact, cinder shots keep their
                    // own look, Pyroblast empowerment outranks arc enchants, and enchants outrank
                    // pierce changes.
                    if (CompactBolt(effect))
                    {
                        return ElementView.Projectile;
                    }
                    if (effect.Source == AbilityId.CinderOrbit)
                    {
                        return ElementView.Cinder;
                    }
                    if (Empowered(world, effect))
                    {
                        return ElementView.Empowered;
                    }
                    ElementView rule = BoltRule(world, effect);
                    if (rule != ElementView.None)
                    {
                        return rule;
                    }
                    int change = PierceChange(effect);
                    if (change > 0)
                    {
                        return ElementView.Piercing;
                    }
                    if (change < 0)
                    {
                        return ElementView.Heavy;
                    }
                    return ElementView.Projectile;
                case Body.Zone:
                    if (LaidAsLine(effect.Source))
                    {
                        return ElementView.Line;
                    }
                    if (effect.IsBoulder)
                    {
                        return ElementView.Boulder;
                    }
                    // A zone moving at any speed reads as an orb. A still one reads as round.
                    return effect.Speed > Sim.SimScalar.Zero ? Orb(effect) : ElementView.Round;
                case Body.Burst:
                    if (IsBlast(effect.Source))
                    {
                        return ElementView.Blast;
                    }
                    if (effect.Source == AbilityId.Thunderclap)
                    {
                        return ElementView.Thunderclap;
                    }
                    if (ChargedLance(effect))
                    {
                        return ElementView.Lance;
                    }
                    if (IsDetonation(world, effect))
                    {
                        return ElementView.Detonation;
                    }
                    // Knockback that the ability has but the burst has spent reads as shattering.
                    return LostItsPush(effect) ? ElementView.Shattering : ElementView.Burst;
                case Body.Beam:
                    return ElementView.Beam;
                default:
                    return ElementView.None;
            }
        }

        public static ElementView Orb(EffectState effect)
        {
            if (effect.Bounces)
            {
                return ElementView.UnstableOrb;
            }
            // Only a speed below 99% of the catalog speed counts as slowed, so rounding in the sim
            // numbers does not flip a plain orb to slow.
            return AbilityCatalog.TryGet(effect.Source, out AbilityDef ability) && ability.Speed > Sim.SimScalar.Zero && effect.Speed < ability.Speed * Sim.SimScalar.FromSingle(0.99f) ? ElementView.SlowOrb : ElementView.Orb;
        }

        public static bool ChargedLance(EffectState effect)
        {
            // A burst whose catalog ability is a beam is that beam's released lance.
            return effect.Body == Body.Burst && AbilityCatalog.TryGet(effect.Source, out AbilityDef ability) && ability.Body == Body.Beam;
        }

        /// <summary>
        /// Which enchant reads on an arc shot, so the loadout line a caster sees is the shot an
        /// observer reads: focus first, then fork.
        /// </summary>
        public static ElementView BoltRule(SimWorld world, EffectState effect)
        {
            if (world == null || effect == null)
            {
                return ElementView.None;
            }
            return BoltRule(Builds.SheetFor(world, effect.OwnerId), effect);
        }

        public static ElementView BoltRule(StatSheet sheet, EffectState effect)
        {
            if (sheet == null || effect == null || effect.Source != AbilityId.ArcLightning)
            {
                return ElementView.None;
            }
            if (sheet.Has(RuleId.FocusedBolt))
            {
                return ElementView.Focused;
            }
            if (sheet.Has(RuleId.Fork))
            {
                return ElementView.Forked;
            }
            return ElementView.None;
        }

        /// <summary>
        /// Plus for a projectile with more hits left than its plain pierce allows, minus for one that
        /// spent more than a plain shot would have; zero where nothing differs.
        /// </summary>
        public static int PierceChange(EffectState effect)
        {
            AbilityDef ability;
            if (!AbilityCatalog.TryGet(effect.Source, out ability) || ability.Body != Body.Projectile)
            {
                return 0;
            }
            // A plain shot can hit pierce + 1 times. With Pierce 1, plain is 2.
            int plain = ability.Pierce + 1;
            // More hits left than a fresh plain shot has means something added pierce. HitsLeft 3
            // against plain 2 reads +1.
            if (effect.HitsLeft > plain)
            {
                return 1;
            }
            // A spent shot with no recorded hits gives no evidence either way, so it reads as
            // unchanged.
            if (effect.HitsLeft <= 0 && effect.HitEnemies.Count == 0)
            {
                return 0;
            }
            // Hits left plus hits landed is the shot's total allowance. Below plain reads -1: with
            // plain 2, 0 left after 1 hit totals 1, so -1.
            return effect.HitsLeft + effect.HitEnemies.Count < plain ? -1 : 0;
        }

        /// A burst whose ability pushes but whose own push was spent.
        public static bool LostItsPush(EffectState effect)
        {
            AbilityDef ability;
            return AbilityCatalog.TryGet(effect.Source, out ability) && ability.Knockback > Sim.SimScalar.Zero && effect.Knockback <= Sim.SimScalar.Zero;
        }

        public static bool LaidAsLine(AbilityId source)
        {
            AbilityDef ability;
            return AbilityCatalog.TryGet(source, out ability) && ability.Body == Body.Zone && ability.Shape == ZoneShape.Line;
        }

        /// Empowered only when the caster holds the Pyroblast rule and the fireball's splash has grown
        /// past halfway to the Pyroblast area.
        public static bool Empowered(StatSheet sheet, EffectState effect)
        {
            if (sheet == null || effect == null || effect.Source != AbilityId.Fireball || !sheet.Has(RuleId.Pyroblast))
            {
                return false;
            }
            SimScalar baseRadius = AbilityCatalog.Get(AbilityId.Fireball).SplashRadius;
            // Slot 0 is passed here, so the plain radius is read without any per-slot context.
            StatContext context = new StatContext(effect.Element, effect.Source, 0, default, StatusKind.None);
            float plainRadius = (float)(baseRadius * sheet.Value(StatId.Area, Sim.SimScalar.FromSingle(1f), ref context));
            // The threshold is halfway from the plain radius to the Pyroblast area. With
            // Tuning.PyroblastArea 2 and a plain radius of 1, the splash must exceed 1.5.
            return (float)effect.SplashRadius > plainRadius * (float)((Sim.SimScalar)1 + (Tuning.PyroblastArea - (Sim.SimScalar)1) * Sim.SimScalar.FromSingle(0.5f));
        }

        public static bool Empowered(SimWorld world, EffectState effect)
        {
            return world != null && effect != null && Empowered(Builds.SheetFor(world, effect.OwnerId), effect);
        }

        public static bool PyroblastPrimed(RunPlayer member)
        {
            // True when the next fireball is a multiple of four. With FireballsCast at 3 or 7, the
            // cast about to happen is the 4th or 8th.
            return member != null && member.Sheet.Has(RuleId.Pyroblast) && (member.FireballsCast + 1) % 4 == 0;
        }

        /// A frost field that ramps.
        public static bool DeepensCold(EffectState effect)
        {
            return effect != null && effect.Ramps && effect.Source == AbilityId.GlacialField && effect.Body == Body.Zone;
        }

        public static bool EscalatesBurn(EffectState effect)
        {
            return effect != null && effect.Ramps && effect.Source == AbilityId.FlameWall && effect.Body == Body.Zone;
        }

        /// <summary>
        /// The effect's ramp at a tick, 0 to 1, read off the simulation.
        /// </summary>
        public static float DeepeningColdRamp01(EffectState effect, int tick)
        {
            return effect == null ? 0 : (float)effect.Ramp01(tick);
        }

        /// <summary>
        /// The ramp read on the simulation's own tick axis, blended across the tick so it rises whole.
        /// </summary>
        public static float DeepeningColdRamp01(EffectState effect, float renderTick)
        {
            // The floor keeps negative render ticks on the earlier whole tick, where a cast to int
            // would round toward zero.
            int whole = (int)Math.Floor(renderTick);
            float earlier = DeepeningColdRamp01(effect, whole);
            // This interpolates linearly between the two whole ticks. At 10.25, with ramp 0.4 at
            // tick 10 and 0.6 at tick 11, it reads 0.45.
            return earlier + (DeepeningColdRamp01(effect, whole + 1) - earlier) * (renderTick - whole);
        }

        /// <summary>
        /// A ramping beam's escalation at a render tick; 0 for anything else.
        /// </summary>
        public static float Surge01(EffectState effect, float renderTick)
        {
            return effect == null || effect.Body != Body.Beam || !effect.Ramps ? 0 : DeepeningColdRamp01(effect, renderTick);
        }

        /// <summary>
        /// True on every `every`-th damage tick counted from the effect's start, the first excluded,
        /// except the beat at which a ramping effect first reaches full.
        /// </summary>
        public static bool BreathesOn(EffectState effect, int hitTick, int every)
        {
            // A non-positive tick interval, an every below 1, or a hit before the start would make
            // the division or the modulo meaningless, so all read false.
            if (effect == null || effect.TickIntervalTicks <= 0 || every < 1 || hitTick < effect.StartTick)
            {
                return false;
            }
            // This is the index of the damage tick since the start. With start 100, interval 5 and
            // hitTick 115, it is 3.
            int hit = (hitTick - effect.StartTick) / effect.TickIntervalTicks;
            // Index 0, the opening tick, never breathes. With every 3, indices 3, 6, 9 and so on
            // do.
            if (hit == 0 || hit % every != 0)
            {
                return false;
            }
            // While ramping, the beat on which the ramp first reaches full stays silent. A beat
            // counts as full again only if the beat one cycle earlier was also full. Non-ramping
            // effects skip this test.
            return !effect.Ramps || DeepeningColdRamp01(effect, hitTick) < 0.999f || DeepeningColdRamp01(effect, hitTick - every * effect.TickIntervalTicks) >= 0.999f;
        }

        public static bool HoldsFacet(SimWorld world, int playerId, FacetId facet)
        {
            return world != null && CastingSystem.Facet(world, playerId, facet) > Sim.SimScalar.Zero;
        }

        /// <summary>
        /// True where an unforked meteor burst rolls a boulder under its caster's facet, with the
        /// boulder's direction.
        /// </summary>
        public static bool RollsBoulder(SimWorld world, EffectState meteor, out Sim.Vec2 direction)
        {
            direction = Sim.Vec2.Zero;
            if (meteor == null || meteor.Source != AbilityId.Meteor || meteor.Body != Body.Burst || meteor.Forked || !HoldsFacet(world, meteor.OwnerId, FacetId.RollingBoulder))
            {
                return false;
            }
            direction = HitSystem.BoulderDirection(meteor);
            return true;
        }

        /// <summary>
        /// The polarity split line's half-width, the sim's own read.
        /// </summary>
        internal static float PolarityRadius(SimWorld world, EffectState meteor)
        {
            return (float)EffectSystem.PolarityRadius(world, meteor);
        }

        /// <summary>
        /// True for an unforked meteor burst under the polarity facet.
        /// </summary>
        internal static bool ShowsPolarity(SimWorld world, EffectState meteor)
        {
            return meteor.Source == AbilityId.Meteor && meteor.Body == Body.Burst && !meteor.Forked && HoldsFacet(world, meteor.OwnerId, FacetId.Polarity);
        }

        /// <summary>
        /// True where a frost field ends by elapsing while its caster holds the flash facet.
        /// </summary>
        public static bool FlashFreezes(SimWorld world, EffectState field)
        {
            return field != null && field.Source == AbilityId.GlacialField && field.Body == Body.Zone && field.EndReason == EndReason.Expired && HoldsFacet(world, field.OwnerId, FacetId.FlashFreeze);
        }

        public static bool Entombs(SimWorld world, EffigyState effigy, EndReason reason)
        {
            return effigy != null && reason != EndReason.Released && effigy.ShatterRadius > Sim.SimScalar.Zero && HoldsFacet(world, effigy.OwnerId, FacetId.Entomb);
        }

        public static bool Backdrafts(SimWorld world, EffectState wall)
        {
            return world != null && wall != null && wall.Source == AbilityId.FlameWall && wall.Body == Body.Zone && wall.EndReason == EndReason.Expired && Builds.SheetFor(world, wall.OwnerId).Has(RuleId.Backdraft);
        }

        /// True where a frost field's caster holds the bastion rule.
        public static bool Bastion(SimWorld world, EffectState field)
        {
            return world != null && field != null && field.Source == AbilityId.GlacialField && field.Body == Body.Zone && Builds.SheetFor(world, field.OwnerId).Has(RuleId.GlacialBastion);
        }

        /// <summary>
        /// The tempest range the player runs right now, 0 when there is none.
        /// </summary>
        public static float Reach(SimWorld world, PlayerState player)
        {
            // A dead player, or a tempest whose end tick has been reached, reads 0.
            if (world == null || player == null || !player.Alive || world.Tick >= player.TempestEndTick)
            {
                return 0;
            }
            return (float)UltimateRules.TempestRange(world, player);
        }

        /// <summary>
        /// A tempest strike's splash ring: the larger of its splash and its radius, 0 for anything else.
        /// </summary>
        public static float SplashRing(EffectState effect)
        {
            if (effect == null || effect.Source != AbilityId.Tempest || effect.Body != Body.Burst)
            {
                return 0;
            }
            // The larger of the two wins. Splash 3 against radius 2 draws a ring of 3.
            return Math.Max((float)effect.SplashRadius, (float)effect.Radius);
        }

        /// <summary>
        /// The cue a cast calls out (the sim's own Cast event); null where the cast has none.
        /// </summary>
        public static string CastCue(SimWorld world, in SimEvent cast)
        {
            switch (cast.Ability)
            {
                case AbilityId.Bolt:
                    return BoltCast(cast.Element);
                case AbilityId.Fireball:
                    return "cast.fireball";
                case AbilityId.IceLance:
                    return "cast.ice_lance";
                case AbilityId.ArcLightning:
                    return "cast.arc_lightning";
                case AbilityId.FlameWall:
                    return "cast.flame_wall";
                case AbilityId.Meteor:
                    return "cast.meteor_fall";
                case AbilityId.FrostNova:
                    return "cast.frost_nova";
                case AbilityId.GlacialField:
                    return "cast.glacial_field";
                case AbilityId.ArcBeam:
                    // With no world the plain beam cue plays. Only a sheet holding the thunder
                    // lance rule swaps in the charge cue.
                    return world == null || !Builds.SheetFor(world, cast.Subject).Has(RuleId.Thunderlance) ? "cast.arc_beam" : "cast.thunderlance_charge";
                case AbilityId.LightningOrb:
                    return "cast.lightning_orb";
                case AbilityId.CinderOrbit:
                    return "cast.cinderorbit";
                case AbilityId.Thunderclap:
                    return "cast.thunderclap";
                case AbilityId.IceEffigy:
                    return "cast.ice_effigy";
                default:
                    return null;
            }
        }

        public static string BoltCast(Element element)
        {
            switch (element)
            {
                case Element.Storm:
                    return "cast.bolt.storm";
                case Element.Frost:
                    return "cast.bolt.frost";
                case Element.Fire:
                    return "cast.bolt.fire";
                default:
                    return null;
            }
        }

        /// The effigy rises over its ground rather than appearing.
        public static bool GrowsFromSpawn(EffectState effect)
        {
            return effect != null && effect.Source == AbilityId.IceEffigy && effect.Body == Body.Projectile;
        }

        /// <summary>
        /// The one-shot a spawning effect gets: the polarity call, the effigy's rise, a forked bolt's
        /// softer cast, or the bastion's ripple.
        /// </summary>
        public static bool SpawnCue(SimWorld world, EffectState effect, out CueCall call)
        {
            call = default;
            if (effect == null)
            {
                return false;
            }
            // Order matters. Polarity is checked first, then an unforked effigy's rise, then
            // forked bodies, then the bastion. An effect that matches several gets only the first
            // cue.
            if (ShowsPolarity(world, effect))
            {
                call = new CueCall("cast.polarity", effect.Position, true, effect.OwnerId);
                return true;
            }
            // A forked effigy skips its rise and falls through to the fork branch below. That
            // branch voices the bolt cast of its element, higher and 6 dB quieter.
            if (GrowsFromSpawn(effect) && !effect.Forked)
            {
                call = new CueCall("cast.sentinel", effect.Position, true, effect.OwnerId);
                return true;
            }
            if (CompactBolt(effect) || GrowsFromSpawn(effect))
            {
                if (effect.Body == Body.Projectile && effect.Forked)
                {
                    string bolt = BoltCast(effect.Element);
                    // A neutral or other element has no bolt cast, and then no spawn cue is played
                    // at all. Such a cast does not go on to the bastion check.
                    if (bolt == null)
                    {
                        return false;
                    }
                    call = new CueCall(bolt, effect.Position, true, effect.OwnerId, pitch: ForkChildPitch, gainDb: ForkChildGainDb);
                    return true;
                }
            }
            if (Bastion(world, effect))
            {
                call = new CueCall("bastion.ripple", effect.Position, true, effect.OwnerId, pitch: BastionRisePitch, gainDb: BastionRiseGainDb);
                return true;
            }
            return false;
        }

        /// <summary>A freeze's burst and its own higher crash.</summary>
        private static void FreezeBurstCalls(Sim.Vec2 at, int owner, float delay, List<CueCall> into)
        {
            // The burst and its higher crash share the delay and the hold, so they always start
            // together.
            into.Add(new CueCall("freeze.burst", at, true, owner, delay: delay, holdSeconds: FreezeHoldSeconds));
            into.Add(new CueCall("freeze.crash", at, true, owner, pitch: FreezeCrashPitch, delay: delay, holdSeconds: FreezeHoldSeconds));
        }

        /// True for a burst that follows its caster and ends by triggering.
        public static bool EchoesNova(EffectState effect)
        {
            return effect != null && effect.Body == Body.Burst && effect.EndReason == EndReason.Fired && PulseRules.FollowsCaster(effect);
        }

        /// <summary>True where a boulder comes apart in a dissipation rather than an impact.</summary>
        public static bool BreaksApart(EffectState effect)
        {
            return effect != null && effect.IsBoulder && (effect.EndReason == EndReason.Expired || effect.EndReason == EndReason.Wall);
        }

        /// <summary>
        /// The end's gain: a meteor landing that rolls a boulder plays quieter, quieter still with the
        /// kinetics facet.
        /// </summary>
        public static float EndGainDb(SimWorld world, EffectState effect)
        {
            // The gain depends on EndCue's answer, so a change to the meteor's end cue there
            // silently drops this quieter landing.
            if (EndCue(effect, world) == "impact.meteor" && RollsBoulder(world, effect, out _))
            {
                // The kinetics facet gives -11 dB instead of -7 dB.
                return HoldsFacet(world, effect.OwnerId, FacetId.ImpactCrater) ? RollingCraterLandingGainDb : RollingLandingGainDb;
            }
            return 0;
        }

        public static float AreaHitGainDb(EffectState area, System.Collections.Generic.ICollection<int> boulderTrails)
        {
            // Boulders and the areas listed as their trails take -12 dB on each hit tick. A null
            // set just means no trails, and a null area stays at 0 dB.
            return (area == null || (!area.IsBoulder && (boulderTrails == null || !boulderTrails.Contains(area.Id)))) ? 0 : BoulderTickGainDb;
        }

        /// <summary>
        /// A discharge strike's gain: quieter while a live orb of the same caster started within one
        /// discharge interval before it.
        /// </summary>
        public static float DischargeStrikeGainDb(SimWorld world, EffectState strike)
        {
            if (world != null && strike != null)
            {
                foreach (EffectState orb in world.Effects)
                {
                    // Any live orb of the same caster that started within one interval before the
                    // strike makes the strike quieter. The first match ends the search.
                    if (orb.OwnerId == strike.OwnerId && orb.IsOrb && !orb.Dead && strike.StartTick - orb.StartTick <= DischargeIntervalTicks)
                    {
                        // -4.5 dB here, against -2.5 dB for a strike with no such orb.
                        return -4.5f;
                    }
                }
            }
            return DischargeStrikeDb;
        }

        public static float CastGainDb(in SimEvent cast)
        {
            // Only the orb cast is lowered, to -5 dB. Every other cast keeps 0 dB.
            return cast.Ability == AbilityId.LightningOrb ? OrbCastGainDb : 0;
        }

        public static float LoopGainDb(EffectState effect)
        {
            // Only orbs lower their loop, to -3 dB.
            return (effect == null || !effect.IsOrb) ? 0 : OrbLoopGainDb;
        }

        public static float DischargeBuildGainDb(EffectState orb, int strike)
        {
            // The first pulse of an orb, within one interval of its start, builds 1 dB quieter: 5
            // + (-1) = 4 dB. Later pulses build at 5 dB.
            return DischargeBuildDb + (strike - orb.StartTick <= DischargeIntervalTicks ? DischargeFirstBuildDb : 0);
        }

        /// <summary>
        /// The build-up cue before a live orb's discharge; null where its caster has no discharge.
        /// </summary>
        public static string DischargeBuildCue(SimWorld world, EffectState orb)
        {
            if (world == null || orb == null || orb.Dead || !orb.IsOrb || !(CastingSystem.Facet(world, orb.OwnerId, FacetId.Discharge) > Sim.SimScalar.Zero))
            {
                return null;
            }
            return "facet.discharge_charge";
        }

        /// <summary>
        /// True where the next discharge pulse, within the orb's life, has just come into the build-up
        /// lead since the last tick.
        /// </summary>
        public static bool DischargeBuildDue(EffectState orb, int lastTick, int tick, out int strike)
        {
            // This asks for the first pulse whose lead window opens after lastTick. With lead 18,
            // lastTick 100 and pulses at 130 and 160, the lookup from 119 finds 130.
            strike = NextDischargeTick(orb, lastTick + DischargeBuildLeadTicks + 1);
            // A pulse is due once its window start (strike - 18) is at or before tick, the pulse
            // itself is still ahead, and the pulse falls within the orb's life. Each pulse fires
            // at most once across consecutive calls. With lastTick 100, a tick of 112 or later
            // fires the 130 build-up. The next call from lastTick 112 looks up 131 and so gets
            // 160.
            return tick > lastTick && strike - DischargeBuildLeadTicks <= tick && strike > tick && strike <= orb.EndTick;
        }

        /// <summary>
        /// The layered one-shots an effect's end carries beyond the authored cue: a freeze's burst, an
        /// orb's discharge or detonation, an echo nova, or the ash of a breaking boulder.
        /// </summary>
        public static void EndLayers(SimWorld world, EffectState effect, List<CueCall> into)
        {
            if (effect == null || into == null)
            {
                return;
            }
            Sim.Vec2 at = effect.Position;
            int owner = effect.OwnerId;
            // Layers are independent checks. One end can add a freeze burst, an echo nova and the
            // ash of a breaking boulder together.
            if (FlashFreezes(world, effect))
            {
                FreezeBurstCalls(at, owner, 0, into);
            }
            // Only triggered orb bursts add layers, and each one is either a discharge or a
            // detonation, never both.
            if (effect.Source == AbilityId.LightningOrb && effect.Body == Body.Burst && effect.EndReason == EndReason.Fired)
            {
                if (IsDischarge(world, effect))
                {
                    float strikeDb = DischargeStrikeGainDb(world, effect);
                    // Both discharge layers share one gain, so the quieter strike near a fresh orb
                    // lowers them together.
                    into.Add(new CueCall("facet.discharge", at, true, owner, pitch: DischargePitch, gainDb: strikeDb));
                    into.Add(new CueCall("facet.discharge_body", at, true, owner, pitch: DischargeBodyPitch, gainDb: strikeDb));
                }
                else
                {
                    // A detonation: a clap, a storm impact and an explosive boom.
                    into.Add(new CueCall("strike.thunderclap", at, true, owner, gainDb: DetonationClapDb));
                    into.Add(new CueCall("impact.storm", at, true, owner, gainDb: DetonationImpactDb));
                    into.Add(new CueCall("facet.explosive", at, true, owner, pitch: DetonationBoomPitch, gainDb: DetonationBoomDb));
                }
            }
            if (EchoesNova(effect))
            {
                into.Add(new CueCall("cast.frost_nova", at, true, owner, pitch: EchoPitch, gainDb: EchoGainDb));
            }
            if (BreaksApart(effect))
            {
                into.Add(new CueCall("death.ash", at, true, owner, gainDb: BreakGainDb));
            }
        }

        /// <summary>
        /// The freeze an entombing effigy adds to its end, slightly delayed after a shatter.
        /// </summary>
        public static void EntombCue(SimWorld world, in SimEvent ended, EffigyState effigy, List<CueCall> into)
        {
            if (!Entombs(world, effigy, (EndReason)ended.Other))
            {
                return;
            }
            // The delay applies only for the shatter ending, which holds the freeze back 0.08 s
            // behind the shatter. Every other ending freezes at once.
            float delay = (int)EffigyLook.EndingOf(in ended) == 0 ? EntombAfterShatter : 0f;
            FreezeBurstCalls(ended.Position, effigy.OwnerId, delay, into);
        }

        /// <summary>The standing roll's bed, voiced while the boulder is unspent and unbroken.</summary>
        public static string RollCue(EffectState effect)
        {
            return effect == null || effect.Dead || !effect.IsBoulder ? null : "roll.boulder";
        }

        /// <summary>
        /// The beats a facet proc carries on its own event.
        /// </summary>
        public static void FacetCue(in SimEvent e, int localPlayerId, List<CueCall> into)
        {
            if (into == null || e.Type != SimEventType.FacetMoment)
            {
                return;
            }
            // Facets without a case add nothing.
            switch ((FacetId)e.Other)
            {
                case FacetId.FrostStep:
                    into.Add(new CueCall("player.dash", e.SegmentEnd, true, e.Subject));
                    // The dash sounds where the step ends, and the frost impact lands at the event
                    // position 0.06 s later at -9 dB.
                    into.Add(new CueCall("impact.frost", e.Position, true, e.Subject, delay: FrostStepArrivalDelay, gainDb: FrostStepArrivalGainDb));
                    break;
                case FacetId.Explosive:
                    into.Add(new CueCall("facet.explosive", e.Position, true, e.Subject, pitch: ExplosivePitch));
                    break;
                case FacetId.Feedback:
                    into.Add(new CueCall("strike.arc", e.Position, true, e.Subject));
                    // A refund folded into the proc: a chime of its own, for the caster whose it was.
                    if (e.ReactionAmount > Sim.SimScalar.Zero && e.Subject == localPlayerId)
                    {
                        into.Add(new CueCall("item.upgrade", Sim.Vec2.Zero, false, 0, delay: RefundChimeDelay, gainDb: RefundChimeGainDb));
                    }
                    break;
                case FacetId.FiringLine:
                    into.Add(new CueCall("facet.firing_line", e.Position, true, e.Subject, pitch: FiringLinePitch));
                    break;
                case FacetId.FireDance:
                    into.Add(new CueCall("facet.fire_dance", e.Position, true, e.Subject));
                    break;
                case FacetId.Surge:
                    // The refund folded into the advance proc: the same chime for its caster.
                    if (e.Amount > Sim.SimScalar.Zero && e.Subject == localPlayerId)
                    {
                        into.Add(new CueCall("item.upgrade", Sim.Vec2.Zero, false, 0, delay: RefundChimeDelay, gainDb: RefundChimeGainDb));
                    }
                    break;
                case FacetId.UndyingFlame:
                case FacetId.Polarity:
                    // These procs carry no sound of their own.
                    break;
            }
        }

        /// <summary>The end cue an effect's ending earns now, named by the part of the ending that speaks.</summary>
        public static string EndCue(EffectState effect, SimWorld world = null)
        {
            // An ending through loss of the caster is silent, like a stormline's.
            if (effect == null || IsStormline(effect) || effect.EndReason == EndReason.OwnerGone)
            {
                return null;
            }
            // A cinder projectile's burst is voiced before the burst rules, because it ends as a
            // projectile, not a burst.
            if (Detonates(effect))
            {
                return "cinder.burst";
            }
            // Triggered bursts take the first matching spell cue. One that matches none is silent,
            // not an elemental impact.
            if (effect.Body == Body.Burst && effect.EndReason == EndReason.Fired)
            {
                if (IsFirestormMeteor(effect))
                {
                    return "impact.firestorm";
                }
                if (FallingRock(effect.Source))
                {
                    return "impact.meteor";
                }
                if (FillsBlast(effect))
                {
                    return "impact.backdraft";
                }
                if (ChargedLance(effect))
                {
                    return "cast.thunderlance_fire";
                }
                if (effect.Source == AbilityId.Thunderclap)
                {
                    return "strike.thunderclap";
                }
                if (effect.Source == AbilityId.Tempest)
                {
                    return "strike.tempest";
                }
                if (EffigyPulse(effect))
                {
                    return "hit.area.frost";
                }
                if (IsBlast(effect.Source))
                {
                    return "impact.backdraft";
                }
                return null;
            }
            // Other endings only speak if they leave an impact. Empowered fireballs then take the
            // Pyroblast cue over their element's.
            if (!FeedbackRules.LeavesImpact(effect))
            {
                return null;
            }
            return Empowered(world, effect) ? "impact.pyroblast" : ImpactFor(effect.Element);
        }

        /// <summary>
        /// True where an effect's sky flash belongs to its spell rather than to its body kind: a
        /// thunderclap's strikes.
        /// </summary>
        public static bool SharesSkyFlash(EffectState effect)
        {
            return effect != null && effect.Source == AbilityId.Thunderclap;
        }

        /// <summary>True where an effect ending is where a burst reads from the sky.</summary>
        public static bool StrikesFromSky(EffectState effect)
        {
            return effect != null && effect.Body == Body.Burst && effect.EndReason == EndReason.Fired;
        }

        /// <summary>
        /// A cinder orbit projectile bursts when it elapses, runs out of contacts or is obstructed.
        /// </summary>
        public static bool Detonates(EffectState effect)
        {
            return effect != null && effect.Body == Body.Projectile && effect.Source == AbilityId.CinderOrbit && (effect.EndReason == EndReason.Spent || effect.EndReason == EndReason.Wall || effect.EndReason == EndReason.Expired);
        }

        /// <summary>
        /// True for a cinder orbit hit other than an ignition, against anything but a projectile or a
        /// fire dance.
        /// </summary>
        public static bool OrbHit(in SimEvent hit, EffectState other)
        {
            // Ignition damage never counts. A null other counts as a hit on something that is
            // neither a projectile nor a fire dance.
            return hit.Type == SimEventType.EnemyHit && hit.Ability == AbilityId.CinderOrbit && hit.Group != DamageGroup.Status && (other == null || (other.Body != Body.Projectile && !IsFireDance(other)));
        }

        /// <summary>
        /// True where a simulated effect leaves a ground mark as it ends, and how big.
        /// </summary>
        public static bool GroundMark(EffectState effect, out GroundMarkKind kind, out float size)
        {
            kind = GroundMarkKind.Char;
            size = 0;
            if (effect == null)
            {
                return false;
            }
            if (effect.Source == AbilityId.FrostNova && effect.Body == Body.Burst)
            {
                kind = GroundMarkKind.FrostCrack;
                // The crack spans 2.2 times the burst radius. A radius of 1.5 gives 3.3.
                size = (float)(Sim.SimScalar.FromSingle(FrostCrackDiameter) * effect.Radius);
                // A zero or negative radius leaves no mark even for a shatter burst.
                return size > 0;
            }
            return false;
        }

        /// <summary>
        /// The pulse a firestorm meteor holding the ultimate's cooldown strikes.
        /// </summary>
        public static string PulseCue(EffectState effect)
        {
            // Only a firestorm meteor holding the ultimate cooldown pulses. Everything else
            // returns null.
            return effect == null || effect.Source != AbilityId.Inferno || !effect.HoldsUltimateCooldown ? null : "pulse.inferno";
        }

        /// <summary>The short target-hit thud an area strikes on the enemies it holds, by element.</summary>
        public static string AreaHitCue(EffectState effect)
        {
            if (effect == null)
            {
                return null;
            }
            // Fire dances and icebreaks keep their element's thud whatever their body. Other
            // bodies thud only as beams, zones or orbits.
            if (IsFireDance(effect))
            {
                return "hit.area.fire";
            }
            if (IsIcebreak(effect))
            {
                return "hit.area.frost";
            }
            switch (effect.Body)
            {
                case Body.Beam:
                case Body.Zone:
                case Body.Summon:
                    switch (effect.Element)
                    {
                        case Element.Fire:
                            return "hit.area.fire";
                        case Element.Frost:
                            return "hit.area.frost";
                        case Element.Storm:
                            return "hit.area.storm";
                        default:
                            return null;
                    }
            }
            return null;
        }

        public static bool IsBlast(AbilityId source)
        {
            return source == AbilityId.StormBlast || source == AbilityId.FrostBlast || source == AbilityId.EmberBlast;
        }

        public static string ImpactFor(Element element)
        {
            switch (element)
            {
                case Element.Storm:
                    return "impact.storm";
                case Element.Frost:
                    return "impact.frost";
                case Element.Fire:
                    return "impact.fire";
                default:
                    return null;
            }
        }

        /// <summary>
        /// A continuing effect's body plays this loop while it lives: a persisting field, a storm orb,
        /// a crater, a held beam, an ultimate holding its cooldown.
        /// </summary>
        public static string LoopCue(EffectState effect)
        {
            if (effect == null)
            {
                return null;
            }
            switch (effect.Source)
            {
                case AbilityId.FlameWall:
                    return effect.Body == Body.Zone ? "loop.flame_wall" : null;
                case AbilityId.GlacialField:
                    return effect.Body == Body.Zone ? "loop.glacial_field" : null;
                case AbilityId.LightningOrb:
                    return effect.Body == Body.Zone && effect.IsOrb ? "loop.lightning_orb" : null;
                case AbilityId.Meteor:
                    // A boulder zone from the meteor rolls instead. It never plays the crater
                    // loop.
                    return effect.Body == Body.Zone && !effect.IsBoulder ? "loop.crater" : null;
                case AbilityId.Thunderclap:
                    return effect.Body == Body.Zone ? "loop.static_ground" : null;
                case AbilityId.ArcBeam:
                    return effect.Body == Body.Beam ? "loop.arc_beam" : null;
                case AbilityId.Inferno:
                    // Ultimates loop only while they hold the cooldown. Their other effects stay
                    // silent here.
                    return effect.HoldsUltimateCooldown ? "loop.inferno" : null;
                case AbilityId.Whiteout:
                    return effect.HoldsUltimateCooldown ? "loop.whiteout" : null;
            }
            return null;
        }
    }
}
