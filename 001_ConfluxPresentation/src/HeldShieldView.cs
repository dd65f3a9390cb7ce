using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>An enemy holding a shield out in front: the shield slides forward by the sim's interpolated offset, and both
    /// arms reach for grips placed on it. Runs after the animator so the reach is not overwritten.</summary>
    [DefaultExecutionOrder(100)]
    public sealed class HeldShieldView : MonoBehaviour
    {
        [SerializeField] EnemyView _view;
        [SerializeField] Renderer _shield;
        [SerializeField] Transform[] _palms; /* one per arm */
        [SerializeField] Renderer[] _grips; /* one per arm */
        [SerializeField] Vector3 _gripCentre;
        [SerializeField] float _gripHalfWidth;
        [SerializeField] Transform[] _upperArms;
        [SerializeField] Transform[] _lowerArms;

        GameLoop _loop;
        int _owner;

        public void Configure(EnemyView view, Renderer shield, Transform[] palms, Renderer[] grips,
            Vector3 gripCentre, float gripHalfWidth, Transform[] upperArms, Transform[] lowerArms)
        {
            _view = view;
            _shield = shield;
            _palms = palms;
            _grips = grips;
            _gripCentre = gripCentre;
            _gripHalfWidth = gripHalfWidth;
            _upperArms = upperArms;
            _lowerArms = lowerArms;
        }

        /// <summary>Ties the view to the sim enemy whose shield offset it follows.</summary>
        public void Bind(GameLoop loop, int owner) { _loop = loop; _owner = owner; }

        void LateUpdate()
        {
            // Exactly two palms are required, because the arm loop below indexes arms 0 and 1.
            if (_shield == null || _palms == null || _palms.Length != 2)
            {
                return;
            }
            EnemyState shielder = _loop?.World.FindEnemy(_owner);
            // The grips are shown only while the holder lives, its view is not dying and the
            // shield renders.
            bool alive = shielder != null && _view != null && !_view.IsDying && _shield.enabled && shielder.Alive;
            foreach (Renderer grip in _grips)
            {
                if (grip != null)
                {
                    grip.enabled = alive;
                }
            }
            if (!alive)
            {
                return;
            }
            // Uses the interpolated offset so the shield moves smoothly between sim ticks.
            float reach = (float)_loop.InterpolatedShieldOffset(_owner, shielder.ShieldOffset);
            _shield.transform.SetPositionAndRotation(transform.position + transform.forward * reach, transform.rotation);
            /* Grips sit either side of the shield's centre; each arm reaches for its own. */
            for (int arm = 0; arm < 2; arm++)
            {
                float side = arm == 0 ? -1f : 1f;
                // The grip offset is in the holder's local space; TransformVector applies its
                // rotation and scale.
                Vector3 gripAt = _shield.transform.position + transform.TransformVector(_gripCentre + Vector3.right * (side * _gripHalfWidth));
                Reach(_upperArms[arm], _lowerArms[arm], _palms[arm], gripAt,
                    transform.TransformDirection(new Vector3(side, -0.55f, -0.15f)));
                if (_grips[arm] != null)
                {
                    _grips[arm].transform.SetPositionAndRotation(gripAt, transform.rotation);
                }
            }
        }

        /// <summary>Two-bone IK: bends the elbow toward <paramref name="pole"/> so the palm lands on the target, with the
        /// distance clamped to what the arm can reach.</summary>
        public static void Reach(Transform upper, Transform lower, Transform palm, Vector3 target, Vector3 pole)
        {
            float upperLength = Vector3.Distance(upper.position, lower.position);
            float lowerLength = Vector3.Distance(lower.position, palm.position);
            Vector3 towards = (target - upper.position).normalized;
            // Clamped just inside the reachable range so the triangle below never degenerates; an
            // out-of-range target makes the arm fully extend or fold.
            float distance = Mathf.Clamp(Vector3.Distance(target, upper.position),
                Mathf.Abs(upperLength - lowerLength) + 0.001f, upperLength + lowerLength - 0.001f);
            // Law of cosines: how far along the shoulder-to-target line the elbow projects.
            float along = (upperLength * upperLength + distance * distance - lowerLength * lowerLength) / (2f * distance);
            Vector3 bend = Vector3.ProjectOnPlane(pole, towards).normalized;
            // Max guards against a tiny negative from rounding before the square root.
            Vector3 elbow = upper.position + towards * along + bend * Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - along * along));
            upper.rotation = Quaternion.FromToRotation(lower.position - upper.position, elbow - upper.position) * upper.rotation;
            // Uses the lower bone's position after the upper rotation, aiming the forearm at the
            // clamped target point.
            lower.rotation = Quaternion.FromToRotation(palm.position - lower.position, upper.position + towards * distance - lower.position) * lower.rotation;
        }

        void OnDisable()
        {
            /* Hide the grips while off, as LateUpdate does when the holder dies. */
            if (_grips != null)
            {
                foreach (Renderer grip in _grips)
                {
                    if (grip != null)
                    {
                        grip.enabled = false;
                    }
                }
            }
        }
    }
}
