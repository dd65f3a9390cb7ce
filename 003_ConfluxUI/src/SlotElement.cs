/*
 * Draws one ability-bar slot in UI Toolkit and keeps its look in step with state pushed from
 * outside. The constructor stacks frame, face, icon, cooldown sweep, drain, charge bar, timer and
 * glint inside a box, plus a recast tag, two facet badges and a key cap. A controller calls Apply
 * with a SlotLook; Apply compares it with cached fields and touches only the classes, text and
 * styles that changed, flashing when the slot recharges or gains a charge. Facet badges are
 * positioned on geometry changes, and their tier rails are painted with Painter2D from the cached
 * tiers, element and state, so setters that change those mark Facets for repaint. MountTouchFacets
 * can move the badge block to another host and switches to larger touch sizes.
 */
using Conflux.Game;
using Conflux.Presentation;
using UnityEngine;
using UnityEngine.UIElements;
using Conflux.Sim;

namespace Conflux.UI
{
    /// <summary>Ability-bar moods: driven by CSS, never baked into the paths.</summary>
    public enum SlotState { None = -1, Empty, Ready, Active, Cooling, Blocked }

    /// <summary>
    /// An ability-bar slot: frame, icon, cooldown sweep, active drain, charge bar, timer, recast tag,
    /// facet badges with their tier rails, and the key cap. Holds no rule or wording, only the visual
    /// state the controller applies.
    /// </summary>
    public sealed class SlotElement : VisualElement
    {
        /// <summary>
        /// Children are added back to front, so within Inner the glint draws over the timer, charge
        /// bar, drain and sweep, which draw over the icon and face.
        /// </summary>
        public SlotElement(string key = "")
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("slot");

            Box = Child(this, "slot-box");
            var frame = new ShapeElement(ShapeKind.Chamfer);
            frame.AddToClassList("shape--fill");
            frame.AddToClassList("slot-frame");
            Box.Add(frame);
            Inner = Child(Box, "slot-inner");
            var face = new ShapeElement(ShapeKind.Chamfer);
            face.AddToClassList("shape--fill");
            face.AddToClassList("slot-face");
            Inner.Add(face);
            Icon = Child(Inner, "slot-icon");
            Sweep = new CooldownSweep();
            Sweep.AddToClassList("slot-sweep");
            Inner.Add(Sweep);
            Bar = Child(Inner, "slot-bar");
            Drain = Child(Inner, "slot-drain");
            DrainFill = Child(Drain, "slot-drain-fill");
            ChargeBar = new SegmentBar();
            ChargeBar.AddToClassList("slot-charge-bar");
            Inner.Add(ChargeBar);
            Timer = Text(Inner, "slot-timer");
            var glint = new ShapeElement(ShapeKind.Chamfer);
            glint.AddToClassList("shape--fill");
            glint.AddToClassList("slot-glint");
            Inner.Add(glint);
            Glint = glint;

            // The tag text is fixed; Apply only toggles its on class when the look asks for a
            // recast.
            Tag = Text(this, "slot-tag");
            Tag.text = "RECAST";

            Facets = Child(Box, "slot-facets");
            // Badges are placed absolutely from the Facets content rect, so they are re-placed
            // whenever its layout changes, and the rails are painted in its own mesh pass.
            Facets.RegisterCallback<GeometryChangedEvent>(_ => PlaceFacetBadges());
            Facets.generateVisualContent += DrawFacetTiers;
            // Two badges, index 0 on the left rail and index 1 on the right; each is a rim, an
            // icon and a fallback label, hidden until a positive tier arrives.
            for (var i = 0; i < _facetRanks.Length; i++)
            {
                var badge = _facetRanks[i] = Child(Facets, "slot-facet-badge");
                var rim = new ShapeElement(ShapeKind.Chamfer);
                rim.AddToClassList("shape--fill");
                rim.AddToClassList("slot-facet-rim");
                badge.Add(rim);
                _facetIcons[i] = new Image { pickingMode = PickingMode.Ignore, scaleMode = ScaleMode.ScaleToFit };
                _facetIcons[i].AddToClassList("slot-facet-icon");
                badge.Add(_facetIcons[i]);
                _facetLabels[i] = Text(badge, "slot-facet-label");
                badge.style.display = DisplayStyle.None;
            }

