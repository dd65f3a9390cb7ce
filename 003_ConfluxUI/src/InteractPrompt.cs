using Conflux.Game;
using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>One prompt widget, one way to set and place it.</summary>
    public static class InteractPrompt
    {
        /// <summary>How high above the floor a prompt floats by default.</summary>
        public const float Height = 1.6f;

        /// <summary>One prompt, one look: the styled element bound to every widget's prompt slot.</summary>
        public static KeyPrompt New() => new KeyPrompt();

        /// <summary>
        /// Accepts null so callers can hide an element that may never have been built.
        /// </summary>
        public static void Hide(VisualElement element)
        {
            if (element != null) { element.style.display = DisplayStyle.None; }
        }

        /// <summary>Show a prompt element at a point (key plus name) in world space, above the floor.</summary>
        public static void Show(KeyPrompt prompt, VisualElement host, Camera camera, Vec2 point, string text,
            float height = Height)
        {
            if (prompt == null) { return; }
            // Empty text hides the prompt instead of showing an empty card.
            if (string.IsNullOrEmpty(text)) { Hide(prompt); return; }
            prompt.Set(text);
            prompt.style.display = DisplayStyle.Flex;
            Place(prompt, host, camera, point, height);
        }

        /// <summary>Pin <paramref name="element"/> to where <paramref name="point"/> appears,
        /// <paramref name="height"/> above the floor.</summary>
        public static void Place(VisualElement element, VisualElement host, Camera camera, Vec2 point, float height)
        {
            // An element not yet attached to a panel, or no camera, leaves the position as it was.
            var panel = host?.panel;
            if (element == null || panel == null || camera == null) { return; }
            // The floor height is sampled under the point so the prompt floats over raised ground
            // too.
            var world = SimSpace.ToWorld(point, height + FloorHeights.At(SimSpace.ToWorld(point, 0f)));
            var panelPos = RuntimePanelUtils.CameraTransformWorldToPanel(panel, world, camera);
            element.style.left = panelPos.x;
            element.style.top = panelPos.y;
        }

        /// <summary>Pin <paramref name="element"/> to where a world position appears.</summary>
        public static void Place(VisualElement element, VisualElement host, Camera camera, Vector3 world)
        {
            var panel = host?.panel;
            if (element == null || panel == null || camera == null) { return; }
            var panelPos = RuntimePanelUtils.CameraTransformWorldToPanel(panel, world, camera);
            element.style.left = panelPos.x;
            element.style.top = panelPos.y;
        }
    }
}
