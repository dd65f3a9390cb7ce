/*
 * Encodes and decodes the session's game checkpoint records. These cover a run member, run
 * statistics, world roots, run state, the hub, practice mode and the wave director. Each record
 * kind has a size function, a writer and a reader. The writer checks buffer bounds and usually
 * validates before writing any byte. The reader opens a cursor limited to the stated byte count,
 * reads fields in the writer's order, validates, and then requires that exactly that many bytes
 * were consumed. Capture methods copy live world state into reusable records, and Apply methods
 * push validated records back into the SimWorld.
 */
using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Net
{
    /// <summary>
    /// Byte codec for simulation state and for the session's game checkpoint records.
    /// Every record states its own size, is validated on write and on read, and must
    /// be consumed exactly.
    /// </summary>
    public static partial class WorldSnapshot
    {
        /// <summary>
        /// Fixed record sizes in bytes. For example HubBytes is 65: three Vec2 fields (16 each),
        /// one 8-byte scalar, one 1-byte bool and two Int32 fields, 48 + 8 + 1 + 8 = 65.
        /// </summary>
        public const int RootBytes = 36, PlayerBytes = 314, HubBytes = 65, AiBytes = 10, ChainBytes = 24, EnemyBytes = 515,
            EnemyDeliveryBytes = 72, HostileBytes = 112, PickupBytes = 32, PendingSplitBytes = 48, EffigyBytes = 98,
            OrbitBytes = 53, OrbitMarkBytes = 12, WardenBytes = 197, BossBytes = 285, HazardBytes = 81, EffectBytes = 295,
            RunPlayerBytes = 315;
        /// <summary>
        /// Flow grid cap of 256 by 256 = 65536 cells, checked against FlowColumns * FlowRows in
        /// RequireGameWorld.
        /// </summary>
        internal const int MaxGameFlowCells = 256 * 256;
        /// <summary>
        /// 65536 cells * 4 bytes = 262144 bytes, which is the upper bound RequireGameBuffer
        /// enforces on every game record's count.
        /// </summary>
        internal const int MaxGameRecordBytes = MaxGameFlowCells * Int32Size;
        // An active unyielding end tick adds four bytes to a player's game record.
        internal const int PlayerGameBytes = 320;
        /// <summary>
        /// 320 + 4 = 324 bytes, the size used when UnyieldingEndTick is nonzero.
        /// </summary>
        internal const int MaxPlayerGameBytes = PlayerGameBytes + Int32Size;
        /// <summary>
        /// A BarrelSpot takes 36 bytes: Vec2 position 16, scalar health 8, and three Int32 ticks
        /// 12.
        /// </summary>
        private const int Int32Size = 4, BarrelSpotBytes = 36, MaxHoundHitIds = 16, Vec2Size = 16;
        /// <summary>
        /// PracticeSpawnBytes is 28: Kind 4, Modifier 4, Point 16 and AppearTick 4, matching the
        /// field order in the practice reader.
        /// </summary>
        private const int KitBytes = 136, SpecBytes = 44, OrderBytes = 9, PendingBytes = 29, PracticeSpawnBytes = 28, DummyMeterBytes = 380,
            FrostPatchBytes = 45, TraceHistoryBytes = 332, LichFixedBytes = 186, RecentBurstBytes = 60;

        // ---- Session "game" record codec. Each record kind sizes, validates, writes, and
        // reads only the fields it defines. --

        internal static int GameRecordBytes(RunPlayer member)
        {
            // Sizes a run member as the fixed RunPlayerBytes part plus 4 bytes per entry in five
            // variable lists. For example, 3 spells and 5 learned nodes with empty relic and
            // overflow lists give 315 + 32 = 347. The checked context turns an overflowing total
            // into an OverflowException.
            if (member == null) throw new ArgumentNullException(nameof(member));
            return checked(RunPlayerBytes + Int32Size * (member.Spellbook.Count + member.Learned.Count + member.RelicOffers.Count + member.OfferedRelics.Count + member.OverflowLevels.Count));
        }

        internal static int GameRecordBytes(RunStats stats)
        {
            if (stats == null) throw new ArgumentNullException(nameof(stats));
            // Four 4-byte fields, one 4-byte entry per Kills and Reactions slot, plus 8 bytes. For
            // example, 10 kill slots and 6 reaction slots give 4 * 20 + 8 = 88.
            return Int32Size * (4 + stats.Kills.Length + stats.Reactions.Length) + 8;
        }

        internal static int WriteGameRecord(RunPlayer member, byte[] buffer, int offset)
        {
            // The size is computed and the bounds are checked before any write, so a short buffer
            // throws before any byte of it is changed. The returned count is how far the caller
            // should advance.
            int count = GameRecordBytes(member); RequireGameBuffer(buffer, offset, count); WriteRunPlayer(buffer, ref offset, member);
            return count;
        }

        internal static int WriteGameRecord(RunStats stats, byte[] buffer, int offset)
        {
            int count = GameRecordBytes(stats); RequireGameBuffer(buffer, offset, count); WriteStats(buffer, ref offset, stats);
            return count;
        }

        /// <summary>
        /// Overwrites the member in place, reusing its lists. rebuildSheet collects whether any
        /// stat-sheet input changed: class, learned nodes, equipped relics, tiers or kit. If a
        /// check throws partway through, the member keeps the fields already read and has a null
        /// Sheet.
        /// </summary>
        internal static int ReadGameRecordInto(RunPlayer member, byte[] buffer, int offset, int count, SkillTree tree, bool rebuildSheet = false)
        {
            if (member == null) throw new ArgumentNullException(nameof(member));
            if (tree == null) throw new ArgumentNullException(nameof(tree));
            var at = GameCursor(buffer, offset, count);
            // The current sheet is held aside and detached, and a rebuild is forced when there was
            // none.
            StatSheet sheet = member.Sheet; rebuildSheet |= sheet == null; member.Sheet = null;
            member.PlayerId = at.Int32(); ClassId cls = (ClassId)at.Int32(); rebuildSheet |= member.Class != cls; member.Class = cls;
            member.Level = at.Int32(); member.UltimateFacet = at.Int32(); member.Xp = at.Int32(); member.Points = at.Int32(); member.Gold = at.Int32(); member.HeartsBought = at.Int32();
            member.Rested = at.Bool(); member.RestedWith = (RestChoice)at.Int32(); member.ShopVisited = at.Bool(); member.Vote = at.Int32(); member.FortifyPercent = at.Int32(); member.Away = at.Bool();
            member.HeldCharge = at.Scalar(); member.HeldHealth = at.Scalar();
            // HeldSlots has a fixed length, so its entries carry no count prefix.
            for (int i = 0; i < member.HeldSlots.Length; i++) member.HeldSlots[i] = (AbilityId)at.Int32();
            // The spellbook may not hold more entries than AbilityId defines.
            int spells = at.Count(Int32Size); if (spells > GameEnum<AbilityId>.Values.Count) throw new ArgumentException("Too many spellbook entries");
            member.Spellbook.Clear(); for (int i = 0; i < spells; i++) member.Spellbook.Add((AbilityId)at.Int32());
            // The learned node count is capped by the tree size, and changing it forces a sheet
            // rebuild.
            int learned = at.Count(Int32Size); if (learned > tree.Nodes.Count) throw new ArgumentException("Too many learned nodes");
            rebuildSheet |= learned != member.Learned.Count;
            for (int i = 0; i < learned; i++)
            {
                // Each node must exist in the tree and must not repeat an earlier entry. For
                // example, [4, 7, 4] fails at index 2. Existing slots are overwritten and compared
                // so that a reordering also forces a rebuild.
                int node = at.Int32();
                if (tree.Get(node) == null) throw new ArgumentException("Unknown learned node");
                for (int k = 0; k < i; k++) if (member.Learned[k] == node) throw new ArgumentException("Repeated learned node");
                if (i < member.Learned.Count) { rebuildSheet |= member.Learned[i] != node; member.Learned[i] = node; }
                else member.Learned.Add(node);
            }
            // Drops stale tail entries when the record has fewer learned nodes than the member
            // held.
            if (member.Learned.Count > learned) member.Learned.RemoveRange(learned, member.Learned.Count - learned);
            // Relic offers and offered relics are each capped at the catalog size and must name
            // known relics.
            ReadGameRelics(ref at, member.RelicOffers); ReadGameRelics(ref at, member.OfferedRelics);
            // Equipped relics and tiers are read per slot and compared with the old values to
            // decide the rebuild.
            for (int i = 0; i < member.Equipped.Length; i++) { RelicId relic = (RelicId)at.Int32(); rebuildSheet |= relic != member.Equipped[i]; member.Equipped[i] = relic; }
            for (int i = 0; i < member.Tiers.Length; i++) { int tier = at.Int32(); rebuildSheet |= tier != member.Tiers[i]; member.Tiers[i] = tier; }
            member.BasicCasts = at.Int32(); member.FireballsCast = at.Int32(); member.Rerolls = at.Int32(); member.LastBreathLeft = at.Int32();
            member.WardRefillTick = at.Int32(); member.ReviverId = at.Int32(); member.ReviveTicks = at.Int32();
            for (int i = 0; i < member.RingEnteredTick.Length; i++) member.RingEnteredTick[i] = at.Int32();
            member.ImmuneEndTick = at.Int32();
            // ReadKit's bool result is folded into rebuildSheet.
            rebuildSheet |= ReadKit(ref at, member);
            // Whole-member validation runs only after every field is read. Exact consumption is
            // then required before the sheet is restored.
            RequireGameMember(member); FinishGameRecord(ref at, count);
            // The sheet is composed again only when an input changed; otherwise the held-aside
            // sheet is reattached.
            member.Sheet = rebuildSheet ? Builds.Compose(tree, member) : sheet;
            return count;
        }

        private static void ReadGameRelics(ref Cursor at, List<RelicId> into)
        {
            int count = at.Count(Int32Size); if (count > RelicCatalog.All.Count) throw new ArgumentException("Too many relic offers");
            into.Clear();
            for (int i = 0; i < count; i++) { RelicId relic = (RelicId)at.Int32(); RequireKnownRelic(relic, "game offer"); into.Add(relic); }
        }

        /// <summary>
        /// UltimateFacet must be 0 to 2. An empty equipment slot must have tier 0. A filled slot
        /// must hold a catalog relic whose Slot equals the index, with a tier from 1 to 3, so a
        /// relic defined for slot 1 placed at index 0 is rejected.
        /// </summary>
        private static void RequireGameMember(RunPlayer member)
        {
            if (member.UltimateFacet < 0 || member.UltimateFacet > 2) throw new ArgumentException("Invalid ultimate facet");
            RequirePositiveId(member.PlayerId); RequireGameEnum(member.Class); RequireGameEnum(member.RestedWith);
            if (member.Level < 1 || member.Xp < 0 || member.Points < 0 || member.Gold < 0 || member.HeartsBought < 0 || member.FortifyPercent < 0 || member.ReviverId < 0 || member.ReviveTicks < 0)
                throw new ArgumentException("Invalid game member counters");
            for (int i = 0; i < member.HeldSlots.Length; i++) RequireKnownAbility(member.HeldSlots[i], "held slot", true);
            for (int i = 0; i < member.Spellbook.Count; i++) RequireKnownAbility(member.Spellbook[i], "spellbook", true);
            for (int i = 0; i < member.Equipped.Length; i++)
            {
                RelicId relic = member.Equipped[i]; int tier = member.Tiers[i];
                if (relic == RelicId.None) { if (tier != 0) throw new ArgumentException("Empty equipment tier"); }
                else if (!RelicCatalog.TryGet(relic, out RelicDef def) || (int)def.Slot != i || tier < 1 || tier > 3) throw new ArgumentException("Invalid game equipment");
            }
        }

        internal static int ReadGameRecordInto(RunStats stats, byte[] buffer, int offset, int count)
        {
            if (stats == null) throw new ArgumentNullException(nameof(stats));
            // The stats object is filled before validation, so a failing record still leaves its
            // values in place.
            var at = GameCursor(buffer, offset, count); ReadStats(ref at, stats);
            if (stats.ElitesKilled < 0 || stats.GoldEarned < 0 || stats.DamageDealt < (SimScalar)0) throw new ArgumentException("Invalid game totals");
            for (int i = 0; i < stats.Kills.Length; i++) if (stats.Kills[i] < 0) throw new ArgumentException("Invalid kill count");
            for (int i = 0; i < stats.Reactions.Length; i++) if (stats.Reactions[i] < 0) throw new ArgumentException("Invalid reaction count");
            return FinishGameRecord(ref at, count);
        }

        /// <summary>
        /// 8 bytes for the world refill tick and the spot count, plus 36 per spot. For example, 3
        /// spots give 116.
        /// </summary>
        private static int BarrelBytesFor(List<BarrelSpot> spots) { return 8 + spots.Count * BarrelSpotBytes; }

        private static void WriteBarrels(byte[] buffer, ref int offset, List<BarrelSpot> spots, int refillTick)
        {
            WriteInt32(buffer, ref offset, refillTick);
            WriteInt32(buffer, ref offset, spots.Count);
            foreach (BarrelSpot s in spots)
            {
                // Field order per spot must match ReadBarrels: position, health, fuse tick, refill
                // tick, cue tick.
                WriteVec2(buffer, ref offset, s.Position); WriteScalar(buffer, ref offset, s.Health); WriteInt32(buffer, ref offset, s.FuseTick);
                WriteInt32(buffer, ref offset, s.RefillTick); WriteInt32(buffer, ref offset, s.CueTick);
            }
        }

        private static int ReadBarrels(ref Cursor at, List<BarrelSpot> spots)
        {
            int refillTick = at.Int32(), count = at.Count(BarrelSpotBytes);
            // At most 12 barrel spots, and the world refill tick must be non-negative.
            if (refillTick < 0 || count > 12) throw new ArgumentException("Invalid demolition state");
            spots.Clear();
            for (int i = 0; i < count; i++)
            {
                var spot = new BarrelSpot { Position = at.Vec(), Health = at.Scalar(), FuseTick = at.Int32(), RefillTick = at.Int32(), CueTick = at.Int32() };
                // Ticks and health must be non-negative. A spot with positive health may not have
                // a fuse tick. When Solid is true, both refill and cue ticks must be zero.
                if (spot.Health < (SimScalar)0 || spot.FuseTick < 0 || spot.RefillTick < 0 || spot.CueTick < 0 ||
                    (spot.Health > (SimScalar)0 && spot.FuseTick != 0) || (spot.Solid && (spot.RefillTick != 0 || spot.CueTick != 0)))
                    throw new ArgumentException("Invalid barrel spot");
                spots.Add(spot);
            }
            // Returns the world-level refill tick for the caller to store, since the spots list is
            // filled directly.
            return refillTick;
        }

        /// <summary>Captures the world's game checkpoint fields into a reusable record.</summary>
        internal static void CaptureGameWorldInto(GameWorldRecord record, SimWorld world)
        {
            // Both arguments are required, and the thrown exception carries no parameter name.
            if (record == null || world == null) throw new ArgumentNullException();
            record.Tick = world.Tick; record.NextId = world.NextIdPeek; record.RandomState = world.RandomState; record.EnemyScale = world.EnemyScale;
            record.FlowBuiltTick = world.Flow.BuiltTick; record.FlowColumns = world.Flow.Columns; record.FlowRows = world.Flow.Rows; record.FlowOrigin = world.Flow.Origin;
            record.NextLavaTick = world.NextLavaTick; record.NextStrikeTick = world.NextStrikeTick; record.HasRun = world.Run != null;
            record.HasHub = world.Hub != null; record.HasDirector = world.Director != null; record.HasPractice = world.Run?.Practice != null;
            // Room shape is found by object identity, not by value. Open means world.Room is the
            // layout's Shape, Sealed means it is SealedShape, and anything else is Explicit. With
            // no run and a null room, ReferenceEquals(null, null) holds, so the mode is Open.
            record.ShapeMode = ReferenceEquals(world.Room, world.Run?.Layout?.Shape) ? GameRoomShapeMode.Open : ReferenceEquals(world.Room, world.Run?.Layout?.SealedShape) ? GameRoomShapeMode.Sealed : GameRoomShapeMode.Explicit;
            // Seeds come from the flow grid. RequireGameWorld later demands that they are strictly
            // ascending cell indices.
            record.FlowSeeds.Clear(); world.Flow.SeedCells(record.FlowSeeds);
            record.Grates.Clear(); record.Grates.AddRange(world.Grates);
            record.BarrelSpots.Clear(); record.BarrelSpots.AddRange(world.BarrelSpots); record.NextBarrelRefillTick = world.NextBarrelRefillTick;
        }

        /// <summary>
        /// The 69 covers the fixed fields (61 bytes: nine Int32s, the 8-byte scale, the 16-byte
        /// origin, four bools, one shape byte) plus the 4-byte counts for seeds and grates. Each
        /// seed adds 4 bytes, each grate adds 16, and the barrels add BarrelBytesFor.
        /// </summary>
        internal static int GameRecordBytes(GameWorldRecord record) { return checked(69 + record.FlowSeeds.Count * Int32Size + record.Grates.Count * Vec2Size + BarrelBytesFor(record.BarrelSpots)); }

        internal static int WriteGameRecord(GameWorldRecord record, byte[] buffer, int offset)
        {
            // The record is validated before writing, so an invalid record never reaches the
            // buffer.
            int count = GameRecordBytes(record); RequireGameBuffer(buffer, offset, count); RequireGameWorld(record);
            WriteInt32(buffer, ref offset, record.Tick); WriteInt32(buffer, ref offset, record.NextId); WriteUInt32(buffer, ref offset, record.RandomState); WriteScalar(buffer, ref offset, record.EnemyScale);
            WriteInt32(buffer, ref offset, record.FlowBuiltTick); WriteInt32(buffer, ref offset, record.FlowColumns); WriteInt32(buffer, ref offset, record.FlowRows); WriteVec2(buffer, ref offset, record.FlowOrigin);
            WriteInt32(buffer, ref offset, record.NextLavaTick); WriteInt32(buffer, ref offset, record.NextStrikeTick); WriteBool(buffer, ref offset, record.HasRun); WriteBool(buffer, ref offset, record.HasHub); WriteBool(buffer, ref offset, record.HasDirector); WriteBool(buffer, ref offset, record.HasPractice); buffer[offset++] = (byte)record.ShapeMode;
            WriteIdList(buffer, ref offset, record.FlowSeeds); WriteInt32(buffer, ref offset, record.Grates.Count); foreach (Vec2 grate in record.Grates) WriteVec2(buffer, ref offset, grate);
            WriteBarrels(buffer, ref offset, record.BarrelSpots, record.NextBarrelRefillTick);
            return count;
        }

        internal static int ReadGameRecordInto(GameWorldRecord record, byte[] buffer, int offset, int count)
        {
            var at = GameCursor(buffer, offset, count);
            record.Tick = at.Int32(); record.NextId = at.Int32(); record.RandomState = at.UInt32(); record.EnemyScale = at.Scalar();
            record.FlowBuiltTick = at.Int32(); record.FlowColumns = at.Int32(); record.FlowRows = at.Int32(); record.FlowOrigin = at.Vec();
            // ShapeMode is one byte. Its value is checked against the defined modes in
            // RequireGameWorld.
            record.NextLavaTick = at.Int32(); record.NextStrikeTick = at.Int32(); record.HasRun = at.Bool(); record.HasHub = at.Bool(); record.HasDirector = at.Bool(); record.HasPractice = at.Bool(); record.ShapeMode = (GameRoomShapeMode)at.Byte();
            ReadIdList(ref at, record.FlowSeeds); int grates = at.Count(Vec2Size); record.Grates.Clear(); for (int i = 0; i < grates; i++) record.Grates.Add(at.Vec());
            // Validation happens after the whole record is read, so a rejected buffer still leaves
            // the record overwritten.
            record.NextBarrelRefillTick = ReadBarrels(ref at, record.BarrelSpots); RequireGameWorld(record);
            return FinishGameRecord(ref at, count);
        }

        private static void RequireGameWorld(GameWorldRecord record)
        {
            // RandomState must be nonzero and NextId at least 1. Columns and rows must be both
            // zero or both positive. Their product is taken in long so that huge sides cannot
            // wrap; 300 by 300 = 90000 exceeds 65536 and is rejected. Practice also requires a
            // run.
            if (record.Tick < 0 || record.NextId < 1 || record.RandomState == 0 || record.EnemyScale < (SimScalar)0 || record.NextLavaTick < 0 || record.NextStrikeTick < 0 ||
                record.FlowColumns < 0 || record.FlowRows < 0 || (record.FlowColumns == 0) != (record.FlowRows == 0) || (long)record.FlowColumns * record.FlowRows > MaxGameFlowCells ||
                (record.HasPractice && !record.HasRun)) throw new ArgumentException("Invalid game world roots");
            // The int product is in range here because the long check above has already capped it.
            RequireGameEnum(record.ShapeMode); int cells = record.FlowColumns * record.FlowRows;
            // Seeds must lie in [0, cells) and rise strictly, which also rules out duplicates. For
            // example, 3, 3 is rejected, and with zero cells any seed is rejected.
            for (int i = 0; i < record.FlowSeeds.Count; i++) if (record.FlowSeeds[i] < 0 || record.FlowSeeds[i] >= cells || (i > 0 && record.FlowSeeds[i] <= record.FlowSeeds[i - 1])) throw new ArgumentException("Invalid or repeated flow seed");
        }

        /// <summary>
        /// Validates again, then restores only the tick, id counter, random state, enemy scale,
        /// lava and strike ticks, grates and barrels. Flow fields, presence flags and ShapeMode are
        /// not applied by this method.
        /// </summary>
        internal static void ApplyGameWorld(SimWorld world, GameWorldRecord record)
        {
            RequireGameWorld(record);
            world.Tick = record.Tick; world.RestoreNextId(record.NextId); world.RestoreRandomState(record.RandomState); world.EnemyScale = record.EnemyScale;
            world.NextLavaTick = record.NextLavaTick; world.NextStrikeTick = record.NextStrikeTick;
            world.Grates.Clear(); world.Grates.AddRange(record.Grates);
            Replace(world.BarrelSpots, record.BarrelSpots); world.NextBarrelRefillTick = record.NextBarrelRefillTick;
        }

        /// <summary>
        /// Fixed 50 bytes: twelve Int32 fields (48) plus two bools (2).
        /// </summary>
        internal static int GameRecordBytes(RunState run) { return 50; }

        internal static int WriteGameRecord(RunState run, byte[] buffer, int offset)
        {
            // The literal 50 here and in the return must stay equal to GameRecordBytes(RunState)
            // and to the field list below.
            RequireGameBuffer(buffer, offset, 50); RequireGameRunScalars(run);
            WriteInt32(buffer, ref offset, (int)run.Phase); WriteBool(buffer, ref offset, run.Over); WriteInt32(buffer, ref offset, run.StartTick); WriteInt32(buffer, ref offset, run.EndTick);
            WriteInt32(buffer, ref offset, run.PartyGoldCarry); WriteInt32(buffer, ref offset, run.MomentumKills); WriteInt32(buffer, ref offset, run.MomentumLastKillTick);
            WriteInt32(buffer, ref offset, run.MomentumRecovery); WriteInt32(buffer, ref offset, run.VotedDoor); WriteInt32(buffer, ref offset, run.DoorCountdownEndTick);
            WriteBool(buffer, ref offset, run.DoorsLocked); WriteInt32(buffer, ref offset, run.BossHealTick); WriteInt32(buffer, ref offset, run.RoomXp); WriteInt32(buffer, ref offset, run.RoomGold);
            return 50;
        }

        internal static int ReadGameRecordInto(RunState run, byte[] buffer, int offset, int count)
        {
            var at = GameCursor(buffer, offset, count);
            run.Phase = (RoomPhase)at.Int32(); run.Over = at.Bool(); run.StartTick = at.Int32(); run.EndTick = at.Int32(); run.PartyGoldCarry = at.Int32(); run.MomentumKills = at.Int32();
            run.MomentumLastKillTick = at.Int32(); run.MomentumRecovery = at.Int32(); run.VotedDoor = at.Int32(); run.DoorCountdownEndTick = at.Int32(); run.DoorsLocked = at.Bool();
            run.BossHealTick = at.Int32(); run.RoomXp = at.Int32(); run.RoomGold = at.Int32(); RequireGameRunScalars(run);
            return FinishGameRecord(ref at, count);
        }

        private static void RequireGameRunScalars(RunState run)
        {
            if (run == null) throw new ArgumentNullException(nameof(run));
            RequireGameEnum(run.Phase);
            // All ticks and counters must be non-negative, MomentumRecovery must be below 1000,
            // and VotedDoor must lie from -1 through 2.
            if (run.StartTick < 0 || run.EndTick < 0 || run.PartyGoldCarry < 0 || run.MomentumKills < 0 || run.MomentumLastKillTick < 0 || run.MomentumRecovery < 0 || run.MomentumRecovery >= 1000 ||
                run.VotedDoor < -1 || run.VotedDoor >= 3 || run.DoorCountdownEndTick < 0 || run.BossHealTick < 0 || run.RoomXp < 0 || run.RoomGold < 0)
                throw new ArgumentException("Invalid game run scalars");
        }

        internal static void CaptureGameHubInto(GameHubRecord record, HubState hub)
        {
            if (record == null || hub == null) throw new ArgumentNullException();
            // A null practice portal is stored as Vec2.Zero with HasPractice false, because the
            // record field is not nullable.
            record.Portal = hub.Portal; record.RunGateRadius = hub.RunGateRadius; record.HasPractice = hub.PracticePortal != null; record.PracticePortal = hub.PracticePortal ?? Vec2.Zero;
            record.PracticeFacing = hub.PracticeFacing; record.CountdownEndTick = hub.CountdownEndTick; record.VotedZone = hub.VotedZone;
        }

        internal static int GameRecordBytes(GameHubRecord record) { return HubBytes; }

        internal static int WriteGameRecord(GameHubRecord record, byte[] buffer, int offset)
        {
            RequireGameBuffer(buffer, offset, HubBytes); RequireGameHub(record);
            WriteVec2(buffer, ref offset, record.Portal); WriteScalar(buffer, ref offset, record.RunGateRadius); WriteBool(buffer, ref offset, record.HasPractice);
            WriteVec2(buffer, ref offset, record.PracticePortal); WriteVec2(buffer, ref offset, record.PracticeFacing); WriteInt32(buffer, ref offset, record.CountdownEndTick); WriteInt32(buffer, ref offset, record.VotedZone);
            return HubBytes;
        }

        internal static int ReadGameRecordInto(GameHubRecord record, byte[] buffer, int offset, int count)
        {
            var at = GameCursor(buffer, offset, count);
            record.Portal = at.Vec(); record.RunGateRadius = at.Scalar(); record.HasPractice = at.Bool(); record.PracticePortal = at.Vec(); record.PracticeFacing = at.Vec(); record.CountdownEndTick = at.Int32(); record.VotedZone = at.Int32();
            RequireGameHub(record); return FinishGameRecord(ref at, count);
        }

        private static void RequireGameHub(GameHubRecord record)
        {
            // VotedZone may range from -1 to 0 without practice and from -1 to 1 with it. Without
            // practice, portal and facing must both be zero; with practice, facing must be
            // nonzero.
            if (record.RunGateRadius < (SimScalar)0 || record.CountdownEndTick < 0 || record.VotedZone < -1 || record.VotedZone >= (record.HasPractice ? 2 : 1) ||
                (!record.HasPractice && (record.PracticePortal != Vec2.Zero || record.PracticeFacing != Vec2.Zero)) || (record.HasPractice && record.PracticeFacing == Vec2.Zero)) throw new ArgumentException("Invalid game hub");
        }

        internal static void ApplyGameHub(SimWorld world, GameHubRecord record)
        {
            // A null record removes the hub from the world.
            if (record == null) { world.RestoreHub(null); return; }
            RequireGameHub(record); HubState hub = world.Hub;
            // The existing hub is kept only when its portal, radius, practice portal and facing
            // all match. Otherwise a new HubState is built. Countdown and vote are copied either
            // way.
            if (hub == null || hub.Portal != record.Portal || hub.RunGateRadius != record.RunGateRadius || hub.PracticePortal != (record.HasPractice ? record.PracticePortal : null) || hub.PracticeFacing != record.PracticeFacing)
                hub = new HubState(record.Portal, record.HasPractice ? record.PracticePortal : null, record.PracticeFacing, record.RunGateRadius);
            hub.CountdownEndTick = record.CountdownEndTick; hub.VotedZone = record.VotedZone; world.RestoreHub(hub);
        }

        internal static int GameRecordBytes(PracticeState practice) { return PracticeBytes(practice); }

        internal static int WriteGameRecord(PracticeState practice, byte[] buffer, int offset)
        {
            int count = PracticeBytes(practice); RequireGameBuffer(buffer, offset, count); RequireGamePractice(practice); WritePractice(buffer, ref offset, practice);
            return count;
        }

        internal static int ReadGameRecordInto(PracticeState practice, byte[] buffer, int offset, int count)
        {
            var at = GameCursor(buffer, offset, count);
            // Pending spawns are rebuilt from scratch, while dummy meters below are reused by
            // index.
            int spawns = at.Count(PracticeSpawnBytes); practice.Pending.Clear();
            for (int i = 0; i < spawns; i++) practice.Pending.Add(new PracticeSpawn { Kind = (EnemyKind)at.Int32(), Modifier = (EnemyModifier)at.Int32(), Point = at.Vec(), AppearTick = at.Int32() });
            practice.NextPoint = at.Int32(); practice.PortalCountdownEndTick = at.Int32(); practice.NoCooldowns = at.Bool(); practice.Floor = at.Int32();
            // No more than three dummy meters are allowed.
            int dummies = at.Count(DummyMeterBytes); if (dummies > 3) throw new ArgumentException("Too many practice dummies");
            for (int i = 0; i < dummies; i++)
            {
                // Reuses the meter at index i when one exists; otherwise it creates one for the
                // read id. The id is assigned in both cases.
                int id = at.Int32(); DummyMeter meter = i < practice.Dummies.Count ? practice.Dummies[i] : new DummyMeter(id); meter.EnemyId = id;
                meter.LastHitTick = at.Int32(); meter.SessionStartTick = at.Int32(); meter.SessionTotal = at.Scalar();
                for (int y = 0; y < meter.Buckets.Length; y++) meter.Buckets[y] = at.Scalar();
                for (int y = 0; y < meter.Stamps.Length; y++) meter.Stamps[y] = at.Int32();
                // A new meter is appended only when i equals the list length, which keeps the list
                // contiguous as i rises from 0.
                if (i == practice.Dummies.Count) practice.Dummies.Add(meter);
            }
            // Trims meters beyond the record's count.
            if (practice.Dummies.Count > dummies) practice.Dummies.RemoveRange(dummies, practice.Dummies.Count - dummies);
            RequireGamePractice(practice); return FinishGameRecord(ref at, count);
        }

        private static void RequireGamePractice(PracticeState practice)
        {
            // Floor must be 1 to 30, and the list may hold at most three dummies.
            if (practice.NextPoint < 0 || practice.PortalCountdownEndTick < 0 || practice.Floor < 1 || practice.Floor > 30 || practice.Dummies.Count > 3)
                throw new ArgumentException("Invalid practice roots");
            foreach (PracticeSpawn spawn in practice.Pending)
            {
                // Each pending spawn must be a spawnable kind with a non-negative appear tick and
                // a defined modifier.
                if (!PracticeRules.Spawnable(spawn.Kind) || spawn.AppearTick < 0) throw new ArgumentException("Invalid practice spawn");
                RequireGameEnum(spawn.Modifier);
            }
            for (int i = 0; i < practice.Dummies.Count; i++)
            {
                DummyMeter meter = practice.Dummies[i]; RequirePositiveId(meter.EnemyId);
                // Dummy enemy ids must be positive and must not repeat.
                for (int y = 0; y < i; y++) if (practice.Dummies[y].EnemyId == meter.EnemyId) throw new ArgumentException("Repeated practice dummy");
                if (meter.LastHitTick < 0 || meter.SessionStartTick < 0 || meter.SessionTotal < (SimScalar)0) throw new ArgumentException("Invalid dummy clock");
                // Buckets must be non-negative. A stamp may be negative only when it equals
                // int.MinValue.
                for (int y = 0; y < meter.Buckets.Length; y++)
                    if (meter.Buckets[y] < (SimScalar)0 || (meter.Stamps[y] < 0 && meter.Stamps[y] != int.MinValue))
                        throw new ArgumentException("Invalid dummy meter");
            }
        }

        /// <summary>
        /// A null director captures a null state.
        /// </summary>
        internal static void CaptureGameDirectorInto(GameDirectorRecord record, WaveDirector director) { record.State = director?.Capture(); }

        internal static int GameRecordBytes(GameDirectorRecord record)
        {
            // Callers must not size or write a director record when State is null.
            if (record.State == null) throw new ArgumentException("Absent director has no record");
            return BytesForDirector(record.State);
        }

        internal static int WriteGameRecord(GameDirectorRecord record, byte[] buffer, int offset)
        {
            int count = GameRecordBytes(record); RequireGameBuffer(buffer, offset, count); RequireRestorableDirector(record.State);
            WriteDirector(buffer, ref offset, record.State); return count;
        }

        internal static int ReadGameRecordInto(GameDirectorRecord record, byte[] buffer, int offset, int count)
        {
            // The state is read into a local and checked before being assigned, so the record
            // keeps its old state when reading fails.
            var at = GameCursor(buffer, offset, count); WaveDirectorState state = ReadDirector(ref at); RequireRestorableDirector(state); FinishGameRecord(ref at, count);
            record.State = state; return count;
        }

        /// <summary>
        /// A null record or a null state restores a null director.
        /// </summary>
        internal static void ApplyGameDirector(SimWorld world, GameDirectorRecord record) { world.RestoreDirector(record?.State); }

        private static void RequireGameBuffer(byte[] buffer, int offset, int count)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            // Testing offset > buffer.Length - count avoids the overflow that offset + count could
            // produce. For example, a buffer of 100 with offset 60 and count 50 fails because 60 >
            // 50.
            if (offset < 0 || count < 0 || count > MaxGameRecordBytes || offset > buffer.Length - count)
                throw new ArgumentOutOfRangeException(nameof(count), "Game record exceeds its bounded payload");
        }

        /// <summary>
        /// The cursor covers exactly count bytes starting at offset, after the same bounds check
        /// the writers use.
        /// </summary>
        private static Cursor GameCursor(byte[] buffer, int offset, int count) { RequireGameBuffer(buffer, offset, count); return new Cursor(buffer, offset, count); }

        private static int FinishGameRecord(ref Cursor at, int count)
        {
            // Reading fewer bytes than the stated count is an error, so a record must be consumed
            // exactly.
            if (at.Consumed != count) throw new ArgumentException("Game record has trailing bytes");
            return count;
        }

        /// <summary>
        /// Membership in GameEnum&lt;T&gt;.Values rejects numeric values that the enum does not
        /// define.
        /// </summary>
        private static void RequireGameEnum<T>(T value) where T : struct, Enum { if (!GameEnum<T>.Values.Contains(value)) throw new ArgumentOutOfRangeException(nameof(value), "Unknown game record selector"); }

        internal static int GameRecordBytes(PlayerState record)
        {
            if (record == null) throw new ArgumentNullException(nameof(record));
            // 320 bytes normally, or 324 when UnyieldingEndTick is nonzero, matching the extra
            // Int32 described above.
            return record.UnyieldingEndTick == 0 ? PlayerGameBytes : MaxPlayerGameBytes;
        }
    }
}
