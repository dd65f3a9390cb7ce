using System.Collections.Generic;
using UnityEngine;

namespace Conflux.Presentation;

/// <summary>
/// Beams own contiguous fractions, so their gradients cannot be realised by blending two
/// whole-beam materials. At most eight keys are written; the shortest spans are dropped until the rest fit.
/// </summary>
public static class BeamPaint
{
    /// <summary>
    /// The callback gets the span that was read and returns the colours at its near and far ends.
    /// Keys lerp between them.
    /// </summary>
    public delegate void Colours(in BeamSpan span, out Color start, out Color end);
    public const int MaxKeys = 8;

    private const float StepGap = 0.001f;
    /// <summary>
    /// Scratch lists shared by every call keep per-frame allocation at zero, so calls must not
    /// overlap.
    /// </summary>
    private static readonly List<BeamSpan> Working = new();
    private static readonly List<float> Times = new();
    private static readonly List<Color> Tones = new();
    // `Gradient.SetKeys` copies them, so there is no shared-material mutation to guard.
    private static readonly (GradientColorKey[] Colours, GradientAlphaKey[] Alphas)[]
        KeyArrays = new (GradientColorKey[], GradientAlphaKey[])[MaxKeys + 1];

    /// <summary>Rewrites the caller-owned gradient for one beam at the current read point.</summary>
    public static void Fill(Gradient gradient, IReadOnlyList<BeamSpan> spans, float length,
                            Color plain, Colours colours)
    {
        Working.Clear();
        for (int i = 0; i < spans.Count; i++) Working.Add(spans[i]);
        // Equal colours do not help here: every fraction boundary still consumes a key.
        while (!Keys(length, plain, colours))
        {
            // Removes the shortest span that is left and tries again. Every pass frees at least
            // one boundary pair, so the loop ends once the spans fit or none remain.
            int shortest = 0;
            for (int i = 1; i < Working.Count; i++)
                if (Working[i].Length < Working[shortest].Length) shortest = i;
            Working.RemoveAt(shortest);
        }
        int count = Times.Count;
        // One cached key-array pair per count 0..8, because SetKeys needs arrays whose length
        // equals the key count.
        var key = (Colours: KeyArrays[count]
            .Colours ?? (KeyArrays[count].Colours = new GradientColorKey[count]),
            Alphas: KeyArrays[count].Alphas ??= new GradientAlphaKey[count]);
        for (int i = 0; i < count; i++)
        {
            key.Colours[i] = new GradientColorKey(Tones[i], Times[i]);
            key.Alphas[i] = new GradientAlphaKey(Tones[i].a, Times[i]);
        }
        gradient.SetKeys(key.Colours, key.Alphas);
    }

    private static bool Keys(float length, Color plain, Colours colours)
    {
        Times.Clear();
        Tones.Clear();
        // The floor of 0.01 keeps a zero-length beam from dividing by zero. Positions become
        // fractions, so a span at 2..4 on a beam of length 8 maps to 0.25..0.5.
        float scale = 1f / Mathf.Max(0.01f, length);
        float front = 0f;
        for (int i = 0; i < Working.Count; i++)
        {
            BeamSpan span = Working[i];
            float from = Mathf.Clamp01(span.From * scale);
            float to = Mathf.Clamp01(span.To * scale);
            if (to <= from) continue;
            // Overlapping spans are trimmed so that each starts where the previous one ended and
            // key times never go backwards.
            if (from < front) from = front;
            if (to <= from) continue;
            // A gap before this span is filled with the plain colour, held flat between two keys.
            if (from > front)
            {
                Add(front, plain);
                Add(from, plain);
            }
            colours(span, out Color start, out Color end);
            Add(from, start);
            Add(to, end);
            front = to;
        }
        if (front < 1f)
        {
            Add(front, plain);
            Add(1f, plain);
        }
        // A leading or trailing pair of equal colours carries no change, so one key of the pair is
        // dropped to save space.
        if (Times.Count > 1 && Tones[0] == Tones[1])
        {
            Times.RemoveAt(0);
            Tones.RemoveAt(0);
        }
        int last = Times.Count - 1;
        if (last > 0 && Tones[last] == Tones[last - 1])
        {
            Times.RemoveAt(last);
            Tones.RemoveAt(last);
        }
        return Times.Count <= MaxKeys;
    }

    /// <summary>Appends a key, skipping exact repeats and nudging its time past the previous key.</summary>
    private static void Add(float time, Color colour)
    {
        int last = Times.Count - 1;
        if (last >= 0 && Mathf.Approximately(Times[last], time) && Tones[last] == colour) return;
        // Gradient keys need rising times, so a clash is moved 0.001 later. At 1 it is clamped and
        // can still tie.
        if (last >= 0 && time <= Times[last]) time = Mathf.Min(1f, Times[last] + StepGap);
        Times.Add(time);
        Tones.Add(colour);
    }

    /// <summary>Exact single-beam read, using the same ramp as the renderer gradient.</summary>
    public static Color At(IReadOnlyList<BeamSpan> spans, float distance, Color plain, Colours colours)
    {
        // Outside every span the beam shows the plain colour, matching the gaps in the gradient.
        if (!BeamSpans.At(spans, distance, out BeamSpan span)) return plain;
        colours(in span, out Color start, out Color end);
        // A zero-length span gives its start colour instead of dividing by zero.
        return Color.Lerp(start, end, span.Length > 0f
            ? (distance - span.From) / span.Length : 0f);
    }
}
