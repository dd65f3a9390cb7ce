/*
 * Advances the room's hazards and the player status timers once per simulation tick. Step returns
 * at once without a run or once it is over. While the boss holds players, it pushes the storm and
 * lava timers forward; otherwise it fires volleys and eruptions when due, then walks world.Hazards
 * and compacts it in place. In that walk, expired entries emit HazardEnded and ticking ground
 * burns on its interval. Live one-shot hazards hit and are kept, so DropSpent must run after Step
 * and before the next Step, or they hit again. NextStrikeTick, NextLavaTick and every status end
 * tick use zero to mean "not scheduled".
 */
namespace Conflux.Sim
{
    /// <summary>
    /// Ages hazards, applies their contact and burn damage, and runs the
    /// player status timers. Status entry/expiry emits PlayerStatusChanged.
    /// </summary>
    internal static class HazardSystem
    {
        internal static void Step(SimWorld world)
        {
            RunState? run = world.Run;
            if (run is null || run.Over) return;
            int tick = world.Tick;
            EliteHazards.CompleteAbandoned(world);
            // When true, status ticking below is told to skip ground chill, and both modifier
            // timers are held one interval ahead of the current tick.
            bool wallOpen = BossRules.HoldsPlayers(world, tick);
            if (wallOpen)
            {
                // Modifiers pause during the fight and resume on victory.
                int storm = run.Current.TierOf(RoomModifier.Stormfront);
                // Re-arming to tick + interval on every held tick means the first strike after the
                // hold lands one full interval later. A zero NextStrikeTick stays zero, so a room
                // without the schedule never gains one here.
                if (storm > 0 && world.NextStrikeTick != 0)
                    world.NextStrikeTick = tick + Tuning.Ticks(Tuning.Tier(Tuning.StormInterval, storm));
            }
            // Lava is re-armed the same way but without a tier check; only a nonzero timer is
            // pushed.
            if (wallOpen && world.NextLavaTick != 0)
                world.NextLavaTick = tick + Tuning.Ticks(Tuning.LavaCycle);
            // Statuses run before this tick's volleys, eruptions and contact hits, so anything
            // those hits apply is first ticked on a later Step.
            Statuses(world, tick, wallOpen);

            // Lightning that lands and the lava eruption beat both read the
            // live modifier tiers.
            if (run.Phase == RoomPhase.Fighting
                && world.NextStrikeTick != 0 && tick >= world.NextStrikeTick)
            {
                // The tier is re-read at fire time, so a tier change takes effect on the next
                // volley and its interval.
                int storm = run.Current.TierOf(RoomModifier.Stormfront);
                RoomHazards.MarkVolley(world, run, storm);
                world.NextStrikeTick = tick
                    + Tuning.Ticks(Tuning.Tier(Tuning.StormInterval, storm));
            }
            if (run.Phase == RoomPhase.Fighting
                && world.NextLavaTick != 0 && tick >= world.NextLavaTick)
            {
                int lava = run.Current.TierOf(RoomModifier.LavaFloor);
                RoomHazards.Erupt(world, lava);
                world.NextLavaTick = tick + Tuning.Ticks(Tuning.LavaCycle);
            }
            HazardReactions.Label(world, tick);

            // i is the write index for in-place compaction: kept hazards are copied down to i,
            // removed ones are simply not copied, and RemoveRange trims the leftover tail.
            int i = 0;
            for (int n = 0; n < world.Hazards.Count; n++)
            {
                HazardState h = world.Hazards[n];
                if (Inert(h.Kind))
                {
                    // Inert kinds never check LiveTick or touch anyone; they are only kept until
                    // EndTick and then dropped with HazardEnded.
                    if (tick >= h.EndTick)
                    {
                        world.Emit(new SimEvent(SimEventType.HazardEnded, h.Id,
                            h.Position, (int)h.Kind));
                    }
                    else world.Hazards[i++] = h;
                    continue;
                }
                // A hazard before its LiveTick is a warning only: kept unchanged, no damage, no
                // event.
                if (tick < h.LiveTick) { world.Hazards[i++] = h; continue; }

                // IceTrail and elite frost kinds never reach BurnTick here even though Ticks lists
                // them; they act only through InRime's chill and are dropped at EndTick.
                if (h.Kind == HazardKind.IceTrail
                    || EliteHazards.IsFrost(h.Kind))
                {
                    if (tick >= h.EndTick)
                        world.Emit(new SimEvent(SimEventType.HazardEnded,
                            h.Id, h.Position, (int)h.Kind));
                    else world.Hazards[i++] = h;
                    continue;
                }
                if (Ticks(h.Kind))
                {
                    if (tick >= h.EndTick)
                    {
                        world.Emit(new SimEvent(SimEventType.HazardEnded,
                            h.Id, h.Position, (int)h.Kind));
                        continue;
                    }
                    // Puddles go live with a warning; damage starts now.
                    if (tick == h.LiveTick)
                        world.Emit(new SimEvent(SimEventType.HazardStarted,
                            h.Id, h.Position, (int)h.Kind, h.Damage));
                    // BurnTick advances NextDamageTick by one interval per call, so a hazard that
                    // fell behind catches up at most one interval per Step.
                    if (tick >= h.NextDamageTick) BurnTick(world, h, tick);
                    world.Hazards[i++] = h;
                    continue;
                }

                // Reached only by live one-shot kinds. The event carries the drop radius only for
                // OrbitalDrop and the segment end only for EliteStormTrail; other kinds send the
                // defaults.
                world.Emit(new SimEvent(SimEventType.HazardStarted,
                    h.Id, h.Position, (int)h.Kind, h.Damage, Element.None,
                    ReactedState.None, AbilityId.None, StatusKind.None,
                    Element.None, false, DamageGroup.Direct, 0,
                    h.Kind == HazardKind.OrbitalDrop ? h.Radius : default,
                    false,
                    h.Kind == HazardKind.EliteStormTrail ? h.SegmentEnd : default));
                for (int p = 0; p < world.Players.Count; p++)
                {
                    PlayerState player = world.Players[p];
                    // Dead players, players out of reach and players standing in any nova circle
                    // are skipped for this hit.
                    if (!player.Alive || !Touches(h, player, tick)
                        || WardenRules.InAnyNovaCircle(world, player.Position)) continue;
                    // OrbitalDrop hits with no element and adds a shove from the drop point, its
                    // strength taken from DropEnemy.
                    if (h.Kind == HazardKind.OrbitalDrop)
                        EnemyReactionSystem.Hit(world, player, h.Damage, h.Id,
                            Element.None, AttackShape.Area, h.Id, false,
                            default, HitThen.Shove, h.Position,
                            RoomHazards.OrbitalDropKnockback(h.DropEnemy));
                    else
                        EnemyReactionSystem.Hit(world, player, h.Damage, h.Id,
                            ElementOf(h.Kind), AttackShape.Area, h.Id, false);
                }
                // A landing strike leaves a storm patch of the same radius, and the patch is given
                // the strike's label.
                if (h.Kind == HazardKind.Strike)
                {
                    HazardState field = RoomHazards.AddStormPatch(
                        world, h.Position, h.Radius);
                    ContactSystem.InheritStrikeLabel(world, h.Id, field.Id);
                }
                // Effigies share the touch and nova filters but have no alive check.
                for (int s = 0; s < world.Effigies.Count; s++)
                {
                    if (!TouchesPoint(h, world.Effigies[s].Position,
                            Tuning.EffigyRadius, tick)
                        || WardenRules.InAnyNovaCircle(
                            world, world.Effigies[s].Position)) continue;
                    EnemyReactionSystem.HitEffigy(world, world.Effigies[s],
                        h.Damage, ElementOf(h.Kind), AttackShape.Area, h.Id,
                        false);
                }
                // One-shot hazards are kept here; DropSpent is what removes them after they land.
                world.Hazards[i++] = h;
            }
            world.Hazards.RemoveRange(i, world.Hazards.Count - i);
        }

