using System;
using System.Collections.Generic;

namespace GarleZa.Core.Bodies;

/// <summary>
/// A body's looks in one place — its colours, its picture, its pond, its ground, its fog — and
/// the single verb that recolours all of them together.
/// </summary>
public sealed class BodyAppearance
{
    /// <summary>
    /// With carries each colour over unless given a new one, so no colour can be cleared back to
    /// its default through With.
    /// </summary>
    public uint OceanColor { get; init; } = 0xFF3A6FA8;
    public uint SurfaceColor { get; init; } = 0xFF2E7D32;
    /// <summary>
    /// With takes no argument for this, so it always carries over unchanged; the same holds for the
    /// sky gradient, limb shading, picture, plumes, rocks, ground, fog, lighting and atmosphere
    /// gradient.
    /// </summary>
    public double SurfaceStrokeMetres { get; init; }
    /// <summary>
    /// HasHalo reads the top byte as alpha, so a zero top byte means no halo whatever the
    /// thickness.
    /// </summary>
    public uint AtmosphereColor { get; init; } = 0x6688CCFF;      // pale blue haze
    public uint? SkyColor { get; init; }
    /// <summary>
    /// No default, so an unset gradient is null; With passes the same list reference to the new
    /// appearance.
    /// </summary>
    public IReadOnlyList<BodySkyGradientStop> SkyGradient { get; init; }

    public uint? InteriorColor { get; init; }
    /// <summary>
    /// Unclamped here; HaloReach holds it to 0..3, so 5 reads as 3 and -1 as 0. NaN passes through
    /// the clamp, and since NaN &gt; 0 is false, no halo is drawn.
    /// </summary>
    public double AtmosphereThickness { get; init; }

    /// <summary>
    /// How far the body's atmosphere reaches out past its limb: its thickness, held between 0 and
    /// <see cref="MaximumHaloReach"/>.
    /// </summary>
    public double HaloReach => Math.Clamp(AtmosphereThickness, 0.0, MaximumHaloReach);

    /// <summary>The farthest an atmosphere reaches out past the limb.</summary>
    public const double MaximumHaloReach = 3.0;

    /// <summary>
    /// Whether the atmosphere draws a halo at all. The alpha byte stands for the whole colour.
    /// </summary>
    public bool HasHalo => HaloReach > 0 && (AtmosphereColor >> 24) != 0;
    public BodyStarLook? Star { get; init; }
    public BodyLimbShading LimbShading { get; init; } = BodyLimbShading.Default;
    public BodyPicture? Picture { get; init; }
    public BodySurfaceTexture? SurfaceTexture { get; init; }
    public BodyRings? Rings { get; init; }
    public BodySurfacePlumes? SurfacePlumes { get; init; }

    /// <summary>
    /// The body's gas cover rendered by the GPU — orbiting cloud decks and ground haze.
    /// </summary>
    public BodyAtmosphereVisuals? AtmosphereVisuals { get; init; }

    /// <summary>The body's surface rocks.</summary>
    public BodyRocks? Rocks { get; init; }

    /// <summary>The flat colour under the surface art.</summary>
    public uint? GroundColor { get; init; }

    /// <summary>
    /// How bright the flat ground stands under the surface art. Unset reads as 1.
    /// </summary>
    public double GroundBrightness { get; init; } = 1;

    /// <summary>
    /// The strength of the ground's fog. Unset reads as full strength.
    /// </summary>
    public double FogStrength { get; init; } = 1;

    /// <summary>Which features the body's generated art comes out as.</summary>
    public BodyGeneratedArt? GeneratedArt { get; init; }

    /// <summary>
    /// How bright each of the body's lights shines. Read with <see cref="ResolvedLighting"/>
    /// rather than this field directly.
    /// </summary>
    public BodyLighting? Lighting { get; init; }

    /// <summary>
    /// <see cref="Lighting"/>, with a body that never wrote one answered by
    /// <see cref="BodyLighting.Default"/>.
    /// </summary>
    public BodyLighting ResolvedLighting => Lighting ?? BodyLighting.Default;

    /// <summary>The body's cloud and gas decks drawn over its surface.</summary>
    public BodyCloudCover? CloudCover { get; init; }

    /// <summary>How the atmosphere reads from outside.</summary>
    public BodyAtmosphereGradient? AtmosphereGradient { get; init; }

    /// <summary>
    /// A new appearance with the given parts replacing their own. A null part keeps what this one
    /// has rather than clearing it, so a palette amends any one field alone without restating the
    /// rest.
    /// </summary>
    public BodyAppearance With(
        uint? oceanColor = null, uint? surfaceColor = null, uint? interiorColor = null,
        BodySurfaceTexture? surfaceTexture = null, BodyGeneratedArt? generatedArt = null,
        BodyRings? rings = null, BodyCloudCover? cloudCover = null,
        BodyAtmosphereVisuals? atmosphereVisuals = null,
        uint? atmosphereColor = null, uint? skyColor = null, double? atmosphereThickness = null,
        BodyStarLook? star = null) => new()
    {
        OceanColor = oceanColor ?? OceanColor,
        SurfaceColor = surfaceColor ?? SurfaceColor,
        SurfaceStrokeMetres = SurfaceStrokeMetres,
        AtmosphereColor = atmosphereColor ?? AtmosphereColor,
        SkyColor = skyColor ?? SkyColor,
        SkyGradient = SkyGradient,
        InteriorColor = interiorColor ?? InteriorColor,
        AtmosphereThickness = atmosphereThickness ?? AtmosphereThickness,
        Star = star ?? Star,
        LimbShading = LimbShading,
        Picture = Picture,
        SurfaceTexture = surfaceTexture ?? SurfaceTexture,
        Rings = rings ?? Rings,
        SurfacePlumes = SurfacePlumes,
        AtmosphereVisuals = atmosphereVisuals ?? AtmosphereVisuals,
        Rocks = Rocks,
        GroundColor = GroundColor,
        GroundBrightness = GroundBrightness,
        FogStrength = FogStrength,
        GeneratedArt = generatedArt ?? GeneratedArt,
        Lighting = Lighting,
        CloudCover = cloudCover ?? CloudCover,
        AtmosphereGradient = AtmosphereGradient,
    };
}

