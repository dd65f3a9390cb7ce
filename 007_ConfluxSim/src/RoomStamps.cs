using System;
using System.Collections.Generic;

namespace Conflux.Sim;

internal static class RoomStamps
{
    private const StampKind LastKind = StampKind.WallShelf;

    private static readonly SimScalar PillarSize = SimScalar.FromRaw(5153960960L);

    /// The nominal solid size of a prop stamp's kind.
    internal static Vec2 PropBox(StampKind kind) => kind switch
    {
        StampKind.PropLine  => new Vec2(SimScalar.FromRaw(14602889216L), SimScalar.FromRaw(6871947776L)),
        StampKind.Large     => new Vec2(SimScalar.FromRaw(14602889216L), SimScalar.FromRaw(14602889216L)),
        StampKind.LargeLong => new Vec2(SimScalar.FromRaw(31782758400L), SimScalar.FromRaw(11166914560L)),
        StampKind.WallShelf => new Vec2(SimScalar.FromRaw(17179869184L), SimScalar.FromRaw(6012954112L)),
        _                   => new Vec2(SimScalar.FromRaw(6442450944L), SimScalar.FromRaw(6442450944L)),
    };

    // ---- Opening service amenity ------------------------------------------------
    // The reward room holds a walk-up amenity: the shop stall or the campfire, sited at
    // the plain footprint farthest from the player spawn. Returns `false` when no
    // footprint fits (the caller then places no amenity); on success the cells are marked
    // service and `box` is the solid, `point` the prompt spot just past its front.

    // The plain footprint maximising squared distance from the player spawn.
    internal static bool PlaceService(RoomGrid grid, RoomReward reward, Vec2 playerSpawn, out Box box, out Vec2 point)
    {
        box = default;
        point = default;
        const int width = 3, depth = 1;
        const int margin = 2;
        int bestX = -1, bestY = -1;
        // Starts below any squared distance, so with the strict > a footprint whose centre sits
        // exactly on the spawn (distance zero) can still be chosen.
        var bestDistance = -SimScalar.One; // strict > below admits the first fit
        for (var r = 0; r < grid.Rows; r++)
        {
            for (var c = 0; c < grid.Columns; c++)
            {
                // The margin ring of 2 cells must be plain too. This guarantees that row bestY -
                // 1, written below as the walk-up row, lies inside the grid and is plain.
                if (!AllPlain(grid, c - margin, r - margin,
                    c + width - 1 + margin, r + depth - 1 + margin)) continue;
                var distance = (FootprintCentre(grid, c, r) - playerSpawn).LengthSquared;
                // Ties keep the earliest footprint in row-major scan order, so equal distances
                // always resolve to the topmost, then leftmost, origin.
                if (distance <= bestDistance) continue;
                bestDistance = distance;
                bestX = c;
                bestY = r;
            }
        }
        if (bestX < 0) return false;
        for (var c = 0; c < width; c++)
        {
            // Footprint cells become service cells. These are the cells that RingClear with own
            // false and HasClearCircle treat specially.
            for (var r = 0; r < depth; r++) grid[bestX + c, bestY + r] = 4;
            // Written for every column of the footprint, so the whole front edge stays walkable.
            grid[bestX + c, bestY - 1] = 3; // the walk-up row stays open
        }
        var centre = FootprintCentre(grid, bestX, bestY);
        var size = reward == RoomReward.Shop
            ? new Vec2(Tuning.StallWidth, Tuning.StallDepth)
            : new Vec2(Tuning.CampfireWidth, Tuning.CampfireDepth);
        box = Box.FromCentre(centre, size);
        // The prompt point sits ServicePointGap past the box's minimum Y edge, on the same side as
        // the walk-up row.
        point = new Vec2(centre.X, box.Min.Y - Tuning.ServicePointGap);
        return true;
    }

    // The footprint's middle: half its size in from its top-left edge.
    private static Vec2 FootprintCentre(RoomGrid grid, int c, int r) =>
        new(grid.X(c) + (SimScalar)3 * RoomGrid.CellSize * SimScalar.Half,
            grid.Y(r) + (SimScalar)1 * RoomGrid.CellSize * SimScalar.Half);

