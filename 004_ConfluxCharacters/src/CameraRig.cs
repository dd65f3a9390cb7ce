/*
 * Places a fixed-pitch camera behind a ground-level aim point in LateUpdate, which runs after
 * default-order scripts. The aim is the target flattened to y = 0, pulled toward the CameraCue
 * point and backed off by its zoom. The result is then smoothed, snapped, or replaced by a
 * one-frame overview framing, and CameraShake adds offset and roll on top. A static registry of
 * enabled rigs carries the shadow and mobile SMAA settings to every live camera.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Conflux.Characters
{
    /// Fixed-pitch hero camera that smoothly follows its target.
    [DefaultExecutionOrder(100)]
    public sealed class CameraRig : MonoBehaviour
    {
        [SerializeField] float _pitchDegrees = 55f;
        [SerializeField] float _distance = 25f;
        [SerializeField] float _smoothTime = 0.18f;

        Camera _camera;

        [SerializeField] Transform _target;
        Vector3 _velocity;
        /// <summary>
        /// This is the smoothed position before shake. Shake touches only the transform, so it
        /// never feeds back into SmoothDamp.
        /// </summary>
        Vector3 _follow;
        bool _following;
        bool _snapNext;

        /// <summary>
        /// ShowOverview sets this flag and the next LateUpdate consumes it, so the overview must be
        /// requested every frame it should hold.
        /// </summary>
        bool _overviewDriven;
        Bounds _overviewBounds;
        float _overviewBlend;

        public CameraShake Shake { get; } = new();
        public CameraCue Cue { get; } = new();

        public void SetTarget(Transform target) => _target = target;

        public void SnapToTarget()
        {
            _snapNext = true;
            _velocity = Vector3.zero;
            Cue.Clear();
            // This subtracts 1.6 trauma, and because Add caps trauma at 1, any shake is zeroed.
            Shake.Step(1f);
        }

        public float? FollowDistanceOverride { get; set; }

        public void ShowOverview(Bounds bounds, float blend)
        {
            _overviewBounds = bounds;
            // A blend of 0 frames the bounds alone, and 1 gives the normal follow view.
            _overviewBlend = Mathf.Clamp01(blend);
            _overviewDriven = true;
        }

        /// Distance along the camera forward so every corner of bounds fits its frame.
        public static float FitDistance(Bounds bounds, Vector3 focus, float pitch, float fieldOfView, float aspect)
        {
            // In camera space, a point at depth z is in frame while |y| ≤ tangent·z and |x| ≤
            // horizontal·z. Backing off by d adds d to every depth, so each corner needs
            // max(|x|/horizontal, |y|/tangent) − z. With fov 60, tangent is 0.577, and a corner 5
            // up at depth 0 needs 8.66; the result is never negative.
            var inverse = Quaternion.Inverse(DesiredRotation(pitch));
            var tangent = Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            var horizontal = tangent * Mathf.Max(0.1f, aspect);
            var needed = 0f;
            for (var i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the minus or plus extent on x, y and z, which covers
                // all eight corners.
                var corner = bounds.center + Vector3.Scale(bounds.extents, new Vector3(
                    (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                var local = inverse * (corner - focus);
                needed = Mathf.Max(needed, Mathf.Max(Mathf.Abs(local.x) / horizontal, Mathf.Abs(local.y) / tangent) - local.z);
            }
            return needed;
        }

        public static Vector3 DesiredPosition(Vector3 targetPosition, float pitchDegrees, float distance)
        {
            // Forward is (0, −sin p, cos p), so the camera sits d·sin p above the aim and d·cos p
            // behind it; pitch 55 with distance 25 gives about 20.5 up and 14.3 back.
            var forward = DesiredRotation(pitchDegrees) * Vector3.forward;
            return targetPosition - forward * distance;
        }

        public static Quaternion DesiredRotation(float pitchDegrees) => Quaternion.Euler(pitchDegrees, 0f, 0f);

        void Awake()
        {
            transform.rotation = DesiredRotation(_pitchDegrees);
            if (TryGetComponent(out _camera)) ConfigureRendering(_camera);
        }

        void OnEnable()
        {
            Active.Add(this);
            // Only enabled rigs are in Active, so settings changed while this rig was disabled are
            // applied here instead.
            if (_camera != null)
            {
                ConfigureRendering(_camera);
                _camera.GetUniversalAdditionalCameraData().renderShadows = _shadowsEnabled;
            }
        }

        void OnDisable() => Active.Remove(this);

        /// Static fields outlive a scene reload; reset at boot.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetRendering()
        {
            Active.Clear();
            _mobileSmaa = true;
            _shadowsEnabled = true;
        }

        public static void SetShadowsEnabled(bool enabled)
        {
            _shadowsEnabled = enabled;
            foreach (var rig in Active)
                if (rig._camera != null) rig._camera.GetUniversalAdditionalCameraData().renderShadows = enabled;
        }

        public static void SetMobileSmaa(bool enabled)
        {
            if (!Application.isMobilePlatform) return;
            _mobileSmaa = enabled;
            foreach (var rig in Active)
                if (rig._camera != null) ConfigureRendering(rig._camera);
        }

        /// SMAA is always on for non-mobile platforms; on mobile it follows the SMAA setting.
        public static void ConfigureRendering(Camera camera)
        {
            ConfigureRendering(camera, !Application.isMobilePlatform || _mobileSmaa);
        }

        public static void ConfigureRendering(Camera camera, bool smaa)
        {
            camera.allowMSAA = true;
            var data = camera.GetUniversalAdditionalCameraData();
            data.renderPostProcessing = true;
            data.stopNaN = true;
            data.antialiasing = smaa ? AntialiasingMode.SubpixelMorphologicalAntiAliasing : AntialiasingMode.None;
            data.antialiasingQuality = AntialiasingQuality.High;
        }

        void LateUpdate()
        {
            var overview = _overviewDriven;
            _overviewDriven = false;
            // The overview flag was already consumed above, so a frame without a target still
            // drops the request.
            if (_target == null) return;

            if (!_following)
            {
                _follow = transform.position;
                _following = true;
            }

            var aim = _target.position;
            aim.y = 0f;

            var (zoom, focus) = Cue.Step(Time.unscaledTime);
            var follow = FollowDistanceOverride ?? _distance;
            // A focus of 0 keeps the target and 1 aims at the cue point; a zoom of 0.5 halves the
            // follow distance.
            if (focus > 0f) aim = Vector3.Lerp(aim, new Vector3(Cue.Point.x, 0f, Cue.Point.z), focus);

            var desired = DesiredPosition(aim, _pitchDegrees, follow * zoom);

            if (overview && TryGetComponent<Camera>(out var cam))
            {
                var overviewCenter = new Vector3(_overviewBounds.center.x, 0f, _overviewBounds.center.z);
                // This is at least the follow distance, or the fit distance with an 8% margin; the
                // cue's zoom is not used in overview.
                var needed = Mathf.Max(
                    follow,
                    FitDistance(_overviewBounds, overviewCenter, _pitchDegrees, cam.fieldOfView, cam.aspect) * 1.08f);
                desired = DesiredPosition(
                    Vector3.Lerp(overviewCenter, aim, _overviewBlend),
                    _pitchDegrees,
                    Mathf.Lerp(needed, follow, _overviewBlend));
                // Zeroing velocity lets smoothing restart cleanly from the overview framing once
                // requests stop.
                _follow = desired;
                _velocity = Vector3.zero;
            }
            else if (_snapNext) _follow = desired;
            else _follow = Vector3.SmoothDamp(_follow, desired, ref _velocity, _smoothTime);
            _snapNext = false;

            Shake.Step(Time.deltaTime);
            var rotation = DesiredRotation(_pitchDegrees);
            var offset = Shake.Offset(Time.time);
            // The shake offset is rotated into the camera plane so it never moves along the view
            // axis, and roll turns about local forward.
            transform.SetPositionAndRotation(
                _follow + rotation * new Vector3(offset.x, offset.y, 0f),
                rotation * Quaternion.Euler(0f, 0f, Shake.Roll(Time.time)));
        }

        void OnValidate()
        {
            transform.rotation = DesiredRotation(_pitchDegrees);
        }

        static readonly HashSet<CameraRig> Active = new();
        static bool _mobileSmaa = true;
        static bool _shadowsEnabled = true;
    }
}
