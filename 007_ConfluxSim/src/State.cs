using System;

namespace Conflux.Sim;

/// <summary>
/// One spell effect in flight. It is also a reaction participant through IReactor, so its element
/// and reaction state feed the shared reaction rules.
/// </summary>
public sealed class EffectState : IReactor
{
    public int Id;
    public AbilityId Source;
    public Element Element;
    public Body Body;
    public int OwnerId;
    public bool EffigyPulse;
    public bool Forked;
    public bool FiringLine;
    public int CastSlot = -1;
    public int HoldSlot = -1;
    public Vec2 HomingHeading;
    public int HomingTargetId;
    internal readonly System.Collections.Generic.HashSet<int> HitEnemies = new();
    internal readonly System.Collections.Generic.List<int> LabelledPartners = new();
    public int FrostImbuerId;
    public SimScalar ImbuedFreezeSeconds;
    public SimScalar BeamSpread;
    public int CastGroup;

    public int TrailId;
    public int ParentEffectId;
    public ReactedState Reacted;
    public bool HasReacted;
    public SimScalar ReactionB;
    public SimScalar ReactionC;

    public Vec2 Position;
    public Vec2 PreviousPosition;
    public Vec2 Direction;
    public Vec2 LineHalf;
    public SimScalar Speed;
    public SimScalar Radius;
    public SimScalar Length;
    // For lines and bursts this is the full damage of one hit. For a zone it is one tick slice of the
    // declared damage per second, so doubling the cadence doubles the total rather than the hit.
    public SimScalar Damage;
    public SimScalar DamageIncreased;
    public SimScalar SplashRadius;
    public SimScalar Knockback;
    public Vec2 Velocity;
    public bool IsOverlapRegion;
    public Capsule OverlapA;
    public Capsule OverlapB;

    public int StartTick;
    public bool Bounces;
    public bool HitsOnce;
    public bool Ramps;
    public SimScalar RampRate;
    public int RampCapTicks;
    public int TickIntervalTicks;
    public int NextHitTick;
    public int EndTick;
    public int FireTick;
    public int HitsLeft;
    public bool Fired;

    public bool Dead;
    public bool EndsThisTick;
    public EndReason EndReason;

    public bool HoldsUltimateCooldown;

    // The spray outline: one corner on each side of the mouth and an arc of cap segments between them.
    internal const int ScatteringCapSegments = 12;
    /// <summary>
    /// The outline needs two mouth corners plus 13 cap points (indices 0..12 inclusive), so 12
    /// segments give 15 points.
    /// </summary>
    internal const int ScatteringOutlinePoints = ScatteringCapSegments + 3;

    /// <summary>
    /// Ending is idempotent. The first reason is kept, and later calls in the same tick cannot
    /// overwrite it.
    /// </summary>
    internal void End(EndReason reason)
    {
        if (Dead)
        {
            return;
        }
        Dead = true;
        EndReason = reason;
    }

    public bool IsArea => Body == Body.Zone || Body == Body.Aura;
    public bool IsLingeringFrost => Source == AbilityId.FrostNova && Body == Body.Zone;
    /// <summary>
    /// A moving zone is a rolling boulder, and a still one is the impact area.
    /// </summary>
    public bool IsBoulder => Source == AbilityId.Meteor && Body == Body.Zone && Speed > SimScalar.Zero;
    public bool IsOrb => Source == AbilityId.LightningOrb && Body == Body.Zone && Speed > SimScalar.Zero;
    public bool ReactsAsArea => IsArea || Body == Body.Beam || (Fired && UltimateRules.IsIcebreak(this));

    /// <summary>
    /// Damage * 30 / TickIntervalTicks turns one tick slice into a per-second rate. For example,
    /// Damage 2 every 10 ticks gives 6 per second. An interval of zero or less gives zero rather
    /// than dividing by zero.
    /// </summary>
    public SimScalar DamagePerSecond => HitsOnce
        ? (IsArea || UltimateRules.IsIcebreak(this) ? Damage / Tuning.HitValueSeconds : TickIntervalTicks <= 0 ? SimScalar.Zero : Damage * 30 / TickIntervalTicks)
        : TickIntervalTicks <= 0 ? SimScalar.Zero : Damage * 30 / TickIntervalTicks;

