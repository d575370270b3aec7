using System;
using System.Globalization;
using System.IO;
using GarleZa.Core.Assets;

namespace GarleZa.Net;

/// <summary>
/// A text log that rolls at a size or a day boundary, and withdraws where it
/// cannot write rather than taking the process with it.
/// </summary>
/// <remarks>
/// <para>
/// Every host writes through this one component, so a log is rolled, bounded
/// and pruned the same way everywhere, and only files of its own prefix are
/// ever deleted.
/// </para>
/// <para>
/// <b>Withdraw rather than retry.</b> A log that cannot be written must not stop
/// the host, and it must not be opened again on every line either: on a full
/// disk the host would open, fail, and close on every line. Here a failure
/// counts the line as dropped and waits <see cref="ReopenRetrySeconds"/>.
/// </para>
/// <para>
/// <b>Pruning uses roll order, never the filesystem's timestamps.</b> A backup or
/// replace tool that rewrites a file updates its last-write time, so a
/// modified-time sort would delete the newest evidence. The timestamp in the
/// name is the sort key.
/// </para>
/// </remarks>
public sealed class RotatingLogFile : IDisposable
{
    /// <summary>How long to wait before opening the file again after a failure.</summary>
    private const double ReopenRetrySeconds = 10.0;

    private readonly object _gate = new();
    private readonly string _directory;
    private readonly string _prefix;
    private readonly long _maxFileBytes;
    private readonly long _maxTotalBytes;
    private readonly bool _flushEachLine;
    private readonly Func<DateTime> _utcNow;

    private StreamWriter? _writer;
    private string? _path;
    private long _bytes;
    private DateTime _day;
    private bool _disposed;

    /// <summary>Do not try to open the file again before this, so a full disk is not retried per line.</summary>
    private DateTime _retryAfter = DateTime.MinValue;

