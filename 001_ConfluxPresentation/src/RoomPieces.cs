using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Conflux.Presentation
{
    /// <summary>
    /// Scenery pool. Pieces are grouped by prefab, yaw and setup callback;
    /// released pieces are hidden and reused by later takes instead of
    /// being built again.
    /// </summary>
    public sealed class RoomPieces
    {
        private readonly Transform _root;
        /// <summary>
        /// The callback's MethodInfo is part of the key, so pieces prepared by different setup
        /// methods are never mixed; two lambdas from one method share a pool.
        /// </summary>
        private readonly Dictionary<(GameObject prefab, float yaw, MethodInfo made), Pool> _pools = new();
    public RoomPieces(Transform root) => _root = root;

    /// <summary>Pieces that have ever been built. A ceiling: once it stops growing, rebuilds draw from the pool.</summary>
    public int Made { get; private set; }

    /// <summary>Pieces currently in use (made and not yet Released).</summary>
    public int InUse
    {
        get
        {
            int inUse = 0;
            foreach (Pool pool in _pools.Values)
            {
                inUse += pool.Used;
            }
            return inUse;
        }
    }

    /// <summary>
    /// Takes a piece: an unused one if there is, otherwise a new one built
    /// from <paramref name="prefab"/>, turned by <paramref name="yaw"/>
    /// about the level's up axis and inheriting the prefab's own local
    /// transform on top. <paramref name="made"/> prepares a new piece
    /// before it is used; it runs once, at creation.
    /// The returned piece's own transform is reset to identity, so reuse
    /// never inherits a previous owner's pose.
    /// </summary>
    public Transform Take(GameObject prefab, float yaw = 0f, Action<Transform> made = null)
    {
        if (prefab == null)
        {
            throw new ArgumentNullException(nameof(prefab));
        }
        // Yaw is compared exactly as a float, so 90 and 90.0001 make separate pools.
        var key = (prefab, yaw, made?.Method);
        if (!_pools.TryGetValue(key, out Pool pool))
        {
            _pools[key] = pool = new Pool();
        }
        Transform piece;
        // Items below Used are in use; the first item past them is the next one to hand out.
        if (pool.Used < pool.Items.Count)
        {
            piece = pool.Items[pool.Used];
            piece.gameObject.SetActive(true);
        }
        else
        {
            piece = new GameObject(prefab.name).transform;
            piece.SetParent(_root, false);
            GameObject clone = UnityEngine.Object.Instantiate(prefab, piece, false);
            clone.name = prefab.name;
            // The yaw turns the prefab about the level's up axis AND moves
            // it round that axis. It composes the prefab's own transform
            // rather than replacing its rotation: an authored piece that is
            // turned and off-centre already keeps both.
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            // Example: a prefab at local (1, 0, 0) with yaw 90 ends up at (0, 0, -1).
            clone.transform.localPosition = turn * prefab.transform.localPosition;
            clone.transform.localRotation = turn * prefab.transform.localRotation;
            // The prefab's own scale is kept on the clone.
            clone.transform.localScale = prefab.transform.localScale;
            // Runs only for newly built pieces; reused and padded ones never run it again.
            made?.Invoke(piece);
            pool.Items.Add(piece);
            Made++;
        }
        pool.Used++;
        // back to the identity pose from any previous use
        piece.localPosition = Vector3.zero;
        piece.localRotation = Quaternion.identity;
        piece.localScale = Vector3.one;
        return piece;
    }

    /// <summary>
    /// Prebuilds extra, unused pieces for every pool, cloned from its first
    /// piece (the pool's size times <paramref name="share"/>, rounded up),
    /// so later takes draw from the pool instead of growing it.
    /// </summary>
    public void Pad(float share)
    {
        foreach (Pool pool in _pools.Values)
        {
            if (pool.Items.Count == 0 || pool.Items[0] == null)
            {
                continue;
            }
            // Example: 5 items with a share of 0.3 gives ceil(1.5) = 2 extra pieces; a share of 0
            // adds none.
            int extra = Mathf.CeilToInt(pool.Items.Count * share);
            for (int i = 0; i < extra; i++)
            {
                // Copies the first piece, including the effects of its setup callback, so padded
                // pieces match built ones without running the callback.
                Transform piece = UnityEngine.Object.Instantiate(pool.Items[0].gameObject, _root, false).transform;
                piece.name = pool.Items[0].name;
                piece.gameObject.SetActive(false);
                pool.Items.Add(piece);
                Made++;
            }
        }
    }

    /// <summary>
    /// Every active piece is hidden and goes back to its pool.
    /// </summary>
    public void ReleaseAll()
    {
        foreach (Pool pool in _pools.Values)
        {
            for (int i = 0; i < pool.Used; i++)
            {
                if (pool.Items[i] != null)
                {
                    pool.Items[i].gameObject.SetActive(false);
                }
            }
            // Pieces stay in Items for reuse; only the count in use is reset.
            pool.Used = 0;
        }
    }

    /// <summary>
    /// The pieces in use, pool by pool.
    /// </summary>
    public IEnumerable<Transform> Active()
    {
        foreach (Pool pool in _pools.Values)
        {
            for (int i = 0; i < pool.Used; i++)
            {
                // Lazy: taking or releasing pieces while this is being enumerated changes what it
                // yields.
                yield return pool.Items[i];
            }
        }
    }

    private sealed class Pool
    {
        public readonly List<Transform> Items = new();
        public int Used;
    }
    }
}
