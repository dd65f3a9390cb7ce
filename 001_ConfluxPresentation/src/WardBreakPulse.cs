using System;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// A ward snapping closed.
    ///
    /// A bright ring races out from the rock, then a quieter rim is left
    /// standing while it fades. The same effect with a warmer look marks a
    /// squad rally. Each look races out to the radius the simulation uses.
    ///
    /// Both are the iso-band ring (<see cref="ReviveRing"/>): a flat quad the
    /// shader cuts into a ring, its front rolling outward. Four pooled
    /// slots, each with a ring and a wide soft disc, so two pulses close
    /// together do not cut each other short.
    /// </summary>
    public sealed class WardBreakPulse : MonoBehaviour
    {
        public const int PoolSize = 4;
        public const float StartRadius = 1.45f;
        public const float RaceSeconds = 0.35f;
        public const float DiscFadeSeconds = 0.15f;
        /// <summary>How long a pulse stays.</summary>
        public const float Seconds = 1.1f;
        public const float RaceWidth = 0.3f;
        public const float RimWidth = 0.08f;
        public const float ThinSeconds = 0.18f;
        public const float RaceGlow = 1.3f;
        public const float RimGlow = 0.5f;
        public const float DiscAlpha = 0.16f;
        public const float Height = 0.07f;
        public const float RallyStrength = 0.2f;

        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int CrustId = Shader.PropertyToID("_Crust");
        static readonly int FillColorId = Shader.PropertyToID("_FillColor");
        static readonly int SizeId = Shader.PropertyToID("_Size");
        static readonly int RadiusId = Shader.PropertyToID("_Radius");
        static readonly int WidthId = Shader.PropertyToID("_Width");
        static readonly int FillWidthId = Shader.PropertyToID("_FillWidth");
        static readonly int FillId = Shader.PropertyToID("_Fill");
        static readonly int GlowId = Shader.PropertyToID("_Glow");
        static readonly int HeadId = Shader.PropertyToID("_Head");
        static readonly int SoftnessId = Shader.PropertyToID("_Softness");
        static readonly int RadialFadeId = Shader.PropertyToID("_RadialFade");
        static readonly int AlphaId = Shader.PropertyToID("_Alpha");

        /// <summary>The white-hot race. HDR, so the glow slice carries it.</summary>
        public static readonly Color RaceColour =
            new Color(UiPalette.Ward.r * 2.4f + 0.25f,
                      UiPalette.Ward.g * 2.2f + 0.2f,
                      UiPalette.Ward.b * 2.1f, 1f);

        /// <summary>The held rim: the ward pattern, sharp and steady.</summary>
        public static readonly Color RimColour = new Color(0.95f, 1.2f, 1.35f, 1f);

        /// <summary>The disc colour: the ward pattern at its working values.</summary>
        public static readonly Color DiscColour =
            new Color(UiPalette.Ward.r, UiPalette.Ward.g, UiPalette.Ward.b, 1f);

        public static readonly Color RallyRaceColour = new Color(1.9f, 1.35f, 0.5f, 1f);
        public static readonly Color RallyRimColour = new Color(1.25f, 1.15f, 0.75f, 1f);
        public static readonly Color RallyDiscColour = new Color(1f, 0.7f, 0.25f, 1f);

        public readonly struct Look
        {
            public readonly float StartRadius, EndRadius;
            public readonly float Strength;
            public readonly float Softness;
            public readonly Color Race, Rim, Disc;

            public Look(float startRadius, float endRadius,
                Color race, Color rim, Color disc, float strength, float softness = 0f) =>
                (StartRadius, EndRadius, Race, Rim, Disc, Strength, Softness) =
                (startRadius, endRadius, race, rim, disc, strength, softness);
        }

        struct Slot
        {
            public MeshRenderer Ring, Disc;
            public Vector3 Centre;
            public float Start;
            public float Alpha;
            public bool Live;
        }

        readonly Slot[] _slots = new Slot[PoolSize];
        Material _material;
        MaterialPropertyBlock _block;
        Look _look = Ward;

        /// <summary>The ward look: races out to the simulation's stun radius.</summary>
        public static Look Ward => new Look(StartRadius, (float)Tuning.WardStunRadius, RaceColour, RimColour, DiscColour,
            1f);
        public static Look Rally => new Look((float)Tuning.PlayerRadius, (float)Tuning.RallyRadius, RallyRaceColour,
            RallyRimColour, RallyDiscColour, RallyStrength, 0.85f);

        /// <summary>The rule for where the race is: ease-out from the column to
        /// the radius the simulation credits. Shared so other code can read it.</summary>
        public static float Reach(float age) => Reach(Ward, age);

        public static float Reach(in Look look, float age)
        {
            // Age past RaceSeconds clamps to 1, so after 0.35 s the race holds at the end radius.
            // Ages below zero clamp to 0 and give the start radius.
            float raceT = Mathf.Clamp01(age / RaceSeconds);
            // Cubic ease-out: fast at first, slowing at the end. At half the race (raceT 0.5)
            // eased is 0.875, so seven eighths of the distance is already covered.
            float eased = 1f - (1f - raceT) * (1f - raceT) * (1f - raceT);
            return Mathf.Lerp(look.StartRadius, look.EndRadius, eased);
        }

        /// <summary>The effect's clock. A driver replaces it to step the
        /// effect in fixed increments.</summary>
        public Func<float> Clock = () => Time.time;

        public static WardBreakPulse Create(Material material, Transform parent) =>
            Create(material, parent, Ward, "WardBreakPulse");

        public static WardBreakPulse Create(Material material, Transform parent, Look look, string name)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            var pulse = go.AddComponent<WardBreakPulse>();
            pulse._material = material;
            pulse._look = look;
            return pulse;
        }

        /// <summary>Start one pulse at a ward. Picks the slot that is free or
        /// the oldest one.</summary>
        public void Play(Vector3 at, float alpha = 1f)
        {
            if (_material == null || alpha <= 0f) return;
            int slot = 0;
            // A free slot wins at once. Otherwise the slot with the earliest Start is reused, so a
            // fifth pulse cuts short the oldest of four live ones.
            for (int i = 0; i < PoolSize; i++)
            {
                if (!_slots[i].Live) { slot = i; break; }
                if (_slots[i].Start < _slots[slot].Start) slot = i;
            }

            ref var s = ref _slots[slot];
            // Quads are made lazily on first use of a slot and kept from then on. The ring sorts
            // above its disc, order 1 over 0.
            if (s.Ring == null)
                s.Ring = NewQuad("WardBreakRing" + slot, 1);
            if (s.Disc == null)
                s.Disc = NewQuad("WardBreakDisc" + slot, 0);
            s.Centre = new Vector3(at.x, Height, at.z);
            // Start uses the same Clock as Advance, so a replaced clock keeps ages consistent.
            s.Start = Clock();
            // The strength of the look scales every pulse. A rally pulse at alpha 1 draws at 0.2.
            s.Alpha = Mathf.Clamp01(alpha) * _look.Strength;
            s.Live = true;
            Draw(ref s, 0f);
        }

        MeshRenderer NewQuad(string name, int sortingOrder)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = ReviveRing.FlatQuad();
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sortingOrder = sortingOrder;
            renderer.enabled = false;
            return renderer;
        }

        private void LateUpdate() => Advance(Clock());

        /// <summary>One visual frame at a given clock.</summary>
        public void Advance(float now)
        {
            for (int i = 0; i < PoolSize; i++)
                if (_slots[i].Live) Draw(ref _slots[i], now - _slots[i].Start);
        }

        void Draw(ref Slot s, float age)
        {
            // A negative age, from a clock that went backwards, also ends the pulse, not only
            // running out of time.
            if (age >= Seconds || age < 0f)
            {
                s.Live = false;
                Hide(s.Ring);
                Hide(s.Disc);
                return;
            }

            // The race eases out to the look's end radius; then the thin
            // rim is left standing while it fades.
            float radius = Reach(_look, age);
            // Zero during the race. Once the race is over the rim starts thinning, and it finishes
            // thinning after ThinSeconds more.
            float held = Mathf.Max(0f, age - RaceSeconds);
            float thin = Mathf.SmoothStep(0f, 1f, held / ThinSeconds);
            float width = Mathf.Lerp(RaceWidth, RimWidth, thin);
            // Softness narrows the band by up to 40% over the race. Rally (0.85) ends at about
            // 0.66 of the width; Ward (0) is unchanged.
            width *= Mathf.Lerp(1f, 0.6f, _look.Softness * Mathf.Clamp01(age / RaceSeconds));
            float glow = Mathf.Lerp(RaceGlow, RimGlow, thin);
            Color colour = Color.Lerp(_look.Race, _look.Rim, thin);

            // Alpha over the whole life: out over the time left, after the
            // rim has thinned.
            float hold = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(
                (age - RaceSeconds - ThinSeconds) / (Seconds - RaceSeconds - ThinSeconds)));
            // Soft looks also fade across the whole life. Rally at 1.1 s keeps only 15% from this
            // term.
            hold *= 1f - _look.Softness * Mathf.SmoothStep(0f, 1f, age / Seconds);

            // The quad spans the diameter plus three widths of margin and a fixed pad, so the soft
            // band edge is not clipped by the quad.
            Paint(s.Ring, s.Centre, radius, width, colour, glow,
                s.Alpha * hold, (radius + width * 3f + RallyStrength) * 2f);

            // Disc alpha falls linearly to zero over 0.15 s after the race, so it is gone by 0.5
            // s.
            float discHold = 1f - Mathf.Clamp01((age - RaceSeconds) / DiscFadeSeconds);
            // The disc is the wide soft core inside the ring; it fades once
            // the race is done.
            Paint(s.Disc, s.Centre, (radius - 0.5f) * 0.5f, radius + 0.5f, _look.Disc, 0f,
                s.Alpha * DiscAlpha * discHold, (radius + 0.1f) * 2f, _look.Softness);
        }

        static void Hide(Renderer renderer)
        {
            if (renderer != null && renderer.enabled) renderer.enabled = false;
        }

        void Paint(MeshRenderer quad, Vector3 centre, float radius, float width,
            Color colour, float glow, float alpha, float across, float radialFade = 0f)
        {
            PaintBand(quad, _block ??= new MaterialPropertyBlock(),
                centre, radius, width, colour, glow, alpha, across,
                radialFade > 0f ? 0f : _look.Softness, radialFade);
        }

        internal static void PaintBand(MeshRenderer quad, MaterialPropertyBlock block, Vector3 centre,
            float radius, float width, Color colour, float glow, float alpha, float across,
            float softness = 0f, float radialFade = 0f)
        {
            if (quad == null) return;
            // Near-zero alpha disables the renderer, so it is not drawn at all. The early return
            // then leaves the block untouched.
            bool visible = alpha > 0.001f;
            if (quad.enabled != visible) quad.enabled = visible;
            if (!visible) return;

            var t = quad.transform;
            // Always flat and unrotated at the centre. The scale on Y stays 1, so only X and Z
            // size the quad.
            t.SetPositionAndRotation(centre, Quaternion.identity);
            t.localScale = new Vector3(across, 1f, across);
            quad.GetPropertyBlock(block);
            // Only the fill band is used. Outline colour, crust and outline width are zeroed every
            // time, because the block is shared and read back from the renderer.
            block.SetColor(ColorId, Color.clear);
            block.SetColor(CrustId, Color.clear);
            block.SetColor(FillColorId, colour);
            block.SetFloat(SizeId, across);
            block.SetFloat(RadiusId, radius);
            block.SetFloat(WidthId, 0f);
            block.SetFloat(FillWidthId, width);
            block.SetFloat(FillId, 1f);
            block.SetFloat(GlowId, glow);
            block.SetFloat(HeadId, 0f);
            block.SetFloat(AlphaId, alpha);
            block.SetFloat(SoftnessId, softness);
            block.SetFloat(RadialFadeId, radialFade);
            quad.SetPropertyBlock(block);
        }
    }
}
