/*
 * Defines the simulation's enemy and facet data tables and the boss-arena geometry helpers.
 * EnemyCatalog holds one stat record per enemy kind. Its static constructor writes each record's
 * roster draw weight from the prices of the kinds that can be drafted, and Get and PriceOf find
 * records by linear scan. FacetCatalog builds facet records in declaration order, so a facet id
 * maps to its array slot, then groups them by ability into pools; this relies on its static fields
 * being initialised top to bottom. ThemeWeights carries the four integer theme leanings that both
 * facets and abilities report, and HoundRules turns elapsed ticks, floor and arena positions into
 * sweep angles, dash positions and wall hit points, with floor scaling done by BossLadder.
 */
using System;
using System.Collections.Generic;

namespace Conflux.Sim
{
    /// <summary>
    /// Every kind's combat stats, and the roster draw weights derived from their prices: a pickable kind's weight is the
    /// least common multiple of all pickable prices divided by its own price, so cheaper kinds are drawn more often.
    /// </summary>
    public static class EnemyCatalog
    {
        /// <summary>
        /// The catalog records, one per kind. Get returns the first record whose Kind matches, so a
        /// second record for the same kind would never be reached. Kinds with Price 0 or UnlockRoom
        /// 0 (the small runner, the dummy, the bosses, Tome and Anvil) are not pickable and end
        /// with Weight 0. Entries built from Tuning values read them when this array is created, on
        /// first use of EnemyCatalog.
        /// </summary>
        private static readonly EnemyDef[] Defs =
        {
            new EnemyDef { Kind = EnemyKind.Bombardier, Radius = SimScalar.FromRaw(1932735283L) /* 0.45 */, Speed = (SimScalar)3, Health = (SimScalar)55, Damage = (SimScalar)14,
                Cooldown = (SimScalar)2, WindUp = (SimScalar)1, Price = 3, Attack = AttackKind.Bombard, UnlockRoom = 3 },
            new EnemyDef { Kind = EnemyKind.Mender, Radius = SimScalar.FromRaw(2576980378L) /* 0.6 */, Speed = (SimScalar)3, Health = (SimScalar)100, Damage = SimScalar.Zero,
                Cooldown = (SimScalar)2, WindUp = (SimScalar)1, Price = 5, Attack = AttackKind.Mend, UnlockRoom = 5 },
            new EnemyDef { Kind = EnemyKind.Runner, Radius = SimScalar.FromRaw(1932735232L) /* 0.45 */, Speed = SimScalar.FromRaw(19327352832L) /* 4.5 */, Health = (SimScalar)40, Damage = (SimScalar)8,
                Cooldown = (SimScalar)1, WindUp = SimScalar.FromRaw(2576980480L) /* 0.6 */, Price = 2, Attack = AttackKind.Lunge, TriggerGap = (SimScalar)2, UnlockRoom = 1 },
            new EnemyDef { Kind = EnemyKind.SmallRunner, Radius = SimScalar.FromRaw(1503238528L) /* 0.35 */, Speed = (SimScalar)5, Health = (SimScalar)20, Damage = (SimScalar)5,
                Cooldown = (SimScalar)1, WindUp = SimScalar.FromRaw(2576980480L) /* 0.6 */, Price = 0, Attack = AttackKind.Lunge, TriggerGap = (SimScalar)2, UnlockRoom = 0 },
            new EnemyDef { Kind = EnemyKind.Bruiser, Radius = SimScalar.FromRaw(3435973888L) /* 0.8 */, Speed = SimScalar.FromRaw(9448928256L) /* 2.2 */, Health = (SimScalar)220, Damage = (SimScalar)20,
                Cooldown = (SimScalar)2, WindUp = (SimScalar)1, Price = 5, Attack = AttackKind.Slam, TriggerGap = (SimScalar)2, Heavy = true, UnlockRoom = 4 },
            new EnemyDef { Kind = EnemyKind.Spitter, Radius = SimScalar.FromRaw(1932735232L) /* 0.45 */, Speed = SimScalar.FromRaw(15032385536L) /* 3.5 */, Health = (SimScalar)50, Damage = (SimScalar)10,
                Cooldown = SimScalar.FromRaw(5153960960L) /* 1.2 */, WindUp = SimScalar.FromRaw(3435973888L) /* 0.8 */, Price = 2, Attack = AttackKind.Spit, UnlockRoom = 1 },
            new EnemyDef { Kind = EnemyKind.Shielder, Radius = SimScalar.FromRaw(3006477056L) /* 0.7 */, Speed = (SimScalar)3, Health = (SimScalar)120, Damage = (SimScalar)14,
                Cooldown = (SimScalar)2, WindUp = (SimScalar)1, Price = 4, Attack = AttackKind.Swing, TriggerGap = (SimScalar)1, Shielded = true, UnlockRoom = 3 },
            new EnemyDef { Kind = EnemyKind.Dummy, Radius = SimScalar.Half /* 0.5 */, Speed = SimScalar.Zero, Health = (SimScalar)1000, Damage = SimScalar.Zero,
                Cooldown = (SimScalar)1, WindUp = SimScalar.Half /* 0.5 */, Price = 0, Attack = AttackKind.Lunge, TriggerGap = (SimScalar)1, Heavy = true, UnlockRoom = 0 },
            new EnemyDef { Kind = EnemyKind.Leaper, Radius = SimScalar.FromRaw(1932735232L) /* 0.45 */, Speed = (SimScalar)4, Health = (SimScalar)45, Damage = (SimScalar)12,
                Cooldown = SimScalar.FromRaw(6442450944L) /* 1.5 */, WindUp = (SimScalar)1, Price = 2, Attack = AttackKind.Leap, UnlockRoom = 2 },
            new EnemyDef { Kind = EnemyKind.Charger, Radius = SimScalar.FromRaw(3221225472L) /* 0.75 */, Speed = SimScalar.FromRaw(11166914560L) /* 2.6 */, Health = (SimScalar)160, Damage = (SimScalar)18,
                Cooldown = (SimScalar)2, WindUp = (SimScalar)1, Price = 4, Attack = AttackKind.Charge, Heavy = true, UnlockRoom = 5 },
            new EnemyDef { Kind = EnemyKind.Warden, Radius = Tuning.WardenBodyRadius, Speed = SimScalar.Zero, Health = Tuning.WardenHealth, Damage = SimScalar.Zero,
                Cooldown = (SimScalar)1, WindUp = SimScalar.Half /* 0.5 */, Price = 0, Attack = AttackKind.Slam, TriggerGap = (SimScalar)1, Heavy = true, UnlockRoom = 0 },
            new EnemyDef { Kind = EnemyKind.ForgeBoss, Radius = Tuning.ForgeBodyRadius, Speed = Tuning.ForgeWalkSpeed, Health = Tuning.WardenHealth, Damage = SimScalar.Zero,
                Cooldown = (SimScalar)1, WindUp = SimScalar.Half /* 0.5 */, Price = 0, Attack = AttackKind.Slam, TriggerGap = (SimScalar)1, Heavy = true, UnlockRoom = 0 },
            new EnemyDef { Kind = EnemyKind.CatacombBoss, Radius = Tuning.LichBodyRadius, Speed = Tuning.LichGlideSpeed, Health = Tuning.WardenHealth, Damage = SimScalar.Zero,
                Cooldown = (SimScalar)1, WindUp = SimScalar.Half /* 0.5 */, Price = 0, Attack = AttackKind.Slam, TriggerGap = (SimScalar)1, Heavy = true, UnlockRoom = 0 },
            new EnemyDef { Kind = EnemyKind.LibraryBoss, Radius = Tuning.HoundBodyRadius, Speed = Tuning.HoundLopeSpeed, Health = Tuning.WardenHealth, Damage = SimScalar.Zero,
                Cooldown = (SimScalar)1, WindUp = SimScalar.Half /* 0.5 */, Price = 0, Attack = AttackKind.Slam, TriggerGap = (SimScalar)1, Heavy = true, UnlockRoom = 0 },
            new EnemyDef { Kind = EnemyKind.Tome, Radius = Tuning.HoundTomeRadius, Speed = SimScalar.Zero, Health = (SimScalar)1, Damage = SimScalar.Zero,
                Cooldown = (SimScalar)1, WindUp = SimScalar.Half /* 0.5 */, Price = 0, Attack = AttackKind.Lunge, TriggerGap = (SimScalar)1, Heavy = true, UnlockRoom = 0 },
            new EnemyDef { Kind = EnemyKind.Anvil, Radius = Tuning.AnvilBodyRadius, Speed = SimScalar.Zero, Health = (SimScalar)1, Damage = SimScalar.Zero,
                Cooldown = (SimScalar)1, WindUp = SimScalar.Half /* 0.5 */, Price = 0, Attack = AttackKind.Lunge, TriggerGap = (SimScalar)1, Heavy = true, UnlockRoom = 0 },
        };

