/*
 * Builds a full-screen parallax backdrop and a RoomFoundation under the component's transform and
 * feeds the backdrop's shader. Every public entry first runs EnsureBody, which recreates the child
 * object, quad mesh, material copy and renderer together if any is missing, then writes textures,
 * anchor, half size and exposure into that material copy. EnsureFoundation must come after
 * EnsureBody because the foundation is parented to the body. Room layouts load theme textures from
 * Resources, while practice layouts and the courtyard use fixed valley or assigned textures;
 * Sample sets the shader time, and enable, disable and destroy toggle or release what was built.
 */
namespace Conflux.Presentation
{
    using Conflux.Sim;
    using UnityEngine;
    using UnityEngine.Rendering;

    [ExecuteAlways, DisallowMultipleComponent]
    public sealed class RoomBackdrop : MonoBehaviour
    {
        private GameObject _body;
        private Mesh _mesh;
        private Material _material;
        private MeshRenderer _renderer;
        private RoomFoundation _foundation;

        [SerializeField] private Texture2D _courtyardFar;
        [SerializeField] private Texture2D _courtyardNear;

        private const float CourtyardExposure = 1.05f;

        /// <summary>
        /// True for the backdrop's own renderer or any renderer the foundation reports as its own.
        /// </summary>
        public bool Owns(Renderer renderer) { return renderer == _renderer || (_foundation?.Owns(renderer) ?? false); }

        public void Apply(RoomLayout layout)
        {
            ApplyLayout(layout, false);
        }

        public void ApplyPractice(RoomLayout layout)
        {
            ApplyLayout(layout, true);
        }

        private void ApplyLayout(RoomLayout layout, bool practice)
        {
            EnsureBody();
            // Textures are looked up by name, e.g. theme Forge loads "RoomBackdrops/Forge-far" and
            // "RoomBackdrops/Forge-near".
            var farId = practice ? "ValleyFar" : layout.Theme + "-far";
            var nearId = practice ? "ValleyNear" : layout.Theme + "-near";
            _material.SetTexture("_FarTex", Resources.Load<Texture2D>("RoomBackdrops/" + farId));
            _material.SetTexture("_NearTex", Resources.Load<Texture2D>("RoomBackdrops/" + nearId));
            _material.SetVector("_AnchorWS", transform.position);
            // Half extents: columns and rows times cell size, halved in SimScalar before
            // converting to float.
            var half = new Vector4((float)((SimScalar)layout.Grid.Columns * RoomGrid.CellSize * SimScalar.Half),
                (float)((SimScalar)layout.Grid.Rows * RoomGrid.CellSize * SimScalar.Half), 0f, 0f);
            _material.SetVector("_RoomHalfSize", half);
            var exposure = layout.Theme == RoomTheme.Sanctum ? 1.15f : 1.6f;
            _material.SetFloat("_Exposure", practice ? CourtyardExposure : exposure);
            // Reset on every apply, so a time left by an earlier Sample call never carries into a
            // new layout.
            _material.SetFloat("_SampleTime", -1f);
            // Follows the component's current state, so applying while disabled keeps the backdrop
            // hidden until OnEnable.
            _renderer.enabled = isActiveAndEnabled;
            EnsureFoundation();
            _foundation.Apply(layout);
            _foundation.SetVisible(isActiveAndEnabled);
        }

        public void ConfigureCourtyard(Texture2D far, Texture2D near)
        {
            // Kept in the serialized fields so OnEnable can rebuild the courtyard when the
            // component is enabled again.
            _courtyardFar = far;
            _courtyardNear = near;
            EnsureBody();
            _material.SetTexture("_FarTex", far);
            _material.SetTexture("_NearTex", near);
            _material.SetVector("_AnchorWS", transform.position);
            _material.SetVector("_RoomHalfSize", new Vector4(11f, 9f, 0f, 0f));
            _material.SetFloat("_Exposure", CourtyardExposure);
            _material.SetFloat("_SampleTime", -1f);
            EnsureFoundation();
            _foundation.ApplyCourtyard(new Vector2(10.4f, 8.3f));
        }

        private void EnsureBody()
        {
            // One missing piece rebuilds all of them; the old foundation is disposed first because
            // it hangs off the old body.
            if (_body == null || _mesh == null || _material == null || _renderer == null)
            {
                _foundation?.Dispose();
                _foundation = null;
                Release(_body);
                Release(_mesh);
                Release(_material);
                _body = new GameObject("Room parallax backdrop") { hideFlags = HideFlags.DontSave };
                _body.transform.SetParent(transform, false);
                _mesh = new Mesh
                {
                    name = "Backdrop screen",
                    hideFlags = HideFlags.DontSave,
                };
                _mesh.vertices = new[]
                {
                    new Vector3(-1f, -1f, 0f),
                    new Vector3(-1f, 1f, 0f),
                    new Vector3(1f, 1f, 0f),
                    new Vector3(1f, -1f, 0f),
                };
                _mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                // Unity must not cull the object from its small input rectangle.
                _mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 100000f);
                _body.AddComponent<MeshFilter>().sharedMesh = _mesh;
                // A copy of the Resources material, so per-room SetTexture and SetVector calls
                // never change the shared asset.
                _material = new Material(Resources.Load<Material>("RoomBackdrop")) { name = "Room parallax", hideFlags = HideFlags.DontSave };
                _renderer = _body.AddComponent<MeshRenderer>();
                _renderer.sharedMaterial = _material;
                _renderer.shadowCastingMode = ShadowCastingMode.Off;
                _renderer.receiveShadows = false;
                _renderer.lightProbeUsage = LightProbeUsage.Off;
                _renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                _renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            }
        }

        private void EnsureFoundation()
        {
            // A live foundation is kept; a dead one is disposed and replaced under the current
            // body.
            if (_foundation != null && _foundation.IsAlive)
            {
                return;
            }
            _foundation?.Dispose();
            _foundation = new RoomFoundation(_body.transform);
        }

        public void Sample(float seconds)
        {
            if (_material != null)
            {
                _material.SetFloat("_SampleTime", seconds);
            }
        }

        private void OnEnable()
        {
            // Runs in the editor too because of ExecuteAlways, restoring a configured courtyard
            // before showing it.
            if (_courtyardFar != null)
            {
                ConfigureCourtyard(_courtyardFar, _courtyardNear);
            }
            if (_renderer != null)
            {
                _renderer.enabled = true;
            }
            _foundation?.SetVisible(true);
        }

        private void OnDisable()
        {
            if (_renderer != null)
            {
                _renderer.enabled = false;
            }
            _foundation?.SetVisible(false);
        }

        private void OnDestroy()
        {
            _foundation?.Dispose();
            Release(_body);
            Release(_material);
            Release(_mesh);
        }

        private static void Release(Object value)
        {
            if (value == null)
            {
                return;
            }
            // Destroy is for play mode; edit mode needs DestroyImmediate.
            if (Application.isPlaying)
            {
                Destroy(value);
            }
            else
            {
                DestroyImmediate(value);
            }
        }
    }
}
