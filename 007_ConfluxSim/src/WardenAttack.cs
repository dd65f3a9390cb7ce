namespace Conflux.Sim;

/// <summary>The Challenging Warden's cast readings (client form). Step and Raise are
/// its movement beats; the EncounterDirector published only the two boss casts below.</summary>
public enum WardenAttack {
    None,
    EmberRain,
    FlameSweep,
    ShardVolley,
    GlacialRing,
    ThunderCall,
    ArcLines,
    RiftSlam,
    ConfluxNova,
    RimLash,
}
