using System;
using System.Collections.Generic;

namespace Conflux.Sim
{
    /// <summary>
    /// One node of the skill tree.
    /// </summary>
    public sealed class SkillNode
    {
        public SkillNode(int id, NodeKind kind, string name, int[] neighbours,
                         AbilityId ability = AbilityId.None, Modifier[] modifiers = null,
                         RuleId ruleKind = RuleId.None, ClassId startClass = ClassId.Pyromancer,
                         Vec2 position = default, int[] exclusiveWith = null,
                         ClassId? classOnly = null, AbilityId of = AbilityId.None,
                         bool basicAttack = false, string description = null,
                         string price = null, TreeArea area = TreeArea.Hub)
        {
            Id = id;
            Kind = kind;
            Name = name;
            Neighbours = neighbours ?? Array.Empty<int>();
            Ability = ability;
            Modifiers = modifiers ?? Array.Empty<Modifier>();
            Rule = ruleKind;
            StartClass = startClass;
            Layout = position;
            ExclusiveWith = exclusiveWith ?? Array.Empty<int>();
            ClassOnly = classOnly;
            Of = of;
            BasicAttack = basicAttack;
            // What the node gives, as a plain line.
            Text = description ?? string.Empty;
            // The node's price word.
            Price = price ?? string.Empty;
            Area = area;
        }

        public static SkillNode Start(int id, ClassId cls, params int[] neighbours)
            => new(id, NodeKind.Start, cls.ToString(), neighbours, startClass: cls);

        /// <summary>The button the player already has, as a node.</summary>
        public static SkillNode ForAbility(int id, AbilityId ability, params int[] neighbours)
            => new(id, NodeKind.Ability, ability.ToString(), neighbours, ability: ability);

        public int Id { get; }
        public NodeKind Kind { get; }
        public string Name { get; }
        public AbilityId Ability { get; }
        public IReadOnlyList<Modifier> Modifiers { get; }
        public RuleId Rule { get; }
        public ClassId StartClass { get; }
        public Vec2 Layout { get; }                     // authored world position on the graph sheet

        /// <summary>the authored links</summary>
        public IReadOnlyList<int> Neighbours { get; }

        /// <summary>the keystone pair's other member</summary>
        public IReadOnlyList<int> ExclusiveWith { get; }

        /// <summary>The one class this node belongs to, if any.</summary>
        public ClassId? ClassOnly { get; }
        public AbilityId Of { get; }       // the basic attack a basic-attack modifier applies to
        public bool BasicAttack { get; }
        public string Text { get; }
        public string Price { get; }
        public TreeArea Area { get; }
    }

    /// <summary>
    /// The skill tree: nodes and the links between them. The tree is data.
    /// </summary>
    public sealed class SkillTree
    {
        public const int Revision = 2;

        private readonly List<SkillNode> _nodes = new();
        private readonly Dictionary<int, SkillNode> _byId = new();
        // A name more than one node shares names none of them: Find answers null for it.
        private readonly Dictionary<string, SkillNode> _byName = new();
        private readonly HashSet<string> _sharedNames = new();
        private readonly Dictionary<int, List<int>> _links = new();

        public SkillTree(IEnumerable<SkillNode> nodes)
        {
            foreach (var node in nodes)
            {
                _nodes.Add(node);
                _byId.Add(node.Id, node);
                // A name seen a second time is marked shared but stays mapped to its first node;
                // Find checks the shared set first.
                if (_byName.ContainsKey(node.Name)) _sharedNames.Add(node.Name);
                else _byName.Add(node.Name, node);
                _links.Add(node.Id, new List<int>());
            }
            // Validate and build the link graph in a deterministic order, not from whichever
            // node happened to be constructed first.
            foreach (var node in _nodes)
                foreach (var other in node.Neighbours)
                {
                    // Links are checked in node order, and every link is stored in both directions
                    // with duplicates dropped.
                    if (!_byId.ContainsKey(other)) throw new ArgumentException($"Node '{node.Name}' links to unknown node {other}.", nameof(nodes));
                    if (!_links[node.Id].Contains(other)) _links[node.Id].Add(other);
                    if (!_links[other].Contains(node.Id)) _links[other].Add(node.Id);
                }
            // Sorted link lists keep walks and path searches independent of the order the nodes
            // were authored in.
            foreach (var list in _links.Values) list.Sort();
        }

        public IReadOnlyList<SkillNode> Nodes => _nodes;

        public SkillNode Get(int id) => _byId.TryGetValue(id, out var node) ? node : null;

        /// <summary>
        /// The node a writer named, if the name is unambiguous. Null when the
        /// name is unknown or shared by more than one node.
        /// </summary>
        public SkillNode Find(string name) => name != null && !_sharedNames.Contains(name) && _byName.TryGetValue(name, out var node) ? node : null;

        /// <summary>The links out of a node — each authored link counts both ways.</summary>
        public IReadOnlyList<int> Links(int id) => _links.TryGetValue(id, out var list) ? list : Array.Empty<int>();

