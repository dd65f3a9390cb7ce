/*
 * Status codes for reading a recording, and verdict kinds for checking one.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using Conflux.Sim;

namespace Conflux.Net
{
    public enum RunRecordingReadStatus
    {
        Ok,
        End,
        Truncated,
        Corrupt,
        UnknownFormat
    }

    /// <summary>
    /// Verified is the zero value, so a default-initialised verdict reads as Verified.
    /// </summary>
    public enum RunVerdictKind
    {
        Verified,
        Incomplete,
        CheckpointMismatch,
        StartMismatch,
        IllegalRecord,
        Corrupt,
        UnknownFormat,
        FingerprintMismatch
    }

}
