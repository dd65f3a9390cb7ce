/*
 * Encodes and decodes the per-entity records of a world snapshot: players, enemies, hostile shots,
 * pickups, effigies, orbits, pending splits and wardens, plus the chain and AI blocks embedded in
 * some of them. Each Write method appends fields to a byte array at a ref offset. Each Read method
 * consumes the same fields in the same order from a Cursor passed by ref, so writer and reader
 * must stay in lockstep field for field. ReadX helpers create a fresh object and delegate to
 * ReadXInto, which overwrites an existing object in place. Some readers check enum and range
 * values and throw when they fail, and OrbitsBytesFor and WardenBytesFor return byte counts that
 * must agree with what the matching writers emit.
 */
using System;
using Conflux.Sim;

namespace Conflux.Net
{
    public static partial class WorldSnapshot
    {
        /// <summary>
        /// Overwrites the fields of an existing player from the cursor in a fixed order. The tick
        /// argument is used only when absoluteStatuses is false, to decode the blind, brittle and
        /// volatile end ticks through Cursor.StatusTick; when it is true they are read as plain
        /// Int32 values. Fields are assigned as they are read, so an exception from a later read or
        /// from the flags check leaves p partly updated.
        /// </summary>
        private static void ReadPlayerInto(ref Cursor at, PlayerState p, int tick, bool absoluteStatuses = false)
        {
            p.Id = at.Int32();
            p.Position = at.Vec();
            p.AimPoint = at.Vec();
            p.Facing = at.Vec();
            p.Health = at.Scalar();
            p.MaxHealth = at.Scalar();

            // Four ability ids come first, then four cooldown ticks in a separate loop, so Slots
            // and CooldownReadyTick must each hold at least four entries.
            for (var slot = 0; slot < 4; slot++)
            {
                p.Slots[slot] = (AbilityId)at.Int32();
            }

            for (var slot = 0; slot < 4; slot++)
            {
                p.CooldownReadyTick[slot] = at.Int32();
            }

            p.DashCharges = at.Int32();
            p.DashRechargeTicks = at.Int32();
            p.DashEndTick = at.Int32();
            p.InvulnerableEndTick = at.Int32();
            p.DashDirection = at.Vec();
            p.ChannelEffectId = at.Int32();
            p.ChannelSlot = at.Int32();
            p.UltimateCooldown = at.Scalar();
            p.TempestEndTick = at.Int32();
            p.TempestNextTick = at.Int32();
            p.EchoTick = at.Int32();
            p.RootedUntilTick = at.Int32();
            p.DashStart = at.Vec();
            p.HubClass = at.Int32();
            p.Ready = at.Bool();
            p.EmberPending = at.Bool();
            // Button masks travel as whole Int32 values and are cast straight back to Buttons, as
            // ResetWaitsForPress is below.
            p.PreviousHeld = (Buttons)at.Int32();
            p.ChillEndTick = at.Int32();
            p.ShockedEndTick = at.Int32();
            p.BurnStored = at.Scalar();
            p.BurnTicksLeft = at.Int32();
            p.BurnNextTick = at.Int32();
            p.PushVelocity = at.Vec();
            p.EchoLeft = at.Int32();
            p.Ward = at.Scalar();
            p.RegainPool = at.Scalar();
            p.RegainTicksLeft = at.Int32();
            p.RallyEndTick = at.Int32();
            p.RallySpeed = at.Scalar();
            p.RallyDamage = at.Scalar();
            p.FrostShellReadyTick = at.Int32();
            p.VeilRefundReadyTick = at.Int32();
            p.ResetWaitsForPress = (Buttons)at.Int32();
            // These three statuses are the only player fields whose encoding depends on
            // absoluteStatuses, and all three follow the same flag.
            p.BlindEndTick = absoluteStatuses ? at.Int32() : at.StatusTick(tick);
            p.BrittleEndTick = absoluteStatuses ? at.Int32() : at.StatusTick(tick);
            p.VolatileEndTick = absoluteStatuses ? at.Int32() : at.StatusTick(tick);
            p.VolatileDamage = at.Scalar();
            p.DodgedSourceKey = at.Byte();
            p.TempestTargetId = at.Int32();
            p.TempestStreak = at.Int32();
            p.FrostwindCooldownRemainders = at.Int32();
            // One byte packs two booleans: bit 0 is DashDodged, and bit 1 says whether an
            // UnyieldingEndTick value follows.
            var flags = at.Byte();
            // Any bit above the low two throws ArgumentException rather than the
            // ArgumentOutOfRangeException used by the enum checks, and every earlier player field
            // has already been assigned by then.
            if ((flags & ~0x03) != 0) throw new ArgumentException("Unknown player flags");
            p.DashDodged = (flags & 1) != 0;
            // Flags 0x03 set DashDodged and read four more bytes for the tick. Flags 0x01 set
            // DashDodged and store 0 without reading. Flags 0x04 throw on the line above.
            p.UnyieldingEndTick = (flags & 2) != 0 ? at.Int32() : 0;
        }

