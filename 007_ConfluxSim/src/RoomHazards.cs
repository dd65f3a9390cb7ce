using System.Collections.Generic;

namespace Conflux.Sim
{
    /// <summary>Room hazards, player statuses, and the frost and grate layouts of a floor.</summary>
    public static class RoomHazards
    {
        /// <summary>
        /// Only mixed into FrostSeed. GrateSeed uses a different salt, so the same layout seed
        /// gives separate frost and grate streams.
        /// </summary>
        private const int FrostSalt = 0x46524F53; // 'FROS'

        /// <summary>Retire every hazard in play and reset the lava and storm timers.</summary>
        internal static void EndAll(SimWorld world)
        {
            // Every hazard gets a HazardEnded event before the list is cleared, so listeners can
            // remove what they drew.
            for (int i = 0; i < world.Hazards.Count; i++)
            {
                HazardState h = world.Hazards[i];
                world.Emit(new SimEvent(SimEventType.HazardEnded, h.Id, h.Position, (int)h.Kind));
            }
            world.Hazards.Clear();
            // Zero means the timer is disarmed. EnterRoom sets these again only when the floor has
            // the matching modifier.
            world.NextLavaTick = 0;
            world.NextStrikeTick = 0;
        }

        /// <summary>The warden section's hazards only. Storm patches and elite
        /// hazards carry on.</summary>
        internal static void EndWarden(SimWorld world)
        {
            // In-place compaction. Kept hazards slide down to `write` in their original order, and
            // the tail is cut once at the end.
            int write = 0;
            for (int i = 0; i < world.Hazards.Count; i++)
            {
                HazardState h = world.Hazards[i];
                // This depends on the enum order: every kind ordered before Lava is always kept,
                // whatever it is.
                if (h.Kind >= HazardKind.Lava
                    && h.Kind != HazardKind.StormPatch
                    && !EliteHazards.IsElite(h.Kind))
                {
                    world.Emit(new SimEvent(SimEventType.HazardEnded, h.Id, h.Position, (int)h.Kind));
                }
                else
                {
                    world.Hazards[write++] = h;
                }
            }
            world.Hazards.RemoveRange(write, world.Hazards.Count - write);
        }

        /// <summary>Clear the boss's field: the chapter boss's hazards only.</summary>
        internal static void EndBoss(SimWorld world)
        {
            // The same in-place compaction as EndWarden, with the boss kinds chosen by an explicit
            // list instead of enum order.
            int write = 0;
            for (int i = 0; i < world.Hazards.Count; i++)
            {
                HazardState h = world.Hazards[i];
                switch (h.Kind)
                {
                    case HazardKind.Embers:
                    case HazardKind.Rime:
                    case HazardKind.Static:
                    case HazardKind.IceTrail:
                    case HazardKind.MoltenCrack:
                    case HazardKind.FrostCreep:
                    case HazardKind.ChargeTrail:
                    case HazardKind.StompArea:
                    case HazardKind.AnvilCrush:
                    case HazardKind.DormantCrack:
                    case HazardKind.HammerCircle:
                        world.Emit(new SimEvent(SimEventType.HazardEnded,
                            h.Id, h.Position, (int)h.Kind));
                        break;
                    default:
                        world.Hazards[write++] = h;
                        break;
                }
            }
            world.Hazards.RemoveRange(write, world.Hazards.Count - write);
        }

        /// <summary>Clear every player's statuses.</summary>
        internal static void ClearStatuses(SimWorld world)
        {
            for (int i = 0; i < world.Players.Count; i++)
                ClearStatuses(world, world.Players[i]);
        }

        /// <summary>Clear one player's statuses. Volatile's stored damage goes with it,
        /// and any burn is stopped.</summary>
        internal static void ClearStatuses(SimWorld world, PlayerState p)
        {
            // Each status gets a change event only if it was set, so a player with no statuses
            // produces no events.
            if (p.ChillEndTick != 0) { p.ChillEndTick = 0; world.Emit(new SimEvent(SimEventType.PlayerStatusChanged, p.Id, p.Position, (int)StatusKind.Chill)); }
            if (p.ShockedEndTick != 0) { p.ShockedEndTick = 0; world.Emit(new SimEvent(SimEventType.PlayerStatusChanged, p.Id, p.Position, (int)StatusKind.Shocked)); }
            if (p.BlindEndTick != 0) { p.BlindEndTick = 0; world.Emit(new SimEvent(SimEventType.PlayerStatusChanged, p.Id, p.Position, (int)StatusKind.Blind)); }
            if (p.BrittleEndTick != 0) { p.BrittleEndTick = 0; world.Emit(new SimEvent(SimEventType.PlayerStatusChanged, p.Id, p.Position, (int)StatusKind.Brittle)); }
            if (p.VolatileEndTick != 0) { p.VolatileEndTick = 0; p.VolatileDamage = SimScalar.Zero; world.Emit(new SimEvent(SimEventType.PlayerStatusChanged, p.Id, p.Position, (int)StatusKind.Volatile)); }
            // The burn fields below are reset unconditionally, but the Burning event goes out only
            // when IsBurning was true.
            if (p.IsBurning) { world.Emit(new SimEvent(SimEventType.PlayerStatusChanged, p.Id, p.Position, (int)StatusKind.Burn)); }
            p.BurnStored = SimScalar.Zero; p.BurnTicksLeft = 0; p.BurnNextTick = 0;
        }

        /// <summary>Arm whatever the floor's modifiers call for — run once per
        /// section, as it becomes current.</summary>
        internal static void EnterRoom(SimWorld world, RunState run)
        {
            // Hazards and statuses from the previous section are cleared before any timer is
            // armed, so nothing carries across.
            EndAll(world);
            ClearStatuses(world);
            // The first strike and lava cycle count from after the floor intro delay, never from
            // the current tick.
            int at = world.Tick + 1 + FloorIntroRules.DelayTicks(run);
            int storm = run.Current.TierOf(RoomModifier.Stormfront);
            world.NextStrikeTick = storm > 0
                ? at + Tuning.Ticks(Tuning.Tier(Tuning.StormInterval, storm))
                : 0;
            int lava = run.Current.TierOf(RoomModifier.LavaFloor);
            world.NextLavaTick = lava > 0 ? at + Tuning.Ticks(Tuning.LavaCycle) : 0;
            // Frost has to be rolled before the grates, because grate placement skips frost cells.
            RestoreFrost(run);
            // Cleared even without lava, so grates from an earlier section never survive into a
            // floor that has none.
            world.Grates.Clear();
            if (lava > 0 && run.Layout != null)
                world.Grates.AddRange(Grates(run.Layout, GrateSeed(run.LayoutSeed),
                    Tuning.Tier(Tuning.GrateSharePercent, lava), run.Frost));
        }

        /// <summary>Sub seed for the generator, FNV-1a mixed over the layout seed.</summary>
        public static int FrostSeed(int layoutSeed)
        {
            // FNV-1a offset basis and prime. The salt and the seed are each fed in low byte first,
            // four bytes apiece.
            uint h = 0x811C9DC5u;
            foreach (int v in new[] { FrostSalt, layoutSeed })
                for (int k = 0; k < 4; k++)
                {
                    h = (h ^ (uint)((v >> (8 * k)) & 0xFF)) * 0x01000193u;
                }
            return (int)h;
        }

