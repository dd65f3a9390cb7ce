using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.UIElements;
using UiPalette = Conflux.Presentation.UiPalette;

namespace Conflux.UI;

/// <summary>
/// The animated ornament under a floor's intro title: a glowing rule with a
/// theme-specific emblem in its centre.
/// </summary>
public sealed class FloorIntroOrnament : VisualElement
{
    RoomTheme _theme; float _time;

    /// <summary>A scene-local glow crest, orbit, forge ascent, or catacomb seal.</summary>
    public FloorIntroOrnament()
    {
        pickingMode = PickingMode.Ignore;
        AddToClassList("floor-intro-ornament");
        generateVisualContent += Draw;
    }

    /// <summary>Repaint only when the theme changes or the ornament visibly advances.</summary>
    public void Show(RoomTheme theme, float time)
    {
        // Show is called every frame, so an unchanged theme and time skip the repaint; without
        // this the mesh would be rebuilt each frame even while nothing moves.
        if (_theme == theme && Mathf.Approximately(_time, time)) return;
        _theme = theme; _time = time; MarkDirtyRepaint();
    }

    private static Color Alpha(Color color, float alpha)
    {
        color.a = alpha;
        return color;
    }

    private static void Line(Painter2D p, Vector2 a, Vector2 b, Color color, float width = 1.2f)
    {
        p.lineWidth = width; p.strokeColor = color;
        p.BeginPath(); p.MoveTo(a); p.LineTo(b); p.Stroke();
    }

    private static void GlowLine(Painter2D p, Vector2 a, Vector2 b, Color color)
    {
        Line(p, a, b, Alpha(color, 0.1f), 7f);
        Line(p, a, b, Alpha(color, 0.2f), 3f);
        Line(p, a, b, Alpha(color, 0.85f));
    }

    private static void Diamond(Painter2D p, Vector2 at, float radius, Color color)
    {
        p.fillColor = color;
        p.BeginPath();
        p.MoveTo(at + Vector2.up * radius); p.LineTo(at + Vector2.right * radius);
        p.LineTo(at + Vector2.down * radius); p.LineTo(at + Vector2.left * radius);
        p.ClosePath(); p.Fill();
    }

    private void Flow(Painter2D p, Vector2 center, float cyclesPerSecond, Color color, bool inward = false)
    {
        // The phase runs 0..1 once per cycle; at 0.65 cycles per second one pulse crosses the rule
        // in about 1.54s.
        float phase = Mathf.Repeat(_time * cyclesPerSecond, 1f);
        // travel is the span from 20 px beside the centre to 16 px short of each edge; on a 400 px
        // ornament it is 400 * 0.5 - 36 = 164 px.
        float travel = contentRect.width * 0.5f - 36f;
        // The sine envelope fades the pulse in and out, so it is invisible at both phase 0 and
        // phase 1 and the jump back to the start does not show.
        float envelope = Mathf.Sin(phase * Mathf.PI);
        for (int side = -1; side <= 1; side += 2)
        {
            float head = phase * travel;
            for (int segment = 0; segment < 7; segment++)
            {
                // Seven 5 px segments trail 35 px behind the head, clamped to the rule, so near
                // the start some of them fall before 0 and are skipped.
                float from = Mathf.Clamp(head - 35f + segment * 5f, 0f, travel);
                float to = Mathf.Clamp(head - 30f + segment * 5f, 0f, travel);
                if (to <= from) continue;
                // inward mirrors the distance so the pulse runs from the outer ends toward the
                // centre instead of outward.
                Vector2 a = center + Vector2.right * (side * (20f + (inward ? travel - from : from)));
                Vector2 b = center + Vector2.right * (side * (20f + (inward ? travel - to : to)));
                // Segments brighten toward the head: the rearmost has 1/7 of the envelope and the
                // one at the head has all of it.
                float strength = (segment + 1) / 7f * envelope;
                Line(p, a, b, Alpha(color, strength * 0.18f), 8f);
                Line(p, a, b, Alpha(color, strength), 2.1f);
            }
            Vector2 at = center + Vector2.right * (side * (20f + (inward ? travel - head : head)));
            Diamond(p, at, 2.6f, Alpha(color, envelope));
        }
    }

