/*
 * An immutable record of the host's acknowledgement for one seat's inputs, with every constructor
 * argument copied into a readonly field.
 */
namespace Conflux.Net;

public readonly struct AuthorityGameInputReceipt(AuthorityActionScope scope, int actorId,
    int stateSequence, int tick, int acknowledged, int pressAcknowledged, ulong executionMask, bool immediateDash,
    int castAcknowledged = 0)
{
    public readonly AuthorityActionScope Scope = scope;
    public readonly int ActorId = actorId;
    public readonly int StateSequence = stateSequence;
    public readonly int Tick = tick;
    public readonly int Acknowledged = acknowledged;
    public readonly int PressAcknowledged = pressAcknowledged;
    /// <summary>
    /// Its parameter defaults to 0, so callers that omit it report no cast acknowledgement.
    /// </summary>
    public readonly int CastAcknowledged = castAcknowledged;
    public readonly ulong ExecutionMask = executionMask;
    public readonly bool ImmediateDash = immediateDash;
}