        /// <summary>The frozen share, one flag per cell in row major order.</summary>
        public static bool[] Frost(RoomLayout layout, int subSeed, int sharePercent)
        {
            RoomGrid grid = layout.Grid;
            int cells = grid.Columns * grid.Rows;
            bool[] frost = new bool[cells];
            int open = 0;
            for (int row = 0; row < grid.Rows; row++)
                for (int column = 0; column < grid.Columns; column++)
                    if (grid.IsFloor(column, row)) open++;
            // The share is taken of floor cells. Growth and seeding then use plain cells, so the
            // target may not be reachable; the loops below stop when nothing qualifies.
            int target = Tuning.Percent(open, sharePercent);
            // A zero or negative share gives an all-false array and uses no random numbers.
            if (target <= 0) return frost;

            SimRandom rng = new SimRandom(subSeed);
            // Which tap froze each cell — the overlap rule reads this.
            int[] owner = new int[cells];
            for (int i = 0; i < cells; i++) owner[i] = -1;
            List<int> seeds = new List<int>();
            List<FrostShape> shapes = new List<FrostShape>();
            List<bool> growing = new List<bool>();
            int count = 0;

            bool Seed()
            {
                // Seeding stops for good once no plain cell is left clear of frost and frost
                // neighbours.
                int cell = PickSeed(grid, frost, seeds, rng);
                if (cell < 0) return false;
                Claim(cell, seeds.Count);
                seeds.Add(cell);
                // A cell index splits into column and row by the grid width.
                shapes.Add(FrostShape.Draw(cell % grid.Columns, cell / grid.Columns, rng));
                growing.Add(true);
                return true;
            }

            void Claim(int cell, int cluster)
            {
                frost[cell] = true;
                owner[cell] = cluster;
                count++;
            }

            // One tap per thirty-two cells of the target, rounded up; growth
            // fills the rest.
            int taps = (target + 32 - 1) / 32;
            // Example: a target of 70 gives (70 + 31) / 32 = 3 initial taps. Fewer are placed if
            // the target is met first or no seed cell is left.
            for (int i = 0; i < taps && count < target && Seed(); i++) { }

            // Each round, every tap still growing takes up to its Rate cells, in tap order.
            // Lower-numbered taps therefore get first pick of the contested ground.
            while (count < target && seeds.Count > 0)
            {
                bool grew = false;
                for (int t = 0; t < seeds.Count && count < target; t++)
                {
                    for (int r = 0; r < shapes[t].Rate && growing[t] && count < target; r++)
                    {
                        int cell = BestFrontier(grid, frost, owner, t, shapes[t]);
                        // A tap with no valid frontier cell stops growing for good; it is never
                        // restarted.
                        if (cell < 0) { growing[t] = false; break; }
                        Claim(cell, t);
                        grew = true;
                    }
                }
                // If no tap grew this round, a new tap is tried. If none can be placed either, the
                // loop ends below target and Settle makes up the rest.
                if (!grew && !Seed()) break;
            }

            // Settle can add or remove cells, so the final count need not equal `count`.
            Settle(grid, frost, target);
            return frost;
        }

        /// <summary>Whole integer square root, rounded down.</summary>
        private static long ISqrt(long v)
        {
            // Zero and negative inputs give zero, so a zero offset never reaches the division.
            if (v <= 0) return 0;
            long x = v;
            long y = (x + 1) / 2;
            // Newton's method, starting from about v/2. It descends until the next estimate stops
            // shrinking. Example: v = 10 gives 5, 3, then stops at 3.
            while (y < x) { x = y; y = (x + v / x) / 2; }
            return x;
        }

        /// <summary>What freezing a cell costs, and so what a front takes next.
        /// The stretched distance to the tap, scaled by the shape's wobbling
        /// radius, or to a weighted lobe when that is nearer; value noise and a
        /// per-cell jitter vary it, and more frozen neighbours make it cheaper.</summary>
        private static long FrostCost(RoomGrid grid, bool[] frost, int c, int r,
            FrostShape s)
        {
            // Tap and lobe centres are in quarter-cell units, so the cell is scaled by 4 to match.
            long dx = 4 * c - s.CX;
            long dy = 4 * r - s.CY;
            long circle = s.Radius(dx, dy);
            // The radius is 256 for a plain circle, which makes the factor 65536 / 256² = 1, so
            // the cost is just the stretched distance. A wider radius lowers the cost in that
            // direction. Radius never goes below 32, so the division is always defined.
            long nearest = s.Stretched(dx, dy) * 65536L / (circle * circle);
            // Lobes: a weighted stretched distance that is nearer wins.
            for (int l = 0; l < s.LobeX.Length; l++)
            {
                // Lobe weights are percentages from 110 to 160, so a lobe wins only where its own
                // distance, raised by that weight, is still nearer.
                long radius = s.Stretched(4 * c - s.LobeX[l], 4 * r - s.LobeY[l])
                    * s.LobeWeight[l] / 100L;
                if (radius < nearest) nearest = radius;
            }
            // Value noise: four lattice corners three cells apart, interpolated
            // in two steps.
            int gx = c / 3;
            int gy = r / 3;
            int fx = c % 3;
            int fy = r % 3;
            int top = Lattice(s.Salt, gx, gy) * (3 - fx) + Lattice(s.Salt, gx + 1, gy) * fx;
            int bottom = Lattice(s.Salt, gx, gy + 1) * (3 - fx) + Lattice(s.Salt, gx + 1, gy + 1) * fx;
            // `value` stays within the 0 to 255 range of a lattice byte.
            int value = (top * (3 - fy) + bottom * fy) / 9;
            // And a touch of each cell's own, which keeps the edge ragged.
            int jitter = ((int)Hash(s.Salt ^ 0x5A5A5A5Au, c, r) & 31) - 16;
            // Centred on 256: noise moves it about ±128 and jitter a further ±16.
            long mult = 256 + (value - 0x80) + jitter;
            if (mult < 0x20L) mult = 0x20L;
            // The neighbour factor runs from 26 with no frozen neighbours down to 18 with all
            // eight frozen, so filling in next to existing frost is cheaper.
            return ((nearest + 16L) * mult) * (26 - FrostNeighbours8(grid, frost, c, r));
        }

        /// <summary>A lattice point's byte of the noise field.</summary>
        private static int Lattice(uint salt, int x, int y) { return (int)Hash(salt, x, y) & 0xFF; }

        /// <summary>32 bit integer mix; no boxing, no allocation.</summary>
        private static uint Hash(uint salt, int x, int y)
        {
            unchecked
            {
                // Wrapping multiply by odd constants, then xor-shift and multiply rounds. The
                // unchecked block keeps overflow wrapping even in a checked build.
                int k = (int)salt ^ (x * (int)0x9E3779B1u) ^ (y * (int)0x85EBCA77u);
                k = (k ^ (int)((uint)k >> 16)) * (int)0x7FEB352D;
                k = (k ^ (int)((uint)k >> 15)) * unchecked((int)0x846CA68B);
                return (uint)(k ^ (int)((uint)k >> 16));
            }
        }

