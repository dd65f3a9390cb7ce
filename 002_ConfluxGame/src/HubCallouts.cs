using Conflux.Sim;
using UnityEngine;

namespace Conflux.Game;

/// <summary>
/// The callout the hub uses in place of the screen-space hint. Pure mapping — no state, no order of
/// operations — so it is testable without a scene, a camera or a frame.
///
/// The four screen-space readouts left a fixed-colour rule in an HDR-bloom world, a second authored
/// scale beside the letterbox gutters, and info that lived nowhere near the thing it describes.
/// This is the world-space form they moved to.
/// </summary>
public static class HubCallouts
{
    /// <summary>
    /// Which form a station's callout takes, given what it is.
    ///
    /// The rift and the training room are surfaces now, and answer their own word. A pedestal or
    /// waystone the player is <i>not</i> at passes no word — not "stepping away" and never the
    /// other class — because a face on every kind of station is the global overlay this exists to
    /// end. The two doorways show the vote card while one is on screen, and otherwise their
    /// <c>Label</c>. A third callout path would fork what the surface owns.
    ///
    /// The departure <b>sigil</b> is not a callout and never reaches here: the ground marking
    /// does it, so the doorway's word appears once, from its surface alone.
    /// </summary>
    public static Callout For(HubStations.Station station, HubPrompt prompt, bool voteCard)
    {
        // The doorways own their callout once they are vote surfaces: the card while one
        // is up, their word otherwise. This is the only place the rule lives.
        if (station.Kind == HubPromptKind.Rift || station.Kind == HubPromptKind.Practice)
        {
            // Doorways never return Prompt, so their callout does not depend on where the player
            // stands.
            return voteCard ? Callout.VoteCard : Callout.Label;
        }
        // A pedestal needs the class to match as well, because all three pedestals share one kind;
        // without it standing at one would prompt at every pedestal.
        if (prompt.Kind != station.Kind
            || (station.Kind == HubPromptKind.Pedestal && prompt.Class != station.Class))
        {
            // Every station other than the one the prompt belongs to falls back to its label.
            return Callout.Label;
        }
        return Callout.Prompt;
    }
}
