using System.Globalization;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>
/// The realized-star oracle for one galaxy's hierarchical light-year lattice.
/// Every query is derived from the cell's identity alone, so it works for any
/// galaxy without a single stored value.  The Milky Way instance is keyed
/// "proc:" and blends against the catalog stars; every other galaxy is keyed
/// "gx:" and left purely procedural.
/// </summary>
public sealed class GalaxyStarField
{
    /// <summary>The finest node, in light-years.</summary>
    public const double LeafCellLightYears = 2.0;

    /// <summary>Stable prefix for procedural star IDs in non-Milky-Way galaxies.</summary>
    public const string GalaxyIdPrefix = "gx:";

    /// <summary>Searches whose bounds reach this far from the origin are refused.</summary>
    private const double MaximumSearchLightYears = 2.0e13;

    private static readonly DeepSkyDerived<GalaxyStarField> MilkyWayField =
        new(deep => new GalaxyStarField(deep.MilkyWay, true));

    private readonly Vec2D _origin;
    private readonly ulong _salt;
    private readonly bool _catalogBlend;
    private readonly bool _clustersNear;

    /// <summary>Candidates closer than this to the central black hole are
    /// rejected.</summary>
    private readonly double _nucleusClearanceSquared;

    /// <summary>Salt for the per-star detail stream.</summary>
    private const ulong DetailSalt = 0x3C6E_F372_FE94_F82BUL;

    private const double BrightnessSpreadLevels = 2.5;
    private const double BrightestAppearLevel = 7.0;

    private const double MeanAppearAboveCellLevel = 1.0 / 3.0;

    /// <summary>The mean of u³ for a uniform u.</summary>
    private const double MeanCubedUnit = 0.25;

    /// <summary>The coarsest level exponent a star may own.</summary>
    private const int MaximumLevelExponent = 24;

    private const ulong PresenceSalt = 7640891576956012809UL;
    private const ulong PathSalt = 13503953896175478587UL;

    /// <summary>
    /// Every leaf identity mixes in these bits, so changing LeafCellLightYears changes every star's
    /// identity.
    /// </summary>
    private static readonly ulong LeafLevelBits = (ulong)BitConverter.DoubleToInt64Bits(LeafCellLightYears);

    private GalaxyStarField(GalaxyDef galaxy, bool milkyWay)
    {
        Galaxy = galaxy;
        IsMilkyWay = milkyWay;
        // Other galaxies index cells from their own position and salt by their seed, so equal cell
        // indices give different stars in different galaxies.
        _origin = milkyWay ? Vec2D.Zero : galaxy.PositionLightYears;
        _salt = milkyWay ? 0UL : galaxy.Seed;
        _catalogBlend = milkyWay;
        _clustersNear = StarClusterMembers.AnyClusterNear(galaxy);
        if (!milkyWay
            && galaxy.CentralBlackHoleSolarMasses is { } mass)
        {
            var clearance = LandmarkClearance.ClearanceLightYears(
                StellarSoiBoundary.RadiusLightYearsForMass(mass));
            // When no black hole is given this stays zero, and CrowdsLandmark skips the nucleus
            // test.
            _nucleusClearanceSquared = clearance * clearance;
        }
    }

    /// <summary>The Milky Way field — blended against the attested catalogs.</summary>
    public static GalaxyStarField MilkyWay => MilkyWayField.Value;

    /// <summary>The field for <paramref name="galaxy"/>: the Milky Way instance
    /// (catalog-blended) when its ID matches, otherwise a purely procedural one
    /// keyed by the galaxy's own <see cref="GalaxyDef.Seed"/>.</summary>
    public static GalaxyStarField For(GalaxyDef galaxy)
    {
        // Only the ID "milky-way" gets the shared catalog-blended instance. Every other call
        // builds a new field.
        return galaxy.Id == "milky-way" ? MilkyWay : new GalaxyStarField(galaxy, false);
    }

    /// <summary>The galaxy this field generates for.</summary>
    public GalaxyDef Galaxy { get; }

    /// <summary>Whether this is the Milky Way field — the one that blends in
    /// attested catalog stars — rather than a procedurally populated galaxy.</summary>
    public bool IsMilkyWay { get; }

