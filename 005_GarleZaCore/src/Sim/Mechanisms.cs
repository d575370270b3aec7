/*
 * Lists piston notices, winch commands and winch statuses that mechanisms report or accept.
 */
namespace GarleZa.Core.Sim;

public enum PistonNotice
{
    Blocked,
    NoPower,
    Extending,
    Retracting,
    Stopped,
    Locked,
}

public enum WinchCommand
{
    Hold,
    ReelIn,
    PayOut,
    Detach,
}

public enum WinchStatus
{
    Holding,
    ReelingIn,
    PayingOut,
    Stalled,
    NoPower,
    AtLimit,
    Dormant,
    Seated,
    Easing,
}
