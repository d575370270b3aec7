using GarleZa.Core.Rocket.Blueprint;
using System;
using System.Globalization;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// Dense ballast's dry-mass literal, a player decision now. A block from the ballast
/// family (<see cref="Tags.Ballast"/>) weighs however much its player set it to, on a log scale
/// from 1 kg to 1,000,000 t (three significant figures). The setting lives on the part
/// (<see cref="GridPart.CustomMass"/>) and overrides <see cref="PartDef.DryMass"/> everywhere mass
/// is read, so the planner, the readout, and the flight controller all use it from one place.
/// </summary>
public static class BallastMass
{
    /// <summary>
    /// The range is 1 kg to 1e9 kg, which is 1,000,000 t.
    /// </summary>
    public static double Clamp(double kg) => Math.Clamp(kg, 1, 1e9);

    /// <summary>
    /// The slider is logarithmic: 1 kg maps to 0, 1e9 kg to 1, and about 31,623 kg to 0.5.
    /// </summary>
    public static double ToSlider(double kg)
    {
        double lo = Math.Log(1), hi = Math.Log(1e9);
        return (Math.Log(Clamp(kg)) - lo) / (hi - lo);
    }

    public static double FromSlider(double t)
    {
        double lo = Math.Log(1), hi = Math.Log(1e9);
        // t = 0.5 gives e^(ln 1e9 / 2) ≈ 31,622.8 kg, which rounds to 31,600 kg.
        return Clamp(RoundSignificant(Math.Exp(lo + (hi - lo) * Math.Clamp(t, 0, 1)), 3));
    }

    /// <summary>The part's set dry mass, or its own dry mass where it has not been set yet.</summary>
    public static double Current(GridPart part, PartDef def)
        => TankTaperResolver.UntaperedDryMass(part, def);

    public static string Format(double kg)
    {
        var c = CultureInfo.InvariantCulture;
        // Invariant culture keeps the separators fixed. 999 kg reads "999 kg" and 31,600 kg reads
        // "31.6 t".
        return kg < 1000 ? kg.ToString("#,0.#", c) + " kg" : (kg / 1000).ToString("#,0.##", c) + " t";
    }

    private static double RoundSignificant(double value, int digits)
    {
        if (value <= 0)
            return value;
        // For 31,622.8 the floor of log10 is 4, so scale = 10^(3 − 1 − 4) = 0.01 and the value
        // rounds to 316 / 0.01 = 31,600.
        double scale = Math.Pow(10, digits - 1 - (int)Math.Floor(Math.Log10(value)));
        return Math.Round(value * scale) / scale;
    }
}
