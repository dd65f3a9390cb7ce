/*
 * Draws the Warden boss's hold mechanic each frame from a WardenState snapshot, without changing
 * any combat state. Step is the per-frame entry point. It copies up to four hold positions and
 * eases several 0..1 fade values with MoveTowards by dt. It then paints the collapse tell, and
 * between BeginPaint and EndPaint it paints the dome fields, the collapse rings and the shell ring
 * through one BossTelegraphs painter, while positioning hemisphere renderers, lightning tethers
 * and a rebuilt wall mesh. Struck records a time that Flash turns into a short decay used by both
 * domes and shell. Clear and Destroy hide or release what the constructor built.
 */
using System.Collections.Generic;
using Conflux.Characters;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using Vec2 = Conflux.Sim.Vec2;

namespace Conflux.Presentation
{
    // The Warden's hold: a lit field and a dome over each held point, tethers back to
    // the boss, the collapse rings with their wall, and the boss's own shell. Owns no
    // combat state — it only reads the Warden's state.
    public sealed class WardenHoldView
    {
        /// <summary>
        /// The wall ring is sampled at angles 0 through 96 inclusive, so the last sample lands on
        /// the first and the strip closes.
        /// </summary>
        const int WallSegments = 96;
        /// <summary>
        /// Tether divides the point index by 13, which is TetherPoints - 1, so the last point
        /// reaches the dome when the tether is fully extended.
        /// </summary>
        const int TetherPoints = 14;
        /// <summary>
        /// Property IDs are resolved once and written through the shared property block, so
        /// per-renderer colours never touch the shared material.
        /// </summary>
        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int FlashId = Shader.PropertyToID("_Flash");
        static readonly int BaseId = Shader.PropertyToID("_Base");
        static readonly int SpecId = Shader.PropertyToID("_Spec");
        static readonly int CapId = Shader.PropertyToID("_Cap");
        static readonly int FresnelId = Shader.PropertyToID("_FresnelPower");

        readonly BossTelegraphs _floor;
        /// <summary>
        /// One block serves every dome and the shell; each use first refills it from the target
        /// renderer with GetPropertyBlock, then sets every value it draws with.
        /// </summary>
        readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        readonly Mesh _shellMesh;
        readonly Transform _shell;
        readonly MeshRenderer _renderer;

