/*
 * Builds a browsable gallery of the interface's visuals from hard-coded sample values, one page
 * per topic, inside the UIDocument this component sits on. OnEnable attaches the listed style
 * sheets, creates a single "ui-kit" container, and then calls each page builder in a fixed order.
 * Every builder starts with AddPage, which appends to both the container and the _pages list, so a
 * page's index is its position in that call order. Show then picks one page to display by index.
 * Builders use Heading to open a titled row and Cell to put each sample into that row with a
 * caption.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Conflux.Game;
using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>
    /// Design rig. Every approved visual, page by page, built from sample data.
    /// Nothing here reads a game system.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class UiKitView : MonoBehaviour
    {
        /// <summary>
        /// Style sheets added to the document root on enable. Null entries are skipped, and a sheet
        /// the root already has is not added a second time.
        /// </summary>
        [SerializeField] private StyleSheet[] _styles = Array.Empty<StyleSheet>();
        /// <summary>
        /// Icon sources for the samples. Every use checks these three for null and passes a null
        /// sprite when one is unassigned, so pages still build without them, only with blank icons.
        /// </summary>
        [SerializeField] private AbilityIcons _abilities;
        [SerializeField] private StatusIcons _statuses;
        [SerializeField] private RunIcons _run;

        /// <summary>
        /// Used so the icon count prints the same digits whatever the machine's culture.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// One entry per AddPage call, in call order. Show uses the index into this list as the
        /// page number.
        /// </summary>
        private readonly List<VisualElement> _pages = new List<VisualElement>();
        /// <summary>
        /// The container holding every page. It is null before OnEnable, after OnDisable, and when
        /// the document had no root element.
        /// </summary>
        private VisualElement _root;

        /// <summary>
        /// With the builders called in OnEnable this is 17: one page each from six builders before
        /// SkillTooltipPages, seven from SkillTooltipPages itself (indices 6 to 12), then one each
        /// for the summary, hub, rack and ward pages (13 to 16).
        /// </summary>
        public int PageCount => _pages.Count;

        private void OnEnable()
        {
            var root = GetComponent<UIDocument>().rootVisualElement;
            // With no root element the method returns before any page exists, so PageCount stays 0
            // and Show does nothing.
            if (root == null) return;
            foreach (var sheet in _styles)
                if (sheet != null && !root.styleSheets.Contains(sheet)) root.styleSheets.Add(sheet);
            // All pages go under this one container, so OnDisable can take the whole kit down with
            // a single removal.
            _root = new VisualElement { name = "ui-kit" };
            _root.AddToClassList("kit-root");
            root.Add(_root);
            // Clearing first means indices start at 0 again on every enable, even if an earlier
            // list was left behind.
            _pages.Clear();
            // The order of these calls fixes the page numbers that Show takes. Reordering them
            // renumbers the pages.
            TokensAndText();
            SlotsAndControls();
            Icons();
            Hud();
            World();
            TreePage();
            SkillTooltipPages();
            CoopSummaryPage();
            HubPage();
            RackPage();
            WardPage();
            // The first page, "Tokens and text", is the one shown on enable.
            Show(0);
        }

        private void OnDisable()
        {
            // Only the container is removed. The style sheets stay on the root, and the Contains
            // check in OnEnable keeps a later enable from adding them twice.
            _root?.RemoveFromHierarchy();
            _root = null;
            _pages.Clear();
        }

        /// <summary>
        /// Shows one page by its index and hides all others. An index outside 0 to PageCount - 1
        /// matches no page, so every page is hidden.
        /// </summary>
        public void Show(int page)
        {
            for (var index = 0; index < _pages.Count; index++)
                _pages[index].style.display = index == page ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // ---- pages --------------------------------------------------------------

        public VisualElement AddPage(string title)
        {
            // Requires _root, so this must only run after OnEnable has created it. Before that,
            // the Add on _root below would fail on null.
            var page = new VisualElement();
            page.AddToClassList("kit-page");
            var heading = Kit.Text("k-title", title);
            heading.AddToClassList("t-display");
            page.Add(heading);
            _root.Add(page);
            // Registering the page here is what gives it the next index for Show.
            _pages.Add(page);
            return page;
        }

        /// <summary>
        /// Adds a heading label to the page and returns a fresh empty row below it. The caller
        /// fills that row, not the label.
        /// </summary>
        public static VisualElement Heading(VisualElement page, string text)
        {
            var label = Kit.Text("kit-heading", text);
            label.AddToClassList("t-display");
            page.Add(label);
            var row = new VisualElement();
            row.AddToClassList("kit-row");
            page.Add(row);
            return row;
        }

        /// <summary>
        /// Wraps the sample in a cell with its caption underneath, appends the cell to the row, and
        /// returns the cell.
        /// </summary>
        public static VisualElement Cell(VisualElement row, VisualElement content, string caption)
        {
            var cell = new VisualElement();
            cell.AddToClassList("kit-cell");
            cell.Add(content);
            cell.Add(Kit.Text("kit-caption", caption));
            row.Add(cell);
            return cell;
        }

        // ---- tokens and text ----------------------------------------------------------

        private void TokensAndText()
        {
            var page = AddPage("Tokens and text");
            var swatches = Heading(page, "Colour tokens");
            // One swatch per palette token, painted with the token's colour inline. The caption is
            // the token name with "--c-" put in front.
            foreach (var (name, colour) in UiPalette.ColourTokens)
            {
                var sample = new VisualElement();
                sample.AddToClassList("kit-swatch");
                sample.style.backgroundColor = colour;
                Cell(swatches, sample, "--c-" + name);
            }
            var tiers = Heading(page, "Text tiers");
            // Tiers 1 to 4 show the same kind of label and differ only in tier class, font class
            // and the tone taken from ElementPalette for each element and reaction pair.
            Cell(tiers, Tier("128", "tier-hit", "t-num", ElementPalette.TextTone(Element.Fire, ReactedState.None)), "1 · your hit");
            Cell(tiers, Tier("128", "tier-teammate", "t-num", ElementPalette.TextTone(Element.Frost, ReactedState.None)), "2 · a teammate's hit");
            Cell(tiers, Tier("STEAM", "tier-reaction", "t-display", ElementPalette.TextTone(Element.None, ReactedState.Steam)), "3 · reaction");
            Cell(tiers, Tier("46", "tier-dot", "t-num", ElementPalette.TextTone(Element.Fire, ReactedState.None)), "4 · damage over time");
            var ultimate = UltimateName.Sample(AbilityId.Inferno);
            // Switching to relative position and clearing translate keeps the ultimate name inside
            // its cell's flow.
            ultimate.style.position = Position.Relative;
            ultimate.style.translate = new Translate(0, 0);
            Cell(tiers, ultimate, "5 · ultimate name (over the caster)");
            // No element with no reaction is used as the neutral text tone.
            Cell(tiers, Tier("64", "tier-hit", "t-num", ElementPalette.TextTone(Element.None, ReactedState.None)), "neutral is Bone");
        }

        /// <summary>
        /// Builds a label carrying a tier class and a font class. The inline colour is set last, so
        /// it overrides any colour those classes give.
        /// </summary>
        private static Label Tier(string text, string tier, string face, Color colour)
        {
            var label = Kit.Text(tier, text);
            label.AddToClassList(face);
            label.style.color = colour;
            return label;
        }

        // ---- slots and controls ----------------------------------------------------

        private void SlotsAndControls()
        {
            var page = AddPage("Slots and controls");
            var states = Heading(page, "Slot states");
            // Each sample slot takes its state from the SlotLook it is given. The named arguments
            // (fill, needs, charges, chargesReady, refill) are the values each caption describes.
            Cell(states, Slot(AbilityId.Meteor, Element.Fire, "Q", new SlotLook(SlotState.Ready)), "Ready");
            Cell(states, Slot(AbilityId.FlameWall, Element.Fire, "RMB", new SlotLook(SlotState.Active, 0f, 0f, 0.58f)), "Active");
            Cell(states, Slot(AbilityId.FlameWall, Element.Fire, "RMB", new SlotLook(SlotState.Active, 0f, 0f, 0.3f, true)), "Active, recast");
            Cell(states, Slot(AbilityId.Meteor, Element.Fire, "Q", new SlotLook(SlotState.Cooling, fill: 0.62f, needs: 7)), "Cooling");
            Cell(states, Slot(AbilityId.GlacialField, Element.Frost, "R", new SlotLook(SlotState.Cooling, fill: 0.9f, needs: 12)), "Cooling, 12 s");
            Cell(states, Slot(AbilityId.LightningOrb, Element.Storm, "E", new SlotLook(SlotState.Blocked)), "Blocked");
            // AbilityId.None makes Slot pass a null icon, which is what the empty state shows.
            Cell(states, Slot(AbilityId.None, Element.None, "E", new SlotLook(SlotState.Empty)), "Empty");
            // The three dash cells step the charges down: 2 of 2 ready, then 1 ready with a
            // refill, then 0 ready while cooling.
            Cell(states, Dash(new SlotLook(SlotState.Ready, charges: 2, chargesReady: 2)), "Charges, 2 of 2");
            Cell(states, Dash(new SlotLook(SlotState.Ready, charges: 2, chargesReady: 1, refill: 0.4f)), "1 of 2, refilling");
            Cell(states, Dash(new SlotLook(SlotState.Cooling, fill: 0.4f, needs: 2, charges: 2, chargesReady: 0, refill: 0.6f)), "0 of 2, cooling");
            var buttons = Heading(page, "Buttons");
            Cell(buttons, Kit.Button("Resume"), "normal");
            var hover = Kit.Button("Settings");
            // The hover look comes from adding the class directly, so it shows without any pointer
            // over the button.
            hover.AddToClassList("is-hover");
            Cell(buttons, hover, "hover");
            Cell(buttons, Kit.Button("Confirm", main: true), "main");
            Cell(buttons, Kit.Button("Abandon run", danger: true), "danger");
            var disabled = Kit.Button("Unavailable");
            // Disabled through SetEnabled(false), so the sample shows the disabled state the
            // element itself applies.
            disabled.SetEnabled(false);
            Cell(buttons, disabled, "disabled");
            Cell(buttons, new KeyCap("F"), "key cap");
            Cell(buttons, Kit.Hex(null, "3"), "hex counter");
            var materials = Heading(page, "Materials");
            var panel = Kit.Panel();
            // Fixed widths let the panel, card and tooltip be seen at a set size instead of
            // stretching to fit their cell.
            panel.style.width = 360;
            var panelTitle = Kit.Text("k-title", "Menu");
            panelTitle.AddToClassList("t-display");
            panel.Add(panelTitle);
            panel.Add(Kit.Text("k-muted", "The world keeps going."));
            Cell(materials, panel, "panel");
            var card = Kit.Card();
            card.style.width = 260;
            card.Add(Kit.Text("k-body", "Heart of Embers"));
            card.Add(Kit.Text("k-muted", "+20 max health"));
            card.Add(Kit.Hex(null, "60"));
            Cell(materials, card, "card");
            var tooltip = Kit.Tooltip();
            var tipTitle = Kit.Text("k-title", "Wildfire");
            tipTitle.AddToClassList("t-display");
            tooltip.Add(tipTitle);
            tooltip.Add(Kit.Text("k-label", "MAJOR · BURN"));
            tooltip.Add(Kit.Text("k-body", "Each tick of your Burn also deals 50% of its dmg to other enemies within 2 m of the burning enemy."));
            tooltip.Add(Kit.Text("k-muted", "Costs 1 point"));
            Cell(materials, tooltip, "tooltip");
        }

        // The dash is not an ability, so its slot takes the run's dash icon.
        private SlotElement Dash(SlotLook look)
        {
            var slot = new SlotElement("SPACE");
            // A null icon is used when no run icons are assigned. The element is fixed at None
            // because the dash has no element.
            slot.SetIcon(_run != null ? _run.Dash : null);
            slot.SetElement(Element.None);
            slot.Apply(look);
            return slot;
        }

        private SlotElement Slot(AbilityId ability, Element element, string key, SlotLook look)
        {
            var slot = new SlotElement(key);
            // The icon is looked up only for a real ability with an icon set assigned, and is null
            // in every other case.
            slot.SetIcon(ability != AbilityId.None && _abilities != null ? _abilities.For(ability) : null);
            slot.SetElement(element);
            slot.Apply(look);
            return slot;
        }

        // ---- icons ---------------------------------------------------------------------

        private void Icons()
        {
            var page = AddPage("Icons");
            var row = Heading(page, "The approved set");
            // Sprites shared between two enum values appear once. AddIcon rejects a sprite already
            // in this set, so the first value to reach it keeps the caption.
            var seen = new HashSet<Sprite>();
            // Every value of each enum is tried, including any "None" member. Whatever the lookup
            // returns for it is added only when it is a sprite not yet seen.
            foreach (AbilityId ability in Enum.GetValues(typeof(AbilityId)))
                AddIcon(row, seen, _abilities != null ? _abilities.Large(ability) : null, ability.ToString());
            foreach (StatusVisual state in Enum.GetValues(typeof(StatusVisual)))
                AddIcon(row, seen, _statuses != null ? _statuses.For(state) : null, state.ToString());
            foreach (RuleId rule in Enum.GetValues(typeof(RuleId)))
                AddIcon(row, seen, _run != null ? _run.Large(rule) : null, rule.ToString());
            AddIcon(row, seen, _run != null ? _run.Dash : null, "Dash");
            AddIcon(row, seen, _run != null ? _run.Gold : null, "Gold");
            // Prints the number of distinct, non-null sprites that were drawn, next to the
            // expected count written in the text, so a missing or doubled icon shows as a
            // different number.
            page.Add(Kit.Text("k-muted", seen.Count.ToString(Invariant) + " distinct icons (30 expected)"));
        }

        // ---- hud pieces -----------------------------------------------------------------

        private void Hud()
        {
            var page = AddPage("HUD pieces");
            var vitals = Heading(page, "Vitals, chip, party (sample data)");
            // Each HUD piece goes through Relative, so a piece placed by offsets in the game sits
            // inside its cell instead.
            var bars = new HudVitals(_run != null ? _run.Gold : null);
            Relative(bars);
            bars.ShowValues(84f, 120f, 3, 0.4f, 1240, 0f, 0f);
            // Assigned after ShowValues, so this sample ghost value is the last one written.
            bars.Health.Ghost = 0.85f;
            Cell(vitals, bars, "health 84/120, ghost, Lv 3, gold");
            var chip = new RoomChip(_run);
            Relative(chip);
            chip.ShowText("Floor 2 · Room 4", "Wave 2/3", RoomType.Combat, RoomReward.Gold);
            Cell(vitals, chip, "room chip (gold reward)");
            var party = new PartyList(_abilities, _run, null, null);
            Relative(party);
            // Rows are filled by index 0 to 2. The third row passes true where the other two pass
            // false, which is the row the caption marks as down.
            party.ShowRow(0, "Glacial Owl",
                _abilities != null ? _abilities.For(AbilityId.Whiteout) : null,
                0.7f, 5, false, 0.6f, false, 1240, 84, 120);
            party.ShowRow(1, "Stormborn Badger",
                _abilities != null ? _abilities.For(AbilityId.Tempest) : null,
                0.2f, 4, false, 1f, true, 85, 20, 100);
            party.ShowRow(2, "P4",
                _abilities != null ? _abilities.For(AbilityId.Inferno) : null,
                0f, 4, true, 0f, false, 256, 0, 100);
            Cell(vitals, party, "party list (P4 down)");
            var dockRow = Heading(page, "New actives in the dock");
            Cell(dockRow, Slot(AbilityId.CinderOrbit, Element.Fire, "Q", new SlotLook(SlotState.Ready)), "Cinder Orbit, ready");
            Cell(dockRow, Slot(AbilityId.Thunderclap, Element.Storm, "E", new SlotLook(SlotState.Cooling, fill: 0.55f, needs: 8)), "Thunderclap, cooling");
            // The same Slot helper as the slot states page, here showing the newer abilities in
            // ready, cooling and active-with-recast looks.
            Cell(dockRow, Slot(AbilityId.IceEffigy, Element.Frost, "R", new SlotLook(SlotState.Active, 0f, 0f, 0.6f, true)), "Ice Effigy, recast up");
            var ultimate = Heading(page, "Ultimate");
            // Two separate UltimateSlot instances, each filled by one Show call, so the cooling
            // and ready looks appear side by side.
            var slot = new UltimateSlot();
            Relative(slot);
            slot.Show(new SlotInput(true, false, 0f, false, 0.4f, 36f, false, 1, 0, true),
                _abilities != null ? _abilities.For(AbilityId.Inferno) : null, Element.Fire, false);
            Cell(ultimate, slot, "cooling, 60% recovered");
            var ready = new UltimateSlot();
            Relative(ready);
            ready.Show(new SlotInput(true, false, 0f, false, 0f, 0f, false, 1, 0, true),
                _abilities != null ? _abilities.For(AbilityId.Whiteout) : null, Element.Frost, false);
            Cell(ultimate, ready, "ready");
        }

        private void World()
        {
            var page = AddPage("In the world");
            var players = Heading(page, "Player bars");
            // A null name gives the local player's bar. The next two cells pass a name, and the
            // last of them also sets down.
            Cell(players, PlayerBars.Sample(null, 0.8f, 5), "you (no name)");
            Cell(players, PlayerBars.Sample("Ashen Wren", 0.45f, 5), "teammate");
            Cell(players, PlayerBars.Sample("Glacial Heron", 0f, 4, down: true), "down");
            Cell(players, PlayerSample(null, 0.8f, StatusVisual.Blind, StatusVisual.Chilled, StatusVisual.Volatile), "you, Blind + Chilled + Volatile");
            Cell(players, PlayerSample("Ashen Wren", 0.45f, StatusVisual.Brittle, StatusVisual.Burning), "teammate, Burning + Brittle");
            var enemies = Heading(page, "Enemy bars and statuses");
            Cell(enemies, EnemySample(false, 0.6f, StatusVisual.Burning, StatusVisual.Chilled), "regular, Burning + Chilled");
            Cell(enemies, EnemySample(true, 0.35f, StatusVisual.Shocked, StatusVisual.Brittle), "elite, Shocked + Brittle");
            var remaining = Heading(page, "Remaining enemies");
            // The same room chip as on the HUD page, plus ShowEnemies(18) to show the counter for
            // remaining enemies.
            var mobRoom = new RoomChip(_run);
            Relative(mobRoom);
            mobRoom.ShowText("Floor 3 · Room 2", "Wave 1/2", RoomType.Combat, RoomReward.Gold);
            mobRoom.ShowEnemies(18);
            Cell(remaining, mobRoom, "room chip with enemy counter");
            var numbers = Heading(page, "Numbers and names");
            // These colours come from DamageNumberMerger, while the tiers on the first page come
            // from ElementPalette, so the two pages can be compared directly.
            Cell(numbers, Tier("128", "tier-hit", "t-num", DamageNumberMerger.Colour(Element.Fire, ReactedState.None)), "your hit");
            Cell(numbers, Tier("96", "tier-teammate", "t-num", DamageNumberMerger.Colour(Element.Storm, ReactedState.None)), "a teammate's hit");
            Cell(numbers, Tier("12", "tier-dot", "t-num", DamageNumberMerger.Colour(Element.Fire, ReactedState.None)), "Burn tick");
            Cell(numbers, Tier("210", "tier-hit", "t-num", DamageNumberMerger.Colour(Element.Fire, ReactedState.Plasma)), "reacted hit");
            Cell(numbers, Tier("PLASMA", "tier-reaction", "t-display", HudModel.ReactionLabelColour(ReactedState.Plasma)), "reaction name");
            var prompts = Heading(page, "Prompts");
            // The two prompts are built the same way and differ only in their text. Display is
            // forced to Flex so each one shows in the kit whatever display it starts with.
            var prompt = new KeyPrompt();
            prompt.style.position = Position.Relative;
            prompt.style.translate = new Translate(0, 0);
            prompt.Set("[F] Shop");
            prompt.style.display = DisplayStyle.Flex;
            Cell(prompts, prompt, "interact");
            var rebind = new KeyPrompt();
            rebind.style.position = Position.Relative;
            rebind.style.translate = new Translate(0, 0);
            rebind.Set("[G] Host a party");
            rebind.style.display = DisplayStyle.Flex;
            Cell(prompts, rebind, "rebound key");
        }

        // The rack screen, open, with the tip for the Class row's third item at tier III.
        private void RackPage()
        {
            var page = AddPage("Equipment rack");
            // The screen is filled from a sample player. Equipped and Tiers are set at indices 0,
            // 2 and 3 to tiers 2, 1 and 3, and index 1 is left empty.
            var screen = new RackScreen(_run);
            Relative(screen);
            var player = new RunPlayer { PlayerId = 1, Class = ClassId.Pyromancer };
            player.Equipped[0] = RelicId.SigilOfRecovery;
            player.Tiers[0] = 2;
            player.Equipped[2] = RelicId.SwiftWraps;
            player.Tiers[2] = 1;
            player.Equipped[3] = RelicId.IronCharm;
            player.Tiers[3] = 3;
            screen.Show(player);
            page.Add(screen);
            // Every tier button of the three rows above, then the two items before it on
            // the Class row. The read is after layout, so the tip lands.
            var buttons = 0;
            // The button count assumes TierButtons runs row by row, item by item, three tier
            // buttons per item. For example, if rows 0 to 2 held 4 items each, buttons would be
            // 36, then 42 after the Class row's first two items, and target would be 44, the third
            // button of the third item.
            var rows = RackModel.Rows(player);
            for (var row = 0; row < 3; row++) buttons += rows[row].Items.Count * 3;
            buttons += 2 * 3;
            var target = buttons + 3 - 1;
            // rows[3] is the Class row and Items[2] its third item. Tier 3 and button index target
            // must point at the same tier. The 300 ms delay is what puts the read after layout.
            screen.schedule.Execute(() => screen.ShowTip(rows[3], rows[3].Items[2], 3, screen.TierButtons[target]))
                          .ExecuteLater(300);
        }

        // The ward on the HUD bar and over the head, and the Dodged and Blocked numbers.
        private void WardPage()
        {
            var page = AddPage("Ward bar and Dodged");
            var bar = Heading(page, "HUD bar: Ward Gem III (ward 24 on 120 max)");
            // Both cases use the same max and ward. Only current health changes, which is the
            // difference the captions name.
            foreach (var (current, text) in new[]
                     {
                         (120f, "full health, 120 + 24"),
                         (50f, "mid health, 50 + 24"),
                     })
            {
                var bars = new HudVitals(_run != null ? _run.Gold : null);
                Relative(bars);
                // The last argument, 0.2, times the 120 max gives the ward of 24 that the heading
                // names.
                bars.ShowValues(current, 120f, 3, 0.4f, 1240, 0f, 0.2f);
                // The ghost sits at current health: 120 / 120 gives 1, and 50 / 120 gives about
                // 0.417.
                bars.Health.Ghost = current / 120f;
                Cell(bar, bars, text);
            }
            var over = Heading(page, "Over-head bar, same cases");
            Cell(over, PlayerBars.SampleWard(null, 120f, 120f, 24f), "full health + ward");
            Cell(over, PlayerBars.SampleWard(null, 50f, 120f, 24f), "mid health + ward");
            // The third case sets the ward to 0 and keeps full health, so it can be compared with
            // the first.
            Cell(over, PlayerBars.SampleWard(null, 120f, 120f, 0f), "no ward (unchanged)");
            var numbers = Heading(page, "Numbers under the player");
            var dodged = Kit.Text("taken-number", "Dodged");
            dodged.style.position = Position.Relative;
            dodged.style.translate = new Translate(0, 0);
            // The colour comes from a Number whose only set flag is Dodged. The Blocked sample
            // below does the same with Blocked.
            dodged.style.color = DamageNumberMerger.ColourOf(new DamageNumberMerger.Number { Dodged = true });
            Cell(numbers, dodged, "Phantom Talisman dodge");
            var blocked = Kit.Text("taken-number", "Blocked");
            blocked.style.position = Position.Relative;
            blocked.style.translate = new Translate(0, 0);
            blocked.style.color = DamageNumberMerger.ColourOf(new DamageNumberMerger.Number { Blocked = true });
            Cell(numbers, blocked, "Ward Gem whole-hit block");
        }

        /// <summary>
        /// Stacks a row of status frames above a player bar. Each status gets its own frame, and
        /// the icon is null when no status icons are assigned.
        /// </summary>
        private VisualElement PlayerSample(string name, float fill, params StatusVisual[] statuses)
        {
            var wrap = new VisualElement();
            wrap.style.alignItems = Align.Center;
            var row = new VisualElement();
            row.AddToClassList("status-row");
            wrap.Add(row);
            foreach (var state in statuses)
            {
                var frame = new StatusFrame();
                frame.SetStatus(state, _statuses != null ? _statuses.For(state) : null);
                // Every player status frame gets the same fixed values. The enemy sample below
                // differs only in the second argument for Burning.
                frame.Set(0.6f, 1);
                row.Add(frame);
            }
            wrap.Add(PlayerBars.Sample(name, fill, 5));
            return wrap;
        }

        /// <summary>
        /// A standalone enemy panel: status frames on top, then a bar with a trail and a fill sized
        /// from the same fill fraction.
        /// </summary>
        private VisualElement EnemySample(bool elite, float fill, params StatusVisual[] statuses)
        {
            var panel = new VisualElement();
            panel.AddToClassList("enemy-panel");
            panel.style.position = Position.Relative;
            panel.style.translate = new Translate(0, 0);
            var row = new VisualElement();
            row.AddToClassList("status-row");
            panel.Add(row);
            foreach (var state in statuses)
            {
                var frame = new StatusFrame();
                frame.SetStatus(state, _statuses != null ? _statuses.For(state) : null);
                // Burning passes 3 where every other status passes 1, so the two enemy samples
                // show both values.
                frame.Set(0.6f, state == StatusVisual.Burning ? 3 : 1);
                row.Add(frame);
            }
            var bar = new VisualElement();
            bar.AddToClassList("enemy-bar");
            // The elite modifier class is added when elite is true and removed when it is false.
            bar.EnableInClassList("enemy-bar--elite", elite);
            var trail = new VisualElement();
            trail.AddToClassList("enemy-bar-trail");
            // The trail runs 0.2 past the fill but is capped at the full bar. For example, fill
            // 0.6 gives 80%, and fill 0.9 gives 100%, not 110%.
            trail.style.width = Length.Percent(Mathf.Min(1f, fill + 0.2f) * 100f);
            // The trail is added before the fill, so the fill is drawn on top and only the trail's
            // extra length shows past it.
            bar.Add(trail);
            var fillElement = new VisualElement();
            fillElement.AddToClassList("enemy-bar-fill");
            fillElement.style.width = Length.Percent(fill * 100f);
            bar.Add(fillElement);
            panel.Add(bar);
            return panel;
        }

        // ---- the skill tree ----------------------------------------------------------

        private void TreePage()
        {
            var page = AddPage("Skill tree");
            var states = Heading(page, "Node states");
            // Only the keystone sample gets an icon, this one. The normal and notable samples pass
            // null.
            var wick = _run != null ? _run.Large(RuleId.Wildfire) : null;
            // One row per node state, each holding a normal, a notable and a keystone node, so
            // every state appears on all three kinds.
            foreach (var state in new[] { NodeState.Learned, NodeState.Available, NodeState.Reachable, NodeState.Locked, NodeState.Planned })
            {
                var row = new VisualElement();
                row.AddToClassList("kit-row");
                row.Add(TreeGraph.SampleNode(NodeKind.Normal, TreeRegion.Fire, state, null));
                row.Add(TreeGraph.SampleNode(NodeKind.Notable, TreeRegion.Frost, state, null));
                row.Add(TreeGraph.SampleNode(NodeKind.Keystone, TreeRegion.Burst, state, wick));
                // Runs after all three nodes are added, so each of them gets the 16 px gap.
                foreach (var child in row.Children()) child.style.marginRight = 16;
                Cell(states, row, state.ToString());
            }
            var inks = Heading(page, "Region inks (learned)");
            // All nine regions are shown as a learned notable, so only the region changes between
            // cells.
            foreach (var region in new[] { TreeRegion.Fire, TreeRegion.Zone, TreeRegion.Frost, TreeRegion.Sustained,
                TreeRegion.Storm, TreeRegion.Projectile, TreeRegion.Burst, TreeRegion.Survival, TreeRegion.Arcane })
                Cell(inks, TreeGraph.SampleNode(NodeKind.Notable, region, NodeState.Learned, null), region.ToString());
            var tips = Heading(page, "Tooltip");
            // The names looked up here must exist in SkillTree.Full. The result is used without a
            // null check, so a name that is not found stops the page from building.
            var keystone = SkillTree.Full.Find("Wildfire");
            var cost = new TreeTooltip();
            // The cost card fills the prompt text slot and leaves the reason slot null. The
            // shortfall card below does the reverse, with the text for 3 missing points.
            cost.Show(keystone.Name, TreeScreenModel.Label(keystone).ToUpperInvariant(),
                SkillText.Node(keystone, StatSheet.Neutral).Text, keystone.Price,
                "Click to plan · 11 points", null,
                Vector2.zero, null, null, null, null);
            cost.style.position = Position.Relative;
            Cell(tips, cost, "keystone: the cost");
            var notable = SkillTree.Full.Find("Lingering Flames");
            var shortfall = new TreeTooltip();
            shortfall.Show(notable.Name, TreeScreenModel.Label(notable).ToUpperInvariant(),
                SkillText.Node(notable, StatSheet.Neutral).Text, notable.Price,
                null, TreeScreenModel.MissingPointsText(3),
                Vector2.zero, null, null, null, null);
            shortfall.style.position = Position.Relative;
            Cell(tips, shortfall, "notable: the reason");
            var minor = SkillTree.Full.Find("Fire Damage");
            var learned = new TreeTooltip();
            // The minor node shows its stored Text directly instead of text built against a stat
            // sheet.
            learned.Show(minor.Name, TreeScreenModel.Label(minor).ToUpperInvariant(), minor.Text,
                minor.Price, "Learned", null,
                Vector2.zero, null, null, null, null);
            learned.style.position = Position.Relative;
            Cell(tips, learned, "minor: learned");
            // The small tree's entry card: the start node, the class's basic, the ultimate
            // and its faceted form.
            var start = new TreeTooltip();
            var pyro = ClassCatalog.Get(ClassId.Pyromancer);
            // The node at the tree's Start is shown with the Pyromancer's label and no price.
            var ultimate = SkillTree.Full.Get(SkillTree.Full.Start);
            start.Show(ultimate.Name, TreeScreenModel.Label(ultimate, ClassId.Pyromancer).ToUpperInvariant(),
                ultimate.Text, null, "Learned", null,
                Vector2.zero, null, null, null, null);
            // The basic gets slot argument 0 and the class element. The ultimate gets -1 and
            // Element.None, as the rows in the split card below do.
            start.AddSkill(BuildText.AbilityName(pyro.Basic), "LMB",
                SkillText.Ability(pyro.Basic, StatSheet.Neutral, 0, pyro.Element), null);
            start.AddSkill(BuildText.AbilityName(AbilityId.Inferno), "R",
                SkillText.Ability(AbilityId.Inferno, StatSheet.Neutral, -1, Element.None), null);
            // The facet row passes a SkillDescription built from the facet effect text for facet
            // 1, instead of a SkillText.Ability result.
            start.AddSkill(SkillText.UltimateFacetName(AbilityId.Inferno, 1), null,
                new SkillDescription(SkillText.UltimateFacetEffect(AbilityId.Inferno, 1, StatSheet.Neutral, 1)), null);
            start.style.position = Position.Relative;
            Cell(tips, start, "the start: Bolt, the ultimate and its facet");
            var split = new TreeTooltip();
            split.Show("Ultimates", "ULTIMATE · R", null, null,
                "Chosen after the floor 1 boss; facet after floor 4", null, Vector2.zero, null, null, null, null);
            // One skill row per entry in UltimateCatalog.All, all under the R key.
            foreach (var id in UltimateCatalog.All)
                split.AddSkill(BuildText.AbilityName(id), "R",
                    SkillText.Ability(id, StatSheet.Neutral, -1, Element.None), null);
            split.style.position = Position.Relative;
            Cell(tips, split, "the three ultimates, with the note");
        }

        // ---- skill tooltips, against built stats ------------------------------------

        // The skill card for every ability: without a facet and with two of its facets,
        // then the ultimates and the dash.
        private void SkillTooltipPages()
        {
            var spell = AddPage("Tooltips: Bolt");
            // The Bolt row passes isBasic as true. Every other ability row passes false.
            SkillTooltipRow(spell, AbilityId.Bolt, true, FacetId.Fork, FacetId.Pierce);
            var fire = AddPage("Tooltips: Fire abilities");
            SkillTooltipRow(fire, AbilityId.FlameWall, false, FacetId.Backdraft, FacetId.Firesweep);
            SkillTooltipRow(fire, AbilityId.Meteor, false, FacetId.Afterfall, FacetId.ImpactCrater);
            var frost = AddPage("Tooltips: Frost abilities");
            SkillTooltipRow(frost, AbilityId.FrostNova, false, FacetId.EchoingNova, FacetId.DeepFreeze);
            SkillTooltipRow(frost, AbilityId.GlacialField, false, FacetId.DeepeningCold, FacetId.GlacialBastion);
            var storm = AddPage("Tooltips: Storm abilities");
            SkillTooltipRow(storm, AbilityId.ArcBeam, false, FacetId.Thunderlance, FacetId.RunningCurrent);
            SkillTooltipRow(storm, AbilityId.LightningOrb, false, FacetId.Magnetic, FacetId.Detonation);
            var actives = AddPage("Tooltips: new actives (Fire, Frost)");
            SkillTooltipRow(actives, AbilityId.CinderOrbit, false, FacetId.Corona, FacetId.Slingshot);
            SkillTooltipRow(actives, AbilityId.IceEffigy, false, FacetId.ShatteringEffigy, FacetId.FrozenIdol);
            // This page is created inline and passed straight to the row builder, since it holds
            // only one row.
            SkillTooltipRow(AddPage("Tooltips: new actives (Storm)"), AbilityId.Thunderclap, false,
                FacetId.Aftershock, FacetId.Thunderstruck);
            var finals = Heading(AddPage("Tooltips: ultimates and dash"), "Ultimates and dash");
            // Top-aligned, so tooltip cards of different heights line up at the top edge.
            finals.style.alignItems = Align.FlexStart;
            // One sample sheet, with no facet rule, is shared by the three ultimate cards and the
            // dash card.
            var stats = SampleBuild();
            foreach (var ultimate in new[] { AbilityId.Inferno, AbilityId.Whiteout, AbilityId.Tempest })
            {
                var tip = SkillTip();
                tip.ShowUltimate(ultimate, stats, 0, null, null, 1);
                Cell(finals, tip, BuildText.AbilityName(ultimate));
            }
            var dash = SkillTip();
            dash.ShowDash(stats, 3);
            Cell(finals, dash, "Dash");
        }

        // A sample build: more cooldown, area, damage and fire damage taken, plus the
        // facet's rule when there is one.
        private static StatSheet SampleBuild(RuleId rule = RuleId.None)
        {
            // Four increased modifiers, each a fraction made into a SimScalar. The sheet is built
            // from scratch on every call.
            var mods = new List<Modifier>
            {
                Modifier.Increased(StatId.CooldownRecovery, SimScalar.FromSingle(0.25f)),
                Modifier.Increased(StatId.Area, SimScalar.FromSingle(0.2f)),
                Modifier.Increased(StatId.Damage, SimScalar.FromSingle(0.25f)),
                Modifier.Increased(StatId.DamageTaken, SimScalar.FromSingle(0.2f)),
            };
            var rules = new List<RuleId>();
            // RuleId.None adds no rule, which gives the "no facet" build.
            if (rule != RuleId.None) rules.Add(rule);
            return new StatSheet(mods, rules);
        }

        private static SkillTooltip SkillTip()
        {
            // Relative position, a cleared translate and no top margin let the tooltip sit in a
            // cell instead of floating.
            var tip = new SkillTooltip { style = { position = Position.Relative, translate = new Translate(0, 0), marginTop = 0 } };
            return tip;
        }

        private static void SkillTooltipRow(VisualElement page, AbilityId id, bool isBasic, FacetId facet1, FacetId facet2)
        {
            var row = Heading(page, BuildText.AbilityName(id));
            row.style.alignItems = Align.Center;
            // Three cards per ability: no facet, then each of the two facets, each captioned with
            // the facet's name.
            foreach (var (facet, heading) in new[]
                     {
                         (FacetId.None, "no facet"),
                         (facet1, CardText.FacetName(facet1)),
                         (facet2, CardText.FacetName(facet2)),
                     })
            {
                var tip = SkillTip();
                // isBasic picks 0 or 1 for the second argument. The build gets the facet's rule
                // from FacetCatalog, or no rule when the facet is None.
                tip.ShowAbility(id, isBasic ? 0 : 1,
                    SampleBuild(facet == FacetId.None ? RuleId.None : FacetCatalog.Get(facet).Rule),
                    SkillTree.Full, 0, null, Element.None);
                Cell(row, tip, heading);
            }
        }

        // ---- the co-op run summary ----------------------------------------------------------

        // A co-op run summary: one run, a line for each player, and the local player's
        // breakdown opened so its attack bars are on the card.
        private void CoopSummaryPage()
        {
            var page = AddPage("Run summary");
            var graphs = Heading(page, "Co-op summary columns");
            var screen = new SummaryScreen();
            Relative(screen);
            var lines = new RunTally();
            RunTally.Line mine = lines.For(1);
            mine.Add(DamageSection.Skills, AbilityId.Fireball, Element.None, ReactedState.None, false, 7260);
            mine.Add(DamageSection.Skills, AbilityId.Meteor, Element.None, ReactedState.None, false, 4180);
            mine.Add(DamageSection.Skills, AbilityId.FlameWall, Element.None, ReactedState.None, false, 1320);
            mine.Add(DamageSection.Other, AbilityId.None, Element.Fire, ReactedState.None, false, 2840);
            mine.Add(DamageSection.Other, AbilityId.None, Element.Storm, ReactedState.None, true, 610);
            mine.Add(DamageSection.Skills, AbilityId.FlameWall, Element.None, ReactedState.Steam, false, 1450);
            mine.Add(DamageSection.Skills, AbilityId.Fireball, Element.None, ReactedState.Plasma, false, 520);
            mine.Add(DamageSection.Skills, AbilityId.Fireball, Element.None, ReactedState.Steam, false, 310);
            mine.Add(DamageSection.Other, AbilityId.None, Element.None, ReactedState.None, false, 240);
            // The run totals given to Show below match the sums of these lines: kills 64 + 38 + 19
            // = 121, reactions 41 + 27 + 12 = 80, gold 212 + 131 + 74 = 417.
            mine.Kills = 64;
            mine.Reactions = 41;
            mine.Gold = 212;
            RunTally.Line partner = lines.For(2);
            partner.Add(DamageSection.Skills, AbilityId.FrostNova, Element.None, ReactedState.None, false, 6120);
            partner.Add(DamageSection.Skills, AbilityId.FrostNova, Element.None, ReactedState.Blizzard, false, 3190);
            partner.Kills = 38;
            partner.Reactions = 27;
            partner.Gold = 131;
            RunTally.Line absent = lines.For(3);
            absent.Add(DamageSection.Skills, AbilityId.ArcLightning, Element.None, ReactedState.None, false, 3900);
            absent.Add(DamageSection.Other, AbilityId.None, Element.Storm, ReactedState.None, true, 775);
            absent.Kills = 19;
            absent.Reactions = 12;
            absent.Gold = 74;
            // Keystones, equipment and reaction counts are empty arrays instead of null.
            screen.Show(new RunSummary
            {
                Where = "Floor 3 · Room 5 · 14:32 survived",
                BuildLine = "Pyromancer · Level 9",
                Keystones = Array.Empty<SkillNode>(),
                Equipment = Array.Empty<(RelicId, int)>(),
                Kills = 121,
                Elites = 6,
                DamageText = "32.4k",
                Gold = 417,
                Reactions = 80,
                ReactionCounts = Array.Empty<(ReactedState, int)>()
            }, _run, lines, 1, _abilities, null, _statuses);
            graphs.Add(screen);
            screen.OpenBreakdown(1, true);
        }

        // ---- the hub ----------------------------------------------------------------------

        // The code display, the vote card and its countdown, and the join pieces with the
        // partner Waystone panel.
        private void HubPage()
        {
            var page = AddPage("Hub");
            var held = Heading(page, "Waystone code, markers, panel");
            var code = new CodeDisplay(null);
            // A sample six-character code in the display, with the display wrapped in a menu
            // panel.
            code.SetCode("K7QX2M");
            var panel = MenuKit.Panel("hub-code-panel");
            Relative(panel);
            panel.Add(code);
            Cell(held, panel, "code display");
            var card = InteractPrompt.New();
            card.AddToClassList("portal-countdown");
            // The vote card differs from the countdown card below by the extra vote-counting
            // class, its text, and the rim that VoteRim adds.
            card.Set("Waiting for 1 more");
            card.style.display = DisplayStyle.Flex;
            Relative(card);
            Cell(held, card, "vote card");
            var counting = InteractPrompt.New();
            counting.AddToClassList("portal-countdown");
            counting.AddToClassList("vote-counting");
            counting.Set("Rift");
            // The element that VoteRim.Add returns is made visible along with the card itself.
            VoteRim.Add(counting).style.display = DisplayStyle.Flex;
            counting.style.display = DisplayStyle.Flex;
            Relative(counting);
            Cell(held, counting, "countdown");
            var join = Heading(page, "Join pieces");
            var entry = new CodeEntry(null, withJoin: true);
            // The entry field is prefilled with the same sample code as the display, and the join
            // button is included.
            entry.Field.value = "K7QX2M";
            entry.style.width = 420;
            Cell(join, entry, "code entry");
            // A ConfirmRow built with its button texts and no actions, shown at a fixed width.
            var confirm = new ConfirmRow("Joining closes your own party. Everyone in it goes home.",
                "Close my party and join", null, null, "Cancel");
            confirm.style.display = DisplayStyle.Flex;
            confirm.style.width = 440;
            Cell(join, confirm, "confirm row");
            var waystonePanel = MenuKit.Panel("hub-waystone-panel");
            waystonePanel.AddToClassList("hub-panel");
            Relative(waystonePanel);
            // Title and note are read from WaystoneMenu for the guest role at the Menu step, so
            // they match what that menu shows.
            waystonePanel.Add(MenuKit.Title(WaystoneMenu.Title(HubRole.Guest)));
            waystonePanel.Add(MenuKit.Text("m-muted",
                WaystoneMenu.Note(HubRole.Guest, WaystoneStep.Menu)));
            waystonePanel.Add(new CodeEntry(null, withJoin: false));
            // The buttons' labels and main flags come from WaystoneMenu. No action is attached, so
            // they do nothing when clicked.
            var row = MenuKit.Row(
                MenuKit.ButtonFor(WaystoneMenu.Label(WaystoneAction.Cancel), null, WaystoneMenu.IsMain(WaystoneAction.Cancel), false),
                MenuKit.ButtonFor(WaystoneMenu.Label(WaystoneAction.Join), null, WaystoneMenu.IsMain(WaystoneAction.Join), false));
            row.AddToClassList("hub-join-row");
            waystonePanel.Add(row);
            Cell(join, waystonePanel, "Waystone panel");
        }

        /// <summary>
        /// Clears every offset and the translate and sets relative position, so a piece placed by
        /// its own styles sits in the cell's normal flow.
        /// </summary>
        private static void Relative(VisualElement piece)
        {
            piece.style.position = Position.Relative;
            piece.style.left = 0;
            piece.style.right = 0;
            piece.style.top = 0;
            piece.style.bottom = 0;
            piece.style.translate = new Translate(0, 0);
        }

        private static void AddIcon(VisualElement row, HashSet<Sprite> seen, Sprite sprite, string name)
        {
            // A null sprite is skipped. HashSet.Add returns false for a sprite already drawn, so a
            // repeated sprite is skipped too and adds no cell.
            if (sprite == null || !seen.Add(sprite)) return;
            var icon = new VisualElement();
            icon.AddToClassList("kit-icon");
            icon.style.backgroundImage = new StyleBackground(sprite);
            Cell(row, icon, name);
        }
    }
}
