namespace Conflux.Game
{
    /// <summary>
    /// Which screen-space overlays are up this frame, and whether any of them
    /// takes pointer and keyboard input away from play.
    /// </summary>
    public sealed class Overlays
    {
        public bool HubPanel;

        /// <summary>
        /// The hub panel is in a mode that owns keyboard input outright — the
        /// Play panel's manual-code field while it is focused.
        /// </summary>
        public bool HubCodeEditing;

        /// <summary>The player-naming panel.</summary>
        public bool NamePanel;

        /// <summary>The companions panel.</summary>
        public bool CompanionsPanel;

        /// <summary>The wardrobe panel.</summary>
        public bool WardrobePanel;

        public PauseMenu Menu { get; } = new PauseMenu();

        /// <summary>
        /// Any counts overlays that are merely visible; a hub panel without code editing shows here
        /// but does not block input.
        /// </summary>
        public bool Any => HubPanel || CompanionsPanel || WardrobePanel || NamePanel || Menu.IsOpen || PartyDoor.Busy;

        /// <summary>
        /// Any overlay that blocks the in-world mouse aim and the touch aim.
        /// </summary>
        public bool BlocksInput =>
            NamePanel || Menu.IsOpen || PartyDoor.Busy || PartyPump.RecoveryBlocksInput
            || (HubPanel && HubCodeEditing);
    }
}
