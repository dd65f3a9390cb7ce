using System;
using System.Collections.Generic;

namespace Conflux.Sim
{
    /// <summary>
    /// Façade over SimWorld. This type exists so that "how do I run a simulation?"
    /// has exactly one answer.
    /// </summary>
    public sealed class Simulation
    {
        public Simulation(RoomShape room, int seed)
        {
            World = new SimWorld(room, seed);
        }

        public SimWorld World { get; }

        /// <summary>
        /// Advance one tick. Pass an empty list to simulate an idle tick.
        /// </summary>
        public IReadOnlyList<SimEvent> Step(IReadOnlyList<PlayerCommand> commands)
        {
            // The per-tick lists are emptied first so each tick's outcomes, labels and ended
            // entries describe only this tick.
            var world = World;
            world.Ended.Clear();
            world.RoomOutcomes.Clear();
            world.StrikeLabels.Clear();
            world.Tick++;

            BurstReactions.Prune(world);

            RunActions.Apply(world, commands);
            PingSystem.Apply(world, commands);
            // Once the run is over or a floor intro is playing, nothing past run actions and pings
            // advances; the tick still counts and queued events still drain.
            if (world.Run?.Over == true || FloorIntroRules.Active(world, world.Tick))
            {
                if (world.Run?.Over == true) CleanupSystem.RetireEnded(world);
                var frozenEvents = world.Events.ToArray();
                world.Events.Clear();
                return frozenEvents;
            }
            HubSystem.Apply(world, commands);
            // A boss hold zeroes movement and buttons first, then players who are rising are
            // neutralised on top, so both rules apply together.
            var movementCommands = Rising(world, BossRules.HoldsPlayers(world, world.Tick) ? Held(commands) : commands);
            PlayerSystem.Move(world, movementCommands);
            HubSystem.Step(world);
            CastingSystem.RecoverFrostwindCooldowns(world);
            CastingSystem.Cast(world, movementCommands);
            UltimateSystem.Cast(world, movementCommands);
            EffectSystem.Advance(world);
            UltimateSystem.Step(world);
            ContactSystem.Resolve(world);
            ShieldMotion.Step(world);
            HitSystem.Apply(world);
            StatusSystem.Tick(world);

            // The hostile count is taken before enemies act, so HubSystem-style advance can tell
            // existing hostiles from ones spawned this tick.
            var hostileCount = world.Hostiles.Count;
            EnemySystem.Step(world);
            EnemySupportSystem.Step(world);
            WardenSystem.Step(world);
            BossSystem.Step(world);
            // Enemies, support, wardens and bosses act before hostiles advance, which receives the
            // pre-step count.
            HostileSystem.Advance(world, hostileCount);
            HazardSystem.Step(world);
            EnemyReactionSystem.Resolve(world);
            EffigySystem.Step(world);

            Demolition.Step(world);
            OrbitSystem.Step(world);
            CleanupSystem.Run(world);

            world.Director?.Step(world);
            // A cleared director drops any enemy deliveries still queued, so none arrive into a
            // finished room.
            if (world.Director?.Cleared == true) world.EnemyDeliveries.Clear();
            PracticeSystem.Step(world);
            RunSystem.AfterStep(world);

            // An idle tick with no events returns the shared empty array instead of allocating.
            var result = world.Events.Count == 0 ? Array.Empty<SimEvent>() : world.Events.ToArray();
            world.Events.Clear();
            return result;
        }

        /// <summary>
        /// Every command keeps its player and aim but loses movement and buttons; the length and
        /// order match the input.
        /// </summary>
        private static PlayerCommand[] Held(IReadOnlyList<PlayerCommand> commands)
        {
            var result = new PlayerCommand[commands.Count];
            for (var i = 0; i < result.Length; i++)
                result[i] = new PlayerCommand(commands[i].PlayerId, Vec2.Zero, commands[i].AimPoint,
                                              Buttons.None, null, default);
            return result;
        }

