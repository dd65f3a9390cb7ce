/*
 * Draws a glowing circular seat under a boss: a filled well disc, a brighter rim disc and a set of
 * spinning partial-ring arcs, all cloned from a footprint renderer and coloured through one shared
 * MaterialPropertyBlock. The static entry points (Intro, Sink, CloseSunk, CloseAll, CloseFor,
 * ReconcileSunkSeat) act on a single current seat held in a static field. They mostly just set
 * timestamps, and LateUpdate turns those into an opening amount, a closing fade and a colour blend
 * on every frame. ReconcileSunkSeat compares the simulation's boss state with the presentation
 * tick so that a sunk seat is removed only once playback reaches the tick where the sink ended.
 */
using UnityEngine;
using Conflux.Game;
using Conflux.Sim;

namespace Conflux.Presentation
{
    public sealed class BossSeat : MonoBehaviour
    {
        /// <summary>
        /// Length of the closing fade; closing times are set this far before the seat should be
        /// fully gone.
        /// </summary>
        public const float CloseSeconds = 0.45f;
        public const float SameSpot = 0.5f;

        public const float HoldGiveUpSeconds = 120f;

        const float Lift = 0.006f;

        /// <summary>
        /// Seat layout: Size.x is the full disc radius and each Arcs entry is (radius fraction, gap
        /// in degrees, spin in degrees per second).
        /// </summary>
        public readonly struct Style
        {
            public readonly Vector2 Size;

            public readonly Vector3[] Arcs;

            public Style(Vector2 size, params Vector3[] arcs)
            {
                Size = size;
                Arcs = arcs;
            }
        }

        /// <summary>
        /// Every enemy kind currently gets this style: an outer arc at 0.72 of the radius with a
        /// 140 degree gap spinning +160 deg/s, and an inner one at 0.42 with a 170 degree gap
        /// spinning -230 deg/s.
        /// </summary>
        public static readonly Style Shared = new Style(new Vector2(3.1f, 3.1f),
            new Vector3(0.72f, 140f, 160f),
            new Vector3(0.42f, 170f, -230f));

        static readonly int ColorId = Shader.PropertyToID("_Color");
        static readonly int SizeId = Shader.PropertyToID("_Size");
        static readonly int ProgressId = Shader.PropertyToID("_Progress");
        static readonly int FillId = Shader.PropertyToID("_Fill");
        static readonly int BodyId = Shader.PropertyToID("_Body");
        static readonly int FlashId = Shader.PropertyToID("_Flash");
        static readonly int FillModeId = Shader.PropertyToID("_FillMode");
        static readonly int BeadId = Shader.PropertyToID("_Bead");
        static readonly int PartId = Shader.PropertyToID("_Part");
        static readonly int StripeId = Shader.PropertyToID("_Stripe");
        static readonly int BodyLevelId = Shader.PropertyToID("_BodyLevel");
        static readonly int RingId = Shader.PropertyToID("_Ring");
        static readonly int RimLevelId = Shader.PropertyToID("_RimLevel");
        static readonly int ShapeId = Shader.PropertyToID("_Shape");
        static readonly int ArcCosId = Shader.PropertyToID("_ArcCos");
        static readonly int CornerId = Shader.PropertyToID("_Corner");
        static readonly int RadiiId = Shader.PropertyToID("_Radii");
        static readonly int CapsuleAId = Shader.PropertyToID("_CapsuleA");
        static readonly int CapsuleBId = Shader.PropertyToID("_CapsuleB");
        static readonly int CapsuleCId = Shader.PropertyToID("_CapsuleC");

        /// <summary>
        /// The one seat the static methods act on; an older seat may still be fading out after it
        /// has been replaced here.
        /// </summary>
        static BossSeat _current;

