using System;
using System.Collections.Generic;

namespace Conflux.Sim
{
    /// <summary>The run's round: the room being played, its door offers, the votes walking them.</summary>
    public sealed class RunState
    {
        /// <summary>
        /// Cached zones, rebuilt when the arena object or the offer count changes.
        /// </summary>
        private Box[]? _doorZones;
        private RoomPoints? _doorZonesArena;

        public RoomSpec Current { get; internal set; } = new RoomSpec(RoomReward.None);
        public readonly List<RoomSpec> Offer = new List<RoomSpec>();

        /// <summary>
        /// The door every player's vote has chosen — -1 while none is chosen.
        /// </summary>
        public int VotedDoor { get; internal set; } = -1;
        /// <summary>1-based floor number.</summary>
        public int Floor { get; internal set; } = 1;
        /// <summary>1-based count of rooms delivered on this floor.</summary>
        public int Room { get; internal set; } = 1;
        /// <summary>The run's roster.</summary>
        public readonly List<RunPlayer> Players = new List<RunPlayer>();
        public readonly RunStats Stats = new RunStats();

        internal RunState(RoomPoints arena, SkillTree tree)
        {
            Arena = arena;
            Tree = tree;
        }

        /// <summary>
        /// A tree walk with no fight behind it. There is no Arena, so `Generated` stays false.
        /// </summary>
        public static RunState Preview(SkillTree tree, int playerId, ClassId cls)
        {
            if (tree is null) throw new ArgumentNullException(nameof(tree));
            // A preview has no arena; code that touches Arena must not run on a preview.
            var run = new RunState(null!, tree);
            // The preview player gets one point per tree node, enough to learn any node.
            var player = new RunPlayer { PlayerId = playerId, Class = cls, Ultimate = AbilityId.None, Points = tree.Nodes.Count };
            player.Learned.Add(tree.StartFor(cls));    // the walk starts from the class's own start node
            player.Sheet = Builds.Compose(tree, player);   // the walk's live total
            run.Players.Add(player);
            return run;
        }

        /// <summary>The round's arena — the shared battlefield every player in the round walks.</summary>
        public RoomPoints Arena { get; internal set; }
        public bool Generated { get; internal set; }

        /// <summary>The practice drill being run, or null outside one.</summary>
        public PracticeState? Practice { get; internal set; }
        /// <summary>The run's own seed (internal only).</summary>
        public int RunSeed { get; internal set; }
        /// <summary>The room's generated layout.</summary>
        public RoomLayout Layout { get; internal set; }
        public int LayoutSeed { get; internal set; }
        /// <summary>Bot actor ids (bit actorId-1).</summary>
        internal int BotActors { get; set; }

        public void SetBotActor(int actorId)
        {
            if (actorId < 1 || actorId > 4) throw new ArgumentOutOfRangeException(nameof(actorId));
            BotActors |= (1 << (actorId - 1));
        }
        /// <summary>
        /// Ids outside 1..4 are never bots and don't throw, unlike in SetBotActor.
        /// </summary>
        public bool IsBot(int actorId) => actorId >= 1 && actorId <= 4 && (BotActors & (1 << (actorId - 1))) != 0;

        /// <summary>The tick the door countdown resolves at.</summary>
        public int DoorCountdownEndTick { get; internal set; }
        /// <summary>Boss-only exit seal.</summary>
        public bool DoorsLocked { get; internal set; }

        /// <summary>The boss's remaining restoration ticks (0 = not restoring).</summary>
        public int BossHealTick { get; internal set; }

        public Vec2 ServicePoint
        {
            get
            {
                var layout = Layout;
                // The local null check guards Layout being replaced between the reads.
                return layout == null || !layout.HasService ? Arena.RewardPoint : Layout.ServicePoint;
            }
        }

        /// <summary>
        /// A generated shop or rest room without a layout service gets a footprint around
        /// its service point once the room is cleared; otherwise there is no box.
        /// </summary>
        public Box? PostClearServiceBox
        {
            get
            {
                if (!Generated || Practice != null || Layout == null || Layout.HasService
                    || Phase != RoomPhase.Cleared) return null;
                if (Type == RoomType.Shop)
                    return Box.FromCentre(ServicePoint, new Vec2(Tuning.StallWidth, Tuning.StallDepth));
                if (Type == RoomType.Rest)
                    return Box.FromCentre(ServicePoint, new Vec2(Tuning.CampfireWidth, Tuning.CampfireDepth));
                return null;
            }
        }

        /// <summary>
        /// The bounds the presentation and every service intent use: the layout's service box
        /// when it has one, else the post-clear box.
        /// </summary>
        public Box? ServiceBounds
        {
            get
            {
                var layout = Layout;
                return layout == null || !layout.HasService ? PostClearServiceBox : Layout.ServiceBox;
            }
        }

        /// <summary>
        /// The ONE service range rule, shared by every reach gate: distance to the present
        /// bounds, or, without bounds, distance to the service point less half a unit.
        /// </summary>
        public bool InServiceReach(Vec2 p)
        {
            if (ServiceBounds is Box b) return Geometry.DistanceToBox(b, p) <= Tuning.InteractRange;
            // Raw 1 << 31 is half a unit in SimScalar's fixed point (range is measured from a
            // point, not an edge), so the point gets half a unit of slack.
            return Vec2.Distance(p, ServicePoint) - SimScalar.Half <= Tuning.InteractRange;
        }

