using System;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// A <b>layer above</b> the boss: its idle cycle, its attacks and its hit reaction write straight
    /// into the bone transforms of whatever named rig it was pointed at, so no animation asset needs
    /// to know it is there and the art can be replaced whole.
    /// </summary>
    /// <remarks>
    /// Everything is in the model's own units.
    /// </remarks>
    public sealed class ColossusRig
    {
        /// <summary>The bone names the rig is looked up by; <see cref="Parent"/> gives each one's
        /// parent as an index into this array.</summary>
        public static readonly string[] Bones =
        {
            "Hips", "Spine", "Chest", "Head",
            "UpperArm.R", "Forearm.R", "Hand.R",
            "UpperArm.L", "Forearm.L", "Hand.L",
            "Thigh.R", "Shin.R", "Foot.R", "Thigh.L", "Shin.L", "Foot.L",
        };
        /// <summary>
        /// Each entry is the index of the bone's parent in Bones, and every parent precedes its
        /// child; -1 marks the hips as the root.
        /// </summary>
        static readonly int[] ParentOf = { -1, 0, 1, 2, 2, 4, 5, 2, 7, 8, 0, 10, 11, 0, 13, 14 };

        /// <summary>Hips height at rest (model units).</summary>
        public const float HipHeight = 2.35f;
        /// <summary>Bone lengths the IK solves against.</summary>
        public const float SpineUp = 0.3f, ChestUp = 0.9f, UpperArm = 1.45f, Forearm = 1.55f,
            Thigh = 1f, Shin = 0.95f;

        /// <summary>Rest offsets from the parent, in model units.</summary>
        public static Vector3 RestOffset(int bone)
        {
            switch (Bones[bone])
            {
                case "Hips": return new Vector3(0f, HipHeight, 0f);
                case "Spine": return new Vector3(0f, SpineUp, 0f);
                case "Chest": return new Vector3(0f, ChestUp, 0f);
                case "Head": return HeadAt;
                case "UpperArm.R": return ShoulderAt;
                case "UpperArm.L": return Mirror(ShoulderAt);
                case "Forearm.R": case "Forearm.L": return new Vector3(0f, -UpperArm, 0f);
                case "Hand.R": case "Hand.L": return new Vector3(0f, -Forearm, 0f);
                case "Thigh.R": return HipAt;
                case "Thigh.L": return Mirror(HipAt);
                case "Shin.R": case "Shin.L": return new Vector3(0f, -Thigh, 0f);
                // Foot and any other index past the listed names land here and sit a shin length
                // below their parent.
                default: return new Vector3(0f, -Shin, 0f);     // Foot
            }
        }

        public static int Parent(int bone) => ParentOf[bone];

        public static readonly Vector3 HeadAt = new Vector3(0f, 1.1f, 0.5f);
        public static readonly Vector3 ShoulderAt = new Vector3(1.65f, 0.7f, 0f);
        public static readonly Vector3 HipAt = new Vector3(0.9f, -0.15f, 0f);
        /// <summary>
        /// The ankle sits at rest where the straight leg ends: 2.35 minus 0.15 minus 1 minus 0.95,
        /// that is 0.25 above the model origin.
        /// </summary>
        public static float AnkleHeight => HipHeight + HipAt.y - Thigh - Shin;

        /// <summary>Model-space rest position of a bone as authored (chain of rest offsets), used
        /// to give the pieces somewhere to stand before any bone animation exists.</summary>
        public static Vector3 RestPosition(int bone)
        {
            var p = Vector3.zero;
            // Walks up the parent chain to the root; the sum is in model space without any
            // rotation.
            for (int b = bone; b >= 0; b = ParentOf[b]) p += RestOffset(b);
            return p;
        }

        /// <summary>The index of a named bone in <see cref="Bones"/>, or -1.</summary>
        public static int Index(string name) => Array.IndexOf(Bones, name);

        /// <summary>Mirrors a rest offset to the other flank.</summary>
        static Vector3 Mirror(Vector3 v) => new Vector3(-v.x, v.y, v.z);

        readonly Transform _model;
        readonly Transform[] _bones;

        ColossusRig(Transform model, Transform[] bones)
        {
            _model = model;
            _bones = bones;
        }

        /// <summary>
        /// The rig is the art's bones or it is nothing: a missing name returns <c>null</c>, so the
        /// caller holds its pose instead of animating a model it does not recognise.
        /// </summary>
        public static ColossusRig Find(Transform model)
        {
            var bones = new Transform[Bones.Length];
            foreach (var transform in model.GetComponentsInChildren<Transform>(true))
            {
                int at = Index(transform.name);
                if (at >= 0) bones[at] = transform;
            }
            // A single missing bone rejects the whole rig; with duplicate names the last transform
            // found wins.
            foreach (var bone in bones) if (bone == null) return null;

            return new ColossusRig(model, bones);
        }

        /// <summary>
        /// Throws if the name is not in Bones, since Index then returns -1.
        /// </summary>
        Transform B(string name) => _bones[Index(name)];

        /// <summary>
        /// The rig's own bones, for a layer of equipment that binds its pieces to the same posing.
        /// </summary>
        public Transform Bone(string name) => B(name);

        public Vector3 Shoulder(bool right) => B(right ? "UpperArm.R" : "UpperArm.L").position;
        /// <summary>Full extension from a shoulder to the hand, in world units.</summary>
        public float ArmReach => (UpperArm + Forearm) * _model.lossyScale.x;

        /// <summary>
        /// One pass of the rig from the parameters the boss is in: the walk cycle adds to whatever
        /// <paramref name="body"/> it is given, and is the only thing that moves the hips.
        /// </summary>
        public void Pose(in Body body)
        {
            float cycle = body.Phase * Mathf.PI * 2f;
            float walk = Mathf.Clamp01(body.Walk);
            // The bob peaks twice per cycle, at quarter and three-quarter phase, when both cosine
            // terms are zero, and vanishes at 0 and 0.5.
            float bob = walk * 0.14f * (1f - Mathf.Abs(Mathf.Cos(cycle)));   // drops under each foot
            float sway = walk * 0.12f * Mathf.Cos(cycle);

            var hips = B("Hips");
            hips.localPosition = new Vector3(sway, HipHeight - body.Crouch - bob, 0f);
            hips.localRotation = Quaternion.Euler(
                body.Lean * 0.25f, body.Twist * 0.25f - walk * 5f * Mathf.Sin(cycle), walk * 3.5f * Mathf.Cos(cycle));

            var spine = B("Spine");
            spine.localRotation = Quaternion.Euler(
                body.Lean * 0.75f, body.Twist * 0.75f + walk * 7f * Mathf.Sin(cycle), -walk * 2.5f * Mathf.Cos(cycle));

            var chest = B("Chest");
            chest.localRotation = Quaternion.identity;
            var head = B("Head");
            head.localRotation = Quaternion.Euler(-body.Lean * 0.6f, -body.Twist * 0.5f, 0f);

            Leg(right: true, body, cycle, walk);
            Leg(right: false, body, cycle, walk);
        }

        /// <summary>
        /// One foot's share of the walk: slides back while planted and lifts over the other half,
        /// advancing as it goes. A hold keeps a planted foot in place for that long before it
        /// starts sliding.
        /// </summary>
        void Leg(bool right, in Body body, float cycle, float walk)
        {
            string side = right ? ".R" : ".L";
            // The left foot runs half a cycle behind the right, so one is planted while the other
            // lifts.
            float local = Mathf.Repeat(body.Phase + (right ? 0f : 0.5f), 1f);
            // The hold is capped at half the cycle, the full planted half, so the slide never runs
            // backward.
            float hold = Mathf.Clamp(right ? body.HoldRight : body.HoldLeft, 0f, 0.5f);
            float stride = body.Stride * 0.5f * walk;
            float rise = (local - 0.5f) / 0.5f;                  // 0..1 over the lifting half
            // Planted half slides from +stride toward -stride after the hold; lifting half eases
            // from wherever the slide stopped back to +stride with smoothstep.
            float forward = local < 0.5f
                ? Mathf.Lerp(stride, -stride, Mathf.Max(0f, local - hold) / 0.5f)
                : Mathf.Lerp(Mathf.Lerp(stride, -stride, (0.5f - hold) / 0.5f), stride,
                    rise * rise * (3f - 2f * rise));
            float lift = local < 0.5f ? 0f : Mathf.Sin(rise * Mathf.PI) * 0.5f * walk;
            if (right) lift += body.LiftRight;                  // the flick beat also lifts a foot
            // Feet sit 0.08 outside the hip joints plus any extra spread, mirrored per side.
            float spread = (right ? 1f : -1f) * (HipAt.x + 0.08f + body.Spread);
            var target = new Vector3(spread, AnkleHeight + lift, forward + 0.1f);

            var thigh = B("Thigh" + side);
            var root = _model.InverseTransformPoint(thigh.position);
            // The hips' forward axis serves as the knee hint, so knees bend forward of the walking
            // direction.
            var knee = _model.InverseTransformDirection(B("Hips").forward);
            Solve(thigh, B("Shin" + side), root, target, Thigh, Shin, knee + Vector3.up * 0.1f);

            // The foot lies flat, with its toe along the travel
            var ahead = Vector3.ProjectOnPlane(knee, Vector3.up);
            B("Foot" + side).rotation = _model.rotation
                * Quaternion.LookRotation(ahead.sqrMagnitude > 1e-4f ? ahead : Vector3.forward, Vector3.up);
        }

        /// <summary>
        /// Aims an arm's hand at a point in world space, the hand extended along
        /// <paramref name="along"/> with the elbow bent toward <paramref name="elbowHint"/>; returns
        /// where the hand ends up.
        /// </summary>
        public Vector3 Reach(bool right, Vector3 target, Vector3 elbowHint, Vector3 along)
        {
            string side = right ? ".R" : ".L";
            var upper = B("UpperArm" + side);
            var shoulder = _model.InverseTransformPoint(upper.position);
            var reach = _model.InverseTransformPoint(target);
            Solve(upper, B("Forearm" + side), shoulder, reach, UpperArm, Forearm, _model.InverseTransformDirection(elbowHint));

            var hand = B("Hand" + side);
            var forearm = B("Forearm" + side);
            var extend = _model.InverseTransformDirection(along);
            var raised = _model.InverseTransformDirection(-forearm.up);
            hand.rotation = _model.rotation * Frame(extend, Vector3.ProjectOnPlane(raised, extend.normalized));
            return hand.position;
        }

        /// <summary>
        /// Lets an arm hang from its own shoulder, weight down toward the floor, swung forward by
        /// <paramref name="swing"/> and raised by <paramref name="lift"/>.
        /// </summary>
        public void Hang(bool right, float swing, float lift = 0f)
        {
            string side = right ? ".R" : ".L";
            var upper = B("UpperArm" + side);
            var shoulder = _model.InverseTransformPoint(upper.position);
            var down = _model.InverseTransformDirection(B("Hips").forward);
            var across = _model.InverseTransformDirection(B("Hips").right);
            var sideOut = across * (right ? 0.35f : -0.35f);
            var target = shoulder + sideOut + Vector3.down * (2.75f - lift) + down * (0.45f + swing);
            Solve(upper, B("Forearm" + side), shoulder, target,
                UpperArm, Forearm, -down + Vector3.down * 0.2f);
            B("Hand" + side).rotation = B("Forearm" + side).rotation;    // the hand follows the forearm
        }

        /// <summary>A hand now, for a layer that lets go of <i>something</i>.</summary>
        public Vector3 Hand(bool right) => B(right ? "Hand.R" : "Hand.L").position;

        /// <summary>
        /// Two-bone analytic solution toward <paramref name="target"/> with the plane bent toward
        /// <paramref name="hint"/>. Reached exactly when the target is inside the limb's range.
        /// </summary>
        void Solve(Transform upper, Transform lower, Vector3 root, Vector3 target, float a, float b, Vector3 hint)
        {
            var delta = target - root;
            // Distance is clamped just inside both limits so the triangle never degenerates: the
            // limb is never fully straight or fully folded, and an out-of-range target is reached
            // short.
            float d = Mathf.Clamp(delta.magnitude, Mathf.Abs(a - b) + 0.05f, (a + b) * 0.999f);
            var y = delta.sqrMagnitude > 1e-6f ? delta.normalized : Vector3.down;
            // Law of cosines: the elbow's distance along the root-to-end line, then its height off
            // that line.
            float along = (a * a - b * b + d * d) / (2f * d);
            float up = Mathf.Sqrt(Mathf.Max(0f, a * a - along * along));

            var z = Vector3.ProjectOnPlane(hint, y);
            // When the hint lies along the limb, a fallback hint is used so the bend plane is
            // still defined.
            if (z.sqrMagnitude < 1e-4f) z = Vector3.ProjectOnPlane(Vector3.forward, y);
            z.Normalize();

            var elbow = root + y * along + z * up;
            var end = root + y * d;
            // Each bone's local up axis points back toward its parent, matching the negative-y
            // rest offsets.
            upper.rotation = _model.rotation * Frame(root - elbow, z);
            lower.rotation = _model.rotation * Frame(elbow - end, z);
        }

        public static Quaternion Frame(Vector3 y, Vector3 z)
        {
            y = y.sqrMagnitude > 1e-8f ? y.normalized : Vector3.up;
            var x = Vector3.Cross(y, z);
            // If z is parallel to y, a substitute axis is chosen so the frame stays valid.
            if (x.sqrMagnitude < 1e-6f) x = Vector3.Cross(y, Mathf.Abs(y.z) < 0.9f ? Vector3.forward : Vector3.right);
            x.Normalize();
            return Quaternion.LookRotation(Vector3.Cross(x, y), y);
        }

        /// <summary>Everything one procedural pass assembles the body from, in model units.</summary>
        public struct Body
        {
            public float Lean, Twist, Crouch;
            /// <summary>0..1, the walk cycle: each foot is planted for one half and lifts over the other.</summary>
            public float Phase;
            /// <summary>0..1, how much of the steady cycle is under this body.</summary>
            public float Walk;
            /// <summary>How far each step reaches.</summary>
            public float Stride;
            public float LiftRight;
            public float Spread;
            /// <summary>
            /// How long each planted foot is held in place before it starts sliding back. A foot
            /// nobody is holding has this zero and walks normally.
            /// </summary>
            public float HoldRight, HoldLeft;
        }
    }
}
