namespace GarleZa.Core.Rocket.Decal;

/// <summary>
/// One decal instance stamped on the vehicle. Per-placement UV crop, tint and transform sit next to
/// the grid anchors. The (AssetId, SrcU0..SrcV1) crop maps onto the asset's UVs.
/// </summary>
public sealed class Decal
{
    /// <summary>
    /// Any object initializer must still set the required members.
    /// </summary>
    public Decal() { }

    /// <summary>
    /// Copies every field of <paramref name="source"/>. Each With* method builds from this
    /// constructor, so every field must be copied here or it is silently reset.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public Decal(Decal source)
    {
        // SetsRequiredMembers lets each With* method use new(this) { ... } without restating
        // InstanceId, AssetId and the grid fields.
        InstanceId = source.InstanceId;
        AssetId = source.AssetId;
        GridX = source.GridX;
        GridY = source.GridY;
        WidthCells = source.WidthCells;
        HeightCells = source.HeightCells;
        Rotation = source.Rotation;
        FreeAngleDeg = source.FreeAngleDeg;
        SrcU0 = source.SrcU0;
        SrcV0 = source.SrcV0;
        SrcU1 = source.SrcU1;
        SrcV1 = source.SrcV1;
        TintArgb = source.TintArgb;
        TextureScale = source.TextureScale;
        SurfaceShading = source.SurfaceShading;
        ClipToPartShape = source.ClipToPartShape;
        CustomPngBase64 = source.CustomPngBase64;
        Text = source.Text;
        TextOutline = source.TextOutline;
        TextVertical = source.TextVertical;
        TextFont = source.TextFont;
        TextBold = source.TextBold;
        TextItalic = source.TextItalic;
        TextLetterSpacing = source.TextLetterSpacing;
        SubX = source.SubX;
        SubY = source.SubY;
        FreeW = source.FreeW;
        FreeH = source.FreeH;
        // The lists are assigned by reference, so copies share them. Replace a list instead of
        // changing it in place.
        TargetPartInstanceIds = source.TargetPartInstanceIds;
        AnchorPartInstanceId = source.AnchorPartInstanceId;
        CornerOffsets = source.CornerOffsets;
        MirrorX = source.MirrorX;
        FrameId = source.FrameId;
        GroupId = source.GroupId;
    }

    /// <summary>
    /// Both identities are required. Duplicate replaces InstanceId and keeps AssetId.
    /// </summary>
    public required string InstanceId { get; init; }
    public required string AssetId { get; init; }

    /// <summary>Grid origin and extent in unrotated grid units. A single bitmap can span
    /// adjacent cells.</summary>
    public required long GridX { get; init; }
    /// <summary>
    /// GridX and GridY are the top-left cell. GridXEnd and GridYEnd add the rotated cell counts to
    /// them.
    /// </summary>
    public required long GridY { get; init; }
    public required long WidthCells { get; init; }
    public required long HeightCells { get; init; }
    /// <summary>The parts this decal is attached to; multiple entries keep one GridX/GridY frame
    /// over several parts.</summary>
    public IReadOnlyList<string> TargetPartInstanceIds { get; init; }
    /// <summary>The anchor part among <see cref="TargetPartInstanceIds"/>.</summary>
    public string AnchorPartInstanceId { get; init; }
    /// <summary>Design-time frame identity inherited by splits and duplicates.</summary>
    public string FrameId { get; init; }
    /// <summary>Base rotation, quarter turns CW (0..3).</summary>
    public int Rotation { get; init; }
    /// <summary>Per-placement free angle (degrees, display-normalized) layered on top of the rotation.</summary>
    public double FreeAngleDeg { get; init; }
    /// <summary>
    /// By default the crop spans 0,0 to 1,1, the whole asset.
    /// </summary>
    public double SrcU0 { get; init; }
    public double SrcV0 { get; init; }
    public double SrcU1 { get; init; } = 1;
    public double SrcV1 { get; init; } = 1;

    /// <summary>Per-placement color tint. Null = no tint.</summary>
    public uint? TintArgb { get; init; }

    /// <summary>Relative texture repeat density: 1 = the default coverage, larger repeats the art
    /// smaller. Clamped to [<see cref="MinTextureScale"/>, <see cref="MaxTextureScale"/>] by
    /// <see cref="WithTextureScale"/>.</summary>
    public double TextureScale { get; init; } = 1;

    /// <summary>
    /// Only WithTextureScale applies these bounds. An object initializer can set any value.
    /// </summary>
    public const double MinTextureScale = 0.25;
    public const double MaxTextureScale = 4;

    /// <summary>Whether the decal bakes surface lighting; false = flat source art.</summary>
    public bool SurfaceShading { get; init; }

