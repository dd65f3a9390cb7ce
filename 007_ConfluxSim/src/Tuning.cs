/*
 * Holds the game's balance numbers as compile-time constants, static readonly SimScalar values and
 * small lookup tables, plus a few helpers that turn them into ticks, percentages and per-floor or
 * per-tier values. Durations are kept in seconds and become whole simulation ticks through Ticks
 * at TicksPerSecond. Integer shares go through Percent's round-half-up division. The two Tier
 * overloads read lists as 1-based, so tier 0 gives zero. Static readonly fields are set in textual
 * order when the class is first touched, so derived fields such as WardenReach depend on their
 * inputs sitting above them. ReviveTicksFor is the one helper that reads live state: the world's
 * player count and a member's build sheet.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Conflux.Sim;

// Every balance number of the game: cooldowns, radii, arcs, charges per room, prices.
public static class Tuning
{
  /// <summary>
  /// Array.AsReadOnly wraps the array it is given without copying it. Every call in this class
  /// passes separate arguments, so the compiler builds a fresh params array for each call and no
  /// other reference to that array exists. The returned collection therefore cannot be changed from
  /// outside, unlike the plain int[] and SimScalar[] fields further down.
  /// </summary>
  static ReadOnlyCollection<T> Table<T>(params T[] values) => Array.AsReadOnly<T>(values);

  // ===== The run =====
  public const int MaxPlayers = 4;
  /// <summary>
  /// Ticks scales seconds by this factor, so 2 seconds becomes 60 ticks and 0.5 seconds becomes 15.
  /// Every SimScalar duration converted through Ticks shifts with this value.
  /// </summary>
  public const int TicksPerSecond = 30;
  /// <summary>
  /// This is the largest value an int can hold, so no tick count stored in an int can exceed it.
  /// </summary>
  public const int PermanentInvulnerableTick = int.MaxValue;
  public const int DashCharges = 2;
  public const int FlowRefreshTicks = 5;
  /// <summary>
  /// The four budget numbers are plain inputs. No formula in this class combines them, so their
  /// relation to one another is set wherever they are read.
  /// </summary>
  public const int RoomBudgetBase = 8;
  public const int WaveCountBaseBudget = 12;
  public const int RoomBudgetPerRoom = 4;
  public const int RoomBudgetPerFloor = 24;
  /// <summary>
  /// EliteWeightPercent combines these three values: 50 on floor 1, plus 25 for each further floor,
  /// capped at 250.
  /// </summary>
  public const int EliteWeightPercentFloor1 = 50;
  public const int EliteWeightPercentPerFloor = 25;
  public const int EliteWeightPercentMax = 250;
  /// <summary>
  /// ElementalElitePercent reads these two values: 5 points per floor past the first, clamped to
  /// the range 0 to 50.
  /// </summary>
  public const int ElementalElitePercentPerFloor = 5;
  public const int ElementalElitePercentMax = 50;
  public const int OrbitalDropBaseDamage = 20;
  public const int OrbitalDropPercentPerTier = 20;
  public const int MaxSpawnsPerTick = 4;
  public const int ShockTargets = 3;
  public const int ConductionShockTargets = 5;
  public const int ArcChainCount = 2;
  public const int ScatterCount = 3;
  public const int PyroblastEvery = 4;
  public const int WideArcChains = 3;
  /// <summary>
  /// ServiceAfter names rooms 3, 5 and 6. With six rooms to a floor, room 6 is the last one.
  /// </summary>
  public const int RoomsPerFloor = 6;
  public const int StartingPoints = 0;
  public const int UltimateChargePerPrice = 5;
  public const int SmallRunnerCharge = 2;
  /// <summary>
  /// These are plain numbers. The experience curve that uses them is not computed here, so any
  /// change takes effect only where they are read.
  /// </summary>
  public const int LevelXpBase = 100;
  public const int LevelXpSquareDivisor = 32;
  public const int GoldMin = 1;
  public const int GoldMax = 3;
  public const int EliteGold = 15;
  public const int PayXpPerRoom = 100;
  public const int PayGoldPerRoom = 100;
  public const int RoomGenTries = 8;
  /// <summary>
  /// The min and max equal the target minus and plus the tolerance (225 − 4 = 221, 225 + 4 = 229).
  /// They are written as separate literals, so changing the target or the tolerance does not move
  /// them, and RoomAreaLargeMinCells holds its own copy of 221.
  /// </summary>
  public const int RoomAreaTargetCells = 225;
  public const int RoomAreaToleranceCells = 4;
  public const int RoomAreaMinCells = 221;
  public const int RoomAreaMaxCells = 229;
  public const int RoomAreaLargeMinCells = 221;
  /// <summary>
  /// The four room-shape weights sum to 9. An arena's share is 3 of 9, and each of the other shapes
  /// holds 2 of 9, when they are drawn in proportion to weight.
  /// </summary>
  public const int ArenaWeight = 3;
  public const int LongHallWeight = 2;
  public const int LShapeWeight = 2;
  public const int CrossWeight = 2;
  public const int MaxDoors = 3;
  public const int DoorSlotCells = 3;
  public const int DoorSpacingCells = 4;
  public const int RoomGenEnemySpawns = 8;
  public const int RoomGenMinEnemySpawns = 4;
  public const int CrossArmMin = 7;
  public const int CrossArmMax = 9;
  public const int CrossArmWidest = 10;
  public const int CrossArmMinLength = 3;
  public const int StampZoneCells = 4;
  public const int StampClearCells = 2;
  public const int StampWallClearCells = 1;
  public const int StampStampClearCells = 1;
  public const int StampLineLane = 2;
  public const int StampMin = 6;
  public const int StampMax = 12;
  public const int StampRerollFloor = 3;
  public const int StampStoneFloor = 1;
  public const int StampZonePasses = 3;
  public const int StampCoverPercent = 10;
  public const int KitingRadiusCells = 4;
  /// <summary>
  /// StampWeight returns these numbers for their stamp kinds. Because PillarPairWeight,
  /// RubbleWeight and LargeLongWeight are 0, StampWeight returns 0 for those three kinds in every
  /// theme. Large and WallShelf return their weight only in the default theme.
  /// </summary>
  public const int PillarWeight = 48;
  public const int PillarPairWeight = 0;
  public const int LowWallWeight = 14;
  public const int RubbleWeight = 0;
  public const int DaisWeight = 6;
  public const int PropWeight = 22;
  public const int PropLineWeight = 7;
  public const int LargeWeight = 2;
  public const int LargeLongWeight = 0;
  public const int WallShelfWeight = 4;
  public const int StampPillarClearCells = 2;
  public const int PropWallClearCells = 0;
  public const int PropSpacingCells = 3;
  public const int PropLargeSpanCells = 5;
  public const int PropBalanceFrom = 3;
  public const int ServiceCellsWide = 3;
  public const int ServiceCellsDeep = 1;
  public const int DoorRedraws = 4;
  /// <summary>
  /// ModifierMaxTier is 5, the same count as the five-entry modifier tables further down, such as
  /// VolatileDeadFuse, BroodChildren and EnrageCutPercent. Read through Tier, tiers 1 to 5 land on
  /// indices 0 to 4.
  /// </summary>
  public const int ModifierKinds = 12;
  public const int ModifierMaxCount = 5;
  public const int ModifierMaxTier = 5;
  public const int ModifierBudgetRoomsPerStep = 3;
  /// <summary>
  /// GrateMin and GrateCells are plain counts. GrateSharePercent below holds the per-tier share
  /// figures.
  /// </summary>
  public const int GrateMin = 2;
  public const int GrateCells = 2;
  public const int GrateBiasCap = 16;
  public const int FrostClusterCells = 32;
  public const int FrostStretchMax = 220;
  public const int FrostLobesMax = 1;
  public const int FrostWobble = 150;
  public const int FrostNoise = 50;
  /// <summary>
  /// ItemUpgradePrices below holds further prices as a two-entry table, separate from this flat
  /// price.
  /// </summary>
  public const int ItemPrice = 400;
  public const int RerollPrice = 100;
  public const int ItemOffers = 3;
  public const int PracticeRoomSeed = 1041;
  public const int PracticeRoomTries = 256;
  public const RoomTheme PracticeTheme = RoomTheme.Library;
  public const int PracticePoints = 1;
  public const int PracticeDummies = 3;
  public const int PracticePortalDoor = 0;
  public const int PracticeMaxFloor = 30;
  /// <summary>
  /// There are 30 buckets of 3 ticks each, covering 90 ticks, which is 3 seconds at TicksPerSecond.
  /// </summary>
  public const int DummyMeterBucketTicks = 3;
  public const int DummyMeterBuckets = 30;
  public const int LifelineRange = 10;
  public const int CinderOrbs = 3;
  public const int UltimateTicks = 6;
  /// <summary>
  /// GreatForgingForkLevels is 2, the same count as the two entries in GreatForgingForkFractions.
  /// </summary>
  public const int GreatForgingTrunks = 10;
  public const int GreatForgingSegmentCap = 240;
  public const int GreatForgingForkLevels = 2;
  public const int LichFrostCap = 1024;
  /// <summary>
  /// There are 20 samples spaced 3 ticks apart, covering 60 ticks, which is 2 seconds at 30 ticks
  /// per second.
  /// </summary>
  public const int LichTraceSampleTicks = 3;
  public const int LichTraceSamples = 20;
  public const int LichWebRetries = 8;
  public const int HoundSquallStrikes = 10;
  public const int GravePillarCells = 3;
  public const int GravePillarCount = 6;
  /// <summary>
  /// The enter and leave percentages differ: 35 and 50. Code that compares against both gets a
  /// 15-point band where the state does not switch back and forth.
  /// </summary>
  public const int CalloutOrderTicks = 120;
  public const int CalloutCautionEnterPercent = 35;
  public const int CalloutCautionLeavePercent = 50;
  /// <summary>
  /// The three card weights are 4, 3 and 2, summing to 9. When they are drawn in proportion, a new
  /// ability wins 4 times in 9.
  /// </summary>
  public const int CardWeightNewAbility = 4;
  public const int CardWeightNewFacet = 3;
  public const int CardWeightTierUp = 2;
  /// <summary>
  /// FacetMaxTier is 3, the same count as the three-entry ByTier lists at the end of the class.
  /// Read through Tier, facet tiers 1 to 3 land on indices 0 to 2.
  /// </summary>
  public const int FacetMaxTier = 3;
  public const int FacetsPerAbility = 2;
  public const int MaxAbilities = 3;
  /// <summary>
  /// The result is multiplied by TicksPerSecond, rounded once with midpoint values moving away from
  /// zero, and then cast to int. For example, 0.5 s gives 15 ticks, and a product of 1.5 gives 2
  /// ticks. A product of −1.5 gives −2 ticks, not −1, because of the away-from-zero rule.
  /// </summary>
  public static int Ticks(SimScalar seconds) => (int)SimMath.Round(seconds * (SimScalar)TicksPerSecond, MidpointRounding.AwayFromZero);

  /// <summary>
  /// Floor 1 gives 50. Floor 3 gives 50 + 25·2 = 100. Floor 9 reaches exactly 250, and floor 10
  /// would give 275 but is cut back to 250 by Min. Only an upper bound applies, so floor 0 gives 25
  /// and floor −2 gives −25.
  /// </summary>
  public static int EliteWeightPercent(int floor)
    => SimMath.Min(EliteWeightPercentMax, EliteWeightPercentFloor1 + EliteWeightPercentPerFloor * (floor - 1));

  /// <summary>
  /// Floor 1 gives 0. Floor 4 gives 15. Floor 11 reaches the cap of 50, and any higher floor stays
  /// at 50. Clamp also sets a lower bound, so floor 0 and below give 0 instead of going negative.
  /// </summary>
  public static int ElementalElitePercent(int floor)
    => SimMath.Clamp(ElementalElitePercentPerFloor * (floor - 1), 0, ElementalElitePercentMax);

  // Large stamps and wall shelves only stand in the default theme.
  public static int StampWeight(StampKind kind, RoomTheme theme) => kind switch
  {
    StampKind.Pillar => PillarWeight,
    StampKind.PillarPair => PillarPairWeight,
    StampKind.LowWall => LowWallWeight,
    StampKind.Rubble => RubbleWeight,
    StampKind.Dais => DaisWeight,
    StampKind.Prop => PropWeight,
    StampKind.PropLine => PropLineWeight,
    StampKind.Large => theme == default(RoomTheme) ? LargeWeight : 0,
    StampKind.LargeLong => LargeLongWeight,
    StampKind.WallShelf => theme == default(RoomTheme) ? WallShelfWeight : 0,
    _ => 0,
  };

  /// <summary>
  /// Rooms 3 and 6 give Rest and room 5 gives Shop. Every other number gives Combat, including 1, 2
  /// and 4, zero, negatives and anything past RoomsPerFloor.
  /// </summary>
  public static RoomType ServiceAfter(int room) => room switch
  {
    3 or 6 => RoomType.Rest,
    5 => RoomType.Shop,
    _ => RoomType.Combat,
  };

  /// <summary>
  /// Tier is 1-based: tier 1 reads index 0, and tier 0 or any negative tier returns zero without
  /// touching the list. A tier larger than the list's Count throws an out-of-range exception. For
  /// example, a tier of 4 against a three-entry table throws.
  /// </summary>
  public static SimScalar Tier(IReadOnlyList<SimScalar> table, int tier)
    => tier > 0 ? table[tier - 1] : SimScalar.Zero;

  /// <summary>
  /// This integer twin follows the same rule. For example, Tier(BroodChildren, 3) is 3,
  /// Tier(BroodChildren, 0) is 0, and Tier(ItemUpgradePrices, 3) throws because that table has only
  /// two entries.
  /// </summary>
  public static int Tier(IReadOnlyList<int> table, int tier)
    => tier > 0 ? table[tier - 1] : 0;

  /// <summary>
  /// Adding 50 before dividing by 100 rounds half up for non-negative input. Percent(15, 10) gives
  /// (150 + 50) / 100 = 2, and Percent(14, 10) gives 190 / 100 = 1. Integer division truncates
  /// toward zero, so negative input rounds differently: Percent(−15, 10) gives −100 / 100 = −1. The
  /// product value·percent has no overflow check.
  /// </summary>
  public static int Percent(int value, int percent) => (value * percent + 50) / 100;

  /// <summary>
  /// The player count is clamped to the range 2 to 4, then one is added. One player gives 3 s, two
  /// give 3 s, three give 4 s, and four or more give 5 s.
  /// </summary>
  public static SimScalar RevivePickupSeconds(int players)
    => (SimScalar)SimMath.Clamp(players, 2, 4) + SimScalar.One;

  /// <summary>
  /// This combines RevivePickupSeconds with the Unyielding rule and converts the result to ticks.
  /// For example, three players with no Unyielding give 4 s, which is 120 ticks.
  /// </summary>
  public static int ReviveTicksFor(SimWorld world, RunPlayer member)
  {
    // The count comes from world.Players, so every player in that list affects the time before the
    // clamp in RevivePickupSeconds applies.
    SimScalar seconds = RevivePickupSeconds(world.Players.Count);
    // A null member skips the build lookup and keeps the base time. Otherwise, the player's build
    // sheet is fetched by PlayerId, and holding RuleId.Unyielding scales the seconds by
    // UnyieldingReviveMore.
    if (member != null && Builds.SheetFor(world, member.PlayerId).Has(RuleId.Unyielding))
      seconds *= UnyieldingReviveMore;
    // Rounding to ticks happens once, after the multiplier is applied, so the scale acts on exact
    // seconds and not on an already rounded tick count.
    return Ticks(seconds);
  }

  /// <summary>
  /// This is the sum of the two Winter phases plus BossLadder's floor-dependent ultimate wind-up.
  /// Only that last term changes with the floor.
  /// </summary>
  public static SimScalar AbsoluteWinterWindUpSeconds(int floor)
    => WinterOutSeconds + WinterInSeconds + BossLadder.UltimateWindUp(floor);

  /// <summary>
  /// Many values from here on are built with SimScalar.FromRaw from a raw literal rather than a
  /// cast, so their size cannot be read from the digits. Equal literals do give equal values.
  /// InteractRange, DoorZoneHalfWidth and DoorZoneBack share one literal, for example, and editing
  /// one leaves the others as they were.
  /// </summary>
  public static readonly SimScalar InteractRange = SimScalar.FromRaw(6442450944);
  /// <summary>
  /// With Ticks this countdown is 90 ticks.
  /// </summary>
  public static readonly SimScalar VoteCountdownSeconds = (SimScalar)3;
  public static readonly SimScalar PortalZoneHalfWidth = SimScalar.FromRaw(7516192768);
  public static readonly SimScalar PortalZoneNear = SimScalar.FromRaw(858993472);
  public static readonly SimScalar PortalZoneFar = SimScalar.FromRaw(12240656384);
  public static readonly SimScalar PracticeZoneDeeper = SimScalar.FromRaw(3221225472);
  public static readonly SimScalar PracticeHubHalfWidth = SimScalar.FromRaw(3650722202);
  public static readonly SimScalar PracticeHubHalfDepth = SimScalar.FromRaw(3865470566);
  /// <summary>
  /// TickSeconds is its own raw literal and is not derived from TicksPerSecond, so changing that
  /// constant does not update this value.
  /// </summary>
  public static readonly SimScalar TickSeconds = SimScalar.FromRaw(143165584);
  /// <summary>
  /// AreaTickInterval shares its raw literal with BurnTickInterval, DeepeningColdPerSecond,
  /// TempestInterval, UltimateTickSeconds, LichTornadoHitSeconds and BossChillShare. Each is a
  /// separate field, so editing one does not change the others.
  /// </summary>
  public static readonly SimScalar AreaTickInterval = SimScalar.FromRaw(1431655808);

  // ===== The player =====
  public static readonly SimScalar PlayerRadius = SimScalar.Half;
  public static readonly SimScalar PlayerSpeed = (SimScalar)7;
  public static readonly SimScalar PlayerHealth = (SimScalar)100;
  /// <summary>
  /// DashDuration and DashInvulnerable use the same raw literal, so today they are equal. Changing
  /// only one makes them differ.
  /// </summary>
  public static readonly SimScalar DashDuration = SimScalar.FromRaw(858993472);
  public static readonly SimScalar DashInvulnerable = SimScalar.FromRaw(858993472);
  /// <summary>
  /// Through Ticks, the 5-second recharge is 150 ticks.
  /// </summary>
  public static readonly SimScalar DashRecharge = (SimScalar)5;
  public static readonly SimScalar DashSpeed = (SimScalar)18;
  public static readonly SimScalar CastRange = (SimScalar)16;
  public static readonly SimScalar BasicReach = (SimScalar)24;
  public static readonly SimScalar PlayerShoveStandingShare = SimScalar.FromRaw(858993472);
  public static readonly SimScalar PlayerSpawnSpacing = SimScalar.FromRaw(13743895552);
  public static readonly SimScalar UltimateChargeNeeded = (SimScalar)300;
  public static readonly SimScalar KnockbackDecay = (SimScalar)10;
  public static readonly SimScalar EnemyVisionRange = (SimScalar)40;
  /// <summary>
  /// WardFraction shares its raw literal with ChargeLockTime and FlowWallClearance, and each can be
  /// changed on its own.
  /// </summary>
  public static readonly SimScalar WardFraction = SimScalar.FromRaw(1288490240);
  public static readonly SimScalar LungeLength = SimScalar.FromRaw(10737418240);
  public static readonly SimScalar LungeWidth = SimScalar.FromRaw(3865470464);
  public static readonly SimScalar LungeSeconds = SimScalar.FromRaw(429496736);
  public static readonly SimScalar LungeSpeed = (SimScalar)25;
  public static readonly SimScalar SlamRadius = (SimScalar)3;
  public static readonly SimScalar SwingReach = (SimScalar)2;
  public static readonly SimScalar SwingHalfArcCos = SimScalar.Half;
  public static readonly SimScalar SwingHalfArcSin = SimScalar.FromRaw(3719550720);
  public static readonly SimScalar ShotRadius = SimScalar.FromRaw(1073741824);
  public static readonly SimScalar ShotRange = (SimScalar)16;
  public static readonly SimScalar ShotSpeed = (SimScalar)14;
  public static readonly SimScalar SpitterFarRange = (SimScalar)12;
  public static readonly SimScalar SpitterNearRange = (SimScalar)8;
  public static readonly SimScalar LeaperNearRange = (SimScalar)3;
  public static readonly SimScalar LeaperFarRange = (SimScalar)9;
  public static readonly SimScalar LeapRadius = (SimScalar)2;
  public static readonly SimScalar LeapFlight = SimScalar.Half;
  public static readonly SimScalar LeapRecovery = SimScalar.Half;
  public static readonly SimScalar ChargerNearRange = (SimScalar)4;
  public static readonly SimScalar ChargerFarRange = (SimScalar)12;
  public static readonly SimScalar ChargeLength = (SimScalar)14;
  public static readonly SimScalar ChargeSpeed = (SimScalar)14;
  /// <summary>
  /// BeamTurnRate copies this value when the class initializes, so changing it also changes beam
  /// turning.
  /// </summary>
  public static readonly SimScalar ChargeAimTurnRate = (SimScalar)90;
  public static readonly SimScalar ChargeLockTime = SimScalar.FromRaw(1288490240);
  public static readonly SimScalar ChargeShove = SimScalar.FromRaw(10737418240);
  public static readonly SimScalar ChargeStun = (SimScalar)2;
  /// <summary>
  /// BroodChildOffset uses the same raw literal as several later values, including
  /// VolatileDeadFuse's last entry and BossSinkSeconds. They are independent fields.
  /// </summary>
  public static readonly SimScalar BroodChildOffset = SimScalar.FromRaw(2576980480);
  public static readonly SimScalar SplitDelay = SimScalar.One;
  public static readonly SimScalar ShieldTurnRate = (SimScalar)90;
  public static readonly SimScalar ShieldHalfArc = (SimScalar)60;
  /// <summary>
  /// ShieldHalfArc above is a whole-number cast, while this radius is a raw literal. Only the cast
  /// values can be read directly from the source.
  /// </summary>
  public static readonly SimScalar ShieldSurfaceRadius = SimScalar.FromRaw(5916317696);
  public static readonly SimScalar EnemySpaceGap = SimScalar.Half;
  public static readonly SimScalar EnemySpaceHeavyWeight = (SimScalar)3;
  public static readonly SimScalar EnemySpaceWeight = SimScalar.One;
  /// <summary>
  /// EnemySpaceStandFraction, FiresweepPushSlack and similar one-off raw values have no matching
  /// cast form in this class to compare against.
  /// </summary>
  public static readonly SimScalar EnemySpaceStandFraction = SimScalar.FromRaw(1503238528);
  public static readonly SimScalar EnemyBlockLookAhead = SimScalar.Two;
  public static readonly SimScalar EnemyBlockTurnDegrees = (SimScalar)60;
  public static readonly SimScalar EnemyBlockFade = SimScalar.Half;
  public static readonly SimScalar EnemyBlockStandFade = SimScalar.Half;
  public static readonly SimScalar EnemyCrowdHeadway = SimScalar.Half;
  public static readonly SimScalar EnemyBendMaxDegrees = (SimScalar)60;
  /// <summary>
  /// FlowCellSize and FlowRefreshTicks are independent settings. Nothing here ties the cell size to
  /// the refresh rate.
  /// </summary>
  public static readonly SimScalar FlowCellSize = SimScalar.Half;
  public static readonly SimScalar FlowWallClearance = SimScalar.FromRaw(1288490240);
  // ===== Director timing =====
  public static readonly SimScalar SpawnWarningSeconds = SimScalar.One;

  /// <summary>
  /// Through Ticks, RoomSpawnDelaySeconds gives 15 ticks if Half is one half.
  /// </summary>
  public static readonly SimScalar RoomSpawnDelaySeconds = SimScalar.Half;
  public static readonly SimScalar NextWaveFraction = SimScalar.FromRaw(1073741824);
  /// <summary>
  /// Through Ticks, the 20-second wave timeout is 600 ticks.
  /// </summary>
  public static readonly SimScalar WaveTimeout = (SimScalar)20;
  public static readonly SimScalar SpawnMinPlayerDistance = (SimScalar)6;
  // ===== Elemental =====
  public static readonly SimScalar StatusDuration = (SimScalar)3;
  public static readonly SimScalar BurnPerSecond = SimScalar.FromRaw(429496730);
  /// <summary>
  /// BurnTickInterval and AreaTickInterval hold the same raw literal, so they are equal until one
  /// is edited.
  /// </summary>
  public static readonly SimScalar BurnTickInterval = SimScalar.FromRaw(1431655808);
  public static readonly SimScalar ChillSlow = SimScalar.FromRaw(858993459);
  public static readonly SimScalar ShockFraction = SimScalar.FromRaw(429496730);
  public static readonly SimScalar ShockRange = (SimScalar)4;
  /// <summary>
  /// OverloadShockRange (5) is one more than ShockRange (4), and ConductionShockTargets (5) is two
  /// more than ShockTargets (3). The two pairs are separate constants with no formula between them.
  /// </summary>
  public static readonly SimScalar OverloadShockRange = (SimScalar)5;
  public static readonly SimScalar HitValueSeconds = SimScalar.One;
  /// <summary>
  /// WideArcRange is copied from this field at class initialization, so changing ArcChainRange also
  /// widens or narrows the wide arc.
  /// </summary>
  public static readonly SimScalar ArcChainRange = (SimScalar)4;
  public static readonly SimScalar ArcChainFraction = SimScalar.Half;
  public static readonly SimScalar ThunderlanceCharge = SimScalar.FromRaw(3435973888);
  public static readonly SimScalar ThunderlanceDamage = (SimScalar)180;
  public static readonly SimScalar ThunderlanceLength = (SimScalar)12;
  public static readonly SimScalar ThunderlanceRadius = SimScalar.One;
  /// <summary>
  /// Static readonly initializers run in textual order, so this copy works only because
  /// ChargeAimTurnRate is declared above it. If it were moved above its source, it would read zero.
  /// </summary>
  public static readonly SimScalar BeamTurnRate = ChargeAimTurnRate;

  public static readonly SimScalar OrbCollisionRadius = SimScalar.One;
  public static readonly SimScalar OrbSpeed = (SimScalar)3;
  public static readonly SimScalar ScatterSpreadDegrees = (SimScalar)30;
  /// <summary>
  /// PyroblastMore pairs with the integer PyroblastEvery (4). They are separate fields of different
  /// types.
  /// </summary>
  public static readonly SimScalar PyroblastMore = (SimScalar)2;
  public static readonly SimScalar PyroblastArea = (SimScalar)2;
  /// <summary>
  /// This copies ArcChainRange when the class initializes and depends on that field being declared
  /// earlier.
  /// </summary>
  public static readonly SimScalar WideArcRange = ArcChainRange;
  public static readonly SimScalar FiresweepDistance = (SimScalar)12;
  public static readonly SimScalar FiresweepSeconds = (SimScalar)3;
  public static readonly SimScalar FiresweepPushSlack = SimScalar.FromRaw(214748368);
  public static readonly SimScalar BackdraftDamage = (SimScalar)100;
  public static readonly SimScalar BackdraftRadius = SimScalar.One;
  public static readonly SimScalar AfterfallDamage = (SimScalar)60;
  public static readonly SimScalar AfterfallDelay = SimScalar.FromRaw(3435973888);
  /// <summary>
  /// RollingBoulderRadius is one of several raw literals reused below under other names, such as
  /// SlingshotRadius, RallySeconds and StaggerSeconds.
  /// </summary>
  public static readonly SimScalar RollingBoulderRadius = SimScalar.FromRaw(12884901888);
  public static readonly SimScalar RollingBoulderDamage = SimScalar.FromRaw(343597383680);

  public static readonly SimScalar RollingBoulderSpeed = SimScalar.FromRaw(25769803776);

  public static readonly SimScalar AfterfallRadius = SimScalar.Two;
  public static readonly SimScalar ImpactCraterDps = SimScalar.FromRaw(64424509440);
  public static readonly SimScalar ImpactCraterRadius = SimScalar.FromRaw(17179869184);
  public static readonly SimScalar ImpactCraterSeconds = SimScalar.FromRaw(17179869184);
  public static readonly SimScalar WideNovaRadius = SimScalar.FromRaw(25769803776);
  /// <summary>
  /// DeepeningColdPerSecond and DeepeningColdCap are separate literals. The ByTier rates near the
  /// end of the class are a third, independent set.
  /// </summary>
  public static readonly SimScalar DeepeningColdPerSecond = SimScalar.FromRaw(1431655808);

  public static readonly SimScalar DeepeningColdCap = SimScalar.FromRaw(11453246464);
  public static readonly SimScalar ReactionShare = SimScalar.One;
  public static readonly SimScalar ConfluxShare = SimScalar.One;
  public static readonly SimScalar VolatileStoreFraction = SimScalar.Half;
  public static readonly SimScalar VolatileExplosionRadius = SimScalar.FromRaw(10737418240);
  public static readonly SimScalar BlindVisionRange = SimScalar.FromRaw(34359738368);
  public static readonly SimScalar BlindVisionFloor = SimScalar.FromRaw(12884901888);
  public static readonly SimScalar WanderInterval = SimScalar.One;
  public static readonly SimScalar BrittleEffect = SimScalar.FromRaw(429496736);
  public static readonly SimScalar BlindMissChance = SimScalar.FromRaw(1073741824);
  public static readonly SimScalar BrittleWeakenFactor = SimScalar.FromRaw(3221225472);
  public static readonly SimScalar VolatileCullFraction = SimScalar.FromRaw(644245120);
  public static readonly SimScalar FreezeDuration = (SimScalar)3;
  public static readonly SimScalar FloorScale = SimScalar.FromRaw(4831838208);
  public static readonly SimScalar MomentumWindowSeconds = (SimScalar)3;

  /// <summary>
  /// There are five thresholds. The readonly keyword fixes only the array reference, so code that
  /// writes an element changes the value for every reader, unlike the Table-wrapped lists.
  /// </summary>
  public static readonly int[] MomentumTierAt = { 5, 10, 20, 40, 80 };
  /// <summary>
  /// The speed and recovery arrays each hold six entries, one more than MomentumTierAt, and both
  /// start at 0. Their figures are currently identical but stored separately.
  /// </summary>
  public static readonly int[] MomentumSpeedPercent = { 0, 2, 5, 9, 14, 20 };
  public static readonly int[] MomentumRecoveryPercent = { 0, 2, 5, 9, 14, 20 };

  // ===== Loot and economy =====
  public static readonly SimScalar OrbChance = SimScalar.FromRaw(128849016);
  /// <summary>
  /// EliteOrbChance reuses the raw literal of DashDuration. The two values are independent fields.
  /// </summary>
  public static readonly SimScalar EliteOrbChance = SimScalar.FromRaw(858993472);
  public static readonly SimScalar OrbHealFraction = SimScalar.FromRaw(429496736);
  public static readonly SimScalar OrbLifetime = (SimScalar)10;
  public static readonly SimScalar OrbPickupRadius = SimScalar.One;
  public static readonly SimScalar HeartHealth = (SimScalar)10;
  /// <summary>
  /// RestHealFraction is One, where OrbHealFraction is a raw literal.
  /// </summary>
  public static readonly SimScalar RestHealFraction = SimScalar.One;

  // ===== The Warden =====
  public static readonly SimScalar BossArenaRadius = SimScalar.FromRaw(72695275520);
  public static readonly SimScalar WardenLandingRadius = (SimScalar)8;
  public static readonly SimScalar WardenLandingMinStep = (SimScalar)6;
  public static readonly SimScalar WardenLandingPlayerClearance = (SimScalar)5;
  /// <summary>
  /// This is the arena radius plus the landing radius. It relies on both fields being declared
  /// above it. FlameSweepReach, ArcLineLength, RiftSlamReach and WardenShardRange copy or subtract
  /// from this result, so changing either input moves all four.
  /// </summary>
  public static readonly SimScalar WardenReach = BossArenaRadius + WardenLandingRadius;
  public static readonly SimScalar BossArenaSpawnInset = SimScalar.FromRaw(19756849152);
  public static readonly SimScalar BossArenaDoorOffset = SimScalar.FromRaw(34359738368);
  public static readonly SimScalar DoorZoneHalfWidth = SimScalar.FromRaw(6442450944);
  public static readonly SimScalar DoorZoneFront = SimScalar.One;
  public static readonly SimScalar DoorZoneBack = SimScalar.FromRaw(6442450944);
  public static readonly SimScalar DoorRecessHalfWidth = SimScalar.FromRaw(7516192768);
  public static readonly SimScalar DoorRecessDepth = SimScalar.FromRaw(7516192768);
  public static readonly SimScalar DoorBrazierSide = SimScalar.Two;
  public static readonly SimScalar DoorBrazierSize = SimScalar.FromRaw(5153960960);
  public static readonly SimScalar SpawnInset = (SimScalar)3;
  public static readonly SimScalar EnemySpawnMinDistance = (SimScalar)8;
  public static readonly SimScalar StallWidth = SimScalar.FromRaw(24051816448);
  public static readonly SimScalar StallDepth = (SimScalar)2;
  public static readonly SimScalar CampfireWidth = (SimScalar)4;
  public static readonly SimScalar CampfireDepth = SimScalar.FromRaw(7301444608);
  public static readonly SimScalar PedestalStandoff = SimScalar.FromRaw(7301444608);
  public static readonly SimScalar ServicePointGap = SimScalar.FromRaw(3435973888);
  public static readonly SimScalar VolatileDeadBaseDamage = (SimScalar)12;
  public static readonly SimScalar VolatileDeadRadiusRunner = SimScalar.FromRaw(6442450944);
  public static readonly SimScalar VolatileDeadRadiusNormal = (SimScalar)2;
  public static readonly SimScalar VolatileDeadRadiusElite = SimScalar.FromRaw(10737418240);
  /// <summary>
  /// There are five entries, one for each tier up to ModifierMaxTier. Read with Tier, tier 1 gives
  /// One and tier 0 gives zero.
  /// </summary>
  public static readonly ReadOnlyCollection<SimScalar> VolatileDeadFuse
    = Table<SimScalar>(SimScalar.One, SimScalar.FromRaw(3865470464), SimScalar.FromRaw(3435973888),
        SimScalar.FromRaw(3006477056), SimScalar.FromRaw(2576980480));
  /// <summary>
  /// The second and third entries share a literal, as do the fourth and fifth, so steps appear only
  /// at tiers 2 and 4.
  /// </summary>
  public static readonly ReadOnlyCollection<SimScalar> BroodSplitChance
    = Table<SimScalar>(SimScalar.FromRaw(858993472), SimScalar.FromRaw(1288490240), SimScalar.FromRaw(1288490240),
        SimScalar.FromRaw(1717986944), SimScalar.FromRaw(1717986944));
  /// <summary>
  /// For example, Tier(BroodChildren, 3) gives 3 and tier 5 gives 4.
  /// </summary>
  public static readonly ReadOnlyCollection<int> BroodChildren = Table(2, 2, 3, 3, 4);
  /// <summary>
  /// ShroudShare's fourth entry is SimScalar.Half while its neighbours are raw literals, so the
  /// order of the values cannot be read from the source alone.
  /// </summary>
  public static readonly ReadOnlyCollection<SimScalar> ShroudShare
    = Table<SimScalar>(SimScalar.FromRaw(858993472), SimScalar.FromRaw(1288490240), SimScalar.FromRaw(1717986944),
        SimScalar.Half, SimScalar.FromRaw(2576980480));
  public static readonly ReadOnlyCollection<SimScalar> SwiftSpeed
    = Table<SimScalar>(SimScalar.FromRaw(429496736), SimScalar.FromRaw(858993472), SimScalar.FromRaw(1288490240),
        SimScalar.FromRaw(1717986944), SimScalar.Half);
  public static readonly SimScalar EnrageThreshold = SimScalar.Half;
  /// <summary>
  /// These percentages fit Percent. With a base of 30 and tier 2, for example, Percent(30, 20) =
  /// (600 + 50) / 100 = 6.
  /// </summary>
  public static readonly ReadOnlyCollection<int> EnrageCutPercent = Table(10, 20, 30, 40, 50);
  public static readonly SimScalar EnrageMinWindUp = SimScalar.FromRaw(858993472);
  /// <summary>
  /// The grate, permafrost, horde and escort tables each hold five integer percentages in Table
  /// wrappers, one per modifier tier.
  /// </summary>
  public static readonly ReadOnlyCollection<int> GrateSharePercent = Table(10, 15, 20, 25, 30);
  public static readonly SimScalar GrateHalf = SimScalar.FromRaw(7065221120);
  public static readonly SimScalar GrateBevel = SimScalar.FromRaw(2770253824);
  /// <summary>
  /// LavaWarning has five raw entries, one per tier. LavaCycle and the base values after it do not
  /// vary by tier.
  /// </summary>
  public static readonly ReadOnlyCollection<SimScalar> LavaWarning
    = Table<SimScalar>(SimScalar.FromRaw(12884901888), SimScalar.FromRaw(11596411904), SimScalar.FromRaw(10307921920),
        SimScalar.FromRaw(9019430912), SimScalar.FromRaw(7730940928));
  public static readonly SimScalar LavaCycle = (SimScalar)8;
  public static readonly SimScalar LavaBaseDps = SimScalar.FromRaw(51539607552);
  public static readonly SimScalar LavaLiveSeconds = SimScalar.FromRaw(17179869184);
  /// <summary>
  /// StormStrikes and StormInterval are read with the same tier. At tier 5, for example, they give
  /// 3 strikes and an interval of 6.
  /// </summary>
  public static readonly ReadOnlyCollection<int> StormStrikes = Table(1, 1, 2, 2, 3);
  public static readonly ReadOnlyCollection<SimScalar> StormInterval
    = Table<SimScalar>((SimScalar)8, (SimScalar)7, (SimScalar)7, (SimScalar)6, (SimScalar)6);
  public static readonly SimScalar StormBaseDamage = SimScalar.FromRaw(68719476736);
  public static readonly SimScalar StrikeRadius = SimScalar.Two;
  public static readonly SimScalar StormPatchSeconds = SimScalar.FromRaw(25769803776);
  public static readonly SimScalar StormPatchBaseDps = SimScalar.FromRaw(25769803776);
  public static readonly SimScalar StrikeMarkSeconds = SimScalar.One;
  /// <summary>
  /// StrikeSecondMin and StrikeSecondGap share a raw literal, and StrikeSecondMax shares its
  /// literal with StormPatchSeconds.
  /// </summary>
  public static readonly SimScalar StrikeSecondMin = SimScalar.FromRaw(17179869184);
  public static readonly SimScalar StrikeSecondMax = SimScalar.FromRaw(25769803776);
  public static readonly SimScalar StrikeSecondGap = SimScalar.FromRaw(17179869184);
  public static readonly ReadOnlyCollection<int> PermafrostSharePercent = Table(10, 15, 20, 25, 30);
  public static readonly SimScalar FrostCorner = SimScalar.FromRaw(2576980480);
  public static readonly ReadOnlyCollection<int> HordeCountPercent = Table(10, 20, 30, 40, 50);
  public static readonly ReadOnlyCollection<int> EscortCountPercent = Table(5, 10, 15, 20, 25);
  public static readonly SimScalar TempestDuration = SimScalar.FromRaw(25769803776);
  public static readonly SimScalar TempestInterval = SimScalar.FromRaw(1431655808);
  public static readonly SimScalar TempestRange = SimScalar.FromRaw(42949672960);
  public static readonly SimScalar TempestSplashRadius = SimScalar.Two;
  public static readonly SimScalar MaxChillSlow = SimScalar.FromRaw(3221225472);
  public static readonly SimScalar WildfireSplashRadius = SimScalar.Two;
  public static readonly SimScalar WildfireShare = SimScalar.Half;
  public static readonly SimScalar LingeringFlamesRange = SimScalar.FromRaw(10737418240);
  public static readonly SimScalar ChainReactionStoreShare = SimScalar.Half;
  /// <summary>
  /// This list has only two entries, so Tier gives 800 for tier 1 and 1600 for tier 2, and tier 3
  /// throws.
  /// </summary>
  public static readonly ReadOnlyCollection<int> ItemUpgradePrices = Table(800, 1600);

  public static readonly SimScalar SellBackFraction = SimScalar.Half;

  public static readonly SimScalar EchoStoneDelay = SimScalar.FromRaw(429496736);
  public static readonly SimScalar FrostTalismanCooldown = SimScalar.One;
  public static readonly SimScalar PhantomRefundCooldown = SimScalar.FromRaw(12884901888);
  public static readonly SimScalar PracticeWardRefill = (SimScalar)5;
  public static readonly SimScalar LevelHealth = (SimScalar)5;

  public static readonly SimScalar LensNear = (SimScalar)8;

  public static readonly SimScalar LensFar = (SimScalar)16;
  public static readonly SimScalar MarkSeconds = (SimScalar)3;
  public static readonly SimScalar WardStunRadius = (SimScalar)5;
  public static readonly SimScalar WardStunSeconds = (SimScalar)2;
  public static readonly SimScalar RallyRadius = (SimScalar)6;
  public static readonly SimScalar RallySeconds = SimScalar.FromRaw(12884901888);
  public static readonly SimScalar CritMultiplier = SimScalar.Two;
  public static readonly SimScalar RevivePickupRadius = SimScalar.Two;
  public static readonly SimScalar QuickeningShare = SimScalar.Half;
  /// <summary>
  /// ReviveTicksFor multiplies its seconds by this factor before rounding, so it changes the revive
  /// time only for members whose sheet holds Unyielding.
  /// </summary>
  public static readonly SimScalar UnyieldingReviveMore = SimScalar.FromRaw(3006477107);
  public static readonly SimScalar UnyieldingInvulnerableSeconds = (SimScalar)4;
  public static readonly SimScalar CloseCallShare = SimScalar.Half;
  public static readonly SimScalar ReviveHealth = SimScalar.One;
  public static readonly SimScalar ReviveRiseSeconds = SimScalar.One;
  public static readonly SimScalar ReviveShellSeconds = SimScalar.One;
  public static readonly SimScalar ReviveImmuneSeconds = SimScalar.Two;
  public static readonly SimScalar PracticeDummySpacing = SimScalar.FromRaw(17179869184);
  public static readonly SimScalar PracticePedestalSpacing = SimScalar.FromRaw(19756849152);
  public static readonly SimScalar PracticeRowInset = SimScalar.Two;
  public static readonly SimScalar PracticePedestalRowGap = SimScalar.FromRaw(25769803776);
  public static readonly SimScalar PracticeRingToProps = SimScalar.FromRaw(17179869184);
  public static readonly SimScalar PracticeSpawnAhead = SimScalar.FromRaw(15032385536);
  public static readonly SimScalar PracticeDummyInset = SimScalar.Two;
  public static readonly SimScalar PracticeRoomMinDepth = SimScalar.FromRaw(128849018880);
  public static readonly SimScalar PracticeRoomMaxDepth = SimScalar.FromRaw(128849018880);
  public static readonly SimScalar PracticeRoomMaxWidth = SimScalar.FromRaw(154618822656);
  public static readonly SimScalar DummyRefillSeconds = (SimScalar)3;
  public static readonly SimScalar DummyMeterSeconds = SimScalar.FromRaw(12884901888);
  public static readonly SimScalar DummyMeterMinSeconds = SimScalar.One;
  public static readonly SimScalar PracticeRingStep = SimScalar.FromRaw(12884901888);
  public static readonly SimScalar PracticeRingMax = SimScalar.FromRaw(64424509440);
  public static readonly SimScalar EffigyRadius = SimScalar.Half;
  public static readonly SimScalar EffigyTauntRadius = (SimScalar)4;
  public static readonly SimScalar EffigySummonDamage = SimScalar.FromRaw(85899345920);
  /// <summary>
  /// The ratio is computed with SimScalar division when the class initializes, not written as a raw
  /// literal.
  /// </summary>
  public static readonly SimScalar EffigyHealthFraction = (SimScalar)2 / (SimScalar)5;
  public static readonly SimScalar SentinelDamage = SimScalar.FromRaw(85899345920);
  public static readonly SimScalar ShatteringEffigyDamage = SimScalar.FromRaw(644245094400);
  public static readonly SimScalar FrozenIdolHealthFraction = SimScalar.Half;
  public static readonly SimScalar FrozenIdolSeconds = (SimScalar)6;
  public static readonly SimScalar FrozenIdolPulseDamage = (SimScalar)10;
  public static readonly SimScalar FrozenIdolPulseSeconds = (SimScalar)1;
  public static readonly SimScalar AftershockDelay = SimScalar.One;
  public static readonly SimScalar EchoingNovaDelay = SimScalar.One;
  public static readonly SimScalar DistantThunderRadius = SimScalar.FromRaw(17179869184);

  public static readonly SimScalar CinderOrbitRadius = SimScalar.FromRaw(12884901888);
  public static readonly SimScalar CinderRevolutionSeconds = SimScalar.One;
  public static readonly SimScalar CinderOrbHitRadius = SimScalar.One;
  public static readonly SimScalar FireDanceStartRadius = SimScalar.Half;
  public static readonly SimScalar SlingshotSeconds = SimScalar.Half;
  public static readonly SimScalar SlingshotReach = (SimScalar)8;
  public static readonly SimScalar SlingshotRadius = SimScalar.FromRaw(12884901888);
  public static readonly SimScalar SlingshotOrbRadius = SimScalar.One;
  /// <summary>
  /// This is derived from SlingshotReach and SlingshotSeconds and depends on both being declared
  /// above it. Changing either one changes the speed.
  /// </summary>
  public static readonly SimScalar SlingshotSpeed = SlingshotReach / SlingshotSeconds;

  public static readonly SimScalar SearingBrandSeconds = SimScalar.FromRaw(12884901888);
  public static readonly SimScalar FrostRayStep = SimScalar.FromRaw(1073741824);
  /// <summary>
  /// WardenHealth is a single raw literal. No floor or player scaling is applied within this class.
  /// </summary>
  public static readonly SimScalar WardenHealth = SimScalar.FromRaw(21474836480000);
  public static readonly SimScalar WardenIntroSeconds = (SimScalar)2;
  public static readonly SimScalar BossGateSeconds = SimScalar.Half;
  public static readonly SimScalar BossRiftOpenSeconds = SimScalar.One;
  public static readonly SimScalar BossRiftCloseSeconds = SimScalar.One;
  public static readonly SimScalar BossSinkSeconds = SimScalar.FromRaw(2576980480);
  public static readonly SimScalar BossEmergeSeconds = SimScalar.FromRaw(5153960960);
  public static readonly SimScalar BossRiftStepSeconds = SimScalar.FromRaw(7730941440);

  public static readonly SimScalar BossZoomInSeconds = SimScalar.Half;
  public static readonly SimScalar BossIntroPoseSeconds = SimScalar.FromRaw(6442450944);
  public static readonly SimScalar BossZoomOutSeconds = SimScalar.Half;
  public static readonly SimScalar BossRiftOpeningSeconds = SimScalar.FromRaw(6442450944);
  public static readonly SimScalar BossIntroSeconds = SimScalar.FromRaw(10737418240);
  public static readonly SimScalar BossFightStartSeconds = SimScalar.FromRaw(26628796416);
  /// <summary>
  /// The per-tier boss lists from here on are plain int[] or SimScalar[] arrays or Table lists,
  /// each with three entries.
  /// </summary>
  public static readonly int[] WardenAttacksPerElementTier = { 3, 3, 3 };
  public static readonly SimScalar WardenChangeSeconds = SimScalar.Half;
  public static readonly SimScalar WardenPulseRadius = SimScalar.FromRaw(21474836480);
  public static readonly SimScalar WardenPulsePush = SimScalar.FromRaw(12884901888);

  /// <summary>
  /// PhaseLine2 and PhaseLine3 are separate raw literals. No value here derives them from each
  /// other.
  /// </summary>
  public static readonly SimScalar PhaseLine2 = SimScalar.FromRaw(2863311531);
  public static readonly SimScalar PhaseLine3 = SimScalar.FromRaw(1431655765);
  /// <summary>
  /// There are four rows, each an inner array of three entries. The outer and inner arrays can be
  /// written element by element, and each row's length is set separately.
  /// </summary>
  public static readonly int[][] PhaseIntensityByMeeting
    = { new[] { 1, 1, 2 }, new[] { 1, 2, 3 }, new[] { 2, 3, 3 }, new[] { 3, 3, 3 } };
  /// <summary>
  /// Every row is currently {false, true, false}. Each row is its own writable array.
  /// </summary>
  public static readonly bool[][] UltimateByMeeting
    = { new[] { false, true, false }, new[] { false, true, false }, new[] { false, true, false },
        new[] { false, true, false } };
  public static readonly SimScalar BossAttackGap = (SimScalar)3;
  public static readonly SimScalar BossWindUp = SimScalar.One;
  public static readonly SimScalar ArenaInnerRadius = SimScalar.FromRaw(34359738368);

  public static readonly int[] EmberRainCountTier = { 4, 4, 4 };
  public static readonly SimScalar EmberRainRadius = SimScalar.Two;
  public static readonly SimScalar EmberRainSpreadMin = SimScalar.FromRaw(12884901888);
  public static readonly SimScalar EmberRainSpreadMax = SimScalar.FromRaw(25769803776);
  public static readonly SimScalar EmberRainDamage = SimScalar.FromRaw(77309411328);

  public static readonly SimScalar FlameSweepDegrees = SimScalar.FromRaw(515396075520);
  public static readonly SimScalar FlameSweepReach = WardenReach;
  public static readonly SimScalar FlameSweepBandStart = SimScalar.Zero;
  public static readonly SimScalar FlameSweepBandThickness = SimScalar.FromRaw(10737418240);
  public static readonly SimScalar[] FlameSweepGapThicknessTier
    = { SimScalar.Two, SimScalar.Two, SimScalar.Two };
  public static readonly SimScalar FlameSweepDamage = SimScalar.FromRaw(128849018880);

  public static readonly int[] ShardCountTier = { 7, 7, 7 };
  public static readonly SimScalar ShardFanDegrees = SimScalar.FromRaw(257698037760);
  public static readonly SimScalar WardenBodyRadius = SimScalar.Two;
  public static readonly SimScalar ShardRange = SimScalar.FromRaw(64105340928);
  /// <summary>
  /// The shard range subtracts WardenBodyRadius from WardenReach, and both are declared above it.
  /// </summary>
  public static readonly SimScalar WardenShardRange = WardenReach - WardenBodyRadius;
  public static readonly SimScalar ShardDamage = SimScalar.FromRaw(51539607552);
  public static readonly SimScalar RimeRadius = SimScalar.FromRaw(5153960960);

  public static readonly SimScalar GlacialRingFrom = SimScalar.Two;
  public static readonly SimScalar GlacialRingTo = SimScalar.FromRaw(72695275520);
  public static readonly SimScalar GlacialRingSpeed = SimScalar.FromRaw(34359738368);
  /// <summary>
  /// This is the ring's travel distance divided by its speed, computed once at initialization.
  /// GlacialRingFrom, GlacialRingTo and GlacialRingSpeed must stay above this line.
  /// </summary>
  public static readonly SimScalar GlacialRingSeconds
    = (GlacialRingTo - GlacialRingFrom) / GlacialRingSpeed;
  public static readonly int[] GlacialRingCountTier = { 1, 1, 1 };
  public static readonly SimScalar GlacialRingGapSeconds = SimScalar.FromRaw(2576980480);

  public static readonly SimScalar[] GlacialRingThicknessTier
    = { SimScalar.FromRaw(10737418240), SimScalar.FromRaw(10737418240), SimScalar.FromRaw(10737418240) };

  public static readonly SimScalar GlacialRingDamage = SimScalar.FromRaw(107374182400);
  public static readonly SimScalar GlacialRingWindUp = SimScalar.One;

  public static readonly SimScalar ThunderCallRadius = (SimScalar)2;
  public static readonly SimScalar ThunderCallDamage = SimScalar.FromRaw(77309411328);
  public static readonly int[] ThunderCallBoltsTier = { 4, 4, 4 };
  public static readonly SimScalar ThunderCallBoltGap = SimScalar.Half;

  public static readonly int[] ArcLineCountTier = { 10, 10, 10 };
  public static readonly SimScalar ArcLineLength = WardenReach;
  public static readonly SimScalar ArcLineWidth = SimScalar.Two;
  public static readonly SimScalar ArcLineTrackDegreesPerSecond = SimScalar.FromRaw(193273528320);
  public static readonly SimScalar ArcLineDamage = SimScalar.FromRaw(77309411328);
  public static readonly SimScalar ArcLineWindUp = SimScalar.Two;

  public static readonly SimScalar RiftSlamReach = WardenReach;
  /// <summary>
  /// RiftSlamDegrees and every entry of RiftSlamDegreesTier use the same raw literal, but they are
  /// independent. Editing the single value does not change the tier table.
  /// </summary>
  public static readonly SimScalar RiftSlamDegrees = SimScalar.FromRaw(193273528320);

  public static readonly ReadOnlyCollection<SimScalar> RiftSlamDegreesTier
    = Table(SimScalar.FromRaw(193273528320), SimScalar.FromRaw(193273528320),
        SimScalar.FromRaw(193273528320));

  public static readonly SimScalar WardenTurnRate = SimScalar.FromRaw(193273528320);
  public static readonly SimScalar BossTurnDegreesPerSecond = SimScalar.FromRaw(1546188226560);
  public static readonly SimScalar RiftSlamDamage = SimScalar.FromRaw(107374182400);
  public static readonly SimScalar RiftSlamPush = SimScalar.FromRaw(17179869184);
  public static readonly SimScalar RimLashPush = SimScalar.FromRaw(17179869184);
  public static readonly SimScalar WardenRecoverySeconds = SimScalar.One;
  public static readonly SimScalar RimLashWindUp = SimScalar.Two;
  public static readonly SimScalar RimLashInner = SimScalar.FromRaw(42949672960);
  public static readonly SimScalar RimLashDamage = SimScalar.FromRaw(128849018880);

  public static readonly SimScalar UltimateWindowSeconds = (SimScalar)2;
  /// <summary>
  /// UltimateTickSeconds reuses the interval literal shared with AreaTickInterval.
  /// UltimateTotalDamage and ForgeNovaUltimateTotalDamage are stored directly, not computed from a
  /// per-tick rate.
  /// </summary>
  public static readonly SimScalar UltimateTickSeconds = SimScalar.FromRaw(1431655808);
  public static readonly SimScalar UltimateDamagePerSecond = SimScalar.FromRaw(257698037760);
  public static readonly SimScalar UltimateTotalDamage = SimScalar.FromRaw(515396075520);
  public static readonly SimScalar ForgeNovaUltimateTickDamage = SimScalar.FromRaw(107374182400);
  public static readonly SimScalar ForgeNovaUltimateTotalDamage = SimScalar.FromRaw(644245094400);
  public static readonly SimScalar NovaSafeRadius = SimScalar.FromRaw(17179869184);
  public static readonly SimScalar NovaDomeBossClearance = SimScalar.FromRaw(25769803776);
  public static readonly SimScalar NovaWindSpeed = SimScalar.Two;
  public static readonly SimScalar WardenPatchSeconds = SimScalar.FromRaw(25769803776);
  public static readonly SimScalar WardenPatchDps = SimScalar.FromRaw(103079215104);
  public static readonly SimScalar IceTrailWidth = SimScalar.Half;
  public static readonly SimScalar IceTrailStepMetres = SimScalar.FromRaw(3221225472);
  public static readonly SimScalar IceTrailSeconds = SimScalar.FromRaw(25769803776);
  public static readonly SimScalar WardenRiseBeatSeconds = SimScalar.One;
  public static readonly SimScalar WardenHealDelaySeconds = SimScalar.FromRaw(18897856512);
  public static readonly SimScalar StaggerSeconds = SimScalar.FromRaw(12884901888);
  public static readonly SimScalar StaggerDamageBonus = SimScalar.FromRaw(1073741824);
  public static readonly SimScalar BossChillShare = SimScalar.FromRaw(1431655808);
  public static readonly SimScalar BossBrittleShare = SimScalar.Half;

  public static readonly SimScalar ForgeBodyRadius = SimScalar.FromRaw(9448928256);
  public static readonly SimScalar ForgeWalkSpeed = SimScalar.FromRaw(12884901888);
  public static readonly SimScalar ForgeTurnDegrees = SimScalar.FromRaw(193273528320);
  public static readonly SimScalar ForgeWalkConeDegrees = SimScalar.FromRaw(193273528320);
  public static readonly SimScalar ForgeWalkTurnDegrees = SimScalar.FromRaw(386547056640);
  public static readonly SimScalar ForgeStopRange = SimScalar.FromRaw(10737418240);

  /// <summary>
  /// HammerCircleRadii and HammerCircleAhead each hold three entries, read at matching positions in
  /// the two lists.
  /// </summary>
  public static readonly ReadOnlyCollection<SimScalar> HammerCircleRadii
    = Table(SimScalar.FromRaw(17179869184), SimScalar.FromRaw(21474836480), SimScalar.FromRaw(25769803776));

  public static readonly ReadOnlyCollection<SimScalar> HammerCircleAhead
    = Table(SimScalar.FromRaw(17179869184), SimScalar.FromRaw(38654705664), SimScalar.FromRaw(60129542144));

  public static readonly SimScalar HammerCircleStepSeconds = SimScalar.FromRaw(1288490240);
  public static readonly SimScalar HammerCascadeSeconds = SimScalar.FromRaw(2576980480);
  public static readonly SimScalar HammerCircleDamage = SimScalar.FromRaw(85899345920);
  public static readonly SimScalar HammerSlamAhead = SimScalar.FromRaw(17179869184);
  public static readonly SimScalar ForgeCrackSpineWander = SimScalar.FromRaw(1503238554);
  public static readonly SimScalar ForgeCrackJagMin = SimScalar.FromRaw(64424509440);
  public static readonly SimScalar ForgeCrackJagMax = SimScalar.FromRaw(150323855360);
  public static readonly SimScalar ForgeSlamRecoverySeconds = SimScalar.One;
  public static readonly SimScalar ForgeStompRecoverySeconds = SimScalar.One;
  public static readonly SimScalar ForgeSweepRecoverySeconds = SimScalar.One;
  public static readonly SimScalar SlagPourRecoverySeconds = SimScalar.One;
  public static readonly SimScalar AnvilRecoverySeconds = SimScalar.One;
  public static readonly SimScalar VentRecoverySeconds = SimScalar.One;
  /// <summary>
  /// ForgeStaggerThreshold, LichStandStaggerThreshold, WardenHoldStaggerThreshold and MightPerStack
  /// share one raw literal, and each can be changed alone.
  /// </summary>
  public static readonly SimScalar ForgeStaggerThreshold = SimScalar.FromRaw(128849019);
  public static readonly SimScalar ForgeStaggerRegenSeconds = SimScalar.One;
  public static readonly SimScalar ForgeStaggerArcDegrees = SimScalar.FromRaw(515396075520);

  /// <summary>
  /// The Forge tier lists in this section each hold three equal entries in a Table wrapper, so Tier
  /// returns the same value for tiers 1 to 3.
  /// </summary>
  public static readonly ReadOnlyCollection<int> ForgeAttacksPerVentTier
    = Table(3, 3, 3);

  public static readonly SimScalar ForgeVentSeconds = SimScalar.FromRaw(25769803776);
  public static readonly SimScalar ExhaustPulseBand = SimScalar.FromRaw(6442450944);
  public static readonly SimScalar ExhaustPulseDamage = SimScalar.FromRaw(128849018880);
  public static readonly SimScalar ExhaustPulseReach = SimScalar.FromRaw(145390551040);
  public static readonly SimScalar ExhaustPulseSeconds = SimScalar.Two;
  public static readonly SimScalar StompSeconds = SimScalar.FromRaw(12884901888);

  public static readonly ReadOnlyCollection<SimScalar> StompRadiusTier
    = Table(SimScalar.FromRaw(25769803776), SimScalar.FromRaw(25769803776), SimScalar.FromRaw(25769803776));

  public static readonly SimScalar ForgeStompSpeedScale = SimScalar.FromRaw(5368709120);
  public static readonly SimScalar StompInterval = SimScalar.Half;
  public static readonly SimScalar StompDamage = SimScalar.FromRaw(107374182400);
  public static readonly SimScalar StompPush = SimScalar.FromRaw(12884901888);
  public static readonly SimScalar ForgeSweepPush = SimScalar.FromRaw(17179869184);

  public static readonly ReadOnlyCollection<SimScalar> ForgeSweepReachTier
    = Table(SimScalar.FromRaw(42949672960), SimScalar.FromRaw(42949672960), SimScalar.FromRaw(42949672960));

  public static readonly ReadOnlyCollection<SimScalar> ForgeSweepDegreesTier
    = Table(SimScalar.FromRaw(773094113280), SimScalar.FromRaw(773094113280), SimScalar.FromRaw(773094113280));

  public static readonly SimScalar ForgeSweepDamage = SimScalar.FromRaw(128849018880);

  public static readonly ReadOnlyCollection<int> SlagPourCountTier
    = Table(4, 4, 4);

  public static readonly SimScalar SlagPourRadius = SimScalar.Two;

  public static readonly ReadOnlyCollection<SimScalar> SlagPourSecondsTier
    = Table(SimScalar.FromRaw(34359738368), SimScalar.FromRaw(34359738368), SimScalar.FromRaw(34359738368));

  public static readonly ReadOnlyCollection<int> AnvilCountTier
    = Table(3, 3, 3);

  public static readonly SimScalar AnvilFlightSeconds = SimScalar.One;
  public static readonly SimScalar AnvilLeadFactor = SimScalar.One;
  public static readonly SimScalar AnvilRadius = SimScalar.FromRaw(15032385536);
  public static readonly SimScalar AnvilDamage = SimScalar.FromRaw(107374182400);
  public static readonly SimScalar AnvilPush = SimScalar.FromRaw(17179869184);
  /// <summary>
  /// AnvilHealthPercent is a SimScalar, not an int, so it does not go through the integer Percent
  /// helper.
  /// </summary>
  public static readonly SimScalar AnvilHealthPercent = SimScalar.Two;
  public static readonly SimScalar AnvilBodyRadius = SimScalar.FromRaw(6442450944);
  public static readonly SimScalar VentWindUp = SimScalar.Two;

  public static readonly ReadOnlyCollection<SimScalar> VentPullRangeTier
    = Table(SimScalar.FromRaw(68719476736), SimScalar.FromRaw(68719476736), SimScalar.FromRaw(68719476736));

  public static readonly ReadOnlyCollection<SimScalar> VentPullSpeedTier
    = Table(SimScalar.FromRaw(21474836480), SimScalar.FromRaw(21474836480), SimScalar.FromRaw(21474836480));

  public static readonly ReadOnlyCollection<SimScalar> VentRadiusTier
    = Table(SimScalar.FromRaw(34359738368), SimScalar.FromRaw(34359738368), SimScalar.FromRaw(34359738368));

  public static readonly SimScalar ForgeVentStandRecoverySeconds = SimScalar.One;
  public static readonly SimScalar VentDamage = SimScalar.FromRaw(128849018880);
  public static readonly SimScalar VentPush = SimScalar.FromRaw(21474836480);

  public static readonly SimScalar GreatForgingWidth = SimScalar.FromRaw(10737418240);
  public static readonly SimScalar GreatForgingRecoverSeconds = SimScalar.One;
  public static readonly SimScalar GreatForgingGrowSpeed = SimScalar.FromRaw(38654705664);
  public static readonly SimScalar GreatForgingFuseSeconds = SimScalar.Half;
  public static readonly SimScalar GreatForgingSegmentLength = SimScalar.FromRaw(15032385536);

  /// <summary>
  /// There are two fractions, matching GreatForgingForkLevels.
  /// </summary>
  public static readonly ReadOnlyCollection<SimScalar> GreatForgingForkFractions
    = Table(SimScalar.FromRaw(1717986918), SimScalar.FromRaw(3006477107));

  public static readonly SimScalar GreatForgingForkJitter = SimScalar.FromRaw(171798692);
  public static readonly SimScalar GreatForgingBurnWidth = SimScalar.One;

  public static readonly SimScalar LichBodyRadius = SimScalar.FromRaw(5153960960);
  public static readonly SimScalar LichGlideSpeed = SimScalar.FromRaw(21474836480);
  /// <summary>
  /// LichTurnDegrees reuses the raw literal of FlameSweepDegrees and ForgeStaggerArcDegrees.
  /// </summary>
  public static readonly SimScalar LichTurnDegrees = SimScalar.FromRaw(515396075520);

  public static readonly ReadOnlyCollection<int> IceSpearCountTier
    = Table(5, 5, 5);

  public static readonly SimScalar IceSpearFanDegrees = SimScalar.FromRaw(171798691840);
  public static readonly SimScalar IceSpearSpeed = SimScalar.FromRaw(85899345920);
  public static readonly SimScalar IceSpearTrackDegreesPerSecond = SimScalar.FromRaw(193273528320);
  public static readonly SimScalar IceSpearRadius = SimScalar.Half;
  public static readonly SimScalar IceSpearDamage = SimScalar.FromRaw(77309411328);

  public static readonly SimScalar LichCreepFrom = SimScalar.FromRaw(6442450944);
  public static readonly SimScalar LichCreepTo = SimScalar.FromRaw(17179869184);
  public static readonly SimScalar LichCreepGrowSeconds = SimScalar.FromRaw(12884901888);
  public static readonly SimScalar ShatterDamage = SimScalar.FromRaw(128849018880);
  public static readonly SimScalar GraveWailRadius = SimScalar.Two;
  public static readonly SimScalar WinterShadowWidth = SimScalar.Two;
  public static readonly SimScalar WinterShadowLength = SimScalar.FromRaw(25769803776);
  public static readonly SimScalar WinterOutSeconds = SimScalar.FromRaw(1717986944);
  public static readonly SimScalar WinterInSeconds = SimScalar.FromRaw(1717986944);

  public static readonly SimScalar LichRecoverySeconds = SimScalar.One;
  public static readonly SimScalar LichGlideStop = SimScalar.FromRaw(25769803776);
  public static readonly SimScalar LichGlideTrailWidth = SimScalar.Two;

  /// <summary>
  /// Like the other Lich tier lists, this holds three equal values in a Table wrapper.
  /// </summary>
  public static readonly ReadOnlyCollection<int> LichAttacksPerShatterTier
    = Table(3, 3, 3);

  public static readonly SimScalar LichShatterReach = SimScalar.FromRaw(5368709120);
  public static readonly SimScalar LichFrostBendDegrees = SimScalar.FromRaw(42949672960);
  public static readonly SimScalar LichFrostSegmentMax = SimScalar.FromRaw(17179869184);
  public static readonly SimScalar LichVolleyTrailWidth = SimScalar.One;

  public static readonly SimScalar LichSpiralSeconds = SimScalar.Two;

  /// <summary>
  /// All three sweep entries share one raw literal.
  /// </summary>
  public static readonly ReadOnlyCollection<SimScalar> LichSpiralSweepTier
    = Table(SimScalar.FromRaw(3092376453120), SimScalar.FromRaw(3092376453120), SimScalar.FromRaw(3092376453120));

  public static readonly SimScalar LichSpiralStepDegrees = SimScalar.FromRaw(68719476736);
  public static readonly SimScalar LichSpiralSpeed = SimScalar.FromRaw(85899345920);
  public static readonly SimScalar LichSpiralWidth = SimScalar.One;
  public static readonly SimScalar LichSpiralDamage = SimScalar.FromRaw(77309411328);

  public static readonly SimScalar LichTornadoSeconds = SimScalar.FromRaw(21474836480);
  public static readonly SimScalar LichTornadoSpeed = SimScalar.FromRaw(17179869184);

  public static readonly ReadOnlyCollection<SimScalar> LichTornadoPullSpeedTier
    = Table(SimScalar.FromRaw(17179869184), SimScalar.FromRaw(17179869184), SimScalar.FromRaw(17179869184));

  public static readonly ReadOnlyCollection<SimScalar> LichTornadoPullRangeTier
    = Table(SimScalar.FromRaw(21474836480), SimScalar.FromRaw(21474836480), SimScalar.FromRaw(21474836480));

  public static readonly SimScalar LichTornadoWidth = SimScalar.FromRaw(17179869184);
  public static readonly SimScalar LichTornadoTrailWidth = SimScalar.One;
  public static readonly SimScalar LichTornadoHitSeconds = SimScalar.FromRaw(1431655808);
  public static readonly SimScalar LichTornadoDps = SimScalar.FromRaw(154618822656);

  public static readonly SimScalar LichTraceSeconds = SimScalar.Two;
  public static readonly SimScalar LichTraceSpeed = SimScalar.FromRaw(103079215104);
  public static readonly SimScalar LichTraceWidth = SimScalar.One;
  public static readonly SimScalar LichTraceDamage = SimScalar.FromRaw(128849018880);
  public static readonly SimScalar LichTraceLegMax = SimScalar.FromRaw(171798691840);

  public static readonly SimScalar LichWebWidth = SimScalar.Two;

  /// <summary>
  /// There are ten lines at every tier. LichWebRetries, an integer constant near the top, stays
  /// separate from this table.
  /// </summary>
  public static readonly ReadOnlyCollection<int> LichWebLinesTier
    = Table(10, 10, 10);

  public static readonly SimScalar LichWebDamage = SimScalar.FromRaw(107374182400);

  public static readonly SimScalar LichWallLength = SimScalar.FromRaw(17179869184);
  public static readonly SimScalar LichWallThickness = SimScalar.One;
  public static readonly SimScalar LichWallAngle = SimScalar.FromRaw(515396075520);
  public static readonly SimScalar LichWallAhead = SimScalar.Two;
  public static readonly SimScalar LichWallWindUp = SimScalar.Half;

  public static readonly SimScalar LichWallFuse = SimScalar.Two;
  public static readonly SimScalar LichWallBlastHalf = SimScalar.Two;
  public static readonly SimScalar LichWallDamage = SimScalar.FromRaw(128849018880);

  public static readonly SimScalar LichStandSeconds = SimScalar.FromRaw(25769803776);
  public static readonly SimScalar LichStandDomeRadius = SimScalar.FromRaw(25769803776);
  /// <summary>
  /// LichStandStaggerThreshold uses the same raw literal as ForgeStaggerThreshold.
  /// </summary>
  public static readonly SimScalar LichStandStaggerThreshold = SimScalar.FromRaw(128849019);
  public static readonly SimScalar WardenHoldSeconds = SimScalar.FromRaw(25769803776);
  public static readonly SimScalar WardenHoldStaggerThreshold = SimScalar.FromRaw(128849019);
  public static readonly SimScalar WardenDomeRadius = SimScalar.FromRaw(12884901888);
  public static readonly SimScalar WardenDomeDistance = SimScalar.FromRaw(42949672960);

  public static readonly SimScalar HoundTomeRadius = SimScalar.One;
  public static readonly SimScalar HoundZoneSeconds = SimScalar.FromRaw(25769803776);
  public static readonly SimScalar HoundTomeShare = SimScalar.FromRaw(42949673);
  public static readonly SimScalar HoundSquallTell = SimScalar.One;
  public static readonly SimScalar HoundSquallRadius = SimScalar.FromRaw(12884901888);
  public static readonly SimScalar HoundSquallSpacing = SimScalar.FromRaw(17179869184);
  public static readonly SimScalar HoundTomeZapGap = SimScalar.FromRaw(1288490189);

  public static readonly SimScalar WardenCollapseTell = SimScalar.One;
  public static readonly SimScalar WardenCollapseDamage = SimScalar.FromRaw(64424509440);
  public static readonly SimScalar LichStandTell = SimScalar.One;

  public static readonly SimScalar LichChainSpeed = SimScalar.FromRaw(34359738368);
  public static readonly SimScalar LichChainSettleSpeed = SimScalar.FromRaw(68719476736);
  public static readonly SimScalar LichChainDamage = SimScalar.FromRaw(128849018880);
  public static readonly SimScalar LichChainJumpRange = SimScalar.FromRaw(34359738368);
  public static readonly SimScalar LichChainPauseSeconds = SimScalar.Half;
  public static readonly SimScalar LichChainRadius = SimScalar.FromRaw(1717986918);
  public static readonly SimScalar LichWinterSeatRadius = SimScalar.FromRaw(36507222016);

  /// <summary>
  /// HoundBodyRadius is a raw literal with no other field sharing it, unlike most of the Hound
  /// values below.
  /// </summary>
  public static readonly SimScalar HoundBodyRadius = SimScalar.FromRaw(6012954112);
  public static readonly SimScalar HoundLopeSpeed = SimScalar.FromRaw(34359738368);
  public static readonly SimScalar HoundZapGather = SimScalar.FromRaw(858993472);
  public static readonly SimScalar HoundZapTravel = SimScalar.FromRaw(858993472);
  public static readonly SimScalar HoundZapReform = SimScalar.FromRaw(858993472);
  public static readonly SimScalar HoundZapCooldown = SimScalar.Half;
  public static readonly SimScalar HoundZapSpeed = SimScalar.FromRaw(150323855360);
  public static readonly SimScalar HoundZapReach = SimScalar.FromRaw(27917287424);
  public static readonly SimScalar HoundZapThreshold = SimScalar.FromRaw(19327352832);
  /// <summary>
  /// The Hound damage values repeat three raw literals across several attacks, such as bite, swipe,
  /// bolt and double back. Each name is its own field.
  /// </summary>
  public static readonly SimScalar HoundBiteDamage = SimScalar.FromRaw(107374182400);
  public static readonly SimScalar HoundSwipeDamage = SimScalar.FromRaw(107374182400);
  public static readonly SimScalar HoundRushDamage = SimScalar.FromRaw(128849018880);
  public static readonly SimScalar HoundCutoffDamage = SimScalar.FromRaw(128849018880);
  public static readonly SimScalar HoundLashDamage = SimScalar.FromRaw(128849018880);
  public static readonly SimScalar HoundBoltDamage = SimScalar.FromRaw(107374182400);
  public static readonly SimScalar HoundDoubleBackDamage = SimScalar.FromRaw(107374182400);
  public static readonly SimScalar HoundChargeTrailDamage = SimScalar.FromRaw(42949672960);
  public static readonly SimScalar HoundOrbDamage = SimScalar.FromRaw(77309411328);
  public static readonly SimScalar HoundBookDamage = SimScalar.FromRaw(94489280512);
  public static readonly SimScalar HoundSquallDamage = SimScalar.FromRaw(94489280512);
  public static readonly SimScalar HoundFrenzyDamage = SimScalar.FromRaw(107374182400);
  public static readonly SimScalar HoundBiteReach = SimScalar.FromRaw(10307921920);
  public static readonly SimScalar HoundSwipeReach = SimScalar.FromRaw(12884901888);
  public static readonly SimScalar HoundBiteTell = SimScalar.FromRaw(2576980480);
  public static readonly SimScalar HoundSwipeTell = SimScalar.FromRaw(3435973888);
  public static readonly SimScalar HoundRushTell = SimScalar.One;
  public static readonly SimScalar HoundRushSpeed = SimScalar.FromRaw(103079215104);
  public static readonly SimScalar HoundRushReach = SimScalar.FromRaw(51539607552);
  public static readonly SimScalar HoundRecovery = SimScalar.One;
  public static readonly SimScalar HoundTurnDegrees = SimScalar.FromRaw(1030792151040);
  public static readonly SimScalar HoundLoopRadius = SimScalar.FromRaw(42949672960);
  public static readonly SimScalar HoundLoopLeadDegrees = SimScalar.FromRaw(107374182400);

  /// <summary>
  /// The boss movement timings are set one by one. BossHealDelaySeconds and WardenHealDelaySeconds
  /// hold the same raw literal.
  /// </summary>
  public static readonly SimScalar BossBlockedSeconds = SimScalar.FromRaw(3435973888);
  public static readonly SimScalar BossSidestepSeconds = SimScalar.One;
  public static readonly SimScalar BossStuckSeconds = SimScalar.FromRaw(6442450944);
  public static readonly SimScalar BossStuckProgress = SimScalar.FromRaw(429496736);
  public static readonly SimScalar BossWallMargin = SimScalar.Half;
  public static readonly SimScalar BossHealDelaySeconds = SimScalar.FromRaw(18897856512);
  public static readonly SimScalar HoundStackRadius = SimScalar.FromRaw(3650722304);
  public static readonly SimScalar HoundStackRing = SimScalar.FromRaw(36507222016);
  public static readonly SimScalar HoundStackDownSeconds = SimScalar.FromRaw(85899345920);
  public static readonly SimScalar GravePillarRing = SimScalar.FromRaw(38654705664);
  public static readonly SimScalar GravePillarHalf = SimScalar.FromRaw(3221225472);
  public static readonly SimScalar CalloutOrderRadius = (SimScalar)5;
  /// <summary>
  /// BoltCooldown, CardHealFraction and several ByTier fractions are raw literals ending in digits
  /// different from the earlier raw group, so equal-looking values cannot be assumed.
  /// </summary>
  public static readonly SimScalar BoltDamage = (SimScalar)20;
  public static readonly SimScalar BoltCooldown = SimScalar.FromRaw(3435973837);
  public static readonly SimScalar CardHealFraction = SimScalar.FromRaw(1288490189);
  public static readonly SimScalar MightPerStack = SimScalar.FromRaw(128849019);
  public static readonly SimScalar BoltForkSpreadDegrees = (SimScalar)30;
  public static readonly SimScalar BoltForkFraction = SimScalar.FromRaw(2576980378);
  public static readonly SimScalar BoltPierceFade = SimScalar.FromRaw(3435973837);
  public static readonly SimScalar BoltExplosiveFraction = SimScalar.Half;
  public static readonly SimScalar HeavyMovementFactor = SimScalar.Half;
  /// <summary>
  /// These lists are arrays exposed as IReadOnlyList. Code that casts one back to int[] can write
  /// its elements, unlike the Table-wrapped lists above.
  /// </summary>
  public static readonly IReadOnlyList<int> ForkChildrenByTier = new[] { 2, 3, 4 };
  public static readonly IReadOnlyList<int> PierceEnemiesByTier = new[] { 2, 3, 4 };
  /// <summary>
  /// There are three radii, one per facet tier up to FacetMaxTier. Tier(ExplosiveRadiusByTier, 0)
  /// gives zero without reading the array.
  /// </summary>
  public static readonly IReadOnlyList<SimScalar> ExplosiveRadiusByTier
    = new[] { SimScalar.FromRaw(5153960755), SimScalar.FromRaw(7730941133), SimScalar.FromRaw(10307921510) };

  public static readonly IReadOnlyList<SimScalar> BoltKnockbackMetersByTier
    = new[] { SimScalar.FromRaw(6442450944), SimScalar.FromRaw(9663676416), SimScalar.FromRaw(12884901888) };

  public static readonly IReadOnlyList<SimScalar> BackdraftDamageByTier
    = new[] { SimScalar.FromRaw(257698037760), SimScalar.FromRaw(386547056640), SimScalar.FromRaw(515396075520) };

  public static readonly IReadOnlyList<SimScalar> FiresweepMetersByTier
    = new[] { SimScalar.FromRaw(25769803776), SimScalar.FromRaw(38654705664), SimScalar.FromRaw(51539607552) };

  public static readonly IReadOnlyList<SimScalar> EscalatingBurnRateByTier
    = new[] { SimScalar.FromRaw(17179869184), SimScalar.FromRaw(25769803776), SimScalar.FromRaw(34359738368) };

  public static readonly IReadOnlyList<SimScalar> FiringLineFractionByTier
    = new[] { SimScalar.FromRaw(858993459), SimScalar.FromRaw(1288490189), SimScalar.FromRaw(1717986918) };

  public static readonly IReadOnlyList<int> AfterfallFragmentsByTier = new[] { 2, 3, 4 };

  public static readonly IReadOnlyList<SimScalar> ImpactCraterDpsByTier
    = new[] { SimScalar.FromRaw(42949672960), SimScalar.FromRaw(64424509440), SimScalar.FromRaw(85899345920) };

  /// <summary>
  /// Several tables have the same shape: One, one shared raw literal in the middle, then Two. These
  /// include ConcussionSeconds, HeatShoveMeters, DeepFreezeSeconds, FlashFreezeSeconds,
  /// EntombSeconds and ThunderstruckSeconds. Each is its own array.
  /// </summary>
  public static readonly IReadOnlyList<SimScalar> ConcussionSecondsByTier
    = new[] { SimScalar.One, SimScalar.FromRaw(6442450944), SimScalar.Two };
  public static readonly IReadOnlyList<SimScalar> RollingBoulderMetersByTier
    = new[] { SimScalar.FromRaw(17179869184), SimScalar.FromRaw(25769803776), SimScalar.FromRaw(34359738368) };

  public static readonly IReadOnlyList<int> CoronaOrbsByTier = new[] { 1, 2, 3 };
  public static readonly IReadOnlyList<SimScalar> SlingshotDamageByTier
    = new[] { SimScalar.FromRaw(128849018880), SimScalar.FromRaw(193273528320), SimScalar.FromRaw(257698037760) };

  public static readonly IReadOnlyList<SimScalar> HeatShoveMetersByTier
    = new[] { SimScalar.One, SimScalar.FromRaw(6442450944), SimScalar.Two };

  public static readonly IReadOnlyList<SimScalar> SearingBrandFractionByTier
    = new[] { SimScalar.FromRaw(429496730), SimScalar.FromRaw(644245094), SimScalar.FromRaw(858993459) };

  public static readonly IReadOnlyList<SimScalar> EchoingNovaDamageByTier
    = new[] { SimScalar.FromRaw(257698037760), SimScalar.FromRaw(386547056640), SimScalar.FromRaw(515396075520) };

  public static readonly IReadOnlyList<SimScalar> DeepFreezeSecondsByTier
    = new[] { SimScalar.One, SimScalar.FromRaw(6442450944), SimScalar.Two };

  /// <summary>
  /// The values are cast from whole numbers, so tiers 1 to 3 give 10, 15 and 20.
  /// LingeringFrostSeconds below does not vary by tier.
  /// </summary>
  public static readonly IReadOnlyList<SimScalar> LingeringFrostDpsByTier = new[] { (SimScalar)10, (SimScalar)15, (SimScalar)20 };
  public static readonly SimScalar LingeringFrostSeconds = (SimScalar)4;
  public static readonly IReadOnlyList<SimScalar> FrostStepMetersByTier = new[] { (SimScalar)4, (SimScalar)6, (SimScalar)8 };

  public static readonly IReadOnlyList<SimScalar> DeepeningColdRateByTier
    = new[] { SimScalar.Two, SimScalar.FromRaw(12884901888), SimScalar.FromRaw(17179869184) };

  public static readonly IReadOnlyList<SimScalar> GlacialBastionFractionByTier
    = new[] { SimScalar.FromRaw(858993459), SimScalar.FromRaw(1288490189), SimScalar.FromRaw(1717986918) };

  public static readonly IReadOnlyList<SimScalar> FrostwindRecoveryFractionByTier
    = new[] { SimScalar.FromRaw(858993459), SimScalar.FromRaw(1288490189), SimScalar.FromRaw(1717986918) };

  public static readonly IReadOnlyList<SimScalar> FlashFreezeSecondsByTier
    = new[] { SimScalar.One, SimScalar.FromRaw(6442450944), SimScalar.Two };

  /// <summary>
  /// AbsoluteZeroStacks is a const among the readonly scalars. As a const, its value is copied into
  /// the code that reads it.
  /// </summary>
  public const int AbsoluteZeroStacks = 3;
  public static readonly IReadOnlyList<SimScalar> ShatteringEffigyDamageByTier
    = new[] { SimScalar.FromRaw(343597383680), SimScalar.FromRaw(515396075520), SimScalar.FromRaw(687194767360) };

  public static readonly IReadOnlyList<SimScalar> FrozenIdolHealthFractionByTier
    = new[] { SimScalar.FromRaw(2576980378), SimScalar.FromRaw(3006477107), SimScalar.FromRaw(3435973837) };

  public static readonly IReadOnlyList<SimScalar> FrozenIdolSecondsByTier
    = new[] { SimScalar.FromRaw(25769803776), SimScalar.FromRaw(30064771072), SimScalar.FromRaw(34359738368) };

  /// <summary>
  /// The first entry is SimScalar.One and the other two are raw literals, so the order of the three
  /// values cannot be read from the source.
  /// </summary>
  public static readonly IReadOnlyList<SimScalar> SentinelIntervalSecondsByTier = new[] { SimScalar.One, SimScalar.FromRaw(3435973837), SimScalar.FromRaw(2576980378) };
  public static readonly IReadOnlyList<SimScalar> EntombSecondsByTier
    = new[] { SimScalar.One, SimScalar.FromRaw(6442450944), SimScalar.Two };

  public static readonly IReadOnlyList<SimScalar> ThunderlanceDamageByTier
    = new[] { SimScalar.FromRaw(343597383680), SimScalar.FromRaw(515396075520), SimScalar.FromRaw(687194767360) };

  public static readonly IReadOnlyList<SimScalar> RunningCurrentSpeedFractionByTier
    = new[] { SimScalar.FromRaw(1717986918), SimScalar.FromRaw(2576980378), SimScalar.FromRaw(3435973837) };

  public static readonly IReadOnlyList<SimScalar> SurgeRateByTier
    = new[] { SimScalar.FromRaw(51539607552), SimScalar.FromRaw(77309411328), SimScalar.FromRaw(103079215104) };

  public static readonly IReadOnlyList<SimScalar> ParalysisSecondsByTier
    = new[] { SimScalar.FromRaw(1717986918), SimScalar.FromRaw(2576980378), SimScalar.FromRaw(3435973837) };

  public static readonly IReadOnlyList<SimScalar> MagneticRadiusByTier
    = new[] { SimScalar.Two, SimScalar.FromRaw(12884901888), SimScalar.FromRaw(17179869184) };

  /// <summary>
  /// The pull speeds are whole-number casts of 2, 3 and 4. The matching radii above mix Two with
  /// raw literals.
  /// </summary>
  public static readonly IReadOnlyList<SimScalar> MagneticPullSpeedByTier = new[] { (SimScalar)2, (SimScalar)3, (SimScalar)4 };

  public static readonly IReadOnlyList<SimScalar> DetonationDamageByTier
    = new[] { SimScalar.FromRaw(343597383680), SimScalar.FromRaw(515396075520), SimScalar.FromRaw(687194767360) };

  public static readonly IReadOnlyList<SimScalar> DischargeDamageByTier
    = new[] { SimScalar.FromRaw(128849018880), SimScalar.FromRaw(193273528320), SimScalar.FromRaw(257698037760) };

  public static readonly IReadOnlyList<SimScalar> ChargedTrailDpsByTier
    = new[] { SimScalar.FromRaw(42949672960), SimScalar.FromRaw(64424509440), SimScalar.FromRaw(85899345920) };

  /// <summary>
  /// DetonationRadius shares its raw literal with ChargedTrailSeconds and StaticGroundSeconds,
  /// although they measure different things. Editing one changes only that one.
  /// </summary>
  public static readonly SimScalar DetonationRadius = SimScalar.FromRaw(17179869184);
  public static readonly SimScalar DischargeRadius = SimScalar.FromRaw(12884901888);
  public static readonly SimScalar DischargeInterval = SimScalar.One;
  public static readonly SimScalar ChargedTrailSeconds = SimScalar.FromRaw(17179869184);
  /// <summary>
  /// ChargedTrailBendCosine is a raw literal with no matching field elsewhere in this class.
  /// </summary>
  public static readonly SimScalar ChargedTrailBendCosine = SimScalar.FromRaw(4252017623);

  public static readonly IReadOnlyList<SimScalar> AftershockDamageByTier
    = new[] { SimScalar.FromRaw(171798691840), SimScalar.FromRaw(257698037760), SimScalar.FromRaw(343597383680) };

  public static readonly IReadOnlyList<SimScalar> ThunderstruckSecondsByTier
    = new[] { SimScalar.One, SimScalar.FromRaw(6442450944), SimScalar.Two };

  public static readonly IReadOnlyList<SimScalar> StaticGroundDpsByTier
    = new[] { SimScalar.FromRaw(42949672960), SimScalar.FromRaw(64424509440), SimScalar.FromRaw(85899345920) };

  /// <summary>
  /// FeedbackSecondsByTier uses the three raw fractions also found in FiringLineFractionByTier,
  /// GlacialBastionFractionByTier and FrostwindRecoveryFractionByTier.
  /// </summary>
  public static readonly IReadOnlyList<SimScalar> FeedbackSecondsByTier
    = new[] { SimScalar.FromRaw(858993459), SimScalar.FromRaw(1288490189), SimScalar.FromRaw(1717986918) };

  /// <summary>
  /// StaticGroundSeconds does not vary by tier, while StaticGroundDpsByTier above does.
  /// </summary>
  public static readonly SimScalar StaticGroundSeconds = SimScalar.FromRaw(17179869184);
}
