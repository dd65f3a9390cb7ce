namespace Conflux.Sim;

/// <summary>How two elements combine.</summary>
public static class ReactionRules
{
    /// <summary>What two unlike elements react into.</summary>
    public static ReactedState For(Element a, Element b)
    {
        // Equal elements never react, so this check must come before the pair tests below.
        if (a == b)
        {
            return ReactedState.None;
        }

        // Only three elements appear here, so with the elements unequal, one Fire plus one Storm
        // means Fire and Storm.
        bool firePair = a == Element.Fire || b == Element.Fire;
        bool wantsStorm = a == Element.Storm || b == Element.Storm;
        if (firePair && wantsStorm)
        {
            return ReactedState.Plasma;
        }

        // Otherwise one side is Fire with Frost, or the pair is Storm and Frost.
        return firePair ? ReactedState.Steam : ReactedState.Blizzard;
    }

    /// <summary>
    /// The element that a reacted pair lacks.
    /// </summary>
    public static Element? Missing(ReactedState pair) =>
        pair switch
        {
            ReactedState.Plasma => Element.Frost,
            ReactedState.Steam => Element.Storm,
            ReactedState.Blizzard => Element.Fire,
            _ => null,
        };
}
