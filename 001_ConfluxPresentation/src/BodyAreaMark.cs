using System;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace Conflux.Presentation;

/// <summary>
/// A flat capsule marking a body's area on the ground: a filled mesh and an outline rim,
/// tinted by element and warmed by heat.
/// </summary>
public sealed class BodyAreaMark : IDisposable
{
    public const float FillAlpha = 0.13f;
    private const int CapSegments = 20;
    /// <summary>
    /// The rim is queued one after the fill so that it draws on top.
    /// </summary>
    private const int FillQueue = 2980;
    private static Material _fillMaterial;
    private readonly Transform _root;
    private readonly MeshRenderer _fill;
    private readonly LineRenderer _rim;
    private readonly Mesh _mesh;
    private readonly float _rimWidth;
    /// <summary>
    /// The cap points are reused for every rebuild. 20 segments per half-circle, inclusive at both
    /// ends, gives 42 points.
    /// </summary>
    private readonly Vector3[] _loop = new Vector3[CapSegments * 2 + 2];
    private readonly Vector3[] _linePoints = new Vector3[CapSegments * 2 + 2];
    private readonly MaterialPropertyBlock _block = new();
    private float _radius = -1f, _length = -1f;

    /// <summary>Rim width factor and fill alpha at full heat.</summary>
    public const float HotRimWidth = 1.6f;
    public const float HotFillAlpha = 0.2f;

    public Element Element { get; set; }
    public float Radius => _radius;
    public float Length => _length;
    public Renderer Fill => _fill;
    public LineRenderer Rim => _rim;
    public bool Shown => _fill.enabled;

    /// <summary>Builds the fill and outline under the parent, hidden until drawn.</summary>
    public BodyAreaMark(Transform parent, EffectLibrary library)
    {
        _root = new GameObject("Body area mark").transform;
        _root.SetParent(parent, false);
        // The lift keeps the mark above the ground and out of z-fighting with it.
        _root.localPosition = Vector3.up * 0.042f;
        var fillObject = new GameObject("Body area fill");
        fillObject.transform.SetParent(_root, false);
        _mesh = new Mesh { name = "Body area capsule", hideFlags = HideFlags.DontSave };
        fillObject.AddComponent<MeshFilter>().sharedMesh = _mesh;
        _fill = fillObject.AddComponent<MeshRenderer>();
        _fill.sharedMaterial = FillMaterial();
        _fill.shadowCastingMode = ShadowCastingMode.Off;
        _fill.receiveShadows = false;
        Material rimMaterial = library != null ? library.ArcMaterial : null;
        _rim = ElementalGroundSurface.NewOutline(_root, "Body area outline",
            DangerLook.Queued(rimMaterial, FillQueue + 1));
        _rim.transform.localPosition = Vector3.up * 0.001f;
        _rimWidth = _rim.widthMultiplier;
        Hide();
    }

    /// <summary>One shared danger-line material for every fill.</summary>
    private static Material FillMaterial()
    {
        // The material is cached once per process. If the shader is not found, null is returned
        // and the fill gets no material.
        if (_fillMaterial != null) return _fillMaterial;
        Shader shader = Shader.Find("Conflux/DangerLine");
        if (shader == null) return null;
        _fillMaterial = new Material(shader)
        {
            name = "Body area fill",
            renderQueue = FillQueue,
            hideFlags = HideFlags.DontSave
        };
        return _fillMaterial;
    }

