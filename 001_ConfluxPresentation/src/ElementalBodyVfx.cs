/*
 * Builds element-specific decoration on a character body and keeps it attached while the body
 * animates. Create measures the body's combined bounds and samples its skinned surfaces. For seven
 * points set as fractions of that box, it picks a bone and the nearest outward-facing surface
 * sample, then stores the point in bone-local space. It then adds particle emitters, crystal
 * accents on anchors 0 and 1 and, for Storm, arcs between anchors. Animate, run from LateUpdate,
 * rebuilds anchor positions from the bones each frame and moves everything to follow; until Create
 * has run, the empty arrays make it do nothing.
 */
using System;
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.Rendering.Universal;
namespace Conflux.Presentation
{
    /// <summary>
    /// Elemental accent pieces, particle emitters and arcs that follow
    /// anchor points on a character's body.
    /// </summary>
    [DefaultExecutionOrder(50)]
    public sealed class ElementalBodyVfx : MonoBehaviour
    {
        /// <summary>
        /// Called once to set the component up. The element chooses the accent shapes, the status
        /// template and whether arcs are built. Shielder enlarges the emitter at anchor 2 and the
        /// first arc.
        /// </summary>
        public void Create(
            Transform bodyRoot, Renderer[] body, ParticleSystem[] statuses,
            Element element, bool shielder)
        {
            _element = element;
            _shielder = shielder;
            _body = body;
            var bones = new List<Transform>();
            var skin = new List<Vector3>();
            var normals = new List<Vector3>();
            var box = new Bounds();
            // The first non-null renderer seeds the box, because a default Bounds sits at the
            // world origin and encapsulating into it would stretch the box to include the origin.
            var first = true;
            foreach (var renderer in body)
            {
                if (renderer == null) continue;
                if (first) { box = renderer.bounds; first = false; }
                else box.Encapsulate(renderer.bounds);
                if (renderer is not SkinnedMeshRenderer skinned) continue;
                foreach (var bone in skinned.bones)
                    if (bone != null && !bones.Contains(bone)) bones.Add(bone);
                var baked = new Mesh();
                skinned.BakeMesh(baked, false);
                var armor = skinned.bounds;
                // Expand grows the size by 0.24, so 0.12 on each side; vertices outside this
                // slightly enlarged box are dropped from the samples.
                armor.Expand(0.24f);
                var vertices = baked.vertices;
                var meshNormals = baked.normals;
                for (var index = 0; index < vertices.Length; index++)
                {
                    var world = skinned.transform.position +
                        skinned.transform.rotation * vertices[index];
                    if (!armor.Contains(world)) continue;
                    skin.Add(world);
                    // A mesh without normals falls back to world up for each sample.
                    normals.Add(index < meshNormals.Length
                        ? skinned.transform.rotation * meshNormals[index].normalized
                        : Vector3.up);
                }
                // Destroy is only valid in play mode, so edit-mode calls need DestroyImmediate to
                // avoid leaking the temporary mesh.
                if (Application.isPlaying) Destroy(baked);
                else DestroyImmediate(baked);
            }
            // With no usable renderer, a 1×2×0.7 box centred one unit above the root stands in for
            // the body.
            if (first) box = new Bounds(bodyRoot.position + Vector3.up,
                new Vector3(1f, 2f, 0.7f));

            // Anchors are fractions of the box: x and z are offsets from its centre scaled by
            // size, and y runs from 0 at the bottom to 1 at the top. With centre (0,1,0) and size
            // (1,2,.7), entry (-.28,.76,0) maps to (-.28,1.52,0).
            var anchors = new[]
            {
                new Vector3(-.28f, .76f, 0), new Vector3(.28f, .76f, 0),
                new Vector3(-.42f, .52f, .1f), new Vector3(.42f, .52f, .1f),
                new Vector3(-.2f, .24f, .04f), new Vector3(.2f, .24f, .04f),
                new Vector3(0, .76f, -.21f)
            };
            // Paired by index with the anchors above; each name filters the bone search in
            // Nearest.
            var names = new[]
            {
                "UpperArm", "UpperArm", "LowerArm", "LowerArm",
                "LowerLeg", "LowerLeg", "Torso"
            };
            _anchors = new Anchor[anchors.Length];
            _positions = new Vector3[anchors.Length];
            for (var index = 0; index < anchors.Length; index++)
            {
                var world = box.center + new Vector3(
                    anchors[index].x * box.size.x,
                    (anchors[index].y - .5f) * box.size.y,
                    anchors[index].z * box.size.z);
                var bone = Nearest(bones, bodyRoot, world, names[index]);
                // Moves the bone point toward its first child: 16% of the child's local offset for
                // the first two anchors and 38% for the rest.
                var offset = bone.childCount > 0
                    ? bone.GetChild(0).localPosition * (index < 2 ? .16f : .38f)
                    : Vector3.zero;
                var bonePoint = bone.TransformPoint(offset);
                // Index 6 leans backward for Fire and forward otherwise. Even indices lean left
                // and odd ones right, except 6, which has no sideways lean.
                var awayHint = index == 6 && element == Element.Fire
                    ? -bodyRoot.forward : bodyRoot.forward * .35f;
                var outward = index == 6
                    ? Vector3.zero
                    : bodyRoot.right * (index % 2 == 0 ? -.35f : .35f);
                var rayDirection =
                    (bodyRoot.up * .8f + awayHint + outward).normalized;
                // The search origin steps out along the ray by 18% of the body depth, clamped to
                // [.12,.28]; a depth of .7 gives .126.
                var from = bonePoint + rayDirection *
                    Mathf.Clamp(box.size.z * .18f, .12f, .28f);
                // These defaults are kept when no sample faces the ray: the box point nearest the
                // origin, with the ray itself as the normal.
                var armorPoint = box.ClosestPoint(from);
                var armorNormal = rayDirection;
                var bestDistance = float.PositiveInfinity;
                for (var sample = 0; sample < skin.Count; sample++)
                {
                    // Only samples whose normal has a dot product of at least .1 with the ray
                    // count, so surfaces on the far side of the limb are not chosen.
                    if (Vector3.Dot(normals[sample], rayDirection) < .1f)
                        continue;
                    var candidate = skin[sample] - from;
                    var distance = candidate.sqrMagnitude;
                    if (distance >= bestDistance) continue;
                    bestDistance = distance;
                    armorPoint = skin[sample];
                    armorNormal = normals[sample];
                }
                // The chosen point is pushed .035 out along its normal and stored relative to the
                // bone, so it follows the bone's animation.
                _anchors[index] = new Anchor {
                    Bone = bone,
                    Offset = bone.InverseTransformPoint(
                        armorPoint + armorNormal * .035f)
                };
                // Emitters go only on anchors 0 and 1, plus anchor 2 for shielders at 1.45
                // strength.
                if (index > 1 && !(shielder && index == 2)) continue;
                var scale = shielder && index == 2 ? 1.45f : 1f;
                // Status templates are indexed Fire 0, Frost 1, anything else 2; a missing or null
                // entry simply leaves the anchor without an emitter.
                var effect = element switch {
                    Element.Fire => 0,
                    Element.Frost => 1,
                    _ => 2 };
                if (effect < statuses.Length && statuses[effect] != null)
                    _anchors[index].Emitter =
                        MakeEmitter(statuses[effect], index, scale).transform;
            }
            MakeAccents(bodyRoot, box.size.y);
            // Arc width is 2.8% of body height clamped to [.035,.075], so a height of 2 gives
            // .056.
            _width = Mathf.Clamp(box.size.y * .028f, .035f, .075f);
            if (element == Element.Storm)
            {
                var arcTemplate = statuses.Length > 2 && statuses[2] != null
                    ? statuses[2].GetComponent<ParticleSystemRenderer>()
                        .sharedMaterial
                    : null;
                // A material from the first EffectLibrary that has ArcMaterial set takes
                // precedence over the Storm status material; if neither exists, no arcs are made
                // and _arcs stays empty.
                foreach (var library in Resources.FindObjectsOfTypeAll<
                    EffectLibrary>())
                {
                    if (library.ArcMaterial == null) continue;
                    arcTemplate = library.ArcMaterial;
                    break;
                }
                if (arcTemplate != null)
                {
                    // One arc for each _from entry.
                    _arcs = new BoltLines[_from.Length];
                    for (var index = 0; index < _arcs.Length; index++)
                    {
                        _arcs[index] = new BoltLines(transform, arcTemplate,
                            null, 9, 0, 5);
                        _arcs[index].SetHeat(.95f, .15f);
                    }
                }
            }
            // Places everything immediately, so the new objects don't wait a frame at their spawn
            // transforms.
            Animate(Time.time);
        }
        /// <summary>
        /// Builds one accent root on each of anchors 0 and 1. All pieces share the single crystal
        /// mesh and the two materials made here.
        /// </summary>
        private void MakeAccents(Transform bodyRoot, float height)
        {
            _crystal = CrystalMesh();
            var glow = ElementPalette.For(_element);
            var body = AccentMaterial(
                _element == Element.Fire
                    ? new Color(.19f, .045f, .025f)
                    : glow * .65f, glow,
                .3f);
            var charge = AccentMaterial(glow, glow,
                _element == Element.Fire ? 1.3f : .8f);
            // Piece size is 14% of body height clamped to [.22,.4].
            var side = Mathf.Clamp(height * .14f, .22f, .4f);
            for (var anchor = 0; anchor < 2; anchor++)
            {
                var root = new GameObject("Affinity silhouette " + anchor)
                    .transform;
                root.SetParent(transform, false);
                root.rotation = bodyRoot.rotation;
                // The inverse of this object's world scale cancels it, so accent pieces keep their
                // size in world units.
                var parentScale = transform.lossyScale;
                root.localScale = new Vector3(
                    1f / parentScale.x, 1f / parentScale.y, 1f / parentScale.z);
                // BoneRotation is the root's rotation relative to the bone now. Animate multiplies
                // it by the bone's later rotation, so the accent turns with the bone from this
                // starting pose.
                _accents.Add(new Accent {
                    Anchor = anchor,
                    Root = root,
                    BoneRotation = Quaternion.Inverse(
                        _anchors[anchor].Bone.rotation) * root.rotation });
                // Mirrors piece offsets and tilts between the two sides: -1 for anchor 0, +1 for
                // anchor 1.
                var inward = anchor == 0 ? -1f : 1f;
                if (_element == Element.Frost)
                    for (var shard = 0; shard < 3; shard++)
                        Piece(root, "Rime crystal",
                            new Vector3(inward * shard * side * .3f, .02f,
                                (shard - 1) * side * .3f),
                            new Vector3(side * .48f,
                                side * (1.7f - shard * .35f), side * .5f),
                            Quaternion.Euler((shard - 1) * 23f, shard * 43f,
                                -inward * (20f + shard * 16f)),
                            shard == 0 ? charge : body);
                else if (_element == Element.Fire)
                {
                    Piece(root, "Charred shoulder", Vector3.zero,
                        new Vector3(side * 1.5f, side * .75f, side * 1.3f),
                        Quaternion.Euler(12, 25, inward * 16), body);
                    for (var ember = 0; ember < 3; ember++)
                        Piece(root, "Embedded ember",
                            new Vector3((ember - 1) * side * .34f,
                                side * .18f, -side * .05f),
                            new Vector3(side * .26f, side * .58f, side * .52f),
                            Quaternion.Euler(20, ember * 40, inward * 30),
                            charge);
                }
                else
                {
                    Piece(root, "Charged core", new Vector3(0, side * .18f, 0),
                        new Vector3(side, side * 1.2f, side),
                        Quaternion.Euler(0, 45, 0), charge);
                    for (var prong = 0; prong < 2; prong++)
                        Piece(root, "Conductive prong",
                            new Vector3((prong == 0 ? -1 : 1) * side * .5f,
                                0, 0),
                            new Vector3(side * .3f, side * 1.4f, side * .35f),
                            Quaternion.Euler(0, 0, prong == 0 ? 25 : -25),
                            body);
                }
            }
        }
        /// <summary>
        /// Alpha is forced to 1 on both colours. Emission is the glow times strength, and every
        /// material is kept in _materials so OnDestroy can release it.
        /// </summary>
        private Material AccentMaterial(Color body, Color glow, float strength)
        {
            var material = new Material(Shader.Find("Conflux/Toon"));
            material.name = "Affinity " + _element;
            body.a = 1f;
            glow.a = 1f;
            material.SetColor("_BaseColor", body);
            material.SetColor("_RimColor", glow);
            material.SetFloat("_RimStrength", .7f);
            material.SetTexture("_EmissionMap", Texture2D.whiteTexture);
            material.SetColor("_EmissionColor", glow * strength);
            _materials.Add(material);
            return material;
        }
        private void Piece(Transform parent, string name, Vector3 position,
            Vector3 scale, Quaternion rotation, Material material)
        {
            var piece = new GameObject(name);
            piece.transform.SetParent(parent, false);
            piece.transform.localPosition = position;
            piece.transform.localRotation = rotation;
            piece.transform.localScale = scale;
            piece.AddComponent<MeshFilter>().sharedMesh = _crystal;
            var renderer = piece.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        /// <summary>
        /// A six-point crystal with two tips and a four-point middle ring. Each of the 8 triangles
        /// gets its own three vertices, 24 in all, so RecalculateNormals gives flat facets instead
        /// of averaged, smooth normals.
        /// </summary>
        private static Mesh CrystalMesh()
        {
            var points = new[] {
                new Vector3(0,-.3f,0), new Vector3(-.5f,0,0),
                new Vector3(0,0,-.5f), new Vector3(.5f,0,0),
                new Vector3(0,0,.5f), new Vector3(.08f,1,.04f) };
            int[] order = {
                0,1,2, 0,2,3, 0,3,4, 0,4,1, 5,2,1, 5,3,2, 5,4,3, 5,1,4 };
            var vertices = new Vector3[order.Length];
            var triangles = new int[order.Length];
            for (var index = 0; index < order.Length; index++)
            {
                vertices[index] = points[order[index]];
                triangles[index] = index;
            }
            var mesh = new Mesh();
            mesh.name = "Affinity faceted crystal";
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
        /// <summary>
        /// Frees the materials and mesh this component created in code.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var material in _materials) Release(material);
            Release(_crystal);
        }
        private static void Release(UnityEngine.Object value)
        {
            if (value == null) return;
            if (Application.isPlaying) Destroy(value);
            else DestroyImmediate(value);
        }
        /// <summary>
        /// If any bone name contains name, ignoring case, only those bones compete; otherwise all
        /// do. The nearest by squared distance wins, and an empty list returns fallback. Two
        /// "UpperArm" bones resolve to whichever side the anchor point is on.
        /// </summary>
        private static Transform Nearest(List<Transform> bones,
            Transform fallback, Vector3 point, string name)
        {
            var best = fallback;
            var distance = float.PositiveInfinity;
            var named = bones.Exists(
                bone => bone.name.IndexOf(name,
                    StringComparison.OrdinalIgnoreCase) >= 0);
            foreach (var bone in bones)
            {
                if (named && bone.name.IndexOf(name,
                        StringComparison.OrdinalIgnoreCase) < 0) continue;
                var current = (bone.position - point).sqrMagnitude;
                if (current >= distance) continue;
                best = bone;
                distance = current;
            }
            return best;
        }
        /// <summary>
        /// Copies the template under this object, then reconfigures every particle system in the
        /// copy. core is true for nested systems and false for the copy's root.
        /// </summary>
        private ParticleSystem MakeEmitter(ParticleSystem template, int at,
            float strength)
        {
            var root = Instantiate(template, transform);
            root.name = "Affinity " +
                (_element == Element.Fire ? "flame"
                    : _element == Element.Frost ? "rime" : "spark") + " " + at;
            root.transform.localPosition = Vector3.zero;
            root.transform.localScale = Vector3.one;
            root.transform.localRotation = Quaternion.identity;
            foreach (var system in root.GetComponentsInChildren<
                ParticleSystem>(true))
            {
                // Stopping and clearing first means the reconfigured systems start with no
                // leftover particles from the template.
                system.Stop(false,
                    ParticleSystemStopBehavior.StopEmittingAndClear);
                var core = system != root;
                system.transform.localPosition = Vector3.zero;
                var main = system.main;
                main.loop = true;
                main.playOnAwake = true;
                // Local simulation with hierarchy scaling makes live particles move with the
                // emitter when Animate repositions it.
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                main.maxParticles = core ? 5 : 12;
                main.startLifetime = _element == Element.Fire
                    ? (core ? .5f : .34f)
                    : _element == Element.Frost ? .65f : .15f;
                main.startSize = _element == Element.Fire
                    ? (core ? .045f : .34f * strength)
                    : _element == Element.Frost
                        ? (core ? .15f : .14f)
                        : (core ? .05f : .12f);
                if (_element == Element.Frost) main.gravityModifier = .12f;
                if (_element == Element.Fire)
                {
                    var velocity = system.velocityOverLifetime;
                    velocity.y = new ParticleSystem.MinMaxCurve(
                        core ? .5f : .22f, core ? .9f : .42f);
                }
                var shape = system.shape;
                shape.radius = _element == Element.Fire ? .09f : .07f;
                shape.scale = Vector3.one;
                shape.position = Vector3.zero;
                shape.rotation = Vector3.zero;
                var emission = system.emission;
                emission.enabled = true;
                // For Storm the root's rate is 0, so only nested systems emit; strength scales
                // only the root rate for Fire and Frost.
                emission.rateOverTime = new ParticleSystem.MinMaxCurve(
                    _element == Element.Fire
                        ? (core ? .7f : 8f * strength)
                        : _element == Element.Frost
                            ? (core ? 1.2f : 2f * strength)
                            : (core ? .65f : 0f));
                // Bursts are cleared, so output comes only from the continuous rates above.
                emission.SetBursts(Array.Empty<ParticleSystem.Burst>());
                // Systems with no output are left stopped, as decided by Emits.
                if (Emits(system)) system.Play(false);
            }
            return root;
        }
        private void LateUpdate()
        {
            Animate(Time.time);
        }
        /// <summary>
        /// The box is rebuilt from the current renderer bounds and grown by .24, and each anchor is
        /// clamped into it so decorations cannot drift away from the body. With no live renderers,
        /// the raw anchor positions are used.
        /// </summary>
        public void Animate(float time)
        {
            var box = new Bounds();
            var empty = true;
            foreach (var renderer in _body)
            {
                if (renderer == null) continue;
                if (empty) { box = renderer.bounds; empty = false; }
                else box.Encapsulate(renderer.bounds);
            }
            box.Expand(.24f);
            for (var index = 0; index < _anchors.Length; index++)
            {
                var anchor = _anchors[index];
                // Anchors whose bone is gone keep their last stored position.
                if (anchor.Bone == null) continue;
                _positions[index] = empty ? anchor.Position
                    : box.ClosestPoint(anchor.Position);
                if (anchor.Emitter != null)
                    anchor.Emitter.position = _positions[index];
            }
            foreach (var accent in _accents)
            {
                accent.Root.position = _positions[accent.Anchor];
                accent.Root.rotation =
                    _anchors[accent.Anchor].Bone.rotation *
                    accent.BoneRotation;
            }
            // Arcs get new jagged shapes at most every .065 seconds, or when time runs backwards;
            // in between, Follow is used. The -infinity start forces a reshape on the first call.
            var jag = time < _lastJag || time - _lastJag >= .065f;
            if (jag) _lastJag = time;
            for (var index = 0; index < _arcs.Length; index++)
            {
                var from = _positions[_from[index]];
                var to = _positions[_to[index]];
                if (jag)
                    _arcs[index].Jag(from, to,
                        Vector3.Distance(from, to) * .075f, 0, false, 0);
                else _arcs[index].Follow(from, to);
                // Pulse runs 0 to 1, and each arc is offset by 2.1 radians. With pulse 1 and
                // FlashScale 1, alpha is .58 + .28 = .86.
                var arcPulse = .5f + .5f * Mathf.Sin(time * 13 + index * 2.1f);
                var arcColor = ElementPalette.Storm;
                arcColor.a = .58f + .28f * arcPulse *
                    Preferences.FlashScale;
                // Width swings between .85 and 1.10 times the base at FlashScale 1, and the first
                // arc is 1.45 times wider for shielders.
                _arcs[index].Show(_width *
                    (_shielder && index == 0 ? 1.45f : 1f) *
                    (.85f + .25f * arcPulse * Preferences.FlashScale),
                    arcColor, false);
            }
        }
        /// <summary>
        /// Hides arcs and clears every child particle system, so nothing is left hanging when the
        /// component is disabled.
        /// </summary>
        private void OnDisable()
        {
            foreach (var arc in _arcs) arc.Hide();
            foreach (var system in GetComponentsInChildren<ParticleSystem>(true))
                system.Stop(false,
                    ParticleSystemStopBehavior.StopEmittingAndClear);
        }
        /// <summary>
        /// Resetting _lastJag forces fresh arc shapes on the next Animate, and only systems that
        /// would emit are restarted.
        /// </summary>
        private void OnEnable()
        {
            _lastJag = float.NegativeInfinity;
            foreach (var system in GetComponentsInChildren<
                ParticleSystem>(true))
                if (Emits(system)) system.Play(false);
        }
        /// <summary>
        /// True when emission is enabled and there is any constant rate, curve-driven rate,
        /// distance rate or burst.
        /// </summary>
        private static bool Emits(ParticleSystem system)
        {
            var emission = system.emission;
            return emission.enabled && (emission.rateOverTime.constantMax > 0f ||
                emission.rateOverTime.mode !=
                    ParticleSystemCurveMode.Constant ||
                emission.rateOverDistance.constantMax > 0f ||
                emission.burstCount > 0);
        }
        /// <summary>
        /// Position is recomputed from the bone on every read, so it follows animation.
        /// </summary>
        private struct Anchor
        {
            public Transform Bone;
            public Vector3 Offset;
            public Transform Emitter;
            public Vector3 Position => Bone.TransformPoint(Offset);
        }
        private struct Accent
        {
            public int Anchor;
            public Transform Root;
            public Quaternion BoneRotation;
        }
        private Anchor[] _anchors = Array.Empty<Anchor>();
        private BoltLines[] _arcs = Array.Empty<BoltLines>();
        /// <summary>
        /// Arc i runs from anchor _from[i] to _to[i], that is 0 to 2 and 1 to 3.
        /// </summary>
        private readonly int[] _from = { 0, 1 };
        private readonly int[] _to = { 2, 3 };
        private readonly List<Accent> _accents = new List<Accent>();
        private readonly List<Material> _materials = new List<Material>();
        private float _lastJag = float.NegativeInfinity;
        private Mesh _crystal;
        private Element _element;
        private float _width;
        private Renderer[] _body = Array.Empty<Renderer>();
        private Vector3[] _positions = Array.Empty<Vector3>();
        private bool _shielder;
    }
}
