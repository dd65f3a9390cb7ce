/*
 * Turns a hub role into the Waystone menu's choices and the text around them, keeping no state of
 * its own. For picks one of three fixed arrays by role. A caller can pass that list to ShowsCode
 * to learn whether a code entry belongs beside it, and pass each action to Label, IsDanger and
 * IsMain for its text and flags. Title and Note give the heading and message, both keyed on
 * whether the player is solo.
 */
namespace Conflux.Game
{
    using System.Collections.Generic;

    /// <summary>One choice the menu offers; <see cref="WaystoneMenu.Label"/> gives what is shown.</summary>
    public enum WaystoneAction
    {
        HostParty,
        Join,
        CloseParty,
        JoinAnother,
        CloseAndJoin,      // host: close the party, then follow the code
        LeaveParty,        // guest
        ConfirmLeave,
        Cancel,
        ConfirmClose,
    }

    public enum WaystoneStep { Menu, JoinAnother, ConfirmLeave, ConfirmClose }

    public static class WaystoneMenu
    {
        // Solo has no Cancel.
        static readonly WaystoneAction[] Solo = { WaystoneAction.HostParty, WaystoneAction.Join };
        /// <summary>
        /// Host and guest menus hold one action each. These arrays are shared across calls, so
        /// every caller gets the same instance and must not cast it back to an array and change it.
        /// </summary>
        static readonly WaystoneAction[] HostMenu = { WaystoneAction.CloseParty };
        static readonly WaystoneAction[] GuestMenu = { WaystoneAction.LeaveParty };

        public static IReadOnlyList<WaystoneAction> For(HubRole role, WaystoneStep step)
        {
            switch (role)
            {
                case HubRole.Guest: return GuestMenu;
                case HubRole.Host: return HostMenu;
            }
            // Solo, and any role value other than Guest or Host, lands here.
            return Solo;
        }

        /// <summary>
        /// Scans for Join or CloseAndJoin. Of the lists For returns, only Solo's contains one, so a
        /// host's or guest's menu gives false.
        /// </summary>
        public static bool ShowsCode(IReadOnlyList<WaystoneAction> actions)
        {
            for (int i = 0; i < actions.Count; i++)
                if (actions[i] == WaystoneAction.Join || actions[i] == WaystoneAction.CloseAndJoin)
                    return true;
            return false;
        }

        public static string Label(WaystoneAction action)
        {
            switch (action)
            {
                case WaystoneAction.HostParty:     return "Host a party";
                case WaystoneAction.Join:          return "Join";
                case WaystoneAction.CloseParty:    return "Disband party";
                case WaystoneAction.JoinAnother:   return "Join another party";
                case WaystoneAction.CloseAndJoin:  return "Close my party and join";
                case WaystoneAction.LeaveParty:    return "Leave party";
                case WaystoneAction.ConfirmLeave:  return "Leave";
                case WaystoneAction.ConfirmClose:  return "Close the party";
                // Cancel, and any value not listed above (including an out-of-range cast), reads
                // as "Cancel".
                default:                           return "Cancel";
            }
        }

        /// <summary>
        /// Only the two first-step exits are flagged; the confirm actions ConfirmClose and
        /// ConfirmLeave are not.
        /// </summary>
        public static bool IsDanger(WaystoneAction action) =>
            action == WaystoneAction.CloseParty || action == WaystoneAction.LeaveParty;

        /// <summary>Join is the menu's primary action.</summary>
        public static bool IsMain(WaystoneAction action) =>
            action == WaystoneAction.Join;

        public static string Title(HubRole role) => role == HubRole.Solo ? "Waystone" : "Your party";

        /// <summary>
        /// The Waystone's message: what the choice means for a player on their
        /// own; a party shows none.
        /// </summary>
        public static string Note(HubRole role, WaystoneStep step)
        {
            // Host and guest both get the empty string, so a caller can test for empty to hide the
            // message.
            if (role != HubRole.Solo) return string.Empty;
            return "Host a party, or enter the code a host shows over their Waystone.";
        }
    }
}
