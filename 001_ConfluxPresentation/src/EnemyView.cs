/*
 * Mirrors one enemy's simulation state onto its renderers, animator and particle emitters. Bind
 * looks the enemy up by id in the GameLoop's event world, stamps kind, size, materials and marker
 * colours, and resets the per-bout state. LateUpdate then polls the same enemy every frame for
 * position, facing, statuses, poses, ward, stun icon and sigils. Calls from outside (Hit, Attack,
 * BreakWard, PulseShield, Stunned, NoteDamage) mostly record a start time or a latch that
 * LateUpdate plays out on the wall clock. Die switches LateUpdate into a death branch that runs
 * the crumble, elite break-up or swell until the object is destroyed. One shared
 * MaterialPropertyBlock is read, edited and written back per renderer, so each write keeps the
 * properties other helpers set.
 */
using System;
using Conflux.Characters;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace Conflux.Presentation
{
    /// Drives one enemy's placeholder primitives from its simulation state: status colours and
    /// emitters, the outline, stun and mark markers, poses, hit flashes and the death presentation.
    public sealed class EnemyView : MonoBehaviour
    {
        /// One art material and its per-element replacements.
        [Serializable]
        public struct AffinityMaterial
        {
            /// <summary>
            /// The art material to look for on body renderers; the four fields after it are what
            /// that slot becomes for each affinity.
            /// </summary>
            public Material Source;
            public Material Normal;
            public Material Fire;
            public Material Frost;
            public Material Storm;

            /// <summary>
            /// Storm, Frost and Fire return their own field as set, even when it is null; every
            /// other element, None included, gets Normal, or Source when Normal is unassigned.
            /// </summary>
            public Material For(Element element)
            {
                if (element == Element.Storm)
                {
                    return Storm;
                }

                if (element == Element.Frost)
                {
                    return Frost;
                }

                if (element == Element.Fire)
                {
                    return Fire;
                }

                return Normal != null ? Normal : Source;
            }

            /// <summary>
            /// Matching against all five materials lets ApplyAffinityMaterials recognise a slot it
            /// already swapped, so a second affinity change can find and replace it again.
            /// </summary>
            public bool Contains(Material material)
            {
                return material == Source
                    || material == Normal
                    || material == Fire
                    || material == Frost
                    || material == Storm;
            }
        }

        /// <summary>
        /// Procedural poses that UpdatePoseStep holds on the animator; PoseState maps each to a
        /// named animator state, with Duck and Crouch sharing "Duck".
        /// </summary>
        private enum Pose
        {
            None,
            Rush,
            Recoil,
            Duck,
            Crouch,
            Jump,
            Tuck,
            Land,
        }

        /// <summary>
        /// Seconds the ice-shell flash takes to fade after a freeze; the same 0.3 value is also the
        /// charger's stun-recoil window and a factor in the stun ring colour and the ward pop.
        /// </summary>
        private const float FreezeFlashSeconds = 0.3f;
        /// <summary>
        /// Particles emitted by one Crackle call.
        /// </summary>
        private const int CrackleParticles = 6;

        /// <summary>
        /// Shader property ids are hashed once for the class, so the per-frame SetFloat and
        /// SetColor calls below need no string lookups.
        /// </summary>
        private static readonly int TintColorId = Shader.PropertyToID("_TintColor");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ShieldDetailId = Shader.PropertyToID("_ShieldDetail");
        private static readonly int TintStrengthId = Shader.PropertyToID("_TintStrength");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int SizeId = Shader.PropertyToID("_Size");
        private static readonly int FlashColorId = Shader.PropertyToID("_FlashColor");
        private static readonly int FlashAmountId = Shader.PropertyToID("_FlashAmount");
        private static readonly int RimColorId = Shader.PropertyToID("_RimColor");
        private static readonly int RimStrengthId = Shader.PropertyToID("_RimStrength");
        private static readonly int CrackId = Shader.PropertyToID("_Crack");
        private static readonly int CrackColorId = Shader.PropertyToID("_CrackColor");
        private static readonly int OutlineColorId = Shader.PropertyToID("_OutlineColor");
        private static readonly int OutlineWidthId = Shader.PropertyToID("_OutlineWidth");
        private static readonly int FlashId = Shader.PropertyToID("_Flash");
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        private static readonly int HeatId = Shader.PropertyToID("_Heat");
        private static readonly int ColdId = Shader.PropertyToID("_Cold");
        private static readonly int CrackNetId = Shader.PropertyToID("_CrackNet");
        private static readonly int CrackNetGlowId = Shader.PropertyToID("_CrackNetGlow");
        private static readonly int CrackNetColorId = Shader.PropertyToID("_CrackNetColor");
        private static readonly int CrackNetEdgeId = Shader.PropertyToID("_CrackNetEdge");

        [SerializeField] private CharacterAnimator _animator;
        [SerializeField] private Renderer _ward;
        [SerializeField] private Renderer _shield;
        [SerializeField] private Renderer _iceShell;
        [SerializeField] private Renderer _rootRing;
        [SerializeField] private Renderer _shadow;
        [SerializeField] private Transform _stunStars;
        /// <summary>
        /// Indexed in the same order as EnemyStatusLook.Order; Emit, Crackle and ShowBurn find a
        /// status's emitter by its position there, so a short array or null entry leaves that
        /// status without particles.
        /// </summary>
        [SerializeField] private ParticleSystem[] _statusEmitters = Array.Empty<ParticleSystem>();
        /// <summary>
        /// Cached main camera that the stun stars face; fetched again while it is null.
        /// </summary>
        private Camera _starCamera;
        /// <summary>
        /// Seconds the stun icon has been up; it drives the orbit and star positions and returns to
        /// zero whenever the icon hides.
        /// </summary>
        private float _stunClock;
        /// <summary>
        /// Whether the stun icon showed on the last LateUpdate; Stunned uses it to ignore a second
        /// start inside one bout.
        /// </summary>
        private bool _stunnedNow;
        /// <summary>
        /// Recorded by Stunned; when false the charger skips the recoil and goes straight to the
        /// duck.
        /// </summary>
        private bool _stunCrash = true;
        [SerializeField] private AffinityMaterial[] _affinityMaterials = Array.Empty<AffinityMaterial>();
        [SerializeField] private Renderer[] _body = Array.Empty<Renderer>();
        [SerializeField] private Renderer[] _outline = Array.Empty<Renderer>();
        /// <summary>
        /// Every renderer transform under the stun stars except the one named "Ring", collected at
        /// Bind and repositioned each stunned frame.
        /// </summary>
        private Transform[] _stars = Array.Empty<Transform>();
        // Tick the current stun bout began (int.MinValue = not in one).
        private int _stunStartTick = int.MinValue;
        /// <summary>
        /// Ground decals created on first use by ShowSigil and then only toggled.
        /// </summary>
        private GameObject _markSigil;
        private GameObject _brandSigil;
        /// <summary>
        /// Advances only while a mark or brand is up and the enemy is not in an ice block; it turns
        /// the brand decal and pulses both decals.
        /// </summary>
        private float _markClock;
        [SerializeField] private ParticleSystem _thaw;
        [SerializeField] private OneShotEffect _breakFx;
        // Smoothed travel velocity and look direction behind the walk mix and facing.
        private Vector2 _drawnVelocity;
        private Vector2 _lookVector;
        // When set, the corpse stays for _corpseSeconds and shatters via FinishProceduralDeath.
        [SerializeField] private bool _proceduralDeath;
        private GameLoop _loop;
        private MaterialPropertyBlock _block;
        private PracticeDummyMotion _dummyMotion;
        /// <summary>
        /// Last flash amount written to the body; SetFlash skips writes that would repeat it and
        /// its colour.
        /// </summary>
        private float _shownFlash;
        [SerializeField] private float _turnSharpness = 12f;
        [SerializeField] private float _corpseSeconds = 2.5f;
        /// <summary>
        /// Minimum seconds between hit reactions; the flash itself restarts on every hit inside the
        /// gap.
        /// </summary>
        [SerializeField] private float _hitAnimationGap = 0.35f;
        private float _lastHitTime = float.NegativeInfinity;
        // The flash decays on the wall clock rather than the tick clock.
        private float _flashStart = float.NegativeInfinity;
        private Color _flashColour = Color.white;
        /// <summary>
        /// For each status emitter, the particle systems under it, cached on that emitter's first
        /// Emit.
        /// </summary>
        private ParticleSystem[][] _statusSystems;
        private float _flashPeak = 1f;
        private float _flashSeconds = 0.08f;
        private Color _shownFlashColour = Color.white;
        /// <summary>
        /// Starts at -1 so the first ShowBurn, even at strength zero, is far enough from it to run.
        /// </summary>
        private float _shownBurn = -1f;
        /// <summary>
        /// Copy of the enemy's first four stored burn values, refreshed each LateUpdate and read by
        /// LastBurnStored.
        /// </summary>
        private readonly float[] _burnStored = new float[4];
        private bool _dead;
        private Element _lastElement = Element.None;
        private ReactedState _lastReaction;
        private int _lastOwner;
        private float _deathAlpha = 1f;
        /// <summary>
        /// Shard count for the death; -1 means KillLook.PiecesFor(Kind) decides.
        /// </summary>
        private int _pieces = -1;
        private DeathShards _shards;
        private HitSparks _deathSparks;
        /// <summary>
        /// Death timeline: _breakAt and _goneAt are seconds after _dieTime; _crumbling keeps
        /// Crumble running and _broken stops it breaking the body twice.
        /// </summary>
        private float _dieTime;
        private float _breakAt;
        private float _goneAt;
        private bool _crumbling;
        private bool _broken;
        /// <summary>
        /// Elite break-up state: bounds captured on its first frame and the shard count already
        /// released.
        /// </summary>
        private Bounds _eliteBounds;
        private bool _eliteBreaking;
        private int _elitePieces;
        private bool _swelling;
        private float _swellStart;
        private float _swellSeconds;
        private Renderer[] _allRenderers = Array.Empty<Renderer>();
        /// <summary>
        /// All bits set, a value no real status set should match, so the first ShowStatuses call
        /// always runs.
        /// </summary>
        private StatusVisual _shownStatuses = (StatusVisual)(-1);
        /// <summary>
        /// Wall-clock start times of the ward pop, shield pulse and freeze flash; -1 means none is
        /// playing.
        /// </summary>
        private float _wardPopStart = -1f;
        private float _shieldPulseStart = -1f;
        private float _freezeStart = -1f;
        /// <summary>
        /// The ward's resting scale from Bind, restored after the pop grows it.
        /// </summary>
        private Vector3 _wardScale;
        /// <summary>
        /// Wall-clock time the leaper's landing pose ends.
        /// </summary>
        private float _landUntil = float.NegativeInfinity;
        private Pose _pose;
        private bool _enraged;
        /// <summary>
        /// Current forward lean of the model in degrees, eased toward each frame's target lean.
        /// </summary>
        private float _leanDegrees;
        private bool _wasRushing;
        /// <summary>
        /// Lean at touchdown, eased away over the landing pose.
        /// </summary>
        private float _landingLean;
        private Element _affinity;
        private GameObject _affinityAccent;
        /// <summary>
        /// Sentinel outside the enum's values so ShowOutline writes on its first call.
        /// </summary>
        private EnemyOutlineColour _shownOutline = (EnemyOutlineColour)(-1);
        private MaterialPropertyBlock _outlineBlock;
        /// <summary>
        /// True while the model holds a non-rest transform; lets ApplyModelPose write the rest pose
        /// once and ResetModelPose skip work.
        /// </summary>
        private bool _modelPosed;
        private Transform _model;
        /// <summary>
        /// Model's rest scale, position and rotation, captured the first time Bind finds the
        /// "Model" child.
        /// </summary>
        private Vector3 _modelScale;
        private Vector3 _modelPosition;
        private Quaternion _modelRotation = Quaternion.identity;
        /// <summary>
        /// Ground height under the body on the last frame, used by Die to drop a body felled in
        /// mid-leap.
        /// </summary>
        private float _groundY;
        /// <summary>
        /// AI state captured when the flight clip was last seen; the arc keeps reading it after the
        /// AI has moved on, until progress reaches 1.
        /// </summary>
        private AiState _flight;
        private bool _flying;
        /// <summary>
        /// Enrage growth from 0 to 1; every write to the model's scale multiplies by the matching 1
        /// to 1.12 factor.
        /// </summary>
        private float _growth;
        /// <summary>
        /// Set when LateUpdate starts the strike clip itself; the next Attack call clears it and
        /// does nothing, so the clip is not started twice.
        /// </summary>
        private bool _swingPending;
        // StateStartTick of the wind-up whose strike speed is latched in _attackSpeed.
        private int _attackWindUp = int.MinValue;
        private float _attackSpeed = 1f;
        /// <summary>
        /// Ice shell shown state: -1 before any call, then 0 off or 1 on.
        /// </summary>
        private int _iceShown = -1;

        /// <summary>Sets the per-element material swaps applied at Bind and whenever the affinity
        /// changes.</summary>
        public void ConfigureAffinityMaterials(AffinityMaterial[] materials)
        {
            // Only the array reference is stored; no material changes here until
            // ApplyAffinityMaterials next runs.
            _affinityMaterials = materials;
        }

        /// <summary>
        /// For each body renderer, each material slot is compared with the configured entries and
        /// the first match is swapped for that entry's material for the current affinity. Example:
        /// with Frost, a slot holding an entry's Source becomes its Frost material; if the affinity
        /// then turns None, Contains still matches the Frost material and the slot reverts to
        /// Normal or Source.
        /// </summary>
        private void ApplyAffinityMaterials()
        {
            if (_affinityMaterials.Length == 0)
            {
                return;
            }

            foreach (Renderer part in _body)
            {
                if (part == null)
                {
                    continue;
                }

                // The sharedMaterials getter hands back an array; edits to it take effect only
                // when it is assigned back after the loop.
                Material[] bound = part.sharedMaterials;
                for (int i = 0; i < bound.Length; ++i)
                {
                    foreach (AffinityMaterial slot in _affinityMaterials)
                    {
                        if (slot.Contains(bound[i]))
                        {
                            bound[i] = slot.For(_affinity);
                            // Only the first matching entry applies, so entries that share a
                            // material cannot chain swaps.
                            break;
                        }
                    }
                }

                part.sharedMaterials = bound;
            }
        }
        /// When true, something other than this view owns the body's facing; LateUpdate stops
        /// turning it.
        public bool ExternalFacing { get; set; }
        /// True once Die has run.
        public bool IsDying => _dead;
        /// The simulation id of the enemy this view shows. Stamped by Bind.
        public int EnemyId { get; private set; }

        // Optional socket that casts come from; on a mortar it is the turntable's child.
        [SerializeField] private Transform _castOrigin;

        // The anvil's hit flash drives its crack glow instead of the body flash.
        private float _anvilFlash;

        /// World point casts come from: the cast socket if present, else the body's chest.
        public Vector3 CastOrigin => _castOrigin != null ? _castOrigin.position : Chest;

        /// Outward axis of the cast socket (world up when there is none).
        public Vector3 CastDirection => _castOrigin != null ? _castOrigin.up : Vector3.up;

        /// The cast socket, or null.
        public Transform CastSocket => _castOrigin;
        /// Plays the mortar's recoil for one delivery, adding the recoil component on first use.
        public void RecoilMortar(int deliveryId)
        {
            // Does nothing on a dying view, on any kind other than the Bombardier, or without a
            // cast socket.
            if (_dead || Kind != EnemyKind.Bombardier || _castOrigin == null)
            {
                return;
            }

            // The recoil component is added and configured once; later deliveries find it and only
            // fire.
            MortarRecoil recoil = GetComponent<MortarRecoil>();
            if (recoil == null)
            {
                // The turntable is the cast socket's parent; its outline copy is the outline
                // renderer at the same index as the body renderer on the turntable, the last match
                // winning and null passed when there is none.
                Transform turntable = _castOrigin.parent;
                Transform outline = null;
                for (int i = 0; i < _body.Length && i < _outline.Length; ++i)
                {
                    if (_body[i] != null && _body[i].transform == turntable && _outline[i] != null)
                    {
                        outline = _outline[i].transform;
                    }
                }

                recoil = gameObject.AddComponent<MortarRecoil>();
                recoil.Configure(_loop, EnemyId, turntable, outline);
            }

            // The delivery id is handed on to the recoil component with each fire.
            recoil.Fire(deliveryId);
        }

        /// Points the mortar's turntable at a presented target. This is deliberately separate from
        /// simulation.
        public void AimMortar(Vector3 target)
        {
            // Needs a Bombardier with a cast socket; any other view ignores the call.
            if (Kind != EnemyKind.Bombardier || _castOrigin == null)
            {
                return;
            }

            Transform turntable = _castOrigin.parent;
            for (int i = 0; i < 4; ++i)
            {
                // The turntable's up axis points from the socket to the target raised 16 m, so a
                // target 10 m away at equal height tilts it about 32 degrees from vertical. The
                // socket is under the turntable, so each pass reads CastOrigin from where the
                // previous rotation moved it.
                turntable.rotation = Quaternion.FromToRotation(Vector3.up, target - CastOrigin + Vector3.up * 16f);
            }

            // The outline copy of the turntable follows it.
            for (int i = 0; i < _body.Length && i < _outline.Length; ++i)
            {
                // Body and outline arrays are paired by index; only the outline copy of the
                // turntable is moved.
                if (_body[i] != null && _body[i].transform == turntable && _outline[i] != null)
                {
                    _outline[i].transform.SetPositionAndRotation(turntable.position, turntable.rotation);
                }
            }
        }

        /// <summary>The catalogue kind provided at Bind.</summary>
        public EnemyKind Kind { get; private set; }

        /// <summary>True for elites and bosses.</summary>
        public bool IsElite { get; private set; }

        /// <summary>Maximum health from the initial snapshot.</summary>
        public float MaxHealth { get; private set; }

        /// <summary>Capsule radius used by impact presentation.</summary>
        public float Radius { get; private set; }

        /// <summary>World-space middle of the body for aim lines and impact points.</summary>
        public Vector3 Chest => transform.position + Vector3.up * (EnemyLook.HeadHeight(Kind) * 0.55f);
        /// <summary>Last burn strength recorded by LateUpdate for the given stack slot.</summary>
        public float LastBurnStored(int slot) => slot >= 0 && slot < _burnStored.Length ? _burnStored[slot] : 0f;

        /// <summary>
        /// Wire to the authoritative simulation and configure placeholder primitives from kind.
        /// </summary>
        public void Bind(GameLoop loop, int enemyId)
        {
            // Renderers are found on Bind, not Awake.
            _loop = loop;
            // Id and the child renderer list are stamped before the lookup, so they are set even
            // when the enemy is not found.
            EnemyId = enemyId;
            // Inactive children are included; HideBody disables this whole list at death, markers
            // and shells alike.
            _allRenderers = GetComponentsInChildren<Renderer>(true);
            _drawnVelocity = Vector2.zero;
            _lookVector = Vector2.zero;
            // When the enemy is absent the view keeps its previous kind, looks and poses.
            EnemyState enemy = loop.EventWorld.FindEnemy(enemyId);
            if (enemy == null)
            {
                return;
            }

            Kind = enemy.Kind;

            // Practice dummies get a motion component, added when missing, that drives the "Model"
            // child.
            if (Kind == EnemyKind.Dummy)
            {
                _dummyMotion = GetComponent<PracticeDummyMotion>();
                if (_dummyMotion == null) { _dummyMotion = gameObject.AddComponent<PracticeDummyMotion>(); }
                _dummyMotion.Bind(transform.Find("Model"));
            }
            // Carried shields are equipment geometry, not presentation inferred from movement.
            GetComponent<HeldShieldView>()?.Bind(loop, enemyId);
            // The affinity has to be read before the material swap and body look, both of which
            // read it.
            _affinity = enemy.ElementalAffinity;
            ApplyAffinityMaterials();
            // Elites and bosses share the elite death timing and break-up.
            IsElite = EnemyLook.IsElite(enemy.Kind) || EnemyLook.IsBoss(enemy.Kind);
            MaxHealth = (float)enemy.MaxHealth;
            Radius = (float)enemy.Radius;

            // The body snaps to the enemy's position; LateUpdate follows it from here.
            transform.position = SimSpace.ToWorld(enemy.Position);
            float size = EnemyLook.Scale(enemy.Kind);
            // Uniform kind scale; the root ring, the shadow offset and the pose hop all divide or
            // multiply by it to work in world metres.
            transform.localScale = Vector3.one * size;

            // One block serves every painting helper in the class; each reads the renderer's block
            // first so other properties survive.
            _block ??= new MaterialPropertyBlock();
            // Starts from the no-status look; ShowStatuses and ShowEnrage repaint over it later.
            ApplyLook(EnemyLook.Body(StatusVisual.None));
            // Clears any flash left on the body, for example from an earlier binding.
            foreach (Renderer part in _body)
            {
                if (part != null)
                {
                    part.GetPropertyBlock(_block);
                    _block.SetColor(FlashColorId, Color.white);
                    _block.SetFloat(FlashAmountId, 0f);
                    part.SetPropertyBlock(_block);
                }
            }

            // Sentinel forces the first write even if the player, at default, happens to read the same.
            _shownOutline = (EnemyOutlineColour)(-1);
            // Writes the player's outline preference now rather than waiting for the first
            // LateUpdate.
            ShowOutline();

            // The root ring is painted in ice colour and sized to the body's scale.
            Paint(_rootRing, EnemyLook.IceColour, EnemyLook.RootRingSize * size);
            Colour(_ward, EnemyLook.WardColour);
            // An elemental enemy's shield takes its element's colour.
            Colour(_shield, _affinity != Element.None ? ElementPalette.For(_affinity) : EnemyLook.ShieldColour);
            // The shield shell's detail property is switched fully on for every shielded kind.
            if (_shield != null)
            {
                _shield.GetPropertyBlock(_block);
                _block.SetFloat(ShieldDetailId, 1f);
                _shield.SetPropertyBlock(_block);
            }

            if (_stunStars != null)
            {
                // The ring is drawn dimmer and more transparent than the stars.
                Color live = EnemyLook.StunStarColour;
                // The ring's colour channels and alpha are each multiplied by 0.3, so a white star
                // colour gives a ring of (0.3, 0.3, 0.3, 0.3).
                live = new Color(live.r * FreezeFlashSeconds, live.g * FreezeFlashSeconds, live.b * FreezeFlashSeconds, FreezeFlashSeconds);
                var bare = new System.Collections.Generic.List<Transform>();
                foreach (Renderer star in _stunStars.GetComponentsInChildren<Renderer>(true))
                {
                    // Only a renderer named exactly "Ring" is treated as the ring; every other
                    // renderer under the stars is a star.
                    bool isRing = star.name == "Ring";
                    Colour(star, isRing ? live : EnemyLook.StunStarColour);
                    if (!isRing)
                    {
                        bare.Add(star.transform);
                    }
                }
                _stars = bare.ToArray();
            }
            // Stun, sigil, flight and pending-swing state reset so a rebound view starts clean.
            _stunStartTick = int.MinValue;
            _stunCrash = true;
            _stunnedNow = false;
            if (_markSigil != null) { _markSigil.SetActive(false); }
            if (_brandSigil != null) { _brandSigil.SetActive(false); }
            _flying = false;
            _swingPending = false;

            _pose = Pose.None;
            _leanDegrees = 0f;
            _wasRushing = false;
            _landUntil = float.NegativeInfinity;
            _landingLean = 0f;
            // On the first Bind the model has not been found yet, so this returns; on later Binds
            // it restores the rest pose.
            ResetModelPose();
            // Rest transforms are captured only the first time, so they are never taken from a
            // posed model.
            if (_model == null)
            {
                _model = transform.Find("Model");
                if (_model != null)
                {
                    _modelScale = _model.localScale;
                    _modelRotation = _model.localRotation;
                    _modelPosition = _model.localPosition;
                }
            }

            // Enrage growth and the latched wind-up reset, and the model returns to its rest
            // scale.
            _growth = 0f;
            _attackWindUp = int.MinValue;
            if (_model != null)
            {
                _model.localScale = _modelScale;
            }

            if (_ward != null)
            {
                // Ward size and centre come from the kind and are remembered as the pop's base
                // scale.
                _ward.transform.localScale = EnemyLook.WardScale(enemy.Kind);
                _ward.transform.localPosition = EnemyLook.WardCentre(enemy.Kind);
                _wardScale = _ward.transform.localScale;
                // The ward shell shows only while the enemy has a positive ward.
                _ward.enabled = enemy.Ward > SimScalar.Zero;
            }

            if (_shield != null) { _shield.enabled = enemy.Shielded; }
            // Against the sentinel this always runs, stopping every emitter and hiding the root
            // ring.
            ShowStatuses(StatusVisual.None);
            // Marking the ice as never shown makes ShowIce treat this call as the first, so the
            // shell hides without a thaw burst or flash.
            _iceShown = -1;
            ShowIce(false);
            ShowAffinityAccent();
            // The anvil faces the boss once at Bind and is never turned again.
            if (enemy.Kind == EnemyKind.Anvil)
            {
                // The anvil owns its facing from here on, so LateUpdate's turning code leaves it
                // alone.
                ExternalFacing = true;
                BossState boss = loop.EventWorld.Boss;
                EnemyState anvil = boss != null ? loop.EventWorld.FindEnemy(boss.EnemyId) : null;
                // Yaw is computed from the boss enemy's position to this one; with no boss or no
                // boss enemy it faces yaw zero.
                transform.rotation = Quaternion.Euler(0f, anvil != null ? ForgeLook.AnvilYaw(anvil.Position, enemy.Position) : 0f, 0f);
                // Paints the crack network immediately so the anvil does not start uncracked.
                ShowAnvil(enemy);
            }
        }

        private void ShowAnvil(EnemyState enemy)
        {
            // Crack depth comes from the health fraction, and a zero maximum counts as full
            // health; 300 of 1200 health gives 0.25 to AnvilCrack.
            float crack = ForgeLook.AnvilCrack(enemy.MaxHealth > SimScalar.Zero ? (float)(enemy.Health / enemy.MaxHealth) : 1f);
            foreach (Renderer part in _body)
            {
                if (part == null)
                {
                    continue;
                }

                part.GetPropertyBlock(_block);
                // Emission, heat and cold are pinned so only the crack network lights the anvil.
                _block.SetColor(EmissionColorId, Color.black);
                _block.SetFloat(HeatId, 0f);
                _block.SetFloat(ColdId, 1f);
                _block.SetFloat(CrackNetId, crack);
                // The glow follows _anvilFlash, which LateUpdate fills with the hit flash instead
                // of flashing the body.
                _block.SetFloat(CrackNetGlowId, ForgeLook.AnvilCrackGlow(_anvilFlash));
                _block.SetColor(CrackNetColorId, ForgeLook.AnvilCrackCore);
                _block.SetColor(CrackNetEdgeId, ForgeLook.AnvilCrackEdge);
                part.SetPropertyBlock(_block);
            }
        }

        /// Rebuilds the element accent shown around elite bodies that carry an affinity.
        private void ShowAffinityAccent()
        {
            // The old accent is deactivated before Destroy so it vanishes this frame rather than
            // when the deferred destroy lands.
            if (_affinityAccent != null)
            {
                _affinityAccent.SetActive(false);
                Destroy(_affinityAccent);
            }

            _affinityAccent = null;
            // Only elites with an affinity get an accent; anything else leaves it null.
            if (_affinity == Element.None || !EnemyLook.IsElite(Kind))
            {
                return;
            }

            _affinityAccent = new GameObject("Elemental Affinity");
            _affinityAccent.transform.SetParent(transform, false);
            // The accent receives the body renderers, status emitters, element and whether the
            // kind is the Shielder.
            _affinityAccent.AddComponent<ElementalBodyVfx>()
                .Create(transform, _body, _statusEmitters, _affinity, Kind == EnemyKind.Shielder);
        }

        /// <summary>
        /// Writes tint, rim and crack for one body look to every body renderer.
        /// </summary>
        private void ApplyLook(EnemyLook.BodyLook look)
        {
            foreach (Renderer part in _body)
            {
                if (part == null)
                {
                    continue;
                }

                part.GetPropertyBlock(_block);
                // An elemental enemy replaces a look that has no tint or rim of its own with its
                // element's colour.
                bool elemental = _affinity != Element.None;
                // The turret's cast socket keeps its material's own base colour.
                if (Kind == EnemyKind.Bombardier
                    && part.transform == _castOrigin && part.sharedMaterial != null)
                {
                    // The Bombardier's cast-socket part has its material's base colour copied into
                    // the block.
                    _block.SetColor(BaseColorId, part.sharedMaterial.GetColor(BaseColorId));
                }
                // The tint strength is written as the look gives it even when the colour falls
                // back to the element's.
                _block.SetColor(TintColorId, elemental && look.TintStrength <= 0f ? ElementPalette.For(_affinity) : look.Tint);
                _block.SetFloat(TintStrengthId, look.TintStrength);
                // Only the neutral result borrows the material's own authored rim.
                bool authoredRim = !elemental && look.RimStrength <= 0f
                    && part.sharedMaterial != null && part.sharedMaterial.HasProperty(RimStrengthId);
                _block.SetColor(RimColorId, elemental && look.RimStrength <= 0f ? ElementPalette.For(_affinity)
                    : authoredRim ? part.sharedMaterial.GetColor(RimColorId) : look.Rim);
                _block.SetFloat(RimStrengthId, elemental && look.RimStrength <= 0f
                    ? (_affinity == Element.Frost ? 0.65f : 0.5f)
                    : authoredRim ? part.sharedMaterial.GetFloat(RimStrengthId) : look.RimStrength);
                // Crack amount comes straight from the look.
                _block.SetFloat(CrackId, look.Crack);
                part.SetPropertyBlock(_block);
            }
        }

        /// A short burst on the Shocked emitter; it stops emitting again when Shocked is not
        /// showing.
        public void Crackle()
        {
            // A dying view emits nothing.
            if (_dead)
            {
                return;
            }
            // The Shocked emitter sits at Shocked's index in the status order; with no such
            // emitter the call does nothing.
            int k = System.Array.IndexOf(EnemyStatusLook.Order, StatusVisual.Shocked);
            if (k < 0 || k >= _statusEmitters.Length || _statusEmitters[k] == null) { return; }
            ParticleSystem fx = _statusEmitters[k];
            // Started without its children, so only the named system plays.
            if (!fx.isPlaying) { fx.Play(false); }
            fx.Emit(CrackleParticles);
            // When Shocked is not showing, emission stops again at once and the six particles live
            // out their lifetime.
            if ((_shownStatuses & StatusVisual.Shocked) == 0) { fx.Stop(false, ParticleSystemStopBehavior.StopEmitting); }
        }

        /// <summary>
        /// Starts or ends the looping status emitters and the root ring, and repaints the body
        /// when a body-colour status changes.
        /// </summary>
        public void ShowStatuses(StatusVisual statuses)
        {
            // Repeating the shown set does nothing.
            if (statuses == _shownStatuses)
            {
                return;
            }

            // The XOR keeps just the bits that changed, used below to decide whether the body
            // needs repainting.
            StatusVisual delta = statuses ^ _shownStatuses;
            _shownStatuses = statuses;
            for (int i = 0; i < _statusEmitters.Length && i < EnemyStatusLook.Order.Length; i++)
            {
                // Every emitter in range is set from the new set, not only the changed ones.
                Emit(i, (statuses & EnemyStatusLook.Order[i]) != 0);
            }

            if (_rootRing != null)
            {
                // The root ring shows only while Rooted is set.
                _rootRing.enabled = (statuses & StatusVisual.Rooted) != 0;
            }

            // Only a change in Burning, Chilled or Brittle repaints the body; going from Burning
            // to Burning plus Rooted leaves the paint alone. ShowEnrage runs after this in
            // LateUpdate, so an enraged look is put back over it.
            bool body = (delta & (StatusVisual.Burning | StatusVisual.Chilled | StatusVisual.Brittle)) != 0;
            if (body)
            {
                ApplyLook(EnemyLook.Body(statuses));
            }
        }

        /// Applies or removes the enraged body look over the current status look.
        private void ShowEnrage(bool enraged)
        {
            // Skipped only when enrage is off and was off; while enraged it repaints each call so
            // the look can follow Time.time, and switching off repaints once with the plain status
            // look.
            if (!enraged && !_enraged)
            {
                return;
            }

            _enraged = enraged;
            EnemyLook.BodyLook status = EnemyLook.Body(_shownStatuses);
            ApplyLook(enraged
                ? EnemyLook.Enraged(status, (_shownStatuses & StatusVisual.Brittle) != 0, Time.time)
                : status);
        }

        /// <summary>
        /// Eases the model toward full enrage size over 0.2 s.
        /// </summary>
        private void Grow()
        {
            if (_model == null)
            {
                return;
            }

            // Target growth is full while enraged and none otherwise.
            float target = _enraged ? 1f : 0f;
            if (_growth == target)
            {
                return;
            }

            // A growth of 0.5 smooths to 0.5 and scales the model by 1.06.
            _growth = Mathf.MoveTowards(_growth, target, Time.deltaTime / 0.2f);
            _model.localScale = _modelScale * Mathf.Lerp(1f, 1.12f, Mathf.SmoothStep(0f, 1f, _growth));
        }

        /// <summary>
        /// Clears any running freeze flash and plays the thaw effect.
        /// </summary>
        private void Thaw()
        {
            _freezeStart = -1f;
            if (_thaw != null) { _thaw.Play(true); }
        }

        /// <summary>
        /// Changes only on a real transition.
        /// </summary>
        private void ShowIce(bool on)
        {
            int next = on ? 1 : 0;
            if (next == _iceShown)
            {
                return;
            }

            // The first call just sets the shell's visibility; later calls also start the freeze
            // flash when turning on or play the thaw when turning off.
            bool first = _iceShown < 0;
            _iceShown = next;
            if (!first)
            {
                if (on) { _freezeStart = Time.time; } else { Thaw(); }
            }
            if (_iceShell != null)
            {
                _iceShell.enabled = on;
            }
        }

        /// <summary>Starts the ward-break pop; the shell hides when it ends.</summary>
        public void BreakWard()
        {
            // A ward that is absent or already hidden has nothing to pop.
            if (_dead || _ward == null || !_ward.enabled)
            {
                return;
            }

            // UpdateWard plays the pop from this time and hides the shell when it ends.
            _wardPopStart = Time.time;
        }

        /// <summary>
        /// Plays a brief flash on the shield shell.
        /// </summary>
        public void PulseShield()
        {
            // Only a visible shield shell can pulse.
            if (_dead || _shield == null || !_shield.enabled)
            {
                return;
            }

            // UpdateShieldPulse fades the shell's flash from this time.
            _shieldPulseStart = Time.time;
        }

        /// <summary>
        /// White hit flash and hit reaction.
        /// </summary>
        public void Hit()
        {
            // A plain white flash of 0.08 s with no incoming direction.
            Hit(Color.white, 0.08f);
        }

        /// <summary>
        /// Hit feedback coloured by the hit's classification.
        /// </summary>
        public void Hit(in SimEvent hit)
        {
            // Only the practice dummy gets the hit's incoming direction; other kinds get zero.
            Color feedback = FeedbackRules.HitFlashColour(in hit);
            Hit(feedback, 0.08f, Kind == EnemyKind.Dummy ? PracticeDummyMotion.Incoming(_loop, in hit) : Vector3.zero);
        }

        /// <summary>Flashes the body and plays the hit reaction, throttled by the hit animation gap.</summary>
        public void Hit(Color flash, float flashSeconds = 0.08f, Vector3 incoming = default)
        {
            // The flash restarts on every hit, while the gap below throttles only the reaction.
            // With a 0.35 s gap, hits at 0, 0.2 and 0.4 s react at 0 and 0.4 s.
            if (_dead) return;
            StartFlash(flash, 1f, flashSeconds);
            if (Time.time - _lastHitTime < _hitAnimationGap)
            {
                return;
            }

            _lastHitTime = Time.time;
            // The dummy is pushed by the incoming direction, and the body plays the hit clip only
            // when no procedural pose holds it.
            _dummyMotion?.Hit(incoming);
            // A held pose keeps the body; only a free body plays the hit clip.
            if (_pose == Pose.None) { _animator.Hit(); }
        }

        /// <summary>Reads a hit-armed status without recolouring the body or duplicating the hit's impact spark.</summary>
        public void StatusFlicker(Color colour)
        {
            // Dying views do not flicker.
            if (_dead) { return; }
            // A weaker, longer flash than a hit: 0.28 peak over 0.12 s.
            StartFlash(colour, 0.28f, 0.12f);
        }

        private void StartFlash(Color colour, float peak, float seconds)
        {
            // The same flash requested twice in one frame is ignored so it does not rewrite the
            // body.
            float now = Time.time;
            float clamped = peak;
            if (_flashStart == now && _flashColour.Equals(colour) && _flashPeak == clamped && _flashSeconds == seconds)
            {
                return;
            }

            _flashStart = now;
            _flashColour = colour;
            _flashPeak = clamped;
            _flashSeconds = seconds;
            // Written at once so the flash shows this frame; LateUpdate then decays it from the
            // recorded start, scaled by the player's flash preference.
            SetFlash(_flashPeak * Preferences.FlashScale);
        }

        /// <summary>
        /// The snapshot's attack started: start the attack clip once, unless LateUpdate already
        /// started it for this wind-up.
        /// </summary>
        public void Attack()
        {
            // Dying views skip the clip.
            if (_dead) { return; }
            // The pending latch is cleared either way; when it was set, LateUpdate already started
            // this wind-up's clip.
            bool pending = _swingPending; _swingPending = false;
            if (pending) { return; }
            EnemyState live = _loop?.EventWorld.FindEnemy(EnemyId);
            if (live == null) { return; }
            // The clip starts only for kinds whose wind-up maps to the strike wind-up clip and
            // whose current state is not a held pose.
            if (EnemyLook.Clip(Kind, new StateId(AiAttacks.Of(live.Attack), AiStage.WindUp)) != EnemyLook.BodyClip.StrikeWindUp || EnemyLook.IsHeldPose(EnemyLook.Clip(Kind, live.Ai.State))) { return; }
            _animator.Attack();
        }

        /// <summary>Fires the strike clip immediately, outside the snapshot tick.</summary>
        public void PlayAttack() { if (!_dead) { _animator.Attack(); } }
        /// <summary>True while dazed: shows the stun icon and stops the body turning.</summary>
        public bool Dazed { get; set; }
        // Rig controller hooks. Ignored while dying.
        /// <summary>Hold the body in a named clip/time.</summary>
        public void HoldPose(string state, float normalizedTime) { if (!_dead) { _animator.Pin(state, normalizedTime); } }

        /// <summary>Releases a held pose back to Idle over a blend.</summary>
        public void ReleasePose(float blendSeconds) { if (!_dead) { _animator.Release(blendSeconds); } }

        /// <summary>Snaps a charge-up or live strike back to the neutral clip.</summary>
        public void CancelAttack()
        {
            // The pending latch clears even on a dying view, so a later Attack is not swallowed.
            _swingPending = false;
            if (!_dead)
            {
                _animator.CancelAttack();
            }
        }

        /// <summary>
        /// Remembers the element, reaction and owner behind the enemy's most recent damage;
        /// death effects read them.
        /// </summary>
        public void NoteDamage(Element element, ReactedState reaction, int owner)
        {
            // Stored without checks; later calls overwrite earlier ones.
            _lastElement = element;
            _lastReaction = reaction;
            _lastOwner = owner;
        }

        /// Owner of the most recent damage.
        public int LastOwner => _lastOwner;
        /// <summary>Last attributed element (Neutral by default).</summary>
        public Element LastElement => _lastElement;
        /// <summary>Reaction of the most recent damage (<see cref="ReactedState.None"/> when unarmed).</summary>
        public ReactedState LastReaction => _lastReaction;

        /// <summary>
        /// Overrides the number of death shards.
        /// </summary>
        public void AssignPieces(int pieces)
        {
            // A negative count hands the choice back to KillLook.PiecesFor.
            _pieces = pieces;
        }

        /// <summary>
        /// Destroys the view, letting a LibraryView discard its own effect first.
        /// </summary>
        public void Discard()
        {
            // A LibraryView on the same object is discarded before the object is destroyed.
            if (TryGetComponent(out LibraryView library))
            {
                library.Discard();
            }

            // Outside play mode the deferred Destroy is not available, so the object is destroyed
            // at once.
            if (Application.isPlaying)
            {
                Destroy(gameObject);
            }
            else
            {
                DestroyImmediate(gameObject);
            }
        }

        /// <summary>
        /// Shows the death: the library's own dissolve, a procedural corpse, a one-shot break
        /// effect, or the shard shatter.
        /// </summary>
        public void Die(DeathShards shards = null, HitSparks sparks = null, float alpha = 1f)
        {
            // Only the first call takes effect.
            if (_dead)
            {
                return;
            }

            _dead = true;
            if (_affinityAccent != null)
            {
                // The accent is deactivated but left in place until the object goes.
                _affinityAccent.SetActive(false);
            }
            _shards = shards;
            _deathSparks = sparks;
            _deathAlpha = alpha;
            // Ice showing at death plays the thaw burst.
            if (_iceShell != null && _iceShell.enabled) { Thaw(); }
            // Outlines, shells, rings and the shadow all hide before any death presentation
            // starts.
            foreach (Renderer outline in _outline)
            {
                Hide(outline);
            }

            Hide(_ward);
            Hide(_shield);
            Hide(_iceShell);
            Hide(_rootRing);
            Hide(_shadow);
            _pose = Pose.None;
            // Puts the model back to rest, keeping enrage growth, so the death starts from the
            // plain pose.
            ResetModelPose();
            if (_stunStars != null)
            {
                _stunStars.gameObject.SetActive(false);
            }
            if (_markSigil != null) { _markSigil.SetActive(false); }
            if (_brandSigil != null) { _brandSigil.SetActive(false); }
            // A body felled mid-leap drops back to the ground.
            if (_flying)
            {
                // The last recorded ground height replaces the arc height.
                Vector3 ground = transform.position;
                ground.y = _groundY;
                transform.position = ground;
                _flying = false;
            }

            // Every status emitter stops, and the animator is parked at zero speed and normal
            // playback.
            for (int i = 0; i < _statusEmitters.Length; i++) { Emit(i, false); }
            _animator.Drive(0f);
            _animator.SetPlaybackSpeed(1f);

            // The library boss plays its own dissolve and the object is destroyed 5.3 s later.
            if (Kind == EnemyKind.LibraryBoss && TryGetComponent(out LibraryView libraryView))
            {
                libraryView.Die();
                if (Application.isPlaying)
                {
                    Destroy(gameObject, 5.3f);
                }
                return;
            }

            // A procedural corpse is removed after _corpseSeconds; FinishProceduralDeath can break
            // it into shards before then.
            if (_proceduralDeath)
            {
                Destroy(gameObject, _corpseSeconds);
                return;
            }

            // From here Crumble runs each LateUpdate on this timeline.
            _dieTime = Time.time;
            _crumbling = true;
            // A one-shot break effect replaces the shards: the body hides now, and a zero gone
            // time lets the next Crumble destroy the object.
            if (_breakFx != null)
            {
                Instantiate(_breakFx, transform.position, transform.rotation).Fade(_deathAlpha);
                HideBody();
                _broken = true;
                _goneAt = 0f;
                return;
            }
            else if (IsElite)
            {
                // Elites play the dead animation and break 0.539 s in.
                _animator.SetDead(true);
                _breakAt = 0.539f;
            }
            else
            {
                _breakAt = 0.2f;
            }

            // An elite is gone at 0.539 + 0.35 + 0.85 = 1.739 s, covering the 0.35 s break-up; a
            // plain body at 0.2 + 0.8 = 1.0 s.
            _goneAt = IsElite ? _breakAt + 0.35f + 0.85f : _breakAt + 0.8f;
        }

        private void Crumble()
        {
            // Seconds since Die, on the wall clock.
            float t = Time.time - _dieTime;
            if (!_broken)
            {
                // A plain body squashes while it falls, then breaks up.
                if (!IsElite && _model != null)
                {
                    // Over 0.2 s a plain body widens to 1.1 and drops to 0.6 height; at 0.1 s it
                    // is 1.05 wide and 0.8 tall.
                    float squash = Mathf.Clamp01(t / 0.2f);
                    float widen = Mathf.Lerp(1f, 1.1f, squash);
                    Vector3 dying = new Vector3(widen, Mathf.Lerp(1f, 0.6f, squash), widen);
                    // The squash multiplies the enrage-grown scale, so an enraged body squashes
                    // from its larger size.
                    _model.localScale = Vector3.Scale(_modelScale * Mathf.Lerp(1f, 1.12f, Mathf.SmoothStep(0f, 1f, _growth)), dying);
                }

                if (IsElite)
                {
                    if (t >= _breakAt)
                    {
                        // The elite break-up receives the seconds since its break time.
                        EliteBreakUp(t - _breakAt);
                    }
                }
                else if (t >= _breakAt)
                {
                    // BreakUp sets _broken, so it runs once.
                    BreakUp();
                }
            }

            // The object is destroyed once the gone time passes, broken or not.
            if (t >= _goneAt)
            {
                _crumbling = false;
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Bounds of the enabled body parts only; with none it falls back to a 0.5 m box centred
        /// half a metre above the pivot.
        /// </summary>
        private Bounds BodyBounds()
        {
            bool any = false;
            Bounds bounds = new Bounds(transform.position + Vector3.up * 0.5f, Vector3.one * 0.5f);
            foreach (Renderer part in _body)
            {
                if (part == null || !part.enabled)
                {
                    continue;
                }

                if (!any)
                {
                    bounds = part.bounds;
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(part.bounds);
                }
            }

            return bounds;
        }

        /// <summary>
        /// Disables every renderer found at Bind, not only the body.
        /// </summary>
        private void HideBody()
        {
            foreach (Renderer part in _allRenderers)
            {
                if (part != null)
                {
                    part.enabled = false;
                }
            }
        }

        /// <summary>
        /// Sparks fly only for the Sparks kill flavour and only when Die was given a sparks player.
        /// </summary>
        private void SparkBurst(Vector3 at)
        {
            if (KillLook.Flavour(_lastElement, _lastReaction) != KillFlavour.Sparks || _deathSparks == null)
            {
                return;
            }

            // Storm colour, with its alpha scaled by the death alpha, in a burst of ten.
            Color spark = ElementPalette.For(Element.Storm);
            spark.a *= _deathAlpha;
            _deathSparks.Play(at, spark, false, default, 10);
        }

        /// <summary>
        /// Bounds are taken before hiding because BodyBounds skips disabled renderers.
        /// </summary>
        private void BreakUp()
        {
            _broken = true;
            Bounds bounds = BodyBounds();
            HideBody();
            KillFlavour flavour = KillLook.Flavour(_lastElement, _lastReaction);
            if (_shards != null)
            {
                // Shards use the assigned count or the kind's default.
                _shards.Burst(bounds, flavour, _pieces >= 0 ? _pieces : KillLook.PiecesFor(Kind), _deathAlpha);
            }

            SparkBurst(bounds.center);
        }

        /// <summary>
        /// Has effect only after Die and before the body has broken.
        /// </summary>
        public void FinishProceduralDeath()
        {
            if (_dead && !_broken)
            {
                BreakUp();
            }
        }

        // Elites break up over a short split: a slow opening, then the rest of the shards, each
        // burst adding only the pieces not yet shown.
        private void EliteBreakUp(float since)
        {
            // The first frame captures the body bounds and fires the spark burst once.
            if (!_eliteBreaking)
            {
                _eliteBreaking = true;
                _eliteBounds = BodyBounds();
                SparkBurst(_eliteBounds.center);
            }

            // The split runs over 0.35 s: the first two thirds release 35% of the shards and the
            // last third the other 65%.
            float split = Mathf.Clamp01(since / 0.35f);
            float spread = split < 0.6666667f
                ? 0.35f * (split / 0.6666667f)
                : 0.35f
                    + 0.65f * ((split - 0.6666667f) / 0.3333333f);
            // With 20 pieces, a split of 0.5 gives spread 0.2625 and 5 shown; a split of 2/3 gives
            // 7; the end gives 20.
            int shown = Mathf.RoundToInt((_pieces >= 0 ? _pieces : KillLook.PiecesFor(Kind)) * spread);
            // Each burst adds only the pieces beyond those already shown, so bursts never repeat
            // pieces.
            if (_shards != null && shown > _elitePieces)
            {
                Bounds bounds = _eliteBounds;
                // The burst region shrinks to 85% of the body as the split finishes.
                bounds.size *= Mathf.Lerp(1f, 0.85f, spread);
                _shards.Burst(bounds, KillLook.Flavour(_lastElement, _lastReaction), shown - _elitePieces, _deathAlpha);
            }

            _elitePieces = Mathf.Max(_elitePieces, shown);
            // At the end of the split the body hides and Crumble stops breaking it.
            if (split >= 1f)
            {
                _broken = true;
                HideBody();
            }
        }

        /// <summary>
        /// Starts an elite's swell death over the given seconds; LateUpdate then plays it
        /// through ShowSwell until Burst ends it.
        /// </summary>
        public void Swell(float seconds)
        {
            // The swell plays on the wall clock from now.
            _swellStart = Time.time;
            // A floor of 0.01 s keeps ShowSwell from dividing by zero.
            _swellSeconds = Mathf.Max(seconds, 0.01f);
            _swelling = true;
            // The dead animation is cleared and playback frozen, leaving the pose the swell
            // animates.
            _animator.SetDead(false);
            _animator.SetPlaybackSpeed(0f);
            // A crumble in progress is stopped, and the object is scheduled for removal after
            // _corpseSeconds instead.
            if (_crumbling)
            {
                _crumbling = false;
                Destroy(gameObject, _corpseSeconds);
            }
        }

        /// <summary>Last frame of the swell: no looping effect remains after its renderers vanish.</summary>
        public void Burst()
        {
            // Renderers are fetched fresh, inactive ones included, and disabled now because
            // Destroy is deferred.
            foreach (Renderer part in GetComponentsInChildren<Renderer>(true)) { part.enabled = false; }
            Destroy(gameObject);
        }

        /// <summary>
        /// One frame of the swell: the model's swell and wobble, the crack glow, and the flash --
        /// the hit flash or the swell's glow, whichever is higher.
        /// </summary>
        private void ShowSwell(float age)
        {
            // Progress from 0 to 1 over the swell's length.
            float t = Mathf.Clamp01(age / _swellSeconds);
            if (_model != null)
            {
                // Swell scale multiplies the enrage growth, and the wobble rolls the model about
                // its forward axis on top of its rest rotation.
                _model.localScale = _modelScale * EnemyLook.SwellScale(t) * Mathf.Lerp(1f, 1.12f, Mathf.SmoothStep(0f, 1f, _growth));
                _model.localRotation = Quaternion.Euler(0f, 0f, EnemyLook.SwellWobble(t, age)) * _modelRotation;
            }

            float glow = EnemyLook.SwellGlow(t, age);
            foreach (Renderer part in _body)
            {
                if (part == null)
                {
                    continue;
                }

                part.GetPropertyBlock(_block);
                // The crack glow is the swell glow divided by 0.9, painted in the swell crack
                // colour.
                _block.SetFloat(CrackId, glow / 0.9f);
                _block.SetColor(CrackColorId, EnemyLook.SwellCrackColour);
                part.SetPropertyBlock(_block);
            }

            // Same decay as LateUpdate's hit flash, so a hit during the swell still shows.
            float flash = FeedbackRules.FlashAmount(Time.time - _flashStart, _flashSeconds) * _flashPeak * Preferences.FlashScale;
            float crackle = glow * 0.35f;
            // When the swell's crackle outshines the hit, the flash colour switches to the swell
            // glow colour and stays there until the next StartFlash.
            if (crackle > flash)
            {
                _flashColour = EnemyLook.SwellGlowColour;
            }

            SetFlash(Mathf.Max(flash, crackle));
        }

        private void ShowOutline()
        {
            // Polled every LateUpdate so a preference change applies live, but written only when
            // it changes.
            EnemyOutlineColour player = Preferences.Current.enemyOutline;
            if (player == _shownOutline)
            {
                return;
            }

            _shownOutline = player;
            // An outline setting with no colour disables every outline renderer.
            bool on = EnemyLook.TryOutlineColour(player, out Color ink);
            _outlineBlock ??= new MaterialPropertyBlock();
            foreach (Renderer part in _outline)
            {
                if (part == null)
                {
                    continue;
                }

                part.enabled = on;
                if (!on)
                {
                    continue;
                }

                part.GetPropertyBlock(_outlineBlock);
                _outlineBlock.SetColor(OutlineColorId, ink);
                // Width depends on the kind, colour on the preference.
                _outlineBlock.SetFloat(OutlineWidthId, EnemyLook.OutlineWidthOf(Kind));
                part.SetPropertyBlock(_outlineBlock);
            }
        }

        private static void Hide(Renderer part)
        {
            if (part != null)
            {
                part.enabled = false;
            }
        }

        /// <summary>
        /// Runs after the frame's updates so the view reads the settled simulation state.
        /// </summary>
        private void LateUpdate()
        {
            // The hit flash is the one per-frame property the sim never writes.
            float flash = FeedbackRules.FlashAmount(Time.time - _flashStart, _flashSeconds) * _flashPeak * Preferences.FlashScale;
            // The anvil's flash goes to its crack glow, and its body flash stays at zero.
            if (Kind == EnemyKind.Anvil)
            {
                _anvilFlash = flash;
                flash = 0f;
            }
            SetFlash(flash);
            // Dead views only flash and play their swell or crumble; nothing below runs.
            if (_dead)
            {
                // An elite swells rather than crumbles, and keeps flashing through it.
                if (_swelling)
                {
                    ShowSwell(Time.time - _swellStart);
                    return;
                }

                if (_crumbling)
                {
                    Crumble();
                }

                return;
            }

            ShowOutline();

            // With no live enemy found, the view stops following and freezes in place.
            EnemyState enemy = _loop?.EventWorld.FindEnemy(EnemyId);
            if (enemy == null)
            {
                return;
            }

            // An affinity change mid-fight swaps materials, repaints the body and rebuilds the
            // accent.
            if (_affinity != enemy.ElementalAffinity)
            {
                _affinity = enemy.ElementalAffinity;
                ApplyAffinityMaterials();
                ApplyLook(EnemyLook.Body(EnemyStatusLook.Active(enemy, _loop.EventWorld.Tick)));
                ShowAffinityAccent();
            }

            // The anvil only updates its cracks; it never moves, poses or shows statuses.
            if (Kind == EnemyKind.Anvil)
            {
                ShowAnvil(enemy);
                return;
            }

            for (int i = 0; i < _burnStored.Length; i++) { _burnStored[i] = (float)enemy.BurnStored[i]; }
            ShowBurn(EnemyStatusLook.BurnStrength(EnemyStatusLook.BurnPool(enemy)));
            int reportTick = _loop.EventWorld.Tick;
            AiState intent = enemy.Ai;
            // Clip from the AI state; the body pose and overlays come from control effects at the
            // report tick.
            EnemyLook.BodyClip clip = EnemyLook.Clip(Kind, intent.State);
            System.Nullable<ControlEffect> bodyPose = EnemyLook.BodyPose(enemy, reportTick);
            bool frozen = bodyPose == ControlEffect.Freeze;
            EnemyLook.ControlOverlay overlay = EnemyLook.Overlays(enemy, reportTick);

            // Playback rate for the clip, replaced below by the latched strike speed during a
            // wind-up.
            float rate = EnemyLook.Playback(clip, bodyPose);
            // The attack clip's speed is decided once when the wind-up is first seen and held
            // for the rest of that wind-up.
            if (!frozen && clip == EnemyLook.BodyClip.StrikeWindUp)
            {
                // Phase of the current AI state at the visual tick, 0 at its start and 1 at its
                // end.
                float live = StateClock.Phase(intent, _loop.VisualTick);
                // Latches once per wind-up, keyed by the state's start tick, and only once the
                // clip's time is not negative.
                if (_attackWindUp != intent.StateStartTick && EnemyLook.ClipTime(Kind, clip, live) >= 0f)
                {
                    // Seconds left in the wind-up; a phase of 0.25 in a 0.8 s wind-up leaves 0.6 s
                    // for the strike speed.
                    float left = (1f - live) * StateClock.Seconds(intent);
                    if (left > 0f)
                    {
                        _attackWindUp = intent.StateStartTick;
                        _attackSpeed = EnemyLook.StrikeSpeed(Kind, left);
                        // The latch lets the Attack call for this same wind-up skip the clip
                        // already started here.
                        _swingPending = true;
                        _animator.Attack();
                    }
                }
                // The latched speed holds for the rest of that wind-up, even while later frames
                // skip the latch.
                if (_attackWindUp == intent.StateStartTick) { rate = _attackSpeed; }
            }

            _animator.SetPlaybackSpeed(rate);

            // Statuses are applied before enrage so the enraged look ends up on top.
            ShowStatuses(EnemyStatusLook.Active(enemy, _loop.EventWorld.Tick));
            ShowIce((overlay & EnemyLook.ControlOverlay.IceBlock) != 0);
            ShowEnrage(RoomModifiers.Enraged(_loop.EventWorld, enemy));
            Grow();
            UpdateWard(enemy);
            UpdateShieldPulse();
            UpdateFreezeFlash();
            // The stun icon shows for a stun overlay or while Dazed is set.
            _stunnedNow = (overlay & EnemyLook.ControlOverlay.StunIcon) != 0 || Dazed;
            if (_stunStars != null)
            {
                bool live = _stunnedNow;
                if (_stunStars.gameObject.activeSelf != live) { _stunStars.gameObject.SetActive(live); }
                // Hiding resets the clock so the next stun starts its orbit from zero.
                if (!live) { _stunClock = 0f; }
                else
                {
                    _stunClock += Time.deltaTime;
                    // The whole ring orbits from the parent; each star is placed along it and
                    // turned to face the camera.
                    _stunStars.parent.localRotation = EnemyLook.StunOrbitRotation(_stunClock);
                    _stunStars.localRotation = Quaternion.Euler(0f, _stunClock * 360f * 0f, 0f);
                    if (_starCamera == null) { _starCamera = Camera.main; }
                    for (int i = 0; i < _stars.Length; i++)
                    {
                        _stars[i].localPosition = EnemyLook.StunStarPosition(i, _stunClock);
                        if (_starCamera != null) { _stars[i].rotation = _starCamera.transform.rotation; }
                    }
                }
            }

            float dt = Time.deltaTime;
            // Snapshot-driven following; no local velocity prediction.
            Vector3 prior = transform.position;
            // Follows the interpolated simulation position rather than predicting from velocity.
            Vector3 target = SimSpace.ToWorld(_loop.Interpolated(EnemyId, enemy.Position));
            // The previous position takes the new ground height so the speed below is horizontal
            // and ignores the leap arc.
            prior.y = target.y;
            _groundY = target.y;

            // Seeing the flight clip starts a leap; the arc then runs from the captured AI state.
            if (clip == EnemyLook.BodyClip.Flight) { _flight = intent; _flying = true; }
            float arc = 0f;
            if (_flying)
            {
                float p = EnemyLook.LeapProgress(_flight, _loop.MotionTick);
                arc = EnemyLook.LeapHeight(p);
                // At the end of the leap the landing pose is held for 0.4 s, starting from the
                // lean at touchdown.
                if (p >= 1f)
                {
                    _flying = false;
                    _landUntil = Time.time + 0.4f;
                    _landingLean = _leanDegrees;
                }
            }

            transform.position = target + Vector3.up * arc;

            // A frozen body keeps whatever pose it had.
            if (!frozen)
            {
                UpdatePose(enemy, reportTick, clip, bodyPose);
            }

            // The leap shadow stays on the ground and shrinks as the arc rises.
            if (_shadow != null)
            {
                // The shadow shows only while airborne.
                bool to = arc > 0f;
                _shadow.enabled = to;
                if (to)
                {
                    // The shadow halves in size at a 1.8 m arc; at 0.9 m it is three quarters.
                    float spread = 1f - 0.5f * arc / 1.8f;
                    Paint(_shadow, EnemyLook.LeapShadowColour, EnemyLook.LeapShadowSize * spread);
                    // The local offset cancels the arc and is divided by the kind scale, keeping
                    // the shadow 0.04 m above the ground in world units.
                    _shadow.transform.localPosition = new Vector3(0f, (0.04f - arc) / EnemyLook.Scale(Kind), 0f);
                }
            }

            // A shielded body keeps the heading the simulation gives it.
            if (enemy.Shielded && !ExternalFacing)
            {
                // Shielded bodies snap to the interpolated simulation facing; UpdateFacing leaves
                // them alone.
                transform.rotation = ViewMotion.Facing(_loop.InterpolatedFacing(EnemyId, enemy.Facing), transform.rotation);
            }

            // Actual travel speed, less any forced pull, drives the walk/run mix.
            Vector2 worldVelocity = ViewMotion.Speed(prior, target, dt) > 0f && dt > 0f
                ? new Vector2(target.x - prior.x, target.z - prior.z) / dt
                : Vector2.zero;
            // Forced pulls are subtracted so a dragged enemy does not look like it is walking.
            if (worldVelocity != Vector2.zero && enemy.Alive)
            {
                Vec2 pull = MagneticPull.PerSecond(_loop.EventWorld, enemy)
                    + GlacialDrawPull.PerSecond(_loop.EventWorld, enemy)
                    + ForcedMove.PerSecond(_loop.EventWorld, enemy);
                worldVelocity -= new Vector2((float)pull.X, (float)pull.Y);
            }
            // Smoothed over 0.1 s so snapshot steps do not jitter the walk mix.
            _drawnVelocity = ViewMotion.SmoothVelocity(_drawnVelocity, worldVelocity, 0.1f, dt);
            float speed = _drawnVelocity.magnitude;
            // Control effects that deny action stop the body turning.
            bool controlled = EnemyLook.Controlled(ControlEffects.Denied(enemy, reportTick, false));

            UpdateFacing(enemy, controlled, dt);

            // The smoothed speed picks the walk or run mix.
            _animator.Drive(speed);

            // The mark sigils' clock does not run while the enemy is frozen in ice.
            if ((overlay & EnemyLook.ControlOverlay.IceBlock) == 0 && (enemy.IsMarked(reportTick) || reportTick < enemy.BrandEndTick)) { _markClock += Time.deltaTime; }
            // The mark decal lies flat at full size; the brand decal turns 40 degrees per second
            // of mark clock at 0.8 size. Each shows only while its effect is live and the enemy
            // alive.
            ShowSigil(ref _markSigil, "MarkSigil", enemy.IsMarked(reportTick) && enemy.Alive, EnemyLook.MarkSigilColour, 0f, 1f, (float)enemy.Radius);
            ShowSigil(ref _brandSigil, "BrandSigil", reportTick < enemy.BrandEndTick && enemy.Alive, EnemyLook.BrandSigilColour, 40f * _markClock, 0.8f, (float)enemy.Radius);
        }

        /// <summary>
        /// Rotates a body toward its fixed facing, its live attack direction while committed to
        /// one, or its smoothed steering heading otherwise, easing through the shared turn speed.
        /// </summary>
        private void UpdateFacing(EnemyState enemy, bool controlled, float deltaTime)
        {
            // No turning for shielded, controlled, dazed or externally faced bodies, or a Shielder
            // mid-swing.
            AiState intent = enemy.Ai;
            bool sweeping = Kind == EnemyKind.Shielder && intent.State.Attack == AiAttack.Swing && intent.State.Stage == AiStage.Active;
            if (!enemy.Shielded && !controlled && !Dazed && !ExternalFacing && !sweeping)
            {
                AiStage stage = intent.State.Stage;
                // Committed stages face the live attack direction instead of the steering heading.
                bool committed = stage == AiStage.WindUp || stage == AiStage.Rush || stage == AiStage.Dash || stage == AiStage.Airborne;

                // A fixed facing for the kind wins; then a non-zero attack direction while
                // committed; otherwise the interpolated heading smoothed over 0.1 s, snapping on
                // the first frame and falling back to the raw heading when the smoothed vector is
                // nearly zero.
                Vec2 face; { Vec2? fixedFacing = EnemyLook.FixedFacing(enemy.Kind); if (fixedFacing.HasValue) { face = fixedFacing.Value; } else if (committed && enemy.AttackDirection.LengthSquared > SimScalar.Zero) { face = enemy.AttackDirection; _lookVector = new Vector2((float)face.X, (float)face.Y); } else { Vec2 heading = _loop.InterpolatedFacing(EnemyId, enemy.Facing); Vector2 source = new Vector2((float)heading.X, (float)heading.Y); _lookVector = _lookVector == Vector2.zero ? source : ViewMotion.SmoothVelocity(_lookVector, source, 0.1f, deltaTime); face = _lookVector.sqrMagnitude < 1e-4f ? heading : new Vec2(SimScalar.FromSingle(_lookVector.x), SimScalar.FromSingle(_lookVector.y)); } }
                Quaternion toward = ViewMotion.Facing(face, transform.rotation);
                // Eases toward the target rotation at the configured turn sharpness.
                transform.rotation = ViewMotion.Turn(transform.rotation, toward, _turnSharpness, deltaTime);
            }
        }

        /// <summary>
        /// Poses the clip library has no clip for: the lunger's rush lean and stun recoil, and the
        /// leaper's jump, landing and crouch, as squash, hop and lean on the model child.
        /// </summary>
        private void UpdatePose(EnemyState enemy, int tick, EnemyLook.BodyClip clip, System.Nullable<ControlEffect> bodyPose)
        {
            UpdatePoseStep(enemy, tick, clip, bodyPose, Time.deltaTime);
        }

        private void UpdatePoseStep(EnemyState enemy, int tick, EnemyLook.BodyClip clip, System.Nullable<ControlEffect> bodyPose, float dt)
        {
            // A fractional tick: the owner of the simulation adds the interpolation alpha to the
            // report tick, a follower uses the visual tick.
            float t = _loop.OwnsSimulation ? tick + _loop.Alpha : _loop.VisualTick;

            Pose pose = Pose.None;
            float hop = 0f;
            Vector3 squash = Vector3.one;
            float lean = 0f;

            // The stun body pose drives the charger's recoil and duck.
            bool custody = bodyPose == ControlEffect.Stun;
            if (Kind == EnemyKind.Charger)
            {
                bool rushing = clip == EnemyLook.BodyClip.Rush;
                // Leaving a rush, except into a stun, snaps the lean to -10 degrees; it then eases
                // back at 40 degrees per second, about 0.25 s.
                if (_wasRushing && !rushing && !custody)
                {
                    // One quick overshoot-and-settle when a rush stops.
                    _leanDegrees = -10f;
                }

                _wasRushing = rushing;
                // Rushing leans 15 degrees forward.
                if (rushing) { pose = Pose.Rush; lean = 15f; }
                else if (custody)
                {
                    // Measured against the simulation's clock from the tick the stun began.
                    float stun = _stunCrash && _stunStartTick != int.MinValue
                        ? (t - _stunStartTick) * (float)Tuning.TickSeconds : FreezeFlashSeconds + 1f;
                    pose = stun < FreezeFlashSeconds ? Pose.Recoil : Pose.Duck;
                    hop = EnemyLook.Hop(stun, FreezeFlashSeconds);
                    if (stun < FreezeFlashSeconds)
                    {
                        // A half-sine over the 0.3 s recoil: at 0.15 s it peaks, squashing to
                        // (1.1, 0.82, 1.1) and leaning back 18 degrees.
                        float ping = Mathf.Sin(Mathf.PI * Mathf.Clamp01(stun / FreezeFlashSeconds));
                        squash = new Vector3(
                            1f + 0.1f * ping, 1f - 0.18f * ping, 1f + 0.1f * ping);
                        lean = -18f * ping;
                    }
                }
            }
            else if (Kind == EnemyKind.Leaper)
            {
                if (clip == EnemyLook.BodyClip.Flight)
                {
                    // The owner reads leap progress one tick behind its fractional tick; a
                    // follower uses the motion tick.
                    float progress = EnemyLook.LeapProgress(enemy.Ai, _loop.OwnsSimulation ? t - 1f : _loop.MotionTick);
                    // The jump pose holds for the first 0.12 s of flight by clip time, then the
                    // tuck.
                    pose = EnemyLook.ClipTime(Kind, clip, progress) * (float)Tuning.LeapFlight < 0.12f ? Pose.Jump : Pose.Tuck;
                    lean = EnemyLook.LeapLean(progress);
                }
                else if (Time.time < _landUntil)
                {
                    pose = Pose.Land;
                    // Runs from 0 to 1 over the 0.4 s landing window.
                    float since = 1f - (_landUntil - Time.time) / 0.4f;
                    squash = EnemyLook.LeapLandingSquash(since);
                    // The touchdown lean eases to zero across the landing.
                    lean = _landingLean * (1f - Mathf.SmoothStep(0f, 1f, since));
                }
                else if (clip == EnemyLook.BodyClip.Crouch)
                {
                    // Brace: a small squash that follows the wind-up's progress.
                    pose = Pose.Crouch;
                    // Crouch squash follows the wind-up's clip time, clamped at zero, up to (1.05,
                    // 0.9, 1.05).
                    float wind = Mathf.Max(0f, EnemyLook.ClipTime(Kind, clip, StateClock.Phase(enemy.Ai, t)));
                    squash = new Vector3(
                        Mathf.Lerp(1f, 1.05f, wind), Mathf.Lerp(1f, 0.9f, wind), Mathf.Lerp(1f, 1.05f, wind));
                }
            }

            // The animator is told only when the pose changes, with a short blend per pose.
            if (pose != _pose)
            {
                _pose = pose;
                switch (pose)
                {
                    case Pose.None: _animator.Release(0.12f); break;
                    case Pose.Rush: _animator.PoseTo("Rush", 0.1f, 0f); break;
                    case Pose.Recoil: _animator.PoseTo("Hit", 0.03f, 0f); break;
                    case Pose.Duck:
                    case Pose.Crouch: _animator.PoseTo("Duck", 0.1f, 0f); break;
                    case Pose.Jump: _animator.PoseTo("Jump", 0.03f, 0.4f); break;
                    case Pose.Tuck: _animator.PoseTo("JumpIdle", 0.08f, 0f); break;
                    case Pose.Land: _animator.PoseTo("JumpLand", 0.03f, 0f); break;
                }
            }
            // While a pose holds, keep the animator in it without restarting its blend.
            else if (pose != Pose.None)
            {
                string wanted = PoseState(pose);
                // The crouch is pinned up to halfway through the duck clip in step with the
                // wind-up phase; the duck is pinned at halfway.
                if (pose == Pose.Crouch) { _animator.Pin(wanted, 0.5f * Mathf.Clamp01(StateClock.Phase(enemy.Ai, t))); }
                else if (pose == Pose.Duck) { _animator.Pin(wanted, 0.5f); }
                else if (!_animator.InState(wanted)) { _animator.PoseTo(wanted, 0.05f, 0f); }
            }

            // Negative leans, the rush overshoot and stun recoil, ease at 40 degrees per second;
            // others at 150, so a rush's 15 degrees takes 0.1 s.
            float rate = _leanDegrees < 0f ? 40f : 150f;
            _leanDegrees = Mathf.MoveTowards(_leanDegrees, lean, rate * dt);

            // Lean, hop and squash all land on the model child, not the root.
            ApplyModelPose(_leanDegrees, hop, squash);
        }

        /// <summary>
        /// Land and any other pose fall to "JumpLand"; None never reaches here because only held
        /// poses are looked up.
        /// </summary>
        private static string PoseState(Pose pose) => pose switch
        {
            Pose.Rush => "Rush",
            Pose.Recoil => "Hit",
            Pose.Duck or Pose.Crouch => "Duck",
            Pose.Jump => "Jump",
            Pose.Tuck => "JumpIdle",
            _ => "JumpLand",
        };

        /// <summary>
        /// Nothing to pose without a model child.
        /// </summary>
        private void ApplyModelPose(float leanDegrees, float hop, Vector3 squash)
        {
            if (_model == null)
            {
                return;
            }

            // A model at rest is written once and then left alone.
            bool quiet = Mathf.Approximately(leanDegrees, 0f) && hop <= 0f
                && squash == Vector3.one;
            if (quiet && !_modelPosed)
            {
                return;
            }

            _modelPosed = !quiet;
            // Every pose keeps the enrage growth in its scale.
            float enrage = Mathf.Lerp(1f, 1.12f, Mathf.SmoothStep(0f, 1f, _growth));
            _model.localScale = Vector3.Scale(_modelScale * enrage, squash);
            // Lean pitches the model about its local x axis on top of its rest rotation.
            _model.localRotation = Quaternion.Euler(leanDegrees, 0f, 0f) * _modelRotation;
            // The hop is in world metres, scaled back into this object's metres.
            _model.localPosition = _modelPosition
                + ((Vector3.back * 0.4f + Vector3.up * 0.2f) * (hop / EnemyLook.Scale(Kind)));
        }

        /// <summary>
        /// Restores rest rotation and position but keeps the enrage-grown scale.
        /// </summary>
        private void ResetModelPose()
        {
            if (_model == null || !_modelPosed)
            {
                return;
            }

            _modelPosed = false;
            _model.localRotation = _modelRotation;
            _model.localPosition = _modelPosition;
            _model.localScale = _modelScale * Mathf.Lerp(1f, 1.12f, Mathf.SmoothStep(0f, 1f, _growth));
        }

        /// <summary>
        /// Records the tick a stun began; ignored while one is already showing.
        /// </summary>
        public void Stunned(int tick, bool crash)
        {
            // A stun start arriving while the icon is up and a start is recorded keeps the first
            // start; a new bout can record once the icon hides.
            if (_stunnedNow && _stunStartTick != int.MinValue) { return; }
            _stunStartTick = tick;
            _stunCrash = crash;
        }

        /// <summary>
        /// The charger's rush state from the last pose update.
        /// </summary>
        public bool WasRushing => _wasRushing;

        /// <summary>
        /// Hides the decal when it should not show; otherwise creates it on first use and places it
        /// on the floor under the body.
        /// </summary>
        private void ShowSigil(ref GameObject sigil, string name, bool shown, Color colour, float turn, float share, float bodyRadius)
        {
            if (!shown)
            {
                if (sigil != null && sigil.activeSelf)
                {
                    sigil.SetActive(false);
                }

                return;
            }

            if (sigil == null)
            {
                // Without the MarkedGround material nothing is created, and each later call tries
                // the load again.
                Material material = Resources.Load<Material>("MarkedGround");
                if (material == null)
                {
                    return;
                }

                sigil = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
                sigil.transform.SetParent(transform, false);
                // A built-in quad carries the decal material with shadows and probes off.
                sigil.GetComponent<MeshFilter>().sharedMesh = Resources.GetBuiltinResource<Mesh>("Quad.fbx");
                MeshRenderer decal = sigil.GetComponent<MeshRenderer>();
                decal.sharedMaterial = material;
                decal.shadowCastingMode = ShadowCastingMode.Off;
                decal.receiveShadows = false;
                decal.lightProbeUsage = LightProbeUsage.Off;
                decal.reflectionProbeUsage = ReflectionProbeUsage.Off;
                // Only colours other than the mark's get a property block; the mark uses the
                // material's own colour.
                if (colour != EnemyLook.MarkSigilColour)
                {
                    var tint = new MaterialPropertyBlock();
                    tint.SetColor("_Color", colour);
                    decal.SetPropertyBlock(tint);
                }
            }

            if (!sigil.activeSelf)
            {
                sigil.SetActive(true);
            }

            // A 4% pulse at 1.4 Hz on the mark clock.
            float pulse = 1f + 0.04f * Mathf.Sin(_markClock * Mathf.PI * 2f * 1.4f);
            Vector3 ground = transform.position;
            // Sits 0.035 m above the floor height at the body's position, not at the body's own
            // height, so it stays down during a leap.
            ground.y = FloorHeights.At(ground) + 0.035f;
            sigil.transform.SetPositionAndRotation(ground, Quaternion.Euler(90f, turn, 0f));
            // Size is divided by the body's world scale, floored at 0.01, so the decal keeps its
            // world size on any kind.
            sigil.transform.localScale = Vector3.one * (EnemyLook.MarkGroundSize(bodyRadius) * share * pulse / Mathf.Max(0.01f, transform.lossyScale.x));
        }

        private void UpdateWard(EnemyState enemy)
        {
            if (_ward == null)
            {
                return;
            }

            // During the 0.25 s pop the shell grows to 1.3 times its base and its flash fades; the
            // early return keeps it visible even if the ward is gone.
            if (_wardPopStart >= 0f)
            {
                float pop = (Time.time - _wardPopStart) / 0.25f;
                if (pop < 1f)
                {
                    _ward.transform.localScale = _wardScale * (1f + FreezeFlashSeconds * pop);
                    SetShellFlash(_ward, 1f - pop);
                    return;
                }

                _wardPopStart = -1f;
                _ward.transform.localScale = _wardScale;
                SetShellFlash(_ward, 0f);
                // The pop ends hidden; the check below shows it again if the enemy still has ward.
                _ward.enabled = false;
            }

            // Shown only with positive ward, written only on change.
            bool warded = enemy.Ward > SimScalar.Zero;
            if (_ward.enabled != warded)
            {
                _ward.enabled = warded;
            }
        }

        private void UpdateShieldPulse()
        {
            if (_shieldPulseStart < 0f || _shield == null)
            {
                return;
            }

            // The pulse's flash fades linearly over 0.2 s.
            float pulse = (Time.time - _shieldPulseStart) / 0.2f;
            if (pulse >= 1f)
            {
                _shieldPulseStart = -1f;
                SetShellFlash(_shield, 0f);
                return;
            }

            SetShellFlash(_shield, 1f - pulse);
        }

        private void UpdateFreezeFlash()
        {
            if (_freezeStart < 0f || _iceShell == null)
            {
                return;
            }

            // The freeze flash fades linearly over 0.3 s.
            float freeze = (Time.time - _freezeStart) / FreezeFlashSeconds;
            if (freeze >= 1f)
            {
                _freezeStart = -1f;
                SetShellFlash(_iceShell, 0f);
                return;
            }

            SetShellFlash(_iceShell, 1f - freeze);
        }

        private void SetShellFlash(Renderer shell, float amount)
        {
            // Expects a non-null shell; the callers check before calling.
            shell.GetPropertyBlock(_block);
            _block.SetFloat(FlashId, amount);
            shell.SetPropertyBlock(_block);
        }

        private void Paint(Renderer decal, Color colour, Vector2 size)
        {
            if (decal == null)
            {
                return;
            }

            decal.GetPropertyBlock(_block);
            // Colour and size go into shader properties, the size in the vector's first two
            // components.
            _block.SetColor(ColorId, colour);
            _block.SetVector(SizeId, new Vector4(size.x, size.y, 0f, 0f));
            decal.SetPropertyBlock(_block);
        }

        private void Colour(Renderer part, Color colour)
        {
            if (part == null)
            {
                return;
            }

            part.GetPropertyBlock(_block);
            _block.SetColor(ColorId, colour);
            part.SetPropertyBlock(_block);
        }

        private void SetFlash(float amount)
        {
            // Skips the write when neither the amount nor the colour changed since the last write.
            if (Mathf.Approximately(amount, _shownFlash) && _flashColour == _shownFlashColour)
            {
                return;
            }

            _shownFlash = amount;
            _shownFlashColour = _flashColour;
            foreach (Renderer part in _body)
            {
                if (part == null)
                {
                    continue;
                }

                part.GetPropertyBlock(_block);
                _block.SetFloat(FlashAmountId, amount);
                _block.SetColor(FlashColorId, _flashColour);
                part.SetPropertyBlock(_block);
            }
        }

        private void Emit(int status, bool on)
        {
            // Indices past the emitter array or null emitters are ignored.
            if (status >= _statusEmitters.Length || _statusEmitters[status] == null)
            {
                return;
            }

            // The child systems of each emitter are gathered once, inactive ones included.
            _statusSystems ??= new ParticleSystem[_statusEmitters.Length][];
            if (_statusSystems[status] == null)
            {
                _statusSystems[status] = _statusEmitters[status].GetComponentsInChildren<ParticleSystem>(true);
            }

            foreach (ParticleSystem system in _statusSystems[status])
            {
                ParticleSystem.EmissionModule emission = system.emission;
                // Emission is switched as well as play and stop, and stopping only ends emission
                // so live particles finish.
                emission.enabled = on;
                if (on)
                {
                    if (!system.isPlaying)
                    {
                        system.Play(false);
                    }
                }
                else if (system.isPlaying)
                {
                    system.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }

        private void ShowBurn(float strength)
        {
            // Changes under 0.02 are ignored to avoid rewriting the emitter every frame.
            if (Mathf.Abs(strength - _shownBurn) < 0.02f)
            {
                return;
            }

            _shownBurn = strength;
            int k = System.Array.IndexOf(EnemyStatusLook.Order, StatusVisual.Burning);
            // Zero strength stores the value but leaves the flame size and rate as they were;
            // ShowStatuses turns the emitter on and off.
            if (k < 0 || k >= _statusEmitters.Length || _statusEmitters[k] == null || strength <= 0f)
            {
                return;
            }

            ParticleSystem fx = _statusEmitters[k];
            float height = EnemyStatusLook.BurnFlameHeight(strength);
            ParticleSystem.MainModule main = fx.main;
            // Flames spawn between 60% and 100% of the strength's flame height.
            main.startSize = new ParticleSystem.MinMaxCurve(height * 0.6f, height);
            ParticleSystem.EmissionModule emission = fx.emission;
            emission.rateOverTimeMultiplier = EnemyStatusLook.BurnFlameRate(strength);
        }
    }
}
