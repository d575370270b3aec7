using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Godot;
using GarleZa.Core.Bodies;

namespace GarleZa.Engine;

/// Owns every cloud-cover texture, baked on background threads.
///
/// Previews and details bake in separate lanes, so a preview never waits behind a detail bake.
///
/// A bake whose entry went unused for too long, or whose generation was cleared, is labelled
/// abandoned rather than stopped, and its result is dropped.
internal static class CloudCoverTextures
{
    /// <summary>
    /// Keyed by content and width, so covers with the same content key share one entry.
    /// </summary>
    private static readonly Dictionary<(ulong, int), Entry> Entries = new();
    private static readonly List<(ulong, int)> Gone = new();
    private static readonly object Gate = new();
    private static readonly Lane Previews = new(), Details = new();
    private static readonly ConcurrentQueue<Job> Finished = new();
    private static int _generation;
    private static long _clock;
    private static long _releasedFrame;

    /// One cover at one width: its texture, its last pixels and the field held in each of its
    /// three slots.
    internal sealed class Entry
    {
        public ImageTexture Texture;
        public byte[] Pixels;
        public bool Baking;
        public bool Failed;
        public long Bytes;
        public long LastUsedFrame;
        public required BodyCloudCover Cover { get; init; }
        public required int Width { get; init; }
        /// <summary>
        /// long.MinValue marks a slot that holds no field yet.
        /// </summary>
        public readonly long[] Slots = [long.MinValue, long.MinValue, long.MinValue];
    }

    private static long _totalBytes;

    /// Every byte the cover textures are holding. An activation gauge for the game to display;
    /// it evicts nothing on its own.
    public static long HeldBytes => _totalBytes;

    /// Entries unused for this many frames give back their texture.
    private const long ReleaseAfterFrames = 1800;

    /// Idle entries are looked for once every this many frames.
    private const long ReleaseEveryFrames = 60;

    /// A queued bake whose entry went unused for this many frames is abandoned.
    private const long AbandonAfterFrames = 120;

    /// Widths up to this bake in the preview lane; larger ones fall back to it until they arrive.
    public const int PreviewWidth = 128;

    public static Entry Request(BodyCloudCover cover, int width, double wantedPhase)
    {
        long frame = Godot.Engine.GetFramesDrawn();
        // Pumping first lets a bake finished since the last frame land before the entry is read.
        Pump(frame);
        var key = (CloudCoverBaker.ContentKey(cover), width);
        if (!Entries.TryGetValue(key, out var entry))
        {
            entry = new Entry { Cover = cover, Width = width };
            Entries[key] = entry;
        }
        // Interlocked because worker threads read this to decide abandonment.
        Interlocked.Exchange(ref entry.LastUsedFrame, frame);
        // At most one bake per entry is in flight; a failed entry is never baked again until
        // Clear.
        if (!entry.Baking && !entry.Failed && CloudEvolution.NextBake(wantedPhase, entry.Slots) is { } field)
            Enqueue(entry, field);
        return entry;
    }

    private static void Enqueue(Entry entry, long field)
    {
        // One RGBA plane, seeded with the entry's previous pixels.
        int bytes = entry.Width * (entry.Width / 2) * 4;
        var pixels = new byte[bytes];
        // The previous pixels keep the fields in the slots not being rebaked; the worker writes
        // only its own new buffer.
        if (entry.Pixels != null) Buffer.BlockCopy(entry.Pixels, 0, pixels, 0, bytes);
        // Set before queueing, so further requests this frame do not enqueue a second bake.
        entry.Baking = true;
        var lane = entry.Width <= PreviewWidth ? Previews : Details;
        lock (Gate)
        {
            lane.Pending.Add(new Job
            {
                Entry = entry, Field = field, Buffer = pixels, WithOffsets = entry.Pixels == null,
                Generation = _generation,
            });
            // A lane has at most one thread; a running one takes this job in its loop.
            if (lane.Running) return;
            lane.Running = true;
        }
        // A background thread below normal priority, so bakes do not compete with the main thread.
        new Thread(() => Work(lane)) { IsBackground = true, Priority = ThreadPriority.BelowNormal,
            Name = "Cloud cover bake" }.Start();
    }