        /// <summary>
        /// Writes a chain as 24 bytes: three single bytes, each 64-bit mask as two UInt32 halves,
        /// the link target as Int32, and LastElement narrowed to one byte. WardenBytesFor counts
        /// these same 24 bytes for the chain embedded in a warden.
        /// </summary>
        private static void WriteChain(byte[] buffer, ref int offset, ChainState c)
        {
            buffer[offset++] = c.Planned;
            buffer[offset++] = c.Link;
            buffer[offset++] = c.PatternPos;
            // The low 32 bits go first, then the high 32 bits shifted down; ReadChain reassembles
            // each mask in the same order.
            WriteUInt32(buffer, ref offset, (uint)c.DrawMask);
            WriteUInt32(buffer, ref offset, (uint)(c.DrawMask >> 32));
            WriteUInt32(buffer, ref offset, (uint)c.PrevDrawMask);
            WriteUInt32(buffer, ref offset, (uint)(c.PrevDrawMask >> 32));
            WriteInt32(buffer, ref offset, c.LinkTargetId);
            // LastElement must fit in one byte to round-trip, since ReadChain widens this byte
            // back and then checks it against Element.
            buffer[offset++] = (byte)c.LastElement;
        }

        /// <summary>
        /// Reads the layout WriteChain produces and returns a new ChainState. LastElement is
        /// validated only after all 24 bytes are consumed.
        /// </summary>
        private static ChainState ReadChain(ref Cursor at)
        {
            var c = new ChainState
            {
                Planned = at.Byte(),
                Link = at.Byte(),
                PatternPos = at.Byte()
            };
            var lowD = at.UInt32();
            var highD = at.UInt32();
            // highD is widened to ulong before the shift so its bits are kept: low 0x1 and high
            // 0x2 give 0x0000000200000001.
            c.DrawMask = lowD | (((ulong)highD) << 32);
            var lowP = at.UInt32();
            var highP = at.UInt32();
            c.PrevDrawMask = lowP | (((ulong)highP) << 32);
            c.LinkTargetId = at.Int32();
            c.LastElement = (Element)at.Byte();
            // Only declared Element members are accepted; any other byte throws with the cursor
            // already past the chain.
            if (!GameEnum<Element>.Values.Contains(c.LastElement)) throw new ArgumentOutOfRangeException(nameof(at), (int)c.LastElement, "a chain names no Element");
            return c;
        }

        /// <summary>
        /// Writes the 10-byte AI block: attack and stage as one byte each, then the state's start
        /// and end ticks as Int32. This matches the trailing 10 in WardenBytesFor.
        /// </summary>
        private static void WriteAi(byte[] buffer, ref int offset, AiState ai)
        {
            buffer[offset++] = (byte)ai.State.Attack;
            buffer[offset++] = (byte)ai.State.Stage;
            WriteInt32(buffer, ref offset, ai.StateStartTick);
            WriteInt32(buffer, ref offset, ai.StateEndTick);
        }

        /// <summary>
        /// Both enum bytes are read before either is checked, so a bad attack or stage throws after
        /// two bytes are consumed. The two ticks are read only once both values pass.
        /// </summary>
        private static AiState ReadAi(ref Cursor at)
        {
            var attack = (AiAttack)at.Byte();
            var stage = (AiStage)at.Byte();
            if (!GameEnum<AiAttack>.Values.Contains(attack)) throw new ArgumentOutOfRangeException(nameof(at), (int)attack, "a state names no AiAttack");
            if (!GameEnum<AiStage>.Values.Contains(stage)) throw new ArgumentOutOfRangeException(nameof(at), (int)stage, "a state names no AiStage");
            return new AiState
            {
                State = new StateId(attack, stage),
                StateStartTick = at.Int32(),
                StateEndTick = at.Int32()
            };
        }

