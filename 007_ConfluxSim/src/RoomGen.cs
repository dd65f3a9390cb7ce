using System;
using System.Collections.Generic;

namespace Conflux.Sim
{
    /// <summary>
    /// Seeded generation of a floor's rooms: theme, boss, shape, entry and exits, stamps and enemy
    /// spawns. Every draw comes from a seed derived from the run, floor, room, current reward and
    /// attempt; a room that fails its validity check is redrawn up to eight times before the plain
    /// arena is used instead.
    /// </summary>
    public static class RoomGen
    {
        /// <summary>
        /// The seed of one generation attempt: FNV-1a, byte by byte, over the run seed, floor, room,
        /// current reward and attempt.
        /// </summary>
        public static int SubSeed(int runSeed, int floor, int room, RoomSpec current, int attempt)
        {
            uint h = 2166136261u;
            Mix(ref h, runSeed);
            Mix(ref h, floor);
            Mix(ref h, room);
            Mix(ref h, (int)current.Reward);
            Mix(ref h, attempt);
            return (int)h;
        }

        private const int ThemeSalt = 0x5448454D; // "THEM"

        // One FNV-1a step per byte of the value, lowest byte first.
        private static void Mix(ref uint h, int value)
        {
            for (int i = 0; i < 4; i++)
            {
                // Feeding the value a byte at a time, lowest first, makes the hash independent of
                // the platform's byte order.
                h ^= (uint)((value >> (8 * i)) & 0xFF);
                h *= 16777619u;
            }
        }

        /// <summary>
        /// The floor's chamber theme — a seeded permutation of the four themes by run alone,
        /// repeating every four floors.
        /// </summary>
        public static RoomTheme ThemeFor(int runSeed, int floor)
        {
            RoomTheme[] order = Permutation(runSeed);
            // Floors below 1 are treated as floor 1; floor 5 takes the same theme as floor 1.
            return order[(SimMath.Max(1, floor) - 1) % order.Length];
        }

        // Fisher-Yates over a fixed four-entry order, from its own derived stream so the
        // layout draws that follow are untouched by theme selection.
        private static RoomTheme[] Permutation(int runSeed)
        {
            uint h = 2166136261u;
            Mix(ref h, ThemeSalt);
            Mix(ref h, runSeed);
            var rng = new SimRandom((int)h);
            RoomTheme[] order =
            {
                RoomTheme.Sanctum, RoomTheme.Library, RoomTheme.Forge, RoomTheme.Catacomb,
            };
            for (int i = order.Length - 1; i > 0; i--)
            {
                // Taking the value modulo i + 1 keeps j in [0, i]; the slight bias of modulo is
                // part of the seeded output and must stay for runs to reproduce.
                int j = (int)(rng.NextUInt() % (uint)(i + 1));
                RoomTheme t = order[i];
                order[i] = order[j];
                order[j] = t;
            }
            return order;
        }

        /// <summary>The Warden's floor — the Sanctum theme.</summary>
        /// <returns>Whether floor <paramref name="floor"/> of run <paramref name="runSeed"/> is Sanctum.</returns>
        public static bool IsWardenFloor(int runSeed, int floor) =>
            ThemeFor(runSeed, floor) == RoomTheme.Sanctum;
        /// <summary>The floor's boss, or none.</summary>
        /// <returns>The floor boss kind, or null when the floor runs no boss yet.</returns>
        public static EnemyKind? BossFor(int runSeed, int floor) =>
            BossCatalog.IsShipped(BossCatalog.ForTheme(ThemeFor(runSeed, floor)))
                ? BossCatalog.ForTheme(ThemeFor(runSeed, floor))
                : null;

        /// <summary>
        /// The floor's encounter tier — 1 for the run's first four floors, 2 for the next
        /// four, and so on.
        /// </summary>
        public static int Encounter(int runSeed, int floor)
        {
            int order = Array.IndexOf(Permutation(runSeed), ThemeFor(runSeed, floor));
            // Subtracting the theme's position in the order before dividing by four makes floors 1
            // to 4 tier 1 and floors 5 to 8 tier 2, whatever order the themes fell in.
            return (SimMath.Max(1, floor) - 1 - order) / 4 + 1;
        }

        /// <summary>
        /// The Grave Altar's six pillar centers — a hexagon around the centre at the pillar ring's
        /// radius, its first vertex due east.
        /// </summary>
        public static Vec2[] GravePillars(Vec2 centre)
        {
            var p = new Vec2[6];
            for (int i = 0; i < 6; i++)
            {
                SimScalar a = (SimScalar)i * (SimMath.Pi / (SimScalar)3);
                p[i] = centre + new Vec2(SimMath.Cos(a), SimMath.Sin(a)) * Tuning.GravePillarRing;
            }
            return p;
        }

        /// <summary>
        /// The standard room: sized from the room number, a normal room's archetype rolled, a large
        /// room the round arena when the floor has a boss and the arena otherwise. Exits are capped
        /// at three; after eight failed attempts the plain arena is built instead.
        /// </summary>
        public static RoomLayout Build(int runSeed, int floor, int room, RoomSpec current) =>
            Build(runSeed, floor, room, current, null);

        /// <summary>The standard room with its archetype given rather than rolled.</summary>
        public static RoomLayout Build(int runSeed, int floor, int room, RoomSpec current, RoomArchetype archetype) =>
            Build(runSeed, floor, room, current, (RoomArchetype?)archetype);

        private static RoomLayout Build(int runSeed, int floor, int room, RoomSpec current, RoomArchetype? forced)
        {
            // Room 6 is the only large room; every other room number builds a normal one.
            var size = room == 6 ? RoomSize.Large : RoomSize.Normal;
            RoomTheme theme = ThemeFor(runSeed, floor);
            RoomSpec[] offers = DoorOffers.Roll(runSeed, floor, room);
            int exits = SimMath.Min(offers.Length, 3);

            RoomLayout layout = null;
            // Each attempt reseeds from its own index, so attempt n always produces the same room
            // for the same inputs.
            for (int attempt = 0; attempt < 8 && layout is null; attempt++)
            {
                int seed = SubSeed(runSeed, floor, room, current, attempt);
                RoomArchetype arch = forced ?? (size == RoomSize.Normal
                    ? RollArchetype(seed)
                    : BossFor(runSeed, floor) != null ? RoomArchetype.Round : RoomArchetype.Arena);
                layout = BuildWith(seed, arch, size, current.Reward, true, theme,
                    exits: exits, requireKitingCircle: true);
            }
            // The plain arena uses attempt index 8, one past the last seeded attempt, so its seed
            // never repeats one already tried.
            layout ??= Plain(SubSeed(runSeed, floor, room, current, 8), size, current.Reward, theme, exits);

            // Only the offers the room has exits for.
            var slice = new RoomSpec[exits];
            // Offers beyond the third are dropped because the room has at most three exits.
            Array.Copy(offers, slice, exits);
            layout.Offers = slice;
            // The round arena takes no identity, marked by -1, matching what Assemble gives it.
            layout.IdentityIndex = layout.Archetype == RoomArchetype.Round
                ? -1 : RoomIdentity.For(runSeed, floor, room);
            return layout;
        }

