using System;
using UnityEngine;
namespace Conflux.Presentation
{
  /// <summary>
  /// A drawn bolt of lightning: a jagged still whose points can be moved together at sim rate and
  /// smoothed between (<see cref="Follow"/>), over main-menu's Unlit additive materials. One source
  /// of truth used by the navigate arc and the spell bolts.
  /// </summary>
  public sealed class BoltLines
  {
    /// <summary>Flat width that eases to a point over the last quarter of the bolt.</summary>
    static readonly AnimationCurve TipWidth =
      AnimationCurve.EaseInOut(0.76f, 1f, 1f, 0f);

    /// <summary>
    /// The channelled leader draws from its EMITTER and eases to the target, so its tip —
    /// the half being drawn — is tapered rather than flat: <see cref="TipWidth"/>'s
    /// 0.76→1 ramp reads as a stick instead of a leader, and rendered bolts never get that
    /// thick. Dense early keys carry the eased head; the ease is gone by ~23% of the
    /// reach, where the bolt levels out. End key zeroed; plateau rest unchanged.
    /// </summary>
    static readonly AnimationCurve TaperedWidth = new AnimationCurve(
      new Keyframe(0f, 0f),
      new Keyframe(0.07f, 0.09f), new Keyframe(0.14f, 0.36f), new Keyframe(0.23f, 1f),
      new Keyframe(0.76f, 1f),
      new Keyframe(1f, 0f));

    readonly LineRenderer _core, _halo;
    /// <summary>
    /// One per fork, allocated up front with the bolt so a cast never allocates renderers.
    /// </summary>
    readonly LineRenderer[] _forks;
    // Reused point buffers — a bolt is drawn ~25 frames a second, so these live for the bolt's
    // whole life instead of being allocated on every draw.
    readonly Vector3[] _points;
    /// <summary>
    /// Each point's offset from the straight line between the endpoints, measured once after a jag;
    /// Follow adds these to the new straight line so the outline keeps its shape.
    /// </summary>
    Vector3[] _offsets;
    /// <summary>
    /// Cleared by every Jag and by ResetForReuse, because a fresh jag changes the offsets; Follow
    /// re-measures them before its next move.
    /// </summary>
    bool _offsetsValid;
    readonly Vector3[][] _forkPoints;
    /// <summary>
    /// Index into _points where each fork is rooted; Follow moves a fork only when its anchor point
    /// moves, so a stale anchor would leave the fork behind.
    /// </summary>
    readonly int[] _forkAnchors;
    Vector3 _from, _to;
    readonly int _count;
    readonly int _forkCount;
    /// <summary>
    /// True only when the last Jag asked for a fork length above zero; ShowForks and
    /// FaceForksInward both do nothing with forks while it is false.
    /// </summary>
    bool _forked;
    /// <summary>Created on the first fade-out — the block is then reused, not re-allocated.</summary>
    MaterialPropertyBlock _opacityBlock;
    /// <summary>Last applied fade fraction, so setting the same value again is free.</summary>
    float _opacity = -1f;
    /// <summary>
    /// The true colour the bolt was last shown in.
    ///
    /// The renderers are shared Unlit materials; the fade draws through a PropertyBlock
    /// override (<see cref="SetOpacity"/>). So <see cref="Clip"/> reads the true colour
    /// from here rather than from the renderer's sharedMaterial.
    /// </summary>
    Color _shown, _shownHalo, _shownFork;
    MaterialPropertyBlock _heat;
    bool _heated;
    /// <summary>
    /// Sized to the longer of the core and fork point counts, so the same buffer serves the core
    /// and then each fork in turn.
    /// </summary>
    Vector3[] _clip;
    /// <summary>Reused gradient state: every draw sets all keys, so nothing carries over — no per-repaint allocation.</summary>
    readonly Gradient _gradient = new Gradient();
    readonly GradientColorKey[] _colourKeys = new GradientColorKey[2];
    readonly GradientAlphaKey[] _alphaKeys = new GradientAlphaKey[2];
    readonly GradientColorKey[] _splitKeys = new GradientColorKey[2];
    /// <summary>
    /// Its length must match the RadialKeys constant, because Radial writes exactly RadialKeys
    /// alpha keys.
    /// </summary>
    readonly GradientAlphaKey[] _radialKeys = new GradientAlphaKey[RadialKeys];

