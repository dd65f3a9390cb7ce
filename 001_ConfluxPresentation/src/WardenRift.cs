/*
 * Draws an opening and closing rift circle from four clones of a footprint renderer: a well disc,
 * a rim disc and two counter-rotating arcs. All four are painted through one shared
 * MaterialPropertyBlock. Create builds the parts, and Draw positions, scales and colours them from
 * a centre, an opening fraction, a time and a flare. The static Opening and Close turn an AI stage
 * and elapsed time into that opening fraction and flare. BeginIntro makes a self-driven instance
 * held in a static slot, which LateUpdate animates and then destroys after its close time.
 * TakeIntro empties that slot and can move the close time.
 */
using UnityEngine;
using UnityEngine.Rendering;
namespace Conflux.Presentation
{
    /// <summary>
    /// Warden's Corruption circle: this one OPENS. Three parts drawn on the
    /// footprint's material: the clear well, the rim with its hot edge, and
    /// two counter-rotating arcs that make the opening read as WHIRLING
    /// rather than simply getting bigger. Body opacity is exactly 1 while
    /// open.
    ///
    /// Create() builds a free-standing circle a caller drives through Draw();
    /// the Warden's opening can also grow into one by itself
    /// (BeginIntro/TakeIntro below).
    /// </summary>
    public sealed class WardenRift : MonoBehaviour
    {
        /// <summary>
        /// The one pending intro rift. BeginIntro replaces it, while TakeIntro, the end of the shut
        /// animation and OnDestroy clear it.
        /// </summary>
        private static WardenRift _intro;

        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int SizeId = Shader.PropertyToID("_Size");
        private static readonly int ProgressId = Shader.PropertyToID("_Progress");
        private static readonly int FillId = Shader.PropertyToID("_Fill");
        private static readonly int BodyId = Shader.PropertyToID("_Body");
        private static readonly int FlashId = Shader.PropertyToID("_Flash");
        private static readonly int FillModeId = Shader.PropertyToID("_FillMode");
        private static readonly int BeadId = Shader.PropertyToID("_Bead");
        private static readonly int PartId = Shader.PropertyToID("_Part");
        private static readonly int StripeId = Shader.PropertyToID("_Stripe");

        // The well's body and level, and the glow of the well and the rim.
        private const float WellBody = 0.28f;
        private const float WellLevel = 0.7f;
        private const float WellGlow = 1.6f;
        private const float RimGlow = 0.8f;

        private static readonly int BodyLevelId = Shader.PropertyToID("_BodyLevel");
        private static readonly int RingId = Shader.PropertyToID("_Ring");
        private static readonly int RimLevelId = Shader.PropertyToID("_RimLevel");
        private static readonly int ShapeId = Shader.PropertyToID("_Shape");
        private static readonly int ArcCosId = Shader.PropertyToID("_ArcCos");
        private static readonly int CornerId = Shader.PropertyToID("_Corner");
        private static readonly int RadiiId = Shader.PropertyToID("_Radii");
        private static readonly int CapsuleAId = Shader.PropertyToID("_CapsuleA");
        private static readonly int CapsuleBId = Shader.PropertyToID("_CapsuleB");
        private static readonly int CapsuleCId = Shader.PropertyToID("_CapsuleC");

        /// <summary>The rift at full size.</summary>
        public const float Radius = 3.1f;

        /// <summary>The self-driven circle's shut animation length: quick,
        /// so it reads as SLAMMING shut.</summary>
        public const float CloseSeconds = 0.45f;

        /// <summary>The close is ONE beat: the circle swells bright over the
        /// first share, then shrinks and disappears at the shut share; the
        /// flare approaches CloseFlarePeak just before the shut.</summary>
        public const float CloseSwellShare = 0.25f;
        public const float CloseShutShare = 0.9f;
        public const float CloseFlarePeak = 2.5f;

        /// <summary>How long a self-driven intro circle stays open after its
        /// swell when nothing takes it over.</summary>
        public const float IntroGiveUpSeconds = 3f;

        private const float Lift = 0.006f;

