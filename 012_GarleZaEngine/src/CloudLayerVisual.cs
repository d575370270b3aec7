using System;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Engine;

// One cloud deck drawn as an annulus segment around its body. The mesh is only
// a *tessellator*. Every shaping decision is delegated to the cloud shader and
// its noise textures: the mesh neither positions nor sizes a single cloud.
//
// `SetView` does the one thing per frame that is not free: it re-tessellates
// only when the camera has moved by more than one arc step, quantised so
// neighbouring frames reproduce the same vertices and the shader phases move
// continuously across a rebuild.
public partial class CloudLayerVisual : Node2D
{
    private static readonly StringName SnBaseColor = "base_color";
    private static readonly StringName SnClustering = "clustering";
    private static readonly StringName SnCoverage = "coverage";
    private static readonly StringName SnMorphology = "morphology";
    private static readonly StringName SnDetailNoise = "detail_noise";
    private static readonly StringName SnBroadPhase = "broad_phase";
    private static readonly StringName SnDetailPhase = "detail_phase";
    private static readonly StringName SnConvectivePhase = "convective_phase";
    private static readonly StringName SnWeatherPhase = "weather_phase";
    private static readonly StringName SnBroadRate = "broad_rate";
    private static readonly StringName SnDetailRate = "detail_rate";
    private static readonly StringName SnConvectiveRate = "convective_rate";
    private static readonly StringName SnWeatherRate = "weather_rate";
    private static readonly StringName SnEvolution = "evolution";
    private static readonly StringName SnRenewalPhase = "renewal_phase";
    private static readonly StringName SnTurbulence = "turbulence";
    private static readonly StringName SnOpacity = "opacity";
    private static readonly StringName SnSeed = "seed";
    private static readonly StringName SnShapeNoise = "shape_noise";
    private static readonly StringName SnTopColor = "top_color";
    private static readonly StringName SnVerticalCells = "vertical_cells";
    private static readonly StringName SnLightCentre = "light_centre";
    private static readonly StringName SnLightInvRadius = "light_inv_radius";
    private static readonly StringName SnLightLift = "light_lift";

    // Shared cloud resources, loaded on first use.
    private static readonly LazyResource<Shader> CloudShaderResource = new("res://assets/shaders/cloud_layer.gdshader");
    private static readonly LazyResource<Texture2D> ShapeNoiseResource = new("res://assets/shaders/cloud_shape_noise.tres");
    private static readonly LazyResource<Texture2D> DetailNoiseResource = new("res://assets/shaders/cloud_detail_noise.tres");
    private static Shader CloudShader => CloudShaderResource.Value;
    private static Texture2D ShapeNoise => ShapeNoiseResource.Value;
    private static Texture2D DetailNoise => DetailNoiseResource.Value;

    private const int Segments = 72;

    // Two radial rows bound every cell as a tall convex quad, and the shader
    // carries their interior.

    private const int RadialRows = 2;

    private CelestialBody _body = null!;
    private BodyCloudLayer _clouds = null!;
    private CloudLayerMotion _motion = null!;
    private ShaderMaterial _material = null!;
    private int _featureCells;
    private double _centreCell;
    private CloudLayerPhases _lastPhases;
    private bool _phasesWritten;

    // The vertex buffers are refilled in place on each rebuild. Only `Indices`
    // is static, because only it never changes.
    private readonly PlanetLightUniforms _light = new();
    private readonly Vector2[] _vertices = new Vector2[(Segments + 1) * 2];
    private readonly Vector2[] _uvs = new Vector2[(Segments + 1) * 2];
    private readonly Color[] _colors = new Color[(Segments + 1) * 2];
    private static readonly int[] Indices = BuildIndices();

    // `SetView` bails out while the camera stays inside one arc step; the
    // per-frame shader writes exist only when the motion phases themselves move.
    private int _lastAngleBucket = int.MinValue;
    private double _lastArcStep = double.NaN;

    // Point on the deck's orbit at the current tessellation centre, in
    // body-local metres; vertices are stored relative to it.
    public Vec2D AnchorBodyLocal { get; private set; }

    public CloudLayerVisual()
    {
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
    }

