using UnityEngine;
using UnityEngine.Audio;

namespace Conflux.Presentation
{
    /// <summary>
    /// A fixed set of AudioSources that cue sounds are played on. Each play hands out a
    /// <see cref="Voice"/>; the slot is taken back once its sound has ended, faded or been stopped,
    /// and a full pool gives up its least important sound for a more important one. A cue never
    /// holds more slots than its <see cref="CueSpec.MaxVoices"/>: its oldest gives way.
    /// </summary>
    public sealed class VoicePool : MonoBehaviour
    {
        private sealed class Slot
        {
            public AudioSource Source;
            public int Serial;          // 0 while the slot is free
            public string Key;
            public int Priority;
            public float Volume;
            public float Started;
            public float FadeSeconds;  // 0 while not fading
            public float FadeLeft;
            public bool Paused;
        }

        private Slot[] _slots = System.Array.Empty<Slot>();

        // Serials run across every pool, so a handle from one pool is never owned by another.
        private static int _serials;

        public void Build(int count)
        {
            _slots = new Slot[count];
            for (int i = 0; i < count; i++)
            {
                var source = gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                // Placement is mixed here (gain and pan), not by the engine's 3D panner.
                source.spatialBlend = 0f;
                _slots[i] = new Slot { Source = source };
            }
        }

        public Voice Play(in CueSpec spec, AudioClip clip, AudioMixerGroup group, float volume, float pitch, float pan)
        {
            if (clip == null) return Voice.None;
            int index = Take(spec.Key, spec.MaxVoices, spec.Priority);
            if (index < 0) return Voice.None;

            var slot = _slots[index];
            slot.Serial = ++_serials;
            slot.Key = spec.Key;
            slot.Priority = spec.Priority;
            slot.Volume = volume;
            slot.Started = Time.unscaledTime;
            slot.FadeSeconds = 0f;
            slot.FadeLeft = 0f;
            slot.Paused = false;

            var source = slot.Source;
            source.clip = clip;
            source.loop = spec.Loop;
            source.outputAudioMixerGroup = group;
            source.volume = volume;
            source.pitch = pitch;
            source.panStereo = pan;
            source.Play();
            return new Voice(index, slot.Serial);
        }

        /// <summary>
        /// The slot a new sound of this key plays on: the key's oldest once it holds its cap, else
        /// a free one, else the least important sound (oldest first) if it matters no more than
        /// this one; -1 when every slot outranks it.
        /// </summary>
        private int Take(string key, int maxVoices, int priority)
        {
            int held = 0, oldestOfKey = -1, free = -1, weakest = -1;
            for (int i = 0; i < _slots.Length; i++)
            {
                var slot = _slots[i];
                if (slot.Serial == 0)
                {
                    if (free < 0) free = i;
                    continue;
                }
                if (slot.Key == key)
                {
                    held++;
                    if (oldestOfKey < 0 || slot.Started < _slots[oldestOfKey].Started) oldestOfKey = i;
                }
                if (weakest < 0 || slot.Priority < _slots[weakest].Priority
                    || (slot.Priority == _slots[weakest].Priority && slot.Started < _slots[weakest].Started))
                {
                    weakest = i;
                }
            }
            int index = maxVoices > 0 && held >= maxVoices ? oldestOfKey
                : free >= 0 ? free
                : weakest >= 0 && _slots[weakest].Priority <= priority ? weakest
                : -1;
            if (index >= 0) Release(_slots[index]);
            return index;
        }

        /// <summary>Whether the voice is still this pool's sound: started here and not yet ended,
        /// stopped or given to another sound.</summary>
        public bool Owns(Voice voice) => Find(voice) != null;

        public void Set(Voice voice, float volume, float pan)
        {
            var slot = Find(voice);
            if (slot == null) return;
            slot.Volume = volume;
            slot.Source.panStereo = pan;
            Apply(slot);
        }

        public void SetPitch(Voice voice, float pitch)
        {
            var slot = Find(voice);
            if (slot != null) slot.Source.pitch = pitch;
        }

        /// <summary>Fades the voice to silence over the given seconds, then frees it. A fade
        /// already under way keeps whichever ends sooner.</summary>
        public void FadeOut(Voice voice, float seconds)
        {
            var slot = Find(voice);
            if (slot == null) return;
            if (seconds <= 0f)
            {
                Release(slot);
                return;
            }
            if (slot.FadeSeconds > 0f && slot.FadeLeft <= seconds) return;
            slot.FadeSeconds = seconds;
            slot.FadeLeft = seconds;
        }

        public void Stop(Voice voice)
        {
            var slot = Find(voice);
            if (slot != null) Release(slot);
        }

        public void StopAll()
        {
            foreach (var slot in _slots)
            {
                if (slot.Serial != 0) Release(slot);
            }
        }

        /// <summary>Holds the voice where it is, or lets it run on; asking twice changes nothing.</summary>
        public void Pause(Voice voice, bool paused)
        {
            var slot = Find(voice);
            if (slot == null || slot.Paused == paused) return;
            slot.Paused = paused;
            if (paused) slot.Source.Pause();
            else slot.Source.UnPause();
        }

        /// <summary>Moves the voice to a point in its clip; a looping clip wraps.</summary>
        public void Seek(Voice voice, float seconds)
        {
            var slot = Find(voice);
            if (slot == null) return;
            float length = slot.Source.clip.length;
            if (length <= 0f) return;
            slot.Source.time = slot.Source.loop ? Mathf.Repeat(seconds, length) : Mathf.Clamp(seconds, 0f, length);
        }

        private void Update()
        {
            float dt = Time.unscaledDeltaTime;
            foreach (var slot in _slots)
            {
                if (slot.Serial == 0) continue;
                // A sound that has run its course frees its slot; a held one has not.
                if (!slot.Paused && !slot.Source.isPlaying)
                {
                    Release(slot);
                    continue;
                }
                if (slot.FadeSeconds <= 0f) continue;
                slot.FadeLeft -= dt;
                if (slot.FadeLeft <= 0f) Release(slot);
                else Apply(slot);
            }
        }

        private Slot Find(Voice voice)
        {
            if (!voice.Valid || voice.Slot < 0 || voice.Slot >= _slots.Length) return null;
            var slot = _slots[voice.Slot];
            return slot.Serial == voice.Serial ? slot : null;
        }

        private static void Apply(Slot slot)
        {
            float fade = slot.FadeSeconds > 0f ? Mathf.Clamp01(slot.FadeLeft / slot.FadeSeconds) : 1f;
            slot.Source.volume = slot.Volume * fade;
        }

        private static void Release(Slot slot)
        {
            slot.Source.Stop();
            slot.Source.clip = null;
            slot.Serial = 0;
            slot.Key = null;
            slot.FadeSeconds = 0f;
            slot.Paused = false;
        }
    }
}
