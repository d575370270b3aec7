using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GarleZa.Core.Rocket.Blueprint;

namespace GarleZa.Persistence
{
    // Saves a rocket design as a .json file under the blueprints folder, at the top level or in one of its subfolders.
    public sealed class BlueprintStore
    {
        private const string FolderName = "blueprints";
        private const string FileExtension = ".json";

        // When set, every read and write goes under this directory instead of the app's root.
        private readonly string _rootOverride;

        public BlueprintStore(string rootOverride = null)
        {
            _rootOverride = rootOverride is null ? null : GarleZa.Core.Assets.StoragePaths.Normalize(rootOverride);
        }

        // The folder where rocket designs live, created on first use.
        public string Folder
        {
            get
            {
                string dir = FolderPath;
                // CreateDirectory does nothing when the folder is already there.
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        private string FolderPath
            => Path.Combine(_rootOverride ?? AppPaths.Root, FolderName);

        /// <summary>Decodes a file once per path, size and edit time: while the file is unchanged, later
        /// readers get the same decoded value.</summary>
        private static T Cached<T>(Dictionary<string, ((DateTime Modified, long Size) Stamp, T Value)> cache,
                                   string path, Func<string, T> decode)
        {
            FileInfo file = new FileInfo(path);
            (DateTime Modified, long Size) stamp = (file.LastWriteTimeUtc, file.Length);
            string key = GarleZa.Core.Assets.StoragePaths.Key(path);
            lock (cache)
            {
                if (cache.TryGetValue(key, out ((DateTime Modified, long Size) Stamp, T Value) entry)
                    && entry.Stamp.Modified == stamp.Modified && entry.Stamp.Size == stamp.Size)
                    return entry.Value;
            }
            // The stamp is taken before the read. A write that lands in between leaves a stamp
            // older than the text, so the next call sees a newer stamp and decodes again rather
            // than keeping that text. Decoding runs outside the lock, so two callers may both
            // decode one file, and the later store wins.
            T value = decode(File.ReadAllText(path));
            lock (cache)
            {
                cache[key] = (stamp, value);
            }
            return value;
        }

        /// <summary>The picker's listing, read with no decoding at all, or null when this folder hasn't been
        /// scanned since its last write. Filled by <see cref="ScanLibrary"/>.</summary>
        public IReadOnlyList<BlueprintListing> LastListings => LastLibrary?.Listings;

        public BlueprintLibrary LastLibrary
        {
            get
            {
                string dir = FolderPath;
                // A stored library is served only while the folder's write count equals the one it
                // was stored with. Any write that dropped it rather than patching it leaves the
                // counts apart, and this returns null.
                lock (Scans) return Scans.TryGetValue(dir, out (int Version, BlueprintLibrary Library) entry) && entry.Version == WritesTo(dir) ? entry.Library : null;
            }
        }

        /// <summary>The design files, listed from their headers; a file unchanged since it was last read
        /// comes from the cache.</summary>
        public IReadOnlyList<BlueprintListing> ScanListings() => ScanLibrary().Listings;

        /// <summary>The folder's rockets plus its folder names, filled together. The result is kept as the
        /// folder's library unless a write happened while it was being read.</summary>
        public BlueprintLibrary ScanLibrary()
        {
            string root = Folder;
            int version;
            // The write count is read before the disk is. A save, delete or move made during the
            // scan makes the check below fail, and the scan's result is then returned but not
            // kept.
            lock (Scans) version = WritesTo(root);
            List<BlueprintListing> listings = new List<BlueprintListing>();
            List<string> folders = new List<string>();
            // Only this folder's own files; each subfolder is read below.
            AddListings(listings, new DirectoryInfo(root), folder: "");
            foreach (string dir in FolderDirectories(root))
            {
                string folder = FolderNameOf(dir);
                // The folder name is recorded before its files are read, so an unreadable
                // subfolder still shows as a folder with no rockets.
                folders.Add(folder);
                try { AddListings(listings, new DirectoryInfo(dir), folder); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            listings.Sort(BlueprintListing.Compare);
            folders.Sort(CompareFolders);
            BlueprintLibrary library = new BlueprintLibrary(listings.ToArray(), folders.ToArray());
            lock (Scans)
                if (WritesTo(root) == version) Scans[root] = (version, library);
            return library;
        }

        /// <summary>Read one folder's files into its listings. Only that folder's own files, so one pass
        /// never reads another folder's rocket.</summary>
        private static void AddListings(List<BlueprintListing> result, DirectoryInfo dir, string folder)
        {
            foreach (FileInfo file in dir.EnumerateFiles("*" + FileExtension))
            {
                try
                {
                    BlueprintListing listing = ListingOf(file);
                    if (listing is not null)
                        result.Add(listing.Folder == folder ? listing : listing with { Folder = folder });
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>The full design one listing came from, for when it's picked. The returned object is
        /// shared with the cache, so callers must not modify it.</summary>
        public GridBlueprint DecodeListed(BlueprintListing listing)
            => Cached(BlueprintListCache, listing.Path, text => BlueprintCodec.Decode(text, includeReferenceImage: false));

        /// <summary>One file's listing, from the cache while the file is unchanged and from a header
        /// read when it isn't.</summary>
        private static BlueprintListing ListingOf(FileInfo info)
        {
            string path = GarleZa.Core.Assets.StoragePaths.Key(info.FullName);
            FileStamp stamp = FileStamp.Of(info);
            lock (ListingCache)
                if (ListingCache.TryGetValue(path, out (FileStamp Stamp, BlueprintListing Listing) entry) && entry.Stamp == stamp)
                    return entry.Listing;
            BlueprintListing listing = BlueprintListing.Parse(File.ReadAllBytes(path), path, stamp);
            lock (ListingCache) ListingCache[path] = (stamp, listing);
            return listing;
        }

        /// <summary>How many writes have touched a folder through this store; a scanned library is only
        /// served while this count is unchanged.</summary>
        private static int WritesTo(string folder)
            => FolderWrites.TryGetValue(folder, out int count) ? count : 0;

        /// <summary>Patch a scanned library in place rather than invalidate it. <paramref name="written"/> is
        /// what the save put on disk, or null when files were only removed.</summary>
        private void NoteWrite(BlueprintListing written, params string[] removedPaths)
        {
            string dir = FolderPath;
            lock (Scans)
            {
                // The count goes up even when no library is kept, so a scan already running during
                // this write will not store what it read.
                int version = WritesTo(dir) + 1;
                FolderWrites[dir] = version;
                if (!Scans.TryGetValue(dir, out (int Version, BlueprintLibrary Library) entry)) return;
                BlueprintLibrary library = entry.Library;
                IReadOnlyList<BlueprintListing> current = library.Listings;
                List<BlueprintListing> listings = new List<BlueprintListing>(current.Count + 1);
                foreach (BlueprintListing listing in current)
                {
                    string key = GarleZa.Core.Assets.StoragePaths.Key(listing.Path);
                    // The old listing at the written path and any listing at a removed path drop
                    // out. The new listing is added once below, so a save never lists one path
                    // twice.
                    if (written is null || key != GarleZa.Core.Assets.StoragePaths.Key(written.Path))
                        if (Array.IndexOf(removedPaths, key) < 0) listings.Add(listing);
                }
                if (written is not null) listings.Add(written);
                listings.Sort(BlueprintListing.Compare);
                // The patched library is stored under the new count, so LastLibrary keeps serving
                // it without a rescan.
                Scans[dir] = (version, library with { Listings = listings.ToArray() });
            }
        }

        private void NoteSaved(string path, GridBlueprint blueprint, string replaced)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                // The listing is built from the design in memory rather than read back, with the
                // stamp of the file as written.
                BlueprintListing listing = new BlueprintListing(info.FullName, blueprint.Name, blueprint.Parts.Count, blueprint.Stages.Count, FileStamp.Of(info)) { Folder = FolderOfPath(info.FullName) };
                // Both the target and the file it replaced are dropped from the listing. With
                // nothing replaced, the target's key is passed twice, which removes nothing extra.
                NoteWrite(written: listing, GarleZa.Core.Assets.StoragePaths.Key(path), GarleZa.Core.Assets.StoragePaths.Key(replaced ?? path));
            }
            catch (IOException)
            {
                // The design is saved; the next scan reads it from disk.
                ForgetListings();
            }
        }

        private void ForgetListings()
        {
            string dir = FolderPath;
            lock (Scans)
            {
                FolderWrites[dir] = WritesTo(dir) + 1; // force the picker's next scan to rebuild it
                Scans.Remove(dir);
            }
        }

        // All saved blueprints in the folder, top level and every subfolder alike. A damaged rocket is
        // skipped rather than shown half-built or half-loaded.
        public List<GridBlueprint> List()
        {
            List<GridBlueprint> result = new List<GridBlueprint>();
            foreach (string file in AllFiles())
            {
                // The catch-all keeps one damaged file from emptying the list. Designs with equal
                // names keep no set order.
                try { result.Add(Cached(BlueprintListCache, file, text => BlueprintCodec.Decode(text, includeReferenceImage: false))); } catch { }
            }
            result.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name));
            return result;
        }

        // Like List, but each design comes with the program saved beside it.
        public List<CraftBlueprint> ListCrafts()
        {
            List<CraftBlueprint> result = new List<CraftBlueprint>();
            foreach (string file in AllFiles())
            {
                try { result.Add(Cached(CraftListCache, file, text => CraftBlueprintCodec.DecodeRecovering(text, includeReferenceImage: false))); } catch { }
            }
            result.Sort((a, b) => StringComparer.OrdinalIgnoreCase.Compare(a.Blueprint.Name, b.Blueprint.Name));
            return result;
        }

        public bool Exists(string name) => ExistingPathFor(name) is not null;

        // A SHA-256 of the design's file, or null when nothing readable is saved under the name.
        public string ContentFingerprint(string name)
        {
            string path = ExistingPathFor(name);
            if (path is null) return null;
            // Convert.ToHexString gives 64 uppercase hex characters for SHA-256. Any read failure
            // gives null rather than a throw.
            try { return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))); }
            catch { return null; }
        }

