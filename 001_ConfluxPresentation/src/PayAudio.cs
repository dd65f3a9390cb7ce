using UnityEngine;

namespace Conflux.Presentation
{
    // The clear receipt's sound, keyed off the counters the board already
    // climbs to: one coin per twelfth of the gain, the pitch riding the count;
    // the coin pile landing as the gauge stops; then the gauge's own sweep,
    // pitched by its glow and paused wherever the gauge holds.
    public sealed class PayAudio
    {
        private readonly AudioView _audio;
        private RollupStart _roll;
        private int _coins;
        private bool _landed;
        private float _start = -1f;
        private Voice _sweep = Voice.None;
        public PayAudio(AudioView audio) { _audio = audio; }

        public void Stop()
        {
            _start = -1f;
            StopSweep();
        }

        public void Begin(in RollupStart roll, float now)
        {
            StopSweep();
            _roll = roll;
            _start = now;
            _coins = 0;
            _landed = roll.GoldGain <= 0;
        }

        public void Update(float now)
        {
            if (_start < 0f) return;
            float elapsed = now - _start;
            if (!_landed)
            {
                int coins = Mathf.Min(12, _roll.GoldGain);
                // The coin count follows the gold counter's progress, scaled to at most 12 coins.
                // For example, a gain of 30 with the counter at 15 gives 15 * 12 / 30 = 6 coins.
                int count = ClearRollup.Gold(0, _roll.GoldGain, elapsed) * coins
                    / Mathf.Max(1, _roll.GoldGain);
                // At 1.2 s the pile lands and ends the coins, whatever count was reached.
                if (elapsed >= 1.2f)
                {
                    _audio.Play("run.pay_coin_land", default, 0, 1f, 0f);
                    _landed = true;
                }
                else if (count > _coins)
                {
                    _coins = count;
                    // Pitch rises up to 12% by the last coin. Twelve coins sit at 1.0 + 0.12 * n /
                    // 12.
                    _audio.Play("run.pay_coin", default, 0, 1f + 0.12f * count / coins, 0f);
                }
            }
            // The sweep plays only when the pay carries experience.
            bool swept = false;
            if (_roll.XpGain > 0)
            {
                // The sweep begins 0.4 s after the receipt starts and runs for the XP gauge's own
                // duration.
                float sweep = 0.4f + ClearRollup.XpSeconds(_roll.LevelBefore, _roll.XpBefore, _roll.XpGain);
                swept = elapsed < sweep;
                if (swept && elapsed >= 0.4f)
                {
                    ClearRollup.Xp(_roll.LevelBefore, _roll.XpBefore, _roll.XpGain, elapsed,
                        out _, out float glow);
                    // Restarts the sweep if the pool has reclaimed it.
                    if (!_audio.Pool.Owns(_sweep))
                        _sweep = _audio.Play("run.pay_xp", default, 0, 1f, 0f);
                    _audio.Pool.Pause(_sweep, ClearRollup.Holding(_roll.LevelBefore, _roll.XpBefore,
                        _roll.XpGain, elapsed));
                    _audio.Pool.SetPitch(_sweep, 1f + 0.15f * glow);
                }
                if (!swept) StopSweep();
            }
            // The rise holds until the gauge has stopped.
            if (_landed && !swept) _start = -1f;
        }

        private void StopSweep()
        {
            // Only a voice this receiver still owns is faded, so a reclaimed slot that now belongs
            // to another sound is left alone.
            if (_audio.Pool.Owns(_sweep)) _audio.Pool.FadeOut(_sweep, 0.2f);
            _sweep = Voice.None;
        }
    }
}
