/*
 * Builds the styled UI pieces used across the interface: panels, cards, tooltips, hex badges, text
 * labels, buttons and key caps, each tagged with USS classes that drive its look. Layered shapes
 * give the frames. Framed adds a stroke layer and a face layer behind whatever the host already
 * holds. KitButton and KeyCap build their own layers and a label, so text always renders over the
 * shapes. Buttons also play UiSounds cues on click and on hover.
 */
using System;
using Conflux.Game;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    public static class Kit
    {
        /// <summary>
        ///     Frames any element with two layers of the given shape behind its content: a face
        ///     (the k-face class) and, behind that, a stroke (the k-edge class).
        /// </summary>
        public static T Framed<T>(this T host, ShapeKind kind = ShapeKind.Chamfer) where T : VisualElement
        {
            var face = new ShapeElement(kind);
            face.AddToClassList("shape--fill");
            face.AddToClassList("k-face");

            var edge = new ShapeElement(kind);
            edge.AddToClassList("shape--fill");
            edge.AddToClassList("k-edge");

            // Inserting the face and then the edge at index 0 puts the edge first and the face
            // second, so the stroke sits under the face and both come before every existing child,
            // which therefore draws on top.
            host.Insert(0, face);
            host.Insert(0, edge);
            return host;
        }

        /// <summary>
        /// Panel, Card and Tooltip each tag a new element with their block class plus an optional
        /// extra class, then frame it with the default chamfer shape.
        /// </summary>
        public static VisualElement Panel(string extraClass = null) =>
            Framed(Classed(new VisualElement(), "k-panel", extraClass));

        public static VisualElement Card(string extraClass = null) =>
            Framed(Classed(new VisualElement(), "k-card", extraClass));

        /// <summary>
        /// Ignoring picking lets pointer events pass through the tooltip to whatever lies beneath
        /// it.
        /// </summary>
        public static VisualElement Tooltip() =>
            Framed(Classed(new VisualElement { pickingMode = PickingMode.Ignore }, "k-tooltip", null));

        /// <summary>
        /// The hex shape is added by hand rather than through Framed, so it has a fill but no
        /// k-face or k-edge layers; the label is added after it and so renders above it.
        /// </summary>
        public static VisualElement Hex(string extraClass, string text)
        {
            var host = Classed(new VisualElement { pickingMode = PickingMode.Ignore }, "k-hex", extraClass);

            var frame = new ShapeElement(ShapeKind.Hex);
            frame.AddToClassList("shape--fill");
            host.Add(frame);

            var label = Text("k-hex-text", text);
            label.AddToClassList("t-num");
            host.Add(label);

            return host;
        }

        /// <summary>
        /// Labels built here ignore picking, so pointer events reach the parent, such as a button's
        /// own click handling.
        /// </summary>
        public static Label Text(string className, string text = "")
        {
            var label = new Label(text) { pickingMode = PickingMode.Ignore };
            label.AddToClassList(className);
            return label;
        }

        public static KitButton Button(string text, Action onClick = null, bool main = false, bool danger = false)
        {
            // The text goes through KitButton.Text, which writes the inner label rather than the
            // base button text.
            var button = new KitButton(onClick) { Text = text };
            // A main button swaps the default Click cue for Confirm, which plays on click.
            if (main) { button.AddToClassList("k-button--main"); button.Cue = UiCue.Confirm; }
            if (danger) button.AddToClassList("k-button--danger");
            return button;
        }

        /// <summary>
        /// A null or empty extra class is skipped, so callers may pass null.
        /// </summary>
        private static VisualElement Classed(VisualElement element, string className, string extraClass)
        {
            element.AddToClassList(className);
            if (!string.IsNullOrEmpty(extraClass)) element.AddToClassList(extraClass);
            return element;
        }
    }

    /// <summary>
    ///     A chamfered, framed button that plays its cue when clicked and a hover tick while
    ///     enabled. Focusable stays false.
    /// </summary>
    public sealed class KitButton : Button
    {
        public KitButton(Action onClick) : base(onClick)
        {
            // Removing the stock Button class keeps its default styling off, so only k-button
            // rules apply.
            RemoveFromClassList(ussClassName);
            AddToClassList("k-button");
            focusable = false;

            // Framing comes before the label is added, so both shape layers stay behind the text.
            Kit.Framed(this);

            Label = new Label { pickingMode = PickingMode.Ignore };
            Label.AddToClassList("k-button-text");
            Add(Label);

            // The handler reads Cue at click time, so a Cue changed after construction, as
            // Kit.Button does for main buttons, still takes effect.
            clicked += () => UiSounds.Play(Cue);
            RegisterCallback<PointerEnterEvent>(_ =>
            {
                // Disabled buttons stay silent when the pointer passes over them.
                if (enabledInHierarchy) UiSounds.Play(UiCue.Hover);
            });
        }

        public new Label Label { get; }
        public UiCue Cue { get; set; } = UiCue.Click;

        public string Text
        {
            get => Label.text;
            // Writing only on change leaves the label untouched when the same text is set again,
            // such as on each refresh.
            set { if (Label.text != value) Label.text = value; }
        }
    }

    /// <summary>
    /// A non-interactive key badge: one chamfered face behind a numeric-styled label, without the
    /// edge layer that Framed would add.
    /// </summary>
    public sealed class KeyCap : VisualElement
    {
        public KeyCap(string key = "")
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("k-keycap");

            var face = new ShapeElement(ShapeKind.Chamfer);
            face.AddToClassList("shape--fill");
            face.AddToClassList("k-face");
            Add(face);

            Label = new Label(key) { pickingMode = PickingMode.Ignore };
            Label.AddToClassList("k-keycap-text");
            Label.AddToClassList("t-num");
            Add(Label);
        }

        public Label Label { get; }

        public string Key
        {
            get => Label.text;
            set { if (Label.text != value) Label.text = value; }
        }
    }
}
