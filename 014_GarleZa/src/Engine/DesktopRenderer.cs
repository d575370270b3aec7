using System.Collections.Generic;
using Godot;
using GarleZa.Core.Platform;

namespace GarleZa.Engine;

/// <summary>
/// Lets the player pick the desktop rendering backend, starting clean on a machine where the default
/// fails. The engine ships with Forward+ and OpenGL compiled in; this changes which one starts.
///
/// The choice is written to an override file that the engine reads at startup, so it takes effect on
/// the next launch. Under Auto, a launch on a software adapter, or Forward+ launches that keep
/// failing to reach steady frames, switch the override to OpenGL and restart the process.
///
/// Only on a desktop feature: editor runs and drivers without a real window are left alone.
/// </summary>
internal static class DesktopRenderer
{
    public const string OverridePath = "user://renderer_override.cfg";
    private const string StatePath = "user://renderer_state.cfg";
    private const string Section = "renderer";

    /// <summary>
    /// A pending Forward+ launch that never sees a steady frame is called dead after this many in a
    /// row. One can be a slow first start on a machine that still works; two is a pattern.
    /// </summary>
    private const int FailedLaunchesForFallback = 2;

    /// <summary>
    /// Steady-frame timing lives in the shared watch, so it can be tested on its own.
    /// </summary>
    private static readonly SteadyFrameWatch Watch = new();

    /// <summary>
    /// True when this launch runs Forward+ under Auto outside the editor, so its frames are watched.
    /// </summary>
    private static bool _tracking;

    /// <summary>
    /// False under the dummy driver, which opens no real window: there is nothing to pick, and a
    /// stray restart request would hit every headless boot.
    /// </summary>
    public static bool Available =>
        OS.HasFeature("pc") && RenderingServer.GetCurrentRenderingDriverName() != "dummy";

    public static IReadOnlyList<Choice> Choices =>
        OS.HasFeature("windows")
            ? new[] { Choice.Auto, Choice.Vulkan, Choice.Direct3D12, Choice.OpenGL }
            : OS.HasFeature("macos")
                // Forward+ on macOS is Metal through MoltenVK.
                ? new[] { Choice.Auto, Choice.OpenGL }
                // Direct3D 12 is Windows-only.
                : new[] { Choice.Auto, Choice.Vulkan, Choice.OpenGL };

    /// <summary>
    /// The player's saved choice. Going back to Auto also clears the failure record, which makes
    /// retrying painless.
    /// </summary>
    public static Choice CurrentChoice
    {
        // A missing state file or an unknown key reads as Auto, so a fresh install starts on the
        // project's own renderer.
        get => ParseChoice((string)LoadState().GetValue(Section, "choice", "auto"));
        set
        {
            var state = LoadState();
            state.SetValue(Section, "choice", ChoiceKey(value));
            if (value == Choice.Auto)  // back on the default: nothing to explain, nothing to retry
            {
                // Clearing the streak, the fallback and software reasons and the pending mark
                // means a later Forward+ launch is judged from scratch.
                state.SetValue(Section, "failed", 0);
                state.SetValue(Section, "fallback", false);
                state.SetValue(Section, "software", false);
                state.SetValue(Section, "pending", false);
            }
            // State is saved before the override is written, so a failed override write still
            // leaves the choice recorded.
            state.Save(StatePath);
            WriteOverride(value);
        }
    }

    /// <summary>
    /// What is actually rendering, read from the engine rather than remembered, so the player
    /// sees what they are really running. Null off desktop.
    /// </summary>
    public static Status? Current()
    {
        if (!Available) return null;

        var state = LoadState();
        var chosen = ParseChoice((string)state.GetValue(Section, "choice", "auto")) != Choice.Auto;
        var software = (bool)state.GetValue(Section, "software", false);
        var failed = (bool)state.GetValue(Section, "fallback", false);

        // An explicit choice outranks the Auto reasons, and a software adapter outranks the
        // failure streak.
        var reason = chosen ? "setting"
                   : software ? "software"
                   : failed ? "failed"
                   : "default";

        return new Status(RenderingServer.GetCurrentRenderingDriverName(), reason);
    }

