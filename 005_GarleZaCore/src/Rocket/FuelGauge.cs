using System;

namespace GarleZa.Core.Rocket;

/// <summary>
/// Display rounding for RESOURCE FRACTIONS — the fill a 0–100% gauge shows. A level within a tiny
/// tolerance of full reads "100%", one at or within that tolerance of empty reads "0%"; anything in
/// between rounds to the nearest percent but is held to 1–99%, so a sliver still reads and a
/// nearly-full tank never claims "100%".
/// One shared formula for every fuel surface (HUD readout and per-part info) so they cannot
/// diverge.
/// </summary>
public static class FuelGauge
{
    private const double WholeTolerance = 1e-9;

    public static int Percent(double current, double capacity)
    {
        // The negated test also sends NaN capacity, zero and negatives to 0.
        if (!(capacity > 0)) return 0;
        double fraction = current / capacity;
        if (fraction >= 1 - WholeTolerance) return 100;
        // The negated test also sends a NaN fraction to 0.
        if (!(fraction > WholeTolerance)) return 0;
        // A fraction of 0.004 rounds to 0 and is lifted to 1, and 0.996 rounds to 100 and is held
        // at 99. Ties round to even.
        return Math.Clamp((int)Math.Round(fraction * 100.0), 1, 99);
    }
}
