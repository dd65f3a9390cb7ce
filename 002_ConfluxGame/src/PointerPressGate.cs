using System;

namespace Conflux.Game
{
    /// <summary>
    /// Keeps one physical pointer actuation from becoming a game action after
    /// it identifies UI. The blocking decision is made once at the press
    /// edge and held until that same button is released.
    /// </summary>
    public sealed class PointerPressGate
    {
        bool _held;
        public bool Blocked { get; private set; }

        /// <summary>
        /// Accepts non-pointer actuation without consulting UI. For every
        /// pointer press edge, samples UI exactly once and blocks the press
        /// when it is over UI. A release while a press is blocked is
        /// blocked; a release after an accepted press remains an ordinary
        /// release.
        /// </summary>
        public bool Admit(bool pressedThisFrame, bool held, bool fromPointer, Func<bool> overUi)
        {
            // A hold that starts without a reported press edge still counts as a new press.
            bool confirmedPress = pressedThisFrame || (held && !_held);
            _held = held;
            if (confirmedPress)
                Blocked = fromPointer && overUi != null && overUi();
            else if (!held)
            {
                bool releaseBlocked = Blocked;
                Blocked = false;
                return !releaseBlocked;
            }
            return !Blocked;
        }

        public void Reset()
        {
            _held = false;
            Blocked = false;
        }
    }
}