        /// <summary>A new tap: among the plain cells with no frost on or next to
        /// them, one of the most open, kept among the farthest from the taps
        /// already down, picked at random. -1 once there's nowhere left.</summary>
        private static int PickSeed(RoomGrid g, bool[] frost, List<int> seeds, SimRandom rng)
        {
            // Every qualified cell, with how open its five by five surround is.
            List<int> cells = new List<int>();
            List<int> spread = new List<int>();
            int widest = 0;
            // Qualified means plain, not frost, and with no frost among the eight neighbours, so a
            // new tap never touches an existing patch.
            for (int r = 0; r < g.Rows; r++)
                for (int c = 0; c < g.Columns; c++)
                    if (g.IsPlain(c, r) && !frost[r * g.Columns + c]
                            && FrostNeighbours8(g, frost, c, r) <= 0)
                    {
                        int open = 0;
                        // Off-grid cells are counted through IsPlain. The surround includes the
                        // cell itself, so the count runs from 1 to 25.
                        for (int dr = -2; dr <= 2; dr++)
                            for (int dc = -2; dc <= 2; dc++)
                                if (g.IsPlain(c + dc, r + dr)) open++;
                        cells.Add(r * g.Columns + c);
                        spread.Add(open);
                        if (open > widest) widest = open;
                    }
            if (cells.Count == 0) return -1;

            // Cells at least four fifths as open as the widest, with their gap
            // to the nearest tap already down.
            List<int> cand = new List<int>();
            List<int> key = new List<int>();
            int widestGap = 0;
            for (int i = 0; i < cells.Count; i++)
            {
                // Example: if the widest count is 20, only cells with 16 or more qualify. The
                // widest cell itself always passes, so `cand` is never empty.
                if (spread[i] * 5 < widest * 4) continue;
                // With no taps down yet every cell stands at gap zero.
                int gap = seeds.Count == 0 ? 0 : int.MaxValue;
                // The gap is the squared distance to the nearest existing tap.
                foreach (int s in seeds) gap = SimMath.Min(gap, Distance2(g, cells[i], s));
                cand.Add(cells[i]);
                key.Add(gap);
                if (gap > widestGap) widestGap = gap;
            }

            // Those within three quarters of the widest gap, one of them at random.
            List<int> ok = new List<int>();
            for (int i = 0; i < cand.Count; i++)
                if (key[i] * 4L >= widestGap * 3L) ok.Add(cand[i]);
            // The only random draw in this method, taken once per successful pick.
            return ok[(int)(rng.NextUInt() % (uint)ok.Count)];
        }

        /// <summary>The cost-cheapest plain open cell orthogonally next to one of
        /// the blob's own cells, with no other blob's cell within two cells of it,
        /// or -1 once nothing qualifies. Ties go to the first found in scan order.</summary>
        private static int BestFrontier(RoomGrid g, bool[] frost, int[] owner,
            int cluster, FrostShape shape)
        {
            int bestCell = -1;
            long bestCost = long.MaxValue;
            for (int r = 0; r < g.Rows; r++)
                for (int c = 0; c < g.Columns; c++)
                {
                    int idx = r * g.Columns + c;
                    if (frost[idx] || !g.IsPlain(c, r)) continue;
                    bool edge = false;
                    bool pinched = false;
                    // One 5×5 scan does two jobs: it looks for an orthogonal neighbour from this
                    // tap, and for any cell owned by another tap within two cells.
                    for (int dr = -2; dr <= 2; dr++)
                        for (int dc = -2; dc <= 2; dc++)
                        {
                            int nc = c + dc;
                            int nr = r + dr;
                            if (dc == 0 && dr == 0 || !g.InGrid(nc, nr)) continue;
                            int o = owner[nr * g.Columns + nc];
                            if (o < 0) continue;
                            // Another tap's cell anywhere in the 5×5 rejects the cell, which keeps
                            // a clear band between growing blobs.
                            if (o != cluster) pinched = true;
                            else if (SimMath.Abs(dc) + SimMath.Abs(dr) == 1) edge = true;
                        }
                    if (!edge || pinched) continue;
                    long cost = FrostCost(g, frost, c, r, shape);
                    // A strict less-than means the first cell in row-major order wins a tie.
                    if (cost < bestCost) { bestCost = cost; bestCell = idx; }
                }
            return bestCell;
        }

        /// <summary>Up to four rounds: tidy holes and spurs, stop once nothing
        /// needed tidying and the count is on target, else bring the count to
        /// the target and go again.</summary>
        private static void Settle(RoomGrid g, bool[] frost, int target)
        {
            // A pass ends early only when Tidy changed nothing and the count is exact. After four
            // passes the array is returned as it stands, and the count may still be off target.
            for (int pass = 0; pass < 4; pass++)
            {
                bool clean = Tidy(g, frost);
                int have = 0;
                foreach (bool f in frost) if (f) have++;
                if (clean && have == target) return;
                Meet(g, frost, have, target);
            }
        }

        /// <summary>Fill every hole, clear every spur; false when it had to work.</summary>
        private static bool Tidy(RoomGrid g, bool[] frost)
        {
            bool kept = true;
            bool changed = true;
            // Filling repeats until nothing changes, because one fill can give a neighbour its
            // third frost side.
            while (changed)
            {
                changed = false;
                for (int r = 0; r < g.Rows; r++)
                    for (int c = 0; c < g.Columns; c++)
                        if (!frost[r * g.Columns + c] && g.IsPlain(c, r)
                            && FrostNeighbours4(g, frost, c, r) >= 3)
                        {
                            frost[r * g.Columns + c] = true;
                            changed = true;
                            kept = false;
                        }
            }
            bool spurred = true;
            // Pruning repeats too: clearing one spur cell can leave the next cell with one
            // neighbour or fewer. Unlike filling, this step does not check IsPlain.
            while (spurred)
            {
                spurred = false;
                for (int r = 0; r < g.Rows; r++)
                    for (int c = 0; c < g.Columns; c++)
                        if (frost[r * g.Columns + c] && FrostNeighbours4(g, frost, c, r) <= 1)
                        {
                            frost[r * g.Columns + c] = false;
                            spurred = true;
                            kept = false;
                        }
            }
            return kept;
        }