    /// Grid-scanned stamps in creation order as (kind, origin column, origin row, vertical).
    internal static List<(StampKind kind, int c, int r, bool vertical)> Place(
        RoomGrid grid, SimRandom rng, int floorCells, StampSections mirror, RoomTheme theme,
        List<int> groups)
    {
        // ---- Stone stamps -------------------------------------------------------------
        // A step grid at 4-cell pitch visited in shuffled order, so stamps spread across the
        // floor. The stamp count target grows with the floor between 6 and 12.
        var target = 6 + 6 * (floorCells - 180) / 90;
        // The target is 6 at 180 floor cells and 12 at 270, for example 6 + 6 * 45 / 90 = 9 at
        // 225. Integer division truncates toward zero, so small floors give a negative or zero
        // term, and the clamp then holds the target at 6.
        target = Math.Max(6, Math.Min(12, target));
        // The cap truncates, so a floor of 235 cells allows 23 solid stamp cells.
        var maxCells = floorCells * 10 / 100;
        const int step = 4;
        // Rounds up, so a partial step block at the right or bottom edge still gets an origin. For
        // example, 10 columns give 3 steps across.
        var across = (grid.Columns + step - 1) / step;
        var steps = across * ((grid.Rows + step - 1) / step);
        var order = new int[steps];
        for (var i = 0; i < steps; i++) order[i] = i;
        // A Fisher-Yates shuffle. Every later draw depends on how many values were taken here, so
        // changing the number of rng calls anywhere in this method changes the whole layout for a
        // given seed.
        for (var i = steps - 1; i > 0; i--)
        {
            var j = (int)(rng.NextUInt() % (uint)(i + 1));
            (order[i], order[j]) = (order[j], order[i]);
        }
        var placed = new List<(StampKind, int, int, bool)>();
        var stampCells = 0;
        var props = 0;
        var low = 0;
        var high = 0;
        var runProps = new int[grid.Runs.Count];
        var large = false;
        var cells = new List<(int, int, bool)>(9);
        var candidates = new List<(int, int, bool, int, int)>();
        var orbit = new List<(int, int, bool)>(8);

        // Stamp cells, counted by solid footprint, stay within a tenth of the floor.
        bool Covered(int solid) =>
            (stampCells + solid) * 100 > floorCells * 10 || stampCells + solid > maxCells;
        int Solid()
        {
            var count = 0;
            foreach (var (_, _, solid) in cells) if (solid) count++;
            return count;
        }

        // One stone stamp: candidates from the local 4x4 window first, then from the whole
        // grid on the mirror axis. No placement on any pass means no stamp.
        bool TryStone(StampKind kind, int originC, int originR)
        {
            var turns = kind is StampKind.LowWall or StampKind.Rubble or StampKind.PillarPair;
            // Drawn for every kind, turning or not, so the rng sequence advances the same way
            // whichever kind was rolled.
            var rolled = rng.NextUInt() % 2 == 1;
            // Turning kinds try each wanted orientation relative to the section in turn.
            for (var want = turns ? 0 : -1; want <= (turns ? 1 : -1); want++)
            {
                Gather(kind, turns, rolled, originC, originR, 4, 4, onAxis: false, want);
                if (Attempt(kind)) return true;
            }
            // The fallback scans the whole grid but keeps only placements lying on the mirror
            // axis.
            Gather(kind, turns, rolled, 0, 0, grid.Columns, grid.Rows, onAxis: true, want: -1);
            return Attempt(kind);
        }

        void Gather(StampKind kind, bool turns, bool rolled, int c0, int r0, int w, int h,
            bool onAxis, int want)
        {
            candidates.Clear();
            for (var r = 0; r < h; r++)
            {
                for (var c = 0; c < w; c++)
                {
                    for (var pass = 0; pass < (turns ? 2 : 1); pass++)
                    {
                        // Turning kinds try horizontal first; others use the rolled coin.
                        var v = turns ? pass == 1 : rolled;
                        var cc = c0 + c;
                        var cr = r0 + r;
                        Footprint(kind, v, cells);
                        Bounds(cc, cr, cells, out var x0, out var y0, out var x1, out var y1);
                        var owner = mirror.SectionOf(x0, y0, x1, y1);
                        // A footprint that straddles sections has no owner and is never a
                        // candidate.
                        if (owner < 0) continue;
                        if (want >= 0 && Lengthwise(mirror.Sections[owner], v) != (want == 1)) continue;
                        var axis = mirror.Sections[owner].Axis;
                        if (onAxis || axis == StampSections.Axis.Square)
                        {
                            mirror.Orbit(owner, kind, v, x0, y0, x1, y1, orbit);
                            // On the axis, the orbit must be exactly one stamp, meaning the
                            // placement mirrors onto itself. Off the axis, a square section's
                            // orbit must have 1 or 4 images. On the axis in a non-square section,
                            // a turning kind must run along the axis, so a vertical axis needs v
                            // true.
                            if (onAxis && orbit.Count != 1
                                || orbit.Count != 1 && orbit.Count != 4
                                || onAxis && turns && axis != StampSections.Axis.Square
                                && axis == StampSections.Axis.Vertical != v)
                                continue;
                        }
                        var fitClear = IsLine(kind) ? 2 : 0;
                        // Line kinds need two clear cells to walls and stamps, other kinds one.
                        // Covered is checked with the current total, before this stamp is added.
                        if (Covered(Solid()) || !Fits(grid, cc, cr, cells,
                            Math.Max(fitClear, 1), Math.Max(fitClear, 1))) continue;
                        if (kind == StampKind.Pillar && CrowdsPillar(placed, cc, cr)) continue;
                        if (CrowdsLine(placed, x0, y0, x1, y1)) continue;
                        candidates.Add((cc, cr, v, owner, 0));
                    }
                }
            }
        }

        // Picks candidates at random and places each one's whole mirror orbit; a group that
        // does not fit is rolled back and the next candidate tried.
        bool Attempt(StampKind kind)
        {
            while (candidates.Count > 0)
            {
                var picked = (int)(rng.NextUInt() % (uint)candidates.Count);
                var (cc, cr, v, owner, _) = candidates[picked];
                // Swap-remove keeps each removal constant-time. The list order changes, which does
                // not matter because the pick is random.
                candidates[picked] = candidates[^1];
                candidates.RemoveAt(candidates.Count - 1);
                Footprint(kind, v, cells);
                var solid0 = Solid();
                Bounds(cc, cr, cells, out var x0, out var y0, out var x1, out var y1);
                mirror.Orbit(owner, kind, v, x0, y0, x1, y1, orbit);
                var orbitFrom = placed.Count;
                var ok = true;
                for (var i = 0; i < orbit.Count; i++)
                {
                    // Image 0 is the candidate itself, already checked in Gather. Only images from
                    // index 1 on are rechecked, because earlier images of this group have now been
                    // marked on the grid.
                    var stamp = (kind, orbit[i].Item1, orbit[i].Item2, orbit[i].Item3);
                    Footprint(kind, stamp.Item4, cells);
                    if (i > 0)
                    {
                        // Recheck the mirrored images against the grid as it now stands.
                        var limit = IsLine(kind) ? 2 : 0;
                        Bounds(stamp.Item2, stamp.Item3, cells, out var ex0, out var ey0, out var ex1, out var ey1);
                        // The target is checked per image, so a group that would overshoot it is
                        // refused as a whole rather than placed partially. Covered(solid0) sees
                        // stampCells already including the earlier images.
                        if (placed.Count >= target || Covered(solid0)
                            || !Fits(grid, stamp.Item2, stamp.Item3, cells,
                                Math.Max(limit, 1), Math.Max(limit, 1))
                            || CrowdsLine(placed, ex0, ey0, ex1, ey1, orbitFrom)
                            || kind == StampKind.Pillar && CrowdsPillar(placed, stamp.Item2, stamp.Item3, orbitFrom))
                        { ok = false; break; }
                    }
                    Mark(grid, stamp, cells);
                    // Every image is the same kind, so each one adds the same solid count, solid0.
                    stampCells += solid0;
                    placed.Add(stamp);
                }
                if (ok)
                {
                    // groups records each placed group's size in placement order, and Dress relies
                    // on that order to share a profile.
                    groups.Add(orbit.Count);
                    return true;
                }
                // Rollback undoes only this group's images, restoring their cells to plain and
                // their count.
                while (placed.Count > orbitFrom)
                {
                    Remove(grid, placed[^1]);
                    stampCells -= solid0;
                    placed.RemoveAt(placed.Count - 1);
                }
            }
            return false;
        }

        // One prop stamp against a wall run: the least-loaded runs win, each mirror side keeps
        // at most two thirds of the props once there are three, and a placement must leave no
        // dead ends and keep the open floor connected.
        bool TryProp(StampKind kind)
        {
            var rolled = kind is StampKind.PropLine or StampKind.LargeLong;
            var shelfFlip = rng.NextUInt() % 2 == 1;
            candidates.Clear();
            var bestProps = int.MaxValue;
            for (var r = 0; r < grid.Rows; r++)
            {
                for (var c = 0; c < grid.Columns; c++)
                    for (var pass = 0; pass < (rolled ? 2 : 1); pass++)
                    {
                        var v = rolled ? pass == 1 : kind == StampKind.WallShelf ? false : shelfFlip;
                        Footprint(kind, v, cells);
                        Bounds(c, r, cells, out var x0, out var y0, out var x1, out var y1);
                        var run = PropWall(grid, kind, x0, y0, x1, y1, runProps);
                        // Runs already carrying more props than the best seen so far are skipped.
                        // Equal counts are kept, so the final list holds only the least-loaded
                        // runs.
                        if (run < 0 || runProps[run] > bestProps) continue;
                        if (Covered(Solid()) || !Fits(grid, c, r, cells, 0, 1)
                            || CrowdsProp(placed, x0, y0, x1, y1)
                            || CrowdsLine(placed, x0, y0, x1, y1)) continue;
                        var side = mirror.Side(x0, y0, x1, y1);
                        var next = props + 1;
                        var sideNext = (side < 0 ? low : high) + 1;
                        // Once there are three or more props, neither side may exceed two thirds.
                        // For example, with next = 3, a side reaching 2 passes (6 <= 6) but a side
                        // reaching 3 fails. Props on the axis (side 0) are always allowed.
                        if (side == 0 || next < 3 || 3 * sideNext <= 2 * next)
                        {
                            if (runProps[run] < bestProps)
                            {
                                bestProps = runProps[run];
                                // A strictly lower load discards every candidate gathered so far.
                                candidates.Clear();
                            }
                            candidates.Add((c, r, v, run, side));
                        }
                    }
            }
            while (candidates.Count > 0)
            {
                var picked = (int)(rng.NextUInt() % (uint)candidates.Count);
                var (c, r, v, run, side) = candidates[picked];
                candidates[picked] = candidates[^1];
                candidates.RemoveAt(candidates.Count - 1);
                Footprint(kind, v, cells);
                var stamp = (kind, c, r, v);
                // The stamp is marked before the dead-end and connectivity tests because those
                // tests read the grid. A failure is undone at once.
                Mark(grid, stamp, cells);
                if (!grid.NoDeadEnds() || !AllConnected())
                {
                    Remove(grid, stamp);
                    continue;
                }
                // Props count toward the tenth only after the floor checks pass.
                stampCells += Solid();
                placed.Add(stamp);
                groups.Add(1);
                props++;
                runProps[run]++;
                if (side < 0) low++;
                else if (side > 0) high++;
                if (IsLarge(kind)) large = true;
                return true;
            }
            return false;
        }

        bool AllConnected()
        {
            for (var r = 0; r < grid.Rows; r++)
                for (var c = 0; c < grid.Columns; c++)
                    if (grid.IsOpen(c, r)) return grid.Connected(c, r);
            return true;
        }

        // Up to three passes over the shuffled steps, each step rolling a kind; only one large
        // stamp per room. A refused kind falls back once to the plain kind of its class.
        for (var pass = 0; pass < 3 && placed.Count < target; pass++)
            foreach (var position in order)
        {
            if (placed.Count >= target) break;
            var originC = position % across * step;
            var originR = position / across * step;
            var kind = RollKind(rng, theme);
            // After one large prop is placed, any further large roll becomes a plain Prop, and the
            // rng draw still happens.
            if (large && IsLarge(kind)) kind = StampKind.Prop;
            // A refused stone kind retries once as Pillar, and a refused prop kind retries once as
            // Prop. The loop stops when Pillar or Prop itself is refused.
            while (!(IsProp(kind) ? TryProp(kind) : TryStone(kind, originC, originR))
                && kind != StampKind.Pillar && kind != StampKind.Prop)
                kind = IsProp(kind) ? StampKind.Prop : StampKind.Pillar;
        }
        return placed;
    }

