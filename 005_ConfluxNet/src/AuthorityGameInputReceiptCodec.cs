/*
 * Encodes the host's input receipt as a fixed 64-byte little-endian frame and decodes it on the
 * client. TryRead accepts a frame only when the caller says the host is authenticated and the
 * scope carried in the frame equals the one expected.
 */
using System;
using System.Buffers.Binary;

namespace Conflux.Net;

public static class AuthorityGameInputReceiptCodec
{
    const int Magic = 0x49474843, Revision = 2;
    public const int Bytes = 64;
    /// <summary>
    /// ExecutionMask is not bounded; every other counter must be non-negative, StateSequence at
    /// least 1, and ActorId in 1 to 4.
    /// </summary>
    static bool Valid(AuthorityGameInputReceipt receipt)
        => receipt.Scope.Valid && receipt.ActorId is >= 1 and <= 4 && receipt.StateSequence > 0 &&
           receipt.Tick >= 0 && receipt.Acknowledged >= 0 && receipt.PressAcknowledged >= 0 && receipt.CastAcknowledged >= 0;
    public static int Write(AuthorityGameInputReceipt receipt, byte[] bytes)
    {
        if (!Valid(receipt) || bytes is null || bytes.Length < Bytes) return 0;
        Put(bytes, 0, Magic); Put(bytes, 4, Revision); Put(bytes, 8, receipt.Scope.Session);
        Put(bytes, 12, receipt.Scope.SeatId); Put(bytes, 16, receipt.Scope.OccupantGeneration);
        Put(bytes, 20, receipt.Scope.PhaseEpoch); Put(bytes, 24, receipt.Scope.ConnectionGeneration);
        Put(bytes, 28, receipt.ActorId); Put(bytes, 32, receipt.StateSequence); Put(bytes, 36, receipt.Tick);
        Put(bytes, 40, receipt.Acknowledged); Put(bytes, 44, receipt.PressAcknowledged);
        // The 64-bit mask fills bytes 48 to 55, between the press acknowledgement and the dash
        // flag at 56.
        BinaryPrimitives.WriteUInt64LittleEndian(bytes.AsSpan(48, 8), receipt.ExecutionMask);
        Put(bytes, 56, receipt.ImmediateDash ? 1 : 0); Put(bytes, 60, receipt.CastAcknowledged);
        return Bytes;
    }
    public static bool TryRead(bool authenticatedHost, AuthorityActionScope expected,
        byte[]? bytes, int length, out AuthorityGameInputReceipt receipt)
    {
        receipt = default;
        if (!authenticatedHost || !expected.Valid || bytes is null || length != Bytes ||
            bytes.Length < length || Get(bytes, 0) != Magic || Get(bytes, 4) != Revision) return false;
        // The scope is rebuilt from the wire and compared as a whole, rather than field by field
        // as the input codec does.
        var scope = new AuthorityActionScope(Get(bytes, 8), Get(bytes, 12), Get(bytes, 16),
            Get(bytes, 20), Get(bytes, 24));
        // The dash flag is stored as a full int, and anything other than 0 or 1 rejects the frame.
        var flag = Get(bytes, 56);
        if (!scope.Equals(expected) || flag is < 0 or > 1) return false;
        var decoded = new AuthorityGameInputReceipt(scope, Get(bytes, 28), Get(bytes, 32), Get(bytes, 36),
            Get(bytes, 40), Get(bytes, 44), BinaryPrimitives.ReadUInt64LittleEndian(bytes.AsSpan(48, 8)), flag == 1, Get(bytes, 60));
        if (!Valid(decoded)) return false;
        receipt = decoded;
        return true;
    }
    static void Put(byte[] bytes, int offset, int value)
        => BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(offset, 4), value);
    static int Get(byte[] bytes, int offset)
        => BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset, 4));
}