        /// <summary>
        /// Runs once, before the class is first used and after Defs is built, and writes into the
        /// shared EnemyDef objects. With the current table the pickable prices are 3, 5, 2, 5, 2,
        /// 4, 2, 4, giving a common multiple of 60. Price-2 kinds therefore get weight 30, price 3
        /// gets 20, price 4 gets 15 and price 5 gets 12. Each division is exact because every
        /// pickable price divides the multiple.
        /// </summary>
        static EnemyCatalog()
        {
            // Starting at 1 keeps the result defined when no kind is pickable; every Weight is
            // then 0.
            int commonMultiple = 1;
            // Running least common multiple; dividing by the gcd before multiplying keeps the
            // intermediate value small. Trace: 1 becomes 3 (Bombardier), 15 (Mender) and 30
            // (Runner), stays 30 for Bruiser and Spitter, becomes 30 / 2 * 4 = 60 at Shielder, and
            // stays 60 for Leaper and Charger.
            foreach (var def in Defs)
                if (Pickable(def))
                    commonMultiple = commonMultiple / Gcd(commonMultiple, def.Price) * def.Price;

            // A second pass, so every weight uses the final multiple. Non-pickable kinds get 0
            // instead of a division by their zero price.
            foreach (var def in Defs)
                def.Weight = Pickable(def) ? commonMultiple / def.Price : 0;
        }

        /// <summary>
        /// Both tests matter: UnlockRoom 0 marks a never-drafted kind, and Price must be positive
        /// because it is used as a divisor.
        /// </summary>
        private static bool Pickable(EnemyDef def) => def.UnlockRoom > 0 && def.Price > 0;

        /// <summary>
        /// Euclid's algorithm, which stops at Gcd(x, 0) = x. For example, Gcd(30, 4) becomes Gcd(4,
        /// 2), then Gcd(2, 0), which is 2. It is only called with a positive price as b, so the
        /// first step never divides by zero.
        /// </summary>
        private static int Gcd(int a, int b) => b != 0 ? Gcd(b, a % b) : a;

        /// <summary>
        /// Exposes the backing array read-only, in table order. The EnemyDef fields, Weight
        /// included, can still be written through the returned instances.
        /// </summary>
        public static IReadOnlyList<EnemyDef> All => Defs;

        /// <summary>
        /// Linear scan over the small table. A kind with no record throws ArgumentException rather
        /// than returning null.
        /// </summary>
        public static EnemyDef Get(EnemyKind kind)
        {
            foreach (var def in Defs)
                if (def.Kind == kind)
                    return def;
            throw new ArgumentException($"No enemy '{kind}' in the catalog.", nameof(kind));
        }

