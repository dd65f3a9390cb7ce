using Conflux.Game;
using Conflux.Sim;
using System;
using System.Collections.Generic;

namespace Conflux.Presentation
{
    /// <summary>
    /// A tiny scripted arena for animation reviews. Nothing here is game rules:
    /// it restages one place in the world over and over, drives its players along
    /// a loop and hands the result to <see cref="GameLoop"/>, so what is reviewed
    /// moves through exactly the code a fight uses. Lingering areas are ended
    /// between loops.
    /// </summary>
    public sealed class PreviewWorld
    {
        private const int RecastPress = 3;

        private readonly PreviewStage _stage;
        private readonly int[] _routeAt;
        private readonly int[] _dummies;
        private readonly List<PlayerCommand> _commands = new List<PlayerCommand>();
        private PlayerCommand _previous;
        private int _loopStart;
        private int _castSlot;
        private int _thenSlot = -1;

        /// <summary>The most players a stage may bring onto the floor at once.</summary>
        public const int MaxMembers = 3;

        public GameLoop Loop { get; }
        public SimWorld World => Loop.World;
        public PreviewStage Stage => _stage;
        public Vec2 Origin { get; }
        public int PlayerId { get; }
        public RunPlayer Member => World.Run.Players[0];
        public IReadOnlyList<int> AllyIds { get; }
        public int LoopTick => World.Tick - _loopStart;

        /// <summary>Ends every effect and starts the loop over on the next advance.</summary>
        public void Restart() => _restart = true;
        private bool _restart;

        public PreviewWorld(PreviewStage stage, Vec2 origin, int playerId)
        {
            _stage = stage;
            Origin = origin;

            var simulation = new Simulation(RoomShape.Empty, seed: 1);
            // Before the party exists: PlayerIds are deterministic from the
            // counter, and the review's moment is recorded against this id.
            simulation.World.RestoreNextId(playerId);

            // The first point is the caster's spawn; the single entry is the aim, with a further
            // point 40 units past it along y.
            var room = new RoomPoints(origin + stage.Caster, new[] { origin + stage.Aim }, origin + stage.Aim + new Vec2(0, 40));
            // At most MaxMembers - 1 allies are staged, so extra route arrays in stage.Allies are
            // ignored; a null Allies gives a solo caster.
            var allies = Math.Min(stage.Allies?.Length ?? 0, MaxMembers - 1);
            var classes = new ClassId[1 + allies];
            classes[0] = stage.Class;
            for (var i = 0; i < allies; i++)
                classes[1 + i] = AllyClass(stage.Class, i);
            var run = simulation.StartRun(room, SkillTree.Full, classes);

            // A higher tier for ultimate stages, so the room looks like the
            // one the player actually battled in.
            var tier = stage.UltimateTier > 1 ? 1 + stage.UltimateTier * 4 : 1;
            // On an ultimate stage waves are stopped so that only the scripted dummies stand in
            // the room.
            simulation.StageRoom(tier, 1, run.Current, cleared: stage.IsUltimate);
            if (stage.IsUltimate)
                simulation.StopWaves();
            PlayerId = run.Players[0].PlayerId;
            var ids = new int[allies];
            for (var i = 0; i < allies; i++) ids[i] = run.Players[1 + i].PlayerId;
            AllyIds = ids;
            _routeAt = new int[1 + allies];

            if (stage.Kit != null) simulation.StageKit(PlayerId, stage.Kit);
            if (stage.Learned?.Length > 0) simulation.StageTree(PlayerId, stage.Learned);
            foreach (var player in run.Players)
                // Every member is untouchable, except the caster on a stage
                // that shows it taking hits.
                if (stage.Facet != FacetId.Lifeline || player.PlayerId != PlayerId)
                    simulation.World.FindPlayer(player.PlayerId).InvulnerableEndTick = int.MaxValue;

            var caster = simulation.World.FindPlayer(PlayerId);
            _castSlot = 0;
            // If Cast is in no slot, slot 0 is pressed; a Then ability found in no slot leaves
            // _thenSlot at -1 and no follow-up is held.
            for (var i = 0; i < SlotCount; i++)
                if (caster.Slots[i] == stage.Cast) { _castSlot = i; break; }
            if (stage.Then != AbilityId.None)
                for (var i = 0; i < SlotCount; i++)
                    if (caster.Slots[i] == stage.Then) { _thenSlot = i; break; }

            _dummies = new int[stage.Dummies?.Length ?? 0];
            for (var i = 0; i < _dummies.Length; i++)
                _dummies[i] = Spawn(simulation.World, stage.Dummies![i], i).Id;

            // The loop must exist before Reset, which reads World through it.
            Loop = new GameLoop(simulation);
            Reset();
        }

