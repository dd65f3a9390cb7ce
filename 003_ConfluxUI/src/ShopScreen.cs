using System;
using System.Collections.Generic;
using System.Globalization;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>
    /// The equipment shop. Each slot gets a column: the owned item, with its upgrade and sell-back,
    /// and under it every item on offer for that slot, as a buy or as a swap. Hovering an action
    /// shows the gold it would leave you with. Selling takes two clicks. On touch, a row of tabs
    /// shows one slot at a time, with every tier written out on the cards.
    /// </summary>
    public sealed class ShopScreen : ScreenPanel
    {
        private const string Minus = "−";
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;
        // One tab per slot for the touch layout, which shows a single slot's column at a time.
        private readonly KitButton[] _categoryButtons = new KitButton[4];

        private readonly RunIcons _icons;
        private readonly List<VisualElement> _cards = new();
        private readonly List<OfferCard> _offers = new();
        private readonly List<SlotTile> _tiles = new();
        private readonly KitButton[] _upgradeButtons = new KitButton[4];
        private readonly VisualElement[] _sellLinks = new VisualElement[4];
        private readonly Label[] _sellLabels = new Label[4];
        private readonly VisualElement[] _ownedCards = new VisualElement[4];
        private readonly VisualElement[] _leaveOverlays = new VisualElement[4];
        // Each owned card's tier pips, so an upgrade preview can pulse the one it would light.
        private readonly List<VisualElement>[] _pips = new List<VisualElement>[4] { new(), new(), new(), new() };
        private readonly Dictionary<int, KitButton> _offerButtons = new();
        private readonly VisualElement _columns;
        private readonly VisualElement _bottom;
        private readonly Label _goldNow;
        private readonly VisualElement _goldAfter;
        private readonly Label _goldAfterNum;
        private KitButton _rerollButton;
        private bool _rerollEnabled;
        private int _gold;
        private VisualElement _pulsing;
        private IVisualElementScheduledItem _pulse;

        private int _key = int.MinValue;
        private int _armed = -1;
        private int _lastShownFrame = int.MinValue;

        // One tooltip card for the whole screen, added to this panel and positioned next to
        // whichever card is hovered. It ignores the pointer, so it never steals the hover.
        private VisualElement _tip;
        private Label _tipName;
        private Label _tipSlot;
        private readonly Label[] _tipNumeral = new Label[3];
        private readonly Label[] _tipTag = new Label[3];
        private readonly Label[] _tipText = new Label[3];
        private readonly VisualElement[] _tipRows = new VisualElement[3];
        private readonly VisualElement[] _tipPrice = new VisualElement[3];
        // The card whose tooltip is up — so the *other* card's pointer-leave, which can run after
        // this one's pointer-enter when you move between them, doesn't close what's just opened.
        private VisualElement _tipFor;
        private int _tipKey;
        private readonly VisualElement _touchTabs;
        private readonly ScrollView _itemScroll;
        private readonly KitButton _touchClose;
        private EquipSlot _touchCategory;
        private RunPlayer _member;
        private bool _touchLayout;

        public event Action<PlayerAction> Act;
        public event Action CloseRequested;

        public ShopScreen(RunIcons icons) : base("Equipment")
        {
            _icons = icons;
            AddToClassList("shop-screen");

            // Gold sits in its own bordered box at the right end of the header. The Corner label
            // goes inside it, followed by the coin — the coin repeats on every price below, so
            // the figures all mean the same currency.
            var head = Corner.parent;
            var goldBox = new VisualElement();
            goldBox.AddToClassList("gold-box");
            // The box goes in at Corner's index before Corner is moved into it, so the gold keeps
            // Corner's old place in the header.
            head.Insert(head.IndexOf(Corner), goldBox);
            _goldNow = Corner;
            goldBox.Add(_goldNow);
            goldBox.Add(Coin());

            // "→ 520" after it: what the hovered action would leave you with.
            _goldAfter = new VisualElement { pickingMode = PickingMode.Ignore };
            _goldAfter.AddToClassList("gold-after");
            Text(_goldAfter, "gold-arrow", "→");
            _goldAfterNum = Text(_goldAfter, "gold-after-num", null);
            _goldAfter.Add(Coin());
            goldBox.Add(_goldAfter);

            _columns = Child(Body, "eq-slots");
            _bottom = Child(Body, "eq-bottom");

            // Footer moves into the bottom band, under Reroll.
            Footer.RemoveFromHierarchy();
            _bottom.Add(Footer);
            CanChoose(false);
            BuildTip();
            _touchTabs = new VisualElement();
            _touchTabs.AddToClassList("eq-touch-tabs");
            Body.Insert(0, _touchTabs);
            for (var slotIndex = 0; slotIndex < 4; slotIndex++)
            {
                var slot = (EquipSlot)slotIndex;
                _categoryButtons[slotIndex] = Kit.Button(BuildText.SlotName(slot), () => SelectTouchCategory(slot));
                _touchTabs.Add(_categoryButtons[slotIndex]);
            }
            // The slot columns scroll vertically only. Scrolling closes the tooltip and any
            // preview, since both belong to a card that has just moved.
            _itemScroll = new ScrollView(ScrollViewMode.Vertical) { horizontalScrollerVisibility = ScrollerVisibility.Hidden };
            _itemScroll.AddToClassList("eq-shop-scroll");
            // Any vertical scroll closes the tooltip and preview, since both are placed against a
            // card that has now moved.
            _itemScroll.verticalScroller.valueChanged += _ => { HideTip(); ClearPreview(); };
            Body.Insert(1, _itemScroll);
            _itemScroll.Add(_columns);
            _touchClose = Kit.Button("Close", () => CloseRequested?.Invoke());
            _touchClose.name = "mobile-shop-close";
            _touchClose.AddToClassList("eq-touch-close");
            // In the header, beside the gold, so it stays in place while the items scroll.
            head.Add(_touchClose);

            // Clicking anything that isn't the armed sell control walks the sale back — including
            // the rest of this panel.
            RegisterCallback<ClickEvent>(
                e =>
                {
                    // TrickleDown runs this before the target's own click handler. A click on the
                    // armed sell link keeps the arm, so its handler can complete the sale. Any
                    // other click disarms first.
                    if (_armed >= 0 && !Inside(e.target as VisualElement, _sellLinks[_armed])) Disarm();
                },
                TrickleDown.TrickleDown);
        }

        /// <summary>The offer cards, in the order they were built.</summary>
        public IReadOnlyList<VisualElement> Cards => _cards;

        public KitButton RerollButton => _rerollButton;

        /// <summary>The upgrade button on one slot's owned item, whatever's in it.</summary>
        public KitButton UpgradeButton(EquipSlot slot) => _upgradeButtons[(int)slot];

        public KitButton OfferButton(int index) => _offerButtons.TryGetValue(index, out var button) ? button : null;

        public void Show(RunPlayer member)
        {
            _member = member;
            var touch = MobileInputMode.Enabled;
            if (touch != _touchLayout)
            {
                _touchLayout = touch;
                // Switching between touch and pointer layouts builds different trees, so the key
                // is reset to force a rebuild and the old scroll position and tooltip no longer
                // apply.
                _key = int.MinValue;
                _itemScroll.scrollOffset = Vector2.zero;
                HideTip();
            }
            EnableInClassList("shop-screen--touch", touch);
            // One value drives both the tabs and the close button, since they only make sense in
            // the touch layout.
            _touchTabs.style.display = _touchClose.style.display = touch ? DisplayStyle.Flex : DisplayStyle.None;
            // A footer showing a message keeps its text. The hint goes in only when nothing else
            // is there.
            if (touch && !Footer.ClassListContains("panel-footer--message"))
                Footer.text = "Scroll to compare all tiers";

            var now = Time.frameCount;
            // A gap of more than one frame means the screen was hidden in between, so a pending
            // sale, the cached key and the tooltip are all dropped. The first call is skipped
            // because the field still holds int.MinValue.
            if (now - _lastShownFrame > 1 && _lastShownFrame != int.MinValue)
            {
                _armed = -1;
                _key = int.MinValue;
                HideTip();
            }
            _lastShownFrame = now;
            // A rolling hash of everything the screen shows. Unless the build checks arithmetic,
            // overflow wraps silently, which is fine for a change detector. For example, 500 gold
            // and 2 rerolls start the key at 500 * 31 + 2 = 15502.
            var key = _member.Gold * 31 + _member.Rerolls;
            foreach (var relic in _member.OfferedRelics) key = key * 31 + (int)relic;
            // The key is built from the contents rather than the arrays, so a changed item in the
            // same array still counts as a change. The separators keep one list's values from
            // reading as the next one's.
            key = key * 31 + 7;
            foreach (var offer in _member.RelicOffers) key = key * 31 + (int)offer;
            key = key * 31 + 11;
            for (var i = 0; i < _member.Equipped.Length; i++)
                key = key * 31 + (int)_member.Equipped[i] * 4 + _member.Tiers[i];
            // An unchanged key skips the rebuild. Rebuilding every frame would wipe hover
            // previews, the armed sell and the pulse.
            if (key == _key) return;
            _key = key;
            _gold = _member.Gold;
            _goldNow.text = _gold.ToString("N0", C);
            StopPulse();
            HideTip();

            _columns.Clear();
            _bottom.Clear();
            _cards.Clear();
            _offers.Clear();
            _tiles.Clear();
            _offerButtons.Clear();
            // Every element reference from the previous build is dropped. Stale references would
            // point at detached elements that would still take classes and text.
            for (var s = 0; s < 4; s++)
            {
                _upgradeButtons[s] = null;
                _sellLinks[s] = null;
                _sellLabels[s] = null;
                _ownedCards[s] = null;
                _leaveOverlays[s] = null;
                _pips[s].Clear();
            }
            // The sell links were just rebuilt, so an arm from before the rebuild has no control
            // left to confirm on.
            _armed = -1;
            ClearPreview();

            // Each slot, and then what's for sale beside it: the item you have and the ones
            // you could have instead, sitting next to each other.
            for (var s = 0; s < 4; s++) _categoryButtons[s].EnableInClassList("eq-category--selected", s == (int)_touchCategory);
            var offers = ShopModel.Offers(_member);
            for (var i = 0; i < offers.Count; i++) _offers.Add(offers[i]);
            var tiles = ShopModel.Slots(_member);
            for (var s = 0; s < 4; s++)
            {
                _tiles.Add(tiles[s]);
                // On touch, only the selected slot's column is built, but all four tiles are kept,
                // so the slot-indexed Press and Preview calls still find their tile.
                if (!touch || s == (int)_touchCategory) BuildColumn(s, tiles[s]);
            }

            var (rerollCost, rerollEnabled, rerollWhy) = ShopModel.Reroll(_member);
            _rerollEnabled = rerollEnabled;
            var reroll = Child(_bottom, "eq-reroll");
            _rerollButton = ActionButton("Reroll offers", -rerollCost, () => PressReroll(),
                rerollEnabled, () => Preview(-rerollCost));
            reroll.Add(_rerollButton);
            if (!rerollEnabled) Text(reroll, "eq-need", rerollWhy);
            // _bottom.Clear removed the footer along with everything else, so it is added back
            // after Reroll to stay under it.
            _bottom.Add(Footer);
            CanChoose(false);
            // CanChoose may reset the footer, so the touch hint is applied again after it.
            if (touch && !Footer.ClassListContains("panel-footer--message"))
                Footer.text = "Scroll to compare all tiers";
        }

        // One column per slot, and the offers live in the column they're *for*, so an item in
        // slot 0 doesn't borrow height from slot 3. A column with nothing on offer says so.
        private void BuildColumn(int s, SlotTile tile)
        {
            var slot = (EquipSlot)s;
            var column = Child(_columns, "eq-slot");

            if (_touchLayout)
            {
                // One slot per screen: the equipped item on one half, what's for sale on the
                // other, each card with its tiers written out since there's nothing to hover.
                column.AddToClassList("eq-slot--touch");
                var owned = Child(column, "eq-touch-half");
                Rule(owned, "Equipped · " + BuildText.SlotName(slot), "eq-label");
                BuildOwned(owned, s, tile);
                // This runs after BuildOwned has stored the card in _ownedCards. An empty slot has
                // no item, so it gets no tier rows.
                if (tile.Filled) AddTouchTiers(_ownedCards[s], tile.Item, tile.Tier);
                var sale = Child(column, "eq-touch-half");
                Rule(sale, "For sale", "eq-label");
                var saleSeen = false;
                for (var i = 0; i < _offers.Count; i++)
                {
                    // Sold offers and offers for other slots are skipped. Index i stays the
                    // position in _offers, which Press and PreviewOffer look up.
                    if (_offers[i].Sold || _offers[i].Slot != slot) continue;
                    saleSeen = true;
                    BuildOffer(sale, i, _offers[i]);
                    // _cards[^1] is the card BuildOffer just appended. Offers start at tier 0, so
                    // every row reads as something to buy.
                    AddTouchTiers(_cards[^1], _offers[i].Item, 0);
                }
                if (!saleSeen) Text(sale, "eq-none", "Nothing this visit");
                return;
            }

            Rule(column, BuildText.SlotName(slot), "eq-label");
            BuildOwned(column, s, tile);
            Rule(column, "For sale", "eq-label eq-label--sale");
            var seen = false;
            for (var i = 0; i < _offers.Count; i++)
                if (!_offers[i].Sold && _offers[i].Slot == slot)
                {
                    seen = true;
                    BuildOffer(column, i, _offers[i]);
                }
            if (!seen) Text(column, "eq-none", "Nothing this visit");
        }

        private static void Rule(VisualElement parent, string text, string classes)
        {
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            foreach (var c in classes.Split(' ')) row.AddToClassList(c);
            parent.Add(row);
            Text(row, "eq-label-text", text.ToUpperInvariant()).pickingMode = PickingMode.Ignore;
            Child(row, "eq-label-line").pickingMode = PickingMode.Ignore;
        }

        private VisualElement Card(VisualElement parent, string variant)
        {
            var card = Kit.Card("eq-card");
            card.AddToClassList("eq-card--" + variant);
            parent.Add(card);
            return card;
        }

        // Icon, name, and tier pips as one line. An empty slot shows the slot's own icon, so it
        // can say *which* slot it is without putting an item in the row.
        // The pips are returned so an upgrade preview can light the next one on the owned card.
        private List<VisualElement> Top(VisualElement card, Sprite image, string name, int litPips, bool empty)
        {
            var top = Child(card, "eq-top");
            top.pickingMode = PickingMode.Ignore;
            var icon = Child(top, "eq-icon-frame");
            icon.pickingMode = PickingMode.Ignore;
            icon.EnableInClassList("eq-icon-frame--empty", empty);
            Icon(icon, "eq-icon", image).EnableInClassList("eq-icon--empty", empty);
            var words = Child(top, "eq-words");
            words.pickingMode = PickingMode.Ignore;
            var label = Text(words, "eq-name", name);
            label.pickingMode = PickingMode.Ignore;
            label.EnableInClassList("eq-name--empty", empty);
            return Pips(words, litPips, "eq-pips");
        }

        private static List<VisualElement> Pips(VisualElement parent, int lit, string classes)
        {
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            foreach (var c in classes.Split(' ')) row.AddToClassList(c);
            parent.Add(row);
            var pips = new List<VisualElement>();
            for (var t = 1; t <= 3; t++)
            {
                var pip = Child(row, "eq-pip");
                pip.pickingMode = PickingMode.Ignore;
                pip.EnableInClassList("eq-pip--on", t <= lit);
                pips.Add(pip);
            }
            return pips;
        }

        // What's in an owned slot: the item, what its tier is doing, and — when there's a tier
        // above — the price of it plus what going up changes.
        private void BuildOwned(VisualElement column, int s, SlotTile tile)
        {
            var slot = (EquipSlot)s;
            var card = Card(column, tile.Filled ? "owned" : "empty");
            _ownedCards[s] = card;
            if (tile.Filled) HoverTip(card, tile.Item, tile.Tier);

            if (!tile.Filled)
            {
                // With no icons supplied, the icon gets a null sprite instead of failing.
                Top(card, _icons != null ? _icons.For(slot) : null, "Empty", 0, true);
                Words(card, "eq-text eq-text--empty", "No " + BuildText.SlotName(slot) + " item. Buy one below to fill this slot.")
                    .pickingMode = PickingMode.Ignore;
                Still(card, "Empty slot");
                // The same rows a filled card ends with, left empty, so this card lines up with
                // the others.
                Child(card, "eq-change-row").pickingMode = PickingMode.Ignore;
                Child(card, "eq-foot").pickingMode = PickingMode.Ignore;
                return;
            }

            _pips[s] = Top(card, _icons != null ? _icons.For(tile.Item) : null,
                RelicCatalog.Get(tile.Item).Name, tile.Tier, false);
            Text(card, "eq-text", tile.Text).pickingMode = PickingMode.Ignore;

            VisualElement leave;
            // At tier 3 there is no upgrade button, so _upgradeButtons stays null for this slot.
            if (tile.Tier >= 3)
            {
                Still(card, "Max tier");
                Child(card, "eq-change-row").pickingMode = PickingMode.Ignore;
            }
            else
            {
                var go = ActionButton("Upgrade to " + BuildText.TierName(tile.Tier + 1), -tile.UpgradePrice,
                    () => PressUpgrade(slot), tile.CanUpgrade, () => PreviewUpgrade(slot));
                Child(card, "eq-act-row").Add(go);
                _upgradeButtons[s] = go;
                // A muted line under the button with what the next tier changes.
                var change = Child(card, "eq-change-row");
                change.pickingMode = PickingMode.Ignore;
                Text(change, "eq-change", tile.ChangeLine).pickingMode = PickingMode.Ignore;
            }

            // The foot line always takes its height — what isn't happening shouldn't move the
            // sell-back on the card next door, only say why on this one.
            var foot = Child(card, "eq-foot");
            // The reason for a blocked upgrade appears only when an upgrade exists. At max tier,
            // the foot row stays empty.
            if (tile.Tier < 3 && !tile.CanUpgrade)
                Text(foot, "eq-need", tile.UpgradeWhy).pickingMode = PickingMode.Ignore;

            // The sell control is built from the touch flag at build time. Because a touch change
            // forces a rebuild in Show, it always matches the layout.
            if (MobileInputMode.Enabled)
            {
                var sell = ActionButton("Sell", tile.SellBack, () => PressSell(slot), enabled: true,
                    preview: () => Preview(tile.SellBack));
                // On touch the sell control is a real button, with its refund on it.
                sell.name = "mobile-shop-sell-" + s;
                sell.AddToClassList("sell-link");
                foot.Add(sell); _sellLabels[s] = sell.Label; _sellLabels[s].AddToClassList("sell-text");
                leave = sell;
            }
            else
            {
                // "Sell", with its refund after it. The pips already say what tier the item is.
                leave = Child(foot, "sell-link");
                _sellLabels[s] = Text(leave, "sell-text", "Sell");
                _sellLabels[s].pickingMode = PickingMode.Ignore;
                leave.Add(Delta(tile.SellBack));
                // The pointer-layout link is a plain element, not a button, so it plays the click
                // cue itself before handing off to PressSell.
                leave.RegisterCallback<ClickEvent>(_ => { UiSounds.Play(UiCue.Click); PressSell(slot); });
                leave.RegisterCallback<PointerEnterEvent>(_ => Preview(tile.SellBack));
                leave.RegisterCallback<PointerLeaveEvent>(_ => ClearPreview());
            }
            // Both variants are stored as the sell link, so the arm styling and the trickle-down
            // ancestor check apply to either.
            _sellLinks[s] = leave;

            // The overlay a swap preview shows over the item it would replace, with what it
            // sells back for.
            var overlay = Child(card, "eq-leave");
            overlay.pickingMode = PickingMode.Ignore;
            Text(overlay, "eq-leave-text", "Sold in the swap").pickingMode = PickingMode.Ignore;
            overlay.Add(Delta(tile.SellBack));
            _leaveOverlays[s] = overlay;
        }

        private void BuildOffer(VisualElement column, int index, OfferCard offer)
        {
            var card = Card(column, "offer");
            // A card's position in _cards is build order, not its offer index. _offerButtons is
            // keyed by the offer index instead.
            _cards.Add(card);
            HoverTip(card, offer.Item, 0);

            Top(card, _icons != null ? _icons.For(offer.Item) : null, offer.Name, 1, false);
            Text(card, "eq-text", offer.Text).pickingMode = PickingMode.Ignore;

            // What taking it does, above the button that decides it. A swap shows the item it
            // replaces, with that item's tier as pips. The line is always there, so cards line up.
            var replaces = Child(card, "eq-replaces");
            replaces.pickingMode = PickingMode.Ignore;
            if (offer.Swap)
            {
                Icon(replaces, "eq-replaces-icon", _icons != null ? _icons.For(offer.Replaces) : null);
                Text(replaces, "eq-replaces-text", offer.Context).pickingMode = PickingMode.Ignore;
                Pips(replaces, offer.ReplacesTier, "eq-pips eq-pips--small");
            }
            else Text(replaces, "eq-replaces-text", offer.Context).pickingMode = PickingMode.Ignore;

            // The button on its own, like the upgrade button, with just its price. The terms
            // go below it.
            var buy = Child(card, "eq-act-row");
            var go = ActionButton(offer.Swap ? "Swap" : "Buy", offer.Delta,
                () => Press(index), offer.Enabled, () => PreviewOffer(index));
            buy.Add(go);
            // The index is the offer's position in _offers, so a gap appears where sold or
            // other-slot offers were skipped. OfferButton returns null for those.
            _offerButtons[index] = go;
            var terms = Child(card, "eq-terms");
            terms.pickingMode = PickingMode.Ignore;
            if (offer.Swap) Text(terms, "eq-term", offer.Terms).pickingMode = PickingMode.Ignore;
            // What the choice loses, and what it still needs, stated under the button so none
            // of it is a surprise.
            if (!string.IsNullOrEmpty(offer.Lost))
                Words(terms, "eq-term eq-term--bad", offer.Lost).pickingMode = PickingMode.Ignore;
            if (!string.IsNullOrEmpty(offer.Need))
                Words(terms, "eq-term eq-term--bad", offer.Need).pickingMode = PickingMode.Ignore;
        }

        public VisualElement Tip => _tip;
        public bool TipOpen => _tip.style.display == DisplayStyle.Flex;

        private void AddTouchTiers(VisualElement card, RelicId item, int ownedTier)
        {
            var tiers = Child(card, "eq-inline-tiers");
            tiers.style.display = DisplayStyle.Flex; // all three — nothing to hover on a touch screen
            Text(tiers, "eq-inline-title", "Tier progression");
            var rows = ShopModel.TierRows(item, ownedTier);
            foreach (var row in rows)
            {
                var r = Child(tiers, "eq-tip-row");
                r.EnableInClassList("eq-tip-row--current", row.State == TierState.Current || row.State == TierState.Offer);
                r.EnableInClassList("eq-tip-row--dim", row.State == TierState.Future);
                var top = Child(r, "eq-tip-top");
                Text(top, "eq-tip-numeral", row.Numeral);
                Text(top, "eq-tip-tag", row.State == TierState.Current ? "Equipped" :
                    row.State == TierState.Offer ? "You buy this" : row.State == TierState.Next ? "Next" : "");
                if (row.Price > 0) Child(top, "eq-tip-price").Add(Delta(-row.Price));
                Text(r, "eq-tip-text", row.Text);
            }
        }

        private void BuildTip()
        {
            _tip = new VisualElement { pickingMode = PickingMode.Ignore };
            _tip.AddToClassList("eq-tip");
            var box = Kit.Tooltip();
            _tip.Add(box);

            // The name, and beside it the slot it's equipped into.
            var head = new VisualElement { pickingMode = PickingMode.Ignore };
            head.AddToClassList("eq-tip-head");
            box.Add(head);
            _tipName = Kit.Text("k-title", "");
            _tipName.AddToClassList("t-display");
            head.Add(_tipName);
            _tipSlot = Kit.Text("k-muted", "");
            _tipSlot.AddToClassList("eq-tip-slot");
            head.Add(_tipSlot);

            // What the item does at each tier, with what getting that tier would cost. Three rows
            // because there are always three; every one is filled in on each ShowTip. Classes,
            // not inline colours, mark the current and future tiers.
            for (var i = 0; i < 3; i++)
            {
                var row = new VisualElement { pickingMode = PickingMode.Ignore };
                row.AddToClassList("eq-tip-row");
                box.Add(row);
                _tipRows[i] = row;

                var top = new VisualElement { pickingMode = PickingMode.Ignore };
                top.AddToClassList("eq-tip-top");
                row.Add(top);
                _tipNumeral[i] = Kit.Text("eq-tip-numeral", "");
                top.Add(_tipNumeral[i]);
                _tipTag[i] = Kit.Text("eq-tip-tag", "");
                top.Add(_tipTag[i]);
                _tipPrice[i] = new VisualElement { pickingMode = PickingMode.Ignore };
                _tipPrice[i].AddToClassList("eq-tip-price");
                top.Add(_tipPrice[i]);
                _tipText[i] = Kit.Text("eq-tip-text", "");
                row.Add(_tipText[i]);
            }

            // The first PlaceTip runs before layout, using the fallback size. This callback places
            // it again once it has real dimensions, and that pass reveals it.
            _tip.RegisterCallback<GeometryChangedEvent>(_ => PlaceTip());
            _tip.style.display = DisplayStyle.None;
            Add(_tip);
        }

        public void ShowTip(VisualElement card, RelicId item, int ownedTier)
        {
            // On touch there is no hover, and every tier is already written on the cards, so the
            // tooltip never opens.
            if (MobileInputMode.Enabled) return;
            _tipFor = card;
            // The +1 keeps the key above zero even for item 0 at tier 0. HideTip sets the key to
            // 0, so the next ShowTip always refreshes the rows. The multiplier 8 leaves room for
            // any tier up to 3.
            var key = (int)item * 8 + ownedTier + 1;
            if (key != _tipKey)
            {
                _tipKey = key;
                var def = RelicCatalog.Get(item);
                _tipName.text = def.Name;
                _tipSlot.text = BuildText.SlotName(def.Slot);
                var rows = ShopModel.TierRows(item, ownedTier);
                for (var i = 0; i < rows.Length; i++)
                {
                    var row = rows[i];
                    _tipNumeral[i].text = row.Numeral;
                    _tipText[i].text = row.Text;
                    _tipTag[i].text = row.State == TierState.Current ? "Equipped" :
                        row.State == TierState.Offer ? "You buy this" : row.State == TierState.Next ? "Next" : "";
                    _tipRows[i].EnableInClassList("eq-tip-row--current", row.State == TierState.Current || row.State == TierState.Offer);
                    _tipRows[i].EnableInClassList("eq-tip-row--dim", row.State == TierState.Future);
                    _tipPrice[i].Clear();
                    // Rows with no price hide their price box entirely, so current and past tiers
                    // carry no zero figure.
                    _tipPrice[i].style.display = row.Price > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                    if (row.Price > 0) _tipPrice[i].Add(Delta(-row.Price));
                }
            }
            _tip.style.display = DisplayStyle.Flex;
            // The size is not known yet. Showing the tooltip before PlaceTip has a measured layout
            // would flash it in the wrong place for a frame.
            _tip.style.visibility = Visibility.Hidden; // until PlaceTip knows where it's standing
            _tip.BringToFront();
            PlaceTip();
        }

        public void HideTip()
        {
            _tipFor = null;
            _tipKey = 0; // the next ShowTip rebuilds
            _tip.style.display = DisplayStyle.None;
        }

        private void HoverTip(VisualElement card, RelicId item, int ownedTier)
        {
            card.RegisterCallback<PointerEnterEvent>(_ => { if (!MobileInputMode.Enabled) ShowTip(card, item, ownedTier); });
            // The tooltip closes only if it still belongs to this card. A late leave from the
            // previous card would otherwise close the one just opened.
            card.RegisterCallback<PointerLeaveEvent>(_ => { if (!MobileInputMode.Enabled && ReferenceEquals(_tipFor, card)) HideTip(); });
        }

        // The card goes beside the hovered one, flipped to its left when it would run off the
        // window and clamped inside it — committed as left/top, with bottom set back to auto.
        // It stays hidden until it has laid itself out once: its size means nothing before then.
        private void PlaceTip()
        {
            // Nothing is placed once the tooltip has been hidden, or while the panel is detached
            // and has no visual tree to measure against.
            if (_tipFor == null || panel == null) return;
            _tip.style.bottom = StyleKeyword.Auto;
            var measured = _tip.layout;
            // Before the first layout, width is NaN or 0. A fallback of 360 by 240 gives the flip
            // and clamp something sensible to work with.
            var cardWidth = float.IsNaN(measured.width) || measured.width < 1f ? 360f : measured.width;
            var cardHeight = float.IsNaN(measured.height) || measured.height < 1f ? 240f : measured.height;
            var window = panel.visualTree.worldBound;
            var offer = _tipFor.worldBound;

            var x = offer.xMax + 8f;
            // When the tooltip would pass the window's right margin, it goes to the card's left
            // side instead, with the same 8-pixel gap.
            if (x + cardWidth > window.xMax - 8f) x = offer.xMin - 8f - cardWidth;
            // Mathf.Max keeps the upper bound at or above the lower one. In a window narrower than
            // the tooltip, it pins to the left margin instead of getting reversed bounds.
            x = Mathf.Clamp(x, window.xMin + 8f, Mathf.Max(window.xMin + 8f, window.xMax - 8f - cardWidth));
            var y = Mathf.Clamp(offer.yMin, window.yMin + 8f, Mathf.Max(window.yMin + 8f, window.yMax - 8f - cardHeight));

            // The bounds are in world space, but style left and top are relative to this panel, so
            // the point is converted.
            var local = this.WorldToLocal(new Vector2(x, y)); // left/top are parent-local
            _tip.style.left = local.x;
            _tip.style.top = local.y;
            // It is shown only once the measured size is real. A placement made with the fallback
            // size stays hidden until GeometryChangedEvent places it again.
            if (measured.width >= 1f && measured.height >= 1f) _tip.style.visibility = Visibility.Visible;
        }

        // A label with several classes.
        private static Label Words(VisualElement parent, string classes, string text)
        {
            var label = new Label(text);
            foreach (var c in classes.Split(' ')) label.AddToClassList(c);
            parent.Add(label);
            return label;
        }

        private static void Still(VisualElement card, string text)
        {
            var line = new VisualElement { pickingMode = PickingMode.Ignore };
            line.AddToClassList("eq-still");
            card.Add(line);
            Text(line, "eq-still-text", text.ToUpperInvariant()).pickingMode = PickingMode.Ignore;
        }

        // A button that says what it costs or pays as a delta, and shows *where the run stands*
        // while you're over it.
        private KitButton ActionButton(string label, int delta, Action onClick, bool enabled, Action preview)
        {
            var button = Kit.Button(label, onClick);
            button.AddToClassList("shop-act");
            button.Add(Delta(delta));
            button.SetEnabled(enabled);
            // Disabled buttons still receive pointer events. This check stops a preview of an
            // action that cannot be taken.
            button.RegisterCallback<PointerEnterEvent>(_ => { if (button.enabledInHierarchy) preview(); });
            button.RegisterCallback<PointerLeaveEvent>(_ => ClearPreview());
            return button;
        }

        // A signed figure in gold — the number, then the coin that says which currency it's in.
        private static VisualElement Delta(int delta)
        {
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.AddToClassList("delta");
            // Negative figures use the typographic minus held in Minus, not a hyphen. The absolute
            // value is formatted with thousands separators in the invariant culture.
            var amount = new Label((delta < 0 ? Minus : "+") + Math.Abs(delta).ToString("N0", C)) { pickingMode = PickingMode.Ignore };
            amount.AddToClassList("delta-text");
            amount.AddToClassList(delta < 0 ? "delta-text--spend" : "delta-text--gain");
            row.Add(amount);
            row.Add(Coin());
            return row;
        }

        // The coin after every gold figure. Gold has no currency sign — the glyph stands for it.
        private static VisualElement Coin()
        {
            var c = new VisualElement { pickingMode = PickingMode.Ignore };
            c.AddToClassList("coin");
            return c;
        }

        private static bool Inside(VisualElement element, VisualElement ancestor)
        {
            for (; element != null; element = element.parent)
                if (element == ancestor) return true;
            return false;
        }

        // Shows the gold the action would leave you with next to the header's count, marks the
        // owned item that would leave in a swap, and pulses the pip an upgrade would light.
        private void Preview(int delta, int leaving = -1, int upgrading = -1)
        {
            // Each preview starts clean, so moving straight from one button to another never
            // leaves two overlays or two pulses.
            ClearPreview();
            // The sum is done in long, so a large refund added to near-max gold cannot wrap to a
            // negative preview.
            var next = (long)_gold + delta;
            _goldAfterNum.text = next.ToString("N0", C);
            _goldAfterNum.EnableInClassList("gold-after-num--spend", delta < 0);
            _goldAfterNum.EnableInClassList("gold-after-num--gain", delta >= 0);
            _goldAfter.AddToClassList("gold-after--show");
            _goldNow.AddToClassList("gold-now--dim");
            if (leaving >= 0 && _leaveOverlays[leaving] != null) _leaveOverlays[leaving].AddToClassList("eq-leave--show");
            // One tier up: the next pip along on the owned card.
            if (upgrading >= 0 && _tiles[upgrading].Tier < 3 && _pips[upgrading].Count == 3)
            {
                _pulsing = _pips[upgrading][_tiles[upgrading].Tier];
                _pulsing.AddToClassList("eq-pip--next");
                // Toggling every 450 ms makes the blink. StopPulse must pause this scheduled item,
                // or it keeps running on a pip whose classes have been stripped.
                _pulse = _pulsing.schedule.Execute(() => _pulsing.ToggleInClassList("eq-pip--blink")
                ).Every(450);
            }
        }

        private void StopPulse()
        {
            // The pip loses both classes, so a blink caught mid-toggle does not leave it lit.
            _pulse?.Pause(); _pulse = null;
            if (_pulsing != null)
            {
                _pulsing.RemoveFromClassList("eq-pip--next");
                _pulsing.RemoveFromClassList("eq-pip--blink");
                _pulsing = null;
            }
        }

        private void Disarm()
        {
            if (_armed < 0) return;
            // The arrays are cleared on rebuild and _armed is reset at the same time, but the null
            // checks keep Disarm harmless against an empty slot's entries.
            if (_sellLabels[_armed] != null) _sellLabels[_armed].text = "Sell";
            _sellLinks[_armed]?.RemoveFromClassList("sell-link--arm");
            _armed = -1;
        }

        public void SelectTouchCategory(EquipSlot slot)
        {
            // Out-of-range input is ignored, so it cannot poison the key.
            if ((int)slot < 0 || (int)slot >= 4) return;
            Disarm();
            _touchCategory = slot;
            // The key does not include the selected tab, so it is reset here; otherwise Show would
            // see an unchanged key and keep the old column.
            _key = int.MinValue;
            HideTip();
            ClearPreview();
            for (var i = 0; i < _categoryButtons.Length; i++)
                _categoryButtons[i].EnableInClassList("eq-category--selected", i == (int)slot);
            _itemScroll.scrollOffset = Vector2.zero;
            if (_member != null) Show(_member);
        }

        public void Press(int index)
        {
            // Out-of-range indices and disabled offers send nothing. The check repeats the
            // button's state for callers that press by index.
            if (index < 0 || index >= _offers.Count || !_offers[index].Enabled) return;
            Act?.Invoke(_offers[index].Action);
        }

        /// <summary>
        /// The enabled flag from the last build blocks rerolls the model refused, even when called
        /// directly.
        /// </summary>
        public void PressReroll() { if (_rerollEnabled) Act?.Invoke(PlayerAction.RerollOffers()); }

        public void PressUpgrade(EquipSlot slot)
        {
            var s = (int)slot;
            // The upgrade is sent only when the model allowed it on the last build.
            if (s >= 0 && s < _tiles.Count && _tiles[s].CanUpgrade) Act?.Invoke(_tiles[s].Upgrade);
        }

        public void PressSell(EquipSlot slot)
        {
            var s = (int)slot;
            if (s < 0 || s >= _tiles.Count || !_tiles[s].Filled) return;
            // Two clicks before anything moves. Per slot, so walking away from one cancels it.
            if (_armed != s)
            {
                Disarm();
                _armed = s;
                _sellLabels[s].text = MobileInputMode.Enabled ? "Tap again to sell" : "Click again to sell";
                _sellLinks[s].AddToClassList("sell-link--arm");
                return;
            }
            Disarm();
            Act?.Invoke(_tiles[s].Sell);
        }

        public void PreviewOffer(int index)
        {
            // Sold offers give no preview. A swap passes its slot so the owned card shows the
            // overlay for what would leave.
            if (index < 0 || index >= _offers.Count || _offers[index].Sold) return;
            Preview(_offers[index].Delta, _offers[index].Swap ? (int)_offers[index].Slot : -1);
        }

        public void PreviewUpgrade(EquipSlot slot)
        {
            var s = (int)slot;
            // An empty slot or a blocked upgrade shows no preview.
            if (s < 0 || s >= _tiles.Count || !_tiles[s].Filled || !_tiles[s].CanUpgrade) return;
            Preview(-_tiles[s].UpgradePrice, upgrading: s);
        }

        public void ClearPreview()
        {
            _goldAfter.RemoveFromClassList("gold-after--show");
            _goldNow.RemoveFromClassList("gold-now--dim");
            for (var s = 0; s < _leaveOverlays.Length; s++)
                if (_leaveOverlays[s] != null) _leaveOverlays[s].RemoveFromClassList("eq-leave--show");
            StopPulse();
        }

        public bool Leaving(EquipSlot slot) => _leaveOverlays[(int)slot] != null && _leaveOverlays[(int)slot].ClassListContains("eq-leave--show");

        public EquipSlot? ArmedSlot => _armed >= 0 ? (EquipSlot)_armed : null;
        /// <summary>
        /// The preview figure is reported only while it is visible. Otherwise this returns an empty
        /// string.
        /// </summary>
        public string PreviewGold => _goldAfter.ClassListContains("gold-after--show") ? _goldAfterNum.text : "";
    }
}