        /// <summary>
        /// Uses the same lookup as Get, so an unlisted kind throws here too.
        /// </summary>
        public static int PriceOf(EnemyKind kind) => Get(kind).Price;

        /// <summary>
        /// A fixed list that reads no record field (not Price, Heavy or any stat), so changing the
        /// table does not change which kinds count as elite.
        /// </summary>
        public static bool IsElite(EnemyKind kind)
            => kind == EnemyKind.Bruiser || kind == EnemyKind.Shielder || kind == EnemyKind.Charger || kind == EnemyKind.Mender;
    }

    /// <summary>Kind-intrinsic classification and storage sizing - the single home for "what is this kind".</summary>
    public static class EnemyKinds
    {
        /// <summary><see cref="SimWorld.EnemyAlive"/> has one element per <see cref="EnemyKind"/> member - update with the enum.</summary>
        public const int StorageCount = 17;

        /// <summary>Kinds that are geometry, not opponents - the walls.</summary>
        public static bool IsObstacle(EnemyKind kind) => kind == EnemyKind.Anvil;

        /// <summary>Kinds that are scenery, not pressure.</summary>
        public static bool IsFixture(EnemyKind kind) => kind == EnemyKind.Anvil || kind == EnemyKind.Tome;
    }

    /// <summary>
    /// One kind's combat stats. Every kind carries its own attack.
    /// </summary>
    public sealed class EnemyDef
    {
        /// <summary>
        /// Key that EnemyCatalog.Get matches on.
        /// </summary>
        public EnemyKind Kind;
        /// <summary>
        /// Body size; the catalog takes the boss and fixture sizes from Tuning rather than inline
        /// values.
        /// </summary>
        public SimScalar Radius;
        public SimScalar Speed;            // m/s; 0 for the stationary training dummy
        public SimScalar Health;
        public SimScalar Damage;           // per attack
        public SimScalar Cooldown;         // seconds
        public SimScalar WindUp;           // seconds telegraphing before the attack resolves

        /// <summary>The kind's roster cost; <see cref="Weight"/> is derived from it (<see cref="EnemyCatalog"/>).</summary>
        public int Price;

        /// <summary>
        /// Selects the attack routine; several kinds share one value. For example, the warden and
        /// the three bosses all list Slam with zero Damage.
        /// </summary>
        public AttackKind Attack;

        // AI behaviour dials (shared across the kinds that use them).
        public SimScalar TriggerGap;
        /// <summary>
        /// In the catalog only the shielder sets Shielded. Heavy is set on the bruiser, charger,
        /// dummy, warden, the three bosses, Tome and Anvil. TriggerGap, above, stays at its default
        /// of zero on kinds that never set it, such as the bombardier and spitter.
        /// </summary>
        public bool Heavy; public bool Shielded;

        /// <summary>The first room that offers a kind in the roster (0 = never drafted).</summary>
        public int UnlockRoom;

        /// <summary>The roster draw weight: derived from <see cref="Price"/> alone, inversely proportional to it (0 for kinds never drafted) - see <see cref="EnemyCatalog"/>'s derivation.</summary>
        public int Weight;
    }

    /// <summary>
    /// How strongly a facet or ability leans toward each composition theme - integer weightings read by the boss's
    /// pick layer.
    /// </summary>
    public readonly struct ThemeWeights
    {
        /// <summary>
        /// Plain integers with no normalising. default(ThemeWeights) has all four at zero, and that
        /// is what FacetCatalog.AbilityThemes returns for an ability it does not list.
        /// </summary>
        public readonly int SingleTarget, AreaClear, CrowdControl, Support;  // doctrine's INTENDED (not exact) firepower split - weightings, not ratios

        /// <summary>
        /// Argument order is single-target, area-clear, crowd-control, support. The facet table
        /// passes them by position, so new ThemeWeights(1, 3, 0, 0) means area-clear 3.
        /// </summary>
        public ThemeWeights(int singleTarget, int areaClear, int crowdControl, int support)
        {
            SingleTarget = singleTarget;
            AreaClear = areaClear;
            CrowdControl = crowdControl;
            Support = support;
        }

        /// <summary>This set's weighting for <paramref name="theme"/> - the one place the member-to-value map lives.</summary>
        public int For(BotTheme theme) => theme switch
        {
            BotTheme.SingleTarget => SingleTarget,
            BotTheme.AreaClear => AreaClear,
            BotTheme.CrowdControl => CrowdControl,
            BotTheme.Support => Support,
            _ => 0
        };
    }

    /// <summary>
    /// An open, tiered draft choice - every ability's facets share this one shape (a pool of these per ability,
    /// <see cref="FacetCatalog.For"/>): per-tier <c>a</c> and <c>b</c> numbers for tiers 1-3.
    /// </summary>
    public sealed class FacetDef
    {
        /// <summary>
        /// Per-tier a values, read at tier - 1 through Index. The list needs at least three entries
        /// for tier 3 to be readable.
        /// </summary>
        private readonly System.Collections.Generic.IReadOnlyList<SimScalar> _a;
        /// <summary>
        /// Per-tier b values. Facets without a second number get FacetCatalog's shared all-zero
        /// list, so their B returns zero at every tier.
        /// </summary>
        private readonly System.Collections.Generic.IReadOnlyList<SimScalar> _b;

        /// <summary>
        /// Keeps the given list references. The catalog shares one None3 array across most facets.
        /// </summary>
        public FacetDef(FacetId id, AbilityId ability, RuleId rule, ThemeWeights themes, System.Collections.Generic.IReadOnlyList<SimScalar> a, System.Collections.Generic.IReadOnlyList<SimScalar> b)
            => (Id, Ability, Rule, Themes, _a, _b) = (id, ability, rule, themes, a, b);