        /// <summary>
        /// Removes one-shot hazards that have already landed, keeping inert,
        /// ticking and not yet live ones.
        /// </summary>
        internal static void DropSpent(SimWorld world)
        {
            if (world.Run is null || world.Run.Over) return;
            int tick = world.Tick;
            int i = 0;
            for (int n = 0; n < world.Hazards.Count; n++)
            {
                HazardState h = world.Hazards[n];
                // A live one-shot kind is removed without a HazardEnded event, since it has
                // already emitted HazardStarted.
                if (Inert(h.Kind) || Ticks(h.Kind) || tick < h.LiveTick)
                    world.Hazards[i++] = h;
            }
            world.Hazards.RemoveRange(i, world.Hazards.Count - i);
        }

        /// <summary>
        /// Deals one damage interval of a ticking hazard to every touching player and effigy, then
        /// schedules the next interval.
        /// </summary>
        private static void BurnTick(SimWorld world, HazardState h, int tick)
        {
            Element element = ElementOf(h.Kind);
            for (int p = 0; p < world.Players.Count; p++)
            {
                PlayerState player = world.Players[p];
                if (!player.Alive || !Touches(h, player, tick)
                    || WardenRules.InAnyNovaCircle(world, player.Position)) continue;
                // A blast's ticks are one shape: only its strongest patch
                // on this spot hits, or two strike one running path at once.
                if (EliteHazards.IsFire(h.Kind)
                    && !StrongestEliteFire(world, h, player.Position,
                        Tuning.PlayerRadius, tick)) continue;
                // A ground-immune player gets an immune tick from PlayerSystem instead of the hit.
                if (RelicRules.GroundImmune(world, player, element))
                { PlayerSystem.ImmuneTick(world, player, h.Id, element); continue; }
                EnemyReactionSystem.Hit(world, player, h.Damage, h.Id, element,
                    AttackShape.Area, h.Id, true);
            }
            for (int s = 0; s < world.Effigies.Count; s++)
            {
                if (WardenRules.InAnyNovaCircle(
                        world, world.Effigies[s].Position)) continue;
                // Effigies run the same three checks as players, in a different order; all must
                // pass before the hit.
                if (EliteHazards.IsFire(h.Kind)
                    && !StrongestEliteFire(world, h,
                        world.Effigies[s].Position, Tuning.EffigyRadius, tick))
                    continue;
                if (!TouchesPoint(h, world.Effigies[s].Position,
                        Tuning.EffigyRadius, tick)) continue;
                EnemyReactionSystem.HitEffigy(world, world.Effigies[s],
                    h.Damage, element, AttackShape.Area, h.Id, true);
            }
            // Added to the old schedule, not to tick, so the cadence stays fixed even when a Step
            // is late.
            h.NextDamageTick += Tuning.Ticks(Tuning.BurnTickInterval);
        }

