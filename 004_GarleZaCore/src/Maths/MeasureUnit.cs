using System;
using System.Collections.Generic;

namespace GarleZa.Core.Maths;

/// <summary>
/// A display unit carried as an affine map from the canonical SI value:
/// <c>displayed = (si - Offset) / Factor</c>. The offset covers units that are
/// only affine, not linear, so a Celsius edit reaches the same SI value a
/// kelvin one does.
/// </summary>
public readonly record struct MeasureUnit(string Symbol, double Factor, double Offset = 0.0)
{
    /// <summary>Converts a displayed value to SI units.</summary>
    public double ToSi(double displayed) => displayed * Factor + Offset;

    /// <summary>The SI value, expressed in this unit.</summary>
    public double FromSi(double si) => (si - Offset) / Factor;
}

/// <summary>
/// The display units offered for each quantity, in display order.
/// <para>
/// Only a practical set is listed rather than every representation, which is why
/// <c>min</c> and <c>h</c> are here for time while <c>ms</c> is not.
/// </para>
/// </summary>
public static class MeasureUnits
{
    /// <summary>
    /// The astronomical unit, 149&#160;597&#160;870&#160;700&#160;m exactly
    /// (IAU 2012 Resolution&#160;B2).
    /// </summary>
    public const double AstronomicalUnitMetres = 149_597_870_700.0;

    /// <summary>
    /// Standard gravity, <c>g&#8320;</c>: 9.80665&#160;m/s&#178; exactly. It converts a G-load
    /// to the metres per second squared an acceleration field is stored in. It is not the
    /// local gravity a trajectory computes.
    /// </summary>
    public const double StandardGravity = 9.806_65;

    /// <summary>
    /// The selectable units for a quantity, in display order. Every list starts with the
    /// SI entry, whose symbol is the wire form and whose factor is <c>1</c>.
    /// </summary>
    public static IReadOnlyList<MeasureUnit> UnitsFor(MeasureQuantity quantity) => quantity switch
    {
        MeasureQuantity.Length => Length,
        MeasureQuantity.Mass => Mass,
        MeasureQuantity.Time => Time,
        MeasureQuantity.Speed => Speed,
        MeasureQuantity.Acceleration => Acceleration,
        MeasureQuantity.Density => Density,
        MeasureQuantity.Angle => Angle,
        MeasureQuantity.AngularRate => AngularRate,
        MeasureQuantity.Temperature => Temperature,
        MeasureQuantity.Pressure => Pressure,
        MeasureQuantity.TemperatureGradient => TemperatureGradient,
        MeasureQuantity.Viscosity => Viscosity,
        MeasureQuantity.HeatTransfer => HeatTransfer,
        _ => Length,
    };

    /// <summary>The quantity's SI unit &#8212; the entry the wire carries.</summary>
    public static MeasureUnit Si(MeasureQuantity quantity) => UnitsFor(quantity)[0];

    /// <summary>
    /// The unit a quantity shows until another is chosen. Every quantity shows its
    /// SI unit first, except angles and angular rates, which show degrees.
    /// </summary>
    public static int DefaultIndex(MeasureQuantity quantity) =>
        quantity is MeasureQuantity.Angle or MeasureQuantity.AngularRate ? 1 : 0;

    /// <summary>
    /// The next unit of a quantity after the one at <paramref name="current"/>,
    /// wrapping &#8212; so one command steps every quantity the same way.
    /// </summary>
    public static int NextIndex(MeasureQuantity quantity, int current)
    {
        // An empty list would make the modulo divide by zero, so it yields 0 instead.
        int count = UnitsFor(quantity).Count;
        // Adding count before the step keeps a negative index in range: with four units, current
        // -1 gives (-1 + 4 + 1) % 4 = 0, and current 3 wraps back to 0.
        return count == 0 ? 0 : (current % count + count + 1) % count;
    }

    /// <summary>
    /// Index 0 of every list is what Si returns, so the SI entry must stay first with factor 1.
    /// </summary>
    private static readonly MeasureUnit[] Length =
    {
        new("m", 1.0),
        new("km", 1_000.0),
        new("Mm", 1_000_000.0),
        new("AU", AstronomicalUnitMetres),
    };

    private static readonly MeasureUnit[] Mass =
    {
        new("kg", 1.0),
        new("t", 1_000.0),
    };

    private static readonly MeasureUnit[] Time =
    {
        new("s", 1.0),
        new("min", 60.0),
        new("h", 3_600.0),
        new("d", 86_400.0),
    };

    /// <summary>
    /// 36 km/h times 1/3.6 gives 10 m/s in SI.
    /// </summary>
    private static readonly MeasureUnit[] Speed =
    {
        new("m/s", 1.0),
        new("km/h", 1.0 / 3.6),
        new("km/s", 1_000.0),
    };

    private static readonly MeasureUnit[] Acceleration =
    {
        new("m/s²", 1.0),
        new("g", StandardGravity),
    };

    private static readonly MeasureUnit[] Density =
    {
        new("kg/m³", 1.0),
        new("g/cm³", 1_000.0),
    };

    /// <summary>
    /// DefaultIndex shows index 1 for angles, so degrees must stay second in this list.
    /// </summary>
    private static readonly MeasureUnit[] Angle =
    {
        new("rad", 1.0),
        new("°", Math.PI / 180.0),
    };

    /// <summary>
    /// As with Angle, DefaultIndex shows index 1 here, so °/s must stay second.
    /// </summary>
    private static readonly MeasureUnit[] AngularRate =
    {
        new("rad/s", 1.0),
        new("°/s", Math.PI / 180.0),
    };

    /// <summary>
    /// ToSi(25) in °C is 25 + 273.15 = 298.15 K; FromSi(0) in °C is -273.15.
    /// </summary>
    private static readonly MeasureUnit[] Temperature =
    {
        new("K", 1.0),
        // Same slope as kelvin, shifted by the offset.
        new("°C", 1.0, 273.15),
    };

    private static readonly MeasureUnit[] Pressure =
    {
        new("Pa", 1.0),
        new("kPa", 1_000.0),
        new("bar", 100_000.0),
        new("atm", 101_325.0),
    };

    /// <summary>
    /// 6.5 K/km is stored as 6.5 × 0.001 = 0.0065 K/m.
    /// </summary>
    private static readonly MeasureUnit[] TemperatureGradient =
    {
        new("K/m", 1.0),
        new("K/km", 1.0 / 1_000.0),
    };

    private static readonly MeasureUnit[] Viscosity =
    {
        new("Pa·s", 1.0),
        new("mPa·s", 1.0 / 1_000.0),
    };

    /// <summary>
    /// With a single entry, NextIndex always returns 0 for this quantity.
    /// </summary>
    private static readonly MeasureUnit[] HeatTransfer =
    {
        new("W/m²K", 1.0),
    };
}