        /// <summary>Frost down, or take a stray frost cell back, until the count
        /// comes out right.</summary>
        private static void Meet(RoomGrid g, bool[] frost, int count, int target)
        {
            bool balanced = false;
            // `balanced` lets the loop run past the target once. The second loop then trims back
            // down.
            while (count < target || balanced)
            {
                int best = -1;
                int rate = 0;
                for (int r = 0; r < g.Rows; r++)
                    for (int c = 0; c < g.Columns; c++)
                    {
                        if (frost[r * g.Columns + c] || !g.IsPlain(c, r)) continue;
                        int four = FrostNeighbours4(g, frost, c, r);
                        // Only cells already touching frost orthogonally are candidates, so growth
                        // stays attached.
                        if (four == 0) continue;
                        // A bridge between two clear cells would wall off a pocket.
                        bool bridge = false;
                        for (int n = 0; n < 4; n++)
                        {
                            int nc = c + NeighbourColumn[n];
                            int nr = r + NeighbourRow[n];
                            // A clear neighbour with exactly two frost sides would be left with
                            // three once this cell freezes.
                            if (g.IsPlain(nc, nr) && !frost[nr * g.Columns + nc]
                                && FrostNeighbours4(g, frost, nc, nr) == 2) bridge = true;
                        }
                        // Non-bridge cells get 512 points, so any of them beats every bridge.
                        // After that, more orthogonal and then diagonal frost neighbours rank
                        // higher. Four is at least 1, so the score is always above zero.
                        int score = (bridge ? 0 : 512)
                            + four * 16 + FrostNeighbours8(g, frost, c, r);
                        if (score > rate) { rate = score; best = r * g.Columns + c; }
                    }
                if (best < 0) break;
                frost[best] = true;
                count++;
                // `rate % 512 < 32` means the added cell had only one orthogonal frost neighbour
                // (16 plus at most 8 diagonal). If that lands exactly on target, growth continues
                // and the trim loop removes the cheapest cell.
                balanced = count == target && rate % 512 < 32;
            }
            while (count > target)
            {
                int best = -1;
                int rate = int.MaxValue;
                for (int r = 0; r < g.Rows; r++)
                    for (int c = 0; c < g.Columns; c++)
                    {
                        int idx = r * g.Columns + c;
                        if (!frost[idx]) continue;
                        bool bridge = false;
                        for (int n = 0; n < 4; n++)
                        {
                            int nc = c + NeighbourColumn[n];
                            int nr = r + NeighbourRow[n];
                            if (IsFrost(g, frost, nc, nr)
                                && FrostNeighbours4(g, frost, nc, nr) <= 2) bridge = true;
                        }
                        int four = FrostNeighbours4(g, frost, c, r);
                        // Removal takes the lowest score. Cells with three or more frost sides are
                        // protected by 2048, and cells whose removal would thin a weakly held
                        // neighbour by 1024.
                        int score = (four >= 3 ? 2048 : 0) + (bridge ? 1024 : 0)
                            + four * 16 + FrostNeighbours8(g, frost, c, r);
                        // `<=` means the last cell in scan order wins a tie here, the opposite of
                        // the growth loop.
                        if (score <= rate) { rate = score; best = r * g.Columns + c; }
                    }
                if (best < 0) break;
                frost[best] = false;
                count--;
            }
        }

        /// <summary>True for a frost cell inside the grid.</summary>
        private static bool IsFrost(RoomGrid g, IReadOnlyList<bool> frost, int c, int r)
        {
            // Off-grid cells count as clear, so the edge of the grid behaves like open ground.
            return g.InGrid(c, r) && frost[r * g.Columns + c];
        }

        /// <summary>The four orthogonal neighbours that are frost.</summary>
        private static int FrostNeighbours4(RoomGrid g, bool[] frost, int c, int r)
        {
            int n = 0;
            for (int i = 0; i < 4; i++)
                if (IsFrost(g, frost, c + NeighbourColumn[i], r + NeighbourRow[i])) n++;
            return n;
        }

        /// <summary>The eight surrounding cells that are frost, off grid ones counting none.</summary>
        private static int FrostNeighbours8(RoomGrid g, bool[] frost, int c, int r)
        {
            int n = 0;
            for (int dr = -1; dr <= 1; dr++)
                for (int dc = -1; dc <= 1; dc++)
                    if ((dc != 0 || dr != 0) && IsFrost(g, frost, c + dc, r + dr)) n++;
            return n;
        }

        /// <summary>Squared grid distance between two cells, by their indices.</summary>
        private static int Distance2(RoomGrid g, int a, int b)
        {
            // Indices split into column and row by the grid width. The squared distance avoids a
            // square root and keeps the ordering.
            int dc = a % g.Columns - b % g.Columns;
            int dr = a / g.Columns - b / g.Columns;
            return dc * dc + dr * dr;
        }

        /// <summary>True when a body of the given radius stands on frost while the
        /// floor is in combat.</summary>
        public static bool BodyOnFrost(RunState run, Vec2 position, SimScalar radius)
        {
            RoomGrid grid = run?.Layout?.Grid;
            // Frost applies only during combat. A missing run, layout, grid or frost array all
            // give false.
            if (run?.Frost == null || run.Phase != RoomPhase.Fighting || grid == null) return false;
            return FrostTouches(grid, run.Frost,
                Capsule.Circle(position, radius), out _);
        }

        /// <summary>True when a point stands on the frozen ground: on a frost cell
        /// unless it sits outside that cell's rounded corner, or off it inside a
        /// corner filled by three frost neighbours.</summary>
        public static bool FrostAt(RoomGrid grid, IReadOnlyList<bool> frost, Vec2 p)
        {
            // An array shorter than the grid is treated as no frost at all rather than being
            // indexed out of range.
            if (grid == null || frost == null || frost.Count < grid.Columns * grid.Rows) return false;
            int c = grid.ColumnOf(p.X);
            int r = grid.RowOf(p.Y);
            if (!grid.InGrid(c, r)) return false;
            // How far in from the edges of the cell the point stands, and the side.
            Vec2 centre = grid.Centre(c, r);
            SimScalar du = p.X - centre.X;
            SimScalar dv = p.Y - centre.Y;
            // cs and rs point towards the nearer horizontal and vertical neighbours. A point
            // exactly on the centre line counts as the positive side.
            int cs = du >= SimScalar.Zero ? 1 : -1;
            int rs = dv >= SimScalar.Zero ? 1 : -1;
            SimScalar half = RoomGrid.CellSize / (SimScalar)2;
            // reach and far are the distances from the point in to the cell's nearest vertical and
            // horizontal edges.
            SimScalar reach = half - SimMath.Abs(du);
            SimScalar far = half - SimMath.Abs(dv);
            bool upFrost = IsFrost(grid, frost, c + cs, r);
            bool sideFrost = IsFrost(grid, frost, c, r + rs);
            // On a frost cell: frost unless it is a lone outside corner and the
            // point lies past its rounding.
            if (IsFrost(grid, frost, c, r))
                return upFrost || sideFrost || !OutsideCorner(reach, far, Tuning.FrostCorner);
            // Off frost: an inside corner of three frost neighbours fills in.
            return upFrost && sideFrost
                && IsFrost(grid, frost, c + cs, r + rs) && grid.IsPlain(c, r)
                && OutsideCorner(reach, far, Tuning.FrostCorner);
        }

        /// <summary>True when a point lies within radius of both edges of a corner
        /// and outside the quarter circle that rounds it.</summary>
        private static bool OutsideCorner(SimScalar a, SimScalar b, SimScalar radius)
        {
            // Outside the radius band on either axis, the point is away from the corner, so it is
            // never cut.
            if (a >= radius || b >= radius) return false;
            SimScalar x = radius - a;
            SimScalar y = radius - b;
            // This measures from the centre of the rounding circle at (radius, radius) from the
            // corner. Strictly greater, so the arc itself counts as inside.
            return x * x + y * y > radius * radius;
        }

