using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// One wind-up telegraph: a flat footprint on the floor that FILLS from empty to full over the window, then BLINKS at the commit. A swing wears the facing-mask, so it reads the swept wedge (Tuning.SwingHalfArcCos).
    /// The circular skills use the same component with a capsule shape.
    /// </summary>
    public sealed class TelegraphView : MonoBehaviour
    {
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

        [SerializeField] Renderer _footprint;
        [SerializeField, HideInInspector] Renderer _rim;
        public Renderer FootprintRenderer => _footprint;

        public int EnemyId { get; private set; }
        public bool Showing => _phase == Phase.Showing;

        GameLoop _loop;
        bool _landing;
        enum Phase { Idle, Showing, Popping, Shattering }
        /// <summary>
        /// Idle draws nothing; Showing fills and blinks; Popping fades from full after a strike;
        /// Shattering fades from the held progress after a cancel.
        /// </summary>
        Phase _phase;
        float _phaseStart;
        float _heldProgress;
        MaterialPropertyBlock _block;
        //— captured at Show from the committed enemy, so the draw can recompute
        // progress at the RENDER tick every frame without
        // reaching back into the enemy's current state —
        int _startTick, _endTick;
        bool _bead;
        bool _charge;
        int _lockTick;

        /// <summary>The footprint band's progress at a fractional render position — its
        /// OWN window, not the attack's resolve window.</summary>
        public static float Progress(int startTick, int endTick, int tick, float alpha)
            => Progress(startTick, endTick, tick + alpha);

        static float Progress(int startTick, int endTick, float renderTick)
            => endTick > startTick ? Mathf.Clamp01((renderTick - startTick) / (endTick - startTick)) : 1f;

        /// <summary>Where a swing's footprint sits and how big it is: centred on the attack
        /// origin, a square scaled from the swing's reach, turned to the given facing.</summary>
        static void SwingLayout(EnemyState enemy, Vec2 direction,
            out Vec2 centre, out Vec2 size, out float yaw)
        {
            // The raw scalar scales the reach before it is used as both sides of the square
            // footprint.
            var reach = (float)(SimScalar.Two * EnemyAttacks.SwingReach(enemy));
            centre = enemy.AttackOrigin;
            size = new Vec2(SimScalar.FromSingle(reach), SimScalar.FromSingle(reach));
            yaw = EffectView.FootprintYaw(direction);
        }

        void Place(EnemyState enemy, bool drawn = true)
        {
            // A Breather that is not Tempest-aligned hides both the footprint and the rim, and
            // nothing is laid out for it.
            var sustainedBody = enemy.Kind == EnemyKind.Bombardier && enemy.ElementalAffinity != Element.Storm;
            if (_footprint != null) _footprint.enabled = !sustainedBody;
            var rim = Rim();
            if (rim != null) rim.enabled = !sustainedBody;
            if (sustainedBody)
                return;
            //— ONE formula behind Show, Strike and Draw —

            bool swing = enemy.Attack == AttackKind.Swing;
            Vec2 centre, size; float yaw;
            bool fillsAlong = false;
            if (swing)
            {
                //— while drawing, the swing follows the interpolated facing; a strike restamps
                // it at the committed attack direction —

                var facing = drawn ? _loop.InterpolatedFacing(enemy.Id, enemy.AttackDirection) : enemy.AttackDirection;
                SwingLayout(enemy, facing, out centre, out size, out yaw);
            }
            else
            {
                // Non-swing attacks lay out from the same capsule EnemyAttacks resolves with, so
                // the paint matches the danger.
                var shape = EnemyAttacks.Shape(enemy, _loop.World.Tick);
                // While drawing, a charge's far end follows the interpolated attack point; a
                // committed restamp keeps the raw point.
                if (drawn && enemy.Attack == AttackKind.Charge)
                    shape = new Capsule(shape.A, _loop.InterpolatedAttackPoint(enemy.Id, enemy.AttackPoint),
                        shape.Radius);
                Layout(shape, out centre, out size, out yaw);
                fillsAlong = FillsAlong(shape);
            }

            transform.SetPositionAndRotation(SimSpace.ToWorld(centre, 0.08f), Quaternion.Euler(0f, yaw, 0f));
            if (_footprint == null) return;
            //— a swing wears its own wedge mask; every other wind-up draws the capsule —
            var shapeMode = swing ? 3f : 0f;
            _footprint.transform.localScale = new Vector3((float)size.X, (float)size.Y, 1f);
            // Place and Draw share one property block, so each renderer's own block is read into
            // it before the channels are overwritten.
            _footprint.GetPropertyBlock(_block);
            _block.SetVector(SizeId, new Vector4((float)size.X, (float)size.Y, 0f, 0f));
            _block.SetFloat(ShapeId, shapeMode);
            _block.SetFloat(ArcCosId, (float)Tuning.SwingHalfArcCos);
            _block.SetFloat(FillModeId, fillsAlong ? 1f : 0f);
            //— NEVER trust property-block retention — repaint every channel the
            // Part decides, so a backend with non-persistent material property
            // blocks still gets the same footprint —
            _block.SetFloat(FillId, TelegraphView.FillOpacity);
            _block.SetFloat(BodyId, TelegraphView.BodyOpacity);
            _block.SetFloat(BodyLevelId, TelegraphView.BodyOpacity);
            _block.SetFloat(StripeId, 0f);
            //— the footprint band's part; the rim owns its ring —
            _block.SetFloat(PartId, 1f);

            _footprint.SetPropertyBlock(_block);

            var rim2 = Rim();
            if (rim2 == null) return;
            rim2.transform.localScale = new Vector3((float)size.X, (float)size.Y, 1f);
            // The block still holds the footprint's channels, so reading the rim's block back
            // first keeps the footprint's values off the rim.
            rim2.GetPropertyBlock(_block);
            _block.SetVector(SizeId, new Vector4((float)size.X, (float)size.Y, 0f, 0f));
            _block.SetFloat(ShapeId, shapeMode);
            _block.SetFloat(ArcCosId, (float)Tuning.SwingHalfArcCos);
            //— the rim's part —
            _block.SetFloat(PartId, 2f);
            _block.SetFloat(RingId, 0.1f);
            _block.SetFloat(RimLevelId, 1.3f);
            //— the bead travels the footprint band only, never the rim —
            _block.SetFloat(BeadId, -1f);
            rim2.SetPropertyBlock(_block);
        }

        Renderer Rim()
        {
            // The rim is built lazily once and reused; without a footprint there is nothing to
            // copy.
            if (_rim != null || _footprint == null) return _rim;
            //— a copy of the footprint under the same parent, drawn in a later queue —
            var rim = Instantiate(_footprint.gameObject, _footprint.transform.parent, false);
            rim.name = "Rim";
            _rim = rim.GetComponent<Renderer>();
            // Queue 3010 puts the rim's copied material after the footprint's draw.
            _rim.sharedMaterial = DangerLook.Queued(_footprint.sharedMaterial, 3010);
            return _rim;
        }

        /// <summary>A strike lands: the footprint answers with ONE brief brightened flash, then
        /// the whole telegraph fades together over the same window — the shape stays drawn at
        /// its commit geometry while it cools.</summary>
        public void Strike()
        {
            // Only a showing telegraph can pop, so a second strike, or a strike after a cancel,
            // changes nothing.
            if (_phase != Phase.Showing) return;
            //— refresh from the committed enemy so the pop shows the RECEIPT's geometry —
            var e = _loop?.World.FindEnemy(EnemyId);
            //— a swing restamps its wedge at the committed facing —
            if (e != null && e.Attack == AttackKind.Swing)
                Place(e, false);
            _phase = Phase.Popping;
            _phaseStart = Time.time;
        }

        /// <summary>The wind-up was stopped before it fired. Unlike a strike, which fades
        /// from FULL, the cancelled telegraph SHATTERS: it fades progressively from
        /// whatever it had filled to — staying identifiable as the
        /// footprint that was there, not a snap to nothing.</summary>
        public void Cancel()
        {
            if (_phase != Phase.Showing) return;
            // The progress is frozen at the moment of the cancel, so the shatter fades the shape
            // it had reached rather than a full one.
            _heldProgress = CurrentProgress();
            _phase = Phase.Shattering;
            _phaseStart = Time.time;
        }

        public void End()
        {
            _phase = Phase.Idle;
            // Deactivating the object stops LateUpdate until the next Show turns it back on.
            gameObject.SetActive(false);
        }

        void LateUpdate()
        {
            if (_phase != Phase.Idle) Draw();
        }

        float CurrentProgress()
        {
            // A landing always reads full; its band does not fill from the release tick.
            return _landing ? 1f : Progress(_startTick, _endTick, _loop.WarningTick);
        }

        void Draw()
        {
            // Before Show binds a loop, and without a footprint, Draw paints nothing.
            if (_loop == null || _footprint == null) return;
            //— both the progress dial and the flash use the smooth render timeline —
            float pr = CurrentProgress();
            var flash = 0f;
            var alpha = 1f;
            var colour = EnemyLook.TelegraphColour;
            float shatter = 0f;
            switch (_phase)
            {
                case Phase.Showing:
                    {
                        //— the telegraph BLINKS at the committed resolve —
                        var e = _loop.World.FindEnemy(EnemyId);
                        // Only moving attacks are re-placed each frame; the other kinds keep the
                        // geometry Show stamped.
                        if (e != null && e.Attack is AttackKind.Lunge or AttackKind.Swing or AttackKind.Charge)
                            Place(e);
                        // The seconds left come from the ticks before the end tick. Example: 2
                        // ticks at 0.05 s leave 0.1 s, which is exactly when the blink starts.
                        flash = DangerLook.Flash(CommitFlash((_endTick - _loop.WarningTick) * (float)Tuning.TickSeconds),
                    Preferences.FlashScale);
                        break;
                    }
                case Phase.Popping:
                    {
                        var t = (Time.time - _phaseStart) / PopSeconds;
                        if (t >= 1f) { End(); return; }
                        pr = 1f;
                        flash = DangerLook.Flash(1f - t, Preferences.FlashScale);
                        alpha = 1f - t;
                        break;
                    }
                case Phase.Shattering:
                    {
                        var t = (Time.time - _phaseStart) / CancelSeconds;
                        if (t >= 1f) { End(); return; }
                        pr = _heldProgress;  // hold the filled shape steady while it cools…
                        // The colour reaches its cancel tint within the first third of the cancel
                        // window, then the fade finishes alone.
                        shatter = Mathf.Clamp01(t * 3f);
                        colour = Color.Lerp(EnemyLook.TelegraphColour, EnemyLook.CancelColour, shatter);
                        alpha = 1f - t;                                                   // …and fade it out
                        break;
                    }
            }

            //— Charge: once the lock tick passes, the held frame is drawn two ways: a brightened
            // flicker over 150 ms and a heavier rim —
            var lockAge = (_loop.WarningTick - _lockTick) * (float)Tuning.TickSeconds;
            // The lock is checked only while showing, so a popping or shattering charge never gets
            // the lock flicker.
            var lockedNow = _charge && _phase == Phase.Showing && lockAge >= 0f;
            // The lock flicker adds to the commit blink through Max, and whichever is brighter
            // wins.
            if (lockedNow) flash = Mathf.Max(flash, DangerLook.Flash(1f - lockAge / LockPulseSeconds, Preferences.FlashScale));

            colour.a *= alpha;
            _footprint.GetPropertyBlock(_block);
            _block.SetColor(ColorId, colour);
            _block.SetFloat(ProgressId, pr);
            _block.SetFloat(FlashId, flash);
            //— a Direct hit's bead leads along the band as it fills —
            _block.SetFloat(BeadId, _bead ? BeadPosition(pr) : -1f);
            _footprint.SetPropertyBlock(_block);

            // Draw never builds the rim itself; a telegraph without one paints only the footprint.
            if (_rim == null) return;
            _rim.GetPropertyBlock(_block);
            //— the hostile rim's own shatter progress —
            _block.SetColor(ColorId, DangerLook.HostileRimAt(colour.a, shatter));
            _block.SetFloat(FlashId, flash);
            _block.SetFloat(RingId, 0.1f);
            _block.SetFloat(RimLevelId, lockedNow ? LockedRimLevel : 1.3f);
            _rim.SetPropertyBlock(_block);
        }

        /// <summary>How LONG the commit-blink flash runs before the window closes — it
        /// decays to nothing over the last 100 ms.</summary>
        public const float CommitSeconds = 0.1f;

        /// <summary>How long a SKILL's Pop animation runs after it strikes.</summary>
        public const float PopSeconds = 0.15f;
        public const float CancelSeconds = 0.2f;
        public const float FillOpacity = 0.9f;
        public const float BodyOpacity = 0.55f;
        /// <summary>The commit-blink flash as a function of the time LEFT in the window: full at
        /// the commit, rising over the last <see cref="CommitSeconds"/>.</summary>
        public static float CommitFlash(float secondsLeft) => secondsLeft >= CommitSeconds
            ? 0f : Mathf.Clamp01(1f - secondsLeft / CommitSeconds);

        /// <summary>The bead's offset along its band: it travels the band over the first four
        /// fifths of the window and parks at the head for the last fifth.</summary>
        public const float BeadLead = 1f / 0.8f;

        /// <summary>
        /// Example: progress 0.4 puts the bead at 0.5; from progress 0.8 onward it stays at 1.
        /// </summary>
        public static float BeadPosition(float progress) => Mathf.Min(1f, progress * BeadLead);
        public const float LockedRimWidth = 0.1f;
        public const float LockedRimLevel = 2f;
        public const float LockPulseSeconds = 0.15f;


        //— layout —

        /// <summary>A CAPSULE in the floor plane as the danger footprint's centre, facing and
        /// size — the footprint IS the capsule's silhouette, so the paint and the resolve can
        /// never describe different danger.</summary>
        public static void Layout(in Capsule shape,
            out Vec2 centre, out Vec2 size, out float yaw)
        {
            // The centre is the capsule's midpoint; the size's long side covers the whole segment
            // plus the radius, and the short side scales the radius alone.
            centre = (shape.A + shape.B) * SimScalar.FromSingle(0.5f);
            var half = (shape.B - shape.A) * SimScalar.FromSingle(0.5f);
            size = new Vec2(half.Length * SimScalar.Two + shape.Radius * SimScalar.Two,
                shape.Radius * SimScalar.Two);
            yaw = EffectView.FootprintYaw(half);
        }

        /// <summary>True when the footprint has a direction; the COMMITTED half-axis decides radial-vs-axial.</summary>
        public static bool FillsAlong(in Capsule shape)
            => (shape.B - shape.A).LengthSquared > SimScalar.FromRaw(4294L);

        /// <summary>True once the footprint material has its cached property block and rim —
        /// Prepare readies a spawn-primed telegraph before its first frame. The block
        /// cannot stand for the rim: edit-mode Prepare creates it but the rim may be missing.</summary>
        internal bool Prepared => _block != null && _rim != null;

        /// <summary>Creates the footprint's material property block and rim WITHOUT showing it —
        /// the priming step for a telegraph the command stream's very next tick may
        /// strike, so its first committed frame already shows the full body.</summary>
        public void Prepare()
        {
            // Prepare can run before Show and may run more than once; both steps only create what
            // is missing.
            _block ??= new MaterialPropertyBlock();
            Rim();
        }

        public void Show(GameLoop loop, EnemyState enemy)
        {
            _landing = false;
            gameObject.SetActive(true);
            _loop = loop; EnemyId = enemy.Id; _startTick = enemy.Ai.StateStartTick;
            _endTick = enemy.Ai.StateEndTick;
            _bead = enemy.Attack == AttackKind.Spit;
            _charge = enemy.Attack == AttackKind.Charge;
            // The lock tick sits ChargeLockTicks before the end of the window; it is only used
            // when the attack is a charge.
            _lockTick = enemy.Ai.StateEndTick - EnemyAttacks.ChargeLockTicks(enemy);
            _phase = Phase.Showing;
            _block ??= new MaterialPropertyBlock();
            Place(enemy);
            Draw();
        }

        /// <summary>
        /// Matching by both window ticks lets a caller tell whether this telegraph already shows
        /// the enemy's current wind-up.
        /// </summary>
        internal bool ShowsWindUp(EnemyState enemy) => _phase == Phase.Showing && !_landing
            && _startTick == enemy.Ai.StateStartTick && _endTick == enemy.Ai.StateEndTick;

        /// <summary>A landing keeps its committed release and receipt ticks. This deliberately
        /// does not read the live enemy, which has already become a traveler.</summary>
        public void ShowLanding(GameLoop loop, EnemyDeliveryState delivery)
        {
            Show(loop, new EnemyState
            {
                Attack = AttackKind.Leap,
                AttackPoint = delivery.Point,
                Ai = new AiState
                {
                    StateStartTick = delivery.ReleaseTick,
                    StateEndTick = delivery.ArrivalTick,
                },
            });
            // _landing is set after Show has drawn once, so Draw runs again to paint the landing
            // at full progress.
            _landing = true;
            Draw();
        }
    }
}
