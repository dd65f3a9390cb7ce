namespace Conflux.Sim;

/// <summary>A unit whose point and visible tick are drawn but whose birth is not given: the bound tick
/// fires on the telegraph-lead before <see cref="AppearTick"/>.</summary>
struct WavePending {
    public WaveOrder Order;
    public Vec2 Point;
    /// <summary>
    /// AppearTick is the tick the unit becomes visible; the spawn itself is triggered a telegraph
    /// lead earlier.
    /// </summary>
    public int AppearTick;
}
