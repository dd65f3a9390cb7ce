using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Presentation
{
    /// <summary>
    /// Where an agent can stand in the lobby, and how to walk there around what is actually
    /// there. Built once from the scene's own solid colliders—read back empty, so the
    /// marker only has to draw them. Odds and ends are inflated by their own size, so a path
    /// off the grid passes around a critter exactly as one through a doorway does.
    /// </summary>
    public sealed class HubPathfinder
    {
        public const float DefaultCell = 0.25f;
        /// <summary>
        /// A cell is blocked only when its clearance falls more than 0.1 below the agent's, which
        /// lets paths squeeze slightly tighter than the nominal clearance.
        /// </summary>
        private const float Slack = 0.1f;

        /// <summary>
        /// Farther here than anywhere: the wall is the reason a click did not route at all,
        /// so standing one off would route around a wall that is not there to block it.
        /// </summary>
        private const float Reach = 1.5f;
        /// <summary>
        /// Straight lines are sampled every 0.1 units. A line 1 unit long takes 10 steps, or 11
        /// samples including both ends.
        /// </summary>
        private const float Step = 0.1f;

        private readonly IReadOnlyList<Box> _walls;
        private readonly float _clearance;
        private readonly float _cell;
        private readonly float _originX;
        private readonly float _originY;
        private readonly int _cols;
        private readonly int _rows;
        private readonly bool[] _blocked;
        private readonly float[] _cost;
        private readonly int[] _cameFrom;
        /// <summary>
        /// _seen holds the _search generation that last touched each cell. This lets _cost and
        /// _cameFrom go stale between searches without being cleared.
        /// </summary>
        private readonly int[] _seen;
        private int _search;
        private readonly List<(float key, int cell)> _open = new List<(float, int)>();
        private readonly List<Vec2> _cells = new List<Vec2>();

        public HubPathfinder(IReadOnlyList<Box> walls, float clearance, float cell = DefaultCell)
        {
            _walls = walls ?? throw new ArgumentNullException(nameof(walls));
            _clearance = clearance;
            _cell = cell;

            // The grid spans only the walls' combined bounding box. Points outside it have no cell
            // and never route.
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            for (var i = 0; i < walls.Count; i++)
            {
                var box = walls[i];
                minX = Math.Min(minX, (float)box.Min.X);
                minY = Math.Min(minY, (float)box.Min.Y);
                maxX = Math.Max(maxX, (float)box.Max.X);
                maxY = Math.Max(maxY, (float)box.Max.Y);
            }
            // With no walls the grid collapses to a single cell at the origin, which is never
            // blocked.
            if (walls.Count == 0)
                minX = minY = maxX = maxY = 0f;

            _originX = minX;
            _originY = minY;
            // A 10-unit span at 0.25 per cell gives 40 columns. Ceiling plus the minimum of 1
            // keeps the grid non-empty.
            _cols = Math.Max(1, (int)Math.Ceiling((maxX - minX) / cell));
            _rows = Math.Max(1, (int)Math.Ceiling((maxY - minY) / cell));
            var size = _cols * _rows;
            _blocked = new bool[size];
            _cost = new float[size];
            _cameFrom = new int[size];
            _seen = new int[size];

            // Blocking is decided once, here. The cost is cells times walls, and the grid won't
            // reflect later changes to the walls.
            for (var c = 0; c < size; c++)
                _blocked[c] = Clearance(Centre(c)) < clearance - Slack;
        }

        public IReadOnlyList<Box> Walls => _walls;

        public int CellOf(Vec2 point)
        {
            var col = (int)Math.Floor(((float)point.X - _originX) / _cell);
            var row = (int)Math.Floor(((float)point.Y - _originY) / _cell);
            // Cells are indexed row-major. Anything off the grid returns -1.
            return col < 0 || row < 0 || col >= _cols || row >= _rows ? -1 : row * _cols + col;
        }

        /// <summary>
        /// A way from where the agent stands into a zone at all: the centre of the
        /// nearest cell the agent can keep to, clamped in. A goal band that lies some way
        /// into its element—story's own, where the animon is: its core only
        /// reaches agent clearance immediately around itself, so a centre-cell request would
        /// find no cell in the Focus corridor's own far end and leave the band unreached no
        /// matter how the marker's own target band held still.
        /// </summary>
        public bool Route(Vec2 from, Box goal, List<Vec2> path)
        {
            path.Clear();

            // A start inside a blocked cell is moved to the nearest free cell within Reach.
            // Otherwise the route fails.
            var start = Walkable(CellOf(from));
            if (start < 0)
                return false;

            // Bumping the generation invalidates every cost left over from the previous search.
            _search++;
            _open.Clear();
            _cost[start] = 0f;
            _cameFrom[start] = -1;
            _seen[start] = _search;
            // The heuristic is the straight distance to the goal box, zero inside it. It never
            // exceeds the true grid cost, given the √2 diagonal weights.
            Push(Distance(Centre(start), goal), start);

            var found = -1;
            while (_open.Count > 0)
            {
                var (key, cell) = Pop();
                var p = Centre(cell);

                // A stale entry: a cheaper way in was found after it was queued.
                if (key > _cost[cell] + Distance(p, goal) + 0.0001f)
                    continue;

                // The goal is tested when a cell is popped, not when it is queued, so the first
                // hit is a cheapest one.
                if (Inside(p, goal))
                {
                    found = cell;
                    break;
                }

                var col = cell % _cols;
                var row = cell / _cols;
                foreach (var (dc, dr, weight) in Moves)
                {
                    var nc = col + dc;
                    var nr = row + dr;
                    if (nc < 0 || nr < 0 || nc >= _cols || nr >= _rows)
                        continue;

                    var next = nr * _cols + nc;
                    if (_blocked[next])
                        continue;

                    // Never slip through the corner two walls meet at.
                    if (dc != 0 && dr != 0 && (_blocked[row * _cols + nc] || _blocked[nr * _cols + col]))
                        continue;

                    // Cost is in world units: one step times its move weight times the cell size.
                    var g = _cost[cell] + weight * _cell;
                    if (_seen[next] == _search && g >= _cost[next])
                        continue;

                    _seen[next] = _search;
                    _cost[next] = g;
                    _cameFrom[next] = cell;
                    Push(g + Distance(Centre(next), goal), next);
                }
            }

            if (found < 0)
                return false;

            _cells.Clear();
            // The walk back ends at the start cell, whose _cameFrom is -1.
            for (var c = found; c >= 0; c = _cameFrom[c])
                _cells.Add(Centre(c));
            _cells.Reverse();

            // Keep the agent's own position as the path's first point (it need not be a cell
            // centre), then stitch the rest with a string line wherever nothing is in the way.
            _cells[0] = from;
            path.Add(from);
            // Greedy string-pulling: from each kept point, jump to the farthest later cell still
            // in clear sight. A path of one cell adds only from.
            for (var i = 0; i < _cells.Count - 1;)
            {
                var reach = i + 1;
                while (reach + 1 < _cells.Count && Clear(_cells[i], _cells[reach + 1]))
                    reach++;
                path.Add(_cells[reach]);
                i = reach;
            }
            return true;
        }

        /// <summary>
        /// The same, towards one point—the floor's own seek target, so a click routes
        /// around what is on the floor instead of walking through it. Exactly where the agent
        /// will stop: the cell the surface picked, so the stop draws on the ground rather than
        /// buried inside the collider the ray hit.
        /// </summary>
        public bool Route(Vec2 from, Vec2 goal, List<Vec2> path)
        {
            var cell = CellOf(goal);
            // A goal off the grid or on a blocked cell fails at once, with no snap to a nearby
            // cell.
            if (cell < 0 || _blocked[cell])
            {
                path.Clear();
                return false;
            }

            var at = Centre(cell);
            var half = _cell * 0.5f;
            // The goal box is exactly one cell wide, so only that cell's own centre can fall
            // inside it.
            var goalBox = new Box(
                new Vec2(SimScalar.FromSingle((float)at.X - half), SimScalar.FromSingle((float)at.Y - half)),
                new Vec2(SimScalar.FromSingle((float)at.X + half), SimScalar.FromSingle((float)at.Y + half)));
            return Route(from, goalBox, path);
        }

        /// <summary>
        /// The start band's own reading point: the first cell centre inside <paramref name="zone"/>'s own
        /// x that the hub's own cell grid still counts walkable at this agent's own
        /// clearance, scanning up the zone's own depth—null when nothing up the band does
        /// (e.g. a cell-size step past anything narrow enough to ever be reachable). The
        /// story start band's own core (CharacterModels's own far-end geometry): its core reaches agent clearance
        /// immediately around its own centre, so a plain band-centre pick lands squarely
        /// inside the boss's own clearance box—unreachable no matter how the path does
        /// around it, by design.
        /// </summary>
        public Vec2? FirstWalkable(Box zone, float x)
        {
            // Sampling starts half a cell into the zone and climbs one full cell at a time, so it
            // lands once per row.
            var step = _cell * 0.5f;
            var y = (float)zone.Min.Y + step;
            var top = (float)zone.Max.Y;
            while (y <= top)
            {
                var cell = CellOf(new Vec2(SimScalar.FromSingle(x), SimScalar.FromSingle(y)));
                if (cell >= 0 && !_blocked[cell])
                {
                    var point = Centre(cell);
                    // A free cell's centre can still lie outside the zone's edges, so only centres
                    // inside the zone are returned.
                    if (Inside(point, zone))
                        return point;
                }
                y += _cell;
            }
            return null;
        }

        /// <summary>
        /// Whether a straight glide can be taken between the two points—sampled finer than the
        /// grid, since a line between two cell centres can clip a corner the path could not.
        /// </summary>
        public bool Clear(Vec2 a, Vec2 b)
        {
            var length = (float)Vec2.Distance(a, b);
            var steps = Math.Max(1, (int)Math.Ceiling(length / Step));
            // The loop uses <= so both endpoints are tested as well as every point between them.
            for (var i = 0; i <= steps; i++)
            {
                var f = (float)i / steps;
                var point = new Vec2(
                    SimScalar.FromSingle((float)a.X + (float)(b.X - a.X) * f),
                    SimScalar.FromSingle((float)a.Y + (float)(b.Y - a.Y) * f));
                if (Clearance(point) < _clearance - Slack)
                    return false;
            }
            return true;
        }

        private float Clearance(Vec2 point)
        {
            // With no walls clearance stays at float.MaxValue, so nothing is ever blocked.
            var near = float.MaxValue;
            for (var i = 0; i < _walls.Count; i++)
                near = Math.Min(near, Distance(point, _walls[i]));
            return near;
        }

        /// <summary>
        /// The cell to start a route from: the start cell itself when it is empty, otherwise
        /// the nearest empty cell within reach—so pausing against a wall never strands.
        /// </summary>
        private int Walkable(int cell)
        {
            if (cell < 0)
                return -1;
            if (!_blocked[cell])
                return cell;

            var col = cell % _cols;
            var row = cell / _cols;
            // At the default cell size, 1.5 / 0.25 gives 6 cells, a search window of up to 13×13.
            var reach = (int)Math.Ceiling(Reach / _cell);
            var best = -1;
            var bestDistance = float.MaxValue;
            for (var dr = Math.Max(0, row - reach); dr <= Math.Min(_rows - 1, row + reach); dr++)
            for (var dc = Math.Max(0, col - reach); dc <= Math.Min(_cols - 1, col + reach); dc++)
            {
                var c = dr * _cols + dc;
                if (_blocked[c])
                    continue;

                // Squared distance is measured in cells. On a tie, the first cell scanned (lowest
                // row, then column) wins.
                var d = (dc - col) * (dc - col) + (dr - row) * (dr - row);
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = c;
                }
            }
            return best;
        }

        private Vec2 Centre(int cell) =>
            new Vec2(
                SimScalar.FromSingle(_originX + (cell % _cols + 0.5f) * _cell),
                SimScalar.FromSingle(_originY + (cell / _cols + 0.5f) * _cell));

        private static bool Inside(Vec2 p, Box box) =>
            p.X >= box.Min.X && p.X <= box.Max.X && p.Y >= box.Min.Y && p.Y <= box.Max.Y;

        private static float Distance(Vec2 p, Box box)
        {
            // Each axis gap is zero when the point lies inside the box's span, so a point inside
            // the box is at distance 0.
            var dx = Math.Max(Math.Max((float)(box.Min.X - p.X), 0f), (float)(p.X - box.Max.X));
            var dy = Math.Max(Math.Max((float)(box.Min.Y - p.Y), 0f), (float)(p.Y - box.Max.Y));
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// The open list is a binary min-heap on the key. Duplicate entries for a cell are allowed
        /// and filtered as stale when popped.
        /// </summary>
        private void Push(float f, int cell)
        {
            _open.Add((f, cell));
            var i = _open.Count - 1;
            while (i > 0)
            {
                var parent = (i - 1) / 2;
                if (_open[parent].key <= _open[i].key)
                    break;
                (_open[parent], _open[i]) = (_open[i], _open[parent]);
                i = parent;
            }
        }

        private (float key, int cell) Pop()
        {
            var first = _open[0];
            var last = _open.Count - 1;
            // With one entry left, last is 0, and the element is overwritten and removed before
            // the empty sift.
            _open[0] = _open[last];
            _open.RemoveAt(last);

            var i = 0;
            for (;;)
            {
                var left = i * 2 + 1;
                var right = left + 1;
                var best = i;
                if (left < _open.Count && _open[left].key < _open[best].key)
                    best = left;
                if (right < _open.Count && _open[right].key < _open[best].key)
                    best = right;
                if (best == i)
                    break;
                (_open[best], _open[i]) = (_open[i], _open[best]);
                i = best;
            }
            return first;
        }

        /// <summary>
        /// Diagonal moves cost √2, so a diagonal equals its straight-line length.
        /// </summary>
        private static readonly (int dc, int dr, float weight)[] Moves =
        {
            (1, 0, 1f), (-1, 0, 1f), (0, 1, 1f), (0, -1, 1f),
            (1, 1, 1.4142135f), (1, -1, 1.4142135f), (-1, 1, 1.4142135f), (-1, -1, 1.4142135f),
        };
    }
}
