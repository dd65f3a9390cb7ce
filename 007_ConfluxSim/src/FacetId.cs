namespace Conflux.Sim;

public enum FacetId {
    None,
    Fork,
    Pierce,
    Explosive,
    Knockback,
    Backdraft,
    Firesweep,
    EscalatingBurn,
    FiringLine,
    Afterfall,
    ImpactCrater,
    Concussion,
    RollingBoulder,
    Corona,
    Slingshot,
    /// <summary>Cryomancer Heat Shove: the freeze's edge delivers flat Wind force —
    /// the Conflux's hero-side push.</summary>
    HeatShove,
    /// <summary>Cryomancer Searing Brand: an element-matched hit on a frozen soaked
    /// target pays damage from either delivery and deeper freeze credit.</summary>
    SearingBrand,
    EchoingNova,
    DeepFreeze,
    LingeringFrost,
    FrostStep,
    DeepeningCold,
    GlacialBastion,
    Frostwind,
    FlashFreeze,
    ShatteringEffigy,
    FrozenIdol,
    Sentinel,
    Entomb,
    Thunderlance,
    RunningCurrent,
    Surge,
    Paralysis,
    Magnetic,
    Detonation,
    Discharge,
    ChargedTrail,
    Aftershock,
    Thunderstruck,
    StaticGround,
    Feedback,
    Homing,
    /// <summary>Stormcaller Undying Flame: the status layer, walking alongside the live
    /// arc.</summary>
    UndyingFlame,
    /// <summary>Stormcaller Polarity: the Pole pair's third call — a sustained
    /// bridge plus a ring-wide lift on a settled pack.</summary>
    Polarity,
    /// <summary>Wildfire Fire Dance: the Q/E string's burn follow-through.</summary>
    FireDance,
    /// <summary>Wildfire Sharp Edge: the hit bonus against any status.</summary>
    SharpEdge,
    /// <summary>Wildfire Imbue Frost: the third sword element.</summary>
    ImbueFrost,
    /// <summary>Longshot Lifeline: hp per connect and per hit taken, capped
    /// per second, plus a consuming graze flowering from a hurt state.</summary>
    Lifeline,
    /// <summary>Lance's third beam: deep aim error scatters across a wider
    /// against-wall band.</summary>
    ScatteringBeam,
    /// <summary>The Shatter Family's opener: the backtracking, leader-seeking,
    /// line-piercing shot.</summary>
    Seeking,
    /// <summary>The Arc Family's closers: per weak hit, doubled arcs and
    /// tether marks.</summary>
    EyeOfTheStorm,
}
