using System;
using System.Collections.Generic;
using System.Linq;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// What a thrusting / RCS part's flame looks like. Every value here feeds one of the
/// exposed-flame renderer's shader parameters.
///
/// Every part can carry one (<see cref="PartDef.Flame"/>), and every field is optional:
/// a missing field falls back to the neutral base appearance set up by the parameterless
/// constructor, and the per-fuel presets below overlay their values on that same base.
/// </summary>
public sealed record FlameStyle
{
    /// <summary>Rim / low-temperature colour (RGB picker; alpha ignored).</summary>
    public FlameColor CoolColor { get; init; }

    /// <summary>Core / high-temperature colour.</summary>
    public FlameColor HotColor { get; init; }

    /// <summary>0–4.</summary>
    public double EdgeSoftness { get; init; }

    /// <summary>0–2: plume widening in vacuum.</summary>
    public double Spreading { get; init; }

    /// <summary>0–1: emission oriented along the plume axis.</summary>
    public double RadialFlatness { get; init; }

    /// <summary>0–1: noise billow strength.</summary>
    public double Turbulence { get; init; }

    /// <summary>0–1.</summary>
    public double VacuumGlow { get; init; }

    /// <summary>0–1: white-core width.</summary>
    public double CoreWidth { get; init; }

    /// <summary>0–1: Mach-disk diamond pattern.</summary>
    public double ShockStrength { get; init; }

    /// <summary>0–3: diamond spacing.</summary>
    public double ShockSpacing { get; init; }

    /// <summary>0–1: heat-haze near the nozzle.</summary>
    public double Distort { get; init; }

    /// <summary>0–1: flicker strength.</summary>
    public double Flicker { get; init; }

    /// <summary>The flicker's share of the plume boil: the clamped flicker, cubed (NaN counts as full).</summary>
    public double BoilShare
    {
        // A computed property with no backing field, so `with` copies and record equality ignore
        // it.
        get
        {
            // Math.Clamp passes NaN straight through, so NaN is checked first and counts as full
            // flicker. Without that check, NaN would reach the renderer.
            double share = double.IsNaN(Flicker) ? 1 : Math.Clamp(Flicker, 0, 1);
            // Cubing keeps low flicker from boiling the plume. For example, Flicker 0.5 gives a
            // boil share of 0.125, and Flicker 0.8 gives 0.512. The glow flutter uses the uncubed
            // value.
            return share * share * share;
        }
    }

    /// <summary>The flicker's share of the glow flutter: the clamped flicker (NaN counts as full).</summary>
    public double GlowFlutterShare => double.IsNaN(Flicker) ? 1 : Math.Clamp(Flicker, 0, 1);

    /// <summary>0–1: drives hue-shift blue → amber → red.</summary>
    public double Temperature { get; init; }

    /// <summary>1–1000: exit:throat geometry.</summary>
    public double ExpansionRatio { get; init; }

    /// <summary>0.5–6: plume spread rate.</summary>
    public double Aperture { get; init; }

    /// <summary>0–2.</summary>
    public double Intensity { get; init; }

    /// <summary>0–1: plume axis curvature amplitude.</summary>
    public double Swirl { get; init; }

    /// <summary>0–10 Hz.</summary>
    public double SwirlSpeed { get; init; }

    /// <summary>0–5: propellant-stream flow along the plume.</summary>
    public double ScrollSpeed { get; init; }

    /// <summary>0–20 world units: how wide a ripple dimples the axis.</summary>
    public double SwirlScale { get; init; }

    /// <summary>0–2: 0 = ripples from the nozzle, 1 = the far edge, default 0.3.</summary>
    public double SwirlStart { get; init; }

    /// <summary>0.5–3: where the plume lets go and thins.</summary>
    public double TailPower { get; init; }

    /// <summary>1–2.5: how far a vacuum plume reaches.</summary>
    public double VacuumLengthBoost { get; init; }

    /// <summary>0–1: far-field flare envelope; 0 keeps a plain fade.</summary>
    public double Afterburn { get; init; }

    /// <summary>0–1: α.</summary>
    public double Opacity { get; init; }

    /// <summary>0–1: Mach-disk brightness.</summary>
    public double MachDisk { get; init; }

    /// <summary>0–1: coated core that reads lower temperature, dimmer, "dirtier".</summary>
    public double SootFilm { get; init; }

    /// <summary>0–1: bright pearl at the nozzle exit.</summary>
    public double SpikeTip { get; init; }

    /// <summary>0–1: plume opacity + "dirt" blend at the base.</summary>
    public double Smoke { get; init; }

