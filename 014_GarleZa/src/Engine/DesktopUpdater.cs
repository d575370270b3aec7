/*
 * Runs an in-game update for a desktop build: it decides whether the current install can be
 * replaced in place, downloads this platform's archive on a background task, checks its SHA-256
 * against the manifest, unpacks it into a staging folder and writes an update plan there. It then
 * starts the new build's executable as a detached helper and asks the game to quit once that
 * helper writes its marker file. Phase, progress and error live in static fields that background
 * tasks write and the UI polls. Unavailable decides whether Start is offered. Start hands off to
 * PrepareAsync and then to Launch on the main thread. On a later boot, ReadLastResult picks up the
 * outcome and CleanUpAfterStart removes the leftovers, which a new Start waits for first.
 */
using Godot;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using Environment = System.Environment;
using System.Threading;
using System.Threading.Tasks;
using GarleZa.Persistence;

namespace GarleZa.Engine;

/// <summary>
/// The user-facing half of the desktop update. State lives in statics so that it survives the UI that
/// shows it; test runs are selected by RF_UPDATE_TEST_MANIFEST.
/// </summary>
public static class DesktopUpdater
{
	/// <summary>
	/// Busy covers the four middle phases; Failed keeps its message in _error until the next Start
	/// clears it.
	/// </summary>
	public enum Phase
	{
		Idle, Downloading, Verifying, Unpacking, Starting, Failed,
	}

	private const string UnpackedName = "unpacked";
	/// <summary>
	/// The helper creates this file in staging; Launch polls for it before quitting, and
	/// PrepareAsync deletes any old copy first.
	/// </summary>
	private const string StartedMarker = "started";
	/// <summary>
	/// How long Launch waits for the marker before it reports that the installer did not start.
	/// </summary>
	private static readonly TimeSpan HelperStartTimeout = TimeSpan.FromSeconds(60);
	/// <summary>
	/// A whole-request timeout would cut off a slow download of a large archive, so stopping it is
	/// left to the cancellation token passed to RunAsync.
	/// </summary>
	private static readonly System.Net.Http.HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

	private static CancellationTokenSource? _cancel;
	private static Task? _cleanup;
	/// <summary>
	/// Volatile because background tasks write the phase while the UI reads it each frame.
	/// </summary>
	private static volatile Phase _phase = Phase.Idle;
	/// <summary>
	/// Read and written through Interlocked so the UI never sees a torn 64-bit count from the
	/// download thread.
	/// </summary>
	private static long _received;
	private static long _total;
	private static string _error = "";
	private static DesktopInstall? _install;
	/// <summary>
	/// Set on the first lookup, so Locate runs at most once per process even when it returns null.
	/// </summary>
	private static bool _located;
	/// <summary>
	/// Only meaningful when _install is null: it holds why Locate declined.
	/// </summary>
	private static DesktopInstall.Refusal _refusal;

	public static Phase Current => _phase;
	public static long ReceivedBytes => Interlocked.Read(ref _received);
	public static long TotalBytes => Interlocked.Read(ref _total);
	public static string Error => _error;
	public static bool Busy => _phase is Phase.Downloading or Phase.Verifying or Phase.Unpacking or Phase.Starting;

	public static DesktopUpdateResult? LastResult { get; private set; }
	/// <summary>
	/// Stays "none" unless ReadLastResult parses a result, after which it becomes "installed" or
	/// "failed".
	/// </summary>
	public static string BootReport { get; private set; } = "none";

	/// <summary>
	/// Test variables are honoured only in debug builds and only when set to a non-empty value.
	/// </summary>
	private static string? TestVariable(string name) =>
		OS.IsDebugBuild() && Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;

	internal static string? TestManifestUrl => TestVariable("RF_UPDATE_TEST_MANIFEST");
	private static string? TestExecutable => TestVariable("RF_UPDATE_TEST_EXECUTABLE");
	/// <summary>
	/// Parsed with the invariant culture, so "2.5" means two and a half seconds in any locale;
	/// anything unparseable yields null.
	/// </summary>
	internal static double? TestAutoStartDelay =>
		double.TryParse(TestVariable("RF_UPDATE_TEST_AUTOSTART"),
			NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) ? seconds : null;
	public static bool TestOpenDialog => TestVariable("RF_UPDATE_TEST_OPEN") == "1";

