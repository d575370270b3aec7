using System;
using Godot;
using GarleZa.Core.Bodies;

namespace GarleZa.Engine;

/// One pooled cloud shell beside the body's planet sprite, drawn with the cloud cover shader at the
/// z-index its owner assigns.
internal sealed class CloudCoverLayer
{
    /// Forty-eight segments: each segment subtends 360/48 = 7.5° of the shell.
    private const int Segments = 48;

    /// Bodies smaller than this on screen get no cloud shell.
    public const double MinRadiusPx = 2;

    /// Headroom of the shell above the body, as a share of its radius.
    private const float ShellHeightFraction = 0.0025f;

    /// <summary>
    /// Mobile caps the baked texture at half the desktop width.
    /// </summary>
    private const int MobileMaxWidth = 1024;
    private const int DesktopMaxWidth = 2048;

    private static Shader _shader;
    // Cached once: the platform's feature set does not change during a run.
    private static bool? _mobile;
    private static bool Mobile => _mobile ??= OS.HasFeature("mobile");

    private readonly Node _parent;
    private int _zIndex;
    private CloudCoverVisual _node;
    private ShaderMaterial _material;
    private readonly PlanetLightUniforms _light = new();
    private readonly CloudCoverUniforms _uniforms = new();
    private const double FaceOnRingTiltDeg = 89.9;

    public CloudCoverLayer(Node parent, int zIndex)
    {
        _parent = parent;
        _zIndex = zIndex;
    }

    public int ZIndex
    {
        set
        {
            _zIndex = value;
            if (_node != null && _node.ZIndex != value) _node.ZIndex = value;
        }
    }

    /// Texture width for a body of this screen radius: doubled from 256 until it reaches three pixels
    /// per pixel of radius, capped lower on mobile.
    public static int WidthFor(double radiusPx)
    {
        // The cap is reached exactly, because widths double from 256 and both caps are powers of
        // two.
        int cap = Mobile ? MobileMaxWidth : DesktopMaxWidth;
        int width = 256;
        // A radius of 100 px needs 300, so 256 doubles to 512; a radius of 1000 px needs 3000 and
        // stops at the cap of 2048 on desktop.
        for (; width < radiusPx * 3 && width < cap; width *= 2) { }
        return width;
    }

    /// Smooth fade from full strength at the cover's near radius to nothing at its far radius.
    public static float FadeAt(CelestialBody body, BodyCloudCover cover, double radiusPx)
    {
        var (above, below) = cover.ResolvedFade(body.Radius, body.Appearance.AtmosphereVisuals);
        // Equal near and far radii are handled by these two returns, so the division below never
        // sees a zero span.
        if (radiusPx <= above) return 1f;
        if (radiusPx >= below) return 0f;
        double weight = (radiusPx - above) / (below - above);
        // Smoothstep, inverted: at halfway, weight 0.5 gives 1 - 0.25 * 2 = 0.5.
        return (float)(1 - weight * weight * (3 - 2 * weight));
    }

    /// The angle of the map's equator: the picture's rotation, or for generated art the rim equator
    /// derived from it.
    public static double EquatorAngle(CelestialBody body)
    {
        BodyAppearance look = body.Appearance;
        double rotation = look.Picture?.RotationRad ?? 0;
        var art = look.GeneratedArt;

        // The rim equator is used only when the body's picture is the generated one; any other
        // picture keeps its own rotation.
        return art != null && BodyArtBinder.PictureFor(body)?.Texture == "generated:"
            ? PlanetArtBaker.RimEquatorAngle(art, rotation)
            : rotation;
    }

    /// The lean of the cloud pattern toward the poles, from the cover's own tilt, a giant-bands body's
    /// art, or a face-on ring.
    public static float PoleLean(CelestialBody body)
    {
        // The cover's own tilt wins over art and rings; 0..1 maps to 0..90°.
        if (body.Appearance.CloudCover?.PoleTilt is { } tilt)
            return (float)(Math.Clamp(tilt, 0, 1) * Math.PI * 0.5);

        if (body.Appearance.GeneratedArt is { Style: "giant-bands" } art)
            return (float)(Math.Clamp(art.PoleTilt, 0, 1) * Math.PI * 0.5);

        // Rings tilted 89.9° or more count as face-on and lean the pattern the full 90°.
        return body.Appearance.Rings is { TiltDeg: >= FaceOnRingTiltDeg } ? (float)(Math.PI * 0.5) : 0;
    }