        Renderer _well;
        Renderer _rim;
        Renderer[] _arcs;
        MaterialPropertyBlock _block;
        EnemyKind _kind;
        Style _style;
        /// <summary>
        /// Only seats made through Begin animate themselves in LateUpdate; a seat made directly
        /// with Create must have Draw called by its owner.
        /// </summary>
        bool _selfDriven;
        bool _sunk;
        /// <summary>
        /// World tick at which the sink was first seen to be over; cleared again if the boss turns
        /// out to be still sunk.
        /// </summary>
        int? _confirmedClosedTick;
        Vec2 _centre;
        float _born;
        float _swellSeconds;
        /// <summary>
        /// Opening amount at the moment of the last Intro, so a reused seat grows on from where it
        /// was instead of snapping back to zero.
        /// </summary>
        float _openFrom;
        float _open;
        float _hot;
        float _hotTarget;
        float _closeAt = float.PositiveInfinity;

        public static Style StyleOf(EnemyKind kind)
        {
            return Shared;
        }

        /// <summary>
        /// Builds the well, one arc per style entry and the rim as clones of the footprint, then
        /// draws with open 0 so every part starts disabled.
        /// </summary>
        public static BossSeat Create(Renderer footprint, Transform parent, string name, EnemyKind kind)
        {
            var go = new GameObject(name);
            if (parent != null)
                go.transform.SetParent(parent, false);

            BossSeat seat = go.AddComponent<BossSeat>();
            seat._block = new MaterialPropertyBlock();
            seat._kind = kind;
            seat._style = StyleOf(kind);

            // The well keeps the footprint's own material, while the arcs and rim share the
            // overlay material made from it.
            Material baseMaterial = footprint.sharedMaterial;
            Material overlay = DangerLook.Queued(baseMaterial, 3010);

            seat._well = seat.Part(footprint, "Well", baseMaterial);
            seat._arcs = new Renderer[seat._style.Arcs.Length];
            for (int i = 0; i < seat._arcs.Length; i++)
                seat._arcs[i] = seat.Part(footprint, "Swirl" + i.ToString(), overlay);
            seat._rim = seat.Part(footprint, "Rim", overlay);

            seat.Draw(Vec2.Zero, 0f, 0f, 0f, 0f);
            return seat;
        }

        /// <summary>
        /// Plays the emerge animation: delay, then swell to fully open, hold, then fade. Swells
        /// shorter than 0.5 s are ignored, and a NaN hold falls back to WardenLook.EmergeSeconds.
        /// </summary>
        public static void Intro(Renderer footprint, EnemyKind kind, Vec2 at, float swellSeconds, float delay = 0f, float holdSeconds = float.NaN)
        {
            if (float.IsNaN(holdSeconds))
                holdSeconds = WardenLook.EmergeSeconds;
            if (footprint == null || swellSeconds < 0.5f)
                return;

            // A seat of the same kind within SimScalar.Half of the new spot is reused rather than
            // rebuilt.
            BossSeat seat = _current != null && _current._kind == kind
                && Vec2.Distance(_current._centre, at) < SimScalar.Half
                ? _current
                : null;

            if (seat == null)
            {
                // The old seat is told to fade out from now and is detached first, so Begin does
                // not destroy it outright.
                if (_current != null)
                {
                    _current._closeAt = Mathf.Min(_current._closeAt, Time.time);
                    _current = null;
                }
                seat = Begin(footprint, kind, at);
            }

            seat._centre = at;
            seat._sunk = false;
            seat._openFrom = seat._open;
            seat._born = Time.time + delay;
            seat._swellSeconds = swellSeconds;
            seat._hotTarget = 1f;
            // The fade is placed to end exactly when the hold ends; with no delay, a 2 s swell and
            // a 3 s hold, closing starts 4.55 s from now and the seat is gone at 5 s.
            seat._closeAt = Time.time + delay + swellSeconds + holdSeconds - CloseSeconds;
        }