        /// <summary>
        /// Copies the list only on the first rising player, so a tick with none returns the
        /// caller's list untouched.
        /// </summary>
        private static IReadOnlyList<PlayerCommand> Rising(SimWorld world, IReadOnlyList<PlayerCommand> commands)
        {
            PlayerCommand[] copy = null;
            for (var i = 0; i < commands.Count; i++)
            {
                var player = world.FindPlayer(commands[i].PlayerId);
                if (player == null || !ReviveRules.Rising(world, player)) continue;
                if (copy == null)
                {
                    copy = new PlayerCommand[commands.Count];
                    for (var j = 0; j < copy.Length; j++) copy[j] = commands[j];
                }
                // A rising player's command keeps the player's current aim rather than the aim
                // that was sent.
                copy[i] = new PlayerCommand(player.Id, Vec2.Zero, player.AimPoint, Buttons.None, null, default);
            }

            return copy ?? commands;
        }

        /// <summary>Begin a fully authored run. The first class takes seat 1.</summary>
        public RunState StartRun(RoomPoints arena, params ClassId[] classes)
        {
            return StartRun(arena, SkillTree.Full, classes);
        }

        /// <summary>Begin a run over a specific tree — the one a choice file loads. The first
        /// class takes seat 1.</summary>
        public RunState StartRun(RoomPoints arena, SkillTree tree, params ClassId[] classes)
        {
            if (World.Run != null) throw new InvalidOperationException("A run is already going.");
            if (arena == null) throw new ArgumentNullException(nameof(arena));
            if (tree == null) throw new ArgumentNullException(nameof(tree));
            if (classes == null || classes.Length == 0) throw new ArgumentException("A run needs at least one class.", nameof(classes));

            // A fixed arena is not built here; Seat is told so and EnterRoom builds the room.
            return Seat(new RunState(arena, tree) { StartTick = World.Tick }, tree, classes, alreadyBuilt: false);
        }

        /// <summary>
        /// Begin a generated run from <paramref name="runSeed"/> over the full tree — the same
        /// seed is the same run, every time. The first class takes seat 1.
        /// </summary>
        public RunState StartRun(int runSeed, params ClassId[] classes)
        {
            if (World.Run != null) throw new InvalidOperationException("A run is already going.");
            if (classes == null || classes.Length == 0) throw new ArgumentException("A run needs at least one class.", nameof(classes));

            var state = new RunState(null, SkillTree.Full) { StartTick = World.Tick, Generated = true, RunSeed = runSeed };
            // Generated runs have no arena until BuildRoom makes one, and Seat reads the arena's
            // player spawn.
            RunSystem.BuildRoom(World, state);           // the room comes before the units stand in it
            return Seat(state, SkillTree.Full, classes, alreadyBuilt: true);
        }

        /// <summary>
        /// A practice run: a generated room on a fixed seed with its own practice state.
        /// Ordinary runs do not even allocate this.
        /// </summary>
        public RunState StartPractice(params ClassId[] classes)
        {
            if (World.Run != null) throw new InvalidOperationException("A run is already going.");
            if (classes == null || classes.Length == 0) throw new ArgumentException("A run needs at least one class.", nameof(classes));

            // Practice always uses the same seed, so every practice room is the same.
            var state = new RunState(null, SkillTree.Full) { StartTick = World.Tick, Generated = true, RunSeed = 1041,
                                                            Practice = new PracticeState() };
            RunSystem.BuildRoom(World, state);
            Seat(state, SkillTree.Full, classes, alreadyBuilt: true);
            // Practice setup runs after seating so it sees the seated players and the entered
            // room.
            PracticeSystem.Begin(World, state);
            return state;
        }

        /// <summary>
        /// Seat order follows the classes array; seat i is spread as slot i of classes.Length
        /// around the party spawn.
        /// </summary>
        private RunState Seat(RunState run, SkillTree tree, ClassId[] classes, bool alreadyBuilt)
        {
            var arena = run.Arena;
            for (var i = 0; i < classes.Length; i++)
            {
                var def = ClassCatalog.Get(classes[i]);
                var player = World.AddPlayer(PlayerSystem.SpreadAround(arena.PlayerSpawn, i, classes.Length),
                                             def.Basic, AbilityId.None);
                // A practice player starts with a charged ultimate.
                player.UltimateCooldown = run.Practice == null ? Tuning.UltimateChargeNeeded : SimScalar.Zero;
                var seat = new RunPlayer
                {
                    PlayerId = player.Id,
                    Class = classes[i],
                    Ultimate = def.Ultimate,
                    UltimateRewards = 1
                };
                seat.Learned.Add(tree.StartFor(classes[i]));
                run.Players.Add(seat);
            }

            // Ids are reserved only after every seat is added, so the seated players keep their
            // ids.
            World.ReservePlayerIds();
            // The run is attached before builds are refreshed and the room entered, since both
            // read World.Run.
            World.Run = run;
            foreach (var seat in run.Players) Builds.Refresh(World, seat);   // passive effects in place before the first tick
            RunSystem.EnterRoom(World, alreadyBuilt);
            return run;
        }

