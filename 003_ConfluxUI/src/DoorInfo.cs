/*
 * Builds three floating UI Toolkit panels once, one per offered door index, and refreshes them on
 * every Show call, placing each over its door's arch by projecting a simulation position through
 * the camera. For each door, Show first runs ShowHint, then decides whether the main panel is
 * open. It fills the caption, title, modifier rows, reward icon, card and vote rim from the run
 * and DoorVoteLook, and pins the panel with EdgePin inside the safe rect, clear of the blockers.
 * Each panel records whether it is open, so the enter motion plays only when a hidden panel
 * becomes shown. SetText and SetDisplay write only when the value differs.
 */
using Conflux.Game;
using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>
    /// The offered doors' panels, pinned above each door's arch: the reward's
    /// name, the room's modifiers, the card and the vote rim, plus a hint
    /// when the doors are locked.
    ///
    /// This view is display only: it decides nothing, sends nothing, and
    /// holds no gameplay state.
    /// </summary>
    public sealed class DoorInfo
    {
        /// <summary>
        /// World units above the floor height sampled under the arch midpoint, so the panel keeps
        /// the same clearance over uneven floors.
        /// </summary>
        public const float Height = 4.2f;
        /// <summary>
        /// How far back from the door slot, against its facing, the panel is
        /// anchored.
        /// </summary>
        public const float ArchDepth = 1.7f;
        /// <summary>
        /// The panel's visible anchor, not its hidden center.
        /// </summary>
        public static readonly Vector2 Pivot = new Vector2(0.5f, 1f);

        /// <summary>
        /// One panel per door index; Show loops over this length, so a door index of three or more
        /// gets no panel, and PanelOf answers null for it.
        /// </summary>
        private readonly Panel[] _panels = new Panel[3];
        private readonly RunIcons _icons;

        public DoorInfo(VisualElement root, RunIcons icons)
        {
            _icons = icons;
            // Ignore keeps the layer from taking pointer events; every element built below sets
            // Ignore as well.
            Layer = new VisualElement { name = "door-info-layer", pickingMode = PickingMode.Ignore };
            Layer.AddToClassList("hud-root");
            UiLayers.Add(root, Layer, UiLayer.StationLabels);
            // All panels are built here, so Show only updates existing elements and never creates
            // them per frame.
            for (int door = 0; door < _panels.Length; door++) _panels[door] = Build();
        }

        public VisualElement Layer { get; }

        /// <summary>
        /// An out-of-range door yields null rather than throwing.
        /// </summary>
        public VisualElement PanelOf(int door) =>
            door >= 0 && door < _panels.Length ? _panels[door].Root : null;

        private Panel Build()
        {
            var panel = new Panel { Root = MenuKit.Panel("door-info") };
            panel.Root.pickingMode = PickingMode.Ignore;
            // Hidden at start, matching Panel.Open's default of false, so the first open state in
            // Show is a transition that shows it and plays the enter motion.
            panel.Root.style.display = DisplayStyle.None;
            panel.Root.RemoveFromClassList("motion");

            // The body inside it carries the motion class, so the enter
            // slide plays on the body rather than the panel.
            var body = new VisualElement { pickingMode = PickingMode.Ignore };
            body.AddToClassList("door-info-body");
            body.AddToClassList("motion");
            panel.Body = body;
            panel.Root.Add(body);

            panel.Caption = MenuKit.Text("code-caption", "");
            body.Add(panel.Caption);

            // The reward's name row leads the card.
            var nameRow = new VisualElement { pickingMode = PickingMode.Ignore };
            nameRow.AddToClassList("door-info-row");
            body.Add(nameRow);
            panel.NameRow = nameRow;
            panel.Icon = new VisualElement { pickingMode = PickingMode.Ignore };
            panel.Icon.AddToClassList("door-info-mod-icon");
            nameRow.Add(panel.Icon);
            panel.Name = MenuKit.Text("door-info-mod-name", "");
            panel.Name.AddToClassList("door-info-reward");
            nameRow.Add(panel.Name);

            panel.Mods = new VisualElement { pickingMode = PickingMode.Ignore };
            panel.Mods.AddToClassList("door-info-mods");
            body.Add(panel.Mods);
            // Five rows, matching the five-slot arrays in Panel and the loop in ShowMods; a spec
            // with more than five modifiers shows only its first five.
            for (int i = 0; i < 5; i++)
            {
                var row = new VisualElement { pickingMode = PickingMode.Ignore };
                row.AddToClassList("door-info-mod");
                row.style.display = DisplayStyle.None;
                panel.Mods.Add(row);
                panel.ModIcons[i] = new VisualElement { pickingMode = PickingMode.Ignore };
                panel.ModIcons[i].AddToClassList("door-info-mod-icon");
                row.Add(panel.ModIcons[i]);
                panel.ModNames[i] = MenuKit.Text("door-info-mod-name", "");
                panel.ModNames[i].pickingMode = PickingMode.Ignore;
                row.Add(panel.ModNames[i]);
            }

            panel.Card = MenuKit.Text("door-info-card", "");
            panel.Card.style.display = DisplayStyle.None;
            body.Add(panel.Card);

            panel.Rim = VoteRim.Add(panel.Root);
            panel.Pin = new EdgePin(panel.Root, Pivot);

            // Caption, Name and Card come from MenuKit.Text, so Ignore is set on them here to keep
            // the whole panel click-through.
            foreach (var label in new[] { panel.Caption, panel.Name, panel.Card })
                label.pickingMode = PickingMode.Ignore;
            Layer.Add(panel.Root);

            // The locked-doors hint: a lock icon and the line under it.
            panel.Hint = MenuKit.Panel("door-info");
            panel.Hint.pickingMode = PickingMode.Ignore;
            panel.Hint.style.display = DisplayStyle.None;
            panel.Hint.RemoveFromClassList("motion");
            panel.HintIcon = new VisualElement { pickingMode = PickingMode.Ignore };
            panel.HintIcon.AddToClassList("door-info-lock");
            panel.Hint.Add(panel.HintIcon);
            // The text is fixed; ShowHint toggles this label by levelUpsRequired, so the hint can
            // show the lock icon alone.
            panel.HintText = MenuKit.Text("door-info-card", "Level-ups required");
            panel.HintText.pickingMode = PickingMode.Ignore;
            panel.Hint.Add(panel.HintText);
            // The hint is added to the layer beside the panel rather than inside it, so it can
            // show while the door panel itself is hidden.
            Layer.Add(panel.Hint);
            panel.HintPin = new EdgePin(panel.Hint, Pivot);
            return panel;
        }

        /// <param name="hintCovered">Covers only the hint; defaults to covered.</param>
        /// <param name="levelUpsRequired">Shows the hint's line that level-ups are required.</param>
        public void Show(SimWorld world, int localPlayerId, Camera camera, bool covered, Rect safe,
            System.Collections.Generic.IReadOnlyList<Rect> blockers,
            bool? hintCovered = null, bool levelUpsRequired = false)
        {
            // When world is null, run is null too; ShowHint checks run itself and hides the hint.
            var run = world?.Run;
            for (int door = 0; door < _panels.Length; door++)
            {
                var panel = _panels[door];
                // A null hintCovered falls back to covered, so the hint and the panels can be
                // covered independently only when the caller asks.
                ShowHint(panel, run, door, camera, hintCovered ?? covered, safe, blockers,
                    levelUpsRequired);
                // A missing camera forces the panel closed, since ArchAnchor cannot project
                // without one.
                bool open = camera != null && !covered && DoorVoteLook.Shown(run, door);
                // Acting only on a change keeps the display write and the enter motion from
                // repeating every frame.
                if (open != panel.Open)
                {
                    panel.Open = open;
                    panel.Root.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
                    if (open)
                    {
                        // A panel that disappeared at its held spot must meet
                        // the next one where its reveal begins. The slide
                        // enter state is on the motion body, not the panel.
                        panel.Pin.Reset();
                        Motion.Enter(panel.Body);
                    }
                }

                if (!open) continue;

                // Read only once the panel is open, so a closed door never indexes the offer.
                var spec = run.Offer[door];
                SetText(panel.Caption, DoorVoteLook.Caption(run));
                string title = DoorVoteLook.Title(run, door);
                // An empty title hides the whole name row, including the reward icon inside it.
                bool hasTitle = title.Length > 0;
                SetDisplay(panel.NameRow, hasTitle);
                if (hasTitle) SetText(panel.Name, title);
                ShowMods(panel, spec);
                // The reward icon is seeded once per panel and never changes afterwards, even when
                // the door's title does: only a Boss door has a title.
                if (hasTitle && !panel.IconSeeded)
                {
                    panel.IconSeeded = true;
                    SetIcon(panel.Icon, _icons != null ? _icons.For(spec.Reward) : null);
                }

                // The card depends on the local player; an empty or null card hides its label.
                string card = DoorVoteLook.Card(world, localPlayerId, door);
                SetText(panel.Card, card);
                panel.Card.style.display = string.IsNullOrEmpty(card)
                    ? DisplayStyle.None : DisplayStyle.Flex;

                VoteRim.Show(panel.Rim, DoorVoteLook.Counting(world, door));

                // Layer.panel stays null until the layer is attached to a panel. The projection
                // needs it, so placement is skipped and the pin keeps its last position.
                if (Layer.panel != null)
                {
                    panel.Pin.Place(ArchAnchor(run, door, camera), safe, blockers, immediateDodge: false);
                }
            }
        }

        /// <summary>
        /// The panel point of the door's arch: ArchDepth back from the door
        /// slot against its facing, Height above the floor there.
        /// </summary>
        private UnityEngine.Vector2 ArchAnchor(RunState run, int door, Camera camera)
        {
            // The door index maps to an arena slot through DoorSlotOf. For example, a slot at (10,
            // 0) facing (1, 0) puts the midpoint at (10 - 1.7, 0) = (8.3, 0).
            int slot = run.DoorSlotOf(door);
            var doorSlot = run.Arena.Doors[slot];
            Vec2 midpoint = doorSlot.Position - doorSlot.Facing * SimScalar.FromSingle(ArchDepth);
            // The floor height is sampled at the midpoint's world position at height 0, then
            // Height is added, giving a world y of floor + 4.2.
            return RuntimePanelUtils.CameraTransformWorldToPanel(
                Layer.panel,
                SimSpace.ToWorld(midpoint, Height + FloorHeights.At(
                    SimSpace.ToWorld(midpoint, 0f))),
                camera);
        }

        private void ShowHint(
            Panel panel,
            RunState run,
            int door,
            Camera camera,
            bool covered,
            Rect safe,
            System.Collections.Generic.IReadOnlyList<Rect> blockers,
            bool levelUpsRequired)
        {
            // The hint shows only for a cleared room whose doors are locked, with no boss heal
            // running. The Offer.Count and Arena checks keep ArchAnchor from indexing past the
            // offer or into a missing arena.
            bool show = camera != null && !covered && run != null && !run.Over
                && run.Phase == RoomPhase.Cleared && run.DoorsLocked
                && run.BossHealTick == 0 && door < run.Offer.Count && run.Arena != null;
            // The pin is reset only when the hint goes from hidden to shown, mirroring the main
            // panel's reset on opening.
            if (show && panel.Hint.style.display != DisplayStyle.Flex)
                panel.HintPin.Reset();
            SetDisplay(panel.Hint, show);
            if (!show) return;

            // A null icon source or a missing lock sprite hides the icon element instead of
            // leaving a stale image.
            SetIcon(panel.HintIcon, _icons != null ? _icons.Lock : null);
            SetDisplay(panel.HintText, levelUpsRequired);
            // Without a panel the projection cannot run, so the hint stays visible at its last
            // pinned spot.
            if (Layer.panel == null) return;
            panel.HintPin.Place(
                ArchAnchor(run, door, camera), safe, blockers, immediateDodge: false);
        }

        private static void SetIcon(VisualElement icon, UnityEngine.Sprite sprite)
        {
            // StyleKeyword.Null removes the inline background image, letting any stylesheet value
            // apply.
            icon.style.backgroundImage = sprite != null
                ? new StyleBackground(sprite) : new StyleBackground(StyleKeyword.Null);
            icon.style.display = sprite != null ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private static void SetDisplay(VisualElement element, bool on)
        {
            var value = on ? DisplayStyle.Flex : DisplayStyle.None;
            // Comparing first avoids rewriting the inline style, and dirtying layout, on every
            // frame.
            if (element.style.display.value != value) element.style.display = value;
        }

        /// <summary>One row per modifier; rows past the spec's count are hidden.</summary>
        private void ShowMods(Panel panel, RoomSpec spec)
        {
            int count = spec.Count;
            // The whole modifier list collapses when the spec has no modifiers.
            panel.Mods.style.display = count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            for (int i = 0; i < 5; i++)
            {
                var row = panel.ModIcons[i].parent;
                bool live = i < count;
                row.style.display = live ? DisplayStyle.Flex : DisplayStyle.None;
                if (!live) continue;
                var mod = spec[i];
                SetText(panel.ModNames[i], DoorVoteLook.ModifierLine(mod));
                // The icon is looked up and reassigned only when the row's modifier kind differs
                // from the kind it last showed.
                if (panel.ShownMods[i] != mod.Kind)
                {
                    panel.ShownMods[i] = mod.Kind;
                    var icon = _icons != null ? _icons.For(mod.Kind) : null;
                    panel.ModIcons[i].style.backgroundImage = icon != null
                        ? new StyleBackground(icon) : new StyleBackground(StyleKeyword.Null);
                }
            }
        }

        private static void SetText(Label label, string text)
        {
            // Assigning the same text again would still mark the label changed, so the write is
            // skipped when nothing differs.
            if (label.text != text) label.text = text;
        }

        /// <summary>
        /// Handles to one door's elements, plus the per-panel state that Show carries between
        /// calls.
        /// </summary>
        private sealed class Panel
        {
            public VisualElement Root;
            public VisualElement Body;
            public Label Caption;
            public VisualElement Mods;
            public readonly VisualElement[] ModIcons = new VisualElement[5];
            public readonly Label[] ModNames = new Label[5];
            public VisualElement Icon;
            public Label Name;
            public VisualElement NameRow;
            public bool IconSeeded;
            public Label Card;
            public VisualElement Rim;
            public Sprite ShownIcon;

            /// <summary>
            /// Mirrors whether Root is displayed; Show compares it with the new open state to
            /// detect the hidden-to-shown transition.
            /// </summary>
            public bool Open;
            public EdgePin Pin;
            public VisualElement Hint;
            public VisualElement HintIcon;
            public Label HintText;
            public EdgePin HintPin;

            /// <summary>
            /// The last modifier kind whose icon each row was given, compared in ShowMods before
            /// reloading an icon.
            /// </summary>
            public readonly RoomModifier[] ShownMods = new RoomModifier[5];
        }
    }
}
