/*
 * ReadCore decodes a world snapshot from a byte range into an existing SimWorld, in three phases.
 * First it reads every section in a fixed order through one Cursor. Then it checks the decoded
 * values against each other, against nextId and the tick, and against the game catalogs. Only then
 * does it overwrite the world. No field of `into` is assigned before the last check passes, so a
 * buffer rejected by any check leaves the world unchanged. TryRead wraps ReadCore and turns
 * argument and invalid-operation failures into a false result. WritePlayer and ReadPlayer encode
 * and decode one player record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Conflux.Sim;

namespace Conflux.Net;

public static partial class WorldSnapshot {
  /// <summary>
  /// Reads a snapshot that starts at offset and may use up to available bytes. On success it sets
  /// consumed to the number of bytes the cursor advanced. Each section is a count followed by
  /// fixed-layout records, and each Count call is given the byte size of one record in its section.
  /// </summary>
  private static void ReadCore(
    SimWorld into,
    byte[] buffer,
    int offset,
    int available,
    RoomPoints? arena,
    out int consumed
  ) {
    if (into is null) throw new ArgumentNullException(nameof(into));
    // The cursor is a value type passed by ref to every Read helper, so each helper advances the
    // same shared position.
    var at = new Cursor(buffer, offset, available);
    int magic = at.Int32();
    // The revision is read only when the magic matches, because || short-circuits. Either mismatch
    // rejects the buffer before any other field is decoded.
    if (magic != SimulationFormat.Magic || at.Int32() != SimulationFormat.Revision) {
      throw new ArgumentOutOfRangeException(nameof(buffer), "Incompatible simulation format.");
    }
    // Header fields come in the order tick, next id, random state, enemy scale and flow seed. The
    // nextId and random checks wait until every section is decoded.
    int tick = at.Int32();
    int nextId = at.Int32();
    uint random = at.UInt32();
    var scale = at.Scalar();
    int flowSeed = at.Int32();
    // Cell indices are not checked here, because the flow field they index may be replaced by a
    // regenerated room further down.
    int cellCount = at.Count(Int32Size);
    var cells = new List<int>();
    for (int i = 0; i < cellCount; i++) cells.Add(at.Int32());

    int playerCount = at.Count(PlayerBytes);
    var players = new List<PlayerState>(playerCount);
    // The snapshot tick is passed in because ReadPlayer calls ReadPlayerInto with false, which
    // matches WritePlayer's default of writing status end ticks through WriteStatusTick relative
    // to tick.
    for (int i = 0; i < playerCount; i++) players.Add(ReadPlayer(ref at, tick));

    int enemyCount = at.Count(EnemyBytes);
    var enemies = new List<EnemyState>(enemyCount);
    for (int i = 0; i < enemyCount; i++) enemies.Add(ReadEnemy(ref at));

    int hostileCount = at.Count(HostileBytes);
    var hostiles = new List<HostileState>(hostileCount);
    for (int i = 0; i < hostileCount; i++) hostiles.Add(ReadHostile(ref at));

    int deliveryCount = at.Count(EnemyDeliveryBytes);
    var deliveries = new List<EnemyDeliveryState>(deliveryCount);
    var deliveryIds = new HashSet<int>();
    // Enemy deliveries are decoded field by field and checked as they are read, because the checks
    // need tick, nextId and the ids already seen.
    for (int i = 0; i < deliveryCount; i++) {
      var delivery = new EnemyDeliveryState {
        Id = at.Int32(),
        OwnerId = at.Int32(),
        TargetId = at.Int32(),
        ReleaseTick = at.Int32(),
        ArrivalTick = at.Int32(),
        Kind = (EnemyDeliveryKind)at.Int32(),
        Origin = at.Vec(),
        Point = at.Vec(),
        Element = (Element)at.Int32(),
        Amount = at.Scalar(),
        HitMask = at.Int32(),
      };
      // Ids and owners must fall in 1..nextId-1, and ids must be unique. The release tick must be
      // at or before tick, and the arrival tick must be after both tick and the release. HitMask
      // is limited to 0..31 and must be 0 unless the kind is ShieldWave. A ShieldWave needs an
      // element and a target in 0..nextId-1. A Heal needs a target in 1..nextId-1. A Bombardment
      // needs target 0 and element None. For example, with tick 100, one delivery released at 98
      // and arriving at 105 passes, and another arriving at 100 fails.
      if (delivery.Id <= 0 || delivery.Id >= nextId
          || delivery.OwnerId <= 0 || delivery.OwnerId >= nextId
          || !deliveryIds.Add(delivery.Id)
          || delivery.ReleaseTick < 0 || delivery.ReleaseTick > tick
          || delivery.ArrivalTick <= tick || delivery.ArrivalTick <= delivery.ReleaseTick
          || !Enum.IsDefined(typeof(EnemyDeliveryKind), delivery.Kind)
          || !GameEnum<Element>.Values.Contains(delivery.Element)
          || delivery.HitMask < 0 || delivery.HitMask > 31
          || (delivery.Kind != EnemyDeliveryKind.ShieldWave
              ? delivery.HitMask != 0
              : delivery.Element == Element.None
                || delivery.TargetId < 0 || delivery.TargetId >= nextId)
          || delivery.Amount < SimScalar.Zero
          || (delivery.Kind == EnemyDeliveryKind.Heal
              ? delivery.TargetId <= 0 || delivery.TargetId >= nextId
              : delivery.Kind == EnemyDeliveryKind.Bombardment
                && (delivery.TargetId != 0 || delivery.Element != Element.None))) {
        throw new ArgumentOutOfRangeException(nameof(buffer), "invalid enemy delivery");
      }
      deliveries.Add(delivery);
    }

    int pickupCount = at.Count(PickupBytes);
    var pickups = new List<PickupState>(pickupCount);
    for (int i = 0; i < pickupCount; i++) pickups.Add(ReadPickup(ref at));

    int hazardCount = at.Count(HazardBytes);
    var hazards = new List<HazardState>(hazardCount);
    for (int i = 0; i < hazardCount; i++) hazards.Add(ReadHazard(ref at));

    // The next lava and strike ticks come after the hazards, followed by the grate positions and
    // the pending splits.
    int nextLava = at.Int32();
    int nextStrike = at.Int32();
    int grateCount = at.Count(Vec2Size);
    var grates = new List<Vec2>(grateCount);
    for (int i = 0; i < grateCount; i++) grates.Add(at.Vec());
    int splitCount = at.Count(PendingSplitBytes);
    var splits = new List<PendingSplit>(splitCount);
    for (int i = 0; i < splitCount; i++) splits.Add(ReadPendingSplit(ref at));

    // The effigy count also reports an extension flag. When the flag is set, a barrel section
    // follows the effigies. When it is clear, the world gets no barrel spots and a refill tick of
    // 0.
    int effigyCount = at.CountWithExtension(EffigyBytes, out bool keeper);
    var effigies = new List<EffigyState>(effigyCount);
    for (int i = 0; i < effigyCount; i++) effigies.Add(ReadEffigy(ref at));
    var barrelSpots = new List<BarrelSpot>();
    int nextBarrelRefill = keeper ? ReadBarrels(ref at, barrelSpots) : 0;
    // A set barrel flag with zero spots is rejected, so the flag always means at least one spot.
    if (keeper && barrelSpots.Count == 0) {
      throw new ArgumentException("A barrel extension must contain spots");
    }
    // The orbit count is a single byte, and counts above 4 are rejected before any orbit is read.
    int orbitCount = at.Byte();
    if (orbitCount > 4) {
      throw new ArgumentException(
        $"{orbitCount} orbits for at most 4 players");
    }
    var orbits = new List<OrbitState>(orbitCount);
    for (int i = 0; i < orbitCount; i++) orbits.Add(ReadOrbit(ref at));
    // The warden and the boss are each preceded by a presence bool, and an absent one restores as
    // null.
    var warden = at.Bool() ? ReadWarden(ref at) : null;
    var boss = at.Bool() ? ReadBoss(ref at) : null;
    // The effect count carries its own extension flag. When it is set, a recent-burst section
    // follows, and it must hold at least one record.
    int visualCount = at.CountWithExtension(EffectBytes, out bool bursts);
    var visuals = new List<EffectState>(visualCount);
    for (int i = 0; i < visualCount; i++) visuals.Add(ReadEffect(ref at));
    int burstCount = bursts ? at.Count(RecentBurstBytes) : 0;
    if (bursts && burstCount == 0) {
      throw new ArgumentException("A burst extension must contain records");
    }
    var recentBursts = new List<RecentBurst>(burstCount);
    var knownBursters = new HashSet<int>();
    int previousBurstTick = -1;
    // Each burst must have a positive id not seen in an earlier record and an element in 0..2.
    // Radius and damage must be non-negative. The accrual tick must lie within the last three
    // ticks and be no earlier than the previous record's. With tick 200, accrual ticks 197..200
    // pass, and 196 fails because 200-196 is 4. previousBurstTick starts at -1, so the first
    // record always passes the ordering test.
    for (int i = 0; i < burstCount; i++) {
      int bursterId = at.Int32();
      var element = (Element)at.Int32();
      var from = at.Vec();
      var to = at.Vec();
      var radius = at.Scalar();
      var damage = at.Scalar();
      int accrualTick = at.Int32();
      if (bursterId <= 0 || !knownBursters.Add(bursterId) || element < 0 || (int)element > 2
          || radius < SimScalar.Zero || damage < SimScalar.Zero
          || accrualTick < 0 || accrualTick > tick || tick - accrualTick > 3
          || accrualTick < previousBurstTick) {
        throw new ArgumentException("Invalid recent burst record");
      }
      previousBurstTick = accrualTick;
      recentBursts.Add(new RecentBurst(bursterId, element, new Capsule(from, to, radius), damage,
        accrualTick));
    }

    bool inRun = at.Bool();
    // The caller's arena is handed to ReadRun. The run's arena may later be replaced by a
    // regenerated layout.
    RunState? run = inRun ? ReadRun(ref at, arena) : null;
    WaveDirectorState? director = at.Bool() ? ReadDirector(ref at) : null;
    bool inHub = at.Bool();
    HubState? hub = null;
    // The pocket position is always read, so the hub record keeps the same length. It is passed to
    // HubState only when the live flag is set.
    if (inHub) {
      var hubCenter = at.Vec();
      var hubAim = at.Scalar();
      bool hubLive = at.Bool();
      var hubPocket = at.Vec();
      var hubPocketSize = at.Vec();
      hub = new HubState(hubCenter, hubLive ? hubPocket : null, hubPocketSize, hubAim) {
        CountdownEndTick = at.Int32(),
        VotedZone = at.Int32(),
      };
      // A VotedZone of -1 means no vote. Any other value must index one of the hub's zones.
      if (hub.VotedZone != -1
          && (hub.VotedZone < 0 || hub.VotedZone >= hub.Zones.Count)) {
        throw new ArgumentOutOfRangeException(nameof(buffer), hub.VotedZone,
          $"the hub's voted zone is none or one of its {hub.Zones.Count}");
      }
    }

    // sizedShape stays null unless the run is generated. In that case flow becomes a fresh field
    // for the regenerated shape. Otherwise the world's current flow field is used for the cell
    // check.
    RoomShape? sizedShape = null;
    var flow = into.Flow;
    if (run is not null) {
      // The run's own fields are checked before the run is used to regenerate its room.
      RequireRestorableRun(run);
      if (run.Generated) {
        var (generated, shape) = RunSystem.Generate(run);
        // The room must regenerate with the same seed the snapshot recorded, so the restored
        // layout matches the one the snapshot was taken in.
        if (generated.Seed != run.LayoutSeed) {
          throw new ArgumentOutOfRangeException(
            nameof(buffer), run.LayoutSeed,
            $"this build generates room seed {generated.Seed} for that run; the snapshot's was made by another generator");
        }
        // The regenerated layout and its points replace the decoded ones. The door-count check
        // below therefore counts the regenerated arena's doors.
        run.Layout = generated;
        run.Arena = generated.ToPoints();
        // The generated room's open shape is used only outside practice, once the room is cleared
        // and its doors unlocked, when the run opens the seals. Otherwise the shape returned by
        // Generate, sealed where the layout has seals, is used.
        if (run.Practice is null
            && run.Phase == RoomPhase.Cleared
            && !run.DoorsLocked) {
          shape = generated.Shape;
        }
        sizedShape = shape;
        flow = new FlowField(sizedShape);
      }
      RoomHazards.RestoreFrost(run);
      // There must be no more offered rewards than the room has doors. For example, three offers
      // in a room with two doors are rejected.
      if (run.Offer.Count > run.Arena.Doors.Count) {
        throw new ArgumentOutOfRangeException(nameof(buffer),
          run.Offer.Count,
          $"this room has {run.Arena.Doors.Count} door slots");
      }
    }

    // nextId and the random state are checked only now, but still before anything is written to
    // the world.
    if (nextId < 1) throw new ArgumentOutOfRangeException(nameof(buffer), nextId, "ids start at 1");
    if (random == 0) throw new ArgumentOutOfRangeException(nameof(buffer), random, "xorshift is never on state 0");
    // Each seed cell must index the flow field the world will use. That is the regenerated field
    // when the room was rebuilt, and the current one otherwise.
    for (int i = 0; i < cells.Count; i++) {
      if (cells[i] < 0 || cells[i] >= flow.CellCount) {
        throw new ArgumentOutOfRangeException(
          nameof(buffer), cells[i], $"this room's grid has {flow.CellCount} cells");
      }
    }
    for (int i = 0; i < players.Count; i++) RequireCastable(players[i]);
    for (int i = 0; i < enemies.Count; i++) RequireKnownKind(enemies[i].Kind, "an enemy");
    // Each enemy has three heal-target slots. Every value must be below nextId, and a nonzero id
    // may not appear twice. Zeros may repeat, so [5,0,0] and [0,0,0] pass while [5,5,0] is
    // rejected.
    foreach (var enemy in enemies) {
      for (int j = 0; j < 3; j++) {
        if (enemy.HealTargets[j] >= nextId) {
          throw new ArgumentOutOfRangeException(nameof(buffer),
            "unknown heal target id");
        }
        for (int k = 0; k < j; k++) {
          if (enemy.HealTargets[j] != 0
            && enemy.HealTargets[j] == enemy.HealTargets[k]) {
            throw new ArgumentOutOfRangeException(nameof(buffer),
              "duplicate heal target");
          }
        }
      }
    }
    // The AI state is checked only for kinds that have a registered machine. Kinds without one
    // accept any state.
    for (int i = 0; i < enemies.Count; i++) {
      if (AiMachines.Exists(enemies[i].Kind)
        && !AiMachines.For(enemies[i].Kind).Has(enemies[i].Ai.State)) {
        throw new ArgumentOutOfRangeException(
          nameof(buffer), enemies[i].Ai.State.ToString(),
          "an enemy's machine has no such state");
      }
    }
    for (int i = 0; i < hazards.Count; i++) RequireRestorableHazard(hazards[i]);
    if (warden is not null) RequireRestorableWarden(warden);
    if (boss is not null) RequireRestorableBoss(boss);
    // noneIsHonest is false, so a None source is looked up in the catalog rather than accepted
    // outright.
    for (int i = 0; i < visuals.Count; i++) {
      RequireKnownAbility(visuals[i].Source, "an effect's source", false);
    }
    if (director is not null) RequireRestorableDirector(director);
    // Ability sheets are rebuilt from the run's tree once every check has passed. This writes to
    // the decoded run's players, not yet to the world.
    if (run is not null) {
      for (int p = 0; p < run.Players.Count; p++) {
        run.Players[p].Sheet = Builds.Compose(run.Tree, run.Players[p]);
      }
    }

    // Commit phase. From here on the decoded values are copied into the world.
    into.Tick = tick;
    into.RestoreNextId(nextId);
    into.RestoreRandomState(random);
    into.EnemyScale = scale;
    // The room is restored before the next line, which reads into.Flow afresh rather than using
    // the local flow.
    if (sizedShape is not null) into.RestoreRoom(sizedShape, flow);
    into.Flow.RestoreSeeds(flowSeed, cells);
    // Replace clears and refills each world list in place, so the world keeps its own list
    // instances.
    Replace(into.Players, players);
    Replace(into.Enemies, enemies);
    Replace(into.Hostiles, hostiles);
    Replace(into.EnemyDeliveries, deliveries);
    Replace(into.Pickups, pickups);
    Replace(into.Hazards, hazards);
    into.NextLavaTick = nextLava;
    into.NextStrikeTick = nextStrike;
    Replace(into.Grates, grates);
    Replace(into.PendingSplits, splits);
    Replace(into.Effigies, effigies);
    Replace(into.BarrelSpots, barrelSpots);
    into.NextBarrelRefillTick = nextBarrelRefill;
    Replace(into.Orbits, orbits);
    into.RestoreWarden(warden);
    into.RestoreBoss(boss);
    Replace(into.Effects, visuals);
    Replace(into.RecentBursts, recentBursts);
    into.Run = run;
    into.RestoreDirector(director);
    into.RestoreHub(hub);
    consumed = at.Consumed;
  }

  /// <summary>
  /// Returns false, with consumed set to 0, for a null buffer, a negative offset or length, a range
  /// past the buffer's end, or a snapshot that ReadCore rejects. A null world still throws.
  /// </summary>
  public static bool TryRead(
    SimWorld into,
    byte[] buffer,
    int offset,
    int available,
    out int consumed,
    RoomPoints? arena = null
  ) {
    consumed = 0;
    if (into is null) throw new ArgumentNullException(nameof(into));
    if (buffer is null || offset < 0 || available < 0) return false;
    // The check is written as a subtraction so it cannot overflow as offset + available could.
    // With Length 100, offset 90 and available 20, 90 > 80, so the call returns false.
    if (offset > buffer.Length - available) return false;
    try {
      ReadCore(into, buffer, offset, available, arena, out consumed);
    } catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException) {
      consumed = 0;
      return false;
    }
    return true;
  }

  /// <summary>
  /// ChannelSlot must be 0..3 even when no channel is active. Each slot must be None or a catalog
  /// ability. A nonzero channel effect requires that its slot holds an ability.
  /// </summary>
  private static void RequireCastable(PlayerState player) {
    if (player.ChannelSlot < 0 || player.ChannelSlot >= 4) {
      throw new ArgumentOutOfRangeException(nameof(player), player.ChannelSlot,
        "a channel slot is one of the 4 slots");
    }
    AbilityDef def = default;
    for (int i = 0; i < 4; i++) {
      if (player.Slots[i] != AbilityId.None && !AbilityCatalog.TryGet(player.Slots[i], out def)) {
        throw new ArgumentOutOfRangeException(nameof(player), (int)player.Slots[i],
          $"slot {i} names no ability in the catalog");
      }
    }
    if (player.ChannelEffectId != 0 && player.Slots[player.ChannelSlot] == AbilityId.None) {
      throw new ArgumentOutOfRangeException(nameof(player), player.ChannelSlot,
        "a player cannot be channelling an empty slot");
    }
  }

  /// <summary>
  /// The kind must be a known HazardKind, and RiftEruption is always rejected. An OrbitalDrop must
  /// name a catalog enemy. A lava patch may go live on the same tick it ends, but not after.
  /// </summary>
  private static void RequireRestorableHazard(HazardState h) {
    if (!GameEnum<HazardKind>.Values.Contains(h.Kind)) {
      throw new ArgumentOutOfRangeException(nameof(h), (int)h.Kind, "a hazard names no HazardKind");
    }
    if (h.Kind == HazardKind.RiftEruption) {
      throw new ArgumentOutOfRangeException(nameof(h), (int)h.Kind,
        "a RiftEruption is unused since 0.15.0's hazard pairs");
    }
    if (h.Kind == HazardKind.OrbitalDrop) RequireKnownKind(h.DropEnemy, "Orbital Drop");
    if (h.Kind == HazardKind.Lava && h.LiveTick > h.EndTick) {
      throw new ArgumentOutOfRangeException(nameof(h), h.EndTick,
        $"a lava patch ends before it rises at {h.LiveTick}");
    }
  }

  /// <summary>
  /// Scans the enemy catalog linearly and returns on the first entry whose kind matches.
  /// </summary>
  private static void RequireKnownKind(EnemyKind kind, string what) {
    for (int i = 0; i < EnemyCatalog.All.Count; i++) {
      if (EnemyCatalog.All[i].Kind == kind) return;
    }
    throw new ArgumentOutOfRangeException(nameof(kind), (int)kind,
      what + " names no enemy in the catalog");
  }

  /// <summary>
  /// When noneIsHonest is true, None is accepted without a lookup. When it is false, None must be
  /// found in the catalog like any other id.
  /// </summary>
  private static void RequireKnownAbility(AbilityId ability, string what, bool noneIsHonest) {
    if (ability == AbilityId.None && noneIsHonest) return;
    AbilityDef def = default;
    if (AbilityCatalog.TryGet(ability, out def)) return;
    throw new ArgumentOutOfRangeException(nameof(ability), (int)ability,
      what + " names no ability in the catalog");
  }

  /// <summary>
  /// RelicId.None is always accepted, because it means an empty slot or entry.
  /// </summary>
  private static void RequireKnownRelic(RelicId relic, string what) {
    if (relic == RelicId.None) return;
    for (int i = 0; i < RelicCatalog.All.Count; i++) {
      if (RelicCatalog.All[i].Id == relic) return;
    }
    throw new ArgumentOutOfRangeException(nameof(relic), (int)relic,
      what + " names no relic in the catalog");
  }

  /// <summary>
  /// Checks the run's position, door offer and vote. Then, for each player, it checks the class,
  /// spellbook, held slots, equipment, relic offers and revive and status counters. Last come the
  /// practice-room fields, when present.
  /// </summary>
  private static void RequireRestorableRun(RunState run) {
    if (run.Floor < 1) {
      throw new ArgumentOutOfRangeException(nameof(run), run.Floor, "a run starts on floor 1");
    }
    if (run.Room < 1 || run.Room > 6) {
      throw new ArgumentOutOfRangeException(nameof(run), run.Room, "a floor has rooms 1 to 6");
    }
    if (run.Offer.Count > 3) {
      throw new ArgumentOutOfRangeException(nameof(run), run.Offer.Count, "a room opens at most 3 doors");
    }
    if (run.VotedDoor != -1
        && (run.VotedDoor < 0 || run.VotedDoor >= run.Offer.Count)) {
      throw new ArgumentOutOfRangeException(nameof(run), run.VotedDoor,
        $"the voted door is none or one of the {run.Offer.Count} on offer");
    }
    RequireKnownReward(run.Current, "the current room's reward");
    for (int i = 0; i < run.Offer.Count; i++) RequireKnownReward(run.Offer[i], "a door's reward");
    for (int p = 0; p < run.Players.Count; p++) {
      var player = run.Players[p];
      bool knownClass = false;
      for (int i = 0; i < ClassCatalog.All.Count && !knownClass; i++) {
        if (ClassCatalog.All[i].Id == player.Class) knownClass = true;
      }
      if (!knownClass) {
        throw new ArgumentOutOfRangeException(nameof(run), (int)player.Class,
          "a run player's class names no class in the catalog");
      }
      for (int i = 0; i < player.Spellbook.Count; i++) {
        RequireKnownAbility(player.Spellbook[i], "a spellbook entry", true);
      }
      for (int i = 0; i < player.HeldSlots.Length; i++) {
        RequireKnownAbility(player.HeldSlots[i], "a held slot", true);
      }
      // Equipped and Tiers are read at the same index. An empty slot must have tier 0. A relic
      // must sit at the index equal to its catalog Slot and have a tier of 1..3. For example, a
      // relic whose catalog slot is 2, stored at index 1, is rejected.
      for (int slot = 0; slot < player.Equipped.Length; slot++) {
        var relic = player.Equipped[slot];
        int tier = player.Tiers[slot];
        RequireKnownRelic(relic, "an equipped item");
        if (relic == RelicId.None) {
          if (tier != 0) {
            throw new ArgumentOutOfRangeException(nameof(run), tier, "an empty equipment slot has tier 0");
          }
        } else {
          // RelicCatalog.Get is reached only after RequireKnownRelic has accepted a relic that is
          // not None.
          if ((int)RelicCatalog.Get(relic).Slot != slot) {
            throw new ArgumentOutOfRangeException(nameof(run), (int)relic,
              "an equipped item sits in the slot it belongs to");
          }
          if (tier < 1 || tier > 3) {
            throw new ArgumentOutOfRangeException(nameof(run), tier, "an equipped item's tier is 1 to 3");
          }
        }
      }
      for (int i = 0; i < player.RelicOffers.Count; i++) {
        RequireKnownRelic(player.RelicOffers[i], "a relic offer");
      }
      for (int i = 0; i < player.OfferedRelics.Count; i++) {
        RequireKnownRelic(player.OfferedRelics[i], "an offered relic");
      }
      if (player.FortifyPercent < 0) {
        throw new ArgumentOutOfRangeException(nameof(run), player.FortifyPercent,
          "a Fortify percent is never negative");
      }
      if (player.ReviverId < 0 || player.ReviverId > 4) {
        throw new ArgumentOutOfRangeException(nameof(run), player.ReviverId,
          "a reviver is none or a player id up to 4");
      }
      if (player.ReviveTicks < 0) {
        throw new ArgumentOutOfRangeException(nameof(run), player.ReviveTicks,
          "a revive counter is never negative");
      }
      if (player.ImmuneEndTick < 0) {
        throw new ArgumentOutOfRangeException(nameof(run), player.ImmuneEndTick,
          "a revive shield tick is never negative");
      }
      for (int i = 0; i < player.RingEnteredTick.Length; i++) {
        if (player.RingEnteredTick[i] < 0) {
          throw new ArgumentOutOfRangeException(nameof(run), player.RingEnteredTick[i],
            "a ring-entered tick is never negative");
        }
      }
    }
    // Each pending practice spawn must be a kind the practice rules can spawn, with a defined
    // modifier. The practice floor must be 1..30, the round-robin index non-negative, and the
    // dummies at most 3.
    if (run.Practice is not null) {
      foreach (var spawn in run.Practice.Pending) {
        if (!PracticeRules.Spawnable(spawn.Kind)) {
          throw new ArgumentOutOfRangeException(nameof(run), (int)spawn.Kind,
            "a practice spawn names a kind the shrine never spawns");
        }
        if (!Enum.IsDefined(typeof(EnemyModifier), spawn.Modifier)) {
          throw new ArgumentOutOfRangeException(nameof(run), (int)spawn.Modifier,
            "a practice spawn's modifier names no EnemyModifier");
        }
      }
      if (run.Practice.Floor < 1 || run.Practice.Floor > 30) {
        throw new ArgumentOutOfRangeException(nameof(run), run.Practice.Floor, "a practice floor is 1..30");
      }
      if (run.Practice.NextPoint < 0) {
        throw new ArgumentOutOfRangeException(nameof(run), run.Practice.NextPoint,
          "the spawn round-robin index is never negative");
      }
      if (run.Practice.Dummies.Count > 3) {
        throw new ArgumentOutOfRangeException(nameof(run), run.Practice.Dummies.Count,
          "a practice room has 3 dummies");
      }
    }
  }

  private static void RequireKnownReward(RoomSpec spec, string what) {
    if (!Enum.IsDefined(typeof(RoomReward), spec.Reward)) {
      throw new ArgumentOutOfRangeException(nameof(spec), (int)spec.Reward, what + " names no RoomReward");
    }
  }

  /// <summary>
  /// A single zero budget means the wave count comes from the budget for the director's room and
  /// floor. Otherwise there is one wave per budget entry. With Budgets [4,6,8] there are 3 waves,
  /// so Wave may be -1..2 and a Wave of 3 is rejected.
  /// </summary>
  private static void RequireRestorableDirector(WaveDirectorState director) {
    if (director.Budgets.Length < 1) {
      throw new ArgumentOutOfRangeException(nameof(director), 0, "a room runs at least one wave");
    }
    int waves = director.Budgets.Length == 1 && director.Budgets[0] == 0
      ? WaveDirector.WaveCountFor(WaveDirector.Budget(director.Room, director.Floor))
      : director.Budgets.Length;
    if (director.Wave < -1 || director.Wave >= waves) {
      throw new ArgumentOutOfRangeException(nameof(director), director.Wave,
        $"a wave is -1 to {waves - 1}");
    }
    // Math.Max keeps the bound at least 1, so NextPoint 0 is still accepted when a room has no
    // spawn points.
    if (director.NextPoint < 0 || director.NextPoint >= Math.Max(1, director.SpawnPoints.Length)) {
      throw new ArgumentOutOfRangeException(nameof(director), director.NextPoint,
        $"this room has {director.SpawnPoints.Length} spawn points");
    }
    for (int i = 0; i < director.Elites.Length; i++) {
      RequireKnownKind(director.Elites[i].Kind, "an elite order");
    }
    for (int i = 0; i < director.ToWarn.Length; i++) {
      RequireKnownKind(director.ToWarn[i].Kind, "a queued order");
    }
    for (int i = 0; i < director.Pending.Length; i++) {
      RequireKnownKind(director.Pending[i].Order.Kind, "a warned order");
    }
  }

  private static void Replace<T>(List<T> target, List<T> restored) {
    target.Clear();
    target.AddRange(restored);
  }

  /// <summary>
  /// Writes one player record, and the field order is the wire layout. ReadPlayer decodes it
  /// through ReadPlayerInto, so reordering a write here changes what that reader must consume.
  /// </summary>
  private static void WritePlayer(
      byte[] buffer, ref int offset, PlayerState p, int tick,
      bool absoluteStatuses = false) {
    WriteInt32(buffer, ref offset, p.Id);
    WriteVec2(buffer, ref offset, p.Position);
    WriteVec2(buffer, ref offset, p.AimPoint);
    WriteVec2(buffer, ref offset, p.Facing);
    WriteScalar(buffer, ref offset, p.Health);
    WriteScalar(buffer, ref offset, p.MaxHealth);
    for (int i = 0; i < 4; i++) WriteInt32(buffer, ref offset, (int)p.Slots[i]);
    for (int i = 0; i < 4; i++) WriteInt32(buffer, ref offset, p.CooldownReadyTick[i]);
    WriteInt32(buffer, ref offset, p.DashCharges);
    WriteInt32(buffer, ref offset, p.DashRechargeTicks);
    WriteInt32(buffer, ref offset, p.DashEndTick);
    WriteInt32(buffer, ref offset, p.InvulnerableEndTick);
    WriteVec2(buffer, ref offset, p.DashDirection);
    WriteInt32(buffer, ref offset, p.ChannelEffectId);
    WriteInt32(buffer, ref offset, p.ChannelSlot);
    WriteScalar(buffer, ref offset, p.UltimateCooldown);
    WriteInt32(buffer, ref offset, p.TempestEndTick);
    WriteInt32(buffer, ref offset, p.TempestNextTick);
    WriteInt32(buffer, ref offset, p.EchoTick);
    WriteInt32(buffer, ref offset, p.RootedUntilTick);
    WriteVec2(buffer, ref offset, p.DashStart);
    WriteInt32(buffer, ref offset, p.HubClass);
    WriteBool(buffer, ref offset, p.Ready);
    WriteBool(buffer, ref offset, p.EmberPending);
    WriteInt32(buffer, ref offset, (int)p.PreviousHeld);
    WriteInt32(buffer, ref offset, p.ChillEndTick);
    WriteInt32(buffer, ref offset, p.ShockedEndTick);
    WriteScalar(buffer, ref offset, p.BurnStored);
    WriteInt32(buffer, ref offset, p.BurnTicksLeft);
    WriteInt32(buffer, ref offset, p.BurnNextTick);
    WriteVec2(buffer, ref offset, p.PushVelocity);
    WriteInt32(buffer, ref offset, p.EchoLeft);
    WriteScalar(buffer, ref offset, p.Ward);
    WriteScalar(buffer, ref offset, p.RegainPool);
    WriteInt32(buffer, ref offset, p.RegainTicksLeft);
    WriteInt32(buffer, ref offset, p.RallyEndTick);
    WriteScalar(buffer, ref offset, p.RallySpeed);
    WriteScalar(buffer, ref offset, p.RallyDamage);
    WriteInt32(buffer, ref offset, p.FrostShellReadyTick);
    WriteInt32(buffer, ref offset, p.VeilRefundReadyTick);
    WriteInt32(buffer, ref offset, (int)p.ResetWaitsForPress);
    // By default the blind, brittle and volatile end ticks go through WriteStatusTick relative to
    // tick. absoluteStatuses writes the raw tick values instead.
    if (absoluteStatuses) WriteInt32(buffer, ref offset, p.BlindEndTick);
    else WriteStatusTick(buffer, ref offset, p.BlindEndTick, tick);
    if (absoluteStatuses) WriteInt32(buffer, ref offset, p.BrittleEndTick);
    else WriteStatusTick(buffer, ref offset, p.BrittleEndTick, tick);
    if (absoluteStatuses) WriteInt32(buffer, ref offset, p.VolatileEndTick);
    else WriteStatusTick(buffer, ref offset, p.VolatileEndTick, tick);
    WriteScalar(buffer, ref offset, p.VolatileDamage);
    buffer[offset++] = p.DodgedSourceKey;
    WriteInt32(buffer, ref offset, p.TempestTargetId);
    WriteInt32(buffer, ref offset, p.TempestStreak);
    WriteInt32(buffer, ref offset, p.FrostwindCooldownRemainders);
    // The flag byte holds DashDodged in bit 0 and whether UnyieldingEndTick is nonzero in bit 1.
    // The Unyielding tick follows only when bit 1 is set, so the record is 4 bytes longer in that
    // case. For example, a dodged dash with Unyielding 0 writes 1 and nothing after it, and
    // Unyielding 340 writes 3 followed by 340.
    buffer[offset++] = (byte)((p.DashDodged ? 1 : 0)
      | (p.UnyieldingEndTick != 0 ? 2 : 0));
    if (p.UnyieldingEndTick != 0) WriteInt32(buffer, ref offset, p.UnyieldingEndTick);
  }

  /// <summary>
  /// Decodes into a fresh PlayerState, passing false to ReadPlayerInto to match WritePlayer's
  /// default relative status ticks.
  /// </summary>
  private static PlayerState ReadPlayer(ref Cursor at, int tick) {
    var player = new PlayerState();
    ReadPlayerInto(ref at, player, tick, false);
    return player;
  }
}