        /// <summary>
        /// A room of an exact archetype, size, reward and stamp choice — everything else derived
        /// from the <paramref name="subSeed"/> exactly as <see cref="Build(int, int, int, RoomSpec)"/>
        /// derives it. Returns null rather than an invalid room when the inputs (or whatever
        /// <paramref name="exits"/>, <paramref name="exitWall"/> and
        /// <paramref name="spawnFromSouth"/> impose on top of them) yield a layout that fails its
        /// own validity predicate; the caller owns retrying and its count. A fourth exit throws
        /// even here — that overrun is a bug no retry fixes. With
        /// <paramref name="requireKitingCircle"/> false a stamped room need not keep a clear circle.
        /// </summary>
        public static RoomLayout BuildWith(
            int subSeed, RoomArchetype archetype, RoomSize size, RoomReward reward, bool stamps,
            RoomTheme theme, int exits = 3, WallSide? exitWall = null, SimScalar? spawnFromSouth = null,
            bool service = false, bool requireKitingCircle = true)
        {
            RoomLayout layout = Assemble(subSeed, archetype, size, reward, stamps, theme, exits, exitWall, spawnFromSouth, service, false, requireKitingCircle);
            return layout is not null && Problem(layout) is null ? layout : null;
        }

        /// <summary>
        /// The practice room: an arena with no reward and no stamps, its area drawn from a wider
        /// band, one exit in the middle of its west wall, and the player spawned at a fixed depth
        /// north of the floor's south edge.
        /// </summary>
        internal static RoomLayout BuildPractice(int subSeed)
        {
            RoomLayout layout = Assemble(subSeed, RoomArchetype.Arena, RoomSize.Normal,
                RoomReward.None, false, RoomTheme.Library, 1, WallSide.West,
                Tuning.PracticeRowInset + Tuning.PracticePedestalRowGap + Tuning.PracticeSpawnAhead,
                practiceArea: true, requireKitingCircle: true);
            return layout is not null && Problem(layout) is null ? layout : null;
        }

        /// <summary>The plain arena, used when every seeded attempt failed.</summary>
        /// <param name="subSeed">The room's derived seed.</param>
        /// <param name="size">Normal or large.</param>
        /// <param name="reward">The room's reward.</param>
        /// <param name="theme">The chamber theme rolled for the floor.</param>
        /// <param name="exits">Enterable exits, 1 to 3.</param>
        /// <param name="service">Whether the room places a service booth.</param>
        /// <returns>The room; throws when even the plain arena fails.</returns>
        public static RoomLayout Plain(int subSeed, RoomSize size, RoomReward reward, RoomTheme theme, int exits = 3, bool service = false) =>
            Assemble(subSeed, RoomArchetype.Plain, size, reward, false, theme, exits, service: service, requireKitingCircle: true)
            ?? throw new InvalidOperationException($"the plain arena failed for sub-seed {subSeed}");
        /// <summary>
        /// The room's validity predicate — connectivity, wide corridors, no dead ends, the whole
        /// spawn ring clear, every mouth's front clear, every rift bay's recess footprint disjoint
        /// from every other one and from the floor, every stamp's own keep-clear, 1 to 3 exits and
        /// at least four enemy spawns.
        /// </summary>
        /// <returns>The first failed check's reason, or null when the room holds up.</returns>
        public static string Problem(RoomLayout layout) =>
            Problem(layout.Grid, layout.PlayerSpawn, layout.Entry, layout.Doors, layout.EnemySpawns, layout.Stamps, layout.Archetype == RoomArchetype.Round);

        private static RoomArchetype RollArchetype(int seed)
        {
            // 3/9 arena, 2/9 long hall, 2/9 L-shape, 2/9 cross: one roll with weighted bands.
            var rng = new SimRandom(seed ^ 0x5BD1E995);
            const int Den = 9;
            int r = (int)(rng.NextUInt() % Den);
            // Each subtraction peels off one band: r in 0..2 is arena, 3..4 long hall, 5..6
            // L-shape, 7..8 cross.
            if ((r -= 3) < 0) return RoomArchetype.Arena;
            if ((r -= 2) < 0) return RoomArchetype.LongHall;
            if ((r -= 2) < 0) return RoomArchetype.LShape;
            return RoomArchetype.Cross;
        }

