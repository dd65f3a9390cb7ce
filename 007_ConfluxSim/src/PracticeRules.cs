namespace Conflux.Sim;

/// <summary>What the sandbox changes - pure rules, no effect on a run that is not one.</summary>
public static class PracticeRules
{
    /// <summary>No ability begins a cooldown while the sandbox says so.</summary>
    public static bool NoCooldowns(SimWorld world) =>
        world.Run?.Practice is { NoCooldowns: true };

    /// <summary>
    /// True while the owner has any effect from this ability with a body still in the world.
    /// </summary>
    public static bool OwnEffectAlive(SimWorld world, int ownerId, AbilityId ability)
    {
        for (int i = 0; i < world.Effects.Count; i++)
        {
            EffectState effect = world.Effects[i];
            // Effects without a body do not count as alive here.
            if (effect.OwnerId == ownerId && effect.Source == ability && effect.Body != Body.None)
                return true;
        }
        return false;
    }

    /// <summary>Every kind the sandbox can spawn; a dummy is not one.</summary>
    public static bool Spawnable(EnemyKind kind) =>
        kind is EnemyKind.Runner or EnemyKind.Spitter or EnemyKind.Leaper
            or EnemyKind.Bruiser or EnemyKind.Shielder or EnemyKind.Charger or EnemyKind.Bombardier
            or EnemyKind.Mender;

    /// <summary>The arena's head count now: spawns still pending plus every living enemy that
    /// is not a dummy.</summary>
    public static int Alive(SimWorld world)
    {
        PracticeState? p = world.Run?.Practice;
        if (p == null) return 0;
        // Pending spawns count as alive, so a limit check cannot overshoot while spawns await
        // placement.
        int count = p.Pending.Count;
        for (int i = 0; i < world.Enemies.Count; i++)
        {
            // Dummies are left out, so they never fill the arena's head count.
            if (world.Enemies[i].Alive && world.Enemies[i].Kind != EnemyKind.Dummy) count++;
        }
        return count;
    }

    /// <summary>The meter of the dummy with this enemy id, or null.</summary>
    public static DummyMeter? Meter(SimWorld world, int enemyId)
    {
        PracticeState? p = world.Run?.Practice;
        if (p == null) return null;
        foreach (DummyMeter m in p.Dummies)
        {
            // Returns the first meter with this enemy id; later duplicates are never reached.
            if (m.EnemyId == enemyId) return m;
        }
        return null;
    }

    /// <summary>True when the learned nodes without <paramref name="removed"/> still all
    /// connect to <paramref name="start"/>, and every remaining keystone is still reachable.</summary>
    public static bool StaysConnected(SkillTree tree,
        System.Collections.Generic.IReadOnlyList<int> learned, int removed, int start)
    {
        var chosen = new System.Collections.Generic.HashSet<int>(learned);
        chosen.Remove(removed);
        // Removing the start node itself always fails.
        if (!chosen.Contains(start)) return false;
        for (int i = 0; i < learned.Count; i++)
        {
            if (learned[i] == removed) continue;
            // A node the tree cannot find is not treated as a keystone.
            if (tree.Get(learned[i])?.Kind == NodeKind.Keystone
                && !tree.Reachable(learned[i], chosen))
                return false;
        }
        // Breadth-first walk from the start through chosen nodes only; every chosen node must be
        // reached.
        var seen = new System.Collections.Generic.HashSet<int> { start };
        var queue = new System.Collections.Generic.Queue<int>();
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            int at = queue.Dequeue();
            System.Collections.Generic.IReadOnlyList<int> links = tree.Links(at);
            for (int j = 0; j < links.Count; j++)
            {
                if (!chosen.Contains(links[j]) || !seen.Add(links[j])) continue;
                queue.Enqueue(links[j]);
            }
        }
        // Equal counts mean no chosen node was cut off by the removal.
        return seen.Count == chosen.Count;
    }
}
