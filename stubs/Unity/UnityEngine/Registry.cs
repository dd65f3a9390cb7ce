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

        /// Live components of the type on scene game objects; the project searches only for components.
        internal static IEnumerable<Object> Live(Type type, bool includeInactive)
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

        internal static IEnumerable<ScriptableObject> Scriptables()
        {
            for (var i = 0; i < _scriptables.Count; i++)
                if (_scriptables[i].TryGetTarget(out var so) && !so._destroyed) yield return so;
        }
    }
}
