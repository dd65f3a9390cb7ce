using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// The run's ground marker look constants, each declared exactly once.
    /// </summary>
    public static class RunMarkerLook
    {
        /// <summary>
        /// The reticle ring is authored at diameter 0.8. ScaleFor turns a wanted
        /// reticle diameter into the scale that gives it, so the constant is never
        /// a bare 1/0.8 carried by two callers.
        /// </summary>
        public const float ReticleDiameter = 0.8f;

        public static float ScaleFor(float diameter)
        {
            // A wanted diameter of 1.6 gives scale 2.
            return diameter / ReticleDiameter;
        }

        /// <summary>
        /// The orb's scale, derived from the pickup's own radius in the sim's
        /// number type, so the marker and the sim cannot drift.
        /// </summary>
        public static float OrbScale
        {
            // Converted to float only after the multiply in the sim's number type, so the scale
            // follows any retuned radius.
            get { return ScaleFor((float)(global::Conflux.Sim.Tuning.OrbPickupRadius * SimScalar.Two)); }
        }

        /// <summary>
        /// The orb's green.
        /// </summary>
        public static readonly Color OrbColour = new Color(0.65f, 1f, 0.75f, 1f);
    }
}