    /// <summary>
    /// Relies on enum order: Prop and every kind declared after it are props.
    /// </summary>
    internal static bool IsProp(StampKind kind) => kind >= StampKind.Prop;

    internal static bool IsLarge(StampKind kind) => kind == StampKind.Large || kind == StampKind.LargeLong;

    // Whether a stamp of this orientation runs along the section's longer axis; ties count as wide.
    internal static bool Lengthwise(StampSections.Section section, bool vertical) =>
        vertical == section.R1 - section.R0 > section.C1 - section.C0;

    // Line kinds: low walls, rubble, dais and pillar pairs.
    internal static bool IsLine(StampKind kind) => kind is StampKind.LowWall or StampKind.Rubble
        or StampKind.Dais or StampKind.PillarPair;

    // Bounds crowd a placed line kind when fewer than two clear cells separate them.
    // `orbitFrom` exempts the group being placed.
    private static bool CrowdsLine(List<(StampKind, int, int, bool)> placed, int c0, int r0, int c1, int r1,
        int orbitFrom = int.MaxValue)
    {
        var cells = new List<(int, int, bool)>(9);
        for (var i = 0; i < placed.Count; i++)
        {
            var (kind, c, r, v) = placed[i];
            if (i >= orbitFrom || !IsLine(kind)) continue;
            Footprint(kind, v, cells);
            Bounds(c, r, cells, out var x0, out var y0, out var x1, out var y1);
            // Counts the clear cells between the two bounding boxes along the larger axis gap.
            // Adjacent boxes give 0 and overlapping boxes go negative.
            var gap = Math.Max(Math.Max(x0 - c1, c0 - x1), Math.Max(y0 - r1, r0 - y1)) - 1;
            if (gap < 2) return true;
        }
        return false;
    }

