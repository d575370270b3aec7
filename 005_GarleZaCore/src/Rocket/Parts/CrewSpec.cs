namespace GarleZa.Core.Rocket.Parts;

/// <summary>A crewed part: seats, crew at launch, life support and where the hatch and an open seat sit.</summary>
public sealed class CrewSpec
{
    /// <summary>Seats; at least 1.</summary>
    public int Capacity { get; init; } = 1;
    /// <summary>Crew aboard at launch; null fills every seat.</summary>
    public int? LaunchCount { get; init; }
    public double LifeSupportDrawKw { get; init; } = 0.02;
    /// <summary>Hatch offset from the part's centre, metres.</summary>
    public double HatchOffsetX { get; init; }
    public double HatchOffsetY { get; init; }
    /// <summary>True for an open seat (the astronaut sits visibly at the seat point).</summary>
    public bool OpenSeat { get; init; }
    public double SeatPointX { get; init; }
    public double SeatPointY { get; init; }
}
