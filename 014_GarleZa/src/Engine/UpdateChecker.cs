using System;
using System.Net.Http;
using System.Threading.Tasks;
using Godot;
using GarleZa.Dev;
using GarleZa.Persistence;

namespace GarleZa.Engine;

/// <summary>
/// Uniform in-app update notice for every platform but the iOS App Store (where
/// self-updating is banned): a periodic manifest poll whose result is surfaced on
/// the title menu. Desktop builds may also start the built-in downloader; every other
/// platform only links out to the download page.
/// </summary>
public static class UpdateChecker
{
    private const string ManifestUrl = "https://api.updates.example/download/latest.json";
    private static readonly TimeSpan RecheckInterval = TimeSpan.FromMinutes(30);
    /// <summary>
    /// One shared client is used. The 8-second timeout surfaces as TaskCanceledException, which is
    /// caught below.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>Most recent manifest, or null before a check / offline.</summary>
    public static LatestBuildInfo? Latest { get; private set; }
    /// <summary>Fired on the main thread when <see cref="Latest"/> changes.</summary>
    public static event Action? Changed;

    /// <summary>
    /// This stays null until the first eligible check.
    /// </summary>
    private static DateTime? _lastCheckUtc;
    /// <summary>In-memory only: a dismissal sticks until the app restarts or a newer build ships.</summary>
    private static string? _dismissedVersion;

    /// <summary>Hides the notice until the app restarts or a newer build ships.</summary>
    public static void Dismiss()
    {
        // Dismissing before any manifest stores null, which hides nothing.
        _dismissedVersion = Latest?.Version;
        Changed?.Invoke();
    }

    /// <summary>Version of the running build, from project.godot.</summary>
    public static string CurrentVersion
    {
        get
        {
            var v = ProjectSettings.GetSetting("application/config/version", "");
            return v.VariantType == Variant.Type.Nil ? "" : v.AsString();
        }
    }

    /// <summary>True when a manifest beat this build and it has not been dismissed.</summary>
    public static bool UpdateAvailable =>
        Latest != null && AppVersion.IsNewer(Latest.Version, CurrentVersion)
                      && (_dismissedVersion == null
                          || AppVersion.IsNewer(Latest.Version, _dismissedVersion));

    /// <summary>Release asset for this platform (first listed when the platform is absent).</summary>
    public static string DownloadUrl => LatestBuildInfo.DownloadUrl(OS.GetName());

    /// <summary>
    /// Called when the title menu opens; fires at most one background request per
    /// <see cref="RecheckInterval"/> (kept in memory only).
    /// Silent on failure (offline just means no notice).
    /// </summary>
    public static void CheckIfDue()
    {
        var now = DateTime.UtcNow;
        // With a 30-minute interval, a last check at 12:00 means 12:20 is skipped and 12:40 checks
        // again. If the clock moved back (now before last), it checks at once.
        if (_lastCheckUtc is { } last
            && now >= last && now - last < RecheckInterval) // tolerate clock moving back
            return;
        // Ineligible runs do not stamp the time, so eligibility is re-evaluated on every call.
        if (!Eligible())
            return;
        // The time is stamped before the request, so a failed request still waits the full
        // interval.
        _lastCheckUtc = now;
        _ = CheckAsync();
    }

    private static bool Eligible()
    {
        if (!AppVersion.TryParse(CurrentVersion, out _))
            return false; // unbuilt dev checkout: nothing to compare
        // The test hook bypasses the editor, iOS and channel checks, but still needs a parseable
        // version.
        if (DesktopUpdater.TestManifestUrl != null)
            return true; // explicit update-window test hook
        if (OS.HasFeature("editor") || OS.GetName() == "iOS" || UiInspectionHarness.HasScratchDataRoot())
            return false; // editor run, App Store build, or scratch automation capture
        // When the setting is absent, the channel defaults to "beta".
        return TelemetryBuildInfo.NormalizeChannel(
                   ProjectSettings.GetSetting("application/config/release_channel", "beta")
                       .AsString()) != "store";
    }

    private static async Task CheckAsync()
    {
        try
        {
            var json = await Http.GetStringAsync(
                    DesktopUpdater.TestManifestUrl ?? ManifestUrl)
                .ConfigureAwait(false);
            var info = LatestBuildInfo.Parse(json);
            // A manifest no newer than this build leaves any earlier Latest in place.
            if (info == null || !AppVersion.IsNewer(info.Version, CurrentVersion))
                return;
            Callable.From(() =>
            {
                Latest = info;
                Changed?.Invoke();
                // Auto-start needs a test delay, no reason reported by Unavailable, and a live
                // Bootstrap instance.
                if (DesktopUpdater.TestAutoStartDelay is { } delay
                    && DesktopUpdater.Unavailable(info) == null
                    && Bootstrap.Instance is { } boot)
                {
                    boot.GetTree().CreateTimer(delay).Timeout +=
                        () => DesktopUpdater.Start(info);
                }
            }).CallDeferred(); // apply on the main thread
        }
        catch (HttpRequestException) { /* offline */ }
        catch (TaskCanceledException) { /* timeout */ }
    }
}
