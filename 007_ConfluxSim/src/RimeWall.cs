namespace Conflux.Sim;

/// <summary>One extra Ice Sentinel wall: the effigy's centre and side axis, shared by the stay test,
/// the full-seals-one window scan, the bastion band's draw, and the wall object — so the drawn wall IS the scanned wall.</summary>
public struct RimeWall {
    public Vec2 Centre;
    public Vec2 Axis;
}
