using System.Runtime.InteropServices;

namespace GarleZa.Net.Transport;

/// <summary>Resolves target-local native libraries without relying on the OS current directory search.</summary>
public static class RtcRuntime
{
    private static readonly object Gate = new();
    private static string? _libraryPath;
    private static IntPtr _library;
    private static bool _resolved;

    /// <summary>Overrides native discovery; packaged games normally should not need this.</summary>
    public static void SetNativeLibraryPath(string absolutePath)
    {
        if (!Path.IsPathFullyQualified(absolutePath)) throw new ArgumentException("Native library path must be absolute.", nameof(absolutePath));
        lock (Gate)
        {
            // Once resolution has started, the path can only be set again to the same value.
            if (_resolved && _libraryPath != absolutePath) throw new InvalidOperationException("The WebRTC native library is already loaded.");
            _libraryPath = absolutePath;
        }
    }

    /// <summary>
    /// Native library search order:
    /// 1. <see cref="SetNativeLibraryPath"/> or RF_WEBRTC_LIBRARY
    /// 2. the library packaged next to the launcher/app/current assembly
    /// 3. on Android and Linux bionic, dlopen by file name from the app library directory
    /// </summary>
    internal static IntPtr ResolveLibrary()
    {
        lock (Gate)
        {
            if (_library != IntPtr.Zero) return _library;
            if (!_resolved)
            {
                // The environment variable is read once, and only if no path was set before the
                // first resolve.
                _libraryPath ??= Environment.GetEnvironmentVariable("RF_WEBRTC_LIBRARY");
                _resolved = true;
            }
            string? path = _libraryPath;
            if (string.IsNullOrEmpty(path))
            {
                path = FindBesideApplication(ApplicationDirectories(), NativeFileName);
                // If nothing is found beside the app, a zero result is not cached, so the next
                // call searches again.
                if (path == null) return LoadFromAppLibraries();
            }
            // This check catches a relative RF_WEBRTC_LIBRARY. SetNativeLibraryPath already
            // rejects relative paths.
            if (!Path.IsPathFullyQualified(path)) throw new InvalidOperationException("RF_WEBRTC_LIBRARY must be an absolute path.");
            _library = NativeLibrary.Load(path);
            _libraryPath = path;
            return _library;
        }
    }

    /// <summary>Android/bionic reject absolute dlopen paths; bare SONAMEs resolve from the APK library dir.</summary>
    private static IntPtr LoadFromAppLibraries()
    {
        if (!LoadsByFileName(OperatingSystem.IsAndroid(), RuntimeInformation.RuntimeIdentifier)) return IntPtr.Zero;
        return NativeLibrary.TryLoad(NativeFileName, out IntPtr library) ? _library = library : IntPtr.Zero;
    }

    /// <summary>True only where <c>[DllImport("datachannel")]</c> dlopens a bare file name.</summary>
    internal static bool LoadsByFileName(bool isAndroid, string runtimeIdentifier) =>
        isAndroid || runtimeIdentifier.StartsWith("android-", StringComparison.Ordinal) ||
        runtimeIdentifier.StartsWith("linux-bionic-", StringComparison.Ordinal);

    /// <summary>Absolute <c>libdatachannel</c> path, or <see langword="null"/> when the platform decides later.</summary>
    internal static string? LocateLibrary()
    {
        lock (Gate)
        {
            // This only reports a path. It neither loads the library nor marks resolution as
            // started.
            string? overridePath = _libraryPath ?? Environment.GetEnvironmentVariable("RF_WEBRTC_LIBRARY");
            if (!string.IsNullOrEmpty(overridePath)) return overridePath;
        }
        return FindBesideApplication(ApplicationDirectories(), NativeFileName)
               ?? (LoadsByFileName(OperatingSystem.IsAndroid(), RuntimeInformation.RuntimeIdentifier) ? NativeFileName : null);
    }

    internal static string NativeFileName => OperatingSystem.IsWindows() ? "datachannel.dll"
        : OperatingSystem.IsMacOS() ? "libdatachannel.dylib" : "libdatachannel.so";

    private static string?[] ApplicationDirectories()
    {
        string? assemblyDirectory = null;
        // Assembly.Location can be empty or throw. Either way the directory stays null, and the
        // search skips it.
        try { assemblyDirectory = Path.GetDirectoryName(typeof(RtcRuntime).Assembly.Location); }
        catch (Exception) { }
        // The search order is process directory, base directory, then assembly directory. The
        // first existing file wins.
        return [
            Path.GetDirectoryName(Environment.ProcessPath),
            AppContext.BaseDirectory,
            assemblyDirectory
        ];
    }

    /// <summary>Exact-name search beside each candidate directory; null or empty directories are skipped.</summary>
    internal static string? FindBesideApplication(IEnumerable<string?> directories, string fileName)
    {
        foreach (string? directory in directories)
        {
            if (string.IsNullOrEmpty(directory)) continue;
            string path;
            // Directories that cannot be combined into a valid full path are skipped rather than
            // aborting the search.
            try { path = Path.GetFullPath(Path.Combine(directory, fileName)); }
            catch { continue; }
            if (File.Exists(path)) return path;
        }
        return null;
    }
}
