/*
 * Builds the hub's UI Toolkit overlay and drives it every frame. It covers station labels and
 * markers pinned over world anchors, the portal vote card, a world-space waystone party panel, the
 * ledger with name editing and a title picker, the wardrobe stepper, the bot party panel, notices
 * and the connection fade. OnEnable builds every element once and OnDisable tears them down. Each
 * frame, LateUpdate reads the runner's screen and overlay flags, PartyDoor and RunLaunch, then
 * shows, hides or places each piece to match. Panels open and close by following the runner's
 * Overlays flags, so buttons here set those flags rather than toggling elements. Player choices
 * leave through PlayerAchievements, Preferences, PartyDoor and RunLaunch.Party.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Conflux.Game;
using Conflux.Net.Transport;
using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.UIElements;
using Label = UnityEngine.UIElements.Label;

namespace Conflux.UI
{
    /// <summary>
    /// The hub's screen layer and its world-pinned station prompts: station labels and markers,
    /// the portal vote card, the waystone's party panel, the expedition ledger with name and
    /// title, the wardrobe, the bot party panel, notices and the connection fade.
    /// Nothing here moves the player.
    /// </summary>
    [DefaultExecutionOrder(200)]
    [RequireComponent(typeof(UIDocument))]
    public sealed class HubView : MonoBehaviour
    {
        /// <summary>
        /// How long a notice toast stays up. ShowMessage and AnnounceEarned both add it to
        /// Time.unscaledTime, so a paused or slowed time scale doesn't stretch it.
        /// </summary>
        public const float MessageSeconds = 4f;

        // World heights of the hub's floating text.
        private const float CountdownHeight = 3.2f;
        private const float CodePanelHeight = 3.6f;
        /// <summary>
        /// Lift above a portal's vote marker at which ShowStationLabels places that portal's
        /// refused-vote reason.
        /// </summary>
        private const float ReasonHeight = 0.5f;
        /// <summary>
        /// Marker height that DriveMarker uses for the ledger, companions and wardrobe stations.
        /// Other marked stations use 1.6, and the wardrobe's value is replaced by its prop's top
        /// when the prop is found.
        /// </summary>
        private const float LedgerPromptHeight = 2.6f;
        /// <summary>
        /// Added to the wardrobe prop's bounds top. A prop whose meshes reach 2.0 puts the marker
        /// at 2.15.
        /// </summary>
        private const float WardrobePromptGap = 0.15f;
        /// <summary>
        /// Scene object that PropBounds finds by name. Station props are looked up as children of
        /// it by path.
        /// </summary>
        private const string PropsRoot = "Hub Props";

        /// <summary>
        /// Source of the runner, the current hub prompt and the flow's message, all read every
        /// frame.
        /// </summary>
        [SerializeField] HubFlow _flow;
        [SerializeField] StyleSheet _style;
        [SerializeField] StyleSheet _menuStyle;
        /// <summary>
        /// Supplies the world anchors for station labels, and the portal vote markers with their
        /// states.
        /// </summary>
        [SerializeField] HubStationsView _stations;
        [SerializeField] RunIcons _runIcons;
        private VisualElement _container;
        private BotPartyPanel _botParty;
        private VisualElement _botPartyHost;
        private VisualElement _version;
        /// <summary>
        /// Created in OnEnable only when the runner has an input source. LateUpdate refreshes it
        /// first each frame, and OnDisable disposes it.
        /// </summary>
        private MobileControls _mobile;
        /// <summary>
        /// Cached Camera.main, looked up again whenever it is null. All world-to-screen placement
        /// here uses it.
        /// </summary>
        private Camera _camera;

        // The portal vote card over the pillar of the zone being voted on, and its rim.
        private KeyPrompt _voteCard;
        /// <summary>
        /// Switched by VoteRim.Show according to whether the vote is counting down.
        /// </summary>
        private VisualElement _voteRim;
        // The zone the vote card belongs to; -1 when there is none.
        private int _cardZone = -1;
        // The host's party code, shown on the waystone panel with a Copy action.
        private VisualElement _codePanel;
        /// <summary>
        /// Shows the host's code. Its Copy action calls CopyCode, and its caption is what
        /// JoinCodeLabel exposes.
        /// </summary>
        private CodeDisplay _codeDisplay;

        // The waystone's party panel, drawn in world space over the waystone.
        private VisualElement _waystonePanel;
        /// <summary>
        /// The world-space panel's object, document and cloned panel settings are all made at
        /// runtime. OnDisable destroys the object and the settings and clears all three.
        /// </summary>
        private GameObject _waystoneWorld;
        private UIDocument _waystoneDocument;
        private PanelSettings _waystoneSettings;
        /// <summary>
        /// Sized each frame from the world panel's rendered bounds, so pointer rays can reach the
        /// panel.
        /// </summary>
        private BoxCollider _waystoneHitArea;
        /// <summary>
        /// World height at which the panel's bottom-centre pivot sits over the waystone.
        /// </summary>
        private const float WaystonePanelHeight = 3.4f;
        private const float WaystonePanelScale = 1.25f;
        private Label _waystoneTitle;
        private Label _waystoneNote;
        /// <summary>
        /// One button per waystone action, all built once. SetPage shows only the ones its page
        /// lists.
        /// </summary>
        private readonly Dictionary<WaystoneAction, KitButton> _buttons = new();
        private CodeEntry _codeEntry;
        private Label _codeStatus;
        /// <summary>
        /// The role the current page was laid out for. Choose refuses any action while this differs
        /// from PartyDoor.Role.
        /// </summary>
        private HubRole _panelRole;
        /// <summary>
        /// The role the open panel was shown for, so a role change can reset its page. It is null
        /// for a staged panel, which that check then skips.
        /// </summary>
        private HubRole? _panelKeyedTo;

        // The ledger (name and title) panel and the run archive it opens.
        private VisualElement _namePanel;
        private RunArchiveView _archive;
        // When the player opens the run archive from the ledger, the ledger panel hides so
        // the archive owns the screen. This flag remembers to bring the ledger back when the
        // archive closes.
        private bool _archiveOpen;
        private TextField _nameField;
        /// <summary>
        /// Armed with the interact key when their field is shown. Released from LateUpdate once the
        /// runner reports interact as no longer held.
        /// </summary>
        private OpeningKeyGuard _codeGuard;
        private OpeningKeyGuard _nameGuard;
        private Label _nameReason;
        private KitButton _nameSave;

        /// <summary>
        /// Full-screen cover that Fade steps toward opaque while PartyDoor is transitioning.
        /// _fadeAlpha holds its current opacity.
        /// </summary>
        private VisualElement _fade;
        /// <summary>
        /// Centred panel shown while PartyDoor is busy, with a status title and a moving activity
        /// bar.
        /// </summary>
        private VisualElement _connection;
        private VisualElement _connectionActivity;
        private Label _connectionStatus;
        private float _fadeAlpha;

        // World-pinned station labels and markers, placed over each station's anchor.
        private VisualElement _labels;
        /// <summary>
        /// One label per HubStations.All entry, in the same order. A portal station gets a
        /// key-prompt card, any other station plain text, and a marked station's label stays
        /// hidden.
        /// </summary>
        private VisualElement[] _stationLabels;
        private InteractableMarker[] _markers;   // by HubStations index; null for the un-marked two
        private Bounds?[] _propBounds;   // by station, lazily
        private bool[] _propLooked;      // whether each station's prop was looked up
        private HudView _hud;            // the hotbar's card, lazily
        private bool _hudLooked;
        /// <summary>
        /// One refused-vote reason per portal marker index. ShowStationLabels checks _stations'
        /// markers 0 to 3 only.
        /// </summary>
        private readonly Label[] _reasons = new Label[4];

        private PingMarkers _pingMarkers;
        private CalloutWheelHost _wheelHost;
        private CalloutInput _callouts;
        private CursorHighlight _cursor;
        /// <summary>
        /// Found once with FindAnyObjectByType. _worldLooked keeps a missing view from being
        /// searched again every frame.
        /// </summary>
        private WorldView _worldView;
        private bool _worldLooked;

        // Station "new" badge dots on the ledger and wardrobe markers, hidden until an earned
        // achievement is unseen.
        private VisualElement[] _newDots;

        private VisualElement _wardrobePanel;
        /// <summary>
        /// Each title button paired with its achievement id, with an empty id for None.
        /// RefreshTitles walks this list to enable, mark and lock the entries.
        /// </summary>
        private readonly List<(string id, KitButton button)> _titleChoices = new();
        private KitButton _titleField;
        private VisualElement _titleList;
        /// <summary>
        /// Set when the title list opens and cleared once the worn title has been scrolled into
        /// view.
        /// </summary>
        private bool _revealEquippedTitle;
        private readonly List<KitButton> _wardrobeTabs = new();
        /// <summary>
        /// Indexed like WardrobeSlots. Each row is found again by class names in RefreshWardrobe.
        /// </summary>
        private VisualElement[] _wardrobeRows;
        /// <summary>
        /// The class whose cosmetics the wardrobe shows and edits. It is reset on each open.
        /// </summary>
        private ClassId _wardrobeClass;
        // The item on display per slot: null follows the worn one, so an equip that moves the row
        // re-anchors; a step sets it and names the next move, clearing once the move is made.
        private readonly string[] _wardrobeBrowsed =
            new string[WardrobeSlots.Length];
        /// <summary>
        /// Tab order. _wardrobeTabs is filled in this order, so RefreshWardrobe matches tab i to
        /// class i.
        /// </summary>
        private static readonly ClassId[] WardrobeClasses =
            { ClassId.Pyromancer, ClassId.Cryomancer, ClassId.Stormcaller };
        /// <summary>
        /// Slot order shared by _wardrobeRows and _wardrobeBrowsed.
        /// </summary>
        private static readonly CosmeticSlot[] WardrobeSlots =
            { CosmeticSlot.Cape, CosmeticSlot.Hat, CosmeticSlot.Staff };

        // Announces the cosmetics that newly earned achievements unlock on the notice toast.
        public void AnnounceEarned(IReadOnlyList<string> ids)
        {
            // Does nothing before OnEnable has built Message, or after OnDisable has cleared it.
            if (Message == null || ids == null)
            {
                return;
            }
            // One line per cosmetic an achievement unlocks, with unknown achievement or item ids
            // skipped. An achievement that grants a cape and a hat yields two lines.
            var lines = new List<string>();
            foreach (var achievementId in ids)
            {
                var achievement = AchievementCatalog.Get(achievementId);
                if (achievement == null)
                {
                    continue;
                }
                foreach (var itemId in achievement.Items)
                {
                    var item = CosmeticCatalog.Get(itemId);
                    if (item != null)
                    {
                        lines.Add($"{achievement.Name} earned: new {item.Slot}");
                    }
                }
            }
            // When no id unlocks a known cosmetic, no toast is posted and any toast on screen is
            // left alone.
            if (lines.Count == 0)
            {
                return;
            }
            Message.text = string.Join("\n", lines);
            // Set apart from a plain notice; the next plain notice clears it.
            Message.AddToClassList("hub-message--earned");
            // Restarts the toast timer. ShowMessage keeps the label displayed while unscaled time
            // is before this.
            _messageUntil = Time.unscaledTime + MessageSeconds;
        }

        /// <summary>
        /// The bottom interact prompt. LateUpdate also treats a null Prompt as "not built" and
        /// skips its work.
        /// </summary>
        public KeyPrompt Prompt { get; private set; }
        public Label JoinCodeLabel => _codeDisplay?.Caption;
        /// <summary>
        /// Empty before OnEnable has built the display and after OnDisable has dropped it.
        /// </summary>
        public string ShownCode => _codeDisplay == null ? string.Empty : _codeDisplay.Code;
        public Label Message { get; private set; }
        /// <summary>
        /// Starts at negative infinity, so no toast shows until one is posted.
        /// </summary>
        private float _messageUntil = float.NegativeInfinity;

        private void OnEnable()
        {
            // Builds the whole hub UI. Without a root element it returns having built nothing, so
            // Prompt stays null and LateUpdate does little.
            var document = GetComponent<UIDocument>();
            var root = document.rootVisualElement;
            if (root == null)
            {
                return;
            }
            // Each sheet is added only when absent, so disabling and re-enabling doesn't stack
            // duplicates.
            if (_style != null && !root.styleSheets.Contains(_style))
            {
                root.styleSheets.Add(_style);
            }
            if (_menuStyle != null && !root.styleSheets.Contains(_menuStyle))
            {
                root.styleSheets.Add(_menuStyle);
            }
            // Touch controls need the runner's input. When any link in that chain is missing,
            // _mobile stays null and LateUpdate skips it.
            if (_flow != null && _flow.Runner != null && _flow.Runner.Input != null)
            {
                _mobile = new MobileControls(_flow.Runner.Input)
                {
                    Icons = GetComponent<ScreensView>() != null ? GetComponent<ScreensView>().AbilityIcons : null,
                    RunIcons = _runIcons,
                };
                // On its own layer above the screen stack, not inside it.
                UiLayers.Add(root, _mobile, UiLayer.TouchControls);
            }

            // Stretched to all four edges and ignoring picking, so empty areas let pointer events
            // through to the world.
            _container = new VisualElement
            {
                name = "hub",
                pickingMode = PickingMode.Ignore
            };
            _container.style.position = Position.Absolute;
            _container.style.left = _container.style.top = _container.style.right = _container.style.bottom = 0;
            UiLayers.Add(root, _container, UiLayer.Screens);

            // Station labels and icons on their own world-pinned layer.
            _labels = new VisualElement { name = "hub-labels", pickingMode = PickingMode.Ignore };
            _labels.style.position = Position.Absolute;
            _labels.style.left = _labels.style.top = _labels.style.right = _labels.style.bottom = 0;
            UiLayers.Add(root, _labels, UiLayer.StationLabels);
            _pingMarkers = new PingMarkers(root);
            _wheelHost = new CalloutWheelHost(root);
            _cursor = new CursorHighlight();
            UiLayers.Add(root, _cursor, UiLayer.Boot);

            // A station with a zone is a portal and gets a key-prompt card carrying its name.
            // Every other station gets display text. All start hidden until ShowStationLabels
            // places them.
            _stationLabels = new VisualElement[HubStations.All.Length];
            for (var i = 0; i < _stationLabels.Length; i++)
            {
                var station = HubStations.All[i];
                if (HubStations.ZoneOf(station) != -1)
                {
                    _stationLabels[i] = PortalLabel(station.Name);
                }
                else
                {
                    _stationLabels[i] = Kit.Text("station-label", station.Name);
                    _stationLabels[i].AddToClassList("t-display");
                }
                _stationLabels[i].pickingMode = PickingMode.Ignore;
                _stationLabels[i].style.display = DisplayStyle.None;
                _labels.Add(_stationLabels[i]);
            }
            // Markers exist only where HasMarker allows. The rest of the code checks for the nulls
            // left in between.
            _markers = new InteractableMarker[HubStations.All.Length];
            for (var i = 0; i < _markers.Length; i++)
            {
                if (HasMarker(HubStations.All[i]))
                {
                    _markers[i] = new InteractableMarker(transform, _labels);
                }
            }
            // Must follow the marker loop, because each new dot is attached to a marker's badge.
            BuildNewDots();
            // Reason labels all read "No class". ShowStationLabels only decides which ones show
            // and where.
            for (var i = 0; i < _reasons.Length; i++)
            {
                _reasons[i] = Kit.Text("vote-reason", "No class");
                _reasons[i].pickingMode = PickingMode.Ignore;
                _reasons[i].style.display = DisplayStyle.None;
                _labels.Add(_reasons[i]);
            }

            // The bottom prompt that carries the flow's message, placed from LateUpdate.
            Prompt = InteractPrompt.New();
            _container.Add(Prompt);
            // The portal vote card, with its rim.
            _voteCard = InteractPrompt.New();
            _voteCard.AddToClassList("portal-countdown");
            _container.Add(_voteCard);
            _voteRim = VoteRim.Add(_voteCard);

            // Built before BuildWaystonePanel, which inserts it under the panel title.
            _codePanel = new VisualElement { name = "waystone-party-code" };
            _codePanel.AddToClassList("hub-waystone-code");
            _codePanel.style.display = DisplayStyle.None;
            _codeDisplay = new CodeDisplay(CopyCode);
            _codeDisplay.Caption.style.display = DisplayStyle.None;
            _codePanel.Add(_codeDisplay);
            // The content must exist before BuildWaystoneWorldDocument, which moves it into the
            // world-space document's root.
            _waystonePanel = BuildWaystonePanel();
            BuildWaystoneWorldDocument();
            _namePanel = BuildNamePanel();
            _container.Add(_namePanel);
            // The wardrobe registers a width callback on _container, so _container must already
            // exist.
            _wardrobePanel = BuildWardrobePanel();
            _container.Add(_wardrobePanel);
            // Removing first leaves exactly one subscription of this handler, even if OnEnable
            // runs again without an OnDisable.
            AchievementSync.Earned -= AnnounceEarned;
            AchievementSync.Earned += AnnounceEarned;

            _archive = new RunArchiveView(GetComponent<ScreensView>()?.AbilityArt, _runIcons, GetComponent<ScreensView>()?.StatusArt);
            _archive.style.display = DisplayStyle.None;
            // Closing the archive clears the flag. The next ShowNamePanel then finds the ledger
            // overlay still on but the ledger hidden, and shows it again.
            _archive.Closed += () =>
            {
                _archiveOpen = false;
                _archive.Hide();
            };
            _container.Add(_archive);

            Message = MenuKit.Text("hub-message", "");
            Message.pickingMode = PickingMode.Ignore;
            Message.style.display = DisplayStyle.None;
            _container.Add(Message);

            // Each callback reads the runner at call time. When it is missing they fall back to a
            // default choice, no configuring, a failed selection and PlayerNames.BotName(1, seat).
            _botParty = new BotPartyPanel(
                seat => _flow?.Runner?.BotChoiceFor(seat) ?? default,
                () => _flow?.Runner?.CanConfigureBots ?? false,
                (seat, cls, preset) => _flow?.Runner?.SelectBot(seat, cls, preset) ?? false,
                seat => _flow?.Runner?.BotNameForSeat(seat) ?? PlayerNames.BotName(1, seat));
            // Pinned to the viewport's right edge.
            _botParty.style.position = Position.Absolute;
            _botParty.style.right = 20;
            _botParty.style.top = 0;
            _botParty.style.maxHeight = Length.Percent(100);
            _botParty.style.width = 420;
            _botParty.style.maxWidth = Length.Percent(90);

            // Stretched across the width between 64 from the top and 20 from the bottom, hidden
            // until LateUpdate shows it.
            _botPartyHost = new VisualElement
            {
                name = "companions-station-panel",
                pickingMode = PickingMode.Ignore,
            };
            _botPartyHost.style.position = Position.Absolute;
            _botPartyHost.style.left = _botPartyHost.style.right = 0;
            _botPartyHost.style.top = 64;
            _botPartyHost.style.bottom = 20;
            _botPartyHost.style.display = DisplayStyle.None;
            _botPartyHost.Add(_botParty);
            _container.Add(_botPartyHost);
            // When the toggle leaves the panel collapsed, the runner's companions overlay flag is
            // cleared, so LateUpdate hides the host on the next frame.
            _botParty.ToggleButton.clicked += () => { if (!_botParty.Expanded && _flow?.Runner != null) _flow.Runner.Overlays.CompanionsPanel = false; };

            _version = VersionLabel.New();
            _container.Add(_version);

            // Added after the other screen content, so it draws over it.
            _fade = new VisualElement { pickingMode = PickingMode.Ignore };
            _fade.AddToClassList("hub-fade");
            _container.Add(_fade);

            // Centred by placing its top-left at 50% and translating back by half its own size.
            _connection = MenuKit.Panel("hub-connection");
            _connection.name = "party-connection";
            _connection.style.position = Position.Absolute;
            _connection.style.left = Length.Percent(50);
            _connection.style.top = Length.Percent(50);
            _connection.style.translate = new Translate(Length.Percent(-50), Length.Percent(-50));
            _connection.style.minWidth = 280;
            _connection.style.maxWidth = Length.Percent(90);
            _connection.style.alignItems = Align.Center;
            _connectionStatus = MenuKit.Title("Connecting");
            _connection.Add(_connectionStatus);
            var track = new VisualElement { pickingMode = PickingMode.Ignore };
            track.AddToClassList("hub-connection-track");
            _connectionActivity = new VisualElement { pickingMode = PickingMode.Ignore };
            _connectionActivity.AddToClassList("hub-connection-activity");
            track.Add(_connectionActivity);
            _connection.Add(track);
            _connection.Add(MenuKit.Text("m-muted", "This may take a few seconds."));
            _connection.style.display = DisplayStyle.None;
            _container.Add(_connection);
            // Arriving mid-transition starts fully faded, so the world isn't seen rebuilding.
            _fadeAlpha = PartyDoor.Transitioning ? 1f : 0f;
            // Called after the fade's starting value is read from Transitioning.
            PartyDoor.Arrived();
        }

        private void OnDisable()
        {
            // Unbinds the ping board and disposes the wheel, cursor, markers and touch controls
            // that OnEnable created.
            _pingMarkers?.Bind(null);
            _pingMarkers?.Layer.RemoveFromHierarchy();
            _wheelHost?.Dispose();
            _wheelHost = null;
            _callouts = null;
            _cursor?.Dispose();
            _cursor = null;
            // Clearing Previewing releases the showcase mannequin from the wardrobe's class.
            WardrobeMannequin.Previewing = null;
            // Unhooked so a disabled view receives no achievement notices.
            AchievementSync.Earned -= AnnounceEarned;
            // Runs while _waystonePanel is still set. With false it simply clears the runner's
            // code-editing flag.
            SetCodeEditing(false);
            HubPanels.BlurWithin(_waystonePanel);
            if (_waystoneWorld != null)
            {
                _waystoneWorld.SetActive(false);
                // Destroy in play mode and DestroyImmediate in the editor, where deferred
                // destruction isn't processed.
                if (Application.isPlaying) Destroy(_waystoneWorld); else DestroyImmediate(_waystoneWorld);
            }
            if (_waystoneSettings != null)
            {
                if (Application.isPlaying) Destroy(_waystoneSettings); else DestroyImmediate(_waystoneSettings);
            }
            _waystoneWorld = null;
            _waystoneDocument = null;
            _waystoneSettings = null;
            _waystonePanel = null;
            _mobile?.Dispose();
            _mobile?.RemoveFromHierarchy();
            _mobile = null;
            _archive?.Hide();
            _archive = null;
            _archiveOpen = false;
            _container?.RemoveFromHierarchy();
            _container = null;
            // Each marker is disposed before the array is dropped, skipping the null slots of
            // unmarked stations.
            if (_markers != null)
            {
                foreach (var marker in _markers)
                {
                    marker?.Dispose();
                }
            }
            _markers = null;
            _labels?.RemoveFromHierarchy();
            _labels = null;
            Prompt = null;
            _codeDisplay = null;
            Message = null;
        }

        private VisualElement BuildWaystonePanel()
        {
            // Builds the panel's content: a title, the host code panel, a note line, the code
            // entry with its status, and one row holding every action button.
            var panel = MenuKit.Panel("hub-waystone-panel");
            panel.style.display = DisplayStyle.None;
            _waystoneTitle = MenuKit.Title("Waystone");
            panel.Add(_waystoneTitle);
            panel.Add(_codePanel);
            _waystoneNote = MenuKit.Text("m-muted", string.Empty);
            _waystoneNote.style.unityTextAlign = TextAnchor.MiddleCenter;
            panel.Add(_waystoneNote);

            // Submitting the field goes through SubmitFromField. Each edit refreshes the join
            // buttons, and focus in or out sets the runner's code-editing flag.
            _codeEntry = new CodeEntry(_ => SubmitFromField());
            _codeEntry.Changed += RefreshJoinButtons;
            _codeEntry.Field.RegisterCallback<FocusInEvent>(_ => SetCodeEditing(true));
            _codeEntry.Field.RegisterCallback<FocusOutEvent>(_ => SetCodeEditing(false));
            panel.RegisterCallback<PointerDownEvent>(e =>
            {
                // Only the text field itself keeps typing: a press anywhere else on the panel
                // leaves the field.
                if (e.target is not VisualElement target ||
                    (target != _codeEntry.Field && !_codeEntry.Field.Contains(target)))
                {
                    HubPanels.BlurWithin(panel);
                }
            }, TrickleDown.TrickleDown);
            panel.Add(_codeEntry);
            _codeStatus = Kit.Text("hub-code-status", "");
            panel.Add(_codeStatus);
            _codeGuard = new OpeningKeyGuard(_codeEntry.Field);

            // This array's order is the order of the buttons in the shared row.
            var choices = new[]
            {
                WaystoneAction.JoinAnother, WaystoneAction.HostParty, WaystoneAction.Join,
                WaystoneAction.CloseParty, WaystoneAction.ConfirmLeave, WaystoneAction.CloseAndJoin,
                WaystoneAction.LeaveParty, WaystoneAction.Cancel, WaystoneAction.ConfirmClose
            };
            var cells = new List<VisualElement>();
            foreach (var chosen in choices)
            {
                // Label, main styling and danger styling all come from WaystoneMenu for each
                // action.
                var button = MenuKit.ButtonFor(
                    WaystoneMenu.Label(chosen), () => Choose(chosen),
                    WaystoneMenu.IsMain(chosen), WaystoneMenu.IsDanger(chosen));
                _buttons[chosen] = button;
                cells.Add(button);
            }
            // All the actions share one wrapping row; each page shows only its own.
            var actions = MenuKit.Row(cells.ToArray());
            actions.AddToClassList("hub-join-row");
            panel.Add(actions);
            // Needs _buttons, _codeEntry, _codeStatus and _codeGuard built. It runs before
            // _waystonePanel is assigned, so SetPage's blur branch is skipped on this call.
            SetPage(HubRole.Solo, WaystoneStep.Menu);
            return panel;
        }

        private void BuildWaystoneWorldDocument()
        {
            // Clones the screen document's panel settings when there are any, otherwise starts
            // from fresh settings. The copy is then switched to world-space rendering at a
            // constant pixel scale of 1, with no render texture.
            var controls = GetComponent<UIDocument>().panelSettings;
            _waystoneSettings = controls != null ? Instantiate(controls) : ScriptableObject.CreateInstance<PanelSettings>();
            _waystoneSettings.name = "Waystone World Panel (runtime)";
            _waystoneSettings.renderMode = PanelRenderMode.WorldSpace;
            _waystoneSettings.scaleMode = PanelScaleMode.ConstantPixelSize;
            _waystoneSettings.scale = 1f;
            _waystoneSettings.targetTexture = null;

            // Built inactive, so the document and its input configuration are in place before
            // the panel first initialises.
            _waystoneWorld = new GameObject("Waystone Party Panel");
            _waystoneWorld.SetActive(false);
            // The input configuration's interaction mask is built from this same layer. A layer
            // index n gives the mask 1 << n, so only this layer is hit.
            _waystoneWorld.layer = LayerMask.NameToLayer("UI");
            _waystoneWorld.transform.localScale = Vector3.one * WaystonePanelScale;
            _waystoneDocument = _waystoneWorld.AddComponent<UIDocument>();
            _waystoneDocument.panelSettings = _waystoneSettings;
            _waystoneDocument.worldSpaceSizeMode = WorldSpaceSizeMode.Dynamic;
            _waystoneDocument.pivot = Pivot.BottomCenter;
            _waystoneDocument.pivotReferenceSize = PivotReferenceSize.Layout;
            var inputConfiguration = _waystoneWorld.AddComponent<PanelInputConfiguration>();
            inputConfiguration.processWorldSpaceInput = true;
            inputConfiguration.defaultEventCameraIsMainCamera = true;
            inputConfiguration.interactionLayers = 1 << _waystoneWorld.layer;
            // Pointer rays farther than 200 units from the event camera don't reach the panel.
            inputConfiguration.maxInteractionDistance = 200;
            inputConfiguration.panelInputRedirection = PanelInputConfiguration.PanelInputRedirection.Never;
            inputConfiguration.autoCreatePanelComponents = false;
            // Activated only now that the document and its input configuration are both set.
            _waystoneWorld.SetActive(true);

            // The hit box is sized from the renderer's bounds in PlaceWaystoneWorldDocument.
            _waystoneHitArea = _waystoneWorld.AddComponent<BoxCollider>();
            var root = _waystoneDocument.rootVisualElement;
            NoKeyNav.Install(root);
            root.AddToClassList("hub-waystone-world");
            // The root ignores picking, so only the panel's own content catches pointer events.
            root.pickingMode = PickingMode.Ignore;
            // The world document is a separate panel, so the style sheets are added again here.
            if (_style != null) root.styleSheets.Add(_style);
            if (_menuStyle != null) root.styleSheets.Add(_menuStyle);
            root.Add(_waystonePanel);
            // Placed once at build time. ShowWaystonePanel places it again every frame.
            PlaceWaystoneWorldDocument(_flow != null ? _flow.Runner : null);
        }

        private void PlaceWaystoneWorldDocument(SimRunner runner)
        {
            // Touch mode is re-applied each call, since the world document's root doesn't inherit
            // the screen container's class.
            if (_waystoneWorld == null)
            {
                return;
            }
            _waystoneDocument.rootVisualElement?.EnableInClassList("hub-content--touch", MobileInputMode.Enabled);

            var hub = runner != null ? runner.Hub : null;
            if (hub != null && hub.HasWaystone)
            {
                // The hub's 2D waystone point maps X to world X and Y to world Z, at a fixed panel
                // height.
                _waystoneWorld.transform.position = new Vector3((float)hub.Waystone.X,
                    WaystonePanelHeight, (float)hub.Waystone.Y);
            }

            if (_camera == null)
            {
                _camera = Camera.main;
            }
            if (_camera != null)
            {
                // Facing along the camera's own rotation keeps the panel upright and square on screen.
                _waystoneWorld.transform.rotation = _camera.transform.rotation;
            }
            if (_waystoneHitArea != null)
            {
                // The hit box follows whether the panel is shown, not whether the document is
                // active.
                var panel = _waystonePanel.style.display == DisplayStyle.Flex;
                var renderer = _waystoneWorld.GetComponent<UIRenderer>();
                // Without drawable bounds, or with the panel hidden, the box stays off so it can't
                // catch clicks meant for something else.
                var bounds = renderer != null ? renderer.localBounds : default;
                // For example, a hidden panel, or a shown panel whose renderer reports zero
                // height, gets a disabled box.
                _waystoneHitArea.enabled = panel && bounds.size.y > 0f;
                _waystoneHitArea.center = bounds.center;
                // A thin 0.02-deep box that matches the rendered width and height around the
                // bounds' centre.
                _waystoneHitArea.size = new Vector3(bounds.size.x, bounds.size.y, 0.02f);
            }
        }

        private void SetCodeEditing(bool editing)
        {
            var runner = _flow != null ? _flow.Runner : null;
            if (runner == null)
            {
                return;
            }
            // True only while all of these hold: editing was asked for, the hub panel overlay is
            // on, the panel is shown and the code entry is visible. Focus left in a hidden entry
            // can't keep it set.
            runner.Overlays.HubCodeEditing = editing && runner.Overlays.HubPanel &&
                                             _waystonePanel != null &&
                                             _waystonePanel.style.display == DisplayStyle.Flex &&
                                             _codeEntry.style.display == DisplayStyle.Flex;
        }

        private void SetPage(HubRole role, WaystoneStep step)
        {
            // Recorded so Choose can refuse actions once PartyDoor's role no longer matches this
            // page.
            _panelRole = role;
            var actions = WaystoneMenu.For(role, step);
            _waystoneTitle.text = WaystoneMenu.Title(role);
            var note = WaystoneMenu.Note(role, step);
            _waystoneNote.text = note;
            _waystoneNote.style.display = string.IsNullOrEmpty(note) ? DisplayStyle.None : DisplayStyle.Flex;
            // Any step other than Menu is a confirmation, and its note switches from muted to
            // warning style.
            var confirming = step != WaystoneStep.Menu;
            _waystoneNote.EnableInClassList("m-warning", confirming);
            _waystoneNote.EnableInClassList("m-muted", !confirming);
            // Every action button is visited. Those not in this page's list are hidden rather than
            // removed.
            foreach (var pair in _buttons)
            {
                pair.Value.style.display = Contains(actions, pair.Key) ? DisplayStyle.Flex : DisplayStyle.None;
            }
            var showsCode = WaystoneMenu.ShowsCode(actions);
            _codeEntry.style.display = _codeStatus.style.display =
                showsCode ? DisplayStyle.Flex : DisplayStyle.None;
            // A page with code entry starts from an empty field and arms the guard. A page without
            // it drops focus inside the panel and clears the editing flag.
            if (showsCode)
            {
                _codeEntry.Clear();
                _codeGuard.Arm(KeyNames.Interact);
            }
            else if (_waystonePanel != null)
            {
                HubPanels.BlurWithin(_waystonePanel);
                SetCodeEditing(false);
            }
            // Run after the field is cleared, so the status reads "0 of 6 characters" and both
            // join buttons start disabled.
            RefreshJoinButtons();
        }

        private static bool Contains(IReadOnlyList<WaystoneAction> actions, WaystoneAction action)
        {
            // Linear scan of the page's action list.
            for (var i = 0; i < actions.Count; i++)
            {
                if (actions[i] == action)
                {
                    return true;
                }
            }
            return false;
        }

        private void Choose(WaystoneAction action)
        {
            // Presses are ignored while PartyDoor is already joining, hosting or leaving.
            if (PartyDoor.Busy)
            {
                return;
            }
            if (_panelRole != PartyDoor.Role)
            {
                // The party changed while a stale delayed panel was still on screen. Reject the
                // action rather than operating a role this panel did not show.
                ClosePanel();
                return;
            }
            switch (action)
            {
                // The panel is closed before the party call, so the overlay flag is already off
                // when the door starts.
                case WaystoneAction.HostParty:
                    ClosePanel();
                    PartyDoor.BeginHost();
                    break;
                case WaystoneAction.Join:
                    // Join only acts for a solo player; in any other role the press does
                    // nothing.
                    if (PartyDoor.Role == HubRole.Solo)
                    {
                        Join();
                    }
                    break;
                case WaystoneAction.CloseParty:
                    ClosePanel();
                    PartyDoor.CloseParty();
                    break;
                case WaystoneAction.LeaveParty:
                    ClosePanel();
                    PartyDoor.Leave();
                    break;
                // Every other action, including JoinAnother, ConfirmLeave, CloseAndJoin, Cancel and
                // ConfirmClose, only closes the panel here.
                default:
                    ClosePanel();
                    break;
            }
        }

        private void RefreshJoinButtons()
        {
            // A three-character entry reads "Party code · 3 of 6 characters" with both join
            // buttons disabled. A complete entry reads "Ready to join" and enables them unless
            // PartyDoor is busy. Any edit also clears an earlier error style.
            var complete = _codeEntry.Complete;
            _codeStatus.text = complete
                ? "Party code · Ready to join"
                : $"Party code · {_codeEntry.Value.Length} of {6} characters";
            _codeStatus.EnableInClassList("hub-code-status--ready", complete);
            _codeStatus.RemoveFromClassList("hub-code-status--error");
            _buttons[WaystoneAction.Join].SetEnabled(complete && !PartyDoor.Busy);
            _buttons[WaystoneAction.CloseAndJoin].SetEnabled(complete && !PartyDoor.Busy);
        }

        private void SubmitFromField()
        {
            // Enter in the field does nothing on a host's page. Join still checks completeness and
            // busy itself.
            if (_panelRole == HubRole.Host)
            {
                return;
            }
            Join();
        }

        // The expedition ledger: the run archive, the player's name and the title picker.
        private VisualElement BuildNamePanel()
        {
            // The ledger panel holds a scroll body with the heading, archive link, name editor and
            // title field, plus the title list as a sibling that can cover that body.
            var panel = Kit.Panel("hub-name-panel");
            panel.style.display = DisplayStyle.None;
            // One scrolling page: the heading, the archive link, the name editor and the title field.
            var ledger = new ScrollView(ScrollViewMode.Vertical);
            ledger.AddToClassList("hub-ledger-body");
            panel.Add(ledger);
            var heading = Kit.Text("k-title", "Expedition ledger");
            heading.AddToClassList("t-display");
            ledger.Add(heading);
            // Hides the ledger and sets _archiveOpen. ShowNamePanel then leaves the ledger hidden
            // for as long as the name overlay stays on.
            ledger.Add(Kit.Button("Run archive & leaderboards", () =>
            {
                _archiveOpen = true;
                HubPanels.BlurWithin(_namePanel);
                _namePanel.style.display = DisplayStyle.None;
                _archive.Open();
            }, true));
            ledger.Add(Kit.Text("k-muted", "Your party sees this name."));
            // Single-line field capped at 24 characters, with autocorrection off.
            _nameField = new TextField
            {
                maxLength = 24,
                multiline = false,
                autoCorrection = false,
                keyboardType = TouchScreenKeyboardType.Default,
                hideMobileInput = false
            };
            _nameField.AddToClassList("k-field");
            // Every change re-validates, so the reason text and the Save button always match the
            // current text.
            _nameField.RegisterValueChangedCallback(_ => CheckName());
            // Enter and keypad Enter save in the trickle-down phase. SaveName does nothing while
            // the name has a problem.
            _nameField.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    SaveName();
                }
            }, TrickleDown.TrickleDown);
            ledger.Add(_nameField);
            _nameGuard = new OpeningKeyGuard(_nameField);
            _nameReason = Kit.Text("k-warning", "");
            _nameReason.AddToClassList("hub-name-reason");
            ledger.Add(_nameReason);
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.AddToClassList("hub-name-row");
            row.Add(Kit.Button("Random", RollName));
            row.Add(Kit.Button("Cancel", CloseNamePanel));
            // Enabled or disabled by CheckName according to whether PlayerNames finds a problem.
            _nameSave = Kit.Button("Save", SaveName, true);
            row.Add(_nameSave);
            ledger.Add(row);
            // The title picker sits on the same page as the rename.
            ledger.Add(BuildTitleSection());
            // BuildTitleSection has just assigned _titleList. It goes on the panel itself, next to
            // the scroll body rather than inside it.
            panel.Add(_titleList);
            return panel;
        }

        // The ledger's title picker: None plus every title in the catalog, the unearned ones
        // locked. Choosing one re-sends the player's look so the party sees the new pick.
        private VisualElement BuildTitleSection()
        {
            // Cleared first, so a rebuild doesn't keep buttons from an earlier panel.
            _titleChoices.Clear();
            var section = new VisualElement { name = "hub-titles", pickingMode = PickingMode.Ignore };
            section.AddToClassList("hub-titles");
            section.Add(Kit.Text("hub-titles-heading", "Title, shown under your name"));
            // The closed field is just the current choice and its indicator; pressing it pulls
            // the grid out.
            _titleField = Kit.Button("", () => ShowTitleList(true));
            _titleField.name = "hub-title-field";
            _titleField.AddToClassList("hub-title-field");
            var caret = Kit.Text("hub-title-caret", "\u203A");
            _titleField.Add(caret);
            section.Add(_titleField);

            // The picker sits beside the ledger's scroll body, not inside it, and shows only
            // once opened.
            _titleList = new VisualElement { name = "hub-title-list" };
            _titleList.AddToClassList("hub-title-list");
            _titleList.style.display = DisplayStyle.None;
            var pickerHeader = new VisualElement();
            pickerHeader.AddToClassList("hub-title-list-header");
            var pickerHeading = Kit.Text("k-title", "Choose a title");
            pickerHeading.AddToClassList("t-display");
            pickerHeader.Add(pickerHeading);
            pickerHeader.Add(Kit.Button("Back", () => ShowTitleList(false)));
            _titleList.Add(pickerHeader);
            var choices = new ScrollView(ScrollViewMode.Vertical);
            choices.AddToClassList("hub-title-choices");
            // The None choice uses the empty id, which always counts as owned.
            choices.Add(TitleChoice("", "None"));
            // Titles sit in a wrapping grid of one, two or three columns by width.
            var grid = new VisualElement { pickingMode = PickingMode.Ignore };
            grid.AddToClassList("hub-title-grid");
            // One button per achievement in the catalog, each showing its title through TitleText.
            foreach (var achievement in AchievementCatalog.All)
            {
                grid.Add(TitleChoice(achievement.Id, TitleText.Display(achievement.Id)));
            }
            choices.Add(grid);
            // A 500-wide viewport gets the two-column class, a 300-wide one gets one column, and
            // 640 or wider keeps neither class, meaning three columns.
            choices.contentViewport.RegisterCallback<GeometryChangedEvent>(evt =>
            {
                var width = evt.newRect.width;
                grid.EnableInClassList("hub-title-grid--two", width is >= 440f and < 640f);
                grid.EnableInClassList("hub-title-grid--one", width < 440f);
            });
            // Once the list is open and laid out, scroll the worn title into view, once per
            // opening. Skipped while hidden, where the measurements are all zero.
            choices.contentContainer.RegisterCallback<GeometryChangedEvent>(evt =>
            {
                if (!_revealEquippedTitle || evt.newRect.height <= 0f)
                {
                    return;
                }
                // With two columns a cell should be 0.49 of the grid width. A 600-wide grid
                // therefore waits until its first cell is within one unit of 294.
                var share = grid.ClassListContains("hub-title-grid--one") ? 1f
                    : grid.ClassListContains("hub-title-grid--two") ? 0.49f : 0.328f;
                // Wait until the cells have their column share of the grid; the slack absorbs rounding.
                if (Mathf.Abs(grid[0].layout.width - grid.layout.width * share) > 1f)
                {
                    return;
                }
                _revealEquippedTitle = false;
                // Find returns a default tuple when nothing matches, so the button is null and no
                // scroll happens.
                var equipped = _titleChoices.Find(choice => choice.id == PlayerAchievements.Title).button;
                if (equipped != null)
                {
                    choices.ScrollTo(equipped);
                }
            });
            _titleList.Add(choices);
            return section;
        }

        private KitButton TitleChoice(string id, string name)
        {
            var button = Kit.Button(name, () => ChooseTitle(id));
            button.AddToClassList("hub-title-choice");
            button.Label.enableRichText = true;
            TitleText.Style(button.Label, id);
            // Hidden until RefreshTitles shows it on the worn choice. None says Selected, any
            // title says Equipped.
            var equipped = Kit.Text("hub-title-equipped", id == "" ? "Selected" : "Equipped");
            equipped.pickingMode = PickingMode.Ignore;
            equipped.style.display = DisplayStyle.None;
            button.Add(equipped);
            if (id != "")
            {
                // An unearned title shows a lock and what it takes to earn it.
                var locked = new VisualElement { pickingMode = PickingMode.Ignore };
                locked.AddToClassList("hub-title-locked");
                var lockIcon = new VisualElement { pickingMode = PickingMode.Ignore };
                lockIcon.AddToClassList("hub-title-lock");
                locked.Add(lockIcon);
                // The requirement text comes from the catalog entry for this id.
                var requirement = Kit.Text("hub-title-requirement", AchievementCatalog.Requirement(AchievementCatalog.Get(id)));
                requirement.pickingMode = PickingMode.Ignore;
                locked.Add(requirement);
                button.Add(locked);
            }
            // Recorded so RefreshTitles can reach every choice with its id.
            _titleChoices.Add((id, button));
            return button;
        }

        // Open or close the title grid: while it's open the ledger body hides behind it.
        private void ShowTitleList(bool open)
        {
            // Nothing to toggle before the ledger has been built.
            if (_titleList == null)
            {
                return;
            }
            // Opening asks for the worn title to be scrolled into view on the next layout pass.
            // Closing cancels any pending request.
            _revealEquippedTitle = open;
            if (open)
            {
                // Don't leave the name field focused behind the grid.
                HubPanels.BlurWithin(_namePanel);
            }
            // Visibility rather than display, so the hidden scroll body keeps its place in the
            // layout while the list covers it.
            _titleField.GetFirstAncestorOfType<ScrollView>().style.visibility =
                open ? Visibility.Hidden : Visibility.Visible;
            _titleList.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private void ChooseTitle(string id)
        {
            // When SetTitle refuses the id, nothing changes and the list stays open.
            if (!PlayerAchievements.SetTitle(id))
            {
                return;
            }
            // The party sees the new title at once.
            RunLaunch.Party?.SetLocalLook(PlayerLook.Local());
            RefreshTitles();
            ShowTitleList(false);
        }

        // Shows the current choice on the closed field, enables the earned titles, marks the worn
        // one and locks the rest.
        private void RefreshTitles()
        {
            var equipped = PlayerAchievements.Title;
            _titleField.Label.enableRichText = true;
            // The closed field shows None for the empty id, otherwise the worn title's styled
            // display text.
            _titleField.Text = equipped == "" ? "None" : TitleText.Display(equipped);
            TitleText.Style(_titleField.Label, equipped);
            foreach (var (id, button) in _titleChoices)
            {
                // Unearned titles are disabled. The None choice is always enabled.
                var owned = id == "" || PlayerAchievements.Has(id);
                button.SetEnabled(owned);
                button.EnableInClassList("hub-title-choice--worn", id == equipped);
                button.Q<Label>(classes: "hub-title-equipped").style.display =
                    id == equipped ? DisplayStyle.Flex : DisplayStyle.None;
                // The None choice has no lock element, so only title choices reach this branch.
                var locked = button.Q(classes: "hub-title-locked");
                if (locked != null)
                {
                    locked.style.display = owned ? DisplayStyle.None : DisplayStyle.Flex;
                    var lockIcon = locked.Q(classes: "hub-title-lock");
                    // The lock icon shows only when the icon set supplies lock art. Otherwise just
                    // the requirement text remains.
                    var lockArt = _runIcons?.Lock;
                    lockIcon.style.display = lockArt != null ? DisplayStyle.Flex : DisplayStyle.None;
                    if (lockArt != null)
                    {
                        lockIcon.style.backgroundImage = new StyleBackground(lockArt);
                    }
                }
            }
        }

        private VisualElement BuildWardrobePanel()
        {
            var panel = Kit.Panel("wardrobe-panel");
            panel.name = "wardrobe-panel";
            // Below this width the card takes its narrow layout.
            _container.RegisterCallback<GeometryChangedEvent>(evt =>
                panel.EnableInClassList("wardrobe-panel--narrow",
                    evt.newRect.width < 800f));
            panel.style.display = DisplayStyle.None;
            var heading = Kit.Text("k-title", "Wardrobe");
            heading.AddToClassList("t-display");
            panel.Add(heading);
            // One tab per class; changing it re-dresses the showcase mannequin
            // (WardrobeMannequin reads the pick).
            _wardrobeTabs.Clear();
            var tabs = new VisualElement { pickingMode = PickingMode.Ignore };
            tabs.AddToClassList("wardrobe-tabs");
            foreach (var cls in WardrobeClasses)
            {
                // Pressing the current class's tab does nothing. Another tab switches class,
                // forgets every browsed item and refreshes.
                var tab = Kit.Button(cls.ToString(), () =>
                {
                    if (cls == _wardrobeClass)
                    {
                        return;
                    }
                    _wardrobeClass = cls;
                    Array.Clear(_wardrobeBrowsed, 0, _wardrobeBrowsed.Length);
                    RefreshWardrobe();
                });
                tab.AddToClassList("wardrobe-tab");
                tabs.Add(tab);
                _wardrobeTabs.Add(tab);
            }
            panel.Add(tabs);

            var items = new ScrollView(ScrollViewMode.Vertical);
            items.AddToClassList("wardrobe-items");
            panel.Add(items);

            _wardrobeRows = new VisualElement[WardrobeSlots.Length];
            for (var i = 0; i < WardrobeSlots.Length; i++)
            {
                var slot = WardrobeSlots[i];
                var row = new VisualElement { name = $"wardrobe-{slot}", pickingMode = PickingMode.Ignore };
                row.AddToClassList("wardrobe-row");
                var caption = new VisualElement { pickingMode = PickingMode.Ignore };
                caption.AddToClassList("wardrobe-slot-header");
                caption.Add(Kit.Text("wardrobe-slot", slot.ToString()));
                caption.Add(Kit.Text("wardrobe-position", ""));
                row.Add(caption);
                // Previous/next arrows flank the item chip and step through the slot's choices:
                // an earned item is worn at once, a locked one is only shown.
                var stepper = new VisualElement { pickingMode = PickingMode.Ignore };
                stepper.AddToClassList("wardrobe-stepper");
                // The arrows step the slot by -1 and +1 through WardrobeModel's order.
                var previous = Kit.Button("\u2039", () => StepWardrobe(slot, -1));
                previous.name = "wardrobe-previous";
                previous.AddToClassList("wardrobe-step");
                var chip = Kit.Text("wardrobe-item", "");
                var selection = new VisualElement { pickingMode = PickingMode.Ignore };
                selection.AddToClassList("wardrobe-selection");
                // Lock overlay over the item chip. RefreshWardrobe shows it only for a locked item
                // when lock art exists.
                var covered = new VisualElement { pickingMode = PickingMode.Ignore };
                covered.AddToClassList("wardrobe-selection-lock");
                selection.Add(covered);
                selection.Add(chip);
                var next = Kit.Button("\u203A", () => StepWardrobe(slot, 1));
                next.name = "wardrobe-next";
                next.AddToClassList("wardrobe-step");
                stepper.Add(previous);
                stepper.Add(selection);
                stepper.Add(next);
                row.Add(stepper);
                row.Add(Kit.Text("wardrobe-status", ""));
                items.Add(row);
                _wardrobeRows[i] = row;
            }

            var closeRow = new VisualElement { pickingMode = PickingMode.Ignore };
            closeRow.AddToClassList("hub-name-row");
            // Close clears the wardrobe overlay flag, and ShowWardrobePanel hides the panel on the
            // next frame.
            closeRow.Add(Kit.Button("Close", CloseWardrobe));
            panel.Add(closeRow);
            return panel;
        }

        // Steps one slot to its next choice: worn when it can be equipped, otherwise only shown.
        // The shown item is kept in _wardrobeBrowsed until an equip re-anchors it.
        private void StepWardrobe(CosmeticSlot slot, int step)
        {
            // Worn hat A, and a step lands on B. If B can be equipped it is worn, browsing resets,
            // and the party hears of it because B differs from A. If B is locked, Equip fails and
            // B is only remembered, so the next step continues from B.
            var index = Array.IndexOf(WardrobeSlots, slot);
            var worn = PlayerAchievements.Equipped(_wardrobeClass, slot);
            var shown = _wardrobeBrowsed[index] ?? worn;
            var next = WardrobeModel.Next(_wardrobeClass, slot, shown, step);
            if (PlayerAchievements.Equip(_wardrobeClass, slot, next))
            {
                _wardrobeBrowsed[index] = null;
                if (next != worn)
                {
                    // The party sees the new look at once.
                    RunLaunch.Party?.SetLocalLook(PlayerLook.Local());
                }
            }
            else
            {
                _wardrobeBrowsed[index] = next;
            }
            RefreshWardrobe();
        }

        private void RefreshWardrobe()
        {
            // Each refresh re-points the showcase mannequin at the wardrobe's class.
            WardrobeMannequin.Previewing = _wardrobeClass;
            for (var i = 0; i < _wardrobeTabs.Count; i++)
            {
                // The tab for the current class gets the main button style. The others lose it.
                _wardrobeTabs[i].EnableInClassList("k-button--main", WardrobeClasses[i] == _wardrobeClass);
            }
            for (var i = 0; i < WardrobeSlots.Length; i++)
            {
                var slot = WardrobeSlots[i];
                var row = _wardrobeRows[i];
                var worn = PlayerAchievements.Equipped(_wardrobeClass, slot);
                var displayed = _wardrobeBrowsed[i] ?? worn;
                var item = CosmeticCatalog.Get(displayed);
                // True for a known item not yet earned. An empty slot, with no item, never counts
                // as locked.
                var model = item != null && !CosmeticCatalog.Earned(item, PlayerAchievements.Earned);
                var chip = row.Q<Label>(classes: "wardrobe-item");
                chip.text = item?.Name ?? "None";
                var owned = WardrobeModel.Choices(_wardrobeClass, slot);
                var multiple = owned.Count > 1;
                // Counts the choices before the displayed one. When the displayed id is third in
                // the list this is two, and the row reads "3 / N".
                var index = owned.TakeWhile(id => id != displayed).Count();
                row.Q<Label>(classes: "wardrobe-position").text = $"{index + 1} / {owned.Count}";
                var coveredById = row.Q(classes: "wardrobe-selection-lock");
                var veil = _runIcons?.Lock;
                coveredById.style.display = model && veil != null ? DisplayStyle.Flex : DisplayStyle.None;
                if (veil != null)
                {
                    coveredById.style.backgroundImage = new StyleBackground(veil);
                }
                // Both arrows are disabled when the slot has only one choice.
                row.Q<KitButton>("wardrobe-previous").SetEnabled(multiple);
                row.Q<KitButton>("wardrobe-next").SetEnabled(multiple);
                var status = row.Q<Label>(classes: "wardrobe-status");
                var requirement = model ? WardrobeModel.Requirement(item) : "";
                // An unlocked item reads Equipped when it is the worn one and Available otherwise.
                // A locked one reads Locked, followed by its requirement when there is one.
                status.text = !model
                    ? (item?.Id == worn ? "Equipped" : "Available")
                    : requirement == "" ? "Locked" : "Locked · " + requirement;
                status.EnableInClassList("wardrobe-status--locked", model);
            }
        }

        private void CloseWardrobe()
        {
            // Only the overlay flag changes here. The panel itself follows the flag in
            // ShowWardrobePanel.
            var runner = _flow != null ? _flow.Runner : null;
            if (runner != null)
            {
                runner.Overlays.WardrobePanel = false;
            }
        }

        // Shows while the runner's wardrobe overlay is up at the wardrobe station in the hub,
        // with no menu open.
        private void ShowWardrobePanel(SimRunner runner)
        {
            // Shown only while the wardrobe overlay is on, the flow's prompt is the wardrobe, no
            // screen is up and the menu is closed.
            var shown = runner != null && runner.Overlays.WardrobePanel &&
                        _flow.Prompt.Kind == HubPromptKind.Wardrobe &&
                        runner.Screens.Current == RunScreen.None && !runner.Overlays.Menu.IsOpen;
            var open = _wardrobePanel.style.display == DisplayStyle.Flex;
            // Acts only on a change, so the per-open setup below runs once per opening.
            if (shown == open)
            {
                return;
            }
            _wardrobePanel.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            if (!shown)
            {
                HubPanels.BlurWithin(_wardrobePanel);
                WardrobeMannequin.Previewing = null;
                return;
            }
            // Each open starts on the class you're playing.
            _wardrobeClass = RunLaunch.Claimed ?? Preferences.Class ?? ClassId.Pyromancer;
            Array.Clear(_wardrobeBrowsed, 0, _wardrobeBrowsed.Length);
            // Opening marks every earned achievement seen, which turns off the new dots on the
            // next ShowNewDots.
            PlayerAchievements.MarkAllSeen();
            RefreshWardrobe();
            Motion.Enter(_wardrobePanel);
        }

        // One "new" dot on each of the ledger and wardrobe markers, shown from LateUpdate while
        // any earned achievement is unseen.
        private void BuildNewDots()
        {
            _newDots = new VisualElement[HubStations.All.Length];
            for (var i = 0; i < _newDots.Length; i++)
            {
                var kind = HubStations.All[i].Kind;
                // Dots are built only on marked ledger and wardrobe stations. Every other slot
                // stays null.
                if (_markers[i] != null && (kind == HubPromptKind.Ledger || kind == HubPromptKind.Wardrobe))
                {
                    var dot = Kit.Text("station-new-dot", "!");
                    dot.name = "station-new-dot";
                    dot.pickingMode = PickingMode.Ignore;
                    dot.style.display = DisplayStyle.None;
                    _markers[i].Badge.Add(dot);
                    _newDots[i] = dot;
                }
            }
        }

        private void ShowNewDots()
        {
            if (_newDots == null)
            {
                return;
            }
            var earned = PlayerAchievements.Earned;
            var any = false;
            // Stops at the first unseen achievement. One unseen achievement is enough to show
            // every dot.
            for (var i = 0; i < earned.Count && !any; i++)
            {
                any = PlayerAchievements.Unseen(earned[i]);
            }
            // All dots share one state, so the ledger and wardrobe badges always match.
            foreach (var dot in _newDots)
            {
                if (dot != null)
                {
                    dot.style.display = any ? DisplayStyle.Flex : DisplayStyle.None;
                }
            }
        }

        // True for a station whose prop gets its own floating marker box. A station without one
        // gets a floating text label instead.
        public static bool HasMarker(HubStations.Station station) =>
            station.Kind != HubPromptKind.Rift &&
            station.Kind != HubPromptKind.Practice;

        // The station's marker; null when it has none.
        public InteractableMarker MarkerAt(int station)
        {
            // Null for an index out of range, for an unmarked station, or after OnDisable.
            if (_markers == null || station < 0 || station >= _markers.Length)
            {
                return null;
            }
            return _markers[station];
        }

        private Sprite IconFor(HubStations.Station station)
        {
            // Without an icon set, no station gets an icon.
            if (_runIcons == null)
            {
                return null;
            }
            switch (station.Kind)
            {
                case HubPromptKind.Pedestal:
                    // A pedestal's icon depends on its class. Kinds not listed here get no icon.
                    return _runIcons.ForClass(station.Class);
                case HubPromptKind.Waystone:
                    return _runIcons.HubWaystone;
                case HubPromptKind.Ledger:
                    return _runIcons.HubLedger;
                case HubPromptKind.Companions:
                    return _runIcons.HubCompanions;
                case HubPromptKind.Wardrobe:
                    return _runIcons.HubWardrobe;
                default:
                    return null;
            }
        }

        private void ShowStationLabels(string card, SimRunner runner)
        {
            // While a screen is up, every marker hides and every label loses its anchor.
            var screenOpen = runner != null && runner.Screens.Current != RunScreen.None;
            // No anchors while a screen is up, so nothing is placed behind it.
            var anchors = _stations != null && !screenOpen ? _stations.LabelAnchors : null;
            var open = runner != null && runner.Overlays.Any;
            var notice = !open && !string.IsNullOrEmpty(_flow.Message);
            // With any overlay open, no prompt applies. With a flow message showing, the message's
            // own prompt is used. Otherwise the flow's current prompt is used.
            var prompt = open ? HubPrompt.None
                : notice ? _flow.MessagePrompt
                : _flow.Prompt;
            var showCard = !string.IsNullOrEmpty(card);
            // HudView is looked up once, even when it is absent.
            if (!_hudLooked)
            {
                _hud = GetComponent<HudView>();
                _hudLooked = true;
            }
            // The HUD's safe area and blocking rects are passed to every marker for placement.
            var safe = _hud != null ? _hud.SafeRect() : default;
            var blockers = _hud != null ? _hud.Blockers() : null;
            for (var i = 0; i < _stationLabels.Length; i++)
            {
                var station = HubStations.All[i];
                // A station carries the vote card only when a card is showing and the station's
                // zone is the card's zone.
                var isCard = showCard && HubStations.ZoneOf(station) == _cardZone;
                var anchor = anchors != null && i < anchors.Count ? anchors[i] : null;
                var marker = _markers != null ? _markers[i] : null;
                if (marker != null)
                {
                    // A marked station's text label stays hidden; the marker carries it.
                    _stationLabels[i].style.display = DisplayStyle.None;
                    // While a notice is up, markers get no prompt at all, whereas unmarked labels
                    // still read the message's prompt.
                    DriveMarker(marker, i, station, anchor, screenOpen, notice ? HubPrompt.None : prompt, isCard, safe, blockers);
                }
                else
                {
                    // An unmarked station shows its label only while its callout is the plain hint.
                    var shown = anchor != null && HubCallouts.For(station, prompt, isCard) == Game.Callout.Label;
                    _stationLabels[i].style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
                    if (shown)
                    {
                        // Portal labels are key-prompt cards shown at the anchor's ground point,
                        // raised by the anchor's height. Plain labels are placed at the anchor's
                        // position.
                        if (_stationLabels[i] is KeyPrompt hint)
                        {
                            InteractPrompt.Show(hint, _labels, _camera,
                                new Vec2(SimScalar.FromSingle(anchor.position.x),
                                    SimScalar.FromSingle(anchor.position.z)),
                                station.Name, anchor.position.y);
                        }
                        else
                        {
                            InteractPrompt.Place(_stationLabels[i], _labels, _camera, anchor.position);
                        }
                    }
                }
            }

            // A refused portal vote shows its reason just above the portal's marker.
            for (var i = 0; i < _reasons.Length; i++)
            {
                // A reason shows only for a portal marker whose state is NoClass, and never while
                // a screen is up.
                var marker = _stations != null ? _stations.MarkerAt(i) : null;
                var show = !screenOpen && marker != null && _stations.MarkerStates[i] == VoteMarkerState.NoClass;
                _reasons[i].style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
                if (show)
                {
                    InteractPrompt.Place(_reasons[i], _labels, _camera, marker.position + Vector3.up * ReasonHeight);
                }
            }
        }

        // Drives one station's marker each frame: hidden while a screen is up or the waystone
        // panel is open, otherwise ready over its station.
        private void DriveMarker(InteractableMarker marker, int index, HubStations.Station station, Transform anchor,
            bool screenOpen, HubPrompt prompt, bool voteCard, Rect safe, IReadOnlyList<Rect> blockers)
        {
            // The waystone's marker also hides while its own panel is open over it.
            if (screenOpen || (station.Kind == HubPromptKind.Waystone &&
                               _waystonePanel != null &&
                               _waystonePanel.style.display == DisplayStyle.Flex))
            {
                marker.Hide();
                return;
            }
            // The prompt's text goes on the marker only when its callout asks for the marker panel.
            var text = HubCallouts.For(station, prompt, voteCard) == Game.Callout.Prompt
                ? HubFlow.PromptText(prompt, _flow.Role) : null;
            // Without an anchor, the marker falls back to the prompt's point.
            var anchorPoint = anchor != null
                ? new Vec2(SimScalar.FromSingle(anchor.position.x), SimScalar.FromSingle(anchor.position.z))
                : prompt.Point;
            marker.PinToEdge = false;
            // Ledger, companions and wardrobe sit at their anchor at LedgerPromptHeight. Those
            // three and the waystone show no station name on their marker.
            var labeled = station.Kind == HubPromptKind.Ledger || station.Kind == HubPromptKind.Companions || station.Kind == HubPromptKind.Wardrobe;
            var passive = station.Kind == HubPromptKind.Waystone || labeled;
            var point = labeled ? anchorPoint : prompt.Point;
            var height = labeled ? LedgerPromptHeight : 1.6f;
            // Cached per station. The wardrobe's height override below applies only when its prop
            // was found.
            var bounds = PropBounds(index, station);
            if (station.Kind == HubPromptKind.Wardrobe && bounds.HasValue)
            {
                height = bounds.Value.max.y + WardrobePromptGap;
            }
            // A pedestal whose prop wasn't found uses zero-size bounds at its anchor. This
            // fallback isn't cached and is rebuilt each frame.
            if (bounds == null && station.Kind == HubPromptKind.Pedestal && anchor != null)
            {
                bounds = new Bounds(anchor.position, Vector3.zero);
            }
            marker.Show(_camera, anchorPoint, Vector2.zero, point, MarkerState.Ready,
                IconFor(station), passive ? null : station.Name, text, true, safe, blockers, bounds, height);
        }

        // The station prop's world bounds under the hub's props root, taken from its meshes; a
        // prop on a plinth uses the plinth's bounds, raised to the top of a mage hat where there
        // is one. Looked up once per station; null where the prop isn't in the scene.
        private Bounds? PropBounds(int index, HubStations.Station station)
        {
            // The arrays are created on first use and sized to HubStations.All.
            if (_propBounds == null)
            {
                _propBounds = new Bounds?[HubStations.All.Length];
                _propLooked = new bool[HubStations.All.Length];
            }
            if (index < 0)
            {
                return null;
            }
            // _propLooked is set before the search, so a missing root or prop is remembered as
            // null and never searched again.
            if (_propLooked[index])
            {
                return _propBounds[index];
            }
            _propLooked[index] = true;
            var root = GameObject.Find(PropsRoot);
            if (root == null)
            {
                return null;
            }
            // Pedestal props are found under Shrines by class name. Every other station's prop is
            // found by the station's name.
            var name = station.Kind == HubPromptKind.Pedestal ? "Shrines/" + station.Class : station.Name;
            var prop = root.transform.Find(name);
            if (prop == null)
            {
                return null;
            }
            var measured = false;
            var bounds = new Bounds();
            // Starts from the first mesh renderer's bounds and grows to cover the rest. A prop
            // with none yields null.
            foreach (var mesh in prop.GetComponentsInChildren<MeshRenderer>())
            {
                if (!measured)
                {
                    bounds = mesh.bounds;
                    measured = true;
                }
                else
                {
                    bounds.Encapsulate(mesh.bounds);
                }
            }
            if (!measured)
            {
                return null;
            }
            // A plinth replaces the union, so the marker follows the plinth rather than everything
            // on it.
            var plinth = prop.Find("Plinth");
            if (plinth != null)
            {
                bounds = plinth.GetComponent<Renderer>().bounds;
                foreach (var skinnedMesh in prop.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    // A hat raises only the top. The point added sits at the plinth's centre in X
                    // and Z, at the hat's highest Y.
                    if (skinnedMesh.name == "Mage_Hat")
                    {
                        bounds.Encapsulate(new Vector3(
                            bounds.center.x,
                            skinnedMesh.bounds.max.y,
                            bounds.center.z));
                    }
                }
            }
            _propBounds[index] = bounds;
            return bounds;
        }

        // The notice toast: a message brought home from the last run shows for a few seconds.
        private void ShowMessage()
        {
            // A non-empty take-home message replaces any toast, including an earned one, and
            // restarts the timer.
            var take = RunLaunch.TakeHomeMessage();
            if (!string.IsNullOrEmpty(take))
            {
                Message.text = take;
                Message.RemoveFromClassList("hub-message--earned");
                _messageUntil = Time.unscaledTime + MessageSeconds;
            }
            // Display follows the timer every frame, so a toast vanishes on its own after
            // MessageSeconds.
            Message.style.display = Time.unscaledTime < _messageUntil ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private void Fade()
        {
            _connection.style.display = PartyDoor.Busy ? DisplayStyle.Flex : DisplayStyle.None;
            if (PartyDoor.Busy)
            {
                _connectionStatus.text = PartyDoor.ConnectionStatus ?? "Connecting";
                // The activity bar's left edge moves as 70% times Motion.Pulse of unscaled time.
                _connectionActivity.style.left = Length.Percent(70f * Motion.Pulse(Time.unscaledTime));
            }
            var target = PartyDoor.Transitioning ? 1f : 0f;
            // Moves at most 1 per half second. At 60 frames a second each step is about 0.033, so
            // a full fade takes 30 frames.
            _fadeAlpha = Mathf.MoveTowards(_fadeAlpha, target, Time.unscaledDeltaTime / 0.5f);
            _fade.style.opacity = _fadeAlpha;
            // The cover is removed from display once it reaches zero, so it blocks nothing while
            // clear.
            _fade.style.display = _fadeAlpha > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private void ShowCodePanel(bool hosting, SimRunner runner)
        {
            var hub = runner != null ? runner.Hub : null;
            // The code shows on the waystone panel only while hosting in a hub that has a
            // waystone.
            if (!hosting || hub == null || !hub.HasWaystone)
            {
                _codePanel.style.display = DisplayStyle.None;
                return;
            }
            _codePanel.style.display = DisplayStyle.Flex;
        }

        private void ShowWaystonePanel(SimRunner runner)
        {
            // Placed every frame, even when hidden, so the hit box follows the panel's display
            // state.
            PlaceWaystoneWorldDocument(runner);
            var shown = runner != null && runner.Overlays.HubPanel &&
                        runner.Screens.Current == RunScreen.None && !runner.Overlays.Menu.IsOpen;
            var open = _waystonePanel.style.display == DisplayStyle.Flex;
            // A panel left open while the party's role changed goes back to the new role's first page.
            if (shown && open && _panelKeyedTo.HasValue && _panelKeyedTo.Value != PartyDoor.Role)
            {
                _panelKeyedTo = PartyDoor.Role;
                SetPage(PartyDoor.Role, WaystoneStep.Menu);
            }
            // Past the role check, only a change between shown and hidden does any more work.
            if (shown == open)
            {
                return;
            }
            _waystonePanel.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            if (!shown)
            {
                HubPanels.BlurWithin(_waystonePanel);
                SetCodeEditing(false);
                return;
            }
            // Each opening is keyed to the current role and starts on that role's menu page.
            _panelKeyedTo = PartyDoor.Role;
            SetPage(PartyDoor.Role, WaystoneStep.Menu);
            Motion.Enter(_waystonePanel);
        }

        private void ShowNamePanel(SimRunner runner)
        {
            var shown = runner != null && runner.Overlays.NamePanel;
            // While the archive is open the ledger stays hidden. If the overlay has dropped
            // meanwhile, the archive closes too and the ledger's own hiding runs below.
            if (_archiveOpen)
            {
                if (shown)
                {
                    return;
                }
                _archiveOpen = false;
                _archive?.Hide();
            }
            var open = _namePanel.style.display == DisplayStyle.Flex;
            if (shown == open)
            {
                return;
            }
            _namePanel.style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            if (!shown)
            {
                HubPanels.BlurWithin(_namePanel);
                return;
            }
            // On each opening the field loads the stored name and is validated. Titles are
            // refreshed with their list closed, achievements are marked seen, the guard is armed
            // and the field takes focus.
            _nameField.value = Preferences.PlayerName;
            CheckName();
            RefreshTitles();
            ShowTitleList(false);
            PlayerAchievements.MarkAllSeen();
            _nameGuard.Arm(KeyNames.Interact);
            _nameField.Focus();
        }

        // The portal vote card over the pillar of the zone the player is voting on. Returns the
        // card's text, empty when there is none, so the station labels read the same zone.
        private string ShowVoteCard(SimWorld world, SimRunner runner)
        {
            var hub = world?.Hub;
            // -1 when there is no hub or no runner. The station labels then treat no station as
            // carrying the card.
            _cardZone = hub != null && runner != null
                ? PortalVoteLook.CardZone(world, runner.PlayerId) : -1;
            var card = hub != null && runner != null
                ? PortalVoteLook.Card(world, runner.PlayerId, _cardZone) : string.Empty;
            if (string.IsNullOrEmpty(card))
            {
                InteractPrompt.Hide(_voteCard);
                return card;
            }
            // A counting vote adds the counting class to the card and shows the rim in its
            // counting state.
            var counting = PortalVoteLook.Counting(world);
            _voteCard.EnableInClassList("vote-counting", counting);
            VoteRim.Show(_voteRim, counting);
            var anchor = PortalAnchor(_cardZone);
            if (anchor != null)
            {
                // Seated on the portal's anchor.
                InteractPrompt.Show(_voteCard, _container, _camera,
                    new Vec2(SimScalar.FromSingle(anchor.position.x), SimScalar.FromSingle(anchor.position.z)), card,
                    anchor.position.y);
            }
            else
            {
                // Without a portal anchor, the card floats over the zone's centre at
                // CountdownHeight.
                InteractPrompt.Show(_voteCard, _container, _camera, hub.Zones[_cardZone].Centre, card, CountdownHeight);
            }
            return card;
        }

        // A portal's world label: its name on a key-prompt card.
        private static VisualElement PortalLabel(string name)
        {
            var label = InteractPrompt.New();
            label.AddToClassList("portal-countdown");
            label.Set(name);
            return label;
        }

        private Transform PortalAnchor(int zone)
        {
            // The first station whose zone matches gives the anchor, searching only as far as both
            // lists reach.
            var anchors = _stations != null ? _stations.LabelAnchors : null;
            if (anchors == null)
            {
                return null;
            }
            for (var i = 0; i < HubStations.All.Length && i < anchors.Count; i++)
            {
                if (HubStations.ZoneOf(HubStations.All[i]) == zone)
                {
                    return anchors[i];
                }
            }
            return null;
        }

        private void CheckName()
        {
            // The problem is a message, or null when the name is acceptable. The cleaned form is
            // ignored here.
            var problem = PlayerNames.Problem(_nameField.value, out _);
            _nameReason.text = problem ?? string.Empty;
            _nameSave.SetEnabled(problem == null);
        }

        private void RollName()
        {
            // Setting the value fires the change callback, so the rolled name is validated at
            // once.
            _nameField.value = PlayerNames.Roll();
            _nameField.Focus();
        }

        // Saves the cleaned name to the preferences and sends it to the party.
        private void SaveName()
        {
            // Validates again on save. The cleaned form, not the raw field text, is what gets
            // stored.
            if (PlayerNames.Problem(_nameField.value, out var cleaned) != null)
            {
                return;
            }
            Preferences.SetPlayerName(cleaned);
            // The party receives the name read back from Preferences after saving.
            RunLaunch.Party?.SetLocalName(Preferences.PlayerName);
            CloseNamePanel();
        }

        private void CloseNamePanel()
        {
            var runner = _flow != null ? _flow.Runner : null;
            if (runner != null)
            {
                // Only the overlay flag changes. ShowNamePanel hides the panel on the next frame.
                runner.Overlays.NamePanel = false;
            }
        }

        // Opens the name panel with the given text already in the field.
        public void StageNamePanel(string text)
        {
            var runner = _flow != null ? _flow.Runner : null;
            if (runner != null)
            {
                runner.Overlays.NamePanel = true;
            }
            // Showing at once loads the stored name. The field is overwritten with the given text
            // only afterwards, so this order matters. If the panel is already open, nothing is
            // reloaded.
            ShowNamePanel(runner);
            _nameField.value = text;
            CheckName();
        }

        // Opens the waystone panel on a given page with a code already entered. The panel isn't
        // keyed to a role, so a role change doesn't reset it.
        public void StageWaystonePanel(HubRole role, WaystoneStep step, string code)
        {
            var runner = _flow != null ? _flow.Runner : null;
            if (runner != null)
            {
                runner.Overlays.HubPanel = true;
            }
            // Opening would reset to the role's menu page, so the requested page is set
            // afterwards.
            ShowWaystonePanel(runner);
            SetPage(role, step);
            // Cleared after ShowWaystonePanel keyed the panel, so a later role change leaves this
            // page alone.
            _panelKeyedTo = null;
            _codeEntry.Field.value = code ?? string.Empty;
            // Called explicitly, so the status and join buttons match the staged code.
            RefreshJoinButtons();
        }

        // Starts joining the entered code. A failure reported while the panel still shows that
        // code lands in the status line.
        private void Join()
        {
            // Needs a complete code and an idle PartyDoor.
            if (!_codeEntry.Complete || PartyDoor.Busy)
            {
                return;
            }
            var code = _codeEntry.Value;
            // Focus leaves the field before the join starts.
            HubPanels.BlurWithin(_waystonePanel);
            PartyDoor.BeginJoin(code, error =>
            {
                // Unity's overloaded null also catches a destroyed view. A callback for a view
                // that is gone, disabled or hidden returns false, meaning the error was not shown.
                if (this == null || !isActiveAndEnabled ||
                    _waystonePanel.style.display != DisplayStyle.Flex)
                {
                    return false;
                }
                var currentRunner = _flow?.Runner;
                RefreshJoinButtons();
                // The error is also dropped when the hub overlay has closed or the field now holds
                // a different code than the one being joined.
                if ((currentRunner != null && !currentRunner.Overlays.HubPanel) ||
                    _codeEntry.Value != code)
                {
                    return false;
                }
                _codeStatus.text = error;
                _codeStatus.RemoveFromClassList("hub-code-status--ready");
                _codeStatus.AddToClassList("hub-code-status--error");
                return true;
            });
            // Only when BeginJoin left PartyDoor busy does the status switch to the joining text,
            // with the buttons refreshed to disabled.
            if (PartyDoor.Busy)
            {
                RefreshJoinButtons();
                _codeStatus.text = "Joining party…";
                _codeStatus.RemoveFromClassList("hub-code-status--ready");
            }
        }

        private void ClosePanel()
        {
            var runner = _flow != null ? _flow.Runner : null;
            if (runner != null)
            {
                // The overlay flag goes off first, then code editing clears and focus leaves the
                // panel.
                runner.Overlays.HubPanel = false;
            }
            SetCodeEditing(false);
            HubPanels.BlurWithin(_waystonePanel);
        }

        private void ShowPings(bool hidden, bool numbered)
        {
            if (!_worldLooked)
            {
                _worldView = FindAnyObjectByType<WorldView>();
                _worldLooked = true;
            }
            // Without a world view the board is null, and the markers are bound to nothing.
            var board = _worldView != null ? _worldView.Pings : null;
            _pingMarkers.Bind(board);
            _pingMarkers.Numbered = numbered;
            _pingMarkers.Show(board?.Live(PingBoard.Now), PingBoard.Now, _camera, default, null, hidden);
        }
        private static void CopyCode()
        {
            var transport = RunLaunch.ActiveTransport;
            // Uses the same code source as LateUpdate's hosting check, and copies only while a
            // transport is active and the code is non-empty.
            var code = RunLaunch.JoinCode ?? transport?.JoinCode;
            if (transport != null && !string.IsNullOrEmpty(code))
            {
                GUIUtility.systemCopyBuffer = code;
            }
        }

        private void LateUpdate()
        {
            // The touch controls are driven every frame, before the prompt check.
            if (_mobile != null)
            {
                // Runs before the Prompt check, so touch controls update even when the rest of the
                // hub UI wasn't built.
                var runner = _flow.Runner;
                var mobileWorld = runner.Loop?.World;
                _mobile.ViewCamera = Camera.main;
                _mobile.BindLoop(runner.Loop);
                _mobile.PingBlocked = runner.Overlays.Any;
                _mobile.Refresh(mobileWorld, mobileWorld?.FindPlayer(runner.PlayerId), runner.Overlays.BlocksInput || runner.Screens.Current != RunScreen.None,
                    runner.Overlays.Menu.Page == MenuPage.Settings);
            }
            // Null Prompt means OnEnable built nothing or OnDisable has run.
            if (Prompt == null)
            {
                return;
            }
            _container.EnableInClassList("hub-content--touch", MobileInputMode.Enabled);

            // The hub layer hides whenever a screen other than the hub is up.
            var current = _flow != null && _flow.Runner != null ? _flow.Runner.Screens.Current : RunScreen.None;
            _container.style.display = current == RunScreen.None ? DisplayStyle.Flex : DisplayStyle.None;
            if (_version != null)
            {
                // The version label shows when there is no runner or the menu is fully closed.
                _version.style.display = _flow == null || _flow.Runner == null || _flow.Runner.Overlays.Menu.Page == MenuPage.Closed
                    ? DisplayStyle.Flex : DisplayStyle.None;
            }
            _botParty?.Refresh();
            if (_botPartyHost != null)
            {
                var runner = _flow?.Runner;
                var show = runner != null && runner.Overlays.CompanionsPanel &&
                           _flow.Prompt.Kind == HubPromptKind.Companions &&
                           runner.Screens.Current == RunScreen.None && !runner.Overlays.Menu.IsOpen;
                // The bot panel is expanded each time its host goes from hidden to shown.
                if (show && _botPartyHost.style.display == DisplayStyle.None)
                {
                    _botParty.SetExpanded(true);
                }
                if (!show)
                {
                    HubPanels.BlurWithin(_botPartyHost);
                }
                _botPartyHost.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            }

            ShowMessage();
            Fade();

            var transport = RunLaunch.ActiveTransport;
            var code = RunLaunch.JoinCode ?? transport?.JoinCode;
            // Hosting means an active transport with a non-empty code. That drives both the code
            // display and the waystone's code panel.
            var hosting = transport != null && !string.IsNullOrEmpty(code);
            _codeDisplay.SetCode(hosting ? code : string.Empty);
            JoinCodeLabel.style.display = hosting ? DisplayStyle.Flex : DisplayStyle.None;
            // Without a flow, the code panel, pings, wheel and cursor are hidden and the rest of
            // the frame is skipped.
            if (_flow == null)
            {
                _codePanel.style.display = DisplayStyle.None;
                _pingMarkers.Hide();
                _wheelHost.Update(null, null, -1, true);
                _cursor.Hide();
                return;
            }
            if (_camera == null)
            {
                _camera = Camera.main;
            }

            var runner2 = _flow.Runner;
            var world = runner2 != null && runner2.Loop != null ? runner2.Loop.World : null;
            var screenUp = current != RunScreen.None ||
                (runner2 != null && runner2.Overlays.Menu.IsOpen);
            // Pings are numbered only when there's more than one player.
            ShowPings(screenUp, world != null && world.Players.Count > 1);
            // Looked up on the runner each frame until found, then kept.
            if (_callouts == null && runner2 != null)
            {
                runner2.TryGetComponent(out _callouts);
            }
            // Touch mode drives the wheel from the touch controls. Otherwise the callout input
            // drives it.
            if (MobileInputMode.Enabled && _mobile != null)
            {
                _wheelHost.UpdateTouch(_mobile, world, runner2 != null ? runner2.PlayerId : -1, screenUp);
            }
            else
            {
                _wheelHost.Update(_callouts, world, runner2 != null ? runner2.PlayerId : -1, screenUp);
            }
            _cursor.Drive(world != null, runner2 == null || runner2.Overlays.Any ||
                current != RunScreen.None, _camera, runner2 != null ? runner2.PlayerId : -1);
            // The vote card runs first because ShowStationLabels reads its text and _cardZone. The
            // waystone panel runs before the labels because DriveMarker hides the waystone marker
            // while the panel shows.
            var card = ShowVoteCard(world, runner2);
            ShowWaystonePanel(runner2);
            ShowStationLabels(card, runner2);
            ShowCodePanel(hosting, runner2);
            ShowNamePanel(runner2);
            ShowWardrobePanel(runner2);
            ShowNewDots();
            // Both field guards release once interact is no longer held.
            if (runner2 != null && runner2.Input != null && !runner2.Input.InteractHeld)
            {
                _codeGuard.Release();
                _nameGuard.Release();
            }

            // The flow's message rides the bottom prompt while no overlay is open.
            if (runner2 != null && runner2.Overlays.Any)
            {
                InteractPrompt.Hide(Prompt);
            }
            else if (!string.IsNullOrEmpty(_flow.Message))
            {
                InteractPrompt.Show(Prompt, _container, _camera, _flow.MessagePoint, _flow.Message, 1.6f);
            }
            else
            {
                InteractPrompt.Hide(Prompt);
            }
        }
    }
}
