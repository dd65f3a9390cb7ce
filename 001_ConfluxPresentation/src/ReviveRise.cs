using System;
using UnityEngine;

namespace Conflux.Presentation
{
	// The revive landing effect: a shaft of light that falls onto the body and rises again, particle
	// bursts at the peak, a glowing pool on the ground and a point light.
	public sealed class ReviveRise : MonoBehaviour
	{
		static readonly int ColorId = Shader.PropertyToID("_Color");
		static readonly int IntensityId = Shader.PropertyToID("_Intensity");
		static readonly int LengthId = Shader.PropertyToID("_Length");
		static readonly int SpeedId = Shader.PropertyToID("_Speed");
		static readonly int FrequencyId = Shader.PropertyToID("_Frequency");
		static readonly int CoreId = Shader.PropertyToID("_Core");
		static readonly int TightnessId = Shader.PropertyToID("_Tightness");

		[SerializeField] LineRenderer _shaft;
		[SerializeField] ParticleSystem _fall;
		[SerializeField] ParticleSystem _bloom;
		[SerializeField] ParticleSystem _flare;
		[SerializeField] ParticleSystem _motes;
		[SerializeField] ParticleSystem _wisps;
		[SerializeField] Renderer _pool;
		[SerializeField] Light _light;

		// Particle counts per burst.
		[SerializeField] int _fallCount = 22;
		[SerializeField] int _moteCount = 40;
		[SerializeField] int _wispCount = 12;

		// Eight points over the climb, because a LineRenderer is linear between them and four left a
		// visible chord at the crest.
		const int ShaftPoints = 8;
		readonly Vector3[] _points = new Vector3[ShaftPoints];

		MaterialPropertyBlock _block;
		MaterialPropertyBlock _poolBlock;
		Gradient _gradient;
		readonly GradientColorKey[] _colourKeys = new GradientColorKey[2]
		{
			new(Color.white, 0f), new(Color.white, 1f),
		};
		readonly GradientAlphaKey[] _alphaKeys = new GradientAlphaKey[3];

		/// <summary>
		/// Infinite age means not playing until Play is called.
		/// </summary>
		float _age = float.PositiveInfinity;
		float _alpha = 1f;
		Func<float> _clock;
		float _clockAt;
		bool _peaked;

		public bool Playing => _age < ReviveLook.RiseSeconds;

		// Plays from the start. With a clock, the effect advances by that clock's deltas rather than
		// by frame time.
		public void Play(float alpha, Func<float> clock = null)
		{
			_age = 0f;
			_clock = clock;
			// The clock is sampled now, so the first LateUpdate steps only by the time since Play.
			_clockAt = clock != null ? clock() : 0f;
			_alpha = Mathf.Clamp01(alpha);
			_peaked = false;
			// The instance may have been inactive; wake it so it updates.
			gameObject.SetActive(true);
			enabled = true;
			Emit(_fall, _fallCount);
			// Stepping by zero draws the starting shaft in the same frame as Play.
			Step(0f);
		}

		void Emit(ParticleSystem system, int count)
		{
			if (system == null || count <= 0)
				return;
			// Recolour rather than re-author: the one governed rise colour drives every burst.
			var main = system.main;
			var colour = ReviveLook.RiseColour;
			colour.a = _alpha;
			main.startColor = colour;
			system.Emit(count);
		}

		void LateUpdate()
		{
			if (_clock == null)
				Step(Time.deltaTime);
			else
			{
				var now = _clock();
				// A clock that goes backwards steps by zero rather than rewinding the effect.
				Step(Mathf.Max(0f, now - _clockAt));
				_clockAt = now;
			}
		}

