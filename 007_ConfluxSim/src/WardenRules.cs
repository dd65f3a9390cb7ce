using System;
using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>
/// What a Warden fight reads at each meeting: its tiered counts, its windups scaled by floor, its phase
/// thresholds (<see cref="Phase2At"/>/<see cref="Phase3At"/>), its health floors and its attack pool.
/// </summary>
public static class WardenRules
{
    /// <summary>
    /// Tier tables are indexed by the meeting, clamped to tiers one to three.
    /// </summary>
    public static int AttacksPerElement(int encounter) => Of(Tuning.WardenAttacksPerElementTier, encounter);

    /// <summary>The meeting clamped to the tiers one to three.</summary>
    public static int BossTier(int encounter) => SimMath.Min(3, SimMath.Max(1, encounter));

    /// <summary>
    /// Meeting 0 or lower reads the first entry and meeting 4 or higher reads the third, so every
    /// table needs three entries.
    /// </summary>
    private static T Of<T>(IReadOnlyList<T> table, int encounter) => table[BossTier(encounter) - 1];

    /// <summary>The gap between one action and the next, scaled by floor.</summary>
    public static SimScalar AttackGap(int floor) => BossLadder.Scaled(Tuning.BossAttackGap, floor);

    /// <summary>The Rift's teleport pause — a third of the gap.</summary>
    public static SimScalar TeleportSeconds(int floor) => AttackGap(floor) / 3;

    /// <summary>Where Fractured begins.</summary>
    public static SimScalar Phase2At(int encounter) => Tuning.PhaseLine2;

    /// <summary>Where Confluence begins.</summary>
    public static SimScalar Phase3At(int encounter) => Tuning.PhaseLine3;

    /// <summary>How many wheels this meeting holds — the intensity table's width.</summary>
    public static int PhaseCount(int encounter) => Tuning.PhaseIntensityByMeeting[0].Length;

    /// <summary>The wheel a phase names — Attuned 0, Fractured 1, Confluence 2 — which is its intensity's column.</summary>
    public static int PhaseIndex(WardenPhase phase)
    {
        // Rising is left out because subtracting one from it would give -1 and read outside the
        // intensity table.
        if (phase == WardenPhase.Rising)
        {
            throw new ArgumentOutOfRangeException(nameof(phase), phase, "the intro has no phase index");
        }
        // Relies on Attuned, Fractured and Confluence following Rising one after another in the enum.
        return (int)phase - 1;
    }

    /// <summary>How many elements this meeting brings to one wheel.</summary>
    public static int ElementCount(int encounter, int phaseIndex)
        => BossLadder.Intensity(encounter, phaseIndex);

    /// <summary>Shards loosed per volley.</summary>
    public static int ShardCount(int encounter) => Of(Tuning.ShardCountTier, encounter);

    /// <summary>Bolts struck by one thunder call.</summary>
    public static int ThunderBolts(int encounter) => Of(Tuning.ThunderCallBoltsTier, encounter);

    /// <summary>Lanes along each storm-line axis.</summary>
    public static int ArcLineCount(int encounter) => Of(Tuning.ArcLineCountTier, encounter);

    /// <summary>The flame sweep's safe gap, in metres.</summary>
    public static SimScalar FlameGapThickness(int encounter) => Of(Tuning.FlameSweepGapThicknessTier, encounter);

    /// <summary>Radius per second.</summary>
    public static SimScalar RingSpeed(int floor)
        => (Tuning.GlacialRingTo - Tuning.GlacialRingFrom) / RingSeconds(floor);

    /// <summary>Rings across.</summary>
    public static int RingCount(int encounter) => Of(Tuning.GlacialRingCountTier, encounter);

    /// <summary>The open wedge, in metres.</summary>
    public static SimScalar RingThickness(int encounter) => Of(Tuning.GlacialRingThicknessTier, encounter);

    public static SimScalar ThunderWindUp(int floor) => BossLadder.Scaled(Tuning.BossWindUp, floor);
    public static SimScalar ThunderGap(int floor) => BossLadder.Scaled(Tuning.ThunderCallBoltGap, floor);
    /// <summary>
    /// Unlike the other timings, the ring's duration is not scaled by floor.
    /// </summary>
    public static SimScalar RingSeconds(int floor) => Tuning.GlacialRingSeconds;

    public static SimScalar EmberWindUp(int floor) => BossLadder.Scaled(Tuning.BossWindUp, floor);
    public static SimScalar FlameWindUp(int floor) => BossLadder.Scaled(Tuning.BossWindUp, floor);
    public static SimScalar ShardWindUp(int floor) => BossLadder.Scaled(Tuning.BossWindUp, floor);
    public static SimScalar ArcWindUp(int floor) => BossLadder.Scaled(Tuning.ArcLineWindUp, floor);
    public static SimScalar SlamWindUp(int floor) => BossLadder.Scaled(Tuning.BossWindUp, floor);
    public static SimScalar RingWindUp(int floor) => BossLadder.Scaled(Tuning.GlacialRingWindUp, floor);
    public static SimScalar NovaWindUp(int floor) => BossLadder.UltimateWindUp(floor);

