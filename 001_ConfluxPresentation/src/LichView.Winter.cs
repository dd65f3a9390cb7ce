/*
 * Draws the Lich's winter ultimate, its stand dome, its chain orb and its rime walls from the
 * simulated boss state, as a view that follows the simulation without changing it. Winter runs
 * each frame: it paints the wind-up telegraph during Gathering, paints the storm and emits mist
 * and snow during Bursting, and keeps the pillars' own shadows off for the whole window. Dome
 * grows and shrinks with the stand and flashes after DomeStruck, and Chain follows the orb by its
 * chain id and interpolates its position between ticks. TrackWalls keeps wall slots matched to the
 * simulated walls, and VBand turns each pair of walls into a pooled polyline band. The objects
 * these parts draw with (dome, orb discs and orb trail) are created lazily on first use and then
 * reused.
 */
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace Conflux.Presentation
{
    public sealed partial class LichView : MonoBehaviour, IBossPresence
    {
        /// <summary>
        /// Hiding saves each renderer's own casting mode before forcing it Off, and showing puts
        /// those saved modes back. If the room or its pillars are missing, the state stays shown
        /// and the next hide attempt must wait out the 30-frame gap.
        /// </summary>
        private void HidePillarShadows(bool hide)
        {
            // Returning here when the state already matches means a second hide cannot save Off
            // over the modes saved the first time.
            if (hide == _pillarShadowsHidden)
                return;
            if (hide)
            {
                // This limits retries after a failed lookup: a miss at frame 100 means nothing is
                // looked up again until frame 130.
                if (Time.frameCount - _pillarLookFrame < 30)
                    return;
                _pillarLookFrame = Time.frameCount;
                var room = RoomView.Find();
                if (room == null || room.GravePillarPieces.Count == 0)
                    return;
                // The list is emptied first so that it holds only this hide's renderers.
                _pillarCasters.Clear();
                foreach (var pillar in room.GravePillarPieces)
                {
                    if (pillar == null)
                        continue;
                    /* All renderers under the pillar. */
                    foreach (var caster in pillar.GetComponentsInChildren<Renderer>())
                    {
                        // Storing the mode with its renderer lets each one go back to its own
                        // setting, for example TwoSided stays TwoSided, rather than all of them
                        // being set to On.
                        _pillarCasters.Add((caster, caster.shadowCastingMode));
                        caster.shadowCastingMode = ShadowCastingMode.Off;
                    }
                }
                _pillarShadowsHidden = true;
                return;
            }
            // Renderers destroyed while hidden compare equal to null under Unity's rules and are
            // skipped.
            foreach (var (caster, mode) in _pillarCasters)
                if (caster != null)
                    caster.shadowCastingMode = mode;
            _pillarCasters.Clear();
            _pillarShadowsHidden = false;
            _pillarLookFrame = -1000; // the next hide looks again at once
        }

        /// <summary>
        /// Calls WinterShadows with no pillars and a third argument of 0, then gives the pillars
        /// their shadows back.
        /// </summary>
        private void EndWinterShadows()
        {
            WinterShadows(null, default, 0f);
            HidePillarShadows(false);
        }

        /// <summary>
        /// The casters are restored before the shadow meshes and the shadow material held by this
        /// view are destroyed.
        /// </summary>
        private void DestroyWinterShadows()
        {
            HidePillarShadows(false);
            foreach (var mesh in _shadowMeshes)
                if (mesh != null)
                    Destroy(mesh);
            if (_shadowMaterial != null)
                Destroy(_shadowMaterial);
        }

        /// <summary>
        /// The window and wind-up flags come from the AI state id alone. During wind-up, show is
        /// the fraction of the hold that has passed and left is what remains: with hold 2 and at
        /// 0.5, show is 0.25 and left is 1.5. Outside wind-up, both stay at 1.
        /// </summary>
        private void Winter(BossState s, StateId id, float fine)
        {
            // The window spans both the wind-up (Gathering) and the storm (Bursting). The telegraph and
            // the hidden pillar shadows follow the whole window.
            bool window = id.Attack == AiAttack.AbsoluteWinter && (id.Stage == AiStage.Gathering || id.Stage == AiStage.Bursting);
            bool windUp = window && id.Stage == AiStage.Gathering;
            float show = 1f, left = 1f;
            if (windUp)
            {
                // The hold length comes from the floor, so deeper floors may wind up for a
                // different time. A hold of zero would turn show into a division by zero inside
                // Clamp01.
                float hold = (float)BossLadder.UltimateWindUp(s.Floor);
                float at = StateClock.Since(in s.Ai, fine);
                show = Mathf.Clamp01(at / hold);
                left = Mathf.Max(0f, hold - at);
            }

            // Pillars are passed only when the state says there are pillars. Otherwise the shadow
            // shapes are built with null.
            var pillars = s.Pillars ? Pillars(s.Seat) : null;
            var light = s.Lich.WinterSeat;
            // The shadow band's width is halved here because ArenaShadows and WinterStorm take a
            // half-width.
            float half = (float)(Tuning.WinterShadowWidth * SimScalar.Half);

            // _one is reused every frame. It holds the single arena-shadow shape during wind-up
            // and is empty otherwise, so Telegraph still runs and can fade its shape out.
            _one.Clear();
            if (windUp)
                _one.Add(BossTelegraphs.ArenaShadows(s.Seat, (float)Tuning.BossArenaRadius,
                    pillars, light, (float)Tuning.WinterShadowLength, half));
            // The last argument is true only when a cancel has been seen and the window is no
            // longer open.
            _winter.Telegraph(_one, EnemyLook.TelegraphColour, show, left, _cancelSeen && !window);

            // BeginPaint and EndPaint run every frame even when nothing is painted between them,
            // so the storm layer is repainted from nothing each frame.
            _winter.BeginPaint();
            if (window && id.Stage == AiStage.Bursting)
                WinterStorm(s, pillars, light, half, fine - s.Ai.StateStartTick);
            _winter.EndPaint();
            // During wind-up the shadow strength reaches full at one third of the hold: show 0.2
            // gives 0.6, and show 0.4 or more gives 1.
            WinterShadows(window ? pillars : null, light, windUp ? Mathf.Clamp01(show * 3f) : 1f);
            HidePillarShadows(window);
        }

        /// <summary>
        /// The time since Bursting began drives three curves. through measures the blast over
        /// WinterBlastSeconds, reach grows as an ease-out cube of through, and fade stays at 1
        /// until the last WinterFadeSeconds of the window, then falls to 0.
        /// </summary>
        private void WinterStorm(BossState s, Vec2[] pillars, Vec2 light,
            float half, float elapsedTicks)
        {
            // A tick count that is negative, before the state start, is clamped so the storm
            // starts at zero.
            float elapsed = Mathf.Max(0f, elapsedTicks * (float)Tuning.TickSeconds);
            float span = (float)Tuning.UltimateWindowSeconds, max = (float)Tuning.BossArenaRadius;
            float through = Mathf.Clamp01(elapsed / WinterBlastSeconds);
            // At through 0.5 the reach is 1 − 0.5³ = 0.875 of the arena radius. The 0.3 floor
            // keeps the first frame's wavefront from sitting exactly on the seat.
            float reach = Mathf.Max(0.3f, max * (1f - (1f - through) * (1f - through) * (1f - through)));
            float fade = Mathf.SmoothStep(0f, 1f, (span - elapsed) / WinterFadeSeconds);
            // The pulse is scaled by the flash preference: at a FlashScale of 0 it still shows at
            // 0.35 strength.
            float fierce = LichLook.WinterPulse(elapsedTicks) * Mathf.Lerp(0.35f, 1f, Preferences.FlashScale);
            var strike = BossTelegraphs.ArenaShadows(s.Seat, max, pillars, light,
                (float)Tuning.WinterShadowLength, half);
            // The frost alpha adds a steady part that follows fade and a part that follows the
            // pulse. With fade 1 and no pulse the alpha is 0.14.
            var frost = new Color(0.38f, 0.67f, 1f, 0.14f * fade + 0.17f * fierce);
            _winter.Paint(in strike, frost, 0f, 1f, true);

            // dt is capped so that a long frame releases a bounded burst: at 260 per second, no
            // more than 26 blast motes come out in one frame.
            float dt = Mathf.Min(Time.deltaTime, 0.1f);
            var seat = SimSpace.ToWorld(s.Seat, 0f);

            /* The blast: mist thrown outward near the growing wavefront. */
            if (through < 1f && _burst != null)
            {
                // The counter carries its fraction from frame to frame. At 60 frames per second it
                // gains about 4.33 each frame, so four or five motes come out.
                _blastMist += 260f * dt;
                while (_blastMist >= 1f)
                {
                    // Each mote takes a random heading and lands at 75–95% of the current reach,
                    // so the mist rides just inside the growing wavefront.
                    float a = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
                    var direction = new Vec2(SimScalar.FromSingle(Mathf.Cos(a)), SimScalar.FromSingle(Mathf.Sin(a)));
                    var spot = s.Seat + direction
                        * SimScalar.FromSingle(reach * UnityEngine.Random.Range(0.75f, 0.95f));
                    // A spot inside a winter shadow is skipped but still uses up its count, which
                    // leaves the sheltered ground bare instead of pushing the mist elsewhere.
                    if (!CatacombAttacks.InWinterShadow(s, spot))
                        StormMist(spot,
                            new Vector3((float)direction.X, 0, (float)direction.Y) * 1.6f +
                            Vector3.up * 0.5f,
                            0.8f, UnityEngine.Random.Range(1.4f, 2.2f),
                            0.42f);
                    _blastMist--;
                }
            }
            else _blastMist = 0f;

            // The storm mist rate is 55 × fade per second, so it dies away with the window's fade.
            if (_burst != null)
            {
                _stormMist += 55f * fade * dt;
                while (_stormMist >= 1f)
                {
                    // Each storm spot is drawn at random inside the arena disc, independent of the
                    // blast reach.
                    var spot = StormSpot(s, max);
                    if (!CatacombAttacks.InWinterShadow(s, spot))
                        StormMist(spot, Swirl(seat, SimSpace.ToWorld(spot, 0f), 1.2f)
                            + Vector3.up * 0.15f,
                            1.2f, UnityEngine.Random.Range(1.6f, 2.4f),
                            0.24f + 0.06f * fierce);
                    _stormMist--;
                }
            }

            if (_glints != null)
            {
                // Snow comes at 120 × fade per second. One EmitParams value is reused, and each
                // field it uses is set again before every emit.
                _stormSnow += 120f * fade * dt;
                var flake = new ParticleSystem.EmitParams();
                while (_stormSnow >= 1f)
                {
                    var spot = StormSpot(s, max);
                    if (!CatacombAttacks.InWinterShadow(s, spot))
                    {
                        // The flakes start 0.3–2.6 above the ground, circle at speed 4.5 and sink
                        // at 0.8.
                        var at = SimSpace.ToWorld(spot, UnityEngine.Random.Range(0.3f, 2.6f));
                        flake.position = at;
                        flake.velocity = Swirl(seat, at, 4.5f) + Vector3.down * 0.8f;
                        flake.startLifetime = UnityEngine.Random.Range(0.5f, 0.8f);
                        _glints.Emit(flake, 1);
                    }
                    _stormSnow--;
                }
            }
        }

        /// <summary>A point inside the arena disc, area-uniform, clear of its rim.</summary>
        private static Vec2 StormSpot(BossState s, float radius)
        {
            // Taking the square root of a uniform value spreads the points evenly by area. The
            // 0.88 factor keeps them within 88% of the radius, so a value of 0.25 gives 0.44 of
            // the radius.
            float a = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
            float r = radius * Mathf.Sqrt(UnityEngine.Random.value) * 0.88f;
            return s.Seat + new Vec2(SimScalar.FromSingle(Mathf.Cos(a) * r),
                SimScalar.FromSingle(Mathf.Sin(a) * r));
        }

        /// <summary>
        /// The storm's eddy around the seat: the ground tangent plus an outward drift.
        /// </summary>
        private static Vector3 Swirl(Vector3 seat, Vector3 at, float speed)
        {
            // The offset is flattened to the ground plane before normalising.
            var tangent = at - seat;
            tangent.y = 0f;
            // Points closer than 0.01 to the seat get no velocity, which avoids normalising a
            // near-zero vector.
            if (tangent.sqrMagnitude < 0.0001f)
                return Vector3.zero;
            tangent.Normalize();
            // (−z, x) is the ground-plane perpendicular, so every mote circles the same way. The
            // outward part is the tangent scaled by 0.1.
            return (new Vector3(-tangent.z, 0f, tangent.x) + tangent * 0.1f) * speed;
        }

        /// <summary>One mote of the storm's ground mist, off the shared burst system.</summary>
        private void StormMist(Vec2 spot, Vector3 velocity, float life, float size, float alpha)
        {
            // Callers must check _burst for null first, because this method emits on it directly.
            // The mote starts 0.2–0.8 above the spot.
            var mote = new ParticleSystem.EmitParams
            {
                position = SimSpace.ToWorld(spot, UnityEngine.Random.Range(0.2f, 0.8f)),
                velocity = velocity,
                startLifetime = life,
                startSize = size,
                startColor = new Color(0.86f, 0.95f, 1f, alpha)
            };
            _burst.Emit(mote, 1);
        }

        /// <summary>
        /// Clears both stand visuals, dome and orb, in one call.
        /// </summary>
        private void ClearStand()
        {
            HideDome();
            HideOrb();
        }

        /// <summary>
        /// Resetting the rise makes the next stand grow from the floor again. A flash time of
        /// negative infinity makes the flash term in Dome clamp to 0.
        /// </summary>
        private void HideDome()
        {
            _domeRise = 0f;
            _domeFlashAt = float.NegativeInfinity;
            if (_dome != null)
                _dome.gameObject.SetActive(false);
        }

        /// <summary>
        /// The stand: frost dome under Lich, rising and sinking with the stand, with a floor
        /// ring around it and a flash when struck.
        /// </summary>
        private void Dome(BossState s, Vec2 centre, float dt)
        {
            // The dome covers the whole 0-to-1 range in 0.3 seconds each way. At a dt of 0.016
            // that is about 0.053 per frame, or roughly 19 frames.
            _domeRise = Mathf.MoveTowards(_domeRise, s.Standing ? 1f : 0f, dt / 0.3f);
            if (_domeRise <= 0f)
            {
                if (_dome != null)
                    _dome.gameObject.SetActive(false);
                return;
            }

            // BuildDome may find nothing to build from and leave _dome null. The floor ring below
            // is still painted in that case.
            BuildDome();
            float radius = (float)Tuning.LichStandDomeRadius;
            // emerge is the eased rise and drives both the ring alpha and the dome height.
            float emerge = Mathf.SmoothStep(0f, 1f, _domeRise);

            var ring = BossTelegraphs.Ring(centre, radius, 0.12f);
            _guide.Paint(in ring, LichLook.DomeRing, 0f, emerge, false);

            if (_dome == null)
                return;
            _dome.gameObject.SetActive(true);
            _dome.position = SimSpace.ToWorld(centre, 0.04f);
            // Only the height follows emerge. The 0.01 floor keeps the scale from ever reaching
            // zero.
            _dome.localScale = new Vector3(radius * 2f, radius * 2f * Mathf.Max(emerge, 0.01f), radius * 2f);
            // The flash falls linearly over 0.18 seconds from the last DomeStruck. At 0.09 seconds
            // flash is 0.5 and glow is 2.5.
            float flash = Mathf.Clamp01(1f - (Time.time - _domeFlashAt) / 0.18f);
            var cool = LichLook.DomeFrost;
            float glow = 1f + 3f * flash;
            // The block is read back before its values are set, so any other values the renderer
            // already holds are kept.
            _domeRenderer.GetPropertyBlock(_domeBlock);
            // RGB is multiplied by glow, up to 4× right at a strike, while alpha follows emerge
            // alone.
            _domeBlock.SetColor(DomeColorId, new Color(cool.r * glow, cool.g * glow, cool.b * glow, cool.a * emerge));
            _domeBlock.SetFloat(DomeFlashId, 0f);
            _domeBlock.SetFloat(DomeBaseId, 0.14f + 0.45f * flash);
            _domeBlock.SetFloat(DomeFresnelId, 2.4f);
            _domeBlock.SetFloat(DomeSpecId, 0.9f * (1f + flash));
            _domeBlock.SetFloat(DomeCapId, 0.25f + 0.3f * flash);
            _domeRenderer.SetPropertyBlock(_domeBlock);
        }

        /// <summary>One dome mesh off the death blast's dome, carrying its own property block.</summary>
        private void BuildDome()
        {
            // The dome is built once, and only when every source is present. Otherwise this
            // returns quietly and Dome tries again next frame.
            if (_dome != null || _shapes == null || _fx == null || _fx.DeathBlast == null)
                return;
            // The mesh is taken from the child named "Dome" under the death-blast effect and
            // shared, while the material is loaded from Resources.
            var source = _fx.DeathBlast.transform.Find("Dome");
            var mesh = source != null && source.GetComponent<MeshFilter>() != null
                ? source.GetComponent<MeshFilter>().sharedMesh : null;
            var material = Resources.Load<Material>("WardenNovaDome");
            if (mesh == null || material == null)
                return;

            var go = new GameObject("LichStandDome");
            go.transform.SetParent(_shapes, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            _domeRenderer = go.AddComponent<MeshRenderer>();
            _domeRenderer.sharedMaterial = material;
            _domeRenderer.shadowCastingMode = ShadowCastingMode.Off;
            _domeRenderer.receiveShadows = false;
            _dome = go.transform;
            _domeBlock = new MaterialPropertyBlock();
        }

        /// <summary>
        /// A strike is only recorded while the view is alive, has its loop and shows an active
        /// dome. Dome turns the recorded time into the flash.
        /// </summary>
        public void DomeStruck()
        {
            if (_dead || _loop == null || _dome == null || !_dome.gameObject.activeSelf)
                return;
            _domeFlashAt = Time.time;
        }

        /// <summary>
        /// The chain orb: its telegraph circles on the floor and two billboarded discs,
        /// resized per frame, with a trail behind it.
        /// </summary>
        private void Chain(SimWorld world, BossState s, float alpha, float time)
        {
            // When no chain is alive the orb is hidden. HideOrb returns early after the first
            // call.
            var lich = s.Lich;
            if (!lich.ChainAlive)
            {
                HideOrb();
                return;
            }

            /* A new chain: the previous one's positions are forgotten. */
            if (lich.ChainId != _chainId)
            {
                // A new chain starts with both positions on its current spot, so interpolation
                // does not sweep from the old chain's spot. The trail mark is moved there too, so
                // the first trail step does not cross the arena.
                _chainId = lich.ChainId;
                _chainPrev = _chainCur = lich.ChainAt;
                _chainTick = world.Tick;
                _chainBorn = Time.time;
                BuildOrb();
                _orbTrailAt = SimSpace.ToWorld(lich.ChainAt, 1.2f);
            }
            else if (world.Tick != _chainTick)
            {
                // After one tick, the old current spot becomes the previous spot. If ticks were
                // skipped, for example from 10 straight to 13, the previous spot snaps to the
                // current one so the orb does not glide across the gap.
                _chainPrev = world.Tick == _chainTick + 1 ? _chainCur : lich.ChainAt;
                _chainCur = lich.ChainAt;
                _chainTick = world.Tick;
            }

            // When this view's loop owns the simulation, the orb is blended between its last two
            // ticks by alpha. Otherwise the loop's own interpolation is asked, keyed by the chain
            // id.
            var at = _loop.OwnsSimulation
                ? _chainPrev + (_chainCur - _chainPrev) * SimScalar.FromSingle(alpha)
                : _loop.Interpolated(lich.ChainId, lich.ChainAt);
            // A nonzero pause end tick marks a paused chain. breath, below, swings between 0 and 1
            // only while paused.
            bool paused = lich.ChainPauseEndTick != 0;
            // The orb and its circles grow in over 0.18 seconds from the chain's start.
            float grow = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.time - _chainBorn) / 0.18f));
            float breath = paused ? 0.5f + 0.5f * Mathf.Sin(time * 24f) : 0f;

            // The inner circle is the chain's hit radius plus 0.1. The ring, painted next, shows
            // its jump range.
            var circle = BossTelegraphs.Circle(at, (float)Tuning.LichChainRadius + 0.1f);
            _guide.Paint(in circle, EnemyLook.TelegraphColour, 0.5f * breath, 0.4f * grow, true);
            var jump = BossTelegraphs.Ring(at, (float)Tuning.LichChainJumpRange, 0.35f);
            _guide.Paint(in jump, EnemyLook.TelegraphColour, 0f, (0.6f + 0.4f * breath) * grow, true);

            var centre = SimSpace.ToWorld(at, 1.2f);
            // Without the discs, for example when BuildOrb found no glint material, only the floor
            // telegraphs are drawn.
            if (_orbCore == null)
                return;
            // The main camera is cached on first use. With no camera, the discs face straight
            // down.
            if (_orbCamera == null)
                _orbCamera = Camera.main;
            var facing = _orbCamera != null ? _orbCamera.transform.rotation : Quaternion.Euler(90f, 0, 0);
            // The halo is drawn at twice the core's size. With grow 1, the sine at 0 and no
            // breath, the core is 2 across and the halo is 4.
            float scale = grow * (1f + 0.12f * Mathf.Sin(time * 11f) + 0.25f * breath);
            _orbCore.SetPositionAndRotation(centre, facing);
            _orbCore.localScale = Vector3.one * (2f * scale);
            _orbHalo.SetPositionAndRotation(centre, facing);
            _orbHalo.localScale = Vector3.one * (4f * scale);

            if (paused)
                _orbTrailAt = centre; // held at the seam: no motion, no trail
            else
                LayTrail(centre);
        }

        /// <summary>
        /// The path the orb really travelled: one mote per 0.14 of
        /// distance from the last mark, so the trail reads the same at any frame rate. A step
        /// longer than 3 units draws nothing and its far end becomes the next mark.
        /// </summary>
        private void LayTrail(Vector3 heart)
        {
            // Motes are laid 0.14 apart, starting from the last mark. A step of 0.5 gives 3 motes
            // at 0.14, 0.28 and 0.42, and the mark moves 0.42 so the remaining 0.08 carries over
            // to the next frame.
            var travel = heart - _orbTrailAt;
            float length = travel.magnitude;
            if (length > 3f)
            {
                _orbTrailAt = heart;
                return;
            }
            // Steps shorter than one spacing leave the mark in place, so slow motion builds up
            // distance until a mote is due.
            if (length < 0.14f || _orbTrail == null)
                return;
            var spark = new ParticleSystem.EmitParams { startColor = LichLook.ChainTrail };
            int segments = Mathf.FloorToInt(length / 0.14f);
            var step = travel / length;
            for (int i = 1; i <= segments; i++)
            {
                spark.position = _orbTrailAt + step * (i * 0.14f)
                    + UnityEngine.Random.insideUnitSphere * 0.08f;
                spark.startLifetime = 0.85f;
                spark.startSize = 2.1f * UnityEngine.Random.Range(0.92f, 1.08f);
                _orbTrail.Emit(spark, 1);
            }
            _orbTrailAt += step * (segments * 0.14f);

            // Each frame that lays motes has a 60% chance of one extra glint at the orb.
            if (UnityEngine.Random.value < 0.6f)
                Glints(heart, 1, 0.6f, 1.6f);
        }

        /// <summary>
        /// The orb's two billboard discs off the glint material, each with its own tint, and
        /// its trail system.
        /// </summary>
        private void BuildOrb()
        {
            // Once built, the discs are only switched back on. Both are created in the same call,
            // so the halo exists whenever the core does.
            if (_orbCore != null)
            {
                _orbCore.gameObject.SetActive(true);
                _orbHalo.gameObject.SetActive(true);
                return;
            }
            // The discs and trail borrow the glint system's material. Without it, or without a
            // parent, nothing is built and Chain skips the discs.
            var glow = _glints != null
                ? _glints.GetComponent<ParticleSystemRenderer>().sharedMaterial : null;
            if (glow == null || _shapes == null)
                return;
            var quad = Resources.GetBuiltinResource<Mesh>("Quad.fbx");
            _orbHalo = OrbDisc("ChainOrbHalo", quad, glow, LichLook.OrbHalo);
            _orbCore = OrbDisc("ChainOrbCore", quad, glow, LichLook.OrbCore);

            // World simulation space keeps the motes where they were laid while the orb moves on.
            var trail = new GameObject("ChainOrbTrail");
            trail.transform.SetParent(_shapes, false);
            _orbTrail = trail.AddComponent<ParticleSystem>();
            var main = _orbTrail.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSpeed = 0f;
            main.maxParticles = 300;
            var emission = _orbTrail.emission;
            emission.enabled = false; // bursts come from the step, at the orb's measured travel
            var shape = _orbTrail.shape;
            shape.enabled = false; // every position is given at emit
            var size = _orbTrail.sizeOverLifetime;
            size.enabled = true;
            // Each mote shrinks linearly to 12% of its start size over its life.
            size.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 1f, 1f, 0.12f));
            // Over its life each mote fades from white through pale blue to deep blue, with alpha
            // going from 1 to 0.7 to 0.
            var fade = new Gradient();
            fade.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(new Color(0.5f, 0.78f, 1f), 0.4f),
                    new GradientColorKey(new Color(0.18f, 0.42f, 1f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(0.7f, 0.5f),
                    new GradientAlphaKey(0f, 1f)
                });
            var color = _orbTrail.colorOverLifetime;
            color.enabled = true;
            color.color = fade;
            var trailRenderer = trail.GetComponent<ParticleSystemRenderer>();
            trailRenderer.sharedMaterial = glow;
            trailRenderer.shadowCastingMode = ShadowCastingMode.Off;
            trailRenderer.receiveShadows = false;
        }

        /// <summary>A world-space disc off the glow, tinted through its own property block.</summary>
        private Transform OrbDisc(string name, Mesh quad, Material glow, Color tint)
        {
            // Both discs share one material and take their separate colours from their own
            // property blocks, set through the dome colour id.
            var go = new GameObject(name);
            go.transform.SetParent(_shapes, false);
            go.AddComponent<MeshFilter>().sharedMesh = quad;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = glow;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            var block = new MaterialPropertyBlock();
            block.SetColor(DomeColorId, tint);
            renderer.SetPropertyBlock(block);
            return go.transform;
        }

        /// <summary>Chain gone (end, break): both discs off until the next one. The wake drains out.</summary>
        private void HideOrb()
        {
            // A _chainId of 0 means no chain is shown. Clearing it means the next live chain is
            // treated as new, even if it has the same id.
            if (_chainId == 0)
                return;
            _chainId = 0;
            if (_orbCore != null) _orbCore.gameObject.SetActive(false);
            if (_orbHalo != null) _orbHalo.gameObject.SetActive(false);
        }

        /// <summary>The jump itself — white glints at the orb.</summary>
        private void ChainJumped(Vec2 at)
        {
            // Fourteen glints are thrown at the orb's height at the jump spot.
            Glints(SimSpace.ToWorld(at, 1.2f), 14, 0.3f, 3f);
        }

        /// <summary>The victim: a burst of glints and one large pop at the orb.</summary>
        private void ChainHit(Vec2 at)
        {
            // Besides the 90 glints, one large, short mote goes out through the trail system, so
            // the trail's size and colour curves shape it over its 0.22-second life.
            var world = SimSpace.ToWorld(at, 1.2f);
            Glints(world, 90, 0.5f, 8f);
            if (_orbTrail != null)
            {
                var burst = new ParticleSystem.EmitParams
                {
                    position = world,
                    startColor = LichLook.OrbCore,
                    startLifetime = 0.22f,
                    startSize = 6f
                };
                _orbTrail.Emit(burst, 1);
            }
        }

        /// <summary>
        /// The chain's end: glints, mist and a final pop where the orb was.
        /// </summary>
        private void ChainEnded(Vec2 at)
        {
            // This pop is smaller but lasts longer than the hit pop (4.8 across for 0.3 seconds),
            // and comes with glints and 8 mist puffs.
            var off = SimSpace.ToWorld(at, 1.2f);
            Glints(off, 40, 0.6f, 5.5f);
            Mist(off, 8, 0.6f, 1.6f);
            if (_orbTrail != null)
            {
                var burst = new ParticleSystem.EmitParams
                {
                    position = off,
                    startColor = LichLook.OrbCore,
                    startLifetime = 0.3f,
                    startSize = 4.8f
                };
                _orbTrail.Emit(burst, 1);
            }
        }

        /// <summary>One pair of walls laid out as a V along their run, into
        /// <paramref name="pool"/> at <paramref name="slot"/>; the pool's arrays are kept per slot.
        /// </summary>
        private BossTelegraphs.Shape VBand(List<RimeWall> walls, int first, List<Vector4[]> pool, int slot)
        {
            // The points run from the first wall's far end to its near end, which is the V's
            // vertex, and on to the mate's far end. _vAt holds running distances, so a length of 4
            // gives 0, 4, 8. With no mate, the third point repeats the vertex and the band covers
            // the single wall.
            float length = (float)Tuning.LichWallLength;
            var wall = walls[first];
            var start = wall.Centre - wall.Axis * SimScalar.FromSingle(length * 0.5f);
            bool paired = first + 1 < walls.Count;
            var mate = paired ? walls[first + 1] : wall;
            _vPoints[0] = start + wall.Axis * SimScalar.FromSingle(length);
            _vPoints[1] = start;
            _vPoints[2] = paired ? mate.Centre + mate.Axis * SimScalar.FromSingle(length * 0.5f) : start;
            _vAt[0] = 0f; _vAt[1] = length; _vAt[2] = paired ? 2f * length : length;
            // The pool grows on demand with 32-entry arrays, so each slot keeps its own array from
            // frame to frame. _vPoints and _vAt are reused on every call.
            while (pool.Count <= slot)
                pool.Add(new Vector4[32]);
            return BossTelegraphs.Polyline(_vPoints, _vAt,
                0, (float)Tuning.LichWallBlastHalf, length, length, pool[slot]);
        }

        /// <summary>Every wall pair's band, into <paramref name="into"/>.</summary>
        private void WallBands(BossState s, List<BossTelegraphs.Shape> into)
        {
            // Walls are taken two at a time, with slot counting the pairs: five walls give slots
            // 0, 1 and 2, and the last slot holds one unpaired wall.
            var walls = s.Lich.Walls;
            for (int i = 0, slot = 0; i < walls.Count; i += 2, slot++)
                into.Add(VBand(walls, i, _vBands, slot));
        }

        /// <summary>A fading flash along the struck walls' bands, timed from the hit.</summary>
        private void WallFlash()
        {
            // Negative infinity means no flash is running.
            if (float.IsNegativeInfinity(_wallsBurstAt))
                return;
            // at runs from 0 to 1 over WallFlashSeconds. Once it reaches 1, the flash and its wall
            // copy are cleared.
            float at = (Time.time - _wallsBurstAt) / WallFlashSeconds;
            if (at >= 1f)
            {
                _wallsBurstAt = float.NegativeInfinity;
                _wallsFlash.Clear();
                return;
            }
            var colour = LichLook.StrikeFlash(at);
            for (int i = 0, slot = 0; i < _wallsFlash.Count; i += 2, slot++)
            {
                var ribbon = VBand(_wallsFlash, i, _vFlashes, slot);
                // The fill is 0.6 × (1 − at) and the alpha is (1 − at)^1.3, so at 0.5 they are 0.3
                // and about 0.41.
                _guide.Paint(in ribbon, colour, 0.6f * (1f - at), Mathf.Pow(1f - at, 1.3f), true);
            }
        }

        /// <summary>
        /// Keeps the wall slots in step with the simulated walls; true when the walls were
        /// just dispelled.
        /// </summary>
        private bool TrackWalls(BossState s, StateId id, float fine, float time, float dt)
        {
            // This returns true only after calling DispelWalls when the simulated walls are gone
            // but _wallsSeen still holds some.
            var walls = s.Lich.Walls;
            if (walls.Count == 0)
            {
                if (_wallsSeen.Count == 0)
                    return false;
                DispelWalls();
                return true;
            }

            // If the count or any centre or axis differs, every standing slot is hidden and all
            // walls are stood again from index 0, so a change to one wall restands all of them.
            if (!SameWalls(walls))
            {
                foreach (var standing in _wallSlots)
                    if (standing.Standing)
                        Hide(standing);
                _wallsSeen.Clear();
                _wallsSeen.AddRange(walls);
                for (int i = 0; i < walls.Count; i++)
                    Stand(Slot(i), walls[i], i);
            }

            // During the RimeWall fuse, rise follows time over WallRiseSeconds and charge follows
            // the state's phase. Outside the fuse, walls stand at full height with no charge.
            bool raising = id == new StateId(AiAttack.RimeWall, AiStage.Fuse);
            _wallRise = raising ? Mathf.Clamp01(StateClock.Since(in s.Ai, fine) / WallRiseSeconds) : 1f;
            _wallCharge = raising ? Mathf.Clamp01(StateClock.Phase(in s.Ai, fine)) : 0f;
            for (int i = 0; i < _wallSlots.Count; i++)
                if (_wallSlots[i].Standing)
                    DrawStanding(_wallSlots[i], i, time, dt);
            return false;
        }

        private bool SameWalls(List<RimeWall> walls)
        {
            // The comparison is by position and in order, so the same walls in a different order
            // count as changed.
            if (walls.Count != _wallsSeen.Count)
                return false;
            for (int i = 0; i < walls.Count; i++)
                if (walls[i].Centre != _wallsSeen[i].Centre || walls[i].Axis != _wallsSeen[i].Axis)
                    return false;
            return true;
        }

        /// <summary>Spikes along both faces of every new wall, with mist and glints at its centre.</summary>
        private void OnWallsRaised()
        {
            // The walls are read from the loop's world, not from a passed state. With no loop or
            // no boss, nothing is spawned.
            var boss = _loop?.World.Boss;
            if (boss == null)
                return;
            var halfScalar = SimScalar.Half;
            float half = (float)(Tuning.LichWallLength * halfScalar);
            foreach (var wall in boss.Lich.Walls)
            {
                // The normal is the axis turned a quarter turn on the ground plane.
                var normal = new Vec2(-wall.Axis.Y, wall.Axis.X);
                for (int i = 0; i < 4; i++)
                {
                    // The spikes sit at the centres of four equal segments, jittered by up to 0.2:
                    // a length of 4 gives −1.5, −0.5, 0.5 and 1.5.
                    float along = -half + (i + 0.5f) * (float)Tuning.LichWallLength / 4f
                        + UnityEngine.Random.Range(-0.2f, 0.2f);
                    // side takes only the values −1 and +1, one for each face.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        // Each spike leans outward from its face and upward.
                        Vector3 lean = SimSpace.ToWorld(normal * (SimScalar)side, 0f) * 0.9f + Vector3.up;
                        // Each spike stands off the wall's centre line by half the wall's
                        // thickness plus a fixed margin given as a raw scalar.
                        var spot = wall.Centre + wall.Axis * SimScalar.FromSingle(along)
                            + normal * ((SimScalar)side * (Tuning.LichWallThickness * halfScalar + SimScalar.FromRaw(515396064L)));
                        AddSpike(spot, UnityEngine.Random.Range(0.45f, 0.75f), lean,
                            UnityEngine.Random.Range(0.25f, 0.35f), false, false, WallRiseSeconds, 0.55f, 0f);
                    }
                }
                // Each wall also gets 14 mist puffs and 22 glints at its centre.
                Mist(SimSpace.ToWorld(wall.Centre, 0.2f), 14, 1.4f, 1.3f);
                Glints(SimSpace.ToWorld(wall.Centre, 1f), 22, 1.6f, 3.5f);
            }
        }
    }
}
