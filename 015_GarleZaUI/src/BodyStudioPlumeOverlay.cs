using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Maths;

namespace GarleZa.UI;

/// <summary>Vent markers and plume-arc bands drawn over the Body Studio planet from the body's own shape
/// data. Close-up the drawing fills the overlay; pulled back it shrinks toward the planet, down to
/// MinMarkScale. Arc bands are clipped to the visible part of the surface. Exact vents get a pin on a stem;
/// other vents are dots lifted above the surface. Only the selected arc carries handles, and only the
/// selected vent a label.</summary>
internal sealed partial class BodyStudioPlumeOverlay : Control
{
    public const float ArcLiftPx = 4f;
    public const float ArcBandPx = 3f;
    public const float DotLiftPx = 12f;
    public const float DotRadiusPx = 4f;
    public const float PinStemPx = 14f;
    public const float PinHeadRadiusPx = 5.5f;
    public const float HandleRadiusPx = 7f;

    /// <summary>Backing for marks drawn over the artwork: the palette's dim backdrop at 70% opacity.</summary>
    private static readonly Color Backing = AppTheme.WithA(AppTheme.DimBackdrop.Dark, 0.7f);

    private const float BackingPx = 2.5f;
    private const float SelectedBackingPx = 3.5f;

    // Arc curves stay smooth at any size on screen: one chord is at most this many logical pixels LONG,
    // however small the arc is drawn.
    private const float SegmentPx = 6f;
    /// <summary>
    /// This cap bounds the cost of a very long lane seen close up.
    /// </summary>
    private const int MaxSegments = 160;

    private const float LabelGapPx = 6f;

    /// <summary>Planet radius on screen at which the marks reach full size; pulled back they shrink toward
    /// the planet down to MinMarkScale.</summary>
    private const float FullSizeRadiusPx = 260f;
    /// <summary>Smallest the marks get; from here out they stop shrinking.</summary>
    private const float MinMarkScale = 0.45f;

    /// <summary>How many handle radii an arc must span on screen before its end handles are shown.</summary>
    public const double RoomyHandleRadii = 4d;

    private CelestialBody _body;
    private BodyStudioPreviewCamera _camera;
    private bool _handles;
    private readonly List<Vent> _vents = new();
    private readonly List<ArcMark> _arcs = new();
    private readonly List<Vector2> _points = new();
    /// <summary>
    /// Set in _Draw and read by Px, so Px sizes follow the last drawn zoom.
    /// </summary>
    private float _k = 1f;

    /// <summary>How the marks scale against the overlay's fit: full size at the default close-up, shrinking
    /// toward the planet as the preview pulls back. Capped at full size when zoomed in.</summary>
    public static float MarkScale(double radiusPx) =>
        (float)Math.Clamp(radiusPx / AppTheme.S(FullSizeRadiusPx),
            MinMarkScale, 1);

    public BodyStudioPlumeOverlay()
    {
        // The overlay never takes pointer input itself; hits are answered through
        // PickSelectedHandle.
        MouseFilter = MouseFilterEnum.Ignore;
        // Marks near the edge are cut off at the control's rect.
        ClipContents = true;
    }

    public void SetMarks(CelestialBody body, BodyStudioPreviewCamera camera,
        IReadOnlyList<Vent> vents, IReadOnlyList<ArcMark> arcs, bool handles)
    {
        // Redraw only on a real change: counts are compared first so the index loops stay in
        // range, and record-struct Equals compares every field, including Label and Glow.
        bool unchanged = body == _body && camera.Equals(_camera) && handles == _handles
            && vents.Count == _vents.Count && arcs.Count == _arcs.Count;
        for (int i = 0; unchanged && i < vents.Count; i++) unchanged &= vents[i].Equals(_vents[i]);
        for (int i = 0; unchanged && i < arcs.Count; i++) unchanged &= arcs[i].Equals(_arcs[i]);
        if (unchanged) return;
        _body = body;
        _camera = camera;
        _handles = handles;
        _vents.Clear(); _vents.AddRange(vents);
        _arcs.Clear(); _arcs.AddRange(arcs);
        QueueRedraw();
    }

