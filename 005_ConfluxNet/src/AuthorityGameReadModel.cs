/*
 * Validates each authority frame in full against a private staging world and copies it into the
 * published World only after every check passes, so a frame rejected during staging leaves World
 * untouched. TryApply drives the sequence: it checks metadata ordering, then the record envelope,
 * then stages contexts into validationWorld, then checks entity cross-references, effect ends and
 * room outcomes. Only then does it commit contexts, entities, lists and remembered payload bytes.
 * Decoded objects are reused across frames by id in per-kind dictionaries, and byte-for-byte
 * payload caches skip re-decoding unchanged room, director, effect-end and outcome records.
 * CommitEntities must follow a successful TryValidateEntities on the same frame, because it reads
 * the warden and boss scratch objects that validation filled.
 */
using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Net;

public sealed class AuthorityGameReadModel
{
    /// <summary>
    /// Reference masks where bit n allows a referenced id to belong to a record of kind n, as
    /// tested by EntityReference. 4 is 1&lt;&lt;2 (kind 2), 8 is 1&lt;&lt;3 (kind 3), 16 is
    /// 1&lt;&lt;4 (kind 4), 1024 is 1&lt;&lt;10 (kind 10), and 1028 is 1024+4, allowing kinds 2 and
    /// 10 together.
    /// </summary>
    private const int PlayerRefs = 4;
    private const int EnemyRefs = 8;
    private const int EffectRefs = 16;
    private const int EffigyRefs = 1024;
    private const int PlayerTargets = 1028;

    public SimWorld World { get; }
    /// <summary>
    /// These expose the published list instances, which each successful TryApply refills in place.
    /// </summary>
    public IReadOnlyList<ConfirmedEffectEnd> EffectEnds => effectEnds;
    public IReadOnlyList<ConfirmedRoomOutcome> RoomOutcomes => roomOutcomes;
    /// <summary>
    /// Epoch, MetadataRevision and Sequence echo the last accepted frame and form the baseline for
    /// the ordering check in TryApply; Ready stays false until the first frame is committed.
    /// </summary>
    public int Epoch { get; private set; }
    public int MetadataRevision { get; private set; }
    public int Sequence { get; private set; }
    public bool Ready { get; private set; }

    /// <summary>
    /// Grows only when the commit path cannot reuse an existing instance for an id, or for the
    /// warden or boss.
    /// </summary>
    internal long EntityObjectsCreated { get; private set; }

    /// <summary>
    /// World is never reassigned; CommitContexts and CommitEntities overwrite its parts.
    /// </summary>
    public AuthorityGameReadModel() { World = new SimWorld(RoomShape.Empty, 1); }

    public bool TryApply(AuthorityGameFrame frame, out AuthorityGameFailure failure)
    {
        // Default failure for structural rejections by the envelope and context staging, which
        // don't set their own.
        failure = AuthorityGameFailure.InvalidArgument;
        if (frame is null) return false;
        // Epoch, revision and sequence must be positive, and tick may be zero. Once Ready, an
        // older epoch is refused; within the same epoch the sequence must strictly rise while
        // revision and tick may not fall. Example: after epoch 3 sequence 10, a frame with epoch 3
        // sequence 10 fails, while epoch 4 sequence 1 passes and triggers a reset.
        if (frame.Epoch < 1 || frame.MetadataRevision < 1 || frame.Sequence < 1 || frame.Tick < 0 ||
            (Ready && (frame.Epoch < Epoch || frame.Epoch == Epoch &&
                (frame.Sequence <= Sequence || frame.MetadataRevision < MetadataRevision || frame.Tick < World.Tick))))
        { failure = AuthorityGameFailure.InvalidMetadata; return false; }
        // A new epoch, or the first frame, discards every id binding and context so nothing from
        // an older epoch carries into the new one.
        bool reset = !Ready || frame.Epoch != Epoch;
        try
        {
            // Staging writes only to validationWorld and the staging fields; World is untouched
            // until CommitContexts.
            if (!InspectContextEnvelope(frame) || !StageContexts(frame, out bool directorChanged))
            {
                // Room and director staging are marked invalid because validationWorld may now
                // hold parts of the rejected frame.
                InvalidateStaging(); return false;
            }
            // Within one epoch and metadata revision, the room identity and hub layout must match
            // what is published; changing either requires a higher revision or a new epoch.
            if (!reset && frame.MetadataRevision == MetadataRevision &&
                (!WorldSnapshot.SameGameRoomIdentity(publishedRoom.Identity, roomStaging) || !SameHubIdentity()))
            {
                InvalidateStaging(); failure = AuthorityGameFailure.InvalidMetadata; return false;
            }
            // TryValidateEntities sets its own failure and leaves the warden and boss scratch
            // objects that CommitEntities compares against.
            if (!TryValidateEntities(frame, out failure)) { InvalidateStaging(); return false; }
            // A duplicate id in either list makes the staged cache's Dictionary.Add throw
            // ArgumentException, which the catch below turns into InvalidArgument.
            if (!StageEffectEnds(frame) || !StageRoomOutcomes(frame))
            { InvalidateStaging(); failure = AuthorityGameFailure.InvalidArgument; return false; }
            // Every check has passed by this point; contexts go first so the run, hub and director
            // exist before entities are bound.
            CommitContexts(frame, reset, directorChanged);
            CommitEntities(frame, World, reset);
            // The published lists are refilled in place because EffectEnds and RoomOutcomes expose
            // them. The two caches are swapped instead, so this frame's entries become the live
            // cache and the old one is recycled as the next staging buffer, dropping ids this
            // frame no longer carries.
            effectEnds.Clear(); effectEnds.AddRange(effectEndStaging);
            roomOutcomes.Clear(); roomOutcomes.AddRange(stagedRoomOutcomes);
            (roomOutcomeCache, stagedRoomOutcomeCache) = (stagedRoomOutcomeCache, roomOutcomeCache);
            (effectEndCache, stagedEffectEndCache) = (stagedEffectEndCache, effectEndCache);
            // The committed record is published and the previous one becomes the next decode
            // buffer, so no record is allocated per frame.
            var oldRecord = ConfirmedWorldRecord; ConfirmedWorldRecord = rootStaging; rootStaging = oldRecord;
            // Saving the raw director and room bytes lets the next StageContexts skip decoding
            // when they arrive unchanged.
            RememberDirector(frame); RememberRoom(frame);
            Epoch = frame.Epoch; MetadataRevision = frame.MetadataRevision; Sequence = frame.Sequence;
            Ready = true; failure = AuthorityGameFailure.None; return true;
        }
        catch (ArgumentException) { InvalidateStaging(); failure = AuthorityGameFailure.InvalidArgument; return false; }
        catch (OverflowException) { InvalidateStaging(); failure = AuthorityGameFailure.InvalidArgument; return false; }
    }

    /// <summary>
    /// Forces the next StageContexts to rebuild room and director state in validationWorld instead
    /// of trusting the remembered bytes.
    /// </summary>
    private void InvalidateStaging()
    {
        validationRoom.Clear(); directorStageValid = roomStageValid = false;
    }