		void Step(float deltaTime)
		{
			_age += deltaTime;
			var playing = Playing;
			// The shaft reaches the body 0.26 s in. The bursts, the pool and the light's peak all
			// key off this point.
			var peak = 0.26f;

			// The peak bursts fire exactly once.
			if (playing && !_peaked && _age >= peak)
			{
				_peaked = true;
				Emit(_bloom, 1);
				Emit(_flare, 1);
				Emit(_motes, _moteCount);
				Emit(_wisps, _wispCount);
			}

			DrawShaft(playing, peak);
			DrawPool(playing, peak);

			if (_light != null)
			{
				var intensity = _age < peak
					? Mathf.SmoothStep(0f, 1f, _age / peak)
					: Mathf.Clamp01(1f - (_age - peak) / (ReviveLook.RiseSeconds - peak));
				var live = playing && intensity > 0f;
				if (_light.enabled != live)
					_light.enabled = live;
				// Squaring makes the falloff steeper. Half intensity gives a quarter of 6 × alpha.
				_light.intensity = 6f * _alpha * intensity * intensity;
			}

			// Disabling stops LateUpdate until the next Play re-enables it.
			if (!playing)
				enabled = false;
		}

		void DrawShaft(bool playing, float peak)
		{
			if (_shaft == null)
				return;
			if (!playing)
			{
				if (_shaft.enabled)
					_shaft.enabled = false;
				return;
			}

			// Height of the shaft's top above the body.
			const float ride = 9f;

			float rise, width, decay;
			Vector3 anchor;
			if (_age < peak)
			{
				// Accelerating down onto the body.
				var up = _age / peak;
				// The squared term accelerates the fall. Halfway through the descent, the lower
				// end has dropped only a quarter of the 9 units.
				rise = Mathf.Lerp(ride, 0f, up * up);
				width = Mathf.Lerp(0.6f, 1.8f, up * up);
				// The 1.6 factor brings decay to full by 62.5% of the descent.
				decay = Mathf.SmoothStep(0f, 1f, up * 1.6f);
			}
			else
			{
				// Lifts away again, swelling briefly and thinning out as it fades.
				var down = Mathf.Clamp01((_age - peak) / (ReviveLook.RiseSeconds - peak));
				// The cubed term makes the lift start slowly and then speed up.
				rise = Mathf.Lerp(0f, ride, down * down * down);
				var flow = 1f + 0.25f *
					Mathf.Sin(Mathf.PI * Mathf.Clamp01(down * 4f));
				width = 1.8f * flow
					* Mathf.Sqrt(1f - down);
				decay = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 1f, down));
			}

			anchor = transform.position;
			for (var i = 0; i < ShaftPoints; i++)
			{
				// Every gap the same, so no slice of the strand carries more light than its neighbours.
				var v = (float)i / (ShaftPoints - 1);
				// The top stays fixed 9 units above the body. Only the lower end moves, to the
				// current rise.
				_points[i] = anchor + Vector3.up * Mathf.Lerp(ride, rise, v);
			}
			_shaft.SetPositions(_points);
			_shaft.widthMultiplier = Mathf.Max(0.001f, width);

			// Faint at the top, brightest at the lower end.
			if (_gradient == null)
				_gradient = new Gradient();
			var surge = _alpha * decay;
			_alphaKeys[0] = new GradientAlphaKey(surge * 0.3f, 0f);
			_alphaKeys[1] = new GradientAlphaKey(surge * 0.8f, 0.45f);
			_alphaKeys[2] = new GradientAlphaKey(surge, 1f);
			_gradient.SetKeys(_colourKeys, _alphaKeys);
			_shaft.colorGradient = _gradient;

			if (_block == null)
				_block = new MaterialPropertyBlock();
			_shaft.GetPropertyBlock(_block);
			_block.SetColor(ColorId, ReviveLook.RiseColour);
			_block.SetFloat(IntensityId, 4.5f);
			_block.SetFloat(CoreId, 1.2f);
			_block.SetFloat(TightnessId, 3f);
			// _Length is the lit span between top and lower end, held at 0.1 or more.
			_block.SetFloat(LengthId, Mathf.Max(0.1f, ride - rise));
			_block.SetFloat(SpeedId, 9f);
			_block.SetFloat(FrequencyId, 0.7f);
			_shaft.SetPropertyBlock(_block);

