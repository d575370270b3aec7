/*
 * Defines a uniform length scale for the solar system and turns body definitions into copies whose
 * length-bearing fields are multiplied by it. Project returns the source record at full scale. For
 * the two compact presets it caches one copy per body in a weak table; any other scale gets a
 * fresh copy. Each copy first derives an atmosphere factor from the body's compact scaling rule,
 * scales the atmosphere, and takes the ratio of visible sky tops as the factor for sky visuals.
 * Orbits, water, terrain, appearance and gas are then scaled in turn, and cloud decks are lifted
 * and clamped to fit the scaled sky.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace GarleZa.Core.Bodies
{
    /// <summary>
    /// Uniform length scale applied through the entire solar system.
    ///
    /// Radii, orbits, both ends of the atmosphere, and the pseudo-height default move
    /// with this value. Density and pressure formulas are intentionally unchanged;
    /// their induced hydrostatic height and gravity automatically compress with the
    /// length scale. Compact modes instead keep the playable altitude bands so that a
    /// miniature closed world remains navigable.
    /// </summary>
    public readonly struct SolarSystemScale : IEquatable<SolarSystemScale>
    {
        /// <summary>Full-size solar system: every representation at 1:1.</summary>
        public static readonly SolarSystemScale Full = new SolarSystemScale(1);

        /// <summary>One tenth of every length. Small atmoshperes are compactly scaled.</summary>
        public static readonly SolarSystemScale CompactTen = new SolarSystemScale(0.1);

        /// <summary>One twentieth of every length. Small atmoshperes stay playable.</summary>
        public static readonly SolarSystemScale CompactTwenty = new SolarSystemScale(0.05);

        /// <summary>
        /// Keyed by BodyDef instance, so an entry lives only as long as its source object. Only
        /// CompactTen and CompactTwenty copies are stored here.
        /// </summary>
        private static readonly ConditionalWeakTable<BodyDef, BodyScaleSlot> BodyCache =
            new ConditionalWeakTable<BodyDef, BodyScaleSlot>();

        /// <summary>Every natural vacuum atmoshpere reaches the old 1:1 100 km compact ceiling.</summary>
        public const double PlayableSkyReferenceTopMetres = 100000.0;

        /// <summary>No compact atmosphere's topmost contour exceeds a sixth of its radius.</summary>
        public const double CompactSkyMaximumRadiusShare = 1.0 / 6.0;

        /// <summary>The exponential contours match the 1:1 sparse sky at the ceiling altitude.</summary>
        public const double PlayableSkyReferenceScaleHeightMetres = 8500.0;

        /// <summary>Keeps the top contour outside the player's flight ceiling above a displayed cloud deck.</summary>
        public const double CloudBaseClearanceMetres = 400.0;

        /// <summary>
        /// These replace LengthFactor as the playable atmosphere factor only when the scale equals
        /// one of the compact presets; every other scale uses its own length factor.
        /// </summary>
        private const double CompactTenAtmosphereTopFactor = 0.5;
        private const double CompactTwentyAtmosphereTopFactor = 0.3;

        /// <summary>1.0 for full scale; 0.1 for one-tenth lengths.</summary>
        public double LengthFactor { get; }

        /// <summary>GM scales as the square of length.</summary>
        public double GravityParameterFactor => LengthFactor * LengthFactor;

        /// <summary>Circular speed scales as the square root of length.</summary>
        public double OrbitalSpeedFactor => Math.Sqrt(LengthFactor);

        /// <summary>Kepler period scales as the square root of length.</summary>
        public double OrbitalPeriodFactor => Math.Sqrt(LengthFactor);

        /// <summary>Apparent 10x compact atmoshperes stay half 1:1; 20x stay three-tenths.</summary>
        public double AtmosphereTopFactor => this == CompactTen
            ? CompactTenAtmosphereTopFactor
            : this == CompactTwenty
                ? CompactTwentyAtmosphereTopFactor
                : LengthFactor;

        /// <summary>Compact scale-height contours retain the same playable factors.</summary>
        public double AtmosphereScaleHeightFactor => AtmosphereTopFactor;

        /// <summary>Atmosphere-specific factor determined by its compact scaling rule.</summary>
        public double AtmosphereFactorFor(AtmosphereCompactScaling scaling, double topAltitude, double scaleHeight, double radius) =>
            AtmosphereFactor(scaling, topAltitude, scaleHeight, radius, LengthFactor, AtmosphereTopFactor);

        /// <summary>
        /// Picks how much an atmosphere shrinks. The result is never below lengthFactor. For
        /// example, take lengthFactor 0.1, playable 0.5, radius 600000, top 70000 and scale height
        /// 10000. The top cap is min(50000, 10000) / 70000 ≈ 0.143, and the height factor is
        /// 8500·0.5/10000 = 0.425. The result is max(min(0.5, 0.143), max(0.1, 0.425)) = 0.425.
        /// </summary>
        internal static double AtmosphereFactor(
            AtmosphereCompactScaling scaling, double topAltitude, double scaleHeight,
            double radius, double lengthFactor, double playableFactor)
        {
            // Proportional atmospheres shrink exactly like every other length.
            if (scaling == AtmosphereCompactScaling.Proportional) return lengthFactor;
            // A non-positive top altitude would make the division below meaningless, so such
            // atmospheres take the playable factor directly.
            if (scaling == AtmosphereCompactScaling.Playable || topAltitude <= 0) return playableFactor;
            // Limits the scaled top both to the 100 km reference times the playable factor and to
            // a sixth of the scaled radius, expressed as a multiplier of the original top.
            double lengthTopFactor =
                Math.Min(PlayableSkyReferenceTopMetres * playableFactor,
                         CompactSkyMaximumRadiusShare * radius * lengthFactor) / topAltitude;
            // Without a positive scale height this term is 0, and the lower bound falls back to
            // lengthFactor.
            double heightFactor = scaleHeight > 0
                ? PlayableSkyReferenceScaleHeightMetres * playableFactor / scaleHeight : 0;
            return Math.Max(Math.Min(playableFactor, lengthTopFactor),
                            Math.Max(lengthFactor, Math.Min(playableFactor, heightFactor)));
        }

        /// <summary>Exact denominator for 1:10, 1:20, etc.; null for continuous scales.</summary>
        public int? IntegerDenominator
        {
            // Returns n only when 1/LengthFactor is within 1e-9 of a whole number from 1 up to
            // int.MaxValue, so 0.05 gives 20. Factors above 1 give a reciprocal below 1 and yield
            // null.
            get
            {
                double denominator = 1.0 / LengthFactor;
                double rounded = Math.Round(denominator);
                return Math.Abs(denominator - rounded) <= 1e-9 && rounded >= 1 && rounded <= int.MaxValue
                    ? (int)rounded : null;
            }
        }

        /// <summary>Human label, using ratio syntax for simple denominators.</summary>
        public string RatioLabel => IntegerDenominator is int n ? "1:" + n : $"{LengthFactor:0.###}x";

        /// <summary>
        /// Performs no validation; only the preset fields and FromLengthFactor call it, and
        /// FromLengthFactor checks first.
        /// </summary>
        private SolarSystemScale(double lengthFactor) => LengthFactor = lengthFactor;

        /// <summary>Builds a validated positive scale.</summary>
        public static SolarSystemScale FromLengthFactor(double lengthFactor)
        {
            // Rejects NaN, both infinities, zero and negatives.
            if (!double.IsFinite(lengthFactor) || lengthFactor <= 0)
                throw new ArgumentOutOfRangeException(nameof(lengthFactor),
                    "Solar-system length scale must be finite and positive.");
            return new SolarSystemScale(lengthFactor);
        }

        /// <summary>Scales one metre value without changing dimensionless multiples or speeds.</summary>
        public double ScaleLength(double metres) => metres * LengthFactor;

        /// <summary>
        /// Equality compares the raw double exactly. FromLengthFactor(0.1) therefore equals
        /// CompactTen and receives its atmosphere factor and caching, while a value differing by
        /// rounding does not.
        /// </summary>
        public bool Equals(SolarSystemScale other) => LengthFactor.Equals(other.LengthFactor);
        public override bool Equals(object? obj) => obj is SolarSystemScale other && Equals(other);
        public override int GetHashCode() => LengthFactor.GetHashCode();
        public static bool operator ==(SolarSystemScale left, SolarSystemScale right) => left.Equals(right);
        public static bool operator !=(SolarSystemScale left, SolarSystemScale right) => !left.Equals(right);

        /// <summary>
        /// Body data for this scale. Full size returns the original immutable record;
        /// smaller scales return cached copies with every length-bearing value multiplied.
        /// </summary>
        internal static BodyDef Project(BodyDef source, SolarSystemScale scale)
        {
            // The full-scale path hands back the same instance, with no copy.
            if (scale == Full) return source;
            // Non-preset scales are rebuilt on every call.
            if (scale != CompactTen && scale != CompactTwenty) return ProjectUncached(source, scale);
            // GetValue creates the slot once per source body.
            var slot = BodyCache.GetValue(source, _ => new BodyScaleSlot());
            // Locking the per-body slot makes the null check and the store atomic, so each preset
            // copy is built at most once while the slot lives.
            lock (slot)
            {
                if (scale == CompactTen) return slot.CompactTen ??= ProjectUncached(source, scale);
                return slot.CompactTwenty ??= ProjectUncached(source, scale);
            }
        }

        /// <summary>
        /// The scale's AtmosphereTopFactor serves as the playable factor that the body's compact
        /// scaling rule works from.
        /// </summary>
        private static BodyDef ProjectUncached(BodyDef source, SolarSystemScale scale) =>
            ProjectUncached(source, scale.LengthFactor, AtmosphereFactorOf(source, scale.LengthFactor, scale.AtmosphereTopFactor));

        private static double AtmosphereFactorOf(BodyDef source, double lengthFactor, double playableFactor)
        {
            // With no atmosphere the factor goes unused, because ProjectUncached applies it only
            // inside the atmosphere branch.
            if (!source.Atmosphere.HasValue) return playableFactor;
            return AtmosphereFactor(source.Atmosphere.Value.CompactScaling,
                source.Atmosphere.Value.TopAltitude, source.Atmosphere.Value.ScaleHeight,
                source.Radius, lengthFactor, playableFactor);
        }

        /// <summary>
        /// Uncached entry point with explicit factors. atmosphereFactor is passed as the playable
        /// factor, so the body's compact scaling rule still adjusts it.
        /// </summary>
        internal static BodyDef ProjectLengths(BodyDef source, double lengthFactor, double atmosphereFactor)
        {
            if (lengthFactor <= 0 || !double.IsFinite(lengthFactor)) throw new ArgumentOutOfRangeException(nameof(lengthFactor));
            if (atmosphereFactor <= 0 || !double.IsFinite(atmosphereFactor)) throw new ArgumentOutOfRangeException(nameof(atmosphereFactor));
            return ProjectUncached(source, lengthFactor, AtmosphereFactorOf(source, lengthFactor, atmosphereFactor));
        }

        /// <summary>
        /// f scales plain lengths. atmosphereFactor scales only the atmosphere, and visuals above
        /// the ground follow the resulting visible-sky ratio.
        /// </summary>
        private static BodyDef ProjectUncached(BodyDef source, double f, double atmosphereFactor)
        {
            AtmosphereDef? atmosphere = null;
            // Secondary visuals use the constant observed thickness, not this body's scale.
            double skyAltitudeFactor = f;
            if (source.Atmosphere is { } originalAtmosphere)
            {
                // Scale height, top and altitude scale all shrink by one factor. Surface pressure
                // is stored as the value resolved with the source body's gravity.
                var scaled = originalAtmosphere with
                {
                    ScaleHeight = originalAtmosphere.ScaleHeight * atmosphereFactor,
                    TopAltitude = originalAtmosphere.TopAltitude * atmosphereFactor,
                    AltitudeScale = originalAtmosphere.AltitudeScale * atmosphereFactor,
                    SurfacePressure = originalAtmosphere.ResolvedSurfacePressure(source.SurfaceGravity)
                };
                atmosphere = scaled;
                // Gradients, banding and aurora were authored for the body's unmodified sky.
                double sourceVisible = Atmosphere.VisibleSkyTopAltitude(
                    originalAtmosphere.ScaleHeight, originalAtmosphere.TopAltitude);
                double compactVisible = Atmosphere.VisibleSkyTopAltitude(
                    scaled.ScaleHeight, scaled.TopAltitude);
                // For example, a visible top of 100 km that becomes 50 km gives 0.5. A zero source
                // top yields infinity or NaN and is ignored.
                double ratio = compactVisible / sourceVisible;
                if (double.IsFinite(ratio) && ratio > 0) skyAltitudeFactor = ratio;
            }

            // The record copy carries every other field across unchanged; the nested definitions
            // are replaced below.
            var scaledBody = source with { Radius = source.Radius * f }; // density untouched -> mass = density*volume compresses too

            // Scaling the orbit fields themselves keeps every ratio and flag bit-exact.
            scaledBody.Orbit = source.Orbit is { } orbit
                ? new BodyOrbitDef(orbit.Periapsis * f, orbit.Apoapsis * f,
                                   orbit.ArgumentOfPeriapsis, orbit.MeanAnomalyAtEpoch, orbit.Prograde)
                : null;
            // The binary pair keeps its ids. Only the relative orbit's periapsis and apoapsis
            // shrink, and its angles, anomaly and direction stay as they were.
            scaledBody.Binary = source.Binary is { } binary
                ? new BodyBinaryDef(binary.PrimaryId, binary.SecondaryId, new BodyOrbitDef(
                    binary.RelativeOrbit.Periapsis * f, binary.RelativeOrbit.Apoapsis * f,
                    binary.RelativeOrbit.ArgumentOfPeriapsis, binary.RelativeOrbit.MeanAnomalyAtEpoch,
                    binary.RelativeOrbit.Prograde))
                : null;
            scaledBody.Atmosphere = atmosphere;
            scaledBody.Water = ScaleWater(source.Water, f);
            scaledBody.Terrain = ScaleTerrain(source.Terrain, f);
            // Without an atmosphere the visible top is infinite, so no cloud deck is clamped from
            // above.
            scaledBody.Appearance = ScaleAppearance(source.Appearance, f, skyAltitudeFactor,
                atmosphere is { } a ? Atmosphere.VisibleSkyTopAltitude(a.ScaleHeight, a.TopAltitude) : double.PositiveInfinity);
            scaledBody.Gas = ScaleGas(source.Gas, f);
            return scaledBody;
        }

        /// <summary>
        /// Non-positive coast width and depth take the defaults of 20000 m and 4000 m before
        /// scaling. A MaxDepth of 0 at factor 0.1 therefore becomes 400 m, not 0.
        /// </summary>
        private static WaterDef? ScaleWater(WaterDef? source, double factor) =>
            source is not WaterDef w ? null : w with
            {
                // Separately chosen coastal margin and basin depth, not a sudden slope.
                CoastWidthMetres = (w.CoastWidthMetres > 0 ? w.CoastWidthMetres : 20000.0) * factor,
                DeepWidthMetres = w.DeepWidthMetres * factor,
                MaxDepth = (w.MaxDepth > 0 ? w.MaxDepth : 4000.0) * factor,
                DepthAtWhiteMetres = w.DepthAtWhiteMetres is { } d ? d * factor : null,
                CoastDetail = ScaleCoastDetail(w.CoastDetail, factor),
            };

        private static CoastDetailDef? ScaleCoastDetail(CoastDetailDef? source, double factor)
        {
            // Returns the same instance when there is nothing to scale or the factor is exactly 1.
            if (source == null || source.FlatZones is not { Count: > 0 } || factor == 1.0) return source;
            var zones = new CoastFlatZone[source.FlatZones.Count];
            for (int i = 0; i < zones.Length; i++)
                zones[i] = source.FlatZones[i] with { RadiusMetres = source.FlatZones[i].RadiusMetres * factor };
            return source with { FlatZones = zones };
        }

        private static IReadOnlyList<TerrainFeatureDef>? ScaleFeatures(
            IReadOnlyList<TerrainFeatureDef>? features, double factor)
        {
            // At factor exactly 1 the original list is shared rather than copied.
            if (features == null || factor == 1.0)
                return features;

            // Width and height scale, and every other feature field is copied through the record
            // expression.
            var scaled = new TerrainFeatureDef[features.Count];
            for (int i = 0; i < scaled.Length; i++)
                scaled[i] = features[i] with
                {
                    WidthMetres = features[i].WidthMetres * factor,
                    HeightMetres = features[i].HeightMetres * factor
                };
            return scaled;
        }

        private static IReadOnlyList<TerrainLayerDef>? ScaleLayers(
            IReadOnlyList<TerrainLayerDef>? layers, double factor)
        {
            // At factor exactly 1 the original list is shared rather than copied.
            if (layers == null || factor == 1.0)
                return layers;

            var scaled = new TerrainLayerDef[layers.Count];
            for (int i = 0; i < scaled.Length; i++)
                scaled[i] = layers[i] with { HeightMetres = layers[i].HeightMetres * factor };
            return scaled;
        }

        /// <summary>
        /// Noise frequencies, octaves and the amplitude fraction stay unchanged; only metre fields,
        /// height samples, tracks, mask resolution, layers and features scale. Caves is passed by
        /// reference.
        /// </summary>
        private static TerrainDef? ScaleTerrain(TerrainDef? source, double factor) =>
            source is not TerrainDef t ? null : new TerrainDef
            {
                Kind = t.Kind,
                AmplitudeFraction = t.AmplitudeFraction,
                // Compact safety height is an altitude, so it scales with every other length.
                MinimumHeightMetres = t.MinimumHeightMetres is { } minimum ? minimum * factor : null,
                BaseFrequency = t.BaseFrequency, Octaves = t.Octaves, Persistence = t.Persistence,
                Seed = t.Seed, Lacunarity = t.Lacunarity, RidgeFactor = t.RidgeFactor,
                Sharpness = t.Sharpness, WarpStrength = t.WarpStrength, SamplesFile = t.SamplesFile,
                HeightSamplesMetres = ScaleValues(t.HeightSamplesMetres, factor),
                DetailAmplitude = t.DetailAmplitude,
                DetailOctaves = t.DetailOctaves,
                DetailPersistence = t.DetailPersistence,
                FreeTracks = ScaleTracks(t.FreeTracks, factor),
                MaterialMask = ScaleMaterialMask(t.MaterialMask, factor),
                Layers = ScaleLayers(t.Layers, factor),
                Features = ScaleFeatures(t.Features, factor),
                Caves = t.Caves
            };

        /// <summary>
        /// Unlike the layer and feature helpers, this copies even at factor 1, and it preserves
        /// element order and count.
        /// </summary>
        private static IReadOnlyList<double>? ScaleValues(
            IReadOnlyList<double>? values, double factor)
        {
            if (values == null)
                return null;

            var scaled = new double[values.Count];
            for (int i = 0; i < scaled.Length; i++)
                scaled[i] = values[i] * factor;
            return scaled;
        }

        /// <summary>
        /// Track angles are dimensionless and are kept. Floor and roof height arrays are scaled
        /// element by element.
        /// </summary>
        private static IReadOnlyList<FreeTrackDef>? ScaleTracks(
            IReadOnlyList<FreeTrackDef>? tracks, double factor)
        {
            if (tracks == null)
                return null;

            var scaled = new FreeTrackDef[tracks.Count];
            for (int i = 0; i < scaled.Length; i++)
            {
                FreeTrackDef source = tracks[i];
                scaled[i] = new FreeTrackDef
                {
                    Id = source.Id,
                    ThetaStartRad = source.ThetaStartRad,
                    ThetaStepRad = source.ThetaStepRad,
                    FloorHeightsMetres = ScaleValues(source.FloorHeightsMetres, factor),
                    RoofHeightsMetres = ScaleValues(source.RoofHeightsMetres, factor)
                };
            }
            return scaled;
        }

        /// <summary>
        /// Pixel dimensions, origin and chain parameters stay in pixels. Only metres per pixel
        /// shrinks, so the same mask covers a proportionally smaller area, and the encoded density
        /// data is kept as is.
        /// </summary>
        private static MaterialMaskDef? ScaleMaterialMask(MaterialMaskDef? source, double factor) =>
            source is not MaterialMaskDef mask ? null : new MaterialMaskDef
            {
                Width = mask.Width,
                Height = mask.Height,
                MetresPerPixel = mask.MetresPerPixel * factor,
                OriginPixelX = mask.OriginPixelX,
                OriginPixelY = mask.OriginPixelY,
                DensityDeflateBase64 = mask.DensityDeflateBase64,
                ChainSmoothingPixels = mask.ChainSmoothingPixels,
                ChainMaxDeviationPixels = mask.ChainMaxDeviationPixels,
                ChainVertexSpacingPixels = mask.ChainVertexSpacingPixels
            };

        /// <summary>
        /// Temperatures are unchanged while altitudes shrink, so the lapse rate in K/m
        /// grows by the inverse of the length factor.
        /// </summary>
        private static GasEnvelopeDef? ScaleGas(GasEnvelopeDef? source, double factor) =>
            source is not GasEnvelopeDef gas ? null : new GasEnvelopeDef
            {
                CoreRadiusFraction = gas.CoreRadiusFraction,
                OneBarTemperatureK = gas.OneBarTemperatureK,
                LapseKPerMetre = gas.LapseKPerMetre / factor,
                CoreTemperatureK = gas.CoreTemperatureK,
                MaxDensity = gas.MaxDensity
            };

        /// <summary>
        /// Sky heights scale with the body's visible atmosphere rather than the plain
        /// length factor; other length-bearing visuals use the length factor.
        /// </summary>
        private static BodyAppearance? ScaleAppearance(
            BodyAppearance? source, double factor, double skyAltitudeFactor, double visibleSkyTop)
        {
            // The sky gradient, atmosphere visuals and their cloud and haze heights use the sky
            // factor. Plumes, cloud cover speed and the atmosphere gradient height use the length
            // factor.
            if (source == null) return null;
            // Cloud cover speed and gradient height are rewritten only when they exist and the
            // factor differs from 1; every other property is copied across unchanged.
            var scaled = new BodyAppearance
            {
                OceanColor = source.OceanColor,
                SurfaceColor = source.SurfaceColor,
                SurfaceStrokeMetres = source.SurfaceStrokeMetres,
                AtmosphereColor = source.AtmosphereColor,
                SkyColor = source.SkyColor,
                SkyGradient = SkyGradient.Scaled(source.SkyGradient, skyAltitudeFactor),
                SurfacePlumes = source.SurfacePlumes?.Scaled(factor),
                AtmosphereVisuals = ScaleAtmosphereVisuals(source.AtmosphereVisuals,
                    skyAltitudeFactor, visibleSkyTop),
                InteriorColor = source.InteriorColor,
                AtmosphereThickness = source.AtmosphereThickness,
                LimbShading = source.LimbShading,
                Star = source.Star,
                Picture = source.Picture,
                SurfaceTexture = source.SurfaceTexture,
                CloudCover = source.CloudCover is { } clouds && factor != 1.0
                    ? clouds with { SpeedMetresPerSecond = clouds.SpeedMetresPerSecond * factor }
                    : source.CloudCover,
                Rings = source.Rings,
                AtmosphereGradient = source.AtmosphereGradient is { HeightMetres: { } height } gradient && factor != 1.0
                    ? gradient with { HeightMetres = height * factor }
                    : source.AtmosphereGradient,
                Rocks = source.Rocks,
                GroundColor = source.GroundColor,
                GroundBrightness = source.GroundBrightness,
                FogStrength = source.FogStrength,
                GeneratedArt = source.GeneratedArt,
                Lighting = source.Lighting,
            };
            return scaled;
        }

        private static BodyAtmosphereVisuals? ScaleAtmosphereVisuals(
            BodyAtmosphereVisuals? source, double skyAltitudeFactor, double visibleSkyTop)
        {
            // f here is the visible-sky ratio, not the body length factor.
            if (source == null) return null;
            double f = skyAltitudeFactor;
            // Every drawable deck is lifted by the largest amount any deck needs to clear
            // the cloud base, which keeps their relative order.
            var tallestDrawableExtent = 0.0;
            // First pass: for each drawable deck that is not ground-hugging, take the required
            // base of 400 m plus half its extent, minus its scaled altitude. For example, a span
            // of 2000 at f 0.5 with a feature height of 200 has a half extent of 600, needs a base
            // of 1000, and sits at 1200·0.5 = 600, so it needs a lift of 400. The maximum lift
            // found is kept, and it never falls below 0.
            foreach (var cloud in source.CloudLayers)
            {
                if (!cloud.IsDrawable || cloud.HugsGround) continue;
                // Feature height is added unscaled; only the span shrinks with f.
                double halfExtent = (cloud.SpanMetres * f + cloud.FeatureHeightMetres) / 2;
                double base_ = CloudBaseClearanceMetres + halfExtent;
                tallestDrawableExtent = Math.Max(tallestDrawableExtent,
                    base_ - cloud.AltitudeMetres * f);
            }
            var clouds = new BodyCloudLayer[source.CloudLayers.Count];
            for (int i = 0; i < clouds.Length; i++)
            {
                BodyCloudLayer cloud = source.CloudLayers[i];
                double halfExtent = (cloud.SpanMetres * f + cloud.FeatureHeightMetres) / 2;
                // Ground-hugging decks get no shared lift. Their altitude is held at or above 100
                // m minus the half extent, which keeps their top at least 100 m up.
                if (cloud.IsDrawable && cloud.HugsGround)
                {
                    // Surface-hugging decks are scaled but keep their tops at least 100 m up.
                    clouds[i] = cloud with
                    {
                        AltitudeMetres = Math.Max(cloud.AltitudeMetres * f, 100.0 - halfExtent),
                        SpanMetres = cloud.SpanMetres * f
                    };
                    continue;
                }
                // Non-drawable decks are scaled but never lifted or clamped.
                double altitude = cloud.AltitudeMetres * f
                    + (cloud.IsDrawable ? tallestDrawableExtent : 0);
                // A deck whose centre would poke past the visible sky top is pulled down to it. If
                // the sky is too thin to fit above the clearance floor, the floor wins.
                double top = visibleSkyTop - halfExtent;
                double bottom = CloudBaseClearanceMetres + halfExtent;
                if (cloud.IsDrawable && altitude > top)
                    altitude = Math.Max(top, bottom);
                clouds[i] = cloud with
                {
                    AltitudeMetres = altitude,
                    SpanMetres = cloud.SpanMetres * f
                };
            }

            // Haze bands scale with the sky factor and are not clamped against the sky top.
            var haze = new BodyHazeLayer[source.HazeLayers.Count];
            for (int i = 0; i < haze.Length; i++)
            {
                BodyHazeLayer layer = source.HazeLayers[i];
                haze[i] = layer with
                {
                    BaseAltitudeMetres = layer.BaseAltitudeMetres * f,
                    TopAltitudeMetres = layer.TopAltitudeMetres * f
                };
            }
            return source with { CloudLayers = clouds, HazeLayers = haze };
        }

        /// <summary>
        /// Holds the lazily built preset copies for one source body, and also serves as the lock
        /// object in Project.
        /// </summary>
        private sealed class BodyScaleSlot
        {
            public BodyDef? CompactTen;
            public BodyDef? CompactTwenty;
        }
    }
}
