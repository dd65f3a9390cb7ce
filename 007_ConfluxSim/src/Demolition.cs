/*
 * Places, damages, detonates and refills explosive barrels in rooms that carry the Demolition
 * modifier. Enter picks spots on open grid cells away from the entry, the player spawn, doors and
 * enemy spawns, then charges some of them with health. Step runs each tick: it detonates spots
 * whose fuse time has passed and drives a one-at-a-time refill cycle, in which an empty spot is
 * first cued and later refilled. Hits and enemy attacks lower health, and reaching zero lights a
 * one-second fuse. Spot state lives in world.BarrelSpots as structs, so every change is written
 * back by index.
 */
using System.Collections.Generic;

namespace Conflux.Sim;

public struct BarrelSpot
{
    public Vec2 Position;
    public SimScalar Health;
    public int FuseTick, RefillTick, CueTick;
    /// <summary>
    /// A barrel blocks and can be struck while it has health or while its fuse burns, so a
    /// zero-health barrel stays solid until it explodes.
    /// </summary>
    public bool Solid => Health > SimScalar.Zero || FuseTick > 0;
}

public static class Demolition
{
    public const int MaxSpots = 12, BlastRadius = 3;
    public static readonly SimScalar BarrelRadius = SimScalar.FromRaw(SimScalar.One.Raw * 9 / 20);
    static readonly int RefillDelay = Tuning.Ticks((SimScalar)6);
    internal static readonly int CueDuration = Tuning.Ticks(SimScalar.FromRaw(SimScalar.One.Raw * 3 / 4));
    const int BlastKnockback = 2;

    internal static void Enter(SimWorld world, RunState run)
    {
        world.BarrelSpots.Clear(); world.NextBarrelRefillTick = 0;
        // Twice the modifier tier is the number of barrels to charge; for example, tier 2 gives a
        // target of 4, with up to 6 spots placed.
        int target = run.Current.TierOf(RoomModifier.Demolition) * 2; var layout = run.Layout;
        if (target == 0 || layout == null || run.BossRoom || run.Practice != null) return;
        var grid = layout.Grid; var positions = new List<Vec2>();
        // Edge rows and columns are skipped so the 3×3 neighbourhood check stays on the grid.
        for (int y = 1; y < grid.Rows - 1; y++) for (int x = 1; x < grid.Columns - 1; x++)
        {
            // A cell qualifies only if it is plain and it and all eight neighbours are open.
            bool open = grid.IsPlain(x, y); for (int oy = -1; oy <= 1 && open; oy++) for (int ox = -1; ox <= 1 && open; ox++) open = grid.IsOpen(x + ox, y + oy);
            if (!open) continue; var point = grid.Centre(x, y);
            if (Near(point, layout.Entry.Position, (SimScalar)5) || Near(point, layout.PlayerSpawn, (SimScalar)3)) continue;
            foreach (var door in layout.Doors) if (Near(point, door.Position, (SimScalar)5)) { open = false; break; }
            if (!open) continue;
            foreach (var spawn in layout.EnemySpawns) if (Near(point, spawn, (SimScalar)2)) { open = false; break; }
            if (open) positions.Add(point);
        }
        var rng = new SimRandom(layout.Seed ^ 0x4241524C);
        // This is a partial Fisher–Yates shuffle: each step swaps a random remaining candidate
        // into slot i, which gives a seeded, repeatable order. Candidates within 4 units of a
        // placed spot are dropped, and placement stops at target + 2 spots.
        for (int i = 0; i < positions.Count && world.BarrelSpots.Count < target + 2; i++)
        {
            int pick = i + (int)(rng.NextUInt() % (uint)(positions.Count - i));
            (positions[i], positions[pick]) = (positions[pick], positions[i]);
            var point = positions[i]; bool separated = true;
            foreach (var existing in world.BarrelSpots) if (Near(point, existing.Position, (SimScalar)4)) { separated = false; break; }
            if (separated) world.BarrelSpots.Add(new BarrelSpot { Position = point });
        }
        // One spot is left uncharged when there are at least two: 6 spots with target 4 charge 4,
        // 3 spots charge 2, and a single spot still charges 1.
        int charges = SimMath.Min(target, SimMath.Max(1, world.BarrelSpots.Count - 1));
        for (int i = 0; i < world.BarrelSpots.Count && charges > 0; i++)
        {
            // Spots too close to a living player are skipped, not retried, so fewer barrels than
            // charges may start filled.
            var spot = world.BarrelSpots[i]; if (!Safe(world, spot.Position)) continue;
            spot.Health = MaxHealth(run.Floor); world.BarrelSpots[i] = spot; charges--;
        }
    }