    /// <summary>Frost and fire have their own rims; anything else uses the strike mark colour.</summary>
    public static Color RimColour(Element element) => element switch
    {
        Element.Frost => HazardLook.FrostRim,
        Element.Fire => HazardLook.Lava,
        _ => HazardLook.StrikeMark
    };
    /// <summary>Builds the capsule fill mesh and rim outline. Rebuilt only when its size has
    /// changed, so repeated calls cost no mesh work.</summary>
    public void Size(float radius, float length)
    {
        radius = Mathf.Max(radius, 0.01f);
        length = Mathf.Max(length, 0f);
        // Unchanged sizes return early. The -1 start values ensure the first call always builds.
        if (Mathf.Approximately(radius, _radius) && Mathf.Approximately(length, _length)) return;
        _radius = radius;
        _length = length;
        // The drawn outline sits 0.05 inside the radius and never drops below 0.01.
        var walking = Mathf.Max(radius - 0.05f, 0.01f);
        float half = length * 0.5f;
        int at = 0;
        for (int step = 0; step <= CapSegments; step++)
        {
            // The right cap sweeps from -90° to +90° around x=+half. The left cap continues from
            // +90° to 270° around x=-half, so together they close the loop.
            float angle = -Mathf.PI * 0.5f + Mathf.PI * step / CapSegments;
            _loop[at++] = new Vector3(half + walking * Mathf.Cos(angle), 0f, walking * Mathf.Sin(angle));
        }
        for (int step = 0; step <= CapSegments; step++)
        {
            float angle = Mathf.PI * 0.5f + Mathf.PI * step / CapSegments;
            _loop[at++] = new Vector3(-half + walking * Mathf.Cos(angle), 0f, walking * Mathf.Sin(angle));
        }
        var vertices = new Vector3[at + 1];
        vertices[0] = Vector3.zero;
        Array.Copy(_loop, 0, vertices, 1, at);
        // A triangle fan from the centre vertex 0. The last triangle wraps back to the first loop
        // point.
        var indices = new int[at * 3];
        for (int i = 0; i < at; i++)
        {
            indices[i * 3] = 0;
            indices[i * 3 + 1] = 1 + (i + 1) % at;
            indices[i * 3 + 2] = 1 + i;
        }
        _mesh.Clear();
        _mesh.vertices = vertices;
        _mesh.triangles = indices;
        _mesh.RecalculateNormals();
        _mesh.RecalculateBounds();
        for (int i = 0; i < at; i++)
            _linePoints[i] = new Vector3(_loop[i].x, _loop[i].z, 0f);
        _rim.positionCount = at;
        _rim.SetPositions(_linePoints);
    }

    /// <summary>Element hue at opacity scaled by the owner's own transparency, and alpha
    /// zero hides the whole mark rather than parking an invisible disc on the floor.
    /// Heat 0..1 warms and widens the rim and raises the fill's alpha.</summary>
    public void Draw(float opacity, float ownerAlpha = 1f, float heat = 0f)
    {
        float alpha = Mathf.Clamp01(opacity) * Mathf.Clamp01(ownerAlpha);
        // A mark that is never sized keeps radius -1, so it stays hidden.
        bool shown = alpha > 0.001f && _radius > 0f;
        _fill.enabled = shown;
        _rim.enabled = shown;
        if (!shown) return;
        heat = Mathf.Clamp01(heat);
        Color rim = Color.Lerp(RimColour(Element), HotRim, heat);
        _rim.widthMultiplier = _rimWidth * Mathf.Lerp(1, HotRimWidth, heat);
        Color fill = rim;
        // Fill alpha grows from 0.13 to 0.2 with heat, then scales with visibility. At heat 0.5
        // and alpha 1 it is 0.165.
        fill.a = Mathf.Lerp(FillAlpha, HotFillAlpha, heat) * alpha;
        _fill.GetPropertyBlock(_block);
        _block.SetColor(ColourId, fill);
        _fill.SetPropertyBlock(_block);
        rim.a = alpha;
        _rim.startColor = _rim.endColor = rim;
    }

    /// <summary>The rim colour at full heat.</summary>
    public static readonly Color HotRim = new(1f, 0.86f, 0.5f, 1f);

    /// <summary>Hides the fill and the rim.</summary>
    public void Hide()
    {
        if (_fill != null) _fill.enabled = false;
        if (_rim != null) _rim.enabled = false;
    }

    /// <summary>Destroys the mark's root object and its mesh.</summary>
    public void Dispose()
    {
        // Both parts are released separately because the mesh is a standalone asset that
        // destroying the GameObject would not free.
        if (_root != null) Release(_root.gameObject);
        if (_mesh != null) Release(_mesh);
    }

    /// <summary>Edit-mode teardown uses the synchronous path Unity permits there.</summary>
    private static void Release(UnityEngine.Object value)
    {
        if (Application.isPlaying) UnityEngine.Object.Destroy(value);
        else UnityEngine.Object.DestroyImmediate(value);
    }

    private static readonly int ColourId = Shader.PropertyToID("_Color");
}
