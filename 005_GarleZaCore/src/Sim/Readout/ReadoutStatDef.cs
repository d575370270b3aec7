namespace GarleZa.Core.Sim.Readout;

/// <summary>
/// The catalog's entry for one stat: its short <c>Label</c>, the fuller <c>Name</c> and
/// <c>Description</c>, which <c>Group</c> it belongs to, and an <c>Example</c> value.
/// </summary>
public sealed record ReadoutStatDef(
    ReadoutStat Stat,
    string Id,
    string Label,
    string Name,
    string Description,
    ReadoutStatGroup Group,
    string Example);
