using GarleZa.Core.Bodies;

namespace GarleZa.Core.Galaxy;

/// <summary>
///     How a star or white dwarf is drawn: the stage it is at and how strongly it displays each nameplate attribute.
/// </summary>
public sealed record StarLook
{
    /// <summary>
    ///     The body kind of a star.
    /// </summary>
    public const string StarKind = "star";

    /// <summary>
    ///     The body kind of a white dwarf, used where a star's body is known by its kind rather than handed over.
    /// </summary>
    public const string WhiteDwarfKind = "white dwarf";

    /// <summary>
    ///     The body kind of a neutron star, used where a star's body is known by its kind rather than handed over.
    /// </summary>
    public const string NeutronStarKind = "neutron star";

    /// <summary>
    /// The arguments follow KindLook's order. Prominence is 0.5 unless it is named. These table
    /// values are used as fallbacks without clamping, so each must stay inside its field's range: 0
    /// to 1 for unit fields, 0 to 3 for CoronaBrightness and Glow, and 0 to 8 for CoronaReach.
    /// </summary>
    private static readonly KindLook MDwarf = new(
        0.80, 0.35, 0.0, 0.50, 0.90, 0.85, 0.7, 1.4, 0.45, 0.80, 0.00, 0.02, 0.00, Prominence: 0.7);

    private static readonly KindLook KDwarf = new(
        0.80, 0.45, 0.0, 0.32, 0.60, 0.78, 0.75, 1.6, 0.55, 0.95, 0.00, 0.01, 0.00, Prominence: 0.55);

    private static readonly KindLook GDwarf = new(
        0.68, 0.50, 0.0, 0.20, 0.50, 0.70, 1.00, 2.5, 0.75, 1.00, 0.00, 0.01, 0.00, Prominence: 0.5);

    private static readonly KindLook FDwarf = new(
        0.56, 0.35, 0.0, 0.06, 0.30, 0.50, 1.00, 2.5, 0.55, 1.10, 0.00, 0.00, 0.00, Prominence: 0.5);

    private static readonly KindLook ADwarf = new(
        0.45, 0.16, 0.0, 0.00, 0.02, 0.00, 0.40, 1.8, 0.15, 0.90, 0.00, 0.00, 0.00, 0.00, 0.35, 0.00, 0.00, 0.5);

    private static readonly KindLook OBDwarf = new(
        0.38, 0.14, 0.0, 0.00, 0.02, 0.00, 0.55, 2.5, 0.20, 1.05, 0.00, 0.00, 0.00, 0.00, 0.25, 0.00, 0.00, 0.5);

    private static readonly KindLook CoolGiant = new(
        0.85, 0.80, 0.8, 0.03, 0.03, 0.02, 0.35, 1.0, 0.10, 1.15, 0.60, 0.30, 0.00, 0.00, 0.00, 0.15);

    private static readonly KindLook CoolSupergiant = new(
        0.90, 0.90, 1.0, 0.00, 0.02, 0.02, 0.30, 1.0, 0.05, 1.25, 0.95, 0.55, 0.00, 0.00, 0.00, 0.28);

    private static readonly KindLook HotGiant = new(
        0.40, 0.22, 0.2, 0.00, 0.02, 0.00, 0.60, 3.0, 0.20, 1.60, 0.00, 0.03, 0.00, GravityDark: 0.12);

    private static readonly KindLook WhiteDwarf = new(
        0.45, 0.02, 0.0, 0.00, 0.00, 0.00, 0.45, 0.6, 0.00, 1.40, 0.00, 0.00, 0.00, 0.00, 0.00, 0.00, 0.00, 0.5);

    /// <summary>
    /// The beams here go through ReachRadii with a BeamReach of 150. A neutron star's beams
    /// therefore reach 14 × 150 = 2100 radii beyond the disk.
    /// </summary>
    private static readonly KindLook NeutronStar = new(
        0.42, 0.02, 0.0, 0.00, 0.00, 0.00, 0.80, 1.2, 0.00, 2.00, 0.00, 0.00, 0.80, 0.70, Nebula: 0.28);

