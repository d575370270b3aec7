using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Bodies;

/// <summary>
/// The coast detail a body asks for: its strength, roughness, an optional fixed seed and its flat
/// zones. Its <see cref="SeedFor"/> gives the seed a body that leaves <c>seed</c> unset is given.
/// </summary>
public sealed record CoastDetailDef : IEquatable<CoastDetailDef>
{
    public const double DefaultAmplitude = 1;
    /// <summary>
    /// IsValid's messages spell out this bound and the flat zone radius bound, so change them
    /// together.
    /// </summary>
    public const double MaximumAmplitude = 2;
    public const double DefaultRoughness = 0.5;
    public const double MaximumFlatZoneRadiusMetres = 1e6;

    /// <summary>The defaults a body that names no <c>coastDetail</c> block gets.</summary>
    public static readonly CoastDetailDef Default = new();

    /// <summary>
    /// The detail's strength; it scales the cap the detail may move the coastline by. Must be from
    /// <c>0</c> to <see cref="MaximumAmplitude"/>.
    /// </summary>
    public double Amplitude { get; init; } = DefaultAmplitude;

    /// <summary>
    /// How much of the finer octaves is kept, from <c>0</c> (least) to <c>1</c> (most). Must be from
    /// <c>0</c> to <c>1</c>.
    /// </summary>
    public double Roughness { get; init; } = DefaultRoughness;

    /// <summary>
    /// The fixed seed, or <c>null</c> to derive one from the body's id.
    /// </summary>
    public int? Seed { get; init; }

    /// <summary>
    /// The places where the detail is flattened.
    /// </summary>
    public IReadOnlyList<CoastFlatZone> FlatZones { get; init; } = Array.Empty<CoastFlatZone>();

    /// <summary>Whether these are the defaults <see cref="Default"/> spells out.</summary>
    public bool IsDefault =>
        Amplitude == DefaultAmplitude && Roughness == DefaultRoughness && !Seed.HasValue && FlatZones.Count == 0;

    /// <summary>Whether every part of this definition holds the bounds it names.</summary>
    public bool IsValid(out string error)
    {
        error = "";
        // NaN fails every comparison and would otherwise pass, so the IsFinite checks are needed.
        // Only the first failing rule is reported.
        if (!double.IsFinite(Amplitude) || Amplitude < 0 || Amplitude > MaximumAmplitude)
            error = "amplitude must be from 0 to 2";
        else if (!double.IsFinite(Roughness) || Roughness < 0 || Roughness > 1)
            error = "roughness must be from 0 to 1";
        else
            foreach (CoastFlatZone flatZone in FlatZones)
                if (!double.IsFinite(flatZone.AngleRad)
                    || !double.IsFinite(flatZone.RadiusMetres)
                    || flatZone.RadiusMetres <= 0
                    || flatZone.RadiusMetres > MaximumFlatZoneRadiusMetres)
                {
                    error = "flatZones need a finite angleRad and a radiusMetres from 0 to 1000000";
                    break;
                }

        return error.Length == 0;
    }

    /// <summary>The seed a body with this definition and <paramref name="bodyId"/> builds a detail from.</summary>
    public int SeedFor(string bodyId)
    {
        if (Seed is { } seed)
            return seed;

        // FNV-1a over UTF-16 code units, with uint arithmetic wrapping modulo 2^32.
        // string.GetHashCode is randomised per process in .NET, whereas this gives an id the same
        // seed on every run.
        uint hash = 2166136261;
        foreach (char c in bodyId)
        {
            hash ^= c;
            hash *= 16777619;
        }

        // Masking the sign bit keeps derived seeds non-negative. An explicit Seed is returned as
        // it is and may be negative.
        return (int)(hash & 0x7fffffff);
    }
}

/// <summary>
/// The deterministic fractal detail added to a body's coastline signed distance.
/// </summary>
public sealed class CoastDetail
{
    /// <summary>The version of the generation algorithm.</summary>
    public const int AlgorithmVersion = 1;

