namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>
/// One independent segment of a raster layer's history: an uploaded image, a merged apply, a resample,
/// or a run of strokes.
/// </summary>
public sealed record PaintSession
{
    public required PaintStartKind Start { get; init; }
    /// <summary>
    /// The scale this session's ops start from; a resample op changes it for the ops that follow
    /// it.
    /// </summary>
    public required int PixelsPerCell { get; init; }

    /// <summary>The start picture, when the session starts from one; null otherwise.</summary>
    public byte[]? Picture { get; init; }
    public int GridX { get; init; }
    public int GridY { get; init; }
    public int WidthCells { get; init; }
    public int HeightCells { get; init; }
    public required IReadOnlyList<PaintOp> Ops { get; init; }

    /// <summary>
    /// Required but nullable, so every session must state its commit outright, even when there is
    /// none.
    /// </summary>
    public required PaintCommit? Commit { get; init; }
}
