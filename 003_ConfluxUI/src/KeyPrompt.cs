using Conflux.Game;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>
    /// The prompt a labelled action wears above it: the binding as a keycap, the verb beside it, one
    /// joined card. On mobile there's no key to press, so the key goes and the verb shows on its own.
    /// </summary>
    public sealed class KeyPrompt : VisualElement
    {
        public string Text { get; private set; } = string.Empty;
        bool _showKey;

        public KeyPrompt()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("interact-prompt");
            Kit.Framed(this, ShapeKind.Chamfer);
            Key = new KeyCap("");
            Key.AddToClassList("prompt-key");
            Add(Key);
            Label = new Label { pickingMode = PickingMode.Ignore };
            Label.AddToClassList("prompt-label");
            Add(Label);
            style.display = DisplayStyle.None;
        }

        public KeyCap Key { get; }
        public Label Label { get; }

        /// <summary>Set a prompt's text: "[E] Chop" splits into the cap and the verb, anything else shows
        /// whole (reads, states, counts).</summary>
        public void Set(string text)
        {
            // Rechecked on every Set so a switch to or from mobile input shows or hides the key
            // even with unchanged text.
            var showKey = !MobileInputMode.Enabled;
            if (text == Text && _showKey == showKey) { return; }
            _showKey = showKey;
            // Null is stored as empty, so Text is never null.
            Text = text ?? string.Empty;
            if (TrySplit(Text, out var key, out var verb))
            {
                Key.Key = key;
                Key.style.display = showKey ? DisplayStyle.Flex : DisplayStyle.None;
                Label.text = verb;
            }
            else
            {
                // Text that doesn't split never shows a key, even on desktop.
                Key.style.display = DisplayStyle.None;
                Label.text = Text;
            }
        }

        public static bool TrySplit(string text, out string key, out string label)
        {
            key = label = null;
            // Only text starting with '[' can carry a key.
            if (string.IsNullOrEmpty(text) || text[0] != '[') { return false; }
            var close = text.IndexOf("] ", System.StringComparison.Ordinal);
            // The key must be at least one character: "[] Go" has close 1 and shows whole.
            if (close < 2) { return false; }
            key = text.Substring(1, close - 1);
            // Splits at the first "] ": "[E] Chop" gives key "E" and label "Chop".
            label = text.Substring(close + 2);
            return true;
        }
    }
}
