namespace GarleZa.Core.Rocket.Parts;

/// <summary>A size preset: the width and height it fixes, with its overrides.</summary>
public sealed class PartSizePreset
{
    /// <summary>The width in metres the preset fixes.</summary>
    public required double Width { get; init; }

    /// <summary>The height in metres the preset fixes.</summary>
    public required double Height { get; init; }

    /// <summary>The preset's raw JSON object, overlaid on the base (SPC-010.94.5).</summary>
    public string? OverridesJson { get; init; }

    /// <summary>The part as the preset builds it (SPC-010.94.5); see <see cref="PartVariant.Definition"/>.</summary>
    public PartDef? Definition { get; init; }
}
