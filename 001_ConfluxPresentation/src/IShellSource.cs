using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// What an <see cref="UntouchableShell"/> is drawn around: whether the body is shielded now,
    /// how strongly, and where and how large the shell stands.
    /// </summary>
    public interface IShellSource
    {
        /// <summary>True while the body's protective window holds.</summary>
        bool Shielded(SimWorld world, float time);

        /// <summary>How much of the body is in the world, 0 to 1.</summary>
        float Presence { get; }

        /// <summary>The shell's strength at this time, 0 to 1.</summary>
        float Strength(SimWorld world, float time);

        /// <summary>True once the body is dying or its view is switched off.</summary>
        bool Gone { get; }

        /// <summary>The shell's size when it stands on the root.</summary>
        Vector3 Size { get; }

        /// <summary>The body the shell stands on.</summary>
        Transform Root { get; }

        /// <summary>The shell centre's height above the root.</summary>
        float Centre { get; }

        /// <summary>The body's own pose for the shell, when it carries one.</summary>
        bool Pose(out Vector3 centre, out Quaternion rotation, out Vector3 size);
    }
}
