using System;
using System.Runtime.CompilerServices;
#pragma warning disable IDE0059
namespace GarleZa.Core.Rocket.Decal.Paint;
/// <summary>
/// Analytic sweep of a soft round dab along a stroke. The kernel g(x) is turned into additive
/// depth G(x) = −ln(1 − Alpha·g(x)), capped at LMax, and integrated once per row across the
/// column, so the depth at any offset v costs O(1) table lookups instead of stamping dabs.
/// Depth is normalised by 1/(2·spacing); Alpha01 maps depth back to coverage 1 − e^(−depth).
/// </summary>
public sealed class SweepProfile
{
    public const int AlphaSteps = 64;
    const int TauSamples = 128;

    // Largest depth the kernel produces: flow at or above 1 − e^(−LMax) maps to LMax.
    public const double LMax = 6.25;
    public const double HardHardness = 0.999;
    const int ExpLutSize = 2048;
    static readonly float[] ExpLut = BuildExpLut();

    readonly float[] _cum;
    readonly float[] _full;
    readonly int _nv;
    readonly double _gHard;
    /// <summary>1/(2s) folded into the normaliser once instead of dividing inside the build loop.</summary>
    readonly double _invTwoSpacing;

    public SweepProfile(double hardness, double alpha, double spacing)
    {
        Hardness = Math.Clamp(hardness, 0, 1);
        Alpha = Math.Clamp(alpha, 0, 1);
        // The floor keeps 1/(2·spacing) at or below 50.
        Spacing = Math.Max(spacing, 0.01);
        _invTwoSpacing = 1.0 / (2.0 * Spacing);

        // At hardness ≥ 0.999 the depth is G(0) times chord length, so no tables are built.
        Hard = Hardness >= HardHardness;
        _gHard = G(0);

        if (Hard)
        {
            _cum = System.Array.Empty<float>();
            _full = System.Array.Empty<float>();
            _nv = 0;
            double reach = 2.0 * Spacing * LMax / Math.Max(_gHard, 1e-9);
            // Depth along a chord of length L is G(0)·L/(2s). The full column is 2√(1−v²) long and
            // the half column √(1−v²). With G(0) = LMax and spacing 0.5, reach = 1, giving
            // VSatFull ≈ 0.866 and VSatHalf = 0.
            VSatFull = reach <= 2 ? Math.Sqrt(Math.Max(0, 1 - reach / 2 * (reach / 2))) : -1;
            VSatHalf = reach <= 1 ? Math.Sqrt(Math.Max(0, 1 - reach * reach)) : -1;
        }
        else
        {
            // Grid density grows as 8/(1−Hardness), clamped to AlphaSteps..1024 rows.
            double steep = 8.0 / Math.Max(1 - Hardness, 0.001);
            // Hardness 0.5 gives 16, raised to 64 rows. 0.99 gives 800. 0.995 gives 1600, capped
            // at 1024.
            _nv = Math.Clamp((int)Math.Ceiling(steep), AlphaSteps, 1024);
            _cum = new float[(_nv + 1) * (TauSamples + 1)];
            _full = new float[_nv + 1];
            Build();
            VSatFull = FindSaturation(full: true);
            VSatHalf = FindSaturation(full: false);
        }
    }

    public double Hardness { get; }
    public double Alpha { get; }
    public double Spacing { get; }
    public bool Hard { get; }

    /// <summary>The full column's depth has reached LMax for v up to this; −1 when it never does.</summary>
    public double VSatFull { get; }

    /// <summary>Same as VSatFull for the half column from τ = 0 onward.</summary>
    public double VSatHalf { get; }

