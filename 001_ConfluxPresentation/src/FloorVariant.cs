using System;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// A floor tile a theme mixes in to break up its plain floor, and how often it is drawn
    /// against the mix's other variants.
    /// </summary>
    [Serializable]
    public struct FloorVariant
    {
        public ThemePiece Piece;
        [Min(0)] public int Weight;
    }
}
