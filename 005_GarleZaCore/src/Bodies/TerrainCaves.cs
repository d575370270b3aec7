using System;
using System.Collections.Generic;
using System.Globalization;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Bodies;

/// <summary>A cave or lava tube that wanders in a terrain layer's own coordinates.</summary>
public readonly record struct TerrainCaveDef
{
    /// <summary>Declared so the property initializers run for new(); default(TerrainCaveDef) still skips them.</summary>
    public TerrainCaveDef() { }

    /// <summary>
    /// default(TerrainCaveDef) skips these initializers and leaves every number zero, which Issue
    /// rejects.
    /// </summary>
    public TerrainCaveShape Shape { get; init; } = TerrainCaveShape.LavaTube;
    public double AngleRad        { get; init; }
    public double LengthMetres    { get; init; } = 1000;
    public double HeightMetres    { get; init; } = 80;
    public double DepthMetres     { get; init; } = 40;
    public TerrainCaveEntrance Entrance       { get; init; } = TerrainCaveEntrance.Skylight;
    public double EntranceWidthMetres         { get; init; } = 100;
    public int    Seed                        { get; init; }
    public string Name                        { get; init; }
    /// <summary>Offered (and named) on the world's map.</summary>
    public bool   ShowOnMap                   { get; init; }
    /// <summary>How prominently the map draws and labels it.</summary>
    public MapImportance MapImportance        { get; init; } = MapImportance.Minor;
}

/// <summary>On-disk names for <see cref="TerrainCaveShape"/>.</summary>
public static class TerrainCaveShapes
{
    private static readonly string[] Ids = { "tunnel", "lavaTube", "cavern" };
    public static int   Count                                       => Ids.Length;
    /// <summary>
    /// Indexes by the enum's integer value, so Ids must follow the enum's declaration order;
    /// out-of-range values throw.
    /// </summary>
    public static string Id(TerrainCaveShape shape)                 => Ids[(int)shape];

    public static bool TryParse(string id, out TerrainCaveShape shape)
    {
        for (int i = 0; i < Ids.Length; i++)
        {
            if (string.Equals(Ids[i], id, StringComparison.OrdinalIgnoreCase))
            {
                shape = (TerrainCaveShape)i;
                return true;
            }
        }
        // On failure the shape falls back to LavaTube, the record's default.
        shape = TerrainCaveShape.LavaTube;
        return false;
    }
}

/// <summary>On-disk names for <see cref="TerrainCaveEntrance"/>.</summary>
public static class TerrainCaveEntrances
{
    private static readonly string[] Ids = { "none", "skylight", "leftShaft", "rightShaft", "leftRamp", "rightRamp", "bothRamps" };
    public static int   Count                                                => Ids.Length;
    public static string Id(TerrainCaveEntrance entrance)                    => Ids[(int)entrance];

    public static bool TryParse(string id, out TerrainCaveEntrance entrance)
    {
        for (int i = 0; i < Ids.Length; i++)
        {
            if (string.Equals(Ids[i], id, StringComparison.OrdinalIgnoreCase))
            {
                entrance = (TerrainCaveEntrance)i;
                return true;
            }
        }
        // On failure the entrance falls back to Skylight, the record's default.
        entrance = TerrainCaveEntrance.Skylight;
        return false;
    }

    public static bool HasLeftRamp(TerrainCaveEntrance e)  => e == TerrainCaveEntrance.LeftRamp  || e == TerrainCaveEntrance.BothRamps;
    public static bool HasRightRamp(TerrainCaveEntrance e) => e == TerrainCaveEntrance.RightRamp || e == TerrainCaveEntrance.BothRamps;
    /// <summary>
    /// A skylight counts as a shaft, so it gets the width check and a funnel.
    /// </summary>
    public static bool IsShaft(TerrainCaveEntrance e)      => e == TerrainCaveEntrance.Skylight  || e == TerrainCaveEntrance.LeftShaft || e == TerrainCaveEntrance.RightShaft;
}