/// <summary>One tinted band of a body's sky, at an altitude.</summary>
public sealed record BodySkyGradientStop
{
    public double AltitudeMetres { get; init; }
    public uint Color { get; init; } = uint.MaxValue;
}

/// <summary>
/// A body's picture: its texture, tint and cut-out, an optional surface picture it blends into,
/// and the relief it is shaded with.
/// </summary>
public sealed class BodyPicture
{
    public const double DefaultReliefStrength = 1.0;
    public const double MaximumReliefStrength = 2.0;
    public const string HeightReliefFormat = "height";
    public const string NormalsReliefFormat = "normals";

    public string Texture { get; init; } = "";

    public double MaxFlightRadiusPixels { get; init; } = 4096.0;

    /// <summary>
    /// A zero or negative radius means the picture never fades. IsDrawable still rules out an
    /// infinite radius.
    /// </summary>
    public bool NeverFadesInFlight => MaxFlightRadiusPixels <= 0;
    /// <summary>
    /// IsDrawable requires this to be finite and above zero.
    /// </summary>
    public double Cutout { get; init; } = 1.0;
    public double MapGlowAspect { get; init; } = 1.0;
    public uint Tint { get; init; } = 0xFFFFFFFF;

    /// <summary>
    /// A second picture of the same body, blended in between <see cref="SurfaceFadeStartPixels"/>
    /// and <see cref="SurfaceFadeEndPixels"/>. Empty names no such picture.
    /// </summary>
    public string? SurfaceTexture { get; init; }

    /// <summary>The on-screen radius in pixels where the blend starts.</summary>
    public double SurfaceFadeStartPixels { get; init; } = 512.0;

    /// <summary>Where it finishes.</summary>
    public double SurfaceFadeEndPixels { get; init; } = 1536.0;

    /// <summary>
    /// A whitespace-only name counts as none. The order of start and end is not checked here;
    /// SurfaceBlendAt widens an end that does not lie past the start.
    /// </summary>
    public bool HasSurfacePicture => !string.IsNullOrWhiteSpace(SurfaceTexture)
        && double.IsFinite(SurfaceFadeStartPixels) && double.IsFinite(SurfaceFadeEndPixels);

    /// <summary>
    /// The relief this picture is shaded with: a field of heights or of normal vectors, as
    /// <see cref="ReliefFormat"/> says. Empty switches it off.
    /// </summary>
    public string? HeightMap { get; init; }

    /// <summary>How strong the relief is; zero switches it off.</summary>
    public double ReliefStrength { get; init; } = 1.0;

    /// <summary>The field's own encoding: heights or normals.</summary>
    public string ReliefFormat { get; init; } = HeightReliefFormat;

    /// <summary>Whether there is a field worth sampling, and the relief is switched on.</summary>
    public bool HasHeightMap => !string.IsNullOrWhiteSpace(HeightMap) && ReliefStrength > 0;

    /// <summary>
    /// Ordinal and case-sensitive, so "Normals" reads as heights. Any value other than exactly
    /// "normals" is taken as heights.
    /// </summary>
    public bool ReliefHoldsNormals =>
        string.Equals(ReliefFormat, NormalsReliefFormat, System.StringComparison.Ordinal);

    public double RotationRad { get; init; }
    public string Mapping { get; init; } = "polar";

    /// <summary>
    /// Case-insensitive. Anything but "planar", including the "polar" default, takes the non-planar
    /// path.
    /// </summary>
    public bool UsesPlanarMapping => string.Equals(Mapping, "planar", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether there is a picture to draw at all: a path, a finite positive cut-out, and a finite
    /// flight radius.
    /// </summary>
    public bool IsDrawable => !string.IsNullOrWhiteSpace(Texture) && double.IsFinite(Cutout) && Cutout > 0
        && double.IsFinite(MaxFlightRadiusPixels);

    /// <summary>
    /// The cross-fade between this picture and its surface picture: zero up to the start, one
    /// from the end, smoothstep between. Zero when there is no surface picture or the radius is
    /// not finite.
    /// </summary>
    public double SurfaceBlendAt(double onScreenRadiusPx)
    {
        // Past this check both fade bounds are finite, so the arithmetic below stays finite.
        if (!HasSurfacePicture) { return 0; }

        // A NaN radius fails both comparisons below and would return NaN, and an infinite one
        // would return 1; both return 0 instead.
        if (!double.IsFinite(onScreenRadiusPx)) { return 0; }

        var start = SurfaceFadeStartPixels;
        // Forces the ramp to at least one pixel. An end at or below the start, for example start
        // 512 and end 400, becomes 513, which avoids dividing by zero.
        var end = Math.Max(SurfaceFadeEndPixels, start + 1);
        if (onScreenRadiusPx <= start) { return 0; }

        if (onScreenRadiusPx >= end) { return 1; }

        var u = (onScreenRadiusPx - start) / (end - start);
        // Smoothstep has zero slope at both ends. With the defaults 512 and 1536, a radius of 1024
        // gives u = 0.5 and a blend of 0.5, and a radius of 768 gives u = 0.25 and a blend of
        // about 0.156.
        return u * u * (3 - 2 * u);
    }
}
