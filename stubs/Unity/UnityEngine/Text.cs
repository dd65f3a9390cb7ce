// Stands in for the Unity engine: 3D text, immediate-mode GUI and mesh drawing; text is kept, nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    [RequireComponent(typeof(MeshRenderer))]
    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class GUIContent
    {
        public GUIContent(string text) { this.text = text; }

        /// <summary>
        /// Unity keeps one shared instance. Here each read builds a new one, so changing its text
        /// affects nothing else.
        /// </summary>
        public static GUIContent none => new("");
        public string text { get; set; } = "";
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            alignment = other.alignment;
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
        }

        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }

        /// A size from the text's line count and longest line at a plain character width.
        public Vector2 CalcSize(GUIContent content)
        {
            var size = fontSize > 0 ? fontSize : 13;
            var lines = (content?.text ?? "").Split('\n');
            var longest = 0;
            foreach (var line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(longest * size * 0.6f + 8f, lines.Length * size * 1.25f + 6f);
        }
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new() { alignment = TextAnchor.UpperCenter, wordWrap = true };
    }

    /// Immediate-mode GUI: what OnGUI draws this frame is kept as text (EngineHost.GuiText).
    public static class GUI
    {
        static GUISkin _skin;
        internal static readonly List<string> Drawn = new();

        public static int depth { get; set; }
        public static GUISkin skin { get => _skin ??= ScriptableObject.CreateInstance<GUISkin>(); set => _skin = value; }

        public static void Label(Rect position, string text) => Drawn.Add(text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Drawn.Add(content?.text);
        public static void DrawTexture(Rect position, Texture image) { }
    }

    public static class Graphics
    {
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, bool castShadows, bool receiveShadows) { }
    }

    /// Nothing is rendered here, so a screenshot is a black image of the screen's size, written as PNG.
    public static class ScreenCapture
    {
        /// <summary>
        /// The file is written synchronously during this call, whereas Unity saves the screenshot
        /// only at the end of the frame.
        /// </summary>
        public static void CaptureScreenshot(string filename)
        {
            int w = Screen.width, h = Screen.height;
            using var file = File.Create(filename);
            file.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            WriteInt(header, 0, w);
            WriteInt(header, 4, h);
            header[8] = 8;
            header[9] = 2;
            Chunk(file, "IHDR", header);
            using var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            {
                var row = new byte[1 + w * 3];
                for (var y = 0; y < h; y++) z.Write(row);
            }
            Chunk(file, "IDAT", raw.ToArray());
            Chunk(file, "IEND", Array.Empty<byte>());
        }

        static void WriteInt(byte[] b, int at, int v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            WriteInt(head, 0, data.Length);
            for (var i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
            s.Write(head);
            s.Write(data);
            var crc = 0xFFFFFFFFu;
            void Add(byte b)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            for (var i = 4; i < 8; i++) Add(head[i]);
            foreach (var b in data) Add(b);
            var tail = new byte[4];
            WriteInt(tail, 0, (int)~crc);
            s.Write(tail);
        }
    }
}