/// <summary>
/// A cave compiles to an ordinary <see cref="FreeTrackDef"/>: a floor and a roof height per column.
/// </summary>
public static class TerrainCaves
{
    /// <summary>At most this many caves per terrain layer.</summary>
    public const int MaximumCaves = 32;
    /// <summary>The most samples one cave compiles to.</summary>
    public const int    MaximumSamplesPerCave = 4096;
    /// <summary>The smallest cave dimensions <see cref="Issue"/> accepts.</summary>
    public const double MinimumLengthMetres        = 4;
    public const double MinimumHeightMetres        = 2;
    public const double MinimumDepthMetres         = 1;
    public const double MinimumEntranceWidthMetres = 2;
    /// <summary>A cave and its ramps together wrap at most this fraction of the circumference.</summary>
    public const double MaximumSpanFraction = 0.125;
    /// <summary>Depth plus height stay under this fraction of the radius.</summary>
    public const double MaximumDepthFraction = 1.0 / 5.0;
    /// <summary>A ramp descends at this slope.</summary>
    public const double RampSlopeRad = 0.3490658503988659;

    // Sample step: a twenty-fourth of the headroom, clamped.
    const double StepPerDetail = 1.0 / 24.0;
    const double MinimumStepMetres = 0.25;
    const double MaximumStepMetres = 2.0;

    // Tube: the roof arc drops toward the ends; the thickness wanders with the seed.
    const double TubeRoofSag       = 0.2;
    const double TubeFloorWander   = 0.06;
    const double TubeWanderWavelengths = 3;
    /// <summary>An open tube end keeps this fraction of the height.</summary>
    const double TubeMouthFraction = 0.6;
    // Cavern: floor rises toward the ends by this fraction of the height; an open end keeps half of it.
    const double CavernFloorRise   = 0.15;
    const double CavernMouthFraction = 0.5;

    /// <summary>
    /// A shaft's flare reaches at least this many openings, and at least
    /// <see cref="FunnelFlareDepths"/> cave depths, to either side.
    /// </summary>
    const double FunnelFlareOpenings = 0.6;
    const double FunnelFlareDepths   = 3;
    /// <summary>
    /// How far past a cave's flare or ramp a launch spot is placed.
    /// </summary>
    public const double LaunchSpotClearanceMetres = 30;

    /// <summary>Horizontal metres a ramp adds at <see cref="RampSlopeRad"/>.</summary>
    public static double RampLengthMetres(in TerrainCaveDef cave)
        => (cave.DepthMetres + cave.HeightMetres) / DeterministicMath.Tan(RampSlopeRad);

    /// <summary>
    /// The angular span a cave and its ramps together describe, start angle precedes end.
    /// </summary>
    public static void AngularSpan(in TerrainCaveDef cave, double radius, out double start, out double end)
    {
        double half = cave.LengthMetres * 0.5 / radius;
        // Example: the default 40 m depth and 80 m height give 120 / 0.364 ≈ 330 m of ramp.
        double ramp = RampLengthMetres(cave) / radius;
        start = cave.AngleRad - half - (TerrainCaveEntrances.HasLeftRamp(cave.Entrance)  ? ramp : 0);
        end   = cave.AngleRad + half + (TerrainCaveEntrances.HasRightRamp(cave.Entrance) ? ramp : 0);
    }

    /// <summary>
    /// The angle from which a launch clears the cave: past the shaft's flare, or past the ramp,
    /// by <see cref="LaunchSpotClearanceMetres"/>.
    /// </summary>
    public static double LaunchSpotAngle(in TerrainCaveDef cave, double radius)
    {
        double half = cave.LengthMetres * 0.5;
        // Works on the cave as given, without FitToBody.
        double opening = System.Math.Min(cave.EntranceWidthMetres, cave.LengthMetres);
        double flare = FunnelFlareMetres(cave, opening);
        // Flare and clearance count from the opening's outer edge. BothRamps launches past the
        // left ramp; no entrance gives the cave's centre angle.
        double local = cave.Entrance switch
        {
            TerrainCaveEntrance.Skylight                     => opening * 0.5 + flare + LaunchSpotClearanceMetres,
            TerrainCaveEntrance.LeftShaft                    => -half - flare - LaunchSpotClearanceMetres,
            TerrainCaveEntrance.RightShaft                   =>  half + flare + LaunchSpotClearanceMetres,
            TerrainCaveEntrance.LeftRamp or TerrainCaveEntrance.BothRamps => -half - RampLengthMetres(cave) - LaunchSpotClearanceMetres,
            TerrainCaveEntrance.RightRamp                    =>  half + RampLengthMetres(cave) + LaunchSpotClearanceMetres,
            _                                                => 0
        };
        return cave.AngleRad + local / radius;
    }

