/*
 * Turns variable frame deltas into a count of whole fixed steps, carrying leftover time between
 * calls.
 */
namespace Conflux.Core
{
    // 固定步长累加的值类型工具：放在 Tick 字段里，替代各系统手写的 float _elapsed 累加。
    // 不是模块间契约，只是减少样板；复杂的游戏时间需求（加减速、暂停、快进）仍自研。
    public struct TickAccumulator
    {
        private float _elapsed;

        public float Remainder => _elapsed;

        // 推进时间。interval <= 0 时按「每帧推进一次」处理。
        public int Advance(float deltaTime, float interval)
        {
            // Returns before accumulating, so the remainder is left unchanged.
            if (interval <= 0f) return 1;

            _elapsed += deltaTime;
            int steps = 0;
            // Remainder 0.05 plus delta 0.2 with interval 0.1 gives 2 steps and leaves 0.05.
            while (_elapsed >= interval)
            {
                _elapsed -= interval;
                steps++;
            }
            return steps;
        }
    }
}
