using System.Numerics;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;

namespace GarleZa.Net;

public sealed partial class RemoteMotion
{
    /// <summary>
    /// Whether a new piece could have been shed by this vessel at the snapshot time:
    /// it must lie within <see cref="SplitReachMetres"/> and
    /// <see cref="SplitSpeedMetresPerSecond"/> of where this vessel is drawn then.
    /// </summary>
    public bool CouldHaveShed(Vessel piece, double snapshotTime, out double distance)
    {
        distance = double.PositiveInfinity;
        // The history must begin before the snapshot, and TryPoseAt refuses times more than 0.25 s
        // past the newest record.
        if (Rails is not null || Resting || _count == 0 || At(_count - 1).Time >= snapshotTime
            || !TryPoseAt(snapshotTime, out var position, out var velocity, out _, out _)) return false;
        distance = (piece.State.PrecisePosition - position).Length;
        // Both the distance and the relative speed must fit for the piece to count as shed.
        return distance <= SplitReachMetres
            && (piece.State.Velocity - velocity).Length <= SplitSpeedMetresPerSecond;
    }
}
