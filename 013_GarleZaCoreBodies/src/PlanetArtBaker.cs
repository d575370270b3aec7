using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;

namespace GarleZa.Core.Bodies;

/// <summary>Bakes the shared world look into equirectangular image data.</summary>
public static partial class PlanetArtBaker
{
    /// <summary>Number of distinct exposed-rock colours an asteroid draws from.</summary>
    private const int AsteroidClassCount = 5;

    /// <summary>Maximum overlapping impact basins on an asteroid.</summary>
    private const int AsteroidMaximumBasins = 2;

    /// <summary>How strongly an asteroid's view grazes toward its limb.</summary>
    private const float AsteroidLimbDarkening = 0.3f;

    /// <summary>Darkest shade an asteroid's tinting curve can settle into.</summary>
    private const float AsteroidShadeMinimum = -0.72f;

    /// <summary>Brightest shade an asteroid's tinting curve can settle into.</summary>
    private const float AsteroidShadeMaximum = 0.5f;

    /// <summary>Frequency of an asteroid's finest regolith grain.</summary>
    private const float AsteroidGrainFrequency = 9f;

    /// <summary>Step the asteroid grain frequency is balanced at (a 256-texel world).</summary>
    private const float AsteroidGrainReferenceStep = 0.006f;

    /// <summary>Warp stream steering an asteroid's relief.</summary>
    private const int BadlandsHeightStream = 3;

    /// <summary>Warp stream taken down the exposed-rock tint.</summary>
    private const int BadlandsFlowStream = 5;

    /// <summary>Warp stream detailing the lit side with its own strata.</summary>
    private const int BadlandsDetailStream = 9;

    /// <summary>Distinct rock colours an asteroid may be drawn from.</summary>
    private const int BadlandsKindCount = 5;

    /// <summary>Features accumulated on an end before turning it back into a heightfield.</summary>
    private const int BadlandsFeatureCount = 7;

    /// <summary>Warp salt separating the rock colour choice from the kind choice.</summary>
    private const int BadlandsRockSalt = 4;

    /// <summary>Relief that one scarp contributes per unit of normalised step.</summary>
    private const float BadlandsReliefGain = 0.06f;

    /// <summary>Relief contributed by hill music with the crater relief unit.</summary>
    private const float BadlandsHillGain = 0.013f;

    /// <summary>Cap on accumulated circle relief; overlapping scarps merge rather than sum.</summary>
    private const float BadlandsReliefLimit = 0.34f;

    /// <summary>Share of the surface that faces the star and reads lit.</summary>
    private const float BadlandsLitShare = 0.65f;

    /// <summary>How much light strong relief recovers on an occluded back scarp.</summary>
    private const float BadlandsCrestWeight = 0.65f;

    /// <summary>Exposure ceiling multiplier, so an occluded scarp cannot over-brighten.</summary>
    private const float BadlandsCliffLimit = 24f;

    /// <summary>Limb brightening a strong cliff keeps.</summary>
    private const float BadlandsLimb = 0.2f;

    /// <summary>Floor on the flow term as a fraction of the step's width.</summary>
    private const float BadlandsFlowLowland = 0.55f;

    /// <summary>Frequency of the continuous hill music across the whole surface.</summary>
    private const float BadlandsHillFrequency = 5.5f;

    /// <summary>Chroma expansion so the exposed rock reads against the night sea.</summary>
    private const float BadlandsChroma = 1.18f;

    /// <summary>Slope of the tone curve's mid section, before the clamp.</summary>
    private const float BadlandsToneStretch = 0.45f;

    /// <summary>The tone curve's stationary point.</summary>
    private const float BadlandsToneMid = 0.4f;

    /// <summary>Avenue crossings per body radius.</summary>
    private const float CityDistrictsPerRadius = 4.2f;

    /// <summary>Share of one district plus avenue given to the boulevard pair as a whole.</summary>
    private const float CityAvenueSpacing = 0.1f;

    /// <summary>Levels the generalisation runs over.</summary>
    private const int CityLevels = 8;

    /// <summary>The parent district's share that the avenues separate on their own.</summary>
    private const float CityGutterShare = 0.1f;

    /// <summary>Angular width of a boulevard, in turns.</summary>
    private const float CityBoulevardWidth = 0.0034f;

    /// <summary>Smallest a district may fall to as a multiple of the pixel: the aliasing cull.</summary>
    private const float CityMinimumCellPx = 3.2f;


    /// <summary>Texture layouts the planet baker can produce.</summary>
    private const int LayoutBanded = 0;
    private const int LayoutStreaked = 1;
    private const int LayoutCellular = 2;
    private const int LayoutTurbulent = 3;
    private const int LayoutVortex = 4;
    private const int LayoutHazy = 5;

    /// <summary>How a vortex is carried across the disc.</summary>
    private const int VortexOval = 0;
    private const int VortexSpiral = 1;
    private const int VortexStreak = 2;

    /// <summary>How a storm's boundary relates to its band, and what it entrains.</summary>
    private const int HoodSolid = 0;             // own colour, own boundary
    private const int HoodCollar = 1;            // own colour, band boundary: annulus
    private const int HoodSwirled = 2;           // the band colour, rolled inward: no boundary at all

    /// <summary>
    /// Lacunarity of the cumulus field's octave stack: the factor by which each band's
    /// frequency is multiplied.
    /// </summary>
    private const float CloudyLacunarity = 2.03f;

    /// <summary>The same stack's rotation between octaves.</summary>
    private const float CloudyOctaveCos = 0.6764f;
    /// <summary>
    /// Cos and sin here square-sum to 1, so the octave rotation does not scale the field.
    /// </summary>
    private const float CloudyOctaveSin = 0.7366f;

    private const float TitanStretch = 1.15f;

