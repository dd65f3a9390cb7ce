using System.Collections.Generic;
using UnityEngine;

namespace Conflux.Presentation
{
    // Builds the trail's ribbon mesh on the ground plane. Each sample along the smoothed path gets a
    // cross-section of five vertices: a transparent outer edge, an opaque inner edge, the axis, and the
    // same edges mirrored. The ends close off with fans that fade from the inner to the outer radius.
    public static class TrailStrip
    {
        // Steps over a half turn in an end cap.
        private const int CapSteps = 16;

        // Corner-cutting passes applied to the path.
        private const int SmoothPasses = 3;

        // Vertices per cross-section: outer edge, inner edge, axis, inner edge, outer edge.
        private const int Section = 5;

        // Upper bound on how far a turn pushes its side vertices out.
        private const float MaxMiter = 2f;

        /// <summary>
        /// Shared by every call and refilled from empty on each Build, so Build is not re-entrant
        /// and a second mesh built at the same time would mix vertices.
        /// </summary>
        private static readonly List<Vector3> Vertices = new();
        private static readonly List<Color32> Colours = new();
        private static readonly List<Vector2> Uvs = new();
        private static readonly List<Vector3> Normals = new();
        private static readonly List<int> Triangles = new();

        /// <summary>
        /// Smooths `path` into `scratch` and overwrites `mesh` with the ribbon in `frame`'s local
        /// space. Samples closer than 0.01 units collapse, so a path with one distinct point
        /// becomes a disc.
        /// </summary>
        public static void Build(Mesh mesh, List<Vector3> path, float radius, Transform frame, List<Vector3> scratch)
        {
            Smooth(path, scratch);

            Vertices.Clear();
            Colours.Clear();
            Uvs.Clear();
            Normals.Clear();
            Triangles.Clear();

            // The soft band runs from just inside the radius to just outside it.
            var outer = radius + 0.05f;
            // The floor of 0.001 keeps the opaque edge off the axis when the radius is 0.05 or
            // less.
            var inner = Mathf.Max(0.001f, radius - 0.05f);

            var count = scratch.Count;
            if (count == 1)
            {
                // A single sample is drawn as a full disc.
                Cap(scratch[0], Vector3.right, inner, outer, true);
            }
            else if (count > 1)
            {
                for (var i = 0; i < count; i++)
                {
                    // Each section is spread by radius times miter along `at`. On a 90° turn the
                    // miter is about 1.41, which keeps the band's width constant.
                    var at = Side(scratch, i, out var miter);
                    var vertex = Vertices.Count;
                    // Section order outer, inner, axis, inner, outer is what the strip quads below
                    // and the level indices rely on.
                    Add(scratch[i] - at * (outer * miter), 0); // outer edge
                    Add(scratch[i] - at * (inner * miter), 255); // inner edge
                    Add(scratch[i], 255); // the axis itself
                    Add(scratch[i] + at * (inner * miter), 255);
                    Add(scratch[i] + at * (outer * miter), 0);

                    // The first section has no predecessor to join to.
                    if (i == 0)
                    {
                        continue;
                    }

                    // Sections are laid out back to back, so the previous one starts exactly
                    // Section vertices earlier.
                    var previous = vertex - Section;
                    for (var level = 0; level < Section - 1; level++)
                    {
                        Quad(previous + level, previous + level + 1, vertex + level, vertex + level + 1);
                    }
                }

                // Each cap faces away from the path, pointing from the second sample to the first
                // and from the second-to-last to the last.
                var first = Flat(scratch[0] - scratch[1]).normalized;
                var last = Flat(scratch[count - 1] - scratch[count - 2]).normalized;
                Cap(scratch[0], first, inner, outer, false);
                Cap(scratch[count - 1], last, inner, outer, false);
            }

            // Into the frame's local space.
            for (var i = 0; i < Vertices.Count; i++)
            {
                // Vertices are built in world space so that the caps, miters and degenerate tests
                // all share one plane before the conversion.
                var here = frame.InverseTransformPoint(Vertices[i]);
                // Keep the mesh's flat Y = 0 in object space.
                here.y = 0f;
                Vertices[i] = here;
            }

            // Clear comes first so that stale index data can't reference vertices past the new
            // count while the new buffers are set.
            mesh.Clear();
            mesh.SetVertices(Vertices);
            mesh.SetColors(Colours);
            mesh.SetUVs(0, Uvs);
            mesh.SetNormals(Normals);
            mesh.SetTriangles(Triangles, 0);
            mesh.RecalculateBounds();
        }

