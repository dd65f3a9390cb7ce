namespace Conflux.Sim;

public enum EnemyModifier {
    None,
    Enraged,
    Swift,
    /// <summary>Warded: a strong Vigor shield worn only at spawn — deducts the
    /// first hit before weakness and resistance, then the body.</summary>
    Warded,
    /// <summary>Brood: a runner that spawns two small runners at 75% and 35% health; each brood
    /// chorus burns one of the pair (the third leaves no token).</summary>
    Brood,
}