    /// <summary>
    /// Nothing is drawn until layout gives the element a width; every position below is measured
    /// from contentRect, so a zero width would put the rule ends at negative x.
    /// </summary>
    private void Draw(MeshGenerationContext context)
    {
        if (contentRect.width <= 0f) return;
        Painter2D p = context.painter2D;
        var center = new Vector2(contentRect.width * 0.5f, 25f);
        Color accent = FloorIntroLook.AccentColor(_theme);
        p.lineCap = LineCap.Round;
        GlowLine(p, new Vector2(16f, center.y), center + Vector2.left * 20f, accent);
        GlowLine(p, center + Vector2.right * 20f, new Vector2(contentRect.width - 16f, center.y), accent);
        Diamond(p, new(12f, center.y), 2f, accent);
        Diamond(p, new(contentRect.width - 12f, center.y), 2f, accent);

        switch (_theme)
        {
            case RoomTheme.Sanctum:
                Flow(p, center, 0.65f, UiPalette.SanctumIntroFlow);
                p.strokeColor = Alpha(accent, 0.65f + 0.1f * Mathf.Sin(_time * 2f));
                p.lineWidth = 1.3f; p.BeginPath();
                p.Arc(center, 9f + Mathf.Sin(_time * 3f) * 1.2f,
                    Angle.Degrees(0), Angle.Degrees(360));
                p.Stroke();
                Diamond(p, center, 5f, FloorIntroLook.TitleColor(_theme));
                for (int i = 0; i < 4; i++)
                {
                    float a = i * Mathf.PI * 0.5f + _time * 0.7f;
                    var d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                    Line(p, center + d * 12f, center + d * 16f, Alpha(accent, 0.65f));
                }
                break;
            case RoomTheme.Forge:
                Flow(p, center, 0.95f, UiPalette.ForgeIntroFlow);
                p.fillColor = accent; p.BeginPath();
                p.MoveTo(center + new Vector2(-6f, 5f)); p.LineTo(center + new Vector2(-4f, -3f));
                p.LineTo(center + new Vector2(Mathf.Sin(_time * 7f) * 1.2f,
                    -12f + Mathf.Sin(_time * 11f) * 2f));
                p.LineTo(center + new Vector2(3f, -3f)); p.LineTo(center + new Vector2(6f, -6f));
                p.LineTo(center + new Vector2(7f, 5f)); p.LineTo(center + new Vector2(0f, 10f));
                p.ClosePath(); p.Fill();
                Diamond(p, center + new Vector2(0f, 3f), 3f, FloorIntroLook.TitleColor(_theme));
                for (int i = 0; i < 5; i++)
                {
                    float phase = Mathf.Repeat(_time * 0.4f + i * 0.217f, 1f);
                    float x = center.x + (i - 2) * 58 + Mathf.Sin(phase * 4f + i) * 4f;
                    Diamond(p, new(x, center.y - phase * 20f), 2f,
                        Alpha(accent, Mathf.Sin(phase * Mathf.PI) * 0.95f));
                }
                break;
            case RoomTheme.Library:
                GlowLine(p, center + new Vector2(3f, -12f), center + new Vector2(-5f, 1f), accent);
                GlowLine(p, center + new Vector2(-5f, 1f), center + new Vector2(5f, -1f), accent);
                GlowLine(p, center + new Vector2(5f, -1f), center + new Vector2(-3f, 12f), accent);
                // The sweep runs from x = 24 to 72 px short of the right edge, and the last of the
                // seven 7 px zigzag pieces ends 49 px past sweep, so the spark stays inside the
                // rule.
                float sweep = 24f + Mathf.Repeat(_time * 0.55f, 1f) * (contentRect.width - 96f);
                for (int i = 0; i < 7; i++)
                {
                    float x = sweep + i * 7;
                    // Pieces within 23 px of the centre are skipped so the spark never crosses the
                    // bolt emblem.
                    if (Mathf.Abs(x - center.x) < 23f) continue;
                    float y = center.y + Mathf.Sin(i * 2.4f + _time * 14f) * 3f;
                    Line(p, new(x, y), new(x + 7f,
                        center.y + Mathf.Sin((i + 1) * 2.4f + _time * 14f) * 3f),
                        Alpha(FloorIntroLook.TitleColor(_theme), 0.75f),
                        1.4f);
                }
                break;
            case RoomTheme.Catacomb:
                Flow(p, center, 0.55f, UiPalette.CatacombIntroFlow, true);
                for (int i = 0; i < 6; i++)
                {
                    float angle = i * Mathf.PI / 3f + _time * 0.2f;
                    var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                    var normal = new Vector2(-dir.y, dir.x);
                    Line(p, center, center + dir * 12f, accent, 1.5f);
                    Line(p, center + dir * 7f, center + dir * 9f + normal * 3f, accent, 1.2f);
                    Line(p, center + dir * 7f, center + dir * 9f - normal * 3f, accent, 1.2f);
                }
                for (int i = 0; i < 6; i++)
                {
                    // Three seals sit on each side at 42, 89 and 136 px from the centre, mirrored
                    // left and right.
                    float x = center.x + (i < 3 ? -1 : 1) * (42 + i % 3 * 47);
                    float size = 4.5f + Mathf.Sin(_time * 3f - i) * 1.5f;
                    Line(p, new(x, center.y), new(x - size, center.y - size), Alpha(accent, 0.7f), 1.2f);
                    Line(p, new(x, center.y), new(x + size, center.y + size), Alpha(accent, 0.7f), 1.2f);
                    // Raising the clamped sine to the 6th power keeps each glint dark most of the
                    // time, with a short bright flash once per cycle.
                    float glint = Mathf.Pow(Mathf.Max(0f,
                        Mathf.Sin(_time * 2.2f - i * 0.8f)), 6f);
                    Diamond(p, new(x, center.y), 2.5f, Alpha(UiPalette.IntroGlint, glint * 0.75f));
                }
                break;
        }
    }
}