        /// <summary>
        /// True if no other live fire placement overlapping the point is
        /// stronger. Tie: the lower id keeps it.
        /// </summary>
        private static bool StrongestEliteFire(SimWorld world,
            HazardState self, Vec2 at, SimScalar radius, int tick)
        {
            // Only other elite fire hazards that are live this tick compete. Example: patches id 3
            // and id 7, both damage 5, over one player: id 3 wins the tie and id 7 skips. A
            // damage-8 patch on the same spot beats both.
            foreach (HazardState o in world.Hazards)
            {
                if (o.Id == self.Id || !EliteHazards.IsFire(o.Kind)
                    || tick < o.LiveTick || tick >= o.EndTick) continue;
                if ((o.Damage > self.Damage
                        || (o.Damage == self.Damage && o.Id < self.Id))
                    && TouchesPoint(o, at, radius, tick)) return false;
            }
            return true;
        }

        /// <summary>
        /// Any kind not listed falls to Fire, which covers Lava, Embers and kinds handled only by
        /// the EliteHazards tests; MoltenCrack is listed but gives the same result.
        /// </summary>
        internal static Element ElementOf(HazardKind kind) => kind switch
        {
            HazardKind.Strike => Element.Storm,
            HazardKind.Static => Element.Storm,
            HazardKind.StormPatch => Element.Storm,
            HazardKind.EliteStormCircle => Element.Storm,
            HazardKind.EliteStormTrail => Element.Storm,
            HazardKind.Rime => Element.Frost,
            HazardKind.IceTrail => Element.Frost,
            HazardKind.FrostCreep => Element.Frost,
            HazardKind.EliteFrostPatch => Element.Frost,
            HazardKind.EliteFrostTrail => Element.Frost,
            HazardKind.RiftEruption => Element.None,
            HazardKind.StompArea => Element.None,
            HazardKind.AnvilCrush => Element.None,
            HazardKind.DormantCrack => Element.None,
            HazardKind.HammerCircle => Element.None,
            HazardKind.DeathBlast => Element.None,
            HazardKind.OrbitalDrop => Element.None,
            HazardKind.MoltenCrack => Element.Fire,
            _ => Element.Fire,
        };

