/*
 * Steers enemy bodies through a room by answering direction queries in layers: a direct
 * swept-circle test first, then a breadth-first step-count field over a cell grid, then a corner
 * visibility graph when the grid has no route. Refresh copies the room walls, obstacle enemies and
 * solid boxes, bumps a revision when any of them differs, and recomputes the grid's origin and
 * size. Queries read that copied state, so Refresh must run before them. Grids are cached per body
 * radius and rebuilt lazily when their radius or revision no longer matches. Each grid caches
 * several distance fields, and one shared clock drives least-recently-used eviction for both
 * caches.
 */
using System.Collections.Generic;

namespace Conflux.Sim;

// Enemy pathing. One fixed-point grid around boxes and circles, and one discrete
// goal-distance field per body radius. The grids are rebuilt only when the room or a
// physical actor changes.
internal sealed class EnemyNavigation {
	/// <summary>
	/// Edge length of one grid cell. Cell centres sit half a cell in from the origin, and field
	/// step counts are scaled by it when neighbours are scored.
	/// </summary>
	private static readonly SimScalar Cell = Tuning.FlowCellSize;
	/// <summary>
	/// Extra padding on the body radius when cells are blocked, when neighbour links are tested and
	/// when visibility corners are placed.
	/// </summary>
	private static readonly SimScalar Margin = SimScalar.FromRaw(42949673L);
	/// <summary>
	/// Subtracted from the radius in every sweep test, and used as a near-zero threshold for vector
	/// lengths and distances.
	/// </summary>
	private static readonly SimScalar Slack = SimScalar.FromRaw(0x0000068DB8L);
	/// <summary>
	/// Dx and Dy together give eight neighbour offsets, indexed by k. The first four are axis steps
	/// and the last four are diagonals, and k is also the bit number in the per-cell link masks.
	/// </summary>
	private static readonly int[] Dx = { 1, -1, 0, 0, 1, -1, 1, -1 };
	private static readonly int[] Dy = { 0, 0, 1, -1, 1, 1, -1, -1 };
	/// <summary>
	/// Widens the band in BoxBesideLine, so a wall that only touches the band's edge is still
	/// tested rather than skipped.
	/// </summary>
	private static readonly SimScalar BesideMargin = SimScalar.One / (SimScalar)64;
	/// <summary>
	/// Shrinks boxes in SegmentCrossesBox, so a lane that only grazes a wall edge does not count as
	/// crossing it.
	/// </summary>
	private static readonly SimScalar CrossMargin = SimScalar.One / (SimScalar)256;
	/// <summary>
	/// Chooses which solid set Refresh copies: RoomSolids.Live when set, otherwise
	/// RoomSolids.EnemySolids.
	/// </summary>
	private readonly bool _playerSolids;
	// Counts queries for measurement. It is never part of live behaviour.
	private readonly bool _countQueries;
	/// <summary>
	/// Incremented by Toward, Reposition, Wander and ClearStep when counting is on. Retreat and
	/// SafeStep do not increment it.
	/// </summary>
	internal long QueryCount { get; private set; }
	/// <summary>
	/// Default: enemy solids are copied and queries are not counted.
	/// </summary>
	internal EnemyNavigation() : this(false, false) {}

	internal EnemyNavigation(bool playerSolids, bool countQueries = false) {
		_playerSolids = playerSolids;
		_countQueries = countQueries;
	}

	/// <summary>
	/// Obstacle enemies, compared slot by slot against the live list on each Refresh. A mere change
	/// of order therefore counts as a change and forces a rebuild.
	/// </summary>
	private readonly List<Collision.Body> _circles = new List<Collision.Body>();
	/// <summary>
	/// Oriented solid boxes, copied and compared slot by slot in the same way as the circles.
	/// </summary>
	private readonly List<Obb> _boxes = new List<Obb>();
	/// <summary>
	/// Created on first diagonal lane. It holds square roots keyed by the raw bits of the squared
	/// length.
	/// </summary>
	private Dictionary<long, SimScalar> _laneLengths;
	/// <summary>
	/// Wall copy, refilled only when the room object changes or the copy is missing.
	/// </summary>
	private Box[] _wallArray;
	private RoomShape _room;
	/// <summary>
	/// Grids compare their stored revision with this one to decide whether to rebuild.
	/// </summary>
	private int _revision;

	/// <summary>
	/// Any added, removed or differing entry sets changed. Only then are the revision and grid
	/// bounds updated, and grids rebuild themselves on their next use.
	/// </summary>
	internal void Refresh(SimWorld world) {
		bool changed = !ReferenceEquals(_room, world.Room);
		_room = world.Room;
		// Walls never change after the room is generated. Avoid reading the read-only
		// collection interface on every path request.
		if (changed || _wallArray == null) {
			IReadOnlyList<Box> walls = _room.Walls;
			_wallArray = new Box[walls.Count];
			for (int i = 0; i < _wallArray.Length; i++) _wallArray[i] = walls[i];
		}
		int circleCount = 0;
		for (int i = 0; i < world.Enemies.Count; i++) {
			EnemyState foe = world.Enemies[i];
			// Dead enemies and non-obstacle kinds are skipped, so later obstacles move into
			// earlier slots.
			if (!foe.Alive || !EnemyKinds.IsObstacle(foe.Kind)) continue;
			Collision.Body body = new Collision.Body(foe.Position, foe.Radius);
			if (circleCount == _circles.Count) { _circles.Add(body); changed = true; }
			else if (_circles[circleCount].Position != body.Position || _circles[circleCount].Radius != body.Radius) {
				_circles[circleCount] = body; changed = true; }
			circleCount++;
		}
		// Drops leftover slots when fewer obstacles exist than last time.
		if (circleCount < _circles.Count) { _circles.RemoveRange(circleCount, _circles.Count - circleCount); changed = true; }
		IReadOnlyList<Obb> boxes = _playerSolids
			? RoomSolids.Live(world)
			: RoomSolids.EnemySolids(world);
		for (int i = 0; i < boxes.Count; i++) {
			Obb box = boxes[i];
			if (i == _boxes.Count) { _boxes.Add(box); changed = true; }
			else if (_boxes[i].Centre != box.Centre || _boxes[i].Axis != box.Axis ||
				_boxes[i].HalfLength != box.HalfLength || _boxes[i].HalfWidth != box.HalfWidth) {
				_boxes[i] = box; changed = true; }
		}
		if (boxes.Count < _boxes.Count) { _boxes.RemoveRange(boxes.Count, _boxes.Count - boxes.Count); changed = true; }
		// Returning here keeps the revision, so every cached grid, field and visibility graph
		// stays usable.
		if (!changed) return;
		_revision++;
		// The bounds are seeded from a real point: the square around a circular bound, else the
		// first wall, else the first circle. They stay at zero only when none of these exists.
		Vec2 min = Vec2.Zero;
		Vec2 max = Vec2.Zero;
		if (_room.Bound is Circle bound) {
			min = bound.Centre - new Vec2(bound.Radius, bound.Radius);
			max = bound.Centre + new Vec2(bound.Radius, bound.Radius);
		} else if (_room.Walls.Count > 0) { min = _room.Walls[0].Min; max = _room.Walls[0].Max; }
		else if (_circles.Count > 0) { min = max = _circles[0].Position; }
		for (int i = 0; i < _room.Walls.Count; i++) {
			Box box = _room.Walls[i];
			min = Min(min, box.Min); max = Max(max, box.Max);
		}
		for (int i = 0; i < _circles.Count; i++) {
			Collision.Body circle = _circles[i];
			Vec2 rim = new Vec2(circle.Radius, circle.Radius);
			min = Min(min, circle.Position - rim); max = Max(max, circle.Position + rim);
		}
		for (int i = 0; i < _boxes.Count; i++) {
			Obb box = _boxes[i];
			// Half-extents of the box's axis-aligned bounding box. For example, with Axis (1,0)
			// and Across (0,±1), rim equals (HalfLength, HalfWidth).
			Vec2 rim = new Vec2(
				SimMath.Abs(box.Axis.X) * box.HalfLength + SimMath.Abs(box.Across.X) * box.HalfWidth,
				SimMath.Abs(box.Axis.Y) * box.HalfLength + SimMath.Abs(box.Across.Y) * box.HalfWidth);
			min = Min(min, box.Centre - rim); max = Max(max, box.Centre + rim);
		}
		Vec2 centre = (min + max) / (SimScalar)2;
		// A room without a bound is padded to at least 16 by 16 around its centre. With no
		// geometry at all, the grid spans -8 to 8 on each axis.
		if (_room.Bound == null) {
			min = Min(min, centre - new Vec2((SimScalar)8, (SimScalar)8));
			max = Max(max, centre + new Vec2((SimScalar)8, (SimScalar)8));
		}
		_origin = min;
		// Rounds up so the far edge is covered. For example, an extent of 10.5 with a Cell of 1
		// gives 11 columns, and an empty extent still gives 1.
		_columns = SimMath.Max(1, (int)SimMath.Ceiling((max.X - min.X) / Cell));
		_rows = SimMath.Max(1, (int)SimMath.Ceiling((max.Y - min.Y) / Cell));
	}

