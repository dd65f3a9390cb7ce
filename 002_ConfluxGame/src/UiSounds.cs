using Conflux.Sim;

namespace Conflux.Game
{
    /// <summary>The menus' button sounds: a STATIC event the playback system subscribes to, so
    /// menus that are recreated on a scene change can still ask for a sound.
    ///
    /// PRESENTATION ONLY: the sim never sees a sound, so the entry point guards against a null
    /// invoke rather than assert, and the event type is the SIM's cue type so the playback seam
    /// and the menus speak the same names.</summary>
    public static class UiSounds
    {
        /// <summary>A cue was pressed on a menu.</summary>
        public static event System.Action<UiCue> Played;

        /// <summary>Ask for a cue. `None` is never raised at all.</summary>
        public static void Play(UiCue cue)
        {
            // The null-conditional call makes the request a no-op while nothing is subscribed, for
            // example before the playback system exists.
            if (cue != UiCue.None) Played?.Invoke(cue);
        }
    }
}
