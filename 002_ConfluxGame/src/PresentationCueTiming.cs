using System;

namespace Conflux.Game;

/// <summary>
/// One pending cue on its own clock: how long until it starts (0 if it already
/// has, or was due the moment it was scheduled), and for how long it may run
/// afterwards. Hold 0 means the clip is allowed to finish on its own.
/// </summary>
public readonly struct PresentationCueSchedule
{
    public readonly float WaitSeconds;
    /// <summary>Seconds the cue may run after its own start; 0 lets it finish on its own.</summary>
    public readonly float HoldSeconds;

    public PresentationCueSchedule(float wait, float hold) { WaitSeconds = wait; HoldSeconds = hold; }
}

/// <summary>
/// Schedules a cue against a sequence already under way. A clip may be timed to
/// land on its END rather than its start, in which case it starts earlier by its
/// own length at its pitch.
/// </summary>
public static class PresentationCueTiming
{
    /// <summary>
    /// When a cue whose beat lands at <paramref name="delay"/> should start, for a mark
    /// that is to linger <paramref name="hold"/> seconds (0 = the clip's own length).
    /// </summary>
    /// <param name="age">Seconds since the sequence really began, real time.</param>
    /// <param name="alignEnd">Land on the clip's END rather than its start.</param>
    /// <param name="hold">Seconds the cue may linger after its start.</param>
    /// <returns>False when the sequence overran this cue's whole window - too late.</returns>
    public static bool TrySchedule(float delay, bool alignEnd, float hold, float age, float clipSeconds, float pitch,
        out PresentationCueSchedule schedule)
    {
        schedule = default;
        // Input that is not finite cannot be scheduled.
        if (float.IsNaN(delay) || float.IsInfinity(delay) || float.IsNaN(age) || float.IsInfinity(age)
            || float.IsNaN(hold) || float.IsInfinity(hold)) return false;
        // Negative age or delay count as 0: an age of -2 is read as a sequence that just began.
        age = Math.Max(0, age);
        delay = Math.Max(0, delay);
        // An end-aligned cue whose beat has already arrived is dropped, since its end cannot be
        // made.
        if (alignEnd && delay > 0 && age >= delay) return false;

        // Pitch is floored at 0.1 to avoid a zero divide: a 2 s clip at pitch 2 landing at delay 5
        // starts at 4.
        var start = alignEnd ? Math.Max(0, delay - clipSeconds / Math.Max(0.1f, pitch)) : delay;
        var linger = 0f;
        if (hold > 0)
        {
            // A playback that came late already spent some of the hold; only the
            // remainder is still owed.
            linger = start + hold - Math.Max(age, start);
            if (linger <= 0) return false;
        }
        else if (alignEnd && delay > 0)
        {
            // With no hold, an end-aligned cue runs only until its beat: delay 5, start 4, age 4.5
            // leaves 0.5.
            linger = delay - Math.Max(age, start);
        }
        // Wait counts from now: 0 once the start has passed.
        schedule = new PresentationCueSchedule(Math.Max(0, start - age), linger);
        return true;
    }
}
