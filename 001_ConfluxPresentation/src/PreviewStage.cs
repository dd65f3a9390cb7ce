/*
 * Builds preview stages. A stage is a plain record that tells a card preview where to put the
 * caster, the aim point, the dummies and the framing, and how many ticks to press the key and to
 * loop. TryFor and TryForUltimate check a run member and card, build the kit and hand off to For
 * or ForUltimate. Those call Lay or LayUltimate to place everything by preview layout and facet,
 * and to get back a window in ticks. Lay may instead return 0, which leaves the length to the
 * ability's delay and duration. For turns window, press length and ability life into LoopTicks,
 * GalleryTicks and HoldTicks, in that order, because a repeating stage's hold depends on the
 * finished loop. Positions go through V, seconds through T at 30 ticks a second, and circles
 * through Ring.
 */
using System;
using System.Collections.Generic;
using Conflux.Sim;
using FacetId = Conflux.Sim.FacetId;

namespace Conflux.Presentation
{
    /// <summary>
    /// One card's preview: where the caster stands, where the cast lands, the
    /// dummies around it, the framing, and how long the loop runs.
    /// </summary>
    public sealed class PreviewStage
    {
        /// <summary>
        /// Class, Kit, Cast and Facet are copied in by For or ForUltimate; Lay can later swap Kit
        /// for a stripped copy when the facet is ShatteringEffigy.
        /// </summary>
        public ClassId Class;
        public KitSpec Kit;
        public AbilityId Cast;
        public FacetId Facet;
        /// <summary>
        /// Caster, Aim, Dummies and Focus are positions set by the layout switch; Focus and
        /// Distance are the framing.
        /// </summary>
        public Vec2 Caster;
        public Vec2 Aim;
        public Vec2[] Dummies;
        public Vec2 Focus;
        /// <summary>
        /// Always clamped between MinLoop and MaxLoop by For and ForUltimate, whatever window the
        /// layout returns.
        /// </summary>
        public int LoopTicks;
        /// <summary>
        /// A layout may preset this to force the press length; For then overwrites it, either with
        /// the press length or, for a repeating stage, with the loop minus the cast tick minus
        /// Settle.
        /// </summary>
        public int HoldTicks;
        /// <summary>
        /// Never below LoopTicks and never above GalleryMax; StretchForGallery copies it into
        /// LoopTicks.
        /// </summary>
        public int GalleryTicks;

        /// <summary>A second cast made at a point of its own, at <see cref="ThenTick"/>.</summary>
        public AbilityId Then;
        /// <summary>
        /// A tick counted from the start of the loop, like CastTick: FiringLine sets 15 directly,
        /// and ImbueFrost sets FirstTick + T(0.7) = 24.
        /// </summary>
        public int ThenTick;

        /// <summary>The same cast made again at this tick.</summary>
        public int RecastTick;

        /// <summary>
        /// Points paired with RouteTick; DashTick is set alongside them by FireDance, where both
        /// are 21, and by RunningCurrent, which dashes at 48 after its route starts at 9.
        /// </summary>
        public Vec2[] Route;
        public int RouteTick;
        public int DashTick;
        /// <summary>
        /// Successive sets of ally positions; GlacialBastion gives two sets of three, with AllyTick
        /// 15 as the switch.
        /// </summary>
        public Vec2[][] Allies;
        public int AllyTick;
        /// <summary>
        /// Zero unless a layout sets it; EnemiesAttack is set true only by AuraInterrupt,
        /// FrozenIdol and the shared Effigy setup, and ShatteringEffigy turns it off again.
        /// </summary>
        public float EnemySpeed;
        public bool EnemiesAttack;
        /// <summary>
        /// Set only by the Bolt layout, true for every facet but Knockback, and it switches
        /// HoldTicks to the repeat formula in For and StretchForGallery.
        /// </summary>
        public bool Repeats;
        /// <summary>
        /// Stays 0 unless a layout sets it: Sentinel uses 15 and ShatteringEffigy 50.
        /// FoeHealthByTarget is only filled by EscalatingBurn.
        /// </summary>
        public int FoeHealth;
        public int[] FoeHealthByTarget;
        /// <summary>
        /// Starts empty, so a stage built straight through For or ForUltimate carries an empty
        /// array; TryFor and TryForUltimate fill it from the member.
        /// </summary>
        public int[] Learned = Array.Empty<int>();
        /// <summary>
        /// Starts at the same value as DefaultDistance, but every layout branch in Lay and
        /// LayUltimate sets it again.
        /// </summary>
        public float Distance = 10.5f;

        /// <summary>
        /// The default CastTick, and the base that most layout windows and recast ticks are counted
        /// from.
        /// </summary>
        public const int FirstTick = 3;
        public const float DefaultDistance = 10.5f;

        // 3-6 seconds.
        private const int MinLoop = 90;
        private const int MaxLoop = 180;

        // The gallery holds longer than a loop: up to twelve seconds.
        private const int GalleryMax = 360;

        /// <summary>
        /// The tick the main cast is pressed on. Polarity, Concussion and FrostStep move it later,
        /// and when Lay returns 0 that later start is added into the loop length.
        /// </summary>
        public int CastTick = FirstTick;

        /// <summary>
        /// Only ForUltimate sets these; LayUltimate's fallback framing reads UltimateFacet and adds
        /// 3 to Distance for options 1 and 2.
        /// </summary>
        public int UltimateFacet;
        public int UltimateTier = 1;

        /// <summary>
        /// Ticks left at the end of a repeating loop before it starts over.
        /// </summary>
        public const int Settle = 24;

        // A tap: the key is pressed and let go.
        private const int Tap = 27;

        // After the cast finishes, a beat to show what it left behind.
        private const int PlayOut = 45;

        // The gallery's tail after the cast.
        private const int Extra = 90;

        // How long the key is held for an ultimate.
        private const int UltimatePress = 6;

        /// <summary>
        /// The radius of the ShatteringEffigy ring, and also the base half-gap of the
        /// ScatteringBeam outer pair.
        /// </summary>
        public const float ShatterRing = 1.25f;

