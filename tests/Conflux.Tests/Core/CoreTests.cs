/*
 * Checks that a frame turns into whole fixed steps with the leftover kept, and that a cooldown
 * reports readiness and remaining time.
 */
using Conflux.Core;
using Xunit;

namespace Conflux.Tests.Core
{
    public class CoreTests
    {
        [Fact]
        public void LongFrameYieldsSeveralStepsAndKeepsTheRest()
        {
            var ticks = new TickAccumulator();
            // 0.05 holds two steps of 0.02, leaving about 0.01.
            Assert.Equal(2, ticks.Advance(0.05f, 0.02f));
            Assert.InRange(ticks.Remainder, 0.0099f, 0.0101f);
            Assert.Equal(1, ticks.Advance(0.5f, 0f));
            Assert.InRange(ticks.Remainder, 0.0099f, 0.0101f);
        }

        [Fact]
        public void CooldownIsReadyWhenItsDurationHasPassed()
        {
            var cooldown = new CooldownTimer();
            cooldown.Begin(10f, 2f);
            Assert.False(cooldown.IsReady(11f));
            // Begun at 10 for 2, so 1 remains at 11; at 13 the result stops at 0 rather than going
            // negative.
            Assert.Equal(1f, cooldown.Remaining(11f));
            Assert.True(cooldown.IsReady(12f));
            Assert.Equal(0f, cooldown.Remaining(13f));
        }
    }
}
