using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Presentation
{
    /// The Hound's tome court, squalls, charges and strikes, rung from the storm the Warden's and
    /// the spells' clips already carry. Only the hound's own events are taken.
    internal sealed class HoundCueMap
    {
        /// <summary>Ids of the hounds seen. Reset drops them.</summary>
        private readonly HashSet<int> _hounds = new HashSet<int>();

        /// <summary>One tome hit sounds per frame, however many land; BeginFrame re-arms it.</summary>
        private bool _tomeHit;

        public void Reset()
        {
            _hounds.Clear();
        }

        public void BeginFrame(SimWorld world)
        {
            _tomeHit = false;
            Note(world);
        }

        private void Note(SimWorld world)
        {
            var boss = world?.Boss;
            if (boss != null && boss.Kind == EnemyKind.LibraryBoss)
                _hounds.Add(boss.EnemyId);
        }

        /// <summary>True when the event is the hound's and this map has voiced it.</summary>
        public bool For(in SimEvent e, SimWorld world, List<CueCall> into)
        {
            Note(world);
            if (!_hounds.Contains(e.Subject)) return false;
            switch (e.Type)
            {
                case SimEventType.HoundZoneMoment:
                    Moment(in e, into);
                    return true;

                case SimEventType.HoundBookSummoned:
                    // The tomes gather through the summon and peak as it ends.
                    into.Add(new CueCall("warden.windup.arc_lines", e.Position, true, 0,
                        0.8f, (float)e.Amount, true, 0, e.Subject, 0, 0));
                    return true;

                case SimEventType.BossWindUp:
                    // Each leg of the frenzy sets off again.
                    Add(into, "enemy.charger.rush", e.Position, 1.1f);
                    return true;

                case SimEventType.BossCharged:
                    // Other 0 is the charge setting off, 1 a move coming to its end.
                    Add(into, e.Other == 0 ? "enemy.charger.rush" : "enemy.charger.crash", e.Position, 0.8f);
                    return true;

                case SimEventType.BossDazed:
                    Add(into, "enemy.charger.crash", e.Position, 0.8f);
                    return true;

                case SimEventType.BossStormWallImpact:
                    Add(into, "hazard.static", e.Position, 0.9f);
                    return true;

                case SimEventType.BossStrike:
                    Add(into, "strike.tempest", e.Position, 0.9f);
                    return true;
            }
            return false;
        }

        private void Moment(in SimEvent e, List<CueCall> into)
        {
            switch ((HoundZoneMoment)e.Other)
            {
                case HoundZoneMoment.Opened:
                    Add(into, "warden.attune.storm", e.Position, 0.8f);
                    break;
                case HoundZoneMoment.TomeHit:
                    if (_tomeHit) break;
                    _tomeHit = true;
                    Add(into, "effigy.hit", e.Position, 1.1f);
                    break;
                case HoundZoneMoment.SquallTell:
                    Add(into, "warden.windup.thunder_call", e.Position, 0.9f);
                    break;
                case HoundZoneMoment.SquallStruck:
                    Add(into, "hazard.thunder", e.Position, 1f);
                    break;
                case HoundZoneMoment.TomeDestroyed:
                    Add(into, "effigy.shatter", e.Position, 1f);
                    break;
                case HoundZoneMoment.WaveMarked:
                    Add(into, "warden.windup.arc_lines", e.Position, 1f);
                    break;
                case HoundZoneMoment.TomeBurned:
                    Add(into, "death.ash", e.Position, 1f);
                    break;
                case HoundZoneMoment.WaveLanded:
                    Add(into, "warden.strike.thunder_call", e.Position, 0.9f);
                    break;
            }
        }

        /// <summary>One-shots tied to no source, like the Warden's.</summary>
        private static void Add(List<CueCall> into, string key, Vec2 at, float pitch)
        {
            into.Add(new CueCall(key, at, true, 0, pitch, 0, false, 0, 0, 0, 0));
        }
    }
}
