/*
 * Runs the warden boss encounter tick by tick, from its opening through emerging, attack chains,
 * dome holds, element changes, phase sinks and death. Step is the per-tick entry: it reads the one
 * WardenState held on world.Warden and branches on the AI state's stage and attack, and most
 * branches return so that one transition happens per tick. DrawLink picks attacks, StartLink
 * begins them, and FinishAttack and EndEffect close them, where EndEffect may chain straight into
 * a follow-up. Fill, Stagger, ShardFlew and ShardEnded are called from outside Step and do nothing
 * unless a warden exists.
 */
using System.Collections.Generic;

namespace Conflux.Sim
{
    internal static class WardenSystem
    {
        /// <summary>
        /// Uses the floor number as the encounter number too, so the pools and per-element attack
        /// counts scale with depth.
        /// </summary>
        internal static WardenState Begin(SimWorld world, int floor, Vec2 rift)
        {
            return BeginEncounter(world, floor, rift, floor);
        }

        /// <summary>
        /// Only records the encounter and opens the rift; no enemy body exists until Step sees the
        /// Rising timer run out and calls Appear. Encounter is clamped to at least 1.
        /// </summary>
        internal static WardenState BeginEncounter(SimWorld world, int floor, Vec2 rift, int encounter)
        {
            // The starting element comes from the shared world RNG, so it is reproducible from the
            // seed, but any change to the order of draws shifts it.
            var state = new WardenState
            {
                Floor = floor, Encounter = SimMath.Max(1, encounter), Rift = rift,
                Phase = WardenPhase.Rising,
                Current = (Element)(world.Random.NextUInt() % 3)
            };
            world.Warden = state;
            // The room gathers first — the warden does not drop in alongside it.
            WardenAi.Enter(world, state, new StateId(AiStage.RiftOpening));
            // The event's amount carries the rift-opening duration in seconds, and it uses enemy
            // id 0 because no body exists yet.
            world.Emit(new SimEvent(SimEventType.WardenPhaseChanged, 0, rift, 0, Tuning.BossRiftOpeningSeconds));
            return state;
        }

        /// <summary>
        /// Room hazards are ended before the state is dropped. Once world.Warden is null, Step,
        /// Fill and the shard hooks all return at once.
        /// </summary>
        internal static void End(SimWorld world)
        {
            RoomHazards.EndWarden(world);
            world.Warden = null;
        }

