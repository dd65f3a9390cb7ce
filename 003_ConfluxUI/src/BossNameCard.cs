using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>
    /// The boss's rising name card. It opens when the sim reports a rising boss bar
    /// and shows the boss's name. It holds for at least SlideSeconds + MinHoldSeconds.
    /// Once the warden's body is in, it flies and scales into a target element.
    /// It only reads the sim and never writes to it.
    /// </summary>
    public sealed class BossNameCard : VisualElement
    {
        public const float SlideSeconds = 0.35f;
        public const float MinHoldSeconds = 0.6f;
        public const float SlidePixels = 80f; // the opening slide starts this far to the left

        readonly Label _title;
        readonly VisualElement _rule;
        SimWorld _world;
        bool _hadWarden;
        float _start = float.NegativeInfinity;
        float _bodyAt = float.PositiveInfinity;
        bool _done = true;

        // The HUD's boss-intro snapshot — None while the card is idle.
        public BossIntro Intro { get; private set; } = BossIntro.None;

        public BossNameCard()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("boss-card");
            style.display = DisplayStyle.None;

            _title = new Label("The Rift Warden") { pickingMode = PickingMode.Ignore };
            _title.AddToClassList("t-display");
            _title.AddToClassList("boss-card-title");
            Add(_title);

            // the thin rule beneath the title
            _rule = new VisualElement { pickingMode = PickingMode.Ignore };
            _rule.AddToClassList("boss-card-rule");
            Add(_rule);
        }

        // ease-out (quadratic) over SlideSeconds
        public static float SlideOf(float t)
        {
            float u = Mathf.Clamp01(t / SlideSeconds);
            return 1f - (1f - u) * (1f - u);
        }

        // The card's flight easing — an ease-in-out (zero velocity at both ends).
        public static float FlightEase(float u)
        {
            u = Mathf.Clamp01(u);
            return u * u * (3f - 2f * u); // smoothstep: zero velocity at both ends
        }

        /// <summary>
        /// Called every frame while the card may be shown. When it is idle, it only hides itself.
        ///
        /// After the warden's body appears and the minimum hold has passed, the card
        /// flies over WardenLook.EmergeSeconds. It moves toward the centre of
        /// <paramref name="target"/> and scales toward the ratio of the two font sizes.
        /// Then it hides.
        /// </summary>
        /// <param name="world">the level's live sim — timing read only.</param>
        /// <param name="target">the element the title flies into.</param>
        /// <param name="visible">false while nothing should draw: timing keeps
        /// running, the card stays hidden.</param>
        public void Show(SimWorld world, VisualElement target, bool visible = true)
        {
            float now = Time.unscaledTime;
            // a new level: drop straight back to idle
            if (!ReferenceEquals(world, _world))
            {
                // Comparing by reference, not by contents, means any new SimWorld instance resets
                // the card even if it looks the same.
                _world = world;
                _hadWarden = false;
                _done = true;
            }
            // TryRead returning false ends the intro whatever state the card is in; while it is
            // false, bar is not read past the _done check.
            bool intro = BossBarModel.TryRead(world, out BossBarView bar);
            // a rising boss bar opens the card…
            if (intro && !_hadWarden && bar.Rising)
            {
                if (_title.text != bar.Name) _title.text = bar.Name;
                _start = now;
                _bodyAt = float.PositiveInfinity;
                _done = false;
            }
            // Remembering the last result makes the open edge-triggered: a bar that stays Rising
            // across frames restarts _start only on the first frame it is seen.
            _hadWarden = intro;
            // …and it closes once the boss bar is gone
            if (!intro) _done = true;

            if (_done)
            {
                style.display = DisplayStyle.None;
                Intro = BossIntro.None;
                return;
            }

            // latch the moment the warden's body first appears
            if (bar.HasBody && float.IsPositiveInfinity(_bodyAt)) _bodyAt = now;
            float age = now - _start;
            // The flight waits for whichever comes later, the body or the end of slide plus hold.
            // With a body at 0.2 s, flight starts at 0.35 + 0.6 = 0.95 s after _start.
            float flightStart = float.IsPositiveInfinity(_bodyAt)
                ? float.PositiveInfinity
                : Mathf.Max(_bodyAt, _start + SlideSeconds + MinHoldSeconds);
            // Before the body appears, flight stays 0, so the card holds at its opened pose for as
            // long as that takes.
            float flight = float.IsPositiveInfinity(flightStart)
                ? 0f
                : Mathf.Clamp01((now - flightStart) / WardenLook.EmergeSeconds);
            // the flight is done: hide the card
            if (flight >= 1f)
            {
                _done = true;
                style.display = DisplayStyle.None;
                Intro = BossIntro.None;
                return;
            }
            float k = FlightEase(flight);
            // intro progress for the HUD: an ease-out settle over the flight and a
            // quick ramp in its first fifth
            float settle = 1f - Mathf.Pow(1f - flight, 2.2f);
            // settle is forced to 0 only at flight 0. The second value reaches 1 at flight 0.2,
            // the first fifth.
            Intro = new BossIntro(flight > 0f ? settle : 0f,
                Mathf.Clamp01(flight * 5f), false, true);
            // hidden: timing keeps running, nothing draws
            if (!visible)
            {
                // Intro is already set, so the HUD keeps getting progress while the card itself
                // does not draw.
                style.display = DisplayStyle.None;
                return;
            }
            style.display = DisplayStyle.Flex;

            float open = SlideOf(age);
            // fade in over the first 0.21 s
            style.opacity = Mathf.Clamp01(age / 0.21f);
            // the rule fades out in the first third of the flight
            _rule.style.opacity = 1f - FlightEase(flight * 3f);

            // The flight moves the card toward the target's centre. It scales toward
            // the ratio of the two font sizes, both by the eased flight progress k.
            // The opening slide comes in from the left.
            Vector2 toMonument = Vector2.zero;
            float toScale = 1f;
            // A NaN centre or zero width means the target has no layout yet. The card then stays
            // in place at scale 1 rather than flying to a bad point.
            if (target != null && parent != null && !float.IsNaN(target.worldBound.center.x)
                && target.worldBound.width > 0f)
            {
                // Both points are in the parent's space, so the offset is applied through
                // translate and not through the layout position.
                toMonument = parent.WorldToLocal(target.worldBound.center) - layout.center;
                float own = _title.resolvedStyle.fontSize;
                float boss = target.resolvedStyle.fontSize;
                // Font sizes of 1 or less are not trusted, which avoids a near-zero divisor.
                if (own > 1f && boss > 1f) toScale = boss / own;
            }
            // The (1 - k) factor fades out what is left of the slide offset as the flight goes on.
            // At age 0 and k 0, x is -80 px.
            style.translate = new Translate(
                new Length(toMonument.x * k - SlidePixels * (1f - open) * (1f - k), LengthUnit.Pixel),
                new Length(toMonument.y * k, LengthUnit.Pixel));
            style.scale = new Scale(new Vector2(Mathf.Lerp(1f, toScale, k), Mathf.Lerp(1f, toScale, k)));
        }
    }
}