    /// <summary>0–1 s: 0 = continuous.</summary>
    public double PulseInterval { get; init; }

    /// <summary>0–1: fraction of each interval that's "on".</summary>
    public double PulseLength { get; init; }

    /// <summary>0–1: flow floor during the "off" part of each pulse (0 = fully off).</summary>
    public double PulseFloor { get; init; }

    /// <summary>0–1 s: shifts pulsing for a nozzle cluster.</summary>
    public double PulseOffset { get; init; }

    /// <summary>Draw the flame over the body's exposed side.</summary>
    public bool DrawOverParts { get; init; }

    /// <summary>The engine's exhaust fuel, when it isn't the part's own <see cref="PartDef.FuelType"/>.</summary>
    public FuelType? Exhaust { get; init; }

    /// <summary>True when this record pulses (a true duty cycle rather than a continuous flame).</summary>
    public bool IsPulsed => PulseInterval > 0;

    /// <summary>
    /// Per-plume tweaks. Empty (<see cref="Array.Empty{T}()"/>) means a single plume that is the
    /// record's own value; a part with more than one nozzle lists one here per exhaust, each
    /// optionally with its own look. <c>Style == null</c> = this record's own look.
    /// </summary>
    public IReadOnlyList<FlameOutlet> Outlets { get; init; }

    /// <summary>
    /// The plumes to draw, in particle index order. Never empty: a part with no outlets
    /// defined still gets the one default plume.
    /// </summary>
    public IReadOnlyList<FlameOutlet> Plumes => Outlets.Count > 0 ? Outlets : SinglePlume;

    /// <summary>
    /// Which look a given plume is drawn with: its own, else the record's.
    /// </summary>
    public FlameStyle StyleOf(FlameOutlet plume) => plume.Style ?? this;

    /// <summary>
    /// True when ANY drawn plume duty-cycles — the record's own, or one nozzle's of several.
    /// </summary>
    public bool AnyPulsed => IsPulsed || Outlets.Any(o => o.Style?.IsPulsed == true);

    /// <summary>
    /// This look's values on one plume: for previews and anywhere that draws a bare record
    /// rather than a part, where an outlet offset would have no airframe to be relative to.
    /// </summary>
    public FlameStyle LookOnly() =>
        Outlets != Array.Empty<FlameOutlet>() ? this with { Outlets = Array.Empty<FlameOutlet>() } : this;

    /// <summary>
    /// This returns one cached instance per fuel, shared by every caller. Records are init-only, so
    /// a caller changes a look with a `with` copy and never touches the shared preset. Any fuel not
    /// listed here, FuelType.ElectricCharge included, gets the kerolox look.
    /// </summary>
    public static FlameStyle ForFuel(FuelType fuel) => fuel switch
    {
        FuelType.Hydrolox => HydroloxPreset,
        FuelType.Methalox => MethaloxPreset,
        FuelType.Hypergolic => HypergolicPreset,
        FuelType.Solid => SolidPreset,
        FuelType.Ion => IonPreset,
        FuelType.Nuclear => NuclearPreset,
        _ => KeroloxPreset,
    };

    // ─── Per-fuel presets (derive from the base, tweak the colours and rates) ───────

