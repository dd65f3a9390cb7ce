/*
 * Tracks at most one pointer at a time and reports it through four events. The constructor's
 * callbacks turn UI Toolkit pointer events into calls to BeginPointer, MovePointer, EndPointer and
 * CancelPointer, and code outside can also call those methods directly. _pointer is the shared
 * state: each method first checks it against the incoming id, and only a matching pointer updates
 * the stored position or raises an event. The pointer is captured on down and released on up, so
 * moves keep arriving after the finger leaves the element.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    // A touch button that owns one pointer at a time and reports it as began, moved, ended or cancelled.
    // A matching cancel, a lost capture or a detach releases it.
    public sealed class MobilePointerControl : VisualElement
    {
        /// <summary>
        /// -1 means no pointer is owned, and Captured reads this field.
        /// </summary>
        private int _pointer = -1;
        /// <summary>
        /// Kept so Cancelled can report the last known position, because the cancel paths receive
        /// none.
        /// </summary>
        private Vector2 _position;

        public MobilePointerControl()
        {
            RegisterCallback<PointerDownEvent>(e =>
            {
                // Only the primary button starts a press. A second finger fails BeginPointer while
                // one is owned, and its event keeps propagating.
                if (e.button != 0 || !BeginPointer(e.pointerId, e.position)) return;
                this.CapturePointer(e.pointerId);
                e.StopImmediatePropagation();
            }, TrickleDown.NoTrickleDown);
            RegisterCallback<PointerMoveEvent>(e =>
            {
                if (MovePointer(e.pointerId, e.position))
                    e.StopImmediatePropagation();
            }, TrickleDown.NoTrickleDown);
            RegisterCallback<PointerUpEvent>(e =>
            {
                if (!EndPointer(e.pointerId, e.position)) return;
                this.ReleasePointer(e.pointerId);
                e.StopImmediatePropagation();
            }, TrickleDown.NoTrickleDown);
            RegisterCallback<PointerCancelEvent>(e =>
            {
                if (_pointer == e.pointerId) CancelPointer();
            }, TrickleDown.NoTrickleDown);
            RegisterCallback<PointerCaptureOutEvent>(e =>
            {
                if (_pointer == e.pointerId) CancelPointer();
            }, TrickleDown.NoTrickleDown);
            // Detaching cancels whatever pointer is held. CancelPointer returns false when none
            // is.
            RegisterCallback<DetachFromPanelEvent>(_ => CancelPointer(), TrickleDown.NoTrickleDown);
        }

        public bool Captured => _pointer >= 0;
        // Optional hit test in local coordinates; a point it rejects is never inside the control.
        public Func<Vector2, bool> Hit { get; set; }

        public override bool ContainsPoint(Vector2 localPoint)
        {
            if (Hit != null && !Hit(localPoint)) return false;
            // Elements without either class keep the rectangular test. Those with one get the
            // circle inscribed in the layout.
            if (!ClassListContains("mobile-control") && !ClassListContains("mobile-ping")) return base.ContainsPoint(localPoint);
            // For a 100×60 layout the center is (50,30) and the radius is 30. (50,0) lies on the
            // edge and is accepted, while (0,30) is 50 away and rejected.
            var center = new Vector2(layout.width, layout.height) * .5f;
            var radius = Mathf.Min(center.x, center.y);
            return (localPoint - center).sqrMagnitude <= radius * radius;
        }

        public bool BeginPointer(int pointerId, Vector2 position)
        {
            // A second pointer or a disabled hierarchy refuses the press without changing state.
            if (_pointer >= 0 || !enabledInHierarchy) return false;
            _pointer = pointerId; _position = position;
            if (ClassListContains("mobile-control")) AddToClassList("mobile-control--pressed");
            Began?.Invoke(pointerId, position);
            return true;
        }

        public bool MovePointer(int pointerId, Vector2 position)
        {
            if (_pointer != pointerId) return false;
            _position = position;
            Moved?.Invoke(pointerId, position);
            return true;
        }

        public bool EndPointer(int pointerId, Vector2 position)
        {
            if (_pointer != pointerId) return false;
            // Clearing the owner before raising Ended means handlers already see Captured as
            // false.
            _pointer = -1; RemoveFromClassList("mobile-control--pressed");
            Ended?.Invoke(pointerId, position);
            return true;
        }

        public bool CancelPointer()
        {
            if (_pointer < 0) return false;
            // The id is copied and the field reset before the release. A capture-out handler that
            // runs during ReleasePointer then finds no owner, and Cancelled is not raised twice.
            var pointer = _pointer; _pointer = -1;
            RemoveFromClassList("mobile-control--pressed");
            // After detach, panel may be null, so the release is skipped.
            if (panel != null && this.HasPointerCapture(pointer)) this.ReleasePointer(pointer);
            Cancelled?.Invoke(pointer, _position);
            return true;
        }

        public event Action<int, Vector2> Began;
        public event Action<int, Vector2> Moved;
        public event Action<int, Vector2> Ended;
        public event Action<int, Vector2> Cancelled;
    }
}
