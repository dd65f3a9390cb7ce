using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// One border for a pool of ground fields: where fields overlap, their outlines merge into
    /// the outline of their union, drawn once. A loop's hostile pool takes every hostile field;
    /// each friendly pool takes the player fields of its own element. Members measure themselves
    /// (<see cref="ElementalGroundSurface.UnionPoints"/>) and mark the pool dirty when their loops
    /// or their visibility change; fade, colour and width are read again every frame.
    /// </summary>
    public sealed class HostileGroundUnion : MonoBehaviour
    {
        /// <summary>How far above its member's floor the border draws, so it sits over the surface.</summary>
        const float Lift = 0.01f;

        static readonly Dictionary<GameLoop, HostileGroundUnion> Hostile = new Dictionary<GameLoop, HostileGroundUnion>();
        static readonly Dictionary<GameLoop, HostileGroundUnion[]> Friendlies = new Dictionary<GameLoop, HostileGroundUnion[]>();
        static readonly Element[] FriendlyElements = { Element.Fire, Element.Frost, Element.Storm };

        readonly List<ElementalGroundSurface> _members = new List<ElementalGroundSurface>();
        // The members drawn by the last rebuild, and for each drawn line the member it borders.
        readonly List<ElementalGroundSurface> _drawn = new List<ElementalGroundSurface>();
        readonly List<LineRenderer> _lines = new List<LineRenderer>();
        readonly List<int> _lineMember = new List<int>();
        readonly List<List<Vector2[]>> _loops = new List<List<Vector2[]>>();
        readonly List<float> _heights = new List<float>();
        readonly List<float> _cuts = new List<float>();
        readonly List<Vector3> _piece = new List<Vector3>();
        bool _dirty;

        /// <summary>Whether this pool welds player fields (of <see cref="Element"/>) rather than hostile ones.</summary>
        public bool Friendly { get; private set; }

        public Element Element { get; private set; }

        /// <summary>The loop's hostile pool, made on first use.</summary>
        public static HostileGroundUnion For(GameLoop loop)
        {
            if (Hostile.TryGetValue(loop, out HostileGroundUnion union) && union != null) return union;
            union = Create("Hostile ground union", false, Element.None, null);
            Hostile[loop] = union;
            return union;
        }

        /// <summary>Makes the loop's friendly pools, one per element, under <paramref name="parent"/>;
        /// pools that already stand are kept.</summary>
        public static void EnableFriendly(GameLoop loop, Transform parent)
        {
            if (!Friendlies.TryGetValue(loop, out HostileGroundUnion[] pools))
                Friendlies[loop] = pools = new HostileGroundUnion[FriendlyElements.Length];
            for (int i = 0; i < pools.Length; i++)
                if (pools[i] == null)
                    pools[i] = Create("Friendly ground union " + FriendlyElements[i], true, FriendlyElements[i], parent);
        }

        /// <summary>The loop's friendly pools that stand.</summary>
        public static IEnumerable<HostileGroundUnion> FriendlyOf(GameLoop loop)
        {
            if (!Friendlies.TryGetValue(loop, out HostileGroundUnion[] pools)) yield break;
            foreach (HostileGroundUnion pool in pools)
                if (pool != null) yield return pool;
        }

        /// <summary>The loop's friendly pool for one element, or null when there is none.</summary>
        public static HostileGroundUnion FindFriendly(GameLoop loop, Element element)
        {
            foreach (HostileGroundUnion pool in FriendlyOf(loop))
                if (pool.Element == element) return pool;
            return null;
        }

        static HostileGroundUnion Create(string name, bool friendly, Element element, Transform parent)
        {
            var host = new GameObject(name);
            if (parent != null) host.transform.SetParent(parent, false);
            HostileGroundUnion union = host.AddComponent<HostileGroundUnion>();
            union.Friendly = friendly;
            union.Element = element;
            return union;
        }

        internal void Join(ElementalGroundSurface member)
        {
            if (!_members.Contains(member)) _members.Add(member);
            _dirty = true;
        }

        internal void Leave(ElementalGroundSurface member)
        {
            if (_members.Remove(member)) _dirty = true;
        }

        internal void MarkDirty()
        {
            _dirty = true;
        }

        void LateUpdate()
        {
            if (_dirty) Rebuild();
            // Fade, colour and width follow the members without a rebuild.
            for (int i = 0; i < _lines.Count; i++)
            {
                LineRenderer line = _lines[i];
                if (!line.enabled) continue;
                ElementalGroundSurface member = _drawn[_lineMember[i]];
                line.startColor = line.endColor = member.UnionEdge;
                line.widthMultiplier = member.UnionWidth;
            }
        }

        void OnDestroy()
        {
            // The members keep no pool that is gone; ForgetUnion spares them a Leave back into it.
            foreach (ElementalGroundSurface member in _members) member.ForgetUnion(this);
            _members.Clear();
        }

        /// <summary>Draws the union's border: every member's loops, less the stretches that lie
        /// inside another shown member.</summary>
        void Rebuild()
        {
            _dirty = false;
            _drawn.Clear();
            _loops.Clear();
            _heights.Clear();
            foreach (ElementalGroundSurface member in _members)
            {
                Transform frame = member.UnionFrame;
                if (!member.UnionShown || member.UnionPoints.Count == 0 || frame == null) continue;
                // The member's loops lie in its frame's floor plane; they are taken to the world's.
                var loops = new List<Vector2[]>();
                int start = 0;
                foreach (int end in member.UnionLoopEnds)
                {
                    var loop = new Vector2[end - start];
                    for (int i = start; i < end; i++)
                    {
                        Vector3 world = frame.TransformPoint(new Vector3(member.UnionPoints[i].x, 0f, member.UnionPoints[i].y));
                        loop[i - start] = new Vector2(world.x, world.z);
                    }
                    loops.Add(loop);
                    start = end;
                }
                _drawn.Add(member);
                _loops.Add(loops);
                _heights.Add(frame.position.y + Lift);
            }

            int used = 0;
            for (int m = 0; m < _drawn.Count; m++)
                foreach (Vector2[] loop in _loops[m])
                    used = Border(m, loop, used);
            for (int i = used; i < _lines.Count; i++) _lines[i].enabled = false;
        }

        /// <summary>Adds the stretches of one loop that no other member covers, as lines from
        /// <paramref name="used"/> on; returns the count of lines in use after it.</summary>
        int Border(int member, Vector2[] loop, int used)
        {
            _piece.Clear();
            for (int i = 0; i < loop.Length; i++)
            {
                Vector2 a = loop[i], b = loop[(i + 1) % loop.Length];
                // The edge is cut wherever it crosses another member's loop; each stretch between
                // cuts is wholly inside or wholly outside the others.
                _cuts.Clear();
                _cuts.Add(0f);
                _cuts.Add(1f);
                for (int o = 0; o < _drawn.Count; o++)
                {
                    if (o == member) continue;
                    foreach (Vector2[] other in _loops[o])
                        for (int k = 0; k < other.Length; k++)
                            if (Crosses(a, b, other[k], other[(k + 1) % other.Length], out float t)) _cuts.Add(t);
                }
                _cuts.Sort();
                for (int c = 0; c + 1 < _cuts.Count; c++)
                {
                    float from = _cuts[c], to = _cuts[c + 1];
                    if (to - from < 1e-5f) continue;
                    if (Covered(member, Vector2.Lerp(a, b, (from + to) * 0.5f)))
                    {
                        used = Flush(member, used);
                        continue;
                    }
                    Vector3 p = Point(member, Vector2.Lerp(a, b, from)), q = Point(member, Vector2.Lerp(a, b, to));
                    if (_piece.Count == 0 || (_piece[_piece.Count - 1] - p).sqrMagnitude > 1e-8f) _piece.Add(p);
                    _piece.Add(q);
                }
            }
            return Flush(member, used);
        }

        Vector3 Point(int member, Vector2 at) => new Vector3(at.x, _heights[member], at.y);

        /// <summary>Whether a point lies inside any other shown member (even-odd over its loops).</summary>
        bool Covered(int member, Vector2 point)
        {
            for (int o = 0; o < _drawn.Count; o++)
            {
                if (o == member) continue;
                bool inside = false;
                foreach (Vector2[] loop in _loops[o])
                    for (int i = 0, j = loop.Length - 1; i < loop.Length; j = i++)
                        if ((loop[i].y > point.y) != (loop[j].y > point.y)
                            && point.x < (loop[j].x - loop[i].x) * (point.y - loop[i].y) / (loop[j].y - loop[i].y) + loop[i].x)
                            inside = !inside;
                if (inside) return true;
            }
            return false;
        }

        /// <summary>Where along a→b the segment c→d crosses it, as a share of a→b.</summary>
        static bool Crosses(Vector2 a, Vector2 b, Vector2 c, Vector2 d, out float t)
        {
            t = 0f;
            Vector2 r = b - a, s = d - c;
            float denominator = r.x * s.y - r.y * s.x;
            if (Mathf.Abs(denominator) < 1e-9f) return false;
            Vector2 ac = c - a;
            t = (ac.x * s.y - ac.y * s.x) / denominator;
            float u = (ac.x * r.y - ac.y * r.x) / denominator;
            return t > 0f && t < 1f && u >= 0f && u <= 1f;
        }

        /// <summary>Draws the gathered stretch, if any, on the next free line.</summary>
        int Flush(int member, int used)
        {
            if (_piece.Count < 2)
            {
                _piece.Clear();
                return used;
            }
            if (used == _lines.Count)
            {
                LineRenderer created = ElementalGroundSurface.NewOutline(transform, "Ground union border", null);
                created.useWorldSpace = true;
                created.loop = false;
                _lines.Add(created);
                _lineMember.Add(0);
            }
            LineRenderer line = _lines[used];
            line.enabled = true;
            line.sharedMaterial = _drawn[member].UnionMaterial;
            line.positionCount = _piece.Count;
            line.SetPositions(_piece.ToArray());
            _lineMember[used] = member;
            _piece.Clear();
            return used + 1;
        }
    }
}
