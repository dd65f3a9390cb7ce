namespace Conflux.Sim;

public enum EnemyKind {
    Runner,
    SmallRunner,
    Bruiser,
    Spitter,
    /// <summary>The warded shielder — favours long standoffs, throws marksman
    /// bolts, electric junction bonus. A named roster
    /// kind: template-driven spawns, never a generic floor draw.</summary>
    Shielder = 5,
    /// <summary>
    /// Shielder is pinned to 5, so the kinds after it take 6 onward; inserting before it shifts
    /// nothing after it, but reordering the first four breaks any stored numeric value.
    /// </summary>
    Dummy,
    /// <summary>The leaper: a named roster kind spawned from other roster
    /// templates (orbital drops from the late waves), never a generic floor
    /// draw — the forge boss's kind the same way.</summary>
    Leaper,
    /// <summary>The charger: a floor draw — ordinary
    /// combat rooms from the sixth layer, up to three per room. It commits to
    /// one launch aimed at the room's CENTRE, wherever the fight is standing:
    /// 400 units on a 1.75 s windup at 600 units/s; a wall (arena or sized
    /// cover) or a player body stops the rush at once — the body taking the
    /// whole hit — and two seconds standing in the trail's end band (the
    /// launch's last 100 units) turn it back, the charger casting its own
    /// trail zone as it goes. Every blow is physics: the charger's 44-unit
    /// hurtbox, direct damage reduced through the target's defence (the hit
    /// fires on entering a player's 35-unit contact band; one arrival credits
    /// once). The rush leaves a 2.2 s physical obstacle and a 220-unit sweep
    /// of fire trail at the Effigy's 45 DPS, readable with the rest of the
    /// floor danger. With an Effigy standing it rushes that instead, finishing
    /// with 50 units and spending 3 s.</summary>
    Charger,
    /// <summary>The warden (late run): never in the floor draw. Summoned through
    /// the Warden's Rising selector — up to one per room past its layer-20
    /// opening, readable through the brazier and the first float. Cast reads:
    /// the Confluence veto holding a lethal hit back (or opening one idle beat
    /// when nothing lethal comes, with precise volatile plasma's five-second
    /// refresh), and the Call's eight-second refreshing cadence that loses every
    /// tie. Under an Effigy's claim it challenges that; with none standing it
    /// punishes what its Qs and Es are doing. Raising and Stepping are the
    /// barrier-launch readings, not casts.</summary>
    Warden,
    /// <summary>
    /// Values from here on are numbered after Warden; appending is the only change that keeps
    /// earlier numbers stable.
    /// </summary>
    ForgeBoss,
    CatacombBoss,
    LibraryBoss,
    Anvil,
    Bombardier,
    Mender,
    Tome,
}