    /// <summary>
    /// The most octaves a detail has.
    /// </summary>
    public const int MaxOctaves = 12;

    /// <summary>An octave is added only while the texel size, halved per octave, is at least this many metres.</summary>
    public const double MinCellMetres = 10;

    internal const double Beta = 0.2;

    /// <summary>The cap as a multiple of the first octave's amplitude.</summary>
    internal const double CapPerFirstOctave = 1.25;

    internal const double RuggednessCellTexels = 4;

    /// <summary>
    /// How far the ruggedness noise scales the summed octaves up or down.
    /// </summary>
    internal const double RuggednessSpan = 0.6;

    /// <summary>
    /// Gradient lengths between which the detail is blended from none to full.
    /// </summary>
    private const double GradientFadeLow = 0.25;

    private const double GradientFadeHigh = 0.6;

    internal const double DepthFullBands = 4;
    internal const double DepthZeroBands = 8;

    public const double PracticalSlope = 60;

    /// <summary>
    /// Pythagorean triples (x, y, hypotenuse), each an exact rational rotation: one per octave,
    /// the last for the ruggedness.
    /// </summary>
    private static readonly int[,] Rotations = new int[,]
    {
        { 165,   52, 173 },
        { -77,   36,  85 },
        { 259, -660, 709 },
        {  51,  140, 149 },
        {-273, -136, 305 },
        { 221,  -60, 229 },
        { -56,   90, 106 },
        { -11,  -60,  61 },
        {   8,    6,  10 },
        {-360,   38, 362 },
        {  65,  -72,  97 },
        {   0,    2,  2 },
        {-207, -224, 305 },
    };

    private readonly Octave[] _octaves;
    private readonly Octave _ruggedness;

    /// <summary>
    /// Each flat zone's centre, inner radius and outer radius, in texels.
    /// </summary>
    private readonly double[] _zoneX;

    private readonly double[] _zoneY;
    private readonly double[] _zoneInner;
    private readonly double[] _zoneOuter;

