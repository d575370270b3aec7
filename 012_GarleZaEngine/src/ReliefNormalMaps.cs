using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Godot;
using GarleZa.Core.Bodies;

namespace GarleZa.Engine;

/// <summary>Relief normal maps derived from body height maps. They are built on a background thread
/// and cached as textures. An entry that has not been used for a while is released, and so is the
/// least recently used entry when the cache is over its budget. A released entry is rebuilt on the
/// next request.</summary>
public static class ReliefNormalMaps
{
    // Longest side of a built normal map, per platform.
    public const int MobileMaxSide = 1024;
    public const int DesktopMaxSide = 2048;

    /// <summary>
    /// Keys for normals-mode entries carry a "normals:" prefix, so one path can hold both a relief
    /// map and a normals map.
    /// </summary>
    private static readonly Dictionary<string, Entry> ByPath = new(StringComparer.Ordinal);
    /// <summary>
    /// The table does not keep a height texture alive. Once the texture is collected, its entry can
    /// no longer be found through it.
    /// </summary>
    private static readonly ConditionalWeakTable<Texture2D, Entry> ByTexture = [];
    /// <summary>
    /// Every entry from both maps. Trim walks this list, and Pump treats an entry missing from it
    /// as dropped by ReleaseAll.
    /// </summary>
    private static readonly List<Entry> All = [];
    private static readonly object Gate = new();
    private static readonly Queue<Job> Pending = new();
    /// <summary>
    /// The worker writes this queue and the main thread reads it, so it is concurrent. Pending is
    /// guarded by Gate instead.
    /// </summary>
    private static readonly ConcurrentQueue<Job> Finished = new();
    private static readonly Lazy<bool> Mobile = new(() => OS.HasFeature("mobile"));

    // One worker at a time.
    private static bool _running;
    /// <summary>
    /// ReleaseAll bumps this. Jobs stamped with an older value are not baked, and their results are
    /// discarded.
    /// </summary>
    private static int _generation;
    /// <summary>
    /// Starts at -1 so the first call pumps even on frame 0.
    /// </summary>
    private static long _pumpedFrame = -1;
    /// <summary>Bumped whenever a cached normal map is made or released, so callers that hold
    /// bindings know to look again.</summary>
    public static long Version { get; private set; }

    /// <summary>
    /// 16 MiB on mobile and 64 MiB on desktop (16 &lt;&lt; 20 = 16,777,216 bytes).
    /// </summary>
    private const long MobileBudgetBytes = 16L << 20;
    private const long DesktopBudgetBytes = 64L << 20;

    private sealed class Entry
    {
        public required string Label { get; init; }
        public string Path { get; init; }
        public int MaxSide;
        public bool Normals { get; init; }
        public ImageTexture Texture;
        public bool Queued;
        public bool Failed;
        public long Bytes;
        public long LastUsedFrame;
    }
    private sealed class Job
    {
        public required Entry Entry { get; init; }
        public required int Generation { get; init; }
        public string FilePath { get; init; }
        public Image Source;
        public Image Result;
        public string Error;
    }
    // An entry drawn within InUseFrames is in use; an unused one is released after ReleaseAfterFrames.
    private const long ReleaseAfterFrames = 1800, InUseFrames = 2;
    private static long _totalBytes;
    /// <summary>Estimated bytes of the normal maps cached now.</summary>
    public static long HeldBytes => _totalBytes;
    /// <summary>Texture bytes above which the least recently used normal maps are released.</summary>
    public static long BudgetBytes => Mobile.Value ? MobileBudgetBytes : DesktopBudgetBytes;
    public static int DefaultMaxSide => Mobile.Value ? MobileMaxSide : DesktopMaxSide;

