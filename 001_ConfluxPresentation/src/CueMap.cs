/*
 * Turns one frame of sim events into cue plays, appending CueCall records to a list the caller
 * supplies. Call BeginFrame once per frame before calling For on each of that frame's events.
 * BeginFrame clears the per-frame sets, primes the hound, lich, warden and forge maps, refreshes
 * cached effigy bodies and live boulder trails from the snapshot, and pre-scans the list for
 * blocked shots and room starts. For offers each event to those four maps in turn, and the first
 * one that claims it ends handling; otherwise a switch picks the keys. Enemy-keyed dictionaries
 * carry kind, last hitter and last damage across frames until the death consumes them.
 */
using System;
using System.Collections.Generic;
using Conflux.Sim;

namespace Conflux.Presentation
{
    /// <summary>One resolved cue play, wherever the sound came from.</summary>
    public readonly struct CueCall
    {
        public readonly string Key;
        public readonly Vec2 Position;
        /// <summary>
        /// When false the cue is centred: AddCentred and the other unplaced calls here pass
        /// Vec2.Zero and owner 0.
        /// </summary>
        public readonly bool Positional;
        /// <summary>
        /// Player id credited for the cue; 0 where no player is credited.
        /// </summary>
        public readonly int Owner;

        public readonly float Pitch;

        /// <summary>Seconds before a queued cue starts.</summary>
        public readonly float Delay;

        public readonly bool AlignEnd;

        public readonly float Hold;

        public readonly int Source;

        /// <summary>Seconds since the event.</summary>
        public readonly float Age;

        /// <summary>Gain offset in decibels.</summary>
        public readonly float GainDb;

        /// <summary>
        /// Every argument after owner has a neutral default (pitch 1, no delay, no hold, age 0, 0
        /// dB), so most calls here pass only the first four.
        /// </summary>
        public CueCall(
            string key, Vec2 position, bool positional, int owner,
            float pitch = 1f, float delay = 0f, bool alignEnd = false, float holdSeconds = 0f,
            int source = 0, float atAge = 0f, float gainDb = 0f)
        {
            Key = key;
            Position = position;
            Positional = positional;
            Owner = owner;
            Pitch = pitch;
            Delay = delay;
            AlignEnd = alignEnd;
            Hold = holdSeconds;
            Source = source;
            Age = atAge;
            GainDb = gainDb;
        }

        /// <summary>
        /// The struct is readonly, so this copy, with only Age replaced, is how a call is re-aged.
        /// </summary>
        public CueCall AtAge(float age)
        {
            return new CueCall(
                Key, Position, Positional, Owner,
                Pitch, Delay, AlignEnd, Hold, Source, age, GainDb);
        }
    }

    /// <summary>Maps sim events to cue keys.</summary>
    public sealed class CueMap
    {
        /// <summary>Pitch and lag of the echo that follows an escalated death.</summary>
        public const float DeathEchoPitch = 1.12f;

        /// <summary>
        /// Lag of the death echo in seconds, passed as the echo's Delay in Died.
        /// </summary>
        public const float DeathEchoDelay = 0.06f;

        /// <summary>Death chime pitch per momentum tier.</summary>
        public static readonly float[] DeathPitch = { 1f, 1.03f, 1.06f, 1.09f };

        // Shots blocked this frame.
        private readonly HashSet<int> _blockedShots = new HashSet<int>();

        // The area effects that already cued a hit this frame.
        private readonly HashSet<int> _areasHit = new HashSet<int>();
        /// <summary>
        /// At EffectEnded, effects it reports as summon hits get neither an end cue nor end layers.
        /// </summary>
        private readonly EffigySummonMarks _summonMarks = new EffigySummonMarks();
        /// <summary>
        /// The four sub-maps get first refusal on every event in For, in the order hound, lich,
        /// warden, forge.
        /// </summary>
        private readonly WardenCueMap _warden = new WardenCueMap();
        private readonly ForgeCueMap _forge = new ForgeCueMap();
        private readonly LichCueMap _lich = new LichCueMap();
        private readonly HoundCueMap _hound = new HoundCueMap();
        /// <summary>
        /// Trail ids of live boulders, rebuilt in each BeginFrame and handed to AreaHitGainDb.
        /// </summary>
        private readonly HashSet<int> _boulderTrails = new HashSet<int>();

