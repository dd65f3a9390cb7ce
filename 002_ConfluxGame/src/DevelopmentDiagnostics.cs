/*
 * Records frame timing while hitch capture is on, then writes a JSON summary of build, device,
 * screen and graphics details into a timestamped folder under persistent data and hands that
 * file's path to the probe to finish. Capture starts from the saved preference at load or from
 * SetHitchCapture, which creates one persistent owner object holding this component and a rolling
 * probe. Turning capture off, or quitting, calls Save. The static _active is the single running
 * capture, and every path clears it before tearing down.
 */
using System;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Conflux.Game
{
    /// <summary>
    /// An opt-in hitch capture: keeps frame timing while enabled and, when turned off or on quit,
    /// saves a summary with the device and graphics details next to it.
    /// </summary>
    public sealed class DevelopmentDiagnostics : MonoBehaviour
    {
        const string IdleStatus = "When enabled, the game keeps timing around the worst hitches. Turn it off to save locally.";
        /// <summary>
        /// At most one capture at a time; Save and OnDisable act only when it still points at them.
        /// </summary>
        static DevelopmentDiagnostics? _active;

        FrameSpikeProbe? _probe;
        string? _scene, _graphicsStart;
        bool _watchForHitches;

        public static bool WatchingForHitches => _active != null && _active._watchForHitches;
        public static string FrameStatus { get; private set; } = IdleStatus;

        /// <summary>
        /// Resets the statics at subsystem registration so a play session without a domain reload
        /// doesn't inherit a stale capture.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState()
        {
            _active = null;
            FrameStatus = IdleStatus;
        }
        [RuntimeInitializeOnLoadMethod]
        static void ResumeHitchCapture()
        {
            if (Preferences.Current.hitchCapture) StartHitchCapture();
        }

        public static void SetHitchCapture(bool enabled)
        {
            if (enabled)
            {
                // Enabling while a capture runs changes nothing and leaves the preference as it
                // is.
                if (_active != null) return;
                StartHitchCapture();
            }
            else if (WatchingForHitches) _active!.Save();
            // Stored after the save so the preference follows the switch even when the save fails.
            Preferences.Change(profile => profile.hitchCapture = enabled);
        }

        static void StartHitchCapture()
        {
            var owner = new GameObject("Hitch capture");
            // Kept across scene loads so a capture spans scene changes.
            DontDestroyOnLoad(owner);
            _active = owner.AddComponent<DevelopmentDiagnostics>();
            _active._watchForHitches = true;
            _active.Initialize(FrameSpikeProbe.BeginRolling(owner));
            FrameStatus = "Recording. Turn off Hitch capture to save.";
        }

        void Initialize(FrameSpikeProbe probe)
        {
            _probe = probe;
            _scene = SceneManager.GetActiveScene().name;
            _graphicsStart = MobileGraphicsOptions.DescribeCurrent();
        }

        void Save()
        {
            // Clearing _active before any work makes a second call, such as quit followed by
            // turning the switch off, return here.
            if (_active != this) return;
            _active = null;
            try
            {
                // A capture with no recorded frames writes no folder, but the finally block still
                // destroys its owner.
                if (_watchForHitches && !_probe!.HasFrames)
                {
                    FrameStatus = IdleStatus;
                    return;
                }
                // The UTC time to the second plus six hex characters of a GUID, so two saves in
                // the same second get different folders.
                string folder = Path.Combine(Application.persistentDataPath, "Diagnostics",
                    DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6]);
                Directory.CreateDirectory(folder);
                string graphicsEnd = MobileGraphicsOptions.DescribeCurrent();
                // The graphics description is taken at start and now, and
                // graphicsChangedAtEndpoints compares the two strings; pointerBits is 64 in a
                // 64-bit process, where IntPtr.Size is 8.
                var metadata = new FrameMetadata
                {
                    product = Application.version,
                    unity = Application.unityVersion,
                    platform = Application.platform.ToString(),
                    scene = _scene!,
                    sceneAtEnd = SceneManager.GetActiveScene().name,
                    cpu = SystemInfo.processorType,
                    gpu = SystemInfo.graphicsDeviceName,
                    graphicsApi = SystemInfo.graphicsDeviceType.ToString(),
                    operatingSystem = SystemInfo.operatingSystem,
                    width = Screen.width,
                    height = Screen.height,
                    pointerBits = IntPtr.Size * 8,
                    development = Debug.isDebugBuild,
                    graphicsAtStart = _graphicsStart!,
                    graphicsAtEnd = graphicsEnd,
                    graphicsChangedAtEndpoints = _graphicsStart != graphicsEnd,
                };
                string file = Path.Combine(folder, "frame-summary.json");
                File.WriteAllText(file, JsonUtility.ToJson(metadata, true));
                // The probe gets the summary's path after the summary is written.
                _probe!.Finish(file);
                FrameStatus = $"Saved timing capture: {folder}";
                Debug.Log(FrameStatus);
            }
            catch (Exception e)
            {
                // Any failure in writing is reported through FrameStatus and logged, and teardown
                // still runs.
                FrameStatus = "Capture failed: " + e.Message;
                Debug.LogException(e);
            }
            finally
            {
                // Always stop the probe: a hitch capture takes its whole owner object down,
                // otherwise only the probe and this component go.
                if (_watchForHitches) Destroy(gameObject);
                else { Destroy(_probe); Destroy(this); }
            }
        }

        // Quitting saves what the hitch capture has recorded so far.
        void OnApplicationQuit() { if (_watchForHitches) Save(); }

        void OnDisable()
        {
            // A hitch capture ends only through Save, so disabling it here does nothing.
            if (_active != this || _watchForHitches) return;
            _active = null;
            FrameStatus = "Capture failed: The scene ended before the capture finished.";
            Destroy(_probe);
            Destroy(this);
        }

        /// <summary>
        /// JsonUtility writes these public fields as the summary's keys.
        /// </summary>
        [Serializable]
        sealed class FrameMetadata
        {
            public string? product, unity, platform, scene, sceneAtEnd, cpu, gpu, graphicsApi, operatingSystem;
            public int width, height, pointerBits;
            public bool development;
            public string? graphicsAtStart, graphicsAtEnd;
            public bool graphicsChangedAtEndpoints;
        }
    }
}
