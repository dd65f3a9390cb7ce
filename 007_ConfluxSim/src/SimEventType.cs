namespace Conflux.Sim;

public enum SimEventType {
    /// <summary>
    /// The trailing comments give the payload order for each line; producer and listener must agree
    /// on it field by field.
    /// </summary>
    AbilityCast,      // byte abilityId, byte variant, byte context
    EffectSpawned,    // int effectId, int abilityId, byte kind — kind 2 marks a carrier's orb volley
    EffectEnded,      // int effectId, int abilityId
    EnemySpawned,     // int enemyId, byte kind
    EnemyHit,         // int enemyId, byte element, byte reaction, uint amount — the run authority's line: the two reaction bytes and the private post-mitigation damage recorded, instinct-scaled; the port re-echoes the element and reaction for the field popup and the NEMESIS hit token (its instinct implementation reads the primary element's toll, so the leaf needs it back) — the two bytes save the authority a per-leaf reapplication pass (C# only: the Dart leaf reapplies the run's one instinct per element)
    EnemyDied,        // int enemyId, uint amount, uint base pieces (never scaled by pickups), uint instinct bonus, int extra// extra>0 is the Gold Tooth's bonus for the run authority
    EnemyExploded,    // int enemyId, byte reaction, int excludedEnemyId — the squall's pop publications go through the port's one publication surface, which deduplicates per boss cast for multi-sub-pulse squalls
    EnemyAttackMissed, // int enemyId — the swing stirred but disturbed no one its trail reaches (body clear of it enough); the leaf rebuilds its point/telegraph veto and stands down
    Reaction,         // byte reaction, float x, float z, float radius
    StatusApplied,    // int enemyId, byte status, byte stacks
    PlayerHit,        // int playerId, uint amount, int sourceId, byte element, byte reaction — the listener's absorb-reaction authority: Ley Lines' Overload (detonation hits), Headwind's fuel (status hits), Close Call's lethal window (every player)
    PlayerDied,       // int playerId
    PlayerDashed,     // int playerId, byte doubled
    WardBroken,       // int sourceId (-1 when not from a hit)
    TelegraphStarted, // int enemyId, byte kind, byte step
    TelegraphCancelled, // int enemyId
    /// <summary>An enemy attack resolved: the leaf's reaction-swing source estimate.
    /// byte kind, byte armed, byte leap, int enemyId, int[] targets (may be empty).
    EnemyAttacked,
    /// <summary>A burst-hazard source authority: byte hazardId, byte kind,
    /// int bookIndex.</summary>
    HostileSpawned,
    /// <summary>A burst-hazard source ended: byte hazardId, byte kind, int
    /// bookIndex.</summary>
    HostileEnded,
    /// <summary>A guarded hit: the port's harmless burst and lift.
    /// int blockerId, int playerId.</summary>
    AttackBlocked,
    /// <summary>The warning tick a visible spawn will fire on:
    /// its telegraph point and delay, the following SpawnWarning its room offset.</summary>
    SpawnWarning,
    WaveStarted,      // (no fields)
    RoomCleared,      // (no fields)
    RoomStarted,      // (no fields)
    ExitOpened,       // byte doorSlot — 0..3 the room's drawn doors, 4 the hub portal
    XpGained,         // int playerId, uint amount
    LevelUp,          // int playerId, byte level
    GoldGained,       // int playerId, uint amount
    OrbDropped,       // int orbId, int playerId, uint amount
    OrbPicked,        // int orbId, int playerId
    OrbExpired,       // int orbId
    NodeLearned,      // int playerId, int nodeId
    AbilityEquipped,  // int playerId, byte slot, byte abilityId
    ItemBought,       // byte item, int playerId
    RestTaken,        // int playerId, byte choice
    /// <summary>
    /// commandKind is an int while reason is a byte, matching the RefuseReason value.
    /// </summary>
    ActionRefused,    // int playerId, int commandKind, byte reason
    /// <summary>An ultimate was cast: byte slot (6 = Q, 7 = E), int casterId (-1 for
    /// the hub order; the client may speak its own cast before the echo).</summary>
    UltimateCast,
    RunEnded,         // byte won, int floorsCleared
    /// <summary>A Lance arc pulse struck an enemy: int playerId, int enemyId. The presentation's
    /// pulse-readout cue; the hit's own visit line lands an instant later.</summary>
    ArcStruck,
    /// <summary>A Geyser burn pulse passed a target (before the mitigated tick events): int playerId,
    /// int enemyId, byte element — the leaf's ECHO of the run authority's mitigated-through tick
    /// that Scald's cauldron geyser and Thermometer read; byte 0 when the params declare no element.</summary>
    BurnPassed,
    /// <summary>A chest's eager offers: byte cardA, byte cardB — paired with the chest echo, before the adjacent
    /// ChestOpened and CardPicked (an order the listener's standing line promises).</summary>
    RelicOffered,
    /// <summary>A Gold Tooth chest purchased a relic: byte relicId — generation-verified before the effect changes.</summary>
    RelicBought,
    /// <summary>The Gold Tooth ran into the Gold Tooth Cap: uint gold (press sparks).</summary>
    LastBreath,
    /// <summary>A player left the session, by command or by the TTL reaper:
    /// int playerId. The only game-initiated removal; the leaver's party level NO
    /// LONGER RISES (a departure changes nothing a survivor's display
    /// depends on) and the stat packets follow.</summary>
    PlayerLeft,
    /// <summary>Overload's shocked spread: the hit spread its
    /// shock's tax — uint amount, int enemyId (the one name the presentation speaks for the line).</summary>
    ShockSpread,
    /// <summary>A hostile-projectile meeting that a guard defence answered: the
    /// point dies and the owner ripples as for a parry, without the strike's burst.
    /// int blockerId, int playerId.</summary>
    ShotBlocked,
    /// <summary>Vote tally changed: uint stayMask (bit i = player of roster slot i
    /// is at the stair pulling back), uint living. Tracks who IS voting each tick
    /// while any vote is down — a downed voter's veto collapses with their
    /// eligibility; a body walks out, a body returns, between the same two votes.</summary>
    VoteChanged,
    /// <summary>A client committed a practice class swap or overwrote an active restore and loadout with the
    /// run-authoritative pair: int playerId, byte classId, int usedPoints, byte pointsIncluded, then three
    /// (slot byte, byte abilityId, byte facetId) triples. The status echo marks the player eager and freezes
    /// their point controller until matching player, resource, and status records make one complete run.</summary>
    ClassClaimed,
    /// <summary>A clear request has been accepted and this player's door pair is open. byte targetSlot — the
    /// forked leaf uses it to play the chosen gate's clip once, then all four (they are up together).</summary>
    DoorsOpened,
    /// <summary>A door choice was accepted (byte doorSlot, byte roomType) — after every gate echo, so a listener
    /// sees the choices before the choice itself (the run ledger's slot-4 branch logs an offered enemy room under
    /// its seed before this line lands the warp into it).</summary>
    RoomChosen,
    /// <summary>A room's clear-time reward (byte room, byte reward) — the run ledger's per-type
    /// narration of shop/rest/boss/finale rooms (the HUD's own prompt vocabulary).</summary>
    RewardGranted,
    /// <summary>A player came back at the clear: int playerId.</summary>
    PlayerRevived,
    /// <summary>A player screen-fade has confirmed arrival. The authority publishes this after the last reset
    /// tick, adding the enemy controller's segment boundary before the acknowledging clear.
    /// int playerId.</summary>
    PlayerArrived,
    /// <summary>A burst hazard's warned start: byte kind (shape — the presentation's
    /// cover math needs it), int enemyId (probe line, intent
    /// 3 may name the source).</summary>
    HazardWarned,
    /// <summary>A burst hazard fired: byte kind, int enemyId.</summary>
    HazardStruck,
    /// <summary>A burst hazard left play (expired/wall/spent/fired/released/lapsed):
    /// byte kind, int enemyId, byte endReason.</summary>
    HazardEnded,
    /// <summary>A player's control stack resolved to a present budget:
    /// int playerId, byte shocked, byte floated, byte slowed — the
    /// leaf's readout of what the controller echo said.</summary>
    PlayerStatusChanged,
    /// <summary>Catch-up line: any player's spread,
    /// dissipations, and decays speak here inside the resolver pass — never riding another line's
    /// frame. Payload as the older one: int playerId, uint amount, int enemyId (source name).</summary>
    PlayerShockSpread,
    /// <summary>Chill Split's delayed burst arms: short burst clock armed on
    /// link wake.</summary>
    SplitPending,
    /// <summary>The burst meets the window's minimum extent.
    /// int playerId, uint amount, uint radiusCs.</summary>
    SplitBurst,
    /// <summary>A node was dropped (chosen stat removed). int playerId, int nodeId.</summary>
    NodeUnlearned,
    /// <summary>A practice player swapped classes. int playerId, byte classId
    /// (4 means detached).</summary>
    ClassSwapped,
    /// <summary>Practice cooldowns toggled. int playerId, byte on (0/1).</summary>
    CooldownsToggled,
    /// <summary>Practice cleared every enemy. int playerId.</summary>
    EnemiesCleared,
    /// <summary>A detached practice player returned to atrium 0. int playerId.</summary>
    PracticeLeft,
    /// <summary>An enemy completed a leap arc: int enemyId, then the three landing coordinates (cm).
    /// The host echoes this only after the cast's slot-4 pose has opened the new segment.</summary>
    EnemyLeapt,
    /// <summary>A bolt stunned an enemy (Magnetic): byte enemyId, int durationTicks.</summary>
    EnemyStunned,
    /// <summary>A player lifted an item's tier in their shop:
    /// byte item, int playerId, uint pricePaid.</summary>
    ItemUpgraded,
    /// <summary>A player sold an equipped item for its floored proceeds:
    /// byte slot, int playerId, uint proceeds.</summary>
    ItemSold,
    /// <summary>A player rerolled their shop slots: int playerId, uint pricePaid.</summary>
    OffersRerolled,
    /// <summary>A one-shot restore installed or cleared one equipment loadout:
    /// int playerId, byte classId, byte present, uint xp, uint gold, uint freePoints, 3 x
    /// (slot byte, abilityId byte, facetId byte), 3 x point node id. The present byte twice
    /// proves identity: the restored class's own catalog, and equip's target-catalog backstop.</summary>
    ItemSet,
    /// <summary>A practice player's cooldowns reset. int playerId.</summary>
    CooldownReset,
    /// <summary>A hit collapsed a player's boss hold.
    /// int playerId, byte hasExtra, int extraPlayerId.</summary>
    HitCancelled,
    /// <summary>A hostile hit meeting a player's door ward: int playerId, int amount, int sourceId, byte element, byte reaction — the listener reads the reaction byte for the candle's radial lift.</summary>
    PlayerWardHit,
    /// <summary>A ward broke: int playerId, int sourceId (the last hit's, or -1 when the last reaction's). Carries its own presentation.</summary>
    PlayerWardBroken,
    /// <summary>Only with the proximity shield: the frame fell under 1.84 s with no lethal incoming AFTER the port's native shield read (a read shield counts — arm-bug correction); the leaf's rally door rides this. int playerId.</summary>
    RallyGiven,
    /// <summary>The roster double-choice: the set being closed (byte doorSlot 0..3 = w,a,s,d; room doors only, never the hub) and the count that just locked it ALONG WITH its open tick (the 200 ms presentation delay's start) — a listener reading the two separate lines reconstructs the gate send. The authority changes nothing on this line; the open is a game mutation it publishes when its clock fires.</summary>
    DoorsUnlocked,
    /// <summary>An effigy went up: int effigyId, int playerId, byte sourcePresent — the leaf's view mirror and its source style pick.</summary>
    EffigySummoned,
    /// <summary>A hit to the Ice Sentinel hit the NORTH (raw-point) side and delivered: int playerId, int amount — the leaf's exact matching line.</summary>
    EffigyHit,
    /// <summary>An effigy left play (expired, wall, lapsed, or picked up): int effigyId, byte endReason, byte teardown (the visual teardown).</summary>
    EffigyEnded,
    /// <summary>The veil broke (byte toFractured 1) or the burst fired (byte fractureBurst 1): the leaf opens the shield-down tell or fires the comet ring and raised-bow strike.</summary>
    WardenPhaseChanged,
    /// <summary>Passive's second echelon charge point reached 100%: byte 0/1/2.</summary>
    WardenAttuned,
    /// <summary>Anvil's vent was answered: nothing follows.</summary>
    WardenStaggered,
    /// <summary>The Cartographer's one lawful move: the grid slid one step (blink
    /// classification). Public GONE→ARRIVE presentation; its two discrete steps
    /// are the same information and draw from one seam.</summary>
    WardenStepped,
    /// <summary>A solo player's body burned out: int playerId. (The leaf's back-lean-and-go
    /// beat.)</summary>
    PlayerExploded,
    /// <summary>The parade IS the tell: one per actual intake — the opening parade and the
    /// die-triggered reparade. Roster summons stay on SECONDARY_SUMMON_SUPPRESSED.</summary>
    WardenRising,
    /// <summary>The forge's consumed transition: byte bossId, byte from, byte to, int tick — the
    /// authority's fact for its own speech (the listener stays inert).</summary>
    BossPhaseChanged,
    /// <summary>Toppled with an open finisher: byte bossId, int casterId.</summary>
    BossStaggered,
    BossRising,
    /// <summary>Tether sank: byte bossId.</summary>
    BossSank,
    /// <summary>Without allies: byte bossId, 3 ints (before, after).</summary>
    BossBlinked,
    /// <summary>Committed charge: byte bossId, int targetId, 2 ints (cm).</summary>
    BossCharged,
    /// <summary>Charger contact: byte bossId, int victimId.</summary>
    BossDazed,
    /// <summary>The session's spectacle signals — the port's renderer
    /// obligations (the two-row comet bank on the cores, the coil beams, the
    /// radial window bands, the arrival and exhaust bursts), the
    /// resonance core fuse and the shock worm observations.
    ///
    /// These five carry the author's own exactness-bug corrections: the
    /// inertia window's chest-level radial band and its conditional stack tell,
    /// the hold-release arrival burst, the volley-reset vent gate, the fuse
    /// ending at threshold, and the grid step's intent beat.
    BossStackToppled,
    BossStackStood,
    /// <summary>Byte windowTicks+1, 0 only on the single tick that just closed (a 30-tick
    /// window is 31 lines: 30, 29, … 0).</summary>
    BossWindowTick,
    /// <summary>The vent reset speed without a topple: byte bossId, uint before, uint after.</summary>
    BossVented,
    /// <summary>A Forging Storm orb in flight: byte bossId, int orbId, 3 ints (cm). The leaf
    /// renders the towncrier's orb; the order attack's Thrower puck never passes through here.</summary>
    OrbThrown,
    /// <summary>Rift's time-wrench beat: byte bossId (the squeeze's
    /// close replays as a scene). The still-stands tell is NOT a line: the squeeze's own
    /// recharge already rides frontier buttons.</summary>
    BossRiftClosing,
    /// <summary>Rift's speed-loss cone: byte bossId.</summary>
    BossExhaustBurst,
    /// <summary>A commanded Summoner gust planted: byte bossId, byte phase (2 claimed / 3 none), int tick.</summary>
    WardenWind,
    /// <summary>Revived player is ready to be raised: int playerId, byte sizePercent, 3 ints (x, y, z cm) — the host's targeting directions need the revived player's snapped position, not the corpse's empty one.</summary>
    ReviveStarted,
    /// <summary>One early progress point was discarded without changing the one hold rule.</summary>
    ReviveReset,
    LichMoment,
    /// <summary>A forge pursuit zap reached a different player than its engagement marks and dealt the predicted amount once:
    /// byte bossId, int playerId, uint amount (the recorded post-mitigation damage: the
    /// leaf speaks exactly it — never its settle-time calculation, which a dodged burst may shift, nor a second re-application).</summary>
    BossPursuitZap,
    /// <summary>One storm wall's terrain hit: byte wallId, int playerId — the leaf's diagonal corner kick.</summary>
    BossStormWallImpact,
    HoundBookSummoned,
    EnemyDeliveryReleased,
    EnemyDeliveryArrived,
    Pinged,
    BarrelExploded,
    FirestormMeteor,
    HeatShockPulse,
    IcebreakWave,
    FrostMirrorReflect,
    LightningRodStrike,
    StormlineStrike,
    UltimateFacetChosen,
    WardenHoldMoment,
    /// <summary>Hound Zone 7 completed a voice: byte moment, byte keyA, byte keyB.</summary>
    HoundZoneMoment,
    /// <summary>
    /// These later types carry their payload in the trailing comment rather than a summary.
    /// </summary>
    CardPicked,        // byte which, byte resultKind, byte resultId — which highlighted card the echo settled for, whatever won it
    FacetMoment,       // byte result, byte facetId, int nearestEnemyId — the port's migrated one-shots: result 0 Firesweep launch
                       // (nearestEnemyId the launch-point fix, -1 if none — the pick the presentation plays the beam out at; it deliberately leaves every OTHER enemy at launch-state
                       // position — "the others stand where they stood at launch" is the most legible contract), 1 Firesweep end (nearest re-picked at the END tick, the presentation's retreat line; the hand-off is framework-adapter-owned), 2 Backdraft pop, 4 EFFECT line (a facet I/J effect; others land their feedback elsewhere/not at all);
                       // the casts rule verifies a Homing retarget move: the carrier's OWN retarget spark is the line (the presentation's homing-carrier cue)
    UltimateChosen,
    PassiveProc,       // byte subject (0 Overload ZZT, 1 Static Ground FX, 2 Ley Lines sync, 3 Brittle Weaken, 4 Bulwark FX, 5 Unstable Orb death burst), byte flag (1 body growing), byte facetId (aux: Overload's facet tag, Brittle's driving attack), int enemyId (aux)
    BossEmerged,
    BossStrike,
    BossStormStep,
    BossTargetEntry,
    BossWindUp,
    EnemyCollided,
    EnemyMoveStarted,
    HazardStarted,
    ReactionLabelled,
    RunLost,
    PlayerMoved,
    HitSlowed,
    OverkillAmplified,
    DamageTrickled,
    LifeSteal,
    OrbitArmed,
    OffBeat,
    TelegraphBegan,
    CallingReached,
    HeartEscaped,
    PartyRallyBuffed,
    HazardsRemoved,
}