public sealed class FloorIntroTitle : VisualElement
{
    readonly Label _floor, _theme;
    readonly FloorIntroOrnament _ornament;
    int _shownFloor; RoomTheme _shownTheme;
    SimWorld _world;
    int _entryEndTick;
    float _revealedAt = float.NaN;

    /// <summary>A transient chapter card over the first frames of a started floor.</summary>
    public FloorIntroTitle()
    {
        name = "floor-intro";
        pickingMode = PickingMode.Ignore;
        AddToClassList("floor-intro");
        _floor = new Label { pickingMode = PickingMode.Ignore };
        _floor.AddToClassList("floor-intro-number");
        _theme = new Label { pickingMode = PickingMode.Ignore };
        _theme.AddToClassList("t-display"); _theme.AddToClassList("floor-intro-theme");
        _ornament = new FloorIntroOrnament();
        Add(_floor); Add(_theme); Add(_ornament);
        style.display = DisplayStyle.None;
    }

    /// <summary>
    /// tick is fractional so the fade and the ornament can animate between simulation ticks.
    /// </summary>
    public void Show(SimWorld world, float tick, bool sceneRevealed, bool covered)
    {
        bool active = world != null && FloorIntroRules.Active(world, (SimScalar)world.Tick);
        // A different world or a moved wave start means a new floor entry, so the reveal time has
        // to be taken again.
        if (!active || _world != world || _entryEndTick != world.Director.WaveStartTick)
        {
            _world = active ? world : null;
            _entryEndTick = active ? world.Director.WaveStartTick : 0;
            _revealedAt = float.NaN;
        }
        // The reveal time is cleared while the scene is hidden, so the fade starts from the moment
        // the scene actually appears and not from when the floor began.
        if (!sceneRevealed) _revealedAt = float.NaN;
        bool shown = active && sceneRevealed && !covered;
        style.display = shown ? DisplayStyle.Flex : DisplayStyle.None;
        if (!shown) return;
        RunState run = world.Run;
        // The labels and text shadow are rebuilt only when the floor or theme changes, not on
        // every call.
        if (_shownFloor != run.Floor || _shownTheme != run.Layout.Theme)
        {
            _floor.text = "Floor " + run.Floor;
            _theme.text = FloorIntroLook.ThemeTitle(run.Layout.Theme);
            _theme.style.color = FloorIntroLook.TitleColor(run.Layout.Theme);
            Color glow = FloorIntroLook.AccentColor(run.Layout.Theme); glow.a = 0.5f;
            _theme.style.textShadow = new TextShadow
            {
                offset = Vector2.zero, blurRadius = 10f, color = glow,
            };
            _shownFloor = run.Floor; _shownTheme = run.Layout.Theme;
        }
        float elapsed = (float)FloorIntroRules.Elapsed(world, SimScalar.FromSingle(tick));
        // The first shown frame records its elapsed time; TitleOpacity then measures the fade from
        // that point rather than from the start of the entry.
        if (float.IsNaN(_revealedAt)) _revealedAt = elapsed;
        style.opacity = FloorIntroLook.TitleOpacity(elapsed, _revealedAt);
        _ornament.Show(run.Layout.Theme, elapsed);
    }
}

