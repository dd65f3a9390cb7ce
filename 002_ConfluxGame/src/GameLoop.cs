using System;
using System.Collections.Generic;
using Conflux.Core;
using Conflux.Sim;

namespace Conflux.Game;

public sealed class GameLoop
{
    private Conflux.Net.AuthorityPresentationBatch _presentationBatch;
    private Conflux.Net.AuthorityPresentationResolver _presentationResolver;
    private SimWorld _eventWorld;
    private int _eventPhase;
    private int _eventRoom;
    private bool _hasAuthorityBatch;
    private readonly List<SimEvent> _events = new();
    private readonly List<BurstLabel> _burstLabels = new();
    private readonly List<StrikeLabel> _strikeLabels = new();
    private readonly Dictionary<int, Vec2> _previous = new();
    private readonly Dictionary<int, Vec2> _previousFacing = new();
    private readonly Dictionary<int, SimScalar> _previousShieldOffset = new();
    private readonly Dictionary<int, Vec2> _previousAttackPoint = new();
    private readonly Dictionary<int, EffectState> _ended = new();
    private readonly List<int> _eventContexts = new();
    private double _presentationTick = double.NaN;
    public Conflux.Net.IGamePresentationPoses PresentationPoses { get; set; }
    public IReadOnlyList<Conflux.Net.ConfirmedEffectEnd> ConfirmedEffectEnds { get; internal set; } = Array.Empty<Conflux.Net.ConfirmedEffectEnd>();
    public IReadOnlyList<Conflux.Net.ConfirmedRoomOutcome> ConfirmedRoomOutcomes { get; internal set; } = Array.Empty<Conflux.Net.ConfirmedRoomOutcome>();
    private double _warningTick = double.NaN;
    private int _eventThroughTick = -1;
    public GameLoop(Simulation sim) : this((sim ?? throw new ArgumentNullException(nameof(sim))).World, sim)
    {
    }
    private GameLoop(SimWorld world, Simulation sim)
    {
        World = world ?? throw new ArgumentNullException(nameof(world)); Sim = sim;
        EffectLookup = FindEffect; EventEnemyLookup = FindEventEnemy; InterpolatedLookup = Interpolated;
    }
    public Simulation Sim { get; }
    public SimWorld World { get; }
    public SimWorld EventWorld { get { return _eventWorld ?? World; } }
    /// <summary>Resolve an id against the newest queued state without publishing it as the presentation world.</summary>
    public Func<int, EffectState> EffectLookup { get; }
    public Func<int, EnemyState> EventEnemyLookup { get; }
    public Func<int, Vec2, Vec2> InterpolatedLookup { get; }
    private EnemyState FindEventEnemy(int id) { return EventWorld.FindEnemy(id); }
    public long FrameRevision { get; private set; }
    public long PresentationGeneration { get; private set; }
    public long ConfirmedBaselineGeneration { get; internal set; }
    public int ConfirmedStateSequence { get; internal set; }
    public int ConfirmedRoomGeneration { get; internal set; }
    public double PresentationTick { get { return double.IsNaN(_presentationTick) ? World.Tick : _presentationTick; } }
    /// <summary>The one visual clock for a rollback frame: fresh event start at followers, identical friendly state at the host.</summary>
    public float VisualTick { get { return OwnsSimulation ? EventWorld.Tick + Alpha : (float)PresentationTick; } }
    /// <summary>Persistent projectile interpolation spans the one canonical boundary even while a queued event is bound.</summary>
    public float MotionTick { get { return OwnsSimulation ? World.Tick - 1 + Alpha : (float)PresentationTick; } }
    public float WarningTick { get { return !OwnsSimulation && !double.IsNaN(_warningTick) ? (float)_warningTick : VisualTick; } }
    public float FriendlyTick { get { return OwnsSimulation ? WarningTick : (float)PresentationTick; } }
    internal void SetGuestPresentationClocks(double motionTick, double warningTick, int eventThroughTick) { SetPresentationTick(motionTick); _warningTick = warningTick; _eventThroughTick = eventThroughTick; }

