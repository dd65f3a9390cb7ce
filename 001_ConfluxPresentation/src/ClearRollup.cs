using System.Collections.Generic;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// Where a room-clear roll-up starts from: the gold and experience before the reward, and what
    /// the reward adds to each.
    /// </summary>
    public readonly struct RollupStart
    {
        /// <summary>The gold shown before the count-up begins.</summary>
        public readonly int GoldBefore;
        /// <summary>The gold the tally rises by.</summary>
        public readonly int GoldGain;
        public readonly int LevelBefore;
        public readonly int XpBefore;
        public readonly int XpGain;
        /// <summary>Which door this roll-up paid, so the strip can attribute it.</summary>
        public readonly RoomReward Door;

        public RollupStart(int goldBefore, int goldGain, int levelBefore, int xpBefore, int xpGain,
            RoomReward door)
        {
            GoldBefore = goldBefore; GoldGain = goldGain;
            LevelBefore = levelBefore; XpBefore = xpBefore; XpGain = xpGain; Door = door;
        }
    }

    /// <summary>
    /// The clock every step shares. Gold counts up from the start; xp begins after
    /// <see cref="XpDelay"/> and fills segment by segment, and <b>the level-up tick is the crossing
    /// itself</b>, so a bar that has visibly filled has visibly levelled.
    /// </summary>
    public static class ClearRollup
    {
        public const float GoldSeconds = 1.2f;
        public const float XpDelay = 0.4f;
        public const float LevelSeconds = 0.7f;
        /// <summary>
        /// A segment takes <see cref="LevelSeconds"/> per whole bar, pro rata, but never less than
        /// this, so a small reward does not finish before the player sees it.
        /// </summary>
        public const float MinSegmentSeconds = 0.4f;
        /// <summary>The tick at the crossing, plus the breath that lets it land as an event.</summary>
        public const float HoldSeconds = 0.25f;
        /// <summary>
        /// The longest the xp bar may take. Past it every beat is shortened by the same fraction;
        /// the tally and the points are not.
        /// </summary>
        public const float XpCapSeconds = 2.6f;
        public const float FlashSeconds = 0.35f;

        /// <summary>
        /// A gain seen in full, en route: held, then dissolved.
        /// </summary>
        public const float TagSeconds = 2f;
        public const float TagFadeSeconds = 0.4f;

        /// <summary>A flare crosses the point once, as the point's value lands.</summary>
        public const float GlintSeconds = 0.35f;
        public const float GlintScale = 1.5f;

        /// <summary>The gold counted up so far, eased over <see cref="GoldSeconds"/>.</summary>
        public static int Gold(int before, int gain, float age)
            => before + Mathf.RoundToInt(gain * Ease(age / GoldSeconds));

        /// <summary>
        /// What the tally shows right now: the live gold less the part of the gain that has not yet
        /// counted up, minus whatever the live value has already dropped below the expected total.
        /// </summary>
        public static int ShownGold(int live, int before, int gain, float age)
        {
            // Dropped is the part of the gain not yet counted up; toShow is how far the live value
            // still sits under before plus gain, and only the excess of the first over that is
            // held back. For example before 100, gain 50, live 150 and half counted gives 125.
            int dropped = gain - Gold(0, gain, age);
            int toShow = Mathf.Max(0, before + gain - live);
            return live - Mathf.Max(0, dropped - toShow);
        }

        /// <summary>
        /// The roll-up's own length: the longer of the gold count and the delayed xp fill.
        /// </summary>
        public static float Seconds(int levelBefore, int xpBefore, int gain)
            => Mathf.Max(GoldSeconds, XpDelay + XpSeconds(levelBefore, xpBefore, gain));

        public static float XpSeconds(int levelBefore, int xpBefore, int gain)
        {
            float seconds = RawSeconds(levelBefore, xpBefore, gain);
            // Past the cap the fill is clamped to 2.6 seconds and Scale shrinks every beat by the
            // same fraction to match.
            return seconds <= XpCapSeconds ? seconds : XpCapSeconds;
        }

        /// <summary>
        /// What the bar shows now. Each segment is <see cref="LevelSeconds"/> per bar pro rata,
        /// floored at <see cref="MinSegmentSeconds"/>; a gain whose beats overflow
        /// <see cref="XpCapSeconds"/> has every beat scaled down to fit it.
        ///
        /// Past a level‑up each segment owes another <see cref="HoldSeconds"/>, so the tick lands
        /// as an event and not an afterthought.
        /// </summary>
        public static void Xp(int levelBefore, int xpBefore, int gain, float age,
            out int level, out float fill)
        {
            level = levelBefore;
            int shown = xpBefore;
            int owed = gain;
            float toShow = age - XpDelay;
            float scale = Scale(levelBefore, xpBefore, gain);
            // Each pass either finishes inside a segment, finishes a gain with no crossing, or
            // crosses one level and spends the hold before looping.
            while (owed > 0 && toShow > 0f)
            {
                // Assumes the shown xp is under the level's threshold; a start at or over it gives
                // a zero or negative crossing part.
                int left = RunState.XpToNext(level) - shown;
                bool crosses = owed >= left;
                int part = crosses ? left : owed;
                float seconds = Segment(part, level) * scale;
                if (toShow < seconds)
                {
                    float t = toShow / seconds;
                    // A crossing is discrete: the bar may not be *at* the top until the tick
                    // has landed, so a crossing segment only ever rounds downwards.
                    shown += crosses ? Mathf.FloorToInt(part * t) : Mathf.RoundToInt(part * Ease(t));
                    break;
                }

                toShow -= seconds;
                owed -= part;
                if (!crosses)
                {
                    shown += part;
                    break;
                }

                level++;
                shown = 0;
                // The hold can drive the remaining time negative, which ends the loop with the bar
                // empty at the new level.
                toShow -= HoldSeconds * scale;
            }

            fill = (float)shown / RunState.XpToNext(level);
        }

        public static float Ease(float t)
        {
            t = Mathf.Clamp01(t);
            // Ease-out: the value rises fast then slows; at t 0.5 it is 0.75.
            return 1f - (1f - t) * (1f - t);
        }

        /// <summary>
        /// When the <paramref name="k"/>th crossing of this roll-up lands, in roll-up time, or
        /// infinity if it never does.
        /// </summary>
        public static float Crossing(int levelBefore, int xpBefore, int gain, int k)
        {
            if (gain <= 0 || k < 1) return float.PositiveInfinity;
            float scale = Scale(levelBefore, xpBefore, gain);
            float t = XpDelay;
            int level = levelBefore;
            int shown = xpBefore;
            int owed = gain;
            int seen = 0;
            while (true)
            {
                int left = RunState.XpToNext(level) - shown;
                // Running out of gain before the k-th threshold means that crossing never happens.
                if (owed < left) return float.PositiveInfinity;
                t += Segment(left, level) * scale;
                if (++seen == k) return t;
                t += HoldSeconds * scale;
                owed -= left;
                level++;
                shown = 0;
            }
        }

        /// <summary>
        /// Reads a roll-up out of a step's events: the stage-finished event names the door, and
        /// this player's gold and xp gains are summed, then carried back from the member's current
        /// totals to where the bars began.
        /// </summary>
        public static bool Start(IReadOnlyList<SimEvent> events, int me, RunPlayer member,
            out RollupStart start)
        {
            int gained = 0;
            int gainedXp = 0;
            var door = RoomReward.None;
            bool found = false;
            for (int i = 0; i < events.Count; i++)
            {
                var e = events[i];
                // Gains from other players are ignored; if several stage-finished events occur,
                // the last one names the door.
                if (e.Type == SimEventType.RewardGranted) { found = true; door = (RoomReward)e.Other; }
                else if (e.Subject == me && e.Type == SimEventType.GoldGained)
                    gained += Mathf.RoundToInt(e.Amount.ToSingle());
                else if (e.Subject == me && e.Type == SimEventType.XpGained)
                    gainedXp += Mathf.RoundToInt(e.Amount.ToSingle());
            }

            start = default;
            // Without a stage-finished event, or without a member, no roll-up starts and start
            // stays default.
            if (!found || member is null) return false;

            // Gains are subtracted from the member's current totals, so the member must already
            // include this step's rewards.
            Before(member.Level, member.Xp, gainedXp, out int levelBefore, out int xpBefore);
            start = new RollupStart(
                member.Gold - gained, gained, levelBefore, xpBefore, gainedXp,
                door);
            return true;
        }

        /// <summary>
        /// Whether, at this age, the bar is holding on a level-up tick it has just crossed.
        /// </summary>
        public static bool Holding(int levelBefore, int xpBefore, int gain, float age)
        {
            float scale = Scale(levelBefore, xpBefore, gain);
            float t = XpDelay;
            int level = levelBefore;
            int shown = xpBefore;
            int owed = gain;
            while (owed > 0)
            {
                int left = RunState.XpToNext(level) - shown;
                if (owed < left) return false;
                t += Segment(left, level) * scale;
                if (age < t) return false;
                t += HoldSeconds * scale;
                if (age < t) return true;
                owed -= left;
                level++;
                shown = 0;
            }
            return false;
        }

        /// <summary>
        /// Pro rata to a whole bar: with a threshold of 100, a 50 xp part takes 0.35 seconds, and
        /// anything under about 57 xp is floored at 0.4 seconds.
        /// </summary>
        static float Segment(int part, int level)
            => Mathf.Max(MinSegmentSeconds, LevelSeconds * part / RunState.XpToNext(level));

        /// <summary>
        /// How much to <i>show</i> of each beat. Not a speed: the same fraction of every beat, so
        /// the bars stay proportionate among themselves.
        /// </summary>
        static float Scale(int levelBefore, int xpBefore, int gain)
        {
            float raw = RawSeconds(levelBefore, xpBefore, gain);
            // Above the cap every beat is multiplied by cap over raw, for example a raw 5.2
            // seconds scales all beats by 0.5.
            return raw <= XpCapSeconds ? 1f : XpCapSeconds / raw;
        }

        /// <summary>What the whole gain owes at full-length beats, which is what we compare the cap to.</summary>
        static float RawSeconds(int levelBefore, int xpBefore, int gain)
        {
            float seconds = 0f;
            int level = levelBefore;
            int from = xpBefore;
            int owed = gain;
            while (owed > 0)
            {
                int left = RunState.XpToNext(level) - from;
                if (owed < left) return seconds + Segment(owed, level); // the part with no crossing has no hold behind it
                seconds += Segment(left, level) + HoldSeconds;
                owed -= left;
                level++;
                from = 0;
            }
            return seconds;
        }

        /// <summary>
        /// The points to show: every level the bar has not yet crossed holds back its point.
        /// </summary>
        public static int Points(int pointsAfter, int levelAfter, int levelShown)
            => pointsAfter - Mathf.Max(0, levelAfter - levelShown);

        /// <summary>
        /// Where this roll-up's bar began: the gain carried back out, level by level, never below
        /// level one and zero xp.
        /// </summary>
        public static void Before(int levelAfter, int xpAfter, int gain,
            out int levelBefore, out int xpBefore)
        {
            levelBefore = levelAfter;
            xpBefore = xpAfter - gain;
            // Walks back one level at a time, adding the previous level's threshold, until the xp
            // is non-negative or level one is reached; a gain larger than all earlier xp is
            // clamped at level one with zero xp.
            while (xpBefore < 0 && levelBefore > 1)
            {
                levelBefore--;
                xpBefore += RunState.XpToNext(levelBefore);
            }
            if (xpBefore < 0) xpBefore = 0;
        }
    }
}
