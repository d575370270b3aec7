using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GarleZa.Core.Assets;
using GarleZa.Core.Bodies;
using GarleZa.Core.Codec;
using GarleZa.Persistence;

namespace GarleZa.Mods;

/// <summary>
/// Disk store of installed mods. Every mod lives under
/// <c>mods/{id}/{version}/mod.json</c>, with an <c>active</c> pointer file in
/// the mod's home naming its current version. Ids and versions are validated
/// before they become paths.
/// </summary>
public class ModStore
{
    private const string ReleaseFile = "release.json";
    private const string ActivePointerFile = "active";

    /// <summary>
    /// Per-mod Body Studio's own source folder, inside the mod's home folder
    /// beside the version folders and never part of the mod: dot-prefixed, so
    /// the library scan skips it.
    /// </summary>
    private const string BodyStudioDir = ".body-studio";
    private readonly string _folderName;
    private readonly string _rootOverride;

    private static readonly object StoreLock = new();

    /// <summary>
    /// Bumped by every mutation, so a scan computed before one can never be
    /// served after it — exact, where a file-time stamp is not.
    /// </summary>
    private static long _generation;
    /// <summary>
    /// Entries are keyed by the full mods-folder path, but _generation is static, so a write
    /// through any store makes every root's entry stale.
    /// </summary>
    private static readonly Dictionary<string, (long Generation, LibraryScan Scan)> ScanCache = new(StringComparer.Ordinal);
    private string _createdRoot;
    private int _libraryRequests;
    private static Task<LibraryScan> _scanInFlight;
    private static (string Root, long Generation) _scanInFlightKey;

    public const string ClosePictureIdSuffix = ".closeup";

    /// <summary>
    /// Drops the scan cache — after a write that did not go through this
    /// store (an archive unpacked or a mod imported straight into the folder).
    /// </summary>
    public static void InvalidateCache() => Interlocked.Increment(ref _generation);

    /// <param name="rootOverride">A specific <i>data</i> root (the folder that owns
    /// the target's <c>Mods</c>); <c>null</c> uses the platform root.</param>
    /// <param name="folderName">The mods folder's name under the root.</param>
    public ModStore(string? rootOverride = null, string folderName = "mods")
    {
        _rootOverride = rootOverride is null ? null : StoragePaths.Normalize(rootOverride);
        _folderName = folderName;
    }

    /// <summary>This mod target’s <c>Mods</c> folder.</summary>
    private string Root
    {
        get
        {
            var path = Path.Combine(_rootOverride ?? AppPaths.Root, _folderName);
            // The last created path is remembered, so the directory is created only when the
            // resolved path changes.
            if (_createdRoot != path) { Directory.CreateDirectory(path); _createdRoot = path; }
            return path;
        }
    }

    /// <summary>The mod's home folder — the one place ids become paths.</summary>
    private string ModHome(string id)
    {
        // This is the only gate between a caller's id and a path under Root; an id that fails
        // ValidateFileName never becomes a path.
        var idError = ModIdentity.ValidateFileName(id);
        if (idError is not null) throw new ArgumentException($"mod id \"{id}\": {idError}");
        return Path.Combine(Root, id);
    }

    public bool IsInstalled(string id) => TryActiveVersionDir(ModHome(id)) is not null;

    /// <summary>
    /// The version the mod's ACTIVE pointer names — what the folder resolves to
    /// right now. Null when missing.
    /// </summary>
    public string? ActiveVersion(string id) =>
        TryActiveVersionDir(ModHome(id)) is { } dir ? Path.GetFileName(dir) : null;

    /// <summary>
    /// An unparsable version answers false instead of throwing; a valid one is looked up under its
    /// canonical folder name.
    /// </summary>
    public bool HasVersion(string id, string version) =>
        ModVersion.TryParse(version, out _) &&
        File.Exists(Path.Combine(ModHome(id), VersionDirName(version), "mod.json"));

    /// <summary>
    /// Every per-asset API resolves through this overload. Touching an asset of a mod with no
    /// version folder creates an empty 0.1.0 folder and points ACTIVE at it.
    /// </summary>
    private string ModDir(string id) => ModDir(id, "0.1.0");

    /// <summary>
    /// The mod's version folder to write into, creating it for a mod that does
    /// not exist yet (tests and tools that call the mutating API with a bare id).
    /// Existing mods always resolve to their ACTIVE version — writes follow the
    /// pointer.
    /// </summary>
    private string ModDir(string id, string versionForCreate)
    {
        var home = ModHome(id);
        if (TryActiveVersionDir(home) is { } active) return active;
        var dir = VersionDirName(versionForCreate);
        // Creating the folder and pointer changes what a scan would find, so it is bracketed like
        // any other write.
        using var _ = Mutation.Begin();
        Directory.CreateDirectory(Path.Combine(home, dir));
        WriteActivePointer(home, dir);
        return Path.Combine(home, dir);
    }

