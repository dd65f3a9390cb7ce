/*
 * Each fixed tick, reads every player's command and turns it into casts. Cast walks the players in
 * order: it fires a pending echo, keeps or ends the channel, then passes each of the four slots
 * through recast, hold, press-edge and cooldown gates before CastAbility. CastAbility gets an
 * EffectState from Build, which takes stats from the build sheet, places the effect by body and
 * applies keystones. It then adds the effect to the world, emits the cast event and starts the
 * slot's cooldown. PlayerState carries the cross-tick state: PreviousHeld for press edges,
 * ChannelEffectId and ChannelSlot, CooldownReadyTick, per-slot Frostwind remainders, and the echo
 * schedule. RecoverFrostwindCooldowns is a separate entry point that shortens cooldowns for
 * players standing in glacial fields.
 */
using System;
using System.Collections.Generic;

namespace Conflux.Sim
{
    /// <summary>
    /// Turns a player's command into the casts it describes: recasts a held slot's effect, sustains or
    /// ends a channel, or casts an ability with its keystones, and starts its cooldown — all on the
    /// fixed tick.
    /// </summary>
    internal static class CastingSystem
    {
        // How far short of a wall a new projectile spawns, so a cast at point blank still launches it.
        static readonly SimScalar SpawnClearance = SimScalar.FromRaw(8589935); // ~0.002

        internal static void Cast(SimWorld world, IReadOnlyList<PlayerCommand> commands)
        {
            for (int i = 0; i < world.Players.Count; i++)
            {
                PlayerState player = world.Players[i];
                PlayerCommand command = PlayerSystem.CommandFor(player, commands);
                // A dead player still records Held, so a button held through death does not count
                // as a fresh press on the first live tick.
                if (!player.Alive) { player.PreviousHeld = command.Held; continue; }

                // EchoTick 0 means no echo is pending. The echo fires before the slot loop, so
                // roots, held slots and cooldowns do not block it.
                if (player.EchoTick != 0 && world.Tick >= player.EchoTick) CastEcho(world, player);

                // The slot whose channel just ended does not cast again this tick.
                int releasedSlot = -1;
                // KeepOrEndChannel returns true only when it ended the channel. ChannelSlot is
                // read afterwards: EndChannel clears ChannelEffectId but leaves ChannelSlot, so it
                // still names the released slot.
                if (player.ChannelEffectId != 0 && KeepOrEndChannel(world, player, in command))
                    releasedSlot = player.ChannelSlot;

                // Released buttons no longer wait for a fresh press.
                player.ResetWaitsForPress &= command.Held;
                // While rooted, the loop body never runs, so no slot casts this tick; PreviousHeld
                // is still updated below.
                for (int slot = 0; slot < 4 && world.Tick >= player.RootedUntilTick; slot++)
                {
                    var sid = player.Slots[slot];
                    if (sid == AbilityId.None) continue;
                    if ((command.Held & PlayerState.ButtonFor(slot)) == 0) continue;
                    // The basic slot stays silent while any channel runs, whichever slot started
                    // it.
                    if (slot == 0 && player.ChannelEffectId != 0) continue;
                    if (slot == releasedSlot) continue;

                    var ability = AbilityCatalog.Get(sid);
                    var edge = (player.PreviousHeld & PlayerState.ButtonFor(slot)) == 0;
                    // A nonzero Recasts entry names the effect id the client wants recast. It acts
                    // only on a press edge when that id is still the slot's recast target. In
                    // every case the slot skips a normal cast this tick.
                    int recast = command.Recasts[slot];
                    if (recast != 0)
                    {
                        if (edge && RecastRules.TargetId(world, player, slot) == recast)
                        {
                            if (sid == AbilityId.FlameWall) TryRecastFlameWall(world, player, slot);
                            else if (sid == AbilityId.IceEffigy) EffigySystem.TryRecast(world, player, slot);
                            else if (sid == AbilityId.CinderOrbit) OrbitSystem.TryRecast(world, player, slot);
                            else if (sid == AbilityId.GlacialField) TryRecastGlacialField(world, player, slot);
                            else if (sid == AbilityId.LightningOrb) TryRecastLightningOrb(world, player, slot);
                        }
                        continue;
                    }
                    // A second beam cannot start while a channel is active.
                    if (ability.Body == Body.Beam && player.ChannelEffectId != 0) continue;
                    // A slot held by a living effect does not cast again.
                    if (HoldRules.SlotHeld(world, player.Id, slot)) continue;
                    // A slot waiting for a fresh press casts only on its press edge.
                    if (!edge && (player.ResetWaitsForPress & PlayerState.ButtonFor(slot)) != 0) continue;
                    // In practice mode, non-basic slots ignore cooldowns but cast only on the
                    // press edge, so holding the button does not fire every tick. The basic slot
                    // keeps its real cooldown.
                    if (slot != 0 && PracticeRules.NoCooldowns(world)) { if (!edge) continue; } // one shot per click
                    else if (world.Tick < player.CooldownReadyTick[slot]) continue;

                    CastAbility(world, player, slot, ability);
                }
                // This must run after the slot loop, so that the next tick's edge checks compare
                // against this tick's buttons.
                player.PreviousHeld = command.Held;
            }
        }