	private static Vec2 Min(Vec2 a, Vec2 b) { return new Vec2(SimMath.Min(a.X, b.X), SimMath.Min(a.Y, b.Y)); }
	private static Vec2 Max(Vec2 a, Vec2 b) { return new Vec2(SimMath.Max(a.X, b.X), SimMath.Max(a.Y, b.Y)); }

	/// <summary>
	/// A clear straight sweep wins unless laneBlocked forces the field. Otherwise the field
	/// direction is returned as is when the visibility graph produced it, when it is zero, or when
	/// any circle or box exists. Only in the remaining case is it blended with the straight line,
	/// weighted by clearance over radius.
	/// </summary>
	internal Vec2 Toward(Vec2 from, Vec2 goal, SimScalar radius, bool laneBlocked = false) {
		if (_countQueries) QueryCount++;
		if (!laneBlocked && Clear(from, goal, radius)) return (goal - from).Normalized();
		Grid field = For(radius);
		// A range of zero asks the field to reach the goal itself, not to keep a distance from it.
		Vec2 fallback = field.Direction(from, goal, SimScalar.Zero);
		if (laneBlocked || field.UsedVisibility || fallback.LengthSquared == SimScalar.Zero ||
			_circles.Count > 0 || _boxes.Count > 0) return fallback;
		SimScalar grid = Collision.Clearance(_room, from, goal, radius);
		for (int i = 0; i < _circles.Count; i++) grid = SimMath.Min(grid,
			SimMath.Max(SimScalar.Zero, Vec2.Distance(Geometry.ClosestPointOnSegment(from, goal,
			_circles[i].Position), _circles[i].Position) - _circles[i].Radius));
		if (_boxes.Count > 0) grid = SimScalar.Zero;
		// Example: wall clearance of half the radius gives t = 0.5, an equal blend of the straight
		// and field directions. Clearance of the full radius or more gives the straight direction
		// alone.
		SimScalar t = SimMath.Clamp(grid / radius, SimScalar.Zero, SimScalar.One);
		Vec2 shaped = (goal - from).Normalized() * t + fallback * (SimScalar.One - t);
		// When the two directions nearly cancel, the blend is discarded in favour of the field
		// direction.
		return shaped.LengthSquared <= Slack * Slack ? fallback : shaped.Normalized();
	}

	/// <summary>
	/// Retreat only restores distance. Reposition also requires a clear lane to the threat.
	/// </summary>
	internal Vec2 Retreat(Vec2 from, Vec2 threat, SimScalar radius, SimScalar safeDistance) => Spacing(from, threat, radius, safeDistance, false);
	internal Vec2 Reposition(Vec2 from, Vec2 threat, SimScalar radius, SimScalar safeDistance) {
		if (_countQueries) QueryCount++;
		return Spacing(from, threat, radius, safeDistance, true);
	}

	/// <summary>
	/// Returns zero when already far enough away and, for sight, able to see the threat. Otherwise
	/// it tries stepping straight away before asking the field, which is seeded at range
	/// safeDistance. A body that is far enough away but has a blocked lane skips the radial try.
	/// </summary>
	private Vec2 Spacing(Vec2 from, Vec2 threat, SimScalar radius, SimScalar safeDistance, bool sight) {
		Vec2 away = from - threat;
		SimScalar dist = away.Length;
		if (dist >= safeDistance && (!sight || ClearLane(from, threat, radius))) return Vec2.Zero;
		// Try the exact radial step first, then fall back to the wall-aware field.
		if (dist > Slack && dist < safeDistance) {
			// The point on the ray from the threat through from, at exactly safeDistance. Example:
			// threat at (0,0), from at (3,0) and safeDistance 5 give direct (5,0) and a result of
			// (1,0).
			Vec2 direct = threat + away * (safeDistance / dist);
			if (Clear(from, direct, radius) && (!sight || ClearLane(direct, threat, radius))) return away / dist;
		}
		return For(radius).Direction(from, threat, safeDistance, sight);
	}

	// Lane to the target, stopping short of it by the combined body radii.
	private bool ClearLane(Vec2 from, Vec2 target, SimScalar radius, bool clearStart = false) {
		Vec2 to = target - from;
		SimScalar distance = clearStart && to.X != SimScalar.Zero && to.Y != SimScalar.Zero
			? LaneLength(to, to.LengthSquared) : to.Length;
		SimScalar clearance = radius + Tuning.PlayerRadius;
		return distance <= clearance || ClearWithStart(from, target - to * (clearance / distance), radius, clearStart);
	}

	/// <summary>
	/// Like ClearLane, but with a precomputed squared length and a per-cell wall hint. The hint is
	/// reset to -1 when no sweep is needed.
	/// </summary>
	private bool ClearSeedLane(Vec2 from, Vec2 target, SimScalar radius, SimScalar squared, ref int hint) {
		Vec2 to = target - from;
		SimScalar distance = LaneLength(to, squared);
		SimScalar clearance = radius + Tuning.PlayerRadius;
		if (distance <= clearance) { hint = -1; return true; }
		return ClearSeedSegment(from, target - to * (clearance / distance), radius, ref hint);
	}