    internal static void Step(SimWorld world)
    {
        var spots = world.BarrelSpots;
        if (spots.Count == 0) return;
        // Barrels are cleared once the run is over or the director reports the room cleared; a
        // null director counts too, since null != false.
        if (world.Run.Over || world.Director?.Cleared != false) { spots.Clear(); world.NextBarrelRefillTick = 0; return; }
        int pendingRefill = -1, cued = -1;
        for (int i = 0; i < spots.Count; i++)
        {
            var spot = spots[i];
            // A FuseTick of 0 means no fuse. On detonation the refill countdown starts, and the
            // struct is stored before Explode so anything Explode triggers sees the fuse as spent.
            if (spot.FuseTick != 0 && spot.FuseTick <= world.Tick)
            {
                spot.FuseTick = 0; spot.RefillTick = world.Tick + RefillDelay; spots[i] = spot;
                Explode(world, i, spot.Position);
            }
            // The pending refill is the spot whose refill time comes soonest, counting only spots
            // due within one cue duration.
            if (spot.RefillTick != 0 && spot.RefillTick <= world.Tick + CueDuration && (pendingRefill < 0 || spot.RefillTick < spots[pendingRefill].RefillTick)) pendingRefill = i;
            if (spot.CueTick != 0) cued = i;
        }
        // Refills are also throttled globally: nothing proceeds until the tick is within one cue
        // duration of NextBarrelRefillTick.
        if (pendingRefill < 0 || world.Tick + CueDuration < world.NextBarrelRefillTick) return;
        // Only one cue is tracked, and the last cued spot wins. When the cue time, the pending
        // refill time and the global throttle have all passed, the cue is consumed. The refill
        // happens only if no player or enemy body overlaps the barrel; otherwise the cue is
        // dropped and a new one is chosen on a later tick.
        if (cued >= 0)
        {
            var spot = spots[cued];
            if (spot.CueTick > world.Tick || spots[pendingRefill].RefillTick > world.Tick || world.NextBarrelRefillTick > world.Tick) return;
            spot.CueTick = 0;
            if (Clear(world, spot.Position))
            {
                var pending = spots[pendingRefill]; pending.RefillTick = 0; spots[pendingRefill] = pending;
                // The pending spot's refill is consumed, but health goes to the cued spot, so a
                // refill can move to whichever safe empty spot was cued.
                if (cued == pendingRefill) spot.RefillTick = 0;
                spot.Health = MaxHealth(world.Run.Floor); world.NextBarrelRefillTick = world.Tick + RefillDelay;
            }
            spots[cued] = spot; return;
        }
        int cueTarget = -1;
        // The cue goes to a non-solid, safe spot with no refill of its own pending, preferring one
        // other than the pending spot; the pending spot is used only if nothing else qualifies.
        for (int i = 0; i < spots.Count; i++)
        {
            bool pendingElsewhere = spots[i].RefillTick != 0 && i != pendingRefill;
            if (spots[i].Solid || pendingElsewhere || !Safe(world, spots[i].Position)) continue;
            cueTarget = i; if (i != pendingRefill) break;
        }
        if (cueTarget < 0) return;
        // The cue lasts CueDuration ticks, the same look-ahead the pending-refill scan uses.
        var target = spots[cueTarget]; target.CueTick = world.Tick + CueDuration; spots[cueTarget] = target;
    }

    /// <summary>
    /// Squared lengths avoid a square root, and because the comparison is strict, points exactly at
    /// the distance are not near.
    /// </summary>
    static bool Near(Vec2 a, Vec2 b, SimScalar distance) => (a - b).LengthSquared < distance * distance;
    public static SimScalar MaxHealth(int floor) => (SimScalar)40 * RunState.FloorMultiplier(floor);
    /// <summary>
    /// Safe adds a 3-unit buffer around living players on top of Clear's body-overlap test.
    /// </summary>
    static bool Safe(SimWorld world, Vec2 point)
    {
        foreach (var player in world.Players)
            if (player.Alive && Near(player.Position, point, (SimScalar)3)) return false;
        return Clear(world, point);
    }
    static bool Clear(SimWorld world, Vec2 point)
    {
        foreach (var player in world.Players)
            if (player.Alive && Geometry.CircleOverlapsObb(player.Position, Tuning.PlayerRadius, Body(point), out _)) return false;
        foreach (var enemy in world.Enemies)
            if (enemy.Alive && Geometry.CircleOverlapsObb(enemy.Position, enemy.Radius, Body(point), out _)) return false;
        return true;
    }