    /// <param name="rimRadiusMetres">
    /// The rim's radius the depth factor fades the detail in from, or 0 for no depth condition.
    /// </param>
    /// <param name="centreTexel">The texel coordinate of the centre the depth factor is measured from.</param>
    internal CoastDetail(
        CoastDetailDef definition,
        int seed,
        double metresPerTexel,
        double distanceRangePixels,
        ReadOnlySpan<Vec2D> zoneCentresTexels,
        ReadOnlySpan<double> zoneRadiiTexels,
        double rimRadiusMetres = 0,
        double centreTexel = 0)
    {
        Definition = definition;
        Seed = seed;
        MetresPerTexel = metresPerTexel;
        DistanceRangePixels = distanceRangePixels;

        // This local beta is the per-octave falloff, not the constant Beta. Roughness 0 gives 1.1
        // and Roughness 1 gives 0.6, and octave k's amplitude is the first's times 2^(-k * beta).
        // At the default 0.5, beta is 0.85 and the second octave is about 0.55 of the first.
        double beta = 1.1 - 0.5 * definition.Roughness;
        // The first octave's amplitude. Amplitude 1 at 100 m per texel gives 20 m, a CapMetres of
        // 25 m and a band of 50 m.
        double capMetres = Beta * definition.Amplitude * metresPerTexel;
        int count = 0;
        // At 100 m per texel the loop passes 100, 50, 25 and 12.5 and gives 4 octaves. A grid
        // finer than 10 m per texel, or an Amplitude of 0, gives none, which disables the detail.
        if (capMetres > 0)
            while (count < MaxOctaves && DeterministicMath.ScaleB(metresPerTexel, -count) >= MinCellMetres)
                count++;

        _octaves = new Octave[count];          // count <= MaxOctaves
        uint branchSeed = unchecked((uint)seed);
        for (int k = 0; k < count; k++)
        {
            double amplitude = capMetres * DeterministicMath.Pow(2.0, -k * beta);
            // Octave k's frequency is 8 * 2^k, doubling per octave as its amplitude falls.
            double scale = DeterministicMath.ScaleB(8, k);
            _octaves[k] = Make(k, scale, amplitude, branchSeed);
        }

        // The ruggedness takes the last Rotations row, and octaves use rows 0 to MaxOctaves - 1.
        // Rotations must therefore keep MaxOctaves + 1 rows.
        _ruggedness = Make(Rotations.GetLength(0) - 1, 2, 1, branchSeed);

        CapMetres = count > 0 ? CapPerFirstOctave * capMetres : 0;
        CentreTexel = centreTexel;
        // Full detail starts four bands inside the rim, and none is left eight bands inside it. A
        // 10000 m rim with a 50 m band gives 9800 m and 9600 m. A rim within four bands of the
        // centre clamps the full radius to 0, which DepthFactor reads as no depth condition.
        DepthFullRadiusMetres = rimRadiusMetres > 0 ? Math.Max(0, rimRadiusMetres - DepthFullBands * 2 * CapMetres) : 0;
        DepthZeroRadiusMetres = rimRadiusMetres > 0 ? Math.Max(0, rimRadiusMetres - DepthZeroBands * 2 * CapMetres) : 0;

        _zoneX = new double[zoneCentresTexels.Length];
        _zoneY = new double[zoneCentresTexels.Length];
        _zoneInner = new double[zoneCentresTexels.Length];
        _zoneOuter = new double[zoneCentresTexels.Length];
        for (int k = 0; k < zoneCentresTexels.Length; k++)
        {
            _zoneX[k] = zoneCentresTexels[k].X;
            _zoneY[k] = zoneCentresTexels[k].Y;
            // zoneRadiiTexels is indexed by the centres' count, so it must be at least that long.
            // Each zone's ramp runs from its radius to twice it.
            _zoneInner[k] = zoneRadiiTexels[k];
            _zoneOuter[k] = zoneRadiiTexels[k] * 2;
        }

        double noiseSlope = 0;
        for (int k = 0; k < count; k++)
            noiseSlope += _octaves[k].Amplitude * _octaves[k].Scale / metresPerTexel;
        // 1.6 is 1 + RuggednessSpan, the upper end of the ruggedness scaling.
        noiseSlope *= Math.Sqrt(2) * CoastDetailNoise.MaxStepPerTexel * 1.6;
        NoiseSlopeBound = noiseSlope;
    }

    private static Octave Make(int k, double scale, double amplitude, uint seed)
    {
        double f = Rotations[k, 2];

        // Phases are spread over a 512-wide span.
        uint offsetHash = CoastDetailNoise.Hash((uint)k, 0x5eed, seed);

        // Dividing by the hypotenuse makes cos and sin a unit pair, so the rotation does not
        // stretch the octave. The hash's low and high 16 bits give the two offsets, so 0x8000
        // becomes 256. The seed and the row index both feed the hash, so changing either moves the
        // phases.
        return new Octave(
            scale,
            amplitude,
            Rotations[k, 0] / f,
            Rotations[k, 1] / f,
            (offsetHash & 0xffff) / 65536.0 * 512.0,
            (offsetHash >> 16) / 65536.0 * 512.0);
    }

    /// <summary>The definition these octaves were made from.</summary>
    public CoastDetailDef Definition { get; }

    /// <summary>
    /// The centre the depth factor is measured from, in texels.
    /// </summary>
    public double CentreTexel { get; }

    /// <summary>
    /// From this distance from the centre outward the detail is full; <c>0</c> is no depth condition.
    /// </summary>
    public double DepthFullRadiusMetres { get; }

    /// <summary>Within this distance from the centre the detail is gone.</summary>
    public double DepthZeroRadiusMetres { get; }

    /// <summary>The seed the octaves' positions and phases are derived from.</summary>
    public int Seed { get; }