        internal static void Step(SimWorld world)
        {
            var state = world.Warden; if (state == null) return;
            int now = world.Tick;

            if (state.Phase == WardenPhase.Rising)
            {
                // While Rising there is no body to look up, so nothing below can run; Appear
                // spawns it when the opening state times out.
                if (AiCore.TimedOut(state.Ai, now)) Appear(world, state);
                return;
            }

            var body = world.FindEnemy(state.EnemyId);
            // A missing body is treated the same as a dead one. Die copes with a null body by
            // falling back to the rift position.
            if (body == null || !body.Alive) { Die(world, state, body); return; }
            // While untouchable, statuses are stripped every tick, except during a teleport.
            if (state.Untouchable(now) && state.Ai.State.Stage != AiStage.Teleport) StatusSystem.Cleanse(body);

            if (state.InRift)
            {
                // A sunk warden follows the separate rift sequence in StepRift and skips all
                // attack logic.
                StepRift(world, state, body);
                return;
            }

            WardenAi.Settle(world, state, body);

            // When the stagger timer ends, the warden returns to Idle and the next attack is held
            // at least one gap away. For example, with now=100, gap=30 and NextAttackTick=90, it
            // becomes 130; a later NextAttackTick is kept as it is.
            if (state.Ai.State.Stage == AiStage.Staggered && now >= state.Ai.StateEndTick)
            {
                WardenAi.Enter(world, state, StateId.Idle);
                world.Emit(new SimEvent(SimEventType.WardenStaggered, body.Id, body.Position, 0, SimScalar.Zero));
                state.NextAttackTick = SimMath.Max(state.NextAttackTick, now + Gap(world, state, body));
            }

            // The pause is over. The teleport that was waiting on the pause is
            // due now, as long as attacks remain in this attunement.
            if (state.Ai.State.Stage == AiStage.Recovery && now >= state.Ai.StateEndTick)
            {
                WardenAi.Enter(world, state, StateId.Idle);
                // The teleport is only armed while the element still has attacks left; otherwise
                // the hold and the element change take over.
                state.TeleportDue = state.AttacksStarted < WardenRules.AttacksPerElement(state.Encounter);
            }

            // A floor of zero or less turns the check off. It is skipped while ConfluxNova is
            // running so that the ultimate cannot trigger itself again. If the ultimate is due but
            // the interrupt is refused, BeginUltimate returns false and the tick carries on as
            // normal; PhaseChange always ends the tick.
            var floor = WardenRules.HealthFloor(world, body);
            if (floor > SimScalar.Zero && body.Health <= floor && state.Ai.State.Attack != AiAttack.ConfluxNova)
            {
                if (WardenRules.UltimateDue(state.Encounter, WardenRules.PhaseIndex(state.Phase), state.UltimateDone))
                { if (BeginUltimate(world, state, body)) return; }
                else { PhaseChange(world, state, body); return; }
            }

            bool staggered = state.Staggered(now);
            // Only body-aimed wind-ups lock facing; other wind-ups still allow turning toward the
            // focus.
            bool winding = state.WindingUp && AimsBody(state.Attack);
            // The pause is a pause; it is not a cue to start wheeling round.
            // Between moves it faces the intruder that is about to be picked.
            if (!staggered && !winding && state.Ai.State.Stage != AiStage.Recovery
                && state.Ai.State.Stage != AiStage.Turn && state.Ai.State.Attack != AiAttack.RiftHold)
                WardenAttacks.TurnToFocus(world, state, body);

            WardenAttacks.StepRing(world, state);

            // The teleport lands in Idle and is never drawn. It is due as soon as
            // its turn comes round, and it fires before anything else is weighed.
            if (state.TeleportDue && state.Ai.State == StateId.Idle)
            {
                // The teleport starts only from plain Idle and ends the tick, so no attack can be
                // drawn on the same tick.
                WardenTeleport.Begin(world, state, body);
                return;
            }
            if (state.Ai.State.Stage == AiStage.Teleport)
            {
                // Until the teleport timer ends the warden does nothing else; Land finishes the
                // move.
                if (now >= state.Ai.StateEndTick) WardenTeleport.Land(world, state, body);
                return;
            }

            if (state.Ai.State.Stage == AiStage.RiftStep)
            {
                // After the step the warden stands in RiftHold if domes were placed, otherwise it
                // goes Idle. It is snapped to the rift, faced south until recovery ends, and
                // pushed clear of overlaps. In a hold the stagger meter restarts from zero, so
                // only damage taken during that hold counts.
                if (now < state.Ai.StateEndTick) return;
                WardenAi.Enter(world, state, state.HoldDomes.Count > 0
                    ? new StateId(AiAttack.RiftHold, AiStage.Stand) : StateId.Idle);
                body.Position = state.Rift;
                FaceSouth(state, now + Tuning.Ticks(Tuning.WardenRecoverySeconds));
                PushOut(world, body);
                world.Emit(new SimEvent(SimEventType.WardenStepped, body.Id, state.Rift, 1, Tuning.BossRiftStepSeconds));
                if (state.InHold) { state.Stagger = SimScalar.Zero; WardenDomes.Track(world, state); }
                return;
            }

            if (state.InHold)
            {
                // During the stand the domes follow the players. When the stand ends, the hold
                // winds up, and the telegraph's length in seconds is the remaining wind-up ticks
                // times TickSeconds.
                if (now < state.Ai.StateEndTick) { WardenDomes.Track(world, state); return; }
                state.Stagger = SimScalar.Zero;
                WardenAi.Enter(world, state, new StateId(AiAttack.RiftHold, AiStage.WindUp));
                world.Emit(new SimEvent(SimEventType.TelegraphStarted, body.Id, body.Position, state.TargetId,
                    (SimScalar)(state.Ai.StateEndTick - now) * Tuning.TickSeconds));
                // The fixed amount 5 is passed through to the event as given.
                world.Emit(new SimEvent(SimEventType.WardenHoldMoment, body.Id, state.Rift, 5));
                return;
            }

            if (state.Ai.State.Attack == AiAttack.RiftHold)
            {
                if (now < state.Ai.StateEndTick)
                {
                    // Bursting steps the collapse every tick while its timer runs. At the end of
                    // the wind-up, Burst fires and the first collapse step runs on that same tick.
                    if (state.Ai.State.Stage == AiStage.Bursting) WardenDomes.StepCollapse(world, state, body);
                    return;
                }
                if (state.Ai.State.Stage == AiStage.WindUp)
                {
                    WardenAi.Enter(world, state, new StateId(AiAttack.RiftHold, AiStage.Bursting));
                    WardenDomes.Burst(world, state, body);
                    WardenDomes.StepCollapse(world, state, body);
                    return;
                }
                // After the burst, the domes are cleared and HoldDone is set. NextAttackTick=now
                // lets the done branch below start the element telegraph on the very next tick.
                WardenDomes.Clear(world, state);
                state.HoldDone = true;
                WardenAi.Enter(world, state, StateId.Idle);
                state.NextAttackTick = now;
                return;
            }

            if (state.Ai.State.Stage == AiStage.ElementTelegraph)
            {
                // The element only switches when this telegraph expires; CompleteChange does the
                // switch.
                if (now >= state.Ai.StateEndTick) CompleteChange(world, state, body);
                return;
            }

            bool busy = state.Ai.State.Stage == AiStage.Turn || state.Ai.State.Stage == AiStage.WindUp
                || (state.Ai.State.Stage == AiStage.Active && now < state.Ai.StateEndTick);

            // A hold opens in place of a strike once a cycle; after it the
            // element advances.
            bool done = state.AttacksStarted >= WardenRules.AttacksPerElement(state.Encounter);
            // Once the element's attacks are used up, the warden first places domes and steps to
            // the rift for a hold. Only after HoldDone is set does it move on to ElementTelegraph.
            // Each attunement therefore runs attacks, then one hold, then the element change.
            if (!busy && !staggered && done && now >= state.NextAttackTick)
            {
                if (state.HoldDone)
                {
                    WardenAi.Enter(world, state, new StateId(AiStage.ElementTelegraph));
                    return;
                }
                WardenDomes.Place(world, state);
                StepTo(world, state, body);
                return;
            }

            // When an active effect expires, EndEffect either starts a chained follow-up, which
            // ends the tick, or settles into the next state and lets the tick continue.
            if (state.Ai.State.Stage == AiStage.Active && now >= state.Ai.StateEndTick
                && EndEffect(world, state, body, state.Ai.State)) return;

            if (!staggered && WardenAttacks.NovaWindBlows(state))
            {
                // The nova wind keeps stepping during the wind-up and for as long as the current
                // state's timer is still running.
                if (state.WindingUp || now < state.Ai.StateEndTick) WardenAttacks.StepNovaWind(world, state);
            }
            if (!staggered && state.Ai.State.Stage == AiStage.Active && now < state.Ai.StateEndTick)
            {
                if (state.Attack == WardenAttack.ThunderCall) WardenAttacks.StepThunder(world, state, body);
                else if (state.Attack == WardenAttack.ConfluxNova) WardenAttacks.StepNova(world, state, body);
            }
            else if (!staggered && state.WindingUp && state.Attack == WardenAttack.ThunderCall)
            {
                // Thunder targets are locked during the wind-up; StepThunder then runs them while
                // Active.
                WardenAttacks.LockThunder(world, state);
            }

            // Everything in this block is skipped while staggered: turning, winding up and drawing
            // a new attack.
            if (!staggered)
            {

            if (state.Ai.State.Stage == AiStage.Turn)
            {
                // The turn is stepped until its timer runs out, and the wind-up starts on that
                // tick.
                if (AiCore.TimedOut(state.Ai, now)) WardenAttacks.BeginWindUp(world, state, body);
                else WardenAttacks.StepTurn(world, state, body);
                return;
            }
            if (state.WindingUp)
            {
                if (AimsBody(state.Attack)) WardenAttacks.TurnSwipe(world, state);
                else if (state.Attack == WardenAttack.ArcLines) WardenAttacks.TrackArcLines(world, state);
                // When the wind-up ends, FinishAttack resolves the attack and schedules the next
                // one.
                if (now >= state.Ai.StateEndTick) FinishAttack(world, state, body);
                return;
            }

            // A fresh chain is begun only for the draw. If DrawLink finds nothing, the chain is
            // assigned back to the value saved before BeginDraw so the failed attempt leaves no
            // trace, and the draw is tried again on a later tick.
            if (state.Attack == WardenAttack.None && now >= state.NextAttackTick && !done
                && WardenAi.CanAttack(state))
            {
                var restore = state.Chain;
                BossChain.BeginDraw(ref state.Chain, state.Encounter, WardenRules.PhaseIndex(state.Phase));
                var attack = DrawLink(world, state, body);
                if (attack != WardenAttack.None) { StartLink(world, state, body, attack, false); return; }
                state.Chain = restore;
            }

            }
        }

