// Stands in for the Unity engine: rendering enums that the code sets on its sinks.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum IndexFormat { UInt16, UInt32 }

    public enum BlendMode { OneMinusSrcAlpha = 10 }

    public enum RenderQueue { Transparent = 3000 }
}
