namespace Conflux.Sim;

/// <summary>Where the sandbox puts what it spawns.</summary>
/// <remarks>Generation is the single room generator rather than a copy of it, so a practice
/// room has the same cells and walls as the game's rooms.</remarks>
public static class PracticeArena
{
    /// <summary>Tries seeds from <see cref="Tuning.PracticeRoomSeed"/> upward and returns the
    /// first practice room that fits.</summary>
    public static RoomLayout Build()
    {
        // Gives up after 256 seeds, so a bad base seed fails loudly instead of looping forever.
        for (int offset = 0; offset < 256; offset++)
        {
            RoomLayout? layout = RoomGen.BuildPractice(Tuning.PracticeRoomSeed + offset);
            // The generator may return null for a seed; that seed is skipped like one that does
            // not fit.
            if (layout != null && Fits(layout)) return layout;
        }
        throw new System.InvalidOperationException(
            $"no practice arena fits from seed {Tuning.PracticeRoomSeed}; move Tuning.PracticeRoomSeed");
    }

    /// <summary>The sandbox as one shape: the room's walls with every prop added as a wall.</summary>
    public static RoomShape ShapeOf(RoomLayout layout)
    {
        // Copies the room's walls so adding the props leaves the layout's own shape untouched.
        var boxes = new System.Collections.Generic.List<Box>(layout.Shape.Walls);
        boxes.AddRange(PropBoxes(layout));
        // The outer count stays the room's, so the prop boxes sit after the outer walls as inner
        // walls.
        return new RoomShape(boxes.ToArray(), null, null, layout.Shape.OuterCount);
    }

    /// <summary>The room's middle: where the dummy ring is centred.</summary>
    public static Vec2 RingCentre(RoomLayout layout)
    {
        // The ring's X is the floor's midpoint; its Y is measured up from the prop row rather than
        // the floor.
        FloorBounds(layout.Grid, out SimScalar minX, out SimScalar maxX, out _, out SimScalar maxY);
        return new Vec2(
            (minX + maxX) * SimScalar.Half,
            PropRow(layout) + Tuning.PracticeRingToProps + Tuning.PracticeRingMax);
    }

    /// <summary>Where a spawned dummy stands: in a row across the middle, so it is shot from
    /// the same direction one at a time.</summary>
    public static Vec2 Dummy(RoomLayout layout, int index) =>
        RingCentre(layout) + new Vec2(
            (SimScalar)(index - 1) * Tuning.PracticeDummySpacing,
            SimScalar.Zero);

    /// <summary>The portal's door slot: the layout's first door.</summary>
    public static DoorSlot Portal(RoomLayout layout) => layout.Doors[0];

    /// <summary>The portal slot's zone, pushed back against the door's facing.</summary>
    public static Box PortalZone(RoomLayout layout)
    {
        DoorSlot p = Portal(layout);
        // Negating the facing moves the zone away from the way the door faces, into the room.
        Vec2 deeper = p.Facing * -Tuning.PracticeZoneDeeper;
        return new Box(p.Zone.Min + deeper, p.Zone.Max + deeper);
    }

    /// <summary>Where the portal ring stands: on the portal zone's far seam along the door's
    /// facing, pulled back by <paramref name="inset"/>.</summary>
    public static Vec2 PortalRingCentre(RoomLayout layout, SimScalar inset)
    {
        DoorSlot p = Portal(layout);
        Box zone = PortalZone(layout);
        // Takes the farther of the zone's two corners along the facing, whichever side of the door
        // it lies.
        SimScalar seamPos = SimMath.Max(
            Vec2.Dot(zone.Min - p.Position, p.Facing),
            Vec2.Dot(zone.Max - p.Position, p.Facing));
        return p.Position + p.Facing * (seamPos - inset);
    }

    // Prop half-extents, and where enemies appear: two rings round the centre, each with its
    // own angles.
    static readonly Vec2 PedestalHalf = new(SimScalar.Half, SimScalar.Half);
    /// <summary>
    /// Half-extents given as raw fixed-point values.
    /// </summary>
    static readonly Vec2 ShrineHalf = new(SimScalar.FromRaw(3865470464L), SimScalar.FromRaw(2576980480L));
    static readonly Vec2 LeverHalf = new(SimScalar.Half, SimScalar.FromRaw(1503238528L));
    static readonly Vec2 SpawnerHalf = new(SimScalar.FromRaw(2576980480L), SimScalar.FromRaw(2576980480L));
    static readonly Vec2 RackHalf = new(SimScalar.FromRaw(4466765824L), SimScalar.FromRaw(3178275840L));

    static readonly SimScalar SpawnInnerRadius = (SimScalar)9;
    static readonly SimScalar SpawnOuterRadius = (SimScalar)13 + SimScalar.Half;

