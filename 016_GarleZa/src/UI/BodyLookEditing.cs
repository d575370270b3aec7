namespace GarleZa.UI;

using System.Text.Json.Nodes;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;

/// <summary>
/// Pure logic behind the planet editor's LOOK tab that does not need Avalonia, so it is testable and
/// the page stays thin. See docs/PlanetEditor.md.
/// </summary>
internal static class BodyLookEditing {
    /// <summary>Paths in the body document that the LOOK tab edits.</summary>
    public const string LightingPath = "appearance.lighting";
    public const string CloudCoverPath = "appearance.cloudCover";
    public const string CloudMapFilePath = "appearance.cloudCover.mapFile";
    /// <summary>The height map. It lives under the picture with the other surface artwork, because
    /// it draws nothing: it only shades the ground picture's own pixels. See <see cref="BodyReliefCodec"/>.</summary>
    public const string HeightMapPath = "appearance.picture.heightMap";
    public const string ReliefStrengthPath = "appearance.picture.reliefStrength";
    public const string ReliefFormatPath = "appearance.picture.reliefFormat";

    /// <summary>The sea depth map. A greyscale painting of the sea on the planet's own projection,
    /// under the body's water: it only shades the colour the sea already has. See
    /// <see cref="BodyDepthCodec"/>.</summary>
    public const string DepthMapFilePath = "water.depthMapFile";
    public const string DepthAtWhitePath = "water.depthAtWhiteMetres";
    public const string GradientPath = "appearance.atmosphereGradient";
    /// <summary>Where a sky painting's own file name lives. Importing writes the image beside the
    /// body and points this at it.</summary>
    public const string GradientFilePath = "appearance.atmosphereGradient.file";

    /// <summary>Seconds in an hour. The editor shows a day's length in hours; the definition stores
    /// it in seconds.</summary>
    public const double SecondsPerHour = 3600.0;

    /// <summary>
    /// Which cloud source the body's appearance currently uses: a cloud map, generated weather, a
    /// still picture, or none.
    /// </summary>
    public static CloudSourceChoice CurrentSource(JsonNode cloudCover, bool stillOverlay) {
        // Only a "source" string equal to "map", in any letter case, picks the map; a missing or
        // non-string source falls through.
        if (cloudCover is JsonObject o
            && o["source"] is JsonValue v
            && string.Equals(v.TryGetValue<string>(out var s) ? s : null, "map", StringComparison.OrdinalIgnoreCase))
            return CloudSourceChoice.Map;
        // Any other cloud object counts as generated weather, even one with an unknown source.
        // Only a null or non-object node falls back to the still picture or off.
        if (cloudCover is JsonObject) return CloudSourceChoice.Generated;
        return stillOverlay ? CloudSourceChoice.Still : CloudSourceChoice.Off;
    }

    /// <summary>
    /// The settings the generated weather starts from. The style and colours are taken from the
    /// body's first low cloud layer when there is one, so choosing "generated" does not lose the
    /// planet's look.
    /// </summary>
    public static JsonObject DefaultCloudCover(JsonArray lowCloudLayers, int seed) {
        var style = CloudCoverStyle.Clumps;
        var top = ColorHex.Format(0xFFFFFFFFu);
        var bottom = ColorHex.Format(0xFFC8D0D8u);
        // Only the first low cloud layer is read. If that entry is not an object, all three
        // defaults stay.
        if (lowCloudLayers is { Count: > 0 } && lowCloudLayers[0] is JsonObject layer) {
            // A blank, missing or non-string style becomes null here, which StyleForMorphology
            // maps to Clumps.
            style = StyleForMorphology(StringOf(layer["style"]));
            if (StringOf(layer["topColor"]) is { } t && ColorHex.TryParse(t, out var tc))
                top = ColorHex.Format(tc | 0xFF000000u);
            if (StringOf(layer["baseColor"]) is { } b && ColorHex.TryParse(b, out var bc))
                bottom = ColorHex.Format(bc | 0xFF000000u);
        }
        return new JsonObject {
            ["source"] = "generated",
            ["style"] = BodyDefCodec.CloudCoverStyleName(style),
            ["seed"] = seed,
            ["coverage"] = 0.5,
            ["topColor"] = top,
            ["baseColor"] = bottom,
            ["opacity"] = 0.85,
            ["bandStrength"] = style == CloudCoverStyle.Bands ? 0.8 : 0.0,
            ["stormCount"] = style == CloudCoverStyle.Storms ? 6 : 0,
            ["polarCaps"] = 0.0,
            ["speedMetresPerSecond"] = 10.0,
            ["visualSpeed"] = 40.0,
            ["differential"] = 0.0,
            ["limbThickening"] = 0.5,
        };
    }