    // True for any body with a cloud cover, unless it has an authored material mask or is a barycenter.
    public static bool Applies(CelestialBody body)
        => body.Appearance.CloudCover is not null && body.AuthoredMaterialMask == null && !body.IsBarycenter;

    /// Hides the node, if it is showing.
    public void Hide()
    {
        if (_node is { Visible: true }) _node.Visible = false;
    }

    public void Update(CelestialBody body, Vector2 centre, double unitsPerRadius, float rotation,
        double radiusPx, double simTime, in BodyLightState light, double frameRotation, bool visible)
    {
        var cover = body.Appearance.CloudCover;
        // A node left un-hidden would keep drawing its last position.
        if (cover is null || !visible || radiusPx < MinRadiusPx) { Hide(); _uniforms.ForgetTime(); return; }
        // The cover's opacity is carried in the fade, since the opacity uniform is always written
        // as 1.
        float fade = FadeAt(body, cover, radiusPx) * (float)cover.Opacity;
        if (fade <= 0) { Hide(); _uniforms.ForgetTime(); return; }
        double phase = CloudEvolution.Phase(cover, simTime);
        var texture = CloudCoverUniforms.Resolve(body, cover, WidthFor(radiusPx), phase, out var usablePhase);
        // Nothing is ready to draw yet; unlike the cases above, the smear timing is kept.
        if (texture is null) { Hide(); return; }
        // The material does not exist until the first visible frame creates it.
        Ensure();
        var material = _material;
        if (_uniforms.Apply(material, body.Radius, cover, texture, usablePhase, phase, simTime, radiusPx, fade)) _light.Reset();
        _uniforms.SetPoleLean(material, PoleLean(body));
        _light.Apply(material, light, frameRotation, -1f);
        var node = _node;
        if (!node.Visible) node.Visible = true;
        if (node.Position != centre) node.Position = centre;
        if (node.Rotation != rotation) node.Rotation = rotation;
        var ellipse = BodyGlowEllipse.For(body);
        // Example: 100 units per radius on a round body gives 100 * 1.0025 = 100.25, and the y
        // scale is that times the aspect.
        double distance = unitsPerRadius * (1 + ShellHeightFraction)
                          * ellipse.EquatorialRadius / body.Radius;
        var scale = new Vector2((float)(distance), (float)(distance * ellipse.Aspect));
        if (node.Scale != scale) node.Scale = scale;
    }

    private void Ensure()
    {
        if (_node != null) return;
        // One shader shared by every layer; each layer gets its own material because its uniforms
        // are per body.
        _shader ??= GD.Load<Shader>(ShaderPath);
        _material = new ShaderMaterial { Shader = _shader };
        _node = new CloudCoverVisual { Name = "CloudCover", ZIndex = _zIndex, Material = _material,
            TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps };
        // The node is only hidden afterwards, never freed by this class.
        _parent.AddChild(_node);
    }

    const string ShaderPath = "res://assets/shaders/cloud_cover.gdshader";

    internal static void DrawShell(Rid canvasItem)
        => RenderingServer.CanvasItemAddPolygon(canvasItem, Polygon, PolygonColors);

    private static Vector2[] BuildPolygon()
    {
        // First vertex at +X; the radius pushes each chord's midpoint out to the unit circle.
        Vector2[] points = new Vector2[Segments];
        // The angle is half of one segment, π/48; it must follow Segments if that changes. 1 /
        // cos(3.75°) ≈ 1.0021.
        float radius = 1 / Mathf.Cos(0.065449847f);
        for (int index = 0; index < Segments; index++)
        {
            float angle = Mathf.Tau * index / Segments;
            points[index] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
        }
        return points;
    }

    /// <summary>
    /// One colour given, so every vertex is tinted alike.
    /// </summary>
    private static Color[] BuildColors() => [Colors.White];

    private static Rect2 BoundsOf(Vector2[] points)
    {
        // Starts as a zero-size rect at the first point and grows to take in the rest.
        var bounds = new Rect2(points[0], Vector2.Zero);
        for (int index = 1; index < points.Length; index++)
            bounds = bounds.Expand(points[index]);
        return bounds;
    }

    /// <summary>
    /// Static initialisers run in textual order, so Polygon must stay above ShellRect, which reads
    /// it.
    /// </summary>
    private static readonly Vector2[] Polygon = BuildPolygon();
    private static readonly Color[] PolygonColors = BuildColors();
    /// <summary>
    /// Slightly larger than the unit square, about ±1.002, because of the chord correction.
    /// </summary>
    internal static readonly Rect2 ShellRect = BoundsOf(Polygon);
}
