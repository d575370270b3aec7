using GarleZa.Core.Codec;
using GarleZa.Persistence;

namespace GarleZa.Mods;

/// Works that ship with the app and are installed into the mod store from their bundles.
public static class BundledMods
{
    /// Identity, bundle resource and version of each work that ships with the app.
    public static IReadOnlyList<(string Id, string Resource, string Version)> Assets { get; } =
    [
        ("skywriter.planet9",   "res://mods/planet9.spacemod",   "1.1.0"),
        ("spacegame.fun-nbody", "res://mods/fun_nbody.spacemod", "1.4.0"),
    ];

    public static bool IsBundled(string id)
    {
        foreach (var (assetId, _, _) in Assets) if (assetId == id) return true;
        return false;
    }

    /// The once-only marker a release seen leaves, so another release of the same id is seen in turn.
    public static string ReleaseMarker(string id, string version) => id + "@" + version;

    /// Installs each shipped work that is not installed, and upgrades an installed copy to a newer
    /// bundled version once the work has been seen before. The ids and release markers returned are
    /// for the caller to record as seen. A work installed but never seen is only reported, not
    /// changed. A store that cannot be read, or a bundle that cannot be read or unpacked, is passed
    /// over without being marked seen, so a later run can still install it.
    public static List<string> InstallNewBundles(ModStore store, UserSettings settings, Func<string, byte[]?>? bundleLoader = null)
    {
        // The default loader treats the resource as a file path. A missing file yields null, and
        // the bundle is skipped.
        bundleLoader ??= DefaultLoader;
        var seen = settings.BundledModsSeen;
        var newlyInstalled = new List<string>();
        // The installed list is fetched lazily, at most once per run.
        List<InstalledMod>? installed = null;
        foreach (var (id, resource, version) in Assets)
        {
            var release = ReleaseMarker(id, version);
            string? activeVersion;
            // When the store cannot be read, this work is skipped unmarked, so a later run tries
            // again.
            try { activeVersion = store.ActiveVersion(id); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            // Not installed: install it and report what has not been seen yet.
            if (activeVersion is null)
            {
                // Both the id and the release marker are reported, each only when it has not been
                // seen yet.
                if (TryInstall(store, (id, resource, version), bundleLoader))
                {
                    AddOnce(newlyInstalled, seen, id);
                    AddOnce(newlyInstalled, seen, release);
                }
                continue;
            }
            // The release was already seen. The copy is upgraded only when it is strictly older
            // and the store lacks this version, and nothing new is reported.
            if (seen.Contains(release))
            {
                if (OlderThan(activeVersion, version))
                {
                    bool hasOffered;
                    try { hasOffered = store.HasVersion(id, version); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        continue;
                    }
                    if (!hasOffered)
                    {
                        installed ??= store.List();
                        TryUpgrade(store, installed, (id, resource, version), bundleLoader);
                    }
                }
                continue;
            }
            // The work was seen but not this release. The marker is reported only when TryUpgrade
            // succeeds or finds nothing to do.
            if (seen.Contains(id))
            {
                installed ??= store.List();
                if (TryUpgrade(store, installed, (id, resource, version), bundleLoader))
                    newlyInstalled.Add(release);
            }
            else
            {
                // The work was never seen, so it is reported but left unchanged.
                newlyInstalled.Add(id);
                newlyInstalled.Add(release);
            }
        }
        return newlyInstalled;
    }

    /// Strictly older by version ordering.
    private static bool OlderThan(string installedVersion, string offeredVersion) =>
        ModVersion.TryParse(installedVersion, out var installed)
        && ModVersion.TryParse(offeredVersion, out var offered)
        && installed.CompareTo(offered) < 0;

    private static void AddOnce(List<string> newly, ICollection<string> seen, string entry)
    {
        if (!seen.Contains(entry)) newly.Add(entry);
    }

    /// <summary>
    /// Any failure, including a bundle whose manifest id differs, returns false and installs
    /// nothing.
    /// </summary>
    private static bool TryInstall(ModStore store, (string Id, string Resource, string Version) asset,
        Func<string, byte[]?> bundleLoader)
    {
        try
        {
            var bytes = bundleLoader(asset.Resource);
            if (bytes is null) return false;
            var unpackErrors = new CodecErrors();
            var bundle = ModPack.TryUnpack(bytes, unpackErrors);
            if (bundle is null || unpackErrors.IsNotEmpty || bundle.Manifest.Id != asset.Id) return false;
            store.Install(bundle);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns true when there is nothing to do: no listed copy, an unparseable version, or a copy
    /// that is not older. False means the bundle could not be loaded or did not match id and
    /// version.
    /// </summary>
    private static bool TryUpgrade(ModStore store, List<InstalledMod> installed, (string Id, string Resource, string Version) asset,
        Func<string, byte[]?> bundleLoader)
    {
        var existing = installed.Find(mod => mod.Manifest.Id == asset.Id);
        if (existing is null) return true;
        if (!ModVersion.TryParse(asset.Version, out var offered)
            || !ModVersion.TryParse(existing.Manifest.Version, out var current)
            || current.CompareTo(offered) >= 0) return true;
        try
        {
            var bytes = bundleLoader(asset.Resource);
            if (bytes is null) return false;
            var unpackErrors = new CodecErrors();
            var fresh = ModPack.TryUnpack(bytes, unpackErrors);
            if (fresh is null || unpackErrors.IsNotEmpty || fresh.Manifest.Id != asset.Id || fresh.Manifest.Version != asset.Version)
                return false;
            store.Install(fresh);
            return true;
        }
        catch { return false; }
    }

    private static byte[]? DefaultLoader(string path) => File.Exists(path) ? File.ReadAllBytes(path) : null;
}
