namespace Conflux.Sim
{
    /// <summary>
    /// The practice room's powers: apply one accepted action for a
    /// member — free learning (learn/unlearn), a disposable class trial, dummy
    /// tools, one session flag (instant cooldown recharge), and live encounter
    /// tools (the sandbox setting is run-scoped).
    /// </summary>
    internal static class PracticeActions
    {
        /// <summary>A kind only the practice room accepts — refused when the
        /// outcome wasn't minted there (a grafted outcome).</summary>
        internal static bool PracticeOnly(ActionKind kind)
        {
            // Every kind listed here is refused outside the practice room, so a new sandbox-only
            // action must be added here as well or it becomes usable in a normal run.
            return kind == ActionKind.Unlearn || kind == ActionKind.SwapClass || kind == ActionKind.ToggleCooldowns
                || kind == ActionKind.SpawnEnemies || kind == ActionKind.ClearEnemies
                || kind == ActionKind.SetItem || kind == ActionKind.SpawnWarden || kind == ActionKind.SetPracticeFloor
                || kind == ActionKind.SetKit;
        }

        /// <summary>Kit authoring: the packed value names a facet and a slot.
        /// Without a facet it adds (slot 1) or removes (slot 0) a draftable
        /// spellbook ability; with one it removes (slot 0) or adds (slot 1) a
        /// facet of a learned ability, which holds at most two.</summary>
        internal static RefuseReason? SetKitRefusal(RunPlayer member, PlayerAction action)
        {
            if (action.Value < 0) return RefuseReason.BadAction;
            // The packed value carries the facet in value / 4 and the slot in value % 4; for
            // example 9 names facet 2, slot 1. Negative values are refused first because C#
            // division and remainder would keep the sign.
            FacetId facet = (FacetId)(action.Value / 4);
            int slot = action.Value % 4;
            AbilityId ability = action.Ability;
            if (facet == FacetId.None)
            {
                bool draftable = false;
                // A linear scan with |= keeps going after a match; the result only says whether
                // the ability appears anywhere in the draftable list.
                foreach (AbilityId a in FacetCatalog.Draftable) draftable |= a == ability;
                // Without a facet only slots 0 (remove) and 1 (add) mean anything, so slots 2 and
                // 3 are refused.
                if (!draftable || slot > 1) return RefuseReason.BadAction;
                bool owned = member.Spellbook.Contains(ability);
                if (slot == 0) return owned ? null : RefuseReason.NotLearned;
                if (owned) return RefuseReason.AlreadyLearned;
                // The spellbook holds at most three draftable abilities; adding a fourth is
                // refused as SlotOccupied.
                return member.Spellbook.Count < 3 ? null : RefuseReason.SlotOccupied;
            }
            // The facet must be a defined enum value before the catalog lookup, and it must belong
            // to the named ability, so a facet cannot be grafted onto a different ability.
            if (!System.Enum.IsDefined(typeof(FacetId), facet)
                || FacetCatalog.Get(facet).Ability != ability)
                return RefuseReason.BadAction;
            int position = Kits.Position(member, ability);
            if (position < 0) return RefuseReason.NotLearned;
            bool has = Kits.Tier(member, ability, facet) > 0;
            if (slot == 0) return has ? null : RefuseReason.NotLearned;
            // Adding a facet the ability already has is accepted as a no-op rather than refused.
            if (has) return null;
            int taken = 0;
            // Each learned ability owns two consecutive facet entries, starting at position * 2.
            for (int n = 0; n < 2; n++)
                if (member.Facets[position * 2 + n] != FacetId.None) taken++;
            return taken < 2 ? null : RefuseReason.SlotOccupied;
        }

        /// <summary>The live-encounter tools' packed request must name a real
        /// relic (BadAction otherwise).</summary>
        internal static RefuseReason? SetItemRefusal(int value)
        {
            // Only the relic part (value / 4) is checked here; the tool part (value % 4) is always
            // within 0 to 3 once the value is non-negative.
            if (value < 0 || !RelicCatalog.TryGet((RelicId)(value / 4), out _))
                return RefuseReason.BadAction;
            return null;
        }

        /// <summary>Apply one practice tool to the sandbox run
        /// (<see cref="SetItemRefusal"/> already vetted).</summary>
        internal static void SetItem(SimWorld world, RunPlayer member, PlayerState player, int value)
        {
            // Decodes with the same layout SetItemRefusal vetted, so the two must change together.
            RelicId relic = (RelicId)(value / 4);
            int tool = value % 4;
            RelicRules.Set(world, member, relic, tool, true);
            world.Emit(new SimEvent(SimEventType.ItemSet, player.Id, player.Position, tool, (SimScalar)(int)relic));
        }

        /// <summary>Victory Chase spawns a real boss actor; the one-warden cap has
        /// no practice bypass.</summary>
        internal static RefuseReason? SpawnWardenRefusal(SimWorld world, int floor)
        {
            // Only floors 1 to 6 are accepted.
            if (floor is < 1 or > 6) return RefuseReason.BadAction;
            // Only one warden may exist at a time; a second request is refused with EnemyCap, even
            // in practice.
            if (world.Warden == null) return null;
            return RefuseReason.EnemyCap;
        }