    /// <summary>
    /// Checks counts and header fields of the context kinds and fills contextCounts, contextIndex
    /// and memberIndices, which later steps read instead of rescanning the frame. Kinds 2 to 12
    /// pass through here unchecked; TryValidateEntities handles them.
    /// </summary>
    private bool InspectContextEnvelope(AuthorityGameFrame frame)
    {
        // Both tables are indexed by the kind byte, so they are reset for every frame; -1 marks a
        // context kind that is absent.
        Array.Clear(contextCounts, 0, contextCounts.Length);
        for (int i = 0; i < contextIndex.Length; i++) contextIndex[i] = -1;
        for (int i = 0; i < frame.RecordCount; i++)
        {
            var record = frame.Record(i);
            // Kind 0 or anything above 23 rejects the frame. The post-increment makes seen the
            // count of earlier records of the same kind.
            if (record.Kind is < 1 or > 23) return false;
            int seen = contextCounts[record.Kind]++;
            if (record.Kind == 17)
            {
                // Allows up to four kind 17 records, each with Order equal to its position among
                // them (0, 1, 2, 3) and an Id from 1 to 4.
                if (seen >= 4 || record.Order != seen || record.Id is < 1 or > 4) return false;
                memberIndices[seen] = i;
            }
            else if (record.Kind == 23)
            {
                // Allows up to 128 kind 23 records, each with a positive Id that also appears as
                // its Order.
                if (seen >= 128 || record.Order != record.Id || record.Id <= 0) return false;
            }
            else if (record.Kind == 22)
            {
                // Allows up to 96 kind 22 records with positive ids; StageEffectEnds checks their
                // Order against the payload tick.
                if (seen >= 96 || record.Id <= 0) return false;
            }
            else if (record.Kind == 1 || record.Kind >= 13)
            {
                // Kind 1 and kinds 13 and above are singletons with zero Id and Order; a second
                // copy fails because seen is then 1.
                if (seen != 0 || record.Id != 0 || record.Order != 0) return false;
                contextIndex[record.Kind] = i;
            }
        }
        // Kinds 1 and 15 are mandatory; the other singletons are optional, and StageContexts
        // cross-checks their presence against the world record.
        return contextCounts[1] == 1 && contextCounts[15] == 1;
    }

    /// <summary>
    /// Decodes kind 22 records into effectEndStaging, reusing the previous frame's decoded entry
    /// for an id whose payload bytes are identical.
    /// </summary>
    private bool StageEffectEnds(AuthorityGameFrame frame)
    {
        effectEndStaging.Clear(); stagedEffectEndCache.Clear();
        // With no kind 22 records, the staging is just emptied, even when the run is over.
        if (contextCounts[22] == 0) return true;
        // validationWorld already holds this frame's run, so effect ends are refused once the
        // staged run reports Over; a null run passes.
        if (validationWorld.Run is { Over: true }) return false;
        // previousId holds the previous record's tick, so ticks must not decrease in record order.
        int previousId = -1;
        for (int i = 0; i < frame.RecordCount; i++)
        {
            var record = frame.Record(i);
            if (record.Kind != 22) continue;
            // An effect id that still has a kind 4 record in the frame cannot also be reported as
            // ended.
            var live = frame.Find(4, record.Id); if (live >= 0) return false;
            var payload = frame.PayloadSegment(i);
            var bytes = payload.AsSpan();
            if (!effectEndCache.TryGetValue(record.Id, out var cached) || !bytes.SequenceEqual(cached.Bytes))
            {
                // The payload is a four-byte tick followed by the effect state, so four bytes or
                // fewer cannot hold both.
                if (payload.Count <= 4) return false;
                int tick = AuthorityGameStateWire.Int(payload.Array!, payload.Offset);
                var state = new EffectState();
                WorldSnapshot.ReadGameRecordInto(state, payload.Array!, payload.Offset + 4, payload.Count - 4);
                // The bytes are copied so later frames compare against a snapshot independent of
                // this frame's buffer.
                cached = (new ConfirmedEffectEnd(state, tick), bytes.ToArray());
            }
            // The decoded id must match the record id and the record Order must equal the tick.
            // Ticks 40, 40, 55 in record order pass; 55 then 40 fails.
            if (cached.Confirmed.State.Id != record.Id || record.Order != cached.Confirmed.Tick ||
                cached.Confirmed.Tick < previousId || !cached.Confirmed.ValidAt(frame.Tick)) return false;
            previousId = cached.Confirmed.Tick;
            effectEndStaging.Add(cached.Confirmed); stagedEffectEndCache.Add(record.Id, cached);
        }
        return true;
    }

    /// <summary>
    /// Uses the same staging and cache reuse as StageEffectEnds, for kind 23 records;
    /// ConfirmedRoomOutcome.Read decodes the whole payload with no separate tick prefix.
    /// </summary>
    private bool StageRoomOutcomes(AuthorityGameFrame frame)
    {
        stagedRoomOutcomes.Clear(); stagedRoomOutcomeCache.Clear();
        if (contextCounts[23] == 0) return true;
        if (validationWorld.Run?.Over == true) return false;
        int previousId = 0, previousTick = -1;
        for (int i = 0; i < frame.RecordCount; i++)
        {
            var record = frame.Record(i);
            if (record.Kind != 23) continue;
            var payload = frame.PayloadSegment(i);
            var bytes = payload.AsSpan();
            if (!roomOutcomeCache.TryGetValue(record.Id, out var cached) || !bytes.SequenceEqual(cached.Bytes))
                cached = (ConfirmedRoomOutcome.Read(record.Id, payload), bytes.ToArray());
            var outcome = cached.Confirmed;
            // Outcome ids must strictly increase from above 0, and ticks may not decrease. Ids 3
            // and 7 at ticks 10 and 10 pass; ids 7 then 3 fail.
            if (outcome.Id <= previousId || outcome.Outcome.Tick < previousTick || !outcome.ValidAt(frame.Tick)) return false;
            previousId = outcome.Id; previousTick = outcome.Outcome.Tick;
            stagedRoomOutcomes.Add(outcome); stagedRoomOutcomeCache.Add(outcome.Id, cached);
        }
        return true;
    }

    /// <summary>
    /// Only valid for kinds present in the frame, since contextIndex holds -1 otherwise.
    /// </summary>
    private ArraySegment<byte> ContextBytes(AuthorityGameFrame frame, GameRecordKind kind)
        => frame.PayloadSegment(contextIndex[(byte)kind]);
    /// <summary>
    /// True only for exactly one record, which InspectContextEnvelope already guarantees for
    /// singleton kinds.
    /// </summary>
    private bool Has(GameRecordKind kind) => contextCounts[(byte)kind] == 1;

