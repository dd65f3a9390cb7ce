using System;
using System.Collections.Generic;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// The mage's hat and staff. They are handed down to the floor while the
    /// death state plays and taken back up while the rise state plays. A look
    /// may swap in its own hat, with its loose copy, and its own staff mesh.
    ///
    /// While the hat is down, the worn hat is hidden and its loose copy is
    /// shown falling from the head to its floor spot. The staff moves from
    /// its held pose to its floor pose. The staff is kept above the floor by
    /// scanning its mesh's vertices.
    /// </summary>
    public sealed class MageProps : MonoBehaviour
    {
        /// <summary>How far through death's descent the hat and staff are handed over.</summary>
        [SerializeField] private float[] _fallCurve = Array.Empty<float>();

        /// <summary>How far through rise the hat and staff are taken back up.</summary>
        [SerializeField] private float[] _riseCurve = Array.Empty<float>();

        /// <summary>The loose hat's rotation on the floor, relative to the mage.</summary>
        [SerializeField] private Quaternion _hatFloorRot = Quaternion.identity;

        [SerializeField] private Animator _animator;
        [SerializeField] private Transform _staff;
        [SerializeField] private MeshFilter _staffMesh;
        [SerializeField] private SkinnedMeshRenderer _hat;
        [SerializeField] private Transform _head;
        [SerializeField] private MeshFilter _looseHat;
        [SerializeField] private Pose _staffFloor;
        [SerializeField] private Pose _staffHover;
        [SerializeField] private Vector3 _hatSpot;
        [SerializeField] private Vector3 _hatCentre;

        private static readonly int DeathHash = Animator.StringToHash("Death");
        private static readonly int RiseHash = Animator.StringToHash("Rise");

        private float _w;
        private float _h = 1f;
        private readonly List<ParticleSystem> _hatParticles = new List<ParticleSystem>();
        private bool _ready;
        private Vector3 _staffLocalPos;
        private Quaternion _staffLocalRot;
        private Vector3[] _staffVerts;
        private Renderer _staffRenderer;

        private bool _defaults;
        private SkinnedMeshRenderer _defaultHat;
        private Mesh _defaultLoose;
        private Vector3 _defaultCentre;
        private Vector3 _defaultSpot;
        private MeshFilter _defaultStaffMesh;
        private bool _hatOff;

        public float StaffWeight => _w;

        public float HatWeight => _w;

        private void LateUpdate() => Step(Time.deltaTime);

        public void Step(float dt)
        {
            if (!Ready())
            {
                return;
            }

            var target = 0f;
            var headTarget = 1f;
            if (_animator.isActiveAndEnabled && _animator.runtimeAnimatorController != null)
            {
                // next out of a transition so the handover starts with death, mid-blend.
                AnimatorStateInfo s = Following();
                if (s.shortNameHash == DeathHash)
                {
                    // Death only ever pushes the weight up, so a curve that dips or a replayed
                    // death never lifts the props back off the floor mid-fall; the curve's share
                    // maps onto the weight between 0.1 and 0.95.
                    target = Mathf.Max(_w, Window(Eval(_fallCurve, s.normalizedTime), 0.1f, 0.95f));
                }
                else if (s.shortNameHash == RiseHash)
                {
                    // Rise hands the props back over the first 0.45 of its curve: a curve value of
                    // 0 keeps them down and 0.45 or more brings them fully up.
                    target = 1f - Window(Eval(_riseCurve, s.normalizedTime), 0f, 0.45f);
                    // The staff's hover pose gives way to the held pose only near rise's end:
                    // normalised time 0.8 gives 0 and 0.97 gives 1.
                    headTarget = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((s.normalizedTime - 0.8f) / 0.17000002f));
                }
            }

            // At 8 per second a full handover takes about 0.125 seconds, so a state change eases
            // rather than jumps.
            var step = 8f * dt;
            _w = Mathf.MoveTowards(_w, target, step);
            // While the props lie fully down, the hover blend follows its target at once, so the
            // staff is already at hover when rise starts lifting it.
            _h = _w >= 1f ? headTarget : Mathf.MoveTowards(_h, headTarget, step);
            Apply();
        }

        // Mid-transition an incoming death wins; a rise being left keeps
        // counting, and otherwise the next state does.
        private AnimatorStateInfo Following()
        {
            AnimatorStateInfo cur = _animator.GetCurrentAnimatorStateInfo(0);
            if (!_animator.IsInTransition(0))
            {
                return cur;
            }

            AnimatorStateInfo next = _animator.GetNextAnimatorStateInfo(0);
            if (next.shortNameHash == DeathHash)
            {
                return next;
            }

            // Leaving rise for any state other than death keeps rise's own time, so the staff is
            // not dropped back for the length of the blend.
            return cur.shortNameHash == RiseHash ? cur : next;
        }

        public void Snap(bool dead)
        {
            if (!Ready())
            {
                return;
            }

            // Snapping resets the hover blend to the held pose, whatever state the mage is in.
            _w = dead ? 1f : 0f;
            _h = 1f;
            // Jumping death to its end keeps the next step's Max from reading a fresh death at
            // time 0 and dropping the weight back.
            if (dead && _animator.isActiveAndEnabled && _animator.runtimeAnimatorController != null && _animator.HasState(0, DeathHash))
            {
                _animator.Play(DeathHash, 0, 1f);
            }

            Apply();
        }

        private bool Ready()
        {
            if (_ready)
            {
                return true;
            }

            // Both curves need at least two points, because Eval reads pairs of neighbouring
            // points.
            if (_staff == null || _hat == null || _head == null || _looseHat == null || _animator == null
                || _fallCurve.Length < 2 || _riseCurve.Length < 2)
            {
                return false;
            }

            Defaults();
            // The staff's rest pose is taken once, before anything moves it; Apply starts each
            // frame from this pose.
            _staffLocalPos = _staff.localPosition;
            _staffLocalRot = _staff.localRotation;
            CacheStaff();
            _ready = true;
            return true;
        }

        private void CacheStaff()
        {
            _staffVerts = null;
            _staffRenderer = null;
            // Vertices can only be read from a readable mesh; without them the floor clamp does
            // nothing.
            if (_staffMesh != null && _staffMesh.sharedMesh != null && _staffMesh.sharedMesh.isReadable)
            {
                _staffVerts = _staffMesh.sharedMesh.vertices;
                _staffRenderer = _staffMesh.GetComponent<Renderer>();
            }
        }

        /// <summary>What the inspector put in the kit, so a look can hand the pieces back.</summary>
        private void Defaults()
        {
            if (_defaults)
            {
                return;
            }

            // Only the first call records defaults, so a look's pieces are never mistaken for the
            // prefab's.
            _defaults = true;
            _defaultHat = _hat;
            _defaultLoose = _looseHat != null ? _looseHat.sharedMesh : null;
            _defaultCentre = _hatCentre;
            _defaultSpot = _hatSpot;
            _defaultStaffMesh = _staffMesh;
        }

        /// <summary>
        /// A look's hat and its loose copy, worn in place of the prefab's. A
        /// missing hat or loose copy brings back the prefab's own. The loose
        /// copy takes the worn hat's materials, so it falls as the same thing.
        /// </summary>
        public void UseHat(SkinnedMeshRenderer hat, Mesh loose, Vector3 centre, Vector3 spot)
        {
            Defaults();
            if (hat == null || loose == null)
            {
                hat = _defaultHat;
                loose = _defaultLoose;
                centre = _defaultCentre;
                spot = _defaultSpot;
            }

            // An outgoing hat is shown again and its emitters restarted, because it may stay in
            // the scene once it is no longer ours.
            if (_hat != null && _hat != hat)
            {
                _hat.enabled = true;
                if (_hatOff)
                {
                    Emit(true);
                }
            }

            _hat = hat;
            _hatParticles.Clear();
            if (hat != null)
            {
                hat.GetComponentsInChildren(true, _hatParticles);
            }

            // A hat that is already off keeps the new hat's emitters quiet.
            if (_hatOff)
            {
                Emit(false);
            }

            _hatCentre = centre;
            _hatSpot = spot;
            if (_looseHat != null)
            {
                _looseHat.sharedMesh = loose;
                if (hat != null && _looseHat.TryGetComponent(out Renderer r))
                {
                    r.sharedMaterials = hat.sharedMaterials;
                }
            }

            if (_ready)
            {
                Apply();
            }
        }

        public void UseStaff(MeshFilter mesh)
        {
            Defaults();
            _staffMesh = mesh != null ? mesh : _defaultStaffMesh;
            CacheStaff();
            if (_ready)
            {
                Apply();
            }
        }

        private static float Window(float x, float from, float to)
        {
            // The width has a floor of 0.0001, so from equal to to gives a step instead of a
            // division by zero.
            return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((x - from) / Mathf.Max(0.0001f, to - from)));
        }

        private static float Eval(float[] curve, float normalizedTime)
        {
            // A curve of n points spans n-1 equal slots; for 5 points at time 0.6, pos is 2.4 and
            // the value lies 40% of the way from point 2 to point 3.
            var slots = curve.Length - 1;
            var pos = Mathf.Clamp01(normalizedTime) * slots;
            // At time 1 the index stays on the last slot, so i+1 stays inside the array.
            var i = Mathf.Min(slots - 1, (int)pos);
            return Mathf.Lerp(curve[i], curve[i + 1], pos - i);
        }

        private void Apply()
        {
            Transform me = transform;
            // The hat's offsets are authored at unit scale.
            var actorScale = me.lossyScale.x;

            // The held pose is restored before blending, so the blend never builds on last frame's
            // result.
            _staff.localPosition = _staffLocalPos;
            _staff.localRotation = _staffLocalRot;
            if (_w > 0f || _h < 1f)
            {
                Vector3 posture = me.TransformPoint(_staffHover.position);
                Quaternion turn = me.rotation * _staffHover.rotation;
                // The hover blend comes first and the floor blend is laid over it, so a staff can
                // drop from either its held pose or its hover pose.
                Vector3 mid = Vector3.Lerp(posture, _staff.position, _h);
                Quaternion spin = Quaternion.Slerp(turn, _staff.rotation, _h);
                _staff.SetPositionAndRotation(
                    Vector3.Lerp(mid, me.TransformPoint(_staffFloor.position), _w),
                    Quaternion.Slerp(spin, me.rotation * _staffFloor.rotation, _w));
            }

            // The staff is held 5 mm above the mage's feet.
            ClampStaff(me.position.y + 0.005f);

            var fallen = _w > 0f;
            _hat.enabled = !fallen;

            // The hat's emitters run only while it is worn.
            if (fallen != _hatOff)
            {
                _hatOff = fallen;
                Emit(!fallen);
            }

            Transform loose = _looseHat.transform;
            if (loose.gameObject.activeSelf != fallen)
            {
                loose.gameObject.SetActive(fallen);
            }

            if (!fallen)
            {
                return;
            }

            Quaternion tip = Quaternion.Slerp(_head.rotation, me.rotation * _hatFloorRot, _w);
            var at = Vector3.Lerp(
                _head.position + _head.rotation * (_hatCentre * actorScale),
                me.TransformPoint(_hatSpot),
                _w) + Vector3.up * (1f * _w * (1f - _w));
            // The hat turns about its own centre, not its mesh origin, so the point at the centre
            // follows the arc.
            loose.SetPositionAndRotation(at - tip * (_hatCentre * actorScale), tip);
        }

        private void Emit(bool on)
        {
            foreach (ParticleSystem p in _hatParticles)
            {
                if (p == null)
                {
                    continue;
                }

                if (on)
                {
                    p.Play(false);
                }
                else
                {
                    p.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }

        /// <summary>
        /// Lifts the staff back above the floor when its renderer's bounds
        /// reach below it and its lowest vertex does too.
        /// </summary>
        private void ClampStaff(float floor)
        {
            if (_staffVerts == null || _staffRenderer == null || !_staffRenderer.enabled || !_staff.gameObject.activeInHierarchy)
            {
                return;
            }

            // The bounds test is cheap and comes first; vertices are scanned only when the bounds
            // reach below the floor.
            if (_staffRenderer.bounds.min.y >= floor)
            {
                return;
            }

            // The lowest vertex in world space is the measure.
            Matrix4x4 local = _staffMesh.transform.localToWorldMatrix;
            var top = float.MaxValue;
            foreach (Vector3 v in _staffVerts)
            {
                top = Mathf.Min(top, local.MultiplyPoint3x4(v).y);
            }

            if (top < floor)
            {
                _staff.position += Vector3.up * (floor - top);
            }
        }
    }
}
