/*
 * Keeps content-addressed copies of mods under Root/world_mods, one folder per 64-character
 * content hash, so a saved world can reopen the exact mod bytes it was created with. Freeze
 * captures a library copy for a new world. Resolve and ReadRetainedBundle load a copy back, and
 * Resolve can recover a missing copy from the library when its hash matches. Import stores an
 * exported bundle, and Discard deletes a copy. Every public instance method takes one static lock,
 * and both caches are static too, so all instances share them; cached entries are trusted only
 * while a directory fingerprint is unchanged.
 */
using GarleZa.Core.Sim;
using GarleZa.Persistence;

namespace GarleZa.Mods;

/// <summary>
/// Immutable copies of mods needed by saved worlds.
/// </summary>
public sealed class WorldModStore
{
    /// <summary>
    /// Static, so calls made through separate instances are serialised as well.
    /// </summary>
    private static readonly object StoreLock = new();
    /// <summary>
    /// Keyed by retained folder path; it holds the verified mod with the folder's fingerprint at
    /// verification time, so ReadRetained can skip rehashing.
    /// </summary>
    private static readonly Dictionary<string, (InstalledMod Mod, ulong Fingerprint)> Verified = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by Root plus the source directory, so stores with different roots keep separate
    /// entries; each entry ties a library copy's fingerprint to the reference built from it.
    /// </summary>
    private static readonly Dictionary<string, (ulong Fingerprint, WorldModReference Reference)> Frozen = new(StringComparer.Ordinal);

    public string Root { get; }
    public WorldModStore(string? rootOverride = null) =>
        Root = Path.Combine(rootOverride ?? AppPaths.Root, "world_mods");

    /// <summary>Capture one exact enabled copy for a newly created world.</summary>
    public WorldModReference Freeze(InstalledMod mod)
    {
        lock (StoreLock)
        {
            var key = Root + "|" + mod.Directory;
            var fingerprint = Fingerprint(mod.Directory);
            // The cached reference is reused only when the source tree is unchanged, the manifest
            // still names the same id and version, and the retained folder still exists; otherwise
            // the bundle is read and hashed again.
            if (Frozen.TryGetValue(key, out var cached) && cached.Fingerprint == fingerprint
                && cached.Reference.Id == mod.Manifest.Id && cached.Reference.Version == mod.Manifest.Version
                && Directory.Exists(Path.Combine(Root, cached.Reference.ContentHash)))
                return cached.Reference;
            var bundle = ReadBundle(mod.Directory);
            // The bundle is read after the fingerprint is taken, so a manifest that differs from
            // the caller's means the folder changed in between.
            if (bundle.Manifest.Id != mod.Manifest.Id || bundle.Manifest.Version != mod.Manifest.Version)
                throw new InvalidDataException("The mod changed while selecting it. Reopen Select Mods.");
            var reference = new WorldModReference
            {
                Id = bundle.Manifest.Id, Version = bundle.Manifest.Version, ContentHash = Hash(bundle),
            };
            ValidateReference(reference);
            Retain(reference, bundle);
            // The cache stores the fingerprint taken before reading, so a change made during the
            // read forces a rebuild next time.
            Frozen[key] = (fingerprint, reference);
            return reference;
        }
    }

    /// <summary>Return the retained bytes for a saved world and recover a missing copy from the library.</summary>
    public InstalledMod Resolve(WorldModReference reference, ModStore library)
    {
        lock (StoreLock)
        {
            ValidateReference(reference);
            var directory = Path.Combine(Root, reference.ContentHash);
            RequireOrdinaryPath(directory, Root);
            if (!Directory.Exists(directory))
            {
                var installed = library.FindVersion(reference.Id, reference.Version)
                    ?? throw new InvalidDataException($"Missing {reference.Id} {reference.Version}. Import its original .spacemod to open this world.");
                var bundle = ReadBundle(installed.Directory);
                // The library copy is accepted only if its recomputed hash equals the reference,
                // so a same-version mod with edited content cannot stand in.
                if (Hash(bundle) != reference.ContentHash)
                    throw new InvalidDataException($"{reference.Id} {reference.Version} has different content. This world needs its original .spacemod.");
                Retain(reference, bundle);
            }
            // The result goes through ReadRetained even right after retaining, which rechecks the
            // hash of the stored copy.
            return ReadRetained(reference);
        }
    }

    public void Import(WorldModReference reference, ModBundle bundle)
    {
        lock (StoreLock)
        {
            ValidateReference(reference);
            ModPack.ValidateBundle(bundle);
            // A bundle is stored only if its id, version and content hash all match the reference.
            if (bundle.Manifest.Id != reference.Id || bundle.Manifest.Version != reference.Version || Hash(bundle) != reference.ContentHash)
                throw new InvalidDataException("The exported mod does not match this world's content reference.");
            Retain(reference, bundle);
        }
    }

