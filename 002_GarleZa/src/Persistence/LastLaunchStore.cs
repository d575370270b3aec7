using System.IO;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Persistence;

public static class LastLaunchStore
{
    public const string FileName = "last_launch.json";

    /// <summary>
    /// A non-null rootOverride replaces AppPaths.Root. The file name never changes.
    /// </summary>
    public static string PathFor(string? rootOverride = null) =>
        System.IO.Path.Combine(rootOverride ?? AppPaths.Root, FileName);

    /// <summary>Writes <paramref name="blueprint"/> atomically. Best-effort: any failure is
    /// swallowed — losing a cache must never stop a launch.</summary>
    public static bool Save(GridBlueprint blueprint, string? rootOverride = null)
    {
        // A null blueprint yields false instead of throwing, which keeps Save best-effort.
        return blueprint != null &&
            SaveCraft(new CraftBlueprint(blueprint), rootOverride);
    }

    /// <summary>Writes the full Flight Computer workflow atomically. Best-effort, but scripts and
    /// their separate active/stop policy stay together instead of being dropped as sidecars.</summary>
    public static bool SaveCraft(CraftBlueprint craft, string? rootOverride = null)
    {
        // An empty design is never written, so an earlier cached craft stays on disk. Both loaders
        // also treat zero parts as nothing cached.
        if (craft.Blueprint.Parts.Count == 0) return false;
        try
        {
            // Encoding is inside the try, so codec failures are swallowed just like IO errors.
            AppPaths.WriteAllTextAtomic(PathFor(rootOverride), CraftBlueprintCodec.Encode(craft));
            return true;
        }
        catch (System.Exception)
        {
            return false;
        }
    }

    /// <summary>Reads the last launched craft with its computer workflow intact.</summary>
    public static CraftBlueprint? TryLoadCraft(string? rootOverride = null)
    {
        try
        {
            var path = PathFor(rootOverride);
            if (!File.Exists(path)) return null;
            var loaded = CraftBlueprintCodec.DecodeRecovering(File.ReadAllText(path));
            return loaded.Blueprint.Parts.Count == 0 ? null : loaded;
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    /// <summary>Reads the last launched craft. Best-effort: any failure (missing, truncated,
    /// version-mismatched) yields null rather than an exception.</summary>
    public static GridBlueprint? TryLoad(string? rootOverride = null)
    {
        try
        {
            var path = PathFor(rootOverride);
            if (!File.Exists(path)) return null;
            // Reads only the blueprint from the file SaveCraft writes. Any decode error yields
            // null.
            var bp = BlueprintCodec.Decode(File.ReadAllText(path));
            return bp.Parts.Count == 0 ? null : bp;
        }
        catch (System.Exception)
        {
            return null;
        }
    }
}
