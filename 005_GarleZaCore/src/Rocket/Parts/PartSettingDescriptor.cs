namespace GarleZa.Core.Rocket.Parts;

/// <summary>One engine tuning the editor offers for a part, as data: which setting it is and, for the ones with a
/// range, that range (COR-001.14.4).</summary>
public sealed class PartSettingDescriptor
{
    /// <summary>The engine setting this descriptor drives.</summary>
    public required PartSettingTarget Target { get; init; }

    /// <summary>A per-row label override; null keeps the editor's own wording.</summary>
    public string? Label { get; init; }

    /// <summary>The inclusive lower end of the range a numeric setting is offered within, or null where the value has
    /// no explicit floor.</summary>
    public double? Min { get; init; }

    /// <summary>The inclusive upper end of the range a numeric setting is offered within, or null where it has none;
    /// see <see cref="Min"/>.</summary>
    public double? Max { get; init; }

    /// <summary>Whether the editor hides this setting's row.</summary>
    public bool Hidden { get; init; }
}
