using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

public static partial class EvaConstruction
{
    /// <summary>
    /// How far a deck leans from level (rad): the angle between its top edge and the local
    /// horizontal. The top edge joins the two corners farthest from the body's centre; corners
    /// are in world coordinates about the primary, in any order (the first four are read).
    /// </summary>
    internal static double DeckTilt(ReadOnlySpan<Vec2D> worldCorners)
    {
        int far = 0;
        for (int i = 1; i < 4; i++) if (worldCorners[i].Length > worldCorners[far].Length) far = i;
        int near = far == 0 ? 1 : 0;
        for (int i = 0; i < 4; i++) if (i != far && worldCorners[i].Length > worldCorners[near].Length) near = i;
        Vec2D edge = worldCorners[far] - worldCorners[near], radial = (worldCorners[far] + worldCorners[near]) * 0.5;
        double lengths = edge.Length * radial.Length;
        if (!(lengths > 0)) return 0.0;
        // A level edge is perpendicular to the radial, so its sine off level is the cosine between them.
        return Math.Asin(Math.Clamp(Math.Abs(edge.Dot(radial)) / lengths, 0d, 1d));
    }
}
