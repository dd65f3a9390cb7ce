// Stands in for the Unity engine: game objects holding components in a hierarchy.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Each object keeps its components in a list and reports activation changes and added
    /// components to PlayerLoop. PrimitiveType lacks Capsule, so Cylinder is 1 here but 2 in Unity.
    /// </summary>
    public enum PrimitiveType { Sphere, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new();
        readonly Transform _transform;
        bool _activeSelf = true;
        internal int _sceneHandle;
        internal bool _isAsset;

        public GameObject(string name)
        {
            this.name = name;
            _sceneHandle = SceneManager.ActiveHandle;
            Registry.AddGameObject(this);
            _transform = (Transform)AddComponentCore(typeof(Transform), false);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, whereas Unity throws when a tag not defined in the project
        /// is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = _transform; t != null; t = t.parent)
                    if (!t.gameObject._activeSelf) return false;
                return true;
            }
        }

        /// True for a hierarchy the start program made as a prefab: it never runs and is never found.
        internal bool IsAssetHierarchy => _transform.root.gameObject._isAsset;

        public Scene scene => new(_transform.root.gameObject._sceneHandle);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            var before = activeInHierarchy;
            _activeSelf = value;
            var after = activeInHierarchy;
            if (before != after) PlayerLoop.ActivationChanged(this, after);
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            foreach (var require in componentType.GetCustomAttributes<RequireComponent>(true))
                if (GetComponent(require.m_Type0) == null) AddComponent(require.m_Type0);
            return AddComponentCore(componentType, true);
        }

        internal Component AddComponentCore(Type componentType, bool notify)
        {
            if (componentType.IsAbstract) throw new ArgumentException($"Cannot add abstract component {componentType}");
            var previous = Component.Constructing;
            Component.Constructing = this;
            Component component;
            try { component = (Component)Activator.CreateInstance(componentType, true); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { Component.Constructing = previous; }
            component._gameObject = this;
            _components.Add(component);
            if (notify) PlayerLoop.ComponentAdded(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var c in _components)
                if (!c._destroyed && c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in _components)
                if (!c._destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in _components)
                if (!c._destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(_transform, includeInactive, list, true);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(_transform, includeInactive, list, false);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(_transform, includeInactive, results, false);
        }

        static bool Collect<T>(Transform t, bool includeInactive, List<T> into, bool firstOnly)
        {
            var go = t.gameObject;
            if (!includeInactive && !go.activeInHierarchy) return false;
            foreach (var c in go._components)
            {
                if (c._destroyed || c is not T match) continue;
                into.Add(match);
                if (firstOnly) return true;
            }
            foreach (var child in t._children)
                if (Collect(child, includeInactive, into, firstOnly) && firstOnly) return true;
            return false;
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = _transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        // ---- finding and making ----

        public static GameObject Find(string name)
        {
            // Unlike Unity, a name containing slashes is not read as a hierarchy path; only the
            // exact name of an active object matches.
            foreach (var go in Registry.GameObjects())
                if (go.activeInHierarchy && go.name == name) return go;
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Primitives.Get(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            // The project only ever removes a primitive's collider, so a plain one serves every shape.
            go.AddComponent<Collider>();
            return go;
        }
    }
}