    /// <summary>
    /// Decodes contexts into validationWorld in dependency order (world record, room, world fields,
    /// run with members, stats and practice, hub, director) and cross-checks them against each
    /// other and the frame's entity records. directorChanged reports whether the director payload
    /// differs from the last committed one.
    /// </summary>
    private bool StageContexts(AuthorityGameFrame frame, out bool directorChanged)
    {
        directorChanged = false;
        var bytes = ContextBytes(frame, GameRecordKind.World);
        WorldSnapshot.ReadGameRecordInto(rootStaging, bytes.Array!, bytes.Offset, bytes.Count);
        // The world record's tick must equal the frame tick, and its flags must match which
        // optional context records are present. Member records (kind 17) must exist exactly when a
        // run does.
        if (rootStaging.Tick != frame.Tick || Has(GameRecordKind.Run) != rootStaging.HasRun ||
            Has(GameRecordKind.RunStats) != rootStaging.HasRun || Has(GameRecordKind.Hub) != rootStaging.HasHub ||
            Has(GameRecordKind.Director) != rootStaging.HasDirector ||
            Has(GameRecordKind.Practice) != rootStaging.HasPractice ||
            (rootStaging.HasRun && contextCounts[17] == 0) || (!rootStaging.HasRun && contextCounts[17] != 0))
            return false;
        // roomStaging still holds the last committed room decode, so it is reused when the staging
        // is valid and the bytes match.
        bytes = ContextBytes(frame, GameRecordKind.RoomContext);
        if (!roomStageValid || bytes.Count != roomLength ||
            !bytes.AsSpan().SequenceEqual(roomBytes.AsSpan(0, roomLength)))
            WorldSnapshot.ReadGameRecordInto(roomStaging, bytes.Array!, bytes.Offset, bytes.Count);
        WorldSnapshot.ApplyGameRoomContext(validationWorld, roomStaging, rootStaging, validationRoom);
        WorldSnapshot.ApplyGameWorld(validationWorld, rootStaging);
        if (rootStaging.HasRun)
        {
            var run = validationWorld.Run!;
            bytes = ContextBytes(frame, GameRecordKind.Run);
            WorldSnapshot.ReadGameRecordInto(run, bytes.Array!, bytes.Offset, bytes.Count);
            // Players are rebuilt on the validation run from memberStaging, whose four objects
            // match the four-member limit set by the envelope.
            run.Players.Clear();
            for (int i = 0; i < contextCounts[17]; i++)
            {
                int recordIndex = memberIndices[i];
                bytes = frame.PayloadSegment(recordIndex);
                var member = memberStaging[i];
                WorldSnapshot.ReadGameRecordInto(member, bytes.Array!, bytes.Offset, bytes.Count, run.Tree);
                // Vote must lie in -1..2, and a nonzero ReviverId must name a kind 17 record
                // present in this frame.
                if (member.PlayerId != frame.Record(recordIndex).Id || member.Vote is < -1 or >= 3 ||
                    member.ReviverId > 4 || member.ImmuneEndTick < 0 ||
                    (member.ReviverId != 0 && frame.Find(17, member.ReviverId) < 0)) return false;
                // A member's id may not also be used by any record of kinds 3 to 12.
                for (byte kind = 3; kind <= 12; kind++) if (frame.Find(kind, member.PlayerId) >= 0) return false;
                run.Players.Add(member);
            }
            bytes = ContextBytes(frame, GameRecordKind.RunStats);
            WorldSnapshot.ReadGameRecordInto(run.Stats, bytes.Array!, bytes.Offset, bytes.Count);
            if (rootStaging.HasPractice)
            {
                bytes = ContextBytes(frame, GameRecordKind.Practice);
                WorldSnapshot.ReadGameRecordInto(run.Practice, bytes.Array!, bytes.Offset, bytes.Count);
                // Practice dummies may reference only kind 3 records, and any that exist must
                // decode as EnemyKind.Dummy; a dummy id with no record passes.
                for (int i = 0; i < run.Practice.Dummies.Count; i++)
                {
                    if (!EntityReference(frame, run.Practice.Dummies[i].EnemyId, EnemyRefs)) return false;
                    var dummy = frame.Find(3, run.Practice.Dummies[i].EnemyId);
                    if (dummy >= 0)
                    {
                        var value = frame.PayloadSegment(dummy);
                        WorldSnapshot.ReadGameRecordInto(contextEnemyScratch, value.Array!, value.Offset, value.Count);
                        if (contextEnemyScratch.Kind != EnemyKind.Dummy) return false;
                    }
                }
            }
            // While a run exists, every kind 2 record needs a member record with the same id.
            for (int i = 0; i < frame.RecordCount; i++)
            {
                var record = frame.Record(i);
                if (record.Kind == 2 && frame.Find(17, record.Id) < 0) return false;
            }
        }
        if (rootStaging.HasHub)
        {
            bytes = ContextBytes(frame, GameRecordKind.Hub);
            WorldSnapshot.ReadGameRecordInto(hubStaging, bytes.Array!, bytes.Offset, bytes.Count);
        }
        // Applied every frame, with null clearing the hub when the world record has none.
        WorldSnapshot.ApplyGameHub(validationWorld, rootStaging.HasHub ? hubStaging : null);
        directorChanged = !SameDirectorPayload(frame);
        // The director is decoded and applied to validationWorld only when its bytes changed or a
        // rejected frame invalidated the staging; otherwise the director from the last commit
        // stays in place.
        if (!directorStageValid | directorChanged)
        {
            if (rootStaging.HasDirector)
            {
                bytes = ContextBytes(frame, GameRecordKind.Director);
                WorldSnapshot.ReadGameRecordInto(directorStaging, bytes.Array!, bytes.Offset, bytes.Count);
            }
            WorldSnapshot.ApplyGameDirector(validationWorld, rootStaging.HasDirector ? directorStaging : null);
        }
        // When both a director and a run exist, they must agree on room and floor.
        if (rootStaging.HasDirector && rootStaging.HasRun &&
            (validationWorld.Director.Room != validationWorld.Run.Room || validationWorld.Director.Floor != validationWorld.Run.Floor))
            return false;
        return true;
    }

    /// <summary>
    /// Compares the staged hub's layout fields with the published World.Hub. Absence on both sides
    /// counts as equal; presence on only one side does not.
    /// </summary>
    private bool SameHubIdentity()
    {
        if (!rootStaging.HasHub) return World.Hub is null;
        var hub = World.Hub;
        return hub is not null && hub.Portal == hubStaging.Portal &&
               hub.RunGateRadius == hubStaging.RunGateRadius &&
               hub.PracticePortal.HasValue == hubStaging.HasPractice &&
               hub.PracticePortal.GetValueOrDefault() == hubStaging.PracticePortal &&
               hub.PracticeFacing == hubStaging.PracticeFacing;
    }

    /// <summary>
    /// Compares bytes against the last committed director payload; a change in presence alone also
    /// counts as a change.
    /// </summary>
    private bool SameDirectorPayload(AuthorityGameFrame frame)
    {
        if (rootStaging.HasDirector != directorPresent) return false;
        if (!rootStaging.HasDirector) return true;
        var bytes = ContextBytes(frame, GameRecordKind.Director);
        return bytes.Count == directorLength &&
               bytes.AsSpan().SequenceEqual(directorBytes.AsSpan(0, directorLength));
    }

