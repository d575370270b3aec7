/*
 * Draws an interacting binary's accretion disk as one shader-lit quad, plus a ribbon mesh for the
 * mass-transfer stream as a child node. Configure validates the body and its partner, sets the
 * fixed shader inputs, traces the stream path and builds the ribbon. SetView is then called per
 * frame with the visible local rectangle and zoom. It hides the node when too small or off-screen,
 * and rewrites shader parameters only when their quantised values change. Place sets the node
 * transform, so local units are disk radii along the given axes.
 */
using System;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.Engine;

/// <summary>
/// An interacting binary's accretion disk, plus the bright tidal stream from the donor's L1 point onto it.
/// The disk is a shader-lit quad around its own centre; the stream is a child strip built from the
/// traced mass-transfer path.
/// </summary>
public partial class AccretionDiskVisual : Node2D
{
    private static readonly LazyResource<Shader> DiskShaderResource = new("res://assets/shaders/accretion_disk.gdshader");
    private static readonly LazyResource<Shader> StreamShaderResource = new("res://assets/shaders/accretion_stream.gdshader");

    private static Shader DiskShader => DiskShaderResource.Value;
    private static Shader StreamShader => StreamShaderResource.Value;

    private static readonly StringName InnerParam = "inner_r";
    private static readonly StringName HotSpotParam = "hot_spot";
    private static readonly StringName PxPerUnitParam = "px_per_unit";
    private static readonly StringName RimTemperatureParam = "rim_temperature_k";
    private static readonly StringName NovaParam = "nova";
    private static readonly StringName ShellRadiusParam = "shell_r";
    private static readonly StringName ShellAlphaParam = "shell_alpha";
    private static readonly StringName ShellAgeParam = "shell_age";
    private static readonly StringName OpacityParam = "opacity";

    private static readonly int[] QuadIndices = [0, 1, 2, 0, 2, 3];

    /// <summary>How far past the disk edge the nova shell reaches, in disk radii.</summary>
    public const double ShellReach = 1.6;

    /// <summary>The largest radius drawn around the disk centre, in disk radii.</summary>
    public const double Reach = 2.08;

    /// <summary>Below this on-screen radius the disk is not drawn at all.</summary>
    public const double MinRadiusPx = 2.5;

    private const double StreamMaxPxPerUnit = 2_000_000;
    private const int StreamPoints = 48;
    private const int NeckPoints = 8;
    private const float StreamWidthAtLimb = 0.120f;
    private const float StreamWidthAtL1 = 0.040f;
    private const float StreamWidthAtSpot = 0.055f;

    /// <summary>The rim temperature handed to the disk shader.</summary>
    private const double RimTemperatureK = 2600;

    private const double InsideFadeStartPx = 1500;
    private const double InsideFadeEndPx = 20000;
    private const float InsideFloor = 0.05f;

    private ShaderMaterial? _material;
    private StreamCanvas? _stream;
    private AccretionDiskDef? _disk;
    private CelestialBody? _body;
    private Rect2 _drawnRect;
    private bool _hasRect;
    private readonly Vector2[] _quad = new Vector2[4];
    private readonly Color[] _quadColours = [Colors.White, Colors.White, Colors.White, Colors.White];
    /// <summary>
    /// These three caches start at -1, a value the quantised inputs never produce. The first
    /// SetView or UpdateNova therefore always writes its shader parameters.
    /// </summary>
    private float _pxPerUnit = -1f;
    private int _novaKey = -1;
    private float _opacity = -1f;