/// <summary>
/// The game's pointer: the cursor art with a high-contrast outline baked around
/// it once, so it reads on bright and dark floors alike.
/// </summary>
public static class GameCursor
{
    public const string ResourceName = "cursor-dart5";
    /// <summary>
    /// The padding has to be at least the outline radius, because the outline is drawn in the
    /// border this padding adds around the art.
    /// </summary>
    public const int OutlinePadding = 6;
    const int LightOutline = 3;
    static Texture2D _combatCursor;

    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] static extern int GetSystemMetricsForDpi(int index, uint dpi);
    [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr window);
    [DllImport("user32.dll")] static extern IntPtr GetActiveWindow();
    const int SmCxCursor = 13; // SM_CXCURSOR

    /// <summary>The arrow's tip in the padded texture.</summary>
    public static Vector2 Hotspot => new(OutlinePadding, OutlinePadding);

    /// <summary>
    /// The size the system will scale the cursor texture to: the active window's
    /// per-DPI cursor metric, else the process-wide metric, else
    /// <paramref name="textureWidth"/>.
    /// </summary>
    public static float ShownSize(int textureWidth)
    {
        int metric = WindowsCursorSize();
        return metric > 0 ? metric : textureWidth;
    }

    /// <summary>
    /// The result is 0 when no metric can be read, so ShownSize falls back to the texture width.
    /// </summary>
    static int WindowsCursorSize()
    {
        try
        {
            // GetDpiForWindow returns 0 when there is no valid window, for example before one is
            // active; that falls through to the process-wide metric.
            uint dpi = GetDpiForWindow(GetActiveWindow());
            if (dpi > 0) return GetSystemMetricsForDpi(SmCxCursor, dpi);
        }
        catch (Exception e) when (e is EntryPointNotFoundException or DllNotFoundException) { } // pre-1607 Windows, or no user32: fall through
        try { return GetSystemMetrics(SmCxCursor); }
        catch (Exception) { return 0; }
    }

    /// <summary>
    /// The sprite ringed by a light inner outline and a dark outer one, so it
    /// reads against any floor colour.
    /// </summary>
    public static Texture2D CreateHighContrast(Texture2D source)
    {
        var pixels = source.GetPixels();
        int width = source.width + OutlinePadding * 2;
        int height = source.height + OutlinePadding * 2;
        var output = new Color[width * height];

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int sourceX = x - OutlinePadding, sourceY = y - OutlinePadding;
                // Pixels of the art with alpha of at least 0.25 are copied as they are; fainter
                // pixels are counted as background and can take the outline.
                if (sourceX >= 0 && sourceX < source.width && sourceY >= 0 && sourceY < source.height &&
                    pixels[sourceY * source.width + sourceX].a >= 0.25f)
                {
                    output[y * width + x] = pixels[sourceY * source.width + sourceX];
                    continue;
                }

                // This finds the squared distance to the nearest solid pixel within a disc the
                // radius of the padding; it stays MaxValue when there is none, and such pixels are
                // left clear.
                int distance = int.MaxValue;
                for (int dy = -OutlinePadding; dy <= OutlinePadding; dy++)
                for (int dx = -OutlinePadding; dx <= OutlinePadding; dx++)
                {
                    int sx = sourceX + dx, sy = sourceY + dy, squared = dx * dx + dy * dy;
                    if (squared <= OutlinePadding * OutlinePadding && sx >= 0 && sx < source.width && sy >= 0 && sy < source.height &&
                        pixels[sy * source.width + sx].a >= 0.25f) distance = Mathf.Min(distance, squared);
                }

                // Within 3 px (squared distance 9 or less) the outline is light and out to 6 px
                // (36 or less) it is dark, which gives a light ring with a dark one outside it.
                output[y * width + x] = distance <= LightOutline * LightOutline ? UiPalette.CursorLight :
                    distance <= OutlinePadding * OutlinePadding ? UiPalette.CursorDark : UiPalette.Clear;
            }
        }

        // Point filtering keeps the outline edges hard, and clamp stops the edge pixels from
        // wrapping round.
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
        {
            name = "Combat cursor",
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave,
        };
        texture.SetPixels(output);
        texture.Apply();
        return texture;
    }

    // Loads the cursor art once before the first scene and hands the outlined
    // copy to the system cursor.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Apply()
    {
        var source = Resources.Load<Texture2D>(ResourceName);
        if (source == null)
        {
            Debug.LogError($"GameCursor: Resources/{ResourceName} is missing; the system cursor stays.");
            return;
        }
        // The texture is kept in a static field and hidden from unloading so the cursor still has
        // it after scene changes.
        _combatCursor = CreateHighContrast(source);
        Cursor.SetCursor(_combatCursor, Hotspot, CursorMode.Auto);
    }
}