    public Vec2D ToWorld(Vector2 point) => _camera.ScreenToWorld(new Vec2D(point.X, point.Y), new Vec2D(Size.X, Size.Y));

    /// <summary>Which end of the selected plume arc the pointer is on, or None to let it through — measured
    /// on the same surface column the handles are drawn on.</summary>
    internal PlumeArcEnd PickSelectedHandle(Vector2 pointer, bool touch)
    {
        // Zero zoom is excluded because the lift below divides by it.
        if (!_handles || _body == null || _body.Radius <= 0 || _camera.Zoom <= 0) return PlumeArcEnd.None;
        CelestialBody body = _body;
        float k = MarkScale(body.Radius * _camera.Zoom);
        // The skip test below is in screen pixels: Width times Radius times Zoom is the arc's
        // on-screen length. At full mark scale it needs 4 × 7 = 28 scaled pixels, matching the
        // test in DrawArcMark.
        foreach (ArcMark arc in _arcs)
        {
            // No handles when the two round handle dots would nearly touch: a thin arc, or one zoomed far
            // out, would otherwise carry two overlapping dots at slightly different angles, with ambiguous
            // dragging and deletion between them.
            if (!arc.Selected || arc.Width * body.Radius * _camera.Zoom < 4 * AppTheme.S(HandleRadiusPx) * k)
                continue;
            // Same column the handles are drawn on: Px(ArcLiftPx) + half of Px(ArcBandPx) is 4 +
            // 1.5 = 5.5 = PinHeadRadiusPx, so pointer and dot agree. Dividing by zoom turns screen
            // pixels into world units.
            float lift = (float)(-AppTheme.S(PinHeadRadiusPx) * k / _camera.Zoom);
            Vec2D view = new(Size.X, Size.Y);
            int hit = EditorHandleTargets.PickArcEnd(pointer,
                Screen(body, arc.Center - arc.Width * 0.5, lift, view),
                Screen(body, arc.Center + arc.Width * 0.5, lift, view),
                Screen(body, arc.Center, lift, view),
                new Rect2(Vector2.Zero, Size), touch);
            // A negative result maps to the start end and a positive one to the end end; zero
            // falls through to the next arc.
            if (hit != 0) return hit < 0 ? PlumeArcEnd.Low : PlumeArcEnd.High;
        }
        return PlumeArcEnd.None;
    }

    /// <summary>Strokes each arc's lane from Center - Width/2 to Center + Width/2 (the same endpoints
    /// PickSelectedHandle measures), split into chords of bounded screen length so the lane stays smooth at
    /// any zoom, then draws the vents on top.</summary>
    public override void _Draw()
    {
        CelestialBody body = _body;
        if (body == null || body.Radius <= 0 || _camera.Zoom <= 0) return;
        if (_vents.Count == 0 && _arcs.Count == 0) return;
        double zoom = _camera.Zoom;
        _k = MarkScale(body.Radius * zoom);
        Vec2D view = new(Size.X, Size.Y);
        // The visible cap, for per-drawing early-outs: the angle alone decides the cut.
        Vec2D center = _camera.Center;
        // Half the view's diagonal, in world units: anything farther than this from the camera
        // center is off screen.
        double horizon = view.Length * 0.5 / zoom;
        double viewDistance = center.Length;
        double viewAngle = Math.Atan2(center.Y, center.X);
        // With the camera center outside the horizon, the visible cap is asin(h/d) + h/R, capped
        // at π. For example, h = 100, d = 200 and R = 1000 give 0.524 + 0.1 ≈ 0.62 rad. Otherwise
        // the whole circle counts.
        double window = viewDistance > horizon && viewDistance > 0
            ? Math.Min(Math.PI, Math.Asin(Math.Min(1, horizon / viewDistance)) + horizon / body.Radius)
            : Math.PI;
        // Two passes so the selected arc's band — and its handle dots — paint OVER every unselected
        // band, not under: a crossing arc could otherwise hide a handle that is the only way to drag
        // this arc's end.
        for (int pass = 0; pass < 2; pass++)
            foreach (ArcMark arc in _arcs)
                if (arc.Selected == (pass == 1)) DrawArcMark(body, arc, viewAngle, window, zoom, view);
        // Vents drawn after ALL the bands so a pin is never behind an arc; exact (pinned) vents over the
        // dots, and selected over unselected within each.
        for (int pass = 0; pass < 4; pass++)
            foreach (Vent vent in _vents)
                if (vent.Exact == (pass >= 2) && vent.Selected == (pass % 2 == 1))
                    DrawVent(body, vent, viewAngle, window, zoom, view);
    }