        /// <summary>
        /// The channel continues (false) while its effect exists, is not dead, has not reached
        /// EndTick, and the command is not a recast of it. A recast needs a press edge on the
        /// channel slot, a Recasts entry naming this channel, and RecastRules agreeing. In any
        /// other case the channel ends with a Thunderlance attempt and the method returns true. For
        /// example, a beam past its EndTick but not yet dead is released and can still fire a
        /// lance.
        /// </summary>
        static bool KeepOrEndChannel(SimWorld world, PlayerState player, in PlayerCommand command)
        {
            var active = world.FindEffect(player.ChannelEffectId);
            var recast = (command.Held & PlayerState.ButtonFor(player.ChannelSlot)) != 0
                && (player.PreviousHeld & PlayerState.ButtonFor(player.ChannelSlot)) == 0
                && command.Recasts[player.ChannelSlot] == player.ChannelEffectId
                && RecastRules.TargetId(world, player, player.ChannelSlot) == player.ChannelEffectId;
            if (active != null && !active.Dead && active.EndTick > world.Tick && !recast) return false;
            EndChannel(world, player, fireLance: true);
            return true;
        }

        // End the active channel, if any: mark it so the effect pass despawns it. The Thunderlance
        // keystone completes the channel as a lance the instant it releases.
        internal static void EndChannel(SimWorld world, PlayerState player, bool fireLance = false)
        {
            // With no channel this is a no-op, so callers may call it unconditionally.
            if (player.ChannelEffectId == 0) return;
            var channel = world.FindEffect(player.ChannelEffectId);
            if (channel != null && !channel.Dead)
            {
                channel.End(EndReason.Released);
                if (fireLance) Thunderlance(world, channel);
            }
            // The id is cleared even when the effect was already gone or dead, so a stale id
            // cannot keep blocking the basic slot and new beams.
            player.ChannelEffectId = 0;
        }

        // Thunderlance: one line burst fired at once along the beam's current direction, starting
        // at the player.
        internal static void Thunderlance(SimWorld world, EffectState beam)
        {
            if (beam.Source != AbilityId.ArcBeam || beam.Body != Body.Beam) return;
            // pct is the facet's A value and acts as the lance's damage factor; zero means the
            // facet was not taken.
            SimScalar pct = Facet(world, beam.OwnerId, FacetId.Thunderlance);
            PlayerState owner = world.FindPlayer(beam.OwnerId);
            if (pct <= SimScalar.Zero || owner == null || !owner.Alive) return;
            var baseDef = AbilityCatalog.Get(AbilityId.ArcBeam);
            // size is the beam's radius over the catalog radius, so area scaling of the beam
            // carries over to the lance's length and radius.
            SimScalar size = beam.Radius / baseDef.Radius;
            // The burst's centre sits half a lance ahead, and LineHalf equals that offset, so the
            // line runs from the player to a full length ahead. With size 1 and length L, the
            // centre is L/2 along Direction.
            Vec2 offset = beam.Direction * (Tuning.ThunderlanceLength * SimScalar.Half * size);
            // Damage keeps the beam's stat scaling through the ratio beam.Damage over base damage.
            // FireTick equals the current tick, so BurstReactions.IsDue is already true, and
            // EndTick equals it too.
            world.AddEffect(new EffectState
            {
                Source = AbilityId.ArcBeam,
                Element = beam.Element,
                Body = Body.Burst,
                OwnerId = beam.OwnerId,
                Position = owner.Position + offset,
                PreviousPosition = owner.Position + offset,
                Direction = beam.Direction,
                LineHalf = offset,
                Radius = Tuning.ThunderlanceRadius * size,
                Damage = pct * (beam.Damage / baseDef.Damage),
                DamageIncreased = beam.DamageIncreased,
                CastSlot = beam.CastSlot,
                StartTick = world.Tick,
                FireTick = world.Tick,
                EndTick = world.Tick,
            });
        }

        // Which way a boulder flies: from the caster toward the impact, or the way they face when it
        // lands on them.
        internal static Vec2 BoulderWay(PlayerState caster, Vec2 impact)
        {
            Vec2 way = impact - caster.Position;
            // The tiny threshold on the squared length keeps Normalized off a near-zero vector
            // when the impact lies on the caster.
            return way.LengthSquared > SimScalar.FromRaw(42) ? way.Normalized() : caster.Facing;
        }