        /// <summary>The signed distance from a point to the frozen ground's rounded
        /// outline, read from the four cells around the nearest cell corner:
        /// positive outside, negative inside, one unit either way where all four
        /// agree.</summary>
        public static SimScalar FrostDistance(
            RoomGrid grid, IReadOnlyList<bool> frost, Vec2 p)
        {
            if (grid == null || frost == null || frost.Count < grid.Columns * grid.Rows)
                return SimScalar.One;
            SimScalar half = RoomGrid.CellSize / (SimScalar)2;
            // c and r select the cell corner to read; the four cells read are c-1 to c and r-1 to
            // r.
            int c = (int)SimMath.Floor((p.X + grid.Columns + half) / RoomGrid.CellSize);
            int r = (int)SimMath.Floor((p.Y + grid.Rows + half) / RoomGrid.CellSize);
            SimScalar ux = p.X - grid.X(c);
            SimScalar uy = p.Y - grid.Y(r);

            SimScalar Corner(int corner, SimScalar round)
            {
                // The corner code's low bit flips x and its high bit flips y. This mirrors each
                // corner into the same quadrant before calling RoundedCorner.
                SimScalar x = (corner & 1) != 0 ? ux : -ux;
                SimScalar y = (corner & 2) != 0 ? uy : -uy;
                return RoundedCorner(x, y, round);
            }

            int covered = 0, lastCode = -1, missCode = -1;
            for (int code = 0; code < 4; code++)
            {
                // Code bit 0 picks the column and bit 1 the row of the four cells around the
                // corner.
                int cc = c - 1 + (code & 1);
                int cr = r - 1 + (code >> 1);
                bool frosty = IsFrost(grid, frost, cc, cr);
                if (frosty) { covered += 1; lastCode = code; }
                else missCode = code;
            }
            // All clear or all frost is a flat ±1. Only the mixed cases below give a true
            // distance.
            if (covered == 0) return SimScalar.One;
            if (covered == 4) return -SimScalar.One;
            // A missing corner cell that is not plain floor keeps a sharp corner
            // instead of a rounded one.
            SimScalar bite = Tuning.FrostCorner;
            // A single frost cell is a convex corner, rounded by the full bite.
            if (covered == 1) return Corner(lastCode, bite);
            // Three frost cells form a concave corner. The sign flips because the missing cell is
            // the outside.
            if (covered == 3) return -Corner(missCode,
                grid.IsPlain(c - 1 + (missCode & 1), r - 1 + (missCode >> 1))
                    ? bite : SimScalar.Zero);
            bool tl = IsFrost(grid, frost, c - 1, r - 1);
            bool tr = IsFrost(grid, frost, c, r - 1);
            bool bl = IsFrost(grid, frost, c - 1, r);
            // Matching top cells mean a straight horizontal edge, so the distance is the vertical
            // offset, signed by which side is frost.
            if (tl == tr) return tl ? uy : -uy;
            if (tl == bl) return tl ? ux : -ux;
            // Diagonal pair: the nearer of the two rounded convex corners gives the distance.
            return SimMath.Min(Corner(tl ? 0 : 1, bite), Corner(tl ? 3 : 2, bite));
        }

        /// <summary>Does a capsule touch any frost cell? The shape's point closest to
        /// the first touched cell's centre comes back in <paramref name="contact"/>
        /// when it does, and stays default when it does not.</summary>
        public static bool FrostTouches(RoomGrid grid, IReadOnlyList<bool> frost,
            in Capsule shape, out Vec2 contact)
        {
            contact = default;
            if (grid == null || frost == null || frost.Count < grid.Columns * grid.Rows)
                return false;
            SimScalar radius = shape.Radius;
            // The scan window is the capsule's bounding box grown by the radius and clamped to the
            // grid, so only nearby cells are tested.
            int c0 = SimMath.Max(0, grid.ColumnOf(SimMath.Min(shape.A.X, shape.B.X) - radius));
            int c1 = SimMath.Min(grid.Columns - 1,
                grid.ColumnOf(SimMath.Max(shape.A.X, shape.B.X) + radius));
            int r0 = SimMath.Max(0, grid.RowOf(SimMath.Min(shape.A.Y, shape.B.Y) - radius));
            int r1 = SimMath.Min(grid.Rows - 1,
                grid.RowOf(SimMath.Max(shape.A.Y, shape.B.Y) + radius));
            Vec2 cell = new Vec2(RoomGrid.CellSize, RoomGrid.CellSize);
            for (int r = r0; r <= r1; r++)
                for (int c = c0; c <= c1; c++)
                {
                    if (!frost[r * grid.Columns + c]) continue;
                    Vec2 centre = grid.Centre(c, r);
                    // The shape's point closest to the cell's centre, tested
                    // against the cell's box.
                    Vec2 nearest = Geometry.ClosestPointOnSegment(shape.A, shape.B, centre);
                    if (Geometry.DistanceToBox(Box.FromCentre(centre, cell), nearest) > radius)
                        continue;
                    // The first hit in row-major order wins; later cells are never examined.
                    contact = nearest;
                    return true;
                }
            return false;
        }

        /// <summary>Distance along a ray to the first sample, every
        /// <see cref="Tuning.FrostRayStep"/> up to <paramref name="length"/>, where a
        /// circle of <paramref name="reach"/> touches frost. False when none does
        /// or the length or reach is unbounded.</summary>
        public static bool FrostEntry(RoomGrid grid, IReadOnlyList<bool> frost,
            Vec2 origin, Vec2 direction, SimScalar length, SimScalar reach, out SimScalar from)
        {
            from = SimScalar.Zero;
            // An unbounded length or reach returns false before sampling, since the loop below
            // only stops once d passes the length.
            if (length >= SimScalar.MaxValue || reach >= SimScalar.MaxValue) return false;
            for (int s = 0; ; s++)
            {
                // The first sample is at the origin itself, so a start inside frost returns zero.
                SimScalar d = s * Tuning.FrostRayStep;
                // Sampling stops after the last step at or before the length, so the exact end is
                // tested only when it falls on a step.
                if (d > length) return false;
                if (FrostTouches(grid, frost,
                        Capsule.Circle(origin + direction * d, reach), out _))
                {
                    from = d;
                    return true;
                }
            }
        }

        /// <summary>Signed distance to a corner rounded by the given radius.</summary>
        private static SimScalar RoundedCorner(SimScalar a, SimScalar b, SimScalar radius)
        {
            SimScalar x = radius - a;
            SimScalar y = radius - b;
            // Standard rounded-corner signed distance: the length of the positive part, plus the
            // negative inside part, minus the radius.
            SimScalar hu = SimMath.Max(x, SimScalar.Zero);
            SimScalar hv = SimMath.Max(y, SimScalar.Zero);
            SimScalar round = SimMath.Sqrt(hu * hu + hv * hv)
                + SimMath.Min(SimMath.Max(x, y), SimScalar.Zero) - radius;
            return round;
        }

        // ---------------------------------------------------------------- grates ---

        /// <summary>Orthogonal neighbour offsets.</summary>
        private static readonly int[] NeighbourColumn = { 0, 1, 0, -1 };
        private static readonly int[] NeighbourRow = { 1, 0, -1, 0 };

        /// <summary>One over the square root of two.</summary>
        private static readonly SimScalar FlatNorm = SimScalar.FromRaw(3037000448L);