    /// <summary>Complete absolute view to use before the next Advance after direct recovery restore.</summary>
    public void SetPresentationTick(double tick)
    {
        // The upper bound lets a restored view run up to three ticks ahead of the simulated world;
        // NaN, infinities and negatives are rejected so PresentationTick never turns NaN once set.
        if (double.IsNaN(tick) || double.IsInfinity(tick) || tick < 0 || tick > World.Tick + 3)
        {
            throw new ArgumentOutOfRangeException(nameof(tick));
        }
        _presentationTick = tick;
    }

    public void ResetPresentationBaseline()
    {
        PresentationGeneration++;
    }

    public float PresentationEventAge(int index)
    {
        int tick = World.Tick;
        if (index >= 0 && index < _eventContexts.Count && _eventContexts[index] >= 0)
        {
            // Only authority events carry their own tick; locally appended ones (context -1) are
            // aged from the current world tick.
            tick = _presentationBatch.Event(_eventContexts[index]).Tick;
        }
        // Age counts from whichever clock is later, so an event already delivered through
        // _eventThroughTick does not look younger than it is. Example: presentation 10.5,
        // through-tick 12, event tick 11 gives one tick of age.
        double clock = Math.Max(PresentationTick, _eventThroughTick);
        return (float)(Math.Max(0, clock - tick) * (double)Tuning.TickSeconds);
    }
    public bool OwnsSimulation { get { return Sim != null; } }
    public static GameLoop Presentation(SimWorld world) { return new GameLoop(world, null); }
    /// <summary>Become a client of an externally calculated world without stepping or carrying gameplay edges.</summary>
    public void BeginPresentationFrame(float alpha = 1f, bool suppressPresentation = false)
    {
        // Previous positions are captured before the frame is cleared, so interpolation blends
        // from the world as it stood when the last frame ended.
        RememberPositions();
        ClearFrame(suppressPresentation);
        Alpha = Math.Clamp(alpha, 0f, 1f);
    }

    public void AppendPresentation(IReadOnlyList<SimEvent> events,
        IReadOnlyList<EffectState> ended = null,
        IReadOnlyList<BurstLabel> bursts = null,
        IReadOnlyList<StrikeLabel> strikes = null)
    {
        if (events == null) throw new ArgumentNullException(nameof(events));
        _events.AddRange(events);
        // Local events get context -1 so they stay index-aligned with _events and never bind an
        // authority world.
        for (int i = 0; i < events.Count; i++) _eventContexts.Add(-1);
        if (ended != null)
            foreach (EffectState effect in ended)
                _ended[effect.Id] = effect;
        if (bursts != null) _burstLabels.AddRange(bursts);
        if (strikes != null) _strikeLabels.AddRange(strikes);
    }

