/*
 * Pins a set of particle systems under one enemy while it rushes, then lets them fade out. Follow
 * binds the trail and places it. Each Update re-finds the enemy by id and moves the trail. End
 * stops emission, then either destroys the object or, when the trail is reusable, deactivates it
 * so Follow can start it again.
 */
using System;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// A burrower's rush, marked on the ground as it is made. The trail follows
    /// the burrower for as long as it is rushing and then goes, fading rather
    /// than vanishing.
    /// </summary>
    public sealed class RushTrail : MonoBehaviour
    {
        [SerializeField] private ParticleSystem[] _systems = Array.Empty<ParticleSystem>();

        private Func<int, EnemyState> _find;
        private Func<int, Vec2, Vec2> _drawnAt;
        private int _enemyId;
        private EnemyState _enemy;
        private float _age;
        private bool _ended;
        private bool _reusable;
        private float _settleEndAt;

        private const float SettleSeconds = 1f;
        private const float GraceSeconds = 0.15f;

        /// <summary>
        /// Needs a non-null enemy. For a reusable trail, the previous rush's particles are cleared
        /// before the move, and the systems that play on awake are restarted after it, so no old
        /// particles are left at the last spot.
        /// </summary>
        public void Follow(EnemyState enemy, Func<int, EnemyState> find = null,
            Func<int, Vec2, Vec2> drawnAt = null, bool reusable = false)
        {
            _reusable = reusable;
            _age = 0f;
            _ended = false;
            _enemy = enemy;
            _enemyId = enemy.Id;
            _find = find;
            _drawnAt = drawnAt;
            if (_reusable)
            {
                foreach (ParticleSystem system in _systems)
                {
                    if (system != null) system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }
            Place();
            if (_reusable)
            {
                foreach (ParticleSystem system in _systems)
                {
                    if (system != null && system.gameObject.activeInHierarchy && system.main.playOnAwake)
                        system.Play(true);
                }
            }
        }

        private void Update()
        {
            Tick(Time.deltaTime);
        }

        private void Tick(float deltaTime)
        {
            if (_ended)
            {
                if (_reusable && Time.time >= _settleEndAt)
                    gameObject.SetActive(false);
                return;
            }
            _age += deltaTime;
            if (_find != null) _enemy = _find(_enemyId);
            // The grace period lets a trail survive its first 0.15 s while the enemy is not yet
            // flagged as rushing. A missing or dead enemy ends it at once.
            if (_enemy == null || !_enemy.Alive || (_age > GraceSeconds && !_enemy.Rushing))
            {
                End();
                return;
            }
            Place();
        }

        private void Place()
        {
            // When drawnAt is given, it maps the sim position to where the enemy is drawn. The
            // 0.04 height lifts the trail just off the ground.
            transform.position = SimSpace.ToWorld(_drawnAt != null
                ? _drawnAt(_enemyId, _enemy.Position)
                : _enemy.Position, 0.04f);
        }

        private void End()
        {
            _ended = true;
            foreach (ParticleSystem system in _systems)
            {
                // StopEmitting leaves live particles to finish, which gives the fade.
                // SettleSeconds is how long the object waits before it goes.
                if (system != null) system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            _enemy = null;
            _find = null;
            _drawnAt = null;
            if (_reusable)
            {
                _settleEndAt = Time.time + SettleSeconds;
                return;
            }
            Destroy(gameObject, SettleSeconds);
        }
    }
}
