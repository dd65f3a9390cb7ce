using System.Collections.Generic;
using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>
    /// The tags a skill can be described by. A tag on a skill card is how a reader knows, at a glance, what
    /// the skill is <i>made of</i>.
    /// </summary>
    /// <remarks>
    /// The tags are read from the same place the simulation reads them — the catalogues and the build's
    /// resolved stats — so they cannot drift from what the skill actually does in a fight.
    /// </remarks>
    public enum SkillTag
    {
        Basic, Ability, Ultimate, Movement,
        Fire, Frost, Storm,
        Projectile, Burst, Delayed, Channel,
        Duration, Recast, Chain, Pierce, Area, Knockback,
    }

    public static class SkillTags
    {
        /// <summary>
        /// Tags for a catalogue ability, with the fork rule ids already applied so a modified skill shows
        /// what it has <i>become</i>.
        /// </summary>
        public static IReadOnlyList<SkillTag> For(AbilityId id, params RuleId[] forks)
        {
            AbilityDef d = AbilityCatalog.Get(id);
            var tags = new HashSet<SkillTag>();

            // Basic wins over Ultimate: an ability that is some class's basic is tagged Basic even
            // if the ultimate catalogue lists it.
            bool basic = false;
            foreach (ClassDef c in ClassCatalog.All)
            {
                if (c.Basic == id)
                {
                    basic = true;
                }
            }

            bool ultimate = UltimateCatalog.IsUltimate(id);
            // Exactly one type tag is always added, so the list is never empty.
            tags.Add(basic ? SkillTag.Basic : (ultimate ? SkillTag.Ultimate : SkillTag.Ability));

            if (d.Element == Element.Fire)  tags.Add(SkillTag.Fire);
            if (d.Element == Element.Frost) tags.Add(SkillTag.Frost);
            if (d.Element == Element.Storm) tags.Add(SkillTag.Storm);

            if (d.Body == Body.Projectile) tags.Add(SkillTag.Projectile);
            if (d.Body == Body.Burst)      tags.Add(SkillTag.Burst);
            if (d.Body == Body.Beam)       tags.Add(SkillTag.Channel);

            // A projectile's own radius or length does not count as area; only its splash does.
            // Any other body with a radius or length counts.
            if (d.SplashRadius > SimScalar.Zero || (d.Body != Body.Projectile && (d.Radius > SimScalar.Zero || d.Length > SimScalar.Zero)))
            {
                tags.Add(SkillTag.Area);
            }

            // Strikes every tick, or strikes over time, or is the hearth: all of these read as a duration.
            if ((d.HitsOnTicks && d.Body != Body.Beam) || EffectLook.StrikesOverTime(id) || id == AbilityId.CinderOrbit)
            {
                tags.Add(SkillTag.Duration);
            }

            if (d.Delay > SimScalar.Zero)      tags.Add(SkillTag.Delayed);
            if (d.Pierce > 0)                        tags.Add(SkillTag.Pierce);
            if (d.Knockback > SimScalar.Zero)  tags.Add(SkillTag.Knockback);
            if (EffectLook.ChainsOnHit(id))          tags.Add(SkillTag.Chain);

            // Forks are applied after the catalogue tags so they can remove what the base ability
            // had, such as Pierce or Channel.
            foreach (RuleId rule in forks)
            {
                switch (rule)
                {
                    case RuleId.Explosive: tags.Add(SkillTag.Burst); break;
                    case RuleId.Backdraft: tags.Add(SkillTag.Recast); break;
                    case RuleId.Knockback: tags.Add(SkillTag.Knockback); break;
                    case RuleId.ImpactCrater: tags.Add(SkillTag.Duration); break;
                    case RuleId.LingeringFrost: tags.Add(SkillTag.Duration); break;
                    // A split on pierce drops the Pierce tag even though the base ability pierces.
                    case RuleId.Fork: tags.Remove(SkillTag.Pierce); break;

                    // Arriving and splitting turns a beam into a delayed burst, so Channel is
                    // taken away.
                    case RuleId.Thunderlance:
                        tags.Add(SkillTag.Burst);
                        tags.Add(SkillTag.Delayed);
                        tags.Remove(SkillTag.Channel);
                        break;
                }
            }

            // The set has no order of its own, so the result is rebuilt by walking Order; a tag
            // missing from Order would never be shown.
            var list = new List<SkillTag>(tags.Count);
            foreach (SkillTag t in Order)
            {
                if (tags.Contains(t))
                {
                    list.Add(t);
                }
            }
            return list;
        }

        /// <summary>
        /// Tags for an ability as <i>this</i> build has it — the fork rules read from the resolved stat
        /// sheet, so a skill that has been turned into something shows what it has become.
        /// </summary>
        public static IReadOnlyList<SkillTag> For(AbilityId id, StatSheet sheet)
        {
            var forks = new List<RuleId>();
            // A null sheet means no forks, giving the plain catalogue tags.
            if (sheet != null)
            {
                foreach (FacetDef f in FacetCatalog.For(id))
                {
                    // Only rules this ability's facets name are considered, each once; RuleId.None
                    // is skipped.
                    if (f.Rule != RuleId.None && sheet.Has(f.Rule) && !forks.Contains(f.Rule))
                    {
                        forks.Add(f.Rule);
                    }
                }
            }
            return For(id, forks.ToArray());
        }

        /// <summary>
        /// Dash carries only the Movement tag, with no element or behaviour.
        /// </summary>
        public static IReadOnlyList<SkillTag> Dash { get; } = new[] { SkillTag.Movement };

        /// <summary>Render the tags as chips. The row is hidden when there are none.</summary>
        public static void Fill(VisualElement row, IReadOnlyList<SkillTag> tags)
        {
            row.Clear();
            // The row is hidden for a null or empty list; a null list also returns early, so it
            // leaves no chips and no stale ones from an earlier fill.
            row.style.display = tags == null || tags.Count == 0 ? DisplayStyle.None : DisplayStyle.Flex;
            if (tags == null)
            {
                return;
            }

            foreach (SkillTag tag in tags)
            {
                // Chips ignore picking so pointer events pass through to the skill card beneath
                // them.
                var chip = new Label(tag.ToString().ToUpperInvariant()) { pickingMode = PickingMode.Ignore };
                chip.AddToClassList("skill-tag");
                // Only the type and element tags get a modifier class; behaviour tags keep the
                // plain skill-tag style.
                switch (tag)
                {
                    case SkillTag.Basic:
                    case SkillTag.Ability:
                    case SkillTag.Ultimate:
                    case SkillTag.Movement:
                        chip.AddToClassList("skill-tag--type");
                        break;
                    case SkillTag.Fire: chip.AddToClassList("skill-tag--fire"); break;
                    case SkillTag.Frost: chip.AddToClassList("skill-tag--frost"); break;
                    case SkillTag.Storm: chip.AddToClassList("skill-tag--storm"); break;
                }
                row.Add(chip);
            }
        }

        /// <remarks>
        /// The order the tags read in on a card: the type and the element first, and after them what the
        /// skill does in a fight.
        /// </remarks>
        public static readonly SkillTag[] Order =
        {
            SkillTag.Basic, SkillTag.Ability, SkillTag.Ultimate, SkillTag.Movement,
            SkillTag.Fire, SkillTag.Frost, SkillTag.Storm,
            SkillTag.Projectile, SkillTag.Burst, SkillTag.Delayed, SkillTag.Channel,
            SkillTag.Duration, SkillTag.Recast, SkillTag.Chain, SkillTag.Pierce, SkillTag.Area, SkillTag.Knockback,
        };
    }
}
