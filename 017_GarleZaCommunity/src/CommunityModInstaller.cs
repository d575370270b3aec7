using GarleZa.Core.Codec;
using GarleZa.Mods;

namespace GarleZa.Community;

/// <summary>State of one mod a rocket needs, as far as this device knows.</summary>
public enum ModInstallState
{
    /// <summary>Installed at a version the rocket is satisfied with.</summary>
    Ready,
    /// <summary>Not installed.</summary>
    Missing,
    /// <summary>Installed, but older than the rocket wants.</summary>
    Update,
    /// <summary>Ships with GarleZa, and an installed mod uses the same id.</summary>
    Overridden,
    /// <summary>Ships with GarleZa. A mod with this name is not wanted.</summary>
    Bundled
}

/// <summary>One row of the install plan.</summary>
public sealed record ModInstallStep(CommunityDependency Dependency, ModInstallState State, string? InstalledVersion)
{
    /// <summary>True when the step needs a download: the mod is missing or
    /// outdated.</summary>
    public bool NeedsDownload => State is ModInstallState.Missing or ModInstallState.Update;
}

/// <summary>
/// Turns a rocket's mod requirements into a plan and carries out one install.
/// </summary>
public static class CommunityModInstaller
{
    /// <summary>
    /// Decides what each requirement needs. <paramref name="activeVersion"/>
    /// answers "which version of this id is active on this device" and returns
    /// null when there is none.
    /// </summary>
    public static IReadOnlyList<ModInstallStep> Plan(
        IReadOnlyList<CommunityDependency> dependencies,
        Func<string, string?> activeVersion)
    {
        var steps = new List<ModInstallStep>(dependencies.Count);
        foreach (CommunityDependency dependency in dependencies)
        {
            string? installed = activeVersion(dependency.PackageId);
            ModInstallState state;
            // Bundled mods are never version-compared. Only whether an installed copy shadows them
            // matters.
            if (dependency.Bundled) state = installed == null ? ModInstallState.Bundled : ModInstallState.Overridden;
            else if (installed == null) state = ModInstallState.Missing;
            else if (ModVersion.TryParse(installed, out var have) &&
                     ModVersion.TryParse(dependency.Version, out var want) &&
                     have.CompareTo(want) < 0) state = ModInstallState.Update;
            else state = ModInstallState.Ready;
            steps.Add(new ModInstallStep(dependency, state, installed));
        }
        return steps;
    }

    /// <summary>The outcome of taking one install off a queue.</summary>
    public sealed record Result(string PackageId, string Version, string Name, bool AlreadyInstalled, string? Kept);

    /// <summary>
    /// Unpacks a downloaded mod and installs it into the store. The archive's
    /// own id is the one that must match — never the title a browse row showed
    /// — which is what stops a row from naming one mod while another is what
    /// lands on disk.
    /// </summary>
    public static Result InstallArchive(byte[] archive, string expectedPackageId, ModStore store)
    {
        var errors = new CodecErrors();
        ModBundle? bundle = ModPack.TryUnpackForImport(archive, errors);
        if (bundle is null)
        {
            IReadOnlyList<string> reasons = errors.ToList();
            throw new CommunityException(reasons.Count > 0
                ? Loc.F("The mod could not be read: {0}", reasons[0])
                : Loc.T("The mod could not be read."));
        }
        ModManifest manifest = bundle.Manifest;
        // Ordinal comparison, so ids differing only in case are rejected.
        if (!string.Equals(manifest.Id, expectedPackageId, StringComparison.Ordinal))
            throw new CommunityException(Loc.F("The download was the mod \"{0}\", not \"{1}\".", manifest.Id, expectedPackageId));

        // This is read before Install, because afterwards the version would always exist.
        bool already = store.HasVersion(manifest.Id, manifest.Version);
        try
        {
            store.Install(bundle, overwrite: false);
        }
        catch (InvalidOperationException) when (already)
        {
            // The copy already on disk becomes the active one, and the downloaded bytes are
            // discarded.
            store.TryActivateVersion(manifest.Id, manifest.Version);
            return new Result(manifest.Id, manifest.Version, manifest.Name, true,
                Loc.F("You already have a different copy of {0} {1} on this device. It was kept.", manifest.Name, manifest.Version));
        }

        store.TryActivateVersion(manifest.Id, manifest.Version);
        return new Result(manifest.Id, manifest.Version, manifest.Name, already, null);
    }

    /// <summary>Downloads a mod and installs it.</summary>
    public static async Task<Result> DownloadAndInstallAsync(
        CommunityClient client, string modId, string packageId, ModStore store,
        CancellationToken cancellationToken = default)
    {
        (byte[] archive, _) = await client.DownloadModAsync(modId, cancellationToken);
        // The token only prevents the work from starting. Once InstallArchive is running, it is
        // not observed.
        return await Task.Run(() => InstallArchive(archive, packageId, store), cancellationToken);
    }
}