    /// <summary>
    /// Returns whether a disk will be drawn. Calling it again with the same body skips all work and
    /// repeats the earlier answer.
    /// </summary>
    public bool Configure(CelestialBody body)
    {
        if (ReferenceEquals(body, _body))
            return _disk is not null;

        _body = body;
        _disk = null;
        // Every reset path leaves _disk null, so SetView hides the node until a later Configure
        // succeeds.
        if (body.Accretion is not { } disk || body.BinaryPartner is not { } partner
            || body.Orbit is not { } orbit || partner.Orbit is not { } partnerOrbit
            || disk.OuterRadiusMetres <= 0 || body.Mu <= 0 || partner.Mu <= 0)
            return false;
        var separation = orbit.SemiMajorAxis + partnerOrbit.SemiMajorAxis;
        // The negated comparison also rejects a NaN separation, as well as a disk at least as wide
        // as the orbit.
        if (!(separation > disk.OuterRadiusMetres))
            return false;

        _disk = disk;
        var material = EnsureMaterial();
        material.SetShaderParameter(
            InnerParam, (float)(body.Radius / disk.OuterRadiusMetres));
        material.SetShaderParameter(RimTemperatureParam, (float)RimTemperatureK);

        // The buffer holds 56 points: the first NeckPoints (8) slots are reserved for the neck,
        // and Trace writes up to StreamPoints (48) after them. Path coordinates are in units of
        // the separation, with the partner's centre at (1, 0).
        Span<Vec2D> path = stackalloc Vec2D[56];
        var n = MassTransferStream.Trace(body.Mu / partner.Mu, disk.OuterRadiusMetres / separation, path[NeckPoints..]);
        var near = NeckPoints;
        var spot = partner.Radius / separation * 0.9;
        // The neck is only built when the first traced point stops short of the circle of radius
        // spot around the partner. For example, with spot = 0.1 and armEnd.X = 0.8, reach is (1 -
        // 0.1 - 0.8) * 0.6 = 0.06.
        if (n > 1 && 1 - spot > path[NeckPoints].X)
        {
            var armEnd = path[NeckPoints];
            // This is the direction from the second traced point back to the first. The control
            // point extends the arm backwards along it, so the curve joins the trace without a
            // kink.
            var slope = armEnd - path[NeckPoints + 1];
            slope /= Math.Max(slope.Length, 1e-12);
            var reach = (1 - spot - armEnd.X) * 0.6;
            var control = armEnd + slope * reach;
            var centre = new Vec2D(1, 0);
            var toControl = control - centre;
            // Projects the control point onto the spot circle around (1, 0), which gives the
            // neck's start.
            var landing = centre + toControl / Math.Max(toControl.Length, 1e-12) * spot;
            for (var i = 0; i < NeckPoints; i++)
            {
                var u = (double)i / NeckPoints;
                var c = 1 - u;
                // This is a quadratic Bezier from landing (u = 0) toward armEnd. It stops one step
                // short of u = 1, so armEnd, which is already path[NeckPoints], is not duplicated.
                path[i] = landing * (c * c) + control * (2 * c * u) + armEnd * (u * u);
            }
            near = 0;
        }
        // With a neck, the slice starts at 0 and holds n + 8 points. Without one, it starts at
        // NeckPoints and holds only the n traced points.
        var points = path[near..][..(n + NeckPoints - near)];
        if (n == 0) points = points[..0];

        // Converts separation units to disk radii, the node's local unit.
        var unit = separation / disk.OuterRadiusMetres;
        _stream ??= CreateStream();
        // Passing l1Index = NeckPoints tells Build where the neck ends, so the ribbon narrows
        // there.
        _stream.Build(points, unit, near == 0 ? NeckPoints : 0);
        // The spot follows the stream's own end, so the lit blob is where the matter lands.
        var hotSpot = n > 0
            ? path[NeckPoints + n - 1] * unit
            : new Vec2D(1, 0);
        material.SetShaderParameter(
            HotSpotParam, new Vector2((float)hotSpot.X, (float)hotSpot.Y));
        return true;
    }

    private ShaderMaterial EnsureMaterial()
    {
        if (_material is not null) return _material;
        _material = new ShaderMaterial { Shader = DiskShader };
        // Assigning to the node's own Material lets the shader run on the quad drawn in _Draw.
        Material = _material;
        return _material;
    }

    private StreamCanvas CreateStream()
    {
        var stream = new StreamCanvas { Material = new ShaderMaterial { Shader = StreamShader } };
        AddChild(stream, false, InternalMode.Disabled);
        return stream;
    }

    public void Place(Vector2 origin, Vector2 xAxis, Vector2 yAxis)
    {
        var measured = new Transform2D(xAxis, yAxis, origin);
        // Skipping equal transforms avoids needless transform updates.
        if (Transform != measured) Transform = measured;
    }

    /// <summary>The axes for either star: the stream runs from L1 to whichever star donates.</summary>
    public static (Vec2D Across, Vec2D Along) Axes(Vec2D toDonor, Vec2D donorRelativeVelocity, double radius)
    {
        var (across, along) = MassTransferStream.Basis(toDonor, donorRelativeVelocity);
        // Scales the unit basis from MassTransferStream so one local unit equals the given radius.
        return (across * radius, along * radius);
    }

