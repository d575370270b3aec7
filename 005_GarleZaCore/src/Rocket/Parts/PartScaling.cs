namespace GarleZa.Core.Rocket.Parts;

/// <summary>At which law each of a part's size-dependent quantities scales. The default is <see cref="PartScaleLaw.Area"/>
/// for every one (COR-001.9).</summary>
public sealed class PartScaling
{
    /// <summary>True when every quantity keeps the default law.</summary>
    public bool IsDefault =>
        Mass == PartScaleLaw.Area && Capacity == PartScaleLaw.Area && Torque == PartScaleLaw.Area &&
        Power == PartScaleLaw.Area && Generation == PartScaleLaw.Area && Lift == PartScaleLaw.Area;

    /// <summary>The law a part's rigid mass scales by.</summary>
    public PartScaleLaw Mass { get; init; } = PartScaleLaw.Area;

    /// <summary>The law a part's load-bearing capacity scales by.</summary>
    public PartScaleLaw Capacity { get; init; } = PartScaleLaw.Area;

    /// <summary>The law a part's torque scales by.</summary>
    public PartScaleLaw Torque { get; init; } = PartScaleLaw.Area;

    /// <summary>The law a part's power scales by.</summary>
    public PartScaleLaw Power { get; init; } = PartScaleLaw.Area;

    /// <summary>The law a part's generation scales by.</summary>
    public PartScaleLaw Generation { get; init; } = PartScaleLaw.Area;

    /// <summary>The law a part's body lift scales by.</summary>
    public PartScaleLaw Lift { get; init; } = PartScaleLaw.Area;
}
