using System;

namespace GarleZa.Core.Scripting;

/// <summary>
/// The deterministic generator behind a program's random numbers: seeded once from the mission's
/// identity and drawn strictly in step order — so a save resumes the same sequence, and two runs of the
/// same mission roll the same numbers. A SplitMix64 sequence (the splitmix64 increment and a 53-bit unit
/// conversion) whose start is the FNV-1a hash of vessel id and program name, mixed with the
/// mission-start time.
/// </summary>
public static class ProgramRandom
{
    /// <summary>The splitmix64 golden-ratio increment.</summary>
    private const ulong Gamma = 0x9E37_79B9_7F4A_7C15UL;

    private const ulong FnvOffset = 0xCBF2_9CE4_8422_2325UL;
    private const ulong FnvPrime = 0x0100_0000_01B3UL;

    /// <summary>
    /// The initial state from the mission's identity: the hash of vessel id and program name, mixed
    /// with the bit pattern of the mission-start time (0 when that is not finite). Never zero.
    /// </summary>
    public static ulong Seed(string vesselId, double missionStartSimTime, string programName)
    {
        // The vessel id is hashed before the program name, so swapping them changes the seed. A
        // null id hashes like an empty one.
        var hash = Fnv(Fnv(FnvOffset, vesselId ?? ""), programName);
        // NaN and infinite start times all seed like time 0.
        var bits = double.IsFinite(missionStartSimTime) ? missionStartSimTime : 0;
        // The time's bits are mixed before the xor so that nearby start times still give far-apart
        // seeds.
        var raw = Mix(hash ^ Mix(unchecked((ulong)BitConverter.DoubleToInt64Bits(bits))));
        // A zero result is replaced by the increment, which keeps the seed nonzero.
        return raw != 0 ? raw : Gamma;
    }

    /// <summary>One draw in [0, 1): advance the (wrapping) state and scramble it — the state is
    /// threaded by <c>ref</c>.</summary>
    public static double NextUnit(ref ulong state)
    {
        state += Gamma;
        // The top 53 bits over 2^53 give at most 1 − 2^-53, so 1 is never returned.
        return (Mix(state) >> 11) * (1.0 / (1UL << 53));
    }

    /// <summary>A draw over a continuous range, clamped to it (never rounded to a whole). Reversed
    /// bounds are accepted: the range is <c>min(a,b)</c> to <c>max(a,b)</c>.</summary>
    public static double Between(ref ulong state, double a, double b)
    {
        var (lo, hi) = (Math.Min(a, b), Math.Max(a, b));
        var unit = NextUnit(ref state);
        return Math.Clamp(lo * (1 - unit) + hi * unit, lo, hi);
    }

    /// <summary>A whole number in [min, max] (the bounds rounded inward — min up, max down), uniform by
    /// index. NaN when the range holds no whole number — then nothing is drawn.</summary>
    public static double WholeBetween(ref ulong state, double a, double b)
    {
        var lo = Math.Ceiling(Math.Min(a, b));
        var hi = Math.Floor(Math.Max(a, b));
        // Also taken when a bound is NaN. Returning before the draw leaves the state untouched, as
        // for 2.3 to 2.7.
        if (!(lo <= hi)) return double.NaN;
        var span = hi - lo + 1;
        // For 1 to 6 the span is 6, and a unit of 0.999 gives index 5, the value 6.
        var index = Math.Floor(NextUnit(ref state) * span);
        return Math.Min(lo + index, hi); // guards against floating-point rounding past the upper bound
    }

    /// <summary>The SplitMix64 finaliser: xor-shifts and two multiplications.</summary>
    private static ulong Mix(ulong z)
    {
        z = (z ^ (z >> 30)) * 0xBF58_476D_1CE4_E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D0_49BB_1331_11EBUL;
        return z ^ (z >> 31);
    }

    private static ulong Fnv(ulong hash, string text)
    {
        foreach (var b in text) { hash = (hash ^ b) * FnvPrime; }
        return hash;
    }
}