    /// <summary>The relief normal map for a height map at a resource or file path, or null while it
    /// is being built or if it cannot be built.</summary>
    public static Texture2D For(string godotPath, int maxSide = 0, bool normals = false)
    {
        if (string.IsNullOrEmpty(godotPath))
            return null;
        long frame = Godot.Engine.GetFramesDrawn();
        Pump(frame);
        string key = normals ? "normals:" + godotPath : godotPath;
        if (!ByPath.TryGetValue(key, out Entry entry))
        {
            // MaxSide and Normals are fixed when the entry is made. Later calls with another
            // maxSide get the first one.
            ByPath[key] = entry = new Entry { Label = godotPath, Path = godotPath, MaxSide = Side(maxSide), Normals = normals };
            All.Add(entry);
        }
        return Use(entry, frame, null);
    }

    /// <summary>The same, for a height texture whose own image is the source.</summary>
    public static Texture2D For(Texture2D height, int maxSide = 0, bool normals = false)
    {
        ArgumentNullException.ThrowIfNull(height);
        long frame = Godot.Engine.GetFramesDrawn();
        Pump(frame);
        if (!ByTexture.TryGetValue(height, out Entry entry))
        {
            string label = string.IsNullOrEmpty(height.ResourcePath)
                ? $"texture {height.GetInstanceId()}"
                : height.ResourcePath;
            // Keyed by the texture alone, so the first call's maxSide and normals stay with that
            // texture.
            ByTexture.Add(height, entry = new Entry { Label = label, MaxSide = Side(maxSide), Normals = normals });
            All.Add(entry);
        }
        return Use(entry, frame, height);
    }

    /// <summary>Whether the normal map for a path has been built or has failed. False while it is
    /// unknown or still being built.</summary>
    public static bool Settled(string godotPath)
    {
        Entry entry = ByPath.TryGetValue(godotPath, out Entry found) ? found : null;
        return entry is not null && (entry.Texture is not null || entry.Failed);
    }

    /// <summary>
    /// Zero or less means the platform default. Otherwise the request is capped at 2048, even on
    /// mobile: 4096 gives 2048, 1500 stays 1500.
    /// </summary>
    private static int Side(int requested)
    {
        if (requested <= 0)
            return DefaultMaxSide;
        return Math.Min(requested, DesktopMaxSide);
    }

    /// <summary>
    /// The frame is recorded before any early return, so Trim sees the entry as in use. A failed
    /// entry returns null and is not retried until ReleaseAll.
    /// </summary>
    private static Texture2D Use(Entry entry, long frame, Texture2D source)
    {
        entry.LastUsedFrame = frame;
        if (entry.Texture is not null || entry.Failed || entry.Queued)
            return entry.Texture;
        Enqueue(entry, source);
        return null;
    }

    private static void Enqueue(Entry entry, Texture2D source)
    {
        string file = null;
        Image sample = null;
        if (entry.Path is { } path && FileReadable(path))
        {
            // A readable file is decoded on the worker.
            file = path;
        }
        else
        {
            source ??= entry.Path is not { } exists || !ResourceLoader.Exists(exists)
                ? null : ResourceLoader.Load<Texture2D>(exists, cacheMode: ResourceLoader.CacheMode.Reuse);
            sample = source is null ? null : BodyArtSamplingImage.Read(source, entry.MaxSide);
            if (sample is null)
            {
                GD.PushWarning("ReliefNormalMaps: height map '" + entry.Label + "' could not be read");
                // Failed holds until ReleaseAll, so the warning is given once.
                entry.Failed = true;
                return;
            }
        }

        // Set before the job is handed over, so further requests for this entry do not queue it
        // again.
        entry.Queued = true;
        lock (Gate)
        {
            Pending.Enqueue(new Job { Entry = entry, Generation = _generation, FilePath = file, Source = sample });
            // A running worker drains the queue. A thread is started only when none is running.
            if (_running)
                return;
            _running = true;
        }
        new System.Threading.Thread(Work) { IsBackground = true, Priority = System.Threading.ThreadPriority.BelowNormal, Name = "Relief normals" }.Start();
    }

    private static bool FileReadable(string path) =>
        path.Contains("://", StringComparison.Ordinal) ? Godot.FileAccess.FileExists(path) : System.IO.File.Exists(path);

