// Stands in for the Unity engine: the Universal Render Pipeline's settings as sinks; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None, SubpixelMorphologicalAntiAliasing }
    public enum AntialiasingQuality { High }
    public enum SoftShadowQuality { UsePipelineSettings, Low, Medium }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        [SerializeField] ScriptableRendererData[] m_RendererDataList = new ScriptableRendererData[1];
        [SerializeField] bool m_SoftShadowsSupported = true;
        [SerializeField] SoftShadowQuality m_SoftShadowQuality = SoftShadowQuality.Medium;

        public ScriptableRendererData[] rendererDataList => m_RendererDataList;
        public int msaaSampleCount { get; set; } = 1;
        public float renderScale { get; set; } = 1f;
        public int shadowCascadeCount { get; set; } = 4;
        public float shadowDistance { get; set; } = 50f;
        public int mainLightShadowmapResolution { get; set; } = 2048;
        public int additionalLightsShadowmapResolution { get; set; } = 2048;
    }

    public class ScriptableRendererData : ScriptableObject
    {
        [SerializeField] List<ScriptableRendererFeature> m_RendererFeatures = new();

        public List<ScriptableRendererFeature> rendererFeatures => m_RendererFeatures;

        /// <summary>
        /// This does nothing here; in URP it makes the renderer rebuild its passes from the changed
        /// data.
        /// </summary>
        public void SetDirty() { }
    }

    public abstract class ScriptableRendererFeature : ScriptableObject, IDisposable
    {
        [SerializeField] bool m_Active = true;

        public bool isActive => m_Active;

        public void SetActive(bool active) => m_Active = active;

        public void Dispose() { }
    }

    [Serializable]
    public class ScreenSpaceAmbientOcclusionSettings
    {
        [SerializeField] internal bool Downsample;
    }

    public class ScreenSpaceAmbientOcclusion : ScriptableRendererFeature
    {
        [SerializeField] ScreenSpaceAmbientOcclusionSettings m_Settings = new();
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public bool stopNaN { get; set; }
        public LayerMask volumeLayerMask { get; set; }
    }

    public class UniversalAdditionalLightData : MonoBehaviour
    {
        public bool usePipelineSettings { get; set; } = true;
    }

    public static class CameraExtensions
    {
        /// The camera's URP data component, added on first use as the pipeline does.
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.TryGetComponent(out UniversalAdditionalCameraData data) ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}
