using System;
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>
    /// The Equipment Rack — one column per equipment slot, each item offered in
    /// three tiers. The rack is built from the rows the model reports for the
    /// player, so a new item or tier shows up without the screen learning a
    /// single rule. On touch devices one slot is shown at a time behind tabs.
    /// </summary>
    public sealed class RackScreen : ScreenPanel
    {
        private readonly RunIcons _icons;
        private readonly VisualElement _columns;
        private readonly KitButton[] _categories = new KitButton[4];
        private EquipSlot _category;
        private readonly VisualElement _tabs;
        private readonly VisualElement _touchLoadout;
        private readonly ScrollView _scroll;
        private readonly KitButton _close;
        private bool? _touch;
        private IReadOnlyList<RackSlot> _rows = Array.Empty<RackSlot>();
        private RunPlayer _member;

        // Rebuilding the rack destroys the card under the cursor and the tier button with it,
        // taking the tooltip down too. What actually changes the rack is an equipped item or a
        // tier, so that is the only thing compared.
        private int[] _seenItems;
        private int[] _seenTiers;

        public event Action CloseRequested;
        public event Action<PlayerAction> Act;

        private readonly SkillTooltip _tip;
        private VisualElement _tipAnchor;
        private readonly List<(VisualElement Target, RackSlot Row, RackItem Item, int Tier)> _hovers =
            new List<(VisualElement, RackSlot, RackItem, int)>();
        private Vector2 _pointer;

        public RackScreen(RunIcons icons) : base("Equipment Rack")
        {
            _icons = icons;
            AddToClassList("rack-screen");
            Corner.text = "practice";
            _columns = Child(Body, "eq-slots");
            _tabs = Child(Body, "eq-touch-tabs");
            for (int index = 0; index < 4; index++)
            {
                var slot = (EquipSlot)index;
                var button = Kit.Button(BuildText.SlotName(slot), () =>
                {
                    if (_category == slot) return;
                    _category = slot;
                    // Clearing the seen record makes the next Show rebuild even though the loadout
                    // is unchanged. Only the visible slot differs.
                    _seenItems = null;
                    _scroll.scrollOffset = Vector2.zero;
                    if (_member != null) Show(_member);
                });
                button.name = "mobile-rack-category-" + index;
                _tabs.Add(button);
                _categories[index] = button;
            }
            _touchLoadout = Child(Body, "rack-touch-loadout");
            _scroll = new ScrollView(ScrollViewMode.Vertical);
            _scroll.AddToClassList("practice-scroll");
            Body.Add(_scroll);
            _close = Kit.Button("Close", () => CloseRequested?.Invoke());
            _close.name = "mobile-rack-close";
            _close.AddToClassList("practice-close");
            Title.parent.Add(_close);
            TouchHint = "Choose a tier to equip · Scroll for more items";
            ConfigureTouch();
            CanChoose(false);

            _tip = new SkillTooltip();
            // The tip is placed by hand against the live layout, so the stylesheet's own
            // offset and margin are cleared.
            _tip.style.translate = new StyleTranslate(new Translate(0, 0));
            _tip.style.marginTop = 0;
            _tip.RegisterCallback<GeometryChangedEvent>(_ => PlaceTip());
            Add(_tip);

            RegisterCallback<DetachFromPanelEvent>(_ => HideTip());
            // TrickleDown records the pointer before any child handles the move. ReshowTip needs
            // that position because recreated cards never get their own PointerEnter.
            RegisterCallback<PointerMoveEvent>(e => _pointer = e.position, TrickleDown.TrickleDown);
        }

        public SkillTooltip Tip => _tip;

        /// <summary>
        /// Describe an item. Anchored to the hovered element's own rectangle —
        /// a tooltip pinned to the panel would cover the button being read.
        /// </summary>
        public void ShowTip(RackSlot row, RackItem item, int tier, VisualElement anchor)
        {
            // Touch does not hover. The detail belongs in the tile's own words, where it can
            // wrap instead of running offscreen in a width the panel will never give it.
            if (MobileInputMode.Enabled) return;
            _tipAnchor = anchor;
            _tip.ShowItem(item.Name + " " + BuildText.TierName(tier), BuildText.SlotName(row.Slot),
                          BuildText.Item(item.Item, tier));
            PlaceTip();
        }

        public void HideTip()
        {
            _tipAnchor = null;
            _tip.Hide();
        }

        private void PlaceTip()
        {
            if (_tipAnchor == null || _tip.style.display.value == DisplayStyle.None) return;
            Rect size = _tip.layout;
            // NaN means the tip or this panel has not been laid out yet. The GeometryChangedEvent
            // registered in the constructor calls back here once a size exists.
            if (float.IsNaN(size.height) || float.IsNaN(layout.width)) return;
            Rect anchor = _tipAnchor.worldBound;
            // World space to this panel.
            Vector2 origin = this.WorldToLocal(new Vector2(anchor.x, anchor.y));
            // The tip is centred on the anchor and kept 8px inside both edges. Max(8, ...) keeps
            // the upper bound at or above the lower when the tip is wider than the panel, so Clamp
            // still pins it to the left margin.
            float left = Mathf.Clamp(origin.x + anchor.width * 0.5f - size.width * 0.5f,
                                     8f, Mathf.Max(8f, layout.width - size.width - 8f));
            // The tip prefers to sit 8px above the anchor. If that runs past the top margin it
            // flips to 8px below, and it is then held off the bottom edge.
            float top = origin.y - size.height - 8f;
            if (top < 8f) top = origin.y + anchor.height + 8f;
            top = Mathf.Min(top, Mathf.Max(8f, layout.height - size.height - 8f));
            _tip.style.left = left;
            _tip.style.top = top;
        }

        private void HoverTip(VisualElement target, RackSlot row, RackItem item, int tier,
                              VisualElement card = null)
        {
            _hovers.Add((target, row, item, tier));
            // Describe the item being hovered, owned or not: a plainer loadout
            // is still worth reading about.
            target.RegisterCallback<PointerEnterEvent>(
                _ => ShowTip(row, item, tier > 0 ? tier : Mathf.Max(1, item.Tier), target));
            // Two hovers stack: the tier button sits inside its item's card. Leaving the button for
            // that card hands the tip to the card rather than tearing it down under a live pointer.
            target.RegisterCallback<PointerLeaveEvent>(e =>
            {
                if (_tipAnchor != target && (_tipAnchor == null || !target.Contains(_tipAnchor))) return;
                // The card's bounds are tested by hand because the pointer is still over the card
                // when the button's leave arrives. Handing the tip to the card reverts to the
                // owned tier, or tier 1 when nothing is owned.
                bool overCard = card != null
                    && e.position.x >= card.worldBound.xMin && e.position.x <= card.worldBound.xMax
                    && e.position.y >= card.worldBound.yMin && e.position.y <= card.worldBound.yMax;
                if (overCard) ShowTip(row, item, Mathf.Max(1, item.Tier), card);
                else HideTip();
            });
        }

        /// <summary>The tier buttons, for a host that wants to find one.</summary>
        public IReadOnlyList<KitButton> TierButtons => _tierButtons;
        private readonly List<KitButton> _tierButtons = new List<KitButton>();

        public KitButton ClearButton(EquipSlot slot) => _clearButtons[(int)slot];
        private readonly KitButton[] _clearButtons = new KitButton[4];

        public void Show(RunPlayer member)
        {
            _member = member;
            ConfigureTouch();

            // Rebuild only when an equipped item or a tier has changed.
            bool equippedChanged = _seenItems == null || _seenItems.Length != member.Equipped.Length;
            if (!equippedChanged)
            {
                for (int index = 0; index < member.Equipped.Length && !equippedChanged; index++)
                    equippedChanged = _seenItems[index] != (int)member.Equipped[index]
                        || _seenTiers[index] != member.Tiers[index];
            }
            if (!equippedChanged) return;

            if (_seenItems == null || _seenItems.Length != member.Equipped.Length)
            {
                _seenItems = new int[member.Equipped.Length];
                _seenTiers = new int[member.Equipped.Length];
            }
            for (int index = 0; index < member.Equipped.Length; index++)
            {
                _seenItems[index] = (int)member.Equipped[index];
                _seenTiers[index] = member.Tiers[index];
            }

            _rows = RackModel.Rows(member);
            bool tipWasVisible = _tipAnchor != null;
            HideTip();
            _hovers.Clear();
            _columns.Clear();
            _touchLoadout.Clear();
            _tierButtons.Clear();
            // On touch only the selected slot is built, so the other slots' ClearButton returns
            // null rather than a button from an earlier build.
            for (int index = 0; index < _clearButtons.Length; index++) _clearButtons[index] = null;
            foreach (var row in _rows)
            {
                // On touch only the selected category's column is built. The tabs decide which
                // slot that is.
                if (MobileInputMode.Enabled && row.Slot != _category) continue;
                BuildColumn(row);
            }
            CanChoose(false);
            // The tip is shown again only after a delay, so the rebuilt cards have a laid-out
            // worldBound to test the pointer against. Right after Clear their bounds are not yet
            // valid.
            if (tipWasVisible) schedule.Execute(ReshowTip).ExecuteLater(50);
        }

        private void ConfigureTouch()
        {
            bool touch = MobileInputMode.Enabled;
            if (_touch == touch) return;
            _touch = touch;
            // A mode flip changes the layout of every card, so the next Show must rebuild
            // regardless of the loadout.
            _seenItems = null;
            EnableInClassList("practice-touch", touch);
            _tabs.style.display = _touchLoadout.style.display =
                _scroll.style.display = _close.style.display =
                touch ? DisplayStyle.Flex : DisplayStyle.None;
            // The columns move between the body, on desktop, and the scroll view, on touch. They
            // are detached first so they never have two parents.
            _columns.RemoveFromHierarchy();
            if (touch) _scroll.Add(_columns);
            else Body.Insert(0, _columns);
        }

        // A list rebuild recreates every card under a still-open tip, and Unity does not send
        // the PointerEnter those cards would need. Showing the tip again from the newly hovered
        // card keeps the description and its placement honest.
        private void ReshowTip()
        {
            if (_tipAnchor != null) return;
            // The walk runs backwards because each tier button is registered after its card. A
            // pointer over a button therefore finds the button before the card that encloses it.
            for (int index = _hovers.Count - 1; index >= 0; index--)
            {
                var hovered = _hovers[index];
                if (!hovered.Item1.worldBound.Contains(_pointer)) continue;
                ShowTip(hovered.Item2, hovered.Item3,
                        hovered.Item4 > 0 ? hovered.Item4 : Mathf.Max(1, hovered.Item3.Tier),
                        hovered.Item1);
                return;
            }
        }

        public void Press(PlayerAction action) => Act?.Invoke(action);

        private void BuildColumn(RackSlot row)
        {
            for (int index = 0; index < _categories.Length; index++)
                _categories[index].EnableInClassList("eq-category--selected", index == (int)_category);
            var column = Child(_columns, "eq-slot");
            if (!MobileInputMode.Enabled)
            {
                var heading = new VisualElement { pickingMode = PickingMode.Ignore };
                heading.AddToClassList("eq-label");
                column.Add(heading);
                Text(heading, "eq-label-text", BuildText.SlotName(row.Slot).ToUpperInvariant()).pickingMode = PickingMode.Ignore;
                Child(heading, "eq-label-line").pickingMode = PickingMode.Ignore;
            }
            foreach (var item in row.Items) BuildItem(column, row, item);
            var clear = Kit.Button("Clear " + BuildText.SlotName(row.Slot), () =>
            {
                // CanClear is checked again at press time, because the button's enabled state is
                // set only when the column is built.
                if (row.CanClear) Press(row.Clear);
            });
            clear.AddToClassList("rack-clear");
            clear.SetEnabled(row.CanClear);
            if (MobileInputMode.Enabled)
            {
                string equipped = "Empty slot";
                foreach (var occupant in row.Items)
                {
                    // The first item with a non-zero tier is taken as the slot's occupant. With
                    // none, the label stays "Empty slot".
                    if (occupant.Tier == 0) continue;
                    equipped = "Equipped · " + occupant.Name + " " + BuildText.TierName(occupant.Tier);
                    break;
                }
                _touchLoadout.Add(Kit.Text("rack-touch-equipped", equipped));
                _touchLoadout.Add(clear);
            }
            else
            {
                column.Add(clear);
            }
            _clearButtons[(int)row.Slot] = clear;
        }

        private void BuildItem(VisualElement column, RackSlot row, RackItem item)
        {
            var card = Kit.Card("eq-card");
            card.AddToClassList("rack-card");
            card.AddToClassList(item.Tier > 0 ? "eq-card--owned" : "eq-card--offer");
            column.Add(card);
            HoverTip(card, row, item, 0);

            var top = Child(card, "eq-top");
            top.AddToClassList("rack-top");
            top.pickingMode = PickingMode.Ignore;
            var frame = Child(top, "eq-icon-frame");
            frame.AddToClassList("rack-icon-frame");
            frame.pickingMode = PickingMode.Ignore;
            Icon(frame, "eq-icon", _icons != null ? _icons.For(item.Item) : null).AddToClassList("rack-icon");
            var words = Child(top, "eq-words");
            words.pickingMode = PickingMode.Ignore;
            Text(words, "eq-name", item.Name).pickingMode = PickingMode.Ignore;
            if (MobileInputMode.Enabled)
            {
                var pipRow = Child(words, "eq-pips");
                pipRow.pickingMode = PickingMode.Ignore;
                for (int pip = 1; pip <= 3; pip++)
                {
                    var element = Child(pipRow, "eq-pip");
                    element.pickingMode = PickingMode.Ignore;
                    element.EnableInClassList("eq-pip--on", pip <= item.Tier);
                }
                // Touch has no hover tip, so the description is written into the card itself. An
                // unowned item is described at tier 1.
                Text(card, "rack-description", BuildText.Item(item.Item, Mathf.Max(1, item.Tier)));
            }
            else if (item.Tier > 0)
            {
                Text(words, "rack-equipped", "Equipped").pickingMode = PickingMode.Ignore;
            }

            var tiers = Child(card, "rack-tiers");
            for (int tier = 1; tier <= 3; tier++)
            {
                // Set is indexed by tier minus one, so each item must offer exactly three actions,
                // one per tier.
                var action = item.Set[tier - 1];
                bool mine = tier == item.Tier;
                string label = BuildText.TierName(tier);
                if (MobileInputMode.Enabled) label = (mine ? "Equipped " : "Equip ") + label;
                var button = Kit.Button(label, () => Press(action));
                button.AddToClassList("rack-tier");
                button.EnableInClassList("k-button--main", mine);
                tiers.Add(button);
                HoverTip(button, row, item, tier, card);
                _tierButtons.Add(button);
            }
        }
    }
}