    /// <summary>
    /// Shrink a cave uniformly until it fits the body's maximums.
    /// </summary>
    public static TerrainCaveDef FitToBody(in TerrainCaveDef cave, double radius)
    {
        double scale = 1;
        double vertical = cave.DepthMetres + cave.HeightMetres;
        // Example: radius 1000 m allows 200 m, so depth 40 m plus height 260 m gives scale 2/3.
        if (vertical > radius * MaximumDepthFraction) scale = System.Math.Min(scale, radius * MaximumDepthFraction / vertical);
        AngularSpan(cave, radius, out double start, out double end);
        double horizontal = (end - start) * radius;
        double maxHorizontal = 2 * System.Math.PI * radius * MaximumSpanFraction;
        // Ramp length is proportional to depth plus height, so the whole span scales linearly and
        // this factor brings it to the limit. The angle, shape and seed stay.
        if (horizontal > maxHorizontal) scale = System.Math.Min(scale, maxHorizontal / horizontal);
        // A cave is only shrunk, never grown.
        if (scale >= 1) return cave;
        TerrainCaveDef fitted = cave with
        {
            LengthMetres        = cave.LengthMetres * scale,
            HeightMetres        = cave.HeightMetres * scale,
            DepthMetres         = cave.DepthMetres * scale,
            EntranceWidthMetres = cave.EntranceWidthMetres * scale,
        };
        return fitted;
    }

    /// <summary>
    /// Null when the caves are valid at this radius, else one English sentence naming the
    /// offending cave.
    /// </summary>
    public static string Issue(IReadOnlyList<TerrainCaveDef> caves, double radius)
    {
        // Only the first problem found is reported.
        if (caves.Count > MaximumCaves) return $"caves can hold at most {MaximumCaves} caves";
        var spans = new (double Start, double End)[caves.Count];
        for (int i = 0; i < caves.Count; i++)
        {
            TerrainCaveDef c = caves[i];
            string name = $"caves[{i}]";
            if (!double.IsFinite(c.AngleRad))              return $"{name}.angleRad must be finite";
            // The negated comparisons also reject NaN, which fails every comparison.
            if (!(c.LengthMetres >= MinimumLengthMetres))  return Invariant($"{name}.lengthMetres must be at least {MinimumLengthMetres} m");
            if (!(c.HeightMetres >= MinimumHeightMetres))  return Invariant($"{name}.heightMetres must be at least {MinimumHeightMetres} m");
            if (!(c.DepthMetres  >= MinimumDepthMetres))   return Invariant($"{name}.depthMetres must be at least {MinimumDepthMetres} m");
            if (TerrainCaveEntrances.IsShaft(c.Entrance)
             && (!(c.EntranceWidthMetres >= MinimumEntranceWidthMetres) || !(c.EntranceWidthMetres <= c.LengthMetres)))
                return Invariant($"{name}.entranceWidthMetres must be between {MinimumEntranceWidthMetres} m and the cave's length");
            if (radius > 0 && c.DepthMetres + c.HeightMetres > radius * MaximumDepthFraction)
                return $"{name}: depth plus height must stay under {MaximumDepthFraction * 100:0}% of the radius";
            // With no positive radius every span stays (0, 0), and such empty spans never overlap,
            // so only the per-cave size checks run.
            if (radius <= 0) continue;
            AngularSpan(c, radius, out double start, out double end);
            // π/4 is 2π × 0.125, the same limit FitToBody applies through MaximumSpanFraction.
            if (end - start > System.Math.PI / 4)
                return $"{name}: the cave and its ramps must span at most 1/{1 / MaximumSpanFraction:0} of the circumference";
            spans[i] = (start, end);
        }
        for (int i = 0; i < spans.Length; i++)
            for (int j = i + 1; j < spans.Length; j++)
                if (SpansOverlap(spans[i], spans[j]))
                    return $"caves[{i}] and caves[{j}] overlap; move them apart (ramps included)";
        return null;
    }

