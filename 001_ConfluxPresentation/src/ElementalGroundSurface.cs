using System;
using System.Collections.Generic;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation {

	/// <summary>A lingering element ON THE GROUND: lava, ice or a storm scorch, sharing one surface recipe
	/// (the same mesh with one to three translucent layers) so every field renders the same way. It owns
	/// the field's traced outline, clipped from the mesh or set from supplied segments. Easing belongs to
	/// the owner: it supplies <see cref="Draw"/>'s <b>opacity</b> as a presentation-local multiplier.</summary>
	public sealed class ElementalGroundSurface : IDisposable {
		public const float FadeSeconds = 0.4f;
		public const float ChillRimWidth = 2.2f;

		private static readonly int Colour = Shader.PropertyToID("_Color");
		private static readonly int Age = Shader.PropertyToID("_Age");
		private static readonly int Drift = Shader.PropertyToID("_Drift");
		private static readonly int Breath = Shader.PropertyToID("_Breath");
		private static readonly int Char = Shader.PropertyToID("_Char");
		private static readonly int[] Pops = {
			Shader.PropertyToID("_PopA"), Shader.PropertyToID("_PopB"),
			Shader.PropertyToID("_PopC"), Shader.PropertyToID("_PopD")
		};
		private static readonly Color ChillTint = new Color(0.82f, 1.05f, 1.45f, 1f);

		private readonly Element _element;
		private readonly Transform _root;
		private readonly EffectLibrary _library;
		/// <summary>One renderer per delivered floor layer: the whole crust-and-glow stack for lava, every
		/// delivered child floor for ice, one for a storm scorch.</summary>
		private readonly Renderer[] _layers;
		/// <summary>The layers' tints, captured once at construction.</summary>
		private readonly Color[] _colours;
		/// <summary>Each layer's material before any hostile priority; <see cref="ApplyTier"/> starts
		/// from it.</summary>
		private readonly Material[] _tierless;
		private readonly bool _adopted;
		private Mesh _mesh;

		private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

		/// <summary>Whether the field reads as hostile: its outline wears
		/// <see cref="DangerLook.HostileLine(Material)"/>, and its body layers keep their source queue rather
		/// than stepping earlier in the ground band (see <see cref="ApplyTier"/>).</summary>
		private bool _hostile;

		/// <summary>The pool this field is welded into (see <see cref="Union"/>), or null while it is not welded.</summary>
		private HostileGroundUnion _union;

		/// <summary>The union's measurement of this member, read by <see cref="HostileGroundUnion"/>:
		/// its widest reach, its fade, the edge colour it draws with and whether it is shown. These are
		/// maintained by <see cref="Draw"/> and <see cref="TraceLines"/>.</summary>
		internal float UnionExtent;
		internal float UnionFade;
		internal Color UnionEdge;
		internal bool UnionShown;
		private int _weldGeneration;

		public IReadOnlyList<Renderer> Layers {
			get { return _layers; }
		}

		public IReadOnlyList<UnityEngine.LineRenderer> Outlines {
			get { return _outlines; }
		}

		/// <summary>The member's traced loops in the union plane, added loop by loop;
		/// <see cref="UnionLoopEnds"/> marks where each loop ends. Rebuilt by <see cref="TraceLines"/>.</summary>
		internal readonly List<Vector2> UnionPoints = new List<Vector2>();
		internal readonly List<int> UnionLoopEnds = new List<int>();
		/// <summary>The width this member's edge is drawn with.</summary>
		internal float UnionWidth = 0.1f;

		private readonly List<UnityEngine.LineRenderer> _outlines = new List<UnityEngine.LineRenderer>();
		private readonly List<ulong> _outlineHashes = new List<ulong>();

		/// <summary>The welded outline corners, indexed by the ids the edge map packs.</summary>
		private readonly List<Vector3> _outlinePositions = new List<Vector3>();
		/// <summary>An open-addressed long-to-int map, reset by clearing its tables. Slot zero means empty;
		/// every stored slot is biased by one, so key zero remains a legal world-aligned corner. The table
		/// keeps its own insertion-ordered key/value lists. The tables only grow.</summary>
		internal sealed class LongMap {
			/// <summary>
			/// Records live in insertion order in _keys/_values. A slot holds a record index plus
			/// one, so a zero slot means empty.
			/// </summary>
			private long[] _keys = new long[16];
			private int[] _values = new int[16];
			private int[] _slots = new int[32];
			private int _mask = 31;
			public int Count { get; private set; }
			public long KeyAt(int i) { return _keys[i]; }
			public int ValueAt(int i) { return _values[i]; }
			/// <summary>
			/// Only the slots need zeroing. Stale keys and values past Count are never read,
			/// because every lookup goes through a non-zero slot.
			/// </summary>
			public void Clear() {
				if (Count > 0) Array.Clear(_slots, 0, _slots.Length);
				Count = 0;
			}
			/// <summary>
			/// Records grow by doubling. The slot table is kept at twice the record count so
			/// probing stays short: 16 records use 32 slots.
			/// </summary>
			public void EnsureCapacity(int capacity) {
				if (capacity <= _keys.Length) return;
				var records = _keys.Length;
				while (records < capacity) records *= 2;
				Array.Resize(ref _keys, records);
				Array.Resize(ref _values, records);
				// Every live record is re-slotted, because its slot depends on the mask.
				Rehash(records * 2);
			}
			private void Rehash(int slots) {
				_slots = new int[slots];
				_mask = slots - 1;
				for (var i = 0; i < Count; i++) {
					var slot = Slot(_keys[i]);
					while (_slots[slot] != 0) slot = (slot + 1) & _mask;
					_slots[slot] = i + 1;
				}
			}
			/// <summary>
			/// Fibonacci hashing: the key times the 64-bit golden-ratio constant, with the high
			/// bits above bit 40 kept and masked to the slot table. The slot table is always a
			/// power of two, so the mask works as a modulo.
			/// </summary>
			private int Slot(long key) { return (int)((ulong)(key * unchecked((long)0x9e3779b97f4a7c15)) >> 40) & _mask; }
			/// <summary>Finds the key, or appends it at <see cref="Count"/> with the given value.</summary>
			public int Find(long key, int value, out bool added) {
				var slot = Slot(key);
				int item;
				while ((item = _slots[slot]) != 0) {
					if (_keys[item - 1] == key) { added = false; return item - 1; }
					slot = (slot + 1) & _mask;
				}
				// With the records full, growing rehashes every slot, so the probe must start over
				// rather than reuse the empty slot found above.
				if (Count == _keys.Length) {
					EnsureCapacity(Count + 1);
					return Find(key, value, out added);
				}
				// The slot stores Count after the increment, which is the new record's index plus
				// one.
				_keys[Count] = key; _values[Count] = value; _slots[slot] = ++Count;
				added = true;
				return Count - 1;
			}
			public bool TryGet(long key, out int value) {
				var slot = Slot(key);
				int item;
				while ((item = _slots[slot]) != 0) {
					if (_keys[item - 1] == key) { value = _values[item - 1]; return true; }
					slot = (slot + 1) & _mask;
				}
				value = 0;
				return false;
			}
			/// <summary>
			/// Returns the stored value on a hit. On a miss the given value is stored and returned,
			/// which lets a caller test for a fresh insert by comparing against the value it
			/// passed.
			/// </summary>
			public int GetOrAdd(long key, int value) {
				int slot = Find(key, value, out var added);
				return _values[slot];
			}
			/// <summary>
			/// A missing key starts at zero and so ends at one.
			/// </summary>
			public void Increment(long key) {
				int slot = Find(key, 0, out var added);
				_values[slot]++;
			}
		}
		private readonly LongMap _outlineWeld = new LongMap();
		/// <summary>Every edge counted under a packed key of its two corner ids: an interior edge twice,
		/// a true outline edge once.</summary>
		private readonly LongMap _outlineEdges = new LongMap();
		/// <summary><see cref="Clip"/>'s grow-only scratch buffers: the mesh's vertices, colours and
		/// triangles.</summary>
		private readonly List<Vector3> _outlineVertices = new List<Vector3>();
		private readonly List<Color32> _outlineColours = new List<Color32>();
		private readonly List<int> _outlineTriangles = new List<int>();
		private readonly List<int> _outlineSubmesh = new List<int>();
		private readonly List<int> _outlineBoundary = new List<int>();
		private readonly List<Vector3> _outlinePoints = new List<Vector3>();
		private readonly List<float> _outlineAlpha = new List<float>();
		private readonly List<int> _outlinePolygon = new List<int>(4);
		// The topology trace's buffers, with the same grow-only contract as the clip's above.
		private int[] _outlineDegree = Array.Empty<int>();
		private int[] _outlineLinkStart = Array.Empty<int>();
		private int[] _outlineLink = Array.Empty<int>();
		private int[] _outlineLinkEdge = Array.Empty<int>();
		private bool[] _outlineUsed = Array.Empty<bool>();
		private int[] _outlineIndex = Array.Empty<int>();
		/// <summary>Outline lines parked for reuse, with the hashes of the loops they still hold.</summary>
		private readonly List<UnityEngine.LineRenderer> _spareOutlines = new List<UnityEngine.LineRenderer>();
		private readonly List<ulong> _spareHashes = new List<ulong>();
		private void ParkLines() {
			// Parked in reverse, so Line() pops the first old outline first.
			for (var i = _outlines.Count - 1; i >= 0; i--) {
				if (_outlines[i] != null) { _spareOutlines.Add(_outlines[i]); _spareHashes.Add(_outlineHashes[i]); }
			}
			_outlines.Clear();
			_outlineHashes.Clear();
		}

		// A spare line still enabled after a trace is disabled again.
		private void ParkSpares() {
			// Lines that Reuse or Line did not take back stay hidden until a later trace.
			foreach (var line in _spareOutlines) if (line.enabled) line.enabled = false;
		}

		/// <summary>One weld slot per caller-supplied id, valid only while its stamp matches the current
		/// generation, so the buffers need no clearing between outlines.</summary>
		private int[] _weldSlot = Array.Empty<int>();
		private int[] _weldStamp = Array.Empty<int>();

		private Material LineMaterial() {
			var original = _library != null ? _library.ArcMaterial : null;
			if (!_hostile) return DangerLook.Queued(original, 2981);
			return DangerLook.HostileLine(original);
		}

		/// <summary>The floor slab this surface draws, a <b>freshly built</b> mesh the caller owns: a
		/// capsule floor, with a crack window for lava and trail UVs for every other element.</summary>
		public static Mesh Shape(Element element, float radius, float length, uint seed = 0) {
			var mesh = HazardView.CapsuleFloor("Elemental floor capsule", radius, length, (float)RoomGrid.CellSize);
			if (element == Element.Fire) HazardView.CrackWindow(mesh, radius + length * 0.5f, seed);
			else HazardView.FitFrostTrailUv(mesh, radius, length);
			return mesh;
		}

		/// <param name="parent">The object everything anchored parents under.</param>
		/// <param name="element">The field's own element, which the library keys every material by.</param>
		/// <param name="library">The presentation's binder; its current materials supply every layer and
		/// the arc line.</param>
		/// <param name="mesh">The floor slab; <see cref="SetMesh"/> may replace it.</param>
		public ElementalGroundSurface(Transform parent, Element element, EffectLibrary library, Mesh mesh)
			: this(parent, element, library, mesh, null) { }

		/// <summary>Builds a surface over renderers that were already delivered, moving them under
		/// <paramref name="parent"/> in place, while the shared tone, ageing, and outline recipe remains
		/// here.</summary>
		internal static ElementalGroundSurface Adopt(Transform parent, Element element, EffectLibrary library,
			Mesh mesh, Renderer[] layers) {
			return new ElementalGroundSurface(parent, element, library, mesh, layers);
		}

		private ElementalGroundSurface(Transform parent, Element element, EffectLibrary library, Mesh mesh,
			Renderer[] layers) {
			_element = element;
			_library = library;
			_adopted = layers != null;
			_root = new GameObject("Elemental Ground " + element).transform;
			_root.SetParent(parent, false);

			var pieces = Materials(element, library);
			_layers = layers ?? new Renderer[pieces.Length];
			_colours = new Color[_layers.Length];
			_tierless = new Material[_layers.Length];
			for (var layer = 0; layer < _layers.Length; layer++) {
				if (_layers[layer] == null) {
					var piece = new GameObject("Ground Layer " + layer);
					piece.transform.SetParent(_adopted ? parent : _root, false);
					// Each generated layer is 3 mm above the one before, so the stack never shares
					// one depth.
					piece.transform.localPosition = Vector3.up * (0.042f + layer * 0.003f);
					piece.AddComponent<MeshFilter>();
					_layers[layer] = piece.AddComponent<MeshRenderer>();
				}
				// Delivered layers keep their world placement when moved under the parent.
				if (_adopted) _layers[layer].transform.SetParent(parent, true);
				// A slot the library left null keeps the renderer's existing material.
				if (layer < pieces.Length && pieces[layer] != null) _layers[layer].sharedMaterial = pieces[layer];
				var material = _layers[layer].sharedMaterial;
				_tierless[layer] = material;
				// The tint is read once here. Later material swaps by ApplyTier do not change
				// _colours.
				_colours[layer] = material != null && material.HasProperty(Colour) ? material.GetColor(Colour) : Color.white;
				_layers[layer].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
				_layers[layer].receiveShadows = false;
			}
			// The tier is applied before the mesh, so the first outline trace already sees the
			// final materials.
			ApplyTier();
			SetMesh(mesh);
		}

		private static Material[] Materials(Element element, EffectLibrary library) {
			switch (element) {
				case Element.Fire: return new[] {
					HazardView.MoltenMaterial(library.LavaCrust),
					// The soot-and-hot-stone skirt is its own layer, queued just under the glow.
					DangerLook.Queued(library.LavaCrust, 2987),
					DangerLook.Queued(library.LavaGlow, 2988)
				};
				case Element.Storm: return new[] { library.StormGroundGlow };
				// Ice and any other element fall here. Without a frost asset they get no layers at
				// all.
				default:
					// Every delivered child floor is kept: they share the one mesh.
					if (library.FrostGround != null) {
						var children = library.FrostGround.GetComponentsInChildren<MeshRenderer>(true);
						var materials = new Material[children.Length];
						for (var i = 0; i < children.Length; i++) materials[i] = children[i].sharedMaterial;
						return materials;
					}
					return Array.Empty<Material>();
			}
		}

		/// <param name="mesh">A floor slab the caller built and owns, or null to leave the surface
		/// showing nothing for now.</param>
		/// <summary>The mesh's UV density is <b>read off the mesh, not advertised by the caller</b>, and
		/// the outline is clipped again from the new geometry.</summary>
		public void SetMesh(Mesh mesh) {
			_mesh = mesh;
			if (mesh != null && mesh.vertexCount > 1) {
				// Any pair that is far enough apart gives the UV density: it has no meaningful
				// denominator over a sliver.
				var v = mesh.vertices;
				var u = mesh.uv;
				// The density is only measured when every vertex has a UV. Otherwise the previous
				// value stands.
				if (u.Length == v.Length)
					for (var i = 1; i < v.Length; i++)
						if ((v[i] - v[0]).sqrMagnitude > 0.01f) {
							UvPerMetre = (u[i] - u[0]).magnitude / (v[i] - v[0]).magnitude;
							break;
						}
			}
			// Every layer shares the one mesh.
			foreach (var layer in _layers) if (layer != null) layer.GetComponent<MeshFilter>().sharedMesh = mesh;
			RefreshOutline();
		}

		/// <summary>One frame of the surface. <paramref name="opacity"/> is the owner's arriving or
		/// leaving, blended over every layer's recipe value together so their ratios survive the fade.
		/// <paramref name="age"/> is applied unconditionally so a re-applied field knows its age.</summary>
		public void Draw(float age, float opacity, float ownerAlpha = 1f) {
			// For example, opacity 0.5 with ownerAlpha 0.8 fades every layer and the outline to
			// 0.4 of its recipe.
			var faded = Mathf.Clamp01(opacity) * Mathf.Clamp01(ownerAlpha);
			var chill = _element == Element.Frost ? Mathf.Clamp01(Chill) : 0f;
			for (var layer = 0; layer < _layers.Length; layer++) {
				var renderer = _layers[layer];
				renderer.enabled = faded > 0.001f && _mesh != null && _mesh.vertexCount > 0;
				if (!renderer.enabled) continue;
				renderer.GetPropertyBlock(_block);
				var colour = _colours[layer];
				// The lava skirt layer's alpha is 1.15, above one. Multiplied by 0.45 and the
				// fade, it gives 0.5175 at full opacity.
				if (_element == Element.Fire) colour = layer == 1 ? new Color(0.17f, 0.105f, 0.07f, 1.15f) : Color.white;
				else if (_element == Element.Storm) colour = new Color(0.64f, 0.45f, 1f, 1f);
				colour.r *= Brightness;
				colour.g *= Brightness;
				colour.b *= Brightness;
				colour.a *= faded * LayerOpacity(layer);
				if (chill > 0f) colour = Chilled(colour, chill);
				_block.SetColor(Colour, colour);
				_block.SetFloat(Age, age);
				if (_element == Element.Fire) {
					if (layer == 0) _block.SetColor(Char, HazardLook.Lava);
					// The drift speed is scaled by the measured UV density, so the flow moves at
					// the same metres per second on any slab size.
					_block.SetVector(Drift, new Vector4(0.0875f * UvPerMetre, 0.35f, 0f, 0f));
					_block.SetVector(Breath, new Vector4(3.2f, 0.3f, 1.5f, 0f));
					// All four pop slots are zeroed every frame, so values left in the shared
					// block from an earlier draw cannot carry over.
					foreach (var property in Pops) _block.SetVector(property, Vector4.zero);
				}
				renderer.SetPropertyBlock(_block);
			}
			var line = _hostile ? DangerLook.HostileRimAt(faded, 0f) :
				(_element == Element.Fire ? HazardLook.Lava : _element == Element.Frost ? HazardLook.FrostRim
				: HazardLook.StrikeMark);
			if (!_hostile) {
				line.a = faded;
				line.r *= Brightness;
				line.g *= Brightness;
				line.b *= Brightness;
				if (chill > 0f) {
					// The chilled edge is brightened towards 1.9×, then its alpha is reset,
					// because the lerp also scaled alpha.
					line = Color.Lerp(line, line * 1.9f, chill);
					line.a = faded;
				}
			}
			// The edge is 0.1 wide, and 0.22 when fully chilled. Only ice fields have chill above
			// zero.
			var edgeWidth = 0.1f * Mathf.Lerp(1f, ChillRimWidth, chill);
			foreach (var band in _outlines) {
				band.enabled = faded > 0.001f;
				band.startColor = band.endColor = line;
				// Only a changed width is assigned.
				if (band.widthMultiplier != edgeWidth) band.widthMultiplier = edgeWidth;
			}
			if (InUnion) {
				// A change of view is the pool's notice to rebuild.
				var drawn = faded > 0.001f && _mesh != null && _mesh.vertexCount > 0;
				// Only a change of visibility marks the pool dirty. Fade, colour and width are
				// read without forcing a rebuild.
				if (drawn != UnionShown) _union.MarkDirty();
				UnionShown = drawn;
				UnionFade = faded;
				UnionEdge = line;
				UnionWidth = edgeWidth;
			}
		}

		/// <summary>Shifts a colour toward the ice tint by <paramref name="chill"/>. The alpha <i>rises</i>
		/// instead of dimming, so the chilled body stays visible.</summary>
		public static Color Chilled(Color c, float chill) {
			var tinted = new Color(c.r * ChillTint.r, c.g * ChillTint.g, c.b * ChillTint.b, c.a);
			var colour = Color.Lerp(c, tinted * 1.35f, chill);
			// Alpha rises to 1.6× at full chill. For example, chill 0.5 gives 1.3×.
			colour.a = c.a * Mathf.Lerp(1f, 1.6f, chill);
			return colour;
		}

		/// <summary>Each layer's recipe opacity: the lower two lava and frost layers are fainter than the
		/// rest; a storm scorch draws at 0.85.</summary>
		private float LayerOpacity(int layer) {
			// Layers 0 and 1 draw at 0.45 for lava and 0.75 for ice. Later layers draw at full
			// recipe opacity.
			if (_element == Element.Fire) return layer >= 2 ? 1f : 0.45f;
			if (_element == Element.Frost) return layer >= 2 ? 1f : 0.75f;
			return 0.85f;
		}

		/// <summary>Stops drawing without forgetting the stored mesh, so a later <see cref="Draw"/> can
		/// show it again.</summary>
		public void Hide() {
			foreach (var layer in _layers) if (layer != null) layer.enabled = false;
			foreach (var band in _outlines) if (band != null) band.enabled = false;
			if (UnionShown) {
				UnionShown = false;
				_union?.MarkDirty();
			}
		}

		/// <summary>Clips the outline from the current mesh and traces it again.</summary>
		public void RefreshOutline() {
			ParkLines();
			try {
				Clip();
				TraceLines();
			} finally { ParkSpares(); }
		}

		/// <summary>Sets the outline from segment pairs rather than from the mesh. With
		/// <paramref name="ids"/>, each point is welded by its id (below <paramref name="idLimit"/>);
		/// otherwise by its rounded position.</summary>
		public void SetOutline(List<Vector3> segments, List<int> ids = null, int idLimit = 0) {
			ParkLines();
			try {
				_outlinePositions.Clear();
				_outlineWeld.Clear();
				_outlineEdges.Clear();
				if (ids != null) {
					// Growing the arrays zeroes every stamp. Resetting the generation to 0 means
					// the increment below yields 1, which no zeroed stamp matches.
					if (_weldSlot.Length < idLimit) {
						_weldSlot = new int[idLimit];
						_weldStamp = new int[idLimit];
						_weldGeneration = 0;
					}
					// Before the counter would overflow, stamps are cleared and counting restarts
					// at 1, so an old stamp cannot match by wraparound.
					if (++_weldGeneration == int.MaxValue) {
						Array.Clear(_weldStamp, 0, _weldStamp.Length);
						_weldGeneration = 1;
					}
					// Segments come in pairs. An odd trailing point is ignored. ids must hold an
					// entry for every point, each id below idLimit.
					for (var i = 0; i + 1 < segments.Count; i += 2)
						AddEdge(Weld(ids[i], segments[i]), Weld(ids[i + 1], segments[i + 1]));
				} else {
					for (var i = 0; i + 1 < segments.Count; i += 2)
						AddEdge(Weld(segments[i]), Weld(segments[i + 1]));
				}
				TraceLines();
			} finally { ParkSpares(); }
		}

		/// <summary>The field's hostile look; changing it restyles every outline, rejoins or leaves the
		/// pool and re-applies the layers' tier.</summary>
		public bool Hostile {
			get { return _hostile; }
			set {
				if (_hostile == value) return;
				_hostile = value;
				// The outlines carry the flag too, parked ones included.
				var line = LineMaterial();
				// Parked lines are restyled too, so reusing one later cannot bring back the old
				// look.
				foreach (var renderer in _outlines) if (renderer != null) renderer.sharedMaterial = line;
				foreach (var renderer in _spareOutlines) if (renderer != null) renderer.sharedMaterial = line;
				// A change of hostility can move the field into or out of the pool.
				if (_union != null) Rejoin();
				ApplyTier();
			}
		}

		/// <summary>Restores every live layer to its tierless material, stepped ten earlier in its queue
		/// while the field is not hostile and the material sits in the ground band.</summary>
		private void ApplyTier() {
			for (var layer = 0; layer < _layers.Length; layer++) {
				var source = _tierless[layer];
				if (_layers[layer] == null || source == null) continue;
				// A hostile field, or a material outside the ground band, keeps its source queue.
				// Otherwise the layer draws ten queue steps earlier. The tierless source is always
				// the starting point, so repeated calls never step twice.
				_layers[layer].sharedMaterial = _hostile || !DangerLook.InGroundBand(source.renderQueue)
					? source : DangerLook.Queued(source, source.renderQueue - 10);
			}
		}

		/// <summary>The pool this field is welded into, or null. Switching leaves the old pool and
		/// rejoins the new one.</summary>
		public HostileGroundUnion Union {
			get { return _union; }
			set {
				if (_union == value) return;
				// Leave happens before the swap, so the old pool drops this member while it is
				// still referenced.
				if (_union != null) _union.Leave(this);
				_union = value;
				Rejoin();
			}
		}

		private bool InUnion {
			// A field belongs in the pool when its hostility differs from the pool's Friendly
			// flag. A friendly pool also requires a matching element.
			get { return _union != null && _hostile != _union.Friendly && (!_union.Friendly || _union.Element == _element); }
		}

		/// <summary>The transform the pool's line is drawn within: the first layer's, or the root when
		/// there is none.</summary>
		internal Transform UnionFrame {
			get {
				return _layers.Length > 0 && _layers[0] != null ? _layers[0].transform : _root;
			}
		}

		internal Material UnionMaterial {
			get { return LineMaterial(); }
		}

		/// <summary>Silent, for a pool clearing one member off its own <c>Leave</c> — the pool is
		/// mid-removal, and asking it to leave would have it remove it again.</summary>
		internal void ForgetUnion(HostileGroundUnion union) {
			if (ReferenceEquals(_union, union)) _union = null;
		}

		/// <summary>Joins the pool when the field belongs in it, leaves it otherwise, and traces the
		/// outline again.</summary>
		private void Rejoin() {
			// Leaving a pool the field never joined goes through the same call.
			if (InUnion) _union.Join(this); else _union?.Leave(this);
			Retrace();
		}

		/// <summary>Traces the stored outline again without clipping it anew.</summary>
		private void Retrace() {
			// Without a library the trace is skipped. TraceLines reads the library's arc material.
			if (_library == null) return;
			ParkLines();
			try { TraceLines(); }
			finally { ParkSpares(); }
		}

		/// <summary>The mesh's UV density per metre, measured in <see cref="SetMesh"/>.</summary>
		public float UvPerMetre { get; set; } = 0.1f;

		/// <summary>A multiplier over the element's own brightness; 1 leaves it untouched.</summary>
		public float Brightness { get; set; } = 1f;

		/// <summary>How chilled the field is, from 0 to 1; applied to ice fields only.</summary>
		public float Chill { get; set; }

		private UnityEngine.LineRenderer Reuse(ulong hash) {
			for (int i = 0; i < _spareHashes.Count; i++) {
				if (_spareHashes[i] == hash && _spareOutlines[i] != null) {
					// Swap-remove keeps the two spare lists aligned in constant time. Order among
					// spares does not matter.
					var line = _spareOutlines[i]; int last = _spareOutlines.Count - 1;
					_spareOutlines[i] = _spareOutlines[last]; _spareHashes[i] = _spareHashes[last];
					_spareOutlines.RemoveAt(last); _spareHashes.RemoveAt(last);
					line.enabled = true;
					return line;
				}
			}
			return null;
		}

		private UnityEngine.LineRenderer Line() {
			if (_spareOutlines.Count > 0) {
				var line = _spareOutlines[_spareOutlines.Count - 1];
				_spareOutlines.RemoveAt(_spareOutlines.Count - 1); _spareHashes.RemoveAt(_spareHashes.Count - 1);
				line.enabled = true; return line;
			}
			// A new line sits 1 cm above the first floor layer so it draws over the surface. 0.04
			// is used when there are no layers.
			var lift = _layers.Length != 0 ? _root.InverseTransformPoint(_layers[0].transform.position).y : 0.04f;
			var created = NewOutline(_root, "Ground outer outline", LineMaterial());
			created.transform.localPosition = Vector3.up * (lift + 0.01f);
			return created;
		}

		/// <summary>
		/// The outline host is turned 90° about X, which maps local (a, b, c) to (a, -c, b).
		/// Feeding it (x, z, -y) lands the point back at the mesh's (x, y, z).
		/// </summary>
		private Vector3 EdgePoint(int index) { var p = _outlinePositions[index]; return new Vector3(p.x, p.z, -p.y); }

		private int Weld(int id, Vector3 point) {
			// A second use of the same id in this outline returns the corner it was given first,
			// whatever position comes with it.
			if (_weldStamp[id] == _weldGeneration) return _weldSlot[id];
			_weldStamp[id] = _weldGeneration;
			_weldSlot[id] = _outlinePositions.Count;
			_outlinePositions.Add(point);
			return _weldSlot[id];
		}

		private int Weld(Vector3 point) {
			var key = WeldKey(point);
			// Positions within 0.1 mm weld into one corner.
			var slot = _outlineWeld.GetOrAdd(key, _outlinePositions.Count);
			if (slot == _outlinePositions.Count) _outlinePositions.Add(point);
			return slot;
		}

		private void AddEdge(int a, int b) {
			// A degenerate edge, made when two corners weld together, is dropped so it cannot
			// count as an outline edge.
			if (a == b) return;
			// The smaller id goes in the high half, so an edge gets the same key whichever
			// direction a triangle walks it. Two faces sharing an edge then add to one count.
			var key = a < b ? (long)a << 32 | (uint)b : (long)b << 32 | (uint)a;
			_outlineEdges.Increment(key);
		}

		private static long Round(float v) {
			// Rounds half away from zero, so 0.5 and -0.5 both round away from zero and the
			// rounding is symmetric about zero.
			return (long)(v >= 0f ? v + 0.5f : v - 0.5f);
		}

		/// <summary>A position rounded to a tenth of a millimetre and packed into 22, 20 and 22 bits.</summary>
		private static long WeldKey(Vector3 p) {
			// Each axis is rounded to 0.1 mm and offset to be non-negative. X and z get 22 bits
			// (2^21 = 2097152, about ±209.7 m) and y gets 20 bits (2^19 = 524288, about ±52.4 m).
			// For example, x = 1.23456 gives 12346 + 2097152.
			var x = Round(p.x * 10000f) + 2097152L;
			var y = Round(p.y * 10000f) + 524288L;
			var z = Round(p.z * 10000f) + 2097152L;
			// 22 + 20 + 22 = 64 bits, so the three fields fill the long exactly, with x in the top
			// 22.
			return (x & 4194303L) << 42 | (y & 1048575L) << 22 | z & 4194303L;
		}

		/// <summary>Welds the mesh's corners and counts the edges of its visible part: a triangle whose
		/// corners all have vertex alpha of at least one half counts whole, one partly inside is cut at
		/// the half-alpha crossing.</summary>
		private void Clip() {
			_outlinePositions.Clear();
			_outlineWeld.Clear();
			_outlineEdges.Clear();
			if (_mesh == null || _mesh.vertexCount == 0 || _library.ArcMaterial == null) return;
			var vertices = _outlineVertices;
			_mesh.GetVertices(vertices);
			var colours = _outlineColours;
			_mesh.GetColors(colours);
			// The extra quarter, plus four, is headroom for the cut points that partial triangles
			// add after the vertex pass.
			var capacity = vertices.Count + vertices.Count / 4 + 4;
			var positions = _outlinePositions;
			positions.Clear();
			if (positions.Capacity < vertices.Count) positions.Capacity = Math.Max(capacity, positions.Capacity * 2);
			var alpha = _outlineAlpha;
			alpha.Clear();
			if (alpha.Capacity < vertices.Count) alpha.Capacity = Math.Max(capacity, alpha.Capacity * 2);
			var weld = _outlineWeld;
			weld.Clear();
			weld.EnsureCapacity(capacity);
			if (_outlineIndex.Length < vertices.Count)
				Array.Resize(ref _outlineIndex, Math.Max(vertices.Count, _outlineIndex.Length * 2));
			var index = _outlineIndex;
			for (var v = 0; v < vertices.Count; v++) {
				var point = vertices[v];
				var slot = weld.GetOrAdd(WeldKey(point), positions.Count);
				if (slot == positions.Count) {
					positions.Add(point);
					// A mesh without per-vertex colours counts every corner as fully inside.
					alpha.Add(colours.Count == vertices.Count ? colours[v].a / 255f : 1f);
				}
				// Maps each raw vertex to its welded corner. Duplicate vertices at a UV or normal
				// seam then share one id, and the seam does not read as an outline.
				index[v] = slot;
			}
			var edges = _outlineEdges;
			edges.Clear();
			var triangles = _outlineTriangles;
			triangles.Clear();
			for (var sub = 0; sub < _mesh.subMeshCount; sub++) {
				_mesh.GetTriangles(_outlineSubmesh, sub);
				triangles.AddRange(_outlineSubmesh);
			}
			edges.EnsureCapacity(triangles.Count / 2 + vertices.Count);
			var polygon = _outlinePolygon;
			for (var t = 0; t < triangles.Count; t += 3) {
				var a = index[triangles[t]];
				var b = index[triangles[t + 1]];
				var c = index[triangles[t + 2]];
				var inA = alpha[a] >= 0.5f;
				var inB = alpha[b] >= 0.5f;
				var inC = alpha[c] >= 0.5f;
				if (inA && inB && inC) {
					AddEdge(a, b);
					AddEdge(b, c);
					AddEdge(c, a);
				} else if (inA || inB || inC) {
					polygon.Clear();
					for (var k = 0; k < 3; k++) {
						var from = index[triangles[t + k]];
						// Walking the triangle's own winding keeps the kept corners and the cut
						// points in perimeter order.
						var to = index[triangles[t + (k + 1) % 3]];
						var fromIn = alpha[from] >= 0.5f;
						var toIn = alpha[to] >= 0.5f;
						if (fromIn) polygon.Add(from);
						if (fromIn != toIn) {
							// Linear solve for alpha = 0.5 along the edge. With alpha 0.2 at one
							// end and 0.8 at the other, t = 0.3 / 0.6 = 0.5. fromIn != toIn
							// guarantees the two alphas differ, so the divisor is never zero.
							var cut = Vector3.Lerp(positions[from], positions[to],
								(0.5f - alpha[from]) / (alpha[to] - alpha[from]));
							// Cut points are welded like corners. Two triangles cutting their
							// shared edge then reach the same id, and the cut-to-cut edge between
							// them counts twice and stays interior.
							var slot = weld.GetOrAdd(WeldKey(cut), positions.Count);
							if (slot == positions.Count) {
								positions.Add(cut);
								alpha.Add(0.5f);
							}
							polygon.Add(slot);
						}
					}
					// One inside corner leaves a three-point polygon, two inside leave four. Its
					// edges are counted like a whole triangle's.
					for (var k = 0; k < polygon.Count; k++) AddEdge(polygon[k], polygon[(k + 1) % polygon.Count]);
				}
			}
		}

		private void TraceLines() {
			UnionPoints.Clear(); UnionLoopEnds.Clear(); UnionExtent = 0f;
			// The pool is told before any early return, because the member's loops were just
			// cleared.
			if (InUnion) _union.MarkDirty();
			if (_library.ArcMaterial == null) return;
			// Exactly one use means an outline edge; an edge shared by two faces is interior.
			var points = _outlinePositions;
			var boundary = _outlineBoundary;
			boundary.Clear();
			var count = points.Count;
			var edgeCount = 0;
			// The adjacency is laid out in compressed-row form. degree counts outline edges per
			// corner, start holds their prefix sums, and link and linkEdge hold each corner's
			// neighbours and edge numbers in its own slice.
			if (_outlineDegree.Length < count) _outlineDegree = new int[Math.Max(count, _outlineDegree.Length * 2)];
			if (_outlineLinkStart.Length < _outlineDegree.Length + 1) _outlineLinkStart = new int[_outlineDegree.Length + 1];
			var degree = _outlineDegree; Array.Clear(degree, 0, count);
			for (var i = 0; i < _outlineEdges.Count; i++) {
				// A count of one marks an outline edge. Two or more means faces share it.
				if (_outlineEdges.ValueAt(i) != 1) continue;
				var key = _outlineEdges.KeyAt(i);
				var a = (int)(key >> 32); var b = (int)(key & 0xffffffffL);
				// A corner is listed in boundary the first time it appears, so each corner is
				// listed once.
				if (degree[a]++ == 0) boundary.Add(a); if (degree[b]++ == 0) boundary.Add(b); edgeCount++;
			}
			// `degree` becomes each corner's fill cursor.
			var start = _outlineLinkStart; start[0] = 0;
			for (var i = 0; i < count; i++) start[i + 1] = start[i] + degree[i];
			if (_outlineLink.Length < edgeCount * 2) {
				_outlineLink = new int[Math.Max(edgeCount * 2, _outlineLink.Length * 2)];
				_outlineLinkEdge = new int[_outlineLink.Length];
			}
			if (_outlineUsed.Length < edgeCount) _outlineUsed = new bool[Math.Max(edgeCount, _outlineUsed.Length * 2)];
			var link = _outlineLink;
			var linkEdge = _outlineLinkEdge;
			var used = _outlineUsed;
			// degree is zeroed here so the second pass can reuse it as each corner's write cursor
			// within its slice.
			Array.Clear(degree, 0, count);
			for (int pair = 0, i = 0; i < _outlineEdges.Count; i++) {
				if (_outlineEdges.ValueAt(i) != 1) continue;
				var key = _outlineEdges.KeyAt(i);
				var a = (int)(key >> 32); var b = (int)(key & 0xffffffffL);
				var aj = start[a] + degree[a]++; var bj = start[b] + degree[b]++;
				link[aj] = b; linkEdge[aj] = pair;
				link[bj] = a; linkEdge[bj] = pair;
				used[pair++] = false;
			}
			// Boundary ids are walked in first-reference order, each unused edge starting a new contour.
			foreach (var corner in boundary) {
				for (var j = start[corner]; j < start[corner + 1]; j++) {
					if (used[linkEdge[j]]) continue;
					var contour = _outlinePoints; contour.Clear();
					int previous = corner, next = link[j];
					contour.Add(EdgePoint(previous)); used[linkEdge[j]] = true;
					// The step limit bounds the walk at one pass over every boundary corner, so a
					// malformed ring cannot loop forever.
					for (var steps = 0; steps <= boundary.Count; steps++) {
						if (next == corner) break;
						contour.Add(EdgePoint(next));
						var nextStart = start[next]; var remaining = start[next + 1] - nextStart;
						// A corner with no outline edge ends the contour here, leaving it open.
						if (remaining == 0) break;
						// Takes the neighbour that does not lead back. This assumes at most two
						// outline edges meet at a corner. At a corner shared by more, the walk
						// takes the first or second link.
						var onward = link[nextStart] == previous && remaining > 1 ? nextStart + 1 : nextStart;
						if (used[linkEdge[onward]]) break;
						used[linkEdge[onward]] = true;
						previous = next; next = link[onward];
					}
					// Fewer than three points cannot enclose anything and are not drawn.
					if (contour.Count < 3) continue;
					if (InUnion) {
						// The pool draws its joined loop once, in one width.
						foreach (var point in contour) {
							// After EdgePoint, x and y are the mesh's x and z, which form the
							// pool's floor plane.
							UnionPoints.Add(new Vector2(point.x, point.y));
							// UnionExtent is the largest absolute coordinate on either axis, a
							// square reach rather than a radius.
							UnionExtent = Mathf.Max(UnionExtent, Mathf.Abs(point.x), Mathf.Abs(point.y));
						}
						UnionLoopEnds.Add(UnionPoints.Count);
						continue;
					}
					var hash = Hash(contour);
					// A parked line whose hash matches already holds these points, so it is reused
					// without uploading or simplifying them again.
					var band = Reuse(hash);
					if (band == null) {
						band = Line();
						band.positionCount = contour.Count;
						var best = new Unity.Collections.NativeArray<Vector3>(contour.Count, Unity.Collections.Allocator.Temp);
						for (var pointIndex = 0; pointIndex < contour.Count; pointIndex++) best[pointIndex] = contour[pointIndex];
						band.SetPositions(best);
						best.Dispose();
						// Drops points that lie within 5 mm of the line, such as runs along a
						// straight capsule side.
						band.Simplify(0.005f);
					}
					_outlines.Add(band);
					_outlineHashes.Add(hash);
				}
			}
		}

		/// <summary>An order-sensitive hash of a loop's points, so a parked line still holding the same
		/// loop can be reused as it is.</summary>
		private static ulong Hash(List<Vector3> points) {
			// 64-bit FNV-1a offset and prime. The point count is folded in first, so loops of
			// different lengths start from different seeds. The raw float bits are hashed, so -0
			// and 0 differ.
			ulong h = 14695981039346656037UL ^ (ulong)points.Count;
			for (var i = 0; i < points.Count; i++) {
				var p = points[i];
				h = (h ^ (uint)BitConverter.SingleToInt32Bits(p.x)) * 1099511628211UL;
				h = (h ^ (uint)BitConverter.SingleToInt32Bits(p.y)) * 1099511628211UL;
				h = (h ^ (uint)BitConverter.SingleToInt32Bits(p.z)) * 1099511628211UL;
			}
			// Zero is mapped to one, so no loop ever hashes to zero.
			return h == 0 ? 1UL : h;
		}

		/// <summary>The recipe every outline shares: a closed local-space line lying flat on the floor.</summary>
		internal static UnityEngine.LineRenderer NewOutline(Transform parent, string name, Material material) {
			var host = new GameObject(name);
			host.transform.SetParent(parent, false);
			host.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
			var outline = host.AddComponent<UnityEngine.LineRenderer>();
			outline.sharedMaterial = material;
			outline.useWorldSpace = false;
			outline.loop = true;
			outline.alignment = UnityEngine.LineAlignment.TransformZ;
			outline.widthMultiplier = 0.1f;
			outline.numCornerVertices = 0;
			outline.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			outline.receiveShadows = false;
			return outline;
		}

		public void Dispose() {
			// Leave the pool first, so it stops drawing this member's border.
			if (_union != null) { _union.Leave(this); _union = null; }
			Hide();
			// Adopted layers were delivered by the caller and are left to it. Only the root is
			// released.
			if (!_adopted) {
				foreach (var layer in _layers) if (layer != null && !layer.transform.IsChildOf(_root)) Release(layer.gameObject);
			}
			if (_root != null) Release(_root.gameObject);
		}

		private static void Release(UnityEngine.Object value) {
			// Outside play mode, deferred Destroy is not available, so the object is destroyed
			// immediately.
			if (Application.isPlaying) UnityEngine.Object.Destroy(value);
			else UnityEngine.Object.DestroyImmediate(value);
		}
	}
}