        /// <summary>
        /// Converts the floor's attack gap to ticks, with at least one tick so that scheduling
        /// always moves forward.
        /// </summary>
        static int Gap(SimWorld world, WardenState state, EnemyState body)
        {
            return SimMath.Max(1, Tuning.Ticks(WardenRules.AttackGap(state.Floor)));
        }

        static bool BeginUltimate(SimWorld world, WardenState state, EnemyState body)
        {
            // Returns false without changing anything when the AI refuses the interrupt. Otherwise
            // it drops the chain and any pending teleport, starts the nova, and strips statuses
            // from the body.
            if (!WardenAi.Interrupt(world, state, body, AiTrigger.Ultimate)) return false;
            BossChain.Cancel(ref state.Chain);
            state.TeleportDue = false;
            WardenAttacks.BeginLink(world, state, body, WardenAttack.ConfluxNova, 0, false);
            StatusSystem.Cleanse(body);
            return true;
        }

        /// <summary>
        /// The next attack waits for the resolve tick plus recovery plus one gap. For example,
        /// resolve 200, recovery 30 and gap 45 give 275. An attack that resolves at once, with
        /// resolveTick at or before now, ends its effect immediately as though from its wind-up
        /// state.
        /// </summary>
        static void FinishAttack(SimWorld world, WardenState state, EnemyState body)
        {
            int now = world.Tick;
            var attack = state.Attack;
            int resolveTick = WardenAttacks.Resolve(world, state, body, attack);
            state.LastAttack = attack;
            state.NextAttackTick = resolveTick + Tuning.Ticks(Tuning.WardenRecoverySeconds) + Gap(world, state, body);
            if (resolveTick <= now) EndEffect(world, state, body, new StateId(AiAttacks.Of(attack), AiStage.WindUp));
        }

