/*
 * Stat identifiers, from damage and cooldown recovery through gold gain and damage taken.
 */
namespace Conflux.Sim;

public enum StatId {
    Damage,
    CooldownRecovery,
    Area,
    Duration,
    StatusEffect,
    StatusSeconds,
    DirectDamage,
    ReactionDamage,
    StatusDamage,
    /// <summary>
    /// Each value from here on is pinned explicitly, so it keeps its number even if earlier members
    /// move.
    /// </summary>
    MaxHealth = 10,
    MoveSpeed = 11,
    DashRecharge = 12,
    DashCharges = 13,
    UltimateCooldownRecovery = 14,
    GoldGain = 15,
    OrbChance = 16,
    /// <summary>Modal bolts' discriminator: weak-on-
    /// target strengthens this hit class.</summary>
    HitDamageVsStatus = 17,
    DamageTaken = 18,
}
