/*
 * Represents a planned route as two sampled trajectories, Coast and Flight, plus their drawn
 * points, and a null Burn selects Coast everywhere while a burn selects Flight. Arrival,
 * ArrivalMark and DrawnPath all follow that same choice, so Miss and MatchDeltaVelocity compare
 * the chosen trajectory with Destination at ArrivalTime. Static helpers find where a drawn path
 * enters a frame and its closest point there, and Thin caps stored node lists at MaxStoredNodes.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Orbit;

sealed record LagrangeRoute(double PlannedAt, LagrangeBurn? Burn, FlightNode[] Coast, FlightNode[] Flight,
    double ArrivalTime, OrbitState Destination, LagrangePass Pass, LagrangeDrawPoint[] CoastPath,
    LagrangeDrawPoint[] FlightPath)
{
    internal const int MaxStoredNodes = 256;

    private readonly string? note;
    private readonly LagrangeBurn? followUp;

    internal string? Note
    {
        get => note;
        init => note = value;
    }

    internal LagrangeBurn? FollowUp
    {
        get => followUp;
        init => followUp = value;
    }

    internal OrbitState Arrival => LagrangeFlightModel.Interpolate(Burn == null ? Coast : Flight, ArrivalTime);

    internal LagrangeDrawPoint ArrivalMark
    {
        get
        {
            var path = Burn == null ? CoastPath : FlightPath;
            // Scans backward for the last drawn point at or before ArrivalTime, allowing 1e-6 of
            // rounding; index 0 is the fallback, so an empty path throws.
            for (var i = path.Length - 1; i > 0; i--)
                if (path[i].Time <= ArrivalTime + 1e-6) return path[i];
            return path[0];
        }
    }

    internal LagrangeDrawPoint[] DrawnPath => Burn == null ? CoastPath : FlightPath;

    internal static int SphereEntryIndex(LagrangeDrawPoint[] path, string frameId)
    {
        // Starts at 1 because entry means a change from the previous point's frame, so a path
        // already inside the frame at index 0 yields -1 unless it leaves and re-enters.
        for (var i = 1; i < path.Length; i++)
            if (path[i].FrameId == frameId && path[i - 1].FrameId != frameId)
                return i;
        return -1;
    }

    internal static int LowestInSphere(LagrangeDrawPoint[] path, string frameId, int entry)
    {
        var best = entry;
        // Stops at the first point outside the frame, so only the run begun at entry is searched;
        // squared lengths avoid a square root and keep the same ordering.
        for (var index = entry + 1; index < path.Length && path[index].FrameId == frameId; index++)
            if (path[index].Relative.LengthSquared < path[best].Relative.LengthSquared)
                best = index;
        return best;
    }

    internal double Miss => (Arrival.Position - Destination.Position).Length;

    internal Vec2D MatchDeltaVelocity => Destination.Velocity - Arrival.Velocity;

    internal double FrameExtent(string frameId)
    {
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        void Grow(LagrangeDrawPoint[] path)
        {
            for (var index = 0; index < path.Length; index++)
            {
                if (path[index].FrameId != frameId) continue;
                var p = path[index].Relative;
                minX = Math.Min(minX, p.X);
                maxX = Math.Max(maxX, p.X);
                minY = Math.Min(minY, p.Y);
                maxY = Math.Max(maxY, p.Y);
            }
        }

        Grow(CoastPath);
        Grow(FlightPath);
        // With no point in the frame, maxX stays negative infinity and the extent is 0.
        return maxX < minX ? 0 : Math.Max(maxX - minX, maxY - minY);
    }

    internal Vec2D ExpectedVelocity(double time)
    {
        var burn = Burn;
        if (burn == null) return LagrangeFlightModel.Interpolate(Coast, time).Velocity;
        // Before the burn, the burn's delta-v is added to the coast velocity.
        return time < burn.Time
            ? LagrangeFlightModel.Interpolate(Coast, time).Velocity + burn.DeltaVelocity
            : LagrangeFlightModel.Interpolate(Flight, time).Velocity;
    }

    internal static FlightNode[] Thin(List<FlightNode> nodes)
    {
        if (nodes.Count <= MaxStoredNodes) return nodes.ToArray();
        var result = new FlightNode[MaxStoredNodes];
        for (var index = 0; index < MaxStoredNodes; index++)
            result[index] = nodes[(int)Math.Round((double)index * (nodes.Count - 1) / (MaxStoredNodes - 1))];
        return result;
    }
}

internal readonly record struct LagrangeDrawPoint(double Time, string FrameId, Vec2D Relative);

internal sealed record LagrangePass(double Time, double Distance, string FrameId, Vec2D VesselRelative,
    Vec2D PointRelative);
