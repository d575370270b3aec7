using GarleZa.Core.Assets;
using GarleZa.Core.Rocket.Decal;
using GarleZa.Core.Rocket.Decal.Paint;

namespace GarleZa.Persistence;

// The disk tier of design preparation: decoded, oriented artwork rasters
// under Data/paint-cache/named by the SHA-256 of the exact bytes they
// encode. A second launch therefore reads ready paint from here and only
// submits the misses. Losing or corrupting the directory costs nothing but
// that warm-up: every miss is rebuilt deterministically.
//
// Two processes editing at once can read each other's writes -- and can run
// each other's maintenance too, so every operation except a write is one a
// concurrent copy deleting a file mid-call must be able to survive. Reads
// therefore treat "gone" as what it is, a plain miss. Writes go through a
// per-process, per-thread temp name: two writers racing to fill the same
// digest must not truncate each other's half-written file, or the other
// rename would install a file with the first writer's bytes and the second's
// length, which the header check cannot tell from a real entry. _trimmed is
// per process too, so two processes trimming at once is possible: the second
// may delete a file the first has just chosen to keep, which only costs a
// re-import on some later launch, same as any eviction.
public sealed class PaintedArtDiskCache : IPaintedArtDiskCache
{
    // Bounds the directory so a long-lived install cannot grow without end.
    public const long DefaultBudgetBytes = 256L * 1024 * 1024;

    private readonly string _directory;
    private readonly long _budgetBytes;
    /// <summary>
    /// Set once and never cleared, so each instance trims at most once.
    /// </summary>
    private bool _trimmed;                // guarded by _gate
    private readonly object _gate = new();

    public PaintedArtDiskCache(string directory, long budgetBytes = DefaultBudgetBytes)
    {
        _directory = StoragePaths.Normalize(directory);
        _budgetBytes = budgetBytes;
    }

    public FlatImage? TryLoad(string key)
    {
        // Only 64 hex digits pass, so a key can never name a path outside the cache directory.
        if (!ValidKey(key)) return null;
        string path = PathOf(key);
        try
        {
            if (!File.Exists(path)) return null;
            byte[]? bytes = PngRgba.TryDecode(File.ReadAllBytes(path), out int w, out int h);
            if (bytes == null)
            {
                File.Delete(path);          // an invalid artwork raster can only be regenerated
                return null;
            }
            // Reads refresh recency, so eviction drops the stalest designs
            // even on a filesystem mounted noatime.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            return new FlatImage(bytes, w, h, 1.0);
        }
        // A file deleted or locked by another process mid-read is a plain miss.
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public void Store(string key, FlatImage raster)
    {
        // Rasters over 4096 on a side are never cached; they are simply rebuilt every launch.
        if (!ValidKey(key) || raster.Width > 4096 ||
            raster.Height > 4096)
            return;
        try
        {
            Directory.CreateDirectory(_directory);
            string path = PathOf(key);
            // An existing entry is left as it is, and its recency is not refreshed here.
            if (File.Exists(path)) return;             // content-keyed: the bytes agree
            string temp = path + ".tmp" + Environment.ProcessId + "." + Environment.CurrentManagedThreadId;
            File.WriteAllBytes(temp, PngRgba.Encode(raster.Rgba, raster.Width, raster.Height));
            // overwrite is needed because another writer may have installed the same digest since
            // the Exists check.
            File.Move(temp, path, overwrite: true);
            // Any IOException thrown while trimming lands in the catch below. The flag is already
            // set, so the trim is not retried.
            TrimOnce();
        }
        // Another process can hold the file: skipping the write only costs a
        // later rebuild.
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void TrimOnce()
    {
        // The lock guards only the flag; the scan and deletions run outside it.
        lock (_gate)
        {
            if (_trimmed) return;
            _trimmed = true;
        }
        // Newest first; keep until the budget is spent.
        var files = new DirectoryInfo(_directory).GetFiles("*.png")
            .OrderByDescending(f => f.LastWriteTimeUtc).ToList();
        // used keeps counting deleted files, so once the budget is crossed every older file goes.
        // With a 256 MiB budget and 100 MiB files, the third newest and all after it are deleted.
        long used = 0;
        foreach (FileInfo f in files)
        {
            used += f.Length;
            if (used > _budgetBytes) f.Delete();
        }
    }

    private string PathOf(string key) => Path.Combine(_directory, key + ".png");

    private static bool ValidKey(string key) =>
        key.Length == 64 && key.All(Uri.IsHexDigit);
}
