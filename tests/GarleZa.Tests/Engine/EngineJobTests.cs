using System.IO.Compression;
using GarleZa.Core.Audio;
using GarleZa.Net.Diagnostics;
using GarleZa.Persistence;

namespace GarleZa.Tests.Engine;

/// <summary>The engine's background jobs (part 014's src/Engine, with 011's music) through the core classes
/// they call: the update check and install, the crash log, the bug report and the flight music.</summary>
public sealed class EngineJobTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("garleza-engine-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private static void WriteGame(string folder, string build)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, DesktopInstall.LinuxExecutable), build);
        File.WriteAllText(Path.Combine(folder, DesktopInstall.PackName), build + " pack");
    }

    /// <summary>UpdateChecker reads the builds manifest and offers a newer version; DesktopUpdater checks the
    /// download's hash, unpacks it beside the game, finds the game in it and writes the plan, which
    /// DesktopUpdateHelper reads back and installs over the old copy, keeping that as the backup.</summary>
    [Fact]
    public void UpdateIsFoundInTheManifestUnpackedAndInstalledOverTheGame()
    {
        string game = Path.Combine(_root, "game"), release = Path.Combine(_root, "release");
        WriteGame(game, "1.3.2");
        WriteGame(Path.Combine(release, "GarleZa"), "1.4.0");
        string archive = Path.Combine(_root, "download.zip");
        ZipFile.CreateFromDirectory(release, archive);
        string sha = DesktopUpdateArchive.Sha256Hex(archive);

        var latest = LatestBuildInfo.Parse($$"""
            { "version": "v1.4.0", "changelog": "Faster maps.",
              "platforms": { "linux": { "fileName": "GarleZa-linux.zip", "sha256": "{{sha.ToUpperInvariant()}}", "sizeBytes": {{new FileInfo(archive).Length}} },
                             "windows": { "fileName": "x.zip", "sha256": "not a hash", "sizeBytes": 5 } } }
            """)!;
        Assert.Equal(("1.4.0", "Faster maps."), (latest.Version, latest.Changelog));
        Assert.True(AppVersion.IsNewer(latest.Version, "1.3.2"));
        Assert.False(AppVersion.IsNewer("1.3.2", "1.3.2") || AppVersion.IsNewer(latest.Version, "dev"));
        Assert.Null(LatestBuildInfo.Parse("""{ "version": "soon" }"""));
        var download = latest.Downloads["linux"];
        Assert.False(latest.Downloads.ContainsKey("windows"));
        Assert.Equal(sha, download.Sha256);

        var install = DesktopInstall.Locate(DesktopPlatform.Linux, Path.Combine(game, DesktopInstall.LinuxExecutable), out var refusal)!;
        Assert.Equal(DesktopInstall.Refusal.None, refusal);
        string staging = install.StagingRoot(_root), unpacked = Path.Combine(staging, "unpacked");
        DesktopUpdateArchive.Extract(archive, download.FileName, unpacked);
        string payload = install.FindPayload(unpacked)!;
        Assert.Equal(Path.Combine(unpacked, "GarleZa"), payload);
        var plan = new DesktopUpdatePlan(DesktopPlatform.Linux, install.Root, payload, install.BackupPath(staging),
            install.Executable, "1.3.2", latest.Version);
        File.WriteAllText(DesktopUpdatePlan.PathIn(staging), plan.ToJson());

        var result = new DesktopUpdateInstaller(DesktopUpdatePlan.Parse(File.ReadAllText(DesktopUpdatePlan.PathIn(staging)))!)
            { Sleep = _ => { } }.Apply();
        Assert.True(result.Installed, result.Error);
        Assert.Equal("1.4.0", File.ReadAllText(install.Executable));
        Assert.Equal("1.3.2", File.ReadAllText(Path.Combine(plan.Backup, DesktopInstall.LinuxExecutable)));
        Assert.Throws<InvalidOperationException>(() => DesktopUpdateArchive.Extract(archive, "GarleZa.rar", unpacked));
    }

    /// <summary>CrashReporter appends each unexpected exception to crash.log, which keeps the newest within its
    /// size cap, oldest dropped first.</summary>
    [Fact]
    public void CrashesAreLoggedNewestKeptWithinTheCap()
    {
        Assert.Null(CrashLog.Latest(_root));
        CrashLog.Append(_root, "NullReferenceException in flight", "at Flight.Step()\n\n");
        CrashLog.Append(_root, "IOException while saving", "at Save()");
        Assert.Equal(["NullReferenceException in flight\nat Flight.Step()", "IOException while saving\nat Save()"], CrashLog.Read(_root));

        string big = new('x', CrashLog.MaxBytes / 2);
        CrashLog.Append(_root, "first big", big);
        CrashLog.Append(_root, "second big", big);
        var kept = CrashLog.Read(_root);
        Assert.StartsWith("second big", kept[^1]);
        Assert.DoesNotContain(kept, e => e.StartsWith("NullReferenceException"));
        Assert.True(new FileInfo(CrashLog.PathFor(_root)).Length <= CrashLog.MaxBytes);
    }

    /// <summary>BugReportDialog's report (MultiplayerBugReport builds it with BugReportDocument): what the player
    /// wrote, why the server did not answer, the engine log and the last crash, with addresses masked.</summary>
    [Fact]
    public void BugReportCarriesWhatWasSaidAndHidesAddresses()
    {
        CrashLog.Append(_root, "InvalidOperationException", "at Dock()");
        string report = BugReportDocument.Build(new BugReportInput
        {
            CreatedUtc = new DateTime(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc), AppVersion = "1.4.0", Build = "release",
            Role = "guest", Description = "Docking froze\nafter warp", ServerError = "timed out",
            EngineLog = ["12.0 ERROR: lost 203.0.113.7:7777"], EngineProblems = 1, LastCrash = CrashLog.Latest(_root),
        });
        Assert.Contains("  Docking froze\n  after warp", report.ReplaceLineEndings("\n"));
        Assert.Contains("No answer from the server: timed out", report);
        Assert.Contains("InvalidOperationException", report);
        Assert.DoesNotContain("203.0.113.7", report);
        Assert.EndsWith("END OF REPORT", report.TrimEnd());
    }

    /// <summary>MusicAudio: the phase of flight is debounced (launch quickly, the rest after a steady spell) and
    /// plays the song the player chose for it in the songs screen, else the stock one.</summary>
    [Fact]
    public void FlightMusicPlaysTheSongChosenForItsPhase()
    {
        var library = new MusicLibrary(_root);
        var song = library.Import([1, 2, 3, 4], "  Orbit Theme\u0007 ", "ogg");
        library.Select(MusicCue.Orbit, song.Id);
        Assert.Same(song, library.Import([1, 2, 3, 4], "again", "ogg"));
        Assert.Throws<InvalidDataException>(() => library.Import([1], "track", "exe"));

        var orbit = new MusicFlightSample(true, false, false, 300_000, 100_000, 3000, 0, 0, false);
        var climb = orbit with { Altitude = 20_000, VerticalSpeed = 300 };
        Assert.Equal((MusicCue.Orbit, MusicCue.Launch), (MusicPhase.Classify(orbit), MusicPhase.Classify(climb)));
        var phase = new MusicPhase();
        Assert.Equal(MusicCue.Surface, phase.Update(MusicCue.Orbit, 0.5));
        Assert.Equal(MusicCue.Orbit, phase.Update(MusicCue.Orbit, 0.5));
        Assert.Equal(MusicCue.Launch, phase.Update(MusicCue.Launch, 0.3));

        var reopened = new MusicLibrary(_root);
        var chosen = reopened.Selected(MusicCue.Orbit)!;
        Assert.Equal("Orbit Theme", chosen.Name);
        Assert.Equal([1, 2, 3, 4], File.ReadAllBytes(reopened.PathFor(chosen)));
        Assert.Null(reopened.Selected(MusicCue.Launch));
    }
}