        // Saves a design; overwrites one holding the same name. Returns the path written. Whatever the save
        // replaces is backed up first when its text differs.
        public string Save(GridBlueprint blueprint, string newInFolder = null)
        {
            (string target, string replaced) = SaveTarget(blueprint.Name, newInFolder);
            // Encoding comes before any file is touched, so a design that fails to encode leaves
            // the disk and the backups as they were.
            string encoded = BlueprintCodec.Encode(blueprint);
            // The backup is taken before the atomic write, while the old text is still on disk.
            BackUpBeforeReplacing(target, replaced, encoded);
            AppPaths.WriteAllTextAtomic(target, encoded, true);
            // The replaced file goes only after the new one is written, so a failed write keeps
            // the design under its old file.
            DeleteReplaced(blueprint.Name, target, replaced);
            NoteSaved(target, blueprint, replaced);
            return target;
        }

        // The same file the plain design is written to, plus the program saved beside it.
        public string Save(CraftBlueprint craft, string newInFolder = null)
        {
            (string target, string replaced) = SaveTarget(craft.Blueprint.Name, newInFolder);
            string encoded = CraftBlueprintCodec.Encode(craft);
            BackUpBeforeReplacing(target, replaced, encoded);
            AppPaths.WriteAllTextAtomic(target, encoded, true);
            DeleteReplaced(craft.Blueprint.Name, target, replaced);
            NoteSaved(target, craft.Blueprint, replaced);
            return target;
        }

