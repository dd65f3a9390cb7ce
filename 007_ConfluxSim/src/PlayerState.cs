namespace Conflux.Sim;

/// <summary>One player in the simulation.</summary>
/// <remarks>Holds what the simulation keeps between ticks and reads nothing outside it, so
/// the same state drives a solo run, a local couch run, and a hosted one.</remarks>
public sealed class PlayerState
{
    /// <summary>Ability slots per character.</summary>
    public const int SlotCount = 4;

    public int Id;
    public Vec2 Position;
    /// <summary>
    /// Facing starts as the unit vector along positive Y, so an untouched character has a usable
    /// direction.
    /// </summary>
    public Vec2 Facing = new(SimScalar.Zero, SimScalar.One);
    /// <summary>Where this character is aiming, in world space.</summary>
    public Vec2 AimPoint;
    public SimScalar Health = Tuning.PlayerHealth;
    public SimScalar MaxHealth = Tuning.PlayerHealth;

    /// <summary>Remaining dodge charges; refills on a timer.</summary>
    public int DashCharges = 2;
    public int DashRechargeTicks;
    public int DashEndTick;
    public int InvulnerableEndTick;

    /// <summary>The enemy source a dash went through.</summary>
    public byte DodgedSourceKey;

    /// <summary>Set the tick we dash, cleared when the movement resolves.</summary>
    public bool DashDodged;

    /// <summary>Which way the current dash points, latched when the dash starts.</summary>
    public Vec2 DashDirection;

    /// <summary>
    /// Indexed by slot 0 to 3; both arrays keep SlotCount entries and are never resized.
    /// </summary>
    public readonly AbilityId[] Slots = new AbilityId[SlotCount];
    /// <summary>
    /// The tick at which each slot may be used again, one entry per slot.
    /// </summary>
    public readonly int[] CooldownReadyTick = new int[SlotCount];

    /// <summary>
    /// Zero means no channel; RecastRules reads it with ChannelSlot to find the slot's live beam.
    /// </summary>
    public int ChannelEffectId;
    public int ChannelSlot;

    public SimScalar UltimateCooldown;

    public int TempestEndTick;
    public int TempestNextTick;
    public int TempestTargetId;
    public int TempestStreak;
    public int EchoTick;
    public int EchoLeft;
    public SimScalar Ward;
    /// <summary>
    /// Multipliers that start at one, so an unrallied player is unchanged.
    /// </summary>
    public SimScalar RallySpeed = SimScalar.One;
    public SimScalar RallyDamage = SimScalar.One;

    /// <summary>Health taken but not yet paid back, and the ticks of Regain left.</summary>
    public SimScalar RegainPool;

    public int RegainTicksLeft;
    public int RallyEndTick;
    public int FrostwindCooldownRemainders;

    public int UnyieldingEndTick;

    public int FrostShellReadyTick;

    public int VeilRefundReadyTick;

    /// <summary>Until this tick, the character cannot move.</summary>
    public int RootedUntilTick;

    public bool Ready;
    /// <summary>Where the current dash comes from; resolution moves Position to the target.</summary>
    public Vec2 DashStart;
    public bool EmberPending;

    /// <summary>Inherited momentum, added on top of moving this tick. Decays back to zero.</summary>
    public Vec2 PushVelocity;

    /// <summary>Movement-only handoff: the velocity that produced this tick's admitted
    /// displacement, written here by CharacterMovement and consumed by the redirect phase.</summary>
    internal Vec2 MoveVelocity;

    public int ChillEndTick;
    public int ShockedEndTick;
    public int BlindEndTick;
    public int BrittleEndTick;
    /// <summary>End of Volatile; while it runs, <see cref="VolatileDamage"/> applies.</summary>
    public int VolatileEndTick;
    public SimScalar VolatileDamage;
    /// <summary>Burn waiting to be ticked off, drawn down over the dwell.</summary>
    public SimScalar BurnStored;
    public int BurnTicksLeft;
    public int BurnNextTick;

    /// <summary>Buttons held last tick, to find the edge.</summary>
    public Buttons PreviousHeld;
    /// <summary>Buttons that must be released before their next press counts.</summary>
    public Buttons ResetWaitsForPress;

    /// <summary>
    /// A player at exactly zero health counts as dead.
    /// </summary>
    public bool Alive => Health > SimScalar.Zero;
    public bool IsBurning => BurnTicksLeft > 0;
    public bool IsBlind(int tick) => tick < BlindEndTick;
    public bool IsBrittle(int tick) => tick < BrittleEndTick;
    /// <summary>
    /// A zero end tick means never applied, so tick zero alone cannot make the player Volatile.
    /// </summary>
    public bool IsVolatile(int tick) => VolatileEndTick != 0 && tick < VolatileEndTick;

    /// <summary>The held bit this slot's button raises.</summary>
    public static Buttons ButtonFor(int slot) => (Buttons)(1 << slot);

    /// <summary>The class the hub remembers; <see cref="NoClass"/> until one is picked.</summary>
    public int HubClass = NoClass;

    /// <summary>No class picked.</summary>
    public const int NoClass = -1;
}
