using System;
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace Conflux.Presentation
{
	public sealed class DoorView : MonoBehaviour
	{
		/// <summary>Metres between neighbouring vote markers along the doorway.</summary>
		public const float MarkerSpacing = 0.6f;

		/// <summary>Metres the practice portal's ring is inset.</summary>
		public const float MarkerInset = 0.3f;

		/// <summary>Metres the markers sit proud of the floor, so the glow clears it.</summary>
		public const float MarkerRise = 0.03f;

		/// <summary>How small a door's braziers are while it is banked. Gentle, so a
		/// banked arch still reads as alive rather than dying out entirely.</summary>
		public const float BankedFlame = 0.45f;

		/// <summary>How dim its light is while banked -- see BankedFlame.</summary>
		public const float BankedLight = 0.25f;

		/// <summary>Which child of a door anchor is the portal glow; found by name.</summary>
		private const string PortalName = "Rift Portal";

		/// <summary>
		/// Cached once, so the per-frame property block writes don't look up names.
		/// </summary>
		private static readonly int FlashAmount = Shader.PropertyToID("_FlashAmount");
		private static readonly int FlashColor = Shader.PropertyToID("_FlashColor");
		private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
		private static readonly int TintColor = Shader.PropertyToID("_Color");

		[SerializeField]
		private SimRunner _runner;

		[SerializeField]
		private RoomView _room;

		[NonSerialized] private Door[] _doors;
		[NonSerialized] private ThemeKit _madeFrom;
		[NonSerialized] private Mesh _track;
		[NonSerialized] private MaterialPropertyBlock _block;

		/// <summary>
		/// One slot's ring centre in sim space: `Tuning.DoorZoneFront` along the slot's
		/// own facing from its position, less a fixed inset.
		/// </summary>
		public static Vec2 RingCentre(DoorSlot slot)
		{
			// The inset is raw fixed-point, kept in SimScalar so the centre is worked out the same
			// way as the rest of the sim.
			return slot.Position + slot.Facing * (Tuning.DoorZoneFront - SimScalar.FromRaw(1288490240L));
		}

		/// <summary>
		/// What a door's tint is built from: the next floor's light when the door leads
		/// there, otherwise its reward -- crimson for the boss rewards, violet for the rest.
		/// </summary>
		public static UnityEngine.Color DoorTint(RunState run, int door)
		{
			if (LeadsToNextFloor(run, door)) return NextFloorTint;
			var reward = run.Offer[door].Reward;
			return reward == RoomReward.Boss || reward == RoomReward.Finale
				? BossTint
				: XpTint;
		}

		/// <summary>Practice's single portal.</summary>
		private static UnityEngine.Color PracticePortalTint => HubLook.PracticeTint;

		/// <summary>Practice's portal is its own teaching beat, not a combat offer tint.</summary>
		private static UnityEngine.Color? PracticeBrazierTint => null;

		/// <summary>
		/// Every door answers the same: on a finale run all of them lead to the next floor, and on
		/// any other run none does.
		/// </summary>
		public static bool LeadsToNextFloor(RunState run, int door) => run.Finale;

		/// <summary>No brazier tint on a door that leads to the next floor.</summary>
		public static UnityEngine.Color? BrazierTint(RunState run, int door)
			=> LeadsToNextFloor(run, door) ? null : (UnityEngine.Color?)DoorTint(run, door);

		/// <summary>
		/// When set, each ring fills to this amount instead of to its own door's vote
		/// count.
		/// </summary>
		public float? StagedFill { get; set; }

		/// <summary>
		/// When set, gate visibility is driven straight through instead of by the
		/// opening action; null gives the player the real thing.
		/// </summary>
		public float? StagedGate { get; set; }

		/// <summary>Did the frame's replay begin a floor that has not been put on show yet?</summary>
		private bool RoomStartedThisFrame()
		{
			// A floor start here tells the gate clock that a new room began during this frame's
			// replay.
			var events = _runner.Loop?.FrameEvents;
			if (events == null) return false;
			for (int i = 0; i < events.Count; i++)
				if (events[i].Type == SimEventType.RoomStarted) return true;
			return false;
		}

		/// <summary>What the marker shows per slot and seat; hidden when nothing is readable.</summary>
		public VoteMarkerState MarkerState(int slot, int seat)
			=> _doors != null && slot >= 0 && slot < _doors.Length && _doors[slot] is var d
			   && d != null && seat >= 0 && seat < d.Plates.Length && d.Plates[seat].enabled
				? _shown[slot, seat] : VoteMarkerState.Hidden;

		private void LateUpdate()
		{
			if (_room == null || _runner == null) return;
			var world = _runner.Loop?.World;
			var run = world?.Run;
			var kit = _room.Kit;
			// Rebuilt only when the room's kit changes and the kit has a marker plate; building
			// without one would leave Plate with nothing to instantiate.
			if (kit != null && kit.MarkerPlate.IsSet && !ReferenceEquals(kit, _madeFrom))
			{
				// The old door roots go first so that two sets of markers never sit side by side
				// under this object.
				Unmake(roots: true);
				Make(kit);
				_madeFrom = kit;
			}

			// Generated only when the built room is this run's own layout; otherwise the view
			// would put the last floor's doors on show over the new one.
			var generated = _room.Built && run != null && run.Generated && ReferenceEquals(_room.Layout, run.Layout);
			var pulse = HubLook.MarkerPulseNow;

			var gate = _runner.ClearBeats;
			var shown = gate.Shown(ClearBeat.Doors);

			if (!generated)
				_room.ShowGates(1f, false);
			else if (StagedGate is float staged)
				_room.ShowGates(staged, false);
			else
			{
				var open = _gates.Step(
					run.Layout, world.DoorsSealed, world.Tick == run.StartTick, RoomStartedThisFrame(),
					shown, gate.Started(ClearBeat.Doors), _runner.ObserverCatchingUp,
					Time.deltaTime);

				_room.ShowGates(open, _gates.Shutting);
			}

			bool practice = generated && run.Practice != null;
			// Slot -1 passes along whatever DoorBrazier gives for it, banked and restored to its
			// own colours each frame.
			ShowBraziers(-1, open: false, null);
			for (int n = 0; n < 3; n++)
			{
				var door = generated ? DoorAt(run, n) : -1;
				// In practice only slot 0 opens. Otherwise a door opens only once the GateFall
				// beat is on show and the slot maps to an offer.
				var open = practice ? n == 0 : shown && door >= 0 && DoorVoteLook.Shown(run, door);
				UnityEngine.Color? want = !open
					? null : (practice ? PracticePortalTint : DoorTint(run, door));
				var anchor = _room.DoorAnchor(n);
				ShowPortal(anchor, open, want);
				ShowBraziers(n, open, !open ? null : practice ? PracticeBrazierTint : BrazierTint(run, door));
				// An open practice door draws the ring with no markers. Every other slot goes to
				// ShowDoor, which hides the markers when it is handed a null world.
				if (practice && open) ShowPracticeRing(n, run, world, pulse);
				else ShowDoor(n, anchor, open && !practice ? world : null, door, pulse);
			}
		}

		/// <summary>On destroyed roots too: DestroyImmediate refuses every child of a destroyed parent.</summary>
		private void OnDestroy() => Unmake(roots: false);

		/// <summary>
		/// OnDestroy keeps the roots, since they are children of this object and go with it. A
		/// rebuild removes them, because this object stays alive.
		/// </summary>
		private void Unmake(bool roots = true)
		{
			if (_doors != null)
				foreach (Door d in _doors)
					if (d != null)
					{
						if (d.FillMesh != null) Discard(d.FillMesh);
						if (roots && d.Root != null) Discard(d.Root.gameObject);
					}
			if (_track != null) Discard(_track);
			_doors = null;
			_track = null;
			// Empties the record that MarkerState reads from, so nothing stale outlives the old
			// doors.
			Array.Clear(_shown, 0, _shown.Length);
		}

		/// <summary>Destroy while playing, DestroyImmediate in Edit mode.</summary>
		private static void Discard(UnityEngine.Object o)
		{
			if (Application.isPlaying) UnityEngine.Object.Destroy(o);
			else UnityEngine.Object.DestroyImmediate(o);
		}

		/// <summary>
		/// Which offer index an arch announces, or -1. Slots and offer indices are not
		/// held to the same numbering, so the translation is read from the run itself.
		/// </summary>
		public static int DoorAt(RunState run, int slot)
		{
			if (run == null) return -1;
			for (int i = 0; i < run.Offer.Count; i++)
				if (run.DoorSlotOf(i) == slot) return i;
			return -1;
		}

		/// <summary>Shows or hides the portal glow under an anchor and tints it when the tint changes.</summary>
		private void ShowPortal(Transform anchor, bool open, UnityEngine.Color? want)
		{
			if (anchor == null) return;
			var portal = anchor.Find(PortalName);
			if (portal == null) return;
			if (portal.gameObject.activeSelf != open) portal.gameObject.SetActive(open);

			if (!_portals.TryGetValue(portal, out var tint))
				_portals[portal] = tint = Tint.Of(portal, lights: true);
			// Tint.Show rewrites every particle system, so it runs only when the wanted tint
			// changes. Null counts as a value of its own, so clearing a tint is recorded too.
			if (_tinted.TryGetValue(portal, out var last) && last == want) return;
			_tinted[portal] = want;
			tint.Show(want);
		}

		/// <summary>Banks or raises a door's two braziers and tints their flames and light.</summary>
		private void ShowBraziers(int slot, bool open, UnityEngine.Color? want)
		{
			for (int side = 0; side < 2; side++)
			{
				var at = _room.DoorBrazier(slot, side);
				if (at == null) continue;
				// Found once per brazier. The flame scale, intensity and colour captured here are
				// the bases for banking and restoring, so they must be read before anything is
				// changed.
				if (!_braziers.TryGetValue(at, out var brazier))
				{
					brazier = new Brazier();
					foreach (Transform child in at)
						if (child.GetComponentInChildren<ParticleSystem>(true) != null)
						{
							brazier.Flame = child;
							brazier.FlameScale = child.localScale;
							break;
						}
					brazier.Light = at.GetComponentInChildren<Light>(true);
					if (brazier.Light != null)
					{
						brazier.Intensity = brazier.Light.intensity;
						brazier.LightColour = brazier.Light.color;
					}
					brazier.Flames = Tint.Of(brazier.Flame);
					_braziers[at] = brazier;
				}

				if (brazier.Flame != null)
					brazier.Flame.localScale = brazier.FlameScale * (open ? 1f : BankedFlame);
				if (brazier.Light != null)
					brazier.Light.intensity = brazier.Intensity * (open ? 1f : BankedLight);

				// Scale and intensity above are set every frame, and only the colour change is
				// skipped when the tint has not moved.
				if (_tinted.TryGetValue(at, out var last) && last == want) continue;
				_tinted[at] = want;
				brazier.Flames.Show(want);
				// Null puts back the light colour captured at first sight.
				if (brazier.Light != null) brazier.Light.color = want ?? brazier.LightColour;
			}
		}

		/// <summary>Practice's portal ring: no markers, only the ring filling to the practice fill.</summary>
		private void ShowPracticeRing(int slot, RunState run, SimWorld world, float pulse)
		{
			var d = _doors != null ? _doors[slot] : null;
			// This slot has no arena door, so it is left as it was, not hidden.
			if (d == null || slot >= run.Arena.Doors.Count) return;
			if (_block == null) _block = new MaterialPropertyBlock();

			var door = run.Arena.Doors[slot];
			var facing = new Vector3((float)door.Facing.X, 0f, (float)door.Facing.Y);
			var centre = SimSpace.ToWorld(
				PracticeArena.PortalRingCentre(run.Layout, SimScalar.FromSingle(MarkerInset)), 0f);
			// Flattened onto the floor; the ring's parts carry their own small rises above it.
			centre.y = 0f;
			d.Root.SetPositionAndRotation(centre, Quaternion.LookRotation(facing, Vector3.up));
			if (!d.Root.gameObject.activeSelf) d.Root.gameObject.SetActive(true);

			for (int k = 0; k < d.Plates.Length; k++)
			{
				d.Plates[k].enabled = false;
				d.Rims[k].enabled = false;
				// The practice ring hides every seat, so MarkerState reads Hidden for them all.
				_shown[slot, k] = VoteMarkerState.Hidden;
			}
			ShowRing(d, StagedFill ?? DoorVoteLook.PracticeFill(world), pulse);
		}

		/// <summary>One door's markers and ring, placed at its ring centre; hidden without a world or anchor.</summary>
		private void ShowDoor(int slot, Transform anchor, SimWorld world, int door, float pulse)
		{
			var d = _doors != null ? _doors[slot] : null;
			if (d == null) return;
			if (world == null || anchor == null)
			{
				if (d.Root.gameObject.activeSelf) d.Root.gameObject.SetActive(false);
				// Cleared up front so MarkerState never reports markers that are not drawn.
				for (int k = 0; k < 4; k++) _shown[slot, k] = VoteMarkerState.Hidden;
				return;
			}
			// The root keeps its last visibility here, and so do the markers.
			if (slot >= world.Run.Arena.Doors.Count) return;
			if (!d.Root.gameObject.activeSelf) d.Root.gameObject.SetActive(true);
			if (_block == null) _block = new MaterialPropertyBlock();

			var at = world.Run.Arena.Doors[slot];
			var facing = new Vector3((float)at.Facing.X, 0f, (float)at.Facing.Y);
			var centre = SimSpace.ToWorld(RingCentre(at), 0f);
			centre.y = 0f;
			d.Root.SetPositionAndRotation(centre, Quaternion.LookRotation(facing, Vector3.up));

			int count = 0;
			for (int k = 0; k < _states.Length; k++)
			{
				// Seats beyond the players present stay hidden. There are four seats, which
				// matches the plates Make builds.
				_states[k] = k < world.Players.Count
					? DoorVoteLook.Marker(world.Players[k], world.Run, door)
					: VoteMarkerState.Hidden;
				_shown[slot, k] = _states[k];
				if (_states[k] != VoteMarkerState.Hidden) count++;
			}

			int drawn = 0;
			for (int k = 0; k < d.Plates.Length; k++)
			{
				var state = _states[k];
				var plate = d.Plates[k];
				plate.enabled = state != VoteMarkerState.Hidden;
				if (!plate.enabled)
				{
					d.Rims[k].enabled = false;
					continue;
				}

				// Visible markers are centred on the ring whichever seats they belong to: with
				// three showing, x is -0.6, 0 and 0.6; with one, 0. Hidden seats take no place in
				// the row.
				float x = (drawn++ - (count - 1) * 0.5f) * MarkerSpacing;
				// Rims[k] sits under the marker's holder, so moving the rim's parent moves the
				// plate with it. The offset is negated because the root looks along the door's
				// facing, which flips local x as seen from the room.
				d.Rims[k].transform.parent.localPosition = new Vector3(-x, 0f, 0f);
				bool voting = state == VoteMarkerState.Voting;
				plate.GetPropertyBlock(_block);
				var colour = voting ? HubLook.MarkerVoting * pulse : HubLook.MarkerWaiting;
				colour.a = 1f;
				_block.SetColor(BaseColor, colour);
				_block.SetColor(FlashColor, voting ? HubLook.MarkerShine : HubLook.MarkerGrey);
				_block.SetFloat(FlashAmount, voting ? 0.22f * pulse : 0.5f);
				plate.SetPropertyBlock(_block);

				var rim = d.Rims[k];
				rim.enabled = voting;
				if (voting) Glow(rim, HubLook.MarkerRim * pulse);
			}

			// A door that is not counting shows no ring at all, whatever StagedFill holds.
			float fill = !DoorVoteLook.Counting(world, door)
				? 0f
				: StagedFill ?? DoorVoteLook.Fill(world, door);
			ShowRing(d, fill, pulse);
		}

		[NonSerialized]
		private readonly Dictionary<Transform, Brazier> _braziers = new Dictionary<Transform, Brazier>();
		[NonSerialized]
		private readonly Dictionary<Transform, Tint> _portals = new Dictionary<Transform, Tint>();

		/// <summary>Last tint committed per mesh, black included. This is NOT the Tint cache: that holds
		/// the original colours and the light references, which must never be overwritten by what WE set.</summary>
		[NonSerialized]
		private readonly Dictionary<Transform, UnityEngine.Color?> _tinted = new Dictionary<Transform, UnityEngine.Color?>();

		/// <summary>Each seat's reading for the door being drawn this frame.</summary>
		[NonSerialized]
		private readonly VoteMarkerState[] _states = new VoteMarkerState[4];
		[NonSerialized]
		private readonly DoorGate.GateClock _gates = new DoorGate.GateClock();

		/// <summary>What each marker is showing, kept rather than recomputed so MarkerState has one
		/// source of truth to read by.</summary>
		[NonSerialized]
		private readonly VoteMarkerState[,] _shown = new VoteMarkerState[3, 4];

		public static readonly UnityEngine.Color XpTint = new UnityEngine.Color(0.55f, 0.4f, 1.0f);
		public static readonly UnityEngine.Color NextFloorTint = new UnityEngine.Color(0.95f, 0.97f, 1.0f);

		/// <summary>Crimson.</summary>
		public static readonly UnityEngine.Color BossTint = new UnityEngine.Color(0.95f, 0.18f, 0.14f);

		/// <summary>
		/// Turns every particle system under a root to one colour through its start
		/// colour, alpha kept, and optionally its lights too. `null` restores the colours
		/// each began with.
		/// </summary>
		private sealed class Tint
		{
			public ParticleSystem[] Systems;
			public ParticleSystem.MinMaxGradient[] Original;

			public static Tint Of(Transform root, bool lights = false)
			{
				var systems = root != null
					? root.GetComponentsInChildren<ParticleSystem>(true)
					: new ParticleSystem[0];
				var original = new ParticleSystem.MinMaxGradient[systems.Length];
				for (int i = 0; i < systems.Length; i++)
					original[i] = systems[i].main.startColor;

				var t = new Tint { Systems = systems, Original = original };
				if (lights && root != null)
				{
					t.Lights = root.GetComponentsInChildren<Light>(true);
					t.LightColours = new UnityEngine.Color[t.Lights.Length];
					for (int i = 0; i < t.Lights.Length; i++)
						t.LightColours[i] = t.Lights[i].color;
				}
				return t;
			}

			public void Show(UnityEngine.Color? tint)
			{
				for (int i = 0; i < Systems.Length; i++)
				{
					if (Systems[i] == null) continue;
					var main = Systems[i].main;
					if (tint is UnityEngine.Color c)
					{
						// The tint replaces the hue only; each system keeps its own alpha.
						c.a = Alpha(Original[i]);
						main.startColor = c;
					}
					else main.startColor = Original[i];
				}
				for (int i = 0; i < Lights.Length; i++)
					if (Lights[i] != null) Lights[i].color = tint ?? LightColours[i];
			}

			/// <summary>
			/// Gradient modes have no single alpha, so they fall back to fully opaque.
			/// </summary>
			static float Alpha(ParticleSystem.MinMaxGradient g)
				=> g.mode == ParticleSystemGradientMode.Color ? g.color.a
				 : g.mode == ParticleSystemGradientMode.TwoColors ? g.colorMax.a
				 : 1f;
			public Light[] Lights = new Light[0];
			public UnityEngine.Color[] LightColours = new UnityEngine.Color[0];
		}

		/// <summary>
		/// Draws one vote ring: track and fill are shown only while the fill is above
		/// zero, and the fill mesh is rebuilt only when the fill changes.
		/// </summary>
		private void ShowRing(Door d, float fill, float pulse)
		{
			// A fill of zero or less hides the track too, and leaves Drawn alone, so the next
			// positive fill is compared against the last one drawn.
			d.Track.enabled = fill > 0f;
			d.Fill.enabled = fill > 0f;
			if (fill <= 0f) return;

			Glow(d.Track, HubLook.MarkerRim * 0.22f);
			Glow(d.Fill, HubLook.MarkerRim * pulse);

			// Rebuilt only when the fill really changes. Drawn starts at -1 so the first fill is
			// always drawn.
			if (!Mathf.Approximately(fill, d.Drawn)) VoteRing.Arc(d.FillMesh, fill);
			d.Drawn = fill;
		}

		private void Glow(Renderer renderer, UnityEngine.Color colour)
		{
			renderer.GetPropertyBlock(_block);
			// Only the colour is scaled by pulse; the alpha is always the rim's own.
			colour.a = HubLook.MarkerRim.a;
			_block.SetColor(TintColor, colour);
			renderer.SetPropertyBlock(_block);
		}

		/// <summary>
		/// Builds everything from nothing: three doors, each a root holding its own
		/// plates, rims, track and fill.
		/// </summary>
		private void Make(ThemeKit kit)
		{
			_doors = new Door[3];
			_track = new Mesh { name = "Door Ring Track" };
			// One shared full-circle track, built once and used by all three doors.
			VoteRing.Arc(_track, 1f);

			for (int i = 0; i < _doors.Length; i++)
			{
				var d = new Door { Root = new GameObject($"Door Vote {i}").transform };
				d.Root.SetParent(transform, false);
				d.Plates = new Renderer[4];
				d.Rims = new Renderer[4];
				for (int k = 0; k < 4; k++)
				{
					var holder = new GameObject($"Marker {k}").transform;
					holder.SetParent(d.Root, false);
					d.Plates[k] = Plate(kit, holder);
					d.Rims[k] = VoteRing.Flat(holder, "Rim", kit.MarkerRimMesh,
						kit.MarkerGlow, new Vector3(0f, 0.01f, 0f));
				}

				d.Track = VoteRing.Flat(d.Root, "Ring Track", _track, kit.MarkerGlow,
					new Vector3(0f, 0.02f, 0f));
				d.FillMesh = new Mesh { name = "Door Ring Fill" };
				// Drawn starts at -1 on a new Door, so a rebuilt door redraws its fill the first
				// time it is shown.
				d.FillMesh.MarkDynamic();  // re-uploaded on nearly every transition step
				d.Fill = VoteRing.Flat(d.Root, "Ring Fill", d.FillMesh,
					kit.MarkerGlow, new Vector3(0f, 0.022f, 0f));

				// Each root starts hidden, so a door is shown only when a show call turns it on.
				d.Root.gameObject.SetActive(false);
				_doors[i] = d;
			}
		}

		private sealed class Door
		{
			public Transform Root;
			public Renderer[] Plates;       // one per player
			public Renderer[] Rims;         // matching order
			public MeshRenderer Track;      // full grey underlay
			public MeshRenderer Fill;
			public Mesh FillMesh;
			public float Drawn = -1f;       // the fill last uploaded, to skip no-op uploads
		}

		private sealed class Brazier
		{
			public Transform Flame;
			public Vector3 FlameScale;
			public UnityEngine.Light Light;
			public float Intensity;
			public UnityEngine.Color LightColour;
			public Tint Flames;
		}

		/// <summary>One marker plate: the kit's prefab under a scaled fit node, its bottom
		/// centred on the holder and raised to MarkerRise, with the kit's marker material
		/// swapped in when it has one.</summary>
		private static Renderer Plate(ThemeKit kit, Transform holder)
		{
			ThemePiece piece = kit.MarkerPlate;
			Transform n = UnityEngine.Object.Instantiate(
				piece.Prefab, holder, false).transform;
			n.name = "Plate";
			Vector3 size = piece.Scale;
			Transform fit = new GameObject("Fit").transform;
			fit.SetParent(holder, worldPositionStays: false);
			n.SetParent(fit, false);
			fit.localScale = size;
			// Brings the piece's bottom to MarkerRise once scaled: the bottom sits at Bottom
			// and scales by size.y.
			float bottom = piece.Bottom * size.y;
			fit.localPosition = new Vector3(
				-piece.Centre.x * size.x, MarkerRise - bottom, -piece.Centre.z * size.z);
			var r = n.GetComponentInChildren<Renderer>();
			// Assigned as shared, so every plate draws with the one material; per-marker colour
			// goes through the property block.
			if (kit.MarkerMaterial != null) r.sharedMaterial = kit.MarkerMaterial;
			r.shadowCastingMode = ShadowCastingMode.Off;
			return r;
		}
	}
}
