using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>Tells the local player they are spectating, when they will rejoin and whom they watch.
    /// When switching is allowed, a click or tap on the banner switches to another teammate.</summary>
    public sealed class SpectateBanner : VisualElement
    {
        public SpectateBanner(System.Action switchTeammate = null)
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("spectate-banner");
            // The banner ignores pointer input by default; only Body becomes clickable, and only
            // when switching is allowed.
            Body = Kit.Framed<VisualElement>(new VisualElement { pickingMode = PickingMode.Ignore }, ShapeKind.Chamfer);
            Body.AddToClassList("spectate-body");
            Add(Body);

            Heading = new Label(Title) { pickingMode = PickingMode.Ignore };
            Heading.AddToClassList("spectate-title");
            Body.Add(Heading);

            Watching = new Label { pickingMode = PickingMode.Ignore };
            Watching.AddToClassList("spectate-watching");
            Body.Add(Watching);

            // With a null callback the manipulator fires nothing, so a banner built without one
            // never switches.
            _switch = new Clickable(switchTeammate);
            Body.AddManipulator(_switch);

            style.display = DisplayStyle.None;
        }

        /// <summary>The message the player reads while the local character is down. Held as a named constant
        /// so the host's guard, the panel and any test share one phrase.</summary>
        public const string Title = "Joining at the next room…";
        /// <summary>The message shown in practice.</summary>
        public const string PracticeTitle = "Joining practice…";
        /// <summary>The message shown when rejoining waits for the floor boss.</summary>
        public const string AfterBossTitle = "Joining after the floor boss…";
        /// <summary>The message shown while the character stays down until a teammate lifts them or the
        /// room is cleared.</summary>
        public const string FallenTitle = "A teammate can lift you, or rise when the room is cleared";

        public VisualElement Body { get; }
        public Label Heading { get; }
        public Label Watching { get; }

        /// <summary>Shows or hides the banner. <paramref name="watching"/> is the name of whom the player
        /// watches; empty or absent falls back to a waiting line. A switch hint is added when switching is
        /// possible.</summary>
        public void Show(bool spectating, string watching, bool afterBoss = false,
            bool practice = false, bool fallen = false, bool touch = false, bool canSwitch = false)
        {
            style.display = spectating ? DisplayStyle.Flex : DisplayStyle.None;
            if (!spectating) return;
            // The first matching flag wins: fallen, then practice, then after-boss, then the
            // default title.
            string title = fallen ? FallenTitle : practice ? PracticeTitle : afterBoss ? AfterBossTitle : Title;
            if (Heading.text != title) Heading.text = title;
            // Picking is set on every call, so turning switching off makes the banner stop taking
            // clicks at once.
            Body.pickingMode = canSwitch ? PickingMode.Position : PickingMode.Ignore;
            string hint = canSwitch ? touch ? "Tap to switch" : "Click to switch" : null;
            // Rebuilds the watching line only when the name or hint changed; _shownOnce makes the
            // first call draw even when both are null.
            if (_shownOnce && watching == _shownName && hint == _shownHint) return;
            _shownOnce = true;
            _shownName = watching;
            _shownHint = hint;
            Watching.text = string.IsNullOrEmpty(watching) ? "Waiting for the party"
                : hint != null ? "Watching " + watching + "  ·  " + hint : "Watching " + watching;
        }

        private string _shownName, _shownHint;
        private bool _shownOnce;
        private readonly Clickable _switch;
    }
}
