using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using GarleZa.Core.Bodies;

namespace GarleZa.Engine;

/// <summary>
/// Rings drawn as a swarm of bodies: each ring band of the body is a seeded field of particles on
/// Kepler orbits about the body (its gravity sets each particle's angular speed), seen through the
/// rings' tilt and rotation. Particles are a fixed number of screen pixels across, and only those
/// inside the cull rectangle are drawn, in one triangle batch.
/// </summary>
public static class SwarmArt
{
    private const int MaxParticlesPerBand = 1200;
    private const float ParticlePx = 1.6f;

    private sealed class Particles
    {
        public required double[] Radius;
        public required double[] Phase;
        public required float[] Shade;
    }

    private static readonly ConditionalWeakTable<BodyRingBand, Particles> Bands = new();
    private static readonly List<Vector2> Points = new();
    private static readonly List<Color> Colors = new();
    private static readonly List<int> Indices = new();

    /// <summary>
    /// Draws the body's ring swarm into the canvas item: <paramref name="centre"/> and
    /// <paramref name="outerRadius"/> (the outer edge of the last band) in the canvas's units,
    /// <paramref name="pixelsPerUnit"/> its zoom. True when something moving was drawn, so the
    /// caller repaints next frame.
    /// </summary>
    public static bool Draw(Rid canvas, CelestialBody body, Vector2 centre, double outerRadius,
        double pixelsPerUnit, double simulationTime, Rect2 cull)
    {
        BodyRings? rings = body.Appearance.Rings;
        if (rings?.Bands is not { Count: > 0 } bands || !(outerRadius > 0) || !(pixelsPerUnit > 0)) return false;
        // Canvas units a body radius.
        double unit = outerRadius / bands[^1].OuterRadiusFraction;
        double squash = rings.TiltSquash;
        double cos = Math.Cos(rings.RotationRad), sin = Math.Sin(rings.RotationRad);
        float half = (float)(ParticlePx * 0.5 / pixelsPerUnit);
        Points.Clear();
        Colors.Clear();
        Indices.Clear();
        foreach (BodyRingBand band in bands)
        {
            Particles particles = Bands.GetValue(band, Seed);
            Color tint = PlanetVisual.ColorFromAARRGGBB(band.Color);
            float alpha = (float)(band.Alpha * rings.Opacity);
            for (int i = 0; i < particles.Radius.Length; i++)
            {
                double r = particles.Radius[i];
                // Kepler: ω = √(μ / r³), with r in metres.
                double metres = r * body.Radius;
                double omega = body.Mu > 0 && metres > 0 ? Math.Sqrt(body.Mu / (metres * metres * metres)) : 0;
                double angle = particles.Phase[i] + omega * simulationTime;
                double x = Math.Cos(angle) * r * unit, y = Math.Sin(angle) * r * unit * squash;
                var p = new Vector2(centre.X + (float)(x * cos - y * sin), centre.Y + (float)(x * sin + y * cos));
                if (!cull.HasPoint(p)) continue;
                Color c = tint * particles.Shade[i];
                c.A = alpha;
                int start = Points.Count;
                Points.Add(p + new Vector2(-half, -half));
                Points.Add(p + new Vector2(half, -half));
                Points.Add(p + new Vector2(half, half));
                Points.Add(p + new Vector2(-half, half));
                for (int k = 0; k < 4; k++) Colors.Add(c);
                Indices.Add(start); Indices.Add(start + 1); Indices.Add(start + 2);
                Indices.Add(start); Indices.Add(start + 2); Indices.Add(start + 3);
            }
        }
        if (Indices.Count == 0) return false;
        RenderingServer.CanvasItemAddTriangleArray(canvas, Indices.ToArray(), Points.ToArray(), Colors.ToArray());
        return true;
    }

    /// <summary>The band's particles: as many as its width and opacity earn, radii spread over the band
    /// (bunched into ringlets as the band asks), phases and shades from its seed.</summary>
    private static Particles Seed(BodyRingBand band)
    {
        double inner = Math.Min(band.InnerRadiusFraction, band.OuterRadiusFraction);
        double outer = Math.Max(band.InnerRadiusFraction, band.OuterRadiusFraction);
        int count = (int)Math.Clamp((outer - inner) * 1500 * Math.Clamp(band.Alpha, 0.05, 1), 16, MaxParticlesPerBand);
        var random = new Random(band.Seed);
        var particles = new Particles { Radius = new double[count], Phase = new double[count], Shade = new float[count] };
        double ringletScale = Math.Clamp(band.RingletScale, BodyRingBand.MinimumRingletScale, BodyRingBand.MaximumRingletScale);
        for (int i = 0; i < count; i++)
        {
            double t = random.NextDouble();
            // Ringlets pull particles towards evenly spaced lanes.
            double lanes = 12 / ringletScale;
            double lane = Math.Round(t * lanes) / lanes;
            t += (lane - t) * Math.Clamp(band.Ringlets, 0, 1) * random.NextDouble();
            particles.Radius[i] = inner + (outer - inner) * Math.Clamp(t, 0, 1);
            particles.Phase[i] = random.NextDouble() * Math.Tau;
            particles.Shade[i] = 0.7f + 0.3f * (float)random.NextDouble();
        }
        return particles;
    }
}
