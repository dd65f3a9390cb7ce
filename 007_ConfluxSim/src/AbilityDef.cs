namespace Conflux.Sim
{
    /// <summary>
    /// One mutable definition object, shared by every caller through the catalogs. Writing to a
    /// field changes the ability for the whole simulation.
    /// </summary>
    public sealed class AbilityDef
    {
        public AbilityId Id;
        public Element Element;
        public Body Body;
        public AbilityForm Form;
        public SimScalar Damage;
        public SimScalar Cooldown;
        public SimScalar TickInterval;
        public SimScalar Duration;
        public SimScalar Speed;
        public SimScalar Radius;
        public SimScalar Length;          // line shape and beam length
        public int Pierce;               // hits allowed beyond the first target
        public SimScalar Delay;           // burst arrival delay
        public SimScalar SplashRadius;    // meteor secondary splash
        public SimScalar Knockback;
        public ZoneShape Shape;
        public BurstOrigin Origin;
        public SimScalar Reach;           // per-ability range; see Tuning.BasicReach
        public SimScalar MaxRange = Tuning.CastRange; // move-drag cast limit

        /// <summary>
        /// The distance the projectile's centre may travel before it lands: its
        /// reach, less the caster's body and twice the given radius.
        /// </summary>
        public SimScalar TravelBudget(SimScalar radius)
        {
            // Example: Reach 10, PlayerRadius 0.5, radius 0.35 gives 10 - 0.5 - 0.7 = 8.8. A
            // budget that would go negative is clamped to zero.
            return SimMath.Max(SimScalar.Zero, Reach - Tuning.PlayerRadius - SimScalar.FromRaw(2L << SimScalar.FractionBits) * radius);
        }

        /// <summary>The whole ticks that budget buys at this projectile's speed.</summary>
        public int ReachTicks(SimScalar radius)
        {
            // Rounded up so the projectile's travel reaches the budget. A Speed of zero would
            // divide by zero here, so only projectiles should call this.
            return (int)SimMath.Ceiling(TravelBudget(radius) / (Speed * Tuning.TickSeconds));
        }

        /// <summary>Area hits fire on a cadence, every TickInterval seconds.</summary>
        public bool HitsOnTicks
        {
            get { return Body == Body.Zone || Body == Body.Aura || Body == Body.Beam; }
        }

        /// <summary>The steady damage rate of an area hit; zero for anything else.</summary>
        public SimScalar DamagePerSecond
        {
            // Example: FlameWall deals 10 per tick. With a TickInterval of 0.5 s that is 20 per
            // second. A zero interval yields zero here instead of dividing.
            get { return HitsOnTicks && TickInterval > SimScalar.Zero ? Damage / TickInterval : SimScalar.Zero; }
        }

        /// <summary>
        /// What a hit is worth: an area hit's rate over Tuning.HitValueSeconds,
        /// and any other hit its Damage.
        /// </summary>
        public SimScalar HitValue
        {
            // An area hit's value is its rate over a fixed number of seconds. This puts area hits
            // and single hits on one scale that callers can compare.
            get { return HitsOnTicks ? DamagePerSecond * Tuning.HitValueSeconds : Damage; }
        }
    }
}