        /// <summary>
        /// Writes an enemy in exactly the order ReadEnemyInto reads it. Enum fields are widened to
        /// Int32 here, unlike the byte-sized enums in the chain and AI blocks, and the AI block
        /// goes last.
        /// </summary>
        private static void WriteEnemy(byte[] buffer, ref int offset, EnemyState e)
        {
            WriteInt32(buffer, ref offset, e.Id);
            WriteInt32(buffer, ref offset, (int)e.Kind);
            WriteVec2(buffer, ref offset, e.Position);
            WriteVec2(buffer, ref offset, e.Velocity);
            WriteScalar(buffer, ref offset, e.Radius);
            WriteScalar(buffer, ref offset, e.Speed);
            WriteScalar(buffer, ref offset, e.Health);
            WriteScalar(buffer, ref offset, e.MaxHealth);
            WriteScalar(buffer, ref offset, e.AttackDamage);
            WriteInt32(buffer, ref offset, e.AttackIntervalTicks);
            WriteInt32(buffer, ref offset, e.NextAttackTick);
            WriteInt32(buffer, ref offset, (int)e.Attack);
            WriteScalar(buffer, ref offset, e.TriggerGap);
            WriteInt32(buffer, ref offset, e.WindUpTicks);
            WriteInt32(buffer, ref offset, e.Price);
            WriteBool(buffer, ref offset, e.Shielded);
            WriteScalar(buffer, ref offset, e.ShieldOffset);
            WriteInt32(buffer, ref offset, (int)e.Modifier);
            WriteScalar(buffer, ref offset, e.Ward);
            WriteScalar(buffer, ref offset, e.MaxWard);
            WriteInt32(buffer, ref offset, e.Wave);
            WriteInt32(buffer, ref offset, e.LastHitBy);
            WriteVec2(buffer, ref offset, e.Facing);
            WriteVec2(buffer, ref offset, e.AttackOrigin);
            WriteVec2(buffer, ref offset, e.AttackDirection);
            WriteInt32(buffer, ref offset, e.AttackTargetId);
            WriteInt32(buffer, ref offset, e.ChaseTargetId);
            WriteBool(buffer, ref offset, e.Heavy);
            WriteBool(buffer, ref offset, e.Exploded);
            WriteVec2(buffer, ref offset, e.WanderDirection);
            WriteInt32(buffer, ref offset, e.NextWanderTick);
            WriteInt32(buffer, ref offset, e.BurnNextTick);
            // The burn arrays go as three runs of four: all stored amounts, then all tick counts,
            // then all sources, not slot by slot. The reader's loops keep the same grouping.
            for (var slot = 0; slot < 4; slot++) WriteScalar(buffer, ref offset, e.BurnStored[slot]);
            for (var slot = 0; slot < 4; slot++) WriteInt32(buffer, ref offset, e.BurnTicksLeft[slot]);
            for (var slot = 0; slot < 4; slot++) WriteInt32(buffer, ref offset, (int)e.BurnSources[slot]);
            WriteInt32(buffer, ref offset, e.ChillEndTick);
            WriteScalar(buffer, ref offset, e.ChillSlow);
            WriteInt32(buffer, ref offset, e.ChillStacks);
            WriteScalar(buffer, ref offset, e.ChillStackSlow);
            WriteBool(buffer, ref offset, e.ChillFrostbound);
            WriteInt32(buffer, ref offset, e.ShockedEndTick);
            WriteScalar(buffer, ref offset, e.ShockEffect);
            WriteInt32(buffer, ref offset, e.ShockOwnerId);
            WriteBool(buffer, ref offset, e.ShockConduction);
            WriteScalar(buffer, ref offset, e.ShockRange);
            WriteInt32(buffer, ref offset, e.VolatileEndTick);
            WriteScalar(buffer, ref offset, e.VolatileDamage);
            WriteInt32(buffer, ref offset, e.VolatileOwnerId);
            WriteInt32(buffer, ref offset, (int)e.VolatileElement);
            WriteInt32(buffer, ref offset, e.BlindEndTick);
            WriteScalar(buffer, ref offset, e.BlindVision);
            WriteInt32(buffer, ref offset, e.BlindOwnerId);
            WriteInt32(buffer, ref offset, (int)e.BlindElement);
            WriteInt32(buffer, ref offset, e.BrittleEndTick);
            WriteScalar(buffer, ref offset, e.BrittleEffect);
            WriteInt32(buffer, ref offset, e.BrittleOwnerId);
            WriteInt32(buffer, ref offset, (int)e.BrittleElement);
            WriteInt32(buffer, ref offset, e.FreezeEndTick);
            WriteInt32(buffer, ref offset, e.FreezeImmuneEndTick);
            WriteInt32(buffer, ref offset, e.WhiteoutTicks);
            WriteInt32(buffer, ref offset, e.IcebreakMarks);
            WriteVec2(buffer, ref offset, e.AttackPoint);
            WriteInt32(buffer, ref offset, e.StunEndTick);
            WriteInt32(buffer, ref offset, e.RushHits);
            WriteInt32(buffer, ref offset, e.MarkEndTick);
            WriteScalar(buffer, ref offset, e.MarkEffect);
            WriteInt32(buffer, ref offset, e.BrandEndTick);
            WriteScalar(buffer, ref offset, e.BrandEffect);
            WriteInt32(buffer, ref offset, e.TauntTargetId);
            WriteInt32(buffer, ref offset, (int)e.ElementalAffinity);
            WriteInt32(buffer, ref offset, e.EmpoweredEndTick);
            WriteInt32(buffer, ref offset, e.GuardedEndTick);
            WriteInt32(buffer, ref offset, e.HastenedEndTick);
            WriteScalar(buffer, ref offset, e.AttackMultiplier);
            // Exactly three heal targets are written for every kind; ReadEnemyInto rejects
            // non-zero entries unless the kind is Mender.
            for (var i = 0; i < 3; i++) WriteInt32(buffer, ref offset, e.HealTargets[i]);
            WriteAi(buffer, ref offset, e.Ai);
        }