	/// <summary>
	/// The cache stops growing at 1024 entries. Lengths after that are still computed but not
	/// stored.
	/// </summary>
	private SimScalar LaneLength(Vec2 to, SimScalar squared) {
		// Axis-aligned length is exact. Diagonal lengths are cached by the raw bits
		// of their squared length.
		if (to.X == SimScalar.Zero) return SimMath.Abs(to.Y);
		if (to.Y == SimScalar.Zero) return SimMath.Abs(to.X);
		_laneLengths ??= new Dictionary<long, SimScalar>(1024);
		if (_laneLengths.TryGetValue(squared.Raw, out SimScalar cached)) return cached;
		cached = SimMath.Sqrt(squared);
		if (_laneLengths.Count < 1024) _laneLengths.Add(squared.Raw, cached);
		return cached;
	}

	/// <summary>
	/// Probes two units ahead. If that is blocked, it tries turns of +45°, -45°, +90°, -90° and so
	/// on up to ±180°, and returns the first clear turn at the heading's original length, or zero
	/// if none is clear.
	/// </summary>
	internal Vec2 Wander(Vec2 from, Vec2 heading, SimScalar radius) {
		if (_countQueries) QueryCount++;
		if (heading.LengthSquared == SimScalar.Zero) return Vec2.Zero;
		Vec2 probe = heading.Normalized() * (SimScalar)2;
		if (Clear(from, from + probe, radius)) return heading;
		for (int k = 1; k <= 4; k++) for (int sign = 1; sign >= -1; sign -= 2) {
			SimScalar angle = (SimScalar)(k * sign) * SimMath.Pi / (SimScalar)4;
			SimScalar cos = SimMath.Cos(angle);
			SimScalar sin = SimMath.Sin(angle);
			Vec2 turned = new Vec2(probe.X * cos - probe.Y * sin, probe.X * sin + probe.Y * cos);
			if (Clear(from, from + turned, radius)) return turned.Normalized() * heading.Length;
		}
		return Vec2.Zero;
	}

	internal bool ClearStep(Vec2 from, Vec2 step, SimScalar radius) {
		if (_countQueries) QueryCount++;
		return Clear(from, from + step, radius);
	}

	/// <summary>
	/// Tries the full step, then each axis component on its own, preferring the longer one when
	/// both are clear. Example: requested (3,1) with both axes clear returns (3,0). As a last
	/// resort, fallback is shrunk to the requested length and used only if it too is clear.
	/// </summary>
	internal Vec2 SafeStep(Vec2 from, Vec2 requested, Vec2 fallback, SimScalar radius) {
		if (requested.LengthSquared == SimScalar.Zero) return Vec2.Zero;
		if (Clear(from, from + requested, radius)) return requested;
		Vec2 horizontal = new Vec2(requested.X, SimScalar.Zero);
		Vec2 vertical = new Vec2(SimScalar.Zero, requested.Y);
		bool horizontalClear = horizontal.LengthSquared > SimScalar.Zero && Clear(from, from + horizontal, radius);
		bool verticalClear = vertical.LengthSquared > SimScalar.Zero && Clear(from, from + vertical, radius);
		if (horizontalClear && (!verticalClear || horizontal.LengthSquared >= vertical.LengthSquared)) return horizontal;
		if (verticalClear) return vertical;
		fallback = fallback.ClampLength(requested.Length);
		return Clear(from, from + fallback, radius) ? fallback : Vec2.Zero;
	}

	/// <summary>
	/// Up to eight radius-specific grids. Slots fill in order and are never emptied.
	/// </summary>
	private readonly Grid[] _grids = new Grid[8];
	/// <summary>
	/// _origin, _columns and _rows are set by Refresh and copied into each grid when it is built.
	/// </summary>
	private Vec2 _origin;
	private int _columns;
	private int _rows;
	/// <summary>
	/// Shared increasing stamp. A lower Used value means a grid or field is older for eviction.
	/// </summary>
	private long _clock;

	/// <summary>
	/// The scan stops at the first slot with a matching radius or the first empty slot. Otherwise
	/// it remembers the least recently used slot, which is then rebuilt for the new radius.
	/// </summary>
	private Grid For(SimScalar radius) {
		int best = 0;
		for (int i = 0; i < _grids.Length; i++) {
			if (_grids[i] != null && _grids[i].Radius == radius) { best = i; break; }
			if (_grids[i] == null) { best = i; break; }
			if (_grids[i].Used < _grids[best].Used) best = i;
		}
		Grid grid = _grids[best] ?? (_grids[best] = new Grid(this));
		if (grid.Radius != radius || grid.Revision != _revision) grid.Build(radius, _revision);
		grid.Used = ++_clock;
		return grid;
	}

	// Swept body test along the segment.
	private bool Clear(Vec2 from, Vec2 to, SimScalar radius) { return ClearWithStart(from, to, radius, false); }
	/// <summary>
	/// The endpoint must lie inside the room bound. Each wall is skipped cheaply by bounding box or
	/// band before the exact ClearBox test. Oriented boxes are rotated into their own frame, using
	/// dots with Axis and Across, so ClearBox can treat them as axis-aligned. Circles block when
	/// the segment passes within the summed radii.
	/// </summary>
	private bool ClearWithStart(Vec2 from, Vec2 to, SimScalar radius, bool clearStart) {
		radius = SimMath.Max(SimScalar.Zero, radius - Slack);
		if (_room.BodyBeyondBound(to, radius)) return false;
		Vec2 d = to - from;
		bool motion = d != Vec2.Zero;
		SimScalar minX = SimMath.Min(from.X, to.X) - radius;
		SimScalar maxX = SimMath.Max(from.X, to.X) + radius;
		SimScalar minY = SimMath.Min(from.Y, to.Y) - radius;
		SimScalar maxY = SimMath.Max(from.Y, to.Y) + radius;
		Box[] walls = _wallArray;
		int wallCount = walls.Length;
		SimScalar dx = d.X;
		SimScalar dy = d.Y;
		// The cross product in BoxCrossExtrema is the perpendicular distance times the segment
		// length. Scaling by |dx|+|dy|, which is never less than that length, keeps the skipped
		// band at least radius plus BesideMargin wide.
		SimScalar beside = (radius + BesideMargin) * (SimMath.Abs(dx) + SimMath.Abs(dy));
		for (int i = 0; i < wallCount; i++) {
			Box box = walls[i];
			// Query bounds are AABB-inclusive.
			if (maxX < box.Min.X || minX > box.Max.X || maxY < box.Min.Y || minY > box.Max.Y) continue;
			if (BoxBesideLine(from, dx, dy, beside, box)) continue;
			// A body already overlapping the wall may still move away from it.
			if (motion && !clearStart && Geometry.CircleOverlapsBox(from, radius, box, out Vec2 normal)
				&& Vec2.Dot(normal, d) > SimScalar.Zero) continue;
			if (!ClearBox(from, to, radius, box, clearStart)) return false;
		}
		for (int i = 0; i < _boxes.Count; i++) {
			Obb box = _boxes[i];
			if (motion && !clearStart && Geometry.CircleOverlapsObb(from, radius, box, out Vec2 normal)
				&& Vec2.Dot(normal, d) > SimScalar.Zero) continue;
			Vec2 a = from - box.Centre, b = to - box.Centre;
			Vec2 af = new Vec2(Vec2.Dot(a, box.Axis), Vec2.Dot(a, box.Across));
			Vec2 bf = new Vec2(Vec2.Dot(b, box.Axis), Vec2.Dot(b, box.Across));
			if (!ClearBox(af, bf, radius, new Box(new Vec2(-box.HalfLength, -box.HalfWidth), new Vec2(box.HalfLength, box.HalfWidth)), clearStart)) return false;
		}
		for (int i = 0; i < _circles.Count; i++) {
			Collision.Body circle = _circles[i];
			SimScalar reach = radius + circle.Radius;
			// A body starting inside a circle may still move outward, judged by the dot of its
			// offset with the motion.
			if (motion && !clearStart && (from - circle.Position).LengthSquared < reach * reach
				&& Vec2.Dot(from - circle.Position, d) > SimScalar.Zero) continue;
			if ((Geometry.ClosestPointOnSegment(from, to, circle.Position) - circle.Position).LengthSquared < reach * reach) return false;
		}
		return true;
	}