/// <summary>
/// When an enemy's health bar shows, how full it is, and how its trailing
/// ghost drains.
/// </summary>
public static class HealthBarModel
{
    /// <summary>The ghost trail holds, then drains, so a lost point is felt rather than inferred.</summary>
    public const float TrailDelaySeconds = 0.4f;

    /// <summary>Trail drain in fill fraction per second; ~0.67s from 1 to 0.</summary>
    public const float TrailDrainPerSecond = 1.5f;

    /// <summary>Bar height above the enemy origin (metres).</summary>
    public const float HeightAboveHead = 0.4f;

    public const float ScreenMargin = 0.1f;

    /// <summary>
    /// Hidden until struck: an enemy never hit (infinite seconds since the hit)
    /// shows no bar; once hit, the bar stays shown.
    /// </summary>
    public static float Alpha(float secondsSinceHit) =>
        float.IsPositiveInfinity(secondsSinceHit) ? 0f : 1f;

    /// <summary>These kinds always show their bar.</summary>
    public static float Alpha(EnemyKind kind, float secondsSinceHit)
    {
        switch (kind)
        {
            case EnemyKind.Dummy:
            case EnemyKind.Anvil:
            case EnemyKind.Tome:
                return 1f;
        }
        return Alpha(secondsSinceHit);
    }

    /// <summary>A sealed tome's bar shows only inside its tome window.</summary>
    public static float Alpha(EnemyKind kind, float secondsSinceHit, bool tomeWindow) =>
        kind == EnemyKind.Tome && !tomeWindow ? 0f : Alpha(kind, secondsSinceHit);

    /// <summary>As above, with the tome window read from the boss state.</summary>
    public static float Alpha(EnemyKind kind, float secondsSinceHit, BossState boss) =>
        Alpha(kind, secondsSinceHit, boss != null && boss.InTomeWindow);

    /// <summary>Fill fraction of health against maximum health.</summary>
    public static float Fill(EnemyState enemy)
    {
        // A maximum of zero or less gives an empty bar rather than a division by zero.
        if (enemy.MaxHealth <= SimScalar.Zero) return 0f;
        return Mathf.Clamp01((float)(enemy.Health / enemy.MaxHealth));
    }

    /// <summary>The ward's fill against the same maximum as the bar.</summary>
    public static float Ward(EnemyState enemy)
    {
        if (enemy.MaxHealth <= SimScalar.Zero) return 0f;
        return Mathf.Clamp01((float)(enemy.Ward / enemy.MaxHealth));
    }