        // The last seen effigy bodies; the end cue reads them.
        private readonly Dictionary<int, EffigyState> _effigies = new Dictionary<int, EffigyState>();

        // Enemy id → kind, as last seen alive, for the remains the kill leaves no body.
        private readonly Dictionary<int, EnemyKind> _kinds = new Dictionary<int, EnemyKind>();

        // Enemy id → the player whose hit last landed on it, to credit the death chime.
        private readonly Dictionary<int, int> _lastOwner = new Dictionary<int, int>();

        // Enemy id → the last hit's element and reaction, for the voices that echo
        // the finishing touch.
        private readonly Dictionary<int, (Element Element, ReactedState Reaction)> _lastDamage
            = new Dictionary<int, (Element, ReactedState)>();

        /// <summary>
        /// Clears the state kept across frames and resets the sub-maps. The per-frame sets and the
        /// room flag are left for BeginFrame to clear.
        /// </summary>
        public void Reset()
        {
            _summonMarks.Reset();
            _warden.Reset();
            _forge.Reset();
            _lich.Reset();
            _hound.Reset();
            _lastOwner.Clear();
            _lastDamage.Clear();
            _kinds.Clear();
            _effigies.Clear();
            _boulderTrails.Clear();
        }

        /// <summary>
        /// The pre-scan must see the whole list before For runs. For example, a ShotBlocked that
        /// comes later in the list than the same shot's HostileEnded still silences that impact.
        /// _effigies is not cleared here, so a body stays cached after it leaves the snapshot,
        /// until EffigyEnded or Reset removes it. With a null world the boulder set ends up empty
        /// and the effigy cache keeps its old entries.
        /// </summary>
        public void BeginFrame(IReadOnlyList<SimEvent> events, float now, SimWorld world = null)
        {
            _blockedShots.Clear();
            _areasHit.Clear();
            _roomChanged = false;
            _summonMarks.BeginFrame();
            _warden.BeginFrame(events);
            _forge.BeginFrame(events, world);
            _lich.BeginFrame(events, world);
            _hound.BeginFrame(world);
            if (world != null)
            {
                foreach (EffigyState fig in world.Effigies)
                {
                    // Overwrites the cached entry with this frame's body, so the cache holds the
                    // latest one seen.
                    _effigies[fig.Id] = fig;
                }
            }
            // The boulder trails, gathered from the snapshot before the loop.
            _boulderTrails.Clear();
            if (world != null)
            {
                foreach (EffectState fx in world.Effects)
                {
                    // A TrailId of 0 counts as no trail and is skipped.
                    if (fx.IsBoulder && !fx.Dead && fx.TrailId != 0)
                    {
                        _boulderTrails.Add(fx.TrailId);
                    }
                }
            }
            for (int i = 0; i < events.Count; i++)
            {
                SimEvent e = events[i];
                if (e.Type == SimEventType.ShotBlocked)
                {
                    _blockedShots.Add(e.Subject);
                }
                else if (e.Type == SimEventType.RoomStarted)
                {
                    _roomChanged = true;
                }
            }
        }

        /// <summary>
        /// Set by any RoomStarted in the frame. It then mutes shot impacts and delivery cues for
        /// the whole frame, including events listed before the room start.
        /// </summary>
        private bool _roomChanged;

