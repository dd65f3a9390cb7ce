/*
 * Builds and refills a hover tooltip for ability-bar skills, the ultimate, the dash, gear items
 * and empty slots. The constructor lays out one fixed stack of sections under a frame and leaves
 * the tooltip hidden. Each Show method rewrites every section and makes the tooltip visible, and
 * Hide turns it off again. Skill views go through Fill, which derives the keyword line from the
 * description text and hides any section whose text is empty. The held-facet block is rebuilt
 * separately by the static FillFacets, which other views can reuse with their own container from
 * FacetList.
 */
using System.Collections.Generic;
using Conflux.Sim;
using Conflux.Game;
using Conflux.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
public sealed class SkillTooltip : VisualElement
{
    /// <summary>
    /// One label per section, stacked in the order they are added to the frame; Show calls rewrite
    /// their text rather than rebuilding them.
    /// </summary>
    readonly Label _name, _body, _extra, _keywords, _cooldown;
    readonly Image _icon;
    readonly VisualElement _tags, _facets;

    public SkillTooltip()
    {
        // Ignored by picking, so the tooltip itself takes no pointer events away from what sits
        // underneath it.
        pickingMode = PickingMode.Ignore;
        AddToClassList("hud-skill-tip");
        var frame = Kit.Tooltip();
        Add(frame);
        _name = Kit.Text("k-title", string.Empty);
        _name.AddToClassList("t-display");
        _name.AddToClassList("hud-skill-tip-name");
        var heading = new VisualElement { pickingMode = PickingMode.Ignore };
        heading.AddToClassList("ultimate-tip-heading");
        _icon = new Image { pickingMode = PickingMode.Ignore };
        _icon.AddToClassList("ultimate-tip-icon");
        // Starts hidden; only SetIcon with a non-null sprite shows it, and only ShowUltimate
        // passes a caller's sprite through.
        _icon.style.display = DisplayStyle.None;
        heading.Add(_icon);
        heading.Add(_name);
        frame.Add(heading);
        _tags = new VisualElement { pickingMode = PickingMode.Ignore };
        _tags.AddToClassList("skill-tags");
        frame.Add(_tags);
        _body = Kit.Text("k-body", string.Empty);
        _body.AddToClassList("hud-skill-tip-body");
        frame.Add(_body);
        _extra = Kit.Text("k-body", string.Empty);
        _extra.AddToClassList("hud-skill-tip-body");
        frame.Add(_extra);
        _facets = FacetList();
        frame.Add(_facets);
        _keywords = Kit.Text("k-muted", string.Empty);
        _keywords.AddToClassList("hud-skill-tip-body");
        frame.Add(_keywords);
        _cooldown = Kit.Text("k-muted", string.Empty);
        _cooldown.AddToClassList("t-num");
        _cooldown.AddToClassList("hud-skill-tip-cooldown");
        frame.Add(_cooldown);
        style.display = DisplayStyle.None;
    }

    public Label Body => _body;
    public Label Keywords => _keywords;

    public void ShowAbility(AbilityId id, int slot, StatSheet sheet, SkillTree tree, int comboPercent = 0, RunPlayer member = null,
        Element boltElement = Element.None)
    {
        // The element comes from the member's class when a member is given; otherwise the caller's
        // boltElement is used, which defaults to None.
        var element = member != null ? ClassCatalog.Get(member.Class).Element : boltElement;
        Fill(BuildText.AbilityName(id), SkillTags.For(id, sheet), SkillText.Ability(id, sheet, slot, element), string.Empty,
            SkillText.CooldownRow(id, sheet, slot, comboPercent, element), sheet);
        // Must run after Fill: Fill rebuilds the facet list with no member, so calling this first
        // would get its rows replaced.
        FillFacets(_facets, member, id, sheet, slot);
    }

    /// The container for the held-facet rows.
    internal static VisualElement FacetList()
    {
        var holder = new VisualElement { pickingMode = PickingMode.Ignore };
        holder.AddToClassList("skill-tip-facets");
        return holder;
    }