        // Where a save lands: beside the file that already holds the name, so the rocket doesn't move,
        // else the chosen folder when its name is valid and it still exists, else the top level. The
        // second value is the existing file when it differs from the target.
        private (string Target, string Replaced) SaveTarget(string name, string newInFolder)
        {
            string existing = ExistingPathFor(name);
            string dir;
            if (existing is not null) dir = Path.GetDirectoryName(existing);
            else if (!string.IsNullOrEmpty(newInFolder) && FolderNameProblem(newInFolder) is null
                     && Directory.Exists(FolderDir(newInFolder))) dir = FolderDir(newInFolder);
            else dir = Folder;
            string target = Path.Combine(dir, SafeFilename(name));
            // Replaced is set only when the existing file differs from the target, as when it sits
            // under the older name scheme. When both spell one file, nothing extra is deleted.
            return (target, existing is not null && !GarleZa.Core.Assets.StoragePaths.SameFile(existing, target) ? existing : null);
        }

        private static void DeleteReplaced(string name, string written, string replaced)
        {
            if (replaced is null || SameStoredFile(replaced, written)) return;
            DeleteIfHoldsAt(replaced, name);
        }

        private string BackupRoot => Path.Combine(_rootOverride ?? AppPaths.Root, BackupFolderName);

        private void BackUpBeforeReplacing(string target, string replaced, string newText)
        {
            // What the save would clobber: the file at the default spot, else the differently-named
            // design it writes alongside. A current file whose text already matches is left as it is:
            // the save refreshes the same bytes.
            string holder = File.Exists(target) ? target : replaced;
            if (holder is null || !File.Exists(holder)) return;
            // Rename passes null text, so the file it displaces is always backed up. A holder that
            // can't be read is not backed up.
            try { if (newText is not null && File.ReadAllText(holder) == newText) return; } catch (IOException) { return; }
            BackUp(holder, null);
        }

        // Keep a copy of whatever is about to be clobbered so it can be brought back. Five copies per
        // rocket are kept; older ones are dropped.
        public const string BackupFolderName = "blueprint_backups";
        public const int BackupsPerRocket = 5;

        public const string NoFolder = "";

        private void BackUp(string path, string name)
        {
            try
            {
                if (!File.Exists(path)) return;
                string baseName = Path.GetFileNameWithoutExtension(path);
                // Backups are grouped by the file's stem, so the rocket "A/B" is kept under
                // "A%002FB".
                string dir = Path.Combine(BackupRoot, baseName);
                Directory.CreateDirectory(dir);
                // Seven fractional digits give 100-nanosecond stamps that sort as text in time
                // order. File.Copy refuses to overwrite, so a second backup within the same stamp
                // throws and is skipped by the catch below.
                string stamp = DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffffff");
                File.Copy(path, Path.Combine(dir, stamp + FileExtension), false);
                string[] copies = GarleZa.Core.Assets.OrdinalListing.Files(dir, "*" + FileExtension, SearchOption.TopDirectoryOnly);
                // Copies are dropped from the front of the listing until five remain. With seven
                // copies, copies[0] and copies[1] go.
                for (int i = 0; i < copies.Length - BackupsPerRocket; i++) File.Delete(copies[i]);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A failed backup must never block the save or the delete that was asked for.
            }
        }