        internal static void SpawnWarden(SimWorld world, RunState run, int floor)
        {
            WardenSystem.Begin(world, floor, PracticeArena.RingCentre(run.Layout));
        }

        internal static RefuseReason? SpawnRefusal(SimWorld world, int packed)
        {
            PlayerAction.UnpackSpawn(packed, out EnemyKind kind, out EnemyModifier mod, out int count);
            if (!System.Enum.IsDefined(typeof(EnemyKind), kind) || !PracticeRules.Spawnable(kind))
                return RefuseReason.BadAction;
            if (!System.Enum.IsDefined(typeof(EnemyModifier), mod)) return RefuseReason.BadAction;
            // Only batches of 1, 3 or 5 are accepted.
            if (count is not (1 or 3 or 5)) return RefuseReason.BadAction;
            return null;
        }

        /// <summary>The trial floor (tools' enemy-power source) — takes effect
        /// from the next spawn (<see cref="Spawn"/>); setting the same floor
        /// again is an accepted no-op.</summary>
        internal static void SetFloor(SimWorld world, RunState run, int floor)
        {
            run.Practice.Floor = floor;
            // The enemy scale changes here at once, but enemies that are already spawned keep
            // their power; only later spawns use the new floor.
            world.EnemyScale = RunState.FloorMultiplier(floor);
        }

        /// <summary>Queue `count` clones of the chosen type, modifier, and
        /// practice floor. Each appears after the shared warning beat,
        /// with its own warning event for the client bill, and at a
        /// point away from the players — found by scanning the fixed schedule, so
        /// the same input yields the same points.</summary>
        internal static void Spawn(SimWorld world, RunState run, int packed)
        {
            PlayerAction.UnpackSpawn(packed, out EnemyKind kind, out EnemyModifier mod, out int count);
            PracticeState practice = run.Practice;
            // Every clone in one batch shares the same appear tick, which is taken once before the
            // loop.
            int appear = world.Tick + Tuning.Ticks(Tuning.SpawnWarningSeconds);
            for (int i = 0; i < count; i++)
            {
                // Each call advances the schedule cursor, so clones in one batch land on
                // successive points.
                Vec2 point = NextPoint(world, run, practice);
                world.Emit(new SimEvent(SimEventType.SpawnWarning, 0, point,
                    (int)kind, (SimScalar)(int)mod));
                practice.Pending.Add(new PracticeSpawn
                {
                    Kind = kind, Modifier = mod, Point = point, AppearTick = appear
                });
            }
        }

        /// <summary>Free floor first; failing that, the schedule point with the
        /// greatest minimum distance. Ties take the schedule order, so both
        /// agreement-fold machines derive the identical point.</summary>
        private static Vec2 NextPoint(SimWorld world, RunState run, PracticeState practice)
        {
            System.Collections.Generic.IReadOnlyList<Vec2> point =
                PracticeArena.EnemySpawns(run.Layout);
            int count = point.Count;
            // With no enemy spawn points in the layout, the player spawn is used instead, and the
            // cursor stays unchanged.
            if (count == 0) return run.Arena.PlayerSpawn;
            int start = practice.NextPoint % count;
            // Starts below any real distance, so the first point scanned always becomes the
            // fallback.
            SimScalar best = -SimScalar.One;
            int bestIndex = start;
            for (int step = 0; step < count; step++)
            {
                // The scan begins at the cursor and wraps around, so the search order depends only
                // on the stored cursor and the layout.
                int index = (practice.NextPoint + step) % count;
                // With no living players, nearest stays at MaxValue and the first point scanned
                // counts as free.
                SimScalar nearest = SimScalar.MaxValue;
                foreach (PlayerState player in world.Players)
                {
                    if (!player.Alive) continue;
                    nearest = SimMath.Min(nearest, Vec2.Distance(player.Position, point[index]));
                }
                if (nearest >= Tuning.SpawnMinPlayerDistance)
                {
                    practice.NextPoint = (index + 1) % count;
                    return point[index];
                }
                // The strict > keeps the earliest point in scan order when distances tie.
                if (nearest > best)
                {
                    best = nearest;
                    bestIndex = index;
                }
            }
            // The cursor moves past the chosen point so the next spawn starts its search further
            // along the schedule.
            practice.NextPoint = (bestIndex + 1) % count;
            return point[bestIndex];
        }

