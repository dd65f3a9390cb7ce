/*
 * Encodes and decodes the boss-fight parts of a world snapshot: the Warden, the element bosses
 * with their Lich and Hound sub-blocks, and hazards. Each is a flat run of fields, written at a
 * moving byte offset and read back through a Cursor. Every Write method emits fields in a fixed
 * order, and its Read counterpart must consume them in exactly that order. Variable lists carry an
 * Int32 count prefix, while fixed-length arrays are written bare, so writer and reader must agree
 * on those array lengths. The BytesFor methods add up the lengths of these layouts, and the
 * RequireRestorable methods throw ArgumentOutOfRangeException for enum values, counts and signs
 * outside their allowed ranges.
 */
namespace Conflux.Net
{
    using System;
    using System.Linq;
    using Conflux.Sim;

    /// <summary>
    /// The encoding of a WorldState: the byte layout a snapshot travels in.
    /// </summary>
    public static partial class WorldSnapshot
    {
        /// <summary>
        /// Decodes a Warden block into an existing WardenState rather than allocating one. Each
        /// Cursor call advances past the bytes it consumes, so the field sequence below is the
        /// layout itself.
        /// </summary>
        private static void ReadWardenInto(ref Cursor at, WardenState w)
        {
            // The lists are appended to further down, so they are emptied first. Without this,
            // decoding into a reused state would keep the old entries in front of the new ones.
            w.Marks.Clear();
            w.RingHit.Clear();
            w.HoldDomes.Clear();
            w.CollapseHit.Clear();
            w.CollapseOrigins.Clear();
            // Fields are read strictly in sequence. Moving, adding or dropping one read shifts
            // every later field and corrupts the rest of the block.
            w.EnemyId = at.Int32();
            w.Floor = at.Int32();
            w.Rift = at.Vec();
            // Enum casts are unchecked here, so any integer is accepted. RequireRestorableWarden
            // is where Phase, Current and LastAttack are checked against their named values.
            w.Phase = (WardenPhase)at.Int32();
            w.Current = (Element)at.Int32();
            w.AttacksStarted = at.Int32();
            w.WindUpStartTick = at.Int32();
            w.NextAttackTick = at.Int32();
            w.LastAttack = (WardenAttack)at.Int32();
            w.TargetId = at.Int32();
            w.FocusId = at.Int32();
            w.Aim = at.Vec();
            w.Facing = at.Vec();
            w.Stagger = at.Scalar();
            w.DomesHeld = at.Int32();
            w.HoldDone = at.Bool();
            w.UltimateDone = at.Bool();
            w.TurnResumeTick = at.Int32();
            w.Encounter = at.Int32();
            w.SinkEndTick = at.Int32();
            w.RiseTick = at.Int32();
            w.NovaWindAngle = at.Scalar();
            w.RingStartTick = at.Int32();
            w.RingCentre = at.Vec();
            w.TeleportDue = at.Bool();
            w.TeleportTo = at.Vec();
            // In the Warden layout the chain sits before the five lists. In the element-boss
            // layout it comes after all of that block's lists.
            w.Chain = ReadChain(ref at);
            // Each list starts with a count, and Count is given the byte size of one entry of that
            // list: Vec2Size for positions and Int32Size for ids.
            int marks = at.Count(Vec2Size);
            for (int i = 0; i < marks; i++)
            {
                w.Marks.Add(at.Vec());
            }

            int rings = at.Count(Int32Size);
            for (int i = 0; i < rings; i++)
            {
                w.RingHit.Add(at.Int32());
            }

            int domes = at.Count(Vec2Size);
            for (int i = 0; i < domes; i++)
            {
                w.HoldDomes.Add(at.Vec());
            }

            int collapseRings = at.Count(Int32Size);
            for (int i = 0; i < collapseRings; i++)
            {
                w.CollapseHit.Add(at.Int32());
            }

            int collapseOrigins = at.Count(Vec2Size);
            for (int i = 0; i < collapseOrigins; i++)
            {
                w.CollapseOrigins.Add(at.Vec());
            }

            // The AI state is the last thing in the Warden block.
            w.Ai = ReadAi(ref at);
        }

        /// <summary>
        /// Checks a decoded WardenState field by field and throws ArgumentOutOfRangeException
        /// carrying the offending value as soon as one check fails.
        /// </summary>
        private static void RequireRestorableWarden(WardenState w)
        {
            if (w.Floor < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(w), w.Floor, "a Warden fight is on floor 1 or later");
            }

            // Contains tests membership in the enum's declared values, so an integer that was cast
            // in but names no member (for example 99) is rejected here.
            if (!GameEnum<WardenPhase>.Values.Contains(w.Phase))
            {
                throw new ArgumentOutOfRangeException(nameof(w), (int)w.Phase, "the Warden names no WardenPhase");
            }

            if (!GameEnum<WardenAttack>.Values.Contains(w.LastAttack))
            {
                throw new ArgumentOutOfRangeException(nameof(w), (int)w.LastAttack, "the Warden names no WardenAttack");
            }

