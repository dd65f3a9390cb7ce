using System;
using System.Collections.Generic;
using Conflux.Net.Transport;
using Conflux.Sim;

namespace Conflux.Game
{
    /// <summary>The arena the cooperative stress pilot rehearses in.
    ///
    /// Requested ONLY by an explicit argument or the toggle; the hub never runs it.</summary>
    public static class StressMode
    {
        public const string Argument = "-conflux-stress";
        public const string WorstArgument = "-conflux-stress-worst";
        public const string BossArgument = "-conflux-stress-boss";
        public const string KitArgument = "-conflux-stress-kit";
        public const string BotsArgument = "-conflux-stress-bots";

        /// <summary>Whether a heavier variant was asked for: the worst case, a boss, or the kits.</summary>
        public static bool WorstRequested(IReadOnlyList<string> args)
        {
            // BotsRequested currently always returns false, so only the three explicit arguments
            // make this true.
            if (BotsRequested(args)) return true;
            for (int i = 0; i < args.Count; i++)
                if (args[i] == WorstArgument || args[i] == BossArgument || args[i] == KitArgument) return true;
            return false;
        }

        /// <summary>The boss named by the letter after the boss argument (W, F, L or H); none
        /// without the argument. Any other letter is an error.</summary>
        public static EnemyKind? BossRequested(IReadOnlyList<string> args)
        {
            for (int i = 0; i < args.Count; i++)
            {
                if (args[i] != BossArgument) continue;
                // A boss argument with nothing after it gives an empty code, which reaches the
                // default case and throws.
                string code = i + 1 < args.Count ? args[i + 1].ToUpperInvariant() : "";
                // Only the first boss argument is read, because every case either returns or
                // throws.
                switch (code)
                {
                    case "W": return EnemyKind.Warden;
                    case "F": return EnemyKind.ForgeBoss;
                    case "L": return EnemyKind.CatacombBoss;
                    case "H": return EnemyKind.LibraryBoss;
                    default: throw new ArgumentException("-conflux-stress-boss needs W, F, L or H.");
                }
            }
            return null;
        }

        /// <summary>The bot variant is switched off.</summary>
        public static bool BotsRequested(IReadOnlyList<string> args) => false;

        public static bool KitRequested(IReadOnlyList<string> args)
        {
            if (BotsRequested(args)) return true;
            for (int i = 0; i < args.Count; i++) if (args[i] == KitArgument) return true;
            return false;
        }

        public static bool Requested(IReadOnlyList<string> args, bool toggle)
        {
            // The toggle wins over the arguments.
            if (toggle) return true;
            for (int i = 0; i < args.Count; i++) if (args[i] == Argument) return true;
            return false;
        }

        /// <summary>
        /// The hub is always excluded, even with the argument, and Stress scene mode counts as the
        /// toggle.
        /// </summary>
        public static bool Requested(IReadOnlyList<string> args, SceneMode mode) =>
            mode != SceneMode.Hub && Requested(args, mode == SceneMode.Stress);
    }

    /// <summary>The pilot's fire storm, kept in one file so the numbers that make it WORST are
    /// visible together: how many enemies share the arena, how the casters stand and aim, and how
    /// the roster composes.
    ///
    /// Everything comes from the world's tick, because the pilot replays the same inputs from
    /// tick 0 and must reproduce the same run. No wall clock, no RNG of its own.</summary>
    public static class StressPilot
    {
        /// <summary>How many enemies the roster fields.</summary>
        public const int EnemyCount = 40;

        /// <summary>Seats on the ring of casters around the spawn.</summary>
        public const int CasterCount = 16;

        /// <summary>The loadout for a player, cycling through the caster loadouts.</summary>
        public static AbilityId[] LoadoutFor(int index) => CasterLoadouts[index % CasterLoadouts.Length];

        /// <summary>A copy of the kit pilot's classes, one per player.</summary>
        public static ClassId[] KitClasses() => (ClassId[])KitClassIds.Clone();

        /// <summary>Stages each run player's kit, one charged ultimate, and the first item of each
        /// of its theme's start sets.</summary>
        public static void GrantKits(Simulation sim)
        {
            RunState run = sim.World.Run;
            for (int p = 0; p < run.Players.Count; p++)
            {
                RunPlayer player = run.Players[p];
                // A parse failure is a bug in this file: a silent skip would let the pilot measure
                // a world it does not claim to be.
                if (!KitString.TryParse(KitStrings[p], out KitSpec kit))
                    throw new InvalidOperationException($"Kit {KitStrings[p]} does not parse.");
                sim.StageKit(player.PlayerId, kit);
                // The ultimate is staged for this player's class as read from the run, not from
                // KitClassIds.
                UltimateRules.Stage(sim.World, player, ClassCatalog.Get(player.Class).Ultimate, 1, 2);
                // Only the first item of each start set is staged, and empty sets are skipped.
                foreach (RelicId[] items in BotDraftPolicy.Items(KitThemes[p]))
                    if (items.Length != 0) sim.StageItem(player.PlayerId, items[0], 3);
            }
        }