    private static void Work()
    {
        for (;;)
        {
            Job job;
            int generation;
            lock (Gate)
            {
                // _running is cleared under the same lock as the emptiness check. An Enqueue that
                // follows then always sees false and starts a worker.
                if (Pending.Count == 0)
                {
                    _running = false;
                    return;
                }
                job = Pending.Dequeue();
                // Stale jobs still go to Finished, so Pump clears their Queued flag.
                generation = _generation;
            }
            if (job.Generation == generation)
            {
                try
                {
                    Bake(job);
                }
                catch (Exception exception)
                {
                    // A null Result with an Error is what Pump reports as a failure.
                    job.Result?.Dispose();
                    job.Result = null;
                    job.Error = exception.Message;
                }
            }
            job.Source?.Dispose();
            job.Source = null;
            Finished.Enqueue(job);
        }
    }

    private static void Bake(Job job)
    {
        Image image = job.Source;
        if (job.FilePath is { } path) {
            image = ImageUpload.Decode(ReadFile(path), true, MobileBudgetBytes);
            // Stored as Source so Work disposes the decoded image too.
            job.Source = image;
        }
        if (image is null || image.IsEmpty())
            throw new InvalidOperationException("empty height map");
        if (image.IsCompressed() && image.Decompress() != Error.Ok)
            throw new InvalidOperationException("compressed height map cannot be decoded");
        // Only the base level is used.
        image.ClearMipmaps();
        int width = image.GetWidth(), height = image.GetHeight();
        int longest = Math.Max(width, height);
        // Scales so the longest side equals MaxSide, keeping the aspect ratio: 4096×2048 at 1024
        // gives 1024×512. Max(1, …) keeps thin images alive: 4096×2 gives 1024×1, not 1024×0.
        if (longest > job.Entry.MaxSide)
        {
            width = Math.Max(1, (int)Math.Round(width * (double)job.Entry.MaxSide / longest));
            height = Math.Max(1, (int)Math.Round(height * (double)job.Entry.MaxSide / longest));
            image.Resize(width, height, Image.Interpolation.Cubic);
        }

        // ExtractChannel below reads with a stride of 4 and takes channels 0 and 3.
        if (image.GetFormat() != Image.Format.Rgba8)
            image.Convert(Image.Format.Rgba8);
        // MaxSide is at most 2048, so samples is at most 4,194,304 and samples * 2 fits in an int.
        int samples = width * height;
        if (job.Entry.Normals)
        {
            byte[] normalScratch = Buffer(ref _normals, samples * 2);
            ReliefNormals.ExtractNormals(image.GetData(), normalScratch, samples);
            Image normals = Image.CreateFromData(
                width, height, false, Image.Format.Rg8,
                normalScratch.AsSpan(0, samples * 2).ToArray());
            normals.GenerateMipmaps();
            job.Result = normals;
            return;
        }
        // These buffers are per thread and only grow. They can be longer than samples, which is
        // why lengths are passed explicitly.
        byte[] heights = Buffer(ref _heights, samples);
        byte[] alpha = Buffer(ref _alpha, samples);
        byte[] filtered = Buffer(ref _scratch, samples);
        byte[] normalsScratch = Buffer(ref _normals, samples * 2);
        byte[] bytes = image.GetData();
        // Height comes from red and coverage from alpha.
        ReliefNormals.ExtractChannel(bytes, 4, 0, heights, samples);
        ReliefNormals.ExtractChannel(bytes, 4, 3, alpha, samples);
        ReliefNormals.DilateHeights(heights, alpha, width, height, filtered, 8);
        ReliefNormals.Derive(heights, width, height, normalsScratch, 0.035f);
        Image normalMap = Image.CreateFromData(
            width, height, false, Image.Format.Rg8,
            normalsScratch.AsSpan(0, samples * 2).ToArray());
        normalMap.GenerateMipmaps();
        job.Result = normalMap;
    }