        /// <summary>
        /// FacetCatalog.Get finds this record at array slot Id - 1.
        /// </summary>
        public FacetId Id { get; }
        /// <summary>
        /// Decides which pool FacetCatalog.BuildPools places this facet in.
        /// </summary>
        public AbilityId Ability { get; }

        /// <summary>
        /// The rule need not share the facet's name: EchoingNova maps to RuleId.Shatter and
        /// Thunderstruck to RuleId.DistantThunder.
        /// </summary>
        public RuleId Rule { get; }

        /// <summary>This facet's doctrine weighting (<see cref="ThemeWeights"/>).</summary>
        public ThemeWeights Themes { get; }

        /// <summary>The tier's <c>a</c> number (damage/count/seconds/radius per facet - the meaning is the facet's own). Tier is 1-3.</summary>
        public SimScalar A(int tier) => _a[Index(tier)];
        /// <summary>The tier's optional <c>b</c> number.</summary>
        public SimScalar B(int tier) => _b[Index(tier)];

        /// <summary>
        /// Range check shared by A and B that turns the 1-based tier into a list index.
        /// </summary>
        private static int Index(int tier)
        {
            // Rejects tier 0, tier 4 and beyond with ArgumentOutOfRangeException before any list
            // is read.
            if (tier < 1 || tier > 3)
                throw new System.ArgumentOutOfRangeException(nameof(tier), tier, "A facet tier is 1-3.");
            // Tier 1 maps to index 0 and tier 3 to index 2.
            return tier - 1;
        }
    }

    /// <summary>
    /// The facet catalog: every ability's draftable facet pool, and each ability's own doctrine weighting
    /// (<see cref="ThemeWeights"/>).
    /// </summary>
    public static class FacetCatalog
    {
        /// <summary>
        /// Bolt has facets in Defs but does not appear in this list, and it has no entry in
        /// Abilities either.
        /// </summary>
        public static IReadOnlyList<AbilityId> Draftable => DraftableAbilities;
        /// <summary>
        /// All facets in id order; Defs[i] holds the facet whose id is i + 1.
        /// </summary>
        public static IReadOnlyList<FacetDef> All => Defs;

        /// <summary>One ability's facet pool - empty for abilities without facets.</summary>
        public static IReadOnlyList<FacetDef> For(AbilityId ability) => Pools.TryGetValue(ability, out var pool) ? pool : Array.Empty<FacetDef>();

        /// <summary>Any facet by id.</summary>
        public static FacetDef Get(FacetId id)
        {
            int index = (int)id - 1;   // None is 0, built facets are 1..n
            // Catches None (index -1) and ids past the table. An id whose numeric value is 5 reads
            // Defs[4], which is Backdraft.
            if (index < 0 || index >= Defs.Length)
                throw new ArgumentException($"No facet '{id}' in the catalog.", nameof(id));
            // Correct only while the order of Defs matches FacetId numbering. Inserting or
            // reordering a row shifts the record behind every later id.
            return Defs[index];
        }

        /// <summary>An ability's intrinsic doctrine (<see cref="ThemeWeights"/>); the default for abilities not listed.</summary>
        public static ThemeWeights AbilityThemes(AbilityId ability) => Abilities.TryGetValue(ability, out var t) ? t : default;

        /// <summary>
        /// Short form of the FacetDef constructor that keeps the table rows aligned.
        /// </summary>
        private static FacetDef Def(FacetId id, AbilityId ability, RuleId rule, ThemeWeights themes, IReadOnlyList<SimScalar> a, IReadOnlyList<SimScalar> b)
            => new FacetDef(id, ability, rule, themes, a, b);

        /// <summary>
        /// Converts three floats to sim scalars for facets whose tiers are fixed here, such as 0.4,
        /// 0.6 and 0.8.
        /// </summary>
        private static SimScalar[] Values(float first, float second, float third)
            => new[] { (SimScalar)first, (SimScalar)second, (SimScalar)third };

        /// <summary>
        /// Converts an integer tier table, such as a Tuning count list or { 30, 45, 60 }, into sim
        /// scalars. The length is kept as given, so a source list needs three entries for tier 3 to
        /// be readable.
        /// </summary>
        private static SimScalar[] Ints(IReadOnlyList<int> values)
        {
            var result = new SimScalar[values.Count];
            for (int i = 0; i < values.Count; i++) result[i] = (SimScalar)values[i];
            return result;
        }

        /// <summary>
        /// The shared b list for single-number facets. It is declared before Defs because static
        /// initialisers run in text order and Defs reads it while being built; placed after, every
        /// such facet would hold null.
        /// </summary>
        private static readonly IReadOnlyList<SimScalar> None3 = new[] { SimScalar.Zero, SimScalar.Zero, SimScalar.Zero };

