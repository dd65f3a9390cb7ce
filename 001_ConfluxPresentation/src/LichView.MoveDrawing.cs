/*
 * Draws the lich's move visuals each frame from simulation state: a funnel of spinning ice shards
 * with mist and inward wind, and its fade-out; footprint lanes with a dashed last leg and an
 * arrow; trace fronts that raise spike clusters as they advance; a web strike that queues spikes
 * along cached mark segments and then flashes them; and a ground shadow mesh per pillar. State
 * carries between calls. DrawFunnel stores the funnel root that FunnelFade later pushes shards
 * away from. CacheWeb fills the segment arrays that WebStrike and WebFlash read. WebStrike fills
 * the spike queue that ReleaseQueuedSpikes drains a few at a time. PathPoints fills the _ahead
 * lists that TraceTelegraph turns into polylines.
 */
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Net;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace Conflux.Presentation
{
    public sealed partial class LichView : MonoBehaviour, IBossPresence
    {
        // --- The funnel: ice shards turning around the lich, mist rising through it, and a ring of wind pulled inwards ----------------------------------------

        void DrawFunnel(Vec2 at, float time, float dt, float born, float pullRange)
        {
            // The root is kept in _tornadoLast so that FunnelFade can scatter shards away from
            // where the funnel was last drawn, after the tornado has ended.
            var root = SimSpace.ToWorld(at, 0f);
            _tornadoLast = root;
            for (int i = 0; i < _funnel.Count; i++)
            {
                var shard = _funnel[i];
                if (shard == null) continue;
                // Shards are dealt round-robin onto FunnelStrands arms, and i / FunnelStrands
                // (integer division) is the shard's rank up its arm. Frac is the centre of that
                // rank's band in 0..1. Example: 12 shards on 3 strands gives 4 ranks, and shard 7
                // is arm 1, rank 2, frac (2 + 0.5) / 4 = 0.625.
                int arm = i % FunnelStrands;
                float frac = (i / FunnelStrands + 0.5f) / Mathf.Ceil(_funnel.Count / (float)FunnelStrands);
                // Height climbs from 6% to 96% of FunnelHeight as frac grows, plus a bob of up to
                // 0.18 whose phase differs per shard.
                float height = FunnelHeight * (0.06f + 0.9f * frac) + 0.18f * Mathf.Sin(time * 2.3f + i * 1.7f);
                // The funnel widens from waist to mouth with height, and the clamp keeps bobbing
                // shards within those two radii.
                float radius = Mathf.Lerp(FunnelWaist, FunnelMouth, Mathf.Clamp01(height / FunnelHeight));
                // The arm term spreads the strands evenly, frac * 540 twists each strand one and a
                // half turns from bottom to top, and the spin slows from 560 to 340 degrees a
                // second toward the top.
                float angle = (arm * 360f / FunnelStrands + frac * 540f + time * Mathf.Lerp(560f, 340f, frac)) * Mathf.Deg2Rad;
                var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var tangent = new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                shard.position = root + outward * radius + Vector3.up * height;
                // Points the shard's up axis along its direction of travel, tipped upward.
                shard.rotation = Quaternion.FromToRotation(Vector3.up, (tangent + Vector3.up * 0.55f).normalized);
                // Every fourth shard is larger, and born scales them all so the funnel grows in.
                float size = (i % 4 == 0 ? 1.45f : 1.05f) * Mathf.Lerp(0.8f, 1.15f, frac) * born;
                shard.localScale = new Vector3(size * 0.5f, size, size * 0.5f);
            }

            // Without the particle system only the shards are drawn.
            if (_burst == null) return;
            var emit = default(ParticleSystem.EmitParams);

            // Mist runs at 65 particles a second, with the remainder carried between frames.
            // Example: dt 0.016 adds 1.04, so one particle is emitted and 0.04 carries over.
            _mistCarry += dt * 65f;
            while (_mistCarry >= 1f)
            {
                float height = Random.Range(0.1f, 2.76f);
                // Mist spawns inside the shard ring, at 45% to 80% of the funnel radius for its
                // height.
                float radius = Mathf.Lerp(FunnelWaist, FunnelMouth, height / FunnelHeight) * Random.Range(0.45f, 0.8f);
                float angle = Random.value * Mathf.PI * 2f;
                var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var tangent = new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                emit.position = root + outward * radius + Vector3.up * height;
                // Each mist particle swirls along the tangent while it rises.
                emit.velocity = tangent * Random.Range(0.8f, 1.4f) + Vector3.up * Random.Range(2f, 3.2f);
                emit.startLifetime = Random.Range(0.7f, 0.9f);
                emit.startSize = Random.Range(0.9f, 1.3f);
                _burst.Emit(emit, 1);
                _mistCarry--;
            }

            // The wind: drawn in from the edge of the pull, living just long enough to reach the funnel.
            _swirlCarry += dt * 18f;
            while (_swirlCarry >= 1f)
            {
                float angle = Random.value * Mathf.PI * 2f;
                var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                var tangent = new Vector3(-Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                // Wind spawns at 85% to 100% of pullRange, just above the ground.
                emit.position = root + outward * (pullRange * Random.Range(0.85f, 1f)) + Vector3.up * 0.3f;
                // The velocity points inward, plus a fixed tangential swirl.
                emit.velocity = -outward * Random.Range(2.2f, 3.2f) + tangent * 2.4f + Vector3.up * 0.15f;
                // Lifetime grows linearly with how far pullRange exceeds TornadoRadius. It is zero
                // when the two are equal and 1.3 s when pullRange reaches the fixed upper
                // constant.
                emit.startLifetime = 1.3f * (pullRange - (float)LichSpinMoves.TornadoRadius) / (float)(SimScalar.FromRaw(25769803776L) - LichSpinMoves.TornadoRadius);
                emit.startSize = 0.9f;
                _burst.Emit(emit, 1);
                _swirlCarry--;
            }

            // The chance per frame is dt * 60, so a frame of 1/60 s or longer always sparks
            // glints.
            if (Random.value < dt * 60f)
                Glints(root + Vector3.up * Random.Range(0.5f, FunnelHeight), 3, 1.02f, 2.5f);
        }

        void FunnelFade(float dt)
        {
            // A _tornadoId of 0 means no funnel is left to fade.
            if (_tornadoId == 0) return;

            // An end time of negative infinity counts as fully gone; otherwise the fade lasts 0.4
            // s from the end. Example: 0.2 s after the end, gone is 0.5.
            float gone = float.IsNegativeInfinity(_tornadoEndAt) ? 1f : Mathf.Clamp01((Time.time - _tornadoEndAt) / 0.4f);
            if (gone >= 1f)
            {
                foreach (var shard in _funnel)
                    if (shard != null) shard.gameObject.SetActive(false);
                // Clearing the id makes later calls return at once until a new funnel sets it.
                _tornadoId = 0;
                return;
            }

            foreach (var shard in _funnel)
            {
                if (shard == null) continue;
                // Unless the end is quiet, shards fly outward from the last funnel root at 6 units
                // a second and drift upward.
                if (!_tornadoQuiet)
                {
                    var away = shard.position - _tornadoLast;
                    away.y = 0f;
                    shard.position += (away.normalized * 6f + Vector3.up * 1.5f) * dt;
                }
                // Shrinks each frame by dt * 2.5, or dt * 5 when quiet, and Max keeps the scale
                // from flipping sign on a long frame. Example: dt 0.02 scales by 0.95.
                shard.localScale *= Mathf.Max(0f, 1f - dt * (_tornadoQuiet ? 5f : 2.5f));
            }
        }

        // --- The lanes: footprints along each path, a dashed guide and an arrow on its last leg ----------------------------------------------------------------

        void Footprints(BossState s, float phase)
        {
            // The lanes ease in over the first quarter of phase and are fully shown from phase
            // 0.25 onward.
            float reveal = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(phase * 4f));
            foreach (TracePath path in s.Lich.Paths)
            {
                int count = path.Points.Count;
                if (count < 2) continue;

                // Only the legs before the last are summed, matching the footprint walk below; the
                // last leg gets the dashed guide instead.
                float total = 0f;
                for (int i = 1; i < count - 1; i++)
                    total += (float)Vec2.Distance(path.Points[i - 1], path.Points[i]);

                // The first print sits 0.4 along the path, later ones every FootEvery, alternating
                // sides, with at most 64 prints per path.
                int steps = 0;
                float walked = 0f, next = 0.4f;
                int side = 1;
                for (int i = 1; i < count - 1 && steps < 64; i++)
                {
                    var from = path.Points[i - 1];
                    var to = path.Points[i];
                    float length = (float)Vec2.Distance(from, to);
                    // Skipping near-zero legs avoids dividing by their length.
                    if (length < 0.0001f) continue;
                    var along = (to - from) * SimScalar.FromSingle(1f / length);
                    var across = new Vec2(-along.Y, along.X);
                    // Places every print that falls within this leg. Because next and walked both
                    // run along the whole path, the spacing carries across leg joints.
                    while (next <= walked + length && steps < 64)
                    {
                        var step = from + along * SimScalar.FromSingle(next - walked) + across * SimScalar.FromSingle(FootStride * side);
                        var colour = LichLook.Footprint;
                        // Prints fade from 35% alpha at the path start to full alpha at the end of
                        // the walked legs.
                        colour.a *= Mathf.Lerp(0.35f, 1f, total > 0f ? next / total : 1f);
                        // Each print is a short lane 0.24 long, centred on the step.
                        var print = BossTelegraphs.Lane(step - along * SimScalar.FromSingle(0.12f), step + along * SimScalar.FromSingle(0.12f), 0.13f);
                        _guide.Paint(in print, colour, 0f, reveal, false);
                        next += FootEvery;
                        steps++;
                        side = -side;
                    }
                    walked += length;
                }

                var tail = path.Points[count - 2];
                var head = path.Points[count - 1];
                float reach = (float)Vec2.Distance(tail, head);
                // A last leg shorter than 0.3 gets no dashes or arrow.
                if (reach < 0.3f) continue;
                var dir = (head - tail) * SimScalar.FromSingle(1f / reach);
                // Dashes are 0.5 long every 0.9, starting 0.35 in and stopping 0.9 short of the
                // head, which leaves room for the arrow. Example: reach 3 gives dashes from 0.35
                // to 0.85 and from 1.25 to 1.75, then stops because 2.15 is not below 2.1.
                for (float d = 0.35f; d < reach - 0.9f; d += 0.9f)
                {
                    var dash = BossTelegraphs.Lane(tail + dir * SimScalar.FromSingle(d), tail + dir * SimScalar.FromSingle(Mathf.Min(d + 0.5f, reach - 0.9f)), 0.1f);
                    _guide.Paint(in dash, LichLook.Guide, 0f, reveal, false);
                }
                Arrowhead(head, dir, 1.1f, 0.7f, LichLook.Guide, reveal);
            }
        }

        // --- The trace: each path's front breaks the ice ahead of it ----------------------------------------------------------------------------------------------

        void Waves(SimWorld world, BossState s, StateId id, float alpha, float dt)
        {
            // Outside the active trace state no path is recorded, so the cleanup at the end drops
            // every front.
            _frontSeen.Clear();
            if (id == new StateId(AiAttack.RimeTrace, AiStage.Active))
            {
                foreach (TracePath path in s.Lich.Paths)
                {
                    _frontSeen.Add(path.SourceId);
                    if (!_fronts.TryGetValue(path.SourceId, out var front))
                    {
                        // If the state began this very tick, Prev starts at 0 so the front grows
                        // from the path start. Spiked starts below zero, so the first cluster
                        // lands at -0.275 + WaveSpikeEvery.
                        front = new Front
                        {
                            Tick = world.Tick,
                            Prev = s.Ai.StateStartTick == world.Tick ? 0f : (float)path.Front,
                            Cur = (float)path.Front,
                            Spiked = -0.275f
                        };
                        _fronts[path.SourceId] = front;
                    }
                    else if (world.Tick != front.Tick)
                    {
                        // Cur shifts into Prev only when exactly one tick has passed; after
                        // skipped ticks Prev snaps to the current front so nothing interpolates
                        // across the gap.
                        front.Prev = world.Tick == front.Tick + 1 ? front.Cur : (float)path.Front;
                        front.Cur = (float)path.Front;
                        front.Tick = world.Tick;
                    }

                    // When this loop owns the simulation, the front is blended between ticks by
                    // alpha; otherwise the loop's own interpolation is used, keyed by source id,
                    // with the front packed into X.
                    float shown = _loop.OwnsSimulation
                        ? front.Prev + (front.Cur - front.Prev) * alpha
                        : (float)_loop.Interpolated(path.SourceId, new Vec2(path.Front, (SimScalar)0)).X;
                    float length = (float)LichTrace.PathLength(path);
                    // Spikes run TraceLead ahead of the shown front, capped at the path length.
                    float lead = Mathf.Min(length, shown + TraceLead);

                    // At most 14 clusters per path per frame. If the budget runs out, the line
                    // after the loop moves Spiked up so the backlog is dropped rather than spawned
                    // over later frames.
                    int budget = 14;
                    while (front.Spiked + WaveSpikeEvery <= lead && budget-- > 0)
                    {
                        front.Spiked += WaveSpikeEvery;
                        var at = LichTrace.PointAt(path, SimScalar.FromSingle(front.Spiked));
                        var ahead = LichTrace.PointAt(path, SimScalar.FromSingle(Mathf.Min(length, front.Spiked + 0.2f)));
                        // When the two sample points nearly coincide (squared distance under a
                        // small fixed threshold), +X is used instead of normalizing a near-zero
                        // vector.
                        var dir = (ahead - at).LengthSquared > SimScalar.FromRaw(42L)
                            ? (ahead - at).Normalized()
                            : new Vec2(SimScalar.FromSingle(1f), SimScalar.FromSingle(0f));
                        // The station count is incremented first, and it picks the flank pattern
                        // in TraceCluster.
                        TraceCluster(at, dir, ++front.Stations);
                    }
                    if (front.Spiked + WaveSpikeEvery <= lead) front.Spiked = lead - WaveSpikeEvery;

                    // Sparks and mist appear at the tip only until the front reaches the path end.
                    if (shown < length - 0.05f)
                    {
                        var tip = LichTrace.PointAt(path, SimScalar.FromSingle(shown));
                        if (Random.value < dt * 30f) Glints(SimSpace.ToWorld(tip, 0.4f), 4, 0.4f, 3f);
                        if (Random.value < dt * 12f) Mist(SimSpace.ToWorld(tip, 0.2f), 2, 0.4f, 0.8f);
                    }
                }
            }

            // Keys are gathered first, because removing entries from a dictionary while
            // enumerating its keys throws.
            _frontGone.Clear();
            foreach (int key in _fronts.Keys)
                if (!_frontSeen.Contains(key)) _frontGone.Add(key);
            foreach (int key in _frontGone)
                _fronts.Remove(key);
        }

        void TraceCluster(Vec2 p, Vec2 dir, int station)
        {
            var across = new Vec2(-dir.Y, dir.X);
            var forward = SimSpace.ToWorld(dir, 0f);
            float life = Random.Range(0.5f, 0.65f);
            // The main spike gets a small sideways jitter and leans slightly forward along the
            // path.
            AddSpike(p + across * SimScalar.FromSingle(Random.Range(-0.06f, 0.06f)), Random.Range(1.3f, 1.7f), forward * 0.28f + Vector3.up, life, false, true, TraceRiseSeconds * Random.Range(0.92f, 1.08f), 1.5f, 0.15f);

            // Smaller flanking spikes, alternating sides from one station to the next.
            int side = station % 2 == 0 ? 1 : -1;
            // Every third station gets two flankers. Side flips after each one, so a pair
            // straddles the path. Example: station 6 starts on side +1, then places a flanker on
            // side -1.
            int flankers = station % 3 == 0 ? 2 : 1;
            for (int i = 0; i < flankers; i++, side = -side)
            {
                var at = p + across * SimScalar.FromSingle(side * Random.Range(0.19f, 0.27f)) + dir * SimScalar.FromSingle(Random.Range(-0.18f, 0.12f));
                AddSpike(at, Random.Range(0.6f, 0.95f), forward * 0.5f + Vector3.up, life + Random.Range(-0.08f, 0.05f), false, true, TraceRiseSeconds * Random.Range(0.8f, 1f), 0.7f, 0.1f);
            }

            var world = SimSpace.ToWorld(p, 0.12f);
            Glints(world, 4, 0.2f, 2.4f);
            if (Random.value < 0.4f) Mist(world, 1, 0.2f, 0.6f);
        }

        void TraceTelegraph(BossState s, List<BossTelegraphs.Shape> into)
        {
            // Half the trace width.
            float width = (float)(Tuning.LichTraceWidth * SimScalar.Half);
            int slot = 0;
            foreach (TracePath path in s.Lich.Paths)
            {
                PathPoints(path);
                float length = (float)LichTrace.PathLength(path);
                // Points are split into chunks of up to 32. The start steps by 31, so each chunk
                // shares its first point with the previous chunk's last and the lines join.
                // Example: 70 points start chunks at 0, 31 and 62.
                for (int first = 0; first < _ahead.Count - 1; first += 31)
                {
                    while (_tracePoly.Count <= slot) _tracePoly.Add(new Vector4[32]);
                    into.Add(BossTelegraphs.Polyline(_ahead, _aheadAt, first, width, 0f, length, _tracePoly[slot++]));
                }
            }
        }

        // The path's points with those that lie on a straight run dropped, each with its distance along the path.
        void PathPoints(TracePath path)
        {
            _ahead.Clear();
            _aheadAt.Clear();
            _dropped.Clear();
            // The first point comes from PointAt at 0, not from Points[0].
            _ahead.Add(LichTrace.PointAt(path, SimScalar.FromSingle(0f)));
            _aheadAt.Add(0f);

            float walked = 0f;
            for (int i = 1; i < path.Points.Count; i++)
            {
                walked += (float)Vec2.Distance(path.Points[i - 1], path.Points[i]);
                // Points that still sit at zero distance duplicate the start and are skipped.
                if (walked <= 0.001f) continue;

                var point = path.Points[i];
                if (_ahead.Count >= 2)
                {
                    var before = _ahead[_ahead.Count - 2];
                    var last = _ahead[_ahead.Count - 1];
                    // A new point extends the current straight run only if the last kept point and
                    // every point dropped since the last corner lie within a small fixed distance
                    // of the segment from the point before to the new point. Checking the dropped
                    // points too stops a gentle curve from being flattened bit by bit.
                    bool straight = Vec2.Distance(last, Geometry.ClosestPointOnSegment(before, point, last)) < SimScalar.FromRaw(128849016L);
                    for (int j = 0; j < _dropped.Count && straight; j++)
                        straight = Vec2.Distance(_dropped[j], Geometry.ClosestPointOnSegment(before, point, _dropped[j])) < SimScalar.FromRaw(128849016L);

                    if (straight)
                    {
                        _dropped.Add(last);
                        // On a straight run, the last kept point is replaced by the new one and
                        // its distance along the path is updated.
                        _ahead[_ahead.Count - 1] = point;
                        _aheadAt[_aheadAt.Count - 1] = walked;
                    }
                    else
                    {
                        // A corner starts a new run, so the dropped points no longer constrain it.
                        _dropped.Clear();
                        _ahead.Add(point);
                        _aheadAt.Add(walked);
                    }
                }
                else
                {
                    _ahead.Add(point);
                    _aheadAt.Add(walked);
                }
            }
        }

        // --- The web: the warning's marks are cached as segments, and the strike erupts spikes along them -----------------------------------------------------

        void CacheWeb(BossState s)
        {
            // Caches once per state start. The _webLines check makes it retry if an earlier
            // attempt found no marks.
            if (s.Ai.StateStartTick == _webStartSeen && _webLines > 0) return;
            _webStartSeen = s.Ai.StateStartTick;
            _webLines = 0;
            // Marks are read as pairs of endpoints; an odd trailing mark is ignored, and the count
            // is capped at the array size.
            for (int i = 0; i + 1 < s.Marks.Count && _webLines < _webFrom.Length; i += 2)
            {
                _webFrom[_webLines] = s.Marks[i];
                _webTo[_webLines] = s.Marks[i + 1];
                _webLines++;
            }
        }

        void WebStrike()
        {
            var boss = _loop?.World.Boss;
            // Caches on demand if the warning's marks were never stored.
            if (_webLines == 0 && boss != null) CacheWeb(boss);
            if (_webLines == 0) return;

            // Setting this time starts WebFlash.
            _webStruckAt = Time.time;
            var impact = _fx != null ? _fx.ImpactOf(Element.Frost, EffectLook.ElementView.Heavy) : null;
            float halfWidth = (float)(Tuning.LichWebWidth * SimScalar.Half);

            float total = 0f;
            for (int i = 0; i < _webLines; i++)
                total += (float)Vec2.Distance(_webFrom[i], _webTo[i]);
            // Spacing is at least WebSpikeEvery and widens so the total over all lines fits
            // WebSpikes. Example: 40 units of lines with WebSpikes 20 gives spacing 2, unless
            // WebSpikeEvery is larger.
            float spacing = Mathf.Max(WebSpikeEvery, total / WebSpikes);

            int spikes = 0;
            for (int line = 0; line < _webLines; line++)
            {
                var from = _webFrom[line];
                var to = _webTo[line];
                float length = (float)Vec2.Distance(from, to);
                if (length < 0.001f) continue;
                var along = (to - from) * SimScalar.FromSingle(1f / length);
                var across = new Vec2(-along.Y, along.X);

                // Spikes alternate sides of the line; the middle erupts first, the ends last.
                int n = 0;
                // The spike count is shared across lines, so once the budget is spent, later lines
                // get none.
                for (float d = spacing * 0.5f; d < length && spikes < WebSpikes; d += spacing, spikes++, n++)
                {
                    float offset = (n % 2 == 0 ? 1f : -1f) * Random.Range(0.06f, 0.3f);
                    // Each spike leans toward its own side, more steeply the farther it sits from
                    // the line.
                    var lean = SimSpace.ToWorld(across * SimScalar.FromSingle(Mathf.Sign(offset)), 0f) * Mathf.Lerp(0.15f, 0.5f, Mathf.Abs(offset) / 0.3f) + Vector3.up;
                    // Delay grows with distance from the line's midpoint, up to WebEruptSeconds at
                    // the ends. Example: on a line of length 10, a spike at d = 1 waits 4/5 of
                    // WebEruptSeconds.
                    float due = Time.time + WebEruptSeconds * Mathf.Abs(d - length * 0.5f) / Mathf.Max(length * 0.5f, 0.001f);
                    _spikeQueue.Add(new QueuedSpike
                    {
                        At = from + along * SimScalar.FromSingle(d + Random.Range(-0.15f, 0.15f) * spacing) + across * SimScalar.FromSingle(offset),
                        Height = Random.Range(1.5f, 2.1f),
                        Lean = lean,
                        Life = Random.Range(0.55f, 0.7f),
                        Due = due,
                        Rooted = true
                    });
                }

                // Effects fire at the quarter, half and three-quarter points: mist at the
                // quarters, and the impact prefab at the midpoint, held by _attackVfx.
                for (int q = 1; q <= 3; q++)
                {
                    var point = from + along * SimScalar.FromSingle(length * q / 4f);
                    Glints(SimSpace.ToWorld(point, 0.5f), 18, halfWidth, 5f);
                    if (q != 2) Mist(SimSpace.ToWorld(point, 0.2f), 4, halfWidth, 1.6f);
                    if (q == 2 && impact != null)
                    {
                        var effect = Instantiate(impact, SimSpace.ToWorld(point, 0.3f), Quaternion.identity);
                        _attackVfx.Own(effect.gameObject);
                        WardenStrikes.ScaleParticles(effect.gameObject, 1.1f);
                    }
                }
            }
        }

        void ReleaseQueuedSpikes()
        {
            int released = 0;
            int i = 0;
            // Scans the queue in order, skipping spikes not yet due. A released spike is removed
            // in place, so i is not advanced. At most SpikesPerFrame spikes rise per frame, and
            // the rest wait for later frames.
            while (i < _spikeQueue.Count && released < SpikesPerFrame)
            {
                var spike = _spikeQueue[i];
                if (spike.Due > Time.time)
                {
                    i++;
                    continue;
                }
                if (spike.Rooted)
                    AddSpike(spike.At, spike.Height, spike.Lean, spike.Life, false, true, StrikeRiseSeconds, StrikeSpikeWidth, StrikeSpikeFlash);
                else
                    AddSpike(spike.At, spike.Height, spike.Lean, spike.Life, false, false, WallRiseSeconds, 0.55f, 0f);
                _spikeQueue.RemoveAt(i);
                released++;
            }
        }

        void WebFlash()
        {
            if (float.IsNegativeInfinity(_webStruckAt)) return;
            // t runs from 0 to 1 over WebFlashSeconds; at 1 the marker is reset so later calls
            // return at once.
            float t = (Time.time - _webStruckAt) / WebFlashSeconds;
            if (t >= 1f)
            {
                _webStruckAt = float.NegativeInfinity;
                return;
            }
            var boss = _loop.World.Boss;
            if (boss == null) return;

            var colour = LichLook.StrikeFlash(t);
            for (int i = 0; i < _webLines; i++)
            {
                // Each lane is clipped to the arena circle around the boss seat.
                var lane = BossTelegraphs.LaneClip(_webFrom[i], _webTo[i], (float)(Tuning.LichWebWidth * SimScalar.Half), boss.Seat, (float)Tuning.BossArenaRadius);
                _guide.Paint(in lane, colour, 0.6f * (1f - t), Mathf.Pow(1f - t, 1.3f), true);
            }
        }

        // --- The winter shadows: one mesh per pillar, rebuilt only when the light or the seat moves ------------------------------------------------------------

        void WinterShadows(Vec2[] pillars, Vec2 light, float strength)
        {
            // With no pillars, no strength or no parent, every shadow is hidden.
            if (pillars == null || strength <= 0.001f || _shapes == null)
            {
                foreach (var shadow in _shadows)
                    if (shadow != null) shadow.enabled = false;
                return;
            }

            // The material is built once, on first use. If the shader is missing, nothing is drawn
            // and the next call tries again.
            if (_shadowMaterial == null)
            {
                var shader = Shader.Find("Conflux/ParticleTex");
                if (shader == null) return;
                _shadowMaterial = new Material(shader)
                {
                    name = "LichWinterShadow (run time)",
                    hideFlags = HideFlags.DontSave,
                    renderQueue = 2995
                };
                _shadowMaterial.SetTexture("_MainTex", Texture2D.whiteTexture);
                _shadowMaterial.SetFloat("_Intensity", 1f);
                _shadowMaterial.SetFloat("_Core", 0f);
                _shadowMaterial.SetFloat("_SoftFade", 0f);
                _shadowMaterial.SetFloat("_Alpha", 1f);
                _shadowMaterial.SetFloat("_NovaClear", 0f);
                _shadowMaterial.SetFloat("_SrcBlend", 1f);
                _shadowMaterial.SetFloat("_DstBlend", 10f);
            }

            var seat = _loop.World.Boss != null ? _loop.World.Boss.Seat : Vec2.Zero;
            // Compares against the last call's light and seat; the first call compares against the
            // fields' default values.
            bool moved = light.X != _shadowLight.X || light.Y != _shadowLight.Y || seat.X != _shadowSeat.X || seat.Y != _shadowSeat.Y;
            _shadowLight = light;
            _shadowSeat = seat;

            // Only as many shadows as both arrays allow are drawn; extra pillars get none.
            for (int i = 0; i < _shadows.Length && i < pillars.Length; i++)
            {
                // Each shadow is created on first use and built at once; after that it is rebuilt
                // only when the light or the seat moved.
                if (_shadows[i] == null)
                {
                    var go = new GameObject("LichWinterShadow");
                    go.transform.SetParent(_shapes, false);
                    _shadowMeshes[i] = new Mesh { name = "LichWinterShadow" };
                    go.AddComponent<MeshFilter>().sharedMesh = _shadowMeshes[i];
                    _shadows[i] = go.AddComponent<MeshRenderer>();
                    _shadows[i].sharedMaterial = _shadowMaterial;
                    _shadows[i].shadowCastingMode = ShadowCastingMode.Off;
                    _shadows[i].receiveShadows = false;
                    BuildShadow(_shadowMeshes[i], _shadows[i].transform, pillars[i], light);
                }
                else if (moved)
                {
                    BuildShadow(_shadowMeshes[i], _shadows[i].transform, pillars[i], light);
                }
                _shadows[i].enabled = true;
            }

            // Strength reaches the screen through the alpha of this shared material colour, so it
            // applies to every shadow alike.
            _shadowMaterial.SetColor(ShadowColourId, new Color(1f, 1f, 1f, Mathf.Clamp01(strength)));
        }

        static void BuildShadow(Mesh mesh, Transform at, Vec2 pillar, Vec2 light)
        {
            // Along points from the light through the pillar, so the shadow stretches away from
            // the light.
            var along = (pillar - light).Normalized();
            var across = new Vec2(-along.Y, along.X);
            // Vertices are stored relative to this origin, which sits just above the ground.
            var origin = SimSpace.ToWorld(pillar, 0.015f);
            at.position = origin;
            at.rotation = Quaternion.identity;
            at.localScale = Vector3.one;

            var colour = LichLook.WinterShadow;
            Color32 Tint(float alpha) => new Color(colour.r, colour.g, colour.b, colour.a * Mathf.Clamp01(alpha));

            var vertices = new List<Vector3>();
            var colours = new List<Color32>();
            var triangles = new List<int>();

            // The shadow's grid, stretched away from the light.
            float[] alongStations = LichLook.ShadowAlongStations;
            float[] acrossStations = LichLook.ShadowAcrossStations;
            // The grid is laid out with along as the outer loop, so the vertex at along station u
            // and across station v has index u * acrossStations.Length + v.
            foreach (float a in alongStations)
                foreach (float c in acrossStations)
                {
                    vertices.Add(SimSpace.ToWorld(pillar + along * SimScalar.FromSingle(a) + across * SimScalar.FromSingle(c), 0.015f) - origin);
                    colours.Add(Tint(LichLook.ShadowAlpha(a, c)));
                }
            for (int u = 0; u + 1 < alongStations.Length; u++)
                for (int v = 0; v + 1 < acrossStations.Length; v++)
                {
                    // Each cell becomes two triangles. Example: with 4 across stations, cell (1,
                    // 2) uses vertices 6, 7, 10 and 11.
                    int i0 = u * acrossStations.Length + v;
                    int i1 = i0 + 1;
                    int i2 = i0 + acrossStations.Length;
                    int i3 = i2 + 1;
                    triangles.Add(i0);
                    triangles.Add(i2);
                    triangles.Add(i1);
                    triangles.Add(i1);
                    triangles.Add(i2);
                    triangles.Add(i3);
                }

            // The half of the pillar's octagonal footprint that faces away from the light, laid just above the grid.
            var cap = new List<Vec2>();
            // Dividing by cos(22.5°) puts the corners far enough out that the flat sides sit
            // GravePillarHalf from the centre; the 22.5° start puts flat sides, not corners, on
            // the axes.
            float corner = (float)Tuning.GravePillarHalf / Mathf.Cos(Mathf.PI / 8f);
            var octagon = new Vec2[8];
            for (int i = 0; i < 8; i++)
            {
                float angle = (22.5f + 45f * i) * Mathf.Deg2Rad;
                octagon[i] = new Vec2(SimScalar.FromSingle(Mathf.Cos(angle)), SimScalar.FromSingle(Mathf.Sin(angle))) * SimScalar.FromSingle(corner);
            }
            // Clips the octagon to the half away from the light. Corners with a non-negative dot
            // product are kept, and each edge whose ends lie on opposite sides adds its crossing
            // point.
            for (int i = 0; i < 8; i++)
            {
                var p0 = octagon[i];
                var p1 = octagon[(i + 1) % 8];
                float d0 = (float)Vec2.Dot(p0, along);
                float d1 = (float)Vec2.Dot(p1, along);
                if (d0 >= 0f) cap.Add(p0);
                if ((d0 >= 0f) != (d1 >= 0f)) cap.Add(p0 + (p1 - p0) * SimScalar.FromSingle(d0 / (d0 - d1)));
            }

            // The cap is a triangle fan from its centroid, at height 0.017 against the grid's
            // 0.015 so it draws above the grid.
            if (cap.Count >= 3)
            {
                int centre = vertices.Count;
                var mid = Vec2.Zero;
                foreach (var p in cap) mid += p;
                mid *= SimScalar.FromSingle(1f / cap.Count);
                vertices.Add(SimSpace.ToWorld(pillar + mid, 0.017f) - origin);
                colours.Add(Tint(0.9f));
                foreach (var p in cap)
                {
                    vertices.Add(SimSpace.ToWorld(pillar + p, 0.017f) - origin);
                    colours.Add(Tint(0.9f));
                }
                for (int i = 0; i < cap.Count; i++)
                {
                    triangles.Add(centre);
                    triangles.Add(centre + 1 + i);
                    triangles.Add(centre + 1 + (i + 1) % cap.Count);
                }
            }

            // Clearing first drops the old triangles before the new vertex list is set.
            mesh.Clear();
            mesh.SetVertices(vertices);
            mesh.SetColors(colours);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
        }
    }
}