    /// <summary>Share of the deck amplitude traded to the pole.</summary>
    private const float TitanHemisphereContrast = 0.25f;

    private const float TitanHemisphereBlend = 0.4f;
    private const float TitanCloudsMaximum = 0.3f;
    private const float TitanLimbVeil = 0.72f;
    private const float TitanLimbVeilLift = 0.22f;
    private const float TitanHoodShare = 0.55f;

    private const float CalmDeckBands = 0.2f;

    private const float CloudyFibreStretch = 1.8f;
    private const float CloudyMeanderAmplitude = 0.04f;

    private const float CloudyBillowPixel = 0.0022f;
    private const int CometMaximumJets = 6;
    private const int CometClassCount = 5;

    /// <summary>How strongly this body's view grazes toward its limb.</summary>
    private const float CometLimbDarkening = 0.3f;

    /// <summary>Darkest shade this body's tinting curve can settle into.</summary>
    private const float CometShadeMinimum = -0.5f;

    /// <summary>Brightest shade this body's tinting curve can settle into.</summary>
    private const float CometShadeMaximum = 0.55f;

    /// <summary>Mean of the lit side's lighting over a disc seen plainly, baked as a constant.</summary>
    private const float SmallBodyMeanLight = 0.85f;

    /// <summary>Texels resampled to estimate a height map's quantiles.</summary>
    private const int TerraQuantileSamples = 1024;

    /// <summary>Octave cap of the quantile resample's fixed-geometry field.</summary>
    private const int TerraQuantileOctaves = 5;

    /// <summary>Scattering bound: past this the deposition field fades over one wrap.</summary>
    private const int TerraMaxBlobs = 24;

    /// <summary>π(3−√5): consecutive scatter seeds never cluster or waste slots.</summary>
    private const float TerraGoldenAngle = 2.3999631f;

    /// <summary>Continuous relief the drowned planet's sea sits above.</summary>
    private const float DrownedOceanLevel = 1f;

    /// <summary>Noise magnitude on the resample's and the sea field's shared geometry.</summary>
    internal const float TerraNoiseBound = 2f;

    /// <summary>One subdomain offset per extra octave.</summary>
    private const int TerraWarpedOctaves = 3;

    /// <summary>Finest detail the altitude tint keeps.</summary>
    private const int AirlessMaxLevels = 9;

    /// <summary>Distance from the centre locating a feature's brim, as a multiple of its radius.</summary>
    private const float AirlessReach = 1.55f;

    /// <summary>A feature fades toward its limit over this many pixel steps, low edge.</summary>
    private const float AirlessFadeLowPixels = 0.9f;

    /// <summary>High edge of that ramp, in pixel steps.</summary>
    private const float AirlessFadeHighPixels = 2.6f;

    /// <summary>The brim swell's width, as a share of the crater's radius.</summary>
    private const float AirlessRimWidth = 0.13f;

    /// <summary>Relief the eye sees: magnitude-bound continuous height gets this share at most.</summary>
    private const float AirlessReliefGain = 1f;

    /// <summary>The floor swell is a pit, not a bond.</summary>
    private const float BasinReliefGain = 0.6f;

    /// <summary>Scarps written per body at most, chosen by size.</summary>
    private const int AirlessMaxScarps = 8;

    /// <summary>Impact basins per body at most.</summary>
    private const int AirlessMaxBasins = 4;

    /// <summary>Ejecta rays per body at most.</summary>
    private const int AirlessMaxRays = 6;

    /// <summary>Highlands luma above which the dark lift does not apply.</summary>
    private const float DarkLiftLuma = 0.22f;

    /// <summary>Most the dark lift adds to a dark texel.</summary>
    private const float DarkLiftAmount = 0.1f;
    // Requests outside this range are clamped up front and recorded on the spec.
    public const int MinimumSize = 16;
    public const int MaximumSize = 4096;

    /// <summary>Fraction of the disc the limb cutout spares.</summary>
    public const double DisplayCutout = 0.96d;

    /// <summary>Per-axis supersample limit for recipes that resolve fine detail.</summary>
    private const int SupersampleMaximumSize = 96;

    /// <summary>The last sphere width allowed its spatial subsamples.</summary>
    private const int SphereSupersampleMaximumWidth = 192;

    /// <summary>The shared light direction, identical to the shader's default.</summary>
    private const float LightX = -0.6f;
    private const float LightY = 0.8f;

    /// <summary>Bin count for the per-latitude row average used by "banded" texture.</summary>
    private const int BandRows = 16;

    /// <summary>Bins of the limb averages.</summary>
    private const int RimColourBins = 8192;

    /// <summary>Darkening applied to the wrapped image off the silhouette, to match the textured halo.</summary>
    private const float OutsideRimDarkening = 1f;
    private const float OutsideRimFadeEnd = 1.010f;
    private const float RimClamp = 0.9995f;
    private const double DegreesToRadians = 0.017453292519943295;

    /// <summary>Resolution-gated clouds: base frequency, octave cap, and the texel
    /// feature-floor/fade/ceiling that gate it.</summary>
    const float MicroBaseFrequency = 100f;
    const int MicroMaximumOctaves = 7;
    const float MicroFloorPixels = 2.4f;
    const float MicroFadePixels = 3f;
    const float MicroCeilingPixels = 90f;

    const float MicroHurst = 0.3f;

    /// <summary>Dry and moist polar caps share layout; wettest climates reach further.</summary>
    const float FrostReachSwing = 1.1f;
    const float FrostFloorSwing = 0.06f;

    /// <summary>Cap edge: extra pixel-scale softening over the base field's adaptive roughness.</summary>
    const float FrostSoftness = 0.1f;

    const float EyeMinimumReach = 0.3f;
    const float EyeReachSpan = 0.9f;
    const int IceLineaMaximum = 11;

