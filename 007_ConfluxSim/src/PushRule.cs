namespace Conflux.Sim;

/// <summary>How a structure treats a push aimed at the structure itself: an
/// attuned door enchantment absorbs it, the rift is immune, the plain exit pushes like an enemy.</summary>
public enum PushRule : byte {
    Apply,
    Hold,
    Drop,
}