    /// <summary>
    /// The mod's ACTIVE version folder, or null. The pointer is trusted only
    /// while it names an existing, valid version; a missing, temporary, or
    /// version-less folder is invisible — and because that is the only source
    /// of truth about “current”, a mod folder holding versions but no valid
    /// pointer still resolves: deterministically to the highest valid
    /// version, with the pointer healed so external deletes cannot leave the
    /// pointer naming a removed folder.
    /// </summary>
    private static string? TryActiveVersionDir(string home)
    {
        if (!Directory.Exists(home)) return null;
        var pointer = Path.Combine(home, ActivePointerFile);
        try
        {
            if (File.Exists(pointer))
            {
                var name = File.ReadAllText(pointer).Trim();
                // The pointer counts only if its text parses as a version and that folder has a
                // mod.json. Otherwise, or on a read error, the folders are scanned below.
                if (ModVersion.TryParse(name, out _) && File.Exists(Path.Combine(home, name, "mod.json")))
                    return Path.Combine(home, name);
            }
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        string? best = null;
        var bestVersion = default(ModVersion);
        foreach (var (name, version) in VersionDirs(home))
            if (best is null || bestVersion.CompareTo(version) < 0) { best = name; bestVersion = version; }
        if (best is null) return null;
        // Healing is best effort: a failed pointer write still returns the chosen folder. This
        // write does not go through Mutation, so it does not bump the cache generation.
        try { WriteActivePointer(home, best); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        return Path.Combine(home, best);
    }

    /// <summary>Every version folder under the mod's home with a <c>mod.json</c>.</summary>
    private static List<(string Name, ModVersion Version)> VersionDirs(string home)
    {
        var list = new List<(string Name, ModVersion Version)>();
        if (!Directory.Exists(home)) return list;
        foreach (var dir in OrdinalListing.Directories(home))
        {
            var name = Path.GetFileName(dir);
            if (ModVersion.TryParse(name, out var version) && File.Exists(Path.Combine(dir, "mod.json")))
                list.Add((name, version));
        }
        return list;
    }

    /// <summary>Points the active version at one version folder, atomically.</summary>
    private static void WriteActivePointer(string home, string versionDir)
    {
        Directory.CreateDirectory(home);
        AppPaths.WriteAllTextAtomic(Path.Combine(home, ActivePointerFile), versionDir, true);
    }

    /// <summary>
    /// Canonical version folder name — throws if the version is not the
    /// admissible one (callers that accept user input validate first).
    /// </summary>
    private static string VersionDirName(string version)
    {
        if (!ModVersion.TryParse(version, out var parsed))
            throw new ArgumentException(ModIdentity.ValidateVersion(version));
        // The parsed form is returned, so different spellings of one version map to one folder.
        return parsed.ToString();
    }

    /// <summary>
    /// The mod's version folders, <b>admissible versions only</b>, highest
    /// SemVer first — folders that are not valid versions (temporaries,
    /// trash, strays) never appear, and the ACTIVE version is always
    /// listed first.
    /// </summary>
    public List<string> ListVersions(string id)
    {
        var home = ModHome(id);
        var active = TryActiveVersionDir(home) is { } activeDir ? Path.GetFileName(activeDir) : null;
        var versions = VersionDirs(home);
        versions.Sort((x, y) => y.Version.CompareTo(x.Version));
        var result = new List<string>();
        // The ACTIVE version leads even when it is not the highest: with ACTIVE 1.0.0 and 2.0.0
        // installed, the list is 1.0.0, 2.0.0.
        if (active is not null) result.Add(active);
        foreach (var (name, _) in versions)
            if (name != active) result.Add(name);
        return result;
    }

    /// <summary>
    /// Makes one of the mod's version folders ACTIVE (atomically, through the
    /// pointer file). Nothing else changes — no files are renamed, deleted or
    /// rewritten. A missing version activates nothing.
    /// </summary>
    public bool TryActivateVersion(string id, string version)
    {
        var home = ModHome(id);
        var dir = VersionDirName(version);
        if (!File.Exists(Path.Combine(home, dir, "mod.json"))) return false;
        using var _ = Mutation.Begin();
        WriteActivePointer(home, dir);
        return true;
    }

    /// <summary>
    /// The mod's manifest at one exact version folder, verified as that exact
    /// (id, version): an invalid requested identity throws, and a folder the
    /// manifest does not belong to matches nothing. It reports what is on disk.
    /// </summary>
    public InstalledMod? FindVersion(string id, string version)
    {
        RequireValidIdentity(id, version);
        var manifest = TryReadManifest(Path.Combine(ModHome(id), VersionDirName(version)));
        // The requested version must match the manifest's spelling exactly, while the folder is
        // looked up under its canonical name.
        return manifest?.Id == id && manifest.Version == version
            ? new InstalledMod { Manifest = manifest, Directory = Path.Combine(ModHome(id), VersionDirName(version)) }
            : null;
    }

    /// <summary>
    /// Whether any mod holds more version folders than <paramref name="keep"/>
    /// — the cheap idle-start check that skips the garbage collection.
    /// </summary>
    public bool AnyModExceedsRetention(int keep = 3)
    {
        foreach (var mod in List())
            if (ListVersions(mod.Manifest.Id).Count > keep) return true;
        return false;
    }

    /// <summary>
    /// Deletes version folders beyond the newest <paramref name="keep"/>, for
    /// every mod — but never the ACTIVE version and never one of the pinned
    /// exact versions. Delete-only: nothing here rewrites the active pointer.
    /// Returns the folders removed.
    /// </summary>
    public List<string> GcReleases(IReadOnlyCollection<(string ModId, string Version)> pinned, int keep = 3)
    {
        var removed = new List<string>();
        using var _ = Mutation.Begin();
        var keepKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (modId, version) in pinned)
            if (ModVersion.TryParse(version, out var pv)) keepKeys.Add($"{modId}\n{pv}");
        foreach (var mod in List())
        {
            var id = mod.Manifest.Id;
            var home = ModHome(id);
            var active = TryActiveVersionDir(home) is { } activeDir ? Path.GetFileName(activeDir) : null;
            var versions = VersionDirs(home);
            versions.Sort((x, y) => y.Version.CompareTo(x.Version));
            // The first keep entries of the descending list are kept by position. With keep 3 and
            // versions 1.4, 1.3, 1.2, 1.1, 1.0, only 1.1 and 1.0 are candidates, and each still
            // survives if it is ACTIVE or pinned.
            for (var i = keep; i < versions.Count; i++)
            {
                var (name, _) = versions[i];
                if (string.Equals(name, active, StringComparison.OrdinalIgnoreCase)) continue;
                if (keepKeys.Contains($"{id}\n{name}")) continue;
                // A folder that cannot be deleted, for example because it is locked, is skipped
                // and not reported as removed.
                try { Directory.Delete(Path.Combine(home, name), true); removed.Add($"{id} {name}"); }
                catch (IOException) { } catch (UnauthorizedAccessException) { } // locked
            }
        }
        return removed;
    }

    /// <summary>
    /// Converts any mod version folder still in the old single-file format.
    /// Idempotent; returns one line per converted folder.
    /// </summary>
    public List<string> ConvertLegacyInstalls()
    {
        var converted = new List<string>();
        using var _ = Mutation.Begin();
        lock (StoreLock)
        {
            foreach (var home in OrdinalListing.Directories(Root))
            {
                if (IsTransientDir(home)) continue;
                var active = TryActiveVersionDir(home);
                foreach (var versionDir in OrdinalListing.Directories(home))
                {
                    if (IsTransientDir(versionDir)) continue;
                    var outcome = LegacyModFormat.ConvertInstall(
                        versionDir, Path.Combine(home, BodyStudioDir), versionDir == active);
                    if (outcome is not null) converted.Add($"{Path.GetFileName(home)}: {outcome}");
                }
            }
        }
        return converted;
    }

    public List<InstalledMod> List() => new(Scan().Mods);

    /// <summary>
    /// Folders the last scan refused to load or found faulty, with the reason.
    /// </summary>
    public List<(string Id, string Reason)> ListUnreadable() => new(Scan().Unreadable);

    /// <summary>
    /// Whether the library picture is already cached for this store's root.
    /// </summary>
    public bool IsScanCached
    {
        get
        {
            // This is the same key Root builds, but computed without creating the folder.
            var key = Path.Combine(_rootOverride ?? AppPaths.Root, _folderName);
            lock (ScanCache)
                return ScanCache.TryGetValue(key, out var c) && c.Generation == Interlocked.Read(ref _generation);
        }
    }

    internal int LibraryRequests => Volatile.Read(ref _libraryRequests);

    /// <summary>
    /// One reader pass over the mod folders: every installed mod plus a
    /// problem entry per folder that is present but not listable — evaluated
    /// once per write generation, shared by every consumer, and served back
    /// only while nothing has written since. A mod written through the store
    /// has its cache entry rewritten in place (the library-panel refresh right
    /// after a write must not hit the disk a second time); any other write
    /// bumps the generation and the next read does the real pass.
    /// </summary>
    public LibraryScan Scan()
    {
        // Every call is counted, cache hits included, and the count is exposed through
        // LibraryRequests.
        Interlocked.Increment(ref _libraryRequests);
        var root = Root;
        var generation = Interlocked.Read(ref _generation);
        lock (ScanCache)
            if (ScanCache.TryGetValue(root, out var cached) && cached.Generation == generation)
                return cached.Scan;
        var scan = ReadLibrary(root);
        // The result is stored only if no write started while the disk was being read. A pass that
        // overlapped a mutation is still returned to this caller but is never cached.
        lock (ScanCache)
            if (Interlocked.Read(ref _generation) == generation) ScanCache[root] = (generation, scan);
        return scan;
    }

    /// <summary>
    /// The scan as a task: a cache hit completes at once; otherwise one
    /// background pass per root and generation is shared by every caller.
    /// </summary>
    public Task<LibraryScan> ScanAsync()
    {
        if (CachedScan() is { } hit) return Task.FromResult(hit.Scan);
        // The in-flight task is static and shared by all instances. Its key holds both root and
        // generation, so a different root or a newer generation starts a fresh pass instead of
        // joining an old one.
        var key = (Root, Interlocked.Read(ref _generation));
        lock (ScanCache)
        {
            if (_scanInFlight is { } task && _scanInFlightKey == key) return task;
            _scanInFlightKey = key;
            return _scanInFlight = Task.Run(Scan);
        }
    }

    /// <summary>
    /// Starts the scan now, off whatever thread is running — so the picker at
    /// its first open is one cache hit, not one pass per component and a
    /// frozen open. Failures are observed here, never left unobserved.
    /// </summary>
    public void Prefetch() => ScanAsync().ContinueWith(
        t => t.Exception,
        TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
        | TaskContinuationOptions.ExecuteSynchronously);

    /// <summary>
    /// The current scan without reading the disk, or null when the cache is
    /// cold or stale.
    /// </summary>
    private (string Root, long Generation, LibraryScan Scan)? CachedScan()
    {
        var root = Root;
        var generation = Interlocked.Read(ref _generation);
        lock (ScanCache)
            return ScanCache.TryGetValue(root, out var cached) && cached.Generation == generation
                ? (root, generation, cached.Scan)
                : null;
    }

    /// <summary>
    /// A just-completed store write updates that root's same-generation
    /// view. A queued external/archive invalidation leaves the cold cache
    /// alone — it must never serve our optimistic model.
    /// </summary>
    private static void StoreAfterOwnChange(string root, long generationBefore, LibraryScan scan)
    {
        lock (ScanCache)
        {
            var now = Interlocked.Read(ref _generation);
            // Mutation.Begin and Dispose each bump the generation, so exactly one store write
            // since the snapshot leaves it two higher: snapshot 10, Begin 11, Dispose 12. Any
            // other bump, from a second write or from InvalidateCache, makes the check fail and
            // leaves the cache cold for the next real pass.
            if (now == generationBefore + 2) ScanCache[root] = (now, scan);
        }
    }

    /// <summary>
    /// JsonObject and JsonArray can build their child collections on first access. Walking every
    /// node here does that on one thread, before the manifest enters the shared scan cache where
    /// several threads may read it. A null section matches no case and is skipped.
    /// </summary>
    private static void Materialize(ModManifest manifest)
    {
        // Walks every node of the manifest's JSON once before it is shared.
        static void Walk(JsonNode node)
        {
            switch (node)
            {
                case JsonObject o:
                    foreach (var (_, child) in o) Walk(child);
                    break;
                case JsonArray a:
                    foreach (var child in a) Walk(child);
                    break;
            }
        }
        Walk(manifest.Parts);
        Walk(manifest.Bodies);
        Walk(manifest.Structures);
        Walk(manifest.StructurePresets);
        Walk(manifest.Asteroids);
        Walk(manifest.Skins);
        Walk(manifest.AppearanceStyles);
        Walk(manifest.StarSystems);
        Walk(manifest.Start);
        Walk(manifest.Nebulae);
        Walk(manifest.Clusters);
        Walk(manifest.Galaxies);
    }

    /// <summary>The cold pass: every installed mod plus a problem entry per
    /// folder that is present but not listable.</summary>
    private static LibraryScan ReadLibrary(string libraryRoot)
    {
        var mods = new List<InstalledMod>();
        var unreadable = new List<(string Id, string Reason)>();
        foreach (var dir in OrdinalListing.Directories(libraryRoot))
        {
            if (IsTransientDir(dir)) continue;
            var id = Path.GetFileName(dir);
            var active = TryActiveVersionDir(dir);
            if (active == null)
            {
                // Present but not listable: a torn install whose version
                // folders are gone, or stray top-level files.
                if (Directory.EnumerateFileSystemEntries(dir).Any(p => !Path.GetFileName(p).StartsWith('.')))
                    unreadable.Add((id, "no version folder: a mod lives in mods/<id>/<version>/mod.json (or import it as a .spacemod)"));
                continue;
            }
            Dictionary<string, byte[]> files;
            try
            {
                files = ReadDefinitionFiles(active);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                unreadable.Add((id, ex.Message));
                continue;
            }
            var parsed = ModLayout.ReadManifest(files, new CodecErrors());
            // A mod whose manifest id differs from its folder name is not listed; the reasons
            // below report it instead.
            if (parsed != null && parsed.Id == id)
            {
                Materialize(parsed);
                mods.Add(new InstalledMod
                {
                    Manifest = parsed, Directory = active,
                    IdentityError = ModIdentity.ValidateId(parsed.Id)
                        ?? ModIdentity.ValidateVersion(parsed.Version),
                });
            }
            // Load problems beyond readability are problems too — the same
            // refusal-reason set the game uses to install.
            var reasons = new CodecErrors();
            // Legacy folders skip the manifest parse, so they surface with the conversion message
            // rather than with parse errors.
            var legacyFormat = LegacyModFormat.IsLegacy(files);
            var liveManifest = legacyFormat ? null : ModLayout.ReadManifest(files, reasons);
            if (liveManifest is null && reasons.IsEmpty) reasons.Add("still in the old single-file format and could not be converted");
            if (liveManifest is not null && liveManifest.Id != id)
                reasons.Add($"its mod.json id is \"{liveManifest.Id}\": the folder must have the same name");
            var rootFull = Path.GetFullPath(active);
            foreach (var file in OrdinalListing.Files(rootFull, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(rootFull, file).Replace(Path.DirectorySeparatorChar, '/');
                // release.json, system junk and dot-prefixed paths are not classified, matching
                // what ReadDirectory leaves out.
                if (relative == ReleaseFile || ModLayout.IsSystemJunk(relative) || IsHidden(relative)) continue;
                if (ModLayout.Classify(relative, out _, out var refusal) is null) reasons.Add(refusal!);
            }
            // A mod can appear in the mod list and still have a problem entry here. The message
            // keeps the first three reasons: with five, it reads "a; b; c (and 2 more)".
            if (reasons.IsNotEmpty)
                unreadable.Add((id, string.Join("; ", reasons.ToList().Take(3))
                    + (reasons.Count > 3 ? $" (and {reasons.Count - 3} more)" : "")));
        }
        return new LibraryScan(mods, unreadable);
    }

    /// <summary>True when an installed mod has this id.</summary>
    public bool Contains(string id) => List().Any(m => m.Manifest.Id == id);

    /// <summary>Creates a new empty mod folder holding just a <c>mod.json</c> for now.</summary>
    public ModManifest CreateBlank(string id, string name)
    {
        RequireValidIdentity(id, "0.1.0");
        // Contains looks at the scan's mod list, so a folder present only as a problem entry does
        // not count as existing.
        if (Contains(id)) throw new InvalidOperationException($"Mod \"{id}\" already exists");
        var manifest = new ModManifest { Id = id, Name = name, Version = "0.1.0" };
        WriteManifest(manifest);
        return manifest;
    }

    /// <summary>
    /// Copies a mod's files under a new id and name; null when the source is
    /// not installed.
    /// </summary>
    public ModManifest? Duplicate(string sourceId, string newId, string newName)
    {
        // The source id only has to be a valid folder name, so a mod listed with an identity error
        // can still be copied; the new id must pass the full identity check.
        var sourceIdError = ModIdentity.ValidateFileName(sourceId);
        if (sourceIdError is not null) throw new ArgumentException($"mod id \"{sourceId}\": {sourceIdError}");
        RequireValidIdentity(newId, "0.1.0");
        var source = ReadBundle(sourceId);
        if (source is null) return null;
        var clone = source.Manifest.With(newId, newName, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, false, null, null, null, false);
        var files = new Dictionary<string, byte[]>(source.Files.Count);
        // Every source file is copied first, then the clone's definition files replace the
        // source's under the same keys.
        foreach (var pair in source.Files) files[pair.Key] = pair.Value;
        foreach (var pair in ModLayout.DefinitionFiles(clone)) files[pair.Key] = pair.Value;
        using var _ = Mutation.Begin();
        // This writes into newId's ACTIVE folder if one exists, otherwise into a new folder for
        // the clone's version.
        lock (StoreLock) WriteFiles(ModDir(newId, clone.Version), files);
        return clone;
    }

    /// <summary>Swap and sweep folders stay dot-prefixed — excluded everywhere scans look.</summary>
    private static bool IsTransientDir(string path)
    {
        var name = Path.GetFileName(path);
        // Either rule hides a folder: a dot prefix (staging, Body Studio, rename temporaries) or
        // ".trash-" anywhere in the name (versions moved aside by an overwrite).
        return name.StartsWith('.') || name.Contains(".trash-");
    }

    /// <summary>Deletes leftover swap folders + rollback trash dirs. Returns names removed.</summary>
    public List<string> SweepTransientDirs()
    {
        var swept = new List<string>();
        void TryDelete(string path, string label)
        {
            try { Directory.Delete(path, true); swept.Add(label); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        using var _ = Mutation.Begin();
        foreach (var home in OrdinalListing.Directories(Root))
        {
            // A dot-prefixed entry at the top level, such as a leftover staging folder, is removed
            // whole.
            if (IsTransientDir(home)) { TryDelete(home, Path.GetFileName(home)); continue; }
            foreach (var versionDir in OrdinalListing.Directories(home))
            {
                var name = Path.GetFileName(versionDir);
                // Inside a home the Body Studio folder is dot-prefixed too but holds editor
                // sources, so it is kept. Everything else dot-prefixed or containing ".trash-" is
                // removed.
                if (!string.Equals(name, BodyStudioDir, StringComparison.OrdinalIgnoreCase) && IsTransientDir(versionDir))
                    TryDelete(versionDir, $"{Path.GetFileName(home)}/{name}");
            }
        }
        return swept;
    }

    private static ModManifest? TryReadManifest(string dir)
    {
        try { return ModLayout.ReadManifest(ReadDefinitionFiles(dir), new CodecErrors()); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>Every definition file of one folder, keyed by relative path.</summary>
    private static Dictionary<string, byte[]> ReadDefinitionFiles(string dir)
    {
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var manifest = Path.Combine(dir, "mod.json");
        // With no mod.json the map is empty, and callers read that as no manifest.
        if (!File.Exists(manifest)) return files;
        files["mod.json"] = File.ReadAllBytes(manifest);
        foreach (var kind in ModLayout.Kinds)
        {
            var folder = Path.Combine(dir, kind.Folder);
            if (!Directory.Exists(folder)) continue;
            foreach (var item in OrdinalListing.Directories(folder))
            {
                var definition = Path.Combine(item, kind.DefinitionFile);
                if (File.Exists(definition))
                    files[$"{kind.Folder}/{Path.GetFileName(item)}/{kind.DefinitionFile}"] = File.ReadAllBytes(definition);
            }
        }
        // Deep-sky definitions are sibling .json files, not one-per-folder.
        var deepsky = Path.Combine(dir, "deepsky");
        if (Directory.Exists(deepsky))
            foreach (var file in OrdinalListing.Files(deepsky, "*.json", SearchOption.TopDirectoryOnly))
                files[$"deepsky/{Path.GetFileName(file)}"] = File.ReadAllBytes(file);
        return files;
    }

    /// <summary>
    /// Reads a mod folder into a bundle — every file except the release
    /// record, system junk and hidden entries — refusing symbolic links and
    /// applying the file-count and size limits as it reads.
    /// </summary>
    public static ModBundle? ReadDirectory(string directory)
    {
        RequireOrdinaryPath(directory);
        var files = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // The whole read has a 256 MiB budget (268435456 bytes), and each file is capped at 64 MiB
        // (67108864). After 200 MiB has been read, only 56 MiB remains, so a 60 MiB file is
        // refused even though it is under the per-file cap.
        long remaining = 268435456L;
        var rootFull = StoragePaths.Normalize(directory);
        var ancestors = new HashSet<string>(StringComparer.Ordinal) { rootFull };
        foreach (var path in OrdinalListing.Files(rootFull, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(rootFull, path).Replace(Path.DirectorySeparatorChar, '/');
            if (relative == ReleaseFile || ModLayout.IsSystemJunk(relative) || IsHidden(relative))
                continue;
            RequireOrdinaryEntry(path);
            // Each directory between the file and the root is checked for reparse points once.
            // HashSet.Add returns false for a directory already checked, and that stops the walk,
            // because its ancestors were checked along with it.
            for (var ancestor = Path.GetDirectoryName(path);
                 ancestor is not null && !StoragePaths.SameSpelling(ancestor, rootFull)
                     && ancestors.Add(ancestor);
                 ancestor = Path.GetDirectoryName(ancestor))
                RequireOrdinaryEntry(ancestor);
            // The check runs before a file is added, so at most 4096 files are read and the next
            // one throws.
            if (files.Count >= 4096)
                throw new InvalidDataException("Mod contains too many files.");
            using var stream = File.OpenRead(path);
            if (stream.Length > Math.Min(67108864L, remaining))
                throw new InvalidDataException("Mod files exceed the content size limit.");
            var bytes = new byte[checked((int)stream.Length)];
            stream.ReadExactly(bytes);
            // A byte past the measured length means the file grew after it was opened, so the read
            // is refused rather than kept truncated.
            if (stream.ReadByte() != -1) throw new InvalidDataException("Mod changed while reading.");
            remaining -= bytes.Length;
            files[relative] = bytes;
        }
        return ModBundle.FromFiles(files);
    }

    /// <summary>True when any path segment is dot-prefixed — the convention for files a sender never sees.</summary>
    private static bool IsHidden(string relative)
    {
        foreach (var segment in relative.Split('/'))
            if (segment.StartsWith('.')) return true;
        return false;
    }

    /// <summary>
    /// Reads the mod's active version folder verbatim as a bundle.
    /// </summary>
    public ModBundle? ReadBundle(string modId)
    {
        var dir = TryActiveVersionDir(ModHome(modId));
        return dir is null ? null : ReadDirectory(dir);
    }

    private static void RequireOrdinaryEntry(string path)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Mod content must not use symbolic links.");
    }

    internal static void RequireOrdinaryPath(string path, string? boundary = null)
    {
        var boundaryFull = StoragePaths.Normalize(boundary ?? path);
        for (var current = new DirectoryInfo(Path.GetFullPath(path)); current != null; current = current.Parent)
        {
            var attributes = current.Attributes;
            // DirectoryInfo.Attributes is -1 for a path that does not exist, and that value must
            // not be read as having the reparse flag set.
            if (attributes != (FileAttributes)(-1) && (attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Mod content must not use symbolic links.");
            // The walk stops at the boundary. With no boundary, only the path itself is checked. A
            // boundary that is not an ancestor lets the walk run to the file-system root.
            if (StoragePaths.SameSpelling(current.FullName, boundaryFull)) break;
        }
    }

    /// <summary>
    /// Writes a full bundle into its version folder and makes it ACTIVE. A
    /// released version is accepted again only with identical content; an
    /// unreleased one is replaced only with <paramref name="overwrite"/>.
    /// </summary>
    public string Install(ModBundle bundle, bool overwrite = false)
    {
        using var _ = Mutation.Begin();
        lock (StoreLock) return InstallLocked(bundle, overwrite);
    }

    public string Install(ModManifest manifest,
        IReadOnlyDictionary<string, byte[]>? partSprites = null, IReadOnlyDictionary<string, byte[]>? bodySprites = null,
        bool overwrite = false, IReadOnlyDictionary<string, byte[]>? structureSprites = null,
        IReadOnlyDictionary<string, byte[]>? images = null, IReadOnlyDictionary<string, byte[]>? textAssets = null,
        IReadOnlyDictionary<string, string>? shaders = null) =>
        Install(ModBundle.Create(manifest, partSprites, bodySprites, structureSprites, images, textAssets, shaders), overwrite);

    private string InstallLocked(ModBundle bundle, bool overwrite)
    {
        var manifest = bundle.Manifest;
        RequireValidIdentity(manifest.Id, manifest.Version);
        // The hash covers the bundle as given, so a byte-identical reinstall compares equal to the
        // contentHash stored in release.json.
        var hash = ModPack.ContentHashHex(bundle);
        var home = ModHome(manifest.Id);
        var versionDirName = VersionDirName(manifest.Version);
        var dir = Path.Combine(home, versionDirName);
        // An existing version folder is handled by its state. A released one (with a readable
        // release.json) may only be reinstalled with identical content; that returns the existing
        // folder without rewriting it or moving the active pointer. An unreleased one is replaced
        // only with overwrite.
        if (File.Exists(Path.Combine(dir, "mod.json")))
        {
            var existingHash = TryReadReleaseHash(dir);
            // A *released* version (release.json present) is immutable under
            // the same version identity: launch snapshots compare against the
            // original release.json, so overwriting a content-hashed folder
            // would reinterpret an already-installed version as changed.
            if (existingHash is not null)
            {
                if (existingHash == hash) return dir;
                throw new InvalidOperationException(Loc.F(
                    "Mod \"{0}\" {1} is already released with different content; bump the version",
                    manifest.Id, manifest.Version));
            }
            if (!overwrite) throw new InvalidOperationException($"Mod \"{manifest.Id}\" is already installed");
        }
        // Fully staged FIRST, then promoted by a directory rename: the version
        // folder is never visible half-written.
        var staging = Path.Combine(Root, ".staging-" + Guid.NewGuid().ToString("N"));
        try
        {
            WriteStagedFiles(staging, bundle.Files);
            // release.json is written into staging after the content. Its presence is what makes
            // this version immutable for later installs.
            AppPaths.WriteAllTextAtomic(Path.Combine(staging, ReleaseFile),
                new JsonObject { ["contentHash"] = hash }.ToJsonString(), true);
            string? trash = null;
            Directory.CreateDirectory(home);
            if (Directory.Exists(dir))
            {
                // The moved-aside name contains ".trash-", which IsTransientDir treats as
                // transient, so the old folder stays invisible to scans until it is deleted.
                trash = dir + ".trash-" + Guid.NewGuid().ToString("N");
                Directory.Move(dir, trash);
            }
            try { Directory.Move(staging, dir); }
            catch
            {
                // Promotion failed: put the prior folder (if any) back so a
                // botched overwrite never silently downgrades a version folder.
                if (trash is not null && !Directory.Exists(dir)) Directory.Move(trash, dir);
                throw;
            }
            // The new version is on disk: promote it, THEN drop the moved-
            // aside folder — so a crash in between leaves the mod resolving
            // to the new version rather than to a half-removed overwrite.
            WriteActivePointer(home, versionDirName);
            if (trash is not null)
                try { Directory.Delete(trash, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return dir;
        }
        finally
        {
            // After a successful promotion the staging folder no longer exists. This only clears
            // what a failure left behind, and a delete that fails is left for SweepTransientDirs.
            if (Directory.Exists(staging))
                try { Directory.Delete(staging, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    private static void WriteStagedFiles(string dir, IReadOnlyDictionary<string, byte[]> files)
    {
        Directory.CreateDirectory(dir);
        var made = new HashSet<string>(StringComparer.Ordinal) { dir };
        foreach (var (relative, bytes) in files)
        {
            // A brand-new staging folder holds no stale files, so no pruning
            // is needed here.
            var full = Path.Combine(dir, relative.Replace('/', Path.DirectorySeparatorChar));
            var directory = Path.GetDirectoryName(full)!;
            if (made.Add(directory)) Directory.CreateDirectory(directory);
            // Plain writes are enough here because the staging folder is invisible until it is
            // renamed. WriteFiles below writes each file atomically, since it targets a live
            // folder.
            File.WriteAllBytes(full, bytes);
        }
    }

    private static void WriteFiles(string dir, IReadOnlyDictionary<string, byte[]> files)
    {
        Directory.CreateDirectory(dir);
        foreach (var (relative, bytes) in files)
        {
            var full = Path.Combine(dir, relative.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            AppPaths.WriteAllBytesAtomic(full, bytes);
        }
    }

    /// <summary>The <c>contentHash</c> in a released version folder's <c>release.json</c>, or null.</summary>
    private static string? TryReadReleaseHash(string versionDir)
    {
        var path = Path.Combine(versionDir, ReleaseFile);
        if (!File.Exists(path)) return null;
        try
        {
            // A non-string contentHash makes GetValue throw InvalidOperationException. Like
            // unreadable or malformed JSON, it counts as no hash, so the folder is treated as
            // unreleased.
            return (JsonNode.Parse(File.ReadAllText(path)) as JsonObject)?["contentHash"] is JsonValue v
                ? v.GetValue<string>() : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads every sidecar .json file under the bodies folder verbatim, keyed
    /// by relative path, so a sidecar whose schema would otherwise be
    /// discarded by a codec round-trip can be re-emitted unchanged.
    /// </summary>
    public Dictionary<string, byte[]> ReadAllTextAssets(string modId)
    {
        var result = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var dir = ModDir(modId);
        var bodies = Path.Combine(dir, ModLayout.Bodies.Folder);
        if (!Directory.Exists(bodies)) return result;
        foreach (var path in OrdinalListing.Files(bodies, "*.json", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(dir, path).Replace(Path.DirectorySeparatorChar, '/');
            if (ModLayout.Classify(relative, out _, out _) == ModLayout.FileRole.Sidecar)
                result[relative] = File.ReadAllBytes(path);
        }
        return result;
    }

    /// <summary>Deletes the mod's whole home folder, every version included.</summary>
    public void Uninstall(string id)
    {
        // The snapshot is taken before the write, so StoreAfterOwnChange can confirm that only
        // this mutation happened since.
        var cached = CachedScan();
        using (Mutation.Begin())
        lock (StoreLock)
        {
            var home = ModHome(id);
            if (Directory.Exists(home)) Directory.Delete(home, true);
        }
        if (cached is { } hit)
        {
            // The patched view drops the mod from both lists instead of rereading the disk.
            var mods = hit.Scan.Mods.Where(m => m.Manifest.Id != id).ToList();
            var unreadable = hit.Scan.Unreadable.Where(p => p.Item1 != id).ToList();
            StoreAfterOwnChange(hit.Root, hit.Generation, new LibraryScan(mods, unreadable));
        }
    }

    private static void RequireValidIdentity(string id, string version)
    {
        var idError = ModIdentity.ValidateId(id);
        if (idError is not null) throw new InvalidOperationException(idError);
        var versionError = ModIdentity.ValidateVersion(version);
        if (versionError is not null) throw new InvalidOperationException(versionError);
    }

    /// <summary>
    /// Writes the manifest's definition files into the mod's active version
    /// folder. A changed version moves the mod to its new folder (a released
    /// one is copied, so the release stays intact); files and item folders the
    /// manifest no longer defines are removed.
    /// </summary>
    public void WriteManifest(ModManifest manifest)
    {
        var files = ModLayout.DefinitionFiles(manifest);
        var cached = CachedScan();
        string dir;
        using (Mutation.Begin())
        lock (StoreLock)
        {
            dir = ModDir(manifest.Id, manifest.Version);
            var home = ModHome(manifest.Id);
            var versionDir = VersionDirName(manifest.Version);
            // The manifest names a different version than the folder the mod resolved to, so the
            // mod moves to the new version folder and ACTIVE follows it.
            if (!string.Equals(Path.GetFileName(dir), versionDir, StringComparison.Ordinal))
            {
                // The move is refused when that version folder already exists, so an edit never
                // merges into or replaces another retained version.
                if (Directory.Exists(Path.Combine(home, versionDir)))
                    throw new InvalidOperationException(Loc.F(
                        "Version {0} already exists as a retained release; pick a different version", manifest.Version));
                // A released folder is copied without its release.json and left where it is, so
                // the released version stays intact. An unreleased folder is simply renamed.
                if (File.Exists(Path.Combine(dir, ReleaseFile))) CopyReleaseTree(dir, Path.Combine(home, versionDir));
                else Directory.Move(dir, Path.Combine(home, versionDir));
                dir = Path.Combine(home, versionDir);
                WriteActivePointer(home, versionDir);
            }
            // Any write makes the target unreleased. After a copy the new folder has no
            // release.json anyway, so this matters for in-place edits.
            InvalidateRelease(dir);
            // The cached view of the mod saves a disk read. It is used only when the cache was
            // current before this write began and the mod had no problem entries.
            var previous = CachedDefinitions(cached, manifest.Id) ?? ReadDefinitionFiles(dir);
            foreach (var relative in previous.Keys)
            {
                if (files.ContainsKey(relative)) continue;
                var full = Path.Combine(dir, relative.Replace('/', Path.DirectorySeparatorChar));
                // On a case-insensitive file system an old path can be the same file as a new
                // definition spelled differently. Deleting it would delete the file about to be
                // written.
                if (!RespellingOfDefinition(dir, full, files.Keys) && File.Exists(full)) File.Delete(full);
            }
            // Only files whose bytes differ from the previous view are written.
            WriteChangedFiles(dir, files, previous);
            var defined = new HashSet<string>(StringComparer.Ordinal);
            foreach (var relative in files.Keys)
            {
                var slash = relative.IndexOf('/');
                // Only paths with at least two slashes name an item folder: "a/b/c.json" adds
                // "a/b", while "mod.json" and "deepsky/x.json" add nothing.
                if (slash > 0 && relative.IndexOf('/', slash + 1) > slash)
                    defined.Add(relative.Substring(0, relative.LastIndexOf('/')));
            }
            foreach (var kind in ModLayout.Kinds)
            {
                var folder = Path.Combine(dir, kind.Folder);
                if (!Directory.Exists(folder)) continue;
                // An undefined item folder is deleted only if it is already empty, so one still
                // holding pictures or sidecars stays. A differently spelled defined item is
                // renamed instead.
                foreach (var item in OrdinalListing.Directories(folder))
                    if (!defined.Contains(kind.Folder + "/" + Path.GetFileName(item))
                        && !RespellItemFolder(dir, item, kind.Folder, defined))
                        DeleteIfEmpty(item);
                DeleteIfEmpty(folder);
            }
        }
        // The cache is patched only when it was current before the write and the mod had no
        // problem entries. Otherwise the next read does a full pass.
        if (cached is { } hit && hit.Scan.Unreadable.All(p => p.Item1 != manifest.Id))
        {
            var written = ModLayout.ReadManifest(files, new CodecErrors());
            if (written != null && written.Id == manifest.Id)
            {
                Materialize(written);
                var mods = new List<InstalledMod>(hit.Scan.Mods.Count + 1);
                foreach (var mod in hit.Scan.Mods)
                    if (mod.Manifest.Id != manifest.Id) mods.Add(mod);
                mods.Add(new InstalledMod
                {
                    Manifest = written, Directory = dir,
                    IdentityError = ModIdentity.ValidateId(written.Id)
                        ?? ModIdentity.ValidateVersion(written.Version),
                });
                // The patched list is kept in ordinal id order, whatever order the writes came in.
                mods.Sort((a, b) => string.CompareOrdinal(a.Manifest.Id, b.Manifest.Id));
                StoreAfterOwnChange(hit.Root, hit.Generation, new LibraryScan(mods, hit.Scan.Unreadable));
            }
        }
    }

    /// <summary>The mod's definition files as the cached scan knows them, or null.</summary>
    private static IReadOnlyDictionary<string, byte[]>? CachedDefinitions((string Root, long Generation, LibraryScan Scan)? cached, string id)
    {
        if (cached is not { } hit || hit.Scan.Unreadable.Any(p => p.Item1 == id)) return null;
        foreach (var mod in hit.Scan.Mods)
            if (mod.Manifest.Id == id) return ModLayout.DefinitionFiles(mod.Manifest);
        return null;
    }

    private static void WriteChangedFiles(string dir, IReadOnlyDictionary<string, byte[]> files, IReadOnlyDictionary<string, byte[]> previous)
    {
        var changed = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var (relative, bytes) in files)
            if (!previous.TryGetValue(relative, out var old) || !old.AsSpan().SequenceEqual(bytes))
                changed[relative] = bytes;
        WriteFiles(dir, changed);
    }

    /// <summary>Any edit makes a released folder unreleased again.</summary>
    private static void InvalidateRelease(string versionDir)
    {
        var path = Path.Combine(versionDir, ReleaseFile);
        if (File.Exists(path)) File.Delete(path);
    }

    private static void CopyReleaseTree(string from, string to)
    {
        try
        {
            CopyTree(from, to);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A partial target is removed, so a retry does not find an existing version folder and
            // get refused.
            try { if (Directory.Exists(to)) Directory.Delete(to, true); }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            throw new IOException(Loc.T("Could not copy the mod to the new version folder. Close programs using the mods folder (Explorer, editors, antivirus or sync tools) and try again.")
                + " " + ex.Message, ex);
        }
    }

    private static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in OrdinalListing.Files(from, "*", SearchOption.TopDirectoryOnly))
            if (Path.GetFileName(file) != ReleaseFile)
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        foreach (var directory in OrdinalListing.Directories(from))
            CopyTree(directory, Path.Combine(to, Path.GetFileName(directory)));
    }

    public void WritePartSprite(string modId, string partId, byte[] bytes) =>
        WriteAsset(modId, ModLayout.PartSpritePath(partId), bytes);

    public void DeletePartSprite(string modId, string partId) =>
        DeleteAsset(modId, ModLayout.PartSpritePath(partId));

    public byte[]? ReadPartSprite(string modId, string partId) =>
        ReadAsset(modId, ModLayout.PartSpritePath(partId));

    public void WriteBodySprite(string modId, string bodyId, byte[] bytes) =>
        WriteAsset(modId, ModLayout.BodyPicturePath(bodyId), bytes);

    public void DeleteBodySprite(string modId, string bodyId) =>
        DeleteAsset(modId, ModLayout.BodyPicturePath(bodyId));

    public byte[]? ReadBodySprite(string modId, string bodyId) =>
        ReadAsset(modId, ModLayout.BodyPicturePath(bodyId));

    public void WriteBodyLiquidMap(string modId, string bodyId, byte[] bytes) =>
        WriteAsset(modId, GeneratedLiquidMap.SidecarPath(bodyId), bytes);

    public void DeleteBodyLiquidMap(string modId, string bodyId) =>
        DeleteAsset(modId, GeneratedLiquidMap.SidecarPath(bodyId));

    public byte[]? ReadBodyLiquidMap(string modId, string bodyId) =>
        ReadAsset(modId, GeneratedLiquidMap.SidecarPath(bodyId));

    public void WriteBodyClosePicture(string modId, string bodyId, byte[] bytes) =>
        WriteAsset(modId, ModLayout.BodyClosePicturePath(bodyId), bytes);

    public void DeleteBodyClosePicture(string modId, string bodyId) =>
        DeleteAsset(modId, ModLayout.BodyClosePicturePath(bodyId));

    public byte[]? ReadBodyClosePicture(string modId, string bodyId) =>
        ReadAsset(modId, ModLayout.BodyClosePicturePath(bodyId));

    public void WriteBodyArt(string modId, string stem, BodyArtFile file, byte[] bytes) =>
        WriteAsset(modId, BodyArtFiles.ModPath(stem, file), bytes);

    public void DeleteBodyArt(string modId, string stem, BodyArtFile file) =>
        DeleteAsset(modId, BodyArtFiles.ModPath(stem, file));

    public byte[]? ReadBodyArt(string modId, string stem, BodyArtFile file) =>
        ReadAsset(modId, BodyArtFiles.ModPath(stem, file));

    public void WriteStructureSprite(string modId, string structureId, byte[] bytes) =>
        WriteAsset(modId, ModLayout.StructureSpritePath(structureId), bytes);

    public void DeleteStructureSprite(string modId, string structureId) =>
        DeleteAsset(modId, ModLayout.StructureSpritePath(structureId));

    public byte[]? ReadStructureSprite(string modId, string structureId) =>
        ReadAsset(modId, ModLayout.StructureSpritePath(structureId));

    /// <summary>Deletes the pictures of every body folder that belongs to one star system.</summary>
    public void DeleteSystemBodySprites(string modId, string systemId)
    {
        lock (StoreLock)
        {
            var dir = ModDir(modId);
            var bodies = Path.Combine(dir, ModLayout.Bodies.Folder);
            if (!Directory.Exists(bodies)) return;
            foreach (var item in OrdinalListing.Directories(bodies))
            {
                if (!ModIdentity.IsSystemBodyAssetStemOf(Path.GetFileName(item), systemId)) continue;
                // The release is invalidated only when a matching body folder exists. Only
                // picture.png and closeup.png are removed, and the folder goes only once it is
                // empty.
                InvalidateRelease(dir);
                foreach (var name in new[] { "picture.png", "closeup.png" })
                {
                    var path = Path.Combine(item, name);
                    if (File.Exists(path)) File.Delete(path);
                }
                DeleteIfEmpty(item);
            }
        }
    }

    private void WriteAsset(string modId, string relative, byte[] bytes)
    {
        lock (StoreLock)
        {
            var dir = ModDir(modId);
            InvalidateRelease(dir);
            var full = Path.Combine(dir, relative.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            AppPaths.WriteAllBytesAtomic(full, bytes);
        }
    }

    /// <summary>
    /// Copies every file but the definition from one body folder to another;
    /// returns the names copied.
    /// </summary>
    public IReadOnlyList<string> CopyBodyFolderFiles(string modId, string fromStem, string toStem)
    {
        lock (StoreLock)
        {
            var dir = ModDir(modId);
            var from = BodyFolder(dir, fromStem);
            var to = BodyFolder(dir, toStem);
            var copied = new List<string>();
            // Paths that resolve to the same folder would copy files onto themselves, so nothing
            // is copied and the release is left alone.
            if (!Directory.Exists(from) || StoragePaths.SameFile(from, to)) return copied;
            InvalidateRelease(dir);
            Directory.CreateDirectory(to);
            foreach (var file in OrdinalListing.Files(from, "*", SearchOption.TopDirectoryOnly))
            {
                var name = Path.GetFileName(file);
                if (name == ModLayout.Bodies.DefinitionFile) continue;
                AppPaths.WriteAllBytesAtomic(Path.Combine(to, name), File.ReadAllBytes(file));
                copied.Add(name);
            }
            return copied;
        }
    }

    public void DeleteBodyFolderFiles(string modId, string stem, string keptStem, IEnumerable<string> files)
    {
        lock (StoreLock)
        {
            var dir = ModDir(modId);
            var folder = BodyFolder(dir, stem);
            // Nothing is deleted when the folder is the kept stem's folder under another spelling.
            if (!Directory.Exists(folder) || StoragePaths.SameFile(folder, BodyFolder(dir, keptStem))) return;
            InvalidateRelease(dir);
            foreach (var name in files)
            {
                var path = Path.Combine(folder, name);
                if (File.Exists(path)) File.Delete(path);
            }
            DeleteIfEmpty(folder);
        }
    }

    private static string BodyFolder(string dir, string stem) =>
        Path.GetDirectoryName(Path.Combine(dir,
            ModLayout.Bodies.ItemPath(stem, ModLayout.Bodies.DefinitionFile).Replace('/', Path.DirectorySeparatorChar)))!;

    public void MoveItemAsset(string modId, string fromRelative, string toRelative, byte[] bytes)
    {
        lock (StoreLock)
        {
            var dir = ModDir(modId);
            var from = Path.Combine(dir, fromRelative.Replace('/', Path.DirectorySeparatorChar));
            var to = Path.Combine(dir, toRelative.Replace('/', Path.DirectorySeparatorChar));
            // The new copy is written before the old one is deleted, so a failure leaves two
            // copies rather than none. WriteAsset and DeleteAsset take StoreLock again, which is
            // allowed because the lock is re-entrant on the same thread.
            WriteAsset(modId, toRelative, bytes);
            // On a case-insensitive file system both paths can be the same file, and deleting it
            // would remove what was just written.
            if (!StoragePaths.SameFile(from, to)) DeleteAsset(modId, fromRelative);
        }
    }

    /// <summary>True when the file is one of the definitions under another spelling.</summary>
    private static bool RespellingOfDefinition(string dir, string full, IEnumerable<string> definitions)
    {
        foreach (var relative in definitions)
        {
            var definition = Path.Combine(dir, relative.Replace('/', Path.DirectorySeparatorChar));
            if (StoragePaths.SameFile(full, definition)) return true;
        }
        return false;
    }

    /// <summary>
    /// True when the item folder is a defined item under another spelling;
    /// renames it (through a hidden temporary name) to the defined spelling.
    /// </summary>
    private static bool RespellItemFolder(string dir, string item, string kindFolder, HashSet<string> defined)
    {
        foreach (var relative in defined)
        {
            if (!relative.StartsWith(kindFolder + "/", StringComparison.Ordinal)) continue;
            var target = Path.Combine(dir, relative.Replace('/', Path.DirectorySeparatorChar));
            if (!StoragePaths.SameFile(item, target)) continue;
            // Same folder and same spelling means it already is the defined item and needs
            // nothing.
            if (StoragePaths.SameSpelling(item, target)) return true;
            // A case-only rename goes through a dot-prefixed temporary name, which scans treat as
            // transient between the two moves.
            var temporary = Path.Combine(Path.GetDirectoryName(item)!, "." + Guid.NewGuid().ToString("N"));
            Directory.Move(item, temporary);
            Directory.Move(temporary, target);
            return true;
        }
        return false;
    }

    private void DeleteAsset(string modId, string relative)
    {
        lock (StoreLock)
        {
            var dir = ModDir(modId);
            var full = Path.Combine(dir, relative.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(full)) return;
            InvalidateRelease(dir);
            File.Delete(full);
            DeleteIfEmpty(Path.GetDirectoryName(full)!);
        }
    }

    private byte[]? ReadAsset(string modId, string relative)
    {
        var full = Path.Combine(ModDir(modId), relative.Replace('/', Path.DirectorySeparatorChar));
        return File.Exists(full) ? File.ReadAllBytes(full) : null;
    }

    private static void DeleteIfEmpty(string folder)
    {
        if (Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length == 0)
            Directory.Delete(folder);
    }

    public void WriteShader(string modId, string shaderName, string code)
    {
        if (!ShaderOverrideStore.IsValidName(shaderName))
            throw new ArgumentException($"\"{shaderName}\" is not a shader file name");
        var bytes = ModShaders.Encode(code);
        // The 262144-byte (256 KiB) limit applies to the encoded bytes, not to the string length.
        if (bytes.Length > 262144) throw new InvalidOperationException("The shader is too large.");
        WriteAsset(modId, ModLayout.ShaderPath(shaderName), bytes);
    }

    public string? ReadShader(string modId, string shaderName)
    {
        if (!ShaderOverrideStore.IsValidName(shaderName)) return null;
        var bytes = ReadAsset(modId, ModLayout.ShaderPath(shaderName));
        return bytes != null && ModShaders.TryDecode(bytes, out var code) ? code : null;
    }

    public void DeleteShader(string modId, string shaderName)
    {
        if (ShaderOverrideStore.IsValidName(shaderName))
            DeleteAsset(modId, ModLayout.ShaderPath(shaderName));
    }

    public List<string> ListShaders(string modId)
    {
        var folder = Path.Combine(ModDir(modId), "shaders");
        var names = new List<string>();
        if (Directory.Exists(folder))
            foreach (var file in OrdinalListing.Files(folder, "*", SearchOption.TopDirectoryOnly))
                if (ShaderOverrideStore.IsValidName(Path.GetFileName(file)))
                    names.Add(Path.GetFileName(file));
        names.Sort(StringComparer.Ordinal);
        return names;
    }

    /// <summary>
    /// A safe <c>.png</c> file name for an imported image: unsafe characters
    /// replaced, long names shortened with a hash suffix.
    /// </summary>
    public static string SafeImageFileName(string name)
    {
        var stem = Path.GetFileNameWithoutExtension(name);
        if (string.IsNullOrWhiteSpace(stem)) stem = "image";
        // The character class runs from space to '/', so '-', '.', '(' and '#' also become '_',
        // besides '\\', ':', '<', '>', '?' and '|'. For example, "my-pic.v2" becomes "my_pic_v2".
        stem = Regex.Replace(stem, @"[ -/\\:<>?|]", "_");
        if (stem.Length > 112)
        {
            // A stem longer than 112 characters keeps its first 103, then an underscore and the
            // first 8 hex digits of the SHA-256 of the whole stem, for 112 in total. Stems that
            // differ only after the cut still end differently unless those 8 digits match.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(stem)), 0, 4).ToLowerInvariant();
            stem = stem.Substring(0, 112 - hash.Length - 1) + "_" + hash;
        }
        // A stem that ValidateFileName still rejects gets the "image_" prefix; the result is not
        // validated again.
        if (ModIdentity.ValidateFileName(stem + ".png") != null) stem = "image_" + stem;
        return stem + ".png";
    }

    /// <summary>The name itself when it is already a valid library file name, else its safe form.</summary>
    public static string ImageLibraryFileName(string name)
    {
        // A name with a directory part, an extension other than .png (the mod layout takes only
        // lowercase), a leading dot, or a ValidateFileName failure is mapped through
        // SafeImageFileName, so reading by the raw name finds the file WriteImage stored.
        if (Path.GetFileName(name) != name || !name.EndsWith(".png", StringComparison.Ordinal)
            || name.StartsWith('.') || ModIdentity.ValidateFileName(name) != null)
            return SafeImageFileName(name);
        return name;
    }

    public string WriteImage(string modId, string name, byte[] bytes)
    {
        var relative = ModLayout.ImagePath(ImageLibraryFileName(name));
        WriteAsset(modId, relative, bytes);
        return relative;
    }

    public byte[]? ReadImage(string modId, string fileName) =>
        ReadAsset(modId, ModLayout.ImagePath(ImageLibraryFileName(fileName)));

    public ModImageUsage ReadImageUsage(string modId, JsonNode? editorDraft = null)
    {
        lock (StoreLock)
            return ModImageUsage.Read(ModDir(modId), BodyStudioDirectory(modId), editorDraft);
    }

    /// <summary>Deletes one library image, refusing while anything still uses it.</summary>
    public void DeleteImage(string modId, string fileName, JsonNode? editorDraft = null)
    {
        lock (StoreLock)
        {
            var dir = ModDir(modId);
            var path = Path.Combine(dir, "images", ImageLibraryFileName(fileName));
            if (!File.Exists(path)) return;
            var blocked = ModImageUsage.Read(dir, BodyStudioDirectory(modId), editorDraft).DeletionBlockReason(fileName);
            if (blocked != null) throw new InvalidOperationException(blocked);
            InvalidateRelease(dir);
            File.Delete(path);
        }
    }

    public List<string> ListImages(string modId)
    {
        var folder = Path.Combine(ModDir(modId), "images");
        var names = new List<string>();
        if (Directory.Exists(folder))
            foreach (var file in OrdinalListing.Files(folder, "*.png", SearchOption.TopDirectoryOnly))
                names.Add(Path.GetFileName(file));
        // Images sort case-insensitively here, while shader names sort ordinally.
        names.Sort(StringComparer.OrdinalIgnoreCase);
        return names;
    }

    private string BodyStudioDirectory(string modId) => Path.Combine(ModHome(modId), BodyStudioDir);

    public BodyStudioWorkspace ReadBodyWorkspace(string modId, string bodyId)
    {
        lock (StoreLock)
            return BodyStudioWorkspace.Read(BodyStudioDirectory(modId), bodyId);
    }

    public void WriteBodyWorkspace(string modId, string bodyId, JsonObject patch, byte[] picture,
        byte[]? closePicture = null, string? look = null, string? lookArt = null, byte[]? heightMap = null,
        byte[]? cloudMap = null, byte[]? depthMap = null, byte[]? parkedPicture = null, JsonObject? studio = null,
        byte[]? gradient = null, byte[]? rings = null)
    {
        lock (StoreLock)
            BodyStudioWorkspace.Write(BodyStudioDirectory(modId), bodyId, patch, picture, closePicture, look, lookArt,
                heightMap, cloudMap, depthMap, parkedPicture, studio, gradient, rings);
    }

    /// <summary>Deletes every folder in this store's mods folder.</summary>
    public void ClearAll()
    {
        using var _ = Mutation.Begin();
        // Every folder is removed, hidden staging and trash folders included.
        foreach (var dir in OrdinalListing.Directories(Root))
            Directory.Delete(dir, true);
    }

    /// <summary>Brackets a write: the cache generation moves on before and after it.</summary>
    private readonly struct Mutation : IDisposable
    {
        /// <summary>
        /// Begin bumps the generation before the write, so a scan started during the write carries
        /// an older number and is never cached. Dispose bumps it again afterwards, so nothing read
        /// mid-write can be served once the write ends.
        /// </summary>
        public static Mutation Begin()
        {
            InvalidateCache();
            return default;
        }

        public void Dispose() => InvalidateCache();
    }
}