    const float GrainCoarseFrequency = 28f;
    const float GrainFineFrequency = 70f;

    const float SwirlCutoff = 0.00745f;

    const float SwirlNormal = 1.0075f;

    const int MaxGiantBands = 44;

    /// <summary>Band-width schedule's low floor.</summary>
    const float GiantMinimumBandScale = 0.4f;

    const float SoftnessDistance = 0.42f;

    /// <summary>Bands read as cool or achromatic only when their hue says so.</summary>
    const float HotChromaFloor = 0.45f;
    const float HotLumaCeiling = 0.55f;

    // Resolution relativity caps: effective frequency = min(designed, pixels / step),
    // depth = min(designed, max / step).
    const float CurlMaximumPixel = 1 / 90f;
    const float WispMaximumPixel = 0.01f;
    const float GrainMaximumPixel = 0.005f;

    /// <summary>Patch edges undulate their own border instead of a flat ellipse.</summary>
    const float EdgeUndulation = 0.6f;

    const float GiantMinimumToneRange = 0.9f;

    const float GiantValueGain = 2.6f;

    const float DwarfStreakTame = 0.2f;

    /// <summary>Pole convergence merges decks.</summary>
    const float PolarMergeStart = 0.93f;

    /// <summary>Polar calm band below this absolute latitude lets vortices form next to the cap.</summary>
    const float PolarCalmStart = 0.78f;
    const float PolarCalmEnd = 0.96f;
    const float PolarCalmStrength = 0.6f;

    const float VortexReach = 0.9f;

    /// <summary>Vortex fade across the pole convergence.</summary>
    const float PoleFadeStart = 0.72f;
    const float PoleFadeEnd = 0.94f;

    /// <summary>Each deck's minimum shares of a miniature's whole disc.</summary>
    const float DwarfMinimumSoft = 0.7f;
    const float DwarfStormShare = 0.5f;

    const float CloudCellMaximumPixel = 1 / 120f;

    /// <summary>Deck shading refinement: distinct low and mid caps.</summary>
    const float GasFilamentMaximumPixel = 1 / 320f;
    const float GasDeepMaximumPixel = 1 / 260f;
    const float GasMidMaximumPixel = 1 / 70f;
    const float DwarfCrackMaximumPixel = 1 / 120f;

    const float VortexCorner = 0.22f;

    /// <summary>Share of a shear line's strain its storm core asks for.</summary>
    const float MinimumJetVortex = 0.12f;

    const float PolarStormReach = 0.66f;

    /// <summary>Spin-aligned cyclonic cores collared just inside a polar hood's rim.</summary>
    const float CycloneRingColat = 0.13f;
    const float CycloneRadius = 0.045f;
    const float CycloneTwistFade = 1.3f;

    const float CycloneTwistEnd = 2.4f;

    /// <summary>pi/2.</summary>
    const float HalfPi = 1.5707964f;

    /// <summary>How near the equatorial plane still counts as equatorial for the Hazy layout.</summary>
    const float HazyEquatorBlendRadians = 0.15f;

    const float HazyMaximumChroma = 0.24f;

    const float HazyTitanPull = 0.4f;

    const float HazyDeepMaximumPixel = 1 / 120f;
    const float FinestGranuleFrequency = 90f;

    /// <summary>Giant-cell frequency for the cellular and turbulent layouts.</summary>
    const float GiantCellFrequency = 1.4f;

    /// <summary>Depth of the grooves' trough shading.</summary>
    const float GrooveTroughShade = 0.2f;

    /// <summary>Pixel coverage where the grooves start deepening: below it the treatment is absent.</summary>
    const float GrooveMinimumWavePixels = 8f;

    /// <summary>Wave length, again in pixels, at which the cracks are at their fullest.</summary>
    const float GrooveFullWavePixels = 17f;

    /// <summary>Layout harmonics per cap.</summary>
    const int IceHarmonics = 4;

    const float IceLayoutShare = 0.75f;

    const float IceLayoutToneSpan = 0.65f;

    /// <summary>Band field floor: the glacier stays bright enough that its cracks still read.</summary>
    const float IceBandFloor = 0.45f;

    /// <summary>Band field gain over that floor.</summary>
    const float IceBandGain = 0.3f;

    const float IceBandPeakShare = 0.5f;

    const float IceSharpnessCeiling = 0.36f;

    const int IceWindows = 4;
    const float IceCellMaximumPixel = 1 / 120f;
    const float IceGrainMaximumPixel = 1 / 200f;
    const float IceMicroMaximumPixel = 0.007142857f;
    const float IceMidMaximumPixel = 0.014285714f;
    const float IceDeepMaximumPixel = 0.002f;
    const int MaximumVents = 40;
    const float VentMinRadius = 0.012f;
    const float VentMaxRadius = 0.058f;

    const float GiantMinimumRadius = 0.07f;
    const float GiantMaximumRadius = 0.13f;
    public const double LiquidMapDistancePixels = 128d;
    const double CoastRefinePixels = 1.5d;
    const double ExactShorePixels = 8d;
    const int OffshoreSmoothingPixels = 10;
    public const int LiquidMapVersion = 1;
    const double LiquidMetresPerPixel = 24000d;
    const int LiquidSizeStep = 64;
    const int LiquidSizeMinimum = 384;
    const int LiquidSizeMaximum = 640;
    const int LiquidBlock = 4;
    const float LiquidUniformMargin = 2f;

    // Desert worlds: exposed rock with a small, seeded vocabulary of drawn forms.
    const int DesertAlbedoStream = 2;

    const int DesertKindCount = 6;

    /// <summary>Warp salt for desert relief and tone.</summary>
    const int DesertRockSalt = 5;

    const float DesertLimb = 0.3f;

    const float DesertHillGain = 0.02f;

