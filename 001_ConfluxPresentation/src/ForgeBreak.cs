/*
 * Breaks a mesh into world-space pieces on a grid so each piece can move on its own. Cut first
 * joins every vertex linked through triangles into one group, using a union-find over the parent
 * array. It then averages each group's world position and floors that average to a cell of edge
 * length cell. Triangles of all groups in the same cell are gathered, and each cell is rebuilt as
 * a new mesh whose vertices are relative to the average of the vertices it uses.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Conflux.Presentation
{
    static class ForgeBreak
    {
        /// <summary>
        /// Mesh holds vertices relative to Centre, and Centre is a world position, so placing the
        /// mesh at Centre puts it back where it was.
        /// </summary>
        public struct Part
        {
            public Mesh Mesh;
            public Vector3 Centre;
        }

        public static List<Part> Cut(Mesh source, Matrix4x4 toWorld, float cell)
        {
            var parts = new List<Part>();
            var verts = source.vertices;
            var normals = source.normals;
            var tangents = source.tangents;
            var uv0 = new List<Vector2>();
            source.GetUVs(0, uv0);
            var uv1 = new List<Vector2>();
            source.GetUVs(1, uv1);
            var uv2 = new List<Vector4>();
            source.GetUVs(2, uv2);
            var colours = source.colors32;

            var world = new Vector3[verts.Length];
            for (int i = 0; i < verts.Length; i++) world[i] = toWorld.MultiplyPoint3x4(verts[i]);
            // The inverse transpose keeps normals and tangents perpendicular to the surface when
            // toWorld scales its axes unevenly.
            var toLocal = toWorld.inverse.transpose;

            // Triangles joined through shared vertices form one piece and stay together;
            // pieces that share no vertex can land in different cells.
            var parent = new int[verts.Length];
            for (int i = 0; i < parent.Length; i++) parent[i] = i;
            int Root(int node)
            {
                // Path halving: each step points a node at its grandparent, which keeps the trees
                // shallow for later lookups.
                while (parent[node] != node) { parent[node] = parent[parent[node]]; node = parent[node]; }
                return node;
            }
            var indices = new List<int>();
            // Triangles from every submesh are pooled here, and each piece later gets them all in
            // submesh 0.
            for (int s = 0; s < source.subMeshCount; s++) indices.AddRange(source.GetTriangles(s));
            for (int i = 0; i + 2 < indices.Count; i += 3)
            {
                int a = Root(indices[i]);
                int b = Root(indices[i + 1]);
                int c = Root(indices[i + 2]);
                parent[b] = a;
                // Root(c) is looked up after b is relinked, so a c that shared b's root still ends
                // up under a.
                parent[Root(c)] = a;
            }

            var centres = new Dictionary<int, Vector3>();
            var seen = new Dictionary<int, int>();
            for (int i = 0; i < verts.Length; i++)
            {
                int root = Root(i);
                // A vertex used by no triangle stays its own root and gets a centre here, but no
                // triangle refers to it, so it never produces a piece.
                centres[root] = (centres.TryGetValue(root, out var c) ? c : Vector3.zero) + world[i];
                seen[root] = (seen.TryGetValue(root, out var k) ? k : 0) + 1;
            }
            var cellOf = new Dictionary<int, Vector3Int>();
            foreach (var pair in centres)
            {
                var centre = pair.Value / seen[pair.Key];
                // Floor, not truncation, so negative coordinates keep their cell: with cell 2 a
                // centre of (3.1, -0.5, 4) gives (1, -1, 2).
                cellOf[pair.Key] = new Vector3Int(
                    Mathf.FloorToInt(centre.x / cell),
                    Mathf.FloorToInt(centre.y / cell),
                    Mathf.FloorToInt(centre.z / cell));
            }

            var pieces = new Dictionary<Vector3Int, List<int>>();
            for (int i = 0; i + 2 < indices.Count; i += 3)
            {
                var cell_ = cellOf[Root(indices[i])];
                if (!pieces.TryGetValue(cell_, out var tris)) pieces[cell_] = tris = new List<int>();
                tris.Add(indices[i]);
                tris.Add(indices[i + 1]);
                tris.Add(indices[i + 2]);
            }

            foreach (var tris in pieces.Values)
            {
                var map = new Dictionary<int, int>();
                var pv = new List<Vector3>();
                var pn = new List<Vector3>();
                var pt = new List<Vector4>();
                var pu0 = new List<Vector2>();
                var pu1 = new List<Vector2>();
                var pu2 = new List<Vector4>();
                var pc = new List<Color32>();
                var pi = new List<int>();
                var centre = Vector3.zero;
                foreach (int v in tris)
                {
                    if (map.ContainsKey(v)) continue;
                    // New indices are handed out in the order the vertices first appear, so the
                    // piece only carries the vertices its triangles use.
                    map[v] = map.Count;
                    centre += world[v];
                }
                centre /= Mathf.Max(1, map.Count);

                var order = new int[map.Count];
                // This inverts map, so order[newIndex] is the source vertex index.
                foreach (var m in map) order[m.Value] = m.Key;
                foreach (int v in order)
                {
                    pv.Add(world[v] - centre);
                    // An attribute is copied only where the source array reaches this vertex, and
                    // it is set on the mesh only if every vertex got one.
                    if (normals.Length > v) pn.Add(toLocal.MultiplyVector(normals[v]).normalized);
                    if (tangents.Length > v)
                    {
                        var t = toLocal.MultiplyVector(new Vector3(tangents[v].x, tangents[v].y, tangents[v].z)).normalized;
                        pt.Add(new Vector4(t.x, t.y, t.z, tangents[v].w));
                    }
                    if (uv0.Count > v) pu0.Add(uv0[v]);
                    if (uv1.Count > v) pu1.Add(uv1[v]);
                    if (uv2.Count > v) pu2.Add(uv2[v]);
                    if (colours.Length > v) pc.Add(colours[v]);
                }
                foreach (int v in tris) pi.Add(map[v]);

                // DontSave keeps Unity from unloading these meshes with the scene, so whoever
                // receives the parts must destroy them.
                var mesh = new Mesh { name = "ForgePiece", hideFlags = HideFlags.DontSave };
                mesh.SetVertices(pv);
                if (pn.Count == pv.Count) mesh.SetNormals(pn);
                if (pt.Count == pv.Count) mesh.SetTangents(pt);
                if (pu0.Count == pv.Count) mesh.SetUVs(0, pu0);
                if (pu1.Count == pv.Count) mesh.SetUVs(1, pu1);
                if (pu2.Count == pv.Count) mesh.SetUVs(2, pu2);
                if (pc.Count == pv.Count) mesh.SetColors(pc);
                mesh.SetTriangles(pi, 0);
                mesh.RecalculateBounds();
                parts.Add(new Part { Mesh = mesh, Centre = centre });
            }
            return parts;
        }
    }
}
