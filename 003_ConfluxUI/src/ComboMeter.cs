using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>
    /// The combo: one shared kill counter on a plate at the stage's bottom
    /// centre. The plate scales with every kill, <see cref="Pop"/> bumps the
    /// number, a tier crossing pulses the frame once, the fill counts down the
    /// streak window, and when the streak breaks the meter shakes, shrinks and
    /// fades out.
    /// </summary>
    public sealed class ComboMeter : VisualElement
    {
        public const int ShowFrom = 1;          // shown from the first kill
        public const float PopSeconds = 0.1f;   // the number's bump on each increment
        public const float BreakSeconds = 0.45f;// how long the meter takes to go out after a break
        public const float FlickerSeconds = 0.5f;
        public const float TierFlashSeconds = 0.3f; // the rim pulse on a tier crossing
        public const float PopScale = 1.15f;    // the bump's apex
        public const int RailKills = 80;        // the rail runs to the top tier; past it the rail stays full
        public const float DefaultThrobMin = 0.5f;
        public const float DefaultThrobRate = Mathf.PI * 2f;
        // The throb's depth and speed are exposed so they can be tuned and tested.
        public static float ThrobMin = DefaultThrobMin;    // the throb's lowest point
        public static float ThrobRate = DefaultThrobRate;  // its angular speed, radians per second
        public const int ThrobFrom = 1;         // tiers from this one on throb
        private const float NotchBorder = 2f;

        private readonly Label _number;
        private readonly Label _buff;     // the tier buff sentence, set once per tier above I
        private readonly VisualElement _card;
        private readonly VisualElement _plate; // the art behind the number
        private readonly VisualElement _frame; // the bordered band
        private readonly VisualElement _fill;  // the band fill, its width the time left in the window
        private readonly VisualElement _tip;   // the marker riding the fill's leading edge
        private readonly Label _buffInk; // the buff's ink twin, clipped to the fill's width
        private readonly VisualElement _flash; // the tier-crossing rim pulse
        private readonly VisualElement _railFill;
        private readonly VisualElement _halo;   // the back-light behind the plate
        private static Texture2D _haloTexture;
        private const float ReachX = 24f; // the halo's feather past its sides
        private const float ReachY = 18f; // ...and past its top and bottom
        private int _shownCount = -1;
        private float _popStart = float.NegativeInfinity;
        private float _flashStart = float.NegativeInfinity;
        private int _buffTier = -1;
        private static readonly float[] NumberSize = { 34f, 38f, 42f, 46f, 50f, 54f };  // one size per tier (I..VI), +4 per tier
        private static readonly float[] Glow = { 0.10f, 0.15f, 0.20f, 0.26f, 0.32f, 0.38f };  // the halo's strength per tier
        private static readonly float[] FrameWidth = { 1f, 1f, 2f, 2f, 3f, 3f };        // three treatments across the six levels
        private static readonly int[] EmbersAt = { 0, 8, 14, 20, 26, 32 };              // embers from tier II
        private static readonly float[] EmberSize = { 1f, 1.5f, 1.75f, 2f, 2.25f, 2.5f };
        private static readonly float[] EmberSpeed = { 1f, 1f, 1.15f, 1.3f, 1.5f, 1.75f };
        private static readonly float[] EmberAlpha = { 0f, 0.9f, 0.925f, 0.95f, 0.975f, 1f };
        /// <summary>
        /// There is one notch per tier threshold, so the rail's ticks follow KillStreak.TierAt.
        /// </summary>
        private readonly VisualElement[] _notches = new VisualElement[KillStreak.TierAt.Length];
        private readonly EmberField _embers;
        private bool _live;
        private bool _breaking;
        private int _count;
        private int _tier;
        private float _breakStart;
        public ComboMeter()
        {
            // Only the root takes the pointer, which lets the tooltip attach to the whole meter
            // while the inner layers pass input through.
            pickingMode = PickingMode.Position; // the meter itself takes the pointer; its layers pass it through
            AddToClassList("combo");
            style.display = DisplayStyle.None;
            _card = Layer("combo-card", this);
            _number = new Label { pickingMode = PickingMode.Ignore };
            _number.AddToClassList("combo-number");
            _card.Add(_number);
            _plate = Layer("combo-plate", _card);
            _halo = Layer("combo-halo", _plate);
            _halo.style.backgroundImage = HaloTexture();
            _frame = Layer("combo-frame", _plate);
            // The buff line and its ink twin: the twin sits inside the fill, so it
            // shows only where the fill reaches.
            _buff = BuffLabel("combo-buff-light", _frame);
            _fill = Layer("combo-fill", _frame);
            // The ink twin is a child of the fill, so the fill's width clips it. This gives the
            // buff text two colours that split at the fill's edge.
            _buffInk = BuffLabel("combo-buff-ink", _fill);
            _frame.RegisterCallback<GeometryChangedEvent>(e =>
            {
                // The ink twin spans the frame's full width, so it lines up with the light line.
                _buffInk.style.width = _frame.contentRect.width;
            });
            _tip = Layer("combo-tip", _frame);
            _flash = Layer("combo-flash", _frame);
            _embers = new EmberField();
            // The ember field runs from the plate's top upward, four plate-heights tall, so embers
            // rise above the meter.
            _embers.style.top = new Length(-400f, LengthUnit.Percent);
            _embers.style.bottom = new Length(100f, LengthUnit.Percent);
            _plate.Add(_embers);
            var _railTrack = Layer("combo-rail", _plate);
            _railFill = Layer("combo-rail-fill", _railTrack);
            for (var i = 0; i < _notches.Length; i++)
            {
                _notches[i] = Layer("combo-notch", _railTrack);
                // a centre anchor, so the top tick (RailKills) sits on the rail's edge instead of past it
                _notches[i].style.left = new Length(KillStreak.TierAt[i] / (float)RailKills * 100f, LengthUnit.Percent);
                // The top notch is pulled back a full notch width instead of half, which keeps it
                // inside the rail when its threshold is at or past RailKills.
                _notches[i].style.translate = new Translate(KillStreak.TierAt[i] >= RailKills ? -6f : -3f, 0f);
            }
        }
        private static Label BuffLabel(string cls, VisualElement parent)
        {
            var label = new Label { pickingMode = PickingMode.Ignore };
            label.AddToClassList("combo-buff");
            label.AddToClassList(cls);
            label.style.display = DisplayStyle.None;
            parent.Add(label);
            return label;
        }
        private static VisualElement Layer(string cls, VisualElement parent)
        {
            var element = new VisualElement { pickingMode = PickingMode.Ignore };
            element.AddToClassList(cls);
            parent.Add(element);
            return element;
        }
        /// <summary>The tier buff, one line. Empty below tier II, where nothing is bought yet.</summary>
        public static string BuffText(int tier) => tier >= 1
            ? "+" + Tuning.MomentumRecoveryPercent[tier] + "% move speed & cooldown recovery"
            : "";
        /// <summary>
        /// The meter's own explanation: a shared streak of kills within the
        /// momentum window that buys faster movement and cooldown recovery at
        /// each threshold. Built from Tuning, not typed out.
        /// </summary>
        public static string TipText()
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var at = Tuning.MomentumTierAt;
            var recovery = Tuning.MomentumRecoveryPercent;
            var thresholds = new string[at.Length];
            var bonuses = new string[at.Length];
            for (var i = 0; i < at.Length; i++)
            {
                thresholds[i] = at[i].ToString(inv);
                // Bonus i belongs to threshold i, so it is read one entry up: the recovery table's
                // entry 0 is tier I, which has no bonus.
                bonuses[i] = recovery[i + 1].ToString(inv);
            }
            return "The party's kills within " + Tuning.MomentumWindowSeconds.ToString("0.#", inv)
                + " s of each other build one shared streak. At " + string.Join(" / ", thresholds)
                + " kills everyone moves and their skills recover " + string.Join(" / ", bonuses)
                + "% faster. It fades when the streak does.";
        }
        /// <summary>The plate's fill: 1 at the kill, touching empty exactly when the window runs out.</summary>
        public static float Fill(float lastKill, float now) =>
            Mathf.Clamp01(1f - (now - lastKill) / KillStreak.WindowSeconds);
        /// <summary>
        /// The number's bump scale: 1 at rest, <see cref="PopScale"/> the
        /// instant a kill lands, easing back over <see cref="PopSeconds"/>.
        /// </summary>
        public static float Pop(float since) =>
            since >= PopSeconds ? 1f : Mathf.Lerp(PopScale, 1f, Mathf.Max(0f, since) / PopSeconds);
        /// <summary>
        /// Render one frame. <paramref name="streak"/> is the stage's own meter, or
        /// null before one exists. When the streak breaks, the meter shakes,
        /// sinks, shrinks and fades over <see cref="BreakSeconds"/>; a new kill
        /// brings it straight back.
        /// </summary>
        public void Show(KillStreak streak, float simNow, float displayNow, float real)
        {
            var count = streak != null ? streak.Count(simNow) : 0;
            if (count >= ShowFrom)
            {
                var tier = KillStreak.TierFor(count);
                // Any change in the count restarts the pop, including a drop that still stays
                // above ShowFrom.
                if (count != _count) _popStart = real;          // a new increment
                // The _live check keeps the first kill of a streak from flashing, because the tier
                // rises from the reset 0.
                if (tier > _tier && _live) _flashStart = real;   // a tier crossing
                _count = count;
                _tier = tier;
                _live = true;
                _breaking = false;
                Draw(streak.LastKill, displayNow, real, 1f);
                return;
            }
            if (_live && !_breaking)
            {
                _breaking = true;
                _breakStart = real;
            }
            // The meter stays hidden until a first streak starts, and again after the fade ends.
            if (!_breaking) { style.display = DisplayStyle.None; return; }
            var decay = (real - _breakStart) / BreakSeconds;
            if (decay >= 1f) // the fade is over
            { _live = false; _breaking = false; _count = 0; _tier = 0; _embers.Hide(); style.display = DisplayStyle.None; return; }
            style.translate = new Translate(Mathf.Sin(real * 90f) * 8f * (1f - decay), decay * 14f); // a shake that dies out while the meter sinks
            // float.MaxValue as the current time drives the fill to 0, though the _breaking check
            // zeroes it as well.
            Draw(0f, float.MaxValue, real, 1f - decay);
            // This is set after Draw on purpose, because Draw writes the pop scale and this line
            // overrides it with the shrink.
            _number.style.scale = new Scale(Vector3.one * Mathf.Lerp(1f, 0.55f, decay));
        }
        private void Draw(float lastKill, float displayNow, float real, float alpha)
        {
            style.display = DisplayStyle.Flex;
            if (!_breaking) style.translate = new Translate(0f, 0f); // a new combo settles back; the fade owns it alone
            style.opacity = alpha;
            var c = EscalationLook.Meter(_tier);
            var fill = _breaking ? 0f : Fill(lastKill, displayNow);
            var near = fill * KillStreak.WindowSeconds;                 // seconds left in the window
            // The flicker toggles on even and odd steps of real * ReachY, which is 18 half-periods
            // a second, or 9 full flickers.
            var busy = !_breaking && near < FlickerSeconds && ((int)(real * ReachY) & 1) == 0;
            // The text is rebuilt only when the count changes, which avoids a new string every
            // frame.
            if (_shownCount != _count) { _shownCount = _count; _number.text = "×" + _count; }
            _number.style.fontSize = NumberSize[_tier];
            _number.style.color = c;
            var pop = Pop(real - _popStart);
            _number.style.scale = new Scale(new Vector3(pop, pop, 1f));
            _plate.style.scale = new Scale(new Vector3(pop, pop, 1f)); // one body: the plate breathes with the number
            _fill.style.width = new Length(fill * 100f, LengthUnit.Percent);
            _fill.style.backgroundColor = c;
            // BreakSeconds (0.45) is reused here as the dim opacity for the flicker.
            _fill.style.opacity = busy ? BreakSeconds : 1f; // the fill flickers in the window's last half-second
            _tip.style.left = new Length(fill * 100f, LengthUnit.Percent);
            _tip.style.opacity = fill > 0.01f ? 1f : 0f;
            var fw = FrameWidth[_tier];
            _frame.style.borderTopWidth = fw;
            _frame.style.borderBottomWidth = fw;
            _frame.style.borderLeftWidth = fw;
            _frame.style.borderRightWidth = fw;
            Border(_frame, c);
            var since = real - _flashStart;
            _flash.style.opacity = since >= 0f && since < TierFlashSeconds
                ? 0.85f * (1f - since / TierFlashSeconds) : 0f;          // the rim pulse fades out over its span
            // The tier buff line. Tier I has no buff; each tier above names its
            // move-speed & cooldown-recovery bonus.
            if (_buffTier != _tier)
            {
                _buffTier = _tier;
                var intensity = BuffText(_tier);
                var display = _tier >= 1 ? DisplayStyle.Flex : DisplayStyle.None;
                _buff.text = intensity;
                _buffInk.text = intensity;
                _buff.style.display = display;
                _buffInk.style.display = display;
            }
            // Lerp maps a sine from -1..1 to ThrobMin..1, so the default throb dips to half
            // strength once a second.
            var throb = _tier >= ThrobFrom
                ? Mathf.Lerp(ThrobMin, 1f, 0.5f + 0.5f * Mathf.Sin(real * ThrobRate))
                : 1f;
            var lit = EscalationLook.Glow(_tier);
            _halo.style.unityBackgroundImageTintColor = lit;
            _halo.style.opacity = Glow[_tier] * throb;
            // The blend is done in linear space and then converted back to gamma, so the mix
            // follows light rather than the encoded values.
            var outline = Color.Lerp(UiPalette.ComboOutline.linear, lit.linear, Glow[_tier] * throb).gamma;
            // Past RailKills the rail stays full.
            _railFill.style.width = new Length(Mathf.Clamp01(_count / (float)RailKills) * 100f, LengthUnit.Percent); // the top tick sits exactly on the rail's edge at full
            _railFill.style.backgroundColor = c;
            for (var i = 0; i < _notches.Length; i++)
            {
                _notches[i].style.backgroundColor = c;
                _notches[i].style.borderTopWidth = NotchBorder;
                _notches[i].style.borderBottomWidth = NotchBorder;
                _notches[i].style.borderLeftWidth = NotchBorder;
                _notches[i].style.borderRightWidth = NotchBorder;
                Border(_notches[i], outline);
            }
            // While the meter breaks, the ember count drops to 0 so no new embers spawn as it
            // fades.
            _embers.Tick(real, _breaking ? 0 : EmbersAt[_tier], c, EmberAlpha[_tier], EmberSize[_tier], EmberSpeed[_tier]);
        }
        private static void Border(VisualElement e, Color c)
        {
            e.style.borderTopColor = c;
            e.style.borderBottomColor = c;
            e.style.borderLeftColor = c;
            e.style.borderRightColor = c;
        }
        // The halo: a white texture whose alpha feathers out beyond a central
        // band, built once and shared by every meter.
        private static Texture2D HaloTexture()
        {
            if (_haloTexture != null) return _haloTexture;
            // A half-float format keeps the soft alpha ramp from banding where the platform
            // supports it; otherwise it falls back to 8-bit.
            var half = SystemInfo.SupportsTextureFormat(TextureFormat.RGBAHalf);
            var texture = new Texture2D(176, 37, half ? TextureFormat.RGBAHalf : TextureFormat.RGBA32,
                mipChain: false, linear: true) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
            for (var y = 0; y < 37; y++)
            {
                // Rows within 19 px of centre on the doubled scale, about 19 of the 37 rows, are
                // fully opaque; alpha then falls off over ReachY.
                var vertical = Feather(Mathf.Abs((y + 0.5f) * 2f - 37) - 19f, ReachY);
                for (var x = 0; x < 176; x++)
                {
                    // The opaque band is 152 of 176 on the doubled scale, feathering out over
                    // ReachX. The two falloffs multiply, so the corners fade on both axes.
                    var horizontal = Feather(Mathf.Abs((x + 0.5f) * 2f - 176) - 152f, ReachX) * vertical;
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, horizontal));
                }
            }
            // Once the texture is no longer readable its CPU copy is dropped, so SetPixel cannot
            // be called on it again. This is why it is built only once.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            _haloTexture = texture;
            return texture;
        }
        private static float Feather(float outside, float reach)
        {
            var t = Mathf.Clamp01(outside / reach);
            return 1f - t * t * (3f - 2f * t); // smoothstep
        }
    }
}
