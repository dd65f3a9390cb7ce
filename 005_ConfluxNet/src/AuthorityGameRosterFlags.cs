namespace Conflux.Net
{
    /// <summary>
    /// Bits of AuthorityGameRosterSeat.Flags: the seat is occupied, its connection is bound, it is
    /// suspended, and its occupant is a bot.
    /// </summary>
    public static class AuthorityGameRosterFlags
    {
        public const int Known = 1, Bound = 2, Suspended = 4, Bot = 8;
    }
}
