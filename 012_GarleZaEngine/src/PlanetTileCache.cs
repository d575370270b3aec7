/*
 * Keeps a small, fixed number of baked planet detail textures and bakes missing ones on one
 * background thread. Request runs on the frame thread. It pumps finished work into the book, then
 * either returns a hit or records the rect as the single waiting job, starting the worker if none
 * is alive. The worker takes the waiting job under Gate, bakes pixels into an Image and hands it
 * back through the Finished queue. Only Pump turns those images into textures. Evicted textures
 * are kept for a few frames before disposal, and Clear bumps a generation so older bakes are
 * thrown away.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using Godot;
using GarleZa.Core.Bodies;

namespace GarleZa.Engine;

/// <summary>
/// Resident detail tiles for planetary bodies.
/// </summary>
internal static class PlanetTileCache
{
    private const int DesktopTiles = 6;
    private const int MobileTiles = 3;
    public static readonly int TileSizePx = OS.HasFeature("mobile") ? 512 : 1024;
    private static readonly int MaximumEquivalentPx = OS.HasFeature("mobile") ? 16384 : 32768;
    public static readonly int MaximumLevel = PlanetDetailTiles.LevelForEquivalent(TileSizePx, MaximumEquivalentPx);
    private static readonly PlanetTileBook<ImageTexture> Book = new(OS.HasFeature("mobile") ? MobileTiles : DesktopTiles);

    public static long HeldBytes => _bytes;
    public static int Capacity => Book.Capacity;
    // Frames not asked for before the worker drops the job.
    private const long AbandonAfterFrames = 90;

    /// <summary>
    /// A rect is rejected when its equivalent full-size resolution at this tile size would exceed
    /// the cap, and Request then returns null.
    /// </summary>
    public static bool Allows(PlanetTileRect rect)
    {
        return PlanetDetailTiles.EquivalentSize(rect, TileSizePx) <= MaximumEquivalentPx;
    }

    public static Texture2D? Request(BodyAppearance appearance, float[] coast, PlanetTileRect rect, long frame)
    {
        if (!PlanetArtBaker.HasGeneratedArt(appearance) || !Allows(rect))
        {
            return null;
        }

        // Pumping before the lookup lets a tile finished since the last frame be returned on this
        // call. Repeat calls within one frame do nothing.
        Pump(frame);
        ulong key = KeyFor(appearance, coast);
        if (Book.TryGet(key, rect, TileSizePx, frame, out ImageTexture? ready))
        {
            return ready;
        }

        lock (Gate)
        {
            // The same rect is already baking, so the caller gets null until the result lands.
            if (_running is { } running && running.Key == key && running.Rect == rect)
            {
                return null;
            }
            if (_waiting is { } waiting && waiting.Key == key && waiting.Rect == rect)
            {
                // Refreshing the frame keeps the worker from abandoning this job as unwanted.
                waiting.LastAskedFrame = frame;
                return null;
            }

            // There is only one waiting slot, so a new request replaces any earlier waiting job
            // and the newest rect wins.
            _waiting = new Job
            {
                Art = appearance.GeneratedArt!,
                Appearance = appearance,
                Coast = coast,
                Flat = PlanetLighting.BakesFlat(appearance),
                Liquid = ProceduralBodyArtCache.LiquidFor(appearance),
                Key = key,
                Rect = rect,
                Generation = _generation,
                LastAskedFrame = frame,
            };
            // A running bake for the same key but a different rect is flagged, so the cancel
            // callback can stop it early and the worker discards it.
            if (_running is { } preempted && preempted.Key == key)
            {
                preempted.Superseded = true;
            }
            // The flag is set under Gate, so at most one worker thread exists. The worker clears
            // it under the same lock only when nothing is waiting, so a job queued after that
            // always starts a new thread.
            if (_workerAlive)
            {
                return null;
            }
            _workerAlive = true;
        }

        new Thread(Work) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "Planet detail tile bake" }.Start();
        return null;
    }

    public static void Clear()
    {
        lock (Gate)
        {
            _waiting = null;
            // The new generation makes the running bake's cancel check fire and makes Pump drop
            // any job finished under the old one.
            _generation++;
        }

        foreach (ImageTexture tile in Book.Clear())
        {
            tile.Dispose();
        }
        foreach (ImageTexture retired in Retired)
        {
            retired.Dispose();
        }

        Retired.Clear();
        RetiredFrame.Clear();
        _bytes = 0;
        while (Finished.TryDequeue(out Job? job))
        {
            job.Image?.Dispose();
        }
    }

    /// <summary>
    /// Memoizes the detail key per appearance with weak keys, so entries disappear along with their
    /// appearance.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        BodyAppearance, KeySlot> Keys = new();

    private sealed class KeySlot
    {
        public ulong Key;
        public bool Set;
        public bool Flat;
        public WaterMap2D? Liquid;
    }

    private static ulong KeyFor(BodyAppearance appearance, float[] coast)
    {
        KeySlot slot = Keys.GetOrCreateValue(appearance);
        bool flat = PlanetLighting.BakesFlat(appearance);
        WaterMap2D liquid = ProceduralBodyArtCache.LiquidFor(appearance);
        // The key is recomputed only on first use or when the flat-lighting choice or the liquid
        // map instance changes.
        if (!slot.Set || slot.Flat != flat || !ReferenceEquals(slot.Liquid, liquid))
        {
            slot.Liquid = liquid;
            slot.Key = ProceduralBodyArtCache.DetailKey(appearance, coast);
            slot.Flat = flat;
            slot.Set = true;
        }

        return slot.Key;
    }

    private sealed class Job
    {
        public required BodyGeneratedArt Art { get; init; }
        public required BodyAppearance Appearance { get; init; }
        public required float[] Coast { get; init; }
        public bool Flat { get; init; }
        public WaterMap2D? Liquid { get; init; }
        public required ulong Key { get; init; }
        public required PlanetTileRect Rect { get; init; }
        public required int Generation { get; init; }
        /// <summary>
        /// Written under Gate by Request and read through Interlocked by the worker.
        /// </summary>
        public long LastAskedFrame;
        /// <summary>
        /// Set on the frame thread while the worker polls it during a bake.
        /// </summary>
        public volatile bool Superseded;
        public Image? Image;
    }

    private static readonly ConcurrentQueue<Job> Finished = new();
    private static readonly object Gate = new();
    private static long _lastBakeTicks;
    private static int _bakes;
    private static Job? _waiting;
    private static Job? _running;
    private static bool _workerAlive;
    private static int _generation;
    private static long _bytes;
    private static long _pumped = -1;
    private static readonly List<ImageTexture> Retired = new();
    private static readonly List<long> RetiredFrame = new();
    /// <summary>
    /// RGBA8 uses 4 bytes per pixel, and a mip chain adds about a third. At 1024 px this gives
    /// 1024*1024*4*4/3 = 5,592,405 bytes.
    /// </summary>
    private static long TileBytes => (long)TileSizePx * TileSizePx * 4 * 4 / 3;

    private static void Pump(long frame)
    {
        if (frame == _pumped)
        {
            return;
        }

        _pumped = frame;
        // 3-frame grace after replacement.
        for (int index = Retired.Count - 1; index >= 0; index--)
        {
            // A texture retired at frame 100 is freed at frame 104.
            if (frame - RetiredFrame[index] > 3)
            {
                Retired[index].Dispose();
                Retired.RemoveAt(index);
                RetiredFrame.RemoveAt(index);
                // Bytes are subtracted only on disposal, so HeldBytes still counts retired
                // textures.
                _bytes -= TileBytes;
            }
        }

        // At most one finished job is uploaded per frame, so a backlog drains one tile per frame.
        if (!Finished.TryDequeue(out Job? job))
        {
            return;
        }
        // Bakes from an older generation and failed bakes, which have a null image, are dropped
        // here.
        if (job.Generation != _generation || job.Image is null)
        {
            job.Image?.Dispose();
            return;
        }

        ImageTexture texture = ImageTexture.CreateFromImage(job.Image!);
        job.Image!.Dispose();
        _bytes += TileBytes;
        // Textures the book evicts are retired with the current frame rather than disposed at
        // once.
        foreach (ImageTexture evicted in Book.Add(job.Key, job.Rect, TileSizePx, texture, frame))
        {
            Retired.Add(evicted);
            RetiredFrame.Add(frame);
        }
    }

    private static void Work()
    {
        while (true)
        {
            Job job;
            lock (Gate)
            {
                if (_waiting is null)
                {
                    _workerAlive = false;
                    _running = null;
                    return;
                }

                job = _waiting!;
                _waiting = null;
                _running = job;
            }

            // A job asked for at frame 1000 and picked up at frame 1091 is past 90 frames and is
            // skipped.
            long requestFrame = Godot.Engine.GetFramesDrawn();
            if (job.Generation != Volatile.Read(ref _generation) ||
                requestFrame - Interlocked.Read(ref job.LastAskedFrame) > AbandonAfterFrames)
            {
                continue;
            }

            Interlocked.Increment(ref _bakes);
            long bakeStarted = Stopwatch.GetTimestamp();
            try
            {
                byte[] settled = new byte[TileSizePx * TileSizePx * 4];
                PlanetArtBaker.BakeWindowInto(
                    job.Art, job.Appearance, job.Rect.U0, job.Rect.V0, job.Rect.Size, TileSizePx,
                    PlanetDetailTiles.EquivalentSize(job.Rect, TileSizePx), settled, job.Coast,
                    () => job.Superseded || job.Generation != Volatile.Read(ref _generation), job.Flat,
                    job.Liquid);
                // A superseded job skips timing and is never enqueued.
                if (job.Superseded)
                {
                    continue;
                }
                Image image = Image.CreateFromData(TileSizePx, TileSizePx, false, Image.Format.Rgba8, settled);
                image.GenerateMipmaps(false);
                job.Image = image;
            }
            catch (Exception exception)
            {
                // On failure the image stays null and the job is still enqueued, so Pump drops it.
                GD.PushWarning($"Planet detail tile bake failed ({job.Art.Style}): {exception.Message}");
                job.Image?.Dispose();
                job.Image = null;
            }
            Interlocked.Exchange(ref _lastBakeTicks, Stopwatch.GetTimestamp() - bakeStarted);
            if (PerfProbe.Enabled)
            {
                GD.Print($"PERF planet_tile_bake px={TileSizePx} ms={LastBakeMs:F0}");
            }

            // This queue is the only handoff back to the frame thread.
            Finished.Enqueue(job);
        }
    }

    /// <summary>
    /// Counts bakes the worker started, not calls to Request.
    /// </summary>
    public static int Requests => Volatile.Read(ref _bakes);
    /// <summary>
    /// The stored value is a tick difference, so it is measured as elapsed time from timestamp
    /// zero.
    /// </summary>
    public static double LastBakeMs => Stopwatch.GetElapsedTime(0, Interlocked.Read(ref _lastBakeTicks)).TotalMilliseconds;
}
