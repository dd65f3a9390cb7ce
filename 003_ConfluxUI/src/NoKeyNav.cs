using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    // A stray navigation event (arrow keys, submit) would move focus the player never asked for. Each
    // installed panel gets a trickle-down swallow on its visual tree that has the focus controller ignore
    // the event and stops it.
    public static class NoKeyNav
    {
        public static void Install(VisualElement element)
        {
            if (element == null) return;
            // Hooks at once when already attached; the attach callback covers later attachment and
            // moves to another panel.
            Hook(element.panel);
            element.RegisterCallback<AttachToPanelEvent>(OnAttach, TrickleDown.NoTrickleDown);
        }

        private static void OnAttach(AttachToPanelEvent evt) => Hook(evt.destinationPanel);

        private static void Hook(IPanel panel)
        {
            var tree = panel?.visualTree;
            if (tree == null) return; // not attached to a panel yet; OnAttach hooks it later
            // Trickle-down on the root runs before any element below can react to the navigation
            // event.
            tree.RegisterCallback<NavigationMoveEvent>(Swallow, TrickleDown.TrickleDown);
            tree.RegisterCallback<NavigationSubmitEvent>(Swallow, TrickleDown.TrickleDown);
        }

        private static void Swallow(EventBase evt)
        {
            (evt.currentTarget as VisualElement)?.focusController?.IgnoreEvent(evt);
            evt.StopImmediatePropagation();
        }
    }
}
