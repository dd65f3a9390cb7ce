// Stands in for the Unity engine: JsonUtility over the serialized fields of a type, with the engine's rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    /// Fields written: public or [SerializeField], not [NonSerialized], readonly or static; ints, floats,
    /// bools, strings, enums (as numbers), arrays, List<T>, [Serializable] classes and structs, the
    /// engine's structs, and engine objects as {"instanceID":n}.
    public static class JsonUtility
    {
        /// <summary>
        /// Writes and reads only the fields that Fields picks, walked from the topmost base type
        /// down and cached per type. Output goes through Utf8JsonWriter, and input is parsed into a
        /// JsonDocument and copied onto a new or existing object. An enum given a non-number, or a
        /// value that throws a format, overflow or invalid-operation error, leaves the field as it
        /// was.
        /// </summary>
        static readonly Assembly Engine = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> _fields = new();
        static readonly Dictionary<int, WeakReference<Object>> _objects = new();

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var type = obj.GetType();
            if (type.IsPrimitive || type == typeof(string) || type.IsEnum || type.IsArray || obj is IList)
                return "{}";
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
                   {
                       Indented = prettyPrint,
                       IndentSize = 4,
                       Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                   }))
            {
                WriteObject(writer, obj, 0);
            }
            return System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            var target = Create(type);
            using var document = Parse(json);
            Read(document.RootElement, target, type);
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrWhiteSpace(json)) return;
            using var document = Parse(json);
            Read(document.RootElement, objectToOverwrite, objectToOverwrite.GetType());
        }

        static JsonDocument Parse(string json)
        {
            try
            {
                return JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        static object Create(Type type)
        {
            if (type.IsValueType) return Activator.CreateInstance(type);
            try { return Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(type); }
        }

        // ---- which fields ----

        static FieldInfo[] Fields(Type type)
        {
            lock (_fields)
            {
                if (_fields.TryGetValue(type, out var found)) return found;
                var chain = new List<Type>();
                for (var t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
                var list = new List<FieldInfo>();
                foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Written(type, f)) list.Add(f);
                return _fields[type] = list.ToArray();
            }
        }

        static bool Written(Type owner, FieldInfo f)
        {
            if (f.IsDefined(typeof(NonSerializedAttribute)) || f.IsInitOnly || f.IsLiteral) return false;
            // The engine's own value types (vectors, colours, rects) write all their fields.
            if (owner.IsValueType && owner.Assembly == Engine) return true;
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField))) return false;
            return Cloning.SerializableType(f.FieldType);
        }

        static string Name(Type owner, FieldInfo f) =>
            owner.IsValueType && owner.Assembly == Engine ? f.Name.TrimStart('_') : f.Name;

        // ---- writing ----

        static void WriteObject(Utf8JsonWriter w, object obj, int depth)
        {
            var type = obj.GetType();
            w.WriteStartObject();
            foreach (var f in Fields(type))
            {
                w.WritePropertyName(Name(type, f));
                WriteValue(w, f.GetValue(obj), f.FieldType, depth);
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object value, Type type, int depth)
        {
            if (type.IsEnum) { w.WriteNumberValue(System.Convert.ToInt64(value, CultureInfo.InvariantCulture)); return; }
            switch (value)
            {
                case string s: w.WriteStringValue(s); return;
                case bool b: w.WriteBooleanValue(b); return;
                case float f when !float.IsFinite(f): w.WriteStringValue(f.ToString(CultureInfo.InvariantCulture)); return;
                case float f: w.WriteNumberValue(f); return;
                case double d when !double.IsFinite(d): w.WriteStringValue(d.ToString(CultureInfo.InvariantCulture)); return;
                case double d: w.WriteNumberValue(d); return;
                case decimal m: w.WriteNumberValue(m); return;
                case char c: w.WriteNumberValue(c); return;
                case ulong ul: w.WriteNumberValue(ul); return;
                case IConvertible when type.IsPrimitive: w.WriteNumberValue(System.Convert.ToInt64(value, CultureInfo.InvariantCulture)); return;
            }
            if (type == typeof(string)) { w.WriteStringValue(""); return; }
            if (typeof(Object).IsAssignableFrom(type))
            {
                var o = value as Object;
                var id = Object.Alive(o) ? o.GetInstanceID() : 0;
                if (id != 0) lock (_objects) _objects[id] = new WeakReference<Object>(o);
                w.WriteStartObject();
                w.WriteNumber("instanceID", id);
                w.WriteEndObject();
                return;
            }
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                w.WriteStartArray();
                if (value is IList list)
                    foreach (var item in list) WriteValue(w, item, element, depth);
                w.WriteEndArray();
                return;
            }
            // A missing nested object is written as its defaults, as the engine has no null for them.
            if (depth >= 10) { w.WriteStartObject(); w.WriteEndObject(); return; }
            WriteObject(w, value ?? Create(type), depth + 1);
        }

        // ---- reading ----

        static void Read(JsonElement element, object target, Type type)
        {
            if (element.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
            foreach (var f in Fields(type))
            {
                if (!element.TryGetProperty(Name(type, f), out var value)) continue;
                var current = f.GetValue(target);
                f.SetValue(target, Convert(value, f.FieldType, current));
            }
        }

        static object Convert(JsonElement e, Type type, object current)
        {
            try
            {
                if (type.IsEnum) return e.ValueKind == JsonValueKind.Number ? Enum.ToObject(type, e.GetInt64()) : current;
                if (type == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : e.ValueKind == JsonValueKind.Null ? "" : e.GetRawText();
                if (type == typeof(bool)) return e.ValueKind == JsonValueKind.True || (e.ValueKind == JsonValueKind.Number && e.GetDouble() != 0);
                if (type == typeof(float)) return (float)Number(e);
                if (type == typeof(double)) return Number(e);
                if (type == typeof(decimal)) return e.GetDecimal();
                if (type.IsPrimitive)
                    return System.Convert.ChangeType(type == typeof(ulong) ? (object)e.GetUInt64() : e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var l) ? l : (long)Number(e),
                        type, CultureInfo.InvariantCulture);
                if (typeof(Object).IsAssignableFrom(type))
                {
                    if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("instanceID", out var idElement)) return null;
                    var id = idElement.GetInt32();
                    lock (_objects)
                        return _objects.TryGetValue(id, out var weak) && weak.TryGetTarget(out var o) && type.IsInstanceOfType(o) ? o : null;
                }
                if (type.IsArray)
                {
                    var element = type.GetElementType();
                    if (e.ValueKind != JsonValueKind.Array) return Array.CreateInstance(element, 0);
                    var array = Array.CreateInstance(element, e.GetArrayLength());
                    var i = 0;
                    foreach (var item in e.EnumerateArray()) array.SetValue(Convert(item, element, null), i++);
                    return array;
                }
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                {
                    var element = type.GetGenericArguments()[0];
                    var list = (IList)Activator.CreateInstance(type);
                    if (e.ValueKind == JsonValueKind.Array)
                        foreach (var item in e.EnumerateArray()) list.Add(Convert(item, element, null));
                    return list;
                }
                if (e.ValueKind != JsonValueKind.Object) return current ?? Create(type);
                var target = current ?? Create(type);
                Read(e, target, type);
                return target;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidOperationException || ex is OverflowException)
            {
                return current;
            }
        }

        static double Number(JsonElement e) => e.ValueKind switch
        {
            JsonValueKind.Number => e.GetDouble(),
            JsonValueKind.String when double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
            _ => 0,
        };
    }
}