	// Seed lane test. The wall that blocked this lane last time is tested first.
	private bool ClearSeedSegment(Vec2 from, Vec2 to, SimScalar radius, ref int hint) {
		int firstTested = hint;
		hint = -1;
		radius = SimMath.Max(SimScalar.Zero, radius - Slack);
		if (_room.BodyBeyondBound(to, radius)) return false;
		SimScalar minX = SimMath.Min(from.X, to.X) - radius;
		SimScalar maxX = SimMath.Max(from.X, to.X) + radius;
		SimScalar minY = SimMath.Min(from.Y, to.Y) - radius;
		SimScalar maxY = SimMath.Max(from.Y, to.Y) + radius;
		Box[] walls = _wallArray;
		int wallCount = walls.Length;
		SimScalar dx = to.X - from.X;
		SimScalar dy = to.Y - from.Y;
		SimScalar beside = (radius + BesideMargin) * (SimMath.Abs(dx) + SimMath.Abs(dy));
		// The unsigned compare rejects -1 and any index past the wall count in one test.
		if ((uint)firstTested < (uint)wallCount) {
			Box box = walls[firstTested];
			if (!(maxX < box.Min.X || minX > box.Max.X || minY > box.Max.Y || maxY < box.Min.Y)) {
				if (SegmentCrossesBox(from, to, dx, dy, box) || !ClearBox(from, to, radius, box, true)) { hint = firstTested; return false; }
			}
		}
		for (int i = 0; i < wallCount; i++) {
			Box box = walls[i];
			if (maxX < box.Min.X || minX > box.Max.X || minY > box.Max.Y || maxY < box.Min.Y) continue;
			if (BoxBesideLine(from, dx, dy, beside, box)) continue;
			if (SegmentCrossesBox(from, to, dx, dy, box) || !ClearBox(from, to, radius, box, true)) { hint = i; return false; }
		}
		for (int i = 0; i < _boxes.Count; i++) {
			Obb box = _boxes[i];
			Vec2 a = from - box.Centre, b = to - box.Centre;
			Vec2 af = new Vec2(Vec2.Dot(a, box.Axis), Vec2.Dot(a, box.Across));
			Vec2 bf = new Vec2(Vec2.Dot(b, box.Axis), Vec2.Dot(b, box.Across));
			if (!ClearBox(af, bf, radius, new Box(new Vec2(-box.HalfLength, -box.HalfWidth), new Vec2(box.HalfLength, box.HalfWidth)), true)) return false;
		}
		for (int i = 0; i < _circles.Count; i++) {
			Collision.Body circle = _circles[i];
			SimScalar reach = radius + circle.Radius;
			if ((Geometry.ClosestPointOnSegment(from, to, circle.Position) - circle.Position).LengthSquared < reach * reach) return false;
		}
		return true;
	}

	// True when the whole box lies outside the band beside the line.
	private static bool BoxBesideLine(Vec2 from, SimScalar dx, SimScalar dy,
		SimScalar beside, Box b) {
		BoxCrossExtrema(from, dx, dy, b.Min.X, b.Max.X,
			b.Min.Y, b.Max.Y, out SimScalar low, out SimScalar high);
		return low > beside || high < -beside;
	}

	// True when the segment crosses the box shrunk by CrossMargin on every side.
	private static bool SegmentCrossesBox(Vec2 from, Vec2 to, SimScalar dx, SimScalar dy, Box box) {
		SimScalar left = box.Min.X + CrossMargin;
		SimScalar right = box.Max.X - CrossMargin;
		SimScalar floor = box.Min.Y + CrossMargin;
		SimScalar ceiling = box.Max.Y - CrossMargin;
		if (left >= right || floor >= ceiling || SimMath.Max(from.X, to.X) <= left
			|| SimMath.Min(from.X, to.X) >= right || SimMath.Max(from.Y, to.Y) <= floor
			|| SimMath.Min(from.Y, to.Y) >= ceiling) return false;
		BoxCrossExtrema(from, dx, dy, left, right, floor, ceiling, out SimScalar low, out SimScalar high);
		return low < SimScalar.Zero && high > SimScalar.Zero;
	}

	// The swaps pick the corners that give the lowest and highest cross products.
	private static void BoxCrossExtrema(Vec2 from, SimScalar dx, SimScalar dy,
		SimScalar minX, SimScalar maxX, SimScalar minY, SimScalar maxY,
		out SimScalar low, out SimScalar high) {
		if (dx < SimScalar.Zero) {
			SimScalar taller = maxY;
			maxY = minY;
			minY = taller;
		}
		if (dy > SimScalar.Zero) {
			SimScalar wider = maxX;
			maxX = minX;
			minX = wider;
		}
		low = dx * (minY - from.Y) - dy * (minX - from.X);
		high = dx * (maxY - from.Y) - dy * (maxX - from.X);
	}

	/// <summary>
	/// A segment that touches the box blocks. So does an endpoint within r of it, except the start
	/// when clearStart is set; &amp;&amp; binds tighter than ||, so the end point is always tested.
	/// The remaining contact case is a box corner near the segment's middle.
	/// </summary>
	private static bool ClearBox(Vec2 a, Vec2 b, SimScalar r, Box box, bool clearStart = false) {
		if (SimMath.Max(a.X, b.X) + r < box.Min.X || SimMath.Min(a.X, b.X) - r > box.Max.X || SimMath.Max(a.Y, b.Y) + r < box.Min.Y || SimMath.Min(a.Y, b.Y) - r > box.Max.Y) return true;
		if (Geometry.SegmentIntersectsBox(a, b, box)) return false;
		SimScalar r2 = r * r;
		if (!clearStart && PointBox(a, box) < r2 || PointBox(b, box) < r2) return false;
		Vec2 d = b - a;
		SimScalar lengthSquared = d.LengthSquared;
		return CornerClear(a, d, lengthSquared, box.Min, r2) && CornerClear(a, d, lengthSquared, box.Max, r2) && CornerClear(a, d, lengthSquared, new Vec2(box.Min.X, box.Max.Y), r2) && CornerClear(a, d, lengthSquared, new Vec2(box.Max.X, box.Min.Y), r2);
	}