            // The AI state must be one that the Warden's own state machine defines, not merely a
            // valid enum value.
            if (!AiMachines.For(EnemyKind.Warden).Has(w.Ai.State))
            {
                throw new ArgumentOutOfRangeException(nameof(w), w.Ai.State.ToString(), "the Warden's machine has no such state");
            }

            // This is a range comparison on the underlying numbers. Every value from Fire through
            // Storm inclusive passes, whatever lies between them in the Element enum.
            if (w.Current < Element.Fire || w.Current > Element.Storm)
            {
                throw new ArgumentOutOfRangeException(nameof(w), (int)w.Current, "the Warden's current element is Fire, Frost or Storm");
            }
        }

        /// <summary>Every boss kind, labelled or not, reads and writes the element-boss block.</summary>
        private static int BossBytesFor(BossState b)
        {
            // Fixed part plus each list at its entry size plus its 4-byte count prefix; for
            // example 3 marks and 2 ring hits add 3*16 + 4 + 2*4. The Lich block is added for
            // every kind, but the Hound block only for LibraryBoss, which matches the branch
            // at the end of WriteBoss and ReadBossInto.
            return 289 + (b.Marks.Count * Vec2Size) + 4 + (b.RingHit.Count * Int32Size)
                + 4 + (b.ChargeHit.Count * Int32Size) + 4 + (b.SecondRingHit.Count * Int32Size) + LichBytesFor(b.Lich)
                + (b.Kind == EnemyKind.LibraryBoss ? HoundBytesFor(b.Hound) : 0);
        }

        /// <summary>
        /// Appends one element boss at offset, advancing it past each field. The order here is the
        /// contract that ReadBossInto follows line for line, and BossBytesFor sizes this same
        /// output.
        /// </summary>
        private static void WriteBoss(byte[] buffer, ref int offset, BossState b)
        {
            // Kind is written first so that the reader can validate it before it consumes anything
            // else.
            WriteInt32(buffer, ref offset, (int)b.Kind);
            WriteInt32(buffer, ref offset, b.EnemyId);
            WriteInt32(buffer, ref offset, b.Floor);
            WriteInt32(buffer, ref offset, b.Encounter);
            WriteVec2(buffer, ref offset, b.Seat);
            WriteInt32(buffer, ref offset, (int)b.Phase);
            WriteInt32(buffer, ref offset, b.WindUpStartTick);
            WriteInt32(buffer, ref offset, b.NextAttackTick);
            WriteInt32(buffer, ref offset, (int)b.LastAttack);
            WriteInt32(buffer, ref offset, b.AttacksStarted);
            WriteBool(buffer, ref offset, b.SignatureUsed);
            WriteBool(buffer, ref offset, b.UltimateDone);
            WriteInt32(buffer, ref offset, b.TargetId);
            WriteInt32(buffer, ref offset, b.LastTargetId);
            WriteVec2(buffer, ref offset, b.Aim);
            WriteVec2(buffer, ref offset, b.Facing);
            WriteInt32(buffer, ref offset, b.TurnResumeTick);
            // Each list is written as an Int32 count followed by its entries. An empty list costs
            // just the 4-byte count.
            WriteInt32(buffer, ref offset, b.Marks.Count);
            for (int i = 0; i < b.Marks.Count; i++)
            {
                WriteVec2(buffer, ref offset, b.Marks[i]);
            }

            WriteInt32(buffer, ref offset, b.RingHit.Count);
            for (int i = 0; i < b.RingHit.Count; i++)
            {
                WriteInt32(buffer, ref offset, b.RingHit[i]);
            }

            WriteScalar(buffer, ref offset, b.Stagger);
            WriteInt32(buffer, ref offset, b.LastFillTick);
            WriteInt32(buffer, ref offset, b.DazeEndTick);
            WriteInt32(buffer, ref offset, b.SinkEndTick);
            WriteInt32(buffer, ref offset, b.RiseTick);
            WriteInt32(buffer, ref offset, b.PhaseChanges);
            WriteVec2(buffer, ref offset, b.Goal);
            WriteInt32(buffer, ref offset, b.FocusId);
            WriteInt32(buffer, ref offset, b.FocusEndTick);
            WriteInt32(buffer, ref offset, b.BlockedSinceTick);
            WriteInt32(buffer, ref offset, b.StuckSinceTick);
            WriteVec2(buffer, ref offset, b.LastProgressPos);
            WriteInt32(buffer, ref offset, b.LoopSign);
            WriteInt32(buffer, ref offset, b.BlinkLandTick);
            WriteVec2(buffer, ref offset, b.BlinkTo);
            WriteInt32(buffer, ref offset, b.ChargeEndTick);
            WriteVec2(buffer, ref offset, b.ChargeTo);
            WriteInt32(buffer, ref offset, b.ChargeHit.Count);
            for (int i = 0; i < b.ChargeHit.Count; i++)
            {
                WriteInt32(buffer, ref offset, b.ChargeHit[i]);
            }

            WriteBool(buffer, ref offset, b.Pillars);
            // StackDownUntilTick is a fixed-length array and is written with no count. The reader
            // loops over its own array's Length, so both sides need arrays of the same length or
            // every later field shifts.
            for (int i = 0; i < b.StackDownUntilTick.Length; i++)
            {
                WriteInt32(buffer, ref offset, b.StackDownUntilTick[i]);
            }

            WriteInt32(buffer, ref offset, b.ChargeLeg);
            WriteInt32(buffer, ref offset, b.SidestepEndTick);
            WriteInt32(buffer, ref offset, b.StuckStage);
            WriteInt32(buffer, ref offset, b.SecondRingHit.Count);
            for (int i = 0; i < b.SecondRingHit.Count; i++)
            {
                WriteInt32(buffer, ref offset, b.SecondRingHit[i]);
            }

            WriteInt32(buffer, ref offset, b.ForgeAttacksStarted);
            // Chain, AI and Lich blocks follow in this order for every boss kind. The Hound block
            // is written only for LibraryBoss.
            WriteChain(buffer, ref offset, b.Chain);
            WriteAi(buffer, ref offset, b.Ai);
            WriteLich(buffer, ref offset, b.Lich);
            // Only LibraryBoss carries Hound bytes. The reader takes the same branch on the Kind
            // it has already decoded.
            if (b.Kind == EnemyKind.LibraryBoss)
            {
                WriteHound(buffer, ref offset, b.Hound);
            }
        }

