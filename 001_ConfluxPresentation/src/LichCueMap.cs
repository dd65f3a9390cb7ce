using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Presentation
{
    /// The Rime Lich's moments, tells, blinks and death, rung from the frost the Warden's and the
    /// spells' clips already carry. Only the lich's own events are taken; its chain's whine is a
    /// loop the LoopTracker holds.
    internal sealed class LichCueMap
    {
        /// <summary>Ids of the liches seen. Reset drops them.</summary>
        private readonly HashSet<int> _liches = new HashSet<int>();

        /// <summary>Liches that died in this frame's events, rebuilt by BeginFrame.</summary>
        private readonly HashSet<int> _deadLiches = new HashSet<int>();

        public void Reset()
        {
            _liches.Clear();
            _deadLiches.Clear();
        }

        /// <summary>Notes the lich and which liches this frame's events end (a phase of -1 is the
        /// boss's death).</summary>
        public void BeginFrame(IReadOnlyList<SimEvent> events, SimWorld world)
        {
            Note(world);
            _deadLiches.Clear();
            for (var i = 0; i < events.Count; i++)
            {
                var e = events[i];
                if (e.Type == SimEventType.BossPhaseChanged && e.Other < 0 && _liches.Contains(e.Subject))
                    _deadLiches.Add(e.Subject);
            }
        }

        private void Note(SimWorld world)
        {
            var boss = world?.Boss;
            if (boss != null && boss.Kind == EnemyKind.CatacombBoss)
                _liches.Add(boss.EnemyId);
        }

        /// <summary>
        /// True when the event is the lich's and this map has voiced it. A tell is voiced but
        /// left to the other handlers too.
        /// </summary>
        public bool For(in SimEvent e, SimWorld world, List<CueCall> into)
        {
            Note(world);
            if (!_liches.Contains(e.Subject)) return false;
            switch (e.Type)
            {
                case SimEventType.LichMoment:
                    Moment(in e, into);
                    return true;

                case SimEventType.TelegraphStarted:
                    // The frost gathers through the tell and peaks at its end.
                    into.Add(new CueCall("warden.windup.glacial_ring", e.Position, true, 0,
                        0.8f, (float)e.Amount, true, 0, e.Subject, 0, 0));
                    return false;

                case SimEventType.BossBlinked:
                    // Other 1 is the lich leaving for where it will stand, 2 its arrival.
                    Add(into, e.Other == 1 ? "warden.sink" : "warden.emerge", e.Position, 0.6f);
                    return true;

                case SimEventType.BossPhaseChanged:
                    if (e.Other >= 0) return false;
                    Add(into, "warden.death", e.Position, 0.5f);
                    Add(into, "death.shatter", e.Position, 0.8f, 0.3f);
                    return true;

                case SimEventType.EnemyDied:
                    // The death above is the lich's voice; its body's crumble stays silent.
                    return _deadLiches.Contains(e.Subject);
            }
            return false;
        }

        private static void Moment(in SimEvent e, List<CueCall> into)
        {
            switch ((LichMoment)e.Other)
            {
                case LichMoment.SpiralStarted:
                    Add(into, "cast.frost_nova", e.Position, 0.7f);
                    break;
                case LichMoment.TornadoSpawned:
                    Add(into, "cast.glacial_field", e.Position, 0.8f);
                    break;
                case LichMoment.TornadoEnded:
                    Add(into, "effigy.melt", e.Position, 0.9f);
                    break;
                case LichMoment.TraceStarted:
                    Add(into, "cast.ice_lance", e.Position, 0.75f);
                    break;
                case LichMoment.WebStruck:
                    Add(into, "hit.area.frost", e.Position, 0.9f);
                    break;
                case LichMoment.WallsRaised:
                    Add(into, "warden.wall.ring", e.Position, 0.85f);
                    break;
                case LichMoment.WallsBurst:
                    Add(into, "freeze.burst", e.Position, 0.8f);
                    Add(into, "warden.wall.ring_area", e.Position, 0.8f);
                    break;
                case LichMoment.Shattered:
                    Add(into, "freeze.crash", e.Position, 0.8f);
                    Add(into, "death.shatter", e.Position, 0.9f, 0.1f);
                    break;
                case LichMoment.StandStarted:
                    Add(into, "warden.attune.frost", e.Position, 0.6f);
                    break;
                case LichMoment.StandFailed:
                    Add(into, "warden.stagger.break", e.Position, 0.7f);
                    break;
                case LichMoment.ChainLaunched:
                    Add(into, "cast.ice_lance", e.Position, 1.2f);
                    break;
                case LichMoment.ChainJumped:
                    Add(into, "strike.arc", e.Position, 0.8f);
                    break;
                case LichMoment.ChainEnded:
                    Add(into, "effigy.shatter", e.Position, 0.9f);
                    break;
                case LichMoment.ChainHit:
                    Add(into, "impact.frost", e.Position, 0.8f);
                    break;
            }
        }

        /// <summary>One-shots tied to no source, like the Warden's.</summary>
        private static void Add(List<CueCall> into, string key, Vec2 at, float pitch, float delay = 0)
        {
            into.Add(new CueCall(key, at, true, 0, pitch, delay, false, 0, 0, 0, 0));
        }
    }
}
