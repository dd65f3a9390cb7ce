/*
 * Each test builds a Simulation, feeds it one PlayerCommand per stepping player per Step, and
 * checks the SimEvents that Step returns together with the run and world state it changes. Tests
 * often set state directly (positions, gold, a staged room) and then step to see the outcome. The
 * three helpers turn a player id and actions into an idle command, read a refusal reason out of a
 * step's events, and find the middle of a door zone. Loops that wait for an outcome are capped by
 * a step count, so a broken rule fails an assertion instead of hanging.
 */
using System.Collections.Generic;
using System.Linq;
using Conflux.Sim;
using Xunit;

namespace Conflux.Tests.Sim
{
    /// <summary>The Sim's jobs, driven through Simulation as the game's SimRunner drives it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Zero move and aim vectors and no buttons held; calling it with no actions gives an empty
        /// action list, which is how the tests send an idle step.
        /// </summary>
        private static PlayerCommand Act(int id, params PlayerAction[] actions) =>
            new PlayerCommand(id, Vec2.Zero, Vec2.Zero, Buttons.None, actions);

        /// <summary>
        /// The cast to a nullable reason makes FirstOrDefault return null when nothing was refused,
        /// rather than the reason whose value is zero.
        /// </summary>
        private static RefuseReason? Refusal(IEnumerable<SimEvent> events) =>
            events.Where(e => e.Type == SimEventType.ActionRefused).Select(e => (RefuseReason?)e.Other).FirstOrDefault();

        /// <summary>
        /// Midpoint of the box: Min plus Max, scaled by SimScalar.Half.
        /// </summary>
        private static Vec2 Centre(Box box) => (box.Min + box.Max) * SimScalar.Half;

        [Fact]
        public void OnePlayersCommandsLandHitsKillAndClearTheRoom()
        {
            var sim = new Simulation(RoomShape.Empty, 1);
            var run = sim.StartRun(5, ClassId.Pyromancer);
            int id = run.Players[0].PlayerId;
            var seen = new HashSet<SimEventType>();
            // At most 3000 steps. Each step aims at the nearest living enemy and holds Primary,
            // and holds nothing once none is alive.
            for (int t = 0; t < 3000 && run.Phase != RoomPhase.Cleared; t++)
            {
                var me = sim.World.FindPlayer(id);
                var target = sim.World.Enemies.Where(e => e.Alive)
                    .OrderBy(e => (e.Position - me.Position).LengthSquared).FirstOrDefault();
                // With no target the aim falls back to the player's own position.
                var command = new PlayerCommand(id, Vec2.Zero, target?.Position ?? me.Position,
                    target != null ? Buttons.Primary : Buttons.None);
                foreach (var e in sim.Step(new[] { command })) seen.Add(e.Type);
            }
            Assert.Equal(RoomPhase.Cleared, run.Phase);
            // Superset lets other event types appear too; only these five must have been seen at
            // least once.
            Assert.Superset(new HashSet<SimEventType> { SimEventType.EnemyHit, SimEventType.EnemyDied,
                SimEventType.RoomCleared, SimEventType.DoorsOpened, SimEventType.XpGained }, seen);
            Assert.Empty(sim.World.Enemies.Where(e => e.Alive));
        }

