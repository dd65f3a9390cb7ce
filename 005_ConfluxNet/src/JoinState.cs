/*
 * Join lifecycle states, implicitly numbered from 0, with Listening as the default.
 */
using Conflux.Sim;

namespace Conflux.Net
{
    public enum JoinState { Listening, Restored, Live, Failed }
}
