using System.Collections.Generic;
using Conflux.Sim;
using Conflux.Net;
using Conflux.Presentation;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Conflux.Game
{
    /// <summary>
    /// The shell around the party room. It claims a starting class, opens the
    /// room's panels at their interactables, starts the run and moves to
    /// <see cref="RunSceneName"/>.
    ///
    /// A party comes from <see cref="RunLaunch"/>. A solo player starts once
    /// the room's countdown is done.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class HubFlow : MonoBehaviour
    {
        /// <summary>How long a declined press stays on screen.</summary>
        public const float MessageSeconds = 2f;

        /// <summary>Prompt text for the central interactable.</summary>
        public const string WaystoneSoloText = "Host or join a party";
        public const string WaystonePartyText = "Your party";
        public const string LedgerText = "Expedition ledger";
        public const string WardrobeText = "Change appearance";

        /// <summary>Scene the run takes over.</summary>
        public const string RunSceneName = "DungeonRoom";

        [SerializeField] private SimRunner _runner;
        [SerializeField] private LocalPlayerInput _input;
        [SerializeField] private WorldView _world;

        private bool _insideWaystone;
        private float _messageUntil = float.NegativeInfinity;
        private string _messageText = string.Empty;

        private readonly SortedDictionary<int, ClassId> _claims
            = new SortedDictionary<int, ClassId>();
        private int _claimQueuedFor = -1;

        // The player id the local claims are filed under.
        private int _claimsFiledAs;

        // The caster last dressed for the local identity. Comparing it with the
        // world's current caster shows when the view was rebuilt.
        private PlayerView _dressedView;

        /// <summary>The interactable the local caster stands at this frame.</summary>
        public HubPrompt Prompt { get; private set; }

        /// <summary>Current refusal message, or the empty string after its small TTL.</summary>
        public string Message => Time.time < _messageUntil ? _messageText : string.Empty;

        /// <summary>The point a refusal message belongs to.</summary>
        public Vec2 MessagePoint { get; private set; }

        /// <summary>The prompt a refusal message belongs to.</summary>
        public HubPrompt MessagePrompt { get; private set; }

        /// <summary>The session's party, if any.</summary>
        public Party Party => RunLaunch.Party;

        /// <summary>How this process joined.</summary>
        public HubRole Role => PartyDoor.Role;

        /// <summary>Simulation scene this view is bound to, or null.</summary>
        public SimRunner Runner => _runner;

        /// <summary>Pure text for each room mode; tests and the label share this table.</summary>
        public static string PromptText(HubPrompt prompt, HubRole role = HubRole.Solo)
        {
            switch (prompt.Kind)
            {
                case HubPromptKind.Pedestal:
                    ClassId cls = prompt.Class;
                    return Interactables.Prompt(cls.ToString());
                case HubPromptKind.None:
                    return string.Empty;
                case HubPromptKind.Waystone:
                    return Interactables.Prompt(
                        role == HubRole.Solo ? WaystoneSoloText : WaystonePartyText);
                case HubPromptKind.Ledger:
                    return Interactables.Prompt(LedgerText);
                case HubPromptKind.Companions:
                    return Interactables.Prompt("Configure companions");
                case HubPromptKind.Wardrobe:
                    return Interactables.Prompt(WardrobeText);
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Falls back to the saved preference, then to the enum's default, when this process
        /// carries no claim from a launch.
        /// </summary>
        private void Start()
        {
            ClassId own = RunLaunch.Claimed ?? Preferences.Class.GetValueOrDefault();
            Dress(own);
            // Remembers which view was dressed so the follow-up check only redresses a rebuilt
            // caster.
            if (_world != null) _dressedView = _world.Player;
            // The identity the claims restated this frame are filed under.
            if (_runner != null) _claimsFiledAs = _runner.PlayerId;
            Party?.EnteredHub();
        }

        private void Update()
        {
            // Only runs inside the live room scene; any missing piece means there is nothing to
            // drive this frame.
            if (_runner == null || _runner.Mode != SceneMode.Hub
                                || _runner.Hub == null || _runner.Loop == null) return;

            // Runs before the lookup so claims are already keyed by the current identity when it
            // is read.
            FollowTheLocalCaster();

            SimWorld world = _runner.Loop.World;
            PlayerState me = world.FindPlayer(_runner.PlayerId);
            if (me == null) return;

            // Retries every frame until the runner accepts the claim, so a refused queue is not
            // lost.
            ClaimInThisWorld();

            HubPoints points = _runner.Hub.ToPoints();
            // The prompt is recomputed from position each frame, so it always matches where the
            // caster stands now.
            Prompt = HubPoints.PromptFor(me.Position, ref points);

            // Every room panel shows only while its mode is current, so
            // walking away from a pedestal clears all three together.
            if (Prompt.Kind != HubPromptKind.Companions)
                _runner.Overlays.CompanionsPanel = false;
            if (Prompt.Kind != HubPromptKind.Wardrobe)
                _runner.Overlays.WardrobePanel = false;
            // The hub panel opens only on the frame the caster steps onto the waystone, not while
            // standing there, so closing it sticks.
            bool waystone = Prompt.Kind == HubPromptKind.Waystone;
            bool open = waystone && !_insideWaystone;
            _insideWaystone = waystone;
            if (!waystone)
            {
                _runner.Overlays.HubPanel = false;
                _runner.Overlays.HubCodeEditing = false;
            }
            // Never opens over another overlay or screen.
            if (open && !_runner.Overlays.Any && _runner.Screens.Current == RunScreen.None)
                _runner.Overlays.HubPanel = true;

            Party party = Party;
            // With authority, the runner decides when the run starts; the party countdown path is
            // skipped.
            if (_runner.UsesAuthority)
            {
                if (_runner.TryStartAuthorityRun()) return;
            }
            else if (party != null)
            {
                // Without a net connection the local countdown is never reported as done.
                bool localCounted = _runner.HasNet && world.Hub != null
                                    && world.Hub.CountdownDone(world.Tick);
                party.SetLocalCountedDown(localCounted);

                // The host holds the start while a joiner is still being let in.
                if (party.IsHost && _runner.LettingSomebodyIn) { /* a joiner is still coming in */ }
                else if (party.TryStartRun(world.Hub?.PracticeVoted == true))
                {
                    LoadRunScene();
                    return;
                }
            }

            // A solo player starts the run with the claimed class once the countdown is done.
            if (party == null && !PartyDoor.Busy && world.Hub != null
                && world.Hub.CountdownDone(world.Tick)
                && _claims.TryGetValue(_runner.PlayerId, out ClassId soloClass))
            {
                RunLaunch.Claim(soloClass);
                if (world.Hub.PracticeVoted) RunLaunch.StartPractice();
                else RunLaunch.StartRun();
                LoadRunScene();
                return;
            }

            // Any open overlay or screen swallows the interact press.
            if (_runner.Overlays.Any || _runner.Screens.Current != RunScreen.None) return;
            if (_input == null || !_input.TakeInteract()) return;

            Act();
        }

        /// <summary>
        /// Files this machine's own claim once per identity, as soon as the
        /// runner accepts the command.
        /// </summary>
        private void ClaimInThisWorld()
        {
            // Once per identity: a new player id files its claim again.
            int me = _runner.PlayerId;
            if (_claimQueuedFor == me) return;
            // A claim already filed for this id wins over the launch claim and the saved
            // preference.
            ClassId cls = _claims.TryGetValue(me, out ClassId carried)
                ? carried
                : RunLaunch.Claimed ?? Preferences.Class.GetValueOrDefault();
            if (!_runner.Queue(PlayerAction.ClaimClass(cls))) return;
            _claimQueuedFor = me;
            _claims[me] = cls;
            Party?.SetLocalClass(cls);
            // Saves the class only when no preference exists yet, so an automatic claim never
            // overwrites a chosen one.
            if (Preferences.Class == null) Preferences.SetClass(cls);
            Dress(cls);
        }

        private void Act()
        {
            switch (Prompt.Kind)
            {
                case HubPromptKind.Pedestal:
                    // A refused queue leaves all state unchanged and tells the player to retry.
                    if (!_runner.Queue(PlayerAction.ClaimClass(Prompt.Class)))
                    {
                        Refuse("One moment, then try again");
                        return;
                    }
                    // Marks the identity as claimed so the automatic claim does not overwrite this
                    // choice.
                    _claims[_runner.PlayerId] = Prompt.Class;
                    _claimQueuedFor = _runner.PlayerId;
                    Party?.SetLocalClass(Prompt.Class);
                    // An explicit pick always becomes the saved preference.
                    Preferences.SetClass(Prompt.Class);
                    Dress(Prompt.Class);
                    return;

                case HubPromptKind.Waystone:
                    _runner.Overlays.HubPanel = true;
                    return;

                case HubPromptKind.Companions:
                    _runner.Overlays.CompanionsPanel = true;
                    return;

                case HubPromptKind.Wardrobe:
                    _runner.Overlays.WardrobePanel = true;
                    return;

                case HubPromptKind.Ledger:
                    _runner.Overlays.NamePanel = true;
                    return;

                // These kinds have no action on interact.
                case HubPromptKind.Beacon:
                case HubPromptKind.Rift:
                case HubPromptKind.Practice:
                default:
                    return;
            }
        }

        private void Refuse(string text)
        {
            _messageText = text;
            // The message clears on its own once Time.time passes this point, through the Message
            // property.
            _messageUntil = Time.time + MessageSeconds;
            MessagePoint = Prompt.Point;
            MessagePrompt = Prompt;
        }

        private void LoadRunScene()
        {
            SceneManager.LoadScene(RunSceneName);
        }

        private void Dress(ClassId cls)
        {
            PlayerView me = _world != null ? _world.Player : null;
            if (me != null) me.Dress(cls);
        }

        /// <summary>
        /// Moves the claims when the local identity changes, and dresses the
        /// local caster again whenever its view was rebuilt.
        /// </summary>
        private void FollowTheLocalCaster()
        {
            int me = _runner.PlayerId;
            // When the identity changes, the old key's claim moves so the solo start and redress
            // still find it.
            if (me != _claimsFiledAs)
            {
                // The claim filed under the old identity moves to the new key.
                if (_claims.TryGetValue(_claimsFiledAs, out ClassId filed))
                {
                    _claims.Remove(_claimsFiledAs);
                    _claims[me] = filed;
                }
                _claimsFiledAs = me;
            }

            PlayerView caster = _world != null ? _world.Player : null;
            // Skips when the view is the same object already dressed; only a rebuilt view is
            // dressed again.
            if (caster == null || caster == _dressedView) return;
            _dressedView = caster;
            // Same fallback order as the initial claim: filed claim, then launch claim, then
            // preference.
            Dress(_claims.TryGetValue(me, out ClassId cls)
                ? cls
                : RunLaunch.Claimed ?? Preferences.Class.GetValueOrDefault());
        }
    }
}
