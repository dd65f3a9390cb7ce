/*
 * Builds two procedural props for the hound boss and animates them each frame. One is an open book
 * made of colliderless cube primitives. The other is an orb made of an optional particle gather
 * effect plus lightning-line rings. Both constructors build their hierarchy under a parent and
 * leave the root inactive. HoundOpenBook.Pose sets tilt, charge-based scale, cover spread and page
 * flutter from time and index, without changing the active state. HoundOrbVisual.Show activates
 * the orb, restarts its particles only on the first call after being hidden, and rebuilds every
 * ring each call until Hide deactivates it.
 */
using System;
using UnityEngine;

namespace Conflux.Presentation
{
    public sealed class HoundOpenBook
    {
        public readonly Transform Root;
        readonly Transform _left;
        readonly Transform _right;
        /// <summary>
        /// Six flutter pages filled as side*3+p, so indices 0–2 hang from the left hinge and 3–5
        /// from the right; Pose relies on i &lt; 3 meaning left.
        /// </summary>
        readonly Transform[] _leaves = new Transform[6];
        /// <summary>
        /// Scale at zero charge; Pose lerps from here to 0.78 as charge goes 0 to 1, so charge 0.5
        /// gives 0.73.
        /// </summary>
        public const float RestScale = 0.68f;

        public HoundOpenBook(Transform parent, int index, Material cover, Material pages,
            Material brass, Material ink)
        {
            Root = new GameObject("Charged archive volume " + (index + 1)).transform;
            Root.SetParent(parent, false);
            _left = new GameObject("Left leaf").transform;
            _left.SetParent(Root, false);
            _right = new GameObject("Right leaf").transform;
            _right.SetParent(Root, false);
            Part(Root, "Bound spine", new Vector3(0, -0.055f, 0), new Vector3(0.12f, 0.19f, 1.15f), cover);
            for (int side = 0; side < 2; side++)
            {
                // Mirrors every x offset, putting left-side parts at negative x from the spine and
                // right-side parts at positive x.
                float sign = side == 0 ? -1 : 1;
                var hinge = side == 0 ? _left : _right;
                Part(hinge, "Cover", new Vector3(sign * 0.43f, -0.08f, 0),
                    new Vector3(0.9f, 0.055f, 1.16f), cover);
                Part(hinge, "Parchment block", new Vector3(sign * 0.42f, -0.012f, 0),
                    new Vector3(0.79f, 0.085f, 1.05f), pages);
                for (int corner = 0; corner < 2; corner++)
                    Part(hinge, "Brass corner", new Vector3(sign * 0.8f, -0.044f,
                        corner == 0 ? -0.49f : 0.49f), new Vector3(0.13f, 0.03f, 0.13f), brass);
                for (int p = 0; p < 3; p++)
                {
                    var leaf = new GameObject("Fluttering page " + p).transform;
                    leaf.SetParent(hinge, false);
                    // Each page sits 0.012 above the previous one, so p = 2 (at 0.059) is the top
                    // page, and only it gets ink lines.
                    leaf.localPosition = new Vector3(0, 0.035f + p * 0.012f, 0);
                    Part(leaf, "Page", new Vector3(sign * 0.41f, 0, 0), new Vector3(0.78f, 0.012f, 1.025f), pages);
                    // Five ink lines spaced 0.13 along z from -0.31 to 0.21, alternating width 0.5
                    // and 0.41 via line % 2.
                    if (p == 2)
                        for (int line = 0; line < 5; line++)
                            Part(leaf, "Ink line", new Vector3(sign * 0.43f, 0.011f,
                                -0.31f + line * 0.13f), new Vector3(0.5f - (line % 2) * 0.09f, 0.008f, 0.018f), ink);
                    _leaves[side * 3 + p] = leaf;
                }
            }
            Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// A shared flutter term sin(time*3.4 + index*1.7) drives pitch (19 ± 3) and roll (±5). Yaw
        /// spreads volumes 61° apart per index plus a slow ±9° sway. Pose reuses the same phase for
        /// the covers, so cover spread and tilt move in step.
        /// </summary>
        public static Quaternion Rotation(float time, int index) =>
            Quaternion.Euler(19 + Mathf.Sin(time * 3.4f + index * 1.7f) * 3,
                20 + index * 61 + Mathf.Sin(time * 0.8f + index) * 9,
                Mathf.Sin(time * 3.4f + index * 1.7f) * 5);

        public void Pose(float time, int index, float charge)
        {
            float flutter = Mathf.Sin(time * 3.4f + index * 1.7f);
            Root.rotation = Rotation(time, index);
            Root.localScale = Vector3.one * Mathf.Lerp(RestScale, 0.78f, charge);
            // Covers open symmetrically at ±17° about z, swinging a further 3° either way with the
            // flutter.
            _left.localRotation = Quaternion.Euler(0, 0, -17 - flutter * 3);
            _right.localRotation = Quaternion.Euler(0, 0, 17 + flutter * 3);
            for (int i = 0; i < _leaves.Length; i++)
            {
                float sign = i < 3 ? -1 : 1;
                // Lift has a fixed base of 3, 6 or 9° by stack position plus a swing from 0 up to
                // 3 + 6*charge. Example: i = 4 at charge 1 has base 6 and amplitude 9, so it moves
                // between 6° and 15°.
                float lift = 3 + (i % 3) * 3 + (3 + charge * 6) * (0.5f + 0.5f * Mathf.Sin(time * (6 + i % 3) + i * 1.3f));
                _leaves[i].localRotation = Quaternion.Euler(0, 0, sign * lift);
            }
        }

        static void Part(Transform parent, string name, Vector3 at, Vector3 scale, Material material)
        {
            var piece = GameObject.CreatePrimitive(PrimitiveType.Cube);
            var oldCollider = piece.GetComponent<Collider>();
            // Destroy is deferred and only usable in play mode, so edit-mode construction needs
            // DestroyImmediate.
            if (Application.isPlaying) UnityEngine.Object.Destroy(oldCollider);
            else UnityEngine.Object.DestroyImmediate(oldCollider);
            piece.name = name; piece.transform.SetParent(parent, false);
            piece.transform.localPosition = at; piece.transform.localScale = scale;
            // sharedMaterial assigns the given material directly rather than creating a
            // per-renderer copy.
            piece.GetComponent<Renderer>().sharedMaterial = material;
        }
    }

