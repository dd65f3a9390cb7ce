namespace Conflux.Sim;

using System;
using System.Collections.Generic;

/// <summary>
/// Per-pick build policy for bot characters during a run.
///
/// A cluster's fit is the sum of three integer terms:
///   score = MatchWeight * kitMatches     // how strongly the kit backs the cluster
///         + ThemeWeight * itemWeight     // the party-item theme's weight for the cluster
///         + LearnedWeight * learnedHere  // nodes leading to this cluster already learned
///
/// <see cref="Learn"/> steps along the prerequisite path toward the chosen keystone rather
/// than jumping to it: it takes the best-scoring legal node that shortens that path by one.
/// </summary>
internal static class BotBuildPolicy {
    /// <summary>
    /// Bonus by ranking position, so index 0 is the theme's top pick in a slot; positions past the
    /// end add nothing.
    /// </summary>
    private static readonly int[] RankBonus = { 20, 12, 6 };

    /// <summary>
    /// The score a rival cluster needs over the cluster already being built before the bot
    /// switches to it.
    /// </summary>
    private const int LockMargin = 12;
    /// <summary>
    /// Kit backing weighs most per unit. With 2 kit matches, theme weight 1 and 3 learned nodes the
    /// fit is 6*2 + 3*1 + 4*3 = 27.
    /// </summary>
    private const int MatchWeight = 6;
    private const int ThemeWeight = 3;
    private const int LearnedWeight = 4;

    /// <summary>
    /// Sizes the candidate array so every cluster's enum value is a valid index.
    /// </summary>
    private static readonly int MaxArea = MaxOf();

    /// <summary>
    /// How strongly the member's kit backs a tree area: element positions for the element
    /// clusters, reagent presence for the reactions, a fixed value for the generic clusters.
    /// </summary>
    internal static int KitMatches(RunPlayer m, BotTheme theme, TreeArea area) {
        switch (area) {
            case TreeArea.Fire:
            case TreeArea.Frost:
            case TreeArea.Storm: return ElementPositions(m, TreeAreas.ElementOf(area));
            case TreeArea.Steam:
            case TreeArea.Blizzard:
            case TreeArea.Plasma: return ReactionMatches(m, area);
            case TreeArea.Burn: return ElementPositions(m, Element.Fire);
            case TreeArea.Chill: return ElementPositions(m, Element.Frost);
            case TreeArea.Shock: return ElementPositions(m, Element.Storm);
            // Halved reactions: capped at one.
            case TreeArea.Blind: return Math.Min(1, ReactionMatches(m, TreeArea.Steam));
            case TreeArea.Brittle: return Math.Min(1, ReactionMatches(m, TreeArea.Blizzard));
            case TreeArea.Volatile: return Math.Min(1, ReactionMatches(m, TreeArea.Plasma));
            // The generic clusters carry no element; Survival counts double for a support bot.
            case TreeArea.Survival: return theme == BotTheme.Support ? 2 : 1;
            case TreeArea.Arcane:
            case TreeArea.Mobility: return 1;
            default: return 0;
        }
    }

    /// <summary>Whether the member's kit qualifies for a cluster's keystone.</summary>
    internal static bool Eligible(RunPlayer m, TreeArea area) => area switch {
        TreeArea.Fire or TreeArea.Frost or TreeArea.Storm => ElementPositions(m, TreeAreas.ElementOf(area)) >= 2,
        // The remaining clusters need a single kit match.
        TreeArea.Burn => ElementPositions(m, Element.Fire) >= 1,
        TreeArea.Chill => ElementPositions(m, Element.Frost) >= 1,
        TreeArea.Shock => ElementPositions(m, Element.Storm) >= 1,
        TreeArea.Steam or TreeArea.Blizzard => ReactionMatches(m, area) >= 1,
        TreeArea.Blind => ReactionMatches(m, TreeArea.Steam) >= 1,
        TreeArea.Brittle => ReactionMatches(m, TreeArea.Blizzard) >= 1,
        TreeArea.Plasma => ReactionMatches(m, TreeArea.Plasma) >= 1,
        TreeArea.Volatile => ReactionMatches(m, TreeArea.Plasma) >= 1,
        // Generic: every character class is eligible.
        TreeArea.Arcane or TreeArea.Survival or TreeArea.Mobility => true,
        _ => false,
    };

    /// <summary>Learned nodes leading to the cluster -- the run's momentum along it.</summary>
    private static int LearnedIn(SkillTree tree, RunPlayer m, TreeArea cluster) {
        int n = 0;
        foreach (int id in m.Learned) {
            if (TreeAreas.Leads(tree.Get(id).Area, cluster)) n++;
        }
        return n;
    }

