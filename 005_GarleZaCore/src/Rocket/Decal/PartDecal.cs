namespace GarleZa.Core.Rocket.Decal;

/// <summary>
/// A decal resolved onto one part during the build pass: the part-local position plus the whole
/// placement's authoring fields, so a slice keeps deriving its UVs from the complete placement.
/// </summary>
public sealed class PartDecal
{
    /// <summary>
    /// Any object initializer must set AssetId, LocalX, LocalY and the footprint sizes.
    /// </summary>
    public PartDecal() { }

    /// <summary>Copies every field of <paramref name="source"/>.</summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public PartDecal(PartDecal source)
    {
        // Every field must be copied here. A field added to the class but not copied is reset to
        // its default in the copy.
        SourceDecalInstanceId = source.SourceDecalInstanceId;
        AssetId = source.AssetId;
        LocalX = source.LocalX;
        LocalY = source.LocalY;
        WidthCells = source.WidthCells;
        HeightCells = source.HeightCells;
        Rotation = source.Rotation;
        FreeAngleDeg = source.FreeAngleDeg;
        SrcU0 = source.SrcU0;
        SrcV0 = source.SrcV0;
        SrcU1 = source.SrcU1;
        SrcV1 = source.SrcV1;
        MirrorX = source.MirrorX;
        TintArgb = source.TintArgb;
        TextureScale = source.TextureScale;
        SurfaceShading = source.SurfaceShading;
        ClipToPartShape = source.ClipToPartShape;
        CustomPngBase64 = source.CustomPngBase64;
        SubX = source.SubX;
        SubY = source.SubY;
        FreeW = source.FreeW;
        FreeH = source.FreeH;
        CornerOffsets = source.CornerOffsets;
        // These two are set per slice and have no counterpart on Decal.
        ClipAtPartRightEdge = source.ClipAtPartRightEdge;
        MirrorAssetOffsetX = source.MirrorAssetOffsetX;
    }


    /// <summary>Whether the slice is clipped at the part's right edge.</summary>
    public bool ClipAtPartRightEdge { get; init; }
    /// <summary>Whether the slice's asset offset is mirrored along X.</summary>
    public bool MirrorAssetOffsetX { get; init; }
    /// <summary>The instance id of the decal this slice was resolved from.</summary>
    public string SourceDecalInstanceId { get; init; }

    public required string AssetId { get; init; }

    /// <summary>
    /// The position is in the part's local cells, not the vehicle grid.
    /// </summary>
    public required long LocalX { get; init; }
    public required long LocalY { get; init; }
    /// <summary>The full placement footprint, not merely this clipped part's cells.</summary>
    public required long WidthCells { get; init; }
    /// <summary>
    /// Together with WidthCells this is the whole placement, so a slice's UVs match the uncut
    /// decal.
    /// </summary>
    public required long HeightCells { get; init; }
    public int Rotation { get; init; }
    public double FreeAngleDeg { get; init; }
    public double SrcU0 { get; init; }
    public double SrcV0 { get; init; }
    /// <summary>
    /// By default the crop covers the whole asset, as on Decal.
    /// </summary>
    public double SrcU1 { get; init; } = 1;
    public double SrcV1 { get; init; } = 1;
    public bool MirrorX { get; init; }
    /// <summary>
    /// Null means no tint.
    /// </summary>
    public uint? TintArgb { get; init; }
    /// <summary>Relative texture-repeat density; carried onto every part piece.</summary>
    public double TextureScale { get; init; } = 1;
    /// <summary>Whether the piece bakes surface lighting; carried onto every part piece.</summary>
    public bool SurfaceShading { get; init; }

    /// <summary>Carried from <see cref="Decal.ClipToPartShape"/>.</summary>
    public bool ClipToPartShape { get; init; } = true;
    /// <summary>Carried from <see cref="Decal.CustomPngBase64"/>: designer custom-decal bytes.</summary>
    public string CustomPngBase64 { get; init; }
    /// <summary>Carried from <see cref="Decal.SubX"/>/<see cref="Decal.SubY"/>: the placement's
    /// visual anchor in footprint cells.</summary>
    public double SubX { get; init; }
    /// <summary>
    /// This is the placement's sub-cell anchor, not one relative to this slice.
    /// </summary>
    public double SubY { get; init; }

    /// <summary>Carried from <see cref="Decal.FreeW"/>: the free extent, else the footprint width.</summary>
    public double? FreeW { get; init; }
    /// <summary>
    /// FreeH falls back to HeightCells independently of FreeW.
    /// </summary>
    public double? FreeH { get; init; }

    /// <summary>Carried from <see cref="Decal.CornerOffsets"/> (the 8-value corner warp array).</summary>
    public IReadOnlyList<double> CornerOffsets { get; init; }

    /// <summary>The footprint width in cells actually consumed.</summary>
    public double EffW => FreeW ?? WidthCells;
    /// <summary>The footprint height in cells actually consumed.</summary>
    public double EffH => FreeH ?? HeightCells;
    /// <summary>Footprint in unrotated grid units.</summary>
    public double GridEffW => Rotation is 1 or 3 ? EffH : EffW;
    /// <summary>
    /// Quarter turns 1 and 3 swap width and height, as on Decal.
    /// </summary>
    public double GridEffH => Rotation is 1 or 3 ? EffW : EffH;
    public long GridWidthCells => Rotation is 1 or 3 ? HeightCells : WidthCells;
    /// <summary>
    /// These use the whole-cell counts and ignore FreeW and FreeH.
    /// </summary>
    public long GridHeightCells => Rotation is 1 or 3 ? WidthCells : HeightCells;
}
