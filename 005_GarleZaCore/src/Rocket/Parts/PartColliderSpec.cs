/*
 * Holds a part's collider as a list of polygons and tells whether any polygon has at least three
 * points.
 */
using System;
using System.Collections.Generic;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Rocket.Parts;

public sealed class PartColliderSpec
{
    public bool HasGeometry
    {
        get
        {
            // The default empty polygon list yields false.
            foreach (var polygon in Polygons)
                if (polygon.Points.Count >= 3)
                    return true;
            return false;
        }
    }

    public IReadOnlyList<PartColliderPolygon> Polygons { get; init; } =
        Array.Empty<PartColliderPolygon>();
}
