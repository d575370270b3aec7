using GarleZa.Core.Maths;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Follows the supplied profile within its layers; otherwise an exponential column with an optional
/// capped interior below zero. Both fade to zero at TopAltitude.
/// </summary>
public sealed class Atmosphere
{
    public const double DefaultBuoyancyMultiplier = 1.0;

    /// <summary>The body's Kármán density times its radius.</summary>
    public const double KarmanDensityRadiusProductKgPerM2 = 3.5703083999999996;

    /// <summary>Width of the fade below the column top, in local scale heights.</summary>
    public const double EdgeFadeScaleHeights = 1.0;

    public const double LegacyTemperatureK = 290.0;
    public const double EarthAirMolarMassKgPerMol = 0.0289644;
    public const double SkyOpacityFalloff = 0.55;
    public const double FullSkyOpacityScaleHeights = 2.0;
    public const double MinVisibleSkyOpacity = 0.004;
    public const double StarsHiddenSkyTops = 0.75;
    public const double StarsFullSkyTops = 1.15;

    /// <summary>
    /// Example: a radius of 6,371,000 m gives about 5.6e-7 kg/m³. Callers must pass a positive
    /// radius.
    /// </summary>
    public static double KarmanDensity(double bodyRadius) => KarmanDensityRadiusProductKgPerM2 / bodyRadius;

    /// <summary>
    /// Altitude where the exponential column decays to the body's Kármán density, at least one scale height;
    /// zero for non-positive inputs.
    /// </summary>
    public static double KarmanTopAltitude(double surfaceDensity, double scaleHeight, double bodyRadius)
    {
        if (!(surfaceDensity > 0.0 && scaleHeight > 0.0 && bodyRadius > 0.0))
        {
            return 0.0;
        }

        // Example: 1.225 kg/m³ surface density, an 8000 m scale height and Earth's radius give a
        // ratio of about 2.19e6. Its log is 14.6, so the top is about 117 km. Max keeps thin air
        // at one scale height or more.
        return Math.Max(scaleHeight, scaleHeight * DeterministicMath.Log(surfaceDensity / KarmanDensity(bodyRadius)));
    }

    public double SurfaceDensity { get; }
    public double BuoyancyMultiplier { get; }
    public bool Breathable { get; }
    public double ScaleHeight { get; }
    public double TopAltitude { get; }
    public double InteriorMaxDensity { get; }
    public double InteriorFloorAltitude { get; }
    // Surface entry FX
    public EntryFxConfig EntryFx { get; }

    /// <summary>
    /// Surface pressure (Pa) at altitude 0: the profile's surface sample when a profile is given, else the
    /// constructor's figure.
    /// </summary>
    public double SurfacePressure { get; }

    /// <summary>
    /// Mean molar mass (kg/mol): the profile definition's figure when positive; otherwise derived from surface
    /// density and pressure by the ideal-gas relation at <see cref="LegacyTemperatureK"/>; otherwise
    /// <see cref="EarthAirMolarMassKgPerMol"/>.
    /// </summary>
    public double MeanMolarMassKgPerMol { get; }

    /// <summary>The pressure/density column this atmosphere is anchored to, when one is supplied.</summary>
    public AtmosphereColumn? Profile { get; }

    /// <summary>Altitudes in metres are divided by this to get the profile's coordinate.</summary>
    public double ProfileAltitudeScale { get; }

    /// <summary>
    /// The profile's tail scale height is in profile units, so it is scaled back to metres.
    /// </summary>
    public double TraceScaleHeight => Profile?.TailScaleHeight * ProfileAltitudeScale ?? ScaleHeight;

    private readonly double _interiorCapAltitude;
    private readonly double _edgeFadeStart;
    private readonly double _edgeFadeInvWidth;

    public Atmosphere(
        double surfaceDensity,
        double scaleHeight,
        double topAltitude,
        double interiorMaxDensity = 0.0,
        double interiorFloorAltitude = 0.0,
        EntryFxConfig? entryFx = null,
        double buoyancyMultiplier = DefaultBuoyancyMultiplier,
        bool breathable = false,
        double surfacePressure = 0.0,
        AtmosphereColumn? profile = null,
        double profileAltitudeScale = 1.0)
    {
        // Checked first, because it divides every altitude handed to the profile.
        if (!double.IsFinite(profileAltitudeScale) || profileAltitudeScale <= 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(profileAltitudeScale));
        }