    /// <param name="directory">Where the files are written, and pruned. Created on first write.</param>
    /// <param name="prefix">The file name's first part. "server" gives <c>server-20260709-210000.log</c>.</param>
    /// <param name="maxFileBytes">Roll once a file grows past this, even within a day.</param>
    /// <param name="maxTotalBytes">Prune oldest first once the whole set grows past this.</param>
    /// <param name="flushEachLine">
    /// True for a log whose last lines are the only evidence once the process
    /// is killed; false lets the writer buffer.
    /// </param>
    /// <param name="utcNow">The clock, injectable so a test can cross a day boundary.</param>
    public RotatingLogFile(string directory, string prefix,
        long maxFileBytes, long maxTotalBytes,
        bool flushEachLine = true, Func<DateTime>? utcNow = null)
    {
        _directory = directory;
        _prefix = prefix;
        // The floor keeps a mistaken zero from rolling on every single line.
        _maxFileBytes = Math.Max(1024, maxFileBytes);
        // The total bound is never below one file's bound. Example: maxFileBytes 0 becomes 1024,
        // and maxTotalBytes 500 then becomes 1024.
        _maxTotalBytes = Math.Max(_maxFileBytes, maxTotalBytes);
        _flushEachLine = flushEachLine;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    /// <summary>The file lines are going to now, or null once the log has withdrawn.</summary>
    public string? CurrentPath { get { lock (_gate) return _path; } }

    /// <summary>Lines that could not be written, because the disk failed or the log had withdrawn.</summary>
    public long DroppedLines { get; private set; }

    /// <summary>
    /// Write one line. Rolls first when the file has reached its size or the day
    /// has turned. A line the disk refuses is counted, not raised.
    /// </summary>
    public void WriteLine(string line)
    {
        lock (_gate)
        {
            if (_disposed) return;

            var now = _utcNow();
            // The day is the UTC date, so a new file starts at UTC midnight. A null writer also
            // calls Roll, which returns at once during the retry wait.
            if (_writer is null || _bytes >= _maxFileBytes || now.Date != _day)
            {
                Roll(now);
            }

            // Still null after Roll: the retry wait has not passed, or the open failed.
            if (_writer is null)
            {
                DroppedLines++;
                return;
            }

            try
            {
                _writer.WriteLine(line);
                // An estimate of characters plus one newline, not encoded bytes. The size bound is
                // therefore approximate.
                _bytes += line.Length + 1;
                if (_flushEachLine) _writer.Flush();
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ObjectDisposedException)
            {
                // A full disk, or one dropped out from under it. Close at once and
                // wait, rather than opening and failing once per line.
                DroppedLines++;
                Close();
                // Measured from this line's clock, so the wait is in the injected clock's time.
                _retryAfter = now.AddSeconds(ReopenRetrySeconds);
            }
        }
    }

    /// <summary>Force buffered lines out.</summary>
    public void Flush()
    {
        lock (_gate)
        {
            // Unlike a failed write, this sets no retry wait, so the next line rolls to a fresh
            // file at once.
            try { _writer?.Flush(); } catch (Exception error) when (error is IOException or UnauthorizedAccessException or ObjectDisposedException) { Close(); }
        }
    }

    private void Roll(DateTime now)
    {
        // After a failure, leave the log withdrawn rather than re-open the same
        // file on each line; WriteLine counts those as dropped.
        if (_writer is null && now < _retryAfter) return;

        // The old file is closed before a new name is chosen, so a size or day roll never leaves
        // two writers open.
        Close();
        try
        {
            Directory.CreateDirectory(_directory);
            // Seconds make two starts in one second distinct, and a collision gets
            // a new name rather than overwriting, so a restart never erases the
            // record of why the last one ended.
            var stamp = now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            var path = Path.Combine(_directory, _prefix + "-" + stamp + ".log");
            var collision = 2;
            // Example: if server-20260709-210000.log exists, the next tries are "-2", then "-3".
            // CreateNew still refuses a name created in between, and that lands in the catch.
            while (File.Exists(path))
            {
                path = Path.Combine(_directory, $"{_prefix}-{stamp}-{collision}.log");
                ++collision;
            }

            // FileShare.Read lets a reader follow the file while it is written.
            var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            _writer = new StreamWriter(stream);
            _path = path;
            _bytes = 0;
            _day = now.Date;
            // The roll is what makes growth bounded; pruning on the same trigger
            // is all the disk ever needs.
            Prune(_directory, _prefix, _maxTotalBytes, keep: path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A failure anywhere above, including in Prune after the file opened, closes the new
            // writer too and starts the wait.
            Close();
            _retryAfter = now.AddSeconds(ReopenRetrySeconds);
        }
    }

    private void Close()
    {
        try { _writer?.Dispose(); } catch (Exception error) when (error is IOException or UnauthorizedAccessException or ObjectDisposedException) { }
        _writer = null;
        // A null path is what CurrentPath reports as withdrawn.
        _path = null;
    }

    /// <summary>
    /// Keep the set under <paramref name="maxTotalBytes"/> by deleting the oldest
    /// files first. Only files of <paramref name="prefix"/> are considered; one
    /// host never deletes another's evidence.
    /// </summary>
    /// <returns>How many files were deleted.</returns>
    public static int Prune(string directory, string prefix, long maxTotalBytes, string? keep = null)
    {
        var files = new System.Collections.Generic.List<FileInfo>();
        // The wildcard is loose; IsOfPrefix narrows it to names the roll produces.
        foreach (var path in Directory.EnumerateFiles(directory, prefix + "-*"))
        {
            var file = new FileInfo(path);
            if (IsOfPrefix(file.Name, prefix)) files.Add(file);
        }

        // Name order is roll order, so the timestamp cannot be disturbed by a
        // backup tool that rewrote a file and advanced its last-write time.
        files.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));

        long total = 0;
        // The total includes the kept file, whose bytes stay counted even though it is never
        // deleted.
        foreach (var file in files) total += file.Length;
        var deleted = 0;
        foreach (var file in files)
        {
            if (total <= maxTotalBytes) break;
            // The file being written is skipped even when the total is still over the bound.
            if (keep is not null && StoragePaths.SameFile(file.FullName, keep)) continue;
            try
            {
                total -= file.Length;
                file.Delete();
                deleted++;
            }
            // Something is holding it. Leave it and move on to the next.
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }

        return deleted;
    }

    /// <summary>
    /// A name belongs to this log's set only if the prefix and its separator are
    /// followed by a digit, as the roll's timestamp is. The separator alone is
    /// not enough: it would also take "<c>server-backups</c>".
    /// </summary>
    internal static bool IsOfPrefix(string name, string prefix) =>
        name.Length > prefix.Length + 1 &&
        name.StartsWith(prefix, StringComparison.Ordinal) &&
        name[prefix.Length] == '-' &&
        char.IsAsciiDigit(name[prefix.Length + 1]);

    public void Dispose()
    {
        lock (_gate)
        {
            // After disposal WriteLine returns at once, and those lines are not counted as
            // dropped.
            _disposed = true;
            Close();
        }
    }
}
