using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Godot;
using GarleZa.Persistence;

namespace GarleZa.Engine;

/// <summary>
/// Second half of the desktop updater: when the game starts with the plan's private switch, it does
/// nothing else: it copies the already-extracted build over the install, relaunches, and quits.
/// Runs on the downloaded build itself, so nothing of the game is loaded and the old program files
/// are idle.
/// </summary>
public static class DesktopUpdateHelper
{
    /// <summary>Only the updater passes this switch on the command line.</summary>
    private const string Flag = "--rf-apply-update";
    private const string WaitFlag = "--rf-wait-pid";
    private const string NoRelaunchFlag = "--rf-no-relaunch";
    private const string RelaunchArgFlag = "--rf-relaunch-arg";
    private const string LogName = "install.log";
    private const string StartedMarker = "started";

    /// <summary>
    /// How long to wait for the game to exit before giving up on the update.
    /// </summary>
    private const int WaitForExitMs = 120_000;

    /// <summary>
    /// True once this process is the detached helper, not a game instance. The startup watch must
    /// not start on it: the helper is not drawing.
    /// </summary>
    public static bool OwnsProcess { get; private set; }

    /// <summary>
    /// The arguments after the user-args separator; everything before it belongs to Godot.
    /// </summary>
    public static IEnumerable<string> Arguments(string staging, int waitPid) =>
        new[] { "--headless", "--", Flag, staging, WaitFlag, waitPid.ToString(CultureInfo.InvariantCulture) };