    const float DesertHillFrequency = 5f;
    const float DesertReliefLimit = 0.3f;

    const float DesertLitShare = 0.7f;

    const int DesertMaxVolcanoes = 4;

    /// <summary>Transport-ripple bands.</summary>
    const float DesertRippleBaseFrequency = 70f;

    const int DesertRippleOctaves = 4;

    // Lava worlds: a molten hemisphere facing the star and a solidified one dark
    // against space.
    const int LavaSeaStream = 5;
    const int LavaCrustStream = 2;
    const float LavaLimb = 0.28f;

    const float LavaTerminatorX = -0.6f;
    const float LavaTerminatorY = 0.8f;
    const float LavaTerminatorZ = 0.5f;

    const uint SunSurfaceArgb = 0xFFFFF1DCu;
    const double SunTemperatureK = 5772.0;
    /// <summary>Marker url scheme for world-generated planet art.</summary>
    public const string GeneratedTextureRef = "generated:";

    /// <summary>Planet uses no star-style image height ceiling.</summary>
    public const double GeneratedMaxFlightRadiusPixels = 0.0;

    /// <summary>Smallest meaningful baked disc.</summary>
    public const int PreviewSize = 64;

    /// <summary>Small on-screen bodies and tutorial scenes.</summary>
    public const int DefaultSize = 256;

    /// <summary>Planets in normal app framing.</summary>
    public const int LargeSize = 512;

    public const int StarSize = 1024;

    public const int HugeSize = 2048;

    // Pixel radii where the sphere's phase is fully constant and the
    // finer treatments may come home.
    const double PreviewMaxRadiusPixels = 24d;
    const double DefaultMaxRadiusPixels = 180d;
    const double LargeMaxRadiusPixels = 360d;
    const double HugeMinRadiusPixels = 460d;
    const double FullScreenMinRadiusPixels = 900d;

    const float RepresentativeShellShare = 0.6f;

    const int QuantileSamples = 384;

    /// <summary>Pole convergence for calm-pole gas giants.</summary>
    const float CapEdgeReachSwing = 0.32f;
    const float CapEdgeSwing = 0.09f;
    const float CapEdgeSoftness = 0.035f;
    const float CraterReach = 1.7f;
    const float CraterMaxRadius = 0.29f;
    const float CraterMinRadius = 0.07f;
    const float CraterLevelStep = 1.6f;

    const float CraterSparseBelow = 0.45f;
    const float CraterDenseAbove = 0.8f;

    const float RoundedCrest = 0.03f;
    const float SmallLevelStep = 1.6f;
    const float SmallCraterReach = 1.7f;

    const float SmallCraterMaxRadius = 0.29f;

    const float BoulderMaxRadius = 0.2f;
    const float BoulderReach = 2.2f;

    /// <summary>Below this many texels no feature is used and the result stays a flat disc.</summary>
    const float SmallFeatureMinPixels = 2.4f;
    const float GravelBaseFrequency = 70f;
    const int GravelBands = 3;
    public const int MinimumEquirectWidth = 32;
    public const int MaximumEquirectWidth = 4096;
    const ulong EquirectKeySalt = 0x4551_5549_5245_4354UL; // 'EQUIRECT'
    const ulong OrientedKeySalt = 0x4F52_4945_4E54_4544UL; // 'ORIENTED'

    /// <summary>Shader's disc radius.</summary>
    const float SphereShellHalf = 0.50f;

    const float TerraGlintX = -0.2476f;
    const float TerraGlintY = 0.33f;
    const float TerraGlintZ = 0.9136f;
    const float TerraGlintSharpness = 140f;

    const float TerraEvenRimSide = 0.6f;

    const float TerraMinimumLandLuma = 0.3f;
    const float TerraRimWidth = 0.02f;

    const float TerraSeaDetailPixel = 0.006f;
    const float TerraDeepSeaPixel = 0.0016f;

    const float TerraZoomLandPixel = 0.004f;
    const float TerraRippleFade = 0.012f;
    const float TerraFoamWidth = 0.006f;
    const float TerraShelfLift = 0.05f;
    const float TerraShelfSoftness = 0.008f;
    const float TerraShadowOffset = 0.03f;
    const float TerraBasinDepth = 0.03f;
    const float TerraFloorTone = 0.05f;

    const float TerraRidgeShare = 0.18f;

    const float TerraSeaToneFine = 0.02f;
    const float TerraSeaToneBroad = 0.03f;
    const float TerraGrainPixel = 0.02f;

    const float TerraContourJitter = 0.5f;

    const double LiquidCoastSlackTexels = 0.35;

    const float TurnXX = +0.6925f, TurnXY = -0.4757f, TurnXZ = +0.5429f;
    const float TurnYX = +0.6128f, TurnYY = +0.7771f, TurnYZ = -0.1424f;
    const float TurnZX = -0.3832f, TurnZY = +0.4113f, TurnZZ = +0.826f;

    const float TerraCrestRounding = 0.12f;

    const float TitanGroundMinimum = 0.55f;

    const float TitanGroundMaximum = 0.9f;

    const float TitanCoastDetail = 0.08f;

    const float TitanCoastFray = 0.05f;
    const float TitanSeaMottle = 0.14f;

    const float TitanSeaLevel = 0.15f;

    const float TitanSeaEdge = 0.09f;

    const float TitanSeaDepth = 0.35f;

    const float TitanShallowLift = 0.16f;

    const float TitanDeepShade = 0.82f;

    const float TitanSeaBase = 0.55f;

    const float TitanSeaPerPatch = 1.0f;
    const float TitanSeaMaximum = 0.85f;

    const float TitanReliefSlope = 0.12f;

    const int TitanSeasBelt = 0;
    const int TitanSeasPolar = 1;
    const float TitanSeaBelt = 0.24f;
    const float TitanSeaPolar = 0.4f;

