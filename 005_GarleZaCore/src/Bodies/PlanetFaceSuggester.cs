using System.Collections.Generic;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Bodies;

/// <summary>
/// Picks the sides of a body's surface map that show the most, scored on how much contrast and
/// detail the visible disc would carry.
/// </summary>
public static class PlanetFaceSuggester
{
    private const int Candidates = 192;
    private const int DiscSamples = 22;
    private const double MinimumSeparationDeg = 40.0;
    private const double PoleLatitudeDeg = 55.0;
    /// <summary>
    /// The golden angle in radians, π(3 − √5), which keeps successive lattice points from lining up
    /// in longitude.
    /// </summary>
    private const double GoldenAngle = 2.399963229728653;

    /// <summary>Whether the side of the body turned to the viewer makes any difference.</summary>
    public static bool FaceMatters(string style) => style is not ("star" or "ice-giant");

    /// <summary>
    /// The longitude and latitude, in degrees, of the <paramref name="rank"/>-th best view of an
    /// equirectangular RGBA map, each at least <see cref="MinimumSeparationDeg"/> from the better
    /// ones. When there are not that many distinct views, the best one is returned.
    /// </summary>
    public static (double, double) Suggest(ReadOnlySpan<byte> equirect, int width, string style, int rank)
    {
        // An even width of at least 8 makes the 2:1 height exact.
        if (width < 8 || (width & 1) != 0)
            throw new ArgumentOutOfRangeException(nameof(width));
        int height = width / 2;
        // Four bytes per pixel. The fourth (alpha) is never read.
        if (equirect.Length < width * height * 4)
            throw new ArgumentException("The map is smaller than its size.", nameof(equirect));
        if (rank < 0)
            throw new ArgumentOutOfRangeException(nameof(rank));

        var scored = new List<(double Score, double Lon, double Lat)>(Candidates);
        // Reused across all candidates. It is sized for the full grid, though only samples inside
        // the disc are written.
        float[] luma = new float[DiscSamples * DiscSamples];
        for (int i = 0; i < Candidates; i++)
        {
            // A Fibonacci lattice spreads the candidate directions evenly over the sphere.
            double lat = Math.Asin(1.0 - 2.0 * (i + 0.5) / Candidates);
            // Wrapped to [-π, π], the range that the u mapping in Score expects.
            double lon = Math.IEEERemainder(i * GoldenAngle, Math.Tau);
            scored.Add((Score(equirect, width, height, lon, lat, luma, style), lon, lat));
        }
        // Best first. List.Sort is not stable, so equal scores may come out in any order.
        scored.Sort((a, b) => b.Score.CompareTo(a.Score));

        var picked = new List<(double Lon, double Lat)>();
        foreach (var (_, lon, lat) in scored)
        {
            bool distinct = true;
            foreach (var (pickedLon, pickedLat) in picked)
            {
                if (AngleDeg(lon, lat, pickedLon, pickedLat) < MinimumSeparationDeg)
                {
                    distinct = false;
                    break;
                }
            }
            if (!distinct)
                continue;

            // rank counts distinct views only. Rank 0 is the best, rank 1 is the best at least 40
            // degrees from it, and so on.
            if (picked.Count == rank)
                return (lon * 180.0 / Math.PI, lat * 180.0 / Math.PI);
            picked.Add((lon, lat));
        }

        // Fewer than rank + 1 distinct views exist. Candidates is never zero, so scored[0] is
        // always present.
        var best = scored[0];
        return (best.Lon * 180.0 / Math.PI, best.Lat * 180.0 / Math.PI);
    }

    /// <summary>The great-circle angle between two directions, in degrees.</summary>
    private static double AngleDeg(double lonA, double latA, double lonB, double latB)
        => Math.Acos(Math.Clamp(
            Math.Sin(latA) * Math.Sin(latB) + Math.Cos(latA) * Math.Cos(latB) * Math.Cos(lonA - lonB),
            -1.0, 1.0)) * 180.0 / Math.PI;

