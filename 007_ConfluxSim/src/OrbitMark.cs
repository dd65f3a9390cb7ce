namespace Conflux.Sim;

/// <summary>Capped whole-pip marks: each Effigy orb that would hit records one
/// mark (the orb's ordinal, the landing enemy, the tick) instead of biting; the forge boss's turn at
/// the round end spends them all. Every mark a combat room would not have had passed gets its
/// consumption tick — the session queue earns Gold at it — and the ledger empties either way.</summary>
public struct OrbitMark {
    public int Orb;
    public int EnemyId;
    public int Tick;
}
