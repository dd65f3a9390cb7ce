// Stands in for the Unity engine: render pipeline settings and volumes as sinks; nothing is drawn.
using System;
using System.Linq;

namespace UnityEngine.Rendering
{
    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline ?? defaultRenderPipeline;
    }

    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        /// The engine renders each enabled camera once a frame, in depth order; here only the
        /// callbacks around that happen.
        internal static void RenderCameras()
        {
            if (beginCameraRendering == null && endCameraRendering == null) return;
            var cameras = Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray();
            foreach (var camera in cameras)
            {
                try
                {
                    beginCameraRendering?.Invoke(default, camera);
                    endCameraRendering?.Invoke(default, camera);
                }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    public sealed class VolumeProfile : ScriptableObject { }

    public class Volume : Behaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public VolumeProfile sharedProfile { get; set; }
    }
}
