/*
 * Builds InvalidDataException messages for checkpoint limit failures and tags each one with its
 * section name in the exception's Data. TryGetSection later recovers that name from the exception
 * or any inner exception. Sizes are formatted with the invariant culture in B, KiB or MiB.
 */
using System;
using System.Globalization;
using System.IO;

namespace GarleZa.Net.Authority;

/// <summary>Exact-but-fail-closed checkpoint bounds diagnostics.</summary>
internal static class CheckpointBudget
{
    private const string SectionKey = "GarleZa.CheckpointSection";

    /// <summary>
    /// When attemptExact is false, the attempted size is prefixed with "at least".
    /// </summary>
    internal static InvalidDataException Exceeded(string section,
        long attemptedBytes, long limitBytes, bool attemptExact)
        => new InvalidDataException(
            $"Checkpoint section '{section}' exceeded {Size(limitBytes)} ({(attemptExact ? "" : "at least ")}{Size(attemptedBytes)}).")
        {
            Data = { [SectionKey] = section }
        };

    internal static InvalidDataException LimitExceeded(string section,
        string limit, long count = -1, long maximum = -1, string table = null)
    {
        // A negative count omits the numbers, and a negative maximum omits only the "of" part.
        string count_text = count < 0 ? ""
            : maximum < 0 ? $" ({count.ToString(CultureInfo.InvariantCulture)})"
            : $" ({count.ToString(CultureInfo.InvariantCulture)} of {maximum.ToString(CultureInfo.InvariantCulture)})";
        string table_text = table == null ? "" : $" ({table})";
        return new InvalidDataException(
            $"Checkpoint {limit} limit exceeded in section '{section}'{table_text}{count_text}.")
        {
            Data = { [SectionKey] = section }
        };
    }

    internal static bool TryGetSection(Exception error, out string section)
    {
        // Walks the inner-exception chain and the first tagged exception wins; when none is
        // tagged, the section is "" and the result is false.
        for (var handled = error; handled != null; handled = handled.InnerException)
        {
            if (handled.Data[SectionKey] is string isolated)
            {
                section = isolated;
                return true;
            }
        }
        section = "";
        return false;
    }

    internal static string Size(long bytes)
    {
        // Example: 4194304 gives "4 MiB", 1572864 gives "1.5 MiB", 1536 gives "1.5 KiB" and 1024
        // gives "1.0 KiB".
        if (bytes >= 1 << 20)
            return (bytes / (double)(1 << 20)).ToString(
                bytes % (1 << 20) == 0 ? "0" : "0.0",
                CultureInfo.InvariantCulture) + " MiB";
        if (bytes >= 1 << 10)
            return (bytes / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KiB";
        return bytes.ToString(CultureInfo.InvariantCulture) + " B";
    }
}