        /// <summary>
        /// findEffect may be null, in which case every effect lookup yields null. localPlayerId
        /// limits personal cues to that player. Event types with no case below add nothing.
        /// </summary>
        public void For(
            in SimEvent e, SimWorld world, Func<int, EffectState> findEffect, int localPlayerId,
            List<CueCall> into)
        {
            // A sub-map that returns true has consumed the event, so the maps earlier in this
            // chain take precedence over later ones and over the switch.
            if (_hound.For(in e, world, into)) return;

            if (_lich.For(in e, world, into))
            {
                return;
            }

            if (_warden.For(in e, world, into))
            {
                return;
            }

            if (_forge.For(in e, world, into))
            {
                return;
            }

            switch (e.Type)
            {
                case SimEventType.AbilityCast:
                {
                    // A null key means this cast has no voice.
                    string castCue = EffectLook.CastCue(world, in e);
                    if (castCue != null)
                    {
                        into.Add(new CueCall(
                            castCue, e.Position, true, e.Subject,
                            gainDb: EffectLook.CastGainDb(in e)));
                    }
                    break;
                }

                // Remember the kind while the snapshot still has it; the death names the chime.
                case SimEventType.EnemySpawned:
                    RememberKind(e.Subject, world);
                    break;

                case SimEventType.EffectSpawned:
                {
                    // fx is null when the finder is missing or cannot find the id. Claim and
                    // SpawnCue still receive it.
                    EffectState fx = findEffect?.Invoke(e.Subject);
                    _summonMarks.Claim(fx);
                    if (EffectLook.SpawnCue(world, fx, out CueCall cue))
                    {
                        into.Add(cue);
                    }
                    break;
                }

                case SimEventType.EffectEnded:
                {
                    EffectState fx = findEffect?.Invoke(e.Subject);
                    // Read before Forget, which drops the mark this check depends on.
                    bool summonHit = _summonMarks.IsSummonHit(e.Subject);
                    _summonMarks.Forget(e.Subject);
                    // A missing effect or a summon hit skips both the end cue and the end layers.
                    if (fx != null && !summonHit)
                    {
                        string end = EffectLook.EndCue(fx, world);
                        if (end != null)
                        {
                            into.Add(new CueCall(
                                end, fx.Position, true, fx.OwnerId,
                                gainDb: EffectLook.EndGainDb(world, fx)));
                        }
                    }

                    if (fx != null && !summonHit)
                    {
                        EffectLook.EndLayers(world, fx, into);
                    }
                    break;
                }

                case SimEventType.EffigySummoned:
                {
                    // e.Other is marked with the summon marks and also credited as the owner of
                    // the summon cue.
                    _summonMarks.Summoned(e.Other);
                    EffigyState fig = world?.FindEffigy(e.Subject);
                    if (fig != null)
                    {
                        // Caches the body at summon time so that EffigyEnded can still find it if
                        // the snapshot has lost it.
                        _effigies[e.Subject] = fig;
                    }

                    Add(into, "effigy.summon", e.Position, e.Other);
                    break;
                }

                case SimEventType.EffigyHit:
                    Add(into, "effigy.hit", e.Position, 0);
                    break;

                case SimEventType.EffigyEnded:
                    // Add skips the key if EndCue returns null.
                    Add(into, EffigyLook.EndCue(in e), e.Position, 0);
                    EffigyState body = world?.FindEffigy(e.Subject);
                    // Falls back to the body cached from an earlier frame; body stays null if the
                    // effigy was never seen.
                    if (body == null)
                    {
                        _effigies.TryGetValue(e.Subject, out body);
                    }

                    // The effigy is over, so its cached body is dropped.
                    _effigies.Remove(e.Subject);
                    EffectLook.EntombCue(world, in e, body, into);
                    break;

                case SimEventType.EnemyExploded:
                    Add(into, "impact.volatile", e.Position, 0);
                    break;

                case SimEventType.EnemyDied:
                    Died(in e, world, into);
                    break;

                case SimEventType.SplitPending:
                    Add(into, "enemy.split_swell", e.Position, 0);
                    break;

                case SimEventType.SplitBurst:
                    Add(into, "enemy.split_burst", e.Position, 0);
                    break;

                case SimEventType.EnemyHit:
                    // A hit with owner 0 leaves the previous credit in place, so the last player
                    // to land a hit keeps the death chime.
                    if (e.Owner != 0)
                    {
                        _lastOwner[e.Subject] = e.Owner;
                    }

                    RememberKind(e.Subject, world);

                    // Always overwritten, whatever the owner, so the death layer follows the very
                    // last hit.
                    _lastDamage[e.Subject] = (e.Element, e.Reaction);
                    // Child hits name their parent: one impact voice per effect, and
                    // none for an area that already cued this frame.
                    if (e.Group != DamageGroup.Status && !_areasHit.Contains(e.Other))
                    {
                        EffectState area = findEffect?.Invoke(e.Other);
                        if (EffectLook.OrbHit(in e, area))
                        {
                            // Marking the area silences its later hits this frame. For example, if
                            // five EnemyHit events name the same area in Other, the first adds a
                            // cue and the other four fail the check above.
                            _areasHit.Add(e.Other);
                            Add(into, "cinder.hit", e.Position, e.Owner);
                        }
                        else
                        {
                            string hit = EffectLook.AreaHitCue(area);
                            if (hit != null)
                            {
                                _areasHit.Add(e.Other);
                                // Fire dance and icebreak sound at the struck enemy; other areas
                                // sound at the area's own position.
                                Vec2 emit = EffectLook.IsFireDance(area)
                                    || EffectLook.IsIcebreak(area) ? e.Position : area.Position;
                                into.Add(new CueCall(
                                    hit, emit, true, area.OwnerId,
                                    gainDb: EffectLook.AreaHitGainDb(
                                        area, _boulderTrails)));
                            }
                        }
                    }

                    break;

                case SimEventType.EnemyAttacked:
                    // Written as a negation, so only attacks whose Amount is not above zero cue.
                    if (!(e.Amount > SimScalar.Zero))
                    {
                        Add(into, AttackCue(world?.FindEnemy(e.Subject)), e.Position, 0);
                    }

                    break;

                case SimEventType.TelegraphStarted:
                    // WindUpCue returns null for kinds without a wind-up, and Add then drops the
                    // cue.
                    Add(into, WindUpCue(world?.FindEnemy(e.Subject)), e.Position, 0);
                    break;

                case SimEventType.EnemyMoveStarted:
                    // Only transitions with Other zero cue. The Charger is looked up twice, which
                    // relies on the enemy still being present in the same snapshot.
                    if (e.Other != 0 || world == null)
                    {
                        break;
                    }

                    // If the enemy is missing or is not a Charger, the null-conditional makes the
                    // comparison false and nothing cues.
                    if (world.FindEnemy(e.Subject)?.Kind == EnemyKind.Charger)
                    {
                        Add(into, "enemy.charger.rush", world.FindEnemy(e.Subject).Position, 0);
                    }
                    break;

                case SimEventType.EnemyLeapt:
                    Add(into, "enemy.leaper.jump", e.Position, 0);
                    break;

                // A heat shock stun has its own cue.
                case SimEventType.EnemyStunned:
                    // Any other stun plays the charger crash.
                    if (!EffectLook.IsHeatShockStun(in e))
                    {
                        Add(into, "enemy.charger.crash", e.Position, 0);
                    }

                    break;

                // Shots a block answered play no impact; the block owns the cue.
                case SimEventType.HostileEnded when !_roomChanged
                    && !_blockedShots.Contains(e.Subject):
                    Add(into, "enemy.shot_impact", e.Position, 0);
                    break;

                case SimEventType.AttackBlocked:
                    // The owner comes from the blocking effect named in Other, or 0 when there is
                    // no finder or no such effect.
                    Add(into, "enemy.shield_block", e.Position, findEffect?.Invoke(e.Other)?.OwnerId ?? 0);
                    break;

                case SimEventType.WardBroken:
                    Add(into, "enemy.ward_break", e.Position, 0);
                    break;

                case SimEventType.SpawnWarning:
                    Add(into, "enemy.spawn_warning", e.Position, 0);
                    break;

                case SimEventType.ArcStruck:
                    Add(into, "strike.arc", e.Position, 0);
                    break;

                case SimEventType.ShotBlocked:
                    Add(into, "bastion.ripple", e.Position, 0);
                    break;

                case SimEventType.HazardStarted when e.Other != 8 && e.Other != 19
                    && e.Other != 20 && e.Other != 16 && e.Other != 17:
                    Add(
                        into,
                        e.Other == 0 ? "hazard.lava_erupt"
                        : (e.Other == 1 || e.Other == 18 || e.Other == 21) ? "hazard.thunder"
                        : "impact.volatile",
                        e.Position, 0);
                    break;

                case SimEventType.PlayerDashed:
                    Add(into, "player.dash", e.Position, e.Subject);
                    break;

                case SimEventType.UltimateCast:
                    Add(into, "player.ultimate", e.Position, e.Subject);
                    break;

                case SimEventType.PlayerDied:
                    Add(into, "player.death", e.Position, 0);
                    break;

                case SimEventType.PlayerRevived:
                    Add(into, "player.revived", e.Position, 0);
                    break;

                // The run's beats, not positional.
                case SimEventType.WaveStarted:
                    AddCentred(into, "run.wave_start");
                    break;

                case SimEventType.RoomStarted:
                    AddCentred(into, "run.room_start");
                    break;

                case SimEventType.RoomCleared:
                    AddCentred(into, "run.room_cleared");
                    break;

                case SimEventType.VoteChanged:
                    // Other equal to -1 gives the off cue; any other value gives the on cue.
                    AddCentred(into, e.Other != -1 ? "run.vote_on" : "run.vote_off");
                    break;

                // A swap with Other equal to -1 matches no case and plays nothing.
                case SimEventType.ClassSwapped when e.Other != -1:
                    AddCentred(into, "hub.class_claim");
                    break;

                case SimEventType.ClassClaimed:
                    AddCentred(into, "hub.class_claim");
                    break;

                case SimEventType.RunEnded:
                    // Run end reuses the vote keys: Other equal to 1 plays the on cue, and
                    // anything else plays the off cue.
                    AddCentred(into, e.Other == 1 ? "run.vote_on" : "run.vote_off");
                    break;

                case SimEventType.RunLost:
                    AddCentred(into, "sting.run_lose");
                    break;

                // Only the local player's own picks cue.
                case SimEventType.AbilityEquipped:
                    Mine(into, e.Subject, localPlayerId, "run.ability_equipped");
                    break;

                case SimEventType.RelicBought:
                    Mine(into, e.Subject, localPlayerId, "run.relic_bought");
                    break;

                case SimEventType.ItemUpgraded:
                    Mine(into, e.Subject, localPlayerId, "item.upgrade");
                    break;

                case SimEventType.ItemSold:
                    Mine(into, e.Subject, localPlayerId, "item.sell");
                    break;

                case SimEventType.OffersRerolled:
                    Mine(into, e.Subject, localPlayerId, "item.reroll");
                    break;

                case SimEventType.ActionRefused:
                    // Refusals counted as dash dodges or blind misses stay silent.
                    if (FeedbackRules.IsDashDodge(e) || FeedbackRules.IsBlindMiss(e)) break;
                    Add(into, "player.blocked", e.Position, e.Subject);
                    break;

                case SimEventType.PlayerWardBroken:
                    Add(into, "player.ward_break", e.Position, e.Subject);
                    break;

                case SimEventType.RallyGiven:
                    Add(into, "player.rally", e.Position, e.Subject);
                    break;

                case SimEventType.OrbPicked:
                    // Here the player is read from Other, not Subject.
                    Mine(into, e.Other, localPlayerId, "ui.refused");
                    break;

                case SimEventType.EnemyCollided:
                    // Needs a positive Amount, a snapshot, and a Charger still present in it.
                    if (e.Amount > SimScalar.Zero && world != null
                        && world.FindEnemy(e.Subject)?.Kind == EnemyKind.Charger)
                    {
                        Add(into, "enemy.charger.crash", e.Position, 0);
                    }
                    break;

                case SimEventType.OrbThrown:
                    Add(into, "cinder.throw", e.Position, e.Other);
                    break;

                case SimEventType.PlayerMoved:
                    // Only Other equal to 1 plays the dash cue, with no owner credited.
                    if (e.Other == 1)
                    {
                        Add(into, "player.dash", e.Position, 0);
                    }
                    break;

                case SimEventType.EnemyDeliveryArrived:
                    // Skipped on a room-change frame or when Amount is not positive. Other equal
                    // to 0 plays the bombardier impact, and any other value plays the mender heal.
                    if (!_roomChanged && e.Amount > SimScalar.Zero)
                    {
                        Add(into, e.Other == 0 ? "enemy.bombardier.impact" : "enemy.mender.heal", e.Position, 0);
                    }
                    break;

                case SimEventType.Pinged:
                    // Other is cast to the Callout enum and mapped to its key.
                    Add(into, Cues.Callout((Callout)e.Other), e.Position, e.Subject);
                    break;

                case SimEventType.BarrelExploded:
                    Add(into, "hazard.barrel_blast", e.Position, 0);
                    break;

                case SimEventType.HeatShockPulse:
                    // Positional at pitch 0.78 and credited to Subject; the other parameters keep
                    // their defaults.
                    into.Add(new CueCall("impact.heat_shock", e.Position, true, e.Subject, 0.78f));
                    break;

                case SimEventType.IcebreakWave:
                    Add(into, "cast.icebreak_wave", e.Position, e.Subject);
                    break;

                case SimEventType.HazardStruck:
                    // Only Other equal to 4 sounds; every other struck hazard is silent here.
                    if (e.Other == 4)
                    {
                        into.Add(new CueCall("hazard.thunder", e.Position, true, e.Subject, 0.88f));
                    }
                    break;

                case SimEventType.CardPicked:
                    Add(into, "run.ability_equipped", e.Position, e.Subject);
                    break;

                case SimEventType.UltimateFacetChosen:
                    EffectLook.FacetCue(in e, localPlayerId, into);
                    break;

                case SimEventType.UltimateChosen:
                    Add(into, "run.ability_equipped", e.Position, e.Subject);
                    break;

                case SimEventType.PassiveProc:
                    // Needs the local player, a positive Amount and Other of 90 or 92. It then
                    // plays a centred upgrade cue 0.12 s late at -6 dB.
                    if (e.Subject == localPlayerId && e.Amount > SimScalar.Zero
                        && (e.Other == 90 || e.Other == 92))
                    {
                        into.Add(new CueCall(
                            "item.upgrade", Vec2.Zero, false, 0,
                            delay: 0.12f, gainDb: -6f));
                    }
                    break;
            }
        }

