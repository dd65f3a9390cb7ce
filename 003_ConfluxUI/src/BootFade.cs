using UnityEngine;
using UnityEngine.UIElements;
using Conflux.Game;

namespace Conflux.UI
{
    /// <summary>Startup cover on the screen layer, fading from solid into the world.</summary>
    public sealed class BootFade : VisualElement
    {
        public const float Seconds = 1f;

        /// <summary>
        /// Static, so the fade plays only once per run; the reset below clears it when domain
        /// reload is off.
        /// </summary>
        private static bool _played;

        public static BootFade AttachOnce(VisualElement root)
        {
            if (_played || root == null) return null;
            _played = true;

            var boot = new BootFade();
            // Set before the first Tick so anything reading the level sees full cover at once.
            BootFadeLevel.Opacity = 1f;   // synchronous cover even if the first tick lags
            UiLayers.Add(root, boot, UiLayer.Boot);
            return boot;
        }

        // -1 until the first Tick records its frame; the fade only starts on a later frame, so a hitch
        // before the first draw doesn't eat into it.
        private int _shownFrame;
        private float _elapsed;

        private BootFade()
        {
            _shownFrame = -1;
            _elapsed = -1f;
            pickingMode = PickingMode.Ignore;
            AddToClassList("boot-fade");
            style.opacity = 1f;

            schedule.Execute(Tick).Every(0);
            // Leaving the panel early still releases the cover level.
            RegisterCallback<DetachFromPanelEvent>(_ => BootFadeLevel.Opacity = 0f);
        }

        private void Tick()
        {
            // The first tick only records the frame; a following tick on that same frame waits.
            if (_shownFrame < 0) { _shownFrame = Time.frameCount; return; }
            if (_elapsed < 0f)
            {
                if (Time.frameCount <= _shownFrame) return;
                _elapsed = 0f;
            }
            else
            {
                // The step is capped at one 30 fps frame, so a long hitch slows the fade rather
                // than skipping it.
                _elapsed += Mathf.Min(Time.unscaledDeltaTime, 1f / 30f);
            }

            float t = _elapsed / Seconds;
            // SmoothStep clamps t, so remaining reaches exactly 0 once t reaches 1.
            float remaining = 1f - Mathf.SmoothStep(0f, 1f, t);
            style.opacity = remaining;
            BootFadeLevel.Opacity = remaining;

            if (t >= 1f)
            {
                BootFadeLevel.Opacity = 0f;
                RemoveFromHierarchy();
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetForDomainReloadOff() => _played = false;
    }
}
