using System;
using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>
///     The bosses' rules: which statuses and hits they ignore, their health floors, their
///     ultimates and their attack pools. The walk lives in <see cref="BossMovement" />.
/// </summary>
public static class BossRules
{
    /// <summary>Does either the boss or the Warden hold its players in place this tick?</summary>
    public static bool HoldsPlayers(SimWorld world, int tick)
        => (world.Boss?.HoldsPlayers(tick) ?? false)
           || (world.Warden?.HoldsPlayers(tick) ?? false);

    /// <summary>
    /// The Warden is not counted here; each rule checks it separately.
    /// </summary>
    public static bool Is(EnemyKind kind) => kind is EnemyKind.ForgeBoss or EnemyKind.CatacombBoss or EnemyKind.LibraryBoss;

    /// <summary>Does this enemy ignore this status?</summary>
    public static bool Ignores(SimWorld world, EnemyState enemy, StatusKind status)
    {
        if (enemy.Kind == EnemyKind.Warden)
            return WardenRules.Ignores(world, enemy, status);
        if (!Is(enemy.Kind))
            return false;
        // Bosses never take freeze or blind, and nothing while invulnerable.
        return Invulnerable(world, enemy) || status is StatusKind.Freeze or StatusKind.Blind;
    }

    /// <summary>Currently untouchable.</summary>
    public static bool Invulnerable(SimWorld world, EnemyState enemy)
    {
        if (enemy.Kind == EnemyKind.Warden)
            return WardenRules.Invulnerable(world, enemy);
        var s = StateOf(world, enemy);
        return s != null && s.Untouchable(world.Tick);
    }

    /// <summary>While the Lich stands, hits from players outside its dome do nothing.</summary>
    public static bool OutsideTheDome(SimWorld world, EnemyState enemy, int ownerId)
    {
        var s = StateOf(world, enemy);
        if (s == null || s.Kind != EnemyKind.CatacombBoss || !s.Standing)
            return false;
        var player = world.FindPlayer(ownerId);
        // A missing or dead owner counts as outside, so the hit is nullified.
        return player?.Alive != true || Vec2.Distance(player.Position, enemy.Position) > Tuning.LichStandDomeRadius;
    }

    // The Forge Boss's back cone: while it is set, a hit only counts if its owner stands
    // in the boss's back arc.
    public static bool OutsideTheBackCone(SimWorld world, EnemyState enemy, int ownerId)
    {
        var s = StateOf(world, enemy);
        if (s == null || s.Kind != EnemyKind.ForgeBoss || !s.BackConeOnly)
            return false;
        var player = world.FindPlayer(ownerId);
        return player?.Alive != true || !ForgeAttacks.InBackArc(s, enemy, player.Position);
    }

    // The Library Boss's tome window: the Tome only takes hits during it, the boss itself
    // takes none.
    public static bool OutsideThePages(SimWorld world, EnemyState enemy, int ownerId)
    {
        // A Tome takes hits only during the Library Boss's tome window, and only from a known
        // player.
        if (enemy.Kind == EnemyKind.Tome)
            return world.Boss is not { InTomeWindow: true } || world.FindPlayer(ownerId) == null;
        var s = StateOf(world, enemy);
        // During the window the Library Boss itself takes no hits at all.
        return s is { Kind: EnemyKind.LibraryBoss } && s.InTomeWindow;
    }

    // The Warden's hold: hits do nothing unless its domes are open.
    public static bool OutsideTheHold(SimWorld world, EnemyState enemy, int ownerId)
        => enemy.Kind == EnemyKind.Warden && world.Warden is { InHold: true }
           && (world.FindPlayer(ownerId) == null || !WardenDomes.Open(world.Warden));

    /// <summary>Is a hit from this owner nullified by any of the bosses' defences?</summary>
    public static bool Nullified(SimWorld world, EnemyState enemy, int ownerId)
        => OutsideTheDome(world, enemy, ownerId) || OutsideTheBackCone(world, enemy, ownerId)
                                                 || OutsideTheHold(world, enemy, ownerId)
                                                 || OutsideThePages(world, enemy, ownerId);

