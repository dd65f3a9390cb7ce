// Stands in for the Unity engine: audio sources, clips and settings that keep what is set; nothing is heard.
using System;
using Unity.Collections;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6 }
    public enum AudioDataLoadState { Unloaded, Loaded }

    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        /// Clips hold no data here, so each is loaded from the start.
        public AudioDataLoadState loadState => AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, length = frequency > 0 ? lengthSamples / (float)frequency : 0f };

        public bool LoadAudioData() => true;
    }

    /// Plays nothing, but keeps the play state on the audio clock: a clip that does not loop stops
    /// once its length has passed.
    public class AudioSource : Behaviour
    {
        double _startedAt = double.NaN;
        bool _paused;
        double _pausedAt;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public bool isPlaying
        {
            get
            {
                if (double.IsNaN(_startedAt) || _paused) return false;
                var now = AudioSettings.dspTime;
                if (now < _startedAt) return true;
                if (loop || clip == null) return clip != null;
                return (now - _startedAt) * Math.Abs(pitch) < clip.length;
            }
        }

        /// Seeks: the clip reads as started that long ago.
        public float time
        {
            set => _startedAt = AudioSettings.dspTime - value / (pitch == 0f ? 1f : pitch);
        }

        public void Play() => PlayScheduled(AudioSettings.dspTime);

        public void PlayScheduled(double time)
        {
            _startedAt = time;
            _paused = false;
        }

        public void Stop() => _startedAt = double.NaN;
        public void Pause()
        {
            if (_paused) return;
            _pausedAt = AudioSettings.dspTime;
            _paused = true;
        }

        // Resumes where Pause stopped the clip.
        public void UnPause()
        {
            if (!_paused) return;
            _startedAt += AudioSettings.dspTime - _pausedAt;
            _paused = false;
        }
    }

    public class AudioListener : Behaviour
    {
    }

    public static class AudioSettings
    {
        /// The audio clock: seconds of unscaled game time, as no device runs it here.
        public static double dspTime => Time.unscaledTimeAsDouble;
        public static int outputSampleRate => 48000;
        public static AudioSpeakerMode speakerMode => AudioSpeakerMode.Stereo;
    }

    /// Captures the mixer's output; nothing is heard here, so what it renders is silence.
    public static class AudioRenderer
    {
        static double _rendered;

        public static bool Start()
        {
            _rendered = Time.unscaledTimeAsDouble;
            return true;
        }

        public static void Stop() { }

        /// Sample frames due for this captured frame: the output rate times the frame's time.
        public static int GetSampleCountForCaptureFrame() =>
            (int)Math.Round((Time.unscaledTimeAsDouble - _rendered) * AudioSettings.outputSampleRate);

        /// The buffer comes zeroed, which is the silence rendered.
        public static void Render(NativeArray<float> buffer) =>
            _rendered += buffer.Length / (double)(AudioSettings.outputSampleRate * (int)AudioSettings.speakerMode);
    }
}
