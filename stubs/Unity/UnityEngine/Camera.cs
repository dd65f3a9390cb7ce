// Stands in for the Unity engine: cameras with real projection arithmetic, lights and render textures; nothing is drawn.
using System;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Directional, Point }
    public enum LightShadows { None }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { sRGB }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Rect rect { get; set; } = new(0f, 0f, 1f, 1f);
        public Color backgroundColor { get; set; } = new(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool allowMSAA { get; set; } = true;

        /// The first enabled camera tagged MainCamera.
        public static Camera main
        {
            get
            {
                foreach (var o in Registry.Live(typeof(Camera), false))
                    if (o is Camera c && c.enabled && c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                return new Rect(rect.x * w, rect.y * h, rect.width * w, rect.height * h);
            }
        }

        public float aspect
        {
            get
            {
                var r = pixelRect;
                return r.height > 0f ? r.width / r.height : 1f;
            }
        }

        float TanHalf => MathF.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            var z = local.z == 0f ? 1e-6f : local.z;
            return new Vector3(local.x / (z * TanHalf * aspect) * 0.5f + 0.5f, local.y / (z * TanHalf) * 0.5f + 0.5f, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            var r = pixelRect;
            return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z);
        }

        /// A ray from the near plane through the screen point.
        public Ray ScreenPointToRay(Vector3 position)
        {
            var r = pixelRect;
            var x = ((position.x - r.x) / r.width * 2f - 1f) * TanHalf * aspect;
            var y = ((position.y - r.y) / r.height * 2f - 1f) * TanHalf;
            var through = transform.rotation * new Vector3(x, y, 1f);
            return new Ray(transform.position + through * nearClipPlane, through);
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
    }

    public class RenderTexture : Texture
    {
        /// <summary>
        /// The depth, format and readWrite arguments are ignored in this stub, while Unity applies
        /// them to the texture it describes.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            _width = width;
            _height = height;
        }

        /// <summary>
        /// Create always returns true and Release does nothing in this stub; in Unity they allocate
        /// and free the texture's GPU memory.
        /// </summary>
        public bool Create() => true;
        public void Release() { }
    }
}