        /// <summary>
        /// Ending the nova marks the ultimate as done for this phase. A follow-up is drawn only if
        /// the chain continues and a player is alive; if none is drawn, the chain is cancelled.
        /// AfterEffect chooses the next state knowing the follow-up, and a caller-timed row is
        /// replaced by that attack's Recovery. The return value is true only when a follow-up was
        /// started.
        /// </summary>
        static bool EndEffect(SimWorld world, WardenState state, EnemyState body, StateId effect)
        {
            if (effect == new StateId(AiAttack.ConfluxNova, AiStage.Active))
            { state.UltimateDone = true; WardenAttacks.EmitNovaWindEnded(world, state, body); }
            WardenAttack next = WardenAttack.None;
            if (BossChain.Continues(in state.Chain))
            {
                if (AnyoneLiving(world)) next = DrawLink(world, state, body);
                if (next == WardenAttack.None) BossChain.Cancel(ref state.Chain);
            }
            var after = BossChain.AfterEffect(AiMachines.For(EnemyKind.Warden), effect, in state.Chain, AiAttacks.Of(next));
            if (next != WardenAttack.None)
            {
                BossChain.NextLink(ref state.Chain);
                StartLink(world, state, body, next, true);
                return true;
            }
            if (AiMachines.For(EnemyKind.Warden).Row(after).Duration.Kind == DurationKind.Caller)
                after = new StateId(effect.Attack, AiStage.Recovery);
            WardenAi.Enter(world, state, after);
            state.Marks.Clear();
            return false;
        }

        static void StartLink(SimWorld world, WardenState state, EnemyState body, WardenAttack attack, bool followUp)
        {
            // A follow-up reuses the chain's link target, while a first link passes 0 and the
            // opposite flag. The target is recorded only for aimed attacks. Elemental attacks
            // update LastElement, which limits what DrawLink may offer next.
            WardenAttacks.BeginLink(world, state, body, attack, followUp ? state.Chain.LinkTargetId : 0, !followUp);
            BossChain.Record(ref state.Chain, AiAttacks.Of(attack), WardenAttacks.Aimed(attack) ? state.TargetId : 0);
            var element = WardenRules.ElementOf(attack);
            if (element != null) state.Chain.LastElement = element.Value;
        }

