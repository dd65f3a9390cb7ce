using System;
using System.Collections.Generic;
using System.Linq;

namespace Conflux.Sim
{
    /// <summary>
    /// One player's run-scope state: what they hold, how far they have come, the build
    /// they own, and their score. It persists across rounds.
    /// </summary>
    public sealed class RunPlayer
    {
        public int PlayerId;
        public ClassId Class;
        /// <summary>The chosen ultimate facet.</summary>
        public int UltimateFacet;
        public int PracticeUltimateFacetTier;
        public int Xp;
        /// <summary>The player's level: 1 until their XP meets the level curve.</summary>
        public int Level = 1;
        public int Points;
        public int Gold;
        public int HeartsBought;
        public int FortifyPercent;
        public bool Away;
        /// <summary>Hold charge carried across round boundaries.</summary>
        public SimScalar HeldCharge;

        /// <summary>Health held over between rounds.</summary>
        public SimScalar HeldHealth;

        public bool Rested;
        public RestChoice RestedWith;
        public bool ShopVisited;    // visited a shop this floor
        public int Rerolls;
        public int LastBreathLeft;

        public const int KitPositions = 4;
        /// <summary>
        /// Each ability is indexed by kit position, 0..KitPositions-1.
        /// </summary>
        public readonly AbilityId[] HeldSlots = new AbilityId[KitPositions];
        public int WardRefillTick;

        /// <summary>The reviving player, the revive's progress, and the tick immunity ends.</summary>
        public int ReviverId;
        public int ReviveTicks;
        public int ImmuneEndTick;
        /// <summary>
        /// -1 means no vote, matching RunState.VotedDoor.
        /// </summary>
        public int Vote = -1;

        /// <summary>The spellbook grown by ultimate rewards.</summary>
        public readonly List<AbilityId> Spellbook = new List<AbilityId>();
        /// <summary>Tree nodes the player owns, as ids.</summary>
        public readonly List<int> Learned = new List<int>();

        /// <summary>The player's equipped relics and their tiers.</summary>
        public readonly RelicId[] Equipped = new RelicId[4];
        /// <summary>
        /// Parallel to Equipped: Tiers[i] and RingEnteredTick[i] belong to the relic in
        /// Equipped[i].
        /// </summary>
        public readonly int[] Tiers = new int[4];
        public readonly int[] RingEnteredTick = new int[4];

        public readonly FacetId[] Facets = new FacetId[8];
        /// <summary>
        /// Parallel to Facets by index.
        /// </summary>
        public readonly int[] FacetTiers = new int[8];
        public readonly List<int> OverflowLevels = new List<int>();
        /// <summary>The cards in the player's hand.</summary>
        public readonly Card[] Hand = new Card[3];
        public int PendingCards;
        public int HandLevel;
        public bool HandRerolled;
        public int MightStacks;
        public int UltimateRewards;
        public int BasicCasts;
        public int FireballsCast;
        public AbilityId Ultimate;

        /// <summary>The tier of an equipped relic, or 0 when it is not equipped.</summary>
        public int TierOf(RelicId item)
        {
            for (int i = 0; i < Equipped.Length; i++)
                if (Equipped[i] == item && item != RelicId.None) return Tiers[i];
            return 0;
        }

        /// <summary>
        /// The reroll flag is ORed into bit 0, so the key only stays distinct while HandLevel keeps
        /// bit 0 clear.
        /// </summary>
        public int HandKey() => HandLevel | (HandRerolled ? 1 : 0);

        public readonly List<RelicId> RelicOffers = new List<RelicId>();
        public readonly List<RelicId> OfferedRelics = new List<RelicId>();
        public StatSheet Sheet { get; internal set; } = StatSheet.Neutral;
    }

    public sealed class RunStats
    {
        public int ElitesKilled;
        public SimScalar DamageDealt;
        /// <summary>Kill counts, one per enemy kind.</summary>
        public readonly int[] Kills = new int[17];