        /// <summary>
        /// Builds a new EnemyState and fills it through ReadEnemyInto, so both paths share one
        /// field order and one set of checks.
        /// </summary>
        private static EnemyState ReadEnemy(ref Cursor at)
        {
            var e = new EnemyState();
            ReadEnemyInto(ref at, e);
            return e;
        }

        /// <summary>
        /// Overwrites an existing enemy field by field. Each element field is checked as soon as it
        /// is read, while the boon and heal-target checks run only after the heal targets and
        /// before the AI block, so any failure leaves e partly overwritten.
        /// </summary>
        private static void ReadEnemyInto(ref Cursor at, EnemyState e)
        {
            e.Id = at.Int32();
            e.Kind = (EnemyKind)at.Int32();
            e.Position = at.Vec();
            e.Velocity = at.Vec();
            e.Radius = at.Scalar();
            e.Speed = at.Scalar();
            e.Health = at.Scalar();
            e.MaxHealth = at.Scalar();
            e.AttackDamage = at.Scalar();
            e.AttackIntervalTicks = at.Int32();
            e.NextAttackTick = at.Int32();
            e.Attack = (AttackKind)at.Int32();
            e.TriggerGap = at.Scalar();
            e.WindUpTicks = at.Int32();
            e.Price = at.Int32();
            e.Shielded = at.Bool();
            e.ShieldOffset = at.Scalar();
            e.Modifier = (EnemyModifier)at.Int32();
            e.Ward = at.Scalar();
            e.MaxWard = at.Scalar();
            e.Wave = at.Int32();
            e.LastHitBy = at.Int32();
            e.Facing = at.Vec();
            e.AttackOrigin = at.Vec();
            e.AttackDirection = at.Vec();
            e.AttackTargetId = at.Int32();
            e.ChaseTargetId = at.Int32();
            e.Heavy = at.Bool();
            e.Exploded = at.Bool();
            e.WanderDirection = at.Vec();
            e.NextWanderTick = at.Int32();
            e.BurnNextTick = at.Int32();
            for (var slot = 0; slot < 4; slot++) e.BurnStored[slot] = at.Scalar();
            for (var slot = 0; slot < 4; slot++) e.BurnTicksLeft[slot] = at.Int32();
            for (var slot = 0; slot < 4; slot++) e.BurnSources[slot] = (AbilityId)at.Int32();
            e.ChillEndTick = at.Int32();
            e.ChillSlow = at.Scalar();
            e.ChillStacks = at.Int32();
            e.ChillStackSlow = at.Scalar();
            e.ChillFrostbound = at.Bool();
            e.ShockedEndTick = at.Int32();
            e.ShockEffect = at.Scalar();
            e.ShockOwnerId = at.Int32();
            e.ShockConduction = at.Bool();
            e.ShockRange = at.Scalar();
            e.VolatileEndTick = at.Int32();
            e.VolatileDamage = at.Scalar();
            e.VolatileOwnerId = at.Int32();
            e.VolatileElement = (Element)at.Int32();
            // Each of the four Element fields read as Int32 here and below must be a declared
            // Element member.
            if (!GameEnum<Element>.Values.Contains(e.VolatileElement)) throw new ArgumentOutOfRangeException(nameof(at), (int)e.VolatileElement, "a Volatile names no Element");
            e.BlindEndTick = at.Int32();
            e.BlindVision = at.Scalar();
            e.BlindOwnerId = at.Int32();
            e.BlindElement = (Element)at.Int32();
            if (!GameEnum<Element>.Values.Contains(e.BlindElement)) throw new ArgumentOutOfRangeException(nameof(at), (int)e.BlindElement, "a Blind names no Element");
            e.BrittleEndTick = at.Int32();
            e.BrittleEffect = at.Scalar();
            e.BrittleOwnerId = at.Int32();
            e.BrittleElement = (Element)at.Int32();
            if (!GameEnum<Element>.Values.Contains(e.BrittleElement)) throw new ArgumentOutOfRangeException(nameof(at), (int)e.BrittleElement, "a Brittle names no Element");
            e.FreezeEndTick = at.Int32();
            e.FreezeImmuneEndTick = at.Int32();
            e.WhiteoutTicks = at.Int32();
            e.IcebreakMarks = at.Int32();
            e.AttackPoint = at.Vec();
            e.StunEndTick = at.Int32();
            e.RushHits = at.Int32();
            e.MarkEndTick = at.Int32();
            e.MarkEffect = at.Scalar();
            e.BrandEndTick = at.Int32();
            e.BrandEffect = at.Scalar();
            e.TauntTargetId = at.Int32();
            e.ElementalAffinity = (Element)at.Int32();
            if (!GameEnum<Element>.Values.Contains(e.ElementalAffinity)) throw new ArgumentOutOfRangeException(nameof(at), (int)e.ElementalAffinity, "an elite names no Element");
            e.EmpoweredEndTick = at.Int32();
            e.GuardedEndTick = at.Int32();
            e.HastenedEndTick = at.Int32();
            e.AttackMultiplier = at.Scalar();
            for (var i = 0; i < 3; i++) e.HealTargets[i] = at.Int32();
            // Boon end ticks may be zero but not negative. AttackMultiplier must equal
            // SimScalar.One or the single other raw value accepted here, and any other multiplier
            // throws.
            if (e.EmpoweredEndTick < 0 || e.GuardedEndTick < 0 || e.HastenedEndTick < 0
                || (e.AttackMultiplier != SimScalar.One && e.AttackMultiplier != SimScalar.FromRaw(6442450944L)))
                throw new ArgumentOutOfRangeException(nameof(at), "invalid enemy boon state");
            // Heal targets must not be negative. Only a Mender may hold non-zero entries, and
            // other kinds must carry three zeros.
            for (var i = 0; i < 3; i++)
            {
                // For a non-Mender, entries 0,0,0 pass and 5,0,0 throw. For a Mender, 5,0,0 pass
                // and -1,0,0 throw.
                if (e.HealTargets[i] < 0 || (e.HealTargets[i] != 0 && e.Kind != EnemyKind.Mender))
                    throw new ArgumentOutOfRangeException(nameof(at), "invalid heal target");
            }
            // The AI block is read last, matching WriteAi's place at the end of WriteEnemy; ReadAi
            // returns a new AiState that replaces the old one.
            e.Ai = ReadAi(ref at);
        }