    static readonly SimScalar[] InnerAngles =
    {
        (SimScalar)18,
        (SimScalar)54,
        (SimScalar)90,
        (SimScalar)126,
        (SimScalar)162,
    };
    static readonly SimScalar[] OuterAngles =
    {
        (SimScalar)30,
        (SimScalar)60,
        (SimScalar)90,
        (SimScalar)120,
        (SimScalar)150,
    };

    /// <summary>The ten spawn points, alternating between the inner and the outer ring.</summary>
    public static System.Collections.Generic.IReadOnlyList<Vec2> EnemySpawns(RoomLayout layout)
    {
        Vec2 c = RingCentre(layout);
        var spawns = new System.Collections.Generic.List<Vec2>(InnerAngles.Length + OuterAngles.Length);
        for (int i = 0; i < InnerAngles.Length; i++)
        {
            // Inner and outer points alternate, so spawn index 0 is inner, 1 outer, and so on.
            spawns.Add(OnArc(c, SpawnInnerRadius, InnerAngles[i]));
            spawns.Add(OnArc(c, SpawnOuterRadius, OuterAngles[i]));
        }
        return spawns;
    }

    static Vec2 OnArc(Vec2 centre, SimScalar radius, SimScalar degrees)
    {
        // Degrees to radians; 90 degrees yields a point straight below the centre.
        SimScalar angle = degrees * (SimMath.Pi / (SimScalar)180);
        // Both terms are negated, so these angles from 0 to 180 place points on the side of
        // decreasing Y.
        return centre + new Vec2(-SimMath.Cos(angle) * radius, -SimMath.Sin(angle) * radius);
    }

    /// <summary>The three prop pedestals, a row along the south row.</summary>
    public static Vec2 Pedestal(RoomLayout layout, int index) =>
        new(RingCentre(layout).X + (index - 1) * Tuning.PracticePedestalSpacing,
            SouthRow(layout));

    /// <summary>The shrine, in the prop row above the first pedestal.</summary>
    public static Vec2 Shrine(RoomLayout layout)
    {
        Vec2 pedestal = Pedestal(layout, 0);
        return new Vec2(pedestal.X, PropRow(layout));
    }

    /// <summary>The spawner, in the prop row above the middle pedestal.</summary>
    public static Vec2 Spawner(RoomLayout layout)
    {
        Vec2 pedestal = Pedestal(layout, 1);
        return new Vec2(pedestal.X, PropRow(layout));
    }

    /// <summary>The lever, in the prop row above the last pedestal.</summary>
    public static Vec2 Lever(RoomLayout layout)
    {
        Vec2 pedestal = Pedestal(layout, 2);
        return new Vec2(pedestal.X, PropRow(layout));
    }

    /// <summary>The rack, in the prop row past the lever.</summary>
    public static Vec2 Rack(RoomLayout layout)
    {
        Vec2 row = Pedestal(layout, 1);
        Vec2 outer = Pedestal(layout, 2);
        // Out past the last pedestal by the same gap the pedestals are from each other.
        return new Vec2(outer.X + (outer.X - row.X), PropRow(layout));
    }

    /// <summary>One row, pushed in from the floor's edge.</summary>
    public static SimScalar SouthRow(RoomLayout layout)
    {
        FloorBounds(layout.Grid, out _, out _, out SimScalar minY, out _);
        // Measured up from the lowest floor edge, so the pedestal row is the lowest prop row.
        return minY + Tuning.PracticeRowInset;
    }

    /// <summary>The props' row, one fixed gap past the pedestal row.</summary>
    public static SimScalar PropRow(RoomLayout layout) =>
        SouthRow(layout) + Tuning.PracticePedestalRowGap;

    /// <summary>A pedestal's own box.</summary>
    public static Box PedestalBox(RoomLayout layout, int index) =>
        Around(Pedestal(layout, index), PedestalHalf);

    public static Box ShrineBox(RoomLayout layout) => Around(Shrine(layout), ShrineHalf);

    public static Box LeverBox(RoomLayout layout) => Around(Lever(layout), LeverHalf);

    public static Box SpawnerBox(RoomLayout layout) => Around(Spawner(layout), SpawnerHalf);

    public static Box RackBox(RoomLayout layout) => Around(Rack(layout), RackHalf);

    /// <summary>Each pedestal, the shrine, the lever, the spawner and the rack.</summary>
    public static System.Collections.Generic.IReadOnlyList<Box> PropBoxes(RoomLayout layout)
    {
        // Three pedestals plus four props; Fits and ShapeOf both read this order-free list.
        var boxes = new System.Collections.Generic.List<Box>(7);
        for (int i = 0; i < 3; i++)
        {
            boxes.Add(PedestalBox(layout, i));
        }
        boxes.Add(ShrineBox(layout));
        boxes.Add(LeverBox(layout));
        boxes.Add(SpawnerBox(layout));
        boxes.Add(RackBox(layout));
        return boxes;
    }

