using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.UI
{
    /// <summary>
    /// A tentative spread of skill points, held on the client until the player confirms.
    /// The plan is kept to one the server would accept, end to end — that is what
    /// <see cref="Plan"/> guarantees, and why <see cref="ConfirmActions"/> can be correct by
    /// construction rather than being checked after the fact.
    /// </summary>
    public sealed class TreePlan
    {
        /// <summary>
        /// The plan list holds each node once, in the order its route was added.
        /// </summary>
        readonly List<int> _nodes = new List<int>();
        /// <summary>
        /// These collections are scratch space for Reach, reused on each call, so no two walks can
        /// run at the same time.
        /// </summary>
        readonly HashSet<int> _reached = new HashSet<int>();
        readonly HashSet<int> _seen = new HashSet<int>();
        readonly Queue<int> _queue = new Queue<int>();
        readonly List<int> _seeds = new List<int>();
        readonly List<int> _order = new List<int>();

        /// <summary>Planned nodes, roots first.</summary>
        public IReadOnlyList<int> Nodes => _nodes;

        public int Count => _nodes.Count;

        /// <summary>Bumps whenever the set changes, so views know when to redraw.</summary>
        public int Version { get; private set; }

        public bool Contains(int id)
        {
            return _nodes.Contains(id);
        }

        /// <summary>Abandons the whole plan.</summary>
        public void Clear()
        {
            // Returning early keeps Version unchanged when there was nothing to clear, so views do
            // not redraw for no change.
            if (_nodes.Count == 0)
                return;
            _nodes.Clear();
            Version++;
        }

        /// <summary>
        /// Adds a node together with its connection to what is already held. Returns why not instead
        /// when the node is already committed, off a route, blocked, or cannot be afforded — and plans
        /// nothing in any of those cases, so a caller may plan speculatively and simply not keep a failure.
        /// </summary>
        public PlanRefusal Plan(SkillTree tree, List<int> learned, int points, ClassId cls, int target)
        {
            IReadOnlyList<int> path;
            var why = Check(tree, learned, points, cls, target, out path);
            // An empty path with no refusal means the target was already planned, so there is
            // nothing to add.
            if (why != PlanRefusal.None || path.Count == 0)
                return why;

            // The route is appended in order, so the list stays roots first, which Prune depends
            // on when it cuts from the end.
            _nodes.AddRange(path);
            Version++;
            return PlanRefusal.None;
        }

        /// <summary>
        /// What <see cref="Plan"/> would plan for this node and the route it would take, without
        /// changing anything.
        /// </summary>
        public PlanRefusal Check(SkillTree tree, List<int> learned, int points, ClassId cls, int target,
            out IReadOnlyList<int> path)
        {
            path = Array.Empty<int>();
            if (tree.Get(target) == null)
                return PlanRefusal.Unknown;
            if (learned.Contains(target))
                return PlanRefusal.Learned;
            // A node already in the plan is a success with an empty path, which makes Plan return
            // without adding anything or bumping the version.
            if (_nodes.Contains(target))
                return PlanRefusal.None;

            var p = PathFor(tree, learned, target);
            if (p.Count == 0)
                return PlanRefusal.NotConnected;

            // Any node on the route that is locked to another class or excluded blocks the whole route.
            for (var i = 0; i < p.Count; i++)
            {
                var node = tree.Get(p[i]);
                // A node with no class restriction is open to every class.
                if (node.ClassOnly.HasValue && node.ClassOnly.Value != cls)
                    return PlanRefusal.ClassOnly;
                if (ExcludedBy(tree, learned, node) != null)
                    return PlanRefusal.Excluded;
            }

            // Points already spent on the plan come off the budget first; with 5 points and 3
            // planned nodes, a route of 3 is refused and a route of 2 fits.
            if (points - _nodes.Count < p.Count)
                return PlanRefusal.NoPoints;

            path = p;
            return PlanRefusal.None;
        }

        /// <summary>
        /// Removes a node and re-links what is left. Taking one off can strand nodes that only
        /// connected through it; those are given up too, and the points return to the plan's budget.
        /// </summary>
        public void Unplan(SkillTree tree, List<int> learned, int id)
        {
            // Unplanning a node that is not in the plan leaves the plan and its version untouched.
            if (!_nodes.Remove(id))
                return;

            Reconnect(tree, learned);
            Version++;
        }

        /// <summary>What learned or planned node a node opposes, or null.</summary>
        public SkillNode ExcludedBy(SkillTree tree, List<int> learned, SkillNode node)
        {
            for (var i = 0; i < node.ExclusiveWith.Count; i++)
            {
                var id = node.ExclusiveWith[i];
                // Planned nodes count as well as learned ones, so two planned nodes that exclude
                // each other cannot both be held.
                if (learned.Contains(id) || _nodes.Contains(id))
                    return tree.Get(id);
            }
            return null;
        }

        /// <summary>The route to a node while planning — see <see cref="SkillTree.PathTo"/>.</summary>
        public IReadOnlyList<int> PathFor(SkillTree tree, List<int> learned, int target)
        {
            // Learned and planned nodes both count as held, so a route may branch off the existing
            // plan and not only off committed nodes.
            var have = new HashSet<int>(learned);
            have.UnionWith(_nodes);
            return tree.PathTo(target, have);
        }

        /// <summary>
        /// The confirm batch, in an order the server will replay cleanly: each node only after its
        /// connection is in.
        /// </summary>
        public PlayerAction[] ConfirmActions(SkillTree tree, List<int> learned)
        {
            // Reach refills the shared order list on each call, so the returned array is the only
            // copy that stays valid afterwards.
            Reach(tree, learned, _order);
            var actions = new PlayerAction[_order.Count];
            for (var i = 0; i < _order.Count; i++)
                actions[i] = PlayerAction.Learn(_order[i]);
            return actions;
        }

        /// <summary>
        /// Throws away plan that can no longer be bought: unknown nodes, nodes already committed,
        /// nodes whose exclusive partner was committed, and nodes the new points total cannot pay for.
        /// </summary>
        public void Prune(SkillTree tree, List<int> learned, int points)
        {
            if (_nodes.Count == 0)
                return;

            var changed = false;
            // Walking backwards keeps the indexes of unvisited entries valid while entries are
            // removed.
            for (var i = _nodes.Count - 1; i >= 0; i--)
            {
                var node = tree.Get(_nodes[i]);
                if (node == null || learned.Contains(_nodes[i]) || LearnedPartner(node, learned))
                {
                    _nodes.RemoveAt(i);
                    changed = true;
                }
            }
            // Removing a node can strand others that only connected through it, so the survivors
            // are relinked before the budget is checked.
            if (changed)
                Reconnect(tree, learned);

            // A negative points total is treated as zero, so the whole plan is dropped instead of
            // RemoveRange receiving a negative count.
            var budget = Math.Max(0, points);
            if (_nodes.Count > budget)
            {
                // Trimming from the end drops the most recently added route nodes first, keeping
                // the earliest roots; Reconnect then clears anything those cuts stranded, so the
                // plan can end up smaller than the budget.
                _nodes.RemoveRange(budget, _nodes.Count - budget);
                Reconnect(tree, learned);
                changed = true;
            }

            if (changed)
                Version++;
        }

        static bool LearnedPartner(SkillNode node, List<int> learned)
        {
            for (var i = 0; i < node.ExclusiveWith.Count; i++)
            {
                if (learned.Contains(node.ExclusiveWith[i]))
                    return true;
            }
            return false;
        }

        /// <summary>Keeps exactly the planned nodes that are still connected.</summary>
        void Reconnect(SkillTree tree, List<int> learned)
        {
            Reach(tree, learned, null);
            for (var i = _nodes.Count - 1; i >= 0; i--)
            {
                if (!_reached.Contains(_nodes[i]))
                    _nodes.RemoveAt(i);
            }
        }

        /// <summary>
        /// Which planned nodes chain to <paramref name="learned"/>, walking outward from the learned
        /// nodes: each becomes available only once the tree counts it reachable from what is already
        /// held. Anything left over is not connected. When <paramref name="order"/> is given, it
        /// receives the nodes in the order they were reached.
        /// </summary>
        void Reach(SkillTree tree, List<int> learned, List<int> order)
        {
            _reached.Clear();
            _seen.Clear();
            _queue.Clear();
            _seeds.Clear();
            order?.Clear();

            // Learned nodes seed the walk but never land in the reached set or the order, so
            // confirm actions only ever name planned nodes.
            _seeds.AddRange(learned);
            // Sorting the seeds fixes the walk order for a given learned list, so the confirm
            // batch comes out the same whichever order the learned list arrives in.
            _seeds.Sort();
            for (var i = 0; i < _seeds.Count; i++)
            {
                if (_seen.Add(_seeds[i]))
                    _queue.Enqueue(_seeds[i]);
            }

            while (_queue.Count > 0)
            {
                var links = tree.Links(_queue.Dequeue());
                for (var i = 0; i < links.Count; i++)
                {
                    // Only planned nodes are walked, and only once the tree reports them reachable
                    // from everything already seen, so a node that needs two held prerequisites
                    // waits until both are in.
                    var x = links[i];
                    if (!_nodes.Contains(x) || _seen.Contains(x) || !tree.Reachable(x, _seen))
                        continue;
                    _seen.Add(x);
                    _reached.Add(x);
                    order?.Add(x);
                    _queue.Enqueue(x);
                }
            }
        }
    }
}
