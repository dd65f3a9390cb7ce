using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// What starts and steers cue voices for a <see cref="LoopTracker"/>: the game's
    /// <see cref="AudioView"/> or a card's <see cref="PreviewAudio"/>.
    /// </summary>
    public interface ICueVoices
    {
        VoicePool Pool { get; }

        Vector3 ListenerPoint();

        Voice Play(string key, Vector3? at, int ownerId, float pitchScale = 1f, float gainDb = 0f);

        void Place(Voice voice, string key, Vector3 at, int ownerId, float gainDb = 0f);
    }
}