        private Renderer _well;
        private Renderer _rim;
        private Renderer _arcA;
        private Renderer _arcB;
        private MaterialPropertyBlock _block;
        /// <summary>
        /// Only self-driven circles animate themselves in LateUpdate; any other circle shows
        /// whatever the caller's last Draw set.
        /// </summary>
        private bool _selfDriven;
        private Conflux.Sim.Vec2 _centre;
        private float _born;
        private float _swellSeconds;
        private float _closeAt = float.PositiveInfinity;

        public static WardenRift Create(Renderer footprint, Transform parent, string name)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            var rift = go.AddComponent<WardenRift>();
            rift._block = new MaterialPropertyBlock();
            var material = footprint.sharedMaterial;
            var overlay = DangerLook.Queued(material, 3010);
            rift._well = rift.Part(footprint, "Well", material);
            rift._arcA = rift.Part(footprint, "SwirlA", overlay);
            rift._arcB = rift.Part(footprint, "SwirlB", overlay);
            rift._rim = rift.Part(footprint, "Rim", overlay);
            // An opening of zero disables all four renderers, so a new circle starts hidden until
            // it is drawn with an opening above 0.002.
            rift.Draw(Conflux.Sim.Vec2.Zero, 0f, 0f, 0f);
            return rift;
        }

        /// <summary>Starts a self-driven circle that swells open at the
        /// Warden's position; it closes by itself unless TakeIntro hands it
        /// a new close time.</summary>
        public static void BeginIntro(Renderer footprint, Conflux.Sim.Vec2 at, float swellSeconds)
        {
            // Swell times under half a second are refused, and nothing is created.
            if (footprint == null || swellSeconds < 0.5f) return;
            // Only one intro exists at a time: an older one is destroyed before the new one takes
            // the slot.
            if (_intro != null) Destroy(_intro.gameObject);
            var rift = Create(footprint, null, "WardenIntroRift");
            rift._selfDriven = true;
            rift._centre = at;
            rift._born = Time.time;
            rift._swellSeconds = swellSeconds;
            // Example: with a swell of 2 s starting at time 10, the circle begins shutting at 15
            // and is destroyed at 15.45.
            rift._closeAt = Time.time + swellSeconds + IntroGiveUpSeconds;
            _intro = rift;
        }

        /// <summary>Takes over the intro circle if it stands near the given
        /// point: it closes once the emergence is over.</summary>
        public static bool TakeIntro(Conflux.Sim.Vec2 at, float emergeSeconds)
        {
            var rift = _intro;
            // The slot is cleared even when the take fails, so a circle that is too far away keeps
            // its own give-up close and cannot be taken later.
            _intro = null;
            if (rift == null || Conflux.Sim.Vec2.Distance(rift._centre, at) > Conflux.Sim.SimScalar.FromRaw(26628796416L)) return false;
            // The close time is counted from now. After it passes, LateUpdate shuts the circle
            // over CloseSeconds.
            rift._closeAt = Time.time + emergeSeconds;
            return true;
        }

        private void LateUpdate()
        {
            if (!_selfDriven) return;
            float now = Time.time;
            // Eased from 0 at birth to 1 once the swell time has passed.
            float open = Ease((now - _born) / _swellSeconds);
            if (now > _closeAt)
            {
                float shut = (now - _closeAt) / CloseSeconds;
                if (shut >= 1f)
                {
                    if (_intro == this) _intro = null;
                    Destroy(gameObject);
                    return;
                }
                // The squared shut fraction keeps the circle wide at first: halfway through
                // CloseSeconds it is still at 0.75 of its size, then it drops to 0 at the end.
                open *= 1f - shut * shut;
            }
            // Breaking adds a bump that peaks at 1.12 exactly when the swell ends.
            Draw(_centre, open * Breaking(now - _born - _swellSeconds), now - _born, 0f);
        }

        private void OnDestroy()
        {
            // Also clears the static slot when the object is destroyed by any other path.
            if (_intro == this) _intro = null;
        }

