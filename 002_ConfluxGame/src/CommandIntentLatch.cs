/*
 * Remembers which intent each of four button slots was pressed with, so a later sample of held
 * buttons can report it. NotePressed records presses, Take consumes the pending first-press
 * record, and Clear forgets everything.
 */
using Conflux.Sim;

namespace Conflux.Game
{
    public sealed class CommandIntentLatch
    {
        private RecastIntents _holding;
        private RecastIntents _pending;
        private Buttons _pendingButtons;

        public void NotePressed(Buttons pressed, System.Func<int, int> resolve)
        {
            for (int slot = 0; slot < 4; slot++)
            {
                Buttons button = PlayerState.ButtonFor(slot);
                if ((pressed & button) == 0) continue;
                // Without a resolver, every press records intent 0.
                int intent = resolve != null ? resolve(slot) : 0;
                _holding = _holding.With(slot, intent);
                // The pending sample keeps the first edge's decision; holding keeps the newest.
                if ((_pendingButtons & button) == 0)
                {
                    _pending = _pending.With(slot, intent);
                    _pendingButtons |= button;
                }
            }
        }

        /// <summary>Returns command commitments only for controls whose button bit is being sampled.</summary>
        public RecastIntents Take(Buttons held)
        {
            // Example: slot 0 is pressed with intent 2 and then 5 before a Take. Pending keeps 2
            // and holding keeps 5, so Take returns 2. A later Take, with the button still held,
            // returns 5. Slots that are not held stay default.
            RecastIntents sampled = default;
            for (int slot = 0; slot < 4; slot++)
            {
                Buttons button = PlayerState.ButtonFor(slot);
                if ((held & button) == 0) continue;
                sampled = sampled.With(slot,
                    (_pendingButtons & button) != 0 ? _pending[slot] : _holding[slot]);
            }
            // Only the pending record resets; holding persists for buttons kept down across
            // samples.
            _pendingButtons = 0;
            _pending = default;
            return sampled;
        }

        public void Clear()
        {
            _holding = _pending = default;
            _pendingButtons = 0;
        }
    }
}
