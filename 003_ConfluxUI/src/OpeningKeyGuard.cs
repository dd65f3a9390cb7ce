using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    // Keeps the bind keystroke out of the field it opened. While armed, a key down that matches the bind key
    // (by character or key code) is stopped in the trickle-down phase, before the field can consume it;
    // releasing that key disarms the guard.
    public sealed class OpeningKeyGuard
    {
        private char _character;

        public OpeningKeyGuard(TextField field)
        {
            field.RegisterCallback<KeyDownEvent>(OnKeyDown, TrickleDown.TrickleDown);
            field.RegisterCallback<KeyUpEvent>(OnKeyUp, TrickleDown.TrickleDown);
        }

        public bool Armed { get; private set; }

        public void Arm(string keyName)
        {
            // Any earlier arm is dropped first, so an unusable key name leaves the guard off.
            Armed = false;
            if (string.IsNullOrEmpty(keyName)) return;
            if (keyName == "SPACE") _character = ' ';
            else if (keyName.Length == 1 && char.IsLetterOrDigit(keyName[0])) _character = char.ToLowerInvariant(keyName[0]);
            else return; // nothing to feed back as a character; consuming by key code alone could eat real typing
            Armed = true;
        }

        public void Release() => Armed = false;

        private bool Matches(char c) => Armed && c != '\0' && char.ToLowerInvariant(c) == _character;

        private void OnKeyDown(KeyDownEvent e)
        {
            // Either the character or the key code is enough, since a press may report only one of
            // the two.
            if (!Matches(e.character) && !(Armed && KeyMatches(e.keyCode))) return;
            e.StopImmediatePropagation();
        }

        private void OnKeyUp(KeyUpEvent e)
        {
            // Only the release of the bound key disarms, so other keys released in between leave
            // the guard on.
            if (Armed && KeyMatches(e.keyCode)) Armed = false;
        }

        private bool KeyMatches(KeyCode code)
        {
            if (code == KeyCode.None) return false;
            if (_character == ' ') return code == KeyCode.Space;
            // Letter key codes here follow lowercase character values: 'c' maps to the code equal
            // to 'a' + 2.
            if (_character >= 'a' && _character <= 'z') return (int)code == 'a' + (_character - 'a');
            // Digits match both the top-row key and the keypad key; '3' matches '0' + 3 or Keypad0
            // + 3.
            return _character >= '0' && _character <= '9' && ((int)code == '0' + (_character - '0') || (int)code == (int)KeyCode.Keypad0 + (_character - '0'));
        }
    }
}
