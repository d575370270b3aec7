using System;
using System.Collections.Generic;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Core.Sim;

/// <summary>One hull measured in an anchor's tangent/outward frame. Kinematic locomotion and structural seating share this coordinate grammar, but
/// keeping it separate prevents a drive from becoming a load-bearing contact.</summary>
public sealed class SurfaceHullSpan
{
    /// <summary>Infinite endpoints are the empty marker and deliberately fail every shape test.</summary>
    public double MinTangent = double.PositiveInfinity;

    /// <summary>
    /// The infinite starting bounds mean the first included point replaces all four through Min and
    /// Max.
    /// </summary>
    public double MaxTangent = double.NegativeInfinity;

    public double MinOutward = double.PositiveInfinity;

    public double MaxOutward = double.NegativeInfinity;

    /// <summary>
    /// Checking one bound is enough, because every private Include moves all four bounds together.
    /// </summary>
    public bool IsValid => double.IsFinite(MinTangent);

    /// <summary>Leading/trailing width along the supplied facing. A stationary route supplies that vessel's ordinary outward tangent; a moving fleet uses
    /// its one campaign heading instead, so mixed nozzle noses do not move one another's pads sideways.</summary>
    public PadLaunchSpot.Span Along => new PadLaunchSpot.Span(MinTangent, MaxTangent);

    public static SurfaceHullSpan Of(Vessel vessel, Vec2D anchor, Vec2D tangent, Vec2D outward)
    {
        return Of(vessel, vessel.State.Position, vessel.State.Angle, anchor, tangent, outward);
    }

    public static SurfaceHullSpan Of(
        Vessel vessel,
        Vec2D position,
        double angle,
        Vec2D anchor,
        Vec2D tangent,
        Vec2D outward)
    {
        var span = new SurfaceHullSpan();
        span.Include(vessel, position, angle, anchor, tangent, outward);
        return span;
    }

    /// <summary>Collision polygons and wheels found at the supplied pose; the hull rectangle is only for a degenerate PartDef with no primitives.</summary>
    public void Include(Vessel vessel, Vec2D anchor, Vec2D tangent, Vec2D outward)
    {
        Include(vessel, vessel.State.Position, vessel.State.Angle, anchor, tangent, outward);
    }

    public void Include(
        Vessel vessel,
        Vec2D position,
        double angle,
        Vec2D anchor,
        Vec2D tangent,
        Vec2D outward)
    {
        List<VesselCollisionGeometry.WorldPolygon> polygons =
            VesselCollisionGeometry.BuildWorldPolygons(vessel, position, angle);
        bool includedPolygon = false;
        for (int polyIndex = 0; polyIndex < polygons.Count; polyIndex++)
        {
            VesselCollisionGeometry.WorldPolygon world = polygons[polyIndex];
            Vec2D[] vertices = world.Vertices;
            for (int vertIndex = 0; vertIndex < vertices.Length; vertIndex++)
            {
                // Vertices count with radius 0; the flag is set only when at least one vertex is
                // seen. A wheel polygon with no vertices therefore also gets the rectangle
                // fallback.
                Include(vertices[vertIndex], 0, anchor, tangent, outward);
                includedPolygon = true;
            }

            if (world.IsCircularWheel)
            {
                // A circle reaches radius along any unit direction, so the centre widens both axes
                // by the radius.
                Include(world.Center, world.Radius, anchor, tangent, outward);
            }
        }

        if (includedPolygon)
        {
            return;
        }

        double halfWidth = vessel.Width * 0.5;
        double halfHeight = vessel.Height * 0.5;
        // Corners go 0 (-w,-h), 1 (+w,-h), 2 (-w,+h), 3 (+w,+h), and are rotated about the given
        // position.
        for (int corner = 0; corner < 4; corner++)
        {
            Vec2D body = new Vec2D(
                corner % 2 == 0 ? -halfWidth : halfWidth,
                corner < 2 ? -halfHeight : halfHeight);
            Vec2D world = position + VesselCollisionGeometry.BodyLocalToWorld(body, angle);
            Include(world, 0, anchor, tangent, outward);
        }
    }

    public bool Near(SurfaceHullSpan other, double gapMetres)
    {
        // The inequalities are strict, so spans exactly gapMetres apart are not near. Example:
        // this tangent [0,10], other [12,15], gap 3 gives 12 < 13, so they are near. An invalid
        // span is never near.
        return IsValid && other.IsValid
                       && other.MaxTangent > MinTangent - gapMetres
                       && other.MinTangent < MaxTangent + gapMetres
                       && other.MaxOutward > MinOutward - gapMetres
                       && other.MinOutward < MaxOutward + gapMetres;
    }

    private void Include(
        Vec2D point,
        double radius,
        Vec2D anchor,
        Vec2D tangent,
        Vec2D outward)
    {
        Vec2D offset = point - anchor;
        // These dot products are metres only when tangent and outward are unit vectors. Longer
        // vectors scale the span.
        double tangentOffset = offset.X * tangent.X + offset.Y * tangent.Y;
        double outwardOffset = offset.X * outward.X + offset.Y * outward.Y;
        MinTangent = Math.Min(MinTangent, tangentOffset - radius);
        MaxTangent = Math.Max(MaxTangent, tangentOffset + radius);
        MinOutward = Math.Min(MinOutward, outwardOffset - radius);
        MaxOutward = Math.Max(MaxOutward, outwardOffset + radius);
    }
}
