using Conflux.Sim;
using UnityEngine;

namespace Conflux.Game
{
    /// <summary>The meeting point of the two spaces: the sim is 2D, the scene is 3D.</summary>
    public static class SimSpace
    {
        /// <summary>Sim plane to scene: X is world X, the plane is scene Z, height is up.</summary>
        public static Vector3 ToWorld(Vec2 point, float gameplayHeightMetres = 0f) =>
            new Vector3((float)point.X, gameplayHeightMetres, (float)point.Y);

        /// <summary>Scene position to the plane.</summary>
        public static Vec2 ToSim(Vector3 point) =>
            new Vec2(SimScalar.FromSingle(point.x), SimScalar.FromSingle(point.z));

        /// <summary>Analog stick to unit-length-or-less move. Magnitude never exceeds 1: a longer
        /// vector is clamped, and a reading that is not a number is dropped.</summary>
        public static Vec2 Move(Vector2 input)
        {
            // Infinity is dropped along with NaN, because ClampMagnitude on an infinite vector
            // gives no usable direction.
            if (float.IsNaN(input.x) || float.IsNaN(input.y) || float.IsInfinity(input.x) || float.IsInfinity(input.y))
            {
                return Vec2.Zero;
            }
            // The per-axis clamp below still matters after this: converting to the sim's scalar
            // can round a component just past 1, so each axis is pinned to [-1, 1] again.
            input = Vector2.ClampMagnitude(input, 1f);
            return new Vec2(SimScalar.FromSingle(Mathf.Clamp(input.x, -1f, 1f)),
                SimScalar.FromSingle(Mathf.Clamp(input.y, -1f, 1f)));
        }

        /// <summary>Pick point to aim: the same plane, unclamped magnitude (the sim only keeps
        /// the direction). Pick points are clamped to a wide bound here, where they are made.</summary>
        public static Vec2 ToAim(Vector3 point) => new Vec2(
            SimScalar.FromSingle(Mathf.Clamp(point.x, -8192f, 8192f)),
            SimScalar.FromSingle(Mathf.Clamp(point.z, -8192f, 8192f)));
    }
}
