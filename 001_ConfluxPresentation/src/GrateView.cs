/*
 * Draws one lava grate as stacked child layers (a molten patch, a crust crack layer and a glow
 * crack layer) plus a point light, and animates them from the game loop. Show builds the children
 * once, places the view at a sim position, gives it its own copy of the crack mesh, derives a
 * drift from a hash of that position and paints the idle state. Each LateUpdate, while a loop is
 * attached, Stir finds the lava hazard at this position and reports its warning or that it is
 * live, and Draw fades the layers and eases the light from that. End detaches the loop and hides
 * the object.
 */
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.Rendering;
using SimVec2 = Conflux.Sim.Vec2;
using SimSpace = Conflux.Game.SimSpace;

namespace Conflux.Presentation
{
    /// <summary>
    /// The lava grate drawn as molten lava cracking through black plates: a molten patch
    /// under everything, the crust pool over it, the glow over that, and a point light that
    /// warms the floor around the tray. The bed stirs as the hazard's warning rises and
    /// hides while the hazard is live.
    /// </summary>
    public sealed class GrateView : MonoBehaviour
    {
        /// <summary>
        /// Cached shader property ids; every per-renderer value goes through the one shared _block.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int CharId = Shader.PropertyToID("_Char");
        private static readonly int AgeId = Shader.PropertyToID("_Age");
        private static readonly int DriftId = Shader.PropertyToID("_Drift");
        private static readonly int BreathId = Shader.PropertyToID("_Breath");
        private static readonly int MainTexStId = Shader.PropertyToID("_MainTex_ST");

        /// <summary>The molten patch's colour while no warning is running.</summary>
        public static readonly Color IdleMolten = Color.Lerp(HazardLook.LavaCrust, HazardLook.Lava, 0.18f);
        /// <summary>
        /// This is the molten colour at full warning, 45% of the way from crust to lava, against
        /// 18% when idle.
        /// </summary>
        private static readonly Color StirMolten = Color.Lerp(HazardLook.LavaCrust, HazardLook.Lava, 0.45f);
        public static readonly Color LightColour = new Color(1f, 0.45f, 0.12f);
        private static readonly Vector4 IdleBreath = new Vector4(4f, 0.25f, 1.5f, 0f);

        /// Crust crack idle opacity.
        public const float IdleCrust = 1.15f;
        public const float IdleGlow = 0.3f;
        private const float StirGlow = 0.6f; // a warning reading, not the warming above it
        public const float LightRange = 3.2f;

        /// <summary>The tray light's intensity while no warning is running.</summary>
        public const float IdleLight = 0.8f;

        private const float StirLight = 2.5f;

        /// <summary>
        /// Fully-live intensity.
        /// </summary>
        private const float LiveLight = 5f;

        /// <summary>
        /// The lamp's height above the pool's bed.
        /// </summary>
        public const float LightAboveBed = 0.25f;
        /// <summary>
        /// This becomes _drift.y; the x component comes from the crack window in Show.
        /// </summary>
        private const float IdleDriftSpeed = 0.12f;
        /// <summary>
        /// These are the seconds taken to fade out when the hazard goes live; the value also sets
        /// how fast the light rises.
        /// </summary>
        private const float HideSeconds = 0.12f;
        private MaterialPropertyBlock _block;
        private Renderer _molten;
        private Renderer _crust;
        private Renderer _glow;
        private Light _light;
        private Mesh _crackMesh;
        private Vector4 _drift;
        private bool _built;
        /// <summary>
        /// A visibility multiplier from 0 to 1, applied to every layer's alpha.
        /// </summary>
        private float _shown = 1f;
        /// <summary>
        /// The light's current intensity, eased toward its target while live or recovering.
        /// </summary>
        private float _lightNow = IdleLight;

        private GameLoop _loop;
        /// <summary>
        /// This is set while the hazard is live and cleared once the bed is fully shown again; it
        /// chooses an eased return over a snap to 1.
        /// </summary>
        private bool _wasLive;
        public Vec2 At { get; private set; }

        /// <summary>The tray's light.</summary>
        public Light TrayLight => _light;

