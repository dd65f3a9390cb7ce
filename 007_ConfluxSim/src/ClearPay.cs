namespace Conflux.Sim;

/// <summary>What clearing a room pays out.</summary>
public static class ClearPay
{
    /// <summary>A room's index across the whole run, six rooms to a floor.</summary>
    public static int RunRoom(int floor, int room) => (floor - 1) * 6 + room;

    public static int Gold(int runRoom, RoomSpec spec) => 100;

    public static int Xp(int runRoom, RoomSpec spec) => 100;
}
