using System.Collections.Generic;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
/// <summary>
/// The skill tree's tooltip: a node's name, tier line, text and price with the guidance for what a
/// click does, a warning and a lock note; for a dock slot the skill card's tags, cooldown row, facet
/// segment, icon and held facets; and, under a start node, the skills it grants.
/// </summary>
public sealed class TreeTooltip : VisualElement
{
    readonly Label _name, _tier, _body, _extra, _price, _cooldown, _guide, _warning, _lock;
    readonly Image _icon;
    readonly VisualElement _tags, _facets, _skills;

    public TreeTooltip()
    {
        // Like the skill card, the tooltip never takes the pointer from the node beneath it.
        pickingMode = PickingMode.Ignore;
        AddToClassList("tree-tooltip");
        var frame = Kit.Tooltip();
        Add(frame);
        var heading = new VisualElement { pickingMode = PickingMode.Ignore };
        heading.AddToClassList("ultimate-tip-heading");
        _icon = new Image { pickingMode = PickingMode.Ignore };
        _icon.AddToClassList("ultimate-tip-icon");
        _icon.style.display = DisplayStyle.None;
        heading.Add(_icon);
        _name = Kit.Text("k-title", string.Empty);
        _name.AddToClassList("t-display");
        _name.AddToClassList("tree-tip-name");
        heading.Add(_name);
        frame.Add(heading);
        _tier = Kit.Text("k-muted", string.Empty);
        _tier.AddToClassList("tree-tip-tier");
        frame.Add(_tier);
        _tags = new VisualElement { pickingMode = PickingMode.Ignore };
        _tags.AddToClassList("skill-tags");
        frame.Add(_tags);
        _body = Kit.Text("k-body", string.Empty);
        frame.Add(_body);
        _extra = Kit.Text("k-body", string.Empty);
        frame.Add(_extra);
        _facets = SkillTooltip.FacetList();
        frame.Add(_facets);
        _skills = new VisualElement { pickingMode = PickingMode.Ignore };
        _skills.AddToClassList("tree-tip-skills");
        frame.Add(_skills);
        _price = Kit.Text("k-muted", string.Empty);
        _price.AddToClassList("tree-tip-price");
        frame.Add(_price);
        _cooldown = Kit.Text("k-muted", string.Empty);
        _cooldown.AddToClassList("t-num");
        frame.Add(_cooldown);
        _guide = Kit.Text("k-muted", string.Empty);
        _guide.AddToClassList("tree-tip-guide");
        frame.Add(_guide);
        _warning = Kit.Text("k-warning", string.Empty);
        frame.Add(_warning);
        _lock = Kit.Text("k-warning", string.Empty);
        _lock.AddToClassList("tree-tip-lock");
        frame.Add(_lock);
        style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Fills and shows the tooltip. Every line left null or empty is hidden; the skills a start node
    /// grants and the held facets are cleared, for AddSkill and ShowFacets to add after this call.
    /// An icon size of zero keeps the icon's styled size.
    /// </summary>
    public void Show(string name, string tier, string text, string price, string guide, string warning,
        Vector2 iconSize, string lockNote, string cooldown = null, IReadOnlyList<SkillTag> tags = null,
        string segment = null, Sprite icon = null)
    {
        SkillTooltip.FillFacets(_facets, null);
        _skills.Clear();
        _skills.style.display = DisplayStyle.None;
        _icon.sprite = icon;
        _icon.style.display = icon != null ? DisplayStyle.Flex : DisplayStyle.None;
        if (iconSize.x > 0f && iconSize.y > 0f)
        {
            _icon.style.width = iconSize.x;
            _icon.style.height = iconSize.y;
        }
        _name.text = name;
        SkillTags.Fill(_tags, tags);
        Line(_tier, tier);
        Line(_body, text);
        Line(_extra, segment);
        Line(_price, string.IsNullOrEmpty(price) ? null : "Price: " + price);
        Line(_cooldown, cooldown);
        Line(_guide, guide);
        Line(_warning, warning);
        Line(_lock, lockNote);
        style.display = DisplayStyle.Flex;
    }

    /// <summary>One skill under the text: its icon, name and key, then what it does.</summary>
    public void AddSkill(string name, string key, SkillDescription description, Sprite icon)
    {
        var row = new VisualElement { pickingMode = PickingMode.Ignore };
        row.AddToClassList("tree-tip-skill");
        var heading = new VisualElement { pickingMode = PickingMode.Ignore };
        heading.AddToClassList("skill-tip-facet-heading");
        if (icon != null)
        {
            var image = new Image { sprite = icon, pickingMode = PickingMode.Ignore };
            image.AddToClassList("tree-tip-skill-icon");
            heading.Add(image);
        }
        heading.Add(Kit.Text("skill-tip-facet-name", name));
        if (!string.IsNullOrEmpty(key)) heading.Add(Kit.Text("skill-tip-facet-tier", key));
        row.Add(heading);
        row.Add(Kit.Text("k-body", description.Text));
        _skills.Add(row);
        _skills.style.display = DisplayStyle.Flex;
    }

    /// <summary>The facets the member holds on this ability, under the card.</summary>
    public void ShowFacets(RunPlayer member, AbilityId ability, StatSheet sheet, int slot)
        => SkillTooltip.FillFacets(_facets, member, ability, sheet, slot);

    public void Hide() => style.display = DisplayStyle.None;

    static void Line(Label label, string text)
    {
        label.text = text ?? string.Empty;
        label.style.display = string.IsNullOrEmpty(text) ? DisplayStyle.None : DisplayStyle.Flex;
    }
}
}
