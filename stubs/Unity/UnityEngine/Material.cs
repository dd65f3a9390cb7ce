// Stands in for the Unity engine: shaders and materials as stores of named properties; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Materials keep the values set on them in a dictionary keyed by ids from PropertyToID,
    /// numbered from 1 in the order names are first asked for; copies duplicate that dictionary.
    /// </summary>
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> _ids = new();
        static readonly List<string> _names = new();
        static readonly Dictionary<string, Shader> _shaders = new();
        static readonly Dictionary<int, object> _globals = new();

        Shader(string name) { this.name = name; }

        public static int PropertyToID(string name)
        {
            lock (_ids)
            {
                if (_ids.TryGetValue(name, out var id)) return id;
                id = _names.Count + 1;
                _names.Add(name);
                _ids[name] = id;
                return id;
            }
        }

        /// Shaders are named programs; this stand-in keeps one object per name, drawing nothing.
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any name yields a shader here, where Unity returns null for a shader it cannot find.
            if (!_shaders.TryGetValue(name, out var shader)) _shaders[name] = shader = new Shader(name);
            return shader;
        }

        public static void SetGlobalFloat(int nameID, float value) => _globals[nameID] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => _globals[nameID] = value;
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => _globals[nameID] = (Vector4[])values.Clone();
        public static Vector4 GetGlobalVector(int nameID) => _globals.TryGetValue(nameID, out var v) && v is Vector4 f ? f : Vector4.zero;
    }

    public class Material : Object
    {
        static Material _default;

        [NonSerialized] Dictionary<int, object> _properties = new();
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }

        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            _properties = new Dictionary<int, object>(source._properties);
        }

        internal static Material Default => _default ??= new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Color color { set => SetColor(ColorId, value); }
        public Texture mainTexture { set => _properties[MainTexId] = value; }

        /// <summary>
        /// True only once a value was set on this material, whereas Unity answers by the properties
        /// its shader declares.
        /// </summary>
        public bool HasProperty(int nameID) => _properties.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        /// <summary>
        /// Keywords are dropped here, whereas Unity records them on the material.
        /// </summary>
        public void EnableKeyword(string keyword) { }

        public void SetColor(int nameID, Color value) => _properties[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => _properties.TryGetValue(nameID, out var v) ? v is Color c ? c : v is Vector4 w ? (Color)w : default : default;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public void SetFloat(int nameID, float value) => _properties[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => _properties.TryGetValue(nameID, out var v) && v is float f ? f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public void SetVector(string name, Vector4 value) => _properties[Shader.PropertyToID(name)] = value;
        public void SetTexture(string name, Texture value) => _properties[Shader.PropertyToID(name)] = value;

        // Tiling only matters to drawing, and nothing reads it back.
        public void SetTextureOffset(string name, Vector2 value) { }
        public void SetTextureScale(string name, Vector2 value) { }

        internal override Object CloneStandalone()
        {
            var copy = (Material)base.CloneStandalone();
            copy._properties = new Dictionary<int, object>(_properties);
            return copy;
        }
    }

    /// Per-renderer overrides; they only feed drawing, so nothing keeps them.
    public sealed class MaterialPropertyBlock
    {
        public void Clear() { }

        public void SetColor(int nameID, Color value) { }
        public void SetColor(string name, Color value) { }
        public void SetFloat(int nameID, float value) { }
        public void SetFloat(string name, float value) { }
        public void SetVector(int nameID, Vector4 value) { }
        public void SetVector(string name, Vector4 value) { }
        public void SetTexture(int nameID, Texture value) { }
        public void SetVectorArray(int nameID, Vector4[] values) { }
    }
}
