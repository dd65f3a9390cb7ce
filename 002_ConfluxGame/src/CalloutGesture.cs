/*
 * Turns one pointer press into a callout. A press opens the wheel once it travels TapPixels or is
 * held for TapSeconds. On release, the offset from the origin picks a wedge, or Ping if the offset
 * stays inside WedgePixels or the wheel never opened. CalloutThresholds holds the PC and touch
 * presets, and the touch preset scales the wedge radius.
 */
using Conflux.Sim;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Conflux.Game
{
	public readonly struct CalloutThresholds
	{
		public readonly float TapSeconds;
		public readonly float TapPixels;
		public readonly float WedgePixels;
		public CalloutThresholds(float tapSeconds, float tapPixels, float wedgePixels)
		{ TapSeconds = tapSeconds; TapPixels = tapPixels; WedgePixels = wedgePixels; }
		public static CalloutThresholds Pc => new(0.2f, 10f, 40f);
		/// <summary>
		/// A scale of 2 gives an 80-pixel dead zone around the origin.
		/// </summary>
		public static CalloutThresholds Touch(float scale) => new(0.35f, 12f, 40f * scale);
	}

	/// <summary>One muscle: presses open after tap time or travel; direction wins only inside a wheel.</summary>
	public sealed class CalloutGesture
	{
		private readonly CalloutThresholds t;
		private double startTime;
		public CalloutGesture(CalloutThresholds thresholds) { t = thresholds; }
		public bool Active { get; private set; }
		public bool WheelOpen { get; private set; }
		public Vector2 Origin { get; private set; }
		public Sim.Callout Highlighted { get; private set; }

		public void Begin(Vector2 screen, double now)
		{
			Active = true;
			WheelOpen = false;
			Origin = screen;
			startTime = now;
			Highlighted = Sim.Callout.Ping;
		}

		public void Move(Vector2 screen, double now)
		{
			if (!Active) return;
			// Once open, the wheel stays open until Reset, even if the pointer returns to the
			// origin.
			if (!WheelOpen && (screen - Origin).magnitude >= t.TapPixels) WheelOpen = true;
			Advance(now);
			if (WheelOpen) Highlighted = Pick(screen - Origin, t.WedgePixels);
		}

		/// <summary>Clock fallback for a motionless pc hold; touch passes events here anyway.</summary>
		public void Advance(double now)
		{
			if (Active && !WheelOpen && now - startTime >= t.TapSeconds) WheelOpen = true;
		}

		public Sim.Callout? End(Vector2 screen, double now)
		{
			if (!Active) return null;
			// The final Move lets the release point itself open the wheel and take part in the
			// pick.
			Move(screen, now);
			// Releasing before the wheel opened yields Ping, a tap; null means there was no
			// gesture.
			Sim.Callout chosen = WheelOpen ? Pick(screen - Origin, t.WedgePixels) : Sim.Callout.Ping;
			Reset();
			return chosen;
		}

		public void Cancel()
		{
			Reset();
		}

		private void Reset()
		{
			Active = false;
			WheelOpen = false;
			Highlighted = Sim.Callout.Ping;
		}

		public static Sim.Callout Pick(Vector2 offset, float wedgePixels)
		{
			// For example, with a 40-pixel wedge, offset (30, 30) has a squared length of 1800,
			// which is above 1600, so it leaves the dead zone; the tie of |y| with |x| then goes
			// to the vertical axis, giving Rally.
			if (offset.sqrMagnitude <= wedgePixels * wedgePixels) return Sim.Callout.Ping;
			float ax = Mathf.Abs(offset.x);
			// Positive y is up in Unity screen space, so an upward offset picks Rally and a
			// downward one picks Retreat.
			if (Mathf.Abs(offset.y) >= ax) return offset.y > 0f ? Sim.Callout.Rally : Sim.Callout.Retreat;
			return offset.x > 0f ? Sim.Callout.Attack : Sim.Callout.Careful;
		}
	}
}