    public bool AppendAuthorityPresentation(
        Conflux.Net.AuthorityPresentationBatch batch,
        int phase,
        int room,
        int firstEvent = 0,
        int firstEnded = 0,
        int firstBurst = 0,
        int firstStrike = 0,
        bool replaceFrame = false,
        int afterTick = -1,
        int afterOrdinal = int.MaxValue)
    {
        // A second batch would overwrite the single retained copy that earlier event contexts
        // index into.
        if (_hasAuthorityBatch)
            throw new InvalidOperationException("Only one owned presentation batch per frame.");
        // A stale phase or room, or a discontinuous batch, is refused without touching the frame
        // so the caller can fall back.
        if (batch == null
            || batch.Discontinuity
            || batch.PhaseEpoch != phase
            || batch.RoomGeneration != room)
            return false;
        if (firstEvent < 0 || firstEvent > batch.EventCount
            || firstEnded < 0 || firstEnded > batch.EndedCount
            || firstBurst < 0 || firstBurst > batch.BurstCount
            || firstStrike < 0 || firstStrike > batch.StrikeCount)
            throw new ArgumentOutOfRangeException(nameof(firstEvent));
        // Retained storage and its resolver are rebuilt only when the limits change; otherwise the
        // batch is copied into the existing buffers.
        if (_presentationBatch == null || !_presentationBatch.Limits.Equals(batch.Limits))
        {
            _presentationBatch = new Conflux.Net.AuthorityPresentationBatch(batch.Limits);
            _presentationResolver = new Conflux.Net.AuthorityPresentationResolver(batch.Limits, null);
        }
        batch.CopyTo(_presentationBatch);
        _hasAuthorityBatch = true;
        _eventPhase = phase;
        _eventRoom = room;
        if (replaceFrame)
        {
            _events.Clear(); _eventContexts.Clear(); _ended.Clear();
            _burstLabels.Clear(); _strikeLabels.Clear();
        }
        for (int i = firstEvent; i < _presentationBatch.EventCount; i++)
        {
            Conflux.Net.AuthorityPresentationEvent sourceEvent = _presentationBatch.Event(i);
            // Events from another phase or room are skipped individually, since the batch header
            // alone does not prove every entry matches.
            if (sourceEvent.PhaseEpoch != phase || sourceEvent.RoomGeneration != room) continue;
            if (sourceEvent.Tick < afterTick) continue;
            // Events at the cursor tick are taken only past the given ordinal, so a resumed batch
            // neither repeats nor skips events within a tick.
            if (sourceEvent.Tick == afterTick && sourceEvent.Ordinal <= afterOrdinal) continue;
            _events.Add(sourceEvent.Value);
            _eventContexts.Add(i);
        }
        EffectState effect = default;
        for (int i = firstEnded; i < _presentationBatch.EndedCount; i++)
            if (_presentationBatch.Ended(i).Tick > afterTick
                && _presentationResolver.TryEnded(_presentationBatch, i,
                    phase, room, out effect)) _ended[effect.Id] = effect;
        BurstLabel burst = default;
        for (int i = firstBurst; i < _presentationBatch.BurstCount; i++)
            if (_presentationBatch.Burst(i).Value.Tick > afterTick
                && _presentationResolver.TryBurst(_presentationBatch,
                    i, phase, room, out burst)) _burstLabels.Add(burst);
        StrikeLabel strike = default;
        for (int i = firstStrike; i < _presentationBatch.StrikeCount; i++)
            if (_presentationBatch.Strike(i).Value.Tick > afterTick
                && _presentationResolver.TryStrike(_presentationBatch,
                    i, phase, room, out strike)) _strikeLabels.Add(strike);
        return true;
    }
    /// <summary>Select the retained event world. Negative events use the current retained presentation baseline.</summary>
    public void BindPresentationEvent(int index)
    {
        _eventWorld = null;
        // A local event or an index out of range leaves no event world bound, so lookups fall back
        // to the live world.
        if (index < 0 || index >= _eventContexts.Count || _eventContexts[index] < 0) return;
        // A context that no longer resolves is an error rather than a silent fallback, because
        // presenting it against the live world would mix states.
        if (!_presentationResolver.BindWorld(_presentationBatch, _eventContexts[index],
            _eventPhase, _eventRoom, World))
            throw new InvalidOperationException("Retained presentation context is no longer valid.");
        _eventWorld = _presentationResolver.EventWorld;
    }
    public void EndPresentationEvent() { _eventWorld = null; }
    public bool PresentationEventBound { get { return _eventWorld != null; } }
    /// <summary>Copy an effect resolved for a queued event into owned retained storage.</summary>
    public EffectState RetainEffectForView(EffectState source, EffectState retained = null)
    {
        // With no event bound the live object is returned as is; only queued-event state needs
        // copying out of the resolver's reusable storage.
        return _eventWorld == null ? source : _presentationResolver.CopyEffect(source, retained);
    }
    public HostileState RetainHostileForView(HostileState source, HostileState retained = null)
    {
        return _eventWorld == null ? source : _presentationResolver.CopyHostile(source, retained);
    }