        public void Show(EffectLibrary effects, GameLoop loop, Vec2 at)
        {
            gameObject.SetActive(true);
            // Build does nothing after the first Show, so repeated shows reuse the same children
            // and light.
            Build(effects);
            _loop = loop;
            At = at;
            transform.SetPositionAndRotation(SimSpace.ToWorld(at, 0f), Quaternion.identity);
            var half = (float)Tuning.GrateHalf;
            // The crack mesh is copied once per view and kept for later shows; this view owns the
            // copy and destroys it in OnDestroy.
            if (_crackMesh == null)
            {
                _crackMesh = Instantiate(HazardView.CrustPatch(half));
                _crackMesh.name = "GrateCrackPatch";
                _crackMesh.hideFlags = HideFlags.DontSave;
            }
            // See `HazardView.CrackWindow` — the same (x,z) for a given room, so it holds
            // across this grate's run-to-run appearances but never across two grates.
            var o = SimSpace.ToWorld(at, 0f);
            // The world position is quantised to quarter units, x and z are mixed with multiplies
            // and xors, and the high bits are folded down, so the same position always yields the
            // same h.
            var h = unchecked(
                (uint)(Mathf.RoundToInt(o.x * 4f) * 40503
                    ^ Mathf.RoundToInt(o.z * 4f) * unchecked((int)0x85EBCA77)
                    ^ unchecked((int)0x9E3779B9)));
            h ^= h >> 15;
            h *= 2654435761;
            h ^= h >> 13;
            // CrackWindow takes the copied mesh and the hash and returns the value that scales the
            // drift below.
            float window = HazardView.CrackWindow(_crackMesh, half, h);

            // Flow along the crack direction (+U), scaled by the crack window.
            _drift = new Vector4(0.0875f * window, IdleDriftSpeed, 0f, 0f);
            if (_crust != null)
            {
                // The crust and glow layers are moved onto the copied crack mesh in place of the
                // patches Build gave them.
                _crust.GetComponent<MeshFilter>().sharedMesh = _crackMesh;
            }
            if (_glow != null)
            {
                _glow.GetComponent<MeshFilter>().sharedMesh = _crackMesh;
            }
            // Each layer's block gets texture tiling 1 and offset 0.
            PlainCracks(_crust);
            PlainCracks(_glow);
            // Start fully visible.
            _shown = 1f;
            _lightNow = IdleLight;
            _wasLive = false;
            // The idle state is painted straight away, so the first frame is right before
            // LateUpdate runs.
            Draw(0f, false);
        }

        public void End()
        {
            // With no loop, LateUpdate returns early and stops reading the hazard state.
            _loop = null;
            gameObject.SetActive(false);
        }

        private void LateUpdate()
        {
            if (_loop == null)
            {
                return;
            }
            Stir(out float warning, out bool live);
            Draw(warning, live);
        }

        private void OnDestroy()
        {
            if (_crackMesh == null)
            {
                return;
            }
            // Destroy is used in play mode; in the editor the mesh is removed with
            // DestroyImmediate.
            if (Application.isPlaying)
            {
                Destroy(_crackMesh);
            }
            else
            {
                DestroyImmediate(_crackMesh);
            }
            _crackMesh = null;
        }

        /// <summary>
        /// What the bed is doing about the hazard at this position, read off its warning line.
        /// </summary>
        private void Stir(out float warning, out bool live)
        {
            warning = 0f;
            live = false;
            var world = _loop.World;
            // WarningTick from the loop feeds only the warning curve; the live test below uses
            // world.Tick.
            var warningTick = _loop.WarningTick;
            var hazards = world.Hazards;
            for (var i = 0; i < hazards.Count; i++)
            {
                var hazard = hazards[i];
                // Only a lava hazard at exactly this position counts, and the first match decides;
                // with none, the bed stays at warning 0 and not live.
                if (hazard.Kind != HazardKind.Lava || hazard.Position != At)
                {
                    continue;
                }
                if (world.Tick >= hazard.LiveTick)
                {
                    live = true;
                    return;
                }
                // The tier of the current run's LavaFloor modifier is passed as the rhythm; with
                // no run it is 0.
                int rhythm = world.Run != null
                    ? world.Run.Current.TierOf(RoomModifier.LavaFloor)
                    : 0;
                warning = HazardLook.Warning(
                    warningTick,
                    HazardLook.WarnedTick(HazardKind.Lava, hazard.LiveTick, rhythm, 1),
                    hazard.LiveTick);
                return;
            }
        }

