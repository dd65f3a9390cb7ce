using System.Collections.Generic;

namespace Conflux.Presentation;

/// <summary>
/// Bounds contact sparks to one per enemy every GapSeconds.
/// </summary>
public sealed class SparkGate
{
    public const float GapSeconds = 0.1f;
    readonly Dictionary<int, float> _last = new();

    public bool Allow(int enemyId, float now)
    {
        // A spark exactly GapSeconds after the last one is allowed; a time is only recorded when
        // allowed.
        if (_last.TryGetValue(enemyId, out var previous) && now - previous < GapSeconds) return false;
        _last[enemyId] = now;
        return true;
    }

    // Drops the enemy's last spark time.
    public void Forget(int enemyId) => _last.Remove(enemyId);
}