    private static byte[] ReadFile(string path)
    {
        if (!path.Contains("://", StringComparison.Ordinal))
            return System.IO.File.ReadAllBytes(path);
        using Godot.FileAccess file = Godot.FileAccess.Open(path, Godot.FileAccess.ModeFlags.Read)
            ?? throw new System.IO.IOException("cannot open");
        return file.GetBuffer((long)file.GetLength());
    }
    /// <summary>
    /// Each thread starts with these null, which Buffer handles.
    /// </summary>
    [ThreadStatic] private static byte[] _heights, _alpha, _scratch, _normals;

    private static byte[] Buffer(ref byte[] buffer, int length)
    {
        if (buffer is null || buffer.Length < length)
            buffer = new byte[length];
        return buffer;
    }

    /// <summary>
    /// Runs at most once per frame and takes at most one finished job, so at most one texture is
    /// created per frame.
    /// </summary>
    private static void Pump(long frame)
    {
        if (_pumpedFrame == frame)
            return;
        _pumpedFrame = frame;

        int generation;
        lock (Gate)
            generation = _generation;

        if (Finished.TryDequeue(out Job job))
        {
            Entry entry = job.Entry;
            // Cleared for stale jobs too.
            entry.Queued = false;
            // Do not resurrect a texture the caller has since released.
            if (job.Generation != generation || !All.Contains(entry))
            {
                job.Result?.Dispose();
            }
            else if (job.Result is null)
            {
                GD.PushWarning("ReliefNormalMaps: height map '" + entry.Label + "' could not be made into normals: " + job.Error);
                entry.Failed = true;
            }
            else
            {
                // The texture keeps its own copy, so the image is disposed. Two bytes a pixel, plus a
                // third for the mipmaps.
                entry.Texture = ImageTexture.CreateFromImage(job.Result);
                // Example: 1024×512 × 2 × 4 / 3 = 1,398,101 bytes.
                entry.Bytes = (long)job.Result.GetWidth() * job.Result.GetHeight() * 2L * 4L / 3L;
                _totalBytes += entry.Bytes;
                job.Result.Dispose();
                ++Version;
            }
        }

        // Trim every 60th frame, or whenever over budget.
        if (frame % 60 == 0 || _totalBytes > BudgetBytes)
            Trim(frame);
    }

    /// <summary>
    /// Two passes. First, anything unused for more than 1800 frames is released. Then, while over
    /// budget, the least recently used entry not drawn in the last 2 frames goes.
    /// </summary>
    private static void Trim(long frame)
    {
        for (int i = All.Count - 1; i >= 0; i--)
        {
            Entry entry = All[i];
            if (entry.Texture is not null && frame - entry.LastUsedFrame > ReleaseAfterFrames)
                Release(entry);
        }
        while (_totalBytes > BudgetBytes)
        {
            Entry victim = null;
            foreach (Entry entry in All)
                if (entry.Texture is not null && frame - entry.LastUsedFrame > InUseFrames
                    && (victim is null || entry.LastUsedFrame < victim.LastUsedFrame))
                    victim = entry;
            // Every remaining texture is in use, so the total can stay over budget.
            if (victim is null)
                break;
            Release(victim);
        }
    }
    /// <summary>Disposes an entry's texture and takes its bytes off the total. The entry stays, so
    /// the next request rebuilds it.</summary>
    private static void Release(Entry entry)
    {
        // Keeps a second release from subtracting the bytes twice.
        if (entry.Texture is null)
            return;
        _totalBytes -= entry.Bytes;
        entry.Bytes = 0;
        entry.Texture.Dispose();
        entry.Texture = null;
        ++Version;
    }

    /// <summary>
    /// The generation is bumped under the lock, so the worker skips queued jobs. A job already
    /// being baked is discarded in Pump by the generation check.
    /// </summary>
    public static void ReleaseAll()
    {
        lock (Gate)
        {
            ++_generation;
            Pending.Clear();
        }
        foreach (Entry entry in All)
            Release(entry);
        All.Clear();
        ByPath.Clear();
        ByTexture.Clear();
        ++Version;
    }

}
