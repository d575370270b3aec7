namespace GarleZa.Core.Bodies;

/// <summary>
/// Where orbits around and inside a binary stay put: the Holman &amp; Wiegert (1999) fits for the
/// critical semi-major axis, as a ratio of the pair's separation.
/// </summary>
public static class CircumbinaryStability
{
    /// <summary>
    /// The smallest stable circumbinary (P-type) orbit over the pair's semi-major axis, for the pair's
    /// eccentricity and the lighter member's mass fraction <paramref name="mu"/>.
    /// </summary>
    public static double CriticalRatio(double eccentricity, double mu)
    {
        double e = eccentricity, e2 = e * e;
        return 1.60 + 5.10 * e - 2.22 * e2 + 4.12 * mu - 4.27 * e * mu - 5.09 * mu * mu + 4.61 * e2 * mu * mu;
    }

    /// <summary>
    /// The largest stable orbit around one member (S-type) over the pair's semi-major axis, where
    /// <paramref name="mu"/> is the other member's mass fraction. Never below 0.
    /// </summary>
    public static double SatelliteCriticalRatio(double eccentricity, double mu)
    {
        double e = eccentricity, e2 = e * e;
        return Math.Max(0, 0.464 - 0.380 * mu - 0.631 * e + 0.586 * mu * e + 0.150 * e2 - 0.198 * mu * e2);
    }

    /// <summary>The smallest stable orbit radius around a barycenter, metres; 0 for any other body.</summary>
    public static double CriticalRadius(CelestialBody body)
    {
        if (!body.IsBarycenter || body.BinaryPrimary is not { Orbit: { } a } primary
            || body.BinarySecondary is not { Orbit: { } b } secondary) return 0;
        double total = primary.Mu + secondary.Mu;
        if (!(total > 0)) return 0;
        // Both members share the pair's eccentricity; their axes about the barycenter add to the separation.
        return CriticalRatio(a.Eccentricity, Math.Min(primary.Mu, secondary.Mu) / total) * (a.SemiMajorAxis + b.SemiMajorAxis);
    }

    /// <summary>How far from a barycenter its members reach, metres: each member's apoapsis plus its surface; 0 for any other body.</summary>
    public static double PairEnvelope(CelestialBody body)
    {
        if (!body.IsBarycenter) return 0;
        double envelope = 0;
        foreach (var member in new[] { body.BinaryPrimary, body.BinarySecondary })
            if (member?.Orbit is { } orbit)
                envelope = Math.Max(envelope, orbit.ApoapsisRadius + member.MaxSurfaceRadiusUpperBound);
        return envelope;
    }
}