    /// <summary>The grid's resolution, metres per texel.</summary>
    public double MetresPerTexel { get; }

    /// <summary>
    /// The distance field's range, in pixels.
    /// </summary>
    public double DistanceRangePixels { get; }

    /// <summary>The number of octaves -- <c>0</c> when the cap is zero.</summary>
    public int OctaveCount => _octaves.Length;

    /// <summary>Whether this body gets any detail -- false when there are no octaves.</summary>
    public bool IsEnabled => _octaves.Length > 0;

    /// <summary>The most the detail can move the reading either way, in metres.</summary>
    public double CapMetres { get; }

    /// <summary>The signed-distance band either side of zero the reading can be moved in, in metres.</summary>
    public double BandMetres => 2 * CapMetres;   // see Distance

    /// <summary>
    /// A bound on the slope of the summed octaves, per texel.
    /// </summary>
    public double NoiseSlopeBound { get; }

    internal int ZoneCount => _zoneX.Length;
    internal ReadOnlySpan<Octave> Octaves => _octaves;
    internal Octave Ruggedness => _ruggedness;

    /// <summary>
    /// This compares every derived value rather than Definition, so two definitions that build the
    /// same octaves and zones count as the same. double.Equals treats NaN as equal to NaN, unlike
    /// ==.
    /// </summary>
    internal bool SameFunction(CoastDetail other)
    {
        if (ReferenceEquals(this, other))
            return true;

        return Seed == other.Seed
            && MetresPerTexel.Equals(other.MetresPerTexel)
            && DistanceRangePixels.Equals(other.DistanceRangePixels)
            && CentreTexel.Equals(other.CentreTexel)
            && DepthFullRadiusMetres.Equals(other.DepthFullRadiusMetres)
            && DepthZeroRadiusMetres.Equals(other.DepthZeroRadiusMetres)
            && CapMetres.Equals(other.CapMetres)
            && NoiseSlopeBound.Equals(other.NoiseSlopeBound)
            && _ruggedness.Equals(other._ruggedness)
            && _octaves.AsSpan().SequenceEqual(other._octaves)
            && _zoneX.AsSpan().SequenceEqual(other._zoneX)
            && _zoneY.AsSpan().SequenceEqual(other._zoneY)
            && _zoneInner.AsSpan().SequenceEqual(other._zoneInner)
            && _zoneOuter.AsSpan().SequenceEqual(other._zoneOuter);
    }

    internal void Zone(int index, out double x, out double y, out double inner, out double outer)
    {
        x = _zoneX[index];
        y = _zoneY[index];
        inner = _zoneInner[index];
        outer = _zoneOuter[index];
    }

    /// <summary>
    /// A Lipschitz bound for the detailed reading, given the coarse field's slope.
    /// </summary>
    public double LipschitzBound(double coarseSlope)
    {
        // Coarse slope 1 and NoiseSlopeBound 2 give 1.5 * (1 + 6 + 4) + 1 = 17.5.
        return 1.5 * (coarseSlope + 3 * NoiseSlopeBound + 4) + 1;
    }

