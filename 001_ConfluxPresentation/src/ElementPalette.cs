using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// The element colour language, one place — read from
    /// <see cref="UiPalette"/> so it can never drift from the interface
    /// colour. Base elements and reactions each take their tone's glow,
    /// ink and text colours.
    /// </summary>
    public static class ElementPalette
    {
        public static readonly Color Fire     = UiPalette.Fire.Glow;
        public static readonly Color Frost    = UiPalette.Frost.Glow;
        public static readonly Color Storm    = UiPalette.Storm.Glow;
        public static readonly Color Plasma   = UiPalette.Plasma.Glow;
        public static readonly Color Steam    = UiPalette.Steam.Glow;
        public static readonly Color Blizzard = UiPalette.Blizzard.Glow;
        public static readonly Color Conflux  = UiPalette.Conflux.Glow;
        public static readonly Color Neutral  = UiPalette.Neutral.Glow;

        /// <summary>
        /// Any element outside these three falls back to the neutral tone.
        /// </summary>
        public static Tone ToneOf(Element element) => element switch
        {
            Element.Fire => UiPalette.Fire, Element.Frost => UiPalette.Frost,
            Element.Storm => UiPalette.Storm, _ => UiPalette.Neutral,
        };

        /// <summary>
        /// Any unlisted state, including None, takes the neutral tone.
        /// </summary>
        public static Tone ToneOf(ReactedState state) => state switch
        {
            ReactedState.Plasma => UiPalette.Plasma,
            ReactedState.Steam => UiPalette.Steam,
            ReactedState.Blizzard => UiPalette.Blizzard,
            ReactedState.Conflux => UiPalette.Conflux,
            _ => UiPalette.Neutral,
        };

        // the element's glow
        public static Color For(Element element) => ToneOf(element).Glow;

        /// <summary>
        /// A braid's two colours, the first element's then the second's,
        /// both deepened (each channel squared).
        /// </summary>
        public static void Braid(Element first, Element second, out Color firstColour, out Color secondColour)
        {
            firstColour = Deepened(For(first));
            secondColour = Deepened(For(second));
        }

        /// <summary>
        /// Squaring dims every channel below 1 while alpha stays unchanged; 0.5 becomes 0.25.
        /// </summary>
        public static Color Deepened(Color colour) =>
            new Color(colour.r * colour.r, colour.g * colour.g, colour.b * colour.b, colour.a);

        // the reaction's glow
        public static Color For(ReactedState state) => ToneOf(state).Glow;

        // the reaction's own hue where one took hold, the element's otherwise
        public static Color For(Element element, ReactedState reacted) => reacted == ReactedState.None ? For(element) : For(reacted);

        // the ink: the interface's own word for the state, one place
        public static Color Ink(Element element) => ToneOf(element).Ink;

        public static Color Ink(ReactedState state) => ToneOf(state).Ink;

        // The word tone: the reaction's text colour where one took hold,
        // the element's otherwise.
        public static Color TextTone(Element element, ReactedState reaction)
            => reaction == ReactedState.None
                ? ToneOf(element).Text
                : ToneOf(reaction).Text;

        /// <summary>
        /// None names nothing; any other state is its enum name in capitals.
        /// </summary>
        public static string Name(ReactedState state) => state == ReactedState.None ? string.Empty : state.ToString().ToUpperInvariant();
    }
}
