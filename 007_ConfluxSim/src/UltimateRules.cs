namespace Conflux.Sim
{
    /// <summary>
    /// The ultimate loadout rules. The catalogues know which abilities exist;
    /// this says what holding one <i>does</i>: how strong it is, what it costs,
    /// and when it may be cast. Every caller that acts asks here.
    /// </summary>
    public static class UltimateRules
    {
        public const int FacetFloor = 4;         // floors between two steps of a facet, on expeditions
        public const int HeatShockRadius = 3;    // a combusting strike's splash, in tiles
        public const int FirestormFallTicks = 12;
        public const int IcebreakTravelTicks = 12;
        public const int IcebreakReach = 10;
        public const int IcebreakWidth = 8;
        public const int IcebreakFreezeSeconds = 3;
        public const int FirestormRadius = 3;
        public const int StormlineWidth = 4;

        public static int FacetTier(RunState run, RunPlayer member = null)
        {
            // With no run the tier is 1, the lowest step.
            if (run == null) return 1;
            if (run.Practice != null)
            {
                // A practice member carries their own loadout: they are not the
                // host, so the room's own tier would read the wrong slot.
                return member != null && member.PracticeUltimateFacetTier > 0
                    ? member.PracticeUltimateFacetTier
                    : FacetTierAtFloor(run.Practice.Floor);
            }
            // One step per FacetFloor floors, counting a cleared finale as one more floor.
            int floors = (run.Floor - 1) + (run.Finale && run.Phase == RoomPhase.Cleared ? 1 : 0);
            // The tier is clamped to 1 to 3. Example with FacetFloor 4: floor 9 gives 8 / 4 = 2;
            // floor 1 gives 0, which is raised to 1.
            return SimMath.Clamp(floors / FacetFloor, 1, 3);
        }

        /// <summary>
        /// Practice counts the floor alone, with no finale bonus. Example: floor 13 gives 12 / 4 =
        /// 3.
        /// </summary>
        static int FacetTierAtFloor(int floor) => SimMath.Clamp((floor - 1) / FacetFloor, 1, 3);

        /// <summary>The <b>base</b> damage a firestorm drop deals to one victim, before any per-target bonus.</summary>
        public static int FirestormDamage(int tier) => 40;

        /// <summary>One eruption's delay, as a fraction of the Icebreak reach.</summary>
        public static SimScalar EruptionInterval(int tier) =>
            (SimScalar)(IcebreakReach - 2 * tier) / (SimScalar)IcebreakReach;

        // The combusting window, per facet.
        public static SimScalar HeatShockSeconds(int tier) => (SimScalar)2;

        /// <summary>The <b>base</b> damage one icebreak shard deals, before any per-target bonus.</summary>
        public static int IcebreakDamage(int tier) => 20;
        /// <summary>What a planted draw adds to its aurora while icebreakers are coming, as a travel delay in ticks.</summary>
        public static int GlacialDrawSpeedAt(int tier) => 3;
        /// <summary>How long the draw slows once an icebreaker charge is on the ground.</summary>
        public static SimScalar GlacialDrawFreezeSeconds(int tier) => (SimScalar)(7 + tier) / (SimScalar)2;

        /// <summary>
        /// Example with reach 10: tier 1 gives 20 / 100 = 0.2, and tier 3 gives 0.4.
        /// </summary>
        public static SimScalar LightningRodBonus(int tier) => (SimScalar)(IcebreakReach + IcebreakReach * tier) / (SimScalar)100;

        /// <summary>
        /// Example: tier 1 gives 12 and tier 3 gives 24.
        /// </summary>
        public static int StormlineDamageAt(int tier) => 6 + 6 * tier;
        public static int RankEarned(RunState run)
        {
            // Practice has no expedition to earn: the ultimates are the unlock being practised.
            if (run.Practice != null) return 0;
            int floors = (run.Floor - 1) + (run.Finale && run.Phase == RoomPhase.Cleared ? 1 : 0);
            // The rank is 2 once the counted floors reach FacetFloor, and 1 before that.
            return floors >= FacetFloor ? 2 : 1;
        }

        public static bool Held(RunPlayer member) { return member.Ultimate != AbilityId.None; }
        /// <summary>Reward 1 already earned but its ultimate not yet taken.</summary>
        public static bool UltimateOwed(RunPlayer member) { return member.UltimateRewards >= 1 && member.Ultimate == AbilityId.None; }
        /// <summary>Reward 2 earned, an ultimate held, but no facet chosen yet.</summary>
        public static bool FacetOwed(RunPlayer member) { return member.UltimateRewards >= 2 && member.Ultimate != AbilityId.None && member.UltimateFacet == 0; }

        /// <summary>A loadout change, which a room passes between floors: taking an
        /// ultimate, choosing a facet, or switching the one already held. A held
        /// ultimate is ready at once; an empty slot starts with a full cooldown.</summary>
        public static void Stage(SimWorld world, RunPlayer member, AbilityId ultimate, int facet, int rewards)
        {
            // All argument checks run before any state is touched, so a rejected call changes
            // nothing.
            if (ultimate != AbilityId.None && !UltimateCatalog.IsUltimate(ultimate)) throw new System.ArgumentOutOfRangeException("ultimate", ultimate, "not an ultimate");
            if (facet < 0 || facet > 2) throw new System.ArgumentOutOfRangeException("facet", facet, "facet is 0-2");
            if (facet != 0 && ultimate == AbilityId.None) throw new System.ArgumentOutOfRangeException("facet", facet, "a facet needs an ultimate");
            if (rewards < 0 || rewards > 2) throw new System.ArgumentOutOfRangeException("rewards", rewards, "rewards are 0-2");

            var player = world.FindPlayer(member.PlayerId);
            // The old storm and aura are ended only when the ultimate actually changes; restaging
            // the same ultimate leaves them running.
            if (player != null && member.Ultimate != ultimate)
            {
                // Switching the ultimate ends the old one's storm and its live aura.
                player.TempestEndTick = 0; player.TempestTargetId = 0; player.TempestStreak = 0;
                LiveAura(world, player.Id)?.End(EndReason.OwnerGone);
            }
            member.Ultimate = ultimate;
            member.UltimateFacet = facet;
            // Staging always clears the practice tier override, so FacetTier falls back to the
            // floor-based tier.
            member.PracticeUltimateFacetTier = 0;
            member.UltimateRewards = rewards;
            // A held ultimate starts at zero cooldown, which makes it ready at once; an empty slot
            // gets the full charge requirement.
            var charge = ultimate != AbilityId.None ? SimScalar.Zero : Tuning.UltimateChargeNeeded;
            // A live player carries the value as cooldown. Without a live player it is parked on
            // the member as HeldCharge.
            if (player != null)
            {
                // Mid-run, charge is the cooldown between casts.
                player.UltimateCooldown = charge;
            }
            else
                member.HeldCharge = charge;
        }

        /// <summary>The hotbar slots a cast is read from: the three phial slots, or
        /// a held ultimate. One predicate, so "may this cast build charge" cannot
        /// drift between the effect hook and its callers.</summary>
        internal static bool IsAbilityCast(int slot, AbilityId ability) =>
            slot >= 1 && slot <= 3 || ability == AbilityId.Inferno || ability == AbilityId.Whiteout || ability == AbilityId.Tempest;

        /// <summary>Icebreak's whole rule, true of every shard the aura drops rather
        /// than of any one: a Whiteout burst.</summary>
        public static bool IsIcebreak(EffectState effect)
            => effect.Source == AbilityId.Whiteout && effect.Body == Body.Burst;

        /// <summary>A Tempest lance: a burst laid along a line. Pure, so the mid-run
        /// and Trial casts stay one rule.</summary>
        public static bool IsStormline(EffectState effect)
            => effect.Source == AbilityId.Tempest && effect.Body == Body.Burst && effect.LineHalf != Vec2.Zero;

        /// <summary>
        /// Ready holds at zero or below, so a cooldown that overshoots past zero still reads as
        /// ready.
        /// </summary>
        public static bool Ready(PlayerState player) => player.UltimateCooldown <= SimScalar.Zero;

        /// <summary>
        /// A Tempest window that is still open or any live cooldown-holding aura keeps the ultimate
        /// active.
        /// </summary>
        public static bool Active(SimWorld world, PlayerState player) =>
            world.Tick < player.TempestEndTick || LiveAura(world, player.Id) != null;

        public static EffectState LiveAura(SimWorld world, int ownerId)
        {
            var effects = world.Effects;
            for (int i = 0; i < effects.Count; i++)
            {
                var effect = effects[i];
                // This returns the first live match in effect-list order; dead effects are
                // skipped.
                if (!effect.Dead && effect.OwnerId == ownerId && effect.HoldsUltimateCooldown) return effect;
            }
            return null;
        }

        /// <summary>Cooldown is ready at 0 and full right after a cast.</summary>
        public static SimScalar CooldownFraction(PlayerState player) => player.UltimateCooldown / Tuning.UltimateChargeNeeded;

        /// <summary>Tempest's lance length on the stat pipeline.</summary>
        public static SimScalar TempestRange(SimWorld world, PlayerState player) => TempestRange(Builds.SheetFor(world, player.Id), AbilityCatalog.Get(AbilityId.Tempest));

        // The same read off a given sheet.
        internal static SimScalar TempestRange(StatSheet sheet, AbilityDef tempest)
        {
            // The -1 and None values leave the slot, reaction and status tags empty, so only
            // element- and ability-tagged modifiers apply.
            var context = new StatContext(tempest.Element, AbilityId.Tempest, -1, ReactedState.None, StatusKind.None);
            return sheet.Value(StatId.Area, Tuning.TempestRange, in context);
        }

        /// <summary>Whether Whiteout's field is holding this enemy right now. One rule,
        /// so the step that freezes and the one that shatters cannot disagree about
        /// who is iced.</summary>
        internal static bool IsWhiteoutHolding(EffectState effect, EnemyState enemy)
            => effect.Source == AbilityId.Whiteout && effect.Body == Body.Aura && !effect.Dead
            && ((enemy.Position - effect.Position).LengthSquared <= (effect.Radius + enemy.Radius) * (effect.Radius + enemy.Radius));
    }
}
