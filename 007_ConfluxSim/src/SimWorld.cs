using System;
using System.Collections.Generic;

namespace Conflux.Sim;

public sealed class SimWorld
{
    internal Collision.Body[] BodyScratch = new Collision.Body[4];
    internal Collision.Body[] StepBodyScratch = new Collision.Body[4];

    internal readonly QueryScratch Query = new();

    public readonly List<PlayerState> Players = [];
    public readonly List<EnemyState> Enemies = [];
    public readonly List<EffectState> Effects = [];
    public readonly List<RecentBurst> RecentBursts = [];
    public readonly List<HostileState> Hostiles = [];
    public readonly List<EnemyDeliveryState> EnemyDeliveries = [];
    public readonly List<PickupState> Pickups = [];
    public readonly List<HazardState> Hazards = [];
    public readonly List<Vec2> Grates = [];
    public readonly List<PendingSplit> PendingSplits = [];
    public readonly List<BarrelSpot> BarrelSpots = [];
    public readonly List<EffigyState> Effigies = [];
    public readonly List<PendingHit> PendingHits = [];
    public readonly List<EnemyAttackDecl> EnemyAttackDecls = [];
    internal readonly List<TrailSource> TrailSources = [];
    public readonly List<BurstLabel> BurstLabels = [];
    public readonly List<StrikeLabel> StrikeLabels = [];
    public readonly List<OrbitState> Orbits = [];
    internal readonly List<SimEvent> Events = [];
    internal readonly List<EffectState> Ended = [];
    internal readonly List<RoomOutcome> RoomOutcomes = [];

    public IReadOnlyList<EffectState> EndedEffects => Ended;

    private int _nextId = 1;

    internal EnemyNavigation Navigation { get; } = new();

    // Each effigy gets its own field toward its position, built on first use and dropped by
    // ForgetEffigyFlow or a room change.
    private readonly Dictionary<int, FlowField> _effigyFlows = [];

    public SimScalar EnemyScale { get; internal set; } = SimScalar.One;
    internal readonly HashSet<long> CastGroupHits = [];

    public SimWorld(RoomShape room, int seed)
    {
        Room = room ?? RoomShape.Empty;
        Flow = new FlowField(Room);
        Random = new SimRandom(seed);
    }

    /// <summary>
    /// The current room's shape. Every system reads it through here, so the Reckoning's between-run
    /// swap is one assignment rather than a field to thread through every call.
    /// </summary>
    public RoomShape Room { get; private set; }

    /// <summary>
    /// The flow field descends toward the players.
    /// </summary>
    public FlowField Flow { get; private set; }

    internal FlowField EffigyFlow(EffigyState effigy)
    {
        // A field is built at most once per effigy id until it is forgotten or the room changes.
        if (!_effigyFlows.TryGetValue(effigy.Id, out var flow))
            _effigyFlows[effigy.Id] = flow = Flow.ToPoint(effigy.Position);
        return flow;
    }

    internal void ForgetEffigyFlow(int effigyId) => _effigyFlows.Remove(effigyId);

    internal void SwapRoom(RoomShape room)
    {
        Room = room ?? RoomShape.Empty;
        Flow = new FlowField(Room);
        // Cached effigy fields were built from the old room, so they are dropped along with the
        // player field.
        _effigyFlows.Clear();
    }

    /// <summary>True while the current room is the run layout's sealed shape.</summary>
    public bool DoorsSealed => Run?.Layout?.SealedShape is not null && ReferenceEquals(Room, Run.Layout.SealedShape);

    internal void OpenSeals(RoomShape room) => Room = room;

    internal void RestoreRoom(RoomShape room, FlowField flow)
    {
        Room = room;
        Flow = flow;
        // The restored flow replaces the player field directly, and effigy fields are rebuilt on
        // demand against the restored room.
        _effigyFlows.Clear();
    }

    public WaveDirector Director { get; private set; }

    /// <summary>Null outside a run.</summary>
    public RunState Run { get; internal set; }

    /// <summary>Set once by StartHub; null in a world that is not a hub.</summary>
    public HubState Hub { get; private set; }
    public HubState StartHub(
        Vec2 portal,
        Vec2? practicePortal = null,
        Vec2 practiceFacing = default,
        SimScalar runGateRadius = default) {
        // StartHub is allowed only once, since the hub id range rules depend on Hub being set.
        if (Hub is not null) {
            throw new InvalidOperationException("This world is already a hub.");
        }

        return Hub = new HubState(portal, practicePortal, practiceFacing, runGateRadius);
    }

