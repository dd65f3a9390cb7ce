/*
 * Spawns short-lived world-space text readouts for cooldowns, durations and passive-rule amounts.
 * Each readout floats up near a point, faces the camera, pops in scale and fades out. Play builds
 * a new object with a text label, a shadow label and a small line-drawn clock icon. PlayDuration
 * instead reuses a pooled object from ChainEffectPool, built by CreateDuration with labels but no
 * clock. Position fixes the start point and alpha, and Draw applies pose and colour each
 * LateUpdate until Seconds elapses, when the object goes back to its pool or is destroyed; the
 * font and materials are static, made lazily and shared by all readouts.
 */
using UnityEngine;
using System.Globalization;

namespace Conflux.Presentation {
  public sealed class CooldownReadout : MonoBehaviour {
    /// <summary>
    /// Height lifts the start above the given point, Rise is the extra climb over the whole life,
    /// TowardCamera is the horizontal offset toward the viewer, and Seconds is the full lifetime.
    /// </summary>
    public const float Height = 0.9f, Rise = 0.5f, TowardCamera = 2.2f, Seconds = 1.3f;
    public static readonly Color Colour = new Color(0.62f, 0.86f, 1f, 1f);
    private const float PopSeconds = 0.12f, FadeSeconds = 0.45f, CharacterSize = 0.065f;
    private const int FontSize = 64;
    private static readonly Color Shadow = new Color(0.03f,0.04f,0.12f,0.9f);
    private static Font _font; private static Material _textMaterial, _shadowMaterial, _lineMaterial;
    /// <summary>
    /// Set only on pooled duration readouts; it decides whether the end of life returns the object
    /// to the pool or destroys it.
    /// </summary>
    private ChainEffectPool _durationPool;
    private TextMesh _text, _shadow; private LineRenderer[] _clock;
    private Vector3 _from; private float _age, _alpha; private Color _colour;
    /// <summary>The shared formatter: one decimal, invariant culture.</summary>
    public static string Text(float seconds) => "-" + seconds.ToString("0.0", CultureInfo.InvariantCulture) + "s cooldown";
    /// <summary>
    /// Zero or negative seconds create nothing and return null; 2.5 becomes "-2.5s cooldown".
    /// </summary>
    public static CooldownReadout Play(Vector3 at, float seconds, float alpha = 1f) => seconds > 0f ? Play(at, Text(seconds), alpha, TowardCamera) : null;
    public static void PlayDuration(Vector3 at, float seconds, float alpha) {
      if (seconds <= 0f) return;
      // Three exact float values map to fixed strings, and any other value is formatted with one
      // decimal, so 1.5 gives "+1.5s duration".
      string text = seconds == 0.2f ? "+0.2s duration" : seconds == 0.3f ? "+0.3s duration" : seconds == 0.4f ? "+0.4s duration" : "+" + seconds.ToString("0.0", CultureInfo.InvariantCulture) + "s duration";
      var readout = ChainEffectPool.At(at).TakeDuration();
      // An offset of 0.25 keeps duration readouts much closer to the point than the 2.2 used for
      // cooldowns.
      readout.Position(at, alpha, 0.25f);
      readout._colour = new Color(1f, 0.78f, 0.43f);
      // The string is only reassigned when it differs, so a pooled label showing the same text is
      // left untouched.
      if (readout._text && readout._text.text != text) readout._text.text = text;
      if (readout._shadow && readout._shadow.text != text) readout._shadow.text = text;
      // Drawing before activation means the first visible frame already has the right pose, scale
      // and colour.
      readout.Draw(); readout.gameObject.SetActive(true);
    }

    /// <summary>
    /// No Build call here, so duration readouts get no clock; both labels start empty and centred,
    /// with the shadow nudged right, down and behind.
    /// </summary>
    internal static CooldownReadout CreateDuration(ChainEffectPool pool) {
      PrepareMaterials();
      var go = new GameObject("Duration readout");
      go.transform.SetParent(pool.transform, false);
      go.layer = pool.gameObject.layer;
      var readout = go.AddComponent<CooldownReadout>();
      readout._durationPool = pool;
      readout._shadow = readout.Label("Shadow", "", _shadowMaterial, new Vector3(0.035f, -0.035f, 0.01f));
      readout._text = readout.Label("Text", "", _textMaterial, Vector3.zero);
      if (readout._shadow) readout._shadow.anchor = TextAnchor.MiddleCenter;
      if (readout._text) readout._text.anchor = TextAnchor.MiddleCenter;
      return readout;
    }

