namespace GarleZa.Core.Sim;

/// <summary>
/// One contract for the settled-rotation dead zone. Attitude hold snaps a hull that has wound
/// itself back to this rate; the two spin damper laws (pre-launch settling and coasting bleed)
/// likewise take it as their limit-cycle floor, so the dead zone a launch settles into is the
/// same one the aim hold recognises.
/// </summary>
public static class SpinSettling
{
    public const double SettledRadPerSecond = 1e-12;

    /// <summary>The damped rate, or zero once the step has shrunk the spin inside the settled band.</summary>
    public static double Damped(double angularVelocity, double factor)
    {
        double damped = angularVelocity * factor;
        // For example, 3e-12 rad/s with factor 0.1 gives 3e-13. That is inside the band, so it
        // returns exactly 0 and the spin stops instead of shrinking forever.
        return System.Math.Abs(damped) < SettledRadPerSecond ? 0 : damped;
    }
}
