namespace Conflux.Sim
{
    /// <summary>
    /// One remembered pairing: the tick its reaction resolved and the geometry each
    /// side drew — shapes only, so it can be replayed later without holding on to
    /// anything that tick might free. A frost partner is recorded with its patch.
    /// </summary>
    public struct StrikeLabel
    {
        public int Tick;
        public ReactedState Reaction;
        public Capsule A;
        public HazardState Grate;
        public Capsule B;
        public bool HasThird;
        public Capsule Third;
        public FrostPatch? Frost;

        /// <summary>
        /// Labels a Conflux burst against every frost patch that touches both the
        /// burst and the third shape. True when any label was added.
        /// </summary>
        internal static bool AddFrostTrio(SimWorld world, in Capsule burst, in Capsule third)
        {
            int before = world.StrikeLabels.Count;
            Add(world, ReactedState.Conflux, Partner.Frost, in burst, true, third);
            return world.StrikeLabels.Count > before;
        }

        internal static void Add(SimWorld world, ReactedState reaction, in Partner a,
            in Capsule b, bool hasThird = false, Capsule third = default)
        {
            // A None partner adds no label.
            if (a.IsNone) return;
            if (a.Kind == PartnerKind.Frost)
            {
                // Every frost patch the shape (and the third, if any) touches gets its
                // own label, up to eight.
                var patches = world.Boss?.Lich?.Frost;
                if (patches == null) return;
                int count = 0;
                // At most eight frost labels are added per call, in patch list order.
                for (int i = 0; i < patches.Count && count < 8; i++)
                {
                    var patch = patches[i];
                    if (!LichFrost.Touches(in patch, in b, out _)) continue;
                    // With a third shape, a patch must touch both shapes to be labelled.
                    if (hasThird && !LichFrost.Touches(in patch, in third, out _)) continue;
                    world.AddStrikeLabel(new StrikeLabel
                    {
                        Tick = world.Tick,
                        Reaction = reaction,
                        A = LichFrost.Footprint(in patch),
                        B = b,
                        HasThird = hasThird,
                        Third = third,
                        Frost = patch,
                    });
                    count++;
                }
                return;
            }
            world.AddStrikeLabel(new StrikeLabel
            {
                Tick = world.Tick,
                Reaction = reaction,
                A = Partners.ShapeOf(in a, world.Tick),
                Grate = a.Kind == PartnerKind.Hazard ? a.Hazard : null,
                B = b,
                HasThird = hasThird,
                Third = third,
            });
        }
    }
}
