using Godot;
using GarleZa.Persistence;
using System.Runtime.ExceptionServices;

namespace GarleZa.Engine;

/// <summary>
/// Lets a player with the AppImage — and nothing else — produce two logs worth sending:
/// what *was* happening when it broke, and what the app was doing when it didn't.
///
/// One file holds both, one telling a story from top to bottom, because the asymmetry between those
/// two halves is the whole point. When it breaks there *is* something at the end of the normal log —
/// Godot writes a backtrace when a signal kills the process — but when it just stops, the last event is
/// sometimes only a few seconds old and points at nothing. <see cref="DeviceLog"/> cannot tell the two
/// apart: it forgets a Vulkan "failure" the instant the app then shows it working.
///
/// The marker doubles as the on-switch for the verbose half. A bug reporter cannot set an environment
/// variable, and the victim is usually on the unsupported-GL MOBILE path, which is exactly the thing
/// verification on the GTX 980 cannot exercise.
/// </summary>
public static class CrashReporter
{
    /// <summary>Beside the executable, like <c>force_network_scan</c> — an empty file the owner touches.</summary>
    public const string VerboseMarker = "diagnostics_verbose.txt";

    private static string _root; // null until Install, so the properties below are safe before it and under a test host
    private static bool _verbose;
    private static double _elapsed;
    private static int _firstChanceCount;

    // A seeded determinism bug has an exception in every frame. Without a ceiling that one bug paints a
    // one-second heartbeat right off the screen; 500 is far more than a single investigation needs.
    private const int MaxFirstChance = 500;

    /// <summary>True when the first-chance section will start with "diagnostics are verbose".</summary>
    public static bool Verbose => _verbose;

    /// <summary>
    /// Hooks the process. Call once, <b>before anything can throw</b> — the OS.cs window-size mutation
    /// that blanked the iPad is the reason those handlers must already be attached when it happens.
    /// </summary>
    public static void Install(string dataRoot)
    {
        // A second Install is ignored, so each handler is attached only once and no entry is ever
        // written twice.
        if (_root != null) return;
        _root = GarleZa.Core.Assets.StoragePaths.Normalize(dataRoot);

        // The marker is looked up under dataRoot as passed and is read only here, so adding or
        // removing it takes effect at the next launch.
        _verbose = System.IO.File.Exists(System.IO.Path.Combine(dataRoot, VerboseMarker));

        System.AppDomain.CurrentDomain.UnhandledException += (_, e) => Record("unhandled exception", Describe(e.ExceptionObject));
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) => Record("unobserved task exception", Describe(e.Exception));

        // Without the marker only the two crash handlers exist, and Tick returns early on the same
        // flag.
        if (!_verbose) return;

        Record("verbose diagnostics enabled",
            "diagnostics_verbose.txt present; recording first-chance exceptions and a per-second heartbeat.");

        System.AppDomain.CurrentDomain.FirstChanceException += (_, e) =>
        {
            // Post-increment tests the count before raising it, so entries 0 through 499 are
            // written and later ones are dropped.
            if (_firstChanceCount++ >= MaxFirstChance) return;
            Record("first-chance exception", Describe(e.Exception));
        };

        // A normal quit ends the file with this entry, so a log that stops after a heartbeat
        // without one shows a process that never reached exit.
        System.AppDomain.CurrentDomain.ProcessExit += (_, _) => Record("process exit", System.Environment.StackTrace);
    }

    /// <summary>Called from the autoload's <c>_Process</c> — the only safe place to rate-limit on game time.</summary>
    public static void Tick(double delta)
    {
        if (!_verbose || _root == null) return;

        _elapsed += delta;
        int second = (int)_elapsed;
        // Truncation turns accumulated game time into whole seconds: 0.99 and 1.01 give 0 and 1,
        // so at most one heartbeat is written per second. The start value of -1 lets second 0
        // write.
        if (second == _lastWholeSecond) return;
        _lastWholeSecond = second;

        Record("heartbeat",
            $"t={second}s frames={Godot.Engine.GetFramesDrawn()} " +
            $"fps={Godot.Engine.GetFramesPerSecond():0} " +
            $"managed={System.GC.GetTotalMemory(forceFullCollection: false) / (1024 * 1024)}MB " +
            $"gc={System.GC.CollectionCount(0)}/{System.GC.CollectionCount(1)}/{System.GC.CollectionCount(2)} " +
            "scene=" + SceneName());
    }

    /// <summary>
    /// Appends one entry. Swallows everything: this class is called *from* inside crash handlers, and a
    /// logger that can itself crash the game is indefensible.
    /// </summary>
    public static void Record(string title, string body)
    {
        // Read into a local once so the null test and the append see the same root.
        string root = _root;
        if (root == null) return;
        CrashLog.Append(root, Header(title), body);
    }

    private static string Header(string title)
    {
        // UTC with a literal Z keeps entries ordered and comparable whatever the player's time
        // zone.
        string when = System.DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "Z";
        return $"{title}  {when}  v{Version()}  {OS.GetName()}  {OS.GetModelName()}  scene={SceneName()}";
    }

    private static string Version()
    {
        // Not the build under test guarantees the constant; the project setting does (UpdateChecker.CurrentVersion does the same).
        try
        {
            var version = ProjectSettings.GetSetting("application/config/version", default);
            return version.VariantType == Variant.Type.Nil ? "dev" : version.AsString();
        }
        catch { return "dev"; }
    }

    private static string SceneName()
    {
        // "-" means there is no tree or no current scene. "?" means the lookup itself threw.
        try { return (Godot.Engine.GetMainLoop() as SceneTree)?.CurrentScene?.Name.ToString() ?? "-"; }
        catch { return "?"; }
    }

    private static string Describe(object error)
    {
        // ExceptionObject need not be an Exception, and an overridden ToString can return null.
        if (error == null) return "(no exception object)";
        return error is System.Exception exception ? exception.ToString() : error.ToString() ?? "(unprintable)";
    }

    // Which whole second the heartbeat was last written for — an index *into* the run, so it needs no
    // wall clock (the same reason DeviceLog never reads one).
    private static int _lastWholeSecond = -1;
}
