using GarleZa.Core.Maths;

namespace GarleZa.Tests.Core;

public class MathsTests
{
    [Fact]
    public void DeterministicFunctionsAgreeWithTheLibraryToTheLastBits()
    {
        // Within a few units in the last place of what the platform library gives; Pow goes
        // through Exp(y·Log x), which scales Log's last-place error by y·Log x.
        static void Close(double expected, double actual, double places = 1e-15) =>
            Assert.Equal(expected, actual, Math.Max(Math.Abs(expected), 1.0) * places);
        for (var x = -40.0; x <= 40.0; x += 0.37)
        {
            Close(Math.Sin(x), DeterministicMath.Sin(x));
            Close(Math.Cos(x), DeterministicMath.Cos(x));
            Close(Math.Atan2(x, 3.0 - x), DeterministicMath.Atan2(x, 3.0 - x));
            Close(1.0, DeterministicMath.Exp(x) / Math.Exp(x));
            var positive = Math.Abs(x) + 1e-3;
            Close(Math.Log(positive), DeterministicMath.Log(positive));
            Close(1.0, DeterministicMath.Pow(positive, 2.5) / Math.Pow(positive, 2.5), 1e-14);
            Close(Math.Cbrt(x), DeterministicMath.Cbrt(x));
            Close(Math.Asin(x / 40), DeterministicMath.Asin(x / 40));
        }
        Assert.Equal(1.0, DeterministicMath.Sin(1e6) / Math.Sin(1e6), 12);
    }

    [Fact]
    public void ExactCasesAndSpecialValuesFollowIeee()
    {
        Assert.Equal(3.0, DeterministicMath.Log10(1000));
        Assert.Equal(-2.0, DeterministicMath.Log10(0.01));
        Assert.Equal(10.0, DeterministicMath.Log2(1024));
        Assert.Equal(1e10, DeterministicMath.Pow(10, 10));
        Assert.Equal(3.0, DeterministicMath.Cbrt(27));
        Assert.Equal(-8.0, DeterministicMath.Pow(-2, 3));
        Assert.True(double.IsNaN(DeterministicMath.Pow(-2, 0.5)));
        Assert.Equal(double.PositiveInfinity, DeterministicMath.Pow(0, -1));
        Assert.Equal(1.0, DeterministicMath.Pow(double.NaN, 0));
        Assert.Equal(double.NegativeInfinity, DeterministicMath.Log(0));
        Assert.True(double.IsNaN(DeterministicMath.Log(-1)));
        Assert.Equal(0.0, DeterministicMath.Exp(-1000));
        Assert.Equal(Math.PI, DeterministicMath.Atan2(0.0, -1.0));
    }

    [Fact]
    public void DiscClippedByHalfPlanesMeasuresTheRightPiece()
    {
        const double r = 2.0;
        // The upper half: area πr²/2, centroid 4r/3π above the centre.
        var half = CircleHalfPlaneClip.Measure(r, new Vec2D(0, 1), 0.0, new Vec2D(0, 1), 5.0);
        Assert.Equal(Math.PI * r * r / 2, half.Area, 12);
        Assert.Equal(4 * r / (3 * Math.PI), half.Centroid.Y, 12);
        Assert.Equal(0.0, half.Centroid.X, 12);

        // A square of side 2 well inside the disc is measured as the square itself.
        ReadOnlySpan<CircleHalfPlaneClip.Plane> square =
        [
            new(new Vec2D(1, 0), 1), new(new Vec2D(-1, 0), 1), new(new Vec2D(0, 1), 1), new(new Vec2D(0, -1), 1),
        ];
        var inner = CircleHalfPlaneClip.Measure(10.0, square);
        Assert.Equal(4.0, inner.Area, 12);
        Assert.Equal(8.0 / 3.0, inner.SecondMoment, 12);

        // Planes that leave nothing of the disc.
        Assert.Equal(0.0, CircleHalfPlaneClip.Measure(r, new Vec2D(1, 0), -3.0, new Vec2D(0, 1), 0.0).Area);
    }
}