    public void SetView(Rect2 localView, double pxPerUnit, float opacity, double starSeconds)
    {
        // This is hidden when the whole reach circle would span under 2.5 px, or the opacity is
        // negligible. The negated test also hides on a NaN scale.
        if (_disk is null || _material is null || !(pxPerUnit * Reach >= MinRadiusPx) || opacity <= 0.002f)
        {
            if (Visible) Visible = false;
            return;
        }

        var reach = (float)Reach;
        var clip = new Rect2(-reach, -reach, 2 * reach, 2 * reach);
        var drawn = localView.Intersection(clip);
        if (!localView.Intersects(clip) || drawn.Size.X <= 0 || drawn.Size.Y <= 0)
        {
            if (Visible) Visible = false;
            return;
        }

        if (!Visible) Visible = true;

        opacity *= InsideFade(pxPerUnit);
        // Quantised so that tiny changes don't rewrite the shader parameters every frame.
        opacity = MathF.Round(opacity * 64f) / 64f;
        // Zoom is snapped to steps of 1/16 in natural log, roughly 6% apart. For example, 1000 px
        // per unit gives ln ≈ 6.908, then 110.5 * ... rounds to 111/16 = 6.9375, and exp gives
        // about 1030.
        var logScale = Math.Round(Math.Log(Math.Max(pxPerUnit, 1e-6)) * 16d) / 16d;
        var measured = (float)Math.Exp(logScale);
        if (measured != _pxPerUnit)
        {
            _pxPerUnit = measured;
            _material.SetShaderParameter(PxPerUnitParam, measured);
        }
        if (opacity != _opacity)
        {
            _opacity = opacity;
            _material.SetShaderParameter(OpacityParam, opacity);
            _stream?.SetOpacity(opacity);
        }
        UpdateNova(starSeconds);
        if (_stream is not null)
        {
            // The ribbon is dropped at extreme zoom, above 2,000,000 px per unit, and whenever the
            // view misses its cached bounds.
            var drawStream = pxPerUnit < StreamMaxPxPerUnit && localView.Intersects(_stream.Bounds);
            if (_stream.Visible != drawStream) _stream.Visible = drawStream;
        }

        // A redraw is only queued when the clipped rectangle changes, because _Draw rebuilds the
        // quad from it.
        if (!_hasRect || drawn != _drawnRect)
        {
            _hasRect = true;
            _drawnRect = drawn;
            QueueRedraw();
        }
    }

    /// <summary>
    /// Softens the disk once the camera is inside it: full opacity up to InsideFadeStartPx, easing down to
    /// InsideFloor at InsideFadeEndPx along a log scale.
    /// </summary>
    private static float InsideFade(double pxPerUnit)
    {
        // This is the position of the zoom between the fade bounds on a log scale, clamped to
        // 0..1. At about 5477 px per unit, the geometric midpoint, t = 0.5, eased is 0.5, and the
        // result is 1 - 0.95 * 0.5 = 0.525.
        var t = Math.Clamp(Math.Log(pxPerUnit / InsideFadeStartPx) / Math.Log(InsideFadeEndPx / InsideFadeStartPx), 0d, 1d);
        var eased = t * t * (3 - 2 * t);
        return (float)(1 - (1f - InsideFloor) * eased);
    }

    private void UpdateNova(double starSeconds)
    {
        if (_disk?.Nova is not { } nova)
        {
            // With no nova, a zeroed state is written once and key 0 marks it done.
            if (_novaKey != 0)
            {
                _novaKey = 0;
                WriteNova(default(NovaCycle.State));
            }
            return;
        }

        var state = NovaCycle.Sample(ref nova, starSeconds);
        // While active, the key advances once per 1/30 of Since. Shader writes are therefore
        // limited to that rate, and key 0 is kept for the inactive state.
        var key = state.Active ? 1 + (int)(state.Since * 30) : 0;
        if (key == _novaKey) return;
        _novaKey = key;
        WriteNova(state);
    }

    private void WriteNova(NovaCycle.State state)
    {
        var material = _material!;
        material.SetShaderParameter(NovaParam, (float)state.Brightness);
        // The shell radius is scaled to disk radii by ShellReach. The age parameter receives the
        // unscaled ShellRadius.
        material.SetShaderParameter(ShellRadiusParam, (float)(state.ShellRadius * ShellReach));
        material.SetShaderParameter(ShellAlphaParam, (float)state.ShellAlpha);
        material.SetShaderParameter(ShellAgeParam, (float)state.ShellRadius);
    }

    /// <summary>
    /// Samples the same nova cycle for any body without a visual node. It returns 0 when there is
    /// no nova.
    /// </summary>
    public static double NovaBrightness(CelestialBody body, double starSeconds)
    {
        if (body.Accretion?.Nova is not { } nova)
            return 0;
        return NovaCycle.Sample(ref nova, starSeconds).Brightness;
    }