        /// <summary>
        /// Decodes a boss into a fresh BossState through ReadBossInto.
        /// </summary>
        private static BossState ReadBoss(ref Cursor at)
        {
            BossState result = new BossState();
            ReadBossInto(ref at, result);
            return result;
        }

        /// <summary>
        /// Decodes one element boss into b, in place. Lists are cleared and rebuilt, the Lich and
        /// Hound sub-objects are filled through their own readers, and the Kind is validated before
        /// any other field is read.
        /// </summary>
        private static void ReadBossInto(ref Cursor at, BossState b)
        {
            // These four lists are appended to below, so they are emptied first. Otherwise a
            // reused BossState would keep entries from an earlier decode.
            b.Marks.Clear();
            b.RingHit.Clear();
            b.ChargeHit.Clear();
            b.SecondRingHit.Clear();
            b.Kind = (EnemyKind)at.Int32();
            // An unknown Kind stops decoding before any other field is read. This matters because
            // Kind also decides whether a Hound block follows.
            if (!BossRules.Is(b.Kind))
            {
                throw new ArgumentOutOfRangeException(nameof(b), (int)b.Kind, "a boss fight names no element boss kind");
            }

            b.EnemyId = at.Int32();
            b.Floor = at.Int32();
            b.Encounter = at.Int32();
            b.Seat = at.Vec();
            b.Phase = (BossPhase)at.Int32();
            b.WindUpStartTick = at.Int32();
            b.NextAttackTick = at.Int32();
            b.LastAttack = (BossAttack)at.Int32();
            b.AttacksStarted = at.Int32();
            b.SignatureUsed = at.Bool();
            b.UltimateDone = at.Bool();
            b.TargetId = at.Int32();
            b.LastTargetId = at.Int32();
            b.Aim = at.Vec();
            b.Facing = at.Vec();
            b.TurnResumeTick = at.Int32();
            int marks = at.Count(Vec2Size);
            for (int i = 0; i < marks; i++)
            {
                b.Marks.Add(at.Vec());
            }

            int rings = at.Count(Int32Size);
            for (int i = 0; i < rings; i++)
            {
                b.RingHit.Add(at.Int32());
            }

            b.Stagger = at.Scalar();
            b.LastFillTick = at.Int32();
            b.DazeEndTick = at.Int32();
            b.SinkEndTick = at.Int32();
            b.RiseTick = at.Int32();
            b.PhaseChanges = at.Int32();
            b.Goal = at.Vec();
            b.FocusId = at.Int32();
            b.FocusEndTick = at.Int32();
            b.BlockedSinceTick = at.Int32();
            b.StuckSinceTick = at.Int32();
            b.LastProgressPos = at.Vec();
            b.LoopSign = at.Int32();
            b.BlinkLandTick = at.Int32();
            b.BlinkTo = at.Vec();
            b.ChargeEndTick = at.Int32();
            b.ChargeTo = at.Vec();
            int hit = at.Count(Int32Size);
            for (int i = 0; i < hit; i++)
            {
                b.ChargeHit.Add(at.Int32());
            }

            b.Pillars = at.Bool();
            // Reads exactly as many entries as this object's array holds, with no count prefix,
            // matching the loop in WriteBoss.
            for (int i = 0; i < b.StackDownUntilTick.Length; i++)
            {
                b.StackDownUntilTick[i] = at.Int32();
            }

            b.ChargeLeg = at.Int32();
            b.SidestepEndTick = at.Int32();
            b.StuckStage = at.Int32();
            int second = at.Count(Int32Size);
            for (int i = 0; i < second; i++)
            {
                b.SecondRingHit.Add(at.Int32());
            }

            b.ForgeAttacksStarted = at.Int32();
            b.Chain = ReadChain(ref at);
            b.Ai = ReadAi(ref at);
            // The Lich block is present for every kind and is read into the existing b.Lich, which
            // ReadLich clears or reuses list by list.
            ReadLich(ref at, b.Lich);
            // Same Kind branch as in WriteBoss: Hound bytes exist only for LibraryBoss.
            if (b.Kind == EnemyKind.LibraryBoss)
            {
                ReadHound(ref at, b.Hound);
            }
            else
            {
                // Other kinds have no Hound bytes in the stream, so Clear is called on the Hound
                // state instead of reading it.
                b.Hound.Clear();
            }
        }

