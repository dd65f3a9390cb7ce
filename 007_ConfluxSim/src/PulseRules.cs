namespace Conflux.Sim;

/// <summary>Which delayed bursts stay tied to their caster.</summary>
public static class PulseRules
{
    /// <summary>An echoing Frost Nova: a burst fired its echo delay after it started.</summary>
    public static bool FollowsCaster(EffectState e) =>
        e.Body == Body.Burst && e.Source == AbilityId.FrostNova
            && e.FireTick - e.StartTick == Tuning.Ticks(Tuning.EchoingNovaDelay);

    /// <summary>A burst that needs its caster when it fires: an echoing nova or a delayed Thunderclap.</summary>
    public static bool NeedsCaster(EffectState e) =>
        FollowsCaster(e)
            || (e.Body == Body.Burst && e.Source == AbilityId.Thunderclap && e.FireTick > e.StartTick);
}
