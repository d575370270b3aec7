using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Godot;
using GarleZa.Core.Galaxy;
using GarleZa.UI;

namespace GarleZa.Engine;

/// <summary>
/// Bakes and caches one painted sprite per galaxy.
///
/// The bake runs off the main thread on up to two workers; the upload, the only
/// part that must touch the renderer, runs on the main thread a few per frame.
///
/// Resolution is adaptive. Each galaxy starts small and, once it is larger on
/// screen, is rebaked at a higher resolution in the background, up to a cap
/// that depends on the galaxy. The resolution being replaced is kept and cross
/// faded out while the new one comes in.
/// </summary>
internal static class GalaxySpriteCache
{
    /// <summary>The first bake: enough for a small disc, cheap to produce.</summary>
    private const int SmallSize = 128;

    /// <summary>The cap for an ordinary galaxy.</summary>
    private const int LargeSize = 512;

    /// <summary>The cap for the home galaxy on a desktop.</summary>
    private const int HomeSize = 2048;

    /// <summary>The cap for the home galaxy on a phone, or with the mobile
    /// simulation switched on.</summary>
    private const int PhoneHomeSize = 1024;

    /// <summary>The size a bake below it steps up to next.</summary>
    private const int SecondPassSize = 1024;

    /// <summary>Settled once on the platform the app runs on (feature tags are fixed when Godot
    /// starts).</summary>
    private static readonly bool PlatformMobile = OS.HasFeature("mobile");

    /// <summary>Once this many galaxies are cached, those not drawn lately are evicted.</summary>
    private const int MaximumCached = 320;

    /// <summary>How long a galaxy must go undrawn before it may be evicted.</summary>
    private const ulong EvictAfterFrames = 600;

    /// <summary>A queued bake for a galaxy not drawn for this many frames is
    /// thrown away untried.</summary>
    private const long AbandonAfterFrames = 90;

    /// <summary>How long a failed bake waits before it is tried again.</summary>
    private const ulong RetryAfterFrames = 600;

    /// <summary>Uploads are spread out so one frame does not pay for many textures.</summary>
    private const int MaximumUploadsPerFrame = 3;

    /// <summary>At most this many bake threads run at once.</summary>
    private const int Workers = 2;

    /// <summary>How long a new resolution takes to fade in over the one it replaces.</summary>
    private const double SharpenFadeMs = 450;
    private sealed class Entry
    {
        public required GalaxyDef Galaxy { get; init; }
        /// <summary>The size the sprite should reach; set when the galaxy is first
        /// seen and raised when it grows on screen.</summary>
        public required int Size;
        /// <summary>The texture drawn; null while nothing has been uploaded.</summary>
        public ImageTexture Texture;
        /// <summary>The first small upload, kept so the draw can pick between a
        /// detailed and a smooth representation.</summary>
        public ImageTexture Smooth;
        /// <summary>The resolution being replaced, drawn underneath while the new one
        /// cross fades in. Disposed once the fade has finished.</summary>
        public ImageTexture Previous;
        /// <summary>When the current texture was uploaded: the cross fade ramps from here.</summary>
        public ulong ShownMs;
        public int TextureSize, PixelsSize;
        public float HalfHeight;
        // The bake in progress: the size asked for and the result, written by the
        // worker and read on the main thread by the upload.
        public int BakingSize;
        public int Height;
        /// <summary>Null while a bake is in flight or has failed; otherwise the
        /// finished pixels, alive until the upload moves them onto the GPU.</summary>
        public byte[] Pixels;
        /// <summary>The image the worker built from the pixels, mipmaps included,
        /// so the upload has no conversion left to do.</summary>
        public Image Image;
        public bool InFlight, Failed;
        /// <summary>The frame a bake failed on, for the retry back off.</summary>
        public ulong FailedFrame;
        /// <summary>The frame it was last drawn on; also read from the bake threads.</summary>
        public long LastUsedFrame;
        /// <summary>The cache generation the entry belongs to: a result for an older
        /// generation is thrown away.</summary>
        public required int Generation { get; init; }
    }

    private static readonly Dictionary<string, Entry> Entries = new(StringComparer.Ordinal);
    private static readonly List<string> Evictions = new(32);

    private static readonly object Gate = new();
    private static readonly Queue<Entry> Pending = new();
    private static readonly ConcurrentQueue<Entry> Finished = new();
    private static int _running;
    private static int _generation;

    /// <summary>The frame <c>TryGet</c> last ran on, read by the bake threads to
    /// abandon bakes nobody is waiting for.</summary>
    private static long _clock;

