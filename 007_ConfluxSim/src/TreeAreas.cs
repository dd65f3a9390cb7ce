using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>
/// The tree areas a path can push — the element trees, the reaction trees (Plasma/Blizzard/
/// Steam — the keystone is Enkindled/Brittle/Scalding — whose PARENTS are the Fire/Frost/Storm
/// pairs), the STANDALONE status trees (Burn/Chill/Shock/Blind/Brittle/Volatile — each its own
/// pure-status gateway), and the concept catalogs — plus the element↔reaction mapping the bots need
/// to pick a primary reaction (Steam→Fire/Frost, Blizzard→Frost/Storm, Plasma→Fire/Storm).
/// </summary>
public static class TreeAreas
{
    /// <summary>
    /// Any area not listed here, including ones added later, shows as "Hub" instead of failing.
    /// </summary>
    public static string Name(TreeArea area) => area switch
    {
        TreeArea.Fire => "Fire",
        TreeArea.Frost => "Frost",
        TreeArea.Storm => "Storm",
        TreeArea.Projectile => "Projectiles",
        TreeArea.Zone => "Zones",
        TreeArea.Burst => "Bursts",
        TreeArea.Sustained => "Summons and channels",
        TreeArea.Survival => "Survival",
        TreeArea.Arcane => "Arcane",
        TreeArea.Mobility => "Mobility",
        TreeArea.Steam => "Steam",
        TreeArea.Blizzard => "Blizzard",
        TreeArea.Plasma => "Plasma",
        TreeArea.Burn => "Burn",
        TreeArea.Chill => "Chill",
        TreeArea.Shock => "Shock",
        TreeArea.Blind => "Blind",
        TreeArea.Brittle => "Brittle",
        TreeArea.Volatile => "Volatile",
        _ => "Hub",
    };

    /// <summary>
    /// Only the three element trees have an element; reaction and status trees return None even
    /// though they have element parents.
    /// </summary>
    public static Element ElementOf(TreeArea area) => area switch
    {
        TreeArea.Fire => Element.Fire,
        TreeArea.Frost => Element.Frost,
        TreeArea.Storm => Element.Storm,
        _ => Element.None,
    };

    /// <summary>The two elements a reaction area reacts between (Steam→Fire/Frost, Blizzard→Frost/Storm,
    /// Plasma→Fire/Storm); (None, None) for entries and pure concept clusters.</summary>
    public static (Element A, Element B) PairOf(TreeArea area) => area switch
    {
        TreeArea.Steam => (Element.Fire, Element.Frost),
        TreeArea.Blizzard => (Element.Frost, Element.Storm),
        TreeArea.Plasma => (Element.Fire, Element.Storm),
        _ => (Element.None, Element.None),
    };

    /// <summary>The status a status cluster pushes (Burn/Chill/Shock + the standalones Blind/Brittle/Volatile) —
    /// the gate a bot's blind/cold/storm Requires meets, and what its lead-the-reaction check reads.</summary>
    public static StatusKind StatusOf(TreeArea area) => area switch
    {
        TreeArea.Burn => StatusKind.Burn,
        TreeArea.Chill => StatusKind.Chill,
        TreeArea.Shock => StatusKind.Shocked,
        TreeArea.Blind => StatusKind.Blind,
        TreeArea.Brittle => StatusKind.Brittle,
        TreeArea.Volatile => StatusKind.Volatile,
        _ => StatusKind.None,
    };

    /// <summary>The parents a tree reaches down through — a reaction tree's are its element pair, a
    /// standalone status tree's is the single element or reaction that seeds it (Burn→[Fire] …); empty for the rest.</summary>
    public static IReadOnlyList<TreeArea> ParentsOf(TreeArea area) => area switch
    {
        TreeArea.Burn => FireOnly,
        TreeArea.Chill => FrostOnly,
        TreeArea.Shock => StormOnly,
        TreeArea.Steam => FireFrost,       // the Enkindled keystone, adjacent to the Frost start
        TreeArea.Blizzard => FrostStorm,   // the Brittle keystone, adjacent to the Storm start
        TreeArea.Plasma => FireStorm,      // the Scalding keystone, adjacent to the Fire start
        TreeArea.Blind => SteamOnly,       // the Fog-of-the-mind mote — cold meets the enkindled keystone
        TreeArea.Brittle => BlizzardOnly,  // the Rime-now chain — dense chill meets the brittle keystone
        TreeArea.Volatile => PlasmaOnly,   // the Unwaning chain — storm meets the scalding keystone
        _ => None,
    };