    /// <summary>Readout copy for a passive rule's share; null for any other rule.</summary>
    public static string PassiveText(Conflux.Sim.RuleId rule, float share) {
      // A CloseCall share of 1.5 reads "+1.5 dash charge"; a Quickening share of 0.15 reads
      // "Cooldowns −15%".
      if (rule == Conflux.Sim.RuleId.CloseCall) return "+" + share.ToString("0.##", CultureInfo.InvariantCulture) + " dash charge";
      if (rule == Conflux.Sim.RuleId.Quickening) return "Cooldowns −" + share.ToString("0%", CultureInfo.InvariantCulture);
      return null;
    }

    public static void PlayPassive(in Conflux.Sim.SimEvent e, float alpha) {
      string text = PassiveText((Conflux.Sim.RuleId)e.Other, (float)e.Amount);
      // Skipped when the rule has no copy or the amount is not positive.
      if (text != null && e.Amount > Conflux.Sim.SimScalar.Zero) Play(Conflux.Game.SimSpace.ToWorld(e.Position, 0f), text, alpha, 0.65f);
    }

    /// <summary>
    /// Each call makes a new unpooled object, which LateUpdate destroys when its time is up.
    /// </summary>
    private static CooldownReadout Play(Vector3 at, string text, float alpha, float towardCamera) {
      var go = new GameObject("Cooldown readout");
      var readout = go.AddComponent<CooldownReadout>();
      readout.Position(at, alpha, towardCamera); readout._colour = Colour;
      readout.Build(text); readout.Draw();
      return readout;
    }

    private void Position(Vector3 at, float alpha, float towardCamera) {
      // Toward the current camera's screen-visible side; a failed lookup still lifts away from the body.
      var camera = Camera.main;
      var toward = camera != null ? -camera.transform.forward : Vector3.back;
      // Flattening keeps the offset horizontal; a camera looking straight down leaves a near-zero
      // vector, which falls back to Vector3.back.
      toward.y = 0f;
      toward = toward.sqrMagnitude > 1e-6f ? toward.normalized : Vector3.back;
      // At the origin with camera forward (0,-0.7,0.7), toward becomes (0,0,-1), so _from is
      // (0,0.9,-2.2).
      _from = at + Vector3.up * Height + toward * towardCamera;
      // Age is reset here so a reused pooled readout starts its animation from the beginning.
      _alpha = Mathf.Clamp01(alpha); _age = 0f;
    }

    internal static void Prepare() {
      // Returns as soon as the font is loaded, including when an earlier Play or CreateDuration
      // call loaded it.
      if (_font) return;
      PrepareMaterials();
      if (!_font) return;
      // Sentinel one-time rasterisation of the readout glyph set, neither shown nor retained.
      var sentinel = new GameObject("Cooldown font preparation");
      var ignored = sentinel.AddComponent<CooldownReadout>();
      ignored.enabled = false;
      var label = ignored.Label("Font", "-0123456789.s cooldown %+Cooldowns −dash charge duration", _textMaterial, Vector3.zero);
      label.GetComponent<MeshRenderer>().enabled = false;
      // Destroy is deferred to the end of the frame, so the hidden label exists only for the frame
      // it was made in.
      Object.Destroy(sentinel);
    }

    private static void PrepareMaterials() {
      // Legacy built-in TrueType gives an independent dynamic atlas for world UI material parameters.
      if (_font is null) _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
      // Both materials copy the font's material; queue 3989 draws the shadow just before the text
      // at 3990.
      if (!_textMaterial && _font) {
        var text = new Material(_font.material); text.name = "Cooldown readout"; text.renderQueue = 3990; _textMaterial = text;
        var shadow = new Material(_font.material); shadow.name = "Cooldown readout shadow"; shadow.renderQueue = 3989; _shadowMaterial = shadow;
      }
      if (!_lineMaterial) {
        // If the shader is not found, _lineMaterial stays unset and the lookup is retried on the
        // next call.
        var shader = Shader.Find("Sprites/Default");
        if (shader) { var line = new Material(shader); line.name = "Cooldown readout clock"; line.renderQueue = 3990; _lineMaterial = line; }
      }
    }

    private void Build(string text) {
      PrepareMaterials();
      // TextMesh authors geometry on its owning transform; one exact-size root owner keeps
      // every pose/color property synchronized across the glyph, shadow, and clock meshes.
      _shadow = Label("Shadow", text, _shadowMaterial, new Vector3(0.355f, -0.035f, 0.01f));
      _text = Label("Text", text, _textMaterial, new Vector3(0.32f, 0f, 0f));
      // The root is still at identity pose and scale here, so the renderer's world width equals
      // its local width; without a label the half-width falls back to 0.8.
      float halfWidth = _text ? _text.GetComponent<MeshRenderer>().bounds.size.x * 0.5f : 0.8f;
      var centred = Vector3.left * halfWidth;
      if (_text) _text.transform.localPosition += centred;
      if (_shadow) _shadow.transform.localPosition += centred;
      // With a text width of 1.6 the labels shift left by 0.8, so the text starts at -0.48 and the
      // clock sits at -1.12.
      _clock = Clock(new Vector3(-0.32f, 0f, 0f) + centred, 0.24f);
    }

