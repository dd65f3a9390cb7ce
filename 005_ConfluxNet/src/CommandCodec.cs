/*
 * Serializes one PlayerCommand into a fixed little-endian layout. The layout is magic, a format
 * value of 24, player id, four scalars for move and aim, a held-buttons byte, four recast ints,
 * then an action count byte followed by six-byte actions. Write emits this without bounds checks.
 * Read decodes it and throws ArgumentOutOfRangeException on a bad magic, format value or action
 * kind. TryRead wraps Read with buffer, action-count and value-range checks and turns those
 * exceptions into false.
 */
using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Net;

/// <summary>
/// Deterministic, allocation-light binary serialization for a <see cref="PlayerCommand"/>.
/// </summary>
public static class CommandCodec
{
    /// <summary>
    /// First int of every command; Read throws if it differs.
    /// </summary>
    private const int MagicValue = 0x51584643;
    private const int Int32Size = 4;
    private const int Vec2Size = 16;
    /// <summary>
    /// One kind byte, one Int32 value and one ability byte: 1 + 4 + 1.
    /// </summary>
    private const int ActionSize = 6; // kind, value, ability
    /// <summary>
    /// TryRead reads the action count from the last byte of this header. The non-scalar fields
    /// before it take 29 bytes, so the four scalars must together fill 32 bytes for that byte to
    /// land at offset 61.
    /// </summary>
    private const int HeaderSize = 62; // canonical binary, no serializer metadata
    /// <summary>Upper bound for one decoded command, including all currently defined presses.</summary>
    public const int MaxBytes = 1592;
    public const int HeaderBytes = HeaderSize;
    public const int ActionBytes = ActionSize;

    /// <summary>Canonical encoded size of a command with the supplied number of actions.</summary>
    public static int BytesFor(int actionCount)
    {
        // For example, three actions take 62 + 18 = 80 bytes.
        return HeaderSize + actionCount * ActionSize;
    }

    /// <summary>
    /// Strictly validates one command from the front of an arbitrarily long buffer.
    /// </summary>
    public static bool TryRead(byte[] buffer, int offset, int available, out PlayerCommand command, out int consumed)
    {
        command = default;
        consumed = 0;
        // available must cover at least a whole header before the count byte can be read.
        if (buffer is null || offset < 0 || available < HeaderSize) return false;
        // Subtraction form avoids integer overflow for adversarial offsets.
        if (offset > buffer.Length - available) return false;
        // The count byte sits at header offset 61.
        int actionCount = buffer[offset + (HeaderSize - 1)];
        // Confirms every declared action fits within available before Read indexes into it.
        if (BytesFor(actionCount) > available) return false;
        try
        {
            // Read throws ArgumentOutOfRangeException for a bad magic, format value or unknown
            // action kind; the catch below turns those into false.
            command = Read(buffer, offset, out consumed);
            // Move components must lie in [-1, 1] in SimScalar units, and aim coordinates in
            // [-8192, 8192].
            if (command.Move.X < -SimScalar.One || command.Move.X > SimScalar.One ||
                command.Move.Y < -SimScalar.One || command.Move.Y > SimScalar.One ||
                command.AimPoint.X < (SimScalar)(-8192) || command.AimPoint.X > (SimScalar)8192 ||
                command.AimPoint.Y < (SimScalar)(-8192) || command.AimPoint.Y > (SimScalar)8192)
            {
                command = default; consumed = 0; return false;
            }
        }
        catch (ArgumentOutOfRangeException)
        {
            // Outputs are reset, so a failed read never leaves a partial command or byte count
            // behind.
            command = default; consumed = 0; return false;
        }
        return true;
    }