    internal void RestoreHub(HubState hub) => Hub = hub;

    internal SimRandom Random { get; }

    /// <summary>
    /// Exposed so a drift-diff tool can print both sides' randomness next to their state.
    /// </summary>
    public uint RandomState => Random.State;

    public int Tick { get; internal set; }

    public SimScalar Time => Tick * Tuning.TickSeconds;

    internal int NextId() {
        // In a hub outside a run, entities are minted from the high range so they never collide
        // with the session ids handed to arriving players.
        if (Hub is not null && Run is null && _nextId < HubEntityIdStart) {
            // The counter jumps to the high range and never returns, even after a run starts.
            _nextId = HubEntityIdStart;
        }
        return _nextId++;
    }
    const int HubEntityIdStart = 1 << 30;
    internal int NextIdPeek => _nextId;

    internal void RestoreNextId(int nextId) {
        // A restored counter below 1 would mint id 0, which is the "no player" sentinel.
        if (nextId < 1) {
            // Id 0 is the sentinel for "no player" everywhere in the sim.
            throw new ArgumentOutOfRangeException(
                nameof(nextId), nextId, "ids start at 1, so the next id to hand out is never below 1");
        }
        _nextId = nextId;
    }

    /// <summary>
    /// Keeps ids 1..4 for players, so effects and enemies are never minted with an id a player's
    /// seat may hold.
    /// </summary>
    internal void ReservePlayerIds() {
        // This only raises the counter. Ids already past 4 are left as they are.
        if (_nextId <= 4) _nextId = 5;
    }

    // These assignments restore state only; they do not emit any events.
    internal void RestoreRandomState(uint state) => Random.Restore(state);
    internal void RestoreDirector(WaveDirectorState state) =>
        Director = state is null ? null : new WaveDirector(state);
    internal void RestoreWarden(WardenState state) => Warden = state;
    internal void RestoreBoss(BossState state) => Boss = state;
    public WardenState Warden { get; internal set; }
    public BossState Boss { get; internal set; }
    public int NextBarrelRefillTick;
    public int NextLavaTick { get; internal set; }
    public int NextStrikeTick { get; internal set; }

    /// <summary>
    /// The renderer's one window into the sim. Null when nothing presents it.
    /// </summary>
    public ISimPresentationObserver PresentationObserver { get; set; }

    // Labels reach only an observer that also takes transient presentation.
    internal void AddBurstLabel(BurstLabel label) {
        BurstLabels.Add(label);
        // Only an observer that also implements the transient interface gets labels. The label is
        // stored in the list regardless.
        if (PresentationObserver is not ISimTransientPresentationObserver transient) return;
        try { transient.OnBurstLabel(this, in label); }
        catch { PresentationObserver = null; try { transient.OnFault(); } catch { } }
    }
    internal void AddStrikeLabel(StrikeLabel label) {
        StrikeLabels.Add(label);
        if (PresentationObserver is not ISimTransientPresentationObserver transient) return;
        try { transient.OnStrikeLabel(this, in label); }
        catch { PresentationObserver = null; try { transient.OnFault(); } catch { } }
    }

    // A fault from the observer is not the simulation's problem, and is not allowed to become it.
    // The sim is already committed and its events are already in the list, so there is nothing to
    // undo. What is undone is the observer, which is detached rather than retried so one exception
    // is not charged against every subsequent event, and the loss is announced through its own
    // OnFault.
    internal void Emit(in SimEvent e, PlayerState retiredPlayer = null, EffigyState retiredEffigy = null) {
        Events.Add(e);
        // Room outcomes record the tick along with extra context. A hazard strike takes its
        // radius, or default if the hazard is gone. A non-boss enemy attack takes an enemy strike.
        // A doors-opened event records whether the run had the doors locked.
        if (RoomOutcome.Includes(e.Type))
            RoomOutcomes.Add(new RoomOutcome(Tick, in e, e.Type == SimEventType.HazardStruck
                ? FindHazard(e.Subject)?.Radius ?? default : default, retiredEffigy,
                e.Type == SimEventType.EnemyAttacked && FindEnemy(e.Subject) is { } enemy && !enemy.IsBoss
                    ? new EnemyStrike(enemy, Tick) : null,
                e.Type == SimEventType.DoorsOpened && Run?.DoorsLocked == true));
        // The event is recorded before the observer is consulted, so losing the observer never
        // loses an event.
        if (PresentationObserver is not { } observer) return;
        try { observer.OnEvent(this, in e, retiredPlayer, retiredEffigy); }
        catch { PresentationObserver = null; try { observer.OnFault(); } catch { } }
    }

