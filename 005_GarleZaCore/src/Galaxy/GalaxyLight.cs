namespace GarleZa.Core.Galaxy;

/// <summary>
/// A star-light sample at one position in the galaxy: three light channels
/// (<see cref="Old"/>, <see cref="Young"/>, <see cref="Emission"/>) plus a
/// dust <see cref="Transmission"/> factor. Lower transmission = heavier extinction.
/// </summary>
public readonly record struct GalaxyLight(double Old, double Young, double Emission, double Transmission)
{
    /// <summary>Sum of the three light channels after dust extinction. The "how bright does this point look" scalar.</summary>
    public double Total => (Old + Young + Emission) * Transmission;

    /// <summary>(old − young − emission) / (old + young + emission). Positive → old-dominated; negative → young/emission-dominated.</summary>
    public double AgeBias
    {
        get
        {
            double sum = Old + Young + Emission;
            // Guards against dividing by zero for a dark sample, which reports 0. Example: Old 3,
            // Young 1, Emission 0 gives (3 − 1) / 4 = 0.5.
            return sum > 1e-12 ? (Old - Young - Emission) / sum : 0.0;
        }
    }

    /// <summary>
    /// No light and no dust, so Total and AgeBias are both 0.
    /// </summary>
    public static readonly GalaxyLight None = new(0, 0, 0, 1);
}
