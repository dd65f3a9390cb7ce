using System;
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace Conflux.Presentation
{
    /// <summary>
    /// Builds the room of the runner's current layout out of its theme's kit: the backdrop and
    /// foundation, the floor, the walls with their torches, the doors with their portals, braziers
    /// and gates, the dressed obstacle stamps and props, and the room's lighting and atmosphere.
    /// A new layout rebuilds it; pieces go back to a pool and are reused.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RoomView : MonoBehaviour
    {
        /// <summary>The door slots a room may open (DoorView shows three).</summary>
        public const int DoorSlots = 3;

        /// <summary>A torch stands on every fourth wall cell, starting at the third.</summary>
        private const int TorchSpacing = 4;

        /// <summary>How many cluster lights the room may light.</summary>
        private const int ClusterBudget = 4;

        /// <summary>The portal child DoorView looks for under each anchor.</summary>
        private const string PortalName = "Rift Portal";

        private const float BrazierSpread = 0.8f;
        private const float BrazierInset = 0.4f;

        [SerializeField] private SimRunner _runner;
        /// <summary>One kit per theme; the first kit whose theme matches is used.</summary>
        [SerializeField] private ThemeKit[] _kits = Array.Empty<ThemeKit>();
        [SerializeField] private ThemeKit _practiceTheme;

        private static RoomView _current;

        private RoomPieces _pieces;
        private Transform _piecesRoot;
        private RoomBackdrop _backdrop;
        private RoomKeyLighting _keyLighting;
        private RoomClusterLighting _clusterLighting;
        private RoomAmbience _ambience;
        private RoomFloorTreatments _floorTreatments;
        private RoomFloorMaterials _floorMaterials;

        private readonly Door[] _doors = new Door[DoorSlots];
        private Door _entry;
        private readonly List<Transform> _pillars = new List<Transform>();
        private readonly List<Vector3> _torches = new List<Vector3>();
        private readonly List<Vector4> _anchors = new List<Vector4>();

        public ThemeKit Kit { get; private set; }
        public RoomLayout Layout { get; private set; }

        /// <summary>True once the current layout's room stands.</summary>
        public bool Built { get; private set; }

        /// <summary>The kit the practice courtyard dresses its floor in.</summary>
        public ThemeKit PracticeTheme => _practiceTheme;

        /// <summary>How far below the floor the lava sits under a grate's rim; the shared lip
        /// depth when the kit authors no grate.</summary>
        public float GrateLip => Kit != null && Kit.Grate.IsSet ? Kit.Grate.Bottom : -HazardLook.GrateLipDepth;

        /// <summary>The pillars of the room's obstacle stamps, as built.</summary>
        public IReadOnlyList<Transform> GravePillarPieces => _pillars;

        /// <summary>The room view in the scene, or null.</summary>
        public static RoomView Find() => _current != null ? _current : _current = FindAnyObjectByType<RoomView>();

        /// <summary>The anchor of door slot <paramref name="slot"/>, or null when the room has no such door.</summary>
        public Transform DoorAnchor(int slot)
            => Built && slot >= 0 && slot < DoorSlots && _doors[slot] != null && _doors[slot].Used
                ? _doors[slot].Anchor : null;

        /// <summary>
        /// One of a door's two braziers (<paramref name="side"/> 0 or 1); slot -1 names the
        /// entry's. Null when that door has none.
        /// </summary>
        public Transform DoorBrazier(int slot, int side)
        {
            if (!Built || side < 0 || side > 1) return null;
            Door door = slot == -1 ? _entry : slot >= 0 && slot < DoorSlots ? _doors[slot] : null;
            return door != null && door.Used ? door.Braziers[side] : null;
        }

        /// <summary>
        /// Drops every gate by how open the doors stand, 0 shut to 1 open; a shutting gate rises
        /// with the closing motion instead.
        /// </summary>
        public void ShowGates(float open, bool shutting)
        {
            foreach (Door door in _doors)
            {
                if (door == null || door.Gate == null) continue;
                bool show = door.Used && Built;
                if (door.Gate.gameObject.activeSelf != show) door.Gate.gameObject.SetActive(show);
                if (!show) continue;
                float drop = shutting ? DoorGate.ShutOffset(open, door.GateHeight)
                    : DoorGate.Offset(open, door.GateHeight);
                door.Gate.localPosition = new Vector3(0f, drop, -DoorGate.Inset);
            }
        }

        private void Awake()
        {
            _piecesRoot = new GameObject("Room pieces").transform;
            _piecesRoot.SetParent(transform, false);
            _pieces = new RoomPieces(_piecesRoot);
            _backdrop = Helper<RoomBackdrop>();
            _keyLighting = Helper<RoomKeyLighting>();
            _clusterLighting = Helper<RoomClusterLighting>();
            _ambience = Helper<RoomAmbience>();
            _floorTreatments = Helper<RoomFloorTreatments>();
            _floorMaterials = Helper<RoomFloorMaterials>();
            if (_runner == null) _runner = FindAnyObjectByType<SimRunner>();
        }

        private T Helper<T>() where T : Component
            => TryGetComponent(out T helper) ? helper : gameObject.AddComponent<T>();

        private void OnEnable() => _current = this;

        private void OnDisable()
        {
            if (_current == this) _current = null;
        }

        private void LateUpdate()
        {
            RoomLayout layout = _runner != null ? _runner.Layout : null;
            // A room is built once per layout; the same layout object means the same room.
            if (layout == null || ReferenceEquals(layout, Layout)) return;
            Build(layout, _runner.Loop?.World);
        }

        /// <summary>Builds the room of <paramref name="layout"/>, releasing the last room's pieces.</summary>
        public void Build(RoomLayout layout, SimWorld world)
        {
            _pieces.ReleaseAll();
            _pillars.Clear();
            _torches.Clear();
            _anchors.Clear();
            Layout = layout;
            Kit = KitFor(layout.Theme)?.ForIdentity(layout.IdentityIndex);

            bool practice = world?.Run?.Practice != null;
            if (practice) _backdrop.ApplyPractice(layout);
            else _backdrop.Apply(layout);

            // Without a kit the room stands as backdrop and foundation alone.
            if (Kit != null)
            {
                Floor(layout);
                Walls(layout);
                Doors(layout);
                Dressing(layout);
                if (world != null)
                    foreach (Vec2 grate in world.Grates) Seat(Kit.Grate, SimSpace.ToWorld(grate), 0f);
            }
            else
                foreach (Door door in _doors)
                    if (door != null) door.Used = false;
            LightRoom(layout);
            // Spare pieces are built now, so the next room draws from the pool.
            _pieces.Pad(0.25f);
            Built = true;
        }

        private ThemeKit KitFor(RoomTheme theme)
        {
            foreach (ThemeKit kit in _kits)
                if (kit != null && kit.Theme == theme) return kit;
            return null;
        }

        // ---- Floor ------------------------------------------------------------------------

        private void Floor(RoomLayout layout)
        {
            RoomGrid grid = layout.Grid;
            for (int row = 0; row < grid.Rows; row++)
                for (int column = 0; column < grid.Columns; column++)
                {
                    if (!grid.IsFloor(column, row)) continue;
                    int hash = Hash(layout.Seed, column, row);
                    ThemePiece tile = Kit.FloorSmall;
                    // FloorBreakUp percent of the cells draw a variant from the small mix.
                    if (hash % 100 < Kit.FloorBreakUp && Pick(Kit.FloorSmallMix, hash / 100) is { IsSet: true } variant)
                        tile = variant;
                    Seat(tile, SimSpace.ToWorld(grid.Centre(column, row)), 90f * (hash % 4));
                }
        }

        /// <summary>A variant of the mix by weight, or an unset piece.</summary>
        private static ThemePiece Pick(FloorVariant[] mix, int hash)
        {
            int total = 0;
            foreach (FloorVariant v in mix) total += Mathf.Max(0, v.Weight);
            if (total == 0) return default;
            int at = hash % total;
            foreach (FloorVariant v in mix)
            {
                at -= Mathf.Max(0, v.Weight);
                if (at < 0) return v.Piece;
            }
            return default;
        }

        // ---- Walls ------------------------------------------------------------------------

        private void Walls(RoomLayout layout)
        {
            RoomGrid grid = layout.Grid;
            float cell = (float)RoomGrid.CellSize;
            if (layout.Shape.Bound is Circle circle)
            {
                // A round room is walled along its circle, one wall piece per cell of arc.
                Vector3 centre = SimSpace.ToWorld(circle.Centre);
                float radius = (float)circle.Radius;
                int pieces = Mathf.Max(8, Mathf.RoundToInt(2f * Mathf.PI * radius / cell));
                for (int i = 0; i < pieces; i++)
                {
                    float angle = 360f * i / pieces;
                    Vector3 inward = Quaternion.Euler(0f, angle, 0f) * Vector3.back;
                    Vector3 at = centre - inward * radius;
                    WallCell(at, inward, i, layout.Seed);
                }
                return;
            }
            foreach (WallRun run in grid.Runs)
            {
                Vector3 origin, along, inward;
                switch (run.Side)
                {
                    // North and East runs sit on the far edge of their cells, South and West on
                    // the near edge, as the foundation lays them.
                    case WallSide.North: origin = new Vector3((float)grid.X(run.Column), 0f, (float)grid.Y(run.Row + 1)); along = Vector3.right; inward = Vector3.back; break;
                    case WallSide.South: origin = new Vector3((float)grid.X(run.Column), 0f, (float)grid.Y(run.Row)); along = Vector3.right; inward = Vector3.forward; break;
                    case WallSide.East: origin = new Vector3((float)grid.X(run.Column + 1), 0f, (float)grid.Y(run.Row)); along = Vector3.forward; inward = Vector3.left; break;
                    default: origin = new Vector3((float)grid.X(run.Column), 0f, (float)grid.Y(run.Row)); along = Vector3.forward; inward = Vector3.right; break;
                }
                for (int i = 0; i < run.Length; i++)
                    WallCell(origin + along * (cell * (i + 0.5f)), inward, i, layout.Seed);
                if (Kit.Corner.IsSet)
                {
                    Seat(Kit.Corner, origin, Yaw(inward));
                    Seat(Kit.Corner, origin + along * (cell * run.Length), Yaw(inward));
                }
            }
        }

        /// <summary>One cell of wall facing <paramref name="inward"/>, with a torch on every fourth.</summary>
        private void WallCell(Vector3 at, Vector3 inward, int index, int seed)
        {
            float yaw = Yaw(inward);
            if (Kit.Wall.Length > 0)
                Seat(Kit.Wall[Hash(seed, Mathf.RoundToInt(at.x), Mathf.RoundToInt(at.z)) % Kit.Wall.Length], at, yaw);
            if (index % TorchSpacing != 2 || !Kit.Torch.IsSet) return;
            Seat(Kit.Torch, at, yaw);
            Vector3 light = at + Quaternion.Euler(0f, yaw, 0f) * Kit.Torch.LightAnchor;
            _torches.Add(light);
            _clusterSources.Add((light, Mathf.Max(1, Kit.Torch.LightPriority)));
            // Floor treatments read wall anchors in sim space: the point and the way into the room.
            _anchors.Add(new Vector4(at.x, at.z, inward.x, inward.z));
        }

        // ---- Doors ------------------------------------------------------------------------

        private void Doors(RoomLayout layout)
        {
            for (int slot = 0; slot < DoorSlots; slot++)
            {
                _doors[slot] ??= new Door(transform, "Door " + slot, gate: true);
                bool used = slot < layout.Doors.Count;
                _doors[slot].Used = used;
                _doors[slot].Anchor.gameObject.SetActive(used);
                if (used) DressDoor(_doors[slot], layout.Doors[slot]);
            }
            _entry ??= new Door(transform, "Entry", gate: false);
            _entry.Used = true;
            DressDoor(_entry, layout.Entry);
            if (Kit.RiftBay.IsSet) Seat(Kit.RiftBay, _entry.Anchor.localPosition, _entry.Anchor.localEulerAngles.y);
        }

        private void DressDoor(Door door, DoorSlot slot)
        {
            Transform anchor = door.Anchor;
            Vector3 facing = SimSpace.ToWorld(slot.Facing);
            anchor.localPosition = SimSpace.ToWorld(slot.Position);
            anchor.localRotation = facing.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(facing, Vector3.up) : Quaternion.identity;
            float yaw = anchor.localEulerAngles.y;

            ThemePiece frame = slot.Flush ? Kit.FlushArch : Kit.DoorCrown;
            if (!slot.Bare && frame.IsSet) Seat(frame, anchor.localPosition, yaw);

            // The portal is rebuilt only when the kit changes; DoorView finds it by name and
            // shows it while the door is open.
            if (door.PortalKit != Kit)
            {
                door.PortalKit = Kit;
                Transform old = anchor.Find(PortalName);
                if (old != null) Destroy(old.gameObject);
                if (Kit.RiftPortal != null)
                {
                    GameObject portal = Instantiate(Kit.RiftPortal, anchor, false);
                    portal.name = PortalName;
                    portal.SetActive(false);
                }
            }
            Transform shown = anchor.Find(PortalName);
            if (shown != null)
                shown.localPosition = Vector3.forward * (slot.Flush ? Kit.FlushPortalDepth : Kit.PortalDepth);

            for (int side = 0; side < 2; side++)
            {
                door.Braziers[side] = null;
                if (!Kit.Brazier.IsSet) continue;
                Vector3 at = anchor.TransformPoint(new Vector3((side == 0 ? -1f : 1f) * (DoorGate.Width * 0.5f + BrazierSpread), 0f, -BrazierInset));
                Transform brazier = Seat(Kit.Brazier, transform.InverseTransformPoint(at), yaw, Brazier);
                door.Braziers[side] = brazier;
                _clusterSources.Add((brazier.localPosition + Vector3.up, Mathf.Max(1, Kit.Brazier.LightPriority)));
            }

            if (door.Gate != null)
            {
                door.GateHeight = DoorGate.HeightFor(slot.Side);
                door.GateFilter.sharedMesh = slot.Side == WallSide.South ? DoorGate.Low : DoorGate.Tall;
                door.GateRenderer.sharedMaterial = Kit.GateMaterial;
            }
        }

        /// <summary>Sets a new brazier's flame and light, when the kit does not build them in.</summary>
        private void Brazier(Transform brazier)
        {
            if (!Kit.BrazierContainsSource && Kit.BrazierFlame != null)
                Instantiate(Kit.BrazierFlame, brazier, false).name = Kit.BrazierFlame.name;
            if (!Kit.OverrideBrazierLight) return;
            var glow = new GameObject("Brazier Light");
            glow.transform.SetParent(brazier, false);
            glow.transform.localPosition = Vector3.up;
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Kit.BrazierLightColor;
            light.intensity = Kit.BrazierLightIntensity;
            light.range = Kit.BrazierLightRange;
            light.shadows = LightShadows.None;
        }

        // ---- Stamps and props -------------------------------------------------------------

        private void Dressing(RoomLayout layout)
        {
            int focal = RoomComposition.InteriorSlot(layout);
            for (int i = 0; i < layout.Dressing.Count; i++)
            {
                DressingSlot slot = layout.Dressing[i];
                Vector3 at = SimSpace.ToWorld(slot.Position);
                float yaw = Yaw(SimSpace.ToWorld(slot.Direction));
                switch (slot.Kind)
                {
                    case DressingKind.Stamp:
                        StampSkin skin = Kit.Skin(slot.Stamp);
                        Transform stamp = skin.IsSet ? Seat(skin.Piece, at, yaw) : null;
                        if (stamp != null && (slot.Stamp == StampKind.Pillar || slot.Stamp == StampKind.PillarPair))
                            _pillars.Add(stamp);
                        // The room's chosen interior stamp carries the kit's focal piece for its
                        // form, and is the focus of the cluster lights.
                        if (i == focal && RoomComposition.Form(slot.Stamp) is var form
                            && form < Kit.InteriorFocals.Length && Kit.InteriorFocals[form].IsSet)
                        {
                            if (Kit.InteriorFoundation.IsSet) Seat(Kit.InteriorFoundation, at, yaw);
                            Seat(Kit.InteriorFocals[form], at, yaw);
                            _clusterSources.Add((at + Kit.InteriorFocals[form].LightAnchor, 3));
                        }
                        break;
                    case DressingKind.WallRun:
                        Prop(Kit.WallRunProps, slot.Variant, at, yaw);
                        break;
                    case DressingKind.Corner:
                        Prop(Kit.CornerProps, slot.Variant, at, yaw);
                        break;
                    case DressingKind.FloorDecal:
                        Prop(Kit.FloorProps, slot.Variant, at, yaw);
                        break;
                }
            }
        }

        private void Prop(ThemeProp[] props, int variant, Vector3 at, float yaw)
        {
            if (props.Length == 0) return;
            ThemePiece piece = props[Mathf.Abs(variant) % props.Length].Piece;
            if (piece.IsSet) Seat(piece, at, yaw);
        }

        // ---- Light and atmosphere ---------------------------------------------------------

        private readonly List<(Vector3 at, int priority)> _clusterSources = new List<(Vector3, int)>();

        private void LightRoom(RoomLayout layout)
        {
            _keyLighting.Apply(Kit);
            _clusterLighting.Begin(Kit, layout.Seed, SimSpace.ToWorld(layout.PlayerSpawn));
            foreach ((Vector3 at, int priority) in _clusterSources) _clusterLighting.Add(at, priority);
            _clusterSources.Clear();
            _clusterLighting.Commit(ClusterBudget);
            _ambience.Apply(Kit, _torches, layout.Seed);
            _floorTreatments.Apply(layout, _anchors);
            if (Kit != null && Kit.CeremonialFloor)
            {
                Vector4 frame = SanctumComposition.FloorFrame(layout);
                _floorMaterials.Begin(transform.TransformPoint(new Vector3(frame.x, 0f, frame.y)), frame.z, Kit.FloorPattern);
                _floorMaterials.Apply(_piecesRoot);
            }
        }

        // ---- Pieces -----------------------------------------------------------------------

        /// <summary>
        /// Seats a kit piece at <paramref name="at"/> (room space), turned by
        /// <paramref name="yaw"/> on top of the piece's own yaw, lifted by its centre and scaled
        /// by its scale. Null for an unset piece.
        /// </summary>
        private Transform Seat(ThemePiece piece, Vector3 at, float yaw, Action<Transform> made = null)
        {
            if (!piece.IsSet) return null;
            Transform t = _pieces.Take(piece.Prefab, piece.Yaw, made);
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            t.localPosition = at + turn * piece.Centre;
            t.localRotation = turn;
            if (piece.Scale != Vector3.zero) t.localScale = piece.Scale;
            return t;
        }

        /// <summary>The yaw in degrees that turns a piece's front (+Z) to <paramref name="facing"/>.</summary>
        private static float Yaw(Vector3 facing)
            => facing.sqrMagnitude < 0.0001f ? 0f : Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg;

        private static int Hash(int seed, int a, int b)
        {
            unchecked
            {
                uint h = (uint)seed * 73856093u ^ (uint)a * 19349663u ^ (uint)b * 83492791u;
                h ^= h >> 13;
                h *= 1274126177u;
                h ^= h >> 16;
                return (int)(h & 0x7fffffff);
            }
        }

        /// <summary>A door's anchor and what stands at it; anchors live as long as the view.</summary>
        private sealed class Door
        {
            public readonly Transform Anchor;
            public readonly Transform[] Braziers = new Transform[2];
            public readonly Transform Gate;
            public readonly MeshFilter GateFilter;
            public readonly MeshRenderer GateRenderer;
            public float GateHeight;
            public ThemeKit PortalKit;
            public bool Used;

            public Door(Transform parent, string name, bool gate)
            {
                Anchor = new GameObject(name).transform;
                Anchor.SetParent(parent, false);
                if (!gate) return;
                Gate = new GameObject("Gate").transform;
                Gate.SetParent(Anchor, false);
                GateFilter = Gate.gameObject.AddComponent<MeshFilter>();
                GateRenderer = Gate.gameObject.AddComponent<MeshRenderer>();
                GateRenderer.shadowCastingMode = ShadowCastingMode.On;
            }
        }
    }
}