    // Tints arrive already resolved by the caller.
    public void Configure(CelestialBody body, BodyCloudLayer clouds,
                          Color topTint, Color baseTint, int seed)
    {
        _body = body;
        _clouds = clouds;
        // Resetting the bucket, step and phase flag forces the next `SetView` to rebuild the mesh
        // and rewrite every phase uniform for the new layer.
        _lastAngleBucket = int.MinValue;
        _phasesWritten = false;
        _lastArcStep = double.NaN;
        _motion = new CloudLayerMotion(body.Radius, clouds);
        _featureCells = _motion.FeatureCells;

        // Each layer owns its own material.
        _material = new ShaderMaterial { Shader = CloudShader };
        Material = _material;

        _material.SetShaderParameter(SnShapeNoise, ShapeNoise);
        _material.SetShaderParameter(SnDetailNoise, DetailNoise);
        _material.SetShaderParameter(SnTopColor, topTint);
        _material.SetShaderParameter(SnBaseColor, baseTint);
        _material.SetShaderParameter(SnCoverage, clouds.Coverage);
        _material.SetShaderParameter(SnClustering, clouds.Clustering);
        _material.SetShaderParameter(SnOpacity, clouds.Opacity);
        _material.SetShaderParameter(SnMorphology, Morphology(clouds.Style));
        // Example: a 3000 m span with 1000 m features gives 4 cells. The clamp holds the result to
        // 0.5–16.
        _material.SetShaderParameter(SnVerticalCells, (float)Math.Clamp((clouds.SpanMetres
            + clouds.FeatureHeightMetres) / clouds.FeatureHeightMetres, 0.5, 16.0));
        // Only the low 16 bits count, mapped onto 0–97. Seed 0xFFFF gives 97.
        _material.SetShaderParameter(SnSeed, ((seed & 0xFFFF) / 65535f) * 97f);
        // Four separate vectors rather than one interleaved array.
        _material.SetShaderParameter(SnBroadRate, new Vector2((float)_motion.BroadRateX, (float)_motion.BroadRateY));
        _material.SetShaderParameter(SnDetailRate, new Vector2((float)_motion.DetailRateX, (float)_motion.DetailRateY));
        _material.SetShaderParameter(SnConvectiveRate, new Vector2((float)_motion.ConvectiveRateX, (float)_motion.ConvectiveRateY));
        _material.SetShaderParameter(SnWeatherRate, new Vector2((float)_motion.WeatherRateX, (float)_motion.WeatherRateY));
        _material.SetShaderParameter(SnEvolution, clouds.Evolution);
        _material.SetShaderParameter(SnTurbulence, clouds.Turbulence);
        // The 1 m floor keeps the reciprocal finite for a zero or tiny radius.
        _material.SetShaderParameter(SnLightInvRadius, (float)(1.0 / Math.Max(body.Radius, 1.0)));
        _material.SetShaderParameter(SnLightLift, (float)BodyDayCycle.CloudLift(
            clouds.AltitudeMetres, body.Radius));
        _light.Reset();
    }

    public void SetLight(in BodyLightState light)
    {
        _light.Apply(_material, light, 0.0, -1f);
    }

    // ---------------------------------------------------------------- LOD shell

    // The mesh is rebuilt only when the camera leaves its current arc step.
    public void SetView(double cameraAngle, double visibleHalfSpanMetres, double simulationTime)
    {
        double altitude = _clouds.AltitudeMetres;
        // The 1 m floor keeps the division below finite. `Rebuild` recomputes the radius without
        // it.
        double orbitRadius = Math.Max(_body.Radius + altitude, 1.0);

        // Two and a half feature widths of margin cover the cell the camera
        // has just reached.
        double visibleAngle = Math.Min(Math.PI,
            (visibleHalfSpanMetres / 0.8 + _clouds.FeatureWidthMetres * 2.5) / orbitRadius);
        // The visible angle is spread over 70 of the 72 segments, leaving one spare step at each
        // end, because the centre snaps down to a multiple of `arcStep` and can trail the camera
        // by up to one step.
        double minimumStep = visibleAngle * 2.0 / 70.0;
        double arcStep = QuantizedArcStep(minimumStep);

        int bucket = (int)Math.Floor(cameraAngle / arcStep);
        // `_lastArcStep` starts as NaN, which never compares equal, so the first call after
        // `Configure` always rebuilds even when the bucket matches.
        if (bucket != _lastAngleBucket || _lastArcStep != arcStep)
        {
            _lastAngleBucket = bucket;
            _lastArcStep = arcStep;
            double halfAngle = arcStep * Segments * 0.5;
            // The 1e-9 tolerance absorbs rounding in `arcStep * Segments * 0.5`. A full ring has
            // no ends to fade.
            Rebuild(bucket * arcStep, halfAngle, halfAngle >= Math.PI - 1e-9);
        }

        CloudLayerPhases current = _motion.Evaluate(_centreCell, simulationTime);

        // Unchanged phases cost no shader write at all.
        if (_phasesWritten && current == _lastPhases)
        {
            return;
        }
        _lastPhases = current;
        // Without this flag, a first evaluation equal to the default `CloudLayerPhases` would be
        // skipped and the phase uniforms never written.
        _phasesWritten = true;
        UpdatePhases(in current);
    }