    /// <summary>Clip decal pixels that map to unused cells inside the covered part grid.</summary>
    public bool ClipToPartShape { get; init; } = true;

    /// <summary>For designer text/photo decals: the raw PNG bytes, base64. Null for every other decal.</summary>
    public string CustomPngBase64 { get; init; }

    /// <summary>The design text of a text decal. Null for non-text decals.</summary>
    public string Text { get; init; }

    /// <summary>Outline flag for text decals.</summary>
    public bool TextOutline { get; init; } = true;

    /// <summary>Text direction flag: <c>false</c> reads rightward (the default); <c>true</c> reads
    /// upward.</summary>
    public bool TextVertical { get; init; }

    /// <summary>The font family a text decal uses.</summary>
    public string TextFont { get; init; } = "inter";

    /// <summary>Text decal weight intent.</summary>
    public bool TextBold { get; init; }

    /// <summary>Text decal slant intent.</summary>
    public bool TextItalic { get; init; }

    /// <summary>Extra tracking as a fraction of the em; 0 = the family's default.</summary>
    public double TextLetterSpacing { get; init; }

    /// <summary>Sub-cell anchoring: the decal's visual anchor sits at (GridX+SubX, GridY+SubY).</summary>
    public double SubX { get; init; }
    /// <summary>
    /// SubX and SubY are fractions of a cell added to the grid origin. They do not change the cell
    /// footprint.
    /// </summary>
    public double SubY { get; init; }

    /// <summary>Per-instance free extent in cells. Null = the cell footprint
    /// (<see cref="WidthCells"/>/<see cref="HeightCells"/>).</summary>
    public double? FreeW { get; init; }
    /// <summary>
    /// FreeW and FreeH fall back to the footprint independently, so one may be set without the
    /// other.
    /// </summary>
    public double? FreeH { get; init; }

    /// <summary>Corner warp offsets: eight values, (dx, dy) per corner. Null or all-zero is the
    /// unwarped rectangle.</summary>
    public IReadOnlyList<double> CornerOffsets { get; init; }

    /// <summary>The mirror toggle; display state, not baked into pixels.</summary>
    public bool MirrorX { get; init; }

    /// <summary>Designer correlation identity shared by decals copied together.</summary>
    public string GroupId { get; init; }

    /// <summary>True when the offsets hold eight values and any of them is non-zero.</summary>
    public static bool HasWarp(IReadOnlyList<double> offsets)
    {
        // A null list or one without exactly eight values counts as unwarped.
        if (offsets == null || offsets.Count != 8) return false;
        // Values within 1e-9 of zero count as zero, so rounding noise does not mark a decal as
        // warped.
        for (var i = 0; i < 8; i++) if (Math.Abs(offsets[i]) > 1e-9) return true;
        return false;
    }

    public bool Warped => HasWarp(CornerOffsets);
    public double EffW => FreeW ?? WidthCells;
    public double EffH => FreeH ?? HeightCells;
    /// <summary>Footprint in unrotated grid units.</summary>
    public double GridEffW => Rotation is 1 or 3 ? EffH : EffW;
    /// <summary>
    /// Quarter turns 1 and 3 swap axes. A 3×2 placement rotated once covers 2 cells wide by 3 tall.
    /// </summary>
    public double GridEffH => Rotation is 1 or 3 ? EffW : EffH;
    /// <summary>
    /// These use the whole-cell counts and ignore FreeW and FreeH.
    /// </summary>
    public long GridWidthCells => Rotation is 1 or 3 ? HeightCells : WidthCells;
    public long GridHeightCells => Rotation is 1 or 3 ? WidthCells : HeightCells;
    /// <summary>
    /// The ends are exclusive. GridX 4 with a grid width of 3 gives GridXEnd 7.
    /// </summary>
    public long GridXEnd => GridX + GridWidthCells;
    public long GridYEnd => GridY + GridHeightCells;

    /// <summary>
    /// The default offset moves the copy one cell right and down. FrameId and GroupId carry over
    /// unchanged.
    /// </summary>
    public Decal Duplicate(string instanceId, long gridOffsetX = 1L, long gridOffsetY = 1L)
        => new(this) { InstanceId = instanceId, GridX = GridX + gridOffsetX, GridY = GridY + gridOffsetY };

    /// <summary>
    /// This changes display state only. Crop, rotation and offsets stay as they are.
    /// </summary>
    public Decal WithMirrorX(bool mirrorX) => new(this) { MirrorX = mirrorX };

    /// <summary>Sets or clears (null) the per-instance free extent.</summary>
    public Decal WithFreeSize(double? freeW, double? freeH) => new(this) { FreeW = freeW, FreeH = freeH };

