/*
 * Builds a small, pointer-transparent label reading "v" plus the current game version, pinned
 * absolutely to the bottom-right corner of its parent in a dim tone.
 */
using Conflux.Game;
using Conflux.Presentation;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    // The build identity: on every screen, faint, never a dialog.
    public static class VersionLabel
    {
        public static string Version => GameVersion.Current;

        public static Label New()
        {
            // PickingMode.Ignore lets clicks pass through to the elements beneath.
            var label = new Label("v" + Version) { pickingMode = PickingMode.Ignore };
            label.AddToClassList("t-num");
            label.style.position = Position.Absolute;
            label.style.right = 6;
            label.style.bottom = 4;
            label.style.fontSize = 11;
            label.style.color = UiPalette.SandstoneDim;
            label.style.opacity = 0.7f;
            return label;
        }
    }
}