        /// <summary>Every KitUltimateTicks ticks, zeroes each player's ultimate cooldown before the
        /// tick steps, so the held ultimate casts.</summary>
        public static void KitBeforeStep(SimWorld world)
        {
            // Runs on tick 0 and then every 600 ticks. The cooldown is zeroed before the step, so
            // the held Ultimate button in KitCommand fires on that same tick.
            if (world.Tick % KitUltimateTicks != 0) return;
            // Sim state set before the tick steps: the rule sees cooldown 0 and casts.
            foreach (PlayerState player in world.Players) player.UltimateCooldown = SimScalar.Zero;
        }

        /// <summary>The kit pilot's command: the standing command with the ultimate held, a
        /// two-tick dash press every KitDashTicks (staggered per player), and a slowly turning
        /// walk, a quarter turn apart per player.</summary>
        public static PlayerCommand KitCommand(PlayerState player, int index, int tick)
        {
            PlayerCommand standing = Command(player, index, tick);
            Buttons held = standing.Held | Buttons.Ultimate;
            // The dash is held for two ticks out of every 90, and each player is offset by 22
            // ticks. For example, player 1 presses on ticks 68 and 69, then 158 and 159.
            if ((tick + index * 22) % KitDashTicks < 2) held |= Buttons.Dash;
            // At 0.02 radians per tick a full walking circle takes about 314 ticks, and players
            // start a quarter turn (π/2) apart.
            double step = tick * KitTurnPerTick + index * System.Math.PI / 2.0;
            Vec2 fixedMotion = new(SimScalar.FromSingle((float)System.Math.Cos(step)), SimScalar.FromSingle((float)System.Math.Sin(step)));
            // The motion here replaces the zero motion of the standing command, while its aim
            // point and buttons are kept.
            return new PlayerCommand(player.Id, fixedMotion, standing.AimPoint, held, null, default);
        }

        public static void KitCommands(SimWorld world, List<PlayerCommand> into)
        {
            into.Clear();
            for (int i = 0; i < world.Players.Count; i++) into.Add(KitCommand(world.Players[i], i, world.Tick));
        }

        /// <summary>Attack and the skills held, and still: the aim point circles the player,
        /// turning every tick, each player a fixed step further round.</summary>
        public static PlayerCommand Command(PlayerState player, int index, int tick)
        {
            // The seats are spaced 2π/17 apart (CasterCount + 1), so no two players among the
            // first 17 share an aim angle; at 0.05 radians per tick one full turn takes about 126
            // ticks.
            double angle = tick * AimTurnPerTick + index * (System.Math.PI * 2.0 / (CasterCount + 1));
            Vec2 aim = player.Position
                + new Vec2(SimScalar.FromSingle((float)System.Math.Cos(angle)),
                           SimScalar.FromSingle((float)System.Math.Sin(angle))) * SimScalar.FromSingle(AimRadius);
            return new PlayerCommand(player.Id, Vec2.Zero, aim, Buttons.Primary | Buttons.Secondary | Buttons.SlotQ | Buttons.SlotE, null, default);
        }

        public static void Commands(SimWorld world, List<PlayerCommand> into)
        {
            into.Clear();
            for (int i = 0; i < world.Players.Count; i++) into.Add(Command(world.Players[i], i, world.Tick));
        }

        /// <summary>Where extra players stand: CasterCount seats on a 3-unit ring around the spawn.</summary>
        public static Vec2 CasterPosition(Vec2 spawn, int index)
        {
            // Index 16 wraps around and lands on seat 0's spot, since angles repeat every
            // CasterCount seats.
            double angle = index * (System.Math.PI * 2.0 / CasterCount);
            return spawn + new Vec2(SimScalar.FromSingle((float)System.Math.Cos(angle)),
                SimScalar.FromSingle((float)System.Math.Sin(angle)))
                * SimScalar.FromSingle(3f);
        }