        // Where a placed ability points: at the aim, reached not beyond its max range.
        internal static Vec2 PlacedTarget(PlayerState player, AbilityDef ability) =>
            player.Position + (player.AimPoint - player.Position).ClampLength(ability.MaxRange);

        // Where a projectile cast from this position spawns: past the casting player's collider, then
        // pulled back short of the nearest wall along the way so it never spawns overlapping one.
        internal static Vec2 ProjectileSpawn(SimWorld world, PlayerState caster, Vec2 direction, SimScalar radius) =>
            ProjectileSpawn(world, caster.Position, direction, Tuning.PlayerRadius + radius, radius);

        internal static Vec2 ProjectileSpawn(SimWorld world, Vec2 from, Vec2 direction, SimScalar distance,
            SimScalar radius)
        {
            var spawn = from + direction * distance;
            // The sweep uses the projectile radius and the room's live solids; a clear path
            // returns the full spawn point.
            if (!Collision.SweepHitsWall(world.Room, from, spawn, radius, out var stop, true, RoomSolids.Live(world))) return spawn;
            var pulled = stop - direction * SpawnClearance;
            // When the wall is closer than SpawnClearance, the pulled point ends up at or behind
            // the origin, and the projectile spawns at the origin instead.
            return Vec2.Dot(pulled - from, direction) > SimScalar.Zero ? pulled : from; // behind the caster -> stay put
        }

        /// <summary>
        /// Build only creates and configures an effect; callers add it to the world. size is the
        /// Area stat multiplier on a base of 1 and scales radius, length and splash radius.
        /// Duration goes through the sheet only for ultimates. EndTick is the current tick plus the
        /// duration in ticks.
        /// </summary>
        internal static EffectState Build(SimWorld world, PlayerState player, AbilityDef ability, int slot)
        {
            StatSheet sheet = Builds.SheetFor(world, player.Id);
            Element element = Kits.ElementOf(world, player, ability);
            var ctx = new StatContext(element, ability.Id, slot, ReactedState.None, StatusKind.None);
            SimScalar size = sheet.Value(StatId.Area, SimScalar.One, ctx);
            SimScalar duration = ability.Duration;
            if (UltimateCatalog.IsUltimate(ability.Id)) duration = sheet.Value(StatId.Duration, duration, ctx);
            SimScalar length = ability.Length * size;
            Vec2 facing = player.Facing;
            Vec2 target = PlacedTarget(player, ability);
            var effect = new EffectState
            {
                Source = ability.Id,
                Element = element,
                Body = ability.Body,
                OwnerId = player.Id,
                Speed = ability.Speed,
                Radius = ability.Radius * size,
                Length = length,
                Damage = sheet.Value(StatId.Damage, ability.Damage, ctx),
                DamageIncreased = sheet.Increased(StatId.Damage, ctx),
                SplashRadius = ability.SplashRadius * size,
                Knockback = ability.Knockback,
                CastSlot = slot,
                TickIntervalTicks = Tuning.Ticks(ability.TickInterval),
                NextHitTick = world.Tick,
                StartTick = world.Tick,
                EndTick = world.Tick + Tuning.Ticks(duration),
            };
            switch (ability.Body)
            {
                case Body.Projectile:
                    // Projectiles spawn clear of the caster and walls, and HitsLeft counts the
                    // first hit plus one per pierce.
                    effect.Position = ProjectileSpawn(world, player, facing, effect.Radius);
                    effect.PreviousPosition = effect.Position;
                    effect.Direction = facing;
                    effect.HitsLeft = ability.Pierce + 1;
                    // A positive Reach replaces the duration-based EndTick with a lifetime derived
                    // from reach and the scaled radius.
                    if (ability.Reach > SimScalar.Zero) effect.EndTick = world.Tick + ability.ReachTicks(effect.Radius);
                    break;
                case Body.Zone:
                    // A zone with speed travels from the caster along facing. A static zone sits
                    // at the clamped target.
                    if (ability.Speed > SimScalar.Zero) { effect.Position = player.Position; effect.Velocity = facing * ability.Speed; }
                    else
                    {
                        effect.Position = target;
                        // A static line zone lies across the facing direction, with total length
                        // equal to the scaled length.
                        if (ability.Shape == ZoneShape.Line) effect.LineHalf = facing.Perpendicular * (length * SimScalar.Half);
                    }
                    break;
                case Body.Aura: effect.Position = player.Position; break;
                case Body.Beam: effect.Position = player.Position; effect.Direction = facing; break;
                case Body.Burst:
                    effect.Position = ability.Origin == BurstOrigin.Caster ? player.Position : target;
                    effect.FireTick = world.Tick + Tuning.Ticks(ability.Delay);
                    // For Meteor, Velocity holds the unit flight direction from BoulderWay, not a
                    // scaled speed.
                    if (ability.Id == AbilityId.Meteor) effect.Velocity = BoulderWay(player, effect.Position);
                    break;
            }
            // Keystones run last so they can override fields Build just set, such as Length,
            // Velocity, HitsLeft and Knockback.
            ApplyKeystones(world, player, ability, sheet, ctx, size, target, effect);
            return effect;
        }

