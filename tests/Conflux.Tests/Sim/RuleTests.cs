/*
 * Checks the deterministic building blocks of the simulation. SimScalar turns floats into fixed
 * point exactly and throws on overflow instead of wrapping. SimMath's square root and trig follow
 * the floating-point results closely. SimRandom replays from a seed or a saved state. The Geometry
 * and BossGeometry tests report touches, push-outs and first contacts right at their edges. The
 * last test runs a whole Simulation step to show that a volatile enemy's blast kills a neighbour,
 * which then explodes as well. Two loose comparers absorb the rounding that decimal inputs bring.
 */
using System;
using Conflux.Sim;
using Xunit;

namespace Conflux.Tests.Sim
{
    /// <summary>The rules the Sim's jobs rest on: fixed-point arithmetic, the seeded stream, contacts.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Goes through float first, so a decimal such as 0.4 carries float rounding. Checks on
        /// such values use ScalarNear or VecNear, while whole and half values compare exactly.
        /// </summary>
        private static SimScalar S(double value) => (SimScalar)(float)value;
        private static Vec2 V(double x, double y) => new Vec2(S(x), S(y));

        [Fact]
        public void FromSingleIsExactInsideTheRangeAndRefusesOutsideIt()
        {
            // The raw value holds 32 fraction bits: 2^-20 becomes 2^-20 × 2^32 = 2^12 raw.
            Assert.Equal(1L << 12, SimScalar.FromSingle(1f / (1 << 20)).Raw);
            Assert.Equal(-(SimScalar)3 - SimScalar.Half, SimScalar.FromSingle(-3.5f));
            Assert.Equal(SimScalar.MinValue, SimScalar.FromSingle(-2147483648f));
            // 2147483520 is 2^31 − 128, the largest float below 2^31, so it still fits. 2^31
            // itself overflows two lines down.
            Assert.Equal(2147483520L << 32, SimScalar.FromSingle(2147483520f).Raw);
            // A value below the smallest step of 2^-32 comes out as zero rather than throwing.
            Assert.Equal(SimScalar.Zero, SimScalar.FromSingle(1e-20f));
            Assert.Throws<OverflowException>(() => SimScalar.FromSingle(2147483648f));
            // xUnit matches the exact type, so NaN raises a plain ArithmeticException, not its
            // OverflowException subtype.
            Assert.Throws<ArithmeticException>(() => SimScalar.FromSingle(float.NaN));
        }

        [Fact]
        public void ArithmeticThrowsOnOverflowRatherThanWrapping()
        {
            Assert.Equal(S(0.25), SimScalar.One / 4);
            Assert.Equal(S(-3), S(1.5) * -2);
            Assert.Throws<OverflowException>(() => SimScalar.MaxValue + SimScalar.FromRaw(1));
            // 65536 × 65536 = 2^32, past the integer part's limit of 2^31.
            Assert.Throws<OverflowException>(() => (SimScalar)65536 * 65536);
            // MinValue has no positive counterpart, so negating it by multiplication overflows.
            Assert.Throws<OverflowException>(() => SimScalar.MinValue * -1);
            // Dividing by the smallest step multiplies by 2^32, giving 2^48.
            Assert.Throws<OverflowException>(() => (SimScalar)65536 / SimScalar.FromRaw(1));
            // A zero divisor raises DivideByZeroException, kept apart from overflow.
            Assert.Throws<DivideByZeroException>(() => SimScalar.One / SimScalar.Zero);
            Assert.Throws<OverflowException>(() => (SimScalar)int.MaxValue + 1);
        }

        [Fact]
        public void SqrtIsTheFloorRootOverTheWholeRange()
        {
            Assert.Equal(SimScalar.Zero, SimMath.Sqrt(SimScalar.Zero));
            // 2^30 + 1 lies just below a square, where the Newton steps land one above the root.
            foreach (long raw in new[] { 3L, (1L << 30) + 1, 12345678901L, long.MaxValue })
            {
                var root = (System.Numerics.BigInteger)SimMath.Sqrt(SimScalar.FromRaw(raw)).Raw;
                // A 32.32 value's root has raw value sqrt(raw × 2^32). BigInteger keeps raw << 32
                // from overflowing, even for long.MaxValue at the top of the range.
                var radicand = (System.Numerics.BigInteger)raw << 32;
                // Floor root means root² ≤ radicand < (root + 1)². The raw value labels any
                // failing case.
                Assert.True(root * root <= radicand && (root + 1) * (root + 1) > radicand, raw.ToString());
            }
            // Even a negative as small as a thousandth is refused.
            Assert.Throws<ArithmeticException>(() => SimMath.Sqrt(-SimScalar.Thousandth));
        }

