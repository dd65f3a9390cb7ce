/*
 * Turns the sim's warden or boss state into a flat snapshot and draws it as the top-centre boss
 * bar. BossBarModel.TryRead reads the world once per call, preferring the warden when one exists,
 * and packs name, element, health, stagger, stun and phase marks into a BossBarView. BossBar.Show
 * consumes that view each frame, applies an optional BossIntro that reveals and fades in the bar,
 * trails a ghost behind health, and rebuilds the phase marks only when the encounter or kind
 * changes. The health, stagger and stun ratios put into the view are each clamped to 0..1.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Conflux.Game;
using Conflux.Presentation;
using Conflux.Sim;

namespace Conflux.UI
{
    /// <summary>
    /// Per-frame snapshot: Health and Stagger are 0..1 fractions, Marks are health fractions where
    /// later phases begin, StunLeft is the share of the stagger window still to run, and Rising
    /// means the rising phase with no body spawned yet.
    /// </summary>
    public readonly struct BossBarView
    {
        public readonly string Name;
        public readonly Element Element;
        public readonly IReadOnlyList<float> Marks;
        public readonly float Health;
        public readonly float Stagger;
        public readonly bool Stun;
        public readonly float StunLeft;
        public readonly EnemyKind Kind;
        public readonly int Encounter;
        public readonly bool InRift;
        public readonly bool HasBody;
        public readonly bool Rising;
        public readonly bool Open;

        public BossBarView(string name, Element element, IReadOnlyList<float> marks, float health,
                           float stagger, bool stun, float stunLeft, EnemyKind kind, int encounter,
                           bool inRift, bool hasBody, bool rising, bool open)
        { Name = name; Element = element; Marks = marks; Health = health; Stagger = stagger;
            Stun = stun; StunLeft = stunLeft; Kind = kind; Encounter = encounter; InRift = inRift;
            HasBody = hasBody; Rising = rising; Open = open; }
    }

    public readonly struct BossIntro
    {
        public readonly float Reveal;
        public readonly float Alpha;
        public readonly bool Head;
        public readonly bool Active;
        public BossIntro(float reveal, float alpha, bool head, bool active)
        { Reveal = reveal; Alpha = alpha; Head = head; Active = active; }
        /// <summary>
        /// Fully revealed and opaque with the title shown; Show swaps it in for a default intro,
        /// whose all-zero fields would otherwise hide the bar.
        /// </summary>
        public static readonly BossIntro None = new BossIntro(1f, 1f, true, false);
    }

    public static class BossBarModel
    {
        public const string Name = "The Rift Warden";

        /// <summary>
        /// No body, a zero id or a non-positive max all read as full; otherwise 300 of 1200 health
        /// gives 0.25.
        /// </summary>
        public static float Health(WardenState s, EnemyState body)
        {
            float raised = body == null || s.EnemyId == 0 || body.MaxHealth <= SimScalar.Zero
                ? 1f : (float)(body.Health / body.MaxHealth);
            return Mathf.Clamp01(raised);
        }

        /// <summary>
        /// A threshold of zero or less adds no mark, so an encounter may get one mark or none.
        /// </summary>
        public static IReadOnlyList<float> PhaseMarks(int encounter)
        {
            var marks = new List<float>();
            if (WardenRules.Phase2At(encounter) > SimScalar.Zero) marks.Add((float)WardenRules.Phase2At(encounter));
            if (WardenRules.Phase3At(encounter) > SimScalar.Zero) marks.Add((float)WardenRules.Phase3At(encounter));
            return marks;
        }

        public static float StaggerFill(WardenState s, EnemyState body)
        {
            if (body == null || body.MaxHealth <= SimScalar.Zero) return 0f;
            // The meter is full when Stagger reaches the hold threshold scaled by max health: if
            // that product is 200, a stagger of 50 fills a quarter.
            return Mathf.Clamp01((float)(s.Stagger / (Tuning.WardenHoldStaggerThreshold * body.MaxHealth)));
        }

        /// <summary>Depletes: full while the meter climbs, empty as the broken-shell recovery returns.</summary>
        public static float StaggerShown(WardenState s, EnemyState body, int tick)
            => s.Staggered(tick) ? 1f - StunLeft(s, tick) : 1f - StaggerFill(s, body);

        public static bool StunActive(WardenState s, int tick) => s.Staggered(tick);

        /// <summary>
        /// renderTick may fall between sim ticks so the drain moves smoothly, while the stagger
        /// test still uses the whole tick. Example: end tick 130, render tick 100 and a 60-tick
        /// window leave 0.5.
        /// </summary>
        public static float StunLeft(WardenState s, int tick, float? renderTick = null)
            => s.Staggered(tick)
                ? Mathf.Clamp01((s.Ai.StateEndTick - (renderTick ?? tick))
                                / Tuning.Ticks(Tuning.StaggerSeconds))
                : 0f;

        public static bool PopsZero(EnemyKind kind, float amount)
            => (kind == EnemyKind.Warden || BossRules.Is(kind)) && amount >= 0f;

        /// <summary>The warden and the bosses speak one view model, so one bar draws them all.</summary>
        public static bool TryRead(SimWorld world, out BossBarView view, float? renderTick = null)
        {
            view = default;
            if (world == null) return false;
            int tick = world.Tick;

            // The warden is checked first, so when both a warden and a boss exist the bar shows
            // the warden.
            if (world.Warden is { } w)
            {
                var body = w.EnemyId != 0 ? world.FindEnemy(w.EnemyId) : null;
                // The warden's element is the one it currently holds; HasBody and Rising both key
                // off a nonzero enemy id, and the meter is open during a hold or a stagger.
                view = new BossBarView(BossLook.Name(EnemyKind.Warden), w.Current,
                    PhaseMarks(w.Encounter), Health(w, body), StaggerFill(w, body),
                    StunActive(w, tick), StunLeft(w, tick, renderTick),
                    EnemyKind.Warden, w.Encounter, w.InRift, w.EnemyId != 0,
                    w.Phase == WardenPhase.Rising && w.EnemyId == 0, w.InHold || w.Staggered(tick));
                return true;
            }
            if (world.Boss is not { } boss) return false;

            var enemy = boss.EnemyId != 0 ? world.FindEnemy(boss.EnemyId) : null;
            // Same rule as the warden's health: full until a body with positive max health is
            // found.
            float health = enemy == null || boss.EnemyId == 0 || enemy.MaxHealth <= SimScalar.Zero
                ? 1f : Mathf.Clamp01((float)(enemy.Health / enemy.MaxHealth));
            // Unlike the warden's, a boss's Stagger is used as a fraction directly and only
            // clamped.
            float stagger = Mathf.Clamp01((float)boss.Stagger);
            bool stun = boss.Staggered(tick);
            // Same drain as StunLeft, read from the boss's own StaggerEndTick.
            float stunLeft = stun
                ? Mathf.Clamp01((boss.StaggerEndTick - (renderTick ?? tick))
                                / Tuning.Ticks(Tuning.StaggerSeconds))
                : 0f;
            view = new BossBarView(BossLook.Name(boss.Kind), BossCatalog.Get(boss.Kind).Element,
                PhaseMarks(boss.Encounter), health, stagger, stun, stunLeft,
                boss.Kind, boss.Encounter, boss.InRift, boss.EnemyId != 0,
                boss.Phase == BossPhase.Rising && boss.EnemyId == 0, StaggerOpen(boss, tick));
            return true;
        }

        /// <summary>Whether the guard meter is open: always while staggered; Cuckoo only while venting,
        /// the Archivist only in its tome window, other bosses always.</summary>
        public static bool StaggerOpen(BossState s, int tick)
            => s.Staggered(tick) || (s.Kind == EnemyKind.ForgeBoss ? s.Venting
                : s.Kind != EnemyKind.LibraryBoss || s.InTomeWindow);

        /// <summary>What the meter pictures: while closed, the guard remaining; once stunned, the
        /// recovery draining.</summary>
        public static float StaggerShown(BossBarView v) => v.Stun ? 1f - v.StunLeft : 1f - v.Stagger;
    }

    /// <summary>HUD boss bar, top centre.</summary>
    public sealed class BossBar : VisualElement
    {
        public VisualElement Title => _title;

        private readonly Label _title;
        private readonly VisualElement _gem;
        private readonly VisualElement _gemPad;
        private readonly VisualElement _head;
        private readonly SegmentBar _health;
        private readonly VisualElement _marks;
        private readonly SegmentBar _stagger;
        /// <summary>
        /// Encounter and kind the current marks were built for; Show rebuilds when either differs,
        /// and the -1 start differs from any non-negative encounter.
        /// </summary>
        private int _marksFloor = -1;
        private EnemyKind _marksKind;
        /// <summary>
        /// Trailing health value behind the fill; reset to 1 whenever the bar hides, so the next
        /// fight's trail starts full.
        /// </summary>
        private float _ghost = 1f;

        public BossBar()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("boss-bar");
            style.display = DisplayStyle.None;

            // One downward column (the block flows vertically), the title above the bar, centred.
            _head = new VisualElement { pickingMode = PickingMode.Ignore };
            _head.AddToClassList("boss-head");
            Add(_head);
            _title = new Label("The Rift Warden") { pickingMode = PickingMode.Ignore };
            _title.AddToClassList("t-display");
            _title.AddToClassList("boss-title");
            _gemPad = new VisualElement { pickingMode = PickingMode.Ignore };
            _gemPad.AddToClassList("boss-gem-pad");
            _gemPad.style.display = DisplayStyle.None;
            _head.Add(_gemPad);
            _head.Add(_title);
            _gem = new VisualElement { pickingMode = PickingMode.Ignore };
            _gem.AddToClassList("boss-gem");
            _gem.style.display = DisplayStyle.None;
            _head.Add(_gem);
            var healthBox = new VisualElement { pickingMode = PickingMode.Ignore };
            healthBox.AddToClassList("boss-health-box");
            Add(healthBox);
            _health = new SegmentBar { Segments = 1 };
            _health.AddToClassList("hud-health");
            _health.AddToClassList("boss-health");
            healthBox.Add(_health);
            _marks = new VisualElement { pickingMode = PickingMode.Ignore };
            _marks.AddToClassList("boss-marks");
            healthBox.Add(_marks);
            _stagger = new SegmentBar { Segments = 1 };
            _stagger.AddToClassList("hud-xp");
            _stagger.AddToClassList("boss-stagger");
            Add(_stagger);
        }

        /// <summary>
        /// Called every frame; hides and returns when visible is false or TryRead finds neither
        /// warden nor boss.
        /// </summary>
        public void Show(SimWorld world, bool visible, float deltaTime, BossIntro intro = default,
                         float? renderTick = null)
        {
            if (!visible || !BossBarModel.TryRead(world, out var view, renderTick)) {
                style.display = DisplayStyle.None;
                _ghost = 1f;
                return;
            }
            style.display = DisplayStyle.Flex;
            // A default BossIntro has Reveal, Alpha and Active all zero; treating it as None lets
            // callers omit the intro and still get the full bar.
            if (intro.Reveal <= 0f && intro.Alpha <= 0f && !intro.Active) intro = BossIntro.None;
            // Marks change only with encounter or kind, so their elements are rebuilt on that
            // change rather than every frame.
            if (view.Encounter != _marksFloor || view.Kind != _marksKind) BuildMarks(view);
            if (view.Name != _title.text) _title.text = view.Name;
            bool boss = view.Kind != EnemyKind.Warden;   // the warden keeps its flat bar; a boss gets the gem
            _gem.style.display = boss ? DisplayStyle.Flex : DisplayStyle.None;
            _gemPad.style.display = boss ? DisplayStyle.Flex : DisplayStyle.None;
            if (boss) _gem.style.backgroundColor = ElementPalette.For(view.Element);
            // A fight inside the rift dims the bar to 35 percent, further scaled by the intro's
            // fade.
            style.opacity = (view.InRift ? 0.35f : 1f) * intro.Alpha;
            _head.style.opacity = intro.Head ? 1f : 0f;
            float health = view.Health;
            _ghost = HudModel.Trail(_ghost, health, deltaTime, 0.6f);
            _health.Fill = health * intro.Reveal;
            _health.Ghost = Mathf.Min(_ghost, health * intro.Reveal);
            bool stun = view.Stun;
            // Fill and Ghost are set equal so the stagger meter draws no trail; both grow with
            // Reveal during the intro.
            float shown = BossBarModel.StaggerShown(view) * intro.Reveal;
            _stagger.Fill = shown;
            _stagger.Ghost = shown;
            _stagger.EnableInClassList("boss-stagger--stunned", stun);
            _stagger.EnableInClassList("boss-stagger--closed", !view.Open);
            // While revealing, the meter is squashed horizontally by Reveal, with a 0.001 floor so
            // the scale never reaches zero; at full reveal the inline scale is cleared back to the
            // stylesheet's.
            if (intro.Reveal < 1f)
                _stagger.style.scale = new Scale(new Vector2(Mathf.Max(intro.Reveal, 0.001f), 1f));
            else
                _stagger.style.scale = StyleKeyword.Null;
        }

        private void BuildMarks(BossBarView view)
        {
            _marksFloor = view.Encounter;
            _marksKind = view.Kind;
            _marks.Clear();
            foreach (float mark in view.Marks)
            {
                var tick = new VisualElement { pickingMode = PickingMode.Ignore };
                tick.AddToClassList("boss-mark");
                // Each mark is a health fraction placed as a percentage of the health box's width,
                // so 0.5 lands at 50%.
                tick.style.left = Length.Percent(mark * 100f);
                _marks.Add(tick);
            }
        }
    }
}
