using Conflux.Game;
using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>The practice arena's labels: "Back to Hub" floating over the
    /// exit portal, a marker above each class pedestal, and a framed name plate
    /// above the shrine, the lever, the spawner, and the rack. The active reach
    /// prompt gets its own plate next to its prop.</summary>
    [DefaultExecutionOrder(200)]
    [RequireComponent(typeof(UIDocument))]
    public sealed class PracticeLabels : MonoBehaviour
    {
        [SerializeField] SimRunner _runner;
        [SerializeField] PracticeProps _props;
        [SerializeField] RunIcons _runIcons;

        public const string ExitText = "Back to Hub";

        /// <summary>The shrine's line: what it does.</summary>
        public const string ShrineText = "Skill Reset";

        /// <summary>"Cooldown" + the toggle's state.</summary>
        public const string CooldownOnText = "Cooldown ON";
        public const string CooldownOffText = "Cooldown OFF";

        /// <summary>Plain scenery names.</summary>
        public const string SpawnerText = "Spawner";
        public const string RackText = "Equipment Rack";

        /// <summary>The lever's switchable line.</summary>
        public static string LeverText(bool noCooldowns) =>
            PracticeInteract.LeverText(noCooldowns);

        // Indices in PracticeInteract.GeometryFor's order: the three pedestals
        // first, then shrine, lever, spawner, rack; Props counts them all.
        const int Pedestals = 3, ShrineProp = 3, LeverProp = 4, SpawnerProp = 5, RackProp = 6, Props = 7;

        /// <summary>Name plates ride this high above a prop's base.</summary>
        public const float PlateHeight = 2.1f;

        VisualElement _layer;
        InteractableMarker[] _markers;
        VisualElement[] _plates;
        Label[] _plateNames;
        Bounds?[] _propBounds;
        VisualElement _promptPlate;
        KeyPrompt _prompt;
        Camera _camera;
        KeyPrompt _exit;

        void OnEnable()
        {
            _layer = new VisualElement { name = "practice-labels", pickingMode = PickingMode.Ignore };
            _layer.AddToClassList("enemy-layer");
            // The layer goes into the StationLabels band, so it stacks with the other UI layers by
            // that band's order.
            UiLayers.Add(GetComponent<UIDocument>().rootVisualElement, _layer, UiLayer.StationLabels);
            _exit = InteractPrompt.New();
            _exit.AddToClassList("portal-countdown");
            _exit.Set(ExitText);
            _exit.style.display = DisplayStyle.None;
            _layer.Add(_exit);
            _markers = new InteractableMarker[Pedestals];
            for (var i = 0; i < _markers.Length; i++)
                _markers[i] = new InteractableMarker(transform, _layer) { PinToEdge = false };
            // Only the four wall props get plates; pedestals use markers instead.
            _plates = new VisualElement[Props - Pedestals];
            _plateNames = new Label[_plates.Length];
            for (var i = 0; i < _plates.Length; i++)
            {
                // No event capture: a prop marker must never eat clicks meant
                // for what's behind it.
                _plates[i] = new VisualElement { pickingMode = PickingMode.Ignore };
                _plates[i].AddToClassList("marker-plate");
                var frame = Kit.Framed(new VisualElement { pickingMode = PickingMode.Ignore }, ShapeKind.Chamfer);
                frame.AddToClassList("marker-name-plate");
                var label = new Label { pickingMode = PickingMode.Ignore };
                label.AddToClassList("marker-name");
                frame.Add(label);
                _plates[i].Add(frame);
                _plates[i].style.display = DisplayStyle.None;
                _layer.Add(_plates[i]);
                _plateNames[i] = label;
            }
            // Sized for all seven props, pedestals included, because markers also ask PropBounds
            // for indices 0 to 2.
            _propBounds = new Bounds?[Props];
            // The reach prompt, on its own plate; plate chrome ignores pointer
            // events.
            _promptPlate = new VisualElement { pickingMode = PickingMode.Ignore };
            _promptPlate.AddToClassList("marker-plate");
            _prompt = InteractPrompt.New();
            _prompt.AddToClassList("marker-prompt");
            // Visibility is driven by the plate, not by the prompt, which stays Flex.
            _prompt.style.display = DisplayStyle.Flex;
            _promptPlate.Add(_prompt);
            _promptPlate.style.display = DisplayStyle.None;
            _layer.Add(_promptPlate);
        }

        void OnDisable()
        {
            // Markers are disposed before the layer is dropped; _propBounds and _camera are kept
            // across re-enables.
            if (_markers != null) foreach (var marker in _markers) marker?.Dispose();
            _layer?.RemoveFromHierarchy();
            _layer = null;
            _exit = null;
            _markers = null;
            _plates = null;
            _plateNames = null;
            _promptPlate = null;
            _prompt = null;
        }

        void LateUpdate()
        {
            // Nothing runs while disabled or before the layer is attached to a panel.
            if (_markers == null || _layer?.panel == null) return;

            var run = _runner != null ? _runner.Run : null;
            var showing = PracticeRings.Showing(run);
            // Camera.main is looked up only once; a cached camera that is later destroyed compares
            // equal to null and gets looked up again.
            if (showing && _camera == null) _camera = Camera.main;
            // Without a camera nothing can be projected, so everything hides as if practice
            // weren't showing.
            if (_camera == null) showing = false;

            if (showing)
            {
                // The exit label floats 4.2 units above the portal's sim position.
                var anchor = SimSpace.ToWorld(PracticeArena.Portal(run.Layout).Position, 4.2f);
                var onScreen = HealthBarModel.OnScreen(_camera.WorldToViewportPoint(anchor));
                _exit.style.display = onScreen ? DisplayStyle.Flex : DisplayStyle.None;
                if (onScreen) InteractPrompt.Place(_exit, _layer, _camera, anchor);
            }
            else _exit.style.display = DisplayStyle.None;

            // The reach prompt shows only on the game screen.
            var prompt = showing && _runner.Screens.Current == RunScreen.None ? _runner.PracticePrompt : PracticePrompt.None;
            ShowPrompt(run, prompt);

            var geometry = showing ? PracticeInteract.GeometryFor(run.Layout) : default;
            for (var i = 0; i < _markers.Length; i++)
            {
                if (!showing) { _markers[i].Hide(); continue; }
                var point = geometry.Position(i);
                var icon = _runIcons != null ? _runIcons.ForClass(Classes[i]) : null;
                var cue = Classes[i].ToString();
                // Only the pedestal whose class is in reach carries the key prompt.
                var hot = prompt.Prop == PracticeProp.Pedestal && prompt.Class == Classes[i];
                // The name sits north of the pedestal, clear of the prop.
                var name = new Vec2(point.X, point.Y + Tuning.PedestalStandoff);
                _markers[i].Show(_camera, point, Vector2.zero, name, MarkerState.Ready, icon, cue,
                    hot ? Interactables.Prompt(PracticeInteract.Label(prompt)) : null,
                    true, default(Rect), null, PropBounds(i), 1.6f, null, false, 3.8f, 0.1f);
            }

            // The wall objects: the name rides over the prop's own geometry.
            for (var i = 0; i < _plates.Length; i++)
            {
                var index = Pedestals + i;
                if (!showing) { _plates[i].style.display = DisplayStyle.None; continue; }
                var point = geometry.Position(index);
                var box = PropBounds(index);
                // Over the prop's center, PlateHeight above its base; the sim
                // point when the prop has no live geometry.
                var anchor = box.HasValue
                    ? new Vector3(box.Value.center.x, box.Value.min.y + PlateHeight, box.Value.center.z)
                    : SimSpace.ToWorld(point, PlateHeight);
                var onScreen = HealthBarModel.OnScreen(_camera.WorldToViewportPoint(anchor));
                _plates[i].style.display = onScreen ? DisplayStyle.Flex : DisplayStyle.None;
                if (!onScreen) continue;
                // Anything not the shrine, lever or rack falls to the spawner text, which leaves
                // index 5 as the spawner.
                var name = index == ShrineProp ? ShrineText :
                    index == LeverProp ? LeverText(PracticeProps.NoCooldowns(_runner)) :
                    index == RackProp ? RackText : SpawnerText;
                // The text is written only on a change so the label isn't dirtied every frame.
                if (_plateNames[i].text != name) _plateNames[i].text = name;
                InteractPrompt.Place(_plates[i], _layer, _camera, anchor);
            }
        }

        /// <summary>One reach line just in front of its prop's near edge;
        /// hidden when nothing or a pedestal is in reach.</summary>
        void ShowPrompt(RunState run, PracticePrompt reach)
        {
            // Pedestal prompts are shown by the pedestal markers, so this plate handles only the
            // wall props.
            if (reach.Prop == PracticeProp.None || reach.Prop == PracticeProp.Pedestal)
            {
                _promptPlate.style.display = DisplayStyle.None;
                return;
            }
            var geometry = PracticeInteract.GeometryFor(run.Layout);
            // Every prop other than shrine, lever or rack falls to the spawner.
            var onProp = reach.Prop == PracticeProp.Shrine ? ShrineProp :
                reach.Prop == PracticeProp.Lever ? LeverProp :
                reach.Prop == PracticeProp.Rack ? RackProp : SpawnerProp;
            var box = geometry.Bounds(onProp);
            // Midpoint of the box in X, placed ServicePointGap past its minimum Y edge.
            var anchor = new Vec2((box.Min.X + box.Max.X) * SimScalar.Half, box.Min.Y - Tuning.ServicePointGap);
            _prompt.Set(Interactables.Prompt(PracticeInteract.Label(reach)));
            _promptPlate.style.display = DisplayStyle.Flex;
            InteractPrompt.Place(_promptPlate, _layer, _camera, anchor, 1.6f);
        }

        /// <summary>World-space mesh bounds of a marked prop's geometry, cached
        /// once found; null while the prop is missing or inactive.</summary>
        Bounds? PropBounds(int index)
        {
            // Only found bounds are cached; a missing or inactive prop is looked up again each
            // call until it appears.
            if (_propBounds[index].HasValue) return _propBounds[index];
            // Indices 0 to 2 go to the pedestal branch.
            var root = _props == null ? null : index switch
            {
                RackProp => _props.Rack,
                SpawnerProp => _props.Spawner,
                LeverProp => _props.Lever,
                ShrineProp => _props.Shrine,
                _ => _props.Pedestal(index),
            };
            if (root == null || !root.activeInHierarchy) return null;
            // The union of the prop's mesh renderers.
            var any = false;
            var bounds = new Bounds();
            // Bounds starts unset, so the first renderer's bounds seed it; encapsulating onto new
            // Bounds() would pull the origin in.
            foreach (var renderer in root.GetComponentsInChildren<MeshRenderer>())
            {
                if (!any) bounds = renderer.bounds;
                else bounds.Encapsulate(renderer.bounds);
                any = true;
            }
            // No cache is kept when the prop has no mesh renderers, so it keeps returning null and
            // retries.
            if (any) _propBounds[index] = bounds;
            return any ? (Bounds?)bounds : null;
        }

        /// <summary>
        /// Pedestal order: index 0 Marksman, 1 Wizard, 2 Warlock.
        /// </summary>
        static readonly ClassId[] Classes = { ClassId.Pyromancer, ClassId.Cryomancer, ClassId.Stormcaller };
    }
}
