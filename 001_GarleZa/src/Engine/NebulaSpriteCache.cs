using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Godot;
using GarleZa.Core.Galaxy;

// Pure sprite bake-scheduling logic (GarleZa.Core.Galaxy.MapSpriteBakeState) deliberately stays in Core for testability.
// This client/GPU side consumes it. (See map_additions.md §32.3, native nebula maps.)
namespace GarleZa.Engine;

/// <summary>
/// The map's nebula sprites (map_additions.md §32): rendered ON the GPU at a size from its
/// band, on another thread so the system map never carries the cost.
///
/// The rule that keeps the map smooth is twofold. Each nebula draws exactly ONE sprite, at a
/// size from <see cref="NebulaMapBand"/> clamped to the inverse zoom, because a shared side as
/// texels is a contract the consumer enforces not the baker. And a wheel turn BRIDGES rather
/// than blocks: while a hotter size bakes, everything already on screen keeps drawing its
/// current sprite one step larger than it needs, and rescales when the bigger one arrives — so
/// scrubbing the wheel falls through the whole range without freezing at any stop. Releasing
/// costs nothing: entries at their hottest band are the working set the palettes draw from,
/// settled last frame, so a bake thrown away by early release is wasted even though it yields.
/// </summary>
/// <remarks>
/// Desktop map-renderer pipeline (cohesion.md §6.47): render owns retained GPU state and GPU/GUI
/// upload, while PlanetArt owns deterministic map sprite generation and Core owns scheduling.
/// </remarks>
internal static class NebulaSpriteCache
{
    /// <summary>
    /// The release sweep runs every 60 frames and frees textures unused for 900. At 60 fps that
    /// means a check each second and release after about 15 s.
    /// </summary>
    private const ulong ReleaseAfterFrames = 900;
    private const ulong ReleaseCheckFrames = 60;

    /// A sprite only ever grows, and a job outruns its screen by at most one doubling
    /// (<see cref="MapSpriteBakeState"/>) — so one abandoned while its entry has gone
    /// unwanted for this long is hopelessly behind and costs no texture on the way out.
    private const long AbandonAfterFrames = 90;

    /// How long a failed size waits before it is asked for again — long enough that a nebula
    /// whose bake fails is a message rather than a sixty-a-second retry.
    private const ulong RetryAfterFrames = 600;

    /// A finished sprite uploads here rather than on the thread that drew; drained from
    /// <see cref="Pump"/>, which every use runs first — so the pump also serves when the
    /// reader draws at a fixed rate and stops asking each frame (the constellation wheel).
    private const int MaximumUploadsPerFrame = 2;

    /// At least this many wide a sprite is an upload of its own — two of these in one frame
    /// were measured (the wheel flicked one millimetre and hitched a third of a second).
    private const int LargeUploadSize = 512;

    private const int Workers = 2;
    /// <summary>
    /// Only changed under Gate, together with Pending, so a queued job is never left without a
    /// worker.
    /// </summary>
    private static int _running;

    private static readonly Dictionary<string, Entry> Entries = new(StringComparer.Ordinal);

    // A generation isn't part of the per-entry scheduling state — it belongs to the cache
    // as a whole — so it is counted separately: Clear advances this and every job the
    // worker is holding reports a different one when its colours come back.
    private static readonly object Gate = new();
    private static int _generation;

    private static readonly List<Job> Pending = new();
    private static readonly ConcurrentQueue<Job> Finished = new();
    /// <summary>
    /// Starts at MaxValue so the first frame's Pump never matches and always runs.
    /// </summary>
    private static ulong _pumpedFrame = ulong.MaxValue;

    // The frame the map last asked for a sprite on — what a job judges "unwanted" by while it
    // bakes. One cache serves every map, and every one of them runs the same two lines at
    // their top, so whichever is showing keeps it fresh and an abandoned picture ages out.
    private static long _clock;

    // When the sweep below last ran.
    private static ulong _releasedFrame;

    private sealed class Entry
    {
        public required NebulaDef Nebula { get; init; }

        public readonly MapSpriteBakeState State = new();

        public ImageTexture? Texture;

        /// <summary>Its background wash (§32.6): or null while the baker had nothing to give.
        /// It lives and dies with the sprite, so a sprite re-baked is a wash re-baked.</summary>
        public ImageTexture? Wash;

        public float HalfHeight;

