using System.Collections.Generic;
using System.Globalization;
using Conflux.Sim;

namespace Conflux.UI
{
    /// <summary>
    /// The skill-tree screen's words and node states, worked out from the run, the member and the
    /// plan, with no Unity in it.
    /// </summary>
    public static class TreeScreenModel
    {
        /// <summary>
        /// How a node reads on the graph: learned, planned, cut off by a learned or planned rival,
        /// locked to another class, open to a point now, open one spend later, or locked.
        /// </summary>
        public static NodeState StateOf(RunState run, RunPlayer member, SkillNode node, TreePlan plan)
        {
            if (member.Learned.Contains(node.Id)) return NodeState.Learned;
            if (plan != null && plan.Contains(node.Id)) return NodeState.Planned;
            // Another class's start is never taken.
            if (node.Kind == NodeKind.Start) return NodeState.Start;
            for (int i = 0; i < node.ExclusiveWith.Count; i++)
                if (Held(member, plan, node.ExclusiveWith[i])) return NodeState.Excluded;
            if (node.ClassOnly is { } only && only != member.Class) return NodeState.Locked;
            if (Open(run.Tree, node, member, plan)) return NodeState.Available;
            // Reachable: a neighbour is open now, so the next spend opens this one.
            foreach (int id in run.Tree.Links(node.Id))
            {
                SkillNode next = run.Tree.Get(id);
                if (next != null && !Held(member, plan, id) && Open(run.Tree, next, member, plan))
                    return NodeState.Reachable;
            }
            return NodeState.Locked;
        }

        /// <summary>Points a plan may use: the lab never runs out; a run has the points it owes.</summary>
        public static int PlanPoints(RunState run, RunPlayer member)
            => run.Practice is not null ? int.MaxValue : Kits.OwedPoints(member, run.Tree);

        /// <summary>Why a node cannot join the plan, in words; null when it can.</summary>
        public static string PlanText(PlanRefusal reason, SkillTree tree, TreePlan plan, List<int> learned,
            SkillNode node, int limit)
        {
            switch (reason)
            {
                case PlanRefusal.None: return null;
                case PlanRefusal.Learned: return "Already learned";
                case PlanRefusal.NotConnected: return "Not connected to your skills yet";
                case PlanRefusal.NoPoints:
                    // The route the plan would add, less the points left after the plan.
                    int missing = node != null ? plan.PathFor(tree, learned, node.Id).Count - (limit - plan.Count) : 0;
                    return missing > 0 ? MissingPointsText(missing) : "Not enough points";
                case PlanRefusal.Excluded:
                    SkillNode rival = node != null ? plan.ExcludedBy(tree, learned, node) : null;
                    return rival != null ? "Locked by " + rival.Name : "Locked by a rival skill";
                case PlanRefusal.ClassOnly:
                    return node?.ClassOnly is { } only ? only + " only" : "Another class's skill";
                default: return "This skill can't be planned";
            }
        }

        /// <summary>
        /// What learning a node shuts: its class lock, a held rival, or the rivals it would lock;
        /// null when it shuts nothing.
        /// </summary>
        public static string LockWarning(RunState run, RunPlayer member, SkillNode node, TreePlan plan)
        {
            if (node.ClassOnly is { } only && only != member.Class) return only + " only";
            var names = new List<string>();
            for (int i = 0; i < node.ExclusiveWith.Count; i++)
            {
                SkillNode rival = run.Tree.Get(node.ExclusiveWith[i]);
                if (rival == null) continue;
                if (Held(member, plan, rival.Id)) return "Locked by " + rival.Name;
                names.Add(rival.Name);
            }
            return names.Count == 0 ? null : "Learning this locks " + string.Join(", ", names);
        }

        /// <summary>"Needs 2 more points"; singular at one.</summary>
        public static string MissingPointsText(int missing)
            => missing == 1 ? "Needs 1 more point" : "Needs " + missing.ToString(CultureInfo.InvariantCulture) + " more points";

        /// <summary>The confirm button: with the count of skills it sends once there are any.</summary>
        public static string ConfirmText(int count)
            => count <= 0 ? "Confirm" : "Confirm · " + count.ToString(CultureInfo.InvariantCulture);

        /// <summary>The title in a run: the class and its level.</summary>
        public static string Header(RunPlayer member)
            => member.Class + " · Level " + member.Level.ToString(CultureInfo.InvariantCulture);

        /// <summary>The title while browsing the chosen class's tree in the Hub.</summary>
        public static string BrowseHeader(RunPlayer member) => member.Class + " skill tree";

        /// <summary>
        /// A node's kind and area, as the tooltip's tier line: "Keystone · Burn". A start node names
        /// the class when one is given.
        /// </summary>
        public static string Label(SkillNode node, ClassId? cls = null)
        {
            if (node.Kind == NodeKind.Start) return cls is { } c ? c + " · Start" : "Start";
            string kind = node.Kind == NodeKind.Normal ? "Minor" : node.Kind.ToString();
            return node.Area == TreeArea.Hub ? kind : kind + " · " + node.Area;
        }

        /// <summary>Why the simulation refused an action, as a line for the open screen.</summary>
        public static string RefuseText(RefuseReason reason) => reason switch
        {
            RefuseReason.RunOver => "The run is over",
            RefuseReason.Dead => "You are down",
            RefuseReason.WrongPhase => "Not while the room is being fought",
            RefuseReason.WrongRoom => "Not in this room",
            RefuseReason.AlreadyLearned => "Already learned",
            RefuseReason.NoPoint => "No skill point to spend",
            RefuseReason.NotReachable => "Not connected to your skills yet",
            RefuseReason.NotLearned => "Not learned",
            RefuseReason.Channelling => "Not while channelling",
            RefuseReason.NotEnoughGold => "Not enough gold",
            RefuseReason.AlreadyRested => "Already rested here",
            RefuseReason.KeystoneLocked => "Locked by a rival keystone",
            RefuseReason.ClassOnly => "Another class's skill",
            RefuseReason.SlotActive => "That slot is still active",
            RefuseReason.NoClass => "Choose a class first",
            RefuseReason.NotHost => "Only the host can do that",
            RefuseReason.StartNode => "The start can't be unlearned",
            RefuseReason.WouldDisconnect => "Other skills depend on this one",
            RefuseReason.EnemyCap => "Too many enemies already",
            RefuseReason.SlotEmpty => "That slot is empty",
            RefuseReason.ItemMaxed => "Already at the highest tier",
            RefuseReason.SlotOccupied => "That slot is taken",
            RefuseReason.OutOfReach => "Too far away",
            RefuseReason.Cooldown => "Still cooling down",
            RefuseReason.NothingPending => "Nothing to choose",
            RefuseReason.PickOrder => "Make your other pick first",
            _ => "Can't do that now",
        };

        static bool Held(RunPlayer member, TreePlan plan, int id)
            => member.Learned.Contains(id) || (plan != null && plan.Contains(id));

        /// <summary>
        /// The tree's reach rule against learned and planned nodes together: one held link opens a
        /// node, a keystone needs every link.
        /// </summary>
        static bool Open(SkillTree tree, SkillNode node, RunPlayer member, TreePlan plan)
        {
            var links = tree.Links(node.Id);
            if (links.Count == 0) return false;
            bool keystone = node.Kind == NodeKind.Keystone;
            for (int i = 0; i < links.Count; i++)
            {
                bool held = Held(member, plan, links[i]);
                if (keystone && !held) return false;
                if (!keystone && held) return true;
            }
            return keystone;
        }
    }
}