        /// <summary>
        /// Returns the number of bytes WriteHound emits for s: the fixed fields and count prefixes,
        /// each list at its entry size, and a per-orb block.
        /// </summary>
        private static int HoundBytesFor(HoundState s)
        {
            // The 3 is Origin, MoveFrom and MoveTo. The 17 Int32 slots are five tick and counter
            // fields, four list counts, the orb and book counts, and SquallWaves and Tomes (13 in
            // all), with the remaining 4 going to RackReturnTick.
            int bytes = (Vec2Size * (3 + s.TrailStarts.Count + s.TrailEnds.Count + s.Books.Count)) + (Int32Size * (17 + s.TrailHit.Count + s.ImpactHit.Count));
            foreach (HoundOrb o in s.Orbs)
            {
                // Each orb takes three Vec2 and four Int32 (SpawnTick, EndTick and two counts)
                // plus its lists. With 16-byte Vec2 and 4-byte Int32, an orb with 2 hit players
                // and 2 hit ticks takes 48 + 32 = 80 bytes.
                bytes += (3 * Vec2Size) + (Int32Size * (4 + o.HitPlayers.Count + o.NextHitTicks.Count));
            }

            return bytes;
        }

        /// <summary>
        /// Appends the Hound sub-block. ReadHound consumes these fields in the same order.
        /// </summary>
        private static void WriteHound(byte[] buffer, ref int offset, HoundState s)
        {
            WriteVec2(buffer, ref offset, s.Origin);
            WriteVec2(buffer, ref offset, s.MoveFrom);
            WriteVec2(buffer, ref offset, s.MoveTo);
            WriteInt32(buffer, ref offset, s.LinksSinceReposition);
            WriteInt32(buffer, ref offset, s.EffectIndex);
            WriteInt32(buffer, ref offset, s.TrailLiveTick);
            WriteInt32(buffer, ref offset, s.TrailEndTick);
            WriteInt32(buffer, ref offset, s.TrailGraceTick);
            WriteInt32(buffer, ref offset, s.TrailStarts.Count);
            foreach (Vec2 v in s.TrailStarts)
            {
                WriteVec2(buffer, ref offset, v);
            }

            WriteInt32(buffer, ref offset, s.TrailEnds.Count);
            foreach (Vec2 v in s.TrailEnds)
            {
                WriteVec2(buffer, ref offset, v);
            }

            WriteInt32(buffer, ref offset, s.TrailHit.Count);
            foreach (int id in s.TrailHit)
            {
                WriteInt32(buffer, ref offset, id);
            }

            WriteInt32(buffer, ref offset, s.ImpactHit.Count);
            foreach (int id in s.ImpactHit)
            {
                WriteInt32(buffer, ref offset, id);
            }

            // RackReturnTick is a fixed-length array written bare. The reader fills its own array
            // by Length, so the two lengths must match.
            foreach (int wait in s.RackReturnTick)
            {
                WriteInt32(buffer, ref offset, wait);
            }

            // Each orb is written as a count followed by that many orbs. Each orb carries its own
            // two counted lists: the ids it has hit and their next-hit ticks.
            WriteInt32(buffer, ref offset, s.Orbs.Count);
            foreach (HoundOrb o in s.Orbs)
            {
                WriteVec2(buffer, ref offset, o.Position);
                WriteVec2(buffer, ref offset, o.PreviousPosition);
                WriteVec2(buffer, ref offset, o.Velocity);
                WriteInt32(buffer, ref offset, o.SpawnTick);
                WriteInt32(buffer, ref offset, o.EndTick);
                WriteInt32(buffer, ref offset, o.HitPlayers.Count);
                foreach (int id in o.HitPlayers)
                {
                    WriteInt32(buffer, ref offset, id);
                }

                WriteInt32(buffer, ref offset, o.NextHitTicks.Count);
                foreach (int tick in o.NextHitTicks)
                {
                    WriteInt32(buffer, ref offset, tick);
                }
            }

            WriteInt32(buffer, ref offset, s.Books.Count);
            foreach (Vec2 v in s.Books)
            {
                WriteVec2(buffer, ref offset, v);
            }

            WriteInt32(buffer, ref offset, s.SquallWaves);
            WriteInt32(buffer, ref offset, s.Tomes);
        }

