// Stands in for the Unity engine: renderers and mesh holders that keep what is set; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Object, ForceNoMotion }

    public class Renderer : Component
    {
        Material[] _materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) sharedMaterials = new[] { value };
                else _materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])(value ?? Array.Empty<Material>()).Clone();
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(_materials);
        }

        public void SetSharedMaterials(List<Material> materials) => sharedMaterials = materials.ToArray();

        // Property blocks only feed drawing, which nothing does here, so none is kept.
        public void GetPropertyBlock(MaterialPropertyBlock properties) { }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) { }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) { }

        internal virtual Bounds LocalBounds => default;

        public Bounds localBounds => LocalBounds;

        internal virtual bool WorldSpace => false;

        /// The local bounds carried to world space by the transform.
        public Bounds bounds
        {
            get
            {
                var local = LocalBounds;
                if (WorldSpace) return local;
                var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (var i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds => TryGetComponent(out MeshFilter filter) && filter.sharedMesh != null ? filter.sharedMesh.bounds : default;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();

        internal override Bounds LocalBounds => sharedMesh != null ? sharedMesh.bounds : default;

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        /// <summary>
        /// Unity poses the vertices by the bones and blend shapes. This stub ignores bones and
        /// copies the shared mesh as it is, scaled by the lossy scale only when useScale is set. Of
        /// the mesh data it copies only vertices, normals, colours, the first UV set and the
        /// submesh triangles.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            mesh.Clear();
            if (sharedMesh == null) return;
            var vertices = sharedMesh.vertices;
            if (useScale)
            {
                var s = transform.lossyScale;
                for (var i = 0; i < vertices.Length; i++) vertices[i] = Vector3.Scale(vertices[i], s);
            }
            mesh.vertices = vertices;
            mesh.normals = sharedMesh.normals;
            mesh.colors = sharedMesh.colors;
            mesh.uv = sharedMesh.uv;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (var i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetTriangles(sharedMesh.GetTriangles(i), i);
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        internal virtual Bounds LocalShape => new(Vector3.zero, Vector3.one);

        /// Casts the ray against the collider's shape box in its local space; the one caller casts
        /// without a distance limit.
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            // Unlike Unity, hitInfo stays default, with no point, distance or collider.
            // maxDistance is ignored, and a plain Collider is tested as a unit box at its local
            // origin.
            hitInfo = default;
            if (!enabled || !gameObject.activeInHierarchy) return false;
            var toLocal = transform.worldToLocalMatrix;
            return LocalShape.IntersectRay(new Ray(toLocal.MultiplyPoint3x4(ray.origin), toLocal.MultiplyVector(ray.direction)), out _);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalShape => new(center, size);
    }
}
