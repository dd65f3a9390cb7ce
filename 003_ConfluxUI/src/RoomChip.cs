using System;
using System.Globalization;

using Conflux.Sim;

using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI;

/// <summary>The room chip: one bordered box holding the room's place in the single map (Cave 4  Mine 1/3,
/// the type icon, the modifier icons) above a quieter line (the wave, an enemy countdown) - one read the
/// way the hold button's chip and its timer are.</summary>
public sealed class RoomChip : VisualElement
{
    private const int ModSlots = 5;

    private readonly RunIcons _runIcons;

    public RoomChip(RunIcons runIcons)
    {
        _runIcons = runIcons;
        pickingMode = PickingMode.Ignore;
        AddToClassList("room-chip");

        // The sim-pixel frame is drawn once and this chip changes every tick of combat: a live border would
        // be re-tessellated per repaint for no difference to the read.
        Body = Kit.Framed(new VisualElement { pickingMode = PickingMode.Ignore }, ShapeKind.Chamfer);
        Body.AddToClassList("room-chip-body");
        Add(Body);

        // The current encounter's type icon, above the location line - swapped per boss room.
        TypeIcon = new VisualElement { pickingMode = PickingMode.Ignore };
        TypeIcon.AddToClassList("room-type-icon");
        Body.Add(TypeIcon);

        // The reward the room settles on, to its right.
        RewardIcon = new VisualElement { pickingMode = PickingMode.Ignore };
        RewardIcon.AddToClassList("room-type-icon");
        RewardIcon.AddToClassList("room-reward-icon");
        Body.Add(RewardIcon);

        // The Difficulty modifiers' icons, above the location line - one per stacked modifier.
        ModIcons = new VisualElement { pickingMode = PickingMode.Ignore };
        ModIcons.AddToClassList("room-mod-icons");
        ModIcons.style.display = DisplayStyle.None;
        Body.Add(ModIcons);
        for (int index = 0; index < ModSlots; index++)
        {
            var box = new VisualElement { pickingMode = PickingMode.Ignore };
            box.AddToClassList("room-mod-icon");
            box.style.display = DisplayStyle.None;
            ModIcons.Add(box);
        }

        Where = Text(Body, "room-where");
        Wave = Text(Body, "room-wave");

        Enemies = Text(Body, "room-enemies");
        Enemies.style.display = DisplayStyle.None;

        Tip = new RoomTip(runIcons);
        Add(Tip);
    }

    public VisualElement Body { get; }
    public RoomTip Tip { get; }
    public VisualElement TypeIcon { get; }
    public VisualElement RewardIcon { get; }
    public VisualElement ModIcons { get; }
    public Label Where { get; }
    public Label Wave { get; }
    public Label Enemies { get; }

    /// <summary>The chip's own binding of the shared room state: the where/wave line and the modifier icons.
    /// Cached on the room and the wave so an unchanged line is not rewritten every frame - the
    /// wave line's strings are built fresh per call and would dirty the label each time otherwise.</summary>
    public void Show(RunState run, WaveDirector director, bool doorsShown, string waiting = null)
    {
        // Cache key over everything the lines and icons read; the two branches use different
        // components so a hub frame and a run frame are unlikely to collide. A hash collision
        // would skip one update.
        int key = run == null
            ? HashCode.Combine(-1, director?.Room ?? -2, director?.Wave ?? -2, director?.WaveCount ?? -2, director is { Cleared: true })
            : HashCode.Combine(run.Floor, run.Room, (int)run.Current.Reward, run.Finale, (int)run.Phase,
                director?.Wave ?? -2, director?.WaveCount ?? -2, HashCode.Combine(run.Current.GetHashCode(), doorsShown, run.DoorsLocked, waiting));
        if (key == _key)
        {
            return;
        }

        _key = key;
        if (run == null)
        {
            ShowText(HudModel.RoomText(director), string.Empty, null);
            // An empty spec hides the modifier icons in the hub.
            ShowModifiers(default);
            return;
        }

        // A non-empty waiting string replaces the wave line, as for a client waiting on the host's
        // countdown.
        string wave = string.IsNullOrEmpty(waiting) ? HudModel.RoomWave(run, director, doorsShown) : waiting;
        // The finale always shows the boss icon, whatever the room's own type.
        ShowText(HudModel.RoomWhere(run), wave, run.Finale ? RoomType.Boss : run.Type, run.Current.Reward);
        ShowModifiers(run.Current);
    }