        /// <summary>
        /// Returns false, with stage null, for a null member, a card with no ability, or any card
        /// kind other than NewAbility, NewFacet or TierUp. Otherwise the stage is built from the
        /// member's kit with the card applied, so it shows the kit as it would be after taking the
        /// card.
        /// </summary>
        public static bool TryFor(RunPlayer member, in Card card, out PreviewStage stage)
        {
            stage = null;
            if (member == null || card.Ability == AbilityId.None) { return false; }
            if (card.Kind != CardKind.NewAbility && card.Kind != CardKind.NewFacet
                && card.Kind != CardKind.TierUp)
            {
                return false;
            }

            // card.Facet may be None, in which case For takes the first facet the new kit holds
            // for the ability.
            stage = For(member.Class, KitSpec.Of(member).With(in card), card.Ability, card.Facet);
            // Set after For returns, so nothing inside For or Lay reads Learned.
            stage.Learned = LearnedPastStart(member);
            return true;
        }

        /// <summary>
        /// A loop for an ultimate option, cast with the member's kit.
        /// </summary>
        public static bool TryForUltimate(RunPlayer member, AbilityId ultimate,
            int facet, out PreviewStage stage, int tier = 1)
        {
            // Options outside 0 to 2 are rejected, matching the three menu options. The kit is
            // built with an empty new Card, then its Ultimate and UltimateFacet are overwritten so
            // the ultimate cast uses the option being previewed.
            stage = null;
            if (member == null || !UltimateCatalog.IsUltimate(ultimate)) { return false; }
            if (facet < 0 || facet > 2) { return false; }

            var card = new Card();
            var kit = KitSpec.Of(member).With(in card);
            kit.Ultimate = ultimate;
            kit.UltimateFacet = facet;
            stage = ForUltimate(member.Class, kit, ultimate, facet, tier);
            stage.Learned = LearnedPastStart(member);
            return true;
        }

        /// <summary>
        /// Copies member.Learned from index 1 on, dropping the first entry; a list of zero or one
        /// entries gives an empty array.
        /// </summary>
        private static int[] LearnedPastStart(RunPlayer member)
        {
            var learned = new List<int>();
            for (var i = 1; i < member.Learned.Count; i++) { learned.Add(member.Learned[i]); }
            return learned.ToArray();
        }

        /// <summary>
        /// Asks the catalog about Cast, so it holds for stages from ForUltimate and for any For
        /// stage whose cast the catalog counts as an ultimate.
        /// </summary>
        public bool IsUltimate => UltimateCatalog.IsUltimate(Cast);

        /// <summary>A loop for an ultimate and one of the three options the menu offers.</summary>
        public static PreviewStage ForUltimate(ClassId cls, KitSpec kit,
            AbilityId ultimate, int option, int tier = 1)
        {
            // HoldTicks is fixed at UltimatePress, 6, and ForUltimate does not go through For, so
            // no tap, beam, recast or repeat rule applies here. Cast must be set before
            // LayUltimate runs, because its fallback reads the ability radius from it.
            var stage = new PreviewStage
            {
                Class = cls,
                Kit = kit,
                Cast = ultimate,
                UltimateFacet = option,
                UltimateTier = tier,
                HoldTicks = UltimatePress,
            };

            var window = LayUltimate(stage, EffectLook.UltimatePreviewLayoutOf(ultimate, option));
            // Every LayUltimate branch returns FirstTick plus a time, so the window is never 0.
            // AuraDash gives 3 + T(2.8) = 87, which is raised to 90; the fallback gives 3 + 120 =
            // 123, which stays. The gallery equals the loop, so StretchForGallery changes nothing
            // for an ultimate.
            stage.LoopTicks = Math.Clamp(window, MinLoop, MaxLoop);
            stage.GalleryTicks = stage.LoopTicks;
            return stage;
        }

        /// <summary>
        /// Frames an ultimate and says how many ticks to hold it over.
        /// </summary>
        private static int LayUltimate(PreviewStage s, PreviewLayout layout)
        {
            // Each case sets caster, aim, dummies and framing and returns the end tick; any layout
            // not listed falls through to the two-ring fallback below the switch.
            switch (layout)
            {
                case PreviewLayout.AuraInterrupt:
                    // Enemies close on the caster and attack.
                    s.Caster = V(0f, -0.6f);
                    s.Aim = V(0f, 1f);
                    s.Dummies = new[]
                    {
                        V(-1.8f, -1.4f), V(1.8f, -1.2f), V(-2.2f, 1.2f), V(1.4f, 2f),
                    };
                    // Speed 3 together with EnemiesAttack makes this the only ultimate layout
                    // whose dummies move and attack.
                    s.EnemySpeed = 3f;
                    s.EnemiesAttack = true;
                    s.Focus = V(0f, -1.2f);
                    s.Distance = 17.5f;
                    return FirstTick + T(4f);

                case PreviewLayout.AuraDash:
                    s.Caster = V(-6.4f, -0.6f);
                    s.Aim = V(4f, -0.6f);
                    s.Dummies = new[]
                    {
                        V(-4.6f, 1.6f), V(-1.2f, -1.6f), V(0.8f, 0.9f), V(3f, -0.9f), V(5.2f, 0.6f),
                    };
                    s.Focus = V(-0.4f, -1.3f);
                    s.Distance = 17.5f;
                    return FirstTick + T(2.8f);

                case PreviewLayout.AuraDraw:
                    s.Caster = V(0f, -0.4f);
                    s.Aim = V(0f, 1.5f);
                    // Six dummies 5.2 from the caster's spot, at 60, 120, 180, 240, 300 and 360
                    // degrees.
                    s.Dummies = Ring(V(0f, -0.4f), 5.2f, 6, startDegrees: 60f);
                    s.Focus = V(0f, -1.15f);
                    s.Distance = 17.5f;
                    return FirstTick + T(3.6f);

                case PreviewLayout.Strike:
                    s.Caster = V(-4.6f, -1.2f);
                    s.Aim = V(0.6f, 0.2f);
                    s.Dummies = new[]
                    {
                        V(-0.4f, 0f), V(1.4f, -1.2f), V(1.2f, 1.4f), V(2.9f, 0.3f), V(-1.6f, 1.6f),
                    };
                    s.Focus = V(-0.6f, 0f);
                    s.Distance = 12.5f;
                    return FirstTick + T(3.4f);

                case PreviewLayout.StrikeLine:
                    s.Caster = V(-5.4f, -0.4f);
                    s.Aim = V(3.8f, 0.4f);
                    s.Dummies = new[]
                    {
                        V(-2.4f, -0.1f), V(0.2f, 0.5f), V(1.6f, -0.9f), V(3.8f, 0.4f),
                    };
                    s.Focus = V(-0.6f, 0f);
                    s.Distance = 13f;
                    return FirstTick + T(3.4f);
            }

            // Every other layout: two rings of dummies round the caster, framed by
            // the ultimate's radius.
            s.Caster = V(0f, -0.4f);
            s.Aim = V(0f, 1.5f);
            // The inner four sit 2.3 out at 0, 90, 180 and 270 degrees and the outer four 4.2 out
            // at 45, 135, 225 and 315, so the rings interleave; eight dummies in all, copied inner
            // first, then outer.
            var near = Ring(V(0f, -0.4f), 2.3f, 4, startDegrees: 0f);
            var far = Ring(V(0f, -0.4f), 4.2f, 4, startDegrees: 45f);
            s.Dummies = new Vec2[near.Length + far.Length];
            near.CopyTo(s.Dummies, 0);
            far.CopyTo(s.Dummies, near.Length);
            // Framing widens with the ability's radius: a radius of 3 gives Distance 14.5, or 17.5
            // for options 1 and 2.
            var radius = (float)AbilityCatalog.Get(s.Cast).Radius;
            s.Focus = V(0f, -1.15f);
            s.Distance = 11.5f + radius;

            if (s.UltimateFacet > 0) { s.Distance += 3f; }
            return FirstTick + T(4f);
        }