    static FlameStyle BuildForFuel(FuelType fuel) => fuel switch
    {
        FuelType.Hydrolox => new FlameStyle
        {
            CoolColor = FlameColor.Rgb(0.44f, 0.66f, 1.00f), HotColor = FlameColor.Rgb(0.91f, 0.88f, 1.00f),
            EdgeSoftness = 1.4, CoreWidth = 1.00, ShockStrength = 0.45, ShockSpacing = 2.5,
            Temperature = 0.55,
            ExpansionRatio = 35, Aperture = 3, Intensity = 1.4, Swirl = 0.08, TailPower = 2.6,
            VacuumLengthBoost = 1.50, Afterburn = 0.10, Opacity = 0.50, MachDisk = 0.40,
        },
        FuelType.Methalox => new FlameStyle
        {
            CoolColor = FlameColor.Rgb(0.56f, 0.49f, 0.94f), HotColor = FlameColor.Rgb(1.00f, 0.62f, 0.52f),
            EdgeSoftness = 1.5, CoreWidth = 0.92, ShockStrength = 0.35, ShockSpacing = 2.5,
            Temperature = 0.70,
            ExpansionRatio = 40, Aperture = 4, Intensity = 1.4, Swirl = 0.12, TailPower = 2.1,
            VacuumLengthBoost = 1.45, Afterburn = 0.15, Opacity = 0.60, MachDisk = 0.55,
        },
        FuelType.Hypergolic => new FlameStyle
        {
            CoolColor = FlameColor.Rgb(1.00f, 0.58f, 0.30f), HotColor = FlameColor.Rgb(1.00f, 0.90f, 0.82f),
            EdgeSoftness = 1.3, CoreWidth = 0.95, ShockStrength = 0.30, ShockSpacing = 2.0,
            Temperature = 0.75,
            ExpansionRatio = 4, Aperture = 2.6, Intensity = 1.7, Swirl = 0.16, TailPower = 2.3, VacuumLengthBoost = 1.50,
            Afterburn = 0.20, Opacity = 0.40, MachDisk = 0.55,
        },
        FuelType.Solid => new FlameStyle
        {
            CoolColor = FlameColor.Rgb(1.00f, 0.62f, 0.24f), HotColor = FlameColor.Rgb(1.00f, 0.99f, 0.93f),
            EdgeSoftness = 2.0, CoreWidth = 1.00, ShockStrength = 0.10, ShockSpacing = 2.4, Distort = 0.24,
            Temperature = 1.00,
            ExpansionRatio = 10, Aperture = 4.8, Intensity = 1.45, Swirl = 0.20, TailPower = 1.30,
            VacuumLengthBoost = 1.40, Afterburn = 0.80, Opacity = 0.95, MachDisk = 0.15,
        },
        FuelType.Ion => new FlameStyle
        {
            CoolColor = FlameColor.Rgb(0.31f, 0.63f, 1.00f), HotColor = FlameColor.Rgb(0.70f, 0.92f, 1.00f),
            EdgeSoftness = 2.4, CoreWidth = 0.6, ShockStrength = 0, ShockSpacing = 2.0,
            Temperature = 0.55,
            ExpansionRatio = 1000, Aperture = 1.2, Distort = 0, Intensity = 1.1, Swirl = 0, TailPower = 2.8,
            SwirlSpeed = 1.2, SwirlStart = 0.5, ScrollSpeed = 0.3,
            VacuumLengthBoost = 2.00, Afterburn = 0, Opacity = 0, MachDisk = 0, Flicker = 0,
        },
        FuelType.Nuclear => new FlameStyle
        {
            CoolColor = FlameColor.Rgb(0.70f, 0.88f, 1.00f), HotColor = FlameColor.Rgb(0.95f, 1.00f, 1.00f),
            EdgeSoftness = 1.7, CoreWidth = 0.95, ShockStrength = 0.35, ShockSpacing = 2.5, Temperature = 0.9,
            ExpansionRatio = 50, Aperture = 5, Intensity = 1.0, Swirl = 0.1, TailPower = 2.2, VacuumLengthBoost = 1.40,
            Afterburn = 0, Opacity = 0.20, MachDisk = 0.6,
        },
        _ => new FlameStyle // Kerolox and anything not enumerated yet reads as a kerolox flame.
        {
            CoolColor = FlameColor.Rgb(1.00f, 0.54f, 0.16f), HotColor = FlameColor.Rgb(1.00f, 0.94f, 0.72f),
            EdgeSoftness = 1.4, CoreWidth = 1.00, ShockStrength = 0.30, ShockSpacing = 2.2, Temperature = 0.7,
            ExpansionRatio = 12, Aperture = 4.3, Intensity = 1.0, Swirl = 0.15, TailPower = 1.5, VacuumLengthBoost = 1.30,
            Afterburn = 0.9, Opacity = 0.8, MachDisk = 0.2,
        },
    };

    /// <summary>
    /// The flame a defined part renders: its own <see cref="PartDef.Flame"/> when it has one,
    /// else, for an engine or a part without RCS, the preset for its <see cref="PartDef.FuelType"/>;
    /// for an RCS-only part, its RCS flame (<see cref="ForRcs(PartDef)"/>).
    /// </summary>
    public static FlameStyle For(PartDef def) =>
        def.Flame ?? (def.Rcs is null || def.Engine is not null ? ForFuel(def.FuelType) : ForRcs(def));

    /// <summary>The RCS preset, for a catalogue row with no <see cref="RcsSpec.Flame"/> of its own.</summary>
    public static FlameStyle ForRcs() => RcsPreset;

    /// <summary>
    /// The RCS flame a body draws for one valve: the valve's own <see cref="RcsSpec.Flame"/>
    /// when it has one, else — for a rocket-fueled RCS — the preset for that RCS's fuel.
    /// Otherwise the classic cold-gas appearance (<see cref="ForRcs()"/>).
    /// </summary>
    public static FlameStyle ForRcs(PartDef def)
    {
        // The Rcs value is read once, so the null test and the pattern match both see the same
        // object.
        var rcs = def.Rcs;
        // A part with no Rcs, or an Rcs whose FuelType is ElectricCharge, falls through to the cold-gas
        // preset. A fuelled RCS with an unlisted fuel gets the kerolox look through ForFuel.
        return rcs?.Flame ?? (rcs is { FuelType: not FuelType.ElectricCharge } r ? FlameStyle.ForFuel(r.FuelType) : RcsPreset);
    }

