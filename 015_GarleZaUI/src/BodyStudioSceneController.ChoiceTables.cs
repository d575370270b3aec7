/*
 * Holds the body studio's fixed choice tables and a few small static helpers. Most tables pair a
 * stored value (an enum member, a saved string key or a dotted JSON field path) with a Loc.Mark
 * label and often a tooltip, either in one tuple or in parallel arrays matched by index. Several
 * tables depend on the order of another: tooltip arrays line up with their name arrays, and
 * BarycenterHiddenTabs holds positions into TabNames. The helpers turn a rock part into a size and
 * mass with fallback defaults, format kilometres, set label text and colour, and count the leaves
 * of a JSON tree.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Galaxy;
using GarleZa.Core.Rocket.Parts;

namespace GarleZa.UI
{
    /// <summary>The body studio: edits a body definition with a live preview.</summary>
    internal sealed partial class BodyStudioSceneController
    {
        /// <summary>
        /// Uses the part's longest side when the part exists and that side is positive; a null part
        /// or a side of zero or less gives DefaultRockSizeMetres. LongestSide is called twice, once
        /// for the test and once for the value, so it must give the same answer both times.
        /// </summary>
        internal static double RockSizeMetres(GarleZa.Core.Rocket.Parts.PartDef part) =>
            part is not null && RockVariant.LongestSide(part) > 0d
                ? RockVariant.LongestSide(part) : DefaultRockSizeMetres;

        /// <summary>
        /// Same fallback rule as the size: a part with DryMass 250 gives 250 kg, while a null part
        /// or a DryMass of 0 or below gives DefaultRockMassKg, so callers never get a zero or
        /// negative mass.
        /// </summary>
        internal static double RockMassKg(GarleZa.Core.Rocket.Parts.PartDef part) =>
            part is not null && part.DryMass > 0d ? part.DryMass : DefaultRockMassKg;

        // The kilometre fields show three decimals, so a value of whole metres reads back unchanged.
        internal static string Km3(double km) =>
            BodyNumberText.Format(Math.Round(km, 3));

        /// <summary>One colour across the whole sky: a single stop at ground level, taken from the
        /// body's day-sky colour.</summary>
        private void DriveGradientFromBasic() =>
            WriteSkyGradient(new[]
            {
                new BodySkyGradientStop
                {
                    // The day-sky colour comes from the current candidate's appearance, else the
                    // last good candidate's, else a fresh default BodyAppearance, so DaySkyColor
                    // always receives an appearance even when both candidates are null.
                    AltitudeMetres = 0d,
                    Color = SkyGradient.DaySkyColor(_candidate?.Appearance ?? _lastGoodCandidate?.Appearance ?? new BodyAppearance()),
                },
            }, OneColorSkyPreset);

        /// <summary>Sets a label's text (only when it changed) and its font colour, if the label is
        /// still alive.</summary>
        internal static void SetLabel(Label label, string text, UiColor color)
        {
            // A null label or one Godot has already freed is skipped silently, so callers may pass
            // labels from panels that were torn down.
            if (label is null || !GodotObject.IsInstanceValid(label))
                return;
            // Compares first so that an unchanged text is not assigned again; the colour override
            // below is still applied on every call, whether or not the text changed.
            if (label.Text != text)
                label.Text = text;
            // The colour is applied through the theme binding as a "font_color" override on this
            // one label, not through the label's theme.
            UiThemeBinding.AddUiColorOverride(label, "font_color", color);
        }

        /// <summary>
        /// Only records the flag; nothing here rebuilds or redraws the advanced buoyancy controls.
        /// </summary>
        private void SetBuoyancyAdvancedExpanded(bool expanded) =>
            _buoyancyAdvancedExpanded = expanded;

        /// <summary>Counts the leaves under a JSON node; anything but a non-empty object counts as
        /// one.</summary>
        internal static int CountLeaves(JsonNode node)
        {
            // A null node, a plain value, an array and an empty object each count as one leaf. For
            // example {"a":1,"b":{"c":2,"d":{}}} counts a, c and the empty d, giving 3.
            if (node is not JsonObject obj || obj.Count == 0)
                return 1;
            var count = 0;
            // Each child is counted by recursion, so the depth of the recursion equals the nesting
            // depth of the JSON.
            foreach (var (_, child) in obj)
                count += CountLeaves(child);
            return count;
        }

        /// <summary>
        /// The five ready-made caves: name, description, icon and a full TerrainCaveDef. CAVERN,
        /// MINE TUNNEL and SEALED POCKET set no EntranceWidthMetres, so that field keeps whatever
        /// TerrainCaveDef gives it by default; SEALED POCKET uses entrance None, which the SEALED
        /// tooltip below describes as reachable only by drills.
        /// </summary>
        private static readonly CavePreset[] CavePresets =
        {
            new(Loc.Mark("LAVA TUBE"), Loc.Mark("A long tube under a collapsed skylight, like the Marius Hills Hole on the Moon."), LucideIcons.CircleDashed,
                new TerrainCaveDef { Shape = TerrainCaveShape.LavaTube, LengthMetres = 2000, HeightMetres = 120, DepthMetres = 50, Entrance = TerrainCaveEntrance.Skylight, EntranceWidthMetres = 140 }),
            new(Loc.Mark("PIT CAVE"), Loc.Mark("A deep vertical pit that opens sideways into a cave at its bottom."), LucideIcons.ChevronsDown,
                new TerrainCaveDef { Shape = TerrainCaveShape.LavaTube, LengthMetres = 500, HeightMetres = 80, DepthMetres = 120, Entrance = TerrainCaveEntrance.RightShaft, EntranceWidthMetres = 120 }),
            new(Loc.Mark("CAVERN"), Loc.Mark("One big domed chamber with a drivable ramp down to its mouth."), LucideIcons.Circle,
                new TerrainCaveDef { Shape = TerrainCaveShape.Cavern, LengthMetres = 800, HeightMetres = 200, DepthMetres = 60, Entrance = TerrainCaveEntrance.LeftRamp }),
            new(Loc.Mark("MINE TUNNEL"), Loc.Mark("A straight, flat tunnel with ramps at both ends."), LucideIcons.ArrowLeftRight,
                new TerrainCaveDef { Shape = TerrainCaveShape.Tunnel, LengthMetres = 400, HeightMetres = 20, DepthMetres = 20, Entrance = TerrainCaveEntrance.BothRamps }),
            new(Loc.Mark("SEALED POCKET"), Loc.Mark("A hidden chamber with no way in: drill down to find it."), LucideIcons.Lock,
                new TerrainCaveDef { Shape = TerrainCaveShape.Cavern, LengthMetres = 300, HeightMetres = 60, DepthMetres = 40, Entrance = TerrainCaveEntrance.None }),
        };

        /// <summary>Display names of the cave shapes, in enum order.</summary>
        private static readonly string[] CaveShapeNames = { Loc.Mark("TUNNEL"), Loc.Mark("LAVA TUBE"), Loc.Mark("CAVERN") };

        /// <summary>
        /// Each entrance kind with its label and tooltip, kept in one tuple so the value cannot
        /// drift out of step with its text. Both single ramps share one tooltip and differ only by
        /// side in their labels.
        /// </summary>
        private static readonly (TerrainCaveEntrance Value, string Label, string Tooltip)[] CaveEntranceKinds =
        {
            (TerrainCaveEntrance.Skylight, Loc.Mark("SKYLIGHT"), Loc.Mark("A vertical pit over the middle")),
            (TerrainCaveEntrance.LeftShaft, Loc.Mark("SHAFT ON THE LEFT"), Loc.Mark("A vertical pit over the left end")),
            (TerrainCaveEntrance.RightShaft, Loc.Mark("SHAFT ON THE RIGHT"), Loc.Mark("A vertical pit over the right end")),
            (TerrainCaveEntrance.LeftRamp, Loc.Mark("RAMP ON THE LEFT"), Loc.Mark("A sloping trench rovers can drive down")),
            (TerrainCaveEntrance.RightRamp, Loc.Mark("RAMP ON THE RIGHT"), Loc.Mark("A sloping trench rovers can drive down")),
            (TerrainCaveEntrance.BothRamps, Loc.Mark("RAMPS AT BOTH ENDS"), Loc.Mark("Drive in one side and out the other")),
            (TerrainCaveEntrance.None, Loc.Mark("SEALED"), Loc.Mark("No opening: only drills get in")),
        };

        // Compact atmosphere stance: unset, "playable" or "proportional".
        private static readonly string[] CompactAtmosphereValues = { null, "playable", "proportional" };

        /// <summary>
        /// The three colour keys, without the "water." prefix; they match the first three entries
        /// of OceanLookPaths.
        /// </summary>
        private static readonly string[] LookWaterColourKeys = { "surfaceColor", "deepColor", "shoreColor" };

        /// <summary>
        /// Dotted field paths of the ocean look: three colours, three opacities, then two depth
        /// measures. "water.shoreColor" is also listed in NullableBodyFieldPaths, so that one of
        /// these may be set to null.
        /// </summary>
        internal static readonly string[] OceanLookPaths =
        {
            "water.surfaceColor",
            "water.deepColor",
            "water.shoreColor",
            "water.surfaceOpacity",
            "water.farOpacity",
            "water.deepOpacity",
            "water.deepWidthMetres",
            "water.maxDepth",
        };

        // Colony abundance: one slider per kind.
        private static readonly ResourceKind[] AbundanceKinds =
        {
            ResourceKind.Metal, ResourceKind.Rare, ResourceKind.Exotic, ResourceKind.Fuel,
        };

        /// <summary>Display names matching the three <see cref="OreMode"/>s, in the same order:
        /// the picker writes the number.</summary>
        private static readonly string[] OreModeNames = { Loc.Mark("GENERATED"), Loc.Mark("RANDOM"), Loc.Mark("MANUAL") };

        /// <summary>
        /// Matched by index to OreModeNames: GENERATED, RANDOM and MANUAL in that order. Both
        /// arrays must keep three entries in the same order as the OreMode values.
        /// </summary>
        private static readonly string[] OreModeTooltips =
        {
            Loc.Mark("Regions follow from the body's size and abundance, like every stock body"),
            Loc.Mark("Choose how many regions; their places and resources are rolled like generated ones"),
            Loc.Mark("Place every region yourself"),
        };

        /// <summary>
        /// The labels are plain digits, so they are not passed through Loc.Mark; the tooltip at the
        /// same index states how many budget units each mine adds.
        /// </summary>
        private static readonly string[] RichnessNames = { "1", "2", "3" };

        /// <summary>
        /// Index 0 describes richness 1, index 1 richness 2 and index 2 richness 3, matching the
        /// digits in RichnessNames.
        /// </summary>
        private static readonly string[] RichnessTooltips =
        {
            Loc.Mark("Richness 1: each mine adds one unit of budget"),
            Loc.Mark("Richness 2: each mine adds two units"),
            Loc.Mark("Richness 3: each mine adds three units"),
        };

        /// <summary>The manual detection choices, with automatic detection first.</summary>
        private static readonly (DepositDetection? Value, string Label, string Tooltip)[] DetectionChoices =
        {
            (null, Loc.Mark("AUTOMATIC"), Loc.Mark("Like a generated region: richer regions show from farther away")),
            (DepositDetection.DeepSpace, Loc.Mark("TELESCOPE"), Loc.Mark("A deep space telescope passing near this world can spot it")),
            (DepositDetection.Geo, Loc.Mark("GEO SCANNER"), Loc.Mark("A geo scanner in low orbit finds it")),
            (DepositDetection.Sampling, Loc.Mark("SAMPLES"), Loc.Mark("Only rock samples or a drill in its area find it")),
        };

        // The plume tabs: how often the vents erupt, and where they may be placed.
        private static readonly string[] PlumeActivityNames = { Loc.Mark("ALL THE TIME"), Loc.Mark("IN EPISODES") };

        /// <summary>
        /// Matched by index to PlumeActivityNames: the first tooltip is for constant eruption, the
        /// second for episodic eruption.
        /// </summary>
        private static readonly string[] PlumeActivityTooltips =
        {
            Loc.Mark("Erupts without a break, like Pele and Prometheus"),
            Loc.Mark("Erupts now and then: each cycle may start an eruption that builds up, lasts a while and dies down"),
        };

        /// <summary>
        /// The two spread choices for the vents: around the whole body or within an arc.
        /// </summary>
        private static readonly string[] PlumeSpreadNames = { Loc.Mark("WHOLE BODY"), Loc.Mark("AN ARC") };

        /// <summary>
        /// Matched by index to PlumeSpreadNames; the arc choice notes that its arc is drawn on the
        /// preview.
        /// </summary>
        private static readonly string[] PlumeSpreadTooltips =
        {
            Loc.Mark("Vents anywhere around the body"),
            Loc.Mark("Vents only within an arc of the ground, shown on the preview"),
        };

        /// <summary>The group the placement controls sit in.</summary>
        private static readonly string PlacementGroup = Loc.Mark("Placement");

        /// <summary>The ring surface's two ways of being painted.</summary>
        private static readonly string[] RingSourceLabels = { Loc.Mark("LAYERS"), Loc.Mark("STRIP IMAGE") };

        /// <summary>The star look sliders, grouped by tab.</summary>
        private static readonly StarSlider[] StarSurfaceSliders =
        {
            new("limbDarkening", Loc.Mark("Limb darkening"), 1d, l => l.LimbDarkening),
            new("granulation", Loc.Mark("Convection contrast"), 1d, l => l.Granulation),
            new("cellSize", Loc.Mark("Cell size (fine to giant)"), 1d, l => l.CellSize),
            new("spots", Loc.Mark("Starspots"), 1d, l => l.Spots),
            new("irregularity", Loc.Mark("Uneven edge"), 1d, l => l.Irregularity),
            new("gravityDarkening", Loc.Mark("Bright poles (fast spin)"), 1d, l => l.GravityDarkening),
            new("veil", Loc.Mark("Dust veil"), 1d, l => l.Veil),
        };

        /// <summary>
        /// The activity tab's sliders. Each entry gives a camelCase field key, a label, a number
        /// and a reader that takes the current value from the star look; speed uses 4 where the
        /// other three use 1.
        /// </summary>
        private static readonly StarSlider[] StarActivitySliders =
        {
            new("activity", Loc.Mark("Prominences and flares"), 1d, l => l.Activity),
            new("prominenceSize", Loc.Mark("Prominence size"), 1d, l => l.ProminenceSize),
            new("chromosphere", Loc.Mark("Glowing rim and spicules"), 1d, l => l.ChromosphereStrength),
            new("speed", Loc.Mark("Animation speed"), 4d, l => l.Speed),
        };

        /// <summary>
        /// The corona tab's sliders, built the same way; brightness and glow use 3 and reach uses
        /// 8, while streamers and envelope use 1.
        /// </summary>
        private static readonly StarSlider[] StarCoronaSliders =
        {
            new("coronaBrightness", Loc.Mark("Corona brightness"), 3d, l => l.CoronaBrightness),
            new("coronaReach", Loc.Mark("Corona reach (star radii)"), 8d, l => l.CoronaReach),
            new("streamers", Loc.Mark("Rays and streamers"), 1d, l => l.Streamers),
            new("glow", Loc.Mark("Glow"), 3d, l => l.Glow),
            new("envelope", Loc.Mark("Dusty envelope (giants)"), 1d, l => l.Envelope),
        };

        /// <summary>
        /// The pulsar tab's sliders, built the same way; beam spin uses 0.5 and the other four use
        /// 1.
        /// </summary>
        private static readonly StarSlider[] StarPulsarSliders =
        {
            new("beams", Loc.Mark("Sweeping beams"), 1d, l => l.Beams),
            new("beamSpin", Loc.Mark("Beam spin (turns per second)"), 0.5d, l => l.BeamSpin),
            new("beamWidth", Loc.Mark("Beam width"), 1d, l => l.BeamWidth),
            new("jets", Loc.Mark("Polar jets"), 1d, l => l.Jets),
            new("nebula", Loc.Mark("Wind nebula ring"), 1d, l => l.Nebula),
        };

        /// <summary>The terrain graph's window fractions, coarse to fine; the first is the whole
        /// body.</summary>
        private static readonly double[] TerrainGraphWindowFractions =
        {
            1.0,
            0.05,
            0.0025,
            0.000125,
        };

        /// <summary>Every landform with its label, note and the name of its detail control.</summary>
        private static readonly LandformInfo[] Landforms =
        {
            new(TerrainLayerShape.Hills, Loc.Mark("ROLLING HILLS"),
                Loc.Mark("Smooth rises and valleys. The base of most worlds."), Loc.Mark("Detail"), 12, 0.0003),
            new(TerrainLayerShape.Mountains, Loc.Mark("MOUNTAIN RANGES"),
                Loc.Mark("Sharp crests and ridgelines. A negative height carves canyons."), Loc.Mark("Ridge detail"), 60, 0.0005),
            new(TerrainLayerShape.Rough, Loc.Mark("ROUGH GROUND"),
                Loc.Mark("Small bumps layered at many sizes."), Loc.Mark("Roughness"), 5000, 0.000005),
            new(TerrainLayerShape.Craters, Loc.Mark("CRATERS"),
                Loc.Mark("Bowls with raised rims, scattered at random."), Loc.Mark("Crater coverage"), 200, 0.0002),
            new(TerrainLayerShape.Volcanoes, Loc.Mark("VOLCANOES"),
                Loc.Mark("Lone cones with a crater at the summit."), Loc.Mark("Volcano count"), 12, 0.002),
            new(TerrainLayerShape.Mesas, Loc.Mark("MESAS"),
                Loc.Mark("Flat tops and steep cliffs in stepped terraces."), Loc.Mark("Terrace steps"), 80, 0.0004),
            new(TerrainLayerShape.Dunes, Loc.Mark("DUNES"),
                Loc.Mark("Wind-built ripples with a gentle side and a steep side."), Loc.Mark("Steepness"), 3000, 0.00003),
            new(TerrainLayerShape.Waves, Loc.Mark("WAVES"),
                Loc.Mark("Perfectly regular swells for stylized worlds."), null, 24, 0.0002),
        };

        /// <summary>Every named-feature kind with its label, note and icon.</summary>
        private static readonly FeatureInfo[] FeatureKinds =
        {
            new(TerrainFeatureShape.Crater, Loc.Mark("CRATER"), Loc.Mark("A bowl with a raised rim."), LucideIcons.CircleDot, 0.15),
            new(TerrainFeatureShape.Volcano, Loc.Mark("VOLCANO"), Loc.Mark("A cone with a crater at the summit."), LucideIcons.Flame, 0.12),
            new(TerrainFeatureShape.Mountain, Loc.Mark("MOUNTAIN"), Loc.Mark("A single pointed peak."), LucideIcons.Mountain, 0.18),
            new(TerrainFeatureShape.Hill, Loc.Mark("HILL"), Loc.Mark("A smooth rounded rise. Negative height makes a basin."), LucideIcons.Circle, 0.06),
            new(TerrainFeatureShape.Mesa, Loc.Mark("MESA"), Loc.Mark("A flat plateau with steep cliffs."), LucideIcons.Square, 0.08),
            new(TerrainFeatureShape.Basin, Loc.Mark("BASIN"), Loc.Mark("A flat floor inside a raised rim, like a lunar mare."), LucideIcons.CircleDashed, 0.01),
        };

        /// <summary>The house blue, or a picked colour.</summary>
        private static readonly string[] WaterColorModes = { Loc.Mark("BLUE"), Loc.Mark("PICKED COLOR") };

        /// <summary>The colours of the mask preview: a hot pink overlay on a dark backdrop.</summary>
        private static readonly Color MaskOverlayColor = Color.FromHtml("#FF2BD6");

        /// <summary>
        /// The dark backdrop the pink mask overlay is drawn against in the mask preview.
        /// </summary>
        private static readonly Color MaskBackdropColor = Color.FromHtml("#2A2F38");

        /// <summary>
        /// Computed once, when the class's static fields are set up, by BuildPreviewWarpLevels; the
        /// table is then shared by every instance.
        /// </summary>
        private static readonly double[] PreviewWarpLevels = BuildPreviewWarpLevels();

        /// <summary>
        /// Twelve tabs in display order. The positions matter: BarycenterHiddenTabs refers to tabs
        /// by index into this array (1 is SURFACE, 10 is RESOURCES), so inserting or moving a name
        /// here shifts which tabs a barycenter hides.
        /// </summary>
        private static readonly string[] TabNames =
        {
            Loc.Mark("OVERVIEW"), Loc.Mark("SURFACE"), Loc.Mark("ATMOSPHERE"), Loc.Mark("ORBIT"), Loc.Mark("SYSTEM"),
            Loc.Mark("STRUCTURES"), Loc.Mark("LANDMARKS"), Loc.Mark("ASTEROIDS"), Loc.Mark("LOOK"), Loc.Mark("PLUMES"), Loc.Mark("RESOURCES"), Loc.Mark("VALIDATION"),
        };

        // Alias of TabNames.
        private static readonly string[] TabLabels = TabNames;

        /// <summary>Weather morphology modes: the saved value and its label.</summary>
        private static readonly (string Value, string Label)[] CloudMorphologies =
        {
            ("convective", Loc.Mark("Convective / cumulus")),
            ("sheet", Loc.Mark("Sheet / stratus")),
            ("wispy", Loc.Mark("Wispy / cirrus")),
            ("cellular", Loc.Mark("Cellular / broken")),
            ("storm", Loc.Mark("Storm towers")),
            ("banded", Loc.Mark("Gas-giant bands")),
            ("mixed", Loc.Mark("Mixed weather")),
        };

        /// <summary>Body fields that may deliberately become null.</summary>
        private static readonly HashSet<string> NullableBodyFieldPaths = new(StringComparer.Ordinal)
        {
            "radiation.surfaceTemperatureK",
            "radiation.outgoingInfraredWPerM2",
            "parentId",
            "kind",
            "terrain.samplesFile",
            "water.shoreColor",
            "appearance.skyColor",
            "appearance.interiorColor",
            "appearance.limbShading.color",
            "appearance.groundColor",
            "appearance.rocks.tint",
            "appearance.picture.surfaceTexture",
            "appearance.generatedArt.cellSize",
            "appearance.cloudCover.fadeStartPixels",
            "appearance.cloudCover.fadeEndPixels",
            "water.depthAtWhiteMetres",
            "appearance.atmosphereGradient.heightMetres",
        };

        // The tool buttons' plate states.
        private static readonly string[] ToolPlateStates =
        {
            "normal",
            "hover",
            "pressed",
            "hover_pressed",
            "disabled",
        };

        // The four preview extents, coarsest first: (tab label, mode, zoom multiplier).
        private static readonly (string Label, PreviewMode Mode, double ZoomMultiplier)[] PreviewModeTabs =
        {
            (Loc.Mark("GROUND"), PreviewMode.Surface, 18d),
            (Loc.Mark("WEATHER"), PreviewMode.Weather, .04d),
            (Loc.Mark("ORBIT"), PreviewMode.LowOrbit, .002d),
            (Loc.Mark("SYSTEM"), PreviewMode.System, .000020d),
        };

        /// <summary>
        /// The surface texture styles: the saved value first and its display label second, in the
        /// same form as CloudMorphologies.
        /// </summary>
        private static readonly (string Value, string Label)[] SurfaceTextureStyles =
        {
            ("regolith_cratered", Loc.Mark("Cratered regolith")),
            ("ice_cratered", Loc.Mark("Cratered ice")),
            ("dusty_plains", Loc.Mark("Dusty plains")),
            ("rubble", Loc.Mark("Rubble")),
            ("ice_fractured", Loc.Mark("Fractured ice")),
            ("frost_pits", Loc.Mark("Frost pits")),
            ("desert", Loc.Mark("Desert")),
            ("volcanic", Loc.Mark("Volcanic")),
            ("basalt_plates", Loc.Mark("Basalt plates")),
            ("soil", Loc.Mark("Soil")),
        };

        /// <summary>
        /// Starts with two spaces and a middle dot so it can be appended directly after other text
        /// as a separated status note.
        /// </summary>
        private static readonly string PreviewBusySuffix = Loc.Mark("  ·  UPDATING…");

        /// <summary>The preview stages named in RF_PREVIEW_SKIP, or empty.</summary>
        private static readonly string PreviewSkip = OS.GetEnvironment("RF_PREVIEW_SKIP") ?? "";

        /// <summary>Terrain fields that belong to the analytic noise recipe only.</summary>
        private static readonly string[] NoiseOnlyTerrainPaths =
        {
            "terrain.amplitudeFraction",
            "terrain.baseFrequency",
            "terrain.octaves",
            "terrain.persistence",
            "terrain.lacunarity",
            "terrain.ridgeFactor",
            "terrain.sharpness",
            "terrain.warpStrength",
        };

        /// <summary>Terrain fields that belong to a sampled heightmap only.</summary>
        private static readonly string[] SampledOnlyTerrainPaths =
        {
            "terrain.samplesFile",
            "terrain.detailAmplitude",
            "terrain.detailOctaves",
            "terrain.detailPersistence",
        };

        // Tabs hidden for a barycenter.
        private static readonly int[] BarycenterHiddenTabs =
        {
            1, // SURFACE
            2, // ATMOSPHERE
            5, // STRUCTURES
            6, // LANDMARKS
            8, // LOOK
            9, // PLUMES
            10, // RESOURCES
        };

        /// <summary>
        /// The three map importance labels, from the most to the least important.
        /// </summary>
        private static readonly string[] MapImportanceLabels =
        {
            Loc.Mark("MAJOR"),
            Loc.Mark("NOTABLE"),
            Loc.Mark("MINOR"),
        };
    }
}
