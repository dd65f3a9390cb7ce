/*
 * Builds the touch layer of the HUD: a floating movement stick, six action buttons laid out in an
 * arc around the attack button, each with its own aim wheel, a ping button that arms a full-screen
 * callout surface, an interaction button, and SKILLS and MENU navigation. The constructor creates
 * every element once and wires its pointer events. Refresh is then called each frame with the
 * current world and player; it decides what is visible, lays the controls out around the safe area
 * and screen cutouts, updates slot states, and advances every live aim gesture. A press on an
 * action button flows through AimBegin, AimMove and AimEnd, which feed LocalPlayerInput.Touch
 * through Begin, Adjust, then End or Cancel, while the stick feeds Touch.SetMove. Aim gestures are
 * keyed by pointer id, and they share _world, _player and _lastDirection with the movement and
 * ping code.
 */
using System;
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>On-screen touch controls: movement stick, ability buttons with aim wheels, ping and navigation.</summary>
    public sealed class MobileControls : VisualElement, IDisposable
    {
        /// <summary>
        /// Maps a panel-space point to a ground point and returns false when there is no ground
        /// under it. When GroundHook holds one, TryPingGround uses it instead of the camera
        /// conversion.
        /// </summary>
        public delegate bool PanelGround(Vector2 panelPoint, out Vec2 point);

        /// <summary>
        /// The index order here is shared by _controls, _slots, _aimRings, _aimThumbs and Names: 0
        /// is attack, 1 to 3 are the ability slots, 4 is dash and 5 is the ultimate.
        /// FlashCastPresses and ShowPreview map a button back to its index through this order.
        /// </summary>
        private static readonly Buttons[] Actions =
        {
            Buttons.Primary, Buttons.Secondary, Buttons.SlotQ, Buttons.SlotE, Buttons.Dash, Buttons.Ultimate,
        };

        /// <summary>
        /// These are element names and captions, indexed like Actions. Index 0 is named
        /// "mobile-attack", but its caption reads "ATK".
        /// </summary>
        private static readonly string[] Names = { "ATTACK", "1", "2", "3", "DASH", "ULT" };

        private readonly LocalPlayerInput _input;
        /// <summary>
        /// This clock drives aim update timing, the ping throttle and the callout gesture.
        /// Touch.Begin and Touch.End are stamped with Time.unscaledTimeAsDouble directly rather
        /// than with this clock.
        /// </summary>
        private readonly Func<double> _aimTime;
        /// <summary>
        /// These four arrays are parallel, one entry per action button, and are filled in the
        /// constructor loop.
        /// </summary>
        private readonly MobilePointerControl[] _controls = new MobilePointerControl[6];
        private readonly SlotElement[] _slots = new SlotElement[6];
        private readonly VisualElement[] _aimRings = new VisualElement[6];
        private readonly VisualElement[] _aimThumbs = new VisualElement[6];
        private const float AimJoystickRadius = 64f;
        /// <summary>
        /// Panel distance, multiplied by the gesture's touch scale, that a steering or directional
        /// drag must exceed before it counts as dragged. Non-directional aims use 12 instead.
        /// </summary>
        private const float AimDragThreshold = 24f;
        /// <summary>
        /// Holds one live gesture per pointer id, so several buttons can be aimed at once. While it
        /// is non-empty, Refresh hides the ping button and TogglePing refuses to arm.
        /// </summary>
        private readonly Dictionary<int, AimGesture> _aims = new Dictionary<int, AimGesture>();
        private readonly MobilePointerControl _movement;
        private readonly VisualElement _safe;
        private readonly VisualElement _stick;
        private readonly VisualElement _thumb;
        private readonly VisualElement _cancel;
        private readonly VisualElement _preview;
        private readonly VisualElement _actions;
        /// <summary>
        /// A second container with the same class as _actions, holding the touch facets that each
        /// slot mounts. Refresh keeps its position and scale identical to _actions, and hides it
        /// while the player is downed.
        /// </summary>
        private readonly VisualElement _facetActions;
        /// <summary>
        /// PlaceCancel sets this to false when CancelBounds finds no free spot. InCancel then never
        /// reports a hit, and the cancel zone stays hidden.
        /// </summary>
        private bool _cancelAvailable = true;
        private readonly Label _feedback;
        private readonly VisualElement _navigation;
        private readonly KitButton _interaction;
        /// <summary>
        /// Half the size of the ping button. It is used both for layout and for the ping's
        /// footprint in the cutout test.
        /// </summary>
        private const float PingRadius = 38f;
        private readonly MobilePointerControl _ping;
        private readonly MobilePointerControl _surface;
        private readonly VisualElement _pingHalo;
        private readonly CalloutIcon _pingGlyph;
        /// <summary>
        /// Allows one ping per second of _aimTime. A ping only uses up the throttle when its queue
        /// call reports success.
        /// </summary>
        private readonly CalloutThrottle _pingThrottle = new CalloutThrottle(1d);
        /// <summary>
        /// SurfaceBegin replaces this gesture at every surface press, with thresholds built from
        /// the current touch scale.
        /// </summary>
        private CalloutGesture _pingGesture = new CalloutGesture(CalloutThresholds.Touch(1f));
        /// <summary>
        /// The ground point probed when the surface press began. The callout is placed here, not
        /// where the finger lifts.
        /// </summary>
        private Vec2 _pingPoint;
        private bool _armed;
        /// <summary>
        /// The encounter that was current when the ping was armed. RefreshPing disarms the ping
        /// once the current encounter differs from it.
        /// </summary>
        private (RunState Run, int Floor, int Room) _armedRoom;
        /// <summary>
        /// Set by RefreshSlots from HudModel.UltimateWaits. While it is set, a press of the
        /// ultimate is not flashed, and PulseNotHere marks the slot instead.
        /// </summary>
        private bool _ultimateWaits;
        public KitButton SkillsButton { get; }
        public AbilityIcons Icons { get; set; }
        public RunIcons RunIcons { get; set; }
        public Camera ViewCamera { get; set; }
        public MobilePointerControl AttackControl => _controls[0];
        /// <summary>
        /// When set, this replaces SimRunner.QueuePing for ping actions. A true result uses up the
        /// ping throttle.
        /// </summary>
        public Func<PlayerAction, bool> QueueHook { get; set; }
        public PanelGround GroundHook { get; set; }
        /// <summary>Panel-space probe: is a HUD element under the point.</summary>
        public Func<Vector2, bool> HudTarget { get; set; }
        /// <summary>While set, the ping cannot be armed and an armed one is disarmed.</summary>
        public bool PingBlocked { get; set; }
        public bool PingArmed => _armed;
        /// <summary>
        /// True only while the ping is armed and its callout gesture reports an open wheel.
        /// </summary>
        public bool PingWheelOpen => _armed && _pingGesture.WheelOpen;
        /// <summary>The wheel's hub in panel space, y flipped back down.</summary>
        public Vector2 PingWheelCentre => YUp(_pingGesture.Origin);
        public Sim.Callout PingHighlighted => _pingGesture.Highlighted;
        /// <summary>
        /// Checks the throttle at the current clock whether or not the ping is armed.
        /// RefreshPingLook, by contrast, shows the cooling look only while disarmed.
        /// </summary>
        public bool PingCooling => !_pingThrottle.Ready(_aimTime());
        /// <summary>
        /// The ping sits 270 layout units from the attack centre (320, 320) at 185 degrees, which
        /// gives about (51, 296.5). Mirroring reflects x about 230, so the mirrored point is (409,
        /// 296.5), just as the attack centre moves from 320 to 140.
        /// </summary>
        public static Vector2 PingCentre(bool mirrored)
        {
            Vector2 centre = FanPoint(185f, 270f);
            if (mirrored) centre.x = 460f - centre.x;
            return centre;
        }

        /// <summary>
        /// RefreshSlots toggles this class on the ultimate button while the ultimate waits and is
        /// also ready.
        /// </summary>
        public const string WaitsControlClass = "mobile-control--waits";
        internal VisualElement SafeContent => _safe;
        /// <summary>
        /// Unity reports this rectangle in screen pixels with the origin at the bottom left;
        /// SafeAreaBounds converts it to panel space.
        /// </summary>
        public static Rect DeviceSafeArea => Screen.safeArea;

        /// <summary>
        /// A static per-frame cache of Screen.cutouts, shared by every instance. The frame marker
        /// -1 forces a read on first use.
        /// </summary>
        private static int _cutoutFrame = -1;
        private static Rect[] _deviceCutouts = Array.Empty<Rect>();
        private static Rect[] _sourceCutouts = Array.Empty<Rect>();
        private static Rect[] _panelCutouts = Array.Empty<Rect>();
        private static Rect[] DeviceCutouts
        {
            get
            {
                // Screen.cutouts is read at most once per frame. PanelCutouts then compares the
                // result element by element with its own cached copy.
                if (_cutoutFrame != Time.frameCount)
                {
                    _deviceCutouts = Screen.cutouts;
                    _cutoutFrame = Time.frameCount;
                }
                return _deviceCutouts;
            }
        }

        /// <summary>
        /// Uses unscaled real time as the aim clock, so aim timing keeps running when the game's
        /// time scale changes.
        /// </summary>
        public MobileControls(LocalPlayerInput input) : this(input, () => Time.unscaledTimeAsDouble) { }

        /// <summary>
        /// SimRunner and HubFlow are looked up on the input's own GameObject and may be null. The
        /// interaction label and the ping queue path both check for that.
        /// </summary>
        public MobileControls(LocalPlayerInput input, Func<double> aimTime)
        {
            _input = input ?? throw new ArgumentNullException(nameof(input));
            _aimTime = aimTime ?? throw new ArgumentNullException(nameof(aimTime));
            _runner = input.GetComponent<SimRunner>();
            _hubFlow = input.GetComponent<HubFlow>();
            name = "mobile-controls";
            // The root ignores picking, so only the child controls that opt in can capture
            // touches.
            pickingMode = PickingMode.Ignore;
            AddToClassList("mobile-controls");
            _safe = Child(this, "mobile-safe");
            _movement = new MobilePointerControl { name = "mobile-movement" };
            _movement.AddToClassList("mobile-move-zone");
            // While the ping is armed, a press that lands on a HUD element is not a hit for the
            // movement zone, so the HUD element receives it instead.
            _movement.Hit = local => !OverHudWhileArmed(_movement, local);
            _safe.Add(_movement);
            _stick = Child(_movement, "mobile-stick");
            _thumb = Child(_stick, "mobile-thumb");
            Color stickRing = UiPalette.SlateGlass;
            stickRing.a = 0.35f;
            Color stickCore = UiPalette.Sandstone;
            stickCore.a = 0.32f;
            _stick.style.backgroundColor = stickRing;
            _thumb.style.backgroundColor = stickCore;
            VisualElement moveCaption = Kit.Card("mobile-move-caption");
            moveCaption.pickingMode = PickingMode.Ignore;
            Label moveLabel = new Label("MOVE") { pickingMode = PickingMode.Ignore };
            moveLabel.AddToClassList("mobile-move-label");
            moveCaption.Add(moveLabel);
            _stick.Add(moveCaption);
            _movement.Began += MoveBegin;
            _movement.Moved += MoveUpdate;
            // An ended and a cancelled stick press both zero the move and return the stick to
            // rest.
            _movement.Ended += (_, __) => MoveEnd();
            _movement.Cancelled += (_, __) => MoveEnd();
            _actions = Child(_safe, "mobile-actions");
            // Giving the facet container the same class as _actions lets both share positioning
            // rules. Refresh then sets identical offsets, scale and origin on both.
            _facetActions = Child(_safe, "mobile-actions");
            for (int i = 0; i < _controls.Length; i++)
            {
                // The copy is taken because C# shares a for-loop variable across iterations: every
                // Began handler would otherwise see the final value 6 and index out of range.
                int index = i;
                MobilePointerControl control = new MobilePointerControl { name = "mobile-" + Names[i].ToLowerInvariant() };
                control.AddToClassList("mobile-control");
                control.AddToClassList("mobile-control-" + i);
                _slots[i] = new SlotElement(string.Empty);
                control.Add(_slots[i]);
                _aimRings[i] = Child(control, "mobile-aim-ring");
                _aimThumbs[i] = Child(_aimRings[i], "mobile-aim-thumb");
                Label label = new Label(i == 0 ? "ATK" : Names[i]) { pickingMode = PickingMode.Ignore };
                label.AddToClassList("mobile-control-label");
                VisualElement caption = Kit.Card("mobile-control-caption");
                caption.pickingMode = PickingMode.Ignore;
                caption.Add(label);
                control.Add(caption);
                _controls[i] = control;
                // Applies the same armed-ping HUD gate as the movement zone.
                control.Hit = local => !OverHudWhileArmed(control, local);
                _actions.Add(control);
                // Dash (index 4) gets no facets, and LayoutOrbit skips positioning facets for it
                // in the same way.
                if (i != 4) _slots[i].MountTouchFacets(_facetActions, i == 0);
                control.Began += (id, p) => AimBegin(index, id, p);
                control.Moved += AimMove;
                control.Ended += AimEnd;
                // A cancelled pointer drops its gesture and cancels the pending touch cast, so no
                // release cast is issued for it.
                control.Cancelled += (id, p) =>
                {
                    _input.Touch.Cancel(id);
                    _aims.Remove(id);
                    control.RemoveFromClassList("mobile-control--aiming");
                };
            }
            _ping = new MobilePointerControl { name = "mobile-ping", tooltip = "Ping" };
            _ping.AddToClassList("mobile-ping");
            _pingHalo = Child(_ping, "mobile-ping-halo");
            _pingGlyph = new CalloutIcon(Sim.Callout.Ping);
            _pingGlyph.AddToClassList("mobile-ping-glyph");
            _ping.Add(_pingGlyph);
            _actions.Add(_ping);
            // The ping toggles on release, and only if the finger lifts inside the button. Before
            // the first layout, when the width is still 0, any release toggles it.
            _ping.Ended += (_, p) => { if (_ping.layout.width <= 0f || _ping.ContainsPoint(_ping.WorldToLocal(p))) TogglePing(); };
            _surface = new MobilePointerControl { name = "mobile-callout-surface" };
            _surface.AddToClassList("mobile-callout-surface");
            _surface.style.display = DisplayStyle.None;
            // The surface covers the screen but reports no hit over the ping button or any HUD
            // element. A tap on the ping therefore reaches the button and disarms it, and HUD
            // elements stay usable while armed.
            _surface.Hit = local => { Vector2 world = _surface.LocalToWorld(local); return !OverPing(world) && !(HudTarget?.Invoke(world) ?? false); };
            _safe.Add(_surface);
            _surface.Began += SurfaceBegin;
            // Surface moves are fed to the callout gesture in y-up coordinates with the aim clock.
            _surface.Moved += (_, p) => _pingGesture.Move(YUp(p), _aimTime());
            _surface.Ended += SurfaceEnd;
            _surface.Cancelled += (_, __) => _pingGesture.Cancel();
            _cancel = Child(_safe, "mobile-cancel");
            _cancel.Add(new Label("Cancel") { pickingMode = PickingMode.Ignore });
            _cancel.style.display = DisplayStyle.None;
            _preview = Child(this, "mobile-target-preview");
            _preview.style.display = DisplayStyle.None;
            _feedback = new Label { pickingMode = PickingMode.Ignore };
            _feedback.AddToClassList("mobile-feedback");
            _safe.Add(_feedback);
            _navigation = Child(_safe, "mobile-navigation");
            SkillsButton = AddNavigation("SKILLS", _input.RequestTree, false);
            AddNavigation("MENU", _input.RequestCancel, true);
            _interaction = new KitButton(_input.RequestInteract) { name = "mobile-interact" };
            _interaction.AddToClassList("mobile-interact");
            _interaction.style.display = DisplayStyle.None;
            _actions.Add(_interaction);
            // Lays out the unmirrored arc once. Refresh re-runs the layout only when the mirror
            // preference differs.
            LayoutOrbit(false);
            // Both subscriptions are removed in Dispose.
            _input.TouchCleared += OnTouchCleared;
            _input.Interrupted += ClearPointers;
        }

        /// <summary>
        /// Returns the centre of action button 0 to 5 in the unmirrored layout space, relative to
        /// the attack at (320, 320). Buttons 1 to 3 sit 168 away at 205, 245 and 285 degrees, dash
        /// at 165 degrees, and the ultimate 270 away at 265 degrees. For example, button 1 at 205
        /// degrees lands near (167.7, 249.0). Any other index throws.
        /// </summary>
        public static Vector2 OrbitCentre(int index, bool mirrored)
        {
            if (index < 0 || index > 5) throw new ArgumentOutOfRangeException(nameof(index));
            Vector2 centre = new Vector2(320f, 320f); // attack
            if (index == 5) centre = FanPoint(265f, 270f);
            else if (index != 0)
            {
                // The general formula would put dash (index 4) at 325 degrees; it is given 165
                // instead.
                int degrees = index == 4 ? 165 : 165 + index * 40;
                float radians = degrees * Mathf.Deg2Rad;
                centre += new Vector2(Mathf.Cos(radians), Mathf.Sin(radians)) * 168f;
            }
            if (mirrored) centre.x = 460f - centre.x;
            return centre;
        }
        /// <summary>
        /// Returns the point at the given angle and distance from the attack centre. Because panel
        /// y grows downward, angles between 180 and 360 degrees lie above and to the left of it.
        /// </summary>
        private static Vector2 FanPoint(float degrees, float distance)
        {
            float radians = degrees * Mathf.Deg2Rad;
            return new Vector2(320f, 320f) + new Vector2(Mathf.Cos(radians), Mathf.Sin(radians)) * distance;
        }
        public static Vector2 InteractionCentre(bool mirrored)
        {
            Vector2 centre = FanPoint(225f, 270f);
            if (mirrored) centre.x = 460f - centre.x;
            return centre;
        }
        /// <summary>
        /// Positions each control's box by subtracting its half size from its centre: 61 for
        /// attack, 48 for the ultimate, 44 for the others, 50 for the interaction button and
        /// PingRadius for the ping. The slot facets share the same box. The layout runs only on the
        /// first call and whenever the mirror state changes.
        /// </summary>
        private void LayoutOrbit(bool mirrored)
        {
            if (_orbitLaidOut && _orbitMirrored == mirrored) return;
            _orbitLaidOut = true;
            _orbitMirrored = mirrored;
            _interaction.style.left = InteractionCentre(mirrored).x - 50f;
            _interaction.style.top = InteractionCentre(mirrored).y - 50f;
            _ping.style.left = PingCentre(mirrored).x - PingRadius;
            _ping.style.top = PingCentre(mirrored).y - PingRadius;
            for (int i = 0; i < _controls.Length; i++)
            {
                Vector2 centre = OrbitCentre(i, mirrored);
                float outer = i == 5 ? 48f : i == 0 ? 61f : 44f;
                _controls[i].style.left = centre.x - outer;
                _controls[i].style.top = centre.y - outer;
                _controls[i].style.right = StyleKeyword.Auto;
                _controls[i].style.bottom = StyleKeyword.Auto;
                if (i == 4) continue;
                VisualElement facets = _slots[i].Facets;
                facets.style.left = centre.x - outer;
                facets.style.top = centre.y - outer;
                facets.style.right = facets.style.bottom = StyleKeyword.Auto;
                facets.style.width = facets.style.height = outer * 2f;
            }
        }
        /// <summary>
        /// Every helper-made child ignores picking, so decorative parts never steal touches. The
        /// interactive controls are constructed directly instead.
        /// </summary>
        private static VisualElement Child(VisualElement parent, string css)
        {
            VisualElement element = new VisualElement { pickingMode = PickingMode.Ignore };
            element.AddToClassList(css);
            parent.Add(element);
            return element;
        }

        /// <summary>
        /// Builds a navigation button whose tooltip follows its text. A drawn glyph is inserted at
        /// child index 2, and the button's label is found by the "k-button-text" class.
        /// </summary>
        private KitButton AddNavigation(string text, Action callback, bool menu)
        {
            KitButton button = new KitButton(callback)
            {
                Text = text,
                name = "mobile-nav-" + text.ToLowerInvariant(),
                tooltip = text == "SKILLS" ? "Skill tree" : "Menu",
            };
            button.AddToClassList("mobile-nav-button");
            VisualElement glyph = Child(button, "mobile-nav-glyph");
            glyph.generateVisualContent += context => DrawNavigationIcon(context, menu);
            button.Insert(2, glyph);
            button.Q<Label>(className: "k-button-text").AddToClassList("mobile-nav-label");
            _navigation.Add(button);
            return button;
        }

        /// <summary>
        /// With menu set, this draws three horizontal strokes 9 apart. Otherwise it draws a tree:
        /// the node at (18, 8) is linked to two lower nodes, and each node is a radius-4 hexagon
        /// filled slate and stroked sandstone.
        /// </summary>
        private static void DrawNavigationIcon(MeshGenerationContext context, bool menu)
        {
            Painter2D painter = context.painter2D;
            painter.strokeColor = UiPalette.Sandstone;
            painter.lineWidth = 2f;
            if (menu)
            {
                for (int i = 0; i < 3; i++)
                {
                    painter.BeginPath();
                    painter.MoveTo(new Vector2(6f, 9f + i * 9f));
                    painter.LineTo(new Vector2(30f, 9f + i * 9f));
                    painter.Stroke();
                }
                return;
            }
            Vector2[] nodes = { new Vector2(18f, 8f), new Vector2(8f, 26f), new Vector2(28f, 26f) };
            for (int i = 1; i < nodes.Length; i++)
            {
                painter.BeginPath();
                painter.MoveTo(nodes[0]);
                painter.LineTo(nodes[i]);
                painter.Stroke();
            }
            painter.fillColor = UiPalette.Slate;
            foreach (Vector2 node in nodes)
            {
                painter.BeginPath();
                for (int i = 0; i < 6; i++)
                {
                    // Six vertices 60 degrees apart, starting on the positive x axis.
                    float angle = i * Mathf.PI / 3f;
                    Vector2 point = node + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 4.0f;
                    if (i == 0) painter.MoveTo(point); else painter.LineTo(point);
                }
                painter.ClosePath();
                painter.Fill();
                painter.Stroke();
            }
        }

        /// <summary>
        /// The first matching rule wins: service prompts come before practice props, which come
        /// before hub prompts. For example, with no service and the Rack practice prop, the result
        /// is "Equipment". Null means there is nothing to interact with, and the button is then
        /// hidden.
        /// </summary>
        public static string InteractionLabel(Service service, HubPromptKind hub, PracticeProp practice, bool unavailable)
        {
            if (unavailable) return null;
            if (service == Service.Shop) return "Shop";
            if (service == Service.Rest) return "Rest";
            if (service == Service.Spawner || practice == PracticeProp.Spawner) return "Spawn";
            if (service == Service.Rack || practice == PracticeProp.Rack) return "Equipment";
            if (practice == PracticeProp.Shrine) return "Reset build";
            if (practice == PracticeProp.Lever) return "Cooldowns";
            if (practice == PracticeProp.Pedestal || hub == HubPromptKind.Pedestal) return "Choose class";
            if (hub == HubPromptKind.Waystone) return "Party";
            if (hub == HubPromptKind.Ledger) return "Archive";
            if (hub == HubPromptKind.Companions) return "Configure companions";
            if (hub == HubPromptKind.Wardrobe) return "Change appearance";
            return null;
        }

        /// <summary>
        /// The button text is always "Interact". The label picked by InteractionLabel only decides
        /// visibility and becomes the tooltip. The hub prompt is read only in hub mode.
        /// </summary>
        private void RefreshInteraction(SimWorld world, PlayerState player, bool blocked)
        {
            string label = null;
            if (_runner != null && player != null)
            {
                HubPromptKind hub = _runner.Mode == SceneMode.Hub && _hubFlow != null ? _hubFlow.Prompt.Kind : HubPromptKind.None;
                RunPlayer ownRun = world?.Run?.For(player.Id);
                // Because && binds tighter than ||, the last clause reads as "at a Rest prompt and
                // this player's run has already rested". Any clause being true hides the button.
                bool unavailable = blocked || !player.Alive || _runner.Screens.Current != RunScreen.None || _runner.Overlays.Any
                    || world?.Run?.Over == true || _runner.Prompt == Service.Rest && ownRun != null && ownRun.Rested;
                label = InteractionLabel(_runner.Prompt, hub, _runner.PracticePrompt.Prop, unavailable);
            }
            _interaction.Text = "Interact";
            _interaction.tooltip = label ?? string.Empty;
            _interaction.style.display = label == null ? DisplayStyle.None : DisplayStyle.Flex;
        }
        /// <summary>
        /// Starts facing +y. Aims and steering update it, and it is the fallback direction for
        /// dash, directional aims and the channel aim.
        /// </summary>
        private Vec2 _lastDirection = new Vec2((SimScalar)0, (SimScalar)1);
        /// <summary>
        /// The panel point where the current stick press began; stick deltas are measured from it.
        /// </summary>
        private Vector2 _moveStart;
        private SimWorld _world;
        private PlayerState _player;
        /// <summary>
        /// True only while gameplay controls are shown. It gates new aims, cast flashes and the
        /// not-here pulse.
        /// </summary>
        private bool _shown;
        /// <summary>
        /// Mirrors the targeting-overlay flag, so a ping can still be armed while downed.
        /// </summary>
        private bool _pingable;
        /// <summary>
        /// True when the overlay is allowed but gameplay is not. Given the flag definitions in
        /// Refresh, this happens in effect only when the player is not alive.
        /// </summary>
        private bool _downed;
        /// <summary>
        /// The last seen count of rejected touch releases. When the count changes, the feedback
        /// text shows for one second.
        /// </summary>
        private int _rejections;
        private float _feedbackUntil;
        private readonly SimRunner _runner;
        private readonly HubFlow _hubFlow;
        private GameLoop _boundLoop;
        private bool _orbitLaidOut;
        private bool _orbitMirrored;
        /// <summary>
        /// Draws range rings and capsules on the ground. It is cleared on each Refresh and each aim
        /// update, and disposed in Dispose.
        /// </summary>
        private readonly SkillAimPreview _groundPreview = new SkillAimPreview();
        /// <summary>
        /// A scratch caster reused by ShowPreview to hold the interpolated position, so the real
        /// PlayerState is never written.
        /// </summary>
        private readonly PlayerState _previewCaster = new PlayerState();

        /// <summary>
        /// These last-used geometry inputs let Refresh skip the inset and cutout work until
        /// something changes.
        /// </summary>
        private Rect _lastSafeArea;
        private float _lastScale;
        private bool _lastMirror;
        private bool _hasGeometry;
        /// <summary>
        /// The base distance, times the touch scale, from the panel bottom to the attack centre; it
        /// also seeds the side inset.
        /// </summary>
        private const float ControlBaseline = 150f;
        /// <summary>
        /// x and y are the horizontal distances from the left and right edges to the cluster
        /// centre, and z is the distance from the bottom. Until the first layout, all three are the
        /// baseline.
        /// </summary>
        private Vector3 _edgeInsets = Vector3.one * ControlBaseline;
        private Vector2 _lastPanelSize;
        private Rect[] _lastCutouts = Array.Empty<Rect>();
        /// <summary>
        /// Static keys for the PanelCutouts cache, shared by all instances.
        /// </summary>
        private static Vector2 _cutoutPanelSize;
        private static Vector2 _cutoutScreenSize;

        /// <summary>
        /// Converts a bottom-left-origin screen rectangle into a top-left-origin panel rectangle,
        /// scaling each axis. For example, with a 2400x1080 screen, a 1200x540 panel and the area
        /// (100, 0, 2200, 1000), the result is (50, 40, 1100, 500). Max(1, …) keeps a zero screen
        /// size from dividing by zero.
        /// </summary>
        public static Rect SafeAreaBounds(Rect area, Vector2 panelSize, Vector2 screenSize)
        {
            float scaleX = panelSize.x / Mathf.Max(1f, screenSize.x);
            float scaleY = panelSize.y / Mathf.Max(1f, screenSize.y);
            return new Rect(area.x * scaleX, (screenSize.y - area.yMax) * scaleY, area.width * scaleX, area.height * scaleY);
        }

        public static Rect GameplayBounds(Rect safeArea, Vector2 panelSize, Vector2 screenSize) =>
            SafeAreaBounds(safeArea, panelSize, screenSize);

        /// <summary>
        /// One inset serves both sides: the larger of the bottom unsafe margin plus 150 times scale
        /// and the wider side margin plus 140 times scale. With a 1200x540 panel, safe (50, 40,
        /// 1100, 500) and scale 1, that is max(0 + 150, 50 + 140) = 190, and z = 150.
        /// </summary>
        public static Vector3 ControlEdgeInsets(Rect safe, Vector2 panelSize, float scale)
        {
            float left = Mathf.Max(0f, safe.xMin);
            float right = Mathf.Max(0f, panelSize.x - safe.xMax);
            float inset = Mathf.Max(Mathf.Max(0f, panelSize.y - safe.yMax) + ControlBaseline * scale, Mathf.Max(left, right) + 140f * scale);
            return new Vector3(inset, inset, ControlBaseline * scale);
        }

        /// <summary>
        /// Converts the device cutouts to panel space. While the panel size, screen size and cutout
        /// values stay the same, it returns the same array instance, which is what lets Refresh
        /// compare results by reference. Callers must not modify the returned array.
        /// </summary>
        public static Rect[] PanelCutouts(Vector2 panelSize)
        {
            Vector2 screenSize = new Vector2(Screen.width, Screen.height);
            Rect[] source = DeviceCutouts;
            bool changed = panelSize != _cutoutPanelSize || screenSize != _cutoutScreenSize || source.Length != _sourceCutouts.Length;
            for (int i = 0; !changed && i < source.Length; i++) changed = source[i] != _sourceCutouts[i];
            if (!changed) return _panelCutouts;
            _cutoutPanelSize = panelSize;
            _cutoutScreenSize = screenSize;
            // The clone keeps the values as read, so later frames compare against them and not
            // against a live array.
            _sourceCutouts = (Rect[])source.Clone();
            _panelCutouts = source.Length == 0 ? Array.Empty<Rect>() : new Rect[source.Length];
            for (int i = 0; i < source.Length; i++) _panelCutouts[i] = SafeAreaBounds(source[i], panelSize, screenSize);
            return _panelCutouts;
        }

        /// <summary>
        /// Returns the horizontal span available to a corner footprint, keeping a 48-unit margin on
        /// each side. Any non-empty cutout whose 12-unit padded box overlaps the footprint pushes
        /// the edge on its own side past it. For example, on a 1200-wide panel with safe xMax 1150
        /// and an overlapping cutout starting at x 1100, right = max(48, 50, 100) = 100. The
        /// safe-area side margins apply only when there are no non-empty cutouts at all.
        /// </summary>
        public static Rect CornerBounds(Rect safe, Vector2 panelSize, Rect footprint, Rect[] cutouts)
        {
            float left = 48f;
            float right = 48f;
            bool anyCutout = false;
            foreach (Rect cutout in cutouts ?? Array.Empty<Rect>())
            {
                if (cutout.width <= 0f || cutout.height <= 0f) continue;
                anyCutout = true;
                Rect padded = new Rect(cutout.x - 12f, cutout.y - 12f, cutout.width + 24f, cutout.height + 24f);
                if (!padded.Overlaps(footprint)) continue;
                if (cutout.center.x < panelSize.x * 0.5f) left = Mathf.Max(left, Mathf.Max(safe.xMin, cutout.xMax));
                else right = Mathf.Max(right, Mathf.Max(panelSize.x - safe.xMax, panelSize.x - cutout.xMin));
            }
            if (!anyCutout)
            {
                left = Mathf.Max(left, safe.xMin);
                right = Mathf.Max(right, panelSize.x - safe.xMax);
            }
            return new Rect(left, safe.yMin, Mathf.Max(0f, panelSize.x - left - right), safe.height);
        }

        /// <summary>
        /// Starts from the bottom-based inset, then tests every control's footprint against each
        /// cutout grown by 24 times scale. When a footprint overlaps, the inset is raised until
        /// that part clears the cutout by 24 times scale. The whole sweep repeats once per cutout
        /// plus once, because raising the inset for one cutout can push a part into another. With
        /// no non-empty cutouts it returns ControlEdgeInsets unchanged.
        /// </summary>
        public static Vector3 ControlInsetsWithCutouts(Rect safe, Vector2 panelSize, float scale, Rect[] cutouts, bool mirrored)
        {
            if (cutouts == null || !Array.Exists(cutouts, c => c.width > 0f && c.height > 0f))
                return ControlEdgeInsets(safe, panelSize, scale);
            float inset = Mathf.Max(0f, panelSize.y - safe.yMax) + ControlBaseline * scale;
            float baseline = safe.yMax - ControlBaseline * scale;
            for (int pass = 0; pass <= cutouts.Length; pass++)
            {
                foreach (Rect cutout in cutouts)
                {
                    // -1 is the movement stick, 0-5 the orbit, 6 the interaction button, 7 the ping.
                    for (int part = -1; part <= 7; part++)
                    {
                        if (cutout.width <= 0f || cutout.height <= 0f) continue;
                        // The stick goes on the opposite side from the action cluster: unmirrored,
                        // the stick is on the left and the actions on the right.
                        bool onRight = part == -1 ? mirrored : !mirrored;
                        // Offsets are measured from the attack centre in the unmirrored layout.
                        // The stick has no offset and is centred on the inset itself.
                        Vector2 offset = part == -1
                            ? Vector2.zero
                            : (part == 7 ? PingCentre(false) : part == 6 ? InteractionCentre(false) : OrbitCentre(part, false)) - OrbitCentre(0, false);
                        float radius = part == -1 || part == 0 ? 61f
                            : part == 7 ? PingRadius : part == 6 ? 50f : part == 5 ? 48f : 44f;
                        float size = radius * scale;
                        // On the right, a part sits at the panel width minus the inset plus its
                        // offset. On the left the offset is negated, which mirrors the cluster.
                        float x = onRight ? panelSize.x - inset + offset.x * scale : inset - offset.x * scale;
                        // The extra 8 times scale of height covers the caption under each button.
                        Rect footprint = new Rect(x - size, baseline + offset.y * scale - size, size * 2f, size * 2f + 8f * scale);
                        Rect keepOut = new Rect(cutout.x - 24f * scale, cutout.y - 24f * scale, cutout.width + 48f * scale, cutout.height + 48f * scale);
                        if (!footprint.Overlaps(keepOut)) continue;
                        // The inset that puts the part's far edge 24 times scale beyond the cutout
                        // edge. For example, on the right with a 1200-wide panel, a cutout
                        // starting at x 1100 and scale 1, the attack needs 100 + 0 + 61 + 24 =
                        // 185. The ping, with offset x about -269, needs a negative value and so
                        // never raises the inset.
                        float needed = onRight
                            ? panelSize.x - cutout.xMin + offset.x * scale + size + 24f * scale
                            : cutout.xMax + offset.x * scale + size + 24f * scale;
                        inset = Mathf.Max(inset, needed);
                    }
                }
            }
            return new Vector3(inset, inset, ControlBaseline * scale);
        }

        /// <summary>
        /// The backdrop fills its parent, while the content is inset from each edge by the distance
        /// to the safe rectangle.
        /// </summary>
        public static void FitOverlay(VisualElement backdrop, VisualElement content, Rect safe, Vector2 panelSize)
        {
            backdrop.style.left = backdrop.style.top = backdrop.style.right = backdrop.style.bottom = 0f;
            content.style.left = safe.xMin;
            content.style.top = safe.yMin;
            content.style.right = panelSize.x - safe.xMax;
            content.style.bottom = panelSize.y - safe.yMax;
        }

        /// <summary>
        /// Uses the parent's laid-out size, which is zero before layout or with no parent. In touch
        /// mode the element is inset to the device safe area; otherwise it fills the parent.
        /// </summary>
        public static void FitGameplay(VisualElement element, bool touch)
        {
            Vector2 size = element.parent?.layout.size ?? Vector2.zero;
            Rect bounds = touch
                ? GameplayBounds(DeviceSafeArea, size, new Vector2(Screen.width, Screen.height))
                : new Rect(Vector2.zero, size);
            element.style.left = bounds.xMin;
            element.style.top = bounds.yMin;
            element.style.right = size.x - bounds.xMax;
            element.style.bottom = size.y - bounds.yMax;
        }

        /// <summary>
        /// A different loop clears all touch state; binding the same loop again does nothing. The
        /// bound loop supplies WarningTick, interpolation and frame events.
        /// </summary>
        public void BindLoop(GameLoop loop)
        {
            if (ReferenceEquals(_boundLoop, loop)) return;
            _boundLoop = loop;
            _input.ClearTouch();
        }

        /// <summary>
        /// Flashes each slot whose button bit is in the pressed mask, skipping dash, and skipping
        /// the ultimate while it waits.
        /// </summary>
        internal void FlashCastPresses(Buttons pressed)
        {
            if (!_shown || pressed == Buttons.None) return;
            for (int i = 0; i < Actions.Length; i++)
                if (Actions[i] != Buttons.Dash && (pressed & Actions[i]) != 0 && (Actions[i] != Buttons.Ultimate || !_ultimateWaits))
                    _slots[i].FlashCastPress();
        }
        /// <summary>
        /// playable means touch is on, the player is alive, and either nothing blocks or the
        /// settings preview is up. gameplay further excludes blocked and preview. targetingOverlay
        /// ignores whether the player is alive. For example, a dead player with nothing blocking
        /// gives playable false, gameplay false and overlay true, so the player is downed and only
        /// the ping remains.
        /// </summary>
        public void Refresh(SimWorld world, PlayerState player, bool blocked, bool previewSettings = false)
        {
            RefreshInteraction(world, player, blocked);
            _world = world;
            _player = player;
            bool controlsEnabled = _input.TouchEnabled;
            bool playable = controlsEnabled && world != null && player != null && player.Alive && (!blocked || previewSettings);
            bool gameplay = playable && !blocked && !previewSettings;
            bool targetingOverlay = controlsEnabled && world != null && player != null && !blocked && !previewSettings;
            // Reads _downed before it is overwritten, so the frame that returns from downed to
            // gameplay disarms the ping.
            bool surfaced = _downed && gameplay;
            _downed = targetingOverlay && !gameplay;
            if (surfaced) DisarmPing();
            // Touch input is blocked whenever touch controls are on but gameplay is off.
            _input.SetTouchBlocked(controlsEnabled && !gameplay);
            // Losing the overlay clears every pointer, including the ping. Being downed clears
            // only the combat pointers, so the ping survives.
            if (!targetingOverlay) ClearPointers();
            else if (!gameplay) ClearCombatPointers();
            _shown = gameplay;
            _pingable = targetingOverlay;
            _movement.SetEnabled(gameplay);
            _ping.SetEnabled(targetingOverlay);
            _surface.SetEnabled(targetingOverlay);
            _navigation.SetEnabled(!previewSettings);
            _navigation.style.display = blocked && !previewSettings ? DisplayStyle.None : DisplayStyle.Flex;
            _interaction.SetEnabled(gameplay);
            style.display = controlsEnabled ? DisplayStyle.Flex : DisplayStyle.None;
            _safe.style.display = controlsEnabled ? DisplayStyle.Flex : DisplayStyle.None;
            _actions.style.display = playable || _downed ? DisplayStyle.Flex : DisplayStyle.None;
            _facetActions.style.display = playable && !_downed ? DisplayStyle.Flex : DisplayStyle.None;
            _movement.style.display = playable ? DisplayStyle.Flex : DisplayStyle.None;
            float scale = Preferences.TouchScale;
            _groundPreview.Clear();
            _cancel.style.display = DisplayStyle.None;
            _cancel.style.width = _cancel.style.height = 72f * scale;
            _cancel[0].style.fontSize = 20f * scale;
            _cancel.style.opacity = Preferences.TouchOpacity;
            _safe.EnableInClassList("mobile-safe--mirrored", Preferences.TouchMirrored);
            LayoutOrbit(Preferences.TouchMirrored);
            _actions.style.scale = _facetActions.style.scale = new Scale(new Vector3(scale, scale, 1f));
            // The origin sits at the bottom corner nearest the screen edge (right, or left when
            // mirrored), so scaling keeps the cluster anchored to that corner.
            _actions.style.transformOrigin = _facetActions.style.transformOrigin = new TransformOrigin(Length.Percent(Preferences.TouchMirrored ? 0f : 100f), Length.Percent(100f));
            _actions.style.opacity = Preferences.TouchOpacity;
            _movement.style.opacity = Preferences.TouchOpacity;
            _stick.style.scale = new Scale(new Vector3(scale, scale, 1f));
            // Before the first layout this size is zero; the geometry block is then skipped and
            // the default baseline insets stay in use.
            Vector2 panelSize = parent == null ? layout.size : parent.layout.size;
            if (!_hasGeometry) _edgeInsets = Vector3.one * (ControlBaseline * scale);
            if (panelSize.x > 0f && panelSize.y > 0f)
            {
                Rect safe = GameplayBounds(DeviceSafeArea, panelSize, new Vector2(Screen.width, Screen.height));
                Rect[] cutouts = PanelCutouts(panelSize);
                // Cutouts are compared by reference, which works because PanelCutouts returns the
                // same instance while nothing has changed.
                if (!_hasGeometry || safe != _lastSafeArea || panelSize != _lastPanelSize
                    || scale != _lastScale || Preferences.TouchMirrored != _lastMirror || cutouts != _lastCutouts)
                {
                    // A geometry change after the first layout clears live touch state through
                    // ClearTouch.
                    if (_hasGeometry) _input.ClearTouch();
                    _lastSafeArea = safe; _lastScale = scale; _lastMirror = Preferences.TouchMirrored; _lastPanelSize = panelSize; _lastCutouts = cutouts; _hasGeometry = true;
                    // _safe spans the full panel width but only the safe vertical band. Horizontal
                    // clearance comes from the computed insets instead.
                    _safe.style.left = 0f; _safe.style.top = safe.y; _safe.style.width = panelSize.x; _safe.style.height = safe.height;
                    _edgeInsets = ControlInsetsWithCutouts(safe, panelSize, scale, cutouts, Preferences.TouchMirrored);
                    // The navigation footprint is a 576 by 224 box in the top-right corner, 24
                    // below the safe top. Its right offset keeps it 24 inside the corner bounds.
                    Rect navigationCorner = CornerBounds(safe, panelSize, new Rect(panelSize.x - 600f, safe.yMin + 24f, 576f, 224f), cutouts);
                    _navigation.style.right = panelSize.x - navigationCorner.xMax + 24f;
                }
            }
            // The containers are offset from the edge by the inset minus 140 times scale. With
            // inset 190 and scale 1, the unmirrored right offset is 50.
            _actions.style.left = _facetActions.style.left = Preferences.TouchMirrored ? new StyleLength(_edgeInsets.x - 140f * scale) : StyleKeyword.Auto;
            _actions.style.right = _facetActions.style.right = Preferences.TouchMirrored ? StyleKeyword.Auto : new StyleLength(_edgeInsets.y - 140f * scale);
            _actions.style.bottom = _facetActions.style.bottom = _edgeInsets.z - 140f * scale;
            // The stick returns to its rest spot each frame unless a finger holds it.
            if (!_movement.Captured) RestMovementStick();
            // While downed, every orbit control and the interaction button are hidden, leaving
            // only the ping.
            if (_downed)
            {
                foreach (MobilePointerControl slotControl in _controls) slotControl.style.display = DisplayStyle.None;
                _interaction.style.display = DisplayStyle.None;
                _ping.style.display = DisplayStyle.Flex;
                RefreshPing(world, player);
                return;
            }
            if (!playable) return;
            _input.TouchCasterPosition = player.Position;
            RefreshSlots(world, player);
            bool aiming = false;
            bool anyAim = false;
            // Every gesture is advanced each frame, even without pointer moves, so assisted
            // targets follow moving enemies and an expired recast gets cancelled.
            foreach (AimGesture gesture in _aims.Values)
            {
                UpdateAim(gesture);
                if (gesture.Cancelled) continue;
                anyAim = true;
                // Only aims that are neither attack nor steering show the cancel zone.
                if (gesture.Action != Buttons.Primary && !gesture.Steers) aiming = true;
            }
            _cancel.style.display = aiming && _cancelAvailable ? DisplayStyle.Flex : DisplayStyle.None;
            _ping.style.display = _aims.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
            RefreshPing(world, player);
            // A channel with no finger aiming keeps its aim pointed along the last direction at
            // the channelled ability's reach.
            if (!anyAim && player.ChannelEffectId != 0)
                _input.Touch.SetAim(TouchTargeting.Along(player.Position, _lastDirection, AbilityCatalog.Get(player.Slots[player.ChannelSlot])), true);
            if (_input.Touch.RejectedReleases != _rejections)
            {
                _rejections = _input.Touch.RejectedReleases;
                _feedbackUntil = Time.unscaledTime + 1f;
            }
            _feedback.text = Time.unscaledTime < _feedbackUntil ? "Too many queued casts" : string.Empty;
        }

        private void RefreshSlots(SimWorld world, PlayerState player)
        {
            // The warning tick is passed only when the bound loop does not own the simulation;
            // otherwise it is null.
            float? warningTick = _boundLoop?.OwnsSimulation == false ? _boundLoop.WarningTick : null;
            RunPlayer ownRun = world.Run?.For(player.Id);
            // For each of the four ability slots, an unbound slot has its pointer cancelled, stops
            // picking and is hidden. Slot 0, the attack, stays visible with the empty class.
            for (int i = 0; i < 4; i++)
            {
                AbilityId id = player.Slots[i];
                bool bound = id != AbilityId.None;
                MobilePointerControl control = _controls[i];
                if (!bound) control.CancelPointer();
                control.SetEnabled(_shown && bound);
                control.pickingMode = bound ? PickingMode.Position : PickingMode.Ignore;
                control.EnableInClassList("mobile-control--empty", !bound);
                control.style.display = bound || i == 0 ? DisplayStyle.Flex : DisplayStyle.None;
                Element element = bound ? Kits.ElementOf(world, player, AbilityCatalog.Get(id)) : Element.None;
                HudAbilities.ShowKit(_slots[i], ownRun, id, element, Icons);
                // The last argument is true when a channel is running from a different slot.
                _slots[i].Apply(SlotStates.Pick(HudModel.Input(world, player, i, player.ChannelEffectId != 0 && player.ChannelSlot != i, warningTick)));
            }
            _slots[4].SetIcon(RunIcons != null ? RunIcons.Dash : null);
            _slots[4].Apply(SlotStates.Pick(HudModel.DashInput(HudModel.Dash(world, player, warningTick), (float)Builds.DashRechargeSeconds(world, player.Id), false)));
            // Dash is usable with at least one charge, once the world tick has reached the
            // previous dash's end tick. Otherwise its held pointer is cancelled.
            bool dashAvailable = _shown && player.DashCharges > 0 && world.Tick >= player.DashEndTick;
            if (!dashAvailable) _controls[4].CancelPointer();
            _controls[4].SetEnabled(dashAvailable);
            _controls[4].style.display = DisplayStyle.Flex;
            AbilityId ult = ownRun != null ? ownRun.Ultimate : AbilityId.None;
            bool ultimateBound = ult != AbilityId.None;
            _controls[5].SetEnabled(_shown);
            _controls[5].style.display = ultimateBound ? DisplayStyle.Flex : DisplayStyle.None;
            _slots[5].SetIcon(Icons != null && ultimateBound ? Icons.For(ult, ownRun.UltimateFacet) : null);
            int facet = ownRun?.UltimateFacet ?? 0;
            // The facet icon and tier are shown only for a non-zero facet.
            _slots[5].SetUltimateFacet(facet == 0 ? null : Icons?.For(ult, facet), facet == 0 ? 0 : UltimateRules.FacetTier(world.Run, ownRun));
            _slots[5].SetElement(ult == AbilityId.None ? Element.None : AbilityCatalog.Get(ult).Element);
            SlotInput input = HudModel.UltimateInput(player, ownRun, false, HudModel.UltimateAuraLeft(world, player.Id, warningTick));
            _slots[5].Apply(SlotStates.Pick(input));
            _ultimateWaits = HudModel.UltimateWaits(world, player, ownRun);
            // The waits class is set only when the ultimate both waits and is in the Ready state.
            bool ready = _ultimateWaits && SlotStates.Pick(input).State == SlotState.Ready;
            _slots[5].EnableInClassList("slot--waits", ready);
            _controls[5].EnableInClassList(WaitsControlClass, ready);
        }

        /// <summary>Briefly marks the ultimate slot when its press has nothing to act on.</summary>
        internal void PulseNotHere(Buttons pressed)
        {
            // Adds the class for 120 milliseconds, and only when controls are shown, the ultimate
            // waits and the press includes it.
            if (!_shown || !_ultimateWaits || (pressed & Buttons.Ultimate) == 0) return;
            SlotElement slot = _slots[5];
            slot.AddToClassList("slot--not-here");
            slot.schedule.Execute(() => slot.RemoveFromClassList("slot--not-here")).ExecuteLater(120L);
        }

        /// <summary>
        /// Dash gets a fresh projectile definition with reach 6, so it is targeted as a 6-unit
        /// shot. Index 5 reads the run's ultimate. An empty slot or a missing player yields null,
        /// and AimBegin then ignores the press.
        /// </summary>
        private AbilityDef Ability(int index)
        {
            if (_player == null) return null;
            if (index == 4) return new AbilityDef { Body = Body.Projectile, Reach = (SimScalar)6 };
            RunPlayer ownRun = _world?.Run?.For(_player.Id);
            AbilityId id = index < 4 ? _player.Slots[index] : ownRun != null ? ownRun.Ultimate : AbilityId.None;
            return id == AbilityId.None ? null : AbilityCatalog.Get(id);
        }

        /// <summary>
        /// Ignores the press when controls are hidden, the slot is empty or touch is blocked.
        /// Otherwise it hides the ping, disarms an armed ping and builds the gesture. An untargeted
        /// recast keeps the player's current aim point; a steering recast redirects a running
        /// channel.
        /// </summary>
        private void AimBegin(int index, int pointer, Vector2 position)
        {
            AbilityDef def = Ability(index);
            if (!_shown || def == null || _input.TouchBlocked) return;
            _ping.style.display = DisplayStyle.None;
            if (_armed) DisarmPing();
            AimGesture gesture = new AimGesture
            {
                Index = index,
                Pointer = pointer,
                Action = Actions[index],
                Start = position,
                Current = position,
                Ability = def,
                LastUpdated = _aimTime(),
            };
            gesture.UntargetedRecast = EffectLook.UntargetedRecast(_world, _player, index);
            gesture.Steers = gesture.UntargetedRecast && EffectLook.SteersChannel(_player, index);
            // The world and player are captured at press time so the recast check can tell whether
            // either has since been replaced.
            SimWorld recastWorld = _world;
            PlayerState recastPlayer = _player;
            gesture.RecastId = EffectLook.RecastId(_world, _player, index, _world.Tick);
            if (!gesture.UntargetedRecast) RefreshTargeting(gesture);
            _aims[pointer] = gesture;
            Vec2 firstAim = gesture.UntargetedRecast ? _player.AimPoint : Resolve(gesture);
            // Ground aims pick a point: they are neither dash, directional, self-centred nor
            // untargeted recasts.
            gesture.Ground = !gesture.UntargetedRecast && gesture.Action != Buttons.Dash && !TouchTargeting.Directional(gesture.Targeting) && !TouchTargeting.SelfCentred(gesture.Targeting);
            gesture.Scale = Preferences.TouchScale;
            // Ground wheels shrink as aim sensitivity grows. At sensitivity 2, travel is 22 and
            // the ring radius 42; at sensitivity 1, they are 44 and 64.
            gesture.WheelTravel = 44f / (gesture.Ground ? Preferences.TouchAimSensitivity : 1f);
            gesture.WheelRadius = gesture.WheelTravel + 20f;
            Vector3 right = ViewCamera != null ? ViewCamera.transform.right : Vector3.right;
            // Uses the camera's right axis flattened onto the ground's x and z, falling back to
            // +x. Up is right rotated a quarter turn.
            gesture.ScreenRight = new Vec2(SimScalar.FromSingle(right.x), SimScalar.FromSingle(right.z)).Normalized();
            if (gesture.ScreenRight == Vec2.Zero) gesture.ScreenRight = new Vec2((SimScalar)1, (SimScalar)0);
            gesture.ScreenUp = new Vec2(-gesture.ScreenRight.Y, gesture.ScreenRight.X);
            if (gesture.Ground)
            {
                Vec2 offset = firstAim - _player.Position;
                float metres = gesture.WheelTravel / (float)TouchTargeting.Range(gesture.Targeting);
                // Places the thumb where the current aim already is. For example, with travel 44
                // and range 8, that is 5.5 wheel units per metre, so an aim 4 m to screen-right
                // gives a pin of (22, 0). Screen-up is negated because panel y grows downward.
                gesture.InitialPin = new Vector2((float)Vec2.Dot(offset, gesture.ScreenRight), -(float)Vec2.Dot(offset, gesture.ScreenUp)) * metres;
            }
            // Shifting the ring by the pin keeps the press point on the thumb rather than at the
            // ring's centre.
            Vector2 localPosition = _controls[index].WorldToLocal(position) - gesture.InitialPin;
            gesture.WheelCentre = position - gesture.InitialPin * gesture.Scale;
            _aimRings[index].style.left = localPosition.x - gesture.WheelRadius;
            _aimRings[index].style.top = localPosition.y - gesture.WheelRadius;
            _aimRings[index].style.width = 2f * gesture.WheelRadius;
            _aimRings[index].style.height = 2f * gesture.WheelRadius;
            if (gesture.Action != Buttons.Primary && !gesture.Steers) PlaceCancel(gesture.WheelCentre, gesture.WheelRadius);
            // For recasts, the validity callback requires the same world and player, and the same
            // recast id at the later of the current tick and the runner's next local command tick.
            _input.Touch.Begin(
                pointer,
                gesture.Action,
                Time.unscaledTimeAsDouble,
                firstAim,
                gesture.UntargetedRecast && !gesture.Steers,
                gesture.RecastId != 0 ? () => ReferenceEquals(_world, recastWorld)
                    && ReferenceEquals(_player, recastPlayer)
                    && EffectLook.RecastId(_world, _player, index, Math.Max(_world.Tick, _runner != null ? _runner.NextLocalCommandTick : 0)) == gesture.RecastId : null,
                gesture.RecastId);
            // Runs once at once, so the thumb, cancel highlight and preview appear on the first
            // frame.
            UpdateAim(gesture);
        }

        /// <summary>
        /// Dash aims 6 units along the held move, else the facing, else the last direction.
        /// Self-centred aims return the player. Others use an assisted target resolved at most once
        /// per tick; with no target, directional aims fall back along the last direction, and the
        /// rest to the player's position.
        /// </summary>
        private Vec2 Resolve(AimGesture gesture)
        {
            if (gesture.Action == Buttons.Dash)
            {
                Vec2 direction = _input.HeldMove != Vec2.Zero ? _input.HeldMove.Normalized()
                    : _player.Facing.Normalized();
                if (direction == Vec2.Zero) direction = _lastDirection;
                return _player.Position + direction * (SimScalar)6;
            }
            if (TouchTargeting.SelfCentred(gesture.Targeting)) return _player.Position;
            if (gesture.AssistedTick != _world.Tick)
            {
                TouchTarget target = TouchTargeting.Resolve(_world, _player, gesture.Targeting, _lastDirection, gesture.TargetId);
                gesture.TargetId = target.EnemyId;
                gesture.AssistedPoint = target.AimPoint;
                gesture.AssistedTick = _world.Tick;
            }
            if (gesture.TargetId != 0) return gesture.AssistedPoint;
            return TouchTargeting.Directional(gesture.Targeting)
                ? TouchTargeting.Along(_player.Position, _lastDirection, gesture.Targeting) : _player.Position;
        }
        /// <summary>
        /// Recomputes the targeting definition at most once per tick. A new world or player resets
        /// AssistedTick, forcing a fresh assist. Dash keeps its own definition.
        /// </summary>
        private void RefreshTargeting(AimGesture gesture)
        {
            if (gesture.TargetingTick == _world.Tick && ReferenceEquals(gesture.CachedWorld, _world) && ReferenceEquals(gesture.CachedPlayer, _player)) return;
            if (!ReferenceEquals(gesture.CachedWorld, _world) || !ReferenceEquals(gesture.CachedPlayer, _player)) gesture.AssistedTick = int.MinValue;
            gesture.CachedWorld = _world; gesture.CachedPlayer = _player; gesture.TargetingTick = _world.Tick;
            gesture.Targeting = gesture.Index == 4 ? gesture.Ability : EffectLook.Targeting(_world, _player, gesture.Ability, gesture.Index < 4 ? gesture.Index : -1, gesture.RecastId);
        }

        private void AimMove(int pointer, Vector2 position)
        {
            // Pointers without a gesture are ignored, such as presses that AimBegin refused.
            if (!_aims.TryGetValue(pointer, out AimGesture gesture)) return;
            gesture.Current = position;
            UpdateAim(gesture);
        }

        private void AimEnd(int pointer, Vector2 position)
        {
            if (!_aims.TryGetValue(pointer, out AimGesture gesture)) return;
            UpdateAim(gesture);
            // Reads as Steers ? Dragged : (Cancelled || (non-attack && released over cancel)). A
            // steering press that was dragged cancels its cast, since the drag only steered, while
            // a tap releases it.
            if (gesture.Steers ? gesture.Dragged : gesture.Cancelled || gesture.Action != Buttons.Primary && InCancel(position))
                _input.Touch.Cancel(pointer);
            else _input.Touch.End(pointer, Time.unscaledTimeAsDouble, false);
            _aims.Remove(pointer);
            _controls[gesture.Index].RemoveFromClassList("mobile-control--aiming");
        }

        /// <summary>
        /// Handles three kinds of gesture: steering a channel, an untargeted recast, and a normal
        /// aim. All three first cancel the gesture when its recast id no longer matches.
        /// </summary>
        private void UpdateAim(AimGesture gesture)
        {
            if (_player == null || gesture.Cancelled) return;
            if (gesture.RecastId != 0 && EffectLook.RecastId(_world, _player, gesture.Index, _world.Tick) != gesture.RecastId)
            {
                gesture.Cancelled = true;
                _input.Touch.Cancel(gesture.Pointer);
                _controls[gesture.Index].RemoveFromClassList("mobile-control--aiming");
                return;
            }
            if (gesture.Steers)
            {
                Vector2 drag = gesture.Current - gesture.Start;
                // Dragged latches: once past the threshold it stays true for the rest of the
                // press.
                gesture.Dragged |= drag.magnitude > AimDragThreshold * gesture.Scale + 0.001f;
                _controls[gesture.Index].EnableInClassList("mobile-control--aiming", gesture.Dragged);
                Vector2 clamped = Vector2.ClampMagnitude(drag / gesture.Scale, gesture.WheelTravel);
                _aimThumbs[gesture.Index].style.left = gesture.WheelTravel + clamped.x;
                _aimThumbs[gesture.Index].style.top = gesture.WheelTravel + clamped.y;
                Vec2 steer = gesture.Dragged ? ProjectDelta(drag).Normalized() : Vec2.Zero;
                if (steer != Vec2.Zero) _lastDirection = steer;
                _input.Touch.Adjust(gesture.Pointer, TouchTargeting.Along(_player.Position, _lastDirection, gesture.Ability), gesture.Dragged, false, true);
                return;
            }
            if (gesture.UntargetedRecast)
            {
                bool recastCancelled = InCancel(gesture.Current);
                _controls[gesture.Index].RemoveFromClassList("mobile-control--aiming");
                // An untargeted recast keeps the player's aim point; only the cancel zone can
                // change the outcome.
                _input.Touch.Adjust(gesture.Pointer, _player.AimPoint, false, recastCancelled, false);
                _cancel.EnableInClassList("mobile-cancel--active", recastCancelled);
                return;
            }
            RefreshTargeting(gesture);
            Vector2 delta = gesture.Current - gesture.Start;
            bool directional = gesture.Action == Buttons.Dash || TouchTargeting.Directional(gesture.Targeting);
            float threshold = (directional ? AimDragThreshold : 12f) * gesture.Scale;
            double now = _aimTime();
            // The gap since the last update is passed on only after dragging has started; it is
            // zero before that.
            float delaySeconds = gesture.Dragged ? (float)Math.Max(0d, now - gesture.LastUpdated) : 0f;
            gesture.LastUpdated = now;
            gesture.Dragged |= delta.magnitude > threshold + 0.001f;
            Vec2 projected = ProjectDelta(delta);
            Vec2 manual = projected.Normalized();
            // Drag distance in units of 44 times scale, times sensitivity. For example, a 22-unit
            // drag at scale 1 and sensitivity 1 gives 0.5, so a directional intent reaches half
            // the ability's range.
            float metres = delta.magnitude / (44f * Preferences.TouchScale) * Preferences.TouchAimSensitivity;
            // Maps the drag onto the ground through the screen axes. Scaling by range over wheel
            // travel makes a full-travel drag equal the full range.
            Vec2 ground = gesture.ScreenRight * SimScalar.FromSingle(delta.x / gesture.Scale)
                - gesture.ScreenUp * SimScalar.FromSingle(delta.y / gesture.Scale);
            Vec2 fullIntent = directional ? manual * TouchTargeting.Range(gesture.Targeting) * SimScalar.FromSingle(metres)
                : ground * (TouchTargeting.Range(gesture.Targeting) / SimScalar.FromSingle(gesture.WheelTravel));
            bool adjusting = (gesture.Ground || gesture.Dragged) && !TouchTargeting.SelfCentred(gesture.Targeting);
            _controls[gesture.Index].EnableInClassList("mobile-control--aiming", adjusting);
            // The thumb of a ground aim starts at the pin and only follows the finger once
            // dragged. It is clamped to the wheel travel.
            Vector2 clampedDelta = gesture.Ground
                ? Vector2.ClampMagnitude(gesture.InitialPin + (gesture.Dragged ? delta / gesture.Scale : Vector2.zero), gesture.WheelTravel)
                : Vector2.ClampMagnitude(delta / gesture.Scale, gesture.WheelTravel);
            _aimThumbs[gesture.Index].style.left = gesture.WheelTravel + clampedDelta.x;
            _aimThumbs[gesture.Index].style.top = gesture.WheelTravel + clampedDelta.y;
            Vec2 predicted = gesture.Adjustment.Manual ? Vec2.Zero : Resolve(gesture);
            // A dragged dash goes along the drag direction. Everything else is blended by the
            // per-gesture Adjustment from the predicted assist point and the manual intent.
            Vec2 aim = gesture.Dragged && gesture.Action == Buttons.Dash
                ? TouchTargeting.Along(_player.Position, fullIntent != Vec2.Zero ? fullIntent : _lastDirection, gesture.Targeting)
                : gesture.Adjustment.Update(predicted, fullIntent, gesture.Dragged, _player.Position, gesture.Targeting, delaySeconds);
            // The attack never cancels through the zone.
            bool cancel = gesture.Action != Buttons.Primary && InCancel(gesture.Current);
            _input.Touch.Adjust(gesture.Pointer, aim, gesture.Dragged, cancel, gesture.Action == Buttons.Dash || TouchTargeting.Directional(gesture.Targeting));
            Vec2 direction = (aim - _player.Position).Normalized();
            if (direction != Vec2.Zero) _lastDirection = direction;
            _cancel.EnableInClassList("mobile-cancel--active", cancel);
            ShowPreview(gesture, aim, cancel);
        }

        /// <summary>
        /// Without a camera, player or panel, this falls back to y flipped and a factor of 4.
        /// </summary>
        private Vec2 ProjectDelta(Vector2 delta)
        {
            if (ViewCamera == null || _player == null || panel == null)
                return new Vec2(SimScalar.FromSingle(delta.x), SimScalar.FromSingle(-delta.y)) * (SimScalar)4;
            return _input.ProjectTouchDelta(ViewCamera, delta, panel.visualTree.layout.size);
        }

        /// <summary>Picks a cancel zone around the aim wheel, inside the viewport and clear of occupied controls.</summary>
        public static UnityEngine.Rect CancelBounds(UnityEngine.Vector2 origin, UnityEngine.Rect viewport,
            System.Collections.Generic.IReadOnlyList<UnityEngine.Rect> occupied, bool mirrored, float scale, float wheelRadius = 64f)
        {
            float size = 72f * scale;
            float clearRadius = (wheelRadius + 36f + 56f) * scale;
            float outward = mirrored ? 1f : -1f;
            Vector2[] directions =
            {
                new Vector2(outward, -1f), new Vector2(outward, 0f), new Vector2(outward, 1f),
                Vector2.up, Vector2.down, new Vector2(-outward, -1f), new Vector2(-outward, 1f), new Vector2(-outward, 0f),
            };
            for (int ring = 0; ring < 2; ring++)
                foreach (Vector2 direction in directions)
                {
                    var centre = origin + direction.normalized * (clearRadius + ring * 72f * scale);
                    var bounds = new Rect(centre - Vector2.one * size * .5f, Vector2.one * size);
                    if (bounds.xMin < viewport.xMin || bounds.xMax > viewport.xMax
                        || bounds.yMin < viewport.yMin || bounds.yMax > viewport.yMax) continue;
                    bool blocked = false;
                    foreach (var other in occupied)
                    {
                        var clearance = Rect.MinMaxRect(other.xMin - 8f * scale, other.yMin - 8f * scale,
                            other.xMax + 8f * scale, other.yMax + 8f * scale);
                        if (!bounds.Overlaps(clearance)) continue;
                        blocked = true;
                        break;
                    }
                    if (!blocked) return bounds;
                }
            return Rect.zero;
        }

        private void PlaceCancel(Vector2 panelPosition, float wheelRadius)
        {
            // Converts a world rectangle to _safe-local coordinates through its min and max
            // corners.
            Rect Local(Rect bounds) => Rect.MinMaxRect(_safe.WorldToLocal(bounds.min).x, _safe.WorldToLocal(bounds.min).y, _safe.WorldToLocal(bounds.max).x, _safe.WorldToLocal(bounds.max).y);
            _cancelAvailable = true;
            // Before _safe is attached and laid out, the zone stays available but is not moved.
            if (panel == null || _safe.layout.width <= 0f || _safe.layout.height <= 0f) return;
            var occupied = new System.Collections.Generic.List<Rect>
                { Local(_navigation.worldBound), Local(_stick.worldBound) };
            foreach (MobilePointerControl control in _controls)
                if (control.resolvedStyle.display != DisplayStyle.None && !control.ClassListContains("mobile-control--empty")) occupied.Add(Local(control.worldBound));
            // The viewport spans the safe area's width and height from _safe's top, which already
            // sits at the safe top.
            Rect viewport = _hasGeometry ? new Rect(new Vector2(_lastSafeArea.xMin, 0f), _lastSafeArea.size) : new Rect(Vector2.zero, _safe.layout.size);
            Rect chosen = CancelBounds(_safe.WorldToLocal(panelPosition), viewport, occupied, Preferences.TouchMirrored,
                Preferences.TouchScale, wheelRadius);
            _cancelAvailable = chosen.width > 0f;
            _cancel.style.left = chosen.x;
            _cancel.style.top = chosen.y;
            _cancel.style.width = chosen.width;
            _cancel.style.height = chosen.height;
        }

        private bool InCancel(Vector2 position)
        {
            // Accepts only points inside the circle inscribed in the cancel box, not the square
            // corners.
            Rect bounds = _cancel.worldBound;
            return _cancelAvailable && bounds.width > 0f && bounds.Contains(position)
                && (position - bounds.center).sqrMagnitude <= bounds.width * bounds.width * .25f;
        }

        private void PreviewCapsule(Vec2 start, Vec2 end, SimScalar radius) =>
            _groundPreview.ShowCapsule(start, end, radius, SkillAimPreview.Colour);

        /// <summary>Aim for the preview: from the interpolated caster, snapped to the assisted target unless aimed
        /// manually, clamped to the ability's reach.</summary>
        public static Vec2 PreviewAim(GameLoop loop, SimWorld world, PlayerState caster, AbilityDef targeting, int targetId, bool manual, Vec2 aim)
        {
            // Shifts the caster to its interpolated position. Unless the aim is manual, it snaps
            // to the interpolated assisted enemy; otherwise the raw aim moves by the same
            // interpolation offset. The result is clamped to the ability's reach.
            Vec2 position = loop?.Interpolated(caster.Id, caster.Position) ?? caster.Position;
            if (TouchTargeting.SelfCentred(targeting)) return position;
            EnemyState target = manual ? null : world.FindEnemy(targetId);
            if (target != null) aim = loop?.Interpolated(target.Id, target.Position) ?? target.Position;
            else aim += position - caster.Position;
            return TouchTargeting.ClampAim(position, targeting, aim);
        }

        private void ShowPreview(AimGesture gesture, Vec2 aim, bool cancel)
        {
            if (ViewCamera == null || panel == null)
                return;
            _groundPreview.Clear();
            // Aiming into the cancel zone leaves the preview cleared.
            if (cancel) return;
            _previewCaster.Id = _player.Id;
            _previewCaster.Position = _boundLoop?.Interpolated(_player.Id, _player.Position) ?? _player.Position;
            _previewCaster.Facing = _player.Facing;
            if (!TouchTargeting.SelfCentred(gesture.Targeting)) _groundPreview.ShowRange(_previewCaster.Position, TouchTargeting.Range(gesture.Targeting));

            aim = PreviewAim(_boundLoop, _world, _player, gesture.Targeting, gesture.TargetId, gesture.Dragged, aim);

            if (gesture.Action == Buttons.Dash)
            {
                PreviewCapsule(_previewCaster.Position, aim, Tuning.PlayerRadius);
                return;
            }
            // Maps the button back to its slot; the ultimate passes -1 to the effect preview.
            int slot = Array.IndexOf(Actions, gesture.Action);
            EffectState proposed = EffectLook.TargetPreview(_world, _previewCaster, gesture.Ability, slot < 4 ? slot : -1, aim, gesture.RecastId);
            // A moving effect with a line width previews as a swept line up to its wall stop.
            if (proposed.Velocity != Vec2.Zero && proposed.LineHalf != Vec2.Zero)
            {
                _groundPreview.ShowSweptLine(proposed.Position, EffectLook.SweptWallPreviewEnd(_world, proposed), proposed.LineHalf, proposed.Radius, SkillAimPreview.Colour);
                return;
            }
            Vec2 previewStart = proposed.Position;
            Vec2 previewEnd = previewStart;
            SimScalar previewRadius = proposed.Radius;
            if (proposed.LineHalf != Vec2.Zero) { previewStart -= proposed.LineHalf; previewEnd += proposed.LineHalf; }
            else if (proposed.Body == Body.Beam) previewEnd += proposed.Direction * proposed.Length;
            else if (proposed.Body == Body.Projectile)
                previewEnd = EffectLook.ProjectilePreviewEnd(_world, _previewCaster, gesture.Ability, proposed);
            else if (TouchTargeting.Directional(gesture.Targeting))
                previewEnd = TouchTargeting.Along(_previewCaster.Position, aim - _previewCaster.Position, gesture.Targeting);
            // A floor of 0.12 on the radius keeps zero-radius effects visible.
            PreviewCapsule(previewStart, previewEnd,
                SimMath.Max(previewRadius, SimScalar.FromSingle(0.12f)));
        }

        /// <summary>
        /// Only blocks hits while the ping is armed and a HUD probe exists.
        /// </summary>
        private bool OverHudWhileArmed(VisualElement control, Vector2 local) =>
            _armed && HudTarget != null && HudTarget(control.LocalToWorld(local));

        // --- Ping: a tap arms the full-screen surface; a gesture on it places the callout. ---

        /// <summary>Flips a panel point to y-up for the callout gesture.</summary>
        private static Vector2 YUp(Vector2 point) => new Vector2(point.x, -point.y);

        private bool OverPing(Vector2 world) => _ping.style.display.value != DisplayStyle.None
            && _ping.ContainsPoint(_ping.WorldToLocal(world));

        /// <summary>
        /// A tap while armed always disarms. Arming needs the overlay, no block, no live aims and a
        /// ready throttle, and it records the current encounter.
        /// </summary>
        private void TogglePing()
        {
            if (_armed) { DisarmPing(); return; }
            if (!_pingable || PingBlocked || _aims.Count > 0 || !_pingThrottle.Ready(_aimTime())) return;
            _armed = true;
            _armedRoom = RoomOf(_world);
            _ping.AddToClassList("mobile-ping--armed");
            _surface.style.display = DisplayStyle.Flex;
            RefreshPingLook();
        }

        private void DisarmPing()
        {
            // Pointer and gesture are cancelled even when not armed, which clears a stray surface
            // press.
            _surface.CancelPointer();
            _pingGesture.Cancel();
            if (!_armed) return;
            _armed = false;
            _ping.RemoveFromClassList("mobile-ping--armed");
            _surface.style.display = DisplayStyle.None;
            RefreshPingLook();
        }

        private void SurfaceBegin(int pointer, Vector2 at)
        {
            _pingGesture = new CalloutGesture(CalloutThresholds.Touch(Preferences.TouchScale));
            // Without an armed ping or a ground hit, the new gesture is never begun.
            if (!_armed || !TryPingGround(at, out _pingPoint)) return;
            _pingGesture.Begin(YUp(at), _aimTime());
        }

        private void SurfaceEnd(int pointer, Vector2 at)
        {
            // A null choice leaves the ping armed for another try. A chosen callout is queued,
            // uses up the throttle only on success, and disarms either way.
            double time = _aimTime();
            Sim.Callout? chosen = _pingGesture.End(YUp(at), time);
            if (chosen == null) return;
            PlayerAction action = PlayerAction.Ping(chosen.Value, _pingPoint);
            if ((QueueHook != null ? QueueHook(action) : _runner != null && _runner.QueuePing(action)) == true)
                _pingThrottle.Consume(time);
            DisarmPing();
        }

        /// <summary>
        /// Converts a panel point to screen pixels with y flipped. For example, (600, 135) on a
        /// 1200x540 panel over a 2400x1080 screen becomes (1200, 810).
        /// </summary>
        private bool TryPingGround(Vector2 at, out Vec2 point)
        {
            if (GroundHook != null) return GroundHook(at, out point);
            point = Vec2.Zero;
            if (ViewCamera == null || panel == null) return false;
            Vector2 panelSize = panel.visualTree.layout.size;
            if (panelSize.x <= 0f || panelSize.y <= 0f) return false;
            Vector2 screen = new Vector2(at.x * Screen.width / panelSize.x, Screen.height - at.y * Screen.height / panelSize.y);
            return _input.TryScreenOnGround(ViewCamera, screen, out point);
        }

        private void RefreshPing(SimWorld world, PlayerState player)
        {
            // The ping stays in the same room only if the run is not over, no room started this
            // frame, and the run object, floor and room all match the armed snapshot.
            bool sameRoom = !(world.Run?.Over ?? false) && !RoomStartedThisFrame()
                && ReferenceEquals(RoomOf(world).Run, _armedRoom.Run)
                && RoomOf(world).Floor == _armedRoom.Floor && RoomOf(world).Room == _armedRoom.Room;
            if (_armed && (PingBlocked || !sameRoom || _runner != null && _runner.PresentationSuppressed))
                DisarmPing();
            // Advances the callout gesture every frame with the aim clock.
            _pingGesture.Advance(_aimTime());
            // The halo wears the player's colour.
            Color tint = CalloutLook.PlayerColour(player.Id);
            _pingHalo.style.borderTopColor = _pingHalo.style.borderRightColor
                = _pingHalo.style.borderBottomColor = _pingHalo.style.borderLeftColor = tint;
            RefreshPingLook();
        }

        private void RefreshPingLook()
        {
            // While armed the glyph uses ink, while cooling stone, and otherwise sandstone.
            bool cooling = !_armed && !_pingThrottle.Ready(_aimTime());
            _ping.EnableInClassList("mobile-ping--cooling", cooling);
            _pingGlyph.Tint = _armed ? UiPalette.Ink : cooling ? UiPalette.Stone : UiPalette.Sandstone;
        }

        /// <summary>Run arcs can recreate the same floor/room, so the run object names the current encounter.</summary>
        private static (RunState Run, int Floor, int Room) RoomOf(SimWorld world)
        {
            RunState run = world?.Run;
            return run == null ? default : (run, run.Floor, run.Room);
        }

        private bool RoomStartedThisFrame()
        {
            // Scans the bound loop's events for this frame for a room start; with no loop it
            // returns false.
            IReadOnlyList<SimEvent> events = _boundLoop?.FrameEvents;
            if (events == null) return false;
            for (int i = 0; i < events.Count; i++) if (events[i].Type == SimEventType.RoomStarted) return true;
            return false;
        }

        private void MoveBegin(int pointer, Vector2 point)
        {
            _moveStart = point;
            Vector2 local = _movement.WorldToLocal(point);
            // The stick jumps so its 122-unit body is centred under the finger.
            _stick.style.left = local.x - 61f;
            _stick.style.top = local.y - 61f;
            _stick.style.right = StyleKeyword.Auto;
            _stick.style.bottom = StyleKeyword.Auto;
            MoveUpdate(pointer, point);
        }

        private void MoveUpdate(int pointer, Vector2 point)
        {
            float scale = Preferences.TouchScale;
            // For example, at scale 1 a 30-unit drag gives strength 0.49. An 8-unit drag gives
            // 0.13, which is below the 0.15 dead zone and sends zero.
            Vector2 delta = Vector2.ClampMagnitude(point - _moveStart, 61f * scale);
            _thumb.style.translate = new Translate(delta.x / scale, delta.y / scale);
            float strength = delta.magnitude / (61f * scale);
            _input.Touch.SetMove(strength < 0.15f ? Vec2.Zero : ProjectDelta(delta).Normalized() * SimScalar.FromSingle(strength));
        }

        private void MoveEnd()
        {
            _input.Touch.SetMove(Vec2.Zero);
            _thumb.style.translate = new Translate(0f, 0f);
            RestMovementStick();
        }

        private void RestMovementStick()
        {
            _stick.style.top = StyleKeyword.Auto;
            // At rest, the stick centre sits the inset away from its side edge and z above the
            // bottom.
            _stick.style.left = Preferences.TouchMirrored ? StyleKeyword.Auto : new StyleLength(_edgeInsets.x - 61f);
            _stick.style.right = Preferences.TouchMirrored ? new StyleLength(_edgeInsets.y - 61f) : StyleKeyword.Auto;
            _stick.style.bottom = _edgeInsets.z - 61f;
        }

        /// <summary>
        /// Clears the combat pointers, cancels the ping pointer and disarms the ping.
        /// </summary>
        public void ClearPointers()
        {
            ClearCombatPointers();
            _ping.CancelPointer();
            DisarmPing();
        }

        private void ClearCombatPointers()
        {
            _movement.CancelPointer();
            foreach (MobilePointerControl control in _controls) control.CancelPointer();
            // Drops gestures without cancelling their touch casts here; the controls' own pointer
            // cancellation is what triggers the per-pointer Touch.Cancel.
            _aims.Clear();
            _cancel.style.display = DisplayStyle.None;
            _preview.style.display = DisplayStyle.None;
            _groundPreview.Clear();
        }
        /// <summary>
        /// When touch is cleared while downed, the ping is kept armed, since it is the only live
        /// control.
        /// </summary>
        private void OnTouchCleared()
        {
            if (_downed) ClearCombatPointers();
            else ClearPointers();
        }

        /// <summary>
        /// Unsubscribes from input, clears all pointers and releases the ground preview.
        /// </summary>
        public void Dispose()
        {
            _input.TouchCleared -= OnTouchCleared;
            _input.Interrupted -= ClearPointers;
            ClearPointers();
            _groundPreview.Dispose();
        }

        /// <summary>
        /// Holds per-press aim state. TargetingTick and AssistedTick start at int.MinValue so the
        /// first update always computes targeting and assist. Adjustment blends predicted and
        /// manual aim for this press only.
        /// </summary>
        private sealed class AimGesture
        {
            public bool UntargetedRecast;
            public bool Steers;
            public bool Cancelled;
            public int RecastId;
            public int Index;
            public int Pointer;
            public Buttons Action;
            public Vector2 Start;
            public Vector2 Current;
            public AbilityDef Ability;
            public AbilityDef Targeting;
            public SimWorld CachedWorld;
            public PlayerState CachedPlayer;
            public Vec2 AssistedPoint;
            public int TargetId;
            public bool Dragged;
            public bool Ground;
            public float Scale;
            public float WheelTravel;
            public float WheelRadius;
            public Vector2 InitialPin;
            public Vector2 WheelCentre;
            public Vec2 ScreenRight;
            public Vec2 ScreenUp;
            public double LastUpdated;
            public int TargetingTick = int.MinValue;
            public int AssistedTick = int.MinValue;
            public readonly TouchAimGesture Adjustment = new TouchAimGesture();
        }
    }
}