        /// <summary>
        /// Centred, unowned cue, added only when the event's player is the local one.
        /// </summary>
        private static void Mine(List<CueCall> into, int playerId, int localPlayerId, string key)
        {
            if (playerId == localPlayerId)
            {
                AddCentred(into, key);
            }
        }

        /// <summary>
        /// A null enemy makes the switch value null, which falls to the generic attack key.
        /// </summary>
        private static string AttackCue(EnemyState enemy)
        {
            switch (enemy?.Kind)
            {
                case EnemyKind.SmallRunner:
                case EnemyKind.Runner:
                    return "enemy.attack.lunge";
                case EnemyKind.Bruiser:
                    return "enemy.attack.slam";
                case EnemyKind.Spitter:
                    return "enemy.attack.spit";
                case EnemyKind.Shielder:
                    return "enemy.attack.swing";
                case EnemyKind.Bombardier:
                    return "enemy.bombardier.launch";
                case EnemyKind.Mender:
                    return "enemy.mender.cast";
                case EnemyKind.Leaper:
                    return "enemy.leaper.land";
                case EnemyKind.Charger:
                    return "enemy.charger.rush";
                default:
                    return "enemy.attack";
            }
        }

        // The wind-up's own keys, set per kind where the kind has one; otherwise no cue.
        private static string WindUpCue(EnemyState enemy)
        {
            // A null key makes Add skip it.
            switch (enemy?.Kind)
            {
                case EnemyKind.Leaper:
                    return "enemy.leaper.crouch";
                case EnemyKind.Charger:
                    return "enemy.charger.paw";
                default:
                    return null;
            }
        }