        /// <summary>
        /// Signed distance to a grate: a square of half-size `half` with its corners bevelled off
        /// into an octagon.
        /// </summary>
        public static SimScalar LavaDistance(Vec2 centre, SimScalar half, Vec2 p)
        {
            SimScalar dx = SimMath.Abs(p.X - centre.X);
            SimScalar dy = SimMath.Abs(p.Y - centre.Y);
            // The square and the octagon together: the larger of the box distance
            // and the bevelled diagonal, the bevel clipped at half.
            SimScalar square = SimMath.Max(dx - half, dy - half);
            // The bevel is clipped at half, so a large bevel never cuts past the square's
            // mid-edges. Example with half 1 and bevel 0.25: flat = dx + dy - 1.75.
            SimScalar flat = dx + dy - (2 * half - SimMath.Min(Tuning.GrateBevel, half));
            // dx + dy measures along the diagonal, so multiplying by 1/√2 turns it into a true
            // perpendicular distance to the 45° face.
            return SimMath.Max(square, flat * FlatNorm);
        }

        /// <summary>True when a two by two square of cells starting at the cell all fit
        /// on the open ground.</summary>
        public static bool LavaBlockFits(RoomGrid grid, int column, int row)
        {
            // Off-grid cells are checked through IsPlain, so a block at the last row or column
            // never fits.
            return grid.IsPlain(column, row) && grid.IsPlain(column + 1, row)
                && grid.IsPlain(column, row + 1) && grid.IsPlain(column + 1, row + 1);
        }

        /// <summary>This room's frost, rolled from the layout seed when the room has
        /// Permafrost and a layout; none otherwise.</summary>
        internal static void RestoreFrost(RunState run)
        {
            int tier = run.Current.TierOf(RoomModifier.Permafrost);
            // With no Permafrost or no layout, frost is null and the count below stays zero.
            bool[] frost = tier > 0 && run.Layout != null
                ? Frost(run.Layout, FrostSeed(run.LayoutSeed),
                    Tuning.Tier(Tuning.PermafrostSharePercent, tier))
                : null;
            run.Frost = frost;
            int cells = 0;
            if (frost != null) foreach (bool f in frost) if (f) cells++;
            run.FrostCells = cells;
        }

        private const int GrateSalt = 0x47524154; // 'GRAT'

        /// <summary>Sub seed for the grates, FNV-1a mixed over the layout seed.</summary>
        public static int GrateSeed(int layoutSeed)
        {
            // The same FNV-1a mix as FrostSeed, with the grate salt in place of the frost salt.
            uint h = 0x811C9DC5u;
            foreach (int v in new[] { GrateSalt, layoutSeed })
                for (int k = 0; k < 4; k++)
                {
                    h = (h ^ (uint)((v >> (8 * k)) & 0xFF)) * 0x01000193u;
                }
            return (int)h;
        }

        /// <summary>This floor's grates: non-overlapping two by two blocks of plain floor
        /// clear of frost, at least two, more for a heavier share, each picked weighted
        /// by clearance from the layout seed alone.</summary>
        public static List<Vec2> Grates(RoomLayout layout, int subSeed, int sharePercent,
            IReadOnlyList<bool> frost)
        {
            RoomGrid g = layout.Grid;
            List<Vec2> grates = new List<Vec2>();
            int open = 0;
            for (int r = 0; r < g.Rows; r++)
                for (int c = 0; c < g.Columns; c++)
                    if (g.IsFloor(c, r)) open++;
            // One grate covers four cells, so this is the share in percent of floor cells divided
            // by four, rounded. Example: 200 open cells at 10% gives (2000 + 200) / 400 = 5. The
            // minimum is 2.
            int target = SimMath.Max(2, (open * sharePercent + 200) / 400);
            int[] clearance = g.ClearanceField(false);
            // Marks cells already taken by a grate, so blocks never overlap.
            bool[] used = new bool[g.Columns * g.Rows];

            bool Blocked(int c, int r)
            {
                for (int dr = 0; dr < 2; dr++)
                    for (int dc = 0; dc < 2; dc++)
                    {
                        int i = (r + dr) * g.Columns + c + dc;
                        // A grate never lands on a used cell or on frost.
                        if (used[i] || frost != null && i < frost.Count && frost[i])
                            return true;
                    }
                return false;
            }

            SimRandom rng = new SimRandom(subSeed);
            List<int> anchors = new List<int>();
            List<int> weights = new List<int>();
            for (int n = 0; n < target; n++)
            {
                anchors.Clear();
                weights.Clear();
                int total = 0;
                for (int r = 0; r + 1 < g.Rows; r++)
                    for (int c = 0; c + 1 < g.Columns; c++)
                    {
                        if (!LavaBlockFits(g, c, r) || Blocked(c, r)) continue;
                        // Weight is the block's smallest clearance, capped at 16.
                        int space = 16;
                        for (int dr = 0; dr < 2; dr++)
                            for (int dc = 0; dc < 2; dc++)
                                space = SimMath.Min(space, clearance[(r + dr) * g.Columns + c + dc]);
                        anchors.Add(r * g.Columns + c);
                        weights.Add(space);
                        total += space;
                    }
                // When nothing fits, the floor ends with fewer grates than the target, even below
                // two.
                if (total == 0) break;
                // The weight is how far the block's still-open surround reaches:
                // more room for the grate, more chance of picking that spot up.
                int pick = (int)(rng.NextUInt() % (uint)total);
                int which = 0;
                while (pick >= weights[which]) pick -= weights[which++];
                int cell = anchors[which];
                int c0 = cell % g.Columns;
                int r0 = cell / g.Columns;
                for (int dr = 0; dr < 2; dr++)
                    for (int dc = 0; dc < 2; dc++)
                        used[(r0 + dr) * g.Columns + c0 + dc] = true;
                // The stored position is the block's centre point, shared by its four cells.
                grates.Add(Corner(g, c0, r0));
            }
            return grates;
        }

        private static SimScalar FloorScale(SimWorld world)
        {
            return world.Run != null ? RunState.FloorMultiplier(world.Run.ScalingFloor) : SimScalar.One;
        }

        /// <summary>Half the grates, rounded up and picked at random, warn and then
        /// burn for the live time.</summary>
        internal static void Erupt(SimWorld world, int tier)
        {
            int count = world.Grates.Count;
            // With no grates, no random numbers are drawn, which leaves world.Random untouched.
            if (count == 0) return;
            int warning = world.Tick + Tuning.Ticks(Tuning.Tier(Tuning.LavaWarning, tier));
            int to = warning + Tuning.Ticks(Tuning.LavaLiveSeconds);
            // Damage per burn tick: the floor-scaled DPS times the tick interval.
            SimScalar perTick = (Tuning.LavaBaseDps * FloorScale(world)) * Tuning.BurnTickInterval;
            // A partial shuffle picks which grates come up.
            SimScalar half = Tuning.GrateHalf;
            int[] order = new int[count];
            for (int i = 0; i < count; i++) order[i] = i;
            // Partial Fisher–Yates: only the first (count + 1) / 2 slots are shuffled. Example: 5
            // grates give 3 eruptions, each on a distinct grate.
            for (int i = 0; i < (count + 1) / 2; i++)
            {
                // j is in [i, count), so a grate already used in an earlier slot is never chosen
                // again.
                int j = i + (int)(world.Random.NextUInt() % (uint)(count - i));
                (order[i], order[j]) = (order[j], order[i]);
                Add(world, HazardKind.Lava, world.Grates[order[i]], half, warning, to, perTick);
            }
        }

