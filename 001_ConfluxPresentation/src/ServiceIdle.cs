using System;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// Gives a service room's props the rhythms that say "worked by a living being":
    /// pendants swinging and breathing about their rest pose, embers rising, a
    /// flickering light, and the gilding and potion surfaces animated through
    /// per-renderer property blocks. Every motion grows out of the rest values the
    /// motion recorded, so a motion whose amplitudes are zero leaves its target at rest.
    /// </summary>
    public sealed class ServiceIdle : MonoBehaviour
    {
        [Serializable]
        public struct Motion
        {
            public Transform Target;
            /// <summary>
            /// The rest pieces of the target's transform, recorded when the motion is made.
            /// </summary>
            public Vector3 Position;
            public Vector3 Scale;
            public Vector3 Move;
            public Vector3 Turn;
            public Vector3 Breathe;
            public Vector3 Spin;
            /// <summary>
            /// The rest local rotation of the target.
            /// </summary>
            public Quaternion Rotation;
            public float Rate;
            public float Phase;

            public Motion(Transform target, Vector3 move, Vector3 turn, Vector3 breathe, float rate, float phase,
                Vector3 spin = default)
            {
                Target = target;
                // Rest values are captured at construction, so a motion built while its target is
                // already moved oscillates about that moved pose.
                Position = target.localPosition;
                Rotation = target.localRotation;
                Scale = target.localScale;
                Move = move;
                Turn = turn;
                Breathe = breathe;
                Spin = spin;
                Rate = rate;
                Phase = phase;
            }
        }

        [SerializeField] private Motion[] _motions = Array.Empty<Motion>();
        [SerializeField] private Transform[] _embers = Array.Empty<Transform>();
        [SerializeField] private Light _light;
        [SerializeField] private float _lightIntensity;
        [SerializeField] private Renderer[] _gold = Array.Empty<Renderer>();
        [SerializeField] private Renderer[] _potions = Array.Empty<Renderer>();

        private MaterialPropertyBlock _glowBlock;
        private float _age;

        /// <summary>
        /// The gilded renderers whose _ServicePhase is advanced each frame.
        /// </summary>
        public void ConfigureGold(Renderer[] gold) { _gold = gold; }

        /// <summary>
        /// The potion renderers whose _ServicePotion level gently rises and falls,
        /// each given its body's height range as _ServiceBody.
        /// </summary>
        public void ConfigurePotions(Renderer[] potions) { _potions = potions; }

        public void Configure(Motion[] motions, Transform[] embers = null, Light light = null)
        {
            _motions = motions;
            _embers = embers ?? Array.Empty<Transform>();
            _light = light;
            _lightIntensity = _light != null ? _light.intensity : 0f;
            _age = 0f;
            // Sampling at zero puts every target in its start pose at once, before the first
            // LateUpdate.
            Sample(0f);
        }

        private void OnEnable()
        {
            // Restarting age on enable makes each showing begin from the same phase.
            _age = 0f;
        }

        private void LateUpdate()
        {
            _age += Time.deltaTime;
            Sample(_age);
        }

        public void Sample(float age)
        {
            foreach (Motion motion in _motions)
            {
                if (motion.Target == null) continue;
                float sway = Mathf.Sin(age * motion.Rate + motion.Phase);
                // A second wave at 1.73 times the rate, blended 30% into the breathing, keeps it
                // from repeating in step with the sway.
                float settle = Mathf.Sin(age * motion.Rate * 1.73f + motion.Phase);
                motion.Target.localPosition = motion.Position + motion.Move * sway;
                motion.Target.localRotation = motion.Rotation
                    * Quaternion.Euler(motion.Turn * sway + motion.Spin * age);
                motion.Target.localScale = Vector3.Scale(motion.Scale, Vector3.one + motion.Breathe *
                    (sway * 0.7f + settle * 0.3f));
            }
            for (int i = 0; i < _embers.Length; i++)
            {
                Transform ember = _embers[i];
                if (ember == null) continue;
                // Dividing by the ember count spreads the embers evenly through the rise cycle;
                // each rises 1.5 over about 2.6 seconds.
                float period = Mathf.Repeat(age * 0.38f + (float)i / _embers.Length, 1f);
                float angle = i * 2.4f + period * 2.1f;
                ember.localPosition = new Vector3(Mathf.Cos(angle) * (0.13f + period * 0.25f),
                    0.38f + period * 1.5f, Mathf.Sin(angle) * 0.22f);
                // The sine makes each ember grow from nothing and shrink back to nothing at the
                // top, hiding the wrap to the bottom.
                ember.localScale = Vector3.one * (0.045f * Mathf.Sin(period * Mathf.PI));
            }
            for (int i = 0; i < _gold.Length; i++)
                Surface(_gold[i], "_ServicePhase", age * 0.7f + i * 2.31f);
            for (int i = 0; i < _potions.Length; i++)
                Surface(_potions[i], "_ServicePotion", 0.32f + 0.025f * Mathf.Sin(age * 1.25f + i * 1.8f));
            if (_light != null)
                _light.intensity = _lightIntensity * (1f + 0.09f * Mathf.Sin(age * 9.3f) + 0.06f * Mathf.Sin(age * 15.7f + 1.3f));
        }

        /// <summary>
        /// Writes one gilding or potion value into the renderer's property block,
        /// keeping whatever else the block already holds.
        /// </summary>
        private void Surface(Renderer renderer, string property, float value)
        {
            if (renderer == null) return;
            if (_glowBlock == null) _glowBlock = new MaterialPropertyBlock();
            // Reading the block first keeps other values set on the renderer; one block is reused
            // to avoid allocation each frame.
            renderer.GetPropertyBlock(_glowBlock);
            _glowBlock.SetFloat(property, value);
            if (property == "_ServicePotion")
            {
                Bounds body = renderer.localBounds;
                float scale = renderer.transform.lossyScale.y;
                // The body's height range is in local bounds times world Y scale, so the level
                // maps onto the potion's visible height.
                _glowBlock.SetVector("_ServiceBody", new Vector4(body.min.y * scale, body.max.y * scale, 0f, 0f));
            }
            renderer.SetPropertyBlock(_glowBlock);
        }
    }
}
