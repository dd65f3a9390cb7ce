using System;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>A confirmation control: a warning above a Cancel | Confirm row.
    /// It starts hidden and is shown when a choice needs the player to read the
    /// consequence and press Confirm.</summary>
    public sealed class ConfirmRow : VisualElement
    {
        /// <summary>
        /// Builds the warning, Cancel and Confirm controls at once; only Show and Hide change
        /// afterwards. Confirm gets the destructive style, and Cancel sits first in the row.
        /// </summary>
        public ConfirmRow(string warning, string confirmText, Action confirm,
            Action cancel, string cancelText = "Cancel")
        {
            AddToClassList("confirm-row");
            Warning = MenuKit.Text("m-warning", warning);
            Add(Warning);
            Cancel = MenuKit.ButtonFor(cancelText, cancel);
            Confirm = MenuKit.ButtonFor(confirmText, confirm, danger: true);
            Add(MenuKit.Row(Cancel, Confirm));
            // Starts hidden - the list always builds it, it only appears when asked for.
            style.display = DisplayStyle.None;
        }

        public Label Warning { get; }
        public KitButton Cancel { get; }
        public KitButton Confirm { get; }

        public void Show() { style.display = DisplayStyle.Flex; }

        /// <summary>Hides it and drops any focus held inside it, so a hidden row
        /// does not stay the next Tab stop.</summary>
        public void Hide()
        {
            style.display = DisplayStyle.None;
            HubPanels.BlurWithin(this);
        }
    }
}
