namespace Conflux.Sim;

// A repeat of DressingKind (DressingKind.cs holds the copy that the callers use): kept out of the build.
#if false
/// <summary>The kinds of dressing a room can show.</summary>
public enum DressingKind { Candle, Chain, RubbleRib, RubbleChoke, Alcove, Braziers, BossGlyph }
#endif

/// <summary>One piece of set dressing: where it stands, how long it is along the wall,
/// which wall it belongs to and which stamp (if any) it grew out of.</summary>
public readonly struct DressingSlot
{
    /// <summary>
    /// Several kinds may be placed along one wall; Length is the room left for the piece there.
    /// </summary>
    public readonly DressingKind Kind;
    /// <summary>World position of the piece's centre.</summary>
    public readonly Vec2 Position;
    /// <summary>Unit vector along the wall the piece belongs to.</summary>
    public readonly Vec2 Direction;
    /// <summary>How much room the piece has along the wall.</summary>
    public readonly SimScalar Length;
    public readonly WallSide Side;
    /// <summary>
    /// The stamp this piece grew out of, if any.
    /// </summary>
    public readonly StampKind Stamp;
    /// <summary>Which of the kind's members this dressing is.</summary>
    public readonly int Variant;

    internal DressingSlot(
        DressingKind kind, Vec2 position, Vec2 direction, SimScalar length, WallSide side, StampKind stamp,
        int variant)
    {
        Kind = kind;
        Position = position;
        Direction = direction;
        Length = length;
        Side = side;
        Stamp = stamp;
        Variant = variant;
    }
}
