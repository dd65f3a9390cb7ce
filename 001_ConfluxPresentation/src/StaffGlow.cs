using UnityEngine;
using Conflux.Sim;
using Conflux.Game;
using Conflux.Characters;

namespace Conflux.Presentation
{

  /// <summary>
  /// The light at a mage's hand while a cast is channelling.
  ///
  /// An orb at the hand -- a white-hot core and a wider tinted halo that
  /// flicker -- fed from the charge curve, so the light grows and fades with
  /// the windup. The mote trickle tracks the same strength: nothing glows
  /// while the colour is transparent. On release or denial the light fades
  /// where it stands (`Stop`).
  ///
  /// The shells are feedback only: emitted particles, never the entity moved.
  /// </summary>
  public sealed class StaffGlow : MonoBehaviour
  {
    [SerializeField] Element _signature = Element.None;
    [SerializeField] float _orbScale = 1f;
    [SerializeField] ParticleSystem _orb;
    [SerializeField] ParticleSystem _motes;
    [SerializeField] ParticleSystem _sparks;
    [SerializeField] ParticleSystem _trail;
    [SerializeField] ParticleSystem _flourish;
    [SerializeField] ParticleSystem _flash;
    [SerializeField] ParticleSystem _ring;
    [SerializeField] ParticleSystem _shards;
    [SerializeField] ParticleSystem _embers;
    [SerializeField] ParticleSystem _tongues;
    [SerializeField] ParticleSystem _mist;
    [SerializeField] Material _boltCore;
    [SerializeField] Material _boltHalo;

    /// <summary>Shares of the windup at which a charge burst fires (the ultimate uses all three).</summary>
    static readonly float[] PulseShares = { 0f, 0.28f, 0.56f };
    const float SwingTail = 0.12f;
    const float ShapeFloor = 0.08f;
    const int Orbiters = 3;
    const float OrbitRadius = 0.34f;
    const float OrbitSpeed = 9f;
    const float UltimateScale = 1.35f;
    const float TrickleRate = 24f;
    const int Bolts = 4;
    const float BoltSeconds = .3f;
    const float BoltJag = .045f;
    const float FlashSize = 1.9f;
    const float FlashLife = .16f;
    const float RingSize = 3.4f;
    const float RingLife = .32f;

    /// <summary>False once the light has faded, so the kit can take the hand back.</summary>
    public bool Lit => !Done();

    /// <summary>
    /// Starts the light with the untyped element, holdable and not ultimate.
    /// The strongest casts give the stronger light: a weak cast a small
    /// ember, an ultimate a sun. Light only -- it changes no range, timing or
    /// cost.
    /// </summary>
    public void Play(Color colour, CastWeight weight, float seconds)
      => Play(colour, weight, seconds, Element.None, true, false);

    /// <param name="element">
    /// The cast's element, for its mote shapes. None is the untyped glow of
    /// a kit that declared none.
    /// </param>
    /// <param name="holdable">
    /// False for a window whose press can not be held, so the light should
    /// never promise that it is held.
    /// </param>
    /// <param name="ultimate">The big-beat: larger shapes, three charge bursts instead of one.</param>
    public void Play(Color colour, CastWeight weight, float seconds, Element element,
      bool holdable = true, bool ultimate = false)
    {
      // A typed kit always lights its own element, whatever the windup asks for.
      if (_signature != Element.None)
      {
        Color tint = ElementPalette.For(_signature);
        // The kit's palette replaces the hue, but the caller's alpha is kept so transparency still
        // switches the light off.
        tint.a = colour.a;
        colour = tint;
        element = _signature;
      }
      _ultimate = ultimate;
      _pulse = 0;
      _shapeDebt = 0f;
      _colour = colour;
      _core = Color.Lerp(colour, Color.white, .55f);
      // The lerp toward white would raise the alpha, so it is put back to the caller's.
      _core.a = colour.a;
      _element = element;
      _size = MageLook.GlowSize(weight);
      // The floor keeps the window spans derived from _seconds away from zero. Those spans are
      // used as divisors in Step.
      _seconds = Mathf.Max(.2f, seconds);
      _t = 0f;
      _holding = false;
      _holdable = holdable;
      // Infinity marks a free-running light: no release or denial has landed yet.
      _endAt = float.PositiveInfinity;
      _hasLast = false;
      _moteDebt = 0f;
    }