    // A pillar crowds another placed pillar within a Chebyshev distance of two cells.
    // `orbitFrom` exempts the group being placed.
    private static bool CrowdsPillar(List<(StampKind, int, int, bool)> placed, int c, int r,
        int orbitFrom = int.MaxValue)
    {
        for (var i = 0; i < placed.Count; i++)
        {
            if (i >= orbitFrom) continue;
            var (kind, sc, sr, _) = placed[i];
            if (kind != StampKind.Pillar) continue;
            var gap = Math.Max(Math.Abs(sc - c), Math.Abs(sr - r));
            if (gap <= 2) return true;
        }
        return false;
    }

    // Props keep at least three clear cells between them.
    private static bool CrowdsProp(List<(StampKind, int, int, bool)> placed, int c0, int r0, int c1, int r1)
    {
        var cells = new List<(int, int, bool)>(8);
        foreach (var (kind, c, r, v) in placed)
        {
            if (!IsProp(kind)) continue;
            Footprint(kind, v, cells);
            Bounds(c, r, cells, out var x0, out var y0, out var x1, out var y1);
            var gap = Math.Max(Math.Max(x0 - c1, c0 - x1), Math.Max(y0 - r1, r0 - y1)) - 1;
            if (gap < 3) return true;
        }
        return false;
    }

