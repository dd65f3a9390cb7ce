using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// A meteor's rock that rolls on after landing: it drops onto the impact point over the fall,
    /// then rolls along its way at the rolling speed.
    /// </summary>
    public static class RollingRock
    {
        /// <summary>
        /// The rock's offset from the impact point <paramref name="seconds"/> after the impact
        /// (negative while it is still falling).
        /// </summary>
        public static Vector3 Fall(Vector3 way, float speed, float fallSeconds, float height, float seconds)
        {
            if (seconds < 0f)
            {
                // The share of the fall gone by: it drops straight down on the plain meteor's curve.
                return MeteorFall.RockOffset(fallSeconds > 0f ? 1f + seconds / fallSeconds : 1f, height, Vector3.up);
            }
            return way * (speed * seconds);
        }
    }
}
