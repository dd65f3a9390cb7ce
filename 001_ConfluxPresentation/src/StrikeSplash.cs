using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// The hitsplash's animation for the one element that needs one: the Storm's
    /// sub-room lands as a soft ring that widens out and fades — NOT an AoE disc.
    /// Its clock starts the moment the effect dies and runs on the frame time.
    /// </summary>
    [DefaultExecutionOrder(100)]
    [RequireComponent(typeof(EffectView))]
    public sealed class StrikeSplash : MonoBehaviour
    {
        public const float RingWidth = 0.1f;
        //— fully there — for this long, then fades —
        public const float Hold = 0.1f;
        /// <summary>How long the ring lives once it lands — the effect's dying time.</summary>
        public const float Seconds = 0.3f;

        [SerializeField] EffectView _view;
        [SerializeField] Renderer _ring;
        [SerializeField] ParticleSystem _pulse;
        [SerializeField] float _authoredRadius;

        float _pulseBaseSize;
        MaterialPropertyBlock _block;
        float _radius;
        /// <summary>
        /// Negative means the ring has not landed yet; the first dead frame sets it to zero and
        /// starts the clock.
        /// </summary>
        float _age = -1f;

        void Awake()
        {
            if (_view == null) _view = GetComponent<EffectView>();
            if (_ring != null) _ring.enabled = false;
            if (_pulse != null) _pulseBaseSize = _pulse.main.startSizeMultiplier;
        }

        /// <summary>The ring's strength — full, then a smooth fade — a pure read of its age.</summary>
        public static float Strength(float age)
        {
            // Negative age and anything at or past Seconds read as zero, so Step treats both as
            // "nothing to draw".
            if (age < 0f || age >= Seconds) return 0f;
            if (age <= Hold) return 1f;
            // Example: at age 0.2 the fade is halfway, (0.2 - 0.1) / 0.2 = 0.5, and
            // SmoothStep(0.5) = 0.5 gives strength 0.5.
            return 1f - Mathf.SmoothStep(0f, 1f, (age - Hold) / (Seconds - Hold));
        }

        /// <summary>The live sparks stay born inside the ring's radius.</summary>
        public void SizePulse(EffectState state) => SizePulse(EffectLook.SplashRing(state));

        void SizePulse(float radius)
        {
            // Any zero or negative size input would scale the sparks to nothing or divide by zero,
            // so the pulse keeps its authored size.
            if (_pulse == null || _authoredRadius <= 0f || radius <= 0f || _pulseBaseSize <= 0f) return;
            var main = _pulse.main;
            // Example: authored radius 2, live ring 3 and base size 0.4 give sparks of size 0.6.
            main.startSizeMultiplier = _pulseBaseSize * radius / _authoredRadius;
        }

        void LateUpdate() => Step(Time.deltaTime);

        public void Step(float deltaTime)
        {
            var state = _view != null ? _view.State : null;
            if (state == null || _ring == null) return;
            // A live effect draws nothing here; the ring only exists after the effect dies.
            if (!state.Dead) return;

            if (_age < 0f)
            { // the receipt's Kind decides it — exactly once
                _radius = EffectLook.SplashRing(state);
                _age = 0f;
            }
            else
            {
                _age += deltaTime;
            }

            var strength = Strength(_age);
            // Once the fade ends the component disables itself, so it never repaints unless
            // something enables it again.
            if (strength <= 0f || _radius <= 0f) { _ring.enabled = false; enabled = false; return; }

            _block ??= new MaterialPropertyBlock();
            var colour = ElementPalette.Storm;
            // The ring dims with its owner's alpha as well as its own fade.
            colour.a = strength * _view.OwnerAlpha;
            if (!_ring.enabled) _ring.enabled = true;
            //— it wears the ground-outline pipeline, not the floor graphic's —
            GroundOutline.Paint(_ring, _block, _radius, RingWidth, colour);
        }
    }
}