    public static SimScalar SlamDegrees(int encounter) => Tuning.Tier(Tuning.RiftSlamDegreesTier, BossTier(encounter));

    public static SimScalar LashWindUp(int floor) => BossLadder.Scaled(Tuning.RimLashWindUp, floor);

    /// <summary>
    /// Whether a player is currently standing inside one of the Spear's landing-spot circles.
    /// </summary>
    public static bool InNovaCircle(SimWorld world, PlayerState player)
    {
        WardenState state = world.Warden;
        if (state == null)
        {
            return false;
        }
        for (int i = 0; i < state.Marks.Count; i++)
        {
            if (Vec2.Distance(player.Position, state.Marks[i]) <= Tuning.NovaSafeRadius)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Whether the Spear's circles are up for anyone to reach — winding up or exploding.</summary>
    public static bool NovaCirclesUp(WardenState s)
    {
        if (s == null || s.Ai.State.Attack != AiAttack.ConfluxNova)
        {
            return false;
        }
        return (s.Ai.State.Stage == AiStage.WindUp || s.Ai.State.Stage == AiStage.Active) && s.Marks.Count > 0;
    }

    /// <summary>
    /// Whether a spot is sheltered right now — inside a hold dome, or inside any one of the Spear's landing circles.
    /// </summary>
    public static bool InAnyNovaCircle(SimWorld world, Vec2 at)
    {
        WardenState state = world.Warden;
        if (WardenDomes.Covers(state, at))
        {
            return true;
        }
        if (!NovaCirclesUp(state))
        {
            return false;
        }
        for (int i = 0; i < state.Marks.Count; i++)
        {
            if (Vec2.Distance(at, state.Marks[i]) <= Tuning.NovaSafeRadius)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Whether a body with this much width touches one of the landing circles while they are up.
    /// </summary>
    public static bool TouchesNovaCircle(SimWorld world, Vec2 at, SimScalar radius)
    {
        WardenState state = world.Warden;
        if (!NovaCirclesUp(state))
        {
            return false;
        }
        for (int i = 0; i < state.Marks.Count; i++)
        {
            if (Vec2.Distance(at, state.Marks[i]) <= Tuning.NovaSafeRadius + radius)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Whether the Spear's landing circles are up and cover this player.</summary>
    public static bool NovaShields(SimWorld world, PlayerState player)
        => NovaCirclesUp(world.Warden) && InNovaCircle(world, player);

    /// <summary>
    /// A player's elemental class, by <see cref="Element"/>; None when the player is not in the run.
    /// </summary>
    public static Element ClassElementOf(SimWorld world, int playerId)
    {
        List<RunPlayer> party = world.Run?.Players;
        if (party == null)
        {
            return Element.None;
        }
        for (int i = 0; i < party.Count; i++)
        {
            if (party[i].PlayerId == playerId)
            {
                return ClassCatalog.Get(party[i].Class).Element;
            }
        }
        return Element.None;
    }

    /// <summary>Where damage turns away — the phase line, else the death floor, else zero.</summary>
    public static SimScalar HealthFloor(SimWorld world, EnemyState enemy)
    {
        WardenState state = world.Warden;
        if (state == null || enemy.Kind != EnemyKind.Warden || enemy.Id != state.EnemyId)
        {
            return SimScalar.Zero;
        }
        if (state.Phase == WardenPhase.Rising)
        {
            return SimScalar.Zero;
        }
        // In Attuned and Fractured, damage stops at the next phase line, a fraction of max health,
        // so the phase change runs before more health can be lost.
        SimScalar floor = state.Phase == WardenPhase.Attuned ? enemy.MaxHealth * Phase2At(state.Encounter)
                        : state.Phase == WardenPhase.Fractured ? enemy.MaxHealth * Phase3At(state.Encounter)
                        : SimScalar.Zero;
        // A line of zero falls through to the death floor, so Confluence, or a phase line tuned to zero,
        // ends up here.
        if (floor > SimScalar.Zero)
        {
            return floor;
        }
        return DeathFloor(state.Encounter, PhaseIndex(state.Phase), state.UltimateDone);
    }

    /// <summary>
    /// One on the last wheel while the ultimate is still due, so the health bar stops short of zero; zero otherwise.
    /// </summary>
    public static SimScalar DeathFloor(int encounter, int phaseIndex, bool ultimateDone)
    {
        // Only the last wheel, with its ultimate still owed, holds the boss at 1 health; every
        // other case allows death.
        if (phaseIndex != PhaseCount(encounter) - 1 || !UltimateDue(encounter, phaseIndex, ultimateDone))
        {
            return SimScalar.Zero;
        }
        return SimScalar.One;
    }

    /// <summary>
    /// The floor one hit of a group may not pass — zero for every group but <see cref="DamageGroup.Status"/>,
    /// which reads the death floor as though the ultimate were still due.
    /// </summary>
    public static SimScalar DamageFloor(int encounter, int phaseIndex, DamageGroup group)
    {
        if (group != DamageGroup.Status)
        {
            return SimScalar.Zero;
        }
        // Status damage is judged as though the ultimate were still due, so ticking effects can
        // never finish the boss on its last wheel.
        return DeathFloor(encounter, phaseIndex, false);
    }

    /// <summary>
    /// Whether the ultimate at this phase is still <i>due</i>, by the meeting's table.
    /// </summary>
    public static bool UltimateDue(int encounter, int phaseIndex, bool ultimateDone)
    {
        bool[] table = Tuning.UltimateByMeeting[BossLadder.Meeting(encounter) - 1];
        // A phase index beyond the table reads the last entry instead of throwing.
        return !ultimateDone && table[SimMath.Clamp(phaseIndex, 0, table.Length - 1)];
    }

    /// <summary>
    /// Whether the Warden ignores a status application: always while invulnerable, and Freeze and Blind at any time.
    /// </summary>
    public static bool Ignores(SimWorld world, EnemyState enemy, StatusKind status)
        => enemy.Kind == EnemyKind.Warden && (Invulnerable(world, enemy) || status == StatusKind.Freeze || status == StatusKind.Blind);

    public static bool Staggered(SimWorld world, EnemyState enemy)
    {
        WardenState state = world.Warden;
        return state != null && enemy.Kind == EnemyKind.Warden && enemy.Id == state.EnemyId
            && state.Staggered(world.Tick);
    }

    public static bool Invulnerable(SimWorld world, EnemyState enemy)
    {
        WardenState state = world.Warden;
        return state != null && enemy.Kind == EnemyKind.Warden && enemy.Id == state.EnemyId
            && state.Untouchable(world.Tick);
    }

    /// <summary>Every element attacking this round, in order, starting from the current one.</summary>
    public static IReadOnlyList<Element> Active(WardenState s)
    {
        var result = new List<Element>();
        // During the intro only the current element attacks.
        if (s.Phase == WardenPhase.Rising)
        {
            result.Add(s.Current);
            return result;
        }
        int count = ElementCount(s.Encounter, PhaseIndex(s.Phase));
        for (int i = 0; i < count; i++)
        {
            // Elements cycle from the current one modulo 3, which assumes the first three enum
            // values are the three elements; for example current 2 with a count of 2 gives 2 then
            // 0.
            result.Add((Element)(((int)s.Current + i) % 3));
        }
        return result;
    }

    /// <summary>How many flaming rings rain down.</summary>
    public static int EmberRainCount(int encounter) => Of(Tuning.EmberRainCountTier, encounter);

    /// <summary>Whether an attack may be chosen at all at this meeting.</summary>
    public static bool Unlocked(WardenAttack attack, int encounter)
    {
        switch (attack)
        {
            case WardenAttack.EmberRain: case WardenAttack.FlameSweep:
            case WardenAttack.ShardVolley: case WardenAttack.GlacialRing:
            case WardenAttack.ThunderCall: case WardenAttack.ArcLines:
            case WardenAttack.RiftSlam: case WardenAttack.RimLash:
                return true;
            // Nova never has an element, so the pool takes it at every meeting, while it is still
            // unlocked.
            case WardenAttack.ConfluxNova:
                return true;
        }
        return false;
    }

    /// <summary>The attack's element; null for an attack that belongs to no element.</summary>
    public static Element? ElementOf(WardenAttack attack)
    {
        switch (attack)
        {
            case WardenAttack.EmberRain: case WardenAttack.FlameSweep:
                return Element.Fire;
            case WardenAttack.ShardVolley: case WardenAttack.GlacialRing:
                return Element.Frost;
            case WardenAttack.ThunderCall: case WardenAttack.ArcLines:
                return Element.Storm;
        }
        return null;
    }

    /// <summary>
    /// The pool of attacks open this round — every unlocked attack of an active element or of no element,
    /// plus one more <see cref="WardenAttack.RimLash"/>.
    /// </summary>
    public static List<WardenAttack> Pool(int encounter, int phaseIndex, Element current)
    {
        var result = new List<WardenAttack>();
        int elements = ElementCount(encounter, phaseIndex);
        // Walks the enum range from EmberRain to RimLash; an attack outside that range never
        // enters the pool.
        for (WardenAttack attack = WardenAttack.EmberRain; attack <= WardenAttack.RimLash; attack++)
        {
            if (!Unlocked(attack, encounter))
            {
                continue;
            }
            Element? element = ElementOf(attack);
            // An attack with no element is always active; otherwise it must match one of the
            // elements cycled from the current one.
            bool active = !element.HasValue;
            for (int i = 0; i < elements && !active; i++)
            {
                active = element == (Element)(((int)current + i) % 3);
            }
            if (active)
            {
                result.Add(attack);
            }
        }
        // Adding RimLash again after the loop puts it in the pool twice, so a pick drawn evenly
        // from the list chooses it twice as often.
        result.Add(WardenAttack.RimLash);
        return result;
    }
}
