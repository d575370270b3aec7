using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.Mods;
using GarleZa.Persistence;

namespace GarleZa.Net;

/// <summary>
/// Which world state starts a dedicated server.
/// </summary>
public static class DedicatedWorld
{
    /// <summary>
    /// The label startup backups are archived under, and by which they are
    /// found again when listing and pruning.
    /// </summary>
    public const string StartBackupLabel = "start";

    /// <summary>
    /// Beyond the newest kept backups, the newest startup backup of each day
    /// is kept for this many days.
    /// </summary>
    public const int DailyStartBackupDays = 7;

    /// <summary>
    /// Backs the world up before its server starts, so after a crash the
    /// most recent backup is the last state.
    ///
    /// A world identical to its newest startup backup is not backed up
    /// again, because that backup is already that state and a relaunch loop
    /// would otherwise fill the backups folder: only changed worlds back
    /// up, so retention is in changes rather than launches.
    ///
    /// The newest <paramref name="keep"/> backups are kept, and of the rest
    /// only the newest of each day within <see cref="DailyStartBackupDays"/>
    /// days; every other startup backup is deleted.
    ///
    /// Failure is reported through <paramref name="warn"/>, then
    /// <paramref name="log"/> when there is none: backing the world up is
    /// its safety net, never a reason to refuse to start.
    /// </summary>
    public static string? BackupOnStart(
        SavegameStore store, string saveName, int keep,
        Action<string> log, Action<string>? warn = null,
        DateTime? utcNow = null)
    {
        // Only I/O and access failures are caught here; any other exception still reaches the
        // caller.
        try
        {
            // The list runs oldest to newest, so [^1] is the newest startup backup.
            var backups = store.LabelledArchives(saveName, StartBackupLabel);
            // A byte-equal world returns that backup's path as if it had just been written, and
            // pruning is skipped.
            if (backups.Count > 0
                && store.StoredBytesEqual(saveName, backups[^1].Path))
            {
                log("The world is unchanged since its last backup " + backups[^1].Path);
                return backups[^1].Path;
            }

            var path = store.Archive(saveName, StartBackupLabel);
            // No archive means nothing new to keep, so pruning does not run.
            if (path is null) return null;
            log("Backed up the world to " + path);

            var now = utcNow ?? DateTime.UtcNow;
            // Listed again so the archive just written counts among the newest kept.
            backups = store.LabelledArchives(saveName, StartBackupLabel);
            var keptDays = new HashSet<DateTime>();
            // Walks newest first, so the first backup seen on a date becomes that day's backup and
            // older ones that day fail the Add.
            for (var index = backups.Count - 1; index >= 0; index--)
            {
                var (backup, stamp) = backups[index];
                // With keep 3 and 10 backups, indices 7 to 9 are kept by position. A keep of zero
                // or less keeps none this way.
                var kept = index >= backups.Count - keep;
                // The Add only runs inside the window, so a day beyond it never blocks anything. A
                // stamp 6.9 days old counts and one 7.0 days old does not. A stamp later than now
                // also counts.
                var daily = now - stamp is { TotalDays: < DailyStartBackupDays }
                    && keptDays.Add(stamp.Date);
                if (kept)
                {
                    // The newest backups are retention-protected but still
                    // remembered, so an older one the same day is not kept
                    // as that day's backup too.
                    keptDays.Add(stamp.Date);
                    continue;
                }
                if (daily) continue;
                try
                {
                    // Deletion failures are silent and the loop goes on, so one stuck file does
                    // not stop the rest of the pruning.
                    File.Delete(backup);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A busy or protected backup is kept until the next start.
                }
            }
            // The new path is returned even when some old backups could not be deleted.
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            (warn ?? log)("Could not back up the world before starting: " + ex.Message);
            return null;
        }
    }

    /// <summary>Startup backups kept by position when a caller names no other count.</summary>
    public const int DefaultStartBackupsKept = 5;

    /// <summary>
    /// Opens the world a server starts from: an existing save is backed up first (<see cref="BackupOnStart"/>),
    /// then its mods are changed as asked and activated; a new or missing one is created as the mode asks.
    /// Null when an <see cref="StartMode.Existing"/> world is not there.
    /// </summary>
    public static GameSession? Open(SavegameStore store, string saveName, StartMode mode, string hostName,
        Action<string> log, Action<string>? warn = null, ModChanges? mods = null, ModStore? library = null,
        WorldModStore? retained = null, int keepBackups = DefaultStartBackupsKept)
    {
        mods ??= ModChanges.None;
        library ??= new ModStore();
        retained ??= new WorldModStore();
        bool exists = store.Exists(saveName);
        if (exists) BackupOnStart(store, saveName, keepBackups, log, warn);
        if (mode == StartMode.New || (mode == StartMode.CreateIfMissing && !exists))
            return CreateFresh(store, saveName, hostName, log, mods, library, retained);
        if (!exists) return null;
        var save = store.Load(saveName);
        PrepareContent(store, saveName, ref save, mods, library, retained, log);
        return GameSession.LoadSavegame(save, gravityModel: save.GravityModel.GetValueOrDefault(),
            hostName: hostName, simulateOtherVessels: true);
    }

