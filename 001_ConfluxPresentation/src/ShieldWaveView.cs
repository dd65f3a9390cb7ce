/*
 * Draws an enemy's shield wave in two parts: one component sweeps a ribbon of columns along a
 * fixed arc from the cast origin to the impact point as simulation ticks pass, and the other
 * builds the ground warning footprint for the enemy's wind-up. Callers invoke each Show per frame
 * with current simulation state, and both components keep their arrays between calls. The wave
 * view recomputes its arc offsets only when the normalized travel direction changes. The warning
 * view hands one polygon shape to a lazily created telegraph drawer, which Finish later empties.
 */
using System.Collections.Generic;
using Conflux.Game;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.Presentation;

/// <summary>Columns along the wave's arc that roll from the cast origin to the impact point.</summary>
public sealed class ShieldWaveView : MonoBehaviour
{
    const int Columns = 33;

    const float TrailLength = 1.2f;
    const float CrestDepth = 0.24f;
    const float OpacityGain = 1.6f;
    EffectRibbon _ribbon;
    Element _element = Element.Storm;
    /// <summary>
    /// Arc offsets relative to the wave's centre, one per column, cached for the direction held in
    /// _direction and reused until that direction changes.
    /// </summary>
    readonly Vector3[] _arc = new Vector3[Columns];

    Vec2 _direction;
    public void Show(EnemyDeliveryState wave, float tick)
    {
        // The ribbon is made on first use, parented to this transform and sized by Columns.
        if (_ribbon == null) _ribbon = EffectRibbon.Create(transform, "Elemental shield wave", 13, Columns);
        if (_element != wave.Element)
        {
            _element = wave.Element;
            // Blending is switched only when the element changes, so steady frames make no ribbon
            // state call; elementless waves draw non-additive.
            _ribbon.SetAdditive(_element != Element.None);
        }
        Vec2 direction = (wave.Point - wave.Origin).Normalized();
        if (direction != _direction)
        {
            _direction = direction;
            for (var i = 0; i < Columns; i++)
                _arc[i] = SimSpace.ToWorld(ShieldWaveSystem.ArcPoint(Vec2.Zero, direction, i), 0f);
        }
        Vector3 start = SimSpace.ToWorld(wave.Origin, 0.12f);
        Vector3 end = SimSpace.ToWorld(wave.Point, 0.12f);
        Vector3 forward = SimSpace.ToWorld(direction, 0f);
        float flight = Mathf.Max(0f, tick - wave.ReleaseTick);
        // Progress runs from 0 at ReleaseTick to 1 at ArrivalTick, with the span floored at one
        // tick so equal ticks cannot divide by zero; release 100, arrival 120 and tick 110 give
        // flight 10 and progress 0.5, and ticks before release give 0.
        float progress = Mathf.Clamp01(flight / Mathf.Max(1, wave.ArrivalTick - wave.ReleaseTick));
        Vector3 centre = Vector3.Lerp(start, end, progress);
        // The trail grows with the distance already covered and caps at TrailLength, so the wave
        // has no tail as it leaves the origin.
        float trail = Mathf.Min(TrailLength, Vector3.Distance(start, centre));
        // Opacity holds at OpacityGain until the last eighth of the flight, then falls linearly to
        // zero at arrival; at progress 0.95 it is 1.6 × 0.4 = 0.64.
        var opacity = OpacityGain * Mathf.Min(1f, (1f - progress) * 8f);
        Color material = ElementPalette.For(wave.Element), white = Color.Lerp(material, Color.white, 0.3f);
        // Elementless waves get fixed colours with channels above one instead of a palette entry.
        if (wave.Element == Element.None) { material = new Color(1.35f, 0.11f, 0.018f); white = new Color(1.7f, 0.43f, 0.06f); }
        // Each column is drawn at the travelling centre plus its arc offset, with its position
        // from 0 to 1 along the arc and the elapsed flight in seconds.
        for (var i = 0; i < Columns; i++)
            UltimateFacetLooks.DrawWaveColumn(_ribbon, i, i / (float)(Columns - 1), centre + _arc[i], forward, trail,
                trail * CrestDepth, flight * (float)Tuning.TickSeconds, opacity, material, white);
        _ribbon.Draw();
    }
}

/// <summary>The ground warning for the forward arc, shown during wind-up.</summary>
public sealed class ShieldWaveWarningView : MonoBehaviour
{
    /// <summary>
    /// One corner before the arc, 33 points across the far edge and one corner after it.
    /// </summary>
    const int BoundaryCount = 35;

