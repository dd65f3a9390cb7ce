/*
 * Draws a dark veil over the screen that leaves an elliptical hole around the player while
 * blindness is on, fading in and out. Each frame the owner calls Step with the blind flag, the
 * player's sim position and a world-to-screen projection. Step advances the fade timer, projects
 * the vision radius to screen radii and passes them to Place. Place sizes one disc that carries a
 * shared radial-alpha texture so its clear centre matches the radii, then lays four dark bands
 * around the disc to cover the rest.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Conflux.Game;
using Conflux.Presentation;
using Conflux.Sim;

namespace Conflux.UI
{
    /// <summary>The blind-spell veil: a soft-edged hole around the hero, ramping in and out.
    /// A textured disc carries the falloff around the hole; four dark bands cover the rest of the screen.</summary>
    public sealed class BlindVeilLayer
    {
        /// <summary>
        /// Radius, as a share of the texture's half-width, at which the texture reaches full
        /// darkness; Place divides the screen radii by it so that point lands on the vision edge.
        /// </summary>
        private const float ClearFraction = 0.2f;
        private const float RampFraction = 0.06f;
        private const int TextureSize = 128;
        /// <summary>
        /// Pixels each band extends past the disc, so the bands reach the screen edges around it.
        /// </summary>
        private const float Reach = 6000f;

        /// <summary>
        /// Built on first use and shared by every layer.
        /// </summary>
        private static Texture2D _texture;

        private readonly VisualElement _root;
        private readonly VisualElement _disc;
        private readonly VisualElement[] _bands = new VisualElement[4];
        private bool _blind;
        /// <summary>
        /// Seconds since _blind last flipped; BlindVeil.Opacity turns it and _blind into the veil's
        /// current strength.
        /// </summary>
        private float _since = 0.2f;

        public BlindVeilLayer(VisualElement parent, int index = 0)
        {
            // Stretches over the whole parent, ignores picking so input passes through, and starts
            // hidden until Place shows it.
            _root = new VisualElement { name = "blind-veil", pickingMode = PickingMode.Ignore };
            _root.style.position = Position.Absolute;
            _root.style.left = 0;
            _root.style.top = 0;
            _root.style.right = 0;
            _root.style.bottom = 0;
            _root.style.display = DisplayStyle.None;

            _disc = Absolute();
            _disc.style.backgroundImage = new StyleBackground(Texture());
            _root.Add(_disc);
            Color dark = BlindVeil.Dark;
            for (int i = 0; i < _bands.Length; i++)
            {
                _bands[i] = Absolute();
                _bands[i].style.backgroundColor = dark;
                _root.Add(_bands[i]);
            }
            // Clamping the index to the child count makes an index past the end append instead.
            parent.Insert(Mathf.Min(index, parent.childCount), _root);
        }

        public void Remove() => _root.RemoveFromHierarchy();

        public float Shown => BlindVeil.Opacity(_since, _blind);

        public void Step(bool blind, Vec2 player, float deltaTime,
                         System.Func<UnityEngine.Vector3, UnityEngine.Vector2> project)
        {
            if (blind != _blind)
            {
                // Shown is read here while _blind still holds the old state, so the new timer
                // comes from the opacity on screen at the moment of the flip.
                _since = BlindVeil.SinceAfterFlip(Shown, blind);
                _blind = blind;
            }
            else
            {
                _since += deltaTime;
            }

            float shown = Shown;
            if (shown <= 0.001f)
            {
                Place(0f, Vector2.zero, Vector2.zero);
                return;
            }

            // The hole is a circle in sim space. Project two points one radius away on each axis and take
            // the span: that gives its on-screen ellipse.
            float range = (float)Tuning.BlindVisionRange;
            Vector2 centre = project(SimSpace.ToWorld(player));
            Vector2 east = project(SimSpace.ToWorld(new Vec2(SimScalar.FromSingle((float)player.X + range), player.Y)));
            Vector2 north = project(SimSpace.ToWorld(new Vec2(player.X, SimScalar.FromSingle((float)player.Y + range))));
            // Example: centre at (500, 300) and east at (580, 306) give a horizontal radius of 80;
            // only east's x and north's y count, so the ellipse stays axis-aligned.
            Place(shown, centre, new Vector2(Mathf.Abs(east.x - centre.x), Mathf.Abs(north.y - centre.y)));
        }

        public void Place(float opacity, Vector2 centre, Vector2 radii)
        {
            // Also hides when either radius is under one pixel, so a near-zero disc is never laid
            // out.
            if (opacity <= 0.001f || radii.x < 1f || radii.y < 1f)
            {
                _root.style.display = DisplayStyle.None;
                return;
            }

            _root.style.display = DisplayStyle.Flex;
            _root.style.opacity = opacity;

            // The texture reaches full dark at ClearFraction of its half-width, so the disc is sized
            // from the radii by that same fraction.
            float discW = radii.x / ClearFraction;
            // Example: a horizontal radius of 80 gives discW 400, so the disc spans 800 pixels and
            // turns fully dark 80 pixels from the centre.
            float discH = radii.y / ClearFraction;
            float left = centre.x - discW;
            float right = centre.x + discW;
            float top = centre.y - discH;
            float bottom = centre.y + discH;

            Set(_disc, left, top, discW * 2f, discH * 2f);
            // Bands 0 and 1 run above and below the disc across its width plus Reach each side;
            // bands 2 and 3 fill only the disc's height to its left and right, so no area is
            // covered twice.
            Set(_bands[0], left - Reach, top - Reach, right - left + 2 * Reach, Reach);
            Set(_bands[1], left - Reach, bottom, right - left + 2 * Reach, Reach);
            Set(_bands[2], left - Reach, top, Reach, bottom - top);
            Set(_bands[3], right, top, Reach, bottom - top);
        }

        private static VisualElement Absolute()
            => new VisualElement { pickingMode = PickingMode.Ignore,
                                   style = { position = Position.Absolute } };

        private static void Set(VisualElement element, float x, float y, float width, float height)
        {
            element.style.left = x;
            element.style.top = y;
            element.style.width = width;
            element.style.height = height;
        }

        private static Texture2D Texture()
        {
            if (_texture != null) return _texture;
            var texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, mipChain: false)
            {
                name = "BlindVeil",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave,
            };
            _texture = texture;

            // Each pixel is BlindVeil.Dark, its alpha rising from clear inside the hole to the full
            // veil strength at its rim.
            var pixels = new Color32[TextureSize * TextureSize];
            for (int y = 0; y < TextureSize; y++)
                for (int x = 0; x < TextureSize; x++)
                {
                    float dx = (x + 0.5f) / TextureSize * 2f - 1f;
                    float dy = (y + 0.5f) / TextureSize * 2f - 1f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Alpha is zero up to r 0.14, eases up to r 0.2 and holds at 0.9 beyond; at r
                    // 0.17 InverseLerp gives 0.5, SmoothStep keeps 0.5, and alpha is 0.45.
                    float strength = Mathf.SmoothStep(0f, 1f,
                                         Mathf.InverseLerp(0.14f, ClearFraction, r))
                                     * 0.9f;
                    Color c = BlindVeil.Dark;
                    c.a = strength;
                    pixels[y * TextureSize + x] = c;
                }
            texture.SetPixels32(pixels);
            // Dropping the CPU copy after upload means these pixels cannot be read or rewritten
            // later.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return texture;
        }
    }
}