        /// <summary>
        /// Decodes the Hound sub-block into s. It reuses existing orb objects where it can and
        /// validates orb and trail bookkeeping as it reads.
        /// </summary>
        private static void ReadHound(ref Cursor at, HoundState s)
        {
            // These five lists are cleared and refilled. Orbs is not cleared, because its entries
            // are overwritten in place below.
            s.TrailStarts.Clear();
            s.TrailEnds.Clear();
            s.TrailHit.Clear();
            s.ImpactHit.Clear();
            s.Books.Clear();
            s.Origin = at.Vec();
            s.MoveFrom = at.Vec();
            s.MoveTo = at.Vec();
            s.LinksSinceReposition = at.Int32();
            s.EffectIndex = at.Int32();
            s.TrailLiveTick = at.Int32();
            s.TrailEndTick = at.Int32();
            s.TrailGraceTick = at.Int32();
            int starts = at.Count(Vec2Size);
            for (int i = 0; i < starts; i++)
            {
                s.TrailStarts.Add(at.Vec());
            }

            int ends = at.Count(Vec2Size);
            for (int i = 0; i < ends; i++)
            {
                s.TrailEnds.Add(at.Vec());
            }

            int hit = at.Count(Int32Size);
            for (int i = 0; i < hit; i++)
            {
                s.TrailHit.Add(at.Int32());
            }

            int impacts = at.Count(Int32Size);
            for (int i = 0; i < impacts; i++)
            {
                s.ImpactHit.Add(at.Int32());
            }

            for (int i = 0; i < s.RackReturnTick.Length; i++)
            {
                s.RackReturnTick[i] = at.Int32();
            }

            // 64 is the smallest encoded orb: three 16-byte Vec2 plus four 4-byte Int32, with both
            // of its lists empty.
            int count = at.Count(64);
            // The orb count is capped at four times the orb lifetime in ticks. For example, if
            // Tuning.Ticks gives 30 for the lifetime, up to 120 orbs pass.
            if (count > 4 * Tuning.Ticks(HoundRules.OrbLifetime))
            {
                throw new ArgumentOutOfRangeException(nameof(s), "too many Hound orbs");
            }

            for (int i = 0; i < count; i++)
            {
                // Orbs already in the list are overwritten in place, and only positions beyond the
                // current list get a new HoundOrb.
                HoundOrb o = i < s.Orbs.Count ? s.Orbs[i] : new HoundOrb();
                o.Position = at.Vec();
                o.PreviousPosition = at.Vec();
                o.Velocity = at.Vec();
                o.SpawnTick = at.Int32();
                o.EndTick = at.Int32();
                o.HitPlayers.Clear();
                o.NextHitTicks.Clear();
                int players = at.Count(Int32Size);
                for (int p = 0; p < players; p++)
                {
                    o.HitPlayers.Add(at.Int32());
                }

                int ticks = at.Count(Int32Size);
                for (int p = 0; p < ticks; p++)
                {
                    o.NextHitTicks.Add(at.Int32());
                }

                // HitPlayers and NextHitTicks are parallel lists that pair by index, so their
                // counts must match. At most 16 such pairs are allowed per orb.
                if (o.HitPlayers.Count != o.NextHitTicks.Count || ticks > 16)
                {
                    throw new ArgumentOutOfRangeException(nameof(s), "invalid Hound orb hit clocks");
                }

                // A newly created orb is always at index Orbs.Count, so it is appended there.
                // Reused orbs are already in the list.
                if (i == s.Orbs.Count)
                {
                    s.Orbs.Add(o);
                }
            }

            // Drops orbs the snapshot no longer has. Decoding 2 orbs onto a list of 3 overwrites
            // the first two and removes the third.
            if (s.Orbs.Count > count)
            {
                s.Orbs.RemoveRange(count, s.Orbs.Count - count);
            }

            int books = at.Count(Vec2Size);
            for (int i = 0; i < books; i++)
            {
                s.Books.Add(at.Vec());
            }

            s.SquallWaves = at.Int32();
            s.Tomes = at.Int32();
            // These checks run after the whole Hound block is read. A snapshot may hold at most
            // one trail, with matching start and end counts, and at most 16 ids in each hit list.
            if (s.TrailStarts.Count != s.TrailEnds.Count || s.TrailStarts.Count > 1
                || s.TrailHit.Count > 16 || s.ImpactHit.Count > 16)
            {
                throw new ArgumentOutOfRangeException(nameof(s), "invalid Hound trail bookkeeping");
            }
        }

        /// <summary>
        /// Returns the byte length of the Lich block as WriteLich lays it out.
        /// </summary>
        private static int LichBytesFor(LichState l)
        {
            // The 202 covers the fixed fields, count prefixes and fixed arrays. Each wall is two
            // Vec2 (Centre and Axis), so 3 walls add 3 * 2 * Vec2Size.
            int bytes = 202 + (l.Frost.Count * FrostPatchBytes) + (l.History.Count * TraceHistoryBytes) + (l.Walls.Count * Vec2Size * 2);
            for (int i = 0; i < l.Paths.Count; i++)
            {
                // Each path takes 20 bytes (PlayerId, SourceId, point count and Front) plus its
                // points. ReadLich uses the same 20 as the minimum path size.
                bytes += 20 + (l.Paths[i].Points.Count * Vec2Size);
            }

            return bytes;
        }

