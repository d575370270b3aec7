/*
 * Builds a universe layout from a UniverseSpec in a fixed order. Galaxies come first, with galaxy
 * 0 as the home galaxy placed so that one arm crosses the origin. Nebulae are then sited inside
 * galaxies, and stars are scattered cell by cell over each galaxy's disk. Every random choice
 * comes from an Rng seeded by Mix of the spec seed, a per-purpose tag and indices such as the
 * galaxy number or the cell coordinates, so each galaxy, nebula and star draws from its own
 * stream. Shape.Density drives both nebula siting and star acceptance, and Layout adds a small
 * shared cache under a lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

/// <summary>Builds procedural galaxies, nebulae, and systems from universe spec.</summary>
public static class ProceduralUniverse
{
    public const int Generation = 1;
    /// <summary>
    /// Prefix shared by galaxy ids (uni-g0), nebula ids (uni-n0) and star ids (uni-0-…, see
    /// StarId).
    /// </summary>
    public const string IdPrefix = "uni-";

    // Scatter cell size ~ mean star spacing, so N is the requested count.
    private const double CellLightYears = 2.6;
    // Jitter keeps systems off the cell grid; fixed (not density-driven) so
    // despawned stars never free space for other systems to move into.
    private const double JitterMargin = 0.15;
    /// <summary>
    /// Extra gap Crowded adds on top of the two SOI radii of neighbouring stars.
    /// </summary>
    private const double SphereClearanceLightYears = 0.05;
    /// <summary>
    /// Stars are dropped when their SOI radius plus this margin reaches the origin.
    /// </summary>
    public const double HomeClearanceLightYears = 1.5;
    /// <summary>
    /// Multiplier on StarsPerGalaxy for galaxy 0; other galaxies draw 0.45 to 1.25 times their
    /// kind's share.
    /// </summary>
    private const double HomeGalaxyStarShare = 1.5;
    /// <summary>
    /// Fraction of the home radius that separates the home galaxy's center from the origin.
    /// </summary>
    private const double HomeRadiusShare = 0.45;
    /// <summary>
    /// Exponent applied to the first uniform draw passed to StellarPopulation.Draw; a power above 1
    /// pushes values toward zero, so 0.5 becomes about 0.218.
    /// </summary>
    private const double BrightBias = 2.2;
    /// <summary>
    /// Target count of arm glow blobs per spiral galaxy, split evenly among its arms.
    /// </summary>
    private const int GlowPerGalaxy = 72;
    /// <summary>
    /// Number of layouts Cache may hold before it is emptied.
    /// </summary>
    private const int CacheCapacity = 4;
    /// <summary>
    /// Normalized radius where arms begin in a barred spiral; it is also the bar's half-length as a
    /// fraction of Radius.
    /// </summary>
    private const double BarredArmStart = 0.28;
    private const double SolarAbsoluteMagnitude = 4.83;
    private const double LightYearsPerParsec = 3.26156;
    /// <summary>
    /// Floor on the magnitude ApparentMagnitude returns; PlaceAwayFrom also uses it as the upper
    /// end of its distance factor.
    /// </summary>
    private const double BrightestApparentMagnitude = 1.6;

    /// <summary>
    /// Keyed by spec, so lookups use UniverseSpec's own Equals and GetHashCode.
    /// </summary>
    private static readonly Dictionary<UniverseSpec, UniverseLayout> Cache = new();

    /// <summary>
    /// Hues in degrees; both hues of a nebula are picked from this list independently, so they can
    /// be equal.
    /// </summary>
    private static readonly double[] NebulaHues = [345, 5, 175, 215, 280, 45, 320];

    /// <summary>
    /// Returns the cached layout for an equal spec, otherwise generates one outside the lock so
    /// other callers are not blocked. Two threads asking for the same new spec can both generate
    /// it, and the later store replaces the earlier one.
    /// </summary>
    public static UniverseLayout Layout(UniverseSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        lock (Cache)
        {
            if (Cache.TryGetValue(spec, out UniverseLayout? cached))
                return cached;
        }

        UniverseLayout layout = Generate(spec);
        lock (Cache)
        {
            // When full, every entry is dropped rather than just one, so the cache restarts
            // holding only this spec.
            if (Cache.Count >= CacheCapacity)
                Cache.Clear();
            Cache[spec] = layout;
        }

        return layout;
    }

    /// <summary>
    /// Entry point with no reject filter; it does not read or fill Cache.
    /// </summary>
    public static UniverseLayout Generate(UniverseSpec spec) => Generate(spec, null);

    // `reject` drops stars by id; null keeps every generated star.
    internal static UniverseLayout Generate(
        UniverseSpec spec, Func<string, bool>? reject)
    {
        // Order matters: nebulae need the galaxy shapes to choose a host and sample density, and
        // stars need the nebulae for AgeBias. One UniverseNames instance is shared by all three
        // stages.
        ArgumentNullException.ThrowIfNull(spec);
        var names = new UniverseNames();
        List<Shape> shapes = PlaceGalaxies(spec, names);
        List<NebulaShape> nebulaShapes = PlaceNebulae(spec, shapes, names);

        var stars = new List<StarSystemDef>();
        // counts[g] is the number of stars galaxy g kept after the density, clearance, crowding
        // and reject tests; it is reported as StarCount.
        var counts = new int[shapes.Count];
        for (int g = 0; g < shapes.Count; g++)
            counts[g] = AddStars(spec, shapes[g], g, nebulaShapes, names, stars, reject);

        var galaxies = new List<UniverseGalaxy>(shapes.Count);
        for (int g = 0; g < shapes.Count; g++)
        {
            Shape shape = shapes[g];
            // Index 0 is marked as home; its glow is built from the spec seed and the galaxy's id.
            galaxies.Add(new UniverseGalaxy
            {
                Id = shape.Id,
                Name = shape.Name,
                Kind = shape.Kind,
                CenterLightYears = shape.Center,
                RadiusLightYears = shape.Radius,
                CoreColor = shape.CoreColor,
                ArmColor = shape.ArmColor,
                Glow = shape.BuildGlow(spec.Seed),
                StarCount = counts[g],
                IsHome = g == 0,
            });
        }

        var nebulae = new List<UniverseNebula>(nebulaShapes.Count);
        foreach (NebulaShape shape in nebulaShapes)
            nebulae.Add(shape.ToDef(spec.Seed));

        return new UniverseLayout
        {
            Spec = spec,
            Galaxies = galaxies.AsReadOnly(),
            Nebulae = nebulae.AsReadOnly(),
            Stars = stars.AsReadOnly(),
        };
    }

    // --- Galaxies ---

    private static List<Shape> PlaceGalaxies(UniverseSpec spec, UniverseNames names)
    {
        // Galaxies are built in index order because PlaceAwayFrom tests each new center against
        // every galaxy already in the list, with home at index 0.
        var shapes = new List<Shape>(spec.Galaxies);
        for (int g = 0; g < spec.Galaxies; g++)
        {
            // Galaxy g's draws depend only on the seed and g. They are consumed in source order,
            // including inside the object initializer, so reordering any draw changes that galaxy.
            var rng = new Rng(Mix(spec.Seed, 0x6A1A, (ulong)g, 0));
            // The home galaxy is always one of the two spiral kinds, each with even odds.
            UniverseGalaxyKind kind = g == 0
                ? (rng.Unit() < 0.5 ? UniverseGalaxyKind.Spiral : UniverseGalaxyKind.BarredSpiral)
                : PickKind(rng.Unit());

            // Radius tracks the star count the fixed-size cell rule produces.
            double share = g == 0
                ? HomeGalaxyStarShare
                : rng.Range(0.45, 1.25) * KindStarShare(kind);
            // Floors the target at 20 stars so a small StarsPerGalaxy still yields a usable disk.
            double cellStars = System.Math.Max(20.0, spec.StarsPerGalaxy * share);
            // A disk of radius R covers about π(R/2.6)² cells, and each cell keeps a star with
            // probability equal to the mean density, so solving for R gives the target count.
            // Example: 1000 per galaxy for a home spiral is 1500 stars; 1500/(π·0.12) ≈ 3979
            // cells, sqrt ≈ 63.1, and the radius is about 164 ly.
            double radius = CellLightYears * Math.Sqrt(cellStars / (Math.PI * MeanDensity(kind)));

            // Arms is 2 to 4. Wind is 2.6 to 5.2 radians across the normalized radius, with a
            // random sign that sets the winding direction. RingRadius is the normalized radius of
            // a ring galaxy's density peak.
            var shape = new Shape
            {
                Id = $"{IdPrefix}g{g}",
                Kind = kind,
                Radius = radius,
                Rotation = rng.Range(0, 2 * Math.PI),
                Arms = 2 + rng.Int(3),
                Wind = rng.Range(CellLightYears, 5.2) * (rng.Unit() < 0.5 ? -1 : 1),
                AxisRatio = rng.Range(0.5, 0.95),
                RingRadius = rng.Range(0.55, 0.78),
                ArmHue = PickArmHue(rng.Unit()),
                CoreHue = rng.Range(24, 52),
                Saturation = rng.Range(0.4, 0.75),
            };
            // Names come from a separately mixed seed, so they do not shift when draws from rng
            // are added or removed.
            shape.Name = names.Fresh(Mix(spec.Seed, 0x9A3E, (ulong)g, 0), KindSuffix(kind));

            // Irregular galaxies get 4 to 7 Gaussian clumps centered within 0.55 of the radius;
            // Density and BuildGlow both read them.
            if (kind == UniverseGalaxyKind.Irregular)
            {
                int clumps = 4 + rng.Int(4);
                shape.Clumps = new (Vec2D Offset, double Radius, double Strength)[clumps];
                for (int c = 0; c < clumps; c++)
                {
                    double angle = rng.Range(0, 2 * Math.PI);
                    double dist = rng.Range(0, 0.55) * radius;
                    shape.Clumps[c] = (
                        new Vec2D(DeterministicMath.Cos(angle) * dist, DeterministicMath.Sin(angle) * dist),
                        rng.Range(0.18, 0.38) * radius,
                        rng.Range(0.55, 1.0));
                }
            }

            if (g == 0)
            {
                // The home galaxy's core sits HomeRadiusShare of a radius out
                // along a seeded bearing from the origin, so its center lies
                // that far the opposite way. The rotation is wound back so the
                // first arm passes through the origin.
                double bearing = rng.Range(0, 2 * Math.PI);
                var bar = new Vec2D(DeterministicMath.Cos(bearing), DeterministicMath.Sin(bearing)) *
                          (HomeRadiusShare * radius);
                shape.Center = -bar;
                double barRn = kind == UniverseGalaxyKind.BarredSpiral ? BarredArmStart : 0.0;
                // Check: ArmPoint(0, 0.45) has angle Rotation + Wind·(0.45 − barRn) = bearing, so
                // it equals bar, and Center + bar is the origin. In a barred spiral the 0.28 start
                // is subtracted, leaving 0.17 of winding.
                shape.Rotation = bearing - shape.Wind *
                                 Math.Max(0.0, HomeRadiusShare - barRn);
            }
            else
            {
                // Non-home galaxies are spread around the home galaxy, clear of those already
                // placed.
                shape.Center = PlaceAwayFrom(shapes, radius, rng);
            }
            shapes.Add(shape);
        }

        return shapes;
    }

    /// <summary>
    /// Samples centers around the home center at reach, which is 3 to 7 times the summed radii,
    /// scaled by 0.8 to 1.6. Each attempt widens the distance by a quarter of reach. A candidate is
    /// free when it is at least 2.4 times the summed radii from every placed galaxy. Rng is a
    /// struct passed by value, so these draws advance a copy and leave the caller's generator
    /// unchanged.
    /// </summary>
    private static Vec2D PlaceAwayFrom(List<Shape> placed, double radius, Rng rng)
    {
        Shape home = placed[0];
        double reach = (home.Radius + radius) * rng.Range(3.0, 7.0);
        for (int attempt = 0; ; attempt++)
        {
            double angle = rng.Range(0, 2 * Math.PI);
            double dist = reach *
                (1.0 + 0.25 * attempt) * rng.Range(0.8, BrightestApparentMagnitude);
            var candidate = home.Center + new Vec2D(DeterministicMath.Cos(angle), DeterministicMath.Sin(angle)) * dist;
            bool free = true;
            foreach (Shape other in placed)
            {
                double clearance = (other.Radius + radius) * 2.4;
                if ((other.Center - candidate).LengthSquared < clearance * clearance)
                {
                    free = false;
                    break;
                }
            }
            // After 65 attempts the last candidate is returned even if it overlaps, so the loop
            // always ends.
            if (free || attempt >= 64)
                return candidate;
        }
    }

    /// <summary>
    /// Odds: Spiral 32%, BarredSpiral 20%, Elliptical 20%, Irregular 16%, Ring 12%.
    /// </summary>
    private static UniverseGalaxyKind PickKind(double unit) => unit switch
    {
        < 0.32 => UniverseGalaxyKind.Spiral,
        < 0.52 => UniverseGalaxyKind.BarredSpiral,
        < 0.72 => UniverseGalaxyKind.Elliptical,
        < 0.88 => UniverseGalaxyKind.Irregular,
        _ => UniverseGalaxyKind.Ring,
    };

    // Relative star count per galaxy kind.
    private static double KindStarShare(UniverseGalaxyKind kind) => kind switch
    {
        UniverseGalaxyKind.Elliptical => 1.2,
        UniverseGalaxyKind.Irregular => 0.6,
        UniverseGalaxyKind.Ring => 0.8,
        _ => 1.0,
    };

    // Mean star density over the galaxy's disk for each kind.
    private static double MeanDensity(UniverseGalaxyKind kind) => kind switch
    {
        UniverseGalaxyKind.Spiral => 0.12,
        UniverseGalaxyKind.BarredSpiral => 0.13,
        UniverseGalaxyKind.Elliptical => 0.16,
        UniverseGalaxyKind.Irregular => 0.13,
        _ => 0.09,
    };

    /// <summary>
    /// Appended to generated galaxy names; both spiral kinds use " Galaxy".
    /// </summary>
    private static string KindSuffix(UniverseGalaxyKind kind) => kind switch
    {
        UniverseGalaxyKind.Irregular => " Cloud",
        UniverseGalaxyKind.Ring => " Ring",
        UniverseGalaxyKind.Elliptical => " Ellipse",
        _ => " Galaxy",
    };

    /// <summary>
    /// 60% of draws map linearly onto hues 195 to 280, and the rest spread over the full circle.
    /// Example: unit 0.3 gives 195 + 0.5·85 = 237.5, and unit 0.8 gives 180.
    /// </summary>
    private static double PickArmHue(double unit)
    {
        // Mostly blues, otherwise any hue.
        if (unit < 0.6)
            return 195 + (unit / 0.6) * 85;
        return ((unit - 0.6) / 0.4) * 360;
    }

    /// <summary>
    /// Counterclockwise rotation. Callers pass −Rotation to move a point into the galaxy's own
    /// frame, where the bar or major axis lies along X.
    /// </summary>
    private static (double X, double Y) Rotate(Vec2D p, double angle)
    {
        double cos = DeterministicMath.Cos(angle);
        double sin = DeterministicMath.Sin(angle);
        return (p.X * cos - p.Y * sin, p.X * sin + p.Y * cos);
    }

    // --- Nebulae ---

    private static List<NebulaShape> PlaceNebulae(UniverseSpec spec, List<Shape> galaxies, UniverseNames names)
    {
        // Nebula n is hosted by galaxy n modulo the galaxy count, so hosts cycle through the
        // galaxies starting with home.
        var shapes = new List<NebulaShape>(spec.Nebulae);
        for (int n = 0; n < spec.Nebulae; n++)
        {
            var rng = new Rng(Mix(spec.Seed, 0x4EB1, (ulong)n, 0));
            Shape galaxy = galaxies[n % galaxies.Count];
            Vec2D local = default;
            double bestDensity = -1;
            // Keeps the densest of 12 samples between 0.15 and 0.85 of the radius, which pulls
            // nebulae onto arms, rings or clumps. bestDensity starts below zero and Density never
            // returns less than 0, so the first sample is always taken.
            for (int attempt = 0; attempt < 12; attempt++)
            {
                double angle = rng.Range(0, 2 * Math.PI);
                double dist = galaxy.Radius * rng.Range(0.15, 0.85);
                var test = new Vec2D(DeterministicMath.Cos(angle), DeterministicMath.Sin(angle)) * dist;
                double density = galaxy.Density(test);
                if (density > bestDensity)
                {
                    bestDensity = density;
                    local = test;
                }
            }

            double hue = NebulaHues[rng.Int(NebulaHues.Length)];
            shapes.Add(new NebulaShape
            {
                Id = $"{IdPrefix}n{n}",
                Name = names.Fresh(Mix(spec.Seed, 0x4EB2, (ulong)n, 0), " Nebula"),
                GalaxyId = galaxy.Id,
                Center = galaxy.Center + local,
                // Capped at a quarter of the galaxy's radius so no nebula can
                // engulf the whole home system at sector scale.
                Radius = Math.Min(galaxy.Radius * 0.25, rng.Range(4.0, 12.0)),
                Hue = hue,
                SecondHue = NebulaHues[rng.Int(NebulaHues.Length)],
            });
        }

        return shapes;
    }

    // --- Stars ---

    private static int AddStars(
        UniverseSpec spec, Shape galaxy, int g,
        List<NebulaShape> nebulae, UniverseNames names, List<StarSystemDef> stars,
        Func<string, bool>? reject)
    {
        // Cell indices run from −reach to reach−1 on each axis, a square around the disk; TryStar
        // discards points outside Radius.
        int reach = (int)Math.Ceiling(galaxy.Radius / CellLightYears);
        // Accepted positions and SOI radii for this galaxy only, keyed by cell and read by
        // Crowded; stars in different galaxies are never compared.
        var accepted = new Dictionary<(int I, int J), (Vec2D Position, double Reach)>();
        int added = 0;
        // Cells are scanned j by j and then i by i. Crowded sees only cells accepted earlier, so
        // this order decides which of two close stars is kept.
        for (int j = -reach; j < reach; j++)
        {
            for (int i = -reach; i < reach; i++)
            {
                StarSystemDef? star = TryStar(spec, galaxy, g, i, j, nebulae, accepted, names, reject);
                if (star is null)
                    continue;
                stars.Add(star);
                added++;
            }
        }

        return added;
    }

    private static StarSystemDef? TryStar(
        UniverseSpec spec, Shape galaxy, int g, int i, int j,
        List<NebulaShape> nebulae, Dictionary<(int I, int J), (Vec2D Position, double Reach)> accepted,
        UniverseNames names, Func<string, bool>? reject)
    {
        // Seeded from galaxy and cell, so a cell's star does not depend on which other cells were
        // accepted or rejected. The two jitter draws and the accept draw always come first.
        var rng = new Rng(Mix(spec.Seed, 0x57A2, (ulong)g, CellKey(i, j)));
        // Jitter keeps each point between 0.15 and 0.85 of its cell, so points in adjacent cells
        // are at least 0.3 cells (0.78 ly) apart.
        Vec2D local = new(
            (i + JitterMargin + 0.7 * rng.Unit()) * CellLightYears,
            (j + JitterMargin + 0.7 * rng.Unit()) * CellLightYears);
        double accept = rng.Unit();

        if (local.LengthSquared >= galaxy.Radius * galaxy.Radius)
            return null;
        // Density acts as the acceptance probability; a density of 0.12 keeps about 12% of cells.
        if (accept >= galaxy.Density(local))
            return null;

        Vec2D position = galaxy.Center + local;
        // The id filter runs before anything is recorded in accepted, so a rejected star does not
        // block its neighbours in Crowded.
        if (reject is not null && reject(StarId(g, i, j)))
            return null;
        // A star inside any nebula, whichever galaxy hosts it, gets a bias of −1.
        double ageBias = AgeBias(galaxy, local, position, nebulae);
        var draw = StellarPopulation.Draw(
            DeterministicMath.Pow(rng.Unit(), BrightBias), ageBias, rng.Unit(), false);
        double mass = StellarPopulation.MassSolar(in draw);
        // Below unit body scale the SOI radius comes from the scaled helper and
        // is stored on the system; otherwise the mass-based boundary is used.
        double? soiOverride = spec.BodyScale < 1.0
            ? UniverseBodyScale.SoiLightYears(mass, spec.BodyScale)
            : null;
        // Without an override the boundary comes from mass alone, and SoiRadiusLightYears stays
        // null on the def.
        double soi = soiOverride ?? StellarSoiBoundary.RadiusLightYearsForMass(mass);
        // No star may pierce the home system's SOI boundary sphere (clearance rule).
        if (position.Length < soi + HomeClearanceLightYears)
            return null;
        // Runs after the home clearance test; a star that passes both is recorded so later
        // neighbouring cells are checked against it.
        if (Crowded(accepted, i, j, position, soi))
            return null;
        accepted[(i, j)] = (position, soi);

        // The star seed uses a different tag from the cell stream, so name, multiplicity and the
        // stored Seed have their own values.
        ulong seed = Mix(spec.Seed, 0x57A3, (ulong)g, CellKey(i, j));
        StellarParameters parameters = StellarPopulation.Build(in draw);
        return new StarSystemDef
        {
            Id = StarId(g, i, j),
            Name = names.Fresh(seed, ""),
            PositionLightYears = position,
            DistanceFromSolLightYears = position.Length,
            Seed = seed,
            IsCatalogued = true,
            IsNavigable = true,
            IsFeatured = true,
            ComponentCount = StellarMultiplicity.ComponentCount(in draw, seed),
            ApparentMagnitude = ApparentMagnitude(parameters.LuminositySolar, position.Length),
            Star = parameters,
            SoiRadiusLightYears = soiOverride,
            BodyLengthScale = spec.BodyScale,
        };
    }

    /// <summary>
    /// Example: StarId(0, −3, 5) is "uni-0-m3_5". Negative indices use "m" instead of "-", so the
    /// "-" and "_" separators stay unambiguous.
    /// </summary>
    public static string StarId(int galaxy, int i, int j) =>
        FormattableString.Invariant($"{IdPrefix}{galaxy}-{Cell(i)}_{Cell(j)}");

    /// <summary>
    /// Widens to long before negating, so int.MinValue still yields a positive number.
    /// </summary>
    private static string Cell(int index) =>
        index >= 0 ? index.ToString(CultureInfo.InvariantCulture) : FormattableString.Invariant($"m{-(long)index}");

    /// <summary>
    /// Computes absolute magnitude from luminosity relative to the Sun, then adds the distance
    /// modulus 5·log10(pc) − 5. Example: L = 1 at 32.6156 ly (10 pc) gives 4.83. Floors of 1e−6 on
    /// luminosity and 0.1 ly on distance keep the logarithms finite. Results brighter than 1.6 are
    /// clamped: L = 100 at 10 pc gives −0.17, which is returned as 1.6.
    /// </summary>
    private static double ApparentMagnitude(double luminositySolar, double distanceLightYears)
    {
        double absolute = SolarAbsoluteMagnitude -
            2.5 * DeterministicMath.Log10(Math.Max(luminositySolar, 1.0e-6));
        double parsecs = Math.Max(distanceLightYears, 0.1) / LightYearsPerParsec;
        return Math.Max(BrightestApparentMagnitude, absolute +
            5.0 * DeterministicMath.Log10(parsecs) - 5.0);
    }

    /// <summary>
    /// Checks the 3×3 block of cells around (i, j). Two stars clash when their centers are closer
    /// than both SOI radii plus 0.05 ly. The cell itself is never in accepted yet, since each cell
    /// is tried only once.
    /// </summary>
    private static bool Crowded(
        Dictionary<(int I, int J), (Vec2D Position, double Reach)> accepted,
        int i, int j, Vec2D position, double reach)
    {
        for (int dy = -1; dy <= 1; dy++)
        {
            for (int dx = -1; dx <= 1; dx++)
            {
                if (!accepted.TryGetValue((i + dx, j + dy), out var neighbor))
                    continue;
                double clearance = reach + neighbor.Reach + SphereClearanceLightYears;
                if ((neighbor.Position - position).LengthSquared < clearance * clearance)
                    return true;
            }
        }

        return false;
    }

    private static double AgeBias(Shape galaxy, Vec2D local, Vec2D position, List<NebulaShape> nebulae)
    {
        foreach (NebulaShape nebula in nebulae)
        {
            Vec2D offset = nebula.Center - position;
            if (offset.LengthSquared < nebula.Radius * nebula.Radius)
                return -1.0;
        }

        // Normalized radius. Ring galaxies get a negative bias beyond 0.4 and 0.5 inside it.
        // Spirals get 0.6 inside 0.2 and 0 elsewhere. Ellipticals are 0.8 throughout and
        // irregulars −0.5.
        double r = local.Length / galaxy.Radius;
        return galaxy.Kind switch
        {
            UniverseGalaxyKind.Elliptical => 0.8,
            UniverseGalaxyKind.Irregular => -0.5,
            UniverseGalaxyKind.Ring => r > 0.4 ? -0.3 : 0.5,
            _ => r < 0.2 ? 0.6 : 0.0,
        };
    }

    /// <summary>
    /// Packs i into the high 32 bits and j into the low 32, each read as unsigned, so every pair
    /// gives a distinct key; (−1, 2) gives 0xFFFFFFFF00000002.
    /// </summary>
    private static ulong CellKey(int i, int j) => ((ulong)(uint)i << 32) | (uint)j;

    /// <summary>
    /// Chains SplitMix over all four inputs, so swapping arguments or changing the tag changes the
    /// result; the distinct tags in this file keep the galaxy, name, nebula, cell and glow streams
    /// apart.
    /// </summary>
    private static ulong Mix(ulong a, ulong b, ulong c = 0, ulong d = 0) =>
        GenMath.SplitMix(a ^ GenMath.SplitMix(b + 7146057691288625177UL ^ GenMath.SplitMix(c + 10140184033053478359UL ^
            GenMath.SplitMix(d + 11400714819323198485UL))));

    /// <summary>
    /// Mutable galaxy description filled in by PlaceGalaxies. Center is in absolute light years,
    /// while Density, ArmPoint and the clump offsets work relative to Center.
    /// </summary>
    private sealed class Shape
    {
        public string Id = "";
        public string Name = "";
        public UniverseGalaxyKind Kind;
        public Vec2D Center;
        public double Radius;
        public double Rotation;
        public int Arms;
        public double Wind;
        public double AxisRatio;
        public double RingRadius;
        public double ArmHue;
        public double CoreHue;
        public double Saturation;
        public (Vec2D Offset, double Radius, double Strength)[] Clumps = Array.Empty<(Vec2D, double, double)>();

        public UniverseColor CoreColor => UniverseColor.FromHsv(CoreHue, 0.35, 1.0);

        public UniverseColor ArmColor => UniverseColor.FromHsv(ArmHue, Saturation, 0.95);

        /// <summary>
        /// Returns a value from 0 to 1 for a point relative to Center. It is zero at or beyond
        /// Radius, and the envelope fades it from full strength at 0.82 of the radius to zero at
        /// the edge.
        /// </summary>
        public double Density(Vec2D local)
        {
            double r = local.Length / Radius;
            if (r >= 1.0)
                return 0.0;
            double envelope = 1.0 - GenMath.SmoothStep(0.82, 1.0, r);

            double shape;
            switch (Kind)
            {
                case UniverseGalaxyKind.Spiral:
                case UniverseGalaxyKind.BarredSpiral:
                {
                    // Spiral profile: a tight core Gaussian of width 0.15 plus an exponential
                    // halo, and the arm term adds only through the halo. Inside BarredArmStart a
                    // barred spiral has no arm term.
                    double disk = DeterministicMath.Exp(-(r / 0.15) * (r / 0.15));
                    double halo = DeterministicMath.Exp(-r * 2.0);
                    double barR = Kind == UniverseGalaxyKind.BarredSpiral ? BarredArmStart : 0.0;
                    double arms = r < barR ? 0.0 : ArmStrength(local, r - barR);
                    shape = 0.95 * disk + halo * (0.08 + 1.1 * arms);
                    if (Kind == UniverseGalaxyKind.BarredSpiral)
                    {
                        (double barX, double barY) = Rotate(local, -Rotation);
                        // The bar is a Gaussian stretched along the rotated X axis, with
                        // half-length 0.28·Radius and half-width 0.07·Radius.
                        double a = barX / (BarredArmStart * Radius);
                        double b = barY / (0.07 * Radius);
                        shape += 0.85 * DeterministicMath.Exp(-(a * a + b * b));
                    }

                    break;
                }
                case UniverseGalaxyKind.Elliptical:
                {
                    (double barX, double barY) = Rotate(local, -Rotation);
                    double x = barX;
                    // Dividing Y by AxisRatio (0.5 to 0.95) narrows the ellipse along its minor
                    // axis; outside the rotated ellipse (t ≥ 1) the density is zero.
                    double y = barY / AxisRatio;
                    double t = (x * x + y * y) / (Radius * Radius);
                    shape = t < 1.0 ? 0.95 * DeterministicMath.Exp(-t * 3.5) : 0.0;
                    break;
                }
                case UniverseGalaxyKind.Irregular:
                {
                    // A faint base of 0.03 plus one Gaussian per clump, each weighted by its
                    // strength.
                    shape = 0.03;
                    foreach ((Vec2D offset, double clumpRadius, double strength) in Clumps)
                    {
                        Vec2D d = local - offset;
                        double t = d.LengthSquared / (clumpRadius * clumpRadius);
                        shape += strength * DeterministicMath.Exp(-t);
                    }

                    break;
                }
                default:
                {
                    // Ring profile: a central Gaussian of width 0.12 and a ring Gaussian of width
                    // 0.07 centered on RingRadius, over a 0.04 base.
                    double r0 = (r - RingRadius) / 0.07;
                    double core = r / 0.12;
                    shape = 0.04 + 0.9 * DeterministicMath.Exp(-core * core) +
                            0.85 * DeterministicMath.Exp(-r0 * r0);
                    break;
                }
            }

            // Clamped because the summed terms can exceed 1, and the result is used directly as a
            // probability.
            return Math.Clamp(shape * envelope, 0.0, 1.0);
        }

        /// <summary>
        /// A cosine ridge with Arms peaks around the circle, highest where theta = Rotation +
        /// Wind·armRn + 2πk/Arms. ArmPoint uses the same angle, so the density arms line up with
        /// the glow arms. Cubing narrows each ridge: 0.5 becomes 0.125.
        /// </summary>
        private double ArmStrength(Vec2D local, double armRn)
        {
            double theta = DeterministicMath.Atan2(local.Y, local.X);
            double phase = Arms * (theta - Rotation - Wind * armRn);
            double ridge = 0.5 + 0.5 * DeterministicMath.Cos(phase);
            return ridge * ridge * ridge;
        }

        /// <summary>
        /// Point on the given arm at normalized radius rn, relative to Center; in barred spirals
        /// winding starts only past BarredArmStart.
        /// </summary>
        public Vec2D ArmPoint(int arm, double rn)
        {
            double barR = Kind == UniverseGalaxyKind.BarredSpiral ? BarredArmStart : 0.0;
            double theta = Rotation + Wind * Math.Max(0.0, rn - barR) + 2 * Math.PI * arm / Arms;
            return new Vec2D(DeterministicMath.Cos(theta), DeterministicMath.Sin(theta)) * (rn * Radius);
        }

        /// <summary>
        /// Layers blobs in order: a faint halo, then kind-specific blobs, then a core and finally a
        /// white center. The stream is keyed on the seed and a hash of Id, so the same seed and id
        /// give the same glow.
        /// </summary>
        public IReadOnlyList<UniverseGlow> BuildGlow(ulong seed)
        {
            var rng = new Rng(Mix(seed, 0x610E, StableId(), 0));
            UniverseColor core = CoreColor;
            UniverseColor arm = ArmColor;
            UniverseColor whiteCore = new(1f, 0.97f, 0.92f);
            var glow = new List<UniverseGlow>(GlowPerGalaxy + 6);
            glow.Add(new UniverseGlow(Center, Radius * 1.05, 0.10f, arm.Lerp(core, 0.3)));

            switch (Kind)
            {
                case UniverseGalaxyKind.Spiral:
                case UniverseGalaxyKind.BarredSpiral:
                {
                    // Integer division: 2, 3 or 4 arms give 36, 24 or 18 blobs per arm, 72 in all.
                    int perArm = GlowPerGalaxy / Arms;
                    for (int arm1 = 0; arm1 < Arms; arm1++)
                    {
                        for (int k = 0; k < perArm; k++)
                        {
                            // t advances along the arm with jitter inside each step, and rn runs
                            // from 0.1 to 0.95. As t grows, blobs shrink, fade and shift from core
                            // color to arm color.
                            double t = (k + rng.Unit()) / perArm;
                            double rn = 0.1 + 0.85 * t;
                            var spread = new Vec2D(rng.Range(-1, 1), rng.Range(-1, 1)) * (0.03 * Radius);
                            glow.Add(new UniverseGlow(
                                Center + ArmPoint(arm1, rn) + spread,
                                Radius * (0.15 - 0.08 * t) * rng.Range(0.7, 1.3),
                                (float)(0.26 * (1.0 - 0.55 * t) * rng.Range(0.7, 1.2)),
                                core.Lerp(arm, Math.Min(1.0, t * 1.6))));
                        }
                    }

                    if (Kind == UniverseGalaxyKind.BarredSpiral)
                    {
                        // Seven bar blobs evenly spaced from −0.28 to +0.28 of the radius along
                        // the Rotation direction.
                        for (int b = -3; b <= 3; b++)
                        {
                            double along = b / 3.0 * BarredArmStart * Radius;
                            var barPos = new Vec2D(DeterministicMath.Cos(Rotation), DeterministicMath.Sin(Rotation)) * along;
                            glow.Add(new UniverseGlow(Center + barPos, Radius * 0.1, 0.32f, core));
                        }
                    }

                    break;
                }
                case UniverseGalaxyKind.Elliptical:
                {
                    var axis = new Vec2D(DeterministicMath.Cos(Rotation), DeterministicMath.Sin(Rotation));
                    for (int k = 0; k < 9; k++)
                    {
                        // Nine blobs along the major axis from −0.55 to +0.55 of the radius. Their
                        // size drops from 0.62 at the middle to 0.22 at the ends and is then
                        // scaled by AxisRatio.
                        double along = ((k - 4) / 4.0) * 0.55 * Radius;
                        double blob = Radius * (0.62 - 0.1 * Math.Abs(k - 4));
                        glow.Add(new UniverseGlow(
                            Center + axis * along,
                            blob * AxisRatio,
                            0.16f,
                            core.Lerp(arm, 0.15)));
                    }

                    break;
                }
                case UniverseGalaxyKind.Irregular:
                {
                    foreach ((Vec2D offset, double clumpRadius, double strength) in Clumps)
                    {
                        // Eight blobs per clump, scattered within 0.8 of the clump's radius.
                        for (int k = 0; k < 8; k++)
                        {
                            var spread = new Vec2D(rng.Range(-1, 1), rng.Range(-1, 1)) * (clumpRadius * 0.8);
                            glow.Add(new UniverseGlow(
                                Center + offset + spread,
                                clumpRadius * rng.Range(0.35, 0.7),
                                (float)(0.24 * strength),
                                arm.Lerp(core, rng.Unit() * 0.4)));
                        }
                    }

                    break;
                }
                default:
                {
                    // 36 blobs around the ring, each angle jittered by up to 0.6 of a step and
                    // each radius by up to 6%.
                    int points = 36;
                    for (int k = 0; k < points; k++)
                    {
                        double angle = 2 * Math.PI * (k + rng.Unit() * 0.6) / points;
                        var pos = new Vec2D(DeterministicMath.Cos(angle), DeterministicMath.Sin(angle)) *
                                  (RingRadius * Radius * rng.Range(0.94, 1.06));
                        glow.Add(new UniverseGlow(Center + pos, Radius * 0.11, 0.24f, arm));
                    }

                    break;
                }
            }

            glow.Add(new UniverseGlow(
                Center,
                Radius * (Kind == UniverseGalaxyKind.Elliptical ? 0.30 : 0.26),
                0.40f,
                core));
            glow.Add(new UniverseGlow(Center, Radius * 0.1, 0.55f, whiteCore));
            return glow.AsReadOnly();
        }

        private ulong StableId() => GalacticCatalog.StableHash(Id);
    }

    private sealed class NebulaShape
    {
        public string Id = "";
        public string Name = "";
        public string GalaxyId = "";
        public Vec2D Center;
        public double Radius;
        public double Hue;
        public double SecondHue;

        public UniverseNebula ToDef(ulong seed)
        {
            var rng = new Rng(Mix(seed, 0x4EB0, GalacticCatalog.StableHash(Id), 0));
            UniverseColor a = UniverseColor.FromHsv(Hue, 0.7, 1.0);
            UniverseColor b = UniverseColor.FromHsv(SecondHue, 0.65, 0.95);
            int blobs = 8 + rng.Int(7);
            var glow = new List<UniverseGlow>(blobs + 1);
            for (int k = 0; k < blobs; k++)
            {
                double angle = rng.Range(0, 2 * Math.PI);
                // Taking the square root of a uniform draw spreads blobs evenly over the area of a
                // disk of 0.55 of the radius instead of bunching them at the center.
                double dist = Radius * 0.55 * Math.Sqrt(rng.Unit());
                var pos = new Vec2D(DeterministicMath.Cos(angle), DeterministicMath.Sin(angle)) * dist;
                glow.Add(new UniverseGlow(
                    Center + pos,
                    Radius * rng.Range(0.3, 0.6),
                    (float)rng.Range(0.18, 0.34),
                    a.Lerp(b, rng.Unit())));
            }

            // A final central blob mixes the first hue halfway to white.
            glow.Add(new UniverseGlow(Center, Radius * 0.25, 0.30f, a.Lerp(new UniverseColor(1f, 1f, 1f), 0.5)));
            return new UniverseNebula
            {
                Id = Id,
                Name = Name,
                GalaxyId = GalaxyId,
                CenterLightYears = Center,
                RadiusLightYears = Radius,
                Color = a,
                Glow = glow.AsReadOnly(),
            };
        }
    }

    /// <summary>
    /// Adds a fixed step to the state and then SplitMix-hashes it; as a struct, each copy carries
    /// its own independent state.
    /// </summary>
    private struct Rng
    {
        private ulong _state;

        public Rng(ulong seed) => _state = seed;

        public ulong Next()
        {
            _state += 0x9E3779B97F4A7C15UL;
            return GenMath.SplitMix(_state);
        }

        public double Unit() => GenMath.Unit(Next());

        public double Range(double minimum, double maximum) => minimum + (maximum - minimum) * Unit();

        /// <summary>
        /// The Min guards against Unit() * exclusiveMaximum reaching exclusiveMaximum, so Int(3)
        /// yields only 0, 1 or 2.
        /// </summary>
        public int Int(int exclusiveMaximum) => Math.Min(exclusiveMaximum - 1, (int)(Unit() * exclusiveMaximum));
    }
}
