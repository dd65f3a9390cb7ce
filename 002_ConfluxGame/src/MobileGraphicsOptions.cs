using System;
using System.Collections.Generic;
using System.Globalization;
using Conflux.Characters;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Conflux.Game
{
    /// <summary>
    /// Builds and applies per-quality mobile copies of the active URP pipeline asset, and
    /// restores the original pipeline when the app quits.
    /// </summary>
    public static class MobileGraphicsOptions
    {
        private static UniversalRenderPipelineAsset _source;
        private static UniversalRenderPipelineAsset _runtime;
        private static RenderPipelineAsset _previousQuality;
        private static MobileGraphicsQuality _applied;

        /// <summary>
        /// Any value other than High or BatterySaver, including an undefined enum value, is treated
        /// as Balanced.
        /// </summary>
        public static MobileGraphicsQuality Normalize(MobileGraphicsQuality quality) =>
            quality is MobileGraphicsQuality.High or MobileGraphicsQuality.BatterySaver
                ? quality
                : MobileGraphicsQuality.Balanced;

        public static void ConfigureCamera(UnityEngine.Camera camera, MobileGraphicsQuality quality, bool mobile)
        {
            CameraRig.ConfigureRendering(camera, !mobile || Normalize(quality) == MobileGraphicsQuality.High);
        }

        public static UniversalRenderPipelineAsset CreatePipeline(
            UniversalRenderPipelineAsset source,
            MobileGraphicsQuality quality)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            quality = Normalize(quality);
            var pipeline = UnityEngine.Object.Instantiate(source);
            pipeline.name = "Conflux mobile " + quality;
            pipeline.hideFlags = HideFlags.DontSave;
            pipeline.msaaSampleCount = quality switch
            {
                MobileGraphicsQuality.BatterySaver => 1,
                MobileGraphicsQuality.High => 4,
                _ => 2,
            };
            // Every quality other than High caps these values with Mathf.Min, so a source asset
            // that is already lighter than the target keeps its own lower setting. For example, a
            // source renderScale of 0.6 stays 0.6 under Balanced and drops to 0.5 under Battery
            // Saver.
            if (quality != MobileGraphicsQuality.High)
            {
                var saver = quality == MobileGraphicsQuality.BatterySaver;
                pipeline.renderScale = Mathf.Min(source.renderScale, saver ? 0.5f : 0.75f);
                pipeline.shadowCascadeCount = Mathf.Min(source.shadowCascadeCount,
                    saver ? 1 : 2);
                pipeline.mainLightShadowmapResolution = Mathf.Min(
                    source.mainLightShadowmapResolution, saver ? 512 : 1024);
                pipeline.additionalLightsShadowmapResolution = Mathf.Min(
                    source.additionalLightsShadowmapResolution, saver ? 512 : 1024);
            }
            // If renderer configuration throws, the half-built copy is released here, so a failed
            // build never leaves an untracked asset behind.
            try
            {
                MobileRendererOptions.Configure(pipeline, quality);
                return pipeline;
            }
            catch
            {
                DestroyPipeline(pipeline);
                throw;
            }
        }

        /// <summary>
        /// Release a pipeline copy this manager no longer owns — used when a profile switch
        /// replaces it, so retired copies cannot pile up for the whole session.
        /// </summary>
        public static void DestroyPipeline(UniversalRenderPipelineAsset pipeline) =>
            MobileRendererOptions.Release(pipeline);

        public static void Apply(ProfileData profile)
        {
            if (!Application.isMobilePlatform) return;
            var quality = Normalize(profile.mobileGraphicsQuality);
            // The SMAA choice is set before the early return, so it follows the profile even when
            // the pipeline itself is reused.
            CameraRig.SetMobileSmaa(quality == MobileGraphicsQuality.High);
            // This returns early only when the same quality is still the active pipeline. If
            // something else has replaced QualitySettings.renderPipeline, a fresh copy is built
            // again.
            if (_runtime != null && _applied == quality && QualitySettings.renderPipeline == _runtime)
                return;
            // The original pipeline is captured only once per run. Later copies are always cloned
            // from this first source, never from an earlier mobile copy.
            if (_source == null)
            {
                _previousQuality = QualitySettings.renderPipeline;
                _source = (_previousQuality ?? GraphicsSettings.defaultRenderPipeline) as UniversalRenderPipelineAsset;
                // When neither the quality pipeline nor the default pipeline is a URP asset, the
                // profile is left unapplied and nothing is cached.
                if (_source == null) return;
            }
            var runtime = CreatePipeline(_source, quality);
            var previousRuntime = _runtime;
            // The new copy is installed before the old one is destroyed, so the active pipeline
            // never points at a destroyed asset.
            _runtime = runtime;
            _applied = quality;
            QualitySettings.renderPipeline = runtime;
            if (previousRuntime != null) DestroyPipeline(previousRuntime);
            // Removing the handler before adding it keeps exactly one quitting subscription,
            // however many times Apply runs.
            Application.quitting -= Release;
            Application.quitting += Release;
        }

        public static string DescribeCurrent()
        {
            var pipeline = (QualitySettings.renderPipeline ?? GraphicsSettings.defaultRenderPipeline)
                as UniversalRenderPipelineAsset;
            var summary = string.Format(CultureInfo.InvariantCulture,
                "quality={0}; targetFps={1}; screen={2}x{3}",
                Normalize(Preferences.Current.mobileGraphicsQuality), Application.targetFrameRate,
                Screen.width, Screen.height);
            if (pipeline == null) return summary + "; URP=unavailable";
            return summary + string.Format(CultureInfo.InvariantCulture,
                "; renderScale={0:0.00}; msaa={1}; cascades={2}; mainShadowMap={3}; " +
                    "additionalShadowMap={4}; shadowDistance={5:0.0}",
                pipeline.renderScale, pipeline.msaaSampleCount, pipeline.shadowCascadeCount,
                pipeline.mainLightShadowmapResolution, pipeline.additionalLightsShadowmapResolution,
                pipeline.shadowDistance) +
                "; " + MobileRendererOptions.Describe(pipeline);
        }

        /// <summary>
        /// This runs at subsystem registration, so a new Play session starts with no cached source,
        /// runtime copy or previous pipeline from the last run.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Release()
        {
            Application.quitting -= Release;
            if (_runtime != null)
            {
                // The previous pipeline is restored only while this copy is still the active one,
                // so a pipeline installed by other code is left in place.
                if (QualitySettings.renderPipeline == _runtime)
                    QualitySettings.renderPipeline = _previousQuality;
                DestroyPipeline(_runtime);
            }
            _runtime = null;
            _source = null;
            _previousQuality = null;
        }
    }

    /// <summary>
    /// Explicit Android preview for desktop and CI. Device-specific decisions must still read
    /// the platform; Unity runs Android code on the desktop editor, so this flag cannot be one.
    /// </summary>
    public static class MobileInputMode
    {
        public static bool Preview { get; set; }
        public static bool Enabled => UnityEngine.Application.isMobilePlatform || Preview;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset() => Preview = false;
    }

    /// <summary>
    /// Routes platform focus and pause through one sequence: an input cannot fire across the
    /// interruption, then the app is halted only after that cleanup has completed.
    /// </summary>
    [UnityEngine.RequireComponent(typeof(LocalPlayerInput))]
    public sealed class MobileLifecycle : UnityEngine.MonoBehaviour
    {
        private MobileLifecyclePolicy _policy;

        private void Awake()
        {
            var input = GetComponent<LocalPlayerInput>();
            // The SimRunner is looked up on every pause edge rather than cached in Awake, and a
            // missing runner simply skips the pause.
            _policy = new MobileLifecyclePolicy(input.Interrupt, paused =>
                GetComponent<SimRunner>()?.SetApplicationPaused(paused));
        }

        private void OnApplicationFocus(bool focused) => _policy?.Focus(focused);
        private void OnApplicationPause(bool paused) => _policy?.Pause(paused);
    }

    /// <summary>
    /// Decouples Unity callback ownership from the policy: the engine reports a system edge
    /// exactly once, while simulation advancement remains a separate frame concern.
    /// </summary>
    public sealed class MobileLifecyclePolicy
    {
        private readonly Action _clear;
        private readonly Action<bool> _pauseChanged;
        private bool _paused;

        /// <summary>
        /// <paramref name="pauseChanged"/> receives each pause transition AFTER the clear has
        /// run, so a sim halted there can never tick on a press the interruption already
        /// disowned.
        /// </summary>
        public MobileLifecyclePolicy(Action clear, Action<bool> pauseChanged = null)
        {
            _clear = clear;
            _pauseChanged = pauseChanged;
        }

        public void Focus(bool focused)
        {
            // Losing focus clears input but does not change the pause state; only Pause reports
            // pause transitions.
            if (!focused) _clear();
        }

        public void Pause(bool paused)
        {
            // Every system edge clears, including a redundant pause callback. Mobile OSes can
            // legitimately replay or reorder these edges, and a stale movement hold must not
            // reapply merely because the latest platform value was unchanged.
            _clear();
            // The callback fires only when the pause state actually changes. The first
            // Pause(false) after construction therefore clears input but invokes nothing.
            if (_paused == paused) return;
            _paused = paused;
            _pauseChanged?.Invoke(paused);
        }
    }

    /// <summary>
    /// Replaces the URP renderer list on one disposable asset copy with mobile copies of each
    /// renderer and its features. SSAO is disabled or downsampled per quality, and soft-shadow
    /// settings are lowered through the asset's serialized state.
    /// </summary>
    public static class MobileRendererOptions
    {
        private static readonly Dictionary<UniversalRenderPipelineAsset, Owned> Copies =
            new Dictionary<UniversalRenderPipelineAsset, Owned>();
        private static readonly HashSet<Owned> Pending = new HashSet<Owned>();
        private static bool _quitting;

        [Serializable] private sealed class RendererRefs
        {
            public ScriptableRendererData[] m_RendererDataList;
        }

        [Serializable] private sealed class Shadows
        {
            public bool m_SoftShadowsSupported;
            public SoftShadowQuality m_SoftShadowQuality;
        }

        // Mirrors the serialized SSAO settings so the Downsample flag can be read back.
        // A missing member reads as false.
        [Serializable] private sealed class Ao { public AoSettings m_Settings; }
        [Serializable] private sealed class AoSettings { public bool Downsample; }

        private sealed class Owned
        {
            public readonly List<ScriptableRendererData> Renderers =
                new List<ScriptableRendererData>();
            public readonly List<ScriptableRendererFeature> Features =
                new List<ScriptableRendererFeature>();
        }

        public static void Configure(UniversalRenderPipelineAsset copy, MobileGraphicsQuality quality)
        {
            if (copy == null) throw new ArgumentNullException(nameof(copy));
            // Each copy may be configured only once; its owned renderers and features are tracked
            // per asset, keyed by the copy itself.
            if (Copies.ContainsKey(copy))
                throw new InvalidOperationException("Configure requires a fresh pipeline copy.");
            quality = MobileGraphicsOptions.Normalize(quality);

            Application.quitting -= OnQuitting;
            Application.quitting += OnQuitting;
            var owned = new Owned();
            // The copy is registered before any instantiation, so the catch below can release
            // whatever was created before a failure.
            Copies.Add(copy, owned);
            try
            {
                var originals = copy.rendererDataList;
                var replacements = new ScriptableRendererData[originals.Length];
                for (var r = 0; r < originals.Length; r++)
                {
                    var original = originals[r];
                    // A null renderer slot stays null in the replacement array, so renderer
                    // indices still line up with the source asset.
                    if (original == null) continue;
                    var data = UnityEngine.Object.Instantiate(original);
                    owned.Renderers.Add(data);
                    data.name = original.name + " (mobile)";
                    data.hideFlags = HideFlags.DontSave;
                    data.rendererFeatures.Clear();
                    foreach (var feature in original.rendererFeatures)
                    {
                        // Null feature slots are kept as nulls so feature indices match the
                        // original renderer.
                        if (feature == null) { data.rendererFeatures.Add(null); continue; }
                        var copyFeature = UnityEngine.Object.Instantiate(feature);
                        owned.Features.Add(copyFeature);
                        copyFeature.name = feature.name + " (mobile)";
                        copyFeature.hideFlags = HideFlags.DontSave;
                        if (copyFeature is ScreenSpaceAmbientOcclusion ao)
                        {
                            // Battery Saver drops the pass; Balanced runs it at half resolution.
                            if (quality == MobileGraphicsQuality.BatterySaver) ao.SetActive(false);
                            else if (quality == MobileGraphicsQuality.Balanced) HalfResolution(ao);
                        }
                        // This disposes the clone's runtime resources right after instantiation,
                        // before it joins the renderer.
                        copyFeature.Dispose();
                        data.rendererFeatures.Add(copyFeature);
                    }
                    data.SetDirty();
                    replacements[r] = data;
                }

                // The renderer list is written through serialization because the copy is given its
                // replacement list this way rather than through a public setter.
                JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(
                    new RendererRefs { m_RendererDataList = replacements }), copy);
                var shadows = JsonUtility.FromJson<Shadows>(JsonUtility.ToJson(copy));
                if (quality == MobileGraphicsQuality.BatterySaver)
                    shadows.m_SoftShadowsSupported = false;
                else if (quality == MobileGraphicsQuality.Balanced)
                    shadows.m_SoftShadowQuality = (SoftShadowQuality)Mathf.Min(
                        (int)shadows.m_SoftShadowQuality, (int)SoftShadowQuality.Medium);
                JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(shadows), copy);
            }
            catch
            {
                Release(copy);
                throw;
            }
        }

        // URP 17 exposes no downsample property; its serialized Settings own the value. Verifying
        // the required member keeps a serializer shape change from becoming a silent no-op.
        private static void HalfResolution(ScreenSpaceAmbientOcclusion ao)
        {
            var json = JsonUtility.ToJson(ao);
            // Applying this a second time does nothing. Any other serialized shape throws, and
            // Configure's catch then releases the copy.
            if (json.Contains("\"Downsample\":true")) return;
            if (!json.Contains("\"Downsample\":false"))
                throw new InvalidOperationException("URP SSAO Downsample serialization is unavailable.");
            JsonUtility.FromJsonOverwrite(
                json.Replace("\"Downsample\":false", "\"Downsample\":true"), ao);
        }

        public static string Describe(UniversalRenderPipelineAsset pipeline)
        {
            if (pipeline == null) return "SSAO=unavailable; softShadows=unavailable";
            var ssao = new System.Text.StringBuilder("SSAO=");
            var any = false;
            var renderers = pipeline.rendererDataList;
            for (var r = 0; r < renderers.Length; r++)
            {
                if (renderers[r] == null) continue;
                var features = renderers[r].rendererFeatures;
                for (var f = 0; f < features.Count; f++)
                {
                    if (features[f] is not ScreenSpaceAmbientOcclusion ao) continue;
                    if (any) ssao.Append(',');
                    var downsample = JsonUtility.FromJson<Ao>(JsonUtility.ToJson(ao));
                    ssao.Append(r).Append('/').Append(f)
                        .Append("(active=").Append(ao.isActive)
                        .Append(",downsample=")
                        .Append(downsample.m_Settings != null && downsample.m_Settings.Downsample)
                        .Append(')');
                    any = true;
                }
            }
            if (!any) ssao.Append("none");
            var shadows = JsonUtility.FromJson<Shadows>(JsonUtility.ToJson(pipeline));
            return ssao.Append("; softShadows=").Append(shadows.m_SoftShadowsSupported)
                .Append("; softShadowQuality=").Append(shadows.m_SoftShadowQuality)
                .ToString();
        }

        public static void Release(UniversalRenderPipelineAsset copy)
        {
            if (copy is null) return;
            // An asset that was never configured is still destroyed; it just has no owned
            // renderers or features to free.
            Copies.TryGetValue(copy, out var owned);
            Copies.Remove(copy);
            Destroy(copy);
            if (owned == null) return;
            // During play, owned objects are freed a frame later, while during quit or in edit
            // mode they are freed immediately. Pending records the object so that quitting can
            // flush it first.
            if (Application.isPlaying && !_quitting) { Pending.Add(owned); ReleaseNextFrame(owned); }
            else DestroyOwned(owned);
        }

        private static async void ReleaseNextFrame(Owned owned)
        {
            // URP's renderer lists can retain disposable feature instances until after the asset's
            // OnDisable/Destroy pass. Destroy that retained graph itself, but only after the
            // synchronous call stack that may still hold a reference has completed.
            await Awaitable.NextFrameAsync();
            // Remove returns false when OnQuitting has already destroyed this entry, which
            // prevents a second destroy.
            if (Pending.Remove(owned)) DestroyOwned(owned);
        }

        private static void DestroyOwned(Owned owned)
        {
            for (var f = 0; f < owned.Features.Count; f++)
            {
                var feature = owned.Features[f];
                if (feature == null) continue;
                // A feature whose Dispose throws is still destroyed, and the remaining features
                // are still processed.
                try { feature.Dispose(); }
                catch (Exception ex) { Debug.LogException(ex); }
                Destroy(feature);
            }
            for (var r = 0; r < owned.Renderers.Count; r++) Destroy(owned.Renderers[r]);
            owned.Features.Clear();
            owned.Renderers.Clear();
        }

        private static void Destroy(UnityEngine.Object value)
        {
            if (value == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(value);
            else UnityEngine.Object.DestroyImmediate(value);
        }

        private static void OnQuitting()
        {
            _quitting = true;
            // The keys are copied into a new list because Release removes entries from Copies
            // while this loop runs.
            foreach (var copy in new List<UniversalRenderPipelineAsset>(Copies.Keys)) Release(copy);
            foreach (var owned in Pending) DestroyOwned(owned);
            Pending.Clear();
        }

        // A repeated Play must not inherit the previous run's quit flag or pending destruction.
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            // Flushing here frees anything the previous run left behind before the quit flag is
            // cleared.
            OnQuitting(); _quitting = false;
            Application.quitting -= OnQuitting; Application.quitting += OnQuitting;
        }
    }

    /// <summary>
    /// Gives rendering the full display rectangle on mobile and widens the CameraRig's follow
    /// distance; both are restored when mobile input is off or the component is disabled.
    /// </summary>
    [UnityEngine.DefaultExecutionOrder(99)]
    [UnityEngine.RequireComponent(typeof(UnityEngine.Camera))]
    public sealed class MobileViewport : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Mobile deliberately uses the full-screen viewport, including under the platform's
        /// top/bottom system cutouts.
        /// </summary>
        public static UnityEngine.Rect Fit(
            UnityEngine.Rect safePixels, UnityEngine.Vector2 screenPixels)
        {
            // The safe area and screen size are ignored; the viewport always covers the full
            // screen.
            return new UnityEngine.Rect(0, 0, 1, 1);
        }

        private UnityEngine.Camera _camera;
        private CameraRig _rig;
        private UnityEngine.Rect _original;
        private bool _applied;

        private void Awake()
        {
            _camera = GetComponent<UnityEngine.Camera>();
            _rig = GetComponent<CameraRig>();
            _original = _camera.rect;
        }

        private void LateUpdate()
        {
            if (MobileInputMode.Enabled)
            {
                _camera.rect = Fit(UnityEngine.Screen.safeArea,
                    new UnityEngine.Vector2(UnityEngine.Screen.width, UnityEngine.Screen.height));
                // The follow distance is written again every frame while mobile input is enabled.
                if (_rig != null) _rig.FollowDistanceOverride = 25;
                _applied = true;
            }
            else Restore();
        }

        private void Restore()
        {
            // Restore changes only what this component applied, so a disabled component does not
            // overwrite settings it never changed.
            if (_applied && _camera != null) _camera.rect = _original;
            if (_applied && _rig != null) _rig.FollowDistanceOverride = null;
            _applied = false;
        }

        private void OnDisable() => Restore();
    }

    /// <summary>
    /// Gesture arbitration and a bounded release queue for touch input. Each finger owns one
    /// action; a held Basic touch starts firing once it has been held long enough or dragged.
    /// </summary>
    public sealed class TouchInputState
    {
        /// <summary>Hold time after which a held Basic touch starts firing.</summary>
        public const double HoldSeconds = 0.18;

        /// <summary>
        /// Maximum number of queued releases; releases beyond it are counted as rejected.
        /// </summary>
        public const int QueueCapacity = 8;

        private Vec2 _move;
        private Vec2 _movementFacing;
        private Vec2 _aim;
        private Vec2 _aimOffset;
        private bool _relativeAim;
        private bool _hasAim;

        private readonly Dictionary<int, Gesture> _gestures = new Dictionary<int, Gesture>();
        private readonly List<Release> _releases = new List<Release>(QueueCapacity);
        private bool _basicLatched;
        private Vec2 _basicAim;
        private bool _basicRelative;
        private int _basicRecastId;
        private Buttons _previous;
        private Buttons _pressed;

        public Vec2 HeldMove => _move;
        public Vec2 AimPoint => _aim;
        public bool HasAim => _hasAim;
        public int PendingCount => _releases.Count;
        public int RejectedReleases { get; private set; }
        public Vec2 CasterPosition { get; set; }

        private sealed class Gesture
        {
            public Buttons Action;
            public double Started;
            public Vec2 Aim;
            public Vec2 Offset;
            public bool Relative;
            public bool Firing;
            public bool CancelZone;
            public bool FollowMoveForDash;
            public bool PreserveAim;
            // Read again at release: the controller link can drop while a finger is still down,
            // and a recast queued after that must not fire into a vacant player slot.
            public Func<bool> ReleaseAllowed;
            public int RecastId;
        }

        private readonly struct Release
        {
            public readonly Buttons Action;
            public readonly Vec2 Aim;
            public readonly bool Relative;
            public readonly bool FollowMoveForDash;
            public readonly bool PreserveAim;
            public readonly Func<bool> Allowed;
            public readonly int RecastId;
            public Release(Buttons action, Vec2 aim, bool relative,
                bool followMoveForDash, bool preserveAim, Func<bool> allowed, int recastId)
            {
                Action = action;
                Aim = aim;
                Relative = relative;
                FollowMoveForDash = followMoveForDash;
                PreserveAim = preserveAim;
                Allowed = allowed;
                RecastId = recastId;
            }
        }

        public void Begin(int pointerId, Buttons action, double nowSeconds, Vec2 aim,
            bool preserveAim = false, Func<bool> releaseAllowed = null, int recastId = 0)
        {
            if (recastId < 0) throw new ArgumentOutOfRangeException(nameof(recastId));
            // The test action & (action - 1) is nonzero when more than one flag is set. For
            // example, 0b0110 & 0b0101 gives 0b0100, which is rejected.
            if (action == Buttons.None || (action & (action - 1)) != 0)
                throw new ArgumentException("A touch owns exactly one action.", nameof(action));
            // A pointer that never delivered its matching End (system gesture, lost capture) would
            // otherwise stay resident forever and keep rewriting the aim every fixed frame from
            // stale data, fighting whatever the player had dragged over it since.
            Cancel(pointerId);
            foreach (var gesture in _gestures.Values)
                if (gesture.Action == action) return; // one finger per ability role
            _gestures.Add(pointerId, new Gesture { Action = action, Started = nowSeconds, Aim = aim,
                Offset = aim - CasterPosition,
                Relative = action == Buttons.Dash, PreserveAim = preserveAim,
                ReleaseAllowed = releaseAllowed, RecastId = recastId });
            // A source that keeps its own cursor asks for the shared aim to be left untouched.
            if (!preserveAim) SetAim(aim);
        }

        public void Adjust(int pointerId, Vec2 aim, bool dragged, bool cancelZone,
            bool relative = false)
        {
            if (!_gestures.TryGetValue(pointerId, out var gesture)) return;
            gesture.Aim = aim;
            gesture.Offset = aim - CasterPosition;
            // Dash stays relative no matter which flag the caller passes.
            gesture.Relative = relative || gesture.Action == Buttons.Dash;
            gesture.CancelZone = cancelZone;
            // A held Dash finger that has not dragged follows the movement stick instead.
            gesture.FollowMoveForDash = gesture.Action == Buttons.Dash && !dragged;
            if (!gesture.PreserveAim) SetAim(aim, gesture.Relative);
            // Bound to this exact finger: a release at this point must shoot what is here.
            if (gesture.Action == Buttons.Primary && dragged && !cancelZone) StartFire(gesture);
        }

        /// <summary>
        /// Ends a finger's gesture. A release inside the cancel zone (or an explicit cancel)
        /// drops it; a held Basic that is already firing queues nothing; any other release is
        /// queued, or counted as rejected when the queue is full.
        /// </summary>
        public void End(int pointerId, double nowSeconds, bool? cancelOnRelease = default)
        {
            if (!_gestures.TryGetValue(pointerId, out var gesture)) return;
            if (cancelOnRelease ?? gesture.CancelZone) { Cancel(pointerId); return; }
            // A Basic tap that is held past HoldSeconds counts as firing at release. Because it is
            // already firing, the following check queues nothing, since the held fire already set
            // the press.
            if (gesture.Action == Buttons.Primary && nowSeconds - gesture.Started >= HoldSeconds)
                StartFire(gesture);
            if (gesture.Action != Buttons.Primary || !gesture.Firing)
            {
                // Once eight releases are queued, further ones are counted in RejectedReleases,
                // and no press bit is set for them.
                if (_releases.Count < QueueCapacity)
                {
                    _releases.Add(new Release(gesture.Action,
                        gesture.Relative ? gesture.Offset : gesture.Aim, gesture.Relative,
                        gesture.FollowMoveForDash, gesture.PreserveAim, gesture.ReleaseAllowed,
                        gesture.RecastId));
                    _pressed |= gesture.Action;
                }
                else
                {
                    RejectedReleases++;
                }
            }
            _gestures.Remove(pointerId);
        }

        public void Cancel(int pointerId)
        {
            if (_gestures.TryGetValue(pointerId, out var gesture) && gesture.Action == Buttons.Primary)
            {
                _basicLatched = false;
                // Cancelling a Basic finger withdraws any press it set this frame that has not yet
                // been taken.
                _pressed &= ~Buttons.Primary;
            }
            _gestures.Remove(pointerId);
        }

        /// <summary>
        /// Drop every live and queued gesture and reset movement, aim and pressed state.
        /// </summary>
        public void Clear()
        {
            _gestures.Clear();
            _releases.Clear();
            _move = Vec2.Zero;
            _movementFacing = Vec2.Zero;
            _aim = Vec2.Zero;
            _hasAim = false;
            _relativeAim = false;
            _basicLatched = false;
            _basicRecastId = 0;
            _previous = Buttons.None;
            _pressed = Buttons.None;
        }

        /// <summary>Clamps the held move to unit length and remembers its facing.</summary>
        public void SetMove(Vec2 move)
        {
            _move = move.ClampLength(1);
            // A zero move keeps the last facing instead of resetting it.
            if (_move != Vec2.Zero) _movementFacing = _move.Normalized();
        }

        /// <summary>
        /// A caller that stops sending aim freezes the previous point.
        /// </summary>
        public void SetAim(Vec2 aim, bool relative = false)
        {
            _aim = aim;
            _aimOffset = aim - CasterPosition;
            _relativeAim = relative;
            _hasAim = true;
        }

        public Buttons TakePressed()
        {
            var pressed = _pressed; _pressed = Buttons.None; return pressed;
        }

        public void Advance(double nowSeconds)
        {
            foreach (var gesture in _gestures.Values)
                if (gesture.Action == Buttons.Primary && !gesture.CancelZone &&
                    nowSeconds - gesture.Started >= HoldSeconds)
                    StartFire(gesture);
        }

        /// <summary>
        /// One tick's command: the held move, the Basic fire while it is latched, and at most one
        /// queued release. A release whose action was held in the previous command waits a tick,
        /// so the sim sees a fresh press; a release no longer allowed is dropped.
        /// </summary>
        public PlayerCommand Read(int playerId, Vec2 casterPosition, Vec2 currentAim)
        {
            CasterPosition = casterPosition;
            var held = Buttons.None;
            RecastIntents recasts = default;
            Vec2 aim = !_hasAim ? currentAim : _relativeAim ? casterPosition + _aimOffset : _aim;
            if (_basicLatched)
            {
                held |= Buttons.Primary;
                aim = _basicRelative ? casterPosition + _basicAim : _basicAim;
                recasts = recasts.With(SlotOf(Buttons.Primary), _basicRecastId);
                // The latch outlives its finger by one read, so a fire that began and ended
                // between two reads still reaches a command.
                bool firing = false;
                foreach (var gesture in _gestures.Values)
                    firing |= gesture.Action == Buttons.Primary && gesture.Firing;
                if (!firing) _basicLatched = false;
            }
            while (_releases.Count > 0 && (_previous & _releases[0].Action) == 0)
            {
                var release = _releases[0];
                _releases.RemoveAt(0);
                if (release.Allowed != null && !release.Allowed()) continue;
                held |= release.Action;
                aim = release.FollowMoveForDash ? casterPosition + _movementFacing
                    : release.Relative ? casterPosition + release.Aim : release.Aim;
                int slot = SlotOf(release.Action);
                if (slot >= 0) recasts = recasts.With(slot, release.RecastId);
                break;
            }
            _previous = held;
            return new PlayerCommand(playerId, _move, aim, held, null, recasts);
        }

        private static int SlotOf(Buttons action)
        {
            for (int slot = 0; slot < 4; slot++)
                if (PlayerState.ButtonFor(slot) == action) return slot;
            return -1;
        }

        private void StartFire(Gesture gesture)
        {
            if (!gesture.Firing)
            {
                gesture.Firing = true;
                _basicLatched = true;
                _pressed |= Buttons.Primary;
            }
            // Keep the finger's most recent aim, not only the one from the frame firing began.
            _basicAim = gesture.Relative ? gesture.Offset : gesture.Aim;
            _basicRelative = gesture.Relative;
            _basicRecastId = gesture.RecastId;
        }
    }
}
