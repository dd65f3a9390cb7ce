// Stands in for the Unity engine: coroutines and the yield instructions they wait on.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly double _until;
        public WaitForSecondsRealtime(float time) { _until = Time.realtimeSinceStartupAsDouble + time; }
        public override bool keepWaiting => Time.realtimeSinceStartupAsDouble < _until;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => _predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { NextFrame, EndOfFrame, Seconds, Other, Operation }

        internal MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new();
        internal bool Done;
        internal Wait Kind;
        internal int Frame;
        internal float ResumeAt;
        internal Coroutine OtherRoutine;
        internal AsyncOperation Operation;
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> _running = new();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { Owner = owner };
            co.Stack.Push(routine);
            _running.Add(co);
            Advance(co);
            return co;
        }

        internal static void Stop(Coroutine co)
        {
            if (co == null) return;
            co.Done = true;
            _running.Remove(co);
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in _running.ToArray())
                if (co.Owner == owner && co.Stack.Contains(routine)) Stop(co);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var co in _running.ToArray())
                if (ReferenceEquals(co.Owner, owner)) Stop(co);
        }

        static void Advance(Coroutine co)
        {
            while (!co.Done)
            {
                if (co.Stack.Count == 0) { Stop(co); return; }
                var top = co.Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop(co);
                    return;
                }
                if (co.Done) return;
                if (!moved) { co.Stack.Pop(); continue; }
                switch (top.Current)
                {
                    case null:
                        co.Kind = Coroutine.Wait.NextFrame;
                        co.Frame = Time.frameCount;
                        return;
                    case WaitForEndOfFrame:
                        co.Kind = Coroutine.Wait.EndOfFrame;
                        return;
                    case WaitForSeconds wait:
                        co.Kind = Coroutine.Wait.Seconds;
                        co.ResumeAt = Time.time + wait.Seconds;
                        return;
                    case Coroutine other:
                        co.Kind = Coroutine.Wait.Other;
                        co.OtherRoutine = other;
                        return;
                    case AsyncOperation operation:
                        co.Kind = Coroutine.Wait.Operation;
                        co.Operation = operation;
                        return;
                    case IEnumerator nested:
                        co.Stack.Push(nested);
                        continue;
                    default:
                        co.Kind = Coroutine.Wait.NextFrame;
                        co.Frame = Time.frameCount;
                        return;
                }
            }
        }

        internal static void Resume(bool endOfFrame)
        {
            foreach (var co in _running.ToArray())
            {
                if (co.Done) continue;
                if (!Object.Alive(co.Owner)) { Stop(co); continue; }
                var ready = co.Kind switch
                {
                    Coroutine.Wait.EndOfFrame => endOfFrame,
                    Coroutine.Wait.NextFrame => !endOfFrame && co.Frame < Time.frameCount,
                    Coroutine.Wait.Seconds => !endOfFrame && Time.time >= co.ResumeAt,
                    Coroutine.Wait.Other => !endOfFrame && co.OtherRoutine.Done,
                    Coroutine.Wait.Operation => !endOfFrame && co.Operation.isDone,
                    _ => false,
                };
                if (ready) Advance(co);
            }
        }
    }
}
