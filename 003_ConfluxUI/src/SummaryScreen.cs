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
    /// <summary>Shown when the run is over: headline totals, the reaction tally, and
    /// the way back to the hub.</summary>
    public sealed class SummaryScreen : ScreenPanel
    {
        /// <summary>
        /// Invariant culture keeps figures and decimal points the same whatever the machine's
        /// locale.
        /// </summary>
        static readonly CultureInfo C = CultureInfo.InvariantCulture;

        readonly VisualElement _build;
        readonly Label _killsLabel;
        readonly Label _damage;   // the damage figure label; the Stat cell around it is the breakdown's hover target
        readonly Label _reactions;
        readonly Label _reactionsSection;
        readonly VisualElement _reactionRow;
        readonly VisualElement _players;
        readonly VisualElement _damageCell;
        readonly VisualElement _breakdown; // the damage breakdown panel; shown pinned, or on hover
        readonly Label _breakdownTitle;
        readonly VisualElement _breakdownSections;
        readonly Label _breakdownTotal;

        RunTally _tally;   // what the current Show was given; the source for breakdowns
        AbilityIcons _abilities;   // the current Show's; the breakdown's ability headers
        StatusIcons _statusIcons;   // likewise
        int _localId;   // likewise, which row is "you"

        /// <summary>The trigger each player's totals card folds behind (the Damage cell single-player);
        /// the breakdown hovers off it, or opens pinned on click.</summary>
        readonly Dictionary<int, VisualElement> _anchors = new Dictionary<int, VisualElement>();
        /// <summary>
        /// -1 means no breakdown is open.
        /// </summary>
        int _open = -1;   // an OpenBreakdown caller keeps the panel up even while the pointer isn't over it
        VisualElement _openAnchor;   // where the open breakdown points: left of that trigger
        public bool Pinned { get; private set; }   // the breakdown is settled until a click away; public for the test

        public SummaryScreen() : base("YOU FELL")
        {
            AddToClassList("summary-screen");
            Title.AddToClassList("panel-title--fell");
            Corner.style.display = DisplayStyle.None;
            Footer.style.display = DisplayStyle.None; // no hints to keep

            Where = Text(Body, "summary-where");

            Text(Body, "panel-section", "Build");
            _build = Child(Body, "chip-row");

            var grid = Child(Body, "stat-grid");
            Kills = Stat(grid, out _killsLabel);
            _damage = Stat(grid, out var damageLabel);
            damageLabel.text = "Damage";
            // Stat returns the value label, whose parent is the stat-cell it built.
            _damageCell = _damage.parent;   // the cell's card: it styles blue and holds the hover for the breakdown
            Gold = Stat(grid, out var goldLabel);
            goldLabel.text = "Gold";
            _reactions = Stat(grid, out var reactionsLabel);
            reactionsLabel.text = "Reactions";

            _players = Child(Body, "summary-players");  // the line per player, for a run with more than one
            _players.style.display = DisplayStyle.None;

            _reactionsSection = Text(Body, "panel-section", "Reactions");
            _reactionRow = Child(Body, "chip-row");

            var buttons = Child(Body, "panel-buttons");
            var back = Kit.Button("Back to hub", () => PressReturnToHub(), main: true);
            buttons.Add(back);
            var again = Kit.Button("New run (Enter)", () => PressNewRun());
            buttons.Add(again);
            var sameSeed = Kit.Button("Same seed", () => PressSameSeed());
            buttons.Add(sameSeed);

            // The damage breakdown: hidden until the pointer rests on a totals card's
            // damage line; it outlines where each figure came from.
            _breakdown = Kit.Card("summary-breakdown");
            _breakdownTitle = Text(_breakdown, "summary-breakdown-title");
            _breakdownTitle.AddToClassList("t-display");
            _breakdownSections = Child(_breakdown, "summary-breakdown-sections");
            var total = Child(_breakdown, "summary-breakdown-total");
            Text(total, "summary-breakdown-total-label", "Total");
            _breakdownTotal = Text(total, "summary-breakdown-total-value");
            _breakdownTotal.AddToClassList("t-num");
            Ignore(_breakdown);   // a glance the panel beneath it doesn't see
            // Ignore has just set the whole subtree to Ignore. Only the card itself is turned back
            // on, and its children stay transparent to the pointer.
            _breakdown.pickingMode = PickingMode.Position;   // the card itself still takes the pointer: a click on it stays on it
            // Without this, a click inside the card would bubble to the screen and unpin it.
            _breakdown.RegisterCallback<PointerDownEvent>(e => e.StopPropagation());
            _breakdown.style.display = DisplayStyle.None;
            // On first opening, the card's width is NaN and Place bails out. The geometry event
            // runs Place again once the size is known.
            _breakdown.RegisterCallback<GeometryChangedEvent>(_ => Place()); // measured now; somewhere sane after the first layout
            Add(_breakdown);
            // Clicks on the breakdown and on anchors stop propagation before they reach this
            // handler. So only a click elsewhere on the screen closes a pinned breakdown.
            RegisterCallback<PointerDownEvent>(_ => Unpin()); // anywhere outside the panel settles it away

            Hover(_damageCell, () => _localId);   // a one-player run: the breakdown is the Damage cell's
        }

        public int BreakdownOpen => _open;

        public VisualElement Breakdown => _breakdown;

        public Label Where { get; }
        public Label Kills { get; }
        public Label Gold { get; }

        /// <summary>Shows the end-of-run summary, and, if the run recorded who dealt what,
        /// each player's line and a damage breakdown for each.</summary>
        public void Show(RunSummary summary, RunIcons icons, RunTally tally = null, int localId = 0, AbilityIcons abilities = null, RunState run = null, StatusIcons statusIcons = null)
        {
            _tally = tally;
            _abilities = abilities;
            _statusIcons = statusIcons;
            _localId = localId;
            // Anchors are rebuilt below, so any open breakdown is closed first. That way it never
            // points at an element from the previous Show.
            CloseBreakdown();
            Where.text = summary.Where;

            _build.Clear();
            if (!string.IsNullOrEmpty(summary.Name))
                Text(_build, "chip", summary.Name);
            Text(_build, "chip", summary.BuildLine);
            foreach (var node in summary.Keystones)
            {
                var chip = Child(_build, "chip");
                chip.AddToClassList("chip--keystone");
                chip.AddToClassList("chip--sprite"); // the element glyph: no box behind it
                var glyph = icons != null ? icons.For(node.Rule) : null;
                if (glyph != null) Icon(chip, "chip-icon", glyph);
                Text(chip, "chip-text", node.Name);
            }
            foreach (var (id, tier) in summary.Equipment)
            {
                var chip = Child(_build, "chip");
                chip.AddToClassList("chip--item");
                var art = icons != null ? icons.For(id) : null;
                if (art != null) Icon(chip, "chip-icon", art);
                Text(chip, "chip-text", RelicCatalog.Get(id).Name + " " + BuildText.TierName(tier));
            }

            Kills.text = summary.Kills.ToString(C);
            // The damage figure: a cell of its own, so the breakdown can hang off it on hover.
            _killsLabel.text = "Kills";
            _damage.text = summary.DamageText;
            Gold.text = summary.Gold.ToString(C);
            _reactions.text = summary.Reactions.ToString(C);
            _reactionRow.Clear();
            foreach (var (state, count) in summary.ReactionCounts)
            {
                var chip = Text(_reactionRow, "chip", HudModel.ReactionText(state) + " ×" + count.ToString(C));
                chip.style.borderLeftColor = ElementPalette.Ink(state); // the art's color for this combo
                chip.style.borderLeftWidth = 3;                         // (slot 6a; the swatch when art is absent)
            }

            // The reaction heading and chips show only when at least one reaction was counted.
            var hide = summary.ReactionCounts.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            _reactionsSection.style.display = hide;
            _reactionRow.style.display = hide;

            // Totals cards, one per player: a single-player run keeps the flat stat grid, so
            // its tests and its look stand; with more than one the grid gives way to the row.
            _anchors.Clear();
            _players.Clear();
            // A given run decides the count, because the tally holds lines only for players alive
            // at the end. With no run, the tally's line count decides.
            var split = tally != null && (run != null ? run.Players.Count > 1 : tally.Lines.Count > 1);
            _players.style.display = split ? DisplayStyle.Flex : DisplayStyle.None;
            // The Damage cell only advertises a breakdown when there is one to show and no
            // per-player row replaces it.
            _damageCell.EnableInClassList("stat-cell--breakdown", tally != null && !split);
            if (tally == null) return;
            if (!split)
            {
                // The grid's Damage cell: hover, or a click to pin, holds the same breakdown.
                _anchors[localId] = _damageCell;
                // Single-player: the one anchor is keyed by the local id, which Hover on the
                // Damage cell also returns.
                return;
            }
            // The players, alive order: a multiplayer run's record holds only the players
            // who survived its end — one who died along the way has no line of their own.
            var ids = new List<int>();
            // Run order is preferred so the columns follow the run's player list.
            if (run != null)
                foreach (var player in run.Players) ids.Add(player.PlayerId);
            else
                foreach (var line in tally.Lines) ids.Add(line.PlayerId);
            foreach (var playerId in ids)
            {
                var line = tally.For(playerId);
                var column = Child(_players, "summary-column");
                var card = Kit.Card("summary-player"); // a table card: nine-sliced panel behind it (slice 7a); matches the other summary cards and the title panel
                column.Add(card);
                var runPlayer = run?.For(playerId); // the run state, when given: whose ultimate the card fronts
                var head = Child(card, "summary-player-head");
                // An ultimate of 0 means nothing to look up, so the head shows no icon.
                var truth = runPlayer != null ? runPlayer.Ultimate : 0;
                var frame = truth != 0 && abilities != null ? abilities.For(truth) : null;
                if (frame != null) Icon(head, "summary-player-icon", frame);
                Text(head, "summary-player-name", playerId == localId ? PlayerNames.For(playerId) + " (you)" : PlayerNames.For(playerId));
                Row(card, "Damage", Amount(line.Damage));
                Row(card, "Kills", line.Kills.ToString(C));
                Row(card, "Reactions", line.Reactions.ToString(C));
                Row(card, "Gold", line.Gold.ToString(C));
                Ignore(card);   // a glance the column and panel beneath it don't see
                // Hovering the column — its name and figures included, not just the damage
                // row's flash — holds the breakdown for the player under the pointer.
                var player = playerId;
                Hover(column, () => player);
                _anchors[playerId] = column;
            }
        }

        /// <summary>Opens a player's damage breakdown, pointing at their totals card. A
        /// pin settles it until a click away; otherwise hovering the card is enough.</summary>
        public void OpenBreakdown(int playerId, bool pin)
        {
            // With no tally, or an id with no card this Show, this is a no-op. The panel then
            // stays as it was.
            if (_tally == null || !_anchors.TryGetValue(playerId, out var anchor)) return;
            Pinned = pin;
            _open = playerId;
            _openAnchor = anchor;
            FillBreakdown(_tally.For(playerId));
            _breakdown.style.display = DisplayStyle.Flex;
            Place();
        }

        public bool Unpin()
        {
            // Returns whether a pinned breakdown was closed. When it is only hover-open, it is
            // left alone.
            if (!Pinned) return false;
            CloseBreakdown();
            return true;
        }

        void CloseBreakdown()
        {
            Pinned = false;
            _open = -1;
            _openAnchor = null;
            _breakdown.style.display = DisplayStyle.None;
        }

        void Hover(VisualElement anchor, Func<int> player)
        {
            // The cell and every column get these handlers whether or not they can open anything.
            // The anchor must be among the current Show's anchors, so a Damage cell with no tally,
            // or in a split run, stays inert.
            anchor.RegisterCallback<PointerEnterEvent>(_ => { if (!Pinned && _anchors.ContainsValue(anchor)) OpenBreakdown(player(), false); });
            // Leaving an anchor closes only a hover-opened breakdown. A pinned one outlives the
            // pointer.
            anchor.RegisterCallback<PointerLeaveEvent>(_ => { if (!Pinned) CloseBreakdown(); });
            anchor.RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.button != 0 || _tally == null || !_anchors.ContainsValue(anchor)) return;
                var playerId = player();
                // A second click on the same pinned anchor closes it. A click on another anchor
                // re-pins to that player.
                if (Pinned && _open == playerId) CloseBreakdown(); else OpenBreakdown(playerId, true);
                // Also keeps the click from reaching the screen's own PointerDown handler, which
                // would unpin the breakdown just pinned here.
                e.StopPropagation();   // the card and the stat cell hold the same breakdown: one toggle, not two
            });
        }

        void Place()
        {
            if (_openAnchor == null || _openAnchor.panel == null) return;
            var b = _openAnchor.worldBound;
            var w = _breakdown.layout.width;
            // Place can be called before layout. It does nothing then and waits for the geometry
            // event.
            if (float.IsNaN(b.x) || float.IsNaN(w)) return; // not yet laid out
            var screen = panel.visualTree.worldBound.xMax;
            // To the trigger's left when the card would not fit at right.
            var left = new Vector2(b.x - 12 - w, b.y);
            var right = new Vector2(b.xMax + 12, b.y);
            // Opens right unless it would cross the screen edge less an 8 px margin. For example,
            // trigger xMax 900, width 300, screen 1200: 900+12+300 = 1212 > 1192, so it goes left
            // at x = 900−width(trigger)−12−300 from the trigger's left edge.
            var at = b.xMax + 12 + w > screen - 8 ? left : right;
            // Lower-left triggers: clamp up onto the panel rather than off its bottom.
            var h = _breakdown.layout.height;
            var bottom = panel.visualTree.worldBound.yMax;
            // Worked example: bottom 800, height 300, top 600. Since 900 > 792, top becomes 492.
            // Max(8, …) pins a card taller than the screen to the top margin instead of above it.
            if (!float.IsNaN(h) && at.y + h > bottom - 8) at.y = Mathf.Max(8, bottom - 8 - h);
            // Positions are worked out in world space and converted to this panel's local space
            // for style left and top.
            var local = this.WorldToLocal(at);
            _breakdown.style.left = local.x;
            _breakdown.style.top = local.y;
        }

        void FillBreakdown(RunTally.Line line)
        {
            _breakdownTitle.text = PlayerNames.For(line.PlayerId) + (line.PlayerId == _localId ? " (you)" : string.Empty) + " · damage";
            _breakdownTotal.text = Amount(line.Damage);
            _breakdownSections.Clear();
            // Sections in order, the biggest first within each: the eye scans down the column.
            var parts = new List<RunTally.Part>(line.Breakdown);
            // Orders by the numeric value of the section enum, then by amount descending within a
            // section.
            parts.Sort((a, b) => a.Section != b.Section
                ? ((int)a.Section).CompareTo((int)b.Section)
                : b.Amount.CompareTo(a.Amount));
            DamageSection? shown = null;
            foreach (var part in parts)
            {
                // Zero and negative parts are dropped. A section header is written only once its
                // first positive part appears, so an all-zero section gets no header.
                if (part.Amount <= 0) continue;
                if (shown != part.Section)
                {
                    shown = part.Section;
                    Text(_breakdownSections, "summary-breakdown-section", SectionName(shown.Value).ToUpperInvariant());
                }
                var row = Child(_breakdownSections, "summary-breakdown-row");
                var head = Child(row, "summary-breakdown-head");
                var glyph = IconOf(part);
                var icon = Child(head, "summary-breakdown-icon");
                if (glyph != null) icon.style.backgroundImage = new StyleBackground(glyph);
                else icon.style.display = DisplayStyle.None;
                Text(head, "summary-breakdown-name", NameOf(part));
                var value = Text(head, "summary-breakdown-value", Amount(part.Amount));
                value.AddToClassList("t-num");
                var split = SplitText(part);
                if (split != null)
                {
                    var sub = Text(row, "summary-breakdown-split", split);
                    sub.AddToClassList("k-muted");
                }
                // The share of the total, in the element's own ink (the periwinkle for a status).
                var track = Child(Child(row, "summary-breakdown-bar"), "summary-breakdown-fill");
                // The share of this player's total. A zero total gives empty bars rather than a
                // division by zero. For example, 3200 of 12800 is a 25% bar.
                track.style.width = Length.Percent(line.Damage > 0f ? 100f * part.Amount / line.Damage : 0f);
                track.style.backgroundColor = ToneOf(part);
            }
            Ignore(_breakdown);
            // FillBreakdown builds new children, which start pickable. So the subtree is ignored
            // again and the card re-enabled afterwards, in that order.
            _breakdown.pickingMode = PickingMode.Position;   // after: the card itself still takes the pointer
        }

        static string SectionName(DamageSection section) => section switch
        {
            DamageSection.Skills => "Skills",
            DamageSection.Statuses => "Statuses",
            _ => "Other",
        };

        /// <summary>An ability's reactions split: direct first, then the reactions it ran
        /// into, named — "reaction 3.2k (Shatter)". Null for a row with none to split.</summary>
        public static string SplitText(RunTally.Part part)
        {
            // Only ability rows with some reacted damage get a second line.
            if (part.Section != DamageSection.Skills || part.Reacted <= 0) return null;
            var names = new List<string>();
            foreach (var state in part.ReactionsByAmount()) names.Add(state.ToString());
            var reacted = "reaction " + Amount(part.Reacted) + " (" + string.Join(", ", names) + ")";
            // Direct damage of 0 drops the "direct" half, leaving only the reaction part.
            return part.Direct > 0 ? "direct " + Amount(part.Direct) + " · " + reacted : reacted;
        }

        static string NameOf(RunTally.Part part) => part.Section switch
        {
            DamageSection.Skills => BuildText.AbilityName(part.Ability),
            DamageSection.Statuses => part.Spread ? "Shock spread"
                : part.Element == Element.Fire ? "Burn"
                : part.Element + " status",   // status-applied damage carries no source status
            var _ => part.Reaction == ReactedState.None ? "Volatile and other"
                : part.Reaction.ToString(),
        };

        Sprite IconOf(RunTally.Part part) => part.Section switch
        {
            DamageSection.Skills => _abilities != null ? _abilities.For(part.Ability) : null,
            // Rows without their own art show none: a title-strip glyph for one would mislabel it.
            DamageSection.Statuses => _statusIcons == null ? null
                : part.Spread ? _statusIcons.For(StatusVisual.ShockSpread)
                : part.Element == Element.Fire ? _statusIcons.For(StatusVisual.Flame)
                : null,
            _ => null,
        };

        /// <summary>The row's figure's ink: the ability's element, a status's status element,
        /// or the reaction's own color.</summary>
        static Color ToneOf(RunTally.Part part) => part.Section switch
        {
            DamageSection.Skills => ElementPalette.Ink(AbilityCatalog.Get(part.Ability).Element),
            DamageSection.Statuses => ElementPalette.Ink(part.Element),
            _ => part.Reaction == ReactedState.None ? ElementPalette.Ink(Element.None) : ElementPalette.Ink(part.Reaction),
        };

        public void PressReturnToHub() => ReturnToHub?.Invoke();
        public void PressNewRun() => NewRun?.Invoke();
        public void PressSameSeed() => SameSeed?.Invoke();

        public event Action ReturnToHub;
        public event Action NewRun;
        public event Action SameSeed;

        /// <summary>
        /// 10000 and up is shown in thousands with one decimal, so 12345 gives "12.3k". Below that
        /// it is whole numbers, so 9876 gives "9876".
        /// </summary>
        static string Amount(float damage) => damage >= 10000f
            ? (damage / 1000f).ToString("0.0", C) + "k"
            : damage.ToString("0", C);

        /// <summary>
        /// Recursive, so every descendant present at the time of the call is set to Ignore as well.
        /// </summary>
        static void Ignore(VisualElement root)
        {
            root.pickingMode = PickingMode.Ignore;
            foreach (var child in root.Children()) Ignore(child);
        }

        static void Row(VisualElement column, string label, string value)
        {
            var row = Child(column, "summary-row");
            Text(row, "summary-row-label", label);
            var v = Text(row, "summary-row-value", value);
            v.AddToClassList("t-num");
        }

        /// <summary>
        /// Returns the value label and hands the caption label back through label.
        /// </summary>
        static Label Stat(VisualElement grid, out Label label)
        {
            var cell = Child(grid, "stat-cell");
            var value = Text(cell, "stat-value");
            label = Text(cell, "stat-label");
            return value;
        }
    }
}
