/*
 * Runs the skill-tree overlay, which puts the tree graph, a plan bar with a points badge, an
 * ability dock and a stats/details inspector on one full-screen element. Show is called again and
 * again with fresh simulation state. It keeps hash keys for the title, the plan bar, the route
 * preview and both tooltips, and rebuilds each part only when its key changes; setting a key to
 * int.MinValue forces that rebuild on the next Show. Desktop input comes from graph hover and
 * click events and from a DragGesture on each draggable dock slot, while touch input goes through
 * trickle-down pointer handlers that track fingers. Every change to the player leaves through the
 * Act event as a PlayerAction array. Draft state is kept in the TreePlan and in the list of
 * touch-staged unlearns, and PlanningLearned subtracts that list from the learned nodes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Conflux.Game;
using Conflux.Sim;

namespace Conflux.UI;

/// <summary>
/// The skill-tree screen: the tree graph under a header, the plan controls and the ability dock along the
/// bottom, and an inspector with character stats and touch details. Nodes are planned first and the plan
/// is sent on confirm; in practice, learned nodes can also be unlearned.
/// </summary>
public sealed class TreeScreen : VisualElement
{
    /// <summary>
    /// Screen position where the first finger went down; the finger counts as moved once it travels
    /// 10 units from here (squared distance 100).
    /// </summary>
    Vector2 _fingerStart;
    /// <summary>
    /// Ability in the slot under the first finger. It is taken only from slots 1 to 3 and only
    /// outside browse mode, so a touch on the basic-attack slot or the ultimate never drags.
    /// </summary>
    AbilityId _fingerAbility;
    bool _fingerMoved;
    /// <summary>
    /// Set when a second finger lands; while set, lifting the first finger neither taps nor drops,
    /// until every finger is up and CancelTouchGestures clears it.
    /// </summary>
    bool _pinched;
    /// <summary>
    /// True while the graph owns the gesture (pan or pinch), so moves and lifts go to the graph's
    /// touch navigation and not to tap or drag handling.
    /// </summary>
    bool _navigating;
    readonly SkillTree _tree;
    (int, int, int)? _interactionRoom;
    readonly AbilityIcons _abilities;
    readonly RunIcons _runIcons;
    readonly Label _title;
    readonly Label _hint;
    readonly PointsBadge _badge;
    readonly KitButton _confirm;
    readonly KitButton _clear;
    readonly VisualElement _planCluster;
    readonly TreePlan _plan;
    /// <summary>
    /// Reads _run and _member when it is called, not when it is built, so it only gives a valid
    /// state after Show has set them.
    /// </summary>
    readonly Func<SkillNode, NodeState> _stateOf;
    readonly Label _message;
    readonly TreeTooltip _tooltip;
    readonly VisualElement _dock;
    readonly SlotElement _ult;
    readonly VisualElement _ghost;
    readonly VisualElement _details;
    readonly VisualElement _touchActions;
    readonly VisualElement _stats;
    readonly VisualElement _touchToolbar;
    readonly ScrollView _touchScroll;
    readonly KitButton _touchPlan;
    readonly KitButton _touchUnequip;
    /// <summary>
    /// Sheet instance, level and bought hearts the stats panel was last built from; RefreshStats
    /// compares them to skip rebuilding.
    /// </summary>
    StatSheet? _statsSheet;
    int _statsLevel;
    int _statsHearts;
    /// <summary>
    /// Class whose start node the graph shows, so ShowStartClass calls the graph only when the
    /// class changes.
    /// </summary>
    ClassId? _startShown;
    /// <summary>
    /// Points the current plan may spend, from TreeScreenModel.PlanPoints; SendCount and the
    /// missing-point warnings cap the plan by this number.
    /// </summary>
    int _owed;
    /// <summary>
    /// Number shown on the badge: the same as _owed in practice, otherwise the unspent points
    /// Kits.OwedPoints counts.
    /// </summary>
    int _badgeOwed;
    double _lastTapTime;
    bool _pulseOnShow;
    /// <summary>
    /// Whether a node tooltip should show; cleared whenever the hover or selection is dropped.
    /// </summary>
    bool _tipWanted;
    /// <summary>
    /// Recovery percent for the current momentum tier, fed to cooldown rows and to the tooltip
    /// keys.
    /// </summary>
    int _comboPercent;
    SimWorld? _world;
    RunState? _run;
    RunPlayer? _member;
    PlayerState? _player;
    /// <summary>
    /// Why the hovered node cannot be planned, or None; the tooltip turns it into a warning.
    /// </summary>
    PlanRefusal _previewRefusal;
    /// <summary>
    /// AbilityId.None means no drag is in progress, and Dragging tests exactly that.
    /// </summary>
    AbilityId _dragAbility;

    /// <summary>The ultimate's index in the dock, after the four ability slots.</summary>
    public const int UltimateDockIndex = 4;

    const float MessageSeconds = 3f;
    const string HintText = "Scroll zoom · drag pan · click a node to plan · Tab close";
    const string OwedHintText = "Scroll zoom · drag pan · click a node to plan · Tab close"
        + " · spend your point to open the doors";
    const string BrowseHintText = "Scroll zoom · drag pan · click a node to plan · Tab close";
    const string EquipGuideText = "Drag a slotted spell onto another slot to swap them, or off the dock to unequip it.";
    bool _browseOnly;

    public event Action? CloseRequested;
    public event Action<PlayerAction[]>? Act;

    /// <summary>
    /// Pointer id to latest position for each finger this screen has captured; the count tells a
    /// single-finger gesture from a pinch.
    /// </summary>
    readonly Dictionary<int, Vector2> _fingers = new();
    int _firstFinger = -1;
    int _fingerNode = -1;
    int _fingerSlot = -1;
    /// <summary>
    /// Slot 0 holds the class basic attack and gets no drag gesture; slots 1 to 3 can be dragged,
    /// swapped and unequipped.
    /// </summary>
    readonly SlotElement[] _slots = new SlotElement[4];
    /// <summary>
    /// Starts at int.MinValue rather than -1 because -1 already means no inspected node, so the
    /// first RefreshStats always builds.
    /// </summary>
    int _statsNode = int.MinValue;
    /// <summary>
    /// Learned node ids a touch player has staged to unlearn in practice. PlanTouchNode toggles
    /// them, Show drops stale ones, and Confirm sends them before the planned nodes.
    /// </summary>
    readonly List<int> _touchUnlearn = new();
    /// <summary>
    /// Reusable buffer PlanningLearned fills with learned nodes minus staged unlearns; each call
    /// overwrites it.
    /// </summary>
    readonly List<int> _planningLearned = new();
    /// <summary>
    /// Node of the last tap, kept for double-tap detection; -1 after a double tap, a move or a
    /// second finger, so the next tap starts fresh.
    /// </summary>
    int _lastTapNode = -1;
    int _selectedNode = -1;
    int _touchSlot = -1;
    int _hovered = -1;
    int _tipKey = int.MinValue;
    /// <summary>
    /// Dock index whose tooltip should show, or -1; it takes precedence over the node tooltip in
    /// Show.
    /// </summary>
    int _dockTip = -1;
    /// <summary>
    /// Slot under the mouse, tracked even during a drag, so that ending the drag can restore that
    /// slot's tooltip.
    /// </summary>
    int _dockHover = -1;
    int _dockTipKey = int.MinValue;
    /// <summary>
    /// Realtime-clock moment after which Show hides the warning message.
    /// </summary>
    float _messageUntil = float.NegativeInfinity;
    int _titleKey = int.MinValue;
    int _plannedKey = int.MinValue;
    int _previewKey = int.MinValue;
    /// <summary>
    /// Route that planning the hovered node would add; its Count is the point cost the tooltip
    /// reports, and it is empty when the plan is refused.
    /// </summary>
    IReadOnlyList<int> _preview = NoPath;
    /// <summary>
    /// Slot the current drag began from, and the slot it is over (-1 for none).
    /// </summary>
    int _dragFrom = -1;
    int _dragHot = -1;

    /// <summary>
    /// The tree is built once: graph, header, plan bar, dock, inspector and gesture hooks. A plan
    /// may be passed in so that one draft is shared; otherwise a fresh one is made.
    /// </summary>
    public TreeScreen(SkillTree tree, AbilityIcons abilities, RunIcons? runIcons, TreePlan? plan = null)
    {
        _tree = tree;
        _abilities = abilities;
        _runIcons = runIcons!;
        _plan = plan ?? new TreePlan();
        _stateOf = node => TreeScreenModel.StateOf(_run!, _member!, node, _plan);
        // The root lets clicks pass through its empty areas; only children that set their own
        // picking mode catch pointers.
        pickingMode = PickingMode.Ignore;
        AddToClassList("tree-screen");
        style.position = Position.Absolute;
        style.left = 0; style.top = 0; style.right = 0; style.bottom = 0;

        Graph = new TreeGraph(tree, abilities, runIcons);
        Add(Graph);
        // Touch selection goes through taps, so graph hover is ignored in touch mode; a hover on a
        // real node also plays a sound.
        Graph.Hovered += id =>
        {
            if (MobileInputMode.Enabled) return;
            if (id >= 0) UiSounds.Play(UiCue.Hover);
            Hover(id);
        };
        // One graph click event serves both input modes: touch taps select and may plan, desktop
        // clicks plan or unplan unlearned nodes.
        Graph.Clicked += id =>
        {
            if (MobileInputMode.Enabled) TapTouchNode(id, Time.unscaledTimeAsDouble);
            else ClickDesktopNode(id);
        };
        // Clicking empty graph space drops the whole draft: planned nodes, staged unlearns and the
        // preview.
        Graph.BackgroundClicked += ClearPlan;
        foreach (SkillNode node in tree.Nodes)
        {
            // Right-click unlearns a learned node in practice.
            int nodeId = node.Id;
            // Registered for the bubble phase on each node, so RightClick sees the press after the
            // node's own handlers and can stop it there.
            Graph.NodeElement(nodeId).RegisterCallback<PointerDownEvent>(
                e => RightClick(e, nodeId), TrickleDown.NoTrickleDown);
        }

        VisualElement header = Child(this, "tree-header");
        header.pickingMode = PickingMode.Ignore;
        _title = Text(header, "tree-title");
        _title.AddToClassList("t-display");
        Child(header, "tree-spacer").pickingMode = PickingMode.Ignore;
        _hint = Text(header, "tree-hint");
        _hint.text = HintText;

        _message = Text(this, "tree-message");
        _message.AddToClassList("k-warning");
        _message.style.display = DisplayStyle.None;

        var bottom = Child(this, "tree-bottom");
        bottom.pickingMode = PickingMode.Ignore;
        // Tells the graph how much of the screen the bottom bar covers; for example, a 1080-high
        // screen with the bar's top at 960 gives an inset of 120, and a bar with zero height gives
        // 0.
        bottom.RegisterCallback<GeometryChangedEvent>(e => Graph.SetBottomInset(
            e.newRect.height > 0f ? Mathf.Max(0f, contentRect.height - e.newRect.yMin) : 0f));

        _planCluster = Child(bottom, "tree-plan");
        _planCluster.pickingMode = PickingMode.Ignore;
        _badge = new PointsBadge();
        _badge.AddToClassList("tree-points");
        _planCluster.Add(_badge);
        // Starts with the text for zero points; RefreshInspector rewrites it from SendCount.
        _confirm = Kit.Button(TreeScreenModel.ConfirmText(0), () => Confirm(), main: true);
        _confirm.AddToClassList("tree-confirm");
        _clear = Kit.Button("Clear", () => ClearPlan());
        _planCluster.Add(_confirm);
        _planCluster.Add(_clear);

        _dock = Child(bottom, "tree-dock");
        _dock.pickingMode = PickingMode.Ignore;
        for (int i = 0; i < _slots.Length; i++) _dock.Add(NewSlot(i));
        _ult = NewDockSlot(KeyNames.Ultimate);
        _ult.AddToClassList("slot--ult");
        _ult.RegisterCallback<PointerEnterEvent>(_ => EnterSlot(UltimateDockIndex));
        _ult.RegisterCallback<PointerLeaveEvent>(_ => LeaveSlot(UltimateDockIndex));
        _ult.RegisterCallback<ClickEvent>(_ => { if (MobileInputMode.Enabled) SelectTouchSlot(UltimateDockIndex); });
        _dock.Add(_ult);

        VisualElement inspector = Child(this, "tree-inspector");
        inspector.pickingMode = PickingMode.Ignore;
        // Picks a placement class from live geometry: if the inspector's left edge comes within 16
        // of the Clear button's right edge it goes above the plan, and if it starts at least 16
        // right of the ultimate slot it sits beside the dock. A width of 0 means not laid out yet,
        // so that test is skipped.
        void PlaceInspector(GeometryChangedEvent _)
        {
            float left = inspector.worldBound.xMin;
            bool touchingClear = _clear.layout.width > 0f && left < _clear.worldBound.xMax + 16f;
            bool rightOfDock = _ult.layout.width > 0f && left >= _ult.worldBound.xMax + 16f;
            inspector.EnableInClassList("tree-inspector--beside-dock", rightOfDock && !touchingClear);
            inspector.EnableInClassList("tree-inspector--above-plan", touchingClear);
        }
        // Hooked to all three elements, because a geometry change in any one of them can change
        // the placement.
        inspector.RegisterCallback<GeometryChangedEvent>(PlaceInspector);
        _ult.RegisterCallback<GeometryChangedEvent>(PlaceInspector);
        _clear.RegisterCallback<GeometryChangedEvent>(PlaceInspector);
        var stats = Kit.Panel("tree-stats-panel");
        var statsScroll = new ScrollView(ScrollViewMode.Vertical)
        {
            horizontalScrollerVisibility = ScrollerVisibility.Hidden
        };
        statsScroll.AddToClassList("tree-stats-scroll");
        _stats = Child(statsScroll, "tree-stats");
        stats.Add(statsScroll);
        inspector.Add(stats);

        // Touch-only details panel; Show keeps it visible exactly when the tooltip inside it is
        // visible.
        _details = Kit.Panel("tree-touch-details");
        _details.style.display = DisplayStyle.None;
        _touchScroll = new ScrollView(ScrollViewMode.Vertical)
        {
            horizontalScrollerVisibility = ScrollerVisibility.Hidden
        };
        _touchScroll.AddToClassList("tree-touch-scroll");
        _details.Add(_touchScroll);
        _tooltip = new TreeTooltip();
        _tooltip.Hide();
        _tooltip.RegisterCallback<GeometryChangedEvent>(_ => PlaceDesktopTooltip());
        // The tooltip sits on the screen root for desktop input; Show moves it into the touch scroll view
        // when touch input is active.
        Add(_tooltip);
        // Holds the Unlearn/Keep and Unequip buttons; RefreshInspector hides the row when neither
        // applies.
        _touchActions = Child(_details, "tree-touch-actions");
        // The label starts as "Unlearn" and flips to "Keep skill" while the selected node is
        // staged.
        _touchPlan = Kit.Button("Unlearn", PlanTouchNode);
        _touchActions.Add(_touchPlan);
        _touchUnequip = Kit.Button("Unequip", ClearTouchSlot);
        _touchActions.Add(_touchUnequip);
        inspector.Add(_details);

        // Touch toolbar in the header, hidden until Show finds touch mode on.
        _touchToolbar = Child(header, "tree-touch-toolbar");
        _touchToolbar.pickingMode = PickingMode.Ignore;
        _touchToolbar.Add(Kit.Button("Centre", () =>
        {
            // Frames the learned nodes around the class start node.
            if (_member is not null) Graph.Frame(_member.Learned, _tree.StartFor(_member.Class));
        }));
        // Gestures are cancelled first, so no captured finger outlives the closed screen.
        _touchToolbar.Add(Kit.Button("Close", () => { CancelTouchGestures(); CloseRequested?.Invoke(); }));
        _touchToolbar.style.display = DisplayStyle.None;

        // Above the graph and the dock, so a drag shows over everything it crosses.
        _ghost = new VisualElement { pickingMode = PickingMode.Ignore };
        _ghost.AddToClassList("tree-drag-ghost");
        _ghost.style.display = DisplayStyle.None;
        Add(_ghost);
        // The ghost was added after the tooltip, so this puts the tooltip back on top.
        _tooltip.BringToFront();
        InstallTouchGestures();
    }

    public TreeGraph Graph { get; }
    public TreePlan Plan => _plan;
    public Label MessageText => _message;
    public TreeTooltip Tooltip => _tooltip;
    public VisualElement SlotElement(int slot) => _slots[slot];
    public VisualElement DockUltimate => _ult;
    /// <summary>The ult's key glyph — it carries its input's name, so the binding re-writes it here.</summary>
    public KeyCap DockUltimateKey => _ult.Key;
    public PointsBadge Badge => _badge;
    public KitButton ConfirmButton => _confirm;
    public KitButton ClearButton => _clear;
    /// <summary>
    /// Only picks the desktop hint text in Show.
    /// </summary>
    public bool PointOwed { get; set; }
    public bool BrowseOnly
    {
        get => _browseOnly;
        // Browse mode hides the confirm button, the badge and the dock, and drops staged unlearns
        // and live gestures. The title and plan keys are reset so that the next Show writes the
        // browse header and re-checks whether Clear is shown.
        set
        {
            _browseOnly = value;
            if (value) ClearTouchUnlearn();
            if (value) CancelTouchGestures();
            var hidden = value ? DisplayStyle.None : DisplayStyle.Flex;
            _confirm.style.display = hidden;
            _badge.style.display = hidden;
            _dock.style.display = hidden;
            _clear.style.display = DisplayStyle.Flex;
            _hint.text = value ? BrowseHintText : HintText;
            _titleKey = int.MinValue;
            _plannedKey = int.MinValue;
        }
    }
    public bool Dragging => _dragAbility != AbilityId.None;

    private void InstallTouchGestures()
    {
        // Trickle-down on the root runs before any child handler, so a finger is claimed before
        // graph or slot callbacks see it. The same handler on the graph is kept from adding a
        // finger twice by TouchDown's ContainsKey check.
        RegisterCallback<PointerDownEvent>(TouchDown, TrickleDown.TrickleDown);
        Graph.RegisterCallback<PointerDownEvent>(TouchDown, TrickleDown.TrickleDown);
        RegisterCallback<PointerMoveEvent>(TouchMove, TrickleDown.TrickleDown);
        RegisterCallback<PointerUpEvent>(TouchUp, TrickleDown.TrickleDown);
        // Losing or cancelling any tracked finger abandons the whole gesture, not just that
        // finger.
        RegisterCallback<PointerCancelEvent>(e => { if (_fingers.ContainsKey(e.pointerId)) CancelTouchGestures(); });
        RegisterCallback<PointerCaptureOutEvent>(e => { if (_fingers.ContainsKey(e.pointerId)) CancelTouchGestures(); });
        RegisterCallback<DetachFromPanelEvent>(_ => CancelTouchGestures());
    }

    /// <summary>One finger on the graph pans it, on an equipped slot it may drag the ability; a second
    /// finger turns the gesture into a pinch.</summary>
    private void TouchDown(PointerDownEvent e)
    {
        // Only the primary contact counts in touch mode; a repeated press for a finger already
        // tracked is ignored.
        if (!MobileInputMode.Enabled || e.button != 0 || _fingers.ContainsKey(e.pointerId)) return;
        var target = e.target as VisualElement;
        bool onGraph = target == Graph || (target is not null && Graph.Contains(target));
        int slot = -1;
        int node = -1;
        // Later matches overwrite earlier ones, and the ultimate is checked last.
        for (int i = 0; i < _slots.Length; i++)
            if (target == _slots[i] || (target is not null && _slots[i].Contains(target))) slot = i;
        if (target == _ult || (target is not null && _ult.Contains(target))) slot = UltimateDockIndex;
        // A first finger must start on the graph or the dock; later fingers may land anywhere to
        // turn the gesture into a pinch.
        if (_fingers.Count == 0 && !onGraph && slot < 0) return;
        Vector2 position = e.position;
        _fingers.Add(e.pointerId, position);
        if (_fingers.Count == 1)
        {
            _firstFinger = e.pointerId;
            _fingerStart = position;
            _fingerMoved = _pinched = _navigating = false;
            // Looks up the node under the finger in graph-local coordinates, so that a later lift
            // without movement can tap it.
            if (onGraph) node = Graph.NodeAt(Graph.WorldToLocal(position), 12f);
            _fingerNode = node;
            _fingerSlot = slot;
            // Only slots 1 to 3 with a player present give a draggable ability; slot 0, the
            // ultimate and browse mode give None.
            _fingerAbility = !_browseOnly && slot > 0 && slot < UltimateDockIndex && _player is not null
                ? _player.Slots[slot] : AbilityId.None;
            // A finger on the graph pans it unless it is about to drag an ability.
            _navigating = onGraph && _fingerAbility == AbilityId.None;
            if (_navigating) Graph.BeginTouchNavigation(e.pointerId, Graph.WorldToLocal(position), node);
        }
        else
        {
            _lastTapNode = -1;
            CancelDrag();
            _pinched = _navigating = true;
            Graph.CancelTouchNavigation();
            int count = 0;
            foreach (KeyValuePair<int, Vector2> finger in _fingers)
                if (count++ < 2) Graph.BeginTouchNavigation(finger.Key, Graph.WorldToLocal(finger.Value), -1);
        }
        // Capture keeps moves and lifts coming to this screen even when the finger leaves the
        // element it started on.
        this.CapturePointer(e.pointerId);
        e.StopImmediatePropagation();
    }

    private void TouchMove(PointerMoveEvent e)
    {
        if (!_fingers.ContainsKey(e.pointerId)) return;
        Vector2 position = e.position;
        // Moving 10 units (squared 100) from the start forgets the last tap, so a double tap needs
        // a nearly still finger.
        if ((position - _fingerStart).sqrMagnitude >= 100f) _lastTapNode = -1;
        _fingers[e.pointerId] = position;
        if (_navigating) Graph.MoveTouchNavigation(e.pointerId, Graph.WorldToLocal(position));
        else if (e.pointerId == _firstFinger)
        {
            // Sticky: once past the threshold the finger stays moved, even if it comes back.
            _fingerMoved |= (position - _fingerStart).sqrMagnitude >= 100f;
            if (_fingerMoved && _fingerAbility != AbilityId.None)
            {
                // The drag starts on the first move past the threshold, not on the press, so a
                // plain tap on a slot still selects it.
                if (!Dragging) BeginDrag(_fingerAbility, _fingerSlot, position);
                MoveDrag(position);
            }
        }
        e.StopImmediatePropagation();
    }

    private void TouchUp(PointerUpEvent e)
    {
        // Remove fails for fingers this screen never claimed, and those are left alone.
        if (!_fingers.Remove(e.pointerId)) return;
        if (_navigating) Graph.EndTouchNavigation(e.pointerId);
        else if (e.pointerId == _firstFinger && !_pinched)
        {
            // Only the first finger of an unpinched gesture finishes anything: it drops a drag,
            // or, if it never moved, taps its node or selects its slot.
            if (Dragging) Drop(e.position);
            else if (!_fingerMoved)
            {
                if (_fingerNode >= 0) TapTouchNode(_fingerNode, Time.unscaledTimeAsDouble);
                else if (_fingerSlot >= 0) SelectTouchSlot(_fingerSlot);
            }
        }
        if (this.HasPointerCapture(e.pointerId)) this.ReleasePointer(e.pointerId);
        // When the last finger lifts, all gesture state is reset for the next touch.
        if (_fingers.Count == 0) CancelTouchGestures();
        e.StopImmediatePropagation();
    }

    public void CancelTouchGestures()
    {
        // The ids are copied before clearing so their captures can still be released afterwards.
        var pointers = new List<int>(_fingers.Keys);
        _fingers.Clear();
        Graph.CancelTouchNavigation();
        CancelDrag();
        _firstFinger = -1;
        _pinched = _navigating = false;
        foreach (int pointer in pointers)
            if (this.HasPointerCapture(pointer)) this.ReleasePointer(pointer);
    }

    /// <summary>Re-center on the active class node when the screen opens.</summary>
    public void Opened(RunPlayer member, PlayerState player, bool firstTimeThisRun)
    {
        // Opening starts from a clean draft: no plan, no staged unlearns, no selection, drag or
        // message.
        ClearPlan();
        _lastTapNode = -1;
        CancelTouchGestures();
        _selectedNode = _touchSlot = -1;
        CancelDrag();
        _messageUntil = float.NegativeInfinity;
        _message.style.display = DisplayStyle.None;
        _tipWanted = false;
        _tipKey = int.MinValue;
        _dockTip = -1;
        _tooltip.Hide();
        int start = _tree.StartFor(member.Class);
        ShowStartClass(member.Class);
        Graph.Frame(member.Learned, start);
        // The badge forgets earlier tracking so its animation starts over for this opening.
        _badge.Reset();
        // Opening with unspent points pulses the badge on the next show.
        _pulseOnShow = Kits.OwedPoints(member, _tree) > 0;
    }

    private void ShowStartClass(ClassId cls)
    {
        // Skips repeated calls for the same class; a change resets the tooltip key because the
        // start node's tooltip depends on the class.
        if (_startShown == cls) return;
        _startShown = cls;
        Graph.ShowStartClass(cls);
        _tipKey = int.MinValue;
    }

    /// <summary>Hovering a node asks for its tooltip; hovering nothing (-1) drops it.</summary>
    public void Hover(int nodeId)
    {
        _hovered = nodeId;
        // Any real node id wants a tooltip; the key reset makes Show rebuild it even when the node
        // is unchanged.
        _tipWanted = nodeId >= 0;
        _tipKey = int.MinValue;
    }

    public void HoverSlot(int slot)
    {
        _dockTip = slot;
        _dockTipKey = int.MinValue;
    }

    public void CancelPointerInteractions()
    {
        CancelTouchGestures();
        Graph.CancelNavigation();
        if (panel is null) return;
        // Walks every pointer id and releases captures held by this screen or any descendant, such
        // as a dock slot's mouse drag. With no panel the element is detached and nothing can be
        // captured.
        for (int pointer = 0; pointer < PointerId.maxPointers; pointer++)
        {
            if (panel.GetCapturingElement(pointer) is VisualElement captured
                && (captured == this || Contains(captured)))
                captured.ReleasePointer(pointer);
        }
    }

    public void Show(SimWorld world, RunState run, RunPlayer member, PlayerState player)
    {
        // The room identity is the run seed, floor and room; the first Show only records it.
        var room = (run.RunSeed, run.Floor, run.Room);
        if (_interactionRoom is { } previousRoom && previousRoom != room) CancelPointerInteractions();
        _interactionRoom = room;
        bool touch = MobileInputMode.Enabled;
        // Switching between touch and desktop drops the preview, since the two modes select nodes
        // differently.
        if (touch != ClassListContains("tree-screen--touch")) ResetPreview();
        EnableInClassList("tree-screen--touch", touch);
        // In touch mode the tooltip moves into the details scroll view with automatic width; on
        // desktop it goes back to the root with absolute position and a width of 380, placed by
        // PlaceDesktopTooltip.
        if (touch && _tooltip.parent == this)
        {
            _touchScroll.Add(_tooltip);
            _tooltip.style.position = Position.Relative;
            _tooltip.style.width = StyleKeyword.Auto;
        }
        else if (!touch && _tooltip.parent != this)
        {
            Add(_tooltip);
            _tooltip.style.position = Position.Absolute;
            _tooltip.style.width = 380f;
        }
        EnableInClassList("tree-screen--desktop-inspector", !touch);
        _touchToolbar.style.display = touch ? DisplayStyle.Flex : DisplayStyle.None;
        _hint.text = touch
            ? "Pinch to zoom · tap a node to plan"
            : _browseOnly ? BrowseHintText : PointOwed ? OwedHintText : HintText;
        // With no world the combo percent is 0; otherwise it is looked up by the current momentum
        // tier.
        _comboPercent = world is null ? 0 : Tuning.MomentumRecoveryPercent[MomentumRules.Tier(world)];
        _world = world;
        _run = run;
        _member = member;
        _player = player;
        ShowStartClass(member.Class);
        _owed = TreeScreenModel.PlanPoints(run, member);
        _badgeOwed = run.Practice is not null ? _owed : Kits.OwedPoints(member, run.Tree);
        int limit = int.MaxValue;
        // Drops planned nodes that no longer hold against the learned nodes minus staged unlearns,
        // with no point limit applied.
        _plan.Prune(run.Tree, PlanningLearned(), limit);
        int titleKey = HashCode.Combine(member.Class, member.Level);
        if (titleKey != _titleKey)
        {
            _titleKey = titleKey;
            _title.text = _browseOnly ? TreeScreenModel.BrowseHeader(member) : TreeScreenModel.Header(member);
        }
        // Walks backwards so removing entries does not skip any. A staged unlearn is dropped once
        // practice is off or the node is no longer learned, and its node loses the unlearning
        // class.
        for (int i = _touchUnlearn.Count - 1; i >= 0; i--)
            if (run.Practice is null || !member.Learned.Contains(_touchUnlearn[i]))
            {
                Graph.NodeElement(_touchUnlearn[i])?.RemoveFromClassList("tree-node--unlearning");
                _touchUnlearn.RemoveAt(i);
            }
        int sendCount = SendCount();
        // The plan bar depends only on plan size, staged unlearns and both point counts; for
        // example, a plan of 3 with 2 owed gives SendCount 2 outside practice, so Confirm stays
        // enabled.
        int plannedKey = HashCode.Combine(_plan.Count, _touchUnlearn.Count, _owed, _badgeOwed);
        if (plannedKey != _plannedKey)
        {
            _plannedKey = plannedKey;
            _badge.Label.text = run.Practice is not null
                ? "Practice · unlimited points"
                : HudModel.PointsCount(_badgeOwed);
            _badge.style.display = _browseOnly ? DisplayStyle.None : DisplayStyle.Flex;
            // The empty look is used only outside practice and only when nothing is owed.
            _badge.EnableInClassList("tree-points--empty", _badgeOwed == 0 && run.Practice is null);
            _confirm.SetEnabled(sendCount > 0);
            _clear.SetEnabled(_plan.Count + _touchUnlearn.Count > 0);
            if (_browseOnly)
                _clear.style.display = _plan.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }
        float now = Time.time;
        // In practice the badge tracks the member's raw points, otherwise the owed count.
        _badge.Track(run.Practice is not null ? member.Points : _badgeOwed, run, now);
        // The pulse requested by Opened plays once, on the first Show after it.
        if (_pulseOnShow) { _pulseOnShow = false; _badge.PulseFrom(now); }

        // The preview depends on the hover, plan edits, learned count, points, class and staged
        // unlearns; any change among them recomputes it.
        int previewKey = HashCode.Combine(_hovered, _plan.Version, member.Learned.Count, member.Points, member.Class,
            _touchUnlearn.Count);
        if (previewKey != _previewKey)
        {
            _previewKey = previewKey;
            _preview = NoPath;
            _previewRefusal = PlanRefusal.None;
            // Only a node that is neither planned nor learned gets a route preview; the path is
            // kept only when the plan check accepts it.
            if (!_plan.Contains(_hovered) && !member.Learned.Contains(_hovered))
            {
                _previewRefusal = _plan.Check(run.Tree, PlanningLearned(), limit, member.Class, _hovered,
                    out IReadOnlyList<int> path);
                if (_previewRefusal == PlanRefusal.None) _preview = path;
            }
        }
        RefreshInspector();
        Graph.Refresh(_stateOf, NoPath, member.Learned, _plan);
        Graph.Pulse(Time.realtimeSinceStartup);

        // Equipping does not change the stat sheet, so the equipped slots join the tooltip keys.
        int equipKey = HashCode.Combine(player.Slots[0], player.Slots[1], player.Slots[2], player.Slots[3]);
        // Stats compare against the hovered node only when its node tooltip is the one in use, not
        // during a dock tooltip or a drag.
        RefreshStats(member, _dockTip < 0 && _tipWanted && !Dragging ? _tree.Get(_hovered) : null);
        // Tooltip precedence: a drag hides it, then a dock slot tooltip, then a node tooltip,
        // otherwise it is hidden.
        if (Dragging) _tooltip.Hide();
        else if (_dockTip >= 0)
        {
            int dockKey = HashCode.Combine(_dockTip, equipKey, member.Sheet, _comboPercent);
            // The key is stored only when the slot tooltip could be built, so a missing member or
            // player makes the next Show try again.
            if (dockKey != _dockTipKey && ShowSlotTooltip(_dockTip)) { _dockTipKey = dockKey; _tipKey = int.MinValue; }
        }
        else if (_tipWanted)
        {
            // The node tooltip key folds in the preview key plus the sheet, equipment, combo
            // percent, phase, life and channel, so any of them rebuilds the text.
            int tipKey = HashCode.Combine(_previewKey, member.Sheet, equipKey, _comboPercent, run.Phase, player.Alive,
                player.ChannelEffectId);
            if (tipKey != _tipKey && ShowTooltip(run, member, player)) _tipKey = tipKey;
        }
        else _tooltip.Hide();
        // In touch mode the details panel follows the tooltip's visibility; on desktop it stays
        // hidden.
        _details.style.display = touch ? _tooltip.style.display.value : DisplayStyle.None;
        if (!touch) PlaceDesktopTooltip();

        if (!_browseOnly) ShowDock(member, player);

        // The message is compared against realtime since startup, the same clock ShowMessage
        // stamps.
        if (Time.realtimeSinceStartup > _messageUntil)
            _message.style.display = DisplayStyle.None;
    }

    /// <summary>Fills the tooltip for the hovered node: its name, tier, text, guidance and any warning.</summary>
    bool ShowTooltip(RunState run, RunPlayer member, PlayerState player)
    {
        // An id that matches no node, including -1, hides the tooltip and still reports success so
        // the key is stored.
        SkillNode? node = run.Tree.Get(_hovered);
        if (node is null) { _tooltip.Hide(); return true; }

        NodeState state = TreeScreenModel.StateOf(run, member, node, _plan);
        // Guide line by state: planned nodes offer removal, learned nodes in practice mention
        // right-click unlearning except on the start node, and other nodes show the route cost,
        // for example "Plan · 3 points" for a three-node route.
        string guide = state switch
        {
            NodeState.Planned => MobileInputMode.Enabled ? "Planned · tap to remove" : "Planned · click to remove",
            NodeState.Learned =>
                "Learned" + (run.Practice is not null && node.Kind != NodeKind.Start
                    ? "\nRight-click to unlearn" : string.Empty),
            _ when _preview.Count > 0 => _preview.Count == 1 ? "Plan · 1 point" : "Plan · " + _preview.Count.ToString(C) + " points",
            _ => string.Empty,
        };
        // These two overrides run in order, so a staged unlearn wins over the touch hint.
        if (MobileInputMode.Enabled && CanTouchForget() && node.Id == _selectedNode) guide = "Learned · tap Unlearn to stage";
        if (_touchUnlearn.Contains(node.Id)) guide = "Unlearning staged · confirm to apply";
        // A refused preview gives a warning only for nodes that are neither learned nor planned.
        string? warning = state is not NodeState.Learned and not NodeState.Planned && _previewRefusal != PlanRefusal.None
            ? TreeScreenModel.PlanText(_previewRefusal, run.Tree, _plan, PlanningLearned(), node, int.MaxValue)
            : null;
        // Outside practice, warn when the plan plus this route needs more points than are owed.
        if (warning is null && run.Practice is null
            && state is not NodeState.Learned and not NodeState.Planned)
        {
            // Points short after adding this route: a plan of 2 plus a preview of 3 with 4 owed
            // gives 1 missing.
            int additional = _plan.Count + _preview.Count - _owed;
            if (_preview.Count > 0 && additional > 0)
                warning = TreeScreenModel.MissingPointsText(additional);
        }
        // A planned node warns when the whole plan exceeds the owed points, for example a plan of
        // 5 with 3 owed reports 2 missing.
        if (state == NodeState.Planned && run.Practice is null && _plan.Count > _owed)
            warning = TreeScreenModel.MissingPointsText(_plan.Count - _owed);
        string? lockNote = state == NodeState.Learned
            ? null : TreeScreenModel.LockWarning(run, member, node, _plan);
        Vector2 iconSize = Vector2.zero;
        string tier = TreeScreenModel.Label(node).ToUpperInvariant();
        // The start node lists the class basic attack on slot 0's key, then the ultimate, and,
        // when a facet is set, the facet at its current tier.
        if (node.Kind == NodeKind.Start)
        {
            ClassDef cls = ClassCatalog.Get(member.Class);
            tier = TreeScreenModel.Label(node, member.Class).ToUpperInvariant();
            _tooltip.Show(node.Name, tier, node.Text, null, guide, warning, iconSize, lockNote);
            _tooltip.AddSkill(BuildText.AbilityName(cls.Basic), MobileInputMode.Enabled ? "ATK" : KeyNames.Slot(0),
                SkillText.Ability(cls.Basic, member.Sheet, 0, cls.Element),
                _abilities?.Large(AbilityIcons.Art(cls.Basic, cls.Element), default));
            AbilityId ultimate = member.Ultimate;
            if (ultimate != AbilityId.None)
            {
                _tooltip.AddSkill(BuildText.AbilityName(ultimate), MobileInputMode.Enabled ? "ULT" : KeyNames.Ultimate,
                    SkillText.Ability(ultimate, member.Sheet, -1, Element.None), _abilities?.Large(ultimate, member.UltimateFacet));
                if (member.UltimateFacet != default)
                {
                    int facetTier = UltimateRules.FacetTier(run, member);
                    _tooltip.AddSkill(SkillText.UltimateFacetName(ultimate, member.UltimateFacet), BuildText.TierName(facetTier),
                        new SkillDescription(SkillText.UltimateFacetEffect(ultimate, member.UltimateFacet, member.Sheet, facetTier)),
                        null);
                }
            }
            return true;
        }
        SkillDescription description = SkillText.Node(node, member.Sheet, -1);
        _tooltip.Show(node.Name, tier, description.Text, node.Price, guide, warning, iconSize, lockNote);
        return true;
    }

    private bool ShowSlotTooltip(int slot)
    {
        // Returns false without a member or player, so Show keeps its key unset and tries again.
        if (_member is null || _player is null) return false;
        Vector2 iconSize = Vector2.zero;
        if (slot == UltimateDockIndex)
        {
            AbilityId ult = _member.Ultimate;
            // An ultimate that is not held shows an empty card with the hint HudModel gives.
            if (!UltimateRules.Held(_member))
            {
                string key = MobileInputMode.Enabled ? "ULT" : KeyNames.Ultimate;
                _tooltip.Show("Empty", key + " · ULTIMATE", null, null, HudModel.EmptyUltimateTip(_member), null, iconSize, null);
                return true;
            }
            SkillDescription ultimateDesc = SkillText.Ability(ult, _member.Sheet, -1, Element.None);
            _tooltip.Show(BuildText.AbilityName(ult), null, ultimateDesc.Text, null,
                SkillText.UltimateRow(), null, iconSize, null,
                null,
                SkillTags.For(ult, _member.Sheet),
                SkillText.UltimateFacetSegment(ult, _member.UltimateFacet,
                    _member.Sheet, UltimateRules.FacetTier(_run!, _member)),
                _abilities?.Large(ult, _member.UltimateFacet));
            return true;
        }
        AbilityId ability = _player.Slots[slot];
        // Touch labels read ATK for slot 0 and the slot number otherwise; desktop uses the bound
        // key names.
        string keyName = MobileInputMode.Enabled ? slot == 0 ? "ATK" : slot.ToString(C) : KeyNames.Slot(slot);
        if (ability == AbilityId.None)
        {
            _tooltip.Show("Empty", keyName + " · SLOT", null, null,
                "Drag a learned ability here", null, iconSize, null);
            return true;
        }
        Element classElement = ClassCatalog.Get(_member.Class).Element;
        SkillDescription desc = SkillText.Ability(ability, _member.Sheet, slot, classElement);
        // Slot 0 explains that the basic attack is fixed; other slots explain swapping and
        // unequipping, with different wording for touch.
        string text = slot == 0
            ? "The class's basic attack stays on " + keyName
            : "Drag onto a slot to swap · off the dock to unequip";
        if (MobileInputMode.Enabled)
            text = slot == 0 ? "Basic attack" : "Drag to another slot to swap · drag off the dock to unequip";
        _tooltip.Show(BuildText.AbilityName(ability), null, desc.Text, null, text, null, iconSize, null,
            SkillText.CooldownRow(ability, _member.Sheet, slot, _comboPercent, classElement),
            SkillTags.For(ability, _member.Sheet), null, null);
        _tooltip.ShowFacets(_member, ability, _member.Sheet, slot);
        return true;
    }

    private void PlaceDesktopTooltip()
    {
        if (MobileInputMode.Enabled || _tooltip.style.display.value == DisplayStyle.None || panel is null) return;
        // Anchors to the hovered dock slot or ultimate, else to the hovered node's element; with
        // no element there is nothing to place.
        VisualElement? target = _dockTip == UltimateDockIndex ? _ult : _dockTip >= 0 ? _slots[_dockTip] : Graph.NodeElement(_hovered);
        if (target is null) return;
        Rect board = this.WorldToLocal(target.worldBound);
        // Before the first layout the size reads NaN, so a width of 380 and a height of 0 stand in
        // until the geometry event calls back.
        float width = float.IsNaN(_tooltip.layout.width) ? 380f : _tooltip.layout.width;
        float height = float.IsNaN(_tooltip.layout.height) ? 0f : _tooltip.layout.height;
        // Dock tooltips sit above their slot, left-aligned with it; node tooltips sit 12 to the
        // right of the node and flip to its left when they would pass the graph's right edge.
        float x = _dockTip >= 0 ? board.xMin : board.xMax + 12f;
        if (_dockTip < 0 && x + width > Graph.layout.xMax) x = board.xMin - width - 12f;
        float y = _dockTip >= 0 ? board.yMin - height - 10f : board.center.y - 14f;
        // Clamped to an 8-unit margin; for example, a screen 1000 wide and a tooltip 380 wide
        // allow left values from 8 to 612. Max keeps the range valid when the tooltip is wider
        // than the screen.
        _tooltip.style.left = Mathf.Clamp(x, 8f, Mathf.Max(8f, layout.width - width - 8f));
        _tooltip.style.top = Mathf.Clamp(y, 8f, Mathf.Max(8f, layout.height - height - 8f));
    }

    private void RightClick(PointerDownEvent e, int id)
    {
        // Only a right press counts, and not during a drag or while the left button is also held.
        if (e.button != 1 || Dragging || (e.pressedButtons & 1) != 0) return;
        // Unlearning by right-click is immediate and only in practice, on a learned node outside
        // browse mode; it sends the action without staging.
        if (_browseOnly || _run?.Practice is null || _member is null || !_member.Learned.Contains(id)) return;
        UiSounds.Play(UiCue.Back);
        Act?.Invoke(new[] { PlayerAction.Unlearn(id) });
        e.StopPropagation();
    }

    /// <summary>Plan the route to a node, or unplan it if it is already planned.</summary>
    public void Toggle(int id)
    {
        // The hover is set first so the preview and tooltip follow the toggled node even when
        // there is no run yet.
        _hovered = id;
        if (_run is null || _member is null) return;
        if (_plan.Contains(id))
        {
            _plan.Unplan(_run.Tree, PlanningLearned(), id);
            UiSounds.Play(UiCue.Back);
            return;
        }
        var claimed = PlanningLearned();
        const int limit = int.MaxValue;
        // The route is checked first, so a route through a staged unlearn can be refused with its
        // own message before anything is planned.
        PlanRefusal reason = _plan.Check(_run.Tree, claimed, limit, _member.Class, id, out IReadOnlyList<int> path);
        foreach (int node in path)
            if (_touchUnlearn.Contains(node)) { ShowMessage("This path needs a skill queued for unlearning. Keep that skill first."); return; }
        if (reason == PlanRefusal.None)
            reason = _plan.Plan(_run.Tree, claimed, limit, _member.Class, id);
        // A refusal plays the error cue and says why.
        UiSounds.Play(reason == PlanRefusal.None ? UiCue.Confirm : UiCue.Refused);
        if (reason != PlanRefusal.None) ShowMessage(TreeScreenModel.PlanText(reason, _run.Tree, _plan, claimed, _run.Tree.Get(id), limit));
    }

    private void ClickDesktopNode(int id)
    {
        Hover(id);
        // Learned nodes are only hovered on desktop; unlearning them uses right-click.
        if (_member is not null && !_member.Learned.Contains(id)) Toggle(id);
    }

    public void SelectTouchNode(int id)
    {
        if (_tree.Get(id) is null) return;
        _selectedNode = id;
        _touchSlot = _dockTip = -1;
        _hovered = id;
        _tipWanted = true;
        _tipKey = int.MinValue;
        // Each new selection scrolls the details back to the top.
        _touchScroll.scrollOffset = Vector2.zero;
        RefreshInspector();
    }

    /// <summary>A tap selects a node and plans or unplans it when it is not learned; a quick second tap
    /// on a learned node stages (or cancels) its unlearning.</summary>
    public void TapTouchNode(int id, double now)
    {
        if (!MobileInputMode.Enabled || _tree.Get(id) is null) return;
        // Two taps on the same node within 0.35 seconds make a double tap; for example, taps at
        // 10.00 and 10.30 count. The now >= last test rejects a clock that went backwards.
        bool doubleTap = _lastTapNode == id && now >= _lastTapTime && now - _lastTapTime <= 0.35;
        SelectTouchNode(id);
        // A double tap consumes the remembered tap so a third tap starts a new pair.
        _lastTapNode = doubleTap ? -1 : id;
        _lastTapTime = now;
        if (_member is null) return;
        // An unlearned node toggles its plan on every single tap; only learned nodes wait for a
        // double tap.
        if (!_member.Learned.Contains(id))
        {
            Toggle(id);
            return;
        }
        if (doubleTap) PlanTouchNode();
    }

    public void SelectTouchSlot(int slot)
    {
        // Valid indices are 0 to 4, with the ultimate at 4; browse mode has no dock to inspect.
        if (slot < 0 || slot > UltimateDockIndex || _browseOnly) return;
        // A slot inspection replaces the node selection.
        _selectedNode = -1;
        _touchSlot = slot;
        _dockTip = slot;
        _dockTipKey = int.MinValue;
        _touchScroll.scrollOffset = Vector2.zero;
        RefreshInspector();
    }

    public void PlanTouchNode()
    {
        if (_selectedNode < 0 || _member is null) return;
        if (_member.Learned.Contains(_selectedNode))
        {
            if (!CanTouchForget()) return;
            // Toggles membership: if Remove finds nothing the node is added, so the same button
            // stages and cancels.
            if (!_touchUnlearn.Remove(_selectedNode)) _touchUnlearn.Add(_selectedNode);
            Graph.NodeElement(_selectedNode)?.EnableInClassList("tree-node--unlearning",
                _touchUnlearn.Contains(_selectedNode));
            // Both keys are reset so the tooltip guide and the plan bar pick up the change on the
            // next Show.
            _tipKey = _plannedKey = int.MinValue;
        }
        else Toggle(_selectedNode);
        RefreshInspector();
    }

    private AbilityId InspectedAbility()
    {
        if (_member is null || _player is null) return AbilityId.None;
        // Only slots 1 to 3 hold abilities that can be unequipped; slot 0 and the ultimate inspect
        // nothing.
        if (_touchSlot <= 0 || _touchSlot >= UltimateDockIndex) return AbilityId.None;
        return _player.Slots[_touchSlot];
    }

    /// <summary>
    /// Actions a confirm would send: planned nodes capped by owed points, plus every staged
    /// unlearn. For example, plan 4, owed 2 and 1 staged gives 3.
    /// </summary>
    private int SendCount() => Math.Min(_plan.Count, _owed) + _touchUnlearn.Count;

    public void ClearTouchSlot()
    {
        if (!MobileInputMode.Enabled || _touchSlot <= 0 || _touchSlot >= UltimateDockIndex) return;
        // Goes through DropOn with no target slot and not on the dock, which leads to its unequip
        // branch when SpellbookModel.CanDrop accepts that slot.
        DropOn(_player!.Slots[_touchSlot], _touchSlot, -1, false);
    }

    private bool CanTouchForget()
    {
        if (_browseOnly || _run?.Practice is null || _member is null || !_member.Learned.Contains(_selectedNode))
            return false;
        SkillNode? node = _tree.Get(_selectedNode);
        // The start node can never be unlearned; a learned id the tree does not know is still
        // allowed.
        return node is null || node.Kind != NodeKind.Start;
    }

    /// <summary>The character's stats, with the inspected node's modifiers shown beside them when it is not
    /// learned yet. Rebuilt only when the sheet, the node, the level or the bought hearts change.</summary>
    private void RefreshStats(RunPlayer member, SkillNode? node)
    {
        StatSheet sheet = member.Sheet;
        int nodeId = node?.Id ?? -1;
        // Compares the sheet by reference, so a new sheet instance rebuilds the panel even when
        // its values are equal.
        if (ReferenceEquals(_statsSheet, sheet) && _statsNode == nodeId && _statsLevel == member.Level
            && _statsHearts == member.HeartsBought) return;
        _statsSheet = sheet;
        _statsNode = nodeId;
        _statsLevel = member.Level;
        _statsHearts = member.HeartsBought;
        // The comparison column appears only for an unlearned node that has modifiers.
        bool compare = node is { Modifiers.Count: > 0 } && !member.Learned.Contains(node.Id);
        // The after sheet is the current modifiers plus the node's, built with no rules.
        StatSheet after = compare ? new StatSheet(sheet.Modifiers.Concat(node!.Modifiers), Array.Empty<RuleId>()) : sheet;
        _stats.Clear();
        _stats.Add(Kit.Text("tree-stats-title", "Character stats"));
        // Base health plus a share per bought heart plus a share per level past 1; at level 1 with
        // no hearts it is Tuning.PlayerHealth alone.
        SimScalar health = Tuning.PlayerHealth + (SimScalar)member.HeartsBought * Tuning.HeartHealth
            + (SimScalar)(member.Level - 1) * Tuning.LevelHealth;
        // Each stat and context pair gets one row, and the first label added for it wins.
        // Inspected modifiers are added first, so their wording is the one shown.
        var seen = new HashSet<(StatId Stat, StatContext Context)>();
        var rows = new List<(string Label, StatId Stat, StatContext Context, string Value, string? After)>();
        var elements = new[] { Element.Fire, Element.Frost, Element.Storm };
        // With no ultimate chosen, ultimate rows use the class's catalog ultimate.
        AbilityId ultimateAbility = member.Ultimate != AbilityId.None ? member.Ultimate : ClassCatalog.Get(member.Class).Ultimate;
        var ultimateContext = new StatContext(Kits.ElementOf(member, ultimateAbility), ultimateAbility, -1,
            ReactedState.None, StatusKind.None);
        void AddRaw(string label, StatId stat, StatContext context, bool inspected = false)
        {
            if (!seen.Add((stat, context))) return;
            string value = StatValue(sheet, stat, context, health);
            string? afterValue = compare ? StatValue(after, stat, context, health) : null;
            // A row reading exactly "100%" is neutral and is skipped unless it belongs to the
            // inspected node or the node would change it.
            if (!inspected && value == "100%" && (afterValue is null || afterValue == value)) return;
            rows.Add((label, stat, context, value, afterValue));
        }
        // Modifier rows name their own subject, with one row per element where the modifier's scope
        // spans the elements.
        void AddModifier(Modifier mod, bool inspected = false)
        {
            string subject = mod.Stat switch
            {
                StatId.MaxHealth => "Max health",
                StatId.MoveSpeed => "Base movement speed",
                StatId.CooldownRecovery => "Cooldown recovery",
                StatId.DashRecharge => "Dash recharge",
                StatId.DashCharges => "Dash charges",
                StatId.HitDamageVsStatus => "Hit damage",
                StatId.DamageTaken => "Damage taken",
                StatId.Duration or StatId.StatusSeconds => "Duration",
                StatId.StatusEffect => "Status effect",
                StatId.Damage or StatId.ReactionDamage or StatId.StatusDamage or StatId.DirectDamage => "Damage",
                StatId.UltimateCooldownRecovery => "Ultimate charge rate",
                StatId.GoldGain => "Gold gain",
                StatId.OrbChance => "Orb chance",
                _ => mod.Stat.ToString(),
            };
            switch (mod.Scope)
            {
                // Damage, area and cooldown modifiers that apply everywhere get one row per
                // element, because their values are read per element context.
                case ScopeKind.All when mod.Stat is StatId.Damage or StatId.Area or StatId.CooldownRecovery:
                    foreach (Element element in elements)
                        AddRaw(element + " " + subject.ToLowerInvariant(), mod.Stat, ElementContext(mod.Stat, element), inspected);
                    break;
                case ScopeKind.All:
                    AddRaw(subject, mod.Stat, StatContext.None, inspected);
                    break;
                case ScopeKind.Element:
                    AddRaw(mod.Element + " " + subject.ToLowerInvariant(), mod.Stat, ElementContext(mod.Stat, mod.Element), inspected);
                    break;
                case ScopeKind.ElementPair:
                    AddRaw(mod.Element + " " + subject.ToLowerInvariant(), mod.Stat, ElementContext(mod.Stat, mod.Element), inspected);
                    AddRaw(mod.OtherElement + " " + subject.ToLowerInvariant(), mod.Stat, ElementContext(mod.Stat, mod.OtherElement), inspected);
                    break;
                case ScopeKind.Reaction:
                    AddRaw(mod.Reaction + " " + subject.ToLowerInvariant(), mod.Stat, StatContext.ForReaction(mod.Reaction), inspected);
                    // Modifiers on these three reactions also get a Conflux row.
                    if (mod.Reaction is ReactedState.Plasma or ReactedState.Steam or ReactedState.Blizzard)
                        AddRaw("Conflux " + subject.ToLowerInvariant(), mod.Stat, StatContext.ForReaction(ReactedState.Conflux), inspected);
                    break;
                case ScopeKind.Status:
                    string status = BuildText.StatusName(mod.Status);
                    AddRaw(mod.Stat == StatId.HitDamageVsStatus ? "Hit damage vs " + status : status + " " + subject.ToLowerInvariant(), mod.Stat, StatContext.ForStatus(mod.Status), inspected);
                    break;
                // Ability-scoped modifiers use slot 1 contexts per element; cooldown labels leave
                // out "ability", and cooldown gets no ultimate row.
                case ScopeKind.Abilities:
                    foreach (Element element in elements)
                        AddRaw((mod.Stat == StatId.CooldownRecovery ? element.ToString() : element + " ability") + " " + subject.ToLowerInvariant(), mod.Stat,
                            new StatContext(element, AbilityId.None, 1, ReactedState.None, StatusKind.None), inspected);
                    if (mod.Stat != StatId.CooldownRecovery) AddRaw("Ultimate " + subject.ToLowerInvariant(), mod.Stat, ultimateContext, inspected);
                    break;
                case ScopeKind.Ultimates:
                    AddRaw("Ultimate " + subject.ToLowerInvariant(), mod.Stat, ultimateContext, inspected);
                    break;
            }
        }
        // A relic row appears only when the member holds the relic at tier 1 or higher and the
        // sheet carries its rule.
        TierDef? TierRow(RelicId relic, RuleId rule)
        {
            int tier = member.TierOf(relic);
            return tier > 0 && sheet.Has(rule) ? RelicCatalog.Get(relic).Tier(tier) : null;
        }

        if (node is not null)
            foreach (Modifier mod in node.Modifiers) AddModifier(mod, inspected: true);
        // Fixed core rows always enter the set; AddRaw still drops those that read neutral.
        AddRaw("Max health", StatId.MaxHealth, StatContext.None);
        AddRaw("Base movement speed", StatId.MoveSpeed, StatContext.None);
        AddRaw("Dash recharge", StatId.DashRecharge, StatContext.None);
        AddRaw("Dash charges", StatId.DashCharges, StatContext.None);
        AddRaw("Damage taken", StatId.DamageTaken, StatContext.None);
        // The basic attack is read as the Bolt ability on slot 0, in the element Kits.ElementOf
        // gives for this member.
        var basic = new StatContext(Kits.ElementOf(member, AbilityId.Bolt), AbilityId.Bolt, 0,
            ReactedState.None, StatusKind.None);
        AddRaw("Basic attack damage", StatId.Damage, basic);
        AddRaw("Basic attack cooldown recovery", StatId.CooldownRecovery, basic);
        AddRaw("Ultimate damage", StatId.Damage, ultimateContext);
        AddRaw("Ultimate charge rate", StatId.UltimateCooldownRecovery, StatContext.None);
        AddRaw("Ultimate duration", StatId.Duration, ultimateContext);
        foreach (Element element in elements)
        {
            var context = new StatContext(element, AbilityId.None, -1, ReactedState.None, StatusKind.None);
            AddRaw(element + " damage", StatId.Damage, context);
            AddRaw(element + " area", StatId.Area, context);
            AddRaw(element + " cooldown recovery", StatId.CooldownRecovery, ElementContext(StatId.CooldownRecovery, element));
        }
        // The sheet's own modifiers come last, so they add only rows no earlier call already
        // added.
        foreach (Modifier mod in sheet.Modifiers) AddModifier(mod);

        // Rows are sorted by group tuple, then by label in ordinal order, so the panel order does
        // not depend on insertion order.
        foreach (var row in rows.OrderBy(r => StatRowOrder(r.Stat, r.Context)).ThenBy(r => r.Label, StringComparer.Ordinal))
            AddStatRow(row.Label, row.Value, row.After);
        // Relic rows follow the sorted block as plain percentages, with no comparison value.
        TierDef? dodge = TierRow(RelicId.PhantomVeil, RuleId.PhantomVeil);
        if (dodge is not null)
            AddStatRow("Dodge chance",
                ((float)dodge.A).ToString("0.#%", CultureInfo.InvariantCulture), null);
        TierDef? crit = TierRow(RelicId.OverchargeRod, RuleId.OverchargeCrit);
        if (crit is not null)
        {
            AddStatRow("Ability crit chance", ((float)crit.A).ToString("0.#%", CultureInfo.InvariantCulture), null);
            AddStatRow("Ability crit damage",
                ((float)Tuning.CritMultiplier).ToString("0.#%", CultureInfo.InvariantCulture), null);
        }
        TierDef? cooldownReset = TierRow(RelicId.SigilOfRecovery, RuleId.WandReset);
        if (cooldownReset is not null)
            AddStatRow("Active spell cooldown reset chance", ((float)cooldownReset.A).ToString("0.#%", CultureInfo.InvariantCulture), null);
    }

    /// <summary>
    /// Cooldown contexts use slot 1 and the rest slot -1, the same values the ability-scoped
    /// cooldown rows build, so both kinds of row look for the same stat and context pair.
    /// </summary>
    private static StatContext ElementContext(StatId stat, Element element) =>
        new(element, AbilityId.None, stat == StatId.CooldownRecovery ? 1 : -1, ReactedState.None, StatusKind.None);

    /// <summary>
    /// Sorts by a tuple compared left to right: 0 for core rows (health to damage taken, then basic
    /// damage 5 and basic cooldown 6), 1 for the ultimate, 2 for element rows ordered by element,
    /// then damage, area, cooldown, then slot, 3 for reactions, 4 for statuses and 5 for the rest.
    /// For example, a Frost area row sorts as (2, Frost, 1, -1).
    /// </summary>
    private static (int, int, int, int) StatRowOrder(StatId stat, StatContext context)
    {
        int core = stat switch
        {
            StatId.MaxHealth => 0,
            StatId.MoveSpeed => 1,
            StatId.DashRecharge => 2,
            StatId.DashCharges => 3,
            StatId.DamageTaken => 4,
            _ => -1,
        };
        // Core stats ignore the context entirely.
        if (core >= 0) return (0, 0, core, 0);
        if (context.Ability == AbilityId.Bolt) return (0, 0, stat == StatId.Damage ? 5 : 6, 0);
        if (stat == StatId.UltimateCooldownRecovery) return (1, 0, 1, 0);
        if (UltimateCatalog.IsUltimate(context.Ability)) return (1, 0, stat == StatId.Damage ? 0 : 2, 0);
        if (context.Element != Element.None)
        {
            int first = stat switch { StatId.Damage => 0, StatId.Area => 1, StatId.CooldownRecovery => 2, _ => 3 };
            return (2, (int)context.Element, first, context.Slot);
        }
        if (context.Reaction != ReactedState.None) return (3, (int)context.Reaction, (int)stat, 0);
        if (context.Status != StatusKind.None) return (4, (int)context.Status, (int)stat, 0);
        return (5, 0, (int)stat, 0);
    }

    /// <summary>
    /// Health, speed and dash recharge are applied to their base values; dash charges are 2 plus
    /// the modifier rounded half-to-even; every other stat is a multiplier on 1 shown as a percent,
    /// so 1.15 prints "115%".
    /// </summary>
    private static string StatValue(StatSheet sheet, StatId stat, StatContext context, SimScalar health) => stat switch
    {
        StatId.MaxHealth => ((float)sheet.Value(stat, health)).ToString("0.#", C),
        StatId.MoveSpeed => ((float)sheet.Value(stat, Tuning.PlayerSpeed)).ToString("0.##", C) + " m/s",
        StatId.DashRecharge => ((float)sheet.Time(stat, Tuning.DashRecharge)).ToString("0.##", C) + " s",
        StatId.DashCharges => (2 + (int)SimMath.Round(sheet.Value(stat, SimScalar.Zero), MidpointRounding.ToEven)).ToString(C),
        _ => ((float)sheet.Value(stat, SimScalar.One, ref context)).ToString("0.#%", C),
    };

    private void AddStatRow(string name, string current, string? after)
    {
        VisualElement row = Child(_stats, "tree-stat-row");
        // The row is marked changed only when the after value differs from the current one.
        bool changed = after is not null && after != current;
        row.EnableInClassList("tree-stat-row--changed", changed);
        row.Add(Kit.Text("tree-stat-name", name));
        // The after value follows in parentheses, joined by a no-break space so it does not wrap
        // away from the current value.
        string value = changed ? current + "\u00A0" + SkillText.Ember("(" + after + ")") : current;
        row.Add(Kit.Text("tree-stat-value", value));
    }

    private void RefreshInspector()
    {
        bool touch = MobileInputMode.Enabled;
        // The confirm label shows what a confirm would send right now.
        _confirm.Text = TreeScreenModel.ConfirmText(SendCount());
        bool forget = touch && CanTouchForget();
        _touchPlan.style.display = forget ? DisplayStyle.Flex : DisplayStyle.None;
        _touchPlan.Text = _touchUnlearn.Contains(_selectedNode) ? "Keep skill" : "Unlearn";
        AbilityId ability = InspectedAbility();
        // Whether unequipping is allowed at all depends on the general equip block for this run
        // and player.
        bool canUnequip = !_browseOnly && ability != AbilityId.None && SpellbookModel.EquipBlocked(_run, _player) is null;
        // The button is shown only in touch mode for a slot SpellbookModel lets be dropped from,
        // and only when it holds an ability.
        bool unequip = touch && !_browseOnly && SpellbookModel.CanDrop(_touchSlot) && ability != AbilityId.None;
        _touchUnequip.style.display = unequip ? DisplayStyle.Flex : DisplayStyle.None;
        // When the button is shown, it also needs the specific unequip, the slot set to None, to
        // be unblocked.
        _touchUnequip.SetEnabled(canUnequip
            && (!unequip || SpellbookModel.EquipBlocked(_world, _run, _player, _touchSlot, AbilityId.None) is null));
        _touchActions.style.display = forget || unequip ? DisplayStyle.Flex : DisplayStyle.None;
    }

    public void Confirm()
    {
        // Nothing happens in browse mode, without state, or with an empty draft.
        if (_browseOnly || _run is null || _member is null || _player is null
            || _plan.Count + _touchUnlearn.Count == 0) return;
        int send = TreeScreenModel.PlanPoints(_run, _member);
        // With no staged unlearns, a confirm needs at least one point to spend.
        if (_touchUnlearn.Count == 0 && send <= 0) return;
        if (_run.Over) { ShowMessage("The run is over"); return; }
        if (!_player.Alive) { ShowMessage("You are down"); return; }
        var actions = new List<PlayerAction>();
        // A working copy of the learned nodes: unlearns are removed from it so planned routes are
        // rebuilt against the reduced set.
        var claimed = new List<int>(_member.Learned);
        if (_run.Practice is not null)
        {
            var requested = new List<int>(_touchUnlearn);
            // Orders the unlearns so none cuts the remaining tree from the start node. Each pass
            // takes the first request that is already gone or whose removal keeps the rest
            // connected; for example, with start to A to B and both staged, A is skipped, B goes
            // first, then A.
            while (requested.Count > 0)
            {
                int index = -1;
                for (int i = 0; i < requested.Count; i++)
                    if (!claimed.Contains(requested[i])
                        || PracticeRules.StaysConnected(_run.Tree, claimed, requested[i], _run.Tree.StartFor(_member.Class)))
                    { index = i; break; }
                // If no staged node can be removed safely, the confirm stops with a message and
                // sends nothing.
                if (index < 0) { ShowMessage("Unlearn dependent skills too, or keep their connecting skill."); return; }
                int unlearned = requested[index];
                requested.RemoveAt(index);
                // Only nodes still learned produce an Unlearn action; duplicates and stale ids are
                // skipped.
                if (claimed.Remove(unlearned)) actions.Add(PlayerAction.Unlearn(unlearned));
            }
        }
        PlayerAction[] planned = _plan.ConfirmActions(_run.Tree, claimed);
        // Fewer actions than planned nodes means some planned route relied on a node being
        // unlearned, so the whole confirm stops.
        if (planned.Length != _plan.Count)
        {
            ShowMessage("Planned skills depend on a skill queued for unlearning. Adjust the draft first.");
            return;
        }
        // Unlearns go first, then at most the owed points' worth of planned nodes; for example,
        // plan 5 with send 3 sends the first 3.
        actions.AddRange(planned.Take(Math.Max(0, send)));
        if (actions.Count > 0) Act?.Invoke(actions.ToArray());
    }

    private void ClearTouchUnlearn()
    {
        // The unlearning highlight is taken off each staged node before the list is emptied.
        foreach (int node in _touchUnlearn) Graph.NodeElement(node)?.RemoveFromClassList("tree-node--unlearning");
        _touchUnlearn.Clear();
        _tipKey = _plannedKey = int.MinValue;
    }

    public void ClearPlan()
    {
        _plan.Clear(); ClearTouchUnlearn(); ResetPreview();
    }

    public void ResetPreview()
    {
        // Every selection, hover and dock index goes back to none, and every tooltip key is reset
        // so nothing stale shows.
        _hovered = _selectedNode = _touchSlot = _dockTip = _lastTapNode = -1;
        _preview = NoPath;
        _previewKey = _tipKey = _dockTipKey = int.MinValue;
        _tipWanted = false;
        _tooltip.Hide();
        _details.style.display = DisplayStyle.None;
        RefreshInspector();
    }

    /// <summary>The learned nodes minus the touch-staged unlearns, as the plan checks see them.</summary>
    private List<int> PlanningLearned()
    {
        // With nothing staged, the member's own learned list is returned, not a copy; otherwise
        // the shared buffer is returned, which the next call overwrites.
        if (_touchUnlearn.Count == 0) return _member!.Learned;
        _planningLearned.Clear();
        foreach (int id in _member!.Learned) if (!_touchUnlearn.Contains(id)) _planningLearned.Add(id);
        return _planningLearned;
    }

    // ----- the dock: one drag moves one ability from a slot to a slot or off the dock --

    /// <summary>Pick up an equipped ability. The ghost follows the pointer and the droppable slots are
    /// marked.</summary>
    public void BeginDrag(AbilityId ability, int fromSlot, Vector2 position)
    {
        // Starting a drag hides any dock tooltip so the ghost is not covered.
        if (ability == AbilityId.None || _browseOnly) return;
        _dragAbility = ability;
        _dragFrom = fromSlot;
        _dragHot = -1;
        _dockTip = -1;
        _tooltip.Hide();
        Sprite? icon = _abilities != null ? _abilities.Large(ability, default) : null;
        // Without an icon the ghost clears its background rather than keeping the previous drag's
        // image.
        _ghost.style.backgroundImage = icon != null ? new StyleBackground(icon)
                                                    : new StyleBackground(StyleKeyword.None);
        _ghost.style.display = DisplayStyle.Flex;
        // Slots 1 to 3 are marked as drop targets; slot 0 never is.
        for (int i = 1; i < _slots.Length; i++) _slots[i].AddToClassList("dock-slot--target");
        // The ghost is placed right away so it does not flash at its old position.
        MoveDrag(position);
    }

    /// <summary>Follow the pointer and report which slot the ability would land on.</summary>
    public void MoveDrag(Vector2 position)
    {
        if (!Dragging) return;
        Vector2 local = this.WorldToLocal(position);
        // The ghost's top-left corner follows the pointer in this screen's local space.
        _ghost.style.left = local.x;
        _ghost.style.top = local.y;
        _dragHot = SlotAt(position);
        for (int i = 1; i < _slots.Length; i++)
            _slots[i].EnableInClassList("dock-slot--hot", i == _dragHot);
    }

    /// <summary>Drop the picked-up ability: on a slot swaps it, on the dock restores it, off it unequips.
    /// Every legal destination is a plain body edit; a blocked one names why, like the tree's own refusals.</summary>
    public void Drop(Vector2 position)
    {
        if (!Dragging) return;
        AbilityId ability = _dragAbility;
        int fromSlot = _dragFrom;
        int target = SlotAt(position);
        // Landing on the dock bar or on the ultimate counts as on the dock, which keeps the
        // ability equipped.
        bool onDock = _dock.worldBound.Contains(position);
        // The slot under the drop keeps its tooltip once the drag ends.
        _dockHover = -1;
        for (int i = 0; i < _slots.Length; i++)
            if (_slots[i].worldBound.Contains(position)) _dockHover = i;
        if (_ult.worldBound.Contains(position))
        {
            _dockHover = UltimateDockIndex;
            onDock = true;
        }
        // CancelDrag runs after _dockHover is found, so the slot under the drop gets its tooltip
        // back, and before DropOn, so the drag visuals are gone even when DropOn sends nothing.
        CancelDrag();
        DropOn(ability, fromSlot, target, onDock);
    }

    /// <summary>End any drag in progress without dropping; returns whether one was in progress.</summary>
    public bool CancelDrag()
    {
        bool was = Dragging;
        if (was)
        {
            // A drag that ends shows the tooltip for the slot now under the pointer, if there is
            // one.
            _dockTip = _dockHover;
            _dockTipKey = int.MinValue;
            _tipKey = int.MinValue;
        }
        _dragAbility = AbilityId.None;
        _dragFrom = -1;
        _dragHot = -1;
        _ghost.style.display = DisplayStyle.None;
        for (int i = 1; i < _slots.Length; i++)
        {
            _slots[i].RemoveFromClassList("dock-slot--target");
            _slots[i].RemoveFromClassList("dock-slot--hot");
        }
        return was;
    }

    public void DropOn(AbilityId ability, int fromSlot, int targetSlot, bool onDock)
    {
        if (_browseOnly || _player is null || ability == AbilityId.None) return;
        PlayerAction? action = null;
        // A slot that accepts the drop gets an equip action from SpellbookModel. Otherwise,
        // dropping off the dock unequips the source slot, but only if it still holds the dragged
        // ability. Dropping on the dock outside a valid slot sends nothing.
        if (SpellbookModel.CanDrop(targetSlot))
            action = SpellbookModel.EquipAction(_player, ability, targetSlot);
        else if (SpellbookModel.CanDrop(fromSlot) && !onDock && _player.Slots[fromSlot] == ability)
            action = PlayerAction.Equip(fromSlot, AbilityId.None);
        if (action is null) return;
        // The equip is checked against the world, the run and the player, using the action's slot
        // and ability, and a blocked result is shown instead of sent.
        string? blocked = SpellbookModel.EquipBlocked(_world, _run, _player, action.Value.Value, action.Value.Ability);
        if (blocked is not null) { ShowMessage(blocked); return; }
        Act?.Invoke(new[] { action.Value });
    }

    private int SlotAt(Vector2 position)
    {
        // Only slots 1 to 3 are drop targets; slot 0 and the ultimate return -1.
        for (int i = 1; i < _slots.Length; i++)
            if (_slots[i].worldBound.Contains(position)) return i;
        return -1;
    }

    /// <summary>Shows why a tree action was refused.</summary>
    public void Refused(RefuseReason reason, float now) { ShowMessageCore(TreeScreenModel.RefuseText(reason), now); }

    /// <summary>
    /// Stamped with realtime since startup, the clock Show uses to hide the message.
    /// </summary>
    public void ShowMessage(string text) { ShowMessageCore(text, Time.realtimeSinceStartup); }

    private void ShowMessageCore(string text, float now)
    {
        _message.text = text;
        _message.style.display = DisplayStyle.Flex;
        // The message stays for MessageSeconds past the stamp.
        _messageUntil = now + MessageSeconds;
    }

    private VisualElement NewSlot(int index)
    {
        SlotElement element = NewDockSlot(KeyNames.Slot(index));
        element.RegisterCallback<PointerEnterEvent>(_ => EnterSlot(index));
        element.RegisterCallback<PointerLeaveEvent>(_ => LeaveSlot(index));
        element.RegisterCallback<ClickEvent>(_ => { if (MobileInputMode.Enabled) SelectTouchSlot(index); });
        // The drag arms only once the pointer travels past a small threshold.
        if (index > 0) element.AddManipulator(new DragGesture(this, () => _player is not null ? _player.Slots[index] : AbilityId.None, index, null));
        _slots[index] = element;
        return element;
    }

    /// <summary>
    /// Slots pick by position so they get pointer events even though their parents ignore them; the
    /// key glyph is always shown.
    /// </summary>
    private static SlotElement NewDockSlot(string key) => new(key)
    {
        pickingMode = PickingMode.Position,
        Key = { style = { display = DisplayStyle.Flex } }
    };

    private void EnterSlot(int index)
    {
        // Desktop only. During a drag only the hovered slot is recorded; the tooltip waits until
        // the drag ends.
        if (MobileInputMode.Enabled) return;
        _dockHover = index;
        if (Dragging) return;
        _dockTip = index;
        _dockTipKey = int.MinValue;
    }

    private void LeaveSlot(int index)
    {
        if (MobileInputMode.Enabled) return;
        if (_dockHover == index) _dockHover = -1;
        // Leaving a slot hides the tooltip only when that slot's tooltip is the one showing.
        if (_dockTip != index) return;
        _dockTip = -1;
        _tipKey = int.MinValue;
        _tooltip.Hide();
    }

    private void ShowDock(RunPlayer member, PlayerState player)
    {
        bool touch = MobileInputMode.Enabled;
        for (int i = 0; i < _slots.Length; i++)
        {
            SlotElement element = _slots[i];
            AbilityId ability = player.Slots[i];
            Element source = ability == AbilityId.None ? Element.None : Kits.ElementOf(member, ability);
            HudAbilities.ShowKit(element, member, ability, source, _abilities);
            // Touch labels read ATK for slot 0 and the slot number otherwise; desktop uses the
            // bound key names.
            element.Key.Key = touch ? i == 0 ? "ATK" : i.ToString(C) : KeyNames.Slot(i);
            // A static look: Ready or Empty with every timer and counter at zero, since the dock
            // here shows no cooldowns.
            var look = new SlotLook(ability == AbilityId.None ? SlotState.Empty : SlotState.Ready, 0f, 0f, 0f, false, 0, 0, 0f);
            element.Apply(in look);
        }
        AbilityId ult = member.Ultimate;
        bool present = ult != AbilityId.None;
        _ult.Key.Key = touch ? "ULT" : KeyNames.Ultimate;
        _ult.SetElement(present ? Kits.ElementOf(member, ult) : Element.None);
        _ult.SetIcon(present ? _abilities?.For(ult, member.UltimateFacet) : null);
        // The ultimate slot is Ready whenever the member has an ultimate set.
        var ultLook = new SlotLook(present ? SlotState.Ready : SlotState.Empty, 0f, 0f, 0f, false, 0, 0, 0f);
        _ult.Apply(in ultLook);
    }

    private static VisualElement Child(VisualElement parent, string className)
    {
        var child = new VisualElement();
        child.AddToClassList(className);
        parent.Add(child);
        return child;
    }

    private static Label Text(VisualElement parent, string className)
    {
        var label = new Label();
        label.AddToClassList(className);
        parent.Add(label);
        return label;
    }

    /// <summary>
    /// One shared empty route stands for "no preview".
    /// </summary>
    private static readonly int[] NoPath = Array.Empty<int>();
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    /// <summary>Drags an equipped ability out of a dock slot with the mouse once the pointer has moved
    /// past a small threshold; a right press during the drag cancels it.</summary>
    private sealed class DragGesture : PointerManipulator
    {
        /// <summary>
        /// Movement needed before a press turns into a drag, compared as a squared distance of 36.
        /// </summary>
        const float Threshold = 6f;
        readonly TreeScreen _screen;
        readonly Func<AbilityId> _payload;
        readonly int _fromSlot;
        readonly Action? _click;
        Vector2 _start;
        bool _dragging;
        int _pointer = -1;

        public DragGesture(TreeScreen screen, Func<AbilityId> payload, int fromSlot, Action? click)
        {
            _screen = screen;
            _payload = payload;
            _fromSlot = fromSlot;
            _click = click;
            // Only a left press can begin the gesture.
            activators.Add(new ManipulatorActivationFilter { button = MouseButton.LeftMouse });
        }

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<PointerDownEvent>(OnDown);
            target.RegisterCallback<PointerMoveEvent>(OnMove);
            target.RegisterCallback<PointerUpEvent>(OnUp);
            target.RegisterCallback<PointerCaptureOutEvent>(OnLost);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerDownEvent>(OnDown);
            target.UnregisterCallback<PointerMoveEvent>(OnMove);
            target.UnregisterCallback<PointerUpEvent>(OnUp);
            target.UnregisterCallback<PointerCaptureOutEvent>(OnLost);
        }

        private void OnDown(PointerDownEvent e)
        {
            if (MobileInputMode.Enabled) return;
            // A right press while a left press is active cancels any drag and is kept from
            // reaching other handlers.
            if (_pointer >= 0 && e.button == 1)
            {
                _screen.CancelDrag();
                e.StopPropagation();
                return;
            }
            // A press on an empty slot is not captured, so it behaves like an ordinary click.
            if (!CanStartManipulation(e) || _payload() == AbilityId.None) return;
            _pointer = e.pointerId;
            _start = e.position;
            _dragging = false;
            // Capture keeps moves and the release coming to this slot even after the pointer
            // leaves it.
            target.CapturePointer(_pointer);
            e.StopPropagation();
        }

        private void OnMove(PointerMoveEvent e)
        {
            if (e.pointerId != _pointer) return;
            e.StopPropagation();
            // Holding the right button during a drag cancels it.
            if (_dragging && (e.pressedButtons & 2) != 0)
            {
                _screen.CancelDrag();
                return;
            }
            if (!_dragging)
            {
                if (((Vector2)e.position - _start).sqrMagnitude < Threshold * Threshold) return;
                AbilityId ability = _payload();
                // A slot emptied since the press gives up the capture instead of dragging nothing.
                if (ability == AbilityId.None)
                {
                    Release();
                    return;
                }
                _dragging = true;
                _screen.BeginDrag(ability, _fromSlot, e.position);
                return;
            }
            _screen.MoveDrag(e.position);
        }

        private void OnUp(PointerUpEvent e)
        {
            if (e.pointerId != _pointer) return;
            e.StopPropagation();
            // Read before Release clears it, to decide between a drop and a click.
            bool dragged = _dragging;
            Release();
            if (dragged)
            {
                _screen.Drop(e.position);
                return;
            }
            // The click callback runs only for a left release that never became a drag.
            if (e.button == 0) _click?.Invoke();
        }

        private void OnLost(PointerCaptureOutEvent e)
        {
            if (_pointer < 0) return;
            _pointer = -1;
            // Losing capture mid-drag ends the screen's drag without dropping.
            if (_dragging) _screen.CancelDrag();
            _dragging = false;
        }

        private void Release()
        {
            // The pointer is cleared before releasing, so the capture-out event this causes finds
            // _pointer at -1 and OnLost returns without acting.
            int pointer = _pointer;
            _pointer = -1;
            _dragging = false;
            if (pointer >= 0 && target.HasPointerCapture(pointer)) target.ReleasePointer(pointer);
        }
    }
}
