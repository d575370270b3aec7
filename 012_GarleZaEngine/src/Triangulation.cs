using System;
using GarleZa.Core.Maths;

namespace GarleZa.Engine;

/// <summary>Emits the triangles of a triangle list (every three points one triangle), skipping
/// degenerate ones, which would only cost fill.</summary>
internal static class Triangulation
{
    public static void Triangulate(Vec2D[] triangles, Action<Vec2D, Vec2D, Vec2D> emit)
    {
        for (var i = 0; i + 2 < triangles.Length; i += 3)
        {
            Vec2D a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
            if (Math.Abs((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X)) <= 1e-12) continue;
            emit(a, b, c);
        }
    }
}
