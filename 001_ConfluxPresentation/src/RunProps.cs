using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// One live view of this room's service: the merchant's stall or the healer's
    /// campfire, whichever the room type places. Each stands where the layout put
    /// it and shows only while its service is open. The prop shown is whatever the
    /// simulation says now, read again every frame.
    /// </summary>
    public sealed class RunProps : MonoBehaviour
    {
        [SerializeField] private SimRunner _runner;
        [SerializeField] private GameObject _stall;
        [SerializeField] private GameObject _campfire;

        // Valid only with _placedPoint: "have I moved these" is two comparisons, not
        // a value the view has to invalidate anywhere.
        private RoomLayout _placedFor;
        private Vec2 _placedPoint;

        private void LateUpdate()
        {
            // A missing runner reads as no run, so both props hide rather than throw.
            RunState run = _runner != null ? _runner.Run : null;
            Service shown = ShownService(run, _runner != null && _runner.ClearBeats.Shown(ClearBeat.Service));
            // Placing only while something is shown keeps PointOf from reading a null run.
            if (shown != Service.None) Place(run);
            // The activeSelf check skips SetActive when nothing changes, so enable and disable
            // callbacks fire only on a real switch.
            if (_stall != null && _stall.activeSelf != (shown == Service.Shop))
                _stall.SetActive(shown == Service.Shop);
            if (_campfire != null && _campfire.activeSelf != (shown == Service.Rest))
                _campfire.SetActive(shown == Service.Rest);
        }

        /// <summary>
        /// The service a view should show for the run being watched: the room
        /// type's service, once the room is cleared, while its service place is
        /// still there or the service beat is being shown. <c>None</c> means show
        /// neither. A pure function of the state it reads.
        /// </summary>
        public static Service ShownService(RunState run, bool serviceBeat)
        {
            if (run == null || run.Phase != RoomPhase.Cleared) return Service.None;
            if (!serviceBeat && !run.PostClearServiceBox.HasValue) return Service.None;
            return Interactables.ServiceOf(run.Type);
        }

        /// <summary>
        /// Where the current room's prop stands: the centre of the layout's service
        /// box, with the run's service point as the fallback for a room without a
        /// layout or without a service. A pure function of the state.
        /// </summary>
        public static Vec2 PointOf(RunState run)
        {
            // Both props share one point, so the stall and campfire never need separate placement.
            RoomLayout layout = run.Layout;
            if (layout == null || !layout.HasService) return run.ServicePoint;
            // The midpoint of the box: a box from (2,4) to (6,8) puts the prop at (4,6).
            return (layout.ServiceBox.Min + layout.ServiceBox.Max) * SimScalar.FromSingle(0.5f);
        }

        private void Place(RunState run)
        {
            RoomLayout layout = run.Layout;
            Vec2 point = PointOf(run);
            // Re-placing only when the layout object or the point changes leaves the transforms
            // alone on ordinary frames.
            if (ReferenceEquals(layout, _placedFor) && point == _placedPoint) return;
            _placedFor = layout;
            _placedPoint = point;
            Vector3 world = SimSpace.ToWorld(point, 0f);
            if (_stall != null) _stall.transform.position = world;
            if (_campfire != null) _campfire.transform.position = world;
        }
    }
}