    /// <summary>Pixels to screen pixels, used for every overlay-drawn size: scaled by AppTheme.S under a
    /// desktop scale (so CANVAS pixels come out right) and by the mark scale, so the marks and the arcs'
    /// dots/lines/handles all shrink together as the preview is pulled back.</summary>
    private float Px(float logical) => AppTheme.S(logical) * _k;

    /// <summary>One arc's lane, arc-tinted (accent when selected, secondary otherwise) on a backing stroke,
    /// split into chords of at most SegmentPx on screen.</summary>
    private void DrawArcMark(CelestialBody body, ArcMark arc, double viewAngle, double window,
        double zoom, Vec2D view)
    {
        double half = 0.5 * arc.Width;
        double start = -half, end = half;
        // A window of π means the whole surface is in view, so no clipping is done.
        if (window < Math.PI)
        {
            // Clip the lane to the visible window, measured from the arc's center.
            double span = PlumeLayout.Wrap(viewAngle - arc.Center);
            // This intersects [-half, half] with [span - window, span + window], both relative to
            // the arc's center. An empty intersection means the lane is entirely out of view.
            start = Math.Max(-half, span - window);
            end = Math.Min(half, span + window);
            if (start > end) return;
        }
        double lift = -Px(ArcLiftPx) / zoom;
        float thick = Px(ArcBandPx);
        // Chord count is the on-screen lane length over the chord length, clamped to
        // 2..MaxSegments. For example, 1 rad at radius 500, zoom 1 and scale 1 gives ceil(500 / 6)
        // = 84.
        int segments = (int)Math.Clamp(Math.Ceiling((end - start) * body.Radius * zoom / Px(SegmentPx)), 2, MaxSegments);
        _points.Clear();
        for (int i = 0; i <= segments; i++)
        {
            double a = arc.Center + start + (end - start) * i / segments;
            // The polyline runs down the middle of the band, half its thickness past the lift.
            _points.Add(Screen(body, a, lift - 0.5 * thick / zoom, view));
        }
        // _points is reused across draws; DrawPolyline takes an array.
        Vector2[] points = _points.ToArray();
        Color fill = arc.Selected ? AppTheme.AccentOnArtwork.Dark : AppTheme.WithA(AppTheme.SecondaryOnArtwork.Dark, 0.8f);
        DrawPolyline(points, Backing, thick + Px(arc.Selected ? SelectedBackingPx : BackingPx), true);
        DrawPolyline(points, fill, thick, true);
        // Resize/delete handles at the ends when selected — but not when the arc is so short or so
        // zoomed-out that the two round dots would nearly touch (see PickSelectedHandle).
        if (!arc.Selected || !_handles) return;
        // Uses the same four-handle-radii threshold as PickSelectedHandle, so handles are shown
        // only when they are also pickable.
        if (arc.Width * body.Radius * zoom < 4 * Px(HandleRadiusPx)) return;
        DrawHandle(body, arc.Center - half, viewAngle, window, lift - 0.5 * thick / zoom, view);
        DrawHandle(body, arc.Center + half, viewAngle, window, lift - 0.5 * thick / zoom, view);
    }

    /// <summary>An arc's end handle: a backed accent dot with a knocked-out center at the end of the
    /// band.</summary>
    private void DrawHandle(CelestialBody body, double end, double viewAngle, double window, double lift, Vec2D view)
    {
        // Each end is clipped on its own, so one handle can show while the other is off the
        // visible cap.
        if (PlumeLayout.Separation(end, viewAngle) > window) return;
        Vector2 p = Screen(body, end, lift, view);
        float r = Px(HandleRadiusPx);
        DrawCircle(p, r + Px(2f), Backing);
        DrawCircle(p, r, AppTheme.AccentOnArtwork.Dark);
        DrawCircle(p, r * 0.4f, Backing);
    }