    /// <summary>The frame <c>Pump</c> last ran on, so it runs once per frame.</summary>
    private static ulong _pumpedFrame = ulong.MaxValue;

    /// <summary>The deep sky catalogue the cached sprites were baked against.</summary>
    private static DeepSkyCatalog _deepSky;

    private static int HomeCap => PlatformMobile || AppTheme.MobileSimulated
        ? PhoneHomeSize : HomeSize;

    /// <returns>
    /// Asks for a galaxy the first time and adopts whatever has been baked for it;
    /// a galaxy not yet baked makes this return false and be asked again.
    /// </returns>
    public static bool TryGet(GalaxyDef galaxy, float radiusPixels, out Sprite sprite)
    {
        // The engine's count of drawn frames is the clock for use, eviction, abandonment and
        // retry.
        var frame = (ulong)Godot.Engine.GetFramesDrawn();
        // This runs before the lookup, so an entry baked against an older catalogue is never
        // returned.
        DropSpritesOfAnotherDeepSky();
        // Published for the bake threads, which compare it with each entry's last use.
        Interlocked.Exchange(ref _clock, (long)frame);
        // Many galaxies call this each frame, but uploads happen only on the first call.
        Pump(frame);

        if (!Entries.TryGetValue(galaxy.Id, out var entry))
        {
            // Only entries undrawn for 600 frames and not in flight are evicted, so the cache can
            // stay above 320 while they are all in use.
            if (Entries.Count >= MaximumCached) Evict(frame);

            entry = new Entry
            {
                Galaxy = galaxy,
                Size = SizeFor(galaxy, radiusPixels),
                Generation = _generation,
            };
            // The first bake is at most 128, whatever the size wanted. A 512 galaxy then steps up
            // to 512 after the first upload.
            entry.BakingSize = Math.Min(entry.Size, SmallSize);
            Entries[galaxy.Id] = entry;
            // This is set before queuing. With its default of 0 the worker would see the entry as
            // unused and abandon its first bake.
            Interlocked.Exchange(ref entry.LastUsedFrame, (long)frame);
            Enqueue(entry);
        }
        Interlocked.Exchange(ref entry.LastUsedFrame, (long)frame);

        // A galaxy that has grown on screen has outgrown its sprite: rebake it
        // bigger, once nothing else is in flight for it.
        var wanted = SizeFor(galaxy, radiusPixels);
        // Size only rises, so a galaxy that shrinks on screen keeps its larger texture. Growth
        // before the first upload waits for a later frame.
        // A step-up that was abandoned or failed is tried again too, a failed one after 600 frames.
        if (!entry.InFlight && entry.Texture != null && (wanted > entry.Size ||
            entry.TextureSize < entry.Size &&
            (!entry.Failed || frame - entry.FailedFrame >= RetryAfterFrames)))
        {
            entry.Failed = false;
            entry.Size = Math.Max(entry.Size, wanted);
            // The rebake goes straight to the wanted size, with no intermediate steps.
            entry.BakingSize = entry.Size;
            Enqueue(entry);
        }

        if (entry.Texture is null)
        {
            // An abandoned bake is neither in flight nor failed, so it is queued again at once. A
            // failed one waits 600 frames.
            if (!entry.InFlight && (!entry.Failed ||
                frame - entry.FailedFrame >= RetryAfterFrames))
            {
                entry.Failed = false;
                Enqueue(entry);
            }

            sprite = default;
            return false;
        }

        var blend = 1f;

        if (entry.Previous != null)
        {
            // Fades over 450 ms: 225 ms after the upload the blend is 0.5.
            blend = (float)Math.Clamp((Time.GetTicksMsec() - entry.ShownMs) / SharpenFadeMs, 0d, 1d);
            if (blend >= 1f)
            {
                // Smooth lives as long as the entry, so it is never disposed here.
                if (!ReferenceEquals(entry.Previous, entry.Smooth))
                    entry.Previous.Dispose();
                entry.Previous = null;
            }
        }

        sprite = new Sprite(entry.Texture, entry.HalfHeight,
            entry.Smooth ?? entry.Texture, entry.TextureSize, entry.Previous, blend);
        return true;
    }

    /// <summary>
    /// What the draw needs for one galaxy: the current texture, the smooth one,
    /// the resolution being faded out and how far the fade has gone.
    /// </summary>
    public readonly record struct Sprite(Texture2D Texture, float HalfHeight,
        Texture2D Smooth, int Size,
        Texture2D Previous, float Blend);
    /// <summary>
    /// A galaxy disc's flat colour, for when the sprite has not arrived yet.
    /// </summary>
    public static Color DotColour(GalaxyDef galaxy)
    {
        var (red, green, blue) = GalaxySpriteBaker.DotColour(galaxy);
        return new Color((float)red, (float)green, (float)blue);
    }

