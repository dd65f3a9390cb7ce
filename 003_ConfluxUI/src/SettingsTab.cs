namespace Conflux.UI
{
    // The settings window's tabs, left to right.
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
