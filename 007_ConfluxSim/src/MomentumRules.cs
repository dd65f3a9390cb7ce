/*
 * Tracks a run's kill streak and turns it into a tier. Kill extends the streak when the previous
 * kill was within the window and otherwise restarts it at one. Count reports the streak only until
 * the window since the last kill has passed. TierFor maps the count to a tier that drives the
 * speed factor and the cooldown recovery in Recover. A last-kill tick of zero means there is no
 * streak.
 */
namespace Conflux.Sim
{
    public static class MomentumRules
    {
        public static int WindowTicks => Tuning.Ticks(Tuning.MomentumWindowSeconds);

        public static int TierFor(int count)
        {
            // The tier is one more than the highest threshold index the count reaches. Example:
            // thresholds {3, 6} with count 7 give tier 2, and count 2 gives 0.
            int tier = 0;
            for (int i = 0; i < Tuning.MomentumTierAt.Length; i++)
            {
                if (count >= Tuning.MomentumTierAt[i])
                {
                    tier = i + 1;
                }
            }
            return tier;
        }

        public static int Count(RunState run, int tick)
        {
            if (run == null || run.MomentumLastKillTick == 0)
            {
                return 0;
            }
            return tick - run.MomentumLastKillTick <= WindowTicks ? run.MomentumKills : 0;
        }

        public static int Tier(SimWorld world)
        {
            return world.Run == null ? 0 : TierFor(Count(world.Run, world.Tick));
        }

        /// <summary>What the tier currently makes a player's movement worth.</summary>
        public static SimScalar SpeedFactor(SimWorld world)
        {
            return SpeedFactorAt(world, world.Tick);
        }

        /// <summary>The factor at an arbitrary tick.</summary>
        internal static SimScalar SpeedFactorAt(SimWorld world, int tick)
        {
            // A null run makes Count return 0, so the tier-0 entry applies.
            return SimScalar.One +
                (SimScalar)Tuning.MomentumSpeedPercent[TierFor(Count(world.Run, tick))] *
                SimScalar.FromRaw(42949672);
        }

        /// <summary>Counts a kill, continuing the streak if it falls inside the window.</summary>
        internal static void Kill(SimWorld world)
        {
            RunState run = world.Run;
            if (run.MomentumLastKillTick != 0 &&
                world.Tick - run.MomentumLastKillTick <= WindowTicks)
            {
                run.MomentumKills++;
            }
            else
            {
                run.MomentumKills = 1;
            }
            run.MomentumLastKillTick = world.Tick;
        }

        internal static void Recover(SimWorld world)
        {
            RunState run = world.Run;
            if (run == null)
            {
                return;
            }
            int tier = Tier(world);
            if (tier == 0)
            {
                run.MomentumRecovery = 0;
                return;
            }
            // Each call adds ten times the tier's percent to an accumulator. Every 1000 collected
            // takes one tick off each pending cooldown in slots 1 to 3 of every player, and slot 0
            // is never touched. Example: 25 percent adds 250 per call, so a tick comes off every
            // fourth call.
            run.MomentumRecovery += Tuning.MomentumRecoveryPercent[tier] * 10;
            while (run.MomentumRecovery >= 1000)
            {
                run.MomentumRecovery -= 1000;
                foreach (PlayerState player in world.Players)
                {
                    for (int slot = 1; slot < 4; slot++)
                    {
                        if (player.CooldownReadyTick[slot] > world.Tick)
                        {
                            player.CooldownReadyTick[slot]--;
                        }
                    }
                }
            }
        }

        /// <summary>Clears the kill streak.</summary>
        internal static void Reset(RunState run)
        {
            run.MomentumKills = 0;
            run.MomentumLastKillTick = 0;
            run.MomentumRecovery = 0;
        }
    }
}
