// Stands in for the Unity engine: UI Toolkit events and their propagation flags.
using System;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; internal set; }
        public IEventHandler currentTarget { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }

        // Whether the event goes up the tree after the target, and down to it from the root first.
        internal virtual bool Bubbles => true;
        internal virtual bool TricklesDown => true;
        // Input events skip disabled elements.
        internal virtual bool IsInput => false;

        public void StopPropagation() => isPropagationStopped = true;

        public void StopImmediatePropagation()
        {
            isPropagationStopped = true;
            isImmediatePropagationStopped = true;
        }

        public void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>
        /// Makes a new event on every call, unlike Unity, which takes one from a pool; Dispose does
        /// nothing here, whereas in Unity it returns the event to that pool.
        /// </summary>
        public static T GetPooled() => new T();
    }

    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; internal set; }
        // Panel coordinates, y down.
        public Vector3 position { get; internal set; }
        // The position in the space of the element handling the event.
        public Vector3 localPosition => currentTarget is VisualElement v ? (Vector3)v.WorldToLocal(position) : position;
        // The button that changed (-1 for none), and the buttons held as bits (1 left, 2 right, 4 middle).
        public int button { get; internal set; } = -1;
        public int pressedButtons { get; internal set; }
        internal override bool IsInput => true;
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        internal override bool Bubbles => false;
        internal override bool TricklesDown => false;
    }

    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        internal override bool Bubbles => false;
        internal override bool TricklesDown => false;
    }

    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent>
    {
        public int pointerId { get; internal set; }
    }

    // Not sent by the stand-in: no device has a wheel.
    public sealed class WheelEvent : EventBase<WheelEvent>
    {
        public Vector3 delta { get; }
        public Vector2 localMousePosition { get; }
    }

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public KeyCode keyCode { get; internal set; }
        public char character { get; internal set; }
        internal override bool IsInput => true;
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public sealed class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

    // Not sent by the stand-in: navigation is not driven.
    public sealed class NavigationSubmitEvent : EventBase<NavigationSubmitEvent> { }
    public sealed class NavigationMoveEvent : EventBase<NavigationMoveEvent> { }

    public sealed class FocusInEvent : EventBase<FocusInEvent> { }
    public sealed class FocusOutEvent : EventBase<FocusOutEvent> { }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect newRect { get; internal set; }
        internal override bool Bubbles => false;
        internal override bool TricklesDown => false;
    }

    public sealed class AttachToPanelEvent : EventBase<AttachToPanelEvent>
    {
        public IPanel destinationPanel { get; internal set; }
        internal override bool Bubbles => false;
        internal override bool TricklesDown => false;
    }

    public sealed class DetachFromPanelEvent : EventBase<DetachFromPanelEvent>
    {
        internal override bool Bubbles => false;
        internal override bool TricklesDown => false;
    }

    public sealed class CustomStyleResolvedEvent : EventBase<CustomStyleResolvedEvent>
    {
        public ICustomStyle customStyle => (currentTarget as VisualElement ?? target as VisualElement)?.customStyle;
        internal override bool Bubbles => false;
        internal override bool TricklesDown => false;
    }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; internal set; }
        public T newValue { get; internal set; }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            ChangeEvent<T> e = GetPooled();
            e.previousValue = previousValue;
            e.newValue = newValue;
            return e;
        }
    }

    public interface ICustomStyle
    {
        bool TryGetValue(CustomStyleProperty<float> property, out float value);
        bool TryGetValue(CustomStyleProperty<Color> property, out Color value);
    }

    public struct CustomStyleProperty<T>
    {
        public string name { get; }
        public CustomStyleProperty(string propertyName) { name = propertyName; }
    }

    // Custom properties come from style sheets only; with none applied, none is set.
    sealed class CustomStyle : ICustomStyle
    {
        public bool TryGetValue(CustomStyleProperty<float> property, out float value) { value = 0f; return false; }
        public bool TryGetValue(CustomStyleProperty<Color> property, out Color value) { value = default; return false; }
    }
}
