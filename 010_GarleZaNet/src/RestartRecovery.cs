using System;
using GarleZa.Persistence;

namespace GarleZa.Net;

/// <summary>
/// The decision of what to do with a savegame that would not load, made before
/// the host builds anything and is replaced.
/// </summary>
/// <remarks>
/// <para>
/// Replacing a file the running host has open truncates it in place, so the one
/// copy that failed to load would be destroyed by the act of failing to load.
/// The save is preserved first, always, because it is the only copy.
/// </para>
/// <para>
/// The name is unchanged. A copy is made beside the file and the original is
/// left where it is. Only when no copy could be made does the host open a
/// fresh save under a free name instead.
/// </para>
/// </remarks>
public static class RestartRecovery
{
    /// <summary>
    /// The suffix of the name a fresh save takes when the original could not be
    /// preserved.
    /// </summary>
    public const string RecoveredSuffix = " (recovered)";

    /// <summary>What <see cref="Preserve"/> did with the save.</summary>
    /// <param name="SaveName">The save the host opens.</param>
    /// <param name="ArchivePath">The preserved copy, or null if there was none to take.</param>
    /// <param name="ArchiveError">Why the copy could not be made, or why there was nothing to preserve.</param>
    public readonly record struct Outcome(string SaveName, string? ArchivePath, string? ArchiveError)
    {
        /// <summary>True when no copy could be made and the host opens a save under a free name instead.</summary>
        public bool Renamed => ArchiveError is not null;
    }

    /// <summary>
    /// Sets a copy of the save aside, and leaves the original in place. Every
    /// direction it could fail in is answered, because whatever goes wrong here
    /// must not stop the server from starting.
    /// </summary>
    public static Outcome Preserve(SavegameStore store, string saveName)
    {
        try
        {
            // No label: the copy is named by the store.
            var archive = store.Archive(saveName, label: null);
            // A null result means the store found no file under that name, so there was nothing to
            // copy. The host then opens a free name, and the error text makes Renamed true.
            return archive is null
                ? new Outcome(FreeName(store, saveName), null, "the original save file was not found")
                : new Outcome(saveName, archive, null);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Any failure except running out of memory lands here, so a failed copy still yields a
            // name to open. The original name is never handed back unless its copy was made.
            return new Outcome(FreeName(store, saveName), null, error.Message);
        }
    }

    /// <summary>
    /// A name no save in the store holds yet, for the host to open when the
    /// original could not be preserved.
    /// </summary>
    private static string FreeName(SavegameStore store, string saveName)
    {
        var name = saveName + RecoveredSuffix;
        // Example: with "Alpha (recovered)" already taken, this tries "Alpha (recovered 2)", then
        // 3, and so on. The first candidate carries no number, so numbering starts at 2.
        for (var n = 2; store.Exists(name); ++n)
        {
            name = $"{saveName} (recovered {n})";
        }

        return name;
    }
}