        static bool AnyoneLiving(SimWorld world)
        {
            // Used to stop a chain continuing when no player is left alive.
            for (int i = 0; i < world.Players.Count; i++)
                if (world.Players[i].Alive) return true;
            return false;
        }

        internal static bool AimsBody(WardenAttack attack)
        {
            // These four attacks lock facing during their wind-up, and TurnSwipe aims them.
            switch (attack)
            {
                case WardenAttack.RiftSlam:
                case WardenAttack.FlameSweep:
                case WardenAttack.ShardVolley:
                case WardenAttack.ThunderCall:
                    return true;
            }
            return false;
        }

        internal static bool TurnsFirst(WardenAttack attack)
        {
            // These are the body-aimed attacks plus ArcLines.
            return attack == WardenAttack.RiftSlam || attack == WardenAttack.FlameSweep
                || attack == WardenAttack.ShardVolley || attack == WardenAttack.ThunderCall
                || attack == WardenAttack.ArcLines;
        }

        /// <summary>The melee ring is offered only when someone is actually
        /// standing in it.</summary>
        static bool AnyoneInLashRing(SimWorld world, EnemyState body)
        {
            for (int i = 0; i < world.Players.Count; i++)
            {
                var player = world.Players[i];
                // Returns true for any living player whose centre is at least RimLashInner minus
                // PlayerRadius from the body.
                if (player.Alive && Vec2.Distance(player.Position, body.Position)
                    >= Tuning.RimLashInner - Tuning.PlayerRadius) return true;
            }
            return false;
        }

        internal static WardenAttack DrawLink(SimWorld world, WardenState state, EnemyState body)
        {
            // The pool depends on encounter, phase index and current element. cast is true when
            // the chain has no draw mask yet.
            var options = WardenRules.Pool(state.Encounter, WardenRules.PhaseIndex(state.Phase),
                state.Current);
            bool cast = state.Chain.DrawMask == 0ul;
            if (!AnyoneInLashRing(world, body)) options.Remove(WardenAttack.RimLash);
            if (state.Chain.LastElement != Element.None)
            {
                // Only the next element is allowed, never the one after it.
                var want = (Element)(((int)state.Chain.LastElement + 1) % 3);
                // Elemental attacks must be the element after the last one. For example,
                // LastElement 2 wants (2+1)%3 = 0. Non-elemental attacks are kept.
                options.RemoveAll(a => { var element = WardenRules.ElementOf(a); return element != null && element != want; });
            }
            if (options.Count == 0) return WardenAttack.None;

            var chain = state.Chain;
            var available = options.FindAll(a => !BossChain.Blocked(in chain, AiAttacks.Of(a)));
            // Chain blocks are applied, except that when every option is blocked on a cast draw,
            // the unfiltered list is kept so the draw still returns an attack.
            if (available.Count > 0 || !cast) options = available;
            if (options.Count == 0) return WardenAttack.None;
            // The index is the RNG value modulo the count. For example, a count of 3 and a draw of
            // 10 give index 1.
            return options[(int)(world.Random.NextUInt() % (uint)options.Count)];
        }

        internal static int NextTarget(SimWorld world, WardenState state)
        {
            return NextTargetExcept(world, state, 0);
        }

        internal static int NextTargetExcept(SimWorld world, WardenState state, int exclude)
        {
            // The exclusion id 0 is passed straight to BossMovement.DrawExcept.
            return BossMovement.DrawExcept(world, exclude);
        }