    /// <summary>Which world state a dedicated launch starts from.</summary>
    public enum StartMode
    {
        /// <summary>The save must already exist.</summary>
        Existing,
        /// <summary>Create a fresh world when there is no save, else keep it.</summary>
        CreateIfMissing,
        /// <summary>Replace the save with a fresh one-rocket world.</summary>
        New
    }

    /// <summary>What <see cref="ChangeMods"/> is asked to do.</summary>
    public sealed record ModChanges(
        IReadOnlyList<string> Add, IReadOnlyList<string> Remove, IReadOnlyList<string> Upgrade)
    {
        public static readonly ModChanges None = new(Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());

        public bool IsEmpty => Add.Count == 0 && Remove.Count == 0 && Upgrade.Count == 0;
    }

    /// <summary>
    /// A world the library cannot reproduce: the mods are named and how to
    /// add them, never a raw mod-format error.
    /// </summary>
    public sealed class WorldContentException(string message, Exception? inner = null) : Exception(message, inner);

    /// <summary>
    /// Replaces the save with a fresh one-rocket world, writes it and opens
    /// the written save.
    /// </summary>
    // Captures the requested mods first, before ever touching the old
    // world, so an asset the mods cannot provide fails with the old world
    // intact.
    private static GameSession CreateFresh(
        SavegameStore store, string saveName, string hostName, Action<string> log,
        ModChanges mods, ModStore library, WorldModStore retained)
    {
        WorldContentSelection? content = null;
        if (mods.Add.Count > 0)
        {
            try
            {
                content = WorldContent.Capture(mods.Add, library, retained);
                WorldContent.Activate(content);
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                throw new WorldContentException(
                    "The mods for the new world could not be used: " + Reason(e), e);
            }
            // content is non-null here, since a failed capture has already thrown.
            log("New world mods: " + Describe(content.Mods) + ".");
        }
        else
        {
            // Without requested mods the stock content is activated instead.
            WorldContent.ActivateStock();
        }

        // The content's own home body, or Earth for stock content.
        var home = content?.Catalog.HomeBodyId ?? "earth";
        var fresh = SavegameAdapter.FreshLaunchWorld(
            DefaultBlueprints.Starter(), home);
        // One rocket: every other vessel the fresh launch world holds is removed.
        for (var index = fresh.Vessels.Count - 1; index >= 0; index--)
        {
            if (fresh.Vessels[index].Kind != VesselKind.Player) fresh.RemoveVessel(fresh.Vessels[index]);
        }
        fresh.ActiveVesselId = "";
        var save = SavegameAdapter.ToSavegame(
            fresh, saveName, home, DefaultBlueprints.Starter());
        if (content is not null)
        {
            // RequiredMods is set before WithContentStart sees the save.
            save = WorldContent.WithContentStart(save with { RequiredMods = content.Mods }, content);
        }
        store.Save(save);
        log("Created a new sandbox world '" + saveName + "'.");
        // Reopens what the store wrote, so the session starts exactly as a later load of this save
        // would.
        var loaded = store.Load(saveName);
        var session = GameSession.LoadSavegame(
            loaded, gravityModel: loaded.GravityModel.GetValueOrDefault(),
            hostName: hostName, simulateOtherVessels: true);
        return session;
    }

    /// <summary>
    /// save is replaced only after the changed world has been stored.
    /// </summary>
    private static void PrepareContent(
        SavegameStore store, string saveName, ref Savegame save,
        ModChanges mods, ModStore library, WorldModStore retained, Action<string> log)
    {
        try
        {
            if (!mods.IsEmpty)
            {
                // Refuse before touching the save: a refused change keeps
                // the world exactly as it was.
                var changed = ChangeMods(save, mods, library, retained, log);
                // ChangeMods returns the same instance when nothing changed, and then nothing is
                // written.
                if (!ReferenceEquals(changed, save))
                {
                    store.Save(changed);
                    save = changed;
                }
            }
            WorldContent.Activate(WorldContent.Resolve(save, library, retained, true));
        }
        catch (WorldContentException)
        {
            // Already worded for the operator, so it passes through unwrapped.
            throw;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Lists each required mod that is neither retained nor in the library at that exact
            // version. When none is missing, the underlying reason is reported instead.
            var missing = new List<string>();
            foreach (var reference in save.RequiredMods)
            {
                if (!retained.IsRetained(reference) && !library.HasVersion(reference.Id, reference.Version))
                {
                    missing.Add(reference.Id + " " + reference.Version);
                }
            }
            throw new WorldContentException(
                missing.Count > 0
                    ? $"The world '{saveName}' needs mods this server does not have: {string.Join(", ", missing)}. " +
                      "Copy the world_mods folder with the save, or add them with --mod (hangar:ID for a Hangar mod). " +
                      "The save was left untouched."
                    : $"The world '{saveName}' could not use its mods ({Reason(e)}). The save was left untouched.", e);
        }
        if (save.RequiredMods.Count > 0) log("World mods: " + Describe(save.RequiredMods) + ".");
    }

