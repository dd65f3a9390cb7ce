/*
 * Turns the simulation's warden, shard and hazard events into sound cues appended to a CueCall
 * list. BeginFrame must run once per frame before For is called on that frame's events, because it
 * resets the per-frame flags and collects the step-out time and the dead wardens that For then
 * reads. For returns true when it claims an event, so callers can skip their own handling, and
 * false to let the event pass on. Only the shard set outlives a frame, and only Reset clears it.
 */
using System.Collections.Generic;
using Conflux.Net;
using Conflux.Sim;

namespace Conflux.Presentation
{
    /// The warden's telegraphs, emergence, holds, and strikes, read once per frame from the
    /// simulation's own events rather than the instances those events spawned. A hazard or a wall
    /// says what it is the moment it exists; the warden is a shape that waits around a moment that
    /// arms some time after the warning, so its sound is pinned to the instant the shape changes.
    ///
    /// Nothing here keeps its own clock. Every delay already lives in the timer that was
    /// telegraphed.
    sealed internal class WardenCueMap
    {
        /// <summary>
        /// Subjects of walls spawned by the current warden, kept across frames until each one's
        /// HostileEnded arrives or Reset is called.
        /// </summary>
        private readonly HashSet<int> _shards = new HashSet<int>();
        /// <summary>
        /// Wardens whose phase change this frame carried a negative Other. EnemyHit events on them
        /// are claimed silently.
        /// </summary>
        private readonly HashSet<int> _deadWardens = new HashSet<int>();

        /// How long this frame's step out of the floor took. The warden's emergence and the
        /// attunement sounds that go with it are delayed by it.
        private float _stepOut;

        /// <summary>Drops the shards.</summary>
        public void Reset()
        {
            // Only the shards are dropped here. The dead wardens, the step-out time and the shard
            // flags are rebuilt by BeginFrame on its own.
            _shards.Clear();
        }

        /// <summary>Reads this frame's step-out time and the wardens that died out of the events,
        /// and clears the once-per-frame shard sounds.</summary>
        public void BeginFrame(IReadOnlyList<SimEvent> events)
        {
            // Every per-frame value starts from zero, so a frame with no step-out emerges with no
            // delay and can sound each shard cue once again.
            _deadWardens.Clear();
            _stepOut = 0;
            _shardEnded = false;
            _shardHurt = false;
            for (var e = 0; e < events.Count; e++)
            {
                var v = events[e];
                // Only a WardenStepped with Other of zero counts as the step out. If several
                // arrive, the last one's Amount wins.
                if (v.Type == SimEventType.WardenStepped && v.Other == 0)
                {
                    _stepOut = (float)v.Amount;
                    continue;
                }
                // The same negative-Other test that plays the death sounds in For, so a hit
                // arriving with the death is muted.
                if (v.Type == SimEventType.WardenPhaseChanged && v.Other < 0)
                    _deadWardens.Add(v.Subject);
            }
        }

