using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Godot;
using GarleZa.Core.Bodies;
using GarleZa.Core.Hud;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.UI;
using Orbit = GarleZa.Core.Orbit.OrbitSolver;

namespace GarleZa.UI.Hud;

/// <summary>
/// The orbit map: the planned orbit drawn to scale, apsides marked. It repaints only when
/// <see cref="Commit"/> sees a change.
/// </summary>
public partial class OrbitMapPainter : Control
{
    private const int Samples = 160;
    private const float MinSide = 120f;
    private const float MinSideTouch = 96f;
    private const float Pad = 20f;
    private const float Dash = 4f;
    private const float DashGap = 3f;

    public string BodyName = "";
    public Color BodyColor = AppTheme.Deck.Label;
    public double AtmosphereHeight;
    public double BodyRadius;
    public double SoiRadius = double.PositiveInfinity;
    public double FrameRadius = 1;

    public KeplerianElements? Craft;
    public Vec2D CraftPosition;
    public KeplerianElements? Target;
    public Vec2D? TargetPosition;
    public KeplerianElements? PostBurn;
    public Vec2D? NodePosition;
    /// <summary>Apex of a path with no orbit of its own, drawn as a line from the ground beneath it.</summary>
    public Vec2D? RadialApex;
    /// <summary>Direction to a target, drawn as a bearing mark on the frame's edge.</summary>
    public Vec2D? TargetBearing;
    public string TargetName = "";
    /// <summary>Opens the map. Fired on a tap that lifts where it began.</summary>
    public System.Action? Clicked;