        // One candidate layout: grid, entry and exits, reserved cells, service booth, stamps,
        // enemy spawns, walls, dressing and seals. Null when any step fails, so the caller can
        // redraw the sub-seed.
        private static RoomLayout Assemble(int subSeed, RoomArchetype archetype, RoomSize size,
            RoomReward reward, bool stamps, RoomTheme theme, int exitCount, WallSide? exitWall = null,
            SimScalar? spawnFromSouth = null, bool service = false, bool practiceArea = false, bool requireKitingCircle = true)
        {
            // Thrown rather than returned as null: a count outside 1 to 3 is a caller error that
            // no redraw fixes.
            if (exitCount < 1 || exitCount > 3)
                throw new ArgumentOutOfRangeException(nameof(exitCount), exitCount, $"a room has 1 to {3} exits");
            var rng = new SimRandom(subSeed);
            // The practice room draws its target area from [180, 270]; every other room aims at
            // 225 cells within [221, 229].
            int areaLo = practiceArea ? 180 : 221;
            int areaHi = practiceArea ? 270 : 229;
            // Only the practice room draws its target, so other rooms take no number from the
            // stream here and their later draws match.
            int target = practiceArea ? areaLo + (int)(rng.NextUInt() % (uint)(areaHi - areaLo + 1)) : 225;

            bool circle = archetype == RoomArchetype.Round;
            List<Rect> rects = null;
            bool mirrorX = false, mirrorY = false;
            RoomGrid grid;
            if (circle)
            {
                grid = Disc();
                // Stamps are switched off for the round arena since it has no template sections to
                // place them by.
                stamps = false;
            }
            else
            {
                rects = Template(archetype, rng, target, areaLo, areaHi, out mirrorX, out mirrorY);
                if (rects is null) return null;
                grid = Rasterise(rects, mirrorX, mirrorY);
            }
            if (grid is null) return null;

            // The entry: the round arena's south bay, or the chosen south wall run.
            var opened = new List<DoorSlot>(exitCount);
            DoorSlot entry;
            if (circle)
            {
                entry = RoundBay(grid, SimScalar.Zero, south: true);
            }
            else
            {
                if (!TryEntry(grid, out entry)) return null;
            }
            // A spawn placed from the south replaces the entry with a flush copy, which gets no
            // seal and is skipped when walls are cut around mouths.
            if (spawnFromSouth is { } entryStep)
                entry = new DoorSlot(entry.Position, entry.Facing, entry.Side, flush: true);
            if (circle)
            {
                DoorSlot[] roundBays =
                {
                    RoundBay(grid, -Tuning.BossArenaDoorOffset, false),
                    RoundBay(grid, SimScalar.Zero, false),
                    RoundBay(grid, Tuning.BossArenaDoorOffset, false),
                };
                for (int k = 0; k < exitCount; k++)
                    opened.Add(roundBays[RunState.SlotFor(k, exitCount)]);
            }
            else if (exitWall is { } wall)
            {
                // The practice wall exit exists for exactly one exit; any other count fails the
                // attempt rather than throwing.
                if (exitCount != 1 || !TryMiddleOf(grid, wall, entry, out DoorSlot only)) return null;
                opened.Add(only);
            }
            else
            {
                List<DoorSlot> picked = PickExits(grid, rng, entry);
                if (picked is null) return null;
                for (int k = 0; k < exitCount; k++)
                    opened.Add(picked[RunState.SlotFor(k, exitCount)]);
            }
            // The player spawns a fixed step in from the entry, or centred across the floor at a
            // fixed depth north of its south edge.
            SimScalar step = circle ? Tuning.BossArenaSpawnInset : Tuning.SpawnInset;
            var playerSpawnAt = entry.Position + entry.Facing * step;
            if (spawnFromSouth is { } fromSouth)
            {
                FloorSpan(grid, out SimScalar farWest, out SimScalar spanEast, out SimScalar centreSouth);
                playerSpawnAt = new Vec2((farWest + spanEast) * SimScalar.Half,
                    centreSouth + fromSouth);
            }
            // The nine cells around the spawn are reserved so no stamp or booth can block the
            // spawn ring the validity check demands.
            int hc = grid.ColumnOf(playerSpawnAt.X), hr = grid.RowOf(playerSpawnAt.Y);
            for (int dr = -1; dr <= 1; dr++)
                for (int dc = -1; dc <= 1; dc++)
                    if (!Reserve(grid, hc + dc, hr + dr)) return null;
            // Reservation fails on any cell already taken, so overlapping mouths or a spawn ring
            // over a mouth front reject the attempt.
            if (!ReserveFront(grid, entry, circle)) return null;
            foreach (DoorSlot exit in opened) if (!ReserveFront(grid, exit, circle)) return null;

            // The service booth, when the room has one.
            bool wantsService = service;
            Box serviceBox = default;
            Vec2 serviceSpot = default;
            if (wantsService && !RoomStamps.PlaceService(grid,
                reward == RoomReward.Shop ? RoomReward.Shop : RoomReward.Rest, playerSpawnAt, out serviceBox, out serviceSpot))
                return null;

            // The enemy seed is drawn before the stamps, so stamping never shifts it.
            int floor = 0;
            for (int r = 0; r < grid.Rows; r++)
                for (int c = 0; c < grid.Columns; c++)
                    if (grid.IsFloor(c, r)) floor++;
            // The enemy seed is taken from the stream before any stamp draws, so removing or
            // adding stamps never changes which cell the first spawn lands on.
            uint enemySeed = rng.NextUInt();
            var ownLines = new List<int>();
            var stamped = stamps
                ? RoomStamps.Place(grid, rng, floor, SectionsOf(archetype, rects, mirrorX, mirrorY), theme, ownLines)
                : new List<(StampKind, int, int, bool)>();
            List<Vec2> eSpawns;
            while (true)
            {
                eSpawns = EnemySpawns(grid, enemySeed);
                // With no stamps left the loop ends whatever the checks say; the room's own
                // validity is then left to the caller's Problem check.
                if (stamped.Count == 0
                    || (Problem(grid, playerSpawnAt, entry, opened, eSpawns, stamped, circle) is null
                        && (!requireKitingCircle || RoomStamps.HasClearCircle(grid))))
                    break;
                // Each retry takes back the last placed group of stamps, as many as its entry in
                // ownLines counts.
                for (int k = ownLines[^1]; k > 0; k--)
                {
                    RoomStamps.Remove(grid, stamped[^1]);
                    stamped.RemoveAt(stamped.Count - 1);
                }
                ownLines.RemoveAt(ownLines.Count - 1);
            }
            // A stamped room keeps at least three stamps, one of them a structure rather than a prop.
            if (stamps)
            {
                // Trimming can leave too few stamps; returning null lets the caller redraw rather
                // than accept a bare room.
                if (stamped.Count < 3) return null;
                int structures = 0;
                foreach (var (kind, _, _, _) in stamped) if (!RoomStamps.IsProp(kind)) structures++;
                if (structures < 1) return null;
            }

            // Walls around the mouths, then the recesses; a non-bare entry and every exit get
            // their braziers.
            var openings = new List<DoorSlot>(opened.Count + 1);
            openings.Add(entry);
            openings.AddRange(opened);
            var bays = new List<Box>();
            if (!circle)
                foreach (WallRun run in grid.Runs)
                    OpenBays(grid.WallBox(run), run.Side, openings, bays);
            foreach (DoorSlot bay in openings)
                bay.RecessWalls(bays);
            // Everything added after this index (braziers, booth, stamps, pillars) lies past the
            // walls and recesses, which RoomShape tells apart by this count.
            int perimeterCount = bays.Count;
            if (!entry.Bare)
            {
                bays.Add(entry.BrazierLeft);
                bays.Add(entry.BrazierRight);
            }
            foreach (DoorSlot exit in opened)
            {
                bays.Add(exit.BrazierLeft);
                bays.Add(exit.BrazierRight);
            }
            if (wantsService) bays.Add(serviceBox);
            bays.AddRange(RoomStamps.BoxesOf(grid, stamped));
            // The catacomb arena's six grave pillars, solid like any other box.
            if (circle && theme == RoomTheme.Catacomb)
            {
                // Each pillar's box is three cells wide, so its half-width is 1.5 cells.
                SimScalar pillarArm = (SimScalar)3 * Tuning.FlowCellSize * SimScalar.Half;
                Vec2[] pillars = GravePillars(Vec2.Zero);
                for (int i = 0; i < pillars.Length; i++)
                    bays.Add(new Box(pillars[i] - new Vec2(pillarArm, pillarArm),
                        pillars[i] + new Vec2(pillarArm, pillarArm)));
            }

            // The round arena gets no dressing.
            var dressing = circle ? new List<DressingSlot>() : RoomStamps.Dress(grid, rng, stamped, ownLines);

            // The first perimeterCount boxes are the walls and recesses.
            RoomShape shape;
            if (circle)
            {
                var bayGaps = new List<Box>(openings.Count);
                foreach (DoorSlot bay in openings) bayGaps.Add(bay.BoundGap);
                shape = new RoomShape(bays.ToArray(), new Circle(Vec2.Zero, Tuning.BossArenaRadius), bayGaps, perimeterCount);
            }
            else
            {
                shape = new RoomShape(bays.ToArray(), null, null, perimeterCount);
            }

            // One seal per non-flush mouth; a flush mouth holds an empty box so the seals line up
            // with the openings.
            var seals = new List<Box>(openings.Count);
            var sealPlacement = new List<Box>(bays);
            bool hasSeal = false;
            foreach (DoorSlot mouth in openings)
            {
                DoorSlot open = mouth;
                if (open.Flush)
                {
                    // A default box keeps seals index-aligned with openings, so seal i always
                    // belongs to mouth i.
                    seals.Add(default);
                    continue;
                }
                hasSeal = true;
                // On the round arena the seal is cut short by how far the mouth stands past the
                // arena's rim across the bay's width.
                bool boss = circle;
                SimScalar otherwise = SimScalar.Zero;
                if (boss)
                {
                    // The bay spans its offset from the centre line plus the recess half-width;
                    // the chord of the arena circle at that distance gives how far the rim reaches
                    // along Y.
                    SimScalar halfGap = SimMath.Abs(open.Position.X) + Tuning.DoorRecessHalfWidth;
                    SimScalar spanHalf = SimMath.Sqrt(SimMath.Max(
                        SimScalar.Zero, Tuning.BossArenaRadius * Tuning.BossArenaRadius - halfGap * halfGap));
                    // Only the part of the mouth past the rim is cut from the seal; with a mouth
                    // inside the rim the cut is zero.
                    otherwise = SimMath.Max(SimScalar.Zero, SimMath.Abs(open.Position.Y) - spanHalf);
                }
                Box seal = open.SealBox(otherwise);
                seals.Add(seal);
                sealPlacement.Add(seal);
            }
            RoomShape sealed_ =
                !hasSeal ? null
                : circle ? new RoomShape(sealPlacement.ToArray(), new Circle(Vec2.Zero, Tuning.BossArenaRadius), shape.Openings, perimeterCount)
                : new RoomShape(sealPlacement.ToArray(), null, null, perimeterCount);

            return new RoomLayout(subSeed, archetype == RoomArchetype.Plain, archetype, size, theme, reward, grid, shape,
                playerSpawnAt, eSpawns, entry, opened, wantsService,
                serviceBox, serviceSpot, circle ? Vec2.Zero : RewardPoint(grid), dressing, stamped)
            { Seals = seals, SealedShape = sealed_, IdentityIndex = circle ? -1 : RoomIdentity.ForSeed(subSeed) };
        }

