/*
 * Records when a cooldown ends and compares caller-supplied times against that end time.
 */
namespace Conflux.Core
{
    // 冷却计时的值类型工具：调用方维护当前时刻 now（如 Time.time），放 Tick 字段，调用频率决定精度。
    public struct CooldownTimer
    {
        private float _readyAt;

        public void Begin(float now, float duration)
            => _readyAt = now + duration;

        public bool IsReady(float now)
            => now >= _readyAt;

        /// <summary>
        /// Clamped at zero, so readyAt 5 with now 7 gives 0.
        /// </summary>
        public float Remaining(float now)
            => System.Math.Max(0f, _readyAt - now);
    }
}