        /// <summary>An enemy's death: the kind's voice credited to the killer, the
        /// finishing element's layer, and an echo at high momentum.</summary>
        private void Died(in SimEvent e, SimWorld world, List<CueCall> into)
        {
            // killer stays 0 if no owned hit was ever recorded for this enemy.
            _lastOwner.TryGetValue(e.Subject, out int killer);
            _lastOwner.Remove(e.Subject);
            // With no recorded hit, fatal is the default pair.
            _lastDamage.TryGetValue(e.Subject, out (Element Element, ReactedState Reaction) fatal);
            _lastDamage.Remove(e.Subject);
            // A non-zero Other on the death overrides the recorded hitter.
            int credited = e.Other != 0 ? e.Other : killer;
            int tier = world != null ? MomentumRules.Tier(world) : 0;
            // Clamps the tier to the last pitch slot. For example, tier 5 becomes 3, so the pitch
            // is 1.09.
            if (tier > DeathPitch.Length - 1)
            {
                tier = DeathPitch.Length - 1;
            }

            // An enemy whose kind was never remembered uses the voice for default(EnemyKind).
            string voice = DeathVoice(
                _kinds.TryGetValue(e.Subject, out EnemyKind kind) ? kind : default);
            _kinds.Remove(e.Subject);
            into.Add(new CueCall(voice, e.Position, true, credited, DeathPitch[tier]));

            // The finishing touch: the element that dealt the blow adds its own layer.
            string stamp = KillLook.DeathLayerCue(fatal.Element, fatal.Reaction);
            if (stamp != null)
            {
                into.Add(new CueCall(
                    stamp, e.Position, true, credited, DeathPitch[tier]));
            }

            // Escalated deaths sound their own echo a beat behind.
            if (tier >= 2)
            {
                // At tier 2 or 3, the echo repeats the element layer if there is one, otherwise
                // the voice, at 1.12 pitch and 0.06 s late. For example, a tier-3 Spitter kill
                // with no layer plays the ranged death at 1.09, then again at 1.12.
                into.Add(new CueCall(
                    stamp ?? voice, e.Position, true, credited,
                    DeathEchoPitch, DeathEchoDelay));
            }
        }

