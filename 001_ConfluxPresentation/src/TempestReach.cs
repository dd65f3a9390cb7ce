using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// The Tempest's POST-effect read: the player's
    /// own reach as a drawn outline while the sinks are lifting it. The radius is the same number
    /// the Game runs.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public sealed class TempestReach : MonoBehaviour
    {
        [SerializeField] Renderer _outline;

        GameLoop _loop;
        int _playerId;
        float _ownerAlpha = 1f;
        float _fade;
        float _radius;
        MaterialPropertyBlock _block;

        public void Bind(GameLoop loop, int playerId, float ownerAlpha)
        {
            _loop = loop;
            _playerId = playerId;
            _ownerAlpha = Mathf.Clamp01(ownerAlpha);
            _fade = 0f;
            if (_outline != null) _outline.enabled = false;
        }

        void LateUpdate() => Step(Time.deltaTime);

        public void Step(float deltaTime)
        {
            if (_outline == null) return;
            var world = _loop?.World;
            // A missing loop, world or player passes null to EffectLook.Reach.
            var live = EffectLook.Reach(world, world?.FindPlayer(_playerId)); // the radius remembers the last live read, so the outline keeps its size while it fades out
            // The last positive reach is kept, so the outline keeps its size while it fades out.
            if (live > 0f) _radius = live;
            var targetAlpha = live > 0f ? 1f : 0f;
            _fade = Mathf.MoveTowards(_fade, targetAlpha,
                deltaTime / (targetAlpha > 0f ? FadeInSeconds : FadeOutSeconds));
            var painted = _fade > 0f && _radius > 0f;
            // The renderer is toggled only on a change, and it stays off while fully faded or
            // before any reach has been read.
            if (_outline.enabled != painted) _outline.enabled = painted;
            if (!painted) return;

            _block ??= new MaterialPropertyBlock();
            var colour = ElementPalette.Storm;
            // The fade is eased with SmoothStep, then scaled by the base opacity and the owner's
            // alpha.
            colour.a = Opacity * _ownerAlpha * Mathf.SmoothStep(0f, 1f, _fade);
            GroundOutline.Paint(_outline, _block, _radius, RingWidth, colour);
        }

        public const float RingWidth = 0.22f;
        public const float FadeInSeconds = 0.25f;
        public const float FadeOutSeconds = 0.4f;
        public const float Opacity = 0.75f;
    }
}
