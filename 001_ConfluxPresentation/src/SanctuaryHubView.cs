/*
 * Animates the sanctuary hub: a floating crystal, wind-blown flags, flickering lanterns, a
 * role-coloured inlay with its light and motes, rift runes and a ring-shaped vote countdown.
 * Initialize runs once and records the crystal's rest pose and base glow, and gives each flag and
 * the countdown ring a mesh of its own. Each LateUpdate turns the hub's vote countdown into a 0 to
 * 1 fill for SetCountdown. Animate then smooths that fill into a charge that makes the crystal
 * rise, spin faster, swell and glow. Sample drives the same path with explicit values.
 */
using System;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    public sealed class SanctuaryHubView : MonoBehaviour
    {
        [SerializeField] private Transform _crystal;
        [SerializeField] private Cloth[] _cloth;
        [SerializeField] private Light[] _lanterns;
        [SerializeField] private Renderer _inlay;
        [SerializeField] private Light _waystoneLight;
        [SerializeField] private ParticleSystem _motes;
        [SerializeField] private GameObject _countdown;
        [SerializeField] private Transform _countdownHead;
        [SerializeField] private LineRenderer[] _riftRunes = Array.Empty<LineRenderer>();
        [SerializeField] private SimRunner _runner;
        /// <summary>
        /// Rest pose captured in Initialize. Animate always offsets from these values, never from
        /// the current transform, so motion never accumulates.
        /// </summary>
        private Vector3 _crystalRest;
        private Quaternion _crystalRestRotation;
        private Vector3 _crystalRestScale;
        private Renderer _crystalSurface;
        private Light _crystalLight;
        private MaterialPropertyBlock _crystalBlock;
        private float _crystalGlow;
        private float _crystalLightIntensity;
        private float _countdownFill;
        private Color _crystalHoney;
        private Color[] _runeColors;
        private MaterialPropertyBlock[] _runeBlocks;
        /// <summary>
        /// _visualCharge trails _countdownFill, and _spinSpeed trails the target spin rate, both
        /// through SmoothDamp. The velocity fields are SmoothDamp's carried state.
        /// </summary>
        private float _visualCharge;
        private float _chargeVelocity;
        private float _spinAngle;
        private float _spinSpeed;
        private float _spinAcceleration;
        /// <summary>
        /// 97 vertex pairs, one outer and one inner, bound the 96 quads of the countdown ring, with
        /// two triangles per quad.
        /// </summary>
        private readonly Vector3[] _vertices = new Vector3[194];
        private readonly Vector2[] _uv = new Vector2[194];
        private readonly int[] _triangles = new int[96 * 6];
        private Mesh _arc;
        private Material _inlayMaterial;
        /// <summary>
        /// Null until the first SetRole, so the call from Initialize always applies, even for Solo.
        /// </summary>
        private HubRole? _role;
        private bool _initialized;
        /// <summary>
        /// -1 means no arc is drawn, so the next nonzero fill always rebuilds the mesh.
        /// </summary>
        private float _drawnFill = -1f;

        public void Configure(Transform crystal, Cloth[] cloth, Light[] lanterns, Renderer inlay,
            Light waystoneLight, ParticleSystem motes, GameObject countdown, Transform countdownHead,
            LineRenderer[] riftRunes = null)
        {
            _crystal = crystal; _cloth = cloth; _lanterns = lanterns; _inlay = inlay;
            _waystoneLight = waystoneLight; _motes = motes; _countdown = countdown;
            _countdownHead = countdownHead; _riftRunes = riftRunes ?? Array.Empty<LineRenderer>();
        }

        public void Bind(SimRunner runner) { _runner = runner; }

        private void Initialize()
        {
            // Runs once, and only after the crystal is assigned. LateUpdate calls it again, so
            // references set through Configure after Awake still get initialised.
            if (_initialized || _crystal == null) return;
            _initialized = true;
            _crystalRest = _crystal.position;
            _crystalRestRotation = _crystal.localRotation;
            _crystalRestScale = _crystal.localScale;
            // Locate the emissive surface by its material rather than by a scene path.
            Renderer[] renderers = _crystal.GetComponentsInChildren<Renderer>();
            foreach (Renderer renderer in renderers)
            {
                // The first renderer whose material has _GlowStrength becomes the glowing surface,
                // and Animate adds to its base glow and honey colour. Its existing property block
                // is read first, so the renderer's other per-renderer values are kept.
                if (renderer.sharedMaterial == null || !renderer.sharedMaterial.HasProperty("_GlowStrength"))
                    continue;
                _crystalSurface = renderer;
                _crystalGlow = renderer.sharedMaterial.GetFloat("_GlowStrength");
                _crystalHoney = renderer.sharedMaterial.GetColor("_Honey");
                _crystalBlock = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(_crystalBlock);
                break;
            }
            _crystalLight = _crystal.GetComponentInChildren<Light>();
            if (_crystalLight != null) _crystalLightIntensity = _crystalLight.intensity;
            _runeColors = new Color[_riftRunes.Length];
            _runeBlocks = new MaterialPropertyBlock[_riftRunes.Length];
            for (int i = 0; i < _riftRunes.Length; i++)
            {
                // Each rune's starting colour comes from its shared material. It is later
                // overridden only through a property block, so the material itself stays as it
                // was.
                _runeColors[i] = _riftRunes[i].sharedMaterial.GetColor("_BaseColor");
                _runeBlocks[i] = new MaterialPropertyBlock();
                _riftRunes[i].GetPropertyBlock(_runeBlocks[i]);
            }
            // A private mesh per flag: the wind deforms the vertices in place, and an
            // edit to a MeshFilter's shared mesh would deform every flag that shares it.
            foreach (Cloth flag in _cloth)
            {
                flag.Mesh = Instantiate(flag.Filter.sharedMesh);
                flag.Mesh.MarkDynamic();
                flag.Filter.sharedMesh = flag.Mesh;
                flag.Drawn = new Vector3[flag.Rest.Length];
            }
            _arc = new Mesh { name = "Live sanctuary countdown" };
            _arc.MarkDynamic();
            _countdown.GetComponent<MeshFilter>().sharedMesh = _arc;
            // Quad i joins vertices 2i and 2i+1 with the next pair, 2i+2 and 2i+3. This index list
            // never changes; only the vertex positions do.
            for (int i = 0; i < 96; i++)
            {
                int v = i * 2, t = i * 6;
                _triangles[t] = v; _triangles[t + 1] = v + 1; _triangles[t + 2] = v + 2;
                _triangles[t + 3] = v + 1; _triangles[t + 4] = v + 3; _triangles[t + 5] = v + 2;
            }
            // The inlay gets a material instance of its own, released in OnDestroy.
            _inlayMaterial = new Material(_inlay.sharedMaterial);
            _inlay.sharedMaterial = _inlayMaterial;
            // Starts as Solo with no countdown: the inlay is hidden, the waystone light is off,
            // the motes are stopped and the ring is inactive.
            SetRole(HubRole.Solo);
            SetCountdown(0f);
        }

        private void Awake()
        {
            Initialize();
        }

        private void LateUpdate()
        {
            Initialize();
            if (!_initialized) return;
            SimWorld world = _runner?.Loop?.World;
            HubState hub = world?.Hub;
            // Fill is nonzero only while the hub counts down for zone 0. It is one minus the gap
            // between CountdownEndTick and WarningTick, taken as a fraction of the full vote
            // countdown in ticks and clamped to 0..1.
            float fill = hub != null && hub.Counting && hub.VotedZone == 0
                ? 1f - Mathf.Clamp01((hub.CountdownEndTick - _runner.Loop.WarningTick) / Tuning.Ticks(Tuning.VoteCountdownSeconds))
                : 0f;
            SetCountdown(fill);
            Animate(Time.time, Time.deltaTime);
        }

        public void SetRole(HubRole role)
        {
            // A repeated call with the same role does nothing, and without an inlay nothing is
            // configured.
            if (_inlay == null || _role == role) return;
            _role = role;
            // Any role but Solo turns on the inlay, the waystone light and the motes.
            bool chosen = role != HubRole.Solo;
            _inlay.enabled = chosen;
            _waystoneLight.enabled = chosen;
            // Host takes the gold a quarter of the way from its deepened shade back to full gold;
            // other roles take a fixed blue. The core is that hue, lightened 30% toward white for
            // non-hosts. Core and ember are both scaled above 1, with alpha reset to 1.
            Color hue = role == HubRole.Host
                ? Color.Lerp(ElementPalette.Deepened(HubLook.HostGold), HubLook.HostGold, 0.25f)
                : new Color(0.18f, 0.55f, 1f);
            var block = new MaterialPropertyBlock();
            Color core = role == HubRole.Host ? hue : Color.Lerp(hue, Color.white, 0.3f);
            core *= 1.5f; core.a = 1f;
            Color ember = role == HubRole.Host ? ElementPalette.Deepened(HubLook.HostGold) : hue;
            ember *= 1.3f; ember.a = 1f;
            Color glow = hue; glow.a = 0.55f;
            block.SetColor("_Core", core);
            block.SetColor("_Color", ember);
            block.SetColor("_Glow", glow);
            block.SetColor("_Crust", new Color(0.12f, 0.14f, 0.16f, 0.22f));
            _inlay.SetPropertyBlock(block);
            _waystoneLight.color = hue;
            _waystoneLight.intensity = chosen ? 2.1f : 0f;
            ParticleSystem.MainModule main = _motes.main;
            main.startColor = new Color(hue.r, hue.g, hue.b, 0.9f);
            ParticleSystem.EmissionModule emission = _motes.emission;
            emission.rateOverTime = chosen ? 24f : 0f;
            // StopEmittingAndClear also removes motes already in the air, so a Solo hub shows none
            // at once.
            if (chosen)
            {
                if (!_motes.isPlaying) _motes.Play();
            }
            else _motes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        private static Vector3 Wind(Vector3 point, Cloth flag, float seconds)
        {
            // Exposure is 0 at and above 4.45 over the flag origin and reaches 1 at 2.7 below that
            // line; it is then squared. This keeps the top pinned while the lower cloth swings
            // most: a point 1.35 below the line gets 0.5, squared to 0.25. The sideways wave's
            // phase shifts along x, so a ripple travels across the flag.
            float exposure = Mathf.Clamp01((flag.Origin.y + 4.45f - point.y) / 2.7f);
            exposure *= exposure;
            return point + new Vector3(Mathf.Sin(seconds * 0.8f + flag.Phase) * 0.05f, 0f,
                Mathf.Sin(seconds * 1.1f + (point.x - flag.Origin.x) * 3f + exposure * 2f + flag.Phase)
                * 0.15f) * exposure;
        }

        private void Animate(float seconds, float deltaSeconds = -1f)
        {
            // Target spin in degrees per second, added to the angle below. It is 45 when the
            // countdown starts and rises with fill squared to 720 at full; at fill 0.5 it is 45 +
            // 675 × 0.25 = 213.75.
            float rpm = _countdownFill > 0f ? 45f + 675f * _countdownFill * _countdownFill : 0f;
            if (deltaSeconds > 0f)
            {
                // Smoothing times are shorter while counting, so the crystal follows a rising fill
                // quickly and eases down slowly once the countdown stops.
                _visualCharge = Mathf.SmoothDamp(_visualCharge, _countdownFill, ref _chargeVelocity,
                    _countdownFill > 0f ? 0.08f : 0.3f, float.PositiveInfinity, deltaSeconds);
                _spinSpeed = Mathf.SmoothDamp(_spinSpeed, rpm, ref _spinAcceleration,
                    _countdownFill > 0f ? 0.12f : 0.4f, float.PositiveInfinity, deltaSeconds);
                _spinAngle = Mathf.Repeat(_spinAngle + _spinSpeed * deltaSeconds, 360f);
            }
            else if (deltaSeconds < 0f)
            {
                // A negative delta, the default, snaps to the fill with no smoothing; a zero delta
                // changes no smoothed state. The snapped angle is the spin built up if fill had
                // risen linearly over the whole countdown: integrating 45 + 675f² over T seconds
                // gives T(45f + 225f³).
                _visualCharge = _countdownFill;
                _chargeVelocity = 0f;
                _spinSpeed = rpm;
                _spinAcceleration = 0f;
                _spinAngle = (float)Tuning.VoteCountdownSeconds * (45f * _countdownFill + 225f * Mathf.Pow(_countdownFill, 3f));
            }
            float seizure = _visualCharge;
            // strobe runs between 0 and 1 and completes VoteCountdownSeconds cycles as the charge
            // goes from 0 to 1.
            float strobe = 0.5f - 0.5f * Mathf.Cos(seizure * (float)Tuning.VoteCountdownSeconds * 6.28318530718f);
            // The idle bob shrinks from 0.1 to 0.04 as charge grows, while the crystal lifts up to
            // 0.18 above rest.
            _crystal.position = _crystalRest + Vector3.up *
                (Mathf.Sin(seconds * 1.05f) * Mathf.Lerp(0.1f, 0.04f, seizure) + seizure * 0.18f);
            _crystal.localRotation = _crystalRestRotation * Quaternion.Euler(0f, _spinAngle, 0f);
            _crystal.localScale = _crystalRestScale * (1f + Mathf.Sin(seconds * 1.1f) * 0.012f + seizure * (0.04f + strobe * 0.008f));
            if (_crystalSurface != null)
            {
                // Glow and honey rise on top of the recorded base values. At full charge the glow
                // gains 3.2 plus the strobe term, and honey is multiplied by 2.5.
                _crystalBlock.SetFloat("_GlowStrength", _crystalGlow + Mathf.Pow(seizure, 1.4f) * 3.2f + seizure * strobe * 0.1f);
                _crystalBlock.SetColor("_Honey", _crystalHoney * (1f + seizure * 1.5f));
                _crystalSurface.SetPropertyBlock(_crystalBlock);
            }
            if (_crystalLight != null)
                _crystalLight.intensity = _crystalLightIntensity + seizure * (2f + strobe * 0.1f);
            for (int i = 0; i < _riftRunes.Length; i++)
            {
                // Runes shift from their own colour toward a colour with channels above 1, on the
                // same charge-to-the-1.4 curve as the glow.
                Color rune = Color.Lerp(_runeColors[i], new Color(6f, 3.2f, 0.8f), Mathf.Pow(seizure, 1.4f));
                rune.a = 1f;
                _runeBlocks[i].SetColor("_BaseColor", rune);
                _riftRunes[i].SetPropertyBlock(_runeBlocks[i]);
            }
            foreach (Cloth flag in _cloth)
            {
                // Each vertex is recomputed from its rest position every frame, so wind offsets
                // never build up. The trims read vertices 0 and 12 of every block of 13, over 17
                // blocks. Rest therefore needs at least 221 entries, and Trim needs two line
                // renderers of at least 17 positions each.
                for (int i = 0; i < flag.Rest.Length; i++) flag.Drawn[i] = Wind(flag.Rest[i], flag, seconds);
                flag.Mesh.vertices = flag.Drawn;
                for (int side = 0; side < 2; side++)
                    for (int i = 0; i < 17; i++) flag.Trim[side].SetPosition(i, Wind(flag.Rest[i * 13 + side * 12], flag, seconds));
                for (int i = 0; i < flag.Glyph.Length; i++) flag.Emblem.SetPosition(i, Wind(flag.Glyph[i], flag, seconds));
            }
            for (int i = 0; i < _lanterns.Length; i++)
                _lanterns[i].intensity = 4f * (0.95f + 0.1f * Mathf.Sin(seconds * 0.65f + i * 1.7f));
            if (_waystoneLight.enabled)
                _waystoneLight.intensity = 2.1f * (1f + 0.14f * Mathf.Sin(seconds * 0.85f));
        }

        /// <summary>
        /// Per-flag data. Rest, Origin, Glyph and Phase come from the scene; Mesh and Drawn are
        /// built in Initialize and are not serialised.
        /// </summary>
        [Serializable]
        public sealed class Cloth
        {
            public MeshFilter Filter;
            // The flag's mesh vertices and its glyph lines: both drift with the wind.
            public Vector3[] Rest;
            public Vector3 Origin;
            public LineRenderer[] Trim;
            public LineRenderer Emblem;
            public Vector3[] Glyph;
            public float Phase;
            [NonSerialized] public Mesh Mesh;
            [NonSerialized] public Vector3[] Drawn;
        }

        public void SetCountdown(float fill)
        {
            // The ring shows only for a fill above 0. A fill within Mathf.Approximately of the
            // drawn one skips the rebuild.
            fill = Mathf.Clamp01(fill);
            _countdownFill = fill;
            _countdown.SetActive(fill > 0f);
            if (fill <= 0f) { _drawnFill = -1f; return; }
            if (_arc == null || Mathf.Approximately(fill, _drawnFill)) return;
            _drawnFill = fill;
            for (int i = 0; i <= 96; i++)
            {
                // The arc starts at +z (angle π/2) and turns toward +x as the angle falls,
                // covering that fill of a full turn between radii 2.43 and 2.07. U is the angle
                // times 2.25, the arc length along the 2.25 midline, so the texture keeps its
                // spacing at any fill.
                float angle = Mathf.PI / 2f - fill * Mathf.PI * 2f * i / 96f;
                Vector3 radial = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                _vertices[i * 2] = radial * 2.43f;
                _vertices[i * 2 + 1] = radial * 2.07f;
                _uv[i * 2] = new Vector2(angle * 2.25f, 0f);
                _uv[i * 2 + 1] = new Vector2(angle * 2.25f, 1f);
            }
            _arc.vertices = _vertices; _arc.uv = _uv; _arc.triangles = _triangles; _arc.RecalculateBounds();
            // The head sits at the arc's end on the midline, just above the ring. At fill 0.25 the
            // end angle is 0, so the head is at (2.25, 0.004, 0).
            float headAngle = Mathf.PI / 2f - fill * Mathf.PI * 2f;
            _countdownHead.localPosition = new Vector3(Mathf.Cos(headAngle) * 2.25f, 0.004f, Mathf.Sin(headAngle) * 2.25f);
        }

        public void Sample(float seconds, HubRole role, float fill, float deltaSeconds = -1f)
        {
            // Sets role, fill and pose directly from the arguments. The default negative delta
            // snaps the smoothed charge and spin to the given fill.
            Initialize();
            SetRole(role);
            SetCountdown(fill);
            Animate(seconds, deltaSeconds);
        }

        private void OnDestroy()
        {
            // Releases the meshes and the material made in Initialize.
            if (_cloth != null)
                foreach (Cloth flag in _cloth)
                    Release(flag.Mesh);
            Release(_arc);
            Release(_inlayMaterial);
        }

        private static void Release(UnityEngine.Object value)
        {
            // Destroy is for play mode; in edit mode the objects are destroyed immediately.
            if (value == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(value);
            else UnityEngine.Object.DestroyImmediate(value);
        }
    }
}
