using System;
using System.Collections.Generic;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Conflux.Game
{
    /// <summary>
    /// The town when you are not in a dungeon — a small walled square with
    /// a spawn, the class pedestals and the rift.
    /// </summary>
    public sealed class HubData : ScriptableObject
    {
        [Serializable] public struct Wall { public Vector2 Min, Max; }

        [SerializeField] private Wall[] _walls = Array.Empty<Wall>();
        [SerializeField] private Vector2 _playerSpawn;
        [SerializeField] private Vector2[] _pedestals = Array.Empty<Vector2>();
        [SerializeField] private Vector2[] _pedestalPlinths = Array.Empty<Vector2>();
        [SerializeField] private Vector2 _rift;
        [SerializeField] private float _runGateRadius;
        [SerializeField] private bool _hasWaystone;
        [SerializeField] private Vector2 _waystone;
        [SerializeField] private float _waystoneRadius;
        [SerializeField] private bool _hasLedger;
        [SerializeField] private Vector2 _ledger;
        [SerializeField] private bool _hasFootprints;
        [SerializeField] private float _pedestalRadius;
        [SerializeField] private Wall _riftFootprint;
        [SerializeField] private Wall _waystoneFootprint;
        [SerializeField] private Wall _ledgerFootprint;
        [SerializeField] private bool _hasPracticePortal;
        [SerializeField] private Vector2 _practicePortal;
        [SerializeField] private Vector2 _practiceFacing;
        // The companion board: where it stands and its footprint, like every
        // other prop; the wardrobe follows the same shape.
        [SerializeField] private bool _hasCompanions;
        [SerializeField] private Vector2 _companions;
        [SerializeField] private Wall _companionsFootprint;
        [SerializeField] private bool _hasWardrobe;
        [SerializeField] private Vector2 _wardrobe;
        [SerializeField] private Wall _wardrobeFootprint;
        // How far the arrival point is set back from the Waystone along x.
        public const float WaystoneArrivalOffset = 1.2f;
        /// <summary>
        /// The radius stays a float in the asset; it becomes a sim scalar only as it is read out.
        /// </summary>
        public SimScalar RunGateRadius => SimScalar.FromSingle(_runGateRadius);
        public float WaystoneRadius => _waystoneRadius;
        public IReadOnlyList<Wall> Walls => _walls;

        public Vec2 PlayerSpawn => new(SimScalar.FromSingle(_playerSpawn.x), SimScalar.FromSingle(_playerSpawn.y));
        public Vec2 Portal => new(SimScalar.FromSingle(_rift.x), SimScalar.FromSingle(_rift.y));
        public bool HasWaystone => _hasWaystone;
        public bool HasPracticePortal => _hasPracticePortal;
        public Vec2 PracticePortal => new(SimScalar.FromSingle(_practicePortal.x), SimScalar.FromSingle(_practicePortal.y));
        public Vec2 PracticeFacing => new(SimScalar.FromSingle(_practiceFacing.x), SimScalar.FromSingle(_practiceFacing.y));
        public Vec2 Waystone => new(SimScalar.FromSingle(_waystone.x), SimScalar.FromSingle(_waystone.y));
        public bool HasCompanions => _hasCompanions;
        public bool HasWardrobe => _hasWardrobe;
        public Vec2 Wardrobe => new(SimScalar.FromSingle(_wardrobe.x), SimScalar.FromSingle(_wardrobe.y));
        public Vec2 Companions => new(SimScalar.FromSingle(_companions.x), SimScalar.FromSingle(_companions.y));
        public bool HasLedger => _hasLedger;
        public Vec2 Ledger => new(SimScalar.FromSingle(_ledger.x), SimScalar.FromSingle(_ledger.y));
        /// <summary>
        /// Where a run leaves you: beside the Waystone, set back along x
        /// towards the middle of the town by <see cref="WaystoneArrivalOffset"/>.
        /// </summary>
        public Vec2 WaystoneArrival => new(
            SimScalar.FromSingle(_waystone.x) + (_waystone.x < 0 ? SimScalar.FromSingle(WaystoneArrivalOffset) : -SimScalar.FromSingle(WaystoneArrivalOffset)),
            SimScalar.FromSingle(_waystone.y));

        /// <summary>
        /// Builds a fresh box array on every call, one box per wall with Min and Max carried over
        /// unchanged; an empty wall list gives a shape with no boxes.
        /// </summary>
        public RoomShape ToShape()
        {
            var boxes = new Box[_walls.Length];
            for (int i = 0; i < boxes.Length; i++)
            {
                boxes[i] = new Box(
                    new Vec2(SimScalar.FromSingle(_walls[i].Min.x), SimScalar.FromSingle(_walls[i].Min.y)),
                    new Vec2(SimScalar.FromSingle(_walls[i].Max.x), SimScalar.FromSingle(_walls[i].Max.y)));
            }
            return new RoomShape(boxes);
        }

        public HubPoints ToPoints()
        {
            var pedestals = new Vec2[_pedestals.Length];
            for (int i = 0; i < pedestals.Length; i++) pedestals[i] = new Vec2(
                SimScalar.FromSingle(_pedestals[i].x), SimScalar.FromSingle(_pedestals[i].y));
            // An absent Waystone or Ledger goes through as null, and HubPoints then gives it no
            // footprint, so PromptFor skips it.
            Vec2? waystone = _hasWaystone ? Waystone : null;
            Vec2? ledger = _hasLedger ? Ledger : null;
            // Without footprints each point keeps its default footprint;
            // a layout that sets footprints gets plinths, circles and boxes.
            if (!_hasFootprints)
            {
                return new HubPoints(pedestals, Portal, waystone, ledger,
                    companions: _hasCompanions ? Companions : null,
                    wardrobe: _hasWardrobe ? Wardrobe : null);
            }
            var plinths = new Footprint[_pedestalPlinths.Length];
            for (int i = 0; i < plinths.Length; i++) plinths[i] = Footprint.Circle(
                new Vec2(SimScalar.FromSingle(_pedestalPlinths[i].x), SimScalar.FromSingle(_pedestalPlinths[i].y)), _pedestalRadius);
            // Here a positive radius turns the rift or Waystone into a circle and the box field is
            // ignored; at zero or below, the box is used instead, even if it was left at default.
            return new HubPoints(pedestals, Portal, waystone, ledger, plinths,
                _runGateRadius > 0f ? Footprint.Circle(Portal, _runGateRadius) : BoxOf(_riftFootprint),
                _waystoneRadius > 0f ? Footprint.Circle(Waystone, _waystoneRadius) : BoxOf(_waystoneFootprint),
                BoxOf(_ledgerFootprint),
                _hasCompanions ? Companions : null, BoxOf(_companionsFootprint),
                _hasWardrobe ? Wardrobe : null, BoxOf(_wardrobeFootprint));
        }

        /// <summary>An AABB footprint from a wall rect.</summary>
        private static Footprint BoxOf(Wall w) => Footprint.Rect(new Box(
            new Vec2(SimScalar.FromSingle(w.Min.x), SimScalar.FromSingle(w.Min.y)),
            new Vec2(SimScalar.FromSingle(w.Max.x), SimScalar.FromSingle(w.Max.y))));

        public void Configure(Wall[] walls, Vector2 playerSpawn, Vector2[] pedestals, Vector2 rift,
            Vector2? waystone = null, Vector2? ledger = null,
            Vector2[] pedestalPlinths = null, float pedestalRadius = 0f,
            Wall riftFootprint = default, Wall waystoneFootprint = default, Wall ledgerFootprint = default,
            Vector2? practicePortal = null, Vector2 practiceFacing = default,
            float runGateRadius = 0f, float waystoneRadius = 0f,
            Vector2? companions = null, Wall companionsFootprint = default,
            Vector2? wardrobe = null, Wall wardrobeFootprint = default)
        { _hasCompanions = companions.HasValue; _companions = companions ?? Vector2.zero; _companionsFootprint = companionsFootprint;
          _hasWardrobe = wardrobe.HasValue; _wardrobe = wardrobe ?? Vector2.zero; _wardrobeFootprint = wardrobeFootprint;
          _waystoneRadius = waystoneRadius; _runGateRadius = runGateRadius;
            _practiceFacing = practiceFacing; _hasPracticePortal = practicePortal.HasValue; _practicePortal = practicePortal ?? Vector2.zero;
            // Passing any plinth array, even an empty one, switches the layout to footprints; only
            // null keeps the default footprints in ToPoints.
            _hasFootprints = pedestalPlinths != null; _pedestalPlinths = pedestalPlinths ?? Array.Empty<Vector2>();
            _pedestalRadius = pedestalRadius; _riftFootprint = riftFootprint; _waystoneFootprint = waystoneFootprint; _ledgerFootprint = ledgerFootprint;
            _hasLedger = ledger.HasValue; _ledger = ledger ?? Vector2.zero;
            _walls = walls ?? Array.Empty<Wall>(); _playerSpawn = playerSpawn;
            _pedestals = pedestals ?? Array.Empty<Vector2>(); _rift = rift;
            _hasWaystone = waystone.HasValue; _waystone = waystone ?? Vector2.zero;
        }
    }

    /// <summary>What the interact key will do from where the player stands.</summary>
    public readonly struct HubPrompt
    {
        public readonly HubPromptKind Kind;
        public readonly ClassId Class;
        public readonly Vec2 Point;

        public HubPrompt(HubPromptKind kind, ClassId cls, Vec2 point = default)
        {
            Kind = kind;
            Class = cls;
            Point = point;
        }

        /// <summary>
        /// Kind None with a default class and point; callers should check Kind, not Point.
        /// </summary>
        public static HubPrompt None => new(HubPromptKind.None, default);
    }

    /// <summary>The hub's gatherables, sim-space: pedestals, the rift,
    /// the optional Waystone, Ledger, companion board and wardrobe, each with
    /// its physical <see cref="Footprint"/>. Where the layout gives none, a
    /// point's footprint defaults to <c>Footprint.At</c> of that point.</summary>
    public readonly struct HubPoints
    {
        public readonly IReadOnlyList<Vec2> Pedestals;
        public readonly Vec2 Rift;
        public readonly Vec2? Waystone;
        public readonly Vec2? Ledger;
        public readonly IReadOnlyList<Footprint> PedestalFootprints;
        public readonly Footprint RiftFootprint;
        public readonly Footprint? WaystoneFootprint;
        public readonly Footprint? LedgerFootprint;
        /// <summary>The companion board — null where a town has none.</summary>
        public readonly Vec2? Companions;
        public readonly Footprint? CompanionsFootprint;
        /// <summary>The wardrobe: present only when the town has one.</summary>
        public readonly Vec2? Wardrobe;
        public readonly Footprint? WardrobeFootprint;

        public HubPoints(IReadOnlyList<Vec2> pedestals, Vec2 rift, Vec2? waystone = null, Vec2? ledger = null,
            IReadOnlyList<Footprint> pedestalFootprints = null, Footprint? riftFootprint = null, Footprint? waystoneFootprint = null, Footprint? ledgerFootprint = null,
            Vec2? companions = null, Footprint? companionsFootprint = null,
            Vec2? wardrobe = null, Footprint? wardrobeFootprint = null)
        {
            Pedestals = pedestals ?? Array.Empty<Vec2>();
            Rift = rift;
            Waystone = waystone;
            Ledger = ledger;
            Companions = companions;
            CompanionsFootprint = companions.HasValue
                ? companionsFootprint ?? Footprint.At(companions.Value) : null;
            Wardrobe = wardrobe;
            WardrobeFootprint = wardrobe.HasValue
                ? wardrobeFootprint ?? Footprint.At(wardrobe.Value) : null;
            var feet = new Footprint[Pedestals.Count];
            for (int i = 0; i < feet.Length; i++)
            {
                // A plinth list shorter than the pedestals leaves the extra pedestals on
                // Footprint.At, and extra plinths beyond the pedestal count are ignored. With
                // three pedestals and two plinths, the third pedestal falls back to its point.
                feet[i] = pedestalFootprints != null && i < pedestalFootprints.Count
                    ? pedestalFootprints[i] : Footprint.At(Pedestals[i]);
            }
            PedestalFootprints = feet;
            RiftFootprint = riftFootprint ?? Footprint.At(rift);
            WaystoneFootprint = waystone.HasValue ? waystoneFootprint ?? Footprint.At(waystone.Value) : null;
            LedgerFootprint = ledger.HasValue ? ledgerFootprint ?? Footprint.At(ledger.Value) : null;
        }

        /// <summary>Which gatherable the player is at: the nearest of them
        /// within the player's reach (<see cref="Interactables.InteractRange"/>).
        /// When two tie, the one considered later wins: the wardrobe, then the
        /// companion board, the Ledger, the Waystone, the rift and a pedestal.</summary>
        public static HubPrompt PromptFor(Vec2 player, in HubPoints points)
        {
            var best = HubPrompt.None;
            var bestDistance = Interactables.InteractRange;

            // A round rift or Waystone only counts from inside its glyph circle.
            void Consider(HubPromptKind kind, ClassId cls, Vec2 point, Footprint footprint)
            {
                // Only the rift and Waystone get the circle gate, and only when their footprint is
                // round with a positive radius; a box footprint or zero radius falls through to
                // plain reach. Being outside the circle drops the candidate even if its edge is
                // within reach.
                if ((kind == HubPromptKind.Rift || kind == HubPromptKind.Waystone) && footprint.Round && footprint.Radius > 0f)
                {
                    var glyph = SimScalar.FromSingle(footprint.Radius);
                    if ((player - footprint.Centre).LengthSquared > glyph * glyph) return;
                }
                var distance = footprint.DistanceTo(player);
                // Ties pass because the test is strict greater-than, so a later candidate at equal
                // distance replaces an earlier one; that gives the order in the summary above.
                // Starting bestDistance at InteractRange means nothing beyond reach is ever
                // picked.
                if (distance > bestDistance) return;
                bestDistance = distance;
                best = new HubPrompt(kind, cls, point);
            }

            for (int i = 0; i < points.Pedestals.Count; i++)
            {
                // The pedestal index doubles as the class id, so the order of the pedestal array
                // must match the ClassId numbering.
                Consider(HubPromptKind.Pedestal, (ClassId)i, points.Pedestals[i], points.PedestalFootprints[i]);
            }
            Consider(HubPromptKind.Rift, default, points.Rift, points.RiftFootprint);
            if (points.Waystone is { } waystone) Consider(HubPromptKind.Waystone, default, waystone, points.WaystoneFootprint.Value);
            if (points.Ledger is { } ledger) Consider(HubPromptKind.Ledger, default, ledger, points.LedgerFootprint.Value);
            if (points.Companions is { } board) Consider(HubPromptKind.Companions, default, board, points.CompanionsFootprint.Value);
            if (points.Wardrobe is { } wardrobe) Consider(HubPromptKind.Wardrobe, default, wardrobe, points.WardrobeFootprint.Value);
            return best;
        }
    }

    /// <summary>
    /// What the interact key does in a dungeon room: the prompt text and
    /// the service in reach.
    /// </summary>
    public static class Interactables
    {
        /// <summary>The player's reach, <c>Tuning.InteractRange</c> units.</summary>
        public static readonly float InteractRange = (float)Tuning.InteractRange;

        public static string Prompt(string label) => $"[{KeyNames.Interact}] {label}";

        public static string RestPrompt(PlayerState player, bool rested)
        {
            // Null means no rest prompt at all: the player has already rested, is missing or is
            // dead. The label only changes on whether health is below max.
            if (rested || player == null || !player.Alive) return null;
            return Prompt(player.Health < player.MaxHealth ? "Rest · Heal to full" : "Rest · Ready up");
        }
        // The rest altar heals and the shop prop opens the counter; every
        // other room offers nothing.
        public static Service ServiceOf(RoomType type) => type switch
        {
            RoomType.Rest => Service.Rest,
            RoomType.Shop => Service.Shop,
            _ => Service.None
        };

        /// <summary>The service in reach — nothing, mid-fight or away from the
        /// prop. <paramref name="prop"/> is its footprint, and the player must
        /// be within its reach.</summary>
        public static Service PromptFor(RoomType type, bool runOver, bool cleared, Vec2 player, Footprint prop)
        {
            // A finished run or an uncleared room offers nothing, whatever the room type.
            if (runOver || !cleared) return Service.None;
            var service = ServiceOf(type);
            // Reach is only tested for rooms that have a service, so other rooms never use the
            // prop footprint.
            return service != Service.None && prop.InReach(player) ? service : Service.None;
        }
    }

    /// <summary>
    /// The names of the bound keys, as the player reads them. They are read
    /// from the input map so prompts follow a rebind.
    /// </summary>
    public static class KeyNames
    {
        public const string DefaultInteract = "F";
        public const string DefaultDash = "SPACE";
        public const string DefaultUltimate = "R";

        public static string Interact { get; private set; } = DefaultInteract;
        public static string Dash { get; private set; } = DefaultDash;
        public static string Ultimate { get; private set; } = DefaultUltimate;
        /// <summary>The inspect key's name, ALT until the map says otherwise.</summary>
        public static string Inspect { get; private set; } = "ALT";
        /// <summary>The action names of the four ability slots.</summary>
        public static readonly string[] SlotActions =
        {
            "Primary", "Secondary", "SlotQ", "SlotE"
        };

        // The defaults, drawn when the map or its action is absent.
        private static readonly string[] SlotDefaults = { "LMB", "RMB", "Q", "E" };
        /// <summary>
        /// Slots starts as a copy of SlotDefaults and is overwritten in place by Refresh. It must
        /// stay a separate array so Reset can copy the defaults back.
        /// </summary>
        private static readonly string[] Slots = { "LMB", "RMB", "Q", "E" };

        /// <summary>
        /// The slot index is not bounds-checked; valid slots are 0 to 3, matching SlotActions.
        /// </summary>
        public static string Slot(int slot) => Slots[slot];

        /// <summary>Re-read the key names from <paramref name="map"/>.</summary>
        public static void Refresh(InputActionMap map)
        {
            Interact = Read(map, "Interact", DefaultInteract);
            Dash = Read(map, "Dash", DefaultDash);
            Ultimate = Read(map, "Ultimate", DefaultUltimate);
            Inspect = Read(map, "Inspect", "ALT");
            // SlotActions, SlotDefaults and Slots are walked by the same index, so all three must
            // stay the same length and order.
            for (int i = 0; i < Slots.Length; i++) Slots[i] = Read(map, SlotActions[i], SlotDefaults[i]);
        }

        /// <summary>Shorter labels where they cost space on a hint.</summary>
        public static string Short(string shown) => shown switch
        {
            "Left Button" => "LMB",
            "Right Button" => "RMB",
            "Middle Button" => "MMB",
            _ => shown.ToUpperInvariant()
        };

        private static string Read(InputActionMap map, string action, string fallback)
        {
            // A null map, a missing action or an empty display string all fall back to the
            // default. Only binding 0 is read, so a second binding on the same action never shows.
            var bound = map?.FindAction(action, false)?.GetBindingDisplayString(0);
            return string.IsNullOrEmpty(bound) ? fallback : Short(bound);
        }

        // Back to the defaults at startup, before any scene loads.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        public static void Reset()
        {
            Interact = DefaultInteract; Dash = DefaultDash; Ultimate = DefaultUltimate; Inspect = "ALT";
            for (int i = 0; i < Slots.Length; i++) Slots[i] = SlotDefaults[i];
        }
    }
}