        // The hold domes, one per held point, each with a tether back to the boss.
        readonly Vec2[] _rifts = new Vec2[4];
        /// <summary>
        /// These fixed arrays of four share indices: slot i of _rifts, _domes, _tethers, _tether
        /// and _held all describe the same held point.
        /// </summary>
        readonly MeshRenderer[] _domes = new MeshRenderer[4];
        /// <summary>
        /// Reused every frame so building the tell shapes allocates nothing.
        /// </summary>
        readonly List<BossTelegraphs.Shape> _tell = new List<BossTelegraphs.Shape>();
        readonly LineRenderer[] _tethers = new LineRenderer[4];
        /// <summary>
        /// Per-tether extension from 0 to 1; it scales how far along the line the points reach, so
        /// a tether grows out from the boss.
        /// </summary>
        readonly float[] _tether = new float[4];
        readonly Vector3[] _tetherPoints = new Vector3[TetherPoints];
        /// <summary>
        /// Wall vertex, colour, UV and index buffers are cleared once per bursting frame in Rings,
        /// appended by Wall for each origin, then uploaded together.
        /// </summary>
        readonly List<Vector3> _wallPoints = new List<Vector3>();
        readonly List<Color> _wallColours = new List<Color>();
        readonly List<Vector2> _wallUvs = new List<Vector2>();
        readonly List<int> _wallQuads = new List<int>();
        readonly Mesh _wallMesh;
        readonly MeshRenderer _wall;
        readonly float[] _held = new float[4];
        /// <summary>
        /// Number of valid _rifts entries; it keeps its last value when the holds end, so the domes
        /// fade out at their last positions while _rise falls.
        /// </summary>
        int _count;
        /// <summary>
        /// Eased hold visibility: with holds present it climbs to 1 over 0.4 s, without them it
        /// drops to 0 over 0.12 s.
        /// </summary>
        float _rise;
        float _shellRise;
        float _open;
        /// <summary>
        /// Starting at negative infinity makes Flash clamp to 0 until the first Struck.
        /// </summary>
        float _flashAt = float.NegativeInfinity;
        public WardenHoldView(Renderer prototype, Transform parent, Material arc)
        {
            _floor = new BossTelegraphs(prototype, parent, "WardenHold");
            // Tethers and the wall need the arc material; without it they stay null and every
            // drawing path skips them.
            if (arc != null)
            {
                for (int i = 0; i < _tethers.Length; i++)
                {
                    // Tethers start hidden; Tether enables each one once its extension is above 0.
                    _tethers[i] = Lightning.Line(parent, "WardenHoldTether", arc, TetherPoints);
                    _tethers[i].enabled = false;
                }

                // The collapse wall: an open strip of quads rebuilt each frame around each ring.
                _wallMesh = new Mesh { name = "WardenCollapseWall" };
                // Marked dynamic because Rings rewrites the whole mesh on every bursting frame.
                _wallMesh.MarkDynamic();
                var go = new GameObject("WardenCollapseWall");
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = _wallMesh;
                _wall = go.AddComponent<MeshRenderer>();
                _wall.sharedMaterial = arc;
                _wall.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _wall.receiveShadows = false;
                _wall.enabled = false;
            }

            var material = Resources.Load<Material>("WardenNovaDome");
            // Without this material no shell or domes exist, and Shell and Dome return early on
            // their null checks.
            if (material == null) return;

            // Must be built before the Hemisphere calls, which assign it as each renderer's shared
            // mesh.
            _shellMesh = ForgeVentShield.ShellMesh(180f);
            _renderer = Hemisphere("WardenHoldShell", material, parent);
            _shell = _renderer.transform;
            // All four domes share one mesh and material; their differing colours come only
            // through the property block.
            for (int i = 0; i < _domes.Length; i++) _domes[i] = Hemisphere("WardenHoldDome", material, parent);
        }

        /// <summary>
        /// Builds a hemisphere object under parent with shadows off and leaves it inactive, so
        /// nothing shows until Dome or Shell activates it.
        /// </summary>
        MeshRenderer Hemisphere(string name, Material material, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = _shellMesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            go.SetActive(false);
            return renderer;
        }

        // A hit on the boss: flashes the shell while it stands.
        public void Struck()
        {
            // A hit while the shell is fully down records nothing, so it produces no flash.
            if (_shellRise > 0f) _flashAt = Time.time;
        }

        // One frame: read the Warden's state and draw it.
        public void Step(WardenState state, Vec2 centre, float fine, float dt, Vec2 wallCentre, float wallRadius)
        {
            // Positions are refreshed only while holds exist, capped at four; any further domes in
            // the state are not drawn.
            bool holds = state.HoldDomes.Count > 0;
            if (holds)
            {
                _count = Mathf.Min(state.HoldDomes.Count, _rifts.Length);
                for (int i = 0; i < _count; i++) _rifts[i] = state.HoldDomes[i];
            }

            // Example while rising: with dt = 0.016 each step is 0.016 / 0.4 = 0.04, so _rise
            // reaches 1 after 25 frames.
            _rise = Mathf.MoveTowards(_rise, holds ? 1f : 0f, dt / (holds ? 0.4f : 0.12f));

            bool charging = state.Ai.State == new StateId(AiAttack.RiftHold, AiStage.WindUp);
            bool open = state.Ai.State == new StateId(AiAttack.RiftHold, AiStage.Bursting);
            // Wind-up progress from 0 to 1 while charging; in every other state it is 0.
            float charge = charging ? Mathf.Clamp01(StateClock.Phase(in state.Ai, fine)) : 0f;

            // The shell rises or sinks over 0.3 s and opens or closes over 0.4 s, each eased
            // separately.
            _shellRise = Mathf.MoveTowards(_shellRise, WardenLook.ShellUp(state) ? 1f : 0f, dt / 0.3f);
            _open = Mathf.MoveTowards(_open, WardenLook.ShellOpen(state) ? 1f : 0f, dt / 0.4f);

            // Draw order: the telegraph first, then the domes, the rings and the shell.
            Tell(state, charging, charge, fine, wallCentre, wallRadius);
            // The tell goes through Telegraph before BeginPaint; everything painted after this
            // call belongs to this frame's Paint batch until EndPaint.
            _floor.BeginPaint();
            Domes(state, centre, fine, dt, charge);
            if (open) Rings(state, fine, wallCentre, wallRadius);
            // The wall renderer is shown only while bursting; outside that state Rings is not
            // called, and the mesh keeps its last contents but is hidden.
            if (_wall != null) _wall.enabled = open;
            Shell(state, centre);
            _floor.EndPaint();
        }

