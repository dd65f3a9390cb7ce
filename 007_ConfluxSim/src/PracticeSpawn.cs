/*
 * One practice spawn: its enemy kind, modifier, spawn point, and the tick it appears.
 */
namespace Conflux.Sim;

public struct PracticeSpawn {
    public EnemyKind Kind;
    public EnemyModifier Modifier;
    public Vec2 Point;
    public int AppearTick;
}