        [Fact]
        public void RoomsAndDoorOffersFollowTheRunSeed()
        {
            const int seed = 77;
            // Two floors of six rooms give twelve layouts. Each is built twice from the same seed,
            // and the archetype, spawn and offers must match.
            for (int floor = 1; floor <= 2; floor++)
                for (int room = 1; room <= 6; room++)
                {
                    var layout = RoomGen.Build(seed, floor, room, new RoomSpec(RoomReward.None));
                    Assert.Null(RoomGen.Problem(layout));
                    // Exactly one offer per door.
                    Assert.Equal(layout.Doors.Count, layout.Offers.Count);
                    var again = RoomGen.Build(seed, floor, room, new RoomSpec(RoomReward.None));
                    Assert.Equal((layout.Archetype, layout.PlayerSpawn), (again.Archetype, again.PlayerSpawn));
                    Assert.Equal(layout.Offers, again.Offers);
                }
            // Floor 1 offers one plain room; later floors three different ones; room 5 the closing
            // cell (a boss where the floor has one); room 6 the next floor.
            Assert.Equal(new[] { new RoomSpec(RoomReward.None) }, DoorOffers.Roll(seed, 1, 2));
            // On floor 2, room 2 has three distinct offers, and each offer's Count is above zero.
            var three = DoorOffers.Roll(seed, 2, 2);
            Assert.Equal(3, three.Distinct().Count());
            Assert.All(three, o => Assert.True(o.Count > 0));
            // Room 5 has a single offer: a Boss reward when BossFor gives this floor a boss,
            // otherwise Finale.
            Assert.Equal(RoomGen.BossFor(seed, 2).HasValue ? RoomReward.Boss : RoomReward.Finale,
                Assert.Single(DoorOffers.Roll(seed, 2, 5)).Reward);
            Assert.Single(DoorOffers.Roll(seed, 2, 6));
        }

        [Fact]
        public void StandingTogetherOnADoorChoosesTheNextRoom()
        {
            var sim = new Simulation(RoomShape.Empty, 3);
            var run = sim.StartRun(9, ClassId.Pyromancer, ClassId.Cryomancer, ClassId.Stormcaller);
            // The third seat is a bot. StageRoom puts the run in an already cleared room 2 of
            // floor 2, which must then offer three doors.
            run.SetBotActor(run.Players[2].PlayerId);
            sim.StageRoom(2, 2, new RoomSpec(RoomReward.None), cleared: true);
            Assert.Equal(3, run.Offer.Count);
            var humans = run.Players.Take(2).ToArray();
            var players = humans.Select(m => sim.World.FindPlayer(m.PlayerId)).ToArray();
            // Commands go only to the two humans; the bot gets none.
            var idle = humans.Select(m => Act(m.PlayerId)).ToArray();
            // Doors stay shut while a human still owes a pick.
            sim.Step(idle);
            Assert.True(run.DoorsLocked);
            // At most eight rounds. Each human answers its next pick: the first card of its
            // current hand, or a point in the first reachable node it has not learned and that is
            // open to its class. Any other pick kind sends null actions. The loop stops as soon as
            // the doors unlock.
            for (int round = 0; round < 8 && run.DoorsLocked; round++)
                sim.Step(humans.Select(m => Act(m.PlayerId, Kits.NextPick(m, run.Tree) switch
                {
                    PickKind.Card => new[] { PlayerAction.PickCard(m.HandLevel, 0, m.HandRerolled) },
                    PickKind.Point => new[] { PlayerAction.Learn(run.Tree.Nodes.First(n => !m.Learned.Contains(n.Id)
                        && run.Tree.Reachable(n.Id, m.Learned) && (n.ClassOnly ?? m.Class) == m.Class).Id) },
                    _ => null,
                })).ToArray());
            Assert.False(run.DoorsLocked);

            var events = new List<SimEvent>();
            // Two humans on different doors agree on nothing; the bot is not asked.
            players[0].Position = Centre(run.DoorZones[0]);
            players[1].Position = Centre(run.DoorZones[1]);
            for (int t = 0; t < 240; t++) events.AddRange(sim.Step(idle));
            Assert.Equal(2, events.Count(e => e.Type == SimEventType.VoteChanged));
            Assert.Equal((2, -1), (run.Room, run.VotedDoor));

            var chosen = run.Offer[0];
            // Once the second human joins door 0, the vote agrees. The loop stops when the room
            // leaves 2, and offer 0 becomes the current room 3 in the Fighting phase.
            players[1].Position = Centre(run.DoorZones[0]);
            for (int t = 0; t < 240 && run.Room == 2; t++) events.AddRange(sim.Step(idle));
            Assert.Contains(events, e => e.Type == SimEventType.RoomChosen && e.Subject == 0);
            Assert.Equal((3, RoomPhase.Fighting), (run.Room, run.Phase));
            Assert.Equal(chosen, run.Current);
        }

