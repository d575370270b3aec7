using System;

namespace GarleZa.Core.Bodies;

/// <summary>
/// One rock's random traits.
/// </summary>
/// <param name="Offset">Offset in 0.1..0.9.</param>
/// <param name="SizeMetres">Plan-view radius along the surface.</param>
/// <param name="TiltRad">Lean off the surface normal, signed, radians.</param>
/// <param name="Brightness">0.85..1.1 shading, so rocks do not all share a face's brightness.</param>
/// <param name="Shape">Which pooled shape.</param>
/// <param name="Flip">Whether the rock is mirrored.</param>
public readonly struct SurfaceRockInstance(
    double offset,
    double sizeMetres,
    double tiltRad,
    double brightness,
    int shape,
    bool flip)
{
    public readonly double Offset = offset;
    public readonly double SizeMetres = sizeMetres;
    public readonly double TiltRad = tiltRad;
    public readonly double Brightness = brightness;
    public readonly int Shape = shape;
    public readonly bool Flip = flip;
}

/// <summary>
/// Deterministic surface rock scatter: each candidate cell around a body
/// holds at most one rock.
/// </summary>
/// <remarks>
/// <para><b>Stateless and deterministic.</b> Every quantity here is a function
/// of <c>(seed, cell)</c>, so the same body always gives the same scatter.
/// Nothing persists and nothing depends on the view.</para>
/// </remarks>
public static class SurfaceRocks
{
    /// <summary>
    /// Chance a candidate cell holds a rock.
    /// </summary>
    public const double PresenceProbability = 0.55;

    /// <summary>
    /// How many candidate cells circle the body; at least 8.
    /// </summary>
    public static long CellCount(BodyRocks spec, double bodyRadius)
    {
        // Density is clamped to [1e-4, 10] so spacing is finite. Spacing divides the presence
        // chance by density, so density 0.4 gives 1.375 m, and a 100 m body gets round(628.3 /
        // 1.375) = 457 cells.
        var density = Math.Clamp(spec.Density, 1e-4, 10.0);
        var desiredSpacing = PresenceProbability / density;
        return Math.Max((long)Math.Round(2.0 * Math.PI * bodyRadius / desiredSpacing), 8);
    }

    /// <summary>
    /// One rock's random traits, in a range that never references another rock.
    /// Returns false when the cell holds nothing.
    /// </summary>
    /// <param name="cellCount">As <see cref="CellCount"/>.</param>
    /// <param name="shapeCount">Size of the shape pool; the instance indexes it.</param>
    public static bool TryInstance(BodyRocks spec, long cellCount, long cell, int shapeCount,
        out SurfaceRockInstance rock)
    {
        // Any cell, including a negative one, wraps into [0, cellCount), e.g. -1 becomes cellCount
        // - 1, so going round the body repeats the same rocks.
        var cellIndex = cell % cellCount;
        if (cellIndex < 0)
            cellIndex += cellCount;
        // The low 28 bits are hashed as x and the bits above go into the seed, so very high cell
        // indices still differ.
        var lowIndex = (int)(cellIndex & 0xFFFFFFFL);
        var seed = (int)(cellIndex >> 28) ^ spec.Seed;
        if (Hash01(lowIndex, seed, 1) >= PresenceProbability)
        {
            rock = default;
            return false;
        }

        var size = spec.MinSizeMetres + (spec.MaxSizeMetres - spec.MinSizeMetres)
            * Math.Pow(Hash01(lowIndex, seed, 2), Math.Max(spec.SizeBias, 0.1));
        var offset = 0.1 + Hash01(lowIndex, seed, 3) * 0.8;
        // Tilt is symmetric about the normal, with its limit clamped to [0, 1.2].
        var tilt = (Hash01(lowIndex, seed, 4) - 0.5) * 2.0 * Math.Clamp(spec.MaxTiltRad, 0, 1.2);
        var brightness = 0.85 + Hash01(lowIndex, seed, 5) * 0.25;
        // Hash01 can return exactly 1, so the modulo keeps the index below shapeCount.
        var shape = shapeCount > 0
            ? (int)(Hash01(lowIndex, seed, 6) * shapeCount) % shapeCount
            : 0;
        var flip = Hash01(lowIndex, seed, 7) > 0.5;
        rock = new SurfaceRockInstance(offset, size, tilt, brightness, shape, flip);
        return true;
    }

    /// <summary>
    /// A value in [0, 1] that is a pure function of its arguments, so two rocks
    /// never need to be generated together. The FNV offset basis mixed with a
    /// salt and run through an integer finaliser. The salt number is the
    /// role's identity: changing one changes only that trait, so a body that
    /// kept its seed keeps every rock it already has.
    /// </summary>
    private static double Hash01(int x, int y, int salt)
    {
        // Multiplications wrap through the unchecked casts instead of throwing.
        var hash = 2166136261u ^ (uint)(salt * unchecked((int)0x9E3779B9));
        hash ^= (uint)(x * unchecked((int)0x85EBCA6B));
        hash = (hash << 13) | (hash >> 19);
        hash ^= (uint)(y * unchecked((int)0xC2B2AE35));
        hash ^= hash >> 16;
        hash *= 0x7FEB352Du;
        hash ^= hash >> 15;
        hash *= 0x846CA68Bu;
        hash ^= hash >> 16;
        // Dividing by 2^32 - 1 makes 1.0 reachable.
        return hash / 4294967295.0;
    }
}