        private EnemyState Spawn(SimWorld world, Vec2 at, int index)
        {
            var foe = world.SpawnEnemy(EnemyKind.Dummy, Origin + at, modifier: EnemyModifier.None);

            foe.Speed = SimScalar.FromSingle(_stage.EnemySpeed);
            // The raw value is 1 << 32, which the trailing note reads as 1.
            foe.AttackDamage = _stage.EnemiesAttack ? SimScalar.One : SimScalar.Zero; // 1
            // Without this a dummy with zero damage would still go through its attack timing.
            if (!_stage.EnemiesAttack) foe.NextAttackTick = int.MaxValue;

            // A positive per-target entry wins, then FoeHealth; a value of zero or below falls
            // back to Tanky so the dummy survives the review.
            var health = _stage.FoeHealthByTarget is { } per && index < per.Length ? per[index] : _stage.FoeHealth;
            foe.MaxHealth = foe.Health = health > 0 ? (SimScalar)health : Tanky;
            return foe;
        }

        /// <summary>A teammate's class, varying by index so two allies are never twins.</summary>
        private static ClassId AllyClass(ClassId caster, int index)
        {
            // Two slots: of the three listed classes, only those that differ from the caster are
            // kept.
            var others = new ClassId[2];
            var n = 0;
            foreach (var id in new[] { ClassId.Pyromancer, ClassId.Cryomancer, ClassId.Stormcaller })
                if (id != caster && n < others.Length) others[n++] = id;
            // index % n alternates between the remaining classes, so index 0 and 1 differ whenever
            // two remain.
            return others[index % n];
        }

        /// <summary>Steps the loop, restaging it once it has run its length or a restart was asked for.</summary>
        public void Advance(float seconds)
        {
            // Effects are failed only on an asked-for restart; a natural loop end lets the last
            // loop's effects finish.
            if (_restart)
                foreach (var effect in World.Effects)
                    if (!effect.Dead) effect.End(EndReason.OwnerGone);
            if (_restart || LoopTick >= _stage.LoopTicks) Reset();
            _restart = false;
            // The preview's ticks stay out of the profiling observers.
            var observer = SimulationDiagnostics.Observer;
            var operations = SimulationDiagnostics.OperationObserver;
            SimulationDiagnostics.Observer = null;
            SimulationDiagnostics.OperationObserver = null;
            try { Loop.Advance(seconds, ReadCommands); }
            finally { SimulationDiagnostics.Observer = observer; SimulationDiagnostics.OperationObserver = operations; }
        }

        private void Reset()
        {
            // LoopTick and ReadCommands measure from here, so it is set before anything else.
            _loopStart = World.Tick;

            // Every loop starts clean: no held buttons, no route progress,
            // nothing mid-flight.
            _previous = default;
            // Steer resumes from _routeAt, so a stale index would skip waypoints on the next loop.
            Array.Clear(_routeAt, 0, _routeAt.Length);
            RunSystem.EndLingeringAreas(World);
            RunSystem.EndPendingBursts(World);
            EffigySystem.Clear(World);
            OrbitSystem.Clear(World);
            var at = _stage.Dummies ?? System.Array.Empty<Vec2>();
            for (var i = 0; i < _dummies.Length; i++)
            {
                var foe = World.FindEnemy(_dummies[i]);
                // A killed dummy is spawned afresh.
                if (foe == null || !foe.Alive) _dummies[i] = (foe = Spawn(World, at[i], i)).Id;
                foe.Health = foe.MaxHealth;
                // The loop restarts the whole state: whatever the last one caught is over.
                foe.ChillEndTick = foe.BrittleEndTick = foe.FreezeEndTick = 0;
                // Every other dummy starts chilled.
                if (_stage.Facet == FacetId.DeepFreeze && i % 2 == 0)
                    foe.ChillEndTick = World.Tick + 30;
                // Stun and brand from the last loop are cleared too.
                foe.StunEndTick = foe.BrandEndTick = 0;
                foe.BrandEffect = SimScalar.Zero;
                foe.Position = Origin + at[i];
                foe.Facing = (Origin + _stage.Caster - foe.Position).Normalized();
                // Only moving dummies run AI, so only they need their state machine and taunt put
                // back to idle.
                if (_stage.EnemySpeed > 0) { EnemyAi.Enter(World, foe, StateId.Idle); EnemyAi.ClearAttackData(foe); foe.TauntTargetId = 0; }
            }

            var player = World.FindPlayer(PlayerId);
            if (player == null) return;
            if (_stage.IsUltimate)
            {
                // An ultimate stage starts with none of the caster's own effects
                // alive and the ultimate ready again.
                foreach (var effect in World.Effects)
                    if (!effect.Dead && effect.OwnerId == PlayerId) effect.End(EndReason.OwnerGone);
                // Tempest fields are cleared by hand so a streak from the last loop cannot carry
                // over.
                player.TempestEndTick = 0;
                player.TempestTargetId = 0;
                player.TempestStreak = 0;
                player.UltimateCooldown = SimScalar.Zero;
            }

            if (_stage.Facet == FacetId.Lifeline) player.Health = player.MaxHealth;
            // A channel left open from the previous loop would otherwise swallow the first press.
            CastingSystem.EndChannel(World, player, fireLance: false);
            player.Position = Origin + _stage.Caster;
            player.AimPoint = Origin + _stage.Aim;
            player.Facing = (player.AimPoint - player.Position).Normalized();
            player.DashCharges = 2;
            player.DashEndTick = 0;
            for (var i = 0; i < SlotCount; i++) player.CooldownReadyTick[i] = 0;
            player.FrostwindCooldownRemainders = 0;
            for (var i = 0; i < AllyIds.Count; i++)
            {
                var ally = World.FindPlayer(AllyIds[i]);
                if (ally == null) continue;
                // Each ally starts on the first point of its route; Steer later begins at index 1
                // for allies.
                ally.Position = Origin + _stage.Allies![i][0];
                ally.CooldownReadyTick[0] = 0;
                ally.FrostwindCooldownRemainders = 0;
            }
        }