    public static bool TryRun()
    {
        var args = OS.GetCmdlineUserArgs();
        var at = Array.IndexOf(args, Flag);
        // The flag without a staging path does not start helper mode; the game starts normally.
        if (at < 0 || at + 1 >= args.Length) return false;
        // Set before any early return, so every path after this counts as the helper, failures
        // included.
        OwnsProcess = true;

        var staging = args[at + 1];
        var log = Path.Combine(staging, LogName);
        // Logging swallows file errors so it can never stop the install partway.
        void Log(string line)
        {
            GD.Print("update: " + line);
            try { File.AppendAllText(log, $"{DateTime.UtcNow:O} {line}\n"); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }

        try
        {
            // The marker holds this process id and is written first, so the launcher can tell the
            // helper started.
            File.WriteAllText(Path.Combine(staging, StartedMarker),
                System.Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Still no marker; the launcher waits out a grace period and then says the update
            // launched without confirmation. Say what happened here, in the same log.
            Log("cannot write to the staging folder: " + e.Message);
            // Without a writable staging folder there is nowhere to report to, so nothing is
            // attempted.
            return true;
        }

        var plan = ReadPlan(staging);
        if (plan == null)
        {
            Log("no readable plan in " + staging);
            return true;
        }

        // A game that does not close in time is reported, not overwritten.
        if (!WaitForExit(ArgValue(args, WaitFlag), Log))
        {
            Write(staging, new DesktopUpdateResult(false, plan.FromVersion, plan.ToVersion,
                "The game did not close, so the update was not installed."), Log);
            return true;
        }

        DesktopUpdateResult result;
        // The running build must be the one this plan was downloaded for.
        if (!string.Equals(UpdateChecker.CurrentVersion, plan.ToVersion, StringComparison.Ordinal))
        {
            result = new DesktopUpdateResult(false, plan.FromVersion, plan.ToVersion,
                $"The downloaded build is v{UpdateChecker.CurrentVersion}, not v{plan.ToVersion}.");
            Log(result.Error);
        }
        else
        {
            var installer = new DesktopUpdateInstaller(plan, Log)
            {
                CopyDirectory = plan.Platform == DesktopPlatform.MacOS ? Ditto : null,
            };
            result = installer.Apply();
            // The bundle is merged in place rather than replaced, so touch it to let macOS notice
            // the change.
            if (result.Installed && plan.Platform == DesktopPlatform.MacOS)
                DesktopUpdater.Run("/usr/bin/touch", plan.Target);
        }
        // The result is written before any relaunch, so it exists whatever the relaunch does.
        Write(staging, result, Log);

        if (Array.IndexOf(args, NoRelaunchFlag) < 0)
            Relaunch(plan, RelaunchArgs(args), Log);
        return true;
    }

    /// <summary>
    /// Starts a program that outlives this process and returns its id, or -1 when it could not
    /// start. Windows uses Godot's own CreateProcess; elsewhere Process.Start is used.
    /// </summary>
    internal static int StartDetached(string program, IEnumerable<string> args, string workingDirectory)
    {
        var arguments = new List<string>(args);
        // The false argument makes CreateProcess return without waiting; it yields the new pid, or
        // -1 on failure.
        if (OperatingSystem.IsWindows()) return OS.CreateProcess(program, arguments.ToArray(), false);
        try
        {
            var info = new ProcessStartInfo(program)
            {
                // ArgumentList passes each argument as-is, with no quoting to get wrong.
                UseShellExecute = false,
                WorkingDirectory = workingDirectory,
            };
            foreach (var arg in arguments) info.ArgumentList.Add(arg);
            // Disposing the Process object only releases the handle; the started program keeps
            // running.
            using var process = Process.Start(info);
            // Process.Start can return null without throwing; that also counts as -1.
            return process?.Id ?? -1;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or InvalidOperationException)
        {
            GD.PushWarning($"Could not start {program}: {e.Message}");
            return -1;
        }
    }

    internal static bool IsRunning(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException
            or System.ComponentModel.Win32Exception)
        {
            // An invalid or unreachable pid is treated as not running.
            return false;
        }
    }

    private static DesktopUpdatePlan? ReadPlan(string staging)
    {
        try { return DesktopUpdatePlan.Parse(File.ReadAllText(DesktopUpdatePlan.PathIn(staging))); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    private static void Write(string staging, DesktopUpdateResult result, Action<string> log)
    {
        try { File.WriteAllText(DesktopUpdatePlan.ResultPathIn(staging), result.ToJson()); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The launcher then reports the update as unconfirmed, naming the folder, which is the
            // most useful thing left to say.
            log("could not write the result: " + e.Message);
        }
    }

    private static bool WaitForExit(string? pidText, Action<string> log)
    {
        // A nonpositive pid is rejected too, since it names no single process to wait on.
        if (!int.TryParse(pidText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid) || pid <= 0)
            return true;  // nothing to wait for, and nothing to misjudge
        try
        {
            using var process = Process.GetProcessById(pid);
            if (process.WaitForExit(WaitForExitMs)) return true;
            // 120_000 ms is logged as 120 s.
            log($"process {pid} still running after {WaitForExitMs / 1000} s");
            return false;
        }
        // Already gone: nothing here to wait for.
        catch (ArgumentException) { return true; }
        catch (InvalidOperationException) { return true; }
    }

    /// <summary>
    /// /usr/bin/ditto, which merges into an existing destination (.NET's directory copy does not) and
    /// preserves the symbolic links and exec bits a framework bundle needs.
    /// </summary>
    private static bool Ditto(string source, string destination)
    {
        var (code, output) = DesktopUpdater.Run("/usr/bin/ditto", source, destination);
        if (code != 0) GD.PushWarning("ditto failed: " + output);
        return code == 0;
    }

    private static string? ArgValue(string[] args, string flag)
    {
        var at = Array.IndexOf(args, flag);
        return at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
    }

    private static List<string> RelaunchArgs(string[] args)
    {
        var relaunch = new List<string>();
        // ++i consumes the value, so a value spelled like the flag is not read again. For example,
        // "--rf-relaunch-arg -x --rf-relaunch-arg y" gives [-x, y]; a trailing flag with no value
        // is dropped.
        for (var i = 0; i + 1 < args.Length; i++)
            if (args[i] == RelaunchArgFlag) relaunch.Add(args[++i]);
        return relaunch;
    }

    private static void Relaunch(DesktopUpdatePlan plan, List<string> extra, Action<string> log)
    {
        int pid;
        if (plan.Platform == DesktopPlatform.MacOS)
        {
            // -n starts a new instance even if one is still registered; arguments after --args go
            // to the app, not to open.
            var open = new List<string> { "-n", plan.Target };
            if (extra.Count > 0)
            {
                open.Add("--args");
                open.AddRange(extra);
            }
            pid = StartDetached("/usr/bin/open", open, plan.Target);
        }
        else
        {
            pid = StartDetached(plan.Relaunch, extra, plan.Target);
        }
        // StartDetached returns -1 on failure, so any positive id means the program started.
        log(pid > 0 ? "started " + plan.Relaunch : "could not start " + plan.Relaunch);
    }
}
