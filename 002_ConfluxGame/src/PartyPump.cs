/*
 * Keeps one relay connection alive across scene loads and drives it from Update each frame. Update
 * polls the transport, or only flushes sends if the authority frame already polled it this frame.
 * It then pumps the authority network and turns presence changes into a capped queue of
 * announcement text. It also watches for host closure, send failure and host loss, and loads
 * whatever scene is queued in _loadNext. A static _live reference lets static entry points such as
 * GoHome, OfferAuthorityRecovery and AcceptRecovery reach the current pump. The join code is kept
 * in PlayerPrefs so an interrupted guest can be offered a reconnect, and ReconnectAsync then
 * queues a scene load that Update performs once admission is ready. Failures inside the pump go
 * through Fail, which stores a home message, disposes the transport, destroys the pump and loads
 * Hub.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Conflux.Net;
using Conflux.Net.Transport;
using Conflux.Sim;

namespace Conflux.Game
{
    /// <summary>
    /// Живой транспорт партии: веду его в Update() каждый кадр. Переживает смену сцены
    /// (DontDestroyOnLoad): хаб, данж и комната данжа — одно непрерывное подключение.
    /// </summary>
    public sealed class PartyPump : MonoBehaviour
    {
        /// <summary>
        /// Used for an explicit host close and as the fallback message when the host is lost with
        /// no delayed home pending.
        /// </summary>
        public const string HostClosedText = "The host closed the party";

        /// <summary>
        /// Unscaled time at which a GoHomeSoon request fires; zero or less means none is pending. A
        /// positive value is treated as already leaving by recovery offers, code saving and quit
        /// handling.
        /// </summary>
        float _homeAt;
        string _homeMessage;
        RelayTransport _transport;
        /// <summary>
        /// Authority network that a recovery reconnect was made against; TakeRecoverySceneEntry
        /// consumes it once.
        /// </summary>
        AuthorityGameNetwork _recoverySceneNetwork;
        bool _reconnecting;
        bool _recoveryOffered;
        bool _stopped;
        /// <summary>
        /// Set after a successful recovery connect until the network reports Ready; if that takes
        /// 10 seconds from _baselineStarted, OfferAuthorityRecovery counts it as a new
        /// interruption.
        /// </summary>
        bool _awaitingRecoveryBaseline;
        double _baselineStarted;
        /// <summary>
        /// These three are static so they outlive any one pump; ResetRecoveryOffer clears the first
        /// two.
        /// </summary>
        static bool _recoveryDismissed;
        static bool _savedRecoveryReady;
        static PartyPump _live;
        string _loadNext;
        Task _sceneLoad;
        /// <summary>
        /// Frame number on which PollFromAuthorityFrame last polled this pump's transport; -1 means
        /// none. Comparing it to Time.frameCount keeps the transport to one poll per frame.
        /// </summary>
        int _lastAuthorityPollFrame = -1;
        /// <summary>
        /// Start time of a recovery scene load, used only for the timing log; -1 means no load is
        /// being timed.
        /// </summary>
        double _recoverySceneStarted = -1;
        /// <summary>
        /// Indexed by seat 1 to 4, with slot 0 unused; the occupant generations in the next array
        /// decide when a cached name is stale.
        /// </summary>
        readonly string[] _presenceNames = new string[5];
        readonly int[] _presenceNameOccupants = new int[5];
        /// <summary>
        /// Time a guest returned from the background; -1 means no readiness wait is being timed.
        /// </summary>
        double _foregroundAt = -1;

        /// <summary>
        /// Interrupted is set when an offer is raised, Failed when a recovery connect attempt
        /// fails, and None when either is cleared.
        /// </summary>
        public enum RecoveryNotice
        {
            None = 0,
            Interrupted = 1,
            Failed = 2,
        }

        /// <summary>
        /// Capped at 8 entries by CollectAnnouncements; the oldest are dropped first.
        /// </summary>
        static readonly Queue<string> Announcements = new();
        /// <summary>
        /// Replaceable delegate; the default wraps SceneManager.LoadSceneAsync in a Task that
        /// Update checks.
        /// </summary>
        public static Func<string, Task> LoadPartyScene = LoadPartySceneAsync;
        /// <summary>
        /// Hands out the queued texts oldest first, one per call.
        /// </summary>
        public static bool TryTakeAnnouncement(out string text)
        {
            if (Announcements.Count > 0)
            {
                text = Announcements.Dequeue();
                return true;
            }
            text = null;
            return false;
        }

        /// <summary>
        /// Fills _presenceNames from the host's seat table or, on a guest, from the admission
        /// roster (seat 2 reads Roster[1]). Only non-empty names overwrite a slot. The name of a
        /// player who just left therefore stays cached, which lets their leave announcement still
        /// use it.
        /// </summary>
        void CachePresenceNames()
        {
            var network = RunLaunch.AuthorityNetwork;
            if (network == null) return;
            for (var seat = 1; seat <= 4; seat++)
            {
                var name = default(string);
                if (network.HostSession != null &&
                    network.HostSession.Seats.TryGetSeat(seat, out var view) &&
                    view.Bound)
                {
                    // When a seat's occupant generation changes, for example from 3 to 4, the old
                    // name is dropped so a newcomer without a name yet is not announced under the
                    // previous player's name.
                    if (_presenceNameOccupants[seat] != view.OccupantGeneration) _presenceNames[seat] = null;
                    _presenceNameOccupants[seat] = view.OccupantGeneration;
                    name = RunLaunch.Party?.NameOf(view.Wire.Peer);
                }
                else if (network.Admission != null)
                {
                    var binding = network.Admission.Welcome.Roster[seat - 1];
                    if ((binding.Flags & AuthorityGameRosterFlags.Bound) != 0)
                    {
                        if (_presenceNameOccupants[seat] != binding.Occupant) _presenceNames[seat] = null;
                        _presenceNameOccupants[seat] = binding.Occupant;
                        if (binding.Actor > 0)
                        {
                            // A name equal to the generic fallback is not cached as a real name.
                            var authorityName = PlayerNames.For(binding.Actor);
                            if (authorityName != PlayerNames.Fallback(binding.Actor))
                                name = authorityName;
                        }
                    }
                }
                if (!string.IsNullOrEmpty(name)) _presenceNames[seat] = name;
            }
        }

        void CollectAnnouncements()
        {
            var network = RunLaunch.AuthorityNetwork;
            if (network == null) return;
            while (network.TryTakePresenceChange(out var change))
            {
                // With no cached name the fallback is built from the actor number when it is
                // positive, otherwise from the seat number.
                var name = _presenceNames[change.Seat] ?? PlayerNames.Fallback(change.Actor > 0 ? change.Actor : change.Seat);
                // Any presence kind other than these three is reported as leaving the party.
                var action = change.Kind == AuthorityGameNetwork.PresenceKind.Joined ? "joined the party"
                    : change.Kind == AuthorityGameNetwork.PresenceKind.Reconnected ? "reconnected"
                    : change.Kind == AuthorityGameNetwork.PresenceKind.Disconnected ? "lost connection" : "left the party";
                // Drops the oldest text before enqueuing, so the queue never exceeds 8 entries.
                if (Announcements.Count >= 8) Announcements.Dequeue();
                Announcements.Enqueue($"{name} {action}.");
            }
        }

        /// <summary>Ключ зависит от профиля командной строки, так что отдельные проверочные процессы не
        /// перезаписывают восстановление основной игры.</summary>
        public static string RecoveryPreferenceName =>
            "Conflux.PartyRecovery." +
            (RelayTransport.ProfileFrom(Environment.GetCommandLineArgs()) ?? "default") + ".Code";
        /// <summary>
        /// Alias used by every PlayerPrefs read and write of the saved join code.
        /// </summary>
        static string RecoveryCodePreference => RecoveryPreferenceName;

        /// <summary>
        /// True while a reconnect is running or a recovered connection is still waiting for network
        /// readiness.
        /// </summary>
        public static bool RecoveryBusy => _live != null && (_live._reconnecting || _live._awaitingRecoveryBaseline);
        /// <summary>
        /// An offer comes from one of two sources: a live pump flagged as interrupted, or a saved
        /// code once the hub was entered with no active transport. Either is hidden while dismissed
        /// or busy.
        /// </summary>
        public static bool RecoveryOffered =>
            !_recoveryDismissed && !RecoveryBusy &&
            ((_live != null && _live._recoveryOffered) ||
             (_savedRecoveryReady && RunLaunch.ActiveTransport == null &&
              !string.IsNullOrEmpty(PlayerPrefs.GetString(RecoveryCodePreference, ""))));
        public static RecoveryNotice RecoveryStatus { get; private set; }
        /// <summary>Есть ли сохранённый код для повторного входа в партию.</summary>
        public static bool HasRecoveryTarget =>
            !string.IsNullOrEmpty(PlayerPrefs.GetString(RecoveryCodePreference, ""));

        /// <summary>Хаб открыт: сохранённое восстановление теперь можно предложить.</summary>
        public static void EnteredHub()
        {
            _savedRecoveryReady = true;
        }

        /// <summary>Снова предлагает уже сохранённое восстановление, даже если его отклонили.</summary>
        public static void ShowRecoveryOffer()
        {
            _savedRecoveryReady = true;
            _recoveryDismissed = false;
        }

        /// <summary>Пока восстановление предложено или идёт, ввод игры заблокирован.</summary>
        public static bool RecoveryBlocksInput => RecoveryOffered || RecoveryBusy;
        /// <summary>
        /// Runs at subsystem registration so static recovery state and announcements do not carry
        /// over between play sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetRecoveryOffer()
        {
            _recoveryDismissed = false;
            _savedRecoveryReady = false;
            RecoveryStatus = RecoveryNotice.None;
            Announcements.Clear();
        }

        /// <summary>
        /// Удаляет сохранённый код и больше не предлагает восстановление. Транспорт не трогается.
        /// </summary>
        public static void ForgetRecovery()
        {
            // Removing the key disables the saved-code source of RecoveryOffered, and the
            // dismissed flag hides a live offer as well.
            PlayerPrefs.DeleteKey(RecoveryCodePreference);
            PlayerPrefs.Save();
            _recoveryDismissed = true;
            RecoveryStatus = RecoveryNotice.None;
        }

        /// <summary>Гость вернулся из фона: отсюда отсчитывается ожидание готовности сети.</summary>
        public static void ReturnFromBackground()
        {
            // Only guests are timed (no HostSession); OfferAuthorityRecovery compares this against
            // a 2-second readiness limit.
            if (_live != null && RunLaunch.AuthorityNetwork?.HostSession == null)
                _live._foregroundAt = Time.realtimeSinceStartupAsDouble;
        }

        /// <summary>Гость, потерявший связь с хостом, получает предложение переподключиться
        /// вместо немедленного ухода домой.</summary>
        public static bool OfferAuthorityRecovery()
        {
            var network = RunLaunch.AuthorityNetwork;
            // Hosts, stopped pumps, an explicit host close and a pending delayed home never get an
            // offer.
            if (_live == null || _live._stopped || network == null || network.HostSession != null ||
                RunLaunch.Party?.HostClosed == true || _live._homeAt > 0f)
                return false;
            // Repeated calls while an offer or reconnect is already under way return true without
            // saving the code again.
            if (_live._recoveryOffered || _live._reconnecting) return true;
            // Any one signal counts: host lost, send failure, host gone, not Ready 2 seconds after
            // returning to the foreground, or a recovery baseline still missing after 10 seconds.
            // Example: foreground at 100.0 with the network not Ready at 102.0 counts as
            // interrupted.
            var interrupted = network.HostLost ||
                RunLaunch.ActiveTransport?.SendFailed == true ||
                RunLaunch.Party?.HostGone == true ||
                (_live._foregroundAt >= 0 && !network.Ready &&
                 Time.realtimeSinceStartupAsDouble - _live._foregroundAt >= 2) ||
                (_live._awaitingRecoveryBaseline &&
                 Time.realtimeSinceStartupAsDouble - _live._baselineStarted >= 10);
            if (!interrupted) return false;
            // Ends the baseline wait so RecoveryBusy turns false and RecoveryOffered can report
            // the new offer.
            _live._awaitingRecoveryBaseline = false;
            _live._recoveryOffered = true;
            _recoveryDismissed = false;
            var joinCode = RunLaunch.JoinCode;
            // The code is saved only when one exists, so a later saved-code offer is possible.
            if (!string.IsNullOrEmpty(joinCode))
            {
                PlayerPrefs.SetString(RecoveryCodePreference, joinCode);
                PlayerPrefs.Save();
            }
            RecoveryStatus = RecoveryNotice.Interrupted;
            Debug.Log("[Party] connection interrupted; awaiting reconnect choice");
            return true;
        }

        /// <summary>Игрок согласился переподключиться: к живой партии или по сохранённому коду.</summary>
        public static async void AcceptRecovery()
        {
            // Checks RecoveryOffered, which already excludes a dismissed or busy recovery.
            if (!RecoveryOffered) return;
            _recoveryDismissed = false;
            // A live offer reuses the current pump. Otherwise a transport-less pump is attached
            // and flagged as offered, so ReconnectCoreAsync treats it as a recovery and re-offers
            // on failure instead of counting join attempts.
            if (_live != null && _live._recoveryOffered)
            {
                await _live.ReconnectAsync();
                return;
            }
            var code = PlayerPrefs.GetString(RecoveryCodePreference, "");
            if (string.IsNullOrEmpty(code)) return;
            var pump = Attach(null);
            pump._recoveryOffered = true;
            await pump.ReconnectAsync(code);
        }

        /// <summary>Игрок отказался переподключаться; прерванная партия уходит домой.</summary>
        public static void DismissRecovery()
        {
            _recoveryDismissed = true;
            // A live interrupted party is ended through GoHome, which reaches Fail on the pump.
            if (_live != null && _live._recoveryOffered) GoHome(null);
        }

        /// <summary>Опрашивает транспорт из кадра авторитета и отмечает кадр, чтобы Update
        /// не опрашивал его второй раз.</summary>
        internal static void PollFromAuthorityFrame(RelayTransport transport)
        {
            if (transport == null) return;
            // The frame is marked only when the transport is the live pump's own, so Update then
            // flushes instead of polling it again.
            if (_live != null && _live._transport == transport)
                _live._lastAuthorityPollFrame = Time.frameCount;
            transport.Poll();
        }

        internal static bool TakeRecoverySceneEntry(AuthorityGameNetwork network)
        {
            // One-shot: true only for the network recorded at the recovery reconnect, and the
            // record is cleared.
            if (network == null || _live == null || _live._recoverySceneNetwork != network)
                return false;
            _live._recoverySceneNetwork = null;
            return true;
        }

        /// <summary>
        /// An already finished operation completes the task at once; otherwise the completed event
        /// completes it.
        /// </summary>
        static Task LoadPartySceneAsync(string scene)
        {
            var operation = UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(scene);
            var completion = new TaskCompletionSource<bool>();
            if (operation.isDone) completion.SetResult(true);
            else operation.completed += _ => completion.TrySetResult(true);
            return completion.Task;
        }

        /// <summary>
        /// The newest attached pump becomes _live. DontDestroyOnLoad is applied only in play mode.
        /// </summary>
        public static PartyPump Attach(RelayTransport transport)
        {
            var go = new GameObject("PartyPump");
            if (Application.isPlaying) DontDestroyOnLoad(go);
            var pump = go.AddComponent<PartyPump>();
            pump._transport = transport;
            _live = pump;
            return pump;
        }

        /// <summary>Заново подключается к партии по её коду.</summary>
        public static void Reconnect()
        {
            if (_live == null) { Debug.LogWarning("[Join] nothing is keeping a party connection alive, so there is nothing to reconnect"); return; }
            // Fire-and-forget: the returned task is not awaited.
            _live.ReconnectAsync();
        }

        /// <summary>
        /// Replaceable delegate; the default joins through the relay using the authority connection
        /// version.
        /// </summary>
        public static System.Func<string, System.Threading.Tasks.Task<Conflux.Net.Transport.PartyConnectResult>> Connect =
                    (code) => Conflux.Net.Transport.RelayTransport.JoinAsync(code, null, GameVersion.AuthorityConnectionVersion);

        /// <summary>Интервал между попытками подключения в ReconnectAsync.</summary>
        public static float ReconnectRetrySeconds = 2f;

        /// <summary>Верхняя граница прощального LeaveAsync в ReconnectAsync.</summary>
        public static TimeSpan LeaveDeadline = RelayTransport.LeaveTimeout;

        public static void GoHome(string message = null)
        {
            // With no live pump, the same three steps that Fail performs run directly.
            if (_live != null) { _live.Fail(message); return; }
            RunLaunch.SetHomeMessage(message);
            RunLaunch.ClearActiveTransport();
            UnityEngine.SceneManagement.SceneManager.LoadScene("Hub");
        }

        /// <summary>Выходит из партии без возврата игрока в хаб. Без живого
        /// транспорта просто сбрасывает активный транспорт.</summary>
        public static void StopLive()
        {
            // Without a live pump there is no object to destroy, so only the active transport is
            // cleared.
            if (_live != null) { _live.Stop(); return; }
            RunLaunch.ClearActiveTransport();
        }

        /// <summary>GoHome через паузу: текст должен дочитаться.</summary>
        public static void GoHomeSoon(float seconds, string message = null)
        {
            if (_live == null) { GoHome(message); return; }
            // Clamped to at least 0.01 seconds so _homeAt is positive and later than now; seconds
            // = 0 at time 5.0 gives 5.01.
            _live._homeAt = UnityEngine.Time.unscaledTime + Mathf.Max(0.01f, seconds);
            _live._homeMessage = message;
        }

        /// <summary>Сцена, которую загрузит следующий Update.</summary>
        public void LoadNext(string scene)
        {
            _loadNext = scene;
        }

        // ------------------------------------------------------------ переподключение гостя

        public async Task ReconnectAsync(string recoveryCode = null)
        {
            // Prevents overlapping reconnects; Update stays idle while _reconnecting is set.
            if (_reconnecting || _stopped) return;
            _reconnecting = true;
            try
            {
                await ReconnectCoreAsync(recoveryCode);
            }
            finally
            {
                _reconnecting = false;
            }
        }

        async Task ReconnectCoreAsync(string recoveryCode)
        {
            // An explicit recovery code wins over the current join code.
            var code = recoveryCode ?? RunLaunch.JoinCode;
            // Captured before any await, because a successful connect clears _recoveryOffered.
            var recovery = _recoveryOffered;
            var started = Time.realtimeSinceStartupAsDouble;
            RecoveryStatus = RecoveryNotice.None;
            var previous = _transport;
            // Cleared before the await so Stop or OnDestroy during the leave cannot dispose the
            // old transport a second time.
            _transport = null;
            if (previous != null) await previous.LeaveAsync(LeaveDeadline);
            // A Unity null check: the pump may have been destroyed while the leave was awaited.
            if (this == null || _stopped) return;
            if (string.IsNullOrEmpty(code))
            {
                Fail("this machine has no join code to reconnect with");
                return;
            }
            // A recovery makes one attempt and returns either way; a plain reconnect retries until
            // RunLaunch.NoteFailedJoin returns false.
            do
            {
                var result = await Connect(code);
                if (this == null || _stopped)
                {
                    // A connection that completes after the pump stopped is disposed so it is not
                    // left open.
                    if (result.Succeeded) result.Transport.Dispose();
                    return;
                }
                if (result.Succeeded)
                {
                    _transport = result.Transport;
                    _lastAuthorityPollFrame = -1;
                    RunLaunch.SetActiveTransport(_transport, code);
                    // Links the next scene entry to the current authority network so
                    // TakeRecoverySceneEntry can recognise it.
                    _recoverySceneNetwork = recovery ? RunLaunch.AuthorityNetwork : null;
                    _recoveryOffered = false;
                    _foregroundAt = -1;
                    _awaitingRecoveryBaseline = recovery;
                    _baselineStarted = Time.realtimeSinceStartupAsDouble;
                    if (recovery)
                        Debug.Log($"[Party] reconnect transport ready after {_baselineStarted - started:F2}s");
                    // Update decides the real scene later, switching to DungeonRoom when the
                    // welcome phase is Dungeon or Practice.
                    _loadNext = "Hub";
                    return;
                }
                var failure = $"reconnecting to the party failed ({result.FailedStage}): {result.Reason}";
                if (recovery)
                {
                    // Restores the offer so the player can choose again, now with a Failed status.
                    _recoveryOffered = true;
                    RecoveryStatus = RecoveryNotice.Failed;
                    Debug.LogWarning("[Party] " + failure);
                    return;
                }
                // A false result means no further join attempts are made and the player is sent to
                // this machine's own hub.
                if (!RunLaunch.NoteFailedJoin())
                {
                    Debug.LogWarning($"[Join] stopped asking to be let into the host's hub: {failure}. That was attempt 3 of 3. Back to this machine's own hub.");
                    RunLaunch.SetHomeMessage(RunLaunch.JoinGaveUpReason);
                    RunLaunch.ClearActiveTransport();
                    _loadNext = "Hub";
                    return;
                }
                Debug.LogWarning($"[Join] {failure}. Trying again (attempt {RunLaunch.FailedJoins + 1} of 3).");
                // A value of zero or less retries immediately.
                if (ReconnectRetrySeconds > 0f)
                    await Task.Delay(TimeSpan.FromSeconds(ReconnectRetrySeconds));
            } while (this != null && !_stopped);
        }

        void Update()
        {
            // While reconnecting, ReconnectCoreAsync owns the transport, so Update touches
            // nothing.
            if (_stopped || _reconnecting) return;
            if (RunLaunch.Party?.HostClosed == true)
            {
                ForgetRecovery();
                Fail(HostClosedText);               // явное закрытие партии хостом
                return;
            }
            // While an offer is shown, the transport keeps being serviced but nothing else runs; a
            // host close received during that poll still ends the party.
            if (_recoveryOffered)
            {
                if (_transport != null)
                {
                    if (_lastAuthorityPollFrame != Time.frameCount) _transport!.Poll();
                    else _transport!.FlushSends();
                }
                if (RunLaunch.Party?.HostClosed == true)
                { ForgetRecovery(); Fail(HostClosedText); }
                return;
            }
            if (_transport != null)
            {
                // Actions are sealed for this frame before any polling or pumping happens.
                RunLaunch.AuthorityNetwork?.SealActionsBeforeFrame(Time.frameCount);
                CachePresenceNames();
                // Транспорт опрашивается не больше одного раза за кадр.
                using var networkPoll = FrameSpikeProbe.Measure(FrameSpikeProbe.Timing.Network);
                // If the authority frame already polled this frame, the poll is skipped and sends
                // are flushed after Pump instead, so anything Pump queued still goes out.
                var networkFramePolled = _lastAuthorityPollFrame == Time.frameCount;
                if (!networkFramePolled) _transport!.Poll();
                if (RunLaunch.Party?.HostClosed == true)
                { ForgetRecovery(); Fail(HostClosedText); return; }
                RunLaunch.AuthorityNetwork?.Pump(Time.realtimeSinceStartupAsDouble, 8);
                if (networkFramePolled) _transport!.FlushSends();
                // Called again after the pump so names of newly bound players are available for
                // this frame's announcements.
                CachePresenceNames();
                CollectAnnouncements();
                if (RunLaunch.AuthorityNetwork != null)
                    AuthorityRunReports.For(RunLaunch.AuthorityNetwork).ObserveLocal();
            }
            // Raising an offer ends this frame's Update before the failure checks below, so an
            // interruption leads to an offer rather than a trip home.
            if (OfferAuthorityRecovery()) return;
            // Readiness clears recovery tracking and stores the join code. The code is written
            // only when it differs from the saved one, and never while a delayed home is pending.
            if (RunLaunch.AuthorityNetwork?.Ready == true)
            {
                if (_awaitingRecoveryBaseline)
                    Debug.Log($"[Party] reconnect state ready after {Time.realtimeSinceStartupAsDouble - _baselineStarted:F2}s");
                _awaitingRecoveryBaseline = false;
                RecoveryStatus = RecoveryNotice.None;
                _foregroundAt = -1;
                var joinCode = RunLaunch.JoinCode;
                if (_homeAt <= 0f && !string.IsNullOrEmpty(joinCode) &&
                    PlayerPrefs.GetString(RecoveryCodePreference, "") != joinCode)
                {
                    PlayerPrefs.SetString(RecoveryCodePreference, joinCode);
                    PlayerPrefs.Save();
                }
            }
            if (_transport != null && _transport.SendFailed) { Fail(_transport.SendFailure); return; }
            if ((RunLaunch.Party?.HostGone ?? false) || (RunLaunch.AuthorityNetwork?.HostLost ?? false))
            {
                // A pending delayed home keeps its own message instead of the generic host-closed
                // text.
                Fail(_homeAt > 0f ? _homeMessage : HostClosedText);
                return;
            }
            // While a scene load is in flight, nothing below runs, including queued loads and
            // delayed home. GetResult rethrows any load failure.
            if (_sceneLoad != null)
            {
                if (!_sceneLoad.IsCompleted) return;
                var completed = _sceneLoad;
                _sceneLoad = null;
                try { completed.GetAwaiter().GetResult(); }
                catch (Exception error) { SceneLoadFailed(error); return; }
                if (_recoverySceneStarted >= 0)
                {
                    Debug.Log($"[Party] reconnect scene ready after {Time.realtimeSinceStartupAsDouble - _recoverySceneStarted:F2}s");
                    _recoverySceneStarted = -1;
                }
            }
            if (_loadNext != null)
            {
                var nextScene = _loadNext;
                var authority = RunLaunch.AuthorityNetwork;
                // Guests only: a rejected admission fails, an unready network waits, and a Dungeon
                // or Practice welcome redirects to DungeonRoom. Hosts load the requested scene as
                // queued.
                if (authority != null && authority.HostSession == null)
                {
                    if (authority.AdmissionRejected)
                    {
                        Fail(authority.Admission.Welcome.Status == AuthorityGameWelcomeStatus.NoFreeSeat ?
                            "This party cannot accept a new player right now. Ask the host to reopen it in the hub." :
                            "Could not join the party.");
                        return;
                    }
                    if (authority.Client == null || !authority.Ready) return;
                    if (authority.Admission.Welcome.Kind == AuthorityGamePhase.Dungeon ||
                        authority.Admission.Welcome.Kind == AuthorityGamePhase.Practice)
                        nextScene = "DungeonRoom";
                }
                _loadNext = null;
                // A pump without a transport releases the static reference when it starts loading,
                // so static calls no longer reach it.
                if (_transport == null && _live == this) _live = null;
                if (authority != null && authority == _recoverySceneNetwork)
                    _recoverySceneStarted = Time.realtimeSinceStartupAsDouble;
                try { _sceneLoad = LoadPartyScene(nextScene); }
                catch (Exception error) { SceneLoadFailed(error); return; }
                return;
            }
            // The delayed home fires only once no scene load is in flight or queued.
            if (_homeAt > 0f && UnityEngine.Time.unscaledTime >= _homeAt)
            {
                _homeAt = 0f;
                Fail(_homeMessage);
                return;
            }
            if (_transport == null) return;
            var liveAuthority = RunLaunch.AuthorityNetwork;
            // Guest resync: once no run report is pending, the active scene must match the welcome
            // phase. A Hub welcome while in DungeonRoom queues Hub for the next frame.
            if (liveAuthority != null && liveAuthority.HostSession == null && liveAuthority.Ready)
            {
                var reports = AuthorityRunReports.For(liveAuthority);
                reports.ObserveLocal();
                if (reports.Summary.Pending) return;
                var entryScene = liveAuthority.Admission.Welcome.Kind == AuthorityGamePhase.Hub
                    ? "Hub" : "DungeonRoom";
                if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != entryScene)
                {
                    _loadNext = entryScene;
                    return;
                }
            }
            if (_transport!.SendFailed) { Fail(_transport.SendFailure); return; }
            if (RunLaunch.Party != null && RunLaunch.Party.HostGone)
            {
                // Logs the recorded reason before going home.
                Debug.LogWarning($"[Party] host closed ({(RunLaunch.Party.HostGoneReason ?? "no reason recorded")}); going home solo");
                Fail(HostClosedText);
            }
        }

        /// <summary>
        /// Logs the error and calls PartyDoor.Arrived before failing with a retry message.
        /// </summary>
        void SceneLoadFailed(Exception error)
        {
            Debug.LogWarning($"[Party] scene entry failed: {error}");
            PartyDoor.Arrived();
            Fail("Could not enter the party. Try again.");
        }

        /// <summary>
        /// The message is stored before Stop clears the transport, then Hub is loaded.
        /// </summary>
        void Fail(string message)
        {
            RunLaunch.SetHomeMessage(message);
            Stop();
            UnityEngine.SceneManagement.SceneManager.LoadScene("Hub");
        }

        /// <summary>
        /// _stopped is set first so pending async continuations and Update bail out. Destroy is
        /// used in play mode and DestroyImmediate otherwise.
        /// </summary>
        void Stop()
        {
            _stopped = true;
            _transport?.Dispose();
            _transport = null;
            RunLaunch.ClearActiveTransport();
            if (Application.isPlaying) Destroy(gameObject);
            else DestroyImmediate(gameObject);
        }

        /// <summary>
        /// При выходе из игры гость с принятым входом сохраняет код и отключается так, чтобы
        /// потом можно было восстановиться; в остальных случаях транспорт просто закрывается.
        /// </summary>
        void OnApplicationQuit()
        {
            _stopped = true;
            if (_transport == null) return;
            // Only a guest that is not already leaving, whose host did not close, and whose
            // admission was accepted with a known code saves that code and disconnects for
            // recovery. Nulling the field keeps OnDestroy from disposing it again.
            if (!_transport.IsHost && _homeAt <= 0f && RunLaunch.Party?.HostClosed != true)
            {
                var authority = RunLaunch.AuthorityNetwork;
                var retainedJoinCode = RunLaunch.JoinCode;
                if (authority?.Admission?.Welcome.Status == AuthorityGameWelcomeStatus.Accepted &&
                    !string.IsNullOrEmpty(retainedJoinCode))
                {
                    PlayerPrefs.SetString(RecoveryCodePreference, retainedJoinCode);
                    PlayerPrefs.Save();
                    _transport.DisconnectForRecovery();
                    _transport = null;
                    return;
                }
            }
            // All other cases simply close the transport.
            _transport.Dispose();
            _transport = null;
        }

        /// <summary>
        /// Disposes any remaining transport and clears _live only when it is this pump, so a newer
        /// attached pump stays registered.
        /// </summary>
        void OnDestroy()
        {
            _stopped = true;
            _transport?.Dispose();
            if (_live == this) _live = null;
        }
    }
}
