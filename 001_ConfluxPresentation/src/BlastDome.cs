/*
 * Plays a short visual burst. Play sizes and tints the dome, light and particle emitters once.
 * Update then advances an age clock each frame, and Draw turns that age into the dome's scale and
 * colour and the light's intensity through the static Reach, Opacity and Flash curves. The dome is
 * full size at 0.15 seconds and gone by 0.4, and the object is destroyed at 0.7.
 */
using System;
using Conflux.Game;
using UnityEngine;

namespace Conflux.Presentation;

/// <summary>
/// A visual-only blast: a coloured dome, a light and particle emitters sized to the given radius.
/// It is destroyed about 0.7 seconds after it starts.
/// </summary>
public sealed class BlastDome : MonoBehaviour
{
    /// <summary>
    /// Timeline in seconds: the swell ends at 0.15, the flash ends 0.12 later at 0.27, and the fade
    /// ends at 0.4. StartShare is the fraction of the radius shown at age zero.
    /// </summary>
    public const float SwellSeconds = 0.15f;
    public const float Seconds = 0.4f;
    public const float StartShare = 0.15f;
    public const float FlashSeconds = 0.12f;
    // The dome mesh's own radius; its scale is the world radius divided by this.
    public const float MeshRadius = 0.5f;

    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int FlashId = Shader.PropertyToID("_Flash");
    private static readonly int BaseId = Shader.PropertyToID("_Base");
    private static readonly int FresnelPowerId = Shader.PropertyToID("_FresnelPower");
    private const float ShellBase = 0.015f;
    private const float ShellFresnel = 2.6f;
    private const float ShellGain = 1.8f;
    private const float FlashGain = 1.2f;

    [SerializeField] private Renderer _dome;
    [SerializeField] private Light _light;
    [SerializeField] private float _lightIntensity = 4f;
    /// <summary>
    /// Radius the particle emitters were authored at; Play scales them by the requested radius
    /// divided by this, unless it is not positive.
    /// </summary>
    [SerializeField] private float _authoredRadius = 2.5f;
    [SerializeField] private ParticleSystem[] _spread = Array.Empty<ParticleSystem>();
    [SerializeField] private ParticleSystem[] _sized = Array.Empty<ParticleSystem>();

    private MaterialPropertyBlock _block;
    private float _radius;
    private Color _colour;
    private float _age;
    private bool _playing;

    /// <summary>World radius over cubed eased burst time, beginning at 0.15.</summary>
    public static float Reach(float radius, float age)
    {
        // Ease-out cubic: at age 0.075, time 0.5 gives eased 0.875, so the reach is 0.15 + 0.85 ×
        // 0.875 ≈ 0.894 of the radius. MeshRadius × 2 is 1, so the reach is the full radius from
        // 0.15 s on.
        float time = Mathf.Clamp01(age / SwellSeconds);
        float eased = 1f - (1f - time) * (1f - time) * (1f - time);
        return radius * Mathf.Lerp(StartShare, MeshRadius * 2f, eased);
    }
    /// <summary>One through the swell and then an ease-in-out fade to zero.</summary>
    public static float Opacity(float age)
    {
        if (age <= SwellSeconds) return 1f;
        // Smoothstep over the 0.25 seconds after the swell: at age 0.275, time 0.5 gives opacity
        // 0.5, and from 0.4 on the opacity is zero.
        float time = Mathf.Clamp01((age - SwellSeconds) / (Seconds - SwellSeconds));
        return 1f - time * time * (3f - 2f * time);
    }
    /// <summary>A brief white flash rising through the swell and falling over the next 0.12 seconds.</summary>
    public static float Flash(float age)
    {
        if (age <= SwellSeconds) return Mathf.Lerp(0.3f, 1f, age / SwellSeconds);
        return Mathf.Clamp01(1f - (age - SwellSeconds) / FlashSeconds);
    }

    /// <summary>Sizes and retints the dome, light and every particle emitter.</summary>
    public void Play(float radius, Color colour)
    {
        _radius = Mathf.Max(0.01f, radius);
        _colour = colour;
        _age = 0f;
        _playing = true;
        float scale = _authoredRadius > 0f ? _radius / _authoredRadius : 1f;
        foreach (ParticleSystem effect in _spread)
        {
            if (effect == null) continue;
            var main = effect.main;
            main.startColor = colour;
            main.startSpeed = ParticleSizes.Scaled(main.startSpeed, scale);
            var shape = effect.shape;
            shape.radius *= scale;
            effect.Play();
        }
        foreach (ParticleSystem effect in _sized)
        {
            if (effect == null) continue;
            var main = effect.main;
            // Sized emitters keep their authored start alpha, multiplied by the tint's alpha.
            main.startColor = new Color(colour.r, colour.g, colour.b, colour.a * main.startColor.color.a);
            main.startSize = ParticleSizes.Scaled(main.startSize, scale);
            effect.Play();
        }
        if (_light != null) _light.color = colour;
        Draw();
    }

    private void Update()
    {
        if (!_playing) return;
        _age += Time.deltaTime;
        // Comes well after the dome and light reach zero at 0.4 s, leaving time for the particles.
        if (_age >= 0.7f) { Destroy(gameObject); return; }
        Draw();
    }

    private void Draw()
    {
        float opacity = Opacity(_age); float flash = Flash(_age);
        if (_dome != null)
        {
            _dome.enabled = opacity > 0.001f;
            if (_dome.enabled)
            {
                // The mesh radius is 0.5, so a scale of reach / 0.5 makes the dome's world radius
                // equal to the reach.
                _dome.transform.localScale = Vector3.one * (Reach(_radius, _age) / MeshRadius);
                _block ??= new MaterialPropertyBlock();
                _dome.GetPropertyBlock(_block);
                // At peak flash with a flash scale of 1, the gain is 1.8 × 2.2 = 3.96. The
                // shader's _Flash stays zero because the flash is carried in this gain.
                float gain = ShellGain * (1f + FlashGain * flash * Preferences.FlashScale);
                var colour = new Color(_colour.r * gain, _colour.g * gain,
                                       _colour.b * gain, _colour.a * opacity);
                _block.SetColor(ColorId, colour);
                _block.SetFloat(FlashId, 0f);
                _block.SetFloat(BaseId, ShellBase);
                _block.SetFloat(FresnelPowerId, ShellFresnel);
                _dome.SetPropertyBlock(_block);
            }
        }
        // The light drops to half strength as the flash ends, and it follows the dome's opacity
        // down to zero.
        if (_light != null) _light.intensity = _lightIntensity * opacity * Mathf.Lerp(0.5f, 1f, flash);
    }
}