	/// <summary>
	/// Squared distance from a point to the box, which is zero inside it.
	/// </summary>
	private static SimScalar PointBox(Vec2 p, Box b) {
		SimScalar dx = SimMath.Max(SimScalar.Zero, SimMath.Max(b.Min.X - p.X, p.X - b.Max.X));
		SimScalar dy = SimMath.Max(SimScalar.Zero, SimMath.Max(b.Min.Y - p.Y, p.Y - b.Max.Y));
		return dx * dx + dy * dy;
	}

	/// <summary>
	/// Projects the corner onto the segment and clamps to its ends. A zero-length segment measures
	/// from a.
	/// </summary>
	private static bool CornerClear(Vec2 a, Vec2 segment, SimScalar lengthSquared, Vec2 corner, SimScalar r2) {
		Vec2 nearest = a;
		if (lengthSquared > SimScalar.Zero) {
			SimScalar p = Vec2.Dot(corner - a, segment);
			SimScalar t = p <= SimScalar.Zero ? SimScalar.Zero : p >= lengthSquared ? SimScalar.One : p / lengthSquared;
			nearest = a + segment * t;
		}
		return (nearest - corner).LengthSquared >= r2;
	}

	// One discrete goal-distance field. Stored distances are transition counts between
	// valid centres.
	private sealed class Field {
		internal int[] Distance;
		internal int Seed;
		internal SimScalar Range;
		internal bool Valid;
		internal long Used;
		internal bool Sight;
		internal Vec2 Goal;
	}

	// Cell centres and their blocked state for one body radius.
	private sealed class Grid {
		private readonly EnemyNavigation _owner;
		internal SimScalar Radius;
		/// <summary>
		/// -1 means never built, so the first For call always builds.
		/// </summary>
		internal int Revision = -1;
		internal long Used;
		internal bool UsedVisibility;
		private int _columns, _rows, _count;
		private Vec2 _origin;
		private Visibility _visibility;
		private Vec2[] _points = System.Array.Empty<Vec2>();
		private bool[] _blocked = System.Array.Empty<bool>();
		/// <summary>
		/// _checked and _links hold one bit per neighbour direction for each cell. A set bit in
		/// _checked means that link was tested, and a set bit in _links means it was clear.
		/// </summary>
		private byte[] _checked = System.Array.Empty<byte>();
		private byte[] _links = System.Array.Empty<byte>();
		private int[] _queue = System.Array.Empty<int>();
		// Wall that last blocked each cell's seed lane, or -1.
		private int[] _wallHints = System.Array.Empty<int>();
		// Squared x distance from each column to the goal, for ranged seeding.
		private SimScalar[] _columnDistancesSquared = System.Array.Empty<SimScalar>();
		/// <summary>
		/// Up to sixteen cached fields, keyed by seed, range, sight and goal.
		/// </summary>
		private readonly Field[] _fields = new Field[16];

		internal Grid(EnemyNavigation owner) { _owner = owner; }

		/// <summary>
		/// Arrays only grow, and only the first _count entries are used. Cells are blocked in three
		/// passes: beyond the bound, near walls, then by boxes and circles. Every cached field and
		/// the visibility graph are invalidated.
		/// </summary>
		internal void Build(SimScalar radius, int revision) {
			Radius = radius;
			Revision = revision;
			_origin = _owner._origin;
			_columns = _owner._columns;
			_rows = _owner._rows;
			_count = _columns * _rows;
			if (_points.Length < _count) {
				_points = new Vec2[_count];
				_blocked = new bool[_count];
				_checked = new byte[_count];
				_links = new byte[_count];
				_queue = new int[_count];
				_wallHints = new int[_count];
			}
			if (_columnDistancesSquared.Length < _columns) {
				_columnDistancesSquared = new SimScalar[_columns];
			}
			System.Array.Clear(_checked, 0, _count);
			System.Array.Clear(_links, 0, _count);
			System.Array.Fill(_wallHints, -1, 0, _count);
			// Padding cells with Margin blocks them slightly earlier than the swept steering tests
			// would.
			SimScalar fieldRadius = SimMath.Max(SimScalar.Zero, radius + Margin - Slack);
			for (int i = 0; i < _count; i++) {
				// Cell i sits at column i % columns and row i / columns. Example: with 10 columns,
				// i = 23 is centred at origin + (3.5, 2.5)·Cell.
				_points[i] = _origin + new Vec2(((SimScalar)(i % _columns) + SimScalar.One / (SimScalar)2) * Cell, ((SimScalar)(i / _columns) + SimScalar.One / (SimScalar)2) * Cell);
				_blocked[i] = _owner._room.BodyBeyondBound(_points[i], fieldRadius);
			}
			BlockWalls(fieldRadius);
			for (int i = 0; i < _count; i++) {
				if (!_blocked[i]) _blocked[i] = !ClearPointObstacles(_points[i], fieldRadius);
			}
			for (int i = 0; i < _fields.Length; i++) if (_fields[i] != null) _fields[i].Valid = false;
			_visibility?.Invalidate();
		}

	/// <summary>
	/// shortFraction is nonzero only for sight seeding. A shortened lane is first checked for
	/// strictly crossing the hinted wall, which rejects cheaply. The full lane test then refreshes
	/// the hint.
	/// </summary>
	private bool SeedLane(int cell, Vec2 goal, SimScalar squared, SimScalar shortFraction) {
			int wall = _wallHints[cell];
			// A short screen against the hinted wall before the full lane test.
			if (shortFraction > SimScalar.Zero && (uint)wall < (uint)_owner._wallArray.Length) {
				Vec2 start = _points[cell];
				Vec2 narrow = start + (goal - start) * shortFraction;
				Box box = _owner._wallArray[wall];
				if (SegmentCrossesBox(start, narrow, narrow.X - start.X, narrow.Y - start.Y, box))
					return false;
			}
			return _owner.ClearSeedLane(_points[cell], goal, Radius, squared, ref _wallHints[cell]);
		}

