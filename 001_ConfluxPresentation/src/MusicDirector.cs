using UnityEngine;
using UnityEngine.Audio;

namespace Conflux.Presentation
{
    // The hub track, the open room's track and the boss's own track, and the
    // overlay that sits above the last two.
    // `MusicPlayer` is a MonoBehaviour because AudioSource scheduling is
    // DSP-timed; everything about which track plays and when is
    // `MusicDirector`, the plain C# class that decides it.
    public sealed class MusicDirector
    {
        public MusicState State { get; private set; }
        public Conflux.Sim.RoomTheme Theme { get; private set; }
        public bool Boss { get; private set; }

        public void SetBoss(bool boss) => Boss = boss;

        public string Track() => Boss ? "music.boss.warden" : Cues.Music(Theme, false);

        public void SeedHub() => Set(MusicState.Hub);

        // Startup finds a run already attached: the hub's own scene never
        // played. A run already over goes straight to its end.
        public void SeedRun(Conflux.Sim.RoomTheme theme, Conflux.Sim.RoomPhase phase, bool over)
        {
            Theme = theme;
            if (over) Set(MusicState.RunEnd);
            else if (phase == Conflux.Sim.RoomPhase.Fighting && State == MusicState.Tense) { }
            else Set(MusicState.Normal);
        }

        public void RoomStarted(Conflux.Sim.RoomTheme theme)
        {
            Theme = theme;
            if (State != MusicState.Tense) Set(MusicState.Normal);
        }

        public void RoomCleared() { if (State == MusicState.Tense || State == MusicState.Normal) Set(MusicState.Normal); }
        public void Leaving() { if (State == MusicState.Hub) Set(MusicState.Leaving); }
        public void RunEnded() => Set(MusicState.RunEnd);

        // The layer opens the instant a wave crosses 75% of its budget and holds
        // at least four seconds of calm before falling back.
        public void Tick(float now, bool pressured)
        {
            if (State != MusicState.Normal && State != MusicState.Tense) return;
            // Pressure moves the state to Tense without Set, so the calm timer is cleared only
            // here, and renewed pressure always restarts the four-second wait.
            if (pressured) { _calmSince = float.NaN; State = MusicState.Tense; return; }
            if (State != MusicState.Tense) return;
            // Calm is timed from the first calm tick after pressure ended.
            if (float.IsNaN(_calmSince)) _calmSince = now;
            if (now - _calmSince >= 4f) Set(MusicState.Normal);
        }

        public static bool Pressured(int livingCost, int waveBudget, float lowestHealthFraction)
            => waveBudget > 0 && livingCost * 100 >= waveBudget * 75 || lowestHealthFraction < 0.3f;

        /// <summary>
        /// Tense keeps the normal stem at full level and adds the tense stem on top of it. Leaving
        /// and RunEnd silence every stem.
        /// </summary>
        public float Level(MusicStem stem) => State switch
        {
            MusicState.Hub => stem == MusicStem.Hub ? 1f : 0f,
            MusicState.Normal => stem == MusicStem.Normal ? 1f : 0f,
            MusicState.Tense => stem == MusicStem.Normal || stem == MusicStem.Tense ? 1f : 0f,
            _ => 0f,
        };

        private void Set(MusicState state)
        {
            State = state;
            _calmSince = float.NaN;
        }

        private float _calmSince = float.NaN;
    }

    // The track's one bar, on the same dsp clock its AudioSources schedule
    // against.
    public static class MusicClock
    {
        public static double NextBar(double start, double now, double barSeconds)
        {
            // Before the track starts, the next bar is the start itself. A bar length of zero or
            // less has no grid, so the current time is returned.
            if (now <= start) return start;
            if (barSeconds <= 0) return now;
            // The epsilon keeps a time sitting exactly on a bar from rounding up a whole bar. For
            // example, start 0, bar 2 s and now 4.0 gives 4, and now 4.1 gives 6.
            double bars = System.Math.Ceiling((now - start) / barSeconds - 1e-9);
            return start + bars * barSeconds;
        }
    }