    /// <summary>
    /// Replays the decoding from StageContexts onto World without repeating its checks, keeping one
    /// RunPlayer instance per member id across frames.
    /// </summary>
    private void CommitContexts(AuthorityGameFrame frame, bool reset, bool directorChanged)
    {
        if (reset)
        {
            // A reset drops run, hub, director, the room cache and member bindings, so the new
            // epoch is built fresh.
            World.Run = null; World.RestoreHub(null); World.RestoreDirector(null);
            publishedRoom.Clear(); memberLive.Clear();
        }
        WorldSnapshot.ApplyGameRoomContext(World, roomStaging, rootStaging, publishedRoom);
        WorldSnapshot.ApplyGameWorld(World, rootStaging);
        // Without a run every member binding is dropped, so a later run starts with new instances.
        if (rootStaging.HasRun)
        {
            var run = World.Run!;
            var bytes = ContextBytes(frame, GameRecordKind.Run);
            WorldSnapshot.ReadGameRecordInto(run, bytes.Array!, bytes.Offset, bytes.Count);
            retiredMembers.Clear();
            // Ids missing from this frame are collected first and removed afterwards, so the
            // dictionary is not changed while it is enumerated.
            foreach (var pair in memberLive) if (frame.Find(17, pair.Key) < 0) retiredMembers.Add(pair.Key);
            for (int i = 0; i < retiredMembers.Count; i++) memberLive.Remove(retiredMembers[i]);
            run.Players.Clear();
            for (int i = 0; i < contextCounts[17]; i++)
            {
                int recordIndex = memberIndices[i];
                int id = frame.Record(recordIndex).Id;
                // Reusing the instance for a known id keeps references to that member stable
                // across frames. A new instance, or any reset, passes true as the last argument of
                // ReadGameRecordInto.
                bool created = !memberLive.TryGetValue(id, out var member);
                if (created) { member = new RunPlayer(); memberLive.Add(id, member); }
                bytes = frame.PayloadSegment(recordIndex);
                WorldSnapshot.ReadGameRecordInto(member!, bytes.Array!, bytes.Offset, bytes.Count, run.Tree, created || reset);
                run.Players.Add(member!);
            }
            bytes = ContextBytes(frame, GameRecordKind.RunStats);
            WorldSnapshot.ReadGameRecordInto(run.Stats, bytes.Array!, bytes.Offset, bytes.Count);
            if (rootStaging.HasPractice)
            {
                bytes = ContextBytes(frame, GameRecordKind.Practice);
                WorldSnapshot.ReadGameRecordInto(run.Practice, bytes.Array!, bytes.Offset, bytes.Count);
            }
        }
        else memberLive.Clear();
        WorldSnapshot.ApplyGameHub(World, rootStaging.HasHub ? hubStaging : null);
        // The director is rewritten only on reset or when its bytes changed, mirroring the staging
        // rule.
        if (reset || directorChanged)
            WorldSnapshot.ApplyGameDirector(World, rootStaging.HasDirector ? directorStaging : null);
    }

    /// <summary>
    /// Copies the committed director payload into a buffer that only grows; directorLength, not the
    /// array length, marks the valid bytes. directorStageValid is set because validationWorld now
    /// matches the committed director.
    /// </summary>
    private void RememberDirector(AuthorityGameFrame frame)
    {
        directorPresent = ConfirmedWorldRecord.HasDirector;
        if (directorPresent)
        {
            var bytes = ContextBytes(frame, GameRecordKind.Director);
            if (directorBytes.Length < bytes.Count) directorBytes = new byte[bytes.Count];
            bytes.AsSpan().CopyTo(directorBytes); directorLength = bytes.Count;
        }
        else directorLength = 0;
        directorStageValid = true;
    }

    /// <summary>
    /// Keeps the committed room bytes the same way, so roomStaging's current decode can be reused
    /// while they repeat.
    /// </summary>
    private void RememberRoom(AuthorityGameFrame frame)
    {
        var bytes = ContextBytes(frame, GameRecordKind.RoomContext);
        if (roomBytes.Length < bytes.Count) roomBytes = new byte[bytes.Count];
        bytes.AsSpan().CopyTo(roomBytes); roomLength = bytes.Count; roomStageValid = true;
    }