        /// <summary>The current room's XP and gold.</summary>
        public int RoomXp { get; internal set; }
        public int RoomGold { get; internal set; }

        /// <summary>
        /// The room's frosted ground cells (internal only); null when there are none.
        /// </summary>
        public IReadOnlyList<bool>? Frost { get; internal set; }
        /// <summary>The frosted cells' count.</summary>
        public int FrostCells { get; internal set; }
        public bool Finale => Room == 6;
        /// <summary>
        /// Without generation, every sixth room is a boss room; a generated run asks RoomGen for
        /// the floor.
        /// </summary>
        public bool BossRoom => Finale ? !Generated || RoomGen.BossFor(RunSeed, Floor).HasValue : false;

        /// <summary>
        /// The room's encounter, folded over its seed. An ungenerated run uses its floor.
        /// </summary>
        public int Encounter => Generated ? RoomGen.Encounter(RunSeed, Floor) : Floor;

        /// <summary>
        /// The arena door slot an offered door opens.
        /// </summary>
        public int DoorSlotOf(int door)
        {
            // With fewer than three arena doors, the offer index is used as the slot directly.
            if (Arena == null || Arena.Doors.Count < 3) return door;    // no plan door: the identity door
            return SlotFor(door, Offer.Count);
        }

        public static int SlotFor(int door, int offers)
        {
            // A single offer always uses the centre door, and two offers use the outer doors 0 and
            // 2.
            if (offers == 1) return 1;               // the room card, ahead
            if (offers >= 3) return door;            // the shipped threes
            return door == 0 ? 0 : 2;                // a two carries survivors left 0 / right 2
        }

        /// <summary>Door zones in OFFER order.</summary>
        public IReadOnlyList<Box> DoorZones
        {
            get
            {
                // Only the arena's reference identity is checked, so a changed offer with the same
                // count keeps its old zones.
                if (_doorZones == null || !ReferenceEquals(_doorZonesArena, Arena) || _doorZones.Length != Offer.Count)
                {
                    var zones = new Box[Offer.Count];
                    for (int i = 0; i < zones.Length; i++) zones[i] = Arena.Doors[DoorSlotOf(i)].Zone;
                    _doorZones = zones;
                    _doorZonesArena = Arena;
                }
                return _doorZones;
            }
        }

        public SkillTree Tree { get; }

        /// <summary>
        /// A shop or rest reward fixes the type; otherwise the room index decides, except during
        /// practice.
        /// </summary>
        public RoomType Type => Current.Reward switch
        {
            RoomReward.Shop => RoomType.Shop,
            RoomReward.Rest => RoomType.Rest,
            // A practice drill is always a combat room.
            _ => Practice != null ? RoomType.Combat : Tuning.ServiceAfter(Room),
        };
        public RoomPhase Phase { get; internal set; }
        public bool Over { get; internal set; }

        /// <summary>The tick the run started and the tick it ended (internal only).</summary>
        public int StartTick { get; internal set; }
        public int EndTick { get; internal set; }
        /// <summary>
        /// The floor's unbanked gold (internal only).
        /// </summary>
        public int PartyGoldCarry { get; internal set; }

        /// <summary>Kills in the momentum window and the tick of the last one.</summary>
        public int MomentumKills { get; internal set; }
        public int MomentumLastKillTick { get; internal set; }

        /// <summary>Ordinary combat's total recovery multiplier (internal only).</summary>
        public int MomentumRecovery { get; internal set; }

        /// <summary>
        /// Once the run is over, the end tick freezes the count.
        /// </summary>
        public int SurvivedTicks(int tick) => (Over ? EndTick : tick) - StartTick;

        public RunPlayer? For(int playerId)
        {
            foreach (var p in Players)
                if (p.PlayerId == playerId) return p;
            return null;
        }

        /// <summary>
        /// The roster scaling anchor: the practice floor when drilling, else the run floor.
        /// Scaled spawners READ this and nothing else — adding a scaled spawner cannot forget
        /// the rehearsal branch.
        /// </summary>
        public int ScalingFloor => Practice?.Floor ?? Floor;

        /// <summary>
        /// Floor difficulty: <c>Tuning.FloorScale</c> compounded once per floor above the first.
        /// </summary>
        public static SimScalar FloorMultiplier(int floor)
        {
            SimScalar multiplier = SimScalar.One;
            // The multiplier is One on floor 1, FloorScale on floor 2 and FloorScale squared on
            // floor 3; floors <= 1 give One.
            for (int f = 1; f < floor; f++) multiplier *= Tuning.FloorScale;
            return multiplier;
        }
        public static SimScalar BossFloorMultiplier(int floor) => FloorMultiplier(floor);

        /// <summary>
        /// The level curve — 100 base plus the squared level-minus-one offset divided by 32.
        /// </summary>
        public static int XpToNext(int level) => 100 + (level - 1) * (level - 1) / 32;

        public static int UltimateChargeFor(EnemyKind kind)
        {
            // Tiered flat charge: five per point of price, two for a priceless enemy.
            int price = EnemyCatalog.Get(kind).Price;
            if (price <= 0) return 2;
            // A price-3 enemy gives 15 charge.
            return 5 * price;
        }
    }
}
