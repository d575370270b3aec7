using System;
using System.IO;
using Godot;
using GarleZa.Persistence;

namespace GarleZa.Engine;

public static class AndroidUserData
{
    public const string PackageName = "com.example.garleza";

    /// <summary>
    /// Android scoped storage allows this app's own media folder without filesystem permissions;
    /// that makes saves/images reachable by file managers while remaining app-private on API 30+.
    /// </summary>
    public static string ResolveMediaRoot()
    {
        if (!OS.HasFeature("android")) return null;

        try
        {
            string external = OS.GetEnvironment("EXTERNAL_STORAGE");
            if (string.IsNullOrEmpty(external)) external = "/storage/emulated/0";
            string candidate = System.IO.Path.Combine(external, "Android", "media", PackageName);
            Directory.CreateDirectory(candidate);
            // CreateDirectory can succeed on a folder that is not writable; this probe throws in
            // that case, so the caller falls back. The process id keeps probe names from
            // colliding.
            string probe = System.IO.Path.Combine(candidate, ".write-probe-" + System.Environment.ProcessId); File.WriteAllText(probe, "ok"); File.Delete(probe);
            // A missing .nomedia is not fatal; the folder is still used.
            if (!MediaScanExclusion.EnsureMarker(candidate))
                GD.Print("Could not write .nomedia; game pictures may show in the phone gallery");
            return candidate;
        }
        catch (Exception ex)
        {
            GD.Print("Shared media storage unavailable, staying on internal user://: " + ex.Message);
            return null;
        }
    }
}