        /// <summary>Pool order IS declaration order (ids 1..n); each pool is small and contiguous for the common one-ability read.</summary>
        private static readonly FacetDef[] Defs =
        {
            // Bolt
            Def(FacetId.Fork,            AbilityId.Bolt,       RuleId.Fork,                   new ThemeWeights(1, 3, 0, 0), Ints(Tuning.ForkChildrenByTier),        None3),
            Def(FacetId.Pierce,          AbilityId.Bolt,       RuleId.Pierce,                 new ThemeWeights(3, 1, 0, 0), Ints(Tuning.PierceEnemiesByTier),        None3),
            Def(FacetId.Explosive,       AbilityId.Bolt,       RuleId.Explosive,              new ThemeWeights(1, 3, 0, 0), Tuning.ExplosiveRadiusByTier,         None3),
            Def(FacetId.Knockback,       AbilityId.Bolt,       RuleId.Knockback,              new ThemeWeights(1, 0, 2, 1), Tuning.BoltKnockbackMetersByTier,  None3),

            // Flame Wall
            Def(FacetId.Backdraft,       AbilityId.FlameWall,  RuleId.Backdraft,              new ThemeWeights(1, 3, 0, 0), Tuning.BackdraftDamageByTier,  None3),
            Def(FacetId.Firesweep,       AbilityId.FlameWall,  RuleId.Firesweep,              new ThemeWeights(0, 2, 2, 1), Tuning.FiresweepMetersByTier,  Ints(new[] { 2, 3, 4 })),
            Def(FacetId.EscalatingBurn,  AbilityId.FlameWall,  RuleId.EscalatingBurn,         new ThemeWeights(2, 2, 0, 0), Tuning.EscalatingBurnRateByTier,      None3),
            Def(FacetId.FiringLine,      AbilityId.FlameWall,  RuleId.FiringLine,             new ThemeWeights(2, 1, 0, 3), Tuning.FiringLineFractionByTier,   None3),

            // Meteor
            Def(FacetId.Afterfall,       AbilityId.Meteor,     RuleId.Afterfall,              new ThemeWeights(1, 3, 0, 0), Ints(Tuning.AfterfallFragmentsByTier), None3),
            Def(FacetId.ImpactCrater,    AbilityId.Meteor,     RuleId.ImpactCrater,           new ThemeWeights(1, 3, 0, 0), Tuning.ImpactCraterDpsByTier,  None3),
            Def(FacetId.Concussion,      AbilityId.Meteor,     RuleId.Concussion,             new ThemeWeights(1, 0, 3, 1), Tuning.ConcussionSecondsByTier, None3),
            Def(FacetId.RollingBoulder,  AbilityId.Meteor,     RuleId.RollingBoulder,         new ThemeWeights(1, 2, 1, 0), Tuning.RollingBoulderMetersByTier, None3),

            // Cinder Orbit
            Def(FacetId.Corona,          AbilityId.CinderOrbit, RuleId.Corona,                new ThemeWeights(1, 2, 0, 1), Ints(Tuning.CoronaOrbsByTier),          None3),
            Def(FacetId.Slingshot,       AbilityId.CinderOrbit, RuleId.Slingshot,             new ThemeWeights(2, 2, 0, 0), Tuning.SlingshotDamageByTier,         None3),
            Def(FacetId.HeatShove,       AbilityId.CinderOrbit, RuleId.HeatShove,             new ThemeWeights(0, 0, 2, 2), Tuning.HeatShoveMetersByTier,        None3),
            Def(FacetId.SearingBrand,    AbilityId.CinderOrbit, RuleId.SearingBrand,          new ThemeWeights(3, 0, 0, 2), Tuning.SearingBrandFractionByTier,     None3),

            // Frost Nova
            Def(FacetId.EchoingNova,     AbilityId.FrostNova,   RuleId.Shatter,               new ThemeWeights(1, 3, 0, 0), Tuning.EchoingNovaDamageByTier,  None3),
            Def(FacetId.DeepFreeze,      AbilityId.FrostNova,   RuleId.DeepFreeze,            new ThemeWeights(1, 0, 3, 1), Tuning.DeepFreezeSecondsByTier,          None3),
            Def(FacetId.LingeringFrost,  AbilityId.FrostNova,   RuleId.LingeringFrost,        new ThemeWeights(0, 0, 2, 2), Tuning.LingeringFrostDpsByTier, None3),
            Def(FacetId.FrostStep,       AbilityId.FrostNova,   RuleId.FrostStep,             new ThemeWeights(2, 1, 1, 0), Tuning.FrostStepMetersByTier,         None3),

            // Glacial Field
            Def(FacetId.DeepeningCold,   AbilityId.GlacialField, RuleId.DeepeningCold,        new ThemeWeights(2, 2, 0, 0), Tuning.DeepeningColdRateByTier,        None3),
            Def(FacetId.GlacialBastion,  AbilityId.GlacialField, RuleId.GlacialBastion,       new ThemeWeights(0, 0, 0, 3), Tuning.GlacialBastionFractionByTier, None3),
            Def(FacetId.Frostwind,       AbilityId.GlacialField, RuleId.Frostwind,            new ThemeWeights(0, 0, 0, 3), Tuning.FrostwindRecoveryFractionByTier,   None3),
            Def(FacetId.FlashFreeze,     AbilityId.GlacialField, RuleId.FlashFreeze,          new ThemeWeights(0, 1, 3, 1), Tuning.FlashFreezeSecondsByTier,  None3),

            // Ice Effigy
            Def(FacetId.ShatteringEffigy, AbilityId.IceEffigy,  RuleId.ShatteringEffigy,      new ThemeWeights(1, 3, 0, 0), Tuning.ShatteringEffigyDamageByTier,       None3),
            Def(FacetId.FrozenIdol,       AbilityId.IceEffigy,  RuleId.FrozenIdol,            new ThemeWeights(0, 0, 1, 3), Tuning.FrozenIdolHealthFractionByTier,     Tuning.FrozenIdolSecondsByTier),
            Def(FacetId.Sentinel,         AbilityId.IceEffigy,  RuleId.Sentinel,              new ThemeWeights(3, 0, 0, 1), Tuning.SentinelIntervalSecondsByTier,      None3),
            Def(FacetId.Entomb,           AbilityId.IceEffigy,  RuleId.Entomb,                new ThemeWeights(0, 1, 3, 1), Tuning.EntombSecondsByTier,             None3),

            // Arc Beam
            Def(FacetId.Thunderlance,    AbilityId.ArcBeam,    RuleId.Thunderlance,           new ThemeWeights(3, 1, 0, 0), Tuning.ThunderlanceDamageByTier,       None3),
            Def(FacetId.RunningCurrent,  AbilityId.ArcBeam,    RuleId.RunningCurrent,         new ThemeWeights(2, 1, 0, 1), Tuning.RunningCurrentSpeedFractionByTier,   None3),
            Def(FacetId.Surge,           AbilityId.ArcBeam,    RuleId.Surge,                  new ThemeWeights(3, 0, 0, 0), Tuning.SurgeRateByTier,         None3),
            Def(FacetId.Paralysis,       AbilityId.ArcBeam,    RuleId.Paralysis,              new ThemeWeights(1, 0, 3, 0), Tuning.ParalysisSecondsByTier,      None3),

            // Lightning Orb
            Def(FacetId.Magnetic,        AbilityId.LightningOrb, RuleId.Magnetic,             new ThemeWeights(0, 2, 3, 1), Tuning.MagneticRadiusByTier, Tuning.MagneticPullSpeedByTier),
            Def(FacetId.Detonation,      AbilityId.LightningOrb, RuleId.Detonation,           new ThemeWeights(1, 3, 0, 0), Tuning.DetonationDamageByTier,  None3),
            Def(FacetId.Discharge,       AbilityId.LightningOrb, RuleId.Discharge,            new ThemeWeights(2, 2, 0, 0), Tuning.DischargeDamageByTier,     None3),
            Def(FacetId.ChargedTrail,    AbilityId.LightningOrb, RuleId.ChargedTrail,         new ThemeWeights(0, 3, 0, 1), Tuning.ChargedTrailDpsByTier,   None3),

            // Thunderclap
            Def(FacetId.Aftershock,      AbilityId.Thunderclap,  RuleId.Aftershock,           new ThemeWeights(1, 3, 0, 0), Tuning.AftershockDamageByTier,      None3),
            Def(FacetId.Thunderstruck,   AbilityId.Thunderclap,  RuleId.DistantThunder,       new ThemeWeights(0, 1, 3, 0), Tuning.ThunderstruckSecondsByTier,     None3),
            Def(FacetId.StaticGround,    AbilityId.Thunderclap,  RuleId.StaticGround,         new ThemeWeights(0, 3, 0, 1), Tuning.StaticGroundDpsByTier, None3),
            Def(FacetId.Feedback,        AbilityId.Thunderclap,  RuleId.Feedback,             new ThemeWeights(1, 2, 1, 0), Tuning.FeedbackSecondsByTier,         None3),

            // Fixed-value facets, one per ability.
            Def(FacetId.Homing,          AbilityId.Bolt,        RuleId.Homing,                new ThemeWeights(3, 1, 0, 0), Ints(new[] { 30, 45, 60 }),       None3),
            Def(FacetId.UndyingFlame,    AbilityId.FlameWall,   RuleId.UndyingFlame,          new ThemeWeights(0, 3, 0, 0), Values(0.4f, 0.6f, 0.8f),    None3),
            Def(FacetId.Polarity,        AbilityId.Meteor,      RuleId.Polarity,              new ThemeWeights(1, 2, 3, 1), Values(3f, 4.5f, 6f),        None3),
            Def(FacetId.FireDance,       AbilityId.CinderOrbit, RuleId.FireDance,             new ThemeWeights(1, 3, 0, 0), Ints(new[] { 30, 45, 60 }),       None3),
            Def(FacetId.SharpEdge,       AbilityId.FrostNova,   RuleId.SharpEdge,             new ThemeWeights(2, 2, 0, 0), Values(0.3f, 0.45f, 0.6f),   None3),
            Def(FacetId.ImbueFrost,      AbilityId.GlacialField, RuleId.ImbueFrost,           new ThemeWeights(0, 0, 2, 3), Values(0.4f, 0.6f, 0.8f),    None3),
            Def(FacetId.Lifeline,        AbilityId.IceEffigy,   RuleId.Lifeline,              new ThemeWeights(0, 0, 0, 3), Values(0.4f, 0.6f, 0.8f),   None3),
            Def(FacetId.ScatteringBeam,  AbilityId.ArcBeam,     RuleId.ScatteringBeam,        new ThemeWeights(0, 3, 1, 0), Ints(new[] { 30, 45, 60 }),       None3),
            Def(FacetId.Seeking,         AbilityId.LightningOrb, RuleId.Seeking,              new ThemeWeights(1, 3, 0, 0), Ints(new[] { 30, 45, 60 }),       None3),
            Def(FacetId.EyeOfTheStorm,   AbilityId.Thunderclap,  RuleId.EyeOfTheStorm,        new ThemeWeights(3, 1, 0, 0), Values(0.4f, 0.6f, 0.8f),  None3),
        };