        /// <summary>
        /// Writes a hostile shot. BossShot and Reacted go as single bytes while ReflectedElement
        /// goes as Int32, and ReadHostileInto reads them with the same widths.
        /// </summary>
        private static void WriteHostile(byte[] buffer, ref int offset, HostileState s)
        {
            WriteInt32(buffer, ref offset, s.Id);
            WriteInt32(buffer, ref offset, s.OwnerId);
            WriteVec2(buffer, ref offset, s.Position);
            WriteVec2(buffer, ref offset, s.Direction);
            WriteScalar(buffer, ref offset, s.Speed);
            WriteScalar(buffer, ref offset, s.Radius);
            WriteScalar(buffer, ref offset, s.Damage);
            WriteScalar(buffer, ref offset, s.Travelled);
            WriteInt32(buffer, ref offset, s.TargetId);
            WriteBool(buffer, ref offset, s.Dead);
            WriteScalar(buffer, ref offset, s.Range);
            WriteBool(buffer, ref offset, s.Shard);
            buffer[offset++] = (byte)s.BossShot;
            buffer[offset++] = (byte)s.Reacted;
            WriteScalar(buffer, ref offset, s.ReactionB);
            WriteScalar(buffer, ref offset, s.ReactionC);
            WriteInt32(buffer, ref offset, (int)s.ReflectedElement);
            WriteInt32(buffer, ref offset, s.EndTick);
        }

        /// <summary>
        /// Creates a new HostileState and fills it through ReadHostileInto.
        /// </summary>
        private static HostileState ReadHostile(ref Cursor at)
        {
            var s = new HostileState();
            ReadHostileInto(ref at, s);
            return s;
        }

        /// <summary>
        /// Overwrites an existing hostile shot. Each enum is checked right after its own read, so a
        /// bad BossShot throws before the Reacted byte is consumed.
        /// </summary>
        private static void ReadHostileInto(ref Cursor at, HostileState s)
        {
            s.Id = at.Int32();
            s.OwnerId = at.Int32();
            s.Position = at.Vec();
            s.Direction = at.Vec();
            s.Speed = at.Scalar();
            s.Radius = at.Scalar();
            s.Damage = at.Scalar();
            s.Travelled = at.Scalar();
            s.TargetId = at.Int32();
            s.Dead = at.Bool();
            s.Range = at.Scalar();
            s.Shard = at.Bool();
            s.BossShot = (BossShot)at.Byte();
            if (!GameEnum<BossShot>.Values.Contains(s.BossShot)) throw new ArgumentOutOfRangeException(nameof(at), (int)s.BossShot, "a shot names no BossShot");
            s.Reacted = (ReactedState)at.Byte();
            if (!GameEnum<ReactedState>.Values.Contains(s.Reacted)) throw new ArgumentOutOfRangeException(nameof(at), (int)s.Reacted, "a shot names no ReactedState");
            s.ReactionB = at.Scalar();
            s.ReactionC = at.Scalar();
            s.ReflectedElement = (Element)at.Int32();
            if (!GameEnum<Element>.Values.Contains(s.ReflectedElement)) throw new ArgumentOutOfRangeException(nameof(at), (int)s.ReflectedElement, "a reflection names no Element");
            s.EndTick = at.Int32();
        }

