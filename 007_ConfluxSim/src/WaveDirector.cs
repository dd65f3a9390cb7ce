/*
 * runs one room's enemy waves in the sim. a normal room draws its rosters at construction: each
 * wave's budget is filled with random kinds into a warning queue, while forced kinds and Horde and
 * Escort bodies wait in a held-back list that StartWave copies into the queue when their wave
 * begins. Step, called each tick, starts the first wave after a delay and each next wave once the
 * current one has mostly fallen or timed out, then warns and spawns queued orders and emits
 * RoomCleared once. a boss room fills its add waves only when StartAdds is called on a phase
 * change. Capture and the state constructor copy every queue, so a loaded director carries on
 * where the saved one stood.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Conflux.Sim;

/// <summary>
/// a room's fight, told as a list of budgeted waves. each wave is filled from the room's budget, its bodies are warned and then
/// spawned from the room's spawn points, no more than four a tick, and the room clears once its last wave is down;
/// a modifier's bodies are extra orders the room adds on top of its waves
/// </summary>
public sealed class WaveDirector
{
    /// <summary>
    /// distance from the player's spawn inside which a first-wave spawn point is passed over;
    /// NextSpawnPoint compares it squared.
    /// </summary>
    public static readonly SimScalar EntranceClearance = (SimScalar)6;

    private readonly Vec2[] _spawnPoints;
    /// <summary>
    /// per-wave budgets left for the random fill, with forced kinds' prices already taken out; a
    /// boss room holds the single 0 that IsBoss tests for.
    /// </summary>
    private readonly int[] _budgets;
    /// <summary>
    /// what WaveBudgets and WaveCount read: the live budgets in a normal room, but the computed add
    /// budgets in a boss room, whose _budgets is only the marker.
    /// </summary>
    private readonly ReadOnlyCollection<int> _budgetsView;
    /// <summary>
    /// the index of the spawn point to try next; NextSpawnPoint moves it past each point it hands
    /// out.
    /// </summary>
    private int _nextPoint;
    /// <summary>
    /// held-back orders; StartWave copies those of its wave into _toWarn but leaves them here, so
    /// ElitesIn and EliteValue still count them.
    /// </summary>
    private readonly List<Order> _elites = new List<Order>();
    /// <summary>
    /// orders waiting to be warned, tagged with their wave; StepSpawns takes only those whose wave
    /// has started, earliest in the list first.
    /// </summary>
    private readonly List<Order> _toWarn = new List<Order>();
    /// <summary>
    /// warned orders with their chosen point and the tick they spawn on.
    /// </summary>
    private readonly List<Pending> _pending = new List<Pending>();

    /// <param name="startTick">the tick the room's first spawn delay counts from</param>
    internal WaveDirector(int room, IReadOnlyList<Vec2> spawnPoints, SimRandom random, int floor = 1,
        RoomSpec spec = default, bool boss = false, int startTick = 0)
    {
        Room = room;
        Floor = floor;
        // a null list gives no spawn points, and NextSpawnPoint then returns Vec2.Zero.
        _spawnPoints = new Vec2[spawnPoints?.Count ?? 0];
        for (var i = 0; i < _spawnPoints.Length; i++) _spawnPoints[i] = spawnPoints![i];

        if (boss)
        {
            // a boss room's waves are its adds, filled when its phase changes
            _budgets = new[] { 0 };
            Wave = 0;
            WaveStartTick = 0;
            _budgetsView = Array.AsReadOnly(BudgetsFor(room, floor));
            return;
        }

        _budgets = BudgetsFor(room, floor);
        WaveStartTick = startTick;
        var boss_wave = _budgets.Length - 1;

        // on floor 1, a kind that unlocks in this very room is forced into the last wave
        if (floor == 1)
            foreach (var def in EnemyCatalog.All)
                if (def.Weight > 0 && def.UnlockRoom > 1 && def.UnlockRoom == room)
                    Force(def.Kind, boss_wave);

        var baseline = new int[_budgets.Length];
        // forcing ran first, so each fill draws from what forced prices left; the baseline counts
        // each wave's fill plus its forced orders. draws come from random wave by wave, then
        // Horde, then Escort, so reordering these steps changes which kinds a given generator
        // yields.
        for (var w = 0; w < _budgets.Length; w++)
        {
            var fill = Fill(room, floor, _budgets[w], random);
            baseline[w] = fill.Count + ElitesIn(w);
            for (var i = 0; i < fill.Count; i++) _toWarn.Add(new Order { Kind = fill[i], Wave = w });
        }

        // both rate modifiers sit on one baseline: Horde's bodies first, then Escort's
        AddModifiers(_elites, baseline, spec, random);
        _budgetsView = Array.AsReadOnly(_budgets);
    }

    // a forced kind must fit the last wave's budget; its price comes out of that budget
    private void Force(EnemyKind kind, int wave)
    {
        _elites.Add(new Order { Kind = kind, Wave = wave });
        var price = EnemyCatalog.Get(kind).Price;
        if (price > _budgets[wave])
            throw new InvalidOperationException($"a forced {kind} ({price}) does not fit the last wave's budget ({_budgets[wave]})");
        _budgets[wave] -= price;
    }

    // =============================== a modifier's bodies are wave orders ===============================

    private void AddModifiers(List<Order> orders, int[] baseline, RoomSpec spec, SimRandom random, int firstWave = 0)
    {
        AddModifier(orders, baseline, Tuning.Tier(Tuning.HordeCountPercent, spec.TierOf(RoomModifier.Horde)), elite: false, random, firstWave);
        AddModifier(orders, baseline, Tuning.Tier(Tuning.EscortCountPercent, spec.TierOf(RoomModifier.Escort)), elite: true, random, firstWave);
    }

    // the bodies are split over the waves in proportion to each wave's baseline; the bodies the floored shares leave over go
    // one each to the waves with the largest remainders
    private void AddModifier(List<Order> orders, int[] baseline, int percent, bool elite, SimRandom random, int firstWave)
    {
        // a percent of 0 or less, or an empty baseline, adds no orders and draws nothing from
        // random.
        if (percent <= 0) return;
        var demand = 0;
        for (var w = 0; w < baseline.Length; w++) demand += baseline[w];
        if (demand == 0) return;

        // at least one body once the modifier is on and some wave has a baseline.
        var bodies = Math.Max(1, Tuning.Percent(demand, percent));
        var share = new int[baseline.Length];
        var left = new long[baseline.Length];
        var allotted = 0;
        // e.g. baselines 3, 5 and 4 (demand 12) with 5 bodies: scaled 15, 25, 20 floor to shares
        // 1, 2, 1 with remainders 3, 1, 8, so the one body left goes to the third wave, giving 1,
        // 2, 2.
        for (var w = 0; w < baseline.Length; w++)
        {
            var scaled = (long)bodies * baseline[w];
            share[w] = (int)(scaled / demand);
            left[w] = scaled % demand;
            allotted += share[w];
        }
        for (; allotted < bodies; allotted++)
        {
            // ties go to the earliest wave, since only a strictly larger remainder moves best.
            var best = 0;
            for (var w = 1; w < baseline.Length; w++)
                if (left[w] > left[best]) best = w;
            share[best]++;
            // -1 drops the wave out of later rounds, so no wave gets more than one extra body;
            // fewer bodies are left over than there are waves, so the loop ends.
            left[best] = -1;
        }

        // one kind is drawn per body, wave by wave, in order.
        for (var wave = 0; wave < share.Length; wave++)
            for (var i = 0; i < share[wave]; i++)
                orders.Add(new Order
                {
                    Kind = elite ? EliteKind(random) : NormalKind(random),
                    Wave = firstWave + wave,
                });
    }

    private EnemyKind NormalKind(SimRandom random)
    {
        // a weighted pick over unlocked non-elite kinds using plain weights, unlike Fill's
        // WeightOn; both loops apply the same filter, so pick always falls inside one kind's
        // weight range.
        var total = 0;
        foreach (var d in EnemyCatalog.All)
            if (Unlocked(d.Kind, Room, Floor) && !EnemyCatalog.IsElite(d.Kind)) total += d.Weight;

        int pick = (int)(random.NextUInt() % (uint)total);
        foreach (var d in EnemyCatalog.All)
        {
            if (!Unlocked(d.Kind, Room, Floor) || EnemyCatalog.IsElite(d.Kind)) continue;
            if (pick < d.Weight) return d.Kind;
            pick -= d.Weight;
        }
        throw new InvalidOperationException("an unlocked normal enemy must be available");
    }

    private EnemyKind EliteKind(SimRandom random)
    {
        // a uniform pick over unlocked elite kinds, with Shielder when none is unlocked yet.
        var epoch = new List<EnemyKind>();
        foreach (var d in EnemyCatalog.All)
            if (EnemyCatalog.IsElite(d.Kind) && Unlocked(d.Kind, Room, Floor)) epoch.Add(d.Kind);
        if (epoch.Count == 0) return EnemyKind.Shielder;
        // Math.Min keeps the index inside the list if the product reaches the count.
        return epoch[Math.Min(epoch.Count - 1, (int)(random.NextFloat() * (SimScalar)epoch.Count))];
    }

    // a kind with weight and an unlock room is unlocked from floor 2 on, and on floor 1 from its unlock room on
    public static bool Unlocked(EnemyKind kind, int room, int floor)
    {
        var def = EnemyCatalog.Get(kind);
        // e.g. a kind unlocking in room 3 is locked on floor 1 room 2, unlocked on floor 1 room 3
        // and on floor 2 room 1; a weight or unlock room of 0 or less locks it on every floor.
        if (def.Weight <= 0 || def.UnlockRoom <= 0) return false;
        return floor >= 2 || def.UnlockRoom <= room;
    }

    // ----- restores a director from its saved state -----
    internal WaveDirector(WaveDirectorState state)
    {
        // every array must be present; each is cloned or copied below, so later changes to this
        // director leave the state it was built from unchanged.
        if (state == null) throw new ArgumentNullException(nameof(state));
        if (state.SpawnPoints == null) throw new ArgumentNullException(nameof(state), "a director's spawn points");
        if (state.Budgets == null) throw new ArgumentNullException(nameof(state), "a director's wave budgets");
        if (state.Elites == null || state.ToWarn == null || state.Pending == null) throw new ArgumentNullException(nameof(state), "a director's orders");

        Room = state.Room;
        Floor = state.Floor;
        _spawnPoints = (Vec2[])state.SpawnPoints.Clone();
        _budgets = (int[])state.Budgets.Clone();
        // _budgets must be set before this line, since IsBoss reads it; a boss room's saved
        // budgets are only the {0} marker, so its add budgets are computed again.
        _budgetsView = Array.AsReadOnly(IsBoss ? BudgetsFor(Room, Floor) : _budgets);
        for (var i = 0; i < state.Elites.Length; i++) _elites.Add(OrderOf(state.Elites[i]));
        for (var i = 0; i < state.ToWarn.Length; i++) _toWarn.Add(OrderOf(state.ToWarn[i]));
        for (var i = 0; i < state.Pending.Length; i++)
            _pending.Add(new Pending { Order = OrderOf(state.Pending[i].Order), Point = state.Pending[i].Point, AppearTick = state.Pending[i].AppearTick });
        _nextPoint = state.NextPoint;
        Wave = state.Wave;
        WaveStartTick = state.WaveStartTick;
        Cleared = state.Cleared;
    }

    internal WaveDirectorState Capture()
    {
        // every queue is copied into new arrays and the point and budget arrays are cloned, so
        // later steps of this director leave the returned state unchanged.
        var elites = new WaveOrder[_elites.Count];
        for (var i = 0; i < elites.Length; i++) elites[i] = StateOf(_elites[i]);
        var to_warn = new WaveOrder[_toWarn.Count];
        for (var i = 0; i < to_warn.Length; i++) to_warn[i] = StateOf(_toWarn[i]);
        var pending = new WavePending[_pending.Count];
        for (var i = 0; i < pending.Length; i++)
            pending[i] = new WavePending { Order = StateOf(_pending[i].Order), Point = _pending[i].Point, AppearTick = _pending[i].AppearTick };
        return new WaveDirectorState
        {
            Room = Room, Floor = Floor, Wave = Wave, WaveStartTick = WaveStartTick, Cleared = Cleared, NextPoint = _nextPoint,
            SpawnPoints = (Vec2[])_spawnPoints.Clone(), Budgets = (int[])_budgets.Clone(),
            Elites = elites, ToWarn = to_warn, Pending = pending,
        };
    }

    private static Order OrderOf(WaveOrder order) => new Order { Kind = order.Kind, Wave = order.Wave, OrbitalDrop = order.OrbitalDrop };

    private static WaveOrder StateOf(Order order) => new WaveOrder { Kind = order.Kind, Wave = order.Wave, OrbitalDrop = order.OrbitalDrop };

    public int Room { get; }
    public int Floor { get; }
    /// <summary>
    /// -1 until a normal room's first wave starts; a boss room's constructor sets it to 0.
    /// </summary>
    public int Wave { get; private set; } = -1;
    public int WaveCount => _budgetsView.Count;
    public bool IsBoss => _budgets.Length == 1 && _budgets[0] == 0;
    public int WaveStartTick { get; private set; }
    public bool Cleared { get; private set; }

    public IReadOnlyList<int> WaveBudgets => _budgetsView;

    /// <summary>the forced and modifier orders held back until their wave starts</summary>
    public int EliteCount => _elites.Count;

    /// <summary>how many of a wave's bodies are held-back orders</summary>
    public int ElitesIn(int wave)
    {
        var n = 0;
        foreach (var o in _elites) if (o.Wave == wave) n++;
        return n;
    }

    public EnemyKind EliteKindAt(int index) => _elites[index].Kind;

    public int PendingCount
    {
        get
        {
            // warned orders plus queued orders of started waves; queued orders of later waves and
            // held-back orders not yet copied are left out.
            var pending = _pending.Count;
            for (var i = 0; i < _toWarn.Count; i++) if (_toWarn[i].Wave <= Wave) pending++;
            return pending;
        }
    }

    // --------- the warned spawns still to appear ---------
    internal int WarnedSpawnCount => _pending.Count;
    internal (EnemyKind Kind, Vec2 Point, int AppearTick, bool OrbitalDrop) WarnedSpawnAt(int i)
    {
        var p = _pending[i];
        return (p.Order.Kind, p.Point, p.AppearTick, p.Order.OrbitalDrop);
    }

    internal int QueuedCount => _toWarn.Count;
    internal WaveOrder QueuedOrderAt(int index) => StateOf(_toWarn[index]);
    internal WaveOrder FixedOrderAt(int index) => StateOf(_elites[index]);
    internal static SimRandom RosterRandom(int seed, int floor, int room)
        => new SimRandom(DoorOffers.SubSeed(seed ^ 0x57415645, floor, room));

    // =============================== preparation reads the queues ===============================

    internal void PreparationCounts(Dictionary<EnemyKind, int> counts, int throughWave)
    {
        // the dictionary is cleared first; queued and warned orders of waves up to throughWave are
        // counted, and spawned enemies are not.
        counts.Clear();

        foreach (var order in _toWarn)
            if (order.Wave <= throughWave) CountPreparation(counts, order.Kind);
        foreach (var pending in _pending)
            if (pending.Order.Wave <= throughWave) CountPreparation(counts, pending.Order.Kind);
        // held-back orders of started waves already sit in _toWarn or _pending, so counting only
        // later waves' orders here keeps any order from counting twice.
        foreach (var order in _elites)
            if (order.Wave > Wave && order.Wave <= throughWave) CountPreparation(counts, order.Kind);
    }

    private static void CountPreparation(Dictionary<EnemyKind, int> counts, EnemyKind kind)
    {
        // TryGetValue leaves total at 0 for a kind not yet counted.
        counts.TryGetValue(kind, out var total);
        counts[kind] = total + 1;
    }

    // =============================== budgets and fills ===============================

    public static int Budget(int room, int floor) => 8 + 4 * (room - 1) + 24 * (floor - 1);

    public static int[] BudgetsFor(int room, int floor) => BudgetsFor(room, floor, 0);

    // one wave, and one more for every doubling of the budget from 24 on
    public static int WaveCountFor(int total)
    {
        var waves = 1;
        // e.g. a total of 48 passes the thresholds 24 and 48 and gives 3 waves, while anything
        // below 24 gives 1; a long threshold cannot overflow before it exceeds any int total.
        for (long threshold = 24; threshold <= total; threshold *= 2) waves++;
        return waves;
    }

    // each wave takes a growing share of the budget; the last wave takes what the rounding left
    public static int[] BudgetsFor(int room, int floor, int hordeTier)
    {
        // Budget grows by 4 a room and 24 a floor: room 5 of floor 2 gives 8 + 16 + 24 = 48, and
        // room 1 of floor 1 gives 8 in a single wave.
        var total = Budget(room, floor);
        var waves = WaveCountFor(total);
        var weights = 0;
        // wave w weighs waves + w: with 3 waves the weights are 3, 4 and 5, summing to 12, so 48
        // splits into 12, 16 and the remaining 20.
        for (var w = 0; w < waves; w++) weights += waves + w;

        var budgets = new int[waves];
        var given = 0;
        for (var w = 0; w < waves - 1; w++)
        {
            // integer division floors each share and the last wave takes the remainder, so the
            // budgets always sum to total.
            budgets[w] = total * (waves + w) / weights;
            given += budgets[w];
        }
        budgets[waves - 1] = total - given;
        return budgets;
    }

    public static List<EnemyKind> Fill(int room, int floor, int budget, SimRandom random)
    {
        var kinds = new List<EnemyKind>();
        var left = budget;
        while (true)
        {
            // one kind is drawn per round among the unlocked kinds that still fit what is left,
            // and the fill ends once nothing fits, leaving any remainder below the cheapest
            // unlocked price unspent.
            var total = 0;
            foreach (var def in EnemyCatalog.All)
                if (Fits(def, room, floor, left)) total += WeightOn(def, floor);
            if (total == 0) return kinds;

            // both loops apply Fits to the same left, so pick always lands inside one kind's
            // weight range.
            var pick = (int)(random.NextUInt() % (uint)total);
            foreach (var def in EnemyCatalog.All)
            {
                if (!Fits(def, room, floor, left)) continue;
                var weight = WeightOn(def, floor);
                if (pick < weight)
                {
                    kinds.Add(def.Kind);
                    left -= def.Price;
                    break;
                }
                pick -= weight;
            }
        }
    }

    /// <summary>
    /// an elite percent of 50 makes an elite half as likely as a normal kind of the same weight.
    /// </summary>
    public static int WeightOn(EnemyDef def, int floor)
        => def.Weight * (EnemyCatalog.IsElite(def.Kind) ? Tuning.EliteWeightPercent(floor) : 100);

    private static bool Fits(EnemyDef def, int room, int floor, int left)
        => Unlocked(def.Kind, room, floor) && def.Price <= left;

    // =============================== the running room ===============================

    internal void Step(SimWorld world)
    {
        // RoomCleared goes out once: after Cleared is set every later call returns here.
        if (Cleared) return;
        var tick = world.Tick;

        if (IsBoss)
        {
            // a boss room clears once warden and boss are both gone, no splits are pending and
            // only fixtures remain.
            if (world.Warden == null && world.Boss == null && world.PendingSplits.Count == 0 && !AnyAlive(world))
            {
                Cleared = true;
                var cleared = new SimEvent(SimEventType.RoomCleared, Room, Vec2.Zero, 0, default, Element.None, ReactedState.None,
                    AbilityId.None, StatusKind.None, Element.None, false, DamageGroup.Direct, 0, default, false, default, AiAttack.None);
                world.Emit(in cleared, null, null);
                return;
            }
            // the next add wave starts only when the previous one is fully spawned and down; Wave
            // + 1 follows the wave numbers StartAdds gave its orders.
            if (_toWarn.Count > 0 && PendingCount == 0 && world.PendingSplits.Count == 0 && !AnyAddsAlive(world))
                BeginWave(world, Wave + 1);
            StepSpawns(world, tick);
            return;
        }

        if (Wave < 0)
        {
            // the first wave waits RoomSpawnDelaySeconds from the startTick given at construction.
            if (tick - WaveStartTick >= Tuning.Ticks(Tuning.RoomSpawnDelaySeconds)) StartWave(world, 0);
        }
        else if (Wave + 1 < WaveCount)
        {
            // a wave is judged on its budget plus its held-back value: with budget 16, held-back
            // orders worth 4 and a fraction of 0.25, the next wave starts once 5 or less of its
            // value is alive or still to spawn, or at the timeout.
            if ((SimScalar)LivingValue(world, Wave) <= Tuning.NextWaveFraction * (SimScalar)(_budgets[Wave] + EliteValue(Wave))
                || tick - WaveStartTick >= Tuning.Ticks(Tuning.WaveTimeout))
                StartWave(world, Wave + 1);
        }

        // spawning runs after the wave check, so a wave started this tick has its first orders
        // warned in the same call.
        StepSpawns(world, tick);

        // clearing needs the last wave started and nothing of any started wave queued, warned,
        // splitting or alive.
        if (Wave == WaveCount - 1 && PendingCount == 0 && world.PendingSplits.Count == 0 && !AnyAlive(world))
        {
            Cleared = true;
            var cleared = new SimEvent(SimEventType.RoomCleared, Room, Vec2.Zero, 0, default, Element.None, ReactedState.None,
                AbilityId.None, StatusKind.None, Element.None, false, DamageGroup.Direct, 0, default, false, default, AiAttack.None);
            world.Emit(in cleared, null, null);
        }
    }

    // a boss's first phase change brings the first half of its waves, the second the rest
    internal void StartAdds(SimWorld world, int phaseChange)
    {
        // only phase changes 1 and 2 add waves: with 3 add waves the first brings wave 0 and the
        // second waves 1 and 2; with 1 add wave the first brings none.
        if (!IsBoss || phaseChange < 1 || phaseChange > 2) return;
        var half = WaveCount / 2;
        var first = phaseChange == 1 ? 0 : half;
        var end = phaseChange == 1 ? half : WaveCount;
        if (first == end) return;

        var baseline = new int[end - first];
        for (var w = first; w < end; w++)
        {
            // these fills draw from world.Random at the phase change, not from the constructor's
            // generator.
            var fill = Fill(Room, Floor, WaveBudgets[w], world.Random);
            baseline[w - first] = fill.Count;
            for (var i = 0; i < fill.Count; i++) _toWarn.Add(new Order { Kind = fill[i], Wave = w });
        }
        // here the modifier orders go straight into the queue, since BeginWave copies no held-back
        // orders; the room spec falls back to default when there is no run.
        AddModifiers(_toWarn, baseline, world.Run?.Current ?? default(RoomSpec), world.Random, first);
        BeginWave(world, first);
    }

    private static bool AnyAddsAlive(SimWorld world)
    {
        // an add is any living enemy that is not the warden, a boss kind, the dummy or a fixture.
        foreach (var enemy in world.Enemies)
            if (enemy.Alive && enemy.Kind != EnemyKind.Warden && !BossRules.Is(enemy.Kind) && enemy.Kind != EnemyKind.Dummy
                && !EnemyKinds.IsFixture(enemy.Kind))
                return true;
        return false;
    }

    // warns up to four queued orders of the started waves, then spawns the warned ones whose time has come
    private void StepSpawns(SimWorld world, int tick)
    {
        for (var n = 0; n < 4 && _toWarn.Count > 0; n++)
        {
            // the earliest queued order of a started wave goes first, so a wave's fill orders warn
            // before the held-back ones StartWave appended.
            var index = _toWarn.FindIndex(queued => queued.Wave <= Wave);
            if (index < 0) break;
            var next = _toWarn[index];
            _toWarn.RemoveAt(index);
            var point = NextSpawnPoint(world, next.Wave);
            var appear = tick + Tuning.Ticks(Tuning.SpawnWarningSeconds);
            // an orbital drop order goes to RoomHazards instead of emitting a SpawnWarning, but
            // still waits in _pending like any other.
            if (next.OrbitalDrop)
                RoomHazards.AddOrbitalDrop(world, point, appear, Floor, next.Kind);
            else
            {
                var warning = new SimEvent(SimEventType.SpawnWarning, 0, point, (int)next.Kind, default, Element.None, ReactedState.None,
                    AbilityId.None, StatusKind.None, Element.None, false, DamageGroup.Direct, 0, default, false, default, AiAttack.None);
                world.Emit(in warning, null, null);
            }
            _pending.Add(new Pending { Order = next, Point = point, AppearTick = appear });
        }

        // _pending is compacted in place: due orders spawn, the rest slide down in order, and the
        // tail is cut after the loop.
        var kept = 0;
        for (var i = 0; i < _pending.Count; i++)
        {
            var pending = _pending[i];
            if (pending.AppearTick <= tick)
            {
                var order = pending.Order;
                var shroud = RoomModifiers.TierOf(world, RoomModifier.Shrouded);
                // the && keeps world.Random from being drawn in a room that is not shrouded.
                var warded = shroud > 0 && world.Random.NextFloat() < Tuning.Tier(Tuning.ShroudShare, shroud);
                var enemy = world.SpawnEnemy(order.Kind, pending.Point, EnemyModifier.None);
                // the wave tag lets LivingValue count this enemy toward its wave.
                enemy.Wave = order.Wave;
                // a warded enemy starts with a full ward of WardFraction of its max health.
                if (warded) enemy.Ward = enemy.MaxWard = enemy.MaxHealth * Tuning.WardFraction;
            }
            else _pending[kept++] = pending;
        }
        _pending.RemoveRange(kept, _pending.Count - kept);
    }

    private void StartWave(SimWorld world, int wave)
    {
        Wave = wave;
        WaveStartTick = world.Tick;
        // held-back orders join the end of the queue and stay in _elites.
        for (var i = 0; i < _elites.Count; i++)
            if (_elites[i].Wave == wave) _toWarn.Add(_elites[i]);

        // an orbital drop room turns an evenly spread share of the wave's orders into drops
        var drop = RoomModifiers.TierOf(world, RoomModifier.OrbitalDrop);
        if (drop > 0)
        {
            var count = 0;
            foreach (var order in _toWarn) if (order.Wave == wave) count++;
            // e.g. 10 orders at tier 1 give step (200 + 50) / 100 = 2; carry runs 5, 7, 9, 11, so
            // the third order drops, and again the eighth: 2 of 10. tier 5 gives step 10 and every
            // order drops.
            var step = Math.Max(1, (count * drop * 20 + 50) / 100);
            // starting carry at half the count spreads the drops through the wave instead of
            // bunching them at the front.
            var carry = count / 2;
            for (var i = 0; i < _toWarn.Count; i++)
            {
                var order = _toWarn[i];
                if (order.Wave != wave) continue;
                carry += step;
                if (carry >= count)
                {
                    carry -= count;
                    order.OrbitalDrop = true;
                    // Order is a struct, so the changed copy must be written back into the list.
                    _toWarn[i] = order;
                }
            }
        }
        EmitWaveStarted(world);
    }

    private void BeginWave(SimWorld world, int wave)
    {
        // boss add waves start here: no held-back orders are copied and no orbital drops are
        // marked.
        Wave = wave;
        WaveStartTick = world.Tick;
        EmitWaveStarted(world);
    }

    private void EmitWaveStarted(SimWorld world)
    {
        // the event carries the 1-based wave number and the wave count.
        var started = new SimEvent(SimEventType.WaveStarted, Wave + 1, Vec2.Zero, WaveCount, default, Element.None, ReactedState.None,
            AbilityId.None, StatusKind.None, Element.None, false, DamageGroup.Direct, 0, default, false, default, AiAttack.None);
        world.Emit(in started, null, null);
    }

    internal void PreparationValue(SimWorld world, out int total, out int remaining)
    {
        // both are 0 before the first wave; in a boss room the total uses the add budget from the
        // boss view.
        total = Wave < 0 ? 0 : WaveBudgets[Wave] + EliteValue(Wave);
        remaining = Wave < 0 ? 0 : LivingValue(world, Wave);
    }

    private int EliteValue(int wave)
    {
        var value = 0;
        // every held-back order of the wave counts, whether or not it has been copied into the
        // queue yet.
        for (var i = 0; i < _elites.Count; i++)
            if (_elites[i].Wave == wave) value += EnemyCatalog.PriceOf(_elites[i].Kind);
        return value;
    }

    // what of a wave is still standing or still to come
    private int LivingValue(SimWorld world, int wave)
    {
        // living enemies tagged with the wave plus its queued and warned orders; a wave's
        // held-back orders only reach this count once StartWave has copied them into the queue.
        var value = 0;
        for (var i = 0; i < world.Enemies.Count; i++)
            if (world.Enemies[i].Alive && world.Enemies[i].Wave == wave) value += world.Enemies[i].Price;
        for (var i = 0; i < _toWarn.Count; i++)
            if (_toWarn[i].Wave == wave) value += EnemyCatalog.PriceOf(_toWarn[i].Kind);
        for (var i = 0; i < _pending.Count; i++)
            if (_pending[i].Order.Wave == wave) value += EnemyCatalog.PriceOf(_pending[i].Order.Kind);
        return value;
    }

    private static bool AnyAlive(SimWorld world)
    {
        for (var i = 0; i < world.Enemies.Count; i++)
            if (world.Enemies[i].Alive && !EnemyKinds.IsFixture(world.Enemies[i].Kind)) return true;
        return false;
    }

    // the spawn points are used in turn; the first wave of a normal room skips points within EntranceClearance of the
    // player's spawn, falling back to the farthest point when none is clear
    private Vec2 NextSpawnPoint(SimWorld world, int wave)
    {
        // with no points the turn index is left as it was.
        if (_spawnPoints.Length == 0) return Vec2.Zero;
        var index = _nextPoint % _spawnPoints.Length;
        var arena = world.Run?.Arena;
        if (wave == 0 && !IsBoss && arena != null)
        {
            // -1 lets the first candidate set the fallback, since any squared distance is at least
            // 0.
            var farthest = (SimScalar)(-1);
            var farthestIndex = index;
            // e.g. starting at point 0 with squared distances 4, 16 and 49 from the player spawn:
            // 4 and 16 fall short of 36, so point 2 is used and the next call starts from point 0.
            for (var i = 0; i < _spawnPoints.Length; i++)
            {
                var candidate = (_nextPoint + i) % _spawnPoints.Length;
                var distance = (_spawnPoints[candidate] - arena.PlayerSpawn).LengthSquared;
                if (distance >= EntranceClearance * EntranceClearance)
                {
                    index = candidate;
                    break;
                }
                if (distance > farthest)
                {
                    farthest = distance;
                    farthestIndex = candidate;
                }
                if (i == _spawnPoints.Length - 1) index = farthestIndex;
            }
        }
        // the turn moves on from the point used, not from where the search started.
        _nextPoint = (index + 1) % _spawnPoints.Length;
        return _spawnPoints[index];
    }

    /// <summary>
    /// a value type, so each list entry is a copy that must be written back after a change.
    /// </summary>
    private struct Order
    {
        public EnemyKind Kind;
        public int Wave;
        public bool OrbitalDrop;
    }

    private struct Pending
    {
        public Order Order;
        public Vec2 Point;
        public int AppearTick;
    }
}
