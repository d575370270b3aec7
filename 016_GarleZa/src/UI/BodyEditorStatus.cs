using GarleZa.Core.Bodies;

namespace GarleZa.UI;

/// <summary>
/// Range limits for the body editor's numeric fields: an out-of-range number
/// is refused rather than clamped, naming the limits.
/// </summary>
static class BodyFieldRanges
{
    readonly record struct Range(double Min, double Max);

    /// <summary>
    /// Keys are paths with their [index] segments removed. A path missing from the table is never
    /// refused.
    /// </summary>
    static readonly Dictionary<string, Range> Ranges = new()
    {
        ["appearance.cloudCover.poleTilt"] = new Range(0, 1),
        ["appearance.atmosphereThickness"] = new Range(0, 3),
        ["appearance.picture.cutout"] = new Range(0, 1),
        ["appearance.picture.mapGlowAspect"] = new Range(0.3, 1),
        ["appearance.rocks.alpha"] = new Range(0, 1),
        ["appearance.rings.tiltDeg"] = new Range(0, 90),
        ["appearance.rings.layers.opacity"] = new Range(0, 1),
        ["water.temperatureK"] = new Range(1, 6000),
        ["water.viscosityPaS"] = new Range(0, 1e6),
        ["water.heatTransferWPerM2K"] = new Range(0, 1e5),
    };

    /// <summary>
    /// Strips every [index] segment from a path, so one table serves every
    /// list row.
    /// </summary>
    static string Normalize(string path)
    {
        int open = path.IndexOf('[');
        if (open < 0)
            return path;
        int close = path.IndexOf(']', open);
        // One bracket pair goes per call. Example: "appearance.rings.layers[1].opacity" becomes
        // "appearance.rings.layers.opacity". An unclosed '[' stops the stripping there.
        return close < 0 ? path : Normalize(path[..open] + path[(close + 1)..]);
    }

    /// <summary>The dialog's reading of the limits: null when the value may be saved.</summary>
    public static string? Check(string path, double value)
    {
        if (!Ranges.TryGetValue(Normalize(path), out Range range))
            return null;
        // Both limits are inclusive. NaN fails both comparisons, so it is refused.
        return value >= range.Min && value <= range.Max
            ? null
            : Loc.F<string, string>("must be from {0} to {1}", BodyNumberText.Format(range.Min), BodyNumberText.Format(range.Max));
    }
}

/// <summary>
/// Notes for body effect fields whose values leave the effect undrawn or
/// change how it is drawn: halo, limb shading, rings, rocks, plumes and the
/// liquid. Each returns null when there is nothing to say.
/// </summary>
static class BodyEffectHints
{
    /// <summary>Past this thickness a halo counts as wide.</summary>
    public const double WideHaloRadii = 1;

    /// <summary>The halo is off when its colour's alpha byte is 00 while it has a thickness.</summary>
    public static string? HaloInvisible(BodyDef body)
    {
        var current = body.Appearance ?? new BodyAppearance();
        // Alpha is the top byte: 0x00FFFFFF >> 24 is 0. A halo with no thickness gets no note
        // here, since HaloNote already reports it off.
        return current.AtmosphereThickness > 0 && current.AtmosphereColor >> 24 == 0
            ? Loc.T("Halo is off: its color has no strength (the last two digits are 00). Use a higher value such as CC, or pick a color.")
            : null;
    }

    /// <summary>What the halo's thickness means for its drawing: clamped, off, wide, or
    /// fading over a physical atmosphere.</summary>
    public static string? HaloNote(BodyDef body)
    {
        var current = body.Appearance ?? new BodyAppearance();
        double thickness = current.AtmosphereThickness;
        // Matches the upper limit of appearance.atmosphereThickness in BodyFieldRanges.
        double widest = 3d;
        // Only one note is given, in this order: clamped, off, wide, fading.
        if (thickness > widest)
            return Loc.F<string>("Thickness above {0} is drawn as {0}.", BodyNumberText.Format(widest));
        // Written as !(x > 0) so that NaN also reads as off.
        if (!(thickness > 0))
            return Loc.F<string>("The halo is off while its thickness is 0. Enter a thickness above 0, up to {0}.", BodyNumberText.Format(widest));
        if (thickness > WideHaloRadii)
            return Loc.T("A halo this wide covers much of the screen and costs fill rate on phones.");
        if ((body.Atmosphere?.TopAltitude ?? 0) > 0)
            return Loc.T("Over a physical atmosphere the halo also fades as you zoom in, set by Fade start and Fade end under limb shading, even when limb shading is off.");
        return null;
    }