        /// <summary>Reaction counts by state, dense in declaration order.</summary>
        public readonly int[] Reactions = new int[Enum.GetValues(typeof(ReactedState)).Length];
        public int GoldEarned;
    }

    /// <summary>An enemy's committed attack shape, with the striker's kind, element,
    /// origin and direction.</summary>
    public readonly struct EnemyStrike
    {
        public readonly EnemyKind Kind;
        public readonly Element Element;
        public readonly Capsule Shape;
        public readonly Vec2 Origin;
        public readonly Vec2 Direction;

        /// <summary>The striker's own body radius.</summary>
        public readonly SimScalar BodyRadius;
        public EnemyStrike(EnemyState enemy, int tick)
            : this(enemy.Kind, enemy.ElementalAffinity, EnemyAttacks.Shape(enemy, tick),
                   enemy.AttackOrigin, enemy.AttackDirection.LengthSquared > SimScalar.Zero
                       ? enemy.AttackDirection : enemy.Facing, enemy.Radius)
        {
        }
        public EnemyStrike(EnemyKind kind, Element element, Capsule shape,
                           Vec2 origin, Vec2 direction, SimScalar bodyRadius)
        {
            Kind = kind;
            Element = element;
            Shape = shape;
            Origin = origin;
            Direction = direction;
            BodyRadius = bodyRadius;
        }
    }

    /// <summary>
    /// One event of a room's tick, with the context its consumers need.
    /// </summary>
    public readonly struct RoomOutcome
    {
        public readonly int Tick;
        public readonly SimEvent Event;
        public readonly SimScalar Radius;
        public readonly EffigyState? RetiredEffigy;

        /// <summary>The striker's attack, when the event came from one.</summary>
        public readonly EnemyStrike? Strike;
        /// <summary>
        /// This outcome is itself the room's boss-clear exit seal.
        /// </summary>
        public readonly bool DoorsLocked;
        public RoomOutcome(int tick, in SimEvent value, SimScalar radius = default,
                           EffigyState? retiredEffigy = null, EnemyStrike? strike = null, bool doorsLocked = false)
        {
            Tick = tick;
            Event = value;
            Radius = radius;
            RetiredEffigy = retiredEffigy;
            Strike = strike;
            DoorsLocked = doorsLocked;
        }

        /// <summary>Whether an event type is carried as a room outcome.</summary>
        public static bool Includes(SimEventType type)
        {
            switch (type)
            {
                case SimEventType.EnemyDied:
                case SimEventType.TelegraphCancelled:
                case SimEventType.EnemyAttacked:
                case SimEventType.HostileEnded:
                case SimEventType.DoorsOpened:
                case SimEventType.HazardStruck:
                case SimEventType.HazardEnded:
                case SimEventType.SplitPending:
                case SimEventType.SplitBurst:
                case SimEventType.DoorsUnlocked:
                case SimEventType.EffigySummoned:
                case SimEventType.EffigyHit:
                case SimEventType.EffigyEnded:
                case SimEventType.WardenPhaseChanged:
                case SimEventType.WardenStaggered:
                case SimEventType.WardenRising:
                case SimEventType.BossPhaseChanged:
                case SimEventType.BossRising:
                case SimEventType.BossSank:
                case SimEventType.BossBlinked:
                case SimEventType.BossCharged:
                case SimEventType.BossStackToppled:
                case SimEventType.BossWindowTick:
                case SimEventType.BossRiftClosing:
                case SimEventType.BossExhaustBurst:
                case SimEventType.LichMoment:
                case SimEventType.BossPursuitZap:
                case SimEventType.BossStormWallImpact:
                case SimEventType.EnemyDeliveryArrived:
                case SimEventType.HeatShockPulse:
                case SimEventType.LightningRodStrike:
                case SimEventType.StormlineStrike:
                case SimEventType.HoundZoneMoment: return true;
                default: return false;
            }
        }
    }
}
