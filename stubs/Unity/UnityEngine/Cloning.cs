// Stands in for the Unity engine: Instantiate, cloning a hierarchy and its components' serialized fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloning
    {
        static readonly Assembly Engine = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> _fields = new();

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original is null || original._destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            switch (original)
            {
                case GameObject go:
                    return CloneHierarchy(go, parent, worldPositionStays, position, rotation, null);
                case Component component:
                    Component result = null;
                    CloneHierarchy(component.gameObject, parent, worldPositionStays, position, rotation, map => result = (Component)map[component]);
                    return result;
                case ScriptableObject so:
                    var copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
                    CopyFields(so, copy, new Dictionary<object, object>(ReferenceEqualityComparer.Instance), 0);
                    copy.name = so.name + "(Clone)";
                    PlayerLoop.ScriptableCreated(copy);
                    return copy;
                default:
                    var clone = original.CloneStandalone();
                    clone.name = original.name + "(Clone)";
                    return clone;
            }
        }

        static GameObject CloneHierarchy(GameObject source, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation,
            Action<Dictionary<object, object>> pick)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component From, Component To)>();
            PlayerLoop.BeginDefer();
            try
            {
                var root = CloneObject(source, map, pairs);
                root.name = source.name + "(Clone)";
                var rt = root.transform;
                var st = source.transform;
                if (position.HasValue)
                {
                    rt.SetParent(parent, false);
                    rt.position = position.Value;
                    rt.rotation = rotation ?? Quaternion.identity;
                }
                else if (parent != null && !worldPositionStays)
                {
                    rt.SetParent(parent, false);
                }
                else
                {
                    rt.localPosition = st.position;
                    rt.localRotation = st.rotation;
                    rt.localScale = st.lossyScale;
                    if (parent != null) rt.SetParent(parent, true);
                }
                foreach (var (from, to) in pairs) CopyFields(from, to, map, 0);
                pick?.Invoke(map);
                return root;
            }
            finally
            {
                PlayerLoop.EndDefer();
            }
        }

        static GameObject CloneObject(GameObject source, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(source.name) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            if (!source.activeSelf) go.SetActive(false);
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            foreach (var c in source._components.ToArray())
            {
                if (c is Transform || c._destroyed) continue;
                var copy = go.AddComponentCore(c.GetType(), true);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var child in source.transform._children.ToArray())
            {
                var clone = CloneObject(child.gameObject, map, pairs);
                clone.transform.SetParent(go.transform, false);
            }
            return go;
        }

        static FieldInfo[] Fields(Type type)
        {
            if (_fields.TryGetValue(type, out var found)) return found;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (Serialized(f)) list.Add(f);
            return _fields[type] = list.ToArray();
        }

        /// The fields the engine serializes: all of its own but [NonSerialized]; of the game's, public
        /// or [SerializeField] fields of a serializable type.
        internal static bool Serialized(FieldInfo f)
        {
            if (f.IsDefined(typeof(NonSerializedAttribute)) || f.IsInitOnly || f.IsLiteral) return false;
            if (f.DeclaringType.Assembly == Engine) return true;
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField))) return false;
            return SerializableType(f.FieldType);
        }

        internal static bool SerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (t.Assembly == Engine || typeof(Object).IsAssignableFrom(t)) return true;
            // Here an array or list whose elements are themselves arrays or lists also counts as
            // serializable, because the element check recurses; Unity serializes no such nested
            // containers.
            if (t.IsArray) return t.GetArrayRank() == 1 && SerializableType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return SerializableType(t.GetGenericArguments()[0]);
            if (t.IsAbstract || t.IsInterface || t.IsGenericType || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        internal static void CopyFields(object from, object to, Dictionary<object, object> map, int depth)
        {
            foreach (var f in Fields(from.GetType())) f.SetValue(to, CopyValue(f.GetValue(from), map, depth));
        }

        static object CopyValue(object value, Dictionary<object, object> map, int depth)
        {
            switch (value)
            {
                // A null field stays null in the clone here; in Unity a null field holding a
                // serializable class, array or list comes out of Instantiate as a new empty one.
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string:
                    return value;
                case Array array:
                    var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (var i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, depth), i);
                    return copy;
            }
            var type = value.GetType();
            // A struct is copied as it stands, so any arrays, lists or object references inside it
            // are shared with the source and not remapped; Unity copies a serializable struct
            // field by field, as it does a class.
            if (type.IsValueType) return value;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value) list.Add(CopyValue(item, map, depth));
                return list;
            }
            // Serializable classes are copied by value, to the engine's depth limit.
            if (depth < 10 && type.IsDefined(typeof(SerializableAttribute), false) && SerializableType(type))
            {
                object instance;
                try { instance = Activator.CreateInstance(type, true); }
                catch (MissingMethodException) { instance = RuntimeHelpers.GetUninitializedObject(type); }
                CopyFields(value, instance, map, depth + 1);
                return instance;
            }
            return value;
        }
    }
}