    static bool SpansOverlap((double Start, double End) a, (double Start, double End) b)
    {
        // Shifts b by whole turns so its midpoint lies within half a turn of a's midpoint, so
        // spans either side of the ±π seam still compare. Example: midpoints 0.1 and 6.2 give
        // round(-0.97) = -1, moving b back by 2π to about -0.08. The comparisons are strict, so
        // spans that only touch do not overlap.
        double shift = System.Math.Round(((a.Start + a.End) * 0.5 - (b.Start + b.End) * 0.5) / (2 * System.Math.PI)) * (2 * System.Math.PI);
        return b.Start + shift < a.End && b.End + shift > a.Start;
    }

    /// <summary>Compile one cave at one body; fit it to the body first.</summary>
    public static FreeTrackDef Compile(in TerrainCaveDef source, double radius,
        Func<double, double> surfaceHeightAt, int id)
        => Compile(source, radius, surfaceHeightAt, id, out _);

    /// <summary>
    /// How far a shaft's flare reaches either side: at least <see cref="FunnelFlareOpenings"/>
    /// opening widths and at least <see cref="FunnelFlareDepths"/> cave depths. Shared by Compile
    /// and <see cref="LaunchSpotAngle"/>.
    /// </summary>
    static double FunnelFlareMetres(in TerrainCaveDef cave, double opening)
        => System.Math.Max(FunnelFlareOpenings * opening, FunnelFlareDepths * cave.DepthMetres);

