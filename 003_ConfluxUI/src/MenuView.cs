/*
 * Builds a pause overlay in UI Toolkit and, each LateUpdate, mirrors whichever page the
 * SimRunner's PauseMenu reports. OnEnable builds every page once and hides them all. LateUpdate
 * spots page changes, switches which panel is displayed and resets the title fade. The title card
 * is dismissed by a click, a key press or its Enter button, then fades out before closing the menu
 * and calling PartyPump.EnteredHub. A separate party-recovery card and a timed party announcement
 * are driven by PartyPump state polled every frame, and the party and abandon entries depend on
 * PartyDoor.Role and whether a run is in progress.
 */
using System;
using Conflux.Game;
using Conflux.Net.Transport;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// The pause overlay.
    ///
    /// Title, main, confirmation, settings and controls pages.
    [RequireComponent(typeof(UIDocument))]
    public sealed class MenuView : MonoBehaviour
    {
        /// <summary>
        /// Public so other code can show the same line; LateUpdate restores it on every page change
        /// because Abandon may overwrite it with a retry hint.
        /// </summary>
        public const string MainNote = "The world keeps going.";
        /// <summary>
        /// Measured against unscaled time, so the fade still advances when the game's time scale is
        /// zero.
        /// </summary>
        const float TitleFadeSeconds = 0.9f;
        /// <summary>
        /// Static, so the welcome card is offered once per play session rather than once per
        /// component instance or enable cycle.
        /// </summary>
        static bool _titleOffered;

        /// <summary>
        /// Runs before the first scene loads, so each play session starts with the title not yet
        /// offered, even when static state survives between sessions in the editor.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetTitleOffer() => _titleOffered = false;

        [SerializeField] SimRunner _runner;
        [SerializeField] StyleSheet _style;

        VisualElement _layer;
        VisualElement _content;
        VisualElement _main;
        ScrollView _mainOptions;
        VisualElement _confirmAbandon, _confirmLeave;
        VisualElement _recoveryLayer;
        VisualElement _recoveryContent;
        VisualElement _title;
        Label _recoveryTitle, _recoveryNote;
        KitButton _recoveryAccept, _recoveryDismiss, _recoveryReopen;
        VisualElement _partyNotice;
        Label _partyNoticeText;
        HudView _hud;
        float _partyNoticeUntil;
        Label _mainNote, _abandonNote;
        Label _pressAny;
        KitButton _titleEnter, _titleSettings, _party, _abandon;
        TitleBackdrop _titleBackdrop;
        SettingsPage _settings;
        ControlsPage _controls;
        /// <summary>
        /// Casting -1 gives a value that is not a real page, so the first LateUpdate always sees a
        /// page change and lays the panels out; OnDisable restores it for the same reason.
        /// </summary>
        MenuPage _shown = (MenuPage)(-1);
        /// <summary>
        /// Goes from 1 down to 0 during the title fade; 1 means fully visible.
        /// </summary>
        float _titleAlpha = 1f;
        /// <summary>
        /// _titleContext keeps the title backdrop up while Settings or Controls are opened from the
        /// title, and is cleared on any other page.
        /// </summary>
        bool _titleFading, _titleContext;
        /// <summary>
        /// Records the frame the title appeared, so a key press on that same frame cannot dismiss
        /// it.
        /// </summary>
        int _titleShownFrame = -1;

        /// <summary>
        /// Null when no runner is assigned; the button callbacks use ?. on it, and LateUpdate does
        /// nothing while it is null.
        /// </summary>
        PauseMenu Menu => _runner != null ? _runner.Overlays.Menu : null;

        void OnEnable()
        {
            // If the document has no root yet, nothing is built and _layer stays null, which keeps
            // LateUpdate idle.
            VisualElement root = GetComponent<UIDocument>().rootVisualElement;
            if (root == null) return;
            // The Contains check keeps repeated enables from stacking the same sheet.
            if (_style != null && !root.styleSheets.Contains(_style)) root.styleSheets.Add(_style);

            _layer = new VisualElement { name = "menu" };
            _layer.AddToClassList("m-layer");
            // Starts hidden; LateUpdate shows it only when the menu's page is not Closed.
            _layer.style.display = DisplayStyle.None;
            UiLayers.Add(root, _layer, UiLayer.Menu);
            _titleBackdrop = new TitleBackdrop { style = { display = DisplayStyle.None } };
            _layer.Add(_titleBackdrop);

            _content = new VisualElement { name = "menu-content" };
            _content.AddToClassList("m-safe-content");
            _layer.Add(_content);

            // Unhandled clicks on the title (not on its buttons) enter the hub.
            _layer.RegisterCallback<PointerDownEvent>(evt =>
            {
                // Only the primary button counts.
                if (evt.button != 0) return;
                if (Menu is not { Page: MenuPage.Title }) return;
                // Walks from the clicked element up toward the layer; any Button on the way means
                // the click belongs to that button.
                for (VisualElement e = evt.target as VisualElement; e != null && e != _layer; e = e.parent)
                    if (e is Button) return;
                DismissTitle();
            }, TrickleDown.NoTrickleDown);

            BootFade.AttachOnce(root);
            _title = new VisualElement { name = "title-card" };
            _title.AddToClassList("m-title-card");
            Label word = MenuKit.Text("m-title-word", "CONFLUX");
            word.AddToClassList("t-display");
            _title.Add(word);
            _title.RegisterCallback<GeometryChangedEvent>(evt =>
            {
                // The wordmark scales with the card width at 14.5%, clamped to 36–112 px, with
                // spacing at 8% of the size; a 400 px card gives 58 px text and 4.64 px spacing.
                float size = Mathf.Clamp(evt.newRect.width * 0.145f, 36f, 112f);
                word.style.fontSize = size;
                word.style.letterSpacing = size * 0.08f;
            });
            var rule = new VisualElement(); rule.AddToClassList("m-title-rule"); _title.Add(rule);
            _titleEnter = MenuKit.ButtonFor("Enter", DismissTitle, true);
            _titleEnter.AddToClassList("m-title-button");
            _title.Add(_titleEnter);
            _titleSettings = MenuKit.ButtonFor("Settings", () => Menu?.Go(MenuPage.Settings));
            _titleSettings.AddToClassList("m-title-button");
            _title.Add(_titleSettings);
            _pressAny = MenuKit.Text("m-title-hint", "Click anywhere or press any key");
            _pressAny.pickingMode = PickingMode.Ignore;
            _title.Add(_pressAny);
            _content.Add(_title);

            _main = MenuKit.Panel("m-menu");
            _main.AddToClassList("m-main-menu");
            var mainHeader = new VisualElement(); mainHeader.AddToClassList("m-main-header");
            mainHeader.Add(MenuKit.Title("Menu"));
            _mainNote = MenuKit.Text("m-muted", MainNote);
            mainHeader.Add(_mainNote);
            _main.Add(mainHeader);
            _main.Add(MenuKit.ButtonFor("Resume", () => Menu?.Close(), true));
            _mainOptions = new ScrollView(ScrollViewMode.Vertical);
            _mainOptions.AddToClassList("m-main-options");
            _main.Add(_mainOptions);
            _mainOptions.Add(MenuKit.ButtonFor("Settings", () => Menu?.Go(MenuPage.Settings)));
            // Shown only to a solo player who has a recovery target, as set in LateUpdate.
            _recoveryReopen = MenuKit.ButtonFor("Reconnect to party",
                PartyPump.ShowRecoveryOffer);
            _mainOptions.Add(_recoveryReopen);
            _party = MenuKit.ButtonFor("Leave party", OnParty);
            _mainOptions.Add(_party);
            _abandon = MenuKit.ButtonFor("Abandon run", OnAbandon);
            _mainOptions.Add(_abandon);
            _mainOptions.Add(MenuKit.ButtonFor("Quit to desktop", Application.Quit));
            _content.Add(_main);

            _confirmAbandon = MenuKit.Panel("m-menu");
            _confirmAbandon.AddToClassList("m-confirm-party");
            _confirmAbandon.AddToClassList("m-confirm-end-run");
            _confirmAbandon.Add(MenuKit.Title("End the run?"));
            _confirmAbandon.Add(MenuKit.Text("m-muted",
                "Both choices end the run for everyone.\nEnd run keeps the party together.\nDisband sends each player to their hub."));
            // Stays empty and hidden until Abandon fails while this confirmation page is showing.
            _abandonNote = MenuKit.Text("m-warning", string.Empty);
            _confirmAbandon.Add(_abandonNote);
            var back = MenuKit.ButtonFor("Back", () => Menu?.Back());
            back.Cue = UiCue.Back;
            _confirmAbandon.Add(MenuKit.Row(back,
                MenuKit.ButtonFor("End run", Abandon, false, true),
                MenuKit.ButtonFor("Disband", CloseParty, false, true)));
            _content.Add(_confirmAbandon);

            _confirmLeave = MenuKit.Panel("m-menu");
            _confirmLeave.AddToClassList("m-confirm-party");
            _confirmLeave.Add(MenuKit.Title("Leave the run and party?"));
            _confirmLeave.Add(MenuKit.Text("m-muted",
                "You’ll return to your own hub.\nYour party can keep playing."));
            var backLeave = MenuKit.ButtonFor("Back", () => Menu?.Back());
            backLeave.Cue = UiCue.Back;
            _confirmLeave.Add(MenuKit.Row(backLeave,
                MenuKit.ButtonFor("Leave party", LeaveParty, false, true)));
            _content.Add(_confirmLeave);

            // Settings and Controls are handed callbacks into the PauseMenu instead of a reference
            // to this view.
            _settings = new SettingsPage(back: () => Menu?.Back(), controls: () => Menu?.Go(MenuPage.Controls));
            _content.Add(_settings);
            // Input is read through a delegate each time, so a runner assigned later is still
            // picked up; the tab callback returns to Settings and then opens the requested tab.
            _controls = new ControlsPage(() => _runner != null ? _runner.Input : null,
                back: () => Menu?.Back(),
                tab: tab => { Menu?.Back(); _settings.ShowTab(tab); });
            _content.Add(_controls);
            _content.Add(VersionLabel.New());

            // Kept outside _layer, so the recovery card can show while the pause menu is closed;
            // its visibility follows PartyPump.RecoveryBlocksInput alone.
            _recoveryLayer = new VisualElement { name = "party-recovery" };
            _recoveryLayer.AddToClassList("m-layer");
            _recoveryContent = new VisualElement();
            _recoveryContent.AddToClassList("m-safe-content");
            VisualElement card = MenuKit.Panel("m-menu");
            card.AddToClassList("m-confirm-party");
            _recoveryTitle = MenuKit.Title("Reconnect to party?");
            card.Add(_recoveryTitle);
            _recoveryNote = MenuKit.Text("m-muted", "");
            card.Add(_recoveryNote);
            card.Add(MenuKit.Text("m-muted", "Hub menu → Reconnect to party"));
            _recoveryAccept = MenuKit.ButtonFor("Reconnect",
                PartyPump.AcceptRecovery, true);
            _recoveryDismiss = MenuKit.ButtonFor("Not now",
                PartyPump.DismissRecovery);
            card.Add(MenuKit.Row(_recoveryDismiss, _recoveryAccept));
            _recoveryContent.Add(card);
            _recoveryLayer.Add(_recoveryContent);
            UiLayers.Add(root, _recoveryLayer, UiLayer.Menu);
            _recoveryLayer.style.display = DisplayStyle.None;

            // May be null; it is only used to push the party notice below the HUD's top status.
            _hud = GetComponent<HudView>();
            _partyNotice = Kit.Panel("party-announcement");
            _partyNotice.name = "party-announcement";
            // Ignores picking, so the notice never blocks clicks on what lies beneath it.
            _partyNotice.pickingMode = PickingMode.Ignore;
            _partyNoticeText = Kit.Text("party-announcement-text", "");
            _partyNotice.Add(_partyNoticeText);
            _partyNotice.style.display = DisplayStyle.None;
            UiLayers.Add(root, _partyNotice, UiLayer.Menu);
        }

        /// <summary>
        /// Pages are told to leave before their elements are detached; resetting _shown makes the
        /// next enable redo the full page layout.
        /// </summary>
        void OnDisable()
        {
            _controls?.Leave();
            _settings?.Leave();
            _layer?.RemoveFromHierarchy();
            _recoveryLayer?.RemoveFromHierarchy();
            _recoveryLayer = null;
            _partyNotice?.RemoveFromHierarchy();
            _partyNotice = null;
            _layer = null;
            _content = null;
            _shown = (MenuPage)(-1);
        }

        void LateUpdate()
        {
            PauseMenu m = Menu;
            if (_layer == null || m == null) return;

            ShowPartyNotices();
            // The layer's parent gives the available viewport size, measured in panel units.
            Vector2 viewport = _layer.parent.layout.size;
            // With mobile input, overlays are fitted to the gameplay bounds inside the device safe
            // area; otherwise they use the whole viewport.
            Rect safe = MobileInputMode.Enabled
                ? MobileControls.GameplayBounds(MobileControls.DeviceSafeArea, viewport,
                    new Vector2(Screen.width, Screen.height))
                : new Rect(Vector2.zero, viewport);
            MobileControls.FitOverlay(_layer, _content, safe, viewport);
            // Below 440 px of safe width the end-run confirmation switches to its narrow layout
            // class.
            _confirmAbandon.EnableInClassList("m-confirm-end-run--narrow", safe.width < 440f);
            _recoveryReopen.style.display = Shown(
                PartyDoor.Role == HubRole.Solo && PartyPump.HasRecoveryTarget);

            // First frame in the hub: the welcome card.
            if (!_titleOffered && _runner.Mode == SceneMode.Hub)
            {
                // Set before showing the title, so the card is offered only once, even after
                // returning to the hub later in the session.
                _titleOffered = true;
                m.ShowTitle();
            }
            MenuPage p = m.Page;
            _layer.EnableInClassList("m-layer--touch-preview",
                MobileInputMode.Enabled && p == MenuPage.Settings);
            // Everything in this block runs only on the frame the page changes, not on every
            // frame.
            if (p != _shown)
            {
                // Controls is left when navigating away from it, and Settings whenever the new
                // page is not Settings; this includes going from Settings to Controls.
                if (_shown == MenuPage.Controls) _controls.Leave();
                if (p != MenuPage.Settings) _settings.Leave();
                _shown = p;
                // Title sets the context, Settings and Controls keep it, and any other page clears
                // it; Title → Settings → Back keeps the backdrop, while Main drops it.
                if (p == MenuPage.Title) _titleContext = true;
                else if (p != MenuPage.Settings && p != MenuPage.Controls) _titleContext = false;
                _titleBackdrop.style.display = Shown(_titleContext);
                _layer.EnableInClassList("m-layer--title", _titleContext);
                _layer.style.display = Shown(p != MenuPage.Closed);
                // Clears any half-finished title fade, so a page reached mid-fade appears at full
                // opacity.
                _layer.style.opacity = 1f;
                _title.style.opacity = 1f;
                _titleAlpha = 1f;
                _titleFading = false;
                if (p == MenuPage.Title)
                {
                    // Every welcome restarts the wordmark's entrance behind it.
                    _titleShownFrame = Time.frameCount;
                    _titleBackdrop.ResetMotion();
                }
                _title.style.display = Shown(p == MenuPage.Title);
                // Restores the default note, replacing any retry hint left by Abandon.
                _mainNote.text = MainNote;
                _abandonNote.style.display = DisplayStyle.None;
                _main.style.display = Shown(p == MenuPage.Main);
                // The options list opens scrolled to the top each time Main is shown.
                if (p == MenuPage.Main) _mainOptions.scrollOffset = Vector2.zero;
                _confirmAbandon.style.display = Shown(p == MenuPage.ConfirmAbandon);
                _confirmLeave.style.display = Shown(p == MenuPage.ConfirmLeave);
                _settings.style.display = Shown(p == MenuPage.Settings);
                if (p == MenuPage.Settings) _settings.Refresh();
                _controls.style.display = Shown(p == MenuPage.Controls);
                if (p == MenuPage.Controls) _controls.Refresh();
                // Title and Closed have no panel here and pass null.
                VisualElement focus = p == MenuPage.Main ? _main
                    : p == MenuPage.ConfirmAbandon ? _confirmAbandon : p == MenuPage.ConfirmLeave ? _confirmLeave
                    : p == MenuPage.Settings ? _settings : p == MenuPage.Controls ? (VisualElement)_controls : null;
                Motion.Enter(focus);
            }
            // The title needs per-frame work for its backdrop animation, key handling and fade.
            if (m.Page == MenuPage.Title) UpdateTitle();
            if (_recoveryLayer != null)
            {
                // The recovery card is fitted to the same safe rect as the menu.
                MobileControls.FitOverlay(_recoveryLayer, _recoveryContent, safe, viewport);
                _recoveryLayer.style.display = Shown(PartyPump.RecoveryBlocksInput);
                bool checking = PartyPump.RecoveryBusy;
                bool failed = PartyPump.RecoveryStatus == PartyPump.RecoveryNotice.Failed;
                // Busy takes priority over failed; with neither, the default prompt is shown.
                _recoveryTitle.text = checking ? "Reconnecting…" : failed ? "Couldn’t reconnect" : "Reconnect to party?";
                _recoveryNote.text = checking ? "Waiting for the party connection."
                    : PartyPump.RecoveryStatus switch
                    {
                        PartyPump.RecoveryNotice.Interrupted => "Your connection to the party was interrupted.",
                        PartyPump.RecoveryNotice.Failed => "Check that the host is still in-game.",
                        _ => "Your previous party may still be playing.",
                    };
                // After a failure the accept button becomes a retry, and both buttons are disabled
                // while a reconnect is in progress.
                _recoveryAccept.Text = failed ? "Try again" : "Reconnect";
                _recoveryAccept.SetEnabled(!checking);
                _recoveryDismiss.SetEnabled(!checking);
            }
            // Settings is ticked every frame whatever the page, while Controls is ticked only
            // while it is shown.
            _settings.Tick();
            if (p == MenuPage.Controls)
            {
                _controls.Tick();
            }
            // Entries are recomputed every frame on Main, because the role and run state can
            // change while the menu is open.
            if (p == MenuPage.Main)
                RefreshEntries();
        }

        /// <summary>
        /// Hides the key hint on mobile and locks the title buttons once the fade starts.
        /// </summary>
        void UpdateTitle()
        {
            _pressAny.style.display = Shown(!MobileInputMode.Enabled);
            _titleEnter.SetEnabled(!_titleFading);
            _titleSettings.SetEnabled(!_titleFading);
            _pressAny.style.opacity = 1f;
            // The backdrop receives fade progress, 0 before dismissal rising to 1 as _titleAlpha
            // falls.
            _titleBackdrop.Tick(Time.unscaledTime, _titleFading ? 1f - _titleAlpha : 0f);
            if (_titleFading)
            {
                // Alpha drops by frame time / 0.9, so it reaches 0 after about 0.9 s; the card's
                // opacity maps alpha 0.35–1 to 0–1, so the card is gone after about 0.585 s while
                // the whole layer fades over the full 0.9 s.
                _titleAlpha -= Time.unscaledDeltaTime / TitleFadeSeconds;
                _title.style.opacity = Mathf.SmoothStep(0f, 1f,
                    Mathf.Clamp01((_titleAlpha - 0.35f) / 0.65f));
                _layer.style.opacity = Mathf.SmoothStep(0f, 1f, Mathf.Max(0f, _titleAlpha));
                // When the fade ends, opacity is restored for next time, the menu closes and the
                // layer is hidden at once instead of waiting for the next page check.
                if (_titleAlpha > 0f) return;
                _titleFading = false;
                _layer.style.opacity = 1f;
                Menu.Close();
                _layer.style.display = DisplayStyle.None;
                PartyPump.EnteredHub();
                return;
            }
            // Not on the title's first frame.
            if (Time.frameCount == _titleShownFrame) return;
            // There is no keyboard when Keyboard.current is null; pointer dismissal goes through
            // the layer's PointerDownEvent callback instead.
            Keyboard k = Keyboard.current;
            if (k != null && k.anyKey.wasPressedThisFrame) DismissTitle();
        }

        /// <summary>
        /// Does nothing unless the title is showing and not already fading, so repeated clicks or
        /// keys cannot restart the fade.
        /// </summary>
        void DismissTitle()
        {
            if (Menu is not { Page: MenuPage.Title } || _titleFading) return;
            _titleFading = true;
            _titleAlpha = 1f;
        }

        /// <summary>
        /// One announcement is shown at a time for 3.5 s of unscaled time; the next is not taken
        /// from PartyPump until the current one expires.
        /// </summary>
        void ShowPartyNotices()
        {
            if (Time.unscaledTime >= _partyNoticeUntil
                && PartyPump.TryTakeAnnouncement(out string notice))
            {
                _partyNoticeText.text = notice;
                _partyNoticeUntil = Time.unscaledTime + 3.5f;
            }
            bool visible = Time.unscaledTime < _partyNoticeUntil;
            _partyNotice.style.display = Shown(visible);
            if (!visible) return;
            // Sits at least 22 px from the top, or 12 px below the HUD's top status once that
            // bottom edge is converted into the notice parent's local space.
            float top = 22f;
            float hudBottom = _hud != null ? _hud.TopStatusBottom : 0f;
            if (hudBottom > 0f)
                top = Mathf.Max(top,
                    _partyNotice.parent.WorldToLocal(new Vector2(0f, hudBottom)).y + 12f);
            _partyNotice.style.top = top;
        }

        static DisplayStyle Shown(bool on) => on ? DisplayStyle.Flex : DisplayStyle.None;

        /// <summary>
        /// Host: "End run" shows during a run, and the close-party entry shows only outside one.
        /// Guest: abandon is hidden, and the party entry reads "Leave run and party" during a run.
        /// Solo: abandon shows during a run, and the party entry is hidden.
        /// </summary>
        void RefreshEntries()
        {
            HubRole role = PartyDoor.Role;
            var run = _runner.Run;
            bool runActive = _runner.Mode == SceneMode.Run && run != null && !run.Over;
            _abandon.style.display = Shown(runActive && role != HubRole.Guest);
            _abandon.Text = role == HubRole.Host ? "End run" : "Abandon run";
            _party.style.display = Shown(role == HubRole.Guest || (role == HubRole.Host && !runActive));
            _party.Text = role == HubRole.Host ? WaystoneMenu.Label(WaystoneAction.CloseParty)
                : runActive ? "Leave run and party" : "Leave party";
        }

        /// <summary>
        /// During a run, a guest is sent to the leave confirmation and a host gets no action at
        /// all; otherwise the menu closes before the party call.
        /// </summary>
        void OnParty()
        {
            HubRole role = PartyDoor.Role;
            var run = _runner.Run;
            bool runActive = _runner.Mode == SceneMode.Run && run != null && !run.Over;
            if (role != HubRole.Solo && runActive)
            {
                if (role == HubRole.Guest) Menu?.Go(MenuPage.ConfirmLeave);
                return;
            }
            Menu?.Close();
            if (role == HubRole.Host) PartyDoor.CloseParty();
            else if (role == HubRole.Guest) PartyDoor.Leave();
        }

        /// <summary>
        /// Re-checks the role, since it may have changed while the confirmation was open.
        /// </summary>
        void LeaveParty()
        {
            Menu?.Close();
            if (PartyDoor.Role == HubRole.Guest) PartyDoor.Leave();
        }

        void CloseParty()
        {
            Menu?.Close();
            PartyDoor.CloseParty();
        }

        /// <summary>
        /// A host goes through the confirmation offering End run or Disband, a guest gets nothing,
        /// and a solo player abandons at once.
        /// </summary>
        void OnAbandon()
        {
            HubRole role = PartyDoor.Role;
            if (role == HubRole.Host) Menu.Go(MenuPage.ConfirmAbandon);
            else if (role != HubRole.Guest) Abandon();
        }

        void Abandon()
        {
            // Queue can refuse the action; the menu closes only when it is accepted.
            if (_runner.Queue(PlayerAction.Abandon()))
            {
                Menu.Close();
                return;
            }
            // On refusal the retry hint appears on whichever page is visible: the confirmation
            // note there, otherwise the main note.
            if (Menu.Page == MenuPage.ConfirmAbandon)
            {
                _abandonNote.text = "One moment, then try again";
                _abandonNote.style.display = DisplayStyle.Flex;
                return;
            }
            _mainNote.text = "One moment, then try again";
        }
    }
}