    /// <summary>
    /// The list is stored as given with no length check. HasWarp treats a wrong length as unwarped.
    /// </summary>
    public Decal WithCornerOffsets(IReadOnlyList<double> cornerOffsets)
        => new(this) { CornerOffsets = cornerOffsets };

    /// <summary>
    /// Replaces any of the given fields, keeping every other field.
    /// </summary>
    public Decal With(string? assetId = null, long? gridX = null, long? gridY = null, long? widthCells = null,
        long? heightCells = null, int? rotation = null, double? srcU0 = null, double? srcV0 = null,
        double? srcU1 = null, double? srcV1 = null, double? subX = null, double? subY = null)
        => new(this)
        {
            AssetId = assetId ?? AssetId,
            GridX = gridX ?? GridX,
            GridY = gridY ?? GridY,
            WidthCells = widthCells ?? WidthCells,
            HeightCells = heightCells ?? HeightCells,
            Rotation = rotation ?? Rotation,
            SrcU0 = srcU0 ?? SrcU0,
            SrcV0 = srcV0 ?? SrcV0,
            SrcU1 = srcU1 ?? SrcU1,
            SrcV1 = srcV1 ?? SrcV1,
            SubX = subX ?? SubX,
            SubY = subY ?? SubY,
        };

    /// <summary>Sets the per-placement free angle (degrees), display-normalized into (-180, 180].</summary>
    public Decal WithFreeAngle(double freeAngleDeg)
    {
        // The remainder keeps the sign. For example, -190 stays -190 here, then becomes 170 below.
        freeAngleDeg %= 360;
        // -180 becomes 180, which keeps the range half-open at (-180, 180].
        if (freeAngleDeg <= -180) freeAngleDeg += 360;
        // 540 reduces to 180 and stays there, because 180 is inside the range.
        if (freeAngleDeg > 180) freeAngleDeg -= 360;
        return new(this) { FreeAngleDeg = freeAngleDeg };
    }

    /// <summary>Sets or clears (null) the per-placement color tint.</summary>
    public Decal WithTint(uint? tintArgb) => new(this) { TintArgb = tintArgb };

    /// <summary>Attaches a designer text/photo decal's source PNG bytes and design-text fields.</summary>
    public Decal WithCustomContent(string pngBase64, string text, bool textOutline = true,
        bool textVertical = false, string textFont = null, bool? textBold = null, bool? textItalic = null,
        double? textLetterSpacing = null)
        => new(this)
        {
            CustomPngBase64 = pngBase64, Text = text, TextOutline = textOutline,
            TextVertical = textVertical,
            TextFont = textFont ?? TextFont,
            TextBold = textBold ?? TextBold,
            TextItalic = textItalic ?? TextItalic,
            TextLetterSpacing = textLetterSpacing ?? TextLetterSpacing,
        };

    /// <summary>Replaces the target list, keeping the current anchor when it is still listed,
    /// otherwise anchoring on the first entry.</summary>
    public Decal WithTargetParts(IReadOnlyList<string> targetPartIds)
    {
        // A null or empty list leaves the anchor null.
        string anchor = null;
        if (targetPartIds != null)
        {
            // The ids are compared ordinally. The first listed entry equal to the current anchor
            // keeps it.
            if (AnchorPartInstanceId != null)
                foreach (var item in targetPartIds)
                    if (item == AnchorPartInstanceId) { anchor = item; break; }
            // When the old anchor is not listed, the first entry becomes the anchor.
            if (anchor == null && targetPartIds.Count > 0) anchor = targetPartIds[0];
        }
        return WithAttachment(targetPartIds, anchor);
    }

    /// <summary>Sets the target parts and the explicit anchor part.</summary>
    public Decal WithAttachment(IReadOnlyList<string> targetPartIds, string anchorPartId)
        => new(this) { TargetPartInstanceIds = targetPartIds, AnchorPartInstanceId = anchorPartId };

    /// <summary>Sets the relative texture-repeat density (clamped to
    /// [<see cref="MinTextureScale"/>, <see cref="MaxTextureScale"/>]).</summary>
    public Decal WithTextureScale(double textureScale)
        => new(this) { TextureScale = Math.Clamp(textureScale, MinTextureScale, MaxTextureScale) };

    /// <summary>Sets the per-placement surface-shading flag.</summary>
    public Decal WithSurfaceShading(bool enabled) => new(this) { SurfaceShading = enabled };

    /// <summary>Controls whether the decal is clipped to its part's grid shape.</summary>
    public Decal WithClipToPartShape(bool enabled) => new(this) { ClipToPartShape = enabled };
}
