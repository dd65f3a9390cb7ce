/*
 * Serializes one seat's per-tick input into a fixed 110-byte frame, or 184 bytes when a cast press
 * rides along, and parses it back. Both directions stamp or check the same five action-scope
 * fields, so a frame read under a different scope is refused. TryRead re-runs Valid after
 * decoding, so decoded inputs meet the same bounds Write checks.
 */
using Conflux.Sim;

namespace Conflux.Net;

public static class AuthorityGameInputCodec
{
    const int Magic = 0x4D474843;
    const int Revision = 2;
    const int CommandOffset = 48;
    public const int Bytes = 110;
    public const int BytesWithCast = 184;
    /// <summary>
    /// Rejects a non-positive sequence or tick, negative press fields, pressed bits other than 16
    /// and 32, held bits above the low six, player ids outside 1 to 4, any queued actions, move
    /// components outside minus one to one, and aim coordinates beyond 8192 units either way.
    /// </summary>
    static bool Valid(AuthorityInput input)
    {
        var c = input.Command;
        if (input.Sequence <= 0 || input.Tick <= 0 || input.PressSequence < 0 ||
            input.PressExpires < 0 || ((uint)input.Pressed & ~(16u | 32u)) != 0 ||
            c.PlayerId is < 1 or > 4 || (c.Actions?.Count ?? 0) != 0 ||
            ((uint)c.Held & ~63u) != 0 ||
            c.Move.X < -SimScalar.One || c.Move.X > SimScalar.One ||
            c.Move.Y < -SimScalar.One || c.Move.Y > SimScalar.One ||
            c.AimPoint.X < -SimScalar.FromInt(8192) || c.AimPoint.X > SimScalar.FromInt(8192) ||
            c.AimPoint.Y < -SimScalar.FromInt(8192) || c.AimPoint.Y > SimScalar.FromInt(8192))
            return false;
        return true;
    }
    public static int Write(AuthorityActionScope scope, AuthorityInput input, byte[] bytes)
    {
        var cast = input.CastPress;
        // A zero cast sequence means no cast press, so the short layout is used and the buffer
        // needs only 110 bytes.
        var length = cast.Sequence == 0 ? Bytes : BytesWithCast;
        // Returns 0 instead of throwing on rejected input or a short buffer; a cast press must
        // also be valid for the command's player.
        if (!scope.Valid || !Valid(input) || bytes is null || bytes.Length < length ||
            cast.Sequence != 0 && !cast.ValidFor(input.Command.PlayerId)) return 0;
        // Four-byte fields: magic and revision, the scope from 8 through 24, then the input fields
        // from 28 through 44.
        Put(bytes, 0, Magic); Put(bytes, 4, Revision); Put(bytes, 8, scope.Session);
        Put(bytes, 12, scope.SeatId); Put(bytes, 16, scope.OccupantGeneration);
        Put(bytes, 20, scope.PhaseEpoch); Put(bytes, 24, scope.ConnectionGeneration);
        Put(bytes, 28, input.Sequence); Put(bytes, 32, input.Tick);
        Put(bytes, 36, input.PressSequence); Put(bytes, 40, (int)input.Pressed);
        Put(bytes, 44, input.PressExpires);
        // The command sits at offset 48 and must end by byte 109, so it is presumed to be
        // CommandCodec.HeaderBytes long.
        CommandCodec.Write(input.Command, bytes, CommandOffset);
        if (cast.Sequence != 0)
        {
            // The cast block follows the short frame: sequence at 110, expiry at 114, room at 118
            // and its command at 122, whose 62 bytes end exactly at 184.
            Put(bytes, Bytes, cast.Sequence); Put(bytes, Bytes + 4, cast.Expires);
            Put(bytes, Bytes + 8, cast.Room);
            CommandCodec.Write(cast.Command, bytes, Bytes + 12);
        }
        return length;
    }
    public static bool TryRead(AuthorityActionScope scope, byte[]? bytes, int length, out AuthorityInput input)
    {
        input = default;
        // Length must be exactly one of the two frame sizes, the last byte of the short frame must
        // be zero, and the command must consume its full header span.
        if (!scope.Valid || bytes is null || length is not Bytes and not BytesWithCast || bytes.Length < length || Get(bytes, 0) != Magic ||
            Get(bytes, 4) != Revision || Get(bytes, 8) != scope.Session ||
            Get(bytes, 12) != scope.SeatId || Get(bytes, 16) != scope.OccupantGeneration ||
            Get(bytes, 20) != scope.PhaseEpoch || Get(bytes, 24) != scope.ConnectionGeneration ||
            bytes[Bytes - 1] != 0 || !CommandCodec.TryRead(bytes, CommandOffset, CommandCodec.HeaderBytes, out var command, out var used) ||
            used != CommandCodec.HeaderBytes) return false;
        var cast = default(AuthorityCastPress);
        if (length == BytesWithCast)
        {
            if (!CommandCodec.TryRead(bytes, Bytes + 12, CommandCodec.HeaderBytes, out var castCommand, out used) ||
                used != CommandCodec.HeaderBytes) return false;
            cast = new AuthorityCastPress(Get(bytes, Bytes), Get(bytes, Bytes + 4), Get(bytes, Bytes + 8), castCommand);
            if (!cast.ValidFor(command.PlayerId)) return false;
        }
        var decoded = new AuthorityInput(Get(bytes, 28), Get(bytes, 32), command, Get(bytes, 36),
            (Buttons)Get(bytes, 40), Get(bytes, 44), cast);
        if (!Valid(decoded)) return false;
        input = decoded;
        return true;
    }
    static int Get(byte[] bytes, int offset) => AuthorityGameStateWire.Int(bytes, offset);
    static void Put(byte[] bytes, int offset, int value) => AuthorityGameStateWire.Put(bytes, offset, value);
}
