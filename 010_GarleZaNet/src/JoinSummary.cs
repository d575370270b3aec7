using System;
using System.Globalization;
using System.Linq;
using System.Text;

// Says how the last join ended instead of ending in silence: one line of space-separated
// `key=value` tokens, so a log can be searched for it and read back field by field.

namespace GarleZa.Net;

/// <summary>
/// How the last join attempt ended: the one line that is printed both when a join succeeds
/// and when one stops.
/// </summary>
internal sealed record JoinSummary
{
    /// <summary>The line's prefix, so a log can be searched for `JOIN`.</summary>
    internal const string Prefix = "JOIN ";

    // Names and other free text go through `Token()`, which truncates to this many characters.
    private const int MaximumTokenCharacters = 40;

    public required string Name { get; init; }
    public required string PeerId { get; init; }
    /// <summary>Printed shortened to its first 12 characters.</summary>
    public string Identity { get; init; } = null;
    public string Build { get; init; } = null;
    public int? Protocol { get; init; } = null;
    public string Device { get; init; } = null;
    public required string Route { get; init; }
    /// <summary>How the join ended, for example a value from <see cref="OutcomeOf"/>.</summary>
    public required string Outcome { get; init; }
    /// <summary>Which phase was still open when the join ended.</summary>
    public required string Stage { get; init; }
    public double TotalSeconds { get; init; }
    /// <summary>World bytes transferred, the world's size, and the transfer time, from which
    /// the line works out a rate.</summary>
    public long DownloadBytes { get; init; }
    public long DownloadTotalBytes { get; init; }
    public double DownloadSeconds { get; init; } = double.NaN;
    /// <summary>The median and worst round trip, and the install as a whole and its main-thread
    /// part; NaN where there is no reading.</summary>
    public double RttMedianMs { get; init; } = double.NaN;
    public double RttMaxMs { get; init; } = double.NaN;
    public double InstallMs { get; init; } = double.NaN;
    public double InstallMainMs { get; init; } = double.NaN;
    /// <summary>Seconds from the last world byte to the outcome (NaN when there is none).</summary>
    public double ReadyAfterLastByteSeconds { get; init; } = double.NaN;
    // The last progress checkpoint reached, and how many seconds before the end it was reached.
    public string LastProgress { get; init; } = null;
    public double LastProgressAgoSeconds { get; init; } = double.NaN;
    public int CraftLeased { get; init; }

    /// <summary>One line per join end.</summary>
    public string Format()
    {
        var full = new StringBuilder(Prefix, 320);
        // Name and peer id come first, without keys, and print as `-` when empty.
        full.Append(Token(Name)).Append(' ').Append(Token(PeerId));
        // Cut to 12 here, where Token alone would allow 40.
        Field(full, "identity", Identity is { Length: > 12 } ? Identity[..12] : Identity);
        Field(full, "build", Build);
        Field(full, "proto", Protocol?.ToString(CultureInfo.InvariantCulture));
        Field(full, "device", Device);
        Field(full, "route", Route);
        Field(full, "outcome", Outcome);
        Field(full, "stage", Stage);
        Field(full, "total", Seconds(TotalSeconds));
        // Without a world size the download prints as `-`; without a usable transfer time no
        // rate is printed.
        full.Append(" download=");
        if (DownloadTotalBytes > 0)
        {
            // Both sizes round down here, unlike TotalKilobytes: 1500 bytes prints as 1KB.
            full.Append(DownloadBytes / 1024).Append('/').Append(DownloadTotalBytes / 1024).Append("KB");
            if (double.IsFinite(DownloadSeconds) && DownloadSeconds >= 0)
            {
                // A zero time is treated as a millisecond, so 2048 bytes in 0s prints 2000KB/s.
                full.Append(" in ").Append(Seconds(DownloadSeconds)).Append("s (")
                    .Append(Whole(DownloadBytes / 1024d / Math.Max(DownloadSeconds, 0.001))).Append("KB/s)");
            }
        }
        else
        {
            full.Append('-');
        }
        // These two fields are always printed. Each half is `-` when its reading is NaN.
        full.Append(" rtt=").Append(Whole(RttMedianMs)).Append('/').Append(Whole(RttMaxMs)).Append("ms");
        full.Append(" install=").Append(Whole(InstallMs)).Append('/').Append(Whole(InstallMainMs)).Append("ms");
        Field(full, "readyAfterLastByte", Seconds(ReadyAfterLastByteSeconds));
        // The checkpoint and how long ago it was reached, as one token.
        Field(full, "lastProgress", LastProgress is null ? null : Token(LastProgress) + "@" + Seconds(LastProgressAgoSeconds) + "s");
        Field(full, "craftLeased", CraftLeased.ToString(CultureInfo.InvariantCulture));
        return full.ToString();
    }

