namespace Conflux.Sim;

/// <summary>A straight run of wall, for the renderer to draw as one piece of masonry.</summary>
public readonly struct WallRun
{
    /// <summary>
    /// Column and Row name the run's first cell; Length counts cells.
    /// </summary>
    public readonly WallSide Side;
    /// <summary>Its first cell's column.</summary>
    public readonly int Column;
    /// <summary>Its first cell's row.</summary>
    public readonly int Row;
    /// <summary>The run's extent in cells.</summary>
    public readonly int Length;

    internal WallRun(WallSide side, int column, int row, int length)
    {
        Side = side;
        Column = column;
        Row = row;
        Length = length;
    }
}
