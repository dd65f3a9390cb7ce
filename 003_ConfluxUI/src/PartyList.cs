using System;
using System.Collections.Generic;
using System.Globalization;
using Conflux.Game;
using Conflux.Sim;
using Conflux.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>The other players, one row each: name, health bar, ultimate, gold.</summary>
    public sealed class PartyList : VisualElement
    {
        /// <summary>
        /// Every row is built up front and shown or hidden later; none are created or removed after
        /// construction.
        /// </summary>
        private const int Rows = 3;               // up to four people in the run

        private readonly AbilityIcons _icons;
        private readonly RunIcons _runIcons;
        private readonly Action<VisualElement, int, int> _registerItem;
        private readonly List<Row> _rows = new List<Row>();

        /// <summary>A row's equipment row gained or lost its icons. Ultimate icons register through
        /// <paramref name="registerUltimate"/> at construction; item icons arrive only once a player equips,
        /// so their holder learns of them here.</summary>
        public Action<int> ItemsChanged;

        public PartyList(AbilityIcons icons, RunIcons runIcons = null,
            Action<VisualElement, int, int> registerItem = null, Action<VisualElement, int> registerUltimate = null)
        {
            _icons = icons;
            _runIcons = runIcons;
            _registerItem = registerItem;
            pickingMode = PickingMode.Ignore;     // decorative — never takes the click or the press
            AddToClassList("party-list");
            for (int i = 0; i < Rows; i++) { var row = BuildRow(); _rows.Add(row); registerUltimate?.Invoke(row.Icon, i); }
        }

        /// <summary>Whether <paramref name="element"/> is an equipment icon of row <paramref name="row"/> — it
        /// may have been recreated since a holder last looked, so these are asked for fresh rather than held.</summary>
        public bool HasItemIcon(int row, VisualElement element) =>
            row >= 0 && row < _rows.Count && Array.IndexOf(_rows[row].ItemIcons, element) >= 0;

        /// <summary>
        /// This does not check the range, unlike PlayerIdOf.
        /// </summary>
        public PlayerTag TagOf(int row) => _rows[row].Tag;

        /// <summary>Who row <paramref name="row"/> shows, or -1 — they show elsewhere when the local player
        /// goes down, so a watch on their presence must ask rather than assume the slot.</summary>
        public int PlayerIdOf(int row) => row >= 0 && row < _rows.Count ? _rows[row].PlayerId : -1;

        /// <summary>Refreshes the rows from the world. <paramref name="titles"/> resolves a bot's equipped
        /// title on the run page; without one, the players' own looks supply it.</summary>
        public void Show(SimWorld world, RunState run, int localId, System.Func<int, string> titles = null)
        {
            titles ??= PlayerLooks.TitleFor;
            int shown = 0;
            // With one player or none there is nobody else to list, so every row is hidden and so
            // is the panel.
            if (world != null && world.Players.Count > 1)
                for (int i = 0; i < world.Players.Count && shown < _rows.Count; i++)
                {
                    var player = world.Players[i];
                    if (player.Id == localId) continue;
                    var member = run?.For(player.Id);
                    // A player with no run entry gets no ultimate art and no gold chip, and their
                    // class comes from PlayerClasses.
                    var ultimate = member != null ? member.Ultimate : 0;

                    var row = _rows[shown];
                    var shownName = PlayerNames.For(player.Id);
                    var preset = PlayerNames.BotThemeTitle(player.Id);
                    row.Root.tooltip = preset == null ? shownName : shownName + " · " + preset;
                    row.Name.tooltip = row.Root.tooltip;
                    // A team theme reads where a title would go, so the label never hides another row's
                    // content when titles are hidden. Mobile shows no titles, so neither does a team.
                    var title = preset == null ? titles(player.Id) : "";
                    var text = preset ?? TitleText.Display(title);
                    row.Preset.enableRichText = true;
                    if (row.Preset.text != text) row.Preset.text = text;
                    // A team theme gets no title styling. Only a real title is handed to
                    // TitleText.Style.
                    TitleText.Style(row.Preset, preset == null ? title : "");
                    row.Preset.EnableInClassList("party-title", preset == null);
                    // When the text is empty the label is hidden rather than left as a blank line
                    // in the row.
                    row.Preset.style.display = MobileInputMode.Enabled || text.Length == 0 ? DisplayStyle.None : DisplayStyle.Flex;
                    if (row.ShownName != shownName) { row.ShownName = shownName; row.Name.text = shownName; }
                    // A new occupant forces ShowItems to redraw and fire ItemsChanged, even if
                    // their equipment key happens to equal the previous occupant's.
                    if (row.PlayerId != player.Id) row.ItemsKey = int.MinValue;  // a row showing a new player shows all new items
                    row.PlayerId = player.Id;
                    int index = shown;
                    // member is not null here, since without one the ultimate falls back to
                    // AbilityId.None.
                    var art = ultimate != AbilityId.None && _icons != null ? _icons.For(ultimate, member.UltimateFacet)
                        : null;
                    // The name is passed as null because the name label was already updated above,
                    // only when it changed.
                    ShowRow(index, name: null, icon: art,
                        fill: HudModel.Health(player),
                        segments: SegmentBar.SegmentsFor((float)player.MaxHealth),
                        down: !player.Alive,
                        charge: PartyRowModel.Charge(player),
                        ready: PartyRowModel.Ready(player),
                        gold: member?.Gold,
                        health: Mathf.CeilToInt(Mathf.Max(0f, (float)player.Health)),
                        maxHealth: Mathf.CeilToInt((float)player.MaxHealth));
                    row.Tag.Set(player.Id, member != null ? member.Class : PlayerClasses.Of(player.Id), shown: true);
                    row.Root.EnableInClassList("party-row--fire", member != null && member.Class == ClassId.Pyromancer);
                    row.Root.EnableInClassList("party-row--frost", member != null && member.Class == ClassId.Cryomancer);
                    row.Root.EnableInClassList("party-row--storm", member != null && member.Class == ClassId.Stormcaller);
                    ShowItems(row, member, run);
                    shown++;
                }

            // Rows left over are hidden and their identity cleared, so PlayerIdOf gives -1 for
            // them and a player who later fills the slot counts as new.
            for (int i = shown; i < _rows.Count; i++)
            {
                _rows[i].Root.style.display = DisplayStyle.None;
                _rows[i].PlayerId = -1;
                _rows[i].ItemsKey = int.MinValue;
            }
            style.display = shown > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }

        public void ShowRow(int index, string name, Sprite icon, float fill, int segments, bool down,
            float charge = 0f, bool ready = false, int? gold = null, int health = -1, int maxHealth = -1)
        {
            var row = _rows[index];
            row.Root.style.display = DisplayStyle.Flex;
            // This is public and can be called without Show, so it also makes the panel visible.
            style.display = DisplayStyle.Flex;
            if (name != null) row.Name.text = name;
            row.GoldRoot.style.display = gold.HasValue ? DisplayStyle.Flex : DisplayStyle.None;
            if (gold.HasValue && row.ShownGold != gold.Value)
            {
                row.ShownGold = gold.Value;
                row.Gold.text = gold.Value.ToString("N0", CultureInfo.InvariantCulture);
            }
            // The cached value starts at int.MinValue, so the first call always writes the text,
            // even when health is -1 and the label ends up empty.
            if (row.ShownHealth != health || row.ShownMax != maxHealth)
            {
                row.ShownHealth = health; row.ShownMax = maxHealth;
                // A health of -1, or a max of zero or less, means unknown, and the label is left
                // empty instead of showing a fraction.
                row.Health.text = health >= 0 && maxHealth > 0
                    ? health.ToString(CultureInfo.InvariantCulture) + " / " + maxHealth.ToString(CultureInfo.InvariantCulture)
                    : string.Empty;
            }
            // Sprites are compared by reference, so the background is only rebuilt when the art
            // changes.
            if (icon != row.ShownIcon) { row.ShownIcon = icon; row.IconArt.style.backgroundImage = icon != null ? new StyleBackground(icon) : new StyleBackground(StyleKeyword.None); }
            row.Bar.Segments = segments;
            row.Bar.Fill = fill;
            // Ghost is set to Fill, so this row never draws a trailing damage ghost.
            row.Bar.Ghost = fill;
            row.Root.EnableInClassList("party-row--down", down);
            var key = PartyRowModel.UltimateKey(charge, ready);
            // The fill height and the ready class change only when the bucketed key changes, not
            // on every small change in charge.
            if (key != row.UltKey)
            {
                row.UltKey = key;
                // When ready, the fill is drawn full whatever the charge is.
                row.UltFill.style.height = Length.Percent(ready ? 100f : Mathf.Clamp01(charge) * 100f);
                row.Icon.EnableInClassList("party-icon--ready", ready);
            }
        }

        private void ShowItems(Row row, RunPlayer member, RunState run)
        {
            bool mobile = MobileInputMode.Enabled;
            // The mobile flag is part of the key so that switching input mode counts as a change,
            // which fires ItemsChanged and updates the ItemsRoot display even when the equipment
            // is the same.
            var key = HashCode.Combine(mobile, member == null ? 0 : PartyRowModel.EquipmentKey(member, run));
            if (key == row.ItemsKey) return;      // the holder rebuilds the hover chips on exactly this change
            row.ItemsKey = key;
            // The holder is told before the icons below are restyled, and only when the key has
            // changed, so its hover chips follow the same change detection as this row.
            ItemsChanged?.Invoke(_rows.IndexOf(row));

            bool any = false;
            for (int i = 0; i < 4; i++)
            {
                var id = member != null ? member.Equipped[i] : RelicId.None;
                // Tiers is read only for filled slots, and member is never null there, because a
                // null member always yields RelicId.None. A tier of zero hides the slot's box.
                int tier = id == RelicId.None ? 0 : member.Tiers[i];
                row.ItemBoxes[i].style.display = tier > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                if (tier == 0) continue;
                any = true;
                var icon = _runIcons != null ? _runIcons.For(id) : null;
                row.ItemIcons[i].style.backgroundImage = icon != null ? new StyleBackground(icon) : new StyleBackground(StyleKeyword.None);
                row.ItemIcons[i].EnableInClassList("relic-icon--spent", PartyRowModel.Spent(member, i, run));
                // Each slot has three pips. A tier above three lights all three.
                for (int b = 0; b < 3; b++) row.ItemPips[i][b].EnableInClassList("party-item-pip--on", b < tier);
            }
            row.ItemsRoot.style.display = any && !mobile ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private Row BuildRow()
        {
            var row = new Row();
            row.Root = new VisualElement { pickingMode = PickingMode.Ignore };
            row.Root.AddToClassList("party-row");
            row.Name = new Label { pickingMode = PickingMode.Ignore };
            row.Name.AddToClassList("party-name");
            row.Icon = new VisualElement { pickingMode = PickingMode.Ignore };
            row.Icon.AddToClassList("party-icon");
            row.UltFill = new VisualElement { pickingMode = PickingMode.Ignore };
            row.UltFill.AddToClassList("party-ult-fill");
            row.Icon.Add(row.UltFill);
            row.IconArt = new VisualElement { pickingMode = PickingMode.Ignore };
            row.IconArt.AddToClassList("party-icon-art");
            row.Icon.Add(row.IconArt);
            row.Root.Add(row.Icon);

            var body = new VisualElement { pickingMode = PickingMode.Ignore };
            body.AddToClassList("party-body");
            row.Root.Add(body);
            var identity = new VisualElement { pickingMode = PickingMode.Ignore };
            identity.AddToClassList("party-header");
            body.Add(identity);
            row.Preset = new Label { pickingMode = PickingMode.Ignore, name = "bot-preset" };   // the bot's preset title, so a glance at the row says what it plays as
            row.Preset.AddToClassList("party-preset");
            body.Add(row.Preset);
            row.Preset.style.display = DisplayStyle.None;
            row.Tag = new PlayerTag();
            row.Tag.AddToClassList("party-tag");
            identity.Add(row.Tag);
            identity.Add(row.Name);
            row.GoldRoot = new VisualElement { pickingMode = PickingMode.Ignore };
            row.GoldRoot.AddToClassList("party-gold");
            var goldIcon = new VisualElement { pickingMode = PickingMode.Ignore };
            goldIcon.AddToClassList("party-gold-icon");
            if (_runIcons?.Gold != null) goldIcon.style.backgroundImage = new StyleBackground(_runIcons.Gold);
            row.GoldRoot.Add(goldIcon);
            row.Gold = new Label { pickingMode = PickingMode.Ignore };
            row.Gold.AddToClassList("party-gold-text");
            row.Gold.AddToClassList("t-num");
            row.GoldRoot.Add(row.Gold);
            row.GoldRoot.style.display = DisplayStyle.None;
            identity.Add(row.GoldRoot);

            var vitals = new VisualElement { pickingMode = PickingMode.Ignore };
            vitals.AddToClassList("party-vitals");
            body.Add(vitals);
            row.Bar = new SegmentBar();
            row.Bar.AddToClassList("party-bar");
            vitals.Add(row.Bar);
            row.Health = new Label { pickingMode = PickingMode.Ignore };
            row.Health.AddToClassList("party-health-text");
            row.Health.AddToClassList("t-num");
            vitals.Add(row.Health);

            row.ItemsRoot = new VisualElement { pickingMode = PickingMode.Ignore };
            row.ItemsRoot.AddToClassList("party-items");
            // The row's index is its position in _rows before it is added, since the constructor
            // adds each row right after it is built.
            int rowIndex = _rows.Count;
            for (int i = 0; i < 4; i++)
            {
                var box = new VisualElement { pickingMode = PickingMode.Ignore };
                box.AddToClassList("party-item");
                var icon = new VisualElement { pickingMode = PickingMode.Ignore };
                icon.AddToClassList("party-item-icon");
                box.Add(icon);
                var pips = new VisualElement { pickingMode = PickingMode.Ignore };
                pips.AddToClassList("party-item-pips");
                row.ItemPips[i] = new VisualElement[3];
                for (int pip = 0; pip < 3; pip++)
                {
                    var bar = new VisualElement { pickingMode = PickingMode.Ignore };
                    bar.AddToClassList("party-item-pip");
                    pips.Add(bar);
                    row.ItemPips[i][pip] = bar;
                }
                box.Add(pips);
                box.style.display = DisplayStyle.None;
                row.ItemBoxes[i] = box;
                row.ItemIcons[i] = icon;
                row.ItemsRoot.Add(box);
                // The holder gets each item icon once, when it is created, with its row and slot.
                // Whether an icon still belongs to a row should be checked through HasItemIcon.
                _registerItem?.Invoke(icon, rowIndex, i);
            }
            // The DOWN label is always present; showing it depends on the party-row--down class
            // set in ShowRow.
            var down = new Label("DOWN") { pickingMode = PickingMode.Ignore };
            down.AddToClassList("party-down");
            down.AddToClassList("t-num");
            vitals.Add(down);
            body.Add(row.ItemsRoot);
            row.ItemsRoot.style.display = DisplayStyle.None;
            row.Root.style.display = DisplayStyle.None;
            Add(row.Root);
            return row;
        }

        private sealed class Row
        {
            public VisualElement Root;
            public Label Name, Preset;
            public PlayerTag Tag;
            public VisualElement GoldRoot;
            public Label Gold, Health;
            public VisualElement Icon, IconArt;
            public SegmentBar Bar;
            public string ShownName;
            /// <summary>
            /// The int.MinValue and -1 sentinels can never equal a real shown value, so the first
            /// refresh always writes.
            /// </summary>
            public int ShownGold = int.MinValue;
            public int ShownHealth = int.MinValue, ShownMax = int.MinValue;
            public Sprite ShownIcon;
            public VisualElement UltFill;
            public VisualElement ItemsRoot;
            public readonly VisualElement[] ItemBoxes = new VisualElement[4];
            public readonly VisualElement[] ItemIcons = new VisualElement[4];
            public readonly VisualElement[][] ItemPips = new VisualElement[4][];
            public int UltKey = -1;
            public int ItemsKey = int.MinValue;
            public int PlayerId = -1;
        }
    }

    /// <summary>Bot party row derivations — pure data, no widgets.</summary>
    public static class PartyRowModel
    {
        public const int ChargeBuckets = 20;

        public static float Charge(PlayerState player) =>
            Math.Clamp((float)(SimScalar.One - UltimateRules.CooldownFraction(player)), 0f, 1f);

        /// <summary>Ready is laid out beside a full bar, never as a state label; set precedence lives in
        /// <see cref="UltimateRules.Ready"/>.</summary>
        public static bool Ready(PlayerState player) => UltimateRules.Ready(player);

        public static int UltimateKey(PlayerState player) => UltimateKey(Charge(player), Ready(player));

        /// <summary>Twenty fill steps plus the ready flag — a changing float every frame would rerender a
        /// character's icon on every frame of a cooldown.</summary>
        public static int UltimateKey(float charge, bool ready) =>
            (int)(Math.Clamp(charge, 0f, 1f) * ChargeBuckets) * 2 + (ready ? 1 : 0);

        /// <summary>Every field a slot's icon, tier chips, cover flag, or last-breath readiness derives from.
        /// Bot rows, player HUD, and run page all hold one of these rather than repeating the fold — a field
        /// none of them draws belongs in nobody's key.</summary>
        public static int EquipmentKey(RunPlayer member, RunState run)
        {
            int hash = 0;
            // Each slot folds into the hash as the relic id times four plus its tier, which leaves
            // room for tiers 0 to 3 without overlapping the next id.
            for (int i = 0; i < member.Equipped.Length; i++)
                hash = hash * 31 + (int)member.Equipped[i] * 4 + member.Tiers[i];
            // Slot 3 holding a MirrorCurse also adds its charge state and whether the run is in a
            // room, because Spent reads both of these.
            if (member.Equipped[3] == RelicId.LastBreath)
                hash = hash * 31 + (member.LastBreathLeft > 0 ? 2 : 1) + (InRoom(run) ? 4 : 0);
            return hash;
        }

        public static bool InRoom(RunState run) => run != null && run.Phase == RoomPhase.Fighting;

        /// <summary>A spent mirror reads as dimmed — inside the room only, where a dimmed chip means its
        /// cover is actually gone.</summary>
        public static bool Spent(RunPlayer member, int slot, RunState run) =>
            member.Equipped[slot] == RelicId.LastBreath && member.LastBreathLeft <= 0 && InRoom(run);
    }
}
