using Conflux.Sim;

namespace Conflux.Game
{
    /// <summary>
    /// Отложенный Ping: ждёт, пока стейдж его примет, но не дольше MaxAgeSeconds и только
    /// в том же контексте. Время вызывающий подставляет сам, поэтому это тестируется без Unity.
    /// </summary>
    public sealed class PingOutbox
    {
        public const double MaxAgeSeconds = 1d;
        PlayerAction _ping;
        double _offeredAt;
        int _context;
        public bool Pending { get; private set; }

        /// <summary>Новый Ping заменяет ещё не уехавший прежний.</summary>
        public void Offer(PlayerAction ping, double now, int context)
        {
            _ping = ping;
            _offeredAt = now;
            _context = context;
            Pending = true;
        }

        public void Clear() => Pending = false;

        /// <summary>Уезжает, когда стейдж его принимает; истёкший или из чужого контекста сгорает,
        /// отклонённый стейджем остаётся ждать.</summary>
        public bool TryFlush(System.Func<PlayerAction, bool> stage, double now, int context)
        {
            if (!Pending) return false;
            // Age is measured in the caller's time units; with 1 s, a ping offered at 10.0 is
            // dropped when flushed at 11.01. A changed context also drops it.
            if (now - _offeredAt > MaxAgeSeconds || context != _context)
            {
                Pending = false;
                return false;
            }
            // A ping the stage rejects stays pending and is tried again on the next flush.
            if (!stage(_ping)) return false; 
            Pending = false;
            return true;
        }
    }
}
