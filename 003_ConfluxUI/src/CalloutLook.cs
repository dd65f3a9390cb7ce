using Conflux.Presentation;
using Conflux.Sim;
using UnityEngine;

namespace Conflux.UI
{
    /// <summary>
    /// One Callout's name and colour, and a player's colour, as the callout UI shows them.
    /// The colours come from <see cref="PingLook"/>.
    /// </summary>
    public static class CalloutLook
    {
        /// <summary>
        /// The radius of the whole wheel.
        /// </summary>
        public const float WheelRadius = 96f;

        /// <summary>
        /// The radius of the wheel's centre.
        /// </summary>
        public const float CentreRadius = 40f;

        /// <summary>
        /// The colour a player is drawn in; see <see cref="PingLook"/>.
        /// </summary>
        public static Color PlayerColour(int playerId) => PingLook.PlayerColour(playerId);

        /// <summary>
        /// The callout colour also lights the wheel's wedges and labels.
        /// </summary>
        public static Color Colour(Callout c) => PingLook.CalloutColour(c);

        /// <summary>
        /// Any Callout without its own name here is labelled Ping.
        /// </summary>
        public static string Label(Callout c) => c switch
        {
            Callout.Rally => "Rally",
            Callout.Attack => "Attack",
            Callout.Careful => "Careful",
            Callout.Retreat => "Retreat",
            _ => "Ping",
        };
    }
}
