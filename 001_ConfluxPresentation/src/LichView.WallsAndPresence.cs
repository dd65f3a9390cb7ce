/*
 * Animates the boss's ice walls and answers the IBossPresence hooks. Bind must run first: it sets
 * the loop, the effects, the ice material, the spike mesh and the "LichShapes" root that the wall,
 * shard and telegraph code checks for. Wall visuals sit in a growing list of slots. Stand places a
 * slot, DrawStanding animates it each frame, DispelWalls and SinkWalls lower it, and OnWallsBurst
 * hides standing slabs and replaces them with flying shards, queued spikes and particles. Wall
 * meshes are generated once per variant and cached with their crest points, which Slot uses to
 * place crystals; shards are pooled between _fragments and _spareFragments.
 */
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;
using UnityEngine.Rendering;
namespace Conflux.Presentation
{
public sealed partial class LichView : MonoBehaviour, IBossPresence
{
  /// <summary>
  /// When _wallsSeen is empty, the walls the sim boss holds right now are used; with neither, the
  /// burst does nothing. _wallsSeen is cleared at the end, so the next burst starts from the sim
  /// again unless walls are recorded first.
  /// </summary>
  private void OnWallsBurst()
  {
    if (_wallsSeen.Count == 0)
    {
      var boss = _loop?.World.Boss;
      if (boss == null || boss.Lich.Walls.Count == 0)
        return;
      _wallsSeen.AddRange(boss.Lich.Walls);
    }
    // The frost impact prefab is optional; with no effect library, the per-wall puff is skipped.
    var puff = _fx != null ? _fx.ImpactOf(Element.Frost, EffectLook.ElementView.Heavy) : null;
    // half is half the wall length as a float. With a length of 6, half is 3, so shards and spikes
    // spread over −3..3 along the axis.
    var half = (float)(Tuning.LichWallLength * SimScalar.Half);
    var wid = (float)(Tuning.LichWallBlastHalf);
    // The burst walls and the time are copied here, before _wallsSeen is emptied at the end.
    _wallsFlash.Clear();
    _wallsFlash.AddRange(_wallsSeen);
    _wallsBurstAt = Time.time;
    // Standing slabs vanish at once so the shards read as their pieces; slabs already sinking are
    // left to finish.
    foreach (var slot in _wallSlots)
      if (slot.Standing)
        Hide(slot);
    foreach (var wall in _wallsSeen)
    {
      // along is the Axis turned a quarter turn, so it points across the wall's thickness. side is
      // its world direction and lift is the Axis's world direction.
      var along = new Vec2(-wall.Axis.Y, wall.Axis.X);
      var side = SimSpace.ToWorld(along, 0f);
      var lift = SimSpace.ToWorld(wall.Axis, 0f);
      for (var i = 0; i < WallShards; i++)
      {
        // Each shard starts at a random point along the wall, 0.3–1.6 high and nudged 0.2 toward a
        // random face. It flies out from that same face with an upward kick.
        var via = UnityEngine.Random.Range(-half, half);
        var sign = UnityEngine.Random.value < 0.5f ? -1f : 1f;
        var spot = SimSpace.ToWorld(wall.Centre + wall.Axis * SimScalar.FromSingle(via),
                                    UnityEngine.Random.Range(0.3f, 1.6f)) + side * (sign * 0.2f);
        var drift = side * (sign * UnityEngine.Random.Range(3.5f, 7.5f))
                  + lift * UnityEngine.Random.Range(-1.5f, 1.5f)
                  + Vector3.up * UnityEngine.Random.Range(3f, 6.5f);
        AddFragment(spot, drift, UnityEngine.Random.Range(0.35f, 0.75f), UnityEngine.Random.Range(0.8f, 1.15f));
      }
      // Spike pairs are laid every 0.62 from 0.3 inside each end; the 0.001 keeps the last step
      // despite float drift. With half = 3 this gives 9 steps (−2.7 … 2.26), so 18 spikes, one on
      // each face per step.
      for (var along2 = -half + 0.3f; along2 <= half - 0.3f + 0.001f; along2 += 0.62f)
        for (var sign = -1; sign <= 1; sign += 2)
        {
          // t is the spike's distance out from the wall's middle. Farther spikes lean more and are
          // due up to 0.12 s later, so the ring spreads outward.
          var t = UnityEngine.Random.Range(0.5f, wid * 0.85f);
          var lean = side * (sign * Mathf.Lerp(0.3f, 0.9f, t / wid)) + Vector3.up;
          _spikeQueue.Add(new QueuedSpike
          {
            At = wall.Centre + wall.Axis * SimScalar.FromSingle(along2 + UnityEngine.Random.Range(-0.2f, 0.2f))
                 + along * SimScalar.FromSingle(sign * t),
            Height = UnityEngine.Random.Range(0.8f, 1.3f), Lean = lean, Life = UnityEngine.Random.Range(0.45f, 0.6f),
            Due = Time.time + 0.12f * t / wid,
          });
        }
      // One extra spike sits just past each end, leaning away along the axis and due only after
      // WallRiseSeconds.
      for (var sign = -1; sign <= 1; sign += 2)
      {
        var lean = lift * (sign * 0.8f) + Vector3.up;
        _spikeQueue.Add(new QueuedSpike
        {
          At = wall.Centre + wall.Axis * SimScalar.FromSingle(sign * (half + UnityEngine.Random.Range(0.3f, 0.8f)))
               + along * SimScalar.FromSingle(UnityEngine.Random.Range(-0.5f, 0.5f)),
          Height = UnityEngine.Random.Range(0.8f, 1.2f), Lean = lean, Life = 0.5f,
          Due = Time.time + WallRiseSeconds,
        });
      }
      if (puff != null)
      {
        // The puff instance is handed to _attackVfx and scaled up a little.
        var g = Object.Instantiate(puff, SimSpace.ToWorld(wall.Centre, 0.6f), Quaternion.identity);
        _attackVfx.Own(g.gameObject);
        WardenStrikes.ScaleParticles(g.gameObject, 1.15f);
      }
      Glints(SimSpace.ToWorld(wall.Centre, 1f), 36, 1.8f, 6f);
      Mist(SimSpace.ToWorld(wall.Centre, 0.3f), 16, 1.6f, 2.4f);
    }
    _wallsSeen.Clear();
  }