    /// <summary>
    /// The match is exact and case-sensitive. Any other value, including null, gives Clumps, and no
    /// morphology maps to Dust.
    /// </summary>
    public static CloudCoverStyle StyleForMorphology(string morphology) => morphology switch {
        "sheet" => CloudCoverStyle.Deck,
        "wispy" => CloudCoverStyle.Haze,
        "storm" => CloudCoverStyle.Storms,
        "banded" => CloudCoverStyle.Bands,
        "mixed" => CloudCoverStyle.Swirls,
        _ => CloudCoverStyle.Clumps,
    };

    /// <summary>
    /// The day length in hours, as a positive number whatever the direction the body turns in; the
    /// direction is the sign of the stored seconds.
    /// </summary>
    public static double DayLengthHours(double dayLengthSeconds) =>
        Math.Abs(dayLengthSeconds) / SecondsPerHour;

    /// <summary>
    /// The day length in seconds for a number of hours and a direction, negative when the body turns
    /// backwards, or the reason when the hours are less than one minute.
    /// </summary>
    public static (double Seconds, string? Error) DayLengthSeconds(double hours, bool backward) {
        // The limit is checked in seconds. 0.01 h is 36 s and is refused, while 0.02 h is 72 s and
        // is accepted. Negative hours are refused too, so the direction can only come from the
        // backward flag.
        if (!double.IsFinite(hours) || hours * SecondsPerHour < 60.0)
            return (0, Loc.T("must be at least one minute (0.017 hours)"));
        var seconds = hours * SecondsPerHour;
        return (backward ? -seconds : seconds, null);
    }

    /// <summary>
    /// Things about the look that have no effect, shown in the editor's status line rather than
    /// refused, because a body is allowed to be a work in progress: it may have relief before the
    /// ground picture is imported, or a lighting block for a body that shines.
    /// </summary>
    public static IReadOnlyList<string> Checks(LookCheckInput input) {
        var warnings = new List<string>();
        var body = input.Body;
        var picture = body.Appearance?.Picture;
        // A body counts as round when it has no terrain or its terrain has no material mask. A
        // mask means the shape comes from a picture outline.
        var circular = body.Terrain == null
            || !body.Terrain.Value.MaterialMask.HasValue;

        // Relief is checked only when a height map is set. A missing ground picture is reported
        // instead of a size mismatch, never both.
        if (picture != null && !string.IsNullOrWhiteSpace(picture.HeightMap)) {
            if (string.IsNullOrWhiteSpace(picture.Texture)) {
                warnings.Add(Loc.T("Relief: the height map has no ground picture to shade. Import a ground picture in LOOK, or remove the height map."));
            } else if (input.Height is { } height
                && input.Ground is { } ground
                && height != ground) {
                warnings.Add(Loc.F("Relief: the height map is {0} but the ground picture is {1}. Paint both on the same canvas so the shading lines up.", height, ground));
            }
        }
        // This needs water with a depth map file and both canvases known.
        if (body.Water is { } wd && !string.IsNullOrWhiteSpace(wd.DepthMapFile)
            && input.Depth is { } depth && input.Ground is { } groundSea && depth != groundSea)
            warnings.Add(Loc.F("Sea depth: the depth map is {0} but the ground picture is {1}. Paint both on the same canvas so the deep water lines up.", depth, groundSea));
        // Having a depth canvas but no water block is reported separately from the size check
        // above.
        if (input.Depth != null && body.Water == null)
            warnings.Add(Loc.T("Sea depth: this body has no water, so its depth map is not used. Turn on water in SURFACE, or remove the map."));

        var cloud = body.Appearance?.CloudCover;
        if (cloud != null) {
            // A shining body is reported instead of a non-round one, so at most one of these two
            // warnings appears.
            if (input.LightSource)
                warnings.Add(Loc.T("Clouds from space: bodies that shine draw no clouds, so these settings do nothing."));
            else if (!circular)
                warnings.Add(Loc.T("Clouds from space: moving clouds need a round body. This body's shape comes from a picture outline, so they are not drawn. Use a still cloud picture instead."));
            // With a cloud map, coverage is not checked and only opacity is.
            if (cloud.Opacity <= 0 || (!cloud.UsesMap && cloud.Coverage <= 0))
                warnings.Add(Loc.T("Clouds from space: coverage or opacity is 0, so no clouds show."));
            if (input.StillOverlay)
                warnings.Add(Loc.T("Clouds from space: a still cloud picture is also set and shows under the moving clouds. Remove one of them in ATMOSPHERE."));

            // A null seam report, meaning the map was not read locally, gives no warning.
            if (cloud.UsesMap && input.CloudSeam is { Visible: true })
                warnings.Add(Loc.T("Cloud map: its left and right edges do not match, so a line shows where it wraps around the planet. Use MAKE SEAMLESS in ATMOSPHERE."));
        }

        // A shining body is reported instead of the ground and space comparison. That comparison
        // is made only when lighting is enabled.
        if (body.Appearance?.Lighting is { } lighting) {
            if (input.LightSource)
                warnings.Add(Loc.T("Day and night: bodies that shine are never darkened, so these settings do nothing."));
            else if (lighting.Enabled && lighting.GroundNightBrightness < lighting.NightBrightness)
                warnings.Add(Loc.T("Day and night: night near the ground is darker than night seen from space. The ground value is usually the brighter one, so a craft can still see where it lands."));
        }
        // The warnings always come out in this order: relief, sea depth, clouds, day and night.
        return warnings;
    }

