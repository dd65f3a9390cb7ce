/*
 * Static helpers that read an enemy's simulation state at a tick and turn it into what status
 * visuals need: a flag set of active statuses, a display sequence, per-status expiry ticks, chill
 * stack counts, and a burn intensity with flame size and rate. Burn combines four slots both for
 * its expiry and for its pool.
 */
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>The non-stacking statuses preserved by one participant snapshot.</summary>
    public static class EnemyStatusLook
    {
        /// <summary>
        /// A burn pool of 60 or more draws at full strength; any smaller positive pool starts from
        /// 0.45.
        /// </summary>
        public const float BurnFullPool = 60, BurnFloor = .45f;
        /// <summary>
        /// Fixed iteration sequence for the status flags.
        /// </summary>
        public static readonly StatusVisual[] Order = { StatusVisual.Burning, StatusVisual.Chilled,
            StatusVisual.Shocked, StatusVisual.Volatile, StatusVisual.Blind, StatusVisual.Frozen,
            StatusVisual.Rooted, StatusVisual.Brittle, StatusVisual.Stunned, StatusVisual.Marked,
            StatusVisual.Empowered, StatusVisual.Guarded, StatusVisual.Hastened, StatusVisual.Branded };

        public static StatusVisual Active(EnemyState enemy, int tick)
        {
            // Flags combine so several statuses can show at once; the empowered, guarded and
            // hastened checks compare the tick directly against their end ticks.
            StatusVisual flags = StatusVisual.None;
            if (enemy.IsBurning(tick)) flags |= StatusVisual.Burning;
            if (enemy.IsChilled(tick)) flags |= StatusVisual.Chilled;
            if (enemy.IsShocked(tick)) flags |= StatusVisual.Shocked;
            if (enemy.IsVolatile(tick)) flags |= StatusVisual.Volatile;
            if (enemy.IsBlind(tick)) flags |= StatusVisual.Blind;
            if (enemy.IsFrozen(tick)) flags |= StatusVisual.Frozen;
            if (enemy.IsBrittle(tick)) flags |= StatusVisual.Brittle;
            if (enemy.Stunned(tick)) flags |= StatusVisual.Stunned;
            if (enemy.IsMarked(tick)) flags |= StatusVisual.Marked;
            if (tick < enemy.EmpoweredEndTick) flags |= StatusVisual.Empowered;
            if (tick < enemy.GuardedEndTick) flags |= StatusVisual.Guarded;
            if (tick < enemy.HastenedEndTick) flags |= StatusVisual.Hastened;
            if (enemy.IsBranded(tick)) flags |= StatusVisual.Branded;
            return flags;
        }

        public static int Stacks(EnemyState enemy, StatusVisual status) =>
            status == StatusVisual.Chilled && enemy.ChillStackTotal > enemy.ChillSlow ? enemy.ChillStacks : 1;

        /// <summary>The source's shared expiry, without making expiry an independent status meaning.</summary>
        public static int EndTick(EnemyState enemy, StatusVisual status)
        {
            switch (status)
            {
                case StatusVisual.Burning: return BurnEndTick(enemy);
                case StatusVisual.Chilled: return enemy.ChillEndTick;
                case StatusVisual.Shocked: return enemy.ShockedEndTick;
                case StatusVisual.Volatile: return enemy.VolatileEndTick;
                case StatusVisual.Blind: return enemy.BlindEndTick;
                // Rooted shares the freeze expiry.
                case StatusVisual.Frozen: case StatusVisual.Rooted: return enemy.FreezeEndTick;
                case StatusVisual.Brittle: return enemy.BrittleEndTick;
                case StatusVisual.Stunned: return enemy.StunEndTick;
                case StatusVisual.Marked: return enemy.MarkEndTick;
                case StatusVisual.Branded: return enemy.BrandEndTick;
                case StatusVisual.Empowered: return enemy.EmpoweredEndTick;
                case StatusVisual.Guarded: return enemy.GuardedEndTick;
                case StatusVisual.Hastened: return enemy.HastenedEndTick;
                // Statuses with no listed expiry report 0.
                default: return 0;
            }
        }

        // The latest lethal-enough instance owns the one presentation expiry.
        private static int BurnEndTick(EnemyState enemy)
        {
            int left = 0;
            // Of the four burn slots, the one with the most ticks left sets the end.
            for (int i = 0; i < 4; i++) left = Mathf.Max(left, enemy.BurnTicksLeft[i]);
            // Ends one tick after the last burn tick: with the next tick at 100, 3 ticks left and
            // a 15-tick interval, 100 + 30 + 1 = 131. No ticks left gives 0.
            return left == 0 ? 0 : enemy.BurnNextTick + (left - 1) * Tuning.Ticks(Tuning.BurnTickInterval) + 1;
        }

        /// <summary>The visible ignition settled from damage bucketed and decayed into pending burn.</summary>
        public static float BurnPool(EnemyState enemy)
        {
            float pool = 0;
            // Sums the pending burn across all four slots.
            for (int i = 0; i < 4; i++) pool += (float)enemy.BurnStored[i];
            return pool;
        }

        /// <summary>Smooth actual burn strength from zero to the visible Flarecaster ceiling.</summary>
        public static float BurnStrength(float pool) =>
            pool <= 0 ? 0 : Mathf.Lerp(BurnFloor, 1, Mathf.Clamp01(pool / BurnFullPool));

        /// <summary>
        /// Strength 0 to 1 maps linearly to flame height 1.5 to 2.6 and rate 12 to 32. A pool of 30
        /// gives strength 0.725, height about 2.30 and rate 26.5.
        /// </summary>
        public static float BurnFlameHeight(float strength) => Mathf.Lerp(1.5f, 2.6f, strength);
        public static float BurnFlameRate(float strength) => Mathf.Lerp(12, 32, strength);

        public static StatusVisual FromApplied(StatusKind kind)
        {
            switch (kind)
            {
                case StatusKind.Burn: return StatusVisual.Burning;
                case StatusKind.Chill: return StatusVisual.Chilled;
                case StatusKind.Shocked: return StatusVisual.Shocked;
                case StatusKind.Volatile: return StatusVisual.Volatile;
                case StatusKind.Blind: return StatusVisual.Blind;
                case StatusKind.Freeze: return StatusVisual.Frozen;
                case StatusKind.Brittle: return StatusVisual.Brittle;
                // Any other applied kind has no visual and maps to None.
                default: return StatusVisual.None;
            }
        }
    }
}
