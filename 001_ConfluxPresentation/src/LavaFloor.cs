using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    // A lava puddle drawn on the floor: a charred crust and over it a lava glow. When the view's shared ground is
    // active the floor paints the puddle and this card stays hidden; otherwise this card is the fallback, placed once,
    // scaled to the puddle's radius and faded in and out.
    [DefaultExecutionOrder(1)]
    public sealed class LavaFloor : MonoBehaviour
    {
        /// <summary>
        /// These breath constants are not read in this class.
        /// </summary>
        public const float BreathSeconds = 1.8f;
        public const float BreathDepth = 0.2f;
        public const float BreathCycles = 1.5f;

        // One upward quad on the floor, shared by both parts — each scaled to the puddle's radius.
        private static Mesh _quad;

        [SerializeField] private EffectView _view;
        [SerializeField] private MeshFilter _crust;
        [SerializeField] private MeshFilter _glow;

        // The inspector-default colours.
        [SerializeField] private Color _crustColour = new Color(0.17f, 0.105f, 0.07f, 1f);
        [SerializeField] private Color _glowColour = Color.white;

        // The share of the radius the disc covers.
        [SerializeField] private float _reach = 0.94f;
        // What the crust and the glow textures measure as the whole disc.
        [SerializeField] private float _textureReach = 0.92f;
        // Appears over this and vanishes over that, rather than popping in and out.
        [SerializeField] private float _fadeInSeconds = 0.3f;
        [SerializeField] private float _fadeOutSeconds = 0.4f;

        private MaterialPropertyBlock _block;
        private Renderer _crustRenderer;
        private Renderer _glowRenderer;
        private float _age;
        private float _fade;
        private bool _placed;
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int AgeId = Shader.PropertyToID("_Age");

        // The quad's side for a radius: the textures measure their disc against '_textureReach'.
        public float DiameterFor(float radius) => 2f * radius * _reach / Mathf.Max(0.01f, _textureReach);

        // Multiplies the puddle's spread.
        public float Spread { get; set; } = 1f;

        private void LateUpdate()
        {
            var state = _view != null ? _view.State : null;
            if (state == null) return;

            if (_crustRenderer == null && _crust != null) _crustRenderer = _crust.GetComponent<Renderer>();
            if (_glowRenderer == null && _glow != null) _glowRenderer = _glow.GetComponent<Renderer>();

            // With shared ground, both renderers are hidden and only the spread is handed on.
            // Place never runs on that path.
            if (_view.SharedGroundActive)
            {
                // The floor paints this disc.
                if (_crustRenderer != null) _crustRenderer.enabled = false;
                if (_glowRenderer != null) _glowRenderer.enabled = false;
                _view.SetGroundSpread(Spread);
                return;
            }

            // The fallback: this card is its own floor.
            if (!_placed) Place(state);

            // Age counts only fallback frames and is also handed to the shader.
            _age += Time.deltaTime;
            // While alive, fade rises linearly from the start. Once dead, it drops from wherever
            // it stood at a constant rate, so a puddle killed mid-fade-in does not jump.
            _fade = state.Dead
                ? Mathf.MoveTowards(_fade, 0f, Time.deltaTime / Mathf.Max(0.01f, _fadeOutSeconds))
                : Mathf.Min(1f, _age / Mathf.Max(0.01f, _fadeInSeconds));
            var side = DiameterFor((float)state.Radius) * Mathf.Max(0.01f, Spread);
            var scale = new Vector3(side, 1f, side);

            Paint(_crust, _crustRenderer, scale, Faded(_crustColour));
            Paint(_glow, _glowRenderer, scale, Faded(_glowColour));
        }

        private void Place(EffectState state)
        {
            _placed = true;
            _block = new MaterialPropertyBlock();

            // A turn per effect, so no two puddles lie the same way.
            var turn = 360f * Hash(unchecked((uint)state.Id));
            foreach (var part in new[] { _crust, _glow })
            {
                if (part == null) continue;
                part.sharedMesh = Quad();
                part.transform.localRotation = Quaternion.Euler(0f, turn, 0f);
            }
        }

        // Scales one part and sets its colour and age through a property block — the material itself is never written to.
        private void Paint(MeshFilter part, Renderer renderer, Vector3 scale, Color colour)
        {
            if (part == null || renderer == null) return;
            part.transform.localScale = scale;
            // The block is read back first, so values set on it by other code are kept.
            renderer.GetPropertyBlock(_block);
            _block.SetColor(ColorId, colour);
            _block.SetFloat(AgeId, _age);
            renderer.SetPropertyBlock(_block);
        }

        private Color Faded(Color colour)
        {
            return new Color(colour.r, colour.g, colour.b, colour.a * _fade);
        }

        private static float Hash(uint x)
        {
            x ^= x >> 16; x *= 0x7feb352du; x ^= x >> 15; x *= 0x846ca68bu; x ^= x >> 16;
            // The low 24 bits divided by 2^24 give a value in [0, 1).
            return (x & 0xffffff) / 16777216f;
        }

        private static Mesh Quad()
        {
            // One quad is shared by every instance and is not saved with the scene.
            if (_quad != null) return _quad;

            _quad = new Mesh { name = "LavaFloorQuad", hideFlags = HideFlags.DontSave };
            _quad.vertices = new[]
            {
                new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f),
                new Vector3(-0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, 0.5f),
            };
            _quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            _quad.colors32 = new[] { new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255), new Color32(255, 255, 255, 255) };
            _quad.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            // Winding is chosen so the face points up.
            _quad.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            _quad.RecalculateBounds();

            return _quad;
        }
    }
}
