using GarleZa.Core.Rocket.Blueprint;
using System;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// The balloon's gas accounting.
///
/// Ideal gas: n = P * fill * V / (R * T_ref), with P the 101.325 kPa
/// reference pressure, T_ref 288.15 K, R 8.31446 J/(mol*K). The envelope is a spheroid of the
/// balloon's width and envelope height.
/// Helium's molar mass is 4.0026 g/mol, hydrogen's 2.01588 g/mol.
/// </summary>
public static class BalloonGas
{
    public const double ReferencePressurePa = 101325;
    public const double ReferenceTemperatureK = 288.15;
    public const double HeliumMolarMassKgPerMol = 4.0026e-3;
    public const double HydrogenMolarMassKgPerMol = 2.01588e-3;

    /// <summary>A freshly built balloon is fully inflated.</summary>
    public const double DefaultFill = 1;

    /// <summary>The molar mass of the balloon's <see cref="LiftingGas"/>: hydrogen's for Hydrogen, helium's otherwise.</summary>
    public static double MolarMass(LiftingGas gas)
        => gas == LiftingGas.Hydrogen ? HydrogenMolarMassKgPerMol : HeliumMolarMassKgPerMol;

    /// <summary>
    /// A non-finite fill reads as full. Finite fills are clamped to [0.01, 1], so fill alone never
    /// empties the envelope.
    /// </summary>
    public static double ClampFill(double fill) => double.IsFinite(fill)
        ? Math.Clamp(fill, 0.01, DefaultFill) : DefaultFill;

    /// <summary>
    /// An unset fill means fully inflated.
    /// </summary>
    public static double Fill(GridPart part) => ClampFill(part.BalloonFillFraction ?? DefaultFill);

    /// <summary>The envelope volume of a placed balloon, from its effective size in metres.</summary>
    public static double EnvelopeVolume(PartDef def, GridPart part)
    {
        // A part with no balloon spec has no envelope.
        var spec = def.Balloon;
        if (spec == null)
            return 0;
        var (widthM, heightM) = PartOrientation.EffectiveMetres(def, part);
        return EnvelopeVolume(widthM, heightM, spec.EnvelopeHeightFraction);
    }

    /// <summary>Spheroid envelope volume: (pi/6)*width^2*(height*fraction), in any consistent unit.</summary>
    public static double EnvelopeVolume(double widthMetres, double heightMetres, double envelopeHeightFraction)
    {
        // Zero or negative size gives 0, never a negative volume. Width 2 m, height 3 m and
        // fraction 0.5 give π/6 × 4 × 1.5 = π ≈ 3.14 m³.
        double sphereumHeight = heightMetres * Math.Clamp(envelopeHeightFraction, 0, 1);
        return widthMetres <= 0 || sphereumHeight <= 0
            ? 0
            : Math.PI / 6 * widthMetres * widthMetres * sphereumHeight;
    }

    /// <summary>
    /// Moles of lift gas in the envelope: n = P_ref * fill * V / (R * T_ref), with R * T_ref
    /// = 2395.812403420856 J/mol.
    /// </summary>
    public static double Moles(double envelopeVolume, double fill) => ClampFill(fill) * envelopeVolume
        * ReferencePressurePa / 2395.812403420856;

    /// <summary>
    /// The divisor is R × T_ref (8.31446 × 288.15). A full 1 m³ envelope holds 101325 / 2395.81 ≈
    /// 42.3 mol.
    /// </summary>
    public static double Moles(PartDef def, GridPart part) => Moles(EnvelopeVolume(def, part), Fill(part));

    /// <summary>
    /// 42.3 mol of helium weighs about 0.169 kg, and the same volume of hydrogen about half that.
    /// </summary>
    public static double GasMass(PartDef def, GridPart part)
        => def.Balloon == null ? 0 : Moles(def, part) * MolarMass(part.BalloonGas);

    /// <summary>A balloon's dry mass as placed: <see cref="PartDef.DryMass"/> plus a full envelope of helium.</summary>
    public static double PlacedDryMass(PartDef def)
    {
        // This uses catalogue width and height, full fill and helium, whatever gas, fill or
        // orientation the placed part later takes.
        var spec = def.Balloon;
        return def.DryMass + (spec == null
            ? 0
            : Moles(EnvelopeVolume(def.Width, def.Height, spec.EnvelopeHeightFraction), DefaultFill)
              * MolarMass(LiftingGas.Helium));
    }

    /// <summary>Air mass one balloon displaces: envelope-limited (a floating envelope cannot out-weigh its own volume) until its internal gas alone accounts for that much air.</summary>
    public static double DisplacedAirMass(double envelopeVolume, double moles, double airDensity, double airMolarMass)
        => airDensity <= 0 || airMolarMass <= 0 || moles <= 0
            ? 0
            : Math.Min(envelopeVolume * airDensity, moles * airMolarMass);

    /// <summary>How much of the envelope volume the balloon's gas alone accounts for, capped at 1: the visible fill signal.</summary>
    /// <remarks>
    /// Against the live ambient density and molar mass: with no air to measure against, a
    /// balloon that holds any gas reads full.
    /// </remarks>
    public static double InflatedFraction(double envelopeVolume, double moles, double airDensity, double airMolarMass)
    {
        // An empty envelope or gasless balloon reads 0 before the air check, so only a balloon
        // with gas reads full in vacuum.
        if (envelopeVolume <= 0 || moles <= 0)
            return 0;
        return airDensity <= 0 || airMolarMass <= 0
            ? 1
            : Math.Min(1, moles * airMolarMass / (airDensity * envelopeVolume));
    }

    /// <summary>The envelope's bluff drag: the catalogue coefficient times pi/4 times the envelope's effective width in metres.</summary>
    public static double BluffDragCoefficient(PartDef def, GridPart part)
    {
        // Non-balloon parts keep their plain catalogue coefficient.
        if (def.Balloon == null)
            return def.DragCoefficient;
        double widthMetres = PartOrientation.EffectiveMetres(def, part).Item1;
        // A negative effective width gives zero drag rather than a negative coefficient.
        return def.DragCoefficient * Math.PI / 4 * Math.Max(widthMetres, 0);
    }
}
