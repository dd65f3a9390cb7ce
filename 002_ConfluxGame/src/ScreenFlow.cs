using Conflux.Sim;

namespace Conflux.Game
{
    /// <summary>
    /// Decides which screen this client shows from the pick it owes and the inputs that arrive. The
    /// summary wins over everything until it is closed.
    /// </summary>
    public sealed class ScreenFlow
    {
        public RunScreen Current { get; private set; }
        /// <summary>
        /// The pick the loop currently owes this client. <see cref="Apply"/> reads it to
        /// decide whether opening the tree lands on the cards instead.
        /// </summary>
        public PickKind Owed { get; private set; }

        /// <summary>
        /// The pick this client owes: none while the run is over, in practice or only
        /// watched, and none until the room is cleared and shown.
        /// </summary>
        public static PickKind OwedPick(RunState run, RunPlayer member, bool clearedAndShown, bool spectating)
        {
            if (run == null || member == null || run.Over || run.Practice != null || spectating)
                return PickKind.None;
            return clearedAndShown ? Kits.NextPick(member, run.Tree) : PickKind.None;
        }

        /// <summary>
        /// Records the newly owed pick and returns the screen to show. The summary never yields to
        /// a pick.
        /// </summary>
        public RunScreen Owe(PickKind next)
        {
            var was = Owed;
            Owed = next;
            if (Current == RunScreen.Summary) return Current;
            // Card picks open the cards, a spawner pick opens the tree, and any other pick, None
            // included, has no screen of its own.
            var from = OnCards(next) ? RunScreen.Cards : next == PickKind.Point ? RunScreen.Tree : RunScreen.None;
            // A window closes for its answer: the cards always do, the tree only when it
            // was showing the pick that was owed until now.
            bool closesForAnswer = Current == RunScreen.Cards || (Current == RunScreen.Tree && was == PickKind.Point);
            // A pick only takes over the screen when nothing was owed before or the open window
            // just closed for its answer; otherwise the player stays where they are.
            if (from != RunScreen.None && (was == PickKind.None || closesForAnswer))
                return Current = from;
            // The cards give up only when the loop moved on to a pick with no screen of its own.
            if (Current != RunScreen.Cards || from != RunScreen.None) return Current;
            Current = RunScreen.None;
            return RunScreen.None;
        }

        public static bool OnCards(PickKind pick) => pick == PickKind.Card || pick == PickKind.Ultimate || pick == PickKind.UltimateFacet;

        public RunScreen Apply(ScreenInput input, Service prompt = Service.None)
        {
            if (input == ScreenInput.RunOver) return Current = RunScreen.Summary;
            if (Current == RunScreen.Summary)
                return input == ScreenInput.SummaryClosed ? Current = RunScreen.None : Current;
            // While the cards are open, map, deck and interact inputs are ignored, so the owed
            // pick cannot be dodged by switching screens.
            if (Current == RunScreen.Cards)
                // The only two ways to drop the window before its pick: the player left its
                // range (the pick still owed) or backed out. Both land back in the room.
                return input is ScreenInput.Cancel or ScreenInput.LeftRange
                    ? Current = RunScreen.None : Current;
            // Overlays are the windows opened by standing at a service; they close on interact, on
            // walking away, or on a room change.
            var overlay = Current == RunScreen.Shop || Current == RunScreen.Spawner || Current == RunScreen.Rack;
            switch (input)
            {
                // The map toggles: pressing it on the tree closes it, anywhere else opens
                // it, or the cards when a card pick is owed.
                case ScreenInput.Tree:
                    return Current = Current == RunScreen.Tree ? RunScreen.None
                        : OnCards(Owed) ? RunScreen.Cards : RunScreen.Tree;
                // The deck is its own glance screen; pressing it again closes it back.
                case ScreenInput.Bench:
                    // Pressing the deck on the tree closes the tree to the room instead of opening
                    // the deck.
                    return Current = Current == RunScreen.Bench || Current == RunScreen.Tree ? RunScreen.None : RunScreen.Bench;
                // Interact asks the room what actually sits under the player: the shop,
                // the gate's spawner, the rest site's rack.
                case ScreenInput.Interact:
                    // Interact on an open overlay closes it rather than switching to whatever the
                    // prompt names.
                    if (overlay) return Current = RunScreen.None;
                    if (prompt == Service.Shop) return Current = RunScreen.Shop;
                    if (prompt == Service.Spawner) return Current = RunScreen.Spawner;
                    if (prompt == Service.Rack) return Current = RunScreen.Rack;
                    return Current;
                case ScreenInput.Cancel:
                    return Current = RunScreen.None;
                // Walking away from the zone that opened an overlay, or leaving the room,
                // closes it the same way Esc does.
                case ScreenInput.LeftRange:
                case ScreenInput.RoomChanged:
                    return overlay ? Current = RunScreen.None : Current;
                default:
                    return Current;
            }
        }
    }
}