    /// <summary>
    /// Writes a command into <paramref name="buffer"/> starting at
    /// <paramref name="offset"/>. Returns the total number of bytes written.
    /// </summary>
    public static int Write(in PlayerCommand command, byte[] buffer, int offset)
    {
        // No bounds checks are made, so the buffer must have BytesFor(actionCount) bytes free from
        // offset.
        int start = offset;

        WriteInt32(buffer, ref offset, MagicValue);
        WriteInt32(buffer, ref offset, 24);
        WriteInt32(buffer, ref offset, command.PlayerId);
        WriteScalar(buffer, ref offset, command.Move.X);
        WriteScalar(buffer, ref offset, command.Move.Y);
        WriteScalar(buffer, ref offset, command.AimPoint.X);
        WriteScalar(buffer, ref offset, command.AimPoint.Y);
        // Held buttons are stored in one byte, so only their low eight bits survive.
        buffer[offset++] = (byte)command.Held;
        for (int i = 0; i < 4; i++)
            WriteInt32(buffer, ref offset, command.Recasts[i]);
        var actions = command.Actions;
        // A null action list is written as count 0, and Read turns count 0 back into null rather
        // than an empty list.
        int actionCount = actions?.Count ?? 0;
        // The count is one byte, so 255 is the largest count that round-trips.
        buffer[offset++] = (byte)actionCount;
        for (int i = 0; i < actionCount; i++)
        {
            PlayerAction action = actions![i];
            buffer[offset++] = (byte)action.Kind;
            WriteInt32(buffer, ref offset, action.Value);
            buffer[offset++] = (byte)action.Ability;
        }
        return offset - start;
    }

    /// <summary>
    /// Decodes a command starting at <paramref name="offset"/>; returns the
    /// command and the byte count consumed.
    /// </summary>
    public static PlayerCommand Read(byte[] buffer, int offset, out int consumed)
    {
        int start = offset;

        // The || short-circuits, so the format value is read only when the magic matched.
        if (ReadInt32(buffer, ref offset) != MagicValue ||
            ReadInt32(buffer, ref offset) != 24)
        {
            throw new ArgumentOutOfRangeException(nameof(buffer), "Incompatible simulation format.");
        }
        int playerId = ReadInt32(buffer, ref offset);
        SimScalar moveX = ReadScalar(buffer, ref offset);
        SimScalar moveY = ReadScalar(buffer, ref offset);
        SimScalar aimX = ReadScalar(buffer, ref offset);
        SimScalar aimY = ReadScalar(buffer, ref offset);
        Buttons held = (Buttons)buffer[offset++];
        // C# evaluates arguments left to right, so the four recasts are read in the order Write
        // emitted them.
        var recasts = new RecastIntents(ReadInt32(buffer, ref offset), ReadInt32(buffer, ref offset),
            ReadInt32(buffer, ref offset), ReadInt32(buffer, ref offset));

        // Read does not check that the buffer holds this many actions; TryRead's BytesFor check
        // does that beforehand.
        int actionCount = buffer[offset++];
        List<PlayerAction>? actions = null;
        if (actionCount > 0)
        {
            actions = new List<PlayerAction>(actionCount);
            for (int i = 0; i < actionCount; i++)
            {
                var kind = (ActionKind)buffer[offset++];
                int value = ReadInt32(buffer, ref offset);
                var ability = (AbilityId)buffer[offset++];
                actions.Add(Reconstruct(kind, value, ability));
            }
        }

        consumed = offset - start;
        return new PlayerCommand(playerId, new Vec2(moveX, moveY), new Vec2(aimX, aimY), held, actions, recasts);
    }

