using System;

namespace Conflux.Net {
/// <summary>
/// AuthorityFragments under one authority scope: every packet starts with a 32-byte header of
/// magic, session, seat, occupant, phase, connection, stream and recovery, followed by an
/// AuthorityFragments packet of at most Payload bytes, so a packet never exceeds 1024 bytes.
/// Packets for another scope, stream or recovery generation are ignored.
/// </summary>
public sealed class AuthorityGameFragments {
    public const int Magic = 0x46474843, Header = 32;
    public const int Payload = 1024 - Header - AuthorityFragments.Header;
    readonly AuthorityActionScope _scope;
    readonly AuthorityGameStream _stream;
    readonly int _recovery;
    readonly AuthorityFragments _fragments;
    readonly byte[] _inner = new byte[AuthorityFragments.Header + Payload];

    public AuthorityGameFragments(AuthorityActionScope scope, AuthorityGameStream stream, int recovery, int maximumBytes) {
        if (!scope.Valid || recovery < 1) throw new ArgumentOutOfRangeException(nameof(scope));
        _scope = scope; _stream = stream; _recovery = recovery;
        _fragments = new AuthorityFragments(maximumBytes, Payload);
    }
    public byte[] Buffer => _fragments.Buffer;
    public int Length => _fragments.Length;
    internal bool CompletedWithParity => _fragments.CompletedWithParity;

    public static int Packets(int length) { return AuthorityFragments.Packets(length, Payload); }

    internal static void WriteHeader(byte[] packet, AuthorityActionScope scope, AuthorityGameStream stream, int recovery) {
        AuthorityGameStateWire.Put(packet, 0, Magic); AuthorityGameStateWire.Put(packet, 4, scope.Session);
        AuthorityGameStateWire.Put(packet, 8, scope.SeatId); AuthorityGameStateWire.Put(packet, 12, scope.OccupantGeneration);
        AuthorityGameStateWire.Put(packet, 16, scope.PhaseEpoch); AuthorityGameStateWire.Put(packet, 20, scope.ConnectionGeneration);
        AuthorityGameStateWire.Put(packet, 24, (int)stream); AuthorityGameStateWire.Put(packet, 28, recovery);
    }
    bool Scoped(byte[] packet) {
        return AuthorityGameStateWire.Int(packet, 0) == Magic && AuthorityGameStateWire.Int(packet, 4) == _scope.Session &&
            AuthorityGameStateWire.Int(packet, 8) == _scope.SeatId && AuthorityGameStateWire.Int(packet, 12) == _scope.OccupantGeneration &&
            AuthorityGameStateWire.Int(packet, 16) == _scope.PhaseEpoch && AuthorityGameStateWire.Int(packet, 20) == _scope.ConnectionGeneration &&
            AuthorityGameStateWire.Int(packet, 24) == (int)_stream && AuthorityGameStateWire.Int(packet, 28) == _recovery;
    }
    /// <summary>
    /// True when this packet completed a frame, which is then in Buffer and Length. Only packets
    /// from an authenticated host are read.
    /// </summary>
    public bool Receive(bool authenticated, byte[] packet, int length) {
        if (!authenticated || packet == null || length < Header + AuthorityFragments.Header || length > packet.Length ||
            length > Header + _inner.Length || !Scoped(packet)) return false;
        System.Buffer.BlockCopy(packet, Header, _inner, 0, length - Header);
        return _fragments.Receive(_inner, length - Header);
    }
}

/// <summary>
/// Writes the packets that AuthorityGameFragments reads, for one scope, stream and recovery.
/// </summary>
public sealed class AuthorityGameFragmentWriter {
    readonly AuthorityActionScope _scope;
    readonly AuthorityGameStream _stream;
    readonly int _recovery, _maximumBytes;
    readonly byte[] _inner = new byte[AuthorityFragments.Header + AuthorityGameFragments.Payload];

    public AuthorityGameFragmentWriter(AuthorityActionScope scope, AuthorityGameStream stream, int recovery, int maximumBytes) {
        if (!scope.Valid || recovery < 1 || maximumBytes < 1 || maximumBytes > AuthorityFragments.MaximumBytes) throw new ArgumentOutOfRangeException(nameof(scope));
        _scope = scope; _stream = stream; _recovery = recovery; _maximumBytes = maximumBytes;
    }
    /// <summary>
    /// Writes packet index of the frame (the index after the last chunk is the parity packet)
    /// and returns its length.
    /// </summary>
    public int Write(byte[] frame, int length, int sequence, int index, byte[] packet) {
        if (packet == null || packet.Length < AuthorityGameFragments.Header + _inner.Length) throw new ArgumentOutOfRangeException(nameof(packet));
        int n = AuthorityFragments.Write(frame, length, sequence, index, _inner, _maximumBytes, AuthorityGameFragments.Payload);
        AuthorityGameFragments.WriteHeader(packet, _scope, _stream, _recovery);
        System.Buffer.BlockCopy(_inner, 0, packet, AuthorityGameFragments.Header, n);
        return AuthorityGameFragments.Header + n;
    }
}
}