    /// <returns>The director, which callers use to observe whether the room completed.</returns>
    public WaveDirector StartRoom(
        int room,
        IReadOnlyList<Vec2> spawnPoints,
        int floor = 1,
        RoomSpec spec = default,
        bool boss = false) {
        // Wave -1 detaches enemies left from a previous room, so the new director does not count
        // them as part of its waves.
        foreach (var enemy in Enemies) enemy.Wave = -1;
        // Keyed by the shared run seed when this room was entered through a generated run, so every
        // participant reaches the identical roster and batch mix.
        SimRandom roomRoll = WaveDirector.RosterRandom((int)(Run?.Generated == true ? (uint)Run.RunSeed : Random.State), floor, room);
        // The floor intro delay applies only to a non-boss room that matches the run's current
        // room and floor. Any other start begins on this tick.
        int delay = !boss && Run?.Room == room && Run.Floor == floor ? FloorIntroRules.DelayTicks(Run) : 0;
        Director = new WaveDirector(room, spawnPoints, roomRoll, floor, spec, boss, Tick + delay);
        return Director;
    }

    internal void StopRoom() => Director = null;

    public PlayerState AddPlayer(Vec2 position, AbilityId primary = AbilityId.None, AbilityId secondary = AbilityId.None) {
        // Once sequential ids have reached the hub entity range, the next id would be a hub entity
        // id rather than a player seat, so late hub arrivals go through AddHubPlayer with their
        // session id instead.
        if (Hub is not null && Run is null && _nextId >= HubEntityIdStart) {
            throw new InvalidOperationException(
                "Late hub players must use their assigned session ID through AddHubPlayer.");
        }

        // This uses _nextId++ directly rather than NextId, so a hub never jumps to the high range
        // here. The guard above is what keeps these ids in the low range.
        return AddPlayer(_nextId++, position, primary, secondary);
    }

    public PlayerState AddHubPlayer(int sessionId, Vec2 position) {
        if (Hub is null || Run is not null) throw new InvalidOperationException("Only a hub accepts a hub arrival.");
        if (sessionId is < 1 or >= HubEntityIdStart) throw new ArgumentOutOfRangeException(nameof(sessionId));
        // A session id is taken if a player already holds it, or if sequential ids below the hub
        // range have already passed it. For example, with _nextId at 7, session id 5 was already
        // issued and is refused.
        if (FindPlayer(sessionId) is not null || _nextId > sessionId && _nextId < HubEntityIdStart)
            throw new InvalidOperationException("This hub player identity has already been issued.");
        // Moves the counter past the session id so later sequential ids in the low range cannot
        // reuse it. Ids in the hub range are left alone.
        if (_nextId <= sessionId) _nextId = sessionId + 1;
        // A hub arrival joins with no abilities.
        return AddPlayer(sessionId, position);
    }

    internal PlayerState AddPlayer(int id, Vec2 position, AbilityId primary = AbilityId.None, AbilityId secondary = AbilityId.None) {
        // The aim point starts one unit away along +y, so the aim direction is never zero.
        var p = new PlayerState { Id = id, Position = position, AimPoint = position + new Vec2(SimScalar.Zero, SimScalar.One) };
        p.Slots[0] = primary;
        p.Slots[1] = secondary;
        Players.Add(p);
        return p;
    }