    /// <summary>
    /// Per-caster fork scaling: width and alpha of the forks relative to the centre bolt.
    /// Defaults are the lightning profile exactly, so a renderer that never calls
    /// <see cref="SetForkStyle"/> is unchanged.
    /// </summary>
    float _forkWidth = 0.55f;
    float _forkAlpha = 0.8f;
    public void SetForkStyle(float width, float alpha) { _forkWidth = width; _forkAlpha = alpha; }
    /// <summary>Number of alpha keys sampled along the bolt for the radial fade.</summary>
    public const int RadialKeys = 8;
    // Cumulative lengths along the drawn points; grows once per new high water and is reused.
    float[] _lengths;
    /// <summary>
    /// A non-null block overrides the shared material's properties on the core and fork renderers;
    /// null restores each renderer's own material.
    /// </summary>
    void ApplyHeat(MaterialPropertyBlock block)
    {
      // The halo is left out here, so heat never changes the halo's material.
      _core.SetPropertyBlock(block);
      foreach (LineRenderer fork in _forks) fork.SetPropertyBlock(block);
      // The swap above drops any fade, so the last fade is painted again on top.
      if (_opacity >= 0f) { float opacity = _opacity; _opacity = -1f; SetOpacity(opacity); }
    }

    /// <summary>
    /// Streams and points back to their construction state, kept off the renderers.
    /// A pooled leader is wound back when it is put away, so <i>retiring</i> it is enough:
    /// a worn-out pair would otherwise rebuild the LineRenderers on every reuse. The
    /// renderers are disabled and the array content is scrubbed.
    /// </summary>
    internal void ResetForReuse()
    {
      // Zeroing the points and then drawing them leaves the renderers holding a collapsed line, so
      // a reused bolt cannot flash its old shape before its next Jag.
      System.Array.Clear(_points, 0, _points.Length);
      _offsetsValid = false;
      System.Array.Clear(_forkAnchors, 0, _forkAnchors.Length);
      _from = _to = default;
      _forked = false;
      // Called with the full count, so positionCount goes back to its built size even if a Clip
      // had shortened it.
      Draw(_core, _points, _count);
      if (_halo != null) Draw(_halo, _points, _count);
      for (int a = 0; a < _forks.Length; a++)
      {
        System.Array.Clear(_forkPoints[a], 0, _forkPoints[a].Length);
        Draw(_forks[a], _forkPoints[a], _forkCount);
      }
      // ClearHeat runs before Hide so a pooled bolt goes back onto its shared materials.
      ClearHeat();
      Hide();
    }

    static readonly int IntensityId = Shader.PropertyToID("_Intensity");
    static readonly int CoreId = Shader.PropertyToID("_Core");

    public BoltLines(Transform parent, Material core, Material halo, int points = 17, int forks = 2, int forkPoints = 9)
    {
      // The fraction i / (count - 1) in Jag and Follow divides by zero with a single point, so
      // points should be at least 2; the same holds for forkPoints in FaceForksInward.
      _count = points;
      _forkCount = forkPoints;
      _points = new Vector3[points];
      _forkAnchors = new int[forks];
      _core = Lightning.Line(parent, "Bolt", core, points);
      if (halo != null) _halo = Lightning.Line(parent, "Halo", halo, points);
      _forks = new LineRenderer[forks];
      _forkPoints = new Vector3[forks][];
      for (int f = 0; f < forks; f++)
      {
        _forks[f] = Lightning.Line(parent, "Fork", core, forkPoints);
        _forkPoints[f] = new Vector3[forkPoints];
      }
    }

    /// <summary>
    /// Fades the bolt by scaling its alpha only — width left alone, points
    /// untouched, so a caller can re-push the same arrays every frame with no
    /// bob and no width drift. Fades by tinting the material's "_Color" through
    /// a PropertyBlock, the renderer's own <c>sharedMaterial</c> untouched throughout.
    /// </summary>
    public void SetOpacity(float alpha)
    {
      alpha = Mathf.Clamp01(alpha);
      // An exact float compare on purpose: the field starts at -1, which no clamped alpha can
      // equal, so the first call always paints.
      if (_opacity == alpha) return;
      _opacity = alpha;
      if (_opacityBlock == null) _opacityBlock = new MaterialPropertyBlock();
      Paint(_core);
      Paint(_halo);
      foreach (LineRenderer fork in _forks) Paint(fork);

      void Paint(LineRenderer line)
      {
        if (line == null) return;
        // Reading the renderer's current block first keeps any other override it holds; only
        // _Color is replaced.
        line.GetPropertyBlock(_opacityBlock);
        // The base colour comes from the shared material, not from the last faded value, so
        // repeated fades never compound: alpha 0.5 then 0.5 again stays at half, not a quarter.
        Color colour = line.sharedMaterial != null && line.sharedMaterial.HasProperty("_Color")
          ? line.sharedMaterial.GetColor("_Color")
          : Color.white;
        colour.a *= alpha;
        _opacityBlock.SetColor("_Color", colour);
        line.SetPropertyBlock(_opacityBlock);
      }
    }

