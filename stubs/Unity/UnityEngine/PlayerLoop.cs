// Stands in for the Unity engine: the player loop that calls the lifecycle methods in the engine's order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// The lifecycle methods a behaviour type declares, found by name as the engine does, cached per type.
    internal sealed class Callbacks
    {
        static readonly Dictionary<Type, Callbacks> _cache = new();

        public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy;
        public MethodInfo OnApplicationQuit, OnApplicationFocus;
        /// <summary>
        /// Only a DefaultExecutionOrder attribute sets this order in this stub, and it defaults to
        /// 0 without one; Unity also takes a script's order from the Script Execution Order entries
        /// in the project settings.
        /// </summary>
        public int Order;

        public static Callbacks For(Type type)
        {
            if (_cache.TryGetValue(type, out var found)) return found;
            var c = new Callbacks
            {
                Awake = Find(type, "Awake"),
                OnEnable = Find(type, "OnEnable"),
                Start = Find(type, "Start"),
                Update = Find(type, "Update"),
                LateUpdate = Find(type, "LateUpdate"),
                OnGUI = Find(type, "OnGUI"),
                OnDisable = Find(type, "OnDisable"),
                OnDestroy = Find(type, "OnDestroy"),
                OnApplicationQuit = Find(type, "OnApplicationQuit"),
                OnApplicationFocus = Find(type, "OnApplicationFocus", typeof(bool)),
                Order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
            };
            _cache[type] = c;
            return c;
        }

        static MethodInfo Find(Type type, string name, params Type[] parameters)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, parameters, null);
                if (m != null) return m;
            }
            return null;
        }

        public static void Invoke(MethodInfo method, object target, params object[] arguments)
        {
            if (method == null) return;
            try { method.Invoke(target, arguments.Length == 0 ? null : arguments); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    internal static class PlayerLoop
    {
        static readonly List<MonoBehaviour> _behaviours = new();
        static bool _dirty;
        static int _sequence;
        static int _deferDepth;
        static readonly List<MonoBehaviour> _deferred = new();
        static readonly List<Object> _pendingDestroy = new();
        static readonly List<(Object Target, float Due)> _timedDestroy = new();

        // ---- creation and activation ----

        internal static void ComponentAdded(Component component)
        {
            if (component is not MonoBehaviour mb) return;
            mb._sequence = ++_sequence;
            var go = mb.gameObject;
            if (go.IsAssetHierarchy) return;
            if (_deferDepth > 0) { _deferred.Add(mb); return; }
            if (go.activeInHierarchy) Awaken(mb);
        }

        /// While deferred, components wait to awaken until the whole batch (a scene, a clone) is set up.
        internal static void BeginDefer() => _deferDepth++;

        internal static void EndDefer()
        {
            if (--_deferDepth > 0) return;
            // A batch (a scene, a clone) awakens in execution order, then in the order it was added.
            var batch = _deferred.OrderBy(b => Callbacks.For(b.GetType()).Order).ThenBy(b => b._sequence).ToArray();
            _deferred.Clear();
            foreach (var mb in batch)
            {
                if (!Object.Alive(mb) || mb.gameObject.IsAssetHierarchy || !mb.gameObject.activeInHierarchy) continue;
                if (!mb._awoken) Awaken(mb);
                else if (mb.enabled) Enable(mb);
            }
        }

        static void Awaken(MonoBehaviour mb)
        {
            if (mb._awoken || mb._destroyed) return;
            mb._awoken = true;
            _behaviours.Add(mb);
            _dirty = true;
            var callbacks = Callbacks.For(mb.GetType());
            Callbacks.Invoke(callbacks.Awake, mb);
            if (Object.Alive(mb) && mb.enabled && mb.gameObject.activeInHierarchy) Enable(mb);
        }

        static void Enable(MonoBehaviour mb)
        {
            if (mb._enableCalled) return;
            mb._enableCalled = true;
            Callbacks.Invoke(Callbacks.For(mb.GetType()).OnEnable, mb);
        }

        static void Disable(MonoBehaviour mb)
        {
            if (!mb._enableCalled) return;
            mb._enableCalled = false;
            Callbacks.Invoke(Callbacks.For(mb.GetType()).OnDisable, mb);
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (!mb._awoken || mb._destroyed) return;
            if (mb.enabled && mb.gameObject.activeInHierarchy) Enable(mb);
            else Disable(mb);
        }

        internal static void ActivationChanged(GameObject go, bool active)
        {
            if (go.IsAssetHierarchy) return;
            if (active)
            {
                var list = new List<MonoBehaviour>();
                CollectActive(go.transform, list);
                if (_deferDepth > 0) { _deferred.AddRange(list); return; }
                foreach (var mb in list)
                {
                    if (!Object.Alive(mb) || !mb.gameObject.activeInHierarchy) continue;
                    if (!mb._awoken) Awaken(mb);
                    else if (mb.enabled) Enable(mb);
                }
            }
            else
            {
                foreach (var t in Subtree(go.transform))
                foreach (var c in t.gameObject._components.ToArray())
                {
                    if (c is not MonoBehaviour mb) continue;
                    Disable(mb);
                    Coroutines.StopAll(mb);
                }
            }
        }

        static void CollectActive(Transform t, List<MonoBehaviour> into)
        {
            if (!t.gameObject.activeSelf) return;
            foreach (var c in t.gameObject._components)
                if (c is MonoBehaviour mb && !mb._destroyed) into.Add(mb);
            foreach (var child in t._children) CollectActive(child, into);
        }

        internal static List<Transform> Subtree(Transform root)
        {
            var list = new List<Transform> { root };
            for (var i = 0; i < list.Count; i++) list.AddRange(list[i]._children);
            return list;
        }

        internal static void ScriptableCreated(ScriptableObject so)
        {
            var callbacks = Callbacks.For(so.GetType());
            Callbacks.Invoke(callbacks.Awake, so);
            Callbacks.Invoke(callbacks.OnEnable, so);
        }

        // ---- destruction ----

        internal static void ScheduleDestroy(Object target, float delay)
        {
            if (delay > 0f) _timedDestroy.Add((target, Time.time + delay));
            else if (!_pendingDestroy.Contains(target)) _pendingDestroy.Add(target);
        }

        internal static void DestroyNow(Object target)
        {
            if (!Object.Alive(target)) return;
            switch (target)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                case ScriptableObject so:
                    var callbacks = Callbacks.For(so.GetType());
                    Callbacks.Invoke(callbacks.OnDisable, so);
                    Callbacks.Invoke(callbacks.OnDestroy, so);
                    so._destroyed = true;
                    break;
                default:
                    target._destroyed = true;
                    break;
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                Disable(mb);
                if (mb._awoken) Callbacks.Invoke(Callbacks.For(mb.GetType()).OnDestroy, mb);
                Coroutines.StopAll(mb);
                _dirty = true;
            }
            c._destroyed = true;
            c.gameObject?._components.Remove(c);
        }

        static void DestroyGameObject(GameObject go)
        {
            var all = Subtree(go.transform);
            foreach (var t in all)
            foreach (var c in t.gameObject._components.ToArray())
                if (c is MonoBehaviour mb) Disable(mb);
            foreach (var t in all)
            {
                foreach (var c in t.gameObject._components.ToArray())
                {
                    if (c._destroyed) continue;
                    if (c is MonoBehaviour mb)
                    {
                        if (mb._awoken) Callbacks.Invoke(Callbacks.For(mb.GetType()).OnDestroy, mb);
                        Coroutines.StopAll(mb);
                    }
                    c._destroyed = true;
                }
            }
            go.transform.DetachForDestroy();
            foreach (var t in all)
            {
                t.gameObject._destroyed = true;
                Registry.Removed();
            }
            _dirty = true;
        }

        internal static void ProcessDestroys()
        {
            for (var i = _timedDestroy.Count - 1; i >= 0; i--)
            {
                if (_timedDestroy[i].Due > Time.time) continue;
                var target = _timedDestroy[i].Target;
                _timedDestroy.RemoveAt(i);
                if (!_pendingDestroy.Contains(target)) _pendingDestroy.Add(target);
            }
            while (_pendingDestroy.Count > 0)
            {
                var batch = _pendingDestroy.ToArray();
                _pendingDestroy.Clear();
                foreach (var target in batch) DestroyNow(target);
            }
        }

        // ---- the frame ----

        internal static MonoBehaviour[] Sorted()
        {
            if (_dirty)
            {
                _behaviours.RemoveAll(b => b._destroyed);
                _behaviours.Sort((a, b) =>
                {
                    var order = Callbacks.For(a.GetType()).Order.CompareTo(Callbacks.For(b.GetType()).Order);
                    // Among scripts with equal order this stub keeps a fixed sequence, the order
                    // in which they were added. Unity does not promise any fixed order between
                    // such scripts.
                    return order != 0 ? order : a._sequence.CompareTo(b._sequence);
                });
                _dirty = false;
            }
            return _behaviours.ToArray();
        }

        internal static void StartPhase()
        {
            foreach (var mb in Sorted())
            {
                if (mb._started || mb._destroyed || !mb.isActiveAndEnabled) continue;
                mb._started = true;
                // Unity runs a Start that returns IEnumerator as a coroutine. This stub only
                // invokes the method and discards what it returns. Calling an iterator method only
                // builds the enumerator, so the body of such a Start never runs here.
                Callbacks.Invoke(Callbacks.For(mb.GetType()).Start, mb);
            }
        }

        internal static void Call(Func<Callbacks, MethodInfo> pick)
        {
            foreach (var mb in Sorted())
            {
                if (!mb._started || mb._destroyed || !mb.isActiveAndEnabled) continue;
                var method = pick(Callbacks.For(mb.GetType()));
                if (method != null) Callbacks.Invoke(method, mb);
            }
        }

        internal static void Broadcast(Func<Callbacks, MethodInfo> pick, params object[] arguments)
        {
            foreach (var mb in Sorted())
            {
                if (mb._destroyed) continue;
                var method = pick(Callbacks.For(mb.GetType()));
                if (method != null) Callbacks.Invoke(method, mb, arguments);
            }
        }
    }
}