    /// <summary>Whether the path drives <paramref name="area"/> — directly, or via a cluster built
    /// through it (reaching Plasma means building the Fire/Storm trees plus Plasma).</summary>
    public static bool Leads(TreeArea area, TreeArea cluster)
    {
        // This recurses down ParentsOf, so a status tree leads its reaction and both of that
        // reaction's elements: Leads(Fire, Volatile) is true through Plasma and then Fire. The
        // parent graph has no cycles, so the recursion ends.
        if (area == cluster) return true;
        foreach (var p in ParentsOf(cluster))
            if (Leads(area, p)) return true;
        return false;
    }

    // Weights per theme, in ALL-order {Burst, Tempo, Consistency, Utility}; null = not a cluster.
    private static int[]? WeightsOf(TreeArea area) => area switch
    {
        TreeArea.Fire => [2, 3, 0, 0],
        TreeArea.Frost => [1, 1, 3, 1],
        TreeArea.Storm => [3, 2, 2, 0],
        TreeArea.Steam => [1, 3, 1, 0],
        TreeArea.Blizzard => [1, 2, 3, 1],
        TreeArea.Plasma => [3, 2, 1, 0],
        TreeArea.Burn => [2, 3, 1, 0],
        TreeArea.Chill => [0, 1, 3, 2],
        TreeArea.Shock => [2, 3, 1, 0],
        TreeArea.Blind => [0, 1, 3, 2],
        TreeArea.Brittle => [2, 1, 2, 1],
        TreeArea.Volatile => [1, 3, 1, 0],
        TreeArea.Arcane => [1, 1, 1, 3],
        TreeArea.Survival => [0, 0, 1, 3],
        TreeArea.Mobility => [1, 1, 1, 1],
        _ => null,
    };

    /// <summary>How much value a power in <paramref name="area"/> is worth to <paramref name="theme"/>; areas
    /// without weights are theme-neutral.</summary>
    public static int Weight(TreeArea area, BotTheme theme)
    {
        // A null weight row or a theme outside 1..4 gives 0, so non-cluster areas and a zero or
        // unknown theme never push a choice.
        var w = WeightsOf(area);
        // Theme 2 gives index 1, so Frost's row [1,1,3,1] yields 1 for that theme.
        var i = (int)theme - 1;                        // BotTheme 1..4 → index 0..3
        return w is not null && i >= 0 && i < w.Length ? w[i] : 0;
    }

    /// <summary>The clusters a path can be built around — three elements, three pair-reactions (keystone-gated),
    /// six statuses (Burn/Chill/Blind, Shock, Brittle, Volatile; each rides its element or reaction spine and
    /// adds a pure-status payoff line), and the Arcane/Survival/Mobility concept catalogs.</summary>
    public static readonly IReadOnlyList<TreeArea> Clusters = new[]
    {
        TreeArea.Fire, TreeArea.Frost, TreeArea.Storm,
        TreeArea.Steam, TreeArea.Blizzard, TreeArea.Plasma,
        TreeArea.Burn, TreeArea.Chill, TreeArea.Shock,
        TreeArea.Blind, TreeArea.Brittle, TreeArea.Volatile,
        TreeArea.Arcane, TreeArea.Survival, TreeArea.Mobility,
    };

    // ParentsOf's per-area edge sets: built once so the hot per-power ranking (run ~10⁴–10⁶ times per bot
    // curve) doesn't allocate a 0–2 element array on every call.
    private static readonly TreeArea[] None = new TreeArea[0];
    /// <summary>
    /// These arrays are shared and returned through IReadOnlyList; casting one back to an array and
    /// writing to it would change the parent graph for every caller.
    /// </summary>
    private static readonly TreeArea[] FireOnly = new[] { TreeArea.Fire };
    private static readonly TreeArea[] FrostOnly = new[] { TreeArea.Frost };
    private static readonly TreeArea[] StormOnly = new[] { TreeArea.Storm };
    private static readonly TreeArea[] FireFrost = new[] { TreeArea.Fire, TreeArea.Frost };
    private static readonly TreeArea[] FrostStorm = new[] { TreeArea.Frost, TreeArea.Storm };
    private static readonly TreeArea[] FireStorm = new[] { TreeArea.Fire, TreeArea.Storm };
    private static readonly TreeArea[] SteamOnly = new[] { TreeArea.Steam };
    private static readonly TreeArea[] BlizzardOnly = new[] { TreeArea.Blizzard };
    private static readonly TreeArea[] PlasmaOnly = new[] { TreeArea.Plasma };
}