    /// <summary>
    /// The player's button state. The light whispers down to a held shell at
    /// the hand while it is held, and lets go on release.
    /// </summary>
    public void Hold(bool on)
    {
      if (on)
      {
        // Only a hold the kit's windup promised, and only while the window is open.
        if (_holdable && !_holding && _endAt == float.PositiveInfinity
          && _t < _seconds) _holding = true;
        return;
      }
      // A release fades over BoltSeconds, which is longer than the 0.1 s denial in Stop.
      if (_holding && _endAt == float.PositiveInfinity) Release(BoltSeconds);
    }

    /// <summary>
    /// Feed-cancel: the light fades where it stands rather than being cut -- a
    /// brief visible denial.
    /// </summary>
    public void Stop()
    {
      // Calling this again during a fade does nothing, so the first fade time stands.
      if (!Done() && _endAt == float.PositiveInfinity) Release(.1f);
    }

    /// <summary>
    /// Commits the light to a timed fade: the rate curve runs down from its live
    /// value, and every live particle is shortened so it is gone by the end of
    /// the fade.
    /// </summary>
    private void Release(float fade)
    {
      _endAt = _t;
      _fade = fade;
      Cut(_motes, fade);
      Cut(_sparks, fade);
      // The untyped kit uses only the motes and sparks; signature shapes are
      // cut as well for a typed kit.
      if (_signature == Element.None) return;
      Cut(_flash, fade);
      Cut(_ring, fade);
      Cut(_shards, fade);
      Cut(_embers, fade);
      Cut(_tongues, fade);
      Cut(_mist, fade);
      Cut(_flourish, fade);
    }

    /// <summary>
    /// How long a shape may live for: until the fade ends, unbounded while
    /// held, otherwise the rest of the window plus the swing tail.
    /// </summary>
    private float LifeLeft()
    {
      if (_endAt < float.PositiveInfinity)
        return Mathf.Max(.01f, _endAt + _fade - _t);
      if (_holding) return float.PositiveInfinity;
      // For example, a 1 s window at t = 0.5 lets a shape live at most 0.62 s, which covers the
      // swing tail after the window ends.
      return Mathf.Max(.08f, _seconds - _t + .12f);
    }

    /// <summary>
    /// One shape: lifetime clipped to the light's end so the last one in dies
    /// with it.
    /// </summary>
    private void Shape(ParticleSystem system, Vector3 at, Vector3 velocity,
      float size, float life, Color colour)
      => Emit(system, at, velocity, size, Mathf.Min(life, LifeLeft()), colour);

    /// <summary>
    /// Shortens live particles with more than the fade left -- read once,
    /// handed back.
    /// </summary>
    private void Cut(ParticleSystem system, float fade)
    {
      if (system == null) return;
      int live = system.particleCount;
      if (live == 0) return;
      // The buffer is sized to at least the system's maximum, so later cuts on the same or smaller
      // systems do not reallocate. It is shared across all systems and only grows.
      if (_cut.Length < live)
        _cut = new ParticleSystem.Particle[Mathf.Max(live, system.main.maxParticles)];
      // The live count is re-read from GetParticles and only that many particles are written back.
      live = system.GetParticles(_cut, live);
      for (int i = 0; i < live; i++)
        if (_cut[i].remainingLifetime > fade) _cut[i].remainingLifetime = fade;
      system.SetParticles(_cut, live);
    }

    /// <summary>Windup finished and nothing is holding or fading -- paint nothing.</summary>
    private bool Done()
    {
      // _t starts at infinity and is set back to infinity once finished. A light that was never
      // played, or has already ended, reads as done without checking the other conditions.
      if (float.IsPositiveInfinity(_t)) return true;
      // Once a fade is committed, only its end decides doneness. A hold no longer keeps the light
      // alive past it.
      if (_endAt < float.PositiveInfinity && _t > _endAt + _fade) return true;
      return !_holding && _t > _seconds;
    }

    /// <summary>A share of the windup, made a span.</summary>
    private float Scaled(float share) => share * _seconds;

    private bool _ultimate;
    private int _pulse;
    /// <summary>Signature particles owed, same carry-forward rule as the motes.</summary>
    private float _shapeDebt;
    private BoltLines[] _bolts;
    private BoltLines _arc;
    private float _jagAt;
    private Vector3 _across;
    private bool _boltsShown;
    private readonly Vector3[] _boltReach = new Vector3[Bolts];
    private float _boltAt = float.NegativeInfinity;
    private float _boltScale = 1f;
    private float _size = 1f;
    private float _seconds = .954f;
    private float _t = float.PositiveInfinity;
    private Color _colour, _core;
    private Element _element;
    private bool _holding;
    private bool _holdable = true;

