/*
 * Builds a framed panel with a title row (title and corner labels), a body container and a footer
 * line, and manages what that footer says. The footer shows either a hint chosen by CanChoose or
 * SetHint, or a timed message set by Message. The "panel-footer--message" class marks a message as
 * showing, and Expire, called with the current time, puts the hint back once the deadline passes.
 * Subclasses add styled elements through the static Child, Text and Icon helpers.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// The screens' shared shell — one voice for every auto-built panel.
    public class ScreenPanel : VisualElement
    {
        public const string DefaultFooter = "Click to choose · F or Esc to close";
        public const string CloseFooter = "F or Esc to close";

        public ScreenPanel(string title)
        {
            Kit.Framed(this, ShapeKind.Chamfer);
            AddToClassList("screen-panel");
            AddToClassList("k-panel");

            var header = new VisualElement();
            header.AddToClassList("panel-title-row");
            Add(header);
            Title = Text(header, "panel-title");
            Title.AddToClassList("k-title");
            Title.AddToClassList("t-display");
            Title.text = title;
            Corner = Text(header, "panel-corner");
            Corner.AddToClassList("t-num");

            Body = new VisualElement();
            Body.AddToClassList("panel-body");
            Add(Body);

            Footer = Text(this, "panel-footer");
            // This has to run after Footer is created, because it writes Footer.text; the panel
            // starts with the choosing hint.
            CanChoose(true);
        }

        public Label Title { get; }
        public Label Corner { get; }
        public VisualElement Body { get; }
        public Label Footer { get; }

        /// Flash a one-line footer message for a while — for presses that
        /// change nothing visible but do have an answer. Expire puts the
        /// hint back once the deadline passes (the host ticks it).
        public void Message(string text, float until)
        {
            Footer.text = text;
            Footer.AddToClassList("panel-footer--message");
            _messageUntil = until;
        }

        float _messageUntil = float.NegativeInfinity;
        string _hint = DefaultFooter;

        public void Expire(float now)
        {
            // The comparison is strict, so a message with until 5 still shows at now 5 and reverts
            // at 5.01. Without a message class nothing happens, so repeated ticks leave the
            // current hint alone.
            if (now <= _messageUntil || !Footer.ClassListContains("panel-footer--message")) return;
            Footer.text = _hint;
            Footer.RemoveFromClassList("panel-footer--message");
        }

        /// Say whether anything on this screen can be chosen right now.
        protected void CanChoose(bool can)
        {
            // In mobile input mode a non-null TouchHint wins whatever can is; otherwise the footer
            // says "Tap to choose" or stays empty. Elsewhere, can picks one of the two constants.
            _hint = Game.MobileInputMode.Enabled
                ? TouchHint ?? (can ? "Tap to choose" : string.Empty)
                : can ? DefaultFooter : CloseFooter;
            // While a message shows, the new hint is only stored and appears when Expire clears
            // the message.
            if (!Footer.ClassListContains("panel-footer--message")) Footer.text = _hint;
        }

        protected string TouchHint { get; set; }

        /// Set the footer line — the host, for state its handlers don't own.
        internal void SetHint(string hint)
        {
            // This overwrites even a showing message but leaves its class on, so the next Expire
            // after the deadline writes this same hint back and clears the class.
            _hint = hint;
            Footer.text = hint;
        }

        protected static VisualElement Child(VisualElement parent, string className)
        {
            VisualElement element = new VisualElement();
            element.AddToClassList(className);
            parent.Add(element);
            return element;
        }

        protected static Label Text(VisualElement parent, string className, string text = null)
        {
            Label label = new Label(text);
            label.AddToClassList(className);
            parent.Add(label);
            return label;
        }

        protected static VisualElement Icon(
            VisualElement parent,
            string className,
            Sprite image)
        {
            VisualElement icon = Child(parent, className);
            // The icon is never a pick target, so pointer events go to the elements beneath it; a
            // null image leaves the background unset.
            icon.pickingMode = PickingMode.Ignore;
            if (image != null) icon.style.backgroundImage = new StyleBackground(image);
            return icon;
        }
    }
}