        // The collapse tell: one shape per held point while the collapse winds up.
        void Tell(WardenState state, bool tell, float charge, float fine, Vec2 wallCentre, float wallRadius)
        {
            // Cleared every frame, so an empty list is passed whenever the collapse is not winding
            // up.
            _tell.Clear();
            if (tell)
            {
                for (int i = 0; i < state.HoldDomes.Count; i++)
                {
                    _tell.Add(WardenLook.CollapseTellShape(state.HoldDomes[i], wallCentre, wallRadius));
                }
            }

            // Seconds left in the wind-up; for example, 30 ticks left at 0.05 s per tick gives
            // 1.5. Outside the wind-up it is a fixed 1.
            float hold = tell
                ? (state.Ai.StateEndTick - fine) * (float)Tuning.TickSeconds
                : 1f;
            _floor.Telegraph(_tell, EnemyLook.TelegraphColour, charge, hold, false);
        }

        // 1 → 0 over ~0.18 s after the shell takes a hit while it stands.
        float Flash() => Mathf.Clamp01(1f - (Time.time - _flashAt) / 0.18f);

        /// <summary>
        /// Walks all four dome slots; slots beyond _count, or every slot once _rise is 0, are
        /// hidden and their tether extension reset.
        /// </summary>
        void Domes(WardenState state, Vec2 centre, float fine, float dt, float charge)
        {
            // SmoothStep eases the linear _rise so the domes start and stop growing gently.
            float raised = Mathf.SmoothStep(0f, 1f, _rise);
            float radius = (float)Tuning.WardenDomeRadius;
            float tick = (float)fine;
            bool released = state.Ai.State == new StateId(AiAttack.RiftHold, AiStage.Bursting);
            float releasedSeconds = (float)Tuning.TickSeconds;
            // While bursting this is 1 at the state's first tick and reaches 0 after 0.2 s.
            float released01 = released
                ? Mathf.Clamp01(1f - (fine - state.Ai.StateStartTick) * releasedSeconds / 0.2f)
                : 0f;
            float flash = Flash();
            float rattle = WardenLook.DomeRattle(charge);
            float force = WardenLook.DomeCharge(charge);
            float stand = WardenLook.DomeStand(charge, released);
            Color tone = WardenLook.DomeTone(state.Current);
            for (int i = 0; i < _domes.Length; i++)
            {
                if (i >= _count || _rise <= 0f)
                {
                    // Resetting the extension makes the tether grow again from the boss when the
                    // slot is next shown.
                    _tether[i] = 0f;
                    if (_domes[i] != null) _domes[i].gameObject.SetActive(false);
                    if (_tethers[i] != null) _tethers[i].enabled = false;
                    continue;
                }

                // A dome counts as held only if its index is still inside HoldDomes and bit i of
                // DomesHeld is set; for example, a mask of 0b0101 holds points 0 and 2.
                bool held = i < state.HoldDomes.Count && (state.DomesHeld & (1 << i)) != 0;
                _held[i] = Mathf.MoveTowards(_held[i], held ? 1f : 0f, dt / 0.15f);
                // Only unheld domes flare, taking the stronger of the hit flash and the burst
                // flash.
                float charged = held ? 0f : Mathf.Max(flash, released01);

                // The point's field: a lit disc on the floor with a bright ring at its
                // edge, the dome jittering ever harder through the charge.
                float t = tick * (float)Tuning.TickSeconds * 31f;
                // Two sines at different rates, each with a per-index phase, so the domes do not
                // shake in step; rattle sets the amplitude.
                var jitter = new Vec2(
                    SimScalar.FromSingle(rattle * Mathf.Sin(t + i * 2.1f)),
                    SimScalar.FromSingle(rattle * Mathf.Sin(t * 1.37f + i * 4.3f)));
                // Both floor multipliers scale with the charge force, so the disc and its edge
                // brighten as the charge builds.
                float disc = 1.8f * force;
                float band = 3.2f * force;
                // Alpha runs from 0.1 when unheld to 0.26 when held, and doubles at full flare.
                var base01 = new Color(tone.r * disc, tone.g * disc, tone.b * disc,
                    Mathf.Lerp(0.1f, 0.26f, _held[i]) * (1f + charged));
                float grown = radius * stand;
                // Floor shapes are skipped while the grown radius is tiny; the same test hides the
                // dome.
                if (grown > 0.01f)
                {
                    _floor.Paint(BossTelegraphs.Circle(_rifts[i], grown), base01, 0f, raised, false);
                    // The edge band is 0.22 wide, or the whole radius if that is smaller.
                    _floor.Paint(
                        BossTelegraphs.Ring(_rifts[i], grown, Mathf.Min(0.22f, grown)),
                        new Color(tone.r * band, tone.g * band, tone.b * band, 1f),
                        0f, raised, false);
                }

                // The dome is placed at the jittered point while the floor shapes stay still;
                // force - 1 means a force of 1 adds no extra glow.
                Dome(_domes[i], _rifts[i] + jitter, grown * 2f, raised, tone, _held[i], charged, force - 1f, grown > 0.01f);
                Tether(i, state, centre, _tethers[i], held, raised, charged, tick, dt);
            }
        }

