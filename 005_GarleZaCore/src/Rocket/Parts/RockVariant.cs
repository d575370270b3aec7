using System.Globalization;
using System.Runtime.CompilerServices;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// An id can carry a rock's own size and mass instead of the catalogue
/// default, so rock of every size exists without registering a part per size.
///
/// Format: <c>{baseId}~s{size}~m{mass}</c>. Size and mass are culture-invariant
/// decimals in the round-trip format (<c>R</c>).
/// <c>rock_large0~s1.5~m7000</c> is a 1.5 m, 7000 kg variant of
/// <c>rock_large0</c>.
/// </summary>
public static class RockVariant
{
    /// <summary>
    /// TryParse takes everything before the first separator as the base and demands exactly two
    /// separators, so a base id containing this character gives an id that does not parse back.
    /// </summary>
    public const char Separator = '~';

    /// <summary>
    /// A size or mass comfortably past anything real, so a stray parse cannot
    /// decide a rock's size.
    /// </summary>
    public const double MaxSizeMetres = 20000;

    public const double MaxMassKg = 1e18;

    /// <summary>
    /// The longest side: the scale key for a rock.
    /// </summary>
    public static double LongestSide(PartDef def) => Math.Max(def.Width, def.Height);

    public static bool IsValidSize(double metres)
        => double.IsFinite(metres) && metres > 0 && metres <= MaxSizeMetres;

    public static bool IsValidMass(double kg)
        => double.IsFinite(kg) && kg > 0 && kg <= MaxMassKg;

    /// <summary>
    /// The id for a rock of this size and mass. When both match the base the
    /// plain catalogue id comes back: a part that is what the catalogue says is
    /// a catalogue part.
    /// </summary>
    public static string IdFor(PartDef basePart, double? sizeMetres, double? massKg)
    {
        var size = sizeMetres ?? LongestSide(basePart);
        var mass = massKg ?? basePart.DryMass;
        // Exact double equality: a size that differs from the base only by rounding still yields a
        // variant id.
        if (size == LongestSide(basePart) && mass == basePart.DryMass) return basePart.Id;
        // Invariant culture keeps the decimal point a '.', and R parses back to the same double,
        // so the id round-trips; a 1.5 m, 7000 kg rock gives "~s1.5~m7000".
        return string.Create(CultureInfo.InvariantCulture, $"{basePart.Id}{Separator}s{size:R}{Separator}m{mass:R}");
    }

    /// <summary>
    /// Whether this id names a variant and what it names. Shape-checks only:
    /// whether the base exists and is a rock is the caller's question, not a
    /// string's.
    /// </summary>
    public static bool TryParse(string id, out string baseId, out double sizeMetres, out double massKg)
    {
        baseId = "";
        sizeMetres = 0;
        massKg = 0;

        var first = id.IndexOf(Separator);
        // Zero rejects an empty base id; -1 means there is no separator at all.
        if (first <= 0) return false;

        var second = id.IndexOf(Separator, first + 1);
        // Exactly two separators; a third anywhere after the second rejects the id.
        if (second < 0 || id.IndexOf(Separator, second + 1) >= 0) return false;

        var size = id.AsSpan(first + 1, second - first - 1);
        var mass = id.AsSpan(second + 1);
        if (size.Length < 2 || size[0] != 's' || mass.Length < 2 || mass[0] != 'm') return false;

        // Float style also admits exponents, so "m1e18" parses; NaN, infinities and out-of-range
        // values fail the validity checks.
        if (!double.TryParse(size[1..], NumberStyles.Float, CultureInfo.InvariantCulture, out sizeMetres)
            || !double.TryParse(mass[1..], NumberStyles.Float, CultureInfo.InvariantCulture, out massKg)
            || !IsValidSize(sizeMetres) || !IsValidMass(massKg))
            return false;

        baseId = id[..first];
        return true;
    }

    // --- materialisation ---------------------------------------------------

    private static readonly object Gate = new();

    /// <summary>Per id, null for an id that does not resolve, so a bad rock asks
    /// once. Keyed on the variant id, so rock of another size is another entry.</summary>
    private static readonly Dictionary<string, PartDef> Derived = new(StringComparer.Ordinal);

    private static int _derivedGeneration = -1;

    /// <summary>
    /// Resolve a variant id to a part: the base natural object, scaled uniformly
    /// to the id's size and carrying the id's own mass. Cleared whenever the
    /// catalogue's generation changes.
    /// </summary>
    internal static PartDef? Resolve(string id)
    {
        // Plain ids are turned away before taking the lock and are never cached.
        if (id.IndexOf(Separator) < 0) return null;
        lock (Gate)
        {
            // Checked before the lookup so a part derived from an earlier catalogue is never
            // returned.
            if (_derivedGeneration != PartCatalog.Generation)
            {
                Derived.Clear();
                _derivedGeneration = PartCatalog.Generation;
            }
            if (Derived.TryGetValue(id, out var known)) return known;

            PartDef? part = null;
            // A zero longest side would make Derive's factor infinite, so such a base resolves to
            // null.
            if (TryParse(id, out var baseId, out var size, out var mass)
                && PartCatalog.TryById(baseId) is { NaturalObject: true } basePart
                && LongestSide(basePart) > 0)
                part = Derive(basePart, id, size, mass);

            // Misses are stored too, as null.
            Derived[id] = part;
            return part;
        }
    }

    /// <summary>
    /// The derivation itself: a copy of the base under the new id, with no
    /// aliases, its footprint, collider and centre of mass scaled by the size
    /// over the base's longest side, and the given mass.
    /// </summary>
    public static PartDef Derive(PartDef basePart, string id, double sizeMetres, double massKg)
    {
        // Callers must pass a base with a positive longest side. A 1.0 × 0.8 m base at size 1.5
        // gives factor 1.5 and a 1.5 × 1.2 m part.
        var factor = sizeMetres / LongestSide(basePart);
        return new PartDef(basePart)
        {
            Id = id,
            Aliases = [],
            Width = basePart.Width * factor,
            Height = basePart.Height * factor,
            DryMass = massKg,
            Collider = Scale(basePart.Collider, factor),
            CentreOfMassOffset = basePart.CentreOfMassOffset is { } com
                ? new Vec2D(com.X * factor, com.Y * factor)
                : null,
        };
    }

    private static PartColliderSpec? Scale(PartColliderSpec? collider, double factor)
    {
        if (collider is null) return null;
        var polygons = new List<PartColliderPolygon>(collider.Polygons.Count);
        foreach (var polygon in collider.Polygons)
        {
            // Fresh arrays, so the base part's collider points are left as they were.
            var points = new Vec2D[polygon.Points.Count];
            for (var i = 0; i < points.Length; i++)
                points[i] = new Vec2D(polygon.Points[i].X * factor, polygon.Points[i].Y * factor);
            polygons.Add(new PartColliderPolygon { Points = points });
        }
        return new PartColliderSpec { Polygons = polygons };
    }
}
