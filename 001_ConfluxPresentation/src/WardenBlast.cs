/*
 * Builds a one-off explosion at a point from two independent parts, either skipped when its asset
 * is null. With a glow material, Explode creates a temporary object holding five world-space
 * particle systems that Layer configures and starts: four still, single-particle flashes, widest
 * and darkest first, then a burst of falling embers. With a smoke prefab, it instantiates a copy,
 * scales it by the blast size and tints it dark. The flash object is destroyed after two seconds.
 */
using System.Linq;
using Conflux.Game;
using UnityEngine;
using UnityEngine.Rendering;

namespace Conflux.Presentation
{
    /// <summary>
    /// The Warden's fire: a blast of layered flashes and flying embers,
    /// followed by a puff of smoke.
    /// </summary>
    public static class WardenBlast
    {
        public static readonly Color Core = new Color(1f, 0.95f, 0.65f, 1f);
        public static readonly Color Fire = new Color(1f, 0.45f, 0.08f, 1f);
        public static readonly Color Edge = new Color(0.8f, 0.07f, 0.03f, 1f);
        public static readonly Color Smoke = new Color(0.16f, 0.13f, 0.12f, 0.85f);

        /// <summary>Flash layers and embers at a point, cleaned up after two
        /// seconds, then a smoke effect tinted dark and scaled to the blast.</summary>
        public static void Explode(Transform parent, Material glow, OneShotEffect smoke, Vector3 at, float size)
        {
            if (glow != null)
            {
                var go = new GameObject("WardenBlast");
                go.transform.SetParent(parent, true);
                go.transform.position = at;
                // Flash sizes shrink from 7 to 3 times the blast size while colours go from Edge
                // to Core, so the bright core sits inside redder halos. Each flash has speed 0 and
                // gravity 0, so it stays in place.
                Layer(go.transform, "Edge", glow, 1, 0f, 0.7f, 7f * size, Edge, 0f, 0.35f);
                Layer(go.transform, "Fire", glow, 1, 0f, 0.5f, 5f * size, Fire, 0f, 0.4f);
                Layer(go.transform, "FireB", glow, 1, 0f, 0.4f, 3.6f * size, Fire, 0f, 0.5f);
                Layer(go.transform, "Core", glow, 1, 0f, 0.25f, 3f * size, Core, 0f, 0.3f);
                // Ember count scales with size: size 1 gives 14 embers and size 0.5 gives 7. A
                // start share of 1 makes embers begin at full size and shrink.
                Layer(go.transform, "Embers", glow, Mathf.RoundToInt(14f * size), 5f * size, 0.9f,
                    0.22f * size, Fire, 2.2f, 1f);
                // Two seconds outlasts the longest particle life here, which is 0.9 seconds for
                // the embers.
                Object.Destroy(go, 2f);
            }

            if (smoke != null)
            {
                var blast = Object.Instantiate(smoke, at, Quaternion.identity);
                // The smoke's particles are scaled to 1.7 times the blast size.
                WardenStrikes.ScaleParticles(blast.gameObject, 1.7f * size);
                blast.Tint(Smoke);
            }
        }

        static void Layer(Transform parent, string name, Material material, int count, float speed, float life,
            float size, Color colour, float gravity, float startShare = 0f, float spread = 360f)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var effect = go.AddComponent<ParticleSystem>();
            // Stopped first because Unity does not allow changing the main module's duration while
            // the system is playing.
            effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = effect.main;
            main.loop = false;
            main.playOnAwake = false;
            main.duration = 0.1f;
            // Kept at least 1 even when the count rounds to zero; a zero burst then emits nothing.
            main.maxParticles = Mathf.Max(count, 1);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
            // Moving particles start at between 40% and 100% of the given speed.
            main.startSpeed = speed > 0f
                ? new ParticleSystem.MinMaxCurve(speed * 0.4f, speed)
                : new ParticleSystem.MinMaxCurve(0f);
            main.startSize = size;
            main.startColor = colour;
            main.gravityModifier = gravity;

            var emission = effect.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });

            var shape = effect.shape;
            shape.enabled = speed > 0f; // a ball for flying embers; the still flashes need none
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.3f;

            // Growing particles: the flashes swell from their start share,
            // the flying embers shrink away at the end.
            var size_module = effect.sizeOverLifetime;
            size_module.enabled = true;
            // For the Edge flash (start share 0.35), size rises to 0.87 at 35% of life and reaches
            // 1 at the end. Embers fall from 1 to 0.2.
            size_module.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, startShare),
                new Keyframe(0.35f, Mathf.Lerp(startShare, 1f, 0.8f)), new Keyframe(1f, speed > 0f ? 0.2f : 1f)));

            var color = effect.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            // Alpha fades in over the first 8% of life, holds 0.6 at the midpoint and reaches 0 at
            // the end. Colour shifts from white toward dark red.
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.55f, 0.3f), 0.5f),
                    new GradientColorKey(new Color(0.5f, 0.2f, 0.15f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.08f),
                    new GradientAlphaKey(0.6f, 0.5f), new GradientAlphaKey(0f, 1f)
                });
            color.color = gradient;

            var rendererComponent = go.GetComponent<ParticleSystemRenderer>();
            rendererComponent.sharedMaterial = material;
            rendererComponent.renderMode = ParticleSystemRenderMode.Billboard;
            rendererComponent.maxParticleSize = 4f;
            rendererComponent.shadowCastingMode = ShadowCastingMode.Off;
            rendererComponent.receiveShadows = false;
            effect.Play();
        }
    }
}
