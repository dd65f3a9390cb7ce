// Stands in for the Unity engine: textures that keep their pixels; nothing is drawn.
using System;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4, RGBAHalf = 17 }

    public class Texture : Object
    {
        protected int _width;
        protected int _height;

        public int width => _width;
        public int height => _height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapModeU { get; set; } = TextureWrapMode.Repeat;
        public TextureWrapMode wrapModeV { get; set; } = TextureWrapMode.Repeat;

        public TextureWrapMode wrapMode
        {
            get => wrapModeU;
            set { wrapModeU = value; wrapModeV = value; }
        }
    }

    public class Texture2D : Texture
    {
        static Texture2D _white, _black;

        Color[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        /// <summary>
        /// The format, mip chain and linear flags are ignored. Pixels are always held as one Color
        /// array with no mip levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            _width = width;
            _height = height;
            _pixels = new Color[Math.Max(0, width * height)];
        }

        public static Texture2D whiteTexture => _white ??= Solid("UnityWhite", Color.white);
        public static Texture2D blackTexture => _black ??= Solid("UnityBlack", Color.black);

        static Texture2D Solid(string name, Color color)
        {
            var t = new Texture2D(4, 4) { name = name };
            for (var i = 0; i < t._pixels.Length; i++) t._pixels[i] = color;
            return t;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= _width || y >= _height) return;
            _pixels[y * _width + x] = color;
        }

        public Color[] GetPixels() => (Color[])_pixels.Clone();

        public void SetPixels(Color[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));

        public void SetPixels32(Color32[] colors)
        {
            for (var i = 0; i < Math.Min(colors.Length, _pixels.Length); i++) _pixels[i] = colors[i];
        }

        /// Raw texel data as RGBA32 bytes, the one format it is given in.
        public void SetPixelData<T>(T[] data, int mipLevel) where T : struct
        {
            // mipLevel is ignored, and the bytes always go to the single pixel array.
            var bytes = MemoryMarshal.AsBytes(data.AsSpan());
            for (var i = 0; i < _pixels.Length && (i + 1) * 4 <= bytes.Length; i++)
                _pixels[i] = new Color32(bytes[i * 4], bytes[i * 4 + 1], bytes[i * 4 + 2], bytes[i * 4 + 3]);
        }

        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        internal override Object CloneStandalone()
        {
            var copy = (Texture2D)base.CloneStandalone();
            copy._pixels = (Color[])_pixels.Clone();
            return copy;
        }
    }

    public sealed class Sprite : Object
    {
    }

    public class Font : Object
    {
        public Font(string name) { this.name = name; }

        public Material material { get; set; } = new(Shader.Find("GUI/Text Shader")) { name = "Font Material" };
    }
}