    const float TitanSeaPolarElsewhere = 0.1f;
    const float TitanSeaScattered = 0.1f;

    const int TitanTerrainSeas = 0;
    const int TitanTerrainBasins = 1;
    const int TitanTerrainRanges = 2;

    const int TitanTerrainBands = 10;
    const int TitanTerrains = 3;

    const int TitanBasinsMinimum = 2;
    const int TitanBasinsMaximum = 6;

    const float TitanBasinDisc = 0.72f;

    const float TitanBasinsSeaBias = -0.14f;

    const float TitanBasinReach = 1.8f;

    const float TitanBasinRimWidth = 0.14f;

    const float TitanBasinInnerRing = 0.5f;
    const float TitanBasinInnerWidth = 0.10f;

    const float TitanBasinWobble = 0.22f;
    const float TitanBasinLumps = 0.1f;

    const float TitanBasinRelief = 0.40f;
    const float TitanBasinGreat = 0.20f;

    const float TitanRangesSeaBias = -0.24f;
    const float TitanRangeAlong = 0.55f;
    const float TitanRangeAcross = 2.4f;

    const float TitanRangeRelief = 0.42f;

    const float TitanRangeSlope = 0.30f;
    const int SeaShareContextSize = 128;
    const int SeaShareGrid = 36;
    const int SeaShareGroundOctaves = 4;
    const int SeaShareDetailOctaves = 2;

    const float SeaShareShownDepth = 0.33f;

    const int TerraMaxCyclones = 5;

    const float TerraCycloneReach2 = 9.0f;

