/*
 * Serializes single game entities and the room context into byte buffers and reads them back.
 * Every entity type has three overloads: one computes the record size, one writes the record, and
 * one reads it into an existing object. Each write checks the buffer and the record before writing
 * any bytes, then confirms that the number of bytes written matches the computed size. Each read
 * opens a bounded Cursor, fills the target and validates it, so the target is already overwritten
 * if validation throws. The Require helpers hold the value rules shared by writes and reads.
 */
using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Net
{
    public static partial class WorldSnapshot
    {
        /// <summary>
        /// Writes a player with arguments 0 and true to WritePlayer. The buffer and the record are
        /// checked before anything is written, so an invalid player throws with the buffer
        /// untouched. The final comparison catches any gap between GameRecordBytes and the bytes
        /// WritePlayer actually emits, and it throws rather than returning a wrong length.
        /// </summary>
        internal static int WriteGameRecord(PlayerState record, byte[] buffer, int offset)
        {
            // The size comes from the PlayerState overload of GameRecordBytes, so any change to
            // what WritePlayer emits must be matched there, or the check below throws on every
            // write.
            int n = GameRecordBytes(record);
            RequireGameBuffer(buffer, offset, n);
            RequireGameRecord(record);
            int start = offset;
            WritePlayer(buffer, ref offset, record, 0, true);
            if (offset - start != n)
            {
                throw new System.InvalidOperationException("Game record size mismatch");
            }

            return n;
        }

        /// <summary>
        /// Reads a player into an existing object and returns what FinishGameRecord reports for the
        /// cursor and count. Fields are assigned before RequireGameRecord runs, so on a validation
        /// failure into already holds the decoded, invalid values.
        /// </summary>
        internal static int ReadGameRecordInto(PlayerState into, byte[] buffer, int offset, int count)
        {
            if (into == null)
            {
                throw new System.ArgumentNullException("into");
            }

            // The cursor is bounded by offset and count, so reads past the stated range are the
            // cursor's concern and not this method's.
            Cursor at = GameCursor(buffer, offset, count);
            ReadPlayerInto(ref at, into, 0, true);
            // Runs after decoding, so the same rules apply to records that come in as to records
            // that go out.
            RequireGameRecord(into);
            return FinishGameRecord(ref at, count);
        }

        /// <summary>
        /// Enemies have a fixed-size layout, so the size does not depend on any list inside the
        /// record. Only the null check touches the record.
        /// </summary>
        internal static int GameRecordBytes(EnemyState record)
        {
            if (record == null)
            {
                throw new System.ArgumentNullException("record");
            }

            return EnemyBytes;
        }

        /// <summary>
        /// Same write sequence as the player overload: buffer check, record check, write, then a
        /// size check against EnemyBytes.
        /// </summary>
        internal static int WriteGameRecord(EnemyState record, byte[] buffer, int offset)
        {
            int n = GameRecordBytes(record);
            RequireGameBuffer(buffer, offset, n);
            RequireGameRecord(record);
            int start = offset;
            WriteEnemy(buffer, ref offset, record);
            if (offset - start != n)
            {
                throw new System.InvalidOperationException("Game record size mismatch");
            }

            return n;
        }

        /// <summary>
        /// Decodes into an existing enemy. Validation runs afterwards, which includes checking that
        /// the AI state belongs to the machine for the decoded kind.
        /// </summary>
        internal static int ReadGameRecordInto(EnemyState into, byte[] buffer, int offset, int count)
        {
            if (into == null)
            {
                throw new System.ArgumentNullException("into");
            }

            Cursor at = GameCursor(buffer, offset, count);
            ReadEnemyInto(ref at, into);
            RequireGameRecord(into);
            return FinishGameRecord(ref at, count);
        }

        /// <summary>
        /// Effect records vary in length. A fixed EffectBytes head is followed by one Int32Size
        /// slot for each hit enemy and each labelled partner. For example, 3 hit enemies and 2
        /// partners give EffectBytes + 5 * Int32Size. The checked context turns an arithmetic
        /// overflow into an OverflowException rather than a wrapped size.
        /// </summary>
        internal static int GameRecordBytes(EffectState record)
        {
            if (record == null)
            {
                throw new System.ArgumentNullException("record");
            }

            return checked(EffectBytes + (record.HitEnemies.Count + record.LabelledPartners.Count) * Int32Size);
        }

        /// <summary>
        /// The size is taken from the current list counts. If HitEnemies or LabelledPartners
        /// changes between the size call and WriteEffect, the mismatch check throws.
        /// </summary>
        internal static int WriteGameRecord(EffectState record, byte[] buffer, int offset)
        {
            int n = GameRecordBytes(record);
            RequireGameBuffer(buffer, offset, n);
            RequireGameRecord(record);
            int start = offset;
            WriteEffect(buffer, ref offset, record);
            if (offset - start != n)
            {
                throw new System.InvalidOperationException("Game record size mismatch");
            }

            return n;
        }

        /// <summary>
        /// Passes true to ReadEffectInto, as the write path's counterpart does for players. The
        /// list lengths come from the buffer, not from the target's existing lists.
        /// </summary>
        internal static int ReadGameRecordInto(EffectState into, byte[] buffer, int offset, int count)
        {
            if (into == null)
            {
                throw new System.ArgumentNullException("into");
            }

            Cursor at = GameCursor(buffer, offset, count);
            ReadEffectInto(ref at, into, true);
            RequireGameRecord(into);
            return FinishGameRecord(ref at, count);
        }

        /// <summary>
        /// Fixed-size layout for hostile records, so the result is always HostileBytes for a
        /// non-null record.
        /// </summary>
        internal static int GameRecordBytes(HostileState record)
        {
            if (record == null)
            {
                throw new System.ArgumentNullException("record");
            }

            return HostileBytes;
        }

        /// <summary>
        /// Validation covers the id and three enum fields (BossShot, Reacted, ReflectedElement)
        /// before any byte is written.
        /// </summary>
        internal static int WriteGameRecord(HostileState record, byte[] buffer, int offset)
        {
            int n = GameRecordBytes(record);
            RequireGameBuffer(buffer, offset, n);
            RequireGameRecord(record);
            int start = offset;
            WriteHostile(buffer, ref offset, record);
            if (offset - start != n)
            {
                throw new System.InvalidOperationException("Game record size mismatch");
            }

            return n;
        }

        internal static int ReadGameRecordInto(HostileState into, byte[] buffer, int offset, int count)
        {
            if (into == null)
            {
                throw new System.ArgumentNullException("into");
            }

            Cursor at = GameCursor(buffer, offset, count);
            ReadHostileInto(ref at, into);
            RequireGameRecord(into);
            return FinishGameRecord(ref at, count);
        }

        /// <summary>
        /// Delivery records are fixed-size. EnemyDeliveryBytes must equal the total of the eleven
        /// fields that WriteEnemyDelivery emits.
        /// </summary>
        internal static int GameRecordBytes(EnemyDeliveryState record)
        {
            if (record == null)
            {
                throw new System.ArgumentNullException("record");
            }

            return EnemyDeliveryBytes;
        }

        /// <summary>
        /// The delivery rules in RequireGameRecord run before any write, so a delivery that arrives
        /// before it is released never reaches the buffer.
        /// </summary>
        internal static int WriteGameRecord(EnemyDeliveryState record, byte[] buffer, int offset)
        {
            int n = GameRecordBytes(record);
            RequireGameBuffer(buffer, offset, n);
            RequireGameRecord(record);
            int start = offset;
            WriteEnemyDelivery(buffer, ref offset, record);
            if (offset - start != n)
            {
                throw new System.InvalidOperationException("Game record size mismatch");
            }

            return n;
        }

        /// <summary>
        /// The kind and element enums are cast straight from integers in ReadEnemyDeliveryInto.
        /// Range checking happens only in the RequireGameRecord call that follows.
        /// </summary>
        internal static int ReadGameRecordInto(EnemyDeliveryState into, byte[] buffer, int offset, int count)
        {
            if (into == null)
            {
                throw new System.ArgumentNullException("into");
            }

            Cursor at = GameCursor(buffer, offset, count);
            ReadEnemyDeliveryInto(ref at, into);
            RequireGameRecord(into);
            return FinishGameRecord(ref at, count);
        }

        /// <summary>
        /// Pickups are fixed-size, and their only value rule is a positive id.
        /// </summary>
        internal static int GameRecordBytes(PickupState record)
        {
            if (record == null)
            {
                throw new System.ArgumentNullException("record");
            }

            return PickupBytes;
        }

        internal static int WriteGameRecord(PickupState record, byte[] buffer, int offset)
        {
            int n = GameRecordBytes(record);
            RequireGameBuffer(buffer, offset, n);
            RequireGameRecord(record);
            int start = offset;
            WritePickup(buffer, ref offset, record);
            if (offset - start != n)
            {
                throw new System.InvalidOperationException("Game record size mismatch");
            }

            return n;
        }

        internal static int ReadGameRecordInto(PickupState into, byte[] buffer, int offset, int count)
        {
            if (into == null)
            {
                throw new System.ArgumentNullException("into");
            }

            Cursor at = GameCursor(buffer, offset, count);
            ReadPickupInto(ref at, into);
            RequireGameRecord(into);
            return FinishGameRecord(ref at, count);
        }

        /// <summary>
        /// Hazards are fixed-size. Their value rules are the positive id plus whatever
        /// RequireRestorableHazard enforces.
        /// </summary>
        internal static int GameRecordBytes(HazardState record)
        {
            if (record == null)
            {
                throw new System.ArgumentNullException("record");
            }

            return HazardBytes;
        }

        internal static int WriteGameRecord(HazardState record, byte[] buffer, int offset)
        {
            int n = GameRecordBytes(record);
            RequireGameBuffer(buffer, offset, n);
            RequireGameRecord(record);
            int start = offset;
            WriteHazard(buffer, ref offset, record);
            if (offset - start != n)
            {
                throw new System.InvalidOperationException("Game record size mismatch");
            }

            return n;
        }

        internal static int ReadGameRecordInto(HazardState into, byte[] buffer, int offset, int count)
        {
            if (into == null)
            {
                throw new System.ArgumentNullException("into");
            }

            Cursor at = GameCursor(buffer, offset, count);
            ReadHazardInto(ref at, into);
            RequireGameRecord(into);
            return FinishGameRecord(ref at, count);
        }

        /// <summary>
        /// Pending splits are fixed-size. Validation checks ParentId rather than an Id field.
        /// </summary>
        internal static int GameRecordBytes(PendingSplit record)
        {
            if (record == null)
            {
                throw new System.ArgumentNullException("record");
            }

            return PendingSplitBytes;
        }

        internal static int WriteGameRecord(PendingSplit record, byte[] buffer, int offset)
        {
            int n = GameRecordBytes(record);
            RequireGameBuffer(buffer, offset, n);
            RequireGameRecord(record);
            int start = offset;
            WritePendingSplit(buffer, ref offset, record);
            if (offset - start != n)
            {
                throw new System.InvalidOperationException("Game record size mismatch");
            }

            return n;
        }

        internal static int ReadGameRecordInto(PendingSplit into, byte[] buffer, int offset, int count)
        {
            if (into == null)
            {
                throw new System.ArgumentNullException("into");
            }

            Cursor at = GameCursor(buffer, offset, count);
            ReadPendingSplitInto(ref at, into);
            RequireGameRecord(into);
            return FinishGameRecord(ref at, count);
        }

        /// <summary>
        /// Effigies are fixed-size. Both the effigy id and the owner id must be positive.
        /// </summary>
        internal static int GameRecordBytes(EffigyState record)
        {
            if (record == null)
            {
                throw new System.ArgumentNullException("record");
            }

            return EffigyBytes;
        }

        internal static int WriteGameRecord(EffigyState record, byte[] buffer, int offset)
        {
            int n = GameRecordBytes(record);
            RequireGameBuffer(buffer, offset, n);
            RequireGameRecord(record);
            int start = offset;
            WriteEffigy(buffer, ref offset, record);
            if (offset - start != n)
            {
                throw new System.InvalidOperationException("Game record size mismatch");
            }

            return n;
        }

        internal static int ReadGameRecordInto(EffigyState into, byte[] buffer, int offset, int count)
        {
            if (into == null)
            {
                throw new System.ArgumentNullException("into");
            }

            Cursor at = GameCursor(buffer, offset, count);
            ReadEffigyInto(ref at, into);
            RequireGameRecord(into);
            return FinishGameRecord(ref at, count);
        }

        /// <summary>
        /// Orbit records have 61 fixed bytes, plus OrbitMarkBytes for each mark and Int32Size for
        /// each labelled partner. For example, 2 marks and 1 partner give 61 + 2 * OrbitMarkBytes +
        /// Int32Size. The checked arithmetic throws on overflow.
        /// </summary>
        internal static int GameRecordBytes(OrbitState record)
        {
            if (record == null)
            {
                throw new System.ArgumentNullException("record");
            }

            return checked(61 + record.Marks.Count * OrbitMarkBytes + record.LabelledPartners.Count * Int32Size);
        }

        /// <summary>
        /// The size depends on the Marks and LabelledPartners counts at call time. WriteOrbit must
        /// emit exactly the 61-byte head plus those entries, or the size check throws.
        /// </summary>
        internal static int WriteGameRecord(OrbitState record, byte[] buffer, int offset)
        {
            int n = GameRecordBytes(record);
            RequireGameBuffer(buffer, offset, n);
            RequireGameRecord(record);
            int start = offset;
            WriteOrbit(buffer, ref offset, record);
            if (offset - start != n)
            {
                throw new System.InvalidOperationException("Game record size mismatch");
            }

            return n;
        }

        internal static int ReadGameRecordInto(OrbitState into, byte[] buffer, int offset, int count)
        {
            if (into == null)
            {
                throw new System.ArgumentNullException("into");
            }

            Cursor at = GameCursor(buffer, offset, count);
            ReadOrbitInto(ref at, into);
            RequireGameRecord(into);
            return FinishGameRecord(ref at, count);
        }

        /// <summary>
        /// Warden size is delegated to WardenBytesFor, so the length can depend on the record's
        /// contents.
        /// </summary>
        internal static int GameRecordBytes(WardenState record)
        {
            if (record == null)
            {
                throw new System.ArgumentNullException("record");
            }

            return WardenBytesFor(record);
        }

        /// <summary>
        /// Unlike most overloads, no id check happens here. All warden validation goes through
        /// RequireRestorableWarden.
        /// </summary>
        internal static int WriteGameRecord(WardenState record, byte[] buffer, int offset)
        {
            int n = GameRecordBytes(record);
            RequireGameBuffer(buffer, offset, n);
            RequireGameRecord(record);
            int start = offset;
            WriteWarden(buffer, ref offset, record);
            if (offset - start != n)
            {
                throw new System.InvalidOperationException("Game record size mismatch");
            }

            return n;
        }

        internal static int ReadGameRecordInto(WardenState into, byte[] buffer, int offset, int count)
        {
            if (into == null)
            {
                throw new System.ArgumentNullException("into");
            }

            Cursor at = GameCursor(buffer, offset, count);
            ReadWardenInto(ref at, into);
            RequireGameRecord(into);
            return FinishGameRecord(ref at, count);
        }

        /// <summary>
        /// Boss size is delegated to BossBytesFor. Validation also covers the nested Lich through
        /// RequireRestorableLich.
        /// </summary>
        internal static int GameRecordBytes(BossState record)
        {
            if (record == null)
            {
                throw new System.ArgumentNullException("record");
            }

            return BossBytesFor(record);
        }

        internal static int WriteGameRecord(BossState record, byte[] buffer, int offset)
        {
            int n = GameRecordBytes(record);
            RequireGameBuffer(buffer, offset, n);
            RequireGameRecord(record);
            int start = offset;
            WriteBoss(buffer, ref offset, record);
            if (offset - start != n)
            {
                throw new System.InvalidOperationException("Game record size mismatch");
            }

            return n;
        }

        internal static int ReadGameRecordInto(BossState into, byte[] buffer, int offset, int count)
        {
            if (into == null)
            {
                throw new System.ArgumentNullException("into");
            }

            Cursor at = GameCursor(buffer, offset, count);
            ReadBossInto(ref at, into);
            RequireGameRecord(into);
            return FinishGameRecord(ref at, count);
        }

        /// <summary>
        /// Zero counts as invalid along with negatives, so a default-initialised id is rejected.
        /// </summary>
        static void RequirePositiveId(int id)
        {
            if (id <= 0)
            {
                throw new System.ArgumentOutOfRangeException("id", "Game entity id must be positive");
            }
        }

        static void RequireGameRecord(PlayerState record)
        {
            RequirePositiveId(record.Id);
            RequireCastable(record);
        }

        /// <summary>
        /// The AI state is checked against the machine chosen by the record's own Kind. The kind is
        /// validated first, so AiMachines.For receives a known kind. Each burn source must be a
        /// known ability, with the flag true here and false for effect sources.
        /// </summary>
        static void RequireGameRecord(EnemyState record)
        {
            RequirePositiveId(record.Id);
            RequireKnownKind(record.Kind, "game enemy");
            RequireGameEnum(record.Attack);
            RequireGameEnum(record.Modifier);
            if (!AiMachines.For(record.Kind).Has(record.Ai.State))
            {
                throw new System.ArgumentException("Unknown enemy machine state");
            }

            for (int i = 0; i < record.BurnSources.Length; i += 1)
            {
                RequireKnownAbility(record.BurnSources[i], "enemy burn", true);
            }
        }

        static void RequireGameRecord(EffectState record)
        {
            RequirePositiveId(record.Id);
            RequireKnownAbility(record.Source, "game effect", false);
            RequireGameEnum(record.Element);
            RequireGameEnum(record.Body);
            RequireGameEnum(record.Reacted);
            RequireGameEnum(record.EndReason);
        }

        static void RequireGameRecord(HostileState record)
        {
            RequirePositiveId(record.Id);
            RequireGameEnum(record.BossShot);
            RequireGameEnum(record.Reacted);
            RequireGameEnum(record.ReflectedElement);
        }

        static void RequireGameRecord(PickupState record)
        {
            RequirePositiveId(record.Id);
        }

        static void RequireGameRecord(HazardState record)
        {
            RequirePositiveId(record.Id);
            RequireRestorableHazard(record);
        }

        static void RequireGameRecord(EffigyState record)
        {
            RequirePositiveId(record.Id);
            RequirePositiveId(record.OwnerId);
            // Casting to uint folds the negative and upper checks into one comparison. For
            // example, -1 becomes 4294967295, which is at least 4, so only slots 0 to 3 pass.
            if ((uint)record.CastSlot >= 4u)
            {
                throw new System.ArgumentException("Invalid effigy slot");
            }
        }

        static void RequireGameRecord(OrbitState record)
        {
            RequirePositiveId(record.Id);
            RequirePositiveId(record.OwnerId);
            // Same unsigned range trick as for effigies: CastSlot must be 0, 1, 2 or 3.
            if ((uint)record.CastSlot >= 4u)
            {
                throw new System.ArgumentException("Invalid orbit slot");
            }
        }

        static void RequireGameRecord(PendingSplit record)
        {
            RequirePositiveId(record.ParentId);
            // A pending split must produce between 1 and 8 children, inclusive.
            if (record.Children < 1 || record.Children > 8)
            {
                throw new System.ArgumentException("Invalid split child count");
            }
        }

        /// <summary>
        /// Wardens carry no separate id check here. RequireRestorableWarden holds all of their
        /// rules.
        /// </summary>
        static void RequireGameRecord(WardenState record)
        {
            RequireRestorableWarden(record);
        }

        static void RequireGameRecord(BossState record)
        {
            RequireRestorableBoss(record);
            RequireRestorableLich(record.Lich);
        }

        static void RequireGameRecord(EnemyDeliveryState record)
        {
            RequirePositiveId(record.Id);
            RequirePositiveId(record.OwnerId);
            RequireGameEnum(record.Kind);
            RequireGameEnum(record.Element);
            // Every delivery must arrive strictly after it is released, and the release tick
            // cannot be negative. The amount cannot be negative, and HitMask must be within 0 to
            // 31. Only ShieldWave may carry a hit mask. ShieldWave needs an element and a target id of
            // at least 0. Heal needs a positive target. Bombardment must have no target and no element.
            if (record.ReleaseTick < 0 || record.ArrivalTick <= record.ReleaseTick
                || record.Amount < (SimScalar)0 || record.HitMask < 0 || record.HitMask > 31
                || (record.Kind != EnemyDeliveryKind.ShieldWave && record.HitMask != 0)
                || (record.Kind == EnemyDeliveryKind.ShieldWave
                    && (record.Element == Element.None || record.TargetId < 0))
                || (record.Kind == EnemyDeliveryKind.Heal && record.TargetId <= 0)
                || (record.Kind == EnemyDeliveryKind.Bombardment
                    && (record.TargetId != 0 || record.Element != Element.None)))
            {
                throw new System.ArgumentException("Invalid game enemy delivery");
            }
        }

        /// <summary>
        /// Writes eight Int32 values, two Vec2 values and one scalar, in this exact order.
        /// ReadEnemyDeliveryInto must read in the same order, because the format carries no field
        /// tags.
        /// </summary>
        static void WriteEnemyDelivery(byte[] buffer, ref int offset, EnemyDeliveryState record)
        {
            WriteInt32(buffer, ref offset, record.Id);
            WriteInt32(buffer, ref offset, record.OwnerId);
            WriteInt32(buffer, ref offset, record.TargetId);
            WriteInt32(buffer, ref offset, record.ReleaseTick);
            WriteInt32(buffer, ref offset, record.ArrivalTick);
            WriteInt32(buffer, ref offset, (int)record.Kind);
            WriteVec2(buffer, ref offset, record.Origin);
            WriteVec2(buffer, ref offset, record.Point);
            WriteInt32(buffer, ref offset, (int)record.Element);
            WriteScalar(buffer, ref offset, record.Amount);
            WriteInt32(buffer, ref offset, record.HitMask);
        }

        /// <summary>
        /// Mirrors WriteEnemyDelivery field by field. Enum fields are plain casts here, so
        /// out-of-range values survive until RequireGameRecord rejects them.
        /// </summary>
        static void ReadEnemyDeliveryInto(ref Cursor at, EnemyDeliveryState record)
        {
            record.Id = at.Int32();
            record.OwnerId = at.Int32();
            record.TargetId = at.Int32();
            record.ReleaseTick = at.Int32();
            record.ArrivalTick = at.Int32();
            record.Kind = (EnemyDeliveryKind)at.Int32();
            record.Origin = at.Vec();
            record.Point = at.Vec();
            record.Element = (Element)at.Int32();
            record.Amount = at.Scalar();
            record.HitMask = at.Int32();
        }

        /// <summary>
        /// Recent bursts always take RecentBurstBytes, and the record argument is not read.
        /// </summary>
        internal static int GameRecordBytes(RecentBurst record)
        {
            return RecentBurstBytes;
        }

        /// <summary>
        /// Checks the buffer and the burst, then writes the id, element, the two capsule end
        /// points, radius, hit value and fired tick. There is no size-mismatch check on this path,
        /// so RecentBurstBytes must be kept equal to these seven writes by hand.
        /// </summary>
        internal static int WriteGameRecord(RecentBurst record, byte[] buffer, int offset)
        {
            RequireGameBuffer(buffer, offset, RecentBurstBytes);
            RequireGameRecentBurst(record);
            WriteInt32(buffer, ref offset, record.Id);
            WriteInt32(buffer, ref offset, (int)record.Element);
            WriteVec2(buffer, ref offset, record.Shape.A);
            WriteVec2(buffer, ref offset, record.Shape.B);
            WriteScalar(buffer, ref offset, record.Shape.Radius);
            WriteScalar(buffer, ref offset, record.HitValue);
            WriteInt32(buffer, ref offset, record.FiredTick);
            return RecentBurstBytes;
        }

        /// <summary>
        /// Unlike the other readers, this builds a new RecentBurst from the decoded values rather
        /// than filling an existing object. It returns the burst instead of the value from
        /// FinishGameRecord, and it still validates before finishing the cursor.
        /// </summary>
        internal static RecentBurst ReadGameRecentBurst(byte[] buffer, int offset, int count)
        {
            Cursor at = GameCursor(buffer, offset, count);
            int id = at.Int32();
            Element element = (Element)at.Int32();
            Vec2 start = at.Vec();
            Vec2 end = at.Vec();
            SimScalar radius = at.Scalar();
            SimScalar hitValue = at.Scalar();
            int firedTick = at.Int32();
            // The capsule is rebuilt from the start point, end point and radius in the order they
            // were written.
            var record = new RecentBurst(id, element, new Capsule(start, end, radius), hitValue, firedTick);
            RequireGameRecentBurst(record);
            FinishGameRecord(ref at, count);
            return record;
        }

        static void RequireGameRecentBurst(RecentBurst record)
        {
            RequirePositiveId(record.Id);
            // The element is accepted by its integer value from 0 to 2 only. Radius, hit value and
            // fired tick may be zero but not negative.
            if ((int)record.Element < 0 || (int)record.Element > 2
                || record.Shape.Radius < (SimScalar)0 || record.HitValue < (SimScalar)0
                || record.FiredTick < 0)
            {
                throw new System.ArgumentException("Invalid game recent burst");
            }
        }

        /// <summary>
        /// Fills a reusable record from the world's current run. With no run, all scalar fields
        /// fall back to false, zero or a default RoomSpec, and the offer list is left empty. The
        /// record's lists are reused, so Offer is cleared first to avoid keeping entries from an
        /// earlier capture.
        /// </summary>
        internal static void CaptureGameRoomContextInto(GameRoomContextRecord record, SimWorld world)
        {
            RunState run = world.Run;
            record.HasRun = run != null;
            record.Generated = run != null && run.Generated;
            record.Practice = run != null && run.Practice != null;
            record.RunSeed = run != null ? run.RunSeed : 0;
            record.Floor = run != null ? run.Floor : 0;
            record.Room = run != null ? run.Room : 0;
            record.LayoutSeed = run != null ? run.LayoutSeed : 0;
            record.Current = run != null ? run.Current : default(RoomSpec);
            record.Offer.Clear();
            if (run != null)
            {
                record.Offer.AddRange(run.Offer);
            }

            // Geometry counts as explicit when world.Room is neither the layout's Shape nor its
            // SealedShape object. With no run or no layout, both comparisons are against null, so
            // any non-null room counts as explicit.
            record.HasExplicitGeometry = !ReferenceEquals(world.Room, run?.Layout?.Shape)
                && !ReferenceEquals(world.Room, run?.Layout?.SealedShape);
            // Passing null when the room comes from the layout means only explicit geometry is
            // copied into the snapshot.
            CopyGameGeometry(record.Geometry, record.HasExplicitGeometry ? world.Room : null);
            // The arena is copied only for a run that is not generated. Every other case passes
            // null.
            CopyGameArena(record.Arena, run != null && !run.Generated ? run.Arena : null);
        }

        /// <summary>
        /// This size must follow the branches of the write method exactly. The writer has no
        /// size-mismatch check, so these constants are the only link between the two. The geometry
        /// block adds 13 bytes, a Vec2 and a scalar when there is a bound, and two Vec2 values per
        /// wall and per opening. For example, 2 walls, 1 opening and no bound give 13 + 6 *
        /// Vec2Size. The arena block adds 56 bytes, plus Vec2Size per enemy spawn and 38 per door.
        /// </summary>
        internal static int GameRecordBytes(GameRoomContextRecord record)
        {
            return checked(68
                + record.Offer.Count * SpecBytes
                + (record.HasExplicitGeometry ? checked(13
                    + (record.Geometry.Bound.HasValue ? Vec2Size + SimScalarCodec.Bytes : 0)
                    + (record.Geometry.Walls.Count + record.Geometry.Openings.Count) * Vec2Size * 2) : 0)
                + ((record.HasRun && !record.Generated)
                    ? checked(56 + record.Arena.EnemySpawns.Count * Vec2Size + record.Arena.Doors.Count * 38)
                    : 0));
        }

        /// <summary>
        /// Computes the size and checks the buffer and the record before writing. The flags are
        /// written first because the reader needs them to decide which optional blocks follow.
        /// </summary>
        internal static int WriteGameRecord(GameRoomContextRecord record, byte[] buffer, int offset)
        {
            int n = GameRecordBytes(record);
            RequireGameBuffer(buffer, offset, n);
            RequireGameRoomContext(record);
            WriteBool(buffer, ref offset, record.HasRun);
            WriteBool(buffer, ref offset, record.Generated);
            WriteBool(buffer, ref offset, record.Practice);
            WriteBool(buffer, ref offset, record.HasExplicitGeometry);
            WriteInt32(buffer, ref offset, record.RunSeed);
            WriteInt32(buffer, ref offset, record.Floor);
            WriteInt32(buffer, ref offset, record.Room);
            WriteInt32(buffer, ref offset, record.LayoutSeed);
            WriteSpec(buffer, ref offset, record.Current);
            WriteInt32(buffer, ref offset, record.Offer.Count);
            foreach (RoomSpec spec in record.Offer)
            {
                WriteSpec(buffer, ref offset, spec);
            }

            // The geometry block is present only when HasExplicitGeometry is set. Its layout is
            // the wall count and walls, the outer count, a bound flag with an optional circle,
            // then the opening count and openings.
            if (record.HasExplicitGeometry)
            {
                WriteInt32(buffer, ref offset, record.Geometry.Walls.Count);
                foreach (Box wall in record.Geometry.Walls)
                {
                    WriteVec2(buffer, ref offset, wall.Min);
                    WriteVec2(buffer, ref offset, wall.Max);
                }

                WriteInt32(buffer, ref offset, record.Geometry.OuterCount);
                WriteBool(buffer, ref offset, record.Geometry.Bound.HasValue);
                if (record.Geometry.Bound.HasValue)
                {
                    Circle bound = record.Geometry.Bound.Value;
                    WriteVec2(buffer, ref offset, bound.Centre);
                    WriteScalar(buffer, ref offset, bound.Radius);
                }

                WriteInt32(buffer, ref offset, record.Geometry.Openings.Count);
                foreach (Box opening in record.Geometry.Openings)
                {
                    WriteVec2(buffer, ref offset, opening.Min);
                    WriteVec2(buffer, ref offset, opening.Max);
                }
            }

            // Uses the same condition as the size calculation and the reader: only a run that is
            // not generated carries a fixed arena.
            if (record.HasRun && !record.Generated)
            {
                WriteVec2(buffer, ref offset, record.Arena.PlayerSpawn);
                WriteVec2(buffer, ref offset, record.Arena.ServicePoint);
                WriteVec2(buffer, ref offset, record.Arena.RewardPoint);
                WriteInt32(buffer, ref offset, record.Arena.EnemySpawns.Count);
                foreach (Vec2 spawn in record.Arena.EnemySpawns)
                {
                    WriteVec2(buffer, ref offset, spawn);
                }

                WriteInt32(buffer, ref offset, record.Arena.Doors.Count);
                // Each door takes two Vec2 values, an Int32 side and two bools. That is the
                // per-door amount that the 38 in GameRecordBytes and in the reader's Count call
                // stands for.
                foreach (DoorSlot door in record.Arena.Doors)
                {
                    WriteVec2(buffer, ref offset, door.Position);
                    WriteVec2(buffer, ref offset, door.Facing);
                    WriteInt32(buffer, ref offset, (int)door.Side);
                    WriteBool(buffer, ref offset, door.Flush);
                    WriteBool(buffer, ref offset, door.Bare);
                }
            }
            // Returns the precomputed size. The offset advanced here is a local copy and does not
            // reach the caller.
            return n;
        }

        /// <summary>
        /// Decodes the context in write order. The four flags are read first and decide which
        /// optional blocks are read after the fixed fields. Whole-record validation waits until
        /// every field has been read, and then the cursor is finished.
        /// </summary>
        internal static int ReadGameRecordInto(GameRoomContextRecord record, byte[] buffer, int offset, int count)
        {
            Cursor at = GameCursor(buffer, offset, count);
            record.HasRun = at.Bool();
            record.Generated = at.Bool();
            record.Practice = at.Bool();
            record.HasExplicitGeometry = at.Bool();
            record.RunSeed = at.Int32();
            record.Floor = at.Int32();
            record.Room = at.Int32();
            record.LayoutSeed = at.Int32();
            record.Current = ReadSpec(ref at);
            // The count is read with the per-item size passed to Count, and more than three offers
            // is rejected before any spec is read.
            int offers = at.Count(SpecBytes);
            if (offers > 3)
            {
                throw new System.ArgumentException("Too many room offers");
            }

            record.Offer.Clear();
            for (int i = 0; i < offers; i += 1)
            {
                record.Offer.Add(ReadSpec(ref at));
            }

            // Called with null, as the capture path does when there is no explicit geometry or
            // arena, before the optional blocks add walls, openings, spawns and doors.
            CopyGameGeometry(record.Geometry, null);
            CopyGameArena(record.Arena, null);
            if (record.HasExplicitGeometry)
            {
                // The offers variable is reused as the item count for each later list: walls here,
                // then openings, enemy spawns and doors.
                offers = at.Count(2 * Vec2Size);
                for (int i = 0; i < offers; i += 1)
                {
                    record.Geometry.Walls.Add(new Box(at.Vec(), at.Vec()));
                }

                // OuterCount is stored as read. Its range against the wall count is checked later
                // in RequireGameGeometry.
                record.Geometry.OuterCount = at.Int32();
                if (at.Bool())
                {
                    record.Geometry.Bound = new Circle(at.Vec(), at.Scalar());
                }

                offers = at.Count(2 * Vec2Size);
                for (int i = 0; i < offers; i += 1)
                {
                    record.Geometry.Openings.Add(new Box(at.Vec(), at.Vec()));
                }
            }

            if (record.HasRun && !record.Generated)
            {
                record.Arena.PlayerSpawn = at.Vec();
                record.Arena.ServicePoint = at.Vec();
                record.Arena.RewardPoint = at.Vec();
                offers = at.Count(Vec2Size);
                for (int i = 0; i < offers; i += 1)
                {
                    record.Arena.EnemySpawns.Add(at.Vec());
                }

                // Doors are counted with 38 bytes each, matching the layout in the writer, and
                // more than three are rejected before any door is decoded.
                offers = at.Count(38);
                if (offers > 3)
                {
                    throw new System.ArgumentException("Too many fixed room doors");
                }

                for (int i = 0; i < offers; i += 1)
                {
                    Vec2 position = at.Vec();
                    Vec2 facing = at.Vec();
                    WallSide side = (WallSide)at.Int32();
                    bool flush = at.Bool();
                    bool bare = at.Bool();
                    // Each door's side is range-checked as soon as it is read. A bare door must
                    // also be flush, and the reverse is not required.
                    RequireGameEnum(side);
                    if (bare && !flush)
                    {
                        throw new System.ArgumentException("Bare doors must be flush");
                    }

                    record.Arena.Doors.Add(new DoorSlot(position, facing, side, flush, bare));
                }
            }

            // Cross-field rules are applied only after all optional blocks are read, because they
            // depend on the flags together with the decoded lists.
            RequireGameRoomContext(record);

            return FinishGameRecord(ref at, count);
        }

        /// <summary>
        /// The rules that hold between fields are as follows. Generated and Practice both need a
        /// run. A run needs Floor of at least 1 and Room from 1 to 6. A context that is not
        /// generated, including one with no run, needs explicit geometry. There are at most three
        /// offers, and a fixed run has at most three doors.
        /// </summary>
        static void RequireGameRoomContext(GameRoomContextRecord record)
        {
            if ((record.Generated && !record.HasRun) || (record.Practice && !record.HasRun)
                || record.HasRun && (record.Floor < 1 || record.Room < 1
                    || record.Room > 6)
                || (!record.Generated && !record.HasExplicitGeometry)
                || record.Offer.Count > 3
                || (record.HasRun && !record.Generated
                    && record.Arena.Doors.Count > 3))
            {
                throw new System.ArgumentException("Invalid game room context");
            }

            // The current spec's reward is checked even with no run, where Current is a default
            // RoomSpec.
            RequireGameEnum(record.Current.Reward);
            foreach (RoomSpec spec in record.Offer)
            {
                RequireGameEnum(spec.Reward);
            }

            if (record.HasExplicitGeometry)
            {
                RequireGameGeometry(record.Geometry);
            }
        }

        /// <summary>
        /// Checks every wall and opening box, the outer wall count and the optional bound circle.
        /// It then limits the flow grid that covers the walls and the bound. Openings are checked
        /// for range but do not widen the extents.
        /// </summary>
        static void RequireGameGeometry(GameRoomGeometry geometry)
        {
            // The extents start inverted so the first wall or bound replaces them. They keep these
            // extreme values only when there are no walls and no bound, and that case returns
            // before any use.
            SimScalar minX = SimScalar.MaxValue;
            SimScalar minY = SimScalar.MaxValue;
            SimScalar maxX = SimScalar.MinValue;
            SimScalar maxY = SimScalar.MinValue;
            foreach (Box wall in geometry.Walls)
            {
                Box box = wall;
                RequireGameBox(box);
                minX = SimMath.Min(minX, box.Min.X);
                minY = SimMath.Min(minY, box.Min.Y);
                maxX = SimMath.Max(maxX, box.Max.X);
                maxY = SimMath.Max(maxY, box.Max.Y);
            }

            foreach (Box opening in geometry.Openings)
            {
                RequireGameBox(opening);
            }

            // OuterCount may equal the wall count or be zero, but it cannot be negative or larger
            // than the number of walls.
            if (geometry.OuterCount < 0 || geometry.OuterCount > geometry.Walls.Count)
            {
                throw new System.ArgumentException("Invalid outer wall count");
            }

            if (geometry.Bound.HasValue)
            {
                Circle bound = geometry.Bound.Value;
                RequireGamePoint(bound.Centre);
                // The radius must be positive and at most 8192. A centre at the coordinate limit
                // can therefore push the extents out to 16384.
                if (bound.Radius <= (SimScalar)0 || bound.Radius > (SimScalar)8192)
                {
                    throw new System.ArgumentException("Invalid room bound");
                }

                minX = SimMath.Min(minX, bound.Centre.X - bound.Radius);
                minY = SimMath.Min(minY, bound.Centre.Y - bound.Radius);
                maxX = SimMath.Max(maxX, bound.Centre.X + bound.Radius);
                maxY = SimMath.Max(maxY, bound.Centre.Y + bound.Radius);
            }

            // Empty geometry skips the grid budget, which avoids dividing the unset extents.
            if (geometry.Walls.Count == 0 && !geometry.Bound.HasValue)
            {
                return;
            }

            // Each side is rounded up to whole flow cells and is at least one cell. For example,
            // walls spanning 1024 by 512 with a cell size of 16 give 64 by 32, or 2048 cells.
            // Width and height are held as long so their product cannot overflow before it is
            // compared.
            long width = SimMath.Max(1, (int)SimMath.Ceiling((maxX - minX) / Tuning.FlowCellSize));
            long height = SimMath.Max(1, (int)SimMath.Ceiling((maxY - minY) / Tuning.FlowCellSize));
            if (width * height > 65536L)
            {
                throw new System.ArgumentException("Room geometry exceeds display grid budget");
            }
        }

        /// <summary>
        /// Both coordinates must lie from -8192 to 8192, inclusive.
        /// </summary>
        static void RequireGamePoint(Vec2 p)
        {
            if (p.X < (SimScalar)(-8192) || p.X > (SimScalar)8192
                || p.Y < (SimScalar)(-8192) || p.Y > (SimScalar)8192)
            {
                throw new System.ArgumentException("Room coordinate outside bounded range");
            }
        }

        /// <summary>
        /// Both corners must be in range, and Min may equal Max on an axis, so zero-width boxes
        /// pass. Only a Min greater than Max is rejected.
        /// </summary>
        static void RequireGameBox(Box b)
        {
            RequireGamePoint(b.Min);
            RequireGamePoint(b.Max);
            if (b.Min.X > b.Max.X || b.Min.Y > b.Max.Y)
            {
                throw new System.ArgumentException("Inverted room box");
            }
        }
    }
}