    public sealed class MusicPlayer : MonoBehaviour
    {
        // One stem: the hub's own scene, or a room track's normal or tense
        // layer. `Level` is its current level, moved by `Fade`. The `-1`
        // `FadeInAt` is the unset sentinel: `AudioSettings.dspTime` is never
        // negative, so it cannot be a legitimate target.
        private sealed class Stem
        {
            public AudioSource Source;
            public float Level;
            public double FadeInAt = -1.0;
        }

        // Either all stems of one room slot at once, or none — swapped wholesale
        // instead of layer by layer.
        private sealed class Pair
        {
            public Conflux.Sim.RoomTheme Theme;
            public bool Boss;
            public bool Live;
            public double Start;
            public double Bar;
            public readonly Stem Normal = new Stem();
            public readonly Stem Tense = new Stem();
        }

        public MusicDirector Director { get; } = new MusicDirector();

        private readonly Stem _hub = new Stem();
        private readonly Pair[] _pairs = { new Pair(), new Pair() };
        private int _current = -1;
        private float _duckUntil = -1f;

        public void Build(SoundBank bank, AudioMixerGroup group)
        {
            _bank = bank;
            _group = group;
            Ambience(_hub, "music.hub");
            foreach (var pair in _pairs)
            {
                pair.Normal.Source = NewSource(null);
                pair.Tense.Source = NewSource(null);
            }
        }

        private SoundBank _bank;
        private AudioMixerGroup _group;

        // A stinger's duck never overlaps another: the window is pushed out
        // each time one fires, so a second stinger arriving mid-duck cleanly
        // extends it instead of jump-cutting to a hard stop.
        public void Duck() => _duckUntil = Time.unscaledTime + 0.6f;

        private void Update()
        {
            float dt = Time.unscaledDeltaTime;
            double dsp = AudioSettings.dspTime;
            // A duck of -4 dB scales every stem's volume, while the stem's Level is left alone so
            // the fade resumes cleanly when the duck ends.
            float duck = Time.unscaledTime < _duckUntil ? SoundRules.ToLinear(-4f) : 1f;

            // The hub's own scene fades over a second and a half, and over one
            // second once the run is leaving it.
            float hubSeconds = Director.State == MusicState.Leaving ? 1f : 1.5f;
            FadeAmbience(_hub, Director.Level(MusicStem.Hub), hubSeconds, dt, duck);

            // Every room track, boss included, plays through exactly one
            // active pair; a change of theme or boss starts the other pair.
            bool roomWanted = Director.State == MusicState.Normal || Director.State == MusicState.Tense;
            if (roomWanted && (_current < 0 || _pairs[_current].Theme != Director.Theme || _pairs[_current].Boss != Director.Boss))
                 StartPair(Director.Theme, Director.Boss, dsp);

            for (int p = 0; p < _pairs.Length; p++)
            {
                var pair = _pairs[p];
                if (!pair.Live) continue;
                bool active = p == _current;
                Fade(pair.Normal, active ? Director.Level(MusicStem.Normal) : 0f, 1.5f, dt, duck);
                float tenseTarget = active ? Director.Level(MusicStem.Tense) : 0f;
                bool tenseRising = tenseTarget > pair.Tense.Level;
                // Falling or steady clears any pending bar, so a later rise waits for a fresh bar
                // edge.
                if (!tenseRising) pair.Tense.FadeInAt = -1.0;
                else if (pair.Tense.FadeInAt < 0.0) pair.Tense.FadeInAt = MusicClock.NextBar(pair.Start, dsp, pair.Bar);
                if (!tenseRising || dsp >= pair.Tense.FadeInAt)
                    Fade(pair.Tense, tenseTarget, tenseRising ? 2f : 4f, dt, duck);
                else Fade(pair.Tense, pair.Tense.Level, 1f, 0f, duck);

                bool inactive = !active || !roomWanted;
                // A pair is stopped only once both stems have faded to zero, so an outgoing pair
                // crossfades against the new one instead of cutting off.
                if (inactive && pair.Normal.Level <= 0f && pair.Tense.Level <= 0f)
                {
                    StopPair(pair);
                    if (active) _current = -1;
                }
            }
        }