    static Box Around(Vec2 centre, Vec2 half) => new(centre - half, centre + half);

    /// <summary>Whether the layout has a door, stays within the practice size bounds, and puts
    /// the ring, the dummies and the props on floor with room round them, clear of the player's
    /// spawn and the dummy row.</summary>
    private static bool Fits(RoomLayout layout)
    {
        // Portal reads the first door, so a doorless layout must be rejected first.
        if (layout.Doors.Count == 0) return false;
        var grid = layout.Grid;
        FloorBounds(grid, out SimScalar minX, out SimScalar maxX, out SimScalar minY, out SimScalar maxY);

        // The sandbox's size is Tuning.PracticeRoom*: take the first layout that fits it.
        if (maxX - minX > Tuning.PracticeRoomMaxWidth) return false;
        SimScalar extent = maxY - minY;
        if (extent < Tuning.PracticeRoomMinDepth || extent > Tuning.PracticeRoomMaxDepth) return false;

        // The dummy row and the ring.
        if (maxY - RingCentre(layout).Y < Tuning.PracticeDummyInset) return false;
        Vec2 middle = RingCentre(layout);
        if (!Floor(grid, middle + new Vec2(Tuning.PracticeRingMax, SimScalar.Zero))) return false;
        if (!Floor(grid, middle - new Vec2(Tuning.PracticeRingMax, SimScalar.Zero))) return false;

        for (int i = 0; i < 3; i++)
        {
            Vec2 p = Dummy(layout, i);
            if (!Floor(grid, p)) return false;
            // Checks two units to each side, half the inset above and two units below every dummy.
            if (!Floor(grid, p + new Vec2((SimScalar)2, SimScalar.Zero))) return false;
            if (!Floor(grid, p - new Vec2((SimScalar)2, SimScalar.Zero))) return false;
            if (!Floor(grid, p + new Vec2(SimScalar.Zero, Tuning.PracticeDummyInset * SimScalar.Half))) return false;
            if (!Floor(grid, p - new Vec2(SimScalar.Zero, (SimScalar)2))) return false;
        }

        foreach (Box prop in PropBoxes(layout))
        {
            // Every corner of the prop, with room round it.
            if (!Floor(grid, prop.Min - new Vec2(SimScalar.Half, SimScalar.Half))) return false;
            if (!Floor(grid, prop.Max + new Vec2(SimScalar.Half, SimScalar.Half))) return false;
            if (!Floor(grid, new Vec2(prop.Min.X - SimScalar.Half, prop.Max.Y + SimScalar.Half))) return false;
            if (!Floor(grid, new Vec2(prop.Max.X + SimScalar.Half, prop.Min.Y - SimScalar.Half))) return false;
            Vec2 centre = (prop.Min + prop.Max) * SimScalar.Half;
            SimScalar spawnClearance = (SimScalar)2 + SimScalar.Half;
            // Keeps props at least two and a half units from where the player appears.
            if ((centre - layout.PlayerSpawn).LengthSquared < spawnClearance * spawnClearance) return false;
            // Clear of the dummy ring's band.
            if ((centre - middle).LengthSquared < (Tuning.PracticeDummySpacing + (SimScalar)2) * (Tuning.PracticeDummySpacing + (SimScalar)2)) return false;
        }
        return true;
    }

    static bool Floor(RoomGrid grid, Vec2 p)
    {
        int column = grid.ColumnOf(p.X);
        int row = grid.RowOf(p.Y);
        // Points off the grid count as not floor rather than throwing.
        return column >= 0 && row >= 0 && column < grid.Columns && row < grid.Rows
            && grid.IsFloor(column, row);
    }

    static void FloorBounds(RoomGrid grid,
        out SimScalar minX, out SimScalar maxX, out SimScalar minY, out SimScalar maxY)
    {
        // With no floor cells at all, the bounds stay inverted at the extreme values.
        minX = minY = SimScalar.MaxValue;
        maxX = maxY = SimScalar.MinValue;
        for (int row = 0; row < grid.Rows; row++)
        {
            for (int column = 0; column < grid.Columns; column++)
            {
                if (!grid.IsFloor(column, row)) continue;
                minX = SimMath.Min(minX, grid.X(column));
                // Maximums add a cell size, so the bounds cover whole cells rather than cell
                // corners.
                maxX = SimMath.Max(maxX, grid.X(column) + RoomGrid.CellSize);
                minY = SimMath.Min(minY, grid.Y(row));
                maxY = SimMath.Max(maxY, grid.Y(row) + RoomGrid.CellSize);
            }
        }
    }
}
