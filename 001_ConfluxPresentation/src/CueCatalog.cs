using System.Collections.Generic;

namespace Conflux.Presentation
{
    /// <summary>
    /// The enumerable table behind <see cref="CueBook"/> and the PABI sorter: every
    /// decided cue once, plus the two generated layer sets (Warden/Forge lists live
    /// with their key names). Grouping, voices and priority are declared decisions —
    /// see the section comments below for the asks already answered.
    /// </summary>
    public static class CueCatalog
    {
        private static Dictionary<string, CueSpec> _byKey;
        private static CueSpec[] _everything;

        // The authored-clip layer lists (grouped names themselves live in Cues):
        // every atom of every move gets one cue, unconditionally, so a worker clip
        // never ships orphaned.
        private static CueSpec[] BuildWarden()
        {
            // One row per name in the same order, every row with identical Shared, 3-voice,
            // priority-62, non-looping settings.
            var all = new CueSpec[Cues.WardenLayers.Length];
            for (int i = 0; i < all.Length; i++)
                all[i] = new CueSpec(Cues.WardenLayers[i], CueGroup.Sfx, CueMix.Shared, 3, 62, false);
            return all;
        }

        /// <summary>
        /// Same row shape as BuildWarden but over ForgeLayers.
        /// </summary>
        private static CueSpec[] BuildForge()
        {
            var all = new CueSpec[Cues.ForgeLayers.Length];
            for (int i = 0; i < all.Length; i++)
                all[i] = new CueSpec(Cues.ForgeLayers[i], CueGroup.Sfx, CueMix.Shared, 3, 62, false);
            return all;
        }

        /// <summary>Every row: the decided table, then the Warden and Forge layers.</summary>
        public static IReadOnlyList<CueSpec> All => _everything ?? (_everything = Concat());

        private static CueSpec[] Concat()
        {
            // The joined array is a fresh copy, so All never aliases the three source arrays.
            var joined = new CueSpec[_all.Length + _warden.Length + _forge.Length];
            _all.CopyTo(joined, 0);
            _warden.CopyTo(joined, _all.Length);
            _forge.CopyTo(joined, _all.Length + _warden.Length);
            return joined;
        }

        /// <summary>
        /// Looks a cue up by key (a later row with the same key wins). False on a
        /// null or unknown key.
        /// </summary>
        public static bool TryGet(string key, out CueSpec spec)
        {
            // The map is built once on the first lookup and cached; two threads reaching this at
            // once each build a full map and the last one assigned stays, which gives the same
            // contents.
            if (_byKey == null)
            {
                // Capacity is the row count; duplicate keys only leave it slightly oversized.
                var map = new Dictionary<string, CueSpec>(_all.Length + _warden.Length + _forge.Length);
                // Rows are written in order, so a key that appears twice keeps its last row; a
                // name in both layer lists resolves to the Forge row, and a name in the decided
                // table and a layer list resolves to the layer row.
                foreach (var row in All)
                    map[row.Key] = row;
                _byKey = map;
            }
            // A null key is checked first because Dictionary.TryGetValue throws on null.
            if (key != null && _byKey.TryGetValue(key, out spec)) return true;
            // The out value must be assigned on the false path too, so it becomes the
            // zero-initialised spec.
            spec = default(CueSpec);
            return false;
        }

        // ---- Constructors: keep the table below short enough to read as a list ----
        private static CueSpec Spell(string key, int priority) => new CueSpec(key, CueGroup.Sfx, CueMix.Spell, 4, priority, false);
        private static CueSpec Shared(string key, int priority) => new CueSpec(key, CueGroup.Sfx, CueMix.Shared, 4, priority, false);
        private static CueSpec Centred(string key, int priority) => new CueSpec(key, CueGroup.Sfx, CueMix.Centred, 4, priority, false);
        /// <summary>
        /// Stings and UI verbs both play centred with 2 voices; UI takes priority 95, above stings
        /// at 90.
        /// </summary>
        private static CueSpec Sting(string key) => new CueSpec(key, CueGroup.Sting, CueMix.Centred, 2, 90, false);
        private static CueSpec Ui(string key) => new CueSpec(key, CueGroup.Ui, CueMix.Centred, 2, 95, false);
        /// <summary>
        /// Loops always take priority 55 and the Spell mix; only the voice count varies.
        /// </summary>
        private static CueSpec Loop(string key, int voices) => new CueSpec(key, CueGroup.Sfx, CueMix.Spell, voices, 55, true);
        /// <summary>
        /// Music rows are single-voice, looping, at priority 100, the highest value in this table.
        /// </summary>
        private static CueSpec Music(string key) => new CueSpec(key, CueGroup.Music, CueMix.Centred, 1, 100, true);

