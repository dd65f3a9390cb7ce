/*
 * Draws the world-anchored overlays for every player and effigy each frame: segmented health bars
 * with name and title, status chips, ultimate-cast names, revive markers, and the damage numbers
 * under the feet. LateUpdate reads the sim loop's world and frame events, projects world positions
 * into panel coordinates with the main camera, and creates one Bar per id the first time it is
 * seen, reusing it afterwards. Bars whose ids no longer appear are swept away. The player pass
 * fills _feet before the revive and damage-number passes read it, so that order has to stay. Hits
 * go through BlockedPairing, then into DamageNumberMerger, and DrawTaken places their labels so
 * they do not overlap.
 */
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>
    /// One segmented health bar floats above every player, with name, title and status
    /// chips. The ghost trails health after a hit, and blocked hits are paired with their
    /// damage before the numbers under the feet are drawn.
    /// </summary>
    [DefaultExecutionOrder(199)]
    [RequireComponent(typeof(UIDocument))]
    public sealed class PlayerBars : MonoBehaviour
    {
        /// <summary>
        /// Also part of the damage-number offset in DrawTaken, so changing it moves both the bars
        /// and the numbers.
        /// </summary>
        const float Drop = 10f;          // pixels the bar sits below its anchor
        /// <summary>
        /// Only the ultimate-name label uses this height.
        /// </summary>
        const float NameHeight = 3f;     // metres above the feet — clear of the 2.9m chips
        /// <summary>
        /// Sentinels stored in a number's LastDisplayed, so a switch between a message and a
        /// numeric amount always counts as a change and rewrites the text.
        /// </summary>
        const int BlockedShown = -2;
        const int DodgedShown = -3;

        /// <summary>Status chips, in metres above the feet.</summary>
        public const float ChipHeight = 2.9f;

        /// <summary>
        /// Supplies the sim loop and the local PlayerId. If it is missing, LateUpdate finds no loop
        /// and draws nothing.
        /// </summary>
        [SerializeField] SimRunner _runner;
        /// <summary>
        /// Optional. Without it, anchors fall back to interpolated sim positions and no revive
        /// markers are ever activated.
        /// </summary>
        [SerializeField] WorldView _world;
        /// <summary>
        /// Optional. When null, every chip and revive marker is built with a null icon.
        /// </summary>
        [SerializeField] StatusIcons _icons;

        /// <summary>
        /// Player bars keyed by player id. Take creates them and the stale sweep in LateUpdate
        /// removes them.
        /// </summary>
        private readonly Dictionary<int, Bar> _bars = new Dictionary<int, Bar>();
        /// <summary>
        /// Scratch list shared by the player sweep and the effigy sweep. Ids are collected first
        /// because removing from a dictionary while enumerating its keys throws.
        /// </summary>
        private readonly List<int> _stale = new List<int>();
        /// <summary>
        /// Player ids present in the current frame, compared against _bars keys to find stale bars.
        /// </summary>
        private readonly HashSet<int> _seen = new HashSet<int>();
        /// <summary>
        /// Ultimate-name labels, created on the first cast by a player and removed together with
        /// that player's bar.
        /// </summary>
        private readonly Dictionary<int, UltimateName> _names = new Dictionary<int, UltimateName>();
        /// <summary>
        /// Revive markers are created only once a marker becomes active. After that they keep
        /// getting updates with active false, so the marker itself decides how to leave.
        /// </summary>
        private readonly Dictionary<int, ReviveMarker> _revives = new Dictionary<int, ReviveMarker>();
        /// <summary>
        /// Rebuilt on every DrawRevives call from the HUD blockers plus the spectate panel.
        /// </summary>
        private readonly List<Rect> _reviveBlockers = new List<Rect>();
        private readonly DamageNumberMerger _taken = new DamageNumberMerger();
        /// <summary>
        /// Rects of damage numbers already placed this frame, so each later label resolves its
        /// position around the earlier ones.
        /// </summary>
        private readonly List<Rect> _takenBounds = new List<Rect>();
        /// <summary>
        /// Scratch list that receives the numbers expired this frame so their labels can be hidden.
        /// </summary>
        private readonly List<DamageNumberMerger.Number> _takenExpired = new List<DamageNumberMerger.Number>();
        /// <summary>
        /// Feet positions from the current player pass. Revives, new hits and damage numbers use
        /// them, falling back to sim positions for ids missing from it.
        /// </summary>
        private readonly Dictionary<int, Vector3> _feet = new Dictionary<int, Vector3>();
        /// <summary>
        /// A fixed seed gives the same drift sequence every time the component is created.
        /// </summary>
        private readonly System.Random _takenDrift = new System.Random(11);
        private readonly BlockedPairing _blocked = new BlockedPairing();

        /// Pixel offsets of the numbers under the feet, one per slot.
        static readonly Vector2[] UnderFeetSlots = {
            new Vector2(0, 0), new Vector2(-96, 0), new Vector2(96, 0), new Vector2(-48, 44), new Vector2(48, 44),
        };

        /// <summary>
        /// Holds bars, chips and the damage-number layer. Its panel being null is the gate that
        /// stops LateUpdate.
        /// </summary>
        private VisualElement _layer;
        private VisualElement _nameLayer;
        private Camera _camera;
        private VisualElement _reviveLayer;
        private HudView _hud;

        // ---- Effigy health bar -------------------------------------------------------------
        // Same health hierarchy as a player bar, one step lower: every height is below the
        // player bar (2.9m/2.75m).
        /// <summary>Above the feet — below player bars (2.9m).</summary>
        public const float EffigyBarHeight = 2.4f;
        const float EffigyChipHeight = 2.75f;

        /// <summary>
        /// Child of _layer, added last. Bars and chips are inserted just before it so the numbers
        /// render above them.
        /// </summary>
        private VisualElement _takenLayer;
        /// <summary>
        /// Effigy bars keyed by effigy id. Their chip rows are built lazily by ShowEffigyBuffs.
        /// </summary>
        private readonly Dictionary<int, Bar> _effigyBarState = new Dictionary<int, Bar>();
        private readonly HashSet<int> _effigySeen = new HashSet<int>();

        void OnEnable()
        {
            // With no root yet, every layer stays null and LateUpdate returns early until the
            // component is re-enabled.
            var root = GetComponent<UIDocument>().rootVisualElement;
            if (root == null) return;
            _layer = new VisualElement { name = "player-bars", pickingMode = PickingMode.Ignore };
            _layer.AddToClassList("player-bar-layer");
            UiLayers.Add(root, _layer, UiLayer.PlayerBars);
            _takenLayer = new VisualElement { pickingMode = PickingMode.Ignore }; _takenLayer.AddToClassList("player-bar-layer"); _layer.Add(_takenLayer);
            _nameLayer = new VisualElement { name = "ultimate-names", pickingMode = PickingMode.Ignore };
            _nameLayer.AddToClassList("player-bar-layer");
            UiLayers.Add(root, _nameLayer, UiLayer.UltimateNames);
            _reviveLayer = new VisualElement { name = "revive-markers", pickingMode = PickingMode.Ignore };
            _reviveLayer.AddToClassList("player-bar-layer");
            // Revive markers share the station-label layer rather than having their own.
            UiLayers.Add(root, _reviveLayer, UiLayer.StationLabels);
        }

        void OnDisable()
        {
            // Dropping the dictionaries releases every element, so after a re-enable Take and
            // DrawEffigyBars rebuild the bars inside the fresh layers.
            _layer?.RemoveFromHierarchy(); _layer = null; _takenLayer = null; _bars.Clear(); _effigyBarState.Clear(); _taken.Clear();
            _nameLayer?.RemoveFromHierarchy(); _nameLayer = null; _names.Clear();
            _reviveLayer?.RemoveFromHierarchy(); _reviveLayer = null; _revives.Clear();
        }

        void LateUpdate()
        {
            var loop = _runner != null ? _runner.Loop : null;
            // The panel is null until the layer is attached to a live panel, so nothing is
            // projected before then.
            if (loop == null || _layer?.panel == null) return;
            // The main camera may be replaced at runtime; look it up again when it is gone.
            if (_camera == null) _camera = Camera.main;
            // Projection below needs a camera, so a frame with none draws nothing.
            if (_camera == null) return;
            var w = loop.World;
            var events = loop.FrameEvents;
            // The first event pass runs before bars are updated, so saved flashes and ward
            // shatters show in the same frame. Only players that already have a bar react.
            for (int i = 0; i < events.Count; i++)
            {
                // Opens a 0.75-second window. Later in this frame, player-bar--saved is toggled
                // while Time.time is still before it.
                if (events[i].Type == SimEventType.LastBreath && _bars.TryGetValue(events[i].Subject, out var healed))
                    healed.SavedUntil = Time.time + 0.75f;
                else if (events[i].Type == SimEventType.PlayerWardBroken && _bars.TryGetValue(events[i].Subject, out var ward))
                    ward.Segments.ShatterWard(Time.time);
                else if (events[i].Type == SimEventType.UltimateCast) CastName(events[i].Subject, events[i].Ability);
            }
            // Both sets are rebuilt from scratch each frame, so an id missing this frame counts as
            // gone.
            _seen.Clear();
            _feet.Clear();
            for (int i = 0; i < w.Players.Count; i++)
            {
                var p = w.Players[i];
                _seen.Add(p.Id);
                var root = _world != null ? _world.PlayerTransform(p.Id) : null;
                // Prefers the rendered transform. Otherwise it uses the loop's interpolated sim
                // position at ground height.
                var anchor = root != null ? root.position : SimSpace.ToWorld(loop.Interpolated(p.Id, p.Position), 0f);
                _feet[p.Id] = anchor;
                var bar = Take(p.Id);
                // The local player's bar always reads "YOU" and gets the local class.
                ShowIdentity(bar, p.Id == _runner.PlayerId, PlayerNames.For(p.Id));
                ShowTitle(bar, PlayerLooks.TitleFor(p.Id));
                // The name is repositioned only while Step reports it is still showing.
                if (_names.TryGetValue(p.Id, out var shown) && shown.Step(Time.time))
                {
                    var namePlace = RuntimePanelUtils.CameraTransformWorldToPanel(_nameLayer.panel, anchor + Vector3.up * NameHeight, _camera);
                    shown.style.left = namePlace.x; shown.style.top = namePlace.y;
                }
                // Ring timing uses the world tick when this loop owns the simulation, and
                // WarningTick otherwise.
                ShowChips(bar, p, w, loop.OwnsSimulation ? w.Tick : loop.WarningTick, anchor);
                // Chips are updated before this check because they run their own on-screen test at
                // chest height. The continue also skips the ghost update, so the ghost does not
                // trail while the player is off screen.
                if (!HealthBarModel.OnScreen(_camera.WorldToViewportPoint(anchor))) { bar.Root.style.display = DisplayStyle.None; continue; }
                var place = RuntimePanelUtils.CameraTransformWorldToPanel(_layer.panel, anchor, _camera);
                bar.Root.style.display = DisplayStyle.Flex;
                bar.Root.style.left = place.x; bar.Root.style.top = place.y + Drop;
                float health = HudModel.Health(p);
                // The ghost is kept as a fraction of max health and is carried from frame to frame
                // on the bar.
                bar.Ghost = HudModel.Trail(bar.Ghost, health, Time.deltaTime);
                // The ghost is converted back to health units. For example, a ghost of 0.6 with
                // MaxHealth 200 is passed as 120.
                bar.Segments.SetHealth((float)p.Health, (float)p.MaxHealth, (float)p.Ward, bar.Ghost * (float)p.MaxHealth, Time.deltaTime);
                bar.Segments.Tick(Time.time);
                bar.Root.EnableInClassList("player-bar--down", !p.Alive);
                bar.Root.EnableInClassList("player-bar--saved", Time.time < bar.SavedUntil);
            }
            // Revives run after the player pass because they read _feet.
            DrawEffigyBars(w);
            DrawRevives(w);
            // DrawEffigyBars leaves its own ids in _stale, so it has to be cleared again here.
            _stale.Clear();
            foreach (var id in _bars.Keys) if (!_seen.Contains(id)) _stale.Add(id);
            foreach (var id in _stale)
            {
                _bars[id].Root.RemoveFromHierarchy();
                _bars[id].Chips.RemoveFromHierarchy();
                _bars.Remove(id);
                // A player's ultimate name and revive marker leave together with the bar.
                if (_names.Remove(id, out var shown)) shown.RemoveFromHierarchy();
                if (_revives.Remove(id, out var marker)) marker.Remove();
            }
            // This second pass runs after the sweep and after _feet is filled, so new numbers
            // anchor to current positions. Every event is handed to _blocked.Take in order, and
            // only PlayerHit uses the result as its blocked flag.
            for (int i = 0; i < events.Count; i++)
            {
                var hit = events[i];
                // A cancelled hit becomes a "Dodged" message with no amount required.
                if (hit.Type == SimEventType.HitCancelled) AddTaken(in hit, false, false, true);
                else if (hit.Type == SimEventType.PlayerHit) AddTaken(in hit, FeedbackRules.IsStatusDamage(ref hit), _blocked.Take(in hit));
                else _blocked.Take(in hit);
            }
            // Pairing state is dropped each frame, so nothing carries into the next frame's
            // events.
            _blocked.Clear();
            DrawTaken(Time.time);
        }

        private void DrawRevives(SimWorld world)
        {
            // The layer is null after OnDisable and has no panel before attach. In both cases no
            // marker is drawn.
            if (_reviveLayer?.panel == null) return;
            var presentation = _world != null ? _world.Revives : null;
            if (_hud == null) _hud = GetComponent<HudView>();
            // Without a HudView the protected band is an empty default Rect.
            var protectedBand = _hud != null ? _hud.SafeRect() : default(Rect);
            _reviveBlockers.Clear();
            if (_hud != null)
            {
                _reviveBlockers.AddRange(_hud.Blockers());
                var spectate = _hud.Spectate;
                // The spectate panel blocks markers only while displayed and visible.
                if (spectate != null && spectate.resolvedStyle.display != DisplayStyle.None && spectate.visible)
                {
                    var bounds = spectate.worldBound;
                    // worldBound is NaN or zero before layout, so such bounds are skipped.
                    if (!float.IsNaN(bounds.width) && bounds.width > 0 && bounds.height > 0) _reviveBlockers.Add(bounds);
                }
            }
            for (int i = 0; i < world.Players.Count; i++)
            {
                var player = world.Players[i];
                bool active = false, collapsing = false, restored = false;
                float progress = 0f;
                // Only downed players ask the presentation for a marker. A living player always
                // passes active false.
                if (!player.Alive && presentation != null) active = presentation.Marker(player.Id, out progress, out collapsing, out restored);
                if (!_revives.TryGetValue(player.Id, out var marker))
                {
                    // No marker is created for an inactive player. Markers that already exist are
                    // still updated below.
                    if (!active) continue;
                    marker = new ReviveMarker(_reviveLayer, _icons != null ? _icons.Revive : null);
                    _revives[player.Id] = marker;
                }
                Vector3 anchor = _feet.TryGetValue(player.Id, out var feet) ? feet : SimSpace.ToWorld(player.Position, 0f);
                // Markers sit 2.3 m above the feet, below the 2.9 m chips.
                var offset = RuntimePanelUtils.CameraTransformWorldToPanel(_reviveLayer.panel, anchor + Vector3.up * 2.3f, _camera);
                marker.Show(offset, protectedBand, _reviveBlockers, active, progress, collapsing, restored, Time.deltaTime);
            }
        }

        /// <summary>
        /// Adds the panel bounds of the pinned revive markers to the blockers.
        /// </summary>
        internal void AddPinnedReviveBounds(List<Rect> blockers)
        {
            // Returns without adding anything while disabled or detached.
            if (!isActiveAndEnabled || _reviveLayer?.panel == null) return;
            foreach (var marker in _revives.Values)
            {
                // Hidden markers and those pinned by 0.01 or less add no blocker.
                if (marker.Root.style.display == DisplayStyle.None || marker.Pin.Pin <= 0.01f) continue;
                // The laid-out size is scaled by the pin amount, and the rect is centred on the
                // pinned position.
                var size = marker.Root.layout.size * EdgePin.ScaleAt(marker.Pin.Pin);
                if (size.x > 0 && size.y > 0) blockers.Add(new Rect(marker.Pin.Placed - size * 0.5f, size));
            }
        }

        private void DrawEffigyBars(SimWorld world)
        {
            _effigySeen.Clear();
            foreach (var effigy in world.Effigies)
            {
                _effigySeen.Add(effigy.Id);
                if (!_effigyBarState.TryGetValue(effigy.Id, out var b))
                {
                    // Effigy bars get no name and no chips at build time.
                    b = Build(null); b.Root.AddToClassList("player-bar--effigy");
                    _layer.Insert(_layer.IndexOf(_takenLayer), b.Root);
                    _effigyBarState[effigy.Id] = b;
                }
                // Ground-level position; the chip and bar heights are added on top of it.
                var top = SimSpace.ToWorld(effigy.Position, 0f);
                // Buff chips sit above the bar.
                ShowEffigyBuffs(b, world, effigy, top + Vector3.up * EffigyChipHeight);
                var head = top + Vector3.up * EffigyBarHeight;
                // The continue skips the fill and opacity update, but the buff chips were already
                // handled with their own check.
                if (!HealthBarModel.OnScreen(_camera.WorldToViewportPoint(head))) { b.Root.style.display = DisplayStyle.None; continue; }
                var place = RuntimePanelUtils.CameraTransformWorldToPanel(_layer.panel, head, _camera);
                b.Root.style.display = DisplayStyle.Flex;
                b.Root.style.left = place.x; b.Root.style.top = place.y;
                // A max of zero or less gives an empty bar instead of a division by zero. For
                // example, health 30 of 120 gives 0.25.
                float fill = effigy.MaxHealth <= SimScalar.Zero
                    ? 0f : Mathf.Clamp01((float)(effigy.Health / effigy.MaxHealth));
                b.Ghost = HudModel.Trail(b.Ghost, fill, Time.deltaTime);
                // Effigies never show ward.
                b.Segments.SetHealth((float)effigy.Health, (float)effigy.MaxHealth, 0f, b.Ghost * (float)effigy.MaxHealth, Time.deltaTime);
                // Owner identity is an opacity cue, not a colour.
                b.Root.style.opacity = effigy.OwnerId == _runner.PlayerId ? 1f : Preferences.OthersEffectsAlpha;
            }

            _stale.Clear();
            foreach (var id in _effigyBarState.Keys) if (!_effigySeen.Contains(id)) _stale.Add(id);
            foreach (var id in _stale)
            {
                var b = _effigyBarState[id];
                b.Root.RemoveFromHierarchy();
                // The chip row may never have been built, hence the null check.
                b.Chips?.RemoveFromHierarchy();
                _effigyBarState.Remove(id);
            }
        }

        /// <summary>
        /// Buff chips above an effigy's bar: shielded and/or empowered, whichever it
        /// currently earns while it is alive and on screen.
        /// </summary>
        private void ShowEffigyBuffs(Bar bar, SimWorld world, EffigyState effigy, Vector3 head)
        {
            // Buffs show only for an effigy that is alive, before its EndTick, and whose chip
            // point is on screen.
            bool live = effigy.Alive && world.Tick < effigy.EndTick
                && HealthBarModel.OnScreen(_camera.WorldToViewportPoint(head));
            // Shielded whenever the Bastion factor at the effigy's position is below one.
            bool shielded = live && PlayerSystem.BastionFactor(world, effigy.Position) < SimScalar.One;
            bool empowered = live && EffigyLook.Turns(world, effigy)
                && PlayerSystem.InFrostwind(world, effigy.Position);
            // Hides any existing row and builds nothing when no buff applies.
            if (!shielded && !empowered)
            {
                if (bar.Chips != null) bar.Chips.style.display = DisplayStyle.None;
                return;
            }
            // The row is built the first time a buff applies, and then kept.
            if (bar.Chips == null)
            {
                // Two fixed slots: shielded first, empowered second.
                var row = BuildChipRow(bar);
                // Empowered = Frostwind Aura, shielded = Bastion Field.
                foreach (var visual in new[] { StatusVisual.Shielded, StatusVisual.Empowered })
                {
                    var frame = new StatusFrame();
                    frame.SetStatus(visual, _icons != null ? _icons.For(visual) : null);
                    // Buff frames always show a full ring.
                    frame.Set(1f, 1);
                    row.Add(frame);
                }
                _layer.Insert(_layer.IndexOf(_takenLayer), bar.Chips);
            }
            // Indices 0 and 1 follow the insertion order above.
            bar.Chips[0][0].style.display = shielded ? DisplayStyle.Flex : DisplayStyle.None;
            bar.Chips[0][1].style.display = empowered ? DisplayStyle.Flex : DisplayStyle.None;
            var place = RuntimePanelUtils.CameraTransformWorldToPanel(_layer.panel, head, _camera);
            bar.Chips.style.display = DisplayStyle.Flex;
            bar.Chips.style.left = place.x; bar.Chips.style.top = place.y;
            bar.Chips.style.opacity = effigy.OwnerId == _runner.PlayerId ? 1f : Preferences.OthersEffectsAlpha;
        }

        /// <summary>One chip row; slots are appended at the point of use, indices by meaning.</summary>
        private static VisualElement BuildChipRow(Bar bar)
        {
            // Assigns the new row to bar.Chips and starts it hidden. The caller inserts it into
            // the layer.
            bar.Chips = new VisualElement { pickingMode = PickingMode.Ignore };
            bar.Chips.AddToClassList("player-status-panel"); bar.Chips.style.position = Position.Absolute;
            bar.Chips.style.display = DisplayStyle.None;
            var row = new VisualElement { pickingMode = PickingMode.Ignore }; row.AddToClassList("status-row");
            bar.Chips.Add(row);
            return row;
        }

        private void AddTaken(in SimEvent hit, bool status, bool blocked = false, bool dodged = false)
        {
            // Numbers are recorded only when damage-number visibility is fully on.
            if (Preferences.Current.DamageNumberVisibility != FloatingTextVisibility.On) return;
            // Zero or negative amounts are dropped unless they carry a Blocked or Dodged message.
            if (hit.Amount <= SimScalar.Zero && !blocked && !dodged) return;
            var anchor = _feet.TryGetValue(hit.Subject, out var feet) ? feet : SimSpace.ToWorld(hit.Position, 0f);
            // Maps NextDouble's [0, 1) to [-1, 1). For example, 0.25 becomes -0.5.
            float drift = (float)(_takenDrift.NextDouble() * 2 - 1);
            // Any subject other than the local player is flagged as a teammate, which shrinks the
            // number later.
            _taken.AddPlayerHit(hit.Subject, hit.Other, (float)hit.Amount, Time.time, anchor, drift, hit.Subject != _runner.PlayerId, status, blocked, dodged);
        }

        private void DrawTaken(float now)
        {
            _takenBounds.Clear();
            _takenExpired.Clear();
            // Expired numbers keep their cached label, which is only hidden here.
            _taken.Expire(now, _takenExpired);
            foreach (var old in _takenExpired) if (old.View is Label cached) cached.style.display = DisplayStyle.None;
            for (int i = 0; i < _taken.Live.Count; i++)
            {
                var number = _taken.Live[i];
                var label = number.View as Label;
                // Each label is created the first time its number is drawn, then cached on
                // number.View.
                if (label == null)
                {
                    label = new Label { pickingMode = PickingMode.Ignore };
                    label.AddToClassList("taken-number");
                    label.style.position = Position.Absolute;
                    _takenLayer.Add(label);
                    number.View = label;
                }
                label.EnableInClassList("taken-number--status", number.Status);
                label.EnableInClassList("taken-number--message", number.Dodged || number.Blocked);
                label.style.color = DamageNumberMerger.ColourOf(number);
                // Numbers follow the player's current feet, falling back to the anchor recorded
                // when the hit was added.
                Vector3 anchor = _feet.TryGetValue(number.EnemyId, out var feet) ? feet : number.Anchor;
                if (!HealthBarModel.OnScreen(_camera.WorldToViewportPoint(anchor))) { label.style.display = DisplayStyle.None; continue; }
                float age = DamageNumberMerger.Age(number, now);
                var point = RuntimePanelUtils.CameraTransformWorldToPanel(_layer.panel, anchor, _camera);
                // A downed player's number sits a little further below the feet.
                float lift = _runner.Loop.World.FindPlayer(number.EnemyId) is { Alive: false } ? 84f : 60f; var offset = new Vector2(UnderFeetSlots[number.Slot].x, Drop + lift + UnderFeetSlots[number.Slot].y);
                label.style.display = DisplayStyle.Flex;
                // Horizontal drift grows with age, at 4 px per unit of age, scaled by the number's
                // drift.
                label.style.left = point.x + offset.x + number.Drift * 4f * age;
                label.style.top = point.y + offset.y + DamageNumberMerger.PlayerDrop(number, now);
                label.style.opacity = DamageNumberMerger.Alpha(age);
                // Teammates' numbers follow the others-effects scale; the local player's stay full size.
                float globalScale = number.Teammate ? DamageNumberMerger.TeammateScale(Preferences.Current.othersEffectsPercent) : 1f;
                if (number.Status) globalScale *= 0.85f;
                // The pop starts at PopStart and reaches full size once age * 5 reaches 1.
                float scale = Mathf.Lerp(DamageNumberMerger.PopStart(number.Status), 1f, Mathf.Clamp01(age * 5f));
                label.style.scale = new StyleScale(new Scale(Vector2.one * (scale * globalScale)));
                int shown = number.Dodged ? DodgedShown : number.Blocked ? BlockedShown : DamageNumberMerger.Display(number.Amount);
                // Text is rebuilt only when the displayed value or message changes.
                if (shown != number.LastDisplayed) { number.LastDisplayed = shown; label.text = number.Dodged ? "Dodged" : number.Blocked ? "Blocked" : DamageNumberMerger.PlayerText(shown); }
                float fontPx = (number.Dodged || number.Blocked ? 28f : 32f) * scale * globalScale;
                // Rough size estimate from character count. For example, "12" at 32 px gives width
                // 2 * 32 * 0.72 + 12 = 58.08 and height 32 * 1.3 + 8 = 49.6.
                var size = new Vector2(Mathf.Max(32f, label.text.Length * fontPx * 0.72f + 12f), fontPx * 1.3f + 8f);
                // Starts from the left and top just written, then moves the label clear of the
                // rects already placed.
                var pos = DamageNumberMerger.ResolvePosition(new Vector2(label.style.left.value.value, label.style.top.value.value), size, _takenBounds);
                label.style.left = pos.x; label.style.top = pos.y;
                // Records the final rect, centred on the resolved point, for the labels that
                // follow.
                _takenBounds.Add(new Rect(pos - size * 0.5f, size));
            }
        }

        private void CastName(int playerId, AbilityId ultimate)
        {
            // Casts with no ability, or while the name layer is gone, show nothing.
            if (ultimate == AbilityId.None || _nameLayer == null) return;
            // One label per player, created on that player's first cast and reused afterwards.
            if (!_names.TryGetValue(playerId, out var shown)) { shown = new UltimateName(); _nameLayer.Add(shown); _names[playerId] = shown; }
            shown.Cast(ultimate, Time.time);
            // Other players' names use the others-effects opacity.
            shown.style.opacity = playerId == _runner.PlayerId ? 1f : Preferences.OthersEffectsAlpha;
        }

        private Bar Take(int playerId)
        {
            if (_bars.TryGetValue(playerId, out var bar)) return bar;
            // The bar and then its chip row are both inserted before the damage-number layer, so
            // the chips draw above the bar.
            bar = Build(null); _layer.Insert(_layer.IndexOf(_takenLayer), bar.Root); BuildChips(bar); _layer.Insert(_layer.IndexOf(_takenLayer), bar.Chips); _bars[playerId] = bar;
            return bar;
        }

        private void ShowChips(Bar bar, PlayerState player, SimWorld world, float renderTick, Vector3 feet)
        {
            int tick = world.Tick;
            // A downed player shows no statuses, so the chips hide.
            var visible = player.Alive
                ? HudModel.PlayerStatuses(player, tick, world)
                : StatusVisual.None;
            var chest = feet + Vector3.up * ChipHeight;
            if (visible == StatusVisual.None
                || !HealthBarModel.OnScreen(_camera.WorldToViewportPoint(chest)))
            {
                bar.Chips.style.display = DisplayStyle.None;
                // Resetting every slot to -1 makes a status that reappears start timing afresh.
                for (int s = 0; s < bar.Seen.Length; s++) bar.Seen[s] = -1;
                return;
            }
            var place = RuntimePanelUtils.CameraTransformWorldToPanel(_layer.panel, chest, _camera);
            bar.Chips.style.display = DisplayStyle.Flex;
            bar.Chips.style.left = place.x; bar.Chips.style.top = place.y;
            for (int s = 0; s < HudModel.PlayerStatusOrder.Length; s++)
            {
                var visual = HudModel.PlayerStatusOrder[s];
                bool on = (visible & visual) != 0;
                bar.Frames[s].style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
                if (!on) { bar.Seen[s] = -1; continue; }
                // Records the first tick this status was seen, which PlayerStatusStart may use as
                // its start.
                if (bar.Seen[s] < 0) bar.Seen[s] = tick;
                int start = HudModel.PlayerStatusStart(player, visual, tick, bar.Seen[s]);
                // Shielded and Empowered always draw a full ring. Other statuses drain from their
                // start to their end tick.
                float fraction = visual == StatusVisual.Shielded || visual == StatusVisual.Empowered
                    ? 1f : HealthBarModel.RingFraction(start,
                        HudModel.PlayerStatusEnd(player, visual, tick), renderTick);
                bar.Frames[s].Set(fraction, 1);
            }
        }

        private static void ShowName(Bar bar, string name)
        {
            // Skips the write when the name has not changed, so the label is not touched every
            // frame.
            if (bar.ShownName == name) return;
            bar.ShownName = name;
            bar.Name.text = name ?? string.Empty;
            // A null name hides the label.
            bar.Name.style.display = name == null ? DisplayStyle.None : DisplayStyle.Flex;
        }

        /// <summary>
        /// The player's title above their name; an empty title hides the label.
        /// </summary>
        private static void ShowTitle(Bar bar, string titleId)
        {
            // Null is treated as no title, so null and "" compare equal.
            titleId = titleId ?? "";
            // Build seeds ShownTitle with "", so an empty title leaves the hidden label untouched.
            if (bar.ShownTitle == titleId) return;
            bar.ShownTitle = titleId;
            var shown = TitleText.Display(titleId);
            bar.Title.enableRichText = true;
            bar.Title.text = shown;
            TitleText.Style(bar.Title, titleId);
            // The label hides whenever the display string is empty.
            bar.Title.style.display = shown.Length == 0 ? DisplayStyle.None : DisplayStyle.Flex;
        }

        /// <summary>Design-audit overlay: a static player bar with a title.</summary>
        public static VisualElement SampleTitled(string name, string titleId, float fill, int segments)
        {
            // A null name is treated as the local player, so the sample reads "YOU".
            var bar = Build(name, name == null);
            // The sample flows in layout with no translate offset.
            bar.Root.style.position = Position.Relative; bar.Root.style.translate = new Translate(0, 0);
            bar.Segments.Segments = segments; bar.Segments.Fill = fill; bar.Segments.Ghost = fill;
            ShowTitle(bar, titleId);
            return bar.Root;
        }

        /// <summary>
        /// Local bars always read "YOU", whatever name is passed.
        /// </summary>
        private static void ShowIdentity(Bar bar, bool local, string name)
        { bar.Root.EnableInClassList("player-bar--local", local); ShowName(bar, local ? "YOU" : name); }

        /// <summary>Design-audit overlay: a static player bar without blocking clicks.</summary>
        public static VisualElement Sample(string name, float fill, int segments, bool down = false)
        {
            var bar = Build(name, name == null);
            bar.Root.style.position = Position.Relative; bar.Root.style.translate = new Translate(0, 0);
            // The ghost sits 0.15 above the fill, capped at full.
            bar.Segments.Segments = segments; bar.Segments.Fill = fill; bar.Segments.Ghost = Mathf.Min(1f, fill + .15f);
            bar.Root.EnableInClassList("player-bar--down", down);
            return bar.Root;
        }

        /// <summary>Design-audit overlay: an Effigy bar — no name, no status chips.</summary>
        public static VisualElement SampleEffigy(float health, float max)
        {
            var bar = Build(null);
            bar.Root.AddToClassList("player-bar--effigy");
            // Shifted left by half its width so the bar centres on its position.
            bar.Root.style.translate = new Translate(Length.Percent(-50f), 0);
            // The ghost equals health, so no trail shows.
            bar.Segments.SetHealth(health, max, 0f, health, 0f);
            return bar.Root;
        }

        public static VisualElement SampleWard(string name, float health, float max, float ward)
        {
            var bar = Build(name, name == null);
            bar.Root.style.position = Position.Relative; bar.Root.style.translate = new Translate(0, 0);
            // Ghost equals health and the time step is zero, so the bar is static.
            bar.Segments.SetHealth(health, max, ward, health, 0f);
            return bar.Root;
        }

        /// <summary>
        /// State for one floating bar. The chip fields stay null until chips are built.
        /// </summary>
        private sealed class Bar
        {
            public VisualElement Root;
            public SegmentBar Segments;
            public Label Name;
            public Label Title;
            public Label Down; public VisualElement Chips; public StatusFrame[] Frames;
            /// <summary>
            /// Ghost is a health fraction that starts full. Seen holds, per status slot, the tick
            /// the status was first seen, with -1 meaning not shown.
            /// </summary>
            public float Ghost = 1f; public float SavedUntil = float.NegativeInfinity; public readonly int[] Seen = new int[HudModel.PlayerStatusOrder.Length];
            public string ShownName; public string ShownTitle;
        }

        /// <summary>
        /// Down is added after name and title, so it is the bar's last child.
        /// </summary>
        private static Bar Build(string name, bool local = false)
        {
            var bar = new Bar { Root = new VisualElement { pickingMode = PickingMode.Ignore } };
            bar.Root.AddToClassList("player-bar");

            bar.Segments = new SegmentBar();
            bar.Segments.AddToClassList("player-bar-bar");
            bar.Root.Add(bar.Segments);

            bar.Down = new Label("DOWN") { pickingMode = PickingMode.Ignore };
            bar.Down.AddToClassList("player-bar-down"); bar.Down.AddToClassList("t-num");

            bar.Name = new Label { pickingMode = PickingMode.Ignore };
            bar.Name.AddToClassList("player-bar-name");
            bar.Name.AddToClassList("t-num");
            bar.Name.style.display = DisplayStyle.None;
            bar.Root.Add(bar.Name);

            bar.Title = new Label { pickingMode = PickingMode.Ignore };
            bar.Title.AddToClassList("player-bar-title");
            bar.Title.style.display = DisplayStyle.None;
            bar.ShownTitle = "";
            bar.Root.Add(bar.Title);

            bar.Root.Add(bar.Down);
            ShowIdentity(bar, local, name);
            return bar;
        }

        private void BuildChips(Bar bar)
        {
            var row = BuildChipRow(bar);
            // Frames and Seen share indices with HudModel.PlayerStatusOrder, which ShowChips
            // relies on.
            bar.Frames = new StatusFrame[HudModel.PlayerStatusOrder.Length];
            for (int i = 0; i < HudModel.PlayerStatusOrder.Length; i++)
            {
                var visual = HudModel.PlayerStatusOrder[i];
                var frame = new StatusFrame();
                frame.SetStatus(visual, _icons != null ? _icons.For(visual) : null);
                row.Add(frame);
                bar.Frames[i] = frame;
                bar.Seen[i] = -1;
            }
        }
    }
}
