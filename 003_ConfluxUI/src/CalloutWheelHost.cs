using Conflux.Game;
using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>
    /// Hosts the Callout wheel in full-screen layers: one in the Hud for the mouse
    /// wheel, one among the touch controls for the touch wheel. Each frame it opens,
    /// moves, highlights or hides the wheel from the input's state.
    /// </summary>
    public sealed class CalloutWheelHost
    {
        private readonly VisualElement _root;
        private readonly VisualElement _layer;
        private readonly VisualElement _touchLayer;
        private bool _touchOpen;
        private readonly CalloutWheel _wheel = new CalloutWheel();

        public CalloutWheelHost(VisualElement root)
        {
            _root = root;
            _layer = FullScreen("callout-wheel-layer");
            _touchLayer = FullScreen("callout-wheel-touch-layer");
            _wheel.pickingMode = PickingMode.Ignore;
            _wheel.Hide();
            _layer.Add(_wheel);
            UiLayers.Add(root, _layer, UiLayer.Hud);
        }

        private static VisualElement FullScreen(string name) => new VisualElement
        {
            name = name,
            pickingMode = PickingMode.Ignore,
            style =
            {
                position = Position.Absolute,
                left = 0f,
                top = 0f,
                right = 0f,
                bottom = 0f,
            },
        };

        public VisualElement Layer => _layer;

        public VisualElement TouchLayer => _touchLayer;

        public CalloutWheel Wheel => _wheel;

        /// <summary>
        /// Converts a screen position with Y up into panel space.
        /// </summary>
        public static Vector2 ToPanel(IPanel panel, Vector2 screenYUp) =>
            RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenYUp.x, Screen.height - screenYUp.y));

        /// <summary>Shows the mouse-driven wheel while it is open, and hides it otherwise.</summary>
        public void Update(CalloutInput input, SimWorld world, int playerId, bool hidden)
        {
            // Cleared here so the next touch opening moves the wheel back into the touch layer.
            _touchOpen = false;
            // Touch also requires the Hud layer to be in a panel, since the wheel is only ever
            // hosted there or in the touch layer.
            if (input == null || !input.WheelOpen || hidden || _layer.panel == null)
            {
                _wheel.Hide();
                return;
            }

            Into(_layer);
            Show(ToPanel(_layer.panel, input.WheelOrigin), world, playerId, input.Highlighted, input.Cooling);
        }

        /// <summary>
        /// Shows the touch-driven wheel while it is open, moving it into the touch
        /// controls' layer when it opens, and hides it otherwise.
        /// </summary>
        public void UpdateTouch(MobileControls mobile, SimWorld world, int playerId, bool hidden)
        {
            if (mobile == null || !mobile.PingWheelOpen || hidden || _layer.panel == null)
            {
                _touchOpen = false;
                _wheel.Hide();
                return;
            }

            // Only on the frame it opens is the touch layer re-added among the touch controls and
            // the wheel moved into it.
            if (!_touchOpen)
            {
                _touchLayer.RemoveFromHierarchy();
                UiLayers.Add(_root, _touchLayer, UiLayer.TouchControls);
                Into(_touchLayer);
                _touchOpen = true;
            }

            // The touch centre is in world space, so it is turned into the touch layer's local
            // space, which matches where the wheel is placed.
            Show(_touchLayer.WorldToLocal(mobile.PingWheelCentre), world, playerId, mobile.PingHighlighted, mobile.PingCooling);
        }

        private void Into(VisualElement layer)
        {
            // Add would move the wheel even when already there; this check skips it.
            if (_wheel.parent == layer) return;
            layer.Add(_wheel);
            // Back in the Hud, the touch layer is no longer needed and leaves the tree.
            if (layer == _layer)
                _touchLayer.RemoveFromHierarchy();
        }

        private void Show(Vector2 centre, SimWorld world, int playerId, Sim.Callout highlighted, bool cooling)
        {
            _wheel.Show(centre, CalloutLook.PlayerColour(playerId));
            _wheel.Highlight(highlighted);
            _wheel.SetCooling(cooling);
        }

        public void Dispose()
        {
            _layer.RemoveFromHierarchy();
            _touchLayer.RemoveFromHierarchy();
        }
    }

    /// <summary>
    /// A choice card: a button holding a preview image, a heading of icon and label,
    /// and a description below.
    /// </summary>
    public readonly struct ChoiceCard
    {
        public readonly KitButton Button;
        public readonly Image Preview;
        public readonly Image Icon;
        public readonly Label Description;

        private ChoiceCard(KitButton button, Image preview, Image icon, Label description)
        {
            Button = button;
            Preview = preview;
            Icon = icon;
            Description = description;
        }

        public static ChoiceCard Build(System.Action onClick)
        {
            var button = Kit.Button(string.Empty, onClick, false, false);
            button.AddToClassList("enlightenment-choice");

            var preview = new Image { pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.ScaleAndCrop };
            preview.AddToClassList("enlightenment-preview");
            button.Add(preview);

            // Heading block: icon beside the word, stacked above the body.
            var heading = new VisualElement { pickingMode = PickingMode.Ignore };
            heading.AddToClassList("enlightenment-heading");
            // The button's label is moved out so it sits in the heading beside the icon.
            button.Label.RemoveFromHierarchy();

            var icon = new Image { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("enlightenment-icon");

            heading.Add(icon);
            heading.Add(button.Label);
            button.Add(heading);

            var description = new Label { pickingMode = PickingMode.Ignore };
            description.AddToClassList("enlightenment-description");
            button.Add(description);

            return new ChoiceCard(button, preview, icon, description);
        }
    }
}