    // The wall run a prop stamp stands against: the least-loaded matching run, or -1 when
    // none matches. Wide footprints only try the north and south walls, tall ones only east
    // and west; wall shelves hug the north wall only.
    private static int PropWall(RoomGrid grid, StampKind kind, int c0, int r0, int c1, int r1, int[] runProps)
    {
        var lengthwise = c1 - c0 > r1 - r0;
        var crosswise = r1 - r0 > c1 - c0;
        // The footprint's wall-side neighbours must all be non-floor, otherwise that side is
        // skipped.
        var best = -1; // ties keep the first lowest count
        void Consider(WallSide side, int line, int intoC, int intoR)
        {
            var along = side is WallSide.North or WallSide.South;
            var lo = along ? c0 : r0;
            var hi = along ? c1 : r1;
            for (var a = lo; a <= hi; a++)
                if (along ? grid.IsFloor(a, line) : grid.IsFloor(line, a)) return;
            // A large stamp needs at least 5 floor cells in from the wall along its whole length.
            if (IsLarge(kind))
                for (var a = lo; a <= hi; a++)
                {
                    var n = 0;
                    var cc = along ? a : line + intoC;
                    var cr = along ? line + intoR : a;
                    // Walks inward from the wall line until it leaves the floor. For example, a
                    // column of 4 floor cells before a stamp or the far wall refuses a large
                    // stamp.
                    while (grid.IsFloor(cc, cr)) { n++; cc += intoC; cr += intoR; }
                    if (n < 5) return;
                }
            // Picks the cell just outside the footprint on the wall side, then matches it against
            // a run of that side covering it.
            var reach = along ? c0 : line + intoC;
            var marked = along ? line + intoR : r0;
            var runs = grid.Runs;
            for (var i = 0; i < runs.Count; i++)
            {
                var run = runs[i];
                if (run.Side != side) continue;
                if (along ? run.Row != marked || reach < run.Column || reach >= run.Column + run.Length
                    : run.Column != reach || marked < run.Row || marked >= run.Row + run.Length) continue;
                if (best < 0 || runProps[i] < runProps[best]) best = i;
            }
        }
        if (kind == StampKind.WallShelf)
        {
            // Shelves are never vertical, so crosswise is false for them and they always try the
            // north wall.
            if (!crosswise) Consider(WallSide.North, r1 + 1, 0, -1);
            return best;
        }
        if (!crosswise)
        {
            Consider(WallSide.North, r1 + 1, 0, -1);
            Consider(WallSide.South, r0 - 1, 0, 1);
        }
        if (!lengthwise)
        {
            Consider(WallSide.East, c1 + 1, -1, 0);
            Consider(WallSide.West, c0 - 1, 1, 0);
        }
        return best;
    }

    private static void Mark(RoomGrid grid, (StampKind kind, int col, int row, bool vertical) stamp,
        List<(int, int, bool)> cells)
    {
        foreach (var (dc, dr, solid) in cells)
            grid[stamp.col + dc, stamp.row + dr] = solid ? (byte)2 : (byte)5;
    }