        // Applies the keystones of the cast ability only.
        static void ApplyKeystones(SimWorld world, PlayerState player, AbilityDef ability, StatSheet sheet,
            in StatContext ctx, SimScalar size, Vec2 target, EffectState effect)
        {
            switch (ability.Id)
            {
                case AbilityId.FlameWall:
                    // Firesweep replaces the wall's length with the facet value and sets it moving
                    // along facing at 3 units.
                    if (Facet(world, player.Id, FacetId.Firesweep) is var s && s > SimScalar.Zero)
                    { effect.Length = s; effect.Velocity = player.Facing * (SimScalar)3; }
                    // The ramp rate is the facet value over the ability's base damage per second.
                    // The cap spans the wall's whole lifetime in seconds, converted from its tick
                    // span.
                    if (Facet(world, player.Id, FacetId.EscalatingBurn) is var eb && eb > SimScalar.Zero)
                        Ramp(effect, eb / ability.DamagePerSecond, (SimScalar)(effect.EndTick - world.Tick) * Tuning.TickSeconds);
                    break;
                case AbilityId.GlacialField:
                    if (Facet(world, player.Id, FacetId.DeepeningCold) is var dc && dc > SimScalar.Zero)
                        Ramp(effect, dc / ability.DamagePerSecond, ability.Duration);
                    break;
                case AbilityId.ArcBeam:
                    // BeamSpread is zero when Scattering Beam was not taken.
                    effect.BeamSpread = Facet(world, player.Id, FacetId.ScatteringBeam);
                    if (Facet(world, player.Id, FacetId.Surge) is var surge && surge > SimScalar.Zero)
                        Ramp(effect, surge / ability.DamagePerSecond, ability.Duration);
                    break;
                case AbilityId.Bolt: ApplyBoltFacets(world, effect); break;
                case AbilityId.IceLance:
                    // Glacial Spike pierces without limit; otherwise Heavy Lance hits once with a full knockback.
                    if (sheet.Has(RuleId.GlacialSpike)) effect.HitsLeft = int.MaxValue;
                    else if (sheet.Has(RuleId.HeavyLance)) { effect.HitsLeft = 1; effect.Knockback = SimScalar.One; }
                    break;
            }
        }

        /// <summary>
        /// Ramp only sets the flag, rate and cap on the effect; it converts the cap from seconds to
        /// ticks here.
        /// </summary>
        static void Ramp(EffectState effect, SimScalar rate, SimScalar seconds)
        {
            effect.Ramps = true;
            effect.RampRate = rate;
            effect.RampCapTicks = Tuning.Ticks(seconds);
        }

        // A facet's value: A(tier) when the player has taken it, else 0. Holding the facet's own rule
        // counts as tier 1.
        internal static SimScalar Facet(SimWorld world, int playerId, FacetId facet)
        {
            // A tier of 0 yields zero, so any positive result means the facet is active.
            int tier = FacetTier(world, playerId, facet);
            return tier > 0 ? FacetCatalog.Get(facet).A(tier) : SimScalar.Zero;
        }

        /// <summary>
        /// Same lookup as Facet, reading the facet's B value instead of A.
        /// </summary>
        internal static SimScalar FacetB(SimWorld world, int playerId, FacetId facet)
        {
            int tier = FacetTier(world, playerId, facet);
            return tier > 0 ? FacetCatalog.Get(facet).B(tier) : SimScalar.Zero;
        }

        static int FacetTier(SimWorld world, int playerId, FacetId facet)
        {
            var def = FacetCatalog.Get(facet);
            int tier = Kits.Tier(world, playerId, def.Ability, facet);
            // Holding the facet's rule lifts a tier of 0 to 1; a tier already above 0 is kept.
            if (tier == 0 && def.Rule != RuleId.None && Builds.SheetFor(world, playerId).Has(def.Rule)) tier = 1;
            return tier;
        }

