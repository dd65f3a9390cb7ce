using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Net
{
    public sealed partial class AuthorityHost
    {
        /// <summary>
        /// Builds the commands for the next tick, one per world player in world order, and marks
        /// that tick prepared until ObserveStep. A repeated call before ObserveStep returns the same
        /// commands without consuming input again.
        /// </summary>
        public IReadOnlyList<PlayerCommand> PrepareCommands()
        {
            int tick = Tick + 1;
            if (_preparedTick == tick) { ValidatePreparedRoster(); return _preparedCommands; }
            if (_preparedTick >= 0) throw new InvalidOperationException("Observe the prepared step before preparing another");
            RefreshRoster();
            var players = _sim.World.Players;
            for (int i = 0; i < players.Count; i++)
            {
                var player = players[i];
                int s = Seat(player.Id);
                // Bit 0 of the mask is the prepared tick; older ticks move up one bit per step.
                _inputMask[s] <<= 1;
                var idle = new PlayerCommand(player.Id, Vec2.Zero, player.AimPoint, Buttons.None, null, default);
                // Autonomous actors are driven elsewhere (bots); their slot stays idle.
                if ((_autonomousActors & (1 << (player.Id - 1))) != 0) { _commands[i] = idle; continue; }
                var input = _pending[s, tick % (InputHorizon + 1)];
                bool present = input.Sequence > 0 && input.Tick == tick;
                var command = idle;
                if (present)
                {
                    _pending[s, tick % (InputHorizon + 1)] = default;
                    _ack[s] = Math.Max(_ack[s], input.Sequence);
                    _inputMask[s] |= 1UL;
                    var c = input.Command;
                    // One-shot buttons count only through their press entry, once per press
                    // sequence, so a lost or repeated sample neither drops nor repeats a dash.
                    var held = c.Held & ~OneShots;
                    if (input.PressSequence > _pressAck[s] && tick <= input.PressExpires)
                    { held |= input.Pressed & OneShots; _pressAck[s] = input.PressSequence; }
                    var aim = c.AimPoint;
                    var cast = input.CastPress;
                    // A cast press lands once, in the room it was made for and before it expires.
                    if (cast.Sequence > _castAck[s] && tick <= cast.Expires && cast.Room == CastRoom)
                    { held |= cast.Command.Held; aim = cast.Command.AimPoint; _castAck[s] = cast.Sequence; }
                    command = new PlayerCommand(player.Id, c.Move, aim, held, c.Actions, c.Recasts);
                }
                else if (_received[s] > 0) MissingInputs++;
                // An immediate dash held back for a later tick is taken now, with the move it was
                // pressed with, which is the tick a client forecasts it on.
                var defense = _defense[s];
                if (_immediateDash && defense.PressSequence > _pressAck[s] && tick <= defense.PressExpires)
                {
                    if (defense.Tick > tick) EarlyDashAttempts++;
                    command = new PlayerCommand(player.Id, defense.Command.Move, command.AimPoint,
                        command.Held | Buttons.Dash, command.Actions, command.Recasts);
                    _pressAck[s] = defense.PressSequence;
                }
                if (defense.PressSequence <= _pressAck[s] || tick > defense.PressExpires) _defense[s] = default;
                _commands[i] = command;
            }
            _preparedTick = tick;
            return _preparedCommands;
        }
    }
}
