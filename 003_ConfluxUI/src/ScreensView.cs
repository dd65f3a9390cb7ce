using System;
using Conflux.Game;
using Conflux.Sim;
using Conflux.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>
    /// The run's full-screen surfaces — the skill tree and the zone screens — as one UI Toolkit layer.
    ///
    /// Which screen is up comes from the runner's screen flow, so this view never guesses: it just paints that
    /// state. It shows the latest snapshot the loop holds and hands picks back to the runner, which queues the
    /// real command.
    ///
    /// [DefaultExecutionOrder] runs it after the loop has advanced, so the screen paints what the simulation did
    /// this frame — it notices when a run has ended and brings the summary up on its own.
    /// </summary>
    [DefaultExecutionOrder(200)]
    [RequireComponent(typeof(UIDocument))]
    public sealed class ScreensView : MonoBehaviour
    {
        const float MessageSeconds = 3f;

        /// <summary>The hub scene — kept a constant so nothing reaches for a magic string.</summary>
        public const string HubSceneName = "Hub";

        [SerializeField] SimRunner _runner;
        [SerializeField] AbilityIcons _abilityIcons;
        [SerializeField] RunIcons _runIcons;
        [SerializeField] StatusIcons _statusIcons;
        [SerializeField] UnityEngine.UIElements.StyleSheet _style;

        VisualElement _root;
        VisualElement _version;
        VisualElement _summaryVeil;
        VisualElement _backdrop;
        InteractableMarker _marker;
        VisualElement _markerLayer;
        HudView _hud;
        (int floor, int room)? _shopUsed;
        (RunState run, int floor, int room)? _glowLookedFor;
        Camera _camera;

        bool _treeOpenedThisRun;

        /// <summary>The run the tree plan belongs to; a new or finished run clears it.</summary>
        RunState _planRun;

        /// <summary>The tree's planned picks, shared with the tree screen.</summary>
        public TreePlan Plan { get; } = new TreePlan();

        /// <summary>The card previews' sandboxes, one per card.</summary>
        readonly PreviewSandbox[] _previews = new PreviewSandbox[3];

        /// <summary>True while the tree hides the world behind it.</summary>
        bool _worldHidden;

        /// <summary>A live run's report, recorded as it plays; null until a run is being recorded.</summary>
        RunReportRecorder _recorder;
        GameLoop _recordLoop;
        RunState _recordRun;

        /// <summary>The Hub's preview run, for browsing the chosen class's tree.</summary>
        RunState _browse;

        public AbilityIcons AbilityIcons => _abilityIcons;

        /// <summary>Where the service marker's badge is pinned on screen, if it is.</summary>
        internal Rect? PinnedServiceBounds =>
            isActiveAndEnabled && _marker != null && _marker.BadgePin.TryGetPinnedBounds(out var bounds) ? bounds : (Rect?)null;

        public TreeScreen Tree { get; private set; }
        public AbilityIcons AbilityArt => _abilityIcons;
        public StatusIcons StatusArt => _statusIcons;
        public ShopScreen Shop { get; private set; }
        public SpawnerScreen Spawner { get; private set; }
        public RackScreen Rack { get; private set; }
        public KitBenchScreen Bench { get; private set; }
        public RunReportView Summary { get; private set; }
        public CardScreen Cards { get; private set; }

        /// A live run's finished report — the figures already chosen and checkpointed — or null mid-run.
        RunReport _report;
        bool _authorityReportShown;
        VisualElement _authorityReportCard;
        Label _authorityReportWaiting;
        KitButton _authorityReportContinue;
        System.Func<bool> _claim;

        /// <summary>Builds the layer's roots — screens, the tree's backdrop, the marker layer and the summary veil.</summary>
        void OnEnable()
        {
            var host = GetComponent<UIDocument>().rootVisualElement;
            if (_style != null && !host.styleSheets.Contains(_style)) host.styleSheets.Add(_style);

            _root = new VisualElement { name = "screens", pickingMode = PickingMode.Ignore };
            _root.AddToClassList("screens-root");
            UiLayers.Add(host, _root, UiLayer.Screens);

            _backdrop = new VisualElement { name = "tree-backdrop", pickingMode = PickingMode.Ignore };
            _backdrop.AddToClassList("screen-veil");
            _backdrop.AddToClassList("tree-backdrop");
            _backdrop.AddToClassList("motion");
            _backdrop.style.display = DisplayStyle.None;
            UiLayers.Add(host, _backdrop, UiLayer.Backdrop);

            _markerLayer = new VisualElement { name = "service-marker-layer", pickingMode = PickingMode.Ignore };
            _markerLayer.style.position = Position.Absolute;
            _markerLayer.style.left = 0f;
            _markerLayer.style.top = 0f;
            _markerLayer.style.right = 0f;
            _markerLayer.style.bottom = 0f;
            UiLayers.Add(host, _markerLayer, UiLayer.StationLabels);
            _marker = new InteractableMarker(transform, _markerLayer, null);

            _summaryVeil = new VisualElement();
            _summaryVeil.AddToClassList("screen-veil");
            _summaryVeil.AddToClassList("motion");
            _summaryVeil.RegisterCallback<PointerDownEvent>(_ => Summary?.Unpin());
            _summaryVeil.style.display = DisplayStyle.None;
            _root.Add(_summaryVeil);

            _version = VersionLabel.New();
            _root.Add(_version);

            if (_claim == null) _claim = ClaimCancel;
            if (_runner != null) _runner.ClaimCancel = _claim;
        }

        /// <summary>Lets a cancel press end a tree drag or unpin the summary before it does anything else.</summary>
        bool ClaimCancel()
        {
            if (_runner == null) return false;
            var screen = _runner.Screens.Current;
            if (screen == RunScreen.Tree && Tree != null)
            {
                bool dragging = Tree.Dragging;
                Tree.CancelPointerInteractions();
                return dragging;
            }
            return screen == RunScreen.Summary && Summary != null && Summary.Unpin();
        }

        /// <summary>Tears the layer down, giving back the cancel claim only if it is still the one hanging there.</summary>
        void OnDisable()
        {
            EndPreviews();
            _recorder?.Dispose();
            _recorder = null;
            _recordLoop = null;
            _recordRun = null;
            if (_runner != null && _runner.ClaimCancel == _claim) _runner.ClaimCancel = null;
            if (_worldHidden) UiLayers.ShowWorld(_root?.parent, true);
            _worldHidden = false;
            _root?.RemoveFromHierarchy(); _root = null;
            _backdrop?.RemoveFromHierarchy(); _backdrop = null;
            _marker?.Dispose(); _marker = null;
            _markerLayer?.RemoveFromHierarchy(); _markerLayer = null;
            _summaryVeil = null;
            Tree = null; Shop = null; Spawner = null; Rack = null; Bench = null; Summary = null;
            _authorityReportShown = false;
            _authorityReportCard = null;
            _authorityReportWaiting = null;
            _authorityReportContinue = null;
            // Reset to a value no real screen has, so the next LateUpdate sees a change and runs
            // Opened for whatever screen is current.
            _shown = (RunScreen)(-1);
        }

        /// <summary>
        /// Builds the report recorder for a live run — once per run. A run under an authority records nothing
        /// here; its report comes from the runner.
        /// </summary>
        void Start() => EnsureRecorder();

        void EnsureRecorder()
        {
            var loop = _runner != null ? _runner.Loop : null;
            var run = loop?.World.Run;
            if (run == null || _runner.Mode != SceneMode.Run) return;
            // The pair of loop and run identifies a recording; the same run in the same loop keeps
            // its recorder, and a new loop or new run replaces it.
            if (ReferenceEquals(loop, _recordLoop) && ReferenceEquals(run, _recordRun)) return;
            // A restart recorded a different run: dispose the old recorder before replacing it.
            _recorder?.Dispose();
            // Clearing _report here lets the new run record its own ending; the shop visit of the
            // old run also must not mark the new run's shop as spent.
            _recordLoop = loop; _recordRun = run; _report = null;
            _shopUsed = null;
            // A run id from the runner is reused when present; otherwise a fresh 32-hex-digit id
            // without dashes is made, one per recorder.
            _recorder = (_runner.UsesAuthority || !RunReportRecorder.CanRecord(run)) ? null
                : new RunReportRecorder(loop, GameVersion.Current, _runner.RunRecordingId ?? System.Guid.NewGuid().ToString("N"), PlayerNames.For);
        }

        /// <summary>Saves the finished report, then — while it is still pending — uploads it.</summary>
        async void SaveReport(RunReport report, RunArchiveUpload upload, int claimActor = 0)
        {
            try
            {
                // A joining member reports under the actor it claims; everyone else reports as themselves.
                int localActor = upload == RunArchiveUpload.Claim ? claimActor
                    : _runner.UsesAuthority ? _runner.AuthoritySummaryActor : _runner.PlayerId;
                string playerName = PlayerAchievements.Title;
                RunArchiveStore.Save(report, upload, claimActor, playerName, PlayerAchievements.PendingEarns(report, localActor));
                // Only a report still pending goes on to the service.
                var (accepted, _, _) = RunArchiveStore.ServiceStatus(report.RunId);
                Summary?.SetArchiveStatus(accepted == "pending" ? "Saved locally · Uploading for verification…" : "Saved to the hub expedition ledger");
                // Any status other than "pending" means the store already holds a decision for
                // this run, and sending again would duplicate it.
                if (accepted != "pending") return;
                RunServiceStatus result = upload == RunArchiveUpload.Claim
                    ? await RunArchiveCloud.Claim(report.RunId, claimActor, playerName)
                    : await RunArchiveCloud.Upload(report, playerName);
                RunArchiveStore.MarkStatus(report.RunId, result.status, result.reason, result.rank);
                RunArchiveStore.MarkUploaded(report.RunId);
                AchievementSync.NoteStatus(result.status);
                // A report from an earlier run may finish uploading after a newer one is shown;
                // only the report still on screen gets its status line updated.
                if (ReferenceEquals(report, _report))
                    Summary?.SetArchiveStatus("Saved locally · " + RunServiceWire.StatusText(result.status, result.reason, result.rank));
            }
            catch (RunArchiveRejectedException e)
            {
                // A permanent verifier decision is recorded so it is never resent automatically.
                try { RunArchiveStore.MarkRejected(report.RunId, e.Message); } catch (Exception) { }
                // Same guard as above: a late rejection of an older report never overwrites the
                // current summary's status.
                if (ReferenceEquals(report, _report))
                    Summary?.SetArchiveStatus("Saved locally · Global archive: " + e.Message);
            }
            catch (Exception e)
            {
                if (ReferenceEquals(report, _report))
                    Summary?.SetArchiveStatus("Archive: " + e.Message + " · Return to hub is available.");
            }
        }

        /// <summary>The screen the view last painted — an open drives it once, a close restores the world.</summary>
        RunScreen _shown = (RunScreen)(-1);

        /// <summary>
        /// Draws the whole screen stack from what just happened in the sim: the open panel, the shop/zone state,
        /// the end-of-run summary, a refused pick, the room's service marker. Runs after the loop has
        /// advanced, so everything painted describes the one sim tick the rest of the HUD is describing.
        /// </summary>
        void LateUpdate()
        {
            var loop = _runner != null ? _runner.Loop : null;
            var run = loop?.World.Run;
            // OnDisable sets _root to null, so a disabled-then-reenabled view paints nothing until
            // OnEnable has rebuilt the roots.
            if (_root == null) return;                 // not built yet

            if (_version != null)
                _version.style.display = _runner != null && _runner.Screens.Current != RunScreen.None
                    && _runner.Overlays.Menu.Page == MenuPage.Settings ? DisplayStyle.Flex : DisplayStyle.None;

            MobileControls.FitGameplay(_root, MobileInputMode.Enabled);

            // An authority run's summary comes from the runner, not from a local run.
            if (_runner != null && _runner.AuthoritySummaryVisible)
            {
                // Preview audio is muted on every path that leaves the card screen's painting, so
                // a sandbox never keeps playing under another surface.
                MutePreviews();
                ShowAuthoritySummary();
                return;
            }

            if (run == null)
            {
                // No typed run state: this is the main menu scene (or the instant before the loop exists).
                MutePreviews();
                // A summary left up when the run disappears is hidden and _shown is moved to
                // Closed, so a later run's summary still counts as a change and opens.
                if (_shown == RunScreen.Summary)
                {
                    _summaryVeil.style.display = DisplayStyle.None;               // the menu's veil takes over
                    if (Summary != null) Summary.style.display = DisplayStyle.None;
                    if (_authorityReportCard != null) _authorityReportCard.style.display = DisplayStyle.None;
                    _shown = RunScreen.None;
                }
                // In the Hub the loop has no run, so the tree browses a preview of the chosen class.
                if (loop != null && _runner.Mode == SceneMode.Hub) BrowseInTheHub(loop);
                return;
            }
            EnsureRecorder();
            // Record the run's ending the first frame the run state is over, while the loop still holds the
            // run: the figures are fixed there (see RunReportRecorder). _report doubles as "already recorded".
            if (RunReportRecorder.CanRecord(run) && run.Over && _report == null && (_recorder != null || _runner.UsesAuthority))
            {
                _report = _runner.UsesAuthority ? _runner.AuthorityReport : _recorder.Report;
                if (_report != null)
                {
                    // Ranked eligibility needs a complete, non-practice run on a build the cloud
                    // accepts; anything else is saved locally only.
                    _report.RankedEligible = _report.Complete && run.Practice == null && RunArchiveCloud.AllowsBuild;
                    // Only one member claims a ranked run first: solo, or the party's host, and
                    // never a spectator.
                    bool firstClaim = _report.RankedEligible
                        && (RunLaunch.Party == null || RunLaunch.Party.IsHost)      // solo, or the party's host
                        && !_runner.Spectating;
                    SaveReport(_report, firstClaim ? RunArchiveUpload.Host : RunArchiveUpload.None);
                }
            }
            // A finished run clears the plan every frame, so planned picks can never survive into
            // the summary or the next run.
            if (!ReferenceEquals(run, _planRun) || run.Over) { Plan.Clear(); _planRun = run; }
            var member = run.For(_runner.PlayerId);
            var player = loop.World.FindPlayer(_runner.PlayerId);
            // With no member or player the frame stops while the run is live; once the run is over
            // it carries on so the summary can still appear.
            if (member == null || player == null) { if (run.Over == false) { MutePreviews(); return; } }

            Build(run);

            // Opening and closing are acted on only when the screen changes.
            var screen = _runner.Screens.Current;
            // Left runs for the old screen before Opened runs for the new one, so a closed panel's
            // leftovers are cleared before the next panel paints.
            if (screen != _shown)
            {
                Left(_shown);
                Opened(screen, run, member, player, loop.World.Tick);
                _shown = screen;
            }

            // With the tree open the world is hidden behind it; any other screen leaves it drawn.
            bool tree = screen == RunScreen.Tree;
            // ShowWorld is called only on a change, not every frame; _worldHidden mirrors what was
            // last asked.
            if (tree != _worldHidden)
            {
                UiLayers.ShowWorld(_root.parent, !tree);   // the camera this layer sits behind — wherever it is
                _worldHidden = tree;
            }

            _summaryVeil.style.display = screen == RunScreen.Summary ? DisplayStyle.Flex : DisplayStyle.None;
            _backdrop.style.display = screen == RunScreen.Tree ? DisplayStyle.Flex : DisplayStyle.None;
            Tree.style.display = screen == RunScreen.Tree ? DisplayStyle.Flex : DisplayStyle.None;
            Shop.style.display = screen == RunScreen.Shop ? DisplayStyle.Flex : DisplayStyle.None;
            Spawner.style.display = screen == RunScreen.Spawner ? DisplayStyle.Flex : DisplayStyle.None;
            Cards.style.display = screen == RunScreen.Cards ? DisplayStyle.Flex : DisplayStyle.None;
            // The card screen is repainted every frame, and its previews are rebuilt only when
            // PreviewKey changes.
            if (screen == RunScreen.Cards)
            {
                int cardsTier = UltimateRules.FacetTier(run);
                Cards.Show(member, member != null ? Kits.Pending(loop.World, member) : 0, cardsTier);
                DrivePreviews(member, cardsTier);
            }
            Rack.style.display = screen == RunScreen.Rack ? DisplayStyle.Flex : DisplayStyle.None;
            Bench.style.display = screen == RunScreen.Bench ? DisplayStyle.Flex : DisplayStyle.None;
            Summary.style.display = screen == RunScreen.Summary ? DisplayStyle.Flex : DisplayStyle.None;

            if (screen == RunScreen.Tree)
            {
                Tree.PointOwed = _runner.Screens.Owed == PickKind.Point;
                Tree.Show(loop.World, run, member, player);
            }
            else if (screen == RunScreen.Shop)         Shop.Show(member);
            else if (screen == RunScreen.Spawner)      Spawner.Show(loop.World);
            else if (screen == RunScreen.Rack)         Rack.Show(member);
            else if (screen == RunScreen.Bench && member != null) Bench.Show(member, UltimateRules.FacetTier(run, member));

            // A command the simulation refused arrives as an event rather than being guessed at here, so a
            // refusal can never be invented by the view.
            var now = Time.realtimeSinceStartup;
            var open = OpenPanel(screen);
            var events = loop.FrameEvents;
            for (int i = 0; i < events.Count; i++)
            {
                var e = events[i];
                // Only refusals for this player's own id are shown; a teammate's refused action
                // belongs on their screen.
                if (e.Type != SimEventType.ActionRefused || e.Subject != player?.Id) continue;
                var reason = (RefuseReason)e.Other;
                if (screen == RunScreen.Tree) Tree.Refused(reason, now);
                else if (screen == RunScreen.Cards) Cards.Refused();
                else open?.Message(TreeScreenModel.RefuseText(reason), now + MessageSeconds);
            }
            // Expire is given the same real-time clock the messages were stamped with, so a
            // message lasts MessageSeconds of wall time even while the sim is paused.
            open?.Expire(now);

            DriveMarker(run, member, player, screen);
        }

        /// <summary>
        /// Lets the Hub browse the chosen class's full skill tree, with no run behind it.
        /// </summary>
        void BrowseInTheHub(GameLoop loop)
        {
            var world = loop.World;
            var player = world.FindPlayer(_runner.PlayerId);
            // A HubClass of -1 means no class has been picked yet.
            if (player == null || player.HubClass == -1)
            {
                // The pick screen covers the Hub until one is made; a tree over it would plan a character the
                // player has not chosen.
                if (Tree != null && _shown == RunScreen.Tree)
                {
                    Left(_shown);
                    _shown = RunScreen.None;
                    _backdrop.style.display = DisplayStyle.None;
                    Tree.style.display = DisplayStyle.None;
                    UiLayers.ShowWorld(_root.parent, true);
                    _worldHidden = false;
                }
                return;
            }
            var chosen = (ClassId)player.HubClass;
            var member = _browse != null ? _browse.Players[0] : null;
            // The preview run is rebuilt only when the class or the player changes, so plans made
            // while browsing survive from frame to frame.
            if (member == null || member.Class != chosen || member.PlayerId != player.Id)
            {
                _browse = RunState.Preview(SkillTree.Full, player.Id, chosen);
                member = _browse.Players[0];
                Plan.Clear();                       // a planner open on the last character would otherwise carry over
                _treeOpenedThisRun = false;
            }
            Build(_browse);
            // BrowseOnly is set only when it is not already true, so the setter does not run every
            // frame.
            if (!Tree.BrowseOnly) Tree.BrowseOnly = true;

            // Only the tree opens in the Hub.
            var want = _runner.Screens.Current == RunScreen.Tree ? RunScreen.Tree : RunScreen.None;
            if (want != _shown)
            {
                Left(_shown);
                if (want == RunScreen.Tree) Opened(want, _browse, member, player, world.Tick);
                _shown = want;
            }
            bool tree = want == RunScreen.Tree;
            if (tree != _worldHidden)
            {
                UiLayers.ShowWorld(_root.parent, !tree);
                _worldHidden = tree;
            }
            _backdrop.style.display = tree ? DisplayStyle.Flex : DisplayStyle.None;
            Tree.style.display = tree ? DisplayStyle.Flex : DisplayStyle.None;
            if (tree) Tree.Show(world, _browse, member, player);
        }

        /// <summary>
        /// Places the room's service marker — shop or campfire — once the room is cleared and its beat shown,
        /// marked spent once the shop was visited or the member has rested.
        /// </summary>
        void DriveMarker(RunState run, RunPlayer member, PlayerState player, RunScreen current)
        {
            if (_marker == null) return;
            var service = Interactables.ServiceOf(run.Type);
            // The marker stays hidden until the room is cleared and the services beat has played,
            // so it never appears before that beat.
            if (service == Service.None || run.Over || run.Phase != RoomPhase.Cleared || !_runner.ClearBeats.Shown(ClearBeat.Service))
            {
                _marker.Hide();
                return;
            }
            if (_camera == null) _camera = Camera.main;
            if (_hud == null) _hud = GetComponent<HudView>();

            // The glow is looked for once per room while the marker has none.
            if (_marker.Glow == null)
            {
                // The look-up key includes the run reference, so the same floor and room in a new
                // run searches again.
                bool lookedHere = _glowLookedFor.HasValue && ReferenceEquals(_glowLookedFor.Value.run, run)
                    && _glowLookedFor.Value.floor == run.Floor && _glowLookedFor.Value.room == run.Room;
                if (!lookedHere)
                {
                    _glowLookedFor = (run, run.Floor, run.Room);
                    _marker.Glow = MarkerGlow();
                }
            }

            // The shop counts as used only in the room where it was entered; a rest is read from
            // the member's state, which the sim owns.
            bool used = service == Service.Rest ? member.Rested
                : _shopUsed.HasValue && _shopUsed.Value.floor == run.Floor && _shopUsed.Value.room == run.Room;
            var point = RunProps.PointOf(run);
            Vector2 half;
            var bounds = run.ServiceBounds;
            if (bounds.HasValue)
            {
                // Half extents come from the service's own bounds; for example, bounds of 4 by 2
                // give a half of (2, 1). Without bounds, the tuned stall or campfire size is used.
                var size = bounds.Value.Max - bounds.Value.Min;
                half = new Vector2((float)size.X, (float)size.Y) * 0.5f;
            }
            else
            {
                half = service == Service.Shop
                    ? new Vector2((float)Tuning.StallWidth, (float)Tuning.StallDepth) * 0.5f
                    : new Vector2((float)Tuning.CampfireWidth, (float)Tuning.CampfireDepth) * 0.5f;
            }

            string prompt = null;
            if (_runner.Prompt == service)
                prompt = service == Service.Rest ? Interactables.RestPrompt(player, member.Rested) : Interactables.Prompt("Shop");

            bool blocked = false;
            var blockers = _hud?.ServiceMarkerBlockers(out blocked);
            var safe = _hud != null ? _hud.SafeRect() : default(Rect);
            string readout = ServiceGateLook.Readout(_runner.Loop.World, PlayerNames.For);
            _marker.Show(_camera, point, half, _runner.ServicePoint, used ? MarkerState.Used : MarkerState.Ready,
                _runIcons?.For(run.Type), null, prompt, current == RunScreen.None, safe, blockers, null,
                1.6f, readout, blocked, 3.8f, 0.1f);
        }

        static Material MarkerGlow()
        {
            // FindAnyObjectByType searches the scene, which is why this runs at most once per room
            // rather than per frame.
            var map = UnityEngine.Object.FindAnyObjectByType<RoomView>();
            return map != null && map.Kit != null ? map.Kit.MarkerGlow : null;
        }

        ScreenPanel OpenPanel(RunScreen screen) => screen switch
        {
            RunScreen.Cards => Cards,
            RunScreen.Shop => Shop, RunScreen.Spawner => Spawner, RunScreen.Rack => Rack, RunScreen.Bench => Bench,
            RunScreen.Summary => Summary, _ => null,
        };

        /// <summary>A client has no local report while the host still owns the run archive decision.</summary>
        void ShowReportWait(bool unavailable, bool dismissed)
        {
            if (_authorityReportCard == null)
            {
                _authorityReportCard = Kit.Panel("report-delivery");
                var title = MenuKit.Text("report-delivery-title", "Expedition report");
                title.AddToClassList("t-display"); _authorityReportCard.Add(title);
                _authorityReportWaiting = MenuKit.Text("report-delivery-status", "");
                _authorityReportCard.Add(_authorityReportWaiting);
                _authorityReportContinue = Kit.Button("Return to hub", () => _runner.ReturnToHub());
                _authorityReportCard.Add(_authorityReportContinue);
                _root.Add(_authorityReportCard);
            }
            _authorityReportWaiting.text = dismissed ? "Joining the multiplayer hub…"
                : unavailable ? "The expedition report is unavailable. You can still return to the hub."
                : "Receiving the host’s expedition report…";
            // Return to hub appears only once the report is known to be unavailable; while it is
            // still arriving the player waits.
            _authorityReportContinue.style.display = unavailable ? DisplayStyle.Flex : DisplayStyle.None;
            // The dismissal is ONE request, so the button stays down once it has been taken.
            _authorityReportContinue.SetEnabled(!dismissed);
        }

        void ShowAuthoritySummary()
        {
            // Entering the authority summary runs Left for the old screen and clears the plan
            // once, at the moment the screen switches.
            if (_shown != RunScreen.Summary) { Left(_shown); Plan.Clear(); _shown = RunScreen.Summary; }
            _backdrop.style.display = DisplayStyle.None;
            if (_worldHidden) { UiLayers.ShowWorld(_root.parent, true); _worldHidden = false; }
            if (Tree != null) Tree.style.display = DisplayStyle.None;
            if (Shop != null) Shop.style.display = DisplayStyle.None;
            if (Spawner != null) Spawner.style.display = DisplayStyle.None;
            if (Rack != null) Rack.style.display = DisplayStyle.None;
            if (Bench != null) Bench.style.display = DisplayStyle.None;
            if (Cards != null) Cards.style.display = DisplayStyle.None;
            _summaryVeil.style.display = DisplayStyle.Flex;

            if (!_authorityReportShown)
            {
                var report = _runner.AuthorityReadingReport;
                // Until the host's report arrives the waiting card is shown and nothing is saved;
                // this branch repeats every frame until the report is there.
                if (report == null) { ShowReportWait(_runner.AuthorityReportUnavailable, _runner.AuthoritySummaryDismissed); return; }
                _authorityReportCard?.RemoveFromHierarchy(); _authorityReportCard = null;
                _authorityReportWaiting = null; _authorityReportContinue = null;
                // The summary may arrive before Build has ever run on this client, so it is
                // created here on demand.
                if (Summary == null) { Summary = new RunReportView(); Summary.ReturnToHub += _runner.ReturnToHub; _root.Add(Summary); }
                _report = report;
                // The practice check is not applied here, unlike the local path.
                _report.RankedEligible = _report.Complete && RunArchiveCloud.AllowsBuild;
                Summary.Show(report, _runner.AuthoritySummaryActor, _abilityIcons, _runIcons, false, _statusIcons);
                _authorityReportShown = true;
                bool canClaim = _report.RankedEligible && _runner.AuthorityHost && !_runner.Spectating;
                bool canNameUpload = _report.RankedEligible && _runner.UsesAuthority
                    && !_runner.AuthorityHost && !_runner.Spectating && RunServiceWire.ValidRunId(_report.RunId);
                // The host claims the run; any other member names its own actor on the run only
                // when the run id is valid.
                SaveReport(_report, canClaim ? RunArchiveUpload.Host : canNameUpload ? RunArchiveUpload.Claim : RunArchiveUpload.None,
                    canNameUpload ? _runner.AuthoritySummaryActor : 0);
            }
            Summary.style.display = DisplayStyle.Flex;
            // Show the readable finished-run state immediately, whether done becomes true before or after the
            // host's report has arrived.
            if (_runner.AuthoritySummaryDismissed) Summary.ShowHubJoining();
        }

        /// <summary>Builds the tree and the zone screens once.</summary>
        void Build(RunState run)
        {
            // Tree doubles as the built flag: every screen is created together, so one null check
            // covers all of them.
            if (Tree != null) return;

            Tree = new TreeScreen(run.Tree, _abilityIcons, _runIcons, Plan);
            Tree.style.display = DisplayStyle.None;
            Tree.Act += Queue;
            Tree.CloseRequested += () => _runner.Screens.Apply(ScreenInput.Cancel);
            _root.Add(Tree);
            // The graph MOVES with the screen — that is the whole opening — but the veil and the dots do not:
            // those stay exactly where the menu put them, so nothing else on screen changes while it is drawn.
            _backdrop.Add(Tree.Graph);

            Shop = new ShopScreen(_runIcons);
            // Picks go through the runner's queue; the screens never change sim state themselves.
            Shop.Act += a => _runner.Queue(a);
            Shop.CloseRequested += () => _runner.Screens.Apply(ScreenInput.Cancel);

            Spawner = new SpawnerScreen();
            Spawner.CloseRequested += () => _runner.Screens.Apply(ScreenInput.Cancel);
            Spawner.Act += a => _runner.Queue(a);

            Rack = new RackScreen(_runIcons);
            Rack.CloseRequested += () => _runner.Screens.Apply(ScreenInput.Cancel);
            Rack.Act += a => _runner.Queue(a);

            Bench = new KitBenchScreen(_abilityIcons);
            Bench.CloseRequested += () => _runner.Screens.Apply(ScreenInput.Cancel);
            Bench.TreeRequested += () => _runner.Screens.Apply(ScreenInput.Tree);
            Bench.Act += a => _runner.Queue(a);

            Summary = new RunReportView();
            Summary.ReturnToHub += _runner.ReturnToHub;

            Cards = new CardScreen(_abilityIcons, _runIcons);
            Cards.Act += a => _runner.Queue(a);
            Cards.CloseRequested += () => _runner.Screens.Apply(ScreenInput.Cancel);

            Tree.AddToClassList("motion"); Shop.AddToClassList("motion"); Spawner.AddToClassList("motion");
            Rack.AddToClassList("motion"); Bench.AddToClassList("motion"); Summary.AddToClassList("motion");
            Cards.AddToClassList("motion");
            foreach (var p in new ScreenPanel[] { Shop, Spawner, Rack, Bench, Summary, Cards })
            {
                p.style.display = DisplayStyle.None;
                _root.Add(p);
            }
        }

        /// Clears whatever the last open screen left behind, so reopening never shows stale state.
        void Left(RunScreen screen)
        {
            // Dropping the previews on leaving cards also sets _previewKey to 0, so reopening
            // rebuilds the sandboxes even for the same hand.
            if (screen == RunScreen.Cards) { EndPreviews(); Cards?.Reset(); }                    // a held card past its moment would linger
            if (screen == RunScreen.Bench) Bench?.HideTip();
            if (screen != RunScreen.Tree) return;
            Tree?.CancelPointerInteractions();
            if (Tree != null) Tree.ClearPlan();
            else Plan.Clear();
        }

        void DrivePreviews(RunPlayer member, int ultimateTier)
        {
            if (member == null) return;
            var mode = Cards.Mode;
            // PreviewKey keeps ranges apart: -1 is the skill pick, -10 and below are ultimate
            // picks, and the hand key is used for everything else.
            int key = PreviewKey(mode, member, ultimateTier);
            if (key != _previewKey)
            {
                EndPreviews();
                _previewKey = key;
                for (int i = 0; i < _previews.Length; i++)
                {
                    if (!TryStage(mode, member, i, ultimateTier, out var stage)) continue;
                    if (_previewRoot == null)
                    {
                        _previewRoot = new GameObject("Card previews");
                        _previewRoot.transform.SetParent(transform, false);
                    }
                    // Sandboxes are made lazily and then kept; End on leaving releases their stage
                    // but not the component.
                    if (_previews[i] == null) _previews[i] = _previewRoot.AddComponent<PreviewSandbox>();
                    Cards.SetPreview(i, _previews[i].Begin(stage));
                }
            }

            // Audio is a SELECTED card's voice: a new marquee hand starts with none, and each mouse card is
            // exclusive. Move ownership before calling the view's explicit Restart so an earlier voice cannot
            // complete one frame late and start again beside the newly selected card.
            bool mobile = MobileInputMode.Enabled;
            for (int i = 0; i < _previews.Length; i++)
                if (_previews[i] != null) _previews[i].Live = !mobile || i == Cards.Selection;
            int holder = PreviewAudio.AudibleCard(Cards.Selection, Cards.Locked, _previews.Length);
            for (int i = 0; i < _previews.Length; i++)
            {
                var sandbox = _previews[i];
                if (sandbox == null || sandbox.Texture == null) continue;
                sandbox.Audio ??= PreviewAudio.Create(sandbox);
                if (sandbox.Audio == null) continue;
                bool want = i == holder && !_runner.PresentationSuppressed;
                // Restart happens only on the frame a card gains the voice, so its clip starts
                // from the beginning rather than mid-play.
                if (want && !sandbox.Audio.Audible) sandbox.Restart();
                sandbox.Audio.Audible = want;
            }
        }

        void MutePreviews()
        {
            for (int i = 0; i < _previews.Length; i++)
            {
                if (_previews[i] != null && _previews[i].Audio != null) _previews[i].Audio.Audible = false;
            }
        }

        /// <summary>Dropping the whole sandbox group leaves the live world where it is.</summary>
        void EndPreviews()
        {
            for (int i = 0; i < _previews.Length; i++)
            {
                if (Cards != null) Cards.SetPreview(i, null);
                if (_previews[i] != null) _previews[i].End();
            }
            _previewKey = 0;
        }

        /// Whatever decides which stages a panel shows — a rebuild or a drop clears the lot.
        static int PreviewKey(PickKind mode, RunPlayer member, int ultimateTier)
        {
            return mode switch
            {
                PickKind.Ultimate => -1,
                PickKind.UltimateFacet => -(10 + (int)member.Ultimate * 3 + ultimateTier),
                _ => member.HandKey(),
            };
        }

        static bool TryStage(PickKind mode, RunPlayer member, int i, int ultimateTier, out PreviewStage stage)
        {
            stage = null;
            switch (mode)
            {
                case PickKind.Ultimate:
                    // The ultimate pick previews the first catalog ultimates, one per card, at tier
                    // 1; a catalog with fewer entries leaves later cards blank.
                    return i < UltimateCatalog.All.Length
                        && PreviewStage.TryForUltimate(member, UltimateCatalog.All[i], 0, out stage, 1);
                case PickKind.UltimateFacet:
                    // An ultimate facet pick shows only two cards, each previewing the next two facet
                    // steps.
                    return i < 2 && PreviewStage.TryForUltimate(member, member.Ultimate, i + 1, out stage, ultimateTier);
                default:
                    return PreviewStage.TryFor(member, in member.Hand[i], out stage);
            }
        }

        GameObject _previewRoot;
        int _previewKey;

        /// <summary>
        /// A panel has just come up: its entrance motion, the shop visit it records, and the tree's or the
        /// summary's first paint.
        /// </summary>
        void Opened(RunScreen screen, RunState run, RunPlayer member, PlayerState player, int tick)
        {
            var panel = screen == RunScreen.Tree ? (VisualElement)Tree : OpenPanel(screen);
            Motion.Enter(panel);

            // Paid once per entered shop visit — never per frame or per open.
            if (screen == RunScreen.Shop) _shopUsed = (run.Floor, run.Room);

            if (screen == RunScreen.Tree)
            {
                Motion.Enter(_backdrop);
                // The tree is told it is opening for the first time once per run or per browsed
                // character, since the flag is reset only when the run changes.
                Tree.Opened(member, player, !_treeOpenedThisRun);
                _treeOpenedThisRun = true;
            }
            if (screen == RunScreen.Summary)
            {
                Motion.Enter(_summaryVeil);
                if (_report != null) Summary.Show(_report, _runner.PlayerId, _abilityIcons, _runIcons, false, _statusIcons);
            }
        }

        /// Queues the tree's picks in order; a refused one stops the rest and asks the player to retry.
        void Queue(PlayerAction[] actions)
        {
            foreach (var a in actions)
                if (!_runner.Queue(a)) { Tree?.ShowMessage("One moment, then try again"); return; }
        }
    }
}