        // A bolt carries whatever its player bought: extra hits, a push (Knockback) and homing.
        internal static void ApplyBoltFacets(SimWorld world, EffectState bolt)
        {
            // This overwrites the Pierce+1 hit count that Build set from the catalog.
            bolt.HitsLeft = BoltHits(world, bolt.OwnerId);
            bolt.Knockback = Facet(world, bolt.OwnerId, FacetId.Knockback);
            // A non-null HomingHeading, starting at the launch direction, is what marks the bolt
            // as homing.
            if (Facet(world, bolt.OwnerId, FacetId.Homing) > SimScalar.Zero) bolt.HomingHeading = bolt.Direction;
        }

        // How many enemies a bolt may hit: one plus its Pierce facet.
        internal static int BoltHits(SimWorld world, int playerId) =>
            1 + (int)SimMath.Round(Facet(world, playerId, FacetId.Pierce), MidpointRounding.ToEven);

        // Recasting a FlameWall: Firesweep stops the moving wall in place; Backdraft ends it.
        static bool TryRecastFlameWall(SimWorld world, PlayerState player, int slot)
        {
            if (!RecastRules.Available(world, player, slot)) return false;
            var wall = RecastRules.OwnWall(world, player.Id);
            var sheet = Builds.SheetFor(world, player.Id);
            // Both rules may apply at once; then the wall stops and ends this tick.
            if (sheet.Has(RuleId.Firesweep)) wall.Velocity = Vec2.Zero;
            if (sheet.Has(RuleId.Backdraft)) wall.EndTick = world.Tick;
            return true;
        }

        static bool TryRecastGlacialField(SimWorld world, PlayerState player, int slot)
        {
            if (!RecastRules.Available(world, player, slot)) return false;
            // Setting EndTick to the current tick ends the field at once.
            RecastRules.OwnField(world, player.Id).EndTick = world.Tick;
            return true;
        }

        // Recasting the orb ends it at once.
        static bool TryRecastLightningOrb(SimWorld world, PlayerState player, int slot)
        {
            if (!RecastRules.Available(world, player, slot)) return false;
            RecastRules.OwnOrb(world, player.Id).EndTick = world.Tick;
            return true;
        }

        // Afterfall: a Meteor burst scatters smaller delayed bursts at random points inside its area,
        // each scaled to it. The children themselves never carry it.
        internal static void Afterfall(SimWorld world, EffectState main)
        {
            // Children are flagged Forked, so a child burst reaching here returns without
            // scattering again.
            if (main.Source != AbilityId.Meteor || main.Forked || main.Body != Body.Burst) return;
            var owner = world.FindPlayer(main.OwnerId);
            if (owner == null || !Builds.SheetFor(world, owner.Id).Has(RuleId.Afterfall)) return;

            var def = AbilityCatalog.Get(AbilityId.Meteor);
            var sheet = Builds.SheetFor(world, owner.Id);
            // The child count is the Afterfall facet rounded to even, so a facet of 0 scatters
            // none.
            int count = (int)SimMath.Round(Facet(world, owner.Id, FacetId.Afterfall), MidpointRounding.ToEven);
            SimScalar scale = main.Radius / def.Radius;
            // A random starting rotation, drawn before any child, turns the whole pattern. The
            // order of Random draws (turn, then angle and distance per child) shapes the outcome.
            SimScalar turn = world.Random.NextFloat() * SimMath.TwoPi;
            for (int i = 0; i < count; i++)
            {
                var child = Build(world, owner, def, main.CastSlot);
                child.Forked = true;
                child.CastGroup = main.Id; // grouped with the main burst's cast
                // Child damage starts from the Afterfall base and goes through the sheet,
                // replacing the Meteor damage Build set.
                child.Damage = sheet.Value(StatId.Damage, Tuning.AfterfallDamage, new StatContext(child.Element, def.Id, main.CastSlot, ReactedState.None, StatusKind.None));
                child.Radius = Tuning.AfterfallRadius * scale;
                // Each child gets its own sector of the circle, jittered within it. With count 4,
                // child 1 lies between a quarter and a half turn past the starting rotation.
                SimScalar angle = turn + SimMath.TwoPi * ((SimScalar)i + world.Random.NextFloat()) / (SimScalar)count;
                // The square root of a uniform draw spreads children evenly over the disc's area
                // rather than crowding the centre.
                SimScalar dist = main.Radius * SimMath.Sqrt(world.Random.NextFloat());
                child.Position = main.Position + new Vec2(SimMath.Cos(angle), SimMath.Sin(angle)) * dist;
                // Each child starts from the pool's centre.
                child.PreviousPosition = main.Position;
                // All children share one delay from the tick the main burst fires.
                child.FireTick = world.Tick + Tuning.Ticks(Tuning.AfterfallDelay);
                world.AddEffect(child);
            }
        }

