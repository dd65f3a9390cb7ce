using System.Collections.Generic;
using System.Linq;
using Conflux.Characters;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Conflux.Presentation
{
    /// <summary>
    /// The world's ears. It reads what the presented frame already has - the effect registry
    /// and the event stream - and decides what to play: footsteps, casts, hits, the boss's
    /// drone, stings and button clicks. It never affects gameplay. Positional sounds pan
    /// across the camera's view and fade with distance from the listener.
    /// </summary>
    [DefaultExecutionOrder(110)]
    public sealed partial class AudioView : MonoBehaviour, ICueVoices
    {
        [SerializeField] SimRunner _runner;
        [SerializeField] WorldView _world;
        [SerializeField] Camera _camera;
        [SerializeField] SoundBank _bank;
        [SerializeField] UnityEngine.Audio.AudioMixer _mixer;

        readonly System.Random _jitter = new System.Random();
        readonly SoundRules.VariantPicker _variants = new SoundRules.VariantPicker();
        readonly HashSet<string> _warned = new HashSet<string>();

        VoicePool _pool;
        LoopTracker _loops;
        MusicPlayer _musicPlayer;
        PayAudio _pay;
        Transform _listener;
        UnityEngine.Audio.AudioMixerGroup _sfx;
        UnityEngine.Audio.AudioMixerGroup _stings;
        UnityEngine.Audio.AudioMixerGroup _ui;
        UnityEngine.Audio.AudioMixerGroup _music;
        Voice _drone;
        string _droneKey;

        /// <summary>
        /// The voice each foot's lift sound is playing on, one per foot.
        /// </summary>
        Voice _legRight;
        Voice _legLeft;
        bool _feetQuiet = true;

        // What the last presented frame was bound to; a change means a new world or loop.
        SimWorld _lastWorld;
        int _lastTick = -1;
        GameLoop _lastLoop;
        readonly PresentationFrameGate _eventFrames = new PresentationFrameGate();
        long _lastPresentationGeneration = -1;
        bool _reseed;
        readonly CueMap _cues = new CueMap();
        readonly List<CueCall> _frame = new List<CueCall>();
        readonly List<CueCall> _calls = new List<CueCall>();
        readonly PulseTracker _pulses = new PulseTracker();

        /// <summary>
        /// Calls waiting on an animation beat, with the time they are due.
        /// </summary>
        readonly List<(float At, CueCall Call)> _pending = new List<(float At, CueCall)>();

        /// <summary>
        /// Held sounds, faded out once their time runs out, with the source that started them.
        /// </summary>
        readonly List<(float Until, Voice Voice, int Source)> _holds = new List<(float, Voice, int)>();
        int _countdownShown = -1;   // the last count sounded; -1 = none yet

        float _lastLevelUp = -1f;

        /// <summary>The roll a clear just opened, played when its total is revealed.</summary>
        RollupStart _payRoll;
        bool _payHeld;
        bool _focused = true;
        public VoicePool Pool => _pool;

        /// <summary>
        /// Voices kept apart from the world's, so a preview never takes one from a sound
        /// already playing.
        /// </summary>
        public VoicePool PreviewPool => _previewPool;
        public SoundBank Bank => _bank;
        public System.Func<float> Clock { get; set; }
        float Now => Clock != null ? Clock() : Time.unscaledTime;
        VoicePool _previewPool;
        Scene _boundScene;

        /// <summary>
        /// Where the spell-sound warm-up has got to: one clip's audio data is loaded per
        /// frame without events.
        /// </summary>
        int _warmEntry;
        int _warmClip;
        bool _bootFading;
        bool _terminal;

        // The mixer surface: the settings the player moves in the shell, and what a sound must
        // go through to take part in them. Null until the mixer asset is authored.
        public UnityEngine.Audio.AudioMixer Mixer => _mixer;
        public UnityEngine.Audio.AudioMixerGroup MusicGroup => _music;
        public static AudioView Instance { get; private set; }

        public enum Arrival { Kept, Merged }

        /// <summary>
        /// A scene arriving later carries its own copy of this component. Keep the bound voice
        /// and its loops, and retarget the view around it.
        /// </summary>
        public static Arrival Arrive(AudioView view)
        {
            // The first view to arrive, or the bound one again, becomes the instance; any later
            // one hands its references over and is destroyed by the caller.
            if (Instance == null || Instance == view)
            {
                Instance = view;
                view._boundScene = view.gameObject.scene;
                return Arrival.Kept;
            }
            Instance.Rebind(view._runner, view._world, view._camera, view.gameObject.scene);
            return Arrival.Merged;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        public static void ForgetInstance() => Instance = null;

        void Rebind(SimRunner runner, WorldView world, Camera camera, Scene scene)
        {
            _runner = runner;
            if (_world != null) _world.LevelUpPlayed -= OnLevelUpPlayed;
            _world = world;
            if (_world != null) _world.LevelUpPlayed += OnLevelUpPlayed;
            _camera = camera;
            _boundScene = scene;
            // Cue and loop state tied to the old scene's world is reset so nothing leaks into the
            // rebound one.
            _cues.Reset();
            _loops?.Reset();
        }

        /// <summary>
        /// A single-mode load of any scene other than the one this view is bound to takes the
        /// view with it.
        /// </summary>
        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single && scene != _boundScene) Destroy(gameObject);
        }

        void OnEnable()
        {
            // Only the bound instance subscribes, so a merged copy being destroyed never
            // unsubscribes the live handlers.
            if (Instance != this) return;
            if (_world != null) _world.LevelUpPlayed += OnLevelUpPlayed;
            UiSounds.Played += PlayUi;
            ForgeFootfalls.Landed += OnFootfall;
            ForgeFootfalls.Lifted += OnLegLifted;
            ForgeFootfalls.Settled += OnLegSettled;
            Preferences.Changed += ApplyVolumes;
        }

        void OnDisable()
        {
            if (Instance != this) return;
            if (_world != null) _world.LevelUpPlayed -= OnLevelUpPlayed;
            UiSounds.Played -= PlayUi;
            ForgeFootfalls.Landed -= OnFootfall;
            ForgeFootfalls.Lifted -= OnLegLifted;
            ForgeFootfalls.Settled -= OnLegSettled;
            Preferences.Changed -= ApplyVolumes;
        }

        void OnFootfall(Vector3 at, float db)
        {
            if (!_feetQuiet)
            {
                Play("forge.footfall", at, 0, 1f, db);
            }
        }

        void OnLegLifted(bool right, Vector3 at)
        {
            // Whatever this foot was still ringing from stops first.
            OnLegSettled(right);
            if (_feetQuiet)
            {
                return;
            }
            var voice = Play("forge.leg", at, 0);
            if (right)
            {
                _legRight = voice;
            }
            else
            {
                _legLeft = voice;
            }
        }

        /// <summary>A foot settling fades what its lift is still ringing.</summary>
        void OnLegSettled(bool right)
        {
            _pool.FadeOut(right ? _legRight : _legLeft, ForgeFootfalls.LegFadeSeconds);
            if (right)
            {
                _legRight = Voice.None;
            }
            else
            {
                _legLeft = Voice.None;
            }
        }

        void OnDestroy()
        {
            // Loops stop even for a copy that was not the instance; only the instance clears
            // itself and its scene hook.
            _loops?.StopAll();
            if (Instance != this) return;
            Instance = null;
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        // ---- mixer controls: what the shell's settings move ----

        void ApplyVolumes()
        {
            // The boot fade is passed as one minus its opacity, so an opaque fade mutes and a
            // clear one gives full volume.
            AudioVolumes.Apply(_mixer, Preferences.Current, _focused, 1f - BootFadeLevel.Opacity);
        }

        /// <summary>
        /// Losing or regaining focus re-applies the volumes, which take focus into account.
        /// </summary>
        void OnApplicationFocus(bool focused)
        {
            _focused = focused;
            if (Instance == this) ApplyVolumes();
        }

        void Awake()
        {
            if (Arrive(this) == Arrival.Merged)
            {
                Destroy(gameObject);
                return;
            }
            // The bound view survives scene loads; OnSceneLoaded removes it only when a
            // single-mode load replaces its scene.
            DontDestroyOnLoad(gameObject);
            SceneManager.sceneLoaded += OnSceneLoaded;
            var poolRoot = new GameObject("Voices");
            _pool = poolRoot.AddComponent<VoicePool>();
            poolRoot.transform.SetParent(transform, false);
            _pool.Build(32);

            // Previews get six voices of their own, so they never take one from the world.
            var previewRoot = new GameObject("Preview voices");
            _previewPool = previewRoot.AddComponent<VoicePool>();
            previewRoot.transform.SetParent(transform, false);
            _previewPool.Build(6);

            _loops = new LoopTracker(this);
            _pay = new PayAudio(this);
            _listener = new GameObject("Listener").transform;
            _listener.SetParent(transform, false);
            _listener.gameObject.AddComponent<AudioListener>();

            // Only Sfx is assumed; a project with the stock one-group mixer still works, just
            // without independent faders. Every other group may be absent.
            _sfx = Group("Sfx");

            // Stings fall back to Sfx alone: a sting still sounds, it just does not duck the music.
            var stings = Group("Stings");
            _stings = stings != null ? stings : _sfx;
            _ui = Group("UI");
            _music = Group("Music");

            // Said once where the sound can be fixed, not once per sound played after.
            if (_bank == null)
            {
                Debug.LogWarning("[Audio] AudioView has no sound bank; the game will be silent.", this);
            }
            if (_mixer == null)
            {
                Debug.LogWarning("[Audio] AudioView has no mixer; sounds play ungrouped and the volume settings do nothing.", this);
            }
            else
            {
                if (_sfx == null) Debug.LogWarning("[Audio] mixer group 'Sfx' not found; those sounds bypass the mixer.", this);
                if (stings == null) Debug.LogWarning("[Audio] mixer group 'Stings' not found; stings play on Sfx and do not duck.", this);
                if (_ui == null) Debug.LogWarning("[Audio] mixer group 'UI' not found; those sounds bypass the mixer.", this);
                if (_music == null) Debug.LogWarning("[Audio] mixer group 'Music' not found; the music bypasses the mixer.", this);
            }

            // The music player lives beside the voices, on the music group.
            var musicRoot = new GameObject("Music");
            _musicPlayer = musicRoot.AddComponent<MusicPlayer>();
            musicRoot.transform.SetParent(transform, false);
            _musicPlayer.Build(_bank, _music);
        }

        void Start()
        {
            // The saved volumes apply from the start.
            if (Instance == this) ApplyVolumes();
        }

        UnityEngine.Audio.AudioMixerGroup Group(string name)
        {
            if (_mixer == null)
            {
                return null;
            }
            var matches = _mixer.FindMatchingGroups(name);
            // FindMatchingGroups matches by path, so keep only the group named exactly.
            var names = new string[matches.Length];
            for (int i = 0; i < matches.Length; i++)
            {
                names[i] = matches[i].name;
            }
            // With no exact match the group is null and its sounds bypass the mixer.
            int index = IndexNamed(names, name);
            return index >= 0 ? matches[index] : null;
        }

        /// <summary>
        /// The index of the group a lookup asked for, or -1. Ordinal - a group name is an exact
        /// string the project defines.
        /// </summary>
        public static int IndexNamed(string[] names, string name)
        {
            for (int i = 0; i < names.Length; i++)
            {
                if (string.Equals(names[i], name, System.StringComparison.Ordinal))
                {
                    return i;
                }
            }
            return -1;
        }

        void PrepareSpellAudio()
        {
            if (_bank == null)
            {
                return;
            }
            var entries = _bank.Entries;
            // Progress is kept across frames: at most one clip is loaded per call, and the
            // position resumes at the next clip.
            while (_warmEntry < entries.Count)
            {
                var entry = entries[_warmEntry];
                if (entry?.Clips != null && IsSpellAudio(entry.Key))
                {
                    while (_warmClip < entry.Clips.Length)
                    {
                        var clip = entry.Clips[_warmClip++];
                        if (clip != null && clip.loadState == AudioDataLoadState.Unloaded)
                        {
                            clip.LoadAudioData();
                            return;
                        }
                    }
                }
                _warmEntry++;
                _warmClip = 0;
            }
        }

        static bool IsSpellAudio(string key) =>
            key != null
            && (key.StartsWith("cast.", System.StringComparison.Ordinal)
                || key.StartsWith("facet.", System.StringComparison.Ordinal)
                || key.StartsWith("impact.", System.StringComparison.Ordinal)
                || key.StartsWith("loop.", System.StringComparison.Ordinal)
                || key.StartsWith("strike.", System.StringComparison.Ordinal)
                || key.StartsWith("effigy.", System.StringComparison.Ordinal)
                || key.StartsWith("cinder.", System.StringComparison.Ordinal)
                || key.StartsWith("freeze.", System.StringComparison.Ordinal)
                || key == "pulse.inferno");

        void Update()
        {
            // Only the bound instance plays.
            if (Instance != this) return;
            using var presentationSpike = FrameSpikeProbe.Measure(FrameSpikeProbe.Timing.Audio);
            // Each frame the boot fade is still above zero re-applies volumes; the flag keeps one
            // more pass after it reaches zero, so the mixer lands on the full level instead of the
            // last faded one.
            if (BootFadeLevel.Opacity > 0f || _bootFading)
            {
                _bootFading = BootFadeLevel.Opacity > 0f;
                ApplyVolumes();
            }
            var loop = _runner != null ? _runner.Loop : null;
            if (loop == null || _pool == null)
            {
                return;
            }
            // While presentation is suppressed every sound stops, and so does everything
            // scheduled.
            if (_runner.PresentationSuppressed)
            {
                // The music reseeds from the simulation once presentation resumes.
                _reseed = true;
                _feetQuiet = true;
                _loops.StopAll();
                ClearScheduled();
                _pool.StopAll();
                _pay.Stop();
                _payHeld = false;
                return;
            }

            // Spell clips are warmed one at a time on frames without events.
            if (loop.FrameEvents.Count == 0)
            {
                // Warming happens only on quiet frames so loading never competes with a frame that
                // plays sound.
                PrepareSpellAudio();
            }

            var world = loop.World;
            // The world, the loop or the presentation generation changing means a restart or a
            // rebound loop, and each resets the per-run state below.
            var changed = world != _lastWorld || loop != _lastLoop
                || loop.PresentationGeneration != _lastPresentationGeneration;
            // Taking the gate before the bookkeeping below means each batch of events is played at
            // most once, however many frames present it.
            bool newEvents = _eventFrames.TryTake(loop);
            _lastWorld = world;
            _lastTick = world.Tick;
            _lastLoop = loop;
            _lastPresentationGeneration = loop.PresentationGeneration;
            // Scheduled calls, holds and the clear sequence share one clock.
            float now = Now;

            if (changed)
            {
                // A restart is a different run, not a new floor: whatever the last one left
                // behind must not be allowed to leak into it.
                _terminal = false;
                _pulses.Clear();
                _countdownShown = -1;
                _payHeld = false;
                _pay.Stop();
                _cues.Reset();
                ClearScheduled();
                _loops.Reset();
            }

            // Once the run is over this branch always returns, so nothing after it (loops, drone,
            // music, countdown, clear beats) runs for a finished run.
            if (world.Run?.Over ?? false)
            {
                // The terminal cleanup runs once per run; the flag is cleared only when a change
                // is seen.
                if (!_terminal)
                {
                    _terminal = true;
                    _feetQuiet = true;
                    _loops.StopAll();
                    ClearScheduled();
                    _pool.StopAll();
                    _payHeld = false;   // a clear interrupted by death keeps its money but not its roll
                    _pay.Stop();
                    _frame.Clear();
                    _calls.Clear();
                    _musicPlayer.Director.RunEnded();
                }

                // The win or loss sting sits in the final event batch; it plays once catch-up
                // is over.
                if (newEvents && !_runner.ObserverCatchingUp)
                {
                    _frame.Clear();
                    try
                    {
                        // Only the win and loss events are turned into calls here; everything else
                        // in the final batch stays silent.
                        for (int i = 0; i < loop.FrameEvents.Count; i++)
                        {
                            if (loop.FrameEvents[i].Type is SimEventType.RunEnded or SimEventType.RunLost)
                            {
                                // Each event is bound before its cues are built so EventWorld
                                // reflects that event, and the finally always releases the binding
                                // even if a cue throws.
                                loop.BindPresentationEvent(i);
                                _cues.For(loop.FrameEvents[i], loop.EventWorld, loop.EffectLookup, _runner.PlayerId, _frame);
                            }
                        }
                    }
                    finally
                    {
                        loop.EndPresentationEvent();
                    }
                    PlayFrame();
                }
                return;
            }

            if (_runner.ObserverCatchingUp)
            {
                // Nothing plays while catching up; the music reseeds from the state reached
                // once it is over.
                _reseed = true;
                _calls.Clear();
                // Pulses still step while catching up, with the quiet flag set, so their state
                // keeps pace without queuing anything that would play late.
                _pulses.Step(world.Effects, world.Tick, true, _calls, 0, world);
            }
            else
            {
                // Music reseeds on a new world or loop, and on the first frame after catch-up or
                // suppression ends.
                if (changed || _reseed)
                {
                    SeedMusic(world);
                }
                _reseed = false;

                // Play only frames that carry new events.
                if (newEvents)
                {
                    PlayEvents(loop, world, now);
                }
            }

            EveryFrame(loop, world, now);
        }

        // The hub and practice rooms seed the hub's music; a run seeds from its theme, phase
        // and whether it is over.
        void SeedMusic(SimWorld world)
        {
            var director = _musicPlayer.Director;
            if (_runner.Mode == SceneMode.Hub || world.Run?.Practice != null)
            {
                director.SeedHub();
                return;
            }
            if (world.Run != null)
            {
                director.SeedRun(ThemeOf(world), world.Run.Phase, world.Run.Over);
            }
        }

        static RoomTheme ThemeOf(SimWorld world) =>
            world.Run?.Layout == null ? RoomTheme.Sanctum : world.Run.Layout.Theme;

        void PlayEvents(GameLoop loop, SimWorld world, float now)
        {
            var events = loop.FrameEvents;
            // The frame time is the tick times the tick length in seconds, for example tick 120 at
            // a twentieth of a second is 6 seconds.
            _cues.BeginFrame(events, (float)(world.Tick * Tuning.TickSeconds), world);
            _frame.Clear();
            try
            {
                for (int i = 0; i < events.Count; i++)
                {
                    loop.BindPresentationEvent(i);
                    var evWorld = loop.EventWorld;
                    var e = events[i];

                    // Effects starting, ending and coming back drive the loops.
                    if (e.Type == SimEventType.EffectSpawned)
                    {
                        var added = evWorld.FindEffect(e.Subject);
                        if (added != null)
                        {
                            _loops.Spawned(added);
                        }
                    }
                    else if (e.Type == SimEventType.EffectEnded)
                    {
                        _loops.Ended(e.Subject);
                    }
                    else if (e.Type == SimEventType.PlayerRevived)
                    {
                        // A player standing again stops the rune knelt over them.
                        _loops.Revived(e.Subject);
                    }

                    // An interrupting event runs before its own calls are added, so it drops only
                    // what its source queued earlier, not its own sound.
                    InterruptSource(e);

                    var director = _musicPlayer.Director;
                    // A practice room leaves the music alone.
                    if (evWorld.Run?.Practice == null)
                    {
                        switch (e.Type)
                        {
                            case SimEventType.RoomStarted: director.RoomStarted(ThemeOf(evWorld)); break;
                            case SimEventType.RoomCleared: director.RoomCleared(); break;
                            case SimEventType.RunEnded: director.RunEnded(); break;
                        }
                    }

                    _calls.Clear();
                    _cues.For(events[i], evWorld, loop.EffectLookup, _runner.PlayerId, _calls);
                    // Each call is shifted by its event's age, so an event presented late starts
                    // its scheduled beats that much sooner.
                    float age = loop.PresentationEventAge(i);
                    foreach (var call in _calls) _frame.Add(call.AtAge(age));
                }
            }
            finally
            {
                loop.EndPresentationEvent();
            }

            // The lag is handed to the pulse step so pulse timing accounts for the guest being
            // behind.
            int stampLag = PulseTracker.GuestLag(loop.OwnsSimulation, world.Tick, loop.FriendlyTick);
            _pulses.Step(world.Effects, world.Tick, false, _frame, stampLag, world);
            // A cancelled pulse also takes back whatever its source still had pending or held.
            foreach (int source in _pulses.Cancelled)
            {
                DropScheduled(source);
            }

            PlayFrame();

            // A clear's payout roll is detected here and waits for its beat before it plays.
            var pay = world.Run?.For(_runner.PlayerId);
            if (ClearRollup.Start(events, _runner.PlayerId, pay, out var roll))
            {
                _payRoll = roll;
                _payHeld = true;
            }
        }

        void EveryFrame(GameLoop loop, SimWorld world, float now)
        {
            _loops.Update(loop, _runner.ObserverCatchingUp);

            // Scheduled calls are dropped while catching up rather than played late.
            if (_runner.ObserverCatchingUp)
            {
                ClearScheduled();
            }
            else
            {
                RunScheduled(now);
            }

            TickDrone(world, _runner.ObserverCatchingUp);
            if (!_runner.ObserverCatchingUp)
            {
                TickMusic(world, now);
            }
            TickCountdown(world, _runner.ObserverCatchingUp);
            PlayClearBeats(world, now, _runner.ObserverCatchingUp);
            _pay.Update(now);
        }

        void PlayClearBeats(SimWorld world, float now, bool quiet)
        {
            var beats = _runner.ClearBeats;
            // The roll is only begun after the replenish beat; while quiet it is consumed without
            // sounding, so it never plays late.
            if (_payHeld && beats.Shown(ClearBeat.Pay))
            {
                // The payout roll begins once the replenish beat is shown, not before.
                _payHeld = false;
                if (!quiet)
                {
                    _pay.Begin(_payRoll, now);
                }
            }

            if (quiet)
            {
                return;
            }

            if (beats.Started(ClearBeat.Doors))
            {
                Play("run.doors_open", null, 0);
            }

            if (beats.Started(ClearBeat.Service) && world.Run is { } run)
            {
                Play(run.Type == RoomType.Shop
                    ? "run.merchant_open"
                    : "run.campfire_lit", null, 0);
            }
        }

        void TickCountdown(SimWorld world, bool quiet)
        {
            // A run counts down to its doors; the hub counts down its vote.
            bool hubVote = world.Run == null && world.Hub != null;
            var end = world.Run != null
                ? world.Run.DoorCountdownEndTick
                : hubVote ? world.Hub!.CountdownEndTick : 0;
            // A zero end while the director is Leaving means the hub countdown was cancelled after
            // its last count.
            if (end == 0 && hubVote
                && _musicPlayer.Director.State == MusicState.Leaving)
            {
                // A cancelled hub countdown brings the resting music back.
                _musicPlayer.Director.SeedHub();
            }
            // CountdownTicks advances _countdownShown even while quiet, so counts skipped during
            // catch-up are not sounded afterwards.
            if (!SoundRules.CountdownTicks(end, world.Tick, ref _countdownShown) || quiet)
            {
                return;
            }

            Play("run.vote_count", null, 0);
            // The final hub count, 1, starts the music's leaving state.
            if (_countdownShown == 1 && hubVote)
            {
                _musicPlayer.Director.Leaving();
            }
        }

        void OnLevelUpPlayed(int playerId, int levels)
        {
            if (_runner == null || playerId != _runner.PlayerId) return;
            if (_runner.PresentationSuppressed) return;
            var now = Time.unscaledTime;
            // Level-ups closer than a tenth of a second play one sting; this uses unscaled time,
            // not the Clock.
            if (_lastLevelUp >= 0f && now - _lastLevelUp < 0.1f) return;
            _lastLevelUp = now;
            Play("sting.level_up", null, 0);
        }

        /// <summary>
        /// Every UI sound raised through <see cref="UiSounds"/> plays through this one listener.
        /// </summary>
        void PlayUi(UiCue cue)
        {
            switch (cue)
            {
                case UiCue.Hover: Play("ui.hover", null, 0); break;
                case UiCue.Click: Play("ui.click", null, 0); break;
                case UiCue.Confirm: Play("ui.confirm", null, 0); break;
                case UiCue.Back: Play("ui.back", null, 0); break;
                case UiCue.Refused: Play("ui.refused", null, 0); break;
                case UiCue.TreeHover: Play("ui.tree_hover", null, 0); break;
                case UiCue.TreePlan: Play("ui.tree_plan", null, 0); break;
            }
        }

        void TickMusic(SimWorld world, float now)
        {
            var director = _musicPlayer.Director;
            director.SetBoss(world.Warden != null || world.Boss != null);

            var run = world.Run;
            if (run == null) return;
            bool pressured = false;
            if (run.Phase == RoomPhase.Fighting)
            {
                // Floes sums the price of every living enemy, compared with the current wave's
                // budget; a wave index out of range gives a budget of zero.
                int floes = 0;
                foreach (var e in world.Enemies)
                {
                    if (e.Alive) floes += e.Price;
                }
                var wave = world.Director;
                var budget = wave != null && wave.Wave >= 0 && wave.Wave < wave.WaveCount
                    ? wave.WaveBudgets[wave.Wave] : 0;
                // Health is the lowest living player's fraction, starting at 1; players with no
                // max health are skipped to avoid dividing by zero.
                float health = 1f;
                foreach (var p in world.Players)
                {
                    if (p.Alive && p.MaxHealth > SimScalar.Zero)
                    {
                        health = Mathf.Min(health, (float)(p.Health / p.MaxHealth));
                    }
                }
                pressured = MusicDirector.Pressured(floes, budget, health);
            }

            director.Tick(now, pressured);
        }

        void PlayFrame()
        {
            if (_frame.Count == 0) return;
            var listener = ListenerPoint();
            // OnePerKey thins the frame by key, taking distance to the listener and the local
            // player into account.
            SoundRules.OnePerKey(_frame, call => DistanceTo(call, listener), _runner.PlayerId);
            foreach (var call in _frame) Dispatch(call);
        }

        void Dispatch(CueCall call)
        {
            // A cue aligned to its end needs the clip's length to be scheduled.
            float length = 0f;
            // Only the first clip's length is used, so an end-aligned cue assumes its variants are
            // of similar length.
            if (call.AlignEnd && _bank != null && _bank.TryGet(call.Key, out var entry))
            {
                length = entry.Clips[0].length;
            }

            var schedule = default(PresentationCueSchedule);
            // A call the timing cannot place, such as one whose age already exceeds its window, is
            // dropped.
            if (!PresentationCueTiming.TrySchedule(
                    call.Delay, call.AlignEnd, call.Hold, call.Age, length, call.Pitch,
                    out schedule))
            {
                return;
            }

            // The played copy has its delay and alignment cleared, since its wait is now carried
            // by the pending time.
            var played = new CueCall(call.Key, call.Position, call.Positional, call.Owner,
                call.Pitch, 0f, false, schedule.HoldSeconds, call.Source, 0f, call.GainDb);
            // Waits of a millisecond or less fire at once instead of waiting a frame.
            if (schedule.WaitSeconds > 0.001f)
            {
                _pending.Add((Now + schedule.WaitSeconds, played));
                return;
            }
            Fire(played);
        }

        void Fire(CueCall call, float late = 0f)
        {
            // A held call that waited past its whole hold is not played at all; otherwise the
            // hold is shortened by how late it starts.
            var hold = call.Hold - late;
            // For example a 0.5 second hold fired 0.2 seconds late holds for 0.3; fired 0.6
            // seconds late it is skipped.
            if (call.Hold > 0f && hold <= 0f) return;

            var voice = Play(call.Key,
                call.Positional ? SimSpace.ToWorld(call.Position) : (Vector3?)null,
                call.Owner, call.Pitch, call.GainDb);

            if (call.Hold > 0f && voice.Valid)
            {
                _holds.Add((Now + hold, voice, call.Source));
            }
        }

        /// <summary>
        /// Pending calls whose beat has come are fired, and holds whose time is up fade out.
        /// </summary>
        void RunScheduled(float now)
        {
            for (int i = 0; i < _pending.Count; i++)
            {
                // Removing with i-- keeps the index on the next entry; a call fired here may
                // append to _holds but not to _pending.
                if (_pending[i].At > now) continue;
                var call = _pending[i].Call;
                float late = now - _pending[i].At;
                _pending.RemoveAt(i--);
                Fire(call, late);
            }

            for (int i = 0; i < _holds.Count; i++)
            {
                if (_holds[i].Until > now) continue;
                _pool.FadeOut(_holds[i].Voice, 0.2f);
                _holds.RemoveAt(i--);
            }
        }

        /// <summary>
        /// An event that ends what the source is doing drops its calls in this frame and
        /// everything it has scheduled.
        /// </summary>
        void InterruptSource(SimEvent e)
        {
            // Damage, a death, a boss's defeat or a mitigation of more than zero all count as
            // interrupting the subject's sounds.
            bool hit = e.Type is SimEventType.PlayerHit or SimEventType.EnemyDied
                or SimEventType.BossPhaseChanged
                || ((e.Type == SimEventType.WardenStaggered || e.Type == SimEventType.BossStaggered)
                    && e.Amount > (SimScalar)0);
            if (!hit) return;

            int source = e.Subject;
            _frame.RemoveAll(c => c.Source == source);
            DropScheduled(source);
        }

        void DropScheduled(int source)
        {
            _pending.RemoveAll(p => p.Call.Source == source);
            for (int i = _holds.Count - 1; i >= 0; i--)
            {
                if (_holds[i].Source == source)
                {
                    _pool.FadeOut(_holds[i].Voice, 0.2f);
                    _holds.RemoveAt(i);
                }
            }
        }

        void ClearScheduled()
        {
            _pending.Clear();
            // Holds stop at once here, unlike the 0.2 second fades used when one source is
            // dropped.
            foreach (var h in _holds) _pool.Stop(h.Voice);
            _holds.Clear();
            if (_drone.Valid) _pool.Stop(_drone);
            _drone = Voice.None;
        }

        void TickDrone(SimWorld world, bool quiet)
        {
            string want = world.Warden != null ? "warden.drone"
                : world.Boss != null && world.Boss.Kind == EnemyKind.ForgeBoss ? "forge.drone"
                : null;

            // A drone voice the pool no longer owns counts as not live, so it is started again.
            bool live = _drone.Valid && _pool.Owns(_drone);
            // A change of wanted drone fades the old one over a second before the new one starts.
            if (live && want != _droneKey)
            {
                _pool.FadeOut(_drone, 1.0f);
                _drone = Voice.None;
                live = false;
            }
            if (want != null && !live && !quiet)
            {
                // The warden's drone plays an octave down.
                _drone = Play(want, null, 0, want == "warden.drone" ? 0.5f : 1f);
                _droneKey = want;
            }
            else if (want == null && live)
            {
                _pool.FadeOut(_drone, 1.0f);
                _drone = Voice.None;
            }
            // Footsteps stay silent whenever the drone tick runs quiet, that is, while catching
            // up.
            _feetQuiet = quiet;
        }

        static float DistanceTo(CueCall call, Vector3 listener)
        {
            if (!call.Positional) return 0f;
            var at = SimSpace.ToWorld(call.Position);
            // Distance is measured on the ground plane, x and z, ignoring height.
            return Vector2.Distance(new Vector2(at.x, at.z), new Vector2(listener.x, listener.z));
        }

        void LateUpdate()
        {
            // The listener follows in LateUpdate so it uses the player's position after this
            // frame's movement.
            if (_listener != null) _listener.position = ListenerPoint();
        }

        public Vector3 ListenerPoint()
        {
            var pawn = _world != null && _runner != null ? _world.PlayerTransform(_runner.PlayerId) : null;
            if (pawn != null)
            {
                return pawn.position; // the listener is the player's ear in the world
            }
            // Without a player the camera stands in; without a camera, this object.
            return _camera != null ? _camera.transform.position : transform.position;
        }

        /// <summary>
        /// Play a sound, optionally at a world position. Positional sounds scale with distance
        /// and pan horizontally; non-positional ones are UI and cues, heard everywhere.
        /// </summary>
        public Voice Play(string key, Vector3? at, int ownerId, float pitchScale = 1f, float gainDb = 0f)
        {
            if (_pool == null) return Voice.None;
            // The death sound, the losing sting and any UI-group cue still play after the run
            // ends; a key missing from the catalog is refused.
            if (_runner?.Loop?.World.Run?.Over == true
                && key != "player.death"
                && key != "sting.run_lose"
                && (!CueCatalog.TryGet(key, out var reviewCue) || reviewCue.Group != CueGroup.Ui))
            {
                // Once the run is over only the death, the losing sting and UI sounds play.
                return Voice.None;
            }
            if (!CueCatalog.TryGet(key, out var spec) || _bank == null || !_bank.TryGet(key, out var entry))
            {
                Warn(key);
                return Voice.None;
            }
            // World sounds may duck the music; previews never do.
            return Start(_pool, duck: true, spec, entry, MixAt(spec.Mix, at, ownerId), pitchScale, gainDb);
        }

        /// <summary>A sound on the preview voices, with its mix given rather than placed.</summary>
        public Voice PlayMixed(string key, Mix mix, float pitchScale = 1f, float gainDb = 0f)
        {
            if (_previewPool == null || !CueCatalog.TryGet(key, out var spec)
                || _bank == null || !_bank.TryGet(key, out var entry))
            {
                return Voice.None;
            }
            return Start(_previewPool, duck: false, spec, entry, mix, pitchScale, gainDb);
        }

        Voice Start(VoicePool pool, bool duck, in CueSpec spec, SoundBank.Entry entry, Mix mix,
            float pitchScale, float gainDb)
        {
            // Loudness adds the entry's base, the mix, the caller's gain and a random jitter, all
            // in decibels, before conversion to linear.
            float db = entry.VolumeDb + mix.GainDb + gainDb + Spread(entry.VolumeJitterDb);
            // For example a pitch jitter of 0.1 gives a pitch between 0.9 and 1.1, times the
            // scale.
            float pitch = (1f + Spread(entry.PitchJitter)) * pitchScale;
            var clip = entry.Clips[_variants.Pick(entry.Key, entry.Clips.Length)];

            // A sting ducks the music under it.
            if (duck && spec.Group == CueGroup.Sting && _musicPlayer != null)
            {
                _musicPlayer.Duck();
            }

            return pool.Play(spec, clip, GroupFor(spec.Group), SoundRules.ToLinear(db), pitch, mix.Pan);
        }

        public void SetMix(Voice voice, string key, Mix mix, float gainDb = 0f)
        {
            if (!CueCatalog.TryGet(key, out _) || _bank == null || !_bank.TryGet(key, out var entry)) return;
            _previewPool.Set(voice, SoundRules.ToLinear(entry.VolumeDb + mix.GainDb + gainDb), mix.Pan);
        }

        public void Place(Voice voice, string key, Vector3 at, int ownerId, float gainDb = 0f)
        {
            if (!CueCatalog.TryGet(key, out var spec) || _bank == null || !_bank.TryGet(key, out var entry)) return;
            var mix = MixAt(spec.Mix, at, ownerId);
            _pool.Set(voice, SoundRules.ToLinear(entry.VolumeDb + mix.GainDb + gainDb), mix.Pan);
        }

        Mix MixAt(CueMix mix, Vector3? at, int ownerId)
        {
            // Centred mixes, unplaced sounds and a missing camera all use the centre of the screen
            // at zero distance.
            if (mix == CueMix.Centred || at == null || _camera == null)
            {
                return SoundRules.For(CueMix.Centred, 0, 0, 0.5f, 0f);
            }
            // Pan comes from the viewport's x, 0 at the left edge and 1 at the right, and fade
            // from ground distance to the listener.
            float screenX = _camera.WorldToViewportPoint(at.Value).x;
            var listener = ListenerPoint();
            float distance = Vector2.Distance(new Vector2(at.Value.x, at.Value.z), new Vector2(listener.x, listener.z));
            return SoundRules.For(mix, ownerId, _runner != null ? _runner.PlayerId : 0, screenX, distance);
        }

        UnityEngine.Audio.AudioMixerGroup GroupFor(CueGroup group) => group switch
        {
            CueGroup.Music => _music,
            CueGroup.Ui => _ui,
            CueGroup.Sting => _stings,
            _ => _sfx,
        };

        // A random offset between -amount and amount, or none for no amount.
        float Spread(float amount)
        {
            return amount <= 0f ? 0f : (float)(_jitter.NextDouble() * 2.0 - 1.0) * amount;
        }

        void Warn(string key)
        {
        }
    }
}
