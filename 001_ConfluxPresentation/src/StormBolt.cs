/*
 * Draws a single jagged lightning arc from an origin point to the transform. On the first
 * LateUpdate that has a state, it picks a profile of settings, overwrites its serialized fields
 * with them, builds the BoltLines, fixes the origin and makes the first jag. While alive it
 * re-jags every JagSeconds with a fresh random brightness and otherwise just follows the moved
 * ends. After death it fades over AfterSeconds with one extra jag at 40% of the fade, then
 * disables itself.
 */
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    [RequireComponent(typeof(EffectView))]
    [DefaultExecutionOrder(100)]
    public sealed class StormBolt : MonoBehaviour
    {
        [SerializeField] EffectView _view;
        [SerializeField] Material _core;
        [SerializeField] Material _halo;

        [SerializeField] float _width = 0.2f;
        [SerializeField] float _reach = 7f;
        [SerializeField] float _amplitude = 0.4f;
        [SerializeField] int _forks = 2;
        [SerializeField] float _forkLength = 1.4f;
        [SerializeField] float _jagSeconds = 0.04f;
        [SerializeField] float _afterSeconds = 0.16f;
        BoltLines _bolt;
        /// <summary>
        /// Setup waits for LateUpdate because it needs the view's state, which Awake may not have.
        /// </summary>
        bool _started;
        float _strength = 1f;
        /// <summary>
        /// A value of -1 means the effect is alive; from 0 upward it counts seconds since death.
        /// </summary>
        float _deadFor = -1f;
        /// <summary>
        /// Fixed once at setup; only the head moves after that.
        /// </summary>
        Vector3 _origin;
        float _sinceJag;

        /// One knob set per form.
        public readonly struct ArcProfile
        {
            public readonly float Width, Reach, Amplitude;
            public readonly int Forks;
            public readonly float ForkLength, JagSeconds, AfterSeconds;

            public ArcProfile(float width, float reach, float amplitude, int forks,
                              float forkLength, float jagSeconds, float afterSeconds)
            {
                Width = width; Reach = reach; Amplitude = amplitude; Forks = forks;
                ForkLength = forkLength; JagSeconds = jagSeconds; AfterSeconds = afterSeconds;
            }
        }

        /// <summary>
        /// Used for compact bolts instead of the per-shape profile; its reach of 1 keeps the arc
        /// short.
        /// </summary>
        public static readonly ArcProfile Bolt = new(
            width: 0.26f, reach: 1f, amplitude: 0.5f, forks: 2, forkLength: 0.3f,
            jagSeconds: 0.04f, afterSeconds: 0.12f);

        /// <summary>
        /// Forked arcs get four longer forks and a slower re-jag (0.065 s); any shape other than
        /// Focused or Forked falls to the default.
        /// </summary>
        public static ArcProfile ProfileFor(EffectLook.ElementView shape) => shape switch
        {
            EffectLook.ElementView.Focused => new ArcProfile(
                width: 0.4f, reach: 2.5f, amplitude: 0.5f, forks: 2, forkLength: 0.4f,
                jagSeconds: 0.04f, afterSeconds: 0.16f),
            EffectLook.ElementView.Forked => new ArcProfile(
                width: 0.3f, reach: 2.8f, amplitude: 0.4f, forks: 4, forkLength: 1.5f,
                jagSeconds: 0.065f, afterSeconds: 0.16f),
            _ => new ArcProfile(
                width: 0.32f, reach: 2.5f, amplitude: 0.6f, forks: 2, forkLength: 0.5f,
                jagSeconds: 0.04f, afterSeconds: 0.16f),
        };

        /// <summary>
        /// Forked arcs set the fan flag on each jag and allow forks up to 0.65 of the arc length
        /// instead of 0.4.
        /// </summary>
        bool _fan;
        /// <summary>
        /// Focused arcs keep their random brightness between 0.94 and 1 rather than 0.7 and 1.
        /// </summary>
        bool _focused;

        void Awake()
        {
            if (_view == null) _view = GetComponent<EffectView>();
        }


        void LateUpdate()
        {
            var state = _view.State;
            if (state == null || _core == null) return;

            if (!_started)
            {
                _started = true;
                var shape = EffectLook.BoltRule(_view.Loop?.World, state);
                var profile = EffectLook.CompactBolt(state) ? Bolt : ProfileFor(shape);
                _fan = shape == EffectLook.ElementView.Forked;
                _focused = shape == EffectLook.ElementView.Focused;
                // From here on, the chosen profile replaces the inspector values.
                _width = profile.Width;
                _reach = profile.Reach;
                _amplitude = profile.Amplitude;
                _forks = profile.Forks;
                _forkLength = profile.ForkLength;
                _jagSeconds = profile.JagSeconds;
                _afterSeconds = profile.AfterSeconds;
                _bolt = new BoltLines(transform, _core, _halo,
                                      points: 17, forks: _forks,
                                      forkPoints: 9);
                // A forked homing bolt starts from its previous simulation position at height 1;
                // any other bolt starts from the owner's hand.
                _origin = state.Forked && state.HomingHeading != Vec2.Zero
                    ? SimSpace.ToWorld(state.PreviousPosition, 1f)
                    : Origin(_view.Loop, state);
                Jag(state);
            }

            if (state.Dead)
            {
                if (_deadFor < 0f)
                {
                    _deadFor = 0f;
                    // On death a homing bolt snaps its line to the final ends once.
                    if (state.HomingHeading != Vec2.Zero) Follow();
                }
                var before = _deadFor;
                _deadFor += Time.deltaTime;
                // Re-jags once as the fade crosses 40%, which is 0.064 s into a 0.16 s fade.
                if (before < _afterSeconds * 0.4f
                    && _deadFor >= _afterSeconds * 0.4f)
                {
                    Jag(state);
                }
                var fraction = _deadFor / _afterSeconds;
                if (fraction >= 1f)
                {
                    _bolt.Hide();
                    enabled = false;
                    return;
                }
                Paint(state,
                    width: _width * Mathf.Lerp(1f, 0.6f, fraction),
                    strength: 1f, // brightness fades with the lines
                    fade: fraction);
                return;
            }

            _sinceJag += Time.deltaTime;
            if (_sinceJag >= _jagSeconds)
            {
                _sinceJag = 0f;
                Jag(state);
                _strength = Random.Range(_focused ? 0.94f : 0.7f, 1f);
            }
            else Follow();

            // Width stays between 85% and 100% of the base, tracking the random strength.
            var width = _width * Mathf.Lerp(0.85f, 1f, _strength);
            Paint(state, width, _strength, 0f);
        }

        void Paint(EffectState state, float width, float strength, float fade)
        {
            _bolt.SetOpacity(_view.OwnerAlpha);
            var tip = _view.ReactionPoint;
            // A reacted bolt is coloured in two parts, split at the reaction point's projection
            // onto the arc.
            if (state.Reacted != ReactedState.None && tip != null)
            {
                Ends(out var tail, out var head);
                var split = SplitFraction(tail, head, tip.Value);
                var before = Lightning.Glow; before.a *= strength;
                var after = ElementPalette.For(state.Reacted); after.a *= strength;
                _bolt.Show(width, Lightning.Fading(before, fade), Lightning.Fading(after, fade),
                    split, forks: true);
                return;
            }
            var colour = Colour(state);
            colour.a *= strength;
            _bolt.Show(width, Lightning.Fading(colour, fade), forks: true);
        }

        /// <summary>
        /// For tail (0,0,0), head (4,0,0) and point (1,2,0), this gives 4/16 = 0.25. A segment near
        /// zero length returns 0.
        /// </summary>
        static float SplitFraction(Vector3 tail, Vector3 head, Vector3 point)
        {
            var segment = head - tail;
            var length2 = segment.sqrMagnitude;
            if (length2 < 1e-6f) return 0f;
            return Mathf.Clamp01(Vector3.Dot(point - tail, segment) / length2);
        }

        /// Both ends of the arc: its origin, and where its line is drawn
        /// to right now.
        void Ends(out Vector3 tail, out Vector3 head)
        {
            head = transform.position;
            var reach = _origin - head;
            if (_view.State.HomingHeading != Vec2.Zero)
            {
                // A homing arc trails straight back from the head along -forward, by no more than
                // _reach.
                tail = head - transform.forward * Mathf.Min(reach.magnitude, _reach);
                return;
            }
            tail = _origin;
            // Otherwise the tail sits at the origin, pulled in to _reach from the head: an origin
            // 4 away with a reach of 2.5 gives a tail 2.5 away.
            if (reach.magnitude > _reach) tail = head + reach.normalized * _reach;
        }

        void Jag(EffectState state)
        {
            Ends(out var tail, out var head);
            // Amplitude grows with arc length up to 3 units, so a 1.5-unit arc gets half the
            // amplitude; fork length is capped at 0.4 or 0.65 of the arc length.
            _bolt.Jag(tail, head,
                amplitude: _amplitude * Mathf.Clamp01(Vector3.Distance(head, tail) / 3f),
                forkLength: _forks > 0
                    ? Mathf.Min(_forkLength, Vector3.Distance(head, tail) * (_fan ? 0.65f : 0.4f))
                    : 0f,
                fan: _fan);
        }

        void Follow()
        {
            Ends(out var tail, out var head);
            _bolt.Follow(tail, head);
        }

        /// <summary>
        /// Returns the owner's interpolated position pushed 0.45 along the effect direction, at
        /// HandHeight. It falls back to the transform's position when there is no loop or owner.
        /// </summary>
        Vector3 Origin(GameLoop loop, EffectState state)
        {
            var owner = loop?.World.FindPlayer(state.OwnerId);
            if (owner == null) return transform.position;
            var hand = loop.Interpolated(owner.Id, owner.Position)
                       + state.Direction * SimScalar.FromSingle(0.45f);
            return SimSpace.ToWorld(hand, HandHeight);
        }

        static Color Colour(EffectState state)
            => state.Reacted == ReactedState.None
                ? Lightning.Glow : ElementPalette.For(state.Reacted);

        const float HandHeight = 1.15f;
    }
}
