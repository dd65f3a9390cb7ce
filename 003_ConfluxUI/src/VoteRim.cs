using Conflux.Presentation;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    // The restart/abandon hold's progress: a complete outline whose
    // visible fraction is the hold's 0..1. The vote cards share this, and only they: one
    // definition, so the outline is drawn from its one name instead of by hand in each.
    public static class VoteRim
    {
        // Added to a card once; hidden until it counts, so no count reads as a vote of zero.
        public static VisualElement Add(VisualElement host)
        {
            // Picking is ignored, so the rim never takes the card's clicks.
            var rim = new ShapeElement(ShapeKind.Chamfer) { pickingMode = PickingMode.Ignore };
            rim.AddToClassList("shape--fill");
            rim.AddToClassList("vote-rim");
            rim.style.display = DisplayStyle.None;
            host.Add(rim);
            return rim;
        }

        // Only on change: the rim is laid out each refresh, so a redundant showing costs a frame in it.
        public static void Show(VisualElement rim, bool counting)
        {
            if (rim == null) return;
            var display = counting ? DisplayStyle.Flex : DisplayStyle.None;
            // Comparing the style value first skips a write when the display is already right.
            if (rim.style.display != display) rim.style.display = display;
            // Opacity is set only while counting; a hidden rim keeps whatever it had.
            if (counting) rim.style.opacity = HubLook.VoteRimOpacity;
        }
    }
}
