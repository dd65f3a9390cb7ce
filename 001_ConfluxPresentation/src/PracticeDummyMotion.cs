/*
 * Plays a short, damped wobble on a two-part model after a hit, leaning it about a horizontal axis
 * that lies across the hit direction, so the reaction shows where the blow came from. Bind finds
 * the body and head and records their rest poses. Hit aims the axis and restarts the clock, and
 * LateUpdate then advances Sample until Duration has passed, when the parts go back to rest.
 * Outline hulls, if found, copy the parts' local transforms whenever the pose changes. Incoming
 * turns a simulation hit event into the world direction that Hit takes.
 */
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// Makes the practice dummy's hit reaction read as what was hit.
    [DefaultExecutionOrder(20)]
    public sealed class PracticeDummyMotion : MonoBehaviour
    {
        /// <summary>
        /// Length of one reaction in seconds; the falloff in Sample reaches zero exactly here.
        /// </summary>
        public const float Duration = 0.7f;

        Transform _body;
        Transform _head;
        Transform _bodyHull;
        Transform _headHull;
        Vector3 _bodyPosition;
        Vector3 _headPosition;
        Quaternion _bodyRotation;
        Quaternion _headRotation;
        /// <summary>
        /// Horizontal axis the model leans about, in the body's parent space; it is the zero vector
        /// when the hit had no horizontal direction.
        /// </summary>
        Vector3 _axis;

        float _age = Duration;
        public bool Reacting => _age < Duration;

        public void Bind(Transform model)
        {
            // Puts any previously bound parts back to rest before the references are replaced.
            Restore();
            if (model == null)
            {
                return;
            }
            _bodyHull = model.Find("OutlineHull_1");
            _headHull = model.Find("OutlineHull_2");
            // Only direct children are searched; a later child with the same prefix replaces an
            // earlier one.
            foreach (Transform child in model)
            {
                if (child.name.StartsWith("Part 1 "))
                {
                    _body = child;
                }
                if (child.name.StartsWith("Part 2 "))
                {
                    _head = child;
                }
            }
            if (_body == null || _head == null)
            {
                return;
            }
            _bodyPosition = _body.localPosition;
            _headPosition = _head.localPosition;
            _bodyRotation = _body.localRotation;
            _headRotation = _head.localRotation;
            // Rest poses are taken from the current transforms, so Bind must run while the model
            // stands at rest.
            _age = Duration;
        }

        public void Hit(Vector3 incoming = default)
        {
            // Only the horizontal part counts. The axis is up crossed with the hit direction, so a
            // push along +x leans the model about -z.
            incoming.y = 0f;
            // Converted into the parent's space because the lean is applied to local poses.
            var along = _body != null
                ? _body.parent.InverseTransformDirection(incoming)
                : Vector3.zero;
            _axis = Vector3.Cross(Vector3.up, along.normalized);
            _age = 0f;
        }

        /// Where a hit came from, whatever the effect is called.
        public static Vector3 Incoming(GameLoop loop, in SimEvent hit)
        {
            if (loop == null)
            {
                return Vector3.zero;
            }
            var effect = loop.FindEffect(hit.Other);
            var direction = Vec2.Zero;
            if (effect != null)
            {
                // Projectile and beam effects carry their own travel direction; for any other
                // effect the push runs from the effect's position to the hit point.
                direction = effect.Body == Body.Projectile || effect.Body == Body.Beam
                    ? effect.Direction
                    : hit.Position - effect.Position;
            }
            // With no effect found, or a zero vector, the push runs from the shooter's position to
            // the hit point instead.
            if (direction == Vec2.Zero)
            {
                var shooter = loop.EventWorld.FindPlayer(hit.Owner);
                if (shooter != null)
                {
                    direction = hit.Position - shooter.Position;
                }
            }
            // Simulation X and Y map to world x and z; a zero direction stays zero after
            // normalizing.
            return new Vector3((float)direction.X, 0f, (float)direction.Y).normalized;
        }

        void LateUpdate()
        {
            if (_age >= Duration)
            {
                return;
            }
            // Advances by frame time; once Sample reaches Duration it restores the rest pose, and
            // this returns early from then on.
            Sample(_age + Time.deltaTime);
        }

        /// Move the body `age` seconds in.
        public void Sample(float age)
        {
            _age = Mathf.Clamp(age, 0f, Duration);
            if (_body == null || _head == null)
            {
                return;
            }
            // The very start and the end show the exact rest pose instead of a tiny offset.
            if (age >= Duration || age <= 0f)
            {
                Restore();
                return;
            }
            // Exponential decay times a linear ramp down to zero. At age 0.1: exp(-0.8) ≈ 0.449,
            // times 0.857 gives 0.385, and sin(2.7) ≈ 0.427 makes a lean of about 1.5 degrees.
            var power = Mathf.Exp(-age * 8f) * (1f - age / Duration);
            var quake = Quaternion.AngleAxis(Mathf.Sin(age * 27f) * power * 9f, _axis);
            _body.localRotation = quake * _bodyRotation;
            // The head orbits the body's local position by the same lean, so it stays attached as
            // the body tips.
            _head.localPosition = _bodyPosition + quake * (_headPosition - _bodyPosition);
            // A faster oscillation adds a nod about the lean axis and a twist about vertical, on
            // the head only.
            var whip = Mathf.Sin(age * 48f) * power;
            _head.localRotation = quake
                * Quaternion.AngleAxis(whip * 5f, _axis)
                * Quaternion.AngleAxis(whip * 4f, Vector3.up)
                * _headRotation;
            SyncHulls();
        }

        void SyncHulls()
        {
            if (_bodyHull != null && _body != null)
            {
                _bodyHull.SetLocalPositionAndRotation(_body.localPosition, _body.localRotation);
            }
            if (_headHull != null && _head != null)
            {
                _headHull.SetLocalPositionAndRotation(_head.localPosition, _head.localRotation);
            }
        }

        void Restore()
        {
            if (_body != null)
            {
                _body.localPosition = _bodyPosition;
                _body.localRotation = _bodyRotation;
            }
            if (_head != null)
            {
                _head.localPosition = _headPosition;
                _head.localRotation = _headRotation;
            }
            SyncHulls();
        }

        void OnDisable()
        {
            // Leaves the parts at rest and marks the reaction finished, so re-enabling does not
            // resume a half-played wobble.
            Restore();
            _age = Duration;
        }
    }
}