    /// <summary>
    /// How well a cluster serves the build: kit backing, the theme's weight for it, and the
    /// learned momentum along it.
    /// </summary>
    internal static int Fit(SkillTree tree, RunPlayer m, BotTheme theme, TreeArea area) {
        return MatchWeight * KitMatches(m, theme, area)
            + ThemeWeight * TreeAreas.Weight(area, theme)
            + LearnedWeight * LearnedIn(tree, m, area);
    }

    /// <summary>
    /// The cluster to invest in among the candidates: the best-fitting one, unless a cluster
    /// already carrying learned nodes (most learned, then best fit) is within
    /// <see cref="LockMargin"/> of it. Hub when no candidate stands.
    /// </summary>
    private static TreeArea Choose(SkillTree tree, RunPlayer m, BotTheme theme, bool[] candidate) {
        // Hub marks "nothing chosen yet" for both trackers, so it must never be a cluster in
        // TreeAreas.Clusters.
        TreeArea best = TreeArea.Hub, coBest = TreeArea.Hub;
        int bestScore = 0, coScore = 0, coLearned = 0;
        foreach (TreeArea area in TreeAreas.Clusters) {
            if (!candidate[(int)area]) continue;
            int score = Fit(tree, m, theme, area), learned = LearnedIn(tree, m, area);
            // Strict greater-than keeps the earlier cluster in Clusters order on a tied score.
            if (best == TreeArea.Hub || score > bestScore) { best = area; bestScore = score; }
            // Only clusters with learned nodes can be the committed one: most learned nodes wins,
            // and on equal learned nodes the higher score wins.
            if (learned > 0 && (coBest == TreeArea.Hub || learned > coLearned || (learned == coLearned && score > coScore))) {
                coBest = area; coScore = score; coLearned = learned;
            }
        }
        // The switch needs a lead of at least LockMargin. With the best at 30 and the committed
        // cluster at 20, 30 < 20 + 12, so the bot stays with the committed cluster.
        return coBest == TreeArea.Hub || bestScore >= coScore + LockMargin ? best : coBest;
    }

    /// <summary>
    /// The keystone-node id the bot is after, or -1 when two keystones are already learned
    /// or no unlearned keystone belongs to an eligible cluster.
    /// </summary>
    internal static int Target(SkillTree tree, RunPlayer m, BotTheme theme) {
        // Indexed by (int)TreeArea; only clusters whose keystone is unlearned and eligible are
        // set.
        bool[] candidate = new bool[MaxArea + 1];
        int keystones = 0;
        bool anyCandidate = false;
        foreach (TreeArea area in TreeAreas.Clusters) {
            SkillNode flag = tree.KeystoneOf(area);
            if (flag == null) continue;
            // Learned keystones only count toward the cap of two and are never candidates again.
            if (m.Learned.Contains(flag.Id)) keystones++;
            else if (Eligible(m, area)) { candidate[(int)area] = true; anyCandidate = true; }
        }
        // Choose is only reached with at least one candidate, so it does not return Hub here.
        if (keystones >= 2 || !anyCandidate) return -1;
        TreeArea chosen = Choose(tree, m, theme, candidate);
        // KeystoneOf is non-null for any chosen cluster, because only clusters with a keystone
        // were marked.
        return chosen == TreeArea.Hub ? -1 : tree.KeystoneOf(chosen)!.Id;
    }

    private static int MaxOf() {
        int max = 0;
        foreach (TreeArea area in TreeAreas.Clusters) max = Math.Max(max, (int)area);
        return max;
    }

    /// <summary>Unlearned, reachable, open to the member's class, and not excluded by a learned node.</summary>
    private static bool Legal(RunState run, RunPlayer member, SkillNode? node) {
        if (node == null || member.Learned.Contains(node.Id)
            || !run.Tree.Reachable(node.Id, member.Learned)
            || (node.ClassOnly != null && node.ClassOnly != member.Class)) return false;
        foreach (int exclusive in node.ExclusiveWith) {
            if (member.Learned.Contains(exclusive)) return false;
        }
        return true;
    }

    /// <summary>
    /// Tallies an element's positions in the member's kit: the character's main element is
    /// one, each spellbook ability of that element one more.
    /// </summary>
    private static int ElementPositions(RunPlayer m, Element element) {
        int n = ClassCatalog.Get(m.Class).Element == element ? 1 : 0;
        foreach (AbilityId id in m.Spellbook) {
            if (AbilityCatalog.Get(id).Element == element) n++;
        }
        return n;
    }