        [Fact]
        public void TrigFollowsTheCircleInEveryQuadrantAndBeyondOneTurn()
        {
            // Sweeps −20 to 20 radians in 0.37 steps, more than three turns each way, so range
            // reduction is exercised. Math.Sin gets the same float-rounded angle that S produced.
            for (double angle = -20; angle <= 20; angle += 0.37)
            {
                Assert.InRange((double)SimMath.Sin(S(angle)) - Math.Sin((float)angle), -2e-6, 2e-6);
                Assert.InRange((double)SimMath.Cos(S(angle)) - Math.Cos((float)angle), -2e-6, 2e-6);
            }
            Assert.Equal(SimScalar.Zero, SimMath.Sin(SimScalar.Zero));
            // Allows up to 1e-6 below one but nothing above it.
            Assert.InRange((double)SimMath.Sin(SimMath.HalfPi), 1 - 1e-6, 1.0);
            // The pairs give π, π/2, a third-quadrant angle, a first-quadrant angle and a
            // fourth-quadrant angle.
            foreach (var (y, x) in new[] { (0.0, -1.0), (1.0, 0.0), (-1.0, -1.0), (2.0, 3.0), (-5.0, 0.5) })
                Assert.InRange((double)SimMath.Atan2(S(y), S(x)) - Math.Atan2(y, x), -1e-4, 1e-4);
            // Both arguments zero yields zero, as Math.Atan2 does, instead of throwing.
            Assert.Equal(SimScalar.Zero, SimMath.Atan2(SimScalar.Zero, SimScalar.Zero));
        }

        [Fact]
        public void SimRandomRepeatsItsSeedAndRestoresMidStream()
        {
            // Marsaglia's xorshift32 (13, 17, 5): recordings replay only while the stream stays the same.
            var one = new SimRandom(1);
            // Pins the first three outputs for seed 1, so any change to the shifts or their order
            // fails here.
            Assert.Equal(new[] { 270369u, 67634689u, 2647435461u }, new[] { one.NextUInt(), one.NextUInt(), one.NextUInt() });
            var a = new SimRandom(42);
            var b = new SimRandom(42);
            for (int i = 0; i < 5; i++) a.NextUInt();
            for (int i = 0; i < 5; i++) b.NextUInt();
            // Both streams have drawn five values. a's state is saved, a then draws eight more,
            // and b must match them: first directly, then again after Restore rewinds it.
            uint saved = a.State;
            var ahead = new uint[8];
            for (int i = 0; i < ahead.Length; i++) ahead[i] = a.NextUInt();
            Assert.Equal(ahead[0], b.NextUInt());
            b.Restore(saved);
            for (int i = 0; i < ahead.Length; i++) Assert.Equal(ahead[i], b.NextUInt());
            Assert.NotEqual(new SimRandom(43).NextUInt(), new SimRandom(42).NextUInt());

            // A zero seed or state still moves; NextBelow steps a caller's state the same way.
            var zero = new SimRandom(0);
            Assert.NotEqual(0u, zero.NextUInt());
            // Zero is xorshift's fixed point, where the stream would stay at zero forever. A
            // restored zero must therefore become some other state.
            zero.Restore(0);
            Assert.NotEqual(0u, zero.State);
            uint state = saved;
            // NextBelow steps the caller's state once, as NextUInt does, and reduces it modulo the
            // bound. From the saved state it yields ahead[0] % 7 and leaves ahead[0] in state.
            Assert.Equal(ahead[0] % 7, SimRandom.NextBelow(ref state, 7));
            Assert.Equal(ahead[0], state);
            // NextFloat stays within [0, 1 − 2^-32].
            for (int i = 0; i < 200; i++) Assert.InRange(a.NextFloat(), SimScalar.Zero, SimScalar.One - SimScalar.FromRaw(1));
        }

