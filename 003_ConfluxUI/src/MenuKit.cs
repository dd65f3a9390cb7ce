/*
 * Static helpers for building main-menu elements. They wrap Kit's panel and button factories, or
 * create plain elements, and add the menu's style classes. Tabs builds one button per SettingsTab
 * value, marks the current tab, and reports clicks through a callback.
 */
using System;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>
    /// Main-menu styling helpers layered over the shared Kit.
    /// </summary>
    public static class MenuKit
    {
        /// <summary>
        /// Adds extraClass only when it is non-empty, and always adds the "motion" class.
        /// </summary>
        public static VisualElement Panel(string extraClass = null)
        {
            var panel = Kit.Panel("m-panel");
            if (!string.IsNullOrEmpty(extraClass)) panel.AddToClassList(extraClass);
            panel.AddToClassList("motion");
            return panel;
        }

        public static Label Title(string text)
        {
            var label = Classed<Label>(new Label(text), "m-title");
            label.AddToClassList("k-title");
            label.AddToClassList("t-display");
            return label;
        }

        /// <summary>
        /// With no text given, the label starts with an empty string.
        /// </summary>
        public static Label Text(string className, string text = "") =>
            Classed(new Label(text), className);

        public static KitButton ButtonFor(string text, Action onClick,
            bool main = false, bool danger = false)
        {
            var button = Kit.Button(text, onClick, main, danger);
            button.AddToClassList("m-button");
            return button;
        }

        public static VisualElement Row(params VisualElement[] children)
        {
            var row = new VisualElement();
            row.AddToClassList("m-row");
            // Children are added in argument order.
            foreach (var child in children) row.Add(child);
            return row;
        }

        /// <summary>
        /// Builds one button per SettingsTab value, in the order Enum.GetValues returns them,
        /// labelled with the value's name. The "is-on" class marks the tab equal to on. A click
        /// passes that tab to pick, and does nothing when pick is null.
        /// </summary>
        public static VisualElement Tabs(SettingsTab on, Action<SettingsTab> pick)
        {
            var tabs = new VisualElement();
            tabs.AddToClassList("m-tabs");
            foreach (SettingsTab tab in Enum.GetValues(typeof(SettingsTab)))
            {
                // Each button's handler keeps its own copy of the tab, so every button reports its
                // own value.
                var chosen = tab;
                var button = ButtonFor(tab.ToString(), () => pick?.Invoke(chosen));
                button.AddToClassList("m-tab");
                button.EnableInClassList("is-on", tab == on);
                // Each tab carries a non-interactive accent bar.
                var bar = new VisualElement { pickingMode = PickingMode.Ignore };
                bar.AddToClassList("m-tab-bar");
                button.Add(bar);
                tabs.Add(button);
            }
            return tabs;
        }

        /// <summary>
        /// Adds the class and returns the same element, typed as passed in, so creation and styling
        /// fit in one expression.
        /// </summary>
        private static T Classed<T>(T element, string className) where T : VisualElement
        {
            element.AddToClassList(className);
            return element;
        }
    }
}
