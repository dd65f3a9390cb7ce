namespace Conflux.UI
{
    // Every clipped shape in the interface, named.
    public enum ShapeKind { Chamfer, Hex, Octagon, Arrow }
}