        // The stamp sections of a templated shape, read from its rectangles.
        private static StampSections SectionsOf(RoomArchetype archetype, List<Rect> rects, bool mirrorX, bool mirrorY)
        {
            int w = 0, h = 0;
            // The grid extent is the far edge of every rectangle; sections are offset by one cell,
            // so the shape's cells start at 1.
            foreach (Rect rect in rects) { w = SimMath.Max(w, rect.C + rect.W); h = SimMath.Max(h, rect.R + rect.H); }
            switch (archetype)
            {
                case RoomArchetype.Arena:
                case RoomArchetype.LongHall:
                    return StampSections.Rectangle(1, 1, w, h);
                case RoomArchetype.Cross:
                    var k = rects[0];
                    // Rectangles are in Cross's order: core, west arm, east arm, north arm, south
                    // arm.
                    return StampSections.Cross(k.C + 1, k.R + 1, k.W, rects[1].W, rects[2].W, rects[3].H, rects[4].H);
                case RoomArchetype.LShape:
                    int arm = rects[0].H;
                    // When mirrored, the L's foot moves to the far side, so its origin is measured
                    // back from the far edge.
                    int footC = mirrorX ? w - arm + 1 : 1;
                    int footR = mirrorY ? h - arm + 1 : 1;
                    return StampSections.L(footC, footR, arm, mirrorX ? -1 : 1, w - arm, mirrorY ? -1 : 1, h - arm);
                default:
                    return StampSections.None();
            }
        }

        // The round arena's cells: a cell is floor when its corner farthest from the centre lies
        // within the arena's radius.
        private static RoomGrid Disc()
        {
            // The grid is 2n cells square, centred on the origin, with n cells of radius rounded
            // up so the whole circle fits.
            int n = (int)SimMath.Ceiling(Tuning.BossArenaRadius / RoomGrid.CellSize);
            SimScalar r2 = Tuning.BossArenaRadius * Tuning.BossArenaRadius;
            var f = new bool[2 * n, 2 * n];
            for (int r = 0; r < 2 * n; r++)
                for (int c = 0; c < 2 * n; c++)
                {
                    // Taking the farther of each cell's two edges tests the corner farthest from
                    // the centre, so only cells wholly inside the radius become floor.
                    SimScalar x = SimMath.Max(SimMath.Abs((SimScalar)(c - n) * RoomGrid.CellSize),
                                              SimMath.Abs((SimScalar)(c - n + 1) * RoomGrid.CellSize));
                    SimScalar y = SimMath.Max(SimMath.Abs((SimScalar)(r - n) * RoomGrid.CellSize),
                                              SimMath.Abs((SimScalar)(r - n + 1) * RoomGrid.CellSize));
                    f[c, r] = x * x + y * y <= r2;
                }
            return new RoomGrid(f);
        }

