using System.Collections.Generic;
using UnityEngine;

namespace Conflux.Presentation;

/// <summary>
/// Tracks scene objects spawned for boss attacks so they can all be stopped and destroyed at once.
/// </summary>
public sealed class BossAttackVfx
{
    private readonly List<GameObject> _roots = new();

    /// <summary>Tracks a root, dropping destroyed ones, and returns it.</summary>
    public GameObject Own(GameObject root)
    {
        // Destroyed roots compare equal to null in Unity, so they are pruned here to keep the list
        // from growing.
        _roots.RemoveAll(item => item == null);
        if (root != null) _roots.Add(root);
        return root;
    }

    /// <summary>Hides, stops and destroys every tracked root, so none remains visible.</summary>
    public void Clear()
    {
        foreach (GameObject root in _roots)
        {
            if (root == null) continue;
            // Each root is deactivated and its particles are cleared first, because Destroy only
            // takes effect at the end of the frame.
            root.SetActive(false);
            foreach (ParticleSystem effect in root.GetComponentsInChildren<ParticleSystem>(true))
                effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // Edit mode cannot use deferred Destroy.
            if (Application.isPlaying) Object.Destroy(root);
            else Object.DestroyImmediate(root);
        }
        _roots.Clear();
    }
}
