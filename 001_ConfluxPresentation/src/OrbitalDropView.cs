/*
 * Shows pending orbital drops as inert enemy bodies falling onto their spots, and plays shock
 * rings and particles where they land. Show runs per frame on the loop's motion tick: it adopts
 * OrbitalDrop hazards that enter their warning window, lowers each body, ends drops that went live
 * or went missing, and ages the impact rings. Reconcile marks drops whose hazard has left the
 * world so that Show ends them. Impact ends a landed drop and spawns its effects, and Clear tears
 * everything down.
 */
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    public sealed class OrbitalDropView : MonoBehaviour
    {
        private static readonly Color Shock = new Color(1f, 0.78f, 0.42f);
        private readonly Dictionary<int, Drop> _drops = new Dictionary<int, Drop>();
        private readonly List<int> _finished = new List<int>();
        /// <summary>
        /// Each ring keeps its floor position, its full radius (the landing's charge) and the
        /// motion tick it started on; Show grows and fades it over 10 ticks.
        /// </summary>
        private readonly List<(EnemyTrajectoryView Mark, Vector3 Position, float Charge, double Started)> _impacts = new List<(EnemyTrajectoryView, Vector3, float, double)>();

        private sealed class Drop
        {
            public EnemyView Body;
            public Vec2 Position;
            public int LiveTick;
            public EnemyKind Kind;
            /// <summary>
            /// The sim tick at which Reconcile last found no matching hazard; it is null while the
            /// hazard is still in the world.
            /// </summary>
            public int? MissingSinceTick;
        }

        public void Show(GameLoop loop, EnemyPrefabs prefabs)
        {
            double tick = loop.MotionTick;
            int warning = Tuning.Ticks(Tuning.SpawnWarningSeconds);
            foreach (var hazard in loop.World.Hazards)
            {
                // A drop is adopted only while LiveTick - warning <= tick < LiveTick, and only
                // once per hazard id.
                if (hazard.Kind != HazardKind.OrbitalDrop || tick < hazard.LiveTick - warning || tick >= hazard.LiveTick || _drops.ContainsKey(hazard.Id)) continue;
                _drops.Add(hazard.Id, new Drop { Position = hazard.Position, LiveTick = hazard.LiveTick, Kind = hazard.DropEnemy });
            }
            _finished.Clear();
            foreach (var drop in _drops)
            {
                var item = drop.Value;
                // A drop ends once it goes live, or once the motion tick reaches the tick its
                // hazard went missing.
                if (tick >= item.LiveTick || (item.MissingSinceTick is int missingSince && tick >= missingSince)) _finished.Add(drop.Key);
                else
                {
                    var world = SimSpace.ToWorld(item.Position, 0f); world.y = FloorHeights.At(world);
                    // Progress is negative for the first half of the window. For example, with a
                    // warning of 40 ticks, 20 ticks remaining gives 0, 10 gives 0.5 and 0 gives 1,
                    // so the body only shows up in the last half.
                    float remaining = (float)(item.LiveTick - tick), progress = 1 - remaining / (warning * 0.5f);
                    if (progress <= 0) continue;
                    if (item.Body == null)
                    {
                        var source = prefabs.For(item.Kind); if (source == null) continue;
                        item.Body = Instantiate(source, transform);
                        // Every Behaviour and Collider on the copy is switched off, so it is only
                        // a picture and takes no part in play.
                        foreach (var ai in item.Body.GetComponentsInChildren<Behaviour>(true)) ai.enabled = false;
                        foreach (var body in item.Body.GetComponentsInChildren<Collider>(true)) body.enabled = false;
                    }
                    // The height 13 * (1 - p²) is 9.75 at p = 0.5 and reaches the floor at p = 1.
                    item.Body.transform.position = world + Vector3.up * (13 * (1 - progress * progress));
                }
            }
            foreach (var id in _finished) End(id);
            for (int i = _impacts.Count - 1; i >= 0; i--)
            {
                // Age runs from 0 to 1 over 10 ticks. At age 0.5 the radius is 0.7875 × charge,
                // alpha is 0.75 and the width is 0.135.
                var impact = _impacts[i]; float age = Mathf.Clamp01((float)(tick - impact.Started) / 10);
                if (age >= 1) { Destroy(impact.Mark.gameObject); _impacts.RemoveAt(i); continue; }
                var color = Shock; color.a = 1 - age * age; float ease = 1 - (1 - age) * (1 - age);
                impact.Mark.Circle(impact.Position, impact.Charge * Mathf.Lerp(.15f, 1, ease), color, 0.27f * (1 - age));
            }
        }

        internal void Reconcile(GameLoop loop)
        {
            // Every drop is first marked missing at this tick; the loop below clears the mark for
            // each one whose hazard is still present.
            foreach (var drop in _drops.Values) drop.MissingSinceTick ??= loop.World.Tick;
            foreach (var hazard in loop.World.Hazards)
            {
                if (hazard.Kind != HazardKind.OrbitalDrop || !_drops.TryGetValue(hazard.Id, out var drop)) continue;
                drop.MissingSinceTick = null;
            }
        }

        public void Impact(in SimEvent landed, double tick, EffectLibrary effects)
        {
            // The event's Subject is used as the hazard id that keys _drops.
            End(landed.Subject);
            var charge = (float)landed.ReactionAmount;
            var where = SimSpace.ToWorld(landed.Position, 0f); where.y = FloorHeights.At(where) + .07f;
            _impacts.Add((Ring("Orbital shock ring"), where, charge, tick));
            if (effects.SlamDust != null) WardenStrikes.ScaleParticles(Instantiate(effects.SlamDust, where, Quaternion.identity, transform).gameObject, 1.35f * charge / 2);
            if (effects.AttackKickUp != null) WardenStrikes.ScaleParticles(Instantiate(effects.AttackKickUp, where, Quaternion.identity, transform).gameObject, charge / (float)Tuning.SlamRadius);
            if (effects.Impact != null) { var puff = Instantiate(effects.Impact, where + Vector3.up * .14f, Quaternion.identity, transform); puff.Tint(Shock); WardenStrikes.ScaleParticles(puff.gameObject, 1.05f * charge / 2); }
        }

        private EnemyTrajectoryView Ring(string label)
        {
            var node = new GameObject(label); node.transform.SetParent(transform, false);
            return node.AddComponent<EnemyTrajectoryView>();
        }

        internal void End(int id)
        {
            if (!_drops.Remove(id, out var drop) || drop.Body == null) return;
            drop.Body.gameObject.SetActive(false);
            // The body is hidden at once, because Destroy only takes effect later; outside play
            // mode it is removed with DestroyImmediate instead.
            if (Application.isPlaying) Destroy(drop.Body.gameObject);
            else DestroyImmediate(drop.Body.gameObject);
        }

        public void Clear()
        {
            // The ids are copied first, because End removes entries from _drops.
            _finished.Clear(); _finished.AddRange(_drops.Keys);
            foreach (var id in _finished) End(id);
            foreach (var impact in _impacts)
            {
                if (impact.Mark == null) continue; impact.Mark.gameObject.SetActive(false);
                if (Application.isPlaying) Destroy(impact.Mark.gameObject);
                else DestroyImmediate(impact.Mark.gameObject);
            }
            _impacts.Clear();
        }
    }
}