    /// <summary>The colour of a hydrogen alpha line, the chromosphere's.</summary>
    private static readonly Rgb HydrogenAlpha = new(1.0, 0.36, 0.42);

    /// <summary>
    /// This is the white a hot star's chromosphere is lightened towards.
    /// </summary>
    private static readonly Rgb White = new(1.0, 1.0, 1.0);

    /// <summary>The tint a cool star's corona takes.</summary>
    private static readonly Rgb WarmGlow = new(1.0, 0.52, 0.16);

    /// <summary>The tint a hot star's corona takes.</summary>
    private static readonly Rgb HotGlow = new(0.5, 0.68, 1.0);

    /// <summary>
    ///     An RGB colour with each channel from zero to one.
    /// </summary>
    public readonly record struct Rgb(double R, double G, double B)
    {
        /// <summary>
        ///     The colour a 0xRRGGBB value names.
        /// </summary>
        public static Rgb FromArgb(uint argb) =>
            new(((argb >> 16) & 0xFF) / 255.0, ((argb >> 8) & 0xFF) / 255.0, (argb & 0xFF) / 255.0);

        /// <summary>
        ///     This colour moved <paramref name="t" /> of the way towards <paramref name="to" />.
        /// </summary>
        public Rgb Lerp(Rgb to, double t) =>
            new(R + (to.R - R) * t, G + (to.G - G) * t, B + (to.B - B) * t);

        /// <summary>
        ///     This colour with every channel scaled by <paramref name="k" />.
        /// </summary>
        public Rgb Scale(double k) => new(R * k, G * k, B * k);
    }

    /// <summary>
    /// These are the per-kind fallbacks. Fields from Jets on have defaults, so short tables leave
    /// them at zero, or 0.5 for Prominence.
    /// </summary>
    private readonly record struct KindLook(
        double Limb,
        double Granulation,
        double Cells,
        double Spots,
        double Activity,
        double Chromosphere,
        double CoronaBrightness,
        double CoronaReach,
        double Streamers,
        double Glow,
        double Envelope,
        double Irregularity,
        double Beams,
        double Jets = 0,
        double GravityDark = 0,
        double Veil = 0,
        double Nebula = 0,
        double Prominence = 0.5);

    /// <summary>
    ///     Whether a body kind is a star or a star's remnant, and so is drawn with a star's look.
    /// </summary>
    public static bool IsStellarKind(string kind) =>
        kind == StarKind || kind == WhiteDwarfKind || kind == NeutronStarKind;

    /// <summary>
    /// This is copied from the authored look.
    /// </summary>
    public bool Enabled { get; init; } = true;

    /// <summary>
    ///     The photospheric temperature, in kelvin, the star is drawn at.
    /// </summary>
    public double TemperatureK { get; init; }

    /// <summary>
    ///     The stage the star is drawn at: one of <see cref="StarSurface.Stage" />, a name for what the star is drawn as,
    ///     derived from its definition.
    /// </summary>
    public StarSurface.Stage Stage { get; init; }

    /// <summary>
    ///     Whether the body is a neutron star.
    /// </summary>
    public bool Neutron { get; init; }

    /// <summary>
    ///     The visible surface, the shell a viewer can name as the star's colour.
    /// </summary>
    public Rgb Photosphere { get; init; }

    /// <summary>
    ///     The hotter shell above the photosphere: the hydrogen alpha line on the star's limb.
    /// </summary>
    public Rgb Chromosphere { get; init; }

    /// <summary>
    ///     The outer envelope, the colour the corona emits in.
    /// </summary>
    public Rgb Corona { get; init; }

    /// <summary>
    ///     How white the colour of the visible surface is, from <c>0.06</c> for the coolest star to <c>0.6</c> for the
    ///     hottest ones, and <c>0.32</c> for a neutron star.
    /// </summary>
    public double Whiteness =>
        Neutron ? 0.32 : Math.Clamp(0.2 + 0.3 * (TemperatureK - 5000) / OBMinimumK, 0.06, 0.6);

