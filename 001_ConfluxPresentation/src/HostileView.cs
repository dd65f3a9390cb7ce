/*
 * Shows one hostile projectile from its simulation state and keeps the scene object in step with
 * it. Show binds the view to a loop and a state, then colours the particles and light. It gives
 * iced shots a frost look and a rim, tunes the core of keyed rounds, places the object and
 * restarts its particles. Each LateUpdate re-reads the live state by id, moves the object and
 * recolours it when a reaction appears. End freezes it, bursts a frost impact for iced shots and
 * then destroys it or schedules its retirement; Cancel removes it at once with no impact.
 */
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// One fired projectile: a keyed round, or an ice shard that carries the ice look
    /// and shatters on impact.
    /// </summary>
    public sealed class HostileView : MonoBehaviour
    {
        /// <summary>
        /// Base scale of the frost look, multiplied by the radius ratio in Ice: a radius twice
        /// Tuning.ShotRadius gives 1.3, and a spear is 1.95 deep.
        /// </summary>
        private const float ShardScale = 0.65f;

        [SerializeField]
        private Light _light;

        [SerializeField]
        private float _lingerSeconds = 0.4f;

        /// <summary>
        /// Particle scale given to the frost impact burst in End.
        /// </summary>
        private const float ShatterScale = 0.9f;

        /// <summary>The Lance parts an ICE shard keeps; every other particle system of the
        /// ice look is switched off.</summary>
        private static readonly string[] LanceParts =
        {
            "Nose", "Contrail", "Glints", "Wisp", "Crumbs",
        };

        /// <summary>
        /// Source of the live and event worlds and of interpolation; cleared on Cancel and on
        /// retirement.
        /// </summary>
        private GameLoop _loop;

        /// <summary>
        /// Last known state: replaced whenever the live world still holds this id, otherwise kept
        /// so the view stays at its last position.
        /// </summary>
        private HostileState _state;

        /// <summary>
        /// Previous retained state, handed back to RetainHostileForView; it is stored only while
        /// the loop is PresentationEventBound.
        /// </summary>
        private HostileState _eventState;

        private int _actorId;

        /// <summary>
        /// Set by End or Cancel; makes End run once and switches LateUpdate to waiting for
        /// retirement.
        /// </summary>
        private bool _ended;

        private EffectLibrary _effects;

        private GameObject _ice;

        private Material _threatMaterial;

        private Renderer _crystal;

        private ParticleSystemRenderer _roundCore;

        private MaterialPropertyBlock _coreBlock;

        /// <summary>
        /// Reaction last applied, so Recolour runs only when the state's reaction changes.
        /// </summary>
        private ReactedState _shownReaction;

        /// <summary>
        /// Decides whether an ended view is deactivated for reuse or destroyed.
        /// </summary>
        private bool _reusable;

        /// <summary>
        /// Time.time at which an ended reusable view deactivates.
        /// </summary>
        private float _retireAt;

        /// <summary>
        /// Rim ring, built on first need for iced shots and hidden for keyed rounds and on End.
        /// </summary>
        private LineRenderer _threatLine;

        /// <summary>
        /// The ICED projectiles: a shard and the three boss ice strikes. Anything
        /// else stays keyed.
        /// </summary>
        internal static bool UsesIce(HostileState state)
        {
            // Decides the frost look, the rim and whether the view may be reused.
            return state.Shard
                || state.BossShot == BossShot.Spear
                || state.BossShot == BossShot.RingShard
                || state.BossShot == BossShot.SpiralLine;
        }

        public void Show(
            GameLoop loop,
            HostileState state,
            EffectLibrary effects = null,
            bool reusable = false)
        {
            _loop = loop;
            _actorId = state.Id;
            // The previous _eventState goes in, so a repeated Show on a pooled view passes its
            // last retained state.
            _state = loop.RetainHostileForView(state, _eventState);
            if (loop.PresentationEventBound)
                _eventState = _state;
            _effects = effects;
            _ended = false;
            _shownReaction = ReactedState.None;
            // Only keyed rounds are reused; an iced view is always destroyed after End.
            _reusable = reusable && !UsesIce(state);
            // End turns the light off, so a reused view has to switch it back on.
            if (_reusable && _light != null)
                _light.enabled = true;
            // An unreflected projectile wears the telegraph colour; a reflected one its element's.
            Color line = state.ReflectedElement == Element.None
                ? EnemyLook.TelegraphColour
                : ElementPalette.For(state.ReflectedElement);
            foreach (ParticleSystem particles in GetComponentsInChildren<ParticleSystem>())
            {
                var main = particles.main;
                main.startColor = line;
            }
            if (_light != null)
                _light.color = line;
            // Runs after the colouring above, so an iced shot's light ends up frost.
            if (UsesIce(state))
                Ice();
            ShowThreatRim();
            // Placed before the restart below, so fresh particles start at the current position.
            Place();
            // Restart so a pooled projectile always begins clean.
            foreach (ParticleSystem particles in
                     GetComponentsInChildren<ParticleSystem>())
            {
                // withChildren is false because GetComponentsInChildren already visits every
                // system.
                particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                particles.Play(false);
            }
        }

        private void ShowThreatRim()
        {
            // Keyed rounds get no rim, only a brighter core through a property block.
            if (!UsesIce(_state))
            {
                if (_threatLine != null)
                    _threatLine.enabled = false;
                if (_roundCore == null)
                {
                    // The Core lookup is cached once found.
                    Transform core = transform.Find("Core");
                    _roundCore = core != null
                        ? core.GetComponent<ParticleSystemRenderer>() : null;
                }
                if (_roundCore != null)
                {
                    _coreBlock ??= new MaterialPropertyBlock();
                    // Read first so other values already in the block are kept.
                    _roundCore.GetPropertyBlock(_coreBlock);
                    _coreBlock.SetFloat("_Intensity", 5f);
                    _coreBlock.SetFloat("_Core", 3f);
                    _coreBlock.SetFloat("_Softness", 0.35f);
                    _roundCore.SetPropertyBlock(_coreBlock);
                }
                return;
            }
            if (_threatLine == null)
            {
                // Built once and reused by later Show calls.
                var holder = new GameObject("Hostile projectile rim");
                holder.transform.SetParent(transform, false);
                var ring = holder.AddComponent<LineRenderer>();
                ring.useWorldSpace = false;
                ring.loop = true;
                ring.alignment = LineAlignment.TransformZ;
                ring.widthMultiplier = 0.1f;
                ring.positionCount = 24;
                // Turns the ring, drawn in local XY, to lie in the parent's XZ plane.
                holder.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                _threatLine = ring;
                _threatMaterial = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
                // A red channel above 1 is an over-bright colour.
                _threatMaterial.color = new Color(2.0f, 0.21f, 0.14f);
                ring.sharedMaterial = _threatMaterial;
            }
            // The rim sits just outside the shot: radius 0.5 gives 0.58, and radius 0.2 gives
            // 0.28, raised to the 0.36 minimum.
            float radius = Mathf.Max(0.36f, (float)_state.Radius + 0.08f);
            for (int i = 0; i < _threatLine.positionCount; i++)
            {
                // 24 points, 15 degrees apart; loop closes the last to the first.
                float angle = (2f * Mathf.PI * i) / _threatLine.positionCount;
                _threatLine.SetPosition(i,
                    new Vector3(Mathf.Cos(angle), Mathf.Sin(angle)) * radius);
            }
            _threatLine.enabled = true;
        }

        private void OnDestroy()
        {
            // The rim material was created by this view with new Material, so the view destroys
            // it.
            if (_threatMaterial != null)
                Destroy(_threatMaterial);
        }

        private void Ice()
        {
            EffectView authored = _effects != null
                ? _effects.ElementalView(
                    Element.Frost,
                    EffectLook.ElementView.Heavy)
                : null;
            // With no library or no heavy frost view, the shot keeps its keyed look.
            if (authored == null) return;
            // The projectile's own particles stop; the ice look replaces them.
            foreach (ParticleSystem stale in GetComponentsInChildren<ParticleSystem>())
            {
                stale.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.EmissionModule emission = stale.emission;
                // Emission is switched off, not just stopped, because Show plays every child
                // system right after this.
                emission.enabled = false;
            }
            // The flight light turns frost.
            if (_light != null)
                _light.color = ElementPalette.Frost;
            // Inert: the shard drifts its decided path and must not burst the moment it
            // materialises — the break is its own signal.
            _ice = WardenStrikes.Inert(authored,
                transform.position, transform.rotation);
            _ice.name = "WardenShard";
            _ice.transform.SetParent(transform, false);
            _ice.transform.localPosition = Vector3.zero;
            // The shard is scaled from the player round's radius; a lance is elongated
            // along its axis.
            float length = ShardScale * Mathf.Max(1f, (float)(_state.Radius / Tuning.ShotRadius));
            _ice.transform.localScale = _state.BossShot == BossShot.Spear
                ? new Vector3(length, length, length * 1.5f)
                : Vector3.one * length;
            // Includes inactive systems, so each part outside LanceParts is switched off, whatever
            // its state.
            foreach (ParticleSystem particles in _ice.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (System.Array.IndexOf(LanceParts, particles.name) < 0)
                    particles.gameObject.SetActive(false);
            }
            WardenStrikes.ScaleParticles(_ice, 0.52f);
            // Kept so End can hide the crystal when the shatter burst appears.
            _crystal = _ice.transform.Find("Shard")?.GetComponent<Renderer>();
        }

        /// <summary>
        /// True while this projectile is a shard or a boss weapon.
        /// </summary>
        public bool BossOwned => _state != null && (_state.Shard || _state.BossShot != BossShot.None);

        /// <summary>
        /// Remove this shard without its shatter or lingering aftermath.
        /// </summary>
        public void Cancel()
        {
            // No impact is shown and particles are cleared, not left to fade.
            _ended = true;
            foreach (ParticleSystem particles in GetComponentsInChildren<ParticleSystem>(true))
                particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            gameObject.SetActive(false);
            _loop = null;
            _state = null;
            _effects = null;
            if (!_reusable)
            {
                // Destroy cannot be used outside play mode, so the editor uses DestroyImmediate.
                if (Application.isPlaying) Destroy(gameObject);
                else DestroyImmediate(gameObject);
            }
        }

        public void End()
        {
            End(null, null);
        }

        /// <summary>
        /// confirmedPosition, when given, overrides the view's own idea of where the shot burst.
        /// </summary>
        internal void End(Vec2? confirmedPosition, Transform impactParent)
        {
            if (_ended) return;
            if (_loop != null && _loop.PresentationEventBound)
            {
                // Takes the event world's copy of this id, or the current state if that world no
                // longer has it.
                _eventState = _loop.RetainHostileForView(
                    _loop.EventWorld.FindHostile(_actorId) ?? _state,
                    _eventState);
                _state = _eventState;
            }
            _ended = true;
            if (_threatLine != null)
                _threatLine.enabled = false;
            // A confirmed position wins; otherwise the last state places the view, uninterpolated
            // now that _ended is set.
            if (confirmedPosition is Vec2 burstAt)
                transform.position = SimSpace.ToWorld(burstAt);
            else if (_state != null)
                Place();
            if (_ice != null)
            {
                if (_crystal != null) _crystal.enabled = false;
                OneShotEffect authored = _effects.ImpactOf(
                    Element.Frost,
                    EffectLook.ElementView.Heavy);
                if (authored != null)
                {
                    Transform parent = impactParent;
                    // A null impactParent leaves the burst at the scene root, so destroying this
                    // view does not remove it.
                    OneShotEffect burst = Instantiate(
                        authored, transform.position, Quaternion.identity, parent);
                    // The aftermath is SMALLER than the element's reference burst: a
                    // shard shatters at shard radius, not at the archetype's.
                    WardenStrikes.ScaleParticles(burst.gameObject, ShatterScale);
                    // A reacted shot's burst takes the reacted frost colour.
                    if (_state != null && _state.Reacted != ReactedState.None)
                        burst.Tint(ElementPalette.For(Element.Frost, _state.Reacted));
                }
            }
            foreach (ParticleSystem particles in GetComponentsInChildren<ParticleSystem>())
                particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (_light != null)
                _light.enabled = false;
            if (_reusable)
            {
                _retireAt = Time.time + _lingerSeconds;
                return;
            }
            // Example: with the default 0.4 seconds, a keyed round goes after 0.4 seconds and an
            // iced one after 0.8.
            Destroy(gameObject, _ice != null
                ? Mathf.Max(_lingerSeconds, 0.8f) : _lingerSeconds);
        }

        private void LateUpdate()
        {
            if (_ended)
            {
                // Ended reusable views go inactive at _retireAt and drop their references until
                // the next Show.
                if (_reusable && Time.time >= _retireAt)
                {
                    gameObject.SetActive(false);
                    _loop = null;
                    _state = null;
                    _effects = null;
                }
                return;
            }
            // A missing id leaves the last state in place.
            HostileState live = _loop?.World.FindHostile(_actorId);
            if (live != null) _state = live;
            if (_state == null) return;
            Place();
            // The live reaction lands while the round is live — recolour the bloom.
            if (_state.Reacted != _shownReaction) Recolour();
        }

        /// <summary>
        /// An unreflected shot reacts in frost colours; otherwise its reflected element's colours
        /// are used.
        /// </summary>
        private void Recolour()
        {
            _shownReaction = _state.Reacted;
            // A cleared reaction is only recorded; the colours stay as they were.
            if (_shownReaction == ReactedState.None) return;
            Element element = _state.ReflectedElement == Element.None
                ? Element.Frost : _state.ReflectedElement;
            Color line = ElementPalette.For(element, _shownReaction);
            if (_light != null) _light.color = line;
            // An ice look shows the element's own reacted signature.
            var iced = _ice != null ? _ice.GetComponent<EffectView>() : null;
            if (iced != null)
            {
                // The frost look shows the reacted signature itself, so its particles are not
                // recoloured.
                iced.ShowReacted(element, _shownReaction, _ice.transform);
                return;
            }
            foreach (ParticleSystem particles in GetComponentsInChildren<ParticleSystem>())
            {
                var main = particles.main;
                main.startColor = line;
            }
        }

        private void Place()
        {
            // A live shot uses the loop's interpolated position; an ended one uses the state's raw
            // position.
            Vec2 at = _ended ? _state.Position : _loop.Interpolated(_state.Id, _state.Position);
            transform.position = SimSpace.ToWorld(at);
            if (_ice != null)
                transform.rotation = ViewMotion.Facing(_state.Direction, transform.rotation);
        }
    }
}