    /// <summary>
    /// Removes a departed player's body and what it owns. An open run keeps the player's record and
    /// holds their charge, health and slots for a later return.
    /// </summary>
    public bool RemovePlayer(int playerId) {
        int index = -1;
        for (int i = 0; i < Players.Count; i++) if (Players[i].Id == playerId) { index = i; break; }
        if (index < 0) return false;

        var removed = Players[index];
        Players.RemoveAt(index);
        EffigySystem.RemoveOwnedBy(this, playerId);
        OrbitSystem.RemoveOwnedBy(this, playerId);

        Emit(new SimEvent(SimEventType.PlayerLeft, playerId, removed.Position), removed);

        // Burn bookkeeping has four slots, indexed by player id minus one. Only ids 1 to 4 have a
        // slot, so any other id skips the clearing.
        int burnSlot = playerId - 1;
        if (burnSlot is >= 0 and < 4)
            for (int i = 0; i < Enemies.Count; i++) {
                Enemies[i].BurnStored[burnSlot] = SimScalar.Zero; Enemies[i].BurnTicksLeft[burnSlot] = 0;
                Enemies[i].BurnSources[burnSlot] = AbilityId.None;
            }

        // The player field targets the remaining players, so it is rebuilt after the body leaves
        // the list.
        Flow.Rebuild(Players, Tick);

        // An open run keeps everything that already happened. Only what the player was holding is
        // set aside to be handed back on a later boarding.
        if (Run is not null && Run.For(playerId) is { } body) {
            body.Away = true;
            body.Vote = -1;
            body.ReviverId = 0;
            body.ReviveTicks = 0;
            System.Array.Clear(body.RingEnteredTick);
            body.ImmuneEndTick = 0;
            // The ultimate cooldown is held as charge, so it resumes where it was when the player
            // returns.
            body.HeldCharge = removed.UltimateCooldown;
            // A player who leaves while down is held at revive health rather than zero, so a later
            // return starts alive.
            body.HeldHealth = removed.Alive ? removed.Health : Tuning.ReviveHealth;
            for (int i = 0; i < 4; i++) body.HeldSlots[i] = removed.Slots[i];
        }

        // With no run member left in the world, the run ends.
        bool heirPresent = false;
        // A run member counts only if their body is still in Players. Away members do not keep the
        // run open.
        if (Run is not null) foreach (RunPlayer slot in Run.Players)
            if (FindPlayer(slot.PlayerId) is not null) { heirPresent = true; break; }
        // Over is checked so that a run which has already ended is not ended a second time.
        if (Run is not null && !Run.Over && !heirPresent) RunSystem.End(this, Run);
        return true;
    }

    public EnemyState SpawnEnemy(EnemyKind kind, Vec2 position, EnemyModifier modifier = EnemyModifier.None) {
        var def = EnemyCatalog.Get(kind);
        // Health scales with player count only inside a run, with a floor of 1 so an empty world
        // still spawns full-strength enemies. For example, a definition with 100 health at scale 1
        // with 3 players gives 300.
        int live = Run is null ? 1 : SimMath.Max(1, Players.Count);
        var health = def.Health * EnemyScale * live;

        bool boss = RoomModifiers.IsBoss(kind);
        // The enemy's own Swift modifier always applies the top tier, since the tier index passed
        // is the table's count. Bosses never take it.
        var speed = def.Speed * (!boss && modifier == EnemyModifier.Swift
            ? SimScalar.One + Tuning.Tier(Tuning.SwiftSpeed, Tuning.SwiftSpeed.Count) : SimScalar.One);
        // The room's Swift tier stacks on top of the enemy's own Swift modifier; bosses take neither.
        int swift = boss ? 0 : RoomModifiers.TierOf(this, RoomModifier.Swift);
        // The two multipliers compound. For example, with factors of 1.2 and 1.1 the speed ends up
        // at 1.32 times the base.
        if (swift > 0) speed *= SimScalar.One + Tuning.Tier(Tuning.SwiftSpeed, swift);

        var enemy = new EnemyState {
            Id = NextId(),
            Kind = kind,
            Position = position,
            Radius = def.Radius,
            Speed = speed,
            Health = health,
            MaxHealth = health,
            AttackDamage = def.Damage * EnemyScale,
            AttackIntervalTicks = Tuning.Ticks(def.Cooldown),
            Attack = def.Attack,
            TriggerGap = def.TriggerGap,
            WindUpTicks = Tuning.Ticks(def.WindUp),
            Price = EnemyCatalog.PriceOf(kind),
            Heavy = def.Heavy,
            Shielded = def.Shielded,
            Modifier = modifier,
        };
        EliteElements.Assign(this, enemy);
        // The ward is a fraction of the already scaled health, so it also grows with player count.
        if (modifier == EnemyModifier.Warded) enemy.MaxWard = enemy.Ward = health * Tuning.WardFraction;
        Enemies.Add(enemy);
        // Spawn is emitted after the enemy is in the list, so an observer that looks up the id
        // finds it.
        Emit(new SimEvent(SimEventType.EnemySpawned, enemy.Id, position, 0, default, enemy.ElementalAffinity, ReactedState.None, AbilityId.None, StatusKind.None, enemy.ElementalAffinity));
        return enemy;
    }

