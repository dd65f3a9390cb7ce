using Conflux.Sim;
using Conflux.Game;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// A bolt between two points: a short-lived, pooled zigzag in the element's
    /// colour, for a chain's links, an arc's reach and strikes.
    /// </summary>
    public sealed class ArcHopView : MonoBehaviour
    {
        public const float Seconds = 0.24f;
        public const int Points = 9;
        public const float JagMetres = 0.45f;
        public const float JagEverySeconds = 0.04f;
        public const float Width = 0.3f;
        public const float ThinWidth = 0.15f;
        public const float ThinSeconds = 0.15f;

        private BoltLines _bolt;
        private Vector3 _from;
        private Vector3 _to;
        private Color _colour;
        private float _width;
        private float _seconds;
        private float _jag;
        private float _forkLength;
        private float _age;
        private float _sinceJag;
        private float _heavyWidth = 1f;
        private float _flicker = 1f;
        private ChainEffectPool _pool;
        private Material _core;
        private Material _halo;
        private int _forks;
        private float _bend;
        private float _heavySeconds;
        private bool _riding;
        private Front _front;
        private System.Collections.Generic.Dictionary<(int, int), ArcHopView> _shockLinks;
        private (int, int) _shockLink;

        internal void Create(ChainEffectPool pool, Material core, Material halo, int forks)
        {
            _pool = pool;
            _core = core;
            _halo = halo;
            _forks = forks;
            _bolt = new BoltLines(transform, core, halo, Points, forks);
        }

        public static ArcHopView Play(Material core, Material halo,
            Vector3 from, Vector3 to, Color colour)
        {
            return Play(core, halo, from, to, colour, Width, Seconds, JagMetres, forks: 1);
        }

        /// <summary>
        /// A chain's links and an arc's reach: the same short-lived bolt,
        /// thinner and without forks.
        /// </summary>
        public static ArcHopView Thin(Material core, Material halo,
            Vector3 from, Vector3 to, Color colour)
        {
            return Play(core, halo, from, to, colour,
                ThinWidth, ThinSeconds, 0.27f, forks: 0);
        }

        /// <summary>
        /// Registers this bolt as a chain's standing link under a key, so it can be
        /// re-aimed each frame by <see cref="RefreshShockLink"/>.
        /// </summary>
        internal void TrackShockLink(System.Collections.Generic.Dictionary<(int, int), ArcHopView> links,
            (int, int) key)
        {
            _shockLinks = links;
            _shockLink = key;
            // Dictionary.Add throws if the key is already tracked, so each key has at most one
            // standing link.
            links.Add(key, this);
        }

        internal void RefreshShockLink(Vector3 from, Vector3 to, float alpha = 1f)
        {
            // Alpha only rises here; a lower alpha request never dims the link.
            _colour.a = Mathf.Max(_colour.a, alpha);
            bool endsMoved = !_from.Equals(from) || !_to.Equals(to);
            // Returns early when the link is fresh and unmoved, so its shape is not rebuilt every
            // frame.
            if (_age == 0f && !endsMoved) return;
            // Resets the age so a standing link never reaches the end of its life while it is
            // refreshed.
            _age = 0f;
            if (endsMoved)
            {
                _from = from; _to = to;
                _jag = ScaleJag(0.27f, Vector3.Distance(from, to));
                _sinceJag = 0f;
                Jag();
            }
            Fade(0f);
        }

        // The wiggle scales with the bolt's length, within bounds.
        private static float ScaleJag(float jag, float length)
        {
            // Length 4 m keeps the jag as given; 1 m gives 0.4x, 10 m caps at 1.5x.
            return jag * Mathf.Clamp(length / 4f, 0.4f, 1.5f);
        }

        internal void EndShockLink()
        {
            _shockLinks = null;
            // Returns to the pool only while active, so a bolt that is already returned is not
            // returned twice.
            if (gameObject.activeSelf) _pool.Return(this, _core, _halo, _forks);
        }

        /// <summary>
        /// Untracking on disable drops the key whenever the pool deactivates this bolt.
        /// </summary>
        private void OnDisable() => UntrackShockLink();

        private void UntrackShockLink()
        {
            _shockLinks?.Remove(_shockLink);
            _shockLinks = null;
        }
        public const float FloorWidth = 0.14f;
        public const float FloorSeconds = 0.2f;
        public const float FloorJag = 0.495f;

        public const float StrikeWidth = 0.26f;
        public const float StrikeSeconds = 0.3f;
        public const float StrikeJag = 0.5625f;

        // A strike starts wider and settles to its own width over its first moments.
        public const float StrikeHeavyWidth = 2.4f;
        public const float StrikeHeavySeconds = 0.07f;

        // A riding bolt's alpha flickers uniformly over [Low, 1].
        public const float FlickerLow = 0.35f;

        /// <summary>
        /// The front a riding strike follows: its seconds, reach and fading come
        /// from the pulse timeline, and the stroke is clipped to its radius.
        /// </summary>
        public readonly struct Front
        {
            public readonly Vector3 Centre;
            public readonly float Radius;
            public readonly ParticleSizes.PulseTimeline Pulse;
            public Front(Vector3 centre, float radius, ParticleSizes.PulseTimeline pulse)
            { Centre = centre; Radius = radius; Pulse = pulse; }

            public float Seconds => Pulse.Gone;
            public float Reach(float age) => Radius * Pulse.Reach(age);
            public float Fading(float age) => Pulse.Fading(age);
        }

        public static ArcHopView Floor(Material core, Material halo,
            Vector3 from, Vector3 to, Color colour)
        {
            return Play(core, halo, from, to, colour, FloorWidth, FloorSeconds, FloorJag, forks: 0);
        }

        /// <summary>
        /// The strike bolt, forked, starting heavy. A non-zero <c>bend</c> pushes
        /// the stroke away from the straight line.
        /// </summary>
        public static ArcHopView Strike(Material core, Material halo, Vector3 from, Vector3 to,
            Color colour, float bend, float width = StrikeWidth)
        {
            return Play(core, halo, from, to, colour, width, StrikeSeconds, StrikeJag, forks: 2,
                bend, StrikeHeavySeconds, StrikeHeavyWidth);
        }

        /// <summary>A strike that rides a front: its life, fading and clipping follow the front.</summary>
        public static ArcHopView Strike(Material core, Material halo, Vector3 from, Vector3 to,
            Color colour, float bend, float width, in Front front)
        {
            return Play(core, halo, from, to, colour, width, front.Seconds, StrikeJag, forks: 2,
                bend, StrikeHeavySeconds, StrikeHeavyWidth, riding: front);
        }

        /// <summary>The thin bolt, riding a front.</summary>
        public static ArcHopView Thin(Material core, Material halo, Vector3 from, Vector3 to,
            Color colour, in Front front)
        {
            return Play(core, halo, from, to, colour, ThinWidth, front.Seconds,
                0.27f, forks: 0, riding: front);
        }

        /// <summary>A bolt's width at an age, given its life in seconds and its heavy start.</summary>
        public static float WidthAt(float width, float age, float seconds,
            float heavySeconds, float heavyWidth)
        {
            // Narrows linearly to half its width over its life; the heavy start multiplies on top.
            float settled = width * Mathf.Lerp(1f, 0.5f, Mathf.Clamp01(age / seconds));
            // A strike at age 0 is 2.4x wide and eases to 1x by 0.07 s.
            return heavySeconds > 0f && age < heavySeconds
                ? settled * Mathf.Lerp(heavyWidth, 1f, age / heavySeconds)
                : settled;
        }

        private static ArcHopView Play(Material core, Material halo,
            Vector3 from, Vector3 to, Color colour, float width, float seconds, float jag,
            int forks, float bend = 0f, float heavySeconds = 0f, float heavyWidth = 1f,
            System.Nullable<Front> riding = default)
        {
            // No core material means no bolt; callers get null.
            if (core == null) return null;
            // Pooled views are keyed by materials and fork count, so the same three are passed
            // back on return.
            var view = ChainEffectPool.At(from).Take(core, halo, forks);
            view._riding = riding != null;
            view._front = riding ?? default;
            view._bend = bend;
            view._heavySeconds = heavySeconds;
            view._heavyWidth = heavyWidth;
            view._age = 0f;
            view._sinceJag = 0f;
            view._from = from;
            view._to = to;
            view._colour = colour;
            view._width = width;
            view._seconds = seconds;
            float length = Vector3.Distance(from, to);
            view._jag = ScaleJag(jag, length);
            // Forks reach 30% of the bolt's length.
            view._forkLength = length * 0.3f;
            view.Jag();
            // Lays out the first frame before activation so the bolt never shows a stale shape.
            view.Fade(0f);
            view.gameObject.SetActive(true);
            return view;
        }

        private void LateUpdate() => Advance(Time.deltaTime);

        /// <summary>How far into its life this bolt is, in seconds.</summary>
        public float Age => _age;

        public void Advance(float seconds)
        {
            _age += seconds;
            float t = _age / _seconds;
            // The bolt returns to the pool at the end of its life and stops advancing.
            if (t >= 1f)
            {
                UntrackShockLink();
                _pool.Return(this, _core, _halo, _forks);
                return;
            }
            _sinceJag += seconds;
            // Reshapes every 0.04 s instead of every frame.
            if (_sinceJag >= JagEverySeconds)
            {
                _sinceJag = 0f;
                Jag();
            }
            Fade(t);
        }

        private void Jag()
        {
            _bolt.Jag(_from, _to, _jag, _forkLength, false,
                _bend == 0f ? 0f : _bend * UnityEngine.Random.Range(0.75f, 1.15f));
            if (_riding) _flicker = UnityEngine.Random.Range(FlickerLow, 1f);
        }

        // During the heavy window the stroke starts from the core colour and
        // eases into the element's colour.
        private void Fade(float t)
        {
            float fading = _riding
                ? _front.Fading(_age)
                : Mathf.InverseLerp(0.3f, 1f, t);
            Color faded = Lightning.Fading(_colour, fading);
            // The flicker applies only once the front has started fading.
            if (_riding && fading > 0) faded.a *= _flicker;
            float width = WidthAt(_width, _age, _seconds, _heavySeconds, _heavyWidth);

            Color core = Color.Lerp(Lightning.Core, faded,
                _age / Mathf.Max(0.001f, _heavySeconds));
            // Keeps the faded alpha instead of the core colour's alpha.
            core.a = faded.a;
            _bolt.Show(width, _age < _heavySeconds ? core : faded);
            // Clips half a stroke width inside the front's reach so the stroke stays within the
            // front.
            if (_riding) _bolt.Clip(_front.Centre, _front.Reach(_age) - 0.5f * width, _front.Radius);
        }
    }
}
