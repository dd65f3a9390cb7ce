using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Conflux.Presentation
{
    /// <summary>
    /// One ultimate facet's look playing out: each frame it is stepped with its age, and it takes
    /// itself away once the step reports it done. A disabled flourish stands still.
    /// </summary>
    public sealed class UltimateFlourish : MonoBehaviour
    {
        private Func<UltimateFlourish, float, bool> _step;
        private float _born;

        /// <summary>The flourish's ring, when it was made with one.</summary>
        public LineRenderer Ring { get; private set; }

        /// <summary>The flourish's wave, when it was made with one.</summary>
        internal EffectRibbon Wave { get; private set; }

        /// <summary>
        /// A new flourish under <paramref name="parent"/>, stepped with its age in seconds until
        /// <paramref name="step"/> returns false; stepped once at once, so it shows on its first
        /// frame.
        /// </summary>
        internal static UltimateFlourish Play(Transform parent, string name, Vector3 at,
            Func<UltimateFlourish, float, bool> step, Material ring = null, int waveRows = 0, int waveColumns = 0)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = at;
            UltimateFlourish flourish = go.AddComponent<UltimateFlourish>();
            if (ring != null)
            {
                LineRenderer line = go.AddComponent<LineRenderer>();
                line.sharedMaterial = ring;
                line.useWorldSpace = false;
                line.loop = true;
                line.positionCount = RingPoints;
                line.shadowCastingMode = ShadowCastingMode.Off;
                line.receiveShadows = false;
                for (int i = 0; i < RingPoints; i++)
                {
                    float a = 2f * Mathf.PI * i / RingPoints;
                    line.SetPosition(i, new Vector3(Mathf.Sin(a), 0.05f, Mathf.Cos(a)));
                }
                flourish.Ring = line;
            }
            if (waveRows > 1 && waveColumns > 1)
                flourish.Wave = EffectRibbon.Create(go.transform, name + " wave", waveRows, waveColumns);
            flourish._step = step;
            flourish._born = Time.time;
            flourish.LateUpdate();
            return flourish;
        }

        private const int RingPoints = 40;

        /// <summary>Sizes the ring to <paramref name="radius"/> in the given colour.</summary>
        public void ShowRing(float radius, Color colour, float width)
        {
            if (Ring == null) return;
            transform.localScale = new Vector3(radius, 1f, radius);
            Ring.widthMultiplier = width;
            Ring.startColor = colour;
            Ring.endColor = colour;
        }

        private void LateUpdate()
        {
            if (_step == null) return;
            if (_step(this, Time.time - _born)) return;
            _step = null;
            Destroy(gameObject);
        }
    }
}