    /// <summary>
    /// Rebuilds each action through its factory; for kinds that take no value or no ability, those
    /// wire bytes are ignored.
    /// </summary>
    private static PlayerAction Reconstruct(ActionKind kind, int value, AbilityId ability)
    {
        switch (kind)
        {
            case ActionKind.LearnNode:
                return PlayerAction.Learn(value);
            case ActionKind.Equip:
                return PlayerAction.Equip(value, ability);
            case ActionKind.Buy:
                return PlayerAction.Buy((ShopItem)value);
            case ActionKind.Rest:
                return PlayerAction.Rest((RestChoice)value);
            case ActionKind.BuyRelic:
                return PlayerAction.BuyRelic(value);
            case ActionKind.ClaimClass:
                return PlayerAction.ClaimClass((ClassId)value);
            case ActionKind.Ready:
                return PlayerAction.Ready();
            case ActionKind.Unready:
                return PlayerAction.Unready();
            case ActionKind.Abandon:
                return PlayerAction.Abandon();
            case ActionKind.Unlearn:
                return PlayerAction.Unlearn(value);
            case ActionKind.SwapClass:
                return PlayerAction.SwapClass((ClassId)value);
            case ActionKind.ToggleCooldowns:
                return PlayerAction.ToggleCooldowns();
            case ActionKind.SpawnEnemies:
                return PlayerAction.SpawnEnemies(value);
            case ActionKind.ClearEnemies:
                return PlayerAction.ClearEnemies();
            case ActionKind.UpgradeItem:
                return PlayerAction.UpgradeItem((EquipSlot)value);
            case ActionKind.RerollOffers:
                return PlayerAction.RerollOffers();
            case ActionKind.SetItem:
                // The relic id sits in the high bits and a two-bit value in the low bits: value 13
                // gives relic 3 and second argument 1.
                return PlayerAction.SetItem((RelicId)(value >> 2), value & 3);
            case ActionKind.SellItem:
                return PlayerAction.SellItem((EquipSlot)value);
            case ActionKind.VisitShop:
                return PlayerAction.VisitShop();
            case ActionKind.SpawnWarden:
                return PlayerAction.SpawnWarden(value);
            case ActionKind.SetPracticeFloor:
                return PlayerAction.SetPracticeFloor(value);
            case ActionKind.ChooseUltimateFacet:
                return PlayerAction.ChooseUltimateFacet(value);
            case ActionKind.Ping:
                return PlayerAction.Ping(value);
            case ActionKind.PickCard:
                return PlayerAction.PickCard(value);
            case ActionKind.RerollCard:
                return PlayerAction.RerollCard(value);
            case ActionKind.SetKit:
                return PlayerAction.SetKit(value, ability);
            case ActionKind.ChooseUltimate:
                return PlayerAction.ChooseUltimate(ability);
            default:
                // TryRead reports this exception as false.
                throw new ArgumentOutOfRangeException(nameof(kind), kind, "unknown ActionKind on the wire");
        }
    }

    /// <summary>
    /// Little-endian, with the lowest byte first.
    /// </summary>
    private static void WriteInt32(byte[] buffer, ref int offset, int value)
    {
        buffer[offset] = (byte)value;
        buffer[offset + 1] = (byte)(value >> 8);
        buffer[offset + 2] = (byte)(value >> 16);
        buffer[offset + 3] = (byte)(value >> 24);
        offset += Int32Size;
    }

    private static int ReadInt32(byte[] buffer, ref int offset)
    {
        // Shifting the top byte by 24 sets the sign bit, so negative values round-trip.
        int value = buffer[offset]
                  | (buffer[offset + 1] << 8)
                  | (buffer[offset + 2] << 16)
                  | (buffer[offset + 3] << 24);
        offset += Int32Size;
        return value;
    }


    private static void WriteScalar(byte[] buffer, ref int offset, SimScalar value)
    {
        // Advances by the width SimScalarCodec returns instead of a fixed size.
        offset += SimScalarCodec.Write(buffer, offset, value);
    }

    private static SimScalar ReadRawScalar(byte[] buffer, ref int offset)
    {
        SimScalar value = SimScalarCodec.Read(buffer, offset, out int width);
        offset += width;
        return value;
    }

    private static SimScalar ReadScalar(byte[] buffer, ref int offset)
    {
        return ReadRawScalar(buffer, ref offset);
    }
}
