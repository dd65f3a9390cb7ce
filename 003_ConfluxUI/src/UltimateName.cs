/*
 * Shows the cast ultimate's name as one label per letter, and drives the Q slot's charge
 * underfill. UltimateName holds an UltimateNameTiming model. Cast restarts the model and prepares
 * the labels, then Step, fed the simulation's time each frame, toggles the container and writes
 * each letter's opacity from the model. Step indexes _shown by the model's letter count, so Cast
 * must run before it. UltimateSlot wraps a SlotElement, turns its picked state into the underfill
 * height, and pulses style classes that a scheduled callback later removes.
 */
using System.Collections.Generic;
using Conflux.Presentation;
using UnityEngine;
using UnityEngine.UIElements;
using Conflux.Sim;

namespace Conflux.UI
{
    // When the ultimate fires, its name appears over the resource, in the
    // element's colour, and goes out letter by letter.
    // Presentation reads no clock: the caller passes the simulation's now.
    public sealed class UltimateName : VisualElement
    {
        public UltimateNameTiming Model { get; } = new();
        /// <summary>
        /// Last display written, so Step touches the container style only when visibility flips; it
        /// starts false to match the hidden constructor.
        /// </summary>
        bool _visible;
        readonly List<Label> _letters = new();
        /// <summary>
        /// Last opacity written to each label, index-aligned with _letters; both lists only grow.
        /// </summary>
        readonly List<float> _shown = new();

        public UltimateName()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("ult-name");
            style.display = DisplayStyle.None;
        }

        public void Cast(AbilityId ultimate, float now)
        {
            Model.Cast(ultimate, now);
            var letters = Model.Letters;
            var colour = Model.Colour;
            for (var i = 0; i < letters.Count; i++)
            {
                // Labels are pooled: a new one is made only when this name is longer than any name
                // before it.
                if (i == _letters.Count)
                {
                    var letter = new Label { pickingMode = PickingMode.Ignore };
                    letter.AddToClassList("ult-name-letter");
                    letter.AddToClassList("t-display");
                    Add(letter); _letters.Add(letter); _shown.Add(-1);
                }
                _letters[i].text = letters[i];
                _letters[i].style.color = colour;
                _letters[i].style.display = i < _letters.Count ? DisplayStyle.Flex : DisplayStyle.None;
                _letters[i].style.opacity = 0;
                // Zero opacity and a matching zero record make Step's change test start from a
                // blank letter.
                _shown[i] = 0;
            }
            // Leftovers from a longer earlier name are hidden; for example, nine pooled labels and
            // a five-letter name hide labels five to eight.
            for (var i = letters.Count; i < _letters.Count; i++) _letters[i].style.display = DisplayStyle.None;
        }

        // A letter gets its style only when its value changes.
        public bool Step(float now)
        {
            var visible = Model.Visible(now);
            if (visible != _visible)
            {
                _visible = visible;
                style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            }
            if (!visible) return false;
            var count = Model.Letters.Count;
            for (var i = 0; i < count; i++)
            {
                var alpha = Model.LetterAlpha(i, now);
                if (!Mathf.Approximately(alpha, _shown[i]))
                {
                    _shown[i] = alpha;
                    _letters[i].style.opacity = alpha;
                }
            }
            return true;
        }

        /// <summary>
        /// Frozen mid-animation: five letters last 5×0.055+1.2+4×0.055+0.12 = 1.815 s, so
        /// Step(0.9075) finds every letter fully in and none fading.
        /// </summary>
        public static UltimateName Sample(AbilityId ultimate)
        {
            var name = new UltimateName();
            name.Cast(ultimate, 0);
            name.Step(UltimateNameTiming.Duration(name.Model.Letters.Count) / 2);
            return name;
        }
    }

    // The ultimate's Q slot: the glyph plus the charge underfill.
    public sealed class UltimateSlot : VisualElement
    {
        public const string WaitsClass = "slot--waits";
        public const string NotHereClass = "slot--not-here";
        public const string ChosenClass = "slot--chosen";

        public SlotElement Slot { get; }
        public VisualElement Charge { get; }

        public UltimateSlot()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("hud-ultimate");
            Slot = new SlotElement(Conflux.Game.KeyNames.Ultimate);
            Slot.AddToClassList("slot--ult");
            Add(Slot);
            Charge = new VisualElement { pickingMode = PickingMode.Ignore };
            Charge.AddToClassList("ult-charge");
            var fill = new ShapeElement(ShapeKind.Chamfer);
            fill.AddToClassList("ult-charge-fill");
            Charge.Add(fill);
            // Index 1 puts the underfill after the inner's first child, so it draws above that
            // child and beneath the later ones.
            Slot.Inner.Insert(1, Charge);
        }

        public void Show(in SlotInput input, Sprite icon, Element element, bool waits = false)
        {
            Slot.SetKey(Conflux.Game.KeyNames.Ultimate);
            // Hidden rather than removed, so the key hint keeps its layout space.
            Slot.Key.style.visibility = input.HasAbility ? Visibility.Visible : Visibility.Hidden;
            Slot.SetIcon(icon);
            Slot.SetElement(element);
            var look = SlotStates.Pick(input);
            Slot.Apply(look);
            Slot.EnableInClassList(WaitsClass, waits && look.State == SlotState.Ready);
            // Ready fills the slot, Active drains with ActiveLeft (0.4 gives 40%), and any other
            // state is empty.
            var level = look.State == SlotState.Ready ? 1f
                : look.State == SlotState.Active ? Mathf.Clamp01(look.ActiveLeft)
                : 0f;
            Charge.style.height = Length.Percent(level * 100);
        }

        public void PulseNotHere() => Pulse(NotHereClass, 120);

        public void FlashChosen()
        {
            Pulse(ChosenClass, 80);
            Slot.Flash();
        }

        void Pulse(string className, long ms)
        {
            Slot.AddToClassList(className);
            schedule.Execute(() => Slot.RemoveFromClassList(className)).ExecuteLater(ms);
        }
    }
}