        /// <summary>
        /// Appends the Lich block for a boss. WriteBoss writes one for every boss kind.
        /// </summary>
        private static void WriteLich(byte[] buffer, ref int offset, LichState l)
        {
            WriteInt32(buffer, ref offset, l.Frost.Count);
            for (int i = 0; i < l.Frost.Count; i++)
            {
                FrostPatch f = l.Frost[i];
                // The frost shape is stored as a single byte, so only its low 8 bits survive the
                // round trip. ReadLich reads it back with Byte.
                buffer[offset++] = (byte)f.Shape;
                WriteVec2(buffer, ref offset, f.A);
                WriteVec2(buffer, ref offset, f.B);
                WriteScalar(buffer, ref offset, f.HalfWidth);
                WriteInt32(buffer, ref offset, f.SourceId);
            }

            WriteInt32(buffer, ref offset, l.AttacksSinceShatter);
            WriteBool(buffer, ref offset, l.Gliding);
            WriteVec2(buffer, ref offset, l.GlidePoint);
            WriteInt32(buffer, ref offset, l.GlideTrailId);
            WriteBool(buffer, ref offset, l.TeleportDue);
            WriteVec2(buffer, ref offset, l.TeleportTo);
            WriteVec2(buffer, ref offset, l.SpinStart);
            WriteInt32(buffer, ref offset, l.SpinSign);
            WriteInt32(buffer, ref offset, l.LinesFired);
            WriteVec2(buffer, ref offset, l.TornadoAt);
            WriteInt32(buffer, ref offset, l.TornadoId);
            WriteInt32(buffer, ref offset, l.TornadoNextHitTick);
            WriteInt32(buffer, ref offset, l.TornadoEndTick);
            WriteVec2(buffer, ref offset, l.TornadoLastHit);
            WriteInt32(buffer, ref offset, l.TornadoSide);
            WriteInt32(buffer, ref offset, l.ChainId);
            WriteVec2(buffer, ref offset, l.ChainAt);
            WriteInt32(buffer, ref offset, l.ChainTargetId);
            WriteInt32(buffer, ref offset, l.ChainLastId);
            WriteInt32(buffer, ref offset, l.ChainPauseEndTick);
            // Each history has a fixed-length Points array written without a count. That makes
            // every history the same size, which is why TraceHistoryBytes is a constant.
            WriteInt32(buffer, ref offset, l.History.Count);
            for (int i = 0; i < l.History.Count; i++)
            {
                TraceHistory h = l.History[i];
                WriteInt32(buffer, ref offset, h.PlayerId);
                for (int j = 0; j < h.Points.Length; j++)
                {
                    WriteVec2(buffer, ref offset, h.Points[j]);
                }

                WriteInt32(buffer, ref offset, h.Head);
                WriteInt32(buffer, ref offset, h.Count);
            }

            WriteInt32(buffer, ref offset, l.Paths.Count);
            for (int i = 0; i < l.Paths.Count; i++)
            {
                TracePath p = l.Paths[i];
                WriteInt32(buffer, ref offset, p.PlayerId);
                WriteInt32(buffer, ref offset, p.SourceId);
                WriteInt32(buffer, ref offset, p.Points.Count);
                for (int j = 0; j < p.Points.Count; j++)
                {
                    WriteVec2(buffer, ref offset, p.Points[j]);
                }

                WriteScalar(buffer, ref offset, p.Front);
            }

            // WebPick is a fixed-length array written bare, so the reader fills an array of the
            // same length.
            for (int i = 0; i < l.WebPick.Length; i++)
            {
                WriteInt32(buffer, ref offset, l.WebPick[i]);
            }

            WriteInt32(buffer, ref offset, l.Walls.Count);
            for (int i = 0; i < l.Walls.Count; i++)
            {
                WriteVec2(buffer, ref offset, l.Walls[i].Centre);
                WriteVec2(buffer, ref offset, l.Walls[i].Axis);
            }

            WriteVec2(buffer, ref offset, l.WinterSeat);
        }

