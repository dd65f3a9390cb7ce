namespace Conflux.Game
{
    using Conflux.Sim;
    using Conflux.Net;
    using System.Collections.Generic;

    /// <summary>
    /// "Stress the worst room you can": a party staged on floor 14 with every
    /// worst-room modifier turned up, or in a boss arena, while the largest
    /// crowds and snapshot encodings are recorded.
    /// </summary>
    public sealed class WorstRoomStress
    {
        /// <summary>The floor the worst room is staged on.</summary>
        public const int Floor = 14;
        /// <summary>How often, in ticks, the snapshot encoder is sampled.</summary>
        public const int SnapshotSampleTicks = 30;
        /// <summary>The recording's two fixed beats: warm up, then measure.</summary>
        public const float WarmUpSeconds = 70f, RecordSeconds = 20f;
        /// <summary>
        /// A staged boss room is tier 6 and the worst room tier 5.
        /// </summary>
        public const int BossTier = 4;

        /// <summary>
        /// The boss whose arena is staged instead of the worst room. Null
        /// stages the worst room's own floor.
        /// </summary>
        public EnemyKind? Boss { get; }

        /// <summary>Whether the party carries the stress kit; bots always do.</summary>
        public bool Kit { get; }

        /// <summary>Which dash recording is played; 0 plays none.</summary>
        public int DashScenario { get; }

        public Simulation Sim { get; }

        /// <summary>The recorded slot 0 player's id.</summary>
        public int LocalPlayerId { get; }

        /// <summary>The most enemies and hazards seen on any tick.</summary>
        public int PeakEnemies { get; private set; }
        public int PeakHazards { get; private set; }

        /// <summary>
        /// The largest snapshot encoding, sampled every
        /// <see cref="SnapshotSampleTicks"/> ticks.
        /// </summary>
        public int PeakSnapshotBytes { get; private set; }

        /// <summary>The companion bots, when they were requested.</summary>
        public BotParty Bots { get; }

        readonly List<PlayerCommand> _humanCommands;

        public WorstRoomStress(int seed, EnemyKind? boss = null, bool kit = false, bool bots = false)
        {
            _humanCommands = new List<PlayerCommand>(1);
            Boss = boss;
            // Bots need the kit, so asking for bots turns it on even when kit is false.
            Kit = kit || bots;
            Sim = new Simulation(RoomShape.Empty, seed);
            // The run seed is fixed at 1337 whatever seed is passed, so the run's plan, and with
            // it the boss floor, does not change with the seed; the seed only goes to the
            // simulation.
            var run = Kit ? Sim.StartRun(1337, StressPilot.KitClasses())
                          : Sim.StartRun(1337, new[] { ClassId.Pyromancer, ClassId.Cryomancer, ClassId.Stormcaller,
                                                        ClassId.Pyromancer });
            if (Kit)
                StressPilot.GrantKits(Sim);
            else
                for (int i = 0; i < run.Players.Count; i++)
                {
                    var pa = Sim.World.FindPlayer(run.Players[i].PlayerId);
                    var slots = StressPilot.LoadoutFor(i);
                    // Exactly four ability slots are copied, so LoadoutFor must give at least
                    // four.
                    for (int s = 0; s < 4; s++)
                        pa.Slots[s] = slots[s];
                    UltimateRules.Stage(Sim.World, run.Players[i],
                        ClassCatalog.Get(run.Players[i].Class).Ultimate, 1, 2);
                }
            // The bots drive every player but the recorded one, who stays human.
            if (bots)
            {
                Bots = new BotParty();
                // Starts at 1 so that slot 0, the recorded player, stays human.
                for (int i = 1; i < run.Players.Count; i++)
                {
                    // Bots read their class and theme from the kit tables by player index, so
                    // those tables must be at least as long as the party.
                    if (!BotLoadout.TryKnown(StressPilot.KitClassIds[i],
                            StressPilot.KitThemes[i], out var build))
                        throw new System.InvalidOperationException("Invalid stress bot loadout.");
                    Bots.Add(run.Players[i].PlayerId, build);
                    run.SetBotActor(run.Players[i].PlayerId);
                }
            }
            // Staged before the local id is read; a failing boss lookup throws here and no stress
            // object is made.
            Stage();
            LocalPlayerId = run.Players[0].PlayerId;
        }

        /// <summary>
        /// The recorded player's input for a dash recording: a dash every 90
        /// ticks, alternating direction, aimed five units ahead.
        /// </summary>
        public IReadOnlyList<PlayerCommand> DashCommands(SimWorld world)
        {
            _humanCommands.Clear();
            var player = world.Players[0];
            int t = world.Tick;
            // The direction flips every 90 ticks: ticks 0 to 89 go right, 90 to 179 go left.
            var direction = new Vec2((SimScalar)(t / 90 % 2 == 0 ? 1 : -1), (SimScalar)0);
            // One dash per 90-tick cycle, on tick 20 of it.
            var buttons = t % 90 == 20 ? Buttons.Dash : Buttons.None;
            // In scenario 2, while no orbit is up and this tick is not a dash, the secondary is
            // held as well.
            if (DashScenario == 2 && world.Orbits.Count == 0 && buttons == Buttons.None)
                buttons |= Buttons.Secondary;
            _humanCommands.Add(new PlayerCommand(player.Id,
                buttons == Buttons.Dash ? direction : Vec2.Zero,
                player.Position + direction * (SimScalar)5, buttons, null, default(RecastIntents)));
            return _humanCommands;
        }

        /// <summary>
        /// Every player's input when the bots are on: the recorded player
        /// plays the kit, the bots answer for the rest.
        /// </summary>
        public IReadOnlyList<PlayerCommand> BotCommands(SimWorld world)
        {
            if (Bots == null)
                throw new System.InvalidOperationException("Bot profiling was not requested.");
            _humanCommands.Clear();
            // The recorded player's command goes first; the bots fill in the rest of the party
            // around it.
            _humanCommands.Add(StressPilot.KitCommand(world.Players[0], 0, world.Tick));
            return Bots.Commands(world, _humanCommands, -1);
        }

        public void BeforeStep(SimWorld world)
        {
            int t = world.Tick;
            // Every player is made invulnerable on every tick, so a run never ends from players
            // dying.
            foreach (var p in world.Players) p.InvulnerableEndTick = int.MaxValue;
            // Dash recordings skip restaging and the peak counters, so the peaks stay zero.
            if (DashScenario > 0) return;
            // A run only allocates fresh rooms, which come up empty: stage
            // the stress room again.
            if (world.Run != null && world.Run.Phase == RoomPhase.Cleared)
                Stage();
            if (Kit) StressPilot.KitBeforeStep(world);
            PeakEnemies = System.Math.Max(PeakEnemies, world.Enemies.Count);
            PeakHazards = System.Math.Max(PeakHazards, world.Hazards.Count);
            // Encoding a snapshot costs time, so it is sampled only every 30 ticks: 0, 30, 60 and
            // so on.
            if (t % SnapshotSampleTicks == 0)
                PeakSnapshotBytes = System.Math.Max(PeakSnapshotBytes,
                    Conflux.Net.WorldSnapshot.BytesFor(world));
        }

        void Stage()
        {
            // Staging needs a run already started, since the boss floor is read from the run's
            // seed.
            if (Boss is EnemyKind boss) Sim.StageRoom(BossFloor(Sim.World.Run.RunSeed, boss),
                6, new RoomSpec(RoomReward.None), cleared: false);
            else Sim.StageRoom(Floor, 5, RoomModifiers.WorstRoom, cleared: false);
        }

        /// <summary>
        /// The floor whose theme belongs to this boss, searching the first
        /// four themes of the run's deterministic plan. Searched rather than
        /// assumed, because the themes move with the seed.
        /// </summary>
        public static int BossFloor(int runSeed, EnemyKind boss)
        {
            // Any boss not named here is looked for under the Library theme.
            RoomTheme theme = boss == EnemyKind.Warden ? RoomTheme.Sanctum
                            : boss == EnemyKind.CatacombBoss ? RoomTheme.Catacomb
                            : boss == EnemyKind.ForgeBoss ? RoomTheme.Forge
                            : RoomTheme.Library;
            // Floors 1 to 4 of the theme plan map to floors 13 to 16, so a match on plan floor 2
            // stages floor 14.
            for (int f = 1; f <= 4; f++)
                if (RoomGen.ThemeFor(runSeed, f) == theme) return f + 12;
            throw new System.InvalidOperationException(
                $"No floor has the theme of {boss}");
        }
    }
}
