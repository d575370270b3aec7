namespace GarleZa.Core.Rocket.Parts;

/// <summary>A part's discrete sizes: the ladder's seven diameters, indexed by step (SKL-001 §5, MAN-013.6).</summary>
public static class PartSizeLadder
{
    /// <summary>The diameters in metres, indexed by step.</summary>
    private static readonly double[] StepDiameters = new double[] { 0.4, 0.8, 1.6, 2.4, 3.6, 5.2, 8.8 };

    /// <summary>The smallest step.</summary>
    public const int MinStep = 0;

    /// <summary>The default step, 1.6 m.</summary>
    public const int DefaultStep = 2;

    /// <summary>The seven sizes' diameters in metres, smallest first.</summary>
    public static IReadOnlyList<double> DiametersMetres => StepDiameters;

    /// <summary>How many steps the ladder has.</summary>
    public static int Count => StepDiameters.Length;

    /// <summary>The largest step.</summary>
    public static int MaxStep => StepDiameters.Length - 1;

    /// <summary>
    /// Valid steps run from 0 to 6.
    /// </summary>
    public static bool IsValid(int step) => step >= MinStep && step <= MaxStep;

    /// <summary>
    /// Out-of-range steps are pinned to the ends, e.g. 9 becomes 6 and -1 becomes 0.
    /// </summary>
    public static int Clamp(int step) => Math.Clamp(step, MinStep, MaxStep);

    /// <summary>The index of the diameter nearest a width in metres.</summary>
    public static int NearestStep(double metres)
    {
        // The strict comparison keeps the smaller step on a tie. Example: 6.0 m lies 0.8 from 5.2
        // and 2.8 from 8.8, so it gives step 5. Any width past 8.8 m gives 6.
        var best = 0;
        for (var i = 1; i < StepDiameters.Length; i++)
        {
            if (Math.Abs(StepDiameters[i] - metres) < Math.Abs(StepDiameters[best] - metres))
            {
                best = i;
            }
        }
        return best;
    }

    /// <summary>A step's diameter label, e.g. "3.6 m".</summary>
    public static string Label(int step)
        => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0} m", StepDiameters[Clamp(step)]);
}