    /// <summary>
    /// Compile one cave at one body, and where it has a shaft, report its funnel.
    /// </summary>
    public static FreeTrackDef Compile(in TerrainCaveDef source, double radius,
        Func<double, double> surfaceHeightAt, int id, out CaveFunnel? funnel)
    {
        funnel = null;
        TerrainCaveDef cave = FitToBody(source, radius);
        double length = cave.LengthMetres, height = cave.HeightMetres;
        TerrainCaveEntrance entrance = cave.Entrance;
        double opening = TerrainCaveEntrances.IsShaft(entrance)
            ? System.Math.Clamp(cave.EntranceWidthMetres, MinimumEntranceWidthMetres, length) : 0;
        double rampLeft  = TerrainCaveEntrances.HasLeftRamp(entrance)  ? RampLengthMetres(cave) : 0;
        double rampRight = TerrainCaveEntrances.HasRightRamp(entrance) ? RampLengthMetres(cave) : 0;
        // An end is open when a ramp or end shaft meets it; a skylight cave has both ends closed.
        bool leftOpen  = rampLeft  > 0 || entrance == TerrainCaveEntrance.LeftShaft;
        bool rightOpen = rampRight > 0 || entrance == TerrainCaveEntrance.RightShaft;

        double totalWidth = rampLeft + length + rampRight;
        double headroom = opening > 0 ? System.Math.Min(height, opening) : height;
        // Example: height 80 m gives 3.33 m, clamped to 2 m; height 12 m gives 0.5 m.
        double step = System.Math.Clamp(headroom * StepPerDetail, MinimumStepMetres, MaximumStepMetres);
        int sampleCount = (int)System.Math.Ceiling(totalWidth / step) + 1;
        if (sampleCount > MaximumSamplesPerCave) sampleCount = MaximumSamplesPerCave;
        // Recomputing the step makes the last sample land exactly at the far end of the right
        // ramp. Example: 1000 m at a 2 m step gives 501 samples; 10000 m would want 5001, is
        // capped at 4096, and the step widens to about 2.44 m.
        step = totalWidth / (sampleCount - 1);
        double thetaStep = step / radius;
        // The first sample sits at the outer end of the left ramp.
        double thetaStart = cave.AngleRad - (length * 0.5 + rampLeft) / radius;

        var surface = new double[sampleCount];
        for (int i = 0; i < sampleCount; i++)
            surface[i] = surfaceHeightAt(thetaStart + i * thetaStep);

        double[] datum = Datum(surface, step, rampLeft, length,
            cave.Shape == TerrainCaveShape.LavaTube ? FollowWindowMetres(cave) : double.PositiveInfinity);
        var floor = new double[sampleCount];
        var roof = new double[sampleCount];
        int mouthIndex = System.Math.Clamp((int)System.Math.Round(rampLeft / step), 0, sampleCount - 1);
        int farMouthIndex = System.Math.Clamp((int)System.Math.Round((rampLeft + length) / step), 0, sampleCount - 1);
        // The floor at each cave end is what the ramp floors blend to; Section at x = 0 and x =
        // length sees u = -1 and u = 1.
        Section(0,      mouthIndex,    out double leftFloor,  out _, datum, length, height, leftOpen, rightOpen, cave);
        Section(length, farMouthIndex, out double rightFloor, out _, datum, length, height, leftOpen, rightOpen, cave);

        for (int i = 0; i < sampleCount; i++)
        {
            double x = i * step - rampLeft; // the cave's own coordinate
            double openRoof = surface[i] + height + cave.DepthMetres;
            if (x < 0)
            {
                // Reached only when rampLeft is positive, since x < 0 needs i × step < rampLeft.
                double rise = (x + rampLeft) / rampLeft;
                // The floor runs linearly from the surface at the ramp's outer end down to the
                // cave's left floor and never rises above the surface; the open roof stands above
                // the surface, so every ramp column is open.
                floor[i] = System.Math.Min(surface[i], surface[0] + (leftFloor - surface[0]) * rise);
                roof[i] = System.Math.Max(openRoof, floor[i]);
                continue;
            }
            if (x > length)
            {
                double fall = (x - length) / rampRight;
                floor[i] = System.Math.Min(surface[i], rightFloor + (surface[sampleCount - 1] - rightFloor) * fall);
                roof[i] = System.Math.Max(openRoof, floor[i]);
                continue;
            }
            Section(x, i, out double f, out double r, datum, length, height, leftOpen, rightOpen, cave);
            // Under a shaft's mouth the roof stands above the surface, so the column is open.
            bool mouth = entrance switch
            {
                TerrainCaveEntrance.Skylight => System.Math.Abs(x - length / 2) <= opening / 2,
                TerrainCaveEntrance.LeftShaft  => x <= opening,
                TerrainCaveEntrance.RightShaft => x >= length - opening,
                _ => false
            };
            floor[i] = f;
            // Max keeps the roof from ever dropping below the floor.
            roof[i] = System.Math.Max(mouth ? openRoof : r, f);
        }

        // A shaft reports its opening, its flare and the lowest roof just beside the opening.
        if (opening > 0)
        {
            ValueTuple<double, double> span = entrance switch
            {
                TerrainCaveEntrance.LeftShaft  => (0, opening),
                TerrainCaveEntrance.RightShaft => (length - opening, length),
                _                              => (length / 2 - opening / 2, length / 2 + opening / 2)
            };
            double innerStart = span.Item1, innerEnd = span.Item2;
            // Floor and Ceiling widen the range to cover every column of the opening, and the
            // neighbours one step outside give the roof beside it. A shaft never has a ramp, so
            // rampLeft is 0 here.
            int innerFirst = System.Math.Clamp((int)System.Math.Floor((rampLeft + innerStart) / step), 0, sampleCount - 1);
            int innerLast  = System.Math.Clamp((int)System.Math.Ceiling ((rampLeft + innerEnd)   / step), 0, sampleCount - 1);
            Section(System.Math.Max(0, innerStart - step),     System.Math.Max(0, innerFirst - 1), out _, out double roofAtStart, datum, length, height, leftOpen, rightOpen, cave);
            Section(System.Math.Min(length, innerEnd + step),  System.Math.Min(sampleCount - 1, innerLast + 1), out _, out double roofAtEnd, datum, length, height, leftOpen, rightOpen, cave);
            double flare = FunnelFlareMetres(cave, opening);
            // The funnel keeps the lower of the two neighbouring roofs.
            funnel = new CaveFunnel(
                thetaStart + (rampLeft + innerStart) / radius,
                thetaStart + (rampLeft + innerEnd)   / radius,
                flare / radius,
                System.Math.Min(roofAtStart, roofAtEnd));
        }

        return new FreeTrackDef
        {
            Id = id, ThetaStartRad = thetaStart, ThetaStepRad = thetaStep,
            FloorHeightsMetres = floor, RoofHeightsMetres = roof,
        };
    }