        /// <summary>The point shared by the four cells of the two by two block
        /// starting at the cell.</summary>
        private static Vec2 Corner(RoomGrid grid, int column, int row)
        {
            // The cell centre plus half a cell on each axis is the shared corner of the 2×2 block.
            Vec2 c = grid.Centre(column, row);
            SimScalar half = RoomGrid.CellSize / (SimScalar)2;
            return c + new Vec2(half, half);
        }


        /// <summary>The burst radius of a death's detonation by the enemy's kind:
        /// small runner, elite or normal.</summary>
        public static SimScalar DeathBlastRadius(EnemyKind kind)
        {
            // Runners are checked first, so a runner uses the runner radius even if it were also
            // elite.
            return kind == EnemyKind.SmallRunner
                ? Tuning.VolatileDeadRadiusRunner
                : (EnemyCatalog.IsElite(kind)
                    ? Tuning.VolatileDeadRadiusElite
                    : Tuning.VolatileDeadRadiusNormal);
        }

        /// <summary>The knockback of an orbital drop by the enemy's kind: one for the
        /// small runner, two for elites, one and a half otherwise.</summary>
        public static SimScalar OrbitalDropKnockback(EnemyKind kind)
        {
            return kind == EnemyKind.SmallRunner ? SimScalar.One
                : (EnemyCatalog.IsElite(kind) ? (SimScalar)2 : (SimScalar)3 / (SimScalar)2);
        }

        /// <summary>The charge burst of a death under Volatile Dead — small under a runner,
        /// scaled to the floor like the rest of the room's numbers.</summary>
        internal static void DeathBlast(SimWorld world, Vec2 at, int tier, EnemyKind kind)
        {
            // The fuse lengthens with the tier.
            int end = world.Tick
                + Tuning.Ticks(Tuning.Tier(Tuning.VolatileDeadFuse, tier));
            // Live and end are the same tick, so the blast deals its damage once.
            Add(world, HazardKind.DeathBlast, at, DeathBlastRadius(kind),
                end, end, Tuning.VolatileDeadBaseDamage * FloorScale(world));
        }

        /// <summary>The storm drops its marks: one over a random living player's
        /// position, unless it touches the warden's nova circle, and further ones
        /// up to the tier's strike count on open cells within a distance band of a
        /// random living player, none within the gap of one already marked.</summary>
        internal static void MarkVolley(SimWorld world, RunState run, int tier)
        {
            List<PlayerState> alive = new List<PlayerState>();
            foreach (PlayerState p in world.Players) if (p.Alive) alive.Add(p);
            // With nobody alive, no random numbers are drawn and no marks are made.
            if (alive.Count == 0) return;
            int end = world.Tick + Tuning.Ticks(Tuning.StrikeMarkSeconds);
            SimScalar perTick = Tuning.StormBaseDamage * FloorScale(world);

            Vec2 first = alive[(int)(world.Random.NextUInt() % (uint)alive.Count)].Position;
            // The first mark is recorded even when the nova circle suppresses it, so later marks
            // still keep their gap from it.
            List<Vec2> marked = new List<Vec2> { first };
            if (!WardenRules.TouchesNovaCircle(world, first, Tuning.StrikeRadius))
                Add(world, HazardKind.Strike, first, Tuning.StrikeRadius, end, end, perTick);
            List<Vec2> placed = new List<Vec2>();
            // Counting starts at 1 because the first mark counts towards the tier's strike total.
            for (int n = 1; n < Tuning.Tier(Tuning.StormStrikes, tier); n++)
            {
                Vec2 around = alive[(int)(world.Random.NextUInt() % (uint)alive.Count)].Position;
                RoomGrid g = run.Layout?.Grid;
                // Without a grid, the remaining marks are dropped, but the first one has already
                // been added.
                if (g == null) return;
                placed.Clear();
                for (int r = 0; r < g.Rows; r++)
                    for (int c = 0; c < g.Columns; c++)
                        if (g.IsOpen(c, r))
                        {
                            Vec2 centre = g.Centre(c, r);
                            SimScalar gap = Vec2.Distance(centre, around);
                            if (gap >= Tuning.StrikeSecondMin && gap <= Tuning.StrikeSecondMax
                                && FarEnough(centre, marked)
                                && !WardenRules.TouchesNovaCircle(world, centre, Tuning.StrikeRadius))
                                placed.Add(centre);
                        }
                // A random player is drawn even when no cell qualifies. The strike is then
                // skipped, but the draw has still been consumed.
                if (placed.Count == 0) continue;
                Vec2 pick = placed[(int)(world.Random.NextUInt() % (uint)placed.Count)];
                Add(world, HazardKind.Strike, pick, Tuning.StrikeRadius, end, end, perTick);
                marked.Add(pick);
            }
        }

        /// <summary>True when a point keeps the strike gap from every mark.</summary>
        private static bool FarEnough(Vec2 centre, List<Vec2> marks)
        {
            foreach (Vec2 m in marks)
                if (Vec2.Distance(centre, m) < Tuning.StrikeSecondGap) return false;
            return true;
        }

        /// <summary>Add a hazard to the run; returns it for kinds that need their data afterwards.</summary>
        internal static HazardState Add(SimWorld world, HazardKind kind, Vec2 at,
            SimScalar radius, int liveTick, int endTick, SimScalar damage)
        {
            // Ordinary hazards carry Runner as a placeholder drop enemy; only AddOrbitalDrop
            // passes a real kind.
            return AddHazard(world, kind, at, radius, liveTick, endTick, damage, EnemyKind.Runner);
        }

        /// <summary>A dropped ordnance crater for a dashed drone — the drone's kind rides with
        /// it so the fall's knockback and crater match the shot's enemy exactly.</summary>
        internal static void AddOrbitalDrop(SimWorld world, Vec2 at, int liveTick, int floor,
            EnemyKind kind)
        {
            // The crater uses the same radius as a death blast for that enemy kind. Live and end
            // fall on one tick, so it hits once.
            AddHazard(world, HazardKind.OrbitalDrop, at, DeathBlastRadius(kind), liveTick, liveTick,
                20 * RunState.FloorMultiplier(floor), kind);
        }

        private static HazardState AddHazard(SimWorld world, HazardKind kind, Vec2 at,
            SimScalar radius, int liveTick, int endTick, SimScalar damage, EnemyKind dropEnemy)
        {
            HazardState h = new HazardState
            {
                Id = world.NextId(), Kind = kind, Position = at, Radius = radius,
                LiveTick = liveTick, EndTick = endTick,
                // First damage on the live tick.
                NextDamageTick = liveTick, Damage = damage,
                DropEnemy = dropEnemy
            };
            world.Hazards.Add(h);
            // Every hazard added here announces itself with a HazardWarned event carrying its
            // radius.
            world.Emit(new SimEvent(SimEventType.HazardWarned, h.Id, at, (int)kind, radius));
            return h;
        }

