using System;
using System.Collections.Generic;
using System.Globalization;
using Conflux.Game;
using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>
    /// The first-person ability row: four kit slots in index order, each with
    /// its ultimate facet slots, and the dash token after them.
    /// </summary>
    public sealed class HudAbilities : VisualElement
    {
        public SlotElement[] Slots { get; } = new SlotElement[4];
        public SlotElement Dash { get; }

        public HudAbilities()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("hud-abilities");
            for (int i = 0; i < Slots.Length; i++)
            {
                Slots[i] = new SlotElement(KeyNames.Slot(i));
                Add(Slots[i]);
            }

            Dash = new SlotElement(KeyNames.Dash);
            Dash.AddToClassList("hud-dash");
            Dash.SetElement(Element.None);
            Add(Dash);
        }

        /// <summary>
        /// ``renderTick`` is the fractional tick the screen renders at; the
        /// sweeps keep interpolating between fixed ticks through a frame.
        /// </summary>
        public void Show(SimWorld world, PlayerState player, AbilityIcons icons, Sprite dashIcon, bool blocked, float? renderTick = null)
        {
            RunPlayer member = world.Run?.For(player.Id);
            for (int i = 0; i < Slots.Length; i++)
            {
                SlotElement element = Slots[i];
                AbilityId ability = player.Slots[i];
                // An empty slot takes Plasma, so it never asks the catalog for AbilityId.None.
                Element ofElement = ability == AbilityId.None ? Element.None : Kits.ElementOf(world, player, AbilityCatalog.Get(ability));
                ShowKit(element, member, ability, ofElement, icons);
                element.SetKey(KeyNames.Slot(i));

                // While a channel runs, every other slot is fed as blocked. Only the channelling
                // slot stays usable.
                bool lockedOut = player.ChannelEffectId != 0 && player.ChannelSlot != i;
                SlotInput input = HudModel.Input(world, player, i, blocked || lockedOut, renderTick);
                SlotLook otherLook = SlotStates.Pick(in input);
                element.Apply(in otherLook);
            }

            Dash.SetIcon(dashIcon);
            Dash.SetKey(KeyNames.Dash);
            HudModel.DashView view = HudModel.Dash(world, player, renderTick);
            SlotInput readoutLook = HudModel.DashInput(view, (float)Builds.DashRechargeSeconds(world, player.Id), blocked);
            SlotLook dashLook = SlotStates.Pick(in readoutLook);
            Dash.Apply(in dashLook);
        }

        internal static void ShowKit(SlotElement slot, RunPlayer member, AbilityId ability, Element element, AbilityIcons icons)
        {
            slot.SetElement(element);
            slot.SetIcon(ability == AbilityId.None
                ? null
                : icons?.For(AbilityIcons.Art(ability, element), 0));
            // position is -1 when there is no member or no ability. Both facet lookups below then
            // read None with tier 0, and Facets is never indexed.
            int position = member == null || ability == AbilityId.None ? -1 : Kits.Position(member, ability);
            for (int facet = 0; facet < 2; facet++)
            {
                // Facets holds two entries per kit position. Position 2, facet 1 reads index 5.
                FacetId chosen = position < 0 ? FacetId.None : member.Facets[(position * 2) + facet];
                slot.SetFacet(facet, chosen, FacetTier(member, position, facet), icons);
            }
        }

        /// <summary>The magnitude tier a chosen facet showed at, 0 when none.</summary>
        public static int FacetTier(RunPlayer member, int position, int facet)
        {
            if (position < 0)
            {
                return 0;
            }
            int slot = (position * 2) + facet;
            // A tier counts only where a facet is chosen. A stale tier on an empty facet shows as
            // 0.
            return member.Facets[slot] == FacetId.None ? 0 : member.FacetTiers[slot];
        }
    }

    /// <summary>
    /// What the first-person ability readout shows for one kit slot: the
    /// ability (None reads as empty), its element, the slot's hotkey, the
    /// cooldown-sweep fraction (0 ready, 1 just used), the seconds left on
    /// the cooldown, whether its channel is running, whether it is held on
    /// this frame, and whether a recast is available.
    /// </summary>
    public readonly struct SlotView
    {
        public readonly AbilityId Ability;
        public readonly Element Element;
        public readonly string Hotkey;
        public readonly float CooldownFraction;
        public readonly float SecondsLeft;
        public readonly bool Channelling;
        public readonly bool Active;
        public readonly bool RecastAvailable;

        public SlotView(AbilityId ability, Element element, string hotkey, float cooldownFraction, float secondsLeft, bool channelling, bool active = false, bool recastAvailable = false)
        {
            Ability = ability;
            Element = element;
            Hotkey = hotkey;
            CooldownFraction = cooldownFraction;
            SecondsLeft = secondsLeft;
            Channelling = channelling;
            Active = active;
            RecastAvailable = recastAvailable;
        }

        public bool Ready => Ability != AbilityId.None && CooldownFraction <= 0f;
    }

    /// <summary>
    /// The first-person HUD's view model. A slot reads
    /// ``cooldownReadyTick - tick`` over the ability's full cooldown off
    /// ``SimWorld.Tick``.
    /// </summary>
    public static class HudModel
    {
        /// <summary>The text shown while the cooldown readout is switched off.</summary>
        public const string CooldownsOffText = "Cooldowns: off";

        /// <summary>How long the points badge takes to grow in and settle.</summary>
        public const float BadgePulseSeconds = 0.4f;

        /// <summary>The badge's peak size, a fraction over full size.</summary>
        public const float BadgePulseScale = 1.15f;

        /// <summary>The level badge's reveal hint.</summary>
        public const string LevelUpBadge = "Level up · Tab";

        /// <summary>The ultimate badge's reveal hint.</summary>
        public const string UltimateBadge = "Ultimate · Tab";

        /// <summary>The facet badge's reveal hint.</summary>
        public const string UltimateFacetBadge = "Ultimate facet · Tab";

        /// <summary>The empty ultimate token's tip before the pick is owed.</summary>
        public const string EmptyUltimateText = "Ultimate · Choose one at the kit bench.";

        /// <summary>The empty ultimate token's tip once its pick is owed.</summary>
        public const string OwedUltimateText = "Ultimate · Choose one when this room is cleared.";

        /// <summary>The ultimate row's wait text.</summary>
        public const string UltimateNextRoomText = "Ready · usable in the next room";

        public static SlotView Slot(SimWorld world, PlayerState player, int slot, float? renderTick = null)
        {
            AbilityId id = player.Slots[slot];
            if (id == AbilityId.None)
            {
                return new SlotView(AbilityId.None, Element.None, KeyNames.Slot(slot), 0f, 0f, false);
            }

            AbilityDef ability = AbilityCatalog.Get(id);
            int total = Tuning.Ticks(Builds.CooldownSeconds(world, player, slot));
            int ready = player.CooldownReadyTick[slot];
            // Tick arithmetic: secondsLeft holds ticks at this point, and the multiply by
            // TickSeconds at the return turns it into seconds. Once the ready tick has passed, the
            // slot reads 0 even while renderTick runs ahead. Before that, it never drops below
            // 0.001, so a slot still cooling never reads as ready between two fixed ticks.
            float secondsLeft = ready <= world.Tick ? 0f : Math.Max(0.001f, ready - (renderTick ?? world.Tick));
            // Both values are in ticks. A ready tick 30 ahead on a 60-tick cooldown gives a sweep
            // of 0.5. With a zero total the sweep stays at 0 rather than dividing by zero.
            float fraction = total > 0 ? Math.Clamp(secondsLeft / total, 0f, 1f) : 0f;
            bool channelling = player.ChannelEffectId != 0 && player.ChannelSlot == slot;
            // A slot counts as active while its hold runs, or while an orbit in slingshot mode is
            // on it. OrbitOn returns null for any ability but Orbit, so the null-conditional falls
            // through to false.
            bool active = HoldRules.SlotHeld(world, player.Id, slot) || OrbitOn(world, player, slot)?.Slingshot == true;
            bool recast = RecastRules.Available(world, player, slot);
            return new SlotView(id, ability.Element, KeyNames.Slot(slot), fraction, secondsLeft * (float)Tuning.TickSeconds, channelling, active, recast);
        }

        /// <summary>
        /// The dash readout's view: how many charges the build carries, how
        /// many are ready now, and how far the next one has recharged.
        /// </summary>
        public static DashView Dash(SimWorld world, PlayerState player, float? renderTick = null)
        {
            int total = Builds.DashCharges(world, player.Id);
            int ready = Math.Clamp(player.DashCharges, 0, total);
            float recharge = ready >= total
                ? 0f
                : Math.Clamp((player.DashRechargeTicks + ((renderTick ?? world.Tick) - world.Tick)) / Tuning.Ticks(Builds.DashRechargeSeconds(world, player.Id)), 0f, 1f);
            return new DashView(total, ready, recharge);
        }

        public readonly struct DashView
        {
            public readonly int Charges;
            public readonly int Ready;
            public readonly float RechargeFraction;

            public DashView(int charges, int ready, float rechargeFraction)
            {
                Charges = charges;
                Ready = ready;
                RechargeFraction = rechargeFraction;
            }
        }

        /// <summary>
        /// The XP bar reads ``Xp`` over ``RunState.XpToNext(Level)`` off the
        /// current member; no member fills the bar to zero.
        /// </summary>
        public static float Xp(RunPlayer member)
        {
            if (member == null)
            {
                return 0f;
            }

            return Math.Clamp(member.Xp / (float)RunState.XpToNext(member.Level), 0f, 1f);
        }

        /// <summary>
        /// The run line: ``Floor N · Room N``. Empty on a frame with no run.
        /// </summary>
        public static string RoomWhere(RunState run)
        {
            if (run == null)
            {
                return string.Empty;
            }

            CultureInfo ic = CultureInfo.InvariantCulture;
            return "Floor " + run.Floor.ToString(ic) + " · Room " + run.Room.ToString(ic);
        }

        /// <summary>
        /// The enemies standing or still queued to spawn in the current
        /// fight. -1 when there is no director, the room is cleared, or the
        /// run is not fighting.
        /// </summary>
        public static int RemainingEnemies(SimWorld world)
        {
            WaveDirector director = world?.Director;
            // A run outside the Fighting phase hides the count even before the director marks the
            // room cleared. With no run, only the director's state decides.
            if (director == null || director.Cleared || (world.Run != null && world.Run.Phase != RoomPhase.Fighting))
            {
                return -1;
            }

            // Enemies queued to spawn count alongside the living ones. Dead entries still in the
            // list are skipped.
            int queued = director.PendingCount;
            for (int i = 0; i < world.Enemies.Count; i++)
            {
                if (world.Enemies[i].Alive)
                {
                    ++queued;
                }
            }

            return queued;
        }

        /// <summary>
        /// The room's wave line, or what the party must do once the room is
        /// cleared.
        /// </summary>
        public static string RoomWave(RunState run, WaveDirector director, bool doorsShown)
        {
            if (run == null)
            {
                return string.Empty;
            }

            // The cleared-room lines fall through to the wave line in two cases: when locked doors
            // are in a room that is neither Boss nor Shop, and when unlocked doors are not yet
            // shown.
            if (run.Phase == RoomPhase.Cleared)
            {
                if (run.DoorsLocked)
                {
                    if (run.Type == RoomType.Rest)
                    {
                        return "Party must rest";
                    }
                    if (run.Type == RoomType.Shop)
                    {
                        return "Party must shop";
                    }
                }
                else if (doorsShown)
                {
                    return "Choose a door";
                }
            }

            if (director == null)
            {
                return string.Empty;
            }

            CultureInfo ic = CultureInfo.InvariantCulture;
            int count = director.WaveCount;
            // Wave is zero-based and can sit below 0 before the first wave. Math.Max keeps the
            // shown number at least 1.
            return "Wave " + Math.Max(1, director.Wave + 1).ToString(ic) + "/" + count.ToString(ic);
        }

        /// <summary>
        /// Names who still owes a pick while the doors stay locked: the local
        /// player as the word, a teammate by name, naming the count when more
        /// than one is queued. <c>nameOf</c> resolves a member id to its nickname.
        /// </summary>
        public static string PickWaiting(SimWorld world, int localId, System.Func<int, string> nameOf)
        {
            RunState run = world?.Run;
            // The line appears only while a live, non-practice run sits cleared with locked doors.
            // Otherwise null means no line at all.
            if (run == null || run.Over || run.Practice != null || run.Phase != RoomPhase.Cleared || !run.DoorsLocked)
            {
                return null;
            }

            List<string> labels = new List<string>();
            foreach (PlayerState player in world.Players)
            {
                RunPlayer member = run.For(player.Id);
                // Bots and players without a run member are never waited on.
                if (member == null || run.IsBot(player.Id))
                {
                    continue;
                }

                int due = Kits.Pending(world, member);
                if (due == 0)
                {
                    continue;
                }

                // The local player owing a pick takes priority over any teammate list and ends the
                // scan at once.
                if (player.Id == localId)
                {
                    return "Finish leveling up to unlock the doors";
                }

                labels.Add(due > 1 ? nameOf.Invoke(player.Id) + " (" + due.ToString(CultureInfo.InvariantCulture) + " picks)" : nameOf.Invoke(player.Id));
            }

            if (labels.Count == 0)
            {
                return null;
            }

            return "Waiting for " + string.Join(", ", labels) + " to level up";
        }

        /// <summary>
        /// The run progress readout shows outside practice and hides on the
        /// training grounds.
        /// </summary>
        public static bool ShowsRunProgress(RunState run)
        {
            return run == null || run.Practice == null;
        }

        /// <summary>The damage meter's combat line: the total and sustained rate</summary>
        public static string DummyMeterText(float total, float dps)
        {
            if (total <= 0f)
            {
                return string.Empty;
            }

            return total.ToString("0", CultureInfo.InvariantCulture) + " · " + dps.ToString("0", CultureInfo.InvariantCulture) + " DPS";
        }

        /// <summary>
        /// The points badge: the unspent points and the Tab hint, empty when
        /// there are none.
        /// </summary>
        public static string PointsBadge(int points)
        {
            if (points <= 0)
            {
                return string.Empty;
            }

            return PointsCount(points) + " · Tab";
        }

        /// <summary>The spend-point count as words, singular form at one.</summary>
        public static string PointsCount(int points)
        {
            return points == 1 ? "1 point" : points.ToString(CultureInfo.InvariantCulture) + " points";
        }

        /// <summary>
        /// The badge pulse's extra scale t seconds in: a smooth rise and fall,
        /// with none before the reveal or past its length.
        /// </summary>
        public static float BadgePulse(float age)
        {
            if (age < 0f || age >= BadgePulseSeconds)
            {
                return 0f;
            }

            // A half sine: 0 at the reveal, peaking at 1 halfway through at 0.2 s, and back to 0
            // at 0.4 s.
            return UnityEngine.Mathf.Sin(age / BadgePulseSeconds * UnityEngine.Mathf.PI);
        }

        /// <summary>The points badge, empty once the run is over.</summary>
        public static string PointsBadge(int points, bool over)
        {
            return over ? string.Empty : PointsBadge(points);
        }

        /// <summary>
        /// The HUD's one badge slot: an owed ultimate or facet pick first,
        /// counting every pick still owed; then the pending level cards; then
        /// the kit points.
        /// </summary>
        public static string PickBadge(PickKind next, int pendingCards, int points, bool over, int ultimatePicks = 1)
        {
            if (over)
            {
                return string.Empty;
            }

            if (next == PickKind.Ultimate || next == PickKind.UltimateFacet)
            {
                // An owed ultimate or facet pick counts at least once. Level cards and points are
                // added to it, so the badge's multiplier counts everything still owed. Example: 1
                // ultimate, 2 cards and 1 point shows "Ultimate ×4 · Tab".
                int picks = Math.Max(1, ultimatePicks) + Math.Max(0, pendingCards) + Math.Max(0, points);
                string label = next == PickKind.Ultimate ? "Ultimate" : "Ultimate facet";
                return picks <= 1 ? (next == PickKind.Ultimate ? UltimateBadge : UltimateFacetBadge) : label + " ×" + picks.ToString(CultureInfo.InvariantCulture) + " · Tab";
            }

            if (pendingCards <= 0)
            {
                return PointsBadge(points);
            }

            // Points are only added once at least one level card is pending. One card and no
            // points gives the plain LevelUpBadge.
            int owed = pendingCards + Math.Max(0, points);
            return owed <= 1 ? LevelUpBadge : "Level up ×" + owed.ToString(CultureInfo.InvariantCulture) + " · Tab";
        }

        public static int PickCount(PickKind owed, int ultimatePicks, int pendingCards, int points)
        {
            // Cards count only while some pick is owed, and ultimate picks only for an ultimate or
            // facet pick. Points always count. Negative inputs clamp to zero.
            return (owed == PickKind.Ultimate || owed == PickKind.UltimateFacet ? Math.Max(0, ultimatePicks) : 0) + (owed != PickKind.None ? Math.Max(0, pendingCards) : 0) + Math.Max(0, points);
        }

        /// <summary>
        /// The top cluster shows on every screen but the level-up screen.
        /// </summary>
        public static bool TopClusterVisible(RunScreen current)
        {
            return current != RunScreen.Cards;
        }
        /// <summary>Bits on a player's status highlight, environmental statuses included when a world is given.</summary>
        public static StatusVisual PlayerStatuses(PlayerState player, int tick, SimWorld world = null)
        {
            return (tick < player.RootedUntilTick ? StatusVisual.Rooted : 0)
                 | (player.IsBurning ? StatusVisual.Burn : 0)
                 | (tick < player.ChillEndTick ? StatusVisual.Chill : 0)
                 | (tick < player.ShockedEndTick ? StatusVisual.Shock : 0)
                 | (player.IsBlind(tick) ? StatusVisual.Blind : 0)
                 | (player.IsBrittle(tick) ? StatusVisual.Brittle : 0)
                 | (player.IsVolatile(tick) ? StatusVisual.Volatile : 0)
                 | (tick < player.RallyEndTick ? StatusVisual.Rally : 0)
                 | (tick < player.UnyieldingEndTick ? StatusVisual.Unyielding : 0)
                 | ((world != null && PlayerSystem.InFrostwind(world, player.Position)) ? StatusVisual.Frostwind : 0)
                 | ((world != null && PlayerSystem.BastionFactor(world, player) < SimScalar.One) ? StatusVisual.Bastion : 0);
        }

        /// <summary>Player statuses in screen order: the enemy order without plasma charge, then Rally, Bastion, Frostwind and Unyielding.</summary>
        private static StatusVisual[] BuildPlayerStatusOrder()
        {
            // Copies the enemy order so that EnemyStatusLook.Order itself is never altered.
            // Statuses appended after it show last, in this order.
            List<StatusVisual> order = new List<StatusVisual>(EnemyStatusLook.Order);
            order.Remove(StatusVisual.PlasmaCharge);
            order.Add(StatusVisual.Rally);
            order.Add(StatusVisual.Bastion);
            order.Add(StatusVisual.Frostwind);
            order.Add(StatusVisual.Unyielding);
            return order.ToArray();
        }

        public static readonly StatusVisual[] PlayerStatusOrder = BuildPlayerStatusOrder();

        /// <summary>
        /// The tick a player status's HUD timer counts down to: the end tick
        /// the status fields carry, or the burn's last damage tick.
        /// </summary>
        public static int PlayerStatusEnd(PlayerState player, StatusVisual status, int tick)
        {
            switch (status)
            {
                case StatusVisual.Rooted: return player.RootedUntilTick;
                case StatusVisual.Chill: return player.ChillEndTick;
                case StatusVisual.Shock: return player.ShockedEndTick;
                case StatusVisual.Blind: return player.BlindEndTick;
                case StatusVisual.Brittle: return player.BrittleEndTick;
                case StatusVisual.Volatile: return player.VolatileEndTick;
                case StatusVisual.Rally: return player.RallyEndTick;
                case StatusVisual.Unyielding: return player.UnyieldingEndTick;
                // Burn has no end field. Its end is the next damage tick plus one interval for
                // each tick left after it. Example: next at 100, 3 ticks left and a 30-tick
                // interval end at 160.
                case StatusVisual.Burn: return player.BurnNextTick + ((player.BurnTicksLeft - 1) * Tuning.Ticks(Tuning.BurnTickInterval));
                default: return tick;
            }
        }

        /// <summary>
        /// Where a player status's window began: the remembered seen-at stamp
        /// for a root, else its end less the status's duration.
        /// </summary>
        public static int PlayerStatusStart(PlayerState player, StatusVisual status, int tick, int seen)
        {
            if (status == StatusVisual.Rooted)
            {
                // A root's start comes from the caller's stamp, not from a fixed duration.
                return seen;
            }
            if (status == StatusVisual.Unyielding)
            {
                return player.UnyieldingEndTick - Tuning.Ticks(Tuning.UnyieldingInvulnerableSeconds);
            }
            // Rally and Unyielding use their own lengths. Every other status assumes the shared
            // StatusDuration counted back from its end tick.
            return (status == StatusVisual.Rally ? player.RallyEndTick - Tuning.Ticks(Tuning.RallySeconds) : PlayerStatusEnd(player, status, tick) - Tuning.Ticks(Tuning.StatusDuration));
        }

        /// <summary>
        /// The ultimate token's input: filled when held, active while its
        /// timer runs, and the cooldown's remaining fraction as the sweep.
        /// Always clickable.
        /// </summary>
        public static SlotInput UltimateInput(PlayerState player, RunPlayer member, bool blocked, float activeLeft)
        {
            return new SlotInput(
                member != null && UltimateRules.Held(member),
                activeLeft >= 0f,
                System.Math.Max(0f, activeLeft),
                false,
                (float)UltimateRules.CooldownFraction(player),
                0f,
                blocked,
                1,
                0,
                true);
        }

        /// <summary>The empty ultimate token's tip: how the pick is earned.</summary>
        public static string EmptyUltimateTip(RunPlayer member)
        {
            return member != null && UltimateRules.UltimateOwed(member) ? OwedUltimateText : EmptyUltimateText;
        }
        /// <summary>Whether a held, ready ultimate waits for the next room.</summary>
        public static bool UltimateWaits(SimWorld world, PlayerState player, RunPlayer member)
        {
            RunState run = world?.Run;
            return run != null && player != null && member != null && run.Practice == null && !run.Over && run.Phase == RoomPhase.Cleared && UltimateRules.Held(member) && UltimateRules.Ready(player);
        }

        /// <summary>The ultimate row's readout: the wait line while the ultimate waits, else the usual row text.</summary>
        public static string UltimateRow(SimWorld world, PlayerState player, RunPlayer member)
        {
            return UltimateWaits(world, player, member) ? UltimateNextRoomText : SkillText.UltimateRow();
        }

        /// <summary>
        /// The ultimate aura's remaining lifetime fraction: -1 with no live
        /// aura, 1 for an aura without a fixed end.
        /// </summary>
        public static float UltimateAuraLeft(SimWorld world, int playerId, float? renderTick = null)
        {
            EffectState aura = UltimateRules.LiveAura(world, playerId);
            if (aura == null)
            {
                return -1f;
            }

            int lifetime = aura.EndTick - aura.StartTick;
            // An aura with no positive lifetime, or one ending at int.MaxValue, reads full. This
            // avoids dividing by zero or by an open end.
            if (lifetime <= 0 || aura.EndTick == int.MaxValue)
            {
                return 1f;
            }

            float end = aura.EndTick - (renderTick ?? world.Tick);
            return Math.Clamp(end / lifetime, 0f, 1f);
        }

        /// <summary>
        /// Tempest's countdown: its end drains toward 0. The baseline resets
        /// whenever the end tick changes. -1 once the end tick is reached.
        /// </summary>
        public static float TempestLeft(int tick, int endTick, ref int seenEnd, ref int total, float? renderTick = null)
        {
            if (tick >= endTick)
            {
                return -1f;
            }

            // A new end tick restarts the baseline from the current tick, so an extended Tempest
            // drains from full again. Both ref values belong to the caller and must persist
            // between calls.
            if (endTick != seenEnd)
            {
                seenEnd = endTick;
                total = endTick - tick;
            }

            // A total at or under zero reads full rather than dividing.
            return total <= 0
                ? 1f
                : Math.Clamp((endTick - (renderTick ?? tick)) / total, 0f, 1f);
        }

        /// <summary>A player's health over its maximum, the bar's fill</summary>
        public static float Health(PlayerState player)
        {
            // A player with no maximum health shows an empty bar, which avoids dividing by zero.
            return player.MaxHealth <= SimScalar.Zero ? 0f : Math.Clamp((float)(player.Health / player.MaxHealth), 0f, 1f);
        }

        /// <summary>
        /// Ward over MaxHealth, uncapped above one. 0 on a player without
        /// maximum health.
        /// </summary>
        public static float Ward(PlayerState player)
        {
            // Ward is not capped at one, so a ward above MaxHealth reads over 1. Only negatives
            // clamp.
            return player.MaxHealth <= SimScalar.Zero ? 0f : Math.Max(0f, (float)(player.Ward / player.MaxHealth));
        }


        /// <summary>
        /// The trail behind the fill: snaps up on a heal, drains toward it
        /// at a fixed rate otherwise.
        /// </summary>
        public static float Trail(float trail, float current, float deltaTime, float drainPerSecond = 0.6f)
        {
            // The trail never drops below the current fill. At the default 0.6 per second over a
            // 0.1 s frame, a trail at 0.8 over a 0.5 fill moves to 0.74.
            return current >= trail ? current : Math.Max(current, trail - (drainPerSecond * deltaTime));
        }

        /// <summary>The countdown text: seconds rounded up, empty once ready.</summary>
        public static string CooldownText(float secondsLeft)
        {
            if (secondsLeft <= 0f)
            {
                return string.Empty;
            }

            if (secondsLeft >= 1f)
            {
                return Math.Ceiling(secondsLeft).ToString("0", CultureInfo.InvariantCulture);
            }

            // Under a second the count shows tenths, floored and never zero.
            double tenths = Math.Floor((secondsLeft * 10.0) + 0.0001) / 10.0;
            // A time under 0.1 s would floor to 0. It shows as 0.1 so a cooling slot never reads
            // "0.0".
            if (tenths <= 0.0)
            {
                tenths = 0.1;
            }

            return tenths.ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A reacted state's tag for the reaction readout: the state's name.
        /// </summary>
        public static string ReactionText(ReactedState state)
        {
            return ElementPalette.Name(state);
        }

        public static Color ReactionLabelColour(ReactedState state)
        {
            return ElementPalette.TextTone(Element.None, state);
        }

        public readonly struct RoomTipRow
        {
            public readonly RoomModifier Kind;
            public readonly string Name;
            public readonly int Tier;
            public readonly string Effect;

            public RoomTipRow(RoomModifier kind, string name, int tier, string effect)
            {
                Kind = kind;
                Name = name;
                Tier = tier;
                Effect = effect;
            }
        }

        public readonly struct RoomTipData
        {
            public readonly RoomTipRow[] Rows;
            public readonly RoomReward After;
            public readonly bool Boss;

            public RoomTipData(RoomTipRow[] rows, RoomReward after, bool boss = false)
            {
                Rows = rows;
                After = after;
                Boss = boss;
            }
        }

        public static RoomTipData? RoomTip(RunState run)
        {
            if (run == null)
            {
                return null;
            }

            RoomSpec card = run.Current;
            // Every row comes from the current room card's modifiers, in card order.
            RoomTipRow[] rows = new RoomTipRow[card.Count];
            for (int i = 0; i < rows.Length; ++i)
            {
                rows[i] = new RoomTipRow(card[i].Kind, DoorVoteLook.ModifierName(card[i].Kind), card[i].Tier, BuildText.RoomModifier(card[i]));
            }

            // The reward after the room follows the room type: rest after a boss, the shop after a
            // shop, otherwise levelling. The Boss flag comes separately from the card's own
            // reward.
            RoomReward after = run.Type == RoomType.Rest
                ? RoomReward.Rest
                : run.Type == RoomType.Shop ? RoomReward.Shop : RoomReward.Xp;
            return new RoomTipData(rows, after, card.Reward == RoomReward.Boss);
        }

        /// <summary>
        /// The room text: ``Room N · Wave I/K`` while fighting, ``CLEARED``
        /// once the room is cleared.
        /// </summary>
        public static string RoomText(WaveDirector director)
        {
            if (director == null)
            {
                return string.Empty;
            }

            if (director.Cleared)
            {
                return "CLEARED";
            }

            CultureInfo ic = CultureInfo.InvariantCulture;
            int count = director.WaveCount;
            return "Room " + director.Room.ToString(ic) + " · Wave " + Math.Max(1, director.Wave + 1).ToString(ic) + "/" + count.ToString(ic);
        }

        private static int Thrown(OrbitState orbit)
        {
            int thrown = 0;
            for (int i = 0; i < orbit.OrbCount; ++i)
            {
                if (OrbitSystem.Thrown(orbit, i))
                {
                    ++thrown;
                }
            }

            return thrown;
        }

        private static OrbitState OrbitOn(SimWorld world, PlayerState player, int slot)
        {
            return player.Slots[slot] != AbilityId.CinderOrbit ? null : OrbitSystem.OwnedBy(world, player.Id);
        }

        public static SlotInput Input(SimWorld world, PlayerState player, int slot, bool blocked, float? renderTick = null)
        {
            SlotView slotView = HudModel.Slot(world, player, slot, renderTick);
            bool filled = slotView.Ability != AbilityId.None;
            int carried = 1;
            int ready = 1;
            bool clickable = true;
            // A radial orbit build makes the slot show orbs: carried is the orb count and ready is
            // the ones not thrown, and the slot is not clickable. Without a live orbit the slot
            // keeps one charge and stays clickable.
            if (filled && slotView.Ability == AbilityId.CinderOrbit && Builds.SheetFor(world, player.Id).Has(RuleId.Slingshot))
            {
                OrbitState orbit = OrbitOn(world, player, slot);
                if (orbit != null)
                {
                    clickable = false;
                    carried = orbit.OrbCount;
                    ready = carried - HudModel.Thrown(orbit);
                }
            }

            return new SlotInput(filled, slotView.Active, slotView.Active ? ActiveLeft(world, player, slot, renderTick) : 0f, slotView.RecastAvailable, slotView.CooldownFraction, slotView.SecondsLeft, blocked, carried, ready, clickable);
        }

        public static SlotInput DashInput(DashView dash, float rechargeSeconds, bool blocked)
        {
            // This inverts the recharge fill into a cooldown sweep. A charge 30% recharged shows a
            // 0.7 sweep, and the seconds shown are 0.7 × rechargeSeconds.
            float fraction = dash.Ready >= dash.Charges ? 0f : Math.Clamp(1f - dash.RechargeFraction, 0f, 1f);
            return new SlotInput(true, false, 0f, false, fraction, fraction * rechargeSeconds, blocked, dash.Charges, dash.Ready, true);
        }

        /// <summary>The fraction of a slot's hold window still left: the orbit belt's, else the held or channelled effect's. 1 when neither has a fixed end.</summary>
        public static float ActiveLeft(SimWorld world, PlayerState player, int slot, float? renderTick = null)
        {
            OrbitState orbit = OrbitOn(world, player, slot);
            if (orbit != null)
            {
                // Max(1, …) stops a zero-length belt from dividing by zero.
                return Math.Clamp((orbit.EndTick - (renderTick ?? world.Tick)) / System.Math.Max(1, orbit.EndTick - orbit.StartTick), 0f, 1f);
            }

            for (int i = 0; i < world.Effects.Count; ++i)
            {
                EffectState effect = world.Effects[i];
                // The first effect of the player's that is either held on this slot or is the
                // channel running from this slot gives the fraction.
                if (effect.OwnerId == player.Id && (effect.HoldSlot == slot || (player.ChannelEffectId == effect.Id && player.ChannelSlot == slot)))
                {
                    int lifetime = effect.EndTick - effect.StartTick;
                    return lifetime <= 0 || effect.EndTick == int.MaxValue
                        ? 1f
                        : Math.Clamp((effect.EndTick - (renderTick ?? world.Tick)) / lifetime, 0f, 1f);
                }
            }

            // With no orbit and no matching effect, the slot reads full.
            return 1f;
        }
    }
}
