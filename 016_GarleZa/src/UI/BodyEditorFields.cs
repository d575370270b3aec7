/*
 * Describes the body editor's form as data: an ordered list of titled sections, each holding
 * fields addressed by dotted paths into the body's JSON. A section can also name the JSON block it
 * edits and supply a default object for that block. Each field carries its path, a localized label
 * and an input kind, and looks up its measurement quantity from the path alone. A separate table
 * lists the liquid choices for the water section's liquid field, whose path is shared through a
 * constant. Nothing is cached: every call to Sections builds the list again.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace GarleZa.UI
{
    /// <summary>
    /// The editor's layout lives only in what Sections returns. Adding, moving or renaming an entry
    /// there changes which JSON path a control reads and writes. A path's text must therefore match
    /// the body data exactly, including the block prefix used by keyed sections.
    /// </summary>
    internal static class BodyEditorFields
    {
        /// <summary>
        /// The water section declares its liquid field with this constant, so any code that
        /// compares a field's path against it matches that exact field.
        /// </summary>
        internal const string LiquidKindPath = "water.liquid";

        /// <summary>
        /// These are five liquid choices, each pairing a key with a label that passes through
        /// Loc.Mark rather than Loc.T. The tuple order is the order in which the choices are
        /// listed.
        /// </summary>
        internal static readonly (string Key, string Label)[] LiquidKinds =
        {
            ("water", Loc.Mark("Fresh water")),
            ("seawater", Loc.Mark("Seawater")),
            ("methane", Loc.Mark("Liquid methane")),
            ("ammonia", Loc.Mark("Liquid ammonia")),
            ("lava", Loc.Mark("Lava"))
        };

        /// <summary>
        /// Path is dotted. In a keyed section its first segment equals the section's BlockKey, as
        /// in "orbit.periapsis". Kind selects how the value is entered: number, integer, text,
        /// toggle or hex colour.
        /// </summary>
        internal sealed record Field(string Path, string Label, BodyFieldKind Kind)
        {
            /// <summary>
            /// This is evaluated on every access from Path alone, so two fields with the same path
            /// always report the same quantity. It is nullable, so a path may have no unit.
            /// </summary>
            public Core.Maths.MeasureQuantity? Quantity => BodyFieldUnits.Quantity(Path);
        }

        /// <summary>
        /// BlockKey is null for the BASICS, STAR SYSTEM, APPEARANCE and LIMB SHADING sections,
        /// whose fields sit at the top level or under "appearance". Keys in Defaults are relative
        /// to the block, such as "periapsis" rather than "orbit.periapsis", and a null Defaults, as
        /// in BLACK HOLE, gives no starting values.
        /// </summary>
        internal sealed record Section(string Title, string? BlockKey, IReadOnlyList<Field> Fields,
            JsonObject? Defaults = null);

        /// <summary>
        /// Every call makes new arrays and new JsonObject defaults, so a default node can be
        /// attached to a document without touching another call's copy. Field labels are localized
        /// through Loc.T when this runs. Among the defaults, the orbit starts circular at 1.5e11
        /// and the binary starts circular at 2e7 with prograde set. The atmosphere starts at
        /// density 1.225, falloff 8500 and top 100000, for which BodyAtmosphereSummary picks a
        /// middle height of min(8500, 50000) = 8500. Terrain, water, thermal and gas-envelope
        /// defaults set only a few of their fields.
        /// </summary>
        internal static IReadOnlyList<Section> Sections() => new[]
        {
            new Section(Loc.Mark("BASICS"), null, new[]
            {
                new Field("radius", Loc.T("radius"), BodyFieldKind.Number),
                new Field("surfaceGravity", Loc.T("surface gravity"), BodyFieldKind.Number),
                new Field("parentId", Loc.T("parent body id"), BodyFieldKind.Text),
                new Field("kind", Loc.T("kind label (optional)"), BodyFieldKind.Text),
                new Field("luminosity", Loc.T("luminosity (Sun = 1)"), BodyFieldKind.Number),
                new Field("soiRadiusKm", Loc.T("sphere of influence (km)"), BodyFieldKind.Number)
            }),
            new Section(Loc.Mark("STAR SYSTEM"), null, new[]
            {
                new Field("stellarSoiLightYears", Loc.T("sphere of influence (light-years)"), BodyFieldKind.Number)
            }),
            new Section(Loc.Mark("BLACK HOLE"), "blackHole", new[]
            {
                new Field("blackHole.solarMasses", Loc.T("mass (Sun = 1)"), BodyFieldKind.Number),
                new Field("blackHole.accretion", Loc.T("accretion disk glow (0–1)"), BodyFieldKind.Number)
            }),
            new Section(Loc.Mark("APPEARANCE"), null, new[]
            {
                new Field("appearance.oceanColor", Loc.T("fallback body fill"), BodyFieldKind.HexColor),
                new Field("appearance.surfaceColor", Loc.T("surface color"), BodyFieldKind.HexColor),
                new Field("appearance.interiorColor", Loc.T("interior color"), BodyFieldKind.HexColor),
                new Field("appearance.surfaceStrokeMetres", Loc.T("surface stroke"), BodyFieldKind.Number),
                new Field("appearance.atmosphereColor", Loc.T("atmosphere color (#RRGGBBAA)"), BodyFieldKind.HexColor),
                new Field("appearance.atmosphereThickness", Loc.T("atmosphere halo thickness"), BodyFieldKind.Number)
            }),
            new Section(Loc.Mark("LIMB SHADING"), null, new[]
            {
                new Field("appearance.limbShading.enabled", Loc.T("Enabled"), BodyFieldKind.Toggle),
                new Field("appearance.limbShading.color", Loc.T("Tint (#RRGGBBAA, blank uses halo hue)"), BodyFieldKind.HexColor),
                new Field("appearance.limbShading.strength", Loc.T("Strength (0–1)"), BodyFieldKind.Number),
                new Field("appearance.limbShading.width", Loc.T("Width (fraction of radius)"), BodyFieldKind.Number),
                new Field("appearance.limbShading.softness", Loc.T("Softness (0–1)"), BodyFieldKind.Number),
                new Field("appearance.limbShading.fadeStart", Loc.T("Fade start (zoom ratio)"), BodyFieldKind.Number),
                new Field("appearance.limbShading.fadeEnd", Loc.T("Fade end (zoom ratio)"), BodyFieldKind.Number)
            }),
            new Section(Loc.Mark("ORBIT"), "orbit", new[]
            {
                new Field("orbit.periapsis", Loc.T("periapsis (from body center)"), BodyFieldKind.Number),
                new Field("orbit.apoapsis", Loc.T("apoapsis (from body center)"), BodyFieldKind.Number),
                new Field("orbit.argumentOfPeriapsis", Loc.T("argument of periapsis"), BodyFieldKind.Number),
                new Field("orbit.meanAnomalyAtEpoch", Loc.T("mean anomaly at epoch"), BodyFieldKind.Number),
                new Field("orbit.prograde", Loc.T("prograde"), BodyFieldKind.Toggle)
            },
                new JsonObject { ["periapsis"] = 1.5e11, ["apoapsis"] = 1.5e11 }),
            new Section(Loc.Mark("BINARY PAIR"), "binary", new[]
            {
                new Field("binary.primaryId", Loc.T("first body"), BodyFieldKind.Text),
                new Field("binary.secondaryId", Loc.T("second body"), BodyFieldKind.Text),
                new Field("binary.periapsis", Loc.T("closest separation (center to center)"), BodyFieldKind.Number),
                new Field("binary.apoapsis", Loc.T("farthest separation (center to center)"), BodyFieldKind.Number),
                new Field("binary.argumentOfPeriapsis", Loc.T("argument of periapsis"), BodyFieldKind.Number),
                new Field("binary.meanAnomalyAtEpoch", Loc.T("mean anomaly at epoch"), BodyFieldKind.Number),
                new Field("binary.prograde", Loc.T("prograde"), BodyFieldKind.Toggle)
            },
                new JsonObject { ["periapsis"] = 20000000.0, ["apoapsis"] = 20000000.0, ["prograde"] = true }),
            new Section(Loc.Mark("ATMOSPHERE"), "atmosphere", new[]
            {
                new Field("atmosphere.surfaceDensity", Loc.T("Reference-level density"), BodyFieldKind.Number),
                new Field("atmosphere.surfacePressure", Loc.T("Reference-level pressure (optional)"), BodyFieldKind.Number),
                new Field("atmosphere.buoyancyMultiplier", Loc.T("Buoyancy multiplier"), BodyFieldKind.Number),
                new Field("atmosphere.scaleHeight", Loc.T("Density falloff height"), BodyFieldKind.Number),
                new Field("atmosphere.topAltitude", Loc.T("Atmosphere top"), BodyFieldKind.Number),
                new Field("atmosphere.breathable", Loc.T("Breathable atmosphere"), BodyFieldKind.Toggle)
            },
                new JsonObject
                {
                    ["surfaceDensity"] = 1.225,
                    ["buoyancyMultiplier"] = 1.0,
                    ["scaleHeight"] = 8500.0,
                    ["topAltitude"] = 100000.0
                }),
            new Section(Loc.Mark("TERRAIN"), "terrain", new[]
            {
                new Field("terrain.kind", Loc.T("kind (layers/noise/sampledRadial)"), BodyFieldKind.Text),
                new Field("terrain.samplesFile", Loc.T("sample sidecar path"), BodyFieldKind.Text),
                new Field("terrain.amplitudeFraction", Loc.T("amplitude fraction"), BodyFieldKind.Number),
                new Field("terrain.baseFrequency", Loc.T("base frequency"), BodyFieldKind.Integer),
                new Field("terrain.octaves", Loc.T("octaves"), BodyFieldKind.Integer),
                new Field("terrain.persistence", Loc.T("persistence"), BodyFieldKind.Number),
                new Field("terrain.seed", Loc.T("seed"), BodyFieldKind.Integer),
                new Field("terrain.lacunarity", Loc.T("lacunarity"), BodyFieldKind.Number),
                new Field("terrain.ridgeFactor", Loc.T("ridge factor"), BodyFieldKind.Number),
                new Field("terrain.sharpness", Loc.T("sharpness"), BodyFieldKind.Number),
                new Field("terrain.warpStrength", Loc.T("warp strength"), BodyFieldKind.Number),
                new Field("terrain.detailAmplitude", Loc.T("detail amplitude"), BodyFieldKind.Number),
                new Field("terrain.minimumHeightMetres", Loc.T("minimum terrain height"), BodyFieldKind.Number),
                new Field("terrain.detailOctaves", Loc.T("detail octaves"), BodyFieldKind.Integer),
                new Field("terrain.detailPersistence", Loc.T("detail persistence"), BodyFieldKind.Number)
            },
                new JsonObject { ["amplitudeFraction"] = 0.001, ["baseFrequency"] = 6.0 }),
            new Section(Loc.Mark("WATER"), "water", new[]
            {
                new Field("water.seaLevelFraction", Loc.T("sea level fraction"), BodyFieldKind.Number),
                new Field("water.surfaceColor", Loc.T("surface color"), BodyFieldKind.HexColor),
                new Field("water.deepColor", Loc.T("deep color"), BodyFieldKind.HexColor),
                new Field(LiquidKindPath, Loc.T("liquid"), BodyFieldKind.Text),
                new Field("water.density", Loc.T("density (0 = the liquid's own)"), BodyFieldKind.Number),
                new Field("water.temperatureK", Loc.T("liquid temperature"), BodyFieldKind.Number),
                new Field("water.viscosityPaS", Loc.T("viscosity"), BodyFieldKind.Number),
                new Field("water.heatTransferWPerM2K", Loc.T("heat transfer"), BodyFieldKind.Number),
                new Field("water.splashdownSpeed", Loc.T("splashdown speed"), BodyFieldKind.Number),
                new Field("water.maxDepth", Loc.T("render depth range"), BodyFieldKind.Number),
                new Field("water.surfaceStrokeMetres", Loc.T("surface stroke"), BodyFieldKind.Number),
                new Field("water.coastWidthMetres", Loc.T("coast transition width (0 = 20 km)"), BodyFieldKind.Number),
                new Field("water.deepWidthMetres", Loc.T("sea depth shading width (0 = off, capped at the water map range)"), BodyFieldKind.Number),
                new Field("water.waveAmplitudeMetres", Loc.T("wave amplitude"), BodyFieldKind.Number),
                new Field("water.waveLengthMetres", Loc.T("wavelength"), BodyFieldKind.Number),
                new Field("water.wavePeriodSeconds", Loc.T("wave period"), BodyFieldKind.Number),
                new Field("water.surfaceOpacity", Loc.T("surface opacity (0–1)"), BodyFieldKind.Number),
                new Field("water.farOpacity", Loc.T("distant opacity (0–1)"), BodyFieldKind.Number),
                new Field("water.deepOpacity", Loc.T("deep opacity (0–1)"), BodyFieldKind.Number),
                new Field("water.surfaceVisibilityMetres", Loc.T("surface visibility"), BodyFieldKind.Number),
                new Field("water.deepVisibilityMetres", Loc.T("deep visibility"), BodyFieldKind.Number),
                new Field("water.darknessDepthMetres", Loc.T("darkness depth"), BodyFieldKind.Number),
                new Field("water.shoreColor", Loc.T("shore color"), BodyFieldKind.HexColor)
            },
                new JsonObject { ["seaLevelFraction"] = 0.0003 }),
            new Section(Loc.Mark("THERMAL"), "thermalEnvironment", new[]
            {
                new Field("thermalEnvironment.surfaceFlux", Loc.T("surface flux (W/m²)"), BodyFieldKind.Number),
                new Field("thermalEnvironment.falloffPower", Loc.T("falloff power"), BodyFieldKind.Number)
            },
                new JsonObject { ["surfaceFlux"] = 100000.0, ["falloffPower"] = 6.0 }),
            new Section(Loc.Mark("GAS ENVELOPE"), "gasEnvelope", new[]
            {
                new Field("gasEnvelope.coreRadiusFraction", Loc.T("core radius fraction"), BodyFieldKind.Number),
                new Field("gasEnvelope.oneBarTemperatureK", Loc.T("1-bar temperature"), BodyFieldKind.Number),
                new Field("gasEnvelope.lapseKPerMetre", Loc.T("lapse"), BodyFieldKind.Number),
                new Field("gasEnvelope.coreTemperatureK", Loc.T("core temperature"), BodyFieldKind.Number),
                new Field("gasEnvelope.maxDensity", Loc.T("max density"), BodyFieldKind.Number)
            },
                new JsonObject { ["coreRadiusFraction"] = 0.5, ["oneBarTemperatureK"] = 165.0 })
        };
    }
}
