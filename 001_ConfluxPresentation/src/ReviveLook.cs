/*
 * Holds the revive's tuning as constants and static readonly values shared by the drawing
 * components. The colours are either literals or built from UiPalette's Ember and Bone, and the
 * rise timing comes from the simulation's Tuning. Static readonly fields initialise in declaration
 * order, so StandSeconds has to stay below RiseSeconds. If it were moved above, it would read zero
 * and come out at -0.3.
 */
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// The revive's look, as plain constants shared by the components that
    /// draw it: the idle ring, the sweep, the close, the rise and its shell.
    /// </summary>
    public static class ReviveLook
    {
        public const float DrainSeconds = 0.25f, FadeSeconds = 0.3f, CloseSeconds = 0.35f, CloseTo = 0.25f;

        // — the ring —
        public const float IdleWidth = 0.12f;
        public const float SweepWidth = 0.16f;
        public const float SweepGlow = 0.45f;
        public const float SweepHead = 0.7f;
        public const int RingQueue = 2992;
        public const float RingHeight = 0.06f;

        // — the body —
        public const float BodyDim = 0.45f;
        public const float BodyGlow = 0.4f;
        public const float FootRadius = 1.1f, FootWidth = 0.08f;
        public const float MarkFadeInSeconds = 0.15f, MarkFadeOutSeconds = 0.2f;
        public const float FootBrightness = 0.85f, LocalFootBrightness = 1f;

        // — the colours —
        public static readonly Color IdleColour = new Color(0.09f, 0.075f, 0.06f, 0.55f);
        public static readonly Color CrustColour = new Color(0.02f, 0.018f, 0.025f, 0.6f);
        /// <summary>
        /// Ember with red raised by 10% and green by 5%, and alpha forced to 1, so the sweep runs a
        /// little warmer than the palette colour.
        /// </summary>
        public static readonly Color SweepColour = new Color(UiPalette.Ember.r * 1.1f, UiPalette.Ember.g * 1.05f, UiPalette.Ember.b, 1f);
        /// <summary>The body's dim colour.</summary>
        public static readonly Color BodyDimColour = new Color(0.05f, 0.05f, 0.07f, 1f);
        /// <summary>The body's glow: bone with its warmth turned up.</summary>
        public static readonly Color BodyGlowColour = new Color(UiPalette.Bone.r * 1.3f,
                                                                 UiPalette.Bone.g * 1.25f,
                                                                 UiPalette.Bone.b * 1.15f, 1f);
        /// <summary>
        /// Unity's Color does not clamp its channels, so these values above 1 are kept as given.
        /// The foot colour is therefore brighter than plain white.
        /// </summary>
        public static readonly Color FootColour = new Color(1.08f, 1.28f, 1.35f, 1f);

        /// <summary>The fall-to-standing rise, as the simulation tunes it.</summary>
        public static readonly float RiseSeconds = (float)Tuning.ReviveRiseSeconds;
        /// <summary>The rise without its closing upright hold.</summary>
        public static readonly float StandSeconds = RiseSeconds - 0.3f;
        /// <summary>
        /// Bone scaled by 1.5, 1.42 and 1.25, which is further than BodyGlowColour's 1.3, 1.25 and
        /// 1.15. The rise colour is therefore brighter than the body's glow in every channel.
        /// </summary>
        public static readonly Color RiseColour = new Color(
            UiPalette.Bone.r * 1.5f, UiPalette.Bone.g * 1.42f, UiPalette.Bone.b * 1.25f, 1f);

        // — the rise —
        public const float RisePeak = 0.26f;
        public const float ShaftTop = 9f;
        /// <summary>
        /// The peak width is three times the falling width: 1.8 against 0.6.
        /// </summary>
        public const float ShaftWidthFalling = 0.6f, ShaftWidthPeak = 1.8f;
        public const float ShaftIntensity = 4.5f;
        public const float ShaftFlowSpeed = 9f;
        public const float ShaftBandsPerMetre = 0.7f;
        public const float StandDelay = 0.3f, StandEarlySpeed = 0.6f;
        public const float PoolReach = 1.6f, PoolWidth = 0.16f, PoolSeconds = 0.6f;
        public const float RiseFlashSeconds = 0.5f, RiseLight = 6f;

        // — the shell —
        public const float ShellHeight = 2.75f;
        public const float ShellRadius = 1.12f;
        public const float ShellCentre = 1.32f;
        public const float ShellRiseStrength = 0.3f;
        public const float ShellFootReach = 0.2f;
        public const float ShellCrownMargin = 0.15f;
        public const float ShellBrimUp = 0.4f;
        public const float ShellBrimRadius = 1.1f;
        public const float ShellUprightFrom = 0.85f;
        /// <summary>
        /// This sits above ShellUprightFrom (0.85), leaving a span of 0.135 between the two values.
        /// </summary>
        public const float ShellUprightAt = 0.985f;
        public const float ShellStrength = 0.6f;
        public const float ShellBrightenSeconds = 0.2f;
        /// <summary>
        /// An offset rather than a distance: 1.46 up and 0.37 along negative z.
        /// </summary>
        public static readonly Vector3 ShellCrownInHead = new Vector3(0f, 1.46f, -0.37f);
    }
}