    /// <summary>Exact vents get a stem from the surface to a head — accent if selected, tan otherwise,
    /// filled with the vent's own Glow when active — each with a backing ring so it reads against both the
    /// surface and the sky; a selected exact vent carries its label beyond the head. Other vents are a dot
    /// lifted above the surface, styled the same way.</summary>
    private void DrawVent(CelestialBody body, Vent vent, double viewAngle, double window, double zoom, Vec2D view)
    {
        // A marker is only worth drawing inside the visible window: markers on the far limb would read as
        // vents on the wrong side.
        if (PlumeLayout.Separation(vent.Angle, viewAngle) > window) return;
        Color tan = vent.Selected ? AppTheme.AccentOnArtwork.Dark : AppTheme.TextOnArtwork.Dark;
        // Glow is drawn fully opaque whatever its own alpha; inactive vents show the backing
        // instead.
        Color fill = vent.Active ? AppTheme.WithA(vent.Glow, 1) : Backing;
        if (!vent.Exact)
        {
            Vector2 dot = Screen(body, vent.Angle, -Px(DotLiftPx) / zoom, view);
            float dr = Px(DotRadiusPx);
            DrawCircle(dot, dr + Px(vent.Selected ? SelectedBackingPx : BackingPx), Backing);
            DrawCircle(dot, dr, tan);
            DrawCircle(dot, dr * 0.62f, fill);
            return;
        }
        Vector2 surface = Screen(body, vent.Angle, 0, view);
        Vector2 head = Screen(body, vent.Angle, -Px(PinStemPx) / zoom, view);
        float stemThick = Px(vent.Selected ? BackingPx : 1.5f);
        DrawLine(surface, head, Backing, stemThick + Px(BackingPx), true);
        DrawLine(surface, head, tan, stemThick, true);
        float r = Px(PinHeadRadiusPx);
        DrawCircle(head, r + Px(vent.Selected ? SelectedBackingPx : BackingPx), Backing);
        DrawCircle(head, r, tan);
        DrawCircle(head, r * 0.6f, fill);
        if (!vent.Selected || string.IsNullOrEmpty(vent.Label)) return;
        Font font = AppTheme.SansFont;
        int fontSize = AppTheme.FontSize(11);
        Vector2 outward = head - surface;
        // If the stem collapses to a point, there is no outward direction, so the label goes
        // straight up.
        outward = outward.LengthSquared() < 1e-6f ? Vector2.Up : outward.Normalized();
        Vector2 labelSize = font.GetStringSize(vent.Label, HorizontalAlignment.Left, -1, fontSize);
        // The label's center sits beyond the head along the stem, clear of the head and gap. It is
        // then shifted left by half its width and down by 0.3 of its height, since DrawString
        // places text from its baseline.
        Vector2 origin = head + outward * (r + Px(LabelGapPx) + 0.5f * labelSize.Y)
                             - new Vector2(0.5f * labelSize.X, -0.3f * labelSize.Y);
        DrawStringOutline(font, origin, vent.Label, HorizontalAlignment.Left, -1, fontSize,
            Mathf.RoundToInt(Px(4)), Backing);
        DrawString(font, origin, vent.Label, HorizontalAlignment.Left, -1, fontSize, AppTheme.TextOnArtwork.Dark);
    }

    private Vector2 Screen(CelestialBody body, double angle, double lift, Vec2D view)
    {
        // Polar to world: the angle is in radians and the radius is the local surface radius plus
        // lift.
        double r = body.SurfaceRadiusAt(angle) + lift;
        Vec2D s = _camera.WorldToScreen(new Vec2D(Math.Cos(angle) * r, Math.Sin(angle) * r), view);
        return new Vector2((float)s.X, (float)s.Y);
    }

    /// <summary>One vent marker. <paramref name="Exact"/>: drawn as a pin on a stem from the surface;
    /// otherwise as a dot lifted above it.</summary>
    public readonly record struct Vent(double Angle, bool Exact, bool Active, Color Glow, bool Selected, string Label);

    /// <summary>One drawn plume arc: its lane runs from Center - Width/2 to Center + Width/2.</summary>
    public readonly record struct ArcMark(double Center, double Width, bool Selected);
}
