/*
 * Builds a three-tab UI Toolkit run report from a RunReport and redraws it on every navigation.
 * Show resets all view state, fills the fixed header, then calls DrawTabs and Draw. Draw clears
 * the context bar and content and hands off to Team, Builds or Combat according to _tab.
 * Navigation state lives in a few fields. ReportLocation snapshots of it are kept per tab in
 * _locations and on the _history back stack. _drawVersion rises on each Draw so that deferred
 * scroll callbacks from an older draw do nothing. SelectCheckpoint and the combat player picker
 * update only the scoped sources, totals and legend values, without a full redraw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Conflux.Game;
using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>Run report for every closed run, shared by solo and co-op runs. Three tabs:
    /// <br/>1) Team overview — roster with selectable contribution metric, damage sources and statuses.
    /// <br/>2) Player builds — pick a mage and inspect their final build and damage by spell.
    /// <br/>3) Combat analysis — compare all sources/checkpoints or only one mage.</summary>
    public sealed class RunReportView : ScreenPanel
    {
        /// <summary>
        /// Set by Show. The drawing methods read it directly, so Show has to run before any tab is
        /// drawn.
        /// </summary>
        RunReport _report;
        AbilityIcons _abilities;
        RunIcons _icons;
        StatusIcons _statuses;
        readonly VisualElement _sourceTooltip;
        readonly VisualElement _header;
        readonly VisualElement _tabs;
        readonly VisualElement _content, _actions, _metrics, _contextBar;
        readonly Label _where, _coverage, _archiveStatus, _outcome, _returnStatus;
        readonly KitButton _returnToHub;
        readonly ScrollView _scroll;
        /// <summary>
        /// Sentinels: _player -1 means the whole party and is only offered on the combat tab.
        /// _checkpoint -1 means the whole run. _inspectNode and _inspectEquipment -1 mean nothing
        /// is inspected. _localPlayer is forced to 0 for historical reports.
        /// </summary>
        int _tab, _player, _localPlayer, _checkpoint = -1, _inspectNode = -1, _inspectEquipment = -1;
        AbilityId _inspectAbility;
        /// <summary>
        /// _killsContribution chooses whether the team rows measure kills or damage. It survives
        /// redraws until the next Show resets it.
        /// </summary>
        bool _historical, _killsContribution;
        /// <summary>
        /// These references point into the current draw only. Draw nulls them, so SelectCheckpoint
        /// and ScopeTotals skip the parts that are not on screen.
        /// </summary>
        RunReportChart _chart;
        VisualElement _sources, _scopeTotals, _treeOverlay;
        Label _scope;
        KitButton _clearCheckpoint;
        /// <summary>
        /// Incremented at the start of every Draw. Deferred callbacks capture it and bail out if it
        /// has changed by the time they run.
        /// </summary>
        int _drawVersion;
        /// <summary>
        /// One remembered location per tab, indexed 0 to 2. A null entry means the tab has not been
        /// left yet, and ShowTab then builds a default.
        /// </summary>
        readonly ReportLocation[] _locations = new ReportLocation[3];
        /// <summary>
        /// Back stack filled only by Navigate. ShowTab clears it, and the back button pops from it.
        /// </summary>
        readonly Stack<ReportLocation> _history = new Stack<ReportLocation>();

        public event Action ReturnToHub;

        /// <summary>
        /// One ranked row in a damage list: either a spell, with all its direct, reaction and
        /// status pieces merged, or a single non-spell source. Total is re-summed from Sources on
        /// every read.
        /// </summary>
        sealed class BuildDamageEntry
        {
            public string Name;
            public AbilityId Ability;
            public RunReportSource[] Sources;
            public float Total => Sources.Sum(source => source.Amount);
        }

        /// <summary>
        /// Snapshot of the navigation and scroll state. Node and Equipment default to -1 so a fresh
        /// location inspects nothing. HiddenPlayers lists the chart lines that were switched off.
        /// </summary>
        sealed class ReportLocation
        {
            public int Tab, Player, Checkpoint, Node = -1, Equipment = -1;
            public AbilityId Ability;
            public Vector2 Scroll, ChartScroll;
            public int[] HiddenPlayers;
        }

        public RunReportView() : base("Conflux")
        {
            name = "run-report";
            AddToClassList("run-report");
            AddToClassList("report-document");
            ConfigureTouch();
            // Polled every 100 ms. FitTouchSafeArea returns early when the mode, safe area and
            // parent size are unchanged, so most ticks cost little.
            schedule.Execute(FitTouchSafeArea).Every(100);
            RegisterCallback<GeometryChangedEvent>(e =>
            {
                // Width breakpoints: below 1100 the layout switches to compact, below 760 to
                // narrow. The height is passed on to decide whether the header scrolls with the
                // content.
                EnableInClassList("report-compact", e.newRect.width < 1100);
                EnableInClassList("report-narrow-viewport", e.newRect.width < 760);
                FitReportHeader(e.newRect.height);
            });
            Corner.text = "Expedition report";
            Footer.style.display = DisplayStyle.None;
            _header = Child(Body, "report-header");
            var hero = Child(_header, "report-hero");
            var introduction = Child(hero, "report-introduction");
            _outcome = Text(introduction, "report-outcome", null);
            _outcome.AddToClassList("t-display");
            _where = Text(introduction, "report-where", null);
            _coverage = Text(introduction, "report-coverage", null);
            _metrics = Child(hero, "report-metrics");
            _tabs = Child(_header, "report-tabs");
            _contextBar = Child(_header, "report-context-bar");
            // Only _content scrolls. The header and action bar sit in Body outside it, unless
            // FitReportHeader moves the header into the scroll on short touch screens.
            _scroll = new ScrollView();
            _scroll.AddToClassList("report-scroll");
            Body.Add(_scroll);
            _content = Child(_scroll, "report-content");
            _actions = Child(Body, "report-actions");
            _archiveStatus = Text(_actions, "report-note", null);
            _archiveStatus.AddToClassList("report-footer-status");
            // Hidden until ShowHubJoining swaps it in for the return button.
            _returnStatus = Text(_actions, "report-return-status", "Joining the multiplayer hub…");
            _returnStatus.style.display = DisplayStyle.None;
            _returnToHub = Kit.Button("Return to hub", () => PressReturnToHub(), true);
            _actions.Add(_returnToHub);
            // The tooltip is a direct child of the view, not of the scroll, so
            // PositionSourceTooltip can place it in view coordinates above all content.
            _sourceTooltip = Kit.Tooltip();
            _sourceTooltip.AddToClassList("report-source-tooltip");
            _sourceTooltip.style.display = DisplayStyle.None;
            Add(_sourceTooltip);
        }

        // ---- data ---------------------------------------------------------

        public void Show(RunReport report, int localId, AbilityIcons abilities, RunIcons icons,
                         bool historical = false, StatusIcons statuses = null)
        {
            // Touch mode and header placement are re-evaluated on every Show, because the input
            // mode may have changed since the last report.
            ConfigureTouch();
            FitReportHeader(layout.height);
            // A null report throws before any field is touched, so the previous report stays
            // intact.
            _report = report ?? throw new ArgumentNullException(nameof(report)); _abilities = abilities; _icons = icons;
            _historical = historical;
            _statuses = statuses;
            // Historical reports use local id 0. PlayerName only appends " · You" for ids above 0,
            // so no one is marked as the viewer.
            _localPlayer = historical ? 0 : localId;
            _inspectAbility = AbilityId.None;
            _killsContribution = false;
            _inspectNode = -1; _inspectEquipment = -1; _checkpoint = -1; _tab = 0;
            // Clear the per-tab memory and back stack so that locations from a previous report
            // cannot be restored against this one.
            Array.Clear(_locations, 0, _locations.Length); _history.Clear();
            // Start on the local player if they are a party member, else on the first party
            // member, else 0. Example: localId 3 with ids 0, 2, 3 selects 3; localId 0 selects 2,
            // because PartyMembers excludes ids of 0 and below.
            _player = PartyMembers.FirstOrDefault(p => p.PlayerId == localId)?.PlayerId
                      ?? PartyMembers.FirstOrDefault()?.PlayerId ?? 0;
            _outcome.text = report.Outcome == "Abandoned" ? "Run abandoned"
                : report.Outcome == "Victory" ? "Expedition complete" : "The expedition ends";
            _where.text = $"Floor {report.Floor} · Room {report.Room} reached   /   {report.PartySize} mage{(report.PartySize == 1 ? "" : "s")}";
            Corner.text = "Expedition report · v" + report.Version;
            _coverage.text = report.Complete
                ? (report.ClearedFloor > 0 ? $"Deepest clear: Floor {report.ClearedFloor}, Room {report.ClearedRoom}" : "No rooms cleared") + $"   ·   Seed {report.Seed}"
                : "Partial report · Recorded from " + RunSummaryModel.TimeText((float)((SimScalar)Math.Max(0, report.CoverageStartTick - report.StartTick) * Tuning.TickSeconds)) + " · Not ranked";
            _metrics.Clear();
            Metric(_metrics, "Time survived", RunSummaryModel.TimeText((float)((SimScalar)Math.Max(0, report.EndTick - report.StartTick) * Tuning.TickSeconds)));
            // A null Players array shows 0. These sums cover every entry in Players, including ids
            // of 0 or below that PartyMembers leaves out.
            Metric(_metrics, "Party damage", Number(report.Players?.Sum(p => p.Damage) ?? 0));
            Metric(_metrics, "Enemies defeated", Number(report.Players?.Sum(p => p.Kills) ?? 0));
            _archiveStatus.text = string.Empty;
            _returnStatus.style.display = DisplayStyle.None;
            // Label by context: an archived report goes back to the archive, and parties of more
            // than one go to the multiplayer hub.
            _returnToHub.Text = historical ? "Back to archive" : report.PartySize > 1 ? "Return to multiplayer hub" : "Return to hub";
            _returnToHub.style.display = DisplayStyle.Flex;
            // Re-enabled here because ShowHubJoining disables and hides it for the previous
            // report.
            _returnToHub.SetEnabled(true);
            // Tabs first, so the active tab class matches _tab before the content is built.
            DrawTabs();
            Draw();
        }

        /// <summary>
        /// Returns true only when the skill tree overlay was open and has now been closed. A caller
        /// can use this to consume a back or cancel action before leaving the report.
        /// </summary>
        public bool Unpin()
        {
            if (_treeOverlay == null) return false;
            CloseTree();
            return true;
        }

        public void PressReturnToHub()
        {
            // The enabled check stops ReturnToHub from firing again once ShowHubJoining has
            // disabled the button.
            if (_returnToHub.enabledSelf) ReturnToHub?.Invoke();
        }

        public void ShowHubJoining()
        {
            _returnToHub.SetEnabled(false);
            _returnToHub.style.display = DisplayStyle.None;
            _returnStatus.style.display = DisplayStyle.Flex;
        }

        public void SetArchiveStatus(string status) => _archiveStatus.text = status;

        /// <summary>
        /// Switching tabs saves the current location for the tab being left and clears the back
        /// stack, because a tab switch is not a back step. It then restores the target tab's
        /// memory, or a default.
        /// </summary>
        public void ShowTab(int tab)
        {
            // Out-of-range values are clamped, so 5 opens combat analysis. Selecting the tab
            // already shown does nothing.
            tab = Mathf.Clamp(tab, 0, 2);
            if (tab == _tab) return;
            RememberLocation();
            _history.Clear();
            var location = _locations[tab];
            if (location == null)
            {
                // Default location: combat opens on the whole party (-1). Other tabs keep the
                // current player if they are a party member, else take the first party member or
                // 0. Example: leaving combat with _player -1 opens builds on the first member.
                location = new ReportLocation { Tab = tab, Player = tab == 2 ? -1 :
                    PartyMembers.FirstOrDefault(p => p.PlayerId > 0 && p.PlayerId == _player)?.PlayerId ?? PartyMembers.FirstOrDefault()?.PlayerId ?? 0, Checkpoint = -1 };
            }
            RestoreLocation(location);
        }

        /// <summary>
        /// ChartScroll is read from the chart's enclosing ScrollView. HiddenPlayers is copied into
        /// a new array, so later toggles do not change the snapshot.
        /// </summary>
        ReportLocation CaptureLocation() => new ReportLocation { Tab = _tab, Player = _player, Checkpoint = _checkpoint,
            Ability = _inspectAbility, Scroll = _scroll.scrollOffset, Node = _inspectNode, Equipment = _inspectEquipment,
            ChartScroll = _chart?.GetFirstAncestorOfType<ScrollView>()?.scrollOffset ?? Vector2.zero,
            HiddenPlayers = _chart?.HiddenPlayers.ToArray() ?? Array.Empty<int>() };
        void RememberLocation() => _locations[_tab] = CaptureLocation();
        /// <summary>
        /// Applies a snapshot and redraws fully. Draw creates a fresh chart, so each saved hidden
        /// player is toggled on it again and its legend button restyled to match.
        /// </summary>
        void RestoreLocation(ReportLocation location)
        {
            _tab = location.Tab; _player = location.Player; _checkpoint = location.Checkpoint;
            _inspectAbility = location.Ability; _inspectNode = location.Node; _inspectEquipment = location.Equipment;
            DrawTabs(); Draw();
            foreach (var id in location.HiddenPlayers ?? Array.Empty<int>())
            {
                _chart?.TogglePlayer(id);
                if (_content.Query<Button>(null, "report-legend-item").ToList()
                        .FirstOrDefault(b => Equals(b.userData, id)) is { } legend)
                {
                    legend.AddToClassList("report-legend--hidden");
                    legend.tooltip = "Show " + PlayerName(_report.Players.First(p => p.PlayerId == id)) + " on the chart";
                }
            }
            // Draw has already reset the scroll to zero, so a snapshot with no offsets needs no
            // deferred work.
            if (location.Scroll == Vector2.zero && location.ChartScroll == Vector2.zero) return;
            // Scroll offsets are applied one scheduler tick later, after layout has sized the new
            // content. The version check drops the restore if another Draw happened in between.
            int version = _drawVersion;
            _content.schedule.Execute(() =>
            {
                if (version != _drawVersion) return;
                _scroll.scrollOffset = location.Scroll;
                if (_chart?.GetFirstAncestorOfType<ScrollView>() is { } chartScroll)
                    chartScroll.scrollOffset = location.ChartScroll;
            }).ExecuteLater(0L);
        }

        /// <summary>
        /// Cross-tab jump that can be undone: the current location goes into both the tab memory
        /// and the back stack. Node and equipment inspection reset, and ability carries the spell
        /// to inspect.
        /// </summary>
        void Navigate(int tab, int player, AbilityId ability = AbilityId.None)
        {
            var current = CaptureLocation();
            _locations[_tab] = current;
            _history.Push(current);
            _tab = tab; _player = player; _inspectAbility = ability; _inspectNode = -1; _inspectEquipment = -1;
            // Entering combat analysis always starts from the whole-run scope. Other tabs keep
            // _checkpoint, which only combat reads.
            if (tab == 2) _checkpoint = -1;
            DrawTabs(); Draw();
        }

        /// <summary>
        /// Accepts -1 (whole run) up to Checkpoints.Length - 1 and returns false without changing
        /// anything otherwise. Example: with 5 checkpoints, 5 is rejected. It updates the chart,
        /// scope label, reset button, sources and totals in place, without calling Draw.
        /// </summary>
        public bool SelectCheckpoint(int index)
        {
            if (_report == null || index < -1 || index >= (_report.Checkpoints?.Length ?? 0)) return false;
            _checkpoint = index;
            _chart?.Select(index);
            if (_scope != null) _scope.text = ScopeText + " · Cumulative damage";
            _clearCheckpoint?.SetEnabled(index >= 0);
            if (_sources != null) Sources(_sources, ScopedPlayers);
            if (_scopeTotals != null) ScopeTotals();
            return true;
        }

        void DrawTabs()
        {
            _tabs.Clear();
            var names = new[] { "Team overview", "Player builds", "Combat analysis" };
            for (int i = 0; i < names.Length; i++)
            {
                // Copied into a local so each click handler keeps its own index rather than the
                // final loop value.
                int tab = i;
                var button = Kit.Button(names[i], () => ShowTab(tab));
                button.AddToClassList("report-tab");
                button.EnableInClassList("report-tab--active", _tab == i);
                _tabs.Add(button);
            }
        }

        /// <summary>
        /// A selected checkpoint names its floor and room. Otherwise an incomplete report reads
        /// "Recorded portion", and a complete one, or no report, reads "Whole run".
        /// </summary>
        public string ScopeText => _checkpoint >= 0 ? $"Through Floor {_report.Checkpoints[_checkpoint].Floor} · Room {_report.Checkpoints[_checkpoint].Room}"
            : _report?.Complete == false ? "Recorded portion" : "Whole run";
        /// <summary>Players for the current scope: the whole run, or cumulative totals through the selected checkpoint.</summary>
        public IReadOnlyList<RunReportPlayer> ScopedPlayers => _report == null ? Array.Empty<RunReportPlayer>()
            : (_checkpoint < 0 ? _report.Players : _report.Checkpoints[_checkpoint].Players) ?? Array.Empty<RunReportPlayer>();
        /// <summary>
        /// Only ids above 0 count as party members for rosters, pickers and previews.
        /// </summary>
        IEnumerable<RunReportPlayer> PartyMembers => (_report?.Players ?? Array.Empty<RunReportPlayer>()).Where(p => p.PlayerId > 0);

        void Draw()
        {
            // Bump the version first, so any deferred callback scheduled by the previous draw sees
            // the change.
            _drawVersion++;
            CloseTree();
            _sourceTooltip.style.display = DisplayStyle.None;
            // Every full redraw starts at the top. RestoreLocation reapplies saved offsets
            // afterwards when it has any.
            _scroll.scrollOffset = Vector2.zero;
            _contextBar.Clear();
            _contextBar.EnableInClassList("report-context-build", _tab == 1);
            _contextBar.EnableInClassList("report-context-combat", _tab == 2);
            _content.Clear();
            // These belong to the old content that was just cleared. Nulling them turns
            // SelectCheckpoint's partial updates into no-ops until Combat sets them again.
            _sources = null; _scopeTotals = null; _scope = null; _chart = null;
            _clearCheckpoint = null;
            // The back button is labelled after the tab on top of the stack. Clicking it saves the
            // current location into its tab memory, then pops and restores. RestoreLocation does
            // not push, so going back shrinks the stack.
            if (_history.Count > 0)
            {
                int context = _history.Peek().Tab;
                var back = Kit.Button(context == 2 ? "Back to combat analysis"
                    : context == 1 ? "Back to player build" : "Back to team overview",
                    () => { RememberLocation(); RestoreLocation(_history.Pop()); });
                back.name = "report-back-to-context";
                back.AddToClassList("report-back-context");
                _contextBar.Add(back);
            }
            if (_tab == 0) Team();
            else if (_tab == 1) Builds();
            else Combat();
        }

        // ---- team tab -----------------------------------------------------
        void Team()
        {
            var columns = Child(_content, "report-columns");
            columns.AddToClassList("report-overview");
            var mainColumn = Child(columns, "report-overview-main");
            var team = Kit.Card("report-card"); mainColumn.Add(team);
            var teamHeading = Child(team, "report-team-heading");
            Text(teamHeading, "report-section-title", "Team contribution").AddToClassList("t-display");
            var teamMetrics = Child(teamHeading, "report-team-metrics");
            Text(team, "report-note", "Select a mage to explore their build and damage breakdown.");
            var header = Child(team, "report-party-head");
            PartyCell(header, "report-party-person", "Party member"); PartyCell(header, "report-party-damage", "Damage");
            PartyCell(header, "report-party-taken", "Taken"); PartyCell(header, "report-party-count", "Kills"); PartyCell(header, "report-party-count", "Revives");
            VisualElement rows = new VisualElement();
            team.Add(rows);
            var damageToggle = Kit.Button("Damage", null);
            var killsToggle = Kit.Button("Kills", null);
            damageToggle.tooltip = "Show each mage’s share of party damage";
            killsToggle.tooltip = "Show each mage’s share of party kills";
            teamMetrics.Add(damageToggle);
            teamMetrics.Add(killsToggle);
            // Rebuilds the contribution rows only when they are empty or the metric changes, so
            // clicking the active toggle is a no-op. The first call always builds, because rows
            // starts empty.
            void ShowContribution(bool showKills)
            {
                if (rows.childCount > 0 && _killsContribution == showKills) return;
                _killsContribution = showKills;
                damageToggle.EnableInClassList("report-tab--active", !showKills);
                killsToggle.EnableInClassList("report-tab--active", showKills);
                rows.Clear(); DrawContributionRows(rows);
            }
            damageToggle.clicked += () => ShowContribution(false);
            killsToggle.clicked += () => ShowContribution(true);
            // Reuse the metric chosen earlier in this report rather than always starting on
            // damage.
            ShowContribution(_killsContribution);
            var overviewDetails = Child(mainColumn, "report-overview-details");
            var card = Card(overviewDetails, "Where damage came from");
            card.AddToClassList("report-damage-card");
            // The team tab always shows whole-run sources and statuses, regardless of any
            // checkpoint chosen on the combat tab.
            Sources(card, _report.Players ?? Array.Empty<RunReportPlayer>());
            Statuses(overviewDetails, _report.Players ?? Array.Empty<RunReportPlayer>());
            var aside = Child(columns, "report-overview-aside");
            VisualElement buildParent = aside;
            // On touch devices the build previews go into a collapsed foldout that states the
            // party count.
            if (MobileInputMode.Enabled)
            {
                buildParent = new Foldout
                {
                    text = "Final builds · " + PartyMembers.Count() + " mages",
                    value = false
                };
                buildParent.AddToClassList("report-build-details");
                aside.Add(buildParent);
            }
            // Stacked layout only when there is more than one party member. The lifted comparison
            // is false when Players is null.
            aside.EnableInClassList("report-builds-stack", _report.Players?.Count(p => p.PlayerId > 0) > 1);
            foreach (var p in _report.Players ?? Array.Empty<RunReportPlayer>())
                if (p.PlayerId > 0) BuildPreview(buildParent, p);
        }

        void DrawContributionRows(VisualElement rows)
        {
            // Share denominator over all Players, measured in kills or damage. Example: damage 600
            // and 400 gives bars of 0.6 and 0.4 and labels "60%" and "40%". A total of 0 gives
            // empty bars and "0%".
            float total = _report.Players?.Sum(p => _killsContribution ? p.Kills : p.Damage) ?? 0;
            foreach (var p in PartyMembers)
            {
                // The whole row is a button that opens that player's build on the builds tab and
                // pushes the team view onto the back stack.
                var row = Kit.Button(string.Empty, () => Navigate(1, p.PlayerId));
                row.Label.style.display = DisplayStyle.None; row.AddToClassList("report-party-row");
                rows.Add(row);
                var person = Child(row, "report-party-person");
                if (p.PlayerId > 0 && _icons != null) Icon(person, "report-portrait", _icons.ForClass((ClassId)p.Class));
                var words = Child(person, "report-person-words");
                Text(words, "report-person-name", PlayerName(p));
                Text(words, "report-person-class", $"{(ClassId)p.Class} · Level {p.Level}");
                var damage = PartyCell(row, "report-party-damage", Number(p.Damage));
                var kills = PartyCell(row, "report-party-count", p.Kills.ToString());
                var primary = _killsContribution ? kills : damage;
                float measuredPrimary = _killsContribution ? p.Kills : p.Damage;
                Bar(primary, total > 0 ? measuredPrimary / total : 0, RunReportChart.PlayerColor(_report, p.PlayerId));
                Text(primary, "report-party-share", Percent(measuredPrimary, total) + (_killsContribution ? "" : " of party"));
                // Taken is created after kills and then moved directly in front of it, so the
                // cells read damage, taken, kills, revives, in the same order as the header.
                PartyCell(row, "report-party-taken", Number(p.DamageTaken)).PlaceBehind(kills);
                PartyCell(row, "report-party-count", p.Revives.ToString());
            }
        }

        static VisualElement PartyCell(VisualElement row, string role, string text)
        {
            var cell = Child(row, role);
            Text(cell, "report-party-value", text).AddToClassList("t-num");
            return cell;
        }

        /// <summary>
        /// The icon depends on the class element. An unknown class falls back to Element.None.
        /// </summary>
        Sprite SpellIcon(AbilityId ability, RunReportPlayer player)
        {
            var element = ClassCatalog.Get((ClassId)player.Class)?.Element ?? Element.None;
            return _abilities?.For(AbilityIcons.Art(ability, element));
        }

        void BuildPreview(VisualElement parent, RunReportPlayer player)
        {
            var card = Kit.Card("report-build-preview");
            parent.Add(card);
            var heading = Child(card, "report-preview-heading");
            if (_icons != null) Icon(heading, "report-portrait", _icons.ForClass((ClassId)player.Class));
            var words = Child(heading, "report-person-words");
            Text(words, "report-person-name", PlayerName(player));
            Text(words, "report-person-class", $"{(ClassId)player.Class} · Level {player.Level}");
            var spells = Child(card, "report-preview-spells");
            // Kit abilities followed by the ultimate. Ids of 0 are skipped, and each remaining one
            // becomes a button that opens it in the builds tab.
            foreach (int ability in (player.Build?.Abilities ?? Array.Empty<int>()).Concat(new[] { (int)RunReport.UltimateOf(_report, player, player.Build) }))
            {
                if (ability == 0) continue;
                var inspect = new Button(() => OpenSpell(player.PlayerId, (AbilityId)ability));
                inspect.AddToClassList("report-preview-spell"); spells.Add(inspect);
                var abilityId = (AbilityId)ability;
                inspect.tooltip = "Inspect " + BuildText.AbilityName(abilityId);
                if (_abilities != null) Icon(inspect, "report-preview-icon", SpellIcon(abilityId, player));
            }
            string facets = KitFacetNames(player.Build, player.Build?.Abilities);
            Text(card, "report-preview-facets", string.IsNullOrEmpty(facets) ? "No facets taken" : facets);
            var details = Kit.Button("Explore build", () => Navigate(1, player.PlayerId));
            details.AddToClassList("report-preview-link-button");
            card.Add(details);
        }

        /// <summary>
        /// Joins "facet tier" names for every facet on the given abilities, comma separated.
        /// Returns an empty string when the build or the ability list is null.
        /// </summary>
        public static string KitFacetNames(RunReportBuild build, int[] abilities)
        {
            if (build == null || abilities == null) return string.Empty;
            return string.Join(", ", abilities.SelectMany(a => build.KitFacets((AbilityId)a))
                .Select(f => CardText.FacetName(f.facet) + " " + BuildText.TierName(f.tier)));
        }

        /// <summary>
        /// Player buttons in the context bar. Draw may have put a back button there already, and it
        /// is moved into this row so it comes first.
        /// </summary>
        void PlayerPicker(VisualElement parent, Action changed)
        {
            var row = Child(parent, "report-player-picker");
            var back = parent.Q<KitButton>("report-back-to-context");
            if (back != null && back.parent == parent) row.Insert(0, back);
            // Reselecting the current player does nothing. On the builds tab, inspection resets
            // because the old spell may not exist for the new player. The active class follows
            // each button's userData, and then the caller's redraw runs.
            void Select(int id)
            {
                if (id == _player) return;
                if (_tab == 1)
                {
                    _inspectAbility = AbilityId.None; _inspectNode = _inspectEquipment = -1;
                }
                _player = id;
                foreach (var child in row.Children())
                    child.EnableInClassList("report-tab--active", child.userData is int playerId && playerId == id);
                changed();
            }
            // The "Whole party" option (-1) exists only on combat analysis. Builds always needs a
            // single player.
            if (_tab == 2)
            {
                var combined = Kit.Button("Whole party", () => Select(-1));
                combined.userData = -1;
                combined.EnableInClassList("report-tab--active", _player == -1);
                row.Add(combined);
            }
            foreach (var p in PartyMembers)
            {
                var button = Kit.Button(PlayerName(p), () => Select(p.PlayerId));
                button.userData = p.PlayerId; button.EnableInClassList("report-tab--active", _player == p.PlayerId);
                row.Add(button);
            }
        }

        void Builds()
        {
            // Changing player on this tab redraws the whole tab.
            PlayerPicker(_contextBar, Draw);
            var p = _report.Players?.FirstOrDefault(x => x.PlayerId == _player);
            if (p == null) { Text(_content, "report-note", "No build was recorded."); return; }
            var columns = Child(_content, "report-columns");
            var detail = Card(columns, "Final build");
            detail.AddToClassList("report-wide");
            Text(detail, "report-subtitle", $"{p.Name} · {(ClassId)p.Class} · Level {p.Level}");
            Text(detail, "report-note", Number(p.Damage) + " damage dealt · " + Number(p.DamageTaken) + " taken");
            var inspect = Card(columns, "Build inspector");
            inspect.AddToClassList("report-narrow");
            var inspectBody = Child(inspect, "report-inspector");
            Text(inspectBody, "report-note", "Select a spell, facet, keystone or item to learn what it does.");
            var build = p.Build ?? new RunReportBuild();
            // The requested inspection is copied before any tile exists, because every Select
            // action overwrites these fields.
            var requestedAbility = _inspectAbility;
            int requestedNode = _inspectNode, requestedEquipment = _inspectEquipment;
            var loadout = Child(detail, "report-loadout");
            Action selected = null;
            // At most four kit slots are shown, and empty slots are skipped.
            for (int slot = 0; slot < Math.Min(build.Abilities?.Length ?? 0, 4); slot++)
            {
                var ability = (AbilityId)build.Abilities[slot]; if (ability == AbilityId.None) continue;
                var kitFacets = build.KitFacets(ability);
                string label = BuildText.AbilityName(ability);
                int spellSlot = slot;
                void Select()
                {
                    _inspectAbility = ability; _inspectNode = _inspectEquipment = -1;
                    foreach (var item in loadout.Children())
                        item.EnableInClassList("report-spell--selected", Equals(item.userData, ability));
                    inspectBody.Clear(); Text(inspectBody, "report-eyebrow", "Selected spell · " + SlotLabel(spellSlot));
                    InspectionHeading(inspectBody, label, SpellIcon(ability, p));
                    var sheet = SavedSheet(p);
                    // Without a recorded kit, spell text is computed with no element rather than
                    // the class element.
                    var spellElement = build.Kit == null || build.Kit.Length == 0
                        ? Element.None : ClassCatalog.Get((ClassId)p.Class)?.Element ?? Element.None;
                    Text(inspectBody, "report-note", SkillText.Ability(ability, sheet, spellSlot, spellElement).Text);
                    if (kitFacets.Count > 0)
                        foreach (var (facet, tier) in kitFacets)
                        {
                            var facetBody = Child(inspectBody, "report-facet-detail");
                            Text(facetBody, "report-eyebrow", "Facet · Tier " + BuildText.TierName(tier));
                            Text(facetBody, "report-build-heading", CardText.FacetName(facet));
                            if (SkillText.HasFacet(facet))
                                Text(facetBody,
                                    "report-note", SkillText.Facet(facet, tier, sheet, spellSlot, 0, spellElement).Text);
                        }
                    else Text(inspectBody, "report-note", "No facet chosen.");
                    SpellDamage(inspectBody, p, ability);
                }
                var tile = Kit.Button(string.Empty, Select);
                tile.userData = ability; tile.AddToClassList("report-spell");
                tile.Label.style.display = DisplayStyle.None;
                Text(tile, "report-spell-key", SlotLabel(spellSlot));
                var icon = SpellIcon(ability, p);
                if (icon != null) Icon(tile, "report-spell-icon", icon);
                Text(tile, "report-spell-name", label);
                string names = KitFacetNames(build, new[] { (int)ability });
                Text(tile, "report-spell-facet", names.Length > 0 ? names : "No facet");
                tile.tooltip = SlotLabel(spellSlot) + " · " + label;
                loadout.Add(tile);
                // The first kit tile is the default selection. A tile matching the requested
                // ability replaces it.
                if (selected == null || requestedAbility == ability) selected = Select;
            }
            var ultimateElement = ClassCatalog.Get((ClassId)p.Class);
            var ultimateAbility = RunReport.UltimateOf(_report, p, build);
            if (ultimateElement != null && ultimateAbility != AbilityId.None)
            {
                void Select()
                {
                    _inspectAbility = ultimateAbility; _inspectNode = _inspectEquipment = -1;
                    foreach (var item in loadout.Children())
                        item.EnableInClassList("report-spell--selected", Equals(item.userData, ultimateAbility));
                    inspectBody.Clear(); Text(inspectBody, "report-eyebrow", "Selected spell · Ultimate");
                    InspectionHeading(inspectBody, BuildText.AbilityName(ultimateAbility),
                        _abilities?.For(ultimateAbility));
                    Text(inspectBody, "report-note", SkillText.Ability(ultimateAbility, SavedSheet(p), -1, Element.None).Text);
                    Text(inspectBody, "report-note", SkillText.UltimateRow());
                    string facetName = SkillText.UltimateFacetName(ultimateAbility, build.UltimateFacet);
                    if (facetName.Length > 0)
                    {
                        var facetBody = Child(inspectBody, "report-facet-detail");
                        Text(facetBody, "report-eyebrow", "Chosen facet");
                        Text(facetBody, "report-build-heading", facetName);
                        Text(facetBody, "report-note",
                            SkillText.UltimateFacetEffect(ultimateAbility, build.UltimateFacet, SavedSheet(p)));
                    }
                    else Text(inspectBody, "report-note", "No ultimate facet recorded.");
                    SpellDamage(inspectBody, p, ultimateAbility);
                }
                var tile = Kit.Button(string.Empty, Select);
                tile.userData = ultimateAbility; tile.AddToClassList("report-spell");
                tile.Label.style.display = DisplayStyle.None;
                Text(tile, "report-spell-key", "Ultimate");
                if (_abilities != null) Icon(tile, "report-spell-icon", _abilities.For(ultimateAbility));
                Text(tile, "report-spell-name", BuildText.AbilityName(ultimateAbility));
                string facet = RecordedFacet(p, ultimateAbility);
                Text(tile, "report-spell-facet", facet.Length > 0 ? facet : "No facet recorded");
                loadout.Add(tile);
                // The ultimate is selected only on request and is never the default.
                if (requestedAbility == ultimateAbility) selected = Select;
            }
            // The requested spell is not in the final loadout, for example one reached from combat
            // analysis that was later replaced. The inspector then shows its run damage with a
            // note instead of selecting a tile.
            if (requestedAbility != AbilityId.None && !loadout.Children()
                    .Any(tile => Equals(tile.userData, requestedAbility)))
            {
                selected = () =>
                {
                    inspectBody.Clear();
                    Text(inspectBody, "report-eyebrow", "Spell used earlier in this run");
                    InspectionHeading(inspectBody, BuildText.AbilityName(requestedAbility),
                        SpellIcon(requestedAbility, p));
                    Text(inspectBody, "report-note", "This spell was no longer equipped at the end. The final loadout is shown on the left.");
                    SpellDamage(inspectBody, p, requestedAbility);
                };
            }
            var buildSections = Child(detail, "report-build-sections");
            var colleges = Child(buildSections, "report-build-section");
            var equipmentSection = Child(buildSections, "report-build-section");
            equipmentSection.AddToClassList("report-build-equipment");
            Text(colleges, "report-build-heading", "Keystones & learned nodes");
            // Only keystones get buttons. Other learned nodes are counted in the note below.
            var nodes = build.CurrentLearnedNodes;
            bool shown = false;
            foreach (int learned in nodes)
            {
                var node = SkillTree.Full.Get(learned);
                if (node == null || node.Kind != NodeKind.Keystone) continue;
                shown = true;
                Action inspectNode = () =>
                {
                    _inspectAbility = AbilityId.None; _inspectNode = node.Id;
                    _inspectEquipment = -1;
                    inspectBody.Clear(); foreach (var item in loadout.Children()) item.RemoveFromClassList("report-spell--selected");
                    InspectionHeading(inspectBody, node.Name, _icons?.Large(node.Rule) ?? _icons?.For(node.Rule), false);
                    Text(inspectBody, "report-note", node.Text); Text(inspectBody, "report-note", node.Price);
                };
                var button = Kit.Button(node.Name, inspectNode);
                // Sections built later overwrite selected, so a requested node or equipment slot
                // wins over any spell chosen above.
                if (requestedNode == node.Id) selected = inspectNode;
                if (_icons != null) Icon(button, "report-build-item-icon", _icons.For(node.Rule));
                button.AddToClassList("report-build-item"); colleges.Add(button);
            }
            if (!shown) Text(colleges, "report-note", "No keystones taken");
            if (build.HasCurrentTree) Text(colleges, "report-note", nodes.Length + " learned nodes · Read-only build");
            Text(equipmentSection, "report-build-heading", "Equipment");
            bool any = false;
            for (int i = 0; i < (build.Equipment?.Length ?? 0); i++)
            {
                var item = (RelicId)build.Equipment[i];
                // The tier falls back to 0 when the tier list is missing or shorter than the
                // equipment list.
                var tier = build.Tiers != null && i < build.Tiers.Length ? build.Tiers[i] : 0;
                // Empty slots and relics missing from the catalog are skipped without a button.
                if (item == RelicId.None || !RelicCatalog.TryGet(item, out var def)) continue;
                any = true;
                int equipmentSlot = i;
                Action inspectEquipment = () =>
                {
                    _inspectAbility = AbilityId.None; _inspectNode = -1; _inspectEquipment = equipmentSlot;
                    foreach (var spell in loadout.Children()) spell.RemoveFromClassList("report-spell--selected");
                    inspectBody.Clear();
                    InspectionHeading(inspectBody, def.Name, _icons?.Large(item) ?? _icons?.For(item), false);
                    Text(inspectBody, "report-note", BuildText.Item(item, tier));
                };
                var button = Kit.Button(def.Name + " · Tier " + tier, inspectEquipment);
                if (requestedEquipment == equipmentSlot) selected = inspectEquipment;
                button.AddToClassList("report-build-item"); button.tooltip = def.Slot.ToString();
                if (_icons != null) Icon(button, "report-build-item-icon", _icons.For(item));
                equipmentSection.Add(button);
            }
            if (!any) Text(equipmentSection, "report-note", "No equipment recorded");
            // Invoked only after all tiles exist, because the spell Select actions restyle every
            // loadout child by userData.
            selected?.Invoke();
            if (build.HasCurrentTree)
            {
                var tree = Kit.Button("View learned skill tree", () => OpenTree(build, p));
                tree.AddToClassList("report-small-action");
                colleges.Add(tree);
            }
            Statuses(detail, new[] { p }, true);
            BuildDamage(_content, p);
            var shortcuts = Child(_contextBar, "report-build-shortcuts");
            shortcuts.Add(Kit.Button("Build details", () => _scroll.scrollOffset = Vector2.zero));
            // Finds the damage card by its class and scrolls to it.
            shortcuts.Add(Kit.Button("Damage breakdown", () => _scroll.ScrollTo(_content.Q(null, "report-build-damage"))));
            if (build.HasCurrentTree) shortcuts.Add(Kit.Button("Learned skill tree", () => OpenTree(build, p)));
        }

        void BuildDamage(VisualElement parent, RunReportPlayer player)
        {
            // The total includes only positive sources grouped by DamageEntries, so the shares add
            // up to about 100% of the listed rows. Ranks start at 1.
            var card = Card(parent, "Damage by spell & status");
            card.AddToClassList("report-build-damage");
            card.style.marginTop = 10f;
            Text(card, "report-note", "Ranked across the whole run · spells include their reaction damage · select a spell to inspect it");
            var entries = DamageEntries(player.Sources);
            if (entries.Length == 0) { Text(card, "report-note", "No damage sources recorded for this player."); return; }
            float total = entries.Sum(entry => entry.Total);
            var totalRow = Child(card, "report-source-total");
            Text(totalRow, "report-small", "Recorded damage");
            Text(totalRow, "report-source-total-value", Number(total)).AddToClassList("t-num");
            for (int i = 0; i < entries.Length; i++)
                BuildDamageRow(card, player, entries[i], i + 1, total);
        }

        /// <summary>
        /// Drops null and non-positive sources. Spells group by ability id, merging their direct,
        /// reaction and status damage. Other sources group by section and display name. Example:
        /// one spell with 300 direct and 120 reaction becomes one entry of 420. Entries are sorted
        /// by total, highest first, then by name in ordinal order.
        /// </summary>
        static BuildDamageEntry[] DamageEntries(IEnumerable<RunReportSource> sources) =>
            (sources ?? Array.Empty<RunReportSource>()).Where(source => source != null && source.Amount > 0)
                .GroupBy(source => source.Ability != 0 ? "spell:" + source.Ability : "source:" + source.Section + ":" + SourceName(source))
                .Select(group =>
                {
                    var first = group.First();
                    return new BuildDamageEntry
                    {
                        Ability = (AbilityId)first.Ability,
                        Name = first.Ability != 0 ? BuildText.AbilityName((AbilityId)first.Ability)
                            : first.Section == 0 && first.Element == 0 ? "Other damage" : SourceName(first),
                        Sources = group.ToArray()
                    };
                })
                .OrderByDescending(entry => entry.Total).ThenBy(entry => entry.Name, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// A row is a button only when it names a spell and a player is known. Clicking opens that
        /// spell in the player's build.
        /// </summary>
        void BuildDamageRow(VisualElement parent, RunReportPlayer player, BuildDamageEntry entry, int rank, float total, bool showFacet = true)
        {
            bool inspectable = entry.Ability != AbilityId.None && player != null;
            VisualElement row = inspectable ? new Button(() => OpenSpell(player.PlayerId, entry.Ability)) : new VisualElement();
            parent.Add(row);
            row.AddToClassList("report-skill-source");
            row.AddToClassList("report-build-damage-row");
            if (inspectable) row.AddToClassList("report-source-link");
            row.userData = entry.Ability;
            row.style.paddingTop = 10f;
            row.style.paddingBottom = 10f;
            var rankLabel = Text(row, "report-note", rank.ToString());
            rankLabel.style.width = 26f;
            rankLabel.style.flexShrink = 0f;
            var icon = Child(row, "report-source-icon");
            var first = entry.Sources[0];
            // Icon choice: the spell icon first, then a status icon for section 2 (element 0
            // Burning, 3 Detonated, any other Chilled). With neither, the first letter of the name
            // is tinted in the source colour.
            Sprite sprite = entry.Ability != AbilityId.None && _abilities != null
                ? _abilities.For(entry.Ability)
                : first.Section == 2 && _statuses != null
                    ? _statuses.For(first.Element == 0 ? StatusVisual.Burning : first.Element == 3 ? StatusVisual.Detonated : StatusVisual.Chilled)
                    : null;
            if (sprite != null) icon.style.backgroundImage = new StyleBackground(sprite);
            else Text(icon, "report-source-glyph", entry.Name.Substring(0, 1)).style.color = SourceColor(first);
            var words = Child(row, "report-source-words");
            var titleLine = Child(words, "report-damage-heading");
            Text(titleLine, "report-build-damage-name", entry.Name).AddToClassList("report-source-name");
            var amount = Text(titleLine, "report-build-damage-amount", Number(entry.Total));
            amount.AddToClassList("report-source-amount");
            amount.AddToClassList("t-num");
            var kindLine = Child(words, "report-damage-heading");
            string facet = showFacet ? RecordedFacet(player, entry.Ability) : string.Empty;
            Text(kindLine, "report-source-kind", entry.Ability != AbilityId.None ? "Spell" + (facet.Length > 0 ? " · " + facet : "")
                : first.Section == 2 ? "Damaging status" : first.Section == 1 ? "Elemental reaction" : "Other damage");
            Text(kindLine, "report-source-share", Percent(entry.Total, total));
            var split = Child(words, "report-bar");
            split.style.flexDirection = FlexDirection.Row;
            split.style.height = 8f;
            split.style.marginTop = 5f;
            split.style.marginBottom = 5f;
            var legend = Child(words, "report-spell-split-legend");
            string summary = "";
            // Segment widths are relative to the whole list total, not the entry total, so the bar
            // length also shows the entry's share. Example: 300 direct and 120 reaction out of
            // 1000 gives segments of 30% and 12%. Sections with no damage get no segment or
            // legend.
            for (int section = 0; section < 3; section++)
            {
                float sectionAmount = entry.Sources.Where(item => item.Section == section).Sum(item => item.Amount);
                if (sectionAmount <= 0) continue;
                string text = (section == 0 ? "Direct" : section == 1 ? "Reaction" : "Status") + " " + Number(sectionAmount);
                var tone = section == 0 ? ElementPalette.Ink((Element)first.Element) : section == 1 ? UiPalette.Ember : UiPalette.Sandstone;
                var segment = Child(split, "report-damage-segment");
                segment.style.width = Length.Percent(total > 0 ? sectionAmount / total * 100 : 0);
                segment.style.backgroundColor = tone;
                segment.tooltip = text;
                var value = Text(legend, "report-build-damage-split-value", text);
                value.AddToClassList("report-note");
                value.style.color = tone;
                if (summary.Length > 0) summary += " · ";
                summary += text;
            }
            // Reaction damage is grouped by reaction kind and listed largest first. Reactions of
            // kind 0 are left out.
            string reactions = string.Join(" · ", entry.Sources.Where(item => item.Section == 1 && item.Reaction != 0)
                .GroupBy(item => item.Reaction)
                .OrderByDescending(group => group.Sum(item => item.Amount))
                .Select(group => ((ReactedState)group.Key) + " " + Number(group.Sum(item => item.Amount))));
            if (reactions.Length > 0)
                Text(words, "report-source-kind", "Reaction detail: " + reactions).style.whiteSpace = WhiteSpace.Normal;
            row.tooltip = entry.Name + " · " + Number(entry.Total) + " damage · " + Percent(entry.Total, total) + " · " + summary
                + (inspectable ? " · Inspect " + PlayerName(player) + "'s final build" : "");
        }

        /// <summary>
        /// Any open overlay is removed first, so only one tree is ever attached. The overlay is
        /// added to the view itself, covering the report, and takes focus. CloseTree and Unpin
        /// remove it.
        /// </summary>
        void OpenTree(RunReportBuild build, RunReportPlayer player)
        {
            CloseTree();
            _sourceTooltip.style.display = DisplayStyle.None;
            _treeOverlay = new VisualElement { name = "report-tree-overlay" };
            _treeOverlay.AddToClassList("report-tree-overlay");
            _treeOverlay.focusable = true;
            Add(_treeOverlay);
            var toolbar = Child(_treeOverlay, "report-tree-toolbar");
            Text(toolbar, "report-section-title", PlayerName(player) + " · Learned skill tree").AddToClassList("t-display");
            var tree = new RunReportTree(build, (ClassId)player.Class, _abilities, _icons, SavedSheet(player));
            toolbar.Add(Kit.Button("Fit learned nodes", tree.FitLearned));
            toolbar.Add(Kit.Button("Fit whole tree", tree.FitWholeTree));
            toolbar.Add(Kit.Button("Back to build", CloseTree));
            _treeOverlay.Add(tree);
            _treeOverlay.Focus();
        }

        void CloseTree()
        {
            if (_treeOverlay == null) return;
            _treeOverlay.RemoveFromHierarchy();
            _treeOverlay = null;
        }

        /// <summary>
        /// Rebuilds a stat sheet from a preview run state. The first preview player's learned nodes
        /// are replaced with the recorded ones, and every equipment and tier slot is overwritten,
        /// with 0 wherever the recorded arrays are shorter. It is recomputed on each call.
        /// </summary>
        static StatSheet SavedSheet(RunReportPlayer p)
        {
            var run = RunState.Preview(SkillTree.Full, p.PlayerId, (ClassId)p.Class);
            var member = run.Players[0];
            member.Learned.Clear(); member.Learned.AddRange(p.Build?.CurrentLearnedNodes ?? Array.Empty<int>());
            for (int i = 0; i < member.Equipped.Length; i++)
            {
                member.Equipped[i] = (RelicId)(p.Build?.Equipment is { } e && i < e.Length ? e[i] : 0);
                member.Tiers[i] = p.Build?.Tiers is { } t && i < t.Length ? t[i] : 0;
            }
            return BuildsForReport(run, member);
        }

        static StatSheet BuildsForReport(RunState run, RunPlayer member) => Conflux.Sim.Builds.Compose(run.Tree, member);

        /// <summary>
        /// Missing names become "Player &lt;id&gt;". Only a live report with a local id above 0
        /// adds " · You".
        /// </summary>
        string PlayerName(RunReportPlayer player) => (player.Name ?? "Player " + player.PlayerId) + (player.PlayerId == _localPlayer && _localPlayer > 0 ? " · You" : "");

        void OpenSpell(int playerId, AbilityId ability) => Navigate(1, playerId, ability);
        static void InspectionHeading(VisualElement parent, string title, Sprite sprite, bool spell = true)
        {
            var row = Child(parent, "report-inspection-heading");
            if (sprite != null) Icon(row, "report-detail-icon", sprite);
            Text(row, spell ? "report-inspected-spell" : "report-subtitle", title).AddToClassList("t-display");
        }

        void SpellDamage(VisualElement parent, RunReportPlayer player, AbilityId ability)
        {
            // Every source tagged with this ability, across all sections. The share uses the
            // player's total damage as the denominator.
            var sources = (player.Sources ?? Array.Empty<RunReportSource>()).Where(s => s.Ability == (int)ability).ToArray();
            float total = sources.Sum(s => s.Amount);
            var stats = Child(parent, "report-spell-stats");
            var damage = Child(stats, "report-detail-stat");
            Text(damage, "report-small", "Damage dealt"); Text(damage, "report-spell-damage", Number(total)).AddToClassList("t-num");
            var share = Child(stats, "report-detail-stat");
            Text(share, "report-small", "Share of player damage"); Text(share, "report-spell-share", Percent(total, player.Damage)).AddToClassList("t-num");
            var split = Child(parent, "report-bar"); split.AddToClassList("report-spell-split");
            var legend = Child(parent, "report-spell-split-legend");
            for (int section = 0; section < 3; section++)
            {
                float amount = sources.Where(s => s.Section == section).Sum(s => s.Amount);
                var tone = section == 0 ? ElementPalette.Ink((Element)(sources.FirstOrDefault(s => s.Section == 0)?.Element ?? 0)) : section == 1 ? UiPalette.Ember : UiPalette.Sandstone;
                var segment = Child(split, "report-damage-segment");
                segment.style.width = Length.Percent(total > 0 ? amount / total * 100 : 0);
                segment.style.backgroundColor = tone;
                Text(legend, "report-note", (section == 0 ? "Direct" : section == 1 ? "Reaction" : "Status") + " " + Number(amount)).style.color = tone;
            }
            // Jumps to combat analysis for this player. The sources card is looked up after
            // Navigate has drawn it, and the scroll waits for its first geometry event, when it
            // has a layout to scroll to. The handler removes itself and skips the scroll if a
            // newer draw has happened.
            var showSources = Kit.Button("Compare damage sources", () =>
            {
                Navigate(2, player.PlayerId);
                int version = _drawVersion;
                var destination = _content.Q(null, "report-combat-sources");
                EventCallback<GeometryChangedEvent> ready = null;
                ready = _ =>
                {
                    destination.UnregisterCallback(ready);
                    if (version == _drawVersion) _scroll.ScrollTo(destination);
                };
                destination.RegisterCallback(ready);
            });
            showSources.AddToClassList("report-small-action");
            parent.Add(showSources);
        }

        void Combat()
        {
            var columns = Child(_content, "report-columns");
            columns.AddToClassList("report-combat-layout");
            // The timeline chart needs at least one checkpoint. Without any, only the totals are
            // shown.
            bool damageTimeline = (_report.Checkpoints?.Length ?? 0) > 0;
            var chartCard = Card(columns, damageTimeline ? "Damage through the run" : "Combat totals");
            chartCard.AddToClassList("report-combat-chart");
            VisualElement plot = null;
            if (damageTimeline)
            {
                plot = Child(chartCard, "report-plot");
                plot.style.flexShrink = 0;
                _scope = Text(plot, "report-note", ScopeText + " · Cumulative damage");
                var chartLegend = Child(plot, "report-chart-legend");
                // The legend covers every entry in Players. Each button's userData holds the
                // player id, which RestoreLocation and ScopeTotals use to find it later.
                foreach (var player in _report.Players ?? Array.Empty<RunReportPlayer>())
                {
                    Button item = null;
                    item = new Button(() =>
                    {
                        bool visible = _chart.TogglePlayer(player.PlayerId);
                        item.EnableInClassList("report-legend--hidden", !visible);
                        item.tooltip = (visible ? "Hide " : "Show ") + PlayerName(player) + " on the chart";
                    });
                    item.AddToClassList("report-legend-item");
                    item.userData = player.PlayerId;
                    chartLegend.Add(item);
                    Child(item, "report-legend-dot").style.backgroundColor = RunReportChart.PlayerColor(_report, player.PlayerId);
                    Text(item, "report-small", PlayerName(player)).AddToClassList("report-legend-name");
                    var value = Text(item, "report-legend-value", Number(player.Damage));
                    value.userData = player.PlayerId;
                    value.AddToClassList("t-num");
                    item.tooltip = "Hide " + PlayerName(player) + " on the chart";
                }
                var chartScroll = new ScrollView(ScrollViewMode.Horizontal);
                chartScroll.AddToClassList("report-chart-scroll");
                chartScroll.horizontalScrollerVisibility = ScrollerVisibility.AlwaysVisible;
                chartScroll.verticalScrollerVisibility = ScrollerVisibility.Hidden;
                _chart = new RunReportChart(_report, i => SelectCheckpoint(i));
                // The chart height follows the outer scroll viewport. Example: a 500 px viewport
                // with the header in Body gives 500 - 130 = 370, inside the 200–420 range, and a
                // chart viewport of 350. When the header scrolls with the content, only 72 is
                // subtracted and the range is 180–420. Unresolved or zero heights are ignored.
                EventCallback<GeometryChangedEvent> resizeChart = _ =>
                {
                    float viewport = _scroll.contentViewport.resolvedStyle.height;
                    if (float.IsNaN(viewport) || viewport <= 0) return;
                    float chartHeight = _header.parent != Body
                        ? Mathf.Clamp(viewport - 72f, 180f, 420f)
                        : Mathf.Clamp(viewport - 130f, 200f, 420f);
                    chartScroll.style.height = chartHeight;
                    _chart.SetViewportHeight(chartHeight - 20f);
                };
                // The resize listener lives on the outer viewport only while the chart is
                // attached, so a cleared chart leaves no handler behind.
                chartScroll.RegisterCallback<AttachToPanelEvent>(evt =>
                {
                    _scroll.contentViewport.RegisterCallback(resizeChart);
                    resizeChart(null);
                });
                chartScroll.RegisterCallback<DetachFromPanelEvent>(evt => _scroll.contentViewport.UnregisterCallback(resizeChart));
                chartScroll.Add(_chart);
                plot.Add(chartScroll);
                // Restores the highlighted checkpoint when the tab is redrawn or restored.
                _chart.Select(_checkpoint);
                Text(chartCard, "report-note", "Scroll horizontally through longer runs. " +
                    (MobileInputMode.Enabled ? "Tap" : "Click") + " any room to inspect cumulative totals through that point. Select a mage in the legend to show or hide their line.");
            }
            else Text(chartCard, "report-note", "No room history recorded.");
            _scopeTotals = Child(chartCard, "report-analysis-stats");
            ScopeTotals();
            var right = Card(columns, "Damage sources");
            right.AddToClassList("report-combat-sources");
            // On this tab a player change refreshes only sources and totals. The chart and legend
            // keep their state.
            PlayerPicker(_contextBar, () => { Sources(_sources, ScopedPlayers); ScopeTotals(); });
            var navigation = Child(_contextBar, "report-analysis-navigation");
            if (plot != null) navigation.Add(Kit.Button("Chart", () =>
            {
                // With the header fixed in Body the chart is at the top, so resetting the scroll
                // is enough. Otherwise it scrolls to the plot.
                if (_header.parent == Body) _scroll.scrollOffset = Vector2.zero;
                else _scroll.ScrollTo(plot);
            }));
            navigation.Add(Kit.Button("Damage sources", () => _scroll.ScrollTo(right)));
            if (plot != null)
            {
                // Starts disabled while the whole run is shown. SelectCheckpoint enables it for
                // any room index.
                _clearCheckpoint = Kit.Button(_report.Complete ? "Show whole run" : "Show recorded totals", () => SelectCheckpoint(-1));
                _clearCheckpoint.name = "report-reset-room"; _clearCheckpoint.SetEnabled(_checkpoint >= 0); navigation.Add(_clearCheckpoint);
            }
            _sources = Child(right, "report-sources");
            Sources(_sources, ScopedPlayers);
        }

        void ScopeTotals()
        {
            _scopeTotals.Clear();
            // Whole-party scope sums every scoped player. Otherwise only the selected one is
            // summed.
            var totals = ScopedPlayers.Where(p => _player == -1 || p.PlayerId == _player).ToArray();
            Metric(_scopeTotals, "Damage dealt", Number(totals.Sum(p => p.Damage)));
            Metric(_scopeTotals, "Damage taken", Number(totals.Sum(p => p.DamageTaken)));
            Metric(_scopeTotals, "Kills", Number(totals.Sum(p => p.Kills)));
            Metric(_scopeTotals, "Revives", Number(totals.Sum(p => p.Revives)));
            // Legend values switch to the scoped cumulative damage. A player absent from the
            // checkpoint list shows 0.
            foreach (var value in _content.Query<Label>(null, "report-legend-value").ToList())
                value.text = Number(ScopedPlayers.FirstOrDefault(p => p.PlayerId == (int)value.userData)?.Damage ?? 0);
        }

        void Sources(VisualElement parent, IEnumerable<RunReportPlayer> players)
        {
            if (parent == null) return;
            // Only the previous content block is removed, so repeated calls from SelectCheckpoint
            // replace the list instead of stacking.
            foreach (var child in parent.Children().Where(x => x.ClassListContains("report-source-content")).ToArray())
                child.RemoveFromHierarchy();
            var content = Child(parent, "report-source-content");
            // Only combat analysis narrows to one player. The team tab always measures everyone it
            // is given.
            var measured = _tab == 2 && _player != -1 ? players.Where(p => p.PlayerId == _player) : players;
            var sources = measured.SelectMany(p => p.Sources ?? Array.Empty<RunReportSource>()).ToArray();
            float total = sources.Sum(s => s.Amount);
            if (_tab == 2)
            {
                Text(content, "report-note", (_player == -1 ? "Whole party" : PlayerName(_report.Players.First(p => p.PlayerId == _player))) + " · " + ScopeText);
                var abilityTotal = Child(content, "report-source-total");
                Text(abilityTotal, "report-small", "Damage dealt");
                Text(abilityTotal, "report-source-total-value", Number(total)).AddToClassList("t-num");
                var abilityRows = Child(content, "report-skill-source-list");
                var entries = DamageEntries(sources);
                for (int sourceIndex = 0; sourceIndex < entries.Length; sourceIndex++)
                {
                    var entry = entries[sourceIndex];
                    // Each combat row credits the party member who dealt the most damage with that
                    // ability, so its click opens the build that used it most. With no match the
                    // row is not clickable. Facets are shown only when a single player is in view.
                    var sourcePlayer = measured.Where(p => p.PlayerId > 0)
                        .Where(p => (p.Sources ?? Array.Empty<RunReportSource>()).Any(source => source.Ability == (int)entry.Ability && source.Amount > 0))
                        .OrderByDescending(p => (p.Sources ?? Array.Empty<RunReportSource>()).Where(source => source.Ability == (int)entry.Ability).Sum(source => source.Amount))
                        .FirstOrDefault();
                    BuildDamageRow(abilityRows, sourcePlayer, entry, sourceIndex + 1, total, _player != -1);
                }
                if (total <= 0) Text(content, "report-note", "No damage recorded in this scope.");
                return;
            }
            // Touch layout: the three largest grouped sources are shown, and the rest go in a
            // collapsed foldout.
            if (MobileInputMode.Enabled)
            {
                var grouped = GroupSources(sources);
                Text(content, "report-note", "Leading sources · " + Number(total) + " total damage");
                foreach (var s in grouped.Take(3)) SourceRow(content, s, total);
                if (grouped.Length == 0) Text(content, "report-note", "No damage recorded.");
                if (grouped.Length > 3)
                {
                    var details = new Foldout { text = "All " + grouped.Length + " damage sources", value = false };
                    details.AddToClassList("report-source-details");
                    content.Add(details);
                    foreach (var s in grouped.Skip(3)) SourceRow(details, s, total);
                }
                return;
            }
            Text(content, "report-note", "Select a category to see its damage sources.");
            var detail = Child(content, "report-source-drilldown");
            detail.name = "report-source-detail"; detail.style.display = DisplayStyle.None;
            // Tracks which of the three sections is open in this call's drill-down. Clicking the
            // open section again hides it.
            int expandedSection = -1;
            for (int section = 0; section < 3; section++)
            {
                int captured = section;
                var list = GroupSources(sources.Where(s => s.Section == captured));
                float sectionTotal = list.Sum(s => s.Amount);
                var title = section == 0 ? "Direct hits" : section == 1 ? "Reactions" : "Damaging statuses";
                var summary = new Button(() =>
                {
                    _sourceTooltip.style.display = DisplayStyle.None;
                    if (expandedSection == captured)
                    {
                        detail.style.display = DisplayStyle.None;
                        expandedSection = -1;
                        return;
                    }
                    expandedSection = captured;
                    detail.Clear();
                    detail.style.display = DisplayStyle.Flex;
                    Text(detail, "report-small", title + " · Select a bar to change this breakdown");
                    // Shares in the drill-down use the total across all sections, so they match
                    // the summary bars.
                    foreach (var s in list) SourceRow(detail, s, total);
                    if (list.Length == 0) Text(detail, "report-note", "No damage recorded.");
                });
                summary.AddToClassList("report-source-button");
                var heading = Child(summary, "report-damage-heading");
                Text(heading, "report-small", title);
                Text(heading, "report-source-amount", Number(sectionTotal) + "   " + Percent(sectionTotal, total)).AddToClassList("t-num");
                var stack = Child(summary, "report-bar"); stack.AddToClassList("report-damage-stack");
                foreach (var s in list)
                {
                    var segment = Child(stack, "report-damage-segment");
                    segment.style.width = Length.Percent(total > 0 ? s.Amount / total * 100 : 0);
                    segment.style.backgroundColor = SourceColor(s);
                    segment.tooltip = SourceName(s) + " · " + Number(s.Amount);
                }
                summary.RegisterCallback<PointerEnterEvent>(e =>
                {
                    if (MobileInputMode.Enabled) return;
                    // Clears the shared tooltip's earlier rows but keeps children with the k-face
                    // or k-edge classes. It then lists up to six sources for this section.
                    foreach (var child in _sourceTooltip.Children()
                        .Where(x => !x.ClassListContains("k-face") && !x.ClassListContains("k-edge")).ToArray())
                        child.RemoveFromHierarchy();
                    Text(_sourceTooltip, "report-tooltip-title", title);
                    foreach (var s in list.Take(6)) SourceRow(_sourceTooltip, s, total);
                    if (list.Length == 0) Text(_sourceTooltip, "report-note", "No damage recorded.");
                    if (list.Length > 6) Text(_sourceTooltip, "report-note", "Select this bar to inspect all " + list.Length + " sources.");
                    _sourceTooltip.style.display = DisplayStyle.Flex;
                    _sourceTooltip.BringToFront();
                    PositionSourceTooltip(e.position);
                });
                summary.RegisterCallback<PointerMoveEvent>(e => PositionSourceTooltip(e.position));
                summary.RegisterCallback<PointerLeaveEvent>(_ => _sourceTooltip.style.display = DisplayStyle.None);
                content.Add(summary);
            }
            content.tooltip = "Hover for exact sources. Select a bar to keep its breakdown open.";
            // The detail drill-down was created before its sibling summaries; draw it last so it can
            // cover them after selection instead of being hidden underneath.
            detail.BringToFront();
        }

        void PositionSourceTooltip(Vector2 point)
        {
            // Offset 14 px from the pointer and kept 8 px inside the view, with 330 px on the
            // right and 360 px at the bottom kept clear. Example: view width 1000 and pointer x
            // 900 give 914, clamped to 670.
            var local = this.WorldToLocal(point);
            _sourceTooltip.style.left = Mathf.Clamp(local.x + 14f, 8f, Mathf.Max(8f, resolvedStyle.width - 330f));
            _sourceTooltip.style.top = Mathf.Clamp(local.y + 14f, 8f, Mathf.Max(8f, resolvedStyle.height - 360f));
        }

        /// <summary>
        /// Merges sources that share a display name, summing their amounts and keeping the first
        /// one's other fields. The result is sorted by amount, highest first.
        /// </summary>
        static RunReportSource[] GroupSources(IEnumerable<RunReportSource> sources) =>
            sources.GroupBy(SourceName)
                .Select(g => { var first = g.First(); return new RunReportSource { Section = first.Section, Ability = first.Ability, Element = first.Element, Reaction = first.Reaction, Spread = first.Spread, Amount = g.Sum(s => s.Amount) }; })
                .OrderByDescending(s => s.Amount).ToArray();

        /// <summary>
        /// One decimal at most, with invariant formatting. Example: 1 of 3 gives "33.3%". A total
        /// of zero or below gives "0%".
        /// </summary>
        static string Percent(float amount, float total) => (total > 0 ? amount / total * 100f : 0f).ToString("0.#", CultureInfo.InvariantCulture) + "%";
        /// <summary>
        /// Reactions are coloured by reaction kind. Every other section uses the element.
        /// </summary>
        static Color SourceColor(RunReportSource source) => source.Section switch
        {
            1 => ElementPalette.Ink((ReactedState)source.Reaction),
            _ => ElementPalette.Ink((Element)source.Element),
        };
        void SourceRow(VisualElement parent, RunReportSource source, float total, Action inspect = null, string inspectLabel = null)
        {
            VisualElement row = inspect == null ? new VisualElement() : new Button(inspect);
            parent.Add(row);
            row.AddToClassList("report-skill-source"); if (inspect != null) row.AddToClassList("report-source-link");
            row.tooltip = SourceName(source) + " · " + Number(source.Amount) + " damage · " + Percent(source.Amount, total) + (inspect == null ? "" : " · " + (inspectLabel ?? "Inspect build"));
            var icon = Child(row, "report-source-icon");
            // Direct hits use the ability art for their element. Statuses use the same Burning,
            // Detonated and Chilled mapping as BuildDamageRow.
            Sprite spellIcon = source.Section == 0 && _abilities != null
                ? _abilities.For(AbilityIcons.Art((AbilityId)source.Ability, (Element)source.Element))
                : source.Section == 2 && _statuses != null
                    ? _statuses.For(source.Element == 0 ? StatusVisual.Burning : source.Element == 3 ? StatusVisual.Detonated : StatusVisual.Chilled)
                    : null;
            if (spellIcon != null) icon.style.backgroundImage = new StyleBackground(spellIcon);
            else Text(icon, "report-source-glyph", SourceName(source).Substring(0, 1)).style.color = SourceColor(source);
            var words = Child(row, "report-source-words");
            var titleLine = Child(words, "report-damage-heading");
            Text(titleLine, "report-source-name", source.Section == 0 && source.Ability != 0 ? BuildText.AbilityName((AbilityId)source.Ability) : SourceName(source));
            Text(titleLine, "report-source-amount", Number(source.Amount)).AddToClassList("t-num");
            var kindLine = Child(words, "report-damage-heading");
            Text(kindLine, "report-source-kind", source.Section == 1 ? "Elemental reaction" : ((Element)source.Element) + (source.Section == 0 ? " · Direct" : " · Status"));
            Text(kindLine, "report-source-share", Percent(source.Amount, total));
            Bar(words, total > 0 ? source.Amount / total : 0, SourceColor(source));
        }

        /// <summary>
        /// Display name and grouping key. Reactions use the reaction name. Statuses use "Shock
        /// spread", "Burn" (element 0), "Volatile" (element 3), or "&lt;element&gt; status". Direct
        /// hits use "ability · element", or just the element when there is no ability.
        /// </summary>
        static string SourceName(RunReportSource source) => source.Section switch
        {
            1 => ((ReactedState)source.Reaction).ToString(),
            2 => source.Spread ? "Shock spread" : source.Element == 0 ? "Burn" : source.Element == 3 ? "Volatile" : ((Element)source.Element) + " status",
            _ => (source.Ability != 0 ? BuildText.AbilityName((AbilityId)source.Ability) + " · " : "") + ((Element)source.Element),
        };

        // ---- status durations applied (Team tab; inset in a player build) ----
        void Statuses(VisualElement parent, IEnumerable<RunReportPlayer> players, bool inset = false)
        {
            // An inset version sits inside a build card under a small heading. Otherwise it
            // becomes its own titled card.
            var card = inset ? Child(parent, "report-build-status") : Card(parent, "Status durations");
            if (inset) Text(card, "report-build-heading", "Status durations applied");
            card.AddToClassList("report-status-card");
            Text(card, "report-note", "Time applied to enemies · seconds summed across affected enemies");
            card.tooltip = "One enemy chilled for 4 seconds contributes 4 enemy-seconds; three contribute 12. Each interval is counted once. Credit uses the status applier; unknown owners remain unattributed. Overlapping Burns credit one active owner.";
            var row = Child(card, "report-statuses");
            row.RegisterCallback<GeometryChangedEvent>(e =>
            {
                // Columns are about 155 px wide, from 1 up to 3, or up to 5 when inset. Example: a
                // 500 px row gives 3 columns at 33.3% width each.
                int columns = Mathf.Clamp(Mathf.FloorToInt(e.newRect.width / 155f), 1, inset ? 5 : 3);
                foreach (var child in row.Children())
                    if (child.ClassListContains("report-status-duration"))
                        child.style.width = Length.Percent(100f / columns);
            });
            var totals = new Dictionary<int, float>();
            // Sums status seconds across players per status index, starting at index 1 and taking
            // only positive values. The result is listed with the longest total first.
            foreach (var p in players) for (int i = 1; i < (p.StatusSeconds?.Length ?? 0); i++)
                    if (p.StatusSeconds[i] > 0) totals[i] = totals.TryGetValue(i, out var old) ? old + p.StatusSeconds[i] : p.StatusSeconds[i];
            foreach (var pair in totals.OrderByDescending(p => p.Value))
            {
                var item = Child(row, "report-status-duration");
                var kind = (StatusKind)pair.Key;
                // Volatile and Brittle have fixed icons. Every other kind is mapped by
                // EnemyStatusLook.
                var visual = kind == StatusKind.Volatile ? StatusVisual.Erupting
                    : kind == StatusKind.Brittle ? StatusVisual.Vulnerable : EnemyStatusLook.FromApplied(kind);
                if (_statuses != null) Icon(item, "report-status-icon", _statuses.For(visual));
                var words = Child(item, "report-status-words");
                Text(words, "report-status-name", kind.ToString());
                Text(words, "report-status-value", pair.Value.ToString("0.0", CultureInfo.InvariantCulture) + " s").AddToClassList("t-num");
            }
            if (totals.Count == 0) Text(row, "report-note", "No applied status time recorded.");
        }

        static VisualElement Card(VisualElement parent, string title)
        {
            var card = Kit.Card("report-card");
            parent.Add(card);
            Text(card, "report-section-title", title).AddToClassList("t-display");
            return card;
        }

        static void Metric(VisualElement parent, string label, string value)
        {
            var metric = Child(parent, "report-metric");
            Text(metric, "report-eyebrow", label);
            Text(metric, "report-metric-value", value).AddToClassList("t-num");
        }

        static void Bar(VisualElement parent, float fraction, Color tone)
        {
            var track = Child(Child(parent, "report-bar"), "report-bar-fill");
            // The fraction is clamped to 0..1, so overshoot or negative input never overflows the
            // track.
            track.style.width = Length.Percent(Mathf.Clamp01(fraction) * 100f);
            track.style.backgroundColor = tone;
        }

        void ConfigureTouch()
        {
            // Exactly one of the two density classes is on, depending on the input mode.
            EnableInClassList("report-touch", MobileInputMode.Enabled);
            EnableInClassList("report-dense", !MobileInputMode.Enabled);
        }

        void FitReportHeader(float height)
        {
            // On touch screens shorter than 460 px the header moves into the scroll so it scrolls
            // away. Otherwise it returns to the top of Body. A height of 0 before layout keeps it
            // in Body. Combat layout reads the header's parent to size and scroll the chart.
            if (MobileInputMode.Enabled && height > 0 && height < 460)
            {
                if (_header.parent != _scroll.contentContainer)
                    _scroll.Insert(0, _header);
            }
            else if (_header.parent != Body)
                Body.Insert(0, _header);
        }

        /// <summary>
        /// Last applied safe area and parent size. FitTouchSafeArea uses them to skip unchanged
        /// ticks.
        /// </summary>
        Rect _touchSafeBounds;
        Vector2 _touchParentSize;
        bool _touchFitApplied;

        void FitTouchSafeArea()
        {
            // Leaving touch mode clears the insets once. Later ticks return straight away.
            if (!MobileInputMode.Enabled)
            {
                if (!_touchFitApplied) return;
                style.left = style.right = style.top = style.bottom = StyleKeyword.Null;
                _touchFitApplied = false;
                return;
            }
            if (parent == null) return;
            var size = parent.layout.size;
            // No insets are applied until the parent has a real size.
            if (size.x <= 0 || size.y <= 0) return;
            var window = new Vector2(Screen.width, Screen.height);
            var bounds = MobileControls.SafeAreaBounds(MobileControls.DeviceSafeArea, size, window);
            if (_touchFitApplied && bounds == _touchSafeBounds && size == _touchParentSize) return;
            _touchFitApplied = true;
            _touchSafeBounds = bounds;
            _touchParentSize = size;
            // Insets the view to the device safe area plus a 12 px margin. Example: a 1000 px wide
            // parent with bounds from x 40 to x 960 gives left 52 and right 52.
            style.left = Mathf.Max(0f, bounds.xMin) + 12f;
            style.right = Mathf.Max(0f, size.x - bounds.xMax) + 12f;
            style.top = Mathf.Max(0f, bounds.yMin) + 12f;
            style.bottom = Mathf.Max(0f, size.y - bounds.yMax) + 12f;
        }

        static string SlotLabel(int slot)
            => MobileInputMode.Enabled ? (slot == 0 ? "Attack" : "Skill " + slot) : KeyNames.Slot(slot);
        /// <summary>
        /// The ultimate reports its facet name. Other spells list their facet names without tiers.
        /// A player or build that is missing gives an empty string.
        /// </summary>
        string RecordedFacet(RunReportPlayer player, AbilityId ability)
        {
            var build = player?.Build;
            if (build == null) return string.Empty;
            if (ability != AbilityId.None && RunReport.UltimateOf(_report, player, build) == ability)
                return SkillText.UltimateFacetName(ability, build.UltimateFacet);
            return string.Join(", ", build.KitFacets(ability).Select(f => CardText.FacetName(f.facet)));
        }
        /// <summary>
        /// Negatives show as 0. Whole numbers with invariant thousands separators, for example
        /// 12345.6 gives "12,346".
        /// </summary>
        internal static string Number(float value) => Math.Max(0f, value).ToString("N0", CultureInfo.InvariantCulture);
    }
}