    /// <summary>Time the release or denial landed; infinity while free-running.</summary>
    private float _endAt = float.PositiveInfinity;
    private float _fade;

    private bool _hasLast;
    private Vector3 _last;
    private float _moteDebt;
    private ParticleSystem.Particle[] _cut = new ParticleSystem.Particle[0];

    public void Step(float dt, Vector3 head)
    {
      // Parking _t at infinity makes every later Step return here until the next Play. The bolts
      // are hidden once, on the way out.
      if (Done())
      {
        _t = float.PositiveInfinity;
        if (_boltsShown) HideBolts();
        return;
      }
      // The floor keeps a zero or negative frame time from stalling the clock or the debt
      // counters.
      dt = Mathf.Max(.001f, dt);
      // A transparent colour lights nothing, but the clock keeps moving so the
      // window still elapses.
      if (_colour.a <= .001f)
      {
        if (_boltsShown) HideBolts();
        _t += dt;
        return;
      }
      if (!_hasLast) { _last = head; _hasLast = true; }

      float t = _t;
      // For example, a 1 s window ramps up over 0.14 s and holds until 0.36 s. The swing then
      // falls to zero at 1 s.
      float up = Scaled(.14f);
      float swingEnd = Mathf.Max(up, Scaled(.36f));

      // Strength follows the windup; motes follow the same strength.
      float strength, rate;
      if (_holding)
      {
        // Whisper down to a small held shell rather than an unlit hand.
        strength = Mathf.Lerp(.55f, .9f, Mathf.SmoothStep(0f, 1f, t / .25f));
        rate = 45f;
      }
      else
      {
        // Everything below speaks in the window's own spans: a fast caster's
        // light is short, sharp and recovers sooner.
        float swing = Mathf.Clamp01((t - swingEnd)
          / Mathf.Max(.001f, _seconds - swingEnd));
        strength = t < up ? Mathf.Lerp(.55f, .9f, Mathf.SmoothStep(0f, 1f, t / up))
          : t < swingEnd ? .9f
          : .9f * (1f - Mathf.SmoothStep(0f, 1f, swing));
        // The rate reaches 0 at the window's end, the same point where strength does.
        rate = t < swingEnd ? 55f : 30f * (1f - swing);
      }
      // A committed fade runs the rate curve down from its live value: the
      // light S-curve-dies rather than stepping out on the release frame.
      if (_endAt < float.PositiveInfinity)
      {
        // For example, with a 0.3 s fade, 0.15 s after release the decay is SmoothStep(0.5) = 0.5,
        // halving both strength and rate.
        float decay = 1f - Mathf.SmoothStep(0f, 1f, (t - _endAt) / Mathf.Max(.001f, _fade));
        strength *= decay;
        rate *= decay;
      }
      // Strength carries the size from here on. Signature code divides by 0.9 times size times
      // scale to recover a 0 to 1 charge.
      strength *= _size * _orbScale;

      // Orb -- two soft billboards with subtly jittering size, centre white,
      // outer tint.
      float flick = 1f + ShapeFloor * Mathf.Sin(t * 47f) + .05f * Mathf.Sin(t * 83f);
      if (strength > .02f && _orb != null)
      {
        Emit(_orb, head, Vector3.zero, strength * flick, .07f, _core);
        Emit(_orb, head, Vector3.zero, strength * 1.7f * flick, .07f,
          Alpha(_colour, .55f));
      }

      // Motes, shaped per element: the untyped kit keeps its gentle rise, fire
      // crackles outward, lightning whispers with small darts. Strength swells
      // the radius.
      _moteDebt += rate * dt;
      // Mote and shape rates are counts per second. The fractional remainder carries to the next
      // frame, so low rates still emit. For example, a rate of 30 at 60 fps emits one mote every
      // second frame.
      while (_moteDebt >= 1f)
      {
        _moteDebt -= 1f;
        Vector3 at = UnityEngine.Random.insideUnitSphere * (SwingTail + .25f * strength);
        switch (_element)
        {
          case Element.Storm:
            Shape(_motes, head + at * 1.3f, UnityEngine.Random.insideUnitSphere * .3f,
              UnityEngine.Random.Range(.15f, .28f), UnityEngine.Random.Range(.18f, .3f),
              Color.Lerp(_colour, Alpha(Color.white, _colour.a), .75f));
            break;
          case Element.Fire:
            Shape(_motes, head + at * .5f,
              UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(2.5f, 4f),
              UnityEngine.Random.Range(.1f, .16f), UnityEngine.Random.Range(.12f, .2f),
              Color.Lerp(_colour, Alpha(Color.white, _colour.a), .45f));
            break;
          default:
            Shape(_motes, head + at, new Vector3(
              UnityEngine.Random.Range(-.3f, .3f), UnityEngine.Random.Range(1.2f, 2.2f),
              UnityEngine.Random.Range(-.3f, .3f)), UnityEngine.Random.Range(.11f, .2f),
              UnityEngine.Random.Range(.35f, .55f), Color.Lerp(_colour, Alpha(Color.white, _colour.a), .25f));
            break;
        }
      }

      // Trail -- the strip between last frame's hand and this one, over the
      // swing window only. An overlay, never a child of the hand.
      if (!_holding && _endAt == float.PositiveInfinity && t >= up && t <= swingEnd && _trail != null)
      {
        // There is one step per 0.04 units of hand travel, clamped to between 1 and 24 steps. For
        // example, a 0.5 unit move gives 13 steps.
        int steps = Mathf.Clamp(Mathf.CeilToInt((head - _last).magnitude / .04f), 1, 24);
        Color trailColour = Alpha(_core, .85f);
        for (int i = 1; i <= steps; i++)
          Emit(_trail, Vector3.Lerp(_last, head, i / (float)steps),
            Vector3.zero, .4f * _size, .24f, trailColour);
      }

      // Only typed kits get bursts, bolts, trickle and orbiters. The untyped kit stops at the
      // motes and trail.
      if (_signature != Element.None) Signature(head, t, strength, dt);
      _last = head;
      _t += dt;
    }