	/// Where the archive comes from. Under a test manifest every asset sits beside the manifest URL.
	private static string ArchiveUrl(DesktopInstall install)
	{
		// For a manifest URL ending in /dir/latest.json, this keeps everything up to and including
		// the last slash and appends the install's manifest key. A URL without a slash yields the
		// bare key.
		string? manifest = TestManifestUrl;
		return manifest == null
			? LatestBuildInfo.DownloadUrl(OS.GetName())
			: manifest[..(manifest.LastIndexOf('/') + 1)] + install.ManifestKey;
	}

	public static DesktopPlatform? Platform
	{
		get
		{
			// A test executable selects the host OS directly, so a debug run can exercise the
			// updater without an exported template.
			if (TestExecutable != null) return HostPlatform();
			// An editor run must keep its source tree.
			if (!OS.HasFeature("template") || OS.HasFeature("editor") || OS.HasFeature("mobile")) return null;
			if (OS.HasFeature("windows")) return DesktopPlatform.Windows;
			if (OS.HasFeature("macos")) return DesktopPlatform.MacOS;
			// Linux needs both the export feature and the runtime check; any other desktop OS gets
			// null and no in-game update.
			return OS.HasFeature("linuxbsd") && OperatingSystem.IsLinux() ? DesktopPlatform.Linux : null;
		}
	}

	private static DesktopPlatform? HostPlatform()
	{
		if (OperatingSystem.IsWindows()) return DesktopPlatform.Windows;
		if (OperatingSystem.IsMacOS()) return DesktopPlatform.MacOS;
		return OperatingSystem.IsLinux() ? DesktopPlatform.Linux : null;
	}

	private static DesktopInstall? Install
	{
		get
		{
			if (_located) return _install;
			_located = true;
			if (Platform is DesktopPlatform platform)
				_install = DesktopInstall.Locate(platform, TestExecutable ?? OS.GetExecutablePath(), out _refusal);
			return _install;
		}
	}

	/// "" when the bar should offer DOWNLOAD, otherwise the reason shown next to it. A saved manifest
	/// that lacks this platform's asset (a release before the feature) falls through to DOWNLOAD too, so
	/// the bar can never dead-end on a reason the user cannot act on.
	public static string Unavailable(LatestBuildInfo latest)
	{
		// Three outcomes: null means the in-game update can run, "" means fall back to DOWNLOAD,
		// and any other text is a reason shown beside the bar.
		if (Platform == null) return "";
		// Only a translocated macOS app gets an explanation; every other refusal quietly falls
		// back to DOWNLOAD.
		if (Install is not {} install)
			return _refusal == DesktopInstall.Refusal.Translocated
				? Loc.T("To update from the game, move GarleZa to your Applications folder and open it from there.")
				: "";
		if (!latest.Downloads.ContainsKey(install.ManifestKey)) return "";
		// A real write probe decides this, rather than a permission lookup.
		return CanWriteInstall(install)
			? null
			: Loc.T("The game folder is read-only, so this update has to be downloaded.");
	}

	/// Begins the download. IsNewer has already approved the build; the server is still not trusted as to
	/// which file this machine is offered, nor with this build's own file name.
	public static void Start(LatestBuildInfo latest)
	{
		// Guards against a second start while one is in flight, and against platforms with no
		// located install.
		if (Busy || Install is not {} install) return;
		if (!latest.Downloads.TryGetValue(install.ManifestKey, out var download)) return;

		_cancel?.Dispose();
		_cancel = new CancellationTokenSource();
		_error = "";
		// The counts are reset before _phase becomes Downloading, so a UI that sees the new phase
		// reads fresh progress.
		Interlocked.Exchange(ref _received, 0);
		Interlocked.Exchange(ref _total, download.SizeBytes);
		_phase = Phase.Downloading;

		var token = _cancel.Token;
		// These values are captured here, on the calling thread, so the background task does not
		// read them itself.
		string dataRoot = AppPaths.Root;
		string from = UpdateChecker.CurrentVersion;
		Task? pending = _cleanup;
		_ = Task.Run(async () =>
		{
			// A previous attempt that has not let go of its staging yet must not race the new one.
			if (pending != null) await pending.ConfigureAwait(false);
			var staged = await PrepareAsync(install, dataRoot, download, latest.Version, from, token).ConfigureAwait(false);
			// Null means PrepareAsync already failed through Fail or was cancelled, so there is
			// nothing to launch.
			if (staged == null) return;
			// Launch is deferred onto the main thread, where it can check whether Cancel ran in
			// the meantime.
			Callable.From(() => Launch(install, staged!.Value.staging, staged.Value.plan)).CallDeferred();
		}, token);
	}

