/*
 * Turns simulation positions and timings into Storm Hound lightning visuals, converting each sim
 * point through SimSpace.ToWorld before placing anything. The constructor picks a shared or
 * self-owned cast-spark emitter and ground-mark emitter, and builds one reusable motion bolt.
 * One-shot calls (Physical, Landing, WallImpact, SkyBolt, Lance, Tail) spawn objects under the
 * parent, add them to _transient and animate them through WardenEffect.Run callbacks. StepBeam,
 * Wake and Motion are meant to be called each frame: they keep pooled objects alive and re-jag
 * them on their own timers. Clear hides the pooled pieces and releases everything in _transient,
 * and Prune drops list entries whose objects were already destroyed.
 */
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using static Conflux.Sim.Tuning;

namespace Conflux.Presentation
{
    /// <summary>
    /// The Storm Hound's lightning effects: the mouth charge before a release, the Storm Step
    /// beam, contact slashes, the landing strike, wall breaks, the Thunderlance with its ground
    /// crack, the tail sweep, the charged-ground wake and the motion trail.
    /// It draws what the simulation decides; it never authors the hit.
    /// </summary>
    public sealed class HoundStormEffects
    {
        /// <summary>
        /// Every host and instantiated effect in this class is parented under this transform.
        /// </summary>
        readonly Transform _parent;
        readonly EffectLibrary _fx;
        readonly CastBursts _casts;
        readonly GroundMarks _marks;
        /// <summary>
        /// True only when the constructor instantiated its own copy; Clear wipes particles only in
        /// that case, so an emitter shared with other users is left alone.
        /// </summary>
        readonly bool _ownsCasts;
        readonly bool _ownsMarks;
        /// <summary>
        /// Built only when ArcMaterial exists; Motion tests _motionHost before touching it.
        /// </summary>
        readonly BoltLines _motion;
        readonly GameObject _motionHost;
        /// <summary>
        /// Everything spawned by a one-shot call or by Host; Clear releases each entry, and Prune
        /// drops entries Unity has already destroyed.
        /// </summary>
        readonly List<GameObject> _transient = new();

        /// <summary>
        /// A null effects library returns early, leaving every handle null so most methods return
        /// at once. A passed-in shared emitter wins over instantiating one from the library.
        /// </summary>
        public HoundStormEffects(Transform parent, EffectLibrary effects,
            CastBursts sharedCasts = null, GroundMarks sharedMarks = null)
        {
            _parent = parent;
            _fx = effects;
            if (_fx == null) return;
            if (sharedCasts != null) _casts = sharedCasts;
            else if (_fx.CastBursts != null)
            {
                _casts = Object.Instantiate(_fx.CastBursts, _parent);
                _casts.name = "Hound shared cast sparks";
                _ownsCasts = true;
            }

            if (sharedMarks != null) _marks = sharedMarks;
            else if (_fx.GroundMarks != null)
            {
                _marks = Object.Instantiate(_fx.GroundMarks, _parent);
                _marks.name = "Hound shared char marks";
                _ownsMarks = true;
            }

            if (_fx.ArcMaterial != null)
            {
                _motionHost = new GameObject("Hound motion sparks");
                _motionHost.transform.SetParent(_parent, false);
                _motion = new BoltLines(_motionHost.transform, _fx.ArcMaterial,
                    _fx.ArcHalo, 17, 1, 5);
            }
        }

        /// <summary>
        /// Strength above 0.7 picks the heavy weight; the last argument rises with strength, e.g.
        /// 0.5 gives 0.6 and 1 gives 0.8. Does nothing when no cast emitter was resolved.
        /// </summary>
        public void Charge(Vector3 at, float strength)
        {
            if (_casts != null)
                _casts.Play(at, Lightning.Glow, strength > 0.7f ? CastWeight.Heavy : CastWeight.Light,
                    0.4f + 0.4f * strength);
        }

        /// <summary>The Storm Step mouth charge: the shared Thunder Lance view with only its "Hand"
        /// child active, parented to the hound and returned hidden.</summary>
        public GameObject ChargeOrb()
        {
            // Returns null when there is no library or no Lance view, so callers must check.
            EffectView view = _fx != null ? _fx.ElementalView(Element.Storm, EffectLook.ElementView.Lance) : null;
            if (view == null) return null;
            GameObject orb = WardenStrikes.Inert(view, Vector3.zero, Quaternion.identity);
            orb.name = "Mane charge - shared Thunderlance gather";
            // With worldPositionStays false the identity pose becomes local, so the orb starts on
            // the parent's origin.
            orb.transform.SetParent(_parent, false);  // parent-relative: travels with the body
            // Only the Hand stays; every other child of the view is switched off.
            foreach (Transform child in orb.transform)
                child.gameObject.SetActive(child.name == "Hand");
            orb.transform.localScale = Vector3.one * 0.7f;
            // Returned inactive; StepBeam shows and hides it itself.
            orb.SetActive(false);
            return orb;
        }

        /// <summary>
        /// Created lazily on the first gathering or live frame and then reused; Clear only hides
        /// them.
        /// </summary>
        GameObject _stepHost, _stepMouth;
        BoltLines _stepBeam, _stepThread;
        LineRenderer[] _stepLines;
        ParticleSystem[] _stepParticles;
        readonly List<WakePiece> _wakePieces = new();
        /// <summary>
        /// Negative infinity makes the first live frame jag at once.
        /// </summary>
        float _nextStepJag = float.NegativeInfinity;

