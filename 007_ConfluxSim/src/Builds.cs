using System;
using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>
/// Turns what a member has learned into the number every system reads.
///
/// Composition, not rollback: the sheet is rebuilt from the recipe whenever it changes, and nothing ever
/// subtracts.
/// </summary>
public static class Builds
{
    /// <summary>
    /// A member's sheet composed from learned skill nodes, facets held at a tier, might stacks and equipped
    /// relic tiers.
    /// </summary>
    public static StatSheet Compose(SkillTree tree, RunPlayer member)
    {
        List<Modifier> modifiers = new();
        List<RuleId> rules = new();
        // A learned node missing from the tree is skipped and adds neither modifiers nor a rule.
        foreach (int nodeId in member.Learned)
        {
            SkillNode node = tree.Get(nodeId);
            if (node == null)
                continue;
            modifiers.AddRange(node.Modifiers);
            rules.Add(node.Rule);
        }

        // A facet adds its rule only while held at tier 1 or higher; an empty slot or tier 0 adds
        // nothing.
        for (int i = 0; i < member.Facets.Length; i++)
            if (member.Facets[i] != FacetId.None && member.FacetTiers[i] > 0)
                rules.Add(FacetCatalog.Get(member.Facets[i]).Rule);

        if (member.MightStacks > 0)
            modifiers.Add(Modifier.More(StatId.Damage, SimScalar.One + member.MightStacks * Tuning.MightPerStack));

        for (int i = 0; i < member.Equipped.Length; i++)
        {
            // A tier below 1 means the relic is not yet active.
            if (member.Equipped[i] == RelicId.None || member.Tiers[i] < 1)
                continue;
            TierDef tier = RelicCatalog.Get(member.Equipped[i]).Tier(member.Tiers[i]);
            modifiers.AddRange(tier.Modifiers);
            rules.Add(tier.Rule);
        }
        return new StatSheet(modifiers, rules);
    }

    /// <summary>The numbers bought with the member's <em>own</em> levels: health and the heart ladder.</summary>
    internal static void Refresh(SimWorld world, RunPlayer member)
    {
        // The sheet is rebuilt from the tree first, so the dash and health reads below use the new
        // recipe.
        member.Sheet = Compose(world.Run.Tree, member);
        PlayerState hero = world.FindPlayer(member.PlayerId);
        if (hero == null)
            return;
        // Held charges are clamped down to the rebuilt ceiling.
        int maxCharges = MaxDashCharges(member.Sheet);
        if (hero.DashCharges > maxCharges)
            hero.DashCharges = maxCharges;

        // The base health is PlayerHealth + HeartsBought * HeartHealth + (Level - 1) *
        // LevelHealth, and the sheet may then modify it.
        SimScalar max = member.Sheet.Value(StatId.MaxHealth,
            Tuning.PlayerHealth + member.HeartsBought * Tuning.HeartHealth + (member.Level - 1) * Tuning.LevelHealth);
        if (max == hero.MaxHealth)
            return;

        // Changing the cap keeps the same health ratio: a bigger heart is not a free potion.
        hero.Health = SimMath.MultiplyDivide(hero.Health, max, hero.MaxHealth);
        hero.MaxHealth = max;
    }

    /// <summary>
    /// Ceiling on simultaneous dash charges: two, plus the sheet's <c>DashCharges</c> bonus rounded to the
    /// nearest whole charge.
    /// </summary>
    internal static int MaxDashCharges(StatSheet sheet) =>
        2 + (int)SimMath.Round(sheet.Value(StatId.DashCharges, 0), MidpointRounding.ToEven);

    /// <summary>
    /// A member's composed sheet for read sites that hold a world and not the member - projections, the UI
    /// hand, the renderer. A player without a run member reads the neutral sheet.
    /// </summary>
    public static StatSheet SheetFor(SimWorld world, int playerId) =>
        world.Run?.For(playerId) is RunPlayer member ? member.Sheet : StatSheet.Neutral;

    /// <summary>
    /// The ceiling a hero's charges refill toward, on the composed sheet. A kit that never reads
    /// <c>DashCharges</c> resolves to <c>2 + 0</c> here.
    /// </summary>
    public static int DashCharges(SimWorld world, int playerId) =>
        MaxDashCharges(SheetFor(world, playerId));

    /// <summary>
    /// How long one dash charge takes to come back, on the composed sheet. Unpicked: the flat
    /// <c>DashRecharge</c>.
    /// </summary>
    public static SimScalar DashRechargeSeconds(SimWorld world, int playerId) =>
        SheetFor(world, playerId).Time(StatId.DashRecharge, Tuning.DashRecharge);

    /// <summary>
    /// Live recharge length for a hero slot, read from <see cref="CastingSystem.CooldownOf"/>; zero for an
    /// empty slot.
    /// </summary>
    public static SimScalar CooldownSeconds(SimWorld world, PlayerState player, int slot)
    {
        // slot must be a valid index into player.Slots.
        AbilityId id = player.Slots[slot];
        return id == AbilityId.None
            ? SimScalar.Zero
            : CastingSystem.CooldownOf(world, player, AbilityCatalog.Get(id), slot);
    }
}
