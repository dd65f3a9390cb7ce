/*
 * Disposable sink that takes a recording's header, raw chunks and end marker, and reports failure.
 */
namespace Conflux.Net
{
    public interface IRunRecordingSink : System.IDisposable
    {
        void WriteHeader(byte[] payload);
        void WriteChunk(byte[] raw, int length);
        void WriteEnd(RunEndReason reason, int tick, ulong hash);
        bool Failed { get; }
    }
}
