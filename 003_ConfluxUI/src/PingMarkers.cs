using System;
using System.Collections.Generic;
using Conflux.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
	/// <summary>The commander's pings, numbered 1.. 9 and pinned where they were placed, over everything.
	/// On the ground they are part of the scene, so other doors may stand between the cross in the pocket and
	/// the player's view of it. The number stays so a cast still reads 'two to the third room on the left'.
	/// Reads the ping board, which already holds them and forgets them on its own.
	/// Each lives beneath UiLayer.StationLabels, so the console's full-screen bands draw over the board he is
	/// writing, and the numbering HUD's glosses beneath its own rim can draw over a ping.</summary>
	public sealed class PingMarkers
	{
		readonly VisualElement _layer;
		readonly Func<Vector3, Vector2> _throughCamera;
		PingBoard _board;
		int _frame;
		Camera _camera;

		public const float BadgeSize = 48f;
		public const float IconSize = 30f;
		public const float RimWidth = 2f;
		public const float FilletSize = 5f;

		/// <summary>The dark is an alpha over the world behind the badge, not over the ink of the rim and the
		/// glyph, so they are the same whatever flashes past. It reads as the commander's ink and leaves the
		/// world under it readable.</summary>
		public const float BackingAlpha = 0.62f;

		public const float PopSeconds = 0.16f;
		public const float PopGrowth = 0.45f;

		public static float Bob(float age) => PingLook.Bob(age);

		readonly Dictionary<int, Marker> _markers = new Dictionary<int, Marker>(4);
		readonly List<Marker> _drawn = new List<Marker>(4);
		readonly List<Marker> _stacked = new List<Marker>(4);

		public PingMarkers(VisualElement root)
		{
			_layer = new VisualElement
			{
				name = "ping-markers",
				pickingMode = PickingMode.Ignore
			};
			_layer.style.position = Position.Absolute;
			_layer.style.left = 0f; _layer.style.top = 0f;
			_layer.style.right = 0f; _layer.style.bottom = 0f;
			UiLayers.Add(root, _layer, UiLayer.StationLabels);

			// Held here so the hot path reads the one it was handed: BadgeReadsAtAGlance allocated `this.Through`
			// once per badge each frame, one garbage delegate apiece for the run to collect.
			_throughCamera = Through;
		}

		public bool Numbered { get; set; }

		public VisualElement Layer => _layer;

		/// <summary>The badge on its tile when it is showing, so the test does not reach under the camera.</summary>
		public VisualElement BadgeOf(int playerId)
		{
			Marker m;
			return _markers.TryGetValue(playerId, out m) && m.Badge.style.display == DisplayStyle.Flex ? m.Badge : null;
		}

		public PlayerTag TagOf(int playerId)
		{
			Marker m;
			return _markers.TryGetValue(playerId, out m) ? m.Tag : null;
		}

		/// <summary>The badge's edge pin, for a frame where no camera is in the record. 0 is the ping's own.</summary>
		public float PinOf(int playerId)
		{
			Marker m;
			return _markers.TryGetValue(playerId, out m) ? m.Pin.Pin : 0f;
		}

		public void Bind(PingBoard board)
		{
			if (ReferenceEquals(_board, board)) return;
			if (_board != null) _board.Placed -= OnPlaced;
			_board = board;
			if (_board != null) _board.Placed += OnPlaced;
		}

		void OnPlaced(LivePing ping)
		{
			Marker m;
			if (_markers.TryGetValue(ping.PlayerId, out m)) m.Pin.Reset();
		}

		/// <summary>Levels until the badge meets the safe box, rather than going to the perimeter and stopping
		/// level with "FLINT" centred on the sky above it. No camera, no pinning - the test asks where the
		/// badge IS before one exists. A camera the layer is not attached to transforms about the wrong
		/// origin, which is what the last attempt at this did.</summary>
		public void Show(IReadOnlyList<LivePing> live, float now, Camera camera, Rect safe, IReadOnlyList<Rect> blockers, bool hidden, IReadOnlyList<Rect> pinnedBlockers = null)
		{
			_camera = camera;
			// The projection is handed on only when a camera is set and the layer sits in a panel,
			// since Through reads both; either missing means no badge shows this frame.
			Show(live, now, _camera != null && _layer.panel != null ? _throughCamera : null, safe, blockers, hidden, pinnedBlockers);
		}

		/// <summary>Levels until the badge meets the safe box, rather than going to the perimeter and stopping
		/// level with "FLINT" centred on the sky above it. With no camera, nor panel, no pinning - the test
		/// asks where the badge IS before one exists.</summary>
		public void Show(IReadOnlyList<LivePing> live, float now, Func<Vector3, Vector2> toPanel, Rect safe, IReadOnlyList<Rect> blockers, bool hidden, IReadOnlyList<Rect> pinnedBlockers = null)
		{
			// The frame counter marks which markers were touched this pass, so the sweep at the
			// end hides every marker not refreshed here, including all of them when hidden.
			_frame++;
			_drawn.Clear();
			_occupiedEdge.Clear();

			// A zero-width safe box falls back to the layer's own bounds; if those are still zero,
			// nothing is pinned and badges follow the raw projection.
			if (safe.width <= 0f) safe = _layer.worldBound; // before the first geometry pass
			var drawn = !hidden && toPanel != null && live != null;

			if (drawn)
			{
				for (var i = 0; i < live.Count; i++)
				{
					var ping = live[i];
					var marker = MarkerFor(ping.PlayerId);
					marker.Shown = _frame;

					// On a first show CallerColour already arrived - it used to wait for the second frame and
					// flashed the bone border at the moment of the cast.
					var rim = PingLook.PlayerColour(ping.Class);
					var key = PingLook.ClassKey(ping.Class);
					if (marker.Key != key)
					{
						if (marker.Key != null) marker.Badge.RemoveFromClassList("ping-badge--" + marker.Key);
						marker.Key = key;
						marker.Badge.AddToClassList("ping-badge--" + key);
						marker.Badge.Rim = rim;
					}

					marker.Tag.Set(ping.PlayerId, ping.Class, Numbered);
					marker.Icon.Callout = ping.Callout;
					marker.Icon.Tint = CalloutLook.Colour(ping.Callout);

					if (marker.Badge.style.display != DisplayStyle.Flex)
					{
						marker.Badge.style.display = DisplayStyle.Flex;
						marker.Pin.Reset();
					}

					var alpha = ping.Alpha(now);
					marker.Badge.style.opacity = alpha;

					// Starts at 1 + PopGrowth = 1.45 at birth and eases to 1 over PopSeconds;
					// halfway, at 0.08 s, Ease gives 0.75 and the scale is about 1.11.
					var pop = 1f + PopGrowth * (1f - Ease(Mathf.Clamp01((now - ping.Born) / PopSeconds)));
					marker.Icon.style.scale = new Scale(new Vector2(pop, pop));

					var at = toPanel(ping.World + new Vector3(0f, ping.Height + Bob(now - ping.Born), 0f));

					// Blockers are what occupies each side's strip. None of them left means none of them are
					// there, which has to be asked before the pin is placed rather than after - the badges
					// also miss each other this way, and only once.
					var pinned = safe.width > 0f && EdgePin.PinTarget(at, safe) > 0f;
					IReadOnlyList<Rect> barred = null;
					if (pinned)
					{
						// Once any badge has claimed an edge spot, later pinned badges avoid the
						// running list, which already carries the pinned blockers copied in first,
						// rather than the bare blockers.
						var occupied = _occupiedEdge.Count > 0 ? (IReadOnlyList<Rect>)_occupiedEdge : pinnedBlockers;
						if (occupied != null) barred = occupied;
					}
					marker.Pin.Place(at, safe, barred ?? blockers, pinned && barred != null);

					if (pinned && marker.Badge.style.visibility == Visibility.Visible)
					{
						// The blocker rects are copied in only on the first pinned badge of the
						// frame, so each one appears once ahead of the badge squares.
						if (_occupiedEdge.Count == 0 && (pinnedBlockers ?? blockers) is var source && source != null)
							_occupiedEdge.AddRange(source);
						// The claimed square shrinks with the edge scale at the current pin, so a
						// badge that has shrunk at the edge reserves only what it covers.
						var edge = BadgeSize * EdgePin.ScaleAt(marker.Pin.Pin);
						var topLeft = marker.Pin.Placed - Vector2.one * (edge / 2f);
						_occupiedEdge.Add(new Rect(topLeft, Vector2.one * edge));
					}

					var world = toPanel(ping.World);
					// Depth is the screen y of the ping's ground point, not the bobbing badge; a
					// NaN projection sorts as farthest so it never draws over a valid one.
					marker.Depth = float.IsNaN(world.y) ? float.MinValue : world.y;
					_drawn.Add(marker);
				}
			}

			Stack();

			foreach (var marker in _markers.Values)
			{
				if (marker.Shown != _frame && marker.Badge.style.display != DisplayStyle.None)
					marker.Badge.style.display = DisplayStyle.None;
			}
		}

		readonly List<Rect> _occupiedEdge = new List<Rect>();

		/// <summary>Nearest last, so the closest one is on top when they overlap. Ties go by player, so the
		/// order the badges keep holds across frames.</summary>
		static readonly Comparison<Marker> FarFirst = (a, b) => a.Depth != b.Depth ? a.Depth.CompareTo(b.Depth) : a.Id.CompareTo(b.Id);

		void Stack()
		{
			_drawn.Sort(FarFirst);

			// Reordering is skipped when the sorted list matches last frame's, since BringToFront
			// changes the hierarchy each time it runs.
			var same = _drawn.Count == _stacked.Count;
			for (var i = 0; same && i < _drawn.Count; i++) same = _drawn[i] == _stacked[i];
			if (same) return;

			foreach (var marker in _drawn) marker.Badge.BringToFront();
			_stacked.Clear();
			_stacked.AddRange(_drawn);
		}

		public void Hide()
		{
			// Hidden with a null projection, so no marker is marked shown and every badge is set
			// to None.
			Show(null, 0f, (Func<Vector3, Vector2>)null, default(Rect), null, true, null);
		}

		/// <summary>
		/// Ease-out quadratic: 0 to 0, 0.5 to 0.75, 1 to 1.
		/// </summary>
		static float Ease(float t) => 1f - (1f - t) * (1f - t);

		Marker MarkerFor(int playerId)
		{
			if (_markers.TryGetValue(playerId, out var marker)) return marker;

			var badge = new Badge();
			badge.AddToClassList("ping-badge");
			badge.style.width = badge.style.height = BadgeSize;
			badge.style.alignItems = Align.Center;
			badge.style.justifyContent = Justify.Center;
			badge.style.display = DisplayStyle.None;

			var icon = new CalloutIcon(Conflux.Sim.Callout.Ping) { style = { width = IconSize, height = IconSize } };
			badge.Add(icon);

			var tag = new PlayerTag();
			badge.Add(tag);
			badge.Tag = tag;

			// Repainted once the tag has been measured, since the fillets beside it follow its width.
			tag.RegisterCallback<GeometryChangedEvent>(_ => badge.MarkDirtyRepaint());

			_layer.Add(badge);
			marker = new Marker { Badge = badge, Icon = icon, Pin = new EdgePin(badge, new Vector2(0.5f, 0.5f)), Tag = tag, Id = playerId };
			_markers[playerId] = marker;
			return marker;
		}

		sealed class Marker
		{
			public Badge Badge;
			public CalloutIcon Icon;
			public EdgePin Pin;
			public PlayerTag Tag;
			public string Key;
			public int Shown;
			public int Id;
			public float Depth;
		}

		/// <summary>
		/// Needs _camera and _layer.panel set; the overload taking a Camera hands this out only
		/// when both are.
		/// </summary>
		Vector2 Through(Vector3 world)
		{
			// Behind the lens the panel coordinate it maps to is mirrored to the other side of the screen,
			// and a pinned badge following it there sits on the wrong edge. There is nothing behind a
			// top-down camera to map, so the clamp costs the overview nothing.
			var tr = _camera.transform;
			var local = tr.InverseTransformPoint(world);
			// Points closer than twice the near plane are pushed out to it along the camera's
			// forward axis, keeping their side offset so they still project to the correct edge.
			var near = _camera.nearClipPlane * 2f;
			if (local.z < near) { local.z = near; world = tr.TransformPoint(local); }
			return RuntimePanelUtils.CameraTransformWorldToPanel(_layer.panel, world, _camera);
		}

		/// <summary>A disc, because a ping is commander ink rather than an object in the scene - the
		/// dark beneath it tells the two apart at a glance even where both are coloured the same.</summary>
		sealed class Badge : VisualElement
		{
			public PlayerTag Tag;

			Color _rim = UiPalette.Bone;

			public Color Rim { set { if (_rim == value) return; _rim = value; MarkDirtyRepaint(); } }

			public Badge()
			{
				pickingMode = PickingMode.Ignore;
				generateVisualContent += Draw;
			}

			void Draw(MeshGenerationContext context)
			{
				var rect = contentRect;
				// Half the smaller side less a full rim width, so the stroke, centred on the path,
				// stays inside the box: a 48 box gives 22.
				var outer = Mathf.Min(rect.width, rect.height) / 2f - RimWidth / 2f - RimWidth / 2f;
				if (outer <= 0f || float.IsNaN(outer)) return;

				var p = context.painter2D;
				p.BeginPath();
				p.Arc(rect.center, outer, Angle.Degrees(0f), Angle.Degrees(360f), ArcDirection.Clockwise);
				p.ClosePath();
				var back = UiPalette.Ink; back.a = BackingAlpha;
				p.fillColor = back;
				p.Fill();

				p.lineWidth = RimWidth;
				p.strokeColor = _rim;
				p.Stroke();

				if (Tag == null || Tag.resolvedStyle.display == DisplayStyle.None) return;
				var width = Tag.layout.width / 2f;
				var radius = outer + RimWidth / 2f; // the centre of the stroke, which is where the curve runs
				// A tag at least as wide as the circle has no chord to meet, and the square root
				// in Fillet would be of a negative number.
				if (width <= 0f || width >= radius) return;
				Fillet(p, rect.center, radius, width, +1f);
				Fillet(p, rect.center, radius, width, -1f);
			}

			void Fillet(Painter2D p, Vector2 centre, float outer, float half, float side)
			{
				var x = centre.x + side * half;
				// Where the tag's vertical edge meets the top of the stroke circle, by Pythagoras
				// on the half-width.
				var foot = new Vector2(x, centre.y - Mathf.Sqrt(outer * outer - half * half));
				var corner = new Vector2(foot.x, foot.y - PingMarkers.FilletSize);

				// Where the rim's own curve is that recorded radius out from the centre there, so the fillet
				// runs flush into both the flat and the round.
				var angle = Mathf.Atan2(foot.y - centre.y, foot.x - centre.x) + side * PingMarkers.FilletSize / outer;
				var sweep = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * outer;

				p.BeginPath();
				p.MoveTo(corner);
				p.LineTo(foot);
				p.LineTo(sweep);
				p.QuadraticCurveTo(foot, corner);
				p.ClosePath();
				p.fillColor = _rim;
				p.Fill();
			}
		}
	}
}