        /// <summary>Touch test that covers segment hazards correctly: a faint
        /// trail must hit where it is drawn, not up to its full length away.</summary>
        internal static bool Touches(HazardState h, PlayerState player, int tick)
            => TouchesPoint(h, player.Position, Tuning.PlayerRadius, tick);

        /// <summary>
        /// Returns whether a body of the given radius at a point overlaps the hazard's shape this
        /// tick.
        /// </summary>
        private static bool TouchesPoint(HazardState h, Vec2 at,
            SimScalar radius, int tick)
        {
            // Lava touches on the painted floor — its bands reach the walls,
            // so the plain circle test would burn outside the band.
            if (h.Kind == HazardKind.Lava)
                return RoomHazards.LavaDistance(h.Position, h.Radius, at)
                    <= radius;
            // Segment kinds test the distance to the closest point on the segment from Position to
            // SegmentEnd. Against a segment from (0,0) to (10,0) with radius 1, a body at (5,2)
            // with radius 1 is exactly 2 away, so it touches.
            if (h.Kind == HazardKind.IceTrail
                || h.Kind == HazardKind.MoltenCrack
                || EliteHazards.IsTrail(h.Kind))
                return Vec2.Distance(at, Geometry.ClosestPointOnSegment(
                    h.Position, h.SegmentEnd, at)) <= h.Radius + radius;
            // Only FrostCreep has a radius that depends on the tick; every other circle kind uses
            // its fixed Radius.
            SimScalar r = h.Kind == HazardKind.FrostCreep
                ? CreepRadius(h, tick) : h.Radius;
            return Vec2.Distance(at, h.Position) <= r + radius;
        }

        /// <summary>Live radius of a creeping frost patch — grows over time.</summary>
        public static SimScalar CreepRadius(HazardState h, int tick)
        {
            // A grow time that converts to zero or fewer ticks means the patch is full size at
            // once.
            int total = Tuning.Ticks(Tuning.LichCreepGrowSeconds);
            // Example: with a 100-tick grow time, 25 ticks after LiveTick progress is 0.25 and the
            // radius is a quarter of the way from LichCreepFrom to LichCreepTo. Before LiveTick
            // the clamp holds it at LichCreepFrom.
            SimScalar progress = total <= 0 ? SimScalar.One
                : SimMath.Clamp((SimScalar)(tick - h.LiveTick) / (SimScalar)total,
                    SimScalar.Zero, SimScalar.One);
            return Tuning.LichCreepFrom
                + (Tuning.LichCreepTo - Tuning.LichCreepFrom) * progress;
        }

        /// <summary>
        /// Returns whether the player touches any frost-type hazard that is live this tick;
        /// Statuses uses it as one source of ground chill.
        /// </summary>
        private static bool InRime(SimWorld world, PlayerState player, int tick)
        {
            for (int i = 0; i < world.Hazards.Count; i++)
            {
                HazardState h = world.Hazards[i];
                // Rime, IceTrail, FrostCreep and every elite frost kind count; other kinds are
                // skipped.
                if (h.Kind != HazardKind.Rime && h.Kind != HazardKind.IceTrail
                    && h.Kind != HazardKind.FrostCreep
                    && !EliteHazards.IsFrost(h.Kind)) continue;
                if (tick >= h.LiveTick && tick < h.EndTick
                    && Touches(h, player, tick)) return true;
            }
            return false;
        }

        /// <summary>
        /// Telegraph-only hazards: they stay drawn until their end tick and
        /// never deal contact damage.
        /// </summary>
        internal static bool Inert(HazardKind kind) => kind switch
        {
            HazardKind.StompArea => true,
            HazardKind.AnvilCrush => true,
            HazardKind.DormantCrack => true,
            HazardKind.HammerCircle => true,
            _ => false,
        };

