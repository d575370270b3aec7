using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Rocket.Decal.Paint;

namespace GarleZa.Core.Rocket.Decal;

/// <summary>
/// Turns ART-string recipes into painted rasters on a background thread, so a
/// painted sticker can be selected, copied and saved without stalling the UI.
/// While a raster is still rendering, <see cref="TryGet"/> returns nothing and
/// the sticker simply stays out of the opaque mask until it is ready.
/// </summary>
public static class PaintedDecalArt
{
    /// <summary>
    /// Gate guards Entries, _cachedBytes, _clock and every Entry field; none of them is read or
    /// written outside it.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Dictionary<string, Entry> Entries = new(StringComparer.Ordinal);

    /// <summary>
    /// Cache keys are content hashes of a recipe string that the decal itself keeps
    /// alive, so one hash per string is both safe and free after the first read —
    /// this runs on every art read, including every registry lookup in the editor.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<string, string> KeyByReference = new();

    /// <summary>
    /// Painted rasters are megabyte-scale, so the build keeps only this many bytes
    /// and frees the least-recently-used raster beyond it.
    /// </summary>
    public static long MaxCachedBytes { get; set; } = 128L * 1024 * 1024;

    /// <summary>
    /// Sum of Rgba lengths of every raster held in Entries; Store and EvictOldest are the only
    /// places that move it, so it stays in step with the dictionary.
    /// </summary>
    private static long _cachedBytes;

    private sealed class Entry
    {
        public FlatImage? Raster;

        /// <summary>
        /// Non-null from the moment a background build is queued until Build clears it under Gate;
        /// eviction skips entries in this state.
        /// </summary>
        public Task? Work;
        /// <summary>
        /// Once set, TryGet and GetNow answer null without retrying; only a later Store, such as
        /// one from Remember, clears it.
        /// </summary>
        public bool Failed;

        /// <summary>Build order is a logical clock, not <see cref="Environment.TickCount64"/>:
        /// the coarse tick can tie across two stickers painted back to back.</summary>
        public long LastUse;
    }

    private static long _clock;

    /// <summary>
    /// Rendering is CPU-heavy; a project that paints several stickers renders them
    /// one at a time rather than saturating every core with canvas work.
    /// </summary>
    private static readonly SemaphoreSlim Lane = new(1, 1);

    /// <summary>The optional spill-over layer: painted rasters that outlived the
    /// in-memory cap. Null keeps the cache exactly as it always was.</summary>
    public static IPaintedArtDiskCache? DiskCache { get; set; }

    public static bool IsRecipe(string? art) => PaintRecipeCodec.IsRecipe(art);

    /// <summary>
    /// Stickers whose ART changes have to rebuild their hit mask. This moves after
    /// every build finishes, whether it succeeded or failed.
    /// </summary>
    public static int Generation => Volatile.Read(ref _generation);
    private static int _generation;

    /// <summary>Never renders on the caller's thread. Kicks off a render if needed.</summary>
    public static FlatImage? TryGet(string? recipe, out PaintedArtState state)
    {
        var key = KeyOf(recipe!);
        lock (Gate)
        {
            var entry = EntryFor(key);
            if (entry.Raster is FlatImage raster)
            {
                state = PaintedArtState.Ready;
                return raster;
            }

            if (entry.Failed)
            {
                state = PaintedArtState.Failed;
                return null;
            }

            // Assigned under the lock, so callers asking for the same key at once share one build
            // instead of starting several.
            entry.Work ??= Task.Run(() => Build(key, recipe!, background: true));
            state = PaintedArtState.Pending;
            return null;
        }
    }

    /// <summary>
    /// Blocks until the raster is available. Used by save, copy and paste, where the
    /// caller is already off-thread and needs the finished image. Returns null when
    /// the art cannot be restored.
    /// </summary>
    public static FlatImage? GetNow(string? recipe)
    {
        var key = KeyOf(recipe!);
        Task? pending;
        lock (Gate)
        {
            var entry = EntryFor(key);
            if (entry.Raster is FlatImage raster)
                return raster;
            if (entry.Failed)
                return null;
            pending = entry.Work;
        }

        // Build catches its own failures, so this wait returns normally and the outcome is read
        // back under the lock below.
        if (pending is not null)
            pending.Wait();
        else
            Build(key, recipe!, background: false);

        // Can still be null if the build failed or another Store evicted this raster in between.
        lock (Gate)
            return EntryFor(key).Raster;
    }