    /// <summary>
    /// A reaction's kit backing: the weaker reagent's element presence, capped at two.
    /// </summary>
    private static int ReactionMatches(RunPlayer m, TreeArea area) {
        (Element ignite, Element reagent) = TreeAreas.PairOf(area);
        // The scarcer element limits the reaction. Fire 3 and Frost 1 gives a presence of 1.
        int presence = Math.Min(ElementPositions(m, ignite), ElementPositions(m, reagent));
        return presence >= 2 ? 2 : presence >= 1 ? 1 : 0;
    }

    /// <summary>
    /// The node to learn next, or null when no point pick is pending or no legal node remains:
    /// a step toward the target keystone, else the best-scoring legal node, with a keystone the
    /// member is not eligible for only as a last resort.
    /// </summary>
    internal static PlayerAction? Learn(RunState run, RunPlayer member, BotTheme theme) {
        // A pending pick that is not a point pick is left to other logic, and so is a member with
        // no points.
        if (member.Points < 1 || Kits.NextPick(member, run.Tree) != PickKind.Point) return null;
        SkillTree tree = run.Tree;
        int target = Target(tree, member, theme);
        if (target >= 0) {
            IReadOnlyList<int> path = tree.PathTo(target, member.Learned);
            // An empty path means no step toward the target is available, and the code falls
            // through to the general pick.
            if (path.Count > 0) {
                SkillNode? next = null;
                int nextScore = 0;
                foreach (SkillNode candidate in tree.Nodes) {
                    if (!Legal(run, member, candidate)) continue;
                    // Only a candidate that shortens the path by exactly one step counts.
                    var learning = new List<int>(member.Learned);
                    // Simulates learning the candidate to see whether it brings the keystone one
                    // node closer.
                    learning.Add(candidate.Id);
                    if (tree.PathTo(target, learning).Count != path.Count - 1) continue;
                    int score = BotDraftPolicy.TreeScore(candidate, member, theme);
                    // Ties go to the lower node id, so the pick does not depend on the order of
                    // tree.Nodes.
                    if (next == null || score > nextScore || (score == nextScore && candidate.Id < next.Id)) {
                        next = candidate;
                        nextScore = score;
                    }
                }
                // When no legal node shortens the path, the general pick below runs instead.
                if (next != null) return PlayerAction.Learn(next.Id);
            }
        }
        // No step toward a target: take the best legal node, keeping ineligible keystones apart.
        SkillNode? fallback = null, fallbackIn = null;
        int fallbackScore = 0, fallbackInScore = 0;
        foreach (SkillNode candidate in tree.Nodes) {
            if (!Legal(run, member, candidate)) continue;
            int score = BotDraftPolicy.TreeScore(candidate, member, theme);
            // Keystones the member is not eligible for are tracked separately. They are taken only
            // when no other legal node exists.
            if (candidate.Kind == NodeKind.Keystone && !Eligible(member, candidate.Area)) {
                if (fallback == null || score > fallbackScore || (score == fallbackScore && candidate.Id < fallback.Id)) {
                    fallback = candidate;
                    fallbackScore = score;
                }
            } else if (fallbackIn == null || score > fallbackInScore
                       || (score == fallbackInScore && candidate.Id < fallbackIn.Id)) {
                fallbackIn = candidate;
                fallbackInScore = score;
            }
        }
        // Prefers any ordinary or eligible node over an ineligible keystone, whatever their
        // scores.
        fallbackIn ??= fallback;
        return fallbackIn != null ? PlayerAction.Learn(fallbackIn.Id) : null;
    }

    /// <summary>
    /// The equip action that fills the bar from the spellbook, or null when nothing is to change:
    /// spells already slotted keep their places, and the first spellbook spell not on the bar goes
    /// to the first slot that is empty or holds a spell outside the book and may take it now.
    /// </summary>
    internal static PlayerAction? Equip(SimWorld world, PlayerState player, RunPlayer record) {
        Span<AbilityId> desired = stackalloc AbilityId[3];
        int count = 0;
        for (int slot = 1; slot < 4; slot++) {
            if (record.Spellbook.Contains(player.Slots[slot])) Add(desired, ref count, player.Slots[slot]);
        }
        foreach (AbilityId ability in record.Spellbook) Add(desired, ref count, ability);
        for (int i = 0; i < count; i++) {
            if (Array.IndexOf(player.Slots, desired[i], 1) > 0) continue;
            for (int slot = 1; slot < 4; slot++) {
                if (player.Slots[slot] != AbilityId.None && record.Spellbook.Contains(player.Slots[slot])) continue;
                if (EquipRules.Blocked(world, player, slot, desired[i]) == null) return PlayerAction.Equip(slot, desired[i]);
            }
        }
        return null;
    }