    /// <summary>
    /// Warnings about a chosen sea mask: first whether it has no water or nearly all water, then
    /// whether it is full of tiny specks.
    /// </summary>
    public static IReadOnlyList<string> WaterMaskWarnings(WaterMaskStats stats) {
        var warnings = new List<string>();
        // No water and nearly all water are exclusive. The specks warning is independent, so there
        // are at most two warnings.
        if (stats.NoWater) {
            warnings.Add(Loc.T("No pixel matches the water color, so the planet would have no sea. Pick the color from the picture or raise the tolerance."));
        } else if (stats.NearlyAllWater) {
            warnings.Add(Loc.T("Almost the whole planet would be water. Lower the tolerance or pick a color only the sea uses."));
        }

        if (stats.Noisy) {
            warnings.Add(Loc.T("Many tiny specks of water and land. Lower the tolerance or pick a cleaner sea color, or they become puddles and rocks in the sea."));
        }
        return warnings;
    }

    /// <summary>
    /// Blank strings and non-string values both give null, so callers keep their defaults.
    /// </summary>
    private static string? StringOf(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s : null;

    /// <summary>
    /// Value is the stored style name that BodyDefCodec reads. The array order is the order the
    /// choices are offered in.
    /// </summary>
    public static readonly (string Value, string Text)[] CloudStyles = [
        ("clumps", Loc.Mark("Clumps (weather systems)")), ("deck", Loc.Mark("Deck (an even overcast)")), ("swirls", Loc.Mark("Swirls (eddies and spirals)")),
        ("haze", Loc.Mark("Haze (thin and soft)")), ("dust", Loc.Mark("Dust (patchy, low)")), ("bands", Loc.Mark("Bands (gas giant belts)")),
        ("storms", Loc.Mark("Storms (big round cells)")),
    ];

}

/// <summary>
/// What the LOOK tab checks: a pure value, so the checks are testable without Avalonia and the
/// page's only job is to gather this.
/// </summary>
internal sealed record LookCheckInput
{
    public required BodyDef Body { get; init; }
    /// <summary>
    /// A shining body turns the cloud and day/night checks into "does nothing" warnings.
    /// </summary>
    public bool LightSource { get; init; }
    /// <summary>
    /// Whether a still cloud picture is also set. It is reported when moving clouds exist too.
    /// </summary>
    public bool StillOverlay { get; init; }

    /// <summary>The body's ground picture canvas, used to tell whether the height map matches it.</summary>
    public ArtCanvas? Ground { get; init; }

    /// <summary>The height map's own canvas, or <see langword="null"/> when there is no height map.</summary>
    public ArtCanvas? Height { get; init; }

    /// <summary>The sea depth map's canvas, or <see langword="null"/> when there is none. It must be
    /// the planet's own projection, so its canvas is the ground picture's.</summary>
    public ArtCanvas? Depth { get; init; }

    /// <summary>The seam report of the chosen cloud map, or <see langword="null"/> when the map is
    /// not read locally (a remote address, or no map chosen).</summary>
    public CloudMapSeamReport? CloudSeam { get; init; }
}