  /// <summary>
  /// Only standing slots start to sink, with their start time stamped for SinkWalls. A repeat call
  /// does not restart a wall already sinking.
  /// </summary>
  private void DispelWalls()
  {
    foreach (var slot in _wallSlots)
    {
      if (!slot.Standing)
        continue;
      slot.Standing = false;
      slot.Sinking = true;
      slot.SinkAt = Time.time;
      Mist(SimSpace.ToWorld(slot.Centre, 0.25f), 10, 1.2f, 0.7f);
      Glints(SimSpace.ToWorld(slot.Centre, 0.8f), 6, 1.2f, 1.2f);
    }
    _wallsSeen.Clear();
  }

  /// <summary>
  /// The list grows on demand, so any index is valid. Visuals are built once, and only after Bind
  /// has set _shapes and _iceMaterial; until then the slot has a null Root, which Stand, Hide and
  /// SetFlash allow for. The variant is i % _wallMeshes.Length, so with three meshes index 4 uses
  /// variant 1.
  /// </summary>
  private WallSlot Slot(int i)
  {
    while (_wallSlots.Count <= i)
      _wallSlots.Add(new WallSlot());
    var slot = _wallSlots[i];
    if (slot.Root == null && _shapes != null && _iceMaterial != null)
    {
      var variant = i % _wallMeshes.Length;
      var mesh = WallMesh(variant);
      var root = new GameObject("RimeWall").transform;
      root.SetParent(_shapes, false);
      var body = new GameObject("Slab").transform;
      body.SetParent(root, false);
      body.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
      var slab = body.gameObject.AddComponent<MeshRenderer>();
      slab.sharedMaterial = _iceMaterial;
      slab.shadowCastingMode = ShadowCastingMode.Off;
      slot.Root = root; slot.Body = body; slot.Slab = slab;
      // Crystals go on the crest points that WallMesh recorded for this variant; the WallMesh call
      // above fills them first. The roll alternates sign and widens: c = 0 gives +16°, c = 1 gives
      // −24°, c = 2 gives +32°. The second crystal is larger (0.95 against 0.7). Each crystal is
      // raised 0.3 of its height along its own tilted up axis.
      if (_spikeMesh != null)
      {
        var crests = _wallCrests[variant];
        for (var c = 0; c < crests.Count; c++)
        {
          var crystal = new GameObject("Crystal").transform;
          crystal.SetParent(body, false);
          crystal.gameObject.AddComponent<MeshFilter>().sharedMesh = _spikeMesh;
          var renderer = crystal.gameObject.AddComponent<MeshRenderer>();
          renderer.sharedMaterial = _iceMaterial;
          renderer.shadowCastingMode = ShadowCastingMode.Off;
          var roll = (c % 2 == 0 ? 1f : -1f) * (16f + 8f * c);
          crystal.localRotation = Quaternion.Euler(0f, 0f, roll) * Quaternion.Euler(
            UnityEngine.Random.Range(-14f, 14f), UnityEngine.Random.value * 360f, 0f);
          var big = c == 1 ? 0.95f : 0.7f;
          crystal.localScale = new Vector3(big * 0.42f, big, big * 0.42f);
          crystal.localPosition = crests[c] + crystal.localRotation * Vector3.up * (big * 0.3f);
          slot.Crystals.Add(renderer);
        }
      }
      // A new wall starts hidden; Stand shows it.
      root.gameObject.SetActive(false);
    }
    return slot;
  }

