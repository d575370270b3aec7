namespace GarleZa.Core.Rocket.Parts;

/// <summary>The appearance settings a variant of a user part overrides (SPC-010.94). Any unset property keeps the
/// base's value.</summary>
public sealed class PartVariantLook
{
    /// <summary>Replaces the part's skin (SKL-001.2).</summary>
    public string? SkinId { get; init; }

    /// <summary>The multiply tint over the part's picture.</summary>
    public int? TintRgb { get; init; }

    /// <summary>The base texture style a variant picks when the base ships styles (TEXSTYLE-267.6).</summary>
    public string? BaseStyleId { get; init; }

    /// <summary>The markings style a variant picks (TEXSTYLE-256).</summary>
    public string? MarkingStyleId { get; init; }

    /// <summary>The surface style a variant picks (TEXSTYLE-256).</summary>
    public string? SurfaceStyleId { get; init; }

    /// <summary>True when nothing is overridden.</summary>
    public bool IsEmpty => SkinId is null && BaseStyleId is null
        && MarkingStyleId is null && SurfaceStyleId is null && TintRgb is null;
}
