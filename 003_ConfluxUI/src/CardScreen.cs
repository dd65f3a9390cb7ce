/*
 * Builds a level-up pick panel of three cards and a footer with Close, reroll and Confirm buttons,
 * and keeps per-card widgets in parallel arrays indexed by card. Show reads a RunPlayer, decides
 * between a card pick, an ultimate pick and an ultimate-facet pick, and re-deals through Fill,
 * FillUltimate or Hide only when that choice differs from what is already shown. Select records
 * the local choice. Confirm and Reroll send a PlayerAction through the Act event and lock the
 * screen only if a handler accepts it. Show after a change, Refused and Reset all call Unlock to
 * clear the selection and re-enable the cards. Each card's resting art is kept so SetPreview can
 * switch between a rendered texture and that art.
 */
using System;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>
    /// The level-up pick, a <see cref="ScreenPanel"/>. It shows the player's
    /// hand of three cards, or a choice of ultimate or ultimate facet. The
    /// player picks one and confirms it; the doors open once everyone has
    /// picked.
    /// </summary>
    public sealed class CardScreen : ScreenPanel
    {
        /// <summary>
        /// Desktop hint; Show switches to TouchHintText only when mobile input mode differs from
        /// what _touchHint remembers.
        /// </summary>
        public const string Hint =
            "Choose one card · Tab or Esc to close. The doors open once everyone has picked.";

        public const string TouchHintText =
            "Tap a card, then Confirm. The doors open once everyone has picked.";

        /// <summary>Card classes, mirrored by the stylesheet's class list.</summary>
        public const string AbilityClass = "pick-card--ability";
        public const string FacetClass = "pick-card--facet";
        public const string UpgradeClass = "pick-card--upgrade";
        public const string BoonClass = "pick-card--boon";
        public const string UltimateClass = "pick-card--ultimate";
        public const string UltimateFacetClass = "pick-card--ultimate-facet";
        public const string LevelUpTitle = "Level up";
        public const string UltimateTitle = "Choose your ultimate";
        public const string UltimateFacetTitle = "Choose an ultimate facet";
        public const string UltimateTag = "Ultimate";
        public const string UltimateFacetTag = "Ultimate facet";
        /// <summary>
        /// Show puts PairClass or SingleClass on the row when only two or one cards are live; a
        /// full row of three carries neither.
        /// </summary>
        public const string PairClass = "pick-cards--pair";
        const string SingleClass = "pick-cards--single";

        /// <summary>
        /// Parallel per-card arrays, all indexed 0..2 by card; the second index of _slots and
        /// _slotTexts is the slot (0..1), and of _pips the pip (0..2).
        /// </summary>
        readonly ChoiceCard[] _cards = new ChoiceCard[3];
        readonly Label[] _tags = new Label[3];
        readonly Label[] _overlines = new Label[3];
        readonly VisualElement[] _slotRows = new VisualElement[3];
        readonly VisualElement[,] _slots = new VisualElement[3, 2];
        readonly Label[,] _slotTexts = new Label[3, 2];
        readonly VisualElement[] _tierBoxes = new VisualElement[3];
        readonly VisualElement[] _pipRows = new VisualElement[3];
        readonly Label[] _tierChanges = new Label[3];
        readonly VisualElement[,] _pips = new VisualElement[3, 3];
        /// <summary>
        /// The sprite each card rests on, kept so SetPreview(index, null) can put it back after a
        /// rendered texture was shown.
        /// </summary>
        readonly Sprite[] _art = new Sprite[3];
        readonly KitButton _confirm;
        readonly KitButton _reroll;
        readonly AbilityIcons _abilityIcons;
        readonly RunIcons _runIcons;
        readonly VisualElement _row;
        int _level;
        /// <summary>
        /// -1 means nothing is picked; Confirm does nothing while it is negative.
        /// </summary>
        int _selection = -1;
        PickKind _mode;
        /// <summary>Which ultimate the ultimate choices are for — re-deal on change.</summary>
        AbilityId _shownUltimate;
        /// <summary>
        /// Set once Confirm or Reroll is accepted; Select, Confirm and Reroll ignore input until
        /// Unlock clears it.
        /// </summary>
        bool _locked;
        /// <summary>
        /// Part of Show's change check, and passed with PickCard so the pick names the hand it was
        /// made from.
        /// </summary>
        bool _rerolled;
        bool _canReroll;
        /// <summary>
        /// Starts false, matching the desktop Hint set in the constructor.
        /// </summary>
        bool _touchHint;
        /// <summary>
        /// Together with _shownUltimate, makes a tier change re-deal the facet choices.
        /// </summary>
        int _shownUltimateTier;

        /// <summary>Submits an action; true if it was accepted.</summary>
        public event Func<PlayerAction, bool> Act;
        /// <summary>
        /// Raised by the Close button; the panel does not hide itself.
        /// </summary>
        public event Action CloseRequested;
        /// <summary>
        /// Marks a card whose preview currently shows a rendered texture instead of its art.
        /// </summary>
        public const string LiveClass = "pick-card--live";

        /// <summary>
        /// Either icon source may be null; the fill methods and BoonIcon check for that and leave
        /// sprites null.
        /// </summary>
        public CardScreen(AbilityIcons abilityIcons, RunIcons runIcons) : base(LevelUpTitle)
        {
            _abilityIcons = abilityIcons;
            _runIcons = runIcons;
            AddToClassList("enlightenment-panel");
            AddToClassList("pick-panel");
            SetHint(Hint);

            var row = new VisualElement();
            row.AddToClassList("enlightenment-cards");
            Body.Add(row);
            _row = row;

            // Spacers at both ends of the row ignore picking, so clicks pass through them.
            var edgeSpace = new VisualElement { pickingMode = PickingMode.Ignore };
            edgeSpace.AddToClassList("pick-spacer");
            row.Add(edgeSpace);
            for (var i = 0; i < _cards.Length; i++)
            {
                // A for loop shares one variable across iterations, so without this copy every
                // card's callback would see the final value 3 and Select would reject it.
                var index = i;
                var c = ChoiceCard.Build(() => Select(index));
                c.Button.AddToClassList("pick-card");

                var tagRow = new VisualElement { pickingMode = PickingMode.Ignore };
                tagRow.AddToClassList("pick-tag-row");
                var tag = Kit.Text("pick-tag", "");
                tagRow.Add(Chip("pick-chip", tag));

                var pips = new VisualElement { pickingMode = PickingMode.Ignore };
                pips.AddToClassList("pick-pips");
                for (var p = 0; p < 3; p++)
                {
                    var pip = new ShapeElement(ShapeKind.Chamfer) { pickingMode = PickingMode.Ignore };
                    pip.AddToClassList("pick-pip");
                    pips.Add(pip);
                    _pips[i, p] = pip;
                }
                tagRow.Add(pips);
                // Places the tag row directly after the preview box among the button's children.
                c.Button.Insert(c.Button.IndexOf(c.Preview) + 1, tagRow);

                // The skill's name leads the card; its overline sits above it.
                // The overline enters the layout only where there is one to
                // put there.
                var title = c.Button.Label;
                // The stack is inserted at the title's current position before the title is moved
                // into it, so the name keeps its place in the layout.
                var titles = title.parent;
                var titleStack = new VisualElement { pickingMode = PickingMode.Ignore };
                titleStack.AddToClassList("pick-titles");
                titles.Insert(titles.IndexOf(title), titleStack);
                var overline = Kit.Text("pick-overline", "");
                titleStack.Add(overline);
                titleStack.Add(title);

                var slotRow = new VisualElement { pickingMode = PickingMode.Ignore };
                slotRow.AddToClassList("pick-slots");
                for (var s = 0; s < 2; s++)
                {
                    var slotText = Kit.Text("pick-slot-text", "");
                    var slot = Chip("pick-slot", slotText);
                    slotRow.Add(slot);
                    _slots[i, s] = slot;
                    _slotTexts[i, s] = slotText;
                }
                c.Button.Add(slotRow);
                _overlines[i] = overline;
                _slotRows[i] = slotRow;

                // What the pick steps up is the skill's tier — a mark riding
                // the art box's corner, not a word in the name.
                var emblem = new VisualElement { pickingMode = PickingMode.Ignore };
                emblem.AddToClassList("pick-emblem");
                var hex = new ShapeElement(ShapeKind.Hex) { pickingMode = PickingMode.Ignore };
                hex.AddToClassList("shape--fill");
                hex.AddToClassList("pick-emblem-hex");
                emblem.Add(hex);
                var change = Kit.Text("pick-emblem-text", "");
                change.AddToClassList("t-num");
                emblem.Add(change);
                // The emblem lives inside the preview box, so it overlays the art.
                c.Preview.Add(emblem);
                _tierBoxes[i] = emblem;
                _tierChanges[i] = change;
                _pipRows[i] = pips;
                _cards[i] = c;
                _tags[i] = tag;
                row.Add(c.Button);
            }
            var trailingSpace = new VisualElement { pickingMode = PickingMode.Ignore };
            trailingSpace.AddToClassList("pick-spacer");
            row.Add(trailingSpace);

            // The base panel's Footer is lifted out and set beside the action buttons in a new
            // footer row.
            var pickFooter = new VisualElement();
            pickFooter.AddToClassList("enlightenment-footer");
            Footer.RemoveFromHierarchy();
            pickFooter.Add(Footer);
            _confirm = Kit.Button("Confirm", Confirm);
            _confirm.AddToClassList("k-button--main");
            _confirm.Cue = UiCue.Confirm;
            // Stays disabled until Select picks a visible card.
            _confirm.SetEnabled(false);
            var actions = new VisualElement();
            actions.AddToClassList("enlightenment-actions");
            actions.Add(Kit.Button("Close", () => CloseRequested?.Invoke()));
            _reroll = Kit.Button("Free reroll", Reroll);
            _reroll.AddToClassList("pick-reroll");
            // Hidden until Show deals a card pick at a level above zero.
            _reroll.style.display = DisplayStyle.None;
            actions.Add(_reroll);
            actions.Add(_confirm);
            pickFooter.Add(actions);
            Add(pickFooter);
        }

        /// <summary>The card the local player has picked, -1 if none.</summary>
        public int Selection => _selection;

        /// <summary>True once the pick has been sent and accepted.</summary>
        public bool Locked => _locked;

        /// <summary>The level the shown pick is a choice at; 0 if not a card pick.</summary>
        public int Level => _level;

        /// <summary>What the shown choice is between; a card pick when nothing is shown.</summary>
        public PickKind Mode => _mode == PickKind.None ? PickKind.Card : _mode;

        /// <summary>
        /// Shows a player's hand, re-dealing the cards only when the choice
        /// has changed.
        /// </summary>
        public void Show(RunPlayer member, int picksLeft = 1, int ultimateTier = 1)
        {
            // Done before the null check, so the hint and touch class follow input mode even when
            // there is no player.
            var touch = MobileInputMode.Enabled;
            EnableInClassList("enlightenment-touch", touch);
            if (touch != _touchHint)
            {
                _touchHint = touch;
                SetHint(touch ? TouchHintText : Hint);
            }
            // With no player the cards, selection and lock are left as they are.
            if (member == null) return;
            var ultimate = Kits.UltimatePick(member);
            // Any result other than Ultimate or UltimateFacet is treated as a normal card pick.
            var mode = ultimate is PickKind.Ultimate or PickKind.UltimateFacet
                ? ultimate
                : PickKind.Card;
            // The corner is written on every call, even when the early return below skips the
            // re-deal, because picksLeft is not part of the change check.
            Corner.text = mode == PickKind.Card ? CornerText(member.HandLevel, picksLeft) : PicksLeftText(picksLeft);
            // Skips re-dealing when the same choice is already up: same mode; for card picks, same
            // level and reroll state; for facet picks, same ultimate and tier. Ultimate picks
            // compare only the mode. Returning here also keeps the current selection and lock.
            if (mode == _mode
                && (mode != PickKind.Card || (member.HandLevel == _level && member.HandRerolled == _rerolled))
                && (mode != PickKind.UltimateFacet || (member.Ultimate == _shownUltimate && ultimateTier == _shownUltimateTier))) return;
            _mode = mode;
            _shownUltimateTier = ultimateTier;
            _rerolled = mode == PickKind.Card && member.HandRerolled;
            // Computed before Unlock at the end, which is what applies it to the reroll button.
            _canReroll = mode == PickKind.Card && CardOffers.CanReroll(member);
            _reroll.style.display = mode == PickKind.Card && member.HandLevel > 0
                ? DisplayStyle.Flex : DisplayStyle.None;
            _reroll.Label.text = _rerolled ? "Reroll used" : "Free reroll";
            Title.text = mode switch
            {
                PickKind.UltimateFacet => UltimateFacetTitle,
                PickKind.Ultimate => UltimateTitle,
                _ => LevelUpTitle
            };
            // Counts the cards left visible: card picks subtract one per empty card, facet picks
            // show two, ultimate picks three. A hand with one empty card gives 2, so the row gets
            // PairClass.
            var liveSlots = _cards.Length;
            if (mode == PickKind.Card)
            {
                _level = member.HandLevel;
                _shownUltimate = AbilityId.None;
                for (var i = 0; i < _cards.Length; i++)
                {
                    // Reads the first three entries of the hand, one per card.
                    var card = member.Hand[i];
                    Fill(i, member, card);
                    if (card.Kind == CardKind.None) liveSlots--;
                }
            }
            else
            {
                _level = 0;
                _shownUltimate = mode == PickKind.UltimateFacet ? member.Ultimate : AbilityId.None;
                if (mode == PickKind.UltimateFacet) liveSlots = 2;
                for (var i = 0; i < _cards.Length; i++)
                {
                    // In ultimate mode card i offers UltimateCatalog.All[i]. In facet mode cards 0
                    // and 1 offer options 1 and 2 of the player's ultimate and card 2 is hidden.
                    // Confirm maps the selection back the same way.
                    if (mode == PickKind.Ultimate) FillUltimate(i, member, UltimateCatalog.All[i], 0);
                    else if (i < 2) FillUltimate(i, member, member.Ultimate, i + 1, ultimateTier);
                    else Hide(i);
                }
            }
            _row.EnableInClassList(PairClass, liveSlots == 2);
            _row.EnableInClassList(SingleClass, liveSlots == 1);
            // The cards have changed, so any earlier selection or lock no longer applies.
            Unlock();
        }

        /// <summary>
        /// Returns empty for level 0 or below and drops the count when one or no pick is left;
        /// Level 4 with 2 picks gives "Level 4 · 2 picks left". The invariant culture keeps the
        /// digits the same in every locale.
        /// </summary>
        public static string CornerText(int level, int picksLeft)
        {
            if (level <= 0) return string.Empty;
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            var text = "Level " + level.ToString(invariant);
            return picksLeft <= 1 ? text : text + " · " + picksLeft.ToString(invariant) + " picks left";
        }

        /// <summary>
        /// Used for ultimate picks, which show no level: 3 gives "3 picks left", and 1 or less
        /// gives an empty string.
        /// </summary>
        public static string PicksLeftText(int picksLeft)
        {
            return picksLeft <= 1 ? string.Empty : picksLeft.ToString(System.Globalization.CultureInfo.InvariantCulture) + " picks left";
        }

        /// <summary>
        /// Re-enables the same cards after a refused pick without re-dealing them.
        /// </summary>
        public void Refused()
        {
            Unlock();
        }

        /// <summary>
        /// Clearing the mode makes the next Show re-deal whatever the player holds, since Show's
        /// check never matches a None mode. All art and preview sprites are dropped as well.
        /// </summary>
        public void Reset()
        {
            _level = 0;
            _mode = PickKind.None;
            _shownUltimate = AbilityId.None;
            Unlock();
            foreach (var c in _cards)
            {
                c.Preview.image = null;
                c.Preview.sprite = null;
                c.Icon.sprite = null;
            }
            System.Array.Clear(_art, 0, _art.Length);
        }

        /// <summary>
        /// Puts a rendered ability up in a card's preview box; null restores the
        /// card's art.
        /// </summary>
        public void SetPreview(int index, Texture texture)
        {
            // A texture replaces the sprite and fills the box by cropping. Null restores the
            // stored art, fitted whole. The index is not checked beyond the array bounds.
            var image = _cards[index].Preview;
            if (texture != null)
            {
                image.sprite = null;
                image.image = texture;
                image.scaleMode = ScaleMode.ScaleAndCrop;
            }
            else
            {
                image.image = null;
                image.sprite = _art[index];
                image.scaleMode = ScaleMode.ScaleToFit;
            }
            _cards[index].Button.EnableInClassList(LiveClass, texture != null);
        }

        /// <summary>
        /// Indexed by the element's integer value; an element whose value is not 0, 1 or 2 turns
        /// every one of these classes off.
        /// </summary>
        static readonly string[] ElementClasses = { "pick-card--fire", "pick-card--frost", "pick-card--storm" };

        void Fill(int i, RunPlayer member, Card card)
        {
            var c = _cards[i];
            // An empty card is hidden and its texts cleared, and Show counts it out of the live
            // slots.
            var filled = card.Kind != CardKind.None;
            c.Button.style.display = filled ? DisplayStyle.Flex : DisplayStyle.None;
            // Only facet and tier-up cards show the tier emblem and pips.
            var power = card.Kind == CardKind.NewFacet || card.Kind == CardKind.TierUp;
            _tags[i].text = filled ? CardText.Tag(card).ToUpperInvariant() : string.Empty;
            c.Button.EnableInClassList(AbilityClass, card.Kind == CardKind.NewAbility);
            c.Button.EnableInClassList(FacetClass, card.Kind == CardKind.NewFacet);
            c.Button.EnableInClassList(UpgradeClass, card.Kind == CardKind.TierUp);
            c.Button.RemoveFromClassList(UltimateClass);
            c.Button.RemoveFromClassList(UltimateFacetClass);
            _tierBoxes[i].style.display = power ? DisplayStyle.Flex : DisplayStyle.None;
            _pipRows[i].style.display = power ? DisplayStyle.Flex : DisplayStyle.None;
            _tierChanges[i].text = power ? BuildText.TierName(card.Tier) : string.Empty;
            for (var p = 0; p < 3; p++)
            {
                // Pips below the card's tier are held and the pip at the tier is new: Tier 3 marks
                // pips 0 and 1 held and pip 2 new; Tier 1 marks only pip 0 new.
                _pips[i, p].EnableInClassList("pick-pip--held", power && p + 1 < card.Tier);
                _pips[i, p].EnableInClassList("pick-pip--new", power && p + 1 == card.Tier);
            }
            c.Button.Text = filled ? CardText.Name(card) : string.Empty;
            c.Description.text = filled ? CardText.Description(member, card) : string.Empty;
            // The overline collapses out of the layout when it is empty.
            var overline = CardText.Overline(card).ToUpperInvariant();
            _overlines[i].text = overline;
            _overlines[i].style.display = overline.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            var slots = CardText.Slots(member, card);
            _slotRows[i].style.display = slots.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            for (var s = 0; s < 2; s++)
            {
                // Slots past the returned count take the default, which clears their text and both
                // state classes; only the first two slots are shown.
                var slot = s < slots.Length ? slots[s] : default;
                _slotTexts[i, s].text = slot.Text ?? string.Empty;
                _slots[i, s].EnableInClassList("pick-slot--held", slot.State == CardText.SlotState.Held);
                _slots[i, s].EnableInClassList("pick-slot--gaining", slot.State == CardText.SlotState.Gaining);
            }
            // A card with no ability gets Element.None and is styled as a boon below.
            var element = card.Ability == AbilityId.None ? Element.None : Kits.ElementOf(member, card.Ability);
            for (var e = 0; e < ElementClasses.Length; e++)
                c.Button.EnableInClassList(ElementClasses[e], (int)element == e);
            c.Button.EnableInClassList(BoonClass, filled && card.Ability == AbilityId.None);
            var icon = AbilityIcons.Art(card.Ability, element);
            var facetArt = power ? _abilityIcons?.ForFacet(card.Facet) : null;
            var boon = card.Ability != AbilityId.None ? _abilityIcons?.For(icon) : BoonIcon(card.Kind);
            // Art falls back in order: facet art for power cards, then the large ability icon,
            // then the small ability or boon icon. The small icon uses facet art or that same
            // small icon.
            _art[i] = facetArt ?? _abilityIcons?.Large(icon) ?? boon;
            SetPreview(i, null);
            c.Icon.sprite = facetArt ?? boon;
        }

        /// <summary>
        /// Option 0 deals the ultimate itself, styled as an ability and ultimate. Options above 0
        /// deal that facet of it, with the ultimate's name as overline. Tier reaches only the
        /// facet's effect text.
        /// </summary>
        void FillUltimate(int i, RunPlayer member, AbilityId ultimate, int option, int tier = 1)
        {
            var c = _cards[i];
            var facet = option > 0;
            c.Button.style.display = DisplayStyle.Flex;
            _tags[i].text = (facet ? UltimateFacetTag : UltimateTag).ToUpperInvariant();
            c.Button.EnableInClassList(AbilityClass, !facet);
            c.Button.RemoveFromClassList(FacetClass);
            c.Button.RemoveFromClassList(UpgradeClass);
            c.Button.RemoveFromClassList(BoonClass);
            c.Button.EnableInClassList(UltimateClass, !facet);
            c.Button.EnableInClassList(UltimateFacetClass, facet);
            _tierBoxes[i].style.display = DisplayStyle.None;
            _pipRows[i].style.display = DisplayStyle.None;
            _tierChanges[i].text = string.Empty;
            _slotRows[i].style.display = DisplayStyle.None;
            c.Button.Text = facet ? SkillText.UltimateFacetName(ultimate, option) : BuildText.AbilityName(ultimate);
            c.Description.text = facet
                ? SkillText.UltimateFacetEffect(ultimate, option, member.Sheet, tier)
                : SkillText.Ability(ultimate, member.Sheet, -1).Text;
            var overline = facet ? BuildText.AbilityName(ultimate).ToUpperInvariant() : string.Empty;
            _overlines[i].text = overline;
            _overlines[i].style.display = facet ? DisplayStyle.Flex : DisplayStyle.None;

            var element = Kits.ElementOf(member, ultimate);
            for (var e = 0; e < ElementClasses.Length; e++)
                c.Button.EnableInClassList(ElementClasses[e], (int)element == e);
            // Prefers the large icon and falls back to the small one for the preview art.
            var icon = _abilityIcons != null ? _abilityIcons.Large(ultimate, option) : null;
            if (icon == null && _abilityIcons != null) icon = _abilityIcons.For(ultimate, option);
            _art[i] = icon;
            SetPreview(i, null);
            c.Icon.sprite = _abilityIcons != null ? _abilityIcons.For(ultimate, option) : null;
        }

        /// <summary>
        /// Clears the art too, so the hidden card's preview is empty if it is shown again before a
        /// fill.
        /// </summary>
        void Hide(int i)
        {
            var c = _cards[i];
            c.Button.style.display = DisplayStyle.None;
            c.Button.Text = string.Empty;
            c.Description.text = string.Empty;
            _art[i] = null;
            SetPreview(i, null);
        }

        // Cards without an ability take the run's own icons.
        Sprite BoonIcon(CardKind kind)
        {
            // Without run icons, gold and heal cards get no sprite; other kinds get none either
            // way.
            if (_runIcons == null) return null;
            return kind switch
            {
                CardKind.Gold => _runIcons.Gold,
                CardKind.Heal => _runIcons.For(RoomType.Rest),
                _ => null,
            };
        }

        /// <summary>
        /// A chamfered chip: a fill tile with its label on it.
        /// </summary>
        static VisualElement Chip(string className, Label text)
        {
            var chip = new VisualElement { pickingMode = PickingMode.Ignore };
            chip.AddToClassList(className);
            var tile = new ShapeElement(ShapeKind.Chamfer) { pickingMode = PickingMode.Ignore };
            tile.AddToClassList("shape--fill");
            tile.AddToClassList(className + "-shape");
            chip.Add(tile);
            chip.Add(text);
            return chip;
        }

        /// <summary>
        /// Ignored while locked, out of range or on a hidden card, such as the third card in a
        /// facet pick. Marks only the chosen card and enables Confirm.
        /// </summary>
        public void Select(int index)
        {
            if (_locked || index < 0 || index >= _cards.Length) return;
            if (_cards[index].Button.style.display == DisplayStyle.None) return;
            _selection = index;
            for (var i = 0; i < _cards.Length; i++)
                _cards[i].Button.EnableInClassList("enlightenment-selected", i == index);
            _confirm.SetEnabled(true);
        }

        /// <summary>
        /// Card picks at level 0 build no action. The screen locks only when a handler exists and
        /// returns true. Otherwise it stays open and unlocked, and Refused or a later Show is not
        /// needed to retry. The taken card stays enabled and marked while every other card is
        /// disabled.
        /// </summary>
        public void Confirm()
        {
            if (_locked || _selection < 0) return;
            PlayerAction? action = _mode switch
            {
                PickKind.Ultimate => PlayerAction.ChooseUltimate(UltimateCatalog.All[_selection]),
                PickKind.UltimateFacet => PlayerAction.ChooseUltimateFacet(_selection + 1),
                _ => _level != 0 ? PlayerAction.PickCard(_level, _selection, _rerolled) : null,
            };
            if (action == null || Act == null || !Act(action.Value)) return;
            _locked = true;
            _reroll.SetEnabled(false);
            _confirm.SetEnabled(false);
            for (var i = 0; i < _cards.Length; i++)
            {
                _cards[i].Button.SetEnabled(i == _selection);
                _cards[i].Button.EnableInClassList("pick-card--taken", i == _selection);
            }
        }

        /// <summary>
        /// Asks for a reroll of the current level's hand. On acceptance every card is disabled and
        /// the selection dropped; the new hand's changed reroll state then makes Show re-deal and
        /// unlock.
        /// </summary>
        public void Reroll()
        {
            if (_locked || !_canReroll || Act == null || !Act(PlayerAction.RerollCard(_level))) return;
            _locked = true;
            _selection = -1;
            _reroll.SetEnabled(false);
            _confirm.SetEnabled(false);
            foreach (var c in _cards)
            {
                c.Button.SetEnabled(false);
                c.Button.RemoveFromClassList("enlightenment-selected");
            }
        }

        /// <summary>
        /// Clears the lock and selection, re-enables every card, removes the taken and selected
        /// marks, and enables reroll only if the shown hand allows it.
        /// </summary>
        void Unlock()
        {
            _locked = false;
            _reroll.SetEnabled(_canReroll);
            _selection = -1;
            _confirm.SetEnabled(false);
            foreach (var c in _cards)
            {
                c.Button.SetEnabled(true);
                c.Button.RemoveFromClassList("pick-card--taken");
                c.Button.RemoveFromClassList("enlightenment-selected");
            }
        }
    }
}
