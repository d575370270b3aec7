using GarleZa.Core.Assets;

namespace GarleZa.Persistence;

public sealed record DesktopInstall(DesktopPlatform Platform, string Root, string Executable)
{
    /// <summary>The folder the new copy is unpacked into, next to the game.</summary>
    public const string StagingFolderName = ".rf-update";

    public const string MacStagingFolderName = "update";

    public const string WindowsExecutable = "GarleZa.exe";
    public const string LinuxExecutable = "GarleZa.x86_64";
    public const string PackName = "GarleZa.pck";

    public static string KeyOf(DesktopPlatform platform) => platform switch
    {
        DesktopPlatform.Windows => "windows",
        DesktopPlatform.Linux => "linux",
        _ => "macos",
    };

    public string ManifestKey => KeyOf(Platform);

    public enum Refusal { None, UnknownLayout, Translocated }

    /// <summary>Reads the layout out of the running executable's own path.</summary>
    public static DesktopInstall? Locate(DesktopPlatform platform, string executablePath, out Refusal refusal)
    {
        // Set up front so every early return reports UnknownLayout. Only the translocation branch
        // and the two successes change it.
        refusal = Refusal.UnknownLayout;
        if (string.IsNullOrWhiteSpace(executablePath))
            return null;
        // Made absolute so walking up through parent folders also works for a relative path.
        string exe = Path.GetFullPath(executablePath);
        if (!File.Exists(exe))
            return null;
        string? dir = Path.GetDirectoryName(exe);
        if (dir is null)
            return null;

        if (platform == DesktopPlatform.MacOS)
        {
            // <App>.app/Contents/MacOS/<exe>
            string? contents = Path.GetDirectoryName(dir);
            string? bundle = contents is null ? null : Path.GetDirectoryName(contents);
            // The folder names are compared case-sensitively, but the .app suffix is not.
            if (bundle is null
                || !bundle.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(Path.GetFileName(dir), "MacOS", StringComparison.Ordinal)
                || !string.Equals(Path.GetFileName(contents), "Contents", StringComparison.Ordinal))
                return null;

            // Gatekeeper runs an app copied off a disk image from a throwaway
            // path. Refuse rather than produce an update that cannot land.
            if (exe.Contains("/AppTranslocation/", StringComparison.Ordinal))
            {
                refusal = Refusal.Translocated;
                return null;
            }
            // On macOS, Root is the .app bundle, not the MacOS folder that holds the executable.
            if (!Directory.Exists(Path.Combine(bundle, "Contents", "Resources")))
                return null;
            refusal = Refusal.None;
            return new DesktopInstall(platform, bundle, exe);
        }

        string expected = platform == DesktopPlatform.Windows ? WindowsExecutable : LinuxExecutable;
        if (!string.Equals(Path.GetFileName(exe), expected, StringComparison.OrdinalIgnoreCase))
            return null;
        // No marker file needed: any folder holding this binary next to its
        // pck already told us where the game is.
        if (!File.Exists(Path.Combine(dir, PackName)))
            return null;
        refusal = Refusal.None;
        return new DesktopInstall(platform, dir, exe);
    }

    /// <summary>
    /// Where the new copy is unpacked. Windows and Linux keep it beside the
    /// game; macOS keeps it with the player's data so the bundle never
    /// carries it.
    /// </summary>
    public string StagingRoot(string dataRoot)
        => Platform == DesktopPlatform.MacOS
            ? System.IO.Path.Combine(dataRoot, MacStagingFolderName)
            : System.IO.Path.Combine(Root, StagingFolderName);

    /// <summary>
    /// On macOS the backup sits beside the bundle as a hidden folder. For example,
    /// /Applications/GarleZa.app becomes /Applications/.GarleZa.app.previous. On other
    /// platforms it goes inside the staging folder.
    /// </summary>
    public string BackupPath(string stagingRoot)
        => Platform == DesktopPlatform.MacOS
            ? System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(Root)!,
                "." + System.IO.Path.GetFileName(Root) + ".previous")
            : System.IO.Path.Combine(stagingRoot, "previous");

    /// <summary>
    /// The part of <paramref name="unpacked"/> that replaces this install.
    /// Some archives carry one wrapping folder; it is not assumed away.
    /// Returns null when this does not look like a copy of the game.
    /// </summary>
    public string? FindPayload(string unpacked)
    {
        if (!Directory.Exists(unpacked))
            return null;
        if (Platform == DesktopPlatform.MacOS)
        {
            string? app = null;
            foreach (string directory in OrdinalListing.Directories(unpacked))
            {
                if (!directory.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                    continue;
                // A second .app makes the payload ambiguous, so null is returned rather than
                // picking one.
                if (app is not null)
                    return null;
                app = directory;
            }
            if (app is null)
                return null;
            // The new bundle must hold an executable with the same file name as the running one.
            if (!File.Exists(System.IO.Path.Combine(app, "Contents", "MacOS",
                System.IO.Path.GetFileName(Executable))))
                return null;
            return app;
        }
        // The unpacked folder itself is checked first, then only one level down. The first
        // subfolder in ordinal order that holds both files wins.
        if (HoldsGame(unpacked))
            return unpacked;
        foreach (string directory in OrdinalListing.Directories(unpacked))
            if (HoldsGame(directory))
                return directory;
        return null;
    }

    public string PayloadExecutable(string payload) => Platform == DesktopPlatform.MacOS
        ? System.IO.Path.Combine(payload, "Contents", "MacOS", System.IO.Path.GetFileName(Executable))
        : System.IO.Path.Combine(payload, System.IO.Path.GetFileName(Executable));

    /// <summary>
    /// Both the executable, named as in the running install, and the pck must be present.
    /// </summary>
    private bool HoldsGame(string dir)
        => File.Exists(System.IO.Path.Combine(dir, System.IO.Path.GetFileName(Executable)))
            && File.Exists(System.IO.Path.Combine(dir, PackName));
}