    /// <summary>
    /// Decodes each entity record into a per-kind scratch object and checks its order, id and
    /// cross-references without touching any world. ArgumentException or OverflowException from
    /// decoding counts as failure.
    /// </summary>
    internal bool TryValidateEntities(AuthorityGameFrame frame, out AuthorityGameFailure failure)
    {
        failure = AuthorityGameFailure.InvalidArgument;
        if (frame is null) return false;
        // entityCounts is indexed by kind byte, and each kind's records must carry Order 0, 1, 2
        // and so on in the order they appear.
        Array.Clear(entityCounts, 0, entityCounts.Length);
        try
        {
            for (int i = 0; i < frame.RecordCount; i++)
            {
                var record = frame.Record(i);
                if (!IsEntityKind(record.Kind)) continue;
                if (record.Order != entityCounts[record.Kind]++) return false;
                // At most four kind 2 records are allowed.
                if (record.Kind == 2 && entityCounts[record.Kind] > 4) return false;
                var payload = frame.PayloadSegment(i);
                int id;
                switch ((GameRecordKind)record.Kind)
                {
                    case GameRecordKind.Player:
                        WorldSnapshot.ReadGameRecordInto(entityPlayerScratch, payload.Array!, payload.Offset, payload.Count);
                        id = entityPlayerScratch.Id;
                        if (!EntitySemantics(frame, entityPlayerScratch)) return false;
                        break;
                    case GameRecordKind.Enemy:
                        WorldSnapshot.ReadGameRecordInto(entityEnemyScratch, payload.Array!, payload.Offset, payload.Count);
                        id = entityEnemyScratch.Id;
                        if (!EntitySemantics(frame, entityEnemyScratch)) return false;
                        break;
                    case GameRecordKind.Effect:
                        WorldSnapshot.ReadGameRecordInto(entityEffectScratch, payload.Array!, payload.Offset, payload.Count);
                        id = entityEffectScratch.Id;
                        if (!EntitySemantics(frame, entityEffectScratch)) return false;
                        break;
                    case GameRecordKind.Hostile:
                        WorldSnapshot.ReadGameRecordInto(entityHostileScratch, payload.Array!, payload.Offset, payload.Count);
                        id = entityHostileScratch.Id;
                        if (!EntitySemantics(frame, entityHostileScratch)) return false;
                        break;
                    case GameRecordKind.EnemyDelivery:
                        WorldSnapshot.ReadGameRecordInto(entityEnemyDeliveryScratch, payload.Array!, payload.Offset, payload.Count);
                        id = entityEnemyDeliveryScratch.Id;
                        if (!EntitySemantics(frame, entityEnemyDeliveryScratch)) return false;
                        break;
                    case GameRecordKind.Pickup:
                        WorldSnapshot.ReadGameRecordInto(entityPickupScratch, payload.Array!, payload.Offset, payload.Count);
                        id = entityPickupScratch.Id;
                        if (!EntitySemantics(frame, entityPickupScratch)) return false;
                        break;
                    case GameRecordKind.Hazard:
                        WorldSnapshot.ReadGameRecordInto(entityHazardScratch, payload.Array!, payload.Offset, payload.Count);
                        id = entityHazardScratch.Id;
                        if (!EntitySemantics(frame, entityHazardScratch)) return false;
                        break;
                    case GameRecordKind.PendingSplit:
                        WorldSnapshot.ReadGameRecordInto(entityPendingSplitScratch, payload.Array!, payload.Offset, payload.Count);
                        // Pending splits are keyed by ParentId, which EntityIdentity lets share an
                        // id with a kind 3 record.
                        id = entityPendingSplitScratch.ParentId;
                        if (!EntitySemantics(frame, entityPendingSplitScratch)) return false;
                        break;
                    case GameRecordKind.Effigy:
                        WorldSnapshot.ReadGameRecordInto(entityEffigyScratch, payload.Array!, payload.Offset, payload.Count);
                        id = entityEffigyScratch.Id;
                        if (!EntitySemantics(frame, entityEffigyScratch)) return false;
                        break;
                    case GameRecordKind.Orbit:
                        WorldSnapshot.ReadGameRecordInto(entityOrbitScratch, payload.Array!, payload.Offset, payload.Count);
                        id = entityOrbitScratch.Id;
                        if (!EntitySemantics(frame, entityOrbitScratch)) return false;
                        break;
                    case GameRecordKind.RecentBurst:
                        // RecentBurst gets no semantic checks; only its id is taken for the
                        // identity test.
                        id = WorldSnapshot.ReadGameRecentBurst(payload.Array!, payload.Offset, payload.Count).Id;
                        break;
                    case GameRecordKind.Warden:
                        WorldSnapshot.ReadGameRecordInto(entityWardenScratch, payload.Array!, payload.Offset, payload.Count);
                        // Warden and Boss singletons carry id 0. Their body must be an enemy of
                        // the matching kind, and every target must be a kind 2 or kind 10 id.
                        id = 0;
                        if (!EntityBossBody(frame, entityWardenScratch.EnemyId, EnemyKind.Warden) ||
                            !EntityReference(frame, entityWardenScratch.TargetId, PlayerTargets) ||
                            !EntityReference(frame, entityWardenScratch.FocusId, PlayerTargets) ||
                            !EntityReference(frame, entityWardenScratch.Chain.LinkTargetId, PlayerTargets)) return false;
                        break;
                    case GameRecordKind.Boss:
                        WorldSnapshot.ReadGameRecordInto(entityBossScratch, payload.Array!, payload.Offset, payload.Count);
                        id = 0;
                        // The expected body kind is the boss's own Kind, which CommitEntities also
                        // compares when deciding whether to reuse the instance.
                        if (!EntityBossBody(frame, entityBossScratch.EnemyId, entityBossScratch.Kind) ||
                            !EntityReference(frame, entityBossScratch.TargetId, PlayerTargets) ||
                            !EntityReference(frame, entityBossScratch.LastTargetId, PlayerTargets) ||
                            !EntityReference(frame, entityBossScratch.FocusId, PlayerTargets) ||
                            !EntityBossReferences(frame, entityBossScratch)) return false;
                        break;
                    default:
                        return false;
                }
                // The header id must equal the decoded id, and that id may not collide with
                // another kind's record.
                if (record.Id != id || !EntityIdentity(frame, record.Kind, id)) return false;
            }
        }
        catch (ArgumentException) { return false; }
        catch (OverflowException) { return false; }
        failure = AuthorityGameFailure.None;
        return true;
    }

    /// <summary>
    /// Kinds 13 and 14 are included here and must have id 0, per EntityIdentity.
    /// </summary>
    private static bool IsEntityKind(byte kind) => kind >= 2 && kind <= 14;

    /// <summary>
    /// An id of kinds 2..12 must be at least 1 and unused by any other kind, except that kinds 3
    /// and 9 may share an id, as may kinds 4 and 12. Id 7 as both kind 3 and kind 9 passes; id 7 as
    /// both kind 3 and kind 2 fails.
    /// </summary>
    private static bool EntityIdentity(AuthorityGameFrame frame, byte kind, int id)
    {
        if (kind == 13 || kind == 14) return id == 0;
        if (id < 1) return false;
        for (byte other = 2; other <= 12; other++)
        {
            if (other == kind || frame.Find(other, id) < 0) continue;
            bool enemySplit = kind == 3 && other == 9 || other == 3 && kind == 9;
            bool effectBurst = kind == 4 && other == 12 || other == 4 && kind == 12;
            if (!enemySplit && !effectBurst) return false;
        }
        return true;
    }

    /// <summary>
    /// Zero means no reference and passes; negatives fail. A positive id fails if a record of any
    /// kind 2..11 has that id while that kind's bit is clear in allowed. Kind 9 is skipped because
    /// it shares ids with kind 3, and an id matching no record passes. With PlayerTargets, an id
    /// found as kind 3 fails and one found as kind 10 passes.
    /// </summary>
    private static bool EntityReference(AuthorityGameFrame frame, int id, int allowed)
    {
        if (id < 0) return false;
        if (id == 0) return true;
        for (byte kind = 2; kind <= 11; kind++)
            if (kind != 9 && frame.Find(kind, id) >= 0 && (allowed & (1 << kind)) == 0) return false;
        return true;
    }

    /// <summary>
    /// A channelled effect must be a kind 4 id, and when one is set its slot must be 0..3.
    /// </summary>
    private static bool EntitySemantics(AuthorityGameFrame frame, PlayerState value)
        => EntityReference(frame, value.ChannelEffectId, EffectRefs) &&
           (value.ChannelEffectId == 0 || value.ChannelSlot >= 0 && value.ChannelSlot < 4);

    /// <summary>
    /// The attack target is checked against enemies when the attack is Mend and against player
    /// targets otherwise; the taunt target must be kind 10, and the owner and last-hit fields must
    /// be kind 2.
    /// </summary>
    private static bool EntitySemantics(AuthorityGameFrame frame, EnemyState value)
    {
        if (!EntityReference(frame, value.AttackTargetId, value.Attack == AttackKind.Mend ? EnemyRefs : PlayerTargets) ||
            !EntityReference(frame, value.TauntTargetId, EffigyRefs) ||
            !EntityReference(frame, value.LastHitBy, PlayerRefs) ||
            !EntityReference(frame, value.ShockOwnerId, PlayerRefs) ||
            !EntityReference(frame, value.VolatileOwnerId, PlayerRefs) ||
            !EntityReference(frame, value.BlindOwnerId, PlayerRefs) ||
            !EntityReference(frame, value.BrittleOwnerId, PlayerRefs)) return false;
        for (int i = 0; i < value.HealTargets.Length; i++)
            if (!EntityReference(frame, value.HealTargets[i], EnemyRefs)) return false;
        return true;
    }

