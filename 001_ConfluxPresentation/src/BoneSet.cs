using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>The transforms of a rig, searched for its bones by name.</summary>
    public struct BoneSet
    {
        public Transform[] bones;
    }

    public sealed partial class LichView
    {
        /// <summary>
        /// The rig's bone called <paramref name="name"/> (case ignored), or null when the rig has
        /// none.
        /// </summary>
        private static Transform FindBone(string name, ref BoneSet set)
        {
            if (set.bones == null) return null;
            foreach (Transform bone in set.bones)
                if (bone != null && string.Equals(bone.name, name, System.StringComparison.OrdinalIgnoreCase))
                    return bone;
            return null;
        }
    }
}
