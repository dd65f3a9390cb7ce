using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace Conflux.Game
{
    /// <summary>
    /// The producer side of Discord Rich Presence -- the game client is the IPC client, as in
    /// Discord's own model. This type knows framing, the handshake and SET_ACTIVITY; a
    /// <see cref="PipeFactory"/> knows where a pipe lives, which is the only platform-shaped
    /// part and the only part a test swaps.
    ///
    /// Silence, death and resume of the link are this type's business. Where Discord is not
    /// running, SET_ACTIVITY is accepted and held until a copy connects.
    /// </summary>
    public sealed class DiscordIpcClient
    {
        /// <summary>discord-ipc-0 .. discord-ipc-9 -- the probe order.</summary>
        public const int PipeCount = 10;

        /// <summary>
        /// Five seconds for READY before a silent copy gives up its pipe.
        /// </summary>
        private const int ReadyTimeoutMs = 5000;
        /// <summary>
        /// The idle wait bounds how long the sender sleeps before it checks link death again
        /// without a pulse.
        /// </summary>
        private const int IdleWaitMs = 500;

        private readonly string _appId;
        private readonly PipeFactory _open;
        private readonly int _pid;
        private readonly long _minSendMs;
        private readonly long _retryMs;
        private readonly Action<string> _log;

        private readonly object _gate = new object();
        private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();

        private Thread _worker;
        private Link _current;
        private bool _stop;

        /// <summary>What the caller most recently wants on Discord.</summary>
        private string _desired;
        private bool _dirty;
        private bool _loggedConnect;

        /// <summary>Read by the main thread while the worker writes it.</summary>
        private volatile bool _connected;

        // Test observations: how many pipes were opened, handshakes written, SET_ACTIVITY
        // frames sent. A test counts traffic instead of sleeping on it.
        private int _opens, _handshakes, _sends;

        /// <param name="pid">This process's id, carried in every <c>SET_ACTIVITY</c>. Every
        /// player's client identifies with its <em>own</em> pid.</param>
        public DiscordIpcClient(string applicationId, PipeFactory open, int pid,
            double minSendSeconds = 15, double retrySeconds = 15, Action<string> log = null)
        {
            _appId = applicationId;
            _open = open;
            _pid = pid;
            // A zero interval means no rate limit; retry is at least 1 ms so the reconnect loop
            // never spins.
            _minSendMs = (long)(minSendSeconds * 1000);
            _retryMs = Math.Max(1, (long)(retrySeconds * 1000));
            _log = log;
        }

        /// <summary>
        /// A real, non-zero all-digit Discord Application ID, so the client never starts a
        /// thread toward a link that cannot exist. No setup is a complete no-op.
        /// </summary>
        public static bool IsUsableId(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            bool nonZero = false;
            foreach (char c in id)
            {
                // Only ASCII digits count, so signs, spaces and non-ASCII digits are rejected.
                if (c < '0' || c > '9') return false;
                if (c != '0') nonZero = true;
            }
            return nonZero;
        }

        public bool Enabled => IsUsableId(_appId) && _open != null;

        /// <summary>A link is open and READY-confirmed.</summary>
        public bool Connected => _connected;

        public int PipeOpens => Volatile.Read(ref _opens);
        public int Handshakes => Volatile.Read(ref _handshakes);
        public int Sends => Volatile.Read(ref _sends);

        /// <summary>Spawns the connector thread, once. A disabled client returns untouched.</summary>
        public void Start()
        {
            if (!Enabled) return;
            lock (_gate)
            {
                // Once Shutdown has run, Start never spawns a worker again.
                if (_worker != null || _stop) return;
                _worker = new Thread(Work) { IsBackground = true, Name = "DiscordPresence" };
                _worker.Start();
            }
        }

        /// <summary>
        /// Records <paramref name="activityJson"/> as wanted. Equal content is a no-op, a
        /// changed one wakes the worker, and null means "clear it" -- never "send nothing".
        /// Returns whether the content changed.
        /// </summary>
        public bool SetActivity(string activityJson)
        {
            if (!Enabled) return false;
            lock (_gate)
            {
                // String equality means rebuilding identical JSON causes no resend.
                if (_stop || activityJson == _desired) return false;
                _desired = activityJson;
                _dirty = true;
                Monitor.PulseAll(_gate);
                return true;
            }
        }

        /// <summary>
        /// Quit path. Clears the activity, closes the link, and gives up within a bounded time.
        /// Idempotent -- several quit paths can call it.
        /// </summary>
        public void Shutdown(int waitMs = 300)
        {
            Thread worker;
            lock (_gate)
            {
                if (_stop) return;
                _stop = true;
                // Setting desired to null while dirty makes the final frame clear the activity.
                _desired = null;
                _dirty = true;
                worker = _worker;
                Monitor.PulseAll(_gate);
            }
            // The join is bounded; after it times out the link is closed so a blocked write fails.
            if (worker != null && !worker.Join(waitMs))
            {
                // The worker may be blocked writing to a copy that stopped reading.
                // Closing the link fails that write and lets it die on its own.
                Link link;
                lock (_gate) link = _current;
                link?.Close();
            }
        }

        // --- worker ------------------------------------------------------------------

        private void Work()
        {
            do
            {
                if (Stopped) return;
                Stream stream = null;
                // Any failure while opening counts as no copy present and goes to the retry wait.
                try { stream = OpenFirst(); } catch { stream = null; }
                if (stream != null)
                {
                    var link = new Link(stream);
                    try { Serve(link); }
                    catch
                    {
                        // One dead connection must not kill the thread that will open the next.
                    }
                    finally
                    {
                        _connected = false;
                        link.Close();
                        // _current is cleared only if it still points at this link, so a newer
                        // link is never dropped.
                        lock (_gate) { if (ReferenceEquals(_current, link)) _current = null; }
                    }
                }
                // No copy accepted, or the one that did has died. A dead copy that keeps its
                // pipe open is what the READY timeout is for, not this loop.
            } while (WaitFor(_retryMs));
        }

        private bool Stopped { get { lock (_gate) return _stop; } }

        /// <summary>True at the deadline, false when asked to stop.</summary>
        private bool WaitFor(long ms)
        {
            long dueAt = _clock.ElapsedMilliseconds + ms;
            lock (_gate)
            {
                while (!_stop)
                {
                    long left = dueAt - _clock.ElapsedMilliseconds;
                    if (left <= 0) return true;
                    // Wakes early on any pulse and re-checks the deadline, so spurious wakeups
                    // just keep waiting.
                    Monitor.Wait(_gate, (int)Math.Min(left, int.MaxValue));
                }
                return false;
            }
        }

        private Stream OpenFirst()
        {
            for (int i = 0; i < PipeCount; i++)
            {
                if (Stopped) return null;
                // Every attempt is counted, whether it succeeds or not.
                Interlocked.Increment(ref _opens);
                Stream stream = null;
                try { stream = _open(i); } catch { stream = null; }
                if (stream != null) return stream;
            }
            return null;
        }

        private void Serve(Link link)
        {
            lock (_gate) _current = link;
            // The reader starts before the handshake so READY cannot arrive with nobody listening
            // for it.
            new Thread(() => ReadLoop(link)) { IsBackground = true, Name = "DiscordPresenceRead" }.Start();

            Interlocked.Increment(ref _handshakes);
            if (!link.Write(DiscordFrame.Handshake, DiscordActivity.Handshake(_appId))) return;

            // A copy that never confirms is connected, silent, and holding the pipe.
            long readyBy = _clock.ElapsedMilliseconds + ReadyTimeoutMs;
            lock (_gate)
            {
                while (!link.Ready && !link.Dead && !_stop)
                {
                    long left = readyBy - _clock.ElapsedMilliseconds;
                    if (left <= 0) return;
                    // Left is at most ReadyTimeoutMs here, so the int cast cannot overflow.
                    Monitor.Wait(_gate, (int)left);
                }
                if (!link.Ready) return;
                // Intent alone decides the first frame.
                _dirty = _desired != null;
            }
            _connected = true;
            if (!_loggedConnect) { _loggedConnect = true; _log?.Invoke("Discord presence connected"); }

            long lastSend = long.MinValue;
            string activity; bool stopping;
            do
            {
                lock (_gate)
                {
                    while (true)
                    {
                        if (link.Dead) return;
                        if (!_stop && !_dirty) { Monitor.Wait(_gate, IdleWaitMs); continue; }
                        // Supersedes never pile up, each frame carries the newest content, and
                        // while stopping there is no next one -- this frame clears it.
                        long left = _stop || lastSend == long.MinValue
                            ? 0 : lastSend + _minSendMs - _clock.ElapsedMilliseconds;
                        if (_dirty && left <= 0) break;
                        // When stopping with nothing dirty the loop exits without writing.
                        if (!_dirty) return;
                        Monitor.Wait(_gate, (int)Math.Min(left, int.MaxValue));
                    }
                    // Only the latest desired value is taken, so several changes within the
                    // interval collapse into one frame.
                    activity = _desired; stopping = _stop; _dirty = false;
                }

                // A copy that never showed anything does not need a clear: the link's
                // existence is the empty state there.
                if (activity != null || link.ShownSomething)
                {
                    // Each command gets a new nonce so replies can be told apart.
                    string nonce = Guid.NewGuid().ToString("N");
                    if (!link.Write(DiscordFrame.Frame,
                            DiscordActivity.SetActivity(_pid, activity, nonce)))
                        return;
                    Interlocked.Increment(ref _sends);
                    link.ShownSomething = activity != null;
                    lastSend = _clock.ElapsedMilliseconds;
                }
            } while (!stopping);
        }

        private void ReadLoop(Link link)
        {
            try
            {
                // The buffer holds two maximum frames, so a whole frame always fits after a
                // partial one.
                var buf = new byte[2 * (DiscordFrame.HeaderBytes + DiscordFrame.MaxPayloadBytes)];
                int fill = 0;
                while (!link.Dead)
                {
                    int got = link.Stream.ReadAsync(buf, fill, buf.Length - fill, link.Cancel.Token).GetAwaiter().GetResult();
                    // Zero bytes read means the other end closed the pipe.
                    if (got <= 0) break;
                    fill += got;
                    while (true)
                    {
                        var r = DiscordFrame.TryDecode(buf, fill, out int opcode, out string json, out int used);
                        if (r == DiscordFrame.Decoded.NeedMore) break;
                        if (r == DiscordFrame.Decoded.Invalid) { link.Dead = true; break; }
                        // Consumed bytes are shifted down so the next frame starts at index 0.
                        Buffer.BlockCopy(buf, used, buf, 0, fill - used);
                        fill -= used;
                        // A Ping is answered with a Pong carrying the same body.
                        if (opcode == DiscordFrame.Ping) link.Write(DiscordFrame.Pong, json);
                        else if (opcode == DiscordFrame.Close) { link.Dead = true; break; }
                        else if (opcode == DiscordFrame.Frame
                                 && json.IndexOf("\"READY\"", StringComparison.Ordinal) >= 0)
                            link.Ready = true;
                    }
                    // Each read wakes the worker so it sees Ready or Dead straight away.
                    lock (_gate) Monitor.PulseAll(_gate);
                }
            }
            catch
            {
                // An OS pipe read only fails when the link went away; the worker learns the
                // rest by its own means, so nothing here is worth a log line.
            }
            // Every way out of the read loop marks the link dead and wakes the waiters.
            link.Dead = true;
            lock (_gate) Monitor.PulseAll(_gate);
        }

        // --- real pipes --------------------------------------------------------------

        /// <summary>Opens one named pipe on the local machine. Null when the copy is not there.</summary>
        public static Stream OpenNamedPipe(string name, int timeoutMs = 30)
        {
            NamedPipeClientStream pipe = null;
            try
            {
                pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut,
                    PipeOptions.Asynchronous);
                // The short connect timeout keeps probing all ten pipe indices quick when Discord
                // is not running.
                pipe.Connect(timeoutMs);
                return pipe;
            }
            catch
            {
                try { pipe?.Dispose(); } catch { }
                return null;
            }
        }

        private sealed class Link
        {
            public readonly Stream Stream;
            public readonly CancellationTokenSource Cancel = new CancellationTokenSource();
            private readonly object _writeLock = new object();
            public volatile bool Ready;
            public volatile bool Dead;
            public bool ShownSomething;

            public Link(Stream stream) { Stream = stream; }

            public bool Write(int opcode, string json)
            {
                var frame = DiscordFrame.Encode(opcode, json);
                if (frame == null) return false;
                try
                {
                    // The write lock keeps a Pong from the reader thread from interleaving with a
                    // worker frame.
                    lock (_writeLock) { Stream.Write(frame, 0, frame.Length); Stream.Flush(); }
                    return true;
                }
                catch { Dead = true; return false; }
            }

            public void Close()
            {
                Dead = true;
                // Cancelling ends a pending ReadAsync so the reader thread exits.
                try { Cancel.Cancel(); } catch { }
                try { Stream.Dispose(); } catch { }
            }
        }

        /// <summary>Resolves discord-ipc-{index}; null means that copy is not there.</summary>
        public delegate Stream PipeFactory(int index);
    }
}
