namespace Conflux.UI;

using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Ambient motes that rise across the whole element, drawn from a fixed pool.
/// </summary>
public sealed class EmberField : VisualElement
{
    /// <summary>
    /// The pool size is fixed, so an `active` count above Pool shows only Pool embers.
    /// </summary>
    public const int Pool = 32;

    readonly VisualElement[] embers = new VisualElement[Pool];
    readonly float[] seedX = new float[Pool];
    readonly float[] speed = new float[Pool];
    readonly float[] rise = new float[Pool];
    float lastTime = float.NaN;
    float shownSize = -1f;

    public EmberField()
    {
        pickingMode = PickingMode.Ignore;
        style.position = Position.Absolute;
        style.left = 0;
        style.right = 0;
        style.top = 0;
        style.bottom = 0;

        for (var i = 0; i < Pool; i++)
        {
            // Multiples of an irrational step, taken modulo 1, spread the seeds evenly. Example: i
            // = 2 gives 1.236, so 0.236.
            seedX[i] = i * 0.618034f % 1f;
            // Each ember's own speed lies between 0.35 and 0.85 and is multiplied by the speed
            // passed to Tick.
            speed[i] = 0.35f + 0.5f * (i * 0.37f % 1f);
            // Starting heights are staggered the same way, so the embers do not rise in step.
            rise[i] = i * 0.7548f % 1f;

            var ember = new VisualElement { pickingMode = PickingMode.Ignore };
            ember.style.position = Position.Absolute;
            ember.style.opacity = 0;
            embers[i] = ember;
            Add(ember);
        }
    }

    /// <summary>
    /// Sets every ember for an unscaled time: how many are shown, their colour, brightness and
    /// size, and how fast they rise.
    ///
    /// Embers are placed in percent of the field, so they fill it at any size; their pixel size
    /// is only rewritten when <paramref name="size"/> changes.
    /// </summary>
    public void Tick(float time, int active, Color colour, float alpha, float size, float speed)
    {
        // The first tick advances nothing. A backwards time gives 0, and long gaps are capped at
        // 0.1 s, so embers never leap.
        var dt = float.IsNaN(lastTime) ? 0f : Mathf.Clamp(time - lastTime, 0f, 0.1f);
        lastTime = time;

        // shownSize starts at -1, so the first Tick always writes the pixel sizes.
        var scaled = size != shownSize;
        shownSize = size;

        for (var i = 0; i < Pool; i++)
        {
            var ember = embers[i];
            // Embers rise even while hidden, and wrap from the top back to the bottom.
            rise[i] = (rise[i] + dt * this.speed[i] * speed) % 1f;

            if (scaled)
            {
                // Embers come in three sizes, 2, 3 and 4 times `size`, chosen by the index.
                var pixels = (2f + i % 3) * size;
                ember.style.width = pixels;
                ember.style.height = pixels;

                var radius = pixels * 0.5f;
                ember.style.borderTopLeftRadius = radius;
                ember.style.borderTopRightRadius = radius;
                ember.style.borderBottomLeftRadius = radius;
                ember.style.borderBottomRightRadius = radius;
            }

            if (i >= active || alpha <= 0f)
            {
                ember.style.opacity = 0;
                continue;
            }

            var y = rise[i];
            // Seeds cover 0..90 percent, and the sway adds up to ±4, so an ember's left edge stays
            // within -4..94 percent.
            var x = seedX[i] * 90f + 4f * Mathf.Sin(time * 2f + i * 1.7f);

            ember.style.left = new Length(x, LengthUnit.Percent);
            ember.style.bottom = new Length(y * 100f, LengthUnit.Percent);
            ember.style.backgroundColor = colour;

            // A brightness that is zero at both ends of its rise.
            ember.style.opacity = Mathf.Sin(y * Mathf.PI) * alpha;
        }
    }

    /// <summary>Hides every one of them.</summary>
    public void Hide()
    {
        // The same time gives dt 0, so Hide does not move the embers. Keeping the current size
        // skips the size rewrite, and Max stops the sentinel -1 from being passed on.
        Tick(lastTime, 0, default, 0f, Mathf.Max(1f, shownSize), 1f);
    }
}