	public static void Cancel()
	{
		// Starting is excluded: once the helper is being launched, cancelling no longer applies.
		// Setting Idle here is also what makes a pending Launch return early.
		if (_phase is Phase.Downloading or Phase.Verifying or Phase.Unpacking)
		{
			_cancel?.Cancel();
			_phase = Phase.Idle;
		}
	}

	public static DesktopUpdateResult? TakeLastResult()
	{
		// A one-shot read: the result is cleared so it is reported only once.
		var result = LastResult;
		LastResult = null;
		return result;
	}

	/// A finished update leaves its outcome in the staging folder.
	public static void ReadLastResult()
	{
		if (Install is not {} install) return;
		try
		{
			string path = DesktopUpdatePlan.ResultPathIn(install.StagingRoot(AppPaths.Root));
			if (File.Exists(path)) LastResult = DesktopUpdateResult.Parse(File.ReadAllText(path));
			// A missing or unparseable result file leaves BootReport unchanged.
			if (LastResult != null) BootReport = LastResult.Installed ? "installed" : "failed";
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			GD.PushWarning("Could not read the update result: " + e.Message);
		}
	}

	/// Removes the staging and backup folders a finished update left behind.
	public static void CleanUpAfterStart()
	{
		// Because _cleanup is never reset, cleanup runs at most once per process, and never while
		// an update is busy.
		if (_cleanup != null || Busy || Install is not {} install) return;
		if (Environment.GetEnvironmentVariable(KeepStagingVariable) == "1") return;
		string staging = install.StagingRoot(AppPaths.Root);
		string backup = install.BackupPath(staging);
		// Nothing to do when both folders are already gone, so no task is started.
		if (!Directory.Exists(staging) && !Directory.Exists(backup)) return;
		_cleanup = Task.Run(() =>
		{
			// Retried at a fixed cadence: the helper may still hold staging for a while.
			for (int attempt = 0; attempt < 30; attempt++)
			{
				try { DesktopUpdateStaging.Clean(staging, backup, DateTime.UtcNow); break; }
				catch (Exception e) when (e is IOException or UnauthorizedAccessException)
				{
					if (attempt == 29) GD.PushWarning("Could not remove the finished update files: " + e.Message);
					Thread.Sleep(1_000);
				}
			}
		});
	}

	private const string KeepStagingVariable = "RF_UPDATE_KEEP_STAGING";

	private static bool CanWriteInstall(DesktopInstall install)
	{
		// On macOS the root is the app bundle, so the probe goes into the folder that contains it;
		// elsewhere it goes into the root itself.
		string? parent = install.Platform == DesktopPlatform.MacOS
			? Path.GetDirectoryName(install.Root)
			: install.Root;
		if (parent == null) return false;
		// The process id in the file name keeps two running copies from colliding on the same
		// probe file.
		string probe = Path.Combine(parent, ".rf-write-probe-" + Environment.ProcessId);
		try
		{
			File.WriteAllBytes(probe, Array.Empty<byte>());
			File.Delete(probe);
			return true;
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			return false;
		}
	}

	private static async Task<(string staging, DesktopUpdatePlan plan)?> PrepareAsync(
		DesktopInstall install, string dataRoot, PlatformDownload download, string toVersion, string fromVersion,
		CancellationToken token)
	{
		string staging = install.StagingRoot(dataRoot);
		try
		{
			Directory.CreateDirectory(staging);
			// Free space is measured on the drive that holds staging, since that is where the
			// archive and the unpacked copy both land.
			long free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(staging))!).AvailableFreeSpace;
			if (free < DesktopUpdateArchive.RequiredFreeBytes(download.SizeBytes))
				return Fail(Loc.F("Not enough free disk space for the update (it needs about {0} GB).",
					Math.Ceiling(DesktopUpdateArchive.RequiredFreeBytes(download.SizeBytes) / 1e9)));