    /// <summary>
    /// The kit's own shapes: the charge bursts, the bolts, a trickle that
    /// rises while the cast builds, and orbiters circling the hand.
    /// </summary>
    private void Signature(Vector3 head, float t, float lit, float dt)
    {
      // Ultimate bursts at the early charge cycles too: three beats across
      // the span.
      float size = _ultimate ? UltimateScale : 1f;
      int cycles = _ultimate ? PulseShares.Length : 1;
      // This is a while rather than an if, so a long frame that crosses several shares fires each
      // missed burst. No new bursts start once a fade is committed.
      while (_endAt == float.PositiveInfinity && _pulse < cycles
        && t >= PulseShares[_pulse] * _seconds) { Burst(head, size); _pulse++; }

      // The bolts, once struck: out to their reaches, dead after their window.
      if (_bolts != null)
        StepBolts(head, t, lit);

      // Below this the light is too faint for the trickle and orbiters. Bursts and bolts above
      // still run.
      if (lit < .05f) return;
      Color white = Alpha(Color.white, _colour.a);
      float charge = Mathf.Clamp01(
        lit / Mathf.Max(.001f, .9f * _size * _orbScale));

      // Trickle -- a few particles from the grip while the cast builds,
      // always dying inside its window.
      _shapeDebt += TrickleRate * (_ultimate ? 2f : 1f) * charge * dt;
      while (_shapeDebt >= 1f)
      {
        _shapeDebt -= 1f;
        Vector3 at = UnityEngine.Random.insideUnitSphere * SwingTail;
        switch (_signature)
        {
          case Element.Storm:
            Shape(_shards, head + at, UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(3f, 4.5f) * size,
              ShapeFloor * size, .16f, Color.Lerp(_colour, white, .6f));
            break;
          case Element.Fire:
            Shape(_shards, head + at, UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(4f, 6f) * size,
              ShapeFloor * size, .12f, Color.Lerp(_colour, white, .55f));
            break;
          default:
            // Flattening keeps the untyped tongues starting level with the hand.
            at.y = 0f;
            Shape(_tongues, head + at, Vector3.up * UnityEngine.Random.Range(2.5f, 4f) * size,
              UnityEngine.Random.Range(.5f, .7f) * size, .26f, _colour);
            break;
        }
      }

      // Orbiters -- a carried pattern around the hand while it builds.
      // Lightning bobs slow and wide; the others bob tight.
      for (int i = 0; i < Orbiters; i++)
      {
        float a = t * OrbitSpeed + i * Mathf.PI * 2f / Orbiters;
        // The orbit radius runs from 60% to 100% of OrbitRadius as charge goes from 0 to 1.
        float radius = OrbitRadius * (.6f + .4f * charge) * _size;
        float bob = _signature == Element.Storm
          ? .35f * Mathf.Sin(a * .5f) : .18f * Mathf.Sin(a * 2f);
        Vector3 at = head + new Vector3(Mathf.Cos(a) * radius,
          bob * radius, Mathf.Sin(a) * radius);
        switch (_signature)
        {
          case Element.Storm:
            Shape(_flourish, at, Vector3.zero, .11f * charge, .22f,
              Color.Lerp(_colour, white, .45f));
            break;
          case Element.Fire:
            Shape(_flourish, at + UnityEngine.Random.insideUnitSphere * .05f,
              UnityEngine.Random.onUnitSphere * 1.5f, .11f * charge, .12f,
              Color.Lerp(_colour, white, .4f));
            break;
          default:
            Shape(_flourish, at, Vector3.up * .8f, .13f * charge, .24f, _colour);
            break;
        }
      }
    }