        /// <summary>A frost ice trail laid along a shot's path up to hit.</summary>
        internal static HazardState AddIceTrail(SimWorld world, Vec2 from, Vec2 to)
        {
            int end = world.Tick + Tuning.Ticks(Tuning.IceTrailSeconds);
            // The trail's radius is half its width. It goes live on the current tick and deals no
            // damage.
            SimScalar width = Tuning.IceTrailWidth * (SimScalar.One / (SimScalar)2);
            HazardState trail = Add(world, HazardKind.IceTrail, from, width, world.Tick, end, SimScalar.Zero);
            // The trail runs from its Position to SegmentEnd, so the hazard covers a segment
            // rather than a circle.
            trail.SegmentEnd = to;
            return trail;
        }

        /// <summary>An ice trail tied to the shot that laid it.</summary>
        internal static HazardState AddShotTrail(SimWorld world, Vec2 from, Vec2 to, HostileState shot)
        {
            HazardState trail = AddIceTrail(world, from, to);
            // Linking the trail to its shot in TrailSources keeps the pair together so the trail
            // can be found from the shot.
            world.TrailSources.Add(new TrailSource { Segment = trail, Shot = shot });
            return trail;
        }

        /// <summary>A storm patch, live from the next tick, burning whoever stands in it.</summary>
        internal static HazardState AddStormPatch(SimWorld world, Vec2 at, SimScalar radius)
        {
            // Live on the next tick, so the patch never deals damage on the tick it is placed.
            int live = world.Tick + 1;
            int end = live + Tuning.Ticks(Tuning.StormPatchSeconds);
            return Add(world, HazardKind.StormPatch, at, radius, live, end,
                (Tuning.StormPatchBaseDps * FloorScale(world)) * Tuning.BurnTickInterval);
        }

        /// <summary>A patch dropped by the warden boss, burning at the floor's scale
        /// for the standard patch life.</summary>
        internal static HazardState AddPatch(SimWorld world, HazardKind kind, Vec2 at,
            SimScalar radius, int floor)
        {
            return AddPatchFor(world, kind, at, radius, floor, Tuning.Ticks(Tuning.WardenPatchSeconds));
        }

        /// <summary>A finite patch with a stated life, so the caller says for how long
        /// and the damage rule stays in one place.</summary>
        internal static HazardState AddPatchFor(SimWorld world, HazardKind kind, Vec2 at,
            SimScalar radius, int floor, int lifeTicks)
        {
            int end = world.Tick + lifeTicks;
            // Live from the current tick. The damage is per burn tick, scaled by the stated floor
            // rather than the world's scaling floor.
            return Add(world, kind, at, radius, world.Tick, end,
                (Tuning.WardenPatchDps * RunState.FloorMultiplier(floor)) * Tuning.BurnTickInterval);
        }

        /// <summary>One tap's growth shape: a stretched axis, two wobble terms on the
        /// radius, a noise salt and at most one extra lobe.</summary>
        private sealed class FrostShape
        {
            public int CX;
            public int CY;
            public int AxisX;
            public int AxisY;
            public int Stretch;
            public int Rate;
            public int Turn2X;
            public int Turn2Y;
            public int Wobble2;
            public int Turn3X;
            public int Turn3Y;
            public int Wobble3;
            public uint Salt;
            public int[] LobeX;
            public int[] LobeY;
            public int[] LobeWeight;

            /// <summary>Cosine in sixteenths, over sixteen directions.</summary>
            private static readonly int[] Cos16 = { 16, 15, 11, 6, 0, -6, -11, -15, -16, -15, -11, -6, 0, 6, 11, 15 };

            private static int Pick(SimRandom rng, int count)
            {
                return (int)(rng.NextUInt() % (uint)count);
            }

            /// <summary>Roll a shape for a tap at the cell, in quarter-cell units.</summary>
            public static FrostShape Draw(int column, int row, SimRandom rng)
            {
                FrostShape s = new FrostShape { CX = 4 * column, CY = 4 * row };
                int axis = Pick(rng, 16);
                s.AxisX = Cos16[axis];
                s.AxisY = Cos16[(axis + 12) % 16];
                // Stretch is 100 to 220 percent along the axis.
                s.Stretch = 100 + Pick(rng, 121);
                // Rate is 2 to 4 cells taken per growth round.
                s.Rate = 2 + Pick(rng, 3);
                s.Salt = rng.NextUInt();
                int turn2 = Pick(rng, 16);
                int turn3 = Pick(rng, 16);
                s.Turn2X = Cos16[turn2];
                s.Turn2Y = Cos16[(turn2 + 12) % 16];
                s.Turn3X = Cos16[turn3];
                s.Turn3Y = Cos16[(turn3 + 12) % 16];
                // Wobble2 is 0 to 75 and Wobble3 is 50 to 150, both out of 256, so the third
                // harmonic always adds some ragged shape.
                s.Wobble2 = Pick(rng, 76);
                s.Wobble3 = 50 + Pick(rng, 101);
                // Zero or one lobe.
                int lobes = Pick(rng, 2);
                s.LobeX = new int[lobes];
                s.LobeY = new int[lobes];
                s.LobeWeight = new int[lobes];
                for (int l = 0; l < lobes; l++)
                {
                    int direction = Pick(rng, 16);
                    // The lobe sits 6 to 12 quarter-cells from the tap, along a random direction.
                    int reach = 6 + Pick(rng, 7);
                    s.LobeX[l] = s.CX + Cos16[direction] * reach / 16;
                    s.LobeY[l] = s.CY + Cos16[(direction + 12) % 16] * reach / 16;
                    s.LobeWeight[l] = 110 + Pick(rng, 51);
                }
                return s;
            }

            /// <summary>Squared distance with the along-axis part shrunk by the stretch.</summary>
            public long Stretched(long dx, long dy)
            {
                long along = dx * AxisX + dy * AxisY;
                long across = dy * AxisX - dx * AxisY;
                // The axis components are in sixteenths, so the products carry a factor of 256,
                // removed at the end. The along part is divided by (Stretch/100)². Example:
                // Stretch 200 quarters it, letting the blob reach twice as far along the axis.
                return (along * along * 10000L / ((long)Stretch * Stretch) + across * across) / 256L;
            }

            /// <summary>The shape's radius towards an offset, 256 being a plain circle,
            /// wobbled by a second and a third harmonic and never below 32.</summary>
            public long Radius(long dx, long dy)
            {
                // Scaled by 16 so the length matches u and v, which carry the sixteenths of the
                // turn vectors.
                long length = ISqrt(dx * dx + dy * dy) * 16L;
                if (length == 0L) return 256L;
                long u2 = dx * Turn2X + dy * Turn2Y;
                long v2 = dy * Turn2X - dx * Turn2Y;
                long u3 = dx * Turn3X + dy * Turn3Y;
                long v3 = dy * Turn3X - dx * Turn3Y;
                // (u² − v²) / len² is cos 2φ from the turn direction, scaled by 256.
                long second = (u2 * u2 - v2 * v2) * 256L / (length * length);
                // (u³ − 3uv²) / len³ is cos 3φ. Dividing by length first keeps the intermediate
                // product in range.
                long third = (u3 * u3 - 3L * v3 * v3) * u3 / length * 256L / (length * length);
                // At most (75·256 + 150·256) / 256 = 225 either way, so the clamp at 32 keeps the
                // radius positive for FrostCost's division.
                return SimMath.Max(32L, 256L + (Wobble2 * second + Wobble3 * third) / 256L);
            }
        }
    }
}