        /// <summary>
        /// Appends the cues for one event and says whether the event was consumed here. The frame
        /// state must already be set by BeginFrame.
        /// </summary>
        public bool For(in SimEvent e, SimWorld world, List<CueCall> into)
        {
            // World or warden may be null. Cases that need the warden break to the final false
            // instead of playing.
            var warden = world?.Warden;
            switch (e.Type)
            {
                case SimEventType.TelegraphStarted:
                    // A telegraph from anything other than the current warden is left for other
                    // readers.
                    if (warden == null || warden.EnemyId != e.Subject) break;
                    WindUp(warden, in e, into);
                    break;

                case SimEventType.WardenStepped:
                    // The sink plays only for the step out, but every WardenStepped is claimed.
                    if (e.Other == 0)
                        into.Add(new CueCall("warden.sink", e.Position, true, 0, 0.55f, 0f, false, 0, 0, 0, 0));
                    return true;

                case SimEventType.WardenAttuned:
                    Emerge(in e, into);
                    return true;

                case SimEventType.WardenHoldMoment:
                    HoldMoment(in e, into);
                    return true;

                case SimEventType.WardenStaggered:
                    // A stagger with zero or negative Amount is claimed without a sound.
                    if (e.Amount > SimScalar.Zero)
                    {
                        Add(into, "warden.stagger.crash", e.Position, 0.80f);
                        Add(into, "warden.stagger.pyro",  e.Position, 0.70f);
                        Add(into, "warden.stagger.slam",  e.Position, 0.75f);
                        Add(into, "warden.stagger.break", e.Position, 1.00f, 0.15f);
                    }
                    return true;

                case SimEventType.WardenPhaseChanged:
                    // A non-negative Other is an ordinary phase change: claimed, silent.
                    if (e.Other >= 0) return true;
                    Add(into, "warden.death",       e.Position, 0.55f);
                    Add(into, "warden.death.pyro",  e.Position, 1.00f);
                    Add(into, "warden.death.burst", e.Position, 1.00f, 0.4f);
                    return true;

                case SimEventType.WardenRising:
                    return true;

                case SimEventType.BossRiftClosing:
                    if (warden == null || warden.EnemyId != e.Subject) break;
                    // The close sound is delayed to just short of the rift's shut time.
                    Add(into, "boss.rift_close", e.Position, 0.6f, WardenRift.ShutSeconds - 0.05f);
                    // The slam swell and strikes are queued only while the warden is in its
                    // opening. Otherwise only the close sound plays.
                    if (!warden.InOpening()) return true;
                    // The slam is timed past the rift close and the zoom in, so all three cues
                    // below share this one delay.
                    var swell = (float)(Tuning.BossRiftCloseSeconds + Tuning.BossZoomInSeconds + SimScalar.FromRaw(3221225472L));
                    Swell ("warden.windup.rift_slam",      e.Position, 0.6f, swell, into, e.Subject);
                    Strike("warden.strike.rift_slam_boom", e.Position, 0.6f, swell, into, e.Subject);
                    Strike("warden.attune.ward",           e.Position, 0.7f, swell, into, e.Subject);
                    return true;

                case SimEventType.BossWindowTick:
                    if (warden == null || warden.EnemyId != e.Subject) break;
                    // Ticks with Other of zero or below are claimed silently.
                    if (e.Other <= 0) return true;
                    // Pitch climbs with the tick count: Other of 3 gives 1.05 + 0.12 = 1.17.
                    Add(into, "warden.strike.nova_clap",       e.Position, 1.05f + 0.04f * e.Other);
                    Add(into, "warden.strike.nova_combustion", e.Position, 1.20f);
                    return true;

                case SimEventType.EnemyHit:
                    // Whatever killed it was played by its wind-up, and what this would add is a
                    // bolt on a target that is already falling.
                    return _deadWardens.Contains(e.Subject);

                case SimEventType.HostileSpawned:
                    // An EnemyId of zero never claims a wall, so walls whose Owner is zero are not
                    // recorded as shards.
                    if (warden != null && warden.EnemyId != 0 && e.Owner == warden.EnemyId)
                        _shards.Add(e.Subject);
                    return false;

                case SimEventType.HostileEnded:
                    // Remove both tests membership and forgets the shard, so a second end for the
                    // same subject passes on.
                    if (!_shards.Remove(e.Subject))
                        return false;
                    // However many shards end in a frame, the wall sound plays once.
                    if (!_shardEnded)
                    {
                        _shardEnded = true;
                        Add(into, "warden.shard_wall", e.Position, 1.25f);
                    }
                    return true;

                case SimEventType.PlayerHit:
                    // Any one shard reaching the player is the attack reaching the player, and
                    // counting more than one would play the hit several times over the same bodies.
                    if (warden != null && warden.EnemyId != 0 && e.Other == warden.EnemyId && warden.Attack == WardenAttack.ShardVolley && !_shardHurt)
                    {
                        _shardHurt = true;
                        Add(into, "warden.shard_hit",      e.Position, 1.0f);
                        Add(into, "warden.shard_hit_area", e.Position, 1.0f);
                    }
                    // The hit is never claimed, so the player's own hit handling still runs.
                    return false;

                case SimEventType.HazardStarted:
                    // Other carries the hazard kind for this event.
                    switch ((HazardKind)(e.Other))
                    {
                        case HazardKind.Embers:
                            Add(into, "hazard.embers", e.Position, 1.0f);
                            return true;
                        case HazardKind.Rime:
                            Add(into, "hazard.rime", e.Position, 1.0f);
                            return true;
                        case HazardKind.Static:
                            Add(into, "hazard.static", e.Position, 1.0f);
                            return true;
                        case HazardKind.RiftEruption:
                            Add(into, "hazard.eruption", e.Position, 1f);
                            return true;
                        // Storm patches are claimed with no sound of their own.
                        case HazardKind.StormPatch:
                            return true;
                        // Unlisted kinds pass on to other readers.
                        default: return false;
                    }
            }
            // Unlisted event types, and warden-gated cases whose warden did not match, end here
            // unclaimed.
            return false;
        }