        internal static SimScalar CooldownOf(SimWorld world, PlayerState player, AbilityDef ability, int slot)
        {
            var sheet = Builds.SheetFor(world, player.Id);
            // The result is in seconds; StartCooldown converts it to ticks.
            return sheet.Time(StatId.CooldownRecovery, ability.Cooldown, new StatContext(Kits.ElementOf(world, player, ability), ability.Id, slot, ReactedState.None, StatusKind.None));
        }

        // Whether a cast zone holds its slot: a field under Flash Freeze, an orb under Detonation, or a
        // wall under Firesweep or Backdraft.
        static bool HoldsSlot(SimWorld world, PlayerState player, EffectState effect)
        {
            // Only zones can hold a slot. A held slot is then refused by HoldRules.SlotHeld in
            // Cast until the zone goes.
            if (effect.Body != Body.Zone) return false;
            var sheet = Builds.SheetFor(world, player.Id);
            if (effect.Source == AbilityId.GlacialField) return sheet.Has(RuleId.FlashFreeze);
            if (effect.Source == AbilityId.LightningOrb) return sheet.Has(RuleId.Detonation);
            if (effect.Source != AbilityId.FlameWall) return false;
            return sheet.Has(RuleId.Firesweep) || sheet.Has(RuleId.Backdraft);
        }

        // Scatter: Fireball casts three in a fan, 15° apart.
        static void AddCast(SimWorld world, PlayerState player, AbilityDef ability, int slot, EffectState effect)
        {
            // Anything but a Fireball with Scatter is added as a single effect.
            if (ability.Id != AbilityId.Fireball || !Builds.SheetFor(world, player.Id).Has(RuleId.Scatter))
            {
                world.AddEffect(effect);
                return;
            }
            var facing = effect.Direction;
            for (int i = 0; i < 3; i++)
            {
                int step = i - 1; // -1, 0, 1
                // The centre of the fan reuses the given effect. The two sides are fresh builds,
                // so changes made to the effect before AddCast, such as Pyroblast empowerment,
                // stay on the centre one.
                var fan = step == 0 ? effect : Build(world, player, ability, slot);
                if (step != 0)
                {
                    SimScalar s = (SimScalar)step * Sin15;
                    // A rotation by step times 15°, applied to the original facing.
                    fan.Direction = new Vec2(facing.X * Cos15 - facing.Y * s, facing.X * s + facing.Y * Cos15);
                    // The side projectiles get their own spawn along their rotated direction, so
                    // walls are checked per direction.
                    fan.Position = ProjectileSpawn(world, player, fan.Direction, fan.Radius);
                    fan.PreviousPosition = fan.Position;
                }
                world.AddEffect(fan);
            }
        }

        static readonly SimScalar Cos15 = SimScalar.FromRaw(4148619776);  // cos 15°
        static readonly SimScalar Sin15 = SimScalar.FromRaw(1111619200);  // sin 15°

        // Pyroblast: every 4th Fireball is stronger, on the player's own counter.
        static bool Pyroblast(SimWorld world, PlayerState player, AbilityDef ability)
        {
            // Without a run record there is no Pyroblast and no counter.
            var run = world.Run?.For(player.Id);
            if (ability.Id != AbilityId.Fireball || run == null || !run.Sheet.Has(RuleId.Pyroblast)) return false;
            // The counter advances only while the rule is held. The pre-increment makes the 4th,
            // 8th and later Fireballs empowered: a count of 3 becomes 4 and returns true.
            return ++run.FireballsCast % 4 == 0;
        }

        static void EmpowerIfPyroblast(SimWorld world, PlayerState player, AbilityDef ability, EffectState effect)
        {
            if (!Pyroblast(world, player, ability)) return;
            effect.Damage *= Tuning.PyroblastMore;
            effect.SplashRadius *= Tuning.PyroblastArea;
        }