    /// <summary>The light-year centre of the leaf node with the given integers.</summary>
    public Vec2D CellCentre(long x, long y) => _origin + new Vec2D((x + 0.5) * LeafCellLightYears, (y + 0.5) * LeafCellLightYears);

    /// <summary>
    /// The integer leaf node containing a point.
    /// </summary>
    public (long X, long Y) LeafCellAt(Vec2D positionLightYears)
    {
        var local = positionLightYears - _origin;
        // Floor rather than truncation, so for example a local X of -0.5 lands in cell -1, not 0.
        return ((long)System.Math.Floor(local.X / LeafCellLightYears), (long)System.Math.Floor(local.Y / LeafCellLightYears));
    }

    /// <summary>Unitless relative point-source density, clamped to 0..1.</summary>
    public double DensityAt(Vec2D positionLightYears)
    {
        return DensityAt(positionLightYears, out _);
    }

    /// <summary>
    /// The relative density at this point together with its age bias. The Milky
    /// Way's density is additionally scaled by its catalog blend.
    /// </summary>
    public double DensityAt(Vec2D positionLightYears, out double ageBias)
    {
        var light = GalaxyDensity.LightAt(Galaxy, positionLightYears - Galaxy.PositionLightYears);
        ageBias = light.AgeBias;
        var procedural = System.Math.Clamp(
            Galaxy.StarDensityPeak * light.Total, 0.0, 1.0);
        if (!_catalogBlend)
        {
            return procedural;
        }
        // The blend depends on distance from the absolute origin, where the Milky Way field is
        // centred.
        return procedural * ProceduralGalaxySampler.ProceduralBlend(positionLightYears.Length);
    }

