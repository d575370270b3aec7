using System;
using Godot;
using GarleZa.Core.Platform;

namespace GarleZa.Engine;

/// <summary>
/// GPU choice on Android, through the GarleZaRenderer plugin.
/// The backend is fixed at engine boot, hence the "restart to apply" choice.
/// </summary>
internal static class AndroidRenderer
{
    public const string FlightScene = "res://scenes/flight.tscn";

    /// <summary>
    /// Read once at type initialization; every public entry point returns early off Android.
    /// </summary>
    private static readonly bool Android = OS.HasFeature("android");
    private static readonly StringName PluginName = "GarleZaRenderer";
    private static readonly StringName StatusMethod = "getStatus";
    private static readonly StringName GetChoiceMethod = "getChoice";
    private static readonly StringName SetChoiceMethod = "setChoice";
    private static readonly StringName ReportMethod = "reportFrames";
    /// <summary>
    /// Set on the first miss so the warning is pushed once per process, though Plugin() is called
    /// every frame.
    /// </summary>
    private static bool Missing;

    private static readonly SteadyFrameWatch Watch = new();

    public static bool Available => Plugin() != null;

    /// <summary>What this session boots as, for the settings screen.</summary>
    public static Status? Current()
    {
        var gd = Plugin();
        if (gd is null) return null;
        // Split keeps at most three fields, so a GPU name containing ';' stays whole; a reply with
        // fewer fields gives null.
        var fields = gd.Call(StatusMethod).AsString().Split(';', 3);
        return fields.Length == 3 ? new Status(fields[0], fields[1], fields[2]) : null;
    }

    public readonly record struct Status(string Backend, string Reason, string Gpu)
    {
        /// <summary>True when the session is on the compatibility backend.</summary>
        public bool UsesCompatibility => Backend == "compatibility";
    }

    public enum Choice { Auto, Vulkan, Compatibility }

    /// <summary>
    /// The persisted preference. Read and written synchronously so the settings
    /// value matches what the next boot will do; takes effect after a restart.
    /// </summary>
    public static Choice CurrentChoice
    {
        get
        {
            var gd = Plugin();
            // No plugin, or an unrecognized value, reads as Auto.
            return gd?.Call(GetChoiceMethod).AsString() switch
            {
                "vulkan" => Choice.Vulkan,
                "compatibility" => Choice.Compatibility,
                _ => Choice.Auto,
            };
        }
        set
        {
            var gd = Plugin();
            // Without the plugin the preference is quietly not saved.
            gd?.Call(SetChoiceMethod, value switch
            {
                Choice.Vulkan => "vulkan",
                Choice.Compatibility => "compatibility",
                _ => "auto",
            });
        }
    }

    /// <summary>Arms the clean-run watch on every entry into a flight sim.</summary>
    public static void OnSceneChanged(string scenePath)
    {
        if (!Android || scenePath != FlightScene || Plugin() is not { } gd) return;
        // A false report goes out on every flight entry, before the watch is armed.
        gd.Call(ReportMethod, false);
        Watch.Arm();
    }

    /// <summary>Per-frame tick; reports a clean run once the watch signals one.</summary>
    public static void Tick(double delta)
    {
        if (!Android) return;
        // The watch runs whether or not the plugin exists; without it the report is dropped.
        if (Watch.Tick(delta))
            Plugin()?.Call(ReportMethod, true);
    }

    /// <summary>A flight left through the pause menu counts; an unwatched one does not.</summary>
    public static void OnPaused()
    {
        if (!Android) return;
        if (Watch.EndOnPurpose())
            Plugin()?.Call(ReportMethod, true);
    }

    private static GodotObject Plugin()
    {
        if (!Android) return null;
        if (Godot.Engine.HasSingleton(PluginName))
            return Godot.Engine.GetSingleton(PluginName);
        if (!Missing)
        {
            Missing = true;
            GD.PushWarning($"[renderer] {PluginName} is missing from this build; " +
                           "Vulkan is used on every device.");
        }
        return null;
    }
}
