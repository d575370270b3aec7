using GarleZa.Persistence;
using GarleZa.UI;

namespace GarleZa.Tests.UI;

/// <summary>The builder and part editor rules the screens' gestures rest on: when a press becomes a
/// drag, where a moved part snaps to, and how tall the tank slider may go.</summary>
public sealed class BuilderRuleTests
{
    [Fact]
    public void APressBecomesADragOnlyPastTheThreshold()
    {
        // The touch threshold follows the UI scale but never drops under the mouse's.
        Assert.Equal(6, BuilderPartDragGate.ThresholdPixels(false, 2.0));
        Assert.Equal(22, BuilderPartDragGate.ThresholdPixels(true, 2.0));
        Assert.Equal(6, BuilderPartDragGate.ThresholdPixels(true, 0.5));

        double touch = BuilderPartDragGate.ThresholdPixels(true, 1.0);
        Assert.False(BuilderPartDragGate.CrossedThreshold(7, 8, touch)); // a finger's wobble
        Assert.True(BuilderPartDragGate.CrossedThreshold(0, -11, touch)); // reaching it is enough
        Assert.True(BuilderPartDragGate.CrossedThreshold(0, 0, -1));

        // A pressed part moves only once its press became a drag.
        Assert.False(BuilderPartDragGate.CanMove(true, hasPendingPress: true, pendingPressBecameDrag: false));
        Assert.True(BuilderPartDragGate.CanMove(true, hasPendingPress: true, pendingPressBecameDrag: true));
        Assert.True(BuilderPartDragGate.CanMove(true, hasPendingPress: false, pendingPressBecameDrag: false));
        Assert.False(BuilderPartDragGate.CanMove(false, hasPendingPress: false, pendingPressBecameDrag: true));
    }

    [Fact]
    public void PlacementSnapsToTheChosenStepThenToANeighboursEdge()
    {
        // Corners in cells snap to the precision's step in metres: 1.26 cells = 0.252 m → 0.3 m.
        Assert.Equal(1, BuilderFinePlacement.SnapCornerCells(1.26, PlacementPrecision.Grid));
        Assert.Equal(1.5, BuilderFinePlacement.SnapCornerCells(1.26, PlacementPrecision.Tenth), 9);
        Assert.Equal(-1.0, BuilderFinePlacement.Snap(-0.75, 0.5)); // halves away from zero
        Assert.Equal(0.33, BuilderFinePlacement.Snap(0.33, 0));

        // An arrow nudge from off the lattice lands on the next point; from on it, one step on.
        Assert.Equal(0.3, BuilderFinePlacement.NudgeTarget(0.23, 1, 0.1), 9);
        Assert.Equal(0.4, BuilderFinePlacement.NudgeTarget(0.3, 1, 0.1), 9);
        Assert.Equal(0.2, BuilderFinePlacement.NudgeTarget(0.23, -1, 0.1), 9);
        Assert.Equal(0.231, BuilderFinePlacement.NudgeTarget(0.23, 1, 0), 9);

        // A 1 m box dropped at 0.03 snaps to 0, then the magnet pulls it flush against the
        // neighbour 5 cm away; with magnets off it stays on the grid.
        FineRect[] neighbour = [new(1.05, 0, 1, 1)];
        var (x, y) = BuilderFinePlacement.Solve(0.03, 0, 1, 1, 0.2, neighbour, 0.1);
        Assert.Equal(0.05, x, 9);
        Assert.Equal(0, y, 9);
        Assert.Equal((0.0, 0.0), BuilderFinePlacement.Solve(0.03, 0, 1, 1, 0.2, neighbour, 0.1, magnets: false));
        // A neighbour far above pulls nothing sideways.
        Assert.Equal((0.0, 0.0), BuilderFinePlacement.Solve(0.03, 0, 1, 1, 0.2, [new(1.05, 3, 1, 1)], 0.1));
        // At equal distance, abutting an edge beats lining up with one.
        Assert.Equal(0.05, BuilderFinePlacement.MagnetAxis(0, 1, [(-0.05, 0.3), (1.05, 2)], 0.1), 9);
    }

    [Fact]
    public void PartEditorMovesARectByItsSnappedCentre()
    {
        var rect = new GarleZa.Core.Rocket.Parts.PartLocalRect(0.25, 0, 0.3, 0.3);
        var moved = PartEditorGridSnap.MoveRectByCentre(rect, 0.12, 0, enabled: true);
        Assert.Equal(0.45, moved.X, 9); // centre 0.52 → 0.6
        Assert.Equal(0.05, moved.Y, 9); // centre 0.15 → 0.2
        Assert.Equal((0.3, 0.3), (moved.W, moved.H));
        Assert.Equal(0.37, PartEditorGridSnap.MoveRectByCentre(rect, 0.12, 0, enabled: false).X, 9);
        Assert.True(double.IsNaN(PartEditorGridSnap.Coordinate(double.NaN, true)));

        // The editor opens on the coarsest step that fits the part, or the session's step sized down.
        Assert.Equal(0.05, PartEditSnap.DefaultFor(0.07));
        Assert.Equal(0.01, PartEditSnap.DefaultFor(0.004));
        Assert.Equal(0.1, PartEditSnap.StepFor(0.2, 0.12));
        Assert.Equal(PartEditSnap.Free, PartEditSnap.StepFor(PartEditSnap.Free, 0.12));
        Assert.Equal(0.2, PartEditSnap.Next(PartEditSnap.Free));
    }

    [Fact]
    public void TankHeightLimitFollowsTheWidthCurve()
    {
        Assert.Equal(102, BuilderTankSizeLimits.HeightMaxForWidth(23));
        // A restored taller tank keeps its height on the slider, within the 200-cell cap.
        Assert.Equal(150, BuilderTankSizeLimits.HeightSliderMax(23, 150));
        Assert.Equal(200, BuilderTankSizeLimits.HeightSliderMax(23, 900));
    }

    [Fact]
    public void PartSearchListScrolledDownShowsOnlyTheLinesInView()
    {
        // Ten rows of 10 px; a 20 px view from 50 px holds rows 5 and 6 (PartSearchList reads First..First+Count).
        var layout = new PartSearchListLayout([new PartSearchListLayout.Section(10, 0)], 1, 10, 0);
        Assert.Equal((5, 2), layout.Visible(50, 20));
    }
}
