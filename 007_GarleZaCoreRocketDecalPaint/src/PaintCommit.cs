namespace GarleZa.Core.Rocket.Decal.Paint;

/// <summary>Copy-on-commit payload returned by the paint engine for one touched rectangle.</summary>
public sealed record PaintCommit {
    /// <summary>
    /// Area and MaxEdge are required. Coverage and Crop stay null when omitted.
    /// </summary>
    private readonly PixelRect area;
    private readonly int maxEdge;
    /// <summary>
    /// When present, each byte maps to one Area pixel, row-major. For a 4×3 Area that is 12 bytes,
    /// and (x, y) sits at y * 4 + x.
    /// </summary>
    private readonly byte[]? coverage;
    private readonly PixelRect? crop;

    /// <summary>Rectangle within the current originalGridMax source cache affected by the operation.</summary>
    public required PixelRect Area { get => area; init => area = value; }

    /// <summary>Maximum source edge in pixels, currently expected to be originalGridMax.</summary>
    public required int MaxEdge { get => maxEdge; init => maxEdge = value; }

    /// <summary>Optional per-pixel fill mask covering exactly Area (row-major, length = Area.Width * Area.Height).</summary>
    public byte[]? Coverage { get => coverage; init => coverage = value; }

    /// <summary>Optional partner-resolution crop of Area for downstream copy-on-commit streaming.</summary>
    public PixelRect? Crop { get => crop; init => crop = value; }
}
