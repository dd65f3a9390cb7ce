using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// Turns the carried cinder into what it is this instant: its own element's light, or two
    /// elements of light wound round one another. Comparing three values first leaves the palette
    /// alone while nothing has changed.
    /// </summary>
    public sealed class CinderOrbLook : MonoBehaviour
    {
        /// <summary>
        /// How far the end colour of a reaction is pulled toward fire: thirty per cent.
        /// </summary>
        public const float FireWarmth = 0.3f;
        /// <summary>How much of the steam colour survives its blend with fire.</summary>
        public const float SteamTint = 0.5f;

        /// <summary>Systems whose start colour follows the reaction.</summary>
        [SerializeField] ParticleSystem[] _tinted = System.Array.Empty<ParticleSystem>();
        /// <summary>Rises above the orb during a <see cref="ReactedState.Steam"/>.</summary>
        [SerializeField] ParticleSystem[] _steamRig = System.Array.Empty<ParticleSystem>();
        /// <summary>Discharges off its surface during a <see cref="ReactedState.Plasma"/>.</summary>
        [SerializeField] ParticleSystem[] _plasmaRig = System.Array.Empty<ParticleSystem>();
        /// <summary>Spins slow and tight about it during a <see cref="ReactedState.Conflux"/>.</summary>
        [SerializeField] ParticleSystem[] _confluxRig = System.Array.Empty<ParticleSystem>();

        // The start colours as authored, one per tinted system.
        ParticleSystem.MinMaxGradient[] _authored;
        /// <summary>
        /// Stays 1 until Init is called; Show calls Init with 1 if it never was.
        /// </summary>
        float _alpha = 1f;

        /// <summary>What this orb currently shows, for a scene to check rather than render.</summary>
        public BeamSample Shown => _shown;
        BeamSample _shown;

        /// <summary>
        /// <paramref name="alpha"/> dims every tinted colour; the authored start colours are
        /// remembered so a neutral orb can go back to them.
        /// </summary>
        public void Init(float alpha)
        {
            _alpha = Mathf.Clamp01(alpha);
            _authored = new ParticleSystem.MinMaxGradient[_tinted.Length];
            for (int i = 0; i < _tinted.Length; i++)
                if (_tinted[i] != null) _authored[i] = _tinted[i].main.startColor;
        }

        public void Show(in BeamSample look)
        {
            // Captures the authored colours on first use, so Init must run before anything changes
            // the start colours or they would be stored as authored.
            if (_authored == null) Init(1f);
            // An unchanged state and element pair returns early, so repeated calls with the same
            // look never touch the particle systems or restart a rig.
            if (look.State == _shown.State && look.First == _shown.First && look.Second == _shown.Second) return;

            _shown = look;
            for (int i = 0; i < _tinted.Length; i++)
            {
                if (_tinted[i] == null) continue;
                var main = _tinted[i].main;
                // The opacity passed is the authored alpha divided by the dim, so multiplied by
                // the dim again in Scaled it gives back the authored alpha; for example authored
                // 0.6 with dim 0.5 gives opacity 1.2 and final alpha 0.6.
                main.startColor = look.State == ReactedState.None
                    ? _authored[i]
                    : Colour(look, _alpha, MaxAlpha(_authored[i]) / Mathf.Max(0.01f, _alpha));
            }

            SetRig(_steamRig, look.State == ReactedState.Steam);
            SetRig(_plasmaRig, look.State == ReactedState.Plasma);
            SetRig(_confluxRig, look.State == ReactedState.Conflux);
        }

        /// <summary>
        /// The colour an orb is lit in for this reaction. Two elements wound round one another keep
        /// their own colours, so <see cref="ReactedState.Conflux"/> takes the braided pair as found.
        /// </summary>
        public static ParticleSystem.MinMaxGradient Colour(in BeamSample look, float dim, float opacity = 1f)
        {
            // Conflux ignores the fire warmth and steam tint below and uses the braided pair as
            // the two ends.
            if (look.State == ReactedState.Conflux)
            {
                ElementPalette.Braid(look.First, look.Second, out var forward, out var back);
                return new ParticleSystem.MinMaxGradient(Scaled(forward, dim, opacity), Scaled(back, dim, opacity));
            }

            var colour = ElementPalette.For(look.State);
            // Steam sits halfway between fire and its own palette colour before the end colour is
            // warmed.
            if (look.State == ReactedState.Steam) colour = Color.Lerp(ElementPalette.Fire, colour, SteamTint);

            // The end colour moves 30 per cent of the way from the start colour toward fire.
            var end = Color.Lerp(colour, ElementPalette.Fire, FireWarmth);
            return new ParticleSystem.MinMaxGradient(Scaled(colour, dim, opacity), Scaled(end, dim, opacity));
        }

        static Color Scaled(Color colour, float dim, float opacity)
            => new Color(colour.r * dim, colour.g * dim, colour.b * dim, colour.a * dim * opacity);

        /// <summary>How opaque its authored endpoints said each colour was, against which dimming
        /// and opacity are ratios rather than absolute amounts.</summary>
        static float MaxAlpha(in ParticleSystem.MinMaxGradient authored) => authored.mode switch
        {
            ParticleSystemGradientMode.Color => authored.color.a,
            ParticleSystemGradientMode.TwoColors => Mathf.Max(authored.colorMin.a, authored.colorMax.a),
            _ => 1f,                          // gradients carry their own, sampled along the life
        };

        /// <summary>Only ever starts and stops the effects, leaving those already in that state alone.</summary>
        static void SetRig(ParticleSystem[] rig, bool on)
        {
            foreach (var effect in rig)
            {
                if (effect == null) continue;
                if (on)
                {
                    // Checks emitting rather than playing, so a system still fading out from a
                    // stop is started again.
                    if (!effect.isEmitting) effect.Play();
                }
                else if (effect.isPlaying)
                {
                    // Stops emission only, letting live particles finish instead of vanishing.
                    effect.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }
    }
}