    /// <summary>
    ///     One limb darkening coefficient per colour channel, so the coolest star is redder at its limb and the hottest
    ///     one bluer. All three are derived from the same limb darkening the rest of the look uses, so there is still one
    ///     number a viewer varies.
    /// </summary>
    public Rgb LimbCoefficients
    {
        get
        {
            // Even full limb darkening gives a green coefficient of only 0.8.
            var limb = 0.8 * LimbDarkening;
            // Blueness is 0 at or below 6000 K and 1 at or above 14000 K.
            var blueness = Math.Clamp((TemperatureK - FMinimumK) / 8000, 0, 1);
            // The tilt starts from the value of FaintBeams, so changing that constant moves these
            // coefficients too. The tilt is 0.3 at or below 6000 K, zero at 11000 K and −0.3 at or
            // above 14000 K. For a G dwarf at 5800 K the limb is 0.8 × 0.68 = 0.544, giving R
            // 0.381, G 0.544, B 0.707.
            var tilt = FaintBeams - 0.6 * blueness;

            // Each coefficient is clamped on its own. With a full limb of 0.8, a tilt of 1.3 would
            // give 1.04, which is held to 1.
            return new Rgb(
                Math.Clamp(limb * (1 - tilt), 0, 1),
                Math.Clamp(limb, 0, 1),
                Math.Clamp(limb * (1 + tilt), 0, 1));
        }
    }

    /// <summary>
    ///     How strongly the disk darkens towards its limb, from none to full.
    /// </summary>
    public double LimbDarkening { get; init; }

    /// <summary>
    ///     Convective cells over the disk: how strongly the surface is mottled.
    /// </summary>
    public double Granulation { get; init; }

    /// <summary>
    ///     How fine each convective cell is over the disk, from a roiling boil up to broad soft blocks.
    /// </summary>
    public double CellSize { get; init; }

    /// <summary>
    ///     Dark sunspots.
    /// </summary>
    public double Spots { get; init; }

    /// <summary>
    ///     How much brighter the faculae around the spots and the limb are.
    /// </summary>
    public double Activity { get; init; }

    /// <summary>
    ///     The hydrogen alpha line shell.
    /// </summary>
    public double ChromosphereStrength { get; init; }

    /// <summary>
    ///     How bright the corona is overall.
    /// </summary>
    public double CoronaBrightness { get; init; }

    /// <summary>
    ///     How far the corona reaches beyond the disk, in its own radii. This is a literal length, so <see cref="ReachRadii" />
    ///     counts it out rather than scaling it again.
    /// </summary>
    public double CoronaReach { get; init; }

    /// <summary>
    ///     Rays out along the magnetic field line.
    /// </summary>
    public double Streamers { get; init; }

    /// <summary>
    /// The glow is clamped to 0–3. At 1 it reaches 0.35 × 7 = 2.45 radii; at 3 it reaches 7.35.
    /// </summary>
    public double Glow { get; init; }

    /// <summary>
    ///     The soft brightening that stays outside the limb. In <see cref="ReachRadii" /> it counts at
    ///     <see cref="EnvelopeReachRadii" /> body radii for a full envelope.
    /// </summary>
    public double Envelope { get; init; }

    /// <summary>
    ///     How ragged the limb is around its outline.
    /// </summary>
    public double Irregularity { get; init; }

    /// <summary>
    ///     How strongly cones of light leak off the magnetic poles.
    /// </summary>
    public double Beams { get; init; }

    /// <summary>
    ///     How fast each beam swings across the dark.
    /// </summary>
    public double BeamSpin { get; init; }

    /// <summary>
    ///     How wide one beam's cone is.
    /// </summary>
    public double BeamWidth { get; init; }

    /// <summary>
    ///     How strongly the field channels its plasma along one axis.
    /// </summary>
    public double Jets { get; init; }

    /// <summary>
    ///     The angle at the star between that axis and its spin axis, in radians.
    /// </summary>
    public double JetAngleRad { get; init; }

