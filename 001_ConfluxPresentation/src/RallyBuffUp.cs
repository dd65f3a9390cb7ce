using Conflux.Sim;
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Conflux.Presentation
{
    /// <summary>
    /// The band that rises under a newly rallied fighter. It travels upward
    /// from their feet rather than appearing at body height, so the eye reads
    /// target and buff together.
    /// </summary>
    public sealed class RallyBuffUp : MonoBehaviour
    {
        /// <summary>The rise's timing for a rallied player.</summary>
        public const float Seconds = 0.45f, RiseSeconds = 0.36f, TrailDelay = 0.09f;
        /// <summary>The enemy geometry's slightly longer finisher.</summary>
        public const float EnemySeconds = 0.65f, EnemyRiseSeconds = 0.54f, EnemyTrailDelay = 0.11f;
        /// <summary>
        /// Enemy bands are wider and glow more than a player's (0.20 against 0.14, 1.8 against
        /// 1.1).
        /// </summary>
        public const float EnemyFromWidth = 0.20f, EnemyToWidth = 0.13f, EnemyGlow = 1.8f;
        public const float FromHeight = 0.1f, ToHeight = 2.85f;
        public const float FromRadius = 1f, ToRadius = 0.82f;
        public const float FromWidth = 0.14f, ToWidth = 0.09f, Glow = 1.1f;
        /// <summary>The lead quad's opacity at its strongest moment.</summary>
        public const float Strength = 0.85f;
        /// <summary>The trail's fraction of it.</summary>
        public const float TrailStrength = 0.55f;
        public static Color RingColour => WardBreakPulse.RallyRaceColour;
        public const float FlashSeconds = 0.3f, FlashStrength = 0.2f;
        public static readonly Color FlashColour = new Color(1f, 0.88f, 0.55f, 1f);

        private float _start = float.NegativeInfinity;
        private float _alpha = 1f;
        private float _toHeight = ToHeight;
        private float _fromRadius = FromRadius;
        private float _toRadius = ToRadius;
        private MeshRenderer _lead;
        private MeshRenderer _trail;
        private MaterialPropertyBlock _block;
        private Material _material;
        private Color _ringColour;
        private bool _enemyGeometry;

        /// <summary>Time source for the animation.</summary>
        public Func<float> Clock = () => Time.time;

        /// <summary>
        /// The enemy figures apply only while the last Play was the EnemyView overload; the player
        /// overloads set _enemyGeometry back to false.
        /// </summary>
        private float Duration => _enemyGeometry ? EnemySeconds : Seconds;
        private float RiseDuration => _enemyGeometry ? EnemyRiseSeconds : RiseSeconds;

        public static RallyBuffUp Create(Material material, Transform parent)
        {
            var go = new GameObject("RallyBuffUp");
            go.transform.SetParent(parent, false);
            var band = go.AddComponent<RallyBuffUp>();
            band._material = material;
            // Disabled until Begin, so LateUpdate does not run while nothing is playing.
            band.enabled = false;
            return band;
        }

        /// <param name="alpha">Overall strength; nothing plays at zero or below.</param>
        /// <param name="body">The rallied person's body, for its own light flash.</param>
        public void Play(float alpha, PlayerView body)
        {
            if (alpha <= 0) return;
            _ringColour = RingColour;
            _toHeight = ToHeight;
            _fromRadius = FromRadius;
            _toRadius = ToRadius;
            _enemyGeometry = false;
            if (body != null) body.Flash(FlashColour, FlashSeconds,
                                         FlashStrength * Mathf.Clamp01(alpha));
            Begin(alpha);
        }

        /// <summary>The same rise in a given colour, doubled in brightness for the ring.</summary>
        public void Play(float alpha, PlayerView body, Color colour)
        {
            if (alpha <= 0) return;
            // Alpha is kept while RGB is doubled above 1, giving HDR brightness for the glow.
            _ringColour = new Color(colour.r * 2f, colour.g * 2f, colour.b * 2f, colour.a);
            _toHeight = ToHeight; _fromRadius = FromRadius; _toRadius = ToRadius;
            _enemyGeometry = false;
            if (body != null) body.Flash(Color.Lerp(colour, Color.white, 0.6f), FlashSeconds, FlashStrength * Mathf.Clamp01(alpha));
            Begin(alpha);
        }

        /// <summary>A foe gets rising bands too, sized to its head, with a
        /// status flicker instead of a flash.</summary>
        public void Play(float alpha, EnemyView body, Color colour)
        {
            if (alpha <= 0 || body == null) return;
            _ringColour = new Color(colour.r * 2f, colour.g * 2f, colour.b * 2f, colour.a);
            _toHeight = EnemyLook.HeadHeight(body.Kind) + 0.18f;
            // TrailStrength (0.55) is reused here as a distance; the radius is at least 0.6 of the
            // band's top height.
            _fromRadius = Mathf.Max(body.Radius + TrailStrength, _toHeight * 0.6f);
            // The enemy ring narrows by the ToRadius ratio (0.82) of its own start radius.
            _toRadius = _fromRadius * ToRadius; _enemyGeometry = true;
            body.StatusFlicker(colour);
            Begin(alpha);
        }

        private void Begin(float alpha)
        {
            _alpha = Mathf.Clamp01(alpha);
            _start = Clock();
            // Without a material no quad is made and the component stays disabled; Playing still
            // reports true for Duration.
            if (_material == null) return;
            if (_lead == null) _lead = NewQuad("RallyBuffLead");
            if (_trail == null) _trail = NewQuad("RallyBuffTrail");
            enabled = true;
            // Drawing at age 0 right away keeps the band from missing its first frame.
            Draw(0f);
        }

        public bool Playing => Clock() - _start < Duration;

        private MeshRenderer NewQuad(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = ReviveRing.FlatQuad();
            var quad = go.AddComponent<MeshRenderer>();
            quad.sharedMaterial = _material;
            quad.shadowCastingMode = ShadowCastingMode.Off;
            quad.receiveShadows = false;
            quad.enabled = false;
            return quad;
        }
        private void LateUpdate() => Draw(Clock() - _start);

        private void Draw(float age)
        {
            // A negative age means the Clock went back, so the band hides rather than drawing out
            // of range.
            if (age >= Duration || age < 0f) { Hide(_lead); Hide(_trail); enabled = false; return; }
            Ring(_lead, age, _alpha * Strength);
            // The trail starts later, so the two read as one charge rising.
            Ring(_trail, age - (_enemyGeometry ? EnemyTrailDelay : TrailDelay),
                _alpha * Strength * TrailStrength);
        }

        /// <summary>One quad at its eased height; hidden once it has seated
        /// (or before, while its later companion is still waiting to start).</summary>
        private void Ring(MeshRenderer quad, float age, float alpha)
        {
            if (quad == null) return;
            if (age < 0f || age >= RiseDuration) { Hide(quad); return; }
            var t = age / RiseDuration;
            // Eases out: the slope is 1.5 at t=0 and 0.5 at t=1, and eased is 1 at t=1.
            var eased = t * (1.5f - 0.5f * t);
            var height = Mathf.Lerp(FromHeight, _toHeight, eased);
            var radius = Mathf.Lerp(_fromRadius, _toRadius, eased);
            // Width follows the unseated linear t, not the eased value.
            var width = Mathf.Lerp(_enemyGeometry ? EnemyFromWidth : FromWidth, _enemyGeometry ? EnemyToWidth : ToWidth, t);
            // Fades in over the first 12% of the rise; the fade out uses Seconds (0.45) as the
            // lower SmoothStep edge on t, ending at t=1.
            var fade = Mathf.Clamp01(t / 0.12f) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(Seconds, 1f, t)));
            var center = transform.position + Vector3.up * height;
            WardBreakPulse.PaintBand(quad, _block ?? (_block = new MaterialPropertyBlock()),
                                     center, radius, width, _ringColour,
                                     _enemyGeometry ? EnemyGlow : Glow, alpha * fade, (radius + width * 3f + 0.2f) * 2f, 0f, 0f);
            if (!_enemyGeometry) return;
            // On an enemy view the parent's scale is undone, so the quad keeps
            // its world size.
            var lossy = transform.lossyScale;
            var local = quad.transform.localScale;
            // This divides the current local scale, so it depends on PaintBand resetting
            // localScale each call.
            quad.transform.localScale = new Vector3(
                local.x / Mathf.Max(0.001f, Mathf.Abs(lossy.x)),
                local.y / Mathf.Max(0.001f, Mathf.Abs(lossy.y)),
                local.z / Mathf.Max(0.001f, Mathf.Abs(lossy.z)));
        }

        private static void Hide(Renderer renderer)
        {
            if (renderer != null && renderer.enabled) renderer.enabled = false;
        }
    }
}
