namespace Conflux.Sim;

/// <summary>Where a chain is in its current link.</summary>
public struct ChainState
{
    /// <summary>This phase's link count, captured when the first attack drew.</summary>
    public byte Planned;
    /// <summary>The link the chain is on.</summary>
    public byte Link;
    /// <summary>Records drawn for this phase: the pattern position.</summary>
    public byte PatternPos;
    /// <summary>Attack bits drawn in this chain: the no-repeat memory.</summary>
    public ulong DrawMask;
    /// <summary>The previous chain's mask: a chain's start may not repeat the
    /// attacks of the chain before it.</summary>
    public ulong PrevDrawMask;
    /// <summary>The single-target attack's target, stable for the whole chain.</summary>
    public int LinkTargetId;
    /// <summary>The chain's current element (Element.None until a link sets it).</summary>
    public Element LastElement;

    /// <summary>A fresh chain state (Element.None until the first link confirms).</summary>
    public static ChainState New => new ChainState { LastElement = Element.None };
}

/// <summary>
/// Chain attacks: the length engine, the no-repeat memory and the verbs the
/// effects and interrupts call. The firing sites own their timing.
/// </summary>
public static class BossChain
{
    /// <summary>
    /// PatternPos wraps below this so it always fits in a byte.
    /// </summary>
    private const int PatternWrap = 252;

    /// <summary>This phase's link count: the ladder's intensity.</summary>
    public static int Length(int encounter, int phaseIndex, int patternPos) =>
        BossLadder.Intensity(encounter, phaseIndex);

    /// <summary>The no-repeat bit for one attack kind.</summary>
    public static ulong Bit(AiAttack a) => 1UL << (byte)a;

    /// <summary>True while the attack already joined this chain,
    /// or joined the chain before it (the start rule).</summary>
    public static bool Blocked(in ChainState c, AiAttack a) =>
        ((c.PrevDrawMask | c.DrawMask) & Bit(a)) != 0UL;

    /// <summary>A confirmed draw with links still to spend.</summary>
    public static bool Continues(in ChainState c) => c.Link + 1 < c.Planned;

    internal static void BeginDraw(ref ChainState c, int encounter, int phaseIndex)
    {
        // The byte cast truncates any intensity above 255.
        c.Planned = (byte)Length(encounter, phaseIndex, c.PatternPos);
        c.PatternPos++;
        if (c.PatternPos >= PatternWrap) c.PatternPos -= PatternWrap;
        c.Link = 0;
        // This chain's attacks become next chain's blocked set, so two chains in a row never share
        // an attack.
        c.PrevDrawMask = c.DrawMask;
        c.DrawMask = 0UL;
        c.LinkTargetId = 0;
        c.LastElement = Element.None;
    }

    /// <summary>Accounting for each confirmed link, whether the draw opened it or a link effect chained onward.</summary>
    internal static void Record(ref ChainState c, AiAttack a, int singleTargetId)
    {
        c.DrawMask |= Bit(a);
        c.LinkTargetId = singleTargetId;
    }

    internal static void NextLink(ref ChainState c) => c.Link++;

    /// <summary>A phase change, defeat or a new fight ends the chain outright.</summary>
    internal static void Cancel(ref ChainState c) => c.Planned = (byte)(c.Link + 1);

    /// <summary>A phase change ends the chain and restarts the pattern.</summary>
    internal static void ResetPhase(ref ChainState c)
    {
        Cancel(ref c);
        c.PatternPos = 0;
    }

    /// <summary>The state a link effect moves to: the chained attack's first
    /// stage, or the timeout successor when the chain ends here.</summary>
    public static StateId AfterEffect(AiMachine m, StateId effect, in ChainState c, AiAttack next)
    {
        // When the chain is spent or nothing was drawn, the effect times out as normal.
        if (!Continues(c) || next == AiAttack.None) return m.Next(effect);
        return m.FirstStage(next);
    }
}