        // The moments a hold sounds.
        private void HoldMoment(in SimEvent e, List<CueCall> into)
        {
            // Other carries the hold moment. Moments not listed below play nothing.
            switch ((WardenHoldMoment)(e.Other))
            {
                case WardenHoldMoment.DomesRising:
                    Add(into, "warden.attune.ward",     e.Position, 0.55f);
                    break;
                case WardenHoldMoment.DomeHeld:
                    Add(into, "warden.attune.storm",    e.Position, 0.35f);
                    break;
                case WardenHoldMoment.DomeEmptied:
                    Add(into, "warden.sink",            e.Position, 0.45f);
                    break;
                case WardenHoldMoment.ShellOpened:
                    Add(into, "warden.stagger.break",   e.Position, 0.55f);
                    break;
                case WardenHoldMoment.ShellClosed:
                    Add(into, "warden.sink",            e.Position, 0.40f);
                    break;
                case WardenHoldMoment.CollapseTell:
                    Add(into, "warden.emerge",          e.Position, 0.7f);
                    break;
                case WardenHoldMoment.RingBurst:
                    Add(into, "warden.hold.burst_slam", e.Position, 0.85f);
                    // Amount is truncated toward zero, so 0.7 counts as 0 and adds the boom, while
                    // 1.0 does not.
                    if ((int)(float)e.Amount == 0)
                        Add(into, "warden.hold.burst_boom", e.Position, 0.75f);
                    break;
            }
        }

        /// <summary>
        /// Per-frame guards for the shard wall and shard hit sounds, reset by BeginFrame.
        /// </summary>
        private bool _shardEnded;
        private bool _shardHurt;

        private void Emerge(in SimEvent e, List<CueCall> into)
        {
            // The emergence waits out this frame's step out. With a step out of 0.5, the emerge
            // plays at 0.5 and both attunes at 0.7.
            var first = _stepOut;
            Add(into, "warden.emerge", e.Position, 0.8f, first);
            // Any element other than Fire or Frost takes the storm attune.
            var attunes = e.Element == Element.Fire ? "warden.attune.fire" : e.Element == Element.Frost ? "warden.attune.frost" : "warden.attune.storm";
            Add(into, attunes,              e.Position, 0.6f, first + 0.2f);
            Add(into, "warden.attune.ward", e.Position, 1f, first + 0.2f);
        }

