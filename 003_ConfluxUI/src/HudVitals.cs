/*
 * Builds a player status block that ignores pointer input: a header with a player tag and title, a
 * segmented health bar with a number readout, an XP bar with level label, and a gold row with
 * coin, sparkle and gain tags. Callers feed it through ShowValues, which trails a ghost fraction
 * behind the health fraction and rewrites a label only when its displayed number changes. ShowGain
 * drives reward feedback from one shared age: the gold tag and coin glint start at age zero, and
 * the XP tag starts 0.4 seconds later. SetRunProgress shows or hides the XP and gold rows
 * together.
 */
using System.Globalization;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    public sealed class HudVitals : VisualElement
    {
        public HudVitals(Sprite goldIcon)
        {
            // Ignoring picking lets pointer events fall through the HUD to whatever lies beneath
            // it.
            pickingMode = PickingMode.Ignore;
            AddToClassList("hud-vitals");

            var header = Child(this, "hud-vitals-header");
            Tag = new PlayerTag();
            Tag.AddToClassList("hud-tag");
            header.Add(Tag);
            header.Add(Kit.Text("mobile-vitals-title", "YOU"));

            var vitals = Child(this, "hud-health-row");
            Health = new SegmentBar();
            Health.AddToClassList("hud-health");
            vitals.Add(Health);
            HealthText = Text(vitals, "hud-health-text");

            var progress = Child(this, "hud-xp-row");
            Xp = new SegmentBar { Segments = 1 };
            Xp.AddToClassList("hud-xp");
            progress.Add(Xp);
            Level = Text(progress, "hud-level");
            _xpRow = progress;
            _xpGain = Gain(progress, "hud-xp-gain");

            var gold = Child(this, "hud-gold");
            var coin = Kit.Hex("hud-gold-hex", string.Empty);
            var icon = Child(coin, "hud-gold-icon");
            if (goldIcon != null) { icon.style.backgroundImage = new StyleBackground(goldIcon); }
            _sparkle = Child(coin, "hud-coin-sparkle");
            // The sparkle starts invisible and only ShowGlint raises its opacity, during the glint
            // window.
            _sparkle.style.opacity = 0f;
            gold.Add(coin);
            Gold = Text(gold, "hud-gold-text");
            _coin = icon;
            _goldRow = gold;
            _goldGain = Gain(gold, "hud-gold-gain");
        }

        static readonly CultureInfo C = CultureInfo.InvariantCulture;
        readonly Label _goldGain;
        readonly Label _xpGain;
        readonly VisualElement _coin;
        readonly VisualElement _sparkle;
        readonly VisualElement _goldRow;
        readonly VisualElement _xpRow;
        /// <summary>
        /// These flags cache the last applied hud-flash state so the class list is touched only
        /// when a flash starts or ends.
        /// </summary>
        bool _goldFlash, _xpFlash;

        public void SetRunProgress(bool shown)
        {
            var display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            // Comparing before assigning avoids rewriting inline styles on every call when nothing
            // changed.
            if (_xpRow.style.display != display) { _xpRow.style.display = display; }
            if (_goldRow.style.display != display) { _goldRow.style.display = display; }
        }

        /// <summary>Shatter the ward's fragments.</summary>
        public void ShatterWard() => Health.ShatterWard(Time.time);

        public PlayerTag Tag { get; }
        public SegmentBar Health { get; }
        public Label HealthText { get; }
        public Label Level { get; }
        public SegmentBar Xp { get; }
        public Label Gold { get; }

        /// <summary>
        /// These MinValue sentinels make the first call with ordinary values write every label.
        /// </summary>
        int _health = int.MinValue;
        int _max = int.MinValue;
        int _level = int.MinValue;
        int _gold = int.MinValue;
        /// <summary>
        /// The ghost fraction starts at a full bar and is trailed toward the live health fraction
        /// on each ShowValues call.
        /// </summary>
        float _ghost = 1f;
        /// <summary>
        /// Starting true makes the first idle ShowGlint call still reset the coin scale and sparkle
        /// once before it short-circuits.
        /// </summary>
        bool _glint = true;

        public void ShowValues(float health, float maxHealth, int level, float xp, int gold, float deltaTime, float ward = 0f)
        {
            // A non-positive max yields 0 instead of dividing by zero; 30 of 120 gives 0.25.
            var now = maxHealth <= 0f ? 0f : Mathf.Clamp01(health / maxHealth);
            _ghost = HudModel.Trail(_ghost, now, deltaTime, 0.6f);
            // Ward and ghost travel as fractions and are scaled back to health units here; a 0.5
            // ghost at max 120 becomes 60.
            Health.SetHealth(health, maxHealth, ward * maxHealth, _ghost * maxHealth, deltaTime);
            Health.Tick(Time.time);
            // Rounding up keeps a sliver of health visible, so 12.2 reads 13 and 0.3 reads 1,
            // while negative health reads 0.
            var current = Mathf.CeilToInt(Mathf.Max(0f, health));
            var max = Mathf.RoundToInt(maxHealth);
            if (current != _health || max != _max)
            {
                _health = current;
                _max = max;
                HealthText.text = current.ToString(C) + " / " + max.ToString(C);
            }
            if (level != _level)
            {
                _level = level;
                Level.text = "Lv " + level.ToString(C);
            }
            // Fill and ghost are set to the same value, so the XP bar shows no trailing ghost.
            Xp.Fill = xp;
            Xp.Ghost = xp;
            if (gold != _gold)
            {
                _gold = gold;
                Gold.text = gold.ToString(C);
            }
        }

        /// <summary>A short-lived +amount next to the number it refills, waking the coin when it pays out.</summary>
        public void ShowGain(int gold, int xp, RoomReward door, float age, float xpSweep)
        {
            // Despite its name, this is the XP timeline, running 0.4 seconds behind. An age of 1.0
            // becomes 0.6, and a negative age stays negative so the tag stays hidden.
            var goldAge = age < 0f ? -1f : age - 0.4f;
            SetTag(_goldGain, gold, string.Empty, ref _goldTagShown, door == RoomReward.Gold, age, 2f);
            SetTag(_xpGain, xp, " XP", ref _xpTagShown, door == RoomReward.Xp, goldAge,
                Mathf.Max(2f, xpSweep + 2f - 1.2f));
            ShowGlint(age);
            // Each row flashes only during the first 0.35 seconds of its own timeline.
            var flashGold = door == RoomReward.Gold && age >= 0f && age < 0.35f;
            var flashXp = door == RoomReward.Xp && goldAge >= 0f && goldAge < 0.35f;
            if (flashGold != _goldFlash) { _goldRow.EnableInClassList("hud-flash", _goldFlash = flashGold); }
            if (flashXp != _xpFlash) { _xpRow.EnableInClassList("hud-flash", _xpFlash = flashXp); }
        }

        void ShowGlint(float age)
        {
            var glinting = age >= 0f && age < 0.35f;
            // Once the glint has been reset, idle calls return without touching styles.
            if (!glinting && !_glint) { return; }
            _glint = glinting;
            var t = glinting ? age / 0.35f : 1f;
            // The coin swells along a sine hump. Age 0.175 gives t 0.5 and a scale of 1.5,
            // returning to 1 at the window's end.
            var pop = glinting ? 1f + 0.5f * Mathf.Sin(t * Mathf.PI) : 1f;
            _coin.style.scale = new Scale(new Vector2(pop, pop));
            // The sparkle grows from 0.6 to 1.8 while its opacity falls from 1 to 0.
            var burst = 0.6f + 1.2f * t;
            _sparkle.style.scale = new Scale(new Vector2(burst, burst));
            _sparkle.style.opacity = glinting ? 1f - t : 0f;
        }

        static void SetTag(Label tag, int amount, string suffix, ref int shown, bool door,
            float age, float seconds)
        {
            var visible = age >= 0f && age < seconds;
            var display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            if (tag.style.display.value != display) { tag.style.display = display; }
            if (!visible) { return; }
            // The cached amount is held per tag through the ref parameter, so the text is rebuilt
            // only when the amount changes.
            if (shown != amount)
            {
                shown = amount;
                tag.text = "+" + amount.ToString(C) + suffix;
            }
            tag.EnableInClassList("hud-gain--door", door);
            // Opacity stays at 1 until the last 0.4 seconds. With a 2-second window, age 1.8 gives
            // (1.8 − 1.6) / 0.4 = 0.5.
            tag.style.opacity = 1f - Mathf.Clamp01((age - (seconds - 0.4f)) / 0.4f);
        }

        int _goldTagShown = int.MinValue;
        int _xpTagShown = int.MinValue;

        static Label Gain(VisualElement parent, string className)
        {
            // Gain tags also get the t-num class through Text, and they start hidden until SetTag
            // finds them inside their window.
            var gain = Text(parent, "hud-gain");
            gain.AddToClassList(className);
            gain.style.display = DisplayStyle.None;
            return gain;
        }

        static VisualElement Child(VisualElement parent, string className)
        {
            var e = new VisualElement { pickingMode = PickingMode.Ignore };
            e.AddToClassList(className);
            parent.Add(e);
            return e;
        }

        static Label Text(VisualElement parent, string className)
        {
            var label = new Label { pickingMode = PickingMode.Ignore };
            label.AddToClassList(className);
            label.AddToClassList("t-num");
            parent.Add(label);
            return label;
        }
    }
}
