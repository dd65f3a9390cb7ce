/*
 * Shows two lists in one panel: up to ten expedition reports saved on this device, and the global
 * leaderboard fetched from the cloud. Refresh rebuilds the toolbar and the rows for the active
 * tab, and clicking a row opens its report in an overlay layer above the list. Each async
 * operation takes a fresh value of a shared request counter and drops its result if the counter
 * has moved on. A busy flag keeps a report load or an upload retry from starting while another
 * operation holds the panel.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>Recent expeditions saved on this device (up to ten) and the global leaderboard.
    /// Reports open in an overlay on top of the list.</summary>
    public sealed class RunArchiveView : ScreenPanel
    {
        const string BoardStatus = "Ranked by cleared floor, then room, then shortest duration. Every run is replay-verified.";
        const string LastViewedClass = "archive-row--last-viewed";
        readonly AbilityIcons _abilities;
        readonly RunIcons _icons;
        readonly StatusIcons _statuses;
        readonly Label _status, _description, _range;
        readonly VisualElement _rows, _toolbar, _filters, _pages;
        readonly KitButton _refresh, _retry;
        readonly VisualElement _viewerLayer;
        (bool Global, string Id) _lastViewed;
        bool _global;
        /// <summary>
        /// Set while an operation holds the panel; Load and RetryPending return at once while it is
        /// true.
        /// </summary>
        bool _busy;
        /// <summary>
        /// Request counter: Refresh, Load, RetryPending and Hide each increment it, and an awaited
        /// result is applied only if its captured value still equals the counter.
        /// </summary>
        int _request;

        public event Action Closed;

        public RunArchiveView(AbilityIcons abilities, RunIcons icons, StatusIcons statuses = null) : base("Expedition ledger")
        {
            _abilities = abilities; _icons = icons; _statuses = statuses;
            name = "run-archive";
            AddToClassList("run-report"); AddToClassList("run-archive");
            EnableInClassList("archive-touch", MobileInputMode.Enabled);
            // Adds the compact class while the panel is narrower than 1100 px, and removes it
            // again once the panel is wider.
            RegisterCallback<GeometryChangedEvent>(e => EnableInClassList("archive-compact", e.newRect.width < 1100f));
            Footer.style.display = DisplayStyle.None; Corner.style.display = DisplayStyle.None;
            _description = Text(Body, "archive-description"); _toolbar = Child(Body, "archive-tabs");
            var controls = Child(Body, "archive-controls");
            _filters = Child(controls, "archive-filters");
            _refresh = Kit.Button("Refresh", Refresh); _refresh.AddToClassList("archive-refresh"); controls.Add(_refresh);

            var columns = Child(Body, "archive-table-head");
            Cell(columns, "archive-rank", "#"); Cell(columns, "archive-party", "Expedition party");
            Cell(columns, "archive-date", "Finished (local)"); Cell(columns, "archive-progress", "Deepest clear");
            Cell(columns, "archive-duration", "Duration"); Cell(columns, "archive-open", "Report");
            var scroll = new ScrollView(); scroll.AddToClassList("report-scroll"); Body.Add(scroll);
            scroll.AddToClassList("archive-scroll");
            _rows = Child(scroll, "archive-rows");
            // Keeps the header as wide as the row container, so the column headings line up with
            // the rows inside the scroll view.
            _rows.RegisterCallback<GeometryChangedEvent>(e => columns.style.width = e.newRect.width);
            var bottom = Child(Body, "archive-bottom"); _range = Text(bottom, "archive-range"); _pages = Child(bottom, "archive-pages");
            var footer = Child(Body, "archive-footer"); _status = Text(footer, "archive-status");
            _retry = Kit.Button("Retry uploads", RetryPending); footer.Add(_retry);
            footer.Add(Kit.Button("Close ledger", () => Closed?.Invoke(), true));

            _viewerLayer = new VisualElement { name = "archive-report-layer" };
            // The negative offsets make the report layer reach 20 px past each edge of the panel.
            _viewerLayer.style.position = Position.Absolute; _viewerLayer.style.left = _viewerLayer.style.right = _viewerLayer.style.top = _viewerLayer.style.bottom = -20f;
            _viewerLayer.style.display = DisplayStyle.None;
            // Added as the last child, so UI Toolkit draws the overlay above the list.
            Add(_viewerLayer);
        }

        public void Open()
        {
            // Reads the mobile input mode again on each open, since it may have changed while the
            // panel was hidden.
            EnableInClassList("archive-touch", MobileInputMode.Enabled);
            style.display = DisplayStyle.Flex;
            _viewerLayer.style.display = DisplayStyle.None;
            Refresh();
        }

        public void Hide()
        {
            // Bumping the counter makes any fetch still in flight discard its result after the
            // panel is hidden, and clearing the flag lets the next Open start fresh.
            _request++;
            _busy = false;
            style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Rebuilt on every Refresh so that the active tab, the description, the filter note and
        /// the pending-upload count match the current mode.
        /// </summary>
        void Toolbar()
        {
            _toolbar.Clear();
            var recentTab = Kit.Button("Recent runs", () => { _global = false; Refresh(); });
            recentTab.EnableInClassList("report-tab--active", !_global); _toolbar.Add(recentTab);
            var globalTab = Kit.Button("Global leaderboard", () => { _global = true; Refresh(); });
            globalTab.EnableInClassList("report-tab--active", _global); _toolbar.Add(globalTab);

            _filters.Clear();
            _description.text = _global
                ? "The top 100 replay-verified expeditions across all party sizes. Open a report to explore the builds behind the run."
                : "Your last 10 expeditions, saved on this device. Revisit a build, compare contributions and learn from each run.";
            Text(_filters, "archive-filter-note",
                _global ? "All party sizes · One shared ranking" : "Newest first · Full reports stored locally");
            // The retry button shows the pending count and is hidden when that count is zero.
            int pending = RunArchiveStore.Pending().Length;
            _retry.Text = "Retry uploads (" + pending + ")";
            _retry.style.display = pending > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }

        async void Refresh()
        {
            // Claims a new request id before clearing the rows, so any older fetch that finishes
            // later cannot add rows to this list.
            int request = ++_request; Toolbar(); _rows.Clear(); _pages.Clear(); _range.text = "";
            SetBusy(true); SetStatus("");
            try
            {
                // The local tab builds its rows synchronously. The verification check runs without
                // being awaited, and returning here still runs the finally block, which clears the
                // busy state.
                if (!_global) { LocalRows(); RefreshVerifying(request); return; }
                SetStatus("Loading the global leaderboard…");
                var rows = await RunArchiveCloud.Board();
                // Stops if the user switched tabs, reopened the panel or hid it while the board
                // was loading.
                if (request != _request) return;
                SetStatus(BoardStatus);
                // For example, 37 returned entries give "Ranks 1–37 · Top 100".
                _range.text = rows.Length == 0 ? "No ranked runs" : $"Ranks 1–{rows.Length} · Top 100";
                foreach (var entry in rows) BoardRow(entry);
                if (rows.Length == 0) Empty("An open place in the ledger", "Complete an expedition with 1–4 players to enter the global leaderboard.");
            }
            catch (Exception error)
            {
                // Only the current request may show the error, so a late failure cannot overwrite
                // a newer tab's status.
                if (request == _request)
                {
                    SetStatus(error.Message, true);
                    Empty("The leaderboard is unavailable", "Try Refresh in a moment, or open Recent runs to inspect your saved reports.");
                }
            }
            finally { if (request == _request) SetBusy(false); }
        }

        /// <summary>
        /// The row's click loads the full report from the cloud by id, because board entries carry
        /// only summary fields.
        /// </summary>
        public KitButton BoardRow(RunBoardEntry entry)
        {
            var id = entry.id;
            var row = Row(entry.rank, PartyNames(entry.party), entry.outcome + " · " + PartyName(entry.partySize), entry.clearedFloor, entry.clearedRoom,
                entry.elapsedTicks, entry.verifiedAt, () => Load(id), SeatTitles(entry.party));
            SetRowId(row, id);
            return row;
        }

        /// <summary>
        /// Keeps only seats whose title text is not empty and labels a blank name "Unknown".
        /// Returns null when no seat qualifies, so Row adds no extra note.
        /// </summary>
        static string SeatTitles(RunBoardSeat[] party)
        {
            var titles = (party ?? Array.Empty<RunBoardSeat>())
                .Where(seat => TitleText.Of(seat.title).Length > 0)
                .Select(seat => (string.IsNullOrWhiteSpace(seat.name) ? "Unknown" : seat.name) + " · " + TitleText.Of(seat.title))
                .ToArray();
            return titles.Length == 0 ? null : string.Join(", ", titles);
        }

        /// <summary>
        /// Rank is the position in the order the store returns, starting at 1. Also called after a
        /// verification pass changes any run's status.
        /// </summary>
        void LocalRows()
        {
            _rows.Clear();
            var reports = RunArchiveStore.List();
            int pending = RunArchiveStore.Pending().Length;
            _range.text = reports.Length + " / 10 recent runs";
            SetStatus(pending > 0 ? pending + " uploads waiting. Your reports are safe on this device." : "Saved on this device. Select a run to open the full report.");
            int rank = 0;
            foreach (var saved in reports)
            {
                // Lists only players with a positive id; other entries in the player list are left
                // out of the names.
                var names = string.Join(", ", (saved.Players ?? Array.Empty<RunReportPlayer>()).Where(p => p.PlayerId > 0).Select(p => p.Name));
                var service = RunArchiveStore.ServiceStatus(saved.RunId);
                // Incomplete reports always read "Partial report", whatever the service status
                // says.
                string verified = saved.Complete ? RunServiceWire.StatusText(service.status, service.reason, service.rank) : "Partial report";
                // Titles the run would earn are listed only while its upload status is "pending".
                string[] earns = service.status == "pending"
                    ? RunArchiveStore.Earns(saved.RunId).Select(TitleText.Of).Where(name => name.Length > 0).ToArray()
                    : Array.Empty<string>();
                // The duration is clamped at zero, so an end tick before the start tick shows 0
                // rather than a negative time.
                var row = Row(++rank, names, PartyName(saved.PartySize) + " · " + verified, saved.ClearedFloor, saved.ClearedRoom,
                    Math.Max(0, saved.EndTick - saved.StartTick), saved.EndedUtc, () => Inspect(saved, saved.RunId),
                    earns.Length > 0 ? "Achievements pending: " + string.Join(", ", earns) : null, pending: true);
                SetRowId(row, saved.RunId);
                // A rejected run with a reason shows that reason as its tooltip; every other run
                // shows the floor and room it reached.
                row.tooltip = service.status == "rejected" && !string.IsNullOrEmpty(service.reason) ? service.reason
                    : $"Reached Floor {saved.Floor}, Room {saved.Room}. Open full report.";
            }
            if (reports.Length == 0) Empty("Your story starts with a run", "Finish an expedition to save its team stats, builds and combat timeline here.");
        }

        /// <summary>
        /// Async void wrapper that catches and logs failures, so a failed verification check never
        /// escapes into Unity's context.
        /// </summary>
        async void RefreshVerifying(int request)
        {
            try { await RefreshVerifyingRuns(request); }
            catch (Exception error) { Debug.LogWarning("Could not refresh run verification: " + error.Message); }
        }

        async Task RefreshVerifyingRuns(int request)
        {
            // The predicate lets the upload helper stop early once a newer request has taken over.
            // The rows are rebuilt only if something changed and this request is still current.
            var changed = await RunArchiveUploads.RefreshVerifying(() => request != _request);
            if (changed && request == _request) LocalRows();
        }

        /// <summary>
        /// Blank names become "Unknown". Companions get a "(companion)" suffix, and guests get
        /// "(unconfirmed)" only when not confirmed.
        /// </summary>
        static string PartyNames(RunBoardSeat[] party) => string.Join(", ", (party ?? Array.Empty<RunBoardSeat>()).Select(seat =>
            (string.IsNullOrWhiteSpace(seat.name) ? "Unknown" : seat.name) + (seat.kind == "companion" ? " (companion)" : seat.kind == "guest" && !seat.confirmed ? " (unconfirmed)" : "")));

        /// <summary>
        /// Any size other than 1, 2 or 3, including 0 or 5, reads as "Four players".
        /// </summary>
        static string PartyName(int size) => size switch { 3 => "Trio", 2 => "Duo", 1 => "Solo", _ => "Four players" };

        static VisualElement Cell(VisualElement parent, string role, string title, string subtitle = null)
        {
            var cell = Child(parent, role); Text(cell, "archive-cell-title", title);
            if (subtitle != null) Text(cell, "archive-cell-note", subtitle);
            return cell;
        }

        /// <summary>
        /// Builds one clickable row and appends it to the list. The button's own label is hidden,
        /// and the cells inside carry the text.
        /// </summary>
        KitButton Row(int rank, string names, string note, int floor, int room, int ticks, string endedUtc, Action inspect, string extra = null, bool pending = false)
        {
            var button = Kit.Button("", inspect);
            button.AddToClassList("archive-row"); button.Label.style.display = DisplayStyle.None;
            // Podium styling applies only on the global board, for ranks 1 to 3.
            button.EnableInClassList("archive-row--podium", _global && rank <= 3);
            var line = Child(button, "archive-row-line");
            // The format pads to two digits: rank 7 shows "07", and 100 shows "100".
            Cell(line, "archive-rank", rank.ToString("00"));
            var party = Cell(line, "archive-party", string.IsNullOrWhiteSpace(names) ? "Unknown party" : names, note);
            party.tooltip = names;
            // The pending flag picks the note's class: local rows pass true for pending titles,
            // and board rows use the default for seat titles.
            if (extra != null) Text(party, "archive-cell-note", extra).AddToClassList(pending ? "archive-cell-pending" : "archive-cell-titles");
            var finished = LocalFinishTime(endedUtc);
            var finish = Cell(line, "archive-date", finished.Date, finished.Time); finish.tooltip = string.IsNullOrEmpty(endedUtc) ? "This older report has no recorded finish time." : "Your local timezone: " + TimeZoneInfo.Local.DisplayName;
            // A floor of 0 shows "No rooms cleared" with an empty room note.
            Cell(line, "archive-progress", floor > 0 ? "Floor " + floor : "No rooms cleared", floor > 0 ? "Room " + room : "");
            // Converts ticks to seconds by multiplying by Tuning.TickSeconds in SimScalar, then
            // formats the float.
            Cell(line, "archive-duration", RunSummaryModel.TimeText((float)((SimScalar)ticks * Tuning.TickSeconds)));
            var open = Cell(line, "archive-open", "Inspect report");
            // Every row carries this note; the last-viewed class toggled on the row button marks
            // the one it applies to.
            Text(open, "archive-cell-note", "Last viewed").AddToClassList("archive-last-viewed");
            _rows.Add(button);
            return button;
        }

        void SetRowId(KitButton row, string id)
        {
            row.userData = id;
            // Marks the row only when the stored last-viewed id belongs to the tab now shown, so a
            // run with the same id on the other tab is not marked.
            row.EnableInClassList(LastViewedClass, !string.IsNullOrEmpty(id) && _lastViewed.Global == _global && _lastViewed.Id == id);
        }

        /// <summary>
        /// AssumeUniversal reads a stamp that has no offset as UTC. A null, empty or unparsable
        /// string gives "—" and "Date unavailable". The zone parameter defaults to the local zone.
        /// </summary>
        internal static (string Date, string Time) LocalFinishTime(string utc, TimeZoneInfo zone = null)
        {
            if (!DateTimeOffset.TryParse(utc, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal,
                out var ended)) return ("—", "Date unavailable");

            // For example, 23:30 UTC in a UTC+2 zone shows as 01:30 on the following day's date.
            var local = TimeZoneInfo.ConvertTime(ended, zone ?? TimeZoneInfo.Local);
            return (
                local.ToString("dd MMM yyyy", System.Globalization.CultureInfo.CurrentCulture),
                local.ToString("HH:mm", System.Globalization.CultureInfo.CurrentCulture));
        }

        void Empty(string title, string description)
        {
            var box = Child(_rows, "archive-empty");
            Text(box, "report-subtitle", title); Text(box, "report-note", description);
        }

        void SetStatus(string text, bool error = false)
        {
            _status.text = text;
            _status.EnableInClassList("archive-status--error", error);
        }

        void SetBusy(bool busy)
        {
            _busy = busy;
            // Disabling the rows and pages stops clicks on rows while a load is in progress.
            _refresh.SetEnabled(!busy); _retry.SetEnabled(!busy); _rows.SetEnabled(!busy); _pages.SetEnabled(!busy);
        }

        async void Load(string id)
        {
            // Ignores the click while another operation holds the panel.
            if (_busy) return;
            int request = ++_request; SetBusy(true);
            try
            {
                SetStatus("Opening the full expedition report…");
                var prepared = await RunArchiveCloud.Load(id);
                // Opens the report only if no other request started while it was downloading.
                if (request == _request) Inspect(prepared.Report, id);
            }
            catch (Exception error) { if (request == _request) SetStatus("Could not open this report: " + error.Message, true); }
            finally { if (request == _request) SetBusy(false); }
        }

        void Inspect(RunReport report, string id)
        {
            // Replaces any report already open, so only one viewer exists at a time.
            _viewerLayer.Clear();
            var viewer = new RunReportView { style = { left = 0, right = 0, top = 0, bottom = 0 } };
            // Opens the report from the first player with a positive id, or id 0 if there is none.
            viewer.Show(report, report.Players?.FirstOrDefault(player => player.PlayerId > 0)?.PlayerId ?? 0, _abilities, _icons, historical: true, _statuses);
            // Return only hides the overlay; the list, the tab and the page under it stay as they
            // were.
            viewer.ReturnToHub += () => { _viewerLayer.Clear(); _viewerLayer.style.display = DisplayStyle.None; };
            _viewerLayer.Add(viewer);
            _viewerLayer.style.display = DisplayStyle.Flex;
            _lastViewed = (_global, id);
            // Moves the last-viewed mark to every row whose stored id matches, and clears it from
            // all others.
            foreach (var child in _rows.Children())
                child.EnableInClassList(LastViewedClass, !string.IsNullOrEmpty(id) && child.userData as string == id);
            // Leaderboard inspection deliberately leaves the mode and page unchanged so Return resumes.
            if (_global) SetStatus(BoardStatus);
        }

        async void RetryPending()
        {
            if (_busy) return;
            // Sets the flag directly without SetBusy, so the controls stay enabled; the flag still
            // blocks Load and a second retry.
            _busy = true; int request = ++_request;
            try
            {
                var result = await RunArchiveUploads.Drain(() => request != _request,
                    text => { if (request == _request) _status.text = text; });
                int uploaded = result.uploaded, retained = result.rejected, remaining = result.retry;
                if (request == _request)
                {
                    // Refresh claims a newer request id, so the finally below no longer matches
                    // and Refresh's own finally clears the busy flag instead.
                    Refresh();
                    // Written after Refresh so the upload summary replaces the status text Refresh
                    // has just set.
                    _status.text = $"{uploaded} uploaded · {retained} retained locally · {remaining} pending retry";
                }
            }
            catch (Exception error) { if (request == _request) _status.text = "Upload pending: " + error.Message; }
            finally { if (request == _request) _busy = false; }
        }
    }
}