    /// <summary>
    /// Maps a barrel index to a negative id and back: index 0 pairs with -1 and index 4 with -5.
    /// TryGetTarget rejects non-negative ids and indices past the list, and reports only solid
    /// barrels.
    /// </summary>
    internal static int BarrelTarget(int index) => -1 - index;
    internal static bool TryGetTarget(SimWorld world, int target, out BarrelSpot spot)
    { int i = -1 - target; if (target < 0 && i < world.BarrelSpots.Count) { spot = world.BarrelSpots[i]; return spot.Solid; } spot = default; return false; }
    /// <summary>
    /// The collision body is an oriented box with axis (1,0) and both extents set to BarrelRadius
    /// (0.45 units).
    /// </summary>
    internal static Obb Body(Vec2 position) => new(position, new Vec2(SimScalar.One, SimScalar.Zero), BarrelRadius, BarrelRadius);
    internal static void Damage(SimWorld world, int index, SimScalar amount)
    {
        // Empty barrels and non-positive damage are ignored, so further hits never reset a burning
        // fuse.
        var spot = world.BarrelSpots[index]; if (spot.Health <= SimScalar.Zero || amount <= SimScalar.Zero) return;
        spot.Health = SimMath.Max(SimScalar.Zero, spot.Health - amount);
        // Health clamps at zero; for example, 40 health taking 55 ends at 0 and sets the fuse one
        // second of ticks ahead.
        if (spot.Health == SimScalar.Zero) spot.FuseTick = world.Tick + Tuning.Ticks(SimScalar.One);
        world.BarrelSpots[index] = spot;
    }
    internal static int BarrelAtImpact(SimWorld world, Vec2 from, Vec2 to, SimScalar radius)
    {
        // Keeps the solid barrel with the smallest hit parameter t; on a tie the earlier index
        // stays, because the comparison is strict.
        int found = -1; SimScalar best = SimScalar.MaxValue;
        for (int i = 0; i < world.BarrelSpots.Count; i++)
        {
            var spot = world.BarrelSpots[i]; if (!spot.Solid) continue;
            if (Geometry.SegmentHitsObb(from, to, radius, Body(spot.Position), out var t) && t < best) { best = t; found = i; }
        }
        return found;
    }
    internal static void EnemyAttack(SimWorld world, EnemyState enemy)
    {
        for (int i = 0; i < world.BarrelSpots.Count; i++)
        {
            var spot = world.BarrelSpots[i];
            // Each barrel with health that the attack reaches takes the enemy's damage times its
            // attack multiplier.
            if (spot.Health > SimScalar.Zero && EnemyAttacks.Hits(enemy, world.Tick, spot.Position, BarrelRadius))
                Damage(world, i, enemy.AttackDamage * enemy.AttackMultiplier);
        }
    }
    static Vec2 Push(Vec2 away)
    {
        var distance = away.Length;
        // A zero offset falls back to a push along +X, so the direction is always defined.
        return (distance > SimScalar.Zero ? away / distance : new Vec2(SimScalar.One, SimScalar.Zero)) * ((SimScalar)BlastKnockback * Tuning.KnockbackDecay);
    }
    static void Explode(SimWorld world, int index, Vec2 point)
    {
        var damage = (SimScalar)30 * RunState.FloorMultiplier(world.Run.Floor);
        world.Emit(new SimEvent(SimEventType.BarrelExploded, BarrelTarget(index), point, 0, (SimScalar)3));
        // Living players within 3 units take damage; if Damage reports that it landed and the
        // player survives, they are pushed away from the blast.
        foreach (var player in world.Players) if (player.Alive && Near(player.Position, point, (SimScalar)3)
            && PlayerSystem.Damage(world, player, damage, 0, DamageGroup.Direct, Element.None, ReactedState.None) && player.Alive) player.PushVelocity += Push(player.Position - point);
        foreach (var enemy in world.Enemies) if (enemy.Alive && Near(enemy.Position, point, (SimScalar)3))
        { HitSystem.DealDamage(world, enemy, damage, Element.None, ReactedState.None, 0, 0, DamageGroup.Status); Knockback.FromPoint(world, enemy, point, (SimScalar)BlastKnockback); }
        // Other charged barrels within 3 units take the blast damage, which can light their fuses
        // and chain detonations on later ticks.
        foreach (var target in DamageTargets.Within(world, point, (SimScalar)3)) target.DamageObject(world, damage);
    }
}
