using System;
using System.Collections.Generic;
using GarleZa.Core.Scripting;

namespace GarleZa.Core.Hud;

/// <summary>The display-unit ids a widget's unit= option may name: each
/// quantity's own SI base (m, m/s, m/s2, s, kg, N, Pa, deg, and deg/s) plus
/// scaled units of the same quantity. A requested unit on the SAME quantity
/// converts the canonical physical value into its scale at render, so the
/// model layer's physical values stay canonical.</summary>
public static class HudDisplayUnits
{
    /// <summary>(id, quantity, factor from the canonical SI base, display
    /// suffix).</summary>
    private static readonly (string Id, ProgramUnit Quantity, double Factor, string Suffix)[] Table =
    {
        ("m", ProgramUnit.Metres, 1d, " m"),
        ("km", ProgramUnit.Metres, 1d / 1000d, " km"),
        ("Mm", ProgramUnit.Metres, 1d / 1e6, " Mm"),
        ("m/s", ProgramUnit.MetresPerSecond, 1d, " m/s"),
        ("km/s", ProgramUnit.MetresPerSecond, 1d / 1000d, " km/s"),
        ("m/s2", ProgramUnit.MetresPerSecondSquared, 1d, " m/s²"),
        ("g", ProgramUnit.MetresPerSecondSquared, 1d / 9.80665d, " g"),
        ("s", ProgramUnit.Seconds, 1d, " s"),
        ("min", ProgramUnit.Seconds, 1d / 60d, " min"),
        ("h", ProgramUnit.Seconds, 1d / 3600d, " h"),
        ("kg", ProgramUnit.Kilograms, 1d, " kg"),
        ("t", ProgramUnit.Kilograms, 1d / 1000d, " t"),
        ("N", ProgramUnit.Newtons, 1d, " N"),
        ("kN", ProgramUnit.Newtons, 1d / 1000d, " kN"),
        ("Pa", ProgramUnit.Pascals, 1d, " Pa"),
        ("kPa", ProgramUnit.Pascals, 1d / 1000d, " kPa"),
        ("deg", ProgramUnit.Radians, 360d / (2d * Math.PI), "°"),
        ("deg/s", ProgramUnit.RadiansPerSecond, 360d / (2d * Math.PI), "°/s"),
        ("%", ProgramUnit.Fraction, 100d, "%"),
    };

    /// <summary>Every registered display-unit id.
    /// </summary>
    public static IEnumerable<string> Ids
    {
        get
        {
            // Yields ids in table order.
            foreach (var entry in Table)
            {
                yield return entry.Id;
            }
        }
    }

    /// <summary>Whether an id is a registered display unit.</summary>
    public static bool IsKnown(string id) => IndexOf(id) >= 0;

    /// <summary>A display unit's quantity (the unit the SI base belongs
    /// to): the check that a UNIT override must share its widget's
    /// quantity. Null for an unknown id.</summary>
    public static ProgramUnit? BaseUnit(string id)
    {
        var index = IndexOf(id);
        return index < 0 ? null : Table[index].Quantity;
    }

    /// <summary>Converts one canonical SI value into a display unit,
    /// returning its suffix. Only when <paramref name="unit"/> is the
    /// display unit's quantity and <paramref name="id"/> is registered:
    /// otherwise the value comes back unchanged with an empty suffix
    /// and the result is false.</summary>
    public static bool TryConvert(double si, ProgramUnit unit, string id, out double value, out string suffix)
    {
        var index = IndexOf(id);
        // A registered id of another quantity is refused too. "km" on a Velocity value returns
        // false and leaves the value as it was.
        if (index >= 0 && Table[index].Quantity == unit)
        {
            // Scales from canonical SI, e.g. 12500 m with "km" gives 12.5 km, and 0.42 with "%"
            // gives 42. Angles are radians, so 1 with "deg" gives about 57.3°.
            value = si * Table[index].Factor;
            suffix = Table[index].Suffix;
            return true;
        }

        value = si;
        suffix = "";
        return false;
    }

    private static int IndexOf(string id)
    {
        // A null id counts as unknown, so IsKnown is false, BaseUnit is null and TryConvert passes
        // the value through.
        if (id is null)
        {
            return -1;
        }

        for (var i = 0; i < Table.Length; i++)
        {
            // Ordinal and case-sensitive: "KM" is not known, and "Mm" and "m" stay distinct.
            if (string.Equals(Table[i].Id, id, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }
}
