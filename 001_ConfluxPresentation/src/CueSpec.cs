/*
 * Immutable record pairing a cue key with its group, mix, voice cap and priority, plus whether it
 * loops. The constructor only copies its arguments, and loop defaults to false.
 */
namespace Conflux.Presentation
{
    /// <summary>One cue's dressing: its bus and the polyphony that keeps crowds readable.</summary>
    public readonly struct CueSpec
    {
        public readonly string Key;
        public readonly CueGroup Group;
        public readonly CueMix Mix;
        public readonly int MaxVoices;
        public readonly int Priority;
        public readonly bool Loop;

        public CueSpec(string key, CueGroup group, CueMix mix, int maxVoices, int priority, bool loop = false)
        {
            Key = key;
            Group = group;
            Mix = mix;
            MaxVoices = maxVoices;
            Priority = priority;
            Loop = loop;
        }
    }
}
