/*
 * Join attempt outcomes, numbered implicitly from 0, with Admitted as the default.
 */
using Conflux.Sim;

namespace Conflux.Net
{
    public enum JoinAdmission
    {
        Admitted,
        Pending,
        AllSeatsClaimed,
        Oversized,
        NoSeat,
        Closed,
        NotAHub,
        Duplicate,
        VersionMismatch,
        InRun
    }
}