        private void Draw(float warning, bool live)
        {
            // In the editor dt is 0, so the fades below do not move and the light takes its target
            // directly.
            var dt = Application.isPlaying ? Time.deltaTime : 0f;
            if (live)
            {
                _wasLive = true;
                // At 1/HideSeconds per second, the bed goes from fully shown to hidden in 0.12 s.
                _shown = Mathf.MoveTowards(_shown, 0f, dt / HideSeconds);
            }
            else
            {
                // After a live spell the bed returns at 1/StirGlow per second, taking 0.6 s from
                // hidden to shown; otherwise it snaps to 1.
                _shown = _wasLive ? Mathf.MoveTowards(_shown, 1f, dt / StirGlow) : 1f;
                if (_shown >= 1f)
                {
                    _wasLive = false;
                }
            }
            // Squaring keeps low warnings quiet: warning 0.5 gives 0.25, so the light is 0.8 +
            // 0.25 × 1.7 = 1.225.
            var stirred = warning * warning;
            var light = live ? LiveLight : Mathf.Lerp(IdleLight, StirLight, stirred);
            // While live or recovering from it, the light eases toward its target instead of stepping.
            const float riseRate = (LiveLight - IdleLight) / HideSeconds;
            // riseRate covers the 4.2 gap between idle and live in 0.12 s, 35 per second;
            // settleRate covers it in 0.6 s, 7 per second.
            const float settleRate = (LiveLight - IdleLight) / StirGlow;
            // Outside live and recovery, or when dt is 0, the light steps straight to its target,
            // so warning changes show at once.
            _lightNow = dt > 0f && (live || _wasLive)
                ? Mathf.MoveTowards(_lightNow, light, dt * (live ? riseRate : settleRate))
                : light;
            var age = Application.isPlaying ? Time.timeSinceLevelLoad : 0f;
            if (_molten != null)
            {
                // The molten layer is switched off once _shown is 0.001 or less, and its block is
                // then left untouched.
                _molten.enabled = _shown > 0.001f;
                if (_molten.enabled)
                {
                    _molten.GetPropertyBlock(_block);
                    // _Char takes the molten colour, while _Color carries only the visibility as
                    // alpha.
                    _block.SetColor(CharId, Color.Lerp(IdleMolten, StirMolten, stirred));
                    _block.SetColor(ColorId, new Color(1f, 1f, 1f, _shown));
                    _molten.SetPropertyBlock(_block);
                }
            }
            Part(_crust, HazardView.LavaPlates, IdleCrust * _shown, age);
            // Both crack alphas scale with _shown; the glow also rises from 0.3 to 0.6 with the
            // squared warning.
            Part(_glow, Color.white, Mathf.Lerp(IdleGlow, StirGlow, stirred) * _shown, age);
            if (_light != null)
            {
                _light.intensity = _lightNow;
            }
        }

        private void Part(Renderer part, Color colour, float alpha, float age)
        {
            if (part == null)
            {
                return;
            }
            // A part at alpha 0.001 or below is disabled, and its block is left as it was.
            part.enabled = alpha > 0.001f;
            if (!part.enabled)
            {
                return;
            }
            part.GetPropertyBlock(_block);
            _block.SetColor(ColorId, new Color(colour.r, colour.g, colour.b, alpha));
            // _Age is the time since level load, and stays 0 in the editor.
            _block.SetFloat(AgeId, age);
            _block.SetVector(DriftId, _drift);
            _block.SetVector(BreathId, IdleBreath);
            part.SetPropertyBlock(_block);
        }

        private void PlainCracks(Renderer part)
        {
            if (part == null)
            {
                return;
            }
            part.GetPropertyBlock(_block);
            _block.SetVector(MainTexStId, new Vector4(1f, 1f, 0f, 0f));
            part.SetPropertyBlock(_block);
        }

        private void Build(EffectLibrary effects)
        {
            // _built guards everything below, so the children and light are created once per view.
            if (_built)
            {
                return;
            }
            _built = true;
            _block = new MaterialPropertyBlock();
            var half = (float)Tuning.GrateHalf;
            // The bed sits 0.45 below the view's origin, and the layers stack 0.002, 0.006 and
            // 0.009 above it as molten, crust and glow.
            const float lift = -0.45f;

            // The molten patch: the warm body of the pool, under everything.
            _molten = LavaPart(
                "GrateMolten", HazardView.MoltenPatch(half), HazardView.MoltenMaterial(effects.LavaCrust), lift + 0.002f);
            // The pool: a layer above the patch — the dark crust region over the warm one.
            _crust = LavaPart(
                "GrateCrust", HazardView.CrustPatch(half), DangerLook.Queued(effects.LavaCrust, 2987), lift + 0.006f);
            // The glow under its lead cracks. Crack-only — no area glow.
            _glow = LavaPart(
                "GrateGlow", HazardView.CrustPatch(half), DangerLook.Queued(effects.LavaGlow, 2988), lift + 0.009f);
            // The tray's own light.
            var lightGo = new GameObject("GrateLight");
            lightGo.transform.SetParent(transform, false);
            // The light sits 0.25 above the bed, at −0.2 local height.
            lightGo.transform.localPosition = Vector3.up * (lift + LightAboveBed);
            _light = lightGo.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = LightColour;
            _light.range = LightRange;
            _light.intensity = IdleLight;
            _light.shadows = LightShadows.None;
        }

        private Renderer LavaPart(string name, Mesh mesh, Material material, float lift)
        {
            // A missing material yields no renderer, and every later use of the parts checks for
            // null.
            if (material == null)
            {
                return null;
            }
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.up * lift;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            // The renderer starts disabled; Draw enables it once its alpha is visible.
            r.enabled = false;
            return r;
        }
    }
}