    internal static void Remove(RoomGrid grid, (StampKind kind, int col, int row, bool vertical) stamp)
    {
        var cells = new List<(int, int, bool)>(9);
        Footprint(stamp.kind, stamp.vertical, cells);
        foreach (var (dc, dr, _) in cells)
            grid[stamp.col + dc, stamp.row + dr] = 1;
    }

    private static StampKind RollKind(SimRandom rng, RoomTheme theme)
    {
        var total = 0;
        // The weights for this theme must sum above zero, since the roll takes a modulus by the
        // total.
        for (var k = StampKind.Pillar; k <= LastKind; k++) total += Tuning.StampWeight(k, theme);
        var roll = (int)(rng.NextUInt() % (uint)total);
        // The loop stops before LastKind, so any remaining roll lands on WallShelf, the last kind.
        for (var k = StampKind.Pillar; k < LastKind; k++)
            if ((roll -= Tuning.StampWeight(k, theme)) < 0) return k;
        return StampKind.WallShelf;
    }

    // A stamp's cells as offsets from its origin, each flagged body-blocking; only a pillar
    // pair has open cells, between its two end blocks. A vertical line runs down its column.
    private static void Footprint(StampKind kind, bool vertical,
        List<(int, int, bool)> cells)
    {
        cells.Clear();
        switch (kind)
        {
            case StampKind.Pillar: // one cell
                cells.Add((0, 0, true));
                break;
            case StampKind.PillarPair: // a line of four, solid at both ends
                for (var i = 0; i < 4; i++)
                    cells.Add(vertical ? (0, i, i == 0 || i == 3) : (i, 0, i == 0 || i == 3));
                break;
            case StampKind.LowWall:
            case StampKind.Rubble: // same footprint: a line of three
                for (var i = 0; i < 3; i++)
                    cells.Add(vertical ? (0, i, true) : (i, 0, true));
                break;
            case StampKind.Prop:
                cells.Add((0, 0, true));
                break;
            case StampKind.PropLine:
            case StampKind.WallShelf:
                for (var i = 0; i < 2; i++)
                    cells.Add(vertical ? (0, i, true) : (i, 0, true));
                break;
            case StampKind.Large:
                for (var r = 0; r < 2; r++)
                    for (var c = 0; c < 2; c++)
                        cells.Add((c, r, true));
                break;
            case StampKind.LargeLong:
                for (var a = 0; a < 4; a++)
                    for (var s = 0; s < 2; s++)
                        cells.Add(vertical ? (s, a, true) : (a, s, true));
                break;
            // The origin is the centre here, unlike every other kind, where the origin is the
            // top-left cell.
            default: // Dais: a full 3x3 around the origin
                for (var dr = -1; dr <= 1; dr++)
                    for (var dc = -1; dc <= 1; dc++)
                        cells.Add((dc, dr, true));
                break;
        }
    }

    // Whether the stamp's cells at origin (c, r) fit, counting its own footprint.
    private static bool Fits(RoomGrid grid, int c, int r, List<(int, int, bool)> cells,
        int wallClear = 1, int stampClear = 1)
    {
        Bounds(c, r, cells, out var c0, out var r0, out var c1, out var r1);
        return RingClear(grid, c0, r0, c1, r1, own: true, wallClear, stampClear);
    }

    // Whether the band around bounds (c0,r0)-(c1,r1) holds nothing that blocks. A cell is let
    // through when it is plain, when it is open floor beyond the inner two-cell ring, when it
    // is non-floor beyond `wallClear`, or stamp or gap beyond `stampClear`. With `own` false
    // the footprint itself and service cells are ignored.
    private static bool RingClear(RoomGrid grid, int c0, int r0, int c1, int r1, bool own,
        int wallClear, int stampClear = 1)
    {
        // The band is at least two cells wide, so the inner ring is always inspected even when
        // both clearances are zero.
        var pad = Math.Max(2, Math.Max(wallClear, stampClear));
        for (var rr = r0 - pad; rr <= r1 + pad; rr++)
            for (var cc = c0 - pad; cc <= c1 + pad; cc++)
            {
                // This is the Chebyshev distance from the bounds, and it is 0 for cells inside
                // them.
                var dist = Math.Max(Math.Max(c0 - cc, cc - c1), Math.Max(Math.Max(r0 - rr, rr - r1), 0));
                // Cells inside the footprint are skipped only when own is false. With own true
                // they must be plain or pass another rule, so an occupied footprint fails.
                if (dist == 0 && !own || dist > 2 && grid.IsFloor(cc, rr) && !grid.IsStampOrGap(cc, rr)
                    || grid.IsPlain(cc, rr) || !own && grid.IsService(cc, rr)
                    || dist > wallClear && !grid.IsFloor(cc, rr)
                    || dist > stampClear && grid.IsStampOrGap(cc, rr))
                    continue;
                return false;
            }
        return true;
    }