		/// <summary>
		/// A cell centre at column c is at origin + (c + ½)·Cell. Solving for c gives the window,
		/// which gets one extra cell on each side and is clamped to the grid. A zero-length
		/// ClearBox amounts to a point-in-inflated-wall test.
		/// </summary>
		private void BlockWalls(SimScalar radius) {
			Box[] walls = _owner._wallArray;
			foreach (Box wall in walls) {
				// Only cells within the inflated wall can change.
				int left = SimMath.Max(0, (int)SimMath.Floor((wall.Min.X - radius - _origin.X) / Cell - SimScalar.One / (SimScalar)2) - 1);
				int right = SimMath.Min(_columns - 1, (int)SimMath.Ceiling((wall.Max.X + radius - _origin.X) / Cell - SimScalar.One / (SimScalar)2) + 1);
				int low = SimMath.Max(0, (int)SimMath.Floor((wall.Min.Y - radius - _origin.Y) / Cell - SimScalar.One / (SimScalar)2) - 1);
				int high = SimMath.Min(_rows - 1, (int)SimMath.Ceiling((wall.Max.Y + radius - _origin.Y) / Cell - SimScalar.One / (SimScalar)2) + 1);
				for (int row = low; row <= high; row++) for (int col = left; col <= right; col++) {
					int i = row * _columns + col;
					if (!_blocked[i] && !ClearBox(_points[i], _points[i], radius, wall)) _blocked[i] = true;
				}
			}
		}

		private bool ClearPointObstacles(Vec2 point, SimScalar radius) {
			for (int i = 0; i < _owner._boxes.Count; i++) {
				Obb box = _owner._boxes[i];
				Vec2 c = point - box.Centre;
				Vec2 p = new Vec2(Vec2.Dot(c, box.Axis), Vec2.Dot(c, box.Across));
				if (!ClearBox(p, p, radius, new Box(new Vec2(-box.HalfLength, -box.HalfWidth),
					new Vec2(box.HalfLength, box.HalfWidth)))) return false;
			}
			for (int i = 0; i < _owner._circles.Count; i++) {
				Collision.Body circle = _owner._circles[i];
				SimScalar reach = radius + circle.Radius;
				if ((Geometry.ClosestPointOnSegment(point, point, circle.Position)
					- circle.Position).LengthSquared < reach * reach) return false;
			}
			return true;
		}

		/// <summary>
		/// A goal outside the grid goes to the visibility graph. A goal-seeking query with a
		/// blocked goal cell moves its seed to a nearby free cell. A start cell that is blocked or
		/// unreached has distance -1 and searches a wider window. A start already at distance 0 has
		/// either arrived, giving zero, or for a range query calls AlignSafe.
		/// </summary>
		internal Vec2 Direction(Vec2 from, Vec2 goal, SimScalar range, bool sight = false) {
			UsedVisibility = false;
			int seed = CellOf(goal); if (seed < 0) return Detour(from, goal, range, sight);
			if (range == SimScalar.Zero && _blocked[seed]) {
		seed = Project(goal);
				if (seed < 0) return Detour(from, goal, range, sight);
			}
			Vec2 seedPoint = _points[seed];
			// For sight queries, a seed centre inside solid geometry is replaced by the exact goal
			// point.
			if (sight && !_owner.Clear(seedPoint, seedPoint, SimScalar.Zero)) seedPoint = goal;
			Field field = Get(seed, range, sight, seedPoint);
			int start = CellOf(from);
			if (start < 0) return Detour(from, goal, range, sight);
			int current = field.Distance[start];
			if (current == 0) return range > SimScalar.Zero ? AlignSafe(from, goal, range, sight, start) : Vec2.Zero;
			int here = start % _columns, row = start / _columns, best = -1;
			SimScalar bestDistance = SimScalar.MaxValue;
			// Immediate neighbours are inspected first; cells off the field look further out.
			for (int radius = current < 0 ? 3 : 1; radius <= 3 && best < 0; radius += 2) {
				for (int row2 = SimMath.Max(0, row - radius); row2 <= SimMath.Min(_rows - 1, row + radius); row2++) for (int col = SimMath.Max(0, here - radius); col <= SimMath.Min(_columns - 1, here + radius); col++) {
					int index = row2 * _columns + col; int next = field.Distance[index];
					if (_blocked[index] || next < 0 || current > 0 && next >= current) continue;
					Vec2 to = _points[index] - from;
					if (to.LengthSquared <= Slack * Slack || !_owner.Clear(from, _points[index], Radius)) continue;
					// Example: a neighbour at distance 4 one diagonal step away, with Cell 1,
					// scores 4 + 1.414.
					SimScalar score = (SimScalar)next * Cell + (current < 0 ? to.Length : Vec2.Distance(_points[start], _points[index]));
					if (score < bestDistance) { bestDistance = score; best = index; }
				}
			}
			if (best < 0) return Detour(from, goal, range, sight);
			// The smoothed gradient is preferred when a full cell of movement along it is clear.
			// Otherwise the body heads to the best neighbour's centre.
			if (current > 0) {
				Vec2 smooth = SmoothGradient(from, field);
				if (smooth.LengthSquared > Slack * Slack && _owner.Clear(from, from + smooth * Cell, Radius))
					return smooth;
			}
			return (_points[best] - from).Normalized();
		}

		/// <summary>
		/// The search window is widened by one cell on each side. The line to the goal is tested
		/// with zero radius, so it only has to avoid solid geometry.
		/// </summary>
		private int Project(Vec2 goal) {
			// Nearest free cell within Radius + Cell that has a clear line to the goal.
			SimScalar window = Radius + Cell;
			SimScalar limit = window * window;
			int c0 = SimMath.Max(0, (int)SimMath.Floor((goal.X - window - _origin.X) / Cell) - 1);
			int c1 = SimMath.Min(_columns - 1, (int)SimMath.Floor((goal.X + window - _origin.X) / Cell) + 1);
			int r0 = SimMath.Max(0, (int)SimMath.Floor((goal.Y - window - _origin.Y) / Cell) - 1);
			int r1 = SimMath.Min(_rows - 1, (int)SimMath.Floor((goal.Y + window - _origin.Y) / Cell) + 1);
			int best = -1;
			SimScalar bestDistance = SimScalar.MaxValue;
			for (int row = r0; row <= r1; row++) for (int col = c0; col <= c1; col++) {
				int index = row * _columns + col;
				if (_blocked[index]) continue;
				SimScalar distance = (_points[index] - goal).LengthSquared;
				if (distance > limit || distance >= bestDistance || !_owner.Clear(_points[index], goal, SimScalar.Zero)) continue;
				bestDistance = distance;
				best = index;
			}
			return best;
		}
		/// <summary>
		/// Flags that the visibility graph answered, so Toward returns its direction without
		/// blending.
		/// </summary>
		private Vec2 Detour(Vec2 from, Vec2 goal, SimScalar range, bool sight) {
			UsedVisibility = true;
			return (_visibility ??= new Visibility(_owner)).Direction(from, goal, Radius, range, sight);
		}
		/// <summary>
		/// Used when the start cell is already a seed. It searches the 7×7 block for the nearest
		/// free, reachable cell at least range from the goal, which also needs a clear lane when
		/// sight is set. It returns zero when none is found.
		/// </summary>
		private Vec2 AlignSafe(Vec2 from, Vec2 goal, SimScalar range, bool sight, int here) { int col = here % _columns, row = here / _columns; int best = -1; SimScalar bestDistance = SimScalar.MaxValue; for (int row2 = SimMath.Max(0, row - 3); row2 <= SimMath.Min(_rows - 1, row + 3); row2++) for (int col2 = SimMath.Max(0, col - 3); col2 <= SimMath.Min(_columns - 1, col + 3); col2++) { int index = row2 * _columns + col2; if (_blocked[index] || Vec2.Distance(_points[index], goal) < range || sight && !_owner.ClearLane(_points[index], goal, Radius)) continue; SimScalar d = (_points[index] - from).LengthSquared; if (d <= Slack * Slack || d >= bestDistance || !_owner.Clear(from, _points[index], Radius)) continue; bestDistance = d; best = index; }
			return best < 0 ? Vec2.Zero : (_points[best] - from).Normalized();
		}

