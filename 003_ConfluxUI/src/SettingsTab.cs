namespace Conflux.UI
{
    // The settings window's tabs, left to right (GAME_TO_DEVELOPMENT.md).
    public enum SettingsTab
    {
        /// <summary>
        /// Declaration order is the tab order, left to right; reordering moves the tabs.
        /// </summary>
        Display,
        Readability,
        Controls,
        Performance,
        Audio,
    }
}