    /// <summary>Draws an asteroid's class, variant and every feature field it bakes with.</summary>
    private static void PrepareAsteroid(Context c)
    {
        AsteroidData b = new AsteroidData();
        uint state = c.SeedFor(31);
        float Draw()
        {
            // Every call advances one shared stream seeded from slot 31, so values depend on draw
            // order. Inserting, removing or reordering a Draw shifts every later value for the
            // same seed. Several draws below run only when an earlier roll passes (variant 3,
            // ponds, ridges, lobes, basins, rays), so the rest of the sequence also depends on
            // those outcomes.
            state = Next(state);
            return Unit(state);
        }

        // The class comes from the body seed, not the draw stream, so it stays fixed whatever the
        // draws below do.
        int kind = SmallClassOf(c.Seed, AsteroidClassCount);
        b.Class = kind;

        float boulderShare, craterShare, craterAge, craterFreshness, pondChance;
        float basinChance, basinMinRadius, basinMaxRadius, peakChance;
        float reliefGain, facet, grainGain, patchContrast, glint, ridgeChance, lobeChance;
        float spotShare, facetStrength, freshPatch;
        // With five classes, cases 0–3 are explicit and default covers class 4 and any other
        // value.
        switch (kind)
        {
            case 0:
                // Each class takes exactly one draw here, so the stream stays in step across
                // classes before the variant draw.
                boulderShare = 0.6f + 0.3f * Draw();
                craterShare = 0.3f;
                craterAge = 0.9f;
                craterFreshness = 0.04f;
                pondChance = 0.3f;
                basinChance = 0f;
                basinMinRadius = 0.15f;
                basinMaxRadius = 0.2f;
                peakChance = 0f;
                reliefGain = 0.5f;
                facet = 0.2f;
                grainGain = 1.7f;
                patchContrast = 0.8f;
                glint = 0.1f;
                ridgeChance = 1f;
                lobeChance = 0.35f;
                spotShare = 0.25f;
                facetStrength = 0.15f;
                freshPatch = 0.6f;
                break;
            case 1:
                boulderShare = 0.55f + 0.3f * Draw();
                craterShare = 0.2f;
                craterAge = 0.8f;
                craterFreshness = 0.1f;
                pondChance = 1f;
                basinChance = 0.1f;
                basinMinRadius = 0.1f;
                basinMaxRadius = 0.15f;
                peakChance = 0f;
                reliefGain = 0.9f;
                facet = 0.7f;
                grainGain = 1.1f;
                patchContrast = 1f;
                glint = 0.2f;
                ridgeChance = 0.3f;
                lobeChance = 0.4f;
                spotShare = 0.9f;
                facetStrength = 0.7f;
                freshPatch = 0.3f;
                break;
            case 2:
                boulderShare = 0.35f + 0.25f * Draw();
                craterShare = 0.15f;
                craterAge = 0.8f;
                craterFreshness = 0.06f;
                pondChance = 0.1f;
                basinChance = 0.2f;
                basinMinRadius = 0.1f;
                basinMaxRadius = 0.15f;
                peakChance = 0.4f;
                reliefGain = 0.6f;
                facet = 0.5f;
                grainGain = 1f;
                patchContrast = 0.3f;
                glint = 1f;
                ridgeChance = 0.3f;
                lobeChance = 0.2f;
                spotShare = 0.1f;
                facetStrength = 1f;
                freshPatch = 0.2f;
                break;
            case 3:
                boulderShare = 0.4f + 0.25f * Draw();
                craterShare = 0.2f;
                craterAge = 0.7f;
                craterFreshness = 0.08f;
                pondChance = 0.2f;
                basinChance = 0.5f;
                basinMinRadius = 0.12f;
                basinMaxRadius = 0.17f;
                peakChance = 0.7f;
                reliefGain = 0.7f;
                facet = 0.5f;
                grainGain = 0.8f;
                patchContrast = 0.55f;
                glint = 0.15f;
                ridgeChance = 0f;
                lobeChance = 0f;
                spotShare = 0.3f;
                facetStrength = 0.5f;
                freshPatch = 0.3f;
                break;
            default:
                boulderShare = 0.3f + 0.3f * Draw();
                craterShare = 0.2f;
                craterAge = 0.9f;
                craterFreshness = 0.04f;
                pondChance = 0.7f;
                basinChance = 0f;
                basinMinRadius = 0.15f;
                basinMaxRadius = 0.2f;
                peakChance = 0f;
                reliefGain = 0.7f;
                facet = 0.2f;
                grainGain = 1.2f;
                patchContrast = 0.9f;
                glint = 0.1f;
                ridgeChance = 0.5f;
                lobeChance = 0.55f;
                spotShare = 0.5f;
                facetStrength = 0.3f;
                freshPatch = 0.5f;
                break;
        }

        b.FacetStrength = facetStrength;
        b.FacetFrequency = 2.6f + 2.4f * Draw();
        b.FreshPatch = freshPatch;

        // Variant 0, or any value outside 1–5, matches no case and keeps the class values as set.
        int variant = (int)(Draw() * 6f);
        // The same 0.7–2.2 scale feeds boulder frequency, relief frequency and patch frequency, so
        // these features grow and shrink together.
        float reliefScale = 0.7f + 1.5f * Draw();
        float seamStrength = 0.6f;
        switch (variant)
        {
            case 1:
                grainGain *= 0.5f;
                boulderShare *= 0.3f;
                reliefGain *= 0.8f;
                pondChance = 0.9f;
                break;
            case 2:
                ridgeChance = 1f;
                facet = MathF.Min(1f, facet + 0.15f);
                reliefGain *= 0.9f;
                break;
            case 3:
                // This extra draw exists only in variant 3, shifting every later value. Max raises
                // a lower boulder share to 0.8–1.0 but keeps a higher one.
                boulderShare = MathF.Max(boulderShare, 0.8f + 0.2f * Draw());
                grainGain *= 1.2f;
                break;
            case 4:
                seamStrength = 1.5f;
                facet = MathF.Min(1f, facet + 0.3f);
                break;
            case 5:
                grainGain *= 0.6f;
                boulderShare *= 0.5f;
                craterShare *= 0.6f;
                pondChance = 0.7f;
                break;
        }

        float craterFrequency = 2.4f + 1.8f * Draw();
        float craterSlope = Draw();
        float craterAbundance = 0.7f + 0.6f * Draw();
        b.Craters = new CraterSpec
        {
            Frequency = craterFrequency,
            Levels = Math.Max(SpectrumLevels(c, craterFrequency, 0.2f, 5), 1),
            Density = 0.5f,
            Slope = (0.4f + 0.6f * craterSlope) * 4f,
            MinRadius = 0.06f,
            MaxRadius = 0.2f,
            SizeBias = Draw(),
            Depth = 0.55f + 0.3f * Draw(),
            Pit = 0f,
            Freshness = craterFreshness,
            Old = craterAge,
            Irregular = 0.6f + 0.3f * Draw(),
            Rim = 0.5f,
            Stream = 1,
            SeedBase = 40
        };
        // Example: c.Craters 0.5, abundance 1.0, craterShare 0.2 gives (0.04 + 0.15) × 1.0 × 0.2 ×
        // 1.5 = 0.057. Variant 5 has already cut craterShare by 0.6.
        b.CraterDensity = (0.04f + 0.3f * c.Craters) * craterAbundance * craterShare * 1.5f;

        float spotFrequency = 11f + 8f * Draw();
        b.Spots = new CraterSpec
        {
            Frequency = spotFrequency,
            Levels = SpectrumLevels(c, spotFrequency, 0.2f, 2),
            Density = 0.5f,
            Slope = 2f,
            MinRadius = 0.1f,
            MaxRadius = 0.2f,
            SizeBias = 0.3f,
            Depth = 0.3f,
            Pit = 0.3f,
            Freshness = 0f,
            Old = 0.3f,
            Irregular = 0.5f,
            Rim = 0.2f,
            Stream = 7,
            SeedBase = 80
        };
        // Example: spotShare 0.9 and c.Craters 0.5 give 0.9 × 0.045 × 1.0 = 0.0405.
        b.SpotDensity = spotShare * 0.045f * (0.5f + c.Craters);

        b.FractureFrequency = 2.4f + 2f * Draw();
        b.StreakFrequency = 3f + 3f * Draw();
        // The relief-scale factor runs 0.91 to 1.36 across reliefScale 0.7–2.2.
        float boulderFrequency = (4f + 4f * Draw()) * (0.8f + 0.3f * reliefScale);
        b.BoulderCluster = 0.6f + 0.4f * Draw();

        float macroWeight;
        if (kind == 2)
        {
            macroWeight = 0.9f;
        }
        else if (kind == 0 || kind == 4)
        {
            macroWeight = 1f;
        }
        else
        {
            macroWeight = 0.8f;
        }
        b.MacroGain = macroWeight * (0.55f + 0.45f * Draw());
        b.MacroFrequency = 0.8f + 0.8f * Draw();

        b.Boulders = new BoulderSpec
        {
            Frequency = boulderFrequency,
            Levels = SpectrumLevels(c, boulderFrequency, 0.2f, 4),
            Density = 0.5f,
            Relief = 1f + 0.5f * Draw(),
            Angular = 1f,
            Stream = 5,
            SeedBase = 60
        };
        // Turbulence raises boulder density linearly. Turbulence 0.2 gives 1.7 × boulderShare.
        b.BoulderDensity = boulderShare * (1.1f + 3f * c.Turbulence);

        float bigBoulderFrequency = 2.2f + 1.2f * Draw();
        // Big boulders are a single level with fixed relief. Their stream and seed base differ
        // from the small boulders' 5 and 60.
        b.BigBoulders = new BoulderSpec
        {
            Frequency = bigBoulderFrequency,
            Levels = 1,
            Density = 0.5f,
            Relief = 1.7f,
            Angular = 1f,
            Stream = 9,
            SeedBase = 110
        };

        float bigBoulderWeight;
        if (kind == 4)
        {
            bigBoulderWeight = 0.2f;
        }
        else if (kind == 0)
        {
            bigBoulderWeight = 0.3f;
        }
        else
        {
            bigBoulderWeight = 0.08f;
        }
        // Example: kind 0 with a draw of 0.5 gives 0.3 × 1.0 = 0.3, and variant 3 raises that to
        // 0.54.
        b.BigBoulderDensity = bigBoulderWeight * (0.5f + Draw()) * (variant == 3 ? 1.8f : 1f);

        // A failed pond roll sets the level to 2, outside the 0.1–0.55 range a passing roll
        // produces. The second draw runs only on a pass. Kind 1 has pondChance 1, so for draws
        // below 1 it always gets ponds.
        b.PondLevel = Draw() < pondChance ? (kind == 1 ? 0.1f : 0.25f) + 0.3f * Draw() : 2f;
        b.PondFrequency = 1.6f + 1.4f * Draw();
        // A failed ridge roll leaves amplitude 0 and skips the amplitude draw. A pass gives
        // 0.3–0.44 for kind 0 and 0.12–0.26 otherwise.
        b.RidgeAmplitude = Draw() < ridgeChance ? (kind == 0 ? 0.3f : 0.12f) + 0.14f * Draw() : 0f;
        b.RidgeWidth = 0.1f + 0.1f * Draw();
        b.ReliefFrequency = (1.2f + 1.2f * Draw()) * reliefScale;
        // Example: reliefGain 0.7, turbulence 0.5 and a draw of 0.5 give 0.7 × (0.5 + 0.35 + 0.1)
        // = 0.665.
        b.ReliefGain = reliefGain * (0.5f + 0.7f * c.Turbulence + 0.2f * Draw());
        b.Facet = facet;

        float terrace;
        // Classes 1–3 always terrace at 0.3. Variants 2 and 4 only lift classes 0 and 4.
        if (kind == 1 || kind == 2 || kind == 3)
        {
            terrace = 0.3f;
        }
        else if (variant == 2 || variant == 4)
        {
            terrace = 0.35f;
        }
        else
        {
            terrace = kind == 0 ? 0.15f : 0.08f;
        }
        b.Terrace = terrace;

        b.GrainGain = grainGain;
        b.PatchFrequency = (1.8f + 2.4f * Draw()) * (0.7f + 0.5f * reliefScale);
        b.PatchSoftness = 0.25f + 0.35f * Draw();
        b.PatchContrast = patchContrast * 0.7f;
        b.Freshness = 0.25f + 0.55f * Draw();
        b.Glint = glint;
        b.MottleFrequency = 2.6f + 2.2f * Draw();
        // Red and blue each drift within ±0.08 while green stays 1, so the tint only shifts hue
        // and brightness slightly.
        b.Tint = new Rgb(1f + 0.08f * (Draw() * 2f - 1f), 1f, 1f + 0.08f * (Draw() * 2f - 1f));
        // The step follows the pixel but never drops below 0.008. A pixel of 0.004 gives 0.0052,
        // raised to 0.008.
        b.Step = MathF.Max(c.Pixel * 1.3f, 0.008f);
        b.GrainStep = c.Pixel * 1.1f;
        // Grain scale ramps from 0.45 at size 96 to 1.0 at size 352. Size 224 gives 0.45 + 0.55 ×
        // 0.5 = 0.725.
        b.GrainScale = 0.45f + 0.55f * Saturate((c.Size - 96f) / 256f);
        b.GrainOctaves = c.OctavesFor(AsteroidGrainFrequency, 8);

        // The lobe direction is drawn even when the lobe roll fails, so the later draws do not
        // depend on the lobe outcome.
        b.Lobe = Draw() < lobeChance ? 0.5f + 0.4f * Draw() : 0f;
        float lobeX = Draw() * 2f - 1f;
        float lobeY = Draw() * 2f - 1f;
        // Halving z before normalising tilts the lobe toward the XY plane. The 0.001 floor guards
        // a near-zero vector.
        float lobeZ = (Draw() * 2f - 1f) * 0.5f;
        float lobeScale = 1f / MathF.Max(MathF.Sqrt(lobeX * lobeX + lobeY * lobeY + lobeZ * lobeZ), 0.001f);
        b.LobeX = lobeX * lobeScale;
        b.LobeY = lobeY * lobeScale;
        b.LobeZ = lobeZ * lobeScale;

        // The array always holds the maximum of two slots. BasinCount marks how many are filled,
        // and unused slots keep default values.
        b.Basins = new Basin[AsteroidMaximumBasins];
        int basinCount = 0;
        if (Draw() < basinChance)
        {
            // Kind 3 never gets a second basin. For the others, a second basin needs a further
            // 0.25 roll.
            basinCount = kind != 3 && Draw() < 0.25f ? 2 : 1;
            for (int i = 0; i < basinCount; i++)
            {
                float angle = Draw() * 6.2831855f;
                // Centre distance is 0.05–0.75 for kind 3 and 0.1–0.8 otherwise.
                float distance = (kind == 3 ? 0.05f : 0.1f) + 0.7f * Draw();
                b.Basins[i] = new Basin
                {
                    X = MathF.Cos(angle) * distance,
                    Y = MathF.Sin(angle) * distance,
                    Radius = basinMinRadius + (basinMaxRadius - basinMinRadius) * Draw() * (i == 0 ? 1f : 0.7f),
                    Depth = 0.45f + 0.3f * Draw(),
                    Peak = Draw() < peakChance ? 1f : 0f
                };
            }
        }
        // Centres are filled only for used slots, after all basin draws.
        for (int i = 0; i < basinCount; i++)
        {
            PlaneCentre(c, b.Basins[i].X, b.Basins[i].Y, out b.Basins[i].CentreX, out b.Basins[i].CentreY, out b.Basins[i].CentreZ);
        }
        b.BasinCount = basinCount;

        int rayCount = Draw() < 0.3f ? 1 : 0;
        // Rays live on the context, not on the asteroid data, and this replaces any earlier array.
        // At most one ray crater exists, with a 0.3 chance for draws between 0 and 1.
        c.Rays = new RayCrater[rayCount];
        c.RayCount = rayCount;
        for (int i = 0; i < rayCount; i++)
        {
            float rayX = (Draw() * 2f - 1f) * 0.75f;
            float rayY = (Draw() * 2f - 1f) * 0.75f;
            // With x and y each within ±0.75, x²+y² can reach 1.125, so the 0.05 floor keeps z
            // positive. The vector is then not unit length, hence the normalisation below.
            // Example: x = y = 0.75 gives z = √0.05 ≈ 0.224 and length √1.175 ≈ 1.084.
            float rayZ = MathF.Sqrt(MathF.Max(0.05f, 1f - rayX * rayX - rayY * rayY));
            float inverseLength = 1f / MathF.Sqrt(rayX * rayX + rayY * rayY + rayZ * rayZ);
            rayX *= inverseLength;
            rayY *= inverseLength;
            rayZ *= inverseLength;
            UnfoldFront(c.Sphere, ref rayX, ref rayY, ref rayZ);

            // (z, 0, −x) is the Y axis crossed with the ray, so the tangent lies in the XZ plane
            // and is perpendicular to the ray. It shrinks toward zero as the ray nears ±Y, and the
            // 0.0001 floor only prevents a division by zero there.
            float tangentX = rayZ;
            float tangentZ = -rayX;
            float tangentScale = 1f / MathF.Max(MathF.Sqrt(tangentX * tangentX + tangentZ * tangentZ), 0.0001f);
            tangentX *= tangentScale;
            tangentZ *= tangentScale;

            // This is the ray crossed with the tangent, perpendicular to both. With a unit ray and
            // unit tangent, T1, T2 and the ray form an orthonormal frame.
            float bitangentX = rayY * tangentZ;
            float bitangentY = rayZ * tangentX - rayX * tangentZ;
            float bitangentZ = -rayY * tangentX;
            c.Rays[i] = new RayCrater
            {
                X = rayX,
                Y = rayY,
                Z = rayZ,
                Radius = 0.02f + 0.025f * Draw(),
                T1X = tangentX,
                T1Y = 0f,
                T1Z = tangentZ,
                T2X = bitangentX,
                T2Y = bitangentY,
                T2Z = bitangentZ,
                Phase = Draw() * 50f
            };
        }

        b.SeamStrength = seamStrength;
        // StreakFrequency is drawn above, but the amplitude is set to 0 here.
        b.StreakAmplitude = 0f;
        // Data is assigned last, after every asteroid field is set. Rays were already written to
        // the context above.
        c.Data = b;
    }