    /// <summary>Swap in the tapered width curve (<see cref="Jag"/>'s channelled bolts) or back to the flat tip.</summary>
    public void Taper(bool atStart = false)
    {
      var curve = atStart ? TaperedWidth : TipWidth;
      _core.widthCurve = curve;
      if (_halo != null) _halo.widthCurve = curve;
    }

    /// <summary>The first and last drawn points of the bolt.</summary>
    public Vector3 From => _points[0];
    /// <summary>
    /// Reads the built point count, not the count a Clip last drew.
    /// </summary>
    public Vector3 To => _points[_count - 1];

    public void Jag(Vector3 from, Vector3 to, float amplitude, float forkLength, bool fan = false, float bend = 0f, Vector3 forkInward = default)
    {
      Lightning.Jag(_points, _count, from, to, amplitude, bend);
      _from = from; _to = to;
      // The next Follow re-measures the offsets from these new points rather than from the old
      // shape.
      _offsetsValid = false;
      Draw(_core, _points, _count);
      if (_halo != null) Draw(_halo, _points, _count);
      // A forkLength of zero or less turns every fork off for this bolt until the next Jag.
      _forked = forkLength > 0f;
      for (int f = 0; f < _forks.Length; f++)
      {
        if (!_forked) { _forks[f].enabled = false; continue; }
        if (fan)
        {
          // Diverging splits from anchors along the bolt, splayed across the bolt direction
          // alternately to either side and leaning forward, so the point reads as one trunk
          // parting into a spray rather than a single jagged fork.
          int anchor = Mathf.RoundToInt((_count - 1) * (f < 2 ? 0.55f : 0.3f));
          _forkAnchors[f] = anchor;
          Vector3 axis = (to - from).normalized;
          Vector3 across = Vector3.Cross(axis, Vector3.up).normalized;
          // Used when the bolt runs straight up or down, because the cross product with up is then
          // zero.
          if (across.sqrMagnitude < 1e-6f) across = Vector3.right;
          // Even-numbered forks go to one side and odd-numbered forks to the other; forks after
          // the first two reach 72% as far.
          float spread = forkLength * (f < 2 ? 1f : 0.72f) * (f % 2 == 0 ? -1f : 1f);
          Vector3 join = _points[anchor] + across * spread + axis * (forkLength * 0.35f);
          Lightning.Jag(_forkPoints[f], _forkCount, _points[anchor], join, amplitude * 0.25f, 0f);
        }
        else 
        { 
          // The random 0.6 to 1.1 scale on the length means repeat casts never fork identically.
          _forkAnchors[f] = Lightning.Fork(_points, _count, _forkPoints[f], _forkCount, forkLength * UnityEngine.Random.Range(0.6f, 1.1f), amplitude * 0.7f, forkInward);
        }
        
        Draw(_forks[f], _forkPoints[f], _forkCount);
      }
    }