    /// <summary>
    /// The Lipschitz bound of the detailed reading in pixel units, from the coarse field's slope and
    /// curvature bounds at <paramref name="texelsPerMetre"/>.
    /// </summary>
    internal double DistanceLipschitz(WaterMap2D field, double slope, double curvature, double texelsPerMetre)
    {
        double texelsPerMetre1 = texelsPerMetre;               // texels per metre
        double metresPerTexel1 = MetresPerTexel;               // metres per texel
        double metersPerPixel = DistanceRangePixels;

        // Outside the assumptions there is no finite bound.
        if (!LipschitzAssumptionsHold(field) )
            return double.PositiveInfinity;

        // The coarse reading's own slope.
        double exact = metersPerPixel * metresPerTexel1 * texelsPerMetre1 * slope;
        if (_octaves.Length == 0)   // the reading is the base's alone
            return exact;

        double cap = CapMetres;
        double band = BandMetres;
        double gradient = metersPerPixel * curvature * texelsPerMetre1;
        const double twoTexels = 4;
        double displacementBound = texelsPerMetre1 + 4 * exact / metresPerTexel1
            + band / metresPerTexel1 * twoTexels * twoTexels * gradient;
        double noiseBound = NoiseSumSlopePerTexel();

        double featherStep = 3 / 0.7 * gradient;
        double depthStep = FlatSlopePerTexel() * displacementBound;
        double reentryStep = metersPerPixel * metresPerTexel1 / (2 * cap)
            * Math.Sqrt(2) * field.MaxSampleStep
            * (displacementBound + 2 * cap / metresPerTexel1 * twoTexels * gradient);
        double cappedTerms = noiseBound * displacementBound + cap * (featherStep + depthStep + reentryStep);
        double taperTerms = 1.5 * exact;

        // The depth condition's ramp's slope, where there is one.
        double depthRamp = DepthFullRadiusMetres > 0 && DepthFullRadiusMetres > DepthZeroRadiusMetres
            ? 1.5 / (DepthFullRadiusMetres - DepthZeroRadiusMetres)
                * metresPerTexel1 * texelsPerMetre1 * cap
            : 0;
        return exact + taperTerms + depthRamp + cappedTerms;
    }

    /// <summary>
    /// A bound on the slope of the summed octaves and their ruggedness scaling, per texel.
    /// </summary>
    internal double NoiseSumSlopePerTexel()
    {
        double noiseCellSlope = Math.Sqrt(2) * CoastDetailNoise.MaxStepPerTexel;
        double noiseDerivative = 0;
        double terms = 0;

        for (int k = 0; k < _octaves.Length; k++)
        {
            noiseDerivative += Math.Abs(_octaves[k].Amplitude);
            terms += Math.Abs(_octaves[k].Amplitude) * noiseCellSlope * Math.Abs(_octaves[k].Scale);
        }

        return (1 + Math.Abs(RuggednessSpan)) * terms
            + noiseDerivative * Math.Abs(RuggednessSpan) * noiseCellSlope * Math.Abs(_ruggedness.Scale);
    }

    /// <summary>
    /// Whether <see cref="DistanceLipschitz"/>'s assumptions hold for this detail and
    /// <paramref name="field"/>.
    /// </summary>
    internal bool LipschitzAssumptionsHold(WaterMap2D field)
        => BandMetres == 2 * CapMetres
            && (DepthFullRadiusMetres <= 0 || DepthFullRadiusMetres > DepthZeroRadiusMetres)
            && DistanceRangePixels == field.DistanceRangePixels
            && double.IsFinite(MetresPerTexel) && MetresPerTexel > 0
            && (CapMetres > 0 || !IsEnabled);

    /// <summary>
    /// The flat zones' ramps' slopes per texel, summed.
    /// </summary>
    internal double FlatSlopePerTexel()
    {
        // A smoothstep's steepest slope is 1.5 over its width, at its midpoint. The 1.5 here, in
        // Taper's term and in the depth ramp, comes from that. With outer = 2 * inner, each zone
        // adds 1.5 / inner.
        double slope = 0;
        for (int k = 0; k < _zoneX.Length; k++)
            slope += 1.5 / (_zoneOuter[k] - _zoneInner[k]);
        return slope;
    }

