// Stands in for the Unity engine: an element's scheduled actions, run by the frame loop while it is in a panel.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    /// <summary>
    /// Unity's interface also has Resume, StartingIn, Until, ForDuration and isActive; only these
    /// three are given here.
    /// </summary>
    public interface IVisualElementScheduledItem
    {
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
    }

    sealed class Scheduler : IVisualElementScheduler
    {
        readonly VisualElement _owner;

        internal Scheduler(VisualElement owner) { _owner = owner; }

        public IVisualElementScheduledItem Execute(Action timerUpdateEvent)
        {
            var item = new ScheduledItem(_owner, timerUpdateEvent);
            item.ExecuteLater(0);
            return item;
        }
    }

    sealed class ScheduledItem : IVisualElementScheduledItem
    {
        // The items waiting to run, in the order they were scheduled.
        static readonly List<ScheduledItem> Active = new List<ScheduledItem>();

        readonly VisualElement _element;
        readonly Action _action;
        bool _active;
        long _due;
        long _interval = -1;

        internal ScheduledItem(VisualElement element, Action action)
        {
            _element = element;
            _action = action;
        }

        static long Now => (long)(Time.unscaledTimeAsDouble * 1000.0);

        public void Pause()
        {
            _active = false;
            Active.Remove(this);
        }

        void Resume()
        {
            if (_active) return;
            _active = true;
            Active.Add(this);
        }

        public void ExecuteLater(long delayMs)
        {
            _due = Now + delayMs;
            Resume();
        }

        public IVisualElementScheduledItem Every(long intervalMs)
        {
            _interval = intervalMs;
            return this;
        }

        // Runs every item that is due and whose element is in a panel.
        internal static void RunDue()
        {
            long now = Now;
            foreach (ScheduledItem item in Active.ToArray())
            {
                if (!item._active || item._element.panel == null || now < item._due) continue;
                if (item._interval >= 0) item._due = now + item._interval;
                else item.Pause();
                try { item._action?.Invoke(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
