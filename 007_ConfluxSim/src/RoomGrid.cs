using System.Collections.Generic;

namespace Conflux.Sim;

/// <summary>
/// One room as a grid of two-unit cells, with a one-cell border of outside around the floor it was
/// built from. Each wall is a run of connected floor cells whose neighbour on one side is outside
/// (`Runs`); `WallBox` gives the collision box that goes with a run.
/// </summary>
public sealed class RoomGrid
{
    /// <summary>
    /// What a cell of the room is: outside the room (Outside), empty floor (Floor), floor under a
    /// machine's footprint (Stamp), ground set aside (Reserved), a service cell around a machine
    /// (Service), and a gap in a footprint (StampGap). Anything off the grid reads as Outside.
    /// </summary>
    internal const byte Outside = 0;
    internal const byte Floor = 1;
    internal const byte Stamp = 2;
    internal const byte Reserved = 3;
    internal const byte Service = 4;
    internal const byte StampGap = 5;

    /// <summary>
    /// Raw values are fixed point with 4294967296 as one unit, so a cell is two units and
    /// 4294967296 is half a cell.
    /// </summary>
    public static readonly SimScalar CellSize = SimScalar.Two; // two units

    private readonly byte[] _cells; // row-major, Columns x Rows
    private readonly List<WallRun> _runs;

    internal RoomGrid(bool[,] floor)
    {
        // The two extra columns and rows are the outside border, so every floor cell has a
        // neighbour on each side and walls can form along the grid's edge of floor.
        Columns = floor.GetLength(0) + 2;
        Rows = floor.GetLength(1) + 2;
        _cells = new byte[Columns * Rows];
        // Input (c, r) is stored at (c + 1, r + 1) to leave room for the border.
        for (var r = 0; r < floor.GetLength(1); r++)
            for (var c = 0; c < floor.GetLength(0); c++)
                if (floor[c, r]) _cells[(r + 1) * Columns + (c + 1)] = Floor;
        _runs = FindRuns();
    }

    public int Columns { get; }
    public int Rows { get; }
    public IReadOnlyList<WallRun> Runs => _runs;

    /// <summary>The cell at (c, r); anything off the grid is Outside.</summary>
    internal byte this[int c, int r]
    {
        get => InGrid(c, r) ? _cells[r * Columns + c] : Outside;
        set => _cells[r * Columns + c] = value;
    }

    internal bool InGrid(int c, int r) => c >= 0 && r >= 0 && c < Columns && r < Rows;

    /// <summary>Any cell of the room, empty or not; only outside the room isn't.</summary>
    public bool IsFloor(int c, int r) => this[c, r] != Outside;

    public bool IsOpen(int c, int r)
    {
        var cell = this[c, r];
        return cell == Floor || cell == Reserved || cell == StampGap;
    }

    public bool IsStamp(int c, int r) => this[c, r] == Stamp;

    public bool IsService(int c, int r) => this[c, r] == Service;

    internal bool IsPlain(int c, int r) => this[c, r] == Floor;

    internal bool IsStampOrGap(int c, int r) => this[c, r] is Stamp or StampGap;

    /// <summary>Left/bottom edge of a column or row, with the room centred on the origin.</summary>
    public SimScalar X(int c) => (SimScalar)c * CellSize - (SimScalar)Columns;
    public SimScalar Y(int r) => (SimScalar)r * CellSize - (SimScalar)Rows;
    /// <summary>
    /// Adding one unit, half a cell, to the left/bottom edge gives the middle of the cell.
    /// </summary>
    public Vec2 Centre(int c, int r) => new(X(c) + SimScalar.One, Y(r) + SimScalar.One);

    /// <summary>
    /// This inverts X: with Columns = 5, x = -5 gives column 0 and x = 4.9 gives column 4.
    /// </summary>
    internal int ColumnOf(SimScalar x) => (int)SimMath.Floor((x + (SimScalar)Columns) / CellSize);
    internal int RowOf(SimScalar y) => (int)SimMath.Floor((y + (SimScalar)Rows) / CellSize);

    /// <summary>
    /// The walls of the room: runs of connected floor cells whose neighbour on one side is outside,
    /// first those along rows (North, then South), then those along columns (East, then West).
    /// </summary>
    internal List<WallRun> FindRuns()
    {
        var runs = new List<WallRun>();
        foreach (var step in new[] { 1, -1 })
        {
            // A wall along a row of floor: North when outside lies at r + 1, South at r - 1.
            var side = step == 1 ? WallSide.North : WallSide.South;
            for (var r = 0; r < Rows; r++)
            {
                var start = -1;
                // The extra pass at c == Columns reads as unlit and closes a run that reaches the
                // last column.
                for (var c = 0; c <= Columns; c++)
                {
                    var lit = c < Columns && IsFloor(c, r) && !IsFloor(c, r + step);
                    if (lit && start < 0) start = c;
                    if (!lit && start >= 0)
                    {
                        runs.Add(new WallRun(side, start, r, c - start));
                        start = -1;
                    }
                }
            }
        }
        foreach (var step in new[] { 1, -1 })
        {
            // A wall along a column of floor: East when outside lies at c + 1, West at c - 1.
            var side = step == 1 ? WallSide.East : WallSide.West;
            for (var c = 0; c < Columns; c++)
            {
                var start = -1;
                // The extra pass at r == Rows closes a run that reaches the last row.
                for (var r = 0; r <= Rows; r++)
                {
                    var lit = r < Rows && IsFloor(c, r) && !IsFloor(c + step, r);
                    if (lit && start < 0) start = r;
                    if (!lit && start >= 0)
                    {
                        runs.Add(new WallRun(side, c, start, r - start));
                        start = -1;
                    }
                }
            }
        }
        return runs;
    }

