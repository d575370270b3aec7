using GarleZa.Core.Maths;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace GarleZa.Core.Bodies;

/// <summary>Generates the intersection of the water mask with a culled flat snap piece.</summary>
internal static class WaterMapLandGeometry
{
    private const int CoastSubdivisions = 8;
    private const double IsocontourTieBreak = 1e-7;

    /// <summary>
    /// Extraction runs once per field, and entries go away when the field is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<WaterMap2D, MaterialBoundary2D[]> Contours = new();

    internal static MaterialBoundary2D[] Build(WaterMapProjection map, double extent)
    {
        // The contour lives in atlas space; geometry is a rigid transform plus plate nudges.
        WaterMap2D field = map.Field;
        int width = field.Width;
        double step = map.MetresPerPixel;
        double cosine = Math.Cos(map.RotationRad), sine = Math.Sin(map.RotationRad);
        // Vertices snap to pixel centres when extraction produced them. Rotating those reals
        // by 90 or 45 degrees adds few-ulp drift, putting one shared corner at two positions
        // and splitting the ring. Transforming the integers carries the exact same drift.
        Vec2D Transform(Vec2D p)
        {
            // The pixel-frame centre (width-1)/2 becomes the origin. Points beyond the texel range
            // snap to ±extent, so rim pieces reach the plate edge.
            double x = (p.X - (width - 1) * .5) * step, y = (p.Y - (width - 1) * .5) * step;
            if (p.X < 0) x = -extent; else if (p.X > width - 1) x = extent;
            if (p.Y < 0) y = -extent; else if (p.Y > width - 1) y = extent;
            return new Vec2D(x * cosine - y * sine, x * sine + y * cosine);
        }

        MaterialBoundary2D[] cached = Contours.GetValue(field, BuildPixels)!;
        // Clone before overwriting elements, or the cached pixel-frame contour would be replaced
        // by this map's transformed one.
        var result = (MaterialBoundary2D[])cached.Clone();
        for (int i = 0; i < result.Length; i++)
        {
            MaterialBoundary2D piece = result[i];
            Vec2D a = Transform(piece.A), b = Transform(piece.B);
            Vec2D edge = b - a;
            // The normal is the right-hand perpendicular of A→B, so it follows the winding
            // produced by extraction.
            result[i] = new MaterialBoundary2D(a, b, new Vec2D(edge.Y, -edge.X).Normalized(),
                piece.Kind);
        }
        return result;
    }

