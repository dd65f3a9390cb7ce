namespace Conflux.Presentation
{
  using System;
  using System.Collections.Generic;

  using Conflux.Sim;

  using UnityEngine;

  // Foundry's cue grammar: forge exhalations, hammer heads, anvil calls.
  internal sealed class ForgeCueMap
  {
    /// <summary>
    /// Clears every id the map has gathered; _forges and _anvils otherwise keep growing across
    /// frames until this runs.
    /// </summary>
    public void Reset()
    {
      _forges.Clear();
      _deadForges.Clear();
      _anvils.Clear();
    }

    // The EnemyKind.ForgeBoss gate keeps every other boss off these cues.
    private void Note(SimWorld world)
    {
      var boss = world?.Boss;

      if (boss != null && boss.Kind == EnemyKind.ForgeBoss)
        _forges.Add(boss.EnemyId);
    }

    public void BeginFrame(IReadOnlyList<SimEvent> events, SimWorld world)
    {
      Note(world);

      if (world != null)
        for (var i = 0; i < world.Enemies.Count; i++)
          if (world.Enemies[i].Kind == EnemyKind.Anvil)
            _anvils.Add(world.Enemies[i].Id);

      // Dead forges are per frame. Only deaths in this frame's events mark a forge dead.
      _deadForges.Clear();
      _flared = false;

      // The death cue rides the kill tick at the drained pos, not the body's - that row is gone.
      for (var i = 0; i < events.Count; i++)
        if (events[i].Type == SimEventType.BossPhaseChanged && events[i].Other < 0 &&
            _forges.Contains(events[i].Subject))
          _deadForges.Add(events[i].Subject);
    }

    /// <summary>
    /// Note runs again here so a boss that appeared after BeginFrame still registers before its
    /// events are matched.
    /// </summary>
    public bool For(in SimEvent e, SimWorld world, List<CueCall> into)
    {
      Note(world);

      var boss = world?.Boss;
      var forge = boss != null && boss.Kind == EnemyKind.ForgeBoss;

      switch (e.Type)
      {
        case SimEventType.EnemySpawned:
          // Spawn events are where forges and anvils enter the sets when the per-frame scans
          // missed them. Only anvils claim the event.
          var spawned = world?.FindEnemy(e.Subject);

          if (spawned != null && spawned.Kind == EnemyKind.ForgeBoss)
            _forges.Add(e.Subject);

          if (spawned != null && spawned.Kind == EnemyKind.Anvil)
          {
            _anvils.Add(e.Subject);

            return true;
          }

          return false;

        case SimEventType.TelegraphStarted:
          if (!forge || boss.EnemyId != e.Subject)
            return false;

          // An exhaust-pulse tell swaps the attack's own build for two swells and skips WindUp
          // entirely.
          if (ForgeLook.ExhaustPulseTell(boss.Ai.State))
          {
            Swell(into, "forge.windup.forging", e.Position, 1.25f, (float)e.Amount, e.Subject);
            Swell(into,
                  "forge.windup.bellows",
                  e.Position,
                  1.35f,
                  (float)e.Amount,
                  e.Subject);

            return false;
          }

          WindUp(boss, e, into);

          return false;

        case SimEventType.BossStaggered:
          if (!_forges.Contains(e.Subject))
            return false;

          // A stagger with zero or negative Amount is still claimed for a known forge, but makes
          // no sound.
          if (e.Amount > SimScalar.Zero)
          {
            Add(into, "forge.stagger", e.Position, 0.9f);
            Add(into, "forge.stagger.break", e.Position, 0.8f, 0.12f);
          }

          return true;

        case SimEventType.BossSank:
          if (!forge)
            return false;

          Add(into, "forge.sink", e.Position, 0.7f);

          return true;

        case SimEventType.BossEmerged:
          if (!forge)
            return false;

          Add(into,
              "forge.emerge",
              e.Position,
              0.8f,
              boss.OpeningIntro && boss.Phase == BossPhase.Rising
                ? (float)Tuning.BossGateSeconds
                : 0f);

          return true;

        case SimEventType.BossRiftClosing:
          if (!forge || boss.EnemyId != e.Subject)
            return false;

          Add(into,
              "boss.rift_close",
              e.Position,
              0.7f,
              WardenRift.ShutSeconds - 0.05f);

          return true;

        case SimEventType.BossPhaseChanged:
          if (e.Other < 0 && _deadForges.Contains(e.Subject))
          {
            Add(into, "forge.death", e.Position, 0.8f);
            Add(into, "forge.death.burst", e.Position, 0.9f, 0.35f);

            return true;
          }

          // Its own beat - not forge.death's ring - in case the furnace despawns the same tick.
          if (forge && e.Other == 1 && boss.OpeningIntro && boss.EnemyId == e.Subject)
          {
            Opening(e, into);

            return true;
          }

          return false;

        // The anvil is a rusted projectile - weight and ring now, not ballistic's Evaporate -
        // and a dead forge's projectiles go quiet.
        case SimEventType.EnemyDied:
          // Remove rather than Contains, so each anvil rings once even if it resolves again.
          if (_anvils.Remove(e.Subject))
          {
            Add(into, "forge.stagger.break", e.Position, 1.15f);
            Add(into, "forge.strike.anvil", e.Position, 1.3f);

            return true;
          }

          // A dead forge's projectiles are claimed without any cue, which silences them.
          return _deadForges.Contains(e.Subject);

        case SimEventType.BossExhaustBurst:
          if (!_forges.Contains(e.Subject))
            return false;

          // Displacement moments only - the hammer's swing is choreography, the flare its read.
          Add(into, "forge.ring", e.Position, 0.8f);
          Add(into, "forge.strike.bellows", e.Position, 1.1f);
          Add(into, "forge.strike.slam_boom", e.Position, 0.7f);

          return true;

        case SimEventType.HazardStarted:
          switch ((HazardKind)e.Other)
          {
            case HazardKind.HammerCircle:
              var f = boss != null ? world.FindEnemy(boss.EnemyId) : null;
              // Two thresholds from HammerCircleAhead: a hit inside the first is left to its
              // ForgeSlam cue, and one beyond the second gets the softer pitches.
              var far = f != null &&
                        Vec2.Distance(f.Position, e.Position) >
                          Tuning.HammerCircleAhead[1] + SimScalar.Half;

              // A far hit still cracks; a close one is cued at its ForgeSlam below.
              if (f == null || Vec2.Distance(f.Position, e.Position) <=
                  Tuning.HammerCircleAhead[0] + SimScalar.Half)
                return true;

              Add(into, "forge.strike.stomp", e.Position, far ? 0.85f : 0.95f);
              Add(into, "forge.strike.slam_boom", e.Position, far ? 1f : 1.1f);

              return true;

            case HazardKind.AnvilCrush:
              Add(into, "forge.strike.stomp", e.Position, 0.95f);
              Add(into, "forge.step", e.Position, 0.8f);

              return true;

            case HazardKind.StompArea:
              Add(into, "forge.strike.slam_boom", e.Position, 1.25f);
              Add(into, "forge.strike.stomp", e.Position, 1.1f);

              return true;

            // The line's fall owns its close.
            case HazardKind.MoltenCrack:
              return true;
          }

          return false;

        // One per frame, its strength the swing's answer.
        case SimEventType.BossWindowTick:
          // _flared is reset in BeginFrame, so at most one flare cue sounds per frame whatever the
          // event count.
          if (!_forges.Contains(e.Subject) || _flared)
            return false;

          _flared = true;

          // Other of 0 adds the boom under the flare. Any other value gives a single, higher
          // flare.
          if (e.Other == 0)
          {
            Add(into, "forge.strike.flare", e.Position, 1f);
            Add(into, "forge.strike.forging_boom", e.Position, 0.75f);
          }
          else
            Add(into, "forge.strike.flare", e.Position, 1.1f);

          return true;

        case SimEventType.BossVented:
          if (!_forges.Contains(e.Subject))
            return false;

          if (e.Amount > SimScalar.Zero)
            Add(into, "forge.strike.bellows", e.Position, 1.25f);

          return true;
      }

      return false;
    }

    // A wind-up's cue is its build, rooted in the body: the swell through the tell, its
    // answer a beat behind at the tell's end.
    private static void WindUp(BossState state, in SimEvent e, List<CueCall> into)
    {
      var tell = (float)e.Amount;
      var id = e.Subject;
      var pos = e.Position;

      switch (state.Attack)
      {
        // A swung head: its whistle through the tell, the swing and its boom the beat behind.
        case BossAttack.HammerSlam:
          Swell(into, "forge.windup.slam", pos, 0.8f, tell, id);
          Strike(into, "forge.strike.slam", pos, 1f, tell, id);
          Strike(into, "forge.strike.slam_boom", pos, 0.8f, tell, id);

          break;

        // The flattening: its build only, no answer.
        case BossAttack.Stomp:
          Swell(into, "forge.windup.stomp", pos, 0.8f, tell, id);

          break;

        // The wind-up's cue is the lean's call: the build, the whoosh fanning with the red arc,
        // the torso's answer at the tell's end.
        case BossAttack.ForgeSweep:
          ForgeCueMap.SweepWhoosh(
              tell, (float)Tuning.Tier(Tuning.ForgeSweepDegreesTier, WardenRules.BossTier(state.Encounter)), out var delay, out var pitch);

          Swell(into, "forge.windup.sweep", pos, 1f, tell, id);
          into.Add(new CueCall(
                       "forge.sweep.whoosh", pos, true, 0, pitch, delay, false, 0f, id));
          into.Add(new CueCall(
                       "forge.sweep.sparks", pos, true, 0, pitch, delay, false, 0f, id));
          Strike(into, "forge.strike.sweep", pos, 1f, tell, id);

          break;

        // The slag pools' gather: the hinge's high hose build, its shot's dull thunk the beat
        // behind.
        case BossAttack.SlagPour:
          Swell(into, "forge.windup.slag", pos, 0.9f, tell, id);
          Strike(into, "forge.strike.slag", pos, 0.8f, tell, id);

          break;

        case BossAttack.AnvilToss:
          // The flight time is whole sim ticks for this floor times tick length, so it matches the
          // sim's landing rather than the raw seconds.
          var flight = (float)((SimScalar)BossLadder.Ticks(Tuning.AnvilFlightSeconds,
                                                           state.Floor) *
                               Tuning.TickSeconds);

          Swell(into, "forge.windup.anvil", pos, 1f, tell, id);
          Strike(into, "forge.strike.anvil", pos, 1f, tell, id);
          into.Add(new CueCall("forge.anvil.flight",
                               pos,
                               true,
                               0,
                               1f,
                               tell < 0f ? 0f : tell,
                               false,
                               flight,
                               id));

          break;

        // The bellows-led build, its strike and boom the beat behind.
        case BossAttack.BellowsBlast:
          Swell(into, "forge.windup.bellows", pos, 1f, tell, id);
          Strike(into, "forge.strike.bellows", pos, 0.8f, tell, id);
          Strike(into, "forge.strike.slam_boom", pos, 0.9f, tell, id);

          break;

        // The called hammer's gather: the ambient coal build, its strike and boom at the
        // tell's end.
        case BossAttack.GreatForging:
          Swell(into, "forge.windup.forging", pos, 0.6f, tell, id);
          Strike(into, "forge.strike.forging", pos, 1f, tell, id);
          Strike(into, "forge.strike.slam_boom", pos, 0.7f, tell, id);

          break;
      }
    }

    // The whoosh peaks this long after it starts; a higher pitch reaches the peak sooner.
    public const float SweepWhooshPeakSeconds = 0.28f;
    public static void SweepWhoosh(float windUp, float degrees, out float delay, out float pitch)
    {
      // The build is a fifth of the wind-up, never below 0.05 s, so rate cannot divide by a
      // vanishing span.
      var n = Mathf.Max(0.05f, windUp * 0.2f);
      var rate = degrees / n;

      // Speed-proportional, held by a log curve.
      pitch = Mathf.Clamp(0.85f + 0.3f * Mathf.Log(rate / 500f, 3f), 0.8f, 1.2f);

      // Halfway through its build the line shows its hand; the whoosh's peak reaches it at the
      // same moment. Clamped so the cue never lands before the wind-up's start.
      delay = Mathf.Max(0f, windUp - 0.5f * n - SweepWhooshPeakSeconds / pitch);
    }

    // The opening intro's beat: the sink, the emerging steps, and the first slam.
    private static void Opening(in SimEvent e, List<CueCall> into)
    {
      var id = e.Subject;
      var pos = e.Position;
      var since = ForgeLook.IntroSlamSince;

      Add(into, "forge.sink", pos, 0.7f);
      Swell(into, "forge.windup.bellows", pos, 0.9f, since, id);
      Strike(into, "forge.footfall", pos, 0.8f, (float)Tuning.BossEmergeSeconds, id);
      Strike(into, "forge.step", pos, 0.8f, (float)Tuning.BossEmergeSeconds, id);
      Swell(into, "forge.windup.slam", pos, 0.8f, since, id);
      Strike(into, "forge.strike.slam", pos, 0.95f, since, id);
      Strike(into, "forge.strike.slam_boom", pos, 0.75f, since, id);
      Strike(into, "forge.strike.bellows", pos, 0.9f, since, id);
    }

    private static void Swell(List<CueCall> into, string key, Vec2 at, float pitch, float windUp, int src)
    {
      // A swell passes its duration as the delay slot with the swell flag set. Unlike Strike, a
      // negative value is not clamped.
      into.Add(new CueCall(key, at, true, 0, pitch, windUp, true, 0f, src, 0f, 0f));
    }

    private static void Strike(List<CueCall> into, string key, Vec2 at, float pitch, float delay, int src)
    {
      // A negative tell would schedule the strike in the past, so it plays at once.
      into.Add(new CueCall(key, at, true, 0, pitch, delay < 0f ? 0f : delay, false, 0f, src, 0f, 0f));
    }

    private static void Add(List<CueCall> into, string key, Vec2 at, float pitch, float delay = 0f)
    {
      // Source 0 ties these one-shots to no enemy.
      into.Add(new CueCall(key, at, true, 0, pitch, delay, false, 0f, 0, 0f, 0f));
    }

    private bool _flared;

    private readonly HashSet<int> _forges = new HashSet<int>();
    private readonly HashSet<int> _deadForges = new HashSet<int>();
    private readonly HashSet<int> _anvils = new HashSet<int>();
  }
}