    /// <summary>
    /// Speed is 1 unless authored, and clamped to 0–4.
    /// </summary>
    public double Speed { get; init; }

    /// <summary>
    ///     Seeds the star's animated patterns.
    /// </summary>
    public int Seed { get; init; }

    /// <summary>
    ///     Gravity darkening: zero draws the star uniformly bright, <c>1</c> darkens it most.
    /// </summary>
    public double GravityDarkening { get; init; }

    /// <summary>
    ///     Animated hazy plasma wisps inside the disk.
    /// </summary>
    public double Veil { get; init; }

    /// <summary>
    ///     How strongly a nebula glows around the star.
    /// </summary>
    public double Nebula { get; init; }

    /// <summary>
    ///     How large the prominences bursting off the limb are.
    /// </summary>
    public double ProminenceSize { get; init; }

    /// <summary>
    ///     The authored dimming of the star.
    /// </summary>
    public StarDimmingDef Dimming { get; init; }

    /// <summary>
    ///     How long the tallest prominence is, in body radii.
    /// </summary>
    public double ProminenceScale => 0.4 + 1.2 * ProminenceSize;

    /// <summary>
    ///     The angle the veil turns to, in radians. A function of the seed, so a star keeps the same angle.
    /// </summary>
    public double VeilAngleRad => Seed * 0.61803398875 % 1 * Math.PI * 2;

    /// <summary>
    ///     How far out, in body radii, the star's haze or beams or jets reach: one plus the largest of everything radial,
    ///     or one when only the surface and the limb are brightened.
    /// </summary>
    public double ReachRadii => 1 + Math.Max(
        Math.Max(CoronaReach, GlowReachRadii),
        Math.Max(
            Envelope * EnvelopeReachRadii,
            Beams > 0
                ? BeamReachRadii * BeamReach
                : (Jets > 0 ? BeamReachRadii : (Nebula > 0 ? NebulaReachRadii : 0))));

    /// <summary>
    ///     How far out, in body radii, beams or jets reach at a beam reach of one.
    /// </summary>
    public const double BeamReachRadii = 14;

    /// <summary>
    ///     The beam reach of a neutron star.
    /// </summary>
    public const double NeutronBeamReach = 150;

    /// <summary>
    ///     How far the beam sweep reaches, as a multiple of <see cref="BeamReachRadii" />: one for a star or a white dwarf
    ///     and <see cref="NeutronBeamReach" /> for a neutron star.
    /// </summary>
    public double BeamReach { get; init; } = 1;

    /// <summary>
    ///     The beam spin a star has when its definition names none.
    /// </summary>
    public const double DefaultBeamSpin = 0;

    /// <summary>
    ///     The beam width a star has when its definition names none.
    /// </summary>
    public const double DefaultBeamWidth = 0.6;

    /// <summary>
    ///     How far out, in body radii, a full envelope reaches.
    /// </summary>
    public const double EnvelopeReachRadii = 2.5;

    /// <summary>
    ///     The scale length of the glow, in body radii, at a glow of one.
    /// </summary>
    public const double GlowScaleRadii = 0.35;

    /// <summary>
    ///     The smallest glow scale, in pixels.
    /// </summary>
    public const double MinimumGlowScalePx = 3;

    /// <summary>
    ///     How many scale lengths out the glow is taken to end.
    /// </summary>
    public const double GlowExtinctionLengths = 7;

    /// <summary>
    ///     How far out, in body radii, the glow reaches: <see cref="GlowExtinctionLengths" /> scale lengths of
    ///     <see cref="GlowScaleRadii" /> each, scaled by the glow.
    /// </summary>
    public double GlowReachRadii => GlowScaleRadii * Glow * GlowExtinctionLengths;

    /// <summary>
    ///     The spatial frequency of a star's finest convective cell, in cycles a body radius.
    /// </summary>
    private const double FinestCellFrequency = 700;

    /// <summary>
    ///     The spatial frequency of its coarsest, in cycles a body radius.
    /// </summary>
    private const double CoarsestCellFrequency = 1.8;