        /// <summary>The draftable abilities, in fixed declaration order.</summary>
        private static readonly AbilityId[] DraftableAbilities = { AbilityId.FlameWall, AbilityId.Meteor, AbilityId.CinderOrbit, AbilityId.FrostNova, AbilityId.GlacialField, AbilityId.IceEffigy, AbilityId.ArcBeam, AbilityId.LightningOrb, AbilityId.Thunderclap };

        /// <summary>
        /// Doctrine per draftable ability, keyed by the same nine abilities as DraftableAbilities.
        /// Any ability missing here, Bolt included, reads as all zero through AbilityThemes.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<AbilityId, ThemeWeights> Abilities = new System.Collections.Generic.Dictionary<AbilityId, ThemeWeights>()
        {
            [AbilityId.FlameWall] = new ThemeWeights(singleTarget: 1, areaClear: 3, crowdControl: 1, support: 0),
            [AbilityId.Meteor] = new ThemeWeights(singleTarget: 2, areaClear: 3, crowdControl: 0, support: 0),
            [AbilityId.CinderOrbit] = new ThemeWeights(singleTarget: 1, areaClear: 2, crowdControl: 1, support: 1),
            [AbilityId.FrostNova] = new ThemeWeights(singleTarget: 1, areaClear: 2, crowdControl: 3, support: 0),
            [AbilityId.GlacialField] = new ThemeWeights(singleTarget: 0, areaClear: 2, crowdControl: 2, support: 3),
            [AbilityId.IceEffigy] = new ThemeWeights(singleTarget: 0, areaClear: 1, crowdControl: 2, support: 3),
            [AbilityId.ArcBeam] = new ThemeWeights(singleTarget: 3, areaClear: 1, crowdControl: 0, support: 0),
            [AbilityId.LightningOrb] = new ThemeWeights(singleTarget: 1, areaClear: 3, crowdControl: 1, support: 0),
            [AbilityId.Thunderclap] = new ThemeWeights(singleTarget: 1, areaClear: 2, crowdControl: 3, support: 0),
        };

