namespace GarleZa.Core.Rocket.Parts;

/// <summary>One labelled variant of a part (SPC-010.94, FUN-005.8). A variant differs from the base only where its
/// <see cref="OverridesJson"/> names it.</summary>
public sealed class PartVariant
{
    /// <summary>The variant's key.</summary>
    public required string Key { get; init; }

    /// <summary>The name the editor's menu offers.</summary>
    public string? Name { get; init; }

    /// <summary>The choice's raw JSON object, overlaid on the base (SPC-010.94.5).</summary>
    public string? OverridesJson { get; init; }

    /// <summary>The part as the choice builds it (SPC-010.94.5): the base with the choice's overrides applied, or
    /// null where the base serves unchanged.</summary>
    public PartDef? Definition { get; init; }
}
