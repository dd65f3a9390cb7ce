using System.Collections.Generic;
using Conflux.Presentation;
using Conflux.Sim;

using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI;

/// <summary>The revive marker: a revive icon and progress dial, riding edge-pinned above
/// the incapacitated player.
///
/// The dial is a <see cref="ReviveDial"/> element, the box is the toolkit's frame, and the pin is the same
/// <see cref="EdgePin"/> the floating numbers use - what lives here is which icon it carries and what the
/// dial says, and all of that is decided before this sees it.</summary>
public sealed class ReviveMarker
{
    public const float Height = 2.3f;
    public const float FadeSeconds = 0.25f;
    public const float IdleOpacity = 0.8f;

    private readonly VisualElement _icon;
    private float _shown;

    public ReviveMarker(VisualElement host, Sprite icon)
    {
        Root = new VisualElement { pickingMode = PickingMode.Ignore };
        Root.AddToClassList("revive-marker");

        Dial = new ReviveDial();
        Dial.AddToClassList("revive-dial");
        Root.Add(Dial);

        VisualElement badge = Kit.Framed(new VisualElement { pickingMode = PickingMode.Ignore }, ShapeKind.Hex);
        badge.AddToClassList("revive-badge");
        _icon = new VisualElement { pickingMode = PickingMode.Ignore };
        _icon.AddToClassList("revive-icon");
        if (icon != null)
        {
            _icon.style.backgroundImage = new StyleBackground(icon);
        }

        badge.Add(_icon);
        Root.Add(badge);
        Root.style.display = DisplayStyle.None;

        host.Add(Root);
        Pin = new EdgePin(Root, new Vector2(0.5f, 0.5f));
    }

    public VisualElement Root { get; }
    public ReviveDial Dial { get; }

    /// <summary>The edge placement this marker settles through. Shared with the floating numbers.</summary>
    public EdgePin Pin { get; }

    public void Show(Vector2 anchor, Rect safe, IReadOnlyList<Rect> blockers, bool on, float drawn, bool lifting, bool draining, float deltaTime)
    {
        // Moves at most deltaTime / 0.25 per call, so a full fade in or out takes a quarter
        // second; a deltaTime of 0.05 moves it 0.2.
        _shown = Mathf.MoveTowards(_shown, on ? 1f : 0f, deltaTime / FadeSeconds);
        // Below this threshold the fade counts as finished, so a fading marker hides instead of
        // lingering at near-zero opacity.
        if (_shown <= 0.001f)
        {
            Hide();
            return;
        }

        // Only on the frame the marker reappears: the pin is reset so it places fresh rather than
        // easing from where it was hidden.
        if (Root.style.display != DisplayStyle.Flex)
        {
            Root.style.display = DisplayStyle.Flex;
            Pin.Reset();
        }

        // While fading out the dial keeps its last value instead of taking the stale progress
        // passed in.
        if (on)
        {
            Dial.Set(drawn, draining);
        }

        Root.EnableInClassList("revive-marker--lifting", on && lifting);

        // Dimmed to 80% while idle, before the fade multiplies in: full while actively lifting or draining.
        Root.style.opacity = _shown * (on && !lifting && !draining ? IdleOpacity : 1f);
        Pin.Place(anchor, safe, blockers, immediateDodge: false);
    }

    /// <summary>Fades out without losing position.</summary>
    public void Hide()
    {
        _shown = 0f;
        if (Root.style.display != DisplayStyle.None)
        {
            Root.style.display = DisplayStyle.None;
        }
    }

    public void Remove() => Root.RemoveFromHierarchy();
}