    /// <summary>Knocked down (see <see cref="BossState.StaggerEndTick" />).</summary>
    public static bool Staggered(SimWorld world, EnemyState enemy)
    {
        if (enemy.Kind == EnemyKind.Warden)
            return WardenRules.Staggered(world, enemy);
        var s = StateOf(world, enemy);
        return s != null && s.Staggered(world.Tick);
    }

    /// <summary>
    ///     The health this boss cannot be brought below in its current phase: the next phase's
    ///     threshold, or, in the last phase of a boss with an ultimate, the encounter's death floor.
    /// </summary>
    public static SimScalar HealthFloor(SimWorld world, EnemyState enemy)
    {
        if (enemy.Kind == EnemyKind.Warden)
            return WardenRules.HealthFloor(world, enemy);
        var s = StateOf(world, enemy);
        if (s == null)
            return SimScalar.Zero;
        if (s.Phase == BossPhase.Rising)
            return SimScalar.Zero;
        // The floor is a share of max health set by the encounter: phase one cannot drop below the
        // phase-two threshold, phase two below the phase-three one.
        var ceiling = s.Phase switch
        {
            BossPhase.One => enemy.MaxHealth * WardenRules.Phase2At(s.Encounter),
            BossPhase.Two => enemy.MaxHealth * WardenRules.Phase3At(s.Encounter),
            _ => SimScalar.Zero
        };
        // In the last phase the ceiling is zero; a boss without an ultimate then has no floor.
        if (ceiling > SimScalar.Zero || UltimateOf(enemy.Kind) == AiAttack.None)
            return ceiling;
        // The death floor depends on whether the ultimate has been used.
        return WardenRules.DeathFloor(s.Encounter, PhaseIndex(s.Phase), s.UltimateDone);
    }

    /// <summary>
    ///     The floor a hit of this damage group clamps to: the health floor, or for status
    ///     damage with no health floor, the encounter's status damage floor.
    /// </summary>
    public static SimScalar DamageFloor(SimWorld world, EnemyState enemy, DamageGroup group)
    {
        var floor = HealthFloor(world, enemy);
        // Only status damage on a boss with no health floor falls through to the status floor.
        if (floor > SimScalar.Zero || group != DamageGroup.Status)
            return floor;
        if (enemy.Kind == EnemyKind.Warden)
            return world.Warden is { } warden
                && enemy.Id == warden.EnemyId && warden.Phase != WardenPhase.Rising
                ? WardenRules.DamageFloor(warden.Encounter, WardenRules.PhaseIndex(warden.Phase), group)
                : SimScalar.Zero;
        var s = StateOf(world, enemy);
        // Intro bosses, and bosses with no ultimate, have no status floor.
        if (s is not { Phase: not BossPhase.Rising } || UltimateOf(enemy.Kind) == AiAttack.None)
            return SimScalar.Zero;
        return WardenRules.DamageFloor(s.Encounter, PhaseIndex(s.Phase), group);
    }

    /// <summary>The ultimate attack of each boss kind.</summary>
    public static AiAttack UltimateOf(EnemyKind kind) => kind switch
    {
        EnemyKind.LibraryBoss => AiAttack.StormCircuit,
        EnemyKind.CatacombBoss => AiAttack.AbsoluteWinter,
        EnemyKind.ForgeBoss => AiAttack.GreatForging,
        EnemyKind.Warden => AiAttack.ConfluxNova,
        _ => AiAttack.None
    };

    /// <summary>The 0-based index of a fight phase; the intro has none.</summary>
    public static int PhaseIndex(BossPhase phase) =>
        phase == BossPhase.Rising
            ? throw new ArgumentOutOfRangeException(nameof(phase), phase, "the intro has no phase index")
            : (int)phase - 1;

    /// <summary>Ignores push and blink.</summary>
    public static bool IgnoresControl(EnemyState enemy)
        => enemy.Kind == EnemyKind.Warden || Is(enemy.Kind);