        /// <summary>A player arriving mid-run — a new seat for <paramref name="cls"/>, or a
        /// saved seat coming back with what it left with.</summary>
        public PlayerState Arrive(int playerId, ClassId cls)
        {
            var run = World.Run;
            if (run == null || run.Over) throw new InvalidOperationException("No run going to arrive in.");
            // Ids are limited to seats 1 to 4.
            if (playerId < 1 || playerId > 4) throw new ArgumentOutOfRangeException(nameof(playerId), playerId, $"player ids are 1..{4}");
            if (World.FindPlayer(playerId) != null) throw new InvalidOperationException($"Player {playerId} is already present.");

            // A seat already on the run means a returning player; the class argument is then
            // ignored and the saved class is used.
            var seat = run.For(playerId);
            var returning = seat != null;
            if (!returning)
            {
                // A newcomer catches up with the first seat's level and xp and the run's gold.
                var senior = run.Players[0];
                seat = new RunPlayer { PlayerId = playerId, Class = cls, Ultimate = ClassCatalog.Get(cls).Ultimate,
                                       UltimateRewards = run.Practice == null ? UltimateRules.RankEarned(run) : 1,
                                       Level = senior.Level, Xp = senior.Xp, Gold = run.Stats.GoldEarned,
                                       PendingCards = senior.Level / 2,
                                       Points = (senior.Level - 1) / 2 };
                // More picks than the kit has cards left would be a backlog that only waits:
                // the excess becomes points instead.
                var owed = seat.PendingCards;
                seat.PendingCards = Math.Min(owed, Kits.KitCardsLeft(seat));
                // Each card that does not fit becomes a point, recorded at level 2 × its index.
                // Example: 3 owed with 1 card left adds points for levels 4 and 6.
                for (var early = seat.PendingCards + 1; early <= owed; early++)
                {
                    seat.Points++;
                    seat.OverflowLevels.Add(2 * early);
                }
                seat.Learned.Add(run.Tree.StartFor(cls));
                if (run.Practice != null)
                {
                    // A practice seat takes the room as it is, with nothing to choose.
                    seat.Points = 1;
                    seat.PendingCards = 0;
                    seat.OverflowLevels.Clear();
                }
                run.Players.Add(seat);
                Kits.DealHand(World, run, seat);
            }
            // A seat that stepped away is kept between rooms; arriving back takes it again.
            seat.Away = false;
            var player = World.AddPlayer(playerId, Vec2.Zero, ClassCatalog.Get(seat.Class).Basic, AbilityId.None);
            // This is the newcomer's charge; a returning seat overwrites it below with the charge
            // it held.
            player.UltimateCooldown = run.Practice == null ? Tuning.UltimateChargeNeeded : SimScalar.Zero;
            if (returning)
            {
                player.UltimateCooldown = seat.HeldCharge;
                // Held slots move back onto the player and are blanked on the seat, so they can be
                // restored only once.
                for (var i = 0; i < 4; i++) { player.Slots[i] = seat.HeldSlots[i]; seat.HeldSlots[i] = AbilityId.None; }
                seat.HeldCharge = SimScalar.Zero;
            }
            // Placement runs before aim is set, because the aim is taken from the placed position.
            PlaceArrival(player);
            // An arriving player faces arena north.
            player.AimPoint = player.Position + new Vec2(SimScalar.Zero, SimScalar.One);
            // Refresh happens before health is set, so MaxHealth already includes the squad-wide
            // layers.
            Builds.Refresh(World, seat);               // the cached layers see the whole squad, the newcomer included
            // A returning player's saved health is capped at the refreshed maximum.
            player.Health = returning ? SimMath.Min(seat.HeldHealth, player.MaxHealth) : player.MaxHealth;
            seat.HeldHealth = SimScalar.Zero;
            // Rebuilding the flow field after placement makes it include the new position.
            World.Flow.Rebuild(World.Players, World.Tick);
            World.Emit(new SimEvent(SimEventType.PlayerArrived, playerId, player.Position,
                                    returning ? 1 : 0, default, Element.None, ReactedState.None,
                                    AbilityId.None, StatusKind.None, Element.None, false, DamageGroup.Direct,
                                    0, default, false, default, AiAttack.None));
            // Only a newcomer in a cleared shop is offered relics here; a returning seat keeps its
            // earlier offer.
            if (!returning && run.Type == RoomType.Shop && run.Phase == RoomPhase.Cleared) RunSystem.OfferRelicsTo(World, seat);
            return player;
        }

