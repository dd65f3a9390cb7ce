/*
 * Finds the sanctum dais. A circular room uses the circle's centre and an inset radius. Any other
 * room uses the floor cell with the largest all-floor square around it, and builds the radius from
 * that square, capped at 7.4.
 */
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// The ordinary sanctum's material read, separated from Unity scene mutation.
    /// xy is the dais centre in Unity table coordinates; z is its radius.
    /// </summary>
    public static class SanctumComposition
    {
        public static Vector4 FloorFrame(RoomLayout layout)
        {
            if (layout.Shape.Bound is Circle circle)
                return new Vector4((float)circle.Centre.X, (float)circle.Centre.Y,
                    (float)(circle.Radius - SimScalar.FromRaw(7730940928L)), 0f);
            RoomGrid grid = layout.Grid;
            int bestRadius = -1;
            float bestCentre = float.MaxValue;
            Vec2 best = default;
            // Each floor cell grows a square ring by ring until a ring meets a non-floor cell;
            // radius 1 means its 3×3 block is all floor.
            for (int row = 0; row < grid.Rows; row++)
                for (int column = 0; column < grid.Columns; column++)
                {
                    if (!grid.IsFloor(column, row)) continue;
                    int radius = 0;
                    while (RingFits(grid, column, row, radius + 1)) radius++;
                    Vec2 centre = grid.Centre(column, row);
                    float distance = (float)(centre.X * centre.X + centre.Y * centre.Y);
                    // A larger square always wins. Equal squares go to the cell nearer the origin
                    // by squared distance, and an exact tie keeps the earlier cell. If there is no
                    // floor cell, the centre stays at the origin and the radius is built from -1.
                    if (radius < bestRadius || radius == bestRadius && distance >= bestCentre) continue;
                    bestRadius = radius;
                    bestCentre = distance;
                    best = centre;
                }
            return new Vector4((float)best.X, (float)best.Y,
                Mathf.Min(7.4f, (float)((SimScalar)bestRadius * RoomGrid.CellSize + SimScalar.FromRaw(3435973888L))), 0f);
        }

        private static bool RingFits(RoomGrid grid, int column, int row, int radius)
        {
            // Tests the four sides of the ring at Chebyshev distance radius; the corners are
            // checked twice.
            for (int offset = -radius; offset <= radius; offset++)
                if (!grid.IsFloor(column + offset, row - radius) || !grid.IsFloor(column + offset, row + radius)
                    || !grid.IsFloor(column - radius, row + offset) || !grid.IsFloor(column + radius, row + offset))
                    return false;
            return true;
        }
    }
}
