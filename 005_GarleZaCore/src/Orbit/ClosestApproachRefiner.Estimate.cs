namespace GarleZa.Core.Orbit;

public static partial class ClosestApproachRefiner
{
    /// <summary>
    /// The next guess at the closest time between a closing and a parting point: the cubic's minimum
    /// where it lies inside the bracket, else where the range rate, taken as linear, reaches zero.
    /// </summary>
    private static double Estimate(in Point closing, in Point parting)
    {
        double cubic = Cubic(in closing, in parting);
        if (cubic > closing.T && cubic < parting.T) return cubic;
        double span = parting.Rate - closing.Rate;
        return span > 0.0 ? closing.T - (closing.Rate * (parting.T - closing.T) / span) : double.NaN;
    }
}
