using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// Colors and intensities for the between-combat lobby (<see cref="HubShell"/>). The
    /// world is quiet and low-reading on purpose—the attention belongs to the readable
    /// latent-ring nodes and the event-boat—so each piece here names a state rather than
    /// paints a prop. Pure; the shell reads these when it wires what the rest already sets up.
    /// </summary>
    public static class HubLook
    {
        /// <summary>Host gold on the host's waystone; guest steel-blue on the guest's—both read as Arcane-adjacent against the warm stacks.</summary>
        public static readonly Color HostGold = UiPalette.Arcane;
        public static readonly Color GuestBlue = new Color(0.45f, 0.65f, 1f);

        /// <summary>The shared rest node's own cool pale—quieter than the two waystones, which is the whole point of "rest, with a wait-window inside."</summary>
        public static readonly Color RestCool = new Color(0.62f, 0.74f, 0.92f);

        /// <summary>The hearth's forge-ember point-light just above the knot, and its bright quad core.</summary>
        public const float ShrineRestLight = 2.5f;
        public const float ShrineRange = 6f;
        /// <summary>How far the element leans into the claim-zone plaque's own tint.</summary>
        public const float PlaqueTint = 0.35f;

        /// <summary>The housing box. Uniform, on both seats, forever—never a treasure.</summary>
        public static readonly Color Ember = UiPalette.Ember;

        /// <summary>
        /// On both waystones' halos; the shared rest node's own warm "wait here a
        /// while" cool pale stays as it is. Gold/blue is an identity tint, not a state.
        /// </summary>
        public static WaystoneGlow Waystone(HubRole role)
        {
            // Any role other than Host or Guest, the shared rest node included, falls through to
            // the dimmer rest glow.
            switch (role)
            {
                case HubRole.Host:  return new WaystoneGlow(HostGold,  WaystoneLight, WaystoneRange);
                case HubRole.Guest: return new WaystoneGlow(GuestBlue, WaystoneLight, WaystoneRange);
                // The rest node gets a weaker, shorter light (0.9 over 3.5) than a waystone (2
                // over 5), so it always reads quieter than either seat.
                default:            return new WaystoneGlow(RestCool, WaystoneRestLight, WaystoneRestRange);
            }
        }
        /// <summary>
        /// One route of hub light. Uniform on purpose: both marker cards are
        /// alight with no seat or state telling them apart—identity is the count badge, the
        /// name and the class tint, not the card's own light.
        /// </summary>
        public const float WaystoneLight = 2f;
        public const float WaystoneRange = 5f;

        /// <summary>
        /// These stay below WaystoneLight and WaystoneRange so the rest node never outshines a
        /// seat's waystone.
        /// </summary>
        public const float WaystoneRestLight = 0.9f;
        public const float WaystoneRestRange = 3.5f;

        public const float BrazierLight = 2f;
        public const float BrazierRange = 5f;

        /// <summary>Speed of the light on the instance hint's taper; the shell turns it round at each end.</summary>
        public const float GuideSpeed = 1.1f;
        public const float GuideSpacing = 0.5f;
        public const float GuideDot = 0.42f;
        public const float GuideLift = 0.03f;

        /// <summary>Half the tips of each length read white-out; the motion shows the direction.</summary>
        public const float GuideSkip = 0.6f;
        public const float GuideFadeIn = 0.6f;
        public const float GuideFadeOut = 0.5f;
        public const float GuideWhiten = 0.2f;

        /// <summary>The little wooden stand's candle, gentler than a portal candle—it lights a stand, not an event.</summary>
        public const float CandleLight = 0.7f;
        public const float CandleRange = 1.1f;

        /// <summary>
        /// An immutable bundle of tint, intensity and range, handed back by value from Waystone.
        /// </summary>
        public readonly struct WaystoneGlow
        {
            public readonly Color Tone;
            public readonly float Light;
            public readonly float Range;

            public WaystoneGlow(Color tone, float light, float range)
            {
                Tone = tone;
                Light = light;
                Range = range;
            }
        }

        /// <summary>
        /// The lectern's book: its cover, page and ink, and the candle's warm glow where
        /// the book sits.
        /// </summary>
        public static readonly Color BookCover = new Color(0.42f, 0.13f, 0.1f);
        public static readonly Color BookPage = new Color(0.93f, 0.88f, 0.76f);
        public static readonly Color BookInk = new Color(0.3f, 0.24f, 0.2f);
        public static readonly Color CandleWarm = new Color(1f, 0.74f, 0.42f);

        /// <summary>A plaque no longer sits matte in black—it carries the starting element's own light.</summary>
        public const float PlaqueLift = 1.35f;
        public static Color Plaque
        {
            get
            {
                // White is pulled 35% toward RestCool and then scaled past 1. For red: 1 + (0.62 -
                // 1) * 0.35 = 0.867, times 1.35 = 1.17. Green comes out at about 1.23 and blue at
                // about 1.31.
                var tint = Color.Lerp(Color.white, RestCool, PlaqueTint) * PlaqueLift;
                // The multiply above also scales alpha to 1.35, so alpha is reset to fully opaque
                // here.
                tint.a = 1f;
                return tint;
            }
        }

        /// <summary>Room both after the lectern—the shared "class select", a fixed scripted sequence—and after the two entrance boats the event-instance hints name (&lt;see cref="HubEventInstances.Boat"/&gt;).</summary>
        public static readonly Color PracticeSteel = new Color(0.36f, 0.58f, 0.92f);
        public static readonly Color PracticeCrimson = new Color(0.92f, 0.16f, 0.26f);
        public static readonly Color PracticeMoss = new Color(0.56f, 0.7f, 0.26f);

        /// <summary>
        /// The shared Practice track's own doorway tint—the client's one cross-cutting
        /// training tone, <see cref="PracticeMoss"/>. Every giantess event instance's Practice
        /// shares this, whatever that instance's own event Track tint is. Kept as the name the
        /// scene and the tint gate already speak; <see cref="ClassColor"/> retires it for class
        /// tints.
        /// </summary>
        public static readonly Color PracticeTint = PracticeMoss;

        /// <summary>
        /// An out-of-combat enemy marker. Greyed—not full by-color, and not invisible,
        /// since it still needs to read as somewhere to go.
        /// </summary>
        public static readonly Color MarkerGrey = new Color(0.6f, 0.6f, 0.62f);
        /// <summary>
        /// A flat strength for the greyed marker, kept apart from the ready lift of 1.6.
        /// </summary>
        public const float MarkerGreyFlat = 0.5f;

        /// <summary>
        /// A ready seat's own idle glow: the class's own element, lifted over the
        /// floor—the same 1.6x playable-portal lift, so a ready boat reads as lit beside
        /// one that still waits.
        /// </summary>
        public const float MarkerGlowLift = 1.6f;

        /// <summary>
        /// A waiting seat's rim—a lighter milk-white field behind the dark glyph plate,
        /// drawn by <see cref="HubMarkerGlyph"/>. Together with <see cref="MarkerGrey"/> the
        /// body and the frame stay two separate read lanes: the knockout grey around the
        /// elements still plays, with the right element's glyph undisturbed in the middle.
        /// </summary>
        public static readonly Color MarkerWaiting = Color.white;

        /// <summary>
        /// A waiting seat's own field: white-cased off the band rocker onto an empty
        /// knockout frame, so "waiting" no longer borrows the no-class field.
        /// </summary>
        public static readonly Color MarkerNoClass = Color.white;

        /// <summary>
        /// The launch vote's own gold—a terracotta, not the class's own element color
        /// the way an ordinary marker glow is, so "this is what you're about to commit to"
        /// reads as its own state rather than just a busier version of "ready".
        /// </summary>
        public static readonly Color MarkerVoting = new Color(1.9f, 1.45f, 0.55f);
        /// <summary>
        /// MarkerVoting has channels above 1, so its extra brightness only shows where the render
        /// target keeps HDR values.
        /// </summary>
        public const float MarkerVotingGlow = 0.22f;

        /// <summary>
        /// The floor of the vote rim's opacity. At the bottom of the wave the rim sits at 0.3, at
        /// the middle 0.65, at the top 1.
        /// </summary>
        public const float VoteRimLow = 0.3f;

        /// <summary>
        /// The vote's own pulse: a steady double isn't mistakable for
        /// another voter's committing, unlike the old warm shine that beat amber-on-amber.
        /// </summary>
        public const float MarkerPulseRate = 3f;
        public const float MarkerPulse = 0.13f;

        /// <summary>
        /// <see cref="MarkerPulseNow"/> samples this stamped time rather than
        /// <see cref="UnityEngine.Time.time"/>, once the simulation has a sim-time of its own
        /// to carry it: one timeline for the sim's simulated derived values and this
        /// other caller, which is already a read-only client of exactly that service.
        /// </summary>
        public static float? StagedPulseTime;

        /// <summary>
        /// The client's own view of the simulation's authoritative clock, for the few
        /// reads that run without a <see cref="ComputerSnapshot"/> in hand—today
        /// <see cref="HubMarkerGlyph"/>'s own reuse of <see cref="MarkerPulseNow"/>—so those
        /// timings follow a simulation stall rather than wall time the way
        /// <see cref="UnityEngine.Time.time"/> does. Null outside a live simulation (a unit
        /// test, or a scene that ships no candidate at all), which falls back to
        /// <see cref="UnityEngine.Time.time"/>, unchanged from before this seam existed.
        /// </summary>
        public static float? SimClock;

        /// <summary>
        /// Every pulse reader shares this one wave, so glow and rim always beat in step.
        /// </summary>
        public static float PulseWave
        {
            get
            {
                // Precedence runs StagedPulseTime first, then SimClock, then Unity's wall time. A
                // staged time overrides a live sim clock.
                var now = StagedPulseTime ?? SimClock ?? UnityEngine.Time.time;
                // At a rate of 3 rad/s, one full beat lasts 2π/3, about 2.1 s. The result is
                // always in -1..1.
                return Mathf.Sin(now * MarkerPulseRate);
            }
        }

        /// <summary>A vote holder's glow, scaled the same way <see cref="VoteRimOpacity"/>'s is—never below the seat's own ready level.</summary>
        public static float MarkerPulseNow => 1f + MarkerPulse * PulseWave;

        /// <summary>
        /// The vote rim's own opacity: <see cref="VoteRimLow"/>..1 over the same
        /// sine as the glow, so the visible change is breathing, not a strobe.
        /// </summary>
        public static float VoteRimOpacity => Mathf.Lerp(VoteRimLow, 1f, (PulseWave + 1f) * 0.5f);

        /// <summary>The raised rim's own room around the marker (model units).</summary>
        public const float MarkerRimSize = 0.58f;
        /// <summary>
        /// The rim's line width, in the same model units as MarkerRimSize.
        /// </summary>
        public const float MarkerRimWidth = 0.04f;

        /// <summary>The marker's own color language: its class, named once.</summary>
        public static Color ClassColor(ClassId cls) =>
            ElementPalette.For(ClassCatalog.Get(cls).Element);

        /// <summary>A vote holder's raised rim—the element brightness, past what a ready glow can reach.</summary>
        public static readonly Color MarkerShine = new Color(1.2f, 0.92f, 0.35f);

        /// <summary>A vote holder's rim: the element, lit past what a ready glow can reach.</summary>
        public static readonly Color MarkerRim = new Color(1.6f, 1.15f, 0.4f);
    }
}
