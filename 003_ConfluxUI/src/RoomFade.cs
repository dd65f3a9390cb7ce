using Conflux.Sim;

using UnityEngine;
using UnityEngine.UIElements;

namespace Conflux.UI;

/// <summary>The black cover between rooms (<see cref="Target"/>): full while the room is not yet built or has
/// just started, ramping up over the last <see cref="Seconds"/> of the door countdown, and drawn back down on
/// the wall clock by <see cref="Show"/>.
/// </summary>
public sealed class RoomFade : VisualElement
{
    /// <summary>A full cover over this many seconds.</summary>
    public const float Seconds = 0.3f;
    /// <summary>
    /// Caps one frame's retreat at a ninth of the fade, so a long frame hitch cannot clear the
    /// cover in one step; 0.3 / 9 is about 0.033 seconds.
    /// </summary>
    public const float MaxStep = Seconds / 9f;

    private float _alpha;

    public RoomFade()
    {
        pickingMode = PickingMode.Ignore;
        AddToClassList("room-fade");
        style.opacity = 0f;
        style.display = DisplayStyle.None;
    }

    /// <summary>The cover level this frame aims for. The door countdown is read against
    /// <paramref name="renderTick"/> where given, otherwise against the world's tick.</summary>
    public static float Target(SimWorld world, bool roomBuilt, bool roomStarted = false, float? renderTick = null)
    {
        RunState run = world?.Run;
        if (run == null)
        {
            return 0f;
        }

        // Full cover while the room is unbuilt or just starting, so nothing half-built shows.
        if (!roomBuilt || roomStarted)
        {
            return 1f;
        }

        // No fade without a voted door and a running countdown; an end tick of 0 means no
        // countdown is set.
        if (run.Phase != RoomPhase.Cleared || run.VotedDoor == -1 || run.DoorCountdownEndTick == 0)
        {
            return 0f;
        }

        float remaining = run.DoorCountdownEndTick - (renderTick ?? world.Tick);
        int window = Tuning.Ticks(SimScalar.FromSingle(Seconds));
        if (remaining >= window)
        {
            return 0f;
        }

        // Ramps from 0 at remaining = window to 1 at remaining = 1; for a window of 10 ticks, 4
        // remaining gives 1 - 3/9, about 0.67. A window of 1 tick would divide by zero.
        return Mathf.Clamp01(1f - ((remaining - 1f) / (window - 1)));
    }

    /// <summary>The cover's current opacity.</summary>
    public float Alpha => _alpha;

    /// <summary>Steps the cover towards <paramref name="target"/>: a rise is taken at once, a retreat
    /// at one full cover per <see cref="Seconds"/>.</summary>
    /// <param name="target">The front's measured level, from <see cref="Target"/>.</param>
    /// <param name="deltaTime">This frame's wall seconds; clamped to <see cref="MaxStep"/>.</param>
    public void Show(float target, float deltaTime)
    {
        deltaTime = Mathf.Min(deltaTime, MaxStep);
        // Rises jump straight to the target so the cover is never late before a room swap; only
        // the reveal animates.
        _alpha = target >= _alpha ? target : Mathf.MoveTowards(_alpha, target, deltaTime / Seconds);
        style.opacity = _alpha;
        style.display = _alpha > 0f ? DisplayStyle.Flex : DisplayStyle.None;
    }
}
