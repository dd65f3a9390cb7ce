using System;
using Conflux.Sim;

namespace Conflux.Game;

/// <summary>Thrown when a run archive is rejected.</summary>
public sealed class RunArchiveRejectedException : Exception
{
    public RunArchiveRejectedException(string message) : base(message) { }
}

/// <summary>Thrown when a run is asked about before it was uploaded.</summary>
sealed class RunNotYetUploadedException : InvalidOperationException
{
    public RunNotYetUploadedException(string message) : base(message) { }
}

// The service's answer to one uploaded run.
[Serializable]
public sealed class RunServiceStatus
{
    /// <summary>
    /// Plain fields so JsonUtility can fill them; a field missing from the reply stays null or 0.
    /// </summary>
    public string status;
    public string reason;
    public int rank;
}
// One seat of a board entry's party.
[Serializable]
public sealed class RunBoardSeat
{
    public string name;
    public string kind;
    public int cls;
    public bool confirmed;
    public string title;
}

/// <summary>
/// Serializable field shapes for JsonUtility; field names must match the service's keys.
/// </summary>
[Serializable]
public sealed class RunBoardEntry
{
    public int rank;
    public int clearedFloor;
    public int clearedRoom;
    public int elapsedTicks;
    public int partySize;
    public string id;
    public string version;
    public string outcome;
    public string verifiedAt;
    /// <summary>
    /// Defaults to an empty party rather than null.
    /// </summary>
    public RunBoardSeat[] party = Array.Empty<RunBoardSeat>();
}
