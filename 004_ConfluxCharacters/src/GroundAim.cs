/*
 * Intersects a ray with the plane y = groundY, returning false when the ray runs nearly parallel
 * to it or meets it at or behind the origin.
 */
using UnityEngine;

namespace Conflux.Characters
{
    /// Projects a ray onto a horizontal ground plane.
    public static class GroundAim
    {
        public static bool TryProject(Ray ray, float groundY, out Vector3 point)
        {
            point = default;

            var direction = ray.direction;
            if (Mathf.Abs(direction.y) < 1e-6f) return false;
            var distance = (groundY - ray.origin.y) / direction.y;
            if (distance <= 0f) return false;

            point = ray.origin + direction * distance;
            // This sets y exactly, removing rounding error.
            point.y = groundY;
            return true;
        }
    }
}