    public override void _Draw()
    {
        // The arrays are read at draw time. Only `Rebuild` queues a redraw, because phase changes
        // go through uniforms alone.
        RenderingServer.CanvasItemAddTriangleArray(
            GetCanvasItem(), Indices, _vertices, _colors, _uvs);
    }

    // ---------------------------------------------------------------- mesh

    private void Rebuild(double centreAngle, double halfAngle, bool fullCircle)
    {
        double orbitRadius = _body.Radius + _clouds.AltitudeMetres;
        AnchorBodyLocal = new Vec2D(Math.Cos(centreAngle) * orbitRadius, Math.Sin(centreAngle) * orbitRadius);

        // The deck's thickness depends only on its declared span and feature
        // height, never on the view.
        double halfSpan = _clouds.SpanMetres * 0.5;
        double majorHalfSpan = halfSpan + _clouds.FeatureHeightMetres * 0.5;
        double minorHalfSpan = majorHalfSpan;
        // Example: altitude 5000 m, span 2000 m and 1000 m features give a half-thickness of 1500
        // m, so the rows sit 3500 m and 6500 m above the ground radius.
        double innerCloudAltitude = _clouds.AltitudeMetres - majorHalfSpan;
        // Keeps the deck at least one feature height thick.
        double outerCloudAltitude = Math.Max(_clouds.AltitudeMetres + minorHalfSpan,
            innerCloudAltitude + _clouds.FeatureHeightMetres);

        // UV x is measured from this centre, so the centre's own cell offset reaches the shader
        // only through the phases evaluated here. Example: 360 feature cells at π/2 give 90.
        _centreCell = centreAngle / (Math.PI * 2.0) * _featureCells;

        // The body centre, in the same anchor-relative frame as the vertices.
        _material.SetShaderParameter(SnLightCentre, new Vector2((float)-AnchorBodyLocal.X,
            (float)-AnchorBodyLocal.Y));

        for (int i = 0; i <= Segments; i++)
        {
            double u = (double)i / Segments;
            double angle = centreAngle - halfAngle + u * halfAngle * 2.0;
            double ux = Math.Cos(angle);
            double uy = Math.Sin(angle);

            // Sample the ground radius once and reuse it at both the inner and
            // outer row, so the two faces cannot drift apart.
            double sheetWidth = CloudDeckGround.RadiusAt(_body, angle);
            double innerRadius = sheetWidth + innerCloudAltitude;
            double outerRadius = sheetWidth + outerCloudAltitude;

            // In feature cells, with the tessellation centre at 0. Kept
            // continuous and unwrapped at the seam.
            double cell = (angle - centreAngle) / (Math.PI * 2.0) * _featureCells;

            // Edge fade and region mask act once per sample column (both
            // uniform across `v`).
            float coverage = (fullCircle ? 1f : SmoothEdge(u)) * (float)RegionWeight(angle);

            // Even slots hold the inner row (v = 0) and odd slots the outer row (v = 1).
            // `BuildIndices` relies on this layout.
            int vertex = i * 2;
            SetVertex(vertex, ux, uy, innerRadius, cell, 0f, coverage);
            SetVertex(vertex + 1, ux, uy, outerRadius, cell, 1f, coverage);
        }

        QueueRedraw();
    }

