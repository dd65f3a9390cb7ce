/*
 * Plain value record of eight int fields, all zero in a default instance.
 */
using System;
using Conflux.Sim;

namespace Conflux.Net
{
    public struct AuthorityEvent
    {
        public int Sequence;
        public int Tick;
        public int Type;
        public int Subject;
        public int Other;
        public int X;
        public int Y;
        public int Amount;
    }
}
