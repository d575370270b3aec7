using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;

namespace GarleZa.Core.Navigation.Manual;

/// <summary>
/// One planned Manual transfer, in the shape the map screens draw: the departure and arrival,
/// the figures the transfer bar reads (the first burn's change and the total as it would be
/// flown), the path itself as a conic track, and the burn as a vector so the map can draw it
/// at the craft.
/// </summary>
public sealed class ManualTransfer
{
    /// <summary>The geometry this transfer serves.</summary>
    public required ManualGeometry Geometry { get; init; }

    /// <summary>Universal time of the maneuver node, at the craft's position.</summary>
    public required double DepartureTime { get; init; }

    /// <summary>Universal time the transfer reaches the target.</summary>
    public required double ArrivalTime { get; init; }

    /// <summary>The maneuver node's burn at the craft, in world space.</summary>
    public required Vec2D BurnDeltaV { get; init; }

    /// <summary>The bar's Maneuver figure: the departure burn's change.</summary>
    public required double StartDeltaV { get; init; }

    /// <summary>The bar's Arrival figure: the final change at the target.</summary>
    public required double EndDeltaV { get; init; }

    /// <summary>The bar's Total: the two as flown.</summary>
    public required double TotalDeltaV { get; init; }

    /// <summary>Efficiency of this transfer on cost, 1 for the ideal.</summary>
    public required double Efficiency { get; init; }

    /// <summary>The path from the departure to the arrival.</summary>
    public required ConicTrack Transfer { get; init; }

    /// <summary>The ejection, when the departure is refined against the craft's own escape.</summary>
    public Ejection? Ejection { get; init; }

    /// <summary>False where the search ran on coarse stand-ins.</summary>
    public required bool Exact { get; init; }

    /// <summary>True for a two-burn insertion: this change goes now, round the orbit before <see cref="ArrivalTime"/>.</summary>
    public bool Insertion { get; init; }
}
