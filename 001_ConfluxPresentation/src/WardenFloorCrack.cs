using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// The dark crack left after a slam: it opens at once, may start as a
    /// glow that cools to its own colour, and fades out late in its life.
    /// A quad that destroys itself when its time is up.
    /// </summary>
    public sealed class WardenFloorCrack : MonoBehaviour
    {
        static readonly int TintId = Shader.PropertyToID("_Color");
        Renderer _renderer;
        MaterialPropertyBlock _block;
        Color _colour, _glow;
        float _glowSeconds;
        float _seconds, _born;

        public void Begin(Mesh quad, Material material, Color colour, float seconds,
            Color glow = default, float glowSeconds = 0f)
        {
            _glow = glow;
            _glowSeconds = glowSeconds;
            gameObject.AddComponent<MeshFilter>().sharedMesh = quad;
            _renderer = gameObject.AddComponent<MeshRenderer>();
            _renderer.sharedMaterial = material;
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            NovaClear.Mark(_renderer);
            _block = new MaterialPropertyBlock();
            _colour = colour;
            _seconds = seconds;
            _born = Time.time;
            // The first frame is drawn transparent: appear is 0 at age 0.
            Apply(0f, 0f);
        }

        void Update()
        {
            float age = Time.time - _born;
            // A zero _seconds gives infinity (or NaN at age 0, which fails the test below), so the
            // crack never disappears.
            float t = age / _seconds;
            if (t >= 1f)
            {
                Destroy(gameObject);
                return;
            }

            // Apply takes the fraction of life first and then seconds since birth. The parameter
            // names run the other way round.
            Apply(t, age);
        }

        void Apply(float age, float seconds)
        {
            float settle = 1f - WardenLook.Edge(0.55f, 1f, age); // fades over the last part
            // Fully visible after 1/14 of its life, about 0.07.
            float appear = Mathf.Clamp01(age * 14f);             // opens at once
            float flare = _glowSeconds > 0f
                ? 1f - WardenLook.Edge(0f, _glowSeconds, seconds) : 0f;
            // Squaring the flare makes the glow drop off quickly at first, then more slowly.
            flare *= flare;
            Color shown = Color.Lerp(new Color(_colour.r, _colour.g, _colour.b),
                new Color(_glow.r, _glow.g, _glow.b) * (1f + 1.2f * flare), flare);
            _renderer.GetPropertyBlock(_block);
            _block.SetColor(TintId, new Color(shown.r, shown.g, shown.b, settle * appear));
            _renderer.SetPropertyBlock(_block);
        }
    }
}
