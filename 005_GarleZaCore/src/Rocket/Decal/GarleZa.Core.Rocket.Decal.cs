namespace GarleZa.Core.Rocket.Decal
{
    /// <summary>
    /// Disk tier under <see cref="PaintedArtPresentation"/>'s in-memory
    /// one. Written on the render thread right after a completed job,
    /// read with the memo key the memo itself just missed. Keys arrive
    /// pre-versioned from the memo:
    /// v{N}|pack|src|srcRect|dstRect|size. Implementations must
    /// silently reject ANY entry whose stored key differs (a version
    /// mismatch is not an error, it is a leftover directory) and must
    /// dimension-check the decoded raster against the required size.
    /// </summary>
    public interface IPaintedArtDiskCache
    {
        /// <summary>The raster on disk under <paramref name="key"/>, or null: absent, unreadable, or key mismatch.</summary>
        Paint.FlatImage TryLoad(string key);

        /// <summary>Best-effort persistence; implementations swallow IO failure (cache, not state).</summary>
        void Store(string key, Paint.FlatImage raster);
    }

    /// <summary>
    /// Lifecycle of one composed decal raster (DECAL_EXTRACTION.md).
    /// Failed is terminal too and renders as "no decal" forever after --
    /// no retry storms; retire-and-retry-once lives at the store edge.
    /// </summary>
    public enum PaintedArtState
    {
        /// <summary>
        /// Ready is 0, so a default-initialised state reads as Ready rather than Pending. A raster
        /// still being composed has to be marked Pending explicitly.
        /// </summary>
        Ready,
        Pending,
        Failed,
    }
}
