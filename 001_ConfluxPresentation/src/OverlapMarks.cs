/*
 * Builds and maintains presentation-only marks where two or three regions of different, reacting
 * elements overlap; nothing here writes back to the simulation. Update pairs live effect views
 * directly, and Refresh moves those marks. UpdateWorld flattens confirmed world state into
 * WorldArea records through CollectAreas. WorldPairs turns them into pairs, and WorldTriples
 * extends those pairs to triples. Show then creates or moves one instantiated view per three-int
 * key in a dictionary the caller owns, and any key not found again on a rescan is ended. Between
 * rescans, world marks follow their areas through ByKey, and strike labels add one-shot marks that
 * WorldScratch.Bursts holds until their end tick.
 */
using System;
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// Presentation-created overlap objects. They resolve pairs from confirmed state and are never a
    /// simulation source.
    public static class OverlapMarks
    {
        /// <summary>
        /// Bookkeeping for one live overlap view. Marks made by Update fill the effect states A, B
        /// and C. Marks made by UpdateWorld leave those null and fill the WorldA/B/C area keys
        /// instead, so Refresh skips world marks because of its null check on A and B.
        /// </summary>
        public sealed class Mark
        {
            public EffectView View;
            /// <summary>
            /// The overlap state handed to the view when it is created; Place changes its Position,
            /// LineHalf and overlap shapes in place, so the view keeps reading this same object.
            /// </summary>
            public EffectState State;
            public EffectState A;
            public EffectState B;
            public EffectState C;
            /// <summary>
            /// The (kind, key) of the first world area, looked up in ByKey when the mark follows
            /// its areas between rescans.
            /// </summary>
            public (WorldKind Kind, int Key) WorldA;
            public (WorldKind Kind, int Key) WorldB;
            /// <summary>
            /// True when the mark is a triple; only then is WorldC read.
            /// </summary>
            public bool HasWorldC;
            public (WorldKind Kind, int Key) WorldC;
        }
        /// <summary>
        /// The integer values of this enum go into pair keys (Kind * 8 + Kind + 1), trio keys (Key
        /// * 8 + Kind) and PartnerKey, so the five values have to stay below 8 for those encodings
        /// to stay distinct.
        /// </summary>
        public enum WorldKind { Hazard, Frost, PlayerArea, Attack, Cinder }
        /// One material region: AABB padding is 0.05.
        public struct WorldArea
        {
            public WorldKind Kind;
            /// <summary>
            /// Unique only together with Kind. Frost runs, lich patches and hound trails add large
            /// fixed bases, which keeps them apart from plain entity ids.
            /// </summary>
            public int Key;
            /// <summary>
            /// Set only for player areas and cinder orbs; WorldOpacity passes it to alphaOf.
            /// </summary>
            public int OwnerId;
            public Element Element;
            public Capsule Shape;
            /// <summary>
            /// Renderer box fields; a positive w marks a boxed area (lava sets 1, frost rectangles
            /// 2, box-shaped lich patches 3), and Order, PlaceTriple and TouchTest branch on w &gt;
            /// 0.
            /// </summary>
            public Vector4 Box;
            /// <summary>
            /// Meaningful only when Kind is Attack; TouchTest, Place and PlaceTriple read its
            /// Cover, Radius and HalfWidth.
            /// </summary>
            public EnemyAttackDecl Attack;
            /// <summary>
            /// Inclusive cell range of a frost run rectangle, used by FrostTouches and FrostCovered
            /// to walk the cells; left at zero for every other kind.
            /// </summary>
            public int FirstRow, LastRow, FirstColumn, LastColumn;
            /// <summary>
            /// Set only for lich frost patches. Such an area is never the first index of the pair
            /// scan and is never culled by its bounds.
            /// </summary>
            public FrostPatch? LichPatch;
            /// XY min, ZW max, padded by 0.05.
            public Vector4 Bounds;
            /// False for attacks and lich patches, which are never culled by their bounds.
            public bool Bounded;
        }
        /// <summary>
        /// One pair or triple, ready for Show. A, B and Third are the drawn shapes, BoxA is the
        /// first shape's renderer box, HollowB is B's inner radius, Cut is a shadow capsule removed
        /// from a winter attack, Min/Max are the region's axis-aligned bounds, and AreaA/B/C name
        /// the source areas.
        /// </summary>
        public struct WorldPair
        {
            /// <summary>
            /// For a pair, the first element is a.Kind * 8 + b.Kind + 1 and so is at least 1. For a
            /// triple, TrioKey makes the first element negative when area keys are non-negative, so
            /// pairs and triples cannot share a key.
            /// </summary>
            public (int Role, int Kind, int Key) Key;
            public ReactedState Reaction;
            public Capsule A;
            public Capsule B;
            public Vector4 BoxA;
            /// <summary>
            /// Inner radius cut out of B so that a band shows as a ring; 0 leaves B solid.
            /// </summary>
            public float HollowB;
            /// <summary>
            /// A shadow rectangle from Shadow that the view removes from a winter attack; null when
            /// no shelter reaches the footprint.
            /// </summary>
            public Capsule? Cut;
            public Vec2 Min;
            public Vec2 Max;
            public (WorldKind Kind, int Key) AreaA;
            public (WorldKind Kind, int Key) AreaB;
            /// <summary>
            /// Set only for triples, together with HasC and AreaC.
            /// </summary>
            public Capsule? Third;
            public bool HasC;
            public (WorldKind Kind, int Key) AreaC;
        }
        /// Per-host scratch for the world pass, allocated once. The pairing is redone on a new tick
        /// or confirmed-state sequence; in between, live marks only follow their areas.
        public sealed class WorldScratch
        {
            /// <summary>
            /// -1 makes the first UpdateWorld call see a changed tick and scan. ResetWorld sets it
            /// back to -1 so the next call rescans from scratch.
            /// </summary>
            public int ScannedTick = -1, ScannedSequence;
            /// <summary>
            /// The generation and loop seen at the last scan; a mismatch on either makes
            /// UpdateWorld discard every mark before rescanning.
            /// </summary>
            public long ScannedGeneration;
            public GameLoop ScannedLoop;
            /// <summary>
            /// Newest label tick already turned into a burst. Labels at or before it are skipped,
            /// so a label still present in a later frame is not shown twice.
            /// </summary>
            public int StruckTick = -1;
            /// <summary>
            /// The winter origin and light that the cached Shelters were built for; Shadow rebuilds
            /// the cache when either one differs.
            /// </summary>
            public Vec2 ShelterSeat, ShelterLight;
            public Capsule[] Shelters;
            public readonly List<WorldArea> Areas = new List<WorldArea>();
            /// <summary>
            /// Parallel to Areas: each area's element, kind and lich-patch flag, cached so the
            /// quadratic pair loop compares small tuples instead of whole structs.
            /// </summary>
            public readonly List<(Element Element, WorldKind Kind, bool Patch)> Traits = new List<(Element, WorldKind, bool)>();
            /// <summary>
            /// Parallel to Areas: the padded bounds, or Unbounded for an attack or a lich patch.
            /// </summary>
            public readonly List<Vector4> Bounds = new List<Vector4>();
            public readonly List<WorldPair> Pairs = new List<WorldPair>();
            public readonly List<WorldPair> Triples = new List<WorldPair>();
            /// <summary>
            /// Parallel to Pairs: indices into Areas of each pair's two areas, in scan order (i
            /// &lt; j) rather than in Order's order. WorldTriples reads their bounds and areas
            /// through these indices.
            /// </summary>
            public readonly List<(int A, int B)> PairAreas = new List<(int, int)>();
            /// <summary>
            /// Triple keys already emitted in this scan, so a triple reached from two of its pairs
            /// is emitted once.
            /// </summary>
            public readonly HashSet<(int, int, int)> TripleKeys = new HashSet<(int, int, int)>();
            /// <summary>
            /// Keys of the marks that existed before this scan. Each key shown again is removed,
            /// and whatever is left is ended.
            /// </summary>
            public readonly HashSet<(int, int, int)> Stale = new HashSet<(int, int, int)>();
            /// <summary>
            /// Area lookup by (Kind, Key); if two areas share a key, the later one overwrites the
            /// earlier.
            /// </summary>
            public readonly Dictionary<(WorldKind Kind, int Key), WorldArea> ByKey = new Dictionary<(WorldKind, int), WorldArea>();
            /// <summary>
            /// Number of frost pairs emitted so far in this scan for each partner, keyed by
            /// PartnerKey.
            /// </summary>
            public readonly Dictionary<int, int> FrostPerPartner = new Dictionary<int, int>();
            /// <summary>
            /// A one-slot map that lets ShowStrike reuse Show's creation path without putting the
            /// mark into the tracked dictionary.
            /// </summary>
            public readonly Dictionary<(int, int, int), Mark> One = new Dictionary<(int, int, int), Mark>(1);
            /// <summary>
            /// One-shot burst marks and the confirmed tick at which each one ends.
            /// </summary>
            public readonly List<(Mark View, int End)> Bursts = new List<(Mark, int)>();
        }
        /// <summary>
        /// A partner surrounded by many frost rectangles gets at most this many frost pair marks
        /// per scan.
        /// </summary>
        public const int MaxFrostMarksPerPartner = 8;
        /// <summary>
        /// A pair gets at most this many third areas when WorldTriples searches for triples.
        /// </summary>
        public const int MaxTriosPerPair = 8;
        /// <summary>
        /// UpdateWorld holds a burst mark for this long, converted to ticks and never less than one
        /// tick.
        /// </summary>
        public const float BurstMarkSeconds = 0.5f;
        /// <summary>
        /// Min is above max, so the first test in Apart fails and an unbounded area is never
        /// reported as apart from anything.
        /// </summary>
        private static readonly Vector4 Unbounded = new Vector4(
            float.PositiveInfinity, float.PositiveInfinity,
            float.NegativeInfinity, float.NegativeInfinity);
        /// <summary>
        /// A frost run's key is this base plus the row-major index of the rectangle's top-left
        /// cell, so a rectangle keeps its key while it grows downward.
        /// </summary>
        const int FrostRunKeyBase = 1 << 24;
        /// <summary>
        /// A lich patch's key is this base plus its index in the boss's patch list, so the key
        /// follows the patch's position in that list.
        /// </summary>
        const int LichFrostKeyBase = 1 << 25;
        /// Ground hound trails: one key per slot so a new strip relocates its mark rather than
        /// restarting it.
        const int HoundTrailKeyBase = 1 << 26;

        /// The shape the player's view draws for an effect: the confirmed one translated by the
        /// interpolated-extrapolated drift, so a paired brand is not offset from its mark.
        static Capsule Drawn(GameLoop loop, EffectState area)
        {
            // Without a loop the confirmed shape is returned unchanged.
            var shape = area.Shape;
            if (loop == null) return shape;
            // Example: a confirmed Position of (2, 0) interpolated to (2.5, 0) gives a drift of
            // (0.5, 0). Both segment ends shift by that drift and the radius stays the same.
            var drift = loop.Interpolated(area.Id, area.Position) - area.Position;
            return new Capsule(shape.A + drift, shape.B + drift, shape.Radius);
        }

        /// <summary>
        /// The region where all three shapes overlap: the A–B overlap region, clipped to the third
        /// shape's own bounding box. Returns false if any two of the shapes fail to overlap, or if
        /// the clipped box has no positive area.
        /// </summary>
        static bool TryGetTripleRegion(in Capsule a, in Capsule b, in Capsule third, out Vec2 min, out Vec2 max)
        {
            if (!OverlapGeometry.TryGetRegion(a, b, out min, out max)) return false;
            // The third shape has to overlap A and also overlap B; having one shared region with A
            // and B alone is not enough.
            if (!OverlapGeometry.TryGetRegion(a, third, out var thirdMin, out var thirdMax)
                || !OverlapGeometry.TryGetRegion(b, third, out thirdMax, out thirdMin)) return false;
            // The third capsule's bounding box is its segment's min/max widened by its radius.
            // Example: a segment from (0, 0) to (4, 0) with radius 1 gives (-1, -1) to (5, 1).
            var areaMin = new Vec2(SimScalar.FromSingle(Mathf.Min((float)third.A.X, (float)third.B.X) - (float)third.Radius), SimScalar.FromSingle(Mathf.Min((float)third.A.Y, (float)third.B.Y) - (float)third.Radius));
            var areaMax = new Vec2(SimScalar.FromSingle(Mathf.Max((float)third.A.X, (float)third.B.X) + (float)third.Radius), SimScalar.FromSingle(Mathf.Max((float)third.A.Y, (float)third.B.Y) + (float)third.Radius));
            // Intersects the two boxes: the larger of the mins and the smaller of the maxes.
            min = new Vec2(SimScalar.FromSingle(Mathf.Max((float)min.X, (float)areaMin.X)), SimScalar.FromSingle(Mathf.Max((float)min.Y, (float)areaMin.Y)));
            max = new Vec2(SimScalar.FromSingle(Mathf.Min((float)max.X, (float)areaMax.X)), SimScalar.FromSingle(Mathf.Min((float)max.Y, (float)areaMax.Y)));
            // Strict comparisons, so a zero-width sliver produces no mark.
            return max.X > min.X && max.Y > min.Y;
        }

        /// Moves every effect mark onto its effects' drawn shapes. Marks are updated from current
        /// confirmed state, never simulated.
        public static void Refresh(GameLoop loop, Dictionary<(int A, int B, int C), Mark> marks)
        {
            // Moves only marks created by Update, following the drifted shapes of their effects.
            // When the overlap has vanished, the mark keeps its last placement, because only
            // Update ends marks.
            foreach (var mark in marks.Values)
            {
                // World marks carry no effect states and are skipped here.
                if (mark.A == null || mark.B == null) continue;
                var shapeA = Drawn(loop, mark.A);
                var shapeB = Drawn(loop, mark.B);
                // A pair is placed with its plain two-shape region; a triple uses the three-way
                // clip.
                if (mark.C == null)
                {
                    if (OverlapGeometry.TryGetRegion(shapeA, shapeB, out var boundsMin, out var boundsMax))
                        Place(mark, boundsMin, boundsMax, shapeA, shapeB, null);
                    continue;
                }
                var shapeC = Drawn(loop, mark.C);
                if (TryGetTripleRegion(shapeA, shapeB, shapeC, out var min, out var max))
                    Place(mark, min, max, shapeA, shapeB, shapeC);
            }
        }

        /// Show/update/end one mark per overlapping foreign pair. The bounds are the strip's AABB
        /// clipped to both footprints; the views read the sim's own strip capsules as their shape.
        public static void Update(GameLoop loop, EffectLibrary library,
            Dictionary<int, EffectView> effectViews, Dictionary<(int, int, int), Mark> marks, List<(int A, int B, int C)> staleScratch,
            List<KeyValuePair<int, EffectView>> liveScratch, Func<int, float> alphaOf = null)
        {
            // Every existing key starts out as stale. Each pair or triple found again removes its
            // key, and the keys left over are ended at the end of this method.
            staleScratch.Clear();
            foreach (var key in marks.Keys) staleScratch.Add(key);
            liveScratch.Clear();
            // Only views whose state is alive and reacts as an area take part; the filtered list
            // is reused by both the pair loop and the triple loop.
            foreach (var pair in effectViews)
                if (pair.Value.State != null && !pair.Value.State.Dead && pair.Value.State.ReactsAsArea)
                    liveScratch.Add(pair);

            for (var i = 0; i < liveScratch.Count; i++)
            {
                var a = liveScratch[i];
                var effectA = a.Value.State;
                // Starting at j = i + 1 visits each unordered pair once.
                for (var j = i + 1; j < liveScratch.Count; j++)
                {
                    var b = liveScratch[j];
                    var effectB = b.Value.State;
                    // Two effects of the same element never react, so they are skipped before any
                    // geometry is computed.
                    if (effectB.Element == effectA.Element) continue;
                    var reaction = ReactionRules.For(effectA.Element, effectB.Element);
                    var shapeA = Drawn(loop, effectA);
                    var shapeB = Drawn(loop, effectB);
                    // Either no reaction rule or no overlap region means no mark.
                    if (reaction == ReactedState.None
                        || !OverlapGeometry.TryGetRegion(shapeA, shapeB, out var boundsMin, out var boundsMax)) continue;
                    // The key is ordered by view key, so the order in which the dictionary yields
                    // the views cannot change it. Example: views 9 and 4 give (4, 9, 0).
                    var key = a.Key < b.Key ? (a.Key, b.Key, 0) : (b.Key, a.Key, 0);
                    staleScratch.Remove(key);
                    // Opacity is the larger of the two owners' alphas, or 1 when no alphaOf is
                    // given.
                    Show(loop, library, marks, key, reaction, boundsMin, boundsMax, shapeA, shapeB, null, effectA, effectB, null,
                        ownerAlpha: Mathf.Max(alphaOf != null ? alphaOf(effectA.OwnerId) : 1f, alphaOf != null ? alphaOf(effectB.OwnerId) : 1f));
                }
            }
            // Triples are searched after pairs. A triple needs three different elements and always
            // shows the Conflux reaction, without consulting ReactionRules.
            for (var i = 0; i < liveScratch.Count; i++)
                for (var j = i + 1; j < liveScratch.Count; j++)
                    for (var k = j + 1; k < liveScratch.Count; k++)
                    {
                        var effectA = liveScratch[i].Value.State;
                        var effectB = liveScratch[j].Value.State;
                        var effectC = liveScratch[k].Value.State;
                        if (effectA.Element == effectB.Element || effectA.Element == effectC.Element || effectB.Element == effectC.Element) continue;
                        var shapeC = Drawn(loop, effectC);
                        var shapeA = Drawn(loop, effectA);
                        var shapeB = Drawn(loop, effectB);
                        if (!TryGetTripleRegion(shapeA, shapeB, shapeC, out var min, out var max)) continue;
                        var ids = new[] { liveScratch[i].Key, liveScratch[j].Key, liveScratch[k].Key };
                        // Sorts the three ids: the middle one is the sum minus the lowest and the
                        // highest. Example: ids 7, 3 and 5 give lo 3, hi 7 and middle 15 - 3 - 7 =
                        // 5, so the key is (3, 5, 7).
                        int lo = Mathf.Min(ids[0], Mathf.Min(ids[1], ids[2])), hi = Mathf.Max(ids[0], Mathf.Max(ids[1], ids[2]));
                        var key = (lo, ids[0] + ids[1] + ids[2] - lo - hi, hi);
                        staleScratch.Remove(key);
                        Show(loop, library, marks, key, ReactedState.Conflux, boundsMin: min, boundsMax: max, shapeA, shapeB, shapeC, effectA, effectB, effectC,
                            ownerAlpha: Mathf.Max(alphaOf != null ? alphaOf(effectA.OwnerId) : 1f, Mathf.Max(alphaOf != null ? alphaOf(effectB.OwnerId) : 1f, alphaOf != null ? alphaOf(effectC.OwnerId) : 1f)));
                    }
            // Marks not found this call fade out through End and leave the dictionary.
            foreach (var key in staleScratch)
                if (marks.Remove(key, out var mark)) End(mark);
        }

        /// The confirmed world state as flat areas: every overlap kind brands one stencil mark.
        public static void CollectAreas(SimWorld world, float alpha, GameLoop loop, List<WorldArea> into)
        {
            // The list is reused between calls. The order in which areas are added matters,
            // because frost merging only looks at the entries added after runFrom.
            into.Clear();
            var tick = world.Tick;
            for (var i = 0; i < world.Hazards.Count; i++)
            {
                var hazard = world.Hazards[i];
                var kind = HazardSystem.ElementOf(hazard.Kind);
                // Hazards without an element, hazards that do not tick and partners that are not
                // live contribute no area.
                if (kind == Element.None || !HazardSystem.Ticks(hazard.Kind) || !Partners.Live(hazard, tick)) continue;
                Capsule shape;
                // Frost creep grows between ticks, so its circle radius is interpolated. Example:
                // radius 2 at this tick, 3 at the next tick and alpha 0.25 give 2.25.
                if (hazard.Kind != HazardKind.FrostCreep)
                {
                    var partner = Partner.Of(hazard);
                    shape = Partners.ShapeOf(ref partner, tick);
                }
                else
                    shape = Capsule.Circle(hazard.Position,
                        SimScalar.FromSingle(Mathf.Lerp((float)HazardSystem.CreepRadius(hazard, tick),
                            (float)HazardSystem.CreepRadius(hazard, tick + 1), alpha)));
                // Only lava gets a non-zero box, through GrateBox, so lava is the boxed hazard.
                into.Add(new WorldArea { Kind = WorldKind.Hazard, Key = hazard.Id, Element = kind,
                    Shape = shape, Box = GrateBox(hazard) });
            }
            // Reused as the out target for each ground slot.
            Partner ground = default;
            // Each ground partner carries its own mark.
            for (int g = 0, gn = Partners.GroundCount(world); g < gn; g++)
                if (Partners.GroundAt(world, g, out ground))
                    into.Add(new WorldArea { Kind = WorldKind.Hazard,
                        Key = world.Boss.Kind == EnemyKind.LibraryBoss
                            ? HoundTrailKeyBase + g : ground.Id, Element = ground.Element,
                        Shape = Partners.ShapeOf(ref ground, tick) });
            var run = world.Run?.Layout?.Grid;
            // Frost cells count only while the room is in the Fighting phase, and only when the
            // frost list covers the whole grid, which is indexed row-major as row * Columns +
            // column.
            var frost = world.Run is { Phase: RoomPhase.Fighting } ? world.Run.Frost : null;
            if (run != null && frost != null && frost.Count >= run.Columns * run.Rows)
            {
                // Contiguous frost cells form rectangles, each a single confirmed area with one mark.
                var runFrom = into.Count;
                // Each row is split into maximal horizontal runs. A run extends a rectangle that
                // ended on the previous row with exactly the same column span; otherwise it starts
                // a new rectangle. Example: columns 0–1 frosted in rows 0 and 1 give one rectangle
                // spanning rows 0 to 1. A row with a different span starts a separate rectangle.
                for (var row = 0; row < run.Rows; row++)
                    for (var column = 0; column < run.Columns; column++)
                    {
                        if (!frost[row * run.Columns + column]) continue;
                        // Extends last while the next cell in the row is also frosted.
                        var last = column;
                        while (last + 1 < run.Columns && frost[row * run.Columns + last + 1]) last++;
                        var merged = false;
                        // A rectangle that ended at the previous row keeps growing with this one.
                        for (var k = runFrom; k < into.Count; k++)
                        {
                            var area = into[k];
                            if (area.LastRow != row - 1 || area.FirstColumn != column || area.LastColumn != last) continue;
                            area.LastRow = row;
                            // FrostRect recomputes the capsule and box for the taller rectangle.
                            into[k] = FrostRect(run, area);
                            merged = true;
                            break;
                        }
                        if (!merged)
                            into.Add(FrostRect(run, new WorldArea { Kind = WorldKind.Frost, Key = FrostRunKeyBase + row * run.Columns + column,
                                Element = Element.Frost, FirstRow = row, LastRow = row, FirstColumn = column, LastColumn = last }));
                        // Jumps the column to the end of the run; the loop's increment then moves
                        // past it, so no cell is counted twice.
                        column = last;
                    }
            }
            for (var i = 0; i < world.Effects.Count; i++)
            {
                var effect = world.Effects[i];
                // Dead effects, effects that do not react as areas and effects without an element
                // are left out.
                if (effect.Dead || !effect.ReactsAsArea || effect.Element == Element.None) continue;
                // The drifted shape is used so a world mark lines up with the effect as drawn.
                into.Add(new WorldArea { Kind = WorldKind.PlayerArea, Key = effect.Id, OwnerId = effect.OwnerId,
                    Element = effect.Element, Shape = Drawn(loop, effect) });
            }
            foreach (var orbit in world.Orbits)
            {
                // OrbitSystem.Live also provides the orbit's owner, whose position centres the
                // orbs.
                if (!OrbitSystem.Live(world, orbit, out var owner)) continue;
                // Presentation places the orbs at the interpolation horizon.
                var orbitTick = loop != null ? loop.MotionTick : tick;
                var center = loop != null ? loop.Interpolated(owner.Id, owner.Position) : owner.Position;
                for (var o = 0; o < orbit.OrbCount; o++)
                {
                    // Orbs that have been thrown no longer orbit and form no area.
                    if (OrbitSystem.Thrown(orbit, o)) continue;
                    var position = OrbitSystem.OrbPosition(orbit, o, SimScalar.FromSingle(orbitTick), center);
                    // Each orb is keyed by orbit id * 8 + orb index, which stays distinct between
                    // orbits while an orbit has at most 8 orbs.
                    into.Add(new WorldArea { Kind = WorldKind.Cinder, Key = orbit.Id * 8 + o,
                        OwnerId = orbit.OwnerId, Element = Element.Fire,
                        Shape = Capsule.Circle(position, orbit.HitRadius) });
                }
            }
            // Attacks are added after all friendly areas; their keys are ring indexes and 101.
            CollectAttacks(world, alpha, into);
            // Lich patches come last, carrying their own footprint and, for box-shaped patches, a
            // renderer box.
            var patches = world.Boss?.Lich?.Frost;
            if (patches != null)
                for (var k = 0; k < patches.Count; k++)
                {
                    var patch = patches[k];
                    into.Add(new WorldArea { Kind = WorldKind.Frost, Key = LichFrostKeyBase + k, Element = Element.Frost,
                        Shape = LichFrost.Footprint(ref patch), Box = LichBox(patch), LichPatch = patch });
                }
        }

        /// The renderer's own box fields (half extents, bevel, outline) for a lich band patch.
        static Vector4 LichBox(in FrostPatch patch)
            => patch.Shape != FrostShape.Box ? Vector4.zero
                : new Vector4((float)patch.B.Length, (float)patch.HalfWidth, 0f, 3f);

        /// The confirmed run rectangle as one capsule, with the renderer's box (half extents,
        /// bevel, fill).
        static WorldArea FrostRect(RoomGrid grid, WorldArea rect)
        {
            // A frost rectangle's extent runs from the centre of its first cell to the centre of
            // its last cell, plus half a cell on every side.
            var half = (float)(RoomGrid.CellSize * SimScalar.Half);
            var first = grid.Centre(rect.FirstColumn, rect.FirstRow);
            var last = grid.Centre(rect.LastColumn, rect.LastRow);
            var centre = (first + last) * SimScalar.FromSingle(0.5f);
            var halfWidth = Mathf.Abs((float)(last.X - first.X)) * 0.5f + half;
            var halfHeight = Mathf.Abs((float)(last.Y - first.Y)) * 0.5f + half;
            // The rectangle becomes a capsule along its longer axis, with the shorter half extent
            // as its radius. Example with cell size s: one row of 4 cells gives halfWidth 2s and
            // halfHeight 0.5s, a horizontal segment reaching to centre ± 1.5s, and radius 0.5s.
            rect.Shape = halfWidth >= halfHeight
                ? new Capsule(
                    new Vec2(SimScalar.FromSingle((float)centre.X - halfWidth + halfHeight), centre.Y),
                    new Vec2(SimScalar.FromSingle((float)centre.X + halfWidth - halfHeight), centre.Y),
                    SimScalar.FromSingle(halfHeight))
                : new Capsule(
                    new Vec2(centre.X, SimScalar.FromSingle((float)centre.Y - halfHeight + halfWidth)),
                    new Vec2(centre.X, SimScalar.FromSingle((float)centre.Y + halfHeight - halfWidth)),
                    SimScalar.FromSingle(halfWidth));
            // A w of 2 marks the area as boxed, so the renderer and TouchTest use the rectangle
            // rather than the capsule's rounded ends.
            rect.Box = new Vector4(halfWidth, halfHeight, 0f, 2f);
            return rect;
        }

        /// The renderer's own lava box (half extents and bevel), so a mark carves exactly the circle
        /// of lava and grates the hazard renderer cuts holes for.
        static Vector4 GrateBox(HazardState hazard)
            => hazard.Kind != HazardKind.Lava ? Vector4.zero
                : new Vector4((float)hazard.Radius, (float)hazard.Radius,
                    Mathf.Min((float)Tuning.GrateBevel, (float)hazard.Radius), 1f);
        /// <summary>
        /// Adds the enemy attacks that can react: each running warden ring front, and the lich's
        /// winter attack while it is bursting.
        /// </summary>
        static void CollectAttacks(SimWorld world, float alpha, List<WorldArea> into)
        {
            var tick = world.Tick;
            var warden = world.Warden;
            var wardenEnemy = warden != null ? world.FindEnemy(warden.EnemyId) : null;
            // Rings are considered only while the warden's enemy exists and its ring attack is
            // running.
            if (wardenEnemy != null && WardenAttacks.RingRunning(warden, tick))
            {
                // The margin passed to each ring is the band's half width minus the player radius.
                var margin = (float)(WardenAttacks.RingBandHalfWidth(warden.Encounter) - Tuning.PlayerRadius);
                for (var ring = 0; ring < WardenRules.RingCount(warden.Encounter); ring++)
                {
                    if (!WardenAttacks.RingFrontRunning(warden, tick, ring)) continue;
                    // Each ring's radius is interpolated between this tick and the next by alpha,
                    // so the mark grows smoothly with the ring.
                    var radius = Mathf.Lerp((float)WardenAttacks.RingRadius(warden, tick, ring), (float)WardenAttacks.RingRadius(warden, tick + 1, ring), alpha);
                    // The key is the ring index, so a ring keeps its mark for as long as it runs.
                    AddAttack(into, ring, EnemyAttackDecl.Ring(wardenEnemy.Id, Element.Frost,
                        warden.RingCentre, SimScalar.FromSingle(radius), SimScalar.FromSingle(margin), SimScalar.FromSingle(0f)));
                }
            }
            var boss = world.Boss;
            var bossEnemy = boss != null ? world.FindEnemy(boss.EnemyId) : null;
            // Without a live boss enemy there is no winter attack to add.
            if (bossEnemy == null) return;
            // The lich's winter attack, only while that attack is active.
            if (boss.Kind == EnemyKind.CatacombBoss && boss.Ai.State.Attack == AiAttack.AbsoluteWinter && boss.Ai.State.Stage == AiStage.Bursting)
            {
                // The fixed key 101 stays apart from the ring indexes as long as there are fewer
                // than 102 rings.
                AddAttack(into, 101,
                    EnemyAttackDecl.Winter(bossEnemy.Id, Element.Frost, boss.Seat, boss.Lich.WinterSeat,
                        boss.Pillars, SimScalar.FromSingle(0f), SimScalar.FromSingle(0f)));
            }
        }

        /// <summary>
        /// Attack areas use the attack's own shape and keep the declaration, so later touch and
        /// placement tests can read its cover.
        /// </summary>
        static void AddAttack(List<WorldArea> into, int key, in EnemyAttackDecl attack)
            => into.Add(new WorldArea { Kind = WorldKind.Attack, Key = key, Element = attack.Element,
                Shape = attack.Shape, Attack = attack });

        /// Walk every area pair and emit one pair per reacting overlap, then the triples.
        /// Presentation only, never the sim.
        public static void WorldPairs(SimWorld world, float alpha, GameLoop loop, WorldScratch scratch)
        {
            // Every scratch list here is cleared and refilled on each scan, so nothing from the
            // previous scan leaks into this one.
            var areas = scratch.Areas;
            var pairs = scratch.Pairs;
            pairs.Clear();
            scratch.PairAreas.Clear();
            scratch.FrostPerPartner.Clear();
            CollectAreas(world, alpha, loop, areas);
            var traits = scratch.Traits;
            traits.Clear();
            var bounds = scratch.Bounds;
            bounds.Clear();
            // Pads each area, then caches its traits and its bounds in lists parallel to Areas.
            for (var i = 0; i < areas.Count; i++)
            {
                var padded = Bound(areas[i]);
                areas[i] = padded;
                traits.Add((padded.Element, padded.Kind, padded.LichPatch != null));
                bounds.Add(padded.Bounded ? padded.Bounds : Unbounded);
            }
            for (var i = 0; i < areas.Count; i++)
            {
                var iTrait = traits[i];
                // A lich patch never starts a pair scan; it still pairs when it comes up as j.
                if (iTrait.Patch) continue;
                for (var j = i + 1; j < areas.Count; j++)
                {
                    var jTrait = traits[j];
                    // Same element, or a pair of kinds that Pairs forbids, is rejected before any
                    // geometry is computed.
                    if (iTrait.Element == jTrait.Element || !Pairs(iTrait.Kind, jTrait.Kind)) continue;
                    var order = ReactionRules.For(iTrait.Element, jTrait.Element);
                    // The reaction is taken in scan order, before Order swaps the two areas. The
                    // cheap bounds test runs before any exact test.
                    if (order == ReactedState.None || Apart(bounds[i], bounds[j])) continue;
                    var a = areas[i];
                    var b = areas[j];
                    // Order puts an attack second and a boxed or lich area first; TouchTest and
                    // Place depend on that order.
                    Order(ref a, ref b);
                    // The frost cap is checked before pairing, but a frost pair is counted only
                    // after TryPair succeeds.
                    if (a.Kind == WorldKind.Frost && FrostCapped(scratch, b)) continue;
                    if (!TryPair(world, scratch, a, b, out var pair)) continue;
                    if (a.Kind == WorldKind.Frost) CountFrost(scratch, b);
                    // Example: a Hazard (0) first and a PlayerArea (2) second give the first key
                    // element 0 * 8 + 2 + 1 = 3.
                    pair.Key = ((int)a.Kind * 8 + (int)b.Kind + 1, a.Key, b.Key);
                    pair.AreaA = (a.Kind, a.Key); pair.AreaB = (b.Kind, b.Key);
                    pair.Reaction = order;
                    pairs.Add(pair);
                    // Records the unswapped indexes, so WorldTriples can look up each pair's
                    // bounds.
                    scratch.PairAreas.Add((i, j));
                }
            }
            // Triples are built from the pairs just found, so they have to come after this loop.
            WorldTriples(world, scratch);
        }

        /// Puts an attack second; a lich patch or a boxed area goes first, and a player area goes
        /// after an unboxed partner.
        static void Order(ref WorldArea a, ref WorldArea b)
        {
            // Swaps when a is an attack. Otherwise, unless b is an attack, it swaps when b is a
            // lich patch, when b is boxed and a is not, or when a is a player area and b is
            // unboxed. Example: a player area and an unboxed hazard become hazard first; lava and
            // a player area stay as they are.
            if (a.Kind == WorldKind.Attack || (b.Kind != WorldKind.Attack && (b.LichPatch.HasValue
                    || b.Box.w > 0f && a.Box.w <= 0f || a.Kind == WorldKind.PlayerArea && b.Box.w <= 0f)))
                (a, b) = (b, a);
        }

        /// Every third area of the missing element that touches both areas of a reacting pair,
        /// up to eight per pair; each triple is emitted once.
        static void WorldTriples(SimWorld world, WorldScratch scratch)
        {
            // Triples are rebuilt from scratch after every pair scan.
            var areas = scratch.Areas;
            var triples = scratch.Triples;
            triples.Clear();
            scratch.TripleKeys.Clear();
            for (var p = 0; p < scratch.Pairs.Count; p++)
            {
                // Only reactions that have a missing third element can grow into a triple.
                if (ReactionRules.Missing(scratch.Pairs[p].Reaction) is not { } need) continue;
                var (pairA, pairB) = scratch.PairAreas[p];
                // Counts only triples actually placed, at most MaxTriosPerPair for each pair.
                for (int c = 0, emitted = 0; c < areas.Count && emitted < MaxTriosPerPair; c++)
                {
                    // A candidate third area must have the missing element and have bounds that do
                    // not exclude either pair area.
                    if (scratch.Traits[c].Element != need || Apart(scratch.Bounds[pairA], scratch.Bounds[c])
                        || Apart(scratch.Bounds[pairB], scratch.Bounds[c])) continue;
                    var third = areas[c];
                    var sample = areas[pairA];
                    var rest = areas[pairB];
                    // Rejects trios of three player areas, and trios where two of the kinds may
                    // not pair.
                    if (!TrioAllowed(sample, rest, third)) continue;
                    sample = areas[pairA];
                    rest = areas[pairB];
                    var key = TrioKey(sample, rest, third);
                    // Checks for a duplicate before running the exact touch tests against both
                    // pair areas.
                    if (scratch.TripleKeys.Contains(key) || !Touch(world, areas[pairA], third) || !Touch(world, areas[pairB], third)) continue;
                    // The key is recorded before placement, so a triple whose placement fails is
                    // not tried again from another pair in this scan.
                    scratch.TripleKeys.Add(key);
                    sample = areas[pairA];
                    rest = areas[pairB];
                    if (!PlaceTriple(sample, rest, third, out var trio)) continue;
                    trio.Key = key;
                    triples.Add(trio);
                    emitted++;
                }
            }
        }

        /// Three areas form a triple unless all three are player areas; every two of them must
        /// pair, where two player areas may.
        static bool TrioAllowed(in WorldArea x, in WorldArea y, in WorldArea z)
        {
            // Two player areas may share a triple even though Pairs forbids them as a pair.
            bool ok(WorldKind a, WorldKind b) => a == WorldKind.PlayerArea && b == WorldKind.PlayerArea || Pairs(a, b);
            if (x.Kind == WorldKind.PlayerArea && y.Kind == WorldKind.PlayerArea
                && z.Kind == WorldKind.PlayerArea) return false;
            // Example: two player areas and a hazard are allowed; an attack with a cinder is not.
            return ok(x.Kind, y.Kind) && ok(x.Kind, z.Kind) && ok(y.Kind, z.Kind);
        }

        /// <summary>
        /// A triple's key is independent of the order of its areas. Each area is encoded as Key * 8
        /// + Kind and the codes are sorted, and the lowest is stored as -(lo + 1) so it cannot meet
        /// a pair key. Example: codes 40, 18 and 25 give (-19, 25, 40).
        /// </summary>
        static (int A, int B, int C) TrioKey(in WorldArea x, in WorldArea y, in WorldArea z)
        {
            int a = x.Key * 8 + (int)x.Kind, b = y.Key * 8 + (int)y.Kind, c = z.Key * 8 + (int)z.Kind;
            int lo = Mathf.Min(a, Mathf.Min(b, c)), hi = Mathf.Max(a, Mathf.Max(b, c));
            return (-(lo + 1), a + b + c - lo - hi, hi);
        }

        /// <summary>
        /// Copies are ordered here, so the caller's areas keep their order and the exact test still
        /// sees an attack second.
        /// </summary>
        static bool Touch(SimWorld world, WorldArea a, WorldArea b)
        {
            Order(ref a, ref b);
            return TouchOrdered(world, a, b);
        }

        /// <summary>
        /// Picks the first shape and box of a triple. A boxed area is preferred first, an attack is
        /// moved away from the first and third slots into the second, and that attack's band
        /// hollows the second shape. The region is the three-way clip; pairs use the band clip
        /// instead.
        /// </summary>
        static bool PlaceTriple(in WorldArea x, in WorldArea y, in WorldArea z, out WorldPair trio)
        {
            var sample = x;
            var rest = y;
            var third = z;
            // A boxed second or third area swaps into the first slot when the first is unboxed.
            if (rest.Box.w > 0f && sample.Box.w <= 0f) (sample, rest) = (rest, sample);
            if (third.Box.w > 0f && sample.Box.w <= 0f) (sample, third) = (third, sample);
            if (sample.Kind == WorldKind.Attack) (sample, rest) = (rest, sample);
            if (third.Kind == WorldKind.Attack) (third, rest) = (rest, third);
            trio = new WorldPair { Reaction = ReactedState.Conflux,
                A = sample.Shape, B = rest.Shape, BoxA = sample.Box,
                Third = third.Shape, AreaA = (sample.Kind, sample.Key), AreaB = (rest.Kind, rest.Key),
                HasC = true, AreaC = (third.Kind, third.Key) };
            // A band attack shows as a hollow ring.
            if (rest.Kind == WorldKind.Attack && rest.Attack.Cover == CoverKind.Annulus)
                trio.HollowB = Mathf.Max((float)(rest.Attack.Radius - rest.Attack.HalfWidth), 0.001f);
            return TryGetTripleRegion(sample.Shape, rest.Shape, third.Shape, out trio.Min, out trio.Max);
        }

        /// <summary>
        /// Example: a PlayerArea (2) with key 7 gives 200000007. Two partners stay distinct while
        /// keys stay below 100000000.
        /// </summary>
        static int PartnerKey(in WorldArea partner)
            => (int)partner.Kind * 100_000_000 + partner.Key;

        /// <summary>
        /// True once this partner already has MaxFrostMarksPerPartner frost pairs in this scan.
        /// </summary>
        static bool FrostCapped(WorldScratch scratch, in WorldArea partner)
            => scratch.FrostPerPartner.TryGetValue(PartnerKey(partner), out int count)
                && count >= MaxFrostMarksPerPartner;

        /// <summary>
        /// Called only after a frost pair has been placed successfully.
        /// </summary>
        static void CountFrost(WorldScratch scratch, in WorldArea partner)
        {
            var key = PartnerKey(partner);
            scratch.FrostPerPartner[key] = scratch.FrostPerPartner.TryGetValue(key, out int count) ? count + 1 : 1;
        }

        /// Which kinds may pair: never two player areas, never two attacks, and never an attack
        /// with a friendly area.
        static bool Pairs(WorldKind x, WorldKind y)
        {
            // Two player areas never pair, and neither do two attacks. An attack never pairs with
            // a player area or a cinder, so enemy attacks react only with hazards and frost.
            if (x == WorldKind.PlayerArea && y == WorldKind.PlayerArea) return false;
            if (x == WorldKind.Attack && y == WorldKind.Attack
                || x == WorldKind.Attack && Friendly(y)
                || y == WorldKind.Attack && Friendly(x)) return false;
            return true;
        }

        static bool Friendly(WorldKind kind) => kind is WorldKind.PlayerArea or WorldKind.Cinder;

        /// <summary>
        /// The areas are expected in Order's order; the exact touch test runs first, and placement
        /// only if it passes.
        /// </summary>
        static bool TryPair(SimWorld world, WorldScratch scratch, in WorldArea a, in WorldArea b, out WorldPair pair)
        {
            pair = default;
            return TouchOrdered(world, a, b) && Place(scratch, a, b, out pair);
        }

        /// The pair's shapes, box and region: a band attack hollows and clips to its band, a
        /// winter attack carries the pillar shadow that cuts it.
        static bool Place(WorldScratch scratch, in WorldArea a, in WorldArea b, out WorldPair pair)
        {
            // BoxA is the first area's box, which is why Order puts a boxed area first.
            pair = new WorldPair { A = a.Shape, B = b.Shape, BoxA = a.Box };
            if (b.Kind == WorldKind.Attack)
            {
                var attack = b.Attack;
                // A ring band is drawn hollow, and its region is narrowed by BandRegion rather
                // than by the plain bounds.
                if (attack.Cover == CoverKind.Annulus)
                {
                    pair.HollowB = Mathf.Max((float)(attack.Radius - attack.HalfWidth), 0.001f);
                    return BandRegion(attack, a.Shape, out pair.Min, out pair.Max);
                }
                // A winter attack covers the arena minus the pillar shadows; the first shadow
                // reaching the footprint becomes the cut.
                if (attack.Cover == CoverKind.ArenaMinusShadows)
                    pair.Cut = Shadow(scratch, attack, a.Shape);
            }
            // Every other case uses the two shapes' plain bounds.
            return OverlapGeometry.TryGetBounds(a.Shape, b.Shape, out pair.Min, out pair.Max);
        }

        /// <summary>
        /// Attacks and lich patches are left unbounded because their extent is not their capsule.
        /// Every other area gets its segment's box padded by radius + 0.05. Example: (0, 0) to (2,
        /// 0) with radius 1 gives (-1.05, -1.05) to (3.05, 1.05).
        /// </summary>
        static WorldArea Bound(WorldArea area)
        {
            area.Bounded = area.Kind != WorldKind.Attack && area.LichPatch == null;
            if (!area.Bounded) return area;
            float pad = (float)area.Shape.Radius + 0.05f;
            float ax = (float)area.Shape.A.X, ay = (float)area.Shape.A.Y;
            float bx = (float)area.Shape.B.X, by = (float)area.Shape.B.Y;
            area.Bounds = new Vector4(Mathf.Min(ax, bx) - pad, Mathf.Min(ay, by) - pad,
                Mathf.Max(ax, bx) + pad, Mathf.Max(ay, by) + pad);
            return area;
        }

        /// <summary>
        /// Apart only when both areas are bounded; an unbounded area is never culled here.
        /// </summary>
        static bool Apart(in WorldArea a, in WorldArea b)
            => a.Bounded && b.Bounded && Apart(a.Bounds, b.Bounds);

        /// <summary>
        /// Both boxes must be non-empty, which rules out Unbounded, and then any separating axis on
        /// x or y means apart. Boxes whose edges only touch count as not apart.
        /// </summary>
        static bool Apart(Vector4 a, Vector4 b)
            => a.x <= a.z && b.x <= b.z
               && (a.x > b.z || b.x > a.z || a.y > b.w || b.y > a.w);

        /// <summary>
        /// The cheap bounds rejection runs before the exact test.
        /// </summary>
        static bool TouchOrdered(SimWorld world, in WorldArea a, in WorldArea b)
            => !Apart(a, b) && TouchTest(world, a, b);

        /// <summary>
        /// The exact overlap test, which expects Order's order: an attack, if present, is b.
        /// </summary>
        static bool TouchTest(SimWorld world, in WorldArea a, in WorldArea b)
        {
            if (b.Kind != WorldKind.Attack)
            {
                // Frost is tested cell by cell, or by its lich footprint.
                if (a.Kind == WorldKind.Frost) return FrostTouches(world, a, b.Shape);
                // A boxed area is tested by its lava distance from the first area's centre to the
                // point on b's segment nearest that centre, within b's radius. Otherwise the two
                // capsules are tested for overlap.
                return a.Box.w > 0f ? RoomHazards.LavaDistance(a.Shape.A, SimScalar.FromSingle(a.Box.x),
                    Geometry.ClosestPointOnSegment(b.Shape.A, b.Shape.B, a.Shape.A)) <= b.Shape.Radius
                    : Geometry.Overlaps(a.Shape, b.Shape, out _);
            }
            // Against an attack, frost asks whether the attack covers any of its cells; any other
            // area asks whether the attack covers its capsule.
            return a.Kind == WorldKind.Frost ? FrostCovered(world, a, b.Attack)
                : b.Attack.Covers(a.Shape, out _);
        }

        /// The frost area tested against a shape: a lich patch by its own footprint, a run
        /// rectangle cell by cell.
        static bool FrostTouches(SimWorld world, in WorldArea run, in Capsule shape)
        {
            // A lich patch uses its own touch test.
            if (run.LichPatch is { } lich) return LichFrost.Touches(lich, shape, out _);
            var grid = world.Run.Layout.Grid;
            var size = new Vec2(RoomGrid.CellSize, RoomGrid.CellSize);
            // The cost grows with the rectangle's cell count. It stops at the first cell whose box
            // lies within the shape's radius of the shape segment's point nearest the cell centre.
            for (int row = run.FirstRow; row <= run.LastRow; row++)
                for (int column = run.FirstColumn; column <= run.LastColumn; column++)
                {
                    var centre = grid.Centre(column, row);
                    var box = Box.FromCentre(centre, size);
                    if (Geometry.DistanceToBox(box, Geometry.ClosestPointOnSegment(shape.A, shape.B, centre))
                        <= shape.Radius) return true;
                }
            return false;
        }

        /// <summary>
        /// Frost under an attack: a lich patch asks its own cover test; a run rectangle asks
        /// whether the attack covers any cell.
        /// </summary>
        static bool FrostCovered(SimWorld world, in WorldArea run, in EnemyAttackDecl attack)
        {
            if (run.LichPatch is { } lich) return LichFrost.Covered(lich, attack, false, out _);
            var grid = world.Run.Layout.Grid;
            for (int row = run.FirstRow; row <= run.LastRow; row++)
                for (int column = run.FirstColumn; column <= run.LastColumn; column++)
                {
                    var decl = attack;
                    // Each cell is tested as the circle inscribed in it, radius half a cell.
                    if (decl.Covers(Capsule.Circle(grid.Centre(column, row), RoomGrid.CellSize * SimScalar.Half), out _))
                        return true;
                }
            return false;
        }

        /// The boss's own pillar shadows for this footprint, built once per winter origin.
        static Capsule? Shadow(WorldScratch scratch, in EnemyAttackDecl winter, in Capsule footprint)
        {
            // A winter attack whose Flag is not set gets no cut.
            if (!winter.Flag) return null;
            // The shelters depend only on the winter origin and light, so they are rebuilt only
            // when either one changes.
            if (scratch.Shelters == null || scratch.ShelterSeat != winter.Origin || scratch.ShelterLight != winter.Light)
            {
                float width = (float)(Tuning.WinterShadowWidth * SimScalar.Half);
                var pillars = RoomGen.GravePillars(winter.Origin);
                scratch.Shelters = new Capsule[pillars.Length];
                for (var i = 0; i < pillars.Length; i++)
                {
                    // Each shadow runs from its pillar directly away from the light, for
                    // WinterShadowLength, and is half the shadow width wide on each side.
                    var away = (pillars[i] - winter.Light).Normalized();
                    scratch.Shelters[i] = new Capsule(pillars[i],
                        pillars[i] + away * Tuning.WinterShadowLength,
                        SimScalar.FromSingle(width));
                }
                scratch.ShelterSeat = winter.Origin;
                scratch.ShelterLight = winter.Light;
            }
            // Returns the first shadow whose rectangle core lies within the footprint's radius, so
            // at most one cut is applied even where shadows overlap.
            foreach (var shelter in scratch.Shelters)
                if (RectDistance(shelter, footprint.A, footprint.B) <= (float)footprint.Radius)
                    // The cut is the shadow rectangle itself.
                    return shelter;
            return null;
        }

        /// Minimum distance from a segment to a capsule's rectangle core (its two side edges plus
        /// the corners; the round cap ends are ignored).
        internal static float RectDistance(Capsule rect, Vec2 p, Vec2 q)
        {
            // Works in the rectangle's local frame: x along its axis from A, y across it. A
            // degenerate axis falls back to the x direction.
            var axis = rect.B - rect.A;
            float length = (float)axis.Length;
            var dir = length > 0.000001f ? axis * SimScalar.FromSingle(1f / length)
                : new Vec2(SimScalar.FromSingle(1f), SimScalar.FromSingle(0f));
            var a = Local(p);
            var b = Local(q);
            float h = (float)rect.Radius;
            // t0 and t1 bound the part of the segment still inside after each slab clip.
            float t0 = 0f, t1 = 1f;
            // Clip the segment against the slabs 0 <= x <= length and -h <= y <= h: any parameter
            // range that survives lies inside the rectangle - distance zero.
            if (Clip((float)a.X, (float)(b.X - a.X), 0f, length, ref t0, ref t1)
                && Clip((float)a.Y, (float)(b.Y - a.Y), -h, h, ref t0, ref t1)) return 0f;
            // When the segment misses the rectangle, the nearest approach is at one of the
            // segment's ends (distance to the box) or at one of the four corners (distance to the
            // segment). Example: rectangle (0, 0) to (4, 0) with h = 1, and a segment from (2, 3)
            // to (2, 5): the nearer end is 2 away, the corners about 2.83, so the result is 2.
            return Mathf.Min(Mathf.Min(BoxDistance(a), BoxDistance(b)),
                Mathf.Min(Mathf.Min(CornerDistance(new Vec2(SimScalar.FromSingle(0f), SimScalar.FromSingle(-h))),
                    CornerDistance(new Vec2(SimScalar.FromSingle(0f), SimScalar.FromSingle(h)))),
                    Mathf.Min(CornerDistance(new Vec2(SimScalar.FromSingle(length), SimScalar.FromSingle(-h))),
                        CornerDistance(new Vec2(SimScalar.FromSingle(length), SimScalar.FromSingle(h))))));
            float BoxDistance(Vec2 v)
            {
                // Per-axis distance outside the box, 0 when inside on that axis.
                float dx = Mathf.Max(Mathf.Max(-(float)v.X, (float)v.X - length), 0f);
                float dy = Mathf.Max(Mathf.Abs((float)v.Y) - h, 0f);
                return Mathf.Sqrt(dx * dx + dy * dy);
            }
            float CornerDistance(Vec2 corner) => (float)Vec2.Distance(corner, Geometry.ClosestPointOnSegment(a, b, corner));
            // The local y is the cross product of the offset with the axis.
            Vec2 Local(Vec2 v) { var d = v - rect.A; return new Vec2(Vec2.Dot(d, dir), d.X * dir.Y - d.Y * dir.X); }
        }

        /// Slab clip of p0 + t * d against min <= p0 + t * d <= max; narrows the interval.
        static bool Clip(float p0, float d, float min, float max, ref float t0, ref float t1)
        {
            // A segment parallel to the slab is wholly inside or wholly outside it.
            if (Mathf.Abs(d) < 0.000000001f) return p0 >= min && p0 <= max;
            // Entry and exit parameters, swapped when d is negative. Example: p0 = -1, d = 4 and
            // range [0, 4] give 0.25 and 1.25, so t0 becomes 0.25 and t1 stays 1.
            float a = (min - p0) / d, b = (max - p0) / d;
            if (a > b) (a, b) = (b, a);
            if (a > t0) t0 = a;
            if (b < t1) t1 = b;
            // An empty interval means the segment misses the slab within the range already
            // clipped.
            return t0 <= t1;
        }

        /// The band region: the footprint's overlap with the ring, narrowed for a point hazard to
        /// the slice of band around it.
        static bool BandRegion(in EnemyAttackDecl ring, in Capsule hazard, out Vec2 min, out Vec2 max)
        {
            // The unnarrowed result is the hazard's overlap region with the ring's shape.
            if (!OverlapGeometry.TryGetRegion(hazard, ring.Shape, out min, out max)) return false;
            // Only a point hazard is narrowed further.
            if (hazard.A != hazard.B) return true;
            var centreDelta = hazard.A - ring.Origin;
            // A hazard sitting practically on the ring's origin has no usable direction, so the
            // region is kept as it is.
            if (centreDelta.LengthSquared < SimScalar.FromRaw(4_294)) return true;
            var direction = centreDelta.Normalized();
            float extent = (float)(hazard.Radius + ring.HalfWidth);
            // Without this check, an extent reaching the ring radius would put a negative value
            // under the square root below.
            if (extent >= (float)ring.Radius) return true;
            // The depth by which the ring curves away from its tangent over half-chord extent.
            // Example: radius 5 and extent 3 give 5 - 4 = 1.
            float clipped = (float)ring.Radius - Mathf.Sqrt((float)(ring.Radius * ring.Radius) - extent * extent);
            var bandCentre = ring.Origin + direction * ring.Radius;
            var across = new Vec2(-direction.Y, direction.X)
                * SimScalar.FromSingle(extent);
            // A tangent capsule at the hazard's angle, widened by that curve depth so that it
            // still contains the curved band across the hazard's span.
            var clippedBand = new Capsule(bandCentre - across, bandCentre + across,
                SimScalar.FromSingle((float)ring.HalfWidth + clipped));
            if (!OverlapGeometry.TryGetRegion(hazard, clippedBand, out var clippedMin, out var clippedMax))
                return false;
            // The region is the intersection of both boxes, and it must keep a positive area.
            min = new Vec2(SimScalar.FromSingle(Mathf.Max((float)min.X, (float)clippedMin.X)), SimScalar.FromSingle(Mathf.Max((float)min.Y, (float)clippedMin.Y)));
            max = new Vec2(SimScalar.FromSingle(Mathf.Min((float)max.X, (float)clippedMax.X)), SimScalar.FromSingle(Mathf.Min((float)max.Y, (float)clippedMax.Y)));
            return max.X > min.X && max.Y > min.Y;
        }

        /// Shows one mark per reacting world pair or triple, keyed by its areas. On a new tick or
        /// confirmed sequence the pairs are rescanned and stale marks end; otherwise live marks
        /// follow their areas. Strike bursts are shown last.
        public static void UpdateWorld(GameLoop loop, EffectLibrary library, Dictionary<(int A, int B, int C), Mark> marks,
            WorldScratch scratch, Func<int, float> alphaOf = null)
        {
            // The world and tick are read from confirmed state; Alpha only smooths the shapes.
            var world = loop.World;
            var tick = world.Tick;
            // A different loop, a new presentation generation or a tick that went backwards
            // discards every mark at once. ScannedTick is reset too, so the rescan below always
            // runs.
            if (loop != scratch.ScannedLoop || loop.PresentationGeneration != scratch.ScannedGeneration
                || tick < scratch.ScannedTick) ResetWorld(marks, scratch);
            // Pairing is redone only when the confirmed tick or the state sequence changes;
            // otherwise marks just follow their areas.
            if (tick != scratch.ScannedTick || loop.ConfirmedStateSequence != scratch.ScannedSequence)
            {
                scratch.ScannedTick = tick;
                scratch.ScannedSequence = loop.ConfirmedStateSequence;
                scratch.ScannedGeneration = loop.PresentationGeneration;
                scratch.ScannedLoop = loop;
                var stale = scratch.Stale;
                stale.Clear();
                foreach (var key in marks.Keys) stale.Add(key);
                // WorldPairs also refills Areas, which ByKey is then built from.
                WorldPairs(world, loop.Alpha, loop, scratch);
                scratch.ByKey.Clear();
                foreach (var area in scratch.Areas) scratch.ByKey[(area.Kind, area.Key)] = area;
                // Pairs are shown first (role 0), then triples.
                for (var role = 0; role < 2; role++)
                    foreach (var found in role == 0 ? scratch.Pairs : scratch.Triples)
                    {
                        var worldPair = found;
                        stale.Remove(worldPair.Key);
                        // World marks pass null effect states, so Refresh leaves them alone.
                        // Opacity and rim inset are recomputed on every scan.
                        Show(loop, library, marks, worldPair.Key, worldPair.Reaction,
                            worldPair.Min, worldPair.Max, worldPair.A, worldPair.B, worldPair.Third, null, null, null,
                            worldPair.HollowB, worldPair.BoxA, worldPair.Cut, RimInset(worldPair.AreaA.Kind, worldPair.AreaB.Kind),
                            WorldOpacity(worldPair, scratch, alphaOf));
                        // Show creates nothing when the library has no view for the reaction, so
                        // there may be no mark to tag.
                        if (!marks.TryGetValue(worldPair.Key, out var tracked)) continue;
                        tracked.WorldA = worldPair.AreaA;
                        tracked.WorldB = worldPair.AreaB;
                        tracked.HasWorldC = worldPair.HasC;
                        tracked.WorldC = worldPair.AreaC;
                    }
                // Marks not found in this scan fade out through End.
                foreach (var key in stale)
                    if (marks.Remove(key, out var tracked)) End(tracked);
            }
            else if (marks.Count > 0)
            {
                // Between scans the areas are recollected without pairing, so the cost is one
                // collection plus one placement per mark.
                CollectAreas(world, loop.Alpha, loop, scratch.Areas);
                scratch.ByKey.Clear();
                foreach (var area in scratch.Areas) scratch.ByKey[(area.Kind, area.Key)] = area;
                foreach (var mark in marks.Values)
                {
                    // A mark whose area has vanished keeps its last placement until the next scan
                    // ends it.
                    if (!scratch.ByKey.TryGetValue(mark.WorldA, out var areaA)
                        || !scratch.ByKey.TryGetValue(mark.WorldB, out var areaB)) continue;
                    if (mark.HasWorldC)
                    {
                        // A triple is placed again from its current three areas; if placement
                        // fails, the mark stays where it is.
                        if (scratch.ByKey.TryGetValue(mark.WorldC, out var areaC)
                            && PlaceTriple(areaA, areaB, areaC, out var movedTriple))
                            Place(mark, movedTriple.Min, movedTriple.Max, movedTriple.A, movedTriple.B, movedTriple.Third,
                                movedTriple.HollowB, movedTriple.BoxA);
                        continue;
                    }
                    // Opacity and rim inset are not changed here, only the shapes, box, hollow,
                    // cut and region.
                    if (!Place(scratch, areaA, areaB, out var moved)) continue;
                    Place(mark, moved.Min, moved.Max, moved.A, moved.B, null, moved.HollowB, moved.BoxA, moved.Cut);
                }
            }
            // New strikes are added before the expiry pass, so a burst whose end tick has already
            // passed is ended in the same call.
            ShowStrikes(loop, library, scratch);
            for (var i = scratch.Bursts.Count - 1; i >= 0; i--)
            {
                var (mark, end) = scratch.Bursts[i];
                // A burst ends once the confirmed tick reaches its end, or as soon as its view has
                // been destroyed.
                if (tick >= end || mark.View == null) { End(mark); scratch.Bursts.RemoveAt(i); }
            }
        }

        /// One opacity per world mark: the brightest owner of any friendly area in it.
        /// Marks without a friendly area stay at the nominal value of 1.
        static float WorldOpacity(in WorldPair pair, WorldScratch scratch, Func<int, float> alphaOf)
        {
            // Without an alpha source every world mark is fully opaque.
            if (alphaOf == null) return 1f;
            // -1 marks "no friendly area seen yet", which the final line turns into 1.
            float alpha = -1f;
            void fold((WorldKind Kind, int Key) key)
            {
                if (scratch.ByKey.TryGetValue(key, out var area) && Friendly(area.Kind))
                    alpha = Mathf.Max(alpha, alphaOf(area.OwnerId));
            }
            fold(pair.AreaA); fold(pair.AreaB);
            if (pair.HasC) fold(pair.AreaC);
            // Example: a player area whose owner alpha is 0.4 and a cinder whose owner alpha is
            // 0.8 give 0.8; a hazard with frost gives 1.
            return alpha >= 0f ? alpha : 1f;
        }

        /// <summary>
        /// A hard reset: marks and bursts are destroyed immediately rather than faded. It also
        /// forgets the last strike tick and the shelter cache, so the next call rescans everything.
        /// </summary>
        internal static void ResetWorld(Dictionary<(int A, int B, int C), Mark> marks, WorldScratch scratch)
        {
            Clear(marks);
            foreach (var (mark, _) in scratch.Bursts) Discard(mark);
            scratch.Bursts.Clear();
            scratch.ScannedTick = -1;
            scratch.StruckTick = -1;
            scratch.Shelters = null;
        }

        /// Remove every presentation mark without returning or simulating anything.
        internal static void Clear(Dictionary<(int A, int B, int C), Mark> marks)
        {
            // Destroys each view and empties the dictionary, so no Mark survives holding a
            // destroyed view.
            foreach (var mark in marks.Values) Discard(mark);
            marks.Clear();
        }

        /// <summary>
        /// Deactivated first so the view disappears this frame. Destroy is deferred in play mode,
        /// so DestroyImmediate is used outside play mode.
        /// </summary>
        static void Discard(Mark mark)
        {
            if (mark.View == null) return;
            var runtimeOnlyView = mark.View.gameObject;
            runtimeOnlyView.SetActive(false);
            if (Application.isPlaying) UnityEngine.Object.Destroy(runtimeOnlyView);
            else UnityEngine.Object.DestroyImmediate(runtimeOnlyView);
        }

        /// <summary>
        /// In play mode the view runs its own End; outside play mode it is destroyed at once.
        /// </summary>
        static void End(Mark mark)
        {
            if (mark.View == null) return;
            if (Application.isPlaying) mark.View.End(); else Discard(mark);
        }

        /// The strike bursts from the confirmed labels: each is a static one-shot, its end
        /// tick held for half a second and judged against confirmed ticks only.
        static void ShowStrikes(GameLoop loop, EffectLibrary library, WorldScratch scratch)
        {
            // Labels are read per frame from the loop; with no labels of either kind there is
            // nothing to do.
            var bursts = loop.FrameBurstLabels;
            var strikes = loop.FrameStrikeLabels;
            if (bursts.Count == 0 && strikes.Count == 0) return;
            var tick = loop.World.Tick;
            // Example: with life 30, a burst at tick 100 ends at tick 130, and it is skipped once
            // the tick has reached 130.
            int life = Mathf.Max(1, Tuning.Ticks(SimScalar.FromSingle(BurstMarkSeconds)));
            int seen = scratch.StruckTick;

            for (int i = 0; i < bursts.Count; i++)
            {
                // Skips labels already shown, and labels whose hold has already run out.
                if (bursts[i].Tick <= seen || bursts[i].Tick + life <= tick) continue;
                // Burst labels use the attack-aware lookup, which needs the scratch for shadow
                // cuts.
                if (TryStrike(bursts[i], scratch, out var pair)) ShowStrike(loop, library, scratch, pair, bursts[i].Tick + life);
            }

            for (int i = 0; i < strikes.Count; i++)
            {
                if (strikes[i].Tick <= seen || strikes[i].Tick + life <= tick) continue;
                // A projectile strike carries no footprint: its region is the pair's intersection.
                if (TryStrike(strikes[i], out var pair))
                    ShowStrike(loop, library, scratch, pair, strikes[i].Tick + life);
            }

            // Takes the last label of each list as its newest tick, so each label produces a burst
            // at most once.
            if (bursts.Count > 0)
                scratch.StruckTick = Mathf.Max(scratch.StruckTick, bursts[bursts.Count - 1].Tick);
            if (strikes.Count > 0)
                scratch.StruckTick = Mathf.Max(scratch.StruckTick, strikes[strikes.Count - 1].Tick);
        }

        /// One burst's display: a one-shot mark shown through a scratch map and held until
        /// its end tick.
        static void ShowStrike(GameLoop loop, EffectLibrary library, WorldScratch scratch, in WorldPair pair, int endTick)
        {
            // The map is cleared first, so Show always creates a new view for the fixed key (0, 0,
            // 0) instead of moving an older one.
            var one = scratch.One;
            one.Clear();
            // Strike marks use the default rim inset and full opacity, and carry no effect states.
            Show(loop, library, one, (0, 0, 0), pair.Reaction, pair.Min, pair.Max, pair.A, pair.B, pair.Third, null, null, null,
                pair.HollowB, pair.BoxA, pair.Cut, default);
            // The held mark now lives only in Bursts; clearing the map below keeps it from being
            // moved or ended through the map.
            if (one.TryGetValue((0, 0, 0), out var held)) scratch.Bursts.Add((held, endTick));
            one.Clear();
        }

        /// <summary>
        /// A strike with no attack: the box comes from a frost patch, a grate or nothing. The
        /// region is the two shapes' bounds, or the three-way clip when there is a third.
        /// </summary>
        public static bool TryStrike(in StrikeLabel label, out WorldPair pair)
        {
            pair = new WorldPair { Reaction = label.Reaction, A = label.A, B = label.B,
                BoxA = label.Frost is { } patch ? LichBox(patch)
                    : label.Grate != null ? GrateBox(label.Grate) : Vector4.zero };
            if (!label.HasThird) return OverlapGeometry.TryGetBounds(pair.A, pair.B, out pair.Min, out pair.Max);
            pair.Third = label.Third;
            return TryGetTripleRegion(pair.A, pair.B, label.Third, out pair.Min, out pair.Max);
        }

        /// The sim's own strike lookup, replayed as presentation data: the aura's flame band, the
        /// winter shadow cut and the band clip, with the ground footprint standing in for the hit.
        public static bool TryStrike(in BurstLabel label, WorldScratch scratch, out WorldPair pair)
        {
            // B starts as the attack's shape and is replaced below for a flame sweep.
            var attack = label.Attack;
            pair = new WorldPair { Reaction = label.Reaction, A = label.Footprint, B = attack.Shape,
                BoxA = label.Frost is { } patch ? LichBox(patch)
                    : label.Hazard != null ? GrateBox(label.Hazard) : Vector4.zero };
            // A flame sweep is reduced to the band of radii around the origin that the footprint
            // spans: near is the closest point of the footprint segment, far the farther end.
            // FlameBandAt turns that into lower and upper radii, and B becomes a disc of the upper
            // radius hollowed to the lower one.
            if (attack.Cover == CoverKind.FlameSweep)
            {
                var footprint = label.Footprint;
                float near = (float)Vec2.Distance(Geometry.ClosestPointOnSegment(footprint.A, footprint.B, attack.Origin), attack.Origin);
                float far = Mathf.Max((float)Vec2.Distance(footprint.A, attack.Origin),
                    (float)Vec2.Distance(footprint.B, attack.Origin));
                if (!WardenAttacks.FlameBandAt(SimScalar.FromSingle(near), SimScalar.FromSingle(far),
                        footprint.Radius, attack.Gap, out var lower, out var upper)) return false;
                pair.B = Capsule.Circle(attack.Origin, SimScalar.FromSingle((float)upper));
                pair.HollowB = Mathf.Max((float)lower, 0.001f);
            }
            // A winter strike carries the same shadow cut that a world winter pair would.
            if (attack.Cover == CoverKind.ArenaMinusShadows)
                pair.Cut = Shadow(scratch, attack, label.Footprint);
            if (attack.Cover == CoverKind.Annulus)
            {
                pair.HollowB = Mathf.Max((float)(attack.Radius - attack.HalfWidth), 0.001f);
                // A band is clipped to its slice only when there is no third shape; with a third,
                // the triple clip below is used instead.
                if (!label.HasThird) return BandRegion(attack, label.Footprint, out pair.Min, out pair.Max);
            }
            if (label.HasThird)
            {
                pair.Third = label.Third;
                return TryGetTripleRegion(pair.A, pair.B, label.Third, out pair.Min, out pair.Max);
            }
            // All other covers fall back to the plain bounds of footprint and attack.
            return OverlapGeometry.TryGetBounds(pair.A, pair.B, out pair.Min, out pair.Max);
        }

        /// <summary>
        /// Creates a mark for a new key, or moves an existing one. A reaction the library has no
        /// view for creates nothing, so the next call tries again.
        /// </summary>
        static void Show(GameLoop loop, EffectLibrary library,
            Dictionary<(int A, int B, int C), Mark> marks, (int, int, int) key,
            ReactedState reaction, Vec2 boundsMin, Vec2 boundsMax,
            in Capsule shapeA, in Capsule shapeB, Capsule? third,
            EffectState a, EffectState b, EffectState c, float hollowB = 0f,
            Vector4 boxA = default, Capsule? cut = null, Vector2 rimInset = default, float ownerAlpha = 1f)
        {
            if (!marks.TryGetValue(key, out var mark))
            {
                var overlapView = library.OverlapMark(reaction);
                if (overlapView == null) return;
                // The overlap state is centred on the region's box, with half extents from that
                // box and no radius of its own.
                var overlapState = new EffectState { Body = Body.None, Reacted = reaction,
                    IsOverlapRegion = true, Position = (boundsMin + boundsMax) * SimScalar.FromSingle(0.5f),
                    LineHalf = (boundsMax - boundsMin) * SimScalar.FromSingle(0.5f), Radius = SimScalar.FromSingle(0f),
                    OverlapA = shapeA, OverlapB = shapeB };
                var instance = UnityEngine.Object.Instantiate(overlapView);
                // The view's overlap inputs are set before Show, so the first frame already draws
                // the correct shape.
                if (third.HasValue) instance.SetOverlapThird(third.Value);
                instance.SetOverlapHollow(hollowB);
                instance.SetOverlapBox(boxA);
                instance.SetOverlapCut(cut);
                instance.SetOverlapRimInset(rimInset);
                instance.Show(loop, overlapState, ownerAlpha);
                // The mark remembers the effect states so that Refresh can move it later.
                mark = new Mark { View = instance, State = overlapState, A = a, B = b, C = c };
                marks[key] = mark;
                return;
            }
            // An existing mark updates its opacity, effect states and rim inset, then goes through
            // the same placement path as a moving mark.
            mark.View.SetOverlapOpacity(ownerAlpha);
            mark.A = a;
            mark.B = b;
            mark.C = c;
            mark.View.SetOverlapRimInset(rimInset);
            Place(mark, boundsMin, boundsMax, shapeA, shapeB, third, hollowB, boxA, cut);
        }

        /// The rim inset of each side of a mark: none for a friendly side, 0.1 otherwise, and none
        /// at all between two hazards.
        public static Vector2 RimInset(WorldKind a, WorldKind b)
        {
            // Example: a hazard with a player area gives (0.1, 0); two hazards give no inset at
            // all.
            if (a == WorldKind.Hazard && b == WorldKind.Hazard) return default;
            return new Vector2(Friendly(a) ? 0f : 0.1f, Friendly(b) ? 0f : 0.1f);
        }

        /// <summary>
        /// Writes the region and shapes into both the view and the shared overlap state. Example:
        /// bounds from (1, 2) to (5, 4) give Position (3, 3) and LineHalf (2, 1).
        /// </summary>
        static void Place(Mark mark, Vec2 boundsMin, Vec2 boundsMax,
            in Capsule shapeA, in Capsule shapeB, Capsule? third,
            float hollowB = 0f, Vector4 boxA = default, Capsule? cut = null)
        {
            mark.View.SetOverlapHollow(hollowB);
            mark.View.SetOverlapBox(boxA);
            mark.View.SetOverlapCut(cut);
            mark.State.Position = (boundsMin + boundsMax) * SimScalar.FromSingle(0.5f);
            mark.State.LineHalf = (boundsMax - boundsMin) * SimScalar.FromSingle(0.5f);
            mark.State.OverlapA = shapeA;
            mark.State.OverlapB = shapeB;
            // A third shape is set only when one is given, so a pair placement leaves the view's
            // third as it was.
            if (third.HasValue) mark.View.SetOverlapThird(third.Value);
        }
    }
}