    /// <summary>
    /// The signed distance at a texel with the detail added, in metres; <paramref name="coarse"/> is
    /// the reading without it. Outside <see cref="BandMetres"/> either way the coarse reading is
    /// returned as it is.
    /// </summary>
    public double Distance(WaterMap2D field, double tx, double ty, out double coarse)
    {
        // Normalized readings times this are metres, so 4 pixels at 100 m per texel is 400 m.
        double range = DistanceRangePixels * MetresPerTexel;
        if (_octaves.Length == 0)   // no octaves: the coarse reading alone
        {
            coarse = field.NormalizedAtTexel(tx, ty) * range;
            return coarse;
        }

        // The read below fills cell and GradientAt reuses it, so the read must come first.
        coarse = field.NormalizedAtTexel(tx, ty, out WaterMap2D.TexelCell cell) * range;

        double magnitude = Math.Abs(coarse);
        // Taper is already 0 at BandMetres, so this exit changes no result. It also passes a NaN
        // or infinite reading through untouched.
        if (magnitude >= BandMetres || !double.IsFinite(coarse))
            return coarse;

        double depth = DepthFactor(tx, ty);
        if (depth <= 0)
            return coarse;

        field.GradientAt(ref cell, out double gx, out double gy);
        // This puts the gradient in the same units as coarse / MetresPerTexel, which the step in
        // Displacement relies on.
        gx *= DistanceRangePixels;
        gy *= DistanceRangePixels;

        return coarse + Taper(magnitude) * depth * Displacement(field, tx, ty, coarse, gx, gy);
    }

    /// <summary>
    /// The depth factor: <c>1</c> at or beyond <see cref="DepthFullRadiusMetres"/> from the centre,
    /// <c>0</c> within <see cref="DepthZeroRadiusMetres"/>, smoothly blended between.
    /// </summary>
    internal double DepthFactor(double tx, double ty)
    {
        if (DepthFullRadiusMetres <= 0)
            return 1;   // no depth condition
        // The centre sits at (CentreTexel, CentreTexel). Distances are compared squared, so a
        // square root is taken only on the ramp.
        double texelx = (tx - CentreTexel) * MetresPerTexel, texely = (ty - CentreTexel) * MetresPerTexel;
        double distanceSquared = texelx * texelx + texely * texely;
        return distanceSquared >= DepthFullRadiusMetres * DepthFullRadiusMetres
            ? 1
            : distanceSquared <= DepthZeroRadiusMetres * DepthZeroRadiusMetres
                ? 0
                : Smoothstep(DepthZeroRadiusMetres, DepthFullRadiusMetres, Math.Sqrt(distanceSquared));
    }

    /// <summary>The taper over the reading's magnitude: <c>1</c> up to the cap, falling smoothly to
    /// <c>0</c> at twice the cap.</summary>
    internal double Taper(double magnitude)
    {
        // A reading of 1.5 caps tapers to 0.5. CapMetres is positive whenever there are octaves,
        // and this is only reached then.
        double k = (magnitude - CapMetres) / CapMetres;
        if (k <= 0) return 1;
        if (k >= 1) return 0;
        return 1 - k * k * (3 - 2 * k);
    }

    /// <summary>
    /// The detail's offset at a texel: the octaves are read at the texel moved along the gradient onto
    /// the coarse zero line, scaled by the ruggedness, softly limited to the cap and faded by the
    /// gradient's length, the flat zones and the room either side of the coast.
    /// </summary>
    internal double Displacement(WaterMap2D field, double tx, double ty, double coarse, double gx, double gy)
    {
        double gradientSquared = gx * gx + gy * gy;
        double gradientLength = Math.Sqrt(gradientSquared);
        double fade = Smoothstep(GradientFadeLow, GradientFadeHigh, gradientLength);
        // fade is 0 for gradient lengths up to GradientFadeLow. Leaving here means the division by
        // gradientSquared below never sees a gradient shorter than 0.25.
        if (fade <= 0)
            return 0;

        // Newton step onto the coarse zero line. coarse / MetresPerTexel is in the gradient's
        // units, so step times the gradient is in texels. With coarse 50 m, 100 m per texel and
        // gradient (1, 0), step is 0.5 and fx is tx - 0.5. For a locally straight coast, texels
        // along one normal land on the same point and read the same offset, so the coastline
        // shifts rather than the field rippling.
        double step = coarse / MetresPerTexel / gradientSquared;
        double fx = tx - gx * step;
        double fy = ty - gy * step;

        double weight = fade * FlatFactor(fx, fy);
        if (weight <= 0)
            return 0;

        // The gradient over its length is the unit normal RoomFactor steps along.
        weight *= RoomFactor(field, fx, fy, gx / gradientLength, gy / gradientLength);
        if (weight <= 0)
            return 0;

        double sum = 0;
        for (int k = 0; k < _octaves.Length; k++)
            sum += _octaves[k].Amplitude * Read(in _octaves[k], fx, fy);
        sum *= 1 + RuggednessSpan * Read(in _ruggedness, fx, fy);

        // This soft limit keeps the result strictly within ±CapMetres whatever the octaves add up
        // to. A sum equal to the cap comes out at about 0.707 of it.
        return sum / Math.Sqrt(1 + sum * sum / (CapMetres * CapMetres)) * weight;
    }