        /// <summary>The whole Storm Step: the mouth charge while gathering, then a crackling beam from
        /// mouth to tip, kept inside the lane from the origin and within the arena radius.</summary>
        public void StepBeam(Vector3 mouth, Vector3 tip, Vec2 seat, Vec2 origin, float time, bool gathering, bool live, float charge)
        {
            // Order per call: create or update the mouth orb, stop there unless live, then lay the
            // beam and clamp its points into the lane and arena.
            if (_fx == null || _fx.ArcMaterial == null) return;
            if ((gathering || live) && _stepMouth == null)
            {
                _stepMouth = ChargeOrb();
                if (_stepMouth != null)
                {
                    _stepMouth.name = "Hound Storm Step mouth charge";
                    // Cached once, inactive children included, and switched to looping so the
                    // charge keeps emitting for as long as it is shown.
                    _stepParticles = _stepMouth.GetComponentsInChildren<ParticleSystem>(true);
                    foreach (ParticleSystem ps in _stepParticles) { var m = ps.main; m.loop = true; }
                }
            }
            if (_stepMouth != null)
            {
                bool show = gathering || live;
                // Only true on the hidden-to-shown frame, so Play restarts the particles once per
                // showing rather than every frame.
                bool begin = show && !_stepMouth.activeSelf;
                _stepMouth.SetActive(show);
                _stepMouth.transform.position = mouth;
                // While gathering the orb grows with charge: 0 gives 0.2, 0.5 gives 0.425, 1 gives
                // 0.65; once live it holds at 0.4.
                _stepMouth.transform.localScale = Vector3.one * (live ? 0.4f : Mathf.Lerp(0.2f, 0.65f, charge));
                if (begin) foreach (ParticleSystem ps in _stepParticles) ps.Play(true);
                if (!show) foreach (ParticleSystem ps in _stepParticles) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            if (!live)
            {
                if (_stepHost != null) _stepHost.SetActive(false);
                _nextStepJag = float.NegativeInfinity;  // the next beat re-jags at once
                return;
            }
            if (_stepHost == null)
            {
                _stepHost = new GameObject("Hound Storm Step sweeping beam");
                _stepHost.transform.SetParent(_parent, false);
                _stepBeam = new BoltLines(_stepHost.transform, _fx.ArcMaterial, _fx.ArcHalo, 33, 3, 9);
                _stepThread = new BoltLines(_stepHost.transform, _fx.ArcMaterial, null, 33, 0, 5);
                // Read after both bolts exist, so the clamp loop below covers every line of the
                // beam and the thread.
                _stepLines = _stepHost.GetComponentsInChildren<LineRenderer>(true);
            }
            _stepHost.SetActive(true);
            // Re-jags when the scheduled time arrives, or when time has gone backwards past the
            // window: with next at 1.045, time 1.00 follows, 1.05 re-jags, and 0.9 (below 0.945)
            // re-jags instead of waiting.
            if (time >= _nextStepJag || time < _nextStepJag - 0.1f)
            {
                _stepBeam.Jag(mouth, tip, 0.5f, 1.1f);
                _stepThread.Jag(mouth, tip, 0.8f, 0f);
                _nextStepJag = time + 0.045f;  // ~22 Hz: a crackling arc, not a held line
            }
            else
            {
                _stepBeam.Follow(mouth, tip);
                _stepThread.Follow(mouth, tip);
            }
            Color c = Lightning.Glow; c.a = 0.95f;
            // Beam width wobbles between 0.365 and 0.435.
            _stepBeam.Show(0.4f + 0.035f * Mathf.Sin(time * 71f), c, true);
            _stepThread.Show(0.16f, c, false);
            // The lane runs on the ground from the sim origin toward the tip; max is its length,
            // and a tip over the origin skips clamping.
            Vector3 originAt = SimSpace.ToWorld(origin, 0f);
            Vector3 along = tip - originAt; along.y = 0f;
            float max = along.magnitude;
            if (max < 0.001f) return;
            along /= max;
            // Horizontal perpendicular to the lane, used for the sideways clamp.
            Vector3 side = Vector3.Cross(along, Vector3.up);
            Vector3 cap = SimSpace.ToWorld(seat, 0f);
            foreach (LineRenderer line in _stepLines)
                for (int i = 0; i < line.positionCount; i++)
                {
                    // The first and last points of non-Fork lines stay put so the beam still
                    // starts at the mouth and ends at the tip; Fork lines are clamped at every
                    // point.
                    if (line.name != "Fork" && (i == 0 || i == line.positionCount - 1)) continue;
                    Vector3 p = line.GetPosition(i);
                    Vector3 v = p - originAt;
                    // Projects the point into lane coordinates: a point 3 along and 2 to the side
                    // becomes 3 along and 1.15 to the side, and along is held within 0 to max.
                    p = originAt + along * Mathf.Clamp(Vector3.Dot(v, along), 0f, max)
                        + side * Mathf.Clamp(Vector3.Dot(v, side), -1.15f, 1.15f);
                    Vector3 d = p - cap; d.y = 0f;
                    // Arena radius less a fixed margin taken from SimScalar.FromRaw.
                    float limit = (float)(BossArenaRadius - SimScalar.FromRaw(944892800L));
                    // Pulls the point back onto that circle around the seat, measured on the
                    // horizontal plane only.
                    if (d.magnitude > limit) p = cap + d.normalized * limit;
                    // Height comes from the unclamped original point, kept between 0.3 and 2.8.
                    p.y = Mathf.Clamp(line.GetPosition(i).y, 0.3f, 2.8f);
                    line.SetPosition(i, p);
                }
        }

        /// <summary>The hound's own contact effect: the streak for a lunge, the heavy slash for a
        /// bite, turned onto the aim and scaled to the attack's reach.</summary>
        public void Physical(Vec2 at, Vec2 aim, float reach, bool lunge)
        {
            if (_fx == null) return;
            // A lunge uses the streak; anything else uses the heavy slash. A missing prefab skips
            // the effect.
            OneShotEffect source = lunge ? _fx.AttackStreak : _fx.AttackSlashHeavy;
            if (source == null) return;
            // Turned onto the aim when there is one.
            Quaternion rot = aim.LengthSquared > SimScalar.FromRaw(42949L)
                ? Quaternion.LookRotation(SimSpace.ToWorld(aim))
                : Quaternion.identity;
            OneShotEffect burst = Object.Instantiate(source,
                SimSpace.ToWorld(at, 0.04f), rot, _parent);
            // The swing scales with the attack's own reach test, nothing about the defender's feet.
            burst.transform.localScale = lunge
                ? new Vector3((float)(HoundRules.LungeHalfWidth * 2 / LungeWidth), 1f,
                    reach / (float)LungeLength)
                : Vector3.one * (reach / 2.5f);
            // Tracked so Clear can remove it.
            _transient.Add(burst.gameObject);
        }

        /// <summary>The landing release: a sky strike at the foot, the Thunderclap view's Discharge
        /// scaled to the radius, a fading painted footprint of the impact radius, and a char mark.</summary>
        public void Landing(Vec2 at, float radius)
        {
            Vector3 foot = SimSpace.ToWorld(at, 0.04f);
            // The sky strike runs first; it and Impact both return quietly without a library.
            SkyBolt(foot);
            GameObject image = _fx != null
                ? WardenStrikes.Inert(_fx.ElementalView(Element.Storm, EffectLook.ElementView.Thunderclap), foot, Quaternion.identity) : null;
            if (image != null)
            {
                image.name = "Hound shared Distant Thunder impact";
                // worldPositionStays true keeps the view at the foot while moving it under the
                // parent.
                image.transform.SetParent(_parent, true);
                // Every emitter is stopped and only the Discharge child kept active, then
                // Discharge alone is replayed, so the view's other parts never show.
                foreach (ParticleSystem ps in image.GetComponentsInChildren<ParticleSystem>(true))
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                foreach (Transform child in image.transform)
                    child.gameObject.SetActive(child.name == "Discharge");
                // Scaled relative to DistantThunderRadius: an equal radius gives 1, double gives
                // 2.
                WardenStrikes.ScaleParticles(image, radius / (float)DistantThunderRadius);
                image.transform.Find("Discharge")?.GetComponent<ParticleSystem>()?.Play(true);
                _transient.Add(image);

                // The impact radius painted on the ground, fading out.
                BossTelegraphs footprint = new(_fx.Telegraph != null ? _fx.Telegraph.FootprintRenderer : null,
                    image.transform, "Storm impact radius");
                // Repaints the circle each frame with alpha 0.72 at age 0, 0.36 at 0.2s and 0 from
                // 0.4s.
                void Paint(float age)
                {
                    footprint.BeginPaint();
                    BossTelegraphs.Shape shape = BossTelegraphs.Circle(at, radius);
                    footprint.Paint(in shape, Lightning.Glow,
                        0.2f, Mathf.Clamp01(1f - age / 0.4f) * 0.72f, true);
                    footprint.EndPaint();
                }
                // Painted at once so the footprint is visible on the spawn frame.
                Paint(0f);
                // The callback returns false from 1.6s on, well after the paint has faded.
                WardenEffect.Run(image, age => { Paint(age); return age < 1.6f; });
            }

            // The char mark reaches 1.1 times the impact radius.
            if (_marks != null) _marks.Place(SimSpace.ToWorld(at, 0f), GroundMarkKind.Char,
                radius * 1.1f, 0.7f, 2f);
        }

        /// <summary>A wall break: an impact flash, slam dust, a char mark, three short bolts climbing
        /// from the struck point and a cast spark.</summary>
        public void WallImpact(Vec2 at, Vec2 heading)
        {
            // Raised 0.8 so the flash and bolts start off the ground.
            Vector3 world = SimSpace.ToWorld(at, 0.8f);
            Impact(world, 2.3f);
            if (_fx == null) return;
            if (_fx.SlamDust != null)
            {
                OneShotEffect slam = Object.Instantiate(_fx.SlamDust,
                    SimSpace.ToWorld(at, 0.1f), Quaternion.identity, _parent);
                WardenStrikes.ScaleParticles(slam.gameObject, 1.7f);
                _transient.Add(slam.gameObject);
            }
            if (_marks != null) _marks.Place(SimSpace.ToWorld(at, 0f), GroundMarkKind.Char, 2.1f, 1.4f, 2f);
            // Heading turned into a unit direction on the ground plane, with side perpendicular to
            // it.
            Vector3 along = SimSpace.ToWorld(heading, 0f).normalized;
            Vector3 side = Vector3.Cross(Vector3.up, along);
            // Three short storm bolts climbing from the struck point outward across the heading,
            // the middle one the tallest.
            for (int k = -1; k <= 1; k++)
            {
                // k = -1, 0, 1 puts the ends 1.1 to either side and at the centre, at heights 1.7,
                // 2.3 and 1.7, each starting 0.2 behind the struck point.
                Vector3 end = world + side * (k * 1.1f)
                            + Vector3.up * (1.7f + 0.6f * (1 - Mathf.Abs(k)));
                ShortArc(world - along * 0.2f, end, 0.22f, 0.38f);
            }
            // Strength 1 picks the heavy cast.
            Charge(world, 1f);
        }

        /// <summary>A brief short-range forked crackle (the wall break's bolts) on its own host.</summary>
        void ShortArc(Vector3 a, Vector3 b, float width, float seconds)
        {
            if (_fx == null || _fx.ArcMaterial == null) return;
            GameObject host = Host("Hound Storm impact forks");
            var bolt = new BoltLines(host.transform, _fx.ArcMaterial, _fx.ArcHalo, 9, 1, 5);
            float next = 0f;
            // Re-jags every 0.045s and fades by age over seconds, returning false once seconds
            // have passed; the host is in _transient through Host.
            WardenEffect.Run(host, age =>
            {
                if (age >= seconds) return false;
                if (age >= next) { bolt.Jag(a, b, 0.2f, 0.5f); next = age + 0.045f; }
                bolt.Show(width, Lightning.Fading(Lightning.Glow, age / seconds), true);
                return true;
            });
        }

        /// <summary>The Thunder impact flash, falling back to the generic impact tinted in the
        /// crackle colour.</summary>
        void Impact(Vector3 at, float scale)
        {
            if (_fx == null) return;
            // Falls back from the Thunderclap impact to the Burst impact, then to the generic
            // impact, and only the generic one is tinted.
            OneShotEffect source = _fx.ImpactOf(Element.Storm, EffectLook.ElementView.Thunderclap)
                ?? _fx.ImpactOf(Element.Storm, EffectLook.ElementView.Burst);
            bool generic = source == null;
            if (source == null) source = _fx.Impact;
            if (source == null) return;
            OneShotEffect fx = Object.Instantiate(source, at, Quaternion.identity, _parent);
            if (generic) fx.Tint(HazardLook.Crackle);
            WardenStrikes.ScaleParticles(fx.gameObject, scale);
            _transient.Add(fx.gameObject);
        }

        /// <summary>
        /// Height of the sky strike's top above the foot.
        /// </summary>
        public const float SkyBoltReach = 13f;

        /// <summary>A jagged bolt dropping from above onto the foot, with a softer glow line beneath,
        /// fading out, and an impact flash at the foot.</summary>
        public void SkyBolt(Vector3 foot)
        {
            if (_fx == null || _fx.ArcMaterial == null) return;
            GameObject host = Host("Hound Stormfront sky strike");
            var bolt = new BoltLines(host.transform, _fx.ArcMaterial, _fx.ArcHalo, 17, 3, 9);
            var glow = new BoltLines(host.transform, _fx.ArcMaterial, null, 17, 0, 5);
            // The top sits SkyBoltReach above the foot, offset a little so the bolt reads as
            // slanting down onto the foot rather than a flat pillar.
            Vector3 bottom = foot + Vector3.up * 0.05f;
            Vector3 top = bottom + new Vector3(0.8f, SkyBoltReach, -0.5f);
            float nextJag = 0f;
            // A full first flash, a brief dip to 30% between .05s and .09s, then the full
            // stroke until it fades out.
            WardenEffect.Run(host, age =>
            {
                // t runs from 0 to 1 over 0.42s and the callback ends at 1.
                float t = age / 0.42f;
                if (t >= 1f) return false;
                if (age >= nextJag)
                {
                    bolt.Jag(top, bottom, 1f, 3.6f);
                    glow.Jag(top, bottom, 1.3f, 0f);
                    // Adding to the schedule rather than resetting it gives jags at 0, 0.08,
                    // 0.16s; a long frame catches up one step per call.
                    nextJag += 0.08f;
                }
                float level = age < 0.05f ? 1f : age < 0.09f ? 0.3f : 1f;
                // Colour holds until t 0.35, then fades out by t 1.
                Color c = Lightning.Fading(HazardLook.Crackle, Mathf.InverseLerp(0.35f, 1f, t));
                c.a *= level;
                // Width narrows from 0.715 to 0.39 over the strike.
                bolt.Show(0.65f * Mathf.Lerp(1.1f, 0.6f, t), c, true);
                Color cone = c; cone.a *= 0.55f;
                glow.Show(0.42f, cone, false);
                return true;
            });
            // The flash spawns now, not after the bolt.
            Impact(foot + Vector3.up * 0.3f, 1.15f);
        }

        /// <summary>
        /// Spear and inner line show for 0.42s; with crack the host lives on to 1.3s so the ground
        /// crack can finish.
        /// </summary>
        public void Lance(Vec2 from, Vec2 to, float halfWidth, bool crack = true)
        {
            if (_fx == null || _fx.ArcMaterial == null) return;
            Vector3 origin = SimSpace.ToWorld(from, 1.05f);
            Vector3 head = SimSpace.ToWorld(to, 1.05f);
            // A lance shorter than about 0.03 units spawns nothing, not even a host.
            if ((origin - head).sqrMagnitude < 0.001f) return;
            GameObject host = Host("Hound shared Thunderlance discharge");
            if (crack)
                // The ground crack under the lance.
                Crack(host.transform, from, to, halfWidth * 2f, 1.3f);
            // A tapering spear over its halo and a thinner inner line, re-jagged while they hold.
            var spear = new BoltLines(host.transform, _fx.ArcMaterial, _fx.ArcHalo, 17, 2, 9);
            var second = new BoltLines(host.transform, _fx.ArcMaterial, null, 17, 0, 5);
            float nextJag = 0f;
            // The discharge shows for 0.42s; with a crack the host lives on until the crack is done.
            WardenEffect.Run(host, age =>
            {
                float t = age / 0.42f;
                // No re-jag after 0.42s, when the lines are hidden.
                if (age >= nextJag && t < 1f)
                {
                    spear.Jag(origin, head, 0.45f, 1.7f);
                    second.Jag(origin, head, 0.7f, 0f);
                    nextJag += 0.07f;
                }
                if (t < 1f)
                {
                    Color c = Lightning.Fading(Lightning.Glow, Mathf.InverseLerp(0.3f, 1f, t));
                    // A dip to 35% between 0.05s and 0.08s, then full strength.
                    c.a *= age < 0.05f ? 1f : age < 0.08f ? 0.35f : 1f;
                    spear.Show(0.45f * Mathf.Lerp(1.15f, 0.55f, t), c, true);
                    // Applied after the spear is shown, so only the inner line gets 60% of its
                    // alpha.
                    c.a *= 0.6f;
                    second.Show(0.2f, c, false);
                }
                else
                {
                    // Hidden from 0.42s while the crack under them keeps running.
                    spear.Hide();
                    second.Hide();
                }
                // The host's lifetime matches the crack's 1.3s lifetime passed to Crack.
                return age < (crack ? 1.3f : 0.42f);
            });
        }

        /// <summary>The Thunder Lance view's scorch and glow streaks stretched along the lance at
        /// the given width and lifetime.</summary>
        void Crack(Transform host, Vec2 from, Vec2 to, float width, float seconds)
        {
            if (_fx == null) return;
            EffectView crack = _fx.ElementalView(Element.Storm, EffectLook.ElementView.Lance);
            if (crack == null) return;
            // The view sits at the crack midpoint, turned onto the crack heading.
            GameObject fx = WardenStrikes.Inert(crack,
                SimSpace.ToWorld((from + to) * (SimScalar)0.5f, 0.04f),
                Quaternion.Euler(0f, EffectView.FootprintYaw(to - from), 0f));
            fx.transform.SetParent(host, true);
            // All emitters stop first; only the two streak children are kept active and replayed.
            foreach (ParticleSystem ps in fx.GetComponentsInChildren<ParticleSystem>(true))
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            foreach (Transform child in fx.transform)
                child.gameObject.SetActive(child.name == "CrackScorch" || child.name == "CrackGlow");
            foreach (string name in new[] { "CrackScorch", "CrackGlow" })
            {
                ParticleSystem streak = fx.transform.Find(name)?.GetComponent<ParticleSystem>();
                if (streak == null) continue;
                var main = streak.main;
                // X spans the whole crack: from (0,0) to (6,8) gives 10.
                main.startSizeX = (float)Vec2.Distance(from, to);
                main.startSizeY = width;
                main.startSizeZ = 1f;
                main.startLifetime = seconds;
                streak.Play(true);
            }
        }

        /// <summary>A sweep of lightning arcs out from behind the mover, down both sides ---
        /// fading as they go.</summary>
        public void Tail(Vec2 origin, Vec2 aim, float outer)
        {
            if (_fx == null || _fx.ArcMaterial == null) return;
            // Four thin forks sweep round behind the body, each thinner and fainter than the last.
            GameObject host = Host("Hound tail lightning follow-through");
            var filaments = new BoltLines[4];
            for (int i = 0; i < filaments.Length; i++)
                filaments[i] = new BoltLines(host.transform, _fx.ArcMaterial, _fx.ArcHalo, 5, 1, 5);
            // Facing angle in radians from the sim aim.
            float facing = Mathf.Atan2((float)aim.Y, (float)aim.X);
            WardenEffect.Run(host, age =>
            {
                if (age >= 0.32f) return false;
                // The sweep angle runs from -120 to 120 degrees over 0.2s, then holds until the
                // effect ends at 0.32s.
                float sweep = Mathf.Lerp(-120f, 120f, Mathf.Clamp01(age / 0.2f));
                for (int i = 0; i < filaments.Length; i++)
                {
                    // Filament i spans from sweep - 17i to sweep - 17(i+1) degrees, floored at
                    // -120: at 0.1s the sweep is 0, filament 0 spans 0 to -17 and filament 3 spans
                    // -51 to -68. At age 0 each collapses to -120.
                    float a0 = facing + Mathf.Max(-120f, sweep - i * 17) * Mathf.Deg2Rad;
                    float a1 = facing + Mathf.Max(-120f, sweep - (i + 1) * 17) * Mathf.Deg2Rad;
                    // Both ends sit on a circle of 0.86 times outer around the origin, at height
                    // 0.85.
                    Vector3 p0 = SimSpace.ToWorld(origin + new Vec2((SimScalar)Mathf.Cos(a0), (SimScalar)Mathf.Sin(a0)) * (SimScalar)(outer * 0.86f), 0.85f);
                    Vector3 p1 = SimSpace.ToWorld(origin + new Vec2((SimScalar)Mathf.Cos(a1), (SimScalar)Mathf.Sin(a1)) * (SimScalar)(outer * 0.86f), 0.85f);
                    filaments[i].Jag(p0, p1, 0.16f, 0.6f);
                    // Fades from 0.17s to 0.32s; alpha falls to 1, 0.82, 0.64, 0.46 and width to
                    // 0.38, 0.315, 0.25, 0.185 across the four.
                    Color c = Lightning.Fading(Lightning.Glow, Mathf.InverseLerp(0.17f, 0.32f, age));
                    c.a *= 1f - i * 0.18f;
                    filaments[i].Show(0.38f - i * 0.065f, c, true);
                }
                return true;
            });
        }

        GameObject _wake;
        int _wakeKey;

        /// <summary>The charged-ground wake: while the trail is live, short flickering arcs scattered
        /// along each trail segment, kept within the trail width and the arena, fading as the trail
        /// ends.</summary>
        public void Wake(BossState s, float tick, Vector3? renderedPosition = null)
        {
            // Shown only between TrailLiveTick and TrailEndTick, with a positive live tick, while
            // not sunk and not during StormCircuit.
            bool on = s.Ai.State.Stage != AiStage.Sunk && s.Attack != BossAttack.StormCircuit
                && s.Hound.TrailLiveTick > 0 && tick >= s.Hound.TrailLiveTick && tick < s.Hound.TrailEndTick;
            if (!on || _fx == null || _fx.ArcMaterial == null)
            {
                // Turning off destroys the host and forgets the pool, so the next trail starts
                // from nothing.
                if (_wake != null) Release(_wake);
                _wake = null; _wakePieces.Clear();
                return;
            }
            // A new trail (a restart) gets a fresh host rather than resuming the old one's arcs.
            if (_wake == null || _wakeKey != s.Hound.TrailLiveTick)
            {
                if (_wake != null) Release(_wake);
                _wakePieces.Clear();
                _wakeKey = s.Hound.TrailLiveTick;
                _wake = Host("Hound live animated charged ground");
            }
            int active = 0;
            // Arc timing runs on sim ticks converted to seconds, not on frame time.
            float time = tick * (float)TickSeconds;
            // Brightness cap falls linearly from 1 to 0 over the last Ticks(0.45) ticks of the
            // trail.
            float cap = Mathf.Clamp01((s.Hound.TrailEndTick - tick) / Ticks((SimScalar)0.45f));
            // Pairs starts and ends only up to the shorter list.
            for (int r = 0; r < s.Hound.TrailStarts.Count && r < s.Hound.TrailEnds.Count; r++)
            {
                Vector3 from = SimSpace.ToWorld(s.Hound.TrailStarts[r], 0.07f);
                Vector3 to = SimSpace.ToWorld(WakeEnd(s, r, renderedPosition), 0.07f);
                float length = Vector3.Distance(from, to);
                // A segment shorter than 0.04 takes no piece from the pool.
                if (length < 0.04f) continue;
                Vector3 along = (to - from) / length;
                // Arcs are laid only on the line between the sim's own endpoints.
                Vector3 side = Vector3.Cross(Vector3.up, along);
                while (_wakePieces.Count <= active) _wakePieces.Add(MakeWakePiece());
                WakePiece piece = _wakePieces[active++];
                piece.Host.SetActive(true);
                // About 0.85 arcs per unit, held between 6 and 24: length 2 gives 6, 10 gives 9
                // and 40 gives 24. Arcs never leave a piece; extras are hidden.
                int atoms = Mathf.Clamp(Mathf.CeilToInt(length * 0.85f), 6, 24);
                while (piece.Arcs.Count < atoms) piece.Arcs.Add(MakeWakeArc(piece.Host.transform));
                for (int i = 0; i < piece.Arcs.Count; i++)
                {
                    WakeArc slot = piece.Arcs[i];
                    if (i >= atoms)
                    {
                        HideWakeArc(slot);
                        continue;
                    }
                    // A slot respawns once its dark gap has passed, drawing a new lifetime, width
                    // and placement.
                    if (time >= slot.Next)
                    {
                        slot.Born = time;
                        slot.Lifetime = UnityEngine.Random.Range(0.07f, 0.17f);
                        // A short dark gap, then the next arc.
                        slot.Next = time + slot.Lifetime + UnityEngine.Random.Range(0.015f, 0.065f);
                        slot.Width = UnityEngine.Random.Range(0.045f, 0.085f);
                        float reach = UnityEngine.Random.Range(0f, length);
                        float lateral = UnityEngine.Random.Range(-0.5f, 0.5f);
                        float arc = UnityEngine.Random.Range(0.45f, 1.15f);
                        Vector3 terminal = from + along * reach + side * lateral;
                        // Slots 4, 9, 14 and 19 become short upright sparks instead of crosswise
                        // arcs.
                        bool pulse = i % 5 == 4;
                        Vector3 leftEnd = terminal - side * arc + along * UnityEngine.Random.Range(-0.28f, 0.28f);
                        Vector3 rightEnd = terminal + side * arc + along * UnityEngine.Random.Range(-0.28f, 0.28f);
                        if (pulse)
                        {
                            leftEnd = terminal;
                            rightEnd = terminal + side * UnityEngine.Random.Range(-0.2f, 0.2f)
                                + Vector3.up * UnityEngine.Random.Range(0.16f, 0.4f);
                        }
                        Lightning.Jag(slot.Points, slot.Points.Length, leftEnd, rightEnd, pulse ? 0.06f : 0.18f, 0f);
                        for (int p = 0; p < slot.Points.Length; p++)
                            slot.Points[p] = BoundWakePoint(slot.Points[p], from, along, side, length, s.Seat);
                        slot.Core.SetPositions(slot.Points);
                        if (slot.Halo != null) slot.Halo.SetPositions(slot.Points);
                        // An integer Range excludes its maximum, so attach picks one of points 2
                        // to 6 of the nine.
                        Vector3 attach = slot.Points[UnityEngine.Random.Range(2, 7)];
                        Vector3 tip = attach + along * UnityEngine.Random.Range(-0.35f, 0.35f)
                            + side * UnityEngine.Random.Range(-0.4f, 0.4f)
                            + Vector3.up * UnityEngine.Random.Range(0.03f, 0.2f);
                        Lightning.Jag(slot.Branch, slot.Branch.Length, attach, tip, 0.06f, 0f);
                        for (int p = 0; p < slot.Branch.Length; p++)
                            slot.Branch[p] = BoundWakePoint(slot.Branch[p], from, along, side, length, s.Seat);
                        slot.Fork.SetPositions(slot.Branch);
                    }
                    // Points are rebound every frame because the segment moves: WakeEnd can follow
                    // the rendered body, changing from, along and length.
                    for (int p = 0; p < slot.Points.Length; p++)
                        slot.Points[p] = BoundWakePoint(slot.Points[p], from, along, side, length, s.Seat);
                    for (int p = 0; p < slot.Branch.Length; p++)
                        slot.Branch[p] = BoundWakePoint(slot.Branch[p], from, along, side, length, s.Seat);
                    slot.Core.SetPositions(slot.Points);
                    if (slot.Halo != null) slot.Halo.SetPositions(slot.Points);
                    slot.Fork.SetPositions(slot.Branch);
                    // age is the fraction of the arc's lifetime; at 1 or more the slot stays
                    // hidden until its Next time.
                    float age = (time - slot.Born) / slot.Lifetime;
                    if (age >= 1f)
                    {
                        HideWakeArc(slot);
                    }
                    else
                    {
                        Color core = Lightning.Fading(Lightning.Glow, age);
                        // Core alpha is capped by the end-of-trail fade and by 0.85.
                        core.a *= cap * 0.85f;
                        PaintWakeLine(slot.Core, slot.Width, core);
                        if (slot.Halo != null)
                        {
                            Color halo = Lightning.Halo;
                            halo.a *= core.a;
                            PaintWakeLine(slot.Halo, slot.Width * 2.6f, halo);
                        }
                        core.a *= 0.7f;
                        PaintWakeLine(slot.Fork, slot.Width * 0.55f, core);
                    }
                }
            }
            // Hide the pieces no segment used this frame.
            for (int i = active; i < _wakePieces.Count; i++)
                if (_wakePieces[i].Host != null) _wakePieces[i].Host.SetActive(false);
        }

        /// <summary>
        /// Returns the sim end of segment index, replaced by the rendered body's position only in
        /// the case below.
        /// </summary>
        internal static Vec2 WakeEnd(BossState s, int index, Vector3? renderedPosition)
        {
            // On the last segment of a resolving pounce the visible end follows the rendered body,
            // never behind the start nor past the sim's end, unless that end sits on the arena edge.
            Vec2 from = s.Hound.TrailStarts[index], end = s.Hound.TrailEnds[index];
            // Applies only when the end is off the arena edge, a rendered position is given,
            // ThunderCharge is Active, and this is the last segment.
            if (!(Mathf.Abs((float)(Vec2.Distance(end, s.Seat) - BossArenaRadius)) < 0.002f)
                && renderedPosition.HasValue && s.Attack == BossAttack.ThunderCharge
                && s.Ai.State.Stage == AiStage.Active && index == s.Hound.TrailStarts.Count - 1)
            {
                Vec2 rendered = SimSpace.ToSim(renderedPosition.Value);
                // With from (0,0) and end (10,0): rendered (4,1) is used, (-1,0) is behind the
                // start and (11,0) lies past the end, so both keep the sim end.
                if (Vec2.Dot(rendered - from, end - from) >= 0 && (rendered - from).LengthSquared < (end - from).LengthSquared)
                    end = rendered;
            }
            return end;
        }

        static Vector3 BoundWakePoint(Vector3 point, Vector3 from, Vector3 direction, Vector3 side,
            float length, Vec2 seat)
        {
            Vector3 offset = point - from;
            // Half the trail width less a fixed margin from SimScalar.FromRaw.
            float half = (float)(HoundRules.TrailHalfWidth - SimScalar.FromRaw(687194752L));
            point = from + direction * Mathf.Clamp(Vector3.Dot(offset, direction), 0f, length)
                  + side * Mathf.Clamp(Vector3.Dot(offset, side), -half, half)
                  + Vector3.up * Mathf.Clamp(offset.y, 0.025f, 0.45f);
            // Keep the point over the arena: pull it back along the line from the start to the
            // arena edge.
            Vector3 c = SimSpace.ToWorld(seat, point.y);
            float r = (float)(BossArenaRadius - SimScalar.FromRaw(687194752L));
            if ((point - c).sqrMagnitude > r * r)
            {
                Vector3 start = from; start.y = point.y;
                Vector3 startDelta = start - c;
                // The start is first pulled inside the circle so the ray below begins inside it.
                if (startDelta.sqrMagnitude > r * r) start = c + startDelta.normalized * r;
                Vector3 d = point - start, f = start - c;
                float b = Vector3.Dot(f, d);
                // Solves |f + t d| = r for the ray from start toward point: centre 0, r 10, start
                // (0,0), point (12,0) gives b 0, discriminant 14400, t 120/144 = 0.833, landing on
                // (10,0).
                float discriminantArc = b * b + d.sqrMagnitude * (r * r - f.sqrMagnitude);
                float tHit = (-b + Mathf.Sqrt(Mathf.Max(0f, discriminantArc))) / Mathf.Max(d.sqrMagnitude, 1e-6f);
                point = start + d * Mathf.Clamp01(tHit);
            }
            return point;
        }

        /// <summary>
        /// Needs _wake to exist; only Wake calls it, after setting _wake.
        /// </summary>
        WakePiece MakeWakePiece()
        {
            GameObject holder = new("Scattered wake arcs");
            holder.transform.SetParent(_wake.transform, false);
            return new WakePiece { Host = holder };
        }

        /// <summary>
        /// Line counts 9 and 5 match WakeArc's Points and Branch arrays, which are written into
        /// them with SetPositions. Halo is null without an ArcHalo material.
        /// </summary>
        WakeArc MakeWakeArc(Transform parent)
        {
            return new WakeArc
            {
                Core = Lightning.Line(parent, "Bolt", _fx.ArcMaterial, 9),
                Halo = _fx.ArcHalo != null ? Lightning.Line(parent, "Halo", _fx.ArcHalo, 9) : null,
                Fork = Lightning.Line(parent, "Fork", _fx.ArcMaterial, 5)
            };
        }

        static void PaintWakeLine(LineRenderer line, float width, Color colour)
        {
            line.enabled = true;
            line.widthMultiplier = width;
            line.startColor = line.endColor = colour;
        }

        static void HideWakeArc(WakeArc arc)
        {
            arc.Core.enabled = false;
            arc.Fork.enabled = false;
            if (arc.Halo != null) arc.Halo.enabled = false;
        }

        /// <summary>
        /// Motion's timers, read against Time.time rather than sim ticks.
        /// </summary>
        float _nextDriveSpark;
        float _motionUntil;
        float _nextMotionJag;
        bool _motionHarmless;

        /// <summary>A short-lived lightning line behind the moving body, with cast sparks on either
        /// side while it is not harmless; it fades out once the body stops.</summary>
        public void Motion(Vector3 from, Vector3 to, bool moving, bool harmless)
        {
            if (_motionHost == null) return;
            // A near-zero displacement counts as stopped, so the line only fades.
            if (moving && Vector3.SqrMagnitude(to - from) > 0.001f)
            {
                _motionHarmless = harmless;
                // Each moving call extends the line's life by 0.09s.
                _motionUntil = Time.time + 0.09f;
                from.y = to.y = harmless ? 0.35f : 0.8f;
                // Re-jags every 0.04s and follows the ends in between.
                if (Time.time >= _nextMotionJag)
                {
                    _motion.Jag(from, to, harmless ? 0.06f : 0.16f, harmless ? 0f : 0.45f);
                    _nextMotionJag = Time.time + 0.04f;
                }
                else _motion.Follow(from, to);
                if (!harmless && Time.time >= _nextDriveSpark)
                {
                    _nextDriveSpark = Time.time + 0.045f;
                    Vector3 along = (to - from);
                    Vector3 side = Vector3.Cross(Vector3.up, along.normalized);
                    // Four sparks at 0, 0.25, 0.5 and 0.75 of the way, alternating 0.7 to each
                    // side and between heights 0.25 and 0.6.
                    for (int i = 0; i < 4; i++)
                    {
                        Vector3 at = Vector3.Lerp(from, to, i / (float)4) + side * ((i % 2 == 0 ? 1 : -1) * 0.7f);
                        at.y = 0.25f + (i % 2) * 0.35f;
                        Charge(at, 0.9f);
                    }
                }
            }
            // 0.045s after the last moving call t is 0.5: alpha is halved and a harmful line is
            // 0.125 wide.
            float t = Mathf.Clamp01((_motionUntil - Time.time) / 0.09f);
            if (t <= 0f) { _motion.Hide(); return; }
            Color c = Lightning.Fading(Lightning.Glow, 1f - t);
            c.a *= t * (_motionHarmless ? 0.22f : 0.65f);
            _motion.Show((_motionHarmless ? 0.055f : 0.25f) * t, c, !_motionHarmless);
        }

        /// <summary>
        /// Every host made here joins _transient, so Clear releases it.
        /// </summary>
        GameObject Host(string name)
        {
            var host = new GameObject(name);
            host.transform.SetParent(_parent, false);
            _transient.Add(host);
            return host;
        }

        /// <summary>
        /// Pooled step objects and the motion line are hidden for reuse; transient hosts, the wake
        /// host among them, are destroyed. Owned emitters have their particles cleared; shared ones
        /// are left alone.
        /// </summary>
        public void Clear()
        {
            if (_stepHost != null) _stepHost.SetActive(false);
            if (_stepMouth != null)
            {
                _stepMouth.SetActive(false);
                foreach (ParticleSystem ps in _stepParticles) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
            _nextStepJag = float.NegativeInfinity;
            if (_motionHost != null) _motion.Hide();
            _motionUntil = 0f;
            foreach (GameObject host in _transient)
                if (host != null) Release(host);
            _transient.Clear();
            _wake = null;
            _wakePieces.Clear();
            if (_ownsCasts && _casts != null)
                foreach (ParticleSystem ps in _casts.GetComponentsInChildren<ParticleSystem>(true)) ps.Clear(true);
            if (_ownsMarks && _marks != null)
                foreach (ParticleSystem ps in _marks.GetComponentsInChildren<ParticleSystem>(true)) ps.Clear(true);
        }

        public void Prune()
        {
            // Walks backwards so RemoveAt does not skip entries; Unity's null check also catches
            // destroyed objects.
            for (int i = _transient.Count - 1; i >= 0; i--)
                if (_transient[i] == null) _transient.RemoveAt(i);
        }

        static void Release(GameObject host)
        {
            // Deactivated first so it vanishes this frame even though Destroy waits for the end of
            // the frame; outside play mode DestroyImmediate is used.
            host.SetActive(false);
            if (Application.isPlaying) Object.Destroy(host);
            else Object.DestroyImmediate(host);
        }

        /// <summary>
        /// One pooled holder per trail segment, with the arcs scattered along it.
        /// </summary>
        sealed class WakePiece
        {
            public GameObject Host;
            public readonly List<WakeArc> Arcs = new();
        }

        /// <summary>
        /// One flickering arc and its timing: it shows from Born for Lifetime, and respawns at
        /// Next.
        /// </summary>
        sealed class WakeArc
        {
            public LineRenderer Core;
            public LineRenderer Halo;
            public LineRenderer Fork;
            public float Born;
            public float Lifetime;
            public float Next;
            public float Width;
            /// <summary>
            /// Sizes match the nine-point core and halo lines and the five-point fork line.
            /// </summary>
            public readonly Vector3[] Points = new Vector3[9];
            public readonly Vector3[] Branch = new Vector3[5];
        }
    }
}
