namespace Conflux.Sim;

/// <summary>One wall of the chosen shape (<see cref="FrostShape.Strip"/>): a
/// long cold edge the slide catches triggered perpendicular across its
/// length; swing-resolved like every wall.</summary>
public struct FrostPatch {
    public FrostShape Shape;
    public Vec2 A;
    public Vec2 B;
    public SimScalar HalfWidth;
    public int SourceId;
}
