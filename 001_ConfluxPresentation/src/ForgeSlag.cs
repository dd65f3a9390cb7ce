namespace Conflux.Presentation
{
  using System;
  using System.Collections.Generic;

  using Conflux.Sim;

  using UnityEngine;

  // The live slag pools nearest the listener, those already voiced favoured, up to the cap.
  public static class ForgeSlag
  {
    public static void Pools(SimWorld world,
                             Vec2 listener,
                             int cap,
                             Dictionary<int, Voice> held,
                             List<int> into)
    {
      into.Clear();

      // Only a forge boss has pools voiced. Anything else leaves the list empty.
      if (world?.Boss == null || world.Boss.Kind != EnemyKind.ForgeBoss)
        return;

      _slagRank.Clear();

      // A pool counts only from its LiveTick up to, but not including, its EndTick.
      foreach (var h in world.Hazards)
        if (h.Kind == HazardKind.Embers && world.Tick >= h.LiveTick &&
            world.Tick < h.EndTick)
          _slagRank.Add(((float)Vec2.Distance(h.Position, listener) - (held?.ContainsKey(h.Id) == true
               ? 2f
               : 0f), h.Id));

      // Ties break on id, which keeps the order the same from frame to frame.
      _slagRank.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) :
                                                    a.Item2.CompareTo(b.Item2));

      // A cap of zero or less returns no pools.
      for (var i = 0; i < _slagRank.Count && i < cap; i++)
        into.Add(_slagRank[i].Id);
    }

    /// <summary>
    /// One shared buffer, cleared on each call, to avoid allocating every frame.
    /// </summary>
    private static readonly List<(float D, int Id)> _slagRank = new();
  }

  // The forge's footfalls at its gait: each half of the step cycle is one step, every foot
  // voiced where it meets the floor, lifts and fades riding the same cycle.
  public static class ForgeFootfalls
  {
    // The forge's full-speed step cycle.
    public const float StrideSeconds = 0.95f;

    // Below this share of full pace no feet step.
    public const float MinWalk = 0.6f;

    // The one fade everything fades by.
    public const float LegFadeSeconds = 0.05f;

    // A swing with less than this left unheard is not voiced late.
    public const float MinLateSwingSeconds = 0.15f;

    // The finish: a gait that stops mid-step completes its current step.
    public const float FinishBaseSeconds = 0.1f;
    public const float FinishSwingSeconds = 0.4f;
    public const float FinishRushSeconds = 0.1f;
    public const float FinishThumpDb = -3f;
    public const float FinishMinShare = 0.01f;

    // The leg fade as a share of the step cycle at the given speed.
    public static float FadeShare(float speed) =>
      Mathf.Clamp(LegFadeSeconds * speed /
                    (float)(SimScalar.Two * Tuning.ForgeWalkSpeed *
                            SimScalar.FromRaw(4080218880L)),
                  0f,
                  0.1f);

    /// <summary>
    /// Example: share 0.25 gives min(0.1 + 0.4*0.5, 0.25*1.9) = 0.3 s. Share 0.01 gives min(0.108,
    /// 0.019) = 0.019 s, so a tiny remainder never outlasts a full-speed half-step.
    /// </summary>
    public static float FinishSeconds(float share) =>
      MathF.Min(FinishBaseSeconds + FinishSwingSeconds * share / 0.5f, share * 2 * StrideSeconds);

    // Outward only: a planted foot's position and its level in dB.
    public static event Action<Vector3, float> Landed;

    // Outward only: a lifted foot, right or left, and its position.
    public static event Action<bool, Vector3> Lifted;

    // Outward only: a foot's fade, right or left, raised before this frame's plants and lifts.
    public static event Action<bool> Settled;

    /// <summary>
    /// Single bits, so plants, lifts and fades for both feet combine in one mask.
    /// </summary>
    [Flags]
    public enum Feet
    {
      None = 0,
      LandRight = 1 << 0,
      LandLeft = 1 << 1,
      LiftRight = 1 << 2,
      LiftLeft = 1 << 3,
      FadeRight = 1 << 4,
      FadeLeft = 1 << 5
    }

    // The feet one advance of the cycle crosses: a plant and the other foot's lift at each
    // half-cycle, and each fade a fade's share behind.
    public static Feet Step(float from, float advance, float walk, bool quiet, float fade)
    {
      // Quiet, standing or too slow: no steps, no plants; every fading foot cuts.
      if (quiet || advance <= 0 || walk < MinWalk)
        return Feet.FadeRight | Feet.FadeLeft;

      var feet = Feet.None;
      // Half-cycle index: each integer step of from*2 is one contact.
      var crossed = Mathf.FloorToInt(from * 2);

      // An odd half-index plants the left foot and lifts the right. Example: from 0.4 and advance
      // 0.2 crosses index 1, giving LandLeft|LiftRight.
      for (var n = Mathf.FloorToInt((from + advance) * 2) - crossed; n > 0; n--)
        feet |= (crossed + n & 1) == 1 ? Feet.LandLeft | Feet.LiftRight : Feet.LandRight |
                  Feet.LiftLeft;

      // Fades run the same count shifted by the fade share, so each foot's fade trails its own
      // contact.
      crossed = Mathf.FloorToInt((from + fade) * 2);

      for (var n = Mathf.FloorToInt((from + advance + fade) * 2) - crossed; n > 0; n--)
        feet |= (crossed + n & 1) == 1 ? Feet.FadeLeft : Feet.FadeRight;

      return feet;
    }

    // One cadence's mask for one frame: a swing with enough of its half left unheard lifts
    // its foot late, unless that foot is already sounding.
    public static Feet Swing(Feet feet, float phase, float fade, bool heard, ref Feet sounding)
    {
      // Not heard: nothing sounds, every foot fades.
      if (!heard)
      {
        sounding = Feet.None;

        return feet |= Feet.FadeRight | Feet.FadeLeft;
      }

      var right = phase >= 0.5f;
      var foot = right ? Feet.LiftRight : Feet.LiftLeft;
      var stroke = right ? Feet.FadeRight : Feet.FadeLeft;
      // What is left of this half-cycle after two fades. Example: phase 0.3 with fade 0.02 gives 1
      // - 0.6 - 0.04 = 0.36.
      var unheard = 1f - Mathf.Repeat(phase * 2, 1f) - 2 * fade;

      if ((feet & foot) == 0 && unheard > 0f)
      {
        // A foot already sounding keeps going: its fade is removed and no new lift is added.
        if ((sounding & foot) != 0)
          feet &= ~stroke;
        else if (unheard * StrideSeconds >= MinLateSwingSeconds)
          feet = (feet | foot) & ~stroke;
      }

      // A fading foot stops counting as sounding before this frame's lifts are added back.
      if ((feet & Feet.FadeRight) != 0)
        sounding &= ~Feet.LiftRight;

      if ((feet & Feet.FadeLeft) != 0)
        sounding &= ~Feet.LiftLeft;

      sounding |= feet & (Feet.LiftRight | Feet.LiftLeft);

      return feet;
    }

    public static bool Moves(Feet feet) =>
      (feet & ~(Feet.FadeRight | Feet.FadeLeft)) != 0;

    // The share of the cycle left to the next contact.
    public static float ToContact(float phase) => 0.5f - Mathf.Repeat(phase, 0.5f);

    // Raises one frame's feet: fades first, then plants, then lifts.
    internal static void Raise(Feet feet, Vector3 right, Vector3 left, float landDb = 0f)
    {
      if ((feet & Feet.FadeRight) != 0)
        Settled?.Invoke(true);

      if ((feet & Feet.FadeLeft) != 0)
        Settled?.Invoke(false);

      if ((feet & Feet.LandRight) != 0)
        Landed?.Invoke(right, landDb);

      if ((feet & Feet.LandLeft) != 0)
        Landed?.Invoke(left, landDb);

      if ((feet & Feet.LiftRight) != 0)
        Lifted?.Invoke(true, right);

      if ((feet & Feet.LiftLeft) != 0)
        Lifted?.Invoke(false, left);
    }

    // The cadence's own timing: accumulates the enemy's motion, classifies the walk, runs the
    // cycle, finishes a stopped step, and resets at rest.
    public sealed class Gait
    {
      public float Phase;
      public float Walk;
      public float HoldRight;
      public float HoldLeft;
      public ForgeFootfalls.Feet Sounding;

      // The finish's rate: the plant's rate until a rush speeds it up.
      private float _rate;
      private bool _wasHeard;
      /// <summary>
      /// Starts at MaxValue so a gait that starts slow is not heard as slowing. Adding dt later
      /// keeps it huge.
      /// </summary>
      private float _heardAgo = float.MaxValue;

      // How long a gait slowing below full voice is still heard.
      public const float SlowingSeconds = 0.1f;

      public bool Finishing { get; private set; }

      // One tick's estimate: moved/dt is the enemy's gait rate. Held is the sim's open brace;
      // quiet, the sim's lost line.
      public ForgeFootfalls.Feet Frame(float moved, float dt, bool held, bool quiet, out float landDb)
      {
        landDb = 0f;

        // dt is floored at 1e-4 s so a zero-length frame cannot divide by zero.
        var rate = moved / Mathf.Max(1e-4f, dt);
        // Rates above a multiple of walk speed, and any braced frame, are not treated as a gait.
        var gait = !held && rate > 0.3f &&
          rate < (float)(Tuning.ForgeWalkSpeed * SimScalar.FromRaw(12884901888L));

        // Full voice from the walk's share of pace on; a slowing gait keeps its voice a moment.
        var voiced = gait && !quiet &&
          rate >= (float)(SimScalar.FromRaw(2576980480L) * Tuning.ForgeWalkSpeed);
        var slowing = gait && !quiet && !voiced && _heardAgo <= SlowingSeconds;
        var heard = voiced | slowing;

        _heardAgo = voiced ? 0f : _heardAgo + dt;

        if (Finishing & gait)
          Finishing = false;

        // A heard gait that stops finishes its current step from the phase it is at.
        if (!Finishing && !gait && _wasHeard && !held && !quiet)
        {
          var share = ForgeFootfalls.ToContact(Phase);

          // A share above 0.49 means a foot has only just landed, so there is no step to finish.
          if (share <= 0.49f)
          {
            Finishing = true;
            // The finish rate in cycles per second. Example: share 0.25 over 0.3 s gives about
            // 0.83.
            _rate = share / Mathf.Max(1e-3f, ForgeFootfalls.FinishSeconds(share));
          }
        }

        _wasHeard = heard;

        if (Finishing)
        {
          landDb = ForgeFootfalls.FinishThumpDb;

          return Finish(dt, held || quiet);
        }

        // Walk moves at 3 per second, so it goes from rest to full pace in a third of a second.
        Walk = Mathf.MoveTowards(Walk,
                                 gait ? Mathf.Clamp01(rate / (float)Tuning.ForgeWalkSpeed) : 0f,
                                 dt * 3);

        var feet = ForgeFootfalls.Feet.FadeRight | ForgeFootfalls.Feet.FadeLeft;
        var fade = ForgeFootfalls.FadeShare(Walk * (float)Tuning.ForgeWalkSpeed);

        if (gait)
        {
          // One full cycle, two steps, covers two stride lengths.
          var advance = moved / (2 * ForgeLook.StrideLength);

          feet = ForgeFootfalls.Step(Phase,
                                     advance,
                                     slowing
                                       ? 1f
                                       : Mathf.Min(Walk, rate / (float)Tuning.ForgeWalkSpeed),
                                     quiet,
                                     fade);

          // A planted foot's hold ends at its landing.
          if (Lands(Phase, advance, true))
            HoldRight = 0f;

          if (Lands(Phase, advance, false))
            HoldLeft = 0f;

          // Lands reads the phase before it wraps. Moving this earlier would miss contacts.
          Phase = Mathf.Repeat(Phase + advance, 1f);
        }
        else if (Walk <= 0f)
        {
          // The cycle only rewinds once Walk has fully decayed, so a brief stop resumes mid-step.
          Phase = 0f;
          HoldRight = HoldLeft = 0f;
        }

        return ForgeFootfalls.Swing(feet, Phase, fade, heard, ref Sounding);
      }

      // The cadence killed, back to rest.
      public ForgeFootfalls.Feet Die()
      {
        Walk = 0f;
        Sounding = ForgeFootfalls.Feet.None;
        Finishing = false;
        _wasHeard = false;
        _heardAgo = float.MaxValue;

        return ForgeFootfalls.Feet.FadeRight | ForgeFootfalls.Feet.FadeLeft;
      }

      private ForgeFootfalls.Feet Finish(float dt, bool rush)
      {
        var share = ForgeFootfalls.ToContact(Phase);

        // Losing hold or voice forces the step closed within FinishRushSeconds. The rate is never
        // lowered.
        if (rush)
          _rate = Mathf.Max(_rate, share / ForgeFootfalls.FinishRushSeconds);

        var right = Mathf.Repeat(Phase, 1f) >= 0.5f;
        var advance = Mathf.Min(share, _rate * dt);
        var feet = ForgeFootfalls.Feet.None;
        var foot = right ? ForgeFootfalls.Feet.LiftRight : ForgeFootfalls.Feet.LiftLeft;

        // The sounding foot fades once what is left of the step fits in one leg fade at this rate.
        if ((Sounding & foot) != 0 && share - advance <= ForgeFootfalls.LegFadeSeconds * _rate + 1e-5f)
        {
          feet |= right ? ForgeFootfalls.Feet.FadeRight : ForgeFootfalls.Feet.FadeLeft;
          Sounding &= ~foot;
        }

        if (right)
          HoldLeft += advance;
        else
          HoldRight += advance;

        if (advance >= share - 1e-5f)
        {
          feet |= right ? ForgeFootfalls.Feet.LandRight : ForgeFootfalls.Feet.LandLeft;
          // Snapped to an exact contact so float remainders cannot creep into later steps.
          Phase = right ? 0f : 0.5f;
          Finishing = false;
        }
        else
          Phase += advance;

        return feet;
      }

      // Whether [from, from + advance] meets a contact of the named foot.
      private static bool Lands(float from, float advance, bool right)
      {
        var a = Mathf.FloorToInt(from * 2);
        var b = Mathf.FloorToInt((from + advance) * 2);

        // An even half-index is a right contact, matching Step's parity.
        for (var n = a + 1; n <= b; n++)
          if (((n & 1) == 0) == right)
            return true;

        return false;
      }
    }
  }
}
