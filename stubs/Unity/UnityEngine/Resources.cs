// Stands in for the Unity engine: Resources, answering from what the start program registers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> _assets = new();
        static readonly Dictionary<string, Object> _builtin = new();

        internal static void Register(string path, Object asset) => _assets[path] = asset;

        public static Object Load(string path) => _assets.TryGetValue(path, out var asset) && Object.Alive(asset) ? asset : null;

        public static T Load<T>(string path) where T : Object => Load(path) as T;

        /// The engine's own built-in assets: the primitive meshes and the legacy font.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (_builtin.TryGetValue(path, out var found)) return found as T;
            Object made = null;
            if (typeof(T) == typeof(Mesh))
            {
                foreach (PrimitiveType type in Enum.GetValues(typeof(PrimitiveType)))
                    if (path == type + ".fbx") made = Primitives.Get(type);
            }
            else if (typeof(T) == typeof(Font)) made = new Font(System.IO.Path.GetFileNameWithoutExtension(path));
            if (made == null) return null;
            _builtin[path] = made;
            return made as T;
        }

        /// Live scriptable objects of the type; the project asks only for scriptable assets.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var so in Registry.Scriptables())
                if (so is T t) list.Add(t);
            return list.ToArray();
        }
    }

    /// No text asset is registered here, so Resources.Load never hands one back.
    public class TextAsset : Object
    {
        public string text { get; }
    }
}
