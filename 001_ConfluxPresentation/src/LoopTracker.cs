/*
 * Keeps looping positional sounds alive for exactly as long as the sim state behind them exists.
 * Effect loops are pushed in through Spawned and Ended. Player storms, orbits, ground beds,
 * revives, slag pools, the lich chain and barrel fuses are pulled fresh on every Update. Each
 * family maps a sim id to the voice it started; every pass fades and drops entries whose source is
 * gone or whose voice the pool no longer owns, re-places the survivors, and starts missing ones
 * only when not quiet. Reset and StopAll hard-stop every held voice and forget them.
 */
using Conflux.Game;
using UnityEngine;

namespace Conflux.Presentation
{
    // Lingering footfalls and shared-beam drones — positional loops whose only owner
    // is the effect that is living. The view asks and releases; what plays is here.
    public sealed class LoopTracker
    {
        // A whine, not a song: the Cinder channel being used up.
        public const float ChainWindPitch = 1.6f;

        /// <summary>
        /// Every play, placement, pitch and fade goes through this; Pool.Owns is the test every
        /// pass uses to decide a held voice is still its own.
        /// </summary>
        private readonly ICueVoices _audio;
        /// <summary>
        /// Keyed by effect id; the cue key and owner are kept so Update can re-place the voice
        /// without asking EffectLook for the cue again.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, (Voice Voice, string Key, int Owner)> _effects
            = new System.Collections.Generic.Dictionary<int, (Voice, string, int)>();
        private readonly System.Collections.Generic.Dictionary<int, Voice> _storms =
            new System.Collections.Generic.Dictionary<int, Voice>();
        /// <summary>
        /// Scratch list shared by every pass and cleared at the start of each; ids are gathered
        /// first and removed afterwards because a dictionary cannot change while it is being
        /// enumerated.
        /// </summary>
        private readonly System.Collections.Generic.List<int> _gone = new System.Collections.Generic.List<int>();

        private readonly System.Collections.Generic.Dictionary<int, Voice> _slag =
            new System.Collections.Generic.Dictionary<int, Voice>();
        /// <summary>
        /// Filled each frame by ForgeSlag.Pools with the hazard ids that should have a bubbling
        /// voice.
        /// </summary>
        private readonly System.Collections.Generic.List<int> _slagWanted = new System.Collections.Generic.List<int>();
        private readonly System.Collections.Generic.Dictionary<int, Voice> _orbits =
            new System.Collections.Generic.Dictionary<int, Voice>();
        private readonly System.Collections.Generic.Dictionary<int, Voice> _trails =
            new System.Collections.Generic.Dictionary<int, Voice>();
        private readonly System.Collections.Generic.Dictionary<int, Voice> _frostGround =
            new System.Collections.Generic.Dictionary<int, Voice>();
        /// <summary>
        /// Scratch map rebuilt by each GroundBeds call, so the trail pass and the frost pass never
        /// see each other's choices.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, Conflux.Sim.EffectState> _groundWanted =
            new System.Collections.Generic.Dictionary<int, Conflux.Sim.EffectState>();
        private readonly System.Collections.Generic.Dictionary<int, (Voice Voice, int Reviver)> _revives =
            new System.Collections.Generic.Dictionary<int, (Voice, int)>();
        /// <summary>
        /// Keyed by index into BarrelSpots; the fuse tick and position captured at start let a
        /// later pass tell a new fuse at the same index from the old one.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, (int Fuse, Conflux.Sim.Vec2 At, Voice Voice)>
            _barrelFuses = new System.Collections.Generic.Dictionary<int, (int, Conflux.Sim.Vec2, Voice)>();
        /// <summary>
        /// The single lich chain voice, or Voice.None when nothing is held.
        /// </summary>
        private Voice _chain = Voice.None;
        /// <summary>
        /// Quiet flag from the previous Update, used to catch the frame quiet ends.
        /// </summary>
        private bool _wasQuiet;

        public LoopTracker(ICueVoices audio)
        {
            _audio = audio;
        }

        // --- Pushes — one per beam (channel data, GameLoop.EffectStarted) ---

