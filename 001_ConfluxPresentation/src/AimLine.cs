using Conflux.Sim;
using Conflux.Game;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// A channel's committed aim: a line from a fixed clearance out of the caster
    /// to the aim point, clamped to the channel's range, with a marker at its end.
    /// The clearance keeps the ground at the feet legible.
    /// </summary>
    public static class AimLine
    {
        /// <summary>Metres from the body position to the line's start. Clear of the toe.</summary>
        public const float StartOffset = 0.7f;

        /// <summary>Metres across.</summary>
        public const float Width = 0.12f;

        /// <summary>The channel's hue under the same alpha language as every telegraph.</summary>
        public const float ChannelAlpha = 0.35f;

        /// <summary>Metres across at its end. Deliberately small.</summary>
        public const float MarkerSize = 0.9f;

        /// <summary>
        /// The channel's range when the player is channelling a telegraph;
        /// zero for every other case.
        /// </summary>
        public static float ChannelRange(PlayerState player, EffectState channel)
        {
            // Zero means no channel; callers treat any range of zero or below as nothing to draw.
            if (player == null || !player.Alive || player.ChannelEffectId == 0) return 0f;
            // A stale effect id, a dead effect or a non-telegraph body also gives zero.
            if (channel == null || channel.Dead || channel.Id != player.ChannelEffectId
                || channel.Body != Body.Beam) return 0f;
            return (float)channel.Length;
        }

        /// <summary>
        /// The line's endpoints in sim metres, through the same Vec2 calls the sim
        /// resolves with: along the aim direction, from the start offset out to the
        /// aim distance clamped to the range. False when that is too short to draw.
        /// </summary>
        public static bool Ends(Vec2 player, Vec2 aim, float range, out Vec2 from, out Vec2 to)
        {
            Vec2 toward = aim - player;
            float distance = (float)toward.Length;
            // The line never extends past the range; an aim at 5 m with range 3 ends at 3 m.
            float length = Mathf.Min(distance, range);
            // Too short to clear the start offset: at 0.7 m or less there is nothing beyond the
            // feet to draw.
            if (length <= StartOffset) { from = to = player; return false; }
            // Safe division, since distance is at least the length, which already exceeds the
            // start offset.
            Vec2 direction = toward / SimScalar.FromSingle(distance);
            from = player + direction * SimScalar.FromSingle(StartOffset);
            to = player + direction * SimScalar.FromSingle(length);
            return true;
        }

        /// <summary>The local aim when there is one, otherwise the player's aim point.</summary>
        public static Vec2 AimToDraw(SimRunner local, PlayerState player)
        {
            // The local aim is used only while the player is alive, so a dead caster shows its
            // last sim aim point.
            return local != null && player.Alive && local.TryLocalAim(out Vec2 ghost)
                ? ghost : player.AimPoint;
        }
    }

    /// <summary>
    /// Draws a player's channel aim: a footprint along the clamped line and a
    /// marker at its end, both in the channel's element colour.
    /// </summary>
    [DefaultExecutionOrder(101)]
    public sealed class AimLineView : MonoBehaviour
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int SizeId = Shader.PropertyToID("_Size");

        [SerializeField] private Renderer _footprint;
        [SerializeField] private Renderer _marker;

        private GameLoop _loop;
        private int _playerId;
        private SimRunner _local;
        private MaterialPropertyBlock _block;

        public void Bind(GameLoop loop, int playerId, SimRunner local = null)
        {
            _loop = loop;
            _playerId = playerId;
            _local = local;
            // The block is created once and reused across binds and frames.
            if (_block == null) _block = new MaterialPropertyBlock();
        }

        public void Refresh()
        {
            if (_footprint == null) return;
            PlayerState player = _loop?.World.FindPlayer(_playerId);
            // No player or no valid channel gives a zero range, which hides both renderers.
            float range = player != null ? AimLine.ChannelRange(player, _loop.FindEffect(player.ChannelEffectId)) : 0f;
            Vec2 from = default, to = default;
            bool shown = range > 0f && AimLine.Ends(
                _loop.Interpolated(_playerId, player.Position), AimLine.AimToDraw(_local, player), range,
                out from, out to);
            _footprint.enabled = shown;
            if (_marker != null) _marker.enabled = shown;
            if (!shown) return;

            // Reached only when shown, so the effect lookup here is the same live channel that
            // gave the range.
            Color colour = ElementPalette.For(_loop.FindEffect(player.ChannelEffectId).Element);
            colour.a = AimLine.ChannelAlpha;

            // The footprint is laid out like a telegraph along the line's capsule.
            Capsule swept = new Capsule(from, to, SimScalar.FromSingle(0.06f));
            TelegraphView.Layout(in swept, out Vec2 centre, out Vec2 half, out float angle);
            transform.SetPositionAndRotation(SimSpace.ToWorld(centre, 0.04f), Quaternion.Euler(0f, angle, 0f));
            _footprint.transform.localScale = new Vector3((float)half.X, (float)half.Y, 1f);
            // Reads the existing block first so properties set elsewhere on the renderer survive.
            _footprint.GetPropertyBlock(_block);
            _block.SetColor(ColorId, colour);
            _block.SetVector(SizeId, new Vector4((float)half.X, (float)half.Y, 0f, 0f));
            _footprint.SetPropertyBlock(_block);

            if (_marker == null) return;
            _marker.transform.position = SimSpace.ToWorld(to, 0.05f);
            _marker.transform.localScale = new Vector3(AimLine.MarkerSize, AimLine.MarkerSize, 1f);
            _marker.GetPropertyBlock(_block);
            // The marker doubles the line's alpha: 0.35 becomes 0.7, capped at opaque.
            colour.a = Mathf.Min(1f, AimLine.ChannelAlpha * 2f);
            _block.SetColor(ColorId, colour);
            _block.SetVector(SizeId, new Vector4(AimLine.MarkerSize, AimLine.MarkerSize, 0f, 0f));
            _marker.SetPropertyBlock(_block);
        }

        private void LateUpdate() => Refresh();
    }
}