        static void CastAbility(SimWorld world, PlayerState player, int slot, AbilityDef ability)
        {
            // Summons skip Build. They still emit the cast event, start the cooldown and trigger
            // relic hooks, but never register a channel or hold a slot here.
            if (ability.Body == Body.Summon)
            {
                // Cinder Orbit casts through the orbit system; every other summon is an effigy.
                if (ability.Id == AbilityId.CinderOrbit) OrbitSystem.Cast(world, player, slot, ability);
                else EffigySystem.Summon(world, player, slot, ability);
                world.Emit(new SimEvent(SimEventType.AbilityCast, player.Id, player.Position, slot, default, Kits.ElementOf(world, player, ability), default, ability.Id, default, Element.None, false));
                StartCooldown(world, player, slot, ability);
                RelicRules.AbilityCast(world, player, slot);
                return;
            }
            // Frost Step moves the player before Build, so the nova is built from the new
            // position.
            if (ability.Id == AbilityId.FrostNova) FrostStep(world, player);
            var effect = Build(world, player, ability, slot);
            // Meteor targets are marked before the burst is added to the world.
            if (ability.Id == AbilityId.Meteor && effect.Body == Body.Burst) EffectSystem.MarkMeteorTargets(world, effect);
            EmpowerIfPyroblast(world, player, ability, effect);
            AddCast(world, player, ability, slot, effect);
            SimScalar aftershock = Facet(world, player.Id, FacetId.Aftershock);
            // Aftershock builds a second Thunderclap whose damage comes from the facet value
            // through the sheet, firing after a fixed delay.
            if (ability.Id == AbilityId.Thunderclap && aftershock > SimScalar.Zero)
            {
                // A second shock fires after a short delay.
                var after = Build(world, player, ability, slot);
                after.Damage = Builds.SheetFor(world, player.Id).Value(StatId.Damage, aftershock, new StatContext(Kits.ElementOf(world, player, ability), ability.Id, slot, ReactedState.None, StatusKind.None));
                after.FireTick = world.Tick + Tuning.Ticks(Tuning.AftershockDelay);
                // With Feedback, the aftershock shares the first cast's group by taking its id as
                // CastGroup.
                if (Facet(world, player.Id, FacetId.Feedback) > SimScalar.Zero) after.CastGroup = effect.Id;
                world.AddEffect(after);
            }
            SimScalar echoing = Facet(world, player.Id, FacetId.EchoingNova);
            // Echoing Nova queues a second, delayed nova with facet-based damage, built from the
            // same position.
            if (ability.Id == AbilityId.FrostNova && echoing > SimScalar.Zero)
            {
                var echo = Build(world, player, ability, slot);
                echo.Damage = Builds.SheetFor(world, player.Id).Value(StatId.Damage, echoing, new StatContext(Kits.ElementOf(world, player, ability), ability.Id, slot, ReactedState.None, StatusKind.None));
                echo.FireTick = world.Tick + Tuning.Ticks(Tuning.EchoingNovaDelay);
                world.AddEffect(echo);
            }
            world.Emit(new SimEvent(SimEventType.AbilityCast, player.Id, player.Position, slot, default, Kits.ElementOf(world, player, ability), default, ability.Id, default, Element.None, false));
            if (slot == 0) RelicRules.BasicCast(world, player);
            // A beam becomes the player's channel and holds its slot, which KeepOrEndChannel and
            // the slot gates then read.
            if (effect.Body == Body.Beam)
            {
                player.ChannelEffectId = effect.Id;
                player.ChannelSlot = slot;
                effect.HoldSlot = slot;
            }
            else if (HoldsSlot(world, player, effect)) effect.HoldSlot = slot;
            // The cooldown starts at cast time, including for channels and slot-holding zones.
            StartCooldown(world, player, slot, ability);
            RelicRules.AbilityCast(world, player, slot);
        }

        // Frost Step: Frost Nova first moves the player toward the aim, up to the facet's distance,
        // stopping short of walls.
        static void FrostStep(SimWorld world, PlayerState player)
        {
            // Without the facet, max is 0 and the step returns early; it also returns when the aim
            // point is on the player.
            SimScalar max = Facet(world, player.Id, FacetId.FrostStep);
            var aim = player.AimPoint - player.Position;
            SimScalar step = SimMath.Min(max, aim.Length);
            if (step <= SimScalar.Zero) return;
            var solids = RoomSolids.Live(world);
            // ProjectileSpawn is reused with the player's radius to stop the step short of the
            // first wall along the aim.
            Vec2 target = ProjectileSpawn(world, player.Position, aim.Normalized(), step, Tuning.PlayerRadius);
            Vec2 from = player.Position;
            // A final push-out keeps the player from ending inside a wall.
            player.Position = Collision.PushOutOfWalls(world.Room, target, Tuning.PlayerRadius, solids);
            world.Emit(new SimEvent(SimEventType.FacetMoment, player.Id, player.Position, 20, default, Element.Frost, default, AbilityId.FrostNova, default, Element.None, false, DamageGroup.Direct, 0, default, false, from, AiAttack.None));
        }

