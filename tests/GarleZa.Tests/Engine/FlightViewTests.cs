using GarleZa.Core.Maths;
using GarleZa.Engine;

namespace GarleZa.Tests.Engine;

/// <summary>What the flight view draws (part 012) through the core logic below its visuals: the exhaust
/// trail's columns.</summary>
public sealed class FlightViewTests
{
    private static readonly Vec2D Down = new(0, -1);

    private static ExhaustTrailClusters.Outlet Outlet(int id, string vessel, double x, int previousLeader = -1, Vec2D? direction = null,
        double radius = 2) => new(id, vessel, new Vec2D(x, 0), direction ?? Down, radius, radius * 0.5, previousLeader);

    /// <summary>EngineVolumetricPlumeTrail.FlushEmitters: each frame the outlets of one craft firing the same way
    /// close together join into a column led by the widest; the leader each outlet remembers keeps a column
    /// together a little past the distance it formed at.</summary>
    [Fact]
    public void ExhaustOutletsJoinIntoColumnsAndStayJoinedAsTheyDriftApart()
    {
        int[] Roots(ExhaustTrailClusters.Outlet[] outlets)
        {
            var roots = new int[outlets.Length];
            ExhaustTrailClusters.Build(outlets, roots);
            return roots;
        }

        ExhaustTrailClusters.Outlet[] frame =
        [
            Outlet(1, "v1", 0), Outlet(2, "v1", 2.5, radius: 2.5), Outlet(3, "v1", 1, direction: new Vec2D(0, 1)), Outlet(4, "v2", 1),
        ];
        var roots = Roots(frame);
        Assert.Equal([1, 1, 2, 3], roots);
        var column = ExhaustTrailClusters.Measure(frame, roots, 1);
        Assert.InRange(column.Position.X, 1.25, 2.5); // weighted towards the wider outlet
        Assert.True(column.Radius >= 2.5 + (2.5 - column.Position.X));

        // Apart by 3.5: too far to join afresh, close enough to stay joined; at 4.5 they part.
        Assert.Equal([0, 1], Roots([Outlet(1, "v1", 0), Outlet(2, "v1", 3.5)]));
        Assert.Equal([1, 1], Roots([Outlet(1, "v1", 0, previousLeader: 2), Outlet(2, "v1", 3.5, previousLeader: 2)]));
        Assert.Equal([0, 1], Roots([Outlet(1, "v1", 0, previousLeader: 2), Outlet(2, "v1", 4.5, previousLeader: 2)]));
        // The remembered leader keeps leading even once its outlet is the narrower one.
        Assert.Equal([0, 0], Roots([Outlet(1, "v1", 0, previousLeader: 1), Outlet(2, "v1", 2, previousLeader: 1, radius: 2.5)]));
    }
}
