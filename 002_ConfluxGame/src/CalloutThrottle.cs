/*
 * Wall-clock cooldown: Ready holds once the cooldown has passed since the last Consume, and
 * Remaining01 gives the fraction still left.
 */
namespace Conflux.Game
{
	/// <summary>Per-player wall clock cooldown; reconnect state never transfers.</summary>
	public sealed class CalloutThrottle
	{
		private readonly double cooldown;
		/// <summary>
		/// Negative infinity makes the first Ready true.
		/// </summary>
		private double last = double.NegativeInfinity;

		public CalloutThrottle(double cooldownSeconds = 1.0)
		{
			cooldown = cooldownSeconds;
		}

		public bool Ready(double now)
		{
			return now - last >= cooldown;
		}

		public void Consume(double now)
		{
			last = now;
		}

		public float Remaining01(double now)
		{
			if (cooldown <= 0.0) return 0f;
			// With cooldown 1, last 10 and now 10.25, r is 0.75, clamped to the range 0 to 1.
			double r = (cooldown - (now - last)) / cooldown;
			return (float)(r < 0.0 ? 0.0 : r > 1.0 ? 1.0 : r);
		}
	}
}
