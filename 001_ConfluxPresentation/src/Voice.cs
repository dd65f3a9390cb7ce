namespace Conflux.Presentation
{
    /// <summary>
    /// A handle on one sound a <see cref="VoicePool"/> started: the pool's slot and the serial it
    /// was started under. Once the slot is reused the serial no longer matches, so a stale handle
    /// steers nothing.
    /// </summary>
    public readonly struct Voice
    {
        public static readonly Voice None = default;

        public readonly int Slot;
        public readonly int Serial;

        public Voice(int slot, int serial)
        {
            Slot = slot;
            Serial = serial;
        }

        /// <summary>Serials start at 1, so only a handle a pool handed out is valid.</summary>
        public bool Valid => Serial != 0;
    }
}
