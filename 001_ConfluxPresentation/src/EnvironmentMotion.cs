/*
 * Moves a transform around a local pose captured on its first sample: a vertical bob with a slight
 * wobble, a steady spin about local forward, or a cosine lift. Each sample first resets to that
 * pose and then adds its offset, so offsets never pile up, and disabling puts the pose back. Only
 * Update in play mode drives it automatically.
 */
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// Pose-only ambient movement around authored props.  Positions and rotations
    /// always return to the Inspector pose; no particles, lights or GPU state are touched.
    /// </summary>
    [ExecuteAlways]
    public sealed class EnvironmentMotion : MonoBehaviour
    {
        public enum Motion { Float, Turn, Piston }
        public Motion Kind;
        public float Amplitude = 0.12f;
        public float Speed = 0.45f;
        public float Phase;

        Vector3 _position;
        Quaternion _rotation;
        bool _initialized;

        void Remember()
        {
            if (_initialized) return;
            _position = transform.localPosition;
            _rotation = transform.localRotation;
            _initialized = true;
        }

        public void Sample(float seconds)
        {
            Remember();
            // t is the angle in radians for the sine and cosine terms, and Phase shifts one
            // instance's cycle against another's.
            float t = seconds * Speed + Phase;
            transform.localPosition = _position;
            transform.localRotation = _rotation;
            switch (Kind)
            {
                case Motion.Float:
                    transform.localPosition += Vector3.up * (Mathf.Sin(t) * Amplitude);
                    transform.localRotation *= Quaternion.Euler(Mathf.Sin(t * 0.7f) * 3f,
                                                               Mathf.Sin(t * 0.6f) * 7f, 0f);
                    break;
                case Motion.Turn:
                    // Speed works as radians per second here, so 0.45 spins about 25.8 degrees a
                    // second. Amplitude plays no part in this mode.
                    transform.localRotation *= Quaternion.AngleAxis(t * Mathf.Rad2Deg,
                                                                   Vector3.forward);
                    break;
                case Motion.Piston:
                    // The lift stays between 0 and Amplitude above rest. When cos(t) is 1 it
                    // reaches the full 0.12; when cos(t) is -1 it returns to the rest pose.
                    transform.localPosition +=
                        Vector3.up * (Amplitude * (0.5f + 0.5f * Mathf.Cos(t)));
                    break;
            }
        }

        void Update() { if (Application.isPlaying) Sample(Time.time); }

        void OnDisable()
        {
            // Without a captured pose, this would overwrite the transform with default values.
            if (!_initialized) return;
            transform.localPosition = _position;
            transform.localRotation = _rotation;
        }
    }
}