    public sealed class HoundOrbVisual
    {
        public readonly Transform Root;
        readonly GameObject _gather;
        readonly LineRenderer[] _rings = new LineRenderer[3];
        /// <summary>
        /// 25 points so that n/24 runs from 0 to 1 and the last point repeats the first, closing
        /// the ring; one scratch buffer is reused for every ring.
        /// </summary>
        readonly Vector3[] _points = new Vector3[25];

        public HoundOrbVisual(Transform parent, HoundStormEffects storm, Material lightning)
        {
            Root = new GameObject("Hound bouncing lightning orb").transform;
            Root.SetParent(parent, false);
            // ChargeOrb may return null, in which case the orb is only its filament rings.
            _gather = storm.ChargeOrb();
            if (_gather != null)
            {
                _gather.transform.SetParent(Root, false);
                _gather.transform.localScale = Vector3.one
                    * (float)(Conflux.Sim.HoundRules.OrbRadius * Conflux.Sim.SimScalar.Half);
                _gather.SetActive(true);
            }
            // Without a lightning material the ring slots stay null, and Show skips them.
            if (lightning != null)
                for (int i = 0; i < _rings.Length; i++)
                    _rings[i] = Lightning.Line(Root, "Orb plasma filament", lightning, _points.Length);
            Root.gameObject.SetActive(false);
        }

        public void Show(Vector3 at, float time, int index, bool live)
        {
            // True only when the root was inactive before this call, so particles restart once per
            // appearance rather than every frame.
            bool shown = !Root.gameObject.activeSelf;
            Root.gameObject.SetActive(true); Root.position = at;
            if (shown && _gather != null)
                foreach (var particle in _gather.GetComponentsInChildren<ParticleSystem>(true)) particle.Play(true);
            // A live orb uses the full OrbRadius; otherwise the radius pulses between 0.76 and
            // 0.84 of it.
            float radius = (float)Conflux.Sim.HoundRules.OrbRadius
                * (live ? 1 : 0.8f + 0.04f * Mathf.Sin(time * 8 + index));
            for (int i = 0; i < _rings.Length; i++)
            {
                var ring = _rings[i]; if (ring == null) continue;
                // Each ring tumbles on its own axes, offset 61° and 73° per ring and 37° per orb
                // index, so rings don't overlap.
                var q = Quaternion.Euler(i * 61 + time * 93, i * 73 + time * 117, index * 37);
                for (int n = 0; n < _points.Length; n++)
                {
                    float a = n / 24f * Mathf.PI * 2;
                    // Floor(time*17) changes the ±4% jitter pattern in discrete steps about 17
                    // times a second, giving a flicker rather than a smooth wobble.
                    float jitter = 1 + 0.04f * Mathf.Sin(n * 11 + Mathf.Floor(time * 17) * 5 + index);
                    _points[n] = at + q * new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0) * radius * jitter;
                }
                ring.SetPositions(_points); ring.enabled = true;
                // Live orbs draw thicker filaments, 0.13 versus 0.075.
                ring.widthMultiplier = live ? 0.13f : 0.075f;
                ring.startColor = ring.endColor = Lightning.Glow;
            }
        }
        public void Hide() { if (Root != null) Root.gameObject.SetActive(false); }
    }
}
