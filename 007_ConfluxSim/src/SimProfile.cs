/*
 * Labels for profiling the simulation: SimProfileOperation names the measured operations such as
 * navigation, grid, field, visibility and flow work, and SimProfilePhase names the stages of a
 * step such as Setup, Movement, Hits and Cleanup.
 */
using System.Runtime.CompilerServices;

namespace Conflux.Sim;

public enum SimProfileOperation {
    NavigationRefresh,
    NavigationQuery,
    GridBuild,
    FieldBuild,
    VisibilityBuild,
    VisibilityQuery,
    FlowRebuild,
    StartWindUp,
    AimCharge,
    SweepHitsWall,
    LineOfSight,
    SpawnPoint,
    SpawnEnemy,
    FieldQuery,
    GridQuery,
    FieldSeed,
    FieldFlood,
    FlowFlood,
    DashRecovery,
}

public enum SimProfilePhase {
    /// <summary>
    /// End sits at zero, so a default-initialised SimProfilePhase reads as End.
    /// </summary>
    End,
    Setup,
    RunActions,
    HubCommands,
    Movement,
    Hub,
    Casting,
    Effects,
    Ultimates,
    Contacts,
    Hits,
    Statuses,
    Enemies,
    EnemySupport,
    Warden,
    Bosses,
    Hostiles,
    Hazards,
    EnemyReactions,
    Effigies,
    Orbit,
    Cleanup,
    Director,
    Practice,
    RunProgress,
    Events,
    EnemyFlow,
    EnemyCrowdTargets,
    EnemyCrowdPairs,
    EnemyUpdates,
    EnemyAllyFlow,
}
