using System.Collections.Generic;
using UnityEngine;

namespace Conflux.Characters
{
    /// <summary>
    /// Drives one Animator. Every call is a no-op when the parameter, layer or state it needs is
    /// absent, so one driver serves rigs with different controllers.
    /// </summary>
    public sealed class CharacterAnimator : MonoBehaviour
    {
        // The Animator parameter that receives PlanarSpeed.
        public const string SpeedParameter = "Speed";
        // The Animator bool that switches the character to its death pose.
        public const string DeadParameter = "Dead";
        // The Animator trigger that plays the cast when no action slot is in play.
        public const string CastTrigger = "Cast";
        // The Animator trigger that recoils the character from a hit.
        public const string HitTrigger = "Hit";
        // The Animator trigger that plays the dash animation.
        public const string DashTrigger = "Dash";
        // The Animator trigger that plays the melee attack animation.
        public const string AttackTrigger = "Attack";
        // The Animator trigger that plays the slot cast when the rig has no Channel pose.
        public const string SpellTrigger = "Spell";

        static readonly int SpeedId = Animator.StringToHash(SpeedParameter);
        static readonly int DeadId = Animator.StringToHash(DeadParameter);
        static readonly int CastId = Animator.StringToHash(CastTrigger);
        static readonly int HitId = Animator.StringToHash(HitTrigger);
        static readonly int DashId = Animator.StringToHash(DashTrigger);
        static readonly int AttackId = Animator.StringToHash(AttackTrigger);

        // The Animator state the cast pose lives in, and the name of the cast layer.
        public const string CastState = "Cast";

        static readonly int CastStateId = Animator.StringToHash(CastState);
        static readonly int SpellId = Animator.StringToHash(SpellTrigger);

        // The Animator state the channel pose lives in.
        public const string ChannelState = "Channel";
        // The Animator state a slot cast plays in on the cast layer.
        public const string SpellState = "Spell";

        static readonly int ChannelStateId = Animator.StringToHash(ChannelState);
        static readonly int SpellStateId = Animator.StringToHash(SpellState);

        // The Animator state for the rise back to standing.
        public const string RiseState = "Rise";

        static readonly int RiseStateId = Animator.StringToHash(RiseState);

        public const string FidgetState = "Fidget";
        // The empty state the cast layer rests in.
        public const string EmptyState = "Empty";

        // Seconds to blend a channel in or out of the cast layer.
        public const float ChannelFadeIn = 0.25f, ChannelFadeOut = 0.25f;

        static readonly int EmptyStateId = Animator.StringToHash(EmptyState);

        // Seconds to fade the channel out of the cast layer on death.
        public const float DeathCastFadeOut = 0.1f;

        // The Animator state the attack animation lives in.
        public const string AttackState = "Attack";
        // The Animator state the cancelled swing returns to, blended rather than snapped.
        public const string LocomotionState = "Locomotion";
        // Seconds the cancelled swing takes to give way.
        public const float AttackCancelBlendSeconds = 0.15f;

        static readonly int AttackStateId = Animator.StringToHash(AttackState);
        static readonly int LocomotionStateId = Animator.StringToHash(LocomotionState);

        // The Animator layer index the cast lives on when the rig has it, so a caller can weight or mask it.
        public const int CastLayerIndex = 1;

        // Named layer 0 states for PoseTo, Pin and InState.
        public const string PoseRush = "Rush";
        public const string PoseRecoil = "Hit";
        public const string PoseDuck = "Duck";
        public const string PoseJump = "Jump";
        public const string PoseTuck = "JumpIdle";
        public const string PoseLand = "JumpLand";

        [SerializeField] Animator _animator;
        [SerializeField] float _dampSeconds = 0.08f;

        readonly HashSet<int> _parameters = new();
        bool _dead;
        bool _channelling;
        bool _castWeightHeld;
        float _castWeight;

        /// True once the character has no pending death presentation. Requires Dead to have fired and the death animation state to report complete.
        public bool DeathAnimationComplete
        {
            get
            {
                // Any rig that cannot show a death clip counts as complete, so callers waiting on
                // it are never stuck.
                if (!enabled || _animator == null || !_animator.isActiveAndEnabled ||
                    _animator.runtimeAnimatorController == null || !_parameters.Contains(DeadId) ||
                    !_animator.HasState(0, Animator.StringToHash("Death"))) return true;
                if (!_dead) return false;

                var state = _animator.GetCurrentAnimatorStateInfo(0);
                if (!state.IsName("Death")) return false;
                // A zero-length state counts as done at once.
                return state.length <= 0f || state.normalizedTime >= 1f;
            }
        }

