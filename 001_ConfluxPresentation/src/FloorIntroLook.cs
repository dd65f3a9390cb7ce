using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>Pure timing and composition rules for the floor intro: camera blend, title
    /// fade, theme titles and colours, and the overview bounds.</summary>
    public static class FloorIntroLook
    {
        /// <summary>The camera's smootherstep blend over the intro, after its hold.</summary>
        public static float CameraBlend(float elapsed)
        {
            // The blend is 0 throughout the hold and reaches 1 at FloorIntroRules.Seconds. The
            // denominator must stay positive, so Seconds has to exceed HoldSeconds.
            float linear = Mathf.Clamp01((elapsed - (float)FloorIntroRules.HoldSeconds) /
                                         (float)(FloorIntroRules.Seconds - FloorIntroRules.HoldSeconds));
            // This is the smootherstep polynomial 6t⁵ − 15t⁴ + 10t³. For example, a linear value
            // of 0.5 gives 0.5, and both ends have zero first and second derivatives.
            return linear * linear * linear * (linear * (linear * 6 - 15) + 10);
        }

        public static float TitleOpacity(float elapsed, float revealedAt = 0)
        {
            // The title fades in over 0.35 s from revealedAt and fades out over the 0.65 s ending
            // at 3.15 s. Whichever of the two is lower wins, so a late reveal is cut short by the
            // fade-out.
            return Mathf.Clamp01(Mathf.Min((elapsed - revealedAt) / 0.35f,
                                           (3.15f - elapsed) / 0.65f));
        }

        /// <summary>The four themes' titles; any other theme has none.</summary>
        public static string ThemeTitle(RoomTheme theme) => theme switch
        {
            RoomTheme.Sanctum => "Radiant Sanctum",
            RoomTheme.Library => "Stormbound Library",
            RoomTheme.Forge => "Molten Forge",
            RoomTheme.Catacomb => "Frosted Catacombs",
            _ => string.Empty
        };

        public static Color TitleColor(RoomTheme theme) => theme switch
        {
            RoomTheme.Sanctum => new Color(1f, .96f, .83f),
            RoomTheme.Forge => new Color(1f, .83f, .6f),
            RoomTheme.Library => new Color(.88f, .84f, 1f),
            RoomTheme.Catacomb => new Color(.88f, .97f, 1f),
            _ => Color.white
        };

        public static Color AccentColor(RoomTheme theme) => theme switch
        {
            RoomTheme.Sanctum => new Color(1f, .78f, .36f),
            RoomTheme.Forge => new Color(1f, .43f, .12f),
            RoomTheme.Library => new Color(.69f, .51f, 1f),
            RoomTheme.Catacomb => new Color(.43f, .81f, 1f),
            _ => Color.white
        };

        /// <summary>Bounds covering the room grid plus a margin, centred on the origin.</summary>
        public static Bounds OverviewBounds(RoomLayout layout)
        {
            var margin = (SimScalar)4;
            var width = (float)((SimScalar)layout.Grid.Columns * RoomGrid.CellSize + margin * 2);
            // Width and depth are computed in SimScalar before being converted, and each includes
            // a 4-unit margin on both sides. The box is fixed at a height of 12 and centred at y =
            // 3.
            var depth = (float)((SimScalar)layout.Grid.Rows * RoomGrid.CellSize + margin * 2);
            return new Bounds(new Vector3(0, 3, 0), new Vector3(width, 12, depth));
        }
    }
}
