/*
 * Gathers the inputs of a manual transfer plan: geometry, mode, current time, the craft's conic
 * and the origin body, plus optional origin, parent and target data. RefineEjection defaults to
 * true and TargetValidUntil to positive infinity.
 */
using GarleZa.Core.Sim;

namespace GarleZa.Core.Navigation.Manual;

public sealed class ManualTransferRequest
{
    public required ManualGeometry Geometry { get; init; }
    public required ManualTransferMode Mode { get; init; }
    public required double Now { get; init; }
    public required ConicTrack Craft { get; init; }
    public required ManualBody OriginBody { get; init; }
    public ConicTrack OriginTrack { get; init; }
    public ManualBody ParentBody { get; init; }
    public ConicTrack Target { get; init; }
    /// <summary>
    /// Nullable, so a request can omit the target body entirely.
    /// </summary>
    public ManualBody? TargetBody { get; init; }
    public double TargetAltitude { get; init; }
    public bool RefineEjection { get; init; } = true;
    public double TargetValidUntil { get; init; } = double.PositiveInfinity;
}