    /// <summary>
    /// Slots allow -1 through 3, and 0 means no parent. A parent effect id must be smaller than the
    /// effect's own id, which rules out self-parenting and cycles.
    /// </summary>
    private static bool EntitySemantics(AuthorityGameFrame frame, EffectState value)
    {
        if (value.CastSlot < -1 || value.CastSlot >= 4 || value.HoldSlot < -1 || value.HoldSlot >= 4 ||
            !EntityReference(frame, value.OwnerId, PlayerRefs) ||
            value.ParentEffectId < 0 || value.ParentEffectId >= value.Id ||
            !EntitySortedPartners(value.LabelledPartners)) return false;
        foreach (int enemyId in value.HitEnemies)
            if (enemyId < 1 || !EntityReference(frame, enemyId, EnemyRefs)) return false;
        return true;
    }

    private static bool EntitySemantics(AuthorityGameFrame frame, HostileState value)
        => EntityReference(frame, value.OwnerId, EnemyRefs) && EntityReference(frame, value.TargetId, PlayerTargets);

    /// <summary>
    /// Only heal deliveries have their target checked.
    /// </summary>
    private static bool EntitySemantics(AuthorityGameFrame frame, EnemyDeliveryState value)
        => EntityReference(frame, value.OwnerId, EnemyRefs) &&
           (value.Kind != EnemyDeliveryKind.Heal || EntityReference(frame, value.TargetId, EnemyRefs));

    /// <summary>
    /// Pickups get no semantic checks.
    /// </summary>
    private static bool EntitySemantics(AuthorityGameFrame frame, PickupState value) => true;

    private static bool EntitySemantics(AuthorityGameFrame frame, HazardState value)
        => EntityReference(frame, value.OwnerEnemyId, EnemyRefs);

    private static bool EntitySemantics(AuthorityGameFrame frame, PendingSplit value) => true;

    private static bool EntitySemantics(AuthorityGameFrame frame, EffigyState value)
        => EntityReference(frame, value.OwnerId, PlayerRefs);

    /// <summary>
    /// The orb count runs from 3 to 3 plus element 2 of Tuning.CoronaOrbsByTier. ThrownMask may use
    /// only bits below OrbCount: with 3 orbs the allowed mask is 7, so 5 passes and 8 fails.
    /// </summary>
    private static bool EntitySemantics(AuthorityGameFrame frame, OrbitState value)
    {
        if (!EntityReference(frame, value.OwnerId, PlayerRefs) || value.OrbCount < 3 ||
            value.OrbCount > 3 + Tuning.CoronaOrbsByTier[2] ||
            (value.ThrownMask & ~((1 << value.OrbCount) - 1)) != 0 ||
            !EntitySortedPartners(value.LabelledPartners)) return false;
        for (int i = 0; i < value.Marks.Count; i++)
        {
            var mark = value.Marks[i];
            if (mark.Orb < 0 || mark.Orb >= value.OrbCount || mark.EnemyId < 1 ||
                !EntityReference(frame, mark.EnemyId, EnemyRefs)) return false;
        }
        return true;
    }

    /// <summary>
    /// Requires strictly ascending ids, which also forbids duplicates: [2, 5, 9] passes, [2, 5, 5]
    /// fails, and empty or single-entry lists pass.
    /// </summary>
    private static bool EntitySortedPartners(List<int> ids)
    {
        for (int i = 1; i < ids.Count; i++) if (ids[i - 1] >= ids[i]) return false;
        return true;
    }

    /// <summary>
    /// The body must be an enemy reference; if its kind 3 record exists, it must decode with the
    /// expected kind. It decodes into entityBodyScratch so the warden and boss scratch objects
    /// survive for CommitEntities, and a missing body passes.
    /// </summary>
    private bool EntityBossBody(AuthorityGameFrame frame, int id, EnemyKind expected)
    {
        if (!EntityReference(frame, id, EnemyRefs)) return false;
        int index = frame.Find(3, id);
        if (index < 0) return true;
        var payload = frame.PayloadSegment(index);
        WorldSnapshot.ReadGameRecordInto(entityBodyScratch, payload.Array!, payload.Offset, payload.Count);
        return entityBodyScratch.Kind == expected;
    }

    /// <summary>
    /// Every hit list must hold unique kind 2 or kind 10 ids. Lich history and path entries must
    /// each name a distinct kind 2 id, and a path holds at most 21 points.
    /// </summary>
    private bool EntityBossReferences(AuthorityGameFrame frame, BossState value)
    {
        if (!EntityReference(frame, value.Chain.LinkTargetId, PlayerTargets) ||
            !EntityTargetList(frame, value.RingHit) || !EntityTargetList(frame, value.SecondRingHit) ||
            !EntityTargetList(frame, value.ChargeHit) || !EntityTargetList(frame, value.Hound.TrailHit) ||
            !EntityTargetList(frame, value.Hound.ImpactHit)) return false;
        // EntityTargetList also uses entityReferenceIds and clears it on entry, so each list gets
        // its own uniqueness check.
        entityReferenceIds.Clear();
        for (int i = 0; i < value.Lich.History.Count; i++)
        {
            int playerId = value.Lich.History[i].PlayerId;
            if (playerId < 1 || !entityReferenceIds.Add(playerId) || !EntityReference(frame, playerId, PlayerRefs)) return false;
        }
        entityReferenceIds.Clear();
        for (int i = 0; i < value.Lich.Paths.Count; i++)
        {
            int playerId = value.Lich.Paths[i].PlayerId;
            if (playerId < 1 || !entityReferenceIds.Add(playerId) || !EntityReference(frame, playerId, PlayerRefs) ||
                value.Lich.Paths[i].Points.Count > 21) return false;
        }
        for (int i = 0; i < value.Hound.Orbs.Count; i++)
            if (!EntityTargetList(frame, value.Hound.Orbs[i].HitPlayers)) return false;
        return true;
    }

    /// <summary>
    /// Ids must be at least 1, appear only once and be player targets; an empty list passes.
    /// </summary>
    private bool EntityTargetList(AuthorityGameFrame frame, List<int> ids)
    {
        entityReferenceIds.Clear();
        for (int i = 0; i < ids.Count; i++)
            if (ids[i] < 1 || !entityReferenceIds.Add(ids[i]) || !EntityReference(frame, ids[i], PlayerTargets)) return false;
        return true;
    }