    /// <summary>
    /// Drops every baked sprite and every bake still waiting.
    /// </summary>
    public static void Clear()
    {
        // The generation is bumped under the same lock the workers dequeue with. A bake already
        // taken comes back with the old generation and Pump drops it.
        lock (Gate)
        {
            Pending.Clear();
            ++_generation;
        }

        foreach (var entry in Entries.Values) DisposeTextures(entry);
        Entries.Clear();

        // Results still arriving after this are dropped by the generation check in Pump.
        while (Finished.TryDequeue(out _)) { }
    }

    /// <returns>
    /// The smallest power of 2 at and above SmallSize that covers the galaxy at its
    /// present size, capped per galaxy.
    /// </returns>
    private static int SizeFor(GalaxyDef galaxy, float radiusPixels)
    {
        var cap = CapFor(galaxy);
        var size = SmallSize;
        // Doubles from 128 while under both the cap and the diameter. A 100 px radius gives 256, a
        // 300 px radius stops at the cap of 512, and a zero radius gives 128. The caps are powers
        // of two, so the result never passes them.
        while (size < cap && size < radiusPixels * 2)
            size *= 2;

        return size;
    }

    /// <summary>
    /// Only the id "milky-way" gets the home cap.
    /// </summary>
    private static int CapFor(GalaxyDef galaxy) => galaxy.Id switch
    {
        "milky-way" => HomeCap,
        // These shapes carry no fine detail, so their sprite is held at 256.
        _ => galaxy.Morphology is GalaxyMorphology.Elliptical or GalaxyMorphology.Lenticular
            or GalaxyMorphology.Irregular ? 256 : LargeSize,
    };

    /// <summary>
    /// How far apart two of a galaxy's texels are, in light years, at the
    /// largest sprite it may get.
    /// </summary>
    public static double NominalTexelLightYears(GalaxyDef galaxy) =>
        2 * galaxy.RadiusLightYears / CapFor(galaxy);

    // --- bakes ---------------------------------------------------------------

    /// <summary>
    /// Queues a bake, starting a worker thread unless enough are running already.
    /// </summary>
    private static void Enqueue(Entry entry)
    {
        // This is set on the main thread before queuing, so TryGet does not queue the same entry
        // twice.
        entry.InFlight = true;
        lock (Gate)
        {
            Pending.Enqueue(entry);
            // Running workers drain the whole queue before exiting. Both the exit check and this
            // enqueue hold the lock, so no entry is left without a worker.
            if (_running >= Workers) return;
            ++_running;
        }

        new Thread(Work) { IsBackground = true, Priority = ThreadPriority.BelowNormal,
            Name = "Galaxy sprite bake" }.Start();
    }

    /// <summary>
    /// Bakes queued entries until the queue is empty, then exits. A result for an
    /// entry from an older generation is skipped.
    /// </summary>
    private static void Work()
    {
        for (;;)
        {
            Entry entry;
            int generation;
            lock (Gate)
            {
                if (Pending.Count == 0)
                {
                    --_running;
                    return;
                }

                entry = Pending.Dequeue();
                // The generation is read under the same lock as the dequeue, so it matches the
                // queue state the entry came from.
                generation = _generation;
            }

            // Entries of an older generation were already dropped from the map, so they are not
            // sent back.
            if (entry.Generation != generation) continue;

            // The galaxy has not been drawn for a while, so the bake is thrown
            // away untried.
            if (Interlocked.Read(in _clock) - Interlocked.Read(in entry.LastUsedFrame) >
                AbandonAfterFrames)
            {
                // Null pixels without Failed tell Pump there is no failure to back off from.
                entry.Pixels = null;
                Finished.Enqueue(entry);
                continue;
            }

            try
            {
                var pixels = GalaxySpriteBaker.Bake(entry.Galaxy, entry.BakingSize);
                // Written on the worker and read by the main thread only after the entry comes
                // back through Finished.
                entry.HalfHeight = (float)pixels.HalfHeight;
                entry.Height = pixels.Height;
                entry.PixelsSize = pixels.Width;
                entry.Pixels = pixels.Rgba;

                // The image and its mipmaps are built here, so the main thread
                // only has to move them onto the GPU.
                var image = Image.CreateFromData(pixels.Width, pixels.Height, false,
                    Image.Format.Rgba8, pixels.Rgba);
                image.GenerateMipmaps();
                entry.Image = image;
            }
            catch (Exception exception)
            {
                GD.PushWarning($"Galaxy sprite bake failed for '{entry.Galaxy.Id}': {exception.Message}");
                // Null pixels and Failed together make Pump stamp the failure frame.
                entry.Pixels = null;
                entry.Failed = true;
            }

            Finished.Enqueue(entry);
        }
    }