        private void StartPair(Conflux.Sim.RoomTheme theme, bool boss, double dsp)
        {
            // Takes the pair not in use so the outgoing one can keep fading. With none current,
            // slot 0 is used unless it is still live.
            int slot = _current >= 0 ? 1 - _current : (_pairs[0].Live ? 1 : 0);
            var pair = _pairs[slot];
            StopPair(pair);
            pair.Theme = theme;
            pair.Boss = boss;
            _current = slot;
            // If the track is missing from the bank, the slot is still claimed as current but
            // never goes live, so no retry happens until the theme or boss changes.
            if (_bank == null || !_bank.TryGet(boss ? "music.boss.warden" : Cues.Music(theme, false), out var entry)) return;

            // The pair starts a tenth of a second out and both stems schedule
            // on that exact dsp edge.
            pair.Start = dsp + 0.1;
            pair.Bar = entry.BarSeconds;
            Schedule(pair.Normal, entry.Clips[0], pair.Start);
            // The boss track has no tense layer, so a boss pair's tense stem has no clip and Fade
            // skips it.
            if (!boss && _bank.TryGet(Cues.Music(theme, true), out var tense)) Schedule(pair.Tense, tense.Clips[0], pair.Start);
            pair.Live = true;
        }

        private void Schedule(Stem stem, AudioClip clip, double at)
        {
            stem.Source.clip = clip;
            // Starts silent so Fade can bring it up from zero after the scheduled start.
            stem.Source.volume = 0f;
            stem.Level = 0f;
            stem.FadeInAt = -1.0;
            stem.Source.PlayScheduled(at);
        }

        private static void StopPair(Pair pair)
        {
            pair.Live = false;
            foreach (var stem in new[] { pair.Normal, pair.Tense })
            {
                if (stem.Source != null) stem.Source.Stop();
                stem.Level = 0f;
                stem.FadeInAt = -1.0;
            }
        }

        private static void Fade(Stem stem, float target, float seconds, float dt, float duck)
        {
            if (stem.Source == null || stem.Source.clip == null) return;
            // Level moves at a rate of a full 0 to 1 swing per `seconds`. The minimum of 0.01 s
            // guards against dividing by zero.
            stem.Level = Mathf.MoveTowards(stem.Level, target, dt / Mathf.Max(seconds, 0.01f));
            stem.Source.volume = stem.Level * duck;
        }

        // The hub's own cue is a finite sequence and already finishes with
        // silence in its own asset: the stem itself stops once
        // it fades there, so silent tail audio is never left playing under
        // the next arrival's reseed.
        private static void FadeAmbience(Stem stem, float target, float seconds, float dt, float duck)
        {
            if (stem.Source == null || stem.Source.clip == null) return;
            // Play restarts the hub clip from its beginning, so a hub revisited after the stop
            // below begins again from the top.
            if (target > 0f && !stem.Source.isPlaying) stem.Source.Play();
            Fade(stem, target, seconds, dt, duck);
            if (target <= 0f && stem.Level <= 0f && stem.Source.isPlaying) stem.Source.Stop();
        }

        private void Ambience(Stem stem, string key)
        {
            stem.Source = NewSource(_bank != null && _bank.TryGet(key, out var entry) ? entry.Clips[0] : null);
        }

        private AudioSource NewSource(AudioClip clip)
        {
            var source = gameObject.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = true;
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            source.outputAudioMixerGroup = _group;
            source.volume = 0f;
            return source;
        }
    }
}