        public int Width;

        public long LastUsedFrame;

        public float ScreenRadius;
    }

    public static Texture2D SoftGlow
    {
        get
        {
            // Built lazily, and built again after Clear disposes it.
            if (_softGlow is not null)
                return _softGlow;

            const int size = 64;
            var image = Image.CreateEmpty(size, size, false, Image.Format.Rgba8);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Maps pixel centres to -1..1: x = 0 gives -1 and x = 63 gives 1. Alpha is (1
                    // - r²)³, clamped to 0 outside the circle. For example, r = 0.5 gives d = 0.75
                    // and alpha ≈ 0.42.
                    float dx = (x - (size - 1) / 2f) / ((size - 1) / 2f);
                    float dy = (y - (size - 1) / 2f) / ((size - 1) / 2f);
                    float d = Math.Max(0f, 1f - (dx * dx + dy * dy));
                    image.SetPixel(x, y, new Color(1f, 1f, 1f, d * d * d));
                }
            }

            // Mipmaps let the glow draw small without aliasing.
            image.GenerateMipmaps();
            _softGlow = ImageTexture.CreateFromImage(image);
            return _softGlow;
        }
    }

    private static ImageTexture? _softGlow;

    private const int SoftGlowSize = 64;

    /// <summary>
    /// The deep-sky catalog the cached sprites were baked for.
    /// </summary>
    private static DeepSkyCatalog? _deepSky;

    /// <param name="spriteRadiusPixels">Half the side the caller wants to draw at, in pixels. It
    /// becomes the band's request, so a sprite is sized from what is on screen (§32.3).</param>
    /// <param name="sprite">The finest sprite already settled for this nebula, or looser than
    /// asked while a finer one bakes — never none, once one exists.</param>
    public static bool TryGet(NebulaDef nebula, float spriteRadiusPixels, out Sprite sprite)
    {
        // When the map last asked — it is what lets a job the cache no longer wants give up baking.
        ulong frame = (ulong)Godot.Engine.GetFramesDrawn();
        // Runs before Pump and the entry lookup, so a new catalog clears the cache before any old
        // entry is reused or any old result is uploaded.
        DropSpritesOfAnotherDeepSky();
        // Published atomically because worker threads read it to judge abandonment.
        Interlocked.Exchange(ref _clock, (long)frame);

        Pump(frame);

        // A new id gets an entry with no texture, so this returns false until Pump has uploaded
        // its first bake.
        if (!Entries.TryGetValue(nebula.Id, out var entry))
        {
            entry = new Entry { Nebula = nebula };
            Entries[nebula.Id] = entry;
        }

        // Worker threads read these two while choosing and abandoning jobs, so they are written
        // atomically.
        Interlocked.Exchange(ref entry.LastUsedFrame, (long)frame);
        Volatile.Write(ref entry.ScreenRadius, spriteRadiusPixels);

        int desired = NebulaMapBand.SpriteSize(nebula, spriteRadiusPixels);
        const int floor = 32;

        // A non-positive result means nothing is queued this call.
        int size = entry.State.Request(desired, floor, frame, RetryAfterFrames);
        if (size > 0)
            Enqueue(entry, size);

        if (entry.Texture is null)
        {
            sprite = default;
            return false;
        }

        // These textures stay owned by the cache, and a later Pump may dispose them when a new
        // size uploads or the sprite is released. A borrower shouldn't keep them across frames.
        sprite = new Sprite(entry.Texture, entry.HalfHeight, entry.Width, entry.Wash);
        return true;
    }

    // A sprite belongs to one nebula in one picture: its texels attribute energy to a set, and
    // the set is what the picture controls. A palette is not swapped in place — the world is
    // gone before the new one has been parsed, so colours computed then would mix the two.
    private static void DropSpritesOfAnotherDeepSky()
    {
        var current = DeepSkyCatalog.Current;
        // Compared by reference, so any new catalog instance clears the cache, even one with the
        // same content.
        if (ReferenceEquals(current, _deepSky))
            return;

        // The first catalog seen has nothing to clear. It is only adopted.
        if (_deepSky is not null)
            Clear();
        _deepSky = current;
    }

    public static Color DotColour(NebulaDef nebula)
    {
        var (r, g, b) = NebulaSpriteBaker.DotColour(nebula);
        return new Color((float)r, (float)g, (float)b);
    }

    /// <summary>Every sprite the cache holds, and every pending result's — the hook a picture
    /// change calls, after the type's rest palettes and before the world loses the nebulas.</summary>
    public static void Clear()
    {
        lock (Gate)
        {
            // Bumped under the same lock that workers read it under, so a job already taken
            // carries the old generation and is dropped or discarded later.
            Pending.Clear(); _generation++;
        }

        foreach (var entry in Entries.Values)
        {
            entry.Texture?.Dispose();
            entry.Wash?.Dispose();
        }

        // Jobs still baking keep references to the removed entries. Their stale generation stops
        // them from reaching the new ones.
        Entries.Clear();

        // The soft glow is picture-keyed too: a new type replaces its rest palettes, and the
        // glow halo draws on top of them, so a retained glow would go on tinting text and fills.
        _softGlow?.Dispose();
        _softGlow = null;

        // Results arriving after this drain are caught by the generation check in Pump.
        while (Finished.TryDequeue(out var job))
        {
            job.Image?.Dispose();
            job.Wash?.Dispose();
        }
    }

    private static void Enqueue(Entry entry, int size)
    {
        lock (Gate)
        {
            // Shown is a snapshot of the entry's size at enqueue time, and workers rank by it.
            Pending.Add(new Job
            {
                Entry = entry,
                Size = size,
                Generation = _generation,
                Shown = entry.State.ShownSize,
            });
            // At most Workers threads run. Otherwise the job waits for a running worker's next
            // pick.
            if (_running >= Workers)
                return;
            _running++;
        }

        var thread = new Thread(Work)
        {
            IsBackground = true,
            Priority = ThreadPriority.BelowNormal,
            Name = "Nebula sprite bake",
        };
        thread.Start();
    }

    /// <summary>
    /// Workers drain the queue by priority rather than arrival order, and a job the cache no
    /// longer wants is not baked at all — one over an abandoned picture used to take the same
    /// time as one on screen, so a border pan or a wheel turn sat behind another picture's work.
    /// </summary>
    private static void Work()
    {
        while (true)
        {
            Job job;
            int generation;
            lock (Gate)
            {
                // The length is read under the lock: an unsynchronised count race left a worker
                // looping on an empty queue, so the set enqueued behind that state still baked
                // one at a time.
                if (Pending.Count == 0)
                {
                    // Decrementing under the same lock Enqueue checks in means a job added after
                    // this sees a free slot and starts a thread.
                    _running--;
                    return;
                }

                var selected = 0;
                // Starting at MinValue means some job is always picked. Because the comparison is
                // strict, the earliest of equal priorities wins.
                double best = double.MinValue;
                // Reread every pick: how far is an entry from what it shows is recomputed as it
                // bakes, so the next worker goes to whatever has fallen behind now.
                for (int i = 0; i < Pending.Count; i++)
                {
                    double priority = MapSpriteBakeState.Priority(
                        Volatile.Read(ref Pending[i].Entry.ScreenRadius),
                        Pending[i].Shown, 1024);
                    if (priority <= best)
                        continue;

                    best = priority;
                    selected = i;
                }

                job = Pending[selected];
                Pending.RemoveAt(selected);
                generation = _generation;
            }

            // Stale jobs are dropped without a result: their entries were cleared.
            if (job.Generation != generation)
                continue;

            // Judged at the moment it would start: a map that stopped asking while this waited
            // behind another worker's sprite is a frame later by now, and counts as gone.
            if (Interlocked.Read(ref _clock) - Interlocked.Read(ref job.Entry.LastUsedFrame)
                > AbandonAfterFrames)
            {
                Finished.Enqueue(job);
                continue;
            }

            try
            {
                var baked = NebulaSpriteBaker.Bake(job.Entry.Nebula, job.Size);
                var image = Image.CreateFromData(
                    baked.Width, baked.Height, false, Image.Format.Rgba8, baked.Rgba);
                image.GenerateMipmaps();

                // The wash rides with its sprite: it is traced out of it below the nebulosity
                // threshold (§32.6), so on this thread, and banded with it.
                var washGrid = NebulaWash.FromSprite(baked.Rgba, baked.Width, baked.Height);
                job.Wash = Image.CreateFromData(washGrid.Width, washGrid.Height, false,
                    Image.Format.Rgba8, washGrid.Rgba);
                job.Image = image;
                job.Width = baked.Width;
                job.HalfHeight = (float)baked.HalfHeight;
            }
            catch (Exception e)
            {
                GD.PushWarning("Nebula sprite bake failed for '" + job.Entry.Nebula.Id + "': " + e.Message);
                job.Failed = true;
            }

            // Failed jobs are queued too, so Pump can pass the failure to the entry's scheduling
            // state.
            Finished.Enqueue(job);
        }
    }

    private static void Pump(ulong frame)
    {
        // Runs once per frame however many TryGet calls arrive.
        if (_pumpedFrame == frame)
            return;
        _pumpedFrame = frame;

        int uploaded = 0;
        while (uploaded < MaximumUploadsPerFrame && Finished.TryDequeue(out var job))
        {
            if (job.Generation != _generation)
            {
                job.Image?.Dispose();
                // The wash must not outlive its sprite: it would be uploaded as one belonging
                // to the picture its entry no longer shows.
                job.Wash?.Dispose();
                continue;
            }

            var entry = job.Entry;
            // Called for every current result, including abandoned and failed ones. A positive
            // return is a further size to bake.
            int accepted = entry.State.Finished(job.Image is null ? 0 : job.Width, job.Failed, frame);

            if (job.Image is not null)
            {
                uploaded++;
                var old = entry.Texture;
                var oldWash = entry.Wash;
                // The new textures are made before the old ones are disposed, so the entry never
                // points at a freed texture.
                entry.Texture = ImageTexture.CreateFromImage(job.Image);
                // A sprite that arrived without a wash clears the old one too: a size the
                // baker had nothing to give must not reuse the one drawn at another size.
                entry.Wash = job.Wash is null
                    ? null
                    : ImageTexture.CreateFromImage(job.Wash);
                entry.HalfHeight = job.HalfHeight;
                entry.Width = job.Width;
                job.Image.Dispose();
                job.Image = null;
                job.Wash?.Dispose();
                job.Wash = null;

                old?.Dispose();
                oldWash?.Dispose();

                // A sprite at least 512 wide uses up the frame's budget. Two 256s upload together,
                // but a 512 first ends the frame after it.
                if (job.Width >= LargeUploadSize)
                    uploaded = MaximumUploadsPerFrame;
            }

            if (accepted > 0)
                Enqueue(entry, accepted);
        }

        if (frame - _releasedFrame < ReleaseCheckFrames)
            return;
        _releasedFrame = frame;

        foreach (var (_, entry) in Entries)
        {
            // Entries with a bake in flight are skipped, so the arriving result doesn't land on a
            // released entry.
            if (entry.State.InFlight)
                continue;

            var lastUsed = Interlocked.Read(ref entry.LastUsedFrame);
            // For example, frame 2000 with last use at 1100 is 900 frames unused, so it is
            // released. Entries themselves stay in the dictionary until Clear.
            if (entry.Texture is not null && unchecked((ulong)((long)frame - lastUsed)) >= ReleaseAfterFrames)
            {
                entry.Texture.Dispose();
                entry.Texture = null;
                // ...with its sprite, so it bakes again WITH the picture a zoom back finds it.
                entry.Wash?.Dispose();
                entry.Wash = null;
                // Scheduling state is reset together with the texture, so both agree that nothing
                // is shown.
                entry.State.Released();
            }
        }
    }

    /// <summary>What a draw borrows: the texture, its half-height in pixels, its width for the
    /// screen-footprint test, and its background wash (null when the baker had none to give).
    /// The two references are not disposed by the borrower — <see cref="NebulaSpriteCache"/>
    /// owns them and reuses them for later draws.</summary>
    public readonly record struct Sprite(
        Texture2D Texture, float HalfHeight, int Width, Texture2D? Wash);

    /// <summary>One enqueued bake. The entry and the size are fixed at enqueue; the image is
    /// the worker's to fill, and is read only after the finished queue hands the job over.</summary>
    private sealed class Job
    {
        public required Entry Entry { get; init; }
        public required int Size { get; init; }
        public required int Generation { get; init; }
        public required int Shown { get; init; }
        /// <summary>
        /// Written only by the worker. They are read after the job passes through the concurrent
        /// queue, which hands the writes to the main thread.
        /// </summary>
        public Image? Image;
        public Image? Wash;
        public int Width;
        public float HalfHeight;
        public bool Failed;
    }
}
