/*
 * Shows the practice floor's props only while the run is in practice and has a layout, and moves
 * them to the layout's spots whenever the layout changes. Each LateUpdate decides visibility,
 * places the props once per layout and switches the lever between lit and unlit by the cooldown
 * rule.
 */
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// The practice floor's render side.
    public sealed class PracticeProps : MonoBehaviour
    {
        [SerializeField] SimRunner _runner;
        [SerializeField] GameObject _shrine;
        [SerializeField] GameObject _lever;
        [SerializeField] GameObject _leverLit;
        [SerializeField] GameObject _leverUnlit;
        [SerializeField] GameObject _spawner;
        [SerializeField] GameObject[] _pedestals = new GameObject[3];
        [SerializeField] GameObject _rack;
        /// <summary>
        /// Layout the props were last placed for; it is cleared when the props hide, so the next
        /// showing places them again.
        /// </summary>
        RoomLayout _placedFor;

        void LateUpdate()
        {
            var run = _runner != null ? _runner.Run : null;
            var showing = run?.Practice != null && run.Layout != null;

            if (showing && run.Layout != _placedFor)
            {
                Place(run.Layout);
            }
            if (!showing)
            {
                _placedFor = null;
            }
            SetActive(_shrine, showing);
            SetActive(_lever, showing);
            SetActive(_spawner, showing);
            SetActive(_rack, showing);
            foreach (var pedestal in _pedestals)
            {
                SetActive(pedestal, showing);
            }
            if (!showing)
            {
                return;
            }
            // The lit lever shows while cooldowns apply, the unlit one while they are off; both
            // are updated only while the floor is showing.
            var off = NoCooldowns(_runner);
            SetActive(_leverLit, !off);
            SetActive(_leverUnlit, off);
        }

        public static bool NoCooldowns(SimRunner runner)
        {
            var world = runner != null ? runner.Loop?.World : null;
            return world != null && PracticeRules.NoCooldowns(world);
        }

        void Place(RoomLayout layout)
        {
            _placedFor = layout;
            Put(_shrine, PracticeArena.Shrine(layout));
            Put(_lever, PracticeArena.Lever(layout));
            Put(_spawner, PracticeArena.Spawner(layout));
            Put(_rack, PracticeArena.Rack(layout));
            // Pedestal i takes the layout's i-th spot, so the array length decides how many spots
            // are asked for.
            for (var i = 0; i < _pedestals.Length; i++)
            {
                Put(_pedestals[i], PracticeArena.Pedestal(layout, i));
            }
        }

        /// Where the part can stand.
        public GameObject Pedestal(int index)
        {
            // Returns null for an out-of-range index or a missing array instead of throwing.
            return _pedestals == null || index < 0 || index >= _pedestals.Length
                ? null
                : _pedestals[index];
        }

        public GameObject Shrine => _shrine;
        public GameObject Lever => _lever;
        public GameObject Spawner => _spawner;
        public GameObject Rack => _rack;

        static void Put(GameObject prop, Vec2 at)
        {
            if (prop == null)
            {
                return;
            }
            // Props stand at height zero, unrotated.
            prop.transform.SetPositionAndRotation(SimSpace.ToWorld(at, 0f), Quaternion.identity);
        }

        static void SetActive(GameObject go, bool on)
        {
            // Skips the call when the state already matches, since this runs every frame.
            if (go != null && go.activeSelf != on)
            {
                go.SetActive(on);
            }
        }
    }
}
