// Stands in for the Unity engine: audio sources, clips and settings that keep what is set; nothing is heard.
using System;
using Unity.Collections;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioSpeakerMode { Mono = 1, Stereo = 2, Quad = 3, Surround = 4, Mode5point1 = 5, Mode7point1 = 6 }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded }

    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Loaded;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new()
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
            };

        public bool LoadAudioData()
        {
            loadState = AudioDataLoadState.Loaded;
            return true;
        }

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

        public float time
        {
            get
            {
                if (double.IsNaN(_startedAt) || clip == null || clip.length <= 0f) return 0f;
                var t = (float)Math.Max(0d, (AudioSettings.dspTime - _startedAt) * pitch);
                return loop ? t % clip.length : Math.Min(t, clip.length);
            }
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
        static bool _running;
        static double _rendered;

        public static bool Start()
        {
            _running = true;
            _rendered = Time.unscaledTimeAsDouble;
            return true;
        }

        public static bool Stop()
        {
            var was = _running;
            _running = false;
            return was;
        }

        /// Sample frames due for this captured frame: the output rate times the frame's time.
        public static int GetSampleCountForCaptureFrame()
        {
            if (!_running) return 0;
            var due = Time.unscaledTimeAsDouble - _rendered;
            return (int)Math.Round(due * AudioSettings.outputSampleRate);
        }

        public static bool Render(NativeArray<float> buffer)
        {
            if (!_running) return false;
            for (var i = 0; i < buffer.Length; i++) buffer[i] = 0f;
            _rendered += buffer.Length / (double)(AudioSettings.outputSampleRate * (int)AudioSettings.speakerMode);
            return true;
        }
    }
}
