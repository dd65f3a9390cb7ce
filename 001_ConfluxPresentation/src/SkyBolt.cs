using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation;

/// <summary>The lightning a storm strike falls as. Attached to the strike's own pulse effect; it starts
/// drawing once the pulse is dead, flashes for its lifetime and then hides; it stays enabled, so a pooled host
/// raised again starts a new flash.</summary>
[RequireComponent(typeof(EffectView))]
[DefaultExecutionOrder(100)]
public sealed class SkyBolt : MonoBehaviour
{
    public const float FlashSeconds = 0.36f;

    [SerializeField] EffectView _view;
    [SerializeField] Material _core;
    [SerializeField] Material _halo;
    [SerializeField] float _width = 0.34f;
    [SerializeField] float _height = 12f;
    [SerializeField] float _seconds = FlashSeconds;
    [SerializeField] ParticleSystem[] _groundRings = System.Array.Empty<ParticleSystem>();
    BoltLines _bolt;
    BoltLines _glow;
    float _age = -1f;
    Vector3 _top, _foot;
    float _nextJag;
    float _ramp = 1f;
    MaterialPropertyBlock _groundBlock;
    ParticleSystemRenderer[] _groundRenderers;
    AnimationCurve[] _groundGrowth;

    /// <summary>How hard the strike reads: stage one is the plain bolt, stage four and above the heaviest.
    /// Call it before raising the host from the pool.</summary>
    internal void SetRamp(int stage)
    {
        // Stage one or below gives 1, stage four or above 2.65; stage two gives 1.55.
        _ramp = Mathf.Lerp(1f, 2.65f, Mathf.Clamp01((stage - 1) / 3f));
    }

    /// <summary>How long the flash reads; heavier strikes last longer.</summary>
    public float FlashLifetime => _seconds * Mathf.Lerp(1f, 1.4f, (_ramp - 1f) / 1.65f);

    /// <summary>Retimes the ground rings to the flash's lifetime and gives them a growing size curve.</summary>
    public void PrepareGroundFlash()
    {
        if (_groundRings.Length == 0) return;
        var lifetime = FlashLifetime;
        // The growth curves are built once, from the first lifetime seen; later ramp changes do
        // not rebuild them.
        if (_groundRenderers == null)
        {
            _groundRenderers = new ParticleSystemRenderer[_groundRings.Length];
            _groundGrowth = new AnimationCurve[_groundRings.Length];
            for (var i = 0; i < _groundRings.Length; i++)
            {
                if (_groundRings[i] == null) continue;
                _groundRenderers[i] = _groundRings[i].GetComponent<ParticleSystemRenderer>();
                var authored = _groundRings[i].main.startLifetime.constant * 0.6f;
                _groundGrowth[i] = new ParticleSizes.PulseTimeline(authored, lifetime * 0.35f, lifetime).SizeCurve();
            }
        }
        for (var i = 0; i < _groundRings.Length; i++)
        {
            ParticleSystem ring = _groundRings[i];
            if (ring == null) continue;
            var main = ring.main;
            main.startLifetime = lifetime;
            var colour = ring.colorOverLifetime;
            colour.enabled = true;
            colour.color = Color.white;
            var size = ring.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, _groundGrowth[i]);
        }
        GroundStrength(1f);
    }

    void GroundStrength(float strength)
    {
        if (_groundRenderers == null) return;
        if (_groundBlock == null) _groundBlock = new MaterialPropertyBlock();
        foreach (ParticleSystemRenderer renderer in _groundRenderers)
        {
            if (renderer == null) continue;
            renderer.GetPropertyBlock(_groundBlock);
            _groundBlock.SetColor("_Color", new Color(1f, 1f, 1f, strength));
            renderer.SetPropertyBlock(_groundBlock);
        }
    }

    public static float FlashStrength(float age, float seconds = FlashSeconds, float fullSeconds = 0.1f)
    {
        // Full strength up to fullSeconds, then fading out by seconds, with a short dip just after
        // the strike lands.
        float fade = Mathf.InverseLerp(fullSeconds, seconds, age);
        // The strength drops to 0.3 between 0.05 and 0.085 seconds.
        var strobe = age < 0.05f ? 1f : age < 0.085f ? 0.3f : 1f;
        return strobe * (1f - fade * fade);
    }

    void Awake()
    {
        if (_view == null) _view = GetComponent<EffectView>();
        _bolt = new BoltLines(transform, _core, _halo, 17, 3, 9);
        _glow = new BoltLines(transform, _core, null, 17, 0, 5);
    }

    void OnEnable()
    {
        _age = -1f;
        _nextJag = 0f;
    }

    void LateUpdate()
    {
        EffectState state = _view.State;
        if (state == null || _core == null) return;
        // Nothing draws until the pulse effect it rides on has died.
        if (!state.Dead) return;

        if (_age < 0f)
        {
            // Effects that do not strike from the sky draw nothing.
            if (!EffectLook.StrikesFromSky(state)) return;
            _age = 0f;
            // The bolt falls to the strike point from a slightly offset point high above it.
            _foot = transform.position + Vector3.up * 0.05f;
            Vector2 lean = Random.insideUnitCircle * 1.6f;
            _top = _foot + new Vector3(lean.x, _height, lean.y);
        }
        else _age += Time.deltaTime;

        var progress = _age / FlashLifetime;
        if (progress >= 1f)
        {
            _bolt.Hide();
            _glow.Hide();
            GroundStrength(0f);
            return;
        }

        // The bolt reshapes every 0.08 seconds rather than every frame.
        if (_age >= _nextJag)
        {
            _bolt.Jag(_top, _foot, 0.9f * _ramp, 3.2f * Mathf.Sqrt(_ramp), false, 0f, default(Vector3));
            _glow.Jag(_top, _foot, 1.2f, 0f, false, 0f, default(Vector3));
            _nextJag += 0.08f;
        }
        // Without ground rings, full strength holds for the first 35% of the lifetime.
        var fullSeconds = _groundRings.Length != 0 ? 0.1f : FlashLifetime * 0.35f;
        GroundStrength(FlashStrength(_age, FlashLifetime, fullSeconds));

        // A reaction's own element colours the bolt when one was spent; otherwise the lightning glow.
        Color glow = state.Reacted != ReactedState.None ? ElementPalette.For(state.Reacted) : Lightning.Glow;
        Color core = Lightning.Fading(glow, Mathf.InverseLerp(0.35f, 1f, progress));
        core.a = glow.a * FlashStrength(_age, FlashLifetime, fullSeconds);
        _bolt.Show(_width * _ramp * Mathf.Lerp(1.1f, 0.6f, progress), core, true);
        Color halo = core;
        halo.a *= 0.55f;
        _glow.Show(_width * _ramp * 0.6f, halo, false);
    }
}
