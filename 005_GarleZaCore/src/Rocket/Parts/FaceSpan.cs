using System;
using System.Linq;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// A stretch of a cube's face along one of its sides.
///
/// <para>Zero to zero means none of the face. Zero to infinity means all of it. A finite window is
/// just that stretch, in metres along the side.</para>
/// </summary>
public readonly record struct FaceSpan(double From, double To)
{
    /// <summary>
    /// Below this a difference is treated as rounding, not geometry.
    /// </summary>
    public const double Tolerance = 1e-6;

    public static readonly FaceSpan None = new(0, 0);
    public static readonly FaceSpan Whole = new(0, double.PositiveInfinity);

    /// <summary>
    /// The comparisons are exact, so None and Whole are recognised only by their exact sentinel
    /// values.
    /// </summary>
    public bool IsNone => From == 0 && To == 0;
    public bool IsWhole => From == 0 && double.IsPositiveInfinity(To);

    public double Length => To - From;

    /// <summary>
    /// A finite span needs From at least zero and To strictly above it. Only (0, 0) may be empty.
    /// </summary>
    public bool IsValid =>
        IsNone || IsWhole ||
        (double.IsFinite(From) && double.IsFinite(To) && From >= 0 && To > From);

    /// <summary>
    /// Whole is returned as is, so a factor of zero cannot turn its infinite end into NaN.
    /// </summary>
    public FaceSpan Scaled(double factor) => IsWhole ? Whole : new(From * factor, To * factor);

    /// <summary>The span as fractions of a side, for the renderers.</summary>
    public (double Lo, double Hi) Fractions(double sideMetres)
    {
        // A zero, negative or NaN side gives the full range.
        if (!(sideMetres > 0)) return (0, 1);
        return (Math.Clamp(From / sideMetres, 0, 1), Math.Clamp(To / sideMetres, 0, 1));
    }

    /// <summary>Covers the whole side, to within <see cref="Tolerance"/>.</summary>
    public bool CoversWhole(double sideMetres) => From <= Tolerance && To >= sideMetres - Tolerance;

    /// <summary>What a span means against a side: validity, clamping, and the two special cases.</summary>
    public static FaceSpan? Normalized(FaceSpan? span, double sideMetres)
    {
        if (span is { IsNone: true }) return None;
        if (span is { IsWhole: true }) return Whole;
        // A null or invalid span, or a side that is not positive, gives null. None and Whole still
        // pass.
        if (span is not { IsValid: true } s || !(sideMetres > 0)) return null;

        // The span is clipped to the side. On a 2 m side, (1.5, 3) becomes (1.5, 2), while (2.5,
        // 3) collapses and yields null.
        var clipped = new FaceSpan(Math.Min(s.From, sideMetres), Math.Min(s.To, sideMetres));
        if (clipped.Length <= Tolerance) return null;
        return clipped.CoversWhole(sideMetres) ? Whole : clipped;
    }
}
