/*
 * Draws world-pinned overlays over enemies (health bars with a lagging trail and optional ward
 * layer, status rings, and a damage meter on practice dummies), pinned bars for damaged barrel
 * spots, and floating damage numbers, all on one UI Toolkit layer. Update reads the sim loop's
 * frame events to feed the tracker and number merger and to release panels of dead enemies.
 * LateUpdate then refreshes the blind veil, walks the living enemies, positions a pooled Panel per
 * enemy id, and releases panels whose ids were not seen this frame. Panels are kept in _shown
 * while attached and in _free once detached. Each panel caches the style values it last wrote, so
 * unchanged values cost no style write.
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
    /// <summary>
    /// Order 200 makes Update and LateUpdate run after scripts left at the default order of 0.
    /// </summary>
    [DefaultExecutionOrder(200)]
    [RequireComponent(typeof(UIDocument))]
    public sealed class EnemyOverlay : MonoBehaviour
    {
        /// <summary>
        /// Per-enemy visual tree plus its write cache: Anchor wraps Root, and Root holds the
        /// optional meter at index 0, then the status row, then the bar.
        /// </summary>
        sealed class Panel
        {
            public VisualElement Anchor;
            public VisualElement Root;
            public VisualElement Bar;
            public VisualElement Trail;
            public VisualElement Fill;
            public VisualElement Ward;
            public VisualElement Row;
            public VisualElement Meter;
            public Label MeterText;
            public StatusFrame[] Frames;
            /// <summary>
            /// One display cache per status slot, set to -1 in Build so the first SetDisplay on
            /// each slot always writes.
            /// </summary>
            public int[] FrameDisplay;
            /// <summary>
            /// Set by Hide: the panel is invisible but still in _shown and still attached to the
            /// layer.
            /// </summary>
            public bool Dormant;
            /// <summary>
            /// Statuses active when this panel was last drawn, so frames of statuses that ended
            /// since can be switched off.
            /// </summary>
            public StatusVisual ShownStatuses;
            // -1 = not yet pushed. Style writes are only made when the value changes, since this runs for every tracked
            // enemy every frame.
            public int RootDisplay = -1;
            public int BarDisplay = -1;
            public int WardDisplay = -1;
            /// <summary>
            /// -1 unknown, then 0 or 1 for whether the elite class is on.
            /// </summary>
            public int Elite = -1;
            /// <summary>
            /// NaN is unequal to every float, so the first SetScale or opacity check on a fresh
            /// panel always writes.
            /// </summary>
            public float BarOpacity = float.NaN;
            public float FillScale = float.NaN;
            public float TrailScale = float.NaN;
            public float WardScale = float.NaN;
            // Last applied anchor position. NaN never compares equal, so the first frame always applies.
            public float AnchorX = float.NaN;
            public float AnchorY = float.NaN;
        }

        /// <summary>
        /// The cache is -1, 0 or 1; starting from -1, on=true writes Flex and stores 1, and a
        /// second call with true returns without touching the style.
        /// </summary>
        static void SetDisplay(VisualElement element, ref int shown, bool on)
        {
            int wanted = on ? 1 : 0;
            if (shown == wanted) return;

            shown = wanted;
            element.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Only the x axis is scaled; health layers use a top-left transform origin, so a value of
        /// 0.25 leaves the left quarter of the bar showing. The equality test is exact, and a NaN
        /// cache never matches.
        /// </summary>
        static void SetScale(VisualElement element, ref float shown, float value)
        {
            if (shown == value) return;

            shown = value;
            element.style.scale = new Scale(new Vector2(value, 1f));
        }

        [SerializeField] private SimRunner _runner;
        [SerializeField] private StatusIcons _icons;

        /// <summary>
        /// Barrel bars share the enemy layer and are inserted before the number layer, like enemy
        /// panels.
        /// </summary>
        readonly BarrelBars _barrelBars = new BarrelBars();

        VisualElement _layer;
        VisualElement _numberLayer;
        Camera _camera;

        readonly OverlayTracker _tracker = new OverlayTracker();
        /// <summary>
        /// Enemy id to its attached panel, visible or dormant; a detached panel goes to _free and
        /// is reused before a new one is built.
        /// </summary>
        readonly Dictionary<int, Panel> _shown = new Dictionary<int, Panel>();
        readonly Stack<Panel> _free = new Stack<Panel>();
        /// <summary>
        /// Scratch list for ids to release, because Release removes entries from _shown, and
        /// removing while enumerating its keys would throw.
        /// </summary>
        readonly List<int> _stale = new List<int>();
        /// <summary>
        /// Ids of living enemies seen in the current LateUpdate; anything in _shown but not here is
        /// released.
        /// </summary>
        readonly HashSet<int> _seen = new HashSet<int>();

        readonly DamageNumberMerger _numbers = new DamageNumberMerger();
        readonly List<DamageNumberMerger.Number> _expired = new List<DamageNumberMerger.Number>();
        /// <summary>
        /// A fixed seed gives the same sequence of horizontal drifts each time the component is
        /// created.
        /// </summary>
        readonly System.Random _drift = new System.Random(7);

        BlindVeilLayer _veil;
        bool _blind;
        Vec2 _blindAt;
        /// <summary>
        /// Cached delegate for ShowVeil; converting the instance method group anew every frame
        /// would allocate a delegate each time.
        /// </summary>
        Func<Vector3, Vector2> _projectToPanel;

        public OverlayTracker Tracker => _tracker;
        public VisualElement Layer => _layer;

        void OnEnable()
        {
            // Picking is ignored on every overlay element, so pointer input passes through to the
            // UI underneath.
            _layer = new VisualElement { name = "enemy-overlay", pickingMode = PickingMode.Ignore };
            _layer.AddToClassList("enemy-layer");
            UiLayers.Add(GetComponent<UIDocument>().rootVisualElement, _layer, UiLayer.EnemyOverlay);

            // Panels and barrel bars are inserted before this child, so numbers, as the later
            // sibling, draw over them.
            _numberLayer = new VisualElement { pickingMode = PickingMode.Ignore };
            _layer.Add(_numberLayer);

            _veil = new BlindVeilLayer(_layer, 0);
        }

        /// <summary>
        /// Removing the layer takes every attached panel and label with it, so the pools and the
        /// number merger are emptied instead of being kept for a layer that is gone.
        /// </summary>
        void OnDisable()
        {
            _layer?.RemoveFromHierarchy();
            _layer = null;
            _numberLayer = null;
            _veil = null;
            _blind = false;
            _shown.Clear();
            _barrelBars.Clear();
            _free.Clear();
            _numbers.Clear();
        }

        /// <summary>
        /// Events are consumed here and drawing happens in LateUpdate, so hits recorded this frame
        /// already affect bar fade and trail in the same frame.
        /// </summary>
        void Update()
        {
            GameLoop loop = _runner != null ? _runner.Loop : null;
            if (loop == null) return;

            SimWorld world = loop.World;
            IReadOnlyList<SimEvent> events = loop.FrameEvents;
            for (int e = 0; e < events.Count; e++)
            {
                SimEvent ev = events[e];
                switch (ev.Type)
                {
                    case SimEventType.EnemyHit:
                        // The hit time is stored for the bar's fade and trail delay, which
                        // LateUpdate measures from it.
                        _tracker.Hit(ev.Subject, Time.time);
                        AddNumber(world, in ev);
                        break;
                    case SimEventType.StatusApplied:
                        _tracker.Applied(ev.Subject, EnemyStatusLook.FromApplied(ev.Status), world.Tick);
                        break;
                    case SimEventType.EnemyStunned:
                        EnemyState stunned = world.FindEnemy(ev.Subject);
                        // Stuns need the live enemy for its stun end tick; a stun on an enemy no
                        // longer in the world is not recorded.
                        if (stunned != null) _tracker.Stunned(stunned.Id, world.Tick, stunned.StunEndTick, Tuning.Ticks(ev.Amount));
                        break;
                    case SimEventType.EnemyDied:
                        // Releasing on death frees the panel at once instead of waiting for the
                        // stale pass, and the tracker entry is dropped with it.
                        Release(ev.Subject);
                        _tracker.Forget(ev.Subject);
                        break;
                }
            }
        }

        void LateUpdate()
        {
            GameLoop loop = _runner != null ? _runner.Loop : null;
            // A layer with no panel is not attached to a live UI yet, so no projection to panel
            // space is possible.
            if (loop == null || _layer?.panel == null) return;
            // Camera.main is looked up until one is found and then cached.
            if (_camera == null) _camera = Camera.main;
            if (_camera == null) return;

            SimWorld world = loop.World;
            int tick = world.Tick;
            float now = Time.time;
            // Status rings are measured against the world tick when this loop owns the simulation,
            // and against loop.WarningTick otherwise.
            float windowNowTick = loop.OwnsSimulation ? tick : loop.WarningTick;

            IPanel panel = _layer.panel;

            // ShowVeil must run first because it sets _blind and _blindAt, which the barrel bars
            // and the enemy loop read below and AddNumber reads during the next Update.
            ShowVeil(loop, world, tick);
            _barrelBars.Show(world, _layer, _camera, _numberLayer, _blind, _blindAt);

            _seen.Clear();
            for (int i = 0; i < world.Enemies.Count; i++)
            {
                EnemyState enemy = world.Enemies[i];
                // Dead enemies are left out of _seen, so any panel they still have is released by
                // the stale pass.
                if (!enemy.Alive) continue;
                _seen.Add(enemy.Id);

                OverlayTracker.Entry entry = _tracker.Get(enemy.Id);
                // The kind is kept on the tracker entry so AddNumber can still pick a head height
                // after the enemy has left the world.
                entry.Kind = enemy.Kind;
                entry.KindKnown = true;

                StatusVisual active = EnemyStatusLook.Active(enemy, tick);
                _tracker.Track(entry, active, tick);

                // Alpha and trail are computed before the hide checks, so the trail keeps easing
                // toward the fill while the panel is hidden.
                float sinceHit = now - entry.LastHit;
                float alpha = HealthBarModel.Alpha(enemy.Kind, sinceHit, world.Boss);

                float fill = entry.HealthFill(enemy);
                entry.Trail = HealthBarModel.Trail(entry.Trail, fill, sinceHit, Time.deltaTime);

                // Enemies inside the blind veil go dormant rather than released, keeping their
                // panel and cached state.
                if (_blind && BlindVeil.Hides(_blindAt, enemy.Position))
                {
                    Hide(enemy.Id);
                    continue;
                }
                // A fully faded bar with no active status has nothing to draw.
                if (alpha <= 0f && active == StatusVisual.None)
                {
                    Hide(enemy.Id);
                    continue;
                }

                // The anchor sits 0.4 units above the kind's head height, at the interpolated
                // rather than the raw sim position.
                Vector3 world3 = SimSpace.ToWorld(loop.Interpolated(enemy.Id, enemy.Position),
                                                  EnemyLook.HeadHeight(enemy.Kind) + 0.4f);
                Vector3 viewport = _camera.WorldToViewportPoint(world3);
                // Off-screen enemies are only hidden, not marked dormant, and an enemy with no
                // panel yet does not get one here.
                if (!HealthBarModel.OnScreen(viewport))
                {
                    if (_shown.TryGetValue(enemy.Id, out Panel hiding)) SetDisplay(hiding.Root, ref hiding.RootDisplay, false);
                    continue;
                }

                Panel p = Take(enemy.Id);
                SetDisplay(p.Root, ref p.RootDisplay, true);
                Vector2 at = RuntimePanelUtils.CameraTransformWorldToPanel(panel, world3, _camera);
                // Translate is rewritten only when the projected point moves.
                if (at.x != p.AnchorX || at.y != p.AnchorY)
                {
                    p.AnchorX = at.x;
                    p.AnchorY = at.y;
                    p.Anchor.style.translate = new Translate(at.x, at.y);
                }

                // Bosses never show this bar, however high their alpha.
                bool barVisible = alpha > 0f && !enemy.IsBoss;
                SetDisplay(p.Bar, ref p.BarDisplay, barVisible);
                if (barVisible)
                {
                    if (p.BarOpacity != alpha)
                    {
                        p.BarOpacity = alpha;
                        p.Bar.style.opacity = alpha;
                    }
                    int elite = EnemyCatalog.IsElite(enemy.Kind) ? 1 : 0;
                    if (p.Elite != elite)
                    {
                        p.Elite = elite;
                        p.Bar.EnableInClassList("enemy-bar--elite", elite == 1);
                    }
                    SetScale(p.Fill, ref p.FillScale, fill);
                    SetScale(p.Trail, ref p.TrailScale, entry.Trail);

                    // The ward layer is built on first use and appended after the fill, so it
                    // draws over it; afterwards it is only hidden, never removed, when the ward
                    // drops to zero.
                    float ward = enemy.Ward > SimScalar.Zero ? HealthBarModel.Ward(enemy) : 0f;
                    if (ward > 0f && p.Ward == null) p.Ward = AddHealthLayer(p.Bar, "enemy-bar-ward");
                    if (p.Ward != null)
                    {
                        SetDisplay(p.Ward, ref p.WardDisplay, ward > 0f);
                        SetScale(p.Ward, ref p.WardScale, ward);
                    }
                }

                ShowMeter(p, world, enemy, tick);

                // The union with last frame's set makes a status that just ended get its frame
                // hidden. Example: Brand last frame and nothing now gives toShow = Brand, so only
                // Brand's frame is switched off and the loop ends.
                StatusVisual toShow = active | p.ShownStatuses;
                for (int s = 0; toShow != StatusVisual.None && s < EnemyStatusLook.Order.Length; s++)
                {
                    StatusVisual visual = EnemyStatusLook.Order[s];
                    if ((toShow & visual) == 0) continue;

                    // Clearing each handled bit lets the loop stop as soon as no wanted status is
                    // left.
                    toShow &= ~visual;
                    bool on = (active & visual) != 0;
                    // Frames are built lazily; a slot reached here is either active now, so it
                    // gets built, or was active last frame, so it already exists.
                    SetDisplay(Frame(p, s), ref p.FrameDisplay[s], on);
                    if (on)
                    {
                        int end = EnemyStatusLook.EndTick(enemy, visual);
                        // Brand always runs its full length, so its start is derived from its end;
                        // the other statuses use the tracked start tick.
                        int start = visual == StatusVisual.Brand
                            ? end - Tuning.Ticks(Tuning.SearingBrandSeconds)
                            : entry.StartTickAt(s);
                        // The ring fraction comes from the start, end and window tick; stacks come
                        // from the enemy's current state.
                        p.Frames[s].Set(HealthBarModel.RingFraction(start, end, windowNowTick), EnemyStatusLook.Stacks(enemy, visual));
                    }
                }

                p.ShownStatuses = active;
            }

            _stale.Clear();
            // Enemies that vanished without a death event, or died this frame, are caught here.
            foreach (int id in _shown.Keys) if (!_seen.Contains(id)) _stale.Add(id);
            for (int i = 0; i < _stale.Count; i++)
            {
                int id = _stale[i];
                Release(id);
                _tracker.Forget(id);
            }

            // Numbers are drawn last, after this frame's hits are merged and the camera is known.
            DrawNumbers(now);
        }

        // ---- Damage numbers -------------------------------------------------------------------

        void AddNumber(SimWorld world, in SimEvent hit)
        {
            // The owner decides both whether the player's visibility preference shows this number
            // and whether it is styled as a teammate's.
            int owner = FloatingTextRules.DamageOwner(in hit, _runner.Loop.EffectLookup);
            if (!FloatingTextRules.Shows(
                Preferences.Current.DamageNumberVisibility, owner, _runner.PlayerId))
                return;
            EnemyState target = world.FindEnemy(hit.Subject);
            // Zero or negative hits are dropped unless BossBarModel.PopsZero allows them for the
            // target's kind; if the target is already gone they are dropped too.
            if (hit.Amount <= SimScalar.Zero)
            {
                if (target == null || !BossBarModel.PopsZero(target.Kind, (float)hit.Amount)) return;
            }
            // Hits inside the veil are hidden using the blind state from the last LateUpdate.
            if (_blind && BlindVeil.Hides(_blindAt, hit.Position)) return;

            // Targets no longer in the world fall back to their tracked kind, then to a default head height.
            float head;
            OverlayTracker.Entry looked;
            if (target != null) head = EnemyLook.HeadHeight(target.Kind);
            else if (_tracker.TryGet(hit.Subject, out looked) && looked.KindKnown)
                head = EnemyLook.HeadHeight(looked.Kind);
            else head = 1.6f;

            // Numbers start 0.2 units above the head, and 1.6 is used as head height when the kind
            // is unknown.
            Vector3 anchor = SimSpace.ToWorld(hit.Position, head + 0.2f);
            // Drift is uniform in [-1, 1) and later shifts the label sideways as it ages.
            float drift = (float)(_drift.NextDouble() * 2.0 - 1.0);
            // Status damage with no element goes to the merger as a burn tick instead of a normal
            // number.
            bool dot = hit.Group == DamageGroup.Status && hit.Element == Conflux.Sim.Element.None;
            if (dot)
            {
                _numbers.AddBurnTick(hit.Subject, world.Tick, (float)hit.Amount, Time.time, anchor, drift);
                return;
            }

            // Owners of zero or below never count as teammates.
            bool teammate = owner > 0 && owner != _runner.PlayerId;
            _numbers.Add(hit.Subject, hit.Element, hit.Reaction, (float)hit.Amount, Time.time,
                         anchor, drift, teammate, hit.Group == DamageGroup.Status, hit.Crit);
        }

        /// <summary>
        /// Expired labels are hidden through their anchor wrapper rather than destroyed.
        /// </summary>
        void DrawNumbers(float now)
        {
            _expired.Clear();
            _numbers.Expire(now, _expired);
            foreach (DamageNumberMerger.Number gone in _expired)
                if (gone.View is Label goneLabel) goneLabel.parent.style.display = DisplayStyle.None;

            for (int i = 0; i < _numbers.Live.Count; i++)
            {
                DamageNumberMerger.Number number = _numbers.Live[i];
                Label label = number.View as Label;
                // A label is made once per merged number and stored in number.View; its parent is
                // the anchor that carries the translate.
                if (label == null)
                {
                    label = new Label { pickingMode = PickingMode.Ignore, usageHints = UsageHints.DynamicTransform | UsageHints.DynamicColor };
                    label.AddToClassList("damage-number");
                    label.AddToClassList("t-num");
                    label.style.position = Position.Absolute;
                    label.style.left = label.style.top = 0f;
                    _numberLayer.Add(Anchor(label));
                    number.View = label;
                }

                float age = DamageNumberMerger.Age(number, now);
                // Numbers rise 0.8 world units per second of age.
                Vector3 rise = number.Anchor + Vector3.up * (0.8f * age);
                if (!HealthBarModel.OnScreen(_camera.WorldToViewportPoint(rise)))
                {
                    label.parent.style.display = DisplayStyle.None;
                    continue;
                }

                // Horizontal shift is slot offset plus drift times 16 pixels per second, so drift
                // 0.5 at age 1 adds 8 pixels to the right.
                Vector2 at = RuntimePanelUtils.CameraTransformWorldToPanel(_layer.panel, rise, _camera);
                Vector2 offset = DamageNumberMerger.SlotOffsets[number.Slot];
                label.parent.style.display = DisplayStyle.Flex;
                label.parent.style.translate = new Translate(
                    at.x + offset.x + number.Drift * 16f * age, at.y + offset.y);
                label.style.opacity = DamageNumberMerger.Alpha(age);
                bool dotTier = number.Status;
                label.EnableInClassList("tier-hit", !dotTier && !number.Teammate);
                label.EnableInClassList("tier-teammate", !dotTier && number.Teammate);
                label.EnableInClassList("tier-dot", dotTier);

                float baselineScale = 1.3571428f;
                // Teammate numbers are scaled by the other-effects preference, status numbers by
                // 0.99166673, and non-status crits by 1.4.
                float tierScale = number.Teammate
                    ? DamageNumberMerger.TeammateScale(Preferences.Current.othersEffectsPercent) : 1f;
                if (dotTier) tierScale *= 0.99166673f;
                else if (number.Crit) tierScale *= 1.4f;
                // Pop eases from PopStart to 1 over 1/6 s for non-status crits and 1/5 s
                // otherwise; a non-crit at age 0.1 is halfway.
                float pop = Mathf.Lerp(DamageNumberMerger.PopStart(dotTier, number.Crit, baselineScale),
                                       1f, Mathf.Clamp01(age * (number.Crit && !dotTier ? 6f : 5f)));
                label.style.scale = new Scale(Vector2.one * (pop * tierScale));
                label.style.color = DamageNumberMerger.ColourOf(number);

                // Retype the string only when the shown value changes, not every frame.
                int displayed = DamageNumberMerger.Display(number.Amount);
                if (displayed != number.LastDisplayed)
                {
                    number.LastDisplayed = displayed;
                    label.text = DamageNumberMerger.EnemyText(number);
                }
            }
        }

        void ShowVeil(GameLoop loop, SimWorld world, int tick)
        {
            // Blind only while the local player exists, is alive and IsBlind reports true; if the
            // player is missing, _blindAt keeps its last value.
            PlayerState player = world.FindPlayer(_runner.PlayerId);
            _blind = player != null && player.Alive && player.IsBlind(tick);
            if (player != null) _blindAt = loop.Interpolated(player.Id, player.Position);
            _veil?.Step(_blind, _blindAt, Time.deltaTime, _projectToPanel ??= ProjectToPanel);
        }

        /// <summary>
        /// Projects a world point into the layer's panel space for the veil, using the cached
        /// camera.
        /// </summary>
        Vector2 ProjectToPanel(Vector3 point)
        {
            Vector2 projected = RuntimePanelUtils.CameraTransformWorldToPanel(_layer.panel, point, _camera);
            return new Vector2(projected.x, projected.y);
        }

        #region Bars

        /// <summary>
        /// Returns the enemy's attached panel, reviving it if dormant, or attaches a pooled or
        /// newly built one.
        /// </summary>
        Panel Take(int enemyId)
        {
            if (_shown.TryGetValue(enemyId, out Panel shown))
            {
                if (shown.Dormant)
                {
                    // Restack a dormant panel behind the number layer so it never covers live numbers.
                    shown.Anchor.PlaceBehind(_numberLayer);
                    shown.Dormant = false;
                }
                return shown;
            }

            // A new or pooled panel goes at the number layer's index, just before it, so numbers
            // stay on top.
            shown = _free.Count > 0 ? _free.Pop() : Build();
            _layer.Insert(_layer.IndexOf(_numberLayer), shown.Anchor);
            _shown[enemyId] = shown;
            return shown;
        }

        /// <summary>
        /// Used for the blind and fully faded cases.
        /// </summary>
        void Hide(int enemyId)
        {
            if (!_shown.TryGetValue(enemyId, out Panel panel)) return;

            // The panel stays in _shown; Take restacks it behind the number layer when it shows again.
            panel.Dormant = true;
            SetDisplay(panel.Root, ref panel.RootDisplay, false);
        }

        void Release(int enemyId)
        {
            if (!_shown.Remove(enemyId, out Panel panel)) return;

            // Fully tear it down so it cannot pick up a stale dormant state by the next time it is acquired.
            panel.Dormant = false;
            // Only the anchor is detached; the panel keeps its child elements and cached values
            // for reuse.
            panel.Anchor.RemoveFromHierarchy();
            _free.Push(panel);
        }

        /// <summary>
        /// Only dummies ever get meter text. A reused panel that already has a meter hides it for
        /// other kinds, because their text stays empty.
        /// </summary>
        static void ShowMeter(Panel panel, SimWorld world, EnemyState enemy, int tick)
        {
            // Non-dummies without a meter need no work.
            if (panel.Meter == null && enemy.Kind != EnemyKind.Dummy) return;

            string text = string.Empty;
            if (enemy.Kind == EnemyKind.Dummy)
            {
                DummyMeter meter = PracticeRules.Meter(world, enemy.Id);
                if (meter != null) text = HudModel.DummyMeterText(
                    (float)meter.Total(tick), (float)meter.Dps(tick));
            }

            bool visible = text.Length > 0;
            if (panel.Meter == null)
            {
                if (!visible) return;
                // The meter is built on first non-empty text and inserted at index 0, above the
                // status row and bar.
                panel.Meter = Kit.Framed(new VisualElement { pickingMode = PickingMode.Ignore }, ShapeKind.Chamfer);
                panel.Meter.AddToClassList("marker-name-plate");
                panel.Meter.AddToClassList("dummy-meter");
                panel.MeterText = Kit.Text("marker-name", "");
                panel.Meter.Add(panel.MeterText);
                panel.Root.Insert(0, panel.Meter);
            }

            DisplayStyle display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            // The display is compared before writing, as the panel's other style writes are.
            if (panel.Meter.style.display != display) panel.Meter.style.display = display;
            if (visible && panel.MeterText.text != text) panel.MeterText.text = text;
        }

        #endregion Bars

        #region Construction

        /// <summary>
        /// Root is absolutely placed at 0,0 inside a zero-size anchor, so the anchor's translate
        /// alone positions it. The status row is added before the bar.
        /// </summary>
        Panel Build()
        {
            Panel p = new Panel
            {
                Root = Element("enemy-panel"),
            };
            p.Root.style.position = Position.Absolute;
            p.Root.style.left = p.Root.style.top = 0f;
            p.Anchor = Anchor(p.Root, group: true);
            p.Row = Element("status-row");
            p.Root.Add(p.Row);
            p.Frames = new StatusFrame[EnemyStatusLook.Order.Length];
            p.FrameDisplay = new int[EnemyStatusLook.Order.Length];
            // -1 in each slot forces the first SetDisplay on that frame to write.
            for (int s = 0; s < p.FrameDisplay.Length; s++) p.FrameDisplay[s] = -1;

            BuildHealthBar(p);
            return p;
        }

        // Status frames are created lazily, one per slot.
        StatusFrame Frame(Panel panel, int s)
        {
            // A slot's frame, once built, is reused for the panel's lifetime.
            if (panel.Frames[s] != null) return panel.Frames[s];

            StatusVisual visual = EnemyStatusLook.Order[s];
            StatusFrame frame = new StatusFrame();
            frame.SetStatus(visual, _icons != null ? _icons.For(visual) : null);

            // At the slot's own place in the row, after every visual that precedes it that is already built, not appended.
            int at = 0;
            // Example: building slot 3 when slots 0 and 2 exist gives at = 2, after both.
            for (int p = 0; p < s; p++) if (panel.Frames[p] != null) at++;
            panel.Row.Insert(at, frame);
            panel.Frames[s] = frame;
            return frame;
        }

        // Trail under fill; after construction only their scales are driven.
        static void BuildHealthBar(Panel panel)
        {
            panel.Bar = Element("enemy-bar");

            // Trail is added first, so the fill draws over it.
            panel.Trail = AddHealthLayer(panel.Bar, "enemy-bar-trail");
            panel.Fill = AddHealthLayer(panel.Bar, "enemy-bar-fill");

            panel.Root.Add(panel.Bar);
        }

        /// <summary>
        /// Each layer spans the full bar width with a top-left origin, so SetScale shrinks it from
        /// the right; DynamicTransform suits its frequently changed scale.
        /// </summary>
        static VisualElement AddHealthLayer(VisualElement bar, string className)
        {
            VisualElement layer = Element(className);
            layer.usageHints = UsageHints.DynamicTransform;
            layer.style.width = Length.Percent(100f);
            layer.style.transformOrigin = new TransformOrigin(0f, 0f);
            bar.Add(layer);
            return layer;
        }

        // ---- Barrel spot bars --------------------------------------------------------------------

        // World-pinned bars for barrel spots that are damaged but not destroyed, built like the enemy HP bars.
        public sealed class BarrelBars
        {
            /// <summary>
            /// Health and Trail start at full, so the first damage is measured from 1.
            /// </summary>
            sealed class Entry
            {
                public Panel Panel;
                public Vec2 Position;
                public float LastHit;
                public float Health = 1f;
                public float Trail = 1f;
            }

            /// <summary>
            /// Indexed the same as world.BarrelSpots; a slot stays null until that spot first needs
            /// a bar.
            /// </summary>
            readonly List<Entry> _spots = new List<Entry>();
            /// <summary>
            /// The layer the current entries are attached to; a different layer passed to Show
            /// clears them.
            /// </summary>
            VisualElement _layer;

            /// <summary>
            /// Null slots are skipped by the conditional access.
            /// </summary>
            public void Clear()
            {
                for (int i = 0; i < _spots.Count; i++) _spots[i]?.Panel.Anchor.RemoveFromHierarchy();
                _spots.Clear();
                _layer = null;
            }

            /// <summary>
            /// before sets where bars are inserted in the layer. captureSize, when given, replaces
            /// panel projection with plain scaling from viewport space.
            /// </summary>
            public void Show(SimWorld world, VisualElement layer, Camera camera, VisualElement before = null, bool blind = false, Vec2 blindAt = default, Vector2? captureSize = null)
            {
                if (layer?.panel == null || camera == null) return;

                if (_layer != layer)
                {
                    Clear();
                    _layer = layer;
                }

                int live = world.BarrelSpots.Count;
                // With no spots at all, every bar is detached and the list emptied.
                if (live == 0)
                {
                    Clear();
                    return;
                }

                // Max health depends on the run's floor; the list is padded with nulls to one slot
                // per spot.
                SimScalar max = Demolition.MaxHealth(world.Run.Floor);
                while (_spots.Count < live) _spots.Add(null);

                for (int i = 0; i < live; i++)
                {
                    BarrelSpot spot = world.BarrelSpots[i];
                    Entry entry = _spots[i];

                    // Depleted or untouched spots show no bar.
                    if (spot.Health <= (SimScalar)0 || spot.Health >= max)
                    {
                        if (entry != null)
                        {
                            // Resetting to full makes the next damage count as a fresh hit.
                            entry.Health = entry.Trail = 1f;
                            SetDisplay(entry.Panel.Anchor, ref entry.Panel.RootDisplay, false);
                        }

                        continue;
                    }

                    if (entry == null)
                    {
                        Panel panel = new Panel { Root = Element("enemy-panel") };
                        panel.Root.style.left = panel.Root.style.top = 0f;
                        panel.Anchor = Anchor(panel.Root, group: true);
                        BuildHealthBar(panel);
                        panel.Bar.AddToClassList("enemy-bar--barrel");
                        // With no before element, bars are appended to the end of the layer.
                        if (before == null) layer.Add(panel.Anchor);
                        else layer.Insert(layer.IndexOf(before), panel.Anchor);
                        _spots[i] = entry = new Entry { Panel = panel, Position = spot.Position };
                    }

                    // Example: health 30 of a max of 120 gives a fill of 0.25.
                    float fill = (float)(spot.Health / max);
                    // A new position at the same index is treated as a different spot, so health
                    // and trail start over.
                    if (entry.Position != spot.Position)
                    {
                        entry.Position = spot.Position;
                        entry.Health = entry.Trail = 1f;
                    }

                    // Only a drop in health refreshes LastHit, which delays the trail's catch-up.
                    if (fill < entry.Health) entry.LastHit = Time.time;
                    entry.Health = fill;
                    entry.Trail = HealthBarModel.Trail(entry.Trail, fill, Time.time - entry.LastHit, Time.deltaTime);

                    Vector3 world3 = SimSpace.ToWorld(spot.Position, 1.66f);
                    Vector3 viewport = camera.WorldToViewportPoint(world3);
                    // Bars inside the blind veil are hidden like enemy panels.
                    bool visible = HealthBarModel.OnScreen(viewport) && (!blind || !BlindVeil.Hides(blindAt, spot.Position));
                    SetDisplay(entry.Panel.Anchor, ref entry.Panel.RootDisplay, visible);
                    if (!visible) continue;

                    Vector2 at;
                    if (captureSize.HasValue)
                    {
                        // Viewport y grows upward and panel y downward, so y is flipped: viewport
                        // (0.5, 0.25) at 800 by 600 gives (400, 450).
                        Vector2 size = captureSize.Value;
                        at = new Vector2(viewport.x * size.x, (1f - viewport.y) * size.y);
                    }
                    else at = RuntimePanelUtils.CameraTransformWorldToPanel(layer.panel, world3, camera);
                    entry.Panel.Anchor.style.translate = new Translate(at.x, at.y);
                    SetScale(entry.Panel.Fill, ref entry.Panel.FillScale, fill);
                    SetScale(entry.Panel.Trail, ref entry.Panel.TrailScale, entry.Trail);
                }

                // Entries beyond the current spot count are hidden, not removed, and reused if the
                // count grows again.
                for (int i = live; i < _spots.Count; i++)
                {
                    if (_spots[i] != null) SetDisplay(_spots[i].Panel.Anchor, ref _spots[i].Panel.RootDisplay, false);
                }
            }
        }

        // A zero-size, absolutely placed wrapper that carries the translate for its content.
        static VisualElement Anchor(VisualElement content, bool group = false)
        {
            // group = true gives the whole panel a group transform; single labels use a dynamic
            // transform hint.
            VisualElement anchor = new VisualElement
            {
                pickingMode = PickingMode.Ignore, usageHints = group ? UsageHints.GroupTransform : UsageHints.DynamicTransform,
            };
            anchor.style.position = Position.Absolute;
            anchor.style.left = anchor.style.top = 0f;
            anchor.style.width = anchor.style.height = 0f;
            anchor.Add(content);
            return anchor;
        }

        /// <summary>
        /// Creates a non-pickable element carrying one USS class.
        /// </summary>
        static VisualElement Element(string className)
        {
            VisualElement element = new VisualElement { pickingMode = PickingMode.Ignore };
            element.AddToClassList(className);
            return element;
        }

        #endregion Construction
    }
}
