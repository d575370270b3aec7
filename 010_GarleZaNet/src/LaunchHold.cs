namespace GarleZa.Net;

/// <summary>Decides whether a held launch goes ahead, keeps waiting or times out.
/// Without a bound, a launch waiting on craft that never arrive would hold
/// indefinitely.</summary>
public static class LaunchHold
{
    public const double MaximumSeconds = 20;

    public static LaunchHoldOutcome Decide(bool awaitingCraft, string error, double heldSeconds)
    {
        // An error refuses the launch even while craft are still awaited.
        if (error != null) return LaunchHoldOutcome.Refused;
        if (!awaitingCraft) return LaunchHoldOutcome.Launched;
        // The hold times out at exactly MaximumSeconds, not after it.
        return heldSeconds < MaximumSeconds ? LaunchHoldOutcome.Hold : LaunchHoldOutcome.TimedOut;
    }
}