    BossTelegraphs _look;
    readonly Vector3[] _boundary = new Vector3[BoundaryCount];
    readonly Vector4[] _polygon = new Vector4[64];
    readonly List<BossTelegraphs.Shape> _shapes = new(1);
    public void Show(GameLoop loop, EnemyState enemy, TelegraphView prototype)
    {
        if (prototype == null) return;
        if (_look == null) _look = new BossTelegraphs(prototype.FootprintRenderer, transform, "Shield warning");
        Vec2 releaseAim = default, point = default;
        ShieldWaveSystem.Preview(loop.World, enemy, out releaseAim, out point);
        Vec2 forward = loop.InterpolatedFacing(enemy.Id, enemy.AttackDirection).Normalized();
        // right is the facing turned a quarter turn in the ground plane; a facing of (0,0,1) gives
        // (1,0,0).
        Vector3 direction = SimSpace.ToWorld(forward, 0f), right = new(direction.z, 0f, -direction.x);
        // The footprint starts at the attack origin and reaches along the interpolated facing for
        // the same distance as the preview's release aim to impact point.
        Vector3 origin = SimSpace.ToWorld(enemy.AttackOrigin, 0f), impact = origin + direction *
            (float)Vec2.Distance(releaseAim, point);
        var count = 0;
        var radius = (float)ShieldWaveSystem.Thickness;
        // The first corner sits beside the origin at the arc's first point, pushed out by the wave
        // thickness to the right and backwards.
        _boundary[count++] = origin + SimSpace.ToWorld(
            ShieldWaveSystem.ArcPoint(Vec2.Zero, forward, 0), 0f) + right * radius - direction * radius;
        // The far edge follows arc points 0 to 32 past the impact point, pushed forward by the
        // thickness and sliding from +radius at i=0 to −radius at i=32, giving 33 points.
        for (var i = 0; i <= 32; i++)
        {
            float side = 1f - 2f * i / 32f;
            _boundary[count++] = impact + SimSpace.ToWorld(
                ShieldWaveSystem.ArcPoint(Vec2.Zero, forward, i), 0f) + direction * radius + right * (side * radius);
        }
        // The last corner mirrors the first at the arc's other end, bringing the outline to 35
        // points.
        _boundary[count++] = origin + SimSpace.ToWorld(
            ShieldWaveSystem.ArcPoint(Vec2.Zero, forward, 32), 0f) - right * radius - direction * radius;
        // The bounding box starts at the origin so the origin always lies inside it.
        Vector3 min = origin, max = origin;
        var farthest = 0f;
        // Ends as the farthest boundary distance from the origin, passed in PolyInfo.
        foreach (Vector3 point2 in _boundary) { min = Vector3.Min(min, point2); max = Vector3.Max(max, point2); farthest = Mathf.Max(farthest, Vector3.Distance(origin, point2)); }
        Vector3 centre = (min + max) * 0.5f;
        // Polygon points are kept relative to the footprint's centre.
        for (var i = 0; i < BoundaryCount; i++)
            _polygon[i] = new Vector4(_boundary[i].x - centre.x, _boundary[i].z - centre.z, 0f, 0f);
        // The origin is appended after the 35 outline points, which is why PolyInfo carries count
        // + 1 = 36 points.
        _polygon[count] = new Vector4(origin.x - centre.x, origin.z - centre.z, 0f, 0f);
        float deliveryTick = loop.WarningTick;
        // Progress is how far WarningTick has come through the current AI state, with the span
        // floored at one tick.
        float progress = Mathf.Clamp01((deliveryTick - enemy.Ai.StateStartTick) /
            Mathf.Max(1, enemy.Ai.StateEndTick - enemy.Ai.StateStartTick));
        _shapes.Clear();
        // Size pads the bounding box by 0.02 on each axis.
        _shapes.Add(new BossTelegraphs.Shape
        {
            Centre = new Vec2(SimScalar.FromSingle(centre.x), SimScalar.FromSingle(centre.z)),
            Size = new Vec2(SimScalar.FromSingle(max.x - min.x + 0.02f), SimScalar.FromSingle(max.z - min.z + 0.02f)),
            Kind = 12f, Poly = _polygon, PolyInfo = new Vector4(count + 1f, origin.x - centre.x, farthest, origin.z - centre.z)
        });
        // The remaining wind-up, converted from ticks to seconds, is passed alongside progress.
        _look.Telegraph(_shapes, EnemyLook.TelegraphColour, progress,
            (enemy.Ai.StateEndTick - deliveryTick) * (float)Tuning.TickSeconds, false, enemy.Ai.StateStartTick);
    }

    /// <summary>
    /// Hands the drawer an empty shape list at full progress with no time left, passing whether the
    /// warning was cancelled, and reports whether the drawer still says it is showing; it returns
    /// false when nothing was ever drawn.
    /// </summary>
    public bool Finish(bool cancelled)
    {
        if (_look == null) return false;
        _shapes.Clear();
        _look.Telegraph(_shapes, EnemyLook.TelegraphColour, 1f, 0f, cancelled);
        return _look.Showing;
    }
    void OnDisable() { _look?.Clear(); }
}
