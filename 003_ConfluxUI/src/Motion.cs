/*
 * Adds a short entry class to an element and removes it about 16 ms later, and gives a 0..1 sine
 * pulse.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    public static class Motion
    {
        public static void Enter(VisualElement element)
        {
            if (element == null) return;
            element.AddToClassList("motion-enter");
            element.schedule.Execute(() => element.RemoveFromClassList("motion-enter")).ExecuteLater(16);
        }

        /// <summary>
        /// The pulse completes one cycle every 1.6 time units.
        /// </summary>
        public static float Pulse(float time) => .5f + .5f * Mathf.Sin(time * Mathf.PI * 1.25f);
    }
}