        /// <summary>What a rocket's backup folder holds, newest first.</summary>
        public IReadOnlyList<string> BackupFilesOf(string name)
        {
            string dir = Path.Combine(BackupRoot, Path.GetFileNameWithoutExtension(SafeFilename(name)));
            if (!Directory.Exists(dir)) return Array.Empty<string>();
            string[] files = GarleZa.Core.Assets.OrdinalListing.Files(dir, "*" + FileExtension, SearchOption.TopDirectoryOnly);
            Array.Reverse(files);
            return files;
        }

        // Whether two spellings stand for one file.
        private static bool SameStoredFile(string a, string b) => GarleZa.Core.Assets.StoragePaths.SameFile(a, b);

        /// <summary>
        /// An unsaved name falls back to its top-level default path, so the read throws there
        /// instead of returning nothing.
        /// </summary>
        public GridBlueprint Load(string name) => BlueprintCodec.Decode(File.ReadAllText(ExistingPathFor(name) ?? PathFor(name)), includeReferenceImage: true);

        public CraftBlueprint LoadCraft(string name, bool includeReferenceImage = true)
            => CraftBlueprintCodec.DecodeRecovering(File.ReadAllText(ExistingPathFor(name) ?? PathFor(name)), includeReferenceImage);

        public void Delete(string name)
        {
            string existing = ExistingPathFor(name);
            if (existing is null) return;
            string root = Path.GetDirectoryName(existing);
            string defaultPath = Path.Combine(root, SafeFilename(name));
            // The backup comes before anything is deleted, and a failed backup doesn't stop the
            // delete.
            BackUp(existing, name);
            // The default file goes only when it decodes to exactly this name, or, when it won't
            // decode, when its file name spells the name exactly.
            if (File.Exists(defaultPath) && HoldsExactName(defaultPath, name)) File.Delete(defaultPath);
            string legacyHolder = LegacyFileHolds(name, root);
            if (legacyHolder is not null) File.Delete(legacyHolder);
            // Whichever file the rocket held is the one that can't list anymore; the others stay.
            NoteWrite(null, GarleZa.Core.Assets.StoragePaths.Key(defaultPath), GarleZa.Core.Assets.StoragePaths.Key(legacyHolder ?? defaultPath));
        }

        // Rewrites the design's own name (not just the file's), so the name and file can't drift apart.
        // Only the name changes (not the folder); a target the new name's default spot already holds is
        // kept before the rename displaces it.
        public void Rename(string oldName, string newName)
        {
            // The comparison is ordinal, so a rename that only changes case goes ahead.
            if (oldName == newName) return;
            string oldPath = ExistingPathFor(oldName) ?? PathFor(oldName);
            string dir = Path.GetDirectoryName(oldPath);
            string json = File.ReadAllText(oldPath);
            // Decode first so a damaged file isn't renamed, then patch only the stored name in the
            // document so the rest of the file survives the rename.
            BlueprintCodec.Decode(json, includeReferenceImage: false);
            JsonObject doc = JsonNode.Parse(json) as JsonObject ?? throw new InvalidDataException("blueprint must be an object");
            doc["name"] = newName;
            BackUpBeforeReplacing(Path.Combine(dir, SafeFilename(newName)), ExistingPathFor(newName), newText: null);
            // This is looked up before the write, because afterwards the new default file would be
            // found first and this would point at the file just written.
            string newPath = ExistingPathFor(newName); // where the new name's design already sits, found before the write below
            string newFile = Path.Combine(dir, SafeFilename(newName)); // the new name's default file in the old folder
            // A rename carries over the program saved with the rocket.
            AppPaths.WriteAllTextAtomic(newFile, CraftBlueprintCodec.WriteWithRawProgram(doc, CraftBlueprintCodec.RawProgram(json)), true);
            // This removes the new name's previous file when it sat elsewhere, in another folder
            // or under the older scheme, and still holds that name.
            DeleteReplaced(newName, newFile, newPath);
            // On a case-insensitive file system, a case-only rename writes over the old file
            // itself. The exception keeps that file from being deleted as the old name's.
            DeleteIfHolds(oldName, dir, except: newFile);
            // A rename may touch up to three files, so the listing is rebuilt from disk rather
            // than patched.
            ForgetListings();
        }

        private void DeleteIfHolds(string name, string dir, string except)
        {
            string path = Path.Combine(dir, SafeFilename(name));
            if (!File.Exists(path)) path = Path.Combine(dir, LegacySafeFilename(name));
            if (SameStoredFile(path, except)) return;
            DeleteIfHoldsAt(path, name);
        }