    // --- upload, timing -------------------------------------------------------

    /// <summary>
    /// Uploads a few finished bakes; runs once per frame.
    /// </summary>
    private static void Pump(ulong frame)
    {
        // Keyed on the frame so several TryGet calls in one frame upload only once.
        if (_pumpedFrame == frame) return;
        _pumpedFrame = frame;

        var uploads = 0;
        // Only real uploads count towards the three, so stale, failed or abandoned results do not
        // use up a frame's share.
        while (uploads < MaximumUploadsPerFrame && Finished.TryDequeue(out var entry))
        {
            if (entry.Generation != _generation) continue;

            // Cleared for failed and abandoned results too, so TryGet may queue them again.
            entry.InFlight = false;
            if (entry.Pixels is null)
            {
                if (entry.Failed) entry.FailedFrame = frame;
                continue;
            }
            ++uploads;

            var image = entry.Image;
            // Built here only when the worker left no image.
            if (image is null)
            {
                image = Image.CreateFromData(entry.PixelsSize, entry.Height,
                    false, Image.Format.Rgba8, entry.Pixels);
                image.GenerateMipmaps();
            }
            entry.Image = null;
            var old = entry.Texture;
            entry.Texture = ImageTexture.CreateFromImage(image);
            entry.TextureSize = entry.PixelsSize;
            // The texture holds its own copy of the image on the GPU, so the image is released at
            // once.
            image.Dispose();
            // Only the first upload below 512 becomes Smooth, and it is never replaced afterwards.
            if (entry.Smooth is null && entry.PixelsSize < LargeSize)
                entry.Smooth = entry.Texture;

            // The texture being replaced is kept to fade out under the new one.
            if (entry.Previous is not null && !ReferenceEquals(entry.Previous, entry.Smooth) &&
                !ReferenceEquals(entry.Previous, old))
                entry.Previous.Dispose();
            // When the replaced texture is Smooth, Previous and Smooth share it, which the dispose
            // checks allow for.
            entry.Previous = old;
            entry.ShownMs = Time.GetTicksMsec();
            entry.Pixels = null;

            // The galaxy may want more than this bake gave it: step up again.
            if (entry.PixelsSize < entry.Size)
            {
                // Below 1024 it jumps to 1024, and above that it grows fourfold, never beyond
                // Size. A home galaxy wanting 2048 goes 128, then 1024, then 2048.
                entry.BakingSize = Math.Min(entry.Size,
                    entry.PixelsSize < SecondPassSize ? SecondPassSize : entry.PixelsSize * 4);
                Enqueue(entry);
            }
        }
    }

    /// <summary>
    /// Drops every baked sprite once a different deep sky catalogue is current.
    /// </summary>
    private static void DropSpritesOfAnotherDeepSky()
    {
        var current = DeepSkyCatalog.Current;
        if (ReferenceEquals(current, _deepSky)) return;
        // The first catalogue seen clears nothing, because nothing was baked before it.
        if (_deepSky is not null) Clear();
        _deepSky = current;
    }

    /// <summary>Disposes and removes the galaxies not drawn lately and not being baked.</summary>
    private static void Evict(ulong frame)
    {
        // The list is reused, so evicting allocates nothing.
        Evictions.Clear();
        foreach (var (id, entry) in Entries)
            if ((ulong)((long)frame - entry.LastUsedFrame) >= EvictAfterFrames && !entry.InFlight)
                Evictions.Add(id);

        foreach (var id in Evictions)
        {
            // Entries in flight were skipped, so a running bake still belongs to an entry in the
            // map.
            DisposeTextures(Entries[id]);
            Entries.Remove(id);
        }
    }

    /// <summary>
    /// Disposes an entry's textures, each once even where two fields share one.
    /// </summary>
    private static void DisposeTextures(Entry entry)
    {
        // Previous may be the same object as Smooth or Texture, and Smooth may be Texture. Each is
        // disposed only when no later field holds it.
        if (entry.Previous is not null && !ReferenceEquals(entry.Previous, entry.Smooth) &&
            !ReferenceEquals(entry.Previous, entry.Texture))
            entry.Previous.Dispose();
        if (entry.Smooth is not null && !ReferenceEquals(entry.Smooth, entry.Texture))
            entry.Smooth.Dispose();
        entry.Texture?.Dispose();
        entry.Previous = null;
        entry.Smooth = null;
        entry.Texture = null;
    }
}