    private TextMesh Label(string name, string text, Material material, Vector3 at) {
      // Returns null without a font, and every caller checks the label before using it.
      if (_font == null) return null;
      var go = new GameObject(name); go.transform.SetParent(transform, false); go.layer = gameObject.layer; go.transform.localPosition = at;
      var label = go.AddComponent<TextMesh>(); label.font = _font; label.text = text; label.fontSize = FontSize; label.characterSize = CharacterSize;
      label.fontStyle = FontStyle.Bold; label.anchor = TextAnchor.MiddleLeft; label.alignment = TextAlignment.Left;
      var renderer = go.GetComponent<MeshRenderer>();
      renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
      return label;
    }

    private LineRenderer[] Clock(Vector3 centre, float radius) {
      var circle = Line("Ring", CharacterSize); circle.positionCount = 21;
      for (int i = 0; i <= 20; i++) {
        // The 21 points run from 70° to 360°, leaving a 70° gap at the upper right where the
        // arrowhead sits.
        float angle = (70f + 290f * i / 20f) * Mathf.Deg2Rad;
        circle.SetPosition(i, centre + new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * radius);
      }
      float headAngle = 70f * Mathf.Deg2Rad;
      Vector3 tip = centre + new Vector3(Mathf.Cos(headAngle), Mathf.Sin(headAngle), 0f) * radius;
      var arrow = Line("Arrow", CharacterSize); arrow.positionCount = 3;
      // Two strokes leave the tip, one left and one down, forming the head at the ring's 70° end.
      arrow.SetPosition(0, tip + new Vector3(-0.16f, 0.03f, 0)); arrow.SetPosition(1, tip); arrow.SetPosition(2, tip + new Vector3(0, -0.16f, 0));
      var hands = Line("Hands", 0.06f); hands.positionCount = 3;
      hands.SetPosition(0, centre + new Vector3(0, radius * 0.62f, 0)); hands.SetPosition(1, centre);
      hands.SetPosition(2, centre + new Vector3(radius * 0.48f, 0, 0));
      return new[] { circle, arrow, hands };
    }

    private LineRenderer Line(string name, float width) {
      var go = new GameObject(name); go.transform.SetParent(transform, false);
      // Local-space points make the clock follow the root's pose and scale set in Draw.
      var line = go.AddComponent<LineRenderer>(); line.useWorldSpace = false; line.widthMultiplier = width;
      line.numCapVertices = 2; line.numCornerVertices = 2; line.alignment = LineAlignment.TransformZ;
      line.sharedMaterial = _lineMaterial; line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false;
      return line;
    }

    private void LateUpdate() {
      _age += Time.deltaTime;
      if (_age >= Seconds) {
        if (_durationPool) _durationPool.Return(this); else Object.Destroy(gameObject);
        return;
      }
      Draw();
    }
    private void Draw() {
      // This is an ease-out: at half life u is 0.5, eased is 0.75 and the readout has risen 0.375.
      float u = _age / Seconds, eased = 1f - (1f - u) * (1f - u);
      transform.position = _from + Vector3.up * (Rise * eased);
      var camera = Camera.main;
      // Without a main camera a fixed downward tilt of 55° is used.
      transform.rotation = camera != null ? camera.transform.rotation : Quaternion.Euler(55f, 0f, 0f);
      // Scale grows from 0.6 to 1.08 over the first 0.12s (0.84 at 0.06s), then settles to 1 over
      // the next 0.1s.
      float scale = _age < PopSeconds ? Mathf.Lerp(0.6f, 1.08f, _age / PopSeconds) : Mathf.Lerp(1.08f, 1f, Mathf.Clamp01((_age - PopSeconds) / 0.1f));
      transform.localScale = Vector3.one * scale;
      // Fading only starts in the last 0.45s; at age 1.0 the factor is 0.3/0.45, about 0.67.
      float alpha = _alpha * Mathf.Clamp01((Seconds - _age) / FadeSeconds);
      var colour = _colour; colour.a *= alpha;
      // Object colours only: the face atlas remains invariant and the shadow copy has its own material.
      var shadow = Shadow; shadow.a *= alpha;
      if (_text) _text.color = colour;
      if (_shadow) _shadow.color = shadow;
      if (_clock != null) foreach (var line in _clock) if (line) line.startColor = line.endColor = colour;
    }

  }
}