        /// Magnitude of velocity ignoring elevation, since that is what the eye judges a character's speed by.
        public static float PlanarSpeed(Vector3 velocity)
        {
            return new Vector2(velocity.x, velocity.z).magnitude;
        }

        void Awake()
        {
            if (_animator == null)
            {
                Debug.LogError("CharacterAnimator has no Animator assigned.", this);
                enabled = false;
                return;
            }

            // Parameter hashes are cached once; parameters added at runtime are not seen.
            foreach (var parameter in _animator.parameters) _parameters.Add(parameter.nameHash);
        }

        /// Drive is per frame. The float eases toward speed over _dampSeconds, which is what keeps speed steps from popping the blend weights.
        public void Drive(float speed)
        {
            if (!enabled || !_parameters.Contains(SpeedId)) return;
            // Damped over _dampSeconds with this frame's delta, so this must be called every frame
            // to converge.
            _animator.SetFloat(SpeedId, speed, _dampSeconds, Time.deltaTime);
        }

        /// Sets the animator's playback speed.
        public void SetPlaybackSpeed(float speed)
        {
            if (enabled && _animator != null) _animator.speed = speed;
        }

        /// Fires the generic cast trigger unless the character is dead.
        public void Cast()
        {
            if (!_dead) Trigger(CastId);
        }

        /// Plays the cast layer's Cast state at a normalised time.
        public void PinCast(float normalizedTime)
        {
            // Only a rig with the cast layer can be pinned.
            if (!enabled || _dead || _animator == null || _animator.layerCount <= CastLayerIndex) return;
            _animator.Play(CastStateId, CastLayerIndex, normalizedTime);
        }

        /// Blends the cast layer into or out of the channel pose.
        public void Channel(bool on)
        {
            if (!enabled || _animator == null || _animator.runtimeAnimatorController == null ||
                _animator.layerCount <= CastLayerIndex) return;
            if (!_animator.HasState(CastLayerIndex, ChannelStateId)) return;

            // A dead character never enters the channel.
            on &= !_dead;
            if (on)
            {
                // Pending cast triggers would fire over the channel.
                ResetIfPresent(CastId);
                ResetIfPresent(SpellId);
                // A slot cast playing or entering Spell suppresses the channel blend.
                var current = _animator.GetCurrentAnimatorStateInfo(CastLayerIndex).shortNameHash;
                var incoming = _animator.GetNextAnimatorStateInfo(CastLayerIndex).shortNameHash;
                // Spell counts as active when it is the blend target, or fully current with no
                // blend away under way.
                var toSpell = incoming == SpellStateId ||
                              (current == SpellStateId && !_animator.IsInTransition(CastLayerIndex));
                // No re-crossfade when the channel is already current or incoming, which would
                // restart its fade each call.
                if (current != ChannelStateId && incoming != ChannelStateId && !toSpell)
                    _animator.CrossFadeInFixedTime(ChannelStateId, ChannelFadeIn, CastLayerIndex);
            }
            else if (_channelling)
            {
                _animator.CrossFadeInFixedTime(EmptyStateId, ChannelFadeOut, CastLayerIndex);
            }
            _channelling = on;
        }

        /// A slot cast. Slots other than 0 use the Spell trigger when the rig has it; the rest fall back to Cast.
        public void CastSlot(int slot, bool startsChannel)
        {
            if (_dead) return;
            // A channelling cast is shown by the channel layer instead.
            if (startsChannel && _animator != null && _animator.runtimeAnimatorController != null &&
                _animator.layerCount > CastLayerIndex && _animator.HasState(CastLayerIndex, ChannelStateId)) return;
            if (slot != 0 && _parameters.Contains(SpellId)) { Trigger(SpellId); return; }
            Cast();
        }

        public void Hit()
        {
            if (!_dead) Trigger(HitId);
        }

        public void Dash()
        {
            if (!_dead) Trigger(DashId);
        }

        public void Attack()
        {
            if (!_dead) Trigger(AttackId);
        }

        /// Clears a pending attack trigger and, when the body is mid-attack, blends the swing out to locomotion if that state exists.
        public void CancelAttack()
        {
            if (!enabled || _animator == null) return;
            // The pending trigger is cleared even when dead, so a swing queued before death cannot
            // fire after revival.
            ResetIfPresent(AttackId);
            if (_dead || _animator.runtimeAnimatorController == null) return;
            if ((_animator.GetCurrentAnimatorStateInfo(0).shortNameHash == AttackStateId ||
                 _animator.GetNextAnimatorStateInfo(0).shortNameHash == AttackStateId) &&
                _animator.HasState(0, LocomotionStateId))
                _animator.CrossFadeInFixedTime(LocomotionStateId, AttackCancelBlendSeconds, 0);
        }

