// Stands in for the Unity engine: scenes that the start program registers by name, loaded as the engine does.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Only Single is defined, unlike Unity, which also has Additive, so every load here replaces
    /// all loaded scenes except the DontDestroyOnLoad one, and sceneLoaded always reports Single.
    /// </summary>
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        readonly int _handle;

        internal Scene(int handle) { _handle = handle; }

        public string name => SceneManager.Data(_handle)?.Name;
        public int buildIndex => SceneManager.Data(_handle)?.BuildIndex ?? -1;

        public GameObject[] GetRootGameObjects()
        {
            var list = new List<GameObject>();
            GetRootGameObjects(list);
            return list.ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            foreach (var go in Registry.GameObjects())
                if (go.transform.parent == null && go._sceneHandle == _handle) rootGameObjects.Add(go);
        }

        public static bool operator ==(Scene a, Scene b) => a._handle == b._handle;
        public static bool operator !=(Scene a, Scene b) => a._handle != b._handle;
        public override bool Equals(object obj) => obj is Scene s && s._handle == _handle;
        public override int GetHashCode() => _handle;
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            public string Name;
            public int BuildIndex;
            public int Handle;
        }

        static readonly List<(string Name, Action Build)> _registered = new();
        static readonly Dictionary<int, SceneData> _scenes = new();
        static readonly List<(int BuildIndex, AsyncOperation Operation)> _pending = new();
        static SceneData _active;
        static SceneData _building;
        static SceneData _dontDestroy;
        static int _nextHandle;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// The scene new game objects go to: the one being built, else the active one.
        internal static int ActiveHandle => (_building ?? _active)?.Handle ?? 0;

        internal static SceneData Data(int handle) => _scenes.TryGetValue(handle, out var d) ? d : null;

        public static Scene GetActiveScene() => new(_active?.Handle ?? 0);

        public static void LoadScene(string sceneName) => Queue(IndexOf(sceneName));
        /// <summary>
        /// Only a negative index is filtered here, and it returns without logging; an index past
        /// the registered scenes is queued and fails only when the queue is processed. Unity
        /// instead logs an error for an index outside the build settings and loads nothing.
        /// </summary>
        public static void LoadScene(int sceneBuildIndex) => Queue(sceneBuildIndex);

        public static AsyncOperation LoadSceneAsync(string sceneName) => Queue(IndexOf(sceneName));

        static int IndexOf(string sceneName)
        {
            var index = _registered.FindIndex(r => r.Name == sceneName);
            if (index < 0)
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
            return index;
        }

        /// A load completes at the end of the frame it was asked in, as in the engine.
        static AsyncOperation Queue(int buildIndex)
        {
            if (buildIndex < 0) return null;
            var operation = new AsyncOperation();
            _pending.Add((buildIndex, operation));
            return operation;
        }

        internal static void Register(string name, Action build) => _registered.Add((name, build));

        /// Makes the first registered scene active before it is built, so objects made in
        /// BeforeSceneLoad methods belong to it, as in the engine.
        internal static void PrepareFirst()
        {
            if (_registered.Count == 0) throw new InvalidOperationException("No scene is registered with EngineHost.RegisterScene.");
            _active = NewScene(0);
        }

        internal static void LoadFirst() => Build(_active);

        internal static void ProcessPending()
        {
            while (_pending.Count > 0)
            {
                var (buildIndex, operation) = _pending[0];
                _pending.RemoveAt(0);
                Load(buildIndex);
                operation.Finish();
            }
        }

        static SceneData NewScene(int buildIndex)
        {
            var data = new SceneData { Name = _registered[buildIndex].Name, BuildIndex = buildIndex, Handle = ++_nextHandle };
            _scenes[data.Handle] = data;
            return data;
        }

        // A load replaces every loaded scene but DontDestroyOnLoad's.
        static void Load(int buildIndex)
        {
            foreach (var scene in _scenes.Values.Where(s => s != _dontDestroy).ToArray())
            {
                foreach (var root in new Scene(scene.Handle).GetRootGameObjects()) PlayerLoop.DestroyNow(root);
                _scenes.Remove(scene.Handle);
            }
            _active = NewScene(buildIndex);
            Build(_active);
        }

        static void Build(SceneData data)
        {
            _building = data;
            PlayerLoop.BeginDefer();
            try { _registered[data.BuildIndex].Build?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
            finally
            {
                _building = null;
                PlayerLoop.EndDefer();
            }
            Time.LevelLoaded();
            sceneLoaded?.Invoke(new Scene(data.Handle), LoadSceneMode.Single);
        }

        internal static void MoveToDontDestroyOnLoad(GameObject root)
        {
            if (_dontDestroy == null)
            {
                _dontDestroy = new SceneData { Name = "DontDestroyOnLoad", BuildIndex = -1, Handle = ++_nextHandle };
                _scenes[_dontDestroy.Handle] = _dontDestroy;
            }
            root._sceneHandle = _dontDestroy.Handle;
        }
    }
}