    /// <summary>
    /// How much the disc seen from the given direction shows: its luminance contrast, local
    /// detail and the balance of light and dark, less a penalty near the poles.
    /// </summary>
    private static double Score(ReadOnlySpan<byte> map, int width, int height, double lon, double lat,
        float[] luma, string style)
    {
        // The view direction and the tangent frame around it.
        double forwardX = Math.Cos(lat) * Math.Sin(lon);
        double forwardY = Math.Sin(lat);
        double forwardZ = Math.Cos(lat) * Math.Cos(lon);
        // right and up are the longitude and latitude tangents at the view direction. up points
        // north and right has no Y part.
        double rightX = Math.Cos(lon);
        double rightZ = -Math.Sin(lon);
        double upX = -Math.Sin(lat) * Math.Sin(lon);
        double upY = Math.Cos(lat);
        double upZ = -Math.Sin(lat) * Math.Cos(lon);

        int count = 0;
        double sum = 0.0;
        double sumSquares = 0.0;
        int above = 0;
        double detail = 0.0;

        for (int row = 0; row < DiscSamples; row++)
        {
            for (int col = 0; col < DiscSamples; col++)
            {
                // A 22 by 22 grid over the disc, scaled by 0.9. The test below keeps only points
                // within 0.9 of the radius.
                double x = ((col + 0.5) / DiscSamples * 2.0 - 1.0) * 0.9;
                double y = ((row + 0.5) / DiscSamples * 2.0 - 1.0) * 0.9;
                double r2 = x * x + y * y;
                if (r2 > 0.81)
                    continue;

                double depth = Math.Sqrt(1.0 - r2);
                // Rows grow downward on screen, so row 0 lands nearest the top (north) of the
                // disc.
                double down = -y;
                double px = rightX * x + upX * down + forwardX * depth;
                double py = upY * down + forwardY * depth;
                double pz = rightZ * x + upZ * down + forwardZ * depth;

                // Inverts the forward vector's own convention, so the disc's centre maps back to
                // the candidate's longitude and latitude.
                double sampleLon = Math.Atan2(px, pz);
                double sampleLat = Math.Asin(Math.Clamp(py, -1.0, 1.0));
                // Longitude from -π to π spans u from 0 to width. Clamping catches exactly +π and
                // rounding. Northern latitudes land in the top rows.
                int u = Math.Clamp((int)((sampleLon / Math.Tau + 0.5) * width), 0, width - 1);
                int v = Math.Clamp((int)((0.5 - sampleLat / Math.PI) * height), 0, height - 1);
                int offset = (v * width + u) * 4;

                double red = map[offset] / 255.0;
                double green = map[offset + 1] / 255.0;
                double blue = map[offset + 2] / 255.0;
                // BT.709 luma weights, applied to the stored byte values as they are.
                double l = 0.2126 * red + 0.7152 * green + 0.0722 * blue;

                luma[count++] = (float)l;
                sum += l;
                sumSquares += l * l;
            }
        }

        // count is always positive, since the grid points near the centre fall inside the disc.
        double mean = sum / count;
        // Clamped at zero because rounding can make the variance slightly negative.
        double contrast = Math.Sqrt(Math.Max(sumSquares / count - mean * mean, 0.0));

        foreach (float sample in luma.AsSpan(0, count))
        {
            if (sample > mean)
                above++;
        }
        // 1 when exactly half the samples are brighter than the mean, 0 when none or all are.
        double balance = 1.0 - Math.Abs(2.0 * above / count - 1.0);

        // Mean absolute deviation over every third sample. The divisor is kept at least 1.
        for (int i = 0; i < count; i += 3)
            detail += Math.Abs(luma[i] - mean);
        detail /= Math.Max(count / 3, 1);

        // No penalty up to 55 degrees of latitude, rising linearly to 1 at a pole. For example,
        // 72.5 degrees gives 0.5.
        double polar = Math.Max(Math.Abs(lat) * 180.0 / Math.PI - PoleLatitudeDeg, 0.0)
            / (90.0 - PoleLatitudeDeg);

        // Land and sea read best with both showing, so balance weighs more on such worlds.
        double balanceWeight = style is "terrestrial" or "ocean" or "desert" or "badlands" or "city"
            ? 1.2
            : 0.6;

        return contrast * 2.0 + detail + balance * balanceWeight - polar * 0.9;
    }
}

