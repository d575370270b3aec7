using GarleZa.Core.Galaxy;

namespace GarleZa.Net;

/// <summary>Player-facing words for an interstellar journey. The discard warning names a choice and says plainly what it
/// permanently removes.</summary>
public static class JourneyTravelText
{
    public static string DiscardWarning => Loc.T("Permanently delete every craft and crew member in this journey? This frees you to start another journey. This cannot be undone.");
    public static string ResolveSuspended => Loc.Wire("Resume or discard your waiting journey before starting another journey.");

    /// <summary>
    /// Only exactly one uses the singular form. Zero takes the plural: "0 craft are…".
    /// </summary>
    public static string LeftBetweenStars(int craft)
        => craft == 1
            ? Loc.Wire("One craft is still between stars. Your journey keeps it: resume the journey to fly it.")
            : Loc.Wire("{0} craft are still between stars. Your journey keeps them: resume the journey to fly them.", craft);

    /// <summary>What an extreme warp rate does each real second: the ship time and galaxy time it advances and the
    /// distance it covers.</summary>
    public static string ExtremeWarp(double rate, InterstellarReadout readout)
    {
        // Galaxy time per real second, e.g. a rate of 1000 at a gamma of 2 gives 2000 s.
        double journeyRate = readout.Gamma * rate;
        // The constant is metres in a light-year, so Speed is read in metres per second. E.g.
        // 1.5e8 m/s × 2000 s ÷ 9.46e15 ≈ 3.2e-5 light-years per real second.
        double lightYearsPerSecond = readout.Speed * journeyRate / 9.4607304725808e15;
        return Loc.F("At your current speed, each real second advances {0} of ship time and about {1} of journey galaxy time, covering {2}. Other players stay on the server's clock. You have no star selected; you can overshoot the populated regions.",
            InterstellarReadout.FormatDuration(rate), InterstellarReadout.FormatDuration(journeyRate), InterstellarReadout.FormatLightYears(lightYearsPerSecond));
    }
}
