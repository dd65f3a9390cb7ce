namespace Conflux.Sim
{
    /// <summary>
    /// The Ashen Practice Room — a separate session with its own dummies,
    /// queued spawns and portal vote; leaving through the portal ends the run
    /// in <see cref="RunSystem.End"/>.
    /// </summary>
    internal static class PracticeSystem
    {
        /// <summary>Exactly three dummies own the three start points for the
        /// whole session.</summary>
        internal static void Begin(SimWorld world, RunState run)
        {
            // Every member starts the session with exactly 1 point, the same value Unlearn and
            // SwapClass restore.
            foreach (RunPlayer member in run.Players) member.Points = 1;
            for (int i = 0; i < 3; i++)
            {
                // The dummies are placed at the layout's three dummy points by index.
                EnemyState dummy = world.SpawnEnemy(EnemyKind.Dummy, PracticeArena.Dummy(run.Layout, i), EnemyModifier.None);
                run.Practice.Dummies.Add(new DummyMeter(dummy.Id));
            }
        }

        internal static void Step(SimWorld world)
        {
            RunState run = world.Run;
            if (run == null || run.Over || run.Practice == null) return;
            PracticeState practice = run.Practice;

            // Spawns appear before the refills and the vote, so enemies that appear this tick
            // already count for the rest of the step.
            AppearDue(world, practice);
            RefillDummies(world, practice);
            RefillUltimates(world, run);
            Portal(world, run, practice);
        }

        /// <summary>Due warnings resolve in schedule order; a point whose
        /// player stands there at the appear tick simply appears — dogpile
        /// consequences by design.</summary>
        private static void AppearDue(SimWorld world, PracticeState practice)
        {
            int kept = 0;
            for (int i = 0; i < practice.Pending.Count; i++)
            {
                PracticeSpawn spawn = practice.Pending[i];
                // The comparison is <=, so a spawn whose tick has already passed still appears
                // instead of being lost. The enemies that remain keep their order.
                if (spawn.AppearTick <= world.Tick) world.SpawnEnemy(spawn.Kind, spawn.Point, spawn.Modifier);
                else practice.Pending[kept++] = spawn;
            }
            practice.Pending.RemoveRange(kept, practice.Pending.Count - kept);
        }

        /// <summary>A damaged dummy left unhit for the refill time restores its
        /// full pool, silently.</summary>
        private static void RefillDummies(SimWorld world, PracticeState practice)
        {
            int idle = Tuning.Ticks(Tuning.DummyRefillSeconds);
            foreach (DummyMeter meter in practice.Dummies)
            {
                EnemyState dummy = world.FindEnemy(meter.EnemyId);
                // Dummies that are missing or already at full health are skipped.
                if (dummy == null || dummy.Health >= dummy.MaxHealth) continue;
                // The refill needs the full idle time since the dummy's last hit. With an idle
                // time of 0, any damaged dummy refills every tick.
                if (world.Tick - meter.LastHitTick >= idle) dummy.Health = dummy.MaxHealth;
            }
        }

        /// <summary>The portal vote: living members standing in the
        /// portal zone vote; while the living all agree the countdown runs, and
        /// its end closes the run.</summary>
        private static void Portal(SimWorld world, RunState run, PracticeState practice)
        {
            Box[] zone = { PracticeArena.PortalZone(run.Layout) };
            for (int i = 0; i < world.Players.Count; i++)
            {
                PlayerState player = world.Players[i];
                RunPlayer member = run.For(player.Id);
                if (member == null) continue;
                // Dead players vote -1, which clears any standing vote.
                int now = player.Alive ? StandVote.ZoneOf(player.Position, zone) : -1;
                // A vote event is emitted only when the vote changes, not on every tick.
                if (now != member.Vote)
                {
                    member.Vote = now;
                    world.Emit(new SimEvent(SimEventType.VoteChanged, player.Id, player.Position, now));
                }
            }
            bool agreed = StandVote.Agreed(world.Players, zone, VoterRule.Living, null) != -1;
            practice.PortalCountdownEndTick = StandVote.Countdown(
                practice.PortalCountdownEndTick, agreed, world.Tick, Tuning.Ticks(Tuning.VoteCountdownSeconds));
            // A countdown end tick of 0 means no countdown is running; once the end tick is
            // reached, the run ends.
            if (practice.PortalCountdownEndTick != 0 && world.Tick >= practice.PortalCountdownEndTick)
                RunSystem.End(world, run);
        }

        internal static void Record(SimWorld world, EnemyState dummy, SimScalar amount)
        {
            DummyMeter meter = PracticeRules.Meter(world, dummy.Id);
            // Damage to an enemy without a meter is ignored.
            meter?.Add(amount, world.Tick);
        }

        /// <summary>A living member's held ultimate stays ready: its cooldown
        /// clears whenever it is not active.</summary>
        private static void RefillUltimates(SimWorld world, RunState run)
        {
            foreach (RunPlayer member in run.Players)
            {
                PlayerState player = world.FindPlayer(member.PlayerId);
                if (player == null || !player.Alive) continue;
                if (!UltimateRules.Held(member)) continue;
                // The cooldown is not cleared while the ultimate is active, so its active phase is
                // not cut short.
                if (!UltimateRules.Active(world, player)) player.UltimateCooldown = SimScalar.Zero;
            }
        }
    }
}