        // A round-arena bay at column `x` on the south or north side: pushed out past every floor
        // cell within the bay's reach, facing into the arena.
        private static DoorSlot RoundBay(RoomGrid grid, SimScalar x, bool south)
        {
            // Starts at the rim's own depth at this X, so a bay is never placed inside the circle
            // even if no floor cell lies near.
            SimScalar threshold = SimMath.Sqrt(Tuning.BossArenaRadius * Tuning.BossArenaRadius - x * x);
            SimScalar need = Tuning.DoorRecessHalfWidth + (SimScalar)1;
            for (int r = 0; r < grid.Rows; r++)
                for (int c = 0; c < grid.Columns; c++)
                    if (grid.IsFloor(c, r) && !(grid.X(c) >= x + need) && !(grid.X(c) + RoomGrid.CellSize <= x - need))
                        threshold = SimMath.Max(threshold,
                            south ? -grid.Y(r) : grid.Y(r) + RoomGrid.CellSize);
            return south
                ? new DoorSlot(new Vec2(x, -threshold), new Vec2(SimScalar.Zero, SimScalar.One), WallSide.South, false)
                : new DoorSlot(new Vec2(x, threshold), new Vec2(SimScalar.Zero, -SimScalar.One), WallSide.North, false);
        }

        // The template's rectangles in (column, row) cells. Null when no parameter choice lands
        // in the area band, so the caller redraws the sub-seed.
        private static List<Rect> Template(RoomArchetype archetype, SimRandom rng, int area,
                                            int lo, int hi, out bool mirrorX, out bool mirrorY)
        {
            mirrorX = mirrorY = false;
            switch (archetype)
            {
                case RoomArchetype.Arena:
                {
                    // Landscape, its side ratio preferred between 1.0 and 1.6.
                    int prefW = 10 + (int)(rng.NextUInt() % 7);
                    return Rectangle(area, prefW, 10, 16, lo, hi, false);
                }

                case RoomArchetype.LongHall:
                {
                    // A hall with a side ratio of 2.2 to 3.0, lying either way.
                    int length = 22 + (int)(rng.NextUInt() % 9);
                    return Rectangle(area, length, 22, 30, lo, hi, rng.NextUInt() % 2 == 1u);
                }

                case RoomArchetype.LShape:
                    return LShape(rng, area, lo, hi, out mirrorX, out mirrorY);

                case RoomArchetype.Cross:
                    return Cross(rng, area, lo, hi);

                default:
                    return Rectangle(area, 10, 10, 16, lo, hi, false);
            }
        }

        // One rectangle, its longer side along X (or Y when transposed): the cell count nearest
        // the target within [lo, hi], ties to the side ratio nearest a10 / 10, the ratio kept
        // between aMin10 / 10 and aMax10 / 10 and the shorter side at least 4.
        private static List<Rect> Rectangle(int area, int a10, int aMin10, int aMax10,
                                            int lo, int hi, bool transpose)
        {
            int bestW = 0, bestH = 0, denDist = int.MaxValue, denSkew = int.MaxValue;
            for (int w = 4; w <= 40; w++)
                for (int h = w; h * w <= hi; h++)
                {
                    // h and w are the long and short sides here; the result is stored with bestW
                    // as the long side, so the shape lies along X unless transposed.
                    if (h * w < lo || 10 * h < aMin10 * w || 10 * h > aMax10 * w) continue;
                    // Side ratios are compared in tenths: 10 * h against a10 * w, so a10 = 13
                    // prefers h / w = 1.3 without fractions.
                    int d = SimMath.Abs(h * w - area), s = SimMath.Abs(10 * h - a10 * w);
                    if (d < denDist || (d == denDist && s < denSkew))
                    { bestW = h; bestH = w; denDist = d; denSkew = s; }
                }
            // bestW stays 0 only when no pair landed in [lo, hi] with an allowed ratio, which the
            // caller treats as a failed attempt.
            if (bestW == 0) return null;
            return new() { transpose ? new Rect(0, 0, bestH, bestW) : new Rect(0, 0, bestW, bestH) };
        }

        // An L: a w-by-x bar and an x-by-h bar sharing a corner. The area nearest the target
        // first, then the side ratio and arm thickness nearest the rolled preferences; the
        // mirror flips are drawn last.
        private static List<Rect> LShape(SimRandom rng, int target, int lo, int hi,
                                         out bool mirrorX, out bool mirrorY)
        {
            int prefRatio = 10 + (int)(rng.NextUInt() % 5); // 10..14 tenths of 1
            int prefThick = 45 + (int)(rng.NextUInt() % 16); // 45..60 percent
            List<Rect> best = null;
            int bestArea = int.MaxValue, bestRatio = int.MaxValue;
            // x runs from ceil(0.45 h), at least 4, to floor(0.6 h); w / h from 1.0 to 1.4.
            for (int h = 6; h <= 40; h++)
                for (int w = h; 10 * w <= 14 * h; w++)
                    for (int x = SimMath.Max(4, (45 * h + 99) / 100); x <= 60 * h / 100; x++)
                    {
                        // The two bars overlap in an x-by-x corner, so the area is x * w + x * h -
                        // x * x; with h = 12, w = 14 and x = 6 that is 6 * 20 = 120.
                        int area = x * (w + h - x);
                        if (area < lo || area > hi) continue;
                        int d = SimMath.Abs(area - target);
                        // Ratio error is weighted ten times the thickness error; both are kept in
                        // integer tenths and hundredths so the comparison stays exact across
                        // platforms.
                        int s = 10 * SimMath.Abs(10 * w - prefRatio * h) + SimMath.Abs(100 * x - prefThick * h);
                        // Equal area and equal score keep the earlier candidate, so the result
                        // depends only on the loop order and the rolled preferences.
                        if (d > bestArea || (d == bestArea && s >= bestRatio)) continue;
                        bestArea = d; bestRatio = s;
                        best = new() { new Rect(0, 0, w, x), new Rect(0, 0, x, h) };
                    }
            // The mirror flips are drawn after the search whether or not a shape was found, so the
            // stream position after this call never depends on the outcome.
            mirrorX = rng.NextUInt() % 2 == 1;
            mirrorY = rng.NextUInt() % 2 == 1;
            return best;
        }