        /// <summary>Whether the file holds the name exactly. A file that won't decode is judged by its
        /// file name as the directory listing spells it.</summary>
        private static bool HoldsExactName(string path, string name)
        {
            try { return BlueprintCodec.Decode(File.ReadAllText(path), includeReferenceImage: false).Name == name; }
            catch
            {
                foreach (string candidate in GarleZa.Core.Assets.OrdinalListing.Files(
                    Path.GetDirectoryName(path), "*" + FileExtension, SearchOption.TopDirectoryOnly))
                {
                    if (!SameStoredFile(candidate, path)) continue;
                    // The file system may match the path regardless of case. The directory's own
                    // spelling must match exactly, with both sides in composed form.
                    return string.Equals(Path.GetFileName(candidate).Normalize(NormalizationForm.FormC),
                        SafeFilename(name).Normalize(NormalizationForm.FormC), StringComparison.Ordinal);
                }
                return false;
            }
        }

        private static void DeleteIfHoldsAt(string path, string name)
        {
            if (!File.Exists(path)) return;
            try { if (BlueprintCodec.Decode(File.ReadAllText(path), true).Name == name) File.Delete(path); }
            catch { }
        }

        // The file under the older file name scheme, when it differs from the safe name and holds
        // exactly this design.
        private static string LegacyFileHolds(string name, string dir)
        {
            string legacyBase = LegacySafeFilename(name);
            // When both schemes give the same file name, that file was already checked under the
            // safe name.
            if (string.Equals(legacyBase, SafeFilename(name), StringComparison.Ordinal)) return null;
            string legacyPath = Path.Combine(dir, legacyBase);
            if (!File.Exists(legacyPath)) return null;
            // Different names can share a legacy file name: "a/b" and "a:b" both give "a_b.json".
            // So the file counts only when its decoded name matches.
            try { return BlueprintCodec.Decode(File.ReadAllText(legacyPath), true).Name == name ? legacyPath : null; }
            catch { return null; }
        }

        private string ExistingPathFor(string name)
        {
            string dir = Folder;
            string baseName = SafeFilename(name);
            string path = Path.Combine(dir, baseName);
            // The search order is the safe name at the top level, then in each subfolder, then the
            // legacy name in the same order. The first hit wins, so a top-level copy shadows one
            // in a folder. Safe-name hits are taken without reading the file.
            if (File.Exists(path)) return path;
            string[] subfolders = FolderDirectories(dir);
            foreach (string folder in subfolders)
            {
                path = Path.Combine(folder, baseName);
                if (File.Exists(path)) return path;
            }
            // A design saved before the safe-name scheme is still found under its original
            // underscore-replaced name, and crosses into the safe one the next time it's saved.
            string legacyPath = LegacyFileHolds(name, dir);
            if (legacyPath is not null) return legacyPath;
            foreach (string folder in subfolders)
            {
                string folderLegacy = LegacyFileHolds(name, folder);
                if (folderLegacy is not null) return folderLegacy;
            }
            return null;
        }

        private string PathFor(string name) => Path.Combine(Folder, SafeFilename(name));

        private IEnumerable<string> AllFiles()
        {
            string root = Folder;
            // Top-level listing errors reach the caller, while an unreadable subfolder is skipped.
            // The method is lazy, so these run while the caller iterates.
            foreach (string file in GarleZa.Core.Assets.OrdinalListing.Files(root, "*" + FileExtension, SearchOption.TopDirectoryOnly)) yield return file;
            foreach (string dir in FolderDirectories(root))
            {
                string[] subfolderFiles;
                try { subfolderFiles = GarleZa.Core.Assets.OrdinalListing.Files(dir, "*" + FileExtension, SearchOption.TopDirectoryOnly); }
                catch (IOException) { continue; } catch (UnauthorizedAccessException) { continue; }
                foreach (string file in subfolderFiles) yield return file;
            }
        }

        /// <summary>The folders under the blueprints folder, by their folder name, sorted with
        /// <see cref="CompareFolders"/>.</summary>
        public IReadOnlyList<string> Folders()
        {
            List<string> names = new List<string>();
            foreach (string dir in FolderDirectories(Folder)) names.Add(FolderNameOf(dir));
            names.Sort(CompareFolders);
            return names;
        }

        /// <summary>The folder a design is filed in right now, <c>""</c> for the blueprints folder
        /// itself, or null when the name holds nothing.</summary>
        public string FolderOf(string name)
        {
            string path = ExistingPathFor(name);
            return path is null ? null : FolderOfPath(path);
        }

