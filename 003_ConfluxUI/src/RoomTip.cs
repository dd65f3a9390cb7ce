/*
 * Builds the room chip's hover panel once and then refills it from a HudModel.RoomTipData on each
 * Show call. The constructor creates every element up front (a boss row, five reusable modifier
 * rows and a reward footer, in that order) and leaves the panel hidden. Show only toggles display,
 * sets text and icons and switches pip classes, so no elements are created after construction.
 * Icons come from the RunIcons given at construction when there is one, and a box with no sprite
 * is hidden rather than left blank.
 */
using Conflux.Sim;

using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI;

/// <summary>The room chip's hover tip: one entry per stacked Difficulty modifier, with its icon, name, tier
/// pips and effect, plus the boss row and the reward that follows the room.</summary>
public sealed class RoomTip : VisualElement
{
    private readonly RunIcons _icons;
    private readonly VisualElement _rows;
    private readonly VisualElement _bossRow;
    private readonly VisualElement _bossIcon;
    private readonly VisualElement _footer;    // the reward divider + "Then ..." line, hidden with it
    private readonly VisualElement _afterIcon;
    private readonly VisualElement _after;
    private readonly Label _afterText;
    /// <summary>
    /// Five preallocated slots cap how many modifier rows Show can display; any entries in tip.Rows
    /// past the fifth are never shown.
    /// </summary>
    private readonly Row[] _row = new Row[5];  // the Difficulty cap

    public RoomTip(RunIcons icons)
    {
        _icons = icons;
        pickingMode = PickingMode.Ignore;
        AddToClassList("room-tip");

        // The shared sim-pixel frame.
        Kit.Framed(this, ShapeKind.Chamfer);

        style.display = DisplayStyle.None;

        // The Rift Warden row, above the modifier rows, inset against the text column.
        _bossRow = Plain("room-tip-row");
        _bossRow.style.paddingLeft = _bossRow.style.paddingRight = 12;
        _bossIcon = Plain("room-tip-icon", _bossRow);
        Label bossText = Text(_bossRow, "room-tip-name");
        bossText.text = "The Rift Warden";
        bossText.AddToClassList("room-tip-boss");

        // The name centres on the row's cross axis.
        bossText.style.alignSelf = Align.Center;
        // Added before _rows and _footer, so the boss row always sits at the top of the panel.
        Add(_bossRow);

        _rows = Plain("room-tip-rows");
        Add(_rows);
        // Each slot gets its full subtree here: an icon, then a text column holding a head line
        // (name and pips) above the effect line.
        for (int index = 0; index < _row.Length; index++)
        {
            var row = new Row { Root = Plain("room-tip-row") };
            row.Icon = Plain("room-tip-icon");
            row.Root.Add(row.Icon);

            VisualElement text = Plain("room-tip-text");
            row.Root.Add(text);

            VisualElement head = Plain("room-tip-head");
            text.Add(head);
            row.Name = Text(head, "room-tip-name");
            row.Pips = Plain("room-tip-pips");
            head.Add(row.Pips);
            // Every row has five pips; Show lights the first Tier of them through a class rather
            // than adding or removing elements.
            for (int pip = 0; pip < row.Pip.Length; pip++)
            {
                row.Pip[pip] = Plain("room-tip-pip");
                row.Pips.Add(row.Pip[pip]);
            }

            row.Effect = Text(text, "room-tip-effect");
            _rows.Add(row.Root);
            _row[index] = row;
        }

        // The reward divider and its "Then ..." line.
        _footer = Plain("room-tip-foot");
        Add(_footer);
        _after = Plain("room-tip-after", _footer);
        _afterIcon = Plain("room-tip-after-icon");
        _after.Add(_afterIcon);
        _afterText = Text(_after, "room-tip-after-text");
    }

    /// <summary>
    /// Only the display changes, so the rows keep their last text and icons until the next Show
    /// rewrites them.
    /// </summary>
    public void Hide() => style.display = DisplayStyle.None;

    public void Show(HudModel.RoomTipData tip)
    {
        // With two modifier rows in the tip, slots 0 and 1 are filled and shown and slots 2 to 4
        // are hidden without being cleared.
        for (int index = 0; index < _row.Length; index++)
        {
            Row row = _row[index];
            bool has = index < tip.Rows.Length;
            row.Root.style.display = has ? DisplayStyle.Flex : DisplayStyle.None;
            if (has)
            {
                HudModel.RoomTipRow modifier = tip.Rows[index];
                SetIcon(row.Icon, _icons != null ? _icons.For(modifier.Kind) : null);
                row.Name.text = modifier.Name;
                row.Effect.text = modifier.Effect;
                for (int pip = 0; pip < row.Pip.Length; pip++)
                {
                    // A tier of 3 lights pips 0, 1 and 2; a tier of 5 or more lights all five, and
                    // 0 or less lights none.
                    row.Pip[pip].EnableInClassList("room-tip-pip--on", pip < modifier.Tier);
                }
            }
        }

        _rows.style.display = tip.Rows.Length == 0 ? DisplayStyle.None : DisplayStyle.Flex;

        // A battle room's countdown tip has no rows, boss or reward either - an empty panel otherwise.
        EnableInClassList("room-tip--bare", tip.Rows.Length == 0 && !tip.Boss && tip.After == RoomReward.None);
        bool shows = tip.After != RoomReward.None;
        _footer.style.display = shows ? DisplayStyle.Flex : DisplayStyle.None;
        _after.style.display = shows ? DisplayStyle.Flex : DisplayStyle.None;
        if (shows)
        {
            SetIcon(_afterIcon, _icons != null ? _icons.For(tip.After) : null);
            // Every reward other than Shop that reaches this line, Boss included, gets the Rest
            // text.
            _afterText.text = tip.After == RoomReward.Shop ? "Then a Shop" : "Then a Rest";
        }

        _bossRow.style.display = tip.Boss ? DisplayStyle.Flex : DisplayStyle.None;
        if (tip.Boss)
        {
            SetIcon(_bossIcon, _icons != null ? _icons.For(RoomReward.Boss) : null);
        }

        // Made visible only after every part is set, so the panel never shows a half-updated
        // state.
        style.display = DisplayStyle.Flex;
    }

    private static void SetIcon(VisualElement box, Sprite icon)
    {
        // A null sprite hides the box but leaves its earlier background image in place, which the
        // next non-null sprite overwrites.
        box.style.display = icon != null ? DisplayStyle.Flex : DisplayStyle.None;
        if (icon != null)
        {
            box.style.backgroundImage = new StyleBackground(icon);
        }
    }

    #region Text

    /// <summary>
    /// The element is attached only when a parent is passed; callers that pass none add it
    /// themselves.
    /// </summary>
    private static VisualElement Plain(string className, VisualElement parent = null)
    {
        var element = new VisualElement { pickingMode = PickingMode.Ignore };
        element.AddToClassList(className);
        parent?.Add(element);
        return element;
    }

    private static Label Text(VisualElement parent, string className)
    {
        var label = new Label { pickingMode = PickingMode.Ignore };
        label.AddToClassList(className);
        // Effect lines are the only labels that skip the t-num class.
        if (className != "room-tip-effect")
        {
            label.AddToClassList("t-num");
        }

        parent.Add(label);
        return label;
    }

    private sealed class Row
    {
        public VisualElement Root;
        public VisualElement Icon;
        public VisualElement Pips;
        public Label Name;
        public Label Effect;
        public readonly VisualElement[] Pip = new VisualElement[5];
    }

    #endregion
}