		/// <summary>
		/// u and v are coordinates in cells relative to cell centres. Example: a body exactly at
		/// the centre of cell (2,3) gives fu = fv = 0, so only that cell contributes. Each cell
		/// adds its steepest linked downhill step. A strict comparison keeps the first of equal
		/// steps, and axis steps come first.
		/// </summary>
		private Vec2 SmoothGradient(Vec2 from, Field field) {
			// Bilinear blend of the downhill steps of the four surrounding cells.
			SimScalar u = (from.X - _origin.X) / Cell - SimScalar.One / (SimScalar)2;
			SimScalar v = (from.Y - _origin.Y) / Cell - SimScalar.One / (SimScalar)2;
			int base0 = (int)SimMath.Floor(u), base1 = (int)SimMath.Floor(v);
			SimScalar fu = u - (SimScalar)base0, fv = v - (SimScalar)base1;
			Vec2 direction = Vec2.Zero;
			for (int row = 0; row < 2; row++) for (int col = 0; col < 2; col++) {
				int x = base0 + col, y = base1 + row;
				if (x < 0 || y < 0 || x >= _columns || y >= _rows) continue;
				int i = y * _columns + x; int distance = field.Distance[i], descendant = -1;
				if (_blocked[i] || distance <= 0) continue;
				for (int k = 0; k < 8; k++) {
					int n = Neighbour(i, k); if (n < 0 || _blocked[n] || field.Distance[n] < 0 || field.Distance[n] >= distance || !Link(i, k, n)) continue;
					distance = field.Distance[n]; descendant = k;
				}
				if (descendant >= 0) direction += new Vec2((SimScalar)Dx[descendant], (SimScalar)Dy[descendant]).Normalized() * (col == 0 ? SimScalar.One - fu : fu) * (row == 0 ? SimScalar.One - fv : fv);
			}
			return direction.LengthSquared <= Slack * Slack ? Vec2.Zero : direction.Normalized();
		}

		/// <summary>
		/// Floors to the containing cell and returns -1 outside the grid.
		/// </summary>
		private int CellOf(Vec2 p) {
			int x = (int)SimMath.Floor((p.X - _origin.X) / Cell);
			int y = (int)SimMath.Floor((p.Y - _origin.Y) / Cell);
			return x >= 0 && y >= 0 && x < _columns && y < _rows ? y * _columns + x : -1;
		}

		/// <summary>
		/// Reuses an exactly matching valid field, or takes the first empty or invalid slot, or
		/// else evicts the least recently used one. It then runs a breadth-first fill from the
		/// seeds.
		/// </summary>
		private Field Get(int seed, SimScalar range, bool sight, Vec2 goal) {
			int best = 0;
			for (int i = 0; i < _fields.Length; i++) {
				Field item = _fields[i]; if (item != null && item.Valid && item.Seed == seed && item.Range == range && item.Sight == sight && item.Goal == goal) { item.Used = ++_owner._clock; return item; }
				if (item == null || !item.Valid) { best = i; break; }
				if (item.Used < _fields[best].Used) best = i;
			}
			Field result = _fields[best] ?? (_fields[best] = new Field());
			if (result.Distance == null || result.Distance.Length < _count) result.Distance = new int[_count];
			System.Array.Fill(result.Distance, -1, 0, _count);
			result.Seed = seed; result.Range = range; result.Sight = sight; result.Goal = goal; result.Valid = true; result.Used = ++_owner._clock;
			int frontier = 0;
			if (range > SimScalar.Zero) {
				// Seed every free cell at least range + Cell from the goal.
				SimScalar shell = range + Cell;
				SimScalar shellSquared = shell * shell;
				SimScalar goalRadius = Radius + Tuning.PlayerRadius;
				// The lane is at least one shell long and the sweep stops goalRadius short of the
				// target, so the pre-screened fraction always lies within the swept part. Example:
				// goalRadius 1 and shell 5 give about 0.8.
				SimScalar minSlack = sight && goalRadius < shell
					? SimMath.Max(SimScalar.Zero, SimScalar.One - goalRadius / shell - SimScalar.One / (SimScalar)1024)
					: SimScalar.Zero;
				// A cell's x depends only on its column and its y only on its row, so squared
				// offsets are computed once per column and once per row.
				for (int i = 0; i < _columns; i++) {
					SimScalar dx = _points[i].X - goal.X;
					_columnDistancesSquared[i] = dx * dx;
				}
				for (int row = 0; row < _rows; row++) {
					int rowBase = row * _columns;
					SimScalar dy = _points[rowBase].Y - goal.Y;
					SimScalar dySquared = dy * dy;
					for (int col = 0; col < _columns; col++) {
						int i = rowBase + col;
						if (_blocked[i]) continue;
						SimScalar distance = _columnDistancesSquared[col] + dySquared;
						if (distance < shellSquared) continue;
						if (!sight || SeedLane(i, goal, distance, minSlack)) {
							result.Distance[i] = 0;
							_queue[frontier++] = i;
						}
					}
				}
			} else {
				// Seed the free cell nearest the goal cell.
				int start = _blocked[seed] ? -1 : seed;
				SimScalar best2 = SimScalar.MaxValue;
				for (int index = 0; start != seed && index < _count; index++) {
					if (_blocked[index]) continue;
					SimScalar distance = (_points[index] - _points[seed]).LengthSquared;
					if (distance < best2) { best2 = distance; start = index; }
				}
				if (start >= 0) { result.Distance[start] = 0; _queue[frontier++] = start; }
			}
			// Each cell is enqueued at most once because its distance is set before it is queued,
			// so _count slots suffice. Diagonal steps cost one, like axis steps.
			for (int head = 0; head < frontier; head++) {
				int i = _queue[head], col = i % _columns, row = i / _columns;
				for (int k = 0; k < 8; k++) {
					int x = col + Dx[k], y = row + Dy[k]; if (x < 0 || y < 0 || x >= _columns || y >= _rows) continue;
					int next = y * _columns + x; if (_blocked[next] || result.Distance[next] >= 0 || !Link(i, k, next)) continue;
					// Plain graph distance.
					result.Distance[next] = result.Distance[i] + 1; _queue[frontier++] = next;
				}
			}
			return result;
		}