            Key = new KeyCap(key);
            Key.AddToClassList("slot-key");
            Add(Key);
            // Applies the mobile-input hiding from the start, not just on later key changes.
            SetKey(key);
        }

        public VisualElement Box { get; }
        public VisualElement Inner { get; }
        public VisualElement Icon { get; }
        public CooldownSweep Sweep { get; }
        public VisualElement Bar { get; }
        public VisualElement Drain { get; }
        public VisualElement DrainFill { get; }
        public Label Timer { get; }
        public SegmentBar ChargeBar { get; }
        public VisualElement Glint { get; }
        public Label Tag { get; }
        public VisualElement Facets { get; }  // hosts the facet badges and their tier rails
        public KeyCap Key { get; }

        /// <summary>
        /// Sizes switch once MountTouchFacets sets _touchFacets; placement and painting both read
        /// these getters, so one flag drives both.
        /// </summary>
        float FacetSize => _touchFacets ? 24f : 18f;     // the badge inside the slightly larger ring
        float TierLength => _touchFacets ? 7f : 5f;
        const float TierSpacing = 2.5f;
        const float BadgeGap = 2f;
        const int TierCount = 3;

        /// <summary>
        /// Each badge's tier (0 or less hides it) and the facet it last showed.
        /// </summary>
        readonly int[] _tiers = { -1, -1 };
        readonly FacetId[] _facets = new FacetId[2];   // what each badge last named, so re-resolving costs nothing
        readonly Image[] _facetIcons = new Image[2];   // the facet's glyph; hidden when it has none
        readonly Label[] _facetLabels = new Label[2];  // the fallback label: two letters of the facet's name
        /// <summary>
        /// The badge elements; index i pairs with _tiers[i], _facets[i], _facetIcons[i] and
        /// _facetLabels[i].
        /// </summary>
        readonly VisualElement[] _facetRanks = new VisualElement[2];

        void PlaceFacetBadges()
        {
            var rect = Facets.contentRect;
            // Before the first layout the rect has no size; the geometry callback runs again once
            // it does.
            if (rect.width <= 0 || rect.height <= 0) return;
            var y = BadgeCentreY(rect);
            for (var i = 0; i < _facetRanks.Length; i++)
            {
                // Subtracting half the size turns the rail point into a top-left offset, so the
                // badge centre lands on the rail at the badge centre height.
                _facetRanks[i].style.top = y - FacetSize / 2;
                _facetRanks[i].style.left = RailX(rect, left: i == 0) - FacetSize / 2;
            }
        }

        void DrawFacetTiers(MeshGenerationContext context)
        {
            var rect = Facets.contentRect;
            if (rect.width <= 0 || rect.height <= 0) return;
            // Each element maps to its palette ink; any other value, including None, uses the
            // neutral ink.
            var accent = _element switch
            {
                Element.Fire => UiPalette.Fire.Ink,
                Element.Frost => UiPalette.Frost.Ink,
                Element.Storm => UiPalette.Storm.Ink,
                _ => UiPalette.Neutral.Ink,
            };
            // Touch rails are coloured by whether the host is primary; on the bar the rail takes
            // the element accent only while Active, which is why Apply repaints on every state
            // change.
            var tierColour = _touchFacets
                ? (_primaryTouch ? UiPalette.Ember : UiPalette.StoneHi)
                : _state == SlotState.Active ? accent : UiPalette.Stone;
            var painter = context.painter2D;
            var firstTierTop = FirstTierTop(rect);
            for (var row = 0; row < _tiers.Length; row++)
            {
                // A row with tier 0 or less draws nothing, matching its hidden badge.
                if (_tiers[row] <= 0) continue;
                var left = row == 0;
                painter.lineCap = LineCap.Round;
                painter.lineJoin = LineJoin.Round;
                // A round-capped stroke at rim width in the rail colour, then a narrower
                // page-coloured stroke over it, leaves a hollow rail 1 px thick on each side (7
                // against 5, or 9 against 7 on touch).
                Stroke(firstTierTop, BadgeCentreY(rect), FacetRimWidth, tierColour);
                Stroke(firstTierTop, BadgeCentreY(rect), _touchFacets ? 7f : 5f, UiPalette.Page);
                // Butt caps keep each segment exactly TierLength long, so segments stay
                // TierSpacing apart.
                painter.lineCap = LineCap.Butt;
                for (var i = 0; i < TierCount; i++)
                {
                    // i counts up from the segment nearest the badge: with length 5 and spacing
                    // 2.5, i = 0 spans firstTierTop + 15 to + 20 and i = 2 spans firstTierTop to +
                    // 5. Segments with i below the tier are accent-filled, so tier 2 lights the
                    // lower two.
                    var unitBottom = firstTierTop + (TierCount - 1 - i) * (TierLength + TierSpacing);
                    Stroke(unitBottom, unitBottom + TierLength,
                        _touchFacets ? 3.5f : TierSpacing,
                        i < _tiers[row] ? accent : UiPalette.StoneDim);
                }

                // Captures painter, rect and this row's side; each call opens its own path so
                // width and colour don't carry between strokes.
                void Stroke(float from, float to, float width, Color color)
                {
                    painter.BeginPath();
                    painter.strokeColor = color;
                    painter.lineWidth = width;
                    var x = RailX(rect, left);
                    painter.MoveTo(new Vector2(x, from));
                    painter.LineTo(new Vector2(x, to));
                    painter.Stroke();
                }
            }
        }