    /// <summary>Pixel-centre frame: texel <c>i</c> sits at texture coordinate <c>i</c>.</summary>
    private static MaterialBoundary2D[] BuildPixels(WaterMap2D field)
    {
        int width = field.Width;
        Vec2D SnapToContour(Vec2D point)
        {
            double value = Sample(point);
            // The atlas disc's rim contour is resampled by the GPU's linear filter, which shapes
            // it differently from this polygon. A point still over land out there is wet
            // displaced depth, not petrified rim (the disc case below is a different story:
            // essentially dry, where the rim texel's coverage-weighted -.5 belongs to the body).
            if (point.X < 0 || point.Y < 0 || point.X > width - 1 || point.Y > width - 1)
                if (Math.Abs(value) > 4e-7) return point;
            // At most two Newton passes, each moving the point at most 0.125 texel.
            for (int pass = 0; pass < 2 && Math.Abs(value) > 1e-14; pass++, value = Sample(point))
            {
                // Central differences with h = 1/1024 compute (f(+h) - f(-h)) / (2h), hence the
                // factor 512.
                Vec2D gradient = new((Sample(point + new Vec2D(1.0 / 1024, 0)) -
                    Sample(point - new Vec2D(1.0 / 1024, 0))) * 512,
                    (Sample(point + new Vec2D(0, 1.0 / 1024)) -
                    Sample(point - new Vec2D(0, 1.0 / 1024))) * 512);
                // A flat field gives no direction to step, so the point stays where it is.
                if (gradient.LengthSquared < 1e-16) break;
                // One Newton step, clamped as a whole: per-axis clamps would bend the step
                // diagonally off the contour wherever the two gradient components differ.
                Vec2D step = gradient * (value / gradient.LengthSquared);
                double magnitude = step.Length;
                point -= step * Math.Min(1, .125 / Math.Max(magnitude, 1e-15));
            }
            return point;
        }
        double Sample(Vec2D point)
        {
            // Both axes divide by width, so the field is treated as square.
            return field.NormalizedAt((point.X + .5) / width, (point.Y + .5) / width);
        }
        double Density(double x, double y)
        {
            // Density is 0 outside the field. Inside it is 0.5 - n/2 plus the tie-break, the same
            // formula used for interior nodes.
            if (x < 0 || y < 0 || x > width - 1 || y > width - 1) return 0;
            return .5 - field.NormalizedAt((x + .5) / width, (y + .5) / width) * .5 +
                IsocontourTieBreak;
        }
        // Neighbourhoods of all-land or all-water cells produce no pieces.
        bool UniformNeighbourhood(int x, int y)
        {
            // Texels off the field count as land. The scan covers x-1..x+2, one texel beyond each
            // side of the cell.
            bool water = (uint)x < width && (uint)y < width &&
                field.Samples[y * width + x] >= 128;
            for (int row = y - 1; row <= y + 2; row++)
            for (int column = x - 1; column <= x + 2; column++)
                if (((uint)column < width && (uint)row < width &&
                     field.Samples[row * width + column] >= 128) != water)
                    return false;
            return true;
        }
        var pieces = new List<MaterialBoundary2D>();
        Span<double> corners = stackalloc double[(CoastSubdivisions + 1) * (CoastSubdivisions + 1)];
        // Starting at -1 includes the cells that straddle the field's first row and column.
        for (int cellY = -1; cellY < width; cellY++)
        for (int cellX = -1; cellX < width; cellX++)
        {
            if (UniformNeighbourhood(cellX, cellY)) continue;
            // Cells truncated by the disc rim keep the linear corners: the atlas shader's
            // rim contour is linearly filtered too, and a fine contour there would exile
            // its dry fragments onto a waterless plate.
            if (cellX >= 0 && cellY >= 0 && cellX < width - 1 && cellY < width - 1)
            {
                field.SampleCell(cellX, cellY, CoastSubdivisions, corners);
                // Same sign convention and tie-break as Density, per subdivision node.
                for (int i = 0; i < corners.Length; i++)
                    corners[i] = .5 - corners[i] * .5 + IsocontourTieBreak;
            }
            else
                for (int row = 0; row <= CoastSubdivisions; row++)
                for (int column = 0; column <= CoastSubdivisions; column++)
                    corners[row * (CoastSubdivisions + 1) + column] =
                        Density(cellX + column / (double)CoastSubdivisions,
                            cellY + row / (double)CoastSubdivisions);
            // Subdivide exactly at texel lines so no adjacent cell owns the same straight edge.
            for (int row = 0; row < CoastSubdivisions; row++)
            for (int column = 0; column < CoastSubdivisions; column++)
            {
                double xX = cellX + column / (double)CoastSubdivisions;
                double zX = cellY + row / (double)CoastSubdivisions;
                MaterialContour2D.AddCell(pieces, xX, zX, 1.0 / CoastSubdivisions,
                    corners[row * (CoastSubdivisions + 1) + column],
                    corners[row * (CoastSubdivisions + 1) + column + 1],
                    corners[(row + 1) * (CoastSubdivisions + 1) + column + 1],
                    corners[(row + 1) * (CoastSubdivisions + 1) + column],
                    MaterialBoundaryKind.Surface);
            }
        }
        // The chaining tolerance is 1e-4 texel in this pixel frame.
        MaterialBoundary2D[] ordered = MaterialBoundaryChain.Order(pieces.ToArray(), 1e-4);
        Vec2D previousEnd = default;
        Vec2D previousSnapped = default;
        for (int i = 0; i < ordered.Length; i++)
        {
            MaterialBoundary2D piece = ordered[i];
            // After the first chain sample the exact shared endpoint cannot also move when the
            // previous sample moved it to another root.
            Vec2D start = i > 0 && piece.A.Equals(previousEnd) ? previousSnapped :
                SnapToContour(piece.A);
            // Each end is snapped on its own. The next piece reuses the snapped point when its
            // start matches this unsnapped end.
            Vec2D end = SnapToContour(piece.B);
            ordered[i] = new MaterialBoundary2D(start, end, piece.Normal, piece.Kind);
            // Keep the unsnapped end, because the next piece's A is compared against extraction
            // output, not against snapped points.
            previousEnd = piece.B;
            previousSnapped = end;
        }
        return ordered;
    }
}
