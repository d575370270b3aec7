using GarleZa.Core.Sim;

namespace GarleZa.Core.Scripting;

/// <summary>
/// With a flight program flying, warp holds at 10× instead of 50×: the player still times the
/// vehicle's solar arrival, but the script stops leaping over its attitude and burn steps.
/// </summary>
public static class ProgramWarpHold
{
    /// <summary>The highest warp index the hold allows.</summary>
    public const int MaxIndex = 3;

    /// <summary>The readout line that says why a warp increase was refused.</summary>
    public static string Notice => Loc.T("Warp stays at 10× or below while the flight program flies.");

    /// <summary>
    /// Active automation alone does not trigger the hold; the autopilot must also ask for real
    /// time.
    /// </summary>
    public static bool On(Vessel vessel) =>
        vessel.HasActiveAutomation && vessel.Autopilot.HoldsRealTime;

    /// <summary>
    /// Whether setting warp to <paramref name="commandedIndex"/> + <paramref name="delta"/> would be
    /// refused by the hold: either the active vessel's own program holds real time, or the
    /// active script does while it is still running.
    /// </summary>
    public static bool Refuses(WorldState world, int commandedIndex, int delta)
    {
        // Only increases ending above MaxIndex are refused: index 2 plus 2 is 4, refused while a
        // hold is on, while any decrease passes. With no active vessel nothing is refused, even if
        // a script still holds real time.
        if (delta <= 0 || commandedIndex + delta <= MaxIndex || !world.HasActiveVessel) return false;
        return On(world.ActiveVessel) || world.ActiveScript is { Completed: false, HoldsRealTime: true };
    }
}
