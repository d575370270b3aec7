/*
 * Reads an optional ICE UDP port window from an environment variable once, at type initialization,
 * into Current.
 */
using System.Globalization;

namespace GarleZa.Net.Transport;

/// <summary>Fixed ICE UDP port window, e.g. <c>RF_WEBRTC_PORT_RANGE=60090-60110</c>.</summary>
public readonly record struct RtcPortRange(ushort Begin, ushort End)
{
    public const string EnvironmentVariable = "RF_WEBRTC_PORT_RANGE";
    public static readonly RtcPortRange Current = Parse(Environment.GetEnvironmentVariable(EnvironmentVariable));
    public bool IsSet => Begin != 0;

    /// <summary>
    /// Anything but two plain unsigned numbers, with begin at least 1024 and end not below begin,
    /// gives default, whose Begin of 0 makes IsSet false; "80-90" and "5000-4000" both give
    /// default.
    /// </summary>
    public static RtcPortRange Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return default;
        string[] parts = text.Split('-', 2, StringSplitOptions.TrimEntries);
        return parts.Length == 2 &&
               ushort.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out ushort begin) &&
               ushort.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out ushort end) &&
               begin >= 1024 && end >= begin
            ? new(begin, end) : default;
    }
}