/// <summary>
/// What the layer-cost estimator needs: a body's class geometry (where its surface sits, how far
/// out its water, cloud or atmosphere reaches) and which parts of a frame a sample actually draws.
/// </summary>
/// <remarks>
/// Lives in the core so the estimator is testable in isolation from the graphics backend.
/// </remarks>
public static class PlanetLayerCost
{
    /// <summary>
    /// Gets the per-pixel time of a sample at a body-local position.
    /// </summary>
    public static double SampleMs(CelestialBody body, Vec2D bodyLocal, double metresPerPixel,
        bool includeClouds = false)
    {
        double r = bodyLocal.Length;
        double seaLevel = body.Water?.SeaLevel ?? 0.0;
        // Points above the larger of the radius and the sea surface are atmosphere or empty space.
        // A negative sea level does not lower this bound.
        if (r > body.Radius + Math.Max(0.0, seaLevel))
        {
            // The 0.5 base is the AirMs floor. Each deck adds 1.8, so two decks cost 4.1.
            return body.Atmosphere is { } a && r < body.AtmosphereOuterRadius
                // Cloud decks are counted only when the caller asks for them.
                ? (includeClouds ? 0.5 + PlanetLayerCost.CloudDeckMs * CloudDecksAt(body, r - body.Radius, metresPerPixel) : 0.5)
                : 0.0;
        }

        if (body.Water is null)
            return PlanetLayerCost.LandMs;
        // From 100 m per pixel outward, every point inside the surface of a watery body costs
        // FarMs, land included, and the map is not consulted.
        if (metresPerPixel >= PlanetLayerCost.FarMetresPerPixel)
            return PlanetLayerCost.FarMs;
        if (body.Water.Map is { } map)
        {
            // Signed distance in map texels: more than 3 is sea, within ±3 is coast, anything
            // lower is land. For example, 40 m at 10 m per texel gives 4, which is sea.
            double sdt = map.DistanceAt(bodyLocal) / map.MetresPerPixel;
            return sdt > 3.0 ? PlanetLayerCost.SeaMs : sdt > -3.0 ? PlanetLayerCost.CoastMs : PlanetLayerCost.LandMs;
        }
        return body.IsOceanAt(Math.Atan2(bodyLocal.Y, bodyLocal.X)) ? PlanetLayerCost.SeaMs : PlanetLayerCost.LandMs;
    }

    /// <summary>Gets the number of cloud decks the shader blends at a point.</summary>
    public static int CloudDecksAt(CelestialBody body, double altitude, double metresPerPixel)
    {
        if (body.Appearance.AtmosphereVisuals is not { } v)
            return 0;
        var layers = v.CloudLayers;
        if (layers.Count == 0 || (1.0 / metresPerPixel) < v.CloudStackMinCameraZoom)
            return 0;
        int count = 0;
        for (int i = 0; i < layers.Count; i++)
        {
            BodyCloudLayer layer = layers[i];
            if (!layer.IsDrawable) continue;
            if (altitude >= layer.LowestExtentMetres && altitude <= layer.HighestExtentMetres)
                count++;
        }
        return count;
    }

    /// <summary>
    /// Returns the radius of a sphere about the body's centre that bounds its ground and water
    /// over the samples' angular span, so a ray that misses it misses the deepest displacement too.
    /// </summary>
    private static double GroundTop(CelestialBody body, ReadOnlySpan<Vec2D> samples)
    {
        double water = body.Radius + Math.Max(0.0, body.Water?.SeaLevel ?? 0.0) + (body.Water?.WaveEnvelopeMetres ?? 0.0);
        if (body.Gas is null && body.MaterialField is { } field)
        {
            // Bound the surface over the angular span the samples cover rather than the whole body.
            double centre = Math.Atan2(samples[0].Y, samples[0].X);
            double min = 0.0, max = 0.0;
            for (int i = 1; i < samples.Length; i++)
            {
                double rel = Math.IEEERemainder(
                    Math.Atan2(samples[i].Y, samples[i].X) - centre, Math.Tau);
                if (rel < min) min = rel;
                if (rel > max) max = rel;
            }

            double halfWidth = (max - min) * 0.5;
            double siteAngle = centre + (min + max) * 0.5;
            if (field.TryOuterSupportRadiusBound(
                siteAngle, halfWidth * PlanetLayerCost.LandMs + 1e-6,
                out double bound))
                return Math.Max(bound, water);
        }
        return Math.Max(body.MaxContactRadius, water);
    }