        /// <summary>What's wrong with a folder name the player typed, or null when it's usable: it must
        /// not be blank or too long, use a character Windows forbids, start or end with a dot, or have a
        /// stem Windows reserves for a device.</summary>
        public static string FolderNameProblem(string name)
        {
            string trimmed = (name ?? "").Trim();
            if (trimmed.Length == 0) return Loc.T("Type a name for the folder.");
            // Length is counted in UTF-16 units after trimming.
            if (trimmed.Length > MaxFolderNameLength) return Loc.F("Use at most {0} characters.", MaxFolderNameLength);
            foreach (char c in trimmed)
                if (c < ' ' || c == '\x7f' || FolderForbiddenChars.IndexOf(c) >= 0)
                    return Loc.T("Folder names can't use \\ / : * ? \" < > |");
            if (trimmed[0] == '.') return Loc.T("Folder names can't start with a dot.");
            if (trimmed[^1] == '.') return Loc.T("Folder names can't end with a dot.");
            int dot = trimmed.IndexOf('.');
            // Reserved stems are matched on the part before the first dot, so "con.txt" is refused
            // as well as "con".
            if (WindowsReservedStem.IsMatch(dot >= 0 ? trimmed.Substring(0, dot) : trimmed))
                return Loc.T("That name is reserved by the system. Pick another.");
            return null;
        }

        /// <summary>Why a typed folder name can't be used (a bad name, or one another folder already
        /// has), or null when <see cref="CreateFolder"/> or <see cref="RenameFolder"/> would take it.</summary>
        public string FolderNameError(string name, string renaming)
        {
            try { CheckedNewFolderName(name, renaming); return null; }
            catch (IOException problem) { return problem.Message; }
        }

        /// <summary>Creates a folder under the blueprints folder and returns its name as it was trimmed and
        /// normalized. Throws when the name is unusable or already taken.</summary>
        public string CreateFolder(string name)
        {
            string folderName = CheckedNewFolderName(name, renaming: null);
            Directory.CreateDirectory(FolderDir(folderName));
            NoteRelocated(null, folders => Append(folders, folderName));
            return folderName;
        }

        /// <summary>Renames a folder in place, carrying its rockets' paths in the listing the picker
        /// shows. The rename goes through a hidden name so a differently-cased spelling survives a
        /// case-insensitive file system.</summary>
        /// <remarks>Returns the name as trimmed and normalized on success.</remarks>
        public string RenameFolder(string from, string to)
        {
            string source = ExistingFolderDir(from);
            string folderName = CheckedNewFolderName(to, renaming: from);
            string target = FolderDir(folderName);
            // Nothing moves only when the spelling is the same. A case-only change still goes
            // through the parking step.
            if (GarleZa.Core.Assets.StoragePaths.SameSpelling(source, target)) return folderName;
            // The parked name starts with a dot, so FolderDirectories hides it while the move is
            // half done.
            string parked = Path.Combine(Folder, "." + Guid.NewGuid().ToString("N"));
            Directory.Move(source, parked);
            try { Directory.Move(parked, target); }
            catch { Directory.Move(parked, source); throw; }
            string renamed = FolderNameOf(source);
            // Listings in the renamed folder get the new folder name and a path under the new
            // directory.
            NoteRelocated(
                listing => listing.Folder == renamed ? listing with { Folder = folderName, Path = GarleZa.Core.Assets.StoragePaths.Key(Path.Combine(target, Path.GetFileName(listing.Path))) } : listing,
                folders => Append(Without(folders, renamed), folderName));
            return folderName;
        }

        /// <summary>Moves a folder's rockets up to the blueprints folder, then removes the folder along
        /// with the files file managers leave behind. A rocket whose file name the top level already
        /// holds stays. Returns how many rockets came out.</summary>
        /// <remarks>Throws when the rockets can't all come out, and then keeps the folder; the listing is
        /// dropped first, so the next scan reads the disk.</remarks>
        public int DeleteFolder(string name)
        {
            string source = ExistingFolderDir(name);
            string folderName = FolderNameOf(source);
            string root = Folder;
            int moved = 0;
            string held = null;
            try
            {
                foreach (string file in GarleZa.Core.Assets.OrdinalListing.Files(source, "*" + FileExtension, SearchOption.TopDirectoryOnly))
                {
                    string target = Path.Combine(root, Path.GetFileName(file));
                    // Only the first clash is named in the error; later files still move.
                    if (File.Exists(target)) { held ??= Path.GetFileNameWithoutExtension(file); continue; }
                    File.Move(file, target);
                    moved++;
                }
                // The leftovers go before the emptiness check, so they alone never keep a folder.
                foreach (string leftover in FileManagerLeftovers)
                {
                    string path = Path.Combine(source, leftover);
                    if (File.Exists(path)) File.Delete(path);
                }
                if (held is not null)
                    throw new IOException("A rocket file named \"" + held + "\" is already saved outside folders, so the folder was kept.");
                if (GarleZa.Core.Assets.OrdinalListing.Entries(source).Length > 0)
                    throw new IOException("The folder holds other files, so it was kept. Remove them with your file manager.");
                Directory.Delete(source);
            }
            catch
            {
                // Rockets already moved to the top level stay there. The library is dropped so the
                // next scan reads the disk.
                ForgetListings();
                throw;
            }
            NoteRelocated(
                listing => listing.Folder == folderName ? listing with { Folder = "", Path = GarleZa.Core.Assets.StoragePaths.Key(Path.Combine(root, Path.GetFileName(listing.Path))) } : listing,
                folders => Without(folders, folderName));
            return moved;
        }

