using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Colony;
using GarleZa.Core.Maths;

namespace GarleZa.UI;

// Wireframe arcs over the painted planet: every deposit region is drawn along the surface
// where its arc lies, in the colour of what it holds, slightly proud of the surface.
//
// A selected region carries a circle at each end for dragging the arc lengthwise; ends are
// body-local angles.
internal sealed partial class OreRegionOverlay : Control
{
    // How far the arcs sit above the rendered surface.
    public const float ClearancePx = 5f;
    public const float BandPx = 5f;
    public const float MinHalfWidthPx = 6f;

    // Drawn beneath the filament lines so crossings stay legible.
    private static readonly Color Backing =
        AppTheme.WithA(AppTheme.DimBackdrop.Dark, 0.7f);
    private const float BackingPx = 3f;
    private const float SelectedBackingPx = 5f;

    private const float PipRadiusPx = 2.4f;
    private const float PipStepPx = 7f;
    private const float PipStartPx = 9f;

    public const float HandleRadiusPx = 7f;

    // How many handle radii an arc must span before its handles can be dragged.
    public const double RoomyHandleRadii = 4.0;

    private const float SegmentPx = 6f;
    private const int MaxSegments = 160;

    private readonly List<Arc> _arcs = new();
    private readonly List<Vector2> _points = new();
    private CelestialBody? _body;
    private BodyStudioPreviewCamera _camera;
    private int _selected = -1;
    private bool _handles;

