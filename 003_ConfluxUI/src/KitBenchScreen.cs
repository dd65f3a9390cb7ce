/*
 * Builds the Kit Bench panel from a RunPlayer. Show turns KitBenchModel rows into a Basic column,
 * one column per Element in Columns, and an ultimate card. Every toggle, tier and facet button
 * sends its prepared PlayerAction through Press to the Act event instead of changing the player
 * itself. Show fingerprints the member and ultimate tier with Key and skips the rebuild when
 * nothing changed, and ConfigureTouch clears that fingerprint whenever the input mode flips. One
 * SkillTooltip serves every hover target: _tipAnchor records which element owns it, and PlaceTip
 * positions it beside that element.
 */
using System;
using System.Collections.Generic;
using Conflux.Sim;
using Conflux.Game;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>
    /// The Kit Bench top panel. Renders a prepared loadout by Element
    /// without deriving availability or rules in the UI layer.
    /// </summary>
    public sealed class KitBenchScreen : ScreenPanel
    {
        public const string Hint = "Click a tier to set it · Click a lit tier to remove · Tab or Esc to close";
        /// <summary>
        /// Fixed order of the element columns after Basic. A non-Bolt ability whose Element is not
        /// listed here gets no card at all.
        /// </summary>
        private static readonly Element[] Columns =
        {
            Element.Fire,
            Element.Frost,
            Element.Storm,
        };

        private readonly AbilityIcons _icons;
        private readonly List<KitButton> _tierButtons = new List<KitButton>();
        /// <summary>
        /// Add/Remove buttons keyed by ability, refilled on every rebuild. Bolt never gets an entry
        /// because its card shows text instead of a toggle.
        /// </summary>
        private readonly Dictionary<AbilityId, KitButton> _toggles =
            new Dictionary<AbilityId, KitButton>();
        private readonly List<KitButton> _ultimateButtons = new List<KitButton>();
        private readonly List<KitButton> _ultimateFacetButtons =
            new List<KitButton>();
        private readonly VisualElement _content;
        private readonly VisualElement _columns, _ultimate, _ultimateRow;
        private readonly Label _actives;
        private readonly ScrollView _scroll;
        private readonly KitButton _close;
        private readonly SkillTooltip _tip;
        /// <summary>
        /// Last member passed to Show. The tooltip methods read its Sheet and return early while it
        /// is still null.
        /// </summary>
        private RunPlayer _member;
        /// <summary>
        /// Key fingerprint of the last built member and ultimate tier. Null forces the next Show to
        /// rebuild.
        /// </summary>
        private int[] _seen;
        /// <summary>
        /// Input mode the layout was last arranged for. It is null until the first ConfigureTouch,
        /// so that first call always runs.
        /// </summary>
        private bool? _touch;
        /// <summary>
        /// Element that currently owns the shared tooltip. Pointer-leave handlers compare against
        /// it before hiding.
        /// </summary>
        private VisualElement _tipAnchor;
        /// <summary>
        /// Tier drawn as lit on the held ultimate facet. It is also part of the Key, so changing it
        /// alone triggers a rebuild.
        /// </summary>
        private int _ultimateTier = 1;

        public event Action<PlayerAction> Act;
        public event Action CloseRequested;
        public event Action TreeRequested;

        public KitBenchScreen(AbilityIcons icons) : base("Kit Bench")
        {
            _icons = icons;
            AddToClassList("bench-screen");
            Corner.text = "practice";
            var tree = Kit.Button("Skill tree", () => TreeRequested?.Invoke());
            tree.name = "bench-tree";
            tree.AddToClassList("bench-tree");
            Title.parent.Add(tree);
            _close = Kit.Button("Close", () => CloseRequested?.Invoke());
            _close.name = "mobile-bench-close";
            _close.AddToClassList("practice-close");
            Title.parent.Add(_close);
            _actives = Text(Body, "bench-actives");
            _content = Child(Body, "bench-content");
            _columns = Child(_content, "bench-columns");
            _ultimate = Kit.Card("eq-card");
            _ultimate.AddToClassList("bench-card");
            _ultimate.AddToClassList("bench-ultimate");
            _content.Add(_ultimate);
            _ultimateRow = Child(_ultimate, "bench-ultimate-row");
            _scroll = new ScrollView(ScrollViewMode.Vertical);
            _scroll.AddToClassList("practice-scroll");
            Body.Add(_scroll);
            TouchHint = "Tap a tier to set it · Tap a lit tier to remove · Scroll for more";
            ConfigureTouch();
            SetHint(MobileInputMode.Enabled ? TouchHint : Hint);
            _tip = new SkillTooltip();
            // Zeroing translate and top margin leaves the left and top set by PlaceTip as the
            // tip's only offsets.
            _tip.style.translate = new Translate(0, 0);
            _tip.style.marginTop = 0f;
            // The tip's size is known only after layout, so it is placed again whenever its
            // geometry changes, for example when new text resizes it.
            _tip.RegisterCallback<GeometryChangedEvent>(_ => PlaceTip());
            Add(_tip);
            // Hiding on detach drops the anchor, so a stale tip is not left showing when the panel
            // is attached again.
            RegisterCallback<DetachFromPanelEvent>(_ => HideTip());
        }

        public IReadOnlyList<KitButton> TierButtons => _tierButtons;
        /// <summary>
        /// Returns null for any ability without a toggle, which includes Bolt and anything the last
        /// Show did not build.
        /// </summary>
        public KitButton Toggle(AbilityId ability) =>
            _toggles.TryGetValue(ability, out var button) ? button : null;
        public IReadOnlyList<KitButton> UltimateButtons => _ultimateButtons;
        public IReadOnlyList<KitButton> UltimateFacetButtons => _ultimateFacetButtons;
        public SkillTooltip Tip => _tip;

        /// <summary>
        /// Single exit for every button: forwards the prepared action to Act listeners, and does
        /// nothing when none are subscribed.
        /// </summary>
        public void Press(PlayerAction action) => Act?.Invoke(action);

        public void Show(RunPlayer member, int ultimateTier = 1)
        {
            _member = member;
            _ultimateTier = ultimateTier;
            // Runs before the key check because a change of input mode clears _seen, which forces
            // a rebuild even for an unchanged member.
            ConfigureTouch();
            var key = Key(member, ultimateTier);
            // The member and tier are stored above even when this returns early, so tooltips still
            // read the latest Sheet.
            if (_seen != null && SameKey(_seen, key)) return;
            _seen = key;
            // Hide first, because the tip's anchor may be one of the elements that are about to be
            // cleared.
            HideTip();
            _columns.Clear();
            _tierButtons.Clear();
            _toggles.Clear();
            _actives.text = KitBenchModel.ActivesText(member);
            var rows = KitBenchModel.Rows(member);
            var classElement = ClassCatalog.Get(member.Class).Element;
            var basic = Column("Basic");
            foreach (var row in rows)
                if (row.Ability == AbilityId.Bolt) Card(basic, row, classElement);
            foreach (var element in Columns)
            {
                // Each column belongs to one Element; Basic Attack has
                // its own column above.
                var column = Column(ElementName(element));
                foreach (var row in rows)
                    if (row.Ability != AbilityId.Bolt &&
                        AbilityCatalog.Get(row.Ability).Element == element)
                        Card(column, row, element);
            }
            // The ultimate card is rebuilt in the same pass, so ultimate changes go through the
            // same Key check.
            UltimateRow(member);
        }

        /// <summary>
        /// Rebuilds the ultimate card's contents. The _ultimate card itself persists between calls,
        /// so only its ink and owned/offer classes are reset. It then adds the icon, a disabled
        /// name button, and one tile per non-zero facet option, each with three tier buttons.
        /// </summary>
        private void UltimateRow(RunPlayer member)
        {
            _ultimateRow.Clear();
            _ultimateButtons.Clear();
            _ultimateFacetButtons.Clear();
            var preview = KitBenchModel.Ultimate(member);
            // An AbilityId.None ultimate means none is held. The card then gets the offer style
            // and an empty frame, and HoverUltimateTip attaches no tooltips.
            bool owned = preview.Ultimate != AbilityId.None;
            var element = owned ? Conflux.Sim.Kits.ElementOf(member, preview.Ultimate)
                : Element.None;
            // All inks are removed first because the persistent card would otherwise keep the
            // previous element's tint.
            foreach (var ink in new[] { "fire", "frost", "storm" })
                _ultimate.RemoveFromClassList("bench-card--" + ink);
            if (owned) _ultimate.AddToClassList("bench-card--" + ElementInk(element));
            _ultimate.EnableInClassList("eq-card--owned", owned);
            _ultimate.EnableInClassList("eq-card--offer", !owned);
            var icon = Child(_ultimateRow, "eq-icon-frame");
            icon.AddToClassList("bench-ultimate-frame");
            icon.EnableInClassList("eq-icon-frame--empty", !owned);
            icon.pickingMode = PickingMode.Ignore;
            if (owned) Icon(icon, "bench-ultimate-art", Art(preview.Ultimate, preview.Facet));
            var choiceGroup = Child(_ultimateRow, "bench-ultimate-group");
            Text(choiceGroup, "bench-ultimate-label", "ULTIMATE").pickingMode =
                PickingMode.Ignore;
            // Only the first entry of preview.Ultimates is shown.
            var fixedChoice = Kit.Button(preview.Ultimates[0].Name, null);
            fixedChoice.AddToClassList("bench-choice");
            fixedChoice.EnableInClassList("k-button--main", owned);
            // A class has one ultimate slot, so the selected choice is a
            // status display rather than a second action.
            fixedChoice.SetEnabled(false);
            AddChoiceArt(fixedChoice, Art(preview.Ultimate, 0));
            HoverUltimateTip(fixedChoice, preview.Ultimate, 0, 0);
            choiceGroup.Add(fixedChoice);
            _ultimateButtons.Add(fixedChoice);
            var facetGroup = Child(_ultimateRow, "bench-ultimate-group");
            Text(facetGroup, "bench-ultimate-label", "FACET").pickingMode =
                PickingMode.Ignore;
            foreach (var choice in preview.Facets)
            {
                int option = choice.Option;
                // Option 0 is the ultimate itself, already shown by the name button, so it gets no
                // facet tile.
                if (option == 0) continue;
                var facet = Child(facetGroup, "bench-facet");
                facet.EnableInClassList("bench-facet--on", choice.Held);
                facet.EnableInClassList("bench-facet--off", !choice.CanSet);
                var facetIcon = new VisualElement
                {
                    pickingMode = PickingMode.Ignore,
                };
                facetIcon.AddToClassList("bench-ultimate-facet-icon");
                var facetArt = Art(preview.Ultimate, option);
                if (facetArt != null)
                    facetIcon.style.backgroundImage =
                        new StyleBackground(facetArt);
                facet.Add(facetIcon);
                Text(facet, "bench-facet-name", choice.Name).pickingMode =
                    PickingMode.Ignore;
                // The tile's tooltip uses the lit tier when this facet is held, and tier 1
                // otherwise.
                HoverUltimateTip(facet, preview.Ultimate, option,
                    choice.Held ? _ultimateTier : 1);
                for (int tier = 1; tier <= 3; tier++)
                {
                    bool on = choice.Held && tier == _ultimateTier;
                    // Clicking the lit tier presses the Set action of the first entry in
                    // preview.Facets. Every other tier builds a ChooseUltimateFacet action for
                    // this option and tier.
                    var action = on ? preview.Facets[0].Set
                        : PlayerAction.ChooseUltimateFacet(option, tier);
                    var button = Kit.Button(BuildText.TierName(tier),
                        () => { if (choice.CanSet) Press(action); });
                    button.AddToClassList("bench-tier");
                    button.EnableInClassList("k-button--main", on);
                    button.SetEnabled(choice.CanSet);
                    facet.Add(button);
                    HoverUltimateTip(button, preview.Ultimate, option, tier);
                    _ultimateFacetButtons.Add(button);
                }
            }
        }

        private static void AddChoiceArt(KitButton button, Sprite sprite)
        {
            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("bench-choice-icon");
            if (sprite != null)
                icon.style.backgroundImage = new StyleBackground(sprite);
            // Inserting at the label's index places the icon directly before the button text.
            button.Insert(button.IndexOf(button.Label), icon);
        }

        private void HoverUltimateTip(VisualElement target, AbilityId ultimate,
            int option, int tier)
        {
            // With no owned ultimate there is nothing to describe, so no hover handlers are
            // attached.
            if (ultimate == AbilityId.None) return;
            target.RegisterCallback<PointerEnterEvent>(_ =>
                ShowUltimateTip(ultimate, option, target, tier));
            target.RegisterCallback<PointerLeaveEvent>(_ => {
                // Leaving hides the tip only if this element still owns it. If the pointer has
                // already entered another target, that target's tip stays.
                if (_tipAnchor == target) HideTip();
            });
        }

        /// <summary>
        /// Prefers the large sprite and falls back to the regular one. Returns null when no icon
        /// set was supplied.
        /// </summary>
        private Sprite Art(AbilityId ultimate, int option)
        {
            if (_icons == null) return null;
            var large = _icons.Large(ultimate, option);
            return large != null ? large : _icons.For(ultimate, option);
        }

        /// <summary>
        /// Shows the shared tooltip for an ultimate (option 0) or one of
        /// its facets at the given tier.
        /// </summary>
        public void ShowUltimateTip(AbilityId ultimate, int option,
            VisualElement anchor, int tier)
        {
            // No tooltip is shown in touch mode or before Show has supplied a member.
            if (MobileInputMode.Enabled || _member == null) return;
            _tipAnchor = anchor;
            // Option 0 describes the ultimate ability itself. Any other option describes that
            // facet at the given tier, with the tier name appended to the title.
            if (option == 0)
                _tip.ShowItem(BuildText.AbilityName(ultimate), "Ultimate",
                    SkillText.Ability(ultimate, _member.Sheet).Text);
            else
                _tip.ShowItem(SkillText.UltimateFacetName(ultimate, option) + " " +
                    BuildText.TierName(tier),
                    BuildText.AbilityName(ultimate) + " · Ultimate facet",
                    SkillText.UltimateFacetEffect(ultimate, option, _member.Sheet, tier));
            // This placement may still use the old size. The GeometryChanged callback places the
            // tip again if the new text resizes it.
            PlaceTip();
        }

        /// <summary>
        /// Fire and Frost map directly; every other Element, None included, yields "storm".
        /// </summary>
        private static string ElementInk(Element element) =>
            element == Element.Fire ? "fire" : element == Element.Frost ? "frost" : "storm";

        private static string ElementName(Element element) =>
            element == Element.Fire ? "Fire" : element == Element.Frost ? "Frost" : "Storm";

        /// <summary>
        /// Adds a column under _columns with an upper-cased header. The header parts ignore
        /// pointers, so hovering them passes through. Returns the column so cards can be appended
        /// to it.
        /// </summary>
        private VisualElement Column(string label)
        {
            var c = Child(_columns, "bench-column");
            var head = Child(c, "eq-label");
            head.pickingMode = PickingMode.Ignore;
            Text(head, "eq-label-text", label.ToUpperInvariant()).pickingMode = PickingMode.Ignore;
            Child(head, "eq-label-line").pickingMode = PickingMode.Ignore;
            return c;
        }

        /// <summary>
        /// Builds one ability card in the given column, styled owned or offer by row.Held and inked
        /// by element. Hover targets show the tooltip. Non-Bolt cards get a toggle that presses
        /// row.Toggle, and each facet gets a tile with three tier buttons that press entries from
        /// facet.Set.
        /// </summary>
        private void Card(VisualElement column, BenchAbility row, Element element)
        {
            var card = Kit.Card("eq-card");
            card.AddToClassList("bench-card");
            card.AddToClassList(row.Held ? "eq-card--owned" : "eq-card--offer");
            card.AddToClassList("bench-card--" + (element == Element.Fire ? "fire" :
                element == Element.Frost ? "frost" : "storm"));
            column.Add(card);
            // Identity as an eq-slot: a corner icon frames the ability art.
            var top = Child(card, "bench-top");
            var frame = Child(top, "eq-icon-frame");
            frame.AddToClassList("bench-icon-frame");
            Icon(frame, "bench-icon", _icons != null
                ? _icons.For(AbilityIcons.Art(row.Ability, element)) : null);
            var nameLabel = Text(top, "bench-name", BuildText.AbilityName(row.Ability));
            // Hovering the art or the name shows the skill's tooltip.
            HoverAbility(frame, row.Ability);
            HoverAbility(nameLabel, row.Ability);
            if (row.Ability == AbilityId.Bolt)
                Text(top, "bench-always", "Always held").pickingMode = PickingMode.Ignore;
            else
            {
                var toggle = Kit.Button(row.Held ? "Remove" : "Add",
                    () => { if (row.CanToggle) Press(row.Toggle); });
                toggle.AddToClassList("bench-toggle");
                toggle.SetEnabled(row.CanToggle);
                top.Add(toggle);
                _toggles[row.Ability] = toggle;
            }
            foreach (var facet in row.Facets)
            {
                // A per-facet panel lights where the facet is set and
                // dims where it cannot be set.
                var facetTile = Child(card, "bench-facet");
                facetTile.EnableInClassList("bench-facet--off", !facet.CanSet);
                facetTile.EnableInClassList("bench-facet--on", facet.Tier > 0);
                Text(facetTile, "bench-facet-name",
                    CardText.FacetName(facet.Facet)).pickingMode = PickingMode.Ignore;
                // Tier 0 makes HoverTip show the held tier, raised to at least 1.
                HoverTip(facetTile, row.Ability, facet.Facet, 0, facet.Tier);
                for (int t = 1; t <= 3; t++)
                {
                    // Clicking the current tier removes the facet; any
                    // other tier sets the facet there.
                    var action = facet.Set[t == facet.Tier ? 0 : t];
                    var b = Kit.Button(BuildText.TierName(t),
                        () => { if (facet.CanSet) Press(action); });
                    b.AddToClassList("bench-tier");
                    b.EnableInClassList("k-button--main", t == facet.Tier);
                    b.SetEnabled(facet.CanSet);
                    facetTile.Add(b);
                    HoverTip(b, row.Ability, facet.Facet, t, facet.Tier);
                    // Collected for the TierButtons accessor.
                    _tierButtons.Add(b);
                }
            }
        }

        private void HoverAbility(VisualElement target, AbilityId ability)
        {
            target.RegisterCallback<PointerEnterEvent>(_ =>
            {
                if (MobileInputMode.Enabled || _member == null) return;
                _tipAnchor = target;
                // The second argument is 0 for Bolt and -1 for every other ability.
                _tip.ShowAbility(ability,
                    ability == AbilityId.Bolt ? 0 : -1,
                    _member.Sheet, null, 0, _member, Element.None);
                PlaceTip();
            });
            target.RegisterCallback<PointerLeaveEvent>(_ => {
                if (_tipAnchor == target) HideTip();
            });
        }

        /// <summary>
        /// A facet's hover tooltip: the hovered tier, or the held tier
        /// (at least tier 1) when hovering the facet itself.
        /// </summary>
        private void HoverTip(VisualElement target, AbilityId ability,
            FacetId facet, int tier, int held)
        {
            // Example: hovering the tile of a facet held at tier 0 shows tier 1, and held at tier
            // 3 shows tier 3. A tier button always shows its own tier.
            target.RegisterCallback<PointerEnterEvent>(_ =>
                ShowTip(ability, facet, tier > 0 ? tier : Mathf.Max(1, held), target));
            target.RegisterCallback<PointerLeaveEvent>(_ => {
                if (_tipAnchor == target) HideTip();
            });
        }

        public void ShowTip(AbilityId ability, FacetId facet, int tier, VisualElement anchor)
        {
            if (MobileInputMode.Enabled || _member == null) return;
            _tipAnchor = anchor;
            // A missing class entry falls back to Element.None for the facet text.
            var cls = ClassCatalog.Get(_member.Class);
            _tip.ShowItem(CardText.FacetName(facet) + " " + BuildText.TierName(tier),
                BuildText.AbilityName(ability),
                SkillText.Facet(facet, tier, _member.Sheet, -1, 0,
                    cls != null ? cls.Element : Element.None).Text);
            PlaceTip();
        }

        public void HideTip()
        {
            // With the anchor cleared, PlaceTip does nothing until another Show call sets a new
            // anchor.
            _tipAnchor = null;
            _tip.Hide();
        }

        private void PlaceTip()
        {
            // There is nothing to place while no element owns the tip or while it is hidden.
            if (_tipAnchor == null || _tip.style.display.value == DisplayStyle.None) return;
            var size = _tip.layout;
            // Without computed bounds there is nothing to place against --
            // leave it where the stylesheet puts it then.
            if (float.IsNaN(size.height) || float.IsNaN(layout.width)) return;
            var world = _tipAnchor.worldBound;
            // The anchor's world corner is converted into this panel's space because the tip's
            // left and top are set relative to this panel.
            var local = this.WorldToLocal(new UnityEngine.Vector2(world.x, world.y));
            // Centres the tip over the anchor, kept 8 inside both edges. Example: panel width 400,
            // tip 200, anchor at x 350 with width 40 gives 350+20-100=270, which is capped at
            // 400-200-8=192. Max keeps the upper bound at least 8 when the tip is wider than the
            // panel.
            float x = Mathf.Clamp(local.x + world.width * 0.5f - size.width * 0.5f,
                8f, Mathf.Max(8f, layout.width - size.width - 8f));
            // The tip goes 8 above the anchor. If that would cross the top margin it flips to 8
            // below the anchor, and it is then capped so its bottom stays 8 above the panel's
            // bottom.
            float y = local.y - size.height - 8f;
            if (y < 8f) y = local.y + world.height + 8f;
            y = Mathf.Min(y, Mathf.Max(8f, layout.height - size.height - 8f));
            _tip.style.left = x;
            _tip.style.top = y;
        }

        /// <summary>
        /// Rearranges only when the input mode changed. Touch mode shows the scroll view and the
        /// Close button and moves the content into the scroll view. Otherwise the content goes back
        /// into Body and both are hidden.
        /// </summary>
        private void ConfigureTouch()
        {
            bool touch = MobileInputMode.Enabled;
            if (_touch == touch) return;
            _touch = touch;
            // Clearing the fingerprint makes the next Show rebuild after a mode change.
            _seen = null;
            EnableInClassList("practice-touch", touch);
            _scroll.style.display = _close.style.display =
                touch ? DisplayStyle.Flex : DisplayStyle.None;
            // Detaches the content from whichever parent holds it before it is added to the parent
            // for the new mode.
            _content.RemoveFromHierarchy();
            if (touch) _scroll.Add(_content);
            else Body.Add(_content);
            SetHint(touch ? TouchHint : Hint);
        }

        /// <summary>
        /// Flattens everything the bench displays into ints: the spellbook count, each ability,
        /// each facet with its tier, then the ultimate, ultimate facet, class and ultimate tier.
        /// The leading count keeps entries from shifting between sections. Example: 3 abilities
        /// with 1 facet and 1 ability with 2 facets both give length 10 (1+3+2+4 and 1+1+4+4), but
        /// their first entries are 3 and 1.
        /// </summary>
        private static int[] Key(RunPlayer member, int ultimateTier)
        {
            var key = new int[
                1 + member.Spellbook.Count + member.Facets.Length * 2 + 4];
            int i = 0;
            key[i++] = member.Spellbook.Count;
            foreach (var ability in member.Spellbook)
                key[i++] = (int)ability;
            for (int n = 0; n < member.Facets.Length; n++)
            {
                key[i++] = (int)member.Facets[n];
                // Assumes FacetTiers has at least as many entries as Facets.
                key[i++] = member.FacetTiers[n];
            }
            key[i++] = (int)member.Ultimate;
            key[i++] = member.UltimateFacet;
            key[i++] = (int)member.Class;
            key[i] = ultimateTier;
            return key;
        }

        /// <summary>
        /// Compares element by element. Arrays of different lengths never match.
        /// </summary>
        private static bool SameKey(int[] a, int[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }
}
