using GarleZa.Core.Maths;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// A slot a <see cref="PartDef"/> exposes for other parts to snap into. The block
/// body owns its attach points in part-local bottom-origin Y-up design pixels, the same space as
/// <see cref="PartDef.TintMask"/>, <see cref="PartDef.TextureLitRef"/>, and the lamp and flame
/// overlays.
/// </summary>
public sealed class AttachmentPoint
{
    /// <summary>Stable slot name within the block.</summary>
    public string Id { get; init; } = "";

    /// <summary>The plug's anchor in the block's design pixels.</summary>
    public Vec2D Position { get; init; }

    /// <summary>Outward unit direction the plug projects along.</summary>
    public Vec2D Facing { get; init; }
}
