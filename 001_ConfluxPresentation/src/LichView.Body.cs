/*
 * Drives the lich boss's visible body each frame from simulation state. The skeleton is posed from
 * stored rest rotations, and eyes, skin, ice, light and glow cards get emission from frost, hits
 * and pulses. Crystals orbit her, fan out for the spear throw and launch along the spiral, while
 * particles, shadows and ground spikes are managed alongside. Ice spikes come from a live list and
 * a spare stack so shapes are reused. All renderer tinting shares one property block, and the
 * death sequence chains posing, glow, glints, shattering and piece motion.
 */
using System;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace Conflux.Presentation
{
    public sealed partial class LichView : MonoBehaviour, IBossPresence
    {
        /// <summary>
        /// Moves the skeleton into the pose, always from rest, never compounding.
        /// </summary>
        private void PoseRig(in LichLook.Pose pose)
        {
            // Without the chest nothing is posed, even when spine, head or arms exist.
            if (_chest == null)
            {
                return;
            }
            Quaternion yaw = transform.rotation;
            // Lean and head tilt turn about her own right axis taken into world space, so they
            // bend her forward or back relative to where she faces, whatever her yaw.
            Vector3 forward = yaw * Vector3.right;
            if (_spine != null)
            {
                // Each bone goes back to its local rest rotation before any world-space turn, so
                // the same pose gives the same result every frame instead of adding to last
                // frame's.
                _spine.localRotation = _spineRest;
            }
            _chest.localRotation = _chestRest;
            if (_head != null)
            {
                _head.localRotation = _headRest;
            }
            if (_spine != null)
            {
                // The lean is split 0.4 to the spine and 0.6 to the chest; a lean of 20 degrees
                // turns them 8 and 12 degrees. Pre-multiplying turns each bone about the world
                // axis.
                _spine.rotation = Quaternion.AngleAxis(pose.Lean * 0.4f, forward) * _spine.rotation;
            }
            _chest.rotation = Quaternion.AngleAxis(pose.Lean * 0.6f, forward) * _chest.rotation;
            if (_head != null)
            {
                _head.rotation = Quaternion.AngleAxis(pose.HeadTilt, forward) * _head.rotation;
            }
            // Pose arm directions are in her own frame; multiplying by her rotation makes them
            // world directions before Arm aims the bones at them.
            Arm(_upperR, _upperRRest, _foreR, _foreRRest, _handR, yaw * pose.RightUpper, yaw * pose.RightFore);
            Arm(_upperL, _upperLRest, _foreL, _foreLRest, _handL, yaw * pose.LeftUpper, yaw * pose.LeftFore);
            if (_robe != null)
            {
                // The sway is 2.5 degrees either side at 1.7 radians a second, about 3.7 seconds a
                // cycle, timed from _born.
                float sway = Mathf.Sin((Time.time - _born) * 1.7f) * 2.5f;
                // Robe and cape are set locally from rest and lean back against the body by a
                // quarter and 0.15 of the lean.
                _robe.localRotation = _robeRest * Quaternion.Euler(-pose.Lean * 0.25f, 0f, sway);
            }
            if (_cape != null)
            {
                _cape.localRotation = _capeRest * Quaternion.Euler(-pose.Lean * 0.15f, 0f, 0f);
            }
        }

        /// <summary>
        /// Swings one arm in world space. Rotating a bone carries everything below it, so aiming the shoulder then the elbow
        /// settles the hand where the easing asked for it.
        /// </summary>
        private static void Arm(Transform upper, Quaternion upperRest, Transform fore, Quaternion foreRest, Transform hand,
            Vector3 upperDir, Vector3 foreDir)
        {
            // Upper arm and forearm are both required; without a hand the forearm stays at rest
            // relative to the upper arm.
            if (upper == null || fore == null)
            {
                return;
            }
            // Resetting both bones first makes the result independent of last frame. The shoulder
            // is aimed before the elbow because turning it moves the forearm and hand, and the
            // hand's position is read only after that move.
            upper.localRotation = upperRest;
            fore.localRotation = foreRest;
            Aim(upper, fore.position, upperDir);
            if (hand != null)
            {
                Aim(fore, hand.position, foreDir);
            }
        }

        /// <summary>
        /// Swings one world-space direction onto another, from wherever the bone points now so the shortest turn is taken.
        /// </summary>
        private static void Aim(Transform bone, Vector3 child, Vector3 direction)
        {
            // Aiming compares the current bone-to-child vector with the wanted direction; either
            // below 1e-8 squared, a length under 1e-4, has no usable direction and leaves the bone
            // alone.
            Vector3 now = child - bone.position;
            if (now.sqrMagnitude < 1e-8f || direction.sqrMagnitude < 1e-8f)
            {
                return;
            }
            // FromToRotation gives the shortest arc between the two vectors. Only that vector is
            // aligned, so twist about it stays as rest left it.
            bone.rotation = Quaternion.FromToRotation(now, direction.normalized) * bone.rotation;
        }

        /// <summary>
        /// Shows what she is carrying: more frost brightens the eyes, the skin, the ice, the light and the glow cards;
        /// a hit and a pulse flash them all together.
        /// </summary>
        private void Glow(BossState state, float frost, float shown, float time)
        {
            // Pulse is 1 at the pulse and falls linearly to 0 over 0.35 seconds; 0.1 seconds
            // after, it is 1 - 0.1/0.35, about 0.71.
            float flare = FeedbackRules.BossFlare(Time.time - _hitAt, 0.18f);
            float pulse = Mathf.Clamp01(1f - (Time.time - _pulseAt) / 0.35f);
            float busy = frost * shown;
            // Base 1.1 with a 0.25 shimmer and up to 0.6 from the pulse, scaled by visibility and
            // by 0.4 to 1 of clamped frost. With frost 0.5, full visibility, no shimmer and no
            // pulse: 1.1 × 0.7 = 0.77.
            float brightness = (1.1f + 0.25f * Mathf.Sin(time * 3.1f) + 0.6f * pulse) * shown * Mathf.Lerp(0.4f, 1f, Mathf.Clamp01(frost));
            if (_eyes != null)
            {
                foreach (Renderer r in _eyes)
                {
                    if (r == null)
                    {
                        continue;
                    }
                    // One property block serves every renderer, so each one is read before writing
                    // to keep its other values and written back at once.
                    r.GetPropertyBlock(_block);
                    _block.SetColor(EmissionColorId, LichLook.EyeGlow * brightness);
                    r.SetPropertyBlock(_block);
                }
            }
            if (_skin != null)
            {
                foreach (Renderer r in _skin)
                {
                    if (r == null)
                    {
                        continue;
                    }
                    r.GetPropertyBlock(_block);
                    // Emission is HDR and can exceed 1: with busy 1 and no pulse, mist is 1.1,
                    // giving (0.77, 1.1, 1.54).
                    float mist = 0.6f + 0.5f * busy + pulse;
                    _block.SetColor(EmissionColorId, new Color(0.7f * mist, 1.0f * mist, 1.4f * mist, 1f));
                    r.SetPropertyBlock(_block);
                }
            }
            if (_ice != null)
            {
                foreach (Renderer r in _ice)
                {
                    if (r == null)
                    {
                        continue;
                    }
                    r.GetPropertyBlock(_block);
                    // Below busy 1 the frost term is negative and clamps away; at busy 3 it gives
                    // 0.16. Hit flare and pulse each add up to a half.
                    _block.SetFloat(FlashId, Mathf.Clamp01(0.08f * (busy - 1f) + 0.5f * flare + 0.5f * pulse));
                    r.SetPropertyBlock(_block);
                }
            }
            if (_light != null)
            {
                // The light turns off when she is nearly hidden; intensity grows from 1.6 with
                // frost and jumps with each pulse.
                _light.enabled = shown > 0.05f;
                _light.intensity = (1.6f + 0.9f * busy + 2.5f * pulse) * shown;
            }
            if (_glowCards == null)
            {
                return;
            }
            Camera cam = Camera.main;
            // Every glow card takes the camera's rotation to face it; with no main camera a fixed
            // 55 degree downward pitch stands in.
            Quaternion face = cam != null ? cam.transform.rotation : Quaternion.Euler(55f, 0f, 0f);
            for (int i = 0; i < _glowCards.Length; i++)
            {
                Renderer r = _glowCards[i];
                if (r == null)
                {
                    continue;
                }
                // Kind defaults to 1 when missing. Below 0.5 follows eye brightness at 0.8; below
                // 1.5 is 0.45 + 0.35 busy; below 2.5 is 0.25 + 0.45 busy; otherwise 0.5 + 0.25
                // busy. Kind 2 at busy 1 gives 0.7.
                float kind = _glowKinds != null && i < _glowKinds.Length ? _glowKinds[i] : 1f;
                float strength = kind < 0.5f ? brightness * 0.8f : kind < 1.5f ? 0.45f + 0.35f * busy : kind < 2.5f ? 0.25f + 0.45f * busy : 0.5f + 0.25f * busy;
                strength *= shown;
                // Cards too faint or inactive are switched off and skip the rotation and block
                // work.
                r.enabled = strength > 0.01f && r.gameObject.activeInHierarchy;
                if (!r.enabled)
                {
                    continue;
                }
                r.transform.rotation = face;
                // The card's own alpha is the ceiling; strength scales it down, and cards past the
                // colour array use white.
                Color glow = i < _glowColours.Length ? _glowColours[i] : Color.white;
                glow.a *= Mathf.Clamp01(strength);
                r.GetPropertyBlock(_block);
                _block.SetColor(ColorId, glow);
                r.SetPropertyBlock(_block);
            }
        }

        /// <summary>
        /// Circles the crystals around her: the ring spins faster and wider while a burst builds, tightens for the dark
        /// spikes, fans out to flank the spear throw and is launched outward along the spiral.
        /// </summary>
        private void Orbit(BossState state, EnemyState body, StateId id, float phase, float since, float seconds, int tier, float fine, float time, float dt, float shown, float introSince)
        {
            if (_crystals == null || _crystalAt == null)
            {
                return;
            }
            // Resting orbit: 38 degrees a second, radius 2.5, 2.5 above her.
            float spin = 38f;
            float radius = 2.5f;
            float height = 2.5f;
            float flank = 0f;
            if (id.Attack == AiAttack.RimeSpiral && (id.Stage == AiStage.Active || id.Stage == AiStage.Recovery))
            {
                // The swell follows phase while Active and is full in Recovery: up to 8 times the
                // spin, 304 degrees a second, and 1.5 times the radius, 3.75.
                float swell = id.Stage == AiStage.Recovery ? 1f : Mathf.Clamp01(phase);
                spin *= 1f + 7f * swell;
                radius *= 1f + 0.5f * swell;
            }
            if (id.Attack == AiAttack.Shatter && id.Stage != AiStage.Recovery)
            {
                // For the dark spikes the ring becomes a tight fast column high above her; this
                // overrides any radius set before it.
                spin *= 4f;
                radius = 0.9f;
                height = 6f;
            }
            if (id.Attack == AiAttack.IceSpearVolley && id.Stage == AiStage.Active)
            {
                // Flanking reaches full at phase 0.625, since 0.625 × 1.6 = 1.
                flank = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(phase * 1.6f));
            }
            // A negative introSince means no intro is playing.
            if (introSince >= 0f)
            {
                float entrance = introSince - LichLook.IntroPoseSince;
                // The intro rise eases in after 0.1 seconds, holds, then eases out from 0.9
                // seconds into the entrance, and is zero before the intro pose begins.
                float rise = entrance < 0f ? 0f : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((entrance - 0.1f) / (0.65f + 0.15f)))
                    * (1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((entrance - 0.9f) / 0.3f)));
                float burst = LichLook.IntroBurst(introSince);
                spin *= 1f + 5f * rise + 3f * burst;
                height += 2f * rise;
                // At full rise with no burst the radius is 0.6 of normal and the spin six times;
                // the burst pushes the ring back out.
                radius *= Mathf.Lerp(1f, 0.6f, rise) + 1.4f * burst;
            }
            // While staggered the slump share cuts spin by up to 85%, pulls the ring to 1.9 and
            // later lowers and tips the crystals toward the ground.
            float rest = id.Stage == AiStage.Staggered ? LichLook.SlumpShare(since, seconds) : 0f;
            spin *= 1f - 0.85f * rest;
            radius = Mathf.Lerp(radius, 1.9f, rest);
            // The angle accumulates across frames, so a change of speed never makes the ring jump.
            _orbitTurn += spin * dt;
            bool spray = id.Attack == AiAttack.IceSpearVolley && id.Stage == AiStage.Recovery;
            // After the spear throw the crystals stay hidden for 0.2 seconds, then regrow over the
            // next 0.9.
            float draw = spray ? Mathf.Clamp01((since - 0.2f) / 0.9f) : 1f;
            Vector3 centre = new Vector3(transform.position.x, 0f, transform.position.z);
            float drift = transform.position.y + height;
            // The spear count for this tier sets how many fan slots the crystals spread over.
            int count = Tuning.Tier(Tuning.IceSpearCountTier, tier);
            LichState lich = state.Lich;
            float spiral = 0f;
            // The launch needs a spin sign and a start vector longer than the small raw threshold,
            // so its direction can be normalized.
            if (id.Attack == AiAttack.RimeSpiral && lich.SpinSign != 0 && lich.SpinStart.LengthSquared > SimScalar.FromRaw(4294L))
            {
                if (id.Stage == AiStage.Active)
                {
                    // While Active the launch eases in between phase 0.3 and 0.9; its start tick
                    // is taken from the state's end tick.
                    spiral = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.9f, phase));
                    _launchStart = state.Ai.StateEndTick;
                }
                else if (id.Stage == AiStage.Recovery)
                {
                    spiral = 1f;
                    _launchStart = state.Ai.StateStartTick;
                }
                else if (id.Stage == AiStage.Recovery)
                {
                    spiral = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(since / 0.5f));
                    _launchStart = state.Ai.StateStartTick - Tuning.Ticks(Tuning.LichSpiralSeconds);
                }
                if (spiral > 0f)
                {
                    // Start direction, sign and tier are latched only while the spiral shows, so
                    // they carry the crystals while the launch weight fades.
                    _launchFrom = lich.SpinStart.Normalized();
                    _launchSign = lich.SpinSign;
                    _launchTier = tier;
                }
            }
            // The launch weight rises at once but falls by at most dt/0.4 a frame, 0.4 seconds
            // from 1 to 0.
            _launch = spiral >= _launch ? spiral : Mathf.MoveTowards(_launch, spiral, dt / 0.4f);
            // Launcher time stops one second after the spiral's length has run from the launch
            // start.
            float reached = Mathf.Min(fine, _launchStart + Tuning.Ticks(Tuning.LichSpiralSeconds) + Tuning.Ticks(SimScalar.FromSingle(1f)));
            for (int i = 0; i < _crystals.Length; i++)
            {
                Renderer v = _crystals[i];
                if (v == null)
                {
                    continue;
                }
                // Crystals are spaced evenly: six sit 60 degrees apart.
                float angle = (_orbitTurn + i * 360f / _crystals.Length) * Mathf.Deg2Rad;
                // Each bobs 0.2 with its own phase; with rest it settles to 0.35, 0.43 or 0.51 by
                // index.
                float lift = Mathf.Lerp(drift + Mathf.Sin(time * 1.8f + i * 1.3f) * 0.2f, 0.35f + 0.08f * (i % 3), rest);
                Vector3 at = centre + new Vector3(Mathf.Sin(angle) * radius, lift, Mathf.Cos(angle) * radius);
                // Each faces along the orbit, tips from 48 toward 82 degrees with rest and spins
                // on itself at 90 degrees a second, slowing to none at full rest.
                Quaternion turned = Quaternion.Euler(0f, angle * Mathf.Rad2Deg, 0f) * Quaternion.Euler(Mathf.Lerp(48f, 82f, rest), 0f, 0f) * Quaternion.Euler(0f, time * 90f * (1f - rest) + i * 40f, 0f);
                Vector3 pos = at;
                Quaternion rot = turned;
                if (flank > 0f)
                {
                    // Crystals past the spear count share the last slot and sit 0.5 further out.
                    int f = Mathf.Min(i, count - 1);
                    // Slots spread from minus half the fan to plus half: five spears over 40
                    // degrees give -20, -10, 0, 10, 20. One spear points straight ahead.
                    float rel = count > 1 ? (float)(-Tuning.IceSpearFanDegrees * SimScalar.FromSingle(0.5f) + Tuning.IceSpearFanDegrees * (SimScalar)f / (SimScalar)(count - 1)) : 0f;
                    Vector3 far = SimSpace.ToWorld(Rotate(state.Facing, rel), 0f).normalized;
                    Vector3 around = centre + Vector3.up * 2.4f
                        + far * ((float)(body.Radius + SimScalar.FromSingle(0.9f)) + (i >= count ? 0.5f : 0f));
                    pos = Vector3.Lerp(at, around, flank);
                    rot = Quaternion.Slerp(turned, Quaternion.FromToRotation(Vector3.up, far), flank);
                }
                float dim = 1f;
                if (_launch > 0f)
                {
                    // The launcher returns how far around the spiral this crystal has gone and,
                    // through dim, how faded it is; both blend in by the launch weight.
                    float reach = LichLook.SpiralLauncher(_launchStart, _launchTier, reached, _crystals.Length, i, out dim);
                    Vector3 from = SimSpace.ToWorld(Rotate(_launchFrom, _launchSign * reach), 0f).normalized;
                    Vector3 outward = centre + from * (float)(body.Radius + SimScalar.FromSingle(LaunchOut)) + Vector3.up * 1f;
                    pos = Vector3.Lerp(pos, outward, _launch);
                    rot = Quaternion.Slerp(rot, Quaternion.FromToRotation(Vector3.up, from), _launch);
                    dim = Mathf.Lerp(1f, dim, _launch);
                }
                // Final world positions are kept per crystal for other code to read.
                _crystalAt[i] = pos;
                v.transform.SetPositionAndRotation(pos, rot);
                bool held = spray && since < 0.2f;
                // Even crystals are larger. Taking the larger of visibility and rest keeps a
                // staggered boss's crystals showing.
                float size = (i % 2 == 0 ? 1.35f : 1.05f) * Mathf.Max(shown, rest) * (held ? 0f : Mathf.SmoothStep(0f, 1f, draw)) * dim;
                // Scale never reaches zero; the renderer is turned off instead below 0.01.
                v.transform.localScale = Vector3.one * Mathf.Max(0.001f, size);
                v.enabled = size > 0.01f;
            }
        }

        /// <summary>
        /// Keeps the ambient breath around her, the hand frost heavier with more frost, and the mist stopped inside the rift.
        /// </summary>
        private void Particles(float shown, float frost, bool inRift)
        {
            // Ambient effects run above 0.3 visibility; only the mist also stops in the rift.
            Switch(_mist, shown > 0.3f && !inRift);
            Switch(_motes, shown > 0.3f);
            if (_handFrost != null)
            {
                foreach (ParticleSystem hand in _handFrost)
                {
                    if (hand == null)
                    {
                        continue;
                    }
                    Switch(hand, shown > 0.3f);
                    ParticleSystem.EmissionModule emission = hand.emission;
                    // Negative frost counts as zero; frost 2 gives 42 particles a second.
                    emission.rateOverTime = 10f + 16f * Mathf.Max(0f, frost);
                }
            }
        }

        /// <summary>
        /// Turns a system's emission on or off, touching it only when it changes.
        /// </summary>
        private static void Switch(ParticleSystem system, bool on)
        {
            if (system == null)
            {
                return;
            }
            // The emission module is a struct view onto the system, and writes through it take
            // effect; the flag is only written when it differs.
            ParticleSystem.EmissionModule module = system.emission;
            if (module.enabled != on)
            {
                module.enabled = on;
            }
        }

        /// <summary>
        /// A puff of cold around a point, emitted from the pooled burst system and drifting upward.
        /// </summary>
        private void Mist(Vector3 at, int count, float radius, float speed)
        {
            if (_burst == null)
            {
                return;
            }
            // Only position and velocity are set; every other particle property comes from the
            // system.
            ParticleSystem.EmitParams emit = default;
            for (int i = 0; i < count; i++)
            {
                Vector3 dir = UnityEngine.Random.insideUnitSphere;
                // Taking the absolute height keeps the puff at or above the point and always
                // drifting up by at least 0.2 of the speed.
                emit.position = at + new Vector3(dir.x * radius, Mathf.Abs(dir.y) * radius, dir.z * radius);
                emit.velocity = new Vector3(dir.x, Mathf.Abs(dir.y) * 0.5f + 0.2f, dir.z) * speed;
                _burst.Emit(emit, 1);
            }
        }

        /// <summary>
        /// Small bright motes flying out from a point.
        /// </summary>
        private void Glints(Vector3 at, int count, float radius, float speed)
        {
            if (_glints == null)
            {
                return;
            }
            ParticleSystem.EmitParams emit = default;
            for (int i = 0; i < count; i++)
            {
                Vector3 dir = UnityEngine.Random.insideUnitSphere;
                emit.position = at + dir * radius;
                // Glints fly outward at 40% to 100% of the speed with a 0.6 upward lift.
                emit.velocity = dir.normalized * speed * UnityEngine.Random.Range(0.4f, 1f) + Vector3.up * 0.6f;
                _glints.Emit(emit, 1);
            }
        }

        /// <summary>
        /// Two soft circles under her, a wide one and a tighter, slightly darker one.
        /// </summary>
        private void DrawShadow(Vec2 at, EnemyState body, float shown)
        {
            // Shadow slots 0 and 1 take 1.4 and 0.8 of her radius, faded by visibility.
            _tele.Shadow(0, BossTelegraphs.Circle(at, (float)(body.Radius * SimScalar.FromSingle(1.4f))), 0.22f * shown);
            _tele.Shadow(1, BossTelegraphs.Circle(at, (float)(body.Radius * SimScalar.FromSingle(0.8f))), 0.24f * shown);
        }

        /// <summary>
        /// Turns a planar direction by an angle in degrees.
        /// </summary>
        private static Vec2 Rotate(Vec2 v, float degrees)
        {
            // A standard planar rotation: positive degrees turn from X toward Y, computed in
            // floats and converted back.
            float r = degrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(r);
            float sin = Mathf.Sin(r);
            return new Vec2(SimScalar.FromSingle((float)v.X * cos - (float)v.Y * sin), SimScalar.FromSingle((float)v.X * sin + (float)v.Y * cos));
        }

        /// <summary>
        /// How far a wall runs along the ground before the arena edge or a pillar stops it, found in coarse steps and
        /// then narrowed by halving.
        /// </summary>
        private float Reach(BossState state, Vec2 from, Vec2 dir, float limit, float radius)
        {
            // Pillars count only when the state has them.
            Vec2[] blocks = state.Pillars ? Pillars(state.Seat) : null;
            float half = (float)Tuning.GravePillarHalf;
            // A point is blocked when a circle of the given radius round it crosses the arena edge
            // or reaches a square pillar of the given half size; the pillar test measures distance
            // from the point to the square.
            bool Blocked(float r)
            {
                Vec2 at = from + dir * SimScalar.FromSingle(r);
                if ((float)Vec2.Distance(at, state.Seat) + radius > (float)Tuning.BossArenaRadius)
                {
                    return true;
                }
                if (blocks == null)
                {
                    return false;
                }
                foreach (Vec2 plinth in blocks)
                {
                    float ex = Mathf.Max(Mathf.Abs((float)(at.X - plinth.X)) - half, 0f);
                    float ey = Mathf.Max(Mathf.Abs((float)(at.Y - plinth.Y)) - half, 0f);
                    if (ex * ex + ey * ey < radius * radius)
                    {
                        return true;
                    }
                }
                return false;
            }
            // The coarse steps are 0.1 long; a first step past the
            // limit returns the limit untested.
            for (float r = 0.1f; r < limit; r += 0.1f)
            {
                if (Blocked(r))
                {
                    // Four halvings narrow the 0.1 gap to 0.00625. The clear end is returned:
                    // blocked at 1.3 gives a result from 1.2 up to 1.29375, and blocked at the
                    // first step gives under 0.1.
                    float a = r - 0.1f;
                    float b = r;
                    for (int i = 0; i < 4; i++)
                    {
                        float mid = (a + b) * 0.5f;
                        if (Blocked(mid))
                        {
                            b = mid;
                        }
                        else
                        {
                            a = mid;
                        }
                    }
                    return a;
                }
            }
            // Nothing blocks within the limit, so the full limit is returned.
            return limit;
        }

        /// <summary>
        /// A ring of small leaning spikes around one point, with a taller one standing upright in the middle.
        /// </summary>
        private void RingOfSpikes(Vec2 at, float radius, int count, float height, float life)
        {
            // A random start angle keeps successive rings from lining up.
            float turn = UnityEngine.Random.value * 360f;
            for (int i = 0; i < count; i++)
            {
                float heading = (turn + i * 360f / count) * Mathf.Deg2Rad;
                Vec2 dir = new Vec2(SimScalar.FromSingle(Mathf.Cos(heading)), SimScalar.FromSingle(Mathf.Sin(heading)));
                // An outward push of 0.55 per unit up tips each outer spike about 29 degrees once
                // normalized.
                Vector3 leaning = SimSpace.ToWorld(dir, 0f) * 0.55f + Vector3.up;
                // Outer spikes sit at 70% to 100% of the radius with 80% to 120% of the height;
                // the centre one is 1.3 times as tall.
                AddSpike(at + dir * SimScalar.FromSingle(radius) * SimScalar.FromSingle(UnityEngine.Random.Range(0.7f, 1.0f)),
                    height * UnityEngine.Random.Range(0.8f, 1.2f), leaning, life);
            }
            AddSpike(at, height * 1.3f, Vector3.up, life);
        }

        /// <summary>
        /// At the live cap the oldest spike is taken over; otherwise a spare is reused, and only
        /// when none is left is a new object made under _shapes with the shared mesh and material.
        /// </summary>
        private void AddSpike(Vec2 at, float height, Vector3 lean, float life, bool shadows = true,
            bool rooted = false, float rise = LichView.WallRiseSeconds, float width = 0.55f, float flash = 0f)
        {
            if (_spikeMesh == null || _iceMaterial == null || _shapes == null)
            {
                return;
            }
            Spike spike;
            if (_spikes.Count >= MaxLiveSpikes)
            {
                spike = _spikes[0];
                _spikes.RemoveAt(0);
            }
            else if (_spareSpikes.Count > 0)
            {
                spike = _spareSpikes.Pop();
            }
            else
            {
                GameObject made = new GameObject("GraveSpike");
                made.transform.SetParent(_shapes, false);
                made.AddComponent<MeshFilter>().sharedMesh = _spikeMesh;
                MeshRenderer made_renderer = made.AddComponent<MeshRenderer>();
                made_renderer.sharedMaterial = _iceMaterial;
                spike = new Spike { T = made.transform, Renderer = made_renderer };
            }
            // A spike whose transform is gone is dropped without going back into either list.
            if (spike.T == null)
            {
                return;
            }
            spike.T.gameObject.SetActive(true);
            // It starts just below ground at near-zero scale; DrawSpikes grows it from there.
            spike.T.position = SimSpace.ToWorld(at, -0.1f);
            spike.T.localScale = Vector3.one * 0.001f;
            spike.Renderer.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            spike.Born = Time.time;
            spike.Height = height;
            spike.Life = life;
            spike.Rooted = rooted;
            // At least 0.02 seconds keeps DrawSpikes' division by the rise time from blowing up.
            spike.Rise = Mathf.Max(0.02f, rise);
            spike.Width = width;
            spike.Flash = flash;
            // A reused spike without flash has its block cleared so the last owner's tint does not
            // carry over; flashing spikes get theirs each frame in DrawSpikes.
            if (flash <= 0f)
            {
                spike.Renderer.SetPropertyBlock(null);
            }
            // Tilted onto the lean, then spun randomly about its own length.
            spike.Turn = Quaternion.FromToRotation(Vector3.up, lean.normalized) * Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f);
            _spikes.Add(spike);
        }

        /// <summary>
        /// Moves the live shapes: a ring of spikes rises from the ground, holds, and falls away, and is given back to the
        /// pool rather than left to pile up.
        /// </summary>
        private void DrawSpikes()
        {
            ReleaseQueuedSpikes();
            // Walking backward lets RemoveAt drop spikes without skipping the next.
            for (int i = _spikes.Count - 1; i >= 0; i--)
            {
                Spike spike = _spikes[i];
                float age = Time.time - spike.Born;
                // After its life and 0.3 seconds of sinking, a spike is hidden and pushed to the
                // spare stack.
                if (spike.T == null || age > spike.Life + 0.3f)
                {
                    if (spike.T != null)
                    {
                        spike.T.gameObject.SetActive(false);
                        _spareSpikes.Push(spike);
                    }
                    _spikes.RemoveAt(i);
                    continue;
                }
                // Rise runs 0 to 1 over the rise time; sink runs 0 to 1 over 0.3 seconds after its
                // life.
                float rise = Mathf.Clamp01(age / spike.Rise);
                float sink = Mathf.Clamp01((age - spike.Life) / 0.3f);
                if (spike.Rooted)
                {
                    float rooting = rise - 1f;
                    // With rooting from -1 to 0, the spring runs from 0 to 1, peaks near 1.037 at
                    // rise two thirds, and is 1 at rise 0.5; full height is Height / 0.6.
                    float spring = 1f + 2f * rooting * rooting * rooting + 1f * rooting * rooting;
                    float rising = spike.Height * spring * (1f - sink) / 0.6f;
                    // Girth is full by 40% of the rise and thins to 60% while sinking.
                    float girth = spike.Width * Mathf.Clamp01(rise * 2.5f) * (1f - 0.4f * sink);
                    spike.T.rotation = spike.Turn;
                    spike.T.localScale = new Vector3(Mathf.Max(0.001f, girth), Mathf.Max(0.001f, rising), Mathf.Max(0.001f, girth));
                    Vector3 seated = spike.T.position;
                    seated.y = 0.1f * rising;
                    spike.T.position = seated;
                    spike.Renderer.GetPropertyBlock(_block);
                    _block.SetColor(IceMidId, LichLook.TraceSpikeMid);
                    _block.SetColor(IceDeepId, LichLook.TraceSpikeDeep);
                    // The flash is full at rise 0 and eases to 35% once fully risen.
                    _block.SetFloat(FlashId, spike.Flash * (0.35f + 0.65f * (1f - rise)));
                    spike.Renderer.SetPropertyBlock(_block);
                }
                else
                {
                    // A cubic ease-out rise, with width fixed at 0.55 of height, centred at half
                    // height less 0.15.
                    float stand = spike.Height * (1f - Mathf.Pow(1f - rise, 3f)) * (1f - sink);
                    spike.T.rotation = spike.Turn;
                    spike.T.localScale = new Vector3(stand * 0.55f, stand, stand * 0.55f);
                    Vector3 stood = spike.T.position;
                    stood.y = stand * 0.5f - 0.15f;
                    spike.T.position = stood;
                }
            }
        }

        /// <summary>
        /// The death throes: she lifts and shivers, pulsing and shedding glints, then shatters; the pieces are moved
        /// every frame after.
        /// </summary>
        private void DrawDeath(float dt, float time)
        {
            float since = Time.time - _deadAt;
            if (!_shattered)
            {
                // Over RearSeconds she rises 0.7 while shaking at 53 and 47 radians a second, the
                // shake growing to 0.05.
                float drift = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(since / RearSeconds));
                Vector3 sway = new Vector3(Mathf.Sin(since * 53f), 0f, Mathf.Cos(since * 47f)) * (0.05f * drift);
                transform.position = new Vector3(_deadFloor.x, _deadY + 0.7f * drift, _deadFloor.z) + sway;
                LichLook.Pose fallen = new LichLook.Pose
                {
                    RightUpper = new Vector3(0.8f, 0.6f, 0.1f), RightFore = new Vector3(0.4f, 1f, 0f),
                    LeftUpper = new Vector3(-0.8f, 0.6f, 0.1f), LeftFore = new Vector3(-0.4f, 1f, 0f),
                    Lean = -18f, HeadTilt = -32f, Frost = 1f + 2.5f * drift,
                };
                // Blending by 1 - exp(-6 dt) eases at the same speed at any frame rate; at 60
                // frames a second that is about 0.095 a frame.
                _pose = LichLook.Blend(_pose, fallen, 1f - Mathf.Exp(-6f * dt));
                PoseRig(_pose);
                // After 0.6 seconds a pulse fires on the frame that crosses each quarter second.
                _pulseAt = since > 0.6f && Mathf.Repeat(since, 0.25f) < dt ? Time.time : _pulseAt;
                Glow(_loop?.EventWorld.Boss, _pose.Frost, 1f, time);
                // On about 60% of frames three glints shed from 1.5 to 4 above her.
                if (UnityEngine.Random.value < 0.6f)
                {
                    Glints(transform.position + Vector3.up * UnityEngine.Random.Range(1.5f, 4f), 3, 0.8f, 2f);
                }
                if (since >= ShatterSeconds)
                {
                    Shatter();
                }
            }
            // Pieces are moved every frame of death, before and after the shattering.
            DrawPieces(dt);
        }
    }
}