        private IReadOnlyList<PlayerCommand> ReadCommands()
        {
            // Commands are read for the tick about to run, so the first read of a loop gives tick
            // 1.
            var tick = World.Tick + 1 - _loopStart;
            var button = _stage.IsUltimate ? Buttons.Ultimate : PlayerState.ButtonFor(_castSlot);

            // Once to charge, once more to release the charge (the aimed casts).
            var pressed = tick >= _stage.CastTick && tick < _stage.CastTick + _stage.HoldTicks;
            // The recast is held for a fixed RecastPress (3) ticks.
            var recast = _stage.RecastTick > 0 && tick >= _stage.RecastTick && tick < _stage.RecastTick + RecastPress;
            var held = pressed || recast ? button : Buttons.None;

            // The follow-up cast is held from its tick until shortly before the loop ends.
            if (_thenSlot >= 0 && tick >= _stage.ThenTick && tick < _stage.LoopTicks - 24)
                held |= PlayerState.ButtonFor(_thenSlot);
            if (_stage.DashTick > 0 && tick == _stage.DashTick) held |= Buttons.Dash;

            var caster = World.FindPlayer(PlayerId);

            // A persistent cast spends the click as a re-aim until this slot
            // switches off again: forward exactly what a player's own read
            // would, so a fixture cannot drift into rearming the cast it is
            // teaching. Idle once the press has ended.
            var recasts = _previous.Recasts;
            if (!_stage.IsUltimate)
            {
                // Recast state is cleared while the button is up and fetched only on a fresh
                // press, i.e. a rising edge against _previous.Held.
                if ((held & button) == Buttons.None)
                    recasts = recasts.With(_castSlot, 0);
                else if ((_previous.Held & button) == Buttons.None && caster != null)
                    recasts = recasts.With(_castSlot, RecastRules.TargetId(World, caster, _castSlot));
            }

            var route = tick >= _stage.RouteTick ? Steer(caster, _stage.Route, 0, 0) : Vec2.Zero;
            _previous = new PlayerCommand(PlayerId, route, Origin + _stage.Aim, held, null, recasts);
            _commands.Clear();
            _commands.Add(_previous);
            for (var i = 0; i < AllyIds.Count; i++)
            {
                var ally = World.FindPlayer(AllyIds[i]);
                var direction = tick >= _stage.AllyTick ? Steer(ally, _stage.Allies![i], 1 + i, 1) : Vec2.Zero;
                // The aim sits 4 units ahead along the heading, or along the facing once the ally
                // has stopped.
                var aim = ally == null ? Origin : ally.Position + (direction.LengthSquared > SimScalar.Zero ? direction : ally.Facing) * (SimScalar)4;
                // On a Corona stage the allies keep attacking where they head.
                var hold = _stage.Facet == FacetId.Corona && tick < _stage.LoopTicks - 24 ? Buttons.Primary : Buttons.None;
                _commands.Add(new PlayerCommand(AllyIds[i], direction, aim, hold));
            }
            return _commands;
        }

        private const int SlotCount = 4;

        private Vec2 Steer(PlayerState who, Vec2[] route, int index, int first)
        {
            if (who == null || route == null) return Vec2.Zero;
            // Index 0 is the caster; an ally's index is 1 + its position, and its route starts at
            // point 1 because point 0 is its spawn.
            if (_routeAt[index] < first) _routeAt[index] = first;
            while (_routeAt[index] < route.Length)
            {
                var gap = Origin + route[_routeAt[index]] - who.Position;
                // Points within Arrived (0.3) are passed over in the same call, so one tick may
                // advance several waypoints.
                if (gap.LengthSquared > Arrived * Arrived) return gap.Normalized();
                _routeAt[index]++;
            }
            return Vec2.Zero;
        }

        /// <summary>
        /// The raw value is 100000 &lt;&lt; 32, the value the note gives.
        /// </summary>
        private static readonly SimScalar Tanky = SimScalar.FromRaw(429496729600000L); // 100000
        private static readonly SimScalar Arrived = SimScalar.FromSingle(0.3f);
    }
}