    private static void Bounds(int c, int r, List<(int, int, bool)> cells,
        out int c0, out int r0, out int c1, out int r1)
    {
        c0 = r0 = int.MaxValue;
        c1 = r1 = int.MinValue;
        foreach (var (dc, dr, _) in cells)
        {
            c0 = Math.Min(c0, c + dc);
            c1 = Math.Max(c1, c + dc);
            r0 = Math.Min(r0, r + dr);
            r1 = Math.Max(r1, r + dr);
        }
    }

    // Whether every cell in the bounds is plain.
    private static bool AllPlain(RoomGrid grid, int c0, int r0, int c1, int r1)
    {
        for (var r = r0; r <= r1; r++)
            for (var c = c0; c <= c1; c++)
                if (!grid.IsPlain(c, r)) return false;
        return true;
    }

    /// Clearance check for one stamp that ignores its own footprint and service cells.
    internal static bool Clear(RoomGrid grid, (StampKind kind, int col, int row, bool vertical) stamp)
    {
        var cells = new List<(int, int, bool)>(9);
        Footprint(stamp.kind, stamp.vertical, cells);
        Bounds(stamp.col, stamp.row, cells, out var c0, out var r0, out var c1, out var r1);
        return RingClear(grid, c0, r0, c1, r1, own: false, IsProp(stamp.kind) ? 0 : 1);
    }

    // Whether some open cell has no stamp or service cell within a circle of radius 4.
    internal static bool HasClearCircle(RoomGrid grid)
    {
        const int radius = 4;
        for (var r = 0; r < grid.Rows; r++)
            for (var c = 0; c < grid.Columns; c++)
            {
                if (!grid.IsOpen(c, r)) continue;
                var blocked = false;
                for (var dr = -radius; dr <= radius && !blocked; dr++)
                    for (var dc = -radius; dc <= radius; dc++)
                    {
                        // The circle includes cells at exactly distance 4.
                        if (dc * dc + dr * dr > radius * radius) continue;
                        if (grid.IsStamp(c + dc, r + dr) || grid.IsService(c + dc, r + dr))
                        { blocked = true; break; }
                    }
                if (!blocked) return true;
            }
        return false;
    }

    /// Collision boxes for the placed stamps.
    internal static List<Box> BoxesOf(RoomGrid grid,
        IReadOnlyList<(StampKind kind, int col, int row, bool vertical)> stamps)
    {
        var boxes = new List<Box>();
        var pillar = new Vec2(PillarSize, PillarSize);
        var cells = new List<(int, int, bool)>(9);
        foreach (var (kind, c, r, v) in stamps)
            switch (kind)
            {
                case StampKind.LowWall:
                    var mid = v
                        ? grid.Centre(c, r + 1)
                        : grid.Centre(c + 1, r);
                    boxes.Add(Box.FromCentre(mid, v
                        ? new Vec2(SimScalar.One, SimScalar.FromRaw(25769803776L))
                        : new Vec2(SimScalar.FromRaw(25769803776L), SimScalar.One)));
                    break;
                case StampKind.Dais:
                    var centre = grid.Centre(c, r);
                    boxes.Add(Box.FromCentre(centre, new Vec2(SimScalar.FromRaw(25769803776L),
                        SimScalar.FromRaw(17179869184L))));
                    boxes.Add(Box.FromCentre(centre, new Vec2(SimScalar.FromRaw(17179869184L),
                        SimScalar.FromRaw(25769803776L))));
                    // Two overlapping boxes form a cross-shaped solid over the 3x3 dais.
                    break;
                case StampKind.Rubble: // centred like the low wall
                    var mid2 = v ? grid.Centre(c, r + 1) : grid.Centre(c + 1, r);
                    boxes.Add(Box.FromCentre(mid2, v
                        ? new Vec2(PillarSize, SimScalar.FromRaw(25769803776L))
                        : new Vec2(SimScalar.FromRaw(25769803776L), PillarSize)));
                    break;
                case StampKind.WallShelf:
                    Footprint(kind, v, cells);
                    Bounds(c, r, cells, out var wc0, out var wr0, out var wc1, out var wr1);
                    var shelf = PropBox(kind);
                    // Flush against the wall past the footprint's last row.
                    var shelfCentreY = grid.Y(wr1 + 1) - shelf.Y * SimScalar.Half;
                    boxes.Add(Box.FromCentre(new Vec2((grid.X(wc0) + grid.X(wc1 + 1)) * SimScalar.Half,
                        shelfCentreY), shelf));
                    break;
                case StampKind.Prop:
                case StampKind.PropLine:
                case StampKind.Large:
                case StampKind.LargeLong:
                    // The nominal box, centred on the footprint and turned when vertical.
                    Footprint(kind, v, cells);
                    Bounds(c, r, cells, out var pc0, out var pr0, out var pc1, out var pr1);
                    var middle = new Vec2(
                        (grid.X(pc0) + grid.X(pc1 + 1)) * SimScalar.Half,
                        (grid.Y(pr0) + grid.Y(pr1 + 1)) * SimScalar.Half);
                    var nominal = PropBox(kind);
                    // Vertical stamps swap the nominal width and depth.
                    boxes.Add(Box.FromCentre(middle, v ? new Vec2(nominal.Y, nominal.X) : nominal));
                    break;
                default: // a pillar or the solid blocks of a pair
                    Footprint(kind, v, cells);
                    foreach (var (dc, dr, solid) in cells)
                        if (solid) boxes.Add(Box.FromCentre(grid.Centre(c + dc, r + dr), pillar));
                    break;
            }
        return boxes;
    }