    /// <summary>
    ///     The temperature, in kelvin, from which a star is drawn as hot.
    /// </summary>
    private const double RadiativeK = 7300;

    /// <summary>
    /// This is the lower bound of the OB dwarf table. It is also the divisor in Whiteness, where
    /// 10000 K gives 0.35 and whiteness reaches its cap of 0.6 near 18300 K.
    /// </summary>
    private const double OBMinimumK = 10000;

    /// <summary>
    /// This is the lower bound of the F dwarf table and the point where LimbCoefficients starts
    /// turning blue.
    /// </summary>
    private const double FMinimumK = 6000;

    /// <summary>
    /// This is the lower bound of the G dwarf table. Below it, down to 3900 K, a dwarf is K, and
    /// under that M.
    /// </summary>
    private const double KMinimumK = 5300;

    /// <summary>
    ///     The surface colour of a neutron star.
    /// </summary>
    public const uint NeutronSurfaceArgb = 0xFFB9CDFF;

    /// <summary>
    ///     The corona colour of a neutron star.
    /// </summary>
    public const uint NeutronCoronaArgb = 0xFF6E9BFF;

    /// <summary>
    ///     The beams a magnetic white dwarf carries.
    /// </summary>
    public const double FaintBeams = 0.3;

    /// <summary>
    /// The magnetic pick divides idHash by 7 before taking this modulo. The seed and the jet angle
    /// take their modulo of idHash directly.
    /// </summary>
    private const ulong MagneticWhiteDwarfOneIn = 5;

    /// <summary>
    ///     This look's cell size slid between its two endpoints in log frequency, so a fine star boils in dense small cells
    ///     and a coarse one shows broad blocks.
    /// </summary>
    public double CellFrequency =>
        Math.Exp(Math.Log(FinestCellFrequency) * (1 - CellSize) + Math.Log(CoarsestCellFrequency) * CellSize);

    /// <summary>
    ///     The amplitude of the star's convection texture at a spatial frequency, in cycles a body radius: a band around
    ///     <see cref="CellFrequency" />, a finer detail octave, a falloff past the cell and, for coarse cells, broad
    ///     convection lobes, all scaled by <see cref="Granulation" />. Zero at a frequency that is not positive or
    ///     without granulation.
    /// </summary>
    public double ConvectionAmplitude(double frequency)
    {
        // The negated test also returns zero for a NaN frequency.
        if (!(frequency > 0) || Granulation <= 0)
            return 0;

        // The centre is 700 cycles a radius at a cell size of 0, 1.8 at a cell size of 1 and √(700
        // × 1.8) ≈ 35.5 at 0.5.
        var centre = CellFrequency;
        var offset = Math.Log(frequency / centre);
        // This is a Gaussian in log frequency. It is 1 at the centre and falls to about 0.37 at
        // 1.73 times or 1/1.73 of it.
        var cells = Math.Exp(-(offset / 0.55) * (offset / 0.55));
        // This band peaks at 0.18 where the frequency is one twelfth of the cell frequency. At the
        // cell frequency itself it adds almost nothing (about 6e−5).
        var detailOffset = Math.Log(frequency * 12 / centre);
        var detail = 0.18 *
                     Math.Exp(-(detailOffset / 0.8) * (detailOffset / 0.8));

        // This term exists only above the cell frequency, so it switches on there. Its weight is
        // 0.18 up to a cell size of 0.5 and rises to 0.40 at a cell size of 1. It falls as (centre
        // / frequency) to the value of FaintBeams. At ten times the centre with a cell size of 0.5
        // it gives 0.18 × 10^−0.3 ≈ 0.09.
        var finerThanTheCell = frequency > centre
            ? (0.18 + 0.22 * Math.Clamp((CellSize - 0.5) * 2, 0, 1)) *
              Math.Pow(centre / frequency, FaintBeams)
            : 0;

        var convection = Math.Log(frequency / (centre * 30));
        // The cell-size test makes this lobe a step: it is absent at 0.5 or less and up to 0.55
        // above 0.5. It peaks at thirty times the cell frequency.
        var supergiant = CellSize > 0.5
            ? 0.55 * Math.Exp(-(convection / 0.7) * (convection / 0.7))
            : 0;

        // The terms are not normalised, so the sum can exceed Granulation. At the centre with a
        // cell size of 0.5 or less it is almost exactly Granulation.
        return Granulation * (cells + detail + finerThanTheCell + supergiant);
    }

