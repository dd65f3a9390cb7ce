/*
 * Drives a generated four-legged rig's transforms from simulation state. Pose runs while alive: it
 * takes keys from HoundPoseMotion.Evaluate and layers a distance-driven trot, a chase bound, tail
 * sway, mane breathing and two-bone foot IK over them. PoseDeath replaces Pose once dying:
 * BeginDeath snapshots the on-screen pose, and a clock in seconds blends from that snapshot
 * through recoil, kneel and fall to a floor settle. Both paths first call FindBones, which caches
 * child transforms by name and their rest values; everything else reads those caches.
 * ResolveChaseBound keeps state between Pose calls so the bound eases out instead of snapping.
 */
using System;
using System.Collections.Generic;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>Poses a generated hound rig: gait, attack keys, tail, mane and a death collapse.</summary>
    public sealed class HoundRig : MonoBehaviour
    {
        /// <summary>
        /// Mouth point in head space, ahead of and slightly below the head pivot. Until FindBones
        /// has found a head, a point ahead of and above the rig root is used.
        /// </summary>
        public Vector3 Mouth =>
            _head != null ? _head.TransformPoint(new Vector3(0f, -0.18f, 1.5f))
                          : transform.position + transform.forward * 2f + Vector3.up * 1.6f;

        /// <summary>
        /// Per-leg arrays are indexed 0..3: indices 0 and 1 are fore legs (i &lt; 2), and even
        /// indices are on the -1 side. Entries are filled by FindBones.
        /// </summary>
        readonly Transform[] _legs = new Transform[4];
        readonly Transform[] _shins = new Transform[4];
        readonly Transform[] _paws = new Transform[4];
        readonly Transform[] _mane = new Transform[13];
        /// <summary>
        /// Thigh local positions captured as rest; Pose and PoseDeath restore them before rotating.
        /// </summary>
        readonly Vector3[] _rests = new Vector3[4];
        /// <summary>
        /// Rest paw positions in rig-local space, used as IK targets and for the death plant
        /// height.
        /// </summary>
        readonly Vector3[] _footRest = new Vector3[4];
        readonly Vector3[] _maneRest = new Vector3[13];
        readonly Quaternion[] _legRot = new Quaternion[4];
        readonly Quaternion[] _shinRot = new Quaternion[4];
        /// <summary>
        /// Paw world rotation relative to the rig root's rotation at capture time, reapplied by
        /// PlantFoot on top of the foot facing.
        /// </summary>
        readonly Quaternion[] _pawRot = new Quaternion[4];
        readonly Quaternion[] _maneRot = new Quaternion[13];
        /// <summary>
        /// Result of the last ResolveChaseBound call, kept so that a repeated call can be answered
        /// from cache and a falling request can be eased.
        /// </summary>
        float _chaseDistance;
        float _chaseRequest;
        float _chaseBound;
        float _chasePhase;
        /// <summary>
        /// NaN compares false with every time, so no cache or release branch can match before the
        /// first sample.
        /// </summary>
        float _chaseClock = float.NaN;
        float _releaseAt;
        float _releaseFrom;
        float _releasePhase;
        bool _chaseSampled;
        bool _releasingBound;

        Transform _spine;
        Transform _head;
        Transform _jaw;
        Transform _tail;
        Transform _tailMid;
        Transform _tailTip;
        Transform _core;
        /// <summary>
        /// Rest local rotations captured by FindBones. The tail mid and tip rotations stay identity
        /// when those bones are absent.
        /// </summary>
        Quaternion _spineRot, _headRot, _jawRot, _tailRot, _tailMidRot, _tailTipRot;
        Vector3 _coreRest, _spineScale, _spinePosition;
        MeshFilter[] _bodyParts;
        HoundBodyElectricity _electricity;
        /// <summary>
        /// Death snapshot slots: 0 spine, 1 head, 2 jaw, 3..5 tail chain, then three per leg at
        /// 6+3i (thigh), 7+3i (shin) and 8+3i (paw).
        /// </summary>
        Transform[] _deathBones;
        Quaternion[] _deathRotations;
        Vector3[] _deathPositions;
        Vector3[][] _deathVertices;
        Renderer[] _deathLights;
        Color[] _deathColours;
        float[] _deathIntensities;
        MaterialPropertyBlock _deathBlock;
        /// <summary>
        /// Paw positions at death start in rig space, held at rest height so the feet stay where
        /// they stood.
        /// </summary>
        Vector3[] _deathPlants;

        /// <summary>How long the recoil under the bolt lasts.</summary>
        public const float DeathRecoil = 0.12f;
        /// <summary>When the knees give way.</summary>
        public const float DeathKneel = 0.62f;
        /// <summary>The instant the body meets the ground.</summary>
        public const float DeathLand = 1.1f;

        /// <summary>Captures every generated pivot just once, before the death clock can own the pose.</summary>
        public void BeginDeath()
        {
            // The snapshot is taken only once, so PoseDeath can call this on every frame without
            // re-capturing an already collapsing pose.
            if (_deathBones != null) return;
            FindBones();
            // Without a Spine child nothing is captured, and PoseDeath keeps returning early and
            // retries on its next call.
            if (_spine == null) return;
            // Clearing the chase cache means a later Pose treats its first sample as fresh, with
            // no ease from the last bound.
            _chaseSampled = _releasingBound = false;
            _deathBlock = new MaterialPropertyBlock();
            _deathBones = new Transform[18];
            _deathBones[0] = _spine;
            _deathBones[1] = _head;
            _deathBones[2] = _jaw;
            _deathBones[3] = _tail;
            _deathBones[4] = _tailMid;
            _deathBones[5] = _tailTip;
            for (int i = 0; i < 4; i++)
            {
                _deathBones[6 + i * 3] = _legs[i];
                _deathBones[7 + i * 3] = _shins[i];
                _deathBones[8 + i * 3] = _paws[i];
            }
            _deathRotations = new Quaternion[_deathBones.Length];
            _deathPositions = new Vector3[_deathBones.Length];
            for (int i = 0; i < _deathBones.Length; i++)
                if (_deathBones[i] != null)
                {
                    _deathRotations[i] = _deathBones[i].localRotation;
                    _deathPositions[i] = _deathBones[i].localPosition;
                }
            _deathPlants = new Vector3[4];
            for (int i = 0; i < 4; i++)
            {
                // Only the horizontal position is kept. For example, a paw mid-stride at y = 0.3
                // is planted at its rest y with the same x and z.
                Vector3 point = transform.InverseTransformPoint(_paws[i].position);
                _deathPlants[i] = new Vector3(point.x, _footRest[i].y, point.z);
            }
            var lights = new List<Renderer>();
            foreach (MeshFilter part in _bodyParts)
            {
                Renderer r = part.GetComponent<Renderer>();
                // Only renderers whose shared material uses the Conflux/Beam shader count as
                // lights. Their shared colour and intensity are stored as the baseline that the
                // death flash scales.
                if (r != null && r.sharedMaterial != null && r.sharedMaterial.shader.name == "Conflux/Beam")
                    lights.Add(r);
            }
            _deathLights = lights.ToArray();
            _deathColours = new Color[lights.Count];
            _deathIntensities = new float[lights.Count];
            for (int i = 0; i < lights.Count; i++)
            {
                _deathColours[i] = lights[i].sharedMaterial.GetColor("_Color");
                _deathIntensities[i] = lights[i].sharedMaterial.GetFloat("_Intensity");
            }
            if (_electricity != null) _electricity.enabled = true;
        }

        /// <summary>Plays one death clock from whatever pose is on screen: recoil, then every knee, then a dead settle on the floor.</summary>
        public void PoseDeath(float seconds)
        {
            // Lazily snapshots on the first call, so the clock always starts from whatever pose
            // was last shown.
            BeginDeath();
            if (_deathBones == null) return;
            float t = seconds;
            // Recoil rises over 0.12 s and falls back to zero by 0.35 s, and is then squared. At t
            // = 0.06, the smoothstep of 0.5 gives 0.5, squared to 0.25.
            float recoil = t < DeathRecoil ? Mathf.SmoothStep(0f, 1f, t / DeathRecoil)
                                           : Mathf.Clamp01(1f - (t - DeathRecoil) / 0.23f);
            recoil *= recoil;
            // Hold eases in between 0.14 s and 0.62 s. Collapse eases in between 0.4 s and 0.9 s.
            float hold = Mathf.SmoothStep(0f, 1f,
                Mathf.Clamp01((t - (DeathRecoil + 0.02f)) / 0.48f));
            float collapse = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.4f) / 0.5f));
            // Staged falls: fore runs from 0.54 s to landing at 1.1 s, rear from 0.68 s to 1.27 s,
            // and head sag from 0.62 s to 1.19 s. The bounces start after each stage lands, at
            // 1.1, 1.19 and 1.27 s, so the impact ripples from body to tail.
            float fore = Fall(t, 0.54f, DeathLand);
            float rear = Fall(t, 0.68f, 1.27f);
            float sag = Fall(t, DeathKneel, 1.19f);
            float bounce = Bounce(t - DeathLand, 1f);
            float spineBounce = Bounce(t - DeathLand - 0.09f, 1.3f);
            float tailBounce = Bounce(t - DeathLand - 0.17f, 1.6f);
            // Single half-sine twitch between 1.75 s and 2.45 s, well after the body has settled.
            float twitch = Bump(t, 1.75f, 0.7f);
            Quaternion held = Quaternion.Euler(17f, 0f, -7f);
            Quaternion settled = Quaternion.Euler(8f, -4f, 78f);
            // Two nested slerps: first from the snapshot toward the held pose by hold, then toward
            // the settled pose by fore. Recoil, twitch and bounce are applied afterwards in
            // spine-local axes.
            Quaternion spineRot = Quaternion.Slerp(
                Quaternion.Slerp(_deathRotations[0], _spineRot * held, hold),
                _spineRot * settled, fore);
            spineRot *= Quaternion.Euler(-9f * recoil - 1.5f * twitch,
                0f, -4.5f * bounce);
            _spine.localRotation = spineRot;
            var pivot = new Vector3(0f, 1.9f, 0f);
            // Rotation relative to rest, used to swing the spine about a point 1.9 units up
            // instead of its own origin, as Pose does.
            Quaternion turn = Quaternion.Inverse(_spineRot) * spineRot;
            Vector3 tilt = new Vector3(0f, -0.6f, 0.12f);
            Vector3 settle = new Vector3(0.1f, -1.02f, 0.14f);
            Vector3 offset = Vector3.Lerp(
                Vector3.Lerp(Vector3.zero, tilt, hold),
                settle, fore)
                + new Vector3(0f, 0.16f * bounce + 0.05f * recoil, -0.12f * recoil);
            // The first 0.1 s blends from the snapshot position, which avoids a pop when death
            // begins mid-bound.
            _spine.localPosition = Vector3.Lerp(_deathPositions[0],
                _spinePosition + offset + pivot - turn * pivot,
                Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.1f)));
            // Head and jaw fall by sag, the tail chain by rear, and each adds its own recoil and
            // bounce as an extra local rotation.
            Bone(1, _headRot, sag, hold,
                Quaternion.Euler(28f, 0f, 0f),
                Quaternion.Euler(38f, -8f, -14f),
                Quaternion.Euler(-26f * recoil + 7f * spineBounce, 0f, 0f));
            Bone(2, _jawRot, sag, hold,
                Quaternion.Euler(10f, 0f, 0f),
                Quaternion.Euler(14f, 0f, 0f),
                Quaternion.Euler(30f * recoil + 4f * spineBounce, 0f, 0f));
            Bone(3, _tailRot, rear, hold,
                Quaternion.Euler(6f, 0f, 4f),
                Quaternion.Euler(-10f, 0f, 20f),
                Quaternion.Euler(-22f * recoil - 10f * tailBounce, 0f, 0f));
            Bone(4, _tailMidRot, rear, hold,
                Quaternion.Euler(8f, 0f, 0f),
                Quaternion.Euler(-10f, 0f, -10f),
                Quaternion.Euler(-14f * recoil + 16f * tailBounce, 0f, 0f));
            Bone(5, _tailTipRot, rear, hold,
                Quaternion.Euler(10f, 0f, 0f),
                Quaternion.Euler(-16f, 0f, 8f),
                Quaternion.Euler(-10f * recoil + 22f * tailBounce, 0f, 0f));
            for (int i = 0; i < 4; i++)
            {
                bool foreLeg = i < 2;
                float side = i % 2 == 0 ? -1f : 1f;
                // Fore legs kneel with hold, which starts early, while hind legs wait for
                // collapse.
                float lend = foreLeg ? hold : collapse;
                Quaternion knelt = Quaternion.Euler(foreLeg ? -48f : 30f, 0f, side * 8f);
                Quaternion fallen = Quaternion.Euler(foreLeg ? -66f : 46f, 0f, -side * 26f);
                Quaternion legKick = Quaternion.Euler((foreLeg ? -6f : 10f) * bounce, 0f, 0f);
                int leg = 6 + i * 3;
                _deathBones[leg].localPosition = _deathPositions[leg];
                _deathBones[leg].localRotation = Quaternion.Slerp(
                    Quaternion.Slerp(_deathRotations[leg], _legRot[i] * knelt, lend),
                    _legRot[i] * fallen, fore) * legKick;
                // Shins and paws of all four legs fall with fore, whichever leg they belong to.
                // Paws use identity as rest, matching the absolute rotation Pose writes.
                Bone(7 + i * 3, _shinRot[i], fore, lend,
                    Quaternion.Euler(foreLeg ? 105 : -75, 0, 0),
                    Quaternion.Euler(foreLeg ? 118 : -100, 0, 0),
                    Quaternion.identity);
                Bone(8 + i * 3, Quaternion.identity, fore, lend,
                    Quaternion.Euler(foreLeg ? -25 : 22, 0, 0),
                    Quaternion.Euler(foreLeg ? -58 : 44, 0, 0),
                    Quaternion.identity);
            }
            // Sitting ramps from 0.52 s to 1.0 s. Hind plants lag: sitting × 1.15 - 0.15 stays at
            // zero until sitting reaches about 0.13.
            float sitting = Mathf.Clamp01((t - 0.52f) / 0.48f);
            for (int i = 0; i < 4; i++)
            {
                float plant = i < 2 ? sitting : Mathf.Clamp01(sitting * 1.15f - 0.15f);
                // The IK weight is 1 - plant³, so the feet hold their death spot at first and let
                // go as the body falls. At sitting 0.5, the fore weight is 0.875.
                PlantFoot(i, transform.TransformPoint(_deathPlants[i]),
                    1f - plant * plant * plant, Quaternion.identity);
            }
            // Before landing, the body may sink up to 0.35 below the floor-clear height, ramping
            // in from 0.62 s to 0.77 s and fading as fore nears 1. Only after landing (fore ≥ 1)
            // is floating geometry pulled down.
            FloorDeath(fore >= 1f ? 1f : 0f,
                0.35f * (1f - fore) * Mathf.Clamp01((t - DeathKneel) / 0.15f));
            // During the recoil the beams brighten by up to 1.6×. After 0.12 s they fade linearly
            // from 1 to zero at landing.
            float flash = t < DeathRecoil ? 1f + 0.6f * recoil
                : Mathf.Clamp01(1f - (t - DeathRecoil) / (DeathLand - DeathRecoil));
            for (int i = 0; i < _deathLights.Length; i++)
            {
                Renderer r = _deathLights[i];
                if (r == null) continue;
                // Reading the block first keeps any other properties already set on the renderer.
                r.GetPropertyBlock(_deathBlock);
                _deathBlock.SetColor("_Color", _deathColours[i] * flash);
                _deathBlock.SetFloat("_Intensity", _deathIntensities[i] * flash);
                r.SetPropertyBlock(_deathBlock);
            }
            if (_electricity != null)
            {
                // The electricity clock runs 1.9× faster from an offset, and the third argument
                // ramps from 1 at 0.5 s down to 0 at 1.05 s. After that the effect is stopped.
                if (seconds < 1.05f)
                    _electricity.Tick(seconds * 1.9f + 0.137f, 1f,
                        Mathf.Clamp01((1.05f - seconds) / 0.55f));
                else _electricity.Stop();
            }
        }

        /// <summary>
        /// Sets crack and flash shader values on every body renderer except the beam lights. It
        /// needs FindBones to have filled _bodyParts, and returns until then. For example, amount
        /// 0.5 gives a crack of 0.5 and a flash of 0.3 × 0.125 = 0.0375.
        /// </summary>
        public void DeathCracks(float amount)
        {
            if (_bodyParts == null) return;
            if (_deathBlock == null) _deathBlock = new MaterialPropertyBlock();
            float a = Mathf.Clamp01(amount);
            foreach (MeshFilter part in _bodyParts)
            {
                if (part == null) continue;
                Renderer r;
                if (!part.TryGetComponent(out r) || r.sharedMaterial == null
                    || r.sharedMaterial.shader.name == "Conflux/Beam") continue;
                r.GetPropertyBlock(_deathBlock);
                _deathBlock.SetColor("_CrackColor", HoundDeathShatter.CrackColour);
                _deathBlock.SetFloat("_Crack", Mathf.SmoothStep(0f, 1f, a));
                _deathBlock.SetColor("_FlashColor", HoundDeathShatter.FlashColour);
                _deathBlock.SetFloat("_FlashAmount", 0.3f * a * a * a);
                r.SetPropertyBlock(_deathBlock);
            }
        }

        /// <summary>
        /// Restores the snapshot position, then blends the rotation in two stages: snapshot toward
        /// rest × knelt by kneel, then toward rest × fallen by fall. The extra rotation is
        /// multiplied on last in bone-local axes.
        /// </summary>
        void Bone(int index, Quaternion rest, float fall, float kneel,
            Quaternion knelt, Quaternion fallen, Quaternion extra)
        {
            Transform bone = _deathBones[index];
            if (bone == null) return;
            bone.localPosition = _deathPositions[index];
            bone.localRotation = Quaternion.Slerp(
                Quaternion.Slerp(_deathRotations[index], rest * knelt, kneel),
                rest * fallen, fall) * extra;
        }

        /// <summary>
        /// Ease-in fraction between from and land, using exponent 2.4. At the midpoint it gives
        /// 0.5^2.4 ≈ 0.19.
        /// </summary>
        static float Fall(float t, float from, float land) =>
            Mathf.Pow(Mathf.Clamp01((t - from) / (land - from)), 2.4f);

        /// <summary>
        /// Damped sine with a 0.16 s half-period and e^-8s decay, zero before it starts. At since =
        /// 0.08 it gives about 0.53 × scale.
        /// </summary>
        static float Bounce(float since, float scale)
        {
            if (since <= 0f) return 0f;
            return Mathf.Exp(-since * 8f) * Mathf.Sin(since * Mathf.PI / 0.16f) * scale;
        }

        /// <summary>
        /// Half-sine pulse over [at, at + length], zero outside that window.
        /// </summary>
        static float Bump(float t, float at, float length)
        {
            float u = (t - at) / length;
            return u <= 0f || u >= 1f ? 0f : Mathf.Sin(u * Mathf.PI);
        }

        /// <summary>Raises the editable spine until the real generated geometry clears the floor; the death clock may sink it a little.</summary>
        void FloorDeath(float settle, float sink)
        {
            // Vertices are read once and reused for every later frame of the death.
            if (_deathVertices == null)
            {
                _deathVertices = new Vector3[_bodyParts.Length][];
                for (int i = 0; i < _bodyParts.Length; i++)
                    _deathVertices[i] = _bodyParts[i].sharedMesh != null
                        ? _bodyParts[i].sharedMesh.vertices : Array.Empty<Vector3>();
            }
            float lowest = float.MaxValue;
            // Every vertex is taken into rig space, so that y is the height above the rig root
            // that stands for the floor.
            Matrix4x4 worldToRig = transform.worldToLocalMatrix;
            for (int i = 0; i < _bodyParts.Length; i++)
            {
                Vector3[] points = _deathVertices[i];
                if (points.Length == 0) continue;
                Matrix4x4 m = worldToRig * _bodyParts[i].transform.localToWorldMatrix;
                for (int j = 0; j < points.Length; j++)
                    lowest = Mathf.Min(lowest, m.MultiplyPoint3x4(points[j]).y);
            }
            // When there are no vertices, the spine is left as posed.
            if (lowest == float.MaxValue) return;
            // Target clearance is 0.02. For example, lowest = -0.1 with sink = 0.05 gives lift
            // 0.12, so the spine rises by 0.07 and leaves the lowest point at -0.03. Once settled,
            // lowest = 0.3 lowers the spine by 0.28.
            float lift = 0.02f - lowest;
            if (lift > sink) _spine.localPosition += Vector3.up * (lift - sink);
            else if (lift < 0f && settle > 0f)
                _spine.localPosition += Vector3.up * (lift * settle);
        }

        void FindBones()
        {
            // Cached after the first success. Rest values are whatever pose the rig has at that
            // first call.
            if (_spine != null) return;
            _spine = transform.Find("Spine");
            if (_spine == null) return;
            _head = _spine.Find("Head");
            _jaw = _head.Find("Jaw");
            _tail = _spine.Find("Tail");
            _core = _spine.Find("Core");
            _tailMid = _tail.Find("Mid");
            _tailTip = _tailMid != null ? _tailMid.Find("Tip") : null;
            if (_tailMid != null) _tailMidRot = _tailMid.localRotation;
            if (_tailTip != null) _tailTipRot = _tailTip.localRotation;
            _spineScale = _spine.localScale;
            _spinePosition = _spine.localPosition;
            _spineRot = _spine.localRotation;
            _headRot = _head.localRotation;
            _jawRot = _jaw.localRotation;
            _tailRot = _tail.localRotation;
            _coreRest = _core.localScale;
            _bodyParts = _spine.GetComponentsInChildren<MeshFilter>();
            // An electricity component is added if missing. Each LineRenderer under the spine
            // passes its material to Configure and is hidden.
            _electricity = GetComponent<HoundBodyElectricity>();
            if (_electricity == null)
                _electricity = gameObject.AddComponent<HoundBodyElectricity>();
            foreach (
                LineRenderer line in
                    _spine.GetComponentsInChildren<LineRenderer>())
            {
                _electricity.Configure(line.sharedMaterial);
                line.enabled = false;
            }
            for (int i = 0; i < 4; i++)
            {
                _legs[i] = _spine.Find("Leg" + i);
                _rests[i] = _legs[i].localPosition;
                _legRot[i] = _legs[i].localRotation;
                _shins[i] = _legs[i].Find("Shin");
                _shinRot[i] = _shins[i].localRotation;
                _paws[i] = _shins[i].Find("Paw");
                _pawRot[i] = Quaternion.Inverse(transform.rotation) * _paws[i].rotation;
                _footRest[i] = transform.InverseTransformPoint(_paws[i].position);
            }
            // Thirteen mane pieces, named Mane0 to Mane12, are expected under the spine.
            for (int i = 0; i < _mane.Length; i++)
            {
                _mane[i] = _spine.Find("Mane" + i);
                _maneRest[i] = _mane[i].localPosition;
                _maneRot[i] = _mane[i].localRotation;
            }
        }

        /// <summary>Layers the looping walk, the chase bound and the tail over the attack keys the pose evaluator describes.</summary>
        public void Pose(float distance, float time, AiStage stage, BossAttack attack,
            float progress, float speed = 0f, float strikeProgress = -1f,
            BossAttack struck = BossAttack.Cutoff, float stageDuration = 1f, float strikeSeconds = -1f,
            float burstPhase = -1f)
        {
            FindBones();
            if (_spine == null) return;
            // When no strike time is given, it is derived as strikeProgress × 0.22 s. For example,
            // progress 0.5 becomes 0.11 s.
            if (strikeSeconds < 0f && strikeProgress >= 0f)
                strikeSeconds = strikeProgress * 0.22f;
            HoundPose key = HoundPoseMotion.Evaluate(stage, attack, progress, stageDuration,
                strikeSeconds, struck, burstPhase);

            // The walk only plays in Idle or Chase and saturates at speed 3. Speed 1.5 gives 0.5.
            float walkStrength = stage == AiStage.Idle || stage == AiStage.Chase
                ? Mathf.Clamp01(speed / 3f) : 0f;
            // The bound fades in between speeds 2.5 and 6. At speed 4.25 with a full walk, it is
            // 0.5.
            float locomotionFamily = walkStrength
                * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(2.5f, 6f, speed));
            float cycle = distance * 4.6542115f;
            float boundStrength = locomotionFamily;
            // Bound phase repeats every 4.8 distance units, in the range 0..1.
            float boundPhase = Mathf.Repeat(distance / 4.8f, 1f);
            ResolveChaseBound(distance, time,
                stage == AiStage.Idle || stage == AiStage.Chase, ref boundStrength, ref boundPhase);
            // Hop over phases 0.68..1 that peaks at 0.36 near phase 0.84. It is added to a -0.22
            // crouch and a small bob, all scaled by the bound strength.
            float boundLift = Mathf.Sin(Mathf.Clamp01((boundPhase - 0.68f) / (1f - 0.68f))
                                         * Mathf.PI) * 0.36f;
            float boundPitch = Mathf.Cos(boundPhase * Mathf.PI * 2f) * 8f;
            key.Body.y += (-0.22f + Mathf.Sin(boundPhase * Mathf.PI * 2f) * 0.05f + boundLift)
                * boundStrength;
            key.Angles.x += boundPitch * boundStrength;
            key.Head.x -= boundPitch * 0.35f * boundStrength;
            float burstStrength = key.Drive;
            float burstCycle = distance * 2.6179938f;
            // The walk bob and roll are multiplied by 1 - boundStrength, so the two gaits
            // cross-fade.
            key.Body.y += Mathf.Sin(cycle * 2f) * 0.025f * walkStrength * (1f - boundStrength);
            key.Body.y += Mathf.Sin(burstCycle * 2f) * 0.025f * burstStrength;
            key.Angles.z += Mathf.Sin(cycle) * 0.8f * walkStrength * (1f - boundStrength);

            // Scale is reset every frame because nothing else restores it.
            _spine.localScale = _spineScale;
            var pivot = new Vector3(0f, 1.9f, 0f);
            Quaternion spineTurn = Quaternion.Euler(key.Angles);
            _spine.localRotation = _spineRot * spineTurn;
            // The spine turns about the pivot 1.9 units up. Subtracting turn × pivot keeps that
            // point fixed.
            _spine.localPosition = _spinePosition + key.Body + pivot - spineTurn * pivot;
            _head.localRotation = _headRot * Quaternion.Euler(key.Head);
            _jaw.localRotation = _jawRot * Quaternion.Euler(key.Jaw, 0f, 0f);
            float boundWave = boundPhase * Mathf.PI * 2f;
            // While a release is easing, the tail keeps the bound wave fully, so the sway doesn't
            // jump back to the walk wave.
            float regularTail = _releasingBound ? 1f : boundStrength;
            float motion = Mathf.Max(walkStrength, boundStrength);
            float cycleWave = Mathf.Lerp(Mathf.Sin(cycle), Mathf.Sin(boundWave), regularTail);
            _tail.localRotation = _tailRot * Quaternion.Euler(key.Tail
                + new Vector3(0f, cycleWave * 3f * motion, 0f));
            float tipScale = motion * 3f + burstStrength * 5f + key.Energy * 1.5f;
            if (_tailMid != null)
                _tailMid.localRotation = _tailMidRot * Quaternion.Euler(
                    -key.Tail.x * 0.32f,
                    key.Tail.y * 0.55f
                    + Mathf.Lerp(Mathf.Sin(cycle - 0.7f),
                                 Mathf.Sin(boundWave - 0.7f), regularTail) * tipScale,
                    0f);
            if (_tailTip != null)
                _tailTip.localRotation = _tailTipRot * Quaternion.Euler(
                    -key.Tail.x * 0.2f,
                    key.Tail.y * 0.35f
                    + Mathf.Lerp(Mathf.Sin(cycle - 1.4f),
                                 Mathf.Sin(boundWave - 1.4f), regularTail) * tipScale,
                    0f);
            // During Gathering the core swells along a sine of progress, peaking at +6% at
            // progress 0.5.
            float gatherSwell = stage == AiStage.Gathering
                ? Mathf.Sin(Mathf.Clamp01(progress) * Mathf.PI) * 0.06f : 0f;
            _core.localScale = _coreRest * (1f + gatherSwell + key.Energy * 0.055f);

            for (int i = 0; i < _legs.Length; i++)
            {
                // Legs 0 and 3 share a phase and legs 1 and 2 are half a cycle behind, giving a
                // diagonal trot.
                float phase = cycle + (i == 0 || i == 3 ? 0f : Mathf.PI);
                _legs[i].localPosition = _rests[i];

                float jump = Mathf.Clamp01(key.Airborne);
                // Airborne blends the tuck angles from the stand tuck toward the jump tuck.
                float th = Mathf.Lerp(i < 2 ? -38 : 30, i < 2 ? -45 : 45, jump);
                float sh = Mathf.Lerp(72f, i < 2 ? 165 : -135, jump);
                _legs[i].localRotation = _legRot[i] * Quaternion.Euler(
                    th * key.Tuck, 0f, (i % 2 == 0 ? -7 : 7) * key.Tuck);
                _shins[i].localRotation = _shinRot[i] * Quaternion.Euler(sh * key.Tuck, 0f, 0f);
                _paws[i].localRotation = Quaternion.Euler(
                    (i < 2 ? -95f : 90f) * jump * key.Tuck, 0f, 0f);
                // Only leg 0 receives the key's LeftPaw offset.
                Vector3 footTarget = _footRest[i]
                    + (i == 0 ? key.LeftPaw : Vector3.zero);
                // The rest target is turned by the body yaw in proportion to FootTurn, rotating
                // about the rig origin.
                Quaternion footFacing = Quaternion.Slerp(Quaternion.identity,
                    Quaternion.Euler(0f, key.Angles.y, 0f), key.FootTurn);
                footTarget = footFacing * footTarget;
                footTarget += FootStroke(phase, 0.405f, 0.18f) * walkStrength * (1f - boundStrength);
                footTarget += BoundStroke(boundPhase,
                    i < 2) * boundStrength;
                float burstCycleWave = burstCycle + (i == 0 || i == 3 ? 0f : Mathf.PI);
                footTarget += FootStroke(burstCycleWave, 0.72f, 0.3f) * burstStrength;
                float planted = 1f - Mathf.Max(key.Tuck, key.Airborne);
                // IK is skipped only in Idle or Chase with no speed and no bound, leaving the
                // forward-kinematics tuck pose.
                if (walkStrength > 0f || boundStrength > 0f || (stage != AiStage.Idle && stage != AiStage.Chase))
                    PlantFoot(i, transform.TransformPoint(footTarget), planted, footFacing);
            }

            for (int i = 0; i < _mane.Length; i++)
            {
                Vector3 out3 = new Vector3(_maneRest[i].x, _maneRest[i].y - 2.1f, -0.4f).normalized;
                float idle = Mathf.Sin(time * 4f + i) * 0.012f;
                _mane[i].localPosition = _maneRest[i] + out3
                    * (idle + key.Energy * 0.055f + key.Tuck * 0.035f);
                _mane[i].localRotation = _maneRot[i]
                    * Quaternion.Euler(-key.Tuck * 7f, 0f, idle * 20f);
            }
            // When airborne or tucked without a burst, the feet are lifted, so the body is raised
            // by its mesh bounds.
            if (key.Airborne > 0.001f || (key.Tuck > 0.01f && burstStrength < 0.01f)) ClearFloor();
            _electricity.Tick(time, key.Energy, 1f);
        }

        /// <summary>
        /// A repeated call with the same time, distance and request returns the cached result, so
        /// several calls in one frame agree. If the request drops below the last output within 0.25
        /// s, the amount eases from the release-start value to the request over 0.12 s while the
        /// phase stays frozen. For example, from 1 to 0, 0.06 s after release start, gives 0.5.
        /// </summary>
        void ResolveChaseBound(float distance, float time, bool chase,
            ref float amount, ref float phase)
        {
            float request = amount;
            if (_chaseSampled && chase && time == _chaseClock
                && distance == _chaseDistance && request == _chaseRequest)
            {
                amount = _chaseBound;
                phase = _chasePhase;
                return;
            }
            // A gap of more than 0.25 s, a non-chase stage or a rising request snaps straight to
            // the request and ends any release.
            if (_chaseSampled && chase && time > _chaseClock
                && time - _chaseClock <= 0.25f && request < _chaseBound)
            {
                if (!_releasingBound)
                {
                    _releasingBound = true;
                    // The release is timed from the previous sample, not the current one.
                    _releaseAt = _chaseClock;
                    _releaseFrom = _chaseBound;
                    _releasePhase = _chasePhase;
                }
                float release = Mathf.Clamp01(
                    (time - _releaseAt) / 0.12f);
                amount = Mathf.Lerp(_releaseFrom, request,
                    Mathf.SmoothStep(0f, 1f, release));
                if (release < 1f) phase = _releasePhase;
                else _releasingBound = false;
            }
            else _releasingBound = false;
            _chaseSampled = chase;
            _chaseClock = time;
            _chaseDistance = distance;
            _chaseRequest = request;
            _chaseBound = amount;
            _chasePhase = phase;
        }

        /// <summary>
        /// Fore feet sweep on the ground over phases 0..0.38, then swing forward in an arc 0.52
        /// high. Hind feet are planted over 0.34..0.68 and swing for the rest, wrapping through 1.
        /// Their swing variable v goes from 0 at 0.68 to 1 at 0.34.
        /// </summary>
        static Vector3 BoundStroke(float cycle, bool fore)
        {
            if (fore)
            {
                if (cycle < 0.38f)
                    return new Vector3(0f, 0f, Mathf.Lerp(0.95f, -0.8f, cycle / 0.38f));
                float u = (cycle - 0.38f) / (1f - 0.38f);
                float e = Mathf.SmoothStep(0f, 1f, u);
                return new Vector3(0f, Mathf.Sin(u * Mathf.PI) * 0.52f,
                    Mathf.Lerp(-0.8f, 0.95f, e));
            }
            if (cycle >= 0.34f && cycle < 0.68f)
                return new Vector3(0f, 0f, Mathf.Lerp(0.75f, -0.95f, (cycle - 0.34f) / 0.34f));
            float v = (cycle < 0.34f ? cycle + 1f - 0.68f : cycle - 0.68f) / (1f - 0.34f);
            return new Vector3(0f, Mathf.Sin(v * Mathf.PI) * 0.46f,
                Mathf.Lerp(-0.95f, 0.75f, Mathf.SmoothStep(0f, 1f, v)));
        }

        /// <summary>
        /// Phase is in radians. For the first 60% the foot slides from +reach to -reach on the
        /// ground. The last 40% is a smoothstepped arc back. At raw 0.8, u = 0.5 gives height =
        /// lift and z = 0.
        /// </summary>
        static Vector3 FootStroke(float phase, float reach, float lift)
        {
            float raw = Mathf.Repeat(phase / (Mathf.PI * 2f), 1f);
            if (raw < 0.6f) return new Vector3(0f, 0f, Mathf.Lerp(reach, -reach, raw / 0.6f));
            float u = (raw - 0.6f) / 0.4f;
            float e = u * u * (3f - 2f * u);
            return new Vector3(0f, Mathf.Sin(u * Mathf.PI) * lift, Mathf.Lerp(-reach, reach, e));
        }

        /// <summary>Two-bone IK for thigh and shin; the knee bends away from the foot's facing and the paw turns to match it.</summary>
        void PlantFoot(int i, Vector3 target, float weight, Quaternion footFacing)
        {
            // Zero weight leaves the current rotations untouched.
            if (weight <= 0f) return;
            Transform thigh = _legs[i], shin = _shins[i], paw = _paws[i];
            Quaternion originalThigh = thigh.rotation, originalShin = shin.rotation;
            Vector3 hip = thigh.position;
            Vector3 toTarget = target - hip;
            float upper = Vector3.Distance(hip, shin.position);
            float lower = Vector3.Distance(shin.position, paw.position);
            // The reach is clamped into the range the two segments can span, so the square root
            // below stays real.
            float distance = Mathf.Clamp(toTarget.magnitude,
                Mathf.Abs(upper - lower) + 0.001f, upper + lower - 0.001f);
            // With a zero-length reach, straight down along the rig is used as the direction.
            Vector3 along = toTarget.sqrMagnitude > 0.000001f
                ? toTarget.normalized : -transform.up;
            Quaternion originalFacing = transform.rotation * footFacing;
            Vector3 bend = -(originalFacing * Vector3.forward);
            // The bend is projected off the reach direction. When it is parallel, the rig's right
            // axis is used.
            bend = (bend - along * Vector3.Dot(bend, along)).normalized;
            if (bend.sqrMagnitude < 0.001f) bend = transform.right;
            // Law of cosines: the distance along the reach to the knee's foot point, and the
            // knee's height off that line. With upper = lower = 1 and distance 1.2, along2 is 0.6
            // and height is 0.8.
            float along2 = (upper * upper - lower * lower + distance * distance) / (2f * distance);
            float height = Mathf.Sqrt(Mathf.Max(0f, upper * upper - along2 * along2));
            Vector3 knee = hip + along * along2 + bend * height;
            // The thigh is aimed first, which moves the shin, so the shin is then aimed from its
            // new position at the target.
            thigh.rotation = Quaternion.FromToRotation(shin.position - hip,
                knee - hip) * thigh.rotation;
            shin.rotation = Quaternion.FromToRotation(paw.position - shin.position,
                target - shin.position) * shin.rotation;
            Quaternion solvedThigh = thigh.rotation, solvedShin = shin.rotation;
            // The solved pose is blended with the pre-solve pose by weight.
            thigh.rotation = Quaternion.Slerp(originalThigh, solvedThigh, weight);
            shin.rotation = Quaternion.Slerp(originalShin, solvedShin, weight);
            paw.rotation = Quaternion.Slerp(paw.rotation, originalFacing * _pawRot[i], weight);
        }

        void ClearFloor()
        {
            float lowestY = float.MaxValue;
            // Holds the world-to-rig matrix, so corners end up in rig space.
            Matrix4x4 rigToWorld = transform.worldToLocalMatrix;
            for (int i = 0; i < _bodyParts.Length; i++)
            {
                MeshFilter part = _bodyParts[i];
                Mesh mesh = part.sharedMesh;
                if (mesh == null) continue;
                Bounds b = mesh.bounds;
                Matrix4x4 toRig = rigToWorld * part.transform.localToWorldMatrix;
                // The eight corners of the mesh bounds stand in for the vertices, which is cheaper
                // than the death path's per-vertex check.
                for (int j = 0; j < 8; j++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3(
                        (j & 1) == 0 ? -1 : 1, (j & 2) == 0 ? -1 : 1, (j & 4) == 0 ? -1 : 1));
                    lowestY = Mathf.Min(lowestY, toRig.MultiplyPoint3x4(corner).y);
                }
            }
            // The spine is only ever raised, so that the lowest corner sits at 0.06.
            if (lowestY < 0.06f) _spine.localPosition += Vector3.up * (0.06f - lowestY);
        }
    }
}
