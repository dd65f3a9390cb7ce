/*
 * Breaks a Hound's visible meshes into pieces at death and plays them as a short, repeatable
 * explosion. The constructor cuts each enabled, non-outline mesh with ForgeBreak.Cut, gives each
 * piece a seeded outward and upward launch, spin and lifetime, and adds a point light and, when an
 * arc material is available, seven lightning arcs from the body centre to pieces. Draw takes the
 * seconds since death, steps the physics in fixed 1/120 s steps up to it, then sets scale,
 * shading, light and arcs from that time. Destroy frees the piece meshes and the host.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Conflux.Presentation
{
    public sealed class HoundDeathShatter
    {
        public static readonly Color FlashColour = new(1.5f, 0.95f, 3.2f, 1f);
        public static readonly Color CrackColour = new(1.4f, 0.6f, 3.4f, 1f);
        public const float Cell = 1f, LifeMax = 2.5f,
            LifeMin = 1.7f, FlashSeconds = 1.1f, ArcSeconds = 0.5f,
            LightSeconds = 0.55f;
        public const int ArcCount = 7;
        /// <summary>
        /// A fixed step makes the fall independent of frame rate.
        /// </summary>
        private const float Step = 1f / 120f;
        private const float Gravity = 19f;
        /// <summary>
        /// Ground height for bounces, also the smallest divisor when normalising piece height.
        /// </summary>
        private const float Floor = 0.1f;
        private sealed class Chunk
        {
            public Transform T; public Mesh Mesh; public Renderer R;
            public bool Beam; public float BeamIntensity;
            public Vector3 Velocity, Spin;
            public float Life, Scale = 1; public int Bounces;
        }
        private readonly GameObject _host;
        private readonly List<Chunk> _chunks = new();
        private readonly MaterialPropertyBlock _block = new();
        private readonly BoltLines[] _arcs;
        private readonly int[] _arcTargets;
        private readonly Light _light;
        private readonly Vector3 _centre;
        /// <summary>
        /// _simulated is how far physics has been stepped; _nextJag is when the arcs next get new
        /// jagged shapes.
        /// </summary>
        private float _simulated, _nextJag;
        private bool _arcsHidden;
        public GameObject Host => _host;
        public int Pieces => _chunks.Count;

        public HoundDeathShatter(HoundRig rig, Transform parent, EffectLibrary effects,
            CastBursts sharedCasts = null, GroundMarks sharedMarks = null)
        {
            _host = new GameObject("Hound death shatter");
            _host.transform.SetParent(parent, false);
            List<MeshRenderer> parts = new();
            foreach (MeshRenderer renderer in rig.GetComponentsInChildren<MeshRenderer>(false))
                if (renderer.enabled
                    && !renderer.name.StartsWith("OutlineHull")
                    && renderer.TryGetComponent(out MeshFilter filter)
                    && filter.sharedMesh != null)
                    parts.Add(renderer);
            // Fallback used when no renderer qualifies: a unit cube one unit above the rig.
            Bounds bounds = new Bounds(rig.transform.position + Vector3.up, Vector3.one);
            for (int i = 0; i < parts.Count; i++)
                if (i == 0) bounds = parts[i].bounds;
                else bounds.Encapsulate(parts[i].bounds);
            _centre = bounds.center;
            // Fixed seed, so every shatter spreads the same way.
            System.Random rng = new(7411);
            foreach (MeshRenderer renderer in parts)
            {
                Mesh source = renderer.GetComponent<MeshFilter>().sharedMesh;
                bool beam = renderer.sharedMaterial != null
                    && renderer.sharedMaterial.shader.name == "Conflux/Beam";
                foreach (ForgeBreak.Part piece in ForgeBreak.Cut(source,
                    renderer.transform.localToWorldMatrix, Cell))
                {
                    GameObject go = new GameObject("HoundPiece");
                    go.transform.SetParent(_host.transform, false);
                    go.transform.position = piece.Centre;
                    go.AddComponent<MeshFilter>().sharedMesh = piece.Mesh;
                    MeshRenderer r = go.AddComponent<MeshRenderer>();
                    r.sharedMaterials = renderer.sharedMaterials;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
                    // Pieces fly horizontally away from the centre; one almost directly above or
                    // below it gets a random heading, and each heading is turned by up to 25
                    // degrees.
                    Vector3 radial = piece.Centre - _centre;
                    radial.y = 0;
                    radial = radial.sqrMagnitude > 1e-3f ? radial.normalized
                        : Quaternion.Euler(0, Spread(0, 360, ref rng), 0) * Vector3.forward;
                    radial = Quaternion.Euler(0, Spread(-25, 25, ref rng), 0) * radial;
                    // 0 at the bottom of the body, 1 at the top; higher pieces gain up to 2 more
                    // units of upward speed.
                    float height = Mathf.Clamp01((piece.Centre.y - bounds.min.y)
                        / Mathf.Max(Floor, bounds.size.y));
                    // Beam pieces keep their material intensity so the flash can scale it; spin is
                    // 220 to 720 degrees a second and life 1.7 to 2.5 seconds.
                    _chunks.Add(new Chunk
                    {
                        T = go.transform, Mesh = piece.Mesh, R = r,
                        Beam = beam,
                        BeamIntensity = beam
                            && renderer.sharedMaterial.HasProperty("_Intensity")
                            ? renderer.sharedMaterial.GetFloat("_Intensity") : 1,
                        Velocity = radial * Spread(2.6f, 7, ref rng)
                            + Vector3.up * (Spread(3, 6.5f, ref rng) + 2 * height),
                        Spin = new Vector3(Spread(-1, 1, ref rng), Spread(-1, 1, ref rng),
                            Spread(-1, 1, ref rng)).normalized * Spread(220, 720, ref rng),
                        Life = Spread(LifeMin, LifeMax, ref rng)
                    });
                }
            }

            GameObject flare = new GameObject("Hound death flare");
            flare.transform.SetParent(_host.transform, false);
            flare.transform.position = _centre + Vector3.up * 1.2f;
            _light = flare.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.color = new Color(0.72f, 0.45f, 1f);
            _light.range = 11f;
            _light.intensity = 0;
            if (effects != null)
            {
                HoundStormEffects storm = new HoundStormEffects(_host.transform, effects,
                    sharedCasts, sharedMarks);
                storm.Landing(Conflux.Game.SimSpace.ToSim(rig.transform.position), 3.4F);
                storm.Charge(_centre, 1f);
                if (effects.ArcMaterial != null)
                {
                    // Each arc is tied to a random piece index, taken modulo the piece count when
                    // drawn.
                    _arcs = new BoltLines[ArcCount];
                    _arcTargets = new int[ArcCount];
                    for (int i = 0; i < ArcCount; i++)
                    {
                        _arcs[i] = new BoltLines(_host.transform, effects.ArcMaterial,
                            effects.ArcHalo, 11, 1, 5);
                        _arcTargets[i] = _chunks.Count > 0 ? rng.Next(_chunks.Count) : 0;
                    }
                }
            }
            // Forces the first Draw to build new arc shapes.
            _nextJag = float.NegativeInfinity;
            Draw(0);
        }

        public void Draw(float since)
        {
            if (_host == null) return;
            // Physics only moves forward; an earlier time leaves pieces where they are.
            while (_simulated + Step <= since) { Advance(Step); _simulated += Step; }
            // Squared falloff: 0.25 at 0.55 s, 0 from 1.1 s on.
            float flash = Mathf.Clamp01(1 - since / FlashSeconds);
            flash *= flash;
            foreach (Chunk chunk in _chunks)
            {
                if (chunk.T == null) continue;
                float remaining = chunk.Life - since;
                bool alive = remaining > 0;
                if (chunk.T.gameObject.activeSelf != alive) chunk.T.gameObject.SetActive(alive);
                if (!alive) continue;
                // Pieces shrink over the last LightSeconds of life; with life 2.0, at 1.725 s the
                // ratio is 0.5 and SmoothStep gives half size.
                chunk.T.localScale = Vector3.one * (chunk.Scale
                    * Mathf.SmoothStep(0, 1, Mathf.Clamp01(remaining / LightSeconds)));
                // Beam pieces glow at three times their intensity at death, dropping to 0.4 times;
                // others get a flash tint and a crack value from 1.0 down to 0.55.
                chunk.R.GetPropertyBlock(_block);
                if (chunk.Beam)
                    _block.SetFloat("_Intensity", chunk.BeamIntensity * (0.4f + 2.6f * flash));
                else
                {
                    _block.SetColor("_FlashColor", FlashColour);
                    _block.SetFloat("_FlashAmount", 0.5f * flash);
                    _block.SetColor("_CrackColor", CrackColour);
                    _block.SetFloat("_Crack", LightSeconds + 0.45f * flash);
                }
                chunk.R.SetPropertyBlock(_block);
            }
            // Strength falls from 9 to 0 with the square of the remaining light time.
            if (_light != null)
                _light.intensity = since < LightSeconds
                    ? 9 * (1 - since / LightSeconds) * (1 - since / LightSeconds) : 0;
            if (_arcs != null && since < ArcSeconds && _chunks.Count > 0)
            {
                // Arcs get new shapes every 0.05 s, or when time jumps back more than 0.1 s; in
                // between they follow the moving pieces.
                bool rejag = since >= _nextJag || since < _nextJag - 0.1f;
                if (rejag) _nextJag = since + 0.05f;
                Color arc = Lightning.Fading(Lightning.Glow, since / ArcSeconds);
                for (int i = 0; i < _arcs.Length; i++)
                {
                    Transform part = _chunks[_arcTargets[i] % _chunks.Count].T;
                    if (part == null) continue;
                    if (rejag)
                        _arcs[i].Jag(_centre, part.position, 0.35f, ArcSeconds);
                    else
                        _arcs[i].Follow(_centre, part.position);
                    // Width halves from 0.16 to 0.08 over the arc time.
                    _arcs[i].Show(0.16f * (1 - 0.5f * since / ArcSeconds), arc);
                }
                _arcsHidden = false;
            }
            else if (_arcs != null && !_arcsHidden)
            {
                // The flag limits this to one Hide per arc.
                foreach (BoltLines bolt in _arcs) bolt.Hide();
                _arcsHidden = true;
            }
        }

        /// <summary>
        /// First two landings bounce, keeping 0.55 of horizontal speed, 38% then 18% of vertical
        /// speed and half the spin; landing at 8 down gives 3.04 up. After that pieces slide,
        /// losing 4·dt of horizontal speed per step.
        /// </summary>
        private void Advance(float dt)
        {
            foreach (Chunk chunk in _chunks)
            {
                if (chunk.T == null) continue;
                chunk.Velocity += Vector3.down * (Gravity * dt);
                Vector3 next = chunk.T.position + chunk.Velocity * dt;
                // Read before this step's bounce, so slowed spin starts the step after the second
                // bounce.
                bool settled = chunk.Bounces >= 2;
                if (next.y < Floor)
                {
                    next.y = Floor;
                    if (chunk.Bounces < 2)
                    {
                        chunk.Velocity = new Vector3(
                            chunk.Velocity.x * LightSeconds,
                            Mathf.Abs(chunk.Velocity.y) * (chunk.Bounces == 0 ? 0.38f : 0.18f),
                            chunk.Velocity.z * LightSeconds);
                        chunk.Spin *= 0.5f;
                        chunk.Bounces++;
                    }
                    else
                        chunk.Velocity = new Vector3(
                            chunk.Velocity.x * Mathf.Max(0, 1 - 4 * dt), 0,
                            chunk.Velocity.z * Mathf.Max(0, 1 - 4 * dt));
                }
                chunk.T.position = next;
                chunk.T.Rotate(chunk.Spin * (dt * (settled ? 0.15f : 1)), Space.Self);
            }
        }

        /// <summary>
        /// Frees the meshes made for the pieces, then the host and everything under it.
        /// </summary>
        public void Destroy()
        {
            foreach (Chunk chunk in _chunks)
                if (chunk.Mesh != null)
                {
                    if (Application.isPlaying) Object.Destroy(chunk.Mesh);
                    else Object.DestroyImmediate(chunk.Mesh);
                }
            _chunks.Clear();
            if (_host != null)
            {
                if (Application.isPlaying) Object.Destroy(_host);
                else Object.DestroyImmediate(_host);
            }
        }

        /// <summary>
        /// Uniform value from a up to b.
        /// </summary>
        private static float Spread(float a, float b, ref System.Random rng)
            => a + (float)rng.NextDouble() * (b - a);
    }
}