    /// <summary>
    ///     How far out, in body radii, a nebula reaches.
    /// </summary>
    public const double NebulaReachRadii = 6.5;

    /// <summary>
    ///     Resolves a body's star look from its authored look, kind, radius, luminosity and temperature, and a hash of its
    ///     id.
    /// </summary>
    public static StarLook Resolve(CelestialBody body)
    {
        ArgumentNullException.ThrowIfNull(body);

        // Dividing by the system's length factor gives the metres that the temperature law and
        // stage derivation take.
        var radiusMetres = body.Radius / body.SystemScale.LengthFactor;
        // A positive authored one-bar temperature wins. With no gas, or a temperature of zero or
        // below, the temperature is derived from radius and luminosity.
        var temperatureK = TemperatureOf(body.Gas?.OneBarTemperatureK, radiusMetres, body.AuthoredLuminosity);

        // A body with no authored star look resolves as Automatic. Only the hash of its id picks
        // the seed, jet angle and magnetism.
        return Resolve(
            body.Appearance.Star ?? BodyStarLook.Automatic,
            body.Kind,
            radiusMetres,
            body.AuthoredLuminosity,
            temperatureK,
            GalacticCatalog.StableHash(body.Id));
    }

    /// <summary>
    ///     The stage a star definition is drawn at: the one the definition names, and when it names none the stage derived
    ///     from what the star is, its kind first and its radius beside it.
    /// </summary>
    public static StarSurface.Stage StageOf(BodyDef star)
    {
        ArgumentNullException.ThrowIfNull(star);

        return StageOf(
            star.Appearance?.Star,
            star.Kind,
            star.Radius,
            star.Luminosity,
            TemperatureOf(star.Gas?.OneBarTemperatureK, star.Radius, star.Luminosity));
    }

    /// <summary>
    ///     The photospheric temperature a star is drawn and named at: its own one bar temperature when the definition names
    ///     one, and the law the temperature is derived from when it names none.
    /// </summary>
    private static double TemperatureOf(double? photosphereK, double radiusMetres, double? luminositySolar) =>
        photosphereK is > 0 ? photosphereK.Value : StarSurface.TemperatureK(radiusMetres, luminositySolar);

    /// <summary>
    ///     A star's stage: a white dwarf or a neutron star is a remnant; otherwise the stage its definition names, or else
    ///     the one derived from its kind, radius, luminosity and temperature.
    /// </summary>
    private static StarSurface.Stage StageOf(
        BodyStarLook? authored,
        string kind,
        double radiusMetres,
        double? luminositySolar,
        double temperatureK) =>
        kind is WhiteDwarfKind or NeutronStarKind
            ? StarSurface.Stage.Remnant
            : StarSurface.TryParseStage(authored?.Stage, out var stage)
                ? stage
                : StarSurface.StageOf(kind, radiusMetres, luminositySolar, temperatureK);

