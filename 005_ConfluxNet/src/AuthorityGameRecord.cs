namespace Conflux.Net
{
    /// <summary>
    /// One keyed record of an AuthorityGameFrame; its payload lies at Offset in the frame's arena.
    /// </summary>
    public readonly struct AuthorityGameRecord
    {
        public readonly byte Kind;
        public readonly int Id, Order, Length;
        internal readonly int Offset;
        internal AuthorityGameRecord(byte kind, int id, int order, int offset, int length)
        { Kind = kind; Id = id; Order = order; Offset = offset; Length = length; }
    }
}
