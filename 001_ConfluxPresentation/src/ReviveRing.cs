using UnityEngine;
using UnityEngine.Rendering;

namespace Conflux.Presentation
{
	// The ground under a dead body: a flat quad carrying a ring that fills as the revive progresses
	// and empties when the reviver lets go.
	//
	// Two readings are fed and the larger wins the fill: _simFill is the simulation's own progress,
	// and DrainValue lowers the last progress over a quarter second after a drain was announced.
	[DefaultExecutionOrder(100)]
	public sealed class ReviveRing : MonoBehaviour
	{
		// Extra space around the ring inside the quad, so the edge is never clipped.
		const float Margin = 0.5f;

		// One mesh shared by every ring.
		static Mesh _quad;
		MeshRenderer _renderer;
		MaterialPropertyBlock _block;

		float _radius;
		bool _shown;
		float _visibility;
		float _simFill;
		/// <summary>
		/// Negative infinity means no drain has been announced, and DrainValue then reads 0.
		/// </summary>
		float _drainStart = float.NegativeInfinity;
		float _drainFrom;

		// Set by Close; while closing the ring shrinks and fades, then destroys itself.
		float _closeStart = float.NegativeInfinity;

		/// <summary>
		/// Closing is one-way. _closeStart is only ever set, never reset, so a closed ring cannot
		/// be reopened.
		/// </summary>
		bool Closing => !float.IsNegativeInfinity(_closeStart);

		// The fill the ring is drawing right now.
		public float Drawn { get; private set; }

		// How far it is faded in - 0 when it is gone.
		public float Visibility => _visibility;

		// Whether it is shown and not closing.
		public bool Shown => _shown && !Closing;

		// Whether the drained value is currently above the simulation's fill.
		public bool Draining { get; private set; }

		public static ReviveRing Create(Material material, float radius, Transform parent, string name = "ReviveRing")
		{
			var go = new GameObject(name);
			if (parent != null)
				go.transform.SetParent(parent, false);

			var ring = go.AddComponent<ReviveRing>();
			// The ring's radius in world units. The quad is sized from it plus Margin on every
			// Step.
			ring._radius = radius;

			var filter = go.AddComponent<MeshFilter>();
			filter.sharedMesh = FlatQuad();

			ring._renderer = go.AddComponent<MeshRenderer>();
			ring._renderer.sharedMaterial = material;
			ring._renderer.shadowCastingMode = ShadowCastingMode.Off;
			ring._renderer.receiveShadows = false;
			// The renderer starts hidden. The first Step turns it on only once visibility passes
			// 0.001.
			ring._renderer.enabled = false;

			return ring;
		}

		static readonly int ColorId = Shader.PropertyToID("_Color");
		static readonly int CrustId = Shader.PropertyToID("_Crust");
		static readonly int FillColorId = Shader.PropertyToID("_FillColor");
		static readonly int SizeId = Shader.PropertyToID("_Size");
		static readonly int RadiusId = Shader.PropertyToID("_Radius");
		static readonly int WidthId = Shader.PropertyToID("_Width");
		static readonly int FillWidthId = Shader.PropertyToID("_FillWidth");
		static readonly int FillId = Shader.PropertyToID("_Fill");
		static readonly int GlowId = Shader.PropertyToID("_Glow");
		static readonly int HeadId = Shader.PropertyToID("_Head");
		static readonly int AlphaId = Shader.PropertyToID("_Alpha");

		// The same disc as a foot circle under a reviver: no idle ring, a thin bright full sweep,
		// and stepped by its owner rather than by itself.
		public void ConfigureFootMark()
		{
			// Clear idle and crust colours leave only the sweep visible.
			_idle = Color.clear;
			_crust = Color.clear;
			_width = 0.08f;
			_sweepWidth = 0.08f;
			_glow = 1.1f;
			_head = 0f;
			_fill = ReviveLook.FootColour;
			// The ring then waits for its owner's Step and ignores LateUpdate.
			Driven = true;
		}

		public void Tint(float scale)
		{
			// The tint multiplies visibility, so 0 hides the ring however far it has faded in.
			_tint = Mathf.Clamp01(scale);
		}

		// Colour and fill are the governed material's; only geometry and reveal vary per read.
		Color _idle = ReviveLook.IdleColour;
		Color _crust = ReviveLook.CrustColour;
		float _width = 0.12f;
		float _sweepWidth = 0.16f;
		float _glow = 0.45f;
		float _head = 0.7f;
		Color _fill = ReviveLook.SweepColour;
		float _tint = 1f;

		// When set, the owner calls Step; otherwise the ring steps itself from LateUpdate.
		internal bool Driven;

		public void Feed(bool shown, Vector3 centre, float simFill)
		{
			_shown = shown;
			_centre = centre;
			_simFill = Mathf.Clamp01(simFill);
		}

		Vector3 _centre;