    /// <summary>
    /// The trailing ghost, moved as a plain float toward the live ratio: held
    /// through the delay, then draining at <see cref="TrailDrainPerSecond"/>,
    /// never below the live fill. A rise is taken at once (healing).
    /// </summary>
    public static float Trail(float trail, float fill, float secondsSinceHit, float deltaTime)
    {
        // When the fill rises or is unchanged the trail snaps to it. While the hit is under 0.4s
        // old the trail holds; after that, at 60 fps, it drops 1.5 / 60 = 0.025 a frame.
        if (fill >= trail) return fill;
        if (secondsSinceHit < TrailDelaySeconds) return trail;
        return Mathf.Max(fill, trail - TrailDrainPerSecond * deltaTime);
    }

    /// <summary>
    /// The part of a tick window still remaining: full at its start, empty at
    /// its end.
    /// </summary>
    public static float RingFraction(int startTick, int endTick, float tick) =>
        endTick > startTick ? Mathf.Clamp01((endTick - tick) / (endTick - startTick)) : 0f;

    /// <summary>True when the projected point is in front of the camera and near the screen.</summary>
    public static bool OnScreen(Vector3 viewport) =>
        viewport.z > 0f &&
        viewport.x >= -ScreenMargin && viewport.x <= 1f + ScreenMargin &&
        viewport.y >= -ScreenMargin && viewport.y <= 1f + ScreenMargin;
}

/// <summary>
/// Blurs a panel about to be hidden while focus is inside it: a hidden focused
/// control must never stay tab-reachable.
/// </summary>
public static class HubPanels
{
    public static void BlurWithin(VisualElement element)
    {
        // The focused element has to be read before the panel is hidden; an element that is not on
        // a panel has no focus controller, and then nothing happens.
        if (element?.panel?.focusController?.focusedElement is VisualElement focused && element.Contains(focused))
            focused.Blur();
    }
}

/// <summary>
/// The join code to read out to others: a caption, the code as keycaps, and
/// one button that copies it.
/// </summary>
public sealed class CodeDisplay : VisualElement
{
    public const string CopyText = "Copy";
    public const string CopiedText = "Copied!";
    public const long CopiedMs = 1500;

    /// <summary>The reset is stored and rescheduled: a second copy inside the 1.5s
    /// restarts the wait from that click.</summary>
    UnityEngine.UIElements.IVisualElementScheduledItem _revert;

    public string Code { get; private set; } = string.Empty;

    public CodeDisplay(Action copy)
    {
        pickingMode = PickingMode.Ignore;
        AddToClassList("code-display");
        Caption = MenuKit.Text("code-caption", "JOIN CODE");
        Add(Caption);
        Caps = new VisualElement { pickingMode = PickingMode.Ignore };
        Caps.AddToClassList("code-caps");
        Add(Caps);
        Copy = MenuKit.ButtonFor(CopyText, () =>
        {
            copy?.Invoke();
            Copy.Text = CopiedText;
            // A single scheduled item is made once and then reused, so ExecuteLater moves the
            // reset instead of queuing a second one that could cut the text short.
            _revert ??= schedule.Execute(() => Copy.Text = CopyText);
            _revert.ExecuteLater(CopiedMs);
        }, false, false);
        Copy.AddToClassList("code-copy");
        Add(Copy);
    }

    /// <summary>The "JOIN CODE" caption above the code.</summary>
    public Label Caption { get; }
    public VisualElement Caps { get; }
    public KitButton Copy { get; }

    public void SetCode(string code)
    {
        code ??= string.Empty;
        // An unchanged code keeps the caps as they are, so they are not rebuilt every time the
        // code is set.
        if (code == Code) return;
        Code = code;
        Caps.Clear();
        foreach (char c in code)
        {
            var cap = new KeyCap(c.ToString());
            cap.AddToClassList("k-keycap--large");
            Caps.Add(cap);
        }
    }
}

/// <summary>
/// Entering someone else's code: six caps lighting in turn, under one field
/// taking every key.
/// </summary>
/// <remarks>
/// One <see cref="TextField"/>, never six boxes: the typed string is the truth
/// and six <see cref="KeyCap"/>s are its projection. Input is filtered to
/// letters and digits, uppercased, and capped at six.
/// </remarks>
public sealed class CodeEntry : VisualElement
{
    public const int Length = 6;