			if (!_shaft.enabled)
				_shaft.enabled = true;
		}

		// The glowing pool on the ground, expanding and fading over 0.6 seconds after the peak.
		void DrawPool(bool playing, float peak)
		{
			if (_pool == null)
				return;

			// t is negative before the peak and reaches 1 0.6 s after it. The pool is drawn only
			// while t is in [0, 1).
			var t = (_age - peak) / 0.6f;
			var draw = playing && t >= 0f && t < 1f;
			if (_pool.enabled != draw)
				_pool.enabled = draw;
			if (!draw)
				return;

			// Ease-out cubic growth: at t = 0.5, the size is 0.35 + 1.25 × 0.875 = 1.44.
			var grow = Mathf.Lerp(0.35f, 1.6f, 1f - (1f - t) * (1f - t) * (1f - t));
			var tint = ReviveLook.RiseColour * 1.6f;
			// Alpha falls quadratically, to a quarter of _alpha by t = 0.5.
			tint.a = _alpha * (1f - t) * (1f - t);

			if (_poolBlock == null)
				_poolBlock = new MaterialPropertyBlock();
			GroundOutline.Paint(_pool, _poolBlock, grow, 0.16f, tint);
		}
	}

	// Every revive ground and reviver mark for the current view. It creates and destroys a ring per
	// dead body, feeds it the revive progress, tints the body and keeps one foot mark per reviver.
	public sealed class ReviveViews
	{
		readonly Material _ring;
		readonly Transform _parent;
		readonly System.Collections.Generic.Dictionary<int, ReviveRing> _rings = new();
		readonly System.Collections.Generic.Dictionary<int, ReviverMark> _marks = new();

		// The bodies whose revive light this class has set.
		readonly System.Collections.Generic.HashSet<int> _lit = new();

		// Sync's removal loop must not mutate the dictionaries it walks.
		readonly System.Collections.Generic.List<int> _scratch = new();

		public ReviveViews(Material ring, Transform parent)
		{
			_ring = ring;
			_parent = parent;
		}

		public void Handle(in Conflux.Sim.SimEvent e, Func<int, PlayerView> viewOf)
		{
			switch (e.Type)
			{
				case Conflux.Sim.SimEventType.PlayerDied:
					// Any ring still standing for this body closes on its own schedule.
					if (_rings.TryGetValue(e.Subject, out var stale))
					{
						if (stale != null)
							stale.Close();
						// The entry is removed here so the next Sync builds a fresh ring rather
						// than reusing the one now closing.
						_rings.Remove(e.Subject);
					}
					ReleaseMark(e.Subject);
					Unlight(e.Subject, viewOf);
					break;

				case Conflux.Sim.SimEventType.PlayerRevived:
					if (_rings.TryGetValue(e.Subject, out var drained))
					{
						if (drained != null)
							drained.Drain((float)e.Amount);
					}
					ReleaseMark(e.Subject);
					break;
			}
		}

		// The only place that creates and destroys a body's ground. Runs after the frame's sim events
		// have been handled.
		public void Sync(Conflux.Sim.SimWorld world, float alpha, Func<int, PlayerView> viewOf, int localId)
		{
			if (_ring == null)
				return;

			var run = world?.Run;

			_scratch.Clear();
			// Bodies that left the world, or every body when world is null, are torn down first.
			foreach (var kv in _rings)
				if (world == null || world.FindPlayer(kv.Key) == null)
					_scratch.Add(kv.Key);
			foreach (var id in _scratch)
			{
				Discard(_rings[id]);
				_rings.Remove(id);
				ReleaseMark(id);
				// The body is no longer in the world, so its tint is dropped without being reset.
				_lit.Remove(id);
			}
			if (world == null)
				return;

			foreach (var player in world.Players)
			{
				// A practice run has no membership, so it shows no grounds.
				var member = run != null && run.Practice == null ? run.For(player.Id) : null;
				// A ring is shown only for a dead member while another member is alive to revive
				// it.
				var facing = member != null && !player.Alive && OthersAlive(world, run, player.Id);

				ReviveRing ring;
				_rings.TryGetValue(player.Id, out ring);
				if (!facing && ring == null)
					continue;

				// The body's position, placed on the floor.
				var centre = Conflux.Game.SimSpace.ToWorld(player.Position);
				centre.y = FloorHeights.At(centre);

				if (ring == null)
				{
					ring = ReviveRing.Create(_ring, (float)Conflux.Sim.Tuning.RevivePickupRadius, _parent);
					_rings[player.Id] = ring;
				}

				// The reviver's progress fraction, interpolated within the current tick.
				var reviverId = facing ? member.ReviverId : 0;
				var simFill = reviverId != 0
					? Mathf.Clamp01((member.ReviveTicks - 1 + alpha) / Conflux.Sim.Tuning.ReviveTicksFor(world, member))
					: 0f;

				// Always fed; the ring fades in while shown and out while not.
				ring.Feed(facing, centre, simFill);

				// A ring that is no longer shown stays until its fade reaches zero, and is only
				// then removed.
				if (!facing && ring.Visibility <= 0f)
				{
					// Destroyed only once the fade-out has finished.
					Discard(ring);
					_rings.Remove(player.Id);
					ReleaseMark(player.Id);
					Unlight(player.Id, viewOf);
				}
				else
				{
					// The body's tint follows the ring's own reading.
					var body = viewOf(player.Id);
					if (body != null)
					{
						var o = ring.Visibility;
						var drawn = ring.Drawn;
						var dim = Color.Lerp(ReviveLook.BodyDimColour, ReviveLook.BodyGlowColour, drawn);
						// Strength scales with visibility, so the tint fades with the ring.
						var strength = Mathf.Lerp(0.45f, 0.4f, drawn) * o;
						body.SetReviveLight(dim, strength);
						_lit.Add(player.Id);
					}

					// A reviver that is no longer in the world gets no mark.
					if (reviverId != 0 && world.FindPlayer(reviverId) == null)
						reviverId = 0;

					ReviverMark mark;
					_marks.TryGetValue(player.Id, out mark);

					// A mark whose reviver is no longer reviving this body leaves at once.
					if (mark != null && mark.ReviverId != reviverId)
					{
						ReleaseMark(player.Id);
						mark = null;
					}

					if (reviverId != 0)
					{
						var reviver = viewOf(reviverId);
						// One mark per reviver: a reviver already marked under another body shares it.
						if (mark == null && reviver != null)
						{
							// A reviver can serve several bodies' entries. A second mark is never
							// made for the same reviver.
							foreach (var c in _marks.Values)
								if (c != null && c.ReviverId == reviverId)
								{
									mark = c;
									break;
								}
							if (mark != null)
								_marks[player.Id] = mark;
						}
						if (mark == null && reviver != null)
						{
							// The mark is created only when the reviver has a view to follow.
							mark = ReviverMark.Create(_ring, reviverId, reviver.transform, reviverId == localId, _parent);
							_marks[player.Id] = mark;
						}
						if (mark != null)
							mark.Feed(reviverId == localId);
					}
				}
			}
		}

		// The shown ring's state for a body: its fill, whether a reviver mark stands on it, and
		// whether it is draining.
		public bool Marker(int bodyId, out float drawn, out bool lifting, out bool draining)
		{
			drawn = 0f;
			lifting = false;
			draining = false;
			if (!_rings.TryGetValue(bodyId, out var ring) || ring == null || !ring.Shown)
				return false;
			drawn = ring.Drawn;
			draining = ring.Draining;
			_marks.TryGetValue(bodyId, out var mark);
			lifting = mark != null;
			return true;
		}

		public void Clear()
		{
			foreach (var ring in _rings.Values)
				Discard(ring);
			_rings.Clear();
			// One mark can be shared by several bodies, so each distinct mark is discarded once.
			foreach (var mark in new System.Collections.Generic.HashSet<ReviverMark>(_marks.Values))
				if (mark != null) Discard(mark);
			_marks.Clear();
			_lit.Clear();
		}

		// Drops one body's mark entry, and releases the mark only when no other body still uses it.
		void ReleaseMark(int bodyId)
		{
			if (!_marks.TryGetValue(bodyId, out var mark))
				return;
			_marks.Remove(bodyId);
			// The mark is freed only when its last body entry goes. Release starts its fade rather
			// than destroying it.
			if (mark != null && !_marks.ContainsValue(mark))
				mark.Release();
		}

		// Takes the body back to its own colours, and only if this class was the one tinting it.
		void Unlight(int playerId, Func<int, PlayerView> viewOf)
		{
			// Bodies tinted by something else are left alone.
			if (!_lit.Remove(playerId))
				return;
			var view = viewOf(playerId);
			if (view != null)
				view.SetReviveLight(Color.clear, 0f);
		}

		// Somebody else must still be alive in the run for a revive to be possible.
		static bool OthersAlive(Conflux.Sim.SimWorld world, Conflux.Sim.RunState run, int bodyId)
		{
			foreach (var player in world.Players)
				if (player.Id != bodyId && player.Alive && run.For(player.Id) != null)
					return true;
			return false;
		}

		/// <summary>
		/// Destroys the whole GameObject, not just the component.
		/// </summary>
		static void Discard(Component view)
		{
			if (view == null)
				return;
			if (Application.isPlaying)
				UnityEngine.Object.Destroy(view.gameObject);
			else
				UnityEngine.Object.DestroyImmediate(view.gameObject);
		}
	}

	// The foot circle under a reviver, following the reviver's position and fading in and out.
	[DefaultExecutionOrder(100)]
	public sealed class ReviverMark : MonoBehaviour
	{
		ReviveRing _foot;
		Transform _reviver;

		// Where the reviver is standing.
		Vector3 _feet;

		bool _local;

		// Fades both ways rather than popping.
		float _fade;
		bool _released;

		public int ReviverId { get; private set; }

		public static ReviverMark Create(Material ring, int reviverId, Transform reviver, bool local, Transform parent)
		{
			var go = new GameObject("ReviverMark " + reviverId);
			if (parent != null)
				go.transform.SetParent(parent, false);

			var mark = go.AddComponent<ReviverMark>();
			mark.ReviverId = reviverId;
			mark._reviver = reviver;
			mark._local = local;

			mark._foot = ReviveRing.Create(ring, 1.1f, go.transform, "ReviveFootMark");
			mark._foot.ConfigureFootMark();

			// Where the reviver is standing now, so the ring is not drawn at the origin for a frame.
			if (reviver != null)
				mark._feet = reviver.position;

			return mark;
		}

		public void Feed(bool local)
		{
			_local = local;
		}

		public void Release() { _released = true; }

		void LateUpdate() => Step(Time.time, Time.deltaTime);

		public void Step(float now, float deltaTime)
		{
			if (_foot == null)
				return;

			// Follows the reviver live.
			if (_reviver != null)
				_feet = _reviver.position;

			// Fades in over 0.15 s and out over 0.2 s. Release cannot be undone, so a released
			// mark always ends destroyed.
			_fade = Mathf.MoveTowards(_fade, _released ? 0f : 1f, deltaTime / (_released ? 0.2f : 0.15f));
			if (_released && _fade <= 0f)
			{
				if (Application.isPlaying)
					Destroy(gameObject);
				else
					DestroyImmediate(gameObject);
				return;
			}

			var o = Mathf.SmoothStep(0f, 1f, _fade);
			// The local player's own mark is drawn a little stronger than others'.
			var strength = _local ? 1f : 0.85f;

			// The foot ring is always fed as fully shown and full. Its appearance is governed only
			// by the tint.
			_foot.Feed(true, _feet, 1f);
			_foot.Tint(strength * o);
			_foot.Step(now, deltaTime);
		}
	}
}
