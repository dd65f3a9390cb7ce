using System;
using System.Collections.Generic;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>Authored top-face heights as pure geometry — renderer-only, never a physics collider,
    /// exactly the shape of <see cref="CoverLayout"/>. The most recently enabled instance registers
    /// itself; with none active every height is 0 (the flat floor).</summary>
    public sealed class FloorHeights : MonoBehaviour
    {
        public const float EaseSeconds = 0.05f;

        /// <summary>
        /// Only one instance can be active at a time. Enabling another replaces this one, and
        /// disabling a superseded instance does not clear the newer one.
        /// </summary>
        static FloorHeights _current;

        [SerializeField] Box[] _boxes = Array.Empty<Box>();

        /// <summary>A round footprint, optionally a ring, at its authored top-face height.</summary>
        [Serializable] public struct Disc
        {
            public Vector2 Centre;
            public float Radius;
            public float InnerRadius;
            public float Top;
        }

        [SerializeField] Disc[] _discs = Array.Empty<Disc>();

        /// <summary>
        /// A null argument is stored as an empty array, so HeightAt and Top never have to deal with
        /// a null field.
        /// </summary>
        public void Configure(Box[] boxes) => _boxes = boxes ?? Array.Empty<Box>();
        public void ConfigureDiscs(Disc[] discs) => _discs = discs ?? Array.Empty<Disc>();
        public Box[] Boxes => _boxes;

        /// <summary>The active instance's boxes, or none.</summary>
        public static IReadOnlyList<Box> ActiveBoxes
            => _current != null ? _current._boxes : Array.Empty<Box>();

        void OnEnable() => _current = this;
        void OnDisable()
        {
            if (_current == this) _current = null;
        }

        public static float At(Vector3 world) => _current != null ? _current.HeightAt(world) : 0f;

        public float HeightAt(Vector3 world)
        {
            // Heights only ever rise. Where boxes and discs overlap the highest top wins, and with
            // nothing underneath the result is 0.
            float eye = Top(_boxes, world.x, world.z);
            for (int i = 0; i < _discs.Length; i++)
            {
                var d = _discs[i];
                float distance = (new Vector2(world.x, world.z) - d.Centre).sqrMagnitude;
                // The squared distance is compared with squared radii, and both edges count as
                // inside. An InnerRadius of 0 makes a solid disc, and an InnerRadius larger than
                // Radius matches nothing.
                if (distance <= d.Radius * d.Radius && distance >= d.InnerRadius * d.InnerRadius)
                    eye = Mathf.Max(eye, d.Top);
            }
            return eye;
        }

        public static float Top(Box[] boxes, float x, float z)
        {
            float height = 0f;
            if (boxes == null) return height;
            for (int i = 0; i < boxes.Length; i++)
            {
                var box = boxes[i];
                // Box edges are inclusive. The box's Min.y and Max.y bound the world z axis.
                if (x < box.Min.x || x > box.Max.x || z < box.Min.y || z > box.Max.y) continue;
                // A box whose top is negative can never lower the result below the floor's 0.
                if (box.Top > height) height = box.Top;
            }
            return height;
        }

        /// <summary>An axis-aligned footprint with its authored top-face height.</summary>
        [Serializable] public struct Box
        {
            public Vector2 Min;
            public Vector2 Max;
            public float Top;
        }
    }
}