        /// <summary>
        /// Decodes the Lich block into l. Frost patches and walls are rebuilt as new objects, while
        /// histories and paths are reused in place and trimmed, as the Hound orbs are.
        /// </summary>
        private static void ReadLich(ref Cursor at, LichState l)
        {
            // Only Frost and Walls are cleared. History and Paths keep their objects so they can
            // be overwritten below.
            l.Frost.Clear();
            l.Walls.Clear();
            int frost = at.Count(FrostPatchBytes);
            for (int i = 0; i < frost; i++)
            {
                FrostPatch f = new FrostPatch();
                // Reads back the one-byte shape. RequireRestorableLich rejects bytes that name no
                // FrostShape.
                f.Shape = (FrostShape)at.Byte();
                f.A = at.Vec();
                f.B = at.Vec();
                f.HalfWidth = at.Scalar();
                f.SourceId = at.Int32();
                l.Frost.Add(f);
            }

            l.AttacksSinceShatter = at.Int32();
            l.Gliding = at.Bool();
            l.GlidePoint = at.Vec();
            l.GlideTrailId = at.Int32();
            l.TeleportDue = at.Bool();
            l.TeleportTo = at.Vec();
            l.SpinStart = at.Vec();
            l.SpinSign = at.Int32();
            l.LinesFired = at.Int32();
            l.TornadoAt = at.Vec();
            l.TornadoId = at.Int32();
            l.TornadoNextHitTick = at.Int32();
            l.TornadoEndTick = at.Int32();
            l.TornadoLastHit = at.Vec();
            l.TornadoSide = at.Int32();
            l.ChainId = at.Int32();
            l.ChainAt = at.Vec();
            l.ChainTargetId = at.Int32();
            l.ChainLastId = at.Int32();
            l.ChainPauseEndTick = at.Int32();
            // A history already at index i is overwritten in place; otherwise a new one is created
            // and appended. For example, 1 history decoded onto 3 overwrites the first, and the
            // trim below removes the other two.
            int history = at.Count(TraceHistoryBytes);
            for (int i = 0; i < history; i++)
            {
                TraceHistory h = i < l.History.Count ? l.History[i] : new TraceHistory();
                h.PlayerId = at.Int32();
                for (int j = 0; j < h.Points.Length; j++)
                {
                    h.Points[j] = at.Vec();
                }

                h.Head = at.Int32();
                h.Count = at.Int32();
                if (i == l.History.Count)
                {
                    l.History.Add(h);
                }
            }

            if (l.History.Count > history)
            {
                l.History.RemoveRange(history, l.History.Count - history);
            }

            // 20 is the minimum encoded path: two ids, the point count and Front, with no points.
            int paths = at.Count(20);
            for (int p = 0; p < paths; p++)
            {
                TracePath path = p < l.Paths.Count ? l.Paths[p] : new TracePath();
                path.PlayerId = at.Int32();
                path.SourceId = at.Int32();
                // A reused path may still hold points from an earlier decode, so they are cleared
                // before refilling.
                path.Points.Clear();
                int points = at.Count(Vec2Size);
                for (int i = 0; i < points; i++)
                {
                    path.Points.Add(at.Vec());
                }

                path.Front = at.Scalar();
                if (p == l.Paths.Count)
                {
                    l.Paths.Add(path);
                }
            }

            if (l.Paths.Count > paths)
            {
                l.Paths.RemoveRange(paths, l.Paths.Count - paths);
            }

            // Reads exactly WebPick.Length entries, matching WriteLich.
            for (int i = 0; i < l.WebPick.Length; i++)
            {
                l.WebPick[i] = at.Int32();
            }

            int walls = at.Count(2 * Vec2Size);
            for (int i = 0; i < walls; i++)
            {
                RimeWall w = new RimeWall();
                w.Centre = at.Vec();
                w.Axis = at.Vec();
                l.Walls.Add(w);
            }

            l.WinterSeat = at.Vec();
        }

        /// <summary>
        /// Checks a decoded boss and throws ArgumentOutOfRangeException on the first failure,
        /// ending with the Lich checks.
        /// </summary>
        private static void RequireRestorableBoss(BossState b)
        {
            if (!BossRules.Is(b.Kind))
            {
                throw new ArgumentOutOfRangeException(nameof(b), (int)b.Kind, "a boss fight names no element boss kind");
            }

            if (b.Floor < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(b), b.Floor, "a boss fight is on floor 1 or later");
            }

            if (!GameEnum<BossPhase>.Values.Contains(b.Phase))
            {
                throw new ArgumentOutOfRangeException(nameof(b), (int)b.Phase, "the boss names no BossPhase");
            }

            // Both Attack and LastAttack must name a BossAttack member.
            if (!GameEnum<BossAttack>.Values.Contains(b.Attack) || !GameEnum<BossAttack>.Values.Contains(b.LastAttack))
            {
                throw new ArgumentOutOfRangeException(nameof(b), (int)b.Attack, "the boss names no BossAttack");
            }

            // The rift stage must be 0, 1 or 2; any other integer is rejected.
            if (b.RiftStage < 0 || b.RiftStage > 2)
            {
                throw new ArgumentOutOfRangeException(nameof(b), b.RiftStage, "the boss's rift stage is 0, 1 or 2");
            }

            // The AI state is checked against the machine for this boss's own Kind, so a state
            // that is valid for one boss kind can fail for another.
            if (!AiMachines.For(b.Kind).Has(b.Ai.State))
            {
                throw new ArgumentOutOfRangeException(nameof(b), b.Ai.State.ToString(), "the boss's machine has no such state");
            }

            // The loop direction must be exactly +1 or -1, so a LoopSign of 0 is rejected.
            if (b.LoopSign != 1 && b.LoopSign != -1)
            {
                throw new ArgumentOutOfRangeException(nameof(b), b.LoopSign, "the boss's loop direction is +1 or -1");
            }