    /// Takes the job of the smallest width still waiting, until the lane is empty.
    /// Ties fall to the earliest enqueued for that width.
    private static void Work(Lane lane)
    {
        while (true)
        {
            Job job;
            lock (Gate)
            {
                // Running is cleared under the same lock that finds the lane empty, so an Enqueue
                // either sees it running and its job is taken, or starts a new thread.
                if (lane.Pending.Count == 0) { lane.Running = false; break; }
                int best = 0;
                for (int index = 1; index < lane.Pending.Count; index++)
                    if (lane.Pending[index].Entry.Width < lane.Pending[best].Entry.Width) best = index;
                job = lane.Pending[best];
                lane.Pending.RemoveAt(best);
            }
            // A cleared generation or an entry long unused makes the bake pointless.
            bool abandoned = job.Generation != Volatile.Read(in _generation)
                             || Interlocked.Read(in _clock) - Interlocked.Read(in job.Entry.LastUsedFrame) > AbandonAfterFrames;
            if (!abandoned)
            {
                try
                {
                    int width = job.Entry.Width;
                    if (job.WithOffsets)
                        CloudCoverBaker.BakePhaseOffsets(job.Entry.Cover, width, job.Buffer, 4, 3);
                    CloudCoverBaker.BakeInto(job.Entry.Cover, width, job.Buffer, job.Field,
                        4, CloudEvolution.SlotOf(job.Field),
                        // Previews bake serially; details use every worker.
                        width <= PreviewWidth ? 1 : PlanetArtBaker.Parallelism);
                    // Height is half the width, matching the buffer size.
                    var image = Image.CreateFromData(width, width / 2, false, Image.Format.Rgba8, job.Buffer);
                    image.GenerateMipmaps();
                    job.Image = image;
                }
                catch (Exception exception)
                {
                    GD.PushWarning($"Cloud cover bake failed ({job.Entry.Cover.Style} seed {job.Entry.Cover.Seed}, {job.Entry.Width} px): {exception.Message}");
                    job.Failed = true;
                }
            }
            else job.Abandoned = true;
            // Every job, baked, failed or abandoned, comes back so Pump can clear the entry's
            // Baking flag.
            Finished.Enqueue(job);
        }
    }

    /// Finished bakes are collected at most once per drawn frame, and at most one is uploaded.
    private static long _pumpedFrame = -1;

    private static void Pump(long frame)
    {
        if (_pumpedFrame == frame) return;
        _pumpedFrame = frame;
        Interlocked.Exchange(ref _clock, frame);
        while (Finished.TryDequeue(out var job))
        {
            var entry = job.Entry;
            // Cleared even for dropped results, so the entry can bake again.
            entry.Baking = false;
            // Stale or failed results are dropped; a failure of the current generation sticks.
            if (job.Generation != _generation || job.Image == null)
            {
                job.Image?.Dispose();
                // Abandoned or stale jobs never mark the entry failed.
                if (job.Generation == _generation && job.Failed && !job.Abandoned) entry.Failed = true;
                continue;
            }
            if (entry.Texture == null)
            {
                entry.Texture = ImageTexture.CreateFromImage(job.Image);
                // Four bytes per pixel plus a third for mipmaps: 512 × 256 gives 699,050.
                entry.Bytes = job.Image.GetWidth() * (long)job.Image.GetHeight() * 4 * 4 / 3;
                _totalBytes += entry.Bytes;
            }
            else entry.Texture.Update(job.Image);
            job.Image.Dispose();
            entry.Pixels = job.Buffer;
            entry.Slots[CloudEvolution.SlotOf(job.Field)] = job.Field;
            // Only one upload per frame; the rest wait for the following frames.
            break;
        }
        if (frame - _releasedFrame >= ReleaseEveryFrames) { _releasedFrame = frame; ReleaseIdle(frame); }
    }

    private static void ReleaseIdle(long frame)
    {
        Gone.Clear();
        foreach (var (key, entry) in Entries)
            if (!entry.Baking && frame - Interlocked.Read(in entry.LastUsedFrame) >= ReleaseAfterFrames)
            {
                entry.Texture?.Dispose();
                _totalBytes -= entry.Bytes;
                Gone.Add(key);
            }
        // Keys are collected during the scan and removed after it.
        foreach (var key in Gone) Entries.Remove(key);
    }

    /// Invalidates queued and pending bake results by generation and drops every texture; changed
    /// covers come back through Request afterward.
    public static void Clear()
    {
        lock (Gate)
        {
            Previews.Pending.Clear();
            Details.Pending.Clear();
            // Jobs already taken by workers carry the old generation, so Pump drops their results.
            _generation++;
        }
        // Entries still baking are dropped here too; their jobs return stale and are discarded.
        foreach (var entry in Entries.Values) entry.Texture?.Dispose();
        Entries.Clear();
        _totalBytes = 0;
        while (Finished.TryDequeue(out var job)) job.Image?.Dispose();
    }

    /// The jobs waiting in one lane, and whether a thread is working through them.
    private sealed class Lane
    {
        public bool Running;
        public readonly List<Job> Pending = new();
    }

    // Every field a worker thread reads is init-only, so a Job cannot be built incomplete.
    private sealed class Job
    {
        public required Entry Entry { get; init; }
        public required long Field { get; init; }
        public required byte[] Buffer { get; init; }
        public required bool WithOffsets { get; init; }
        public required int Generation { get; init; }
        public Image Image;
        public bool Failed;
        public bool Abandoned;
    }
}