    /// Dressing slots: one per wall run, one per run end with the summed inward directions,
    /// and one per stamp with a random profile shared across each placed group.
    internal static List<DressingSlot> Dress(RoomGrid grid, SimRandom rng,
        IReadOnlyList<(StampKind kind, int col, int row, bool vertical)> stamps, IReadOnlyList<int> groups)
    {
        var slots = new List<DressingSlot>();
        var one = SimScalar.One;
        var zero = SimScalar.Zero;
        // Run ends at the same spot share one corner, their inward directions added.
        var cornerAt = new List<Vec2>();
        var cornerInto = new List<Vec2>();
        void AddCorner(Vec2 at, Vec2 into)
        {
            // Run ends at an equal point merge into one corner, so an inner corner gets the sum of
            // both runs' inward directions before normalising.
            var k = cornerAt.IndexOf(at);
            if (k < 0) { cornerAt.Add(at); cornerInto.Add(into); }
            else cornerInto[k] = cornerInto[k] + into;
        }
        foreach (var run in grid.Runs)
        {
            Vec2 start, along, into;
            (start, along, into) = run.Side switch
            {
                WallSide.North => (new Vec2(grid.X(run.Column), grid.Y(run.Row + 1)), new Vec2(one, zero), new Vec2(zero, -one)),
                WallSide.South => (new Vec2(grid.X(run.Column), grid.Y(run.Row)), new Vec2(one, zero), new Vec2(zero, one)),
                WallSide.East => (new Vec2(grid.X(run.Column + 1), grid.Y(run.Row)), new Vec2(zero, one), new Vec2(-one, zero)),
                _ => (new Vec2(grid.X(run.Column), grid.Y(run.Row)), new Vec2(zero, one), new Vec2(one, zero)),
            };
            var length = (SimScalar)run.Length * RoomGrid.CellSize;
            slots.Add(new DressingSlot(DressingKind.WallRun, start, along, length, run.Side, StampKind.Pillar, 0));
            AddCorner(start, into);
            // The end point is start plus length along the run, which is also the next run's start
            // where two runs meet.
            AddCorner(start + along * length, into);
        }
        for (var i = 0; i < cornerAt.Count; i++)
            slots.Add(new DressingSlot(DressingKind.Corner, cornerAt[i], cornerInto[i].Normalized(),
                zero, WallSide.North, StampKind.Pillar, 0));
        // Stamps of one placed group share a profile.
        var cells = new List<(int, int, bool)>(9);
        var profile = 0;
        var left = 0;
        var gi = 0;
        foreach (var (kind, c, r, v) in stamps)
        {
            if (left == 0)
            {
                profile = (int)(rng.NextUInt() % 8u);
                // Consumes one group size per profile. Stamps beyond the recorded groups each get
                // their own profile.
                left = gi < groups.Count ? groups[gi++] : 1;
            }
            left--;
            Footprint(kind, v, cells);
            Bounds(c, r, cells, out var c0, out var r0, out var c1, out var r1);
            var centre = new Vec2((grid.X(c0) + grid.X(c1 + 1)) * SimScalar.Half,
                (grid.Y(r0) + grid.Y(r1 + 1)) * SimScalar.Half);
            // The slot length is the footprint's longer side in cells times CellSize. For example,
            // a 4x2 LargeLong gives 4 cells.
            var length = (SimScalar)Math.Max(c1 - c0 + 1, r1 - r0 + 1) * RoomGrid.CellSize;
            var along = v ? new Vec2(zero, one) : new Vec2(one, zero);
            slots.Add(new DressingSlot(DressingKind.Stamp, centre, along, length, WallSide.North,
                kind, profile));
        }
        return slots;
    }
}