    private void SetVertex(int index, double ux, double uy, double radius, double u, float v, float alpha)
    {
        // Positions are stored relative to the anchor, so the float vertices stay small even when
        // body-local metres are large.
        _vertices[index] = new Vector2((float)(ux * radius - AnchorBodyLocal.X),
            (float)(uy * radius - AnchorBodyLocal.Y));
        _uvs[index] = new Vector2((float)u, v);
        _colors[index] = new Color(1f, 1f, 1f, alpha);
    }

    // Latitude band mask: full weight at the band centre, fading to zero at the
    // band's spread.
    private double RegionWeight(double angle)
    {
        if (_clouds.LatitudeSpreadRad >= Math.PI)
        {
            return 1.0;
        }
        // The wrap yields the shorter angular distance, 0 to π, so a band centred near the seam
        // stays whole.
        double distance = Math.Abs(PositiveMod(angle - _clouds.LatitudeCentreRad + Math.PI, Math.PI * 2.0) - Math.PI)
            / _clouds.LatitudeSpreadRad;
        if (distance >= 1.0)
        {
            return 0.0;
        }
        // An inverted smoothstep, then squared. Example: distance 0.5 gives t = 0.5 and weight
        // 0.25.
        double t = 1.0 - distance * distance * (3.0 - 2.0 * distance);
        return t * t;
    }

    private static float SmoothEdge(double t)
    {
        // Fades over the first and last tenth of the arc, about 7 of the 72 segments at each end.
        // Example: u = 0.05 gives d = 0.5 and alpha 0.5.
        double d = Math.Min(t * 10.0, (1.0 - t) * 10.0);
        d = Math.Clamp(d, 0.0, 1.0);
        return (float)(d * d * (3.0 - 2.0 * d));
    }

    // Pinned arc steps, doubling (so consecutive grids nest exactly) and capped
    // at π/36.
    private const double BaseArcStep = Math.PI / 8388608.0;
    private static double QuantizedArcStep(double minimumStep)
    {
        // π / 2^23 is about 3.7e-7 rad. Doubling stops at the first step not below `minimumStep`.
        double step = BaseArcStep;
        while (step < minimumStep && step < Math.PI)
        {
            step *= 2.0;
        }
        // At the cap, `halfAngle` is π/36 × 72 × 0.5 = π, so the mesh covers the whole circle and
        // `SetView` passes `fullCircle`.
        return Math.Min(step, Math.PI / 36.0);
    }

    // ---------------------------------------------------------------- motion

    private void UpdatePhases(in CloudLayerPhases phases)
    {
        _material.SetShaderParameter(SnBroadPhase, new Vector2((float)phases.BroadX, (float)phases.BroadY));
        _material.SetShaderParameter(SnDetailPhase, new Vector2((float)phases.DetailX, (float)phases.DetailY));
        _material.SetShaderParameter(SnConvectivePhase, new Vector2((float)phases.ConvectiveX, (float)phases.ConvectiveY));
        _material.SetShaderParameter(SnWeatherPhase, new Vector2((float)phases.WeatherX, (float)phases.WeatherY));
        // When evolution is zero or less, renewal_phase keeps whatever value the shader already
        // holds.
        if (_clouds.Evolution > 0f)
        {
            _material.SetShaderParameter(SnRenewalPhase, (float)phases.RenewalPhase);
        }
    }

    // Shader morphology index for a style keyword; unknown styles map to 0.
    private static int Morphology(string style) => style?.ToLowerInvariant() switch
    {
        "sheet" => 1,
        "wispy" => 2,
        "cellular" => 3,
        "storm" => 4,
        "banded" => 5,
        "mixed" => 6,
        _ => 0,
    };

    // ---------------------------------------------------------------- static data

    private static int[] BuildIndices()
    {
        int[] indices = new int[Segments * 2 * 3];
        for (int i = 0; i < Segments; i++)
        {
            int a = i * 2;            // inner
            int c = (i + 1) * 2;  // next inner
            int idx = i * 6;
            // Two triangles per segment: inner, next inner, next outer; then inner, next outer,
            // outer. 72 segments give 432 indices over 146 vertices.
            indices[idx] = a;
            indices[idx + 1] = c;
            indices[idx + 2] = c + 1;
            indices[idx + 3] = a;
            indices[idx + 4] = c + 1;
            indices[idx + 5] = a + 1;
        }
        return indices;
    }

    private static double PositiveMod(double value, double modulus)
    {
        double result = value % modulus;
        return result < 0.0 ? result + modulus : result;
    }

}