        /// Blends layer 0 into a named pose. A rig without the state ignores the call. Release blends back to locomotion.
        public void PoseTo(string state, float blendSeconds, float normalizedOffset = 0f)
        {
            if (!enabled || _animator == null || _dead || _animator.runtimeAnimatorController == null) return;
            var id = Animator.StringToHash(state);
            if (_animator.HasState(0, id))
                _animator.CrossFadeInFixedTime(id, blendSeconds, 0, 0f, normalizedOffset);
        }

        /// Whether layer 0 is either playing, or mid-blend into, the named state.
        public bool InState(string state)
        {
            if (!enabled || _animator == null || _animator.runtimeAnimatorController == null) return false;
            var id = Animator.StringToHash(state);
            return _animator.GetCurrentAnimatorStateInfo(0).shortNameHash == id
                || _animator.GetNextAnimatorStateInfo(0).shortNameHash == id;
        }

        /// Plays the named layer 0 state at a normalised time, cutting any blend in progress.
        public void Pin(string state, float normalizedTime)
        {
            if (!enabled || _animator == null || _dead || _animator.runtimeAnimatorController == null) return;
            var id = Animator.StringToHash(state);
            if (_animator.HasState(0, id)) _animator.Play(id, 0, normalizedTime);
        }

        /// Blends back down to locomotion, the same target attack cancellation uses.
        public void Release(float blendSeconds)
        {
            if (!enabled || _animator == null || _dead || _animator.runtimeAnimatorController == null) return;
            // A rig with a Rise state is never blended to locomotion here; its controller is left
            // to leave the pose.
            if (_animator.HasState(0, RiseStateId)) return;
            if (_animator.HasState(0, LocomotionStateId))
                _animator.CrossFadeInFixedTime(LocomotionStateId, blendSeconds, 0);
        }

        /// Death is a held state, not an event.
        public void SetDead(bool dead)
        {
            // Stored even when disabled, so the action guards still see death.
            _dead = dead;
            if (!enabled) return;
            if (_parameters.Contains(DeadId)) _animator.SetBool(DeadId, dead);

            // The cast layer must not hold its last pose over the death clip.
            if (_animator != null && _animator.runtimeAnimatorController != null && _animator.layerCount > CastLayerIndex &&
                _animator.GetLayerName(CastLayerIndex) == CastState)
            {
                if (dead && _animator.HasState(CastLayerIndex, ChannelStateId))
                {
                    // Do not restart a fade to Empty that is already under way or finished.
                    _channelling = false;
                    var current = _animator.GetCurrentAnimatorStateInfo(CastLayerIndex).shortNameHash;
                    if (_animator.GetNextAnimatorStateInfo(CastLayerIndex).shortNameHash != EmptyStateId &&
                        !(current == EmptyStateId && !_animator.IsInTransition(CastLayerIndex)))
                        _animator.CrossFadeInFixedTime(EmptyStateId, DeathCastFadeOut, CastLayerIndex);
                }
                else if (dead)
                {
                    // Without a channel state the layer is silenced by weight, restored when the character lives again.
                    if (!_castWeightHeld)
                    {
                        _castWeight = _animator.GetLayerWeight(CastLayerIndex);
                        _castWeightHeld = true;
                        var empty = Animator.StringToHash(EmptyState);
                        if (_animator.HasState(CastLayerIndex, empty))
                            _animator.Play(empty, CastLayerIndex, 0f);
                    }
                    _animator.SetLayerWeight(CastLayerIndex, 0f);
                }
                else if (_castWeightHeld)
                {
                    // Revival restores exactly the weight held before death.
                    _animator.SetLayerWeight(CastLayerIndex, _castWeight);
                    _castWeightHeld = false;
                }
            }

            if (dead)
            {
                // A trigger set before now would fire over the death frame on the next update.
                ResetIfPresent(CastId);
                ResetIfPresent(SpellId);
                ResetIfPresent(HitId);
                ResetIfPresent(DashId);
                ResetIfPresent(AttackId);
            }
        }

        void ResetIfPresent(int id) { if (_parameters.Contains(id)) _animator.ResetTrigger(id); }

        void Trigger(int id) { if (enabled && _parameters.Contains(id)) _animator.SetTrigger(id); }
    }
}