    /// <summary>
    /// Called once the scene tree exists, after the override has been applied: decides this launch
    /// and restarts the process on OpenGL if the GPU driver cannot draw.
    /// False if Forward+ is not running under Auto, in which case the state is left alone.
    /// Returning true means the process is quitting; the caller returns without touching it.
    /// </summary>
    public static bool BeginLaunch(SceneTree tree)
    {
        if (!Available) return false;

        var state = LoadState();
        var asked = ParseChoice((string)state.GetValue(Section, "choice", "auto"));
        var isOpenGl = RenderingServer.GetCurrentRenderingMethod() == "gl_compatibility";

        // Only Forward+ under Auto is watched; an explicit choice or an OpenGL launch is never
        // switched or counted.
        _tracking = asked == Choice.Auto && !isOpenGl && !OS.HasFeature("editor");
        if (!_tracking) return false;

        var adapter = RenderingServer.GetVideoAdapterName();
        // The adapter counts as software by its name or by the engine reporting a CPU device type.
        if (SoftwareAdapter.IsSoftware(adapter, RenderingServer.GetVideoAdapterType()
            == RenderingDevice.DeviceType.Cpu))
        {
            // Mesa's llvmpipe, WARP and the like: a complete, working Vulkan driver that draws
            // the game on the CPU.
            //
            // The renderer is fixed at startup, so switching means writing the override and
            // restarting.
            state.SetValue(Section, "software", true);
            return SwitchToOpenGL(tree, state, $"{RenderingServer.GetCurrentRenderingDriverName()} " +
                $"is running on the software renderer '{adapter}' (no GPU driver for it)");
        }

        // A pending mark still set here means the previous launch never reached steady frames, so
        // it is counted now. For example, failed 1 plus pending gives 2, which meets the
        // threshold.
        var failures = state.GetValue(Section, "failed", 0).AsInt32();
        if ((bool)state.GetValue(Section, "pending", false)) failures++;
        state.SetValue(Section, "failed", failures);

        // A launch that reaches steady frames resets the count to zero, so only consecutive
        // failures reach this.
        if (failures >= FailedLaunchesForFallback)
        {
            state.SetValue(Section, "fallback", true);
            return SwitchToOpenGL(tree, state, $"{failures} launches never reached steady frames on " +
                $"{RenderingServer.GetCurrentRenderingDriverName()}");
        }

        // Set before any scene loads, so a crash even before the flight scene counts against this
        // launch.
        state.SetValue(Section, "pending", true);
        state.Save(StatePath);
        return false;
    }

    private static bool SwitchToOpenGL(SceneTree tree, ConfigFile state, string why)
    {
        // Cleared so the launch being abandoned here is not counted as a failure later.
        state.SetValue(Section, "pending", false);
        state.Save(StatePath);
        WriteOverride(Choice.OpenGL);

        GD.PushWarning($"[renderer] {why}; restarting on OpenGL.");
        // Restarts with the same command line, so only the renderer differs.
        OS.SetRestartOnExit(true, OS.GetCmdlineArgs());
        tree.Quit();
        return true;
    }

    /// <summary>
    /// Marks the launch pending when the flight scene opens. It is cleared only once the watch sees
    /// steady frames, so a crash or hang in between still counts as a failed launch on the next run.
    /// </summary>
    public static void OnSceneChanged(string scenePath)
    {
        // Only the flight scene is timed; menus do not prove the renderer can hold steady frames.
        if (!_tracking || scenePath != "res://scenes/flight.tscn") return;
        Watch.Arm();
        SetPending(true);
    }