    /// <summary>
    /// Re-anchors an already-drawn bolt, shifting every point — centre, detour, and each
    /// point's own wander — by the change in the endpoints, so the outline travels as a
    /// whole rather than its points re-rolling onto new positions (which reads as a flicker,
    /// and as a halo crawling round the bolt). The live leader calls this at sim rate.
    /// A no-op while the endpoints are unchanged (a bolt held still between sim ticks).
    /// </summary>
    public void Follow(Vector3 from, Vector3 to, Vector3 forkInward = default)
    {
      // While the end is still, the jag is exactly where it was — do not re-walk it for nothing.
      if (from == _from && to == _to) { FaceForksInward(forkInward); return; }

      // The wander is a function of each point's fraction and shared noise offset, not of the
      // endpoints — measured once per draw, it survives every point's end-to-end re-walk.
      if (!_offsetsValid)
      {
        if (_offsets == null) _offsets = new Vector3[_count];
        for (int i = 0; i < _count; i++)
          _offsets[i] = _points[i] - Vector3.Lerp(_from, _to, i / (float)(_count - 1));
        _offsetsValid = true;
      }

      _from = from;
      _to = to;
      for (int i = 0; i < _count; i++)
      {
        Vector3 point = Vector3.Lerp(from, to, i / (float)(_count - 1)) + _offsets[i];

        // A forked point's split travels with it — same offset, so it folds home too.
        for (int f = 0; f < _forks.Length; f++)
        {
          if (_forkAnchors[f] != i) continue;
          // The shift is taken before _points[i] is overwritten, so the fork moves by exactly as
          // far as its anchor.
          Vector3 delta = point - _points[i];
          for (int j = 0; j < _forkCount; j++) _forkPoints[f][j] += delta;
          Draw(_forks[f], _forkPoints[f], _forkCount);
        }
        _points[i] = point;
      }
      Draw(_core, _points, _count);
      if (_halo != null) Draw(_halo, _points, _count);
      FaceForksInward(forkInward);
    }

    /// <summary>
    /// Turns any fork that opens <i>outward</i> — away from its caster — to point back along
    /// the path instead. Runs after every follow, so the check reads the forks' own
    /// positions and there is no mirrored side table to drift.
    /// </summary>
    void FaceForksInward(Vector3 inward)
    {
      if (!_forked || inward.sqrMagnitude < 1e-6f) return;
      Vector3 dir = inward.normalized;
      for (int f = 0; f < _forks.Length; f++)
      {
        Vector3[] fork = _forkPoints[f];
        Vector3 root = fork[0];
        // A fork whose tip already has a non-negative component along the inward direction is left
        // alone.
        if (Vector3.Dot(fork[_forkCount - 1] - root, dir) >= 0f) continue;

        // Fold, not re-roll: mirroring through the fork's root keeps it the same split
        // swinging around an unchanged origin, where a fresh jag would shear from mid-air.
        for (int i = 1; i < _forkCount; i++)
        {
          Vector3 offset = fork[i] - root;
          // Mirrors each offset across the plane normal to the inward direction; fork[0] is
          // skipped so the root stays on its anchor.
          fork[i] -= 2f * Vector3.Dot(offset, dir) * dir;
        }
        Draw(_forks[f], fork, _forkCount);
      }
    }

    /// <summary>Shows the bolt in one flat colour: core width and colour, halo at 2.6× width tinted by the colour's alpha, and the forks.</summary>
    public void Show(float width, Color colour, bool forks = true)
    {
      _core.enabled = true;
      _core.widthMultiplier = width;
      Flat(_core, colour); // exactly the colour the caller asked for
      // Both the fade and the clip need the alpha of this colour before any fading, so it is
      // stored here.
      _shown = colour; // the true colour — Clip builds its fade from this
      if (_halo != null)
      {
        _halo.enabled = true;
        // The halo width is 2.6 times the core width in every Show overload; keep these in step.
        _halo.widthMultiplier = width * 2.6f;
        var halo = Lightning.Halo;
        halo.a *= colour.a;
        Flat(_halo, halo);
        _shownHalo = halo;
      }
      ShowForks(width, colour, forks);
    }

    /// <summary>Show a bolt with gradients: <paramref name="core"/> is drawn along the bolt, <paramref name="halo"/> along the outer halo. The halo may be null for the flat halo tone.</summary>
    public void Show(float width, Gradient core, Gradient halo, Color fork, bool forks = true)
    {
      _core.enabled = true;
      _core.widthMultiplier = width;
      _core.colorGradient = core;
      if (_halo != null)
      {
        _halo.enabled = true;
        _halo.widthMultiplier = width * 2.6f;
        if (halo != null) _halo.colorGradient = halo;
        else Flat(_halo, Lightning.Halo);
      }
      ShowForks(width, fork, forks);
    }

