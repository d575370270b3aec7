using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Tests.Core;

public class MathsTests
{
    /// <summary>The ground things are placed on (LayeredTerrain.PlacementHeightAt, worked out with DeterministicMath
    /// so that every machine gets the same bits) is the ground drawn (HeightAt, with the platform's maths), to
    /// rounding: a sine layer and a mountain landmark.</summary>
    [Fact]
    public void PlacementGroundIsTheDrawnGroundOnEveryMachine()
    {
        var terrain = new LayeredTerrain(
            [new TerrainLayerDef { Shape = TerrainLayerShape.Waves, Repetitions = 12, HeightMetres = 2000, Seed = 3 }],
            [new TerrainFeatureDef { Shape = TerrainFeatureShape.Mountain, AngleRad = 1, WidthMetres = 300_000, HeightMetres = 4000 }],
            600_000);
        for (var angle = 0.0; angle < Math.Tau; angle += 0.01)
            Assert.Equal(terrain.HeightAt(angle), terrain.PlacementHeightAt(angle), 1e-9);
    }

    /// <summary>CircleHalfPlaneClip's two-plane Measure, as first written, forwarding to the span overload.</summary>
    [Fact]
    public void DiscClippedByHalfPlanesMeasuresTheRightPiece()
    {
        const double r = 2.0;
        // The upper half: area πr²/2, centroid 4r/3π above the centre.
        var half = CircleHalfPlaneClip.Measure(r, new Vec2D(0, 1), 0.0, new Vec2D(0, 1), 5.0);
        Assert.Equal(Math.PI * r * r / 2, half.Area, 12);
        Assert.Equal(4 * r / (3 * Math.PI), half.Centroid.Y, 12);
        Assert.Equal(0.0, half.Centroid.X, 12);

        // Planes that leave nothing of the disc.
        Assert.Equal(0.0, CircleHalfPlaneClip.Measure(r, new Vec2D(1, 0), -3.0, new Vec2D(0, 1), 0.0).Area);
    }
}