		/// <summary>
		/// Returns -1 for an offset that leaves the grid.
		/// </summary>
		private int Neighbour(int i, int k) { int x = i % _columns + Dx[k], y = i / _columns + Dy[k]; return x >= 0 && y >= 0 && x < _columns && y < _rows ? y * _columns + x : -1; }
		// Each neighbour link is tested once and cached.
		private bool Link(int i, int k, int next) { byte bit = (byte)(1 << k); if ((_checked[i] & bit) == 0) { _checked[i] |= bit; if (_owner.Clear(_points[i], _points[next], Radius + Margin)) _links[i] |= bit; } return (_links[i] & bit) != 0; }
	}

	// Corner-graph detour used when the grid gives no route.
	private sealed class Visibility(EnemyNavigation owner) {
		private bool _valid;
		private bool _costsValid;
		private Vec2 _costGoal;
		private SimScalar _costRange;
		private bool _costSight;
		private readonly List<Vec2> _nodes = new List<Vec2>();
		/// <summary>
		/// Edge matrix: 0 means untested, 1 blocked and 2 clear. It is filled lazily and
		/// symmetrically.
		/// </summary>
		private byte[] _edges = System.Array.Empty<byte>();
		private SimScalar[] _cost = System.Array.Empty<SimScalar>();
		private bool[] _visited = System.Array.Empty<bool>();
		internal void Invalidate() { _valid = false; _costsValid = false; }
		private void Add(Vec2 point, SimScalar radius) { if (owner.Clear(point, point, radius)) _nodes.Add(point); }
		private void Corners(Obb box, SimScalar radius) { Vec2 a = box.Axis * (box.HalfLength + radius + Margin), b = box.Across * (box.HalfWidth + radius + Margin); Add(box.Centre + a + b, radius); Add(box.Centre + a - b, radius); Add(box.Centre - a + b, radius); Add(box.Centre - a - b, radius); }
		private void Build(SimScalar radius) {
			_nodes.Clear(); IReadOnlyList<Box> walls = owner._room.Walls;
			// Each wall is treated as an oriented box with axis (1,0), so it can share the corner
			// placement used for boxes.
			for (int i = 0; i < walls.Count; i++) { Box box = walls[i]; Vec2 half = (box.Max - box.Min) / (SimScalar)2; Corners(new Obb((box.Min + box.Max) / (SimScalar)2, new Vec2((SimScalar)1, (SimScalar)0), half.X, half.Y), radius); }
			for (int i = 0; i < owner._boxes.Count; i++) Corners(owner._boxes[i], radius);
			// Twelve vertices of a polygon circumscribing each inflated circle.
			for (int i = 0; i < owner._circles.Count; i++) {
				Collision.Body circle = owner._circles[i];
				// Vertices at r / cos(π/12) put each edge's midpoint at the inflated radius r.
				// Example: r = 1 gives about 1.035.
				SimScalar ray = (radius + circle.Radius + Margin) / SimMath.Cos(SimMath.Pi / (SimScalar)12);
				for (int k = 0; k < 12; k++) {
					SimScalar angle = SimMath.Pi * (SimScalar)k / (SimScalar)6;
					Add(circle.Position + new Vec2(SimMath.Cos(angle), SimMath.Sin(angle)) * ray, radius);
				}
			}
			int count = _nodes.Count;
			// The matrix grows when needed and is otherwise cleared, because node positions change
			// on rebuild.
			if (_edges.Length < count * count) _edges = new byte[count * count]; else System.Array.Clear(_edges, 0, count * count);
			if (_cost.Length < count) { _cost = new SimScalar[count]; _visited = new bool[count]; }
			_valid = true;
		}

		/// <summary>
		/// Dijkstra with a linear minimum scan, run outward from the goal. For range queries, nodes
		/// at least range plus Margin away start at zero, provided they have a lane when sight is
		/// set. If the body fits at the goal, nodes that can sweep straight to it start at that
		/// distance. Otherwise the nearest node with a thin line to the goal starts at zero.
		/// </summary>
		private void Costs(Vec2 goal, SimScalar radius, SimScalar range, bool sight) {
			int count = _nodes.Count; bool directWall = owner.Clear(goal, goal, radius); int directLight = -1; SimScalar directDistance = SimScalar.MaxValue;
			if (range == SimScalar.Zero && !directWall) {
				for (int i = 0; i < count; i++) {
					SimScalar distance = (_nodes[i] - goal).LengthSquared;
					if (distance >= directDistance || !owner.Clear(_nodes[i], goal, SimScalar.Zero)) continue;
					directDistance = distance; directLight = i;
				}
			}
			for (int i = 0; i < count; i++) {
				_visited[i] = false; _cost[i] = SimScalar.MaxValue;
				if (range > SimScalar.Zero) {
					if (Vec2.Distance(_nodes[i], goal) >= range + Margin && (!sight || owner.ClearLane(_nodes[i], goal, radius))) _cost[i] = SimScalar.Zero;
				} else if (directWall && owner.Clear(_nodes[i], goal, radius)) _cost[i] = Vec2.Distance(_nodes[i], goal);
				else if (i == directLight) _cost[i] = SimScalar.Zero;
			}
			for (int step = 0; step < count; step++) {
				int current = -1;
				for (int i = 0; i < count; i++) if (!_visited[i] && (current < 0 || _cost[i] < _cost[current])) current = i;
				// Stops once every remaining node is unreachable.
				if (current < 0 || _cost[current] == SimScalar.MaxValue) break;
				_visited[current] = true;
				for (int next = 0; next < count; next++) {
					if (_visited[next]) continue;
					int matrix = current * count + next;
					if (_edges[matrix] == 0) _edges[matrix] = _edges[next * count + current] = (byte)(owner.Clear(_nodes[current], _nodes[next], radius) ? 2 : 1);
					if (_edges[matrix] != 2) continue;
					SimScalar d = _cost[current] + Vec2.Distance(_nodes[current], _nodes[next]);
					if (d < _cost[next]) _cost[next] = d;
				}
			}
		}

		/// <summary>
		/// The node set is rebuilt only after Invalidate, and costs only when the goal, range or
		/// sight changes. The chosen node minimises first-leg length plus its cost. Nodes within
		/// Slack, and nodes the body cannot sweep to, are skipped.
		/// </summary>
		internal Vec2 Direction(Vec2 from, Vec2 goal, SimScalar radius, SimScalar range, bool sight) {
			if (!_valid) Build(radius);
			int count = _nodes.Count; if (count == 0) return Vec2.Zero;
			if (!_costsValid || _costGoal != goal || _costRange != range || _costSight != sight) {
				Costs(goal, radius, range, sight);
				_costsValid = true; _costGoal = goal; _costRange = range; _costSight = sight;
			}
			int best = -1; SimScalar bestScore = SimScalar.MaxValue;
			for (int i = 0; i < count; i++) {
				if (_cost[i] == SimScalar.MaxValue) continue;
				SimScalar first = Vec2.Distance(from, _nodes[i]);
				if (first <= Slack || !owner.Clear(from, _nodes[i], radius)) continue;
				SimScalar total = first + _cost[i];
				if (total >= bestScore) continue;
				bestScore = total; best = i;
			}
			return best < 0 ? Vec2.Zero : (_nodes[best] - from).Normalized();
		}
	}
}
