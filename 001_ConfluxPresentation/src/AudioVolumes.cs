/*
 * Converts player volume settings into mixer decibels and writes them to four exposed mixer
 * parameters. Apply also handles two extra cases: it silences the master bus when the window loses
 * focus and the profile asks for that, and it scales the master level by a boot fade factor.
 */
using System;
using UnityEngine.Audio;
using Conflux.Game;

namespace Conflux.Presentation
{
    /// <summary>Player bus levels. Settings hold percentages; the mixer a float dB.</summary>
    public static class AudioVolumes
    {
        public const string Master = "MasterVolume";
        public const string Music = "MusicVolume";
        public const string Sfx = "SfxVolume";
        public const string Ui = "UiVolume";

        public static float ToDb(int percent)
        {
            // Level 50 maps to 0 dB, level 100 to about +6 dB, and level 25 to about -6 dB. Values
            // above 100 are treated as 100, and zero or below gives the -80 dB floor.
            return percent <= 0 ? -80f : Math.Max(-80f, 20f * (float)Math.Log10(Math.Min(percent, 100) / 50f));
        }

        public static void Apply(AudioMixer mixer, ProfileData profile, bool focused, float bootLevel)
        {
            if (mixer == null || profile == null)
            {
                return;
            }
            bool muted = !focused && profile.muteWhenUnfocused;
            // Linear factor to dB: 1 or more gives 0 dB, 0.5 gives about -6 dB, and 0 or less
            // gives -80 dB.
            float boot = bootLevel >= 1f
                ? 0f : bootLevel <= 0f ? -80f : 20f * (float)Math.Log10(bootLevel);
            mixer.SetFloat(Master, muted ? -80f
                : Math.Max(-80f, ToDb(profile.masterVolume) + boot));
            mixer.SetFloat(Music, ToDb(profile.musicVolume));
            mixer.SetFloat(Sfx, ToDb(profile.sfxVolume));
            mixer.SetFloat(Ui, ToDb(profile.uiVolume));
        }
    }
}