    /// <summary>
    ///     Resolves a star's appearance from its authored look, the body kind, its radius and luminosity and temperature,
    ///     and the star's idHash, which picks the magnetic white dwarfs, the jet angle and the seed where the look names
    ///     none.
    /// </summary>
    public static StarLook Resolve(
        BodyStarLook authored,
        string kind,
        double radiusMetres,
        double? luminositySolar,
        double temperatureK,
        ulong idHash)
    {
        ArgumentNullException.ThrowIfNull(authored);

        // The comparison is exact and case-sensitive. A null kind counts as neither neutron nor
        // remnant.
        var neutron = kind == NeutronStarKind;
        // A white dwarf or neutron star kind is always a remnant, whatever stage the look names.
        var stage = StageOf(authored, kind, radiusMetres, luminositySolar, temperatureK);
        // A neutron star takes the NeutronStar table whatever its stage.
        var look = KindOf(stage, temperatureK, neutron);

        // An authored colour wins even for a neutron star. FromArgb reads only the low 24 bits, so
        // the alpha byte is ignored.
        var photosphere = authored.Color is { } photosphereArgb
            ? Rgb.FromArgb(photosphereArgb)
            : Rgb.FromArgb(neutron ? NeutronSurfaceArgb : StellarColour.SurfaceArgb(temperatureK));

        // The value is 1 at or below 3900 K, 0.5 at 5600 K and 0 at or above 7300 K.
        var cool = Math.Clamp((RadiativeK - temperatureK) / 3400, 0, 1);

        // The power of 0.6 makes the pull towards hydrogen alpha rise fast: at a cool of 0.5 the
        // star moves 0.53 of the way. Hot stars are whitened by up to 15% instead. Neutron stars
        // are not set apart here.
        var chromosphere = authored.ChromosphereColor is { } chromosphereArgb
            ? Rgb.FromArgb(chromosphereArgb)
            : photosphere.Lerp(
                    HydrogenAlpha,
                    0.8 * Math.Pow(cool, 0.6))
                .Lerp(White, 0.15 * (1 - cool));

        // An authored colour wins over the neutron colour, which wins over the derived tints. The
        // hot tint is zero at or below 7000 K and full (70%) at or above 12000 K. Between 7000 and
        // 7300 K both tints apply slightly.
        var corona = authored.CoronaColor is { } coronaArgb
            ? Rgb.FromArgb(coronaArgb)
            : neutron
                ? Rgb.FromArgb(NeutronCoronaArgb)
                : photosphere.Lerp(WarmGlow, 0.5 * cool)
                    .Lerp(
                        HotGlow,
                        0.7 * Math.Clamp(
                            (temperatureK - 7000) / 5000,
                            0,
                            1));

        // A non-finite authored value falls back to the table. An authored Beams, even zero,
        // overrides both the table and a magnetic white dwarf's faint beams. BeamReach is never
        // authored.
        var look2 = new StarLook
        {
            Enabled = authored.Enabled,
            TemperatureK = temperatureK,
            Stage = stage,
            Neutron = neutron,
            Photosphere = photosphere,
            Chromosphere = chromosphere,
            Corona = corona,
            LimbDarkening = Unit(authored.LimbDarkening, look.Limb),
            Granulation = Unit(authored.Granulation, look.Granulation),
            CellSize = Unit(authored.CellSize, look.Cells),
            Spots = Unit(authored.Spots, look.Spots),
            Activity = Unit(authored.Activity, look.Activity),
            ChromosphereStrength = Unit(authored.Chromosphere, look.Chromosphere),
            CoronaBrightness = Clamp(authored.CoronaBrightness, look.CoronaBrightness, 0, 3),
            CoronaReach = Clamp(authored.CoronaReach, look.CoronaReach, 0, 8),
            Streamers = Unit(authored.Streamers, look.Streamers),
            Glow = Clamp(authored.Glow, look.Glow, 0, 3),
            Envelope = Unit(authored.Envelope, look.Envelope),
            Irregularity = Unit(authored.Irregularity, look.Irregularity),
            Beams = Unit(authored.Beams, kind == WhiteDwarfKind && IsMagneticWhiteDwarf(idHash) ? FaintBeams : look.Beams),
            BeamSpin = Clamp(authored.BeamSpin, DefaultBeamSpin, 0, 0.5),
            BeamWidth = Unit(authored.BeamWidth, DefaultBeamWidth),
            BeamReach = neutron ? NeutronBeamReach : 1,
            Jets = Unit(authored.Jets, look.Jets),
            JetAngleRad = authored.JetAngleDegrees is { } degrees && double.IsFinite(degrees)
                ? degrees * Math.PI / 180
                : idHash % 3600 * Math.PI / 1800,
            Speed = Clamp(authored.Speed, 1, 0, 4),
            Seed = authored.Seed is { } seed ? Math.Clamp(seed, 0, 65535) : (int)(idHash % 65536),
            GravityDarkening = Unit(authored.GravityDarkening, look.GravityDark),
            Veil = Unit(authored.Veil, look.Veil),
            Nebula = Unit(authored.Nebula, look.Nebula),
            ProminenceSize = Unit(authored.ProminenceSize, look.Prominence),
            Dimming = authored.Dimming
        };

        return look2;
    }

