using System;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Engine;

/// <summary>
/// One layer of a body's haze: a translucent annulus between two radii, learned entirely from the
/// <see cref="BodyHazeLayer"/>. The annulus has three radial rows (base, mid, top); only the mid row
/// is opaque, so the layer fades to nothing toward both its base and its top, and a per-arc noise
/// modulates its opacity along the span.
///
/// <para><b>Build-once keying.</b> The annulus is a pure function of the snapped camera angle, the
/// visible half span and the layer's wind phase. It is rebuilt only when one of those crosses to the
/// next step, so it never redraws between rebuilds. Rebuild cost is linear in arc samples.</para>
/// </summary>
public partial class AtmosphericHazeVisual : Node2D
{
    /// <summary>Arcs per annulus across the visible span.</summary>
    private const int Segments = 96;

    /// <summary>Vertex rows per arc: base, mid and top radius.</summary>
    private const int RadialRows = 3;

    /// <summary>
    /// 97 arcs times 3 rows gives 291 slots. Rebuild writes arc * 3 + row, so the last write lands
    /// on slot 290.
    /// </summary>
    private readonly Vector2[] _vertices = new Vector2[(Segments + 1) * RadialRows];
    private readonly Color[] _colors = new Color[(Segments + 1) * RadialRows];

    /// <summary>The annulus's anchor: the mid-radius point at the snapped centre angle, in the
    /// BODY-LOCAL frame. Vertices are stored relative to it. Meaningful only once built.</summary>
    public Vec2D AnchorBodyLocal { get; private set; }

    /// <summary>Angular snap of the last build. The camera angle advances every drift frame, so the
    /// annulus cannot stay keyed to it; this steps it to the next boundary.</summary>
    private int _lastAngleBucket = int.MinValue;

    /// <summary>The phase the last rebuild was drawn at, so the annulus re-draws only when the cloud has
    /// actually moved on a whole step, not on every camera frame.</summary>
    private int _lastPhaseBucket = int.MinValue;
    /// <summary>
    /// NaN fails the tolerance test below, so the first SetView always rebuilds.
    /// </summary>
    private double _lastHalfAngle = double.NaN;

    private CelestialBody _body;
    private BodyHazeLayer _haze;
    private Color _tint;
    private int _seed;

    /// <summary>Binds the layer to its body and forces the next view to rebuild.</summary>
    public void Configure(CelestialBody body, BodyHazeLayer haze, Color tint, int seed)
    {
        _body = body;
        _haze = haze;
        _tint = tint;
        _seed = seed;
        // Clears the angle key so the next SetView is expected to rebuild with the new body and
        // layer.
        _lastAngleBucket = int.MinValue;
    }

    /// <summary>
    /// From the camera angle and the visible half span, build the annulus for the snapped view:
    /// centred on the snapped angle, reaching the visible half span either way.
    /// <paramref name="simulationTime"/> drives the wind phase, stepped in sixteenths.
    /// </summary>
    public void SetView(double cameraAngle, double visibleHalfSpanMetres, double simulationTime)
    {
        double mid = (_haze.BaseAltitudeMetres + _haze.TopAltitudeMetres) * 0.5;
        // Floored at 1 m so an empty or negative radius sum never reaches HalfAngle.
        double refRadius = Math.Max(_body.Radius + mid, 1.0);
        double halfAngle = AtmosphericHazeGeometry.HalfAngle(refRadius, visibleHalfSpanMetres);
        // Half an arc's width, floored so the division below never divides by zero. For example,
        // halfAngle 0.096 gives step 0.001, and camera angle 0.0125 snaps to bucket 12, centred at
        // 0.012.
        double angleStep = Math.Max(halfAngle / Segments, 1e-6);
        int angleBucket = (int)Math.Floor(cameraAngle / angleStep);
        int phaseBucket = AtmosphericHazeGeometry.PhaseBucket(
            _haze.WindMetresPerSecond, simulationTime, refRadius, halfAngle);
        // A rebuild is skipped only when all three keys match.
        if (_lastAngleBucket == angleBucket && _lastPhaseBucket == phaseBucket
            && Math.Abs(_lastHalfAngle - halfAngle) < 1e-6)
        {
            return;
        }
        _lastAngleBucket = angleBucket;
        _lastPhaseBucket = phaseBucket;
        _lastHalfAngle = halfAngle;
        // Phase bucket 37 becomes phase 2.3125: whole step 2, blend 0.3125.
        Rebuild(angleBucket * angleStep, halfAngle, phaseBucket / 16.0);
    }

    /// <summary>Renders the prebuilt annulus as one triangle array; nothing per call but the draw.</summary>
    public override void _Draw()
    {
        RenderingServer.CanvasItemAddTriangleArray(GetCanvasItem(), Indices, _vertices, _colors);
    }

