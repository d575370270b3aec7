using GarleZa.Core.Maths;

namespace GarleZa.Core.Assets;

/// <summary>Outline, alpha mask and texture regions of a part's visual.</summary>
public sealed record VisualAlphaGeometry(
    Vec2D[] Hull,
    VisualAlphaGeometry.MaskData Mask,
    Vec2D[][] TextureRegions)
{
    /// <summary>Mask regions and holes, each with the side that is kept.</summary>
    public sealed record MaskData(
        Vec2D[][] Regions,
        bool[] KeepLeft,
        Vec2D[][] Holes,
        bool[] HoleKeepLeft);
}