    /// <summary>
    /// Areas and beams are valued over Tuning.HitValueSeconds of their rate, so they compare with
    /// single-hit damage on one scale.
    /// </summary>
    public SimScalar HitValue => IsArea || Body == Body.Beam ? DamagePerSecond * Tuning.HitValueSeconds : Damage;

    // Fixed-point form of the ramp term `1 + rate * (tick - start)`, with the elapsed ticks capped
    // at `RampCapTicks`.
    internal SimScalar RampAt(int tick) => Ramps
        ? SimScalar.One + RampRate * ((SimScalar)SimMath.Clamp(tick - StartTick, 0, RampCapTicks) * Tuning.TickSeconds)
        : SimScalar.One;
    /// <summary>
    /// This is ramp progress from 0 to 1. It stays 0 when the effect does not ramp or has no cap,
    /// which also avoids dividing by a zero cap.
    /// </summary>
    internal SimScalar Ramp01(int tick) => Ramps && RampCapTicks > 0
        ? (SimScalar)SimMath.Clamp(tick - StartTick, 0, RampCapTicks) / RampCapTicks
        : SimScalar.Zero;

    internal SimScalar DamageAt(int tick) => Damage * RampAt(tick);
    internal SimScalar HitValueAt(int tick) => HitValue * RampAt(tick);

    /// <summary>
    /// A single-hit effect takes the other side's whole ramped hit. A ticking effect takes only
    /// what the other deals over this effect's own tick interval.
    /// </summary>
    internal SimScalar ReactionBFrom(EffectState other, int tick) => HitsOnce
        ? other.HitValueAt(tick)
        : other.DamagePerSecond * other.RampAt(tick) * (SimScalar)TickIntervalTicks * Tuning.TickSeconds;

    int IReactor.Id => Id;
    Element IReactor.Element => Element;
    ReactedState IReactor.Reacted
    {
        get => Reacted;
        // HasReacted latches. Resetting Reacted to None never clears it.
        set
        {
            Reacted = value;
            if (value != ReactedState.None)
            {
                HasReacted = true;
            }
        }
    }
    SimScalar IReactor.ReactionB { get => ReactionB; set => ReactionB = value; }
    SimScalar IReactor.ReactionC { get => ReactionC; set => ReactionC = value; }

    // The farthest a spray reaches sideways: its radius plus the half-spread of its length.
    internal SimScalar BeamTipRadius() =>
        Radius + Length * SimMath.Sin(BeamSpread * SimMath.Pi / 360);

    private Vec2 IcebreakPoint(SimScalar side, SimScalar depth) =>
        PreviousPosition + Direction.Perpendicular * (side * SimMath.Max(SimScalar.Zero, Radius - depth)) - Direction * (side * side * Radius * (SimScalar)215 / 1000);

    // Fills `outline` with the spray's corners: one side of the mouth, the sampled cap arc at the
    // spray's length, and the other side of the mouth.
    internal void ScatteringOutline(Span<Vec2> outline)
    {
        var across = Direction.Perpendicular;
        outline[0] = Position + across * Radius;
        // The loop runs inclusive to 12, so both ends of the arc are sampled. s runs from 1 down
        // to -1, which maps index 6 onto the centre line. The span must hold at least
        // ScatteringOutlinePoints.
        for (var index = 0; index <= ScatteringCapSegments; index++)
        {
            var s = SimScalar.One - (SimScalar)2 * index / ScatteringCapSegments;
            var mouth = Position + across * (Radius * s);
            var bend = EnemySystem.Rotate(Direction, BeamSpread * s / 2);
            outline[index + 1] = mouth + bend * Length;
        }
        outline[ScatteringCapSegments + 2] = Position - across * Radius;
    }

