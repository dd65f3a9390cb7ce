namespace Conflux.Presentation
{
    /// <summary>Where one sound sits: its level offset in decibels and its stereo pan, -1 left to 1 right.</summary>
    public readonly struct Mix
    {
        public readonly float GainDb;
        public readonly float Pan;

        public Mix(float gainDb, float pan)
        {
            GainDb = gainDb;
            Pan = pan;
        }
    }
}