    /// <summary>Push every living player out of the body's footprint.</summary>
    internal static void PushOut(SimWorld world, EnemyState body)
    {
        var personalSpace = body.Radius + Tuning.PlayerRadius;
        for (var i = 0; i < world.Players.Count; i++)
        {
            var player = world.Players[i];
            if (!player.Alive)
                continue;
            var toward = player.Position - body.Position;
            var distance = toward.Length;
            if (distance >= personalSpace)
                continue;
            // Coincident, the direction is arbitrary.
            var normal = distance > SimScalar.FromRaw(429496L) ? toward * (SimScalar.One / distance) : new Vec2(SimScalar.One, SimScalar.Zero);
            player.Position = Collision.MoveCircle(
                world.Room, player.Position,
                normal * (personalSpace + SimScalar.FromRaw(214748368L) - distance),
                Tuning.PlayerRadius, RoomSolids.Shelves(world));
        }
    }

    /// <summary>The <paramref name="i" />-th stack's centre on the ring around <paramref name="seat" />.</summary>
    public static Vec2 StackCentre(Vec2 seat, int i)
    {
        // 45 degrees plus a quarter turn per stack.
        var angle = (SimScalar.FromRaw(193273528320L) + SimScalar.FromRaw(386547056640L) * (SimScalar)i)
                    * (SimMath.Pi / SimScalar.FromRaw(773094113280L));
        return seat + new Vec2(SimMath.Cos(angle), SimMath.Sin(angle)) * Tuning.HoundStackRing;
    }

    /// <summary>
    /// Tick is not read; a stack stands only while its down-until tick is 0.
    /// </summary>
    public static bool StackStanding(BossState state, int i, int tick)
        => state.StackDownUntilTick[i] == 0;

    /// <summary>
    ///     How far a ray gets through the stacks: <paramref name="length" />, or less when a
    ///     standing stack's disc (<see cref="Tuning.HoundStackRadius" /> plus the ray's radius)
    ///     is in the way; zero when the ray starts inside one.
    /// </summary>
    public static SimScalar StackRay(SimWorld world, Vec2 from, Vec2 dir, SimScalar length, SimScalar radius)
    {
        var state = world.Boss;
        if (state is not { Kind: EnemyKind.LibraryBoss })
            return length;
        var hit = length;
        var stand = Tuning.HoundStackRadius + radius;
        // Exactly four stacks sit on the ring.
        for (var i = 0; i < 4; i++)
            if (StackStanding(state, i, world.Tick))
            {
                var offset = from - StackCentre(state.Seat, i);
                var half = Vec2.Dot(offset, dir);
                // This is a ray-circle intersection that assumes dir has unit length. A start
                // inside a stack's disc stops the ray at once.
                var outside = Vec2.Dot(offset, offset) - stand * stand;
                if (outside <= SimScalar.Zero)
                    return SimScalar.Zero;
                var discriminant = half * half - outside;
                if (discriminant < SimScalar.Zero)
                    continue;
                // This is the nearer crossing; a negative value lies behind the start and is
                // ignored.
                var along = -half - SimMath.Sqrt(discriminant);
                if (along >= SimScalar.Zero && along < hit)
                    hit = along;
            }

        return hit;
    }

    /// <summary>
    ///     The attacks of one <see cref="BossDef" /> that may be picked at this tier and
    ///     phase, in catalog order.
    /// </summary>
    public static List<BossAttack> Pool(BossDef def, int tier, BossPhase phase, bool signatureUsed)
    {
        var list = new List<BossAttack>(6);
        if (phase == BossPhase.Rising)
            return list;
        for (var i = 0; i < def.Attacks.Length; i++)
        {
            var a = def.Attacks[i];
            // && binds tighter than ||, so a signature attack is skipped only once the signature
            // has been used.
            if (a.UnlockTier > tier || phase < a.MinPhase || a.Signature && signatureUsed)
                continue;
            list.Add(a.Attack);
        }

        return list;
    }

    private static BossState? StateOf(SimWorld world, EnemyState enemy)
    {
        var state = world.Boss;
        // Only the enemy whose ID matches the world's boss has a state; any other boss-kind enemy
        // gets null.
        return state == null || !Is(enemy.Kind) || enemy.Id != state.EnemyId ? null : state;
    }
}
