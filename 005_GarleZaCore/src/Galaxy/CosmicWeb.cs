using System;
using System.Collections.Immutable;
using System.Globalization;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy
{
    /// <summary>
    /// The scale where individual galaxies stop being useful answers. This layer
    /// is deliberately not a list of faint glyphs: large, low-contrast, curved
    /// structures that a person can feel but not usually identify one by one.
    /// </summary>
    public static class CosmicWeb
    {
        /// <summary>
        /// Probability is the base chance per cell, Clustering the exponent on density, and
        /// MinimumDensity the gate below which a cell stays empty. Tiers 0–3 allow any density, so
        /// they can appear in voids.
        /// </summary>
        readonly record struct Tier(
            double Probability,
            double MinimumRadius,
            double MaximumRadius,
            double Clustering,
            double MinimumDensity,
            double StarDensityPeak)
        {
            public double Probability { get; init; } = Probability;
            public double MinimumRadius { get; init; } = MinimumRadius;
            public double MaximumRadius { get; init; } = MaximumRadius;
            public double Clustering { get; init; } = Clustering;
            public double MinimumDensity { get; init; } = MinimumDensity;
            public double StarDensityPeak { get; init; } = StarDensityPeak;
        }

        public const string IdPrefix = "cw";
        public const int TierCount = 8;
        public const double BaseCellLightYears = 1_000_000.0;
        public const double ObservableRadiusLightYears = 46_500_000_000.0;
        public const double CmbRadiusLightYears = 45_400_000_000.0;
        public const double GeneratedRadiusLightYears = 10_000_000_000_000.0;
        const double LocalGroupClearLightYears = 33_000_000.0;
        const double LocalGroupBlendLightYears = 40_000_000.0;
        const double CatalogBucketLightYears = 5_000_000.0;

        // Smoothly varying large-scale density, wrapped around void disks and
        // thin filament ridges. These are visual/astronomical approximations,
        // not a claim that the local simulation contains a table of these
        // structures. The foam is global and cannot create a visible wall around
        // the carved bubble.
        const double FoamCellLightYears = 160_000_000.0;
        const double FineFoamCellLightYears = 45_000_000.0;
        const double StructureFadeStartCells = 0.25;
        const double StructureFadeEndCells = 0.7;
        const double WarpShare = 0.35;
        const double CoarseMean = 0.5029;
        const double WallWidth = 0.07;
        const double NodeWidth = 0.12;
        const double VoidFloor = 0.08;
        const double WallGain = 1.6;
        const double NodeGain = 6.0;
        const double FineFloor = 0.4;
        const double FineWallGain = 1.0;
        const double FineNodeGain = 2.5;
        const double FineMean = 0.6111;
        const double ClusterCoreShare = 0.2;
        const int CacheLimit = 16384;
        const double QuasarShare = 0.005;
        const double FilamentReach = 0.45;
        const double FilamentFloor = 0.3;
        const double MinimumWallStrength = 0.12;
        const double WallStrengthSpread = 2.6;
        const double MinimumNodeStrength = 0.3;
        const double NodeStrengthSpread = 1.4;
        const double StrengthNoiseFrequency = 1.3;
        const double WallRidgeGain = 1.2;
        const double PrefilterSpread = 2.25;
        internal const ulong FoamSalt = 8808085747198479750UL;
        internal const ulong FineFoamSalt = 4507310898834835365UL;
        const ulong NodeSalt = 3622009729038561421UL;
        const ulong WallStrengthSalt = 9172280023384029625UL;

        static readonly Tier[] Tiers =
        [
            new(0.100, 2_000.0, 6_000.0, 1.0, 0.0, 0.08),
            new(0.120, 5_000.0, 15_000.0, 1.1, 0.0, 0.40),
            new(0.130, 12_000.0, 30_000.0, 1.2, 0.0, 1.20),
            new(0.150, 25_000.0, 55_000.0, 1.35, 0.0, 2.00),
            new(0.160, 45_000.0, 90_000.0, 1.5, 0.3, 2.00),
            new(0.180, 70_000.0, 150_000.0, 1.7, 0.8, 2.00),
            new(0.200, 120_000.0, 260_000.0, 2.0, 1.5, 2.00),
            new(0.220, 200_000.0, 500_000.0, 2.3, 3.0, 2.00),
        ];

        static readonly object CacheGate = new();
        static readonly System.Collections.Generic.Dictionary<(int Tier, long X, long Y), GalaxyDef?> Cache = new();
        static DeepSkyCatalog? _cacheSource;
        const ulong WarpSalt = 6566111790500532330UL;
        const ulong GalaxySalt = 14097894508562428199UL;

        /// <summary>
        /// Catalog disks are grouped by 5-million-light-year bucket, so each overlap test reads
        /// nine buckets rather than the whole catalog.
        /// </summary>
        static readonly DeepSkyDerived<DiskIndex> CatalogDisks = new DeepSkyDerived<DiskIndex>(deep =>
        {
            var lists = new System.Collections.Generic.Dictionary<(long, long), System.Collections.Generic.List<(Vec2D, double)>>();
            foreach (var galaxy in deep.Galaxies)
            {
                var key = CatalogBucket(galaxy.PositionLightYears);
                if (!lists.TryGetValue(key, out var disks)) lists[key] = disks = new System.Collections.Generic.List<(Vec2D, double)>(4);
                disks.Add((galaxy.PositionLightYears, galaxy.RadiusLightYears));
            }
            var index = new System.Collections.Generic.Dictionary<(long, long), (Vec2D Center, double Radius)[]>(lists.Count);
            foreach (var (key, disks) in lists) index[key] = disks.ToArray();
            return new DiskIndex { Buckets = index };
        });

        sealed class DiskIndex { public required System.Collections.Generic.Dictionary<(long, long), (Vec2D Center, double Radius)[]> Buckets { get; init; } }

        /// <summary>
        /// Floor rather than truncation, so positions just below zero land in bucket −1 instead of
        /// sharing bucket 0.
        /// </summary>
        static (long, long) CatalogBucket(Vec2D position) => (
            (long)Math.Floor(position.X / CatalogBucketLightYears),
            (long)Math.Floor(position.Y / CatalogBucketLightYears));

        // The coarse union geometry above is wide enough for every generated
        // wall, filament, void, and node to touch several authored objects. The
        // named bubble itself contains a small floor, so a wall can appear
        // outside it while adjacent to a node and create the visible "void bleeds
        // through the web" artifact. Keep extragalactic priors away from the
        // union whenever a deterministic, finite neighborhood catalog is
        // available; without a catalog, the established smooth geometry remains.
        static bool OverlapsCatalog(Vec2D position, double radius)
        {
            var buckets = CatalogDisks.Value.Buckets;
            var (cx, cy) = CatalogBucket(position);
            for (var dy = -1; dy <= 1; dy++)
                for (var dx = -1; dx <= 1; dx++)
                    if (buckets.TryGetValue((cx + dx, cy + dy), out var disks))
                        for (var n = 0; n < disks.Length; n++)
                        {
                            var (center, catalogRadius) = disks[n];
                            // The disk test widens the summed radii by 20%. The 3×3 bucket block
                            // finds every centre within one 5-million-light-year bucket on each
                            // axis, which covers the envelope while it stays under that width.
                            var envelope = (catalogRadius + radius) * 1.2;
                            if ((center - position).LengthSquared < envelope * envelope) return true;
                        }
            return false;
        }

        /// <summary>
        /// Tier 0 cells are 1 million light years wide, and each tier doubles that, reaching 128
        /// million at tier 7.
        /// </summary>
        public static double CellLightYears(int tier) => BaseCellLightYears * (1L << tier);

        /// <summary>
        /// A cell farther than its favorable radius plus its own half-diagonal
        /// cannot contain a falloff-reachable sample, so expanding to the
        /// nearest cell across the favorable limit still reaches every
        /// candidate inside it.
        /// </summary>
        static bool CellSpan(double min, double max, double cell, out long first, out long last)
        {
            // Clamping to the generated radius plus two cells keeps huge or infinite bounds finite
            // before the cast to long. NaN bounds fail the comparison below.
            var padded = GeneratedRadiusLightYears + 2.0 * cell;
            min = Math.Max(min, -padded);
            max = Math.Min(max, padded);
            if (!(min <= max))
            {
                // A room entirely past the cell's reach has no span at all.
                first = 0;
                // last = first − 1 makes any caller loop run zero times.
                last = -1;
                return false;
            }
            first = (long)Math.Floor(min / cell);
            last = (long)Math.Floor(max / cell);
            return true;
        }

        /// <summary>
        /// Smoothed cosmic-web density. <paramref name="smoothingLightYears"/> is
        /// the caller's known footprint half-width. Large-scale cells wider than
        /// that footprint fade to their mean.
        /// </summary>
        /// <remarks>
        /// Two distinct things set the fade-to-mean ramp, and only one of them is
        /// physical: the smoothing footprint (caller-passed, solid), and the ramp
        /// endpoints <see cref="StructureFadeStartCells"/> and
        /// <see cref="StructureFadeEndCells"/> expressed in foam cells. The
        /// endpoints are a hand-tuned perceptual choice - structure begins to
        /// dissolve at a quarter of a cell and is gone by seven-tenths - derived
        /// from nothing in the simulation.
        /// </remarks>
        public static double DensityAt(Vec2D positionLightYears, double smoothingLightYears = 0.0)
        {
            var pos = Warp(positionLightYears);
            var cells = smoothingLightYears / FoamCellLightYears;
            var fineCells = smoothingLightYears / FineFoamCellLightYears;
            var visibility = GenMath.SmoothStep(StructureFadeStartCells, StructureFadeEndCells, cells);
            var fineVisibility = GenMath.SmoothStep(StructureFadeStartCells, StructureFadeEndCells, fineCells);
            // At full visibility the foam is not evaluated at all.
            var coarse = visibility >= 1.0 ? CoarseMean
                : GenMath.Lerp(Foam(pos, FoamCellLightYears, FoamSalt, VoidFloor, WallGain, NodeGain, cells), CoarseMean, visibility);
            var fine = fineVisibility >= 1.0 ? FineMean
                : GenMath.Lerp(Foam(pos, FineFoamCellLightYears, FineFoamSalt, FineFloor, FineWallGain, FineNodeGain, fineCells), FineMean, fineVisibility);
            // CoarseMean × FineMean is 0.5029 × 0.6111 = 0.30732219, so a footprint wide enough to
            // fade both foams to their means yields a density of exactly 1.0 before catalog
            // structures apply.
            var density = coarse * fine / 0.30732219;
            // Named/emitter regions are explicitly rough and apply only inside
            // their own radius; they cannot reintroduce a global wall containing
            // or excluding the whole 10 trillion light-year generated space.
            // Add each family as a signed visualization modifier rather than
            // letting a late large modifier erase the emitters being shown.
            foreach (var s in CosmicStructureCatalog.All)
            {
                var dxy = positionLightYears.X - s.PositionLightYears.X;
                var dyy = positionLightYears.Y - s.PositionLightYears.Y;
                if (dxy * dxy + dyy * dyy >= s.RadiusLightYears * s.RadiusLightYears) continue;
                var normalized = s.NormalizedDistance(positionLightYears);
                if (normalized >= 1.0) continue;
                // Example: a footprint twice the structure radius scales its effect by 0.25.
                double quality = smoothingLightYears > s.RadiusLightYears ? (s.RadiusLightYears / smoothingLightYears) * (s.RadiusLightYears / smoothingLightYears) : 1.0;
                switch (s.Kind)
                {
                    case CosmicStructureKind.Cluster:
                    case CosmicStructureKind.Attractor:
                        // The dense innermost 20% is a finite high-resolution
                        // patch. The earlier blanket 0.4 multiplier painted a
                        // visibly opaque elliptical core, so preserve the
                        // authored excess inside the same physical core that the
                        // underlying system appearance describes.
                        var clusterShape = normalized / ClusterCoreShare;
                        // At a normalized distance of 0.2 the excess is halved, and the taper from
                        // 0.6 to 1 brings it to zero at the edge.
                        density += quality * s.Strength * (1d - GenMath.SmoothStep(0.6, 1, normalized)) / (1 + clusterShape * clusterShape);
                        break;
                    case CosmicStructureKind.Supercluster:
                        // Supercluster, wall and void terms multiply the running density. They
                        // also scale any excess added earlier, so the total depends on catalog
                        // order.
                        density *= 1d + quality * (s.Strength - 1d) * (1d - GenMath.SmoothStep(0.5, 1, normalized));
                        break;
                    case CosmicStructureKind.Wall:
                        density *= 1d + quality * (s.Strength - 1d) * (1d - GenMath.SmoothStep(0.5, 1, normalized));
                        density += quality * (s.Strength - 1d) * WallRidgeGain * (1d - GenMath.SmoothStep(ClusterCoreShare, 1, normalized));
                        break;
                    case CosmicStructureKind.Void:
                        // A void of Strength 0.3 at full quality multiplies density by 0.3, flat
                        // out to 0.75 of its radius.
                        density *= 1d - quality * (1d - s.Strength) * (1d - GenMath.SmoothStep(0.75, 1, normalized));
                        break;
                }
            }
            return density;
        }

        /// <summary>
        /// Exposed so the sky can fade both the visual web field and its
        /// photometry at the same scale.
        /// </summary>
        public static double StructureVisibility(double smoothingLightYears) =>
            1.0 - GenMath.SmoothStep(StructureFadeStartCells, StructureFadeEndCells,
                smoothingLightYears / FoamCellLightYears);

        /// <summary>
        /// Returns the deterministic galaxy defined by this ID, without host or
        /// runtime identity: sky addresses should stay portable across game
        /// instances.
        /// </summary>
        public static GalaxyDef? TryGalaxyById(string id)
        {
            if (id is null || !id.StartsWith(IdPrefix, StringComparison.Ordinal)) return null;
            var sep1 = id.IndexOf('_', IdPrefix.Length);
            if (sep1 < 0) return null;
            var sep2 = id.IndexOf('_', sep1 + 1);
            if (sep2 < 0) return null;
            // Tier accepts digits only, with no sign or spaces, while x and y also take a leading
            // sign. Out-of-range tiers fail here before any generation.
            if (!int.TryParse(id.AsSpan(IdPrefix.Length, sep1 - IdPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out var tier) ||
                tier < 0 || tier >= TierCount ||
                !long.TryParse(id.AsSpan(sep1 + 1, sep2 - sep1 - 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var x) ||
                !long.TryParse(id.AsSpan(sep2 + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var y))
                return null;
            // Reject non-canonical digit spellings by round-tripping instead of
            // enumerating every accepted Int64 shape.
            var galaxy = Cached(tier, x, y);
            // Other spellings, such as "cw3_+12_40" or "cw03_12_40", regenerate as "cw3_12_40" and
            // are rejected. An ID for a cell with no galaxy also yields null.
            return galaxy?.Id == id ? galaxy : null;
        }

        /// <summary>
        /// Invariant culture keeps the minus sign and digits the same on every machine, and the
        /// round-trip check in TryGalaxyById depends on that.
        /// </summary>
        public static string GalaxyId(int tier, long x, long y) =>
            $"{IdPrefix}{tier.ToString(CultureInfo.InvariantCulture)}_{x.ToString(CultureInfo.InvariantCulture)}_{y.ToString(CultureInfo.InvariantCulture)}";

        /// <summary>
        /// Every web galaxy inside the circle. The caller supplies the radius.
        /// Per-tier cell spans and a 64-cell ceiling per tier keep a live pass
        /// over every tier bounded.
        /// </summary>
        public static void GalaxiesNear(Vec2D positionLightYears, double radiusLightYears, System.Collections.Generic.List<GalaxyDef> output)
        {
            for (var tier = 0; tier < TierCount; tier++)
            {
                var cell = CellLightYears(tier);
                var reach = Tiers[tier].MaximumRadius + radiusLightYears;
                // A tier whose block of cells exceeds 64 is skipped as a whole, not truncated, so
                // wide circles get nothing from the finest tiers. Reach adds the tier's largest
                // radius, so a disk centred outside the circle but touching it is still found.
                if (!CellSpan(positionLightYears.X - reach, positionLightYears.X + reach, cell, out var first, out var last) ||
                    !CellSpan(positionLightYears.Y - reach, positionLightYears.Y + reach, cell, out var firstY, out var lastY) ||
                    (last - first + 1d) * (lastY - firstY + 1d) > 64d)
                    continue;
                // The outer variable walks the Y span and the inner one the X span. Cached
                // receives the X index first, matching the ID and cache key order.
                for (var x = firstY; x <= lastY; x++)
                    for (var y = first; y <= last; y++)
                    {
                        var galaxy = Cached(tier, y, x);
                        if (galaxy is null) continue;
                        var combined = galaxy.RadiusLightYears + radiusLightYears;
                        if ((galaxy.PositionLightYears - positionLightYears).LengthSquared <= combined * combined)
                            output.Add(galaxy);
                    }
            }
        }

        /// <summary>
        /// Samples one tier's visible span, returning how many cells that
        /// required, or zero when the span was beyond <paramref name="cellBudget"/>
        /// straight away. The budget is checked against the requested span
        /// <em>before</em> any cell is sampled: the walk reads every cell in the
        /// span (almost all of them rejected), so capping only the results let a
        /// coarse cell span millions of cells and stall the main thread.
        /// </summary>
        public static int QueryTier(int tier, Vec2D min, Vec2D max, System.Collections.Generic.List<GalaxyDef> output, int cellBudget)
        {
            var cell = CellLightYears(tier);
            var reach = Tiers[tier].MaximumRadius;
            if (!CellSpan(min.X - reach, max.X + reach, cell, out var first, out var last) ||
                !CellSpan(min.Y - reach, max.Y + reach, cell, out var firstY, out var lastY))
                return 0;
            // Computed in double so a wide span cannot overflow the multiplication. The cast back
            // fits an int because requested is at most cellBudget.
            var requested = (last - first + 1d) * (lastY - firstY + 1d);
            if (requested > cellBudget) return 0;
            // Unlike GalaxiesNear, this walk calls TryCreate directly and bypasses the cache.
            for (var y = firstY; y <= lastY; y++)
                for (var x = first; x <= last; x++)
                    if (TryCreate(tier, x, y, out var galaxy)) output.Add(galaxy);
            return (int)requested;
        }

        public static bool TryCreate(int tier, long x, long y, out GalaxyDef galaxy)
        {
            galaxy = null!;
            if (tier < 0 || tier >= TierCount) return false;
            var parameters = Tiers[tier];
            var cell = CellLightYears(tier);
            // Every draw below comes from this one stream, so reordering, adding or skipping a U()
            // call changes all later values for every existing ID. Both AxisRatio branches draw
            // exactly once, which keeps the count fixed.
            ulong state = GalaxyStarField.Mix(GalaxySalt ^ (ulong)tier, (ulong)x, (ulong)y);
            double U() => GenMath.Unit(state = GalaxyStarField.Next(state));
            // Each position lies in the inner 10%–90% of its cell on both axes.
            var position = new Vec2D((x + 0.1 + 0.8 * U()) * cell, (y + 0.1 + 0.8 * U()) * cell);
            var distance = position.Length;
            if (distance > GeneratedRadiusLightYears) return false;
            // The local group is not part of the web. Blend it out before
            // pretending that another galaxy occupies the observer's neighborhood.
            var blend = GenMath.SmoothStep(LocalGroupClearLightYears, LocalGroupBlendLightYears, distance);
            if (blend <= 0) return false;
            var density = DensityAt(position);
            if (density < parameters.MinimumDensity) return false;
            // Example: tier 4 at density 2 gives 0.16 × 2^1.5 ≈ 0.45 with full blend. The cap at 1
            // only binds in dense regions on high-clustering tiers.
            var probability = Math.Min(1, parameters.Probability * DeterministicMath.Pow(density, parameters.Clustering) * blend);
            if (U() >= probability) return false;
            // Raising the uniform draw to a power turns it into a distribution
            // peaked at the low end.
            var radius = parameters.MinimumRadius + (parameters.MaximumRadius - parameters.MinimumRadius)
                * DeterministicMath.Pow(U(), StrengthNoiseFrequency);
            // This test comes after the radius draw because the envelope needs the final radius.
            if (OverlapsCatalog(position, radius))
                return false;
            var morph = Morphology(tier, density, U());
            // The seed is the stream state after the position, acceptance, radius and morphology
            // draws, taken before the draws below.
            var seed = state;
            var galaxy0 = GalaxyAppearance.WithTypicalLook(new GalaxyDef
            {
                Id = GalaxyId(tier, x, y),
                Name = GalacticDesignation.Galaxy(x, y),
                Morphology = morph,
                PositionLightYears = position,
                DistanceLightYears = distance,
                RadiusLightYears = radius,
                AxisRatio = morph is GalaxyMorphology.Irregular or GalaxyMorphology.DwarfIrregular
                    or GalaxyMorphology.DwarfElliptical or GalaxyMorphology.DwarfSpheroidal
                    ? 0.5 + 0.5 * U() : 0.12 + 0.88 * U(),
                OrientationRadians = U() * Math.PI * 2.0,
                StarDensityPeak = Math.Min(2.0, parameters.StarDensityPeak * (StructureFadeEndCells + 0.6 * U())),
                NucleusAccretion = NucleusAccretion(tier, distance, U(), U()),
                Group = HomeStructure(position),
                IsKnown = false,
                Seed = seed
            });
            var blackHole = GalaxyAppearance.EstimatedBlackHoleSolarMasses(galaxy0);
            galaxy = galaxy0 with { CentralBlackHoleSolarMasses = blackHole, BlackHoleIsEstimated = blackHole.HasValue };
            return true;
        }

        static GalaxyDef? Cached(int tier, long x, long y)
        {
            // A catalog-only change must not reuse generated web galaxies after
            // a named object is promoted to a real environment.
            var catalog = DeepSkyCatalog.Current;
            lock (CacheGate)
            {
                if (!ReferenceEquals(_cacheSource, catalog)) { Cache.Clear(); _cacheSource = catalog; }
                if (Cache.TryGetValue((tier, x, y), out var hit)) return hit;
            }
            // Generation runs outside the lock, so density and catalog work never holds the gate.
            // Two threads may build the same cell, and both derive it from the same seed, so the
            // later write stores the same value.
            var result = TryCreate(tier, x, y, out var galaxy) ? galaxy : null;
            lock (CacheGate)
            {
                // A catalog swap during generation leaves the result unstored, so the fresh cache
                // never holds a galaxy judged against the old catalog.
                if (!ReferenceEquals(_cacheSource, catalog)) return result;
                // Reaching the limit empties the whole cache rather than evicting entries. Empty
                // cells are cached as null too and count toward the limit.
                if (Cache.Count >= CacheLimit) Cache.Clear();
                Cache[(tier, x, y)] = result;
            }
            return result;
        }

        static GalaxyMorphology Morphology(int tier, double density, double u)
        {
            // This is 0 at density 2 or less and 1 at 8 or more.
            var normalizedDensity = GenMath.SmoothStep(2, 8, density);
            if (tier == 0)
            {
                // Below density 1, 90% are dwarf irregulars. The rest split 55% dwarf elliptical
                // and 45% dwarf spheroidal.
                var irregular = density < 1 ? 0.9 : FilamentReach * (1 - normalizedDensity);
                return u < irregular
                    ? GalaxyMorphology.DwarfIrregular
                    : u < irregular + (1 - irregular) * 0.55
                        ? GalaxyMorphology.DwarfElliptical : GalaxyMorphology.DwarfSpheroidal;
            }
            if (tier == 1)
            {
                var elliptical = 0.15 + 0.6 * normalizedDensity;
                if (u < elliptical) return u < elliptical * 0.5 ? GalaxyMorphology.DwarfElliptical : GalaxyMorphology.Lenticular;
                var remainder = (u - elliptical) / (1 - elliptical);
                return remainder < 0.3 ? GalaxyMorphology.Irregular
                    : remainder < StructureFadeEndCells ? GalaxyMorphology.Spiral : GalaxyMorphology.BarredSpiral;
            }
            // Tier 7 is always elliptical. Tier 6 is spiral for up to 15% of draws at low density
            // and never at normalized density 1.
            if (tier is 6 or 7)
                return tier == 6 && u > 0.85 + 0.15 * normalizedDensity ? GalaxyMorphology.Spiral : GalaxyMorphology.Elliptical;
            // Example: tier 4 at normalized density 0.5 gives 0.2 + 0.24 + 0.275 = 0.715 early
            // types. The 0.92 cap always leaves spirals a share.
            var early = Math.Min(0.92, ClusterCoreShare + 0.12 * (tier - 2) + 0.55 * normalizedDensity);
            if (u < early) return u < early * (tier >= 5 ? StructureFadeEndCells : 0.5)
                    ? GalaxyMorphology.Elliptical : GalaxyMorphology.Lenticular;
            var spirals = (u - early) / (1 - early);
            // Of the late types, 0.3% are rings and, on tier 2 only, the next 3% are irregular.
            return spirals < 0.003 ? GalaxyMorphology.Ring
                : spirals < 0.033 && tier == 2 ? GalaxyMorphology.Irregular
                : spirals < 0.58 ? GalaxyMorphology.Spiral : GalaxyMorphology.BarredSpiral;
        }

        static double NucleusAccretion(int tier, double distance, double u, double v)
        {
            var quasarShare = tier >= 5 ? QuasarShare : 0;
            // Only tiers 5 and up get the 0.5% quasar share, with accretion 0.9–1.0. Others get
            // 0.05–0.30.
            if (u < quasarShare) return 0.9 + 0.1 * v;
            return 0.05 + StructureFadeStartCells * v;
        }

        /// <summary>
        /// Local context without imposed hierarchy. Nested regions overlap
        /// naturally; a simple rank only chooses the most specific overlap to name.
        /// </summary>
        static string? HomeStructure(Vec2D position)
        {
            string? result = null;
            var bestRank = int.MaxValue;
            foreach (var s in CosmicStructureCatalog.All)
            {
                var rank = s.Kind switch { CosmicStructureKind.Cluster => 0, CosmicStructureKind.Group => 1, CosmicStructureKind.Void => 2, CosmicStructureKind.Wall => 3, CosmicStructureKind.Supercluster => 4, _ => 5 };
                // Equal ranks keep the first match in catalog order, and unlisted kinds such as
                // Attractor rank last. The rank test comes first to skip distance work.
                if (rank >= bestRank || s.NormalizedDistance(position) >= 1.0) continue;
                bestRank = rank;
                result = s.Name;
            }
            return result;
        }

        // Domain warp from two independent value-noise fields, so walls and
        // voids do not line up with the cell grid. Each axis moves by up to 35%
        // of the 160-million-light-year foam cell either way.
        static Vec2D Warp(Vec2D p)
        {
            var x = p.X / FoamCellLightYears * StrengthNoiseFrequency;
            var y = p.Y / FoamCellLightYears * StrengthNoiseFrequency;
            var wx = (ValueNoise(WarpSalt, x, y) - 0.5) * 112_000_000.0;
            // The second field uses its own salt and an offset origin, so the two axes do not move
            // together.
            var wy = (ValueNoise(14206880293339769983UL, x + 17.3, y - 9.1) - 0.5) * 112_000_000.0;
            return new Vec2D(p.X + wx, p.Y + wy);
        }

        /// <summary>
        /// Distances are in cell units. A wall ridge lies where the nearest and second sample
        /// points are nearly equidistant, and a node where the third is also close.
        /// </summary>
        internal static double Foam(Vec2D p, double cell, ulong salt, double floor, double wallGain, double nodeGain, double blur = 0.0)
        {
            var fx = p.X / cell;
            var fy = p.Y / cell;
            var cx = (long)Math.Floor(fx);
            var cy = (long)Math.Floor(fy);
            double nearest = double.PositiveInfinity, second = nearest, third = nearest;
            for (var dy = -1; dy <= 1; dy++)
                for (var dx = -1; dx <= 1; dx++)
                {
                    var state = GalaxyStarField.Hash2(salt, cx + dx, cy + dy);
                    // Each sample point sits in the inner 10%–90% of its cell.
                    var sampleX = cx + dx + 0.1 + 0.8 * GenMath.Unit(state);
                    state = GalaxyStarField.Next(state);
                    var sampleY = cy + dy + 0.1 + 0.8 * GenMath.Unit(state);
                    var ex = fx - sampleX;
                    var ey = fy - sampleY;
                    var distance = Math.Sqrt(ex * ex + ey * ey);
                    if (distance < nearest) { third = second; second = nearest; nearest = distance; }
                    else if (distance < second) { third = second; second = distance; }
                    else if (distance < third) third = distance;
                }
            // `blur` is the smoothing footprint in cells. Widening the wall and
            // node profiles by it prefilters the ridges, so they fade towards
            // the mean instead of aliasing.
            var wallRootWidth = Math.Sqrt(WallWidth * WallWidth + PrefilterSpread * blur * blur);
            var nodeRootWidth = Math.Sqrt(NodeWidth * NodeWidth + PrefilterSpread * blur * blur);
            var wallDistance = (second - nearest) / wallRootWidth;
            var nodeDistance = Math.Max(0, (third - nearest) / nodeRootWidth);
            // nodeRoot is 1 at zero blur and shrinks as blur grows; its square scales node peaks,
            // for example to about 0.39 at blur 0.1.
            var nodeRoot = 0.12 / nodeRootWidth;
            // Strength varies smoothly across the field, so some walls and nodes
            // are rich and others faint.
            var wallStrengthNoise = GenMath.SmoothStep(ClusterCoreShare, 0.8, ValueNoise(
                salt ^ WallStrengthSalt, fx * StrengthNoiseFrequency, fy * StrengthNoiseFrequency));
            // Wall strength spans 0.12 to 2.72, and cubing the noise leaves most walls faint and
            // few rich. Node strength below spans 0.3 to 1.7.
            var wallStrength = MinimumWallStrength + WallStrengthSpread * wallStrengthNoise * wallStrengthNoise * wallStrengthNoise;
            var nodeStrength = MinimumNodeStrength + NodeStrengthSpread * GenMath.SmoothStep(0.15, 0.85, ValueNoise(
                salt ^ NodeSalt, fx * StrengthNoiseFrequency, fy * StrengthNoiseFrequency));
            var filament = (third - nearest) / FilamentReach;
            // Filament visibility is 1.0 at a node and decays to 0.3 far from one, so walls fade
            // between nodes.
            var visibility = FilamentFloor + StructureFadeEndCells * DeterministicMath.Exp(-filament * filament);
            return floor
                + wallGain * wallStrength * visibility * (WallWidth / wallRootWidth) * DeterministicMath.Exp(-wallDistance * wallDistance)
                + nodeGain * nodeStrength * nodeRoot * nodeRoot * DeterministicMath.Exp(-nodeDistance * nodeDistance);
        }

        static double ValueNoise(ulong seed, double x, double y)
        {
            var x0 = Math.Floor(x); var y0 = Math.Floor(y);
            var tx = x - x0; var ty = y - y0;
            var sx = tx * tx * (3.0 - 2.0 * tx);
            var sy = ty * ty * (3.0 - 2.0 * ty);
            var ix = (long)x0;
            var iy = (long)y0;
            var n00 = GenMath.Unit(GalaxyStarField.Hash2(seed, ix, iy));
            var n10 = GenMath.Unit(GalaxyStarField.Hash2(seed, ix + 1, iy));
            var n01 = GenMath.Unit(GalaxyStarField.Hash2(seed, ix, iy + 1));
            var n11 = GenMath.Unit(GalaxyStarField.Hash2(seed, ix + 1, iy + 1));
            // This is a bilinear blend with smoothstep weights. It is continuous across lattice
            // lines and equals the corner hash at each integer point.
            return n00 + (n10 - n00) * sx + (n01 - n00) * sy + (n00 - n10 - n01 + n11) * sx * sy;
        }
    }
}