    /// Rebuild the held-facet rows: each names the facet, its tier and what it does to this skill.
    /// The list hides itself when there is nothing to show.
    internal static void FillFacets(VisualElement list, RunPlayer member = null, AbilityId id = AbilityId.None, StatSheet sheet = null, int slot = -1)
    {
        list.Clear();
        // Rows are rebuilt from scratch; childCount is zero only while the first row is built, so
        // every later row gets the following modifier class.
        foreach (var (facet, tier, text) in SkillText.HeldFacets(member, id, sheet, slot))
        {
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.EnableInClassList("skill-tip-facet--following", list.childCount > 0);
            var heading = new VisualElement { pickingMode = PickingMode.Ignore };
            heading.AddToClassList("skill-tip-facet-heading");
            heading.Add(Kit.Text("skill-tip-facet-name", CardText.FacetName(facet)));
            heading.Add(Kit.Text("skill-tip-facet-tier", "Tier " + BuildText.TierName(tier)));
            row.Add(heading);
            row.Add(Kit.Text("k-body", text));
            list.Add(row);
        }
        // With no rows the whole block collapses and takes no space in the tooltip.
        list.style.display = list.childCount == 0 ? DisplayStyle.None : DisplayStyle.Flex;
    }

    /// The ultimate: its description, its facet segment, and an optional icon and row.
    public void ShowUltimate(AbilityId id, StatSheet sheet, int facet = 0, Sprite icon = null, string row = null, int tier = 1)
        => Fill(BuildText.AbilityName(id), SkillTags.For(id, sheet), SkillText.Ability(id, sheet),
            SkillText.UltimateFacetSegment(id, facet, sheet, tier), row ?? SkillText.UltimateRow(), sheet, icon);

    /// <summary>
    /// The body carries the caller's text and each optional section is hidden; their old text stays
    /// but is not displayed.
    /// </summary>
    public void ShowEmpty(string text)
    {
        FillFacets(_facets, null);
        SetIcon(null);
        _name.text = "Empty";
        _tags.Clear();
        _body.text = text;
        _extra.style.display = DisplayStyle.None;
        _keywords.style.display = DisplayStyle.None;
        _cooldown.style.display = DisplayStyle.None;
        style.display = DisplayStyle.Flex;
    }

    /// <summary>
    /// The dash has fixed tags and no extra segment; its charge row fills the cooldown slot.
    /// </summary>
    public void ShowDash(StatSheet sheet, int charges)
        => Fill("Dash", SkillTags.Dash, SkillText.Dash(sheet), string.Empty, SkillText.DashRow(sheet, charges), sheet);

    /// A gear item: its name and tier, its slot as the only tag, and its text. No facets, keywords or cooldown.
    public void ShowItem(string nameAndTier, string slot, string text)
    {
        // Same resets as ShowEmpty, except the tag row holds the slot text as a single muted
        // label.
        FillFacets(_facets, null);
        SetIcon(null);
        _name.text = nameAndTier;
        _tags.Clear();
        _tags.Add(Kit.Text("k-muted", slot));
        _body.text = text;
        _extra.style.display = DisplayStyle.None;
        _keywords.style.display = DisplayStyle.None;
        _cooldown.style.display = DisplayStyle.None;
        style.display = DisplayStyle.Flex;
    }

    /// <summary>
    /// Only hides; section text stays until the next Show call overwrites it.
    /// </summary>
    public void Hide() => style.display = DisplayStyle.None;

    void SetIcon(Sprite icon)
    {
        _icon.sprite = icon;
        _icon.style.display = icon != null ? DisplayStyle.Flex : DisplayStyle.None;
    }

    /// <summary>
    /// Shared path for ability, ultimate and dash views. Facets are reset and the icon set first,
    /// then each text section is written and shown only when non-empty; the keyword line is
    /// computed from the body text and sheet rather than passed in.
    /// </summary>
    void Fill(string name, IReadOnlyList<SkillTag> tags, SkillDescription description, string extra, string cooldown,
        StatSheet sheet, Sprite icon = null)
    {
        FillFacets(_facets, null);
        SetIcon(icon);
        _name.text = name;
        SkillTags.Fill(_tags, tags);
        _body.text = description.Text;
        _extra.text = extra;
        _extra.style.display = string.IsNullOrEmpty(extra) ? DisplayStyle.None : DisplayStyle.Flex;
        _keywords.text = SkillText.StatusKeywords(description.Text, sheet);
        _keywords.style.display = string.IsNullOrEmpty(_keywords.text) ? DisplayStyle.None : DisplayStyle.Flex;
        _cooldown.text = cooldown;
        _cooldown.style.display = string.IsNullOrEmpty(cooldown) ? DisplayStyle.None : DisplayStyle.Flex;
        style.display = DisplayStyle.Flex;
    }
}
}
