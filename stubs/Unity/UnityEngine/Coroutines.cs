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

        // Runs the routine to its next yield. The project's coroutines yield only WaitForEndOfFrame,
        // so every routine resumes at the end of the frame.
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
            if (!moved) Stop(co);
        }

        internal static void ResumeAtEndOfFrame()
        {
            foreach (var co in _running.ToArray())
            {
                if (co.Done) continue;
                if (!Object.Alive(co.Owner)) { Stop(co); continue; }
                Advance(co);
            }
        }
    }
}
