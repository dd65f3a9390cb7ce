using Conflux.Sim;
using UnityEngine;
using static Conflux.Sim.Tuning;

namespace Conflux.Presentation {

/// <summary>
/// Live-hazard readability shared by every surface that draws hazards: the depths, ramps and
/// timing reads a hazard kind's warning shape is built from, kept in one place so the cues can
/// never drift between surfaces.
///
/// <see cref="Warning"/> is the shared 0..1 read of "how close" a promise is to going live,
/// <see cref="WarnedTick"/> is where a kind's warning starts, and <see cref="PatchFade"/> fades
/// a patch's visual over its last <see cref="PatchFadeSeconds"/>.
/// </summary>
public static class HazardLook {
  /// <summary>
  /// These depths and offsets are fractions of a cell, shared by every surface that draws hazards.
  /// </summary>
  public const float StrikeStripeDepth = 0.3f;
  public const float StrikeFront = 0.7f;
  public const float MarkClearance = 0.005f;
  public const float GrateLipDepth = 0.137f;
  /// <summary>
  /// In seconds, like PatchFadeSeconds.
  /// </summary>
  public const float LavaCoolSeconds = 0.6f;
  public const float TrayDepth = 0.45f;
  public const float LiveGrateDepth = 0.08f;
  /// <summary>
  /// PatchFade divides by this span once it is converted to ticks, so it has to come to at least
  /// one tick.
  /// </summary>
  public const float PatchFadeSeconds = 1f;

  // Hazard ramps.
  public static readonly Color StrikeMark   = new Color(0.64f, 0.36f, 1f, 1f);
  /// <summary>
  /// Crackle and ShockCrackle are near twins, so a surface can tell them apart only by the constant
  /// it picks.
  /// </summary>
  public static readonly Color Crackle      = new Color(0.8f, 0.72f, 1f, 1f);
  /// <summary>
  /// This red sits apart from the orange lava ramp, so an enemy blast can't be taken for a lava
  /// patch.
  /// </summary>
  public static readonly Color EnemyBlast   = new Color(1f, 0.28f, 0.12f, 1f);
  public static readonly Color Lava         = new Color(1f, 0.42f, 0.08f, 1f);
  /// <summary>
  /// Crust and ember bracket the Lava ramp: dark when cooled, bright orange when glowing.
  /// </summary>
  public static readonly Color LavaCrust    = new Color(0.16f, 0.07f, 0.05f, 1f);
  public static readonly Color LavaEmber    = new Color(1f, 0.36f, 0.06f, 1f);
  public static readonly Color ShockCrackle = new Color(0.78f, 0.7f, 1f, 1f);
  /// <summary>
  /// IceBolt and the two contact patches share this rim, so all three read as the same cold hazard.
  /// </summary>
  public static readonly Color FrostRim     = new Color(0.55f, 0.9f, 1f, 1f);

  /// <summary>The "reach" ramp of a charge nub: the lava ember.</summary>
  public static Color FuseReach => LavaEmber;

  /// <summary>0..1 across the promise's telegraph, warnedTick → liveTick; anything
  /// untelegraphed reads as live, never pre-warned.</summary>
  public static float Warning(int tick, int warnedTick, int liveTick) =>
    Warning((float)tick, warnedTick, liveTick);

  /// <summary>The same read at a tick+fraction. Settled at live.</summary>
  public static float Warning(float tick, int warnedTick, int liveTick) =>
    liveTick > warnedTick ? Mathf.Clamp01((tick - warnedTick) / (liveTick - warnedTick)) : 1f;

  /// <summary>`warnedTick` offsets `liveTick` back to where the warning started for the kinds
  /// that carry a telegraph. Equal ticks read as live-only: never a prewarn that didn't
  /// exist.</summary>
  public static int WarnedTick(HazardKind kind, int liveTick,
                                int lavaTier = 0, int volatileTier = 1)
    => kind switch {
      // The shock pair warns 0.8 s ahead. MaxValue is the unbounded marker, passed through.
      HazardKind.Static or HazardKind.StormPatch
        => liveTick == int.MaxValue ? liveTick
                                     : liveTick - Ticks(SimScalar.FromSingle(0.8f)),
      HazardKind.Strike =>
        liveTick - Ticks(StrikeMarkSeconds),
      HazardKind.OrbitalDrop =>
        liveTick - Ticks(SpawnWarningSeconds),
      // The volatile fuse by tier, clamped to the five-rung ladder.
      HazardKind.DeathBlast =>
        liveTick - Ticks(Tier(VolatileDeadFuse, Mathf.Clamp(volatileTier, 1, 5))),
      // No lead for a 0-tier report.
      HazardKind.Lava =>
        lavaTier > 0 ? liveTick - Ticks(Tier(LavaWarning, lavaTier)) : liveTick,
      _ => liveTick
    };

  /// <summary>The boss kinds whose marks are drawn with the boss's clock.</summary>
  public static bool DrawnByBoss(HazardKind kind) =>
    kind is HazardKind.StompArea or HazardKind.AnvilCrush or HazardKind.HammerCircle
         or HazardKind.DormantCrack or HazardKind.MoltenCrack;

  /// <summary>The patch kinds that claim a cell while they live: the disc is painted in the
  /// hazard's own ramp while its endTick window hasn't closed.</summary>
  public static bool IsPatch(HazardKind kind) =>
    kind is HazardKind.Embers or HazardKind.Rime or HazardKind.IceTrail or HazardKind.EliteFirePatch
         or HazardKind.Static or HazardKind.FrostCreep or HazardKind.EliteFireTrail or HazardKind.ChargeTrail
         or HazardKind.EliteStormCircle or HazardKind.StormPatch;

  /// <summary>
  /// Ice bolts, the boss contact bolt and the bot contact patch take the frost rim, and the two
  /// boss patches take the strike mark. Every other kind, including a kind IsPatch rejects, falls
  /// through to the lava ember.
  /// </summary>
  public static Color Patch(HazardKind kind) => kind switch {
    HazardKind.Rime or HazardKind.FrostCreep or HazardKind.IceTrail => FrostRim,
    HazardKind.Static or HazardKind.StormPatch => StrikeMark,
    _ => LavaEmber,
  };

  /// <summary>0..1 through a patch's fade: 1 until the last PatchFadeSeconds before endTick,
  /// reaching zero at endTick.</summary>
  public static float PatchFade(int tick, int endTick) =>
    PatchFade((float)tick, endTick);

  /// <summary>The same fade at a tick+fraction.</summary>
  public static float PatchFade(float tick, int endTick) =>
    Mathf.Clamp01((endTick - tick) / Ticks(SimScalar.FromSingle(PatchFadeSeconds)));
}
}