    // How far along the surface a lava tube's datum looks for the lowest ground.
    static double FollowWindowMetres(in TerrainCaveDef cave)
        => System.Math.Max(2 * (cave.DepthMetres + cave.HeightMetres), 3 * cave.HeightMetres);

    /// <summary>
    /// The height each column's shelf hangs from: the lowest surface across the cave, or, for a
    /// finite window, a rolling minimum over that window, box-smoothed, held flat past the cave's
    /// ends.
    /// </summary>
    static double[] Datum(double[] surface, double step, double leftRamp, double length, double window)
    {
        int n = surface.Length;
        // Rounded as Compile rounds its mouth indices, so both name the same end columns.
        int first = System.Math.Clamp((int)System.Math.Round(leftRamp / step), 0, n - 1);
        int last = System.Math.Clamp((int)System.Math.Round((leftRamp + length) / step), first, n - 1);
        var datum = new double[n];
        if (double.IsPositiveInfinity(window))
        {
            // Other shapes hang from one flat level: the lowest surface over the cave's own
            // columns.
            double floor = double.PositiveInfinity;
            for (int i = first; i <= last; i++) floor = System.Math.Min(floor, surface[i]);
            System.Array.Fill(datum, floor);
            return datum;
        }
        // The window is a half-width in samples. Example: a 240 m window at 2 m steps looks 120
        // samples each way and smooths over 60 each way.
        int half = System.Math.Max(1, (int)System.Math.Ceiling(window / step));
        var rolled = new double[n];
        // Only columns under the cave itself count, so ramp ground never lowers the datum.
        for (int i = first; i <= last; i++)
        {
            double floor = double.PositiveInfinity;
            for (int j = System.Math.Max(first, i - half); j <= System.Math.Min(last, i + half); j++)
                floor = System.Math.Min(floor, surface[j]);
            rolled[i] = floor;
        }
        // Box-smooth the rolling minimum.
        int smooth = System.Math.Max(1, half / 2);
        for (int i = first; i <= last; i++)
        {
            double sum = 0;
            int count = 0;
            for (int j = System.Math.Max(first, i - smooth); j <= System.Math.Min(last, i + smooth); j++)
            {
                sum += rolled[j];
                count++;
            }
            datum[i] = sum / count;
        }
        // Ramp columns copy the datum at the cave's ends.
        for (int i = 0; i < first; i++) datum[i] = datum[first];
        for (int i = last + 1; i < n; i++) datum[i] = datum[last];
        return datum;
    }

    static double Wander(double x, int seed)
    {
        // unchecked lets the multiplication wrap instead of throwing in a checked context.
        uint h = unchecked((uint)(seed * (int)0x9E3779B1u));
        // Reduces the hash to one of 10007 steps of a full turn, a different phase for each k.
        double Phase(uint k) => ((h ^ (k * 0x9E3779B9u)) % 10007u) / 10007.0 * (2 * System.Math.PI);
        // Weights 1, 0.6 and 0.3 sum to 1.9, so dividing by it keeps the result in [-1, 1].
        return (System.Math.Sin(2 * System.Math.PI * x + Phase(1))
              + 0.6 * System.Math.Sin(2 * System.Math.PI * x * 2.31 + Phase(2))
              + 0.3 * System.Math.Sin(2 * System.Math.PI * x * 5.07 + Phase(3))) / 1.9;
    }

