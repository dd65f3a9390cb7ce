using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Conflux.Game
{
    /// <summary>Where stalled ticks leave a file the player can send, one line per stall as it happens and
    /// a status line every ten seconds, because "it freezes at random" arrives without the ping or
    /// which player was waiting.
    ///
    /// One file per launch, named by when it opened, so a player's next one never overwrites the one
    /// they are about to send. Lines are flushed on write, because a crash is exactly when the file
    /// matters most. Everything here is presentation; the sim never sees a stall.</summary>
    public sealed class StallLog : IDisposable
    {
        /// <summary>
        /// Used by Status to set the next due time, so status lines land about ten seconds apart in
        /// game time, not wall-clock time.
        /// </summary>
        public const float StatusEverySeconds = 10f;
        public const string FolderName = "StallLogs";

        private StreamWriter _writer;
        private float _nextStatus;

        private StallLog(StreamWriter writer, string path)
        {
            _writer = writer;
            Path = path;
        }

        public string Path { get; }

        /// <summary>The file name for one launch: wall-clock to the millisecond, so two opens in the
        /// same second do not collide, plus which player this machine is, so two instances on one
        /// machine never share one.</summary>
        public static string FileName(DateTime startedLocal, int localPlayerId) =>
            string.Format(CultureInfo.InvariantCulture, "stalls-{0:yyyyMMdd-HHmmss-fff}-p{1}.log", startedLocal, localPlayerId);

        /// <summary>
        /// Returns null when the file cannot be opened, so callers must treat a missing log as
        /// normal and carry on without one.
        /// </summary>
        public static StallLog Open(int localPlayerId, int inputDelayTicks)
        {
            // One file per launch in app-local storage.
            try
            {
                string folder = System.IO.Path.Combine(Application.persistentDataPath, FolderName);
                Directory.CreateDirectory(folder);
                DateTime now = DateTime.Now;
                string path = System.IO.Path.Combine(folder, FileName(now, localPlayerId));
                // Overwriting with append false is harmless, since the millisecond-and-player file
                // name is new for each launch.
                var writer = new StreamWriter(path, append: false) { AutoFlush = true };
                writer.WriteLine(string.Format(CultureInfo.InvariantCulture,
                    "Conflux stall log   v{0}   started {1:yyyy-MM-dd HH:mm:ss}   player P{2}   input delay {3} ticks",
                    Application.version, now, localPlayerId, inputDelayTicks));
                Debug.Log("[Stalls] logging to " + path);
                return new StallLog(writer, path);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Stalls] no stall log this session: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Lead and stretch are the pacing values at the moment the stall ended, written so a
        /// reader can see whether the clock was already slowing down.
        /// </summary>
        public void Stall(in StallRecord stall, int lead, float stretch) => Write(string.Format(CultureInfo.InvariantCulture,
            "{0,9:0.00} s   stall {1:0} ms on tick {2}, waited on {3}   (lead {4}, stretch {5:0.00})",
            stall.At, stall.Seconds * 1000f, stall.Tick, StallWatch.WaiterText(stall.WaitedOn), lead, stretch));

        /// <summary>Whether the ten-second line is due, so the caller gathers the report only when
        /// it will be written.</summary>
        public bool StatusDue(float now) => now >= _nextStatus;

        /// <summary>
        /// The next due time is counted from this call, not from the previous due time, so a late
        /// call pushes every later status line back.
        /// </summary>
        public void Status(float now, string report)
        {
            _nextStatus = now + StatusEverySeconds;
            // A multi-line report is folded into one line, so each entry in the file stays on one
            // line.
            Write(string.Format(CultureInfo.InvariantCulture,
                "{0,9:0.00} s   status   {1}", now, report.TrimEnd('\n').Replace("\n", "  |  ")));
        }

        public void Dispose()
        {
            _writer?.Dispose();
            _writer = null;
        }

        private void Write(string line)
        {
            try { _writer?.WriteLine(line); }
            catch (Exception e)
            {
                // A log that cannot write must never take the game with it.
                Debug.LogWarning("[Stalls] stall log stopped: " + e.Message);
                // After this, _writer is null and later writes do nothing, so one failure ends
                // logging for the rest of the session.
                Dispose();
            }
        }
    }
}