        // Flattens the path, drops samples that sit on top of the previous one, then cuts corners: each
        // pass replaces every segment by points a quarter and three quarters along it, keeping the endpoints.
        internal static void Smooth(List<Vector3> path, List<Vector3> into)
        {
            into.Clear();
            foreach (var v in path)
            {
                var here = Flat(v);
                if (into.Count == 0 || (here - into[into.Count - 1]).sqrMagnitude > 0.0001f) into.Add(here);
            }
            // Each pass turns n points into 2n - 2. For example, 3 becomes 4, then 6, then 10.
            // Paths of two or fewer points are left unsmoothed.
            for (var pass = 0; pass < SmoothPasses && into.Count > 2; pass++)
            {
                // The copy is needed because `into` is rewritten while the old points are read.
                var copy = new List<Vector3>(into);
                into.Clear();
                into.Add(copy[0]);
                for (var i = 0; i < copy.Count - 1; i++)
                {
                    var curr = copy[i];
                    var next = copy[i + 1];
                    // Skipping the quarter point on the first segment and the three-quarter point
                    // on the last keeps the endpoints exactly where they were.
                    if (i > 0) into.Add(Vector3.Lerp(curr, next, 0.25f));
                    if (i < copy.Count - 2) into.Add(Vector3.Lerp(curr, next, 0.75f));
                }
                into.Add(copy[copy.Count - 1]);
            }
        }

        // Unit sum of both segments' left normals, with `miter` stretching the section so the band keeps
        // its width through the turn. Endpoints fall back to their own segment's normal.
        private static Vector3 Side(List<Vector3> path, int i, out float miter)
        {
            miter = 1f;
            var incoming = i > 0 ? Flat(path[i] - path[i - 1]).normalized : Vector3.zero;
            var outgoing = i < path.Count - 1 ? Flat(path[i + 1] - path[i]).normalized : Vector3.zero;
            var left = new Vector3(-incoming.z, 0f, incoming.x);
            var right = new Vector3(-outgoing.z, 0f, outgoing.x);
            if (i == 0) return right;
            if (i == path.Count - 1) return left;
            var sum = left + right;
            // Opposite normals cancel on a full reversal, and normalizing a zero vector would give
            // no usable direction.
            if (sum.sqrMagnitude < 1e-6f) return right; // an about-turn: the miter has no direction of its own
            sum.Normalize();
            // The section lies along the bisector, so the width is scaled by 1 over its cosine
            // against the segment normal. A 120° turn gives a cosine of 0.5 and reaches MaxMiter =
            // 2. Tighter turns are held at 2.
            miter = Mathf.Min(MaxMiter, 1f / Mathf.Max(0.05f, Vector3.Dot(sum, right)));
            return sum;
        }

        // A fan around `centre` starting at the path's left side and sweeping through `outward`: opaque out
        // to the inner radius, fading to nothing at the outer one. An end cap covers a half turn; a full
        // cap covers the whole circle.
        private static void Cap(Vector3 centre, Vector3 outward, float inner, float outer, bool full)
        {
            var side = new Vector3(-outward.z, 0f, outward.x);
            // Angles are always divided by CapSteps. 32 steps therefore sweep 2π, a full circle,
            // while 16 steps sweep π.
            var steps = full ? 32 : CapSteps;
            var apex = Vertices.Count;
            Add(centre, 255);
            var ring = Vertices.Count;
            // The loop uses <= so that steps + 1 ring pairs close the last wedge. Each pair is an
            // opaque inner vertex followed by a clear outer one.
            for (var step = 0; step <= steps; step++)
            {
                var angle = Mathf.PI * step / CapSteps;
                var at = side * Mathf.Cos(angle) + outward * Mathf.Sin(angle);
                Add(centre + at * inner, 255);
                Add(centre + at * outer, 0);
            }

            for (var step = 0; step < steps; step++)
            {
                // Ring vertices alternate inner and outer, so the next inner vertex is two further
                // on.
                var vertex = ring + step * 2;
                Tri(apex, vertex, vertex + 2);
                Quad(vertex, vertex + 1, vertex + 2, vertex + 3);
            }
        }

        private static void Add(Vector3 at, byte alpha)
        {
            Vertices.Add(at);
            Colours.Add(new Color32(255, 255, 255, alpha));
            // UVs are the world X and Z, so texture scale follows world units rather than trail
            // length.
            Uvs.Add(new Vector2(at.x, at.z));
            Normals.Add(Vector3.up);
        }

        private static void Quad(int a, int b, int c, int d)
        {
            Tri(a, b, c);
            Tri(b, d, c);
        }

        // Skips degenerate triangles and winds the rest the same way up.
        private static void Tri(int a, int b, int c)
        {
            var abx = Vertices[b] - Vertices[a];
            var acx = Vertices[c] - Vertices[a];
            // This is the Y component of the cross product with its sign flipped. Ordering b and c
            // by its sign gives every triangle the same facing whatever order the callers pass.
            var cross = abx.z * acx.x - abx.x * acx.z;
            // Zero-area triangles from coincident ring or section points are dropped.
            if (Mathf.Abs(cross) < 1e-9f) return;
            Triangles.Add(a);
            if (cross > 0f) { Triangles.Add(b); Triangles.Add(c); }
            else { Triangles.Add(c); Triangles.Add(b); }
        }

        // Drops the height so the path stays on the ground plane.
        private static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);
    }
}
