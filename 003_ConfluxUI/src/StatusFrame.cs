using System.Globalization;
using Conflux.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>The hexagonal frame a status draws with: tinted by its tone, with an edge fill showing how
    /// much of its timer is left and a badge for stacks above one.</summary>
    public sealed class StatusFrame : VisualElement
    {
        public StatusFrame()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("status-frame");

            var hex = new ShapeElement(ShapeKind.Hex);
            hex.AddToClassList("shape--fill");
            hex.AddToClassList("status-hex");
            Add(hex);

            Icon = new VisualElement { pickingMode = PickingMode.Ignore };
            Icon.AddToClassList("status-frame-icon");
            Add(Icon);

            var edge = new VisualElement { pickingMode = PickingMode.Ignore };
            edge.AddToClassList("status-edge");
            Add(edge);
            // Only the scale changes from frame to frame, which the dynamic transform hint covers.
            EdgeFill = new VisualElement { pickingMode = PickingMode.Ignore, usageHints = UsageHints.DynamicTransform };
            EdgeFill.AddToClassList("status-edge-fill");
            // Scaling from the top-left corner makes the fill shrink toward the left edge instead
            // of the centre.
            EdgeFill.style.transformOrigin = new TransformOrigin(0f, 0f);
            edge.Add(EdgeFill);
        }

        /// <summary>The edge fill, scaled horizontally to the remaining uptime.</summary>
        public VisualElement EdgeFill { get; }
        /// <summary>The effect's icon, drawn above the hexagon.</summary>
        public VisualElement Icon { get; }
        /// <summary>The stack badge, created on first use.</summary>
        public Label Stacks
        {
            get
            {
                if (_stackLabel != null) return _stackLabel;
                _stackLabel = new Label { pickingMode = PickingMode.Ignore };
                _stackLabel.AddToClassList("status-stacks");
                _stackLabel.AddToClassList("t-num");
                Add(_stackLabel);
                return _stackLabel;
            }
        }

        public void SetStatus(StatusVisual status, Sprite icon)
        {
            string tone = ToneClass(status);
            if (tone != _tone)
            {
                // Swaps one tone class for another so two tints never apply together.
                if (_tone != null) RemoveFromClassList(_tone);
                _tone = tone;
                AddToClassList(tone);
            }
            // The tone is still updated when the icon is unchanged, since that check comes first.
            if (icon == _icon) return;
            _icon = icon;
            Icon.style.backgroundImage = icon != null
                ? new StyleBackground(icon) : new StyleBackground(StyleKeyword.None);
        }

        /// <summary>Redraws the running tally against what the frame last showed. <paramref name="left"/> is
        /// the fraction of the uptime remaining; <paramref name="stacks"/> shows only above one. Unchanged
        /// values draw nothing.</summary>
        public void Set(float left, int stacks)
        {
            // Clamped before the comparison, so out-of-range inputs that clamp to the same value
            // draw nothing.
            left = Mathf.Clamp01(left);
            if (left != _left)
            {
                _left = left;
                EdgeFill.style.scale = new StyleScale(new Scale(new Vector2(left, 1f)));
            }
            if (stacks == _stacks) return;
            _stacks = stacks;
            // At one or fewer stacks only the class hides the badge; its old text stays and the
            // label is never created.
            EnableInClassList("status-frame--stacked", stacks > 1);
            if (stacks > 1) Stacks.text = stacks.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The tone class a status is tinted with.</summary>
        public static string ToneClass(StatusVisual status)
        {
            switch (status)
            {
                case StatusVisual.Burning:
                case StatusVisual.QuickenedFire:
                    return "status-frame--fire";
                case StatusVisual.PurifyingFire: return "status-frame--fire";
                case StatusVisual.Snared:
                case StatusVisual.Rooted:
                case StatusVisual.QuickenedIce:
                    return "status-frame--frost";
                case StatusVisual.Shocked: return "status-frame--storm";
                case StatusVisual.Chilled:
                case StatusVisual.Frozen:
                case StatusVisual.Frostbite:
                    return "status-frame--frost";
                case StatusVisual.Electrified: return "status-frame--storm";
                case StatusVisual.Channeling: return "status-frame--plasma";
                case StatusVisual.FlamewreathField: return "status-frame--steam";
                case StatusVisual.BlizzardField: return "status-frame--blizzard";
                case StatusVisual.Inspired:
                case StatusVisual.Empowered:
                    return "status-frame--buff";
                // Any status not listed, including ones added later, gets the neutral tint.
                default:
                    return "status-frame--neutral";
            }
        }

        private Sprite _icon;
        private string _tone;
        private Label _stackLabel;
        private int _stacks = -1;
        /// <summary>
        /// NaN never equals any value, so the first Set always applies the scale; -1 for stacks
        /// does the same.
        /// </summary>
        private float _left = float.NaN;
    }
}
