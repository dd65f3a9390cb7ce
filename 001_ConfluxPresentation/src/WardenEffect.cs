using System;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// One Warden move, stepped every frame with its age, destroying its host
    /// once the step reports it is done. Lives on the host, so destroying the
    /// host cuts the routine off.
    /// </summary>
    public sealed class WardenEffect : MonoBehaviour
    {
        private Func<float, bool> _step;

        private float _born;

        public static WardenEffect Run(GameObject host, Func<float, bool> step)
        {
            // The component lives on the host, so destroying the host also stops the step.
            var effect = host.AddComponent<WardenEffect>();
            effect._step = step;
            // Age is measured in Time.time, so it pauses when the time scale is 0.
            effect._born = Time.time;
            return effect;
        }

        private void LateUpdate()
        {
            // After animation, so a step that moves the body overrides the
            // animated pose for this frame.
            if (_step == null || !_step(Time.time - _born))
                Destroy(gameObject);
        }
    }
}