    static string Invariant(FormattableString text)
        => text.ToString(CultureInfo.InvariantCulture);

    static void Section(double x, int sample, out double floor, out double roof, double[] datum,
        double length, double height, bool leftOpen, bool rightOpen, in TerrainCaveDef cave)
    {
        // The shelf, the top of the section, hangs DepthMetres under the datum.
        double shelf = datum[sample] - cave.DepthMetres;
        double floorBase = shelf - height;
        switch (cave.Shape)
        {
            case TerrainCaveShape.Tunnel:
                floor = floorBase;
                roof = shelf;
                break;
            case TerrainCaveShape.Cavern:
            {
                // Maps 0..length onto -1..1; x outside that range takes the end value.
                double u = System.Math.Clamp(2 * x / length - 1, -1, 1);
                bool open = u < 0 ? leftOpen : rightOpen;
                // 0.75 is 1 − 0.5², so an open end keeps half the height, the CavernMouthFraction.
                // Example: at an open end the floor is 0.15 h and the roof 0.5 h above floorBase,
                // leaving 0.35 h.
                double half = open ? System.Math.Sqrt(1 - 0.75 * u * u) : System.Math.Sqrt(System.Math.Max(0, 1 - u * u));
                floor = floorBase + CavernFloorRise * height * u * u;
                // At a closed end half is zero, so the roof falls to the floor and the cavern
                // closes.
                roof = System.Math.Max(floor, floorBase + height * half);
                break;
            }
            default:
            {
                double u = System.Math.Clamp(2 * x / length - 1, -1, 1);
                bool open = u < 0 ? leftOpen : rightOpen;
                // 0.64 is 1 − 0.6², so an open end keeps 0.6 of the height, the TubeMouthFraction;
                // at a closed end the half-height reaches zero, the thickness with it, and the
                // floor meets the roof.
                double half = open ? System.Math.Sqrt(1 - 0.64 * u * u) : System.Math.Sqrt(System.Math.Max(0, 1 - u * u));
                double wanderLength = TubeWanderWavelengths * height;
                // The roof sits on the shelf at the middle and drops by up to 0.2 of the height
                // where the half-height reaches zero.
                double arc = shelf - TubeRoofSag * height * (1 - half);
                // Wander stays within [-1, 1], so the tube thins by between 0 and 6%; the same
                // seed always gives the same profile.
                double thickness = height * half * (1 - TubeFloorWander * 0.5 * (1 + Wander(x / wanderLength, cave.Seed)));
                roof = arc;
                floor = arc - thickness;
                break;
            }
        }
    }
}

/// <summary>
/// Where a terrain ray met material.
/// </summary>
public readonly struct TerrainContact
{
    /// <summary><see cref="TrackId"/> for the body's envelope, which is not a track.</summary>
    public const int EnvelopeTrackId = -1;
    /// <summary><see cref="TrackId"/> for a material boundary.</summary>
    public const int MaterialBoundaryId = -2;
    /// <summary>A contact at <paramref name="point"/> with <paramref name="normal"/>.</summary>
    public TerrainContact(Vec2D point, Vec2D normal, RadialFreeTrack.BoundaryKind kind, int trackId)
    {
        Point = point; Normal = normal; Kind = kind; TrackId = trackId;
    }

    /// <summary>The same, from a material boundary: excavated material is a roof, else a floor.</summary>
    public TerrainContact(Vec2D point, Vec2D normal, MaterialBoundaryKind kind, int trackId)
    {
        Point = point; Normal = normal; Kind = kind == MaterialBoundaryKind.Excavated
            ? RadialFreeTrack.BoundaryKind.Roof : RadialFreeTrack.BoundaryKind.Floor;
        TrackId = trackId;
    }

    public Vec2D Point { get; }
    /// <summary>The boundary's normal at the contact.</summary>
    public Vec2D Normal { get; }
    public RadialFreeTrack.BoundaryKind Kind { get; }
    /// <summary>Which free track, by its array index.</summary>
    public int TrackId { get; }
}
