namespace Conflux.Sim;

public enum LichMoment : byte {
    SpiralStarted,
    TornadoSpawned,
    TornadoEnded,
    /// <summary>The Tome's confirmed tell began:
    /// the single streaming, curving bolt group
    /// announcing toward the target's then-current path. Integrator/FX firing
    /// moment.</summary>
    TraceStarted,
    /// <summary>A player body is striking a web: one per entry, not per
    /// damage tick.</summary>
    WebStruck,
    /// <summary>The Cartographer's warning odds fell: the orthogonal tell
    /// round began (two neighbouring gaps each, live).</summary>
    WallsRaised,
    /// <summary>A warned orthogonal burst is resolving this tick.</summary>
    WallsBurst,
    /// <summary>The diagonal stage began: three per-book marked diagonal
    /// lines reusing the mortar telegraph path — the opaque rock window
    /// never firing these.</summary>
    Shattered,
    /// <summary>The Duplicator parked its ordinary foot: the final four-second
    /// stand began.</summary>
    StandStarted,
    /// <summary>A dodge ended the final stand counting for no one.</summary>
    StandFailed,
    /// <summary>A bolt found a body and the parked original's chain was armed.</summary>
    ChainLaunched,
    /// <summary>A fan ball spent a buffered pick's second life at the range cap
    /// and found the next player in reach.</summary>
    ChainJumped,
    /// <summary>The chain died on its last jump, the Tome's break timeout.</summary>
    ChainEnded,
    /// <summary>A live fan ball reached its owner's body and dealt the blow.</summary>
    ChainHit,
}
