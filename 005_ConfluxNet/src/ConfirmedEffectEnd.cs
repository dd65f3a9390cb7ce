using Conflux.Sim;

namespace Conflux.Net;

/// <summary>
/// Exact-recipient retirement receipt for an effect whose Dead bit is not yet
/// reliable in the newest capped snapshot.
/// </summary>
public readonly struct ConfirmedEffectEnd
{
    public readonly EffectState State;
    public readonly int Tick;
    /// <summary>
    /// Longest retained visual lifetime for a meteor cast.
    /// </summary>
    public const int MeteorVisibleTicks = 186;
    internal const int MeteorCapacity = 32;
    internal const int OtherCapacity = 64;
    internal const int Capacity = MeteorCapacity + OtherCapacity;

    public ConfirmedEffectEnd(EffectState state, int tick) { State = state; Tick = tick; }
    public static bool IsMeteor(EffectState? effect)
    {
        return effect is not null && effect.Source == AbilityId.Meteor && effect.Body == Body.Burst;
    }
    public static bool Owns(EffectState? effect)
    {
        return effect is not null && (effect.Body == Body.Burst || effect.Body == Body.Beam ||
            effect.Body == Body.Zone || effect.Body == Body.Aura || effect.Body == Body.Summon);
    }
    internal static int RetainedTicks(EffectState effect)
    {
        // A meteor is retained for 216 ticks, which covers its 186 visible ticks with 30 to spare;
        // every other effect is retained for 60.
        return IsMeteor(effect) ? 216 : 60;
    }
    internal bool ValidAt(int tick)
    {
        // A receipt holds only for an owned, dead, ended effect, at a tick no earlier than its
        // start and within its retention window.
        return Owns(State) && State.Dead && State.EndReason != EndReason.None && State.StartTick >= 0 &&
            Tick >= State.StartTick && Tick <= tick && tick - Tick < RetainedTicks(State);
    }
}
