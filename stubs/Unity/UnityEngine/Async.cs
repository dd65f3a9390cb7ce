// Stands in for the Unity engine: async operations, Awaitable and the frame loop's synchronization context.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        volatile bool _done;

        public bool isDone => _done;

        /// Raised on the frame loop once the operation is done.
        public event Action<AsyncOperation> completed;

        /// Marks the operation done, from any thread; completed is raised on the frame loop.
        internal void Finish()
        {
            // With no frame context installed, completed is raised at once on whichever thread
            // calls Finish, while Unity raises it only on the main thread.
            if (FrameSynchronizationContext.OnLoopThread || FrameSynchronizationContext.Instance == null) Complete();
            else FrameSynchronizationContext.Instance.Post(_ => Complete(), null);
        }

        void Complete()
        {
            if (_done) return;
            _done = true;
            var handlers = completed;
            // Handlers are dropped after the one raise, so a handler added after completion never
            // runs in this stub, unlike Unity, which calls it right away.
            completed = null;
            try { handlers?.Invoke(this); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }

    public class Awaitable
    {
        static readonly List<(Awaitable Awaitable, int Frame)> _nextFrame = new();
        static readonly List<Awaitable> _endOfFrame = new();

        bool _done;
        Action _continuation;

        public Awaiter GetAwaiter() => new(this);

        public static Awaitable NextFrameAsync()
        {
            var a = new Awaitable();
            _nextFrame.Add((a, Time.frameCount));
            return a;
        }

        public static Awaitable EndOfFrameAsync()
        {
            var a = new Awaitable();
            _endOfFrame.Add(a);
            return a;
        }

        internal static void CompleteNextFrame()
        {
            for (var i = 0; i < _nextFrame.Count;)
            {
                if (_nextFrame[i].Frame >= Time.frameCount) { i++; continue; }
                var a = _nextFrame[i].Awaitable;
                _nextFrame.RemoveAt(i);
                a.Complete();
            }
        }

        internal static void CompleteEndOfFrame()
        {
            var batch = _endOfFrame.ToArray();
            _endOfFrame.Clear();
            foreach (var a in batch) a.Complete();
        }

        void Complete()
        {
            _done = true;
            var c = _continuation;
            _continuation = null;
            try { c?.Invoke(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        public readonly struct Awaiter : INotifyCompletion
        {
            readonly Awaitable _awaitable;
            public Awaiter(Awaitable awaitable) { _awaitable = awaitable; }
            public bool IsCompleted => _awaitable._done;
            public void OnCompleted(Action continuation)
            {
                if (_awaitable._done) continuation();
                else _awaitable._continuation += continuation;
            }
            public void GetResult() { }
        }
    }

    /// Runs posted continuations on the frame loop, once a frame, so `await` resumes there as in the engine.
    internal sealed class FrameSynchronizationContext : SynchronizationContext
    {
        internal static FrameSynchronizationContext Instance;
        static int _loopThread = -1;

        readonly ConcurrentQueue<(SendOrPostCallback Callback, object State)> _queue = new();

        internal static bool OnLoopThread => Environment.CurrentManagedThreadId == _loopThread;

        internal static void Install()
        {
            _loopThread = Environment.CurrentManagedThreadId;
            Instance ??= new FrameSynchronizationContext();
            SetSynchronizationContext(Instance);
        }

        public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));

        public override SynchronizationContext CreateCopy() => this;

        /// Runs what was posted before this call; what those items post waits for the next pump.
        internal void Pump()
        {
            var count = _queue.Count;
            for (var i = 0; i < count && _queue.TryDequeue(out var item); i++)
            {
                try { item.Callback(item.State); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
