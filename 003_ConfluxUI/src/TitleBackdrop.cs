/*
 * Paints an animated title backdrop: one artwork element is scaled to cover the screen, and every
 * decoration inside it is positioned as a percentage of a 1672×940 design space, so all of them
 * follow the cover resize. The constructor builds the element tree in draw order, with later
 * children painting over earlier ones. A host calls Tick each frame to advance the orbits, motes,
 * lights and banners, which repaint from the time they are given. TitleText is separate: it turns
 * an achievement title id into display text and USS classes.
 */
using Conflux.Game;
using Conflux.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI {
/// <summary>
/// The animated title painting. The artwork covers the screen, and on top of it sit two
/// swaying banners, the orbiting crystal with its motes, a set of soft flickering lights
/// and a mesh-drawn stone face.
/// </summary>
public sealed class TitleBackdrop : VisualElement
{
    public TitleBackdrop()
    {
        name = "title-art";
        pickingMode = PickingMode.Ignore;
        AddToClassList("m-title-backdrop");

        // The transform origin set here is the pivot for the departure bloom that Tick applies to
        // this element's scale.
        _art = new VisualElement { pickingMode = PickingMode.Ignore, usageHints = UsageHints.GroupTransform };
        _art.AddToClassList("m-title-art");
        _art.style.transformOrigin = new TransformOrigin(
            Length.Percent(73.8f), Length.Percent(39f));
        Add(_art);

        // Each banner's phase offsets its sway, so the two cloths never move in step.
        _banners[0] = Banner(new Rect(835f, 16f, 95f, 295f), 0f);
        _banners[1] = Banner(new Rect(1592f, 220f, 124f, 450f), 2.3f);

        // The orbits, crystal and motes share this full-art container, so the single translate
        // Tick applies to it moves all of them together.
        _magic = new VisualElement { name = "title-magic", pickingMode = PickingMode.Ignore, usageHints = UsageHints.GroupTransform };
        Place(_magic, new Rect(0f, 0f, ArtWidth, ArtHeight));
        _art.Add(_magic);

        // The back orbit is added before the crystal and the front orbit after it, so the two
        // half-rings appear to pass behind and in front of the crystal.
        _backOrbit = Orbit(false);

        _crystal = new VisualElement { pickingMode = PickingMode.Ignore, usageHints = UsageHints.GroupTransform };
        _crystal.AddToClassList("m-title-crystal");
        Place(_crystal, new Rect(1116f, 243f, 238f, 238f));
        _magic.Add(_crystal);

        _frontOrbit = Orbit(true);
        _motes = new CrystalMotes();
        Place(_motes, new Rect(1074f, 180f, 320f, 360f));
        _magic.Add(_motes);
        // The stone face and then the lights are added after the banners and the magic layer, so
        // they paint over both.
        AddForegroundStone();
        Rect[] lightSources =
        {
            new Rect(1124f, 257f, 220f, 220f), new Rect(852f, -50f, 200f, 200f),
            new Rect(1505f, 60f, 200f, 200f), new Rect(416f, 650f, 200f, 200f),
            new Rect(776f, 255f, 210f, 210f), new Rect(1510f, 440f, 220f, 220f)
        };
        // Loops over _lights, so the array must have at least six entries; a seventh slot would
        // index past lightSources.
        for (var i = 0; i < _lights.Length; i++)
        {
            var light = new SoftLight();
            Place(light, lightSources[i]);
            _art.Add(light);
            _lights[i] = light;
        }

        // Refitting on every geometry change keeps the artwork covering the element after any
        // resize.
        RegisterCallback<GeometryChangedEvent>(_ => FitArtwork());
    }

    /// <summary>
    /// Uses the larger of the two axis ratios so the artwork covers the whole element and crops on
    /// the other axis. For a 1000×1000 element: 1000/1672≈0.598 and 1000/940≈1.064, so cover is
    /// 1.064, the art is about 1779 wide, and left is (1000−1779)/2≈−389.5, trimming both sides
    /// equally.
    /// </summary>
    private void FitArtwork()
    {
        var cover = Mathf.Max(layout.width / ArtWidth, layout.height / ArtHeight);
        _art.style.width = ArtWidth * cover;
        _art.style.height = ArtHeight * cover;
        _art.style.left = (layout.width - ArtWidth * cover) * 0.5f;
        _art.style.top = (layout.height - ArtHeight * cover) * 0.5f;
    }

    /// <summary>
    /// Zeroing _nextTick makes the next Tick run whatever time it is given, and the scale reset
    /// removes any bloom left from a departure.
    /// </summary>
    public void ResetMotion()
    {
        _nextTick = 0f;
        _art.style.scale = new Scale(Vector3.one);
    }

    public void Tick(float time, float departure)
    {
        // Updates are capped at 30 per second while idle. During a departure every call runs, so
        // the bloom stays smooth. Example: a tick at time 1.00 sets _nextTick to about 1.033, and
        // calls before that return early.
        if (departure <= 0f && time < _nextTick) return;
        _nextTick = time + 1f / 30f;

        // Offsets are in screen pixels, so they are multiplied by the artwork's current scale. The
        // 0.1 floor keeps motion from collapsing before the first layout.
        var artScale = Mathf.Max(0.1f, _art.layout.height / ArtHeight);
        var breath = Mathf.Sin(time * 0.85f) * 3f * artScale;
        _magic.style.translate = new Translate(
            Mathf.Sin(time * 0.55f) * 0.8f * artScale, breath);
        _crystal.style.opacity = 0.97f + Mathf.Sin(time * 0.8f) * 0.03f;
        _backOrbit.Tick(time);
        _frontOrbit.Tick(time);
        _motes.Tick(time);
        for (var i = 0; i < _lights.Length; i++)
        {
            var phase = i * 2.13f;
            // The three sine weights add up to 1, so wave stays within 0 to 1. The opacity of
            // lights 1–5 then ranges from 0.08 to 0.32 and their scale from 0.94 to 1.08, while
            // light 0 stays at a fixed 0.12 opacity and scale 1.
            var wave = 0.5f + 0.5f * (0.6f * Mathf.Sin(time * (0.55f + i * 0.035f) + phase)
                + 0.25f * Mathf.Sin(time * 0.97f + phase * 1.7f) + 0.15f * Mathf.Sin(time * 1.43f + phase));
            _lights[i].style.opacity = i == 0 ? 0.12f : 0.08f + wave * 0.24f;
            var lightScale = i == 0 ? 1f : 0.94f + wave * 0.14f;
            _lights[i].style.scale = new Scale(new Vector3(lightScale, lightScale, 1f));
        }
        foreach (var banner in _banners) banner.Tick(time);

        // The screen departure blooms the whole artwork slightly.
        var bloom = 1f + 0.085f * Mathf.SmoothStep(0f, 1f, departure);
        _art.style.scale = new Scale(new Vector3(bloom, bloom, 1f));
    }

    /// <summary>
    /// Redraws a polygon of the background artwork on top of the art itself, using the art
    /// element's own background texture. Because each vertex samples the spot it covers, the face
    /// lines up with the picture beneath it but takes the IntroGlint tint.
    /// </summary>
    private sealed class StoneFace : VisualElement
    {
        private readonly VisualElement _art;
        private readonly Vector2[] _points;
        private readonly ushort[] _triangles;

        public StoneFace(VisualElement art, Vector2[] points, ushort[] triangles)
        {
            pickingMode = PickingMode.Ignore;
            _art = art;
            _points = points;
            _triangles = triangles;
            generateVisualContent += Draw;
        }

        private void Draw(MeshGenerationContext context)
        {
            var texture = _art.resolvedStyle.backgroundImage.texture;
            // With no texture or no size yet there is nothing to sample, so the element draws
            // nothing.
            if (texture == null || layout.width <= 0f || layout.height <= 0f) return;
            var mesh = context.Allocate(_points.Length, _triangles.Length, texture);
            var uv = mesh.uvRegion;
            foreach (var point in _points)
            {
                // V is flipped because texture coordinates start at the bottom, while art points
                // count down from the top. The result is then mapped into mesh.uvRegion in case
                // the texture sits inside an atlas.
                var unitUv = new Vector2(point.x / ArtWidth, 1f - point.y / ArtHeight);
                mesh.SetNextVertex(new Vertex
                {
                    position = new Vector3(point.x / ArtWidth * layout.width, point.y / ArtHeight * layout.height, Vertex.nearZ),
                    uv = uv.position + Vector2.Scale(unitUv, uv.size),
                    tint = UiPalette.IntroGlint
                });
            }
            foreach (var slot in _triangles) mesh.SetNextIndex(slot);
        }
    }

    /// <summary>
    /// Draws a radial glow as a triangle fan: the centre vertex is full Ember and the rim is Ember
    /// with zero alpha, so the colour fades outward across each triangle.
    /// </summary>
    private sealed class SoftLight : VisualElement
    {
        public SoftLight()
        {
            pickingMode = PickingMode.Ignore;
            usageHints = UsageHints.GroupTransform;
            generateVisualContent += Draw;
        }
        private void Draw(MeshGenerationContext context)
        {
            const int sides = 24;
            var mesh = context.Allocate(sides + 1, sides * 3, null);
            var center = contentRect.center;
            mesh.SetNextVertex(new Vertex { position = new Vector3(center.x, center.y, Vertex.nearZ), tint = UiPalette.Ember });
            var edge = UiPalette.Ember;
            edge.a = 0f;
            for (var i = 0; i < sides; i++)
            {
                var angle = i * Mathf.PI * 2f / sides;
                // contentRect.center equals half the element's size, so using its x and y as radii
                // makes the ellipse fill the element's box.
                var point = center + new Vector2(Mathf.Cos(angle) * center.x, Mathf.Sin(angle) * center.y);
                mesh.SetNextVertex(new Vertex { position = new Vector3(point.x, point.y, Vertex.nearZ), tint = edge });
            }
            for (var i = 0; i < sides; i++)
            {
                mesh.SetNextIndex(0);
                mesh.SetNextIndex((ushort)(i + 1));
                // The modulo closes the fan. With 24 sides, the last triangle (i=23) uses rim
                // vertices 24 and 1.
                mesh.SetNextIndex((ushort)((i + 1) % sides + 1));
            }
        }
    }

    /// <summary>
    /// A cloth grid textured with the element's background image. It is re-meshed on every Tick, so
    /// the sway is computed at draw time from the stored time.
    /// </summary>
    private sealed class BannerCloth : VisualElement
    {
        private readonly float _phase;
        private float _time;

        public BannerCloth(float phase)
        {
            pickingMode = PickingMode.Ignore;
            _phase = phase;
            generateVisualContent += Draw;
        }
        public void Tick(float time)
        {
            _time = time;
            MarkDirtyRepaint();
        }
        private void Draw(MeshGenerationContext context)
        {
            const int columns = 8, rows = 24;
            var texture = resolvedStyle.backgroundImage.texture;
            if (texture == null || layout.width <= 0f || layout.height <= 0f) return;
            // An 8×24 grid gives 9×25=225 vertices and 8×24×2=384 triangles, which is 1152
            // indices. This stays well inside the ushort index range used below.
            var mesh = context.Allocate((columns + 1) * (rows + 1), columns * rows * 6, texture);
            var uv = mesh.uvRegion;
            for (var row = 0; row <= rows; row++)
            for (var column = 0; column <= columns; column++)
            {
                var across = column / (float)(columns);
                var along = row / (float)(rows);
                // Squaring the distance down the banner keeps the top edge pinned and makes the
                // sway grow toward the tail. At halfway down, reveal is only 0.25.
                var reveal = along * along;
                var drift = (Mathf.Sin(_time * 1.05f + along * 3.2f + _phase) * 9f
                    + Mathf.Sin(_time * 1.8f + along * 5f + _phase) * 2.5f) * reveal * layout.width / 95f;
                var tailRipple = Mathf.Sin(across * Mathf.PI) * Mathf.Sin(_time * 1.4f + along * 5f + _phase) * reveal;
                // Maps the grid onto a fixed sub-rectangle of the banner texture, with v flipped,
                // so only that region of the image is stretched over the cloth.
                var source = new Vector2((130f + across * 473f) / 724f, 1f - (74f + along * 1997f) / 2172f);
                var tint = UiPalette.IntroGlint;
                // Darkens the colour channels by up to 14% along a moving fold; alpha is
                // untouched, and the shading also fades in with reveal.
                var drape = 1f - 0.07f * (1f + Mathf.Sin(across * Mathf.PI * 2f + _time * 1.4f + along * 4f)) * reveal;
                tint.r *= drape; tint.g *= drape; tint.b *= drape;
                mesh.SetNextVertex(new Vertex
                {
                    position = new Vector3(across * layout.width + drift + tailRipple * 3f, along * layout.height + tailRipple * 2f, Vertex.nearZ),
                    uv = uv.position + Vector2.Scale(source, uv.size),
                    tint = tint
                });
            }
            for (var row = 0; row < rows; row++)
            for (var column = 0; column < columns; column++)
            {
                // Vertices are stored row by row, so a and b are neighbours on one row and c and d
                // sit directly below them. Each grid cell becomes the two triangles a-b-c and
                // b-d-c.
                var a = (ushort)(row * (columns + 1) + column);
                var b = (ushort)(a + 1);
                var c = (ushort)(a + columns + 1);
                var d = (ushort)(c + 1);
                mesh.SetNextIndex(a); mesh.SetNextIndex(b); mesh.SetNextIndex(c);
                mesh.SetNextIndex(b); mesh.SetNextIndex(d); mesh.SetNextIndex(c);
            }
        }
    }

    /// <summary>
    /// Draws two tilted elliptical rings in a 260-unit-wide design space. Each instance draws only
    /// the half of each ring that belongs to its layer, as set by front.
    /// </summary>
    private sealed class CrystalOrbit : VisualElement
    {
        private readonly bool _front;
        private float _time;

        public CrystalOrbit(bool front)
        {
            pickingMode = PickingMode.Ignore;
            usageHints = UsageHints.GroupTransform;
            _front = front;
            generateVisualContent += Draw;
        }
        public void Tick(float time)
        {
            _time = time;
            MarkDirtyRepaint();
        }
        private void Draw(MeshGenerationContext context)
        {
            var painter = context.painter2D;
            var scale = layout.width / 260f;
            // Before layout the width is zero, so nothing is drawn.
            if (scale <= 0f) return;
            for (var ring = 0; ring < 2; ring++)
            {
                // Ring 0 runs forward and ring 1 backward. The 2.7 offset keeps their bright
                // points apart.
                var offset = _time * (ring == 0 ? 0.85f : -0.65f) + ring * 2.7f;
                var tilt = (ring == 0 ? -0.15f : 0.18f) + Mathf.Sin(_time * 0.3f + ring) * 0.055f;
                const int segments = 48;
                for (var segment = 0; segment < segments; segment++)
                {
                    var angle = segment * Mathf.PI * 2f / segments;
                    // Segments whose angle falls on the sine-positive side go to the front
                    // instance and the rest to the back one. Each segment is therefore drawn
                    // exactly once across the pair.
                    if ((Mathf.Sin(angle + 0.06f) >= 0f) != _front) continue;
                    var a = Point(angle, ring, tilt, scale);
                    var b = Point((segment + 1) * Mathf.PI * 2f / segments, ring, tilt, scale);
                    var direction = ring == 0 ? 1f : -1f;
                    // Brightness falls off with the angular distance behind the moving point,
                    // wrapped into 0 to 2π. It is 1 at the point itself and e^−2.4≈0.09 one radian
                    // behind it, giving a fading trail.
                    var transit = Mathf.Exp(-Mathf.Repeat((offset - angle) * direction, Mathf.PI * 2f) * 2.4f);
                    // Highlight varies from 0.35 to 1 twice around the ring, which adds fixed
                    // bright arcs on top of the moving trail.
                    var highlight = 0.35f + 0.65f * Mathf.Pow(0.5f + 0.5f * Mathf.Sin(angle * 2f + ring), 2f);
                    var ember = UiPalette.Ember;
                    ember.a = (0.025f + transit * 0.055f) * highlight;
                    painter.strokeColor = ember;
                    painter.lineWidth = (3f + transit) * scale;
                    painter.BeginPath(); painter.MoveTo(a); painter.LineTo(b); painter.Stroke();
                    var coreGlint = UiPalette.CritText;
                    coreGlint.a = (0.09f + transit * 0.27f) * highlight;
                    painter.strokeColor = coreGlint;
                    painter.lineWidth = (0.65f + transit * 0.35f) * scale;
                    painter.BeginPath(); painter.MoveTo(a); painter.LineTo(b); painter.Stroke();
                }
                // The bright point uses the same side test as the segments, so it hands over
                // between the back and front instances as it circles.
                if ((Mathf.Sin(offset) >= 0f) == _front)
                {
                    var star = Point(offset, ring, tilt, scale);
                    var glint = UiPalette.IntroGlint;
                    glint.a = 0.55f;
                    painter.fillColor = glint;
                    painter.BeginPath(); painter.Arc(star, 1.35f * scale, Angle.Degrees(0f), Angle.Degrees(360f)); painter.Fill();
                }
            }
        }
        /// <summary>
        /// Returns a point on an ellipse: 74×20 for ring 0 and 87×27 for ring 1. The point is
        /// rotated by tilt, centred at x 130 and y 101 or 121, and scaled to the element.
        /// </summary>
        private static Vector2 Point(float angle, int ring, float tilt, float scale)
        {
            var x = Mathf.Cos(angle) * (ring == 0 ? 74f : 87f);
            var y = Mathf.Sin(angle) * (ring == 0 ? 20f : 27f);
            return new Vector2(130f + x * Mathf.Cos(tilt) - y * Mathf.Sin(tilt), 110f + (ring == 0 ? -9f : 11f) + x * Mathf.Sin(tilt) + y * Mathf.Cos(tilt)) * scale;
        }
    }

    /// <summary>
    /// Ten sparks rise and fade in a loop, in a 320-unit-wide design space. They are computed fresh
    /// from time on each repaint, with no stored particle state.
    /// </summary>
    private sealed class CrystalMotes : VisualElement
    {
        private float _time;

        public CrystalMotes()
        {
            pickingMode = PickingMode.Ignore;
            generateVisualContent += Draw;
        }
        public void Tick(float time)
        {
            _time = time;
            MarkDirtyRepaint();
        }
        private void Draw(MeshGenerationContext context)
        {
            var painter = context.painter2D;
            var scale = layout.width / 320f;
            if (scale <= 0f) return;
            for (var index = 0; index < 10; index++)
            {
                // Gives each index a fixed value in the range 0 to 1, which sets its column,
                // lifetime and size.
                var seed = Mathf.Repeat(Mathf.Sin(index * 17.13f + 2.1f) * 4375.5f, 1f);
                // Each mote cycles over a period of 4.5 to 7.5 seconds, and consecutive indices
                // start 0.183 of a cycle apart.
                var life = Mathf.Repeat(_time / (4.5f + seed * 3f) + index * 0.183f, 1f);
                // Opacity is zero at birth and at death and peaks mid-life, so the wrap back to
                // the bottom is invisible.
                var fade = Mathf.Sin(life * Mathf.PI);
                var center = new Vector2(70f + seed * 180f + Mathf.Sin(_time * 0.9f + index * 2.4f) * (9f + life * 9f), 335f - life * 285f) * scale;
                var halo = UiPalette.Ember;
                halo.a = fade * 0.1f;
                painter.fillColor = halo;
                painter.BeginPath(); painter.Arc(center, (3.5f + seed) * scale, Angle.Degrees(0f), Angle.Degrees(360f)); painter.Fill();
                // Motes 0, 3, 6 and 9 use IntroGlint and the rest use CritText. Motes 0, 4 and 8
                // also get an 8-unit vertical streak.
                var sparkGlint = index % 3 == 0 ? UiPalette.IntroGlint : UiPalette.CritText;
                sparkGlint.a = fade * 0.42f;
                painter.fillColor = sparkGlint;
                painter.BeginPath(); painter.Arc(center, (0.85f + seed * 0.8f) * scale, Angle.Degrees(0f), Angle.Degrees(360f)); painter.Fill();
                if (index % 4 == 0)
                {
                    painter.strokeColor = sparkGlint;
                    painter.lineWidth = 0.8f * scale;
                    painter.BeginPath(); painter.MoveTo(center - new Vector2(0f, 4f * scale)); painter.LineTo(center + new Vector2(0f, 4f * scale)); painter.Stroke();
                }
            }
        }
    }

    /// <summary>
    /// Supplies 23 outline points in art pixels and 21 triangles, mostly fanned around points 22
    /// and 11. Every index refers to one of points 0–22.
    /// </summary>
    private void AddForegroundStone()
    {
        // Fixed-index face of the top-right crystal, drawn over the background artwork.
        AddStoneFace(new[] {
            new Vector2(1267.5f, 186f), new Vector2(1307f, 199.5f), new Vector2(1331f, 261f), new Vector2(1324f, 271f),
            new Vector2(1343.5f, 297f), new Vector2(1353.5f, 351.5f), new Vector2(1344.5f, 363f), new Vector2(1368f, 387f),
            new Vector2(1371f, 418f), new Vector2(1384f, 493f), new Vector2(1389f, 535.5f), new Vector2(1376f, 560.5f),
            new Vector2(1362f, 573.5f), new Vector2(1319f, 576.5f), new Vector2(1275.5f, 558.5f), new Vector2(1275.5f, 480f),
            new Vector2(1283.5f, 441f), new Vector2(1284.5f, 384f), new Vector2(1286f, 354.5f), new Vector2(1286f, 308.5f),
            new Vector2(1257f, 275f), new Vector2(1247.5f, 256.5f), new Vector2(1252f, 194f)
        }, new ushort[] {
            22,0,1, 22,1,2, 22,2,3, 22,3,4, 22,4,5, 22,5,6, 6,7,8, 22,6,8, 22,8,9, 22,9,10,
            22,10,11, 11,12,13, 11,13,14, 11,14,15, 11,15,16, 11,16,17, 11,17,18, 11,18,19, 22,11,19, 22,19,20, 20,21,22
        });
    }

    private void AddStoneFace(Vector2[] points, ushort[] triangles)
    {
        // The face draws from the artwork's texture, so it is given _art itself.
        var face = new StoneFace(_art, points, triangles);
        Place(face, new Rect(0f, 0f, ArtWidth, ArtHeight));
        _art.Add(face);
    }

    private BannerCloth Banner(Rect source, float phase)
    {
        var banner = new BannerCloth(phase);
        banner.AddToClassList("m-title-banner");
        Place(banner, source);
        _art.Add(banner);
        return banner;
    }

    private CrystalOrbit Orbit(bool front)
    {
        var orbit = new CrystalOrbit(front);
        Place(orbit, new Rect(1104f, 276f, 260f, 220f));
        _magic.Add(orbit);
        return orbit;
    }

    /// <summary>
    /// Converts a rectangle in art pixels into percentages of the art size, so the child tracks the
    /// artwork as FitArtwork rescales it. Example: banner 0's x of 835 becomes about 49.94% left.
    /// </summary>
    private static void Place(VisualElement element, Rect source)
    {
        element.style.position = Position.Absolute;
        element.style.left = Length.Percent(source.x / ArtWidth * 100f);
        element.style.top = Length.Percent(source.y / ArtHeight * 100f);
        element.style.width = Length.Percent(source.width / ArtWidth * 100f);
        element.style.height = Length.Percent(source.height / ArtHeight * 100f);
    }

    private const float ArtWidth = 1672f;
    private const float ArtHeight = 940f;
    private readonly VisualElement _art;
    private readonly VisualElement _crystal, _magic;
    private readonly CrystalOrbit _backOrbit, _frontOrbit;
    private readonly CrystalMotes _motes;
    private readonly VisualElement[] _lights = new VisualElement[6];
    private readonly BannerCloth[] _banners = new BannerCloth[2];
    private float _nextTick;
}

/// <summary>
/// Text and styling for the player's achievement title. Below floor 12 the title is the
/// name alone; from floor 12 up it is framed by ember-coloured bullets.
/// </summary>
public static class TitleText
{
    /// <summary>Null-safe <see cref="PlayerLook.Title"/>.</summary>
    public static string Of(PlayerLook look) => Of(look?.Title);

    /// <summary>Name only; "" for a null or unknown title.</summary>
    public static string Of(string titleId) => AchievementCatalog.Get(titleId)?.Name ?? "";

    /// <summary>
    /// Cached after the first read of GoldBullet and reused for every later title.
    /// </summary>
    private static string _goldBullet;

    /// <summary>The ember-coloured bullet markup, built once.</summary>
    private static string GoldBullet =>
        _goldBullet ??= $"<color=#{ColorUtility.ToHtmlStringRGB(UiPalette.Ember)}>•</color>";

    /// <summary>The name alone below floor 12, framed by bullets from 12 up.
    /// Null/unknown title -> "".</summary>
    public static string Display(string titleId)
    {
        var def = AchievementCatalog.Get(titleId);
        // The catalog definition's Floor picks the format, so a floor-11 title shows its plain
        // name and a floor-12 title is framed by bullets.
        return def == null
            ? ""
            : def.Floor < 12 ? def.Name : $"{GoldBullet}  {def.Name}  {GoldBullet}";
    }

    private static readonly string[] Modifiers =
    {
        "title-text--fire", "title-text--frost", "title-text--storm", "title-text--adept",
        "title-text--master", "title-text--archmage"
    };

    /// <summary>Applies the class and floor modifier classes to whatever element carries the name.</summary>
    public static void Style(VisualElement label, string titleId)
    {
        // All modifier classes and any inline colour are cleared first, so a reused label never
        // carries classes from a previous title.
        foreach (var m in Modifiers) label.RemoveFromClassList(m);
        label.style.color = StyleKeyword.Null;
        var def = AchievementCatalog.Get(titleId);
        // An unknown title removes the base classes too, leaving the label unstyled.
        label.EnableInClassList("title-text", def != null);
        label.EnableInClassList("t-display", def != null);
        if (def == null) return;
        var magister = def.Floor >= 12;
        // Cryomancer maps to frost and Stormcaller to storm; any other class falls back to fire.
        label.AddToClassList(def.Class == Sim.ClassId.Cryomancer ? "title-text--frost"
            : def.Class == Sim.ClassId.Stormcaller ? "title-text--storm" : "title-text--fire");
        // Floors 12 and up get archmage, 8 to 11 get master and lower floors get adept. For
        // example, a floor-10 title is styled master but Display shows it without bullets.
        label.AddToClassList(magister ? "title-text--archmage" : def.Floor >= 8 ? "title-text--master" : "title-text--adept");
    }
}
}
