// Stands in for the Unity engine: TextCore font assets as tables of characters and glyphs.
using System.Collections.Generic;

namespace UnityEngine.TextCore
{
    /// <summary>
    /// Holds only point size and cap line, unlike Unity's FaceInfo, which also carries line height,
    /// ascent, descent and other face metrics.
    /// </summary>
    public struct FaceInfo
    {
        public float pointSize { get; set; }
        public float capLine { get; set; }
    }

    public struct GlyphRect
    {
        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }

    public struct GlyphMetrics
    {
        public float width { get; set; }
        public float height { get; set; }
        public float horizontalBearingX { get; set; }
        public float horizontalBearingY { get; set; }
        public float horizontalAdvance { get; set; }
    }

    public class Glyph
    {
        public uint index { get; set; }
        public GlyphMetrics metrics { get; set; }
        public GlyphRect glyphRect { get; set; }
    }
}

namespace UnityEngine.TextCore.Text
{
    public class TextElement
    {
        public uint unicode { get; set; }
        public uint glyphIndex { get; set; }
    }

    public class Character : TextElement { }

    public class FontAsset : ScriptableObject
    {
        public FaceInfo faceInfo { get; set; }
        public int atlasPadding { get; set; }
        public Texture2D atlasTexture { get; set; }
        public List<Glyph> glyphTable { get; set; } = new();
        public List<Character> characterTable { get; set; } = new();
    }
}