    public HostileState FireShot(int ownerId, Vec2 from, Vec2 direction, SimScalar damage, int targetId = 0) {
        var shot = new HostileState {
            Id = NextId(),
            OwnerId = ownerId,
            Position = from,
            Direction = direction.Normalized(),
            Speed = Tuning.ShotSpeed,
            Radius = Tuning.ShotRadius,
            Damage = damage,
            TargetId = targetId,
            Range = Tuning.ShotRange,
        };
        Hostiles.Add(shot);
        Emit(new SimEvent(SimEventType.HostileSpawned, shot.Id, from, owner: ownerId));
        return shot;
    }

    /// <summary>
    /// An ordinary hostile shot with the shorter shard range, marked as a shard.
    /// </summary>
    public HostileState FireShard(int ownerId, Vec2 from, Vec2 direction, SimScalar damage) {
        var shard = FireShot(ownerId, from, direction, damage);
        // The HostileSpawned event was already emitted inside FireShot with the ordinary range.
        // The shard range and flag are set only after that.
        shard.Range = Tuning.ShardRange;
        shard.Shard = true;
        return shard;
    }

    internal EffectState AddEffect(EffectState effect) {
        // The id is always overwritten here, so any id set by the caller is discarded.
        effect.Id = NextId();
        Effects.Add(effect);
        Emit(new SimEvent(SimEventType.EffectSpawned, effect.Id, effect.Position, owner: effect.OwnerId, element: effect.Element, reaction: effect.Reacted, ability: effect.Source));
        return effect;
    }

    public PlayerState FindPlayer(int id) {
        foreach (var p in Players) if (p.Id == id) return p;
        return null;
    }

    public EnemyState FindEnemy(int id) {
        var enemies = Enemies;
        // Binary search relies on ids being minted in increasing order and appended. The linear
        // scan afterward still finds an id in a list that is not sorted.
        int low = 0, high = enemies.Count - 1;
        // The list is id-sorted; the first of any duplicates is returned, and the linear scan below
        // covers a list that is not sorted.
        while (low <= high) {
            int mid = (low + high) >> 1, found = enemies[mid].Id;
            if (found == id) {
                while (mid > 0 && enemies[mid - 1].Id == id) mid--;
                return enemies[mid];
            }
            if (found < id) low = mid + 1;
            else high = mid - 1;
        }
        foreach (var e in enemies) if (e.Id == id) return e;
        return null;
    }

    public HazardState FindHazard(int id) {
        foreach (var hazard in Hazards) if (hazard.Id == id) return hazard;
        return null;
    }
    public EffectState FindEffect(int id) {
        var effects = Effects;
        int low = 0, high = effects.Count - 1;
        // This uses the same sorted search and linear fallback as FindEnemy.
        while (low <= high) {
            int mid = (low + high) >> 1, found = effects[mid].Id;
            if (found == id) {
                while (mid > 0 && effects[mid - 1].Id == id) mid--;
                return effects[mid];
            }
            if (found < id) low = mid + 1; else high = mid - 1;
        }
        foreach (var e in effects) if (e.Id == id) return e;
        return null;
    }
    public EffigyState FindEffigy(int id) {
        foreach (var effigy in Effigies) if (effigy.Id == id) return effigy;
        return null;
    }
    public HostileState FindHostile(int id) {
        var hostiles = Hostiles;
        int low = 0, high = hostiles.Count - 1;
        // This uses the same sorted search and linear fallback as FindEnemy.
        while (low <= high) {
            int mid = (low + high) >> 1, found = hostiles[mid].Id;
            if (found == id) {
                while (mid > 0 && hostiles[mid - 1].Id == id) mid--;
                return hostiles[mid];
            }
            if (found < id) low = mid + 1; else high = mid - 1;
        }
        foreach (var h in hostiles) if (h.Id == id) return h;
        return null;
    }
}