        [Fact]
        public void ABotPartyCommandsItsSeatsAndBeatsTheLibraryBoss()
        {
            // The first seed from 1 to 100 whose floor 1 boss is LibraryBoss. If none exists,
            // First throws and the test fails.
            int seed = Enumerable.Range(1, 100).First(s => RoomGen.BossFor(s, 1) == EnemyKind.LibraryBoss);
            var sim = new Simulation(RoomShape.Empty, seed);
            var bots = new BotParty();
            var classes = new ClassId[4];
            // Seats run from 1 to 4 and fill classes at index seat - 1, so each seat's loadout
            // class is also the class it starts the run with.
            for (int seat = 1; seat <= 4; seat++)
            {
                var loadout = BotLoadout.Resolve(seed, seat);
                classes[seat - 1] = loadout.Class;
                bots.Add(seat, loadout);
            }
            var run = sim.StartRun(seed, classes);
            // All four players are bot actors, in room 6 of floor 1 staged with a Boss reward and
            // not yet cleared.
            foreach (var member in run.Players) run.SetBotActor(member.PlayerId);
            sim.StageRoom(1, 6, new RoomSpec(RoomReward.Boss), cleared: false);
            var attacks = new HashSet<AiAttack>();
            // At most 20000 steps, ending early once the room is cleared or the run is over.
            for (int t = 0; t < 20000 && run.Phase != RoomPhase.Cleared && !run.Over; t++)
            {
                var commands = bots.Commands(sim.World, null);
                // The bots send exactly one command per player, in the world's player order.
                Assert.Equal(sim.World.Players.Select(p => p.Id), commands.Select(c => c.PlayerId));
                // Records every attack state the boss enters while it is alive.
                if (sim.World.Boss is { } boss) attacks.Add(boss.Ai.State.Attack);
                sim.Step(commands);
            }
            Assert.Equal(RoomPhase.Cleared, run.Phase);
            Assert.Null(sim.World.Boss);
            // The reposition sweep and the ultimate both ran through the boss's state machine.
            Assert.Contains(AiAttack.DoubleBack, attacks);
            Assert.Contains(AiAttack.StormCircuit, attacks);
        }

        [Fact]
        public void TheTreeLearnsAlongItsLinksAndPracticeUnlearnsWithoutCuttingIt()
        {
            var sim = new Simulation(RoomShape.Empty, 1);
            var run = sim.StartPractice(ClassId.Cryomancer);
            var member = run.Players[0];
            // A node is open when it is not yet learned, has no exclusive partners, suits the
            // member's class and is reachable from the given set.
            int id = member.PlayerId, start = run.Tree.StartFor(member.Class);
            bool Open(SkillNode n, ICollection<int> learned) => !learned.Contains(n.Id) && n.ExclusiveWith.Count == 0
                && (n.ClassOnly ?? member.Class) == member.Class && run.Tree.Reachable(n.Id, learned);
            var near = run.Tree.Nodes.First(n => Open(n, member.Learned));
            // far is open once near is learned but not before, so it sits one link beyond near.
            var far = run.Tree.Nodes.First(n => Open(n, new[] { start, near.Id }) && !Open(n, member.Learned));

            // Learning far first is refused as NotReachable. Then near and far are learned in that
            // order, and Learned keeps that order after start.
            Assert.Equal(RefuseReason.NotReachable, Refusal(sim.Step(new[] { Act(id, PlayerAction.Learn(far.Id)) })));
            Assert.Contains(sim.Step(new[] { Act(id, PlayerAction.Learn(near.Id)) }), e => e.Type == SimEventType.NodeLearned);
            Assert.Contains(sim.Step(new[] { Act(id, PlayerAction.Learn(far.Id)) }), e => e.Type == SimEventType.NodeLearned);
            Assert.Equal(new[] { start, near.Id, far.Id }, member.Learned);

            // The start node can never be unlearned, and near cannot go while far hangs from it.
            // Unlearning far first and then near leaves only start.
            Assert.Equal(RefuseReason.StartNode, Refusal(sim.Step(new[] { Act(id, PlayerAction.Unlearn(start)) })));
            Assert.Equal(RefuseReason.WouldDisconnect, Refusal(sim.Step(new[] { Act(id, PlayerAction.Unlearn(near.Id)) })));
            sim.Step(new[] { Act(id, PlayerAction.Unlearn(far.Id)) });
            sim.Step(new[] { Act(id, PlayerAction.Unlearn(near.Id)) });
            Assert.Equal(new[] { start }, member.Learned);
        }