        /// <summary>
        /// Positions one hemisphere and sets its shading from hold, flare and charge.
        /// </summary>
        void Dome(MeshRenderer dome, Vec2 at, float diameter, float fade, Color core,
            float held, float flare, float charge, bool visible)
        {
            if (dome == null) return;
            dome.gameObject.SetActive(visible);
            if (!visible) return;
            dome.transform.position = SimSpace.ToWorld(at, 0.04f);
            // Height scales with fade but never below 1%, so a fading dome flattens instead of
            // collapsing to zero.
            dome.transform.localScale = new Vector3(diameter, diameter * Mathf.Max(fade, 0.01f), diameter);
            // Example: fully held, no flare and no charge gives 1.7 × 1.25 = 2.125.
            float gain = 1.7f * (1f + 0.25f * held + 2.6f * flare + charge);
            dome.GetPropertyBlock(_block);
            _block.SetColor(ColorId, new Color(core.r * gain, core.g * gain, core.b * gain, 0.85f * fade));
            _block.SetFloat(FlashId, 0f);
            _block.SetFloat(BaseId, Mathf.Lerp(0.05f, 0.2f, held) + 0.45f * flare + 0.12f * charge);
            _block.SetFloat(FresnelId, 2.4f);
            _block.SetFloat(SpecId, 0.8f * (1f + flare));
            _block.SetFloat(CapId, 0.25f + 0.3f * flare);
            dome.SetPropertyBlock(_block);
        }