    /// <summary>
    /// Rebuilds every entity list of destination in frame order, reusing per-id instances bound to
    /// that world. A reset, or a different destination world, drops all bindings first, so one
    /// instance is never published into two worlds.
    /// </summary>
    internal void CommitEntities(AuthorityGameFrame frame, SimWorld destination, bool resetIdentities = false)
    {
        if (resetIdentities || !ReferenceEquals(entityBoundWorld, destination)) ClearEntityBindings();
        entityBoundWorld = destination;
        // Ids no longer in the frame lose their instances before each list is cleared and
        // refilled.
        PruneEntityBindings(entityPlayerLive, frame, GameRecordKind.Player); destination.Players.Clear();
        PruneEntityBindings(entityEnemyLive, frame, GameRecordKind.Enemy); destination.Enemies.Clear();
        PruneEntityBindings(entityEffectLive, frame, GameRecordKind.Effect); destination.Effects.Clear();
        PruneEntityBindings(entityHostileLive, frame, GameRecordKind.Hostile); destination.Hostiles.Clear();
        PruneEntityBindings(entityEnemyDeliveryLive, frame, GameRecordKind.EnemyDelivery); destination.EnemyDeliveries.Clear();
        PruneEntityBindings(entityPickupLive, frame, GameRecordKind.Pickup); destination.Pickups.Clear();
        PruneEntityBindings(entityHazardLive, frame, GameRecordKind.Hazard); destination.Hazards.Clear();
        PruneEntityBindings(entityPendingSplitLive, frame, GameRecordKind.PendingSplit); destination.PendingSplits.Clear();
        PruneEntityBindings(entityEffigyLive, frame, GameRecordKind.Effigy); destination.Effigies.Clear();
        PruneEntityBindings(entityOrbitLive, frame, GameRecordKind.Orbit); destination.Orbits.Clear();
        // Recent bursts are decoded fresh each frame and never bound.
        destination.RecentBursts.Clear();
        bool wardenSeen = false, bossSeen = false;
        for (int i = 0; i < frame.RecordCount; i++)
        {
            var record = frame.Record(i);
            if (!IsEntityKind(record.Kind)) continue;
            var payload = frame.PayloadSegment(i);
            switch ((GameRecordKind)record.Kind)
            {
                case GameRecordKind.Player:
                {
                    var player = EntityObject(entityPlayerLive, record.Id);
                    WorldSnapshot.ReadGameRecordInto(player, payload.Array!, payload.Offset, payload.Count);
                    destination.Players.Add(player);
                    break;
                }
                case GameRecordKind.Enemy:
                {
                    var enemy = EntityObject(entityEnemyLive, record.Id);
                    WorldSnapshot.ReadGameRecordInto(enemy, payload.Array!, payload.Offset, payload.Count);
                    destination.Enemies.Add(enemy);
                    break;
                }
                case GameRecordKind.Effect:
                {
                    var effect = EntityObject(entityEffectLive, record.Id);
                    WorldSnapshot.ReadGameRecordInto(effect, payload.Array!, payload.Offset, payload.Count);
                    destination.Effects.Add(effect);
                    break;
                }
                case GameRecordKind.Hostile:
                {
                    var hostile = EntityObject(entityHostileLive, record.Id);
                    WorldSnapshot.ReadGameRecordInto(hostile, payload.Array!, payload.Offset, payload.Count);
                    destination.Hostiles.Add(hostile);
                    break;
                }
                case GameRecordKind.EnemyDelivery:
                {
                    var delivery = EntityObject(entityEnemyDeliveryLive, record.Id);
                    WorldSnapshot.ReadGameRecordInto(delivery, payload.Array!, payload.Offset, payload.Count);
                    destination.EnemyDeliveries.Add(delivery);
                    break;
                }
                case GameRecordKind.Pickup:
                {
                    var pickup = EntityObject(entityPickupLive, record.Id);
                    WorldSnapshot.ReadGameRecordInto(pickup, payload.Array!, payload.Offset, payload.Count);
                    destination.Pickups.Add(pickup);
                    break;
                }
                case GameRecordKind.Hazard:
                {
                    var hazard = EntityObject(entityHazardLive, record.Id);
                    WorldSnapshot.ReadGameRecordInto(hazard, payload.Array!, payload.Offset, payload.Count);
                    destination.Hazards.Add(hazard);
                    break;
                }
                case GameRecordKind.PendingSplit:
                {
                    var split = EntityObject(entityPendingSplitLive, record.Id);
                    WorldSnapshot.ReadGameRecordInto(split, payload.Array!, payload.Offset, payload.Count);
                    destination.PendingSplits.Add(split);
                    break;
                }
                case GameRecordKind.Effigy:
                {
                    var effigy = EntityObject(entityEffigyLive, record.Id);
                    WorldSnapshot.ReadGameRecordInto(effigy, payload.Array!, payload.Offset, payload.Count);
                    destination.Effigies.Add(effigy);
                    break;
                }
                case GameRecordKind.Orbit:
                {
                    var orbit = EntityObject(entityOrbitLive, record.Id);
                    WorldSnapshot.ReadGameRecordInto(orbit, payload.Array!, payload.Offset, payload.Count);
                    destination.Orbits.Add(orbit);
                    break;
                }
                case GameRecordKind.RecentBurst:
                    destination.RecentBursts.Add(WorldSnapshot.ReadGameRecentBurst(payload.Array!, payload.Offset, payload.Count));
                    break;
                case GameRecordKind.Warden:
                    // The warden instance is reused only while it tracks the same enemy body as
                    // the scratch that TryValidateEntities filled for this frame; a different body
                    // gets a new instance.
                    if (entityWardenLive is null || entityWardenLive.EnemyId != entityWardenScratch.EnemyId)
                    {
                        entityWardenLive = new WardenState(); EntityObjectsCreated++;
                    }
                    WorldSnapshot.ReadGameRecordInto(entityWardenLive, payload.Array!, payload.Offset, payload.Count);
                    destination.Warden = entityWardenLive;
                    wardenSeen = true;
                    break;
                case GameRecordKind.Boss:
                    // Boss reuse also requires the same boss Kind.
                    if (entityBossLive is null || entityBossLive.EnemyId != entityBossScratch.EnemyId ||
                        entityBossLive.Kind != entityBossScratch.Kind)
                    {
                        entityBossLive = new BossState(); EntityObjectsCreated++;
                    }
                    WorldSnapshot.ReadGameRecordInto(entityBossLive, payload.Array!, payload.Offset, payload.Count);
                    destination.Boss = entityBossLive;
                    bossSeen = true;
                    break;
            }
        }
        // A frame without a warden or boss removes it from the world and drops the bound instance.
        if (!wardenSeen) { destination.Warden = null; entityWardenLive = null; }
        if (!bossSeen) { destination.Boss = null; entityBossLive = null; }
    }

    /// <summary>
    /// Returns the bound instance for id, or creates, binds and counts a new one.
    /// </summary>
    private T EntityObject<T>(Dictionary<int, T> live, int id) where T : class, new()
    {
        if (live.TryGetValue(id, out var existing)) return existing;
        var created = new T();
        live.Add(id, created);
        EntityObjectsCreated++;
        return created;
    }

