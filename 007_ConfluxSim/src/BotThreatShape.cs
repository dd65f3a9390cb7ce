/*
 * The seven shapes a threat can take, from capsules and sectors to projectiles and shield waves.
 */
namespace Conflux.Sim;

enum BotThreatShape {
    Capsule,
    Sector,
    Ring,
    Winter,
    Flame,
    Projectile,
    ShieldWave,
}