    /// <summary>Lets an update path hand over a raster it has already rendered while
    /// persisting, so the canvas does not render the same strokes twice.</summary>
    public static void Remember(string? recipe, FlatImage raster)
    {
        var key = KeyOf(recipe!);
        lock (Gate)
            Store(EntryFor(key), raster);

        var cache = DiskCache;
        if (cache is not null)
            Task.Run(() => cache.Store(key, raster));
    }

    /// <summary>
    /// Content-hash key for a recipe string. A ConditionalWeakTable rather than a
    /// reference-keyed dictionary: decal records compare by value, so an equal
    /// recipe arrives as a different string instance that merely aliases the same
    /// interned key.
    /// </summary>
    private static string KeyOf(string recipe)
    {
        if (KeyByReference.TryGetValue(recipe, out var key))
            return key;

        // SHA-256 gives 32 bytes, so every key is 64 hex characters.
        key = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(recipe)));
        // AddOrUpdate, not Add: two threads can both miss on the same string and compute the same
        // key.
        KeyByReference.AddOrUpdate(recipe, key);
        return key;
    }

    private static Entry EntryFor(string key)
    {
        if (!Entries.TryGetValue(key, out var entry))
        {
            entry = new Entry();
            Entries[key] = entry;
        }
        // Every lookup bumps recency, including one that only creates an empty entry.
        entry.LastUse = ++_clock;
        return entry;
    }

    private static void Store(Entry entry, FlatImage raster)
    {
        // Subtract the replaced raster first so its bytes are never counted twice.
        if (entry.Raster is not null)
            _cachedBytes -= entry.Raster.Rgba.Length;

        entry.Raster = raster;
        entry.Failed = false;
        _cachedBytes += raster.Rgba.Length;

        // keep stops the new raster from evicting itself. The loop ends when nothing else is
        // evictable, so one oversized raster stays cached even above MaxCachedBytes.
        while (_cachedBytes > MaxCachedBytes && EvictOldest(keep: entry)) { }
    }

    /// <summary>Frees the least-recently-used raster that is idle and built. A build
    /// still in flight is skipped rather than raced against.</summary>
    private static bool EvictOldest(Entry keep)
    {
        string? victimKey = null;
        Entry? victim = null;
        foreach (var (key, entry) in Entries)
        {
            // Entries without a raster hold no bytes, and one with Work set may be rebuilding.
            if (entry == keep || entry.Raster is null || entry.Work is not null)
                continue;
            if (victim is null || entry.LastUse < victim.LastUse)
            {
                victim = entry;
                victimKey = key;
            }
        }
        if (victim is null)
            return false;

        _cachedBytes -= victim.Raster!.Rgba.Length;
        // Dropping the entry means the next TryGet starts a fresh build, which tries the disk
        // layer first.
        Entries.Remove(victimKey!);
        return true;
    }

    /// <summary>
    /// Loads from the disk layer first, renders the recipe when nothing is stored
    /// there, and then stores the raster for next time too.
    /// </summary>
    private static void Build(string key, string recipe, bool background)
    {
        FlatImage? flat = null;
        // Background builds take Lane one at a time. It is released in finally so a failed render
        // cannot block later ones.
        if (background)
            Lane.Wait();

        try
        {
            flat = DiskCache?.TryLoad(key);
            if (flat is null)
            {
                var decoded = PaintRecipeCodec.TryDecodeBase64(recipe);
                if (decoded is not null)
                {
                    flat = Render(decoded);
                    if (flat is not null)
                        DiskCache?.Store(key, flat);
                }
            }
        }
        catch (Exception)
        {
            // Any exception from the disk layer, decoding or rendering becomes a Failed entry, so
            // GetNow waiters never see it thrown.
            flat = null;
        }
        finally
        {
            if (background)
                Lane.Release();
        }

        lock (Gate)
        {
            var entry = EntryFor(key);
            entry.Work = null;
            if (flat is not null)
                Store(entry, flat);
            else
                entry.Failed = true;
        }
        // Bumped after the entry is updated, so a reader that sees the new value finds the
        // finished state.
        Interlocked.Increment(ref _generation);
    }

    /// <summary>Warms the cache for every recipe in an open project.</summary>
    public static void Prewarm(IEnumerable<string?> artworks)
    {
        foreach (var art in artworks)
        {
            if (!IsRecipe(art))
                continue;
            // Only schedules a build; never blocks.
            _ = TryGet(art, out _);
        }
    }

    public static bool HasRecipes(GridBlueprint blueprint)
    {
        foreach (var decal in blueprint.Decals)
        {
            if (IsRecipe(decal.CustomPngBase64))
                return true;
        }

        foreach (var part in blueprint.Parts)
        {
            foreach (var decal in part.Decals)
            {
                if (IsRecipe(decal.CustomPngBase64))
                    return true;
            }
        }

        return false;
    }

    public static void BuildAll(GridBlueprint blueprint)
    {
        // Panel decals first, then every part's.
        foreach (var decal in blueprint.Decals)
        {
            if (IsRecipe(decal.CustomPngBase64))
                GetNow(decal.CustomPngBase64);
        }

        foreach (var part in blueprint.Parts)
        {
            foreach (var decal in part.Decals)
            {
                if (IsRecipe(decal.CustomPngBase64))
                    GetNow(decal.CustomPngBase64);
            }
        }
    }

    /// <summary>Clears the cache between projects.</summary>
    public static void ResetForTests()
    {
        lock (Gate)
        {
            // Builds still in flight finish afterwards and recreate their entries through
            // EntryFor. _clock and Generation keep counting.
            Entries.Clear();
            _cachedBytes = 0;
        }
    }

    /// <summary>
    /// Cuts a raster down to the commit's coverage and cut-through crop, then bleeds
    /// colour outward a few pixels so bilinear filtering past the borders blends
    /// real paint instead of a blacked-out neighbour. This is emitted as a concrete
    /// PNG, so it is exactly what a saved or pasted sticker shows.
    /// </summary>
    public static FlatImage Finish(FlatImage flat, PaintCommit commit)
    {
        // Cloned so the incoming raster, which may be the one cached, is never modified.
        var rgba = (byte[])flat.Rgba.Clone();
        var width = flat.Width;
        var height = flat.Height;

        // Coverage is trimmed in full-raster coordinates, before the crop moves the origin.
        if (commit.Coverage is not null)
            DecalCoverage.Trim(rgba, width, height, commit.Coverage);

        if (commit.Crop is PixelRect crop)
        {
            // Copies whole rows. With crop X=10, Y=5, row 0 starts at byte (5 * width + 10) * 4 of
            // the source.
            var cropped = new byte[crop.Width * crop.Height * 4];
            for (var row = 0; row < crop.Height; row++)
                Buffer.BlockCopy(rgba, ((crop.Y + row) * width + crop.X) * 4,
                    cropped, row * crop.Width * 4, crop.Width * 4);
            rgba = cropped;
            width = crop.Width;
            height = crop.Height;
        }

        // The bleed runs after cropping so the padded colour lands inside the final bounds.
        DecalCoverage.BleedTransparent(rgba, width, height, 2);
        return new FlatImage(rgba, width, height, flat.Scale);
    }

    /// <summary>
    /// Re-renders every session in order, the way builders repaint as they add
    /// strokes: each one starts from the previous one's committed pixels and is
    /// clipped to its own coverage, so the last session paints on top of the first.
    /// </summary>
    public static FlatImage? Render(PaintRecipe recipe, CancellationToken cancel = default)
    {
        // A recipe with no sessions renders to null, which Build records as Failed.
        FlatImage? previous = null;
        foreach (var session in recipe.Sessions)
        {
            var canvas = PaintReplay.StartCanvas(session, previous);
            if (canvas is null)
                return null;

            canvas = PaintReplay.RunOps(canvas, session.Ops, cancel);
            if (canvas is null)
                return null;

            // Each session is finished before it is handed on, so the next one starts from
            // trimmed, cropped pixels.
            previous = Finish(PaintReplay.Flatten(canvas, session.Commit), session.Commit);
        }
        return previous;
    }
}