        /// <summary>
        /// Ground effects that deal damage on an interval until their end
        /// tick, rather than landing a single hit.
        /// </summary>
        internal static bool Ticks(HazardKind kind) => kind switch
        {
            HazardKind.Lava => true,
            HazardKind.Embers => true,
            HazardKind.Rime => true,
            HazardKind.Static => true,
            HazardKind.IceTrail => true,
            HazardKind.StormPatch => true,
            HazardKind.MoltenCrack => true,
            HazardKind.FrostCreep => true,
            _ when EliteHazards.IsFire(kind) => true,
            _ when EliteHazards.IsFrost(kind) => true,
            _ => false,
        };

        /// <summary>
        /// Unlike Chill, this emits the status event on every call, including refreshes of a shock
        /// already running.
        /// </summary>
        internal static void Shock(SimWorld world, PlayerState player, int tick)
        {
            if (ReviveRules.Immune(world, player)) return;
            // Max keeps a longer running shock from being shortened by a new one.
            player.ShockedEndTick = SimMath.Max(player.ShockedEndTick,
                tick + Tuning.Ticks(Tuning.StatusDuration));
            world.Emit(new SimEvent(SimEventType.PlayerStatusChanged,
                player.Id, player.Position, 3, Tuning.StatusDuration));
        }

        /// <summary>
        /// Burn damage is stored as a total and paid out in even drips by Statuses rather than all
        /// at once.
        /// </summary>
        internal static void Burn(SimWorld world, PlayerState player,
            SimScalar hit, int tick)
        {
            if (ReviveRules.Immune(world, player)) return;
            int interval = Tuning.Ticks(Tuning.BurnTickInterval);
            // Read before the stores change, so it reflects whether a burn was already running
            // before this hit.
            bool was = player.IsBurning;
            // A flare-up adds its share; a fresh burn schedules the full window.
            player.BurnStored += hit * Tuning.BurnPerSecond * Tuning.StatusDuration;
            // Every hit resets the drip count to the full window. Example: a 60-tick window with a
            // 15-tick interval gives 4 drips, so a stored 10 pays 2.5 per drip.
            player.BurnTicksLeft = SimMath.Max(1,
                Tuning.Ticks(Tuning.StatusDuration) / interval);
            // A running burn keeps its BurnNextTick cadence and emits no new entry event.
            if (was) return;
            player.BurnNextTick = tick + interval;
            world.Emit(new SimEvent(SimEventType.PlayerStatusChanged,
                player.Id, player.Position, 1, Tuning.StatusDuration));
        }

        internal static void Chill(SimWorld world, PlayerState player, int tick)
        {
            if (ReviveRules.Immune(world, player)) return;
            // The entry event fires only when no chill is running; the end tick is then extended
            // with Max so it never shortens.
            if (player.ChillEndTick == 0)
                world.Emit(new SimEvent(SimEventType.PlayerStatusChanged,
                    player.Id, player.Position, 2, Tuning.StatusDuration));
            player.ChillEndTick = SimMath.Max(player.ChillEndTick,
                tick + Tuning.Ticks(Tuning.StatusDuration));
        }