        /// <summary>
        /// Frames <paramref name="cast"/> for the member's kit: where it is cast
        /// from, where it lands, and how long the loop holds over it.
        /// </summary>
        public static PreviewStage For(ClassId cls, KitSpec kit, AbilityId cast,
            FacetId facet = FacetId.None)
        {
            // Read before any layout work; its Delay, Duration and Body decide the press length
            // and the life, and those set the loop when Lay returns 0.
            var ability = AbilityCatalog.Get(cast);
            // With no facet given, the first facet the kit holds for this cast is used, or None if
            // there is none, which sends Lay to each layout's plain branch.
            if (facet == FacetId.None) { facet = FirstFacet(kit, cast); }

            var stage = new PreviewStage { Class = cls, Kit = kit, Cast = cast, Facet = facet };
            // Lay may set HoldTicks, RecastTick, CastTick and Repeats as well as positions, so
            // every step below must run after it.
            var window = Lay(stage, EffectLook.PreviewLayoutOf(cast), facet);

            // Hold for as long as the ability's delay and duration last, rounded up.
            var life = (int)SimMath.Ceiling((ability.Delay + ability.Duration) * (SimScalar)30);
            // held marks a Beam body. With no preset hold, a beam is pressed for its duration in
            // ticks, rounded up, and anything else for a Tap of 27; Knockback presets 27 itself,
            // and FiringLine presets 6.
            var held = ability.Body == Body.Beam;

            // A stage's own hold wins; an area cast is held for its duration, and
            // anything else is tapped.
            var pressed = stage.HoldTicks > 0 ? stage.HoldTicks
                : held ? (int)SimMath.Ceiling(ability.Duration * (SimScalar)30)
                : Tap;

            // Let go of the key a little before the recast.
            if (stage.RecastTick > 0)
            {
                // This keeps the key released at least 2 ticks before the recast. With Backdraft,
                // RecastTick = 3 + 36 = 39, so pressed is at most 34.
                pressed = Math.Min(pressed, stage.RecastTick - stage.CastTick - 2);
            }

            // With a layout window the loop is just that window, clamped. With 0 it is the cast
            // tick plus the longer of press and life plus PlayOut: a bolt tapped at tick 3 with a
            // life of 20 gives 3 + 27 + 45 = 75, raised to 90.
            stage.LoopTicks = window > 0
                ? Math.Clamp(window, MinLoop, MaxLoop)
                : Math.Clamp(stage.CastTick + Math.Max(pressed, life) + PlayOut, MinLoop, MaxLoop);

            // The gallery runs longer.
            stage.GalleryTicks = window > 0
                ? Math.Min(Math.Max(window, MinLoop), GalleryMax)
                : Math.Clamp(stage.CastTick + Math.Max(pressed, life) + Extra,
                    stage.LoopTicks, GalleryMax);

            // Set last because a repeating stage needs the final LoopTicks: a 90-tick loop cast at
            // 3 holds for 90 - 3 - 24 = 63 ticks, leaving Settle ticks at the end. A non-repeating
            // stage keeps pressed, which the recast rule may already have cut.
            stage.HoldTicks = stage.Repeats
                ? stage.LoopTicks - stage.CastTick - Settle
                : pressed;

            // GalleryTicks is never below LoopTicks here. With a window it is the window raised to
            // 90 and capped at 360; without one it adds Extra instead of PlayOut, so the tapped
            // bolt above gets 3 + 27 + 90 = 120.
            return stage;
        }

        /// <summary>Lets the stage run the length of the ability, not just the loop.</summary>
        public void StretchForGallery()
        {
            // Needs GalleryTicks already set by For or ForUltimate. A repeating stage has its hold
            // worked out again against the longer loop: a 120-tick gallery cast at 3 holds 93. A
            // non-repeating hold is left as it was, and calling this twice gives the same result.
            LoopTicks = GalleryTicks;
            if (Repeats) { HoldTicks = LoopTicks - CastTick - Settle; }
        }