    /// <summary>
    /// One charge cycle arriving: the full-signature bloom around the hand --
    /// flash, ring, accents and drifting motes.
    /// </summary>
    private void Burst(Vector3 head, float s)
    {
      Color white = Alpha(Color.white, _colour.a);
      switch (_signature)
      {
        case Element.Storm:
          Shape(_flash, head, Vector3.zero, FlashSize * s, FlashLife,
            Color.Lerp(_colour, white, .85f));
          Shape(_ring, head, Vector3.zero, RingSize * s, RingLife,
            Color.Lerp(_colour, white, .6f));
          for (int j = 0; j < 16; j++)
          {
            float a = (j + UnityEngine.Random.Range(-.3f, .3f)) * Mathf.PI * 2f / 16f;
            Vector3 dir = new Vector3(Mathf.Cos(a),
              UnityEngine.Random.Range(-.35f, .45f), Mathf.Sin(a)).normalized;
            Shape(_shards, head, dir * UnityEngine.Random.Range(7f, 10f) * s,
              UnityEngine.Random.Range(.13f, .19f) * s,
              UnityEngine.Random.Range(.18f, .26f), Color.Lerp(_colour, white, .65f));
          }
          for (int q = 0; q < 6; q++)
          {
            float a = q * Mathf.PI / 3f + .26f;
            Shape(_shards, head,
              new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 4.2f * s, .2f * s,
              .26f, white);
          }
          for (int m = 0; m < 8; m++)
            Shape(_mist, head + UnityEngine.Random.insideUnitSphere * .25f,
              (UnityEngine.Random.onUnitSphere * .7f + Vector3.down * .4f) * s,
              UnityEngine.Random.Range(.7f, 1f) * s,
              UnityEngine.Random.Range(.8f, 1.1f), Alpha(
                Color.Lerp(_colour, white, .7f), .45f));
          // Only the Storm signature strikes the material bolts, and it re-strikes them on every
          // burst.
          StrikeBolts(s);
          break;
        case Element.Fire:
          Shape(_flash, head, Vector3.zero, FlashSize * s, FlashLife,
            Color.Lerp(_colour, white, .7f));
          Shape(_ring, head, Vector3.zero, RingSize * s, RingLife,
            Color.Lerp(_colour, white, .45f));
          for (int j = 0; j < 16; j++)
            Shape(_shards, head + UnityEngine.Random.insideUnitSphere * .1f,
              UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(7f, 10f) * s,
              UnityEngine.Random.Range(.13f, .19f) * s,
              UnityEngine.Random.Range(.14f, .22f), Color.Lerp(_colour, white, .6f));
          break;
        default:
          Shape(_flash, head, Vector3.zero, FlashSize * s, FlashLife,
            Color.Lerp(_colour, white, .45f));
          Shape(_ring, head + Vector3.down * .05f, Vector3.zero, RingSize * s,
            RingLife, Color.Lerp(_colour, white, .35f));
          Shape(_tongues, head + Vector3.down * .15f, Vector3.up * 2.5f * s,
            2.2f * s, .38f, Color.Lerp(_colour, white, .5f));
          for (int j = 0; j < 9; j++)
          {
            float a = (j + UnityEngine.Random.Range(-.25f, .25f)) * Mathf.PI * 2f / 9f;
            Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            Shape(_tongues, head + dir * .14f * s,
              (Vector3.up * UnityEngine.Random.Range(3.5f, 5.5f) + dir * .8f) * s,
              UnityEngine.Random.Range(1.1f, 1.5f) * s,
              UnityEngine.Random.Range(.3f, .38f), _colour);
          }
          for (int m = 0; m < 16; m++)
          {
            float a = UnityEngine.Random.value * Mathf.PI * 2f;
            Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            Shape(_embers, head,
              (dir * UnityEngine.Random.Range(2.5f, 4.5f) + Vector3.up
                * UnityEngine.Random.Range(2f, 4f)) * s,
              UnityEngine.Random.Range(.07f, .11f), UnityEngine.Random.Range(.7f, 1f),
              Color.Lerp(_colour, white, .3f));
          }
          break;
      }
    }

