using System.Text.Json;

namespace GarleZa.Persistence;

/// <summary>
/// A parsed app version (M.m.p.r), comparable so the update check can ask
/// "is the version the site reports newer than the one running?".
/// </summary>
public readonly partial record struct AppVersion(int Major, int Minor, int Patch, int Revision) : IComparable<AppVersion>
{
    public int CompareTo(AppVersion other)
    {
        var c = Major.CompareTo(other.Major);
        if (c != 0) return c;
        c = Minor.CompareTo(other.Minor);
        if (c != 0) return c;
        c = Patch.CompareTo(other.Patch);
        return c != 0 ? c : Revision.CompareTo(other.Revision);
    }

    /// <summary>
    /// True when both parse and <paramref name="latest"/> is newer than <paramref name="current"/>.
    /// </summary>
    public static bool IsNewer(string latest, string current) =>
        TryParse(latest, out var l) && TryParse(current, out var c) && l.CompareTo(c) > 0;

    /// <summary>Label shown by <see cref="Label"/> when the running version isn't parseable.</summary>
    public const string DevLabel = "dev";

    /// <summary>
    /// All leading v/V are stripped before one "v" is added, so the label never starts with "vv".
    /// Null or unparseable input gives DevLabel.
    /// </summary>
    public static string Label(string? current) =>
        TryParse(current, out _) ? "v" + current!.Trim().TrimStart('v', 'V') : DevLabel;
}

/// <summary>
/// The JSON document the builds endpoint serves. It names the newest released version,
/// describes what changed in it, and carries one download link per platform.
/// The version is stored without any "v" prefix.
/// </summary>
public sealed record LatestBuildInfo(string Version, string Changelog)
{
    /// <summary>Base URL of the per-platform download links.</summary>
    public const string DownloadBase = "https://api.builds.example/download";

    /// <summary>Where "Visit site" goes: the landing page.</summary>
    public const string HomePage = "https://builds.example";

    /// <summary>
    /// Parse the build document (a JSON object with a <c>version</c> and a
    /// <c>changelog</c>). Null when the text isn't such an object or <c>version</c>
    /// isn't a parseable version.
    /// </summary>
    public static LatestBuildInfo? Parse(string? json)
    {
        // Null, empty or whitespace-only text returns null without reaching the JSON parser.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);

            var root = doc.RootElement;

            // TryGetProperty throws on a non-object root, so an array or scalar document must be
            // rejected here.
            if (root.ValueKind != JsonValueKind.Object) return null;

            if (!root.TryGetProperty("version", out var version) ||
                version.ValueKind != JsonValueKind.String) return null;
            // This cannot be null because the kind was checked to be String.
            var version1 = version.GetString()!;
            // The version is checked as given, then stored trimmed and without its v prefix.
            if (!AppVersion.TryParse(version1, out var __)) return null;
            // A missing or non-string changelog becomes empty text rather than rejecting the
            // document.
            var changelog = root.TryGetProperty("changelog", out var cl) && cl.ValueKind == JsonValueKind.String
            ? cl.GetString() ?? ""
            : "";
            var downloads = new Dictionary<string, PlatformDownload>();
            // A missing or non-object "platforms" leaves Downloads empty. Entries
            // PlatformDownload.Parse rejects are left out, and a repeated platform name keeps the
            // last one.
            if (root.TryGetProperty("platforms", out var platforms) && platforms.ValueKind == JsonValueKind.Object)
                foreach (var p in platforms.EnumerateObject())
                {
                    var download = PlatformDownload.Parse(p.Value);
                    if (download != null) downloads[p.Name] = download;
                }

            return new LatestBuildInfo(version1.Trim().TrimStart('v', 'V'), changelog)
            {
                Downloads = downloads
            };
        }
        catch (JsonException)
        {
            // Malformed JSON text is reported the same way as a document with no usable version.
            return null;
        }
    }

    /// <summary>
    /// Every build the version document links, by platform; a build that wasn't
    /// published simply isn't there.
    /// </summary>
    public IReadOnlyDictionary<string, PlatformDownload> Downloads { get; init; } =
        new Dictionary<string, PlatformDownload>();

    /// <summary>Download link for the given operating system.</summary>
    /// <param name="osName">Operating system we're on</param>
    /// <returns>(if Windows) <c>{DownloadBase}/windows</c>;
    /// (if '*nixes')      <c>{DownloadBase}/linux</c>;
    /// (if Android)       <c>{DownloadBase}/android</c>;
    /// (if OSX)           <c>{DownloadBase}/macos</c>
    /// (else) <see cref="HomePage"/></returns>
    public static string DownloadUrl(string osName) => osName switch
    {
        "Windows" => $"{DownloadBase}/windows",
        "FreeBSD" or "OpenBSD" or "Linux" or "NetBSD" or "BSD" => $"{DownloadBase}/linux",
        "Android" => $"{DownloadBase}/android",
        "macOS" => $"{DownloadBase}/macos",
        _ => HomePage
    };
}