        /// <summary>The death cue of an enemy, by kind.</summary>
        public static string DeathVoice(EnemyKind kind)
        {
            // Kinds not listed, including any new ones, fall to the plain death key.
            switch (kind)
            {
                case EnemyKind.Spitter:
                case EnemyKind.Leaper:
                    return "enemy.death.ranged";
                case EnemyKind.Bruiser:
                case EnemyKind.Shielder:
                case EnemyKind.Charger:
                    return "enemy.death.elite";
                default:
                    return "enemy.death";
            }
        }

        /// <summary>
        /// Updates only when the enemy is found, so the last kind seen outlives the enemy's removal
        /// from the snapshot.
        /// </summary>
        private void RememberKind(int id, SimWorld world)
        {
            EnemyState enemy = world?.FindEnemy(id);
            if (enemy != null)
            {
                _kinds[id] = enemy.Kind;
            }
        }

        /// <summary>
        /// A null key adds nothing, so the case code can pass lookups that may return null.
        /// </summary>
        private static void Add(List<CueCall> into, string key, Vec2 at, int owner)
        {
            if (key != null)
            {
                into.Add(new CueCall(key, at, true, owner));
            }
        }

        /// <summary>
        /// Non-positional at Vec2.Zero with owner 0; a null key adds nothing.
        /// </summary>
        private static void AddCentred(List<CueCall> into, string key)
        {
            if (key != null)
            {
                into.Add(new CueCall(key, Vec2.Zero, false, 0));
            }
        }
    }
}