        static void CompleteChange(SimWorld world, WardenState state, EnemyState body)
        {
            int now = world.Tick;
            // The element switches first, then a pulse pushes away every living player who is not
            // revive-immune and is within the pulse radius plus the player radius.
            state.Current = state.Next;
            // The new element rings the room, and where it lands it pushes.
            foreach (var player in world.Players)
            {
                if (!player.Alive || ReviveRules.Immune(world, player)) continue;
                var away = player.Position - body.Position;
                if (away.Length > Tuning.WardenPulseRadius + Tuning.PlayerRadius) continue;
                // An offset too short to normalize uses a fixed +x direction, so a player standing
                // on the centre still gets pushed.
                away = away.LengthSquared > SimScalar.FromRaw(42)
                    ? away.Normalized() : new Vec2(SimScalar.FromInt(1), SimScalar.Zero);
                player.PushVelocity = away * (Tuning.WardenPulsePush * Tuning.KnockbackDecay);
            }
            WardenAi.Enter(world, state, StateId.Idle);
            // This starts the new attunement: no attacks yet, the hold not yet done, and the first
            // strike one gap away.
            state.AttacksStarted = 0;
            state.HoldDone = false;
            state.NextAttackTick = now + Gap(world, state, body);
            world.Emit(new SimEvent(SimEventType.WardenAttuned, body.Id, body.Position,
                amount: (SimScalar)WardenRules.AttacksPerElement(state.Encounter), element: state.Current, otherElement: state.Next));
        }

        internal static void Fill(SimWorld world, EnemyState body, SimScalar amount, DamageGroup group)
        {
            var state = world.Warden;
            // Only positive, non-reaction damage to the warden's own body counts, and only during
            // a hold while the domes are open.
            if (state == null || body.Id != state.EnemyId) return;
            if (amount <= SimScalar.Zero || group == DamageGroup.Reaction) return;
            if (!state.InHold || !WardenDomes.Open(state)) return;
            state.Stagger += amount;
            // The threshold is a fraction of max health. For example, 0.1 × 5000 gives 500
            // accumulated damage.
            if (state.Stagger >= Tuning.WardenHoldStaggerThreshold * body.MaxHealth) Stagger(world, body);
        }

        internal static void Stagger(SimWorld world, EnemyState body)
        {
            // Expects world.Warden to be set. The chain is cancelled whatever the interrupt
            // returns, and the meter and any pending teleport are reset.
            var state = world.Warden;
            state.Stagger = SimScalar.Zero;
            state.TeleportDue = false;
            WardenAi.Interrupt(world, state, body, AiTrigger.Stagger);
            BossChain.Cancel(ref state.Chain);  // the chain does not survive a stagger
            world.Emit(new SimEvent(SimEventType.WardenStaggered, body.Id, body.Position, amount: Tuning.StaggerSeconds));
        }

        /// <summary>The trail is filled in behind a shard as it flies.</summary>
        internal static void ShardFlew(SimWorld world, HostileState shot, SimScalar before)
        {
            // The trail is laid in fixed-length segments. Segment indices come from the distance
            // before and after this move, and origin is recovered from the current position. For
            // example, going from 2.4 to 4.1 segment lengths adds segments 2 and 3.
            if (world.Warden == null || !shot.Shard) return;
            SimScalar step = SimScalar.FromRaw(3L * (1L << 30));
            int from = (int)(before / step), to = (int)(shot.Travelled / step);
            Vec2 origin = shot.Position - shot.Direction * shot.Travelled;
            for (int i = from; i < to; i++)
                RoomHazards.AddShotTrail(world,
                    origin + shot.Direction * ((SimScalar)i * step),
                    origin + shot.Direction * ((SimScalar)(i + 1) * step), shot);
        }

        /// <summary>And the last sliver still gets out to where it came to rest.</summary>
        internal static void ShardEnded(SimWorld world, HostileState shot)
        {
            if (world.Warden == null || !shot.Shard) return;
            SimScalar step = SimScalar.FromRaw(3L * (1L << 30));
            // done is the last whole segment boundary. A leftover shorter than the minimum raw
            // length adds no piece.
            SimScalar done = (SimScalar)(int)(shot.Travelled / step) * step;
            if (shot.Travelled - done < SimScalar.FromRaw(85899344L)) return;
            Vec2 origin = shot.Position - shot.Direction * shot.Travelled;
            RoomHazards.AddShotTrail(world, origin + shot.Direction * done, shot.Position, shot);
        }