        /// <summary>
        /// Always replaces the current seat and keeps it open until closed by CloseSunk, CloseFor
        /// or ReconcileSunkSeat, with a 120 s timeout as the last resort.
        /// </summary>
        public static void Sink(Renderer footprint, EnemyKind kind, Vec2 at, float seconds)
        {
            if (footprint == null)
                return;

            BossSeat seat = Begin(footprint, kind, at);
            seat._sunk = true;
            seat._born = Time.time;
            seat._swellSeconds = Mathf.Max(0.1f, seconds);
            // ForgeBoss seats show the boss hue at once; other kinds start in the plain seat
            // colours.
            seat._hot = seat._hotTarget = kind == EnemyKind.ForgeBoss ? 1f : 0f;
            seat._closeAt = Time.time + HoldGiveUpSeconds;
        }

        /// <summary>
        /// Moves the fade start so the seat is gone shutSeconds from now, or starts it at once if
        /// shutSeconds is shorter than the fade; Min means it can only bring closing forward.
        /// </summary>
        public static void CloseSunk(float shutSeconds)
        {
            if (_current != null)
                _current._closeAt = Mathf.Min(_current._closeAt, Time.time + Mathf.Max(0f, shutSeconds - CloseSeconds));
        }

        /// <summary>
        /// Starts the fade now rather than removing the seat, unlike CloseFor.
        /// </summary>
        public static void CloseAll()
        {
            if (_current != null)
                _current._closeAt = Mathf.Min(_current._closeAt, Time.time);
        }

        /// <summary>
        /// Keeps a sunk seat while the living boss of the same kind is Sunk, or is Emerging from a
        /// state that began before SinkEndTick.
        /// </summary>
        internal static void ReconcileSunkSeat(SimWorld world, double presentationTick)
        {
            BossSeat seat = _current;
            if (seat == null || !seat._sunk)
                return;

            BossState boss = world.Boss;
            if (boss != null && boss.Kind == seat._kind && !boss.OpeningIntro
                && world.FindEnemy(boss.EnemyId)?.Alive == true)
            {
                AiState ai = boss.Ai;
                if (ai.State.Stage == AiStage.Sunk
                    || (ai.State.Stage == AiStage.Emerging && ai.StateStartTick < boss.SinkEndTick))
                {
                    seat._confirmedClosedTick = null;
                    return;
                }
            }

            // The first tick where the seat is no longer backed is latched, so later calls compare
            // against the same tick.
            if (!seat._confirmedClosedTick.HasValue)
                seat._confirmedClosedTick = world.Tick;

            // Waits for the presentation to catch up to that tick, so the seat does not vanish
            // before the sink's end is shown on screen.
            if (presentationTick >= seat._confirmedClosedTick.Value)
                CloseFor(seat._kind);
        }

        /// <summary>
        /// Removes a matching seat immediately, with no fade.
        /// </summary>
        public static void CloseFor(EnemyKind kind)
        {
            if (_current != null && _current._kind == kind)
                _current.RemoveNow();
        }

        internal void RemoveNow()
        {
            if (_current == this)
                _current = null;

            gameObject.SetActive(false);
            if (Application.isPlaying)
                Destroy(gameObject);
            else
                DestroyImmediate(gameObject);
        }

        /// <summary>
        /// Destroys any current seat outright and starts a new self-driven one at full hue.
        /// </summary>
        static BossSeat Begin(Renderer footprint, EnemyKind kind, Vec2 at)
        {
            if (_current != null)
                Destroy(_current.gameObject);

            _current = Create(footprint, null, "BossSeat", kind);
            _current._hot = _current._hotTarget = 1f;
            _current._selfDriven = true;
            _current._centre = at;
            return _current;
        }

