using System.Numerics;

namespace GarleZa.Core.Maths;

/// <summary>
/// A pure affine 2D map. TransformVector applies only linearity; Project also applies Origin.
/// </summary>
public readonly record struct AffineView2D(Vec2D X, Vec2D Y, Vec2D Origin)
{
    /// <summary>
    /// X and Y are the images of the unit axes, e.g. (1,0) maps to X.
    /// </summary>
    public Vec2D TransformVector(Vec2D vector)
        => X * vector.X + Y * vector.Y;

    public Vec2D Project(Vec2D point)
        => Origin + TransformVector(point);

    /// <summary>Inverts the projection; returns false for singular or non-finite views.</summary>
    public bool TryUnproject(Vec2D screen, out Vec2D point)
    {
        point = default;
        // A zero determinant means X and Y are parallel, so no unique inverse exists.
        double determinant = X.X * Y.Y - Y.X * X.Y;
        if (determinant == 0.0 || !double.IsFinite(determinant)) return false;
        var delta = screen - Origin;
        var result = new Vec2D(
            (Y.Y * delta.X - Y.X * delta.Y) / determinant,
            (X.X * delta.Y - X.Y * delta.X) / determinant);
        // A tiny nonzero determinant can still overflow the quotient to infinity.
        if (!double.IsFinite(result.X) || !double.IsFinite(result.Y)) return false;
        point = result;
        return true;
    }
}
