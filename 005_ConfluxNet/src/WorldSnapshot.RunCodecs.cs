/*
 * Turns the parts of a world snapshot (effects, the run with its room specs and practice state,
 * each party member's kit, and the run's stats) into bytes and back. Each Write helper appends
 * fields to a byte array at a running offset, and the matching Read helper takes them back off a
 * Cursor in exactly the same order, so a field added, moved or removed on one side must change on
 * the other too. Collections of varying size go out as an Int32 count and then their elements,
 * while fixed arrays go out with no count and rely on both sides having the same length. Reading
 * checks as it goes: room specs, the bot mask, the ultimate facet, overflow levels and the whole
 * kit throw on data the game could not have built.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using Conflux.Sim;

namespace Conflux.Net;

public static partial class WorldSnapshot
{
    /// <summary>
    /// The field order here is the wire layout for one effect and must match ReadEffectInto line
    /// for line; enums go out as their Int32 values.
    /// </summary>
    static void WriteEffect(byte[] buffer, ref int offset, EffectState f)
    {
        WriteInt32(buffer, ref offset, f.Id);
        // Enum fields are cast back on read with no range check, so any Int32 written here comes
        // back as that same enum value, defined or not.
        WriteInt32(buffer, ref offset, (int)f.Source);
        WriteInt32(buffer, ref offset, (int)f.Element);
        WriteInt32(buffer, ref offset, (int)f.Body);
        WriteInt32(buffer, ref offset, f.OwnerId);
        WriteInt32(buffer, ref offset, (int)f.Reacted);
        WriteBool(buffer, ref offset, f.HasReacted);
        WriteScalar(buffer, ref offset, f.ReactionB);
        WriteScalar(buffer, ref offset, f.ReactionC);

        WriteVec2(buffer, ref offset, f.Position);
        WriteVec2(buffer, ref offset, f.PreviousPosition);
        WriteVec2(buffer, ref offset, f.Direction);
        WriteVec2(buffer, ref offset, f.LineHalf);

        WriteScalar(buffer, ref offset, f.Speed);
        WriteScalar(buffer, ref offset, f.Radius);
        WriteScalar(buffer, ref offset, f.Length);
        WriteScalar(buffer, ref offset, f.Damage);
        WriteScalar(buffer, ref offset, f.DamageIncreased);
        WriteScalar(buffer, ref offset, f.SplashRadius);
        WriteScalar(buffer, ref offset, f.Knockback);
        WriteVec2(buffer, ref offset, f.Velocity);

        WriteInt32(buffer, ref offset, f.StartTick);
        WriteBool(buffer, ref offset, f.Bounces);
        WriteBool(buffer, ref offset, f.HitsOnce);
        WriteBool(buffer, ref offset, f.Ramps);
        WriteScalar(buffer, ref offset, f.RampRate);
        WriteInt32(buffer, ref offset, f.RampCapTicks);
        WriteInt32(buffer, ref offset, f.TickIntervalTicks);
        WriteInt32(buffer, ref offset, f.NextHitTick);
        WriteInt32(buffer, ref offset, f.EndTick);
        WriteInt32(buffer, ref offset, f.FireTick);
        WriteInt32(buffer, ref offset, f.HitsLeft);
        WriteBool(buffer, ref offset, f.Fired);
        WriteBool(buffer, ref offset, f.Dead);
        WriteBool(buffer, ref offset, f.EndsThisTick);
        WriteInt32(buffer, ref offset, (int)f.EndReason);
        WriteInt32(buffer, ref offset, f.HoldSlot);
        WriteBool(buffer, ref offset, f.HoldsUltimateCooldown);
        WriteInt32(buffer, ref offset, f.CastSlot);

        WriteBool(buffer, ref offset, f.EffigyPulse);
        WriteBool(buffer, ref offset, f.Forked);
        WriteBool(buffer, ref offset, f.FiringLine);
        WriteVec2(buffer, ref offset, f.HomingHeading);
        WriteInt32(buffer, ref offset, f.HomingTargetId);
        WriteInt32(buffer, ref offset, f.FrostImbuerId);
        WriteScalar(buffer, ref offset, f.ImbuedFreezeSeconds);
        WriteScalar(buffer, ref offset, f.BeamSpread);
        WriteInt32(buffer, ref offset, f.CastGroup);
        WriteInt32(buffer, ref offset, f.TrailId);
        WriteInt32(buffer, ref offset, f.ParentEffectId);
        // HitEnemies is a set and goes out sorted, while LabelledPartners is a list and keeps its
        // order, so equal effects give identical bytes whatever order their hash set holds.
        WriteIdSet(buffer, ref offset, f.HitEnemies);
        WriteIdList(buffer, ref offset, f.LabelledPartners);
    }

    /// <summary>
    /// Gives a fresh EffectState and never rejects duplicate hit ids, so repeated ids in HitEnemies
    /// quietly collapse into one.
    /// </summary>
    static EffectState ReadEffect(ref Cursor at)
    {
        var f = new EffectState();
        ReadEffectInto(ref at, f);
        return f;
    }

    /// <summary>
    /// Fills an existing EffectState in place, overwriting every field it reads, so whatever the
    /// object held before does not survive. The rejectDuplicateIds flag affects only the HitEnemies
    /// set.
    /// </summary>
    static void ReadEffectInto(ref Cursor at, EffectState f, bool rejectDuplicateIds = false)
    {
        f.Id = at.Int32();
        f.Source = (AbilityId)at.Int32();
        f.Element = (Element)at.Int32();
        f.Body = (Body)at.Int32();
        f.OwnerId = at.Int32();
        f.Reacted = (ReactedState)at.Int32();
        f.HasReacted = at.Bool();
        f.ReactionB = at.Scalar();
        f.ReactionC = at.Scalar();

        f.Position = at.Vec();
        f.PreviousPosition = at.Vec();
        f.Direction = at.Vec();
        f.LineHalf = at.Vec();

        f.Speed = at.Scalar();
        f.Radius = at.Scalar();
        f.Length = at.Scalar();
        f.Damage = at.Scalar();
        f.DamageIncreased = at.Scalar();
        f.SplashRadius = at.Scalar();
        f.Knockback = at.Scalar();
        f.Velocity = at.Vec();

        f.StartTick = at.Int32();
        f.Bounces = at.Bool();
        f.HitsOnce = at.Bool();
        f.Ramps = at.Bool();
        f.RampRate = at.Scalar();
        f.RampCapTicks = at.Int32();
        f.TickIntervalTicks = at.Int32();
        f.NextHitTick = at.Int32();
        f.EndTick = at.Int32();
        f.FireTick = at.Int32();
        f.HitsLeft = at.Int32();
        f.Fired = at.Bool();
        f.Dead = at.Bool();
        f.EndsThisTick = at.Bool();
        f.EndReason = (EndReason)at.Int32();
        f.HoldSlot = at.Int32();
        f.HoldsUltimateCooldown = at.Bool();
        f.CastSlot = at.Int32();

        f.EffigyPulse = at.Bool();
        f.Forked = at.Bool();
        f.FiringLine = at.Bool();
        f.HomingHeading = at.Vec();
        f.HomingTargetId = at.Int32();
        f.FrostImbuerId = at.Int32();
        f.ImbuedFreezeSeconds = at.Scalar();
        f.BeamSpread = at.Scalar();
        f.CastGroup = at.Int32();
        f.TrailId = at.Int32();
        f.ParentEffectId = at.Int32();
        ReadIdSet(ref at, f.HitEnemies, rejectDuplicateIds);
        ReadIdList(ref at, f.LabelledPartners);
    }

    // A set carries no order, so it goes out sorted; a list's order is its own business and goes out as it stands.
    static void WriteIdSet(byte[] buffer, ref int offset, HashSet<int> ids)
    {
        // The count goes first even when it is zero, which keeps an empty set at exactly four
        // bytes and lets the reader stop there.
        WriteInt32(buffer, ref offset, ids.Count);
        if (ids.Count == 0) return;
        // A rented array can be longer than requested, so only its first Count slots are filled,
        // sorted and written; the finally hands it back even if a write throws.
        var sorted = ArrayPool<int>.Shared.Rent(ids.Count);
        try
        {
            ids.CopyTo(sorted);
            Array.Sort(sorted, 0, ids.Count);
            for (int i = 0; i < ids.Count; i++) WriteInt32(buffer, ref offset, sorted[i]);
        }
        finally { ArrayPool<int>.Shared.Return(sorted); }
    }

    /// <summary>
    /// Clears the target first, so the set ends up holding only what was on the wire.
    /// </summary>
    static void ReadIdSet(ref Cursor at, HashSet<int> into, bool rejectDuplicateIds = false)
    {
        int n = at.Count(Int32Size);
        into.Clear();
        // Add runs for every id; when duplicates are allowed a repeated id is dropped, so the set
        // can end up smaller than n, e.g. ids 3, 3, 5 give a set of two.
        for (int i = 0; i < n; i++) if (!into.Add(at.Int32()) & rejectDuplicateIds) throw new ArgumentException("Duplicate game record id");
    }

    /// <summary>
    /// Unlike the set, a list keeps both duplicates and order, so no sorting and no rented buffer
    /// are needed.
    /// </summary>
    static void WriteIdList(byte[] buffer, ref int offset, List<int> ids)
    {
        WriteInt32(buffer, ref offset, ids.Count);
        for (int i = 0; i < ids.Count; i++) WriteInt32(buffer, ref offset, ids[i]);
    }

    /// <summary>
    /// Replaces the list's contents with the wire's, keeping order and any repeats.
    /// </summary>
    static void ReadIdList(ref Cursor at, List<int> into)
    {
        int n = at.Count(Int32Size);
        into.Clear();
        for (int i = 0; i < n; i++) into.Add(at.Int32());
    }

    /// The run, the room it stands in, and the picks behind them.

    static void WriteRun(byte[] buffer, ref int offset, RunState run)
    {
        // The order down to Generated must match the object initializer in ReadRun, which reads
        // these fields in the same sequence.
        WriteInt32(buffer, ref offset, run.Floor);
        WriteInt32(buffer, ref offset, run.Room);
        WriteInt32(buffer, ref offset, (int)run.Phase);
        WriteBool(buffer, ref offset, run.Over);
        WriteInt32(buffer, ref offset, run.StartTick);
        WriteInt32(buffer, ref offset, run.EndTick);
        WriteInt32(buffer, ref offset, run.PartyGoldCarry);
        WriteInt32(buffer, ref offset, run.MomentumKills);
        WriteInt32(buffer, ref offset, run.MomentumLastKillTick);
        WriteInt32(buffer, ref offset, run.MomentumRecovery);

        WriteBool(buffer, ref offset, run.Generated);
        WriteInt32(buffer, ref offset, run.RunSeed);
        WriteInt32(buffer, ref offset, run.LayoutSeed);
        // The current room spec has no count in front of it because every spec has the same fixed
        // size.
        WriteSpec(buffer, ref offset, run.Current);
        // The offer list and, further down, the player list each go out as a count followed by
        // that many fixed-layout records.
        WriteInt32(buffer, ref offset, run.Offer.Count);
        for (int i = 0; i < run.Offer.Count; i++) WriteSpec(buffer, ref offset, run.Offer[i]);
        WriteInt32(buffer, ref offset, run.VotedDoor);
        WriteInt32(buffer, ref offset, run.BotActors);
        WriteInt32(buffer, ref offset, run.DoorCountdownEndTick);
        WriteBool(buffer, ref offset, run.DoorsLocked);
        WriteInt32(buffer, ref offset, run.BossHealTick);
        WriteInt32(buffer, ref offset, run.RoomXp);
        WriteInt32(buffer, ref offset, run.RoomGold);
        WriteInt32(buffer, ref offset, run.Players.Count);
        for (int i = 0; i < run.Players.Count; i++) WriteRunPlayer(buffer, ref offset, run.Players[i]);
        WriteStats(buffer, ref offset, run.Stats);

        // A one-byte flag marks whether practice state follows; when it is false nothing more is
        // written for this run.
        var practice = run.Practice != null;
        WriteBool(buffer, ref offset, practice);
        if (practice) WritePractice(buffer, ref offset, run.Practice!);
    }

    /// <summary>
    /// Pending spawns and dummy meters each go out as a count and then their records, in the order
    /// the collections enumerate them.
    /// </summary>
    static void WritePractice(byte[] buffer, ref int offset, PracticeState p)
    {
        WriteInt32(buffer, ref offset, p.Pending.Count);
        foreach (var s in p.Pending)
        {
            WriteInt32(buffer, ref offset, (int)s.Kind);
            WriteInt32(buffer, ref offset, (int)s.Modifier);
            WriteVec2(buffer, ref offset, s.Point);
            WriteInt32(buffer, ref offset, s.AppearTick);
        }
        WriteInt32(buffer, ref offset, p.NextPoint);
        WriteInt32(buffer, ref offset, p.PortalCountdownEndTick);
        WriteBool(buffer, ref offset, p.NoCooldowns);
        WriteInt32(buffer, ref offset, p.Floor);
        WriteInt32(buffer, ref offset, p.Dummies.Count);
        foreach (var d in p.Dummies)
        {
            WriteInt32(buffer, ref offset, d.EnemyId);
            WriteInt32(buffer, ref offset, d.LastHitTick);
            WriteInt32(buffer, ref offset, d.SessionStartTick);
            WriteScalar(buffer, ref offset, d.SessionTotal);
            // Buckets and Stamps go out with no length, so the reader fills a new DummyMeter's
            // arrays to their own lengths and both sides must agree on them.
            for (int b = 0; b < d.Buckets.Length; b++) WriteScalar(buffer, ref offset, d.Buckets[b]);
            for (int b = 0; b < d.Stamps.Length; b++) WriteInt32(buffer, ref offset, d.Stamps[b]);
        }
    }

    /// <summary>
    /// Builds a new PracticeState, so anything a previous one held is not carried over.
    /// </summary>
    static PracticeState ReadPractice(ref Cursor at)
    {
        var p = new PracticeState();
        // Counts are read through Cursor.Count with the byte size of one record,
        // PracticeSpawnBytes here and DummyMeterBytes for the meters.
        int n = at.Count(PracticeSpawnBytes);
        for (int i = 0; i < n; i++) p.Pending.Add(new PracticeSpawn
        {
            Kind = (EnemyKind)at.Int32(),
            Modifier = (EnemyModifier)at.Int32(),
            Point = at.Vec(),
            AppearTick = at.Int32()
        });
        p.NextPoint = at.Int32();
        p.PortalCountdownEndTick = at.Int32();
        p.NoCooldowns = at.Bool();
        p.Floor = at.Int32();
        int m = at.Count(DummyMeterBytes);
        for (int i = 0; i < m; i++)
        {
            // The constructor argument is read first and the initializer assignments then run in
            // the order written, which matches WritePractice: EnemyId, LastHitTick,
            // SessionStartTick, SessionTotal.
            var d = new DummyMeter(at.Int32()) { LastHitTick = at.Int32(), SessionStartTick = at.Int32(), SessionTotal = at.Scalar() };
            for (int b = 0; b < d.Buckets.Length; b++) d.Buckets[b] = at.Scalar();
            for (int b = 0; b < d.Stamps.Length; b++) d.Stamps[b] = at.Int32();
            p.Dummies.Add(d);
        }
        return p;
    }

    /// A client does not build the game: it is read from one that did, so built here on no arena and no class, then set.
    static RunState ReadRun(ref Cursor at, RoomPoints? arena)
    {
        // Object initializer assignments run in their textual order, so reordering these lines
        // reorders the reads and misaligns every field after them.
        var run = new RunState(null, SkillTree.Full)
        {
            Floor = at.Int32(),
            Room = at.Int32(),
            Phase = (RoomPhase)at.Int32(),
            Over = at.Bool(),
            StartTick = at.Int32(),
            EndTick = at.Int32(),
            PartyGoldCarry = at.Int32(),
            MomentumKills = at.Int32(),
            MomentumLastKillTick = at.Int32(),
            MomentumRecovery = at.Int32(),
            Generated = at.Bool()
        };
        // A run that was not generated needs its arena from the caller; the check runs right after
        // Generated is read, so a missing arena throws before the rest of the run is consumed.
        if (!run.Generated)
        {
            if (arena == null) throw new InvalidOperationException(
                "this snapshot carries a fixed-arena run, and RunState.Arena is not on the wire: pass the arena this room was built from");
            run.Arena = arena;
        }
        run.RunSeed = at.Int32();
        run.LayoutSeed = at.Int32();
        run.Current = ReadSpec(ref at);
        // The offer count is read with the fixed spec size, and each spec is then checked by
        // ReadSpec as it is read.
        int offer = at.Count(SpecBytes);
        for (int i = 0; i < offer; i++) run.Offer.Add(ReadSpec(ref at));
        run.VotedDoor = at.Int32();
        run.BotActors = at.Int32();
        // The cast to uint turns a negative mask into a large value, so one comparison allows only
        // 0 to 15, the low four bits; for example -1 becomes 0xFFFFFFFF and is refused.
        if ((uint)run.BotActors >= 16u)
            throw new ArgumentException("Invalid bot actor mask");
        run.DoorCountdownEndTick = at.Int32();
        run.DoorsLocked = at.Bool();
        run.BossHealTick = at.Int32();
        run.RoomXp = at.Int32();
        run.RoomGold = at.Int32();
        int n = at.Count(RunPlayerBytes);
        for (int i = 0; i < n; i++) run.Players.Add(ReadRunPlayer(ref at));
        ReadStats(ref at, run.Stats);
        // This flag is the one WriteRun wrote for practice; when it is false Practice keeps
        // whatever the constructor gave it.
        if (at.Bool()) run.Practice = ReadPractice(ref at);

        return run;
    }

    /// A spec's five slots end at the first empty one, so the void is past every filled slot -- a spec with one in the
    /// middle would otherwise read back as a different spec than the one written.
    static void WriteSpec(byte[] buffer, ref int offset, RoomSpec spec)
    {
        // Every spec takes the same number of bytes: one reward Int32 and then five kind and tier
        // pairs, eleven Int32s in all.
        WriteInt32(buffer, ref offset, (int)spec.Reward);
        // All five slots are written whatever the spec holds, so the reader can rely on exactly
        // five pairs following the reward.
        for (int i = 0; i < 5; i++)
        {
            WriteInt32(buffer, ref offset, (int)spec[i].Kind);
            WriteInt32(buffer, ref offset, spec[i].Tier);
        }
    }

    /// A spec data does not define, or one that is not one a spec could say -- a slot past a void, a modifier with no tier,
    /// two modifiers under one name -- is malformed data, not a spec.
    static RoomSpec ReadSpec(ref Cursor at)
    {
        // Slots are checked in order and the filled ones are collected, so the spec is built only
        // from slots that passed every check.
        var reward = (RoomReward)at.Int32();
        var kinds = new RoomModifier[5];
        var tiers = new int[5];
        int count = 0;

        for (int i = 0; i < 5; i++)
        {
            int kind = at.Int32(), tier = at.Int32();
            // The kind is checked as a defined RoomModifier before its tier, so an unknown kind is
            // reported even when its tier is also wrong.
            if (!Enum.IsDefined(typeof(RoomModifier), (RoomModifier)kind))
                throw new ArgumentOutOfRangeException(nameof(at), kind, "a spec slot names no RoomModifier");
            if (tier < 0 || tier > 5)
                throw new ArgumentOutOfRangeException(nameof(at), tier, "a spec slot's tier is 0 to 5");

            var empty = kind == (int)RoomModifier.None;
            // Kind and tier must agree: None with tier 0, or a real modifier with tier 1 to 5; for
            // example (None, 3) or (modifier, 0) throws.
            if (empty != (tier == 0))
                throw new ArgumentOutOfRangeException(nameof(at), tier, "an empty spec slot has tier 0, and a filled one a tier of 1 or more");
            // A filled slot is allowed only while no empty one has come before it, i.e. count
            // still equals i. With slots (A,2),(None,0),(B,1), at i = 2 count is 1, so the read
            // throws.
            if (!empty && count != i)
                throw new ArgumentOutOfRangeException(nameof(at), i, "a spec's filled slots come before its empty ones");
            if (!empty)
            {
                kinds[count] = (RoomModifier)kind;
                tiers[count] = tier;
                count++;
            }
        }

        // Only the filled slots become mods; for (A,2),(B,1) and three empty slots, count is 2 and
        // the spec holds [A tier 2, B tier 1].
        var mods = new RoomMod[count];
        for (int i = 0; i < count; i++) mods[i] = new RoomMod(kinds[i], tiers[i]);
        return new RoomSpec(reward, mods);
    }

    // A member carries its whole kit on the wire, so reading one needs nothing but the bytes.
    static void WriteRunPlayer(byte[] buffer, ref int offset, RunPlayer m)
    {
        // The wire order here must match ReadRunPlayer, which reads Level, UltimateFacet and the
        // spellbook before the kit because the kit checks depend on them.
        WriteInt32(buffer, ref offset, m.PlayerId);
        WriteInt32(buffer, ref offset, (int)m.Class);
        WriteInt32(buffer, ref offset, m.Level);
        WriteInt32(buffer, ref offset, m.UltimateFacet);
        WriteInt32(buffer, ref offset, m.Xp);
        WriteInt32(buffer, ref offset, m.Points);
        WriteInt32(buffer, ref offset, m.Gold);
        WriteInt32(buffer, ref offset, m.HeartsBought);
        WriteBool(buffer, ref offset, m.Rested);
        WriteInt32(buffer, ref offset, (int)m.RestedWith);
        WriteBool(buffer, ref offset, m.ShopVisited);
        WriteInt32(buffer, ref offset, m.Vote);
        WriteInt32(buffer, ref offset, m.FortifyPercent);
        WriteBool(buffer, ref offset, m.Away);

        WriteScalar(buffer, ref offset, m.HeldCharge);
        WriteScalar(buffer, ref offset, m.HeldHealth);
        // HeldSlots always goes out as exactly four entries, with no count in front.
        for (int i = 0; i < 4; i++) WriteInt32(buffer, ref offset, (int)m.HeldSlots[i]);

        WriteInt32(buffer, ref offset, m.Spellbook.Count);
        for (int i = 0; i < m.Spellbook.Count; i++) WriteInt32(buffer, ref offset, (int)m.Spellbook[i]);
        WriteInt32(buffer, ref offset, m.Learned.Count);
        for (int i = 0; i < m.Learned.Count; i++) WriteInt32(buffer, ref offset, m.Learned[i]);

        WriteInt32(buffer, ref offset, m.RelicOffers.Count);
        for (int i = 0; i < m.RelicOffers.Count; i++) WriteInt32(buffer, ref offset, (int)m.RelicOffers[i]);
        WriteInt32(buffer, ref offset, m.OfferedRelics.Count);
        for (int i = 0; i < m.OfferedRelics.Count; i++) WriteInt32(buffer, ref offset, (int)m.OfferedRelics[i]);
        // Equipped, Tiers and, below, RingEnteredTick go out with no count, so the reader fills a
        // new RunPlayer's arrays to their own lengths.
        for (int i = 0; i < m.Equipped.Length; i++) WriteInt32(buffer, ref offset, (int)m.Equipped[i]);
        for (int i = 0; i < m.Tiers.Length; i++) WriteInt32(buffer, ref offset, m.Tiers[i]);

        WriteInt32(buffer, ref offset, m.BasicCasts);
        WriteInt32(buffer, ref offset, m.FireballsCast);
        WriteInt32(buffer, ref offset, m.Rerolls);
        WriteInt32(buffer, ref offset, m.LastBreathLeft);
        WriteInt32(buffer, ref offset, m.WardRefillTick);
        WriteInt32(buffer, ref offset, m.ReviverId);
        WriteInt32(buffer, ref offset, m.ReviveTicks);
        for (int i = 0; i < m.RingEnteredTick.Length; i++) WriteInt32(buffer, ref offset, m.RingEnteredTick[i]);
        WriteInt32(buffer, ref offset, m.ImmuneEndTick);

        // The kit comes last, so ReadKit's checks run on a player whose other fields have already
        // been read.
        WriteKit(buffer, ref offset, m);
    }

    /// <summary>
    /// Facets and FacetTiers are fixed arrays with no count; the hand goes out as one packed word
    /// from HandKey and then four Int32s per card.
    /// </summary>
    static void WriteKit(byte[] buffer, ref int offset, RunPlayer m)
    {
        for (int i = 0; i < m.Facets.Length; i++) WriteInt32(buffer, ref offset, (int)m.Facets[i]);
        for (int i = 0; i < m.FacetTiers.Length; i++) WriteInt32(buffer, ref offset, m.FacetTiers[i]);
        WriteInt32(buffer, ref offset, m.PendingCards);
        // ReadKit splits this word: the low bit is the rerolled flag and the rest is the hand
        // level, e.g. 7 reads back as level 6, rerolled.
        WriteInt32(buffer, ref offset, m.HandKey());
        for (int i = 0; i < m.Hand.Length; i++)
        {
            var c = m.Hand[i];
            WriteInt32(buffer, ref offset, (int)c.Kind);
            WriteInt32(buffer, ref offset, (int)c.Ability);
            WriteInt32(buffer, ref offset, (int)c.Facet);
            WriteInt32(buffer, ref offset, c.Tier);
        }
        WriteInt32(buffer, ref offset, (int)m.Ultimate);
        WriteInt32(buffer, ref offset, m.MightStacks);
        WriteInt32(buffer, ref offset, m.UltimateRewards);
        WriteInt32(buffer, ref offset, m.PracticeUltimateFacetTier);
        WriteInt32(buffer, ref offset, m.OverflowLevels.Count);
        for (int i = 0; i < m.OverflowLevels.Count; i++) WriteInt32(buffer, ref offset, m.OverflowLevels[i]);
    }

    /// One hero's kit, off the wire. Returns whether a facet, a facet tier or the might stacks changed.
    static bool ReadKit(ref Cursor at, RunPlayer m)
    {
        // Each facet, facet tier and the might stacks are compared with what m held before the
        // read, so the result says whether those parts changed. ReadRunPlayer reads into a new
        // player and discards it.
        bool kitChanged = false;
        for (int i = 0; i < m.Facets.Length; i++)
        {
            var facet = (FacetId)at.Int32();
            kitChanged |= facet != m.Facets[i];
            m.Facets[i] = facet;
        }
        for (int i = 0; i < m.FacetTiers.Length; i++)
        {
            int tier = at.Int32();
            kitChanged |= tier != m.FacetTiers[i];
            m.FacetTiers[i] = tier;
        }
        m.PendingCards = at.Int32();
        // Masking with ~1 clears the low bit, so HandLevel always comes back even; 6 gives level 6
        // not rerolled, and 7 gives level 6 rerolled.
        int handWord = at.Int32();
        m.HandLevel = handWord & ~1;
        m.HandRerolled = (handWord & 1) != 0;
        for (int i = 0; i < m.Hand.Length; i++)
            m.Hand[i] = new Card((CardKind)at.Int32(), (AbilityId)at.Int32(), (FacetId)at.Int32(), at.Int32());
        m.Ultimate = (AbilityId)at.Int32();
        int stacks = at.Int32();
        kitChanged |= stacks != m.MightStacks;
        m.MightStacks = stacks;
        m.UltimateRewards = at.Int32();
        m.PracticeUltimateFacetTier = at.Int32();
        // The overflow count is checked against Level before the list is cleared; m.Level must
        // already hold the player's level, which ReadRunPlayer sets before calling here.
        int overflow = at.Count(Int32Size);
        // There are at most Level / 2 even levels from 2 up to Level; for Level 7 that is 3,
        // namely 2, 4 and 6.
        if (overflow > m.Level / 2) throw new ArgumentException("More overflow levels than even levels");
        m.OverflowLevels.Clear();
        for (int i = 0; i < overflow; i++)
        {
            int level = at.Int32();
            // Each overflow level must be even, between 2 and Level, and larger than the one
            // before it; for Level 7, [2, 6] is accepted, while [4, 4] or [3] throws.
            if (level < 2 || level > m.Level || level % 2 != 0 || i > 0 && level <= m.OverflowLevels[i - 1])
                throw new ArgumentException("Invalid overflow level");
            m.OverflowLevels.Add(level);
        }
        // Any throw from here or from the checks above leaves m partly overwritten with values
        // from the wire.
        RequireKit(m);
        return kitChanged;
    }

    /// A kit restores only if it is one the game could have built, so a malformed snapshot reports itself rather than
    /// restoring a kit that cannot exist.
    static void RequireKit(RunPlayer m)
    {
        // Each drafted active must be draftable, and IndexOf finding an earlier index means the
        // same active appears twice.
        if (m.Spellbook.Count > 3) throw new ArgumentException("More than three drafted actives");
        for (int i = 0; i < m.Spellbook.Count; i++)
        {
            if (!Draftable(m.Spellbook[i])) throw new ArgumentException("A drafted active that is not draftable");
            if (m.Spellbook.IndexOf(m.Spellbook[i]) != i) throw new ArgumentException("A repeated drafted active");
        }
        // Each of the four ability slots has two facet picks stored at slot * 2 + pick, so slot 2,
        // pick 1 is index 5; every pick must belong to the ability Kits.AbilityAt gives for that
        // slot.
        for (int slot = 0; slot < 4; slot++)
        {
            var ability = Kits.AbilityAt(m, slot);
            for (int pick = 0; pick < 2; pick++)
            {
                int at = slot * 2 + pick;
                var facet = m.Facets[at];
                int tier = m.FacetTiers[at];
                if (facet == FacetId.None)
                {
                    if (tier != 0) throw new ArgumentException("A tier on an empty facet");
                    continue;
                }
                // Facet membership is checked before FacetCatalog.Get is called, so an unknown
                // facet value is reported as a facet of another ability.
                if (!GameEnum<FacetId>.Values.Contains(facet) || FacetCatalog.Get(facet).Ability != ability)
                    throw new ArgumentException("A facet of another ability");
                if (tier < 1 || tier > 3) throw new ArgumentException("A facet tier outside 1-3");
                // Only picks earlier in the same slot are compared, so the same facet cannot fill
                // both picks of one slot.
                for (int other = 0; other < pick; other++)
                    if (m.Facets[slot * 2 + other] == facet) throw new ArgumentException("A repeated facet");
            }
        }
        // A practice ultimate facet tier of 1 to 3 needs an ultimate facet chosen; 0 is always
        // accepted.
        if (m.PracticeUltimateFacetTier < 0 || m.PracticeUltimateFacetTier > 3
            || m.PracticeUltimateFacetTier != 0 && m.UltimateFacet == 0)
            throw new ArgumentException("Invalid Practice ultimate facet tier");
        if (m.UltimateRewards < 0 || m.UltimateRewards > 2)
            throw new ArgumentException("An ultimate rank outside 0-2");
        if (m.UltimateFacet != 0 && m.Ultimate == AbilityId.None) throw new ArgumentException("An ultimate facet without an ultimate");
        if (m.PendingCards < 0 || m.HandLevel < 0 || m.MightStacks < 0) throw new ArgumentException("Invalid kit counters");
        if (m.HandRerolled && m.HandLevel == 0) throw new ArgumentException("A reroll without a hand");
        // A hand and pending cards come together: HandLevel is nonzero exactly when PendingCards
        // is above zero, and a nonzero hand must be for the level Kits.NextCardLevel gives.
        if ((m.HandLevel != 0) != (m.PendingCards > 0)) throw new ArgumentException("A hand without a pending card, or a pending card without a hand");
        if (m.HandLevel != 0 && m.HandLevel != Kits.NextCardLevel(m)) throw new ArgumentException("A hand for another level");
        for (int i = 0; i < m.Hand.Length; i++)
        {
            var card = m.Hand[i];
            if (!GameEnum<CardKind>.Values.Contains(card.Kind)) throw new ArgumentException("Unknown card kind");
            if (m.HandLevel == 0 && card.Kind != CardKind.None) throw new ArgumentException("A card without a hand");
            if (!GameEnum<FacetId>.Values.Contains(card.Facet)) throw new ArgumentException("A card of an unknown facet");
            // Cards fall into three shapes: a new ability (draftable, no facet, tier 0), a facet
            // card (a facet of its ability, tier 1 to 3), or any other kind with no ability and no
            // facet, where a tier other than 0 is allowed only for Gold, and then it must not be
            // negative.
            bool facetCard = card.Kind == CardKind.NewFacet || card.Kind == CardKind.TierUp;
            if (card.Kind == CardKind.NewAbility)
            {
                if (!Draftable(card.Ability) || card.Facet != FacetId.None || card.Tier != 0)
                    throw new ArgumentException("A new-ability card that is not a draftable active");
            }
            else if (facetCard)
            {
                if (card.Facet == FacetId.None || FacetCatalog.Get(card.Facet).Ability != card.Ability
                    || card.Tier < 1 || card.Tier > 3)
                    throw new ArgumentException("A facet card that is not a facet of its ability at tier 1-3");
            }
            else if (card.Ability != AbilityId.None || card.Facet != FacetId.None || card.Tier < 0
                     || card.Kind != CardKind.Gold && card.Tier != 0)
                throw new ArgumentException("A fallback card with an ability, a facet, or a tier other than a Gold amount");
        }
        // Besides None, only three abilities are accepted as an ultimate.
        if (m.Ultimate != AbilityId.None && m.Ultimate != AbilityId.Inferno && m.Ultimate != AbilityId.Whiteout
            && m.Ultimate != AbilityId.Tempest)
            throw new ArgumentException("Invalid ultimate");
    }

    /// <summary>
    /// Walks FacetCatalog.Draftable one entry at a time and stops at the first match.
    /// </summary>
    static bool Draftable(AbilityId ability)
    {
        foreach (var id in FacetCatalog.Draftable)
            if (id == ability) return true;
        return false;
    }

    /// <summary>
    /// Builds a new player, so its lists start as the constructor leaves them and the counted reads
    /// below add to them.
    /// </summary>
    static RunPlayer ReadRunPlayer(ref Cursor at)
    {
        var m = new RunPlayer();
        m.PlayerId = at.Int32();
        m.Class = (ClassId)at.Int32();
        m.Level = at.Int32();
        m.UltimateFacet = at.Int32();
        // The ultimate facet is checked here, right after it is read, because RequireKit later
        // relies on it being 0, 1 or 2.
        if (m.UltimateFacet < 0 || m.UltimateFacet > 2)
            throw new ArgumentException("Invalid ultimate facet");
        m.Xp = at.Int32();
        m.Points = at.Int32();
        m.Gold = at.Int32();
        m.HeartsBought = at.Int32();
        m.Rested = at.Bool();
        m.RestedWith = (RestChoice)at.Int32();
        m.ShopVisited = at.Bool();
        m.Vote = at.Int32();
        m.FortifyPercent = at.Int32();
        m.Away = at.Bool();

        m.HeldCharge = at.Scalar();
        m.HeldHealth = at.Scalar();
        for (int i = 0; i < 4; i++) m.HeldSlots[i] = (AbilityId)at.Int32();

        int spells = at.Count(Int32Size);
        for (int i = 0; i < spells; i++) m.Spellbook.Add((AbilityId)at.Int32());
        int picks = at.Count(Int32Size);
        for (int i = 0; i < picks; i++) m.Learned.Add(at.Int32());
        int relicOffers = at.Count(Int32Size);
        for (int i = 0; i < relicOffers; i++) m.RelicOffers.Add((RelicId)at.Int32());
        int offered = at.Count(Int32Size);
        for (int i = 0; i < offered; i++) m.OfferedRelics.Add((RelicId)at.Int32());
        for (int i = 0; i < m.Equipped.Length; i++) m.Equipped[i] = (RelicId)at.Int32();
        for (int i = 0; i < m.Tiers.Length; i++) m.Tiers[i] = at.Int32();

        m.BasicCasts = at.Int32();
        m.FireballsCast = at.Int32();
        m.Rerolls = at.Int32();
        m.LastBreathLeft = at.Int32();
        m.WardRefillTick = at.Int32();
        m.ReviverId = at.Int32();
        m.ReviveTicks = at.Int32();
        for (int i = 0; i < m.RingEnteredTick.Length; i++) m.RingEnteredTick[i] = at.Int32();
        m.ImmuneEndTick = at.Int32();

        // The kit is read last and its checks run against the level, spellbook and ultimate facet
        // read above; its changed flag has no use for a new player.
        ReadKit(ref at, m);
        return m;
    }

    /// What the run's scoreboard totals to.
    static void WriteStats(byte[] buffer, ref int offset, RunStats s)
    {
        // Kills and Reactions go out with their lengths, so ReadStats receives the sizes along
        // with the totals.
        WriteInt32(buffer, ref offset, s.Kills.Length);
        for (int i = 0; i < s.Kills.Length; i++) WriteInt32(buffer, ref offset, s.Kills[i]);
        WriteInt32(buffer, ref offset, s.ElitesKilled);
        WriteScalar(buffer, ref offset, s.DamageDealt);
        WriteInt32(buffer, ref offset, s.Reactions.Length);
        for (int i = 0; i < s.Reactions.Length; i++) WriteInt32(buffer, ref offset, s.Reactions[i]);
        WriteInt32(buffer, ref offset, s.GoldEarned);
    }
}