        /// <summary>
        /// Runs detonations, then for each player refreshes ground chill, pays revival recovery and
        /// burn drips, and clears expired status timers.
        /// </summary>
        private static void Statuses(SimWorld world, int tick, bool wallOpen)
        {
            HazardReactions.Detonations(world, tick);
            for (int i = 0; i < world.Players.Count; i++)
            {
                PlayerState player = world.Players[i];
                // Ground chill needs a living, non-immune player outside nova circles and without
                // frost ground immunity, and it is skipped entirely while the boss holds players.
                // Frost floor, frost hazards or the boss's lich frost can each apply it.
                if (player.Alive && !wallOpen && !ReviveRules.Immune(world, player)
                    && !WardenRules.InAnyNovaCircle(world, player.Position)
                    && !RelicRules.GroundImmune(world, player, Element.Frost)
                    && (RoomHazards.BodyOnFrost(world.Run, player.Position,
                            Tuning.PlayerRadius)
                        || InRime(world, player, tick)
                        || (world.Boss is not null
                            && LichFrost.Touches(world.Boss.Lich,
                                player.Position, Tuning.PlayerRadius))))
                {
                    // Same rule as Chill, applied inline without Chill's ReviveRules check, since
                    // the condition above already tested it.
                    if (player.ChillEndTick == 0)
                        world.Emit(new SimEvent(SimEventType.PlayerStatusChanged,
                            player.Id, player.Position, 2,
                            Tuning.StatusDuration));
                    player.ChillEndTick = SimMath.Max(player.ChillEndTick,
                        tick + Tuning.Ticks(Tuning.StatusDuration));
                }
                // Revival recovery: health returns over the window.
                if (player.Alive && player.RegainTicksLeft > 0)
                {
                    // Dividing the remaining pool by the remaining count spreads it evenly.
                    // Example: pool 30 over 3 ticks returns 10, 10 and 10. The last tick zeroes
                    // the pool so no remainder is left.
                    SimScalar step = player.RegainPool / (SimScalar)player.RegainTicksLeft;
                    player.RegainPool -= step;
                    if (--player.RegainTicksLeft == 0)
                        player.RegainPool = SimScalar.Zero;
                    // Healing is capped at MaxHealth; any surplus step is lost, not kept in the
                    // pool.
                    player.Health = SimMath.Min(player.MaxHealth,
                        player.Health + step);
                }
                // A living target's burn is a stored total ticked evenly; stale
                // burns and the dead clear without a last drip.
                if (player.IsBurning
                    && (!player.Alive || tick >= player.BurnNextTick))
                {
                    if (player.Alive)
                    {
                        // Same even spread as recovery, applied to the stored burn total; the
                        // damage is dealt as status fire damage.
                        SimScalar drip = player.BurnStored / (SimScalar)player.BurnTicksLeft;
                        player.BurnStored -= drip;
                        player.BurnTicksLeft--;
                        player.BurnNextTick += Tuning.Ticks(Tuning.BurnTickInterval);
                        PlayerSystem.Damage(world, player, drip,
                            0, DamageGroup.Status, Element.Fire,
                            ReactedState.None, false);
                    }
                    else player.BurnTicksLeft = 0;
                    // Reached after the final drip or when the player is dead; the store and
                    // schedule are cleared and the burn's end is announced with a zero duration.
                    if (player.BurnTicksLeft == 0)
                    {
                        player.BurnStored = SimScalar.Zero;
                        player.BurnNextTick = 0;
                        world.Emit(new SimEvent(
                            SimEventType.PlayerStatusChanged, player.Id,
                            player.Position, 1, SimScalar.Zero));
                    }
                }
                // Expiry runs after this tick's refresh, so a player still standing on frost keeps
                // the chill because its end tick was just pushed past tick.
                if (player.ChillEndTick != 0 && tick >= player.ChillEndTick)
                {
                    player.ChillEndTick = 0;
                    world.Emit(new SimEvent(SimEventType.PlayerStatusChanged,
                        player.Id, player.Position, 2, SimScalar.Zero));
                }
                if (player.ShockedEndTick != 0 && tick >= player.ShockedEndTick)
                {
                    player.ShockedEndTick = 0;
                    world.Emit(new SimEvent(SimEventType.PlayerStatusChanged,
                        player.Id, player.Position, 3, SimScalar.Zero));
                }
                // Blind and brittle are never set here; only their expiry is handled, each
                // clearing its end tick and emitting its status event with a zero duration.
                if (player.BlindEndTick != 0 && tick >= player.BlindEndTick)
                {
                    player.BlindEndTick = 0;
                    world.Emit(new SimEvent(SimEventType.PlayerStatusChanged,
                        player.Id, player.Position, 5, SimScalar.Zero));
                }
                if (player.BrittleEndTick != 0 && tick >= player.BrittleEndTick)
                {
                    player.BrittleEndTick = 0;
                    world.Emit(new SimEvent(SimEventType.PlayerStatusChanged,
                        player.Id, player.Position, 7, SimScalar.Zero));
                }
            }
        }
    }
}
