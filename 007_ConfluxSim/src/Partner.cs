namespace Conflux.Sim
{
    /// <summary>
    /// What a hit reacts with: an effect, a hazard, an orbiting orb, an
    /// enemy attack, a recent burst, or frost.
    /// </summary>
    internal readonly struct Partner
    {
        public readonly PartnerKind Kind;
        public readonly EffectState Effect;
        public readonly HazardState Hazard;

        // An orbiting orb, the moving reacting shape.
        public readonly OrbitState Orbit;
        public readonly int Orb;
        public readonly Capsule OrbShape;

        public readonly EnemyAttackDecl Attack;

        public readonly RecentBurst Burst;

        private Partner(PartnerKind kind, EffectState effect, HazardState hazard,
            OrbitState orbit = null, int orb = 0, Capsule orbShape = default,
            EnemyAttackDecl attack = default, RecentBurst burst = default)
        {
            Kind = kind; Effect = effect; Hazard = hazard;
            Orbit = orbit; Orb = orb; OrbShape = orbShape;
            Attack = attack;
            Burst = burst;
        }

        public static Partner None => default;
        public static Partner Of(RecentBurst burst) => new Partner(PartnerKind.Burst, null, null, burst: burst);
        public static Partner Of(EffectState effect) => new Partner(PartnerKind.Effect, effect, null);
        public static Partner Of(HazardState hazard) => new Partner(PartnerKind.Hazard, null, hazard);
        public static Partner Frost => new Partner(PartnerKind.Frost, null, null);
        public static Partner Of(OrbitState orbit, int orb, Capsule shape)
            => new Partner(PartnerKind.Orb, null, null, orbit: orbit, orb: orb, orbShape: shape);

        public static Partner Of(in EnemyAttackDecl attack)
            => new Partner(PartnerKind.EnemyAttack, null, null, attack: attack);

        /// <summary>
        /// A default struct has Kind Effect with no effect, which is what None is, so the check
        /// also needs Effect to be null.
        /// </summary>
        public bool IsNone => Kind == PartnerKind.Effect && Effect == null;

        /// <summary>
        /// An effect partner with no effect gives id 0 instead of throwing.
        /// </summary>
        public int Id =>
            Kind == PartnerKind.Burst ? Burst.Id :
            Kind == PartnerKind.Effect ? (Effect?.Id ?? 0) :
            Kind == PartnerKind.Hazard ? Hazard.Id :
            Kind == PartnerKind.Orb ? Orbit.Id :
            Kind == PartnerKind.EnemyAttack ? Attack.SourceKey : 0;

        public Element Element =>
            Kind == PartnerKind.Burst ? Burst.Element :
            Kind == PartnerKind.Effect ? Effect.Element :
            Kind == PartnerKind.Hazard ? Partners.ElementOf(Hazard) :
            Kind == PartnerKind.Orb ? Element.Fire :
            Kind == PartnerKind.EnemyAttack ? Attack.Element : Element.Frost;
    }
}
