namespace GarleZa.Core.Galaxy;

// Where a star's ice condensation line sits, in AU from the star: R = 2.7 * sqrt(L), about 2.7 AU for
// the Sun. Null for stellar remnants and for luminosities that are not positive and finite.
public static class SnowLine
{
    public const double SolarAu = 2.7;

    // The bare scaling law, shared with anything else shaped by a star's thermal output.
    public static double? Au(double luminositySolar) =>
        luminositySolar > 0 && double.IsFinite(luminositySolar)
            ? SolarAu * Math.Sqrt(luminositySolar)
            : null;

    public static double? Of(StellarParameters star)
    {
        ArgumentNullException.ThrowIfNull(star);
        // Neutron stars and remnants never get a line, whatever luminosity they carry.
        return star.Class is StellarClass.NeutronStar or StellarClass.BlackHole ? null : Au(star.LuminositySolar);
    }
}