        /// <summary>
        /// The kit with every facet of <paramref name="ability"/> but
        /// <paramref name="facet"/> removed: the stage should show what the chosen
        /// facet does, alone.
        /// </summary>
        internal static KitSpec Keeping(KitSpec kit, AbilityId ability, FacetId facet)
        {
            // A null kit gives a null result, which FirstFacet and Tier then treat as holding
            // nothing.
            if (kit == null) { return null; }

            // kit is only read here; a fresh KitSpec with fresh entries is built and returned.
            var stripped = new KitSpec();
            foreach (var entry in kit.Entries)
            {
                // Every entry is kept, in order; only the facets of the matching ability are
                // filtered, so that ability keeps an entry with no facets if it lacks the chosen
                // one.
                var kept = new KitSpec.Entry(entry.Ability);
                for (var i = 0; i < entry.Facets.Count; i++)
                {
                    if (entry.Ability == ability && entry.Facets[i] != facet) { continue; }
                    // Facets and Tiers are parallel lists, so each kept facet takes the tier at
                    // the same index.
                    kept._facets.Add(entry.Facets[i]);
                    kept._tiers.Add(entry.Tiers[i]);
                }

                stripped.Add(kept);
            }

            return stripped;
        }

        /// <summary>
        /// Positions the dummies and returns how long the whole stage needs, in ticks,
        /// or 0 to let the ability's own length decide.
        /// </summary>
        private static int Lay(PreviewStage s, PreviewLayout layout, FacetId facet)
        {
            // A case is picked by the cast's preview layout, then branches by facet; the plain
            // branch at the end of each case covers None and any facet not named. Returning 0
            // leaves the loop to press length and ability life in For; any other value is the
            // window For clamps.
            switch (layout)
            {
                case PreviewLayout.Bolt:
                {
                    // Bolts loop by default. Knockback below turns this off.
                    s.Repeats = true;
                    if (facet == FacetId.Homing)
                    {
                        s.Caster = V(-6f, 0f);
                        s.Aim = V(5f, 0f);
                        s.Dummies = new[] { V(5f, -5f), V(-6.8f, 2.5f), V(-6.8f, -3f) };
                        s.Focus = V(-0.8f, -2f);
                        s.Distance = 18f;
                    }
                    else if (facet == FacetId.Fork)
                    {
                        // Four of the five dummies sit 4.2 from the target, at 45, 75, 105 and 135
                        // degrees, an even 30-degree fan above the first dummy, which sits on the
                        // target.
                        var target = V(0f, -0.6f);
                        s.Caster = V(0f, -3.8f);
                        s.Aim = target;
                        s.Dummies = new[] { target, target + V(-2.97f, 2.97f),
                            target + V(2.97f, 2.97f),
                            target + V(-1.09f, 4.06f),
                            target + V(1.09f, 4.06f) };
                        s.Focus = V(0f, 0.9f);
                        s.Distance = 12f;
                    }
                    else if (facet == FacetId.Pierce)
                    {
                        s.Caster = V(-6f, 0f);
                        s.Aim = V(0f, 0f);
                        // Five dummies in a row on the flight line from the caster at x -6, 1.5
                        // apart, running from x -3 past the aim point to x 3.
                        s.Dummies = new[] { V(-3f, 0f), V(-1.5f, 0f), V(0f, 0f), V(1.5f, 0f), V(3f, 0f) };
                        s.Focus = V(-1.2f, 0.3f);
                        s.Distance = DefaultDistance;
                    }
                    else if (facet == FacetId.Explosive)
                    {
                        s.Caster = V(0f, -3.8f);
                        s.Aim = V(0f, 0f);
                        s.Dummies = new[] { V(0f, 0f), V(-1.5f, 0.4f), V(1.5f, 0.4f),
                            V(0f, 1.3f), V(3f, 1.3f) };
                        s.Focus = V(0f, -0.3f);
                        s.Distance = 10f;
                    }
                    else if (facet == FacetId.Knockback)
                    {
                        // Held for a tap rather than repeated.
                        s.Repeats = false;
                        // The preset makes For use 27 as the press, and with Repeats false For
                        // keeps that value as HoldTicks.
                        s.HoldTicks = Tap;
                        s.Caster = V(0f, -3.8f);
                        s.Aim = V(0f, -1f);
                        s.Dummies = new[] { V(0f, -1f), V(-1.7f, -0.6f), V(1.7f, -0.6f) };
                        s.Focus = V(0f, 0.4f);
                        s.Distance = DefaultDistance;
                    }
                    else
                    {
                        s.Caster = V(0f, -3.8f);
                        s.Aim = V(0f, 0f);
                        s.Dummies = new[] { V(0f, 0f), V(-1.4f, 0.7f), V(1.4f, 0.7f) };
                        s.Focus = V(0f, -0.6f);
                        s.Distance = 10f;
                    }
                    // Every bolt branch returns 0, so a bolt's loop comes from tap length and
                    // ability life, and a repeating bolt's hold is then worked out from that loop.
                    return 0;
                }

                case PreviewLayout.Wall:
                    if (facet == FacetId.Firesweep)
                    {
                        s.Caster = V(-7.5f, 0f);
                        s.Aim = V(-4.5f, 0f);
                        s.Dummies = new[] { V(-1.5f, -1.6f), V(0.5f, 0.9f),
                            V(2.5f, -0.8f), V(4.5f, 1.6f) };
                        s.Focus = V(2.5f, 0f);
                        s.Distance = 12.5f;
                        return FirstTick + T(3.2f);
                    }
                    if (facet == FacetId.FiringLine)
                    {
                        // A short press, then a second cast of its own.
                        s.Caster = V(0f, -4.4f);
                        s.Aim = V(0f, -2f);
                        s.Dummies = new[] { V(0f, 2.3f), V(-1.3f, 2.8f), V(1.3f, 2.8f) };
                        s.Focus = V(0f, -0.4f);
                        s.Distance = 11.5f;
                        // The preset 6 becomes the press in For, so the Bolt follow-up at tick 15
                        // comes after the press that starts at FirstTick.
                        s.HoldTicks = 6;
                        s.Then = AbilityId.Bolt;
                        s.ThenTick = 15;
                        return FirstTick + T(3.6f);
                    }
                    // This shared caster, aim and framing are set before the Backdraft and
                    // EscalatingBurn branches, which change only what they need.
                    s.Caster = V(0f, -4.6f);
                    s.Aim = V(0f, 0f);
                    s.Focus = V(0f, 0.1f);
                    s.Distance = DefaultDistance;
                    if (facet == FacetId.Backdraft)
                    {
                        s.Dummies = new[] { V(-2f, 1.7f), V(0f, 1.9f), V(2f, 1.7f), V(-1f, -1.7f), V(1.2f, -1.8f) };
                        s.Distance = 11f;
                        // The recast at 3 + 36 = 39 also caps the press in For; the stage ends 42
                        // ticks later at 81, which For raises to 90.
                        s.RecastTick = FirstTick + T(1.2f);
                        return s.RecastTick + T(1.4f);
                    }
                    s.Dummies = new[] { V(-2f, 0.1f), V(0f, -0.2f), V(2f, 0.2f), V(-1f, 1.6f), V(1f, 1.6f) };
                    if (facet == FacetId.EscalatingBurn)
                    {
                        s.Dummies = new[] { V(-2.5f, -0.25f), V(0f, 0.18f), V(2.5f, 0.15f), V(0f, 2.1f) };
                        s.FoeHealthByTarget = new[] { 5, 20, 92 };
                        s.Focus = V(0f, -0.35f);
                        s.Distance = 11.8f;
                        // The window 3 + 219 = 222 is cut to 180 for the loop but kept whole for
                        // the gallery.
                        return FirstTick + T(7.3f);
                    }
                    // UndyingFlame runs to 3 + 162 = 165 ticks; the plain wall and the other
                    // facets run to 3 + 105 = 108.
                    return FirstTick + T(facet == FacetId.UndyingFlame ? 5.4f : 3.5f);

                case PreviewLayout.PlacedBurst:
                    if (facet == FacetId.RollingBoulder)
                    {
                        s.Caster = V(-8.4f, -0.6f);
                        s.Aim = V(-5f, -0.6f);
                        s.Dummies = new[] { V(-5f, 0.9f), V(-5f, -2.1f), V(-2.4f, -0.6f),
                            V(-0.2f, -0.2f), V(2f, -0.9f) };
                        s.Focus = V(-0.2f, -0.4f);
                        s.Distance = 12.5f;
                        return FirstTick + T(3.3f);
                    }
                    // The plain burst, Polarity and Concussion all start from this setup; the
                    // facet checks below override parts of it, and nothing returns until a facet
                    // matches.
                    s.Caster = V(-6.5f, -2.2f);
                    s.Aim = V(0f, 0f);
                    s.Dummies = new[] { V(0f, 0.2f), V(-2.2f, 0.7f), V(2.2f, 0.7f),
                        V(-1.2f, -1.7f), V(1.2f, -1.7f), V(0f, 2.4f) };
                    s.Focus = V(0f, 0.1f);
                    s.Distance = 12.5f;
                    if (facet == FacetId.Polarity)
                    {
                        // A wider group, slowly moving, with the cast made a little later.
                        s.Caster = V(-6f, -1.8f);
                        s.Dummies = new[] { V(-3.4f, 0.7f), V(-0.3f, 3.5f), V(2.4f, 2.4f),
                            V(1.8f, -2.7f), V(5.3f, 0.7f), V(6.6f, -0.8f) };
                        s.Distance = 14f;
                        s.EnemySpeed = 1.4f;
                        // CastTick becomes 3 + 12 = 15, and since Polarity goes on to return 0,
                        // that later start is added into For's loop length.
                        s.CastTick = FirstTick + T(0.4f);
                    }
                    if (facet == FacetId.Concussion)
                    {
                        // At the target rather than where the ability landed.
                        s.Dummies = new[] { s.Aim, V(-1.6f, 1.2f), V(1.9f, -0.8f), V(3.5f, 1f), V(-4.8f, 0.4f) };
                        s.CastTick = FirstTick + T(0.35f);
                        return FirstTick + T(3f);
                    }
                    // Both keep the plain setup but set their own windows: 3 + 156 = 159 for
                    // ImpactCrater and 3 + 138 = 141 for Afterfall.
                    if (facet == FacetId.ImpactCrater) { return FirstTick + T(5.2f); }
                    if (facet == FacetId.Afterfall) { return FirstTick + T(4.6f); }
                    // The plain burst and Polarity leave the loop to the ability's own length.
                    return 0;

                case PreviewLayout.CasterBurst:
                    if (facet == FacetId.FrostStep)
                    {
                        s.Caster = V(-3.8f, -4.4f);
                        s.Aim = V(0f, 0f);
                        // The cast moves to 3 + 30 = 33 and the branch returns 0, so the loop is
                        // 33 plus the longer of press and life plus 45. The ring of five is
                        // centred on the aim point.
                        s.CastTick = FirstTick + T(1f);
                        s.Dummies = Ring(V(0f, 0f), 2.4f, 5, startDegrees: 90f);
                        s.Focus = V(-0.7f, -0.8f);
                        s.Distance = 12f;
                        return 0;
                    }
                    if (facet == FacetId.LingeringFrost)
                    {
                        // Held for as long as the frost lingers, and a little more.
                        s.Caster = V(0f, -0.6f);
                        s.Aim = V(0f, 1f);
                        s.Dummies = new[] { V(-2.4f, 0.5f), V(1.5f, 1.8f), V(-4.5f, 3f), V(3.9f, 3.7f) };
                        s.EnemySpeed = 1.35f;
                        s.Focus = V(0f, 0.3f);
                        s.Distance = 14f;
                        // Counted from CastTick, still FirstTick here, plus the tuned linger time
                        // and 0.65 seconds more; like any window it is clamped to 180 for the
                        // loop.
                        return s.CastTick + T((float)Tuning.LingeringFrostSeconds + 0.65f);
                    }
                    if (facet == FacetId.EchoingNova)
                    {
                        // Cast, then walked to the side.
                        s.Caster = V(-1.2f, 0f);
                        s.Aim = V(0f, 1.5f);
                        // One route point, walked to from tick 9, after the cast at tick 3.
                        s.Route = new[] { V(1.8f, 0f) };
                        s.RouteTick = FirstTick + 6;
                        s.Dummies = new[] { V(-1.2f, 2.4f), V(-3.4f, 0.7f), V(-2.6f, -1.8f),
                            V(1f, 2.2f), V(1.2f, -2f), V(3.6f, 0.4f) };
                        s.Focus = V(0.3f, 0.2f);
                        s.Distance = 12.5f;
                        return 0;
                    }
                    s.Caster = V(0f, 0f);
                    s.Aim = V(0f, 1.5f);
                    // Six dummies 2.4 round the caster at 90, 150, 210, 270, 330 and 30 degrees;
                    // SharpEdge changes only the framing.
                    s.Dummies = Ring(V(0f, 0f), 2.4f, 6, startDegrees: 90f);
                    s.Focus = V(0f, 0.2f);
                    s.Distance = 11.5f;
                    if (facet == FacetId.SharpEdge)
                    {
                        // Framed wider for the bigger patch.
                        s.Focus = V(0f, 1.2f);
                        s.Distance = 14f;
                    }
                    return 0;

                case PreviewLayout.Orbit:
                    if (facet == FacetId.FireDance)
                    {
                        // The caster dashes along its route while the orbit runs.
                        s.Caster = V(-3.6f, 0f);
                        s.Aim = V(3f, 0f);
                        s.Dummies = new[] { V(-5.3f, 2.4f), V(-2.7f, -4.7f), V(0.6f, 5.2f),
                            V(3.5f, -4.4f), V(5.6f, 1.9f) };
                        s.Route = new[] { V(3.8f, 0f) };
                        // Both ticks are 21, so the dash and the move along the route start
                        // together.
                        s.DashTick = s.RouteTick = 21;
                        s.Focus = V(0f, 0f);
                        s.Distance = 17f;
                        return FirstTick + T(2.6f);
                    }
                    if (facet == FacetId.Slingshot)
                    {
                        s.Caster = V(0f, -1.5f);
                        s.Aim = V(0f, 1f);
                        s.Dummies = new[] {
                            V(4.85f, 2.03f), V(6.4f, 0.6f), V(3.7f, 3.6f),
                            V(-5.48f, 0.94f), V(-5.2f, 2.9f), V(-6.7f, -0.6f) };
                        s.Focus = V(0f, 0.8f);
                        s.Distance = 13.5f;
                        // The recast is fixed at 36, not counted from FirstTick. For caps the
                        // press at 36 - 3 - 2 = 31, and the window 36 + 48 = 84 is raised to 90.
                        s.RecastTick = 36;
                        return s.RecastTick + T(1.6f);
                    }
                    if (facet == FacetId.Corona)
                    {
                        s.Caster = V(0f, -1.6f);
                        s.Aim = V(0f, 1f);
                        // The dummies lie on a half-circle of radius 3 round the caster, at 0, 45,
                        // 90, 135 and 180 degrees.
                        s.Dummies = new[] { V(3f, -1.6f), V(2.12f, 0.52f), V(0f, 1.4f), V(-2.12f, 0.52f), V(-3f, -1.6f) };
                        s.Focus = V(0f, 0.5f);
                        s.Distance = 12f;
                        return FirstTick + T(3.5f);
                    }
                    s.Caster = V(0f, 0f);
                    s.Aim = V(0f, 1f);
                    // Six dummies 3 from the caster, starting straight above it.
                    s.Dummies = Ring(V(0f, 0f), 3f, 6, startDegrees: 90f);
                    s.Focus = V(0f, 0.2f);
                    s.Distance = 11.5f;
                    return FirstTick + T(3.5f);

                case PreviewLayout.Field:
                {
                    // Aimed at a point away from the caster, so the frame holds
                    // caster, target and the whole field.
                    s.Caster = V(-8f, -3f);
                    s.Aim = V(0f, 0f);
                    s.Focus = V(0f, 0f);
                    s.Distance = 14.5f;
                    if (facet == FacetId.GlacialBastion)
                    {
                        // Allies in place of dummies, moving to new spots partway through.
                        s.Dummies = new Vec2[0];
                        s.Allies = new[] {
                            new[] { V(-9.5f, 1.2f), V(0f, 1.6f), V(6.5f, -0.2f) },
                            new[] { V(7.5f, -5.5f), V(1.5f, -1.6f), V(-5f, 3.5f) },
                        };
                        s.AllyTick = 15;
                        return FirstTick + T(3.8f);
                    }
                    s.Dummies = new[] { V(0f, 0.2f), V(-2.6f, 1f), V(2.6f, 1f), V(-1.6f, -2.2f), V(1.6f, -2.2f), V(0f, 3f) };
                    if (facet == FacetId.ImbueFrost)
                    {
                        s.Caster = V(-7f, 0f);
                        s.Dummies = new[] { V(5f, 0f), V(4.8f, 1.6f) };
                        // The Bolt follow-up at 3 + 21 = 24 flies from a caster moved to x -7
                        // toward two dummies near x 5.
                        s.Then = AbilityId.Bolt;
                        s.ThenTick = FirstTick + T(0.7f);
                        return FirstTick + T(4.5f);
                    }
                    if (facet == FacetId.FlashFreeze)
                    {
                        // Recast at 3 + 39 = 42; the stage ends at 42 + 69 = 111.
                        s.RecastTick = FirstTick + T(1.3f);
                        return s.RecastTick + T(2.3f);
                    }
                    // DeepeningCold runs to 3 + 192 = 195 and Frostwind to 3 + 216 = 219; both
                    // pass 180, so their loops are cut to 180 while the gallery keeps the full
                    // length.
                    if (facet == FacetId.DeepeningCold) { return FirstTick + T(6.4f); }
                    if (facet == FacetId.Frostwind) { return FirstTick + T(7.2f); }
                    return FirstTick + T(4.5f);
                }

                case PreviewLayout.Effigy:
                {
                    if (facet == FacetId.FrozenIdol)
                    {
                        s.Caster = V(-5.5f, 0f);
                        s.Aim = V(0.6f, 0f);
                        s.Dummies = new[] { V(-7.8f, -1.6f), V(-8.2f, 1.5f) };
                        s.EnemySpeed = 2.6f;
                        s.EnemiesAttack = true;
                        // Two route points walked from tick 3 + 42 = 45; the last is the caster's
                        // own starting spot.
                        s.Route = new[] { V(-11.5f, -0.6f), V(-5.5f, 0f) };
                        s.RouteTick = FirstTick + T(1.4f);
                        s.Focus = V(-4.8f, 0f);
                        s.Distance = 19f;
                        return FirstTick + T(5.2f);
                    }
                    if (facet == FacetId.Sentinel)
                    {
                        // Low enough health for a kill to show in the loop.
                        s.Caster = V(-7.2f, -1.6f);
                        s.Aim = V(-4.6f, 0f);
                        s.Dummies = new[] { V(0.4f, 1.2f), V(2.4f, 1.68f),
                            V(-3f, -5.2f), V(-8.4f, 4.4f) };
                        s.FoeHealth = 15;
                        s.Focus = V(-2.4f, -0.4f);
                        s.Distance = 14f;
                        return FirstTick + T(4.8f);
                    }
                    // The shared setup: five dummies 2.8 round the aim point from 18 degrees,
                    // moving at speed 3 and attacking. ShatteringEffigy and Entomb change parts of
                    // it.
                    s.Caster = V(-6.5f, -2.6f);
                    s.Aim = V(0f, 0f);
                    s.Dummies = Ring(V(0f, 0f), 2.8f, 5,
                        startDegrees: 18f);
                    s.EnemySpeed = 3f;
                    s.EnemiesAttack = true;
                    s.Focus = V(-0.4f, 0f);
                    s.Distance = 11.5f;
                    if (facet == FacetId.ShatteringEffigy)
                    {
                        // A tight ring of still dummies, with only this facet kept in the kit.
                        s.Dummies = Ring(V(0f, 0f), ShatterRing, 5,
                            startDegrees: 18f);
                        s.EnemySpeed = 0f;
                        s.EnemiesAttack = false;
                        // Every other facet of IceEffigy is dropped from the kit, so only
                        // ShatteringEffigy shows in the preview.
                        s.Kit = Keeping(s.Kit, AbilityId.IceEffigy, FacetId.ShatteringEffigy);
                        s.FoeHealth = 50;
                        // Recast at 3 + 54 = 57; the window is 57 + 54 = 111.
                        s.RecastTick = FirstTick + T(1.8f);
                        return s.RecastTick + T(1.8f);
                    }
                    if (facet == FacetId.Entomb)
                    {
                        // Recast at 57 as for ShatteringEffigy, but the window is 57 + 66 = 123.
                        s.RecastTick = FirstTick + T(1.8f);
                        return s.RecastTick + T(2.2f);
                    }
                    // Lifeline runs to 3 + 126 = 129; the plain effigy and other facets to 3 + 132
                    // = 135.
                    return FirstTick + T(facet == FacetId.Lifeline ? 4.2f : 4.4f);
                }

                case PreviewLayout.Beam:
                {
                    if (facet == FacetId.ScatteringBeam)
                    {
                        // The outer pair moves out with the facet's tier.
                        var pair = ShatterRing + 0.38f * Math.Max(0,
                            Tier(s.Kit, s.Cast, facet) - 1);
                        // With the facet at tier 1, or absent so Tier gives 0, pair is
                        // ShatterRing, 1.25; at tier 3 it is 1.25 + 0.76 = 2.01.
                        s.Caster = V(-4.7f, 0f);
                        s.Aim = V(3f, 0f);
                        s.Dummies = new[] { V(2.1f, pair), V(2.5f, -pair), V(1f, 0f),
                            V(-2.1f, 1.9f), V(4.5f, 0.1f) };
                        s.Focus = V(-0.2f, 0.1f);
                        s.Distance = 12f;
                        return FirstTick + T(3.6f);
                    }
                    if (facet == FacetId.Thunderlance)
                    {
                        s.Caster = V(-5.6f, 0f);
                        s.Aim = V(2f, 0f);
                        s.Dummies = new[] { V(-2f, 0.3f), V(0.3f, -0.3f),
                            V(4.4f, 0.2f), V(5.8f, -0.4f) };
                        s.Focus = V(0.6f, 0f);
                        s.Distance = 12f;
                        // Recast at 3 + 39 = 42; the window is 42 + 39 = 81, which For raises to
                        // 90.
                        s.RecastTick = FirstTick + T(1.3f);
                        return s.RecastTick + T(1.3f);
                    }
                    if (facet == FacetId.RunningCurrent)
                    {
                        s.Caster = V(-5f, -1.6f);
                        s.Aim = V(2f, 0.2f);
                        s.Dummies = new[] { V(1.2f, 0.6f), V(2.6f, -0.6f), V(3f, 1.4f) };
                        // Three route points walked from tick 9, with the dash at 3 + 45 = 48.
                        s.Route = new[] { V(-4.2f, 2.2f), V(-2.6f, -2.4f), V(-4.6f, 0f) };
                        s.RouteTick = 9;
                        s.DashTick = FirstTick + T(1.5f);
                        s.Focus = V(-1.2f, 0f);
                        s.Distance = 11f;
                        return FirstTick + T(3.4f);
                    }
                    s.Caster = V(-5f, 0f);
                    s.Aim = V(2f, 0f);
                    s.Dummies = new[] { V(-1.6f, 0.2f), V(0.4f, -0.3f), V(2.2f, 0.3f), V(1f, 1.7f) };
                    s.Focus = V(-1f, 0.2f);
                    s.Distance = DefaultDistance;
                    return FirstTick + T(3.6f);
                }

                case PreviewLayout.Orb:
                {
                    if (facet == FacetId.Detonation)
                    {
                        s.Caster = V(-6.6f, 0f);
                        s.Aim = V(0f, 0f);
                        s.Dummies = new[] { V(-0.4f, 1.4f), V(1f, -0.8f), V(-2f, -1.4f),
                            V(1.8f, 1.2f), V(-3.6f, 0.4f) };
                        s.Focus = V(-0.6f, 0f);
                        s.Distance = 12f;
                        // Recast at 3 + 36 = 39; the window is 39 + 39 = 78, raised to 90.
                        s.RecastTick = FirstTick + T(1.2f);
                        return s.RecastTick + T(1.3f);
                    }
                    // The check is made against the LightningOrb entry of the kit. Order matters:
                    // this branch must come before the plain ChargedTrail one below.
                    if (facet == FacetId.ChargedTrail && Has(s.Kit, AbilityId.LightningOrb, FacetId.Detonation))
                    {
                        // A wider stage when the kit also carries the sticky orb.
                        s.Caster = V(-14f, 0f);
                        s.Aim = V(0f, 0f);
                        s.Dummies = new[] { V(-8.2f, 0.8f), V(-4f, -1f), V(1.6f, 0.8f),
                            V(5.8f, -0.8f), V(6.6f, 1.2f) };
                        s.Focus = V(0.6f, 0f);
                        s.Distance = 17f;
                        return FirstTick + T(4.8f);
                    }
                    if (facet == FacetId.ChargedTrail)
                    {
                        s.Caster = V(-9.2f, 0f);
                        s.Aim = V(0f, 0f);
                        s.Dummies = new[] { V(-4.2f, 0.8f), V(-3.8f, -1f), V(0.8f, 0.6f),
                            V(1.2f, -1.2f), V(5.4f, 0.4f) };
                        s.Focus = V(-0.4f, 0f);
                        s.Distance = 14f;
                        return FirstTick + T(3.6f);
                    }
                    if (facet == FacetId.Magnetic)
                    {
                        s.Caster = V(6.2f, -3.2f);
                        s.Aim = V(-4f, 2.6f);
                        s.Dummies = new[] { V(-7.4f, -1.4f), V(-8.2f, 0.4f), V(-6.4f, 1.4f), V(-8.6f, -2.4f) };
                        s.EnemySpeed = 1.8f;
                        s.Focus = V(-0.6f, -0.4f);
                        s.Distance = 13f;
                        return FirstTick + T(3.4f);
                    }
                    if (facet == FacetId.Seeking)
                    {
                        // The group sits closer to the line as the facet's tier rises.
                        s.Caster = V(-7f, 0f);
                        s.Aim = V(6f, 0f);
                        // lift is 0.75 × (3 − tier): tier 3 gives 0 and leaves the first dummy at
                        // y 4.7; tier 1 gives 1.5 and moves it to 3.2; a kit without the facet
                        // gives tier 0 and lift 2.25.
                        var lift = 0.75f * (3 - Tier(s.Kit, s.Cast, facet));
                        s.Dummies = new[] { V(-3.1f, 4.7f - lift), V(-2f, 5.8f - lift),
                            V(-1.4f, 4.1f - lift), V(-0.6f, 5.2f - lift) };
                        s.Focus = V(-2.2f, 1.8f);
                        s.Distance = 16f;
                        return FirstTick + T(4.2f);
                    }
                    s.Caster = V(-7.6f, -0.3f);
                    s.Aim = V(0f, -0.3f);
                    s.Dummies = new[] { V(-4.6f, 0.7f), V(-1.6f, -1.2f), V(1.4f, 0.6f), V(4.2f, -0.8f) };
                    s.Focus = V(-0.9f, -0.3f);
                    s.Distance = 15f;
                    // Discharge runs to 3 + 216 = 219, cut to 180 for the loop; other orb facets
                    // use the shorter window.
                    return FirstTick + T(facet == FacetId.Discharge ? 7.2f : 4.35f);
                }

                default:
                {
                    // A fan of dummies round the aim point.
                    s.Caster = V(0f, -3.4f);
                    s.Aim = V(0f, 2.2f);
                    var offsets = new[] { V(0f, 0f), V(-1.7f, -0.4f), V(1.7f, -0.4f), V(-0.9f, 1.4f), V(0.9f, 1.4f) };
                    s.Dummies = new Vec2[offsets.Length];
                    // The offsets are moved onto the aim point, so the first dummy sits exactly on
                    // it; Focus is the aim too, and returning 0 leaves the length to the ability.
                    for (var i = 0; i < offsets.Length; i++) { s.Dummies[i] = s.Aim + offsets[i]; }
                    s.Focus = s.Aim;
                    s.Distance = 11f;
                    return 0;
                }
            }
        }

