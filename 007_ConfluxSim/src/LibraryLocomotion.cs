/*
 * Moves a boss body through a three-stage burst dash and decides when a dash may begin. Step runs
 * once per tick. While a burst stage is active, it keeps a live focus, moves Gathering to Dash to
 * Reform to Chase as each stage times out, and moves the body along the dash. Otherwise it checks
 * timing and distance, fixes a charge point along the aim line, and enters Gathering. A true
 * result means Step handled the tick; false leaves the tick to the caller.
 */
namespace Conflux.Sim
{
    // The burst dash: gather, dash to the point picked when the gather began, reform, then back
    // to the chase.
    internal static class LibraryLocomotion
    {
        /// <summary>
        /// A state with an attack set never counts as a burst, even at one of these three stages.
        /// </summary>
        internal static bool IsBurst(StateId state) =>
            state.Attack == AiAttack.None &&
            (state.Stage == AiStage.Gathering || state.Stage == AiStage.Dash || state.Stage == AiStage.Reform);

        internal static bool Step(SimWorld world, BossState s, EnemyState body)
        {
            var from = s.Ai.State;

            if (IsBurst(from))
            {
                var held = world.FindPlayer(s.FocusId);
                // A focus that has left or died is replaced; when no player can be drawn, the
                // focus becomes 0.
                if (held == null || !held.Alive) s.FocusId = BossMovement.DrawFocus(world, s)?.Id ?? 0;

                if (AiCore.TimedOut(s.Ai, world.Tick))
                {
                    var stage = from.Stage == AiStage.Gathering ? AiStage.Dash
                              : from.Stage == AiStage.Dash ? AiStage.Reform
                              : AiStage.Chase;
                    // Only the return to Chase carries a timer, the HoundZapCooldown before
                    // another burst; the burst stages pass -1.
                    BossAi.Enter(world, s, new StateId(stage), stage == AiStage.Chase ? Tuning.Ticks(Tuning.HoundZapCooldown) : -1);
                    // An EnemyMoveStarted event marks each new burst stage: 1 for the dash, 2 for
                    // the reform, alongside the 0 sent when the gather starts.
                    if (stage != AiStage.Chase)
                        world.Emit(new SimEvent(SimEventType.EnemyMoveStarted, body.Id, body.Position,
                                                stage == AiStage.Dash ? (byte)1 : (byte)2, SimScalar.Zero,
                                                Element.Frost, ReactedState.None, AbilityId.None, StatusKind.None,
                                                Element.Storm, false, DamageGroup.Direct, 0, SimScalar.Zero, false,
                                                default, AiAttack.None));
                    // Reading the state again lets the body move on the same tick the dash begins.
                    from = s.Ai.State;
                }

                // The dash coasts to the charge point the gather picked, through the travel clip.
                if (from.Stage == AiStage.Dash && (s.ChargeTo - body.Position).LengthSquared > SimScalar.FromRaw(42949))
                {
                    var step = s.ChargeTo - body.Position;
                    // Taking the shorter of the remaining gap and one tick of travel keeps the
                    // last step from overshooting ChargeTo.
                    var target = body.Position + step.Normalized() *
                        SimMath.Min(step.Length, Tuning.HoundZapSpeed * Tuning.TickSeconds);
                    // ClipTravel's three out values are dropped; only the clipped position is
                    // used.
                    body.Position = LibraryAttacks.ClipTravel(world, s, body, target, out _, out _, out _);
                }
                return true;
            }

            // Bursts start only from Idle or Chase, so any other state returns false to the
            // caller.
            if (from != StateId.Idle && from != new StateId(AiStage.Chase)) return false;
            // A nonzero StateEndTick that is still ahead, such as the Chase cooldown, holds the
            // burst back.
            if (s.Ai.StateEndTick != 0 && world.Tick < s.Ai.StateEndTick) return false;

            // The whole burst must fit before the next attack is due.
            var gatherSpan = Tuning.Ticks(Tuning.HoundZapGather) + Tuning.Ticks(Tuning.HoundZapTravel) + Tuning.Ticks(Tuning.HoundZapReform);
            // For example, if gather, travel and reform come to 30 ticks and the next attack is 30
            // ticks away, the burst is refused; at 31 ticks it may start.
            if (s.NextAttackTick - world.Tick <= gatherSpan) return false;

            var focus = world.FindPlayer(s.FocusId);
            if (focus == null || !focus.Alive)
            {
                focus = BossMovement.DrawFocus(world, s);
                if (focus == null) return false;
                s.FocusId = focus.Id;
            }

            var toward = focus.Position - body.Position;
            // A focus closer than the threshold gets no burst.
            if (toward.Length < Tuning.HoundZapThreshold) return false;

            // The line is aimed now and frozen: if the focus steps aside mid-gather the lunge
            // still runs through where they stood.
            var reach = SimMath.Min(Tuning.HoundZapReach, toward.Length - body.Radius - Tuning.PlayerRadius - SimScalar.One / 2);
            // The reach above stops the dash short of the focus by both radii plus half a unit and
            // is capped at HoundZapReach; the resulting point then goes through ClipTravel.
            s.Facing = s.Aim = toward.Normalized();
            s.ChargeTo = LibraryAttacks.ClipTravel(world, s, body, body.Position + s.Aim * reach,
                                                   out _, out _, out _);
            BossAi.Enter(world, s, new StateId(AiStage.Gathering), -1);
            world.Emit(new SimEvent(SimEventType.EnemyMoveStarted, body.Id, body.Position, 0, SimScalar.Zero,
                                    Element.Frost, ReactedState.None, AbilityId.None, StatusKind.None,
                                    Element.Storm, false, DamageGroup.Direct, 0, SimScalar.Zero, false,
                                    default, AiAttack.None));
            return true;
        }
    }
}