    /// <summary>
    ///     Whether a white dwarf is magnetic and carries faint beams: one in <see cref="MagneticWhiteDwarfOneIn" />,
    ///     picked from its idHash.
    /// </summary>
    public static bool IsMagneticWhiteDwarf(ulong idHash) => idHash / 7 % MagneticWhiteDwarfOneIn == 0;

    private static KindLook KindOf(StarSurface.Stage stage, double t, bool neutron)
    {
        // This is checked before the stage, so a neutron star never falls to WhiteDwarf.
        if (neutron)
            return NeutronStar;

        switch (stage)
        {
            case StarSurface.Stage.Remnant:
                return WhiteDwarf;

            case StarSurface.Stage.Supergiant:
                // Hot supergiants share the hot giant table, split at RadiativeK like the giants.
                return t >= RadiativeK ? HotGiant : CoolSupergiant;

            case StarSurface.Stage.Giant or StarSurface.Stage.BrightGiant:
                return t >= RadiativeK ? HotGiant : CoolGiant;

            case StarSurface.Stage.Subgiant:
                // The mix weight is the value of GlowScaleRadii, so a subgiant lies 0.35 of the
                // way from its dwarf look to its giant look. For a G subgiant the limb is 0.68 +
                // (0.85 − 0.68) × 0.35 ≈ 0.74. Changing that constant changes every subgiant too.
                return Mix(Dwarf(t), t >= RadiativeK ? HotGiant : CoolGiant, GlowScaleRadii);

            // Every stage not listed, such as the main sequence, is drawn as a dwarf.
            default:
                return Dwarf(t);
        }
    }

    /// <summary>
    /// Each bound belongs to the hotter table: exactly 7300 K is an A dwarf.
    /// </summary>
    private static KindLook Dwarf(double t) =>
        t >= OBMinimumK
            ? OBDwarf
            : t >= RadiativeK
                ? ADwarf
                : t >= FMinimumK
                    ? FDwarf
                    : t >= KMinimumK
                        ? GDwarf
                        : t >= 3900
                            ? KDwarf
                            : MDwarf;

    /// <summary>
    /// A t of 0 gives a and a t of 1 gives b. Every field is blended, Prominence included.
    /// </summary>
    private static KindLook Mix(KindLook a, KindLook b, double t)
    {
        double L(double x, double y) => x + (y - x) * t;

        return new KindLook(
            L(a.Limb, b.Limb),
            L(a.Granulation, b.Granulation),
            L(a.Cells, b.Cells),
            L(a.Spots, b.Spots),
            L(a.Activity, b.Activity),
            L(a.Chromosphere, b.Chromosphere),
            L(a.CoronaBrightness, b.CoronaBrightness),
            L(a.CoronaReach, b.CoronaReach),
            L(a.Streamers, b.Streamers),
            L(a.Glow, b.Glow),
            L(a.Envelope, b.Envelope),
            L(a.Irregularity, b.Irregularity),
            L(a.Beams, b.Beams),
            L(a.Jets, b.Jets),
            L(a.GravityDark, b.GravityDark),
            L(a.Veil, b.Veil),
            L(a.Nebula, b.Nebula),
            L(a.Prominence, b.Prominence));
    }

    /// <summary>
    /// Null, NaN or infinity gives the fallback unclamped. Any other value is held to 0–1.
    /// </summary>
    private static double Unit(double? authored, double fallback) => Clamp(authored, fallback, 0, 1);

    private static double Clamp(double? authored, double fallback, double min, double max) =>
        authored is { } value && double.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
}
