/*
 * Builds an absolutely positioned, non-interactive row holding a fixed caption and a code label.
 * The row stays hidden until Show receives text. On each call, Refresh hides the chip when it is
 * covered or Alt is up. Otherwise it resolves the join code from RunLaunch, falling back to the
 * active transport. Normalization through Pick is cached by the raw string, and Show touches the
 * label only when the text changes. Pick and TextFor are pure static helpers.
 */
using Conflux.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    // Shows the code the party was joined with while Alt is held and no page covers the HUD.
    public sealed class PartyCodeChip : VisualElement
    {
        public const string Caption = "PARTY CODE";
        // Right offset of the chip on desktop.
        public const int DesktopRight = 236;

        readonly Label _code;
        string _shown;
        string _raw;
        string _norm;

        public PartyCodeChip()
        {
            // Ignoring picking keeps the chip from taking pointer events meant for what lies
            // beneath it.
            pickingMode = PickingMode.Ignore;
            style.display = DisplayStyle.None;
            style.position = Position.Absolute;
            style.top = 20;
            style.right = DesktopRight;
            style.flexDirection = FlexDirection.Row;
            style.alignItems = Align.Center;
            style.paddingTop = style.paddingBottom = 4;
            style.paddingLeft = style.paddingRight = 12;
            style.backgroundColor = UiPalette.Slate;
            style.borderTopWidth = style.borderBottomWidth = style.borderLeftWidth = style.borderRightWidth = 1;
            style.borderTopColor = style.borderBottomColor = style.borderLeftColor = style.borderRightColor = UiPalette.Ember;

            var caption = new Label(Caption) { pickingMode = PickingMode.Ignore };
            Plain(caption, 12, UiPalette.SandstoneDim, 2f);
            caption.style.marginRight = 8;
            Add(caption);

            _code = new Label { pickingMode = PickingMode.Ignore };
            Plain(_code, 20, UiPalette.Bone, 2f);
            _code.AddToClassList("t-num"); // lining digits
            Add(_code);
        }

        static void Plain(Label label, int size, Color color, float spacing)
        {
            // Margins and padding are zeroed so each label is sized by its text alone.
            label.style.marginTop = label.style.marginLeft = label.style.marginRight = label.style.marginBottom = 0;
            label.style.paddingTop = label.style.paddingLeft = label.style.paddingRight = label.style.paddingBottom = 0;
            label.style.fontSize = size;
            label.style.color = color;
            label.style.letterSpacing = spacing;
            label.style.unityFontStyleAndWeight = FontStyle.Bold;
        }

        public static bool AltHeld() => Conflux.Game.CalloutInput.AltHeld();

        public void Refresh(bool covered)
        {
            // When hidden, the code lookup is skipped entirely.
            if (covered || !AltHeld())
            {
                Show(null);
                return;
            }
            string joined = Conflux.Game.RunLaunch.JoinCode;
            // A blank join code falls back to the transport's code, which is null when there is no
            // active transport.
            if (string.IsNullOrWhiteSpace(joined)) joined = Conflux.Game.RunLaunch.ActiveTransport?.JoinCode;
            // Normalization runs only when the raw code changes. " ab12 " becomes "AB12", and a
            // null or blank code becomes null, which Show hides.
            if (joined != _raw)
            {
                _raw = joined;
                _norm = Pick(joined, null);
            }
            Show(_norm);
        }

        public static string Pick(string joinedWith, string sessionCode)
        {
            // The joined code wins, and whitespace counts as missing, so a blank one falls back to
            // sessionCode.
            string raw = !string.IsNullOrWhiteSpace(joinedWith) ? joinedWith : sessionCode;
            return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim().ToUpperInvariant();
        }

        public static string TextFor(bool altHeld, bool covered, string code)
            => altHeld && !covered && !string.IsNullOrEmpty(code) ? code : null;

        public void Show(string text)
        {
            if (text == null)
            {
                style.display = DisplayStyle.None;
                return;
            }
            // The label's text is reassigned only when it differs from what is already shown.
            if (text != _shown) { _shown = text; _code.text = text; }
            style.display = DisplayStyle.Flex;
        }
    }
}