    /// <summary>
    /// One shared array backs Plumes for every record without outlets, so reading Plumes allocates
    /// nothing. It is exposed only as IReadOnlyList.
    /// </summary>
    private static readonly FlameOutlet[] SinglePlume = [FlameOutlet.Default];

    /// <summary>The neutral base appearance.</summary>
    public FlameStyle()
    {
        // Every preset starts from these values and overrides only what it names. A field a preset
        // leaves out keeps the value set here. For example, every fuel preset keeps Spreading 1.0
        // and SpikeTip 0.3, and every preset except Ion keeps Flicker 1.0.
        CoolColor = FlameColor.Rgb(1.0f, 0.45f, 0.1f); HotColor = FlameColor.Rgb(1.0f, 0.95f, 0.75f);
        EdgeSoftness = 1.6; Spreading = 1.0; RadialFlatness = 1.0; Turbulence = 1.0; VacuumGlow = 1.0;
        CoreWidth = 0.55; ShockStrength = 0.35; ShockSpacing = 2.0; Distort = 0.14; Flicker = 1.0;
        Temperature = 0.6; ExpansionRatio = 8; Aperture = 5; Intensity = 1.0;
        Swirl = 0.14; SwirlSpeed = 3.1; ScrollSpeed = 2.4;
        SwirlScale = 5.2; SwirlStart = 0.3;
        TailPower = 1.8; VacuumLengthBoost = 1.5;
        Afterburn = 0.5; Opacity = 0.4; MachDisk = 1.0;
        SootFilm = 0; SpikeTip = 0.3; Smoke = 1.0;
        // PulseInterval 0 keeps the base continuous, so IsPulsed is false. PulseLength, PulseFloor
        // and PulseOffset only matter once a style sets an interval above zero.
        PulseInterval = 0; PulseLength = 1.0; PulseFloor = 0.3; PulseOffset = 0;
        DrawOverParts = false;
        // Null means the part's own PartDef.FuelType describes the exhaust.
        Exhaust = null;
        // Keep this as Array.Empty rather than a new empty array. LookOnly tests for that exact
        // instance by reference, so any other empty list would make it copy the record needlessly.
        // It must also never be null, because Plumes reads Outlets.Count and AnyPulsed enumerates
        // Outlets.
        Outlets = Array.Empty<FlameOutlet>();
    }

    /// <summary>
    /// Static fields initialise in textual order, so every preset is built before any call to
    /// ForFuel can read it. A preset initialiser that read another preset declared below it would
    /// see null.
    /// </summary>
    private static readonly FlameStyle HydroloxPreset = BuildForFuel(FuelType.Hydrolox);
    private static readonly FlameStyle MethaloxPreset = BuildForFuel(FuelType.Methalox);
    private static readonly FlameStyle HypergolicPreset = BuildForFuel(FuelType.Hypergolic);
    private static readonly FlameStyle SolidPreset = BuildForFuel(FuelType.Solid);
    private static readonly FlameStyle IonPreset = BuildForFuel(FuelType.Ion);
    private static readonly FlameStyle NuclearPreset = BuildForFuel(FuelType.Nuclear);
    /// <summary>
    /// FuelType.Kerolox has no case in BuildForFuel. It takes the default branch, which is also the
    /// branch any unlisted fuel reaches.
    /// </summary>
    private static readonly FlameStyle KeroloxPreset = BuildForFuel(FuelType.Kerolox);
    /// <summary>Cold gas: pale and faint.</summary>
    private static readonly FlameStyle RcsPreset = new()
    {
        CoolColor = FlameColor.Rgb(0.95f, 0.88f, 0.82f), HotColor = FlameColor.Rgb(1.0f, 0.97f, 0.92f),
        EdgeSoftness = 2, CoreWidth = 0.45, ShockStrength = 0, Distort = 0.35, Temperature = 0.15,
        ExpansionRatio = 60, Aperture = 2, Intensity = 1.0, Swirl = 0.5, SwirlSpeed = 7, SwirlScale = 14,
        SwirlStart = 0.12, ScrollSpeed = 2.4, Flicker = 0, TailPower = 1.1, VacuumLengthBoost = 1.6, Afterburn = 0,
        Opacity = 0.16, MachDisk = 0,
    };
}