        /// <summary>Files one rocket under a folder, or back up to the blueprints folder itself when the
        /// folder is "". The rocket keeps its name.</summary>
        public void MoveToFolder(string name, string folder)
        {
            string path = ExistingPathFor(name) ?? throw new IOException("\"" + name + "\" is no longer saved.");
            string dir = folder == "" ? Folder : ExistingFolderDir(folder);
            string target = Path.Combine(dir, SafeFilename(name));
            // This is checked before the existence test, so moving a rocket to the folder it is
            // already in does nothing rather than throwing.
            if (GarleZa.Core.Assets.StoragePaths.SameFile(path, target)) return;
            if (File.Exists(target)) throw new IOException("That folder already holds a rocket file named \"" + name + "\".");
            File.Move(path, target);
            string from = GarleZa.Core.Assets.StoragePaths.Key(path);
            string folderName = folder == "" ? "" : FolderNameOf(dir);
            NoteRelocated(
                listing => GarleZa.Core.Assets.StoragePaths.Key(listing.Path) == from ? listing with { Folder = folderName, Path = GarleZa.Core.Assets.StoragePaths.Key(target) } : listing,
                folders: null);
        }

        /// <summary>Carries a folder move or rename into a scanned library: its listings are mapped and
        /// re-sorted, and its folder names updated. Without a library the next scan reads the folders
        /// from disk.</summary>
        private void NoteRelocated(Func<BlueprintListing, BlueprintListing> map, Func<IReadOnlyList<string>, IReadOnlyList<string>> folders)
        {
            string dir = FolderPath;
            lock (Scans)
            {
                int version = WritesTo(dir) + 1;
                FolderWrites[dir] = version;
                if (!Scans.TryGetValue(dir, out (int Version, BlueprintLibrary Library) entry)) return;
                BlueprintLibrary library = entry.Library;
                IReadOnlyList<BlueprintListing> current = library.Listings;
                if (map is not null)
                {
                    BlueprintListing[] rebased = new BlueprintListing[current.Count];
                    for (int i = 0; i < rebased.Length; i++) rebased[i] = map(current[i]);
                    Array.Sort(rebased, BlueprintListing.Compare);
                    current = rebased;
                }
                // A null folders function keeps the folder names as they were.
                Scans[dir] = (version, new BlueprintLibrary(current, folders is not null ? folders(library.Folders) : library.Folders));
            }
        }

        private static IReadOnlyList<string> Append(IReadOnlyList<string> folders, string name)
        {
            List<string> next = new List<string>(folders) { name };
            next.Sort(CompareFolders);
            return next.ToArray();
        }

        private static IReadOnlyList<string> Without(IReadOnlyList<string> folders, string name)
        {
            List<string> next = new List<string>(folders.Count);
            foreach (string folder in folders) if (folder != name) next.Add(folder);
            return next.ToArray();
        }

        // Validates a prospective folder name against the naming rules and against the folders already
        // here (the one being renamed excepted), throwing with the message the player reads. On success
        // the name comes back trimmed and normalized.
        private string CheckedNewFolderName(string name, string renaming)
        {
            string candidate = (name ?? "").Trim();
            string problem = FolderNameProblem(candidate);
            if (problem is not null) throw new IOException(problem);
            foreach (string existing in Folders())
                if (renaming is null || !SameFolder(existing, renaming))
                    if (SameFolder(existing, candidate))
                        throw new IOException("A folder named \"" + existing + "\" already exists.");
            return candidate.Normalize(NormalizationForm.FormC);
        }

        /// <summary>The directory of an existing folder. Only names <see cref="Folders"/> could list are
        /// accepted.</summary>
        private string ExistingFolderDir(string name)
        {
            if (!IsListedFolderName(name)) throw new IOException("\"" + name + "\" is not a folder.");
            string dir = FolderDir(name);
            if (!Directory.Exists(dir)) throw new IOException("The folder \"" + name + "\" no longer exists.");
            return dir;
        }

        /// <summary>
        /// Trimming maps a padded name to the trimmed directory, the same spelling
        /// CheckedNewFolderName returns.
        /// </summary>
        private string FolderDir(string name)
            => Path.Combine(Folder, name.Trim());

        /// <summary>
        /// "Stages" and "STAGES" are one folder, and so are composed and decomposed spellings of
        /// "é".
        /// </summary>
        public static bool SameFolder(string a, string b)
            => string.Equals(a.Normalize(NormalizationForm.FormC), b.Normalize(NormalizationForm.FormC), StringComparison.OrdinalIgnoreCase);

