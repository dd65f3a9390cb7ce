using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Conflux.Presentation;

/// <summary>
/// Rows × columns quad grid on one mesh, used as the ribbon renderer for chain effects. Vertices are given in world
/// space and re-expressed on the object's own frame when drawn, with exact bounds so frustum culling works.
/// </summary>
internal sealed class EffectRibbon : MonoBehaviour
{
    #region State

    private Mesh _mesh;
    private MeshRenderer _renderer;
    private Material _material;
    private Vector3[] _vertices;
    private Color[] _colours;
    private int _rows;
    private int _columns;
    private ChainEffectPool _pool;
    private Func<float, bool> _step;
    private float _born;

    /// <summary>A quad grid with its own mesh, material and renderer, parented under <paramref name="parent"/>.</summary>
    public static EffectRibbon Create(Transform parent, string name, int rows, int columns)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        // The layer is copied so layer-based camera culling treats the ribbon like its parent.
        if (parent != null)
            go.layer = parent.gameObject.layer;
        EffectRibbon ribbon = go.AddComponent<EffectRibbon>();
        ribbon.Build(rows, columns);
        return ribbon;
    }

    #endregion

    #region Lifecycle

    /// <summary>One cycle: the per-frame step runs from this LateUpdate, and when it reports the cycle finished
    /// the ribbon goes home to its pool.</summary>
    public void Play(ChainEffectPool pool, Func<float, bool> step)
    {
        _pool = pool;
        _step = step;
        _born = Time.time;
        // This resets any queue set by SetRenderQueue during an earlier cycle of a pooled ribbon.
        _material.renderQueue = (int)RenderQueue.Transparent;
        // The ribbon stays hidden until the first Draw, so last cycle's mesh is never shown.
        Visible = false;
        gameObject.SetActive(true);
    }

    private void LateUpdate()
    {
        // The step returns true to keep running. A false result ends the cycle, and clearing _step
        // stops the ribbon from being returned to the pool twice.
        if (_step == null || _step(Time.time - _born))
            return;
        _step = null;
        _pool.Return(this, _rows, _columns);
    }

    #endregion

    #region Drawing API

    private void Build(int rows, int columns)
    {
        _rows = rows;
        _columns = columns;
        _vertices = new Vector3[rows * columns];
        _colours = new Color[_vertices.Length];
        // With fewer than 2 rows or columns this array is empty and the mesh draws nothing.
        int[] triangles = new int[(rows - 1) * (columns - 1) * 6];
        int at = 0;
        for (int r = 0; r + 1 < rows; r++)
            for (int c = 0; c + 1 < columns; c++)
            {
                // Vertices are row-major, so i1 is the same column one row down. For example, with
                // 4 columns, i = 5 gives i1 = 9.
                int i = r * columns + c;
                int i1 = i + columns;
                triangles[at++] = i;  triangles[at++] = i + 1; triangles[at++] = i1;
                triangles[at++] = i + 1; triangles[at++] = i1 + 1; triangles[at++] = i1;
            }
        _mesh = new Mesh { name = gameObject.name };
        // The vertices are rewritten on every Draw.
        _mesh.MarkDynamic();
        _mesh.vertices = _vertices;
        _mesh.triangles = triangles;
        gameObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
        _material = new Material(Shader.Find("Conflux/ParticleTex"));
        _material.SetFloat("_SoftFade", 0);
        _renderer = gameObject.AddComponent<MeshRenderer>();
        _renderer.sharedMaterial = _material;
        _renderer.shadowCastingMode = ShadowCastingMode.Off;
        _renderer.receiveShadows = false;
    }

    public void SetRenderQueue(int queue) => _material.renderQueue = queue;
    /// <summary>
    /// The values 1 and 10 are BlendMode.One (additive) and BlendMode.OneMinusSrcAlpha (alpha
    /// blend).
    /// </summary>
    public void SetAdditive(bool additive) => _material.SetFloat("_DstBlend", additive ? 1 : 10);
    public bool Visible { set => _renderer.enabled = value; }

    /// <summary>One vertex, in WORLD space; <see cref="Draw"/> re-expresses it on the mesh's own frame.</summary>
    public void Set(int row, int column, Vector3 position, Color colour)
    {
        int i = row * _columns + column;
        _vertices[i] = position;
        _colours[i] = colour;
    }

    /// <summary>Submit the rows × columns vertices: re-express the world positions on the mesh's own frame,
    /// colour vertex data, exact AABB in local space, visible.</summary>
    public void Draw()
    {
        Matrix4x4 toLocal = transform.worldToLocalMatrix;
        // Draw overwrites _vertices with local positions, so every vertex must be Set again before
        // the next Draw, or it gets transformed twice. Seeding min and max from vertex 0 needs at
        // least one vertex.
        Vector3 min = toLocal.MultiplyPoint3x4(_vertices[0]), max = min;
        for (int i = 0; i < _vertices.Length; i++)
        {
            Vector3 local = toLocal.MultiplyPoint3x4(_vertices[i]);
            _vertices[i] = local;
            min = Vector3.Min(min, local);
            max = Vector3.Max(max, local);
        }
        // Bounds are not recalculated here because the exact box is already known from the loop
        // and is assigned below.
        _mesh.SetVertices(_vertices, 0, _vertices.Length, MeshUpdateFlags.DontRecalculateBounds);
        _mesh.SetColors(_colours);
        _mesh.bounds = new Bounds((min + max) * 0.5f, max - min);
        Visible = true;
    }

    #endregion

    private void OnDestroy()
    {
        // Destroy is not allowed outside play mode, so DestroyImmediate is used there.
        if (Application.isPlaying) { Destroy(_mesh); Destroy(_material); }
        else { DestroyImmediate(_mesh); DestroyImmediate(_material); }
    }
}
