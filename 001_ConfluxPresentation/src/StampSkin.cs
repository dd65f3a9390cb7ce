using System;

namespace Conflux.Presentation
{
    /// <summary>
    /// The piece a theme dresses one obstacle stamp kind in. A default skin is unauthored, and
    /// the stamp then stands undressed.
    /// </summary>
    [Serializable]
    public struct StampSkin
    {
        public ThemePiece Piece;

        public bool IsSet => Piece.IsSet;
    }
}
