using Conflux.Net;
using Conflux.Sim;

namespace Conflux.Presentation
{
  /// <summary>
  /// The mage body's animation and prop rules as pure data, shared by the single-player clip
  /// <see cref="Mage"/> builds at runtime and the reference pack the joined client adopts — one
  /// authored look for every rendering of the class.
  /// </summary>
  public static class MageLook
  {
    /// <summary>
    /// These values are shared by the single-player mage and the joined client's reference pack, so
    /// a change here changes both.
    /// </summary>
    public const float BodyScale = 0.9994f;
    public const float HatScale = 0.8f;
    public const float HatLift = 0.16f;
    public const float HatPivot = 0.15f;
    public const float StaffScale = 1.2f;
    public const float StaffTiltOut = 10f;
    public const float StaffTiltForward = 3f;
    public const float StaffOffset = 0.06f;
    public const float StaffGrip = 0.185f;
    public const float ArmAbduct = 20f;
    // The idle fidget's change in arm abduction (degrees) and how many cycles it loops.
    public const float FidgetAbductDelta = -8f;
    public const int FidgetLoops = 3;
    public const float WalkSpeed = 3f;
    public const float RunSpeed = 7f;
    public const float DashSeconds = 0.4f;
    public const float HitBlendIn = 0.05f;
    public const float DashBlendIn = 0.09f;
    public const float DeathBlendIn = 0.1f;
    public const float RiseSeconds = 1.2f;
    public const float RiseBlendIn = 0.15f;
    public const float RiseBlendOut = 0.2f;
    public const float RiseMoveCutSpeed = 0.6f;
    public const float CastIn = 0.03f;
    public const float CastChain = 0.12f;
    public const float CastOut = 0.1f;
    public const float ChannelFadeIn = 0.25f;
    public const float ChannelFadeOut = 0.25f;
    public const float BasicAmplitude = 0.4f;
    public const float SpellAmplitude = 0.7f;
    public const float BasicPeakCap = 12f;
    public const float SpellPeakCap = 15f;
    public const float FallFrom = 0.1f;
    public const float FallTo = 0.95f;
    public const float RiseFrom = 0f;
    public const float RiseTo = 0.45f;
    public const float PropMaxRate = 8f;
    public const float HandFrom = 0.8f;
    public const float HandTo = 0.97f;
    public const float HoverOut = 0.1f;
    public const float HatArc = 0.25f;
    public const float HatGap = 0.04f;
    public const float HatFloorLift = 0.005f;
    public const float StaffFloorSide = 1.5f;
    public const float StaffFloorAhead = 0.45f;
    public const float StaffFloorLift = 0.005f;
    public const int PropCurvePoints = 33;
    /// <summary>
    /// Never given a value, so this is always false.
    /// </summary>
    public static readonly bool SpellsBurstToo;
    // The spell burst's length in seconds; the glow timings below are written against it.
    public const float SpellSeconds = 0.954f;
    /// <summary>
    /// These shares are fractions of SpellSeconds: a grow share of 0.14 is about 0.13 s of the
    /// 0.954 s burst.
    /// </summary>
    public const float GlowGrowShare = 0.14f;
    public const float GlowReleaseShare = 0.36f;
    public const float GlowOrbStart = 0.55f;
    public const float GlowOrbPeak = 0.9f;
    public const float GlowHaloScale = 1.7f;
    public const float GlowHaloAlpha = 0.55f;
    public const float GlowTrailAlpha = 0.85f;
    public const float GlowCoreWhite = 0.55f;
    public const float GlowSwingMotes = 55f;
    public const float GlowSettleMotes = 30f;
    public const float GlowHeldMotes = 45f;
    public const float GlowChannelFade = 0.3f;
    public const float GlowStopFade = 0.1f;

    /// <summary>Glow size multiplier for a cast's weight.</summary>
    public static float GlowSize(CastWeight weight)
    {
      switch (weight)
      {
        case CastWeight.Heavy: return 1.15f;
        case CastWeight.Light: return 0.85f;
      }
      // Any weight other than Heavy or Light keeps the glow at its base size.
      return 1f;
    }
  }
}