    /// <summary>
    /// Depth at offset v of the column running from −tauBehind to tauAhead. v ≥ 1 −> 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public double Depth(double v, double tauBehind, double tauAhead)
    {
        if (v >= 1 || tauBehind + tauAhead <= 0) return 0;

        if (Hard)
        {
            double len = Math.Sqrt(1 - v * v);
            double spliced = Math.Min(tauAhead, len) + Math.Min(tauBehind, len);
            return spliced <= 0 ? 0 : G(0) * spliced * _invTwoSpacing;
        }

        double t = v * _nv;
        int j = (int)t;
        // Guards j + 1, which must stay within the nv + 1 rows.
        if (j >= _nv) return 0;
        double f = t - j;

        // Both ends past the disc: the full column.
        if (tauBehind >= 1 && tauAhead >= 1)
            return _full[j] + (_full[j + 1] - _full[j]) * f;

        // The column from −tauBehind to tauAhead is the integral from −tauBehind to 1 minus the
        // integral from tauAhead to 1.
        return Cum(j, f, -tauBehind) - Cum(j, f, tauAhead);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double Alpha01(double depth)
    {
        if (depth <= 0) return 0;
        if (depth >= LMax) return 1;
        double scaled = depth * (ExpLutSize / LMax);
        // depth < LMax keeps i ≤ 2047, so i + 1 is in range. Depth 1 reads ≈ 0.632.
        int i = (int)scaled;
        double f = scaled - i;
        return ExpLut[i] + (ExpLut[i + 1] - ExpLut[i]) * f;
    }

    /// <summary>Quantizes an alpha to one of AlphaSteps + 1 levels.</summary>
    public static int AlphaIndex(double alpha)
    {
        // Returns 0..64. Midpoints round to even, so alpha 1/128 gives 0.
        return (int)Math.Round(Math.Clamp(alpha, 0, 1) * AlphaSteps);
    }

    /// <summary>
    /// Bilinear lookup of the integral of G from τ to 1 at row j.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    double Cum(int j, double fj, double tau)
    {
        if (tau >= 1) return 0;
        if (tau <= -1) return _full[j] + (_full[j + 1] - _full[j]) * fj;

        // τ = −1 maps to column 0, τ = 0 to 64, and τ = 1 to 128.
        double p = (tau + 1) * (TauSamples / 2.0);
        int i = (int)p;
        if (i >= TauSamples) return 0;
        double fi = p - i;

        int o = j * (TauSamples + 1) + i;
        int n = o + TauSamples + 1;
        double low = _cum[o] + (_cum[o + 1] - _cum[o]) * fi;
        double up = _cum[n] + (_cum[n + 1] - _cum[n]) * fi;
        // Bilinear between rows j and j + 1.
        return low + (up - low) * fj;
    }

    double G(double x)
    {
        double s = x <= Hardness ? 1 : x >= 1 ? 0 : 1 - StrokeRasterizer.Smoothstep(Hardness, 1, x);
        double c = Alpha * s;
        // Cap at LMax so the depth stays finite as the flow approaches 1.
        if (c >= 1 - System.Math.Exp(-LMax)) return LMax;
        if (c <= 0) return 0;
        // With depth −ln(1 − c), overlapping dabs add: combined coverage 1 − Π(1 − c) equals 1 −
        // e^(−ΣG).
        return -System.Math.Log(1 - c);
    }

    /// <summary>
    /// Simpson-integrates G along each row from τ = 1 back to −1.
    /// </summary>
    void Build()
    {
        const int ts = TauSamples;
        int cols = ts + 1;
        double dTau = 2.0 / ts;

        for (int k = 0; k <= _nv; k++)
        {
            double p = (double)k / _nv;
            double p2 = p * p;
            int row = k * cols;
            _cum[row + ts] = 0;
            double acc = 0;
            // Accumulates from τ = 1 backward, so each entry holds the integral from its own τ to
            // 1, and entry 0 holds the whole column.
            for (int i = ts - 1; i >= 0; i--)
            {
                double a = -1 + i * dTau;
                double b = a + dTau;
                double m = a + dTau * 0.5;
                double gl = G(Math.Sqrt(p2 + a * a));
                double gmid = G(Math.Sqrt(p2 + m * m));
                double gr = G(Math.Sqrt(p2 + b * b));
                acc += dTau / 6.0 * (gl + 4.0 * gmid + gr);
                _cum[row + i] = (float)(acc * _invTwoSpacing);
            }
            _full[k] = _cum[row];
        }
    }

    // Saturated rows (depth ≥ LMax) form a prefix from v = 0; returns the last saturated v,
    // or −1 when even the axis row stays below LMax.
    double FindSaturation(bool full)
    {
        int cols = TauSamples + 1;
        // This equals TauSamples / 2 only while TauSamples is twice AlphaSteps.
        int exact = AlphaSteps; // τ=0 sits on sample 64
        double last = -1;
        for (int k = 0; k <= _nv; k++)
        {
            double count = full ? _full[k] : _cum[k * cols + exact];
            // Depth never grows with v, so the first unsaturated row ends the prefix.
            if (count < LMax) break;
            last = (double)k / _nv;
        }
        return last;
    }

    static float[] BuildExpLut()
    {
        var lut = new float[ExpLutSize + 2];
        for (int i = 0; i < lut.Length; i++)
        {
            double depth = i * (LMax / ExpLutSize);
            lut[i] = (float)(1 - Math.Exp(-depth));
        }
        return lut;
    }
}