        Profile = profile;
        ProfileAltitudeScale = profileAltitudeScale;

        // Zero is the legitimate vacuum sentinel; negatives and non-finite input are the thing rejected.
        if (!double.IsFinite(surfacePressure) || surfacePressure < 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(surfacePressure));
        }

        // A profile overrides the given pressure. The argument is still validated even when
        // unused.
        SurfacePressure = profile?.Sample(0.0).PressurePa ?? surfacePressure;

        if (!double.IsFinite(buoyancyMultiplier) || buoyancyMultiplier < 0.0)
        {
            throw new ArgumentOutOfRangeException(nameof(buoyancyMultiplier));
        }

        BuoyancyMultiplier = buoyancyMultiplier;
        Breathable = breathable;
        EntryFx = entryFx ?? EntryFxConfig.Default;
        // Likewise, a profile's surface sample replaces the surfaceDensity argument.
        SurfaceDensity = profile?.Sample(0.0).DensityKgPerM3 ?? surfaceDensity;

        ScaleHeight = scaleHeight;
        TopAltitude = topAltitude;
        InteriorMaxDensity = interiorMaxDensity;
        InteriorFloorAltitude = interiorFloorAltitude;

        // Published molar mass first, then the ideal-gas derivation (universal gas constant in J/(mol*K)),
        // then Earth air.
        var publishedMolarMass = profile?.Definition.MolarMassKgPerMol;
        // Example: 1.225 × 8.314 × 290 / 101325 ≈ 0.0292 kg/mol.
        MeanMolarMassKgPerMol = publishedMolarMass is > 0.0
            ? publishedMolarMass.Value
            : SurfacePressure > 0.0 && SurfaceDensity > 0.0
                ? SurfaceDensity * 8.31446261815324 * LegacyTemperatureK / SurfacePressure
                : EarthAirMolarMassKgPerMol;

        // Solve for the altitude where the exponential curve reaches the interior cap.
        _interiorCapAltitude = interiorMaxDensity > 0.0 && SurfaceDensity > 0.0 && scaleHeight > 0.0
            ? -scaleHeight * Math.Log(interiorMaxDensity / SurfaceDensity)
            : 0.0;

        // The edge fade runs one local scale height below the top, clipped to half the column.
        double fadeExtent = Math.Min(LocalScaleHeightAt(topAltitude) * EdgeFadeScaleHeights, topAltitude * 0.5);
        // With no positive extent, the inverse width is zero, so EdgeFade drops straight to 0
        // above the top.
        _edgeFadeStart = fadeExtent > 0.0 ? topAltitude - fadeExtent : topAltitude;
        _edgeFadeInvWidth = fadeExtent > 0.0 ? 1.0 / fadeExtent : 0.0;
    }

    /// <summary>
    /// The profile's local scale height at an altitude, from the density ratio over a short step below it;
    /// falls back to <see cref="ScaleHeight"/> without a profile or when the result is not finite and positive.
    /// </summary>
    private double LocalScaleHeightAt(double altitude)
    {
        if (Profile == null || !(altitude > 0.0))
        {
            return ScaleHeight;
        }

        // The step is 1% of altitude, kept within [1, 1000] m. At 50 km it is 500 m, and H = step
        // / ln(below / above).
        var step = Math.Max(1.0, Math.Min(1000.0, altitude * 0.01));
        var above = Profile.Sample(altitude / ProfileAltitudeScale).DensityKgPerM3;
        var below = Profile.Sample((altitude - step) / ProfileAltitudeScale).DensityKgPerM3;
        var scale = step / Math.Log(below / above);
        // Zero or equal densities make the scale infinite or NaN, so the fallback applies.
        return double.IsFinite(scale) && scale > 0.0 ? scale : ScaleHeight;
    }

    /// <summary>
    /// Smoothstep fade from 1 at the start of the fade band down to 0 at the column top.
    /// </summary>
    private double EdgeFade(double altitude)
    {
        if (altitude <= _edgeFadeStart)
        {
            return 1.0;
        }

        double t = (TopAltitude - altitude) * _edgeFadeInvWidth;
        if (t <= 0.0)
        {
            return 0.0;
        }

        if (t >= 1.0)
        {
            return 1.0;
        }

        return t * t * (3.0 - (2.0 * t));
    }

    /// <summary>
    /// Altitude where the column's density falls to the body's <see cref="KarmanDensity"/>, found by bisection
    /// to 0.01 m; NaN when the surface is already below it or the column is still above it at the ceiling.
    /// </summary>
    public double KarmanAltitude(double bodyRadius, double searchCeiling)
    {
        // Ignores the edge fade and the column top, so the bisection sees the unfaded curve.
        double Raw(double h) => Profile == null
            ? SurfaceDensity * Math.Exp(-h / ScaleHeight)
            : Profile.Sample(h / ProfileAltitudeScale).DensityKgPerM3;

        var target = KarmanDensity(bodyRadius);
        // NaN or infinite targets also land here and return NaN.
        if (!(Raw(0.0) >= target))
        {
            return double.NaN;
        }

        if (Raw(searchCeiling) > target) // no karman line below the ceiling
        {
            return double.NaN;
        }

        const double Resolution = 0.01;
        double lo = 0.0;
        double hi = searchCeiling;
        // Eighty halvings bound the loop. A 1,000 km ceiling reaches 0.01 m after 27.
        for (var i = 0; i < 80 && hi - lo > Resolution; i++)
        {
            var mid = 0.5 * (lo + hi);
            if (Raw(mid) > target)
            {
                lo = mid;
            }
            else
            {
                hi = mid;
            }
        }

        return 0.5 * (lo + hi);
    }

    public double DensityAtAltitude(double altitude)
    {
        // The profile governs from its lowest layer, scaled to metres, upward; its definition must
        // hold at least one layer. Below that layer, the interior and exponential model applies.
        if (Profile != null && altitude >= Profile.Definition.Layers[0].AltitudeMetres * ProfileAltitudeScale)
        {
            return ContainsAltitude(altitude)
                ? Profile.Sample(altitude / ProfileAltitudeScale).DensityKgPerM3 * EdgeFade(altitude)
                : 0.0;
        }

        if (altitude < 0.0)
        {
            if (InteriorMaxDensity <= 0.0)
            {
                return 0.0;
            }

            if (altitude <= _interiorCapAltitude)
            {
                return InteriorMaxDensity;
            }

            // Between the cap altitude and zero, density rises above the surface value as altitude
            // goes negative.
            return SurfaceDensity * Math.Exp(-altitude / ScaleHeight);
        }

        // Exactly zero returns the surface density without applying the fade.
        if (altitude == 0.0)
        {
            return SurfaceDensity;
        }

        return altitude >= TopAltitude
            ? 0.0
            : ExponentialDensityAtAltitude(altitude) * EdgeFade(altitude);
    }

    /// <summary>
    /// The profile's pressure within the column; otherwise the surface pressure scaled by the density ratio.
    /// </summary>
    public double PressureAtAltitude(double altitude)
    {
        if (Profile != null && altitude >= Profile.Definition.Layers[0].AltitudeMetres * ProfileAltitudeScale)
        {
            if (!ContainsAltitude(altitude))
            {
                return 0.0;
            }

            // The density fade carries through on pressure.
            return Profile.Sample(altitude / ProfileAltitudeScale).PressurePa * EdgeFade(altitude);
        }

        // Without the profile branch, pressure follows the density ratio, so it inherits the
        // interior cap and the edge fade.
        return SurfaceDensity > 0.0 ? SurfacePressure * (DensityAtAltitude(altitude) / SurfaceDensity) : 0.0;
    }

    public AtmosphereSample SampleAtAltitude(double altitude)
    {
        if (Profile != null && ContainsAltitude(altitude)
            && altitude >= Profile.Definition.Layers[0].AltitudeMetres * ProfileAltitudeScale)
        {
            // Only pressure and density are faded; the sample's other fields pass through.
            AtmosphereSample sample = Profile.Sample(altitude / ProfileAltitudeScale);
            double fade = EdgeFade(altitude);
            if (!(fade >= 1.0))
            {
                return sample with
                {
                    PressurePa = sample.PressurePa * fade,
                    DensityKgPerM3 = sample.DensityKgPerM3 * fade,
                };
            }

            return sample;
        }

        double pressure = PressureAtAltitude(altitude);
        double transmission = 1.0;
        if (Profile != null)
        {
            if (altitude < Profile.Definition.Layers[0].AltitudeMetres * ProfileAltitudeScale)
            {
                // Below the profile's lowest layer, transmission is extrapolated from that layer's sample.
                AtmosphereSample capSample = Profile.Sample(Profile.Definition.Layers[0].AltitudeMetres);
                // The exponent is at least 1, so transmission never exceeds the cap sample's. For
                // example, 0.9 at twice the cap pressure gives 0.81.
                transmission = capSample.PressurePa > 0.0
                    ? Math.Pow(capSample.SolarTransmission, Math.Max(1.0, pressure / capSample.PressurePa))
                    : capSample.SolarTransmission;
            }
        }

        // The fallback sample uses the legacy temperature and zeros for the two unmodelled fields.
        return new AtmosphereSample(
            LegacyTemperatureK,
            pressure,
            DensityAtAltitude(altitude),
            0.0,
            0.0,
            transmission);
    }

    /// <summary>
    /// Density for trace effects: the profile's unfaded density at and above zero, else the exponential curve.
    /// </summary>
    public double TraceDensityAtAltitude(double altitude)
    {
        // Below zero this is always zero, because the exponential path returns zero for negative
        // altitudes.
        return Profile == null || !(altitude >= 0.0)
            ? ExponentialDensityAtAltitude(altitude)
            : Profile.Sample(altitude / ProfileAltitudeScale).DensityKgPerM3;
    }

    internal bool TraceThinsAbove(double altitude)
        => altitude >= 0.0 && (Profile == null || Profile.ThinsAbove(altitude / ProfileAltitudeScale));

    /// <summary>
    /// Density scaled by <see cref="BuoyancyMultiplier"/>; zero outside the column.
    /// </summary>
    public double BuoyantDensityAtAltitude(double altitude)
    {
        // Below the floor or at and above the top, there is no buoyancy even where
        // DensityAtAltitude is non-zero.
        if (!ContainsAltitude(altitude))
        {
            return 0.0;
        }
        return DensityAtAltitude(altitude) * BuoyancyMultiplier;
    }

    public double ExponentialDensityAtAltitude(double altitude)
    {
        // With a profile, altitudes at or above zero read the profile, not the exponential curve.
        if (Profile != null && altitude >= 0.0)
        {
            return Profile.Sample(altitude / ProfileAltitudeScale).DensityKgPerM3;
        }

        if (altitude < 0.0)
        {
            return 0.0;
        }

        if (altitude == 0.0)
        {
            return SurfaceDensity;
        }

        if (SurfaceDensity <= 0.0 || ScaleHeight <= 0.0)
        {
            return 0.0;
        }

        var density = SurfaceDensity * Math.Exp(-altitude / ScaleHeight);
        // Underflow at great heights ends as zero rather than a denormal or NaN.
        if (!double.IsFinite(density) || density <= 0.0)
        {
            return 0.0;
        }
        return density;
    }

    /// <summary>
    /// Pressure relative to sea level: one at and below sea level, the exponential tail above, zero at and past
    /// the column top.
    /// </summary>
    public double PressureRatioAtAltitude(double altitude)
    {
        if (Profile != null)
        {
            // A zero surface pressure gives a ratio of zero above ground rather than a division by
            // zero.
            return altitude <= 0.0 ? 1.0 : SurfacePressure > 0.0 ? PressureAtAltitude(altitude) / SurfacePressure : 0.0;
        }

        if (altitude <= 0.0)
        {
            return 1.0;
        }

        return altitude >= TopAltitude ? 0.0 : Math.Exp(-altitude / ScaleHeight) * EdgeFade(altitude);
    }

    public bool ContainsAltitude(double altitude)
    {
        // The interior floor counts only when an interior density is set; otherwise the floor is
        // the surface. The top is exclusive.
        var floor = InteriorMaxDensity > 0.0 ? InteriorFloorAltitude : 0.0;
        return altitude >= floor && altitude < TopAltitude;
    }

    public static double VisibleSkyTopAltitude(double scaleHeight, double topAltitude)
    {
        if (!(scaleHeight > 0.0))
        {
            return topAltitude;
        }

        // Example: about 12.04 scale heights, or 96 km at H = 8000 m, unless the column top is
        // lower.
        return Math.Min(topAltitude, scaleHeight * VisibleSkyFadeEndScaleHeights);
    }

    public double VisibleSkyTop => VisibleSkyTopAltitude(ScaleHeight, TopAltitude);

    /// <summary>
    /// Sky opacity at an altitude: full up to two scale heights (at most half the column), then blending into an
    /// exponential thinning that reaches zero at the column top.
    /// </summary>
    public double SkyOpacityAtAltitude(double altitude)
    {
        if (altitude >= TopAltitude)
        {
            return 0.0;
        }

        if (ScaleHeight <= 0.0)
        {
            return 1.0;
        }

        // Full opacity for two scale heights, never past half the column.
        var fullSkyAbove = Math.Min(FullSkyOpacityScaleHeights * ScaleHeight, 0.5 * TopAltitude);
        if (altitude <= fullSkyAbove)
        {
            return 1.0;
        }

        var opticalDepth = Math.Exp(-SkyOpacityFalloff * altitude / ScaleHeight);
        var fullDepth = Math.Exp(-SkyOpacityFalloff * fullSkyAbove / ScaleHeight);
        var topDepth = Math.Exp(-SkyOpacityFalloff * TopAltitude / ScaleHeight);
        // Normalised so it is 1 at fullSkyAbove and 0 at the column top.
        var thinningRange = (opticalDepth - topDepth) / (fullDepth - topDepth);
        var blendEnd = Math.Min(fullSkyAbove + (2.0 * ScaleHeight), TopAltitude);
        // The smoothstep over two scale heights keeps the opacity continuous where the full band
        // ends.
        var t = Math.Min(1.0, (altitude - fullSkyAbove) / (blendEnd - fullSkyAbove));
        var blend = t * t * (3.0 - (2.0 * t));
        return 1.0 - (blend * (1.0 - thinningRange));
    }

    /// <summary>Altitude at or below which stars are hidden.</summary>
    public double StarsHiddenUntil => VisibleSkyTop * StarsHiddenSkyTops;

    /// <summary>Altitude from which stars are at full brightness.</summary>
    public double StarsFullFrom => VisibleSkyTop * StarsFullSkyTops;

    /// <summary>How bright a star renders for a ray reaching <paramref name="reachAltitude"/>: zero up to
    /// <see cref="StarsHiddenUntil"/>, smoothstep up to full at <see cref="StarsFullFrom"/>.</summary>
    public double StarBrightnessForReach(double reachAltitude)
    {
        // With no scale height, stars always show fully.
        if (ScaleHeight <= 0.0)
        {
            return 1.0;
        }

        var occludedUntil = StarsHiddenUntil;
        // Written as !(x > y) so a NaN reach counts as hidden.
        if (!(reachAltitude > occludedUntil))
        {
            return 0.0;
        }

        var clearAt = StarsFullFrom;
        if (reachAltitude >= clearAt)
        {
            return 1.0;
        }

        // Example: a visible sky top of 100 km hides stars to 75 km and shows them fully from 115
        // km. A reach of 95 km gives 0.5.
        var fraction = (reachAltitude - occludedUntil) / (clearAt - occludedUntil);
        return fraction * fraction * (3.0 - (2.0 * fraction));
    }

    /// <summary>Sky opacity at which the star glare is full.</summary>
    public const double StarGlareFullOpacity = 0.1;

    /// <summary>Sky opacity at or below which there is no star glare.</summary>
    public const double StarGlareClearOpacity = 0.02;

    public double StarGlareAtAltitude(double altitude)
        => StarGlareForOpacity(SkyOpacityAtAltitude(altitude));

    /// <summary>Smoothstep from zero at <see cref="StarGlareClearOpacity"/> to one at
    /// <see cref="StarGlareFullOpacity"/>.</summary>
    public static double StarGlareForOpacity(double skyOpacity)
    {
        // 0.08 is StarGlareFullOpacity − StarGlareClearOpacity. An opacity of 0.06 gives 0.5.
        var t = Math.Clamp((skyOpacity - StarGlareClearOpacity) / 0.08, 0.0, 1.0);
        return t * t * (3.0 - (2.0 * t));
    }

    public double StarVisibilityAtAltitude(double altitude)
        => (1.0 - SkyOpacityAtAltitude(altitude)) * (1.0 - StarGlareAtAltitude(altitude));

    /// <summary>
    /// About 2 + 5.52 / 0.55 ≈ 12.04. Past the two full scale heights, exp(−0.55·h/H) falls by
    /// 250×, to 0.004.
    /// </summary>
    public static readonly double VisibleSkyFadeEndScaleHeights = 2.0 + (Math.Log(250.0) / SkyOpacityFalloff);
}
