using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace Conflux.Presentation
{
    /// <summary>
    /// The hub's marker rows, vote rings and path guide.
    ///
    /// Each row of markers shows, per seat, the state of that player's class choice
    /// in its zone. While a vote is counting, a ring above the voted zone's markers
    /// fills with the vote's progress.
    ///
    /// The path guide is routed by the pathfinder from the player's position to the
    /// start zone. It is recomputed when the player enters a new cell and drawn as a
    /// row of dots along the route.
    /// </summary>
    public sealed class HubStationsView : MonoBehaviour
    {
        [SerializeField] private SimRunner _runner;
        [SerializeField] private SanctuaryHubView _courtyard;
        [SerializeField] private WorldView _world;

        [SerializeField] private Renderer _waystoneRunes;
        [SerializeField] private Light _waystoneLight;
        [SerializeField] private GameObject _hostMotes;
        [SerializeField] private GameObject _guestMotes;

        [SerializeField] private Renderer[] _markers;
        [SerializeField] private Renderer[] _markerRims;
        /// <summary>Markers over the practice zone's plates. Optional, so a prefab
        /// without them shows the party row only.</summary>
        [SerializeField] private Renderer[] _practiceMarkers;
        [SerializeField] private Renderer[] _practiceMarkerRims;

        [SerializeField] private ParticleSystem _guideDots;

        [SerializeField] private Transform[] _labelAnchors;
        /// <summary>The ledger's page, where the tally is shown.</summary>
        [SerializeField] private Transform _ledgerPage;

        public float? StagedFill { get; set; }

        /// <summary>The plate tops, in the order of HubStations.All.</summary>
        public IReadOnlyList<Transform> LabelAnchors => _labelAnchors;

        public Transform LedgerPage => _ledgerPage;

        /// <summary>
        /// The marker shown for a seat: from the practice row when that seat's state
        /// is shown there, from the party row otherwise.
        /// </summary>
        public Transform MarkerAt(int index)
        {
            // A seat's marker comes from the practice row only when the practice markers exist and
            // the last pass showed that seat there; an index outside the four seats falls back to
            // the party row.
            Renderer[] row = index >= 0 && index < _seatRow.Length && _seatRow[index] == 1
                && _practiceMarkers != null ? _practiceMarkers : _markers;
            // Returns null rather than throwing for a negative index, one past the row's length,
            // or a missing marker slot.
            return row != null && index >= 0 && index < row.Length && row[index] != null
                ? row[index].transform
                : null;
        }

        /// <summary>The route the guide dots are drawn along.</summary>
        public IReadOnlyList<Vec2> GuidePath => _path;

        /// <summary>
        /// Override the role the waystone is drawn as; null shows the party door's
        /// own role.
        /// </summary>
        public void StageRole(HubRole? role) => _stagedRole = role;

        public VoteMarkerState[] MarkerStates { get; } = new VoteMarkerState[4];

        /// <summary>
        /// Which zone each seat's marker is shown in.
        /// </summary>
        [System.NonSerialized]
        private readonly int[] _seatRow = new int[4];

        /// <summary>
        /// Override what each seat shows. Null or empty shows the live state again.
        /// </summary>
        public void StageMarkers(params VoteMarkerState[] states)
        {
            // An empty array is treated like null, so StageMarkers() with no arguments returns
            // every row to live state.
            _stagedMarkers = states != null && states.Length != 0 ? states : null;
        }

        /// <summary>Null: show what the party choices actually are.</summary>
        [System.NonSerialized]
        private VoteMarkerState[] _stagedMarkers;

        [System.NonSerialized]
        private readonly List<Vec2> _path = new List<Vec2>();

        [System.NonSerialized]
        private HubRole? _stagedRole;
        [System.NonSerialized]
        private MaterialPropertyBlock _block;
        private static readonly int FlashAmount = Shader.PropertyToID("_FlashAmount");
        private static readonly int FlashColor = Shader.PropertyToID("_FlashColor");
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly int TintColor = Shader.PropertyToID("_Color");

        [System.NonSerialized]
        private HubPathfinder _pathfinder;
        [System.NonSerialized]
        private RoomShape _pathRoom;
        /// <summary>
        /// -2 is never a cell the pathfinder returns, so after a reset the next cell seen always
        /// differs and the route is recomputed.
        /// </summary>
        [System.NonSerialized]
        private int _pathCell = -2;
        [System.NonSerialized]
        private ParticleSystem.Particle[] _dots;

        /// <summary>One class-station row: a marker per seat and its ring.</summary>
        private sealed class PlateRow
        {
            public int Zone;
            public HubPromptKind Station;
            public Renderer[] Markers;
            public Renderer[] Rims;
            public readonly VoteMarkerState[] States = new VoteMarkerState[4];
            public Vector3[] Home;
            public Transform Ring;
            public MeshRenderer Track;
            public MeshRenderer Fill;
            public Mesh TrackMesh;
            public Mesh FillMesh;
            /// <summary>
            /// -1 is never a real fill, so the first fill seen always differs and the fill mesh is
            /// built.
            /// </summary>
            public float Drawn = -1f;
        }

        [System.NonSerialized]
        private PlateRow[] _rows;

        private void LateUpdate()
        {
            // Created lazily and shared by every renderer this view tints; each use reads the
            // renderer's block before setting values, so values from one renderer don't leak into
            // another.
            _block ??= new MaterialPropertyBlock();

            var world = _runner != null && _runner.Loop != null ? _runner.Loop.World : null;
            // With no runner or loop, world is null and so is me; every step below handles both
            // being null.
            var me = world?.FindPlayer(_runner.PlayerId);

            // A staged role wins over the party door's role until StageRole(null) clears it.
            ShowWaystone(_stagedRole ?? PartyDoor.Role);
            ShowMarkers(world);
            ShowGuide(world, me);
        }

        private void ShowWaystone(HubRole role)
        {
            // The courtyard view draws the waystone itself when present, so none of the local
            // runes, light or motes are touched.
            if (_courtyard != null)
            {
                _courtyard.SetRole(role);
                return;
            }
            var glow = HubLook.Waystone(role);

            if (_waystoneRunes != null)
            {
                _waystoneRunes.GetPropertyBlock(_block);
                _block.SetColor(BaseColor, HubLook.Plaque);
                _block.SetFloat(FlashAmount, 0f);
                _waystoneRunes.SetPropertyBlock(_block);
            }

            if (_waystoneLight != null)
            {
                _waystoneLight.color = glow.Tone;
                _waystoneLight.intensity = glow.Light;
                _waystoneLight.range = glow.Range;
            }

            // SetActive is called only when the wanted state differs, so no activation is
            // triggered every frame.
            if (_hostMotes != null && _hostMotes.activeSelf != (role == HubRole.Host))
                _hostMotes.SetActive(role == HubRole.Host);
            if (_guestMotes != null && _guestMotes.activeSelf != (role == HubRole.Guest))
                _guestMotes.SetActive(role == HubRole.Guest);
        }

        private void ShowMarkers(Conflux.Sim.SimWorld world)
        {
            if (_markers == null) return;
            // Rows are built once; markers added to the prefab after the first frame are not
            // picked up.
            _rows ??= MakeRows();

            float pulse = HubLook.MarkerPulseNow;
            foreach (var row in _rows) ShowRow(row, world, pulse);

            // Which row each seat's state is shown in: a later row when anything is lit
            // there, the party row otherwise. The hub reads MarkerStates[seat] to decide
            // whether somebody is still choosing, so the practice row's lit markers have
            // to land in this array.
            for (int seat = 0; seat < MarkerStates.Length; seat++)
            {
                // Row 0 is the party row and the fallback; a later row takes over only if that
                // seat is voting or has no class there.
                int shown = 0;
                for (int i = 1; i < _rows.Length; i++)
                    if (_rows[i].States[seat] == VoteMarkerState.Voting
                        || _rows[i].States[seat] == VoteMarkerState.NoClass)
                    {
                        // With several later rows lit, the last one in the loop wins.
                        shown = i;
                    }
                _seatRow[seat] = _rows[shown].Zone;
                MarkerStates[seat] = _rows[shown].States[seat];
            }
        }

        /// <summary>
        /// The class choices the hub stands on: the party's row always, and the
        /// practice row when the prefab has markers for it.
        /// </summary>
        private PlateRow[] MakeRows()
        {
            var party = new PlateRow
            {
                Zone = 0, Station = HubPromptKind.Pedestal, Markers = _markers, Rims = _markerRims,
            };
            // Without practice markers only the party row exists, so the seat loop above never
            // looks past row 0.
            if (_practiceMarkers == null || _practiceMarkers.Length == 0) return new[] { party };

            var practice = new PlateRow
            {
                Zone = 1, Station = HubPromptKind.Practice,
                Markers = _practiceMarkers, Rims = _practiceMarkerRims,
            };
            return new[] { party, practice };
        }

        private void ShowRow(PlateRow row, Conflux.Sim.SimWorld world, float pulse)
        {
            int shown = 0;
            // A zone index past the hub's zone list counts as no hub, so those markers read None.
            bool hasHub = world?.Hub != null && row.Zone < world.Hub.Zones.Count;

            for (int i = 0; i < row.Markers.Length && i < row.States.Length; i++)
            {
                // Only zone 0 is composed by the party: the other rows are the player's
                // own choice, staged or not.
                VoteMarkerState state;
                if (_stagedMarkers != null)
                {
                    state = i < _stagedMarkers.Length ? _stagedMarkers[i] : VoteMarkerState.Hidden;
                    // Staged states for non-party rows collapse to Waiting, so a staged Vote or
                    // NoClass never lights a practice seat.
                    if (row.Zone != 0 && state != VoteMarkerState.Hidden) state = VoteMarkerState.Waiting;
                }
                else
                {
                    state = hasHub && i < world.Players.Count
                        ? PortalVoteLook.Marker(world.Players[i], world.Hub, row.Zone)
                        : VoteMarkerState.Hidden;
                }

                row.States[i] = state;
                // Counted before the null check, so a missing renderer still takes up a slot when
                // the shown markers are centred.
                if (state != VoteMarkerState.Hidden) shown++;

                bool voting = state == VoteMarkerState.Voting;
                var marker = row.Markers[i];
                if (marker == null) continue;

                marker.enabled = state != VoteMarkerState.Hidden
                                 && (_courtyard == null || row.Zone != 0);
                marker.GetPropertyBlock(_block);
                var colour = voting ? HubLook.MarkerVoting * pulse
                    : state == VoteMarkerState.NoClass ? HubLook.MarkerNoClass
                              : HubLook.MarkerWaiting;
                // The pulse multiplies alpha too, so alpha is reset to opaque after the colour is
                // chosen.
                colour.a = 1f;
                _block.SetColor(BaseColor, colour);
                _block.SetColor(FlashColor, voting ? HubLook.MarkerShine : HubLook.MarkerGrey);
                _block.SetFloat(FlashAmount, voting ? 0.22f * pulse : 0.5f);
                marker.SetPropertyBlock(_block);

                ShowRim(row, i, voting, pulse);
            }

            CentreMarkers(row, shown);
            ShowRing(row, world, pulse);
        }

        /// <summary>
        /// The row's vote progress, drawn above its markers while a vote is counting
        /// in its zone and hidden otherwise. StagedFill, when set, replaces the live
        /// fill.
        /// </summary>
        private void ShowRing(PlateRow row, Conflux.Sim.SimWorld world, float pulse)
        {
            // The courtyard view owns the party row's ring, so no ring is built or shown for zone
            // 0 there.
            if (_courtyard != null && row.Zone == 0) return;

            // World and Hub are dereferenced only after Counting passes, which presumably needs
            // both to be set.
            float fill = PortalVoteLook.Counting(world) && world.Hub.VotedZone == row.Zone
                ? StagedFill ?? PortalVoteLook.Fill(world)
                : 0f;

            if (row.Ring == null)
            {
                // No ring is built until a vote first has fill; if MakeRing fails, it is tried
                // again each frame while the fill is positive.
                if (fill <= 0f || !MakeRing(row)) return;
            }

            row.Track.enabled = fill > 0f;
            row.Fill.enabled = fill > 0f;
            if (fill <= 0f) return;

            Glow(row.Track, HubLook.MarkerRim * 0.22f);
            Glow(row.Fill, HubLook.MarkerRim * pulse);

            // The fill arc is rebuilt only when the fill changes, so a steady vote costs no mesh
            // work.
            if (!Mathf.Approximately(fill, row.Drawn))
            {
                VoteRing.Arc(row.FillMesh, fill);
            }
            row.Drawn = fill;
        }

        /// <summary>
        /// Build the ring above its row's markers the first time it is needed, once
        /// the markers' home positions are known. Fails when the row has no rim
        /// material to draw it with.
        /// </summary>
        private bool MakeRing(PlateRow row)
        {
            var face = row.Rims != null && row.Rims.Length > 0 && row.Rims[0] != null
                ? row.Rims[0].sharedMaterial : null;
            // Home positions are set by CentreMarkers, which runs before ShowRing in ShowRow, so
            // they are ready after a row's first pass.
            if (face == null || row.Home == null || row.Home.Length == 0) return false;

            // The ring sits midway between the first and last home positions, at the floor height
            // there.
            Vector3 centre = (row.Home[0] + row.Home[row.Home.Length - 1]) * 0.5f;
            centre.y = FloorHeights.At(centre);

            // The ring faces away from its station's label; without one it faces back.
            Vector3 toward = Vector3.back;
            for (int i = 0; i < HubStations.All.Length && _labelAnchors != null && i < _labelAnchors.Length; i++)
            {
                if (HubStations.All[i].Kind != row.Station || _labelAnchors[i] == null) continue;
                var delta = centre - _labelAnchors[i].position;
                delta.y = 0f;
                // A label closer than 0.01 units horizontally leaves the default direction in
                // place; if several labels match, the last one wins.
                if (delta.sqrMagnitude > 1e-4f) toward = delta.normalized;
            }

            string name = row.Zone == 0 ? "Vote Ring" : "Practice Vote Ring";
            row.Ring = new GameObject(name).transform;
            // The ring is parented to this view so OnDestroy can find and destroy it; its world
            // position is kept.
            row.Ring.SetParent(transform, worldPositionStays: true);
            row.Ring.SetPositionAndRotation(centre, Quaternion.LookRotation(toward, Vector3.up));

            row.TrackMesh = new Mesh { name = name + " Track" };
            // The track is always a full circle; only the fill arc follows the vote.
            VoteRing.Arc(row.TrackMesh, 1f);
            row.FillMesh = new Mesh { name = name + " Fill" };
            row.FillMesh.MarkDynamic();

            // The fill sits 0.002 above the track so the two flat meshes don't z-fight.
            row.Track = VoteRing.Flat(row.Ring, "Ring Track", row.TrackMesh, face, new Vector3(0f, 0.020f, 0f));
            row.Fill = VoteRing.Flat(row.Ring, "Ring Fill", row.FillMesh, face, new Vector3(0f, 0.022f, 0f));
            row.Drawn = -1f;
            return true;
        }

        private void Glow(Renderer renderer, Color colour)
        {
            renderer.GetPropertyBlock(_block);
            // Only the rim alpha is kept; the pulse scales the colour channels alone.
            colour.a = HubLook.MarkerRim.a;
            _block.SetColor(TintColor, colour);
            renderer.SetPropertyBlock(_block);
        }

        private void OnDestroy()
        {
            if (_rows == null) return;
            foreach (var row in _rows)
                foreach (var owned in new Object[] { row.TrackMesh, row.FillMesh,
                             row.Ring != null ? row.Ring.gameObject : null })
                {
                    if (owned != null)
                    {
                        // In edit mode Destroy isn't allowed, so DestroyImmediate is used there.
                        if (Application.isPlaying) Destroy(owned);
                        else DestroyImmediate(owned);
                    }
                }
        }

        /// <summary>
        /// The marker's rim, lit and tinted through _Color while its seat is voting.
        /// </summary>
        private void ShowRim(PlateRow row, int i, bool voting, float pulse)
        {
            var rim = row.Rims != null && i < row.Rims.Length ? row.Rims[i] : null;
            if (rim == null) return;
            // The courtyard's party row never shows rims, even while voting.
            if (_courtyard != null && row.Zone == 0) { rim.enabled = false; return; }
            rim.enabled = voting;
            if (!voting) return;

            rim.GetPropertyBlock(_block);
            var glow = HubLook.MarkerRim * pulse;
            glow.a = HubLook.MarkerRim.a;
            _block.SetColor(TintColor, glow);
            rim.SetPropertyBlock(_block);
        }

        /// <summary>
        /// Centre the shown markers of a row on the middle of its home positions,
        /// keeping the spacing between neighbouring markers.
        /// </summary>
        private static void CentreMarkers(PlateRow row, int shown)
        {
            var markers = row.Markers;
            if (row.Home == null)
            {
                row.Home = new Vector3[markers.Length];
                for (int i = 0; i < markers.Length; i++)
                    if (markers[i] != null) row.Home[i] = markers[i].transform.position;
            }

            // Markers are placed only when the first two exist, since their spacing sets the step.
            if (markers.Length < 2 || markers[0] == null || markers[1] == null) return;
            var step = row.Home[1] - row.Home[0];
            var centre = (row.Home[0] + row.Home[markers.Length - 1]) * 0.5f;

            for (int i = 0; i < markers.Length; i++)
            {
                if (markers[i] == null) continue;
                // Shown markers are spread around the centre by their index. For example, with 4
                // home slots and 2 shown, i=0 goes to centre-0.5 step and i=1 to centre+0.5 step.
                var pos = centre + (i - (shown - 1) * 0.5f) * step;
                // Each marker keeps its own home height; only x and z move.
                markers[i].transform.position = new Vector3(pos.x, row.Home[i].y, pos.z);
            }
        }

        private void ShowGuide(Conflux.Sim.SimWorld world, PlayerState me)
        {
            if (_guideDots == null) return;

            // The guide shows only for a player who has a class, stands outside every zone, has no
            // overlay open, and is in the match screen.
            bool showing = world?.Hub != null && me != null && me.HubClass != -1
                && Conflux.Sim.StandVote.ZoneOf(me.Position, world.Hub.Zones) == -1
                && !_runner.Overlays.Any && _runner.Screens.Current == RunScreen.None;

            if (!showing)
            {
                HideGuide(keepPath: false);
                return;
            }

            // The pathfinder is rebuilt whenever the room changes, and the cached cell is reset so
            // a route is recomputed.
            if (_pathRoom != world.Room)
            {
                _pathRoom = world.Room;
                _pathfinder = new HubPathfinder(world.Room.Walls, (float)Tuning.PlayerRadius, 0.25f);
                _pathCell = -2;
            }

            var me2 = _world != null ? _world.PlayerTransform(_runner.PlayerId) : null;
            // The rendered transform is preferred over the sim position, so the route starts where
            // the player is drawn.
            var at = me2 != null ? SimSpace.ToSim(me2.position) : me.Position;

            int cell = _pathfinder.CellOf(at);
            // A route is recomputed only when the player crosses into a new pathfinder cell.
            if (cell != _pathCell)
            {
                _pathCell = cell;
                var zone = world.Hub.Zones[0];
                Box box = zone.Bounds;
                Vec2? doorway = _pathfinder.FirstWalkable(box,
                    (float)(box.Min.X + box.Max.X) / 2);

                // A round zone is routed to its centre. Otherwise the route goes to the
                // first walkable point across the zone's middle, and failing that to
                // anywhere in its box.
                if (zone.Radius > SimScalar.Zero)
                {
                    if (!_pathfinder.Route(at, zone.Centre, _path)) _path.Clear();
                }
                else if (!doorway.HasValue || !_pathfinder.Route(at, doorway.Value, _path))
                {
                    if (!_pathfinder.Route(at, box, _path)) _path.Clear();
                }
            }

            // A failed or one-point route clears the dots but keeps the path, so no reroute runs
            // until the cell changes.
            if (_path.Count < 2)
            {
                HideGuide(keepPath: true);
                return;
            }

            var tint = Color.Lerp(HubLook.ClassColor((ClassId)me.HubClass), Color.white, 0.2f);
            PlaceDots(tint);
        }

        /// <param name="keepPath">
        /// True to clear only the dots and keep the current route; false to drop the
        /// route as well, so it is recomputed next time.
        /// </param>
        private void HideGuide(bool keepPath = false)
        {
            if (!keepPath)
            {
                _path.Clear();
                _pathCell = -2;
            }
            // Clear is called only when dots exist, so calling HideGuide every frame costs
            // nothing.
            if (_guideDots.particleCount > 0) _guideDots.Clear();
        }

        private void PlaceDots(Color tint)
        {
            const float DotSpacing = 0.5f;
            const float DotTailBehind = 0.6f;
            const float DotSize = 0.42f;

            // The buffer is sized once from maxParticles, so the dot count is capped there.
            _dots ??= new ParticleSystem.Particle[_guideDots.main.maxParticles];

            float total = 0f;
            for (int i = 1; i < _path.Count; i++) total += (float)Vec2.Distance(_path[i - 1], _path[i]);

            // Dots are laid in world space along the route and scroll over time,
            // fading out near both ends.
            float offset = Mathf.Repeat(-Time.time * 1.1f, DotSpacing);
            int count = 0;
            // Dots stop DotTailBehind short of the end of the route.
            for (float at = offset; at <= total - DotTailBehind && count < _dots.Length; at += DotSpacing)
            {
                float remaining = total - at;
                // Alpha rises over the first 0.5 units from the start and over the 0.6 units past
                // the tail gap. For example, at=0.25 with plenty remaining gives alpha 0.5.
                float unseen = Mathf.Clamp01((remaining - DotTailBehind) / 0.6f)
                               * Mathf.Clamp01(at / 0.5f);
                if (unseen <= 0f) continue;

                // The distance is measured back from the end, so dots scroll toward the route's
                // end as the offset falls.
                var spot = PointAt(remaining);
                var colour = tint;
                colour.a = unseen;
                _dots[count++] = new ParticleSystem.Particle
                {
                    position = SimSpace.ToWorld(spot, 0.03f + FloorHeights.At(SimSpace.ToWorld(spot, 0f))),
                    startSize = DotSize,
                    startColor = colour,
                    startLifetime = 1000f,
                    remainingLifetime = 1000f,
                };
            }
            _guideDots.SetParticles(_dots, count);
        }

        private Vec2 PointAt(float along)
        {
            for (int i = 1; i < _path.Count; i++)
            {
                float segment = (float)Vec2.Distance(_path[i - 1], _path[i]);
                // Zero-length segments are skipped, which prevents a divide by zero.
                if (along > segment || segment <= 0f) { along -= segment; continue; }

                float t = along / segment;
                return new Vec2(
                    SimScalar.FromSingle((float)_path[i - 1].X + (float)(_path[i].X - _path[i - 1].X) * t),
                    SimScalar.FromSingle((float)_path[i - 1].Y + (float)(_path[i].Y - _path[i - 1].Y) * t));
            }
            // A distance past the end of the route clamps to its last point.
            return _path[_path.Count - 1];
        }
    }
}
