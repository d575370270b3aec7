/*
 * Draws the body's terrain outline as a closed polyline, sampling the surface radius at evenly
 * spaced angles around the full circle. Points are placed relative to WorldOrigin, which Refresh
 * updates together with the zoom before queuing a redraw.
 */
using System;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.UI
{
    /// <summary>Terrain polygon ring sampled from the body's surface radius.</summary>
    internal partial class BodyColliderOutline : Node2D
    {
        public CelestialBody Body;
        public Vec2D WorldOrigin;
        public double CameraZoom = 1;

        private const int MinimumSegments = 720;
        private const int MaximumSegments = 4096;

        public void Refresh(Vec2D worldOrigin, double cameraZoom)
        {
            WorldOrigin = worldOrigin;
            CameraZoom = cameraZoom;
            QueueRedraw();
        }

        public override void _Draw()
        {
            if (Body == null || Body.IsBarycenter || !Visible || CameraZoom <= 0)
                return;
            // Uses twice the authored sample count, kept between 720 and 4096. For example, 300
            // samples gives 600, which is raised to 720.
            int segments = Math.Clamp(Body.Terrain.AuthoredSampleCount * 2, MinimumSegments, MaximumSegments);
            var points = new Vector2[segments + 1];
            for (int i = 0; i <= segments; i++)
            {
                // The modulo makes the last point reuse angle 0, so the ring closes exactly onto
                // its first point.
                double angle = (double)(i % segments) / segments * Math.PI * 2;
                double radius = Body.SurfaceRadiusAt(angle);
                var p = new Vec2D(Math.Cos(angle) * radius, Math.Sin(angle) * radius) - WorldOrigin;
                points[i] = new Vector2((float)p.X, (float)p.Y);
            }
            // Keep the 1.5 screen-pixel rendered width independent of body/camera scale.
            DrawPolyline(points, Stroke, (float)(1.5 / CameraZoom), true);
        }

        /// <summary>
        /// A translucent green stroke shared by every instance.
        /// </summary>
        private static readonly Color Stroke = new Color(0.35f, 1, 0.75f, 0.9f);
    }
}
