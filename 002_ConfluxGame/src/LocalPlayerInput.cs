using System;
using System.Collections.Generic;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Conflux.Game
{
    /// <summary>
    /// Turns the seat's devices into the sim's <see cref="PlayerCommand"/>. Everything the
    /// player presses is bindable: gameplay polls the map's actions each frame, and the
    /// overlays read the action path (<see cref="InspectAction"/>). What an edge consumer
    /// reads is <see cref="PressedThisFrame"/>, refreshed at the top of the frame. The
    /// per-frame latch keeps a press-and-release between ticks from being lost, so it still
    /// fires once.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public sealed class LocalPlayerInput : MonoBehaviour
    {
        // The map the player acts in. Its name is the consumers' contract — they find "Inspect"
        // on it — so the coupling is here rather than repeated as a string at each of them.
        public const string ActionMapName = "Player";

        // Assigned in the inspector. Whatever asset it is, it must carry a map with this name
        // holding the actions below; without an asset the component disables itself at Awake.
        [SerializeField] InputActionAsset _controls;
        // The height of the ground plane that pointer and touch aim are projected onto.
        [SerializeField] float _groundY;

        // The live copy this component drives. Never the asset it was copied from — so writing a
        // binding override, and disabling when this object does, leaves the shared asset alone.
        InputActionAsset _actions;

        /// <summary>
        /// Resolved once at Awake from the live copy; stays null when Awake disabled the component,
        /// which every reader checks.
        /// </summary>
        InputActionMap _map;
        InputAction _move, _point, _tree, _interact, _cancel;
        // One per button; parallel to ButtonActions below, not to the enum values: the two are
        // independent spaces (Buttons is a flag set, ButtonActions an indexed array), so pairing
        // them by array index would couple a flag's order to the action map's and silently send
        // the right press to the wrong action if either ever moved on its own.
        readonly InputAction[] _buttons = new InputAction[ButtonActions.Length];
        // The button's action → the Buttons bit it reports — the single place that pairing is
        // written down. Keyed by the action's name in the asset.
        static readonly (string action, Buttons button)[] ButtonActions =
        {
            ("Primary", Buttons.Primary),
            ("Secondary", Buttons.Secondary),
            ("SlotQ", Buttons.SlotQ),
            ("SlotE", Buttons.SlotE),
            ("Dash", Buttons.Dash),
            ("Ultimate", Buttons.Ultimate),
        };
        // One per button, parallel to _buttons and to ButtonActions. Kept apart from _latch deliberately:
        // the latch answers "did this fire and has anything taken it" and must keep its contract for the
        // spell buttons; this answers "has this button been up since *any* consumer last took a press".
        readonly PointerPressGate[] _uiGates = new PointerPressGate[ButtonActions.Length];
        // The button latch's twin for *which spell* to cast — see <see cref="CommandIntentLatch"/>.
        // Read-and-reset on the same consumers as _latch, against the same bits.
        readonly CommandIntentLatch _commandIntents = new CommandIntentLatch();

        /// <summary>
        /// A struct-style latch: presses noted between ticks accumulate until a Take drains them,
        /// so a tap shorter than a tick still reaches one command.
        /// </summary>
        ButtonLatch _latch;
        /// <summary>
        /// Compared against TouchEnabled each Update to detect a mode switch; starts false, so a
        /// session that opens in touch mode clears once on its first frame.
        /// </summary>
        bool _wasTouchEnabled;
        /// <summary>
        /// One-shot touch requests, each set by its Request method and cleared by the matching Take
        /// or by ClearTouch.
        /// </summary>
        bool _touchTree, _touchInteract, _touchCancel;
        /// <summary>
        /// Found or added lazily once Camera.main exists; stays null until then.
        /// </summary>
        MobileViewport? _touchViewport;

        // The touch state, read instead of the devices while touch input mode is on.
        public TouchInputState Touch { get; } = new TouchInputState();

        // The map's Inspect action, for the overlays; cleared when this component lets go of it.
        public static InputAction? InspectAction { get; private set; }

        // Maps a spell slot to the spell it recasts, handed to the intent latch with each press.
        public Func<int, int> RecastIdForSlot { get; set; }

        public bool TouchEnabled => MobileInputMode.Enabled;

        public bool TouchBlocked { get; private set; }

        public Vec2 TouchCasterPosition
        {
            get => Touch.CasterPosition;
            set => Touch.CasterPosition = value;
        }

        public event Action? TouchCleared;

        public void RequestTree() => _touchTree = true;
        public void RequestInteract() => _touchInteract = true;
        public void RequestCancel() => _touchCancel = true;

        /// <summary>
        /// Also zeroes PressedThisFrame, so an edge consumer reading after a clear sees no presses
        /// left from before it.
        /// </summary>
        public void ClearTouch()
        {
            Touch.Clear();
            _touchTree = _touchInteract = _touchCancel = false;
            PressedThisFrame = 0;
            TouchCleared?.Invoke();
        }

        /// <summary>
        /// Take(0) drains the latch with nothing held, so presses noted before the call never reach
        /// a later command.
        /// </summary>
        public void ClearAllInput()
        {
            ClearTouch();
            _latch.Take(0);
            _commandIntents.Clear();
        }

        public event Action? Interrupted;

        /// <summary>
        /// Listeners hear Interrupted only after every input source is already empty.
        /// </summary>
        public void Interrupt()
        {
            ClearAllInput();
            Interrupted?.Invoke();
        }

        // Applies the authority's input mask to what is already latched: neutral drops everything,
        // a combat block keeps only a pending Dash.
        public void ApplyAuthorityInputMask(bool neutral, bool blockCombat)
        {
            if (neutral)
            {
                ClearAllInput();
            }
            else if (blockCombat)
            {
                // Draining and re-noting only the Dash bit leaves a pending Dash in place while
                // every other pending press is dropped.
                Buttons kept = _latch.Take(0) & Buttons.Dash;
                _latch.NotePressed(kept);
                _commandIntents.Clear();
            }
            // Touch is only blocked or unblocked in touch mode; a blocked state set earlier stays
            // until touch mode sets it again.
            if (TouchEnabled) SetTouchBlocked(neutral || blockCombat);
        }

        public void SetTouchBlocked(bool blocked)
        {
            // Clears only on the transition into blocked, so repeated calls while blocked do not
            // fire TouchCleared every tick.
            if (blocked && !TouchBlocked) ClearTouch();
            TouchBlocked = blocked;
        }

        // A drag on the touch panel, in the panel's logical units, as a ground offset from the caster.
        public Vec2 ProjectTouchDelta(Camera camera, Vector2 logicalDelta, Vector2 panelSize)
        {
            // A missing camera or a ray that misses the ground gives a zero offset rather than a
            // stale one.
            if (camera == null) return Vec2.Zero;
            Vector3 screen = camera.WorldToScreenPoint(SimSpace.ToWorld(TouchCasterPosition, 0f));
            // The panel's y runs downward, the screen's upward.
            screen.x += logicalDelta.x * Screen.width / Mathf.Max(1f, panelSize.x);
            // Logical units scale to pixels per axis; Max(1, …) keeps a zero-sized panel from
            // dividing by zero. For a 200-unit-wide panel on a 1000-pixel screen, a 10-unit drag
            // moves 50 pixels.
            screen.y -= logicalDelta.y * Screen.height / Mathf.Max(1f, panelSize.y);
            Vector3 hit = default;
            if (!Characters.GroundAim.TryProject(camera.ScreenPointToRay(screen), _groundY, out hit)) return Vec2.Zero;
            return SimSpace.ToAim(hit) - TouchCasterPosition;
        }

        void Awake()
        {
            if (_controls == null)
            {
                // An empty seat returns only the inert command — a spectator, by design.
                Debug.LogError("LocalPlayerInput has no InputActionAsset assigned.", this);
                // Leaving the component disabled keeps Update and OnEnable from touching a null
                // map.
                enabled = false;
                return;
            }

            // Instantiate makes the live copy, so overrides and enable state never reach the
            // shared asset.
            _actions = Instantiate(_controls);
            _map = _actions.FindActionMap(ActionMapName, true);
            // The player's own bindings, over the asset's and over nothing else — before the
            // lookups below and before anyone reads Actions.
            ApplyOverrides(Preferences.Current.bindings);
            // These four are the player's controls; a map without them is the wrong map.
            _move = _map.FindAction("Move", true);
            _point = _map.FindAction("Point", true);
            _tree = _map.FindAction("Tree", true);
            _interact = _map.FindAction("Interact", true);
            // Cancel sits in the same row as the rest because, like them, escaping a work in
            // progress is a command the sim has to see — the sim already owned that mapping; the
            // binding is where the player is allowed to change it.
            _cancel = _map.FindAction("Cancel", true);
            for (int i = 0; i < ButtonActions.Length; i++)
            {
                _buttons[i] = _map.FindAction(ButtonActions[i].action, true);
                // Each gate starts fresh per component; gates are indexed like _buttons.
                _uiGates[i] = new PointerPressGate();
            }
            // Camera.main goes null around scene transitions: resolved at the moment of the read,
            // never cached.
            _pointerOverUi = () => PointerOverUi.At(_point.ReadValue<Vector2>(), Camera.main);
        }

        // Built once at Awake and handed to every gate's Admit.
        Func<bool> _pointerOverUi;

        void OnEnable()
        {
            // A guard: Awake may have disabled this component without building a map.
            if (_map == null) return;
            _map.Enable();
            // Passing false leaves InspectAction null when the map has no Inspect action.
            InspectAction = _map.FindAction("Inspect", false);
        }

        void Start()
        {
            // The player seat carries the mobile components it needs to serve touch input.
            if (GetComponent<MobileLifecycle>() == null) gameObject.AddComponent<MobileLifecycle>();
            if (GetComponent<CalloutInput>() == null) gameObject.AddComponent<CalloutInput>();
            // Make sure the map is listening once the component starts.
            if (_map != null && !_map.enabled) _map.Enable();
        }

        public CalloutInput? Callouts { get; set; }
        bool PointerClaimed => Callouts != null && Callouts.ClaimsPointer;

        void OnDisable()
        {
            ClearTouch();
            if (_map == null) return;
            // Let go of the shared Inspect action only if it is this component's.
            if (InspectAction?.actionMap == _map) InspectAction = null;
            _map.Disable();
        }

        void OnDestroy()
        {
            // OnDisable already clears this when it ran; kept independent of OnEnable so a
            // component that was disabled when destroyed still lets go of the action.
            if (InspectAction?.actionMap == _map) InspectAction = null;
            _rebind?.Dispose();
            // The live copy was made with Instantiate, so it is destroyed here along with this
            // component.
            if (_actions != null) Destroy(_actions);
        }

        void Update()
        {
            // Switching input modes leaves every touch that was down without its release.
            if (_wasTouchEnabled != TouchEnabled)
            {
                ClearTouch();
                // The latch is drained too, so a press noted in the old mode does not fire in the
                // new one.
                _latch.Take(0);
                _wasTouchEnabled = TouchEnabled;
            }

            if (TouchEnabled)
            {
                // Resolved at the moment of the read, like _pointerOverUi's Camera.main.
                if (_touchViewport == null && Camera.main != null) _touchViewport = Camera.main.GetComponent<MobileViewport>();
                if (_touchViewport == null && Camera.main != null) _touchViewport = Camera.main.gameObject.AddComponent<MobileViewport>();
                // Unscaled time keeps touch timing running while the game's time scale is paused
                // or slowed.
                Touch.Advance(Time.unscaledTimeAsDouble);
                // In touch mode the gates and latch below are skipped; presses come only from the
                // touch state.
                PressedThisFrame = Touch.TakePressed();
                return;
            }

            // A waiting rebind starts listening once the keys held at the prompt are released.
            if (_rebindWaiting && !AnyHeld(_heldAtRebind)) StartWaitingRebind();

            // Never initialised: no presses this frame.
            if (_map == null) return;

            // Buttons go through the map like every binding does: _buttons are the map's own
            // actions, so they carry whatever the player has bound.
            Buttons pressed = 0;
            // Read once, so every button in this frame sees the same claim.
            bool pointerClaimed = PointerClaimed;
            for (int i = 0; i < ButtonActions.Length; i++)
            {
                // A pointer-driven button takes the sample and its release when UI claimed first.
                // A keyboard-driven action keeps the press; incidental pointer noise must not cancel it.
                if (pointerClaimed && PointerDriven(_buttons[i])) continue;
                // The edge is read once and reused, so the gate and the pressed bit agree on the
                // same sample.
                bool pressedEdge = _buttons[i].WasPressedThisFrame();
                // One call per button per frame, recorded once (PointerPressGate holds the gate state).
                // Mouse-driven actions yield to UI; keyboard-driven actions keep their press through.
                bool admitted = _uiGates[i].Admit(pressedEdge, _buttons[i].IsPressed(), PointerDriven(_buttons[i]), _pointerOverUi);
                if (pressedEdge && admitted)
                    pressed |= ButtonActions[i].button;
            }
            _latch.NotePressed(pressed);
            _commandIntents.NotePressed(pressed, RecastIdForSlot);

            PressedThisFrame = pressed;
        }

        // Whether a pointer device's button bound to this action is down or went down this frame.
        static bool PointerDriven(InputAction action)
        {
            // Any pointer control bound to the action counts, whatever device drives the others.
            foreach (InputControl control in action.controls)
                if (control.device is Pointer && control is ButtonControl b && (b.wasPressedThisFrame || b.isPressed))
                    return true;
            return false;
        }

        // The buttons that went down this frame, refreshed at the top of the frame.
        public Buttons PressedThisFrame { get; private set; }

        // Held every frame, never latched — a latch would turn movement into discrete taps.
        public Vec2 HeldMove
        {
            get
            {
                if (TouchEnabled)
                    // Keeping touch state silent while combat is blocked.
                    return TouchBlocked ? Vec2.Zero : Touch.HeldMove;
                // Null only before a successful Awake.
                if (_move == null) return Vec2.Zero;
                Vector2 v = _move.ReadValue<Vector2>();
                return SimSpace.Move(v);
            }
        }

        // Where on the ground the pointer is; touch reports its own aim. When the projection
        // misses, there is no aim.
        public bool TryPointOnGround(Camera camera, out Vec2 aim)
        {
            if (TouchEnabled)
            {
                aim = Touch.AimPoint;
                return !TouchBlocked && Touch.HasAim;
            }

            aim = Vec2.Zero;
            if (_point == null || camera == null) return false;
            Ray ray = camera.ScreenPointToRay(_point.ReadValue<Vector2>());
            Vector3 hit = default;
            bool ok = Characters.GroundAim.TryProject(ray, _groundY, out hit);
            if (!ok) return false;
            aim = SimSpace.ToAim(hit);
            return true;
        }

        // Project ANY screen point onto the ground — click-to-cast: a skillshot fires toward
        // wherever the player clicked, not strictly at the cursor. Unlike TryPointOnGround
        // (which reads the LIVE pointer), this takes the screen position as an argument, so a cast
        // can re-aim at the position the player clicked earlier.
        // Does not disturb any per-frame consumer state.
        public bool TryScreenOnGround(Camera camera, Vector2 screen, out Vec2 aim)
        {
            aim = Vec2.Zero;
            if (camera == null) return false;
            Ray ray = camera.ScreenPointToRay(screen);
            Vector3 hit = default;
            bool hitPlane = Characters.GroundAim.TryProject(ray, _groundY, out hit);
            if (!hitPlane) return false;
            aim = SimSpace.ToAim(hit);
            return true;
        }

        // Only Dash survives a combat block.
        public static Buttons Mask(Buttons buttons, bool blockCombat)
            => blockCombat ? buttons & Buttons.Dash : buttons;

        /// <summary>
        /// Read-and-clear, so each touch request is reported once.
        /// </summary>
        static bool TakeTouch(ref bool requested) { bool value = requested; requested = false; return value; }

        // Outside the rebindable row of spell buttons; touch reads its own requests instead.
        public bool TakeTree()
            => TouchEnabled ? TakeTouch(ref _touchTree) : _tree != null && _tree.WasPressedThisFrame();
        public bool TakeInteract()
            => TouchEnabled ? TakeTouch(ref _touchInteract) : _interact != null && _interact.WasPressedThisFrame();
        // The held sample behind the press above: a station's hold affordances need the level
        // while the key is down, separate from TakeInteract's one-shot edge. Always false while
        // TouchEnabled.
        public bool InteractHeld
            => !TouchEnabled && _interact != null && _interact.IsPressed();
        // The cancel edge; touch reads its own request instead.
        public bool TakeCancel()
            => TouchEnabled ? TakeTouch(ref _touchCancel) : _cancel != null && _cancel.WasPressedThisFrame();

        // The seat's command for this tick.
        public PlayerCommand Read(int playerId, Camera camera, Vec2 currentAim, bool blockCombat = false, bool neutral = false)
            => Read(playerId, camera, currentAim, out _, blockCombat, neutral);

        /// <summary>
        /// The same read, also returning the buttons pressed this frame after the combat mask.
        /// </summary>
        internal PlayerCommand Read(int playerId, Camera camera, Vec2 currentAim, out Buttons presses, bool blockCombat, bool neutral)
        {
            presses = 0;
            if (TouchEnabled)
            {
                SetTouchBlocked(neutral || blockCombat);
                // A blocked touch seat sends no move or buttons and keeps the previous aim.
                if (TouchBlocked) return new PlayerCommand(playerId, Vec2.Zero, currentAim, 0);
                return Touch.Read(playerId, TouchCasterPosition, currentAim);
            }

            if (_map == null) return new PlayerCommand(playerId, Vec2.Zero, currentAim, 0);
            if (neutral)
            {
                // Pending edges are consumed, and the first returning frame is neutral.
                _latch.Take(0);
                // The intent latch is drained with the button latch so no queued spell outlives
                // the neutral state.
                _commandIntents.Take(0);
                return new PlayerCommand(playerId, Vec2.Zero, currentAim, 0);
            }

            Vector2 m = _move.ReadValue<Vector2>();

            // When the projection misses, the last aim stands.
            Vec2 aim = TryPointOnGround(camera, out Vec2 groundAim) ? groundAim : currentAim;

            // One read per button per frame: the held level feeds the latch, which reports
            // what was pressed since it was last taken.
            Buttons buttonBits = Buttons.None;
            bool pointerClaimed = PointerClaimed;
            for (int i = 0; i < ButtonActions.Length; i++)
            {
                bool pointerDriven = PointerDriven(_buttons[i]);
                // The held level, not the edge, goes to the latch; the latch itself derives what
                // was pressed since its last Take.
                if (_buttons[i].IsPressed() && !_uiGates[i].Blocked)
                    // A pointer-driven button yields its whole read — not just the
                    // latch — to UI that claimed first: one rule rather than one per site.
                    if (!pointerClaimed || !pointerDriven) buttonBits |= ButtonActions[i].button;
            }

            // The mask is applied after the latch is drained, so a blocked combat press is spent
            // rather than kept for later.
            Buttons taken = Mask(_latch.Take(buttonBits, out Buttons pressed), blockCombat);
            presses = Mask(pressed, blockCombat);
            // Intents are taken against the masked bits, so only intents for buttons that actually
            // fire leave the latch.
            return new PlayerCommand(playerId, SimSpace.Move(m), aim, taken, recasts: _commandIntents.Take(taken));
        }

        /// <summary>The live copy — what a map query resolves against.</summary>
        public InputActionAsset? Actions => _actions;
        public InputActionMap? Map => _map;

        /// <summary>
        /// Replaces the whole override set with this JSON (empty clears it). Called at startup
        /// with the saved bindings, and by the rebinding flow after every interactive operation.
        /// </summary>
        public void ApplyOverrides(string json)
        {
            if (_actions == null) return;
            // Cleared first, so the JSON replaces the set rather than merging with earlier
            // overrides.
            _actions.RemoveAllBindingOverrides();
            if (!string.IsNullOrEmpty(json))
            {
                try
                {
                    _actions.LoadBindingOverridesFromJson(json);
                }
                catch (Exception e)
                {
                    // The stored blob is the player's own file and is never validated.
                    // One malformed row must not take input down: start from the layout's
                    // defaults, exactly as if nothing had been saved.
                    _actions.RemoveAllBindingOverrides();
                    Debug.LogWarning($"[Controls] the saved bindings could not be read ({e.Message}); using the defaults", this);
                }
            }
            // Key names are refreshed on every path, including after a failed load.
            KeyNames.Refresh(_map);
        }

        /// <summary>The current override set as JSON (empty when the layout's own).</summary>
        public string SaveOverrides()
            => _actions != null ? _actions.SaveBindingOverridesAsJson() : string.Empty;

        /// <summary>
        /// Stops an interactive rebinding without recording anything — the station unpausing
        /// mid-prompt abandons the operation the same way reopening does (the flow does not
        /// survive the round trip, and a key the now-hidden overlay stole would be invisible).
        /// </summary>
        public void CancelRebind()
        {
            // A prompt still waiting on held keys ends exactly like one abandoned mid-capture.
            if (_rebindWaiting) StartWaitingRebind();
            // Null-conditional: with no operation running this does nothing.
            _rebind?.Cancel();
        }

        // The keyboard keys and mouse buttons held when the prompt opened; listening waits
        // until all of them are released.
        readonly List<ButtonControl> _heldAtRebind = new List<ButtonControl>();
        // A prompt waiting for those keys to come up before it starts listening (BeginRebind).
        bool _rebindWaiting;

        static bool AnyHeld(List<ButtonControl> controls)
        {
            foreach (ButtonControl c in controls)
                if (c != null && c.isPressed) return true;
            return false;
        }

        static void NoteHeld(List<ButtonControl> into)
        {
            into.Clear();
            Keyboard kb = Keyboard.current;
            // Null entries are skipped so a keyboard layout with absent keys does not throw.
            if (kb != null) foreach (KeyControl key in kb.allKeys) if (key != null && key.isPressed) into.Add(key);
            Mouse m = Mouse.current;
            if (m != null) foreach (ButtonControl b in new ButtonControl[] { m.leftButton, m.rightButton, m.middleButton, m.forwardButton, m.backButton })
                    if (b != null && b.isPressed) into.Add(b);
        }

        // The running operation: operations must be disposed (a new one replaces it, and it
        // dies with the component).
        InputActionRebindingExtensions.RebindingOperation? _rebind;

        // Rebinds one binding of an action interactively; done hears whether a control was bound.
        public void BeginRebind(string action, int index, Action<bool> done)
        {
            if (_map == null) return;
            // Any earlier operation is cancelled first; its completion callback restores the map
            // before this one disables it.
            CancelRebind();

            InputAction target = _map.FindAction(action, true);
            bool wasEnabled = _map.enabled;
            // The map is off during capture so the key being bound does not also fire its gameplay
            // action.
            _map.Disable();
            InputActionRebindingExtensions.RebindingOperation op = target.PerformInteractiveRebinding(index)
                .WithControlsHavingToMatchPath("<Keyboard>")
                .WithControlsHavingToMatchPath("<Mouse>")
                // Pointer motion is the aim and never a binding; scrolling is not a button.
                .WithControlsExcluding("<Pointer>/position")
                .WithControlsExcluding("<Pointer>/delta")
                .WithControlsExcluding("<Mouse>/scroll")
                .OnMatchWaitForAnother(0.1f);
            // Escape cancels the prompt for every action except Cancel, which must be able to take
            // Escape itself.
            if (action != "Cancel") op.WithCancelingThrough("<Keyboard>/escape");
            op.OnComplete(o => FinishRebind(true)).OnCancel(o => FinishRebind(false));
            _rebind = op;
            // Keys held as the prompt opens must be released before listening starts.
            NoteHeld(_heldAtRebind);
            // Starting now would capture a key already held at the prompt as the new binding.
            if (_heldAtRebind.Count > 0) _rebindWaiting = true; // Update waits it out.
            else op.Start();

            void FinishRebind(bool bound)
            {
                // Dispose now: the operation is spent.
                _rebind?.Dispose();
                _rebind = null;
                // Disabled only while the operation lives.
                if (wasEnabled) _map.Enable();
                done?.Invoke(bound);
            }
        }

        // Starts the listener once the held keys are up, or when the prompt is abandoned while
        // it still waits.
        void StartWaitingRebind()
        {
            // Cleared before Start so Update stops polling even if Start completes the operation
            // immediately.
            _rebindWaiting = false;
            _heldAtRebind.Clear();
            _rebind?.Start();
        }
    }
}
