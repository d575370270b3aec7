namespace GarleZa.Core.Bodies;

using System;
using System.Collections.Generic;

/// <summary>A whole-vector re-base of a layer's palette: RGB to HSV, hue rotated by degrees, saturation and value adjusted, RGB back.</summary>
public static class PaletteShift
{
    /// <summary>Half a turn of hue: the rotation is circular, so anything past this is just the same colour from the other side.</summary>
    public const double MaxHueDegrees = 180;

    /// <summary>The magnitude limit for the saturation and brightness adjustments.</summary>
    public const double MaxLevel = 1.0;

    /// <summary>A fresh palette shifted by <paramref name="hueDegrees"/> and adjusted by <paramref name="saturation"/> and
    /// <paramref name="brightness"/>, each clamped to its limit. A neutral reading (all three zero after clamping) returns the
    /// palette's own entries unchanged rather than routing them through an RGB-to-HSV round trip.</summary>
    public static uint[] Shift(IReadOnlyList<uint> palette, double hueDegrees, double saturation, double brightness)
    {
        // Null or empty input yields an empty array rather than throwing.
        if (palette == null || palette.Count == 0) return Array.Empty<uint>();
        // A NaN control reading is treated as no change rather than carried into every colour.
        double hue = Finite(hueDegrees, MaxHueDegrees), sat = Finite(saturation, 1), val = Finite(brightness, 1);
        var shifted = new uint[palette.Count];
        // Neutrality is tested after clamping and NaN mapping. The result is still a new array, so
        // callers may keep or change it freely.
        bool neutral = hue == 0 && sat == 0 && val == 0;
        for (int i = 0; i < shifted.Length; i++) shifted[i] = neutral ? palette[i] : ShiftOne(palette[i], hue, sat, val);
        return shifted;
    }

    /// <summary><paramref name="value"/> clamped to &plusmn;<paramref name="limit"/>, or 0 when it is NaN.</summary>
    private static double Finite(double value, double limit) => double.IsNaN(value) ? 0 : Math.Clamp(value, -limit, limit);

    /// <summary>One ARGB entry: HSV round trip, alpha preserved untouched.</summary>
    private static uint ShiftOne(uint argb, double hueDegrees, double sat, double val)
    {
        // Channels are normalised to 0..1, and the alpha byte is kept aside for the result.
        double r = ((argb >> 16) & 0xFF) / 255.0, g = ((argb >> 8) & 0xFF) / 255.0, b = (argb & 0xFF) / 255.0;
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), delta = max - min;
        double hue = 0;
        if (delta > 0)
        {
            // This remainder keeps its sign, so reds leaning toward blue come out negative: r 1, g
            // 0, b 0.5 gives -30°, which is wrapped below.
            if (max == r) hue = ((g - b) / delta) % 6;
            else if (max == g) hue = ((b - r) / delta) + 2;
            else hue = ((r - g) / delta) + 4;
            hue *= 60;
        }
        // Black has no saturation.
        double saturation = max <= 0 ? 0 : delta / max, value = max;
        // This wraps into [0, 360) for either sign: 330 + 180 becomes 150, and -30 becomes 330.
        hue = ((hue + hueDegrees) % 360 + 360) % 360;
        // The adjustment is multiplicative: -1 greys the colour, +1 doubles saturation up to the
        // clamp, and a grey entry stays grey.
        saturation = Math.Clamp(saturation * (1 + sat), 0, 1);
        // Positive brightness moves the value toward white, negative scales it toward black.
        value = Math.Clamp(val >= 0 ? value + (1 - value) * val : value * (1 + val), 0, 1);
        // Going back to RGB, chroma goes to the dominant channel, sector to the second, and offset
        // lifts all three.
        double chroma = value * saturation, sector = chroma * (1 - Math.Abs(hue / 60 % 2 - 1)), offset = value - chroma;
        (double nr, double ng, double nb) = ((int)(hue / 60) % 6) switch
        {
            0 => (chroma, sector, 0.0), 1 => (sector, chroma, 0.0), 2 => (0.0, chroma, sector),
            3 => (0.0, sector, chroma), 4 => (sector, 0.0, chroma), _ => (chroma, 0.0, sector),
        };
        return (argb & 0xFF00_0000u) | (Channel(nr + offset) << 16) | (Channel(ng + offset) << 8) | Channel(nb + offset);
    }

    /// <summary>
    /// Math.Round rounds halves to even by default, and the clamp keeps any overshoot inside a
    /// byte.
    /// </summary>
    private static uint Channel(double v) => (uint)Math.Clamp((int)Math.Round(v * 255), 0, 255);
}

/// <summary>One live editing session's shift state: the palette is captured once at the start of the session, and every later
/// <see cref="Compute"/> call works from that one captured buffer, so shifts never compound. The session resets through
/// <see cref="Reset"/>, and <see cref="Sync"/> resets it when the stored palette no longer matches what this session applied.</summary>
public sealed class PaletteShiftSession
{
    /// <summary>
    /// This stays null between sessions; once set, it stays fixed until Reset.
    /// </summary>
    private uint[]? _captured;
    private string? _applied;
    public double HueDegrees { get; set; }
    public double Saturation { get; set; }
    public double Brightness { get; set; }

    /// <summary>True when applying this session's values is the same as applying nothing.</summary>
    public bool IsNeutral => HueDegrees == 0 && Saturation == 0 && Brightness == 0;

    /// <summary>Trimmed, upper-cased and comma-joined, so casing or surrounding whitespace does not distinguish two palettes.</summary>
    public static string Key(IEnumerable<string> storedHex)
    {
        var builder = new System.Text.StringBuilder();
        // Every entry, the last included, is followed by a comma.
        foreach (string hex in storedHex) builder.Append(hex.Trim().ToUpperInvariant()).Append(',');
        return builder.ToString();
    }

    /// <summary>Back to no session: the next compute captures a fresh base and the three values return to neutral.</summary>
    public void Reset()
    {
        _captured = null;
        _applied = null;
        HueDegrees = Saturation = Brightness = 0;
    }

    /// <summary>Called after any persisted edit: keeps the same base when the stored key is the one this session last produced,
    /// resets for any other edit.</summary>
    public void Sync(string storedKey)
    {
        // Before the first Compute this does nothing. A mismatch also discards the control values.
        if (_captured != null && storedKey != _applied) Reset();
    }

    /// <summary>The palette to persist for the current control values: captures the current palette on the first call of a
    /// session and recomputes from that capture on every call thereafter.</summary>
    public List<string> Compute(Func<uint[]> resolvedNow)
    {
        // resolvedNow runs only on the first call of a session.
        _captured ??= resolvedNow();
        uint[] next = PaletteShift.Shift(_captured, HueDegrees, Saturation, Brightness);
        var nextHex = new List<string>(next.Length);
        // Stored entries are always written fully opaque, whatever alpha the capture held.
        foreach (uint argb in next) nextHex.Add(GarleZa.Core.Codec.ColorHex.Format(0xFF00_0000u | argb));
        // Remember the key of what this call produced, so Sync can tell this session's own apply from an unrelated edit.
        _applied = Key(nextHex);
        return nextHex;
    }
}