    private void ClearFrame(bool suppressPresentation)
    {
        FrameRevision++;
        // NaN means no override, so PresentationTick follows World.Tick until a caller sets it
        // again.
        _presentationTick = double.NaN;
        PresentationSuppressed = suppressPresentation;
        _eventWorld = null;
        _hasAuthorityBatch = false;
        _eventContexts.Clear(); _events.Clear(); _burstLabels.Clear(); _strikeLabels.Clear();
        _ended.Clear();
    }

    private void RequireSimulation()
    {
        if (!OwnsSimulation) throw new InvalidOperationException("A presentation loop cannot step simulation.");
    }

    /// <summary>
    /// Suppressed frames hide events from presenters but still expose them through
    /// BookkeepingEvents so counters stay in step.
    /// </summary>
    public IReadOnlyList<SimEvent> FrameEvents => PresentationSuppressed ? Array.Empty<SimEvent>() : _events;
    public IReadOnlyList<SimEvent> BookkeepingEvents => _events;
    public bool PresentationSuppressed { get; private set; }
    public IReadOnlyList<BurstLabel> FrameBurstLabels => PresentationSuppressed ? Array.Empty<BurstLabel>() : _burstLabels;
    public IReadOnlyList<StrikeLabel> FrameStrikeLabels => PresentationSuppressed ? Array.Empty<StrikeLabel>() : _strikeLabels;
    public float Alpha { get; private set; }
    public const int MaxStepsPerFrame = 5;
    private TickAccumulator _clock;

    /// <summary>Ticks this peer is behind the shared timeline.</summary>
    public int OwedTicks { get; private set; }
    public bool Stalled { get; private set; }

    public event Action<SimWorld> BeforeStep;
    public event Action<IReadOnlyList<SimEvent>> AfterStep;

    /// <summary>
    /// Step whatever is due right now, feeding commands one tick at a time (the control
    /// context is per-tick; see Commander).
    ///
    /// The accumulator keeps firing while a tick stalls, which would hand the backlog back the
    /// moment the stall cleared — nobody could outrun a lost peer. So it's capped:
    /// this frame's ticks pass through a leaky bucket (fills by <see cref="MaxStepsPerFrame"/>,
    /// drains by steps taken) holding at most <see cref="MaxOwedTicks"/>. What doesn't fit is
    /// forgotten. Re-adding <c>OwedTicks</c> afterwards would restore the loophole. Until
    /// netcode owns <c>OwedTicks</c> every backlog is local stall time, so the cap is full.
    /// </summary>
    public const int MaxCatchUpTicksPerFrame = 2;
    public const int MaxOwedTicks = 5;

    public int Advance(float deltaTime, Func<IReadOnlyList<PlayerCommand>> readCommands)
    {
        RequireSimulation();
        ClearFrame(suppressPresentation: false);
        // A finished run owes nothing and renders at full alpha; clearing the stall flag keeps an
        // ended run from reading as blocked.
        if (Sim.World.Run?.Over == true)
        {
            OwedTicks = 0;
            Stalled = false;
            Alpha = 1f;
            return 0;
        }
        // Example: due 4 leaves one step of budget, so catch-up is at most 1 even with 5 owed
        // ticks.
        int due = Math.Min(_clock.Advance(deltaTime, (float)Tuning.TickSeconds), MaxStepsPerFrame);
        int catchUp = Math.Min(OwedTicks, Math.Min(MaxCatchUpTicksPerFrame, MaxStepsPerFrame - due));
        // Backlog may be harvested within the same post-clamp budget. It does not bypass
        // the visible frame limit, and whatever either source leaves stays in the bucket.
        int wanted = due + catchUp;
        int ran = 0;
        // Stops as soon as the run ends mid-frame, so no commands are consumed past the final
        // tick.
        while (ran < wanted && Sim.World.Run?.Over != true)
        {
            IReadOnlyList<PlayerCommand> commands = readCommands();
            if (commands == null) break; // intent missing — wait
            StepWith(commands);
            ran++;
        }
        if (Sim.World.Run?.Over == true)
        {
            OwedTicks = 0;
            Stalled = false;
            Alpha = 1f;
            return ran;
        }
        // Unrun wanted ticks go back into the bucket, capped at MaxOwedTicks. Example: owed 5,
        // catch-up 1, wanted 3, ran 2 gives min(5, 5-1+1) = 5.
        OwedTicks = Math.Min(MaxOwedTicks, OwedTicks - catchUp + (wanted - ran));
        // Replay is benign. Only missing intent is a stall. A remainder waiting for
        // a fractional render tick is a partial catch-up, not a blocked lockstep wait.
        if (ran < wanted) Stalled = true;
        else if (ran > 0) Stalled = false;
        // A stalled frame pins alpha at 1 so rendering shows the last stepped state instead of
        // blending towards a tick that never ran.
        Alpha = ran < wanted ? 1f : Math.Clamp(_clock.Remainder / (float)Tuning.TickSeconds, 0f, 1f);
        return ran;
    }