        /// <summary>
        /// A pickup is id, position, end tick and heal fraction, in the order ReadPickupInto
        /// expects.
        /// </summary>
        private static void WritePickup(byte[] buffer, ref int offset, PickupState p)
        {
            WriteInt32(buffer, ref offset, p.Id);
            WriteVec2(buffer, ref offset, p.Position);
            WriteInt32(buffer, ref offset, p.EndTick);
            WriteScalar(buffer, ref offset, p.HealFraction);
        }

        /// <summary>
        /// Creates a new PickupState and fills it through ReadPickupInto.
        /// </summary>
        private static PickupState ReadPickup(ref Cursor at)
        {
            var p = new PickupState();
            ReadPickupInto(ref at, p);
            return p;
        }

        /// <summary>
        /// No values are checked for pickups, so any id, tick or fraction read is stored as is.
        /// </summary>
        private static void ReadPickupInto(ref Cursor at, PickupState p)
        {
            p.Id = at.Int32();
            p.Position = at.Vec();
            p.EndTick = at.Int32();
            p.HealFraction = at.Scalar();
        }

        /// <summary>
        /// Writes effigy fields in the order ReadEffigyInto reads them: five Int32 ids and ticks,
        /// the position, seven scalars, two bools, and the sentinel bonus as Int32.
        /// </summary>
        private static void WriteEffigy(byte[] buffer, ref int offset, EffigyState e)
        {
            WriteInt32(buffer, ref offset, e.Id);
            WriteInt32(buffer, ref offset, e.OwnerId);
            WriteInt32(buffer, ref offset, e.CastSlot);
            WriteInt32(buffer, ref offset, e.StartTick);
            WriteInt32(buffer, ref offset, e.EndTick);
            WriteVec2(buffer, ref offset, e.Position);
            WriteScalar(buffer, ref offset, e.Health);
            WriteScalar(buffer, ref offset, e.MaxHealth);
            WriteScalar(buffer, ref offset, e.ShatterDamage);
            WriteScalar(buffer, ref offset, e.DamageIncreased);
            WriteScalar(buffer, ref offset, e.ShatterRadius);
            WriteScalar(buffer, ref offset, e.PulseDamage);
            WriteScalar(buffer, ref offset, e.PulseRadius);
            WriteBool(buffer, ref offset, e.Bursts);
            WriteBool(buffer, ref offset, e.Recastable);
            WriteInt32(buffer, ref offset, e.SentinelBonusTime);
        }

        /// <summary>
        /// Creates a new EffigyState and fills it through ReadEffigyInto.
        /// </summary>
        private static EffigyState ReadEffigy(ref Cursor at)
        {
            var e = new EffigyState();
            ReadEffigyInto(ref at, e);
            return e;
        }

        /// <summary>
        /// No effigy field is validated; only the order of reads has to match WriteEffigy.
        /// </summary>
        private static void ReadEffigyInto(ref Cursor at, EffigyState e)
        {
            e.Id = at.Int32();
            e.OwnerId = at.Int32();
            e.CastSlot = at.Int32();
            e.StartTick = at.Int32();
            e.EndTick = at.Int32();
            e.Position = at.Vec();
            e.Health = at.Scalar();
            e.MaxHealth = at.Scalar();
            e.ShatterDamage = at.Scalar();
            e.DamageIncreased = at.Scalar();
            e.ShatterRadius = at.Scalar();
            e.PulseDamage = at.Scalar();
            e.PulseRadius = at.Scalar();
            e.Bursts = at.Bool();
            e.Recastable = at.Bool();
            e.SentinelBonusTime = at.Int32();
        }

        /// <summary>
        /// Returns the bytes needed for every orbit of the world: a leading single byte plus one
        /// variable-length block per orbit. Each block's size depends on its mark and partner
        /// counts.
        /// </summary>
        private static int OrbitsBytesFor(SimWorld world)
        {
            var size = 1;
            // Per orbit, seven Int32 fields (28 bytes), the three 8-byte terms for the scalars
            // (24), the Slingshot bool (1) and the mark count (4) give 57 fixed bytes. After those
            // come the marks, then a 4-byte count and the labelled partner ids. For example, one
            // orbit with two marks and three partners needs 1 + 57 + 2*OrbitMarkBytes + 4 +
            // 3*Int32Size.
            for (var i = 0; i < world.Orbits.Count; i++)
                size += 4 + 4 + 4 + 4 + 4 + 4 + 4 + 8 + 8 + 8 + 1 + 4
                    + world.Orbits[i].Marks.Count * OrbitMarkBytes + 4 + world.Orbits[i].LabelledPartners.Count * Int32Size;
            return size;
        }

