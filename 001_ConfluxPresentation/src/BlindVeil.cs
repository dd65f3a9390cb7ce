using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation;

/// <summary>
/// Presentation of blindness: a dark veil that fades in and out, and the sight horizon
/// beyond which nothing is shown.
/// </summary>
public static class BlindVeil
{
    public const float FadeSeconds = 0.2f;
    public const float Darkness = 0.9f;

    /// <summary>The veil's near-black colour at full darkness.</summary>
    public static readonly Color Dark = new(0f, 0f, 0.02f, Darkness);

    /// <summary>Opacity from seconds since blindness changed, never snapping at a flip.</summary>
    public static float Opacity(float sinceChange, bool blind)
    {
        // The clock restarts at each flip, so SinceAfterFlip must seed it or the fade would jump.
        float fade = Mathf.Clamp01(sinceChange / FadeSeconds);
        return blind ? fade : 1f - fade;
    }

    /// <summary>Within the blind vision range is seen. Past it, nothing is shown.</summary>
    public static bool Hides(Vec2 player, Vec2 at) => Vec2.Distance(player, at) > Tuning.BlindVisionRange;

    /// <summary>Seconds since change that resume the fade from the shown opacity after a flip.</summary>
    public static float SinceAfterFlip(float shownOpacity, bool blind) =>
        (blind ? shownOpacity : 1f - shownOpacity) * FadeSeconds;
}
