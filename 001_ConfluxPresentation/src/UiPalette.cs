/*
 * Holds the interface's shared colour, size and timing constants. The Hex helper turns 24-bit RGB
 * literals into Unity colours, and Tone groups the three colours used for one element.
 * ColourTokens and SizeTokens pair kebab-case names with those values; sizes are stored as text,
 * and most carry a px or ms suffix. Static field initializers run in the order they are written,
 * so a field or token table that reads another field must come after it, or it reads a default
 * all-zero colour.
 */
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// Three colours for one element: ink, text and glow. Because the struct is readonly, a Tone
    /// cannot be changed after it is built.
    /// </summary>
    public readonly struct Tone
    {
        public readonly Color Ink;
        public readonly Color Text;
        public readonly Color Glow;

        /// <summary>
        /// Arguments go in the order ink, text, glow, and every Tone in UiPalette passes them by
        /// position, so swapping two would swap those roles without any error.
        /// </summary>
        public Tone(Color ink, Color text, Color glow)
        {
            Ink = ink;
            Text = text;
            Glow = glow;
        }
    }
    public static class UiPalette
    {
        // Surfaces.
        public static readonly Color Page = Hex(0x121115);
        public static readonly Color Slate = Hex(0x1A191E);
        public static readonly Color SlateRaised = Hex(0x27252D);
        public static readonly Color SlateGlass = Hex(0x18171C, 0.86f);
        public static readonly Color Veil = Hex(0x0D0C0F, 0.78f);
        public static readonly Color ComboOutline = Hex(0x0E0D14);

        /// <summary>
        /// Each byte is shifted down, masked and divided by 255, so any bits above the low 24 are
        /// ignored. For example, 0xF2A93B gives R 0xF2=242 (about 0.949), G 0xA9=169 (about 0.663)
        /// and B 0x3B=59 (about 0.231). Alpha defaults to 1, which is opaque. Since Hex is a
        /// method, the initializers above it can call it.
        /// </summary>
        public static Color Hex(uint rgb, float alpha = 1f) =>
            new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, alpha);

        public static readonly Color Stone = Hex(0x6F665A);
        public static readonly Color StoneHi = Hex(0xA89878);
        public static readonly Color StoneDim = Hex(0x3A3630);
        public static readonly Color Sandstone = Hex(0xD9C9A9);
        public static readonly Color SandstoneDim = Hex(0xA99F8E);
        public static readonly Color Bone = Hex(0xF3ECE0);
        public static readonly Color FloorIntroNumber = Hex(0xFFF3D6);
        /// <summary>
        /// The three intro flow colours use the float constructor without an alpha argument, so
        /// Unity makes them fully opaque.
        /// </summary>
        public static readonly Color SanctumIntroFlow = new Color(1f, 0.98f, 0.75f);
        public static readonly Color ForgeIntroFlow = new Color(1f, 0.83f, 0.37f);
        public static readonly Color CatacombIntroFlow = new Color(0.9f, 0.99f, 1f);
        public static readonly Color IntroGlint = Color.white;
        public static readonly Color CursorLight = Color.white;
        public static readonly Color GradientTint = Color.white;
        public static readonly Color CursorDark = Color.black;
        public static readonly Color Ink = Hex(0x141317);
        public static readonly Color BarEmpty = Hex(0x26242B);
        public static readonly Color Shade = Hex(0x08070A, 0.78f);
        public static readonly Color SweepShade = Hex(0x08070A, 0.9f);
        public static readonly Color Outline = Hex(0x000000, 0.85f);
        /// <summary>
        /// Black at zero alpha, so it draws nothing but still blends toward black.
        /// </summary>
        public static readonly Color Clear = Hex(0x000000, 0f);
        public static readonly Color Ember = Hex(0xF2A93B);
        public static readonly Color EmberInk = Hex(0x2A1A06);
        /// <summary>
        /// Uses the same RGB as Ember at 35% alpha.
        /// </summary>
        public static readonly Color EmberDim = Hex(0xF2A93B, 0.35f);
        public static readonly Color Blood = Hex(0xE3434B);
        public static readonly Color BloodText = Hex(0xFF2E3E);
        public static readonly Color BloodGhost = Hex(0xF4E3CF);
        public static readonly Color Ward = Hex(0x8FE0FF);
        public static readonly Color Gain = Hex(0x8FD47E);
        public static readonly Color CritText = Hex(0xFFD84A);
        public static readonly Color BlockedText = Hex(0xBFEFFF);
        public static readonly Color CalloutRally = Hex(0x4F86FF);
        public static readonly Color CalloutRetreat = Hex(0x5FD3C0);
        // Element tones: ink, text and glow.
        public static readonly Tone Fire = new Tone(Hex(0xFF7B2F), Hex(0xFFA266), new Color(1f, 0.52f, 0.14f));
        /// <summary>
        /// The glow of each Tone is built from floats rather than Hex, so it is not tied to the ink
        /// hex value.
        /// </summary>
        public static readonly Tone Frost = new Tone(Hex(0x86D9FF), Hex(0xB8EAFF), new Color(0.6f, 0.9f, 1f));
        public static readonly Tone Storm = new Tone(Hex(0xA986FF), Hex(0xCBB5FF), new Color(0.61f, 0.36f, 1f));
        /// <summary>
        /// Reuses Sandstone and Bone, which works only because both are declared higher up in the
        /// file.
        /// </summary>
        public static readonly Tone Neutral = new Tone(Sandstone, Bone, new Color(0.8f, 0.8f, 0.8f));
        public static readonly Tone Steam = new Tone(Hex(0xE3EDF1), Hex(0xF6FAFB), new Color(0.95f, 0.95f, 0.9f));
        public static readonly Tone Plasma = new Tone(Hex(0xFF6BCF), Hex(0xFF9BDD), new Color(1f, 0.25f, 0.7f));
        public static readonly Tone Blizzard = new Tone(Hex(0xA9C9FF), Hex(0xCADDFF), new Color(0.3f, 0.6f, 1f));
        public static readonly Tone Conflux = new Tone(Hex(0xFFE9A8), Hex(0xFFF4D6), new Color(1f, 0.93f, 0.62f));
        public static readonly Color Arcane = new Color(0.91f, 0.75f, 0.44f);
        public static readonly Color ProjectileInk = Hex(0xD9DC6A);
        public static readonly Color ZoneInk = Hex(0x5FD6A8);
        public static readonly Color BurstInk = Hex(0xFF7A9C);
        public static readonly Color SustainedInk = Hex(0xE08CF0);
        public static readonly Color SurvivalInk = Hex(0xA9CF7C);
        public static readonly Color MobilityInk = Hex(0x4FE3C4);
        // Per-status inks.
        public static readonly Color BurnInk = Hex(0xF2504A);
        public static readonly Color ChillInk = Hex(0x4F9BF0);
        public static readonly Color ShockInk = Hex(0xF2EE5C);
        public static readonly Color BlindInk = Hex(0x8C8AA6);
        public static readonly Color BrittleInk = Hex(0xE2C8FF);
        public static readonly Color VolatileInk = Hex(0xE04FA0);
        /// <summary>
        /// Only the ink and text of each Tone are exported; no glow colour appears here. Arcane is
        /// exported under the name arcane-ink. The skill-tree fills and edges exist only in this
        /// table, so they have no named field to use from code.
        /// </summary>
        public static readonly (string Name, Color Value)[] ColourTokens = new[] {
            ("page", Page), ("slate", Slate), ("slate-raised", SlateRaised), ("slate-glass", SlateGlass), ("veil", Veil),
            ("combo-outline", ComboOutline),
            ("stone", Stone), ("stone-hi", StoneHi), ("stone-dim", StoneDim),
            ("sandstone", Sandstone), ("sandstone-dim", SandstoneDim), ("bone", Bone),
            ("ink", Ink), ("floor-intro-number", FloorIntroNumber), ("bar-empty", BarEmpty), ("shade", Shade), ("outline", Outline),
            ("clear", Clear),
            ("ember", Ember), ("ember-ink", EmberInk), ("ember-dim", EmberDim),
            ("blood", Blood), ("blood-text", BloodText), ("blood-ghost", BloodGhost), ("ward", Ward), ("gain", Gain),
            ("fire-ink", Fire.Ink), ("fire-text", Fire.Text),
            ("frost-ink", Frost.Ink), ("frost-text", Frost.Text),
            ("storm-ink", Storm.Ink), ("storm-text", Storm.Text),
            ("neutral-ink", Neutral.Ink), ("neutral-text", Neutral.Text),
            ("steam-ink", Steam.Ink), ("steam-text", Steam.Text),
            ("plasma-ink", Plasma.Ink), ("plasma-text", Plasma.Text),
            ("blizzard-ink", Blizzard.Ink), ("blizzard-text", Blizzard.Text),
            ("arcane-ink", Arcane),
            ("projectile-ink", ProjectileInk), ("zone-ink", ZoneInk),
            ("burst-ink", BurstInk), ("sustained-ink", SustainedInk),
            ("survival-ink", SurvivalInk), ("mobility-ink", MobilityInk),
            ("burn-ink", BurnInk), ("chill-ink", ChillInk), ("shock-ink", ShockInk),
            ("blind-ink", BlindInk), ("brittle-ink", BrittleInk), ("volatile-ink", VolatileInk),
            // Skill-tree node fills and edges.
            ("tree-available-fill", Hex(0x302A23)), ("tree-available-edge", Hex(0xB3A07C)),
            ("tree-fire-fill", Hex(0x4F301D)), ("tree-frost-fill", Hex(0x32464F)), ("tree-storm-fill", Hex(0x3B324F)), ("tree-steam-fill", Hex(0x484B4C)), ("tree-plasma-fill", Hex(0x4F2C44)), ("tree-blizzard-fill", Hex(0x3B424F)), ("tree-arcane-fill", Hex(0x4A402D)), ("tree-projectile-fill", Hex(0x46472B)), ("tree-zone-fill", Hex(0x29453A)), ("tree-burst-fill", Hex(0x4F2F37)), ("tree-sustained-fill", Hex(0x48344C)), ("tree-survival-fill", Hex(0x3B4430)), ("tree-mobility-fill", Hex(0x254841)), ("tree-burn-fill", Hex(0x4C2524)), ("tree-chill-fill", Hex(0x25374C)), ("tree-shock-fill", Hex(0x4C4B28)), ("tree-blind-fill", Hex(0x34333A)), ("tree-brittle-fill", Hex(0x48424F)), ("tree-volatile-fill", Hex(0x482538)),
        };
        /// <summary>
        /// Spacing and type sizes are literal strings. The cut and edge entries have no unit. The
        /// last six entries are built with Px and Ms: Px(28) gives "28px" and Ms(0.25) gives
        /// "250ms".
        /// </summary>
        public static readonly (string Name, string Css)[] SizeTokens = new[] {
            ("s-1", "4px"), ("s-2", "8px"), ("s-3", "12px"), ("s-4", "16px"), ("s-5", "20px"), ("s-6", "24px"), ("s-8", "32px"),
            ("s-line", "2px"), ("s-cut-sm", "3"), ("s-cut-md", "6"), ("s-cut-lg", "10"),
            ("s-edge", "2"),
            ("t-caption", "12px"), ("t-small", "14px"), ("t-body", "16px"), ("t-lead", "20px"), ("t-title", "28px"), ("t-display", "44px"), ("t-hero", "96px"),
            ("t-hit", Px(28f)), ("t-reaction", Px(34f)),
            ("t-dot", Px(24f)),
            ("d-flash", Ms(0.25f)), ("d-screen", Ms(0.15f)), ("d-pop", Ms(0.12f)),
        };

        /// <summary>
        /// HitSize, ReactionSize and DotSize have the same values as t-hit, t-reaction and t-dot.
        /// The three Seconds values match d-flash, d-screen and d-pop. The tables pass their own
        /// literals instead of these constants, so a change made in one place must be repeated in
        /// the other.
        /// </summary>
        public const float HitSize = 28f;
        public const float HitCap = 38f;
        public const float ReactionSize = 34f;
        public const float ReactionCap = 44f;
        public const float DotSize = 24f;
        public const float DotCap = 28f;
        public const float FlashSeconds = 0.25f;
        public const float ScreenSeconds = 0.15f;
        public const float PopSeconds = 0.12f;
        /// <summary>
        /// PulseSeconds and GhostDrainPerSecond have no matching entry in SizeTokens.
        /// </summary>
        public const float PulseSeconds = 1.6f;
        public const float GhostDrainPerSecond = 0.6f;

        /// <summary>
        /// Uses the invariant culture so the digits never take a locale's formatting.
        /// Mathf.RoundToInt sends halves to the even integer, so 28.5 becomes "28px".
        /// </summary>
        private static string Px(float px) => Mathf.RoundToInt(px).ToString(System.Globalization.CultureInfo.InvariantCulture) + "px";
        /// <summary>
        /// Rounding after the multiply removes float error: 0.12f * 1000 is not exactly 120 but
        /// rounds to 120, giving "120ms".
        /// </summary>
        private static string Ms(float seconds) => Mathf.RoundToInt(seconds * 1000f).ToString(System.Globalization.CultureInfo.InvariantCulture) + "ms";
    }
}