            // The Hound block is not checked here; ReadHound validates its bookkeeping while
            // decoding.
            RequireRestorableLich(b.Lich);
        }

        /// <summary>
        /// Enforces the Lich's caps and ranges: frost count and shapes, spin sign, web picks, list
        /// sizes, and the history ring indices.
        /// </summary>
        private static void RequireRestorableLich(LichState l)
        {
            // At most 1024 frost patches are accepted.
            if (l.Frost.Count > 1024)
            {
                throw new ArgumentOutOfRangeException(nameof(l), l.Frost.Count, "the Lich holds more frost patches than LichFrostCap");
            }

            for (int i = 0; i < l.Frost.Count; i++)
            {
                if (!GameEnum<FrostShape>.Values.Contains(l.Frost[i].Shape))
                {
                    throw new ArgumentOutOfRangeException(nameof(l), (int)l.Frost[i].Shape, "a frost patch names no FrostShape");
                }
            }

            // Unlike LoopSign, the spin sign may also be 0.
            if (l.SpinSign < -1 || l.SpinSign > 1)
            {
                throw new ArgumentOutOfRangeException(nameof(l), l.SpinSign, "the Lich's spin sign is -1, 0 or 1");
            }

            // A web pick is -1 (none) or a pillar index (0 .. 5).
            for (int i = 0; i < l.WebPick.Length; i++)
            {
                if (l.WebPick[i] < -1 || l.WebPick[i] > 5)
                {
                    throw new ArgumentOutOfRangeException(nameof(l), l.WebPick[i], "a web pick is -1 or a pillar index 0 to 5");
                }
            }

            // At most 4 histories, 4 paths and 8 walls are accepted.
            if (l.History.Count > 4)
            {
                throw new ArgumentOutOfRangeException(nameof(l), l.History.Count, "the Lich keeps at most 4 position histories");
            }

            if (l.Paths.Count > 4)
            {
                throw new ArgumentOutOfRangeException(nameof(l), l.Paths.Count, "the Lich keeps at most 4 trace paths");
            }

            if (l.Walls.Count > 8)
            {
                throw new ArgumentOutOfRangeException(nameof(l), l.Walls.Count, "the Lich raises at most 8 walls");
            }

            // Head and Count are each checked on the inclusive range 0 to 20, so a value of 20
            // passes and 21 fails.
            for (int i = 0; i < l.History.Count; i++)
            {
                if (l.History[i].Count < 0 || l.History[i].Count > 20 || l.History[i].Head < 0 || l.History[i].Head > 20)
                {
                    throw new ArgumentOutOfRangeException(nameof(l), l.History[i].Count, "a position history's Head and Count are within 0 to LichTraceSamples");
                }
            }
        }

        /// <summary>
        /// Appends one hazard as a fixed-size record with no lists, so every hazard takes the same
        /// number of bytes.
        /// </summary>
        private static void WriteHazard(byte[] buffer, ref int offset, HazardState h)
        {
            WriteInt32(buffer, ref offset, h.Id);
            WriteInt32(buffer, ref offset, (int)h.Kind);
            WriteVec2(buffer, ref offset, h.Position);
            WriteScalar(buffer, ref offset, h.Radius);
            WriteInt32(buffer, ref offset, h.LiveTick);
            WriteInt32(buffer, ref offset, h.EndTick);
            WriteInt32(buffer, ref offset, h.NextDamageTick);
            WriteScalar(buffer, ref offset, h.Damage);
            WriteVec2(buffer, ref offset, h.SegmentEnd);
            WriteInt32(buffer, ref offset, h.AppearTick);
            WriteInt32(buffer, ref offset, h.OwnerEnemyId);
            WriteInt32(buffer, ref offset, (int)h.DropEnemy);
            WriteBool(buffer, ref offset, h.ChargePending);
        }

        /// <summary>
        /// Decodes a hazard into a fresh HazardState through ReadHazardInto.
        /// </summary>
        private static HazardState ReadHazard(ref Cursor at)
        {
            HazardState result = new HazardState();
            ReadHazardInto(ref at, result);
            return result;
        }

        /// <summary>
        /// Overwrites every field of h in the same order WriteHazard uses, so a reused object needs
        /// no clearing. Kind and DropEnemy are cast from integers without any check here.
        /// </summary>
        private static void ReadHazardInto(ref Cursor at, HazardState h)
        {
            h.Id = at.Int32();
            h.Kind = (HazardKind)at.Int32();
            h.Position = at.Vec();
            h.Radius = at.Scalar();
            h.LiveTick = at.Int32();
            h.EndTick = at.Int32();
            h.NextDamageTick = at.Int32();
            h.Damage = at.Scalar();
            h.SegmentEnd = at.Vec();
            h.AppearTick = at.Int32();
            h.OwnerEnemyId = at.Int32();
            h.DropEnemy = (EnemyKind)at.Int32();
            h.ChargePending = at.Bool();
        }
    }
}
