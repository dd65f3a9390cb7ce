using UnityEngine;

namespace Conflux.Game
{
    /// <summary>
    /// Экран паузы — один на всю игру. Держит текущую страницу меню и переходы между страницами.
    /// </summary>
    public sealed class PauseMenu
    {
        public MenuPage Page { get; private set; }
        /// <summary>
        /// Only Main or Title are recorded, so Back from Settings returns to whichever of them
        /// opened it.
        /// </summary>
        MenuPage _settingsFrom = MenuPage.Main;
        /// <summary>Меню открыто на любой странице.</summary>
        public bool IsOpen => Page != MenuPage.Closed;

        public void Open()
        {
            // Opening while already open keeps the current page instead of jumping to Main.
            if (Page == MenuPage.Closed) Page = MenuPage.Main;
        }

        public void Close() => Page = MenuPage.Closed;

        /// <summary>Показывает стартовый экран.</summary>
        public void ShowTitle() => Page = MenuPage.Title;

        public void Go(MenuPage page)
        {
            // Назад из настроек возвращаемся туда, откуда вошли
            if (page == MenuPage.Settings && (Page == MenuPage.Main || Page == MenuPage.Title))
                _settingsFrom = Page;
            Page = page;
        }

        public void Back()
        {
            switch (Page)
            {
                case MenuPage.Controls: Page = MenuPage.Settings; break;
                case MenuPage.Settings: Page = _settingsFrom; break;
                case MenuPage.ConfirmAbandon:
                case MenuPage.ConfirmLeave:
                    Page = MenuPage.Main; break;
                // Title has no previous page; Back leaves it unchanged.
                case MenuPage.Title: break;

                // Any other page, including Main, closes the menu.
                default: Page = MenuPage.Closed; break;
            }
        }
    }
}