    /// <summary>
    /// The field limit is wider than six so that a pasted code wrapped in spaces or dashes still
    /// reaches Normalise whole.
    /// </summary>
    public TextField Field { get; } = new()
    {
        maxLength = 64,  // headroom for pasted text; Normalise trims to the join shape
        multiline = false,
        autoCorrection = false,
        keyboardType = UnityEngine.TouchScreenKeyboardType.ASCIICapable,
        hideMobileInput = false,
    };

    /// <summary>The row holding the caps and the field.</summary>
    public VisualElement Boxes { get; }
    public KitButton Join { get; }

    bool _focused;
    readonly KeyCap[] _caps = new KeyCap[Length];

    public event Action Changed;

    public CodeEntry(Action<string> join, bool withJoin = true)
    {
        AddToClassList("code-entry");
        Boxes = new VisualElement();
        Boxes.AddToClassList("code-entry-boxes");
        Add(Boxes);
        for (int i = 0; i < Length; i++)
        {
            _caps[i] = new KeyCap(string.Empty);
            _caps[i].AddToClassList("k-keycap--large");
            Boxes.Add(_caps[i]);
        }
        Field.AddToClassList("code-entry-field");
        Field.RegisterValueChangedCallback(_ => Normalise());
        // Enter submits the typed value, exactly what the Join button does.
        Field.RegisterCallback<KeyDownEvent>(e =>
        {
            if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                join?.Invoke(Value);
        }, TrickleDown.TrickleDown);
        // Every interaction puts the caret back at the end of the text.
        Field.RegisterCallback<KeyUpEvent>(_ => CaretToEnd(), TrickleDown.NoTrickleDown);
        Field.RegisterCallback<PointerUpEvent>(_ => CaretToEnd(), TrickleDown.NoTrickleDown);
        Field.RegisterCallback<FocusInEvent>(_ => { _focused = true; CaretToEnd(); Refresh(); }, TrickleDown.NoTrickleDown);
        Field.RegisterCallback<FocusOutEvent>(_ => { _focused = false; Refresh(); }, TrickleDown.NoTrickleDown);
        Boxes.Add(Field);
        if (withJoin)
        {
            Join = MenuKit.ButtonFor("Join", () => join?.Invoke(Value), true, false);
            Add(Join);
        }
        Refresh();
    }

    public string Value => Field.value ?? string.Empty;
    public bool Complete => Value.Length == Length;

    /// <summary>The text shown in one box.</summary>
    public string Box(int index) => _caps[index].Key;

    public void Clear() => Field.value = string.Empty;
    public void FocusField() => Field.Focus();

    void Normalise()
    {
        // Keep ASCII letters and digits only, upper-cased, at most six.
        string raw = Field.value ?? string.Empty;
        var builder = new StringBuilder(Length);
        foreach (char c in raw)
        {
            if (c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9')
            {
                // Characters after the sixth valid one are dropped. For example "ab-12 cd9"
                // becomes "AB12CD".
                if (builder.Length == Length) break;
                builder.Append(char.ToUpperInvariant(c));
            }
        }
        string normalised = builder.ToString();
        if (normalised != raw)
        {
            // Setting the value without notifying keeps this callback from running again on its
            // own output.
            Field.SetValueWithoutNotify(normalised);
            CaretToEnd();
            // The caret is moved again one frame later, because the field may put it back after
            // this callback returns.
            Field.schedule.Execute(CaretToEnd);
        }
        Refresh();
        Changed?.Invoke();
    }

    void CaretToEnd()
    {
        int end = Value.Length;
        Field.SelectRange(end, end);
    }

    void Refresh()
    {
        string value = Value;
        // While focused, the box where the next character goes is lit; a full
        // code keeps the last box lit.
        int emberIndex = Math.Min(value.Length, Length - 1);
        for (int i = 0; i < Length; i++)
        {
            _caps[i].Key = i < value.Length ? value[i].ToString() : string.Empty;
            _caps[i].EnableInClassList("k-keycap--ember", _focused && i == emberIndex);
        }
        // Join is null when it was built without the button; when it exists it is enabled only for
        // exactly six characters.
        Join?.SetEnabled(Complete);
    }
}
