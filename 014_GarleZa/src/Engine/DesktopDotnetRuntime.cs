using System.IO;
using System.Threading.Tasks;
using Godot;
using GarleZa.Persistence;
using Environment = System.Environment;

namespace GarleZa.Engine;

// The runtime half of the .NET desktop bootstrap: on desktop exports it removes the runtime copy that
// older builds extracted under the temp cache, and it runs the launch smoke check.
public static class DesktopDotnetRuntime
{
    // A CI hook: once the main menu has run for a while, print one marker line and quit.
    const string LaunchSmokeVariable = "RF_LAUNCH_SMOKE";
    const string LaunchSmokeMarker = "RF_LAUNCH_SMOKE_OK";
    const string MainMenuScene = "res://scenes/main_menu.tscn";

    // Counted from the first frame on the menu.
    const int LaunchSmokeMenuFrames = 30;

    static Task<EmbeddedDotnetCache.Outcome> _cleanup;
    static string _cleanupFolder = "";
    static bool _launchSmoke;
    static bool _launchSmokeDone;
    static int _launchSmokeFrames;

    public static void StartCacheCleanup()
    {
        // Read before the early returns, so the smoke check also runs where no cleanup happens.
        _launchSmoke = Environment.GetEnvironmentVariable(LaunchSmokeVariable) == "1";
        // A second call is a no-op once cleanup has started. Only exported, non-mobile builds
        // clean up.
        if (_cleanup != null || !OS.HasFeature("template") || OS.HasFeature("mobile"))
        {
            return;
        }
        // Desktop systems other than these two get no cleanup.
        string desktopOs = OS.HasFeature("windows") ? "windows"
            : OS.HasFeature("linuxbsd") ? "linuxbsd"
            : null;
        if (desktopOs == null)
        {
            return;
        }
        var cacheRoot = EmbeddedDotnetCache.CacheRoot(OperatingSystem.IsWindows(),
            Environment.GetEnvironmentVariable, Path.GetTempPath());
        if (cacheRoot == null)
        {
            return;
        }
        string assemblyName = ProjectSettings.GetSetting("dotnet/project/assembly_name", "GarleZa").AsString();
        _cleanupFolder = Path.Combine(cacheRoot,
            EmbeddedDotnetCache.FolderName(assemblyName, desktopOs, Godot.Engine.GetArchitectureName()));
        // Copied into a local so the background lambda and the print see this value.
        string folder = _cleanupFolder;
        // Collected on the calling thread and handed to Remove with the folder.
        string[] runtime = RuntimeDirectories();
        _cleanup = Task.Run(() => EmbeddedDotnetCache.Remove(folder, runtime));
        _cleanup.ContinueWith(t =>
        {
            // Runs on the thread pool, not the main thread. Other outcomes print nothing.
            if (t.Result is EmbeddedDotnetCache.Outcome.Removed
                or EmbeddedDotnetCache.Outcome.Failed
                or EmbeddedDotnetCache.Outcome.NotGodotCopy or EmbeddedDotnetCache.Outcome.InUse)
            {
                GD.Print($".NET cache copy from older builds at {folder}: {t.Result}");
            }
        }, TaskScheduler.Default);
    }

    public static void TickLaunchSmoke(SceneTree tree)
    {
        if (!_launchSmoke || _launchSmokeDone)
        {
            return;
        }
        if (tree.CurrentScene?.SceneFilePath != MainMenuScene)
        {
            return;
        }
        // Only frames spent on the main menu count. Leaving the menu does not reset the count.
        if (++_launchSmokeFrames < LaunchSmokeMenuFrames)
        {
            return;
        }
        // Waits for cleanup so the marker reports its final outcome, and Result below does not
        // block.
        if (_cleanup is { IsCompleted: false })
        {
            return;
        }
        _launchSmokeDone = true;
        // _cleanup is still null when StartCacheCleanup returned early or was never called.
        string cleanup = _cleanup == null ? "skipped" : _cleanup.Result.ToString();
        // Loaded assemblies report their own path, so this shows where the runtime actually runs from.
        string corelib = typeof(object).Assembly.Location;
        GD.Print(
            $"{LaunchSmokeMarker} runtime={System.AppContext.BaseDirectory} corelib={corelib} " +
            $"cache={_cleanupFolder} cleanup={cleanup} update={DesktopUpdater.BootReport}");
        // _launchSmokeDone is already set, so ticks before exit print no second marker.
        tree.Quit(0);
    }

    // The folders the running program uses: its own base directory first, then corelib's and this
    // assembly's directories.
    static string[] RuntimeDirectories() => new[]
    {
        System.AppContext.BaseDirectory,
        EmbeddedRuntime(typeof(object)),
        EmbeddedRuntime(typeof(DesktopDotnetRuntime)),
    };

    // The directory the type's assembly resolved to - null where nothing is on disk to measure.
    internal static string EmbeddedRuntime(System.Type type)
    {
        try
        {
            return Path.GetDirectoryName(type.Assembly.Location);
        }
        catch (System.Exception)
        {
            return null;
        }
    }
}