    /// <summary>A one-unit-thick box along the outer face of a run, reaching a unit further at each end that doesn't meet floor.</summary>
    internal Box WallBox(WallRun run)
    {
        var (c, r, len, side) = (run.Column, run.Row, run.Length, run.Side);
        var unit = SimScalar.One;
        var zero = SimScalar.Zero;
        if (side is WallSide.North or WallSide.South)
        {
            // An end reaches one unit further only when the cell past it isn't floor. This lets
            // the box meet the perpendicular wall's box at an outer corner, and stops it poking
            // into floor at an inner corner.
            var lo = X(c) - (IsFloor(c - 1, r) ? zero : unit);
            var hi = X(c + len) + (IsFloor(c + len, r) ? zero : unit);
            // North walls sit just above the run's row; South walls occupy the unit just below its
            // bottom edge.
            var face = side == WallSide.North ? Y(r + 1) : Y(r) - unit;
            return new Box(new Vec2(lo, face), new Vec2(hi, face + unit));
        }
        else
        {
            var lo = Y(r) - (IsFloor(c, r - 1) ? zero : unit);
            var hi = Y(r + len) + (IsFloor(c, r + len) ? zero : unit);
            // East walls sit just right of the column; West walls occupy the unit just left of it.
            var face = side == WallSide.East ? X(c + 1) : X(c) - unit;
            return new Box(new Vec2(face, lo), new Vec2(face + unit, hi));
        }
    }

    /// <summary>Every cell of the room lies in some two-by-two block of room cells.</summary>
    internal bool CorridorsWide()
    {
        // (c, r) is the lower-left corner of the block. The four blocks tested below are every
        // two-by-two that holds the cell.
        bool Block(int c, int r) => IsFloor(c, r) && IsFloor(c + 1, r) && IsFloor(c, r + 1) && IsFloor(c + 1, r + 1);
        for (var r = 0; r < Rows; r++)
            for (var c = 0; c < Columns; c++)
                if (IsFloor(c, r) && !Block(c - 1, r - 1) && !Block(c, r - 1) && !Block(c - 1, r) && !Block(c, r)) return false;
        return true;
    }

    /// <summary>Every open cell has at least two open neighbours.</summary>
    internal bool NoDeadEnds()
    {
        for (var r = 0; r < Rows; r++)
            for (var c = 0; c < Columns; c++)
                if (IsOpen(c, r) && (IsOpen(c + 1, r) ? 1 : 0) + (IsOpen(c - 1, r) ? 1 : 0) + (IsOpen(c, r + 1) ? 1 : 0) + (IsOpen(c, r - 1) ? 1 : 0) < 2) return false;
        return true;
    }

    /// <summary>
    /// Each open cell's squared distance, in cells, to the nearest blocking cell: a stamp or service
    /// cell when stampsOnly, otherwise any closed cell next to open ground. 0 on cells that aren't open.
    /// </summary>
    internal int[] ClearanceField(bool stampsOnly)
    {
        var sources = new List<int>();
        for (var r = 0; r < Rows; r++)
            for (var c = 0; c < Columns; c++)
                if (Blocks(c, r, stampsOnly) && (stampsOnly || IsOpen(c + 1, r) || IsOpen(c - 1, r) || IsOpen(c, r + 1) || IsOpen(c, r - 1)))
                    sources.Add(r * Columns + c);
        var field = new int[_cells.Length];
        for (var r = 0; r < Rows; r++)
            for (var c = 0; c < Columns; c++)
            {
                // With no sources, open cells keep int.MaxValue.
                var best = int.MaxValue;
                // Each cell is checked against every source, so the cost is cells times sources.
                foreach (var s in sources)
                {
                    var dc = s % Columns - c;
                    var dr = s / Columns - r;
                    // Squared distance avoids roots and stays in integers. An offset of (3, 4)
                    // gives 25.
                    var d = dc * dc + dr * dr;
                    if (d < best) best = d;
                }
                field[r * Columns + c] = IsOpen(c, r) ? best : 0;
            }
        return field;
    }

    /// <summary>Whether every open cell can be reached from the given open cell.</summary>
    internal bool Connected(int fromC, int fromR)
    {
        if (!IsOpen(fromC, fromR)) return false;
        var seen = new bool[_cells.Length];
        // Cells are marked seen before they are queued, so each index enters at most once and
        // _cells.Length slots are enough.
        var queue = new int[_cells.Length];
        int head = 0, tail = 0;
        void Visit(int c, int r)
        {
            if (!IsOpen(c, r)) return;
            var i = r * Columns + c;
            if (seen[i]) return;
            seen[i] = true;
            queue[tail++] = i;
        }
        var count = 0;
        // The start is marked seen here so Visit never queues it again.
        queue[tail++] = fromR * Columns + fromC; seen[fromR * Columns + fromC] = true;
        while (head < tail)
        {
            var i = queue[head++];
            count++;
            var c = i % Columns;
            var r = i / Columns;
            Visit(c + 1, r); Visit(c - 1, r); Visit(c, r + 1); Visit(c, r - 1);
        }
        var openCells = 0;
        for (var r = 0; r < Rows; r++)
            for (var c = 0; c < Columns; c++)
                if (IsOpen(c, r)) openCells++;
        // Reachable open cells are counted against all open cells. Any open cell the search can't
        // reach makes the counts differ.
        return count == openCells;
    }

    private bool Blocks(int c, int r, bool stampsOnly)
    {
        var cell = this[c, r];
        // In the general mode Outside, Stamp and Service all block.
        return stampsOnly ? cell is Stamp or Service : cell is not (Floor or Reserved or StampGap);
    }
}
