using System;
using System.Threading;
using Godot;
using GarleZa.Core.Bodies;

namespace GarleZa.Engine;

/// <summary>
/// A body's surface texture, worked up coarse first and refined on a
/// background thread so the display thread never waits for a bake.
///
/// The sequence starts at <see cref="PreviewWidth"/> and doubles while it is
/// within <see cref="MaxWidth"/>. When the request changes, the stale
/// sequence is abandoned rather than finished, and whatever has already
/// arrived stands until the first result of the new sequence does.
///
/// Ownership: the client shows whatever <see cref="TryTake"/> returns;
/// <see cref="Request"/> when the surface or appearance changes;
/// <see cref="Dispose"/> signals the worker to stop; a pass in flight
/// abandons its work at its next check.
/// </summary>
internal sealed class PlanetSurfaceBaker : IDisposable
{
    public const int PreviewWidth = 256;

    private readonly Thread _worker;
    private readonly object _gate = new();
    private readonly AutoResetEvent _wake = new(false);
    private int _maxWidth;
    private BodyGeneratedArt? _art;
    private BodyAppearance _appearance;
    // Every Request increments, so a pass can tell whether its request still
    // holds. Dispose increments this without a request, which is how a pass
    // mid-flight knows to stop rather than finish.
    private int _generation;
    private int _requestVersion;
    private bool _disposed;
    private Finished? _finished;

    public PlanetSurfaceBaker(int maxWidth)
    {
        _maxWidth = maxWidth;
        _worker = new Thread(Work) { IsBackground = true, Priority = ThreadPriority.BelowNormal, Name = "Planet surface bake" };
        _worker.Start();
    }

    public int MaxWidth
    {
        get { lock (_gate) return _maxWidth; }
        set { lock (_gate) _maxWidth = value; }
    }

    public void Request(BodyGeneratedArt art, BodyAppearance appearance, int version)
    {
        lock (_gate)
        {
            _art = art;
            _appearance = appearance;
            _requestVersion = version;
            // Incremented under the same lock as the request fields, so the worker always reads a
            // generation that matches the art it bakes.
            Interlocked.Increment(ref _generation);
        }
        // Several Sets before the worker wakes collapse into one wake, and only the newest request
        // is baked.
        _wake.Set();
    }

    /// <summary>The newest finished work, or null; result ownership passes to the caller.</summary>
    public Finished? TryTake()
    {
        lock (_gate)
        {
            var finished = _finished;
            _finished = null;
            return finished;
        }
    }

    public void Dispose()
    {
        // The flag stops the loop at its next wake; the increment makes a pass in flight stale so
        // it stops early.
        lock (_gate) _disposed = true;
        Interlocked.Increment(ref _generation);
        _wake.Set();
    }

    private void Work()
    {
        for (;;)
        {
            _wake.WaitOne();
            BodyGeneratedArt? art;
            BodyAppearance appearance;
            int generation, version;
            lock (_gate)
            {
                if (_disposed) return;
                art = _art;
                appearance = _appearance;
                generation = Volatile.Read(ref _generation);
                version = _requestVersion;
            }
            // Art is still null if no request has come yet.
            if (art is not null) BakeSequence(art, appearance, generation, version);
        }
    }

    private void BakeSequence(BodyGeneratedArt art, BodyAppearance appearance, int generation, int version)
    {
        // Also passed into the bake itself, so a long pass can give up partway.
        bool Stale() => Volatile.Read(ref _generation) != generation;

        // The limit is read once per sequence; a change to MaxWidth applies from the next request.
        // With 2048: 256, 512, 1024, 2048. Below 256, nothing is baked.
        for (int width = MaxWidth, step = PreviewWidth; step <= width && !Stale(); step *= 2)
        {
            try
            {
                // A 2:1 equirect at 4 bytes per RGBA texel: 256 wide is 256 × 128 × 4 = 131072
                // bytes.
                var rgba = new byte[step * (step / 2) * 4];
                PlanetArtBaker.BakeEquirectInto(art, appearance, step, rgba, Stale);
                if (Stale()) return; // its work is discarded in any state of the bytes
                var image = Image.CreateFromData(step, step / 2, false, Image.Format.Rgba8, rgba);
                image.GenerateMipmaps();
                lock (_gate)
                {
                    // Checked again under the lock Request takes, so a result stored here belongs
                    // to the current request. An earlier result not yet taken is overwritten.
                    if (Stale()) return;
                    // Final when the next doubling would pass the limit: with 1000, 512 is final.
                    _finished = new Finished { Image = image, Width = step, Version = version, Final = step * 2 > width };
                }
            }
            catch (Exception e)
            {
                // A failure ends this sequence; whatever result already arrived stands until the
                // next Request.
                GD.PushWarning("Planet lab bake failed: " + e.Message);
                return;
            }
        }
    }

    public sealed class Finished
    {
        public required Image Image { get; init; }
        /// <summary>The texture's width, for the caller's record.</summary>
        public required int Width { get; init; }
        /// <summary>The request's version.</summary>
        public required int Version { get; init; }
        /// <summary>Nothing finer is coming for this request.</summary>
        public required bool Final { get; init; }
    }
}