    /// <summary>Appends an ability unless the buffer is full or already holds it.</summary>
    private static void Add(Span<AbilityId> desired, ref int count, AbilityId ability) {
        // A full buffer drops the ability silently, and a duplicate is ignored.
        if (count == desired.Length) return;
        for (int i = 0; i < count; i++) {
            if (desired[i] == ability) return;
        }
        desired[count++] = ability;
    }

    /// <summary>
    /// The shop action to take, or null to leave: visit first, then the relic offer with the
    /// largest gain that keeps the gold reserve, then the best affordable upgrade, then a
    /// single reroll when some slot holds nothing the theme ranks.
    /// </summary>
    internal static PlayerAction? Shop(RunPlayer member, BotTheme theme) {
        if (!member.ShopVisited) return PlayerAction.VisitShop();
        // The gold floor the bot tries to keep after buying or rerolling.
        const long reserve = 400;
        int best = -1, bestGain = 0;
        for (int i = 0; i < member.RelicOffers.Count; i++) {
            RelicId offered = member.RelicOffers[i];
            if (offered == RelicId.None) continue;
            int slot = (int)RelicCatalog.Get(offered).Slot;
            // A new relic is scored at tier 1 against the equipped one at its current tier, so a
            // high-tier item can outscore a better-ranked offer.
            int gain = Quality(offered, 1, theme) - Quality(member.Equipped[slot], member.Tiers[slot], theme);
            // An empty slot gives nothing back; otherwise the sell-back value for the current tier
            // counts toward the price, and the reserve must be left over after it.
            long giveBack = member.Equipped[slot] == RelicId.None ? 0 : ItemShop.SellBack(member.Tiers[slot]);
            // Only a positive gain qualifies. On equal gains the earlier offer index wins.
            if (gain > bestGain && member.Gold + giveBack >= ItemShop.Invested(1) + reserve) { best = i; bestGain = gain; }
        }
        if (best >= 0) return PlayerAction.BuyRelic(best);
        int upgrade = -1;
        {
            int upgradeGain = 0;
            for (int i = 0; i < member.Equipped.Length; i++) {
                // Empty slots and slots already at tier 3 are never upgraded.
                if (member.Equipped[i] == RelicId.None || member.Tiers[i] >= 3) continue;
                int price = ItemShop.UpgradePrice(member.Tiers[i]);
                int gain = Quality(member.Equipped[i], member.Tiers[i], theme);
                // A non-positive price is skipped. Among the affordable slots, the one with the
                // highest current quality is chosen.
                if (price > 0 && member.Gold >= price && gain > upgradeGain) {
                    upgrade = i;
                    upgradeGain = gain;
                }
            }
        }
        if (upgrade >= 0) return PlayerAction.UpgradeItem((EquipSlot)upgrade);
        bool worthReroll = false;
        RelicId[][] rerollItems = BotDraftPolicy.Items(theme);
        for (int i = 0; i < member.Equipped.Length; i++) {
            RelicId[] ranked = rerollItems[i];
            // A slot counts when the theme ranks some items for it and the equipped item is not
            // among them, which includes an empty slot.
            if (ranked.Length > 0 && Rank(ranked, member.Equipped[i]) < 0) worthReroll = true;
        }
        // Rerolls only when none has been taken yet, and only if the reserve still holds after
        // paying for it.
        if (worthReroll && member.Rerolls == 0 && member.Gold >= ItemShop.RerollPrice(member.Rerolls) + reserve) return PlayerAction.RerollOffers();
        return null;
    }

    /// <summary>
    /// A relic's worth to the theme: a base, thirty per tier, and a bonus for the theme's
    /// top-ranked picks in its slot.
    /// </summary>
    private static int Quality(RelicId item, int tier, BotTheme theme) {
        if (item == RelicId.None) return 0;
        int r = Rank(BotDraftPolicy.Items(theme)[(int)RelicCatalog.Get(item).Slot], item);
        // A tier-1 relic the theme ranks first scores 10 + 30 + 20 = 60; an unranked tier-2 relic
        // scores 70.
        return 10 + tier * 30 + (r >= 0 && r < RankBonus.Length ? RankBonus[r] : 0);
    }

    /// <summary>The item's position in the ranking, or -1 when absent or empty.</summary>
    private static int Rank(RelicId[] ranked, RelicId item) => item == RelicId.None ? -1 : Array.IndexOf(ranked, item);
}