    /// <summary>Broad asteroid relief, optionally terraced and faceted.</summary>
    private static float AsteroidRelief(Context c, AsteroidData a, float x, float y, float z)
    {
        float frequency = a.ReliefFrequency;
        // Relief uses offset index 2 and grain uses 3, so the two fields sample different parts of
        // the noise.
        float px = x * frequency + c.Ox(2);
        float py = y * frequency + c.Oy(2);
        float pz = z * frequency + c.Oz(2);
        float relief = TFbm(px, py, pz, 3, 0.5f);

        if (a.Terrace > 0f)
        {
            float broad = TFbm(px * 0.5f, py * 0.5f, pz * 0.5f, 1, 0.5f);
            float steps = broad * 3f;
            float step = MathF.Floor(steps);
            // Splits broad into thirds and holds each third flat. A fraction below 0.25 stays on
            // its step, one above 0.75 reaches the next, and between them the smoothstep ramps.
            // Dividing by 3 returns to broad's scale. Example: broad 0.4 gives steps 1.2 and
            // fraction 0.2, so terraced is 1/3 and relief shifts by −0.067 × Terrace. Broad 0.5
            // lands mid-ramp and is unchanged. Floor also steps negative values down, so −0.6 sits
            // on step −1.
            float terraced = (step + SmoothStep(0.25f, 0.75f, steps - step)) / 3f;
            // Only the terracing difference is added, so Terrace 0 leaves the three-octave relief
            // untouched.
            relief += (terraced - broad) * a.Terrace;
        }

        if (a.Facet <= 0f)
        {
            return relief;
        }

        float ridge = TRidged(px * 1.3f, py * 1.3f, pz * 1.3f, 3);
        // Facet trades up to 40% of the relief for a ridged term. ridge² × 1.5 − 0.5 maps a ridge
        // of 0 to −0.5 and 1 to 1. At Facet 1 the result is 0.6 × relief plus 0.4 × that term. The
        // variants cap Facet at 1 so the relief weight never goes below 0.6.
        return relief * (1f - 0.4f * a.Facet) + a.Facet * 0.4f * (ridge * ridge * 1.5f - 0.5f);
    }

    /// <summary>Fine regolith grain on an asteroid.</summary>
    private static float AsteroidGrain(Context c, AsteroidData a, float x, float y, float z)
    {
        // The frequency is fixed for every asteroid. Only the octave count, set from the context
        // in PrepareAsteroid, varies with resolution.
        return TFbm(
            x * AsteroidGrainFrequency + c.Ox(3),
            y * AsteroidGrainFrequency + c.Oy(3),
            z * AsteroidGrainFrequency + c.Oz(3),
            a.GrainOctaves,
            0.5f);
    }
}