    // A refusal code other than "checkpoint" is reported as `refused:CODE`. Otherwise the reason
    // text decides: timeouts, leaving, disconnection and removal have their own outcomes, and
    // anything else is `dropped:` with the start of the reason.
    internal static string OutcomeOf(string why, string refusedCode)
    {
        // A "checkpoint" refusal code is not reported as a refusal; the reason text decides
        // instead.
        if (!string.IsNullOrEmpty(refusedCode) && refusedCode != "checkpoint")
        {
            return "refused:" + Token(refusedCode);
        }
        // why must not be null, since Trim on null throws.
        string reason = why.Trim();
        // The timeouts match anywhere in the text and in any case. The later checks need an exact,
        // case-sensitive start.
        if (reason.Contains("heartbeat timed out", System.StringComparison.OrdinalIgnoreCase))
        {
            return "dropped:heartbeat";
        }
        if (reason.Contains("synchronization timed out", System.StringComparison.OrdinalIgnoreCase))
        {
            return "dropped:sync";
        }
        if (reason == "left")
        {
            return "left";
        }
        if (reason.StartsWith("disconnected", System.StringComparison.Ordinal)
            || reason.StartsWith("was disconnected", System.StringComparison.Ordinal))
        {
            return "disconnected";
        }
        if (reason.StartsWith("was removed", System.StringComparison.Ordinal))
        {
            return "removed";
        }
        // 32 characters stay under Token's 40, and spaces become '_': "connection reset by peer"
        // gives "dropped:connection_reset_by_peer".
        return "dropped:" + Token(reason.Length > 32 ? reason[..32] : reason);
    }

    /// <summary>The median of the first <paramref name="count"/> samples, which are sorted in
    /// place; NaN when there are none.</summary>
    internal static double Median(double[] samples, int count)
    {
        if (count <= 0)
        {
            return double.NaN;
        }
        // count must not exceed samples.Length, or Array.Sort throws. For example, 3, 1, 2, 10
        // sort to 1, 2, 3, 10, with median 2.5.
        Array.Sort(samples, 0, count);
        return count % 2 == 1
            ? samples[count / 2]
            : (samples[count / 2 - 1] + samples[count / 2]) / 2d;
    }

    private static void Field(StringBuilder text, string key, string value)
    {
        text.Append(' ').Append(key).Append('=').Append(string.IsNullOrEmpty(value) ? "-" : Token(value));
    }

    // Seconds with one decimal, never negative; `-` when there is no reading.
    private static string Seconds(double seconds)
    {
        // 12.34 prints "12.3", and a negative reading prints "0.0".
        return double.IsFinite(seconds)
            ? Math.Max(0d, seconds).ToString("0.0", CultureInfo.InvariantCulture)
            : "-";
    }

    // A whole number, never negative; `-` when there is no reading.
    private static string Whole(double value)
    {
        // Math.Round rounds halves to even, so 2.5 prints 2 and 3.5 prints 4.
        return double.IsFinite(value)
            ? Math.Round(Math.Max(0d, value)).ToString("0", CultureInfo.InvariantCulture)
            : "-";
    }

    /// <summary>A value as one token of the line: truncated, with whitespace, control
    /// characters, '=' and '"' replaced by '_', and `-` for nothing.</summary>
    internal static string Token(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "-";
        }
        string cut = value.Length > MaximumTokenCharacters ? value[..MaximumTokenCharacters] : value;
        var built = new StringBuilder(cut.Length);
        foreach (char character in cut)
        {
            // Replacing '=', '"' and whitespace keeps each value one token, so the line still
            // splits into key=value pairs.
            built.Append(char.IsWhiteSpace(character) || char.IsControl(character) || character is '=' or '"' ? '_' : character);
        }
        return built.ToString();
    }
}
