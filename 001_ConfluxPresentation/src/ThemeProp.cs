using System;

namespace Conflux.Presentation
{
    /// <summary>
    /// One small decoration a theme may set along a wall run, in a corner or on the floor: the
    /// piece itself, chosen by the dressing slot's variant.
    /// </summary>
    [Serializable]
    public struct ThemeProp
    {
        public ThemePiece Piece;
    }
}
