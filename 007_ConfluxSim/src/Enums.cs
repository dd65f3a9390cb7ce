/*
 * names the fixed value sets the sim works with: abilities with their forms and bodies, enemy
 * attack kinds and shapes, AI stages, triggers and attacks, the boss's attacks, phases, shots and
 * stagger triggers, the bot's intents and the kinds of action. a member without an explicit number
 * takes the one before it plus one, so inserting a name in the middle shifts the values of every
 * member after it.
 */
namespace Conflux.Sim;

/// <summary>every ability the game has</summary>
public enum AbilityId
{
    None = 0,
    /// <summary>
    /// Fireball is 1 and the rest count up by one, so Bolt is 27; None stays 0 as the default.
    /// </summary>
    Fireball = 1, FlameWall, Meteor,
    IceLance, FrostNova, GlacialField,
    ArcLightning, ArcBeam, LightningOrb,
    Inferno, Whiteout, Tempest,
    EmberTrail, StormTreads, FrostTrail, EmberPool, FrostPool, FrostShell, StormTrail,
    EmberBlast, FrostBlast, StormBlast,
    Combustion, IceEffigy, Thunderclap, CinderOrbit, Bolt,
}

/// <summary>how an ability behaves</summary>
public enum AbilityForm
{
    None = 0,
    Projectile,     // flies from the caster
    Zone,           // sits where it lands, hits repeatedly
    Burst,          // lands once at a point
    Sustained,      // follows the caster, hits repeatedly
}

public enum Body
{
    /// <summary>
    /// Projectile is 0, so a Body left at its default reads as Projectile, not None.
    /// </summary>
    Projectile = 0,     // a sphere that flies - hits once, consumed
    Beam,               // a finite stripe fired once from the caster
    Zone,
    Aura,               // persistent, follows
    Burst,              // lands once at a point, no travel
    Summon,
    None,               // no body of its own
}

public enum AttackKind
{
    /// <summary>
    /// Lunge is 0 and None is last at 8, so default(AttackKind) is Lunge.
    /// </summary>
    Lunge = 0,
    Slam,
    Spit,
    Swing,
    Leap,
    Charge,
    Bombard,
    Mend,
    None,
}

/// <summary>a ground attack's shape</summary>
public enum AttackShape
{
    Burst = 0,
    Area = 1,
}

/// <summary>an enemy AI's current stage</summary>
public enum AiStage : byte
{
    /// <summary>
    /// byte-backed, so the list holds at most 256 stages; Idle is 0 and so the default.
    /// </summary>
    Idle,
    Chase,
    Wander,
    Retreat,
    WindUp,
    Active,
    Recovery,
    RiftOpening,
    Emerging,
    Intro,
    Sunk,
    Staggered,
    Dead,
    Airborne,
    Rush,
    Dash,
    ElementTelegraph,
    RiftStep,
    RiftLanding,
    SeatStep,
    Growing,
    Fuse,
    Bursting,
    Stomping,
    Flight,
    Stand,
    Tell,
    Vanish,
    Appear,
    Reform,
    Gap,
    Erupting,
    Gathering,
    Dazed,
    RiftClosing,
    Turn,
    Teleport,
}

public enum AiTrigger : byte
{
    Stagger = 0,
    Death,
    Taunt,
    PhaseChange,
    ControlDenied,
    Knockback,
    Moved,
    BlinkBreak,
    Ultimate,
}

public enum AiAttack : byte
{
    /// <summary>
    /// AiAttack and BossAttack share many names but not their values: HammerSlam is 16 here and 1
    /// in BossAttack, so a plain integer cast between them does not keep the name.
    /// </summary>
    None,
    Lunge,
    Slam,
    Spit,
    Swing,
    Leap,
    Charge,
    EmberRain,
    FlameSweep,
    ShardVolley,
    GlacialRing,
    ThunderCall,
    ArcLines,
    RiftSlam,
    ConfluxNova,
    RimLash,
    HammerSlam,
    Stomp,
    ForgeSweep,
    SlagPour,
    RivetShot,
    BellowsBlast,
    GreatForging,
    IceSpearVolley,
    ShardRing,
    FrostCreep,
    GraveSpikes,
    Shatter,
    GraveWail,
    AbsoluteWinter,
    ThunderCharge,
    DoubleBack,
    BoltLines,
    PageStorm,
    ThunderHowl,
    ChainLash,
    StormCircuit,
    AnvilToss,
    FurnaceVent,
    Blink,
    Overheat,
    RimeSpiral,
    FrostTornado,
    RimeTrace,
    PillarWeb,
    RimeWall,
    RimeStep,
    HoundBite,
    ChargedSwipe,
    Cutoff,
    Bombard,
    Mend,
    RimeStand,
    RiftHold,
    PageHold,
}

public enum BossAttack
{
    None = 0,
    HammerSlam,
    Stomp,
    ForgeSweep,
    SlagPour,
    RivetShot,
    BellowsBlast,
    GreatForging,
    IceSpearVolley,
    ShardRing,
    FrostCreep,
    GraveSpikes,
    Shatter,
    GraveWail,
    AbsoluteWinter,
    ThunderCharge,
    DoubleBack,
    BoltLines,
    PageStorm,
    ThunderHowl,
    ChainLash,
    StormCircuit,
    AnvilToss,
    FurnaceVent,
    RimeSpiral,
    FrostTornado,
    RimeTrace,
    PillarWeb,
    RimeWall,
    HoundBite,
    ChargedSwipe,
    Cutoff,
}

public enum BossPhase
{
    /// <summary>
    /// Rising is 0, the default phase.
    /// </summary>
    Rising = 0,
    One,
    Two,
    Three,
}

public enum BossShot : byte
{
    None = 0,
    Rivet,
    Spear,
    RingShard,
    SpiralLine,
}

public enum BossStaggerTrigger
{
    OverheatBackArc = 0,
    BlinkBreak,
    StackTopple,
    Momentum,
    Stand,
    Tomes,
}

/// <summary>the bot's current intent for its own player</summary>
public enum BotIntent
{
    Idle = 0,
    Follow,
    Combat,
    Service,
    Door,
    Wait,
    Blocked,
    Evade,
    Rescue,
    Shelter,
}

public enum ActionKind
{
    LearnNode = 0,
    Equip = 1,
    Buy = 2,
    Rest = 3,
    BuyRelic = 4,
    ClaimClass = 5,
    Ready = 6,
    Unready = 7,
    Abandon = 8,
    Unlearn = 9,
    SwapClass = 10,
    ToggleCooldowns = 11,
    SpawnEnemies = 12,
    ClearEnemies = 13,
    UpgradeItem = 14,
    RerollOffers = 15,
    SetItem = 16,
    SellItem = 17,
    VisitShop = 18,
    SpawnWarden = 19,
    SetPracticeFloor = 20,
    Ping = 21,
    ChooseUltimateFacet = 22,
    PickCard = 23,
    /// <summary>
    /// each ActionKind value is fixed by its number, not its place: RerollCard is 26 though listed
    /// before SetKit at 24 and ChooseUltimate at 25.
    /// </summary>
    RerollCard = 26,
    SetKit = 24,
    ChooseUltimate = 25,
}