        /// <summary>How open the circle is for the AI stage, and its flare.</summary>
        public static float Opening(Conflux.Sim.AiStage stage, float since, out float flare)
        {
            flare = 0f;
            switch (stage)
            {
                case Conflux.Sim.AiStage.RiftOpening:
                    // The circle stays shut until the gate time, then eases open over
                    // BossRiftOpenSeconds, with a Breaking bump centred at BossRiftOpeningSeconds.
                    float gate = (float)Conflux.Sim.Tuning.BossGateSeconds;
                    if (since < gate) return 0f;
                    return Ease((since - gate) / (float)Conflux.Sim.Tuning.BossRiftOpenSeconds)
                        * Breaking(since - (float)Conflux.Sim.Tuning.BossRiftOpeningSeconds);
                case Conflux.Sim.AiStage.Sunk:
                    // While sunk the circle is fully open: 1.12 at the start of the stage,
                    // settling towards 1.
                    return Breaking(since);
                case Conflux.Sim.AiStage.RiftClosing:
                    return Close(since, out flare);
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Worked example with t as the clamped share of BossRiftCloseSeconds. At t=0.25: swell 1,
        /// shrink 0, open 1.08, flare 1. At t=0.575: shrink 0.5, open 0.81, flare 1.375. As t nears
        /// 0.9, open tends to 0 and flare to 2.5. From 0.9 on, both are 0.
        /// </summary>
        public static float Close(float since, out float flare)
        {
            float t = Mathf.Clamp01(since / (float)Conflux.Sim.Tuning.BossRiftCloseSeconds);
            float swell = Ease(t / CloseSwellShare);
            float shrink = Mathf.Clamp01((t - CloseSwellShare) / (CloseShutShare - CloseSwellShare));
            flare = t >= CloseShutShare ? 0f : swell * (1f + 1.5f * shrink * shrink);
            if (t >= CloseShutShare) return 0f;
            return (1f + 0.08f * swell) * (1f - shrink * shrink);
        }

        public static float ShutSeconds
        {
            // Scales BossRiftCloseSeconds by a fixed SimScalar factor given in raw form.
            get { return (float)(Conflux.Sim.Tuning.BossRiftCloseSeconds * Conflux.Sim.SimScalar.FromRaw(3865470464L)); }
        }

        private static float Breaking(float fromBreak)
        {
            // A Gaussian bump: 1.12 at zero, about 1.044 at ±0.25 s, and close to 1 beyond half a
            // second.
            return 1f + 0.12f * Mathf.Exp(-Mathf.Pow(fromBreak * 4f, 2f));
        }

        private static float Ease(float t)
        {
            t = Mathf.Clamp01(t);
            // Smoothstep on a clamped input: 0 maps to 0, 0.5 to 0.5 and 1 to 1, with a flat slope
            // at both ends.
            return t * t * (3f - 2f * t);
        }

        public void Draw(Conflux.Sim.Vec2 centre, float open, float time, float flare = 0f)
        {
            // Below this opening every part is disabled and no transform or property is touched.
            bool visible = open > 0.002f;
            _well.enabled = _rim.enabled = _arcA.enabled = _arcB.enabled = visible;
            if (!visible) return;
            // The radius pulses by ±3% at 5.3 rad/s, so at full opening it swings between about
            // 3.01 and 3.19.
            float radius = Radius * open * (1f + 0.03f * Mathf.Sin(time * 5.3f));
            // The parts sit at local zero under this transform, so moving the root centres all
            // four on the rift.
            transform.SetPositionAndRotation(Conflux.Game.SimSpace.ToWorld(centre, 0.046f), Quaternion.identity);
            PaintDisc(_well, radius, WardenLook.RiftTone * WellGlow, 1f, WellBody, WellLevel, 0f);
            float flicker = 0.85f + 0.15f * Mathf.Sin(time * 17f) * Mathf.Sin(time * 6.1f);
            // The rim flicker swings between 0.7 and 1. Flare raises the rim level, and its flash
            // input rises from 0.35 to at most 0.6.
            PaintDisc(_rim, radius, WardenLook.RiftTone * RimGlow, 2f, 0f, 2f * flicker * (1f + flare), 0.35f + 0.25f * Mathf.Clamp01(flare));
            float heat = 1f + 0.4f * flare;
            // The arcs spin in opposite directions, A at 160 and B at 230 degrees per second. They
            // sit at 0.72 and 0.42 of the radius, and B starts offset by 90 degrees.
            PaintArc(_arcA, radius * 0.72f, radius * 0.14f, 140f, time * 160f, WardenLook.RiftTone * (WellGlow * heat));
            PaintArc(_arcB, radius * 0.42f, radius * 0.12f, 170f, -time * 230f + 90f, WardenLook.RiftGlow * heat);
        }

        private Renderer Part(Renderer footprint, string name, Material material)
        {
            // Clones the whole footprint object under this rift, activates it, moves it to the
            // centre and keeps the footprint's rotation. Only the material is swapped.
            var go = Instantiate(footprint.gameObject, transform, false);
            go.name = name;
            go.SetActive(true);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = footprint.transform.localRotation;
            var renderer = go.GetComponent<Renderer>();
            renderer.sharedMaterial = material;
            renderer.enabled = true;
            return renderer;
        }

        private void PaintDisc(Renderer part, float radius, Color colour, float which, float body, float level, float flash)
        {
            float size = radius * 2f;
            // The quad is scaled to the diameter and tilted 90 degrees about X so it lies flat on
            // the ground.
            part.transform.localScale = new Vector3(size, size, 1f);
            part.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // Because _block is shared by all four parts, it is loaded from this renderer first.
            // That way each part starts from its own properties rather than the last painted
            // part's.
            part.GetPropertyBlock(_block);
            Common(colour, new Vector4(size, size, 0f, 0f), 0f, 0f, 0f);
            _block.SetFloat(FlashId, flash);
            _block.SetFloat(PartId, which);
            _block.SetFloat(BodyId, body);
            _block.SetFloat(BodyLevelId, level);
            _block.SetFloat(FillId, 0f);
            _block.SetFloat(RingId, 0.3f);
            _block.SetFloat(RimLevelId, level);
            part.SetPropertyBlock(_block);
        }

        private void PaintArc(Renderer part, float radius, float thickness, float gapDegrees, float yaw, Color colour)
        {
            // The quad spans the arc's outer edge; for example, radius 2 and thickness 0.4 give a
            // size of 4.4.
            float size = (radius + thickness * 0.5f) * 2f;
            part.transform.localScale = new Vector3(size, size, 1f);
            part.transform.localRotation = Quaternion.Euler(90f, yaw, 0f);
            part.GetPropertyBlock(_block);
            // Passes the cosine of half the gap, so a 140-degree gap gives cos 70° ≈ 0.342. The
            // thickness goes in the corner slot.
            Common(colour, new Vector4(size, size, 0f, 0f), 4f, Mathf.Cos(gapDegrees * 0.5f * Mathf.Deg2Rad), thickness);
            _block.SetFloat(FlashId, 0f);
            _block.SetFloat(PartId, 1f);
            _block.SetFloat(BodyId, 0.85f);
            _block.SetFloat(BodyLevelId, 1f);
            _block.SetFloat(FillId, 0f);
            part.SetPropertyBlock(_block);
        }

        private void Common(Color colour, Vector4 size, float shape, float arcCos, float corner)
        {
            // Writes every property shared by both paint paths on each call, zeroing the ones this
            // circle does not use.
            _block.SetColor(ColorId, colour);
            _block.SetVector(SizeId, size);
            _block.SetFloat(ProgressId, 0f);
            _block.SetFloat(BeadId, -1f);
            _block.SetFloat(ShapeId, shape);
            _block.SetFloat(ArcCosId, arcCos);
            _block.SetFloat(CornerId, corner);
            _block.SetFloat(FillModeId, 0f);
            _block.SetVector(RadiiId, Vector4.zero);
            _block.SetVector(CapsuleAId, Vector4.zero);
            _block.SetVector(CapsuleBId, Vector4.zero);
            _block.SetVector(CapsuleCId, Vector4.zero);
            _block.SetFloat(StripeId, 0f);
        }
    }
}