    public bool IsRetained(WorldModReference reference)
    {
        lock (StoreLock)
        {
            ValidateReference(reference);
            return Directory.Exists(Path.Combine(Root, reference.ContentHash));
        }
    }
    public void Discard(WorldModReference reference)
    {
        lock (StoreLock)
        {
            ValidateReference(reference);
            var folder = Path.Combine(Root, reference.ContentHash);
            RequireOrdinaryPath(folder, Root);
            // The verified cache entry is dropped. Frozen entries keep pointing at the hash, but
            // Freeze checks that the folder exists before reusing them.
            Verified.Remove(folder);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    public ModBundle ReadRetainedBundle(WorldModReference reference)
    {
        lock (StoreLock)
        {
            ValidateReference(reference);
            return ReadBundle(ReadRetained(reference).Directory);
        }
    }

    private InstalledMod ReadRetained(WorldModReference reference)
    {
        var folder = Path.Combine(Root, reference.ContentHash);
        RequireOrdinaryPath(folder, Root);
        // The cached mod is returned only while the id, the version and the folder fingerprint all
        // still match.
        if (Verified.TryGetValue(folder, out var cached) && cached.Mod.Manifest.Id == reference.Id
            && cached.Mod.Manifest.Version == reference.Version && Fingerprint(folder) == cached.Fingerprint)
            return cached.Mod;
        // Retained folders hold the mod under a content subfolder. A lookup miss is reported as an
        // old-format save if a legacy mod.json is found there, otherwise as incomplete.
        var mod = new ModStore(folder, "content").FindVersion(reference.Id, reference.Version)
            ?? throw new InvalidDataException(RetainedInOldFormat(folder, reference)
                ? Loc.F("This world was saved with {0} in the old mod format. Choose Select mods to use the installed copy.", reference.Id)
                : Loc.F("The retained copy of {0} is incomplete.", reference.Id));
        RequireOrdinaryPath(mod.Directory, Root);
        // Rehashing the stored bytes catches copies that were edited on disk after retention.
        if (Hash(ReadBundle(mod.Directory)) != reference.ContentHash)
            throw new InvalidDataException($"The retained copy of {reference.Id} has changed. Restore the original world_mods backup.");
        Verified[folder] = (mod, Fingerprint(folder));
        return mod;
    }

    private void Retain(WorldModReference reference, ModBundle bundle)
    {
        var folder = Path.Combine(Root, reference.ContentHash);
        RequireOrdinaryPath(folder, Root);
        // An existing folder is never overwritten; ReadRetained verifies it instead and throws if
        // its content no longer matches the hash.
        if (Directory.Exists(folder)) { ReadRetained(reference); return; }
        Directory.CreateDirectory(Root);
        // The bundle is installed into a unique staging folder and then moved, so the hash-named
        // folder appears only once it is complete. After a successful move the staging path no
        // longer exists, so the finally block deletes only a failed attempt.
        var temporary = Path.Combine(Root, ".staging-" + Guid.NewGuid().ToString("N"));
        try
        {
            new ModStore(temporary, "content").Install(bundle, overwrite: false);
            Directory.Move(temporary, folder);
        }
        finally { if (Directory.Exists(temporary)) Directory.Delete(temporary, true); }
    }

    private static bool RetainedInOldFormat(string folder, WorldModReference reference)
    {
        var modJson = Path.Combine(folder, "content", reference.Id, reference.Version, "mod.json");
        try
        {
            // Read failures count as not old format, so the caller falls back to the incomplete
            // message.
            return File.Exists(modJson)
                && LegacyModFormat.IsLegacy(new Dictionary<string, byte[]> { ["mod.json"] = File.ReadAllBytes(modJson) });
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    public static void ValidateReference(WorldModReference reference)
    {
        var idError = ModIdentity.ValidateId(reference.Id);
        if (idError != null) throw new InvalidDataException(idError);
        if (!ModVersion.TryParse(reference.Version, out _))
            throw new InvalidDataException($"Invalid mod version for {reference.Id}.");
        // Requiring exactly 64 lowercase hex characters means the hash can only be one plain
        // folder name beneath Root; uppercase digits are rejected.
        if (reference.ContentHash == null || reference.ContentHash.Length != 64)
            throw new InvalidDataException($"Missing content hash for {reference.Id}.");
        if (reference.ContentHash.Any(c => c is not (>= '0' and <= '9' or >= 'a' and <= 'f')))
            throw new InvalidDataException($"Invalid content hash for {reference.Id}.");
    }
    private static string Hash(ModBundle bundle) => ModPack.ContentHashHex(bundle);

    /// <summary>
    /// Measure a copy's visible tree without reading bulk assets into memory. Every
    /// file, folder, size, attribute, and timestamp changes the fingerprint so restored or rewritten
    /// content is rebuilt before a new save can trust the cached reference.
    /// </summary>
    private static ulong Fingerprint(string folder)
    {
        if (!Directory.Exists(folder)) return 0;
        // Each path character, write time, attribute set and file length is folded in by xor and
        // then multiply, in enumeration order.
        var hash = 14695981039346656037UL;
        void Mix(ulong value) => hash = (hash ^ value) * 1099511628211UL;
        foreach (var item in new DirectoryInfo(folder).EnumerateFileSystemInfos("*", SearchOption.AllDirectories))
        {
            foreach (var character in item.FullName) Mix(character);
            Mix((ulong)item.LastWriteTimeUtc.Ticks);
            Mix((ulong)(int)item.Attributes);
            if (item is FileInfo file) Mix((ulong)file.Length);
        }
        // 0 is reserved for a missing folder, so an existing tree that hashes to 0 is reported as
        // 1.
        return hash == 0 ? 1UL : hash;
    }

    // Share the normal library reader: retained folders are saved trees, never extracted
    // .spacemod packs, and file/frame/reference/asset limits stay centralized.
    public static ModBundle ReadBundle(string directory) => ModStore.ReadDirectory(directory);

    private static void RequireOrdinaryPath(string path, string? boundary = null) => ModStore.RequireOrdinaryPath(path, boundary);
}