    internal readonly struct Octave
    {
        public readonly double Scale;
        public readonly double Amplitude;
        public readonly double Cos, Sin, OffsetX, OffsetY;

        public Octave(double scale, double amplitude, double cos, double sin, double offsetX, double offsetY)
        {
            Scale = scale;
            Amplitude = amplitude;
            Cos = cos;
            Sin = sin;
            OffsetX = offsetX;
            OffsetY = offsetY;
        }
    }

    internal static double Read(in Octave octave, double fx, double fy)
    {
        double gx = octave.Cos * fx - octave.Sin * fy;
        double gy = octave.Sin * fx + octave.Cos * fy;
        return CoastDetailNoise.Sample(
            gx * octave.Scale + octave.OffsetX,
            gy * octave.Scale + octave.OffsetY);
    }

    /// <summary>The flat zones' factor at a texel: <c>0</c> inside any zone's inner circle, rising
    /// smoothly to <c>1</c> at its outer circle, multiplied over all zones.</summary>
    internal double FlatFactor(double fx, double fy)
    {
        double factor = 1;
        for (int k = 0; k < _zoneX.Length; k++)
        {
            double dx = fx - _zoneX[k], dy = fy - _zoneY[k];
            double distance = dx * dx + dy * dy;
            double outer = _zoneOuter[k];
            if (distance >= outer * outer)
                continue;

            double inner = _zoneInner[k];
            // Any inner circle zeroes the product, so later zones need no reading.
            if (distance <= inner * inner)
                return 0;

            factor *= Smoothstep(inner, outer, Math.Sqrt(distance));
        }

        return factor;
    }

    /// <summary>The room either side of the coast at a texel: the field read one band away along the
    /// normal each way, in bands, the smaller of the two clamped to <c>0</c>..<c>1</c>.</summary>
    internal double RoomFactor(WaterMap2D field, double fx, double fy, double nx, double ny)
    {
        double band = 2 * CapMetres;
        double step = band / MetresPerTexel;
        double range = DistanceRangePixels * MetresPerTexel;
        // If another coast lies within a band on either side, that side's reading shrinks or
        // changes sign and the detail fades out. A 25 m reading with a 50 m band gives 0.5.
        double positive = field.LinearAtTexel(fx + nx * step, fy + ny * step) * range / band;
        double negative = -field.LinearAtTexel(fx - nx * step, fy - ny * step) * range / band;
        return Math.Clamp(Math.Min(positive, negative), 0.0, 1.0);
    }

    /// <summary>The smooth bridge: <c>0</c> at <c>edge0</c>, <c>1</c> at <c>edge1</c>, with
    /// zero slope at both ends, so a blend between detail and nothing holds no step.</summary>
    internal static double Smoothstep(double edge0, double edge1, double x)
    {
        // Callers keep edge0 below edge1, since equal edges would divide by zero.
        double t = Math.Clamp((x - edge0) / (edge1 - edge0), 0.0, 1.0);
        return t * t * (3 - 2 * t);
    }
}