        public void Spawned(Conflux.Sim.EffectState effect)
        {
            // A null cue means the effect has no loop; an id already held is skipped, so
            // re-spawning every effect after quiet never doubles a loop.
            string loop = EffectLook.LoopCue(effect);
            if (loop == null || _effects.ContainsKey(effect.Id)) return;
            float pitch = EffectLook.LoopGainDb(effect);
            Voice voice = _audio.Play(loop, SimSpace.ToWorld(effect.Position, 0f), effect.OwnerId,
                gainDb: pitch);
            // A failed play is not recorded, so that effect gets no loop until Spawned is called
            // for it again, for example when quiet ends.
            if (voice.Valid) _effects[effect.Id] = (voice, loop, effect.OwnerId);
        }

        public void Ended(int effectId)
        {
            // An unknown id does nothing, so a second Ended for the same effect is harmless.
            if (!_effects.TryGetValue(effectId, out var held)) return;
            Fade(held.Voice);
            _effects.Remove(effectId);
        }

        public void Update(Conflux.Game.GameLoop loop, bool quiet)
        {
            var world = loop.World;

            // Leaving the pool: what was living is gone. Re-entering: what lives is found again.
            if (_wasQuiet && !quiet)
            {
                // Voices kept through quiet stay as they are, because Spawned skips ids already
                // held; only effects that lost or never had a loop get one.
                foreach (var effect in world.Effects) Spawned(effect);
            }
            // Stored after the check so the quiet-to-loud edge is seen on exactly one frame.
            _wasQuiet = quiet;

            _gone.Clear();
            foreach (var pair in _effects)
            {
                var effect = world.FindEffect(pair.Key);
                // A voice the pool reclaimed is handled like a vanished effect; both are routed
                // through Ended, which fades the voice and drops the record.
                if (effect == null || !_audio.Pool.Owns(pair.Value.Voice)) { _gone.Add(pair.Key); continue; }
                // The loop follows the interpolated position between sim ticks, and its gain is
                // recomputed from the effect every frame.
                Vector3 at = SimSpace.ToWorld(loop.Interpolated(effect.Id, effect.Position), 0f);
                _audio.Place(pair.Value.Voice, pair.Value.Key, at, pair.Value.Owner,
                    EffectLook.LoopGainDb(effect));
            }
            foreach (int id in _gone) Ended(id);

            // One storm per player while that player's reach is stirring.
            foreach (Conflux.Sim.PlayerState player in world.Players)
            {
                bool stirring = EffectLook.Reach(world, player) > 0f;
                // Held needs both a record and pool ownership; a reclaimed voice counts as not
                // held, so a fresh Play overwrites the stale record below.
                bool held = _storms.TryGetValue(player.Id, out Voice voice) && _audio.Pool.Owns(voice);
                Vector3 at = SimSpace.ToWorld(loop.Interpolated(player.Id, player.Position), 0f);
                if (stirring && !held)
                {
                    // Quiet only blocks new starts; storms already held still move and still fade
                    // below.
                    if (quiet) continue;
                    Voice started = _audio.Play("loop.tempest", at, player.Id, gainDb: 0f);
                    if (started.Valid) _storms[player.Id] = started;
                }
                else if (stirring)
                {
                    _audio.Place(voice, "loop.tempest", at, player.Id, 0f);
                }
                else if (held)
                {
                    Fade(voice);
                    _storms.Remove(player.Id);
                }
            }
            _gone.Clear();
            foreach (var pair in _storms)
            {
                // The loop above visits only players still in the world, so storms of players who
                // left are caught here.
                if (world.FindPlayer(pair.Key) == null) _gone.Add(pair.Key);
            }
            foreach (int player in _gone) { Fade(_storms[player]); _storms.Remove(player); }

            // The remaining passes are independent of one another, but each reuses _gone and so
            // must run one after another, never interleaved.
            Orbits(loop, world, quiet);
            GroundBeds(loop, world, quiet, _trails, "loop.trail", false);
            GroundBeds(loop, world, quiet, _frostGround, "loop.lingering_frost", true);
            Revives(loop, world, quiet);
            SlagPools(world, quiet);
            RimeChain(world, quiet);
            BarrelFuses(world, loop.WarningTick, quiet);
        }