        // A cross: a j-by-j core with four arms, each 3 cells up to the core's side. The area
        // nearest the target first, then the core nearest its preferred side and each arm
        // nearest its preferred share of the arm cells.
        private static List<Rect> Cross(SimRandom rng, int target, int lo, int hi)
        {
            int prefCore = 7 + (int)(rng.NextUInt() % 3);
            int[] prefT = { 80 + (int)(rng.NextUInt() % 41), 80 + (int)(rng.NextUInt() % 41),
                            80 + (int)(rng.NextUInt() % 41), 80 + (int)(rng.NextUInt() % 41) }; // l,d,u,r percent
            int bestDenDist = int.MaxValue, bestScore = int.MaxValue;
            List<Rect> best = null;
            for (int j = 7; j <= 10; j++)
                for (int l = 3; l <= j; l++)
                    for (int d = 3; d <= j; d++)
                        for (int u = 3; u <= j; u++)
                            for (int r = 3; r <= j; r++)
                            {
                                // The core is j by j and each arm is j wide, so the area is j
                                // times the sum of the core side and the four arm lengths; with j
                                // = 7 and arms 5, 5, 5, 5 that is 7 * 27 = 189.
                                int area = j * (j + l + d + u + r);
                                if (area < lo || area > hi) continue;
                                // Ties between equally close areas fall to the lower score: the
                                // core's distance from its preferred side, plus each arm's
                                // distance from its preferred share of the arm cells, all scaled
                                // by 400 * j so the integer terms stay comparable.
                                int denDist = SimMath.Abs(area - target);
                                // The arm total is measured against the target area rather than
                                // the candidate's own area, so every candidate in a draw is scored
                                // against the same share.
                                int v = target - j * j; // the arms' own cell total
                                int score = SimMath.Abs(j - prefCore) * 400 * j
                                           + SimMath.Abs(l * 400 * j - v * prefT[0])
                                           + SimMath.Abs(d * 400 * j - v * prefT[1])
                                           + SimMath.Abs(u * 400 * j - v * prefT[2])
                                           + SimMath.Abs(r * 400 * j - v * prefT[3]);
                                if (denDist > bestDenDist || (denDist == bestDenDist && score >= bestScore)) continue;
                                bestDenDist = denDist; bestScore = score;
                                best = new()
                                {
                                    new Rect(l, u, j, j), new Rect(0, u, l, j), new Rect(l + j, u, d, j),
                                    new Rect(l, 0, j, u), new Rect(l, u + j, j, r),
                                };
                            }
            return best;
        }

        // Rectangles filled into a grid sized to hold them all, then mirrored.
        private static RoomGrid Rasterise(List<Rect> rects, bool mirrorX, bool mirrorY)
        {
            if (rects is null) return null;
            int w = 0, h = 0;
            // The grid is sized to the rectangles' far edges; mirroring then flips cells within
            // that same box.
            foreach (Rect rect in rects) { w = SimMath.Max(w, rect.C + rect.W); h = SimMath.Max(h, rect.R + rect.H); }
            var f = new bool[w, h];
            foreach (Rect rect in rects)
                for (int r = rect.R; r < rect.R + rect.H; r++)
                    for (int c = rect.C; c < rect.C + rect.W; c++)
                        f[mirrorX ? w - 1 - c : c, mirrorY ? h - 1 - r : r] = true;
            return new RoomGrid(f);
        }

        // Integer sqrt, floor.
        private static int ISqrt(int n)
        {
            int r = 0;
            while ((r + 1) * (r + 1) <= n) r++;
            return r;
        }

        // The mouth `k` cells along `run`, on the wall, facing into the room.
        private static DoorSlot SlotOn(RoomGrid g, WallRun run, int k) => run.Side switch
        {
            WallSide.North => new DoorSlot(new Vec2(g.X(run.Column + k + 1) + SimScalar.One, g.Y(run.Row + 1)), new Vec2(SimScalar.Zero, -SimScalar.One), WallSide.North),
            WallSide.South => new DoorSlot(new Vec2(g.X(run.Column + k + 1) + SimScalar.One, g.Y(run.Row)), new Vec2(SimScalar.Zero, SimScalar.One), WallSide.South),
            WallSide.East => new DoorSlot(new Vec2(g.X(run.Column + 1), g.Y(run.Row + k + 1) + SimScalar.One), new Vec2(-SimScalar.One, SimScalar.Zero), WallSide.East),
            _ => new DoorSlot(new Vec2(g.X(run.Column), g.Y(run.Row + k + 1) + SimScalar.One), new Vec2(SimScalar.One, SimScalar.Zero), WallSide.West),
        };

        // A mouth's default offset along its run: centred, to the smaller side when it cannot be.
        private static int DefaultOffset(WallRun run) => (run.Length - 3) / 2;

        // The room's entry: the south run of at least 3 cells minimising |X(column) + length|,
        // ties to the smaller row, then to the smaller column; with no such run, the longest east
        // or west run, ties to the smaller row. Its front must be floor.
        private static bool TryEntry(RoomGrid g, out DoorSlot entry)
        {
            entry = default;
            WallRun? run = null;
            SimScalar best = SimScalar.MaxValue;
            foreach (WallRun r in g.Runs)
            {
                if (r.Side != WallSide.South || r.Length < 3) continue;
                // The entry prefers the south run whose left edge plus its length lies closest to
                // X = 0.
                SimScalar d = SimMath.Abs(g.X(r.Column) + (SimScalar)r.Length);
                if (run is null || d < best
                    || (d == best && (r.Row < run.Value.Row || (r.Row == run.Value.Row && r.Column < run.Value.Column))))
                { run = r; best = d; }
            }
            if (run is null)
            {
                // No south run: the longest east or west run.
                foreach (WallRun r in g.Runs)
                    if (r.Side == WallSide.East || r.Side == WallSide.West)
                        if (r.Length >= 3 && (run is null || r.Length > run.Value.Length
                            || (r.Length == run.Value.Length && r.Row < run.Value.Row)))
                            run = r;
            }
            if (run is null) return false;
            entry = SlotOn(g, run.Value, DefaultOffset(run.Value));
            return FrontIsFloor(g, entry);
        }

        // Three exits, never on a south run: the runs shuffled, north runs first, each tried at
        // its default offset, then the longest runs at every offset. A mouth needs its front on
        // floor and four cells between it and every mouth already taken, the entry included.
        // The exits come back sorted by X, then by Y; null when three do not fit.
        private static List<DoorSlot> PickExits(RoomGrid g, SimRandom rng, DoorSlot entry)
        {
            var runs = new List<WallRun>();
            foreach (WallRun r in g.Runs)
                if (r.Side != WallSide.South && r.Length >= 3) runs.Add(r);
            // Seeded shuffle.
            for (int i = runs.Count - 1; i > 0; i--)
            {
                int j = (int)(rng.NextUInt() % (uint)(i + 1));
                (runs[i], runs[j]) = (runs[j], runs[i]);
            }
            // North runs first, each group in its shuffled order.
            var ranked = new List<WallRun>(runs.Count);
            foreach (WallRun r in runs) if (r.Side == WallSide.North) ranked.Add(r);
            foreach (WallRun r in runs) if (r.Side != WallSide.North) ranked.Add(r);

            var taken = new List<DoorSlot> { entry };
            var exits = new List<DoorSlot>(3);
            // Default offsets first.
            foreach (WallRun r in ranked)
            {
                if (exits.Count == 3) break;
                TryTake(SlotOn(g, r, DefaultOffset(r)));
            }
            // Then every offset, longest runs first.
            if (exits.Count < 3)
            {
                var extra = new List<WallRun>(ranked);
                StableSortByLengthDescending(extra);
                foreach (WallRun r in extra)
                    for (int k = 0; k <= r.Length - 3 && exits.Count < 3; k++) TryTake(SlotOn(g, r, k));
            }
            if (exits.Count < 3) return null;
            // Exits are sorted by position so SlotFor picks the same slots whatever order the
            // shuffle found them in.
            exits.Sort((a, b) => a.Position.X != b.Position.X
                ? a.Position.X.CompareTo(b.Position.X) : a.Position.Y.CompareTo(b.Position.Y));
            return exits;

            void TryTake(DoorSlot slot)
            {
                if (!FrontIsFloor(g, slot)) return;
                SimScalar floor = (SimScalar)4 * RoomGrid.CellSize;
                // Mouths closer than four cells to any taken mouth, the entry included, are
                // rejected so their recesses and fronts stay apart.
                foreach (DoorSlot t in taken) if ((t.Position - slot.Position).LengthSquared < floor * floor) return;
                taken.Add(slot);
                exits.Add(slot);
            }
        }