        // A pale filament from the boss to each dome, bowed and shimmering along its length.
        void Tether(int index, WardenState state, Vec2 centre, LineRenderer line, bool held,
            float fade, float flare, float tick, float dt)
        {
            // Eases the tether's extension, then lays out a bowed line from the boss to one dome.
            if (line == null) return;
            // The target is 1 only while the shell is up and WardenLook allows a tether for this
            // held state; it is reached over 0.12 s.
            _tether[index] = Mathf.MoveTowards(_tether[index],
                WardenLook.ShellUp(state) && WardenLook.TetherShows(held) ? 1f : 0f, dt / 0.12f);
            line.enabled = _tether[index] > 0f;
            if (!line.enabled) return;

            Vector3 from = SimSpace.ToWorld(centre, 1.4f);
            Vector3 to = SimSpace.ToWorld(_rifts[index], 1.4f);
            Vector3 d = to - from;
            // A horizontal vector at right angles to the tether; when the ends almost coincide it
            // falls back to forward rather than normalizing a near-zero vector.
            Vector3 side = Vector3.Cross(d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward, Vector3.up);
            // The shimmer value changes only every two ticks, so the bow pattern steps rather than
            // flows.
            float shimmer = Mathf.Floor(tick / 2f);
            for (int i = 0; i < TetherPoints; i++)
            {
                // Example: at extension 0.5 the last point sits halfway between the boss and the
                // dome.
                float along = i / 13f * _tether[index];
                // The two end points get no bow, so the tether stays attached at both ends.
                float bow = i == 0 || i == TetherPoints - 1
                    ? 0f
                    : Mathf.Sin(i * 11f + shimmer * 5f + index) * 0.28f;
                _tetherPoints[i] = Vector3.Lerp(from, to, along) + side * bow + Vector3.up * bow * 0.4f;
            }

            line.SetPositions(_tetherPoints);
            // The line thickens from 0.32 to 0.6 as flare goes from 0 to 1.
            line.widthMultiplier = Mathf.Lerp(0.32f, 0.6f, flare);
            float gain = 2.4f * (1f + 2.6f * flare);
            var tone = WardenLook.TetherTone(state.Current);
            // Alpha follows the dome's raised fade, so tether and dome appear together.
            var legible = new Color(tone.r * gain, tone.g * gain, tone.b * gain, fade);
            line.startColor = legible;
            line.endColor = legible;
        }

        // The Collapse Wall. Each collapse origin draws its ring: a banded body, a hot
        // core, the second band's edge, and the wall rising from it. The body's edge
        // fades out shortly after the collapse opens, and the whole ring fades out as
        // the collapse ends.
        void Rings(WardenState state, float fine, Vec2 wallCentre, float wallRadius)
        {
            // Every origin uses the same front radius this frame.
            float radius = WardenLook.CollapseFront(state, fine);
            float band = (float)Tuning.ExhaustPulseBand;
            float second = band * 0.5f;
            float tickSeconds = (float)Tuning.TickSeconds;
            // Stays at 1 until the last 0.25 s of the state, then falls to 0 at StateEndTick.
            float resting = Mathf.Clamp01((state.Ai.StateEndTick - fine) * tickSeconds / 0.25f);
            // Starts at 1 when the collapse opens and reaches 0 within 0.2 s; only the body paint
            // uses it.
            float opening = Mathf.Clamp01(1f - (fine - state.Ai.StateStartTick) * tickSeconds / 0.2f);
            var body = WardenLook.CollapseBand(state.Current);
            var hot = WardenLook.CollapseHot(state.Current);

            // Cleared once before the loop so every origin's wall ends up in one mesh.
            _wallPoints.Clear();
            _wallColours.Clear();
            _wallUvs.Clear();
            _wallQuads.Clear();
            foreach (var rift in state.CollapseOrigins)
            {
                // The front: the full band, then its hot core.
                _floor.Paint(BossTelegraphs.RingWalled(rift, radius, band, wallCentre, wallRadius),
                    body, 0.8f * opening, resting, true);
                // The hot core is the same ring at 45% of the band width.
                _floor.Paint(BossTelegraphs.RingWalled(rift, radius, band * 0.45f, wallCentre, wallRadius),
                    hot, 0f, resting, false);

                // The second band's own edge.
                _floor.Paint(
                    BossTelegraphs.RingWalled(rift, radius + second - 0.11f, 0.22f, wallCentre, wallRadius),
                    WardenLook.CollapseEdge, 0f, resting, false);

                // The wall: one continuous line, bright enough to need no posts.
                Wall(rift, radius + second, fine * tickSeconds, resting, hot, wallCentre, wallRadius);
            }

            // Floor rings are still painted when there is no wall mesh; only the mesh upload is
            // skipped.
            if (_wallMesh == null) return;
            // Clearing first keeps the new vertex data from being checked against the previous
            // frame's triangle indices.
            _wallMesh.Clear();
            _wallMesh.SetVertices(_wallPoints);
            _wallMesh.SetColors(_wallColours);
            _wallMesh.SetUVs(0, _wallUvs);
            _wallMesh.SetTriangles(_wallQuads, 0);
            // Needed because the vertices move every frame; stale bounds could let the wall be
            // culled while on screen.
            _wallMesh.RecalculateBounds();
            // Wall vertices are already in world coordinates, so the object sits at the origin
            // with no rotation.
            _wall.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
        }

