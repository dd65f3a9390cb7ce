// Stands in for the Unity engine: the host side that the start program drives (scenes, boot, frames, quit).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// Stand-in only: what the engine itself does around the game. The start program registers the
    /// scenes, boots, steps frames until QuitRequested, then shuts down and exits with ExitCode.
    public static class EngineHost
    {
        /// Seconds one Step advances Time by (unless Time.captureFramerate is set).
        public static float FrameSeconds { get; set; } = 1f / 60f;

        /// Each frame before Start and Update: input devices and UI event dispatch update here.
        public static event Action FrameTick;

        /// Each frame after LateUpdate, before OnGUI and the end of the frame: UI scheduling and panels.
        public static event Action LateFrameTick;

        /// The text that OnGUI drew in the last frame (GUI.Label, GUI.Box), for the start program's screen.
        public static IReadOnlyList<string> GuiText => GUI.Drawn;

        public static bool Booted { get; private set; }
        public static bool QuitRequested { get; internal set; }
        public static int ExitCode { get; internal set; }

        /// Registers a scene by name; build creates its GameObjects. The first registered loads at Boot.
        public static void RegisterScene(string name, Action build) => SceneManager.Register(name, build);

        /// A prefab: a hierarchy outside every scene that never runs and is never found, only cloned.
        public static GameObject CreatePrefab(string name)
        {
            var go = new GameObject(name);
            go._isAsset = true;
            return go;
        }

        /// Something Resources.Load(path) hands back.
        public static void RegisterResource(string path, Object asset) => Resources.Register(path, asset);

        /// Runs the [RuntimeInitializeOnLoadMethod] methods of the game assemblies by load type around
        /// the load of the first registered scene.
        public static void Boot(params Assembly[] gameAssemblies)
        {
            if (Booted) throw new InvalidOperationException("The engine stand-in is already booted.");
            FrameSynchronizationContext.Install();
            Application.isPlaying = true;
            Booted = true;
            var methods = new List<(MethodInfo Method, RuntimeInitializeLoadType Type)>();
            foreach (var assembly in gameAssemblies)
            foreach (var type in assembly.GetTypes())
            foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                if (attribute != null) methods.Add((method, attribute.loadType));
            }
            void Run(RuntimeInitializeLoadType type)
            {
                foreach (var (method, loadType) in methods)
                    if (loadType == type) Callbacks.Invoke(method, null);
            }
            Run(RuntimeInitializeLoadType.SubsystemRegistration);
            SceneManager.PrepareFirst();
            Run(RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManager.LoadFirst();
            Run(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// One frame: Time steps, FrameTick, Start, Update, awaited continuations, LateUpdate, particles,
        /// LateFrameTick, OnGUI, camera render callbacks, the end of the frame (coroutines), destruction, then pending scene loads.
        public static void Step()
        {
            if (!Booted) throw new InvalidOperationException("Boot the engine stand-in first.");
            // The thread that steps is the main thread: awaits in this frame resume on the frame loop.
            FrameSynchronizationContext.Install();
            Time.Advance(FrameSeconds);
            Raise(FrameTick);
            PlayerLoop.StartPhase();
            PlayerLoop.Call(c => c.Update);
            Awaitable.CompleteNextFrame();
            FrameSynchronizationContext.Instance.Pump();
            PlayerLoop.Call(c => c.LateUpdate);
            ParticleSystem.StepAll(Time.deltaTime);
            Raise(LateFrameTick);
            GUI.Drawn.Clear();
            PlayerLoop.Call(c => c.OnGUI);
            Rendering.RenderPipelineManager.RenderCameras();
            Coroutines.ResumeAtEndOfFrame();
            Awaitable.CompleteEndOfFrame();
            PlayerLoop.ProcessDestroys();
            SceneManager.ProcessPending();
        }

        /// The window loses or gains the focus: Application.isFocused changes and every behaviour gets
        /// OnApplicationFocus, as the engine does.
        public static void SetFocus(bool focused)
        {
            if (Application.isFocused == focused) return;
            Application.isFocused = focused;
            PlayerLoop.Broadcast(c => c.OnApplicationFocus, focused);
        }

        /// Ends the game as the engine does on quit: Application.quitting, OnApplicationQuit, then every
        /// object disabled and destroyed, and PlayerPrefs saved.
        public static void Shutdown()
        {
            Application.RaiseQuitting();
            PlayerLoop.Broadcast(c => c.OnApplicationQuit);
            foreach (var go in Registry.GameObjects().Where(g => g.transform.parent == null).ToArray())
                PlayerLoop.DestroyNow(go);
            PlayerLoop.ProcessDestroys();
            PlayerPrefs.Save();
            Application.isPlaying = false;
        }

        static void Raise(Action hook)
        {
            if (hook == null) return;
            foreach (Action handler in hook.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