        // The single bare exit at the middle of the longest run on the east or west side, ties
        // to the smaller row, then column; its front on floor and four cells from the entry.
        private static bool TryMiddleOf(RoomGrid g, WallSide side, DoorSlot entry, out DoorSlot slot)
        {
            if (side != WallSide.East && side != WallSide.West)
                throw new ArgumentOutOfRangeException(nameof(side), side, "a practice exit stands in an east or west wall");
            slot = default;
            WallRun? run = null;
            foreach (WallRun r in g.Runs)
            {
                if (r.Side != side || r.Length < 3) continue;
                if (run is null || r.Length > run.Value.Length
                    || (r.Length == run.Value.Length && (r.Row < run.Value.Row || (r.Row == run.Value.Row && r.Column < run.Value.Column))))
                    run = r;
            }
            if (run is null) return false;
            DoorSlot open = SlotOn(g, run.Value, DefaultOffset(run.Value));
            slot = new DoorSlot(open.Position, open.Facing, open.Side, true);
            SimScalar floor = (SimScalar)4 * RoomGrid.CellSize;
            return FrontIsFloor(g, slot) && (slot.Position - entry.Position).LengthSquared >= floor * floor;
        }

        // The floor's extent: its least and greatest X and its least Y.
        private static void FloorSpan(RoomGrid g, out SimScalar minX, out SimScalar maxX, out SimScalar minY)
        {
            minX = minY = SimScalar.MaxValue;
            maxX = SimScalar.MinValue;
            for (int r = 0; r < g.Rows; r++)
                for (int c = 0; c < g.Columns; c++)
                    if (g.IsFloor(c, r))
                    {
                        minX = SimMath.Min(minX, g.X(c));
                        maxX = SimMath.Max(maxX, g.X(c) + RoomGrid.CellSize);
                        minY = SimMath.Min(minY, g.Y(r));
                    }
        }

        // Longest run first, ties left in their shuffled order: an insertion sort, since
        // `List(T).Sort` makes no stability promise.
        private static void StableSortByLengthDescending(List<WallRun> runs)
        {
            for (int i = 1; i < runs.Count; i++)
            {
                WallRun key = runs[i];
                int j = i - 1;
                while (j >= 0 && runs[j].Length < key.Length)
                {
                    runs[j + 1] = runs[j];
                    j--;
                }
                runs[j + 1] = key;
            }
        }

        // The wall cut into pieces around the non-flush mouths that stand on it; slivers are
        // dropped.
        private static void OpenBays(Box wall, WallSide side, List<DoorSlot> bays, List<Box> into)
        {
            // North and South walls run along X; East and West along Y.
            bool alongX = side == WallSide.North || side == WallSide.South;
            // The wall's face toward the room.
            SimScalar InnerEdge() => side switch
            {
                WallSide.East => wall.Min.X,
                WallSide.West => wall.Max.X,
                WallSide.North => wall.Min.Y,
                _ => wall.Max.Y,
            };
            void Piece(SimScalar a, SimScalar b)
            {
                // Pieces no longer than this small raw tolerance are dropped, so a mouth at a
                // wall's end leaves no sliver.
                if (b - a <= SimScalar.FromRaw(4294967L)) return;
                into.Add(alongX ? new Box(new Vec2(a, wall.Min.Y), new Vec2(b, wall.Max.Y))
                                : new Box(new Vec2(wall.Min.X, a), new Vec2(wall.Max.X, b)));
            }

            SimScalar inner = InnerEdge();
            SimScalar lo = alongX ? wall.Min.X : wall.Min.Y, hi = alongX ? wall.Max.X : wall.Max.Y;
            // The stations of the mouths on this wall's face and strictly within its span.
            var stationsHere = new List<SimScalar>();
            foreach (DoorSlot bay in bays)
                if (bay.Side == side && !bay.Flush
                    && SimMath.Abs((alongX ? bay.Position.Y : bay.Position.X) - inner) <= SimScalar.FromRaw(42949672L)
                    && (alongX ? bay.Position.X : bay.Position.Y) is var u && u > lo && u < hi)
                    stationsHere.Add(alongX ? bay.Position.X : bay.Position.Y);
            stationsHere.Sort();
            SimScalar cursor = lo;
            foreach (SimScalar mouth in stationsHere)
            {
                Piece(cursor, mouth - Tuning.DoorRecessHalfWidth);
                cursor = mouth + Tuning.DoorRecessHalfWidth;
            }
            Piece(cursor, hi);
        }

        // The cells one and three units in front of a mouth, three across.
        private static IEnumerable<(int, int)> FrontCells(RoomGrid g, DoorSlot slot)
        {
            Vec2 along = new Vec2(slot.Facing.Y, -slot.Facing.X);
            // Depth 1 and then 3 samples the first and second cell rows in front of the mouth,
            // each three cells across.
            for (int depth = 1; depth <= 3; depth += 2)
                for (int side = -1; side <= 1; side++)
                {
                    Vec2 s = slot.Position + along * ((SimScalar)side * RoomGrid.CellSize)
                           + slot.Facing * (SimScalar)depth;
                    yield return (g.ColumnOf(s.X), g.RowOf(s.Y));
                }
        }

        private static bool FrontIsFloor(RoomGrid g, DoorSlot slot)
        {
            foreach (var (c, r) in FrontCells(g, slot))
                if (!g.IsFloor(c, r)) return false;
            return true;
        }

