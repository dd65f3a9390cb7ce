using System;
using Conflux.Characters;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Conflux.Presentation
{
    public sealed class PlayerView : MonoBehaviour
    {
        [SerializeField] private CharacterAnimator _animator;
        [SerializeField] private float _turnSharpness = 20f;
        [SerializeField] private Renderer[] _body = System.Array.Empty<Renderer>();
        [SerializeField] private Material[] _classMaterials = System.Array.Empty<Material>();
        [SerializeField] private Transform[] _props = System.Array.Empty<Transform>();
        [SerializeField] private GameObject[] _auras = System.Array.Empty<GameObject>();
        [SerializeField] private ParticleSystem[] _charge = System.Array.Empty<ParticleSystem>();
        [SerializeField] private GameObject _storm;
        [SerializeField] private MageProps _mageProps;
        [SerializeField] private StaffGlow _staffGlow;
        [SerializeField] private Transform _staff;
        [SerializeField] private Vector3 _staffTip;
        private bool _charged = false;
        [SerializeField] private ParticleSystem _burning;
        private ParticleSystem[] _burnSystems;
        private bool _burnOn = false;
        private float _shownBurn = -1f;
        [SerializeField] private Material _shellMaterial;
        [SerializeField] private Renderer _wardBubble;
        private float _wardPopStart = -1f;
        private float _wardHitAt = float.NegativeInfinity;
        private PhantomAfterimage _afterimage;
        private DashLook _dashLook;
        private float _dashFaceUntil = float.NegativeInfinity;
        [SerializeField] private Material _dashMaterial;
        [SerializeField] private TrailRenderer[] _rallyTrails = System.Array.Empty<TrailRenderer>();
        private Gradient[] _rallyAuthored;
        private bool _rallying;
        private bool _wasAlive = true;
        private bool _terminalPose;
        private float _flashStart = float.NegativeInfinity;
        private float _shownFlash = -1f;
        private Color _flashColour = FeedbackRules.PlayerFlashColour;
        private float _flashSeconds = 0.1f;
        private float _flashScale = 1f;
        private Color _reviveColour;
        private float _reviveAmount;
        private GameLoop _loop;
        private MaterialPropertyBlock _block;
        private Color _shownTint;
        private float _lift = float.NaN;
        private float _liftSpeed;
        private SimRunner _local;
        private bool _inputMoving;
        private readonly TickTurn _turn = new TickTurn();
        private readonly PredictedPoses _poses = new PredictedPoses();
        private float _inputChangedAt = float.NegativeInfinity;
        private const float FrostRimStrength = 1.3f;
        private const float FrostRimPower = 2f;
        private static readonly Color BlindTint = new Color(0.22f, 0.24f, 0.34f);
        private const float BlindTintStrength = 0.65f;
        private const float VolatilePulseHz = 2.5f;
        private const float VolatileRimLow = 0.9f;
        private const float VolatileRimHigh = 2.6f;
        private bool _shocked;
        private bool _chilled;
        private bool _blind;
        private bool _brittle;
        private bool _volatile;
        private const int ShockArcs = 4;
        private const float ShockJagSeconds = 0.07f;
        private const float ShockArcWidth = 0.1f;
        private const float ShockRadius = 0.9f;
        private const float ShockTop = 2f + 0.5f;
        private BoltLines[] _shockArcs;
        private float _sinceShockJag;
        private const float ShockFlickerSeconds = 0.4f;
        private const float ShockFlickerStrength = 0.45f;
        private float _sinceShockFlicker;
        public const float ArcHeight = 1.9f;
        private static readonly Color WardBubbleColour = new Color(0.56f, 0.88f, 1f, 0.55f);
        private const float WardPopSeconds = 0.22f;
        private const float WardHitFlashSeconds = 0.15f;
        private const float DashFaceSeconds = 0.4f;
        public const float WardBubbleDiameter = 2.9f;
        public static readonly Vector3 WardBubbleScale = Vector3.one * 1.45f;
        public const float WardBubbleHeight = 1.35f;
        public const float WardBubbleMeshRadius = 1f;
        public bool DeathAnimationComplete =>
            _animator == null || _animator.DeathAnimationComplete;
        private Color? _classRim;
        public int PlayerId { get; private set; }
        public Vector3 ArcPoint => transform.position + Vector3.up * ArcHeight;
        [SerializeField] private CosmeticWear _wear;
        public bool Seated { get; set; } = true;
        private int _dressedClass = -1;

        private Func<float> _effectsAlpha;
        public float EffectOpacity => _effectsAlpha?.Invoke() ?? 1f;

        public void Bind(GameLoop loop, int playerId, Func<float> effectsAlpha = null)
        {
            _loop = loop;
            _effectsAlpha = effectsAlpha;
            PlayerId = playerId;
            _afterimage ??= new PhantomAfterimage(_body, _shellMaterial);
            PlayerState state = loop.World.FindPlayer(playerId);
            if (state == null) return;
            transform.SetPositionAndRotation(
                SimSpace.ToWorld(state.Position, 0f),
                ViewMotion.Facing(state.Facing, transform.rotation));
            _wasAlive = state.Alive;
            if (_animator != null) _animator.SetDead(!state.Alive);
            if (_mageProps != null) _mageProps.Snap(!state.Alive);
        }

        public void BindLocal(SimRunner runner)
        {
            _local = runner;
        }

        internal void ReconcileConfirmedStatuses(PlayerState state, int confirmedTick, double playbackTick,
            bool newBaseline, Material arc)
        {
            // A new baseline drops every pending mismatch, so a disagreement seen against the old
            // baseline is never applied after it.
            if (newBaseline)
                _shockMismatchTick = _chillMismatchTick = _blindMismatchTick = _brittleMismatchTick = _volatileMismatchTick = null;
            // Each status is reconciled on its own; the shown flags are passed by value, so
            // ShowStatus is what moves them.
            Step(StatusKind.Shocked, _shocked, state.ShockedEndTick, ref _shockMismatchTick);
            Step(StatusKind.Chill, _chilled, state.ChillEndTick, ref _chillMismatchTick);
            Step(StatusKind.Blind, _blind, state.BlindEndTick, ref _blindMismatchTick);
            Step(StatusKind.Brittle, _brittle, state.BrittleEndTick, ref _brittleMismatchTick);
            Step(StatusKind.Volatile, _volatile, state.VolatileEndTick, ref _volatileMismatchTick);

            void Step(StatusKind kind, bool shown, int endTick, ref int? mismatchTick)
            {
                // A status counts as on while its end tick is still ahead of the confirmed tick;
                // an end tick equal to the confirmed tick is already off.
                bool truth = endTick > confirmedTick;
                if (shown == truth) { mismatchTick = null; return; }
                // The first confirmed tick that disagrees with what is shown is remembered, and is
                // kept across later calls until the two agree again or a new baseline clears it.
                if (!mismatchTick.HasValue) mismatchTick = confirmedTick;
                // The change is held back until playback reaches the tick where the disagreement
                // was confirmed, so a correction does not show ahead of the frames that lead up to
                // it.
                if (playbackTick >= mismatchTick.Value) { ShowStatus(kind, truth, arc); mismatchTick = null; }
            }
        }

        public void SeedStatuses(PlayerState state, Material arc)
        {
            // Any nonzero end tick counts as active here, with no comparison to the current tick,
            // so a seeded status stays up until reconciliation or an event turns it off.
            if (state.ShockedEndTick != 0) ShowStatus(StatusKind.Shocked, true, arc);
            if (state.ChillEndTick != 0) ShowStatus(StatusKind.Chill, true, null);
            if (state.BlindEndTick != 0) ShowStatus(StatusKind.Blind, true, null);
            if (state.BrittleEndTick != 0) ShowStatus(StatusKind.Brittle, true, null);
            if (state.VolatileEndTick != 0) ShowStatus(StatusKind.Volatile, true, null);
        }

        public void ShowStatus(StatusKind kind, bool on, Material arc)
        {
            if (kind == StatusKind.Shocked)
            {
                _shocked = on;
                // The arcs are built once, on the first shock that comes with a material, and are
                // reused after that; a shock shown with a null material keeps the flag but draws
                // nothing until arcs exist.
                if (on && _shockArcs == null && arc != null)
                {
                    _shockArcs = new BoltLines[ShockArcs];
                    for (int i = 0; i < ShockArcs; i++)
                        _shockArcs[i] = new BoltLines(transform, arc, null, 9, 1, 5);
                }
                // Shock keeps no on-change guard, so turning it off hides the arcs every time,
                // even when it was already off.
                if (!on)
                {
                    // The shock ended: the crackle must not outlive it
                    HideShock();
                    return;
                }
            }
            else if (kind == StatusKind.Chill && on != _chilled)
            {
                _chilled = on;
                PaintRim();
                return;
            }
            else if (kind == StatusKind.Blind && on != _blind)
            {
                _blind = on;
                PaintRim();
                return;
            }
            else if (kind == StatusKind.Brittle && on != _brittle)
            {
                _brittle = on;
                PaintRim();
                return;
            }
            else if (kind == StatusKind.Volatile && on != _volatile)
            {
                _volatile = on;
                PaintRim();
            }
        }

        // The looks that belong to the class: body material, rim, prop, off-hand and aura.
        // The recipe comes from ClassLook; only the rendering lives here
        public void Dress(ClassId id)
        {
            // The class is recorded before anything else, so LateUpdate does not dress the same
            // class again on the next frame.
            _dressedClass = (int)id;
            if (Seated) PlayerClasses.Set(PlayerId, id, this);
            ClassLook.Look look = ClassLook.For(id);
            // The tip is cleared first; if the new class has no prop, or the prop has no mesh,
            // StaffHead falls back to the worn head, the staff or a fixed height.
            _tipProp = null;
            foreach (Transform t in _props)
            {
                if (t == null) continue;
                // A prop stays shown when it matches either the main prop name or the off-hand
                // name; every other prop is hidden.
                t.gameObject.SetActive(t.name == look.Prop || t.name == look.OffHand);
                if (t.name == look.Prop) FindTip(t);
            }
            foreach (GameObject go in _auras)
                if (go != null) go.SetActive(go.name == look.Aura);
            // At most one body material is chosen, matched by name; without a match the body keeps
            // its materials and only the rim colour changes.
            Material mat = Array.Find(_classMaterials, m => m != null && m.name == ClassLook.MaterialName(id));
            _block ??= new MaterialPropertyBlock();
            foreach (Renderer renderer in _body)
            {
                if (renderer == null) continue;
                if (mat != null)
                {
                    Material[] materials = renderer.sharedMaterials;
                    for (int i = 0; i < materials.Length; i++)
                        if (!IsPieceMaterial(materials[i])) materials[i] = mat;
                    renderer.sharedMaterials = materials;
                }
                // The block is read back before writing so values already held in it, such as the
                // flash tint, survive the rim change.
                renderer.GetPropertyBlock(_block);
                _block.SetColor(RimColorId, look.Rim);
                renderer.SetPropertyBlock(_block);
            }
            _classRim = look.Rim;
            // Keep any status wash on top of the rim the class just set
            if (_chilled || _burnOn || _blind || _brittle || _volatile) PaintRim();
            // A player not seated wears the default look rather than anyone's chosen cosmetics.
            if (_wear != null) _wear.Wear(id, Seated ? PlayerLooks.For(PlayerId) : PlayerLook.Default, _local != null);
        }

        // Cosmetic materials, which the class material must never replace
        public static bool IsPieceMaterial(Material material) =>
            material != null && material.name.StartsWith("Cosmetic", StringComparison.Ordinal);

        // The worn cosmetics are put on again whenever they no longer match the player's
        // current look for the dressed class
        private void KeepWearing()
        {
            // Nothing happens before a class has been dressed, since -1 stands for no class.
            if (_wear == null || _dressedClass < 0 || !Seated) return;
            var id = (ClassId)_dressedClass;
            // The worn items are compared slot by slot, and the outfit is worn again only when one
            // of the three differs.
            if (PlayerLooks.ItemFor(PlayerId, id, CosmeticSlot.Hat) == _wear.Worn(CosmeticSlot.Hat)
                && PlayerLooks.ItemFor(PlayerId, id, CosmeticSlot.Cape) == _wear.Worn(CosmeticSlot.Cape)
                && PlayerLooks.ItemFor(PlayerId, id, CosmeticSlot.Staff) == _wear.Worn(CosmeticSlot.Staff))
                return;
            _wear.Wear(id, PlayerLooks.For(PlayerId), _local != null);
        }

        // The looks let go of the class when the view goes; otherwise a recycled slot renders
        // with the last class's rim, aura and prop
        private void OnDestroy()
        {
            _afterimage?.Dispose();
            _dashLook?.Dispose();
            // Only a seated view registered the class, so only a seated view clears it.
            if (Seated) PlayerClasses.Clear(PlayerId, this);
        }

        public void SetStorm(bool on)
        {
            // The active flag is checked first so the storm object is not toggled again every
            // call.
            if (_storm != null && _storm.activeSelf != on) _storm.SetActive(on);
        }

        public void Cast(int slot)
        {
            // A cast the local press already posed is consumed here, so its confirmation from the
            // simulation does not play the pose twice.
            if (_poses.Consume(slot, _loop.World.Tick)) return;
            _animator.CastSlot(slot, StartsChannel(slot));
        }

        // The channel began with this cast's outcome. Read back rather than from the command so a
        // refused cast, which began no channel, keeps playing as live
        private bool StartsChannel(int slot)
        {
            PlayerState state = _loop?.World.FindPlayer(PlayerId);
            return state != null && state.ChannelEffectId != 0 && state.ChannelSlot == slot;
        }

        public CastBursts Bursts { get; set; }

        // Cast feedback: the muzzle burst for any cast, and the element's readout on the hands.
        // Slot 0 is the mage's staff strike, which MageLook still draws as a burst
        public void CastFeedback(Element element, CastWeight weight, float alpha, int slot)
        {
            // Slot 0, or a view with no glow at all, plays only the burst; the other slots play
            // the hand glow, and also the burst when MageLook asks for it.
            bool handsCast = slot != 0 && Glow != null;
            if (!handsCast || MageLook.SpellsBurstToo)
                Bursts?.Play(StaffHead(), ElementPalette.For(element), weight, alpha);
            if (handsCast)
                PlayGlow(element, weight, alpha, StartsChannel(slot), ultimate: false);
            // A fresh cast lands on the recoil already in flight, so back to back casts read
            // as one kick
            float eased = FeedbackRules.RecoilAmount(Time.time - _recoilStart);
            _recoilStart = Time.time - eased * 0.06f;
            _recoilWeight = weight;
        }

        private Transform _tipProp;
        private Vector3 _tipLocal;
        private CastWeight _recoilWeight;

        // The prop's native tip rides with the prop, so whichever class is held the burst leaves
        // it. The prop root is the wrong point: a weapon's grip sits at its hilt, not its length
        private void FindTip(Transform prop)
        {
            MeshFilter filter = prop.GetComponentInChildren<MeshFilter>(true);
            if (filter == null || filter.sharedMesh == null) return;
            Bounds bounds = filter.sharedMesh.bounds;
            _tipProp = prop;
            // The tip is taken 12% of the mesh's half-height below the top of its bounds, centred
            // on x and z, then turned into the prop's local space so it follows the prop's
            // movement.
            _tipLocal = prop.InverseTransformPoint(filter.transform.TransformPoint(
                new Vector3(bounds.center.x, bounds.max.y - bounds.extents.y * 0.12f, bounds.center.z)));
        }

        public Vector3 StaffHead()
        {
            // The worn cast prop is longer than the default mage staff, so its own native tip is
            // the point the burst leaves from rather than the staff transform it overrides
            if (_wear != null && _wear.CastHead(out Vector3 worn)) return worn;
            if (_tipProp != null && _tipProp.gameObject.activeInHierarchy)
                return _tipProp.TransformPoint(_tipLocal);
            // With no usable staff, the head falls back to 1.4 m above the player's feet.
            if (_staff == null || !_staff.gameObject.activeInHierarchy)
                return transform.position + Vector3.up * 1.4f;
            return _staff.TransformPoint(_staffTip);
        }

        private Vector3 _modelPos;
        private Quaternion _modelRot;
        private Transform _model;
        private float _recoilStart = float.NegativeInfinity;

        // The recoil pushes the model back and pitches it, relative to its rest pose
        private void ApplyRecoil()
        {
            // The player model, never the player: children created by attachments live on the
            // player transform and must not move with the recoil
            if (_model == null)
            {
                // The rest pose is captured once, the first time the model is found; every recoil
                // frame is applied relative to that pose.
                _model = transform.Find("Model");
                if (_model == null) return;
                _modelPos = _model.localPosition;
                _modelRot = _model.localRotation;
            }
            // Eased by elapsed time rather than a fixed step, so it settles out at any frame rate
            float eased = FeedbackRules.RecoilAmount(Time.time - _recoilStart);
            // At rest the model is left alone instead of being written every frame
            if (eased <= 0f && _model.localPosition == _modelPos
                && _model.localRotation == _modelRot) return;
            _model.localPosition = _modelPos + Vector3.back * (FeedbackRules.RecoilPushMetres(_recoilWeight) * eased);
            _model.localRotation = Quaternion.AngleAxis(
                -FeedbackRules.RecoilPitchDegrees(_recoilWeight) * eased, Vector3.right) * _modelRot;
        }

        public void Dodge(float alpha = 1f)
        {
            _afterimage ??= new PhantomAfterimage(_body, _shellMaterial);
            Color tint = PhantomAfterimage.Tint;
            tint.a *= alpha;
            _afterimage.Play(transform.position, transform.forward, Time.time, tint);
        }

        // The burst dodge wears the class's rim rather than the shell's
        public void DashDodge(float alpha = 1f)
        {
            _afterimage ??= new PhantomAfterimage(_body, _shellMaterial);
            // The afterimage keeps the class rim's hue and takes a fixed 0.9 opacity, scaled by
            // alpha.
            Color hue = _classRim ?? PhantomAfterimage.Tint;
            _afterimage.Play(transform.position, transform.forward, Time.time, new Color(hue.r, hue.g, hue.b, 0.9f * alpha));
        }

        // The ward took a hit while up: a brief brighten over the bubble
        public void WardHit() => _wardHitAt = Time.time;

        // The ward ran out: the bubble swells and dims back to nothing
        public void WardBroke() => _wardPopStart = Time.time;

        public void Hit()
        {
            _animator.Hit();
            Flash(FeedbackRules.PlayerFlashColour, 0.1f);
        }

        // The status ticked on a living player: a short, soft flash in the status's own colour
        public void StatusFlicker(Color colour) => Flash(colour, 0.12f, 0.28f);

        public void Flash(Color colour, float seconds, float strength = 1f)
        {
            _flashColour = colour;
            _flashSeconds = seconds;
            _flashStart = Time.time;
            _flashScale = Mathf.Clamp01(strength);
            // Let the tint write through even when the amount computes the same value again
            _shownFlash = -1f;
            // The first frame is written here at full strength; LateUpdate then fades it from the
            // same start time.
            SetTint(_flashColour, _flashScale * Preferences.FlashScale);
        }

        // A glow held while the player is down: the tomb brightens as its revive accrues.
        // Like the flash tint it rides the material property block, so one shared material
        // serves every tomb
        public void SetReviveLight(Color colour, float amount)
        {
            _reviveColour = colour;
            _reviveAmount = Mathf.Clamp01(amount);
        }

        // The run's clock, not the render clock
        private float SimNow => _loop.VisualTick * (float)Tuning.TickSeconds;

        // A rising tomb comes alive: it stands a moment later and flashes just before
        public void Rise(float strength)
        {
            // The flash is set 0.04 s before the stand, so it lands just ahead of the tomb getting
            // up.
            _standAt = SimNow + 0.3f;
            _riseFlashAt = SimNow + 0.26f;
            _riseFlashStrength = strength;
        }

        private float _standAt = float.NegativeInfinity;
        private float _riseFlashAt = float.PositiveInfinity;
        private float _riseFlashStrength;

        // The ultimate plays the slot 1 cast pose and the ultimate glow on the hands
        public void Ultimate(Element element, CastWeight weight, float alpha = 1f)
        {
            // The ultimate is never posed as a channel.
            _animator.CastSlot(1, false);
            if (Glow != null) PlayGlow(element, weight, alpha, false, true);
        }

        private StaffGlow Glow =>
            _wear != null && _wear.CastGlow != null ? _wear.CastGlow : _staffGlow;

        private void PlayGlow(Element element, CastWeight weight, float alpha, bool holdable, bool ultimate = false)
        {
            Color color = ElementPalette.For(element);
            color.a *= Mathf.Clamp01(alpha);
            Glow.Play(
                color,
                weight,
                0.954f,
                element,
                holdable, ultimate);
        }

        // The dash trail in the class's rim colour, and a short spell of facing the dash
        // direction
        public void Dash(float alpha = 1f)
        {
            // The dash look is created on the first dash and reused after that.
            _dashLook ??= new DashLook(_body, _shellMaterial, _dashMaterial);
            _dashFaceUntil = Time.time + DashFaceSeconds;
            // The trail takes the rim's hue but the opacity passed in, not the rim's own alpha.
            Color tint = _classRim ?? PhantomAfterimage.Tint;
            _dashLook.Play(transform.position, new Color(tint.r, tint.g, tint.b, alpha), Time.time);
            // A dash the local press already posed must not replay on the arriving echo
            if (_poses.Consume(4, _loop.World.Tick)) return;
            _animator.Dash();
        }
        private void LateUpdate()
        {
            // Nothing to show before the world holds this player
            PlayerState pose = _loop?.World.FindPlayer(PlayerId);
            if (pose == null) return;
            // The run class, not the hub's
            RunPlayer runPlayer = _loop.World.Run?.For(PlayerId);
            // While a run exists, the run's class wins over the hub class; a negative wanted class
            // leaves the current dress in place.
            int wanted = runPlayer != null ? (int)runPlayer.Class : pose.HubClass;
            if (wanted >= 0 && wanted != _dressedClass) Dress((ClassId)wanted);
            KeepWearing();
            // Once the run is over the simulation no longer steps, so the final pose is held here
            // and every effect is switched off
            if (_loop.World.Run?.Over ?? false)
            {
                // The afterimage and dash look are disposed once, on the first frame of the held
                // pose, and are not created again here.
                if (!_terminalPose)
                {
                    _terminalPose = true;
                    _afterimage?.Dispose(); _afterimage = null;
                    _dashLook?.Dispose(); _dashLook = null;
                }
                transform.position = SimSpace.ToWorld(pose.Position, 0f);
                // The lift is smoothed from the floor height under the drawn position; its first
                // sample snaps to the floor.
                transform.position += Vector3.up * Lift(FloorHeights.At(transform.position));
                _animator.Drive(0f);
                _animator.SetDead(!pose.Alive);
                ShowCharge(false);
                DrawShock(false);
                ShowBurn(0f);
                ShowWard(false);
                ShowRally(false);
                SetTint(Color.white, 0f);
                StepGlow(false, false, Time.deltaTime);
                if (_wear != null) _wear.Ultimate(false);
                return;
            }
            // The rise flash fires once: its time is pushed to infinity as soon as it has played.
            if (SimNow >= _riseFlashAt)
            {
                _riseFlashAt = float.PositiveInfinity;
                Flash(UiPalette.Bone, 0.5f, _riseFlashStrength);
            }
            float flash = FeedbackRules.FlashAmount(
                Time.time - _flashStart, _flashSeconds) * _flashScale * Preferences.FlashScale;
            // The revive light wins over a weaker flash
            if (_reviveAmount > flash) SetTint(_reviveColour, _reviveAmount);
            else SetTint(_flashColour, flash);
            // The volatile pulse retints the rim every frame
            if (_volatile && !_burnOn) PaintRim();
            _animator.Channel(pose.Alive && pose.ChannelEffectId != 0);

            float dt = Time.deltaTime;
            Vector3 before = transform.position;
            Vector3 target = SimSpace.ToWorld(_loop.Interpolated(PlayerId, pose.Position), 0f);
            target.y += Lift(FloorHeights.At(target));
            transform.position = target;
            // The simulation's owner turns between its own ticks; other peers use the interpolated
            // facing they received.
            Vec2 drawnFacing = _loop.OwnsSimulation
                ? _turn.At(pose.Facing, _loop.World.Tick, _loop.Alpha)
                : _loop.InterpolatedFacing(PlayerId, pose.Facing);
            // Rooted until a future tick reads as charging, and the facing then follows the charge
            // aim.
            bool charging = pose.Alive && _loop.World.Tick < pose.RootedUntilTick;
            if (charging) drawnFacing = ChargingFacing(pose, drawnFacing);
            // Face the dash direction for a moment after dashing
            if (Time.time < _dashFaceUntil && pose.Alive && pose.DashDirection.LengthSquared > SimScalar.FromRaw(429496L))
                transform.rotation = ViewMotion.Facing(pose.DashDirection, transform.rotation);
            else if (pose.ChannelEffectId != 0 || charging)
                transform.rotation = ViewMotion.Facing(drawnFacing, transform.rotation);
            else
                transform.rotation = ViewMotion.Turn(transform.rotation,
                    ViewMotion.Facing(FacingToDraw(pose, transform.position), transform.rotation),
                    _turnSharpness, dt);
            // The speed is measured from how far the drawn position moved this frame, so it also
            // covers interpolation and lift.
            float speed = ViewMotion.Speed(before, transform.position, dt);
            // The keys drive the run speed, so the clip rate follows what is held
            _animator.Drive(_local != null ? LocalRunSpeed(pose, speed) : speed);
            if (_local != null) PlayPressedPoses(pose);
            // A rising tomb keeps its lying pose until it stands, unless it is already moving
            bool rising = pose.Alive && !_wasAlive && SimNow < _standAt && speed < 0.6f;
            if (pose.Alive != _wasAlive && !rising)
            {
                _wasAlive = pose.Alive;
                _animator.SetDead(!pose.Alive);
                // A stand time that was set means this is a rise, so the revive stand is released
                // over its own duration.
                if (pose.Alive && _standAt > float.NegativeInfinity) _animator.Release(ReviveLook.StandSeconds);
                // The stand time is cleared after every change of life state, so an old rise
                // cannot delay a later one.
                _standAt = float.NegativeInfinity;
            }

            ShowCharge(pose.Alive && EffectLook.PyroblastPrimed(_loop.World.Run?.For(PlayerId)));
            DrawShock(pose.Alive);
            ShowBurn(pose.Alive && pose.IsBurning ? EnemyStatusLook.BurnStrength((float)pose.BurnStored) : 0f);
            // The bubble shows only while the ward value is above zero.
            ShowWard(pose.Alive && pose.Ward > SimScalar.Zero);
            ShowRally(pose.Alive && pose.RallyEndTick > _loop.World.Tick);
            _afterimage?.Update(Time.time);
            _dashLook?.Update(Time.time, transform.position);
            ApplyRecoil();
            StepGlow(pose.Alive, pose.Alive && pose.ChannelEffectId != 0, dt);

            StepWear(pose);
        }

        // The worn cosmetics show the ultimate while it is active
        private void StepWear(PlayerState player)
        {
            if (_wear != null) _wear.Ultimate(player.Alive && UltimateRules.Active(_loop.World, player));
        }

        private void StepGlow(bool alive, bool channelling, float dt)
        {
            Vector3 head = StaffHead();
            Ride(_staffGlow);
            Ride(_wear != null ? _wear.CastGlow : null);

            void Ride(StaffGlow glow)
            {
                if (glow == null) return;
                // A dead player's glow is stopped before the hold and step, so nothing is carried
                // over once it is down.
                if (!alive) glow.Stop();
                glow.Hold(channelling);
                glow.Step(dt, head);
            }
        }

        private int? _shockMismatchTick;
        private int? _chillMismatchTick;
        private int? _blindMismatchTick;
        private int? _brittleMismatchTick;
        private int? _volatileMismatchTick;
        private float _rallyAlpha = -1f;
        private float _shownBubbleFlash = -1f;
        private float _shownBubbleAlpha = -1f;

        // The trails emit while the rally lasts; their colours are scaled by the effect opacity
        private void ShowRally(bool on)
        {
            float opacity = EffectOpacity;
            // The gradients are rebuilt only when the opacity changes; -1 forces the first
            // rebuild.
            if (_rallyAlpha != opacity)
            {
                // The trail colours live in its gradient; keep the authored gradient and
                // rebuild from it
                _rallyAuthored ??= new Gradient[_rallyTrails.Length];
                for (int i = 0; i < _rallyTrails.Length; i++)
                {
                    var trail = _rallyTrails[i];
                    if (trail == null) continue;
                    // The first gradient read is kept as the authored one, so repeated opacity
                    // changes scale from it rather than compounding.
                    _rallyAuthored[i] ??= trail.colorGradient;
                    var source = _rallyAuthored[i];
                    var alphas = source.alphaKeys;
                    for (int k = 0; k < alphas.Length; k++) alphas[k].alpha *= opacity;
                    var gradient = new Gradient();
                    gradient.SetKeys(source.colorKeys, alphas);
                    trail.colorGradient = gradient;
                }
                _rallyAlpha = opacity;
            }
            // Emission is toggled only on a change, so the trails are not restarted each frame.
            if (on == _rallying) return;
            _rallying = on;
            foreach (var trail in _rallyTrails)
                if (trail != null) trail.emitting = on;
        }

        // The bubble shows while warded, brightens briefly on a hit and swells away when the
        // ward breaks
        private void ShowWard(bool warded)
        {
            if (_wardBubble == null) return;
            _block ??= new MaterialPropertyBlock();
            // A pop in progress takes over the bubble whether or not the ward is still up.
            if (_wardPopStart >= 0f)
            {
                float progress = (Time.time - _wardPopStart) / WardPopSeconds;
                if (progress < 1f)
                {
                    // Full strength at once, swelling and dimming back to nothing
                    _wardBubble.enabled = true;
                    // The bubble grows 30% larger over the pop: at half way it is 1.15 times its
                    // resting scale, at full strength 0.5.
                    _wardBubble.transform.localScale = WardBubbleScale * (1f + 0.3f * progress);
                    PaintBubble(1f - progress);
                    return;
                }
                _wardPopStart = -1f;
                // Once the pop ends, the scale is restored and the bubble then follows the warded
                // state again.
                _wardBubble.transform.localScale = WardBubbleScale;
                PaintBubble(0f);
            }
            if (_wardBubble.enabled != warded)
                _wardBubble.enabled = warded;
            if (warded)
                PaintBubble(Mathf.Clamp01(1f - (Time.time - _wardHitAt) / WardHitFlashSeconds) * 0.7f);
        }

        private void PaintBubble(float flash)
        {
            flash *= Preferences.FlashScale;
            float opacity = EffectOpacity;
            // The block is only written when the flash or the opacity actually changes.
            if (Mathf.Approximately(flash, _shownBubbleFlash) && _shownBubbleAlpha == opacity) return;
            _shownBubbleFlash = flash;
            _shownBubbleAlpha = opacity;
            _wardBubble.GetPropertyBlock(_block);
            var tint = WardBubbleColour;
            tint.a *= opacity;
            _block.SetColor(ShellColorId, tint);
            _block.SetFloat(ShellFlashId, flash);
            _wardBubble.SetPropertyBlock(_block);
        }
        // Burning reads as flame rather than a tint: the rim fire and the particle flames
        private void ShowBurn(float strength)
        {
            bool on = strength > 0f;
            if (on != _burnOn)
            {
                _burnOn = on;
                PaintRim();
                if (_burning != null)
                {
                    // The child systems are gathered once, inactive ones included.
                    _burnSystems ??= _burning.GetComponentsInChildren<ParticleSystem>(true);
                    foreach (var system in _burnSystems)
                    {
                        var emission = system.emission;
                        emission.enabled = on;
                        if (on && !system.isPlaying) system.Play(false);
                    }
                }
            }
            // Size and rate track the strength both ways, so the fire gutters as it runs down
            if (_burning != null && on && Mathf.Abs(strength - _shownBurn) >= 0.02f)
            {
                _shownBurn = strength;
                float height = EnemyStatusLook.BurnFlameHeight(strength) * BurnFlameScale;
                var main = _burning.main;
                // Particle sizes run from 60% of the flame height up to the full height.
                main.startSize = new ParticleSystem.MinMaxCurve(height * 0.6f, height);
                var emission = _burning.emission;
                emission.rateOverTimeMultiplier =
                    EnemyStatusLook.BurnFlameRate(strength) * BurnFlameRateScale;
            }
        }

        public const float BurnFlameScale = 0.8f;
        public const float BurnFlameRateScale = 1.2f;
        private const float BurnRimPower = 2f;

        // The status washes: one rim colour per status, with burn over volatile over brittle
        // over chill, and the blind or brittle tint on top
        private void PaintRim()
        {
            _block ??= new MaterialPropertyBlock();
            foreach (Renderer renderer in _body)
            {
                if (renderer == null) continue;
                Material current = renderer.sharedMaterial;
                renderer.GetPropertyBlock(_block);
                // Burn, volatile, brittle and chill are tested in that order, so only the first
                // active one sets the rim.
                if (_burnOn)
                {
                    _block.SetColor(RimColorId, EnemyLook.BurnRim);
                    _block.SetFloat(RimStrengthId, FrostRimStrength);
                    _block.SetFloat(RimPowerId, BurnRimPower);
                }
                else if (_volatile)
                {
                    // A fast pulse for as long as the status runs
                    float t = 0.5f + 0.5f * Mathf.Sin(Time.time * VolatilePulseHz * Mathf.PI * 2f);
                    _block.SetColor(RimColorId, ElementPalette.Plasma);
                    _block.SetFloat(RimStrengthId, Mathf.Lerp(VolatileRimLow, VolatileRimHigh, t));
                    _block.SetFloat(RimPowerId, BurnRimPower);
                }
                else if (_brittle)
                {
                    _block.SetColor(RimColorId, EnemyLook.BrittleRim);
                    _block.SetFloat(RimStrengthId, 1.6f);
                    _block.SetFloat(RimPowerId, BurnRimPower);
                }
                else if (_chilled)
                {
                    // The same frost colour as the frost hazard
                    _block.SetColor(RimColorId, HazardLook.FrostRim);
                    _block.SetFloat(RimStrengthId, FrostRimStrength);
                    _block.SetFloat(RimPowerId, FrostRimPower);
                }
                else if (current != null)
                {
                    // With no status, the rim goes back to the class rim if one is set, or to the
                    // material's own values.
                    _block.SetColor(RimColorId, _classRim ?? current.GetColor(RimColorId));
                    _block.SetFloat(RimStrengthId, current.GetFloat(RimStrengthId));
                    _block.SetFloat(RimPowerId, current.GetFloat(RimPowerId));
                }
                // Brittle takes the tint over Blind and adds the surface crack
                _block.SetColor(TintColorId, _brittle ? EnemyLook.BrittleTint : BlindTint);
                _block.SetFloat(TintStrengthId, _brittle ? 0.6f
                    : _blind ? BlindTintStrength : 0f);
                _block.SetFloat(CrackId, _brittle ? 1f : 0f);
                renderer.SetPropertyBlock(_block);
            }
        }

        private static readonly int RimColorId = Shader.PropertyToID("_RimColor");
        private static readonly int RimStrengthId = Shader.PropertyToID("_RimStrength");
        private static readonly int RimPowerId = Shader.PropertyToID("_RimPower");
        private static readonly int TintColorId = Shader.PropertyToID("_TintColor");
        private static readonly int TintStrengthId = Shader.PropertyToID("_TintStrength");
        private static readonly int CrackId = Shader.PropertyToID("_Crack");
        private static readonly int ShellColorId = Shader.PropertyToID("_Color");
        private static readonly int ShellFlashId = Shader.PropertyToID("_Flash");
        private static readonly int FlashColorId = Shader.PropertyToID("_FlashColor");
        private static readonly int FlashAmountId = Shader.PropertyToID("_FlashAmount");

        private void DrawShock(bool alive)
        {
            if (_shockArcs == null) return;
            if (!_shocked || !alive) { HideShock(); return; }
            _sinceShockJag += Time.deltaTime;
            // The arcs only change their shape every 0.07 s, while their alpha flickers every
            // frame.
            bool jag = _sinceShockJag >= ShockJagSeconds;
            if (jag) _sinceShockJag = 0f;
            Color color = HazardLook.ShockCrackle;
            for (int i = 0; i < _shockArcs.Length; i++)
            {
                if (jag)
                {
                    Vector3 from, to;
                    // The last arc is the cap chord over the head; the others run along the ring
                    // around the body.
                    if (i == _shockArcs.Length - 1)
                    {
                        // One cap chord above the head
                        float angle = Random.Range(0f, Mathf.PI * 2f);
                        Vector3 chord = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle))
                            * 0.54f;
                        from = transform.position + Vector3.up * ShockTop - chord;
                        to = transform.position + Vector3.up * ShockTop + chord;
                    }
                    else
                    {
                        // Endpoints picked afresh around the ring on every jag, so the arcs
                        // never freeze on one form
                        float a = Random.Range(Mathf.PI * 1.05f, Mathf.PI * 1.6f);
                        float b = a + Random.Range(0.5f, 0.9f);
                        from = transform.position + new Vector3(
                            Mathf.Cos(a) * ShockRadius, Random.Range(0.05f, 0.6f), Mathf.Sin(a) * ShockRadius);
                        to = transform.position + new Vector3(
                            Mathf.Cos(b) * ShockRadius, Random.Range(0.05f, 0.6f), Mathf.Sin(b) * ShockRadius);
                    }
                    _shockArcs[i].Jag(from, to, 0.2f, 0.4f, false, 0f, default);
                }
                color.a = Random.Range(0.6f, 1f);
                _shockArcs[i].Show(ShockArcWidth, color, true);
            }
            // A soft body flicker on top of the arcs
            _sinceShockFlicker += Time.deltaTime;
            if (_sinceShockFlicker >= ShockFlickerSeconds)
            {
                _sinceShockFlicker = 0f;
                // Every 0.4 s the body flashes in the crackle colour, using the same flash as a
                // hit.
                Flash(HazardLook.ShockCrackle, 0.24f, ShockFlickerStrength);
            }
        }

        private void HideShock()
        {
            if (_shockArcs == null) return;
            foreach (var bolt in _shockArcs) bolt.Hide();
        }

        private float Lift(float floor)
        {
            // NaN marks that no floor has been sampled yet, so the first call snaps instead of
            // gliding up from zero.
            if (float.IsNaN(_lift))
                _lift = floor;
            else
                _lift = Mathf.SmoothDamp(_lift, floor, ref _liftSpeed, 0.05f, float.PositiveInfinity, Time.unscaledDeltaTime);
            return _lift;
        }

        private Vec2 FacingToDraw(PlayerState player, Vector3 drawnAt)
        {
            SimWorld world = _loop.World;
            // Remote players, dead players and rooted ones all face the simulation's facing.
            if (_local == null || !player.Alive || world.Tick < player.RootedUntilTick) return player.Facing;
            // A tomb is never facing the aim, and rooted-by-charge has already been taken
            if (ReviveRules.RisingAt(world, player.Id, world.Tick)) return player.Facing;
            if (!_local.TryLocalAim(out Vec2 aim)) return player.Facing;
            Vec2 toAim = aim - SimSpace.ToSim(drawnAt);
            // An aim within about a tenth of a unit squared of the body leaves the facing as it
            // is, so it does not spin on a tiny or zero vector.
            if (toAim.LengthSquared <= SimScalar.One / 10) return player.Facing;
            return toAim.Normalized();
        }

        // While charging, the local player faces the locally predicted aim
        private Vec2 ChargingFacing(PlayerState player, Vec2 betweenTicks)
        {
            if (_local == null) return betweenTicks;
            EffectState charging = LanceAim.ChargingOf(_loop.World, PlayerId);
            if (!LanceAim.TryLocal(_loop, _local, charging, out Vec2 aim)) return betweenTicks;
            return aim;
        }

        // The keys drive the run speed, so the clip rate follows what is held rather than
        // waiting for the input delay to pass
        private float LocalRunSpeed(PlayerState player, float drawnSpeed)
        {
            Vec2 wanted = _local.LocalMove;
            // The same small squared threshold as the dash keeps stick noise from counting as
            // movement.
            bool moving = wanted.LengthSquared > SimScalar.FromRaw(429496L);
            if (moving != _inputMoving)
            {
                _inputMoving = moving;
                _inputChangedAt = Time.time;
            }
            bool able = player.Alive && _loop.World.Tick >= player.RootedUntilTick
                && !PressFeedback.Held(_loop.World, player);
            float authored = moving && able
                ? (float)Tuning.PlayerSpeed
                    * Mathf.Min(1f, (float)wanted.Length)
                : 0f;
            return PressFeedback.RunSpeed(
                authored, drawnSpeed, Time.time - _inputChangedAt,
                _local.InputDelaySeconds + (float)Tuning.TickSeconds);
        }

        private void PlayPressedPoses(PlayerState player)
        {
            // No input delay: the sim poses the cast itself
            if (_local.InputDelaySeconds <= 0f) return;
            Buttons pressed = _local.LocalPresses;
            if (pressed == Buttons.None) return;
            // The poses are noted until one tick past the next command tick, the earliest tick
            // whose echo could bring the same press back.
            PosePresses(player, pressed,
                _local.NextLocalCommandTick + 1);
        }

        // Poses the local presses at once; each is noted so the arriving echo does not play it
        // a second time

        private void PosePresses(PlayerState player, Buttons pressed, int untilTick)
        {
            var match = _loop.World;
            bool posed = false, utility = false;
            for (int slot = 0; slot < 4; slot++)
            {
                if ((pressed & PlayerState.ButtonFor(slot)) == Buttons.None) continue;
                if (!PressFeedback.CastPoseReady(match, player, slot)) continue;
                _poses.Note(slot, untilTick);
                posed = true;
                utility |= slot != 0;
            }
            // Several presses in one frame play a single pose: the utility pose if any slot other
            // than 0 was pressed.
            if (posed) _animator.CastSlot(utility ? 1 : 0, false);
            if ((pressed & Buttons.Dash) != 0 && PressFeedback.DashPoseReady(match, player))
            {
                _poses.Note(4, untilTick);
                _animator.Dash();
            }
        }

        private void ShowCharge(bool primed)
        {
            if (_charge.Length == 0 || _staff == null) return;
            // A hidden staff never shows the charge.
            primed &= _staff.gameObject.activeInHierarchy;
            Vector3 tip = _staff.TransformPoint(_staffTip);
            foreach (var effect in _charge)
            {
                if (effect == null) continue;
                effect.transform.position = tip;
                // Emission follows a change of state; the system is played again when it starts
                if (primed != _charged)
                {
                    var emission = effect.emission;
                    emission.enabled = primed;
                    if (primed && !effect.isPlaying) effect.Play(false);
                }
            }
            _charged = primed;
        }

        private void SetTint(Color colour, float amount)
        {
            // The write is skipped when neither the colour nor the amount has changed since the
            // last one.
            if (Mathf.Approximately(amount, _shownFlash) && colour == _shownTint) return;
            _shownFlash = amount;
            _shownTint = colour;
            _block ??= new MaterialPropertyBlock();
            foreach (Renderer renderer in _body)
            {
                if (renderer == null) continue;
                // Materials stay shared: the block carries the animated values
                renderer.GetPropertyBlock(_block);
                _block.SetColor(FlashColorId, colour);
                _block.SetFloat(FlashAmountId, amount);
                renderer.SetPropertyBlock(_block);
            }
        }
    }
}
