// Stands in for the Unity engine: the set of live objects that the Find functions search.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Registry
    {
        static readonly List<GameObject> _gameObjects = new();
        static readonly List<WeakReference<ScriptableObject>> _scriptables = new();
        static int _dead;

        internal static void AddGameObject(GameObject go) => _gameObjects.Add(go);

        internal static void AddScriptable(ScriptableObject so) => _scriptables.Add(new WeakReference<ScriptableObject>(so));

        internal static void Removed()
        {
            if (++_dead < 256 || _dead < _gameObjects.Count / 2) return;
            _gameObjects.RemoveAll(g => g._destroyed);
            _scriptables.RemoveAll(w => !w.TryGetTarget(out var so) || so._destroyed);
            _dead = 0;
        }

        /// Live scene game objects (not prefabs made by the start program), in creation order.
        internal static IEnumerable<GameObject> GameObjects()
        {
            for (var i = 0; i < _gameObjects.Count; i++)
            {
                var go = _gameObjects[i];
                if (!go._destroyed && !go.IsAssetHierarchy) yield return go;
            }
        }

        /// Every game object, prefabs included, for Resources.FindObjectsOfTypeAll.
        internal static IEnumerable<GameObject> AllGameObjects()
        {
            for (var i = 0; i < _gameObjects.Count; i++)
                if (!_gameObjects[i]._destroyed) yield return _gameObjects[i];
        }

        internal static IEnumerable<Object> Live(Type type, bool includeInactive)
        {
            if (type.IsAssignableFrom(typeof(GameObject)))
            {
                foreach (var go in GameObjects())
                    if (includeInactive || go.activeInHierarchy) yield return go;
                if (type == typeof(GameObject)) yield break;
            }
            if (typeof(Component).IsAssignableFrom(type) || type.IsAssignableFrom(typeof(Component)) || type.IsInterface)
            {
                foreach (var go in GameObjects())
                {
                    if (!includeInactive && !go.activeInHierarchy) continue;
                    for (var i = 0; i < go._components.Count; i++)
                    {
                        var c = go._components[i];
                        if (c._destroyed || !type.IsInstanceOfType(c)) continue;
                        yield return c;
                    }
                }
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAssignableFrom(typeof(ScriptableObject)))
            {
                foreach (var so in Scriptables())
                    if (type.IsInstanceOfType(so)) yield return so;
            }
        }

        internal static IEnumerable<ScriptableObject> Scriptables()
        {
            for (var i = 0; i < _scriptables.Count; i++)
                if (_scriptables[i].TryGetTarget(out var so) && !so._destroyed) yield return so;
        }
    }
}
