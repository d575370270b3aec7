using System.Text.RegularExpressions;
using GarleZa.Core.Assets;

namespace GarleZa.Persistence;

/// <summary>
/// One-time migration of user data out of Steam's non-indexed internal
/// bucket (<c>ProgramStoreNonIndexed</c>, SPEC 7.x.3) into the new data root.
///
/// Projects are worthless if players cannot reach the folder with a file
/// manager (SPEC 9.20), so we copy the old bucket across and drop a marker
/// file so it never happens twice. The old folder itself is left in place
/// on purpose—never deleted.
/// </summary>
public static class UserDataMigration {
    /// <summary>Written into the new root once the copy is complete, so the migration does not run again.</summary>
    public const string MarkerFileName = "migration_marker.txt";

    /// <summary>Same tmp suffix AtomicFile uses, so a crash mid-copy never leaves a half-file that looks real.</summary>
    private static readonly Regex AtomicTempSuffix = new(@"\.tmp[0-9a-fA-F]{32}$", RegexOptions.Compiled);

    /// <summary>
    /// Regenerable GPU/driver trees and logs that the engine manages itself (SPEC 8.x, 9.3).
    /// They are not save/config data, and the next launch rebuilds them anyway.
    /// </summary>
    private static readonly string[] EngineFolders = { "shader_cache", "vulkan", "logs" };

    /// <summary>
    /// True when the FIRST path segment of a user-data-root-relative path is an engine
    /// folder. Top-level only: <c>logs/</c> (and the rest) sit directly under the root
    /// (SPEC 9.9), so this is a full-tree skip, not a one-level one.
    /// </summary>
    private static bool InEngineFolder(string relativePath) {
        // Only the first segment is compared, case-sensitively. "logs/a.txt" is skipped, while
        // "projects/logs/a.txt" and "Logs/a.txt" are copied.
        string first = relativePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
        return Array.IndexOf(EngineFolders, first) >= 0;
    }

    private static void CopyAtomically(string src, string dst) {
        // Sibling temp, written fully, then moved over dst—so dst is never observed
        // half-written and, most importantly, never EXISTS half-written. Copying
        // straight onto dst was why the original call could not be re-run to finish a
        // partial migration: it saw dst already present and counted the never-completed
        // copy as done.
        string tmp = dst + ".tmp" + Guid.NewGuid().ToString("N");
        try {
            // File.Copy runs without overwrite. The GUID suffix makes the temp name unique per
            // call.
            File.Copy(src, tmp);
            if (new FileInfo(tmp).Length != new FileInfo(src).Length) {
                // A short copy with no exception renamed into place is exactly the
                // corrupt-looking-project shape this whole migration is built to avoid.
                throw new IOException("copied length differs from source");
            }

            // The move runs without overwrite, so a dst that appeared meanwhile throws and counts
            // as a failure. The finally block still removes the temp.
            File.Move(tmp, dst);
        }
        finally {
            // Never leave a temp behind, even on a mid-copy crash—it would stand in
            // for a real project in DiscoverProjects and the LooksLikeAnyProject list.
            if (File.Exists(tmp)) {
                File.Delete(tmp);
            }
        }
    }

    /// <summary>
    /// Copies every non-temp, non-engine file from <paramref name="oldRoot"/> into
    /// <paramref name="newRoot"/>, preserving the relative layout (SPEC 7.x.3).
    /// </summary>
    /// <param name="oldRoot">The non-indexed Steam data root.</param>
    /// <param name="newRoot">The real <see cref="AppPaths.Root"/>.</param>
    /// <returns>
    /// Detail lines for the migration log, in the original order: one
    /// "failed to copy …" line each, then the summary line, then a retry line
    /// if any copy failed, or an abort line if the whole pass failed.
    /// </returns>
    public static List<string> MigrateIfNeeded(string oldRoot, string newRoot) {
        var lines = new List<string>();

        try {
            // The root is created before the marker check so the marker can be written even when
            // nothing is copied.
            Directory.CreateDirectory(newRoot);
            string marker = Path.Combine(newRoot, MarkerFileName);
            // An existing marker returns an empty list, so nothing is logged on later launches.
            if (File.Exists(marker)) {
                return lines;
            }

            int copied = 0;
            int failed = 0;

            // "Same folder" has to be checked on full paths, not on the File.Exists
            // result below: on a case-sensitive filesystem both checks would agree and
            // a same-folder run would happily copy every file onto itself.
            bool sameFolder = string.Equals(
                Path.GetFullPath(oldRoot).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(newRoot).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.Ordinal);
            // A missing old root or the same folder adds no summary line. failed stays 0, so the
            // marker is still written below.
            if (!sameFolder && Directory.Exists(oldRoot)) {
                int skipped = 0;

                // A listing failure throws out of the loop into the outer catch, which logs an
                // abort line and writes no marker.
                foreach (string srcPath in OrdinalListing.Files(oldRoot, "*", SearchOption.AllDirectories)) {
                    string rel = Path.GetRelativePath(oldRoot, srcPath);

                    // The engine's own scratch files (.tmp<hex32> siblings from an older
                    // build's AtomicFile) are garbage—and worse, they look exactly
                    // like live project blobs, so copying them would make
                    // DiscoverProjects see phantom "projects".
                    if (AtomicTempSuffix.IsMatch(Path.GetFileName(srcPath))) {
                        continue;
                    }

                    // Whole engine-owned trees are not user data either (SPEC 8.x, 9.3)—shader pipelines and
                    // GPU-driver bookkeeping that the engine manages itself.
                    if (InEngineFolder(rel)) {
                        continue;
                    }

                    string dstPath = Path.Combine(newRoot, rel);
                    if (File.Exists(dstPath)) {
                        // No error, not a failure: a previous launch already copied this
                        // file. Counting it as failed kept the marker from ever being
                        // written, so the copy re-ran on every launch and grew the log
                        // without bound while never once succeeding.
                        ++skipped;
                        continue;
                    }

                    try {
                        // SPEC 7.x.3 intentionally covers nested snapshot folders under projects/;
                        // recreate any empty or missing directories before copying files.
                        Directory.CreateDirectory(Path.GetDirectoryName(dstPath)!);
                        CopyAtomically(srcPath, dstPath);
                        ++copied;
                    }
                    catch (Exception ex) {
                        // A per-file failure is logged and the loop continues with the remaining
                        // files.
                        ++failed;
                        lines.Add($"failed to copy {rel}: {ex.Message}");
                    }
                }

                lines.Add($"copied {copied} file(s) from {oldRoot} to {newRoot} ({skipped} already present, {failed} failed)");
            }

            // Write the marker only once nothing is missing. A single locked file (a
            // running installer, an antivirus scan) used to brand the whole migration as
            // done, and since the marker takes precedence at the call site the leftover
            // file then stayed unreachable: the spec guarantees the copy runs exactly
            // once, not that it never succeeds afterwards.
            if (failed == 0) {
                // A failure writing the marker lands in the outer catch, so the next launch runs
                // the pass again and skips the files already present.
                File.WriteAllText(marker,
                    "GarleZa moved its data folder here so you can reach it with a file manager. This marker stops the one-time copy from the old internal folder from running again - please leave it in place.");
            }
            else {
                lines.Add("some files failed to copy - migration will retry on the next launch");
            }
        }
        catch (Exception ex) {
            // Failsafe: the old bucket's files were never deleted, so the user
            // still has them even if this whole pass blew up.
            lines.Add("migration aborted (will retry on the next launch): " + ex.Message);
        }

        return lines;
    }
}
