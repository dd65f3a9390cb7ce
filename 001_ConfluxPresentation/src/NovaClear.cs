using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    // Publishes the nova escape circles as global shader values, so every opted-in
    // surface clears the nova fog inside the same circles.
    public static class NovaClear
    {
        public const int MaxCircles = 4;

        private static readonly int CirclesId = Shader.PropertyToID("_NovaClearCircles");
        private static readonly int CountId = Shader.PropertyToID("_NovaClearCount");
        private static readonly int ClearId = Shader.PropertyToID("_NovaClear");
        private static readonly Vector4[] _circles = new Vector4[MaxCircles];
        private static int _shown = -1;

        public static bool Active => _shown > 0;

        // The circles show while the Sim has them up.
        public static bool Clears(WardenState s) => WardenRules.NovaCirclesUp(s);

        // Centres are the marks in world space (x, z); the radius is the safe radius.
        public static void Apply(WardenState s)
        {
            // At most MaxCircles marks are sent; any beyond the fourth get no circle.
            int n = 0;
            if (Clears(s))
                for (int i = 0; i < s.Marks.Count && n < MaxCircles; i++)
                {
                    var c = Game.SimSpace.ToWorld(s.Marks[i], 0f);
                    // z packs the safe radius; w is unused.
                    _circles[n++] = new Vector4(c.x, c.z, (float)Tuning.NovaSafeRadius, 0f);
                }
            Set(n);
        }

        public static void Off() => Set(0);

        // Zero-fill is cosmetic; the count decides inside the shader.
        private static void Set(int count)
        {
            // Skips re-uploading when nothing is shown and nothing was shown; any nonzero count is
            // always re-sent.
            if (count == 0 && _shown == 0) return;
            for (int i = count; i < MaxCircles; i++) _circles[i] = Vector4.zero;
            Shader.SetGlobalVectorArray(CirclesId, _circles);
            Shader.SetGlobalFloat(CountId, count);
            _shown = count;
        }

        // Per-renderer and per-material opt-in to the clear.
        public static void Mark(Renderer renderer)
        {
            if (renderer == null) return;
            // One shared block is reused for every renderer; reading the renderer's block first
            // keeps its other overrides.
            if (_block == null) _block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(_block);
            _block.SetFloat(ClearId, 1f);
            renderer.SetPropertyBlock(_block);
        }

        public static void Mark(Material material)
        {
            if (material != null) material.SetFloat(ClearId, 1f);
        }
        private static MaterialPropertyBlock _block;
    }
}