    /// <summary>
    /// Removes bindings whose id has no record of the given kind in the frame, collecting them into
    /// entityRetired first so the dictionary is not changed during enumeration.
    /// </summary>
    private void PruneEntityBindings<T>(Dictionary<int, T> live, AuthorityGameFrame frame, GameRecordKind kind)
    {
        entityRetired.Clear();
        foreach (var pair in live) if (frame.Find((byte)kind, pair.Key) < 0) entityRetired.Add(pair.Key);
        for (int i = 0; i < entityRetired.Count; i++) live.Remove(entityRetired[i]);
    }

    /// <summary>
    /// Drops every binding and the bound world, so the next CommitEntities allocates fresh
    /// instances.
    /// </summary>
    internal void ClearEntityBindings()
    {
        entityPlayerLive.Clear(); entityEnemyLive.Clear(); entityEffectLive.Clear();
        entityHostileLive.Clear(); entityEnemyDeliveryLive.Clear(); entityPickupLive.Clear();
        entityHazardLive.Clear(); entityPendingSplitLive.Clear(); entityEffigyLive.Clear();
        entityOrbitLive.Clear();
        entityWardenLive = null; entityBossLive = null; entityBoundWorld = null;
        entityRetired.Clear();
    }

    /// <summary>
    /// The last committed world record, which trades places with rootStaging on each commit.
    /// </summary>
    internal GameWorldRecord ConfirmedWorldRecord { get; private set; } = new();

    /// <summary>
    /// Scratch world that receives staged contexts so checks can run on decoded state without
    /// touching World.
    /// </summary>
    private readonly SimWorld validationWorld = new(RoomShape.Empty, 1);
    /// <summary>
    /// Room caches for validationWorld and World respectively; validationRoom is cleared on every
    /// rejection, publishedRoom only on reset.
    /// </summary>
    private readonly GameRoomContextCache validationRoom = new();
    private readonly GameRoomContextCache publishedRoom = new();
    /// <summary>
    /// Decode target for the world record; it is not readonly because it swaps with
    /// ConfirmedWorldRecord.
    /// </summary>
    private GameWorldRecord rootStaging = new();
    private readonly GameRoomContextRecord roomStaging = new();
    private readonly GameHubRecord hubStaging = new();
    private readonly GameDirectorRecord directorStaging = new();
    /// <summary>
    /// One RunPlayer for each of the four member slots the envelope allows.
    /// </summary>
    private readonly RunPlayer[] memberStaging = { new RunPlayer(), new RunPlayer(), new RunPlayer(), new RunPlayer() };
    private readonly Dictionary<int, RunPlayer> memberLive = new();
    private readonly List<int> retiredMembers = new();
    private readonly EnemyState contextEnemyScratch = new();
    /// <summary>
    /// Tables indexed by the kind byte, so every possible byte value has a slot.
    /// </summary>
    private readonly int[] contextCounts = new int[256];
    private readonly int[] contextIndex = new int[256];
    private readonly int[] memberIndices = new int[4];
    /// <summary>
    /// Raw bytes of the last committed director and room payloads; the buffers only grow, and the
    /// length fields mark the valid prefix.
    /// </summary>
    private byte[] directorBytes = Array.Empty<byte>();
    private byte[] roomBytes = Array.Empty<byte>();
    private int roomLength;
    /// <summary>
    /// roomStageValid and directorStageValid stay true while roomStaging and the validation
    /// director match the remembered bytes.
    /// </summary>
    private bool roomStageValid;
    private int directorLength;
    private bool directorPresent;
    private bool directorStageValid;

    /// <summary>
    /// Capacities 96 and 128 match the limits InspectContextEnvelope enforces for kinds 22 and 23.
    /// </summary>
    private readonly List<ConfirmedEffectEnd> effectEndStaging = new(96);
    private readonly List<ConfirmedEffectEnd> effectEnds = new(96);
    /// <summary>
    /// Each cache pairs a decoded entry with a copy of its payload bytes; they are not readonly
    /// because TryApply swaps each with its staged twin.
    /// </summary>
    private Dictionary<int, (ConfirmedEffectEnd Confirmed, byte[] Bytes)> effectEndCache = new(96);
    private Dictionary<int, (ConfirmedEffectEnd Confirmed, byte[] Bytes)> stagedEffectEndCache = new(96);
    private readonly List<ConfirmedRoomOutcome> roomOutcomes = new(128);
    private readonly List<ConfirmedRoomOutcome> stagedRoomOutcomes = new(128);
    private Dictionary<int, (ConfirmedRoomOutcome Confirmed, byte[] Bytes)> roomOutcomeCache = new(128);
    private Dictionary<int, (ConfirmedRoomOutcome Confirmed, byte[] Bytes)> stagedRoomOutcomeCache = new(128);

    /// <summary>
    /// Each entity kind has a scratch object used only for validation and a dictionary binding ids
    /// to the instances published in the bound world.
    /// </summary>
    private readonly PlayerState entityPlayerScratch = new();
    private readonly Dictionary<int, PlayerState> entityPlayerLive = new();
    private readonly EnemyState entityEnemyScratch = new();
    private readonly Dictionary<int, EnemyState> entityEnemyLive = new();
    private readonly EffectState entityEffectScratch = new();
    private readonly Dictionary<int, EffectState> entityEffectLive = new();
    private readonly HostileState entityHostileScratch = new();
    private readonly Dictionary<int, HostileState> entityHostileLive = new();
    private readonly EnemyDeliveryState entityEnemyDeliveryScratch = new();
    private readonly Dictionary<int, EnemyDeliveryState> entityEnemyDeliveryLive = new();
    private readonly PickupState entityPickupScratch = new();
    private readonly Dictionary<int, PickupState> entityPickupLive = new();
    private readonly HazardState entityHazardScratch = new();
    private readonly Dictionary<int, HazardState> entityHazardLive = new();
    private readonly PendingSplit entityPendingSplitScratch = new();
    private readonly Dictionary<int, PendingSplit> entityPendingSplitLive = new();
    private readonly EffigyState entityEffigyScratch = new();
    private readonly Dictionary<int, EffigyState> entityEffigyLive = new();
    private readonly OrbitState entityOrbitScratch = new();
    private readonly Dictionary<int, OrbitState> entityOrbitLive = new();
    /// <summary>
    /// The warden and boss scratch objects keep the validated frame's values until CommitEntities
    /// compares against them; entityBodyScratch serves EntityBossBody alone.
    /// </summary>
    private readonly WardenState entityWardenScratch = new();
    private readonly BossState entityBossScratch = new();
    private readonly EnemyState entityBodyScratch = new();
    /// <summary>
    /// Bound warden and boss instances, null when the last committed frame had none.
    /// </summary>
    private WardenState? entityWardenLive;
    private BossState? entityBossLive;
    /// <summary>
    /// The world the current bindings belong to; committing to a different destination resets them.
    /// </summary>
    private SimWorld? entityBoundWorld;
    private readonly int[] entityCounts = new int[256];
    private readonly List<int> entityRetired = new();
    /// <summary>
    /// Shared set for per-list uniqueness checks; every user clears it before filling.
    /// </summary>
    private readonly HashSet<int> entityReferenceIds = new();
}