  /// <summary>
  /// Slot data is written before the Root check so DrawStanding and SinkWalls still work without
  /// visuals. The seed for index 2 is 3.7. LookRotation turns local z along the wall, which matches
  /// WallMesh laying its stations along z.
  /// </summary>
  private void Stand(WallSlot slot, RimeWall wall, int index)
  {
    slot.Centre = wall.Centre;
    slot.Axis = wall.Axis;
    slot.Standing = true;
    slot.Sinking = false;
    slot.Seed = index * 1.7f + 0.3f;
    if (slot.Root == null)
      return;
    slot.Root.gameObject.SetActive(true);
    slot.Root.SetPositionAndRotation(SimSpace.ToWorld(wall.Centre, 0f),
      Quaternion.LookRotation(SimSpace.ToWorld(wall.Axis, 0f), Vector3.up));
  }

  /// <summary>
  /// Clears both flags, so a hidden slot is neither drawn nor sunk.
  /// </summary>
  private static void Hide(WallSlot slot)
  {
    slot.Standing = false;
    slot.Sinking = false;
    if (slot.Root != null)
      slot.Root.gameObject.SetActive(false);
  }
  /// <summary>
  /// grow is an overshoot ease on _wallRise. At rise 0 it is 1 − 2.6 + 1.6 = 0. At rise 0.8 it is
  /// about 1.043, so the slab pokes above rest before settling at 1. The body is lowered by 2.45 ×
  /// (1 − grow).
  /// </summary>
  private void DrawStanding(WallSlot slot, int index, float time, float dt)
  {
    var rise = _wallRise;
    var shrink = rise - 1f;
    var grow = rise >= 1f ? 1f : 1f + 2.6f * (shrink * shrink * shrink) + 1.6f * (shrink * shrink);
    var charge = _wallCharge;
    // Shaking starts once charge passes 0.65 and is full at 1. The jitter is horizontal in world
    // space and turned into Root's local frame because Body's position is relative to Root.
    var shake = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.65f, 1f, charge));
    var rattle = 0.03f * shake;
    var jitter = new Vector3(Mathf.Sin(time * 61f + slot.Seed * 5f), 0f, Mathf.Cos(time * 53f + slot.Seed * 3f))
                 * rattle;
    if (slot.Body != null)
      slot.Body.localPosition = new Vector3(0f, -2.45f * (1f - grow), 0f)
                                + Quaternion.Inverse(slot.Root.rotation) * jitter;
    // Flash is a 0.04 base plus a charge^2.5 term, a pulse whose speed rises with charge, and up
    // to 0.5 while the wall is still rising. With charge 0 and grow 1 it is 0.04.
    var shock = shake * 0.3f * (0.5f + 0.5f * Mathf.Sin(time * (14f + 30f * charge) + slot.Seed));
    var flash = 0.04f + 0.3f * Mathf.Pow(charge, 2.5f) + shock + 0.5f * Mathf.Max(0f, 1f - grow);
    SetFlash(slot, Mathf.Clamp01(flash));
    var half = (float)(Tuning.LichWallLength * SimScalar.Half);
    // Telegraph shadow 2 + index runs end to end, 0.1 in from each end, and is half the wall's
    // thickness wide plus a fixed raw offset. Its alpha follows grow, capped at 1.
    _tele.Shadow(2 + index, BossTelegraphs.Lane(
      slot.Centre - slot.Axis * SimScalar.FromSingle(half - 0.1f),
      slot.Centre + slot.Axis * SimScalar.FromSingle(half - 0.1f),
      (float)(Tuning.LichWallThickness * SimScalar.Half + SimScalar.FromRaw(944892800L))),
      0.32f * Mathf.Min(1f, grow));
    // A per-frame chance of dt × rate gives about rate puffs per second at any frame rate; here
    // the rate is 2 + 10 × charge. The glints below use the same scheme.
    if (_burst != null && UnityEngine.Random.value < dt * (2f + 10f * charge))
    {
      var spot = slot.Centre + slot.Axis * SimScalar.FromSingle(UnityEngine.Random.Range(-half, half));
      Mist(SimSpace.ToWorld(spot, 0.15f), 2, 0.3f, 0.35f);
    }
    if (UnityEngine.Random.value < dt * (1.5f + 8f * charge))
      Glints(SimSpace.ToWorld(slot.Centre + slot.Axis * SimScalar.FromSingle(
        UnityEngine.Random.Range(-half, half)), WallShoulder), 2, 0.3f, 1.4f);
  }

  /// <summary>A dispelled wall sinks into the ground over 0.4 s, shedding a little mist.</summary>
  private void SinkWalls()
  {
    for (var i = 0; i < _wallSlots.Count; i++)
    {
      var slot = _wallSlots[i];
      // Any slot that is not standing has its shadow slot 2 + i cleared each frame, which matches
      // the index DrawStanding writes.
      if (!slot.Standing) _tele?.Shadow(2 + i, default, 0f);
      if (!slot.Sinking)
        continue;
      // done is the fraction of the sink. Squaring it makes the slab speed up as it goes down: at
      // done 0.5 the body is at −0.643, and the flash fades from 0.15 to 0. A slot that finishes,
      // or has no body, is hidden.
      var done = (Time.time - slot.SinkAt) / WallSinkSeconds;
      if (done >= 1f || slot.Body == null)
      { Hide(slot); continue; }
      var shift = done * done;
      slot.Body.localPosition = new Vector3(0f, -2.5725f * shift, 0f);
      SetFlash(slot, 0.15f * (1f - done));
      if (UnityEngine.Random.value < Time.deltaTime * 10f)
      {
        var spot = slot.Centre + slot.Axis * SimScalar.FromSingle(UnityEngine.Random.Range(-2f, 2f));
        Mist(SimSpace.ToWorld(spot, 0.15f), 2, 0.3f, 0.4f);
      }
    }
  }

  /// <summary>Pushes the flash amount to the slab and its crystals.</summary>
  private void SetFlash(WallSlot slot, float flash)
  {
    // One shared block is cleared so that only the flash value is set. The same block then goes to
    // the slab and every crystal. Without a slab the visuals were never built, so nothing is done.
    if (slot.Slab == null)
      return;
    _block.Clear();
    _block.SetFloat(FlashId, flash);
    slot.Slab.SetPropertyBlock(_block);
    foreach (var crystal in slot.Crystals)
      if (crystal != null)
        crystal.SetPropertyBlock(_block);
  }

  /// <summary>Builds, once per variant, a jagged flat-shaded ice wall from nine seeded stations along its
  /// length, capped at both ends, and records where its tallest crests sit.</summary>
  private UnityEngine.Mesh WallMesh(int variant)
  {
    Vector3 P(float np, float ns, float zz) => new Vector3(np, ns, zz);
    // A variant is built once and then served from the cache.
    if (_wallMeshes[variant] != null)
      return _wallMeshes[variant];
    // The fixed seed per variant gives the same shape for a variant on every build.
    var rng = new System.Random(4271 + variant * 977);
    var length = (float)Tuning.LichWallLength;
    float R(float a, float hi) => a + (float)rng.NextDouble() * (hi - a);
    List<Vector3> vertices = null;
    List<Vector3> normals = null;
    List<int> triangles = null;
    // Tri gives each triangle its own three vertices and a face normal, which produces the flat
    // shading. Degenerate triangles are dropped. Winding is flipped where needed so the normal
    // points away from an inner point on the x = 0 plane, with y capped at 0.5 and z kept 0.3
    // inside the ends; end caps therefore face outward along z.
    void Tri(Vector3 a, Vector3 b, Vector3 c)
    {
      var normal = Vector3.Cross(b - a, c - a);
      if (normal.sqrMagnitude < 1e-10f)
        return;
      normal.Normalize();
      var centroid = (a + b + c) / 3f;
      var inside = new Vector3(0f, Mathf.Min(centroid.y, 0.5f), Mathf.Clamp(centroid.z, -length * 0.5f + 0.3f,
        length * 0.5f - 0.3f));
      if (Vector3.Dot(normal, centroid - inside) < 0f)
      { var flip = b; b = c; c = flip; normal = -normal; }
      var start = vertices.Count;
      vertices.Add(a); vertices.Add(b); vertices.Add(c);
      normals.Add(normal); normals.Add(normal); normals.Add(normal);
      triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
    }
    void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
      Tri(a, b, c);
      Tri(a, c, d);
    }
    var half = (float)(Tuning.LichWallThickness * SimScalar.Half);
    var zs = new float[9];
    var riserH = new float[9];
    var outR = new float[9];
    var inR = new float[9];
    var outS = new float[9];
    var inS = new float[9];
    var crestD = new float[9];
    var crestX = new float[9];
    // Eight segments give nine stations, k = 0..8.
    const int stations = 8;
    for (var k = 0; k <= stations; k++)
    {
      // Interior stations get ±0.08 jitter; the ends stay at ±length/2 so the caps line up.
      // Station k is tall when (k + variant) % 3 == 1, so variant 0 has tall stations at k = 1, 4
      // and 7. Face insets scale with thickness through half / 0.3.
      zs[k] = -length * 0.5f + length * k / stations
              + (k > 0 && k < stations ? R(-0.08f, 0.08f) : 0f);
      var end = k == 0 || k == stations;
      var tall = (k + variant) % 3 == 1;
      riserH[k] = end ? R(1.3f, 1.5f) : tall ? R(2.25f, WallPeak) : R(1.65f, 1.9f);
      outR[k] = half - R(0.02f, 0.06f);
      inR[k] = half - R(0.02f, 0.06f);
      outS[k] = R(0.1f, 0.17f) * (half / 0.3f);
      inS[k] = R(0.1f, 0.17f) * (half / 0.3f);
      crestD[k] = riserH[k] + (tall ? R(0.18f, 0.3f) : R(0.06f, 0.14f));
      crestX[k] = R(-0.05f, 0.05f);
    }
    // Tri writes into these lists, so no triangle may be made before they exist.
    vertices = new List<Vector3>();
    normals = new List<Vector3>();
    triangles = new List<int>();
    // Each segment is built from station k to k + 1 on both faces. It climbs from the foot to a
    // shoulder at 0.55 of the riser height, to the inset face top, then to the crest ridge near x
    // = 0.
    for (var k = 0; k < stations; k++)
    {
      var q = k + 1;
      for (var s = -1; s <= 1; s += 2)
      {
        var d = s > 0 ? outR : inR;
        var side = s > 0 ? outS : inS;
        var foot = P(s * half, 0f, zs[k]);
        var footQ = P(s * half, 0f, zs[q]);
        var shoulder = P(s * d[k], riserH[k] * 0.55f, zs[k]);
        var shoulderQ = P(s * d[q], riserH[q] * 0.55f, zs[q]);
        var face = P(s * side[k], riserH[k], zs[k]);
        var faceQ = P(s * side[q], riserH[q], zs[q]);
        var crest = P(crestX[k], crestD[k], zs[k]);
        var crestQ = P(crestX[q], crestD[q], zs[q]);
        Quad(foot, footQ, shoulderQ, shoulder);
        Tri(shoulder, shoulderQ, face);
        Tri(shoulderQ, faceQ, face);
        Quad(face, faceQ, crestQ, crest);
      }
    }
    // Each end is closed by a fan of seven triangles around a mid-height point on the centre line,
    // following the same profile points.
    foreach (var at in new[] { 0, stations })
    {
      var z = zs[at];
      var outfoot = P(half, 0f, z);
      var outshoulder = P(outR[at], riserH[at] * 0.55f, z);
      var outface = P(outS[at], riserH[at], z);
      var outcrest = P(crestX[at], crestD[at], z);
      var infoot = P(-half, 0f, z);
      var inshoulder = P(-inR[at], riserH[at] * 0.55f, z);
      var inface = P(-inS[at], riserH[at], z);
      var ridge = P(0f, riserH[at] * 0.5f, z);
      Tri(ridge, outfoot, outshoulder);
      Tri(ridge, outshoulder, outface);
      Tri(ridge, outface, outcrest);
      Tri(ridge, outcrest, inface);
      Tri(ridge, inface, inshoulder);
      Tri(ridge, inshoulder, infoot);
      Tri(ridge, infoot, outfoot);
    }
    // Every vertex gets plain white.
    var tints = new Color32[vertices.Count];
    for (var i = 0; i < tints.Length; i++)
      tints[i] = new Color32(255, 255, 255, 255);
    var mesh = new UnityEngine.Mesh { name = "RimeWall" + variant };
    mesh.SetVertices(vertices);
    mesh.SetNormals(normals);
    mesh.SetColors(tints);
    mesh.SetTriangles(triangles, 0);
    mesh.RecalculateBounds();
    _wallMeshes[variant] = mesh;
    var crests = _wallCrests[variant];
    crests.Clear();
    // Up to three tall interior stations become crystal spots, set 0.15 down into the crest.
    // Variant 0 gets k = 1, 4 and 7; variant 1 gets 3 and 6; variant 2 gets 2 and 5.
    for (var k = 1; k < stations && crests.Count < 3; k++)
      if ((k + variant) % 3 == 1)
        crests.Add(new Vector3(crestX[k], crestD[k] - 0.15f, zs[k]));
    return mesh;
  }
  /// <summary>
  /// At the MaxFragments cap, the oldest live shard (index 0) is reused; otherwise a spare is
  /// taken, and only when there are none is a new object made. If the reused shard's object was
  /// destroyed, it is dropped and nothing spawns.
  /// </summary>
  private void AddFragment(Vector3 at, Vector3 velocity, float size, float life)
  {
    if (_spikeMesh == null || _iceMaterial == null || _shapes == null)
      return;
    Fragment fragment;
    if (_fragments.Count >= MaxFragments)
    {
      fragment = _fragments[0];
      _fragments.RemoveAt(0);
    }
    else if (_spareFragments.Count > 0)
      fragment = _spareFragments.Pop();
    else
    {
      var go = new GameObject("WallShard");
      go.transform.SetParent(_shapes, false);
      go.AddComponent<MeshFilter>().sharedMesh = _spikeMesh;
      var renderer = go.AddComponent<MeshRenderer>();
      renderer.sharedMaterial = _iceMaterial;
      renderer.shadowCastingMode = ShadowCastingMode.Off;
      fragment = new Fragment { T = go.transform, Renderer = renderer };
    }
    if (fragment.T == null)
      return;
    fragment.T.gameObject.SetActive(true);
    fragment.T.SetPositionAndRotation(at, UnityEngine.Random.rotation);
    fragment.Velocity = velocity;
    fragment.Spin = UnityEngine.Random.insideUnitSphere * UnityEngine.Random.Range(300f, 700f);
    fragment.Born = Time.time;
    fragment.Life = life;
    fragment.Size = size;
    fragment.Landed = false;
    _fragments.Add(fragment);
  }

  /// <summary>
  /// The loop runs backward so RemoveAt does not skip entries. Expired shards are deactivated and
  /// stored as spares, and destroyed ones are simply dropped.
  /// </summary>
  private void DrawFragments(float dt)
  {
    for (var i = _fragments.Count - 1; i >= 0; i--)
    {
      var fragment = _fragments[i];
      var age = Time.time - fragment.Born;
      if (fragment.T == null || age >= fragment.Life)
      {
        if (fragment.T != null)
        {
          fragment.T.gameObject.SetActive(false);
          _spareFragments.Push(fragment);
        }
        _fragments.RemoveAt(i);
        continue;
      }
      // Gravity is 16 units/s², and the floor is y = 0.08. The first touch keeps 45% of horizontal
      // speed and bounces with 20% of the vertical speed. Later touches slide, losing 15%
      // horizontally each time, and spin drops to 15%.
      fragment.Velocity += Vector3.down * 16f * dt;
      var at = fragment.T.position + fragment.Velocity * dt;
      if (at.y < 0.08f)
      {
        at.y = 0.08f;
        fragment.Velocity = fragment.Landed
          ? new Vector3(fragment.Velocity.x * 0.85f, 0f, fragment.Velocity.z * 0.85f)
          : new Vector3(fragment.Velocity.x * 0.45f, Mathf.Abs(fragment.Velocity.y) * 0.2f,
                        fragment.Velocity.z * 0.45f);
        fragment.Landed = true;
      }
      fragment.T.position = at;
      fragment.T.Rotate(fragment.Spin * dt * (fragment.Landed ? 0.15f : 1f), Space.Self);
      // The shard shrinks smoothly to nothing over its last 0.3 s.
      var size = fragment.Size * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((fragment.Life - age) / 0.3f));
      fragment.T.localScale = new Vector3(size * 0.5f, size, size * 0.5f);
    }
  }

  /// <summary>
  /// Meshes made at runtime are not freed with their GameObjects, so the cached wall meshes are
  /// destroyed here; the array entries are not reset.
  /// </summary>
  private void DestroyWalls()
  {
    for (var i = 0; i < _wallMeshes.Length; i++)
      if (_wallMeshes[i] != null)
        Destroy(_wallMeshes[i]);
  }

  // --- IBossPresence ---
  public float Presence { get; private set; }

  public int EnemyId { get; private set; }
  public void Bind(GameLoop loop, int enemyId, EffectLibrary effects,
    System.Action<Vec2, FeedbackRules.ShakeTier, float> onImpact = null,
    System.Action<Vec2, FeedbackRules.ShakeTier> onShake = null)
  {
    _loop = loop;
    _fx = effects;
    _onImpact = onImpact;
    _onShake = onShake;
    EnemyId = enemyId;
    _born = Time.time;
    _block = new MaterialPropertyBlock();
    // The EnemyView on the same object is looked up if not already set, and marked with
    // ExternalFacing.
    if (_enemy == null)
      _enemy = GetComponent<EnemyView>();
    if (_enemy != null)
      _enemy.ExternalFacing = true;

    if (_model != null)
    {
      _baseScale = _model.localScale;
      // Bones are searched among all children, including inactive ones. A rest rotation is saved
      // only for each bone that is found; the wrists get no rest rotation.
      var set = new BoneSet { bones = _model.GetComponentsInChildren<Transform>(true) };
      _spine = FindBone("spine", ref set);
      _chest = FindBone("chest", ref set);
      _head = FindBone("head", ref set);
      _upperL = FindBone("upperarm.l", ref set);
      _upperR = FindBone("upperarm.r", ref set);
      _foreL = FindBone("lowerarm.l", ref set);
      _foreR = FindBone("lowerarm.r", ref set);
      _handL = FindBone("wrist.l", ref set);
      _handR = FindBone("wrist.r", ref set);
      if (_spine != null)
        _spineRest = _spine.localRotation;
      if (_chest != null)
        _chestRest = _chest.localRotation;
      if (_head != null)
        _headRest = _head.localRotation;
      if (_upperL != null)
        _upperLRest = _upperL.localRotation;
      if (_upperR != null)
        _upperRRest = _upperR.localRotation;
      if (_foreL != null)
        _foreLRest = _foreL.localRotation;
      if (_foreR != null)
        _foreRRest = _foreR.localRotation;
    }
    if (_robe != null)
      _robeRest = _robe.localRotation;
    if (_cape != null)
      _capeRest = _cape.localRotation;

    // The first ice renderer's material and the first crystal's mesh are cached here. Slot and
    // AddFragment build nothing while either is missing.
    if (_ice != null && _ice.Length > 0 && _ice[0] != null)
      _iceMaterial = _ice[0].sharedMaterial;
    var exemplar = _crystals != null && _crystals.Length > 0 && _crystals[0] != null
      ? _crystals[0].GetComponent<MeshFilter>() : null;
    _spikeMesh = exemplar != null ? exemplar.sharedMesh : null;
    // Crystals are detached from the model and keep their world pose; _crystalAt gets one entry
    // per crystal.
    if (_crystals != null)
    {
      _crystalAt = new Vector3[_crystals.Length];
      for (var i = 0; i < _crystals.Length; i++)
        if (_crystals[i] != null)
          _crystals[i].transform.SetParent(null, true);
    }
    // Walls, shards and telegraph shapes live under their own unparented root.
    _shapes = new GameObject("LichShapes").transform;
    // The three telegraph sets share one footprint renderer and the shapes root, and differ only
    // by name prefix.
    var tRenderer = effects != null && effects.Telegraph != null ? effects.Telegraph.FootprintRenderer : null;
    _tele = new BossTelegraphs(tRenderer, _shapes, "LichShape");
    _winter = new BossTelegraphs(tRenderer, _shapes, "LichWinter");
    _guide = new BossTelegraphs(tRenderer, _shapes, "LichGuide");
    _frost = new LichFrostView(_shapes, effects);

    // The starting facing comes from the boss in the event world, when there is one.
    if (loop.EventWorld.Boss is { } bs)
      transform.rotation = ViewMotion.Facing(bs.Facing, transform.rotation);
  }

  /// <summary>Records the time of the latest hit.</summary>
  public void Hit() => _hitAt = Time.time;
  /// <summary>
  /// The cancel flag is cleared when a telegraph starts and set when it is cancelled.
  /// </summary>
  public void OnTelegraphStarted() => _cancelSeen = false;
  public void OnTelegraphCancelled() => _cancelSeen = true;

  /// <summary>
  /// Does nothing when the lich is dead or not bound. If the enemy is not found, its position is
  /// taken from the transform. Stage 1 sparkles at the current spot with light mist at the target;
  /// stage 2 puts a heavier burst at the target; other stages show nothing.
  /// </summary>
  public void OnBlinked(int stage, Vec2 at)
  {
    if (_dead || _loop == null)
      return;
    var enemy = _loop.EventWorld.FindEnemy(EnemyId);
    var pos = enemy != null ? enemy.Position : SimSpace.ToSim(transform.position);
    switch (stage)
    {
      case 1:
        Glints(SimSpace.ToWorld(pos, 2f), 60, 1.4f, 4f);
        Mist(SimSpace.ToWorld(at, 0.4f), 12, 0.8f, 0.6f);
        break;
      case 2:
        Mist(SimSpace.ToWorld(at, 1.2f), 34, 1.3f, 2f);
        Glints(SimSpace.ToWorld(at, 2f), 50, 1.4f, 3.5f);
        break;
    }
  }
}
}
