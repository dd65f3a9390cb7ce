/*
 * Why something ended: None is zero, and eight end causes follow it.
 */
namespace Conflux.Sim;

public enum EndReason {
    None,
    Expired,
    Wall,
    Spent,
    Fired,
    Released,
    OwnerGone,
    Separated,
    Blocked,
}