        /// <summary>
        /// Writes an orbit. Marks go as a count followed by three Int32 values per mark (orb, enemy
        /// id, tick), and the partner list is written last through WriteIdList; these sizes must
        /// agree with OrbitsBytesFor.
        /// </summary>
        private static void WriteOrbit(byte[] buffer, ref int offset, OrbitState o)
        {
            WriteInt32(buffer, ref offset, o.Id);
            WriteInt32(buffer, ref offset, o.OwnerId);
            WriteInt32(buffer, ref offset, o.CastSlot);
            WriteInt32(buffer, ref offset, o.StartTick);
            WriteInt32(buffer, ref offset, o.EndTick);
            WriteInt32(buffer, ref offset, o.OrbCount);
            WriteInt32(buffer, ref offset, o.ThrownMask);
            WriteScalar(buffer, ref offset, o.Damage);
            WriteScalar(buffer, ref offset, o.DamageIncreased);
            WriteScalar(buffer, ref offset, o.HitRadius);
            WriteBool(buffer, ref offset, o.Slingshot);
            WriteInt32(buffer, ref offset, o.Marks.Count);
            for (var i = 0; i < o.Marks.Count; i++)
            {
                WriteInt32(buffer, ref offset, o.Marks[i].Orb);
                WriteInt32(buffer, ref offset, o.Marks[i].EnemyId);
                WriteInt32(buffer, ref offset, o.Marks[i].Tick);
            }
            WriteIdList(buffer, ref offset, o.LabelledPartners);
        }

        /// <summary>
        /// Creates a new OrbitState and fills it through ReadOrbitInto.
        /// </summary>
        private static OrbitState ReadOrbit(ref Cursor at)
        {
            var o = new OrbitState();
            ReadOrbitInto(ref at, o);
            return o;
        }

        /// <summary>
        /// Marks is cleared before anything is read, so a reused orbit ends up holding only the
        /// marks in this record. LabelledPartners is handed to ReadIdList as it is.
        /// </summary>
        private static void ReadOrbitInto(ref Cursor at, OrbitState o)
        {
            o.Marks.Clear();
            o.Id = at.Int32();
            o.OwnerId = at.Int32();
            o.CastSlot = at.Int32();
            o.StartTick = at.Int32();
            o.EndTick = at.Int32();
            o.OrbCount = at.Int32();
            o.ThrownMask = at.Int32();
            o.Damage = at.Scalar();
            o.DamageIncreased = at.Scalar();
            o.HitRadius = at.Scalar();
            o.Slingshot = at.Bool();
            // The mark count comes from Cursor.Count, given the per-mark size; that many
            // three-Int32 marks are then appended in order.
            var marks = at.Count(OrbitMarkBytes);
            for (var i = 0; i < marks; i++)
                o.Marks.Add(new OrbitMark { Orb = at.Int32(), EnemyId = at.Int32(), Tick = at.Int32() });
            ReadIdList(ref at, o.LabelledPartners);
        }

        /// <summary>
        /// Writes a pending split as parent id, position, facing, wave, child count and burst tick.
        /// </summary>
        private static void WritePendingSplit(byte[] buffer, ref int offset, PendingSplit s)
        {
            WriteInt32(buffer, ref offset, s.ParentId);
            WriteVec2(buffer, ref offset, s.Position);
            WriteVec2(buffer, ref offset, s.Facing);
            WriteInt32(buffer, ref offset, s.Wave);
            WriteInt32(buffer, ref offset, s.Children);
            WriteInt32(buffer, ref offset, s.BurstTick);
        }

        /// <summary>
        /// Creates a new PendingSplit and fills it through ReadPendingSplitInto.
        /// </summary>
        private static PendingSplit ReadPendingSplit(ref Cursor at)
        {
            var s = new PendingSplit();
            ReadPendingSplitInto(ref at, s);
            return s;
        }

        private static void ReadPendingSplitInto(ref Cursor at, PendingSplit s)
        {
            s.ParentId = at.Int32();
            s.Position = at.Vec();
            s.Facing = at.Vec();
            s.Wave = at.Int32();
            s.Children = at.Int32();
            s.BurstTick = at.Int32();
            // The child count is checked only after all six fields are read. Values 1 through 8
            // pass, while 0 or 9 throw with the cursor already past the record.
            if (s.Children < 1 || s.Children > 8)
                throw new ArgumentOutOfRangeException(nameof(at), s.Children, "a pending split needs 1 to 8 children");
        }