        /// <summary>
        /// Rows here use the helpers where settings match and spell out a full CueSpec where the
        /// voice count, priority or looping differs from the helper's defaults.
        /// </summary>
        private static readonly CueSpec[] _all = new CueSpec[]
        {
            // ---- Spell casts (spatial to the caster, loud, local) ----
            Spell(Cues.CastFireball, 60), Spell(Cues.CastIceLance, 60), Spell(Cues.CastIcebreakWave, 60),
            Spell(Cues.CastArcLightning, 60), Spell(Cues.CastFlameWall, 60), Spell(Cues.CastMeteorFall, 60),
            Spell(Cues.CastPolarity, 60),
            // Each Cast report used to share one clip, and the held/subtle sigils were
            // the ones buried — their own cast.* keys ship now.
            Spell(Cues.CastFrostNova, 60), Spell(Cues.CastGlacialField, 60),
            Spell(Cues.CastArcBeam, 60), Spell(Cues.CastLightningOrb, 60),
            Spell(Cues.CastThunderlanceCharge, 60), Spell(Cues.CastThunderlanceFire, 65),
            Spell(Cues.CastCinderOrbit, 60), Spell(Cues.CinderThrow, 60), Spell(Cues.CinderBurst, 60),
            Spell(Cues.StrikeThunderclap, 60), new CueSpec(Cues.CinderHit, CueGroup.Sfx, CueMix.Spell, 2, 45, false),
            Spell(Cues.CastThunderclap, 60), Spell(Cues.CastIceEffigy, 60),
            // The effigy's life, audible: walking (spatial — it IS a body now), strikes through
            // its ward (local kiss — play()'s soft band), and the two deaths: one shatters loud
            // (want revised to re-fill from the slab), one melts quiet (term / cap squeeze).
            Spell(Cues.EffigySummon, 55), Shared(Cues.EffigyMelt, 45), Shared(Cues.EffigyShatter, 50),
            new CueSpec(Cues.EffigyHit, CueGroup.Sfx, CueMix.Shared, 3, 40, false),

            // ---- Facet discharges (spatial, loud, the player's item path) ----
            new CueSpec(Cues.CastBoltFire, CueGroup.Sfx, CueMix.Spell, 2, 45, false),
            new CueSpec(Cues.CastBoltFrost, CueGroup.Sfx, CueMix.Spell, 2, 45, false),
            new CueSpec(Cues.CastBoltStorm, CueGroup.Sfx, CueMix.Spell, 2, 45, false),
            new CueSpec(Cues.RollBoulder, CueGroup.Sfx, CueMix.Spell, 3, 48, false),
            new CueSpec(Cues.FreezeBurst, CueGroup.Sfx, CueMix.Spell, 2, 52, false),
            new CueSpec(Cues.FreezeCrash, CueGroup.Sfx, CueMix.Spell, 2, 52, false),
            new CueSpec(Cues.CastSentinel, CueGroup.Sfx, CueMix.Spell, 2, 45, false),

            // ---- Combination facet arcs ----
            // Each finished pairing gets its own authored identity rather than
            // borrowing one of the six base facet pops, which the player has
            // already heard many times and stop registering as anything new.
            new CueSpec(Cues.FacetExplosive, CueGroup.Sfx, CueMix.Spell, 2, 48, false),
            new CueSpec(Cues.FacetFiringLine, CueGroup.Sfx, CueMix.Spell, 1, 45, false),
            new CueSpec(Cues.FacetFireDance, CueGroup.Sfx, CueMix.Spell, 2, 55, false),
            new CueSpec(Cues.FacetDischarge, CueGroup.Sfx, CueMix.Spell, 2, 45, false),
            new CueSpec(Cues.FacetDischargeBody, CueGroup.Sfx, CueMix.Spell, 2, 45, false),
            new CueSpec(Cues.FacetDischargeCharge, CueGroup.Sfx, CueMix.Spell, 2, 40, false),

            // ---- Spell impacts + status loops ----
            Spell(Cues.ImpactFire, 50), Spell(Cues.ImpactFrost, 50), Spell(Cues.ImpactStorm, 50),
            new CueSpec(Cues.DeathAsh, CueGroup.Sfx, CueMix.Shared, 3, 38, false),
            new CueSpec(Cues.DeathShatter, CueGroup.Sfx, CueMix.Shared, 3, 38, false),
            new CueSpec(Cues.DeathSparks, CueGroup.Sfx, CueMix.Shared, 3, 38, false),
            // The six named resonance impacts have their own CUES (SoundController
            // played clips with no scene target, which stayed silent). Heat
            // Shock / Backdraft / Volatile are on a human's hit path this build
            // (applied by the player's own stuff at the boss).
            Spell(Cues.ImpactHeatShock, 60), Spell(Cues.ImpactMeteor, 65),
            new CueSpec(Cues.ImpactFirestorm, CueGroup.Sfx, CueMix.Spell, 2, 65, false),
            Spell(Cues.ImpactBackdraft, 60), Shared(Cues.ImpactVolatile, 65),
            Spell(Cues.ImpactPyroblast, 60),
            // Per-element loop beds: each hazard's body names its own element.
            Loop(Cues.LoopFlameWall, 3), Loop(Cues.LoopGlacialField, 3), Loop(Cues.LoopArcBeam, 4),
            new CueSpec(Cues.LoopCrater, CueGroup.Sfx, CueMix.Spell, 2, 55, true),
            new CueSpec(Cues.LoopStaticGround, CueGroup.Sfx, CueMix.Spell, 2, 55, true),
            new CueSpec(Cues.LoopLingeringFrost, CueGroup.Sfx, CueMix.Spell, 4, 55, true),
            new CueSpec(Cues.LoopTrail, CueGroup.Sfx, CueMix.Spell, 2, 55, true),
            Loop(Cues.LoopLightningOrb, 3), Loop(Cues.LoopInferno, 4), Loop(Cues.LoopWhiteout, 4), Loop(Cues.LoopTempest, 4),
            // The orbit's mid-sprite hiss rides the bed.
            Loop(Cues.LoopCinderOrbit, 3),
            Spell(Cues.StrikeTempest, 55),

            // ---- Cast bell sub-mix: the non-glyphed sigils (Meteor/Polarity/Bastion) needed a
            // committed anchor bell of their own; these exploding clips are re-used as the bells.
            Shared(Cues.StrikeArc, 45),
            Shared(Cues.BastionRipple, 45),
            Spell(Cues.PulseInferno, 50),

            // Localized area hits fit the cast they come from.
            new CueSpec(Cues.HitAreaFire, CueGroup.Sfx, CueMix.Spell, 2, 45, false),
            new CueSpec(Cues.HitAreaFrost, CueGroup.Sfx, CueMix.Spell, 2, 45, false),
            new CueSpec(Cues.HitAreaStorm, CueGroup.Sfx, CueMix.Spell, 2, 45, false),

            // Enemy deaths are the ROOM's confirmation: shared (60% bed), low priority.
            Shared(Cues.EnemyDeath, 35), Shared(Cues.EnemyDeathRanged, 35), Shared(Cues.EnemyDeathElite, 35),

            // ---- Enemy attacks + room cues (shared bed, no bus rules) ----
            Shared(Cues.EnemyAttack, 45), Shared(Cues.EnemyAttackLunge, 45), Shared(Cues.EnemyAttackSlam, 50),
            Shared(Cues.EnemyAttackSpit, 45), Shared(Cues.EnemyAttackSwing, 50),
            new CueSpec(Cues.EnemyBombardierLaunch, CueGroup.Sfx, CueMix.Shared, 3, 55, false),
            new CueSpec(Cues.EnemyBombardierImpact, CueGroup.Sfx, CueMix.Shared, 3, 55, false),
            new CueSpec(Cues.EnemyMenderCast, CueGroup.Sfx, CueMix.Shared, 2, 45, false),
            new CueSpec(Cues.EnemyMenderHeal, CueGroup.Sfx, CueMix.Shared, 3, 40, false),
            Shared(Cues.EnemyLeaperCrouch, 45), Shared(Cues.EnemyLeaperJump, 45), Shared(Cues.EnemyLeaperLand, 50),
            Shared(Cues.EnemyChargerPaw, 45), Shared(Cues.EnemyChargerRush, 55), Shared(Cues.EnemyChargerCrash, 60),
            Shared(Cues.EnemyWardBreak, 60), Shared(Cues.EnemySpawnWarning, 50),
            new CueSpec(Cues.EnemyShotImpact, CueGroup.Sfx, CueMix.Shared, 3, 40, false),
            new CueSpec(Cues.EnemyShieldBlock, CueGroup.Sfx, CueMix.Spell, 3, 60, false),
            new CueSpec(Cues.EnemySplitSwell, CueGroup.Sfx, CueMix.Shared, 2, 35, false),
            new CueSpec(Cues.EnemySplitBurst, CueGroup.Sfx, CueMix.Shared, 3, 45, false),
            new CueSpec(Cues.HazardLavaErupt, CueGroup.Sfx, CueMix.Shared, 1, 65, false),
            new CueSpec(Cues.HazardThunder, CueGroup.Sfx, CueMix.Shared, 3, 65, false),
            // Barrel: the fuse loops (the body's pulse fades it); the blast is the bang.
            new CueSpec(Cues.BarrelFuse, CueGroup.Sfx, CueMix.Shared, 3, 72, true),
            new CueSpec(Cues.BarrelBlast, CueGroup.Sfx, CueMix.Shared, 3, 80, false),
            new CueSpec(Cues.WardenDrone, CueGroup.Sfx, CueMix.Centred, 1, 55, true),
            new CueSpec(Cues.ForgeDrone, CueGroup.Sfx, CueMix.Centred, 1, 55, true),
            // The slag patch's own length figure (optional-mapping: drives per-move
            // sounds — this one owns how long the floor pool hisses over the arena).
            new CueSpec(Cues.ForgeSlagPool, CueGroup.Sfx, CueMix.Shared, 3, 50, true),
            // Boss attack identities: the arena bed's beats share a round-robin loop
            // bank so a fast succession of whiff beats stays audible.
            new CueSpec(Cues.WardenBedFlameSweep, CueGroup.Sfx, CueMix.Shared, 1, 55, true),
            new CueSpec(Cues.WardenBedGlacialRing, CueGroup.Sfx, CueMix.Shared, 1, 55, true),
            new CueSpec(Cues.WardenBedArcLines, CueGroup.Sfx, CueMix.Shared, 1, 55, true),
            new CueSpec(Cues.WardenNovaBuild, CueGroup.Sfx, CueMix.Centred, 1, 58, true),
            new CueSpec(Cues.BossRiftClose, CueGroup.Sfx, CueMix.Shared, 1, 62, false),

            // Player actions ride the spell mix; the player's death is the room's.
            Spell(Cues.PlayerDash, 55), Spell(Cues.PlayerUltimate, 85), Shared(Cues.PlayerDeath, 85),
            // The economy screen's verbs spoke the
            // APPROVED banks through the generic ui.* pops — instrument tones whose
            // rise / fall / shake duality EconomyRoute could not explain (the switch
            // fell through to Click). Own keys now, each a DIFFERENT stamp pick of
            // its bank (repetition is a named risk in every bank): Upgrade rises in
            // warmth (27), Sell lands down and short (34), Reshuffle presents a
            // roll (46).
            Centred(Cues.ItemUpgrade, 60), Centred(Cues.ItemSell, 60), Centred(Cues.ItemReroll, 60),
            Spell(Cues.PlayerBlocked, 55), Spell(Cues.PlayerWardBreak, 65), Spell(Cues.PlayerRally, 55),
            new CueSpec(Cues.PlayerReviving, CueGroup.Sfx, CueMix.Shared, 4, 60, true),
            Shared(Cues.PlayerRevived, 88),
            Centred(Cues.RunWaveStart, 60), Centred(Cues.RunRoomStart, 60),
            Centred(Cues.RunRoomCleared, 60), Centred(Cues.RunDoorsOpen, 55),
            // Closures: vote arming clicks on every D-pad move up to 2 voices
            // (repeats may chatter — the call accepted); the batched ballot count rings once.
            new CueSpec(Cues.RunVoteOn, CueGroup.Sfx, CueMix.Centred, 2, 60, false),
            new CueSpec(Cues.RunVoteOff, CueGroup.Sfx, CueMix.Centred, 2, 60, false),
            new CueSpec(Cues.RunVoteCount, CueGroup.Sfx, CueMix.Centred, 1, 60, false),
            // Gold audibility (the prompted reward + the settling chink) and the
            // merchant's presence — see the comments in Cues for the routing.
            new CueSpec(Cues.RunPayCoin, CueGroup.Ui, CueMix.Centred, 2, 50, false),
            new CueSpec(Cues.RunPayCoinLand, CueGroup.Ui, CueMix.Centred, 1, 55, false),
            new CueSpec(Cues.RunPayXp, CueGroup.Ui, CueMix.Centred, 1, 50, true),
            Sting(Cues.StingLevelUp),
            Centred(Cues.RunAbilityEquipped, 60), Centred(Cues.RunRest, 60),
            Centred(Cues.RunRelicBought, 60), Centred(Cues.RunMerchantOpen, 60), Centred(Cues.RunCampfireLit, 60),
            Sting(Cues.HubClassClaim), Sting(Cues.StingRunLose),
            // Comms ping for a callout arriving from another player's mark — Shared (the room's
            // confirmation, not the caster's spell), pitched to the kind by the router.
            new CueSpec(Cues.CalloutPing, CueGroup.Sfx, CueMix.Shared, 2, 70, false),

            // ---- UI verbs (the ui/io_bus feel, byte-identical to the prototype) ----
            Ui(Cues.UiHover), Ui(Cues.UiClick), Ui(Cues.UiConfirm), Ui(Cues.UiBack), Ui(Cues.UiRefused),
            // Upgrade Tree: the pointer's reading (hover, the same rising stamp as
            // every verb — a tell, not a play) and the Plan verb (a FRESH falling
            // stamp; never the Unforge's descent, which reads as shrink/sell).
            Ui(Cues.UiTreeHover), Ui(Cues.UiTreePlan),

            // Music owns a dedicated Music bus and low-pass comms mode.
            Music(Cues.MusicHub),
            // ONE bed per zone (a third Library peak no longer exists — both
            // peaks are one tense trio in every zone).
            Music(Cues.MusicSanctumNormal), Music(Cues.MusicLibraryNormal), Music(Cues.MusicForgeNormal),
            Music(Cues.MusicCatacombNormal),
            // The arena bed — the Warden's coupled PHRASE (six chord loops + the
            // finale, owned end to end by BossMusicProtocol, NOT the Music tables — the
            // generic tense OPS trio scale-matches across this bed and every gate
            // stays shut while the bed plays: the tension trio yields to the
            // phrase).
            Music(Cues.MusicBossWarden),
        };
        /// <summary>
        /// These two fields are declared after _all, and static initialisers run in textual order,
        /// so _all is already set when these run; Concat and TryGet read all three and therefore
        /// rely on all of them being filled before first use.
        /// </summary>
        private static readonly CueSpec[] _warden = BuildWarden();
        private static readonly CueSpec[] _forge = BuildForge();
    }
}