    /// <summary>
    /// Whether every sample lies above the body's ground and water over their span, so the
    /// layer shows only air there.
    /// </summary>
    public static bool IsAirOnly(CelestialBody body, ReadOnlySpan<Vec2D> samples)
    {
        if (samples.Length == 0)
            return false;
        double top = GroundTop(body, samples);
        for (int i = 0; i < samples.Length; i++)
            if (samples[i].Length <= top)
                return false;
        return true;
    }

    /// <summary>
    /// Mean <see cref="SampleMs"/> over precomputed body-local samples, so callers that test
    /// each sample against several bodies do the frame maths once.
    /// Empty spans answer zero.
    /// </summary>
    public static double Average(CelestialBody body, ReadOnlySpan<Vec2D> samples,
        double metresPerPixel, bool includeClouds = false)
    {
        // Returns before the division, so an empty span never divides by zero.
        if (samples.Length == 0)
            return 0;
        double total = 0;
        for (int i = 0; i < samples.Length; i++)
            total += SampleMs(body, samples[i], metresPerPixel, includeClouds);
        return total / samples.Length;
    }

    /// <summary>
    /// The per-pixel time below which moving a feature to <paramref name="scale"/> is a net
    /// loss: the overhead divided by the share of pixels the reduced scale saves.
    /// </summary>
    public static double BreakEven(double scale, double overheadMs = 2.8)
    {
        scale = PlanetLayerResolution.ClampScale(scale);
        // The share of pixels the reduced layer saves. Scale 0.5 saves 0.75, so the default
        // overhead breaks even at about 3.73 ms. When nothing is saved, the break-even is
        // infinite.
        double saved = 1.0 - scale * scale;
        return !(saved <= 0) ? overheadMs / saved : double.PositiveInfinity;
    }

    /// <summary>
    /// Whether a per-pixel time is worth the move. Engaging uses a margin above break-even;
    /// a reduced layer is kept until the saving falls well below it, so the decision does
    /// not chatter at the boundary.
    /// </summary>
    public static bool Worth(double ms, double scale, bool inUse, double overheadMs = 2.8)
    {
        double threshold = BreakEven(scale, overheadMs) * PlanetLayerCost.EnableMargin;
        // At scale 0.5, a layer engages from about 4.67 ms. Once engaged, it is released only
        // below about 3.27 ms.
        return inUse ? ms >= threshold * PlanetLayerCost.DisableFraction : ms >= threshold;
    }

    /// <summary>Gets the per-pixel time of a sample near a coastline.</summary>
    public const double CoastMs = 36.0;
    /// <summary>Gets the per-pixel time of a sample over open sea.</summary>
    public const double SeaMs = 22.0;
    /// <summary>The scale applied to the atmosphere layer.</summary>
    public const double AirScale = 0.5;
    /// <summary>Gets the per-pixel time of water seen from far away.</summary>
    public const double FarMs = 13.0;
    /// <summary>Gets the per-pixel time of a sample over land.</summary>
    public const double LandMs = 1.5;
    /// <summary>Gets the per-pixel time of a pixel inside the atmosphere band.</summary>
    public const double AirMs = 0.5;
    /// <summary>Gets the cost of one visible cloud deck on top of its <see cref="AirMs"/> floor.</summary>
    public const double CloudDeckMs = 1.8;

    /// <summary>
    /// The scale, in metres per pixel, at or beyond which water is costed as seen from far.
    /// </summary>
    public const double FarMetresPerPixel = 100.0;
    /// <summary>
    /// The width of the coastline band, in map texels.
    /// </summary>
    public const double CoastTexels = 3.0;
    /// <summary>
    /// Work the layers' passes do besides shading, in milliseconds.
    /// </summary>
    public const double OverheadMs = 2.8;
    /// <summary>
    /// The overhead of the atmosphere layer's own passes, in milliseconds.
    /// </summary>
    public const double AirOverheadMs = 1.2;

    /// <summary>
    /// The factor above break-even a layer must reach before it is engaged.
    /// </summary>
    public const double EnableMargin = 1.25;

    /// <summary>
    /// The fraction of the enable threshold below which an engaged layer is released.
    /// </summary>
    public const double DisableFraction = 0.7;

    /// <summary>
    /// The share of the sheet left as margin around each lit rim.
    /// </summary>
    public const double WedgeMarginFraction = 0.5;
}