        /// <summary>
        /// Must stay below Defs. Static fields initialise in text order, and BuildPools reads Defs,
        /// which would still be null if this line ran first.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<AbilityId, FacetDef[]> Pools = BuildPools();

        /// <summary>
        /// Groups facets by ability and keeps Defs order inside each group. The Bolt pool, for
        /// example, comes out as Fork, Pierce, Explosive, Knockback, then Homing from the
        /// fixed-value block.
        /// </summary>
        private static System.Collections.Generic.Dictionary<AbilityId, FacetDef[]> BuildPools()
        {
            var grouped = new System.Collections.Generic.Dictionary<AbilityId, System.Collections.Generic.List<FacetDef>>();
            foreach (var def in Defs)
            {
                // The first facet of an ability creates its list; later ones append to it.
                if (!grouped.TryGetValue(def.Ability, out var list))
                    grouped[def.Ability] = list = new System.Collections.Generic.List<FacetDef>();
                list.Add(def);
            }
            // Turns each list into an array, so For hands out fixed-size pools.
            var pools = new System.Collections.Generic.Dictionary<AbilityId, FacetDef[]>();
            foreach (var kv in grouped)
                pools[kv.Key] = kv.Value.ToArray();
            return pools;
        }
    }

    /// <summary>Geometry and timing rules for the library boss and its summons.</summary>
    public static class HoundRules
    {
        public const int BookCount = 4;
        public const int OrbCount = 4;
        public const int BoltCount = 4;
        /// <summary>
        /// Number of dash legs in one frenzy burst. FrenzyLeg clamps to 0..11, and FrenzyBurstTicks
        /// is this many dash windows.
        /// </summary>
        public const int FrenzyCount = 12;

        // Geometry, kept as sim scalars.
        public static readonly SimScalar LineHalfWidth = SimScalar.FromRaw(2791728640L);      // 0.65
        public static readonly SimScalar BookRadius = SimScalar.FromRaw(12884901888L);        // 3
        public static readonly SimScalar CutoffRadius = SimScalar.FromRaw(17179869184L);      // 4
        public static readonly SimScalar TailInner = SimScalar.Two;          // 2
        public static readonly SimScalar TrailHalfWidth = SimScalar.FromRaw(6442450944L);     // 1.5
        public static readonly SimScalar RushHalfWidth = SimScalar.FromRaw(6442450944L);      // 1.5
        public static readonly SimScalar StormStepHalfWidth = SimScalar.FromRaw(6442450944L); // 1.5
        public static readonly SimScalar LungeHalfWidth = SimScalar.Two;     // 2.0
        public static readonly SimScalar StormStepSweepSeconds = SimScalar.One; // 1
        /// <summary>
        /// Half of the storm-step sweep. StormStepSweepDirection swings from minus to plus this
        /// angle about the locked aim, covering twice this value in all.
        /// </summary>
        public static readonly SimScalar StormStepHalfArc = SimScalar.FromRaw(96636764160L); // 22.5 degrees
        public static readonly SimScalar HowlRange = SimScalar.FromRaw(42949672960L);         // 10
        public static readonly SimScalar OrbRadius = SimScalar.Two;          // 2
        public static readonly SimScalar OrbSpeed = SimScalar.FromRaw(34359738368L);          // 8
        public static readonly SimScalar OrbLifetime = SimScalar.FromRaw(25769803776L);       // 6
        public static readonly SimScalar OrbHitCooldown = SimScalar.One;     // 1
        public static readonly SimScalar PageStormSummonSeconds = SimScalar.Half; // 0.5
        /// <summary>
        /// Frenzy tell before BossLadder scales it by floor.
        /// </summary>
        public static readonly SimScalar FrenzyTellBase = SimScalar.Two;      // 2
        /// <summary>
        /// Base length of one dash window. DashTicks scales it by floor, and every frenzy and
        /// charge timing in ticks is built from that.
        /// </summary>
        public static readonly SimScalar DashSeconds = SimScalar.Half;        // 0.5

        /// <summary>Sweep progress: linear from the window's first tick (0) to its last (1). A one-tick window holds the
        /// start angle.</summary>
        public static SimScalar StormStepSweepProgress(SimScalar elapsed, int durationTicks)
            => SimMath.Clamp(elapsed / (SimScalar)SimMath.Max(1, durationTicks - 1), SimScalar.Zero, SimScalar.One);

        /// <summary>
        /// Progress 0 gives -HalfArc, 0.5 the locked aim itself and 1 gives +HalfArc. Progress is
        /// clamped again here, so out-of-range values cannot swing past the arc. Over a 5-tick
        /// window, StormStepSweepProgress turns elapsed 0 to 4 into 0, 0.25, 0.5, 0.75 and 1, so
        /// the middle tick aims straight along lockedAim.
        /// </summary>
        public static Vec2 StormStepSweepDirection(Vec2 lockedAim, SimScalar progress)
            => BossGeometry.Rotate(lockedAim, -StormStepHalfArc + (SimScalar)2 * StormStepHalfArc * SimMath.Clamp(progress, SimScalar.Zero, SimScalar.One));