        // One lingering bed per group — a sweeper's ground, or one player's own frost —
        // under the newest patch standing; nothing new is begun while quiet.
        private void GroundBeds(Conflux.Game.GameLoop loop, Conflux.Sim.SimWorld world, bool quiet,
            System.Collections.Generic.Dictionary<int, Voice> held, string key, bool frost)
        {
            _groundWanted.Clear();
            foreach (var effect in world.Effects)
            {
                if (effect.Dead) continue;
                if (!(frost ? effect.IsLingeringFrost : EffectLook.JoinsTrail(effect))) continue;
                // Frost groups by owner and trails by cast group, so the same int key means
                // different things in the two dictionaries passed in.
                int who = frost ? effect.OwnerId : effect.CastGroup;
                // The highest id wins each group; for patches 4 and 9 in one group, the bed sits
                // under patch 9.
                if (!_groundWanted.TryGetValue(who, out var best) || effect.Id > best.Id)
                    _groundWanted[who] = effect;
            }
            _gone.Clear();
            foreach (var pair in held)
            {
                // A group whose last patch died or went dead loses its bed here, before any new
                // bed is started.
                if (!_groundWanted.ContainsKey(pair.Key) || !_audio.Pool.Owns(pair.Value)) _gone.Add(pair.Key);
            }
            foreach (int who in _gone) { Fade(held[who]); held.Remove(who); }
            foreach (var pair in _groundWanted)
            {
                var effect = pair.Value;
                Vector3 at = SimSpace.ToWorld(loop.Interpolated(effect.Id, effect.Position), 0f);
                // A held bed moves to whichever patch is newest now, not the one it started under.
                if (held.TryGetValue(pair.Key, out Voice voice))
                    _audio.Place(voice, key, at, effect.OwnerId, 0f);
                else if (!quiet)
                {
                    Voice started = _audio.Play(key, at, effect.OwnerId, gainDb: 0f);
                    if (started.Valid) held[pair.Key] = started;
                }
            }
        }

        // The fuse before a barrel bursts — one voice per spot. Pitch climbs and the
        // gain pulses with the fuse as it runs down.
        private void BarrelFuses(Conflux.Sim.SimWorld world, float tick, bool quiet)
        {
            var spots = world.BarrelSpots;
            _gone.Clear();
            foreach (var pair in _barrelFuses)
            {
                int index = pair.Key;
                var (fuse, at, voice) = pair.Value;
                // A fuse is retired when its index is gone, its fuse tick changed, the tick has
                // reached the fuse, the spot moved, or the pool reclaimed the voice.
                if (index >= spots.Count || spots[index].FuseTick != fuse || tick >= fuse
                    || spots[index].Position != at || !_audio.Pool.Owns(voice)) _gone.Add(index);
            }
            foreach (int gone in _gone) { Fade(_barrelFuses[gone].Voice); _barrelFuses.Remove(gone); }
            for (int i = 0; i < spots.Count; i++)
            {
                var spot = spots[i];
                // A FuseTick of zero or below means no fuse is running; a tick at or past it means
                // the barrel is done.
                if (spot.FuseTick <= 0 || tick >= spot.FuseTick) continue;
                float t = DemolitionView.FuseProgress(spot.FuseTick, tick);
                // Pitch climbs linearly from 0.91 at the start of the fuse to 1.06 at its end.
                float pitch = Mathf.Lerp(0.91f, 1.06f, t);
                // At t = 0.5 the base gain is −1.5 + 2.5 × 0.5 = −0.25 dB; a pulse of 1 leaves
                // that as is, and a pulse of 0 takes a further 10 dB off.
                float gain = Mathf.Lerp(-1.5f, 1f, t) - 10f * (1f - DemolitionView.FusePulse(t));
                Vector3 world3 = SimSpace.ToWorld(spot.Position, 0f);
                if (_barrelFuses.TryGetValue(i, out var held))
                {
                    _audio.Place(held.Voice, "hazard.barrel_fuse", world3, 0, gain);
                    _audio.Pool.SetPitch(held.Voice, pitch);
                    continue;
                }
                if (quiet) continue;
                // The fuse tick and position are stored so that the check above notices a new fuse
                // at this index.
                Voice started = _audio.Play("hazard.barrel_fuse", world3, 0, pitch, gain);
                if (started.Valid) _barrelFuses[i] = (spot.FuseTick, spot.Position, started);
            }
        }