        [Fact]
        public void CapsulesAndCirclesTouchAtTheirRadii()
        {
            var rod = new Capsule(V(0, 0), V(10, 0), S(1));
            // The circle's centre is 3 above the axis and 1 + 2 = 3, so exact touching counts. The
            // contact is the nearest point on the rod's axis.
            Assert.True(rod.Overlaps(Capsule.Circle(V(5, 3), S(2)), out var contact));
            Assert.Equal(V(5, 0), contact);
            // A gap of 0.01 is enough to miss.
            Assert.False(rod.Overlaps(Capsule.Circle(V(5, 3.01), S(2)), out _));
            // Past the rod's end, (13, 0) is 3 from the end point (10, 0). It touches there, and
            // the contact is clamped to that end.
            Assert.True(rod.Overlaps(Capsule.Circle(V(13, 0), S(2)), out contact));
            Assert.Equal(V(10, 0), contact);
            Assert.True(rod.Overlaps(new Capsule(V(5, -5), V(5, 5), S(0.1)), out contact));
            Assert.Equal(V(5, 0), contact);
            // Parallel at height 3, the two radii of 1 add to only 2.
            Assert.False(rod.Overlaps(new Capsule(V(-5, 3), V(15, 3), S(1)), out _));
            // The ray starts 10 below the rod, points up, and first reaches its surface at
            // distance 9. With a reach of only 8 it stops short.
            Assert.True(Geometry.RayEntersCapsule(V(5, -10), V(0, 1), S(20), rod, S(1), out var distance));
            Assert.Equal(S(9), distance, new ScalarNear());
            Assert.False(Geometry.RayEntersCapsule(V(5, -10), V(0, 1), S(8), rod, S(1), out _));
        }

        [Fact]
        public void BoxesPushOutAndSweepsFindTheirFirstContact()
        {
            var box = new Box(V(0, 0), V(4, 2));
            // The centre is 1 past the right side at x = 4 and the radius is 1.5. The overlap of
            // 0.5 comes back as a push outward along x.
            Assert.True(Geometry.CircleOverlapsBox(V(5, 1), S(1.5), box, out var push));
            Assert.Equal(V(0.5, 0), push);
            Assert.True(Geometry.CircleOverlapsBox(V(2, 1), S(1), box, out push));
            // A centre inside the box gives a zero push rather than a direction.
            Assert.Equal(Vec2.Zero, push);
            // The corner (4, 2) is √2 ≈ 1.414 away, just beyond the radius 1.4.
            Assert.False(Geometry.CircleOverlapsBox(V(5, 3), S(1.4), box, out _));
            // The nearest point is the corner (4, 2), at offset (3, 4), so the distance is 5.
            Assert.Equal(S(5), Geometry.DistanceToBox(box, V(7, 6)));
            Assert.True(Geometry.SegmentIntersectsBox(V(-1, 3), V(1, 1), box));
            // This segment stays at y ≥ 2.5, above the box.
            Assert.False(Geometry.SegmentIntersectsBox(V(-1, 3), V(0.5, 2.5), box));

            // A box turned a quarter: its long side runs along y.
            var turned = new Obb(V(10, 0), V(0, 1), S(4), S(1));
            // The box reaches 4 along y from (10, 0), so a circle of radius 1 centred at 4.5
            // overlaps by 0.5.
            Assert.True(Geometry.CircleOverlapsObb(V(10, 4.5), S(1), turned, out push));
            Assert.Equal(V(0, 0.5), push);
            Assert.False(Geometry.CircleOverlapsObb(V(13, 0), S(1), turned, out _));
            // The box's near side is x = 9 and the segment's radius of 1 brings first contact to x
            // = 8, which is 8 / 20 = 0.4 of the way.
            Assert.True(Geometry.SegmentHitsObb(V(0, 0), V(20, 0), S(1), turned, out var fraction));
            Assert.Equal(S(0.4), fraction, new ScalarNear());
            Assert.True(Geometry.SegmentHitsObb(V(10, 0), V(20, 0), S(1), turned, out fraction));
            // A segment that starts inside the box reports contact at fraction zero.
            Assert.Equal(SimScalar.Zero, fraction);
            // At y = 7 the segment misses the box's end at 4 even with its radius of 1 added.
            Assert.False(Geometry.SegmentHitsObb(V(0, 7), V(20, 7), S(1), turned, out _));
        }