        [Fact]
        public void TheShopSellsARelicForGoldAndBuysItBack()
        {
            var sim = new Simulation(RoomShape.Empty, 1);
            var run = sim.StartRun(5, ClassId.Stormcaller);
            var member = run.Players[0];
            int id = member.PlayerId;
            sim.StageRoom(1, 3, new RoomSpec(RoomReward.Shop), cleared: true);
            Assert.NotEmpty(member.RelicOffers);
            // 399 gold is refused. With 450 the buy leaves 50, so offer 0 costs 400 (450 - 400 =
            // 50), and its slot holds the relic at tier 1.
            member.Gold = 399;
            Assert.Equal(RefuseReason.NotEnoughGold, Refusal(sim.Step(new[] { Act(id, PlayerAction.BuyRelic(0)) })));

            member.Gold = 450;
            var relic = member.RelicOffers[0];
            var slot = RelicCatalog.Get(relic).Slot;
            Assert.Contains(sim.Step(new[] { Act(id, PlayerAction.BuyRelic(0)) }), e => e.Type == SimEventType.RelicBought);
            Assert.Equal((50, relic, 1), (member.Gold, member.Equipped[(int)slot], member.Tiers[(int)slot]));

            // Exactly one ItemSold event. Its Other is the gold returned, added to the 50 left
            // after the buy, and the slot is emptied back to RelicId.None.
            var sold = Assert.Single(sim.Step(new[] { Act(id, PlayerAction.SellItem(slot)) }), e => e.Type == SimEventType.ItemSold);
            Assert.True(sold.Other > 0);
            Assert.Equal((50 + sold.Other, RelicId.None), (member.Gold, member.Equipped[(int)slot]));
        }

        [Fact]
        public void ABotInTheShopKeepsItsGoldReserve()
        {
            var sim = new Simulation(RoomShape.Empty, 1);
            var bots = new BotParty();
            // The run uses the same seed (5) and the class that loadout resolves for seat 1.
            var loadout = BotLoadout.Resolve(5, 1);
            bots.Add(1, loadout);
            var run = sim.StartRun(5, loadout.Class);
            var member = run.Players[0];
            run.SetBotActor(member.PlayerId);
            sim.StageRoom(1, 3, new RoomSpec(RoomReward.Shop), cleared: true);
            // 450 gold, which in the previous test's shop was enough to buy offer 0. Over 900
            // steps the bot must visit the shop yet buy no relic.
            member.Gold = 450;
            var events = new List<SimEvent>();
            for (int t = 0; t < 900; t++) events.AddRange(sim.Step(bots.Commands(sim.World, null)));
            Assert.True(member.ShopVisited);
            Assert.DoesNotContain(events, e => e.Type == SimEventType.RelicBought);
        }

