using System;
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// The looks the ultimate facets add to an ultimate, each played as an
    /// <see cref="UltimateFlourish"/> under one root: the fire dance's rolling fan, the icebreak's
    /// wall of ice, the glacial draw's pull, the firestorm's omens and landings, the heat shock's
    /// ring and the lightning rod's strike.
    /// </summary>
    public sealed class UltimateFacetLooks
    {
        /// <summary>The rows of a wave column, from its trailing foot to its crest.</summary>
        internal const int WaveRows = 13;
        private const int WaveColumns = 25;

        private const float WaveTrail = 1.4f;
        private const float CrestShare = 0.24f;
        private const float FirestormOmenSeconds = 12 / 30f;
        private const float HeatShockSeconds = 0.35f;
        private const float RodSeconds = 0.3f;
        private const float DrawSeconds = 0.9f;
        private const float LandingSeconds = 0.5f;

        private readonly EffectLibrary _effects;
        private readonly Transform _root;
        private readonly List<UltimateFlourish> _live = new List<UltimateFlourish>();

        public UltimateFacetLooks(EffectLibrary effects, Transform root)
        {
            _effects = effects;
            _root = root;
        }

        private Material RingMaterial => _effects != null ? _effects.ArcHalo : null;

        /// <summary>The fire dance: a fan of flame rolling out from the pulse over its travel.</summary>
        public UltimateFlourish FireDance(EffectState pulse, int tick, float alpha)
        {
            if (pulse == null) return null;
            Vector3 origin = SimSpace.ToWorld(pulse.Position, 0.1f);
            Vector3 forward = Forward(pulse.Direction);
            float seconds = Mathf.Max((float)Tuning.TickSeconds,
                (pulse.EndTick - tick) * (float)Tuning.TickSeconds);
            float start = (float)Tuning.FireDanceStartRadius;
            float reach = start + OrbitSystem.FireDanceTravel;
            Color colour = ElementPalette.For(Element.Fire);
            return Track(UltimateFlourish.Play(_root, "Fire dance", origin, (f, age) =>
            {
                float p = Mathf.Clamp01(age / seconds);
                float distance = Mathf.Lerp(start, reach, p);
                for (int c = 0; c < WaveColumns; c++)
                {
                    float across = c / (float)(WaveColumns - 1);
                    float angle = Mathf.Lerp(-0.5f, 0.5f, across) * OrbitSystem.FireDanceArcDegrees;
                    Vector3 way = Quaternion.Euler(0f, angle, 0f) * forward;
                    DrawWaveColumn(f.Wave, c, across, origin + way * distance, way, WaveTrail,
                        WaveTrail * CrestShare, age, alpha * (1f - p), colour, Color.Lerp(colour, Color.white, 0.4f));
                }
                f.Wave.Draw();
                return p < 1f;
            }, waveRows: WaveRows, waveColumns: WaveColumns));
        }

        /// <summary>
        /// The icebreak: a straight wall of ice rolling along the wave's line for its length, as
        /// long as <paramref name="stillDrawn"/> holds.
        /// </summary>
        public UltimateFlourish IcebreakWave(EffectState wave, int tick, float alpha, Func<bool> stillDrawn)
        {
            if (wave == null) return null;
            Vector3 origin = SimSpace.ToWorld(wave.Position, 0.1f);
            Vector3 forward = Forward(wave.Direction);
            Vector3 right = new Vector3(forward.z, 0f, -forward.x);
            float length = (float)wave.Length;
            float width = Mathf.Max(1f, 2f * (float)wave.Radius);
            float seconds = Mathf.Max((float)Tuning.TickSeconds,
                (wave.EndTick - Mathf.Max(tick, wave.StartTick)) * (float)Tuning.TickSeconds);
            Color colour = ElementPalette.For(Element.Frost);
            return Track(UltimateFlourish.Play(_root, "Icebreak", origin, (f, age) =>
            {
                if (stillDrawn != null && !stillDrawn()) return false;
                float p = Mathf.Clamp01(age / seconds);
                Vector3 front = origin + forward * (length * p);
                for (int c = 0; c < WaveColumns; c++)
                {
                    float across = c / (float)(WaveColumns - 1);
                    DrawWaveColumn(f.Wave, c, across, front + right * ((across - 0.5f) * width), forward,
                        Mathf.Min(WaveTrail, length * p), WaveTrail * CrestShare * 1.5f, age,
                        alpha * Mathf.Min(1f, (1f - p) * 6f), colour, Color.white);
                }
                f.Wave.Draw();
                return p < 1f;
            }, waveRows: WaveRows, waveColumns: WaveColumns));
        }

        /// <summary>The glacial draw: rings of frost closing in on the aura while its view lasts.</summary>
        public UltimateFlourish GlacialDraw(EffectView view, float alpha)
        {
            if (view == null) return null;
            Color colour = ElementPalette.For(Element.Frost);
            return Track(UltimateFlourish.Play(_root, "Glacial draw", view.transform.position, (f, age) =>
            {
                if (view == null || view.Ended || !view.isActiveAndEnabled) return false;
                f.transform.position = view.transform.position;
                float radius = view.State != null ? (float)view.State.Radius : 3f;
                float p = Mathf.Repeat(age, DrawSeconds) / DrawSeconds;
                Color c = colour;
                c.a *= alpha * (1f - p);
                f.ShowRing(Mathf.Lerp(radius, radius * 0.25f, p * (2f - p)), c, 0.12f);
                return true;
            }, RingMaterial));
        }

        /// <summary>A firestorm meteor landing: a flare and a scorch ring where it struck.</summary>
        public UltimateFlourish FirestormLanded(EffectState state, float alpha)
        {
            if (state == null || state.Source != AbilityId.Inferno || state.Body != Body.Burst) return null;
            Vector3 at = SimSpace.ToWorld(state.Position, 0.05f);
            if (_effects != null && _effects.FireFlare != null)
                UnityEngine.Object.Instantiate(_effects.FireFlare, at, Quaternion.identity, _root);
            float radius = Mathf.Max(0.5f, (float)state.Radius);
            Color colour = ElementPalette.For(Element.Fire);
            return Ring("Firestorm landing", at, colour, alpha, LandingSeconds,
                p => Mathf.Lerp(radius * 0.6f, radius, p * (2f - p)));
        }

        /// <summary>The look of a facet event, or null for an event with none.</summary>
        public UltimateFlourish ForEvent(in SimEvent e, float alpha)
        {
            Vector3 at = SimSpace.ToWorld(e.Position, 0.05f);
            switch (e.Type)
            {
                case SimEventType.FirestormMeteor:
                {
                    // The omen closes on the spot the meteor lands on when it does.
                    float radius = 1.6f;
                    return Ring("Firestorm omen", at, ElementPalette.For(Element.Fire), alpha,
                        FirestormOmenSeconds, p => Mathf.Lerp(radius * 2f, radius, p));
                }
                case SimEventType.HeatShockPulse:
                {
                    float radius = Mathf.Max(0.5f, (float)e.Amount);
                    return Ring("Heat shock", at, ElementPalette.For(Element.Fire), alpha,
                        HeatShockSeconds, p => radius * p * (2f - p));
                }
                case SimEventType.LightningRodStrike:
                {
                    // Each strike of the streak lands a little wider.
                    float radius = 0.8f + 0.25f * Mathf.Max(0, e.Other - 1);
                    return Ring("Lightning rod", at, ElementPalette.For(Element.Storm), alpha,
                        RodSeconds, p => Mathf.Lerp(radius * 0.3f, radius, p));
                }
                default:
                    return null;
            }
        }

        /// <summary>Takes every running look away.</summary>
        public void Dispose()
        {
            foreach (UltimateFlourish f in _live)
                if (f != null) UnityEngine.Object.Destroy(f.gameObject);
            _live.Clear();
        }

        /// <summary>
        /// One column of a rolling wave: its rows rise from the foot, <paramref name="trail"/>
        /// behind <paramref name="crest"/>, to the crest <paramref name="crestHeight"/> up, shimmering
        /// with <paramref name="seconds"/>. The wave thins toward its two edges.
        /// </summary>
        internal static void DrawWaveColumn(EffectRibbon ribbon, int column, float across, Vector3 crest,
            Vector3 forward, float trail, float crestHeight, float seconds, float opacity, Color colour, Color white)
        {
            float edge = Mathf.Sin(Mathf.PI * Mathf.Clamp01(across));
            float shimmer = 1f + 0.12f * Mathf.Sin(seconds * 9f + across * 6.283f);
            for (int row = 0; row < WaveRows; row++)
            {
                float s = row / (float)(WaveRows - 1);
                Vector3 at = crest - forward * (trail * (1f - s))
                    + Vector3.up * (crestHeight * shimmer * Mathf.Sin(0.5f * Mathf.PI * s));
                Color c = Color.Lerp(colour, white, s * s);
                c.a = Mathf.Clamp01(opacity * edge * s);
                ribbon.Set(row, column, at, c);
            }
        }

        private UltimateFlourish Ring(string name, Vector3 at, Color colour, float alpha, float seconds,
            Func<float, float> radius)
            => Track(UltimateFlourish.Play(_root, name, at, (f, age) =>
            {
                float p = Mathf.Clamp01(age / seconds);
                Color c = colour;
                c.a *= alpha * (1f - p);
                f.ShowRing(radius(p), c, 0.15f);
                return p < 1f;
            }, RingMaterial));

        private UltimateFlourish Track(UltimateFlourish flourish)
        {
            // Finished looks are destroyed by themselves; the list keeps only the live ones.
            _live.RemoveAll(f => f == null);
            _live.Add(flourish);
            return flourish;
        }

        private static Vector3 Forward(Vec2 direction)
        {
            Vector3 forward = SimSpace.ToWorld(direction);
            return forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
        }
    }
}