		// Keeps the given progress on screen and lowers it over a quarter second.
		public void Drain(float from)
		{
			// The current drain value takes part in the max, so a second drain announced mid-fall
			// never makes the shown fill jump down. For example, from 0.8 at 0.1 s in, it restarts
			// from the higher of the two readings.
			_drainFrom = Mathf.Clamp01(Mathf.Max(from, DrainValue(Time.time)));
			_drainStart = Time.time;
		}

		// Starts the shrink-and-fade that ends with the ring destroying itself.
		public void Close()
		{
			if (Closing)
				return;
			_closeStart = Time.time;
		}

		float DrainValue(float now)
		{
			if (float.IsNegativeInfinity(_drainStart))
				return 0f;
			// The fall lasts 0.25 s. Draining from 0.6, at 0.125 s span is 0.5, the smoothstep
			// gives 0.5, and the value is 0.3.
			var span = (now - _drainStart) / 0.25f;
			if (span >= 1f)
				return 0f;
			return _drainFrom * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(span)));
		}

		void LateUpdate()
		{
			if (!Driven)
				Step(Time.time, Time.deltaTime);
		}

		public void Step(float now, float deltaTime)
		{
			if (_renderer == null)
				return;

			var radius = _radius;
			float visibility;
			float filled;
			bool draw;

			if (Closing)
			{
				// Shrinks and fades at full fill, then destroys itself.
				var close = Mathf.Clamp01((now - _closeStart) / 0.35f);
				if (close >= 1f)
				{
					// Destroy is deferred and needs play mode. Outside play mode, DestroyImmediate
					// is used instead.
					if (Application.isPlaying) Destroy(gameObject); else DestroyImmediate(gameObject);
					return;
				}
				var eased = Mathf.SmoothStep(0f, 1f, close);
				// The radius eases down to a quarter of its size over the 0.35 s close.
				radius = Mathf.Lerp(_radius, _radius * 0.25f, eased);
				// _visibility is no longer advanced once closing, so the fade starts from the
				// value at Close. Quadratic: halfway through, 75% of it is left.
				visibility = _visibility * (1f - close * close);
				filled = 1f;
				Drawn = 1f;
			}
			else
			{
				// The two readings are folded into one: the larger of the drain and the sim's fill.
				var visibleTarget = _shown ? 1f : 0f;
				// A full fade in or out takes 0.3 s.
				_visibility = Mathf.MoveTowards(_visibility, visibleTarget, deltaTime / 0.3f);
				var drainValue = DrainValue(now);
				Drawn = Mathf.Max(drainValue, _simFill);
				// The 0.001 margin keeps float noise from flagging a drain when the two readings
				// match.
				Draining = drainValue > _simFill + 0.001f;
				filled = Drawn;
				visibility = Mathf.SmoothStep(0f, 1f, _visibility);
			}

			visibility *= _tint;
			draw = visibility > 0.001f;
			// The renderer is only touched on a change of state.
			if (_renderer.enabled != draw)
				_renderer.enabled = draw;
			if (!draw)
				return;

			// The quad covers the ring's diameter plus Margin on each side. With radius 1 the quad
			// is 3 units wide, and _Size tells the shader that span.
			var span = (radius + Margin) * 2f;
			var t = transform;
			// The rotation is reset each step, so the quad always lies flat whatever the parent's
			// rotation. It sits 0.06 above the given centre height.
			t.SetPositionAndRotation(
				new Vector3(_centre.x, _centre.y + 0.06f, _centre.z),
				Quaternion.identity);
			t.localScale = new Vector3(span, 1f, span);

			if (_block == null)
				_block = new MaterialPropertyBlock();
			// Reading the block first keeps any other properties already on the renderer.
			_renderer.GetPropertyBlock(_block);
			_block.SetColor(ColorId, _idle);
			_block.SetColor(CrustId, _crust);
			_block.SetColor(FillColorId, _fill);
			_block.SetFloat(SizeId, span);
			_block.SetFloat(RadiusId, radius);
			_block.SetFloat(WidthId, _width);
			_block.SetFloat(FillWidthId, _sweepWidth);
			_block.SetFloat(FillId, filled);
			_block.SetFloat(GlowId, _glow);
			_block.SetFloat(HeadId, _head);
			_block.SetFloat(AlphaId, visibility);
			_renderer.SetPropertyBlock(_block);
		}

		// A flat unit quad lying on the ground plane, built once and shared by every ring.
		internal static Mesh FlatQuad()
		{
			if (_quad != null)
				return _quad;

			// DontSave keeps the shared mesh out of saved scenes. It persists until something
			// destroys it.
			_quad = new Mesh { name = "ReviveFlatQuad", hideFlags = HideFlags.DontSave };
			_quad.vertices = new[]
			{
				new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f),
				new Vector3(-0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, 0.5f),
			};
			_quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
			_quad.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
			// Wound to face up, matching the up normals.
			_quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
			_quad.RecalculateBounds();
			return _quad;
		}
	}
}
