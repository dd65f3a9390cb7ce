namespace Conflux.Presentation
{
    /// <summary>
    /// A boss body's view: how much of the boss is in the world right now, 1 standing and
    /// 0 fully sunk or dissolved. The untouchable shell fades with it.
    /// </summary>
    public interface IBossPresence
    {
        float Presence { get; }
    }
}