    public override void _Draw()
    {
        if (!_hasRect) return;
        var rect = _drawnRect;
        _quad[0] = rect.Position;
        _quad[1] = new Vector2(rect.End.X, rect.Position.Y);
        _quad[2] = rect.End;
        _quad[3] = new Vector2(rect.Position.X, rect.End.Y);
        // The vertex positions double as UVs, so the shader receives local disk-radius coordinates
        // for each fragment.
        RenderingServer.CanvasItemAddTriangleArray(GetCanvasItem(), QuadIndices, _quad, _quadColours, _quad);
    }

    private sealed partial class StreamCanvas : Node2D
    {
        private Vector2[] _points = [];
        private Vector2[] _uvs = [];
        private Color[] _colours = [];
        private int[] _indices = [];

        public Rect2 Bounds { get; private set; }

        public void SetOpacity(float opacity)
        {
            var modulate = new Color(1f, 1f, 1f, opacity);
            if (SelfModulate != modulate) SelfModulate = modulate;
        }

        /// <summary>
        /// Builds a triangle strip along the path: two vertices per point, offset either side by
        /// the local normal. UV.x runs 0..1 along the path and UV.y is +1 or -1 across it.
        /// </summary>
        public void Build(ReadOnlySpan<Vec2D> path, double unit, int l1Index)
        {
            var count = path.Length;
            // With fewer than two points, the indices are emptied so _Draw draws nothing. Bounds
            // keep their previous value.
            if (count < 2)
            {
                _indices = [];
                QueueRedraw();
                return;
            }

            _points = new Vector2[count * 2];
            _uvs = new Vector2[count * 2];
            _colours = new Color[count * 2];
            _indices = new int[(count - 1) * 6];
            var min = new Vector2(float.MaxValue, float.MaxValue);
            var max = new Vector2(float.MinValue, float.MinValue);
            for (var i = 0; i < count; i++)
            {
                var here = path[i] * unit;
                var before = path[Math.Max(i - 1, 0)] * unit;
                // This is a central difference, falling back to one-sided at the ends. A
                // zero-length tangent uses a fixed normal instead of dividing by zero.
                var tangent = path[Math.Min(i + 1, count - 1)] * unit - before;
                var length = tangent.Length;
                var normal = length > 0 ? new Vec2D(-tangent.Y / length, tangent.X / length) : new Vec2D(0, 1);
                var t = (float)i / (count - 1);
                var l1 = (float)l1Index / (count - 1);
                // Before the L1 index, the width eases from the limb width to the narrow L1 width.
                // After it, the width grows linearly to the spot width. When l1Index is 0 only the
                // second branch runs, and the Max guard avoids dividing by zero.
                var width = t < l1
                    ? Mathf.Lerp(StreamWidthAtLimb, StreamWidthAtL1, Mathf.SmoothStep(0f, 1f, t / l1))
                    : Mathf.Lerp(StreamWidthAtL1, StreamWidthAtSpot, (t - l1) / Math.Max(1f - l1, 0.001f));
                var centre = new Vector2((float)here.X, (float)here.Y);
                var offset = new Vector2((float)normal.X, (float)normal.Y) * width;
                _points[i * 2] = centre + offset;
                _points[i * 2 + 1] = centre - offset;
                _uvs[i * 2] = new Vector2(t, 1f);
                _uvs[i * 2 + 1] = new Vector2(t, -1f);
                _colours[i * 2] = Colors.White;
                _colours[i * 2 + 1] = Colors.White;
                // Bounds grow by the offset's absolute size on both axes, so they cover both
                // ribbon edges.
                min = min.Min(centre - offset.Abs()).Min(centre + offset.Abs());
                max = max.Max(centre - offset.Abs()).Max(centre + offset.Abs());
                // The last point adds vertices but no quad, because there is no following point to
                // join.
                if (i == count - 1) break;

                var k = i * 6;
                // Each segment adds two triangles joining this point's pair of vertices to the
                // next pair.
                _indices[k] = i * 2;
                _indices[k + 1] = i * 2 + 1;
                _indices[k + 2] = i * 2 + 2;
                _indices[k + 3] = i * 2 + 1;
                _indices[k + 4] = i * 2 + 3;
                _indices[k + 5] = i * 2 + 2;
            }
            Bounds = new Rect2(min, max - min);
            QueueRedraw();
        }

        public override void _Draw()
        {
            if (_indices.Length == 0) return;
            RenderingServer.CanvasItemAddTriangleArray(GetCanvasItem(), _indices, _points, _colours, _uvs);
        }
    }
}
