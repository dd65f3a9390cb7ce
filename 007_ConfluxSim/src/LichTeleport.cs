/*
 * Moves the lich in two calls: Begin picks a landing spot, enters a timed Teleport stage, sinks
 * the body and emits a blink event tagged 1; Land moves the body there, returns to Idle, pushes it
 * clear and emits tag 2.
 */
namespace Conflux.Sim
{
    internal static class LichTeleport
    {
        internal static void Begin(SimWorld world, BossState s, EnemyState body)
        {
            s.Lich.TeleportDue = false;
            s.Lich.TeleportTo = LichGlide.EmptiestSpot(world, s, body.Position);
            BossAi.Enter(world, s, new StateId(AiStage.Teleport), Tuning.Ticks(WardenRules.TeleportSeconds(s.Floor)));
            body.SetSunk(true);
            world.Emit(new SimEvent(SimEventType.BossBlinked, body.Id, s.Lich.TeleportTo, 1));
        }

        internal static void Land(SimWorld world, BossState s, EnemyState body)
        {
            body.Position = s.Lich.TeleportTo;
            BossAi.Enter(world, s, StateId.Idle);
            BossRules.PushOut(world, body);
            world.Emit(new SimEvent(SimEventType.BossBlinked, body.Id, body.Position, 2));
        }
    }
}