        static void PhaseChange(SimWorld world, WardenState state, EnemyState body)
        {
            int now = world.Tick;
            // If the interrupt is refused, Sunk is entered directly so the rift sequence in
            // StepRift still starts.
            if (!WardenAi.Interrupt(world, state, body, AiTrigger.PhaseChange))
                WardenAi.Enter(world, state, new StateId(AiStage.Sunk));
            // Each phase change moves one phase forward and resets the ultimate, the pending
            // teleport, the chain's phase data, stagger and the rise timer.
            state.Phase = (WardenPhase)((int)state.Phase + 1);
            state.UltimateDone = false;
            state.TeleportDue = false;
            BossChain.ResetPhase(ref state.Chain);
            state.Stagger = SimScalar.Zero;
            state.SinkEndTick = now + Tuning.Ticks(Tuning.BossSinkSeconds);
            state.RiseTick = 0;
            ClearStatuses(body);
            // Sinking the body and ending hazards makes InRift route the following ticks to
            // StepRift until Reappear.
            body.SetSunk(true);
            RoomHazards.EndWarden(world);
            world.Emit(new SimEvent(SimEventType.WardenStepped, body.Id, body.Position, amount: Tuning.BossSinkSeconds));
            world.Emit(new SimEvent(SimEventType.WardenPhaseChanged, body.Id, body.Position, (int)state.Phase, Tuning.BossSinkSeconds));
        }

        static void ClearStatuses(EnemyState body)
        {
            StatusSystem.Cleanse(body);
        }

        static void StepRift(SimWorld world, WardenState state, EnemyState body)
        {
            int now = world.Tick;
            // The sequence is: wait for SinkEndTick, then RiftClosing, then Sunk while adds are
            // summoned, then wait for adds to clear and a rise beat, then RiftOpening, then
            // Reappear.
            if (state.Ai.State.Stage == AiStage.RiftOpening)
            {
                if (AiCore.TimedOut(state.Ai, now)) Reappear(world, state, body);
                return;
            }
            if (now < state.SinkEndTick) return;
            // A StateStartTick before SinkEndTick marks the Sunk entered at the phase change. The
            // Sunk re-entered after closing starts later, so this branch does not repeat.
            if (state.Ai.State.Stage == AiStage.Sunk && state.Ai.StateStartTick < state.SinkEndTick)
            {
                WardenAi.Enter(world, state, new StateId(AiStage.RiftClosing));
                world.Emit(new SimEvent(SimEventType.BossRiftClosing, body.Id, state.Rift));
                return;
            }
            if (state.Ai.State.Stage == AiStage.RiftClosing)
            {
                if (!AiCore.TimedOut(state.Ai, now)) return;
                WardenAi.Enter(world, state, new StateId(AiStage.Sunk));
                // The adds wave index is the phase minus one.
                world.Director?.StartAdds(world, (int)state.Phase - 1);
            }
            // What it brought in has to be dealt with before he steps back up.
            if (AddsLive(world, body)) { state.RiseTick = 0; return; }
            // While any add remains, RiseTick is zeroed so the full rise beat restarts once the
            // last add is gone.
            if (state.RiseTick == 0)
            {
                state.RiseTick = now + Tuning.Ticks(Tuning.WardenRiseBeatSeconds);
            }
            if (now < state.RiseTick) return;
            WardenAi.Enter(world, state, new StateId(AiStage.RiftOpening));
            world.Emit(new SimEvent(SimEventType.WardenRising, 0, state.Rift, (int)state.Phase, Tuning.WardenIntroSeconds));
        }

        static bool AddsLive(SimWorld world, EnemyState body)
        {
            // Pending splits and queued or pending director spawns count as live adds, as does any
            // other living enemy that is not a Dummy or a fixture.
            if (world.PendingSplits.Count > 0) return true;
            if (world.Director != null && (world.Director.PendingCount > 0 || world.Director.QueuedCount > 0)) return true;
            for (int i = 0; i < world.Enemies.Count; i++)
            {
                var enemy = world.Enemies[i];
                if (enemy != body && enemy.Alive && enemy.Kind != EnemyKind.Dummy && !EnemyKinds.IsFixture(enemy.Kind)) return true;
            }
            return false;
        }

        static void Reappear(SimWorld world, WardenState state, EnemyState body)
        {
            // The warden reappears at the rift with its sink timers cleared, and the element
            // advances to Next.
            WardenAi.Enter(world, state, new StateId(AiStage.Emerging));
            state.SinkEndTick = 0;
            state.RiseTick = 0;
            body.SetSunk(false);
            body.Position = state.Rift;
            PushOut(world, body);
            state.Current = state.Next;
            // The attack count resets only if it was used up, so unused attacks of the previous
            // attunement carry over.
            if (state.AttacksStarted >= WardenRules.AttacksPerElement(state.Encounter)) state.AttacksStarted = 0;
            state.HoldDone = false;
            // The first strike waits at least until emerging ends plus one gap.
            state.NextAttackTick = SimMath.Max(state.NextAttackTick, state.Ai.StateEndTick + Gap(world, state, body));
            FaceSouth(state, state.Ai.StateEndTick);
            world.Emit(new SimEvent(SimEventType.WardenAttuned, body.Id, body.Position, amount: (SimScalar)WardenRules.AttacksPerElement(state.Encounter),
                element: state.Current, otherElement: state.Next));
        }

