/*
 * Holds an immutable touch target: an enemy id, an aim point and a direction, each fixed by the
 * constructor.
 */
using Conflux.Characters;
using Conflux.Net;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using UnityEngine.InputSystem;

namespace Conflux.Game
{
    public readonly struct TouchTarget
    {
        public readonly int EnemyId;
        public readonly Vec2 AimPoint;
        public readonly Vec2 Direction;

        /// <summary>
        /// Stores the arguments unchecked; the point argument becomes AimPoint.
        /// </summary>
        public TouchTarget(int enemyId, Vec2 point, Vec2 direction)
        {
            EnemyId = enemyId;
            AimPoint = point;
            Direction = direction;
        }
    }
}