    /// <summary>
    /// Strikes the material bolts: one reaching up, three spread around the
    /// hand and dipping. They flash and die inside their own window. Visual
    /// scaffolding only.
    /// </summary>
    private void StrikeBolts(float s)
    {
      // Without a core material no bolts are built. _bolts then stays null, and StepBolts and
      // HideBolts are never reached.
      if (_boltCore == null) return;
      if (_bolts == null)
      {
        _bolts = new BoltLines[Bolts];
        for (int i = 0; i < Bolts; i++)
          _bolts[i] = new BoltLines(transform, _boltCore, _boltHalo, 17,
            i == 0 ? 0 : 2, 9);
        // The arc takes no halo material.
        _arc = new BoltLines(transform, _boltCore, null, 9, 0, 5);
      }
      _boltReach[0] = Vector3.up * UnityEngine.Random.Range(2.3f, 2.8f) * s;
      float facing = UnityEngine.Random.value * Mathf.PI * 2f;
      for (int i = 1; i < Bolts; i++)
      {
        float a = facing + (i - 1) * Mathf.PI * 2f / 3f + UnityEngine.Random.Range(-.4f, .4f);
        _boltReach[i] = new Vector3(Mathf.Cos(a),
          UnityEngine.Random.Range(-.45f, -.15f), Mathf.Sin(a)).normalized * UnityEngine.Random.Range(1.1f, 1.6f) * s;
      }
      // Both timers restart together, so the first StepBolts after a strike jags immediately.
      _boltAt = _t;
      _jagAt = _t;
      _boltScale = s;
    }

    private void StepBolts(Vector3 head, float t, float lit)
    {
      // The bolts' window (.3s, .375s for the ultimate): dead after it.
      float life = (t - _boltAt) / (BoltSeconds * (_ultimate ? 1.25f : 1f));
      bool live = life >= 0f && life <= 1f;
      bool jag = t >= _jagAt;
      // The bolts are re-jagged on a fixed cadence of BoltJag seconds. Between jags they only
      // follow the moving hand, so their shape does not churn every frame.
      if (jag) _jagAt = t + BoltJag;
      Color bolt = Color.Lerp(Lightning.Core, Lightning.Glow, .25f);
      bolt.a = _colour.a;
      for (int i = 0; i < Bolts; i++)
        if (!live) _bolts[i].Hide();
        else
        {
          Vector3 tip = head + _boltReach[i];
          if (jag) _bolts[i].Jag(head, tip, .09f * _boltReach[i].magnitude,
            i == 0 ? 0f : .45f * _boltScale);
          else _bolts[i].Follow(head, tip);
          // The upward bolt is drawn wider than the others.
          _bolts[i].Show((i == 0 ? .11f : .085f) * _boltScale,
            Lightning.Fading(bolt, life), true);
        }

      // A small arc at the hand while the light is lit and not fading.
      if (lit > .05f && _endAt == float.PositiveInfinity)
      {
        if (jag)
        {
          _across = UnityEngine.Random.onUnitSphere;
          // The arc is kept on or above the hand's level and reaches no more than half as far
          // upward as a free direction would.
          _across.y = Mathf.Abs(_across.y) * .5f;
          _across = _across.normalized * UnityEngine.Random.Range(.5f, .9f) * _size;
          _arc.Jag(head, head + _across, .1f * _size, 0f);
        }
        else _arc.Follow(head, head + _across);
        _arc.Show(.04f * _size, Alpha(bolt,
          Mathf.Clamp01(lit / Mathf.Max(.001f, .9f * _size * _orbScale))), false);
      }
      else _arc.Hide();
      // This is only set here, and it can only be reached when _bolts exists. That makes it a
      // valid guard for HideBolts, which assumes _bolts and _arc are built.
      _boltsShown = true;
    }

