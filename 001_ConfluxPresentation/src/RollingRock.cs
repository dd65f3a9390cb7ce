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
                // The share of the fall still to go: 1 at its start, 0 at the impact. The drop
                // speeds up toward the ground, as the plain meteor's does.
                float left = fallSeconds > 0f ? Mathf.Clamp01(-seconds / fallSeconds) : 0f;
                return Vector3.up * (height * left * (2f - left));
            }
            return way * (speed * seconds);
        }
    }
}
