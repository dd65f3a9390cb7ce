using System.Collections.Generic;
using Conflux.Game;
using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    /// <summary>An interactable's marker: a bobbing sigil over its head (its icon, pinned to the screen
    /// edge when it falls off-screen), a floor ring around its footprint, and a plate with its name,
    /// progress and prompt.</summary>
    public sealed class InteractableMarker
    {
        /// <summary>The sigil's natural height above the floor.</summary>
        public const float IconHeight = 3.8f;

        /// <summary>The sigil bobs a little above that height, the way pickups hover.</summary>
        public const float BobDepth = 0.12f;
        /// <summary>
        /// Bob cycles per second; 0.45 gives one full bob about every 2.2 s.
        /// </summary>
        public const float BobRate = 0.45f;

        /// <summary>The sigil rides at least this far, in pixels, above the top of whatever it stands over.</summary>
        public const float OverTopLift = 75f;

        /// <summary>How far the bob moves the sigil, in pixels, when it rides over a thing's top.</summary>
        public const float BobPixels = 4f;

        /// <summary>The sigil appears when it turns Ready, and lets go when it stops being one, over this long.</summary>
        public const float IconFade = 0.4f;

        /// <summary>An unavailable interactable keeps its ring, dimmed, so its place stays readable.</summary>
        public const float UsedGlow = 0.3f;

        /// <summary>The ring hugs the interactable's footprint, this far (sim units) past each edge.</summary>
        public const float RingMargin = 0.35f;
        /// <summary>
        /// Corner rounding passed to the ring mesh, in the same sim units as RingMargin.
        /// </summary>
        public const float RingCorner = 0.8f;

        readonly MeshRenderer _ring;
        readonly Mesh _ringMesh;
        readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        /// <summary>
        /// Negative sentinels force the first Show to build the ring mesh.
        /// </summary>
        float _ringWidth = -1f;
        Vector2 _ringHalf = new Vector2(-1f, -1f);

        static readonly int TintColor = Shader.PropertyToID("_Color");

        readonly VisualElement _host;
        readonly VisualElement _badge;
        readonly VisualElement _icon;
        readonly VisualElement _plate;
        readonly VisualElement _namePlate;
        readonly Label _name;
        readonly Label _progress;
        readonly KeyPrompt _prompt;
        float _iconShown;
        readonly EdgePin _pin;
        bool _pinToEdge = true;

        public InteractableMarker(Transform worldParent, VisualElement host, Material glow = null)
        {
            _host = host;
            _ringMesh = new Mesh { name = "Interactable Ring", hideFlags = HideFlags.DontSave };
            var holder = new GameObject("Interactable Marker").transform;
            holder.SetParent(worldParent, false);
            // Lifted 0.02 above the holder so the ring doesn't z-fight with the floor.
            _ring = VoteRing.Flat(holder, "Ring", _ringMesh, glow, new Vector3(0f, 0.02f, 0f));

            _badge = Kit.Framed(new VisualElement { pickingMode = PickingMode.Ignore }, ShapeKind.Hex);
            _badge.AddToClassList("marker-badge");
            _icon = new VisualElement { pickingMode = PickingMode.Ignore };
            _icon.AddToClassList("marker-icon");
            _badge.Add(_icon);
            _badge.style.display = DisplayStyle.None;
            host.Add(_badge);
            _pin = new EdgePin(_badge, new Vector2(0.5f, 0.5f));

            _plate = new VisualElement { pickingMode = PickingMode.Ignore };
            _plate.AddToClassList("marker-plate");
            _namePlate = Kit.Framed(new VisualElement { pickingMode = PickingMode.Ignore }, ShapeKind.Chamfer);
            _namePlate.AddToClassList("marker-name-plate");
            _name = new Label { pickingMode = PickingMode.Ignore };
            _name.AddToClassList("marker-name");
            _namePlate.Add(_name);
            _plate.Add(_namePlate);
            _progress = new Label { pickingMode = PickingMode.Ignore };
            _progress.AddToClassList("marker-progress");
            _progress.style.display = DisplayStyle.None;
            _plate.Add(_progress);
            _prompt = InteractPrompt.New();
            _prompt.AddToClassList("marker-prompt");
            _prompt.style.display = DisplayStyle.Flex;
            _plate.Add(_prompt);
            _plate.style.display = DisplayStyle.None;
            host.Add(_plate);
        }

        /// <summary>The shared glow material for this marker's ring.</summary>
        public Material Glow { get => _ring.sharedMaterial; set => _ring.sharedMaterial = value; }

        public Renderer Ring => _ring;
        public VisualElement Badge => _badge;

        /// <summary>The sigil's edge pin.</summary>
        public EdgePin BadgePin => _pin;

        /// <summary>Whether the sigil is pinned to the screen edge when it leaves the frame, or just stands
        /// at its anchor.</summary>
        public bool PinToEdge
        {
            get => _pinToEdge;
            set
            {
                if (_pinToEdge == value) { return; }
                _pinToEdge = value;
                // Switching modes drops the pin's held placement so it doesn't carry over between
                // modes.
                _pin.Reset();
            }
        }

        public VisualElement Plate => _plate;
        public VisualElement NamePlate => _namePlate;
        public string Name => _name.text;

        /// <summary>Show the ring, the sigil over its interactable (or at the screen edge when it's out of
        /// frame) and the plate with its name, prompt and progress.</summary>
        public void Show(Camera camera, Vec2 point, Vector2 half, Vec2 promptPoint, MarkerState state,
            Sprite icon, string name, string prompt, bool overlays, Rect safe = default,
            IReadOnlyList<Rect> blockers = null, Bounds? iconOver = null, float promptHeight = InteractPrompt.Height,
            string progress = null, bool immediateDodge = false, float iconHeight = IconHeight,
            float ringWidth = 0.1f)
        {
            // Hidden clears everything, including the fade, so a return starts faded out.
            if (state == MarkerState.Hidden) { Hide(); return; }
            var feet = SimSpace.ToWorld(point, 0f);
            feet.y = FloorHeights.At(feet);
            // The ring moves with its holder, so the floor height is applied there, not to the
            // ring.
            _ring.transform.parent.position = feet;
            var ghost = half + new Vector2(RingMargin, RingMargin);
            // The mesh is rebuilt only when its size or width changes, not every frame.
            if (ghost != _ringHalf || ringWidth != _ringWidth)
            {
                VoteRing.Loop(_ringMesh, ghost.x, ghost.y, RingCorner, ringWidth);
                _ringWidth = ringWidth;
                _ringHalf = ghost;
            }
            // With no material the ring stays off and its tint is skipped.
            _ring.enabled = _ring.sharedMaterial != null;
            if (_ring.enabled) { Tint(HubLook.MarkerRim * (state == MarkerState.Ready ? HubLook.MarkerPulseNow : UsedGlow)); }

            float? panelX = null;
            var visible = state == MarkerState.Ready && overlays;
            // Unscaled time keeps the fade running while the game is paused; reaching full takes
            // IconFade seconds.
            _iconShown = Mathf.MoveTowards(_iconShown, visible ? 1f : 0f, Time.unscaledDeltaTime / IconFade);
            if (_iconShown > 0.001f && icon != null && camera != null)
            {
                if (_icon.style.backgroundImage.value.sprite != icon) { _icon.style.backgroundImage = new StyleBackground(icon); }
                _badge.style.opacity = _iconShown;
                if (_badge.style.display != DisplayStyle.Flex)
                {
                    _badge.style.display = DisplayStyle.Flex;
                    // A freshly shown sigil starts its pin from scratch instead of easing from
                    // where it last sat.
                    _pin.Reset();
                }
                // Shared time phase, so every marker bobs in step.
                var bob = Mathf.Sin(Time.time * BobRate * 2f * Mathf.PI);
                if (_host.panel != null && iconOver.HasValue)
                {
                    // Panel y grows downward, so subtracting lifts the sigil above the top; the
                    // bob adds up to 4 px.
                    var anchor = OverTop(_host.panel, iconOver.Value, camera) - new Vector2(0f, OverTopLift + BobPixels * bob);
                    Place(anchor, safe, blockers, immediateDodge);
                    panelX = anchor.x;
                }
                else if (_host.panel != null)
                {
                    var world = SimSpace.ToWorld(point, iconHeight + BobDepth * bob + FloorHeights.At(SimSpace.ToWorld(point, 0f)));
                    var panelPos = RuntimePanelUtils.CameraTransformWorldToPanel(_host.panel, world, camera);
                    Place(panelPos, safe, blockers, immediateDodge);
                    panelX = panelPos.x;
                }
            }
            else { _badge.style.display = DisplayStyle.None; }

            var hasProgress = !string.IsNullOrEmpty(progress);
            var hasPrompt = !string.IsNullOrEmpty(prompt);
            if (overlays && (hasPrompt || hasProgress) && camera != null)
            {
                // The name plate hides when the prompt already names the interactable.
                if (_name.text != name) { _name.text = name; }
                // Also hidden when there is no name.
                _namePlate.style.display = string.IsNullOrEmpty(name) || hasPrompt && prompt.Contains(name)
                    ? DisplayStyle.None
                    : DisplayStyle.Flex;
                if (hasPrompt) { _prompt.Set(prompt); }
                _prompt.style.display = hasPrompt ? DisplayStyle.Flex : DisplayStyle.None;
                if (_progress.text != progress) { _progress.text = progress ?? string.Empty; }
                _progress.style.display = hasProgress ? DisplayStyle.Flex : DisplayStyle.None;
                // Progress without a prompt gets its own bare look.
                _progress.EnableInClassList("marker-progress--bare", !hasPrompt);
                _plate.style.display = DisplayStyle.Flex;
                InteractPrompt.Place(_plate, _host, camera, promptPoint, promptHeight);
                // The plate follows the sigil's x so the two stay in one column even when the
                // sigil is pinned to an edge.
                if (panelX.HasValue) { _plate.style.left = panelX.Value; }
            }
            else { _plate.style.display = DisplayStyle.None; }
        }

        void Place(Vector2 anchor, Rect safe, IReadOnlyList<Rect> blockers, bool immediateDodge)
        {
            if (_pinToEdge) { _pin.Place(anchor, safe, blockers, immediateDodge); }
            else { _pin.Stand(anchor); }
        }

        /// <summary>
        /// Where sits over what stands over a thing: the top of its bounds. The corners' projected heights
        /// take the anchor up; the x of the top's middle stays, so the sigil keeps riding the middle of
        /// whatever it clears.
        /// </summary>
        public static Vector2 OverTop(IPanel panel, Bounds bounds, Camera camera)
        {
            // Anchor x comes from the top face's centre, so the sigil stays centred while clearing
            // the outline.
            var anchor = RuntimePanelUtils.CameraTransformWorldToPanel(panel,
                new Vector3(bounds.center.x, bounds.max.y, bounds.center.z), camera);
            var top = anchor.y;
            // The three low bits of i pick min or max on each axis, covering all 8 corners.
            for (var i = 0; i < 8; i++)
            {
                var corner = new Vector3(
                    (i & 1) == 0 ? bounds.min.x : bounds.max.x,
                    (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                    (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                // Min because panel y grows downward: the smallest y is the highest on screen.
                top = Mathf.Min(top, RuntimePanelUtils.CameraTransformWorldToPanel(panel, corner, camera).y);
            }
            return new Vector2(anchor.x, top);
        }

        public void Hide()
        {
            _ring.enabled = false;
            _iconShown = 0f;
            _badge.style.display = DisplayStyle.None;
            _plate.style.display = DisplayStyle.None;
        }

        public void Dispose()
        {
            if (_ring != null) { Destroy(_ring.transform.parent.gameObject); }
            if (_ringMesh != null) { Destroy(_ringMesh); }
            _badge.RemoveFromHierarchy();
            _plate.RemoveFromHierarchy();
        }

        static void Destroy(Object thing)
        {
            // Object.Destroy is used only in play mode; outside it DestroyImmediate is used.
            if (Application.isPlaying) { Object.Destroy(thing); }
            else { Object.DestroyImmediate(thing); }
        }

        void Tint(Color colour)
        {
            _ring.GetPropertyBlock(_block);
            // Only the rim's RGB is scaled by the glow; alpha stays that of HubLook.MarkerRim.
            colour.a = HubLook.MarkerRim.a;
            _block.SetColor(TintColor, colour);
            _ring.SetPropertyBlock(_block);
        }
    }
}
