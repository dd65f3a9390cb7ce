using UnityEngine;
using UnityEngine.Rendering;

namespace Conflux.Presentation
{
    public sealed class GroundMarks : MonoBehaviour
    {
        [SerializeField] private ParticleSystem _scorch;
        [SerializeField] private ParticleSystem _frost;
        [SerializeField] private ParticleSystem _char;

        // Placements are counted within a frame and the count resets when the frame
        // advances, so several placements in one frame are all held to the cap.
        private int _frame = -1;
        private int _placed;

        /// <summary>
        /// Empty the mark systems and reset the placement count.
        /// </summary>
        internal void Clear()
        {
            if (_scorch != null)
            {
                _scorch.Clear();
            }
            if (_frost != null)
            {
                _frost.Clear();
            }
            if (_char != null)
            {
                _char.Clear();
            }
            _placed = 0;
        }

        private void Awake()
        {
            foreach (var system in new[] { _scorch, _frost, _char })
            {
                if (system != null)
                {
                    NovaClear.Mark(system.GetComponent<Renderer>());
                }
            }
        }

        /// <returns>True when the registered kind had capacity; false when capped
        /// (including kinds without registered systems).</returns>
        public bool Place(
            Vector3 floor, GroundMarkKind kind, float size, float alpha, float lifetime = 2f)
        {
            ParticleSystem system = SystemFor(kind);
            if (system == null || size <= 0f)
            {
                return false;
            }
            // The count resets on the first placement of each new frame.
            int frame = Time.frameCount;
            if (frame != _frame)
            {
                _frame = frame;
                _placed = 0;
            }
            // Both counts go to the rule: the marks already placed this frame and the particles
            // still alive.
            if (!FeedbackRules.CanPlaceMark(_placed, system.particleCount, kind))
            {
                return false;
            }
            _placed++;

            system.Emit(
                new ParticleSystem.EmitParams
                {
                    // Just above the floor.
                    position = new Vector3(floor.x, 0.06f, floor.z),
                    startSize = size,
                    rotation = Random.Range(0f, 360f),
                    startColor = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha)),
                    startLifetime = lifetime
                },
                1);
            return true;
        }

        private ParticleSystem SystemFor(GroundMarkKind kind)
        {
            switch (kind)
            {
                case GroundMarkKind.FrostCrack:
                    return _frost;
                case GroundMarkKind.Scorch:
                    return _scorch;
                // Any kind other than frost or scorch goes to the char system.
                default:
                    return _char;
            }
        }
    }
}
