namespace Conflux.Sim;

/// <summary>A circle: a centre and a radius.</summary>
public readonly struct Circle
{
    public readonly Vec2 Centre;
    public readonly SimScalar Radius;

    /// <summary>
    /// Radius is not checked.
    /// </summary>
    public Circle(Vec2 centre, SimScalar radius)
    {
        Centre = centre;
        Radius = radius;
    }
}
