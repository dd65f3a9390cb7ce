namespace Conflux.Sim;

/// <summary>
/// A bot's decision: who acted, on which tick, with what intent and goal.
/// </summary>
public readonly struct BotDecision
{
    /// <summary>
    /// Id of the acting bot.
    /// </summary>
    public readonly int Actor;
    public readonly int Tick;
    public readonly BotIntent Intent;
    public readonly Vec2 Goal;

    public BotDecision(int actor, int tick, BotIntent intent, Vec2 goal)
    {
        Actor = actor;
        Tick = tick;
        Intent = intent;
        Goal = goal;
    }
}
