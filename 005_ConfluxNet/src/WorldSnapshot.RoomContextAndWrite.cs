/*
 * Turns a SimWorld into a binary snapshot and rebuilds room context from context records. BytesFor
 * sums the exact byte size of the layout that Write emits, and Write checks that size against the
 * buffer before it writes its first byte, so the two must change together. ApplyGameRoomContext
 * checks a room record against the world root and keeps a per-world cache of generated layout,
 * shape and flow field, rebuilding them only when the room identity changes. It then pushes the
 * cached pieces onto the run and into the world. Read passes the rest of the buffer to ReadCore.
 */
using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Net
{
    /// <summary>
    /// Binary world restore for authoritative-host recovery. Ask for an exact size with
    /// <see cref="BytesFor"/> before lending a buffer; <see cref="Write"/> returns the
    /// used prefix rather than moving ownership.
    /// </summary>
    public static partial class WorldSnapshot
    {
        /// <summary>
        /// Returns null and clears world.Run when the record has no run. Otherwise it keeps the
        /// existing run only if its tree matches the chosen tree. ApplyGameRoomContext passes no
        /// tree, so there a run on any tree other than Full is replaced by a fresh RunState and
        /// loses its earlier state.
        /// </summary>
        internal static RunState EnsureGameRun(SimWorld world, GameRoomContextRecord record, SkillTree tree = null)
        {
            if (!record.HasRun)
            {
                world.Run = null;
                return null;
            }

            // Keep the current run when its tree matches; a missing tree means the Full tree.
            SkillTree selected = tree ?? SkillTree.Full;
            // A fresh run starts empty; the caller then copies seeds, floor, room and offers onto
            // it.
            if (world.Run == null || world.Run.Tree != selected)
                world.Run = new RunState(null, selected);
            return world.Run;
        }

        /// <summary>
        /// Returns true when the cached geometry and flow field were rebuilt, and false when the
        /// cached ones were reused. Either way the run fields and the world room are refreshed from
        /// the record and cache.
        /// </summary>
        internal static bool ApplyGameRoomContext(SimWorld world, GameRoomContextRecord record,
            GameWorldRecord root, GameRoomContextCache cache)
        {
            RequireGameRoomContext(record);
            RequireGameWorld(root);
            // The record must agree with the root on run, practice and explicit-geometry flags.
            // Open or Sealed shape modes also need a generated layout, since only a generated
            // layout supplies those shapes.
            if (root.HasRun != record.HasRun || root.HasPractice != record.Practice ||
                (root.ShapeMode == GameRoomShapeMode.Explicit) != record.HasExplicitGeometry ||
                (root.ShapeMode != GameRoomShapeMode.Explicit && !record.Generated))
                throw new ArgumentException("Room context disagrees with game roots");

            // The cache is reused only when it is valid, belongs to this same world and holds an
            // identical room identity. A cache filled for another world is rebuilt even if the
            // record matches.
            bool changed = !cache.Valid || !ReferenceEquals(cache.Owner, world) ||
                           !SameGameRoomIdentity(cache.Identity, record);
            // Invalidating before the rebuild means that if generation or a later check throws
            // partway, the cache stays marked invalid and the next call rebuilds from scratch.
            if (changed) cache.Valid = false;
            RunState run = EnsureGameRun(world, record);
            // Run fields are overwritten on every call, cached or not, because offers and the
            // current value can change without changing the room identity.
            if (run != null)
            {
                run.Generated = record.Generated;
                run.RunSeed = record.RunSeed;
                run.Floor = record.Floor;
                run.Room = record.Room;
                run.LayoutSeed = record.LayoutSeed;
                run.Current = record.Current;
                // An existing PracticeState is kept so its progress survives repeated applies. It
                // is created only when practice is newly on and dropped when the record turns it
                // off.
                if (record.Practice && run.Practice == null) run.Practice = new PracticeState();
                if (!record.Practice) run.Practice = null;
                run.Offer.Clear();
                run.Offer.AddRange(record.Offer);
            }

            if (changed)
            {
                // Cached products are reset first so that a non-generated or run-less record
                // cannot inherit a layout, arena or frost grid from an earlier room.
                RoomShape explicitShape = null;
                cache.Layout = null;
                cache.Arena = null;
                cache.Frost = null;
                cache.FrostCells = 0;
                if (run != null && record.Generated)
                {
                    // Generation reads the seeds, floor and room that were copied onto the run
                    // just above, so those copies must come first.
                    var generated = RunSystem.Generate(run);
                    cache.Layout = generated.Item1;
                    explicitShape = generated.Item2;
                    // The layout regenerated from the run seeds must reproduce the seed carried in
                    // the record, or the restore is rejected.
                    if (cache.Layout.Seed != record.LayoutSeed)
                        throw new ArgumentException("Generated room layout seed mismatch");
                    cache.Arena = cache.Layout.ToPoints();
                    run.Layout = cache.Layout;
                    run.Arena = cache.Arena;
                    // Frost is restored on the run and then captured in the cache, so later calls
                    // that hit the cache can put the same frost back without regenerating it.
                    RoomHazards.RestoreFrost(run);
                    cache.Frost = run.Frost;
                    cache.FrostCells = run.FrostCells;
                }
                else if (run != null)
                {
                    // Without generation, the arena comes straight from the authored points in the
                    // record.
                    cache.Arena = new RoomPoints(record.Arena.PlayerSpawn,
                        record.Arena.EnemySpawns, record.Arena.Doors,
                        record.Arena.ServicePoint, record.Arena.RewardPoint);
                }
                // When the record's geometry matches the freshly generated shape, that shape
                // object is reused. Otherwise a new RoomShape is built from copied arrays of the
                // record's walls and openings.
                cache.ExplicitShape = record.HasExplicitGeometry
                    ? (explicitShape != null && SameGameGeometry(record.Geometry, explicitShape)
                        ? explicitShape
                        : new RoomShape(record.Geometry.Walls.ToArray(), record.Geometry.Bound,
                            record.Geometry.Openings.ToArray(), record.Geometry.OuterCount))
                    : null;
                // The flow field is built from the shape chosen by the root's mode, which may be
                // the layout's open or sealed shape and not the explicit one.
                RoomShape shape = SelectGameRoomShape(cache, root.ShapeMode);
                cache.Flow = new FlowField(shape);
                cache.Owner = world;
                cache.Valid = true;
                cache.GeometryBuilds++;
                // The identity is copied last, after every step that can throw.
                CopyGameRoomIdentity(cache.Identity, record);
            }

            // The shape is selected again here so that both the rebuilt and the cached paths hand
            // the same choice to the world.
            RoomShape selected = SelectGameRoomShape(cache, root.ShapeMode);
            // The flow grid carried in the root must match the cached field's columns, rows and
            // origin, even right after a rebuild.
            if (cache.Flow.Columns != root.FlowColumns || cache.Flow.Rows != root.FlowRows ||
                cache.Flow.Origin != root.FlowOrigin)
                throw new ArgumentException("Room metadata and carried flow grid disagree");
            if (run != null)
            {
                // Cached layout, arena and frost are pushed onto the run on every call, since
                // EnsureGameRun may have just replaced the run with an empty one.
                run.Layout = cache.Layout;
                run.Arena = cache.Arena;
                run.Frost = cache.Frost;
                run.FrostCells = cache.FrostCells;
                // Each offer needs a door slot. For example, three offers in a room with two doors
                // throw here, and so does a run with no arena at all.
                if (run.Arena == null || run.Offer.Count > run.Arena.Doors.Count)
                    throw new ArgumentException("Room offers exceed authored door slots");
            }
            world.RestoreRoom(selected, cache.Flow);
            return changed;
        }

        /// <summary>
        /// Open and Sealed take the layout's two shapes. Any other mode, including Explicit, takes
        /// the explicit shape. A missing shape throws, so a mode never falls back to another mode's
        /// shape.
        /// </summary>
        private static RoomShape SelectGameRoomShape(GameRoomContextCache cache, GameRoomShapeMode mode)
        {
            switch (mode)
            {
                case GameRoomShapeMode.Open: return cache.Layout?.Shape ?? throw new ArgumentException("Open room needs a layout");
                case GameRoomShapeMode.Sealed: return cache.Layout?.SealedShape ?? throw new ArgumentException("Sealed room needs a layout");
                default: return cache.ExplicitShape ?? throw new ArgumentException("Explicit room geometry missing");
            }
        }

        /// <summary>
        /// Compares only what decides the built geometry: flags, seeds, floor, room and current
        /// value. Explicit geometry is compared only when both records carry it, and authored arena
        /// points only for a non-generated run, because a generated arena follows from the seeds.
        /// Offers are not part of the identity, so an offer change never forces a rebuild.
        /// </summary>
        internal static bool SameGameRoomIdentity(GameRoomContextRecord a, GameRoomContextRecord b)
        {
            if (a.HasRun != b.HasRun || a.Generated != b.Generated || a.Practice != b.Practice ||
                a.HasExplicitGeometry != b.HasExplicitGeometry || a.RunSeed != b.RunSeed ||
                a.Floor != b.Floor || a.Room != b.Room || a.LayoutSeed != b.LayoutSeed ||
                !a.Current.Equals(b.Current)) return false;
            if (a.HasExplicitGeometry && !SameGameGeometry(a.Geometry, b.Geometry)) return false;
            if (a.HasRun && !a.Generated)
            {
                // Spawn and door lists are compared in order, so the same points listed in a
                // different order count as a different room.
                if (a.Arena.PlayerSpawn != b.Arena.PlayerSpawn || a.Arena.ServicePoint != b.Arena.ServicePoint ||
                    a.Arena.RewardPoint != b.Arena.RewardPoint ||
                    a.Arena.EnemySpawns.Count != b.Arena.EnemySpawns.Count || a.Arena.Doors.Count != b.Arena.Doors.Count)
                    return false;
                for (int i = 0; i < a.Arena.EnemySpawns.Count; i++) if (a.Arena.EnemySpawns[i] != b.Arena.EnemySpawns[i]) return false;
                for (int i = 0; i < a.Arena.Doors.Count; i++)
                {
                    DoorSlot x = a.Arena.Doors[i], y = b.Arena.Doors[i];
                    if (x.Position != y.Position || x.Facing != y.Facing || x.Side != y.Side || x.Flush != y.Flush || x.Bare != y.Bare)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Compares wall and opening lists element by element on Min and Max, and compares the
        /// bound by centre and radius only when both have one.
        /// </summary>
        private static bool SameGameGeometry(GameRoomGeometry a, GameRoomGeometry b)
        {
            if (a.Walls.Count != b.Walls.Count || a.OuterCount != b.OuterCount || a.Openings.Count != b.Openings.Count ||
                a.Bound.HasValue != b.Bound.HasValue) return false;
            if (a.Bound.HasValue && (a.Bound.Value.Centre != b.Bound.Value.Centre || a.Bound.Value.Radius != b.Bound.Value.Radius)) return false;
            for (int i = 0; i < a.Walls.Count; i++) if (a.Walls[i].Min != b.Walls[i].Min || a.Walls[i].Max != b.Walls[i].Max) return false;
            for (int i = 0; i < a.Openings.Count; i++) if (a.Openings[i].Min != b.Openings[i].Min || a.Openings[i].Max != b.Openings[i].Max) return false;
            return true;
        }

        /// <summary>
        /// Same checks as the record-to-record overload, used to decide whether a generated shape
        /// can serve as the explicit shape.
        /// </summary>
        private static bool SameGameGeometry(GameRoomGeometry a, RoomShape b)
        {
            if (a.Walls.Count != b.Walls.Count || a.OuterCount != b.OuterCount || a.Openings.Count != b.Openings.Count ||
                a.Bound.HasValue != b.Bound.HasValue) return false;
            if (a.Bound.HasValue && (a.Bound.Value.Centre != b.Bound.Value.Centre || a.Bound.Value.Radius != b.Bound.Value.Radius)) return false;
            for (int i = 0; i < a.Walls.Count; i++) if (a.Walls[i].Min != b.Walls[i].Min || a.Walls[i].Max != b.Walls[i].Max) return false;
            for (int i = 0; i < a.Openings.Count; i++) if (a.Openings[i].Min != b.Openings[i].Min || a.Openings[i].Max != b.Openings[i].Max) return false;
            return true;
        }

        /// <summary>
        /// A null shape leaves empty wall and opening lists, no bound and an outer count of zero.
        /// </summary>
        private static void CopyGameGeometry(GameRoomGeometry into, RoomShape shape)
        {
            into.Walls.Clear(); into.Openings.Clear();
            into.Bound = shape?.Bound; into.OuterCount = shape?.OuterCount ?? 0;
            if (shape == null) return;
            for (int i = 0; i < shape.Walls.Count; i++) into.Walls.Add(shape.Walls[i]);
            for (int i = 0; i < shape.Openings.Count; i++) into.Openings.Add(shape.Openings[i]);
        }

        /// <summary>
        /// A null arena leaves empty spawn and door lists with every point at Vec2.Zero.
        /// </summary>
        private static void CopyGameArena(GameArenaPoints into, RoomPoints arena)
        {
            into.EnemySpawns.Clear(); into.Doors.Clear();
            into.PlayerSpawn = arena?.PlayerSpawn ?? Vec2.Zero;
            into.ServicePoint = arena?.ServicePoint ?? Vec2.Zero;
            into.RewardPoint = arena?.RewardPoint ?? Vec2.Zero;
            if (arena == null) return;
            for (int i = 0; i < arena.EnemySpawns.Count; i++) into.EnemySpawns.Add(arena.EnemySpawns[i]);
            for (int i = 0; i < arena.Doors.Count; i++) into.Doors.Add(arena.Doors[i]);
        }

        /// <summary>
        /// Copies the room identity into the cache's own lists, so later edits to the record's
        /// lists do not change what the cache compares against. Geometry and arena are copied
        /// whatever the flags, and offers are left out because identity ignores them.
        /// </summary>
        private static void CopyGameRoomIdentity(GameRoomContextRecord into, GameRoomContextRecord record)
        {
            into.HasRun = record.HasRun; into.Generated = record.Generated; into.Practice = record.Practice;
            into.HasExplicitGeometry = record.HasExplicitGeometry; into.RunSeed = record.RunSeed;
            into.Floor = record.Floor; into.Room = record.Room; into.LayoutSeed = record.LayoutSeed;
            into.Current = record.Current;
            into.Geometry.Walls.Clear(); into.Geometry.Walls.AddRange(record.Geometry.Walls);
            into.Geometry.OuterCount = record.Geometry.OuterCount;
            into.Geometry.Openings.Clear(); into.Geometry.Openings.AddRange(record.Geometry.Openings);
            into.Geometry.Bound = record.Geometry.Bound;
            into.Arena.EnemySpawns.Clear(); into.Arena.EnemySpawns.AddRange(record.Arena.EnemySpawns);
            into.Arena.Doors.Clear(); into.Arena.Doors.AddRange(record.Arena.Doors);
            into.Arena.PlayerSpawn = record.Arena.PlayerSpawn;
            into.Arena.ServicePoint = record.Arena.ServicePoint;
            into.Arena.RewardPoint = record.Arena.RewardPoint;
        }

        /// <summary>
        /// The sum follows the sections Write emits. Fixed numbers such as 4 are count prefixes and
        /// 8 is the two hazard tick fields. Single 1s are the flag bytes before optional blocks.
        /// Barrels and recent bursts add bytes only when they are non-empty, matching the
        /// complemented counts in Write.
        /// </summary>
        public static int BytesFor(SimWorld world)
        {
            if (world == null) throw new ArgumentNullException(nameof(world));
            // The flow grid's seed cells are part of the snapshot, so they are collected to size it.
            var seeds = new List<int>();
            // SeedCells is called again in Write, so both calls must yield the same number of
            // cells for the size to hold.
            world.Flow.SeedCells(seeds);
            int bytes = RootBytes + seeds.Count * Int32Size + 4 + world.Players.Count * PlayerBytes + 4 +
                        world.Enemies.Count * EnemyBytes + 4 +
                        world.Hostiles.Count * HostileBytes + 4 +
                        world.EnemyDeliveries.Count * EnemyDeliveryBytes + 4 +
                        world.Pickups.Count * PickupBytes + 4 +
                        world.Hazards.Count * HazardBytes + 8 + 4 +
                        world.Grates.Count * Vec2Size + 4 + world.PendingSplits.Count * PendingSplitBytes + 4 +
                        world.Effigies.Count * EffigyBytes +
                        (world.BarrelSpots.Count > 0 ? BarrelBytesFor(world.BarrelSpots) : 0) +
                        OrbitsBytesFor(world) +
                        (world.RecentBursts.Count > 0 ? 4 + world.RecentBursts.Count * RecentBurstBytes : 0) +
                        1 + (world.Warden != null ? WardenBytesFor(world.Warden) : 0) +
                        1 + (world.Boss != null ? BossBytesFor(world.Boss) : 0) +
                        4;
            // The size assumes four extra bytes for each player whose UnyieldingEndTick is
            // nonzero. For example, two players with only one such tick add 2 * PlayerBytes + 4.
            for (int i = 0; i < world.Players.Count; i++)
                if (world.Players[i].UnyieldingEndTick != 0) bytes += 4;
            // Each effect is variable-length, with one Int32 per hit enemy and per labelled
            // partner.
            for (int i = 0; i < world.Effects.Count; i++)
            {
                var e = world.Effects[i];
                bytes += EffectBytes + e.HitEnemies.Count * Int32Size + e.LabelledPartners.Count * Int32Size;
            }
            // Director is sized from its own Capture call and Write captures again, so the two
            // captures must produce arrays of equal lengths.
            bytes += 1 + (world.Run != null ? BytesForRun(world.Run) : 0) +
                     1 + (world.Director != null ? BytesForDirector(world.Director.Capture()) : 0) +
                     1 + (world.Hub != null ? HubBytes : 0);
            return bytes;
        }

        /// <summary>
        /// A fixed 95-byte part plus offer specs, the chain block and a count. Each player then
        /// adds one Int32 per spellbook, learned, relic-offer, offered-relic and overflow-level
        /// entry.
        /// </summary>
        private static int BytesForRun(RunState run)
        {
            int bytes = 95 + run.Offer.Count * SpecBytes + ChainBytes + 4;
            for (int i = 0; i < run.Players.Count; i++)
            {
                RunPlayer p = run.Players[i];
                bytes += RunPlayerBytes + p.Spellbook.Count * Int32Size + p.Learned.Count * Int32Size +
                         p.RelicOffers.Count * Int32Size + p.OfferedRelics.Count * Int32Size +
                         p.OverflowLevels.Count * Int32Size;
            }
            // Kills and reactions are sized from their array lengths, each with a count prefix,
            // around fixed fields of 8 and 4 bytes. The practice block adds a flag byte and its
            // own size only when present.
            bytes += 4 + run.Stats.Kills.Length * Int32Size + 4 + 8 + 4 +
                     run.Stats.Reactions.Length * Int32Size + 4;
            bytes += 1 + (run.Practice != null ? PracticeBytes(run.Practice) : 0);
            return bytes;
        }

        /// <summary>
        /// A pending count and entries, 17 fixed bytes, then one DummyMeterBytes entry per dummy.
        /// </summary>
        private static int PracticeBytes(PracticeState p)
        {
            return 4 + p.Pending.Count * PracticeSpawnBytes +
                   8 + 1 + 8 + p.Dummies.Count * DummyMeterBytes;
        }

        /// <summary>
        /// Fixed 41 bytes plus one entry per spawn point, budget, elite order, warning order and
        /// pending item in the captured state.
        /// </summary>
        private static int BytesForDirector(WaveDirectorState director)
        {
            return 4 + 36 + 1 + director.SpawnPoints.Length * Vec2Size +
                   director.Budgets.Length * Int32Size + director.Elites.Length * OrderBytes +
                   director.ToWarn.Length * OrderBytes +
                   director.Pending.Length * PendingBytes;
        }

        /// <summary>
        /// Returns the number of bytes written from offset. The check runs before any write, so a
        /// short buffer is never left half filled. With offset 10, a buffer of 100 and 95 needed,
        /// only 90 bytes are free, so it throws.
        /// </summary>
        public static int Write(SimWorld world, byte[] buffer, int offset)
        {
            if (world == null) throw new ArgumentNullException(nameof(world));
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            int needed = BytesFor(world);
            if (offset < 0 || buffer.Length - offset < needed)
                throw new ArgumentException(
                    $"this world needs {needed} bytes and the buffer has {buffer.Length - offset} from {offset}",
                    nameof(buffer));

            int start = offset;
            // Magic and revision lead the stream, ahead of the world's tick, id counter, random
            // state, enemy scale and flow build tick.
            WriteInt32(buffer, ref offset, SimulationFormat.Magic);
            WriteInt32(buffer, ref offset, SimulationFormat.Revision);
            WriteInt32(buffer, ref offset, world.Tick);
            WriteInt32(buffer, ref offset, world.NextIdPeek);
            WriteUInt32(buffer, ref offset, world.RandomState);
            WriteScalar(buffer, ref offset, world.EnemyScale);
            WriteInt32(buffer, ref offset, world.Flow.BuiltTick);

            var seeds = new List<int>();
            world.Flow.SeedCells(seeds);
            WriteInt32(buffer, ref offset, seeds.Count);
            for (int i = 0; i < seeds.Count; i++) WriteInt32(buffer, ref offset, seeds[i]);

            WriteInt32(buffer, ref offset, world.Players.Count);
            for (int i = 0; i < world.Players.Count; i++) WritePlayer(buffer, ref offset, world.Players[i], world.Tick, false);

            WriteInt32(buffer, ref offset, world.Enemies.Count);
            for (int i = 0; i < world.Enemies.Count; i++) WriteEnemy(buffer, ref offset, world.Enemies[i]);

            WriteInt32(buffer, ref offset, world.Hostiles.Count);
            for (int i = 0; i < world.Hostiles.Count; i++) WriteHostile(buffer, ref offset, world.Hostiles[i]);

            WriteInt32(buffer, ref offset, world.EnemyDeliveries.Count);
            // Deliveries are written inline field by field, so EnemyDeliveryBytes must match these
            // eleven fields, where the two Vec2s are wider than the Int32 fields.
            foreach (var delivery in world.EnemyDeliveries)
            {
                WriteInt32(buffer, ref offset, delivery.Id);
                WriteInt32(buffer, ref offset, delivery.OwnerId);
                WriteInt32(buffer, ref offset, delivery.TargetId);
                WriteInt32(buffer, ref offset, delivery.ReleaseTick);
                WriteInt32(buffer, ref offset, delivery.ArrivalTick);
                WriteInt32(buffer, ref offset, (int)delivery.Kind);
                WriteVec2(buffer, ref offset, delivery.Origin);
                WriteVec2(buffer, ref offset, delivery.Point);
                WriteInt32(buffer, ref offset, (int)delivery.Element);
                WriteScalar(buffer, ref offset, delivery.Amount);
                WriteInt32(buffer, ref offset, delivery.HitMask);
            }

            WriteInt32(buffer, ref offset, world.Pickups.Count);
            for (int i = 0; i < world.Pickups.Count; i++) WritePickup(buffer, ref offset, world.Pickups[i]);

            WriteInt32(buffer, ref offset, world.Hazards.Count);
            for (int i = 0; i < world.Hazards.Count; i++) WriteHazard(buffer, ref offset, world.Hazards[i]);
            WriteInt32(buffer, ref offset, world.NextLavaTick);
            WriteInt32(buffer, ref offset, world.NextStrikeTick);

            WriteInt32(buffer, ref offset, world.Grates.Count);
            for (int i = 0; i < world.Grates.Count; i++) WriteVec2(buffer, ref offset, world.Grates[i]);

            WriteInt32(buffer, ref offset, world.PendingSplits.Count);
            for (int i = 0; i < world.PendingSplits.Count; i++) WritePendingSplit(buffer, ref offset, world.PendingSplits[i]);

            // A complemented effigy count announces the barrel block that follows the effigies.
            bool hasBarrels = world.BarrelSpots.Count > 0;
            // Counts are never negative, so a negative value marks that barrels follow. Three
            // effigies with barrels write ~3, which is -4. Zero effigies with barrels write -1,
            // which is still distinct from a plain 0.
            WriteInt32(buffer, ref offset, hasBarrels ? ~world.Effigies.Count : world.Effigies.Count);
            for (int i = 0; i < world.Effigies.Count; i++) WriteEffigy(buffer, ref offset, world.Effigies[i]);
            if (hasBarrels) WriteBarrels(buffer, ref offset, world.BarrelSpots, world.NextBarrelRefillTick);

            // The orbit count takes one byte here, not four.
            buffer[offset++] = (byte)world.Orbits.Count;
            for (int i = 0; i < world.Orbits.Count; i++) WriteOrbit(buffer, ref offset, world.Orbits[i]);

            // A flag byte precedes each optional block so a reader knows whether the block
            // follows.
            WriteBool(buffer, ref offset, world.Warden != null);
            if (world.Warden != null) WriteWarden(buffer, ref offset, world.Warden);
            WriteBool(buffer, ref offset, world.Boss != null);
            if (world.Boss != null) WriteBoss(buffer, ref offset, world.Boss);

            // Likewise a complemented effect count announces the recent bursts after the effects.
            bool hasBursts = world.RecentBursts.Count > 0;
            // The burst count is written only when bursts exist. The loop below writes nothing for
            // an empty list, so the burst section adds no bytes in that case.
            WriteInt32(buffer, ref offset, hasBursts ? ~world.Effects.Count : world.Effects.Count);
            for (int i = 0; i < world.Effects.Count; i++) WriteEffect(buffer, ref offset, world.Effects[i]);
            if (hasBursts) WriteInt32(buffer, ref offset, world.RecentBursts.Count);
            foreach (var burst in world.RecentBursts)
            {
                WriteInt32(buffer, ref offset, burst.Id);
                WriteInt32(buffer, ref offset, (int)burst.Element);
                WriteVec2(buffer, ref offset, burst.Shape.A);
                WriteVec2(buffer, ref offset, burst.Shape.B);
                WriteScalar(buffer, ref offset, burst.Shape.Radius);
                WriteScalar(buffer, ref offset, burst.HitValue);
                WriteInt32(buffer, ref offset, burst.FiredTick);
            }

            // Run, director and hub each follow a flag byte. Their order must match the sizing in
            // BytesFor.
            WriteBool(buffer, ref offset, world.Run != null);
            if (world.Run != null) WriteRun(buffer, ref offset, world.Run);

            WriteBool(buffer, ref offset, world.Director != null);
            if (world.Director != null) WriteDirector(buffer, ref offset, world.Director.Capture());

            WriteBool(buffer, ref offset, world.Hub != null);
            // A missing practice portal is still written as Vec2.Zero after a false flag, so the
            // hub block keeps the fixed HubBytes size.
            if (world.Hub != null)
            {
                WriteVec2(buffer, ref offset, world.Hub.Portal);
                WriteScalar(buffer, ref offset, world.Hub.RunGateRadius);
                WriteBool(buffer, ref offset, world.Hub.PracticePortal.HasValue);
                WriteVec2(buffer, ref offset, world.Hub.PracticePortal ?? Vec2.Zero);
                WriteVec2(buffer, ref offset, world.Hub.PracticeFacing);
                WriteInt32(buffer, ref offset, world.Hub.CountdownEndTick);
                WriteInt32(buffer, ref offset, world.Hub.VotedZone);
            }
            // When BytesFor and the writers agree, this equals the needed size checked above.
            return offset - start;
        }

        /// <summary>
        /// The readable length is everything from offset to the end of the buffer. How many bytes
        /// ReadCore used comes back through consumed.
        /// </summary>
        public static void Read(SimWorld into, byte[] buffer, int offset, out int consumed, RoomPoints arena = null)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            ReadCore(into, buffer, offset, buffer.Length - offset, arena, out consumed);
        }
    }
}
