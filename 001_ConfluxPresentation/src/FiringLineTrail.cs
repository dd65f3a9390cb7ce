using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// The per-projectile trail generator. An ember emitter is instantiated under the bolt
    /// and burns out shortly after the bolt ends.
    /// </summary>
    public sealed class FiringLineTrail : MonoBehaviour
    {
        const float BurnOutSeconds = 0.6f;
        public const float Scale = 1.5f;

        EffectView _bolt;
        ParticleSystem[] _systems;
        float _endedAt = -1f;

        public static FiringLineTrail Attach(EffectView bolt, EmberArcView ember, float alpha)
        {
            if (bolt == null || ember == null) return null;
            // The emitter is parented to the bolt so it follows the bolt until LateUpdate detaches
            // it.
            var emitter = Object.Instantiate(
                ember, bolt.transform.position, Quaternion.identity, bolt.transform);
            var trail = emitter.gameObject.AddComponent<FiringLineTrail>();
            trail._bolt = bolt;
            trail._systems = emitter.GetComponentsInChildren<ParticleSystem>(true);
            emitter.transform.localScale = Vector3.one * Scale;
            foreach (var system in trail._systems)
            {
                if (system == null) continue;
                // Size and alpha are baked once, here, on the instance's module: the quality a
                // weapon is equipped at is what its trail is born with.
                var main = system.main;
                main.startSize = ParticleSizes.Scaled(main.startSize, Scale);
                if (alpha < 1f)
                {
                    var colour = main.startColor.color;
                    colour.a *= alpha;
                    main.startColor = colour;
                }
                // A child system named "Catch" is left stopped here. Every other system starts
                // without playing its children, since each child is started by the loop on its
                // own.
                if (system.name != "Catch") system.Play(false);
            }
            emitter.gameObject.SetActive(true);
            return trail;
        }

        void LateUpdate()
        {
            if (_endedAt < 0f)
            {
                // The trail keeps following the bolt while its state is alive. A destroyed view or
                // a missing state counts as the bolt ending.
                if (_bolt != null && _bolt.State != null && !_bolt.State.Dead) return;
                _endedAt = Time.time;
                // Detaching with world position kept lets the emitted particles burn out in place
                // even after the bolt object goes away.
                transform.SetParent(null, true);
                foreach (var system in _systems)
                {
                    if (system != null) system.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                }
                return;
            }
            // The trail's object is destroyed 0.6 s after it stopped emitting, giving the last
            // embers time to fade.
            if (Time.time - _endedAt >= BurnOutSeconds) Object.Destroy(gameObject);
        }
    }
}