    /// <summary>The Difficulty modifiers' icons in the chip: one per stacked modifier, hidden while none are
    /// active (or in the hub). Shared by both screens.</summary>
    public void ShowModifiers(RoomSpec spec)
    {
        int count = spec.Count;
        ModIcons.style.display = count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
        for (int index = 0; index < ModSlots; index++)
        {
            VisualElement box = ModIcons[index];
            // Only the first five modifiers get slots; more than ModSlots stacked are not shown,
            // and a null icon set hides every slot.
            Sprite icon = index < count && _runIcons != null ? _runIcons.For(spec[index].Kind) : null;
            SetIcon(box, icon);
        }
    }

    /// <summary>
    /// int.MinValue start values force the first Show and ShowEnemies calls through, since no real
    /// key or count is expected to equal them.
    /// </summary>
    private int _key = int.MinValue;
    private int _type = -1;
    private int _reward = -1;
    private int _enemyCount = int.MinValue;

    /// <summary>Sets the room location from an explicit string set (the multiplayer shared room, and an mp
    /// client waiting on the host's countdown) rather than from a local RunState. type and reward pick the
    /// existing icons.</summary>
    public void ShowText(string where, string wave, RoomType? type, RoomReward reward = RoomReward.None)
    {
        Where.text = where;
        Wave.text = wave;
        Wave.style.display = string.IsNullOrEmpty(wave) ? DisplayStyle.None : DisplayStyle.Flex;
        // An empty location hides the whole chip, wave and icons included.
        style.display = string.IsNullOrEmpty(where) ? DisplayStyle.None : DisplayStyle.Flex;

        int next = type.HasValue ? (int)type.Value : -1;
        // With no type the reward is also recorded as -1, so hidden icons share one cached state.
        int nextReward = type.HasValue ? (int)reward : -1;
        if (next == _type && nextReward == _reward)
        {
            return;
        }

        _type = next;
        _reward = nextReward;
        Sprite icon = type.HasValue && _runIcons != null ? _runIcons.For(type.Value) : null;
        Sprite rewardIcon = type.HasValue && _runIcons != null ? _runIcons.For(reward) : null;
        SetIcon(TypeIcon, icon);

        // A reward whose icon is the encounter's own stays hidden rather than repeating the encounter.
        SetIcon(RewardIcon, rewardIcon == icon ? null : rewardIcon);
    }

    private static void SetIcon(VisualElement box, Sprite icon)
    {
        // The old background is left in place while hidden; it is replaced next time an icon is
        // set.
        box.style.display = icon == null ? DisplayStyle.None : DisplayStyle.Flex;
        if (icon != null)
        {
            box.style.backgroundImage = new StyleBackground(icon);
        }
    }

    /// <summary>The read out below the location block, decided by the caller: the enemies still up this
    /// wave, or nothing (negative) outside a countdown.</summary>
    public void ShowEnemies(int remaining)
    {
        if (_enemyCount == remaining)
        {
            return;
        }

        _enemyCount = remaining;
        Enemies.style.display = remaining < 0 ? DisplayStyle.None : DisplayStyle.Flex;
        if (remaining >= 0)
        {
            Enemies.text = "Enemies: " + remaining.ToString(CultureInfo.InvariantCulture);
        }
    }

    private static Label Text(VisualElement parent, string className)
    {
        var label = new Label { pickingMode = PickingMode.Ignore };
        label.AddToClassList(className);
        label.AddToClassList("t-num");
        parent.Add(label);
        return label;
    }
}
