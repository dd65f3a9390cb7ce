// Stands in for the Unity engine: coroutines and the yield instructions they wait on.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal bool Done;
        internal bool EndOfFrame;
        internal int Frame;
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> _running = new();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { Owner = owner, Routine = routine };
            _running.Add(co);
            Advance(co);
            return co;
        }

        internal static void Stop(Coroutine co)
        {
            co.Done = true;
            _running.Remove(co);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (var co in _running.ToArray())
                if (ReferenceEquals(co.Owner, owner)) Stop(co);
        }

        // Runs the routine to its next yield: a WaitForEndOfFrame resumes at the end of this frame,
        // anything else in the next frame.
        static void Advance(Coroutine co)
        {
            bool moved;
            try { moved = co.Routine.MoveNext(); }
            catch (Exception e)
            {
                Debug.LogException(e);
                Stop(co);
                return;
            }
            if (co.Done) return;
            if (!moved) { Stop(co); return; }
            co.EndOfFrame = co.Routine.Current is WaitForEndOfFrame;
            co.Frame = Time.frameCount;
        }

        internal static void Resume(bool endOfFrame)
        {
            foreach (var co in _running.ToArray())
            {
                if (co.Done) continue;
                if (!Object.Alive(co.Owner)) { Stop(co); continue; }
                if (co.EndOfFrame ? endOfFrame : !endOfFrame && co.Frame < Time.frameCount) Advance(co);
            }
        }
    }
}