        private void PlaceArrival(PlayerState player)
        {
            // The party spawn is the fixed reference point; SpreadAround seats and the ring search
            // both centre on it.
            var party = World.Run.Arena.PlayerSpawn;
            var count = World.Players.Count;
            for (var attempt = 0; attempt < count; attempt++)
            {
                // The last slot is tried first. Example: with count 3, the order is 2, 0, 1.
                var seat = (count - 1 + attempt) % count;
                if (TryArrivalSeat(player, PlayerSystem.SpreadAround(party, seat, count))) return;
            }

            // Otherwise search outward around the party spawn, ring by ring.
            for (var radius = 0; radius <= 4; radius++)
            {
                for (var gy = -radius; gy <= radius; gy++)
                for (var gx = -radius; gx <= radius; gx++)
                {
                    // Only cells on the ring's border are tried; inner cells were checked at
                    // smaller radii.
                    if (SimMath.Max(SimMath.Abs(gx), SimMath.Abs(gy)) != radius) continue;
                    var candidate = party + new Vec2(gx * Tuning.PlayerSpawnSpacing,
                                                     gy * Tuning.PlayerSpawnSpacing);
                    if (TryArrivalSeat(player, candidate)) return;
                }
            }

            // Fails after the ring of radius 4 (a 9 × 9 grid) has no seat that clears the walls
            // and the other players.
            throw new InvalidOperationException("The party spawn has no clear arrival seat.");
        }

        private bool TryArrivalSeat(PlayerState player, Vec2 candidate)
        {
            player.Position = candidate;
            // Eviction can move the player out of a seal, so the position is read back before any
            // checks.
            RunSystem.EvictFromSeals(World, player);
            candidate = player.Position;
            // The sweep runs from the party spawn, so a seat behind a wall from the spawn is
            // rejected even if it is open.
            if (Collision.SweepHitsWall(World.Room, World.Run.Arena.PlayerSpawn, candidate,
                                        Tuning.PlayerRadius, out _)) return false;
            // The spacing is relaxed by a small raw epsilon, so players spread at exactly the
            // spacing still pass.
            var minimum = Tuning.PlayerSpawnSpacing - SimScalar.FromRaw(429496L);
            foreach (var other in World.Players)
                if (other.Id != player.Id && other.Alive && Vec2.Distance(candidate, other.Position) < minimum)
                    return false;
            return true;
        }

        /// <summary>
        /// Test rig: put the run in the middle of a floor with <paramref name="spec"/> as the
        /// current room. Enemies present are cleared; when <paramref name="cleared"/> is set
        /// the room is stopped and its doors opened.
        /// </summary>
        public void StageRoom(int floor, int room, RoomSpec spec, bool cleared)
        {
            var run = World.Run;
            if (run == null) throw new InvalidOperationException("No run to stage a room in.");
            if (floor < 1) throw new ArgumentOutOfRangeException(nameof(floor));
            if (room < 1 || room > 6) throw new ArgumentOutOfRangeException(nameof(room));

            run.Floor = floor;
            run.Room = room;
            run.Current = spec;
            // Each removed enemy emits a death event, so listeners see it leave before the list is
            // cleared.
            foreach (var enemy in World.Enemies)
                World.Emit(new SimEvent(SimEventType.EnemyDied, enemy.Id, enemy.Position, 0,
                                       default, Element.None, ReactedState.None, AbilityId.None,
                                       StatusKind.None, Element.None, false, DamageGroup.Direct, 0, default, false,
                                       default, AiAttack.None));
            World.Enemies.Clear();
            // The room is entered before it is stopped, so the cleared state is applied on top of
            // a normally entered room.
            RunSystem.EnterRoom(World, alreadyBuilt: false);
            if (!cleared) return;

            World.StopRoom();
            RunSystem.OpenDoors(World);
        }

