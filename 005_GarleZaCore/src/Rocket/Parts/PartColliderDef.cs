using System.Collections.Generic;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Rocket.Parts;

/// <summary>
/// One part-local rectangle, in metres, game coordinate space: <c>X, Y</c> is the top-left corner,
/// and the rectangle extends <c>W</c> metres right and <c>H</c> metres down.
/// </summary>
public readonly record struct PartLocalRect(double X, double Y, double W, double H);

/// <summary>
/// One collider polygon, in metres, part-local game coordinates.
/// </summary>
public sealed class PartColliderPolygon
{
    /// <summary>
    /// This defaults to an empty array rather than null, so HasPolygons can read Count without a
    /// null check.
    /// </summary>
    public IReadOnlyList<Vec2D> Points { get; init; } = System.Array.Empty<Vec2D>();
}