        private void WindUp(WardenState state, in SimEvent e, List<CueCall> into)
        {
            var attack    = state.Attack;
            // The telegraph's Amount is the wind-up length that every strike below is timed
            // against.
            var windUp = (float)e.Amount;
            var source    = e.Subject;
            var at        = e.Position;

            switch (attack)
            {
                case WardenAttack.EmberRain:
                    // The ember rain wind-up is built directly with no delay, instead of as a
                    // delayed Swell.
                    into.Add(new CueCall("warden.windup.ember_rain", at, true, 0, 0.6f, 0f, false, 0, source, 0, 0));
                    Strike("warden.strike.ember_rain",        at, 1f, windUp, into, source);
                    Strike("warden.strike.ember_rain_meteor", at, 1f, windUp, into, source);
                    break;

                case WardenAttack.FlameSweep:
                    Swell("warden.windup.flame_sweep",  at, 1f, windUp, into, source);
                    Strike("warden.strike.flame_sweep", at, 1f, windUp, into, source);
                    Bed("warden.bed.flame_sweep",       at, windUp, 0.7f, into, source);
                    break;

                case WardenAttack.ShardVolley:
                    Swell("warden.windup.shard_volley",  at, 0.85f, windUp, into, source);
                    Strike("warden.strike.shard_volley", at, 1.15f, windUp, into, source);
                    break;

                case WardenAttack.GlacialRing:
                    Swell("warden.windup.glacial_ring",  at, 0.8f, windUp, into, source);
                    // How long the ring stands on this floor. The wall sounds land when it ends.
                    var ringLife = (float)WardenRules.RingSeconds(state.Floor);
                    // The strike lands 0.1 before the wind-up ends. Strike clamps this at zero if
                    // the wind-up is shorter than that.
                    Strike("warden.strike.glacial_ring", at, 1f, windUp - 0.1f, into, source);
                    Bed("warden.bed.glacial_ring",       at, windUp, ringLife, into, source);
                    Strike("warden.wall.ring",           at, 1f, windUp + ringLife, into, source);
                    Strike("warden.wall.ring_area",      at, 1f, windUp + ringLife, into, source);
                    break;

                case WardenAttack.ThunderCall:
                    // Each bolt is a swell and strike pair offset by the floor's gap. With a
                    // wind-up of 1.2, a gap of 0.3 and three bolts, they land at 1.2, 1.5 and 1.8.
                    for (var bolt = 0; bolt < WardenRules.ThunderBolts(state.Encounter); bolt++)
                    {
                        var t = windUp + (float)((SimScalar)(bolt) * WardenRules.ThunderGap(state.Floor));
                        Swell("warden.windup.thunder_call", at, 1f, t, into, source);
                        Strike("warden.strike.thunder_call", at, pitch: 1f, delay: t, into: into, source: source);
                    }
                    break;

                case WardenAttack.ArcLines:
                    Swell("warden.windup.arc_lines",       at, 1f, windUp, into, source);
                    Strike("warden.strike.arc_lines",      at, 0.85f, windUp, into, source);
                    Strike("warden.strike.arc_lines_clap", at, 1f, windUp, into, source);
                    Strike("warden.strike.arc_lines_tail", at, 1f, windUp + 0.25f, into, source);
                    Bed("warden.bed.arc_lines",            at, windUp, 1f, into, source);
                    break;

                case WardenAttack.RiftSlam:
                    Swell("warden.windup.rift_slam",       at, 0.7f, windUp, into, source);
                    Strike("warden.strike.rift_slam",      at, 1f, windUp, into, source);
                    Strike("warden.strike.rift_slam_boom", at, 0.7f, windUp, into, source);
                    break;

                case WardenAttack.RimLash:
                    Swell("warden.windup.rim_lash",       at, 0.7f, windUp, into, source);
                    Strike("warden.strike.rim_lash",      at, 0.75f, windUp, into, source);
                    Strike("warden.strike.rim_lash_slam", at, 0.8f, windUp, into, source);
                    Strike("warden.strike.rim_lash_pull", at, 0.6f, windUp + 0.1f, into, source);
                    break;

                case WardenAttack.ConfluxNova:
                    Swell("warden.windup.conflux_nova", at, 0.55f, windUp, into, source);
                    // The build cue has no position and passes false where the other cues pass
                    // true. The wind-up sits in the same argument slot that Bed uses for its hold.
                    into.Add(new CueCall("warden.nova_build", Vec2.Zero, false, 0, 1f, 0, false, windUp, source, 0, 0));
                    Strike("warden.strike.nova",            at, 1f, windUp, into, source);
                    Strike("warden.strike.nova_combustion", at, 1f, windUp, into, source);
                    Strike("warden.strike.nova_clap",       at, 1f, windUp, into, source);
                    break;
            }
        }

        // A wind-up swell saying the attack itself is coming.
        private void Swell(string key, Vec2 at, float pitch, float delay, List<CueCall> into, int source)
        {
            // Identical to Strike except for true in the argument after the delay, and no clamping
            // of negative delays.
            into.Add(new CueCall(key, at, true, 0,
                pitch, delay, true, 0, source, 0, 0));
        }

        // An unpitched bed held up to the strike that ends it.
        private void Bed(string key, Vec2 at, float delay, float hold, List<CueCall> into, int source)
        {
            // The hold goes in the slot after the delay flag, with the pitch fixed at 1.
            into.Add(new CueCall(key, at, true, 0,
                1f, delay, false, hold, source, 0, 0));
        }

        // One strike sound at one wind-up.
        private void Strike(string key, Vec2 at, float pitch, float delay, List<CueCall> into, int source)
        {
            // A negative delay, such as a wind-up minus an offset that runs past zero, is clamped
            // to play at once.
            into.Add(new CueCall(key, at, true, 0,
                pitch, delay < 0 ? 0 : delay, false, 0, source, 0, 0));
        }

        private void Add(List<CueCall> into, string key, Vec2 at, float pitch, float delay = 0)
        {
            // Untied cues: the source id is zero, unlike the wind-up helpers, which pass the
            // event's subject.
            into.Add(new CueCall(key, at, true, 0,
                pitch, delay, false, 0, 0, 0, 0));
        }
    }
}