        /// <summary>Where enemies start: without spawn points, on an 8-unit circle around the
        /// player spawn; otherwise on small rings around the spawn points in turn.</summary>
        public static Vec2 EnemyPosition(IReadOnlyList<Vec2> spawns, Vec2 playerSpawn, int index)
        {
            // Every value here is derived from the index alone, so the same index always gives the
            // same place, which replays need.
            double angle = index * 2.39996; // golden angle: successive spawns land evenly around
            if (spawns.Count == 0) return playerSpawn + new Vec2(SimScalar.FromSingle((float)System.Math.Cos(angle)), SimScalar.FromSingle((float)System.Math.Sin(angle))) * SimScalar.FromSingle(8f);
            // The ring radius cycles through 0.4, 0.7 and 1.0 by index, so enemies sharing a spawn
            // point are spread apart.
            float ring = 0.4f + 0.3f * (index % 3);
            return spawns[index % spawns.Count] + new Vec2(SimScalar.FromSingle((float)System.Math.Cos(angle)), SimScalar.FromSingle((float)System.Math.Sin(angle))) * SimScalar.FromSingle(ring);
        }

        /// <summary>The roster: four modified enemies, then plain ones, EnemyCount in all.</summary>
        private static (EnemyKind, EnemyModifier)[] BuildRoster()
        {
            var roster = new List<(EnemyKind, EnemyModifier)>
            {
                (EnemyKind.Bruiser, EnemyModifier.Enraged),
                (EnemyKind.Spitter, EnemyModifier.Enraged),
                (EnemyKind.Bruiser, EnemyModifier.Swift),
                (EnemyKind.Spitter, EnemyModifier.Warded),
            };

            void Add(EnemyKind kind, int count)
            {
                for (int i = 0; i < count; i++) roster.Add((kind, EnemyModifier.None));
            }

            // 4 modified enemies plus 10+7+4+4+6+5 plain ones gives 40, which must stay equal to
            // EnemyCount.
            Add(EnemyKind.Runner, 10);
            Add(EnemyKind.Charger, 7);
            Add(EnemyKind.Spitter, 4);
            Add(EnemyKind.Bruiser, 4);
            Add(EnemyKind.SmallRunner, 6);
            Add(EnemyKind.Bombardier, 5);
            return roster.ToArray();
        }

        public static readonly AbilityId[][] CasterLoadouts =
        {
            new[] { AbilityId.Bolt, AbilityId.CinderOrbit, AbilityId.FrostNova, AbilityId.Thunderclap },
            new[] { AbilityId.Bolt, AbilityId.LightningOrb, AbilityId.FlameWall, AbilityId.IceEffigy },
            new[] { AbilityId.Bolt, AbilityId.FrostNova, AbilityId.CinderOrbit, AbilityId.LightningOrb },
            new[] { AbilityId.Bolt, AbilityId.Thunderclap, AbilityId.Meteor, AbilityId.FlameWall },
            new[] { AbilityId.Bolt, AbilityId.CinderOrbit, AbilityId.GlacialField, AbilityId.FrostNova },
            new[] { AbilityId.Bolt, AbilityId.LightningOrb, AbilityId.ArcBeam, AbilityId.Thunderclap },
        };

        /// <summary>
        /// KitStrings and KitThemes are indexed by the same player number as this list, and all
        /// three have four entries.
        /// </summary>
        public static readonly ClassId[] KitClassIds =
        {
            ClassId.Pyromancer, ClassId.Cryomancer, ClassId.Stormcaller, ClassId.Pyromancer
        };

        public static readonly BotTheme[] KitThemes =
        {
            BotTheme.AreaClear, BotTheme.Support, BotTheme.SingleTarget, BotTheme.AreaClear
        };

        /// <summary>
        /// GrantKits indexes this list by player number, so a run with more than four players
        /// throws an out-of-range error.
        /// </summary>
        private static readonly string[] KitStrings =
        {
            "Bolt:Fork2;CinderOrbit:Corona2;FlameWall:Backdraft2;Meteor:ImpactCrater2",
            "Bolt:Pierce2;IceEffigy:ShatteringEffigy2;FrostNova:DeepFreeze2;GlacialField:DeepeningCold2",
            "Bolt:Explosive2;LightningOrb:Detonation2;Thunderclap:Aftershock2;ArcBeam:Thunderlance2",
            "Bolt:Fork2;Meteor:Afterfall2;GlacialField:FlashFreeze2;IceEffigy:Sentinel2",
        };

        public static readonly (EnemyKind, EnemyModifier)[] Roster = BuildRoster();

        public const int SpawnsPerTick = 4;
        public const float AimRadius = 7f;
        public const float AimTurnPerTick = 0.05f; // radians per tick
        public const float CasterRing = 3f;

        /// <summary>Kit pilot timing (ticks): the ultimate is recharged every KitUltimateTicks,
        /// and dash is pressed every KitDashTicks.</summary>
        public const int KitUltimateTicks = 600;
        public const int KitDashTicks = 90;
        public const float KitTurnPerTick = 0.02f; // radians per tick
    }
}