        [Fact]
        public void PracticeSpawnsEnemiesAfterTheirWarningAndClearsThem()
        {
            var sim = new Simulation(RoomShape.Empty, 1);
            var run = sim.StartPractice(ClassId.Pyromancer);
            int id = run.Players[0].PlayerId;
            // The enemies present at the start of practice are the baseline; the later checks
            // treat them as dummies.
            int dummies = sim.World.Enemies.Count;
            Assert.Equal(RefuseReason.BadAction,
                Refusal(sim.Step(new[] { Act(id, PlayerAction.SpawnEnemies(EnemyKind.Runner, EnemyModifier.None, 2)) })));

            // Asking for three Bruisers gives three SpawnWarning events, and no enemy is added in
            // that step.
            var warned = sim.Step(new[] { Act(id, PlayerAction.SpawnEnemies(EnemyKind.Bruiser, EnemyModifier.None, 3)) });
            Assert.Equal(3, warned.Count(e => e.Type == SimEventType.SpawnWarning));
            Assert.Equal(dummies, sim.World.Enemies.Count);
            var spawned = new List<SimEvent>();
            // Stepping through SpawnWarningSeconds' worth of ticks brings all three in as living
            // Bruisers.
            for (int t = 0; t < Tuning.Ticks(Tuning.SpawnWarningSeconds); t++)
                spawned.AddRange(sim.Step(new[] { Act(id) }).Where(e => e.Type == SimEventType.EnemySpawned));
            Assert.Equal(3, sim.World.Enemies.Count(e => e.Kind == EnemyKind.Bruiser && e.Alive));
            // A practice enemy has no element, and its spawn says so.
            Assert.Equal(3, spawned.Count(e => e.Element == Element.None && e.OtherElement == Element.None));

            // ClearEnemies leaves only Dummy-kind enemies standing.
            sim.Step(new[] { Act(id, PlayerAction.ClearEnemies()) });
            Assert.All(sim.World.Enemies, e => Assert.Equal(EnemyKind.Dummy, e.Kind));

            // A fresh simulation in an ordinary run refuses the same spawn action as NotPractice.
            var other = new Simulation(RoomShape.Empty, 1);
            var plain = other.StartRun(5, ClassId.Pyromancer);
            Assert.Equal(RefuseReason.NotPractice, Refusal(other.Step(new[] {
                Act(plain.Players[0].PlayerId, PlayerAction.SpawnEnemies(EnemyKind.Runner, EnemyModifier.None, 1)) })));
        }

        [Fact]
        public void AnAttackPingSnapsToTheNearestEnemyAndARetreatToTheCaller()
        {
            var sim = new Simulation(RoomShape.Empty, 1);
            var run = sim.StartPractice(ClassId.Pyromancer);
            var player = sim.World.FindPlayer(run.Players[0].PlayerId);
            var dummy = sim.World.Enemies[0];
            // One unit to the right of the dummy, so the attack ping lands close to it but not on
            // it.
            var near = dummy.Position + new Vec2(SimScalar.One, SimScalar.Zero);

            // Both pings travel in one command. Their events come back in action order: the attack
            // ping takes the dummy's id as Owner and the dummy's position, while the retreat ping
            // has Owner 0 and the caller's position.
            var events = sim.Step(new[] { Act(player.Id, PlayerAction.Ping(Callout.Attack, near), PlayerAction.Ping(Callout.Retreat, near)) })
                .Where(e => e.Type == SimEventType.Pinged).ToArray();
            Assert.Equal(2, events.Length);
            Assert.Equal((player.Id, (int)Callout.Attack, dummy.Id, dummy.Position),
                (events[0].Subject, events[0].Other, events[0].Owner, events[0].Position));
            Assert.Equal(((int)Callout.Retreat, 0, player.Position), (events[1].Other, events[1].Owner, events[1].Position));
            // A ping built from -1 must be refused; the reason is not checked.
            Assert.NotNull(Refusal(sim.Step(new[] { Act(player.Id, PlayerAction.Ping(-1)) })));
        }
    }
}
