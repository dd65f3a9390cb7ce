using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// The shared voice. The preview does not own SFX: it leases AudioView's preview pool and
    /// keeps the cue vocabulary in CueMap and the relations in SoundRules. The listener choice
    /// adds one number here, QuietDb.
    /// </summary>
    public sealed class PreviewAudio : ICueVoices
    {
        public static System.Action<string> Played;

        /// <summary>The relative level the card listener sits back of the camera listener.</summary>
        public const float QuietDb = -6f;

        private readonly AudioView _host;
        private readonly PreviewSandbox _sandbox;
        private readonly Heard _heard;
        private readonly CueMap _cues = new CueMap();
        private readonly PulseTracker _pulses = new PulseTracker();
        private readonly LoopTracker _loops;
        private readonly List<CueCall> _frame = new List<CueCall>();
        private readonly List<CueCall> _calls = new List<CueCall>();
        private readonly List<(float At, CueCall Call)> _pending = new List<(float At, CueCall Call)>();
        private readonly List<(float Ends, Voice Voice, int Source)> _holds = new List<(float Ends, Voice Voice, int Source)>();
        // Every sound WE started (one-shots and loop bodies): tracked ourselves because the host's
        // loop-role bookkeeping is summed across lanes and a foreign loop must stay untouched.
        private readonly List<Voice> _mine = new List<Voice>();
        private float _now;
        private bool _audible;

        /// <summary>"Which card sounds," one rule for the whole preview: none while locked, and
        /// none when the selection lies outside the cards present.</summary>
        public static int AudibleCard(int selection, bool locked, int cards) =>
            !locked && selection >= 0 && selection < cards ? selection : -1;

        /// <summary>Whether the preview is heard at all. Switching cancels everything it started.</summary>
        public bool Audible
        {
            get => _audible;
            set
            {
                if (_audible == value) return;
                _audible = value;
                // Both directions stop everything: turning off silences the preview, and turning
                // on starts from a clean slate.
                Stop();
            }
        }

        public VoicePool Pool => _host.PreviewPool;
        public Vector3 ListenerPoint() => _sandbox.CasterPosition;

        /// <summary>
        /// Nullable: without the game's audio host or its pool the preview plays nothing rather
        /// than failing.
        /// </summary>
        public static PreviewAudio Create(PreviewSandbox sandbox, Heard heard = Heard.Card) =>
            AudioView.Instance != null && AudioView.Instance.Pool != null
                && AudioView.Instance.PreviewPool != null
                ? new PreviewAudio(AudioView.Instance, sandbox, heard) : null;

        private PreviewAudio(AudioView host, PreviewSandbox sandbox, Heard heard)
        {
            _host = host;
            _sandbox = sandbox;
            _heard = heard;
            _loops = new LoopTracker(this);
        }

        /// <summary>
        /// Once per preview frame: the loop's events become cues (CueMap + SoundRules), effect
        /// loops follow their effects' spawn and end, and interrupted sources are cut.
        /// </summary>
        public void Step(GameLoop loop, int casterId, float seconds)
        {
            if (!_audible || loop == null) return;
            // _now advances only while audible, so pending and hold deadlines are measured in
            // preview time.
            _now += seconds;
            var world = loop.World;
            var events = loop.FrameEvents;
            _cues.BeginFrame(events, (float)((SimScalar)world.Tick * Tuning.TickSeconds), world);

            _frame.Clear();
            // EndPresentationEvent sits in finally so the loop's event binding is released even if
            // a handler throws partway through the events.
            try
            {
                for (int index = 0; index < events.Count; index++)
                {
                    loop.BindPresentationEvent(index);
                    var eventWorld = loop.EventWorld;
                    var e = events[index];
                    if (e.Type == SimEventType.EffectSpawned)
                    {
                        var effect = eventWorld.FindEffect(e.Subject);
                        if (effect != null) _loops.Spawned(effect);
                    }
                    else if (e.Type == SimEventType.EffectEnded)
                    {
                        _loops.Ended(e.Subject);
                    }
                    if (e.Type == SimEventType.TelegraphCancelled) Interrupt(e.Subject);

                    _calls.Clear();
                    _cues.For(e, eventWorld, loop.EffectLookup, casterId, _calls);
                    float age = loop.PresentationEventAge(index);
                    // Each call is stamped with its event's age, so scheduling can count time that
                    // has already passed since the event.
                    foreach (var call in _calls) _frame.Add(call.AtAge(age));
                }
            }
            finally
            {
                loop.EndPresentationEvent();
            }

            _pulses.Step(world.Effects, world.Tick, quiet: false, _frame, 0, world);
            // Cancelled pulses go through the same interrupt path, and this runs before dispatch
            // so their cues for this frame are removed first.
            foreach (var cancelled in _pulses.Cancelled) Interrupt(cancelled);

            if (_frame.Count > 0)
            {
                var listener = ListenerPoint();
                SoundRules.OnePerKey(_frame, call => DistanceTo(call, listener), casterId);
                foreach (var call in _frame) Dispatch(call);
            }
            _loops.Update(loop, quiet: true);
            RunScheduled();
        }

        /// <summary>Cut everything this preview started.</summary>
        public void Stop()
        {
            _loops.StopAll();
            _pending.Clear();
            _holds.Clear();
            // The host may be null here, so the pool is checked before stopping the voices this
            // preview started.
            var pool = _host != null ? _host.PreviewPool : null;
            if (pool != null) foreach (var v in _mine) pool.Stop(v);
            _mine.Clear();
        }

        private void Interrupt(int source)
        {
            // An interrupt drops the source's cues still in this frame, its scheduled cues and its
            // held voices, so nothing it queued plays after the cut.
            _frame.RemoveAll(call => call.Source == source);
            _pending.RemoveAll(p => p.Call.Source == source);
            // Walk backwards so RemoveAt leaves the indices not yet visited unchanged; the
            // interrupted hold fades over 0.2 s instead of cutting.
            for (int i = _holds.Count - 1; i >= 0; i--)
                if (_holds[i].Source == source)
                {
                    Pool.FadeOut(_holds[i].Voice, 0.2f);
                    _holds.RemoveAt(i);
                }
        }

        private void Dispatch(CueCall call)
        {
            float clipLength = 0f;
            if (call.AlignEnd && _host.Bank != null
                && _host.Bank.TryGet(call.Key, out var entry)) clipLength = entry.Clips[0].length;
            var schedule = default(PresentationCueSchedule);
            if (!PresentationCueTiming.TrySchedule(call.Delay, call.AlignEnd, call.Hold,
                    call.Age, clipLength, call.Pitch, out schedule)) return;
            var scheduled = new CueCall(call.Key, call.Position, call.Positional, call.Owner,
                call.Pitch, 0f, false, schedule.HoldSeconds, call.Source, atAge: 0f, gainDb: call.GainDb);
            // Waits under a millisecond fire at once rather than waiting a frame in the pending
            // list.
            if (schedule.WaitSeconds > .001f) _pending.Add((_now + schedule.WaitSeconds, scheduled));
            else Fire(scheduled, late: 0f);
        }
        private void Fire(CueCall call, float late)
        {
            float hold = call.Hold - late;
            // A held cue whose hold ran out while it waited is skipped; for example, hold 0.3 and
            // 0.5 s late gives -0.2, so nothing plays. Cues with no hold always play.
            if (call.Hold > 0f && hold <= 0f) return;
            var play = Play(call.Key,
                call.Positional ? SimSpace.ToWorld(call.Position) : (Vector3?)null,
                call.Owner, call.Pitch, call.GainDb);
            // Only held cues are tracked here; a one-shot ends on its own.
            if (call.Hold > 0f && play.Valid) _holds.Add((_now + hold, play, call.Source));
        }
        private void RunScheduled()
        {
            for (int i = 0; i < _pending.Count;)
            {
                // The index advances only when nothing is removed, because RemoveAt shifts the
                // next entry into slot i.
                if (_pending[i].At > _now) { i++; continue; }
                var call = _pending[i].Call;
                // Lateness is how far the step overshot the due time, and Fire takes it off the
                // hold.
                float late = _now - _pending[i].At;
                _pending.RemoveAt(i);
                Fire(call, late);
            }
            for (int i = 0; i < _holds.Count;)
            {
                if (_holds[i].Ends > _now) { i++; continue; }
                Pool.FadeOut(_holds[i].Voice, 0.2f);
                _holds.RemoveAt(i);
            }
        }
        private float DistanceTo(CueCall call, Vector3 listener)
        {
            // Non-positional cues count as distance 0, so they are treated as nearest when one
            // call per key is kept.
            if (!call.Positional) return 0;
            var world = SimSpace.ToWorld(call.Position);
            return Vector2.Distance(new Vector2(world.x, world.z), new Vector2(listener.x, listener.z));
        }

        /// <summary>One cue through the shared host, mixed for the preview: positional cues are
        /// read against the sandbox camera and the caster's position, with the cue's recorded owner.</summary>
        public Voice Play(string key, Vector3? at, int ownerId,
            float pitchScale = 1f, float gainDb = 0f)
        {
            // While silent nothing starts, so Stop never has to catch up on sounds begun after it
            // ran.
            if (!_audible) return Voice.None;
            var play = _host.PlayMixed(key, MixFor(key, at, ownerId), pitchScale, gainDb);
            if (play.Valid)
            {
                Played?.Invoke(key);
                // Past 64 entries, voices the pool no longer owns are pruned, so the list stays
                // bounded without a scan on every play.
                if (_mine.Count > 64) _mine.RemoveAll(v => !Pool.Owns(v));
                _mine.Add(play);
            }
            return play;
        }

        /// <summary>Re-place a held body whose source moved — nothing new played.</summary>
        public void Place(Voice voice, string key, Vector3 at, int ownerId, float gainDb = 0f) =>
            _host.SetMix(voice, key, MixFor(key, at, ownerId), gainDb);

        /// <summary>The game's arithmetic, then the one preview rule on top: the card listener
        /// sits QuietDb back and centred.</summary>
        private Mix MixFor(string key, Vector3? at, int ownerId)
        {
            var g = GameMix(key, at, ownerId);
            // The card listener keeps the game's gain minus 6 dB and is panned to the centre; the
            // camera listener uses the game mix unchanged.
            return _heard != Heard.Card ? g : new Mix(g.GainDb + QuietDb, 0f);
        }

        private Mix GameMix(string key, Vector3? at, int ownerId)
        {
            var camera = _sandbox.SandboxCamera;
            if (!CueCatalog.TryGet(key, out var spec) || spec.Mix == CueMix.Centred
                || at == null || camera == null)
                return SoundRules.For(CueMix.Centred, 0, 0, .5f, 0);
            var listener = ListenerPoint();
            // Distance is taken on the ground plane (x and z), so height does not change the mix.
            float distance = Vector2.Distance(
                new Vector2(at.Value.x, at.Value.z), new Vector2(listener.x, listener.z));
            return SoundRules.For(spec.Mix, ownerId,
                _sandbox.World != null ? _sandbox.Preview.PlayerId : 0,
                camera.WorldToViewportPoint(at.Value).x, distance);
        }

        /// <summary>Which listener the preview uses. Card is dealt the QuietDb offset, centred;
        /// Camera keeps the game's mix.</summary>
        public enum Heard { Card, Camera }
    }

    /// <summary>The presentation references the preview's copies are built from — the player
    /// rig, enemy prefabs, the effect library and the practice floor — looked up from the scene.</summary>
    public struct PreviewAssets
    {
        public PlayerView Player;
        public EnemyPrefabs Enemies;
        public EffectLibrary Effects;

        /// <summary>Optional: the practice floor's theme.</summary>
        public ThemeKit Floor;

        /// <summary>Enough to render a live body; the floor is not required.</summary>
        public bool Complete => Player != null && Enemies != null && Effects != null;

        public static PreviewAssets FromScene()
        {
            // Inactive objects are included, so disabled scene views are still found.
            var world = Object.FindAnyObjectByType<WorldView>(FindObjectsInactive.Include);
            var room = Object.FindAnyObjectByType<RoomView>(FindObjectsInactive.Include);
            // With no WorldView the result is default, so Complete is false; a missing RoomView
            // only leaves Floor null.
            return world == null ? default : new PreviewAssets
            {
                Player = world.PreviewPlayerPrefab,
                Enemies = world.PreviewEnemyPrefabs,
                Effects = world.PreviewEffects,
                Floor = room != null ? room.PracticeTheme : null
            };
        }
    }
}
