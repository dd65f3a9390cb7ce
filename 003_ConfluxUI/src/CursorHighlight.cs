using Conflux.Game;
using Conflux.Presentation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Conflux.UI
{
    // The dart held larger, with a soft halo and a pulse travelling out from it,
    // shown while Alt is held in play; the platform cursor is hidden meanwhile.
    //
    // The geometry is baked once into two layers and every frame only moves and
    // tints the top one. The halo never changes. The pulse is 24 rings drawn from
    // one distance field, so the whole travel is one shared bake rather than 24
    // separate drawings.
    //
    // Every measurement below is in panel units, derived from the panel's own
    // pixels-per-unit.
    public sealed class CursorHighlight : VisualElement
    {
        public const float DartScale = 1.5f;
        public const float PulseFrom = 1f;
        public const float PulseTo = 20f;
        public const float PulseSeconds = 0.8f;

        // Cached by Magnification; negative until first read.
        static float _magnification = -1f;

        // The halo falls away over this many texels and is gone by this distance.
        public const float HaloWidth = 11f;
        const float HaloAlpha = 0.8f;
        const float Line = 2.5f;
        /// <summary>
        /// Pulse ring core width and the softer rim beyond it, in texels.
        /// </summary>
        const float Rim = 1.25f;

        public const int Frames = 24;

        // Enough canvas around the dart for the final pulse ring, with room to spare.
        public const int Margin = 26;

        // The whole effect is on while Alt is held in play, nothing is open and the
        // pointer is in view.
        public static bool Wanted(bool altHeld, bool inPlay, bool overlayOpen, bool pointerInView)
        {
            return altHeld && inPlay && !overlayOpen && pointerInView;
        }

        static Texture2D _dart;
        static Texture2D _halo;
        static Texture2D[] _pulses;

        readonly VisualElement _haloView;
        readonly VisualElement _pulseView;
        readonly VisualElement _dartView;

        bool _shown;

        // Null until this has had something to say about the platform cursor —
        // distinguishing "never asked" from "told it to stop".
        public bool? HardwareCursorVisible { get; private set; }

        // What the last Tick or Hide left in place.
        public bool Shown { get { return _shown; } }
        public int PulseFrame { get { return _frame; } }
        public float PulseAlpha { get { return _alpha; } }

        Vector2 _pointer = new Vector2(float.NaN, float.NaN);
        int _frame = -1;
        float _alpha = -1f;
        float _pixelsPerUnit = -1f;
        Color _tint;
        bool _tinted;

        public CursorHighlight()
        {
            name = "cursor-highlight";
            pickingMode = PickingMode.Ignore;
            style.position = Position.Absolute;
            style.left = 0;
            style.top = 0;
            style.width = 0;
            style.height = 0;
            style.display = DisplayStyle.None;

            Bake();

            _haloView = Child();
            if (_halo != null) _haloView.style.backgroundImage = new StyleBackground(_halo);
            Add(_haloView);

            _pulseView = Child();
            Add(_pulseView);

            _dartView = Child();
            _dartView.style.backgroundImage = new StyleBackground(DartTexture());
            Add(_dartView);

            // A starting figure until Drive measures the panel.
            SetPixelsPerUnit(1f);
        }

        // Re-sizes the three layers in panel units for this panel's pixels-per-unit.
        public void SetPixelsPerUnit(float pixelsPerUnit)
        {
            // Repeats of the same figure are skipped so Drive can call this every frame cheaply.
            if (pixelsPerUnit <= 0f || pixelsPerUnit == _pixelsPerUnit) return;
            _pixelsPerUnit = pixelsPerUnit;

            var unitsPerPixel = 1f / pixelsPerUnit;
            // Pulls the layers up and left by six source texels scaled to screen, so the dart's
            // tip sits on the pointer.
            var overshoot = 6f * Magnification * unitsPerPixel;

            // The dart draws at its baked size; the halo and pulse squares are that
            // plus the margin on every side.
            var dart = DartTexture();
            var dartSize = (dart != null ? dart.width : 0) * unitsPerPixel;
            Place(_dartView, -overshoot, -overshoot, dartSize, dartSize);

            var size = dartSize + 2f * Margin * unitsPerPixel;
            var left = -overshoot - Margin * unitsPerPixel;
            Place(_haloView, left, left, size, size);
            Place(_pulseView, left, left, size, size);
        }

        // Frame and fading alpha at a fraction across the travel; the ring eases
        // out as it goes. PulseAt(0) is the first frame at full alpha.
        public static (int frame, float alpha) PulseAt(float phase)
        {
            phase = Mathf.Clamp01(phase);
            // Eases out: phase 0.5 gives 1 - 0.25 = 0.75 of 23, frame 17, so rings move fast at
            // first then slow.
            var frame = Mathf.Clamp(Mathf.RoundToInt((1f - (1f - phase) * (1f - phase)) * (Frames - 1)), 0, Frames - 1);
            // Phase 0 gives alpha 1 and phase 1 gives 0, so a ring fades out before the next loop
            // starts.
            var alpha = Mathf.Pow(1f - phase, 0.75f);
            return (frame, alpha);
        }

        /// <summary>
        /// Frame 0 is 1 texel out, frame 23 is 20, linear between.
        /// </summary>
        public static float PulseRadius(int frame) { return Mathf.Lerp(PulseFrom, PulseTo, frame / (float)(Frames - 1)); }

        // Both bake on demand.
        public static Texture2D HaloTexture() { Bake(); return _halo; }
        /// <summary>
        /// Null when there is no dart art, since Bake then builds nothing.
        /// </summary>
        public static Texture2D PulseTexture(int frame) { Bake(); return _pulses != null ? _pulses[frame] : null; }

        // Called once per frame with the pointer in panel units and a clock in
        // seconds. The phase comes from the clock rather than a counter, so the
        // pulse keeps its pace whatever the frame rate does.
        public void Tick(Vector2 panelPointer, float time, Color tint)
        {
            SetShown(true);
            // Style writes are skipped when nothing changed, so a still pointer costs no layout
            // work.
            if (panelPointer != _pointer)
            {
                _pointer = panelPointer;
                style.translate = new Translate(panelPointer.x, panelPointer.y);
            }
            var tintChanged = !_tinted || tint != _tint;
            // Halo alpha stays fixed at HaloAlpha; only its colour follows the tint.
            if (tintChanged) { _tint = tint; _tinted = true; _haloView.style.unityBackgroundImageTintColor = new Color(tint.r, tint.g, tint.b, HaloAlpha); }

            // Repeat over PulseSeconds loops the pulse every 0.8 s of unscaled time, so pausing
            // the game does not stop it.
            var (frame, alpha) = PulseAt(Mathf.Repeat(time, PulseSeconds) / PulseSeconds);
            if (frame != _frame && _pulses != null)
            {
                _frame = frame;
                _pulseView.style.backgroundImage = new StyleBackground(_pulses[frame]);
            }
            // A tint change also rewrites the pulse tint, since its colour is part of the same
            // value.
            if (tintChanged || alpha != _alpha)
            {
                _alpha = alpha;
                _pulseView.style.unityBackgroundImageTintColor = new Color(tint.r, tint.g, tint.b, alpha);
            }
        }

        // Hides the effect and gives the platform cursor back.
        public void Hide() { SetShown(false); }

        // Called once per frame by whatever owns this overlay. It learns the pointer
        // from the device rather than from a callback: point events only arrive while
        // the pointer is over the panel.
        public void Drive(bool inPlay, bool overlayOpen, Camera camera, int playerId)
        {
            var mouse = Mouse.current;
            // On touch, with no mouse or before attaching to a panel, the effect stays off and the
            // cursor is restored.
            if (MobileInputMode.Enabled || mouse == null || panel == null) { Hide(); return; }

            var position = mouse.position.ReadValue();
            // Without a camera the whole screen counts as the view.
            var pixels = camera != null ? camera.pixelRect : new Rect(0f, 0f, Screen.width, Screen.height);
            if (!Wanted(CalloutInput.AltHeld(), inPlay, overlayOpen, pixels.Contains(position))) { Hide(); return; }

            var width = panel.visualTree.layout.width;
            // Screen pixels per panel unit; skipped until the panel has a width, to avoid dividing
            // by zero.
            if (width > 0f) SetPixelsPerUnit(Screen.width / width);
            Tick(CalloutWheelHost.ToPanel(panel, position), Time.unscaledTime, CalloutLook.PlayerColour(playerId));
        }

        // Leaves no trace of itself in the hierarchy it was put in.
        public void Dispose()
        {
            Hide();
            RemoveFromHierarchy();
        }

        void SetShown(bool shown)
        {
            // Only real changes touch Cursor.visible, so other code setting it is not fought every
            // frame.
            if (shown == _shown) return;
            _shown = shown;
            style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
            HardwareCursorVisible = !shown;
            Cursor.visible = !shown;
        }

        static VisualElement Child()
        {
            return new VisualElement { pickingMode = PickingMode.Ignore, style = { position = Position.Absolute } };
        }

        static void Place(VisualElement e, float x, float y, float w, float h)
        {
            e.style.left = x;
            e.style.top = y;
            e.style.width = w;
            e.style.height = h;
        }

        // DartScale times the size the platform shows the cursor at per texel of
        // the dart's bitmap, read once and cached.
        public static float Magnification
        {
            get
            {
                // Zero or negative means not yet read, so the lookup below runs until it succeeds.
                if (_magnification > 0f) return _magnification;
                var source = Resources.Load<Texture2D>("cursor-dart5");
                // The 12 extra texels of width come from the shown cursor being measured on a
                // wider texture than the art.
                var textureWidth = (source != null ? source.width : 0) + 12;
                return _magnification = MagnificationFor(GameCursor.ShownSize(textureWidth), textureWidth);
            }
        }

        // DartScale alone when either size is unknown.
        public static float MagnificationFor(float shownSize, int textureWidth)
        {
            // !(x > 0) also catches NaN.
            if (!(shownSize > 0f) || textureWidth <= 0) return DartScale;
            return DartScale * shownSize / textureWidth;
        }

        // The dart at the overlay's size, cached. Each output texel averages
        // sixteen alpha-weighted samples of the source, so the diagonal stroke
        // reads as a smooth line instead of a staircase.
        public static Texture2D DartTexture()
        {
            if (_dart != null) return _dart;
            return _dart = BakeDart(Magnification);
        }

        public static Texture2D BakeDart(float magnification)
        {
            var source = Resources.Load<Texture2D>("cursor-dart5");
            if (source == null) return null;

            var baked = GameCursor.CreateHighContrast(source);
            try
            {
                var colours = baked.GetPixels();
                int width = baked.width, height = baked.height;
                // A magnification of 3 turns a 32-texel dart into 96; each output texel samples
                // back into the source.
                var outW = Mathf.RoundToInt(width * magnification);
                var outH = Mathf.RoundToInt(height * magnification);
                var pixels = new Color[outW * outH];
                const int Samples = 4;
                for (var y = 0; y < outH; y++)
                {
                    for (var x = 0; x < outW; x++)
                    {
                        var sum = Vector4.zero;
                        for (var sy = 0; sy < Samples; sy++)
                        {
                            for (var sx = 0; sx < Samples; sx++)
                            {
                                var u = Mathf.Min(width - 1, (int)((x + (sx + 0.5f) / Samples) / magnification));
                                var v = Mathf.Min(height - 1, (int)((y + (sy + 0.5f) / Samples) / magnification));
                                var c = colours[v * width + u];
                                // Colour weighted by alpha so transparent samples add no dark
                                // fringe to the edge.
                                sum += new Vector4(c.r * c.a, c.g * c.a, c.b * c.a, c.a);
                            }
                        }
                        sum /= Samples * Samples;
                        // Divided back out by average alpha; a fully transparent texel becomes
                        // clear.
                        pixels[y * outW + x] = sum.w > 0f ? new Color(sum.x / sum.w, sum.y / sum.w, sum.z / sum.w, sum.w) : UiPalette.Clear;
                    }
                }
                var largest = new Texture2D(outW, outH, TextureFormat.RGBA32, false);
                largest.name = "Cursor highlight dart";
                largest.filterMode = FilterMode.Bilinear;
                largest.wrapMode = TextureWrapMode.Clamp;
                largest.hideFlags = HideFlags.HideAndDontSave;
                largest.SetPixels(pixels);
                largest.Apply();
                return largest;
            }
            finally { Object.DestroyImmediate(baked); }
        }

        // The distance field, the halo and the whole pulse derive from the dart's
        // own alpha boundary rather than stated numbers.
        static void Bake()
        {
            // Built once for all instances; later calls return at once.
            if (_halo != null && _pulses != null) return;

            // No art means nothing to bake.
            var dart = DartTexture();
            if (dart == null) return;

            // Assumes a square dart: its width is used for both axes.
            int Source = dart.width;
            int Size = Source + Margin * 2;
            var colours = dart.GetPixels();
            // Texels outside the dart, or under half alpha, count as empty.
            bool Solid(int x, int y) { return x >= 0 && y >= 0 && x < Source && y < Source && colours[y * Source + x].a >= 0.5f; }

            // The dart's edge texels, in canvas coordinates.
            var boundary = new System.Collections.Generic.List<Vector2>();
            for (var y = 0; y < Source; y++)
                for (var x = 0; x < Source; x++)
                    if (Solid(x, y) && (!Solid(x - 1, y) || !Solid(x + 1, y) || !Solid(x, y - 1) || !Solid(x, y + 1)))
                        boundary.Add(new Vector2(x + Margin, y + Margin));

            // How far each texel is from the dart, in texels.
            var distance = new float[Size * Size];
            for (var y = 0; y < Size; y++)
            {
                for (var x = 0; x < Size; x++)
                {
                    // Texels inside the dart keep distance 0, which the halo and pulse treat as
                    // the dart itself.
                    if (Solid(x - Margin, y - Margin)) continue;
                    var best = float.MaxValue;
                    for (var i = 0; i < boundary.Count; i++)
                    {
                        var dx = boundary[i].x - x;
                        var dy = boundary[i].y - y;
                        var d = dx * dx + dy * dy;
                        if (d < best) best = d;
                    }
                    // The boundary itself is half a texel in, which is what makes
                    // "0.5 texel" read as flush against the cursor.
                    distance[y * Size + x] = Mathf.Max(0.001f, Mathf.Sqrt(best) - 0.5f);
                }
            }

            // The halo never moves, so it is drawn once at full strength and faded
            // by the element's tint.
            var light = UiPalette.CursorLight;
            var ink = UiPalette.Ink;
            var halo = new Color[Size * Size];
            for (var i = 0; i < halo.Length; i++)
            {
                var t = Mathf.Clamp01(distance[i] / HaloWidth);
                var c = light;
                // Quadratic fall-off: 5.5 texels out, halfway through HaloWidth, gives alpha 0.25.
                c.a = distance[i] <= 0f ? 1f : (1f - t) * (1f - t);
                halo[i] = c;
            }
            _halo = Texture("Cursor highlight halo", Size, halo);

            // The pulse is one field drawn 24 times: every ring is the distance from
            // the dart re-measured at a different level.
            _pulses = new Texture2D[Frames];
            var baked = new Color[Size * Size];
            for (var frame = 0; frame < Frames; frame++)
            {
                var radius = PulseRadius(frame);
                for (var i = 0; i < baked.Length; i++)
                {
                    var d = distance[i];
                    // The dart itself stays clear so a ring never paints over it.
                    if (d <= 0f) { baked[i] = UiPalette.Clear; continue; }
                    var from = Mathf.Abs(d - radius);
                    // Full within 1.25 texels of the ring radius and fading over the next texel,
                    // for an anti-aliased line.
                    var line = Mathf.Clamp01(Line * 0.5f + 0.5f - from);
                    var rim = Mathf.Clamp01(Line * 0.5f + 0.5f + Rim - from);
                    // Ink at the soft rim, light on the core, so the ring shows on both light and
                    // dark ground.
                    var c = Color.Lerp(ink, light, line);
                    c.a = Mathf.Max(line, rim * 0.85f);
                    baked[i] = c;
                }
                // One buffer is reused across frames; each texture copies its pixels when created.
                _pulses[frame] = Texture($"Cursor highlight pulse {frame}", Size, baked);
            }
        }

        // A clamped, bilinear texture kept out of the scene and out of saving.
        static Texture2D Texture(string name, int size, Color[] pixels)
        {
            var t = new Texture2D(size, size, TextureFormat.RGBA32, false);
            t.name = name;
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixels(pixels);
            t.Apply();
            return t;
        }
    }
}