        /// <summary>Resolve one facet badge. A facet without art falls back to a two-letter
        /// label taken from its name, so it still reads without an icon.</summary>
        public void SetFacet(int index, FacetId facet, int tier, AbilityIcons icons)
        {
            // A tier change updates visibility and repaints the rails even when the facet art is
            // unchanged.
            if (_tiers[index] != tier) { _tiers[index] = tier; _facetRanks[index].style.display = tier > 0 ? DisplayStyle.Flex : DisplayStyle.None; Facets.MarkDirtyRepaint(); }
            // With no icon set the sprite is null and the badge falls back to its label.
            var sprite = icons?.ForFacet(facet);
            // Nothing else to do when both the facet and its resolved sprite match what is shown.
            if (_facets[index] == facet && _facetIcons[index].sprite == sprite) return;
            _facets[index] = facet;
            _facetIcons[index].sprite = sprite;
            _facetIcons[index].style.display = sprite != null ? DisplayStyle.Flex : DisplayStyle.None;
            _facetLabels[index].style.display = sprite == null ? DisplayStyle.Flex : DisplayStyle.None;
            if (sprite != null || facet == FacetId.None) return;         // art shown, or nothing to name
            var words = CardText.FacetName(facet).Split(' ');
            // One word gives its first two letters uppercased, so a name Inferno reads IN; two or
            // more words give the first letter of each of the first two as written, so Burning
            // Edge reads BE.
            _facetLabels[index].text = words.Length == 1
                ? words[0].Substring(0, 2).ToUpperInvariant()
                : words[0][0] + "" + words[1][0];
        }

        /// <summary>The ultimate has one badge: the glyph for its facet and its tier.</summary>
        internal void SetUltimateFacet(Sprite icon, int tier)
        {
            // Uses badge 0 only; the early return compares tier and icon, and the label is always
            // hidden, so without art the badge shows no glyph or text, just its rail.
            if (_tiers[0] == tier && _facetIcons[0].sprite == icon) return;
            _tiers[0] = tier;
            _facetIcons[0].sprite = icon;
            _facetIcons[0].style.display = icon != null ? DisplayStyle.Flex : DisplayStyle.None;
            _facetLabels[0].style.display = DisplayStyle.None;
            _facetRanks[0].style.display = tier > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            Facets.MarkDirtyRepaint();
        }

        /// <summary>Moves the facet badges into a touch host, where they are drawn larger.
        /// Reparented, not copied.</summary>
        internal void MountTouchFacets(VisualElement host, bool primary)
        {
            // Flags are set before reparenting so placement and painting in the new host already
            // use touch sizes and colours.
            _touchFacets = true;
            _primaryTouch = primary;
            Facets.AddToClassList("slot-facets--touch");
            Facets.EnableInClassList("slot-facets--primary", primary);
            // Add moves Facets out of Box into the host; the slot no longer contains it.
            host.Add(Facets);
        }

