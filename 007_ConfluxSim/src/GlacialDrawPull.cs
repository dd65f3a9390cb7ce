/*
 * Converts the per-tick glacial draw step into a per-second rate by dividing by tick length.
 */
namespace Conflux.Sim
{
    public static class GlacialDrawPull
    {
        public static Vec2 PerSecond(SimWorld world, EnemyState enemy) =>
            UltimateSystem.GlacialDrawStep(world, enemy) / Tuning.TickSeconds;
    }
}