        // The Rime Lich's charge is spent the instant the caps leave the world — that
        // charge is the whole of the row this cue answers (CueTables.VoicePlan.RimeChain).
        public static bool ChainWinds(Conflux.Sim.SimWorld world) => world.Boss != null && world.Boss.Lich.ChainAlive;

        // A playing run's one Cinder channel, at its last place, for as long as it has one.
        // There is no stop on it to send — the channel catching is the whole of that note.
        private void RimeChain(Conflux.Sim.SimWorld world, bool quiet)
        {
            bool held = _chain.Valid && _audio.Pool.Owns(_chain);
            bool wound = ChainWinds(world);
            if (!wound)
            {
                if (held) Fade(_chain);
                // Cleared even when nothing was held, so a voice that lapsed in the pool is not
                // placed again.
                _chain = Voice.None;
                return;
            }
            Vector3 at = SimSpace.ToWorld(world.Boss.Lich.ChainAt, 0f);
            if (held) { _audio.Place(_chain, "loop.whiteout", at, 0, 0f); return; }
            if (quiet) return;
            // Validity is not checked; an invalid result fails the held test on the next frame,
            // and the play is tried again once not quiet.
            _chain = _audio.Play("loop.whiteout", at, 0, ChainWindPitch, 0f);
        }

        // One medallion rune per player being knelt over, on that player's own place on
        // the pavement the way the orbits ride theirs.
        private void Revives(Conflux.Game.GameLoop loop, Conflux.Sim.SimWorld world, bool quiet)
        {
            var run = world.Run;
            _gone.Clear();
            foreach (var pair in _revives)
            {
                var body = world.FindPlayer(pair.Key);
                var state = run?.For(pair.Key);
                // A rune is retired when the body is gone or stood up, the run has no state for
                // it, a different player now revives it, or the voice was reclaimed; a new reviver
                // then gets a fresh rune below.
                if (body == null || body.Alive || state == null || state.ReviverId != pair.Value.Reviver
                    || !_audio.Pool.Owns(pair.Value.Voice)) _gone.Add(pair.Key);
            }
            foreach (int gone in _gone) { Fade(_revives[gone].Voice); _revives.Remove(gone); }
            // The retirement above still runs first, so with no run every rune is cleared, and
            // practice runs never start one.
            if (run == null || run.Practice != null) return;
            foreach (var body in world.Players)
            {
                if (body.Alive) continue;
                var state = run.For(body.Id);
                if (state == null || state.ReviverId == 0) continue;
                // Progress adds the gap between the motion tick and the world tick to the ticks
                // already knelt, so pitch and gain move between sim ticks; the result is clamped
                // to 0–1.
                float progress = Mathf.Clamp01((state.ReviveTicks + loop.MotionTick - loop.World.Tick)
                    / Conflux.Sim.Tuning.ReviveTicksFor(world, state));
                float pitch = SoundRules.ReviveLoopPitch(progress);
                float gain = SoundRules.ReviveLoopGainDb(progress);
                Vector3 at = SimSpace.ToWorld(body.Position, 0f);
                if (_revives.TryGetValue(body.Id, out var held))
                {
                    _audio.Place(held.Voice, "player.reviving", at, 0, gain);
                    _audio.Pool.SetPitch(held.Voice, pitch);
                    continue;
                }
                if (quiet) continue;
                Voice started = _audio.Play("player.reviving", at, 0, pitch, gain);
                // The reviver id is recorded so a change of reviver is detected on a later pass.
                if (started.Valid) _revives[body.Id] = (started, state.ReviverId);
            }
        }

        // A stood player's rune stops at once.
        public void Revived(int bodyId)
        {
            // Stopped outright rather than faded, unlike the retirements in Revives.
            if (!_revives.Remove(bodyId, out var held)) return;
            _audio.Pool.Stop(held.Voice);
        }

