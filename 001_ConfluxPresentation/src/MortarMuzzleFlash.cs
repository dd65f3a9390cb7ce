/*
 * Plays one muzzle burst from a pair of child particle systems: Fire places and aims the root,
 * emits flash and spark particles in local space and smoke puffs in world space, and may schedule
 * destruction. Both systems and their materials are built on first use and kept, so Clear, also
 * run on disable, leaves the object ready for another Fire. LateUpdate keeps the root on the
 * mouth, if one was given.
 */
using UnityEngine;

namespace Conflux.Presentation
{
    // One-shot muzzle burst: a short fire flash along the shot, then a few smoke puffs.
    // Follows the optional mouth transform each frame; destroys only its own materials.
    [DefaultExecutionOrder(200)]
    public sealed class MortarMuzzleFlash : MonoBehaviour
    {
        /// <summary>
        /// Created by Make and kept only so OnDestroy can free them.
        /// </summary>
        private Material _flash;
        private Material _smoke;
        private Transform _mouth;
        private ParticleSystem _fireSystem;
        private ParticleSystem _smokeSystem;

        public void Fire(Vector3 at, Vector3 direction, Transform mouth = null,
            bool autoDestroy = true)
        {
            _mouth = mouth;                          // mouth first: the cheap follow below is this same frame's muzzle
            transform.position = at;
            direction.Normalize();
            // Local +Y is the shot axis: fire particles are placed and launched along Vector3.up,
            // so this rotation points them down the shot.
            transform.rotation = Quaternion.FromToRotation(Vector3.up, direction);
            FollowMouth();
            var fire = _fireSystem != null ? _fireSystem : _fireSystem = Make("Muzzle fire",
                false);
            // Clearing before Play drops particles left over from an earlier Fire.
            fire.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            fire.Play(false);
            for (int i = 0; i < 14; i++)
            {
                float angle = i * 2.39996f;          // golden angle: deterministic spray
                var spread = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle),
                    Mathf.Sin(angle * 2f)) * 0.18f;
                // Particles 0–3 are still flash blobs up the axis at 0.12, 0.27, 0.42 and 0.57,
                // sized 0.52, 0.78, 0.64 and 0.50, living 0.16 s; the other ten are sparks from
                // 0.15 at speed about 4 plus a small spread, living 0.22 s. All 14 fit the cap of
                // 24.
                fire.Emit(new ParticleSystem.EmitParams
                {
                    position = Vector3.up * (i < 4 ? 0.12f + i * 0.15f : 0.15f),
                    velocity = i < 4 ? Vector3.zero : Vector3.up * 4f + spread * 4f,
                    startSize = i == 0 ? 0.52f : i < 4 ? 0.92f - i * 0.14f : 0.095f,
                    startLifetime = i < 4 ? 0.16f : 0.22f,
                    startColor = i < 4 ? new Color(1f, 0.68f, 0.22f, 0.85f) : new Color(1f, 0.32f, 0.06f, 0.8f)
                }, 1);
            }
            fire.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            var smoke = _smokeSystem != null ? _smokeSystem : _smokeSystem =
                Make("Muzzle smoke", true);
            smoke.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            smoke.Play(false);
            for (int i = 0; i < 8; i++)
            {
                float angle = i * 2.39996f;
                // In world space, positions come from at and direction, not the root, and puffs
                // stay behind if the mouth moves; sizes run 0.45 to 0.695 and lifetimes 0.48 to
                // 0.655 s.
                smoke.Emit(new ParticleSystem.EmitParams
                {
                    position = at + direction * (0.16f + i * 0.04f),
                    velocity = direction * 0.8f + Vector3.up * 0.6f +
                               new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 0.28f,
                    startSize = 0.45f + i * 0.035f,
                    startLifetime = 0.48f + i * 0.025f,
                    startColor = new Color(0.30f, 0.29f, 0.27f, 0.28f)
                }, 1);
            }
            smoke.Stop(false, ParticleSystemStopBehavior.StopEmitting);
            // 0.85 s outlasts the longest particle, the last smoke puff at 0.655 s.
            if (autoDestroy && Application.isPlaying) Destroy(gameObject, 0.85f);
        }

        // Pool recycles launch roots: drop the caster link AND silence any emission that
        // would otherwise keep playing on a parked object.
        public void Clear()
        {
            _mouth = null;
            if (_fireSystem != null) _fireSystem.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (_smokeSystem != null) _smokeSystem.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        private void OnDisable() { Clear(); }
        /// <summary>
        /// Execution order 200 runs this after scripts with lower order, such as the recoil's 150,
        /// so it picks up the mouth pose they leave.
        /// </summary>
        private void LateUpdate() { FollowMouth(); }

        private void FollowMouth()
        {
            if (_mouth != null)
                transform.SetPositionAndRotation(_mouth.position,
                    Quaternion.FromToRotation(Vector3.up, _mouth.up));
        }

        private ParticleSystem Make(string label, bool smoke)
        {
            var go = new GameObject(label);
            go.transform.SetParent(transform, false);
            var system = go.AddComponent<ParticleSystem>();
            var main = system.main;
            main.playOnAwake = false;
            main.loop = false;
            // Local fire follows the root as it moves; world smoke lingers where it was emitted.
            main.simulationSpace = smoke ? ParticleSystemSimulationSpace.World :
                ParticleSystemSimulationSpace.Local;
            main.maxParticles = 24;
            var emission = system.emission;
            emission.enabled = false;                          // manual Emit() only
            var shape = system.shape;
            shape.enabled = false;                             // each Emit sets its own position/direction
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var material = new Material(Shader.Find("Conflux/Particle"));
            material.SetFloat("_Intensity", smoke ? 0.8f : 3f);
            material.SetFloat("_Core", smoke ? 0f : 1f);
            material.SetFloat("_Softness", 1f);
            if (smoke)
            {
                // Only smoke overrides the destination blend to one minus source alpha; the flash
                // keeps the shader's default.
                material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                _smoke = material;
            }
            else _flash = material;
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.maxParticleSize = 4f;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            var size = system.sizeOverLifetime;
            size.enabled = true;
            // Fire shrinks to 0.2 of its start size over its life, while smoke grows to 2 times.
            size.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 1f, 1f, smoke ? 2f : 0.2f));
            var color = system.colorOverLifetime;
            color.enabled = true;
            var fade = new Gradient();
            // White keys keep each particle's start colour; only alpha fades from 1 to 0.
            fade.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            color.color = fade;
            system.Play();
            return system;
        }

        private void OnDestroy()
        {
            // DestroyImmediate is used outside play mode, where deferred Destroy isn't allowed.
            if (_flash  != null) { if (Application.isPlaying) Destroy(_flash);  else DestroyImmediate(_flash);  }
            if (_smoke != null) { if (Application.isPlaying) Destroy(_smoke); else DestroyImmediate(_smoke); }
        }
    }
}
