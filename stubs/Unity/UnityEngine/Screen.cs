// Stands in for the Unity engine: the screen, display settings and system information.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, Windowed }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public static class Screen
    {
        static readonly Resolution[] _resolutions =
        {
            Make(1280, 720), Make(1600, 900), Make(1920, 1080), Make(2560, 1440),
        };

        static Resolution Make(int w, int h) => new() { width = w, height = h };

        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.Windowed;

        public static Resolution currentResolution => Make(width, height);
        public static Resolution[] resolutions => (Resolution[])_resolutions.Clone();
        public static Rect safeArea => new(0f, 0f, width, height);
        public static Rect[] cutouts => Array.Empty<Rect>();

        /// <summary>
        /// The new size takes effect at once, whereas Unity applies a resolution switch only when
        /// the current frame ends.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            Screen.width = Math.Max(1, width);
            Screen.height = Math.Max(1, height);
            fullScreenMode = fullscreenMode;
        }

    }

    public static class QualitySettings
    {
        public static RenderPipelineAsset renderPipeline { get; set; }
        public static int vSyncCount { get; set; } = 1;
    }

    public enum CursorMode { Auto }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }

    public static class SystemInfo
    {
        public static string graphicsDeviceName => "Stand-in (no rendering)";
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static string processorType => Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
        /// <summary>
        /// This is a fixed true for every format, where Unity answers from the graphics hardware.
        /// </summary>
        public static bool SupportsTextureFormat(TextureFormat format) => true;
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Held only in memory, not the system clipboard as in Unity.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public struct LayerMask
    {
        static readonly string[] _names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        public static int NameToLayer(string layerName) => Array.IndexOf(_names, layerName) is var i && i >= 0 && layerName != "" ? i : -1;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4 }
}
