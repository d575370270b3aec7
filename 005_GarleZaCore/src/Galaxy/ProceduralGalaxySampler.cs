using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy
{
    /// <summary>One cell's deterministic star: authored by procedural generation from its absolute grid coordinate, never stored. The sample IS its <see cref="StarSystemDef.Seed"/>, so zooming in past the <see cref="ProceduralGalaxySampler.InteractiveCellSizeLightYears"/> threshold promotes the exact same star to an explorable system (same star ⇒ same discoveries). Ids are <c>proc:&lt;x&gt;:&lt;y&gt;</c> and form like every other system id.
    /// </summary>
    /// <param name="GalaxyId">The galaxy def this sample belongs to (null = the Milky Way).</param>
    /// <param name="AppearExponent">The galaxy's pick-sharpening exponent (0 = off).</param>
    /// <param name="Quantile">The appearance quantile (the sample's <see cref="BrightnessQuantile"/>).</param>
    /// <param name="AgeBias">The per-sample age shift.</param>
    public readonly record struct ProceduralStarSample(
        ulong Id, Vec2D PositionLightYears, float Brightness, float TemperatureK,
        long CellX, long CellY, double CellSizeLightYears, string? GalaxyId = null, int AppearExponent = 0,
        double Quantile = 1.0, float AgeBias = 0f)
    {
        /// <summary>The full per-star truth derived from this sample: mass, temperature class, component, age. Derived, not stored — <see cref="Brightness"/> stays the presentation pick, this is the physics.</summary>
        public StellarDraw Stellar => StellarPopulation.Draw(Quantile, AgeBias, GalaxyStarField.DetailOf(Id));

        /// <summary>True for the stellar upper tail (above <see cref="StellarPopulation.BlackHoleQuantileFloor"/>) whose component is a black hole.</summary>
        public bool IsBlackHole => Quantile > StellarPopulation.BlackHoleQuantileFloor && StellarPopulation.ComponentAt(Quantile, AgeBias) == StellarPopulationComponent.BlackHole;

        /// <summary>True for the upper-middle tail (above <see cref="StellarPopulation.RemnantQuantileFloor"/>) whose component is a neutron star.</summary>
        public bool IsNeutronStar => Quantile > StellarPopulation.RemnantQuantileFloor && StellarPopulation.ComponentAt(Quantile, AgeBias) == StellarPopulationComponent.NeutronStar;
    }

    /// <summary>Procedural star sampling for the galaxy.
    /// The prepared galaxy is engine-owned immutable data; every query is bounded and
    /// returns an absolute, deterministic star independent of previous viewpoints.
    /// </summary>
    public static class ProceduralGalaxySampler
    {
        public const double DiskRadiusLightYears = 52850.0;
        public const double InteractiveCellSizeLightYears = 2.0;
        public const double InteractiveMaximumLightYearsPerPixel = 0.10;
        public const double CatalogBlendStartLightYears = 42.0;
        public const double CatalogBlendEndLightYears = 50.0;

        private const string SystemIdPrefix = "proc:";
        private const string LodSystemIdPrefix = "proc-lod:";
        // Centre of the Milky Way in Sol-centric lightyears.
        public static readonly Vec2D GalacticCentreLightYears = GalacticProjection.GalacticCentre;

        // Galaxies near the probe's radius; thread-static scratch so the probes do not allocate.
        [ThreadStatic] private static List<GalaxyDef>? _nearGalaxies;
        // A lone neutron star that hosts pulsar planets.
        public static bool PulsarHasPlanets(in ProceduralStarSample sample)
        {
            if (!sample.IsNeutronStar) return false;
            var draw = sample.Stellar;
            // Pulsar planets are possible only when the neutron star has no companion.
            return StellarMultiplicity.ComponentCount(in draw, sample.Id) == 1 && ProceduralStarSystemGenerator.HasPulsarPlanets(sample.Id);
        }

        public static IReadOnlyList<ProceduralStarSample> Query(Vec2D minLightYears, Vec2D maxLightYears, double lightYearsPerPixel, int maximum = 1400)
        {
            // The initial capacity is capped at 512 and a negative maximum counts as 0, so a large
            // budget does not preallocate.
            var samples = new List<ProceduralStarSample>(Math.Min(Math.Max(maximum, 0), 512));
            QueryInto(minLightYears, maxLightYears, lightYearsPerPixel, samples, maximum);
            return samples;
        }

        public static void QueryInto(Vec2D minLightYears, Vec2D maxLightYears, double lightYearsPerPixel, List<ProceduralStarSample> output, int maximum = 1400)
        {
            ArgumentNullException.ThrowIfNull(output);
            output.Clear();
            // Output is cleared before this early return, so an invalid budget or scale leaves it
            // empty rather than stale.
            if (maximum <= 0 || lightYearsPerPixel <= 0.0) return;

            output.EnsureCapacity(Math.Min(maximum, 1400));
            double cellSize = VisualCellSize(lightYearsPerPixel);
            // Only this coarse visual path trims to the budget. The interactive and explicit-level
            // queries pass false.
            GalaxyStarField.MilkyWay.QueryAtLevel(minLightYears, maxLightYears, cellSize, output, maximum, allowVisualCoarsening: true);
        }

        /// <summary>Query the explorable leaf cells (<see cref="InteractiveCellSizeLightYears"/>) in the viewport, bounded by <paramref name="maximum"/>.</summary>
        public static void QueryInteractiveInto(Vec2D minLightYears, Vec2D maxLightYears, List<ProceduralStarSample> output, int maximum = 1400)
        {
            ArgumentNullException.ThrowIfNull(output);
            output.Clear();
            if (maximum <= 0) return;

            output.EnsureCapacity(Math.Min(maximum, 1400));
            GalaxyStarField.MilkyWay.QueryAtLevel(minLightYears, maxLightYears, InteractiveCellSizeLightYears, output, maximum, allowVisualCoarsening: false);
        }

        /// <summary>Query the existing cells of the given visual level in the viewport.
        /// The result is bounded by <paramref name="maximum"/> and deterministic; levels finer than the
        /// interactive cell size, or non-finite levels, yield nothing.</summary>
        public static void QueryVisualLevelInto(Vec2D minLightYears, Vec2D maxLightYears, double cellSizeLightYears, List<ProceduralStarSample> output, int maximum = 20_000)
        {
            ArgumentNullException.ThrowIfNull(output);
            output.Clear();
            // A non-finite level, or one finer than the 2 ly leaf, returns an empty list rather
            // than a partial one.
            if (maximum <= 0 || !double.IsFinite(cellSizeLightYears) || cellSizeLightYears < InteractiveCellSizeLightYears)
                return;

            output.EnsureCapacity(Math.Min(maximum, 20_000));
            GalaxyStarField.MilkyWay.QueryAtLevel(minLightYears, maxLightYears, cellSizeLightYears, output, maximum, allowVisualCoarsening: false);
        }

        /// <summary>
        /// The 0.10 ly/px bound is inclusive. Zero and negative scales are never interactive.
        /// </summary>
        public static bool IsInteractiveLod(double lightYearsPerPixel)
            => lightYearsPerPixel > 0.0 && lightYearsPerPixel <= InteractiveMaximumLightYearsPerPixel;

        public static double VisualCellSize(double lightYearsPerPixel)
        {
            double minimum = Math.Max(InteractiveCellSizeLightYears, lightYearsPerPixel * 20.0);
            // The result is rounded up to a power of two, at least the interactive size. At 0.5
            // ly/px: 10 → log2 ≈ 3.32 → 4 → 16 ly. At 0.05 ly/px: 1 → raised to 2 → 2 ly.
            return Math.Max(1.0, DeterministicMath.Pow(2.0, Math.Ceiling(DeterministicMath.Log2(minimum))));
        }

        /// <summary>Materialise a procedural system by id or null for ordinary/unknown IDs.</summary>
        public static StarSystemDef? TrySystemById(string? id)
        {
            if (id == null) return null;
            // A parsed leaf id whose cell holds no star returns null here and never falls through
            // to the core or proc-lod forms.
            if (TryParseLeafId(id, out var field, out long x, out long y, shippedToo: false))
                return field.TryCreateSample(x, y, InteractiveCellSizeLightYears, out var primary) ? ToSystem(primary) : null;
            // A galaxy's nucleus system: "core-<galaxy id>".
            if (id.StartsWith("core-", StringComparison.Ordinal))
            {
                // Everything after the five-character "core-" prefix is taken as the galaxy id.
                var coreGalaxy = CosmicWeb.TryGalaxyById(id[5..]);
                return coreGalaxy == null ? null : GalaxyCoreSystem.Def(coreGalaxy);
            }
            if (!id.StartsWith(LodSystemIdPrefix, StringComparison.Ordinal)) return null;

            int levelSeparator = id.IndexOf(':', LodSystemIdPrefix.Length);
            // Exponents 1–30 cover levels 2 to 2^30. Anything outside that range, or with a
            // missing separator, yields null.
            if (levelSeparator < 0
                || !int.TryParse(id.AsSpan(LodSystemIdPrefix.Length, levelSeparator - LodSystemIdPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int exponent)
                || exponent < 1 || exponent > 30)
                return null;
            int xSeparator = id.IndexOf(':', levelSeparator + 1);
            if (xSeparator < 0
                || !TryParseLong(id.AsSpan(levelSeparator + 1, xSeparator - levelSeparator - 1), out long lodX)
                || !TryParseLong(id.AsSpan(xSeparator + 1), out long lodY))
                return null;

            double level = DeterministicMath.Pow(2.0, exponent);
            // Legacy proc-lod ids resolve through their own deterministic stream.
            return TryCreateLegacySample(lodX, lodY, level, out var sample) ? ToSystem(sample) : null;
        }

        /// <summary>Recover the selectable star identity inside its exact leaf cell without reproducing
        /// the renderer's cosmic-web density, feature gates, or magnitude. The coordinates in <paramref name="id"/>
        /// are authoritative and immutable; samples may be deliberately sparse.</summary>
        public static bool TrySampleById(string? id, out ProceduralStarSample sample)
        {
            // The sample stays default whenever the id is not a resolvable leaf.
            sample = default;
            // Only a LEAF identity resolves to a sample.
            return TryParseLeafId(id, out var field, out long x, out long y, shippedToo: false) && field.TryCreateSample(x, y, InteractiveCellSizeLightYears, out sample);
        }

        public static StarSystemDef? ToSystem(ProceduralStarSample sample)
        {
            if (!IsSystemSample(sample)) return null;
            string id = SystemId(sample);
            var draw = sample.Stellar;
            var star = StellarPopulation.Build(in draw);
            int count = StellarMultiplicity.ComponentCount(in draw, sample.Id);
            // The classification is computed once here and passed to DisplayName, so the name uses
            // the same Dyson-swarm-aware catalog as the system.
            var catalog = StarCatalogs.Classify(draw.Component, draw.TemperatureK, StarCatalogs.HostsDysonSwarm(star, count, sample.Id));
            // Magnitude is linear in brightness: 1.0 gives 3.0 and the 0.32 floor gives 10.48.
            return new StarSystemDef
            {
                Id = id,
                Name = DisplayName(in sample, catalog),
                GalaxyId = sample.GalaxyId,
                PositionLightYears = sample.PositionLightYears,
                DistanceFromSolLightYears = sample.PositionLightYears.Length,
                Seed = sample.Id,
                // Procedural stars are never catalogued systems.
                IsCatalogued = false,
                IsNavigable = true,
                ComponentCount = count,
                // A black hole emits nothing: no apparent magnitude.
                ApparentMagnitude = draw.Component == StellarPopulationComponent.BlackHole ? null : 14.0 - sample.Brightness * 11.0,
                Star = star,
            };
        }

        /// <summary>
        /// A NaN size fails the comparison and an infinite size fails IsFinite, so both are
        /// rejected.
        /// </summary>
        public static bool IsSystemSample(ProceduralStarSample sample)
            // The LOD range is also the positive-finite guard.
            => sample.CellSizeLightYears >= InteractiveCellSizeLightYears && double.IsFinite(sample.CellSizeLightYears);

        /// <summary>The per-star mass in solar masses.</summary>
        public static double MassSolar(ProceduralStarSample sample)
        {
            var draw = sample.Stellar;
            return StellarPopulation.MassSolar(in draw);
        }

        public static string DisplayName(ProceduralStarSample sample)
            => DisplayName(in sample, null);

        /// <summary>
        /// Non-leaf samples are named from the low eight decimal digits of the id, zero-padded. Id
        /// 1234567890123 gives "RF 67890123", so two ids sharing those digits share a name.
        /// </summary>
        private static string DisplayName(in ProceduralStarSample sample, StarCatalog? catalog) => sample.CellSizeLightYears != InteractiveCellSizeLightYears ? "RF " + (sample.Id % 100_000_000UL).ToString("D8", CultureInfo.InvariantCulture)
            : sample.GalaxyId != null && (GalaxyCatalog.TryById(sample.GalaxyId) ?? CosmicWeb.TryGalaxyById(sample.GalaxyId)) is { } namedGalaxy
            ? GalacticDesignation.GalaxyStar(namedGalaxy, sample.CellX, sample.CellY)
            : GalacticDesignation.MilkyWayStar(catalog ?? StarCatalogs.Of(in sample), sample.CellX, sample.CellY);

        /// <summary>The nearest Milky Way star system within the probe's radius, or null.</summary>
        public static StarSystemDef? NearestSystem(Vec2D positionLightYears, double maximumDistanceLightYears)
            => GalaxyStarField.MilkyWay.NearestSample(positionLightYears, maximumDistanceLightYears) is { } sample ? ToSystem(sample) : null;

        /// <summary>The nearest star system within the probe's radius across the Milky Way, the catalogued galaxies and the cosmic-web galaxies near the probe, or null.</summary>
        public static StarSystemDef? NearestSystemInAnyGalaxy(Vec2D positionLightYears, double maximumDistanceLightYears)
        {
            var best = GalaxyStarField.MilkyWay.NearestSample(positionLightYears, maximumDistanceLightYears);
            // Distances stay squared throughout to avoid square roots. When the Milky Way yields
            // nothing, infinity lets any other galaxy win.
            double bestDistance = best is { } b ? (b.PositionLightYears - positionLightYears).LengthSquared : double.PositiveInfinity;
            void Consider(GalaxyDef galaxy)
            {
                // A galaxy whose centre is farther than its radius plus the probe radius cannot
                // hold a star within range, so its field is never built.
                double radius = galaxy.RadiusLightYears + maximumDistanceLightYears;
                if ((galaxy.PositionLightYears - positionLightYears).LengthSquared > radius * radius) return;
                if (GalaxyStarField.For(galaxy).NearestSample(positionLightYears, maximumDistanceLightYears) is not { } s) return;
                double d = (s.PositionLightYears - positionLightYears).LengthSquared;
                // On equal distance the earlier candidate is kept: the Milky Way first, then
                // catalog order, then cosmic-web order.
                if (d >= bestDistance) return;
                bestDistance = d;
                best = s;
            }
            // Every catalogued galaxy after the first (the Milky Way, already probed above).
            var catalogued = GalaxyCatalog.All;
            for (int i = 1; i < catalogued.Count; i++)
                Consider(catalogued[i]);
            // Both probes share this per-thread list and clear it before and after use. Neither
            // may be re-entered on the same thread while its loop runs.
            _nearGalaxies ??= new List<GalaxyDef>(8);
            _nearGalaxies.Clear();
            CosmicWeb.GalaxiesNear(positionLightYears, maximumDistanceLightYears, _nearGalaxies);
            for (int i = 0; i < _nearGalaxies.Count; i++)
                Consider(_nearGalaxies[i]);
            _nearGalaxies.Clear();
            return best is { } system ? ToSystem(system) : null;
        }

        /// <summary>The nearest galaxy's supermassive-black-hole nucleus system within the probe's radius, materialised — or null.</summary>
        public static StarSystemDef? NearestProceduralNucleus(Vec2D positionLightYears, double maximumDistanceLightYears)
        {
            _nearGalaxies ??= new List<GalaxyDef>(8);
            _nearGalaxies.Clear();
            // Every galaxy in range with a central black hole: the nearest centre wins.
            CosmicWeb.GalaxiesNear(positionLightYears, maximumDistanceLightYears, _nearGalaxies);
            GalaxyDef? nearest = null;
            // Starting at the squared probe radius excludes centres beyond the radius. Because the
            // test is strict, a later galaxy at equal distance replaces the earlier one.
            double bestDistance = maximumDistanceLightYears * maximumDistanceLightYears;
            for (int i = 0; i < _nearGalaxies.Count; i++)
            {
                var galaxy = _nearGalaxies[i];
                if (galaxy.CentralBlackHoleSolarMasses == null) continue;
                double d = (galaxy.PositionLightYears - positionLightYears).LengthSquared;
                if (d > bestDistance) continue;
                bestDistance = d;
                nearest = galaxy;
            }
            _nearGalaxies.Clear();
            // The nucleus is materialised through the id path, so it matches a later lookup of the
            // same id.
            return nearest is { } g && GalaxyCoreSystem.CoreSystemId(g) is { } coreId
                ? TrySystemById(coreId) : null;
        }

        public static bool TryLocateId(string? id, out Vec2D positionLightYears)
        {
            positionLightYears = default;
            return TryParseLeafId(id, out var field, out long x, out long y, shippedToo: true)
                && (positionLightYears = field.CellCentre(x, y)) is var _;
        }

        /// <summary>Parse a leaf id (<c>proc:</c>, <c>gx:&lt;galaxy&gt;:</c>, or — under <paramref name="shippedToo"/> only — a stock galaxy) to its field and grid coordinate. Rejects ids whose galaxy is unknown, such as quadtree aggregate ids (<c>gx:&lt;i&gt;:&lt;j&gt;</c>).</summary>
        private static bool TryParseLeafId(string? id, out GalaxyStarField field, out long x, out long y, bool shippedToo = false)
        {
            field = GalaxyStarField.MilkyWay;
            x = y = 0;
            if (id == null) return false;
            int start;
            if (id.StartsWith(SystemIdPrefix, StringComparison.Ordinal)) start = SystemIdPrefix.Length;
            else if (id.StartsWith("gx:", StringComparison.Ordinal))
            {
                int hint = "gx:".Length;
                int hintEnd = id.IndexOf(':', hint);
                if (hintEnd < 0) return false;
                // Lookup order is catalog, then cosmic web, then stock galaxies only under
                // shippedToo. TryLocateId can therefore place a stock-galaxy id that TrySystemById
                // cannot materialise.
                var galaxy = GalaxyCatalog.TryById(id[hint..hintEnd]) ?? CosmicWeb.TryGalaxyById(id[hint..hintEnd]) ?? (shippedToo ? GalaxyCatalog.TryStockById(id[hint..hintEnd]) : null);
                if (galaxy == null) return false;
                field = GalaxyStarField.For(galaxy);
                start = hintEnd + 1;
            }
            else return false;
            // y takes everything after the second separator, so an extra field such as
            // "proc:1:2:3" fails the y parse. Aggregate ids fail earlier because their first field
            // names no galaxy.
            int separator = id.IndexOf(':', start);
            return separator >= 0
                && TryParseLong(id.AsSpan(start, separator - start), out x)
                && TryParseLong(id.AsSpan(separator + 1), out y);
        }

        public static double ProceduralBlend(double distanceFromSolLightYears)
        {
            if (distanceFromSolLightYears <= CatalogBlendStartLightYears) return 0.0;
            if (distanceFromSolLightYears >= CatalogBlendEndLightYears) return 1.0;
            double t = (distanceFromSolLightYears - CatalogBlendStartLightYears) / (CatalogBlendEndLightYears - CatalogBlendStartLightYears);
            // This is a smoothstep between 42 and 50 ly. At 44 ly, t = 0.25 gives 0.15625, and at
            // 46 ly it gives 0.5.
            return t * t * (3.0 - 2.0 * t);
        }
        public static string SystemId(ProceduralStarSample sample)
        {
            // A galaxy's leaf stars carry the "gx:<galaxy>:" field prefix.
            if (sample.GalaxyId != null) return $"gx:{sample.GalaxyId}:{sample.CellX.ToString(CultureInfo.InvariantCulture)}:{sample.CellY.ToString(CultureInfo.InvariantCulture)}";
            // The interactive leaf keeps its stable identity; only a coarser LOD system carries its exponent in the id.
            if (sample.CellSizeLightYears == InteractiveCellSizeLightYears)
                return SystemId(sample.CellX, sample.CellY);
            // TrySystemById rebuilds the level as 2^exponent, so only power-of-two cell sizes
            // round-trip. A size of 16 writes exponent 4.
            int exponent = (int)Math.Round(DeterministicMath.Log2(sample.CellSizeLightYears));
            return $"{LodSystemIdPrefix}{exponent.ToString(CultureInfo.InvariantCulture)}:{sample.CellX.ToString(CultureInfo.InvariantCulture)}:{sample.CellY.ToString(CultureInfo.InvariantCulture)}";
        }

        // Single leaf-id formatting site.
        internal static string SystemId(long x, long y)
            => $"{SystemIdPrefix}{x.ToString(CultureInfo.InvariantCulture)}:{y.ToString(CultureInfo.InvariantCulture)}";

        private static bool TryParseLong(ReadOnlySpan<char> value, out long parsed)
            => long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed);

        // Deterministic sample for legacy proc-lod ids.
        private static bool TryCreateLegacySample(long x, long y, double level, out ProceduralStarSample sample)
        {
            // The level's bit pattern is part of the seed, so the same x, y at two exponents gives
            // two unrelated stars. Negative coordinates are reinterpreted as ulong, not rejected.
            ulong id = Mix((ulong)x, (ulong)y, (ulong)BitConverter.DoubleToInt64Bits(level));
            ulong state = id;
            // The draw is scaled by 0.86 and shifted by 0.07, so a draw between 0 and 1 lands
            // 0.07–0.93 into the cell, clear of its edges. For example, x = 3, offset 0.5 and
            // level 4 gives 14 ly.
            double offsetX = GenMath.Unit(state) * 0.86 + 0.07; state = Next(state);
            double offsetY = GenMath.Unit(state) * 0.86 + 0.07; state = Next(state);
            var position = new Vec2D((x + offsetX) * level, (y + offsetY) * level);

            double density = DensityAt(position);
            // A star exists only where the draw falls at or below the density. The draws come in a
            // fixed order (offset X, offset Y, density, brightness, quantile), and inserting or
            // reordering one changes every later value.
            if (GenMath.Unit(state) > density) { sample = default; return false; }
            state = Next(state);
            // The fourth power pushes most stars toward the 0.32 floor. A draw of 0.5 gives 0.32 +
            // 0.68 × 0.0625 = 0.3625, and only a draw of 1 reaches 1.0.
            float brightness = (float)(0.32 + 0.68 * DeterministicMath.Pow(GenMath.Unit(state), 4.0)); state = Next(state);
            double quantile = GenMath.Unit(state);
            // Legacy samples carry no age shift (0), matching the default AgeBias of the sample.
            var draw = StellarPopulation.Draw(quantile, 0, GalaxyStarField.DetailOf(id));
            sample = new ProceduralStarSample(id, position, brightness, (float)draw.TemperatureK, x, y, level, Quantile: quantile);
            return true;
        }

        public static double DensityAt(Vec2D solCentricLightYears)
            => GalaxyStarField.MilkyWay.DensityAt(solCentricLightYears);

        private static ulong Next(ulong value)
        {
            value ^= value >> 12;
            value ^= value << 25;
            value ^= value >> 27;
            // One xorshift step followed by a multiply. Every legacy draw advances the state
            // through this, so changing a shift or the multiplier renames and moves every proc-lod
            // star.
            return value * 2685821657736338717UL;
        }

        private static ulong Mix(ulong a, ulong b, ulong c)
        {
            ulong value = 11400714819323198485UL;
            unchecked
            {
                // The three inputs are folded in a fixed order, so (x, y) and (y, x) give
                // different ids. The sums wrap, which is why this block is unchecked.
                value ^= a + 11400714819323198485UL + (value << 6) + (value >> 2);
                value ^= b + 11400714819323198485UL + (value << 6) + (value >> 2);
                value ^= c + 11400714819323198485UL + (value << 6) + (value >> 2);
                return Next(value);
            }
        }
    }
}
