/*
 * Lets a caller act at most once per frame revision of a loop; a different loop object or a new
 * revision opens it again.
 */
namespace Conflux.Game;

/// <summary>Stable-frame gate for time-modifier cues.</summary>
public sealed class PresentationFrameGate
{
    long _frame = -1;
    GameLoop? _loop;

    public bool TryTake(GameLoop? loop)
    {
        // A null loop never passes, and it leaves the remembered loop and frame unchanged.
        if (loop is null || (ReferenceEquals(loop, _loop) && loop.FrameRevision == _frame)) return false;
        _loop = loop;
        _frame = loop.FrameRevision;
        return true;
    }
}