        // One Collapse Wall ring: hot at its foot, fading to clear at the top, its
        // height flickering around the ring and over time, cut where it leaves the arena.
        void Wall(Vec2 rift, float radius, float clock, float fade, Color hot, Vec2 wallCentre, float wallRadius)
        {
            // Appends one ring's vertices and triangles to the shared wall buffers.
            if (_wallMesh == null) return;

            float cx = (float)rift.X;
            float cz = (float)rift.Y;
            float ecx = (float)wallCentre.X;
            float ecz = (float)wallCentre.Y;
            // Squared radius, so the arena test needs no square root.
            float limit = wallRadius * wallRadius;
            const float floorHeight = 0.04f;
            // The foot colour carries the fade and the top is fully clear; vertex colour
            // interpolation makes the vertical fade.
            var hotColour = new Color(hot.r * 2.6f, hot.g * 2.6f, hot.b * 2.6f, fade);
            var coolColour = new Color(hot.r, hot.g, hot.b, 0f);
            // True once the previous sample was added, meaning a quad may join it to the current
            // one.
            bool open = false;
            for (int i = 0; i <= WallSegments; i++)
            {
                // The last sample, i = 96, lands at 2π on top of the first, closing the ring when
                // it is wholly inside.
                float a = i * Mathf.PI * 2f / WallSegments;
                float x = cx + Mathf.Cos(a) * radius;
                float z = cz + Mathf.Sin(a) * radius;
                float dx = x - ecx;
                float dz = z - ecz;
                // A sample outside the arena adds nothing and breaks the strip; the next inside
                // sample starts a fresh run.
                if (dx * dx + dz * dz > limit)
                {
                    open = false;   // the strip breaks where the ring leaves the arena
                    continue;
                }

                // The product of the sines stays within −1..1, so height ranges from 2.8 × 0.3 =
                // 0.84 to 2.8.
                float height = 2.8f * (0.65f + 0.35f * Mathf.Sin(a * 13f + clock * 19f) * Mathf.Sin(a * 5f - clock * 11f));
                // b is this pair's bottom vertex; the previous pair sits at b − 2 (bottom) and b −
                // 1 (top).
                int b = _wallPoints.Count;
                _wallPoints.Add(new Vector3(x, floorHeight, z));
                _wallPoints.Add(new Vector3(x, floorHeight + height, z));
                _wallColours.Add(hotColour);
                _wallColours.Add(coolColour);
                // U runs once around the ring; V is 0.5 at the foot and 1 at the top.
                _wallUvs.Add(new Vector2(i / (float)WallSegments, 0.5f));
                _wallUvs.Add(new Vector2(i / (float)WallSegments, 1f));
                if (open)
                {
                    // Two triangles join the previous pair to this one to form one quad of the
                    // wall.
                    _wallQuads.Add(b - 2); _wallQuads.Add(b - 1); _wallQuads.Add(b);
                    _wallQuads.Add(b); _wallQuads.Add(b - 1); _wallQuads.Add(b + 1);
                }

                open = true;
            }
        }