    // Water discs, shared across panels and collected with the map they were built from.
    private static readonly ConditionalWeakTable<WaterMapProjection, ImageTexture> Discs = new();
    /// <summary>
    /// MinValue marks nothing drawn yet; resetting to it makes the next Commit repaint.
    /// </summary>
    private long _drawnKey = long.MinValue;
    /// <summary>
    /// Reused by every Path call, so the sample count never exceeds Samples.
    /// </summary>
    private readonly Vec2D[] _points = new Vec2D[Samples];
    private readonly HudTouchGesture _tap = new();
    private WaterMapProjection? _waterMap;
    private ImageTexture? _waterDisc;
    private int _waterRequest;
    private readonly OrbitMapCraftMarker _craftMarker = new() { Name = "Craft" };
    /// <summary>
    /// Scratch buffer shared by all instances; it is filled and drawn within a single BearingMark
    /// call.
    /// </summary>
    private static readonly Vector2[] Chevron = new Vector2[3];

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Pass;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        ClipContents = true;
        TooltipText = Loc.T("Open the map");
        AddChild(_craftMarker);
        Resized += () =>
        {
            // A new canvas size lays out the same geometry again, so the repaint memo is stale too.
            _drawnKey = long.MinValue;
            _craftMarker.Invalidate();
            QueueRedraw();
        };
    }

    /// <summary>
    /// The craft's current position, as a child <see cref="CanvasItem"/>: the parent draws once per
    /// committed index, and its generation is what moved.
    /// </summary>
    public void PlaceCraft(Vec2D position, Vec2D nose) =>
        _craftMarker.Show(ToScreen(position), new Vector2((float)nose.X, (float)nose.Y));

    public void HideCraft() => _craftMarker.Hide();

    public override void _EnterTree() => AppTheme.Deck.Changed += OnDeckChanged;
    public override void _ExitTree() => AppTheme.Deck.Changed -= OnDeckChanged;

    private void OnDeckChanged()
    {
        // The frame is em-relative: a different line metric relays out and needs a fresh draw.
        UpdateMinimumSize();
        _drawnKey = long.MinValue;
        _craftMarker.Invalidate();
        QueueRedraw();
    }

    private bool _touchHud;

    /// <summary>
    /// True in the touch layout, where the frame is sized to fit the safe area above the strip.
    /// Assigning it is the single way to switch: it re-runs layout, unlike writing the field.
    /// </summary>
    public bool TouchHud
    {
        get => _touchHud;
        set
        {
            // Leaving it unchanged skips a needless relayout.
            if (_touchHud == value) return;
            _touchHud = value;
            UpdateMinimumSize();
        }
    }

    public override Vector2 _GetMinimumSize()
    {
        // Rounded up to whole pixels so the square side is an integer.
        var side = Mathf.Ceil(AppTheme.Deck.S(_touchHud ? MinSideTouch : MinSide));
        return new Vector2(side, side);
    }

    public override void _GuiInput(InputEvent @event)
    {
        // A lost capture ends the gesture as surely as a lift.
        if (@event is InputEventScreenTouch { Canceled: true }) { _tap.Cancel(); return; }
        switch (_tap.Feed(@event))
        {
            case HudTouchGesture.Phase.Down:
            case HudTouchGesture.Phase.Move:
                // Held on the map: a scroll over it must not reach the camera beneath.
                AcceptEvent();
                return;
            case HudTouchGesture.Phase.Up: break;
            default: return;
        }
        // A tap up reads as a click only where it began: a drag that wanders over is a scroll,
        // caught by the InputMap, and must not click through to the map behind it.
        var click = _tap.WasTap && _tap.Position.DistanceTo(_tap.Start) <= AppTheme.Deck.S(10)
                    && new Rect2(Vector2.Zero, Size).HasPoint(_tap.Position);
        // The release is consumed whether or not it counts as a click.
        AcceptEvent();
        if (click) Clicked?.Invoke();
    }

    public override void _Notification(int what)
    {
        // A scroll taking over, leaving the tree or being hidden all end the gesture.
        if (what == NotificationScrollBegin || what == NotificationExitTree
            || (what == NotificationVisibilityChanged && !IsVisibleInTree()))
            _tap.Cancel();
    }

    /// <summary>
    /// FrameRadius is floored at 1 so a zero or negative frame can't divide by zero. A 120-unit
    /// square at scale 1 with FrameRadius 6000 gives (60 − 20) / 6000 ≈ 0.0067 px per unit.
    /// </summary>
    private float Scale => (Mathf.Min(Size.X, Size.Y) * 0.5f - AppTheme.Deck.S(Pad))
                           / (float)Math.Max(1, FrameRadius);
    private Vector2 Center => Size * 0.5f;

    private Vector2 ToScreen(Vec2D p) => Center + new Vector2((float)(p.X * Scale), (float)(p.Y * Scale));

    /// <summary>
    /// Repaints only when a committed index <i>or the point on screen</i> changed: two readouts can
    /// round alike while the craft has moved a pixel. <paramref name="inputsKey"/> covers the readouts;
    /// the projected craft and target positions cover position.
    /// </summary>
    public void Commit(long inputsKey)
    {
        var self = ToScreen(CraftPosition);
        // The key folds the committed index with the craft's pixel position, so a sub-pixel move
        // never repaints but a whole-pixel one does. With inputsKey 5 and the craft at (40.4,
        // 61.6): 5 × 1000003 + 40 × 7919 + 62 = 5316837. Overflow wraps silently in C#'s default
        // unchecked context.
        var key = inputsKey * 1000003L + ((long)Mathf.Round(self.X) * 7919L) + (long)Mathf.Round(self.Y);
        if (TargetPosition is { } where)
        {
            var mark = ToScreen(where);
            key = key * 31L + ((long)Mathf.Round(mark.X) * 131L) + (long)Mathf.Round(mark.Y);
        }
        if (key == _drawnKey) return;
        _drawnKey = key;
        QueueRedraw();
    }

    /// <summary>Fills the disc with the body's water mask, built off the main thread and cached per map.</summary>
    public void SetWater(WaterMapProjection? map, double bodyRadius)
    {
        // Passing the same map again keeps the current disc and any build under way.
        if (ReferenceEquals(map, _waterMap)) return;
        _waterMap = map;
        _waterDisc = null;
        // The counter advances even when the map is cleared, so a build still running for an
        // earlier map finds its number stale and leaves the disc alone.
        var request = ++_waterRequest;
        // The negated test also rejects a NaN radius.
        if (map == null || !(bodyRadius > 0)) return;
        if (Discs.TryGetValue(map, out var cached)) { _waterDisc = cached; return; }
        _ = BuildWaterDisc(map, bodyRadius, request);
    }

    private async Task BuildWaterDisc(WaterMapProjection map, double bodyRadius, int request)
    {
        byte[] mask;
        try
        {
            mask = await Task.Run(() => OrbitMapDiscMask.Build(map, bodyRadius, 256));
        }
        catch (Exception e) { GD.PushWarning($"Orbit map: water disc build failed: {e.Message}"); return; }
        // This node may have been freed while the mask was built.
        if (!GodotObject.IsInstanceValid(this)) return;
        // Another panel may have finished the same map first; its texture is reused rather than
        // replaced.
        if (!Discs.TryGetValue(map, out var disc))
        {
            // La8 takes two bytes per pixel, so the mask must hold 256 × 256 × 2 = 131072 bytes.
            using var img = Image.CreateFromData(256, 256, false, Image.Format.La8, mask);
            disc = ImageTexture.CreateFromImage(img);
            // The texture is cached before the staleness check, so a build this panel no longer
            // wants still serves other panels showing the same map.
            Discs.AddOrUpdate(map, disc);
        }
        if (request != _waterRequest) return;
        _waterDisc = disc;
        _drawnKey = long.MinValue;
        QueueRedraw();
    }

    private void DrawBodyDisc(Vector2 center, float radius)
    {
        var plain = BodyColor; plain.A = 1f;
        // Atmosphere is drawn only once the disc is larger than 6 units.
        if (AtmosphereHeight > 0 && radius > AppTheme.Deck.S(6))
        {
            var thick = (float)(AtmosphereHeight * Scale);
            // Thin atmospheres still get a stroke of at least 1.5 units.
            var stroke = Mathf.Max(AppTheme.Deck.S(1.5f), thick);
            var haze = plain.Lightened(0.45f);
            haze.A = 0.35f;
            // The ring is centred half a stroke out, so its inner edge sits on the surface.
            DrawArc(center, radius + stroke * 0.5f, 0f, Mathf.Tau, 64, haze, stroke, true);
        }
        if (_waterDisc != null && radius >= AppTheme.Deck.S(6))
            DrawTextureRect(_waterDisc, new Rect2(center - new Vector2(radius, radius), new Vector2(radius, radius) * 2), false, plain);
        else
            DrawCircle(center, radius, plain, antialiased: true);
    }

    public override void _Draw()
    {
        var line = AppTheme.Deck.Hairline;
        var scale = Scale;
        var center = Center;
        var font = AppTheme.HudFont;
        var hint = AppTheme.Deck.FontSize(10);

        // The body itself, and the soi bound beyond which the plan is a coast rather than a capture.
        var bodyRadius = Mathf.Max((float)(BodyRadius * scale), AppTheme.Deck.S(2.5f));
        DrawBodyDisc(center, bodyRadius);
        var soiPx = (float)(SoiRadius * scale);
        // The SOI circle is drawn only when it is finite and fits inside the control.
        if (double.IsFinite(SoiRadius) && soiPx < Mathf.Min(Size.X, Size.Y) * 0.5f)
            DashedCircle(center, soiPx, AppTheme.Deck.Unit);
        DrawString(font, new Vector2(AppTheme.Deck.S(1), Mathf.Round(AppTheme.LayoutFont(font).GetAscent(hint))),
            BodyName, HorizontalAlignment.Left, -1, hint, AppTheme.Deck.Label);

        var width = line * 1.5f;
        var ground = Math.Max(BodyRadius, 1);
        var horizon = FrameRadius * 1.6;

        // Target and planned paths first, so the craft's own geometry reads on top.
        if (Target is { } tgt)
            Path(tgt, TargetPosition is { } tpos ? AnomalyOf(tgt, tpos) : 0, ground, SoiRadius, horizon,
                 AppTheme.Deck.Cyan with { A = 0.65f }, width, dashedAll: false);
        if (PostBurn is { } burn)
        {
            // A node is a live thing to hold, so position it where *it* is, not where the craft sits:
            // sampling from the craft's anomaly runs the arc out past the node and off the screen,
            // which reads as no node mark for the whole of the burn.
            if (NodePosition is { } node)
                Path(burn, AnomalyOf(burn, node), ground, SoiRadius, horizon,
                     AppTheme.Deck.Magenta, width, dashedAll: true);
        }

        // No orbit of its own yet: a line from the ground beneath the craft out to its apex.
        if (Craft == null && RadialApex is { } apex && apex.Length > 0)
        {
            // This is the surface point on the apex's own ray; a negative radius is treated as 0.
            var footfall = apex * (Math.Max(BodyRadius, 0) / apex.Length);
            DrawLine(ToScreen(footfall), ToScreen(apex), AppTheme.Deck.Ink, width, true);
            // Label it only once it clears the ground by the frame's padding.
            var farFromGround = (apex.Length - BodyRadius) * Scale >= AppTheme.Deck.S(Pad);
            Apsis(apex, farFromGround ? Loc.T("Ap") : "", font, hint);
        }

        if (Craft is { } el)
        {
            Path(el, AnomalyOf(el, CraftPosition), ground, SoiRadius, horizon,
                 AppTheme.Deck.Ink, width, dashedAll: false);
            Apsides(el, font, hint);
        }

        // The target and node marks, drawn by the marker child.
        _craftMarker.SetMarks(
            TargetPosition is { } tp ? ToScreen(tp) : null,
            NodePosition is { } np ? ToScreen(np) : null);

        // A target with no geometry to draw: a bearing mark on the bound instead, so it is still
        // somewhere to point.
        if (TargetBearing is { } bearing)
            BearingMark(bearing, font, hint);
    }

    private void BearingMark(Vec2D bearing, Font font, int hint)
    {
        var dir = new Vector2((float)bearing.X, (float)bearing.Y);
        // A near-zero bearing has no direction to normalise.
        if (dir.LengthSquared() < 1e-12f) return;
        dir = dir.Normalized();
        var side = new Vector2(-dir.Y, dir.X);
        // The tip sits 3 units inside the edge so it isn't clipped.
        var radius = Mathf.Min(Size.X, Size.Y) * 0.5f - AppTheme.Deck.S(3);
        var tip = Center + dir * radius;
        var s = AppTheme.Deck.S(5f);
        Chevron[0] = tip;
        Chevron[1] = tip - dir * s * 1.2f + side * s * 0.7f;
        Chevron[2] = tip - dir * s * 1.2f - side * s * 0.7f;
        DrawColoredPolygon(Chevron, AppTheme.Deck.Cyan);
        if (TargetName.Length == 0) return;
        var size = font.GetStringSize(TargetName, HorizontalAlignment.Left, -1f, hint);
        // The label is pulled inward past the chevron by half its width horizontally and half its
        // height vertically, so it clears the tip from any side.
        var centre = tip - dir * (s * 1.2f + AppTheme.Deck.S(4) + size.X * 0.5f * Mathf.Abs(dir.X)
                                  + size.Y * 0.5f * Mathf.Abs(dir.Y));
        DrawString(font, new Vector2(Mathf.Round(centre.X - size.X * 0.5f),
                                     Mathf.Round(centre.Y + AppTheme.LayoutFont(font).GetAscent(hint) * 0.4f)),
            TargetName, HorizontalAlignment.Left, -1, hint, AppTheme.Deck.Cyan);
    }

    /// <summary>
    /// This is the angle from periapsis and is not wrapped. Position (0, 1) with ω = π gives π/2 −
    /// π = −π/2.
    /// </summary>
    private static double AnomalyOf(KeplerianElements el, Vec2D position) =>
        Math.Atan2(position.Y, position.X) - el.ArgumentOfPeriapsis;

    /// <summary>
    /// One orbit from the given anomaly: solid up to the point the sketcher reports, dashed after it.
    /// </summary>
    private void Path(KeplerianElements el, double fromTheta, double ground, double soi,
        double draw, Color color, float width, bool dashedAll)
    {
        var n = OrbitSketch.Sample(el, fromTheta, ground, soi, draw, _points, out var dashed);
        if (n < 2) return;
        // Segments 1 to dashed-1 are solid and the rest are dashed; dashedAll sets solid to 0, so
        // every segment is dashed. With dashed = 50, segments 1–49 are solid.
        var solid = dashedAll ? 0 : Math.Max(0, dashed - 1);
        var previous = ToScreen(_points[0]);
        var phase = 0f; // continuous through the run, so the dashes don't restart at each segment
        for (var i = 1; i < n; i++)
        {
            var point = ToScreen(_points[i]);
            if (i <= solid) DrawLine(previous, point, color, width, true);
            else phase = DashedSegment(previous, point, color, width, phase);
            previous = point;
        }
    }

    private float DashedSegment(Vector2 a, Vector2 b, Color color, float width, float phase)
    {
        var dash = AppTheme.Deck.S(Dash);
        var period = dash + AppTheme.Deck.S(DashGap);
        var length = a.DistanceTo(b);
        // The negated tests also skip NaN lengths.
        if (!(length > 0) || !(period > 0)) return phase;
        var direction = (b - a) / length;
        // PosMod keeps the carried phase in [0, period). With dash 4 and gap 3 the period is 7; a
        // phase of 10 gives shift 3, so the first dash covers only 0..1 of this segment.
        var shift = Mathf.PosMod(phase, period);
        var start = -shift;
        // Caps the dash count at 4096 for very long segments. A length of 20 with shift 3 gives
        // ceil(23 / 7) = 4.
        var count = Mathf.Min(Mathf.CeilToInt((length + shift) / period), 4096);
        var at = 0;
        while (at < count)
        {
            var p0 = Mathf.Max(start, 0f);
            var p1 = Mathf.Min(start + dash, length);
            if (p1 > p0) DrawLine(a + direction * p0, a + direction * p1, color, width, true);
            at++;
            start += period;
        }
        // Returns the distance run so far, so the next segment continues the same dash pattern.
        return shift + length;
    }

    private void DashedCircle(Vector2 center, float radius, Color color)
    {
        // Circles under 2 units are not drawn.
        if (radius < 2) return;
        var dash = AppTheme.Deck.S(Dash);
        var step = dash + AppTheme.Deck.S(DashGap);
        // At least 8 dashes, even on small circles. Radius 50 with a step of 7 gives floor(314.16
        // / 7) = 44.
        var segments = Mathf.Max(8, Mathf.FloorToInt(Mathf.Tau * radius / step));
        // Each dash fills dash/step of its slot; the remainder is the gap.
        var dashAngle = Mathf.Tau / segments * (dash / step);
        for (var i = 0; i < segments; i++)
        {
            var a0 = Mathf.Tau * i / segments;
            DrawArc(center, radius, a0, a0 + dashAngle, 3, color, AppTheme.Deck.Hairline, true);
        }
    }

    private void Apsides(KeplerianElements el, Font font, int hint)
    {
        if (el.Eccentricity < 0.002) return; // circular: a single apsis, no useful mark
        // Label the apses only where the plan is large enough that "Pe"/"Ap" won't sit on top of each
        // other or run off-screen: at the surface-relative coast scale they'd land at the same pixel.
        var labelApses = (el.IsElliptic ? el.PeriapsisRadius + el.ApoapsisRadius : el.PeriapsisRadius * 4) * Scale
                         >= AppTheme.Deck.S(40);
        // A periapsis below the surface gets no mark.
        if (el.PeriapsisRadius > BodyRadius)
            Apsis(Orbit.PeriapsisPoint(el), labelApses ? Loc.T("Pe") : "", font, hint);
        // Only an ellipse whose apoapsis lies inside the SOI gets an Ap mark.
        if (el.IsElliptic && el.ApoapsisRadius < SoiRadius
            && Orbit.ApoapsisPoint(el) is { } ap)
            Apsis(ap, labelApses ? Loc.T("Ap") : "", font, hint);
    }

    private void Apsis(Vec2D point, string label, Font font, int hint)
    {
        var screen = ToScreen(point);
        var outward = screen - Center;
        // An apsis at the centre has no outward direction to orient the tick.
        if (outward.LengthSquared() < 1e-6f) return;
        outward = outward.Normalized();
        var mark = AppTheme.Deck.S(4f);
        DrawLine(screen - outward * mark, screen + outward * mark, AppTheme.Deck.Ink,
            AppTheme.Deck.Hairline * 1.5f);
        if (label.Length == 0) return;
        var size = font.GetStringSize(label, HorizontalAlignment.Left, -1f, hint);
        var offset = mark + AppTheme.Deck.S(3) + size.X * 0.5f;
        const float margin = 1f;
        var centre = ClampLabel(screen + outward * offset, size, margin);
        // A label pushed back along the ray it sits on is clamped onto the mark: on the horizontal the
        // outward direction has no vertical component, so clamping *is* the collision. Put it on the
        // inward side when that is what happened, rather than overdraw the mark or paste it in a corner.
        var clear = new Rect2(centre - size * 0.5f, size).Grow(AppTheme.Deck.S(1));
        if (clear.HasPoint(screen)) centre = ClampLabel(screen - outward * offset, size, margin);
        DrawString(font, new Vector2(Mathf.Round(centre.X - size.X * 0.5f),
            Mathf.Round(centre.Y + AppTheme.LayoutFont(font).GetAscent(hint) * 0.4f)),
            label, HorizontalAlignment.Left, -1, hint, AppTheme.Deck.Label);
    }

    /// <summary>
    /// The Max keeps the upper bound from falling below the lower one. A label wider than the
    /// control then pins to the left or top margin.
    /// </summary>
    private Vector2 ClampLabel(Vector2 centre, Vector2 size, float margin) => new(
        Mathf.Clamp(centre.X, margin + size.X * 0.5f, Mathf.Max(margin + size.X * 0.5f, Size.X - margin - size.X * 0.5f)),
        Mathf.Clamp(centre.Y, margin + size.Y * 0.5f, Mathf.Max(margin + size.Y * 0.5f, Size.Y - margin - size.Y * 0.5f)));
}
