using System;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Conflux.Game
{
	/// <summary>
	/// Alt-click callout wheel. Order: mobile decline, escape decline, blocking
	/// UI, Alt, pointer over UI, throttle, ground (pointer-down starts; movement
	/// moves the wheel only once open). Runs ahead of SimRunner so the same
	/// gesture does not also lead to a movement order.
	/// </summary>
	[DefaultExecutionOrder(-250)]
	public sealed class CalloutInput : MonoBehaviour
	{
		/// <summary>
		/// A mouse build always uses the PC thresholds.
		/// </summary>
		private readonly CalloutGesture _gesture = new CalloutGesture(CalloutThresholds.Pc);
		private readonly CalloutThrottle _throttle = new CalloutThrottle(1.0);
		private LocalPlayerInput _input;
		private SimRunner _runner;
		private bool _claims, _claimEnds, _prevLeft, _prevRight, _prevEsc;
		private Vec2 _point;

		/// <summary>Test seams; null uses the live actions and scene.</summary>
		public Func<PlayerAction, bool> QueueHook { get; set; }
		public Func<Vector2, bool> OverUiHook { get; set; }
		/// <summary>World point under a screen point, non-null exactly when grounded.</summary>
		public GroundProbe GroundHook { get; set; }
		public Func<double> Clock { get; set; }
		public Func<bool> BlockedHook { get; set; }
		/// <summary>Focus source for wedge teardown; null uses Application.isFocused.</summary>
		public Func<bool> FocusedHook { get; set; }

		public delegate bool GroundProbe(Vector2 screen, out Vec2 point);

		public bool ClaimsPointer => _claims;
		public bool Active => _gesture.Active;
		public bool WheelOpen => _gesture.WheelOpen;
		public Vector2 WheelOrigin => _gesture.Origin;
		public Sim.Callout Highlighted => _gesture.Highlighted;
		public bool Cooling => !_throttle.Ready(Now);
		/// <summary>Escape closed the wheel this tick; pause menu reads it after callouts.</summary>
		public bool EscapeConsumed { get; private set; }

		private double Now => Clock != null ? Clock() : Time.unscaledTimeAsDouble;

		/// <summary>Reads the inspect action's bound controls, falling back to the Alt key.</summary>
		public static bool AltHeld()
		{
			var a = LocalPlayerInput.InspectAction;
			if (a != null)
			{
				// A disabled inspect action counts as not held, even if Alt is down.
				if (!a.enabled) return false;
				foreach (InputControl c in a.controls)
					if (c is ButtonControl b && b.isPressed) return true;
				return false;
			}
			Keyboard k = Keyboard.current;
			return k != null && k.altKey.isPressed;
		}

		private void Awake() { Bind(); }

		private void OnDisable() { Reset(); }

		private void OnApplicationFocus(bool focused) { if (!focused) _gesture.Cancel(); }

		private bool Focused => FocusedHook != null ? FocusedHook() : Application.isFocused;

		private void Bind()
		{
			if (_input == null)
			{
				_input = GetComponent<LocalPlayerInput>();
				if (_input != null) _input.Callouts = this;
			}
			if (_runner == null) _runner = GetComponent<SimRunner>();
		}

		private void Reset()
		{
			_gesture.Cancel();
			_claims = false;
		}

		private void Update() { Tick(); }

		/// <summary>Poll once per frame.</summary>
		public void Tick()
		{
			EscapeConsumed = false;
			// A claim held through a release lasts one more frame, so the runner skips that
			// release as well.
			if (_claimEnds) { _claims = false; _claimEnds = false; }
			Bind();
			if (MobileInputMode.Enabled)
			{
				Reset();
				// Resetting the previous states keeps a stale press from looking like a fresh edge
				// when mouse mode returns.
				_prevLeft = _prevRight = _prevEsc = false;
				return;
			}
			Mouse mouse = Mouse.current;
			if (mouse == null) { Reset(); return; }
			Keyboard keyboard = Keyboard.current;
			double now = Now;
			Vector2 at = mouse.position.ReadValue();
			bool left = mouse.leftButton.isPressed;
			bool right = mouse.rightButton.isPressed;
			bool esc = keyboard != null && keyboard.escapeKey.isPressed;
			// The previous-state comparison catches edges the frame flags miss, such as when Tick
			// is driven by hand.
			bool pressed = mouse.leftButton.wasPressedThisFrame || left && !_prevLeft;
			bool released = mouse.leftButton.wasReleasedThisFrame || !left && _prevLeft;
			bool rightDown = mouse.rightButton.wasPressedThisFrame || right && !_prevRight;
			bool escDown = keyboard != null && (keyboard.escapeKey.wasPressedThisFrame || (esc && !_prevEsc));
			// Without focus, release events can be lost, so an active gesture would never end.
			if (_gesture.Active && !Focused) _gesture.Cancel();
			Apply(at, now, left, pressed, released, rightDown, escDown);
			_prevLeft = left;
			_prevRight = right;
			_prevEsc = esc;
		}

		/// <summary>Applies one frame of pointer state without reading devices.</summary>
		public void Apply(Vector2 at, double now, bool left, bool pressed, bool released,
			bool rightDown, bool escDown)
		{
			// Blocking UI may arrive between frames; drop the gesture.
			if (_gesture.Active && Blocked) _gesture.Cancel();
			// Open wedge eats these before movement or main-menu pause sees them.
			if (_gesture.Active)
			{
				if (escDown && _gesture.WheelOpen) { _gesture.Cancel(); EscapeConsumed = true; }
				else if (rightDown) _gesture.Cancel();
			}
			// A press released inside one frame becomes a tap, never an orphan wedge.
			if (pressed && released && (left || _gesture.Active || _claims))
			{ Release(at, now); _claims = false; released = !left; }
			if (pressed) Press(at, now);
			else if (left) _gesture.Move(at, now);
			if (released) { Release(at, now); _claimEnds = true; }
			// With the button up and no release, any leftover claim is cleared.
			if (!left && !released) _claims = false;
		}

		private bool Blocked => BlockedHook != null
			? BlockedHook()
			: _runner != null && (_runner.Overlays.BlocksInput || _runner.Overlays.Any || _runner.Screens.Current != RunScreen.None);

		private void Press(Vector2 at, double now)
		{
			if (!AltHeld()) return;
			// The pointer is claimed even when the gesture is refused, so an Alt-click never
			// becomes a movement order.
			_claims = true;
			bool overUi = OverUiHook != null ? OverUiHook(at) : PointerOverUi.At(at, Camera.main);
			if (overUi || !_throttle.Ready(now) || Blocked) return;
			if (!TryGround(at, out _point)) return;
			_gesture.Begin(at, now);
		}

		private void Release(Vector2 at, double now)
		{
			if (!_gesture.Active) return;
			Sim.Callout? chosen = _gesture.End(at, now);
			if (chosen == null) return;
			// Single attempt only; the runner owns queue capacity and FIFO ordering.
			var action = PlayerAction.Ping((Sim.Callout)chosen, _point);
			bool sent = QueueHook != null ? QueueHook(action) : _runner != null && _runner.QueuePing(action);
			// The cooldown is used only when the ping is queued, so a refused ping can be retried
			// at once.
			if (sent) _throttle.Consume(now);
		}

		private bool TryGround(Vector2 at, out Vec2 point)
		{
			if (GroundHook != null) return GroundHook(at, out point);
			point = Vec2.Zero;
			return _input != null && _input.TryPointOnGround(Camera.main, out point);
		}
	}
}