    public OreRegionOverlay()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        ClipContents = true;
    }

    public void SetRegions(CelestialBody body, BodyStudioPreviewCamera camera, IReadOnlyList<Arc> arcs,
        int selected, bool handles)
    {
        bool same = body == _body && camera.Equals(_camera) && selected == _selected && handles == _handles
                    && arcs.Count == _arcs.Count;
        for (int i = 0; same && i < arcs.Count; i++) same = arcs[i].Equals(_arcs[i]);
        if (same) return;
        _body = body;
        _camera = camera;
        _selected = selected;
        _handles = handles;
        _arcs.Clear();
        for (int i = 0; i < arcs.Count; i++) _arcs.Add(arcs[i]);
        QueueRedraw();
    }

    // Where a screen point lands in world coordinates.
    public Vec2D ToWorld(Vector2 point) =>
        _camera.ScreenToWorld(new Vec2D(point.X, point.Y), new Vec2D(Size.X, Size.Y));

    // The handle of the selected arc under the pointer, picked in screen space. Returns
    // None when no handle is hit or the arc is too short to show its handles.
    internal ResourceRegionEdge PickSelectedHandle(Vector2 pointer, bool touch)
    {
        if (!_handles || _body is not { Radius: > 0 } body || _camera.Zoom <= 0
            || _selected < 0 || _selected >= _arcs.Count) return ResourceRegionEdge.None;
        Arc arc = _arcs[_selected];
        double halfRad = Math.Max(arc.HalfRad, AppTheme.S(MinHalfWidthPx) / _camera.Zoom / body.Radius);
        if (2 * halfRad * body.Radius * _camera.Zoom < 4 * AppTheme.S(HandleRadiusPx)) return ResourceRegionEdge.None;
        double lift = AppTheme.S(HandleRadiusPx + 0.5f) / _camera.Zoom;
        var view = new Vec2D(Size.X, Size.Y);
        int end = EditorHandleTargets.PickArcEnd(pointer,
            Screen(body, arc.Center - halfRad, lift, view),
            Screen(body, arc.Center + halfRad, lift, view),
            Screen(body, arc.Center, lift, view),
            new Rect2(Vector2.Zero, Size), touch);
        if (end < 0) return ResourceRegionEdge.Start;
        return end > 0 ? ResourceRegionEdge.End : ResourceRegionEdge.None;
    }

    public override void _Draw()
    {
        if (_body is not { Radius: > 0 } body || _camera.Zoom <= 0 || _arcs.Count == 0) return;
        double zoom = _camera.Zoom;
        double radius = body.Radius;
        var view = new Vec2D(Size.X, Size.Y);
        Vec2D center = _camera.Center;
        double viewRadius = view.Length * 0.5 / zoom;
        double distance = center.Length;
        double viewAngle = Math.Atan2(center.Y, center.X);
        double window = distance > viewRadius && distance > 0
            ? Math.Min(Math.PI, Math.Asin(Math.Min(1.0, viewRadius / distance)) + viewRadius / radius)
            : Math.PI;

        // Unselected regions first; the selected one is drawn last, on top.
        for (int pass = 0; pass < 2; pass++)
        for (int i = 0; i < _arcs.Count; i++)
            if (i == _selected == (pass == 1)) DrawArc(body, _arcs[i], i == _selected, viewAngle, window,
                                                       zoom, radius, view);
    }

    private void DrawArc(CelestialBody body, Arc arc, bool selected, double viewAngle, double window,
        double zoom, double radius, Vec2D view)
    {
        double halfRad = Math.Max(arc.HalfRad, AppTheme.S(MinHalfWidthPx) / zoom / radius);
        double from = -halfRad;
        double to = halfRad;
        if (window < Math.PI)
        {
            // Only the part of the arc the camera can see.
            double about = ResourceDeposits.Delta(arc.Center, viewAngle);
            from = Math.Max(-halfRad, about - window);
            to = Math.Min(halfRad, about + window);
            if (from > to) return;
        }
        double lift = AppTheme.S(ClearancePx) / zoom;
        float band = AppTheme.S(BandPx);
        int count = (int)Math.Clamp(Math.Ceiling((to - from) * radius * zoom / AppTheme.S(SegmentPx)),
                                    2, MaxSegments);
        _points.Clear();
        for (int i = 0; i <= count; i++)
        {
            double angle = arc.Center + from + (to - from) * i / count;
            _points.Add(Screen(body, angle, lift + 0.5 * band / zoom, view));
        }

        Vector2[] points = _points.ToArray();
        Color ink = AppTheme.ResourceOnArtwork(arc.Kind);
        Color underlay = selected ? AppTheme.WithA(AppTheme.AccentOnArtwork.Dark, 0.9f) : Backing;
        DrawPolyline(points, underlay, band + AppTheme.S(selected ? SelectedBackingPx : BackingPx), antialiased: true);
        DrawPolyline(points, ink, band, antialiased: true);

        if (Math.Abs(ResourceDeposits.Delta(arc.Center, viewAngle)) <= window)
        {
            Vector2 origin = Screen(body, arc.Center, lift + band / zoom, view);
            Vector2 beyond = Screen(body, arc.Center, lift + band / zoom + 1.0 / zoom, view);
            var outward = beyond - origin;
            outward = outward.LengthSquared() < 1e-8f ? Vector2.Up : outward.Normalized();
            float pipRadius = AppTheme.S(PipRadiusPx);
            for (int i = 0; i < Math.Clamp(arc.Richness, 1, 3); i++)
            {
                Vector2 pip = origin + outward * AppTheme.S(PipStartPx + i * PipStepPx);
                DrawCircle(pip, pipRadius + AppTheme.S(1.2f), Backing);
                DrawCircle(pip, pipRadius, ink);
            }
        }

        if (!selected || !_handles) return;
        // Too short an arc shows no handles.
        if (2 * halfRad * radius * zoom < 4 * AppTheme.S(HandleRadiusPx)) return;
        DrawHandle(body, arc.Center - halfRad, viewAngle, window, lift + 0.5 * band / zoom, view);
        DrawHandle(body, arc.Center + halfRad, viewAngle, window, lift + 0.5 * band / zoom, view);
    }

    private void DrawHandle(CelestialBody body, double end, double viewAngle, double window, double lift, Vec2D view)
    {
        if (Math.Abs(ResourceDeposits.Delta(end, viewAngle)) > window) return;
        Vector2 at = Screen(body, end, lift, view);
        float r = AppTheme.S(HandleRadiusPx);
        DrawCircle(at, r + AppTheme.S(2.0f), Backing);
        DrawCircle(at, r, AppTheme.AccentOnArtwork.Dark);
        DrawCircle(at, r * 0.4f, Backing);
    }

    private Vector2 Screen(CelestialBody body, double angle, double lift, Vec2D view)
    {
        double r = body.SurfaceRadiusAt(angle) + lift;
        Vec2D p = _camera.WorldToScreen(new Vec2D(Math.Cos(angle) * r, Math.Sin(angle) * r), view);
        return new Vector2((float)p.X, (float)p.Y);
    }

    // One painted arc: where it sits, how far it spreads, what it holds and how rich it is.
    // Equatable, so unchanged regions skip a redraw.
    public readonly record struct Arc(double Center, double HalfRad, ResourceKind Kind, int Richness);
}