        [Fact]
        public void SectorsCountBodiesInsideTheArcAndAlongItsEdges()
        {
            // Rotate takes degrees and turns counterclockwise: +x goes to +y.
            Assert.Equal(V(0, 1), BossGeometry.Rotate(V(1, 0), 90), new VecNear());
            // (5, 2) lies about 21.8° off the facing, well within range 10.
            Assert.True(BossGeometry.InSector(V(0, 0), V(1, 0), V(5, 2), S(0.5), S(10), 60));
            // (0, 5) is 90° off the facing.
            Assert.False(BossGeometry.InSector(V(0, 0), V(1, 0), V(0, 5), S(0.5), S(10), 60));
            // (4, 3) lies about 36.9° off the facing, further out than (5, 2). Its body radius is
            // raised to 0.8 for this case.
            Assert.True(BossGeometry.InSector(V(0, 0), V(1, 0), V(4, 3), S(0.8), S(10), 60));
            // At distance 11, even the body's near edge at 10.5 is beyond the range of 10.
            Assert.False(BossGeometry.InSector(V(0, 0), V(1, 0), V(11, 0), S(0.5), S(10), 60));
        }

        [Fact]
        public void AVolatileEnemyKilledByAnotherBlastDetonatesToo()
        {
            var sim = new Simulation(RoomShape.Empty, 1);
            var run = sim.StartRun(5, ClassId.Pyromancer);
            int owner = run.Players[0].PlayerId;
            sim.StageRoom(1, 2, new RoomSpec(RoomReward.None), cleared: true);
            var at = sim.World.FindPlayer(owner).Position;
            var first = sim.World.SpawnEnemy(EnemyKind.SmallRunner, at + V(3, 0));
            var second = sim.World.SpawnEnemy(EnemyKind.SmallRunner, at + V(4, 0));
            // Both carry their own volatile, with no Chain Reaction learned; the first dies.
            foreach (var enemy in new[] { first, second })
            {
                // Each volatile lasts 600 ticks past now, so it is live on the coming step.
                enemy.VolatileEndTick = sim.World.Tick + 600;
                enemy.VolatileDamage = S(50);
                enemy.VolatileOwnerId = owner;
            }
            // One health point, 1 unit from the first enemy, so the first's blast of 50 kills it.
            second.Health = S(1);
            // Zero health makes the step resolve the first enemy's death and its blast.
            first.Health = SimScalar.Zero;
            // A single idle command, so the player does nothing to either enemy.
            var events = sim.Step(new[] { new PlayerCommand(owner, Vec2.Zero, Vec2.Zero, Buttons.None) });
            Assert.Contains(events, e => e.Type == SimEventType.EnemyExploded && e.Subject == first.Id);
            // The second explosion shows the death chain went through a blast kill, not a direct
            // hit.
            Assert.Contains(events, e => e.Type == SimEventType.EnemyExploded && e.Subject == second.Id);
        }

        private sealed class ScalarNear : System.Collections.Generic.IEqualityComparer<SimScalar>
        {
            /// <summary>
            /// Treats values within 1e-5 as equal. The constant hash sends any hashed lookup to
            /// Equals.
            /// </summary>
            public bool Equals(SimScalar a, SimScalar b) => Math.Abs((double)(a - b)) < 1e-5;
            public int GetHashCode(SimScalar value) => 0;
        }

        private sealed class VecNear : System.Collections.Generic.IEqualityComparer<Vec2>
        {
            /// <summary>
            /// Same tolerance, measured as the distance between the two points.
            /// </summary>
            public bool Equals(Vec2 a, Vec2 b) => Vec2.Distance(a, b) < S(1e-5);
            public int GetHashCode(Vec2 value) => 0;
        }
    }
}
