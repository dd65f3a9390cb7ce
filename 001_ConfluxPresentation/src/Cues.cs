namespace Conflux.Presentation
{
    /// <summary>
    /// Every cue name lives here — one constants type, no bare strings at call sites
    /// beyond these. <see cref="CueCatalog"/> is the table this file lists.
    ///
    /// Color, in one place: a cue either belongs to a spell and follows it over 3D,
    /// or it belongs to the room and stays centred — movement/dash rides the player
    /// too. Everything in this file is an identity key; the buses, the pool sizes and
    /// the clips are in the catalogue. End to end, no clip out of its mix path.
    /// </summary>
    public static class Cues
    {
        // ---- Spells (3D-coloured: Spell = spatial + music ducked, Shared = RoomBed 60%) ----
        public const string CastFireball      = "cast.fireball";
        public const string CastIceLance      = "cast.ice_lance";
        public const string CastIcebreakWave  = "cast.icebreak_wave";
        public const string CastArcLightning  = "cast.arc_lightning";
        public const string CastFlameWall     = "cast.flame_wall";
        public const string CastMeteorFall    = "cast.meteor_fall";
        public const string CastPolarity      = "cast.polarity";
        // Per-frame SimEvents.Cast reports frost_nova, glacial_field, arc_beam and
        // lightning_orb alongside the sigils above — the cue had to share a clip, and
        // held the subtlest ones under the loudest. Now each owns its one-shot (the
        // field/beam/orb LOOPS keep their own keys), and a sigil left where it is
        // stays rung as before: a zone's fall, a blade's CHARGE.
        public const string CastFrostNova     = "cast.frost_nova";
        public const string CastGlacialField  = "cast.glacial_field";
        public const string CastArcBeam       = "cast.arc_beam";
        public const string CastLightningOrb  = "cast.lightning_orb";
        // Thunderlance splits charge from discharge: a charge is a held, shared presence
        // under the anticipation telegraph (never heard as a stab); then either a tip
        // Stake or a body BEAM, both spatial spell cues. The departure point is a
        // scenery glint (authored label in SceneCatalog).
        public const string CastThunderlanceCharge = "cast.thunderlance_charge";
        public const string CastThunderlanceFire   = "cast.thunderlance_fire";
        // First-wave sigils. The thrown disc is the Cindercast discharge.
        public const string CastCinderOrbit   = "cast.cinderorbit";     // Cindercloak cast
        public const string CinderHit         = "cinder.hit";           // disc strikes a foe
        public const string CinderThrow       = "cinder.throw";         // discharge goes out
        public const string CinderBurst       = "cinder.burst";         // disc bursts on range
        public const string CastThunderclap   = "cast.thunderclap";     // Ash Flourish
        public const string CastIceEffigy     = "cast.ice_effigy";      // Permafrost Effigy
        public const string EffigySummon      = "effigy.summon";        // it walks (spatial)
        public const string EffigyHit         = "effigy.hit";           // it is struck
        public const string EffigyShatter     = "effigy.shatter";       // dies of wounds
        public const string EffigyMelt        = "effigy.melt";          // dies at term
        // Facet discharges (item path, not cast.facet): each owns a clip per behaviour so the
        // loud burst doesn't reuse the orbit-state cast.* clips.
        public const string CastBoltFire      = "cast.bolt.fire";        // Explosive Bolt discharge
        public const string CastBoltFrost     = "cast.bolt.frost";       // Firing Line discharge
        public const string CastBoltStorm     = "cast.bolt.storm";       // Fire Dance discharge
        public const string CastSentinel      = "cast.sentinel";         // Firing Line sentinel line
        public const string RollBoulder       = "roll.boulder";          // Fire Dance rolling boulder
        public const string FreezeBurst       = "freeze.burst";          // burst claps (local crush)
        public const string FreezeCrash       = "freeze.crash";          // slide crashes (CRASH! follow)
        // Combo facet impacts and pulses.
        public const string FacetExplosive    = "facet.explosive";
        public const string FacetFiringLine   = "facet.firing_line";
        public const string FacetFireDance    = "facet.fire_dance";
        public const string FacetDischarge    = "facet.discharge";      // held/blocked-facet cast ring
        // Status combos: a void charge and the Static Pulse's body discharge are
        // conflict audio, not a generic energy hum.
        public const string FacetDischargeBody = "facet.discharge_body";
        public const string FacetDischargeCharge = "facet.discharge_charge";
        public const string LoopCrater        = "loop.crater";          // explosive patch idling
        public const string LoopStaticGround  = "loop.static_ground";   // Static Ground idling
        public const string LoopLingeringFrost = "loop.lingering_frost";
        public const string LoopTrail         = "loop.trail";           // icebreak abrasive trail
        public const string ImpactFire        = "impact.fire";
        public const string ImpactFrost       = "impact.frost";
        public const string ImpactStorm       = "impact.storm";
        // Authored source identities, routed through the spell bed until the post
        // room pass splits Shared from Spell; all still travel to their source.
        public const string ImpactMeteor      = "impact.meteor";
        public const string ImpactFirestorm   = "impact.firestorm";     // Flame Wall exit burst
        public const string ImpactHeatShock    = "impact.heat_shock";
        public const string ImpactBackdraft    = "impact.backdraft";
        public const string ImpactVolatile     = "impact.volatile";     // wave into burning ground
        public const string ImpactPyroblast    = "impact.pyroblast";    // hit on an Ignited foe
        // Per-element loop beds: each hazard owns a clip, so a fire field can't
        // hum a frost beam's drone and a storm ground can't sizzle like flames. Flame Wall
        // reaches for an element its own weave didn't take (an ice/static wall) by kind too.
        public const string LoopFlameWall     = "loop.flame_wall";
        public const string LoopGlacialField  = "loop.glacial_field";
        public const string LoopArcBeam       = "loop.arc_beam";
        public const string LoopLightningOrb  = "loop.lightning_orb";
        public const string LoopInferno       = "loop.inferno";
        public const string LoopWhiteout      = "loop.whiteout";
        public const string LoopTempest       = "loop.tempest";          // mid-sprite over a storm bed
        public const string LoopCinderOrbit   = "loop.cinder_orbit";

        // ---- Spell body + flourishes ----
        public const string StrikeTempest     = "strike.tempest";
        public const string StrikeArc         = "strike.arc";
        public const string StrikeThunderclap = "strike.thunderclap";   // bolt ring landing
        public const string BastionRipple     = "bastion.ripple";        // Bastion raise surge s(t)
        public const string PulseInferno      = "pulse.inferno";        // Volatile Core / Pyromancer's Echo
        public const string HitAreaFire       = "hit.area.fire";
        public const string HitAreaFrost      = "hit.area.frost";
        public const string HitAreaStorm      = "hit.area.storm";

        // ---- Death crumbles (loud to where it died) ----
        public const string DeathAsh          = "death.ash";
        public const string DeathShatter      = "death.shatter";
        public const string DeathSparks       = "death.sparks";
        public const string EnemyDeath        = "enemy.death";         // generic melee crumble fallback
        public const string EnemyDeathRanged  = "enemy.death.ranged";
        public const string EnemyDeathElite   = "enemy.death.elite";

        // ---- Enemy attacks (anticipation cue + the moment of impact) ----
        public const string EnemyAttack       = "enemy.attack";
        public const string EnemyAttackLunge  = "enemy.attack.lunge";
        public const string EnemyAttackSlam   = "enemy.attack.slam";
        public const string EnemyAttackSpit   = "enemy.attack.spit";
        public const string EnemyAttackSwing  = "enemy.attack.swing";
        public const string EnemyBombardierLaunch = "enemy.bombardier.launch";
        public const string EnemyBombardierImpact = "enemy.bombardier.impact";
        public const string EnemyMenderCast = "enemy.mender.cast";
        public const string EnemyMenderHeal = "enemy.mender.heal";
        public const string EnemyWardBreak    = "enemy.ward_break";    // melee under a warding rune
        public const string EnemySpawnWarning = "enemy.spawn_warning"; // echo rune announcing a wave

        public const string EnemyShotImpact = "enemy.shot_impact";
        public const string EnemyShieldBlock = "enemy.shield_block";
        // Leaper arc: the tell before the leap, the wind of the leap itself, the
        // landing slam. Kind cues, pooled by EnemySounds.
        public const string EnemyLeaperCrouch = "enemy.leaper.crouch";
        public const string EnemyLeaperJump = "enemy.leaper.jump";
        public const string EnemyLeaperLand = "enemy.leaper.land";
        // Charger: pawing wind-up, ground-tearing rush, stopping crash.
        public const string EnemyChargerPaw = "enemy.charger.paw";
        public const string EnemyChargerRush = "enemy.charger.rush";
        public const string EnemyChargerCrash = "enemy.charger.crash";
        public const string EnemySplitSwell = "enemy.split_swell";
        public const string EnemySplitBurst = "enemy.split_burst";
        public const string HazardLavaErupt   = "hazard.lava_erupt";
        public const string HazardThunder     = "hazard.thunder";
        public const string BarrelFuse = "hazard.barrel_fuse";
        public const string BarrelBlast = "hazard.barrel_blast";

        // ---- Warden's Nova (the boss body) ----
        public const string WardenDrone       = "warden.drone";
        public const string ForgeDrone        = "forge.drone";
        // The Forge's footfall: simulation has no stride channel yet, so the
        // Player renderer's bob trough marks each foot on the ground — an amber
        // quarter-gear pattern from Metal Foundry's make_footfall.
        public const string ForgeStep         = "forge.step";
        // The leg step (pose.forge.leg, projection.forge_leg: body drives, swing
        // lags one foot behind, one phrase per steppe). The legacy `forge.footfall`
        // 1-D bob was demolished once the leg pass cleared it — the clip
        // (pose.forge.footfall) stays in the bank for any future uncouple use.
        public const string ForgeLeg          = "forge.leg";
        // ForgeAnvil's heave and throw split by phase. Simulation marks
        // the windup and the strike start, so the weighted hoist (33–75 ms,
        // pose.forge.windup.anvil) lands on its own and the throw body
        // (pose.forge.strike.anvil) opens the beat the anvil holds aloft. The
        // aloft weight stays silent: nothing idles beside the slab but the
        // Forge's own footfalls and drone (a clip the projection refuses would
        // be a silence the mix never meant).
        public const string ForgeAnvilHeave   = "forge.windup.anvil";
        /// <summary>
        /// These two keys also appear in ForgeLayers, so their catalogue row is the generated layer
        /// row, not one from the decided table.
        /// </summary>
        public const string ForgeAnvilThrow   = "forge.strike.anvil";
        public const string ForgeAnvilFlight  = "forge.anvil.flight";
        public const string WardenNovaBuild   = "warden.nova_build";
        /// <summary>
        /// From here through the death and shard keys, each value is repeated as a literal in
        /// WardenLayers; the catalogue rows for them come from that list, so renaming a constant
        /// here without the matching string leaves the constant unknown to the catalogue.
        /// </summary>
        public const string WardenSink        = "warden.sink";
        public const string WardenEmerge      = "warden.emerge";
        public const string WardenAttuneFire  = "warden.attune.fire";
        public const string WardenAttuneFrost = "warden.attune.frost";
        public const string WardenAttuneStorm = "warden.attune.storm";
        public const string WardenAttuneWard  = "warden.attune.ward";
        public const string WardenStaggerCrash  = "warden.stagger.crash";
        public const string WardenStaggerPyro   = "warden.stagger.pyro";
        public const string WardenStaggerSlam   = "warden.stagger.slam";
        // Hold Burst, two phases. The slam is the window's
        // signal; the boom is the emitters unsealing into the hit — its own clip,
        // so the burst is two moments rather than one fused thud.
        public const string WardenHoldBurstSlam = "warden.hold.burst_slam";
        public const string WardenHoldBurstBoom = "warden.hold.burst_boom";
        public const string WardenStaggerBreak  = "warden.stagger.break";
        // Warden's Nova signature beats.
        public const string WardenDeath = "warden.death";
        public const string WardenDeathPyro = "warden.death.pyro";
        public const string WardenDeathBurst = "warden.death.burst";
        public const string WardenShardWall = "warden.shard_wall";
        public const string WardenShardHit = "warden.shard_hit";
        public const string WardenShardHitArea = "warden.shard_hit_area";
        public const string HazardEmbers = "hazard.embers";
        public const string HazardRime = "hazard.rime";
        // Conflux hazard crossings: LIGHTNING through a hazard field.
        public const string HazardStatic = "hazard.static";           // arc touches an element field
        public const string HazardEruption = "hazard.eruption";       // static field through a live fire field
        // Boss attack identities: the Warden's arena-bed beats — distinct
        // authored identities, routed to the loop round-robin in CueMix.
        public const string WardenBedFlameSweep = "warden.bed.flame_sweep";
        public const string WardenBedGlacialRing = "warden.bed.glacial_ring";
        public const string WardenBedArcLines = "warden.bed.arc_lines";

        // The death tax is upstaged by the epitaph's own elegy: the finale's
        // refusal dissolve ends, the elegy opens — two sounds dying back-to-back
        // is a duplicated death (both advertised "the last sound"). The tax's
        // long release path fits inside the dissolve's flinch, so only the bed
        // actually owns the close stays silent; every other duel and arena loss
        // keeps its tax untouched.
        public const string BossRiftClose = "boss.rift_close";
        /// <summary>How long the dissolve's last beat rings over the tax's throat.</summary>
        public const float BossRiftCloseLead = 0.05f;

        /// <summary>
        /// The footfall key shares its clip name with the last entry of ForgeLayers, and CueCatalog
        /// builds rows from both lists, so a lookup on this key finds the Forge layer row.
        /// </summary>
        public const string ForgeFootfall = "forge.footfall";

        // Forge spell cues (local, no death-echo): each owns the attack it was
        // named for, because the old shared-fire routing rang fire clips through
        // a Whiteout — frost melting into flames is a wrong sound.
        public const string ForgeSweepWhoosh  = "forge.sweep.whoosh";
        public const string ForgeSweepSparks  = "forge.sweep.sparks";   // Arc Sweep's frost tell
        public const string ForgeSlagPool     = "forge.slag.pool";
        public const string PlayerDash = "player.dash";
        public const string PlayerUltimate = "player.ultimate";
        public const string PlayerDeath = "player.death";
        public const string RunWaveStart = "run.wave_start";
        public const string RunRoomStart = "run.room_start";
        public const string RunRoomCleared = "run.room_cleared";
        public const string RunDoorsOpen = "run.doors_open";
        public const string RunVoteOn = "run.vote_on";
        public const string RunVoteOff = "run.vote_off";
        public const string RunVoteCount = "run.vote_count";

        // Gold itself (search complaint 5): paid value made the walk richer, but
        // nothing made it *audible*. These two name the answer — the reward's
        // coins flying to the sling when the cache's doors open (one tinkling
        // shower on a spatial Centred source: the coin is the reward, it rides
        // the chest's 3D position out; everything else stays Centred), and the
        // sharper chink a lift settles straight to the SFX bus when the coin
        // lands. Held shop prices stay Centred but do NOT pay out on this
        // source — that prompted beat ships alongside merchant-near signalling.
        public const string RunPayCoin = "run.pay_coin";
        public const string RunPayCoinLand = "run.pay_coin_land";
        public const string RunPayXp   = "run.pay_xp";
        // The stinger class cue: a small fanfare / a subdued note above the
        // Music bus — SFX class, so the ducked music floor never held it (the only
        // level-up the ear ever heard was the death-chorus flourish under the stinger).
        public const string StingLevelUp       = "sting.level_up";
        public const string RunAbilityEquipped = "run.ability_equipped";
        public const string RunRest = "run.rest";
        public const string RunRelicBought = "run.relic_bought";
        public const string RunMerchantOpen = "run.merchant_open";
        public const string RunCampfireLit = "run.campfire_lit";
        // Item screen verbs (paired to their FEEL cues).
        public const string ItemUpgrade = "item.upgrade";
        public const string ItemSell = "item.sell";
        public const string ItemReroll = "item.reroll";
        // Status cues: the warded refusal and the ward breaking — consume and
        // break are deliberately unlike (a pip going dark vs a violent shatter).
        public const string PlayerBlocked     = "player.blocked";
        public const string PlayerWardBreak   = "player.ward_break";
        public const string PlayerRally       = "player.rally";
        // Companion life: going down / the dying thread (loops), the back-up.
        public const string PlayerReviving    = "player.reviving";
        public const string PlayerRevived     = "player.revived";

        // Hub dressing: claiming the Facet hangs a pillar passing shut — a
        // discrete mechanical actuation, Centred like the rest of the hub's room voice.
        public const string HubClassClaim = "hub.class_claim";
        // Comms: a teammate's mark reaching you — an Ash-keyed ping, centred and quiet
        // (never monetise the room), with the same small flash the Friendly... no nameplate
        // borrows: a thin diffuse halo on the reticle for a few seconds.
        public const string CalloutPing       = "callout.ping";
        public const string StingRunLose = "sting.run_lose";

        // ---- UI + music ----
        public const string UiHover = "ui.hover";
        public const string UiClick = "ui.click";
        public const string UiConfirm = "ui.confirm";
        public const string UiBack = "ui.back";
        public const string UiRefused = "ui.refused";

        // Upgrade Tree: the pointer reading a node (rising step, paired to
        // the node's hover cue) and the Plan verb taken (falling — a tiny make-real;
        // never the Unforge's descend, which would read as "shrink/sell"). Labelled
        // Centred in AudioDirector: ui.* always is, by class, never by this grouping.
        public const string UiTreeHover = "ui.tree_hover";
        public const string UiTreePlan = "ui.tree_plan";

        // Music beds — DYNAMIC. The hub line is hand-authored; every run zone has
        // a normal bed, and every tense state (combat / boss / low HP / a backed-up
        // player) mixes one OPEN bank that fits any zone — a second count-in would
        // never say the three.
        public const string MusicHub                = "music.hub";
        public const string MusicSanctumNormal      = "music.sanctum.normal";
        public const string MusicLibraryNormal      = "music.library.normal";
        public const string MusicForgeNormal        = "music.forge.normal";
        public const string MusicCatacombNormal     = "music.catacomb.normal";
        public const string MusicBossWarden         = "music.boss.warden";

        /// <summary>
        /// The C# cue key for a simulation callout — the <c>fx.callout.*</c> kind is
        /// the diagnostic half; this is the audible half. Every kind rings the shared
        /// ping rather than silently missing.
        /// </summary>
        public static string Callout(Sim.Callout callout) => CalloutPing;

        /// <summary>
        /// The BED for a room's theme and tension: null when tense, else the zone's
        /// normal bed (the Sanctum's for any other theme).
        /// </summary>
        public static string Music(Sim.RoomTheme theme, bool tense)
        {
            // A tense room gets no normal bed, so callers must treat null as "leave the tense mix
            // playing", not as a missing key.
            if (tense) return null;
            // Only Library, Forge and Catacomb have their own bed; Sanctum and any theme not
            // listed here fall to the Sanctum bed, so a new theme plays Sanctum music until it
            // gets a case.
            switch (theme)
            {
                // Each key returned here has a Music row in CueCatalog, so the lookup always finds
                // a looping, single-voice spec on the Music bus.
                case Sim.RoomTheme.Library: return MusicLibraryNormal;
                case Sim.RoomTheme.Forge: return MusicForgeNormal;
                case Sim.RoomTheme.Catacomb: return MusicCatacombNormal;
                default: return MusicSanctumNormal;
            }
        }
        // Authored Warden clips, grouped by mechanic — these names come direct from
        // the worker content, not from a spell. Same layering contract: no aliasing,
        // unknown clip skipped. Windups are spatial red (they can kill); strikes are
        // local bursts; the wall names its radius ring as a separate cue but shares
        // the ring's clip; Conflux converts with hazard.* cues.
        public static readonly string[] WardenLayers =
        {
            "warden.windup.ember_rain", "warden.windup.flame_sweep",
            "warden.windup.shard_volley", "warden.windup.glacial_ring",
            "warden.windup.thunder_call", "warden.windup.arc_lines",
            "warden.windup.rift_slam", "warden.windup.rim_lash", "warden.windup.conflux_nova",
            "warden.strike.ember_rain", "warden.strike.ember_rain_meteor",
            "warden.strike.flame_sweep", "warden.strike.shard_volley",
            "warden.strike.glacial_ring", "warden.strike.thunder_call",
            "warden.strike.arc_lines", "warden.strike.arc_lines_clap", "warden.strike.arc_lines_tail",
            "warden.strike.rift_slam", "warden.strike.rift_slam_boom", "warden.strike.rim_lash", "warden.strike.rim_lash_slam",
            "warden.strike.rim_lash_pull",
            "warden.strike.nova", "warden.strike.nova_combustion",
            "warden.strike.nova_clap", "warden.strike.glacial_ring2",
            "warden.wall.ring", "warden.wall.ring_area",
            "warden.sink", "warden.emerge",
            "warden.attune.fire", "warden.attune.frost",
            "warden.attune.storm", "warden.attune.ward",
            "warden.stagger.crash", "warden.stagger.pyro",
            "warden.stagger.slam", "warden.stagger.break",
            "warden.hold.burst_slam", "warden.hold.burst_boom",
            "warden.death", "warden.death.pyro", "warden.death.burst",
            "warden.shard_wall", "warden.shard_hit", "warden.shard_hit_area",
            "hazard.embers", "hazard.rime", "hazard.static", "hazard.eruption"
        };

        /// <summary>
        /// Every name here becomes one catalogue row with the same Shared mix, 3 voices, priority
        /// 62 and no looping; to give one name different settings it needs its own row in the
        /// decided table instead.
        /// </summary>
        public static readonly string[] ForgeLayers =
        {
            "forge.step",
            // Slam: the burst is a dig into granular material (worker: analysis of
            // each wind-up names friction before bursts — no resonant metal ring).
            "forge.windup.slam", "forge.strike.slam", "forge.strike.slam_boom", "forge.ring",
            "forge.windup.stomp", "forge.strike.stomp",
            "forge.windup.sweep", "forge.strike.sweep",
            "forge.windup.slag", "forge.strike.slag",
            // ForgeAnvil splits the wind-up its body diverged into: the
            // measured 369 ms heave stays the hoist's own moment, and the
            // underhand strike — not the full body, which overshot clean past the
            // throw — gets its body cut to its authored 83 → 215 ms interval.
            // The anvil_sink squash beat quantified against the LEG clip: 14 ms,
            // inside the 15 ms skim — kept out, every other
            // fixture beat (idle through throw) matches to <5 ms.
            "forge.windup.anvil", "forge.strike.anvil", "forge.anvil.flight",
            "forge.windup.bellows", "forge.strike.bellows",
            "forge.windup.forging", "forge.strike.forging", "forge.strike.forging_boom",
            "forge.strike.flare",
            "forge.stagger", "forge.stagger.break",
            "forge.sink", "forge.emerge", "forge.death", "forge.death.burst",
            "forge.sweep.whoosh", "forge.sweep.sparks",
            // The Forge's drive and its footfall: scenery bed + the
            // per-pose step its projection names. Both worker-authored clips
            // ride the bank — the leg pass is the demolition-gate decision that
            // retires the legacy footfall bob (and forge.step with it, stamped
            // to the same timings).
            "forge.leg", "forge.footfall"
        };
    }
}