        /// <summary>
        /// Is a node reachable with what has been learned? A normal node needs any one
        /// learned link; a keystone needs EVERY link learned.
        /// </summary>
        public bool Reachable(int id, ICollection<int> learned)
        {
            if (!_links.TryGetValue(id, out var list)) return false;
            var node = _byId[id];
            if (node.Kind == NodeKind.Keystone)
            {
                for (var i = 0; i < list.Count; i++)
                    if (!learned.Contains(list[i])) return false;
                // A keystone with no links is never reachable, even though its every-link rule
                // holds for an empty list.
                return list.Count > 0;
            }
            for (var i = 0; i < list.Count; i++)
                if (learned.Contains(list[i])) return true;
            return false;
        }

        public int Start
        {
            get { foreach (var node in _nodes) if (node.Kind == NodeKind.Start) return node.Id; return -1; }
        }

        /// <summary>
        /// The class's own start, or the tree's first start when the class has none.
        /// </summary>
        public int StartFor(ClassId cls)
        {
            var fallback = -1;
            foreach (var node in _nodes)
            {
                if (node.Kind != NodeKind.Start) continue;
                if (node.StartClass == cls) return node.Id;
                if (fallback == -1) fallback = node.Id;
            }
            return fallback >= 0 ? fallback : throw new InvalidOperationException("The tree has no start.");
        }

        /// <summary>
        /// The keystone placed on this map for an area. Null for an area
        /// the map has no keystone for.
        /// </summary>
        public SkillNode KeystoneOf(TreeArea area)
        {
            if (area == TreeArea.Hub) return null;
            foreach (var node in _nodes)
                if (node.Kind == NodeKind.Keystone && node.Area == area) return node;
            return null;
        }

        /// <summary>
        /// The authored way to a node across what has been learned — what the tree draws
        /// lit while the cursor rests on it, so it lights the route that is actually there
        /// to walk instead of a guess. Empty when the node cannot be reached yet, or is
        /// already known.
        /// </summary>
        public IReadOnlyList<int> PathTo(int target, ICollection<int> learned)
        {
            var node = Get(target);
            // Non-keystones, unknown nodes and known targets take the plain shortest path, which
            // is empty for the last two.
            if (node == null || learned.Contains(target) || node.Kind != NodeKind.Keystone) return ShortestPath(target, learned);

            // A reachable keystone is not the end but the bridge's midpoint: light each
            // unlearned branch to its nearest start, with the keystone itself between them.
            var path = new List<int>();
            var after = new HashSet<int>(learned);
            // Adds the shortest unlearned branch first, then treats it as learned and repeats
            // until every neighbour is covered.
            for (; ; )
            {
                IReadOnlyList<int> next = null;
                foreach (var other in Links(target))
                {
                    if (after.Contains(other)) continue;
                    var branch = ShortestPath(other, after);
                    // If any neighbour cannot be reached, there is no route to show at all.
                    if (branch.Count == 0) return Array.Empty<int>();
                    if (next == null || branch.Count < next.Count) next = branch;
                }
                if (next == null) break;
                foreach (var id in next) { path.Add(id); after.Add(id); }
            }
            // A keystone with no links gets an empty path, because the loop found no branches to
            // walk.
            if (Links(target).Count == 0) return path;
            path.Add(target);
            return path;
        }

        private IReadOnlyList<int> ShortestPath(int target, ICollection<int> learned)
        {
            var path = new List<int>();
            if (Get(target) == null || learned.Contains(target)) return path;
            var sources = new List<int>(learned);
            // Sources are sorted so ties resolve the same way on every run; the breadth-first
            // search gives a fewest-step route.
            sources.Sort();
            var parent = new Dictionary<int, int>();
            var visited = new HashSet<int>(sources);
            var frontier = new Queue<int>(sources);
            while (frontier.Count > 0)
            {
                var at = frontier.Dequeue();
                foreach (var next in Links(at))
                {
                    if (visited.Contains(next)) continue;
                    var nextNode = Get(next);
                    // Keystones and forks are evasive: an unchosen one lights only as the
                    // endpoint the player explicitly resolved, never a cheap intermediate.
                    if (next != target && (nextNode.Kind == NodeKind.Keystone || nextNode.Kind == NodeKind.Fork)) continue;
                    visited.Add(next);
                    parent[next] = at;
                    if (next == target)
                    {
                        // The route is rebuilt back to the first learned node; learned nodes never
                        // enter the path.
                        for (var id = target; !learned.Contains(id); id = parent[id]) path.Add(id);
                        path.Reverse();
                        return path;
                    }
                    frontier.Enqueue(next);
                }
            }
            return path;
        }

        /// <summary>
        /// The next node to walk toward — the first node of
        /// <see cref="PathTo"/>, or -1 when there is nothing to walk.
        /// </summary>
        public int NextStepToward(int target, ICollection<int> learned)
        {
            var path = PathTo(target, learned);
            return path.Count > 0 ? path[0] : -1;
        }

        /// <summary>
        /// Built once when the type is first used and shared by every run that uses the full tree.
        /// </summary>
        public static readonly SkillTree Full = SkillTreeData.Build();
    }
}
