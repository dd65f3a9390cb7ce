using Conflux.Net.Transport;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Conflux.Game
{
    /// <summary>Everything a friend needs to tell us about "it freezes at random", in the top-right
    /// corner: the frame rate and frame time, followed by the runner's co-op report (ticks, the
    /// link's round-trip, how often ticks arrive late and how long the last stalls lasted).
    /// F3 toggles it and the choice is saved in the preferences.
    ///
    /// While the runner suppresses presentation, a cover says the game is reconnecting and
    /// swallows keys and clicks.</summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(10000)]
    public sealed class StallOverlay : MonoBehaviour
    {
        /// <summary>
        /// Rebuilding the text only four times a second keeps the numbers readable and avoids
        /// creating a new GUIContent every frame.
        /// </summary>
        public const float RefreshSeconds = 0.25f;

        private SimRunner _runner;
        private GUIContent _content = GUIContent.none;
        private float _refreshAt;
        private float _frameSeconds;
        private GUIStyle _style;
        private UIDocument _recoveryDocument;
        private VisualElement _recovery;

        private static bool Shown => Preferences.Current.performanceOverlay;

        public void Bind(SimRunner runner) => _runner = runner;

        private void Update()
        {
            // The cover is updated before the F3 check and the refresh throttle, so it appears
            // even when the overlay is hidden or unbound.
            UpdateRecovery();
            var keyboard = Keyboard.current;
            if (keyboard != null && keyboard.f3Key.wasPressedThisFrame)
            {
                Preferences.Change(d => d.performanceOverlay = !d.performanceOverlay);
                _refreshAt = 0f; // show (or clear) immediately rather than on the next refresh
            }
            float frame = Time.unscaledDeltaTime;
            // This is an exponential average that keeps 10% of each new frame; the first frame
            // seeds it directly, so the reading does not climb up slowly from zero.
            _frameSeconds = _frameSeconds <= 0f ? frame : Mathf.Lerp(_frameSeconds, frame, 0.1f);
            // Frame time is still averaged while the overlay is hidden, so the first value shown
            // after F3 is already settled.
            if (!Shown || _runner == null || Time.unscaledTime < _refreshAt) return;
            _refreshAt = Time.unscaledTime + RefreshSeconds;
            float fps = _frameSeconds > 0f ? 1f / _frameSeconds : 0f;
            _content = new GUIContent(
                $"Performance  (F3)\n{fps:0} fps  {(_frameSeconds * 1000f):0.0} ms\n" + _runner.CoopReport());
        }

        private void OnGUI()
        {
            // This fallback covers only the case where no UI-document cover could be built; when
            // one exists, UpdateRecovery shows it.
            if (_runner != null && _runner.PresentationSuppressed && _recovery == null)
            {
                // Without a UI-document cover, fall back to a plain IMGUI one.
                GUI.depth = -10000;
                // GUI.depth only orders IMGUI scripts against each other; the early return then
                // skips the stats box for this frame.
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.blackTexture);
                GUI.Label(new Rect(Screen.width / 2f - 100f, Screen.height / 2f - 20f, 200f, 40f), "Reconnecting…");
                return;
            }
            if (!Shown) return;
            if (_style == null)
                _style = new GUIStyle(GUI.skin.box) { alignment = TextAnchor.UpperLeft, fontSize = 14, wordWrap = false };
            Vector2 size = _style.CalcSize(_content);
            // The padding gives the text a margin inside the box, and the box sits 12 pixels from
            // the top-right corner.
            float width = size.x + 12f;
            float height = size.y + 8f;
            GUI.Box(new Rect(Screen.width - width - 12f, 12f, width, height), _content, _style);
        }

        private void UpdateRecovery()
        {
            bool suppressed = _runner != null && _runner.PresentationSuppressed;
            if (suppressed && _recovery == null)
            {
                // Reuse the scene's panel settings, so the cover draws on the same display as the game's UI.
                UIDocument gameplayDocument = Object.FindFirstObjectByType<UIDocument>();
                if (gameplayDocument != null && gameplayDocument.panelSettings != null)
                {
                    var recoveryObject = new GameObject("Connection recovery");
                    recoveryObject.transform.SetParent(transform, false);
                    _recoveryDocument = recoveryObject.AddComponent<UIDocument>();
                    _recoveryDocument.panelSettings = gameplayDocument.panelSettings;
                    // This very high sorting order draws the cover above every other panel that
                    // shares these settings.
                    _recoveryDocument.sortingOrder = 1000000f;
                    _recovery = _recoveryDocument.rootVisualElement;
                    _recovery.style.position = Position.Absolute;
                    _recovery.style.top = _recovery.style.right = _recovery.style.bottom = _recovery.style.left = 0f;
                    _recovery.style.backgroundColor = new Color(0.025f, 0.03f, 0.045f);
                    _recovery.style.alignItems = Align.Center;
                    _recovery.style.justifyContent = Justify.Center;
                    _recovery.focusable = true;
                    // Stopping key and pointer-down events at the focused root keeps them from
                    // reaching the game's UI behind the cover.
                    _recovery.RegisterCallback<KeyDownEvent>(e => e.StopImmediatePropagation(), TrickleDown.NoTrickleDown);
                    _recovery.RegisterCallback<PointerDownEvent>(e => e.StopImmediatePropagation(), TrickleDown.NoTrickleDown);
                    var label = new Label("Reconnecting…");
                    label.style.fontSize = 24f;
                    label.style.color = new Color(0.92f, 0.89f, 0.82f);
                    _recovery.Add(label);
                }
            }
            if (_recovery == null) return;
            // The cover is kept and only hidden once suppression ends, so it is built once and
            // reused for later reconnects.
            _recovery.style.display = suppressed ? DisplayStyle.Flex : DisplayStyle.None;
            // Focus is requested every suppressed frame, so the key blocker keeps focus even if
            // something else takes it.
            if (suppressed) _recovery.Focus();
        }
    }
}
