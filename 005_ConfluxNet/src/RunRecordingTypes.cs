/*
 * Shared recording types: byte-backed build, end, record, seat and frame enums, an int arrival
 * kind, and structs for one record, a presence span and one frame.
 */
using System;
using Conflux.Sim;

namespace Conflux.Net
{
    public enum RunBuildKind : byte
    {
        Release = 0,
        Development = 1,
        Editor = 2
    }

    public enum RunEndReason : byte
    {
        RunOver = 0,
        Closed = 1
    }

    public enum RunRecordKind : byte
    {
        /// <summary>
        /// Numbering starts at 1, so a zero kind byte matches no record kind.
        /// </summary>
        Step = 1,
        Arrive = 2,
        Remove = 3,
        Seat = 4,
        Checkpoint = 5
    }

    public enum ArrivalKind : int
    {
        New = 0,
        Rejoin = 1
    }

    /// <summary>
    /// Human is 0, so a zero seat byte reads as Human.
    /// </summary>
    public enum RunSeatKind : byte
    {
        Human = 0,
        Bot = 1
    }

    public struct RunRecord
    {
        public RunRecordKind Kind;
        public PlayerCommand[] Commands;
        public int ActorId;
        public ClassId Class;
        public RunRecordingSeat Seat;
        public int Tick;
        public ulong Hash;
    }

    public struct RunPresence
    {
        public int From;
        public int To;
        public bool Rejoin;
    }

    public enum RunRecordingFrameType : byte
    {
        /// <summary>
        /// Numbering starts at 1, so a zero byte matches no frame type.
        /// </summary>
        Header = 1,
        Chunk = 2,
        End = 3
    }

    /// <summary>
    /// Chunk is a reference and is null by default; the End fields are plain values.
    /// </summary>
    public struct RunRecordingFrame
    {
        public RunRecordingFrameType Type;
        public byte[] Chunk;
        public RunEndReason EndReason;
        public int EndTick;
        public ulong EndHash;
    }
}