        /// <summary>
        /// Test rig: give a player <paramref name="item"/> at <paramref name="tier"/> through
        /// the same relic rules the run uses.
        /// </summary>
        public void StageItem(int playerId, RelicId item, int tier)
        {
            var run = World.Run;
            if (run == null) throw new InvalidOperationException("No run to stage an item in.");
            // Tiers run from 0 to 3.
            if (tier is < 0 or > 3) throw new ArgumentOutOfRangeException(nameof(tier));
            if (!RelicCatalog.TryGet(item, out var relic)) throw new ArgumentOutOfRangeException(nameof(item));
            var seat = run.For(playerId) ?? throw new ArgumentOutOfRangeException(nameof(playerId));

            RelicRules.Set(World, seat, item, tier, fillWard: true);
        }

        /// <summary>
        /// Test rig: stand a player's kit up the way its own buttons would, in order — each
        /// kit change is the same one a player makes.
        /// </summary>
        public void StageKit(int playerId, KitSpec kit)
        {
            var run = World.Run;
            if (run == null) throw new InvalidOperationException("No run to stage a kit in.");
            if (kit == null) throw new ArgumentNullException(nameof(kit));

            var seat = run.For(playerId) ?? throw new ArgumentOutOfRangeException(nameof(playerId));
            var player = World.FindPlayer(playerId) ?? throw new ArgumentOutOfRangeException(nameof(playerId));
            // Out with the dealt kit, so the staged kit below is the whole of what this player owns.
            for (var i = seat.Spellbook.Count - 1; i >= 0; i--) Kits.Set(World, seat, player, seat.Spellbook[i], FacetId.None);
            for (var i = 0; i < 2; i++) if (seat.Facets[i] != FacetId.None) Kits.Set(World, seat, player, AbilityId.Bolt, seat.Facets[i]);

            foreach (var action in kit.Actions())
                if (action.Kind == ActionKind.SetKit) Kits.Set(World, seat, player, action.Ability, (FacetId)(action.Value >> 2), action.Value & 3);

            // The kit's ultimate, or the class's own when the kit names none.
            var staged = kit.Ultimate != AbilityId.None ? kit.Ultimate : ClassCatalog.Get(seat.Class).Ultimate;
            // Restaging is skipped only when the kit names no ultimate and the seat already holds
            // the class ultimate with no facet.
            if (kit.Ultimate != AbilityId.None || seat.Ultimate != staged || seat.UltimateFacet != 0)
                UltimateRules.Stage(World, seat, staged, kit.UltimateFacet, kit.Ultimate != AbilityId.None ? 2 : seat.UltimateRewards);
        }

        /// <summary>
        /// Test rig: learn a specific set of nodes, in order — each step must be a
        /// legal pick when it is made, start included, so the same rules the tree draws
        /// play by are checked here too. The run must be on the tree the nodes belong to.
        /// </summary>
        public void StageTree(int playerId, IReadOnlyList<int> nodes)
        {
            var run = World.Run;
            if (run == null) throw new InvalidOperationException("No run to stage a tree in.");
            if (nodes == null) throw new ArgumentNullException(nameof(nodes));

            var seat = run.For(playerId) ?? throw new ArgumentOutOfRangeException(nameof(playerId));
            var tree = run.Tree;
            // The start is in the build from the beginning, so listing it again is rejected as a
            // duplicate.
            var build = new List<int> { tree.StartFor(seat.Class) };
            foreach (var id in nodes)
            {
                if (tree.Get(id) == null) throw new ArgumentException($"Node {id} is not in the tree.", nameof(nodes));
                if (build.Contains(id)) throw new ArgumentException($"Node {id} is listed twice or is the start.", nameof(nodes));
                // Reachability is checked against the nodes learned before this one, so the order
                // of the list matters.
                if (!tree.Reachable(id, build)) throw new ArgumentException($"Node {id} is not reachable from the nodes learned before it.", nameof(nodes));
                build.Add(id);
            }
            // The learned set is replaced only after every node passes, so a failing list leaves
            // the seat unchanged.
            seat.Learned.Clear();
            seat.Learned.AddRange(build);
            Builds.Refresh(World, seat);
        }

        /// <summary>Test only: stop the room's waves.</summary>
        public void StopWaves() { World.StopRoom(); }
    }
}