        /// <summary>
        /// Each player takes the single best Frostwind bonus among the live glacial fields covering
        /// them; bonuses do not stack. Cooling slots, other than GlacialField itself, lose whole
        /// ticks from their ready tick. Tenths left over are kept in a 4-bit field per slot. With 3
        /// tenths per call, the remainder goes 3, 6, 9, then 12, which takes off 1 tick and keeps
        /// 2.
        /// </summary>
        internal static void RecoverFrostwindCooldowns(SimWorld world)
        {
            // The slots follow world.Players by index, one best bonus per player.
            Span<int> bestByPlayer = stackalloc int[world.Players.Count];
            bestByPlayer.Clear();
            foreach (EffectState field in world.Effects)
            {
                int tenths = FrostwindFieldBonus(world, field);
                if (tenths == 0) continue;
                for (int i = 0; i < bestByPlayer.Length; i++)
                {
                    PlayerState player = world.Players[i];
                    // Only living players inside the field's radius take its bonus.
                    if (tenths > bestByPlayer[i] && player.Alive && Covers(field, player.Position)) bestByPlayer[i] = tenths;
                }
            }
            for (int p = 0; p < bestByPlayer.Length; p++)
            {
                int tenths = bestByPlayer[p];
                if (tenths == 0) continue;
                PlayerState player = world.Players[p];
                for (int slot = 0; slot < 4; slot++)
                {
                    if (player.Slots[slot] == AbilityId.None || player.Slots[slot] == AbilityId.GlacialField || player.CooldownReadyTick[slot] <= world.Tick) continue;
                    int slotShift = slot * 4;
                    // Four bits per slot are enough, because the stored value is always a
                    // remainder mod 10 (0 to 9).
                    int remainder = ((player.FrostwindCooldownRemainders >> slotShift) & 15) + tenths;
                    player.CooldownReadyTick[slot] -= remainder / 10;
                    player.FrostwindCooldownRemainders = (player.FrostwindCooldownRemainders & ~(15 << slotShift)) | ((remainder % 10) << slotShift);
                }
            }
        }

        /// <summary>
        /// The same best-of-covering-fields query for any position. Unlike the recovery pass, there
        /// is no alive check.
        /// </summary>
        internal static int FrostwindBonusTenths(SimWorld world, Vec2 position)
        {
            int best = 0;
            foreach (EffectState field in world.Effects)
            {
                int tenths = FrostwindFieldBonus(world, field);
                if (tenths > best && Covers(field, position)) best = tenths;
            }
            return best;
        }

        static int FrostwindFieldBonus(SimWorld world, EffectState field)
        {
            if (field.Dead || field.Source != AbilityId.GlacialField || field.Body != Body.Zone || world.Tick >= field.EndTick) return 0;
            // The facet value times 10, rounded to even, gives tenths of a tick. A facet of 0.25
            // gives 2.5, which rounds to 2.
            return (int)SimMath.Round(Facet(world, field.OwnerId, FacetId.Frostwind) * (SimScalar)10, MidpointRounding.ToEven);
        }

        /// <summary>
        /// Coverage is a closed circle of the field's radius around its position.
        /// </summary>
        static bool Covers(EffectState field, Vec2 position) =>
            (position - field.Position).LengthSquared <= field.Radius * field.Radius;

        // Starts a slot's cooldown and clears its Frostwind remainder; practice mode skips the cooldown
        // for every slot but the basic one.
        static void StartCooldown(SimWorld world, PlayerState player, int slot, AbilityDef ability)
        {
            // Clearing the slot's remainder keeps partial Frostwind progress from carrying into
            // the new cooldown.
            player.FrostwindCooldownRemainders &= ~(15 << (slot * 4));
            player.CooldownReadyTick[slot] = slot != 0 && PracticeRules.NoCooldowns(world)
                ? world.Tick
                : world.Tick + Tuning.Ticks(CooldownOf(world, player, ability, slot));
        }

        // An echo recasts the basic-slot ability at full power, repeating while echoes remain.
        static void CastEcho(SimWorld world, PlayerState player)
        {
            // The echo is rescheduled only while some remain. EchoLeft 3 becomes 2 and queues
            // another echo; 1 becomes 0 and stops. An EchoLeft of 0 still casts this once.
            player.EchoTick = 0;
            if (player.EchoLeft > 0) player.EchoLeft--;
            if (player.EchoLeft > 0) player.EchoTick = world.Tick + Tuning.Ticks(Tuning.EchoStoneDelay);
            // With an empty basic slot, the echo is spent without casting.
            if (player.Slots[0] == AbilityId.None) return;
            var ability = AbilityCatalog.Get(player.Slots[0]);
            // Unlike CastAbility, no cooldown starts, no relic hooks run and no channel or slot
            // hold is recorded.
            var effect = Build(world, player, ability, 0);
            // Echoes advance the Pyroblast counter like normal Fireball casts.
            EmpowerIfPyroblast(world, player, ability, effect);
            AddCast(world, player, ability, 0, effect); // echoes the full Scatter fan
            world.Emit(new SimEvent(SimEventType.AbilityCast, player.Id, player.Position, 0, default, Kits.ElementOf(world, player, ability), default, ability.Id, default, Element.None, false));
        }
    }
}