        private void Orbits(Conflux.Game.GameLoop loop, Conflux.Sim.SimWorld world, bool quiet)
        {
            _gone.Clear();
            foreach (var pair in _orbits)
            {
                // Orbits are matched by id with a linear scan each frame.
                if (FindOrbit(world, pair.Key) == null || !_audio.Pool.Owns(pair.Value)) _gone.Add(pair.Key);
            }
            foreach (int id in _gone) { Fade(_orbits[id]); _orbits.Remove(id); }
            foreach (var orbit in world.Orbits)
            {
                var player = world.FindPlayer(orbit.OwnerId);
                // An orbit whose owner cannot be found is skipped; a held voice keeps its last
                // place until the orbit itself goes.
                if (player == null) continue;
                // The orbit's voice rides its owner's interpolated position, not the orbit's own.
                Vector3 at = SimSpace.ToWorld(loop.Interpolated(player.Id, player.Position), 0f);
                if (_orbits.TryGetValue(orbit.Id, out Voice voice))
                    _audio.Place(voice, "loop.cinder_orbit", at, player.Id, 0f);
                else if (!quiet)
                {
                    Voice started = _audio.Play("loop.cinder_orbit", at, player.Id, gainDb: 0f);
                    if (started.Valid) _orbits[orbit.Id] = started;
                }
            }
        }

        /// <summary>
        /// Returns the orbit with this id, or null when the world has none.
        /// </summary>
        private static Conflux.Sim.OrbitState FindOrbit(Conflux.Sim.SimWorld world, int id)
        {
            foreach (var orbit in world.Orbits) if (orbit.Id == id) return orbit;
            return null;
        }

        // The three living slag pools nearest the listener, each bubbling from its own
        // place in the loop.
        private void SlagPools(Conflux.Sim.SimWorld world, bool quiet)
        {
            // The listener point is converted into sim space so the nearest three pools are chosen
            // by sim distance.
            ForgeSlag.Pools(world, SimSpace.ToSim(_audio.ListenerPoint()), 3, _slag, _slagWanted);

            _gone.Clear();
            foreach (var pair in _slag)
            {
                if (!_slagWanted.Contains(pair.Key) || !_audio.Pool.Owns(pair.Value)) _gone.Add(pair.Key);
            }
            // Slag pools fade over half a second, unlike the 0.2 s Fade every other pass uses.
            foreach (int id in _gone) { _audio.Pool.FadeOut(_slag[id], 0.5f); _slag.Remove(id); }

            foreach (int id in _slagWanted)
            {
                Vector3 at = SimSpace.ToWorld(world.FindHazard(id).Position, 0f);
                if (_slag.TryGetValue(id, out Voice voice))
                    _audio.Place(voice, "forge.slag.pool", at, 0, 0f);
                else if (!quiet)
                {
                    Voice started = _audio.Play("forge.slag.pool", at, 0, 1f, 0f);
                    if (started.Valid)
                    {
                        // A different bubbling in each of them, fixed at spawn.
                        _audio.Pool.Seek(started, id * 0.618034f * 6f);
                        _slag[id] = started;
                    }
                }
            }
        }

        /// <summary>
        /// Shared 0.2 s fade for every retired voice except slag pools.
        /// </summary>
        private void Fade(Voice voice) => _audio.Pool.FadeOut(voice, 0.2f);

        public void Reset()
        {
            StopAll();
            // Marked quiet so the first Update that is not quiet re-spawns loops for every effect
            // in the world.
            _wasQuiet = true;
        }

        // Every held voice stops at once and every record of it is cleared.
        public void StopAll()
        {
            // Voices are stopped at once rather than faded; records are cleared only after every
            // family has been stopped.
            foreach (var held in _effects.Values) _audio.Pool.Stop(held.Voice);
            foreach (var voice in _storms.Values) _audio.Pool.Stop(voice);
            foreach (var voice in _slag.Values) _audio.Pool.Stop(voice);
            foreach (var voice in _orbits.Values) _audio.Pool.Stop(voice);
            foreach (var voice in _trails.Values) _audio.Pool.Stop(voice);
            foreach (var voice in _frostGround.Values) _audio.Pool.Stop(voice);
            foreach (var held in _revives.Values) _audio.Pool.Stop(held.Voice);
            foreach (var held in _barrelFuses.Values) _audio.Pool.Stop(held.Voice);
            _barrelFuses.Clear();
            _audio.Pool.Stop(_chain);
            _chain = Voice.None;
            _effects.Clear();
            _storms.Clear();
            _slag.Clear();
            _orbits.Clear();
            _trails.Clear();
            _frostGround.Clear();
            _revives.Clear();
        }
    }
}