        // The rail runs from above the tiers down to the badge's centre; the badge sits below the tiers.
        float FacetRimWidth => _touchFacets ? 9f : 7f;
        /// <summary>
        /// Full marker height: half the rim as the rounded cap, three tiers with two gaps, the
        /// badge gap, then the badge. On the bar: 3.5 + 15 + 5 + 2 + 18 = 43.5.
        /// </summary>
        float FacetMarkerHeight => FacetRimWidth / 2f + TierCount * TierLength + (TierCount - 1) * TierSpacing + BadgeGap + FacetSize;
        /// <summary>
        /// Centres the marker vertically: with height 43.5 the cap top sits at centre − 21.75 and
        /// the first tier half a rim lower, at centre − 18.25.
        /// </summary>
        float FirstTierTop(Rect rect) => rect.center.y - FacetMarkerHeight / 2f + FacetRimWidth / 2f;
        /// <summary>
        /// The badge fills the marker's bottom: centre + (43.5 − 18) / 2 = centre + 12.75, so the
        /// tiers end at centre + 1.75 and the badge top at centre + 3.75 keeps the 2 px gap.
        /// </summary>
        float BadgeCentreY(Rect rect) => rect.center.y + (FacetMarkerHeight - FacetSize) / 2f;
        float RailX(Rect rect, bool left)
        {
            // Rails sit just inside the left or right edge of the content rect.
            var inset = _touchFacets ? 3f : 1.5f;
            return left ? rect.xMin + inset : rect.xMax - inset;
        }

        // ---- fills ------------------------------------------------------------------------
        SlotState _state = SlotState.None;
        /// <summary>
        /// The element class and the rail accent both follow this.
        /// </summary>
        Element _element = Element.None;
        bool _touchFacets;
        bool _primaryTouch;
        bool _recast;
        /// <summary>
        /// The int.MinValue starts, like _state None, make the first Apply always write the timer
        /// and never count its first charge reading as a gain.
        /// </summary>
        int _timerBucket = int.MinValue;
        int _charges = int.MinValue;
        int _maxCharges = int.MinValue;

        public SlotState State => _state;

        Sprite _icon;
        /// <summary>
        /// Tracks whether any icon was set, so a first call with null still clears the background
        /// instead of matching the initial null.
        /// </summary>
        bool _iconSet;

        public void SetIcon(Sprite icon)
        {
            // Idempotent: the same sprite is not assigned again.
            if (_iconSet && icon == _icon) return;
            _iconSet = true;
            _icon = icon;
            // StyleKeyword.None removes the background image rather than leaving the last sprite.
            Icon.style.backgroundImage = icon != null ? new StyleBackground(icon) : new StyleBackground(StyleKeyword.None);
        }

        public void SetElement(Element element)
        {
            if (element == _element) return;
            // The old class is removed only when the old value is non-negative; the new class is
            // added and the rails repainted for the new accent.
            if (_element >= 0) RemoveFromClassList(ElementClass(_element));
            _element = element;
            AddToClassList(ElementClass(element));
            Facets.MarkDirtyRepaint();
        }

        public void SetKey(string key)
        {
            Key.Key = key;
            // The key cap is hidden while mobile input is enabled, whatever key is set.
            Key.style.display = MobileInputMode.Enabled ? DisplayStyle.None : DisplayStyle.Flex;
        }