        /// <summary>
        /// Sums the bytes WriteWarden emits. The long literal run follows the fixed fields in write
        /// order, with 24 for the embedded chain. Each of the five lists adds a 4-byte count plus
        /// its entries, and the final 10 is the AI block of two bytes and two Int32 ticks. Any
        /// field added to WriteWarden needs a matching term here.
        /// </summary>
        private static int WardenBytesFor(WardenState w)
        {
            return 4 + 4 + 16 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 16 + 16 + 8 + 4 + 1 + 1 + 4 + 4 + 4 + 4 + 8 + 4 + 16 + 1 + 16 + 24
                + 4 + w.Marks.Count * Vec2Size
                + 4 + w.RingHit.Count * Int32Size
                + 4 + w.HoldDomes.Count * Vec2Size
                + 4 + w.CollapseHit.Count * Int32Size
                + 4 + w.CollapseOrigins.Count * Vec2Size
                + 10;
        }

        /// <summary>
        /// Writes a warden as its fixed fields, then the chain, then five lists, each as a count
        /// followed by its entries, and the AI block last.
        /// </summary>
        private static void WriteWarden(byte[] buffer, ref int offset, WardenState w)
        {
            WriteInt32(buffer, ref offset, w.EnemyId);
            WriteInt32(buffer, ref offset, w.Floor);
            WriteVec2(buffer, ref offset, w.Rift);
            WriteInt32(buffer, ref offset, (int)w.Phase);
            WriteInt32(buffer, ref offset, (int)w.Current);
            WriteInt32(buffer, ref offset, w.AttacksStarted);
            WriteInt32(buffer, ref offset, w.WindUpStartTick);
            WriteInt32(buffer, ref offset, w.NextAttackTick);
            WriteInt32(buffer, ref offset, (int)w.LastAttack);
            WriteInt32(buffer, ref offset, w.TargetId);
            WriteInt32(buffer, ref offset, w.FocusId);
            WriteVec2(buffer, ref offset, w.Aim);
            WriteVec2(buffer, ref offset, w.Facing);
            WriteScalar(buffer, ref offset, w.Stagger);
            WriteInt32(buffer, ref offset, w.DomesHeld);
            WriteBool(buffer, ref offset, w.HoldDone);
            WriteBool(buffer, ref offset, w.UltimateDone);
            WriteInt32(buffer, ref offset, w.TurnResumeTick);
            WriteInt32(buffer, ref offset, w.Encounter);
            WriteInt32(buffer, ref offset, w.SinkEndTick);
            WriteInt32(buffer, ref offset, w.RiseTick);
            WriteScalar(buffer, ref offset, w.NovaWindAngle);
            WriteInt32(buffer, ref offset, w.RingStartTick);
            WriteVec2(buffer, ref offset, w.RingCentre);
            WriteBool(buffer, ref offset, w.TeleportDue);
            WriteVec2(buffer, ref offset, w.TeleportTo);
            WriteChain(buffer, ref offset, w.Chain);
            // The lists are written in the order Marks, RingHit, HoldDomes, CollapseHit,
            // CollapseOrigins. Vector and id lists alternate, matching the alternating Vec2Size
            // and Int32Size terms in WardenBytesFor.
            WriteInt32(buffer, ref offset, w.Marks.Count);
            for (var i = 0; i < w.Marks.Count; i++) WriteVec2(buffer, ref offset, w.Marks[i]);
            WriteInt32(buffer, ref offset, w.RingHit.Count);
            for (var i = 0; i < w.RingHit.Count; i++) WriteInt32(buffer, ref offset, w.RingHit[i]);
            WriteInt32(buffer, ref offset, w.HoldDomes.Count);
            for (var i = 0; i < w.HoldDomes.Count; i++) WriteVec2(buffer, ref offset, w.HoldDomes[i]);
            WriteInt32(buffer, ref offset, w.CollapseHit.Count);
            for (var i = 0; i < w.CollapseHit.Count; i++) WriteInt32(buffer, ref offset, w.CollapseHit[i]);
            WriteInt32(buffer, ref offset, w.CollapseOrigins.Count);
            for (var i = 0; i < w.CollapseOrigins.Count; i++) WriteVec2(buffer, ref offset, w.CollapseOrigins[i]);
            WriteAi(buffer, ref offset, w.Ai);
        }


        /// <summary>
        /// Creates a new WardenState and fills it through ReadWardenInto, in the same way as the
        /// other ReadX helpers.
        /// </summary>
        private static WardenState ReadWarden(ref Cursor at)
        {
            var w = new WardenState();
            ReadWardenInto(ref at, w);
            return w;
        }
    }
}