        /// <summary>Beam end along the live sweep direction, clamped to the arena wall.</summary>
        public static Vec2 StormStepBeamEnd(Vec2 seat, Vec2 origin, Vec2 lockedAim, SimScalar progress)
            => ArenaEdge(seat, origin, StormStepSweepDirection(lockedAim, progress), SimScalar.Zero);

        /// <summary>Wind-up tell, scaled by floor; the same for every attack.</summary>
        public static SimScalar Tell(BossAttack attack, int floor) => BossLadder.Scaled(Tuning.BossWindUp, floor);

        /// <summary>The lunge-family's straight-line travel in metres.</summary>
        public static SimScalar Reach(BossAttack attack) => attack switch
        {
            BossAttack.HoundBite => (SimScalar)8,
            BossAttack.ChargedSwipe => (SimScalar)6,
            BossAttack.ChainLash => (SimScalar)6,
            _ => SimScalar.FromRaw(51539607552L),               // 12
        };

        /// <summary>
        /// Same floor scaling as Tell, but from the frenzy's own base. This line gives the tell as
        /// a scalar and the next line gives it as a tick count.
        /// </summary>
        public static SimScalar FrenzyTell(int floor) => BossLadder.Scaled(FrenzyTellBase, floor);
        public static int FrenzyTellTicks(int floor) => BossLadder.Ticks(FrenzyTellBase, floor);

        /// <summary>Scaled dash-window and burst lengths in ticks.</summary>
        public static int DashTicks(int floor) => BossLadder.Ticks(DashSeconds, floor);
        /// <summary>
        /// Tick at which a leg's dash begins; with DashTicks 10, leg 3 starts at tick 30.
        /// </summary>
        public static int FrenzyDashStart(int leg, int floor) => leg * DashTicks(floor);
        /// <summary>
        /// Whole burst length; with DashTicks 10, 12 legs take 120 ticks. FrenzyLeg and FrenzyPart
        /// split an elapsed tick count against the same windows, so elapsed 35 is leg 3, 5 ticks
        /// in. Past tick 120 the leg clamps to 11, so its part keeps growing beyond one window.
        /// </summary>
        public static int FrenzyBurstTicks(int floor) => FrenzyCount * DashTicks(floor);

        /// <summary>A leg's index within the frenzy burst (0-11).</summary>
        public static int FrenzyLeg(SimScalar elapsed, int floor)
            => SimMath.Clamp((int)(elapsed / (SimScalar)DashTicks(floor)), 0, FrenzyCount - 1);
        /// <summary>Time elapsed within the leg's own dash.</summary>
        public static SimScalar FrenzyPart(SimScalar elapsed, int floor)
            => elapsed - (SimScalar)FrenzyDashStart(FrenzyLeg(elapsed, floor), floor);

        /// <summary>
        /// Linear travel from from to to across one dash window, with ticks clamped to the window.
        /// With DashTicks 10, tick 5 gives the midpoint and tick 14 stays at to.
        /// </summary>
        public static Vec2 ChargePosition(Vec2 from, Vec2 to, SimScalar ticks, int floor) => from + (to - from) * SimMath.Clamp(ticks / (SimScalar)DashTicks(floor), SimScalar.Zero, SimScalar.One);

        /// <summary>A frenzy leg's endpoint: the arena wall along the direction from <paramref name="from"/> to <paramref name="to"/>.</summary>
        public static Vec2 FrenzyWallPoint(Vec2 seat, Vec2 from, Vec2 to)
            => ArenaEdge(seat, from, (to - from).Normalized(), SimScalar.Zero);

        /// <summary>
        /// Distance along direction from from to the circle about seat whose radius is the arena
        /// radius minus bodyRadius. direction must be unit length for the quadratic below to hold.
        /// </summary>
        public static Vec2 ArenaEdge(Vec2 seat, Vec2 from, Vec2 direction, SimScalar bodyRadius)
        {
            Vec2 delta = from - seat;
            // Shrinking the radius by the body's radius stops the body's centre early enough that
            // its edge meets the wall. The beam and frenzy callers pass zero, so they reach the
            // wall itself.
            SimScalar bound = Tuning.BossArenaRadius - bodyRadius;
            SimScalar dot = Vec2.Dot(delta, direction);
            // Positive root of t² + 2·dot·t + |delta|² − bound² = 0. Example with seat at the
            // origin, bound 10 and from at (3,0): direction (1,0) gives dot 3, sqrt(9 + 100 − 9) =
            // 10, distance 7 and end (10,0); direction (−1,0) gives dot −3, distance 13 and end
            // (−10,0). The inner Max clamps a negative discriminant when from is outside and the
            // ray misses.
            SimScalar distance = -dot + SimMath.Sqrt(SimMath.Max(SimScalar.Zero, dot * dot + bound * bound - delta.LengthSquared));
            // A negative distance, possible when from is already past the bound, returns from
            // unchanged instead of stepping backward.
            return from + direction * SimMath.Max(SimScalar.Zero, distance);
        }

        /// <summary>A rack's footprint around the seat, by index.</summary>
        public static Obb RackFootprint(Vec2 seat, int index)
        {
            // Degrees to radians. Index 0 faces 225°, then 315°, 405° (the same as 45°) and 135°,
            // so indices 0 to 3 put one rack in each quadrant.
            var orientation = (SimScalar)(225 + 90 * index) * (SimMath.Pi / (SimScalar)180);
            // The axis negates the sine, so in a y-up frame the angle above turns clockwise.
            return new Obb(BossRules.StackCentre(seat, index), new Vec2(SimMath.Cos(orientation), -SimMath.Sin(orientation)), SimScalar.FromRaw(3178275840L) /* 0.74 */, SimScalar.FromRaw(1589137920L) /* 0.37 */);
        }
    }
}