        /// <summary>Apply one render token. Idempotent: unchanged tokens are free.</summary>
        public void Apply(in SlotLook look)
        {
            // Remembers whether this call already flashed for a recharge, so a charge gain in the
            // same call does not flash twice.
            var recharge = false;
            if (look.State != _state)
            {
                // Coming back to Ready from cooling or active counts as a recharge.
                var recharged = look.State == SlotState.Ready && (_state == SlotState.Cooling || _state == SlotState.Active);
                _state = look.State;
                Facets.MarkDirtyRepaint();   // the tier rail colour follows the state
                // At most one state class is on at a time; None clears them all.
                EnableInClassList("slot--empty", _state == SlotState.Empty);
                EnableInClassList("slot--ready", _state == SlotState.Ready);
                EnableInClassList("slot--active", _state == SlotState.Active);
                EnableInClassList("slot--cooling", _state == SlotState.Cooling);
                EnableInClassList("slot--blocked", _state == SlotState.Blocked);
                if (recharged) Flash();
                recharge = recharged;
            }
            var sweep = _state == SlotState.Cooling || _state == SlotState.Blocked;
            // Outside cooling or blocked the sweep is reset to 0, so no arc is left from an
            // earlier cooldown.
            Sweep.Fraction = sweep ? look.Sweep : 0f;
            // Below a second the timer changes by tenths; above, by whole seconds.
            var bucket = !sweep || look.SecondsLeft <= 0 ? 0
                : look.SecondsLeft >= 1 ? Mathf.CeilToInt(look.SecondsLeft) * 10
                : Mathf.Max(1, Mathf.FloorToInt(look.SecondsLeft * 10 + 0.0001f));
            // Bucket examples: 2.3 s gives 3 × 10 = 30, 0.45 s gives 4, 0.05 s clamps to 1; whole
            // seconds are scaled by ten so 1.0 s (10) and 0.9 s (9) stay apart. The label is
            // rewritten only when the bucket changes, and bucket 0 clears it.
            if (bucket != _timerBucket) { _timerBucket = bucket; Timer.text = bucket == 0 ? string.Empty : HudModel.CooldownText(look.SecondsLeft); }
            // Written only while Active; in other states the drain width keeps its last value.
            if (_state == SlotState.Active)
                DrainFill.style.width = Length.Percent(look.ActiveLeft * 100f);

            // Recast flags both the tag and the slot root, toggled only on change.
            if (look.Recast != _recast)
            {
                _recast = look.Recast;
                Tag.EnableInClassList("slot-tag--on", _recast);
                EnableInClassList("slot--recast", _recast);
            }

            // The charges class is set on every call; counts are cached only while charges are
            // shown.
            EnableInClassList("slot--charges", look.ShowCharges);
            if (look.ShowCharges)
            {
                // A gain needs an unchanged maximum, a higher count and a Ready slot, so a changed
                // maximum, including the first reading against int.MinValue, never counts as a
                // gain.
                var gained = _maxCharges == look.MaxCharges && look.Charges > _charges && _state == SlotState.Ready;
                _charges = look.Charges;
                _maxCharges = look.MaxCharges;
                ChargeBar.Segments = look.MaxCharges;
                ChargeBar.Fill = look.ReadyFill;
                ChargeBar.Ghost = look.ChargeFill;
                if (gained && !recharge) Flash();   // a recharge already flashed on the state change above
            }
        }

        /// <summary>A short flash over the whole slot. Toggled, not animated.</summary>
        public void Flash()
        {
            AddToClassList("slot--flash");
            // The element's scheduler removes the class 50 ms later.
            schedule.Execute(() => RemoveFromClassList("slot--flash")).ExecuteLater(50);
        }

        /// <summary>Flashes on a cast press when the slot is ready or can be recast.</summary>
        internal void FlashCastPress()
        {
            // Presses while cooling, active or blocked flash only when a recast is available.
            if (_state == SlotState.Ready || _recast) Flash();
        }

        // ---- construction helpers -----------------------------------------------------------
        static string ElementClass(Element element) => element switch
        {
            Element.Fire => "slot--fire",
            Element.Frost => "slot--frost",
            Element.Storm => "slot--storm",
            _ => "slot--neutral",
        };

        /// <summary>
        /// Builds a non-pickable child with one class and attaches it to parent.
        /// </summary>
        static VisualElement Child(VisualElement parent, string className)
        {
            var view = new VisualElement { pickingMode = PickingMode.Ignore };
            view.AddToClassList(className);
            parent.Add(view);
            return view;
        }

        static Label Text(VisualElement parent, string className)
        {
            var label = new Label { pickingMode = PickingMode.Ignore };
            label.AddToClassList(className);
            label.AddToClassList("t-num");   // tabular digits: a ticking count stops the badge reflowing
            parent.Add(label);
            return label;
        }
    }
}