        /// <summary>Remove the practice enemies (dummies survive) and status
        /// hostiles; record the tool use; stale events of any kind — parried
        /// slash deliveries too — do nothing afterward.</summary>
        internal static void Clear(SimWorld world, RunState run, PlayerState player)
        {
            // Cleared first so that stale burst records cannot act on the removed enemies.
            world.RecentBursts.Clear();
            int kept = 0;
            for (int i = 0; i < world.Enemies.Count; i++)
            {
                EnemyState enemy = world.Enemies[i];
                // Compacts the list in place, keeping only the dummies in their order; every other
                // enemy gets a death event.
                if (enemy.Kind == EnemyKind.Dummy) world.Enemies[kept++] = enemy;
                else world.Emit(new SimEvent(SimEventType.EnemyDied, enemy.Id, enemy.Position));
            }
            world.Enemies.RemoveRange(kept, world.Enemies.Count - kept);
            foreach (HostileState hostile in world.Hostiles)
                world.Emit(new SimEvent(SimEventType.HostileEnded, hostile.Id, hostile.Position));
            world.Hostiles.Clear();
            // Dropping queued enemy deliveries keeps already-launched attacks from landing after
            // the clear.
            world.EnemyDeliveries.Clear();
            if (world.Warden != null) WardenSystem.End(world);
            // Queued spawns that have not yet appeared are cancelled too, and their warnings are
            // not withdrawn.
            run.Practice.Pending.Clear();
            world.PendingSplits.Clear();     // queued boss children vanish
            world.Emit(new SimEvent(SimEventType.EnemiesCleared, player.Id, player.Position));
        }

        internal static RefuseReason? UnlearnRefusal(SimWorld world, RunState run, RunPlayer member, PlayerState player, int id)
        {
            SkillNode node = run.Tree.Get(id);
            if (node == null) return RefuseReason.UnknownNode;
            if (!member.Learned.Contains(id)) return RefuseReason.NotLearned;
            int start = run.Tree.StartFor(member.Class);
            // The class start node can never be unlearned.
            if (id == start) return RefuseReason.StartNode;
            // Refused when removing the node would cut off learned nodes from the start node.
            if (!PracticeRules.StaysConnected(run.Tree, member.Learned, id, start))
                return RefuseReason.WouldDisconnect;
            return null;
        }

        internal static void Unlearn(SimWorld world, RunState run, RunPlayer member, PlayerState player, int id)
        {
            SkillNode node = run.Tree.Get(id);
            member.Learned.Remove(id);
            // Points reset to 1 rather than being refunded by node cost.
            member.Points = 1;
            Builds.Refresh(world, member);
            world.Emit(new SimEvent(SimEventType.NodeUnlearned, player.Id, player.Position, id,
                default, Element.None, ReactedState.None, node.Ability));
        }

        /// <summary>The practice class switch: DISPOSABLE — the old
        /// base tree, facets, spellbook and element progress vanish.</summary>
        internal static void SwapClass(SimWorld world, RunState run, RunPlayer member, PlayerState player, ClassId cls)
        {
            // Captured before the class changes so the event can carry both the old and the new
            // class.
            int classId = (int)member.Class;
            CastingSystem.EndChannel(world, player, false);
            // The ultimate is staged from the new class before member.Class is overwritten.
            UltimateRules.Stage(world, member, ClassCatalog.Get(cls).Ultimate, 0, 1);
            member.Class = cls;
            member.Learned.Clear();
            member.Learned.Add(run.Tree.StartFor(cls));
            member.Spellbook.Clear();
            // Entries 0 and 1 are kept because they start at 2; every later facet and its tier is
            // wiped.
            for (int i = 2; i < member.Facets.Length; i++)
            {
                member.Facets[i] = FacetId.None;
                member.FacetTiers[i] = 0;
            }
            member.FireballsCast = 0;
            member.Points = 1;
            Builds.Refresh(world, member);
            RunActions.Put(world, player, 0, ClassCatalog.Get(cls).Basic);
            // Slot 0 gets the new class's basic ability, and slots 1 to 3 are emptied.
            for (int s = 1; s < 4; s++) RunActions.Put(world, player, s, AbilityId.None);
            world.Emit(new SimEvent(SimEventType.ClassSwapped, player.Id, player.Position, classId, (SimScalar)(int)cls));
        }

        /// <summary>heavy playtest fix: the toggle is ONE run-scoped setting, so
        /// the ACCEPTED event carries the state applied (a = 1 on, 0 off),
        /// not the requester's intent.</summary>
        internal static void ToggleCooldowns(SimWorld world, RunPlayer member, PlayerState player)
        {
            PracticeState practice = world.Run.Practice;
            // The toggle flips shared run state, so two requests on the same tick cancel each
            // other out; the event reports the resulting state.
            practice.NoCooldowns = !practice.NoCooldowns;
            if (practice.NoCooldowns)
            {
                // Crossing ON recharges immediately (the
                // recharge clock never accrues for the session).
                for (int i = 0; i < world.Players.Count; i++)
                {
                    PlayerState each = world.Players[i];
                    each.DashCharges = Builds.MaxDashCharges(Builds.SheetFor(world, each.Id));
                    each.DashRechargeTicks = 0;
                    // Only slots 1 to 3 are made ready; slot 0 is left untouched.
                    for (int s = 1; s < 4; s++) each.CooldownReadyTick[s] = world.Tick;
                }
            }
            // Event A names the AFFECTED player, as every
            // other practice event does; the state applied rides the discriminator.
            world.Emit(new SimEvent(SimEventType.CooldownsToggled, player.Id, player.Position,
                practice.NoCooldowns ? 1 : 0));
        }
    }
}