    private void HideBolts()
    {
      foreach (var b in _bolts) b.Hide();
      _arc.Hide();
      _boltsShown = false;
    }

    /// <summary>
    /// This scales the existing alpha rather than replacing it, so a transparent input stays
    /// transparent.
    /// </summary>
    private static Color Alpha(Color c, float a) { c.a *= a; return c; }

    /// <summary>
    /// Emits one of the system's own tuned particles at the given point,
    /// pinned in place so it is not pulled by the system's shape.
    /// </summary>
    private static void Emit(ParticleSystem system, Vector3 at,
      Vector3 velocity, float size, float life, Color colour)
    {
      if (system == null) return;
      // Each call emits one particle. A missing system is skipped silently, so unassigned slots
      // simply show nothing.
      system.Emit(new ParticleSystem.EmitParams
      {
        position = at,
        velocity = velocity,
        startSize = size,
        startLifetime = life,
        startColor = colour,
        applyShapeToPosition = false,
      }, 1);
    }

  }

  /// <summary>
  /// Timing read from an AI state's start and end ticks, owned once so every
  /// reader shares the same arithmetic.
  /// </summary>
  public static class StateClock
  {

    /// <summary>
    /// Seconds from the pivot's start to its full lean.
    /// </summary>
    public const float TurnFullSeconds = .35f;

    /// <summary>
    /// How far the live state has got, 0 to 1. Minus one when no timer is
    /// running, so the caller draws nothing.
    /// </summary>
    public static float Phase(in AiState ai, float renderTick)
    {
      // An end tick of zero means no timer is running, so the caller gets -1 and draws nothing
      // rather than a phase measured against tick zero.
      if (ai.StateEndTick == 0) return -1f;
      int span = ai.StateEndTick - ai.StateStartTick;
      // An empty or inverted window counts as already finished, which also keeps the division
      // below off a zero span.
      if (span <= 0) return 1f;
      // renderTick is a float, so this divides as floats and gives a fractional phase between
      // ticks. For example, start 100, end 110 and render tick 104.5 give 0.45.
      return Mathf.Clamp01((renderTick - ai.StateStartTick) / span);
    }

    /// <summary>Sim-clock seconds since the live state began, 0 at its start.</summary>
    public static float Since(in AiState ai, float renderTick)
      => Mathf.Max(0f, (renderTick - ai.StateStartTick) * (float)Tuning.TickSeconds);

    /// <summary>Whole window's seconds, 0 when no timer is running.</summary>
    public static float Seconds(in AiState ai)
      => ai.StateEndTick == 0 ? 0f
        : (float)((SimScalar)Mathf.Max(0, ai.StateEndTick - ai.StateStartTick) * Tuning.TickSeconds);

    /// <summary>
    /// The pivot as a lean: the turn curve of the state's phase, scaled down
    /// when the window is shorter than the full lean. Zero unless the state
    /// is a turn recover with a running timer.
    /// </summary>
    public static float TurnPivot(in AiState ai, float renderTick)
    {
      if (ai.State.Stage != AiStage.Turn) return 0f;
      float phase = Phase(in ai, renderTick);
      if (phase < 0f) return 0f;
      // A window shorter than the full lean gives a smaller peak. For example, a 0.175 s window
      // peaks at half lean.
      return TurnCurve(phase) * Mathf.Clamp01(Seconds(in ai) / TurnFullSeconds);
    }

    /// <summary>
    /// The answer shape, 0 to 1 to 0, from one 0-to-1 progress: an ease up
    /// over the first 30%, a hold, and an ease back down over the last 40%.
    /// </summary>
    public static float TurnCurve(float phase)
    {
      float p = Mathf.Clamp01(phase);
      // The rise reaches 1 at 30% and the fall starts at 60%, so the shape holds at 1 between
      // them. For example, phase 0.15 gives SmoothStep(0.5) = 0.5 times 1, which is 0.5. Phase 0.8
      // gives 1 times (1 - SmoothStep(0.5)), which is also 0.5.
      return Mathf.SmoothStep(0f, 1f, p / .30f)
        * (1f - Mathf.SmoothStep(0f, 1f, (p - .6f) / .4f));
    }
  }

}