        /// <summary>The picker's folder ordering: case-insensitive, with the exact spelling breaking ties.</summary>
        public static int CompareFolders(string a, string b)
        {
            // "alpha" sorts before "Beta". "Alpha" and "alpha" tie case-insensitively, and "Alpha"
            // comes first by code value.
            int byCase = StringComparer.OrdinalIgnoreCase.Compare(a, b);
            return byCase != 0 ? byCase : StringComparer.Ordinal.Compare(a, b);
        }

        /// <summary>The blueprints folder's own subfolders, except those whose names the listing doesn't
        /// show (hidden ones starting with a dot among them).</summary>
        private static string[] FolderDirectories(string root)
        {
            string[] all = GarleZa.Core.Assets.OrdinalListing.Directories(root);
            int kept = 0;
            // Kept entries are compacted to the front of the same array, which is then cut to
            // their count.
            for (int i = 0; i < all.Length; i++) if (IsListedFolderName(Path.GetFileName(all[i]))) all[kept++] = all[i];
            Array.Resize(ref all, kept);
            return all;
        }

        /// <summary>What the picker's folder listing shows: non-blank, no leading dot, no path separator.</summary>
        private static bool IsListedFolderName(string name)
            => name.Trim().Length > 0 && name[0] != '.' && name.IndexOf('/') < 0 && name.IndexOf('\\') < 0;

        private static string FolderNameOf(string dir)
            => Path.GetFileName(dir).Normalize(NormalizationForm.FormC);

        private string FolderOfPath(string path)
        {
            string dir = Path.GetDirectoryName(GarleZa.Core.Assets.StoragePaths.Normalize(path)) ?? "";
            return GarleZa.Core.Assets.StoragePaths.SameSpelling(dir, FolderPath) ? "" : FolderNameOf(dir);
        }

        public const int MaxFolderNameLength = 40;

        // The characters Windows refuses in a folder name.
        private const string FolderForbiddenChars = "\\/:*?\"<>|";

        // Turns a blueprint name into a safe .json filename: control characters, "%" and every character
        // Windows forbids become "%" followed by four uppercase hex digits of the character's value, and a
        // name whose stem Windows reserves (CON, PRN, AUX, NUL, COM1 through 9, LPT1 through 9, with any
        // extension) gets "%" in front.
        public static string SafeFilename(string name)
        {
            string trimmed = name.Trim();
            // A blank name saves as "untitled.json". Trimming also means " Rocket " and "Rocket"
            // share a file.
            if (trimmed.Length == 0) return "untitled" + FileExtension;
            StringBuilder sb = new StringBuilder(trimmed.Length + 8);
            foreach (char c in trimmed)
            {
                // "A/B" becomes "A%002FB.json" and "50%" becomes "50%0025.json". Escaping "%"
                // keeps a literal "%002F" in a name from colliding with an escaped "/".
                if (c < ' ' || EscapedChars.IndexOf(c) >= 0) sb.Append('%').Append(((int)c).ToString("X4"));
                else sb.Append(c);
            }
            // A stem Windows reserves for a device gets the marker in front.
            string s = sb.ToString();
            int dot = s.IndexOf('.');
            string stem = dot >= 0 ? s[..dot] : s;
            // "con" becomes "%con.json", and "COM1.v2" becomes "%COM1.v2.json". Each reserved stem
            // holds a letter that isn't hex, so the prefix can't read as an escape.
            if (WindowsReservedStem.IsMatch(stem)) s = "%" + s;
            return s + FileExtension;
        }

        // The older file name scheme: control characters and the characters Windows forbids become "_".
        public static string LegacySafeFilename(string name)
        {
            // "a/b" becomes "a_b.json". Replacing comes before trimming, so a name made only of
            // spaces falls back to "untitled".
            string safe = Regex.Replace(name, "[\\x00-\\x1f/\\\\:*?\"<>|]", "_").Trim();
            if (safe.Length == 0) safe = "untitled";
            return safe + FileExtension;
        }

        /// <summary>
        /// These caches are static and shared by every store. Cached and ListingOf key them by
        /// StoragePaths.Key.
        /// </summary>
        private static readonly Dictionary<string, ((DateTime Modified, long Size) Stamp, GridBlueprint Value)> BlueprintListCache = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, ((DateTime Modified, long Size) Stamp, CraftBlueprint Value)> CraftListCache = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, (FileStamp Stamp, BlueprintListing Listing)> ListingCache = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, (int Version, BlueprintLibrary Library)> Scans = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> FolderWrites = new(StringComparer.Ordinal);
        private static readonly string[] FileManagerLeftovers = new[] { ".DS_Store", "Thumbs.db", "desktop.ini" };

        // Names Windows reserves regardless of extension or case.
        private static readonly Regex WindowsReservedStem = new Regex(
            "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // "%" is the escape marker, so it is escaped along with the forbidden characters.
        private const string EscapedChars = "%" + FolderForbiddenChars;
    }
}