    /// <summary>Show a bolt cast with a per-bolt colour: <paramref name="colour"/> until <paramref name="splitFraction"/> along the bolt, <paramref name="afterColour"/> beyond. The hinge is a gradient colour key, so the colours never blend along the path.</summary>
    public void Show(float width, Color colour, Color afterColour, float splitFraction, bool forks = true)
    {
      // Nothing to split — or the hinge reaches the very end, leaving the 'after' colour not one drawn pixel.
      float split = Mathf.Clamp01(splitFraction);
      // When the two colours match, the hinge would draw nothing visible, so the one-colour path
      // is used.
      if (split >= 1f || colour == afterColour) { Show(width, colour, forks); return; }

      _core.enabled = true;
      _core.widthMultiplier = width;
      // With the cap, the second key lands at most at 0.999, which keeps both keys inside the
      // gradient's 0 to 1 range.
      split = Mathf.Min(split, 0.998f); // the hinge stays distinct even so close to the end

      // Reused key arrays and gradient, so no allocation per Show.
      _splitKeys[0] = new GradientColorKey(colour, split);
      _splitKeys[1] = new GradientColorKey(afterColour, split + 0.001f);
      _alphaKeys[0] = new GradientAlphaKey(colour.a, split);
      _alphaKeys[1] = new GradientAlphaKey(afterColour.a, split + 0.001f);
      _gradient.SetKeys(_splitKeys, _alphaKeys);
      _core.colorGradient = _gradient;
      
      if (_halo != null)
      {
        _halo.enabled = true;
        _halo.widthMultiplier = width * 2.6f;
        var halo = Lightning.Halo;
        // The halo takes the stronger of the two alphas, so a faint half never dims the halo under
        // the bright half.
        halo.a *= Mathf.Max(colour.a, afterColour.a);
        Flat(_halo, halo);
      }
      ShowForks(width, colour, forks);
    }

    // Shared by the Show flavours: fork width and alpha scaled against the centre.
    void ShowForks(float width, Color colour, bool forks)
    {
      var fork = colour;
      // With the default 0.8, a fork of a colour with alpha 1 starts at alpha 0.8.
      fork.a *= _forkAlpha;
      _shownFork = fork;
      foreach (LineRenderer line in _forks)
      {
        // A fork needs both the caller's request and a forked jag to show.
        line.enabled = forks && _forked;
        if (!line.enabled) continue;
        line.widthMultiplier = width * _forkWidth;
        // Fades from its anchor to nothing at its tip.
        _colourKeys[0] = new GradientColorKey(fork, 0f);
        _colourKeys[1] = new GradientColorKey(fork, 1f);
        _alphaKeys[0] = new GradientAlphaKey(fork.a, 0f);
        _alphaKeys[1] = new GradientAlphaKey(0f, 1f);
        _gradient.SetKeys(_colourKeys, _alphaKeys);
        line.colorGradient = _gradient;
      }
    }

    /// <summary>
    /// Colours a line one flat tone by setting its gradient <i>keys</i>, so a flat tone is a
    /// one-colour gradient.
    /// </summary>
    void Flat(LineRenderer line, Color colour)
    {
      _colourKeys[0] = new GradientColorKey(colour, 0f);
      _colourKeys[1] = new GradientColorKey(colour, 1f);
      _alphaKeys[0] = new GradientAlphaKey(colour.a, 0f);
      _alphaKeys[1] = new GradientAlphaKey(colour.a, 1f);
      _gradient.SetKeys(_colourKeys, _alphaKeys);
      line.colorGradient = _gradient;
    }

    /// <summary>
    /// Pushes the arc's colour effect into the core and fork renderers:
    /// <paramref name="intensity"/> is how strong the effect is, <paramref name="core"/> the
    /// share of that which is the bolt's own heat. A PropertyBlock override, so the
    /// renderers' sharedMaterial stays untouched.
    /// </summary>
    public void SetHeat(float intensity, float core)
    {
      _heat ??= new MaterialPropertyBlock();
      _heat.SetFloat(IntensityId, intensity);
      _heat.SetFloat(CoreId, core);
      _heated = true;
      ApplyHeat(_heat);
    }

    /// <summary>
    /// Lifts the colour effect, returning the bolt to the shared materials. Touches nothing
    /// for a bolt that never had one, so callers can lift unconditionally.
    /// </summary>
    public void ClearHeat()
    {
      if (!_heated) return;
      _heated = false;
      ApplyHeat(null);
    }

