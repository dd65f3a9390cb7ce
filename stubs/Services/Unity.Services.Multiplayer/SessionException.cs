// Stands in for Unity Multiplayer Services: why a session call was refused.
using System;

namespace Unity.Services.Multiplayer
{
    public enum SessionError
    {
        /// <summary>The code is empty, of the wrong length, or holds a character no code has.</summary>
        InvalidJoinCode,
        /// <summary>No session ever had this code (or its record has been cleared away).</summary>
        SessionNotFound,
        /// <summary>The session holds its most players.</summary>
        SessionFull,
        /// <summary>The session was closed: its host left or deleted it, or the host's process is gone.</summary>
        SessionDeleted,
    }

    /// <summary>The message starts with the error's name, e.g. "SessionFull: the session ... is full (4 of 4 players)".</summary>
    public sealed class SessionException : Exception
    {
        public SessionException(string message, SessionError error) : base(error + ": " + message)
        {
        }
    }
}
