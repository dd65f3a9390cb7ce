using UnityEngine;
using Conflux.Net;

namespace Conflux.Game;

/// <summary>The build in this player's hands.</summary>
public static class GameVersion
{
    /// <summary>One identity for public releases. Authority only decides whether the optional weekly service is admitted; Relay transports the same canonical bytes.</summary>
    public static string AuthorityConnectionVersion
    {
        // The connection version is derived from the build version, so two builds connect only
        // when their versions map to the same string.
        get { return AuthorityGameAdmissionCodec.MultiplayerVersion(Current); }
    }

    /// <summary>A club and its invitation code can meet only if this matches exactly. Version playerSettings to ship.</summary>
    public static string Current => Application.version;
}