			// Stale files from an earlier attempt are removed, so an old marker cannot make Launch
			// quit before the new helper has really started.
			File.Delete(DesktopUpdatePlan.ResultPathIn(staging));
			File.Delete(Path.Combine(staging, StartedMarker));

			DesktopUpdateStaging.ClaimArchive(staging, download.Sha256);
			string archive = DesktopUpdateStaging.ArchivePath(staging);
			await new DesktopUpdateDownload(Http) { Log = line => GD.Print("Update " + line) }.RunAsync(
				ArchiveUrl(install), archive, download.SizeBytes,
				bytes => Interlocked.Exchange(ref _received, bytes), token).ConfigureAwait(false);

			// Cancellation is checked between stages, and the phase moves forward only after the
			// previous stage has finished.
			token.ThrowIfCancellationRequested();
			_phase = Phase.Verifying;
			// A mirror may be stale or compromised.
			if (!string.Equals(DesktopUpdateArchive.Sha256Hex(archive), download.Sha256, StringComparison.Ordinal))
			{
				// The mismatched archive is deleted so that a retry downloads it afresh.
				File.Delete(archive);
				return Fail(Loc.T("The download did not match the published release. Try again in a few minutes."));
			}

			token.ThrowIfCancellationRequested();
			_phase = Phase.Unpacking;
			string payloadParent = Path.Combine(staging, UnpackedName);
			if (install.Platform == DesktopPlatform.MacOS)
			{
				// ditto alone round-trips the relative symlinks (Versions/Current) that ZipArchive rejects.
				if (Directory.Exists(payloadParent)) Directory.Delete(payloadParent, true);
				Directory.CreateDirectory(payloadParent);
				// A non-zero exit from ditto is reported as an unpacking failure; its output is
				// not shown.
				if (Run("/usr/bin/ditto", "-x", "-k", archive, payloadParent).code != 0)
					return Fail(Loc.T("The downloaded update could not be unpacked."));
			}
			else
			{
				DesktopUpdateArchive.Extract(archive, download.FileName, payloadParent);
			}
			// Once unpacked, the archive is deleted to free its disk space.
			File.Delete(archive);

			string? payload = install.FindPayload(payloadParent);
			if (payload == null) return Fail(Loc.T("The downloaded update does not contain the game."));

			if (install.Platform == DesktopPlatform.MacOS)
			{
				// This is the check that ties the new app to this installation.
				string? faultWhen = MacSignatureProblem(install.Root, payload);
				if (faultWhen != null)
				{
					GD.PushWarning("Update signature check failed: " + faultWhen);
					return Fail(Loc.T("The downloaded update is not signed by GarleZa, so it was not installed."));
				}
			}

			string executable = install.PayloadExecutable(payload);
			// A zip does not preserve the execute bit.
			if (!OperatingSystem.IsWindows())
				File.SetUnixFileMode(executable, File.GetUnixFileMode(executable)
					| UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);

