/*
 * Sets up and feeds a stress sim. AddPlayer spawns one Pyromancer with the fixed four-ability
 * Loadout, plus sixteen extra casters whose kits, classes and positions come from StressPilot.
 * BeforeStep makes every player invulnerable, then spawns enemies from a cycling roster until a
 * living cap is reached, adding a limited number per call.
 */
using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Game
{
    /// <summary>Capped, invulnerable sim controller.</summary>
    public sealed class Sandbox
    {
        public static readonly AbilityId[] Loadout =
        {
            AbilityId.Fireball,
            AbilityId.Thunderclap,
            AbilityId.IceEffigy,
            AbilityId.FrostNova
        };

        private readonly Vec2 _playerSpawn;
        private readonly IReadOnlyList<Vec2> _enemySpawns;
        /// <summary>
        /// Count of enemies spawned so far. It picks both the roster entry and the spawn position,
        /// and keeps cycling across calls.
        /// </summary>
        private int _rosterIndex;

        public Sandbox(Vec2 playerSpawn, IReadOnlyList<Vec2> enemySpawns)
        {
            _playerSpawn = playerSpawn;
            _enemySpawns = enemySpawns ?? Array.Empty<Vec2>();
        }

        public PlayerState AddPlayer(SimWorld world)
        {
            // The main player gets the fixed Loadout with the Pyromancer class, and 16 stress casters
            // are added after it.
            var player = world.AddPlayer(_playerSpawn, Loadout[0], Loadout[1]);
            player.HubClass = (int)ClassId.Pyromancer;
            player.Slots[2] = Loadout[2];
            player.Slots[3] = Loadout[3];
            for (int i = 0; i < 16; i++)
            {
                var kit = StressPilot.LoadoutFor(i);
                var caster = world.AddPlayer(StressPilot.CasterPosition(_playerSpawn, i), kit[0], kit[1]);
                // The modulo cycles classes when the class list has fewer than sixteen entries.
                caster.HubClass = (int)StressPilot.KitClassIds[i % StressPilot.KitClassIds.Length];
                caster.Slots[2] = kit[2];
                caster.Slots[3] = kit[3];
            }
            return player;
        }

        public void BeforeStep(SimWorld world)
        {
            // Reset on every call, so players added after AddPlayer are also covered.
            foreach (var player in world.Players)
                player.InvulnerableEndTick = int.MaxValue;
            TopUpEnemies(world);
        }

        private void TopUpEnemies(SimWorld world)
        {
            int living = 0;
            foreach (var enemy in world.Enemies)
                if (enemy.Alive) living++;
            int added = 0;
            // At most four spawns per call, and never past 40 living: 38 alive gets two more, 10
            // alive gets four.
            while (added < 4 && living < 40)
            {
                var (kind, modifier) = StressPilot.Roster[_rosterIndex % StressPilot.Roster.Length];
                world.SpawnEnemy(kind,
                    StressPilot.EnemyPosition(_enemySpawns, _playerSpawn, _rosterIndex), modifier);
                added++; living++; _rosterIndex++;
            }
        }
    }
}