    /// <summary>Appends the stars of the cells at <paramref name="level"/> that
    /// cover the rectangle, clipped to the galaxy's disc. When coarsening is
    /// allowed the level doubles until the cell count fits the budget; beyond
    /// <paramref name="maximum"/> samples, reservoir sampling picks which stay.</summary>
    public void QueryAtLevel(
        Vec2D minLightYears,
        Vec2D maxLightYears,
        double level,
        List<ProceduralStarSample> output,
        int maximum,
        bool allowVisualCoarsening)
    {
        var radius = Galaxy.RadiusLightYears;
        var origin = Galaxy.PositionLightYears;
        var disc = new Vec2D(origin.X - radius, origin.Y - radius);
        var discMax = new Vec2D(origin.X + radius, origin.Y + radius);
        // Clips the rectangle to the disc's bounding square. A rectangle that misses it returns
        // with nothing added.
        minLightYears = new Vec2D(System.Math.Max(minLightYears.X, disc.X), System.Math.Max(minLightYears.Y, disc.Y));
        maxLightYears = new Vec2D(System.Math.Min(maxLightYears.X, discMax.X), System.Math.Min(maxLightYears.Y, discMax.Y));
        if (minLightYears.X > maxLightYears.X || minLightYears.Y > maxLightYears.Y)
        {
            return;
        }

        // Allows eight cells per wanted sample, clamped to 4096..65536. For example, maximum 100
        // gives 4096 and maximum 10000 gives 65536.
        var budget = System.Math.Max(4096L, System.Math.Min(65536L, maximum * 8L));
        CellBounds bounds;
        while (true)
        {
            bounds = BoundsAtLevel(minLightYears, maxLightYears, level);
            if (bounds.CellCount <= budget || !allowVisualCoarsening)
            {
                break;
            }
            // Coarsening stops with no output once the level overflows to infinity. Levels past
            // the largest supported exponent make TryCreateSample return false.
            if (!double.IsFinite(level *= 2.0))
            {
                return;
            }
        }
        // Without coarsening only the first budget cells are inspected, row by row from MinY.
        var stop = System.Math.Min(bounds.CellCount, budget);
        long seen = 0, inspected = 0;
        var start = output.Count;
        for (var cy = bounds.MinY; cy <= bounds.MaxY && inspected < stop; cy++)
        {
            for (var cx = bounds.MinX; cx <= bounds.MaxX && inspected < stop; cx++)
            {
                inspected++;
                if (TryCreateSample(cx, cy, level, out var sample))
                {
                    seen++;
                    if (output.Count - start < maximum)
                    {
                        output.Add(sample);
                    }
                    else
                    {
                        // Reservoir step: the seen-th sample replaces a slot with probability
                        // maximum / seen. The index is hashed from the sample ID, so the same
                        // query keeps the same stars.
                        var target = Mix(sample.Id, (ulong)seen, 0xA076_1D64_78BD_642FUL) % (ulong)seen;
                        if (target < (ulong)maximum)
                        {
                            output[start + (int)target] = sample;
                        }
                    }
                }
                // Breaking here prevents the loop increment from wrapping past long.MaxValue.
                if (cx == long.MaxValue)
                {
                    break;
                }
            }
            if (cy == long.MaxValue)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Finds the nearest leaf star within the given distance, or null.
    /// </summary>
    public ProceduralStarSample? NearestSample(
        Vec2D positionLightYears,
        double maximumDistanceLightYears)
    {
        if (!(maximumDistanceLightYears >= 0.0))
        {
            return null;
        }
        const double level = LeafCellLightYears;
        var local = positionLightYears - _origin;
        // The negated comparison also rejects NaN and infinity. It keeps the cell indices below
        // far inside the long range.
        if (!(System.Math.Abs(local.X) + maximumDistanceLightYears < MaximumSearchLightYears)
            || !(System.Math.Abs(local.Y) + maximumDistanceLightYears < MaximumSearchLightYears))
        {
            return null;
        }
        var minX = (long)System.Math.Floor((local.X - maximumDistanceLightYears) / level);
        var maxX = (long)System.Math.Floor((local.X + maximumDistanceLightYears) / level);
        var minY = (long)System.Math.Floor((local.Y - maximumDistanceLightYears) / level);
        var maxY = (long)System.Math.Floor((local.Y + maximumDistanceLightYears) / level);
        var width = maxX - minX + 1L;
        var height = maxY - minY + 1L;
        // Caps the scan at 4096 leaf cells without multiplying width by height. At the origin,
        // radius 62 gives 63 × 63 = 3969 cells, but radius 64 gives 65 × 65 and returns null.
        if (width <= 0L
            || height <= 0L
            || width > 4096L
            || height > 4096L / width)
        {
            return null;
        }
        // Starting at the squared limit means only stars within the distance, inclusive, can be
        // found.
        var best = new NearestSearch
        {
            Point = positionLightYears,
            BestSquared = maximumDistanceLightYears * maximumDistanceLightYears,
        };
        VisitNearestRectangle(minX, maxX, minY, maxY, ref best);
        return best.Found;
    }

    private void VisitNearestRectangle(
        long minX,
        long maxX,
        long minY,
        long maxY,
        ref NearestSearch search)
    {
        const double level = LeafCellLightYears;
        var minLight = _origin + new Vec2D(minX * level, minY * level);
        var maxLight = _origin + new Vec2D((maxX + 1) * level, (maxY + 1) * level);
        // Expand one rounding step before every distance calculation.
        minLight = new Vec2D(
            System.Math.BitDecrement(minLight.X),
            System.Math.BitDecrement(minLight.Y));
        maxLight = new Vec2D(
            System.Math.BitIncrement(maxLight.X),
            System.Math.BitIncrement(maxLight.Y));
        var nearestDx = System.Math.Max(
            System.Math.Max(minLight.X - search.Point.X, search.Point.X - maxLight.X),
            0);
        var nearestDy = System.Math.Max(
            System.Math.Max(minLight.Y - search.Point.Y, search.Point.Y - maxLight.Y),
            0);
        if (nearestDx * nearestDx + nearestDy * nearestDy > search.BestSquared)
        {
            return;
        }
        if (_catalogBlend)
        {
            // The blended Milky Way has no procedural stars in its catalog
            // neighbourhood.
            const double catalogRadiusLightYears = 42.0;
            // The farthest-corner distance from the origin, which is zero for the Milky Way. If
            // even that lies within 42 ly, the whole rectangle is catalog ground.
            var maxDx = System.Math.Max(System.Math.Abs(minLight.X), System.Math.Abs(maxLight.X));
            var maxDy = System.Math.Max(System.Math.Abs(minLight.Y), System.Math.Abs(maxLight.Y));
            if (maxDx * maxDx + maxDy * maxDy
                <= catalogRadiusLightYears * catalogRadiusLightYears)
            {
                return;
            }
        }
        if (minX == maxX && minY == maxY)
        {
            if (!TryCreateSample(minX, minY, level, out var sample))
            {
                return;
            }
            var difference = sample.PositionLightYears - search.Point;
            var squared = difference.LengthSquared;
            if (squared > search.BestSquared)
            {
                return;
            }
            // On an exact tie the cell with the larger Y, then the larger X, wins. The result
            // therefore does not depend on visit order.
            if (squared == search.BestSquared && search.Found is not null)
            {
                if (minY < search.BestY
                    || (minY == search.BestY && minX < search.BestX))
                {
                    return;
                }
            }
            search.BestSquared = squared;
            search.Found = sample;
            search.BestX = minX;
            search.BestY = minY;
            return;
        }

        // Splits the longer axis and visits the half holding the point first, so BestSquared
        // shrinks early and prunes more siblings.
        if (maxX - minX >= maxY - minY)
        {
            // This form of the midpoint cannot overflow.
            var middle = minX + (maxX - minX) / 2;
            if (search.Point.X < _origin.X + (middle + 1) * level)
            {
                VisitNearestRectangle(minX, middle, minY, maxY, ref search);
                VisitNearestRectangle(middle + 1, maxX, minY, maxY, ref search);
            }
            else
            {
                VisitNearestRectangle(middle + 1, maxX, minY, maxY, ref search);
                VisitNearestRectangle(minX, middle, minY, maxY, ref search);
            }
            return;
        }
        {
            var middle = minY + (maxY - minY) / 2;
            if (search.Point.Y < _origin.Y + (middle + 1) * level)
            {
                VisitNearestRectangle(minX, maxX, minY, middle, ref search);
                VisitNearestRectangle(minX, maxX, middle + 1, maxY, ref search);
            }
            else
            {
                VisitNearestRectangle(minX, maxX, middle + 1, maxY, ref search);
                VisitNearestRectangle(minX, maxX, minY, middle, ref search);
            }
        }
    }

    /// <summary>
    /// Appends every procedural star within the supplied light-year radius.
    /// </summary>
    public void QueryCircleInto(
        Vec2D positionLightYears,
        double radiusLightYears,
        List<ProceduralStarSample> output)
    {
        if (!(radiusLightYears >= 0.0))
        {
            return;
        }
        const double level = LeafCellLightYears;
        var local = positionLightYears - _origin;
        if (!(System.Math.Abs(local.X) + radiusLightYears < MaximumSearchLightYears)
            || !(System.Math.Abs(local.Y) + radiusLightYears < MaximumSearchLightYears))
        {
            return;
        }
        var minX = (long)System.Math.Floor((local.X - radiusLightYears) / level);
        var maxX = (long)System.Math.Floor((local.X + radiusLightYears) / level);
        var minY = (long)System.Math.Floor((local.Y - radiusLightYears) / level);
        var maxY = (long)System.Math.Floor((local.Y + radiusLightYears) / level);
        var width = maxX - minX + 1L;
        var height = maxY - minY + 1L;
        if (width <= 0L
            || height <= 0L
            || width > 4096L
            || height > 4096L / width)
        {
            return;
        }
        var radiusSquared = radiusLightYears * radiusLightYears;
        for (var y = minY; y <= maxY; y++)
        {
            for (var x = minX; x <= maxX; x++)
            {
                if (!TryCreateSample(x, y, level, out var sample))
                {
                    continue;
                }
                if (new Vec2D(
                        sample.PositionLightYears.X - positionLightYears.X,
                        sample.PositionLightYears.Y - positionLightYears.Y)
                    .LengthSquared
                    <= radiusSquared)
                {
                    output.Add(sample);
                }
            }
        }
    }

    /// <summary>Stable catalog ID for the leaf node with these indices in this galaxy.</summary>
    public string SystemId(long cellX, long cellY)
    {
        if (IsMilkyWay)
        {
            // Milky Way IDs carry no galaxy ID. The invariant culture keeps digits and the minus
            // sign identical on every locale.
            return "proc:" + cellX.ToString(CultureInfo.InvariantCulture)
                + ":" + cellY.ToString(CultureInfo.InvariantCulture);
        }
        return GalaxyIdPrefix + Galaxy.Id + ":"
            + cellX.ToString(CultureInfo.InvariantCulture)
            + ":" + cellY.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The realized star of this node at <paramref name="level"/>, or
    /// false if it is empty.</summary>
    /// <remarks>
    /// The node follows its path down to a leaf identity; the star is present
    /// when the node or one of the ancestors whose path leads to it wins its
    /// presence draw, and the coarsest winning level sets its brightness.
    /// </remarks>
    public bool TryCreateSample(long x, long y, double level, out ProceduralStarSample sample)
    {
        sample = default;
        var exponent = LevelExponent(level);
        if (exponent < 0)
        {
            return false;
        }
        var identityX = x;
        var identityY = y;
        // Only coarser nodes take this whole-node pre-check. Leaf nodes rely on the per-star
        // checks below.
        if (exponent > 0 && NodeDefinitelyEmpty(x, y, level))
        {
            return false;
        }

        // Follows the path choices down from this node to one leaf. A coarse node and every finer
        // node on the same path therefore resolve to the same leaf identity, so a star keeps its
        // ID and position at every zoom.
        for (var ascent = exponent; ascent > 0; ascent--)
        {
            var child = PathChild(identityX, identityY, ascent);
            // The child encodes x in bit 0 and y in bit 1. This must match the slot built in the
            // climb below, or a node would never recognise itself as its parent's path child.
            identityX = identityX * 2 + (child & 1);
            identityY = identityY * 2 + (child >> 1);
        }
        // Keyed by the leaf level bits rather than the queried level, so the identity is the same
        // whichever level reached this leaf.
        var identity = Mix((ulong)identityX ^ _salt, (ulong)identityY, LeafLevelBits);

        var seed = identity;
        // Keeps each star between 7% and 93% of the way across its leaf cell, at least 0.14 ly
        // from any edge. Changing the order or count of draws from this seed moves every existing
        // star.
        var cellOffsetX = GenMath.Unit(seed) * 0.86 + 0.07;
        seed = Next(seed);
        var cellOffsetY = GenMath.Unit(seed) * 0.86 + 0.07;
        var position = _origin + new Vec2D((identityX + cellOffsetX) * LeafCellLightYears,
            (identityY + cellOffsetY) * LeafCellLightYears);
        if (CrowdsLandmark(position))
        {
            return false;
        }

        var rawDensity = DensityAt(position, out var levelBias);
        if (!(rawDensity > 0.0))
        {
            return false;
        }
        // Clamped so a density of 1 still gives a finite log (about -690.8) instead of negative
        // infinity.
        var logEmpty = DeterministicMath.Log(
            System.Math.Max(1e-300, 1.0 - System.Math.Min(rawDensity, 1.0)));

        var ownExponent = -1;
        var nodeX = x;
        var nodeY = y;
        var nodeExponent = exponent;
        // Climbs from the queried node while it lies on its parent's path. A winning draw at any
        // of those ancestors also lands on this leaf. ownExponent ends as the coarsest winner,
        // which sets the brightness.
        while (true)
        {
            var presence = GenMath.Unit(Mix((ulong)nodeX ^ _salt ^ PresenceSalt, (ulong)nodeY, (ulong)nodeExponent));
            if (presence < OwnPresenceProbability(logEmpty, nodeExponent))
            {
                ownExponent = nodeExponent;
            }
            if (nodeExponent >= MaximumLevelExponent)
            {
                break;
            }
            var parentX = nodeX >> 1;
            var parentY = nodeY >> 1;
            var slot = (int)(nodeX & 1L) + 2 * (int)(nodeY & 1L);
            // Once this node is off the parent's path, the parent's draw belongs to another leaf
            // and must not count here.
            if (PathChild(parentX, parentY, nodeExponent + 1) != slot)
            {
                break;
            }
            nodeX = parentX;
            nodeY = parentY;
            nodeExponent++;
        }
        if (ownExponent < 0)
        {
            return false;
        }

        // The second Next skips one value of the stream. Like the offsets above, this draw order
        // fixes every star's properties.
        seed = Next(Next(seed));
        var populationQuantile = GenMath.Unit(seed);
        // The result lies in 0.32..1.0. Example: ownExponent 3 and quantile 0.5 give (3 + 2.5 *
        // 0.125) / 7 ≈ 0.473, so brightness ≈ 0.642.
        var brightness = (float)(0.32 + 0.68 * System.Math.Clamp(
            (ownExponent + BrightnessSpreadLevels * populationQuantile * populationQuantile * populationQuantile)
                / BrightestAppearLevel, 0.0, 1.0));
        seed = Next(seed);
        var quantile = StellarPopulation.Quantile(rawDensity, ownExponent, GenMath.Unit(seed));
        var age = (float)levelBias;
        var draw = StellarPopulation.Draw(quantile, age, DetailOf(identity), true);
        // Cluster exclusion needs the drawn mass, so it has to follow the population draw.
        if (_clustersNear
            && StarClusterMembers.NearAnyCluster(position)
            && StarClusterMembers.ExcludesFieldStar(position,
                StellarSoiBoundary.RadiusLightYearsForMass(StellarPopulation.MassSolar(in draw))))
        {
            return false;
        }
        sample = new ProceduralStarSample(identity, position, brightness, (float)draw.TemperatureK,
            identityX, identityY, LeafCellLightYears, GalaxyKey, ownExponent, quantile, age);
        return true;
    }

    private bool CrowdsLandmark(Vec2D position)
    {
        if (_nucleusClearanceSquared > 0.0
            && (position - Galaxy.PositionLightYears).LengthSquared
                < _nucleusClearanceSquared)
        {
            return true;
        }
        return LandmarkClearance.Blocks(position);
    }

    /// <summary>
    /// The detail stream of a star, computable from its identity alone.
    /// </summary>
    internal static double DetailOf(ulong identity) =>
        GenMath.Unit(Mix(identity, DetailSalt, 0UL));

    /// <summary>The expected brightness of a star owned at the given level exponent.</summary>
    public static double TypicalBrightness(double exponent) =>
        0.32 + 0.68 * System.Math.Clamp(
            (System.Math.Max(exponent, 0.0) + MeanAppearAboveCellLevel + BrightnessSpreadLevels * MeanCubedUnit)
                / BrightestAppearLevel, 0.0, 1.0);

    /// <summary>The power-of-two exponent of <paramref name="level"/> over the
    /// leaf size, or -1 when the level is not a supported power of two.</summary>
    private static int LevelExponent(double level)
    {
        if (!(level >= LeafCellLightYears) || !double.IsFinite(level))
        {
            return -1;
        }
        var exponent = (int)System.Math.Round(DeterministicMath.Log2(level / LeafCellLightYears));
        if (exponent > MaximumLevelExponent)
        {
            return -1;
        }
        // Accepts only exact powers of two times the leaf size. For example, 8 gives exponent 2,
        // while 6 rounds to exponent 2 but fails this check. The coarsest accepted level is 2 *
        // 2^24 ly.
        if (!(System.Math.Abs(LeafCellLightYears * DeterministicMath.Pow(2.0, exponent) - level) <= level * 1e-12))
        {
            return -1;
        }
        return exponent;
    }

    /// <summary>Which of the four children the identity path takes below this node.</summary>
    private int PathChild(long x, long y, int exponent) =>
        (int)(Mix((ulong)x ^ _salt ^ PathSalt, (ulong)y, (ulong)exponent) & 3UL);

    internal static double OwnPresenceProbability(double logEmpty, int exponent)
    {
        // empty is (1 - d)^(4^exponent): the chance that all leaf cells under the node are empty.
        // Squaring it twice gives the same quantity one level up.
        var empty = DeterministicMath.Exp(logEmpty * DeterministicMath.Pow(4.0, exponent));
        if (exponent >= MaximumLevelExponent)
        {
            return 1.0 - empty;
        }
        var squared = empty * empty;
        // Example: d = 0.5 at exponent 0 gives empty 0.5 and denominator 0.75 + 0.25 * 0.0625 =
        // 0.765625, so the probability is about 0.347.
        return 1.0 - empty / (0.75 + MeanCubedUnit * squared * squared);
    }

    private string? GalaxyKey => IsMilkyWay ? null : Galaxy.Id;

    private bool NodeDefinitelyEmpty(long x, long y, double level)
    {
        var minX = _origin.X + x * level;
        var minY = _origin.Y + y * level;
        var maxX = minX + level;
        var maxY = minY + level;
        if (_catalogBlend)
        {
            const double catalogRadiusLightYears = 42.0;
            var farX = System.Math.Max(System.Math.Abs(minX), System.Math.Abs(maxX));
            var farY = System.Math.Max(System.Math.Abs(minY), System.Math.Abs(maxY));
            if (farX * farX + farY * farY <= catalogRadiusLightYears * catalogRadiusLightYears)
            {
                return true;
            }
        }
        var centre = Galaxy.PositionLightYears;
        // This is the distance from the galaxy centre to the nearest point of the node. Zero means
        // the centre lies inside the node.
        var dx = centre.X < minX ? minX - centre.X : centre.X > maxX ? centre.X - maxX : 0.0;
        var dy = centre.Y < minY ? minY - centre.Y : centre.Y > maxY ? centre.Y - maxY : 0.0;
        if (dx * dx + dy * dy >= Galaxy.RadiusLightYears * Galaxy.RadiusLightYears)
        {
            return true;
        }
        return _clustersNear
            && StarClusterMembers.CoversRectangle(new Vec2D(minX, minY), new Vec2D(maxX, maxY));
    }

    private CellBounds BoundsAtLevel(Vec2D minLightYears, Vec2D maxLightYears, double level)
    {
        var minX = (long)System.Math.Floor((minLightYears.X - _origin.X) / level);
        var maxX = (long)System.Math.Floor((maxLightYears.X - _origin.X) / level);
        var minY = (long)System.Math.Floor((minLightYears.Y - _origin.Y) / level);
        var maxY = (long)System.Math.Floor((maxLightYears.Y - _origin.Y) / level);
        var width = SaturatingSpan(minX, maxX);
        var height = SaturatingSpan(minY, maxY);
        // Saturates instead of overflowing when the product would exceed long.MaxValue.
        var count = width > long.MaxValue / height ? long.MaxValue : width * height;
        return new CellBounds(minX, maxX, minY, maxY, count);
    }

    private static long SaturatingSpan(long min, long max)
    {
        if (max < min)
        {
            return 1L;
        }
        // The unsigned cast takes the true difference even when max - min wraps as a long, for
        // example from long.MinValue to long.MaxValue.
        var span = (ulong)(max - min);
        return span < (ulong)long.MaxValue ? (long)span + 1L : long.MaxValue;
    }

    internal static ulong Next(ulong value)
    {
        // xorshift64*; the caller supplies a non-zero value.
        value ^= value >> 12;
        // Zero is a fixed point of every step here, which is why the seed must be non-zero.
        value ^= value << 25;
        value ^= value >> 27;
        return value * 2685821657736338717UL;
    }

    internal static ulong Mix(ulong a, ulong b, ulong c) =>
        GenMath.SplitMix(c ^ GenMath.SplitMix(b ^ GenMath.SplitMix(a ^ 0x9E37_79B9_7F4A_7C15UL)));

    internal static ulong Hash2(ulong salt, long x, long y) =>
        GenMath.SplitMix(unchecked(salt + (ulong)x * 0x9E37_79B9_7F4A_7C15UL + (ulong)y * 0xC2B2_AE3D_27D4_EB4FUL));

    private readonly record struct CellBounds(long MinX, long MaxX, long MinY, long MaxY, long CellCount);

    private struct NearestSearch
    {
        internal Vec2D Point;
        internal double BestSquared;
        internal ProceduralStarSample? Found;
        internal long BestX;
        internal long BestY;
    }
}