			// On macOS the game is relaunched through the executable inside the installed bundle
			// path; elsewhere through the install's own executable.
			string relaunch = install.Platform == DesktopPlatform.MacOS
				? install.PayloadExecutable(install.Root) : install.Executable;
			var plan = new DesktopUpdatePlan(
				install.Platform, install.Root, payload, install.BackupPath(staging), relaunch, fromVersion, toVersion);
			// The helper reads this JSON plan from staging to carry out the swap.
			File.WriteAllText(DesktopUpdatePlan.PathIn(staging), plan.ToJson());
			return (staging, plan);
		}
		catch (OperationCanceledException) when (token.IsCancellationRequested) { return null; }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or HttpRequestException
			or InvalidDataException or InvalidOperationException or OperationCanceledException)
		{
			GD.PushWarning("Update failed: " + e);
			return Fail(e is HttpRequestException or OperationCanceledException
				? Loc.T("The download stopped. Check your connection and try again.")
				: Loc.F("The update could not be prepared: {0}", e.Message));
		}
	}

	/// <summary>
	/// Returns null so callers can write return Fail(...) directly from PrepareAsync.
	/// </summary>
	private static (string staging, DesktopUpdatePlan plan)? Fail(string message)
	{
		_error = message;
		_phase = Phase.Failed;
		return null;
	}

	private static string? MacSignatureProblem(string installedApp, string newApp)
	{
		// The new bundle must first pass a deep, strict signature check, and then its signing team
		// must equal the installed app's team.
		var (code, output) = Run("/usr/bin/codesign", "--verify", "--deep", "--strict", newApp);
		if (code != 0) return "codesign --verify: " + output.Trim();
		string oldTeam = TeamOf(installedApp);
		string newTeam = TeamOf(newApp);
		// An empty team on the installed app fails here, so two unsigned apps never pass just
		// because both teams are empty.
		if (oldTeam.Length == 0) return "the installed app has no signing team";
		if (!string.Equals(oldTeam, newTeam, StringComparison.Ordinal)) return $"team {newTeam} differs from {oldTeam}";
		// Best effort: failure changes nothing.
		Run("/usr/bin/xattr", "-dr", "com.apple.quarantine", newApp);
		return null;
	}

	// codesign prints key=value pairs on stderr.
	private static string TeamOf(string app)
	{
		// Run joins stdout and stderr, so the TeamIdentifier line is found whichever stream
		// carries it.
		foreach (string line in Run("/usr/bin/codesign", "-dv", "--verbose=2", app).output.Split('\n'))
		{
			const string Prefix = "TeamIdentifier=";
			if (!line.StartsWith(Prefix, StringComparison.Ordinal)) continue;
			string team = line[Prefix.Length..].Trim();
			// "not set" is mapped to "", which MacSignatureProblem rejects for the installed app.
			return team == "not set" ? "" : team;
		}
		return "";
	}

	internal static (int code, string output) Run(string program, params string[] args)
	{
		var psi = new ProcessStartInfo(program) { UseShellExecute = false,
			RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
		foreach (string arg in args) psi.ArgumentList.Add(arg);
		try
		{
			using var proc = Process.Start(psi);
			if (proc == null) return (-1, "could not start " + program);
			// Stdout is drained asynchronously while stderr is read, so a full pipe on either
			// stream cannot stall the child process.
			var stdout = proc.StandardOutput.ReadToEndAsync();
			string stderr = proc.StandardError.ReadToEnd();
			proc.WaitForExit();
			return (proc.ExitCode, stdout.Result + stderr);
		}
		catch (System.ComponentModel.Win32Exception e) { return (-1, e.Message); }
	}

	private static void Launch(DesktopInstall install, string staging, DesktopUpdatePlan plan)
	{
		if (_phase == Phase.Idle) return; // cancelled during verification
		_phase = Phase.Starting;
		// The new payload's own executable acts as the helper; it is given the staging folder and
		// this process's id.
		int pid = DesktopUpdateHelper.StartDetached(install.PayloadExecutable(plan.Payload),
			DesktopUpdateHelper.Arguments(staging, Environment.ProcessId), staging);
		if (pid <= 0)
		{
			Fail(Loc.T("The update installer could not start. Use DOWNLOAD instead."));
			return;
		}
		// Quit only once the helper has written its marker.
		string marker = Path.Combine(staging, StartedMarker);
		var giveUp = DateTime.UtcNow + HelperStartTimeout;
		_ = Task.Run(async () =>
		{
			while (!File.Exists(marker))
			{
				// The wait ends early if the helper process exits without writing the marker, or
				// when the timeout passes.
				if (!DesktopUpdateHelper.IsRunning(pid) || DateTime.UtcNow > giveUp)
				{
					Fail(Loc.T("The update installer could not start. Use DOWNLOAD instead."));
					return;
				}
				await Task.Delay(100).ConfigureAwait(false);
			}
			// The quit request is deferred to the main thread, and does nothing if
			// Bootstrap.Instance is null.
			Callable.From(() => Bootstrap.Instance?.RequestQuit()).CallDeferred();
		});
	}
}