        /// <summary>The first facet the kit holds for a cast, or None if there is none.</summary>
        private static FacetId FirstFacet(KitSpec kit, AbilityId cast)
        {
            // Only the first entry for the cast that has at least one facet counts; entries for
            // the cast with no facets are passed over.
            if (kit == null) { return FacetId.None; }

            foreach (var entry in kit.Entries)
            {
                if (entry.Ability == cast && entry.Facets.Count > 0) { return entry.Facets[0]; }
            }

            return FacetId.None;
        }

        private static bool Has(KitSpec kit, AbilityId cast, FacetId facet)
        {
            // A tier of 0 reads the same as a facet the kit lacks.
            return Tier(kit, cast, facet) > 0;
        }

        private static int Tier(KitSpec kit, AbilityId cast, FacetId facet)
        {
            // A null kit, a missing cast or a missing facet all give 0.
            if (kit == null) { return 0; }

            foreach (var entry in kit.Entries)
            {
                // Entries for other abilities are skipped; if the cast has several entries they
                // are searched in order and the first match wins.
                if (entry.Ability != cast) { continue; }
                for (var i = 0; i < entry.Facets.Count; i++)
                {
                    if (entry.Facets[i] == facet) { return entry.Tiers[i]; }
                }
            }

            return 0;
        }

        /// <summary>
        /// Turns the floats written here into SimScalar values through FromSingle, so every
        /// position shares the sim's number type.
        /// </summary>
        private static Vec2 V(float x, float y) => new Vec2(SimScalar.FromSingle(x), SimScalar.FromSingle(y));

        private static int T(float seconds)
        {
            // 30 ticks a second, rounded to the nearest tick: T(1.2) = 36, T(2.8) = 84 and T(4) =
            // 120.
            return (int)(seconds * 30f + 0.5f);
        }

        private static Vec2[] Ring(Vec2 centre, float radius, int count, float startDegrees = 90f)
        {
            var arr = new Vec2[count];
            for (var i = 0; i < count; i++)
            {
                // Points are spaced 360 / count degrees apart from startDegrees: count 4 from 45
                // gives 45, 135, 225 and 315. The math runs in double before going through V.
                var a = (startDegrees + 360d * i / count) * Math.PI / 180d;
                arr[i] = centre + V((float)(radius * Math.Cos(a)), (float)(radius * Math.Sin(a)));
            }
            return arr;
        }
    }
}