    /// <summary>
    /// Step a locally owned recovery backlog immediately. This is not gameplay catch-up and does
    /// not consult or change the rendering clock; callers must call <see cref="ResetClock"/>
    /// after the complete transfer ends so suspended display time cannot become a second burst.
    /// </summary>
    public int CatchUp(int maxTicks, Func<IReadOnlyList<PlayerCommand>> readCommands, bool suppressPresentation = false)
    {
        RequireSimulation();
        ClearFrame(suppressPresentation);
        // Recovery steps do not add to or draw from the gameplay backlog.
        OwedTicks = 0; // restored by the recovery frame, not carried ahead of count zero
        int ran = 0;
        while (ran < maxTicks && Sim.World.Run?.Over != true)
        {
            IReadOnlyList<PlayerCommand> commands = readCommands();
            if (commands == null) break; // durable origin incomplete — wait for the next exact batch
            StepWith(commands);
            ran++;
        }
        // Recovery never reports a stall, even when it stops early for missing commands.
        Stalled = false;
        Alpha = 1f;
        return ran;
    }

    private void StepWith(IReadOnlyList<PlayerCommand> commands)
    {
        using (FrameSpikeProbe.Measure(FrameSpikeProbe.Timing.Simulation))
        {
            BeforeStep?.Invoke(Sim.World);
            // Positions are remembered per step, so after several steps alpha blends only across
            // the last one.
            RememberPositions();
            var recorder = Conflux.Net.RunRecorder.For(Sim.World);
            recorder?.Step(commands);
            IReadOnlyList<SimEvent> events = Sim.Step(commands);
            if (recorder != null)
                recorder.Stepped(Sim.World);
            // Ended effects and labels are gathered after every step, so those from earlier steps
            // in the same frame are still shown.
            AppendPresentation(events, World.EndedEffects, World.BurstLabels, World.StrikeLabels);
            AfterStep?.Invoke(events);
        }
    }

    /// <summary>Where an id is going: its own simulated ticks. Falls back to where it was.</summary>
    public Vec2 Interpolated(int id, Vec2 current)
    {
        // Effect events and the frozen projection share render ids. Never mix a
        // queued effect with a current actor's previous position or alpha.
        if (_eventWorld != null) return current;
        Vec2 authorityPosition = default;
        if (PresentationPoses != null
            && PresentationPoses.TryPosition(id, out authorityPosition))
            return authorityPosition;
        // An id with no previous sample, such as one spawned this step, is drawn at its current
        // position.
        if (!_previous.TryGetValue(id, out Vec2 from)) return current;
        return from + (current - from) * SimScalar.FromSingle(Alpha);
    }

