/*
 * Turns the Rime Lich's frost patches into signed distances on a square grid around the boss seat,
 * and meshes the grid as a standing frost sheet plus a separate Shatter fill and rim. Draw runs
 * each tick: it cuts the grid once per seat, keeps retrying the room kit lookup, and passes a
 * changed patch list to Update. Update diffs that list against the last drawn one, clears and
 * restamps only the changed boxes, remeshes the marked blocks, and hands the lowest changed block
 * to Combine for packing. The three float grids, the per-block pieces and rims, the packed arrays
 * and their offsets are shared state, and a block is meshed only after its cells are summed. The
 * blast mesh is cut from the blast grids while frost stands and is then repainted each frame by
 * vertex colour alone.
 */
using System;
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Conflux.Presentation
{
    /// <summary>
    /// The Rime Lich's standing frost field, and his Shatter as a body of the world rather than a bar under him.
    ///
    /// The patches' distances are summed into one field sampled on a 0.125 metre grid; every cell under some contour goes solid and its edge is where the
    /// contours cross. The field is meshed in blocks, and only the blocks around the patches that changed are re-summed and re-meshed.
    ///
    /// The holding body is the kit's FrostDecal: one MeshRenderer per layer of its prefab, all sharing the one mesh, each layer with its own material.
    /// </summary>
    public sealed class LichFrostView
    {
        /// <summary>The field's grid spacing.</summary>
        public const float Step = 0.125f;

        /// <summary>
        /// Grid steps per block side, so a block spans 16 × 0.125 = 2 metres across 17 grid lines,
        /// the last of which it shares with the next block.
        /// </summary>
        private const int Block = 16;

        public static readonly Color BlastFlash = new Color(1.9f, 2.3f, 2.8f, 1f);

        /// <summary>How quickly the Shatter's fill drains once it has been cast.</summary>
        public const float BlastFadeSeconds = 0.55f;

        /// <summary>How quickly the standing frost goes once the sim no longer has it.</summary>
        public const float GoneSeconds = 0.4f;

        /// <summary>How much brighter the standing frost's ground is held while the Shatter is charging.</summary>
        public const float ChargeGlow = 0.7f;

        /// <summary>
        /// Cached property id for every _Color read and write: on the layer materials, the shared
        /// property block and the blast material.
        /// </summary>
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        // After this many changed regions the general path is the cheaper one anyway.
        private const int MaxDirty = 48;

        private const float Margin = 0.25f;

        // Any cell's reading from a patch nowhere near it.
        private const float Far = 10000f;

        private readonly Transform _root;
        /// <summary>
        /// The root's world position at construction; every frost, rim and blast vertex is written
        /// relative to this point.
        /// </summary>
        private readonly Vector3 _rootAt;
        private readonly EffectLibrary _effects;

        private ElementalGroundSurface _groundSurface;
        private Material _blastMaterial;

        // One shared dynamic mesh per quad; each ground layer is its own MeshRenderer over it.
        private Mesh _frostMesh;
        /// <summary>
        /// Standing-frost rim mesh, made only when the kit has a frost rim material; Combine fills
        /// it from the blocks' marched rims.
        /// </summary>
        private Mesh _frostRimMesh;
        private Mesh _blastMesh;
        private Mesh _blastRimMesh;

        /// <summary>
        /// One property block reused for every colour write; each write first reads the renderer's
        /// current block into it, so other properties survive.
        /// </summary>
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

        // One MeshRenderer per layer of the decal's prefab, over the same dynamic mesh, with each layer's authored colour.
        private readonly List<MeshRenderer> _layers = new List<MeshRenderer>();
        /// <summary>
        /// Each layer's authored _Color (white when the material has none), parallel to _layers by
        /// index, so PaintFrost can scale it each frame.
        /// </summary>
        private readonly List<Color> _layerColours = new List<Color>();
        /// <summary>
        /// Frame of the last kit lookup; starting far in the past lets the first FindKit call past
        /// its 30-frame gate.
        /// </summary>
        private int _kitLookFrame = -1000;
        /// <summary>
        /// Set once a kit is found, and never reset, so the kit is not looked up again even after
        /// Clear.
        /// </summary>
        private bool _kitDone;

        /// <summary>
        /// The grid's corner in sim space, snapped down to a room-cell multiple by EnsureGrid.
        /// </summary>
        private Vec2 _origin;
        /// <summary>
        /// The seat the grid was last cut for; a different seat rebuilds every grid array.
        /// </summary>
        private Vec2 _seat = Vec2.Zero;
        /// <summary>
        /// Grid lines per side, so the field has _n × _n points; it is zero until a boss has been
        /// seen, and Draw returns early while it is.
        /// </summary>
        private int _n;
        private int _blocks;
        /// <summary>
        /// Frost signed distance per grid point, row-major at j * _n + i; negative inside a patch,
        /// Far where no patch has been stamped.
        /// </summary>
        private float[] _frost;
        /// <summary>
        /// Per point, the distance past the blast capsule's radius, negative inside the blast, kept
        /// as the minimum over all patches.
        /// </summary>
        private float[] _blastD;
        /// <summary>
        /// Per point, the distance to the blast capsule's axis divided by its radius, so 1 lies on
        /// the radius; PaintBlast sweeps its fill front along this value.
        /// </summary>
        private float[] _blastQ;

        // Every grid line's position on the ground, and a box's frame per grid line, computed once per band rather than once per cell.
        private SimScalar[] _gridX;
        private SimScalar[] _gridY;
        /// <summary>
        /// Per grid column, its x offset from a box patch's centre times the box axis's X and Y
        /// parts; refilled by each Stamp of a box.
        /// </summary>
        private SimScalar[] _boxXX;
        private SimScalar[] _boxXY;

        /// <summary>
        /// Per grid column, its x offset from the current capsule's start, refilled by each Stamp
        /// over the window it stamps.
        /// </summary>
        private float[] _stampX;
        /// <summary>
        /// Grid point to blast vertex index during BuildBlast; every entry it touches is set back
        /// to -1 at the end, so the array reads -1 everywhere between builds.
        /// </summary>
        private int[] _index;
        /// <summary>
        /// Each grid line's position relative to the root, used for blast vertex positions.
        /// </summary>
        private float[] _localX;
        private float[] _localZ;
        private int _blastVertexCount;

        /// <summary>
        /// Cached marched blast rim per block, re-marched only when that block's _rimValid entry is
        /// false.
        /// </summary>
        private Rim[] _rims;
        /// <summary>
        /// False when a block's blast distances may have changed since its rim was last marched;
        /// MarkBlock and Stamp's grown path clear it.
        /// </summary>
        private bool[] _rimValid;

        /// <summary>
        /// Meshed frost per block; null for a block with no triangles, which Combine skips and a
        /// full rebuild uses to find blocks to empty.
        /// </summary>
        private Piece[] _pieces;
        /// <summary>
        /// Paired with _dirtyBlocks so a block is listed for remeshing once, however many changed
        /// boxes reach it.
        /// </summary>
        private bool[] _dirtyBlock;
        private bool[] _blastBlock;
        private readonly List<int> _dirtyBlocks = new List<int>();
        /// <summary>
        /// The patch list the field currently reflects; Update diffs the next list against it, and
        /// emptying it forces a full restamp.
        /// </summary>
        private readonly List<FrostPatch> _drawn = new List<FrostPatch>();

        /// <summary>
        /// Copy of the last non-empty frost list, kept after the sim drops it so TryShattered can
        /// still hand it out briefly.
        /// </summary>
        private readonly List<FrostPatch> _patches = new List<FrostPatch>();
        /// <summary>
        /// Patches stamped by lowering only, without a clear: newly appended patches and the added
        /// stretch of capsules that grew.
        /// </summary>
        private readonly List<FrostPatch> _grown = new List<FrostPatch>();
        /// <summary>
        /// Boxes as (min x, min y, max x, max y) whose cells must be cleared and summed again.
        /// </summary>
        private readonly List<Vector4> _dirty = new List<Vector4>();
        /// <summary>
        /// Each current patch's reach box, built once per partial Update and tested against every
        /// dirty box.
        /// </summary>
        private readonly List<Vector4> _reach = new List<Vector4>();
        private readonly List<Vector3> _vertices = new List<Vector3>();
        private readonly List<int> _triangles = new List<int>();
        /// <summary>
        /// Grid points given blast vertices in the last build, in vertex order, so entry k is both
        /// the k-th vertex and the k-th slot of the per-cell blast caches.
        /// </summary>
        private readonly List<int> _blastCells = new List<int>();

        // A block's own vertex table and grid line positions.
        private readonly int[] _local = new int[(Block + 1) * (Block + 1)];
        private readonly float[] _blockX = new float[Block + 1];
        private readonly float[] _blockZ = new float[Block + 1];
        /// <summary>
        /// Sheet uv per block line, in room cells measured from the block's half-cell point.
        /// </summary>
        private readonly float[] _blockU = new float[Block + 1];
        private readonly float[] _blockV = new float[Block + 1];

        // The field's summed mesh, packed block by block.
        private Vector3[] _packedVertices = new Vector3[0];
        private Vector2[] _packedUvs = new Vector2[0];
        private Color32[] _packedColours = new Color32[0];
        private int[] _packedTriangles = new int[0];
        /// <summary>
        /// Where each block's vertices and indices start in the packed arrays, so Combine can
        /// resume at the first changed block without recopying the blocks before it.
        /// </summary>
        private int[] _packedVertexAt = new int[0];
        private int[] _packedIndexAt = new int[0];
        /// <summary>
        /// False until the first pack and again after EnsureGrid resizes; while false, Combine
        /// packs from block 0.
        /// </summary>
        private bool _packedValid;

        // What the Shatter was while the patch stood: its cover per cell and each cell's distance to its capsule's axis.
        private float[] _blastInside = new float[0];
        private float[] _blastDepth = new float[0];
        /// <summary>
        /// Per blast vertex colour, rewritten by PaintBlast every frame and pushed to the blast
        /// mesh.
        /// </summary>
        private Color[] _blastColours = new Color[0];

        /// <summary>
        /// Blast fill vertex positions, grown by doubling with a floor of 1024 entries.
        /// </summary>
        private Vector3[] _blastVertices = new Vector3[0];
        private int[] _blastTriangles = new int[0];
        private readonly List<Vector3> _blastRimVertices = new List<Vector3>();
        private readonly List<int> _blastRimTriangles = new List<int>();

        /// <summary>
        /// Outline points and their ids, gathered from every piece and handed to the ground
        /// surface.
        /// </summary>
        private readonly List<Vector3> _outline = new List<Vector3>();
        private readonly List<int> _outlineIds = new List<int>();

        /// <summary>
        /// Last frost signature; Signature never returns 0, so setting this to 0 forces the next
        /// Draw down the changed path.
        /// </summary>
        private uint _sig;
        /// <summary>
        /// True while the sim reports a non-empty frost list.
        /// </summary>
        private bool _hasFrost;
        /// <summary>
        /// When the frost left; drives the GoneSeconds fade and TryShattered's grace window.
        /// </summary>
        private float _goneAt = float.NegativeInfinity;
        /// <summary>
        /// When OnShattered was called; negative infinity while charging or idle.
        /// </summary>
        private float _blastAt = float.NegativeInfinity;

        /// <summary>
        /// When the wind-up ended without a cast: the start of the telegraph's short drop.
        /// </summary>
        private float _blastEndAt = float.NegativeInfinity;
        /// <summary>
        /// Whether the blast mesh matches the current frost; reset whenever the frost list or the
        /// grid changes, so the next charging frame rebuilds it.
        /// </summary>
        private bool _blastBuilt;
        /// <summary>
        /// True from the first charging frame until HideBlast.
        /// </summary>
        private bool _blastShown;
        /// <summary>
        /// Set on the first frame after a wind-up that ended with no cast, so _blastEndAt is
        /// stamped only once.
        /// </summary>
        private bool _blastPopped;

        /// <summary>
        /// Mesh writes skip bounds recalculation; Combine sets the whole grid's bounds itself.
        /// </summary>
        private const MeshUpdateFlags NoBounds = MeshUpdateFlags.DontRecalculateBounds;
        private MeshRenderer _frostRim;
        private MeshRenderer _blast;
        private MeshRenderer _blastRim;
        private Material _blastRimMaterial;

        /// <summary>
        /// Creates the root object under parent; the renderers wait for FindKit, once a room and
        /// its kit exist.
        /// </summary>
        public LichFrostView(Transform parent, EffectLibrary effects = null)
        {
            _effects = effects;
            _root = new GameObject("LichFrost").transform;
            _root.SetParent(parent, false);
            // Set in world space after parenting; _rootAt captures this point for every later
            // vertex.
            _root.position = new Vector3(0f, 0.012f, 0f);
            _rootAt = _root.position;
        }

        /// <summary>The patches to read once the Shatter has gone off: the standing field, while it stands or has only just gone.</summary>
        public bool TryShattered(out IReadOnlyList<FrostPatch> patches)
        {
            patches = _patches;
            // Also true for 0.3 seconds after the sim's frost has gone, so a read that lands just
            // after the drop still gets the last list.
            return _patches.Count > 0 && (_hasFrost || Time.time - _goneAt < 0.3f);
        }

        /// <summary>The Shatter has been cast; its fill now drains.</summary>
        public void OnShattered()
        {
            // Draw starts the fill's fade from this time once the wind-up is over; any charging
            // frame after this resets it.
            _blastAt = Time.time;
        }

        /// <summary>
        /// Draws the lich's standing frost and its Shatter for the current tick: his own field while the line is charging, and the burst once it has been cast.
        /// </summary>
        public void Draw(SimWorld world, float fine)
        {
            var boss = world.Boss;
            // Only a CatacombBoss carries a lich state; any other boss leaves frost null, which
            // reads as no frost.
            var lich = boss?.Kind == EnemyKind.CatacombBoss ? boss.Lich : null;
            var frost = lich?.Frost;

            // The grid is cut once, keyed to his seat.
            if (boss != null)
            {
                // Without a boss the existing grid is kept and drawing carries on, so frost
                // already drawn can still fade.
                EnsureGrid(boss.Seat);
            }

            // No grid has been cut yet, so there is nothing to draw into.
            if (_n == 0)
            {
                return;
            }

            // Retries the kit lookup until a room with a kit exists; a successful lookup zeroes
            // _sig, so the test below rebuilds the field.
            FindKit();
            // Any change to a patch's shape, end points or width changes this word and sends the
            // new list through Update.
            var sig = Signature(frost);
            if (sig != _sig)
            {
                _sig = sig;
                if (frost != null && frost.Count > 0)
                {
                    // Update diffs against _drawn, so it runs before the copy; _patches is only
                    // the list TryShattered hands out.
                    Update(frost);
                    _patches.Clear();
                    _patches.AddRange(frost);
                    _hasFrost = true;
                    _goneAt = float.NegativeInfinity;
                    // The blast geometry was cut from the old frost, so the next charging frame
                    // rebuilds it.
                    _blastBuilt = false;
                }
                else
                {
                    // Forgetting _drawn makes the next non-empty list restamp the whole grid
                    // instead of diffing against frost that has gone; the mesh itself is left to
                    // fade.
                    _drawn.Clear();
                    if (_hasFrost)
                    {
                        _hasFrost = false;
                        // Only the change from frost to none starts the fade; later empty lists
                        // keep the first time.
                        _goneAt = Time.time;
                    }
                }
            }

            // The standing frost glows up while the Shatter charges, and fades once the frost has gone.
            var ai = boss?.Ai ?? default;
            // Charging means the lich's AI is in the Shatter's wind-up while frost stands.
            var committed = lich != null && ai.State.Attack == AiAttack.Shatter && ai.State.Stage == AiStage.WindUp && _hasFrost;
            
            // The wind-up's phase, clamped to 0..1. Example: load 0.5 gives a glow of 1 + 0.7 ×
            // 0.25 = 1.175, and load 1 gives 1.7.
            var load = committed ? Mathf.Clamp01(StateClock.Phase(ai, fine)) : 0f;
            // Example: 0.2 seconds after the frost went, strength is 1 - 0.2 / 0.4 = 0.5; it
            // reaches 0 at 0.4 seconds and stays there.
            var strength = _hasFrost ? 1f : 1f - Mathf.Clamp01((Time.time - _goneAt) / GoneSeconds);
            PaintFrost(strength, 1f + ChargeGlow * load * load);

            if (committed)
            {
                // Built on the first charging frame for this frost and afterwards only repainted,
                // since its geometry depends only on the blast grids.
                if (!_blastBuilt)
                {
                    BuildBlast();
                    _blastBuilt = true;
                }

                _blastShown = true;
                _blastPopped = false;
                // An OnShattered that came before or during the wind-up is discarded; only a cast
                // after the last charging frame starts the fade.
                _blastAt = float.NegativeInfinity;
                // The wind-up's remaining seconds (ticks left times the tick length, never below
                // zero) set the commit flash, scaled by the player's flash preference.
                var flash = DangerLook.Flash(
                    TelegraphView.CommitFlash(Mathf.Max(0f, (ai.StateEndTick - fine)
                                             * (float)Tuning.TickSeconds)),
                    Preferences.FlashScale);

                // The fill's front sits at load, so it sweeps outward through the blast as the
                // wind-up runs.
                PaintBlast(load, EnemyLook.TelegraphColour, flash, 1f, false);
            }
            else if (_blastShown)
            {
                // A cast was seen: the fill shows solid in the strike colour and drains over
                // BlastFadeSeconds.
                if (!float.IsNegativeInfinity(_blastAt))
                {
                    var t = Mathf.Clamp01((Time.time - _blastAt) / BlastFadeSeconds);
                    if (t >= 1f)
                    {
                        HideBlast();
                    }
                    else
                    {
                        var colour = LichLook.StrikeFlash(t);
                        // Example: halfway through the fade, t = 0.5, the fade factor is 0.5^1.4 ≈
                        // 0.38.
                        PaintBlast(1f, colour, 0f, Mathf.Pow(1f - t, 1.4f), true);
                    }
                }
                else
                {
                    // The wind-up ended with no cast seen: the telegraph drops over 0.15 seconds,
                    // with its flash and fade falling together.
                    if (!_blastPopped)
                    {
                        _blastPopped = true;
                        _blastEndAt = Time.time;
                    }

                    // Example: 0.075 seconds after the end, rise is 0.5, so the flash input and
                    // the fade are both 0.5.
                    var rise = (Time.time - _blastEndAt) / 0.15f;
                    if (rise >= 1f)
                    {
                        HideBlast();
                    }
                    else
                    {
                        PaintBlast(1f, EnemyLook.TelegraphColour,
                            DangerLook.Flash(1f - rise, Preferences.FlashScale), 1f - rise, false);
                    }
                }
            }
        }

        /// <summary>Puts both away for a new room's arena.</summary>
        public void Clear()
        {
            // The grid, kit and _drawn are kept; with _sig at 0, the next Draw acts on whatever
            // the sim then reports, and a non-empty list is diffed against the old _drawn.
            _hasFrost = false;
            _goneAt = float.NegativeInfinity;
            _sig = 0;
            PaintFrost(0f, 1f);
            HideBlast();
            _patches.Clear();
        }

        /// <summary>
        /// Releases the ground surface, every mesh and both run-time materials this view made;
        /// destroying the root also destroys its child renderers.
        /// </summary>
        public void Destroy()
        {
            _groundSurface?.Dispose();
            _groundSurface = null;
            foreach (var mesh in new[] { _frostMesh, _frostRimMesh, _blastMesh, _blastRimMesh })
            {
                if (mesh != null)
                {
                    Object.Destroy(mesh);
                }
            }

            if (_blastMaterial != null)
            {
                Object.Destroy(_blastMaterial);
            }

            if (_blastRimMaterial != null)
            {
                Object.Destroy(_blastRimMaterial);
            }

            if (_root != null)
            {
                Object.Destroy(_root.gameObject);
            }
        }

        // The grid, sized once per seat: the boss arena and three metres past it, snapped to room cells.
        private void EnsureGrid(Vec2 seat)
        {
            // Same seat with an existing grid: nothing to do, so the field survives from draw to
            // draw.
            if (_n > 0 && seat.X == _seat.X && seat.Y == _seat.Y)
            {
                return;
            }

            _seat = seat;
            // The half-extent around the seat: the arena radius plus a fixed margin in sim units.
            float reach = (float)(Tuning.BossArenaRadius + SimScalar.FromRaw(12884901888L));
            float grid = (float)RoomGrid.CellSize;
            // Example: a seat at x = 7 with a reach of 10 and 2 metre cells floors (7 - 10) / 2 =
            // -1.5 to -2, so the origin x is -4.
            _origin = new Vec2(
                SimScalar.FromSingle(Mathf.Floor(((float)seat.X - reach) / grid) * grid),
                SimScalar.FromSingle(Mathf.Floor(((float)seat.Y - reach) / grid) * grid));

            // Counted on X only and used for both axes, so the grid is square. Example: (17 -
            // (-4)) / 2 = 10.5 rounds up to 11, plus one gives 12 blocks.
            _blocks = Mathf.CeilToInt((((float)seat.X + reach) - (float)_origin.X) / grid) + 1;
            // Neighbouring blocks share their edge line, so 12 blocks need 12 × 16 + 1 = 193
            // lines.
            _n = _blocks * Block + 1;
            _gridX = new SimScalar[_n];
            _gridY = new SimScalar[_n];
            _boxXX = new SimScalar[_n];
            _boxXY = new SimScalar[_n];
            _stampX = new float[_n];
            _localX = new float[_n];
            _localZ = new float[_n];
            // Each grid line is kept as a sim scalar for distance work and as a root-relative
            // float for vertex positions.
            for (int q = 0; q < _n; q++)
            {
                _gridX[q] = SimScalar.FromSingle((float)_origin.X + (q * Step));
                _gridY[q] = SimScalar.FromSingle((float)_origin.Y + (q * Step));
                _localX[q] = (float)_gridX[q] - _rootAt.x;
                _localZ[q] = (float)_gridY[q] - _rootAt.z;
            }

            _frost = new float[_n * _n];
            _blastD = new float[_n * _n];
            _blastQ = new float[_n * _n];
            _index = new int[_n * _n];
            // Every point starts at Far, meaning no patch, with no blast vertex assigned.
            for (int k = 0; k < _frost.Length; k++)
            {
                _frost[k] = Far;
                _blastD[k] = Far;
                _blastQ[k] = Far;
                _index[k] = -1;
            }

            // All per-block state is replaced, so old pieces, rims and packed offsets cannot
            // outlive a regrid.
            _pieces = new Piece[_blocks * _blocks];
            _dirtyBlock = new bool[_blocks * _blocks];
            _blastBlock = new bool[_blocks * _blocks];
            _rims = new Rim[_blocks * _blocks];
            _rimValid = new bool[_blocks * _blocks];
            _packedVertexAt = new int[_blocks * _blocks];
            _packedIndexAt = new int[_blocks * _blocks];
            _packedValid = false;
            _dirtyBlocks.Clear();
            _drawn.Clear();
            // Forces the next Draw to restamp and the next charge to rebuild the blast on the new
            // grid.
            _sig = 0;
            _blastBuilt = false;
        }

        /// <summary>
        /// The sim-space position of grid point (i, j), read from the cached grid lines.
        /// </summary>
        private Vec2 Point(int i, int j)
        {
            return new Vec2(_gridX[i], _gridY[j]);
        }

        /// <summary>
        /// A sim point as a root-relative position, through SimSpace.ToWorld at a height of 0.012.
        /// </summary>
        private Vector3 Local(Vec2 at)
        {
            return SimSpace.ToWorld(at, 0.012f) - _rootAt;
        }

        // Presentation needs only a change test here, never ordering.
        private static uint Signature(List<FrostPatch> frost)
        {
            if (frost == null || frost.Count == 0)
            {
                // The empty list has its own fixed word, which the hash below is kept away from.
                return 1;
            }

            unchecked
            {
                // Kept on the exact bits of every term rather than a rounded centimetre key: a move of under that would leave the word unchanged and the Update path skipped.
                uint h = 2166136261u ^ (uint)frost.Count;
                // FNV-1a style: each field's bits are xored in and then multiplied by the prime,
                // so the order of patches also affects the word.
                foreach (var f in frost)
                {
                    h = (h ^ (uint)f.Shape) * 16777619u;
                    h = (h ^ Bits((float)f.A.X)) * 16777619u;
                    h = (h ^ Bits((float)f.A.Y)) * 16777619u;
                    h = (h ^ Bits((float)f.B.X)) * 16777619u;
                    h = (h ^ Bits((float)f.B.Y)) * 16777619u;
                    h = (h ^ Bits((float)f.HalfWidth)) * 16777619u;
                }
                // 0 is the forced-rebuild value and 1 the empty-list value, so a hash landing on
                // either becomes 2.
                return h == 0 || h == 1 ? 2u : h;
            }
        }

        /// <returns>The float's own bit pattern.</returns>
        private static uint Bits(float f)
        {
            return (uint)BitConverter.SingleToInt32Bits(f);
        }

        /// <summary>
        /// Exact equality on the fields the field depends on; SourceId is not compared.
        /// </summary>
        private static bool Same(in FrostPatch a, in FrostPatch b)
        {
            return a.Shape == b.Shape && a.A.X == b.A.X && a.A.Y == b.A.Y && a.B.X == b.B.X && a.B.Y == b.B.Y
                   && a.HalfWidth == b.HalfWidth;
        }

        /// <summary>The capsule `now` is `was` grown along its own line from the same start at the same width, or false.</summary>
        /// <param name="stretch">The part of `now` `was` does not already cover.</param>
        private static bool Grown(in FrostPatch was, in FrostPatch now, out FrostPatch stretch)
        {
            stretch = default;

            // Only strips can grow; a box, or any change to a strip's start or width, takes the
            // general path.
            if (was.Shape != FrostShape.Strip || now.Shape != FrostShape.Strip)
            {
                return false;
            }

            if (was.A.X != now.A.X || was.A.Y != now.A.Y || was.HalfWidth != now.HalfWidth)
            {
                return false;
            }

            var direction = now.B - now.A;
            var old = was.B - was.A;
            var length = (float)direction.Length;

            // A near-zero new line, or one shorter than before, is not growth.
            if (length < 1e-4f || (float)old.Length > length)
            {
                return false;
            }

            // The old end must lie on the new segment, within 1e-5. Example: from A = (0,0), an
            // end moving from (2,0) to (5,0) passes, but (2,0) to (5,1) is about 0.39 off and
            // fails.
            if (SegmentDistance(was.B, now.A, now.B) > 1e-5f)
            {
                return false;
            }

            // Stamped by minimum over the existing field, this piece adds the new length without
            // clearing what the old strip already wrote.
            stretch = new FrostPatch
            {
                Shape = FrostShape.Strip,
                A = was.B,
                B = now.B,
                HalfWidth = now.HalfWidth,
                SourceId = now.SourceId
            };
            return true;
        }

        /// <summary>A patch's bounding box, grown by a quarter metre past its blast radius.</summary>
        private static Vector4 Reach(in FrostPatch p)
        {
            // Uses the blast capsule Stamp measures to, plus the same raw margin Stamp adds, so a
            // reach box holds every cell Stamp can write for this patch.
            var capsule = LichFrost.Blast(in p);
            var radius = (float)(capsule.Radius + SimScalar.FromRaw(1073741824L));
            return new Vector4(
                Mathf.Min((float)capsule.A.X, (float)capsule.B.X) - radius,
                Mathf.Min((float)capsule.A.Y, (float)capsule.B.Y) - radius,
                Mathf.Max((float)capsule.A.X, (float)capsule.B.X) + radius,
                Mathf.Max((float)capsule.A.Y, (float)capsule.B.Y) + radius);
        }

        /// <summary>
        /// Closed overlap test on two (min x, min y, max x, max y) boxes; touching edges count as
        /// meeting.
        /// </summary>
        private static bool Meets(in Vector4 a, in Vector4 b)
        {
            return a.x <= b.z && b.x <= a.z && a.y <= b.w && b.y <= a.w;
        }

        /// <summary>
        /// What `frost` reads, reached from what the field last read rather than from the start, so only what changed is re-summed and re-meshed.
        /// </summary>
        private void Update(List<FrostPatch> frost)
        {
            _dirty.Clear();
            _grown.Clear();
            int was = _drawn.Count;
            int now = frost.Count;
            // With nothing drawn there is nothing to diff against, so the whole grid is restamped.
            bool wholeGrid = was == 0;
            int gone = 0;

            // The patches lifted off the front since the last read: up to the first drawn one that matches the new first.
            if (!wholeGrid && !Same(frost[0], _drawn[0]))
            {
                // The list may have lost patches off its front; up to MaxDirty drawn patches are
                // searched for the new first one.
                gone = -1;
                for (int k = 1; k < was && k <= MaxDirty; k++)
                {
                    if (Same(frost[0], _drawn[k]))
                    {
                        gone = k;
                        break;
                    }
                }

                // No match in range: nothing is treated as lifted, and the in-order comparison
                // below marks every difference.
                if (gone < 0)
                {
                    gone = 0;
                }
            }

            // What `_drawn` still holds once its lifted patches are gone is compared against `frost` in order; new patches are appended at the back.
            if (!wholeGrid)
            {
                // Each lifted patch's reach is cleared and summed again without it.
                for (int k = 0; k < gone; k++)
                {
                    _dirty.Add(Reach(_drawn[k]));
                }

                // Example: drawn [A, B, C] and frost [B, C, D] find B at drawn[1], so gone = 1;
                // A's reach is dirtied, B and C match, and D lands in _grown.
                for (int k = 0; k < now && _dirty.Count <= MaxDirty; k++)
                {
                    int o = k + gone;
                    if (o >= was)
                    {
                        // Past the old list's end: a new patch, which can only lower cells.
                        _grown.Add(frost[k]);
                        continue;
                    }

                    if (Same(frost[k], _drawn[o]))
                    {
                        continue;
                    }

                    // A capsule grown along its own line only needs its new part stamped.
                    if (Grown(_drawn[o], frost[k], out var stretch))
                    {
                        _grown.Add(stretch);
                        continue;
                    }

                    // Changed in place: one box covering both the old and new reach is cleared and
                    // summed again.
                    var drawnReach = Reach(_drawn[o]);
                    var frostReach = Reach(frost[k]);
                    _dirty.Add(new Vector4(
                        Mathf.Min(drawnReach.x, frostReach.x), Mathf.Min(drawnReach.y, frostReach.y),
                        Mathf.Max(drawnReach.z, frostReach.z), Mathf.Max(drawnReach.w, frostReach.w)));
                }

                // Drawn patches past the new list's end have gone, so their reach is cleared.
                for (int k = now + gone; k < was && _dirty.Count <= MaxDirty; k++)
                {
                    _dirty.Add(Reach(_drawn[k]));
                }

                // Too many boxes: a whole-grid restamp replaces the partial path.
                wholeGrid = _dirty.Count > MaxDirty;
            }

            // The whole field restarts at the Far ceiling and is summed over.
            if (wholeGrid)
            {
                // Every value goes back to Far first, so cells no current patch reaches end up
                // empty.
                for (int k = 0; k < _frost.Length; k++)
                {
                    _frost[k] = Far;
                    _blastD[k] = Far;
                    _blastQ[k] = Far;
                }

                // Blocks that now hold geometry are marked, so those outside every new patch get
                // remeshed empty.
                for (int b = 0; b < _pieces.Length; b++)
                {
                    if (_pieces[b] != null)
                    {
                        MarkBlock(b);
                    }
                }

                // Every cached blast rim is stale after a full restamp.
                Array.Clear(_rimValid, 0, _rimValid.Length);

                // Each patch is stamped over its own reach window, and the blocks that window
                // touches are marked.
                for (int k = 0; k < now; k++)
                {
                    var cover = Reach(frost[k]);
                    Range(cover, out var i0, out var i1, out var j0, out var j1);
                    Stamp(frost[k], i0, i1, j0, j1);
                    MarkBlocks(i0, i1, j0, j1);
                }
            }
            else
            {
                _reach.Clear();
                for (int k = 0; k < now; k++)
                {
                    _reach.Add(Reach(frost[k]));
                }

                // Overlapping dirty boxes are each cleared and restamped in turn; the later pass
                // sums the overlap from every patch again, so the result is the same minimum.
                for (int w = 0; w < _dirty.Count; w++)
                {
                    var dirty = _dirty[w];
                    Range(dirty, out var i0, out var i1, out var j0, out var j1);

                    // A changed region is cleared and re-summed from every patch that reaches it.
                    for (int j = j0; j <= j1; j++)
                    {
                        for (int i = i0; i <= i1; i++)
                        {
                            int cell = (j * _n) + i;
                            _frost[cell] = Far;
                            _blastD[cell] = Far;
                            _blastQ[cell] = Far;
                        }
                    }

                    // Stamp is clipped to this box's window, so a patch partly inside writes only
                    // the cleared cells, keeping each cell the minimum over all patches.
                    for (int k = 0; k < now; k++)
                    {
                        if (Meets(_reach[k], dirty))
                        {
                            Stamp(frost[k], i0, i1, j0, j1);
                        }
                    }

                    // Marking also voids these blocks' blast rims.
                    MarkBlocks(i0, i1, j0, j1);
                }

                // A grown patch only lowers cells, so it is stamped within its own box and marks only the blocks it lowered.
                for (int k = 0; k < _grown.Count; k++)
                {
                    // No clear for these: Stamp only lowers, and with markLowered it marks only
                    // the blocks whose frost it lowered and voids only the rims whose blast values
                    // it lowered.
                    var plate = Reach(_grown[k]);
                    Range(plate, out var i0, out var i1, out var j0, out var j1);
                    Stamp(_grown[k], i0, i1, j0, j1, true);
                }
            }

            // The field now reflects frost, which becomes the base for the next diff.
            _drawn.Clear();
            _drawn.AddRange(frost);
            // Tracks the lowest changed block, since packing before it is unchanged; starting past
            // the end means no block needs repacking.
            int at = _pieces.Length;
            for (int h = 0; h < _dirtyBlocks.Count; h++)
            {
                int block = _dirtyBlocks[h];
                if (block < at)
                {
                    at = block;
                }

                // Unflagged before meshing so a later Update can list the block again.
                _dirtyBlock[block] = false;
                MeshBlock(block);
            }

            _dirtyBlocks.Clear();
            Combine(at);
        }

        /// <summary>The grid's cell window across a box, clamped to the grid.</summary>
        private void Range(in Vector4 box, out int i0, out int i1, out int j0, out int j1)
        {
            // Example: origin x -10 and a box from -9.3 to -8.0 give columns floor(0.7 / 0.125) =
            // 5 to ceil(2.0 / 0.125) = 16, widened outward to whole grid lines.
            i0 = Mathf.Clamp(Mathf.FloorToInt((box.x - (float)_origin.X) / Step), 0, _n - 1);
            i1 = Mathf.Clamp(Mathf.CeilToInt((box.z - (float)_origin.X) / Step), 0, _n - 1);
            j0 = Mathf.Clamp(Mathf.FloorToInt((box.y - (float)_origin.Y) / Step), 0, _n - 1);
            j1 = Mathf.Clamp(Mathf.CeilToInt((box.w - (float)_origin.Y) / Step), 0, _n - 1);
        }

        /// <summary>Flags the blocks a cell window's grid points reach, including the block before a window that starts on a block's first line.</summary>
        private void MarkBlocks(int i0, int i1, int j0, int j1)
        {
            int bi0 = Mathf.Max(0, (i0 - 1) / Block), bi1 = Mathf.Min(_blocks - 1, i1 / Block);
            int bj0 = Mathf.Max(0, (j0 - 1) / Block), bj1 = Mathf.Min(_blocks - 1, j1 / Block);
            for (int bj = bj0; bj <= bj1; bj++)
            {
                for (int bi = bi0; bi <= bi1; bi++)
                {
                    MarkBlock(bj * _blocks + bi);
                }
            }
        }

        /// <summary>
        /// Voids the block's blast rim, and lists it for remeshing only once.
        /// </summary>
        private void MarkBlock(int b)
        {
            _rimValid[b] = false;
            if (!_dirtyBlock[b])
            {
                _dirtyBlock[b] = true;
                _dirtyBlocks.Add(b);
            }
        }

        /// <summary>
        /// Converts to floats relative to a, then delegates.
        /// </summary>
        private static float SegmentDistance(Vec2 p, Vec2 a, Vec2 b)
        {
            float dx = (float)(b.X - a.X), dy = (float)(b.Y - a.Y);
            float px = (float)(p.X - a.X), py = (float)(p.Y - a.Y);
            return SegmentDistance(px, py, dx, dy, (dx * dx) + (dy * dy));
        }

        /// <summary>A point's distance to a segment, from the point's offset to the segment's start, the segment's direction and its squared length.</summary>
        private static float SegmentDistance(float apx, float apy, float abx, float aby, float len2)
        {
            // t is the projection clamped to [0, 1]; a segment with squared length at most 1e-10
            // counts as its start point. Example: a = (0,0), b = (4,0), p = (5,3) clamp t from
            // 1.25 to 1, so the distance is √10 ≈ 3.16.
            float t = len2 > 1e-10f ? Mathf.Clamp01(((apx * abx) + (apy * aby)) / len2) : 0f, cx = apx - (abx * t), cy = apy - (aby * t);
            return Mathf.Sqrt((cx * cx) + (cy * cy));
        }

        // Folds one patch into the field over a cell window: its frost distance, its blast distance and its distance over the blast radius.
        private void Stamp(in FrostPatch p, int ci0, int ci1, int cj0, int cj1, bool markLowered = false)
        {
            var capsule = LichFrost.Blast(in p);
            // The stamp's reach is the blast radius plus the same raw margin Reach adds, so the
            // two windows agree.
            var reach = (float)(capsule.Radius + SimScalar.FromRaw(1073741824L));
            var a = capsule.A;
            var b = capsule.B;
            var d = b - a;
            var dx = (float)d.X;
            var dy = (float)d.Y;
            var len2 = (dx * dx) + (dy * dy);
            var len = (float)d.Length;
            // Unit direction of the axis; a near-zero axis falls back to +x, and the end caps
            // alone then cover the point.
            var u = len > 1e-6f ? d * SimScalar.FromSingle(1f / len) : new Vec2(SimScalar.FromSingle(1f), SimScalar.FromSingle(0f));
            var box = p.Shape == FrostShape.Box;
            // For a box, A is the centre and B the half-extent vector: B's direction is the box
            // axis and its length the half length.
            var boxAxis = box && p.B.LengthSquared > SimScalar.Zero ? p.B.Normalized() : new Vec2(SimScalar.FromSingle(1f), SimScalar.FromSingle(0f));
            var halfLength = box ? (float)p.B.Length : 0f;
            var halfWidth = (float)p.HalfWidth;
            // Reciprocal radius, guarded against zero, so distance times clear is the distance in
            // radii. Example: radius 2 and distance 1 give 0.5.
            var clear = 1f / Mathf.Max(0.001f, (float)capsule.Radius);

            // Each grid column's offset to the start point and, for a box, its box-frame terms, once per column.
            for (int i = ci0; i <= ci1; i++)
            {
                _stampX[i] = (float)(_gridX[i] - a.X);
                if (box)
                {
                    var xx = _gridX[i] - p.A.X;
                    _boxXX[i] = xx * boxAxis.X;
                    _boxXY[i] = xx * boxAxis.Y;
                }
            }

            // Only the rows the capsule's reach covers, and in each only the span of x it reaches.
            int cj0band = Mathf.Max(cj0, Mathf.FloorToInt(((Mathf.Min((float)a.Y, (float)b.Y) - reach) - (float)_origin.Y) / Step));
            // Rows outside the capsule's vertical reach are dropped before any span test.
            int cj1band = Mathf.Min(cj1, Mathf.CeilToInt(((Mathf.Max((float)a.Y, (float)b.Y) + reach) - (float)_origin.Y) / Step));
            for (int j = cj0band; j <= cj1band; j++)
            {
                var cy0 = (float)_origin.Y + (j * Step);
                // Rows that neither end cap nor the band reaches are skipped.
                if (Span(a, b, u, len, reach, cy0, out var lo, out var hi))
                {
                    var qy = (float)(_gridY[j] - a.Y);
                    var dyBand = _gridY[j] - p.A.Y;
                    var xy = box ? dyBand * boxAxis.X : (SimScalar)0;
                    var yy = box ? dyBand * boxAxis.Y : (SimScalar)0;
                    // Ceiling and floor keep only grid points inside the span. Example: a span
                    // from -9.3 to -8.0 over origin -10 gives columns 6 to 16.
                    int i0 = Mathf.Max(ci0, Mathf.CeilToInt(((float)lo - (float)_origin.X) / Step));
                    int i1 = Mathf.Min(ci1, Mathf.FloorToInt(((float)hi - (float)_origin.X) / Step));

                    // The first and last cells this row lowered, for marking only the blocks that changed.
                    int firstLow = int.MaxValue, lastLow = -1, firstBlastLow = int.MaxValue, lastBlastLow = -1;
                    for (int i = i0; i <= i1; i++)
                    {
                        var sx = _stampX[i];
                        // Distance to the blast capsule's axis; all three grids are derived from
                        // it.
                        var distance = SegmentDistance(sx, qy, dx, dy, len2);
                        float distancePlain;
                        if (box)
                        {
                            // Box frame: localX is the offset along the axis and localY the offset
                            // across it; only absolute values are used, so localY's sign does not
                            // matter.
                            var localX = (float)(_boxXX[i] + yy);
                            var localY = (float)(_boxXY[i] - xy);
                            var dxb = Mathf.Abs(localX) - halfLength;
                            var dyb = Mathf.Abs(localY) - halfWidth;
                            var outsideX = Mathf.Max(dxb, 0f);
                            var outsideY = Mathf.Max(dyb, 0f);
                            // Signed box distance: the length of the outside excess, plus the
                            // largest negative excess when inside. Example: half length 2, half
                            // width 1, point at local (1, 0.5) gives excesses -1 and -0.5, so
                            // -0.5.
                            distancePlain = Mathf.Sqrt((outsideX * outsideX) + (outsideY * outsideY))
                                            + Mathf.Min(Mathf.Max(dxb, dyb), 0f);
                        }
                        else
                        {
                            // A strip's frost distance is the axis distance minus the half width,
                            // so it is negative within HalfWidth of the axis the blast capsule
                            // uses.
                            distancePlain = distance - halfWidth;
                        }

                        int cell = (j * _n) + i;
                        // Minimum over patches: a cell keeps the nearest patch's value, which is
                        // why a cleared cell must be restamped by every patch that reaches it.
                        if (distancePlain < _frost[cell])
                        {
                            _frost[cell] = distancePlain;
                            if (i < firstLow)
                            {
                                firstLow = i;
                            }

                            lastLow = i;
                        }

                        // Negative inside the blast radius.
                        var distanceToBoundary = distance - (float)capsule.Radius;
                        if (distanceToBoundary < _blastD[cell])
                        {
                            _blastD[cell] = distanceToBoundary;
                            if (i < firstBlastLow)
                            {
                                firstBlastLow = i;
                            }

                            lastBlastLow = i;
                        }

                        var quarters = distance * clear;
                        if (quarters < _blastQ[cell])
                        {
                            _blastQ[cell] = quarters;
                        }
                    }

                    // Grown path only: the blocks this row's lowered frost touches are remeshed; a
                    // row that lowered nothing marks nothing.
                    if (markLowered && lastLow >= 0)
                    {
                        MarkBlocks(firstLow, lastLow, j, j);
                    }

                    // Blast-only lowering voids the rims but leaves the frost mesh alone; bj here
                    // steps column blocks and bi row blocks, so bi * _blocks + bj is the same
                    // row-major block index MarkBlocks uses.
                    if (markLowered && lastBlastLow >= 0)
                    {
                        for (int bj = Mathf.Max(0, (firstBlastLow - 1) / Block); bj <= Mathf.Min(_blocks - 1, lastBlastLow / Block); bj++)
                        {
                            for (int bi = Mathf.Max(0, (j - 1) / Block); bi <= Mathf.Min(_blocks - 1, j / Block); bi++)
                            {
                                _rimValid[bi * _blocks + bj] = false;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>The span of x on the line at `y` within `r` of the segment from `a` to `b`; false when there is none.</summary>
        private static bool Span(Vec2 a, Vec2 b, Vec2 u, float length, float r, float y, out float lo, out float hi)
        {
            // Starts empty, then widens by each end cap's chord and by the straight band between
            // them.
            lo = float.MaxValue;
            hi = float.MinValue;
            Cap(a, r, y, ref lo, ref hi);
            Cap(b, r, y, ref lo, ref hi);
            // The row's height relative to a.
            var k = y - (float)a.Y;
            var min = float.MinValue;
            var max = float.MaxValue;

            // The band along the segment: its projection on the axis within [0, length] and its distance across the axis within [-r, r].
            var reachable = Linear((float)u.X, k * (float)u.Y, 0f, length, ref min, ref max)
                            && Linear((float)-u.Y, k * (float)u.X, -r, r, ref min, ref max);
            // Example: for a horizontal axis u = (1, 0), the along test keeps x - a.X in [0,
            // length], and the across test has a zero coefficient, so the row is kept only when
            // |k| ≤ r.
            if (reachable && min <= max)
            {
                lo = Mathf.Min(lo, (float)a.X + min);
                hi = Mathf.Max(hi, (float)a.X + max);
            }

            // False only when neither cap nor band reaches the row.
            return lo <= hi;
        }

        /// <summary>
        /// Widens [lo, hi] by the chord a circle of radius r about c cuts from the row at y; a row
        /// outside the circle leaves them as they are. Example: r = 1 with the row 0.6 from the
        /// centre gives c.X ± 0.8.
        /// </summary>
        private static void Cap(Vec2 c, float r, float y, ref float lo, ref float hi)
        {
            var dy = y - (float)c.Y;
            if (dy * dy > r * r)
            {
                return;
            }

            var span = Mathf.Sqrt((r * r) - (dy * dy));
            lo = Mathf.Min(lo, (float)c.X - span);
            hi = Mathf.Max(hi, (float)c.X + span);
        }

        /// <summary>Narrows [lo, hi] to the x where `x * k + c` lies in [min, max]; with `k` near zero, whether `c` itself does.</summary>
        private static bool Linear(float k, float c, float min, float max, ref float lo, ref float hi)
        {
            if (Mathf.Abs(k) < 1e-6f)
            {
                return c >= min && c <= max;
            }

            // The two x values where the expression meets min and max; a negative k reverses them,
            // hence the swap.
            var x1 = (min - c) / k;
            var x2 = (max - c) / k;
            if (x1 > x2)
            {
                (x1, x2) = (x2, x1);
            }

            lo = Mathf.Max(lo, x1);
            hi = Mathf.Min(hi, x2);
            // Always true once k is usable; an empty result shows up at the caller as lo greater
            // than hi.
            return true;
        }

        // Full ice inside the contour, falling off across one grid step, half cover on the contour line.
        private static float Cover(float distance)
        {
            // Example: distance -0.0625 gives 1, 0 gives 0.5, and +0.0625 or more gives 0.
            return Mathf.Clamp01(0.5f - (distance / Step));
        }

        private void FindKit()
        {
            if (_kitDone)
            {
                return;
            }

            // Lookups are throttled to one per 30 frames until a kit is found.
            if (Time.frameCount - _kitLookFrame < 30)
            {
                return;
            }

            _kitLookFrame = Time.frameCount;

            var room = RoomView.Find();
            var kit = room != null ? room.Kit : null;
            if (kit == null)
            {
                return;
            }

            // Marked done before anything is built, so a kit that lacks pieces is not retried.
            _kitDone = true;

            if (!kit.FrostDecal.IsSet)
            {
                Debug.LogWarning("LichFrostView: the room's theme kit has no frost decal, so the Rime Lich's " +
                                 "frost floor is drawn with its outline only.");
            }

            // One renderer per layer of the decal's prefab, each keeping its own material; the blast copies the "Sheet" layer's
            // particle material if it has one, otherwise the first layer that does.
            Material ground = null;
            if (kit.FrostDecal.IsSet)
            {
                // Inactive child renderers are included too.
                foreach (var layer in kit.FrostDecal.Prefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var renderer = new GameObject("Frost Layer " + _layers.Count).transform;
                    renderer.SetParent(_root, false);
                    // Only the layer's height offset is kept; x and z come from the mesh, which is
                    // already root-relative.
                    renderer.localPosition = new Vector3(0f, layer.transform.localPosition.y, 0f);
                    // Every layer shares the one frost mesh, so Combine's single write updates
                    // them all.
                    renderer.gameObject.AddComponent<MeshFilter>().sharedMesh = FrostMesh();
                    var mesh = renderer.gameObject.AddComponent<MeshRenderer>();
                    mesh.sharedMaterial = layer.sharedMaterial;
                    mesh.shadowCastingMode = ShadowCastingMode.Off;
                    mesh.receiveShadows = false;
                    mesh.enabled = false;
                    _layers.Add(mesh);
                    _layerColours.Add(layer.sharedMaterial != null && layer.sharedMaterial.HasProperty(ColorId)
                        ? layer.sharedMaterial.GetColor(ColorId) : Color.white);

                    // The blast's source: the first particle-shader layer, replaced by a later one
                    // only when that layer is named Sheet.
                    var candidate = layer.sharedMaterial;
                    if (candidate != null && candidate.shader != null
                                          && candidate.shader.name == "Conflux/ParticleTex"
                                          && (ground == null || layer.name == "Sheet"))
                    {
                        ground = candidate;
                    }
                }
            }

            if (_effects != null)
            {
                // The ground surface adopts the frost mesh and layer renderers; while it exists,
                // MeshBlock emits contours instead of marched rims and PaintFrost hands drawing to
                // it.
                _groundSurface = ElementalGroundSurface.Adopt(_root, Element.Frost, _effects, FrostMesh(), _layers.ToArray());
                if (_groundSurface != null)
                {
                    _groundSurface.Hostile = true;
                }
            }

            if (ground != null)
            {
                // A copy, so the settings below do not touch the kit's shared material.
                _blastMaterial = new Material(ground);
            }
            else
            {
                var shader = Shader.Find("Conflux/ParticleTex");
                if (shader != null)
                {
                    _blastMaterial = new Material(shader);
                }
                else
                {
                    Debug.LogWarning("LichFrostView: no Conflux/ParticleTex shader, so the Shatter's footprint draws its outline only.");
                }
            }

            if (_blastMaterial != null)
            {
                _blastMaterial.name = "LichBlast (run time)";
                _blastMaterial.hideFlags = HideFlags.DontSave;
                // Queued below the blast rim's 3010, so the rim draws after the fill.
                _blastMaterial.renderQueue = 2995;

                // A plain white texture and neutral parameters, so the colour comes from the vertices alone.
                _blastMaterial.SetTexture("_MainTex", Texture2D.whiteTexture);
                _blastMaterial.SetTextureScale("_MainTex", Vector2.one);
                _blastMaterial.SetTextureOffset("_MainTex", Vector2.zero);
                _blastMaterial.SetColor(ColorId, Color.white);
                _blastMaterial.SetFloat("_Intensity", 1f);
                _blastMaterial.SetFloat("_Core", 0f);
                _blastMaterial.SetFloat("_SoftFade", 0f);
                _blastMaterial.SetFloat("_Alpha", 1f);
                _blastMaterial.SetFloat("_NovaClear", 0f);

                // One, OneMinusSrcAlpha.
                _blastMaterial.SetFloat("_SrcBlend", 1f);
                _blastMaterial.SetFloat("_DstBlend", 10f);
                // Lifts stack as frost rim 0.006, blast fill 0.009 and blast rim 0.012, placing
                // the blast above the standing rim.
                _blast = Renderer("Blast", _blastMaterial, 0.009f, _blastMesh = Dynamic("LichBlast"));
            }

            if (kit.FrostRim != null)
            {
                _frostRim = Renderer("Frost Rim", kit.FrostRim, 0.006f, _frostRimMesh = Dynamic("LichFrostRim"));

                // The blast's own rim: the same material, drawn later and a lift above the standing rim's own so the two never z-fight.
                _blastRimMaterial = new Material(kit.FrostRim) { name = "LichBlastRim (run time)", hideFlags = HideFlags.DontSave, renderQueue = 3010 };
                _blastRim = Renderer("Blast Rim", _blastRimMaterial, 0.012f, _blastRimMesh = Dynamic("LichBlastRim"));
            }
            else
            {
                Debug.LogWarning("LichFrostView: the room's theme kit has no frost rim material, so the Rime Lich's " +
                                 "frost and Shatter draw no outline.");
            }

            // Whatever was drawn before the kit was known is rebuilt on the next draw.
            _drawn.Clear();
            // Zero forces Update, and with _drawn empty it takes the whole-grid path, so every
            // block is meshed again with the surface or the rims just chosen.
            _sig = 0;
        }

        /// <summary>
        /// Lazily creates the shared frost mesh; either FindKit or Combine may be the first to ask.
        /// </summary>
        private Mesh FrostMesh()
        {
            return _frostMesh != null ? _frostMesh : _frostMesh = Dynamic("LichFrost");
        }

        /// <summary>
        /// 32-bit indices, so a large grid's packed mesh can pass 65535 vertices; marked dynamic
        /// for frequent rewrites.
        /// </summary>
        private static Mesh Dynamic(string name)
        {
            var mesh = new Mesh
            {
                name = name, hideFlags = HideFlags.DontSave,
                indexFormat = IndexFormat.UInt32
            };
            mesh.MarkDynamic();
            return mesh;
        }

        /// <summary>
        /// A child renderer at the given lift over the given mesh, with shadows off and disabled
        /// until painted.
        /// </summary>
        private MeshRenderer Renderer(string name, Material material, float lift, Mesh mesh)
        {
            var go = new GameObject(name).transform;
            go.SetParent(_root, false);
            go.localPosition = new Vector3(0f, lift, 0f);
            go.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.gameObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.enabled = false;
            return renderer;
        }

        /// <summary>
        /// One block of the field, meshed: every quad touching the ice, its cover in the vertex alpha, and either its marched rim or its contour for the ground surface.
        /// </summary>
        private void MeshBlock(int b)
        {
            // Block coordinates from the row-major block index.
            int bi = b % _blocks, bj = b / _blocks;

            // Everything this block builds starts over, since a block whose cells left every contour still has to shed its own geometry.
            var piece = _pieces[b] ?? new Piece();
            piece.Vertices.Clear();
            piece.Uvs.Clear();
            piece.Colours.Clear();
            piece.Triangles.Clear();
            piece.RimVertices.Clear();
            piece.RimTriangles.Clear();
            piece.Grid.Clear();
            // -1 means no vertex has been made yet for that block-local point.
            for (int i = 0; i < _local.Length; i++)
            {
                _local[i] = -1;
            }

            // One of the sheet's four turns per block, hashed off the block's coordinates.
            int turn = (int)((uint)((bi * 73856093) ^ (bj * 19349663)) >> 3) & 3;

            // The sheet's uvs are measured in room cells from half a cell past the block's corner.
            var c00 = Point(bi * Block, bj * Block) + new Vec2(RoomGrid.CellSize * SimScalar.Half, RoomGrid.CellSize * SimScalar.Half);
            // Half width passed to March, making rim strips 0.1 wide.
            var rimY = 0.05f;

            // Lines past the grid's last are not filled; quads that would need them are skipped
            // below.
            for (int k = 0; k <= Block; k++)
            {
                var i = bi * Block + k;
                var j = bj * Block + k;
                if (i < _n)
                {
                    _blockX[k] = (float)_gridX[i] - _rootAt.x;
                    _blockU[k] = (float)((_gridX[i] - c00.X) / RoomGrid.CellSize);
                }

                if (j < _n)
                {
                    _blockZ[k] = (float)_gridY[j] - _rootAt.z;
                    _blockV[k] = (float)((_gridY[j] - c00.Y) / RoomGrid.CellSize);
                }
            }

            // Evaluates to zero, since the root was placed at this height.
            var lift = 0.012f - _rootAt.y;

            // A point's vertex in this block's own mesh, made the first time a quad reaches it and reused by every quad after that.
            int Vertex(int ci, int cj)
            {
                // Keyed row-major over the block's 17 × 17 points.
                int key = (cj * (Block + 1)) + ci;
                if (_local[key] >= 0)
                {
                    return _local[key];
                }

                int i = bi * Block + ci, j = bj * Block + cj;
                _local[key] = piece.Vertices.Count;
                piece.Vertices.Add(new Vector3(_blockX[ci], lift, _blockZ[cj]));
                piece.Uvs.Add(FrostUv(_blockU[ci], _blockV[cj], turn));
                // Alpha is the point's Cover as a byte. Example: distance 0 gives 0.5, which
                // rounds to 128, the threshold Contour uses for inside.
                piece.Colours.Add(new Color32(255, 255, 255,
                    (byte)Mathf.RoundToInt(255f * Cover(_frost[(j * _n) + i]))));
                // The grid point behind each vertex, which Contour turns into ids that match
                // across blocks.
                piece.Grid.Add((j * _n) + i);
                return _local[key];
            }

            // ci walks rows and cj columns here, so i comes from cj and j from ci.
            for (int ci = 0; ci < Block; ci++)
            {
                for (int cj = 0; cj < Block; cj++)
                {
                    var i = bi * Block + cj;
                    var j = bj * Block + ci;
                    // The block at the far edge may run past the last grid line.
                    if (i + 1 >= _n || j + 1 >= _n)
                    {
                        continue;
                    }

                    int c = (j * _n) + i;
                    var v00 = _frost[c];
                    var v10 = _frost[c + 1];
                    var v01 = _frost[c + _n];
                    var v11 = _frost[c + _n + 1];
                    // Quads whose corners are all more than a step outside are skipped; corners up
                    // to a step out keep their quad, so the alpha fade has room.
                    if (v00 > Step && v10 > Step && v01 > Step && v11 > Step)
                    {
                        continue;
                    }

                    // Vertex takes block-local (column, row).
                    var p00 = Vertex(cj, ci);
                    var p10 = Vertex(cj + 1, ci);
                    var p01 = Vertex(cj, ci + 1);
                    var p11 = Vertex(cj + 1, ci + 1);
                    piece.Triangles.Add(p00);
                    piece.Triangles.Add(p01);
                    piece.Triangles.Add(p10);
                    piece.Triangles.Add(p10);
                    piece.Triangles.Add(p01);
                    piece.Triangles.Add(p11);

                    // With a ground surface, contours replace marched rims.
                    if (_groundSurface is not null)
                    {
                        continue;
                    }

                    March(v00, v10, v01, v11, i, j, rimY, piece.RimVertices, piece.RimTriangles);
                }
            }

            piece.Outline.Clear();
            piece.OutlineIds.Clear();
            if (_groundSurface is not null)
            {
                // Border edges are sought only in blocks on the grid's outer ring.
                Contour(piece, bi == 0 || bj == 0 || (bi + 1) * Block >= _n - 1 || (bj + 1) * Block >= _n - 1);
            }

            // A block left empty drops its piece, so Combine skips it.
            _pieces[b] = piece.Triangles.Count > 0 || piece.RimTriangles.Count > 0 ? piece : null;
        }

        /// <summary>This block's outline for the ground surface: the half-cover crossings of its triangles, plus the grid's border where the ice runs onto it.</summary>
        private void Contour(Piece piece, bool onEdge)
        {
            var vertices = piece.Vertices;
            var colours = piece.Colours;
            var triangles = piece.Triangles;
            var outline = piece.Outline;
            var ids = piece.OutlineIds;
            var grid = piece.Grid;
            // The grid's extent in root space, for finding edges that lie on its border.
            var first = Local(Point(0, 0));
            var last = Local(Point(_n - 1, _n - 1));
            var x0 = Mathf.Min(first.x, last.x);
            var x1 = Mathf.Max(first.x, last.x);
            var z0 = Mathf.Min(first.z, last.z);
            var z1 = Mathf.Max(first.z, last.z);

            // For an edge lying on the grid border and touching ice, adds the inside end plus
            // either the other end or the crossing, closing the outline where ice runs off the
            // grid.
            void Border(int a, int b, bool aIn, bool bIn)
            {
                if (!aIn && !bIn)
                {
                    return;
                }

                var pa = vertices[a];
                var pb = vertices[b];
                // Both ends must lie on the same border line.
                var onBorder = On(pa.x, x0) && On(pb.x, x0) || On(pa.x, x1) && On(pb.x, x1)
                               || On(pa.z, z0) && On(pb.z, z0) || On(pa.z, z1) && On(pb.z, z1);
                if (!onBorder)
                {
                    return;
                }

                outline.Add(aIn ? pa : pb);
                ids.Add(PointId(grid[aIn ? a : b]));
                if (aIn && bIn)
                {
                    outline.Add(pb);
                    ids.Add(PointId(grid[b]));
                }
                else
                {
                    Cross(a, b, aIn);
                }

            }

            // Adds a crossing with the id of the grid edge it lies on, so neighbouring triangles
            // and blocks give the same crossing the same id.
            void Cross(int a, int b, bool aIn)
            {
                outline.Add(Crossing(a, b, aIn));
                ids.Add(EdgeId(grid[a], grid[b]));
            }

            Vector3 Crossing(int a, int b, bool aIn)
            {
                var ci = aIn ? a : b;
                var vi = aIn ? b : a;
                var ao = colours[ci].a / 255f;
                var ai = colours[vi].a / 255f;
                // Fraction from the inside vertex toward the outside one where alpha is 0.5.
                // Example: alphas 0.6 and 0.2 give (0.6 - 0.5) / 0.4 = 0.25.
                return Vector3.Lerp(vertices[ci], vertices[vi], (ao - 0.5f) / (ao - ai));
            }

            for (int a = 0; a < triangles.Count; a += 3)
            {
                int p0 = triangles[a], p1 = triangles[a + 1], p2 = triangles[a + 2];
                // Inside means an alpha of at least 128, the half-cover byte.
                bool in0 = colours[p0].a >= 128, in1 = colours[p1].a >= 128, in2 = colours[p2].a >= 128;
                if (!in0 && !in1 && !in2)
                {
                    continue;
                }

                if (onEdge)
                {
                    Border(p0, p1, in0, in1); Border(p1, p2, in1, in2); Border(p2, p0, in2, in0);
                }

                // A triangle wholly inside has no crossing.
                if (in0 && in1 && in2)
                {
                    continue;
                }

                // Each edge with one end in and one out gives one crossing.
                if (in0 != in1)
                {
                    Cross(p0, p1, in0);
                }

                if (in1 != in2)
                {
                    Cross(p1, p2, in1);
                }

                if (in2 != in0)
                {
                    Cross(p2, p0, in2);
                }
            }

        }

        /// <summary>
        /// True within 1e-4 of the line.
        /// </summary>
        private static bool On(float value, float line)
        {
            return Mathf.Abs(value - line) < 1e-4f;
        }

        /// <summary>
        /// Four id slots per grid point: 0 for the edge to the next column, 1 for the edge to the
        /// next row, 2 for any other edge (the quads' diagonals), and 3 for the point itself.
        /// Example with _n = 100: points 205 and 206 give 820, and 205 and 305 give 821.
        /// </summary>
        private int EdgeId(int a, int b)
        {
            int lower = Mathf.Min(a, b), difference = Mathf.Abs(a - b), kind = difference == 1 ? 0 : difference == _n ? 1 : 2;
            return (lower * 4) + kind;
        }

        /// <summary>
        /// Slot 3 of the point's four, so PointId(205) is 823 and never collides with an edge id.
        /// </summary>
        private static int PointId(int point)
        {
            return (point * 4) + 3;
        }

        /// <summary>
        /// Bounds over the whole grid with 0.02 of height, so the frost mesh's bounds need no
        /// recompute as blocks change.
        /// </summary>
        private Bounds GridBounds()
        {
            var first = Local(Point(0, 0));
            var last = Local(Point(_n - 1, _n - 1));
            var meshBounds = new Bounds((first + last) * 0.5f, Vector3.zero);
            meshBounds.Encapsulate(first);
            meshBounds.Encapsulate(last);
            meshBounds.Expand(new Vector3(0f, 0.02f, 0f));
            return meshBounds;
        }

        /// <summary>Packs every block's piece into the one frost mesh, rewriting from the first changed block on, and hands the outline or the rim on.</summary>
        private void Combine(int firstChanged)
        {
            var mesh = FrostMesh();

            // Totals cover every block, so the arrays are sized for the whole mesh even when
            // packing resumes part way.
            int vertexCount = 0, indexCount = 0;
            for (int q = 0; q < _pieces.Length; q++)
            {
                if (_pieces[q] != null)
                {
                    vertexCount += _pieces[q].Vertices.Count;
                    indexCount += _pieces[q].Triangles.Count;
                }
            }

            // Doubling growth; stale tails past the counts are ignored because every mesh write
            // passes a count.
            if (_packedVertices.Length < vertexCount)
            {
                int grown = Mathf.Max(vertexCount, _packedVertices.Length * 2);
                Array.Resize(ref _packedVertices, grown);
                Array.Resize(ref _packedUvs, grown);
                Array.Resize(ref _packedColours, grown);
            }

            if (_packedTriangles.Length < indexCount)
            {
                Array.Resize(ref _packedTriangles, Mathf.Max(indexCount, _packedTriangles.Length * 2));
            }

            // Without a valid pack, stored offsets mean nothing, so packing restarts at block 0.
            if (!_packedValid)
            {
                firstChanged = 0;
            }

            _packedValid = true;

            // One pass from the first changed block, each block's triangle indices offset by where its vertices start.
            int vAt = 0, iAt = 0;
            // Resuming: the first changed block starts at its stored offsets, which the unchanged
            // blocks before it still fill exactly.
            if (firstChanged < _pieces.Length)
            {
                vAt = _packedVertexAt[firstChanged];
                iAt = _packedIndexAt[firstChanged];
            }

            for (int b = firstChanged; b < _pieces.Length; b++)
            {
                _packedVertexAt[b] = vAt;
                _packedIndexAt[b] = iAt;
                var piece = _pieces[b];
                if (piece == null)
                {
                    continue;
                }

                int nv = piece.Vertices.Count, nt = piece.Triangles.Count;
                piece.Vertices.CopyTo(0, _packedVertices, vAt, nv);
                piece.Uvs.CopyTo(0, _packedUvs, vAt, nv);
                piece.Colours.CopyTo(0, _packedColours, vAt, nv);
                piece.Triangles.CopyTo(0, _packedTriangles, iAt, nt);
                // Block-local indices are shifted to where this block's vertices start.
                if (vAt != 0)
                {
                    for (int x = iAt, end = iAt + nt; x < end; x++)
                    {
                        _packedTriangles[x] += vAt;
                    }
                }

                vAt += nv;
                iAt += nt;
            }

            // The mesh is always rewritten in full from the packed arrays; only the copy into them
            // is partial.
            mesh.Clear();
            if (vertexCount > 0)
            {
                mesh.SetVertices(_packedVertices, 0, vertexCount, NoBounds);
                mesh.SetUVs(0, _packedUvs, 0, vertexCount, NoBounds);
                mesh.SetColors(_packedColours, 0, vertexCount, NoBounds);
                mesh.SetIndices(_packedTriangles, 0, indexCount, MeshTopology.Triangles, 0, calculateBounds: false);
                mesh.bounds = GridBounds();
            }

            if (_groundSurface is not null)
            {
                _outline.Clear();
                _outlineIds.Clear();
                for (int b = 0; b < _pieces.Length; b++)
                {
                    if (_pieces[b] != null)
                    {
                        _outline.AddRange(_pieces[b].Outline);
                        _outlineIds.AddRange(_pieces[b].OutlineIds);
                    }
                }

                // The id range is _n × _n × 4, matching EdgeId's and PointId's four slots per
                // point.
                _groundSurface.SetOutline(_outline, _outlineIds, _n * _n * 4);
            }

            // No rim mesh is built while a ground surface exists or when there is no rim material.
            if (_groundSurface is not null || _frostRimMesh == null)
            {
                return;
            }

            // Rims are concatenated afresh on every call, with each block's indices offset by the
            // vertices before it.
            _vertices.Clear();
            _triangles.Clear();
            for (int b = 0; b < _pieces.Length; b++)
            {
                if (_pieces[b] is not { } piece)
                {
                    continue;
                }

                int offset = _vertices.Count;
                _vertices.AddRange(piece.RimVertices);
                foreach (var t in piece.RimTriangles)
                {
                    _triangles.Add(t + offset);
                }
            }

            _frostRimMesh.Clear();
            if (_vertices.Count == 0)
            {
                return;
            }

            _frostRimMesh.SetVertices(_vertices);
            _frostRimMesh.SetTriangles(_triangles, 0);
            _frostRimMesh.RecalculateBounds();
        }
        /// <summary>A sheet uv from an offset in room cells.</summary>
        private static Vector2 FrostUv(Vec2 offset, int turn)
        {
            // Converts a sim offset to room cells before turning it.
            return FrostUv((float)(offset.X / RoomGrid.CellSize), (float)(offset.Y / RoomGrid.CellSize), turn);
        }

        /// <summary>A sheet uv turned by a quarter turn per step of `turn`.</summary>
        private static Vector2 FrostUv(float x, float z, int turn)
        {
            // Example: x = 0.2 and z = 0.1 with turn 1 give (0.4, 0.7); the 0.5 shift puts the
            // sheet's centre at the block's half-cell point.
            switch (turn)
            {
                case 1:  return new Vector2(-z + 0.5f, x + 0.5f);
                case 2:  return new Vector2(-x + 0.5f, -z + 0.5f);
                case 3:  return new Vector2(z + 0.5f, -x + 0.5f);
                default: return new Vector2(x + 0.5f, z + 0.5f);
            }
        }

        /// <summary>
        /// With a ground surface, the glow and strength are handed to it and the own rim is hidden;
        /// the layers are left to the surface.
        /// </summary>
        private void PaintFrost(float strength, float glow)
        {
            if (_groundSurface != null)
            {
                _groundSurface.Brightness = glow;
                _groundSurface.Draw(Time.time, strength, 1f);
                if (_frostRim != null)
                {
                    _frostRim.enabled = false;
                }

                return;
            }

            // Disabled with no standing frost.
            bool show = strength > 0.001f && _frostMesh != null && _frostMesh.vertexCount > 0;
            // Example: a layer colour (0.5, 0.6, 0.8, 1) with glow 1.7 and strength 0.5 becomes
            // (0.85, 1.02, 1.36, 0.5).
            for (int i = 0; i < _layers.Count; i++)
            {
                var renderer = _layers[i];
                renderer.enabled = show;
                if (!show)
                {
                    continue;
                }

                // Read first so the block keeps anything else set on this renderer.
                renderer.GetPropertyBlock(_block);

                // The layer's authored colour, brightened by the glow and faded by the strength.
                var colour = _layerColours[i];
                colour.r *= glow;
                colour.g *= glow;
                colour.b *= glow;
                colour.a *= strength;
                _block.SetColor(ColorId, colour);
                renderer.SetPropertyBlock(_block);
            }

            if (_frostRim == null)
            {
                return;
            }

            // The rim shows only with strength and geometry; its colour is its material's own
            // _Color, scaled the same way as the layers.
            _frostRim.enabled = strength > 0.001f && _frostRimMesh.vertexCount > 0;
            if (!_frostRim.enabled)
            {
                return;
            }

            _frostRim.GetPropertyBlock(_block);

            // The frost rim's own colour, brightened and faded the same way.
            var rimColour = _frostRim.sharedMaterial.GetColor(ColorId);
            rimColour.r *= glow;
            rimColour.g *= glow;
            rimColour.b *= glow;
            rimColour.a *= strength;
            _block.SetColor(ColorId, rimColour);
            _frostRim.SetPropertyBlock(_block);
        }

        /// <summary>
        /// The Shatter's fill mesh and rim over the blocks its patches reach, built from the blast distances while the frost stands.
        /// </summary>
        private void BuildBlast()
        {
            _blastCells.Clear();
            var rimMesh = _blastRimMesh;
            // Nothing to build without either target mesh.
            if (_blastMesh == null && rimMesh == null)
            {
                return;
            }

            // The blocks the patches' reach may touch.
            Array.Clear(_blastBlock, 0, _blastBlock.Length);
            // Marks each patch's reach blocks, widened by one block before the window the same way
            // MarkBlocks does.
            for (int k = 0; k < _drawn.Count; k++)
            {
                Range(Reach(_drawn[k]), out int i0, out int i1, out int j0, out int j1);
                for (int bj = Mathf.Max(0, (j0 - 1) / Block); bj <= Mathf.Min(_blocks - 1, j1 / Block); bj++)
                {
                    for (int bi = Mathf.Max(0, (i0 - 1) / Block); bi <= Mathf.Min(_blocks - 1, i1 / Block); bi++)
                    {
                        _blastBlock[bj * _blocks + bi] = true;
                    }
                }
            }

            var vertices = _blastRimVertices;
            vertices.Clear();
            var triangles = _blastRimTriangles;
            triangles.Clear();
            // Same rim half width as the frost rim.
            var rimY = 0.05f;
            var lift = 0.012f - _rootAt.y;
            _blastVertexCount = 0;
            // Write position in _blastTriangles for the fill.
            int at = 0;
            for (int b = 0; b < _blastBlock.Length; b++)
            {
                if (!_blastBlock[b])
                {
                    continue;
                }

                int bi = b % _blocks, bj = b / _blocks;
                // This block's rim cache, kept while still valid, so only stale blocks are
                // re-marched.
                var rim = _rims[b] ?? (_rims[b] = new Rim());
                bool dirty = !_rimValid[b];
                if (dirty)
                {
                    rim.Vertices.Clear();
                    rim.Triangles.Clear();
                    _rimValid[b] = true;
                }

                for (int ci = 0; ci < Block; ci++)
                {
                    for (int cj = 0; cj < Block; cj++)
                    {
                        var i = bi * Block + cj;
                        var j = bj * Block + ci;
                        if (i + 1 >= _n || j + 1 >= _n)
                        {
                            continue;
                        }

                        int c = (j * _n) + i;
                        var v00 = _blastD[c];
                        var v10 = _blastD[c + 1];
                        var v01 = _blastD[c + _n];
                        var v11 = _blastD[c + _n + 1];
                        // Same quad test as MeshBlock, applied to the blast distances.
                        if (v00 > Step && v10 > Step && v01 > Step && v11 > Step)
                        {
                            continue;
                        }

                        // Fill vertices are shared across blocks through _index, unlike the frost
                        // pieces' block-local ones.
                        var p00 = BlastVertex(c, i, j, lift);
                        var p10 = BlastVertex(c + 1, i + 1, j, lift);
                        var p01 = BlastVertex(c + _n, i, j + 1, lift);
                        var p11 = BlastVertex(c + _n + 1, i + 1, j + 1, lift);
                        // Room for one more quad's six indices.
                        if (at + 6 > _blastTriangles.Length)
                        {
                            Array.Resize(ref _blastTriangles, Mathf.Max(1024, _blastTriangles.Length * 2));
                        }

                        _blastTriangles[at++] = p00;
                        _blastTriangles[at++] = p01;
                        _blastTriangles[at++] = p10;
                        _blastTriangles[at++] = p10;
                        _blastTriangles[at++] = p01;
                        _blastTriangles[at++] = p11;
                        // A valid rim is reused as it is.
                        if (dirty)
                        {
                            March(v00, v10, v01, v11, i, j, rimY, rim.Vertices, rim.Triangles);
                        }
                    }
                }

                // Every marked block's rim, cached or new, is appended with its indices offset.
                int offset = vertices.Count;
                vertices.AddRange(rim.Vertices);
                foreach (var t in rim.Triangles)
                {
                    triangles.Add(t + offset);
                }
            }

            // What each drawn cell's own measurements were while the frost stood.
            int count = _blastCells.Count;
            // The per-vertex caches grow by doubling and never shrink.
            if (_blastInside.Length < count)
            {
                int size = Mathf.Max(count, _blastInside.Length * 2);
                _blastInside = new float[size];
                _blastDepth = new float[size];
                _blastColours = new Color[size];
            }

            for (int k = 0; k < count; k++)
            {
                int c = _blastCells[k];
                // Reset, so the next build starts with no vertices assigned.
                _index[c] = -1;
                _blastInside[k] = Cover(_blastD[c]);
                _blastDepth[k] = _blastQ[c];
                // Starts transparent; Draw calls PaintBlast right after the build on the same
                // frame.
                _blastColours[k] = Color.clear;
            }

            if (_blastMesh != null)
            {
                _blastMesh.Clear();
                if (count > 0)
                {
                    _blastMesh.SetVertices(_blastVertices, 0, count);
                    _blastMesh.SetColors(_blastColours, 0, count);
                    // The index count is passed explicitly, since the array is longer than the
                    // part in use.
                    _blastMesh.SetTriangles(_blastTriangles, 0, at, 0, true, 0);
                    _blastMesh.RecalculateBounds();
                }
            }

            if (rimMesh != null)
            {
                rimMesh.Clear();
                if (vertices.Count > 0)
                {
                    rimMesh.SetVertices(vertices);
                    rimMesh.SetTriangles(triangles, 0);
                    rimMesh.RecalculateBounds();
                }
            }
        }

        /// <summary>A cell's own vertex for this pass, made the first time a quad reaches it and reused after that, listed in cell order for the colour write.</summary>
        private int BlastVertex(int cell, int i, int j, float lift)
        {
            int v = _index[cell];
            if (v >= 0)
            {
                return v;
            }

            // Vertex numbers run in first-touch order, the same order _blastCells records.
            _index[cell] = v = _blastVertexCount++;
            _blastCells.Add(cell);
            if (v >= _blastVertices.Length)
            {
                Array.Resize(ref _blastVertices, Mathf.Max(1024, _blastVertices.Length * 2));
            }

            _blastVertices[v] = new Vector3(_localX[i], lift, _localZ[j]);
            return v;
        }

        /// <summary>Paints the Shatter's fill: the cells within the charge's progress lit, flashed and faded.</summary>
        private void PaintBlast(float progress, Color colour, float flash, float fade, bool solid)
        {
            // With no fill geometry, only the rim is painted.
            if (_blast == null || _blastMesh.vertexCount == 0)
            {
                if (_blast != null)
                {
                    _blast.enabled = false;
                }

                PaintBlastRim(flash, fade);
                return;
            }

            // The fill sweeps out from the capsule's axis as the charge progresses, over one grid step's width of the reach.
            var speed = Step / Mathf.Max(0.1f, (float)Tuning.LichShatterReach);
            // Example: a full flash multiplies the colour by 2.5.
            var brighter = 1f + (flash * 1.5f);
            int count = _blastCells.Count;
            for (int k = 0; k < count; k++)
            {
                var inside = _blastInside[k];
                // The front: 0.5 where a cell's depth equals progress, rising to full behind it.
                // Example: with a reach of 4 metres, speed is 0.125 / 4 = 0.03125, so at progress
                // 0.5 a cell at depth 0.49 gets 0.5 + 0.01 / 0.03125 = 0.82. Zero progress shows
                // nothing, and solid shows every cell.
                var now = solid ? 1f : Mathf.Clamp01(0.5f - (_blastDepth[k] - progress) / speed) * (progress > 0.001f ? 1f : 0f);
                // Base alpha runs from 0.55 of the cell's blast cover ahead of the front to 0.9
                // behind it.
                var held = inside * Mathf.Lerp(BlastFadeSeconds, 0.9f, now);
                var fresh = Mathf.Lerp(BlastFadeSeconds, 1f, now);
                // Flash adds up to half the cover on top; the colour's alpha and the fade then
                // scale the result.
                var value = Mathf.Clamp01((held + (flash * inside * 0.5f)) * colour.a) * fade;
                _blastColours[k] = new Color(colour.r * fresh * brighter, colour.g * fresh * brighter, colour.b * fresh * brighter, value);
            }

            _blastMesh.SetColors(_blastColours, 0, count);
            _blast.enabled = true;
            PaintBlastRim(flash, fade);
        }

        /// <summary>The Shatter's rim in the hostile rim colour, brightened by the flash and faded.</summary>
        private void PaintBlastRim(float flash, float fade)
        {
            if (_blastRim == null)
            {
                return;
            }

            _blastRim.enabled = _blastRimMesh.vertexCount > 0;
            _blastRim.GetPropertyBlock(_block);
            // Example: no flash gives a gain of 1.3, and a full flash gives 3.25.
            var gain = 1.3f * (1f + (flash * 1.5f));
            var colour = DangerLook.HostileRim;

            _block.SetColor(ColorId, new Color(colour.r * gain, colour.g * gain, colour.b * gain, 1f * fade));
            _blastRim.SetPropertyBlock(_block);
        }

        /// <summary>The blast let go, at its end or for a new room.</summary>
        private void HideBlast()
        {
            // Also drops the cast time and the pop state so a new charge starts fresh; the built
            // blast mesh is kept.
            _blastShown = false;
            _blastPopped = false;
            _blastAt = float.NegativeInfinity;
            if (_blast != null)
            {
                _blast.enabled = false;
            }

            if (_blastRim != null)
            {
                _blastRim.enabled = false;
            }
        }

        // A quad's contour by marching squares, each segment drawn as a thin quad.
        private void March(float d00, float d10, float d01, float d11, int i, int j, float half, List<Vector3> vertices, List<int> triangles)
        {
            // A segment's quad, `half` wide to each side and extended by `half` past both ends so neighbouring segments meet.
            void Segment(Vec2 from, Vec2 to)
            {
                // A zero-length segment draws nothing.
                var delta = to - from;
                var length = (float)delta.Length;
                if (length < 1e-5f)
                {
                    return;
                }

                var direction = delta * SimScalar.FromSingle(1f / length);
                // Perpendicular offset, `half` to each side.
                var side = new Vec2(-direction.Y, direction.X) * SimScalar.FromSingle(half);
                var start = from - (direction * SimScalar.FromSingle(half));
                var end = to + (direction * SimScalar.FromSingle(half));
                int v = vertices.Count;
                vertices.Add(Local(start - side));
                vertices.Add(Local(start + side));
                vertices.Add(Local(end + side));
                vertices.Add(Local(end - side));
                triangles.Add(v);
                triangles.Add(v + 1);
                triangles.Add(v + 2);
                triangles.Add(v);
                triangles.Add(v + 2);
                triangles.Add(v + 3);
            }

            // Corner bits are 1 for d00, 2 for d10, 4 for d11 and 8 for d01, set when that corner
            // is inside (negative). Example: only d00 and d10 inside gives 3.
            int code = (d00 < 0f ? 1 : 0) | (d10 < 0f ? 2 : 0) | (d11 < 0f ? 4 : 0) | (d01 < 0f ? 8 : 0);
            // All out or all in: no contour crosses this quad.
            if (code == 0 || code == 15)
            {
                return;
            }

            var p00 = Point(i, j);
            var p10 = Point(i + 1, j);
            var p01 = Point(i, j + 1);
            var p11 = Point(i + 1, j + 1);
            var t00 = Cross(p00, p10, d00, d10);
            var t10 = Cross(p10, p11, d10, d11);
            var t11 = Cross(p01, p11, d01, d11);
            var t01 = Cross(p00, p01, d00, d01);
            // The sign of the four corners' sum stands in for the quad centre when choosing how a
            // saddle connects.
            var saddleInside = d00 + d10 + d01 + d11 < 0f;

            // Each case and its complement (1 and 14, 3 and 12, and so on) share one segment.
            switch (code)
            {
                case 1:
                case 14:
                    Segment(t01, t00);
                    break;
                case 2:
                case 13:
                    Segment(t00, t10);
                    break;
                case 3:
                case 12:
                    Segment(t01, t10);
                    break;
                case 4:
                case 11:
                    Segment(t10, t11);
                    break;
                case 6:
                case 9:
                    Segment(t00, t11);
                    break;
                case 7:
                case 8:
                    Segment(t01, t11);
                    break;
                // Saddle with d00 and d11 inside: an inside centre joins them and cuts off each
                // outside corner; otherwise each inside corner is cut off on its own.
                case 5:
                    if (saddleInside)
                    {
                        Segment(t01, t11);
                        Segment(t00, t10);
                    }
                    else
                    {
                        Segment(t01, t00);
                        Segment(t10, t11);
                    }

                    break;
                // Only code 10 reaches here, the mirrored saddle with d10 and d01 inside, decided
                // by the centre the same way.
                default:
                    if (saddleInside)
                    {
                        Segment(t01, t00);
                        Segment(t10, t11);
                    }
                    else
                    {
                        Segment(t01, t11);
                        Segment(t00, t10);
                    }

                    break;
            }
        }

        /// <param name="da">Signed distance at `a`.</param>
        private static Vec2 Cross(Vec2 a, Vec2 b, float da, float db)
        {
            // Where the distance crosses zero along the edge, clamped to it; equal distances use
            // the midpoint. Example: -0.1 and 0.3 give t = 0.25.
            var t = Mathf.Abs(da - db) > 1e-6f ? Mathf.Clamp01(da / (da - db)) : 0.5f;
            return new Vec2(
                SimScalar.FromSingle((float)a.X + ((float)(b.X - a.X) * t)),
                SimScalar.FromSingle((float)a.Y + ((float)(b.Y - a.Y) * t)));
        }

        /// <summary>
        /// A block's cached blast rim geometry, with block-local indices.
        /// </summary>
        private sealed class Rim
        {
            public readonly List<Vector3> Vertices = new List<Vector3>();
            public readonly List<int> Triangles = new List<int>();
        }

        /// <summary>
        /// A block's frost geometry, with block-local indices throughout; Combine offsets them
        /// while packing.
        /// </summary>
        private sealed class Piece
        {
            public readonly List<Vector3> Vertices = new List<Vector3>();
            public readonly List<Vector2> Uvs = new List<Vector2>();
            public readonly List<Color32> Colours = new List<Color32>();
            public readonly List<int> Triangles = new List<int>();
            public readonly List<Vector3> RimVertices = new List<Vector3>();
            public readonly List<int> RimTriangles = new List<int>();
            public readonly List<Vector3> Outline = new List<Vector3>();
            public readonly List<int> OutlineIds = new List<int>();
            /// <summary>
            /// Field index of each vertex, parallel to Vertices.
            /// </summary>
            public readonly List<int> Grid = new List<int>();
        }
    }
}