    public static void Tick(double delta)
    {
        // The first steady stretch clears the pending mark and the failure streak.
        if (_tracking && Watch.Tick(delta)) SetPending(false);
    }

    /// <summary>
    /// Run from NOTIFICATION_WM_CLOSE_REQUEST, which on desktop fires before the scene tree and
    /// RenderingDevice are freed. The engine's own teardown occasionally crashes afterwards, and
    /// that crash must not be read as a display driver failure on the next launch.
    /// </summary>
    public static void OnQuitting()
    {
        // Only a quit the watch accepts as deliberate clears the mark; otherwise the launch still
        // counts as failed.
        if (_tracking && Watch.EndOnPurpose()) SetPending(false);
    }

    private static void SetPending(bool pending)
    {
        var state = LoadState();
        state.SetValue(Section, "pending", pending);
        // Success resets the streak, which keeps the fallback count consecutive.
        if (!pending) state.SetValue(Section, "failed", 0);
        state.Save(StatePath);
    }

    private static void WriteOverride(Choice choice)
    {
        // Auto is the ABSENCE of the file, so the project's own settings apply.
        if (choice == Choice.Auto)
        {
            var global = ProjectSettings.GlobalizePath(OverridePath);
            if (System.IO.File.Exists(global)) System.IO.File.Delete(global);
            return;
        }

        // Written in the engine's project settings format, with only the keys for the chosen
        // backend.
        var lines = new List<string> { "config_version=5", "", "[rendering]", "" };
        switch (choice)
        {
            case Choice.OpenGL:
                lines.Add("renderer/rendering_method=\"gl_compatibility\"");
                break;
            case Choice.Direct3D12:
                lines.Add("renderer/rendering_method=\"forward_plus\"");
                lines.Add("rendering_device/driver.windows=\"d3d12\"");
                break;
            case Choice.Vulkan:
                lines.Add("renderer/rendering_method=\"forward_plus\"");
                lines.Add("rendering_device/driver.windows=\"vulkan\"");
                // Linux and the BSDs share the "linuxbsd" platform name.
                lines.Add("rendering_device/driver.linuxbsd=\"vulkan\"");
                break;
        }
        // ModeFlags.Write is still a truncate: this string is the whole file.
        using var file = FileAccess.Open(OverridePath, FileAccess.ModeFlags.Write);
        // On failure the previous override stays as it was, and the next launch runs whatever it
        // names.
        if (file is null)
        {
            GD.PushWarning(
                $"[renderer] Could not write {OverridePath}: {FileAccess.GetOpenError()}");
            return;
        }
        file.StoreString(string.Join("\n", lines) + "\n");
    }

    private static ConfigFile LoadState()
    {
        var state = new ConfigFile();
        // The load result is ignored: a missing or unreadable file leaves an empty config, so
        // every read falls back to its default.
        state.Load(StatePath);
        return state;
    }

    /// <summary>
    /// Anything unrecognised falls back to Auto rather than failing.
    /// </summary>
    private static Choice ParseChoice(string key) => key switch
    {
        "vulkan" => Choice.Vulkan,
        "d3d12" => Choice.Direct3D12,
        "opengl" => Choice.OpenGL,
        _ => Choice.Auto,
    };

    private static string ChoiceKey(Choice choice) => choice switch
    {
        Choice.Vulkan => "vulkan",
        Choice.Direct3D12 => "d3d12",
        Choice.OpenGL => "opengl",
        _ => "auto",
    };

    /// <summary>The backend that is rendering, and why it was picked.</summary>
    public readonly record struct Status(string Backend, string Reason)
    {
        /// <summary>
        /// Any of the engine's OpenGL driver names counts, whichever variant it is.
        /// </summary>
        public bool UsesOpenGL => Backend == "opengl3" || Backend == "opengl3_angle" || Backend == "opengl3_es";
    }

    public enum Choice
    {
        Auto,
        Vulkan,
        Direct3D12,
        OpenGL,
    }
}