    /// <summary>
    /// Draws the bolt trimmed to a sphere: the arc dies at the orb rather than piercing it
    /// to a target beyond. Points and forks share the verdict, so a fork beyond the orb
    /// goes too. Uses the reused <see cref="_clip"/> buffer.
    /// </summary>
    public void Clip(Vector3 centre, float radius, float fadeRadius)
    {
      // Allocated on the first clip and then kept, since the counts never change after
      // construction.
      _clip ??= new Vector3[Mathf.Max(_count, _forkCount)];
      int count = Lightning.Within(_points, _count, centre, radius, _clip);
      // A single surviving point cannot form a line, so the whole bolt is hidden.
      if (count < 2) { Hide(); return; }

      Draw(_core, _clip, count);
      if (_halo != null) Draw(_halo, _clip, count);

      // Fades about the centre: every point ramps down with its horizontal distance so
      // neither the core nor the halo ends in a visible end-circle.
      bool fade = fadeRadius > 0f;
      if (fade)
      {
        Radial(_core, _clip, count, centre, fadeRadius, _shown, taper: false);
        if (_halo != null) Radial(_halo, _clip, count, centre, fadeRadius, _shownHalo, taper: false);
      }

      for (int f = 0; f < _forks.Length; f++)
      {
        if (!_forks[f].enabled) continue;
        // This writes over _clip, so the core must be fully drawn and faded before the forks are
        // handled.
        int forkCount = Lightning.Within(_forkPoints[f], _forkCount, centre, radius, _clip);
        if (forkCount < 2) { _forks[f].enabled = false; continue; }

        Draw(_forks[f], _clip, forkCount);

        // Each fork also tapers its alpha towards its tip.
        if (fade)
        {
          Radial(_forks[f], _clip, forkCount, centre, fadeRadius, _shownFork, taper: true);
        }
      }
    }

    /// <summary>Builds an alpha gradient sampled at even steps along the line's own length, fading with horizontal distance from the centre.</summary>
    void Radial(LineRenderer line, Vector3[] points, int count, Vector3 centre, float radius, Color colour, bool taper)
    {
      // Grows to the longest buffer seen; only the first count entries are valid for each call.
      if (_lengths == null || _lengths.Length < points.Length) _lengths = new float[points.Length];
      _lengths[0] = 0f;
      for (int i = 1; i < count; i++) _lengths[i] = _lengths[i - 1] + Vector3.Distance(points[i - 1], points[i]);
      float total = _lengths[count - 1];

      int segment = 1;
      for (int a = 0; a < RadialKeys; a++)
      {
        float mark = a / (float)(RadialKeys - 1);
        float along = total * mark;
        while (segment < count - 1 && _lengths[segment] < along) segment++;

        float span = _lengths[segment] - _lengths[segment - 1];
        Vector3 at = span > 1e-6f ? Vector3.Lerp(points[segment - 1], points[segment], (along - _lengths[segment - 1]) / span) : points[segment];
        // Only x and z count, so the fade is a vertical cylinder about the centre and height plays
        // no part.
        float dx = at.x - centre.x, dz = at.z - centre.z;
        float alpha = colour.a * Lightning.RadialFade(Mathf.Sqrt(dx * dx + dz * dz) / radius);
        // With the taper on, the alpha falls evenly to zero at the tip: at mark 0.5 it is halved.
        if (taper) alpha *= 1f - mark;
        _radialKeys[a] = new GradientAlphaKey(alpha, mark);
      }

      _colourKeys[0] = new GradientColorKey(colour, 0f);
      _colourKeys[1] = new GradientColorKey(colour, 1f);
      _gradient.SetKeys(_colourKeys, _radialKeys);
      line.colorGradient = _gradient;
    }

    /// <summary>
    /// Pushes the first <paramref name="count"/> points to the renderer without allocating:
    /// the whole array in one call when it is exactly that long, point by point otherwise.
    /// </summary>
    static void Draw(LineRenderer line, Vector3[] points, int count)
    {
      if (line.positionCount != count) line.positionCount = count;
      // SetPositions takes the whole array, so it is used only when the array length matches the
      // count.
      if (count == points.Length) { line.SetPositions(points); return; }
      for (int i = 0; i < count; i++) line.SetPosition(i, points[i]);
    }
    public void Hide()
    { _core.enabled = false; if (_halo != null) _halo.enabled = false; foreach (LineRenderer line in _forks) line.enabled = false; }
  }
}