        /// <summary>
        /// Derives the opening from timestamps each frame: smoothstep growth, then a quadratic
        /// shrink over CloseSeconds once _closeAt has passed.
        /// </summary>
        void LateUpdate()
        {
            if (!_selfDriven)
                return;

            float now = Time.time;
            // _swellSeconds is at least 0.1 from Sink and at least 0.5 from Intro, so the division
            // always has a nonzero divisor.
            float swell = Mathf.Clamp01((now - _born) / _swellSeconds);
            swell = swell * swell * (3f - 2f * swell);
            float open = Mathf.Lerp(_openFrom, 1f, swell);

            if (now > _closeAt)
            {
                // The shrink factor is 1 - closing²: halfway through the fade the seat is still
                // 75% open.
                float closing = (now - _closeAt) / CloseSeconds;
                if (closing >= 1f)
                {
                    if (_current == this)
                        _current = null;
                    Destroy(gameObject);
                    return;
                }
                open *= 1f - closing * closing;
            }

            _open = open;
            // Hot moves at 3 units per second, so a full swap between seat colours and boss hue
            // takes about a third of a second.
            _hot = Mathf.MoveTowards(_hot, _hotTarget, Time.deltaTime * 3f);
            // A Gaussian bump peaks at 1.12 when the swell ends, is about 1.04 a quarter second
            // away from that moment, and is almost 1 half a second away.
            float overshoot = 1f + 0.12f * Mathf.Exp(-Mathf.Pow((now - _born - _swellSeconds) * 4f, 2f));
            Draw(_centre, open * overshoot, now - _born, _hot, 0f);
        }

        void OnDestroy()
        {
            if (_current == this)
                _current = null;
        }

        /// <summary>
        /// Sets transforms and shader properties for every part from one opening amount; hot blends
        /// the seat colours toward the boss hue, and flare brightens the rim and arcs.
        /// </summary>
        public void Draw(Vec2 centre, float open, float time, float hot, float flare = 0f)
        {
            // Near-zero opening disables every renderer rather than drawing a speck.
            bool visible = open > 0.002f;
            _well.enabled = _rim.enabled = visible;
            foreach (Renderer arc in _arcs)
                arc.enabled = visible;
            if (!visible)
                return;

            Color hue = Normalised(BossLook.Hue(_kind));
            Color body = Color.Lerp(BossLook.SeatRed, hue, hot);
            Color glow = Color.Lerp(BossLook.SeatGlow, Scaled(hue, 1.7f), hot);
            body.a = glow.a = 1f;

            // Radius wobbles by ±3% around the opening amount.
            float pulse = open * (1f + 0.03f * Mathf.Sin(time * 5.3f));
            transform.SetPositionAndRotation(SimSpace.ToWorld(centre, 0.046f), Quaternion.identity);

            // Product of two sines keeps the flicker between 0.7 and 1.0.
            float flicker = 0.85f + 0.15f * Mathf.Sin(time * 17f) * Mathf.Sin(time * 6.1f);
            float rimLevel = 2f * flicker * (1f + flare);
            glow = Scaled(glow, 1f + 0.4f * flare);
            float radius = _style.Size.x * pulse;

            PaintDisc(_well, radius, body, 1f, 0.95f, 0.12f, 0f);
            PaintDisc(_rim, radius, body, 2f, 0f, rimLevel, 0.35f + 0.25f * Mathf.Clamp01(flare));

            for (int i = 0; i < _arcs.Length; i++)
            {
                Vector3 arc = _style.Arcs[i];
                // The first arc is slightly thicker, and the others start a quarter turn away from
                // it.
                float thickness = radius * (i == 0 ? 0.14f : 0.12f);
                float yaw = time * arc.z + (i == 0 ? 0f : 90f);
                // Even-numbered arcs use the brightened body colour, and odd ones use the glow
                // colour.
                Color colour = i % 2 == 0 ? Scaled(body, 1.6f * (1f + 0.4f * flare)) : glow;
                PaintArc(_arcs[i], radius * arc.x, thickness, arc.y, yaw, colour);
            }
        }

        /// <summary>
        /// Scales a colour so its strongest channel becomes 0.95 before deepening: (0.4, 0.2, 0.1)
        /// becomes (0.95, 0.475, 0.2375). A colour that is almost black is returned as it is.
        /// </summary>
        static Color Normalised(Color c)
        {
            float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            if (max <= 0.0001f)
                return c;
            return ElementPalette.Deepened(new Color(c.r / max * 0.95f, c.g / max * 0.95f, c.b / max * 0.95f, 1f));
        }