        // The Warden's shell: a hemisphere over the boss that rises and opens with the
        // fight and flares when struck, with its ring on the floor.
        void Shell(WardenState state, Vec2 centre)
        {
            // Shows the shell while _shellRise is above 0 and alpha is visible, sets its shading,
            // and paints its floor ring.
            if (_shell == null) return;
            if (_shellRise <= 0f)
            {
                _shell.gameObject.SetActive(false);
                return;
            }

            float raised = Mathf.SmoothStep(0f, 1f, _shellRise);
            // The shell is scaled by 11, and its floor ring uses half that, 5.5.
            float radius = 11f;
            _shell.gameObject.SetActive(true);
            _shell.position = SimSpace.ToWorld(centre, 0.04f);
            _shell.localScale = new Vector3(radius, radius * Mathf.Max(raised, 0.01f), radius);

            float flash = Flash();
            // Example: at a full flash the brightness scale is 1.15 × 4 = 4.6.
            float scale = 1.15f * (1f + 3f * flash);
            var colour = WardenLook.ShellTone(state.Current);
            float alpha = WardenLook.ShellAlpha(_open);
            // At near-zero alpha the shell is hidden instead of drawn.
            if (alpha <= 0.002f)
            {
                _shell.gameObject.SetActive(false);
                return;
            }

            _renderer.GetPropertyBlock(_block);
            _block.SetColor(ColorId, new Color(colour.r * scale, colour.g * scale, colour.b * scale, alpha * raised));
            _block.SetFloat(FlashId, 0f);
            _block.SetFloat(BaseId, WardenLook.ShellBase(_open) + 0.45f * flash);
            _block.SetFloat(FresnelId, 2.4f);
            _block.SetFloat(SpecId, 0.9f * (1f + flash));
            _block.SetFloat(CapId, 0.25f + 0.3f * flash);
            _renderer.SetPropertyBlock(_block);

            // The ring width is min(0.22, 5.5), which is 0.22.
            _floor.Paint(BossTelegraphs.Ring(centre, radius * 0.5f, Mathf.Min(0.22f, radius * 0.5f)),
                new Color(colour.r * 1.6f, colour.g * 1.6f, colour.b * 1.6f,
                    WardenLook.ShellRingAlpha(_open)), 0f, raised, false);
        }

        /// <summary>Forget an encounter (a new run, or combat leaving the room).</summary>
        public void Clear()
        {
            // Zeroing the eased values makes everything grow again from nothing at the next
            // encounter.
            _rise = _shellRise = _open = 0f;
            _count = 0;
            // Held and tether values reset so a reused slot does not start partway lit.
            System.Array.Clear(_held, 0, _held.Length);
            System.Array.Clear(_tether, 0, _tether.Length);
            foreach (var dome in _domes) if (dome != null) dome.gameObject.SetActive(false);
            foreach (var line in _tethers) if (line != null) line.enabled = false;
            if (_wall != null) _wall.enabled = false;
            // The painter also forgets its shapes, so no floor paint carries over.
            _floor.Clear();
            if (_shell != null) _shell.gameObject.SetActive(false);
        }

        /// <summary>Release the internally generated render objects and meshes.</summary>
        public void Destroy()
        {
            // Releases the painter, then the objects and meshes this class built.
            _floor.Destroy();
            foreach (var dome in _domes) if (dome != null) Release(dome.gameObject);
            foreach (var tether in _tethers) if (tether != null) Release(tether.gameObject);
            if (_wall != null) Release(_wall.gameObject);
            Release(_wallMesh);
            Release(_shellMesh);
        }

        /// <summary>
        /// Destroys the object in play mode and with DestroyImmediate otherwise; the null check
        /// uses Unity's object comparison.
        /// </summary>
        static void Release(Object value)
        {
            if (value == null) return;
            if (Application.isPlaying) Object.Destroy(value);
            else Object.DestroyImmediate(value);
        }
    }
}
