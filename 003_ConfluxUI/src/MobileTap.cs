/*
 * Turns a short press into a call to the opened callback. A tap counts only while mobile input
 * mode is on, one pointer is tracked, the target stays enabled and the pointer stays within
 * MovementTolerance of where it went down. The event handlers feed BeginPointer, MovePointer and
 * EndPointer, and every cancelling event just resets _pointer to -1. The manipulator never
 * captures the pointer, so a leave or capture-out ends the tap instead.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    // Quick tap to activate a control in mobile input mode. One pointer at a time, <= MovementTolerance
    // drift, and a cancel, a leave or a slide off (capture out) drops the tap.
    public sealed class MobileTap : PointerManipulator
    {
        /// <summary>
        /// Compared squared against the drift. A drift of (8,8) gives 128 ≤ 144 and keeps the tap,
        /// but (9,8) gives 145 and drops it.
        /// </summary>
        public const float MovementTolerance = 12f;

        private readonly Action _opened;
        private int _pointer = -1;
        private Vector2 _start;

        public MobileTap(Action opened) => _opened = opened;

        public bool BeginPointer(int pointer, Vector2 position)
        {
            // A null target is accepted, so the methods also work when the manipulator is not
            // attached.
            if (!Game.MobileInputMode.Enabled || _pointer >= 0 ||
                target != null && !target.enabledInHierarchy) return false;
            _pointer = pointer; _start = position; return true;
        }

        public void MovePointer(int pointer, Vector2 position)
        {
            if (_pointer == pointer && (position - _start).sqrMagnitude > MovementTolerance * MovementTolerance)
                Cancel();
        }

        public void EndPointer(int pointer)
        {
            if (_pointer != pointer) return;
            // The tap is cleared before the callback runs, so the callback can begin a new tap.
            Cancel();
            // Mode and enabled state are checked again at release, because either may change
            // during the press.
            if (Game.MobileInputMode.Enabled && (target == null || target.enabledInHierarchy)) _opened?.Invoke();
        }

        public void Cancel() => _pointer = -1;

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<PointerDownEvent>(Down, TrickleDown.NoTrickleDown);
            target.RegisterCallback<PointerMoveEvent>(Move, TrickleDown.NoTrickleDown);
            target.RegisterCallback<PointerUpEvent>(Up, TrickleDown.NoTrickleDown);
            target.RegisterCallback<PointerCancelEvent>(Cancelled, TrickleDown.NoTrickleDown);
            target.RegisterCallback<PointerCaptureOutEvent>(CaptureOut, TrickleDown.NoTrickleDown);
            target.RegisterCallback<PointerLeaveEvent>(Leave, TrickleDown.NoTrickleDown);
            target.RegisterCallback<DetachFromPanelEvent>(Detached, TrickleDown.NoTrickleDown);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            // Detaching the manipulator drops any tap in progress.
            Cancel();
            target.UnregisterCallback<PointerDownEvent>(Down, TrickleDown.NoTrickleDown);
            target.UnregisterCallback<PointerMoveEvent>(Move, TrickleDown.NoTrickleDown);
            target.UnregisterCallback<PointerUpEvent>(Up, TrickleDown.NoTrickleDown);
            target.UnregisterCallback<PointerCancelEvent>(Cancelled, TrickleDown.NoTrickleDown);
            target.UnregisterCallback<PointerCaptureOutEvent>(CaptureOut, TrickleDown.NoTrickleDown);
            target.UnregisterCallback<PointerLeaveEvent>(Leave, TrickleDown.NoTrickleDown);
            target.UnregisterCallback<DetachFromPanelEvent>(Detached, TrickleDown.NoTrickleDown);
        }

        void Down(PointerDownEvent e) { if (e.button == 0) BeginPointer(e.pointerId, e.position); }
        void Move(PointerMoveEvent e) => MovePointer(e.pointerId, e.position);
        /// <summary>
        /// The release position is tested first, so a release far from the start cancels the tap
        /// even without move events. EndPointer then sees no pointer and returns.
        /// </summary>
        void Up(PointerUpEvent e) { MovePointer(e.pointerId, e.position); EndPointer(e.pointerId); }
        void Cancelled(PointerCancelEvent e) { if (_pointer == e.pointerId) Cancel(); }
        void CaptureOut(PointerCaptureOutEvent e) { if (_pointer == e.pointerId) Cancel(); }
        void Leave(PointerLeaveEvent e) { if (_pointer == e.pointerId) Cancel(); }
        void Detached(DetachFromPanelEvent e) => Cancel();
    }
}