        static Color Scaled(Color c, float f)
        {
            return new Color(c.r * f, c.g * f, c.b * f, 1f);
        }

        /// <summary>
        /// Clones the footprint under this seat at local zero, keeping its rotation, and swaps in
        /// the given material.
        /// </summary>
        Renderer Part(Renderer footprint, string name, Material material)
        {
            GameObject go = Instantiate(footprint.gameObject, transform, false);
            go.name = name;
            go.SetActive(true);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = footprint.transform.localRotation;

            Renderer part = go.GetComponent<Renderer>();
            part.sharedMaterial = material;
            part.enabled = true;
            return part;
        }

        /// <summary>
        /// Lays the quad flat with a 90 degree pitch and scales it to the diameter; which selects
        /// the well (1) or the rim (2) in the shader.
        /// </summary>
        void PaintDisc(Renderer part, float radius, Color colour, float which, float body, float level, float flash)
        {
            float diameter = radius * 2f;
            part.transform.localScale = new Vector3(diameter, diameter, 1f);
            part.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            part.GetPropertyBlock(_block);
            Common(colour, new Vector4(diameter, diameter, 0f, 0f), 0f, 0f, 0f);
            Finish(part, which, body, level, flash);
        }

        /// <summary>
        /// The same level goes to both the body and rim level properties.
        /// </summary>
        void Finish(Renderer part, float which, float body, float level, float flash)
        {
            _block.SetFloat(FlashId, flash);
            _block.SetFloat(PartId, which);
            _block.SetFloat(BodyId, body);
            _block.SetFloat(BodyLevelId, level);
            _block.SetFloat(FillId, 0f);
            _block.SetFloat(RingId, 0.3f);
            _block.SetFloat(RimLevelId, level);
            part.SetPropertyBlock(_block);
        }

        /// <summary>
        /// Arcs use shape 4, and the shader gets the cosine of half the gap: 140 degrees gives cos
        /// 70° ≈ 0.342.
        /// </summary>
        void PaintArc(Renderer part, float radius, float thickness, float gapDegrees, float yaw, Color colour)
        {
            // Half the thickness is added so the outer edge of the band still fits inside the
            // quad.
            float diameter = (radius + thickness * 0.5f) * 2f;
            part.transform.localScale = new Vector3(diameter, diameter, 1f);
            part.transform.localRotation = Quaternion.Euler(90f, yaw, 0f);
            part.GetPropertyBlock(_block);
            Common(colour, new Vector4(diameter, diameter, 0f, 0f), 4f, Mathf.Cos(gapDegrees * 0.5f * Mathf.Deg2Rad), thickness);
            _block.SetFloat(FlashId, 0f);
            _block.SetFloat(PartId, 1f);
            _block.SetFloat(BodyId, 0.85f);
            _block.SetFloat(BodyLevelId, 1f);
            _block.SetFloat(FillId, 0f);
            part.SetPropertyBlock(_block);
        }

        /// <summary>
        /// Each paint sets every shared shader property to a fixed value, so no part depends on
        /// values from an earlier paint.
        /// </summary>
        void Common(Color colour, Vector4 size, float shape, float arcCos, float corner)
        {
            _block.SetColor(ColorId, colour);
            _block.SetVector(SizeId, size);
            _block.SetFloat(ProgressId, 0f);
            _block.SetFloat(BeadId, -1f);
            _block.SetFloat(ShapeId, shape);
            _block.SetFloat(ArcCosId, arcCos);
            _block.SetFloat(CornerId, corner);
            _block.SetFloat(FillModeId, 0f);
            _block.SetVector(RadiiId, Vector4.zero);
            _block.SetVector(CapsuleAId, Vector4.zero);
            _block.SetVector(CapsuleBId, Vector4.zero);
            _block.SetVector(CapsuleCId, Vector4.zero);
            _block.SetFloat(StripeId, 0f);
        }
    }
}