    /// <summary>Where facing is going — the attack already swings mid-tick, and the arc
    /// should swing with it. The blend is renormalised; one too short to hold a direction keeps the current facing.</summary>
    public Vec2 InterpolatedFacing(int id, Vec2 current)
    {
        if (_eventWorld != null) return current;
        Vec2 authorityFacing = default;
        if (PresentationPoses != null
            && PresentationPoses.TryFacing(id, out authorityFacing))
            return authorityFacing;
        if (!_previousFacing.TryGetValue(id, out Vec2 from)) return current;
        Vec2 a = from + (current - from) * SimScalar.FromSingle(Alpha);
        // A blend of near-opposite facings can almost cancel; below the tiny raw threshold
        // normalising would be unstable, so the current facing is kept.
        return a.LengthSquared > SimScalar.FromRaw(42L) ? a.Normalized() : current;
    }

    public Vec2 InterpolatedHoundOrb(HoundOrb orb, int index)
    {
        Vec2 authorityPosition = default;
        if (PresentationPoses is Conflux.Net.AuthorityGameInterpolation poses
            && poses.TryVolleyPosition(orb, index, out authorityPosition))
            return authorityPosition;
        // Orbs carry their own previous position, so they blend without the per-id snapshot.
        return orb.PreviousPosition + (orb.Position - orb.PreviousPosition) * SimScalar.FromSingle(Alpha);
    }

    public Vec2 InterpolatedAttackPoint(int id, Vec2 current)
    {
        if (_eventWorld != null) return current;
        Vec2 authorityPoint = default;
        if (PresentationPoses != null
            && PresentationPoses.TryAttackPoint(id, out authorityPoint))
            return authorityPoint;
        if (!_previousAttackPoint.TryGetValue(id, out Vec2 from)) return current;
        return from + (current - from) * SimScalar.FromSingle(Alpha);
    }

    /// <summary>Where the shield emerges from — it travels with its bearer, so the rising
    /// window moves the wall smoothly instead of snapping it as the anchor moves.</summary>
    public SimScalar InterpolatedShieldOffset(int id, SimScalar current)
    {
        if (_eventWorld != null) return current;
        SimScalar authorityOffset = default;
        if (PresentationPoses != null
            && PresentationPoses.TryShieldOffset(id, out authorityOffset))
            return authorityOffset;
        if (!_previousShieldOffset.TryGetValue(id, out SimScalar from)) return current;
        return from + (current - from) * SimScalar.FromSingle(Alpha);
    }

    /// <summary>An id's state as of the current frame — the one every presenter resolves through, so
    /// none of them reaches into <c>World</c> directly. A death hitch freezes <c>Alpha</c> and keeps
    /// stepping, so a live effect can end mid-frame: an id that's no longer anywhere means its
    /// <c>EndedEffects</c> snapshot, which is where it sits for that frame.</summary>
    public EffectState FindEffect(int id)
    {
        if (_eventWorld != null) return _eventWorld.FindEffect(id);
        EffectState live = World.FindEffect(id);
        // The live world wins; an effect that ended during this frame's steps resolves to its
        // ended snapshot, otherwise null.
        return live != null ? live : _ended.TryGetValue(id, out EffectState ended) ? ended : null;
    }

    private void RememberPositions()
    {
        SimWorld world = World;
        _previous.Clear();
        foreach (PlayerState player in world.Players) _previous[player.Id] = player.Position;
        foreach (EnemyState enemy in world.Enemies) _previous[enemy.Id] = enemy.Position;
        _previousFacing.Clear();
        foreach (EnemyState enemy in world.Enemies) _previousFacing[enemy.Id] = enemy.Facing;
        _previousShieldOffset.Clear();
        foreach (EnemyState enemy in world.Enemies)
            if (enemy.Shielded) _previousShieldOffset[enemy.Id] = enemy.ShieldOffset;
        _previousAttackPoint.Clear();
        foreach (EnemyState enemy in world.Enemies)
            if (enemy.WindingUp && enemy.Attack == AttackKind.Charge)
                _previousAttackPoint[enemy.Id] = enemy.AttackPoint;
        foreach (EffectState effect in world.Effects) _previous[effect.Id] = effect.Position;
        foreach (HostileState hostile in world.Hostiles) _previous[hostile.Id] = hostile.Position;
    }
}