        static void Appear(SimWorld world, WardenState state)
        {
            var body = world.SpawnEnemy(EnemyKind.Warden, state.Rift, EnemyModifier.None);
            // Health scales with floor and player count. For example, 1000 × 1.5 × 3 players gives
            // 4500; zero players count as one.
            body.Health = body.MaxHealth = Tuning.WardenHealth * RunState.BossFloorMultiplier(state.Floor)
                * (SimScalar)SimMath.Max(1, world.Players.Count);
            PushOut(world, body);
            state.EnemyId = body.Id;
            state.Phase = WardenPhase.Attuned;
            WardenAi.Enter(world, state, new StateId(AiStage.Emerging));
            state.AttacksStarted = 0;
            // A strike is not drawn out of an opening that is still running, so
            // the first one waits on it.
            int opening = state.Ai.StateEndTick + BossSequence.OpeningTicks(AiStage.RiftClosing)
                + BossSequence.OpeningTicks(AiStage.Intro);
            // The first strike also waits for the opening sequence plus one floor attack gap.
            state.NextAttackTick = SimMath.Max(state.NextAttackTick,
                opening + Tuning.Ticks(WardenRules.AttackGap(state.Floor)));
            FaceSouth(state, opening);
            // His first move is to step out of the rift and down onto the players.
            state.TeleportDue = true;
            world.Emit(new SimEvent(SimEventType.WardenAttuned, body.Id, body.Position, amount: (SimScalar)WardenRules.AttacksPerElement(state.Encounter),
                element: state.Current, otherElement: state.Next));
        }

        /// <summary>He always looks south once he is back in the fight.</summary>
        static void FaceSouth(WardenState state, int holdUntilTick)
        {
            // Turning resumes at the earlier of the hold tick and NextAttackTick when
            // NextAttackTick is set. For example, hold 300 and NextAttackTick 280 give 280.
            state.Facing = HubZone.South;
            state.TurnResumeTick = state.NextAttackTick > 0
                ? SimMath.Min(holdUntilTick, state.NextAttackTick) : holdUntilTick;
        }

        internal static void PushOut(SimWorld world, EnemyState body)
        {
            BossRules.PushOut(world, body);
        }

        internal static void StepTo(SimWorld world, WardenState state, EnemyState body)
        {
            // The RiftStep branch in Step completes the step when its timer expires.
            WardenAi.Enter(world, state, new StateId(AiStage.RiftStep));
            world.Emit(new SimEvent(SimEventType.WardenStepped, body.Id, body.Position, amount: Tuning.BossRiftStepSeconds));
        }

        static void Die(SimWorld world, WardenState state, EnemyState body)
        {
            WardenAi.Interrupt(world, state, body, AiTrigger.Death);
            RoomHazards.EndWarden(world);
            // Every shard projectile is killed together with the boss.
            foreach (var shard in world.Hostiles) if (shard.Shard) shard.Dead = true;
            // Compacts the enemy list in place and keeps its order. The body itself, dead enemies
            // and Dummies stay, and every other living enemy is removed with an EnemyDied event.
            int kept = 0;
            for (int i = 0; i < world.Enemies.Count; i++)
            {
                var enemy = world.Enemies[i];
                if (enemy.Alive && enemy.Kind != EnemyKind.Dummy && enemy != body)
                    world.Emit(new SimEvent(SimEventType.EnemyDied, enemy.Id, enemy.Position));
                else world.Enemies[kept++] = enemy;
            }
            world.Enemies.RemoveRange(kept, world.Enemies.Count - kept);
            // Phase -1 marks the end of the encounter. The position falls back to the rift when
            // there is no body.
            world.Emit(new SimEvent(SimEventType.WardenPhaseChanged, state.EnemyId, body != null ? body.Position : state.Rift, -1));
            world.Warden = null;
        }
    }
}
