using System;
using System.Globalization;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    public static class SpawnerModel
    {
        /// <summary>
        /// The order of these arrays fixes the button order, and the panel stores indices into
        /// them, so reordering changes what a stored selection means.
        /// </summary>
        public static readonly EnemyKind[] Kinds =
        {
            EnemyKind.Runner, EnemyKind.Spitter, EnemyKind.Bruiser, EnemyKind.Shielder,
            EnemyKind.Leaper, EnemyKind.Charger, EnemyKind.Bombardier, EnemyKind.Mender,
        };
        public static readonly EnemyModifier[] Modifiers =
            { EnemyModifier.None, EnemyModifier.Enraged, EnemyModifier.Warded, EnemyModifier.Swift, EnemyModifier.Brood };
        public static readonly int[] Counts = { 1, 3, 5 };

        public static string Name(EnemyKind kind) => kind.ToString();
        public static string ModifierName(EnemyModifier modifier) =>
            modifier == EnemyModifier.None ? "None" : modifier.ToString();
        public static string AliveText(int alive) =>
            alive.ToString(CultureInfo.InvariantCulture) + " alive";
        /// <summary>
        /// The stepper's floor band is 1 to 30 inclusive.
        /// </summary>
        public static int ClampFloor(int floor) => SimMath.Clamp(floor, 1, 30);
        /// <summary>
        /// Shows the floor with its multiplier to two decimals, using the invariant culture so the
        /// separator does not change with the device locale.
        /// </summary>
        public static string FloorText(int floor) => "Floor " + floor.ToString(CultureInfo.InvariantCulture)
            + "  ×" + ((float)RunState.FloorMultiplier(floor)).ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>The practice panel: pick which enemy to spawn, with which modifier, how many, and at which
    /// floor, then send the pack in or clear the room. On touch devices the options scroll and a close
    /// button is shown.</summary>
    public sealed class SpawnerScreen : ScreenPanel
    {
        /// <summary>the panel stepping aside, so the standing fight is visible again</summary>
        public event Action CloseRequested;
        /// <summary>the action a press sends</summary>
        public event Action<PlayerAction> Act;

        public SpawnerScreen() : base("Spawner")
        {
            AddToClassList("spawner-screen");
            Corner.text = "practice";
            // The options live in one container that ConfigureTouch moves between the scroll view
            // and the body.
            _content = Child(Body, "spawner-content");
            _scroll = new ScrollView(ScrollViewMode.Vertical);
            _scroll.AddToClassList("practice-scroll");
            Body.Add(_scroll);
            _close = Kit.Button("Close", () => CloseRequested?.Invoke(), false, false);
            _close.name = "mobile-spawner-close";
            _close.AddToClassList("practice-close");
            // The close button sits next to the title rather than in the body; it is hidden unless
            // touch mode is on.
            Title.parent.Add(_close);
            TouchHint = string.Empty;

            Text(_content, "panel-section", "Enemy");
            VisualElement kinds = Child(_content, "spawner-row");
            for (int i = 0; i < _kindButtons.Length; i++)
            {
                // Copies the loop index so each click handler keeps its own value rather than
                // sharing the loop variable.
                int index = i;
                _kindButtons[i] = Option(kinds, SpawnerModel.Name(SpawnerModel.Kinds[i]),
                    () => { _kind = index; Mark(); });
            }

            Text(_content, "panel-section", "Modifiers");
            VisualElement modifiers = Child(_content, "spawner-row");
            for (int i = 0; i < _modifierButtons.Length; i++)
            {
                int index = i;
                _modifierButtons[i] = Option(modifiers, SpawnerModel.ModifierName(SpawnerModel.Modifiers[i]),
                    () => { _modifier = index; Mark(); });
            }

            Text(_content, "panel-section", "Count");
            VisualElement counts = Child(_content, "spawner-row");
            for (int i = 0; i < _countButtons.Length; i++)
            {
                int index = i;
                _countButtons[i] = Option(counts, SpawnerModel.Counts[i].ToString(CultureInfo.InvariantCulture),
                    () => { _count = index; Mark(); });
            }

            Text(_content, "panel-section", "Monster and Ultimate Facet Floor");
            VisualElement stepper = Child(_content, "spawner-row");
            stepper.AddToClassList("spawner-stepper");
            Option(stepper, "–", () => StepFloor(-1)).name = "spawner-floor-down";
            _floorLabel = Text(stepper, "spawner-floor");
            Option(stepper, "+", () => StepFloor(1)).name = "spawner-floor-up";
            _floorLabel.text = SpawnerModel.FloorText(_floor);

            _alive = Text(Body, "spawner-alive");

            VisualElement buttons = Child(Body, "panel-buttons");
            buttons.Add(Kit.Button("Spawn", () => Act?.Invoke(Pack), true, false));
            buttons.Add(Kit.Button("Clear", () => Act?.Invoke(PlayerAction.ClearEnemies()), false, false));

            // Highlights the default selections (index 0 of each list) and writes the first status
            // line.
            Mark();
            // Runs once here because _touch starts null, so the first call always lays the panel
            // out.
            ConfigureTouch();
        }

        /// <summary>what pressing Spawn will send</summary>
        public PlayerAction Pack => PlayerAction.SpawnEnemies(
            SpawnerModel.Kinds[_kind], SpawnerModel.Modifiers[_modifier], SpawnerModel.Counts[_count]);

        /// <summary>the practice floor the stepper shows</summary>
        public int Floor => _floor;

        /// <summary>shows the floor and the alive count as the world has them. The floor is taken over
        /// only when the world's floor changes, and the status line is redrawn only when something
        /// it shows changed.</summary>
        public void Show(SimWorld world)
        {
            ConfigureTouch();
            CanChoose(false);
            // Outside practice, or without a run, the floor reads as 1.
            int floor = world.Run?.Practice?.Floor ?? 1;
            // Only a change in the world's floor overwrites the local floor, so a step not yet
            // echoed back is not undone every frame.
            bool floorShown = floor != _worldFloorSeen;
            if (floorShown)
            {
                _worldFloorSeen = floor;
                _floor = floor;
                _floorLabel.text = SpawnerModel.FloorText(_floor);
            }
            int alive = PracticeRules.Alive(world);
            // Skips the string rebuild when neither the floor nor the alive count moved.
            if (!floorShown && alive == _aliveShown) return;
            _aliveShown = alive;
            RefreshStatus();
        }

        /// <summary>presses the floor widgets send: one step up or down, clamped to the supported
        /// band. A press at the edge stays silent, like a step with nowhere to go</summary>
        public void StepFloor(int delta)
        {
            int floor = SpawnerModel.ClampFloor(_floor + delta);
            // At either end of the band the clamp returns the same floor, and then no action is
            // sent.
            if (floor == _floor) return;
            _floor = floor;
            _floorLabel.text = SpawnerModel.FloorText(_floor);
            RefreshStatus();
            // The label updates before the world confirms; Show takes the world's value once its
            // floor changes.
            Act?.Invoke(PlayerAction.SetPracticeFloor(_floor));
        }

        private void ConfigureTouch()
        {
            // Returns early unless the mode flipped, so calling this every frame costs one
            // comparison.
            bool touch = MobileInputMode.Enabled;
            if (_touch == touch) return;
            _touch = touch;
            EnableInClassList("practice-touch", touch);
            _scroll.style.display = _close.style.display = touch
                ? DisplayStyle.Flex : DisplayStyle.None;
            // Detaches the options first so they are never parented twice; on desktop they go back
            // to the top of the body.
            _content.RemoveFromHierarchy();
            if (touch) _scroll.Add(_content);
            else Body.Insert(0, _content);
            RefreshStatus();
            CanChoose(false);
        }

        public void PressSpawn() => Act?.Invoke(Pack);
        public void PressClear() => Act?.Invoke(PlayerAction.ClearEnemies());

        private static KitButton Option(VisualElement row, string text, Action onClick)
        {
            KitButton button = Kit.Button(text, onClick, false, false);
            button.AddToClassList("spawner-option");
            row.Add(button);
            return button;
        }

        private void Mark()
        {
            for (int i = 0; i < _kindButtons.Length; i++) _kindButtons[i].EnableInClassList("k-button--main", i == _kind);
            for (int i = 0; i < _modifierButtons.Length; i++)
                _modifierButtons[i].EnableInClassList("k-button--main", i == _modifier);
            for (int i = 0; i < _countButtons.Length; i++) _countButtons[i].EnableInClassList("k-button--main", i == _count);
            RefreshStatus();
        }

        private void RefreshStatus()
        {
            // Before the first Show, _aliveShown is int.MinValue, which this reads as 0 alive.
            string alive = SpawnerModel.AliveText(Math.Max(0, _aliveShown));
            string label = SpawnerModel.Name(SpawnerModel.Kinds[_kind]);
            EnemyModifier modifier = SpawnerModel.Modifiers[_modifier];
            if (modifier != EnemyModifier.None) label = SpawnerModel.ModifierName(modifier) + " " + label;
            _alive.text = string.Format("{0} × {1} · {2} · {3}",
                SpawnerModel.Counts[_count], label, SpawnerModel.FloorText(_floor), alive);
        }

        /// <summary>the status line: count, enemy, floor and how many are still alive</summary>
        private readonly Label _alive;
        private readonly Label _floorLabel;
        /// <summary>the standing floor, taken from the world when its floor changes and stepped by the panel widgets</summary>
        private int _floor = 1;
        /// <summary>the floor last read from the world, so a local step is kept until the world's floor changes</summary>
        private int _worldFloorSeen = -1;
        private readonly KitButton[] _kindButtons = new KitButton[SpawnerModel.Kinds.Length];
        private readonly KitButton[] _modifierButtons = new KitButton[SpawnerModel.Modifiers.Length];
        private readonly KitButton[] _countButtons = new KitButton[SpawnerModel.Counts.Length];
        private int _kind, _modifier, _count;
        private readonly VisualElement _content;
        private readonly ScrollView _scroll;
        private readonly KitButton _close;
        private bool? _touch;
        private int _aliveShown = int.MinValue;
    }
}
