/*
 * Gathers the enemies and barrels that a hit shape touches and wraps each one as a Target, so area
 * damage can treat both kinds through one type. A Query is built from a capsule or an oriented
 * box. Its enumerator walks enemies first, then barrel spots, as one combined index, and skips
 * untargetable enemies and barrels with no health. Capsule queries first drop candidates outside a
 * padded bounding rectangle before the exact overlap test, while box queries go straight to the
 * exact test. ObjectAtImpact instead asks Demolition which solid barrel a swept shape reaches
 * first.
 */
namespace Conflux.Sim;

internal static class DamageTargets
{
    public static Target? ObjectAtImpact(SimWorld world, Vec2 from, Vec2 to, SimScalar radius)
    {
        // Returns null when no solid barrel lies on the sweep; otherwise it returns the barrel
        // with the smallest sweep parameter, so the one nearest along from→to wins.
        int barrel = Demolition.BarrelAtImpact(world, from, to, radius); if (barrel >= 0) return new Target(barrel, world.BarrelSpots[barrel]); return null;
    }

    public static Query In(SimWorld world, Capsule shape) => new(world, shape);
    public static Query In(SimWorld world, Obb shape) => new(world, shape);
    /// <summary>
    /// Circle queries go through the capsule constructor, so they get the same bounding-rectangle
    /// prefilter.
    /// </summary>
    public static Query Within(SimWorld world, Vec2 centre, SimScalar radius) => In(world, Capsule.Circle(centre, radius));

    /// <summary>
    /// Enemy is set only for enemy targets; barrel targets carry a negative Id from
    /// Demolition.BarrelTarget (index 0 gives -1, index 2 gives -3).
    /// </summary>
    internal readonly struct Target
    {
        public readonly EnemyState? Enemy;
        readonly int _objectIndex;
        public readonly int Id;
        public readonly Vec2 Position;
        public readonly SimScalar Radius;
        internal Target(EnemyState enemy) { Enemy = enemy; _objectIndex = -1; Id = enemy.Id; Position = enemy.Position; Radius = enemy.Radius; }
        internal Target(int index, BarrelSpot barrel) { Enemy = null; _objectIndex = index; Id = Demolition.BarrelTarget(index); Position = barrel.Position; Radius = Demolition.BarrelRadius; }
        /// <summary>
        /// Only barrels are damaged here; for an enemy target it returns false and does nothing, so
        /// the caller must damage enemies itself.
        /// </summary>
        public bool DamageObject(SimWorld world, SimScalar damage)
        { if (Enemy != null) return false; Demolition.Damage(world, _objectIndex, damage); return true; }
    }

    internal readonly struct Query
    {
        readonly SimWorld _world;
        readonly Capsule _capsule;
        readonly Obb _box;
        readonly bool _boxed;
        readonly Vec2 _low, _high;
        internal Query(SimWorld world, Capsule shape)
        { _world = world; _capsule = shape; _box = default; _boxed = false; var margin = shape.Radius + SimScalar.FromRaw(SimScalar.One.Raw / 256);
            _low = new Vec2(SimMath.Min(shape.A.X, shape.B.X) - margin, SimMath.Min(shape.A.Y, shape.B.Y) - margin);
            _high = new Vec2(SimMath.Max(shape.A.X, shape.B.X) + margin, SimMath.Max(shape.A.Y, shape.B.Y) + margin); }
        /// <summary>
        /// Box queries leave the bounds at zero; the enumerator checks _boxed before it reads them.
        /// </summary>
        internal Query(SimWorld world, Obb shape) { _world = world; _capsule = default; _box = shape; _boxed = true; _low = _high = Vec2.Zero; }
        public Enumerator GetEnumerator() => new(this);
        internal struct Enumerator
        {
            readonly Query _query; int _index; public Target Current { get; private set; }
            internal Enumerator(Query query) { _query = query; _index = -1; Current = default; }
            public bool MoveNext()
            {
                var world = _query._world;
                // One index runs over enemies and then barrels: with 3 enemies and 2 barrels,
                // indices 0–2 are enemies and 3–4 map to barrels 0–1. Both counts are re-read on
                // every pass.
                for (_index++; _index < world.Enemies.Count + world.BarrelSpots.Count; _index++)
                {
                    Target candidate;
                    if (_index < world.Enemies.Count)
                    {
                        var enemy = world.Enemies[_index]; if (!enemy.Targetable) continue;
                        candidate = new Target(enemy);
                    }
                    else
                    {
                        int barrelIndex = _index - world.Enemies.Count;
                        var barrel = world.BarrelSpots[barrelIndex]; if (barrel.Health <= SimScalar.Zero) continue;
                        candidate = new Target(barrelIndex, barrel);
                    }
                    // Coarse rejection: widening the rectangle by the candidate's own radius turns
                    // this into a circle-against-rectangle bounds test.
                    if (!_query._boxed && (candidate.Position.X < _query._low.X - candidate.Radius || candidate.Position.X > _query._high.X + candidate.Radius
                        || candidate.Position.Y < _query._low.Y - candidate.Radius || candidate.Position.Y > _query._high.Y + candidate.Radius)) continue;
                    bool hit;
                    if (_query._boxed) { hit = Geometry.CircleOverlapsObb(candidate.Position, candidate.Radius, _query._box, out _); }
                    else { var target = Capsule.Circle(candidate.Position, candidate.Radius); hit = Geometry.Overlaps(target, _query._capsule, out _); }
                    if (!hit) continue;
                    // _index stays on the returned item; the next MoveNext pre-increments past it.
                    Current = candidate; return true;
                }
                return false;
            }
        }
    }
}