        // On the round arena, front cells off the floor are skipped.
        private static bool ReserveFront(RoomGrid g, DoorSlot slot, bool round = false)
        {
            foreach (var (c, r) in FrontCells(g, slot))
                if (!round || g.IsFloor(c, r))
                    if (!Reserve(g, c, r)) return false;
            return true;
        }

        private static bool Reserve(RoomGrid g, int c, int r)
        {
            // A cell already reserved or filled is not open, so a second reservation of the same
            // cell fails.
            if (!g.IsOpen(c, r)) return false;
            g[c, r] = RoomGrid.Reserved;
            return true;
        }

        // Enemy spawns on plain cells whose eight neighbours are all open, each at its cell's
        // centre; spread farthest-point, the first drawn from `firstRoll`. Capped at 8.
        private static List<Vec2> EnemySpawns(RoomGrid g, uint firstRoll)
        {
            const int Cap = 8;
            var cells = new List<(int C, int R)>();
            for (int r = 0; r < g.Rows; r++)
                for (int c = 0; c < g.Columns; c++)
                    if (g.IsPlain(c, r))
                    {
                        bool ok = true;
                        for (int dr = -1; dr <= 1 && ok; dr++)
                            for (int dc = -1; dc <= 1 && ok; dc++)
                                ok = g.IsOpen(c + dc, r + dr);
                        if (ok) cells.Add((c, r));
                    }

            var spawns = new List<Vec2>(Cap);
            // An empty list is returned when no cell qualifies; the validity check then rejects
            // the room for having under four spawns.
            if (cells.Count == 0) return spawns;

            var chosen = new bool[cells.Count];
            var minDist = new int[cells.Count];
            for (int i = 0; i < minDist.Length; i++) minDist[i] = int.MaxValue;

            int pick = (int)(firstRoll % (uint)cells.Count);
            while (true)
            {
                chosen[pick] = true;
                spawns.Add(g.Centre(cells[pick].C, cells[pick].R));
                // Stops at eight spawns or when every qualifying cell is used, whichever comes
                // first.
                if (spawns.Count == Cap || spawns.Count == cells.Count) break;

                int next = -1;
                for (int i = 0; i < cells.Count; i++)
                {
                    if (chosen[i]) continue;
                    int dc = cells[i].C - cells[pick].C, dr = cells[i].R - cells[pick].R;
                    // minDist holds each cell's squared distance to its nearest chosen spawn,
                    // updated only against the latest pick, so each step costs one pass.
                    minDist[i] = SimMath.Min(minDist[i], dc * dc + dr * dr);
                    if (next < 0 || minDist[i] > minDist[next]) next = i; // strict > keeps the earlier index on ties.
                }
                pick = next;
            }
            return spawns;
        }

        // The reward's cell: the plain cell with the greatest clearance, ties to the lowest
        // cell index.
        private static Vec2 RewardPoint(RoomGrid g)
        {
            int[] clear = g.ClearanceField(false);
            int best = -1;
            for (int r = 0; r < g.Rows; r++)
                for (int c = 0; c < g.Columns; c++)
                {
                    int i = r * g.Columns + c;
                    // Strict greater keeps the earliest cell on ties, scanning row by row.
                    if (g.IsPlain(c, r) && (best < 0 || clear[i] > clear[best])) best = i;
                }
            // With no plain cell the reward sits at the origin.
            return best < 0 ? Vec2.Zero : g.Centre(best % g.Columns, best / g.Columns);
        }

        // Strict overlap with a small tolerance, so boxes that only touch along an edge do not
        // count.
        private static bool Overlap(Box a, Box b) =>
            a.Min.X < b.Max.X - SimScalar.FromRaw(4294967L) && b.Min.X < a.Max.X - SimScalar.FromRaw(4294967L) &&
            a.Min.Y < b.Max.Y - SimScalar.FromRaw(4294967L) && b.Min.Y < a.Max.Y - SimScalar.FromRaw(4294967L);

        private readonly struct Rect
        {
            public readonly int C, R, W, H;
            public Rect(int c, int r, int w, int h) { C = c; R = r; W = w; H = h; }
        }

        // The room's validity checks, in order; on the round arena, front cells off the floor
        // are not required to be open.
        private static string Problem(RoomGrid g, Vec2 playerSpawn, DoorSlot entry, IReadOnlyList<DoorSlot> doors,
                                      IReadOnlyList<Vec2> enemySpawns,
                                      IReadOnlyList<(StampKind, int, int, bool)> stamps, bool round = false)
        {
            int pc = g.ColumnOf(playerSpawn.X), pr = g.RowOf(playerSpawn.Y);
            if (!g.Connected(pc, pr)) return "the open floor is not all reachable from the player spawn";
            if (!g.CorridorsWide()) return "a corridor is narrower than two cells";
            if (!g.NoDeadEnds()) return "an open cell is a dead end";

            for (int dr = -1; dr <= 1; dr++)
                for (int dc = -1; dc <= 1; dc++)
                    if (!g.IsOpen(pc + dc, pr + dr)) return "the spawn ring is blocked";

            foreach (var (c, r) in FrontCells(g, entry))
                if (!g.IsOpen(c, r) && (!round || g.IsFloor(c, r))) return "the entry's front is blocked";
            foreach (DoorSlot slot in doors)
                foreach (var (c, r) in FrontCells(g, slot))
                    if (!g.IsOpen(c, r) && (!round || g.IsFloor(c, r))) return "a door's front is blocked";
            // Recess footprints, the entry's included, overlap neither each other nor any floor cell.
            for (int i = -1; i < doors.Count; i++)
            {
                Box box = (i < 0 ? entry : doors[i]).RecessFootprint;
                for (int j = i + 1; j < doors.Count; j++)
                    if (Overlap(box, doors[j].RecessFootprint)) return "two rift bays' recesses overlap";
                for (int r = 0; r < g.Rows; r++)
                    for (int c = 0; c < g.Columns; c++)
                        if (g.IsFloor(c, r) && Overlap(box, Box.FromCentre(
                                g.Centre(c, r), new Vec2(RoomGrid.CellSize, RoomGrid.CellSize))))
                            return "a rift bay's recess reaches the floor";
            }
            foreach ((StampKind kind, int wc, int wr, bool bulk) in stamps)
                if (!RoomStamps.Clear(g, (kind, wc, wr, bulk)))
                    return $"a {kind} lacks its 4 m of clear floor";
            // Exit count is checked after the geometry, so a room with a bad front reports that
            // reason first.
            if (doors.Count is < 1 or > 3) return $"{doors.Count} exit slots, not 1 to {3}";
            if (enemySpawns.Count < 4) return $"only {enemySpawns.Count} enemy spawns";

            return null;
        }
    }
}