    // A body overlaps the outline when either end lies inside it or it touches one of its edges.
    internal static bool OverlapsScatteringOutline(in Capsule body, ReadOnlySpan<Vec2> outline, out Vec2 contact)
    {
        if (InsideScatteringOutline(body.A, outline))
        {
            contact = body.A;
            return true;
        }
        // A zero-length body would test the same point twice.
        if (body.B != body.A && InsideScatteringOutline(body.B, outline))
        {
            contact = body.B;
            return true;
        }
        // Starting from the last corner closes the polygon back onto the first corner.
        var previous = outline[outline.Length - 1];
        foreach (var corner in outline)
        {
            // Edges are zero-radius, so only true contact with the boundary counts.
            var edge = new Capsule(previous, corner, SimScalar.Zero);
            if (Geometry.Overlaps(in body, in edge, out contact))
            {
                return true;
            }
            previous = corner;
        }
        contact = Vec2.Zero;
        return false;
    }

    private static bool InsideScatteringOutline(Vec2 point, ReadOnlySpan<Vec2> outline)
    {
        var previous = outline[outline.Length - 1];
        foreach (var corner in outline)
        {
            var edge = corner - previous;
            var toPoint = point - previous;
            // A point is rejected when it lies strictly to one side of any edge, so points on an
            // edge count as inside. This only works for a convex outline wound consistently.
            if (edge.X * toPoint.Y - edge.Y * toPoint.X > SimScalar.Zero)
            {
                return false;
            }
            previous = corner;
        }
        return true;
    }

    /// <summary>
    /// Whether the effect's own footprint touches <paramref name="shape"/>: a scattered beam by its
    /// outline, an icebreak by this tick's bowed front, anything else by <see cref="Shape"/>.
    /// </summary>
    internal bool OverlapsShape(in Capsule shape, out Vec2 contact)
    {
        if (Body == Body.Beam && BeamSpread > SimScalar.Zero && Length > SimScalar.Zero)
        {
            Span<Vec2> outline = stackalloc Vec2[ScatteringOutlinePoints];
            ScatteringOutline(outline);
            return OverlapsScatteringOutline(in shape, outline, out contact);
        }
        if (UltimateRules.IsIcebreak(this))
        {
            // The front is one tick's share of Length thick. Its points are drawn in by that
            // half-thickness, so the capsules joining them end at Radius to either side.
            const int pieces = 4;
            SimScalar half = Length / 24;
            Vec2 previous = IcebreakPoint(-SimScalar.One, half);
            for (var i = 1; i <= pieces; i++)
            {
                Vec2 next = IcebreakPoint(-SimScalar.One + (SimScalar)(2 * i) / pieces, half);
                var piece = new Capsule(previous, next, half);
                if (Geometry.Overlaps(in piece, in shape, out contact)) return true;
                previous = next;
            }
            contact = Vec2.Zero;
            return false;
        }
        Capsule own = Shape;
        return Geometry.Overlaps(in own, in shape, out contact);
    }

    public Capsule Shape => Body switch
    {
        Body.Projectile => new Capsule(PreviousPosition, Position, Radius),
        Body.Beam => new Capsule(Position, Position + Direction * Length, Radius),
        Body.Burst when UltimateRules.IsIcebreak(this) => Capsule.Circle(PreviousPosition, Radius + Length / 24),
        _ => new Capsule(Position - LineHalf, Position + LineHalf, Radius),
    };
}

// A summoned carrier with its own health; it is alive while its health is above zero.
public sealed class EffigyState
{
    public int Id;
    public int OwnerId;
    public int CastSlot;
    public int StartTick;
    public int EndTick;
    public int SentinelBonusTime;
    public Vec2 Position;
    public SimScalar Health;
    public SimScalar MaxHealth;
    public SimScalar ShatterDamage;
    public SimScalar DamageIncreased;
    public SimScalar ShatterRadius;
    public SimScalar PulseDamage;
    public SimScalar PulseRadius;
    public bool Bursts;
    public bool Recastable;

    /// <summary>
    /// Health of exactly zero already counts as destroyed.
    /// </summary>
    public bool Alive => Health > SimScalar.Zero;
}
