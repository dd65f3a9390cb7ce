// Stands in for the Unity engine: shaders and materials as stores of named properties; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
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
            if (!_shaders.TryGetValue(name, out var shader)) _shaders[name] = shader = new Shader(name);
            return shader;
        }

        public static void SetGlobalFloat(int nameID, float value) => _globals[nameID] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => _globals[nameID] = value;
        public static void SetGlobalVectorArray(int nameID, Vector4[] values) => _globals[nameID] = (Vector4[])values.Clone();
        public static Vector4 GetGlobalVector(int nameID) => _globals.TryGetValue(nameID, out var v) && v is Vector4 f ? f : Vector4.zero;
    }

    /// Properties by id, shared by Material and MaterialPropertyBlock.
    internal sealed class PropertyStore
    {
        internal readonly Dictionary<int, object> Values = new();

        internal PropertyStore Copy()
        {
            var copy = new PropertyStore();
            foreach (var pair in Values)
                copy.Values[pair.Key] = pair.Value is Array a ? a.Clone() : pair.Value;
            return copy;
        }

        internal T Get<T>(int id, T fallback) => Values.TryGetValue(id, out var v) && v is T t ? t : fallback;
    }

    public class Material : Object
    {
        static Material _default;

        [NonSerialized] PropertyStore _properties = new();
        [NonSerialized] HashSet<string> _keywords = new();
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }

        public Material(Material source)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            _properties = source._properties.Copy();
            _keywords = new HashSet<string>(source._keywords);
        }

        internal static Material Default => _default ??= new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public Texture mainTexture { get => GetTexture(MainTexId); set => SetTexture(MainTexId, value); }

        public bool HasProperty(int nameID) => _properties.Values.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);

        public void SetColor(int nameID, Color value) => _properties.Values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => _properties.Values.TryGetValue(nameID, out var v) ? v is Color c ? c : v is Vector4 w ? (Color)w : default : default;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public void SetFloat(int nameID, float value) => _properties.Values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => _properties.Values.TryGetValue(nameID, out var v) ? v is float f ? f : v is int i ? i : 0f : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public void SetVector(int nameID, Vector4 value) => _properties.Values[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);

        public void SetTexture(int nameID, Texture value) => _properties.Values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => _properties.Get<Texture>(nameID, null);

        // Kept as the shader sees it: <name>_ST = (scale.x, scale.y, offset.x, offset.y).
        public void SetTextureOffset(string name, Vector2 value) => SetST(name, null, value);
        public void SetTextureScale(string name, Vector2 value) => SetST(name, value, null);

        void SetST(string name, Vector2? scale, Vector2? offset)
        {
            var id = Shader.PropertyToID(name + "_ST");
            var st = _properties.Get(id, new Vector4(1f, 1f, 0f, 0f));
            if (scale.HasValue) { st.x = scale.Value.x; st.y = scale.Value.y; }
            if (offset.HasValue) { st.z = offset.Value.x; st.w = offset.Value.y; }
            _properties.Values[id] = st;
        }

        internal override Object CloneStandalone()
        {
            var copy = (Material)base.CloneStandalone();
            copy._properties = _properties.Copy();
            copy._keywords = new HashSet<string>(_keywords);
            return copy;
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal PropertyStore _properties = new();

        public bool isEmpty => _properties.Values.Count == 0;

        public void Clear() => _properties.Values.Clear();

        public void SetColor(int nameID, Color value) => _properties.Values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => _properties.Values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => _properties.Values[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => _properties.Values[nameID] = value;
        public void SetVectorArray(int nameID, Vector4[] values) => _properties.Values[nameID] = (Vector4[])values.Clone();
    }
}
