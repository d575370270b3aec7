/*
 * Draws the atmosphere's top boundary around a body as a polyline, in coordinates relative to
 * WorldOrigin. Refresh updates the origin and zoom and queues a redraw. When the origin is far
 * from the body centre, _Draw samples only the arc facing it and sets the segment count from the
 * curve's length on screen.
 */
using System;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.UI
{
    /// <summary>Nonphysical atmosphere/space boundary drawn above the authored body outline.</summary>
    internal partial class BodyAtmosphereTopOutline : Node2D
    {
        public CelestialBody Body;
        public Vec2D WorldOrigin;
        public double CameraZoom = 1;

        private const double SegmentPx = 6.0;
        private const int MinimumSegments = 64;
        private const int MaximumSegments = 4096;
        private const double StrokePx = 1.5;
        private const float StrokeAlpha = 0.80f;

        public void Refresh(Vec2D worldOrigin, double cameraZoom)
        {
            WorldOrigin = worldOrigin;
            CameraZoom = cameraZoom;
            QueueRedraw();
        }

        public override void _Draw()
        {
            // Barycenters, hidden nodes, bodies without an atmosphere and non-positive zoom draw
            // nothing.
            if (Body == null || Body.IsBarycenter || !Visible || CameraZoom <= 0)
                return;
            double top = Body.AtmosphereTopAltitude;
            if (top <= 0)
                return;
            // When Gas is present, the ring follows the surface radius at each angle plus the top
            // altitude. Otherwise it is a circle at Radius plus top.
            bool extended = Body.Gas != null;
            double nominalRadius = Body.Radius + top;
            // Half the viewport diagonal, converted into world units.
            double visibleRadius = 0.5 * GetViewportRect().Size.Length() / CameraZoom;
            double originDistance = WorldOrigin.Length;
            // A plain circle whose radius differs from the origin distance by more than the
            // visible radius is skipped entirely.
            if (!extended && Math.Abs(originDistance - nominalRadius) > visibleRadius)
                return;
            double start = 0, arc = Math.PI * 2;
            if (originDistance > visibleRadius)
            {
                // A 12-pixel margin, expressed as an angle at the ring's radius, so the arc
                // reaches a little past what can be seen.
                double margin = 12.0 / (nominalRadius * CameraZoom);
                // Because originDistance is larger than visibleRadius here, the Asin argument
                // stays below 1. A half-angle of π or more keeps the full circle.
                double half = Math.Asin(visibleRadius / originDistance) + margin;
                if (half < Math.PI)
                {
                    arc = 2 * half;
                    // The arc is centred on the direction from the body centre to WorldOrigin.
                    start = Math.Atan2(WorldOrigin.Y, WorldOrigin.X) - half;
                }
            }
            // At Body zoom the curve is macroscopic; dense sampling keeps it smooth.
            int segments = (int)Math.Clamp(Math.Ceiling(
                arc * nominalRadius * CameraZoom / SegmentPx), MinimumSegments, MaximumSegments);
            var points = new Vector2[segments + 1];
            for (int i = 0; i <= segments; i++)
            {
                double angle = start + arc * i / segments;
                double r = (extended ? Body.SurfaceRadiusAt(Angles.WrapPi(angle)) : Body.Radius) + top;
                Vec2D p = new Vec2D(Math.Cos(angle) * r, Math.Sin(angle) * r) - WorldOrigin;
                points[i] = new Vector2((float)p.X, (float)p.Y);
            }
            DrawPolyline(points, AppTheme.WithA(AppTheme.DimOnArtwork, StrokeAlpha),
                (float)(StrokePx / CameraZoom), true);
        }
    }
}