    /// <summary>Why enabled limb shading is not seen: no physical atmosphere, no strength,
    /// or a tint with alpha 00.</summary>
    public static string? LimbShading(BodyDef body)
    {
        var shading = (body.Appearance ?? new BodyAppearance()).LimbShading;
        if (!shading.Enabled)
            return null;
        // The missing atmosphere is named first, because strength and tint do not matter without
        // one.
        return (body.Atmosphere?.TopAltitude ?? 0) <= 0
            ? Loc.T("Limb shading is off: it needs a physical atmosphere. Enable one under PHYSICAL ATMOSPHERE above.")
            : shading.Strength <= 0
                ? Loc.T("Limb shading is off: its strength is 0.")
                : shading.Color is { } color && color >> 24 == 0
                    ? Loc.T("Limb shading is hidden: the tint has no strength (alpha 00). Pick the tint again.")
                    : null;
    }

    /// <summary>Why rings are not drawn: the first layer whose outer radius is not past its
    /// inner one, no content, or no opacity.</summary>
    public static string? Rings(BodyDef body)
    {
        var rings = body.Appearance?.Rings;
        if (rings == null)
            return null;
        // Only the first bad layer is named, counted from 1. Equal radii count as bad.
        for (int band = 0; band < rings.Bands.Count; band++)
            if (rings.Bands[band].OuterRadiusFraction <= rings.Bands[band].InnerRadiusFraction)
                return Loc.F<int>("Layer {0} is not drawn: its outer radius must be larger than its inner radius.", band + 1);
        return !rings.HasContent
            ? Loc.T("Rings are not drawn: add a layer or import a ring strip.")
            : rings.Opacity <= 0
                ? Loc.T("Rings are not drawn: opacity is 0.")
                : null;
    }

    /// <summary>Why rocks are not drawn, naming the first value that keeps them hidden.</summary>
    public static string? Rocks(BodyDef body)
    {
        var rocks = body.Appearance?.Rocks;
        if (rocks == null || rocks.IsDrawable)
            return null;
        // Opacity is the fallback once density and both sizes pass, so it names whatever else
        // keeps IsDrawable false.
        return rocks.Density <= 0
            ? Loc.T("Rocks are not drawn: density is 0.")
            : rocks.MinSizeMetres <= 0
                ? Loc.T("Rocks are not drawn: minimum size is 0.")
                : rocks.MaxSizeMetres < rocks.MinSizeMetres
                    ? Loc.T("Rocks are not drawn: maximum size is smaller than the minimum.")
                    : Loc.T("Rocks are not drawn: opacity is 0.");
    }

    /// <summary>Why plumes are not drawn: nothing to draw, or every plume zeroed out.</summary>
    public static string? Plumes(BodyDef body)
    {
        var plumes = body.Appearance?.SurfacePlumes;
        if (plumes == null || plumes.IsDrawable)
            return null;
        // Both lists must be empty for the "add" wording. Otherwise every entry is taken as
        // zeroed.
        return plumes.Plumes.Count == 0 && plumes.Scatter.Count == 0
            ? Loc.T("Plumes are not drawn: add a plume or a scattered group.")
            : Loc.T("Plumes are not drawn: every plume has a count, height or opacity of 0.");
    }

    /// <summary>The liquid's preset values: density, temperature, viscosity and heat transfer.</summary>
    public static string? Liquid(BodyDef body)
    {
        if (body.Water is not { } water)
            return null;
        var preset = LiquidPreset.Of(water);
        return Loc.F<string, string, string, string>("This liquid: {0} kg/m³ at {1} K, viscosity {2} Pa·s, heat transfer {3} W/m²K.",
            BodyNumberText.Format(preset.DensityKgPerM3), BodyNumberText.Format(preset.TemperatureK),
            BodyNumberText.Format(preset.ViscosityPaS), BodyNumberText.Format(preset.HeatTransferWPerM2K));
    }
}
