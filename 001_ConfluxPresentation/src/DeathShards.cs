using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// A felled body's break-up: shards thrown from inside its bounds, tinted by the
    /// killing element or reaction, each living <see cref="KillLook.PieceLifeMin"/> to
    /// <see cref="KillLook.PieceLifeMax"/> seconds.
    /// </summary>
    public sealed class DeathShards : MonoBehaviour
    {
        [SerializeField] ParticleSystem _shards;

        /// <summary>Throws <paramref name="pieces"/> shards out of <paramref name="bounds"/>; the
        /// shards fly outward from its centre and upward.</summary>
        public void Burst(Bounds bounds, KillFlavour flavour, int pieces, float alpha)
        {
            if (_shards == null || pieces <= 0) return;
            Color colour = ColourOf(flavour);
            colour.a *= Mathf.Clamp01(alpha);
            for (int i = 0; i < pieces; i++)
            {
                Vector3 at = bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f)));
                Vector3 away = at - bounds.center;
                away.y = 0f;
                // A shard at the very centre still flies somewhere.
                if (away.sqrMagnitude < 1e-4f) away = new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f));
                Vector3 velocity = away.normalized * Random.Range(1.5f, 3.5f) + Vector3.up * Random.Range(2f, 4.5f);
                _shards.Emit(new ParticleSystem.EmitParams
                {
                    position = at,
                    velocity = velocity,
                    startColor = colour,
                    startLifetime = Random.Range(KillLook.PieceLifeMin, KillLook.PieceLifeMax),
                    rotation = Random.Range(0f, 360f)
                }, 1);
            }
        }

        /// <summary>The shards' tint: a reaction's own colour, the killing element's, or the
        /// neutral tone.</summary>
        static Color ColourOf(KillFlavour flavour) => flavour switch
        {
            KillFlavour.Ash => ElementPalette.Deepened(ElementPalette.Fire),
            KillFlavour.Shatter => ElementPalette.Frost,
            KillFlavour.Sparks => ElementPalette.Storm,
            KillFlavour.Plasma => ElementPalette.Plasma,
            KillFlavour.Steam => ElementPalette.Steam,
            KillFlavour.Blizzard => ElementPalette.Blizzard,
            KillFlavour.Conflux => ElementPalette.Conflux,
            _ => ElementPalette.Neutral,
        };
    }
}