    /// <summary>
    /// Applies the requested mod changes, returning the save unchanged
    /// when nothing changes. Mods left untouched keep the world's retained
    /// copies, an upgrade takes the library's version only when its content
    /// differs, and a changed list is resolved against the library and the
    /// retained mods before the save is moved to it.
    /// </summary>
    internal static Savegame ChangeMods(
        Savegame save, ModChanges mods, ModStore library, WorldModStore retained,
        Action<string> log)
    {
        // Listed once. A missing id throws before the try below, so that message reaches the
        // operator as it is.
        var installed = library.List();
        InstalledMod LibraryMod(string id)
        {
            foreach (var candidate in installed)
            {
                if (candidate.Manifest.Id == id) return candidate;
            }
            throw new WorldContentException("The mod '" + id + "' is not in this server's mod library.");
        }

        var references = new List<WorldModReference>();
        var changed = false;
        foreach (var reference in save.RequiredMods)
        {
            // Remove is checked first. An id both removed and added is added back as a fresh copy
            // from the library.
            if (mods.Remove.Contains(reference.Id))
            {
                changed = true;
                log("Removing the mod " + reference.Id + ".");
                continue;
            }
            // Upgrade only affects mods the world already has. Upgrading an id it lacks does
            // nothing.
            if (mods.Upgrade.Contains(reference.Id))
            {
                var frozen = retained.Freeze(LibraryMod(reference.Id));
                // Compared by content hash, not version: a new version with the same content
                // leaves the world as it is.
                if (frozen.ContentHash != reference.ContentHash)
                {
                    changed = true;
                    log("Updating the mod " + reference.Id + " from " + reference.Version + " to " + frozen.Version + ".");
                    references.Add(frozen);
                    continue;
                }
            }
            references.Add(reference);
        }
        foreach (var id in mods.Add)
        {
            // Duplicate ids in Add find the first copy and are skipped.
            var present = references.Find(r => r.Id == id);
            if (present is not null)
            {
                var version = LibraryMod(id).Manifest.Version;
                if (version != present.Version && !mods.Upgrade.Contains(id))
                {
                    log($"The world keeps {id} {present.Version}; the library has {version}. Add --update-mods to move the world to it.");
                }
                // Adding a mod the world already has is never a change.
                continue;
            }
            references.Add(retained.Freeze(LibraryMod(id)));
            changed = true;
            log("Adding the mod " + id + ".");
        }
        // The same instance is returned on purpose; PrepareContent tells "unchanged" apart by
        // reference.
        if (!changed) return save;

        log(
            "The world's mods changed, so it opens from its last save: players " +
            "in flight when it stopped rejoin at their saved state.");
        try
        {
            var selection = WorldContent.Resolve(references, library, retained, fallbackToStockHome: false);
            return WorldContent.ChangeSelection(save, selection, library, retained);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            throw new WorldContentException(
                "The world's mods could not be changed: " + Reason(e), e);
        }
    }

    private static string Describe(IReadOnlyList<WorldModReference> mods)
    {
        var parts = new List<string>(mods.Count);
        foreach (var mod in mods) parts.Add(mod.Id + " " + mod.Version);
        // An empty list reads "none" rather than an empty string.
        return parts.Count > 0 ? string.Join(", ", parts) : "none";
    }

    /// <summary>
    /// The message plus the messages of the exceptions it wraps: an
    /// "IOException" with no underlying reason is not actionable, and an
    /// operator needs the reason.
    /// </summary>
    internal static string Reason(Exception e)
    {
        // Blank messages fall back to the type name. An outer "Could not save" wrapping "Disk
        // full" reads "Could not save <- Disk full".
        var reason = string.IsNullOrWhiteSpace(e.Message) ? e.GetType().Name : e.Message;
        for (var inner = e.InnerException; inner is not null; inner = inner.InnerException)
        {
            reason += " <- " + (string.IsNullOrWhiteSpace(inner.Message) ? inner.GetType().Name : inner.Message);
        }
        return reason;
    }
}
