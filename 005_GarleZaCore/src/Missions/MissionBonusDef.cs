namespace GarleZa.Core.Missions;

/// <summary>An optional challenge within a mission.</summary>
public sealed class MissionBonusDef
{
    /// <summary>
    /// Id and Label are required. ResearchXp is 0 unless set.
    /// </summary>
    public required string Id { get; init; }
    public required string Label { get; init; }
    public required MissionObjective Objective { get; init; }
    public int ResearchXp { get; init; }
}