    /// <summary>Lays the arc into the reusable buffers: three vertices per arc (base, mid, top), with
    /// opacity only on the mid row. Vertices sit relative to <see cref="AnchorBodyLocal"/>.</summary>
    private void Rebuild(double centreAngle, double halfAngle, double phase)
    {
        double meanRadius = _body.Radius + (_haze.BaseAltitudeMetres + _haze.TopAltitudeMetres) * 0.5;
        // Set before SetVertex, which subtracts this anchor from every vertex.
        AnchorBodyLocal = new Vec2D(
            Math.Cos(centreAngle) * meanRadius,
            Math.Sin(centreAngle) * meanRadius);

        double baseRadius = _body.Radius + _haze.BaseAltitudeMetres;
        double midRadius = meanRadius;
        double topRadius = _body.Radius + _haze.TopAltitudeMetres;

        for (int arc = 0; arc <= Segments; arc++)
        {
            double across = arc / (double)Segments;
            double angle = centreAngle - halfAngle + across * halfAngle * 2.0;
            double ux = Math.Cos(angle);
            double uy = Math.Sin(angle);

            // Noise on a lattice fixed to the body, one point per arc width, slid along by the
            // phase and blended between the two points either side, so the cloud drifts.
            double along = angle / (2.0 * Math.Max(halfAngle / Segments, 1e-6)) + phase;
            int lattice = (int)Math.Floor(along);
            double sample0 = Hash01(_seed, lattice, 7);
            double sample1 = Hash01(_seed, lattice + 1, 7);
            // Noise in [0, 1] maps to [1 - 0.45 * Grain, 1]. Grain 1 gives 0.55 to 1, and Grain 0
            // gives a steady 1.
            double sample = 1.0 - _haze.Grain * 0.45 + (sample0 + (sample1 - sample0) * (along - lattice)) * _haze.Grain * 0.45;

            float spanFade = SmoothEdge(across); // fade to 0 at both span ends — no hard cap lines
            // The alpha written to the buffer stays within [0, 1].
            float topAlpha = Mathf.Clamp(_haze.Opacity * (float)(sample * spanFade), 0f, 1f);

            // A stride of 3 must match RadialRows and the layout BuildIndices expects.
            int v = arc * 3;
            SetVertex(v + 0, ux, uy, baseRadius, 0f);
            SetVertex(v + 1, ux, uy, midRadius, topAlpha);
            SetVertex(v + 2, ux, uy, topRadius, 0f);
        }
        // The buffers change in place, so _Draw must be queued to show them.
        QueueRedraw();
    }

    private void SetVertex(int index, double ux, double uy, double radius, float alpha)
    {
        // Subtracting in double before narrowing keeps the floats near the annulus span, not the
        // body radius, so precision holds on large bodies.
        _vertices[index] = new Vector2(
            (float)(ux * radius - AnchorBodyLocal.X),
            (float)(uy * radius - AnchorBodyLocal.Y));
        _colors[index] = new Color(_tint.R, _tint.G, _tint.B, alpha);
    }

    /// <summary>A smoothstep fade over the outer eighth at each end of the span.
    /// Removes the visible hard line where the cloud span ends.</summary>
    private static float SmoothEdge(double t)
    {
        // At t = 0.0625 the edge is 0.5, which smoothsteps to 0.5. Between t = 0.125 and 0.875 it
        // stays at 1.
        double edge = Math.Min(t * 8.0, (1.0 - t) * 8.0);
        edge = Math.Clamp(edge, 0.0, 1.0);
        return (float)(edge * edge * (3.0 - 2.0 * edge));
    }

    /// <summary>Four triangles per segment (two per radial band), computed once.</summary>
    private static readonly int[] Indices = BuildIndices();

    private static int[] BuildIndices()
    {
        // 96 arcs times 12 indices gives 1152.
        var idx = new int[Segments * 2 * 3 * 2];
        for (int arc = 0; arc < Segments; arc++)
        {
            int v = arc * 3;
            int n = (arc + 1) * 3;
            int i = arc * 12;
            // The base-to-mid band uses two triangles.
            idx[i + 0] = v + 0; idx[i + 1] = n + 0; idx[i + 2] = n + 1;
            idx[i + 3] = v + 0; idx[i + 4] = n + 1; idx[i + 5] = v + 1;
            // The mid-to-top band uses two triangles.
            idx[i + 6] = v + 1; idx[i + 7] = n + 1; idx[i + 8] = n + 2;
            idx[i + 9] = v + 1; idx[i + 10] = n + 2; idx[i + 11] = v + 2;
        }
        return idx;
    }

    /// <summary>Deterministic per-lattice-point noise in [0, 1]: the same inputs always give the same
    /// value. An integer hash, so the result is portable.</summary>
    private static double Hash01(int seed, int x, int y)
    {
        uint h = unchecked((uint)(seed ^ (x * -1640531527) ^ (y * -2048144789)));
        h = (h ^ (h >> 16)) * 0x7feb352d;
        h = (h ^ (h >> 15)) * 0x846ca68b;
        h = h ^ (h >> 16);
        // Dividing by the full uint range keeps the result within [0, 1], both ends included.
        return h / (double)uint.MaxValue;
    }
}
