/*
 * Builds the in-run heads-up display from UI Toolkit elements under the document root when
 * enabled, and tears it down when disabled. Each LateUpdate reads the runner's loop and world,
 * chooses a touch or desktop layout, then pushes state into every widget: fade, floor intro, door
 * info, pings, callout wheel, room chip, boss bar, party, vitals, abilities, ultimate and relics.
 * All hover targets share one skill tooltip. _hovered, _hoveredShow and _tipOpen record which
 * target owns it; Alt opens it on desktop and a tap opens it on touch. A clear rollup animates
 * gold and XP gains once the pay beat is shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Conflux.Game;
using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>
    /// The in-run HUD: vitals, room chip, ability slots, dash, ultimate, relics and party.
    /// Every value is <see cref="SimWorld"/> state read on <see cref="LateUpdate"/> after the
    /// simulation has stepped.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    [DefaultExecutionOrder(201)]
    public sealed class HudView : MonoBehaviour
    {
        /// <summary>
        /// LateUpdate and the tip code read _runner.PlayerId, Screens and Overlays directly in
        /// several places, so the component needs this assigned.
        /// </summary>
        [SerializeField] private SimRunner _runner;
        [SerializeField] private AbilityIcons _icons;
        [SerializeField] private RunIcons _runIcons;
        [SerializeField] private StyleSheet _style;
        /// <summary>
        /// RoomOnScreen compares this view's Layout with the runner's Layout; when it is
        /// unassigned, the room counts as on screen.
        /// </summary>
        [SerializeField] private Presentation.RoomView _roomView;

        private VisualElement _container;
        private HudAbilities _abilities;
        private MobileControls _mobile;
        private ComboMeter _combo;
        private UltimateSlot _ultimate;
        private HudVitals _vitals;
        private SkillTooltip _skillTip;
        private PartyList _party;
        private VisualElement _topRight;
        private VisualElement _relics;
        /// <summary>
        /// Set per hover target. It anchors the tip at the target's bottom-right instead of its top
        /// edge and adds the --below class.
        /// </summary>
        private bool _hoveredBelow;
        private VisualElement _inspectionRoot;
        /// <summary>
        /// On touch, the target whose tap opened the tip. A pointer-down outside it and outside the
        /// tip closes the tip, and the tip stays open only while this equals _hovered.
        /// </summary>
        private VisualElement _touchInspection;
        /// <summary>
        /// Set by a tap on the room chip on touch. UpdateRoomTip keeps the room tip shown while it
        /// stays set, and clears it whenever the tip is blocked.
        /// </summary>
        private bool _touchRoom;
        private PointsBadge _points;
        private Label _cooldownsOff;
        private VisualElement _vignette;
        private VisualElement _version;
        /// <summary>
        /// These two are passed by ref to HudModel.TempestLeft each desktop frame, so whatever it
        /// stores in them carries over between frames.
        /// </summary>
        private int _tempestEnd;
        private int _tempestTotal;
        private DoorInfo _doorInfo;
        private BossBar _boss;
        private BossNameCard _bossCard;
        private RoomFade _fade;
        private FloorIntroTitle _floorIntro;

        /// <summary>Pseudo slot indices for the dash and ultimate tips.</summary>
        private const int DashTip = -1, UltimateTip = -2;
        /// <summary>
        /// The tip target that owns the shared tooltip. _hoveredShow is that target's builder; it
        /// returns false when there is nothing to show.
        /// </summary>
        private VisualElement _hovered;
        private Func<bool> _hoveredShow;
        private bool _tipOpen, _hoveredPartyItem;
        // Momentum tier the open tip was built for; a change rebuilds it.
        private int _momentumTipTier;
        /// <summary>The open room tip's floor/room/boss key; 0 = closed. Discrete — its
        /// contents never tween — so the tooltip rebuilds only when the key changes.</summary>
        private int _roomTipKey;
        /// <summary>
        /// Reads the run's streak every frame. It drives the combo meter and the momentum tier that
        /// the tips use.
        /// </summary>
        private readonly KillStreak _partyStreak = new KillStreak(0, 0);
        private readonly VisualElement[] _equipSlots = new VisualElement[4];
        /// <summary>
        /// Unscaled time until which each equip slot flashes. A counted player hit sets index 3, a
        /// cooldown reset sets index 0, each for 0.5 s.
        /// </summary>
        private readonly float[] _flashUntil = new float[4];
        /// <summary>
        /// The equipment key the relic row was last built for. ShowRelics runs only when the
        /// current key differs, and OnDisable resets this to -1.
        /// </summary>
        private int _relicsShown = -1;
        /// <summary>
        /// Starts at negative infinity so that Time.time minus it is infinite until the first
        /// jolting hit.
        /// </summary>
        private float _lastPlayerHit = float.NegativeInfinity;
        /// <summary>
        /// -1 means no sweep is running. Otherwise it holds the unscaled time the rollup sweep
        /// began, which is after the pay beat.
        /// </summary>
        private float _rollStart = -1f;
        /// <summary>
        /// _rollPending marks a rollup started by clear events that is waiting for the pay beat.
        /// _chosenFlashPending holds an ultimate-chosen flash until gameplay input is unblocked.
        /// </summary>
        private bool _rollPending, _chosenFlashPending;
        private int _goldBefore, _goldGain, _xpGain;
        /// <summary>
        /// The loop that the rollup state belongs to. When LateUpdate sees a different loop, it
        /// discards any pending rollup.
        /// </summary>
        private GameLoop _rollLoop;
        private float _rollSeconds, _xpSweep;
        private RoomReward _rollDoor;
        private SpectateBanner _spectate;
        private PartyCodeChip _partyCode;
        private Camera _camera;
        private PingMarkers _pingMarkers;
        /// <summary>
        /// Reused by PinnedCalloutBlockers each frame instead of allocating a new list.
        /// </summary>
        private readonly List<Rect> _pingBlockers = new List<Rect>();
        /// <summary>
        /// Registered tip targets that are currently attached to a panel. OverHudTarget tests touch
        /// points against them.
        /// </summary>
        private readonly List<VisualElement> _tipTargets = new List<VisualElement>();
        /// <summary>
        /// Reused by Blockers, so every caller receives this same instance. Its contents are
        /// replaced on the next call.
        /// </summary>
        private readonly List<Rect> _blockers = new List<Rect>();
        private PlayerBars _playerBars;
        private ScreensView _screens;
        private CalloutWheelHost _wheelHost;
        private CalloutInput _callouts;
        private CursorHighlight _cursor;
        private bool _roomHovered;
        private WorldView _worldView;
        /// <summary>
        /// Ensures the scene search for WorldView runs only once, even when it finds nothing.
        /// </summary>
        private bool _worldLooked;

        /// <summary>The spectator banner.</summary>
        public VisualElement Spectate => _spectate;

        /// <summary>The local player's slots/meter/dash/ultimate parent here.</summary>
        public VisualElement BottomCluster { get; private set; }

        /// <summary>The room chip.</summary>
        public RoomChip Room { get; private set; }

        /// <summary>
        /// Builds the element tree under the UIDocument root on each enable, and the order matters.
        /// _container must exist before the bottom cluster and BuildTop. _abilities must exist
        /// before the combo meter nests inside it. BuildSkillTips must run after the slot, dash and
        /// ultimate boxes exist. The trickle-down pointer handler sees touch presses anywhere
        /// before their targets do.
        /// </summary>
        private void OnEnable()
        {
            var root = GetComponent<UIDocument>().rootVisualElement;
            _inspectionRoot = root;
            root.RegisterCallback<PointerDownEvent>(DismissInspection, TrickleDown.TrickleDown);
            // The Contains guard stops a re-enable from adding the same sheet a second time.
            if (_style != null && !root.styleSheets.Contains(_style)) root.styleSheets.Add(_style);

            _fade = new RoomFade();
            UiLayers.Add(root, _fade, UiLayer.Hud);

            _container = new VisualElement { name = "hud", pickingMode = PickingMode.Ignore };
            _container.AddToClassList("hud-root");
            UiLayers.Add(root, _container, UiLayer.Hud);

            _floorIntro = new FloorIntroTitle();
            UiLayers.Add(root, _floorIntro, UiLayer.Hud);

            _doorInfo = new DoorInfo(root, _runIcons);
            _pingMarkers = new PingMarkers(root);
            _wheelHost = new CalloutWheelHost(root);

            var bottomCluster = new VisualElement { pickingMode = PickingMode.Ignore };
            bottomCluster.AddToClassList("hud-bottom-layer");
            _container.Add(bottomCluster);
            BottomCluster = bottomCluster;

            _vitals = new HudVitals(_runIcons != null ? _runIcons.Gold : null);
            // Whenever the vitals change size, the party list is re-placed below them on touch.
            _vitals.RegisterCallback<GeometryChangedEvent>(_ => PositionTouchParty());
            bottomCluster.Add(_vitals);

            _abilities = new HudAbilities();
            _abilities.AddToClassList("combat-passthrough");
            bottomCluster.Add(_abilities);

            _combo = new ComboMeter();
            _abilities.Add(_combo);

            _ultimate = new UltimateSlot();
            bottomCluster.Add(_ultimate);

            BuildTop();
            _points = new PointsBadge();
            _points.AddToClassList("points-anchor");
            // Clicking the points badge opens the tree screen, unless an overlay is up.
            _points.AddManipulator(new Clickable(
                () => { if (_runner != null && !_runner.Overlays.Any) _runner.Screens.Apply(ScreenInput.Tree); }));
            // Stays hidden until LateUpdate computes a non-empty badge while the top cluster and
            // run progress are visible.
            _points.style.display = DisplayStyle.None;
            _vitals.Add(_points);

            _cooldownsOff = new Label("Cooldowns: off") { pickingMode = PickingMode.Ignore };
            _cooldownsOff.AddToClassList("hud-cooldowns-off");
            _cooldownsOff.style.display = DisplayStyle.None;
            _container.Add(_cooldownsOff);

            _vignette = new VisualElement { pickingMode = PickingMode.Ignore };
            _vignette.AddToClassList("damage-vignette");
            _vignette.style.opacity = 0f;
            _vignette.generateVisualContent += DrawVignette;
            // Inserting at index 0 makes the vignette the container's first child, so it draws
            // beneath every other HUD element.
            _container.Insert(0, _vignette);

            _version = VersionLabel.New();
            _container.Add(_version);

            _partyCode = new PartyCodeChip();
            _container.Add(_partyCode);

            // Touch controls exist only when the runner has input. HudTarget lets them ask whether
            // a touch point lands on the room chip or a tip target.
            if (_runner != null && _runner.Input != null)
            {
                _mobile = new MobileControls(_runner.Input) { Icons = _icons, RunIcons = _runIcons, HudTarget = OverHudTarget };
                UiLayers.Add(root, _mobile, UiLayer.TouchControls);
            }

            // The banner's button asks the runner to watch the next player; the null-conditional
            // skips the call when no runner is set.
            _spectate = new SpectateBanner(() => _runner?.WatchNext());
            _container.Add(_spectate);

            BuildSkillTips();

            _cursor = new CursorHighlight();
            UiLayers.Add(root, _cursor, UiLayer.Boot);
        }

        /// <summary>
        /// The slot index is copied into a local before the lambda because a for-loop variable is
        /// shared across iterations. Without the copy, every closure would see the final value,
        /// Slots.Length.
        /// </summary>
        private void BuildSkillTips()
        {
            _skillTip = new SkillTooltip();
            _container.Add(_skillTip);
            for (var i = 0; i < _abilities.Slots.Length; i++)
            {
                var slot = i;
                Hover(_abilities.Slots[i].Box, () => ShowSkillTip(slot));
            }
            _ultimate.Slot.Box.AddToClassList("combat-passthrough");
            Hover(_abilities.Dash.Box, () => ShowSkillTip(DashTip));
            Hover(_ultimate.Slot.Box, () => ShowSkillTip(UltimateTip));
            // The momentum tip records the tier before the block check, so UpdateSkillTip sees no
            // tier change right after opening. Tier 0 carries no buff, so no tip is shown.
            Hover(_combo, () =>
            {
                var tier = MomentumTier();
                _momentumTipTier = tier;
                if (SkillTipBlocked() || tier < 1) return false;
                _skillTip.ShowItem("Momentum", ComboMeter.BuffText(tier), ComboMeter.TipText());
                return true;
            });
        }

        /// True when a screen point lies on the shown room chip or any shown tip target.
        private bool OverHudTarget(Vector2 world)
        {
            // Used by mobile controls so that touches on HUD tip targets are not also treated as
            // gameplay input.
            if (Room != null && Shown(Room) && Room.worldBound.Contains(world)) return true;
            foreach (var t in _tipTargets)
                if (Shown(t) && t.worldBound.Contains(world)) return true;
            return false;
        }

        /// <summary>Laid out and visible = panel-connected with neither it nor any ancestor
        /// display:none or visibility:hidden.</summary>
        private static bool Shown(VisualElement element)
        {
            // An element with no panel is not laid out, so it fails first. Then every ancestor is
            // checked, because a hidden parent hides the child without changing the child's own
            // style.
            if (element.panel == null) return false;
            for (var e = element; e != null; e = e.parent)
                if (!e.visible || e.resolvedStyle.display == DisplayStyle.None) return false;
            return true;
        }

        /// <summary>Registers a tip target: hover plus Alt on desktop, a tap on touch.</summary>
        private void Hover(VisualElement target, Func<bool> show, bool below = false, bool partyItem = false)
        {
            // Targets must take pointer events to get enter, leave and taps. The list entry
            // follows panel attach and detach, so OverHudTarget tests only attached elements; the
            // Contains check keeps one entry per element.
            target.pickingMode = PickingMode.Position;
            if (!_tipTargets.Contains(target))
            {
                _tipTargets.Add(target);
                target.RegisterCallback<DetachFromPanelEvent>(_ => _tipTargets.Remove(target));
                target.RegisterCallback<AttachToPanelEvent>(_ => { if (!_tipTargets.Contains(target)) _tipTargets.Add(target); });
            }
            target.AddManipulator(new MobileTap(() =>
            {
                // A tap closes any room tip, makes this target the touch inspection, and lets the
                // tip take pointer events so taps inside it don't dismiss it. Clearing _tipOpen
                // forces UpdateSkillTip to rerun the builder and re-anchor, even if another
                // target's tip was open.
                if (SkillTipBlocked()) return;
                _touchRoom = false; _roomTipKey = 0; Room.Tip.Hide();
                _touchInspection = target;
                _hovered = target;
                _hoveredShow = show;
                _skillTip.pickingMode = PickingMode.Position;
                _hoveredBelow = below;
                _hoveredPartyItem = partyItem;
                _tipOpen = false;
                UpdateSkillTip();
            }));
            target.RegisterCallback<PointerEnterEvent>(_ =>
            {
                // On desktop, hovering only records the target; the tip opens once UpdateSkillTip
                // also sees Alt held.
                if (MobileInputMode.Enabled) return;
                _hovered = target; _hoveredShow = show; _hoveredBelow = below; _hoveredPartyItem = partyItem; _tipOpen = false; UpdateSkillTip();
            });
            target.RegisterCallback<PointerLeaveEvent>(_ =>
            {
                if (MobileInputMode.Enabled) return;
                if (_hovered != target) return; // a sibling is already the open target
                _hovered = null; _hoveredShow = null; CloseSkillTip();
            });
        }

        private static bool AltHeld() => CalloutInput.AltHeld();
        /// <summary>The local party's current streak tier; 0 without a loop.</summary>
        private int MomentumTier()
        {
            // Returns the tier of the party streak at the loop's current streak time.
            var loop = _runner != null ? _runner.Loop : null;
            return loop != null ? _partyStreak.Tier(WorldView.StreakNow(loop)) : 0;
        }

        /// <summary>Alt reveals the skill tooltip over the hovered target; on touch a tap opens it.
        /// A momentum tier change while the tip is open rebuilds it.</summary>
        private void UpdateSkillTip()
        {
            // A tapped target that has since detached, such as a relic icon removed by a rebuild,
            // closes the tip. The container check skips this while the HUD itself is off-panel.
            if (_touchInspection != null && _container.panel != null && _touchInspection.panel == null)
                CloseSkillTip();
            // While a tip is open, a momentum tier change reruns the builder so the recovery or
            // buff text matches the tier. If the builder returns false, the tip closes.
            if (_tipOpen && _hovered != null)
            {
                var tier = MomentumTier();
                if (tier != _momentumTipTier)
                {
                    _momentumTipTier = tier;
                    if (!_hoveredShow()) CloseSkillTip();
                }
            }
            // Desktop opens the tip on Alt over a hovered target; touch opens it while the tapped
            // target is still the hovered one. The early return makes the rest run only when the
            // state changes, so the anchor is computed once per opening.
            var open = _hovered != null && (MobileInputMode.Enabled ? _touchInspection == _hovered : AltHeld());
            if (open == _tipOpen) return;
            if (!open) { CloseSkillTip(); return; }
            // A builder with nothing to show hides the tip but leaves _tipOpen false, so it is
            // asked again the next frame.
            if (!_hoveredShow()) { _skillTip.Hide(); return; }
            _tipOpen = true;
            _momentumTipTier = MomentumTier();
            // Party items anchor 12 px right of the party list's top edge. The ultimate and
            // below-targets anchor at the right edge, others at the centre; below-targets use the
            // bottom edge, others the top. For example, a box spanning x 100–160 and y 900–960
            // anchors at (130, 900) before conversion to container space.
            var bound = _hovered.worldBound;
            var right = _hovered == _ultimate.Slot.Box;
            var anchor = _hoveredPartyItem
                ? VisualElementExtensions.WorldToLocal(_container, new UnityEngine.Vector2(_party.worldBound.xMax + 12f, _party.worldBound.yMin))
                : VisualElementExtensions.WorldToLocal(
                    _container,
                    new UnityEngine.Vector2(right || _hoveredBelow ? bound.xMax : bound.center.x, _hoveredBelow ? bound.yMax : bound.yMin));
            _skillTip.style.left = anchor.x;
            _skillTip.style.top = anchor.y;
            _skillTip.EnableInClassList("hud-skill-tip--right", right);
            _skillTip.EnableInClassList("hud-skill-tip--below", _hoveredBelow);
            _skillTip.EnableInClassList("hud-skill-tip--party", _hoveredPartyItem);
        }

        /// <summary>Four quads between the outer edge and an 8% inset of the short side: full
        /// blood tint at the border, transparent at the inner edge.</summary>
        private static void DrawVignette(MeshGenerationContext context)
        {
            // Vertices 0–3 form the outer ring and 4–7 the inner ring, each going top-left,
            // top-right, bottom-right, bottom-left. Each side gets two triangles, giving 8
            // vertices and 24 indices. For a 1920×1080 box the inset is 0.08×1080 = 86.4, so the
            // inner rect is 1747.2×907.2.
            var box = context.visualElement.contentRect;
            // A zero-size box returns before Allocate, so no mesh is requested.
            if (box.width <= 0f || box.height <= 0f) return;
            const float CornerFraction = 0.08f;
            var inset = Mathf.Min(box.width, box.height) * CornerFraction;
            var inner = new Rect(box.xMin + inset, box.yMin + inset, box.width - 2f * inset, box.height - 2f * inset);
            var mesh = context.Allocate(8, 24);
            void WriteRing(Rect r, Color tint)
            {
                mesh.SetNextVertex(new Vertex { position = new Vector3(r.xMin, r.yMin, Vertex.nearZ), tint = tint });
                mesh.SetNextVertex(new Vertex { position = new Vector3(r.xMax, r.yMin, Vertex.nearZ), tint = tint });
                mesh.SetNextVertex(new Vertex { position = new Vector3(r.xMax, r.yMax, Vertex.nearZ), tint = tint });
                mesh.SetNextVertex(new Vertex { position = new Vector3(r.xMin, r.yMax, Vertex.nearZ), tint = tint });
            }
            // The inner ring uses the same colour with zero alpha, so the blend fades opacity
            // without shifting hue.
            var clear = UiPalette.Blood;
            clear.a = 0f;
            WriteRing(box, UiPalette.Blood);
            WriteRing(inner, clear);
            for (int i = 0; i < 4; i++)
            {
                var j = (i + 1) % 4;
                mesh.SetNextIndex((UInt16)i);         // outer i -> outer j -> inner i
                mesh.SetNextIndex((UInt16)j);
                mesh.SetNextIndex((UInt16)(i + 4));
                mesh.SetNextIndex((UInt16)j);         // outer j -> inner j -> inner i
                mesh.SetNextIndex((UInt16)(j + 4));
                mesh.SetNextIndex((UInt16)(i + 4));
            }
        }

        /// <summary>
        /// Clears ownership of the open tip but keeps _hovered. On desktop, a target that is still
        /// hovered reopens the tip when Alt is pressed again.
        /// </summary>
        private void CloseSkillTip()
        {
            _touchInspection = null;
            _tipOpen = false;
            _skillTip.pickingMode = PickingMode.Ignore;
            _skillTip.Hide();
        }

        /// <summary>
        /// Runs in the trickle-down phase from the root, so it sees a press before the pressed
        /// element does. A press on the inspected target or inside the tip keeps the tip open; a
        /// press on another target closes it first, and then that target's tap opens its own tip.
        /// </summary>
        private void DismissInspection(PointerDownEvent e)
        {
            if (!MobileInputMode.Enabled) return;
            var target = e.target as VisualElement;
            if (_touchInspection != null && !_touchInspection.Contains(target) && !_skillTip.Contains(target)) CloseSkillTip();
            if (_touchRoom && !Room.Contains(target)) { _touchRoom = false; _roomTipKey = 0; Room.Tip.Hide(); }
        }

        /// <returns>True when the tip was shown for this slot.</returns>
        private bool ShowSkillTip(int which)
        {
            // Returns false to keep the tip closed when there is no local player, the tip is
            // blocked, the ultimate tip has no run member, or the ability slot is empty. Slot 0
            // shows zero momentum recovery; other slots index MomentumRecoveryPercent by the
            // current tier.
            var world = _runner != null ? _runner.Loop?.World : null;
            var me = world?.FindPlayer(_runner.PlayerId);
            if (me == null || SkillTipBlocked()) return false;
            var member = world.Run?.For(me.Id);
            var sheet = Builds.SheetFor(world, me.Id);
            if (which == DashTip)
            {
                _skillTip.ShowDash(sheet, Builds.DashCharges(world, me.Id));
            }
            else if (which == UltimateTip)
            {
                if (member == null) return false;
                var id = member.Ultimate;
                // When no ultimate is held, the tip explains that the slot is empty rather than
                // staying closed, and the method still returns true.
                if (!UltimateRules.Held(member))
                    _skillTip.ShowEmpty(HudModel.EmptyUltimateTip(member));
                else
                    _skillTip.ShowUltimate(id, sheet, member.UltimateFacet, _icons?.Large(id, member.UltimateFacet),
                        HudModel.UltimateRow(world, me, member), UltimateRules.FacetTier(world.Run, member));
            }
            else
            {
                var id = me.Slots[which];
                if (id == AbilityId.None) return false;
                // The primary slot gets no momentum recovery.
                var pct = which == 0 ? 0 : Tuning.MomentumRecoveryPercent[MomentumTier()];
                _skillTip.ShowAbility(id, which, sheet, world.Run?.Tree, pct, member,
                    Kits.ElementOf(world, me, AbilityCatalog.Get(id)));
                return true;
            }
            return true;
        }

        /// Tips open only on the combat screen with no overlay.
        private bool SkillTipBlocked() => _runner.Screens.Current != RunScreen.None || _runner.Overlays.Any;

        /// <summary>
        /// Reverses OnEnable. It unregisters the trickle-down handler, disposes and removes the
        /// layers added outside the container, and nulls references. Resetting _relicsShown and
        /// _roomTipKey lets the next enable rebuild the relic row and room tip. LateUpdate returns
        /// early while _container is null.
        /// </summary>
        private void OnDisable()
        {
            _inspectionRoot?.UnregisterCallback<PointerDownEvent>(DismissInspection, TrickleDown.TrickleDown);
            _inspectionRoot = null;
            _touchInspection = null;
            _touchRoom = false;
            _mobile?.Dispose();
            _mobile?.RemoveFromHierarchy();
            _mobile = null;
            _tipTargets.Clear();
            // Runs before _container is nulled because the parent is read through it. Passing
            // false undoes any world fade left by a floor intro.
            UiLayers.FadeWorldForIntro(_container?.parent, false);
            _pingMarkers?.Bind(null);
            _pingMarkers?.Layer.RemoveFromHierarchy();
            _wheelHost?.Dispose();
            _wheelHost = null;
            _callouts = null;
            _cursor?.Dispose();
            _cursor = null;
            _roomHovered = false;
            _fade?.RemoveFromHierarchy();
            _floorIntro?.RemoveFromHierarchy();
            _floorIntro = null;
            _container?.RemoveFromHierarchy();
            _container = null;
            _doorInfo?.Layer.RemoveFromHierarchy();
            _doorInfo = null;
            _fade = null;
            _spectate = null;
            _partyCode = null;
            BottomCluster = null;
            _relicsShown = -1;
            Room = null;
            _boss = null;
            _bossCard = null;
            _party = null;
            _roomTipKey = 0;
            _points = null;
            _cooldownsOff = null;
            _version = null;
            _hovered = null;
            _hoveredShow = null;
            _tipOpen = false;
        }

        private void BuildTop()
        {
            Room = new RoomChip(_runIcons);
            Room.AddToClassList("combat-passthrough");
            Room.pickingMode = PickingMode.Position;
            // A tap on the room chip first closes any skill tip, so only one tooltip is open, then
            // marks the room tip touch-opened and shows it immediately.
            Room.AddManipulator(new MobileTap(() =>
            {
                if (SkillTipBlocked()) return;
                CloseSkillTip();
                _touchRoom = true;
                UpdateRoomTip(_runner.Loop?.World, false);
            }));
            Room.RegisterCallback<PointerEnterEvent>(_ => _roomHovered = true);
            Room.RegisterCallback<PointerLeaveEvent>(_ => _roomHovered = false);
            _container.Add(Room);

            _boss = new BossBar();
            _container.Add(_boss);

            _bossCard = new BossNameCard();
            _container.Add(_bossCard);

            // The party list reports each item and ultimate icon it creates, and each is
            // registered as a tip target anchored beside the list.
            _party = new PartyList(_icons, _runIcons, (icon, row, slot) => Hover(icon, () => ShowPartyItemTip(row, slot), partyItem: true), (icon, row) => Hover(icon, () => ShowPartyUltimateTip(row), partyItem: true));
            // When a row's items change, a tip open on one of that row's icons closes, because its
            // content would be stale.
            _party.ItemsChanged = row =>
            {
                if (_tipOpen && _hovered != null && _party.HasItemIcon(row, _hovered)) CloseSkillTip();
            };
            _container.Add(_party);

            _topRight = Child(_container, "hud-top-right");
            _relics = Child(_topRight, "relic-row");
            _relics.AddToClassList("combat-passthrough");
        }

        /// <summary>
        /// On desktop, inline offsets are cleared so stylesheet positions apply; the party code is
        /// the exception and keeps right 236. On touch, the container stretches to the gameplay
        /// bounds vertically, and each corner group is pushed clear of panel cutouts through
        /// CornerBounds.
        /// </summary>
        private void FitHudCorners(bool touch)
        {
            if (!touch)
            {
                MobileControls.FitGameplay(_container, false);
                _vitals.style.left = StyleKeyword.Null;
                if (_party != null) _party.style.left = StyleKeyword.Null;
                if (_combo != null) _combo.style.left = StyleKeyword.Null;
                if (_topRight != null) _topRight.style.right = StyleKeyword.Null;
                if (_version != null) _version.style.right = StyleKeyword.Null;
                if (_partyCode != null) _partyCode.style.right = 236;
                return;
            }
            // Positioning is skipped until the parent has a positive size, so the previous offsets
            // remain.
            var size = _container.parent.layout.size;
            if (size.x <= 0f || size.y <= 0f) return;

            // The top-left stack grows rightward with variable party copy; top-right grows
            // leftward from its max width.
            var screen = new Vector2(Screen.width, Screen.height);
            var cutouts = MobileControls.PanelCutouts(size);
            var game = MobileControls.GameplayBounds(MobileControls.DeviceSafeArea, size, screen);
            _container.style.left = _container.style.right = 0f;
            _container.style.top = game.yMin;
            _container.style.bottom = size.y - game.yMax;
            // The left column is at least 96 px tall; otherwise its height is the list's bottom
            // minus 32. For example, a list ending at y 200 gives 168. Before layout the bottom is
            // NaN, and 96 is used.
            var partyHeight = _party == null || float.IsNaN(_party.layout.yMax)
                ? 96f : Mathf.Max(96f, _party.layout.yMax - 32f);
            var leftColumn = MobileControls.CornerBounds(
                game, size, new Rect(24f, game.yMin + 32f, 280f, partyHeight), cutouts);
            var topColumn = MobileControls.CornerBounds(
                game, size, new Rect(size.x - 600f, game.yMin + 24f, 576f, 224f), cutouts);
            _vitals.style.left = leftColumn.xMin + 24f;
            if (_party != null) _party.style.left = leftColumn.xMin + 24f;
            if (_combo != null) _combo.style.left = size.x * .5f - 150f;
            if (_topRight != null) _topRight.style.right = size.x - topColumn.xMax + 24f;
            var versionBox = MobileControls.CornerBounds(
                game, size, new Rect(size.x - 400f, game.yMax - 64f, 376f, 64f), cutouts);
            if (_version != null) _version.style.right = size.x - versionBox.xMax + 24f;
            // The party code's right offset is 212 px more than the top-right group's, since 236 −
            // 24 = 212. That places it left of the group.
            if (_partyCode != null) _partyCode.style.right = size.x - topColumn.xMax + 236f;
        }

        /// <summary>
        /// On touch, the party list sits 4 px below the vitals, and the inequality check avoids
        /// rewriting an unchanged style. Off touch, any inline top is cleared so the stylesheet
        /// applies.
        /// </summary>
        private void PositionTouchParty()
        {
            if (_party == null || _vitals == null) return;
            if (_runner != null && _runner.Input != null && _runner.Input.TouchEnabled)
            {
                var top = _vitals.layout.yMax + 4f;
                if (!float.IsNaN(top) && _party.style.top.value.value != top) _party.style.top = top;
            }
            else if (_party.style.top.keyword != StyleKeyword.Null) _party.style.top = StyleKeyword.Null;
        }

        private void LateUpdate()
        {
            var loop = _runner != null ? _runner.Loop : null;
            // _container is null between OnDisable and the next OnEnable.
            if (_container == null) return;
            _container.EnableInClassList("hud-root--touch",
                _runner != null && _runner.Input != null && _runner.Input.TouchEnabled);
            var touch = _runner != null && _runner.Input != null && _runner.Input.TouchEnabled;
            FitHudCorners(touch);
            var cardParent = touch && _mobile != null
                ? (VisualElement)_mobile.SkillsButton : _vitals;
            // The points badge moves between the vitals and the touch skills button. On touch it
            // ignores picking, so taps reach the button.
            if (_points.parent != cardParent) cardParent.Add(_points);
            _points.pickingMode = touch ? PickingMode.Ignore : PickingMode.Position;
            PositionTouchParty();
            // On touch, the combo meter leaves the abilities row for the container and takes the
            // mobile class. It moves back when touch ends.
            if (touch && _combo.parent == _abilities)
            {
                _container.Add(_combo);
                _combo.AddToClassList("mobile-combo");
            }
            else if (!touch && _combo.parent != _abilities)
            {
                _abilities.Add(_combo);
                _combo.RemoveFromClassList("mobile-combo");
            }

            var world = loop?.World;
            if (_mobile != null)
            {
                _mobile.ViewCamera = _camera != null ? _camera : Camera.main;
                _mobile.BindLoop(loop);
                _mobile.Refresh(world, world?.FindPlayer(_runner.PlayerId),
                    _runner.Overlays.Any || _runner.Screens.Current != RunScreen.None || FloorIntroRules.Active(world, world?.Tick ?? 0),
                    _runner.Overlays.Menu.Page == MenuPage.Settings);
                _mobile.FlashCastPresses(_runner.GuestCastPresses);
                _mobile.PulseNotHere(_runner.LocalPresses);
            }
            var director = world?.Director;
            var run = world?.Run;

            var screen = _runner != null ? _runner.Screens.Current : RunScreen.None;
            var topClusterVisible = HudModel.TopClusterVisible(screen);

            if (_camera == null) _camera = Camera.main;
            var prompts = screen != RunScreen.None || _runner != null && _runner.Overlays.Any;
            var roomOnScreen = RoomOnScreen();
            // WarningTick is passed only when the loop does not own the simulation; otherwise the
            // fade gets null.
            _fade.Show(RoomFade.Target(world, roomOnScreen, RoomStartedThisFrame(loop),
                loop?.OwnsSimulation == false ? loop.WarningTick : null), Time.unscaledDeltaTime);
            var floorIntro = FloorIntroRules.Active(world, world?.Tick ?? 0);
            // During a floor intro, the whole HUD container is hidden and the world is faded for
            // the intro.
            UiLayers.FadeWorldForIntro(_container.parent, floorIntro);
            _container.style.display = floorIntro ? DisplayStyle.None : DisplayStyle.Flex;
            _floorIntro.Show(world, loop != null ? loop.WarningTick : 0f,
                roomOnScreen && _fade.Alpha <= 0f, prompts);
            // True until the Doors clear beat has been shown. It holds back door info and is
            // passed negated to the room chip.
            var clearing = _runner != null && !_runner.ClearBeats.Shown(ClearBeat.Doors);
            var blockers = SafeRect();
            var serviceBlockers = Blockers();
            var waitingId = _runner != null ? _runner.PlayerId : -1;
            var waiting = HudModel.PickWaiting(world, waitingId, PlayerNames.For);
            _doorInfo.Show(world, waitingId, _camera,
                prompts || clearing || floorIntro, blockers, serviceBlockers,
                prompts || floorIntro, waiting != null);

            if (!_worldLooked)
            {
                _worldView = FindAnyObjectByType<WorldView>();
                _worldLooked = true;
            }
            var board = _worldView != null ? _worldView.Pings : null;
            _pingMarkers.Bind(board);
            _pingMarkers.Numbered = world != null && world.Players.Count > 1;
            var now = PingBoard.Now;
            _pingMarkers.Show(board?.Live(now), now, _camera, blockers,
                serviceBlockers, prompts || floorIntro, PinnedCalloutBlockers(serviceBlockers));
            // The callout input is fetched from the runner's object, and the lookup is retried
            // each frame until it is found.
            if (_callouts == null && _runner != null)
                _runner.TryGetComponent(out _callouts);
            if (touch && _mobile != null)
                _wheelHost.UpdateTouch(_mobile, world, _runner != null ? _runner.PlayerId : -1,
                    prompts || floorIntro);
            else _wheelHost.Update(_callouts, world, _runner != null ? _runner.PlayerId : -1,
                prompts || floorIntro);
            _cursor.Drive(world != null, prompts || floorIntro, _camera, _runner != null ? _runner.PlayerId : -1);

            Room.Show(run, director, !clearing, waiting);
            var progress = HudModel.ShowsRunProgress(run);
            // The chip shows only when the top cluster is visible and the run shows progress.
            // UpdateRoomTip later reads this visibility.
            Room.visible = topClusterVisible && progress;
            _vitals.SetRunProgress(progress);
            _bossCard.Show(world, _boss.Title, topClusterVisible);
            _boss.Show(world, topClusterVisible, Time.deltaTime, _bossCard.Intro,
                loop?.OwnsSimulation == false ? loop.WarningTick : null);
            var topRunVisible = screen == RunScreen.Cards ? DisplayStyle.None : DisplayStyle.Flex;
            // On desktop, abilities and the ultimate hide on the Cards screen; touch keeps them
            // shown.
            _abilities.style.display = touch ? DisplayStyle.Flex : topRunVisible;
            _ultimate.style.display = touch ? DisplayStyle.Flex : topRunVisible;
            _vignette.style.display = topRunVisible;
            _version.style.display = _runner.Overlays.Menu.Page == MenuPage.Main && screen == RunScreen.None ? topRunVisible : DisplayStyle.Flex;
            _topRight.style.display = topClusterVisible ? DisplayStyle.Flex : DisplayStyle.None;
            var spectating = _runner != null && _runner.Spectating;
            var fallen = _runner != null && _runner.Fallen;
            var watchingActive = spectating || fallen;
            var section = touch && _mobile != null ? _mobile.SafeContent : _container;
            if (_spectate.parent != section) section.Add(_spectate);
            var shown = watchingActive && _runner != null ? _runner.Watching : 0;
            // True when stepping past the watched player lands on someone else, meaning there is
            // another player to cycle to.
            var another = shown != 0 && SimRunner.WatchAfter(world, shown) != shown;
            _spectate.Show(
                watchingActive && !prompts && !floorIntro,
                shown != 0 ? PlayerNames.For(shown) : null,
                run != null && run.Room >= 5, run?.Practice != null, fallen,
                touch, another);
            // Spectating hides the whole bottom cluster. A fallen player keeps the abilities and
            // ultimate visible regardless of screen.
            BottomCluster.style.display = spectating ? DisplayStyle.None : DisplayStyle.Flex;
            if (fallen)
            {
                _abilities.style.display = DisplayStyle.Flex;
                _ultimate.style.display = DisplayStyle.Flex;
            }
            UpdateRoomTip(world, prompts);
            _partyCode.Refresh(prompts);

            var me = world?.FindPlayer(_runner.PlayerId);
            // healthFrac is 0 when there is no player, the player is dead, or max health is not
            // positive, which avoids a division by zero.
            var healthFrac = me != null && me.Alive && (float)me.MaxHealth > 0
                ? (float)(me.Health / me.MaxHealth) : 0f;
            if (me == null) _vignette.style.opacity = 0f;
            if (me == null) _combo.Show(null, 0f, 0f, Time.unscaledTime);
            // With no local player and no spectating or fallen state, the frame ends here. A
            // watcher still gets the party and enemy count updated, then stops before the
            // per-player sections.
            if (me == null && !watchingActive) { CloseSkillTip(); return; }
            _party.Show(world, run, _runner.PlayerId, null);
            _party.visible = topClusterVisible;

            var events = loop.FrameEvents;
            Room.ShowEnemies(HudModel.RemainingEnemies(world));
            if (me == null) { CloseSkillTip(); return; }
            var member = run?.For(me.Id);
            // Only events whose subject is the local player count. A jolting hit restarts the hit
            // vignette, a hit that is neither a dash dodge nor a blind miss flashes slot 3, a
            // cooldown reset flashes slot 0, and a ward break shatters the ward display.
            for (var i = 0; i < events.Count; i++)
            {
                if (events[i].Subject != me.Id) continue;
                var hitEvent = events[i];
                if (FeedbackRules.PlayerHitJolts(ref hitEvent)) _lastPlayerHit = Time.time;
                if (events[i].Type == SimEventType.PlayerHit && !FeedbackRules.IsDashDodge(ref hitEvent)
                    && !FeedbackRules.IsBlindMiss(ref hitEvent))
                {
                    _flashUntil[3] = Time.unscaledTime + .5f;
                }
                else if (events[i].Type == SimEventType.CooldownReset) _flashUntil[0] = Time.unscaledTime + .5f;
                else if (events[i].Type == SimEventType.PlayerWardBroken) _vitals.ShatterWard();
            }
            // The vignette takes the larger of the low-health and recent-hit opacities, and drops
            // to zero under prompts or when the player is dead.
            _vignette.style.opacity = prompts || !me.Alive ? 0f : Mathf.Max(
                FeedbackRules.LowHealthVignetteOpacity(healthFrac),
                FeedbackRules.VignetteOpacity(Time.time - _lastPlayerHit));
            _partyStreak.Read(world.Run);
            _combo.Show(_partyStreak, WorldView.StreakNow(loop), loop.VisualTick * (float)Tuning.TickSeconds, Time.unscaledTime);
            var gameplayInputBlocked = !me.Alive || screen != RunScreen.None
                || _runner.Overlays.Any;
            // A screen or overlay ended the inspection without a hover Leave — close instead of
            // freezing a panel the player can no longer see.
            if (screen != RunScreen.None || _runner.Overlays.Any) CloseSkillTip();
            else UpdateSkillTip();

            if (!touch)
            {
                // The desktop slot, ultimate and flash display; on touch the mobile controls draw
                // their own.
                _abilities.Show(world, me, _icons, _runIcons != null ? _runIcons.Dash : null, gameplayInputBlocked,
                    loop != null && loop.OwnsSimulation ? null : loop.WarningTick);
                var ultimate = member != null ? member.Ultimate : AbilityId.None;
                // An ultimate's aura window first; the tempest window when there is none.
                var auraLeft = HudModel.UltimateAuraLeft(world, me.Id, loop != null && loop.OwnsSimulation ? null : loop.WarningTick);
                // A negative aura time means no ultimate aura window is running, so the tempest
                // window is shown instead.
                if (auraLeft < 0f) auraLeft = HudModel.TempestLeft(world.Tick, me.TempestEndTick, ref _tempestEnd, ref _tempestTotal,
                    loop != null && loop.OwnsSimulation ? null : loop.WarningTick);
                var choice = HudModel.UltimateWaits(world, me, member);
                _ultimate.Show(
                    HudModel.UltimateInput(me, member, gameplayInputBlocked, auraLeft),
                    _icons != null && ultimate != AbilityId.None ? _icons.For(ultimate, member.UltimateFacet) : null,
                    ultimate != AbilityId.None ? AbilityCatalog.Get(ultimate).Element : Element.None, choice);
                var portrait = member != null ? member.UltimateFacet : 0;
                _ultimate.Slot.SetUltimateFacet(portrait == 0 ? null : _icons?.For(ultimate, portrait),
                    portrait == 0 ? 0 : UltimateRules.FacetTier(run, member));
                // Guest cast presses flash the matching slots. The ultimate flash is skipped while
                // an ultimate choice waits, and a local ultimate press during that choice pulses
                // the not-here cue.
                var guestPresses = gameplayInputBlocked ? 0 : _runner.GuestCastPresses;
                if (guestPresses != 0)
                {
                    for (var slot = 0; slot < _abilities.Slots.Length; slot++)
                        if ((guestPresses & PlayerState.ButtonFor(slot)) != 0) _abilities.Slots[slot].FlashCastPress();
                    if ((guestPresses & Buttons.Ultimate) != 0 && !choice) _ultimate.Slot.FlashCastPress();
                }
                if (choice && !gameplayInputBlocked && (_runner.LocalPresses & Buttons.Ultimate) != 0) _ultimate.PulseNotHere();
                // A chosen event sets a latch instead of flashing at once, so a flash during a
                // blocking screen is not lost.
                if (ultimate != AbilityId.None && UltimateChosenBy(events, me.Id))
                    _chosenFlashPending = true;
                if (_chosenFlashPending && !gameplayInputBlocked && ultimate != AbilityId.None)
                {
                    // A blocked screen holds the flash until input is live again.
                    _chosenFlashPending = false;
                    _ultimate.FlashChosen();
                }
            }
            // A new loop or suppressed presentation drops any pending rollup and chosen flash.
            if (!ReferenceEquals(loop, _rollLoop) || loop.PresentationSuppressed)
            {
                _rollLoop = loop;
                _rollStart = -1f;
                _rollPending = _chosenFlashPending = false;
            }
            if (member != null) StartRollup(loop.FrameEvents, me.Id, member);
            // A pending rollup starts its sweep only once the Pay clear beat has been shown.
            if (_rollPending && _runner.ClearBeats.Shown(ClearBeat.Pay))
            {
                _rollPending = false;
                _rollStart = Time.unscaledTime;
            }
            // Rollup is active while pending or while 0 ≤ sweep < _rollSeconds. For example, a
            // start at 10.0 s with a length of 2 s is active at 11.2 s (sweep 1.2) and inactive
            // from 12.0 s.
            var sweep = _rollStart < 0f ? -1f : Time.unscaledTime - _rollStart;
            var rollupActive = _rollPending || sweep >= 0f && sweep < _rollSeconds;
            var revealElapsed = _rollPending ? 0f : sweep;
            var displayedLevel = member != null ? member.Level : 1;
            var displayedGold = member != null ? member.Gold : 0;
            var displayedXp = member != null ? HudModel.Xp(member) : 0f;
            // During the rollup, gold, level and XP are rewound to their values before the gain
            // and advanced by revealElapsed. While pending, that elapsed time is 0.
            if (rollupActive && member != null)
            {
                displayedGold = ClearRollup.ShownGold(member.Gold, _goldBefore, _goldGain, revealElapsed);
                ClearRollup.Before(member.Level, member.Xp, _xpGain, out var xpLevel, out var xp);
                ClearRollup.Xp(xpLevel, xp, _xpGain, revealElapsed, out displayedLevel, out displayedXp);
            }
            _vitals.ShowValues(
                (float)me.Health, (float)me.MaxHealth,
                displayedLevel, displayedXp, displayedGold, Time.deltaTime,
                HudModel.Ward(me));
            _vitals.Tag.Set(me.Id, member != null ? member.Class : PlayerClasses.Of(me.Id), world.Players.Count > 1);
            _vitals.ShowGain(_goldGain, _xpGain, _rollDoor, sweep, _xpSweep);
            // The relic row is rebuilt only when the member's equipment key changes.
            if (member != null && EquipmentKey(member, run) != _relicsShown) ShowRelics(member, run);
            // Each slot carries the flash class until its _flashUntil time passes.
            for (var i = 0; i < _equipSlots.Length; i++)
                if (_equipSlots[i] != null)
                    _equipSlots[i].EnableInClassList("equip-slot--flash", Time.unscaledTime < _flashUntil[i]);
            var serverOwed = member == null || run == null ? 0 : Kits.OwedPoints(member, run.Tree);
            // countedPoints is -1 without a member. During the rollup, ClearRollup adjusts the
            // server count to the displayed level.
            var countedPoints = member == null ? -1
                : rollupActive ? ClearRollup.Points(serverOwed, member.Level, displayedLevel) : serverOwed;
            // On the touch skills button the badge shows a bare count; elsewhere the full badge.
            var heldPick = _runner.Screens.Owed;
            var rosterPicks = member != null && heldPick != PickKind.None ? member.PendingCards : 0;
            var ultimatePicks = member != null ? Kits.UltimatePicksOwed(member) : 0;
            var badge = member != null
                ? HudModel.PickBadge(heldPick, rosterPicks, countedPoints, run?.Over ?? false, ultimatePicks) : string.Empty;
            // On the touch skills button, a non-empty badge is replaced by a bare
            // invariant-culture count.
            if (_points.parent == _mobile?.SkillsButton && !string.IsNullOrEmpty(badge))
                badge = HudModel.PickCount(heldPick, ultimatePicks, rosterPicks, countedPoints)
                    .ToString(CultureInfo.InvariantCulture);
            _points.Label.text = badge;
            // The badge hides when it is empty, when the top cluster is hidden, or when the run
            // shows no progress.
            _points.style.display = string.IsNullOrEmpty(badge) || !topClusterVisible || !progress
                ? DisplayStyle.None : DisplayStyle.Flex;
            // Practice runs without cooldowns show a notice, except on the level-up screen.
            var practicing = PracticeRules.NoCooldowns(world) && screen != RunScreen.Cards;
            _cooldownsOff.style.display = practicing ? DisplayStyle.Flex : DisplayStyle.None;
            _points.Track(countedPoints, _runner.Loop, Time.time);
        }

        /// <summary>
        /// Reads a clear from this frame's events. If one started, it stores the gains and sweep
        /// lengths and resets _rollStart, so the sweep waits for the pay beat again.
        /// </summary>
        private void StartRollup(IReadOnlyList<SimEvent> events, int me, RunPlayer member)
        {
            if (!ClearRollup.Start(events, me, member, out var start)) return;
            _rollStart = -1f;
            _rollPending = true;
            _rollDoor = start.Door;
            _goldBefore = start.GoldBefore;
            _goldGain = start.GoldGain;
            _xpGain = start.XpGain;
            _xpSweep = ClearRollup.XpSeconds(start.LevelBefore, start.XpBefore, start.XpGain);
            _rollSeconds = ClearRollup.Seconds(start.LevelBefore, start.XpBefore, start.XpGain);
        }

        private static bool UltimateChosenBy(IReadOnlyList<SimEvent> events, int playerId)
        {
            for (var i = 0; i < events.Count; i++)
                if (events[i].Type == SimEventType.UltimateChosen && events[i].Subject == playerId) return true;
            return false;
        }

        /// <summary>
        /// True for any RoomStarted event in the frame, whatever its subject.
        /// </summary>
        private static bool RoomStartedThisFrame(GameLoop loop)
        {
            if (loop == null) return false;
            var events = loop.FrameEvents;
            for (var i = 0; i < events.Count; i++)
                if (events[i].Type == SimEventType.RoomStarted) return true;
            return false;
        }

        /// <summary>Rect of the visible bottom cluster, for in-world name labels to dodge.</summary>
        public Rect SafeRect()
        {
            // On desktop, returns the container rect cut off at the highest top of the shown
            // vitals, abilities and ultimate. For example, with the container spanning y 0–1080,
            // vitals top at 900 and abilities top at 940, the rect ends at 900.
            var box = _container.worldBound;
            var y = box.yMax;
            // On touch the whole container is kept clear.
            if (_runner != null && _runner.Input != null && _runner.Input.TouchEnabled) return box;
            foreach (var e in new VisualElement[] { _vitals, _abilities, _ultimate })
            {
                var b = e.worldBound;
                if (e.resolvedStyle.display != DisplayStyle.None && !float.IsNaN(b.yMin) && b.height > 0f)
                    y = Mathf.Min(y, b.yMin);
            }
            return Rect.MinMaxRect(box.xMin, box.yMin, box.xMax, y);
        }


        /// <summary>Bottom edge of the shown room chip or boss bar; 0 when neither shows.</summary>
        internal float TopStatusBottom => Mathf.Max(StatusBottom(Room), StatusBottom(_boss));

        /// <summary>
        /// Returns 0 for a missing, hidden or zero-height element, so Mathf.Max picks whichever
        /// status element shows.
        /// </summary>
        private static float StatusBottom(VisualElement status)
        {
            if (status == null || !Shown(status)) return 0f;
            var bound = status.worldBound;
            return bound.height > 0f ? bound.yMax : 0f;
        }

        /// <summary>HUD blockers plus pinned revive cards; reports whether any revive card was added.</summary>
        internal List<Rect> ServiceMarkerBlockers(out bool hasRevive)
        {
            // Returns the shared _blockers list with pinned revive bounds appended. The next
            // Blockers call clears that list.
            var blockers = Blockers();
            var count = blockers.Count;
            if (_playerBars == null) TryGetComponent(out _playerBars);
            _playerBars?.AddPinnedReviveBounds(blockers);
            hasRevive = blockers.Count > count;
            return blockers;
        }

        /// <summary>
        /// Returns null when there are no pinned, service or cutout rects, so callers fall back to
        /// the HUD blockers alone. Otherwise the HUD rects come first, then the extras. For
        /// example, a 100×50 cutout at the origin becomes (-16, -16)–(116, 66).
        /// </summary>
        private List<Rect> PinnedCalloutBlockers(List<Rect> hudBlockers)
        {
            _pingBlockers.Clear();
            if (_playerBars == null) TryGetComponent(out _playerBars);
            _playerBars?.AddPinnedReviveBounds(_pingBlockers);
            if (_screens == null) TryGetComponent(out _screens);
            if (_screens?.PinnedServiceBounds is Rect service)
                _pingBlockers.Add(service);

            // On touch the panel cutouts are blocked too, padded by 16 px.
            if (_runner?.Input?.TouchEnabled ?? false)
            {
                foreach (var rect in MobileControls.PanelCutouts(_container.parent.layout.size))
                {
                    if (rect.width <= 0f || rect.height <= 0f) continue;
                    _pingBlockers.Add(Rect.MinMaxRect(rect.xMin - 16f, rect.yMin - 16f,
                        rect.xMax + 16f, rect.yMax + 16f));
                }
            }

            if (_pingBlockers.Count == 0) return null;
            _pingBlockers.InsertRange(0, hudBlockers);
            return _pingBlockers;
        }

        /// <summary>The visible top elements of the HUD (and the vitals on touch), derived from
        /// the elements themselves, so name labels dodge whatever the HUD actually showed last frame.</summary>
        public List<Rect> Blockers()
        {
            // Elements that are hidden, missing, unlaid (NaN width) or zero-size add no rect.
            _blockers.Clear();
            foreach (var e in new VisualElement[] { Room, _party, _topRight, _points, _partyCode,
                (_runner != null && _runner.Input != null && _runner.Input.TouchEnabled) ? _vitals : null })
            {
                if (e == null || !e.visible || e.resolvedStyle.display == DisplayStyle.None) continue;
                var b = e.worldBound;
                if (!float.IsNaN(b.width) && b.width > 0f && b.height > 0f)
                    _blockers.Add(b);
            }
            return _blockers;
        }


        /// <summary>
        /// With any of the three pieces missing, the room counts as on screen.
        /// </summary>
        private bool RoomOnScreen()
            => _runner == null || _runner.Layout == null || _roomView == null || _roomView.Layout == _runner.Layout;

        private static int EquipmentKey(RunPlayer member, RunState run)
            => PartyRowModel.EquipmentKey(member, run);

        private static bool InRoom(RunState run) => PartyRowModel.InRoom(run);

        /// <summary>
        /// Rebuilds all four equip slots from scratch. If the hovered target sits in the row, the
        /// tip closes first because Clear detaches those icons. Empty slots show slot art; filled
        /// ones show relic art and a tip. Three pips light up to the tier, so tier 2 lights the
        /// first two.
        /// </summary>
        private void ShowRelics(RunPlayer member, RunState run)
        {
            _relicsShown = EquipmentKey(member, run);
            if (_hovered != null && _relics.Contains(_hovered)) { _hovered = null; _hoveredShow = null; CloseSkillTip(); }
            _relics.Clear();
            for (var slot = 0; slot < 4; slot++)
            {
                var equip = (EquipSlot)slot;
                var id = member.Equipped[slot];
                // An empty slot is forced to tier 0, so its stored tier never lights pips or marks
                // it filled.
                var tier = id == RelicId.None ? 0 : member.Tiers[slot];
                var element = Child(_relics, "equip-slot");
                element.pickingMode = PickingMode.Ignore;
                _equipSlots[slot] = element;
                var icon = Child(element, "relic-icon");
                var art = _runIcons == null ? null
                    : tier > 0 ? _runIcons.For(id) : _runIcons.For(equip);
                if (art != null) icon.style.backgroundImage = new StyleBackground(art);
                icon.EnableInClassList("relic-icon--empty", tier == 0);
                icon.EnableInClassList("relic-icon--spent",
                    id == RelicId.LastBreath && member.LastBreathLeft <= 0 && InRoom(run));
                if (tier > 0)
                {
                    // Copied into a local so each icon's closure keeps its own slot.
                    var index = slot; // Capture: the tip reads this slot.
                    Hover(icon, () => ShowItemTip(index), below: true);
                }
                var pips = Child(element, "equip-pips");
                pips.pickingMode = PickingMode.Ignore;
                for (var pip = 1; pip <= 3; pip++)
                    Child(pips, "equip-pip").EnableInClassList("equip-pip--on", pip <= tier);
            }
        }

        private bool ShowItemTip(int slot)
        {
            var member = (_runner != null ? _runner.Loop?.World : null)?.Run?.For(_runner.PlayerId);
            return ShowItemTip(member, slot);
        }

        /// <summary>
        /// Returns false when there is no member, the tip is blocked, the slot is empty, or the
        /// tier is below 1. The title joins the relic name and the tier name.
        /// </summary>
        private bool ShowItemTip(RunPlayer member, int slot)
        {
            if (member == null || SkillTipBlocked()) return false;
            var id = member.Equipped[slot];
            var tier = member.Tiers[slot];
            if (id == RelicId.None || tier < 1) return false;
            _skillTip.ShowItem(RelicCatalog.Get(id).Name + " " + BuildText.TierName(tier),
                BuildText.SlotName((EquipSlot)slot), BuildText.Item(id, tier));
            return true;
        }

        /// <summary>Another run member's item tip, addressed by party row.</summary>
        private bool ShowPartyItemTip(int row, int slot)
        {
            // Looks up the row's player through the party list; -1 means the row has no player, so
            // the tip stays closed.
            var world = _runner != null ? _runner.Loop?.World : null;
            var playerId = _party != null ? _party.PlayerIdOf(row) : -1;
            return world != null && playerId >= 0 && ShowItemTip(world.Run?.For(playerId), slot);
        }

        /// <summary>
        /// The same ultimate tip as the local one, except the row argument is null and the sheet
        /// comes from that row's player.
        /// </summary>
        private bool ShowPartyUltimateTip(int row)
        {
            var world = _runner?.Loop?.World;
            var playerId = _party.PlayerIdOf(row);
            var member = world?.Run?.For(playerId);
            if (member == null || !UltimateRules.Held(member)) return false;
            var id = member.Ultimate;
            _skillTip.ShowUltimate(id, Builds.SheetFor(world, playerId), member.UltimateFacet, _icons?.Large(id, member.UltimateFacet),
                null, UltimateRules.FacetTier(world.Run, member));
            return true;
        }

        /// <summary>
        /// Any block state also clears both open flags, so the tip does not reopen by itself when
        /// the block lifts.
        /// </summary>
        private void UpdateRoomTip(SimWorld world, bool blocked)
        {
            var run = world?.Run;
            if (blocked || run == null || !HudModel.ShowsRunProgress(run) || !Room.visible) _touchRoom = _roomHovered = false;
            if (blocked || run == null || !HudModel.ShowsRunProgress(run) || !Room.visible
                || !(MobileInputMode.Enabled ? _touchRoom : AltHeld() && _roomHovered))
            {
                if (_roomTipKey != 0) { _roomTipKey = 0; Room.Tip.Hide(); }
                return;
            }
            // With a warden or boss up, push the tip down so it clears the 120 px band at the top.
            var pulse = world.Warden != null || world.Boss != null
                ? Mathf.Max(0f, 120f - Room.worldBound.yMax) : 0f;
            // For example, a chip ending at y 80 gets a 40 px margin; one ending at 130 gets none,
            // and the inline margin is cleared.
            Room.Tip.style.marginTop = pulse > 0f ? pulse : StyleKeyword.Null;
            // Setting the low bit makes the key odd, so it can never be 0, which means closed.
            var key = HashCode.Combine(run.Floor, run.Room, run.Current, run.Finale) | 1;
            // A touch-opened tip closes when the encounter changes under it.
            if (MobileInputMode.Enabled && _touchRoom && _roomTipKey != 0 && key != _roomTipKey)
            {
                _touchRoom = false;
                _roomTipKey = 0;
                Room.Tip.Hide();
                return;
            }
            if (key == _roomTipKey) return; // Same encounter; the tip's contents are discrete.
            var data = HudModel.RoomTip(run);
            // With no data the key is left unchanged, so the next frame tries again.
            if (data == null) return;
            _roomTipKey = key;
            Room.Tip.Show(data.Value);
        }

        /// <summary>
        /// Creates an element with the given class that ignores picking, appends it to the parent,
        /// and returns it.
        /// </summary>
        private static VisualElement Child(VisualElement parent, string className)
        {
            var element = new VisualElement { pickingMode = PickingMode.Ignore };
            element.AddToClassList(className);
            parent.Add(element);
            return element;
        }
    }
}
