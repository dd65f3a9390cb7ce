using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    // The Great Forging's cracks on the floor. Each chain of crack segments is meshed onto
    // six surfaces: a warning band at blast width with a rim, a molten core at burn width,
    // a glow along it, the char left behind with glints across it, and a bright head at the
    // end of each segment that is still growing.
    //
    // While arming, the band pulses, quickening as the cracks near going live. When they
    // burst the band and glow flare; once the cracks are gone the molten core and glow
    // cool off where they stand over FadeSeconds.
    public sealed class ForgingCracks
    {
        // The head is bright at the line and darker going back down the cut.
        public const float HeadLength = 1.8f;
        /// <summary>
        /// Alpha of the glow at the far end of a chain; the start of the chain is at 1.
        /// </summary>
        public const float TipGlow = 0.3f;
        public const float PulseSlowHz = 1.1f;
        public const float PulseFastHz = 9f;
        /// <summary>
        /// Seconds before going live at which the pulse starts to speed up from PulseSlowHz towards
        /// PulseFastHz.
        /// </summary>
        public const float PulseRampSeconds = 4f;

        readonly GameObject _root;
        readonly MeshRenderer _band, _bandRim, _molten, _glow, _head, _char, _glint;
        readonly Mesh _bandMesh, _moltenMesh, _glowMesh, _headMesh, _charMesh, _glintMesh;
        readonly MaterialPropertyBlock _block;

        readonly CrackRibbons.Builder _bandBuild = new CrackRibbons.Builder();
        readonly CrackRibbons.Builder _moltenBuild = new CrackRibbons.Builder();
        readonly CrackRibbons.Builder _glowBuild = new CrackRibbons.Builder();
        readonly CrackRibbons.Builder _headBuild = new CrackRibbons.Builder();
        readonly CrackRibbons.Builder _charBuild = new CrackRibbons.Builder();
        readonly CrackRibbons.Builder _glintBuild = new CrackRibbons.Builder();
        readonly List<float> _glintHalves = new List<float>();
        readonly List<Vec2> _points = new List<Vec2>();
        readonly List<float> _bandHalves = new List<float>();
        readonly List<float> _halves = new List<float>();
        readonly List<float> _alphas = new List<float>();
        /// <summary>
        /// Reused two-point buffers for the head strip. The far end of the head has alpha 1 and the
        /// back end has alpha 0.
        /// </summary>
        readonly List<Vec2> _headPoints = new List<Vec2>(2) { default(Vec2), default(Vec2) };
        readonly List<float> _headHalves = new List<float>(2) { 0, 0 };
        readonly List<float> _headAlphas = new List<float>(2) { 0, 1 };
        readonly List<Vector3> _tips = new List<Vector3>();
        float _phase;
        bool _built;
        public const float FadeSeconds = 1.2f;
        bool _burstSeen;
        /// <summary>
        /// Time.time at which the cracks were last seen gone after a burst. Negative infinity means
        /// no cooling is running.
        /// </summary>
        float _goneAt = float.NegativeInfinity;

        // One per growing segment, at its leading edge.
        public System.Collections.Generic.IReadOnlyList<Vector3> Tips { get { return _tips; } }

        public ForgingCracks(EffectLibrary effects, Transform parent)
        {
            _block = new MaterialPropertyBlock();
            _root = new GameObject("ForgingCracks");
            _root.transform.SetParent(parent, false);
            // Raised slightly above the floor so the strips don't flicker against it. Each surface
            // also takes its own small extra height so that the layers stack in order.
            _root.transform.position = new Vector3(0, 0.016f, 0);
            _band = CrackRibbons.Strip(_root.transform, "Band", CrackRibbons.Band(effects), 0f, out _bandMesh);
            // Reuses the band mesh, so the rim always covers exactly the same shape as the band.
            _bandRim = CrackRibbons.Twin(_root.transform, "BandRim", CrackRibbons.BandRim(effects), 0.0005f, _bandMesh);
            _molten = CrackRibbons.Strip(_root.transform, "Molten",
                effects != null ? HazardView.MoltenMaterial(effects.LavaCrust) : null, 0.003f, out _moltenMesh);
            _glow = CrackRibbons.Strip(_root.transform, "Glow", CrackRibbons.Glow(effects), 0.006f, out _glowMesh);
            _head = CrackRibbons.Strip(_root.transform, "Head", CrackRibbons.Glow(effects), 0.008f, out _headMesh);
            _char = CrackRibbons.Strip(_root.transform, "Char", CrackRibbons.Char(effects), 0.001f, out _charMesh);
            _glint = CrackRibbons.Strip(_root.transform, "Glint", CrackRibbons.Glint(effects), 0.0045f, out _glintMesh);
            _root.SetActive(false);
        }

        // True while there is anything to show.
        public bool Draw(SimWorld world, float tick, float fuse, float flash, bool bursting, float dt)
        {
            _tips.Clear();
            // A flash in [0, 1) means the burst flare is still running. Negative or infinite
            // values mean there is no flash.
            var burning = flash >= 0f && flash < 1f;

            _bandBuild.Clear(); _moltenBuild.Clear(); _glowBuild.Clear();
            _headBuild.Clear(); _charBuild.Clear(); _glintBuild.Clear();
            ClearChain();
            bool any = false;
            bool gap = false;
            var prev = default(Vec2);
            int born = int.MaxValue;
            // The scalar from raw 1<<31 is taken to be one half, so this turns burn width into a
            // half-width.
            var burnHalf = (float)(Tuning.GreatForgingBurnWidth * SimScalar.Half);
            var hazards = world.Hazards;
            for (int i = 0; i < hazards.Count; i++)
            {
                var hazard = hazards[i];
                if (hazard.Kind != HazardKind.DormantCrack) continue;
                // The earliest live tick over all cracks sets how fast the warning pulses.
                if (hazard.LiveTick < born) born = hazard.LiveTick;

                var delta = hazard.SegmentEnd - hazard.Position;
                var span = (float)delta.Length;
                float frac;
                // A segment of almost zero length would divide by zero, so it appears whole once
                // its appear tick is reached.
                if (span < 0.001f) frac = tick >= hazard.AppearTick ? 1f : 0f;
                else frac = Mathf.Clamp01(
                    (tick - hazard.AppearTick) * (float)Tuning.TickSeconds * (float)Tuning.GreatForgingGrowSpeed / span);
                // A segment that has not appeared yet breaks the chain, so the next segment starts
                // a fresh one.
                if (frac <= 0f) { Flush(false, burnHalf); gap = false; continue; }

                any = true;
                // A segment that starts where the last one ended continues the same chain.
                if (!gap || (prev - hazard.Position).LengthSquared > SimScalar.FromRaw(4294L))
                {
                    Flush(false, burnHalf);
                    Point(hazard.Position, (float)hazard.Radius, burnHalf);
                }
                Point(hazard.Position + delta * SimScalar.FromSingle(frac), (float)hazard.Radius, burnHalf);
                // A segment still growing ends its chain at the moving tip and gets a head. A
                // finished segment leaves the chain open for the next one.
                if (frac < 1f) { Flush(true, burnHalf); gap = false; }
                else { gap = true; prev = hazard.SegmentEnd; }
            }
            Flush(false, burnHalf);

            if (any) _goneAt = float.NegativeInfinity;
            else if (_built && _burstSeen && float.IsNegativeInfinity(_goneAt)) _goneAt = Time.time;
            var cooling = any ? 0f : Mathf.Clamp01((Time.time - _goneAt) / FadeSeconds);
            if (!any && (!_built || !_burstSeen || cooling >= 1f))
            {
                _root.SetActive(false);
                _built = false;
                _burstSeen = false;
                return false;
            }
            _root.SetActive(true);

            // The meshes are rebuilt only while cracks exist. While cooling, the last meshes stay
            // in place and only the tint fades.
            if (any)
            {
                _bandBuild.To(_bandMesh);
                _moltenBuild.To(_moltenMesh);
                _glowBuild.To(_glowMesh);
                _headBuild.To(_headMesh);
                _charBuild.To(_charMesh);
                _glintBuild.To(_glintMesh);
                _built = true;
            }

            if (!any)
            {
                // After the burst the cracks cool off where they stand.
                var fade = 1f - cooling;
                _band.enabled = false;
                _bandRim.enabled = false;
                _head.enabled = false;
                _char.enabled = false;
                _glint.enabled = false;
                // Brightness falls from FadeSeconds towards 0.35 along fade squared. For example,
                // halfway through cooling fade is 0.5, so brightness is about 0.56.
                CrackRibbons.Tint(_molten, _block, Mathf.Lerp(0.35f, FadeSeconds, fade * fade), fade);
                CrackRibbons.Tint(_glow, _block, 1.4f * fade * fade, fade);
                _molten.enabled = _molten.sharedMaterial != null;
                _glow.enabled = _glow.sharedMaterial != null;
                return true;
            }

            if (bursting)
            {
                // The burst: the band blinks and shifts towards the flare colour, and the
                // molten core and glow flare hotter while the flash lasts.
                _burstSeen = true;
                var flare = burning ? 1f - flash : 0f;
                // Multiplying by 0.45 and dividing by one third gives 1.35 blink cycles over the
                // whole flash.
                var blink = flash >= 0f && !float.IsInfinity(flash) ? flash * 0.45f : 0f;
                var live = 0.5f + 0.5f * Mathf.Cos(blink / 0.33333334f * Mathf.PI * 2f);
                var band = Color.Lerp(EnemyLook.TelegraphColour * (1.25f + 0.25f * live), ForgeLook.Flare * 2.2f, 0.5f * flare * flare);
                CrackRibbons.Paint(_band, _block, band, 0.75f + 0.2f * flare);
                PaintBandRim();
                CrackRibbons.Tint(_molten, _block, 1.6f + 0.8f * flare, 1f);
                CrackRibbons.Tint(_glow, _block, 1.5f + 0.25f * live + 1.6f * flare, 1f);
                _band.enabled = _band.sharedMaterial != null;
                _molten.enabled = _molten.sharedMaterial != null;
                _glow.enabled = _glow.sharedMaterial != null;
                _head.enabled = false;
                _char.enabled = false;
                _glint.enabled = false;
                return true;
            }

            _molten.enabled = false;
            _glow.enabled = false;
            _head.enabled = _head.sharedMaterial != null;
            // While arming, only the char, the glints, the band and the heads show; the molten core and glow
            // wait for the burst.
            CrackRibbons.Tint(_char, _block, 1f, 1f);
            // A flutter, not a light show: the floor reads as heat still leaving the rock for a moment before it settles.
            CrackRibbons.Tint(_glint, _block, 0.7f + 0.35f * (0.5f + 0.5f * Mathf.Sin(Time.time * 11f)), 1f);
            _char.enabled = _char.sharedMaterial != null;
            _glint.enabled = _glint.sharedMaterial != null;

            // The pulse quickens as the cracks near going live; with no live tick known it
            // runs at its slowest.
            var remaining = born == int.MaxValue
                ? PulseRampSeconds
                : Mathf.Max(0f, (born - tick) * (float)Tuning.TickSeconds);
            // With 4 seconds or more left, the pulse runs at 1.1 Hz. With 2 seconds left it runs
            // at about 5 Hz, and at 9 Hz when going live.
            var rate = Mathf.Lerp(PulseFastHz, PulseSlowHz, Mathf.Clamp01(remaining / PulseRampSeconds));
            // The phase is built up over time rather than taken from time times rate, so the wave
            // never jumps when the rate changes.
            _phase = Mathf.Repeat(_phase + dt * rate, 1f);
            var lifted = 0.5f + 0.5f * Mathf.Sin(_phase * Mathf.PI * 2f);
            // A higher fuse makes the pulse swing wider, from 35% of full at fuse 0 to all of it
            // at fuse 1.
            var weight = 0.35f + 0.65f * fuse;
            CrackRibbons.Paint(_band, _block, EnemyLook.TelegraphColour * (0.9f + 0.9f * lifted * weight), 0.55f + 0.25f * lifted + 0.2f * fuse);
            _band.enabled = _band.sharedMaterial != null;
            PaintBandRim();
            return true;
        }

        void PaintBandRim()
        {
            var rim = DangerLook.HostileRim * 1.3f;
            CrackRibbons.Paint(_bandRim, _block, rim, 1f);
            _bandRim.enabled = _bandRim.sharedMaterial != null;
        }

        void ClearChain()
        {
            _points.Clear();
            _bandHalves.Clear();
            _halves.Clear();
            _alphas.Clear();
        }

        void Point(Vec2 at, float blastHalf, float burnHalf)
        {
            _points.Add(at);
            _bandHalves.Add(blastHalf);
            _halves.Add(burnHalf);
            _alphas.Add(1f);
        }

        /// <summary>
        /// Turns the points gathered so far into strips on each builder, then empties the chain. A
        /// chain of fewer than two points is dropped.
        /// </summary>
        void Flush(bool growing, float burnHalf)
        {
            var count = _points.Count;
            if (count < 2) { ClearChain(); return; }

            // The band is added before the growing tip is narrowed, so the warning band keeps its
            // full width up to the tip.
            _bandBuild.Add(_points, _bandHalves, _alphas);
            if (growing)
            {
                // The growing end of the core narrows to 45% of the burn half-width, so the cut
                // tapers into its head.
                _halves[count - 1] = burnHalf * 0.45f;
            }
            _moltenBuild.Add(_points, _halves, _alphas);
            _charBuild.Add(_points, _halves, _alphas);
            _glintHalves.Clear();
            for (int i = 0; i < count; i++) _glintHalves.Add(_halves[i] * 0.32f);
            _glintBuild.Add(_points, _glintHalves, _alphas);
            // Brightest at the start of the chain, fading towards its end.
            for (int i = 0; i < count; i++) _alphas[i] = Mathf.Lerp(1f, TipGlow, (float)i / (count - 1));
            _glowBuild.Add(_points, _halves, _alphas);

            if (growing)
            {
                var tip = _points[count - 1];
                var back = _points[count - 2];
                var delta = tip - back;
                var length = (float)delta.Length;
                if (length > 0.001f)
                {
                    // The head covers at most HeadLength back from the tip. On a shorter last step
                    // it starts at the previous point.
                    _headPoints[0] = length > HeadLength ? tip - delta * SimScalar.FromSingle(HeadLength / length) : back;
                    _headPoints[1] = tip;
                    _headHalves[0] = burnHalf * 0.8f;
                    _headHalves[1] = burnHalf * 0.5f;
                    _headBuild.Add(_headPoints, _headHalves, _headAlphas);
                }
                _tips.Add(SimSpace.ToWorld(tip, 0f));
            }
            ClearChain();
        }

        public void Clear()
        {
            _tips.Clear();
            _built = false;
            _burstSeen = false;
            _goneAt = float.NegativeInfinity;
            if (_root != null) _root.SetActive(false);
        }

        public void Destroy()
        {
            foreach (var mesh in new[] { _bandMesh, _moltenMesh, _glowMesh, _headMesh, _charMesh, _glintMesh })
            {
                if (mesh != null) Object.Destroy(mesh);
            }
            if (_root != null) Object.Destroy(_root);
        }
    }
}
