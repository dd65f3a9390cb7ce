using System.Runtime.CompilerServices;

namespace Conflux.Sim;

/// <summary>A delivered hit, queued for its frame:
/// damage, the element token, and the source-keyed one-hit suppression
/// for ticking effects in the recorded burning order. Direct hits
/// (player strikes) stay whole; only boss-zone ticks split.</summary>
public struct PendingHit {
    public PlayerState? Target;
    public EffigyState? TargetEffigy;
    public SimScalar Amount;
    public int SourceId;
    public Element Element;
    public bool Ticking;
    public SimScalar Whole;
    public int SourceKey;
    public AttackShape Shape;
    public PartnerSide Side;
    /// <summary>Per-hit poise tag: whether this blow
    /// carries one and its reaction.</summary>
    public bool Tagged;
    public ReactedState Tag;
    /// <summary>The reaction's airborne rider, delivered
    /// with the hit: a spinner arms its night-springs handoff under
    /// <see cref="HitThen.Pull"/>, a flier takes a body shove. Any other
    /// target receives only the reaction since their own coded one note.
    /// Drifted displacements are applied at the hit's commit step.</summary>
    public HitThen Then;
    public Vec2 ThenFrom;
    public SimScalar ThenPush;
    /// <summary>What delivered this blow, for the run-end report's attribution
    /// — ticking hits, status booms, and projectile
    /// meetings ride the same commit, so the cause travels with the hit.</summary>
    public AiAttack Cause;
}
