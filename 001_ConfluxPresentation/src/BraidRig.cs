using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// Makes the wizard's three streams visibly rotate about their shared midline: the logic
    /// owns one rotation phase and hands the view the heading, but nothing upstream describes
    /// what the phase physically does, so this orbits the stream offsets in the facing plane.
    /// </summary>
    /// <remarks>
    /// Driven by the wall clock rather than the current phase.
    /// </remarks>
    public sealed class BraidRig : MonoBehaviour
    {
        [SerializeField]
        private Transform[] _streams = System.Array.Empty<Transform>();

        [SerializeField]
        private float _radius = 0.34f;

        /// <summary>One full orbit per 0.4s.</summary>
        [SerializeField]
        private float _turnsPerSecond = 2.5f;

        /// <summary>A stream's offset from the midline at <paramref name="seconds"/>.</summary>
        /// <remarks>Evenly spaced, phase 0 on the x axis, counter-clockwise in the plane.</remarks>
        public static Vector3 Offset(int index, int count, float seconds, float radius, float turnsPerSecond)
        {
            // The index term spreads the streams evenly around the circle: with 3 streams they sit
            // a third of a turn apart. The Max call guards against a count of zero.
            float angle = (seconds * turnsPerSecond + (float)index / Mathf.Max(1, count)) * Mathf.PI * 2f;
            return new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, 0f);
        }

        private void LateUpdate()
        {
            for (int i = 0; i < _streams.Length; i++)
            {
                if (_streams[i] != null)
                {
                    // Every stream is rewritten every frame from Time.time, so any local position
                    // set elsewhere is overwritten.
                    _streams[i].localPosition = Offset(i, _streams.Length, Time.time, _radius, _turnsPerSecond);
                }
            }
        }
    }
}
