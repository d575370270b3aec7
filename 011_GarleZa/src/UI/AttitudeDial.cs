using System;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.Engine;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>
/// The attitude dial: the nose needle against local up, with the SAS hold directions as tappable
/// dots around it. It draws either as a deck gauge face or, with <see cref="CompactKey"/>, as a
/// framed compact key with an SAS legend.
/// </summary>
public partial class AttitudeDial : Control
{
    /// <summary>Below this speed the prograde and retrograde dots are not shown.</summary>
    private const double ProgradeMinSpeed = 1.0;

    public Func<Vessel?>? VesselGetter;

    /// <summary>Optional navigation-velocity override for display dots; physics stays on vessel.</summary>
    public Func<Vessel, Vec2D>? NavigationVelocityGetter;

    /// <summary>
    /// Only the dots use the override. Without one they follow the vessel's physics velocity.
    /// </summary>
    private Vec2D VelocityOf(Vessel vessel) =>
        NavigationVelocityGetter?.Invoke(vessel) ?? vessel.State.Velocity;
    /// <summary>True when the vessel is between stars; local up then falls back to screen up.</summary>
    public Func<Vessel, bool>? BetweenStarsGetter;
    public Func<Vec2D?>? ManeuverDirectionGetter;
    public Func<Vec2D?>? NodeDirectionGetter;
    public Func<Vec2D?>? TargetDirectionGetter;
    public Func<bool>? ShowTargetPairGetter;
    public Func<Vec2D?>? AscentDirectionGetter;

    /// <summary>Tap on the dial face, or anywhere on the compact key.</summary>
    public Action? Clicked;

    /// <summary>Tap on a direction dot.</summary>
    public Action<SasHoldMode>? DotClicked;

    /// <summary>Tap outside the attitude disc.</summary>
    public Action? OutsideClicked;

    public double? TiltDegrees { get; private set; }

    /// <summary>Draws the compact framed key instead of the deck face.</summary>
    private bool _compactKey;
    public bool CompactKey
    {
        get => _compactKey;
        set
        {
            if (_compactKey == value)
            {
                return;
            }

            _compactKey = value;
            // A half-made press from the other input mode must not fire after the switch.
            _compactTap.Cancel();
            TooltipText = value ? Loc.T("Attitude and SAS controls") : "";
            // Forces the next _Process to see a changed key, so a mode switch is never skipped by
            // the draw-key check.
            _lastDrawKey = long.MinValue;
            QueueRedraw();
        }
    }

    /// <summary>
    /// Fire on touch release (like toolbar buttons) instead of touch-down.
    /// </summary>
    public bool ReleaseTap { get; set; }

    /// <summary>Tracks a press on the compact key or in release-tap mode so it fires only on a short tap.</summary>
    private readonly HudTouchGesture _compactTap = new();

    public override void _Ready()
    {
        // The dial takes every press inside its frame, so presses never reach what lies beneath.
        MouseFilter = MouseFilterEnum.Stop;
        // Geometry comes from Size, and Size is not part of the draw key, so a resize must request
        // its own repaint.
        Resized += QueueRedraw;
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (CompactKey || ReleaseTap)
        {
            // A cancelled touch drops the gesture without firing anything.
            if (@event is InputEventScreenTouch { Canceled: true })
            {
                _compactTap.Cancel();
                return;
            }

            var phase = _compactTap.Feed(@event);
            if (phase == HudTouchGesture.Phase.None)
            {
                return;
            }

            // Every phase but None is consumed, so a press the gesture tracks never reaches
            // controls beneath, even when it does not fire.
            AcceptEvent();
            if (phase == HudTouchGesture.Phase.Up && _compactTap.WasTap)
            {
                var travel = _compactTap.Position.DistanceTo(_compactTap.Start);
                // Fires only when the release is within 10 deck units of the press start and still
                // inside the control's rectangle.
                if (travel <= AppTheme.Deck.S(10f)
                    && new Rect2(Vector2.Zero, Size).HasPoint(_compactTap.Position))
                {
                    // The compact key is a single switch; otherwise the tap goes to a dot, the rim or the face.
                    if (CompactKey)
                    {
                        Clicked?.Invoke();
                    }
                    else
                    {
                        ActivateAt(_compactTap.Position);
                    }
                }
            }

            return;
        }

        // In tap-fire mode the action happens on the press itself.
        Vector2? pos = PointerInput.PrimaryTapPosition(@event);
        if (pos == null)
        {
            return;
        }

        ActivateAt(pos.Value);
        AcceptEvent();
    }

    /// <summary>One interaction rule for tap-fire and release-fire: a dot picks its hold, a tap off the disc clears SAS, a tap on the face toggles.</summary>
    private void ActivateAt(Vector2 p)
    {
        if (HitDot(p) is { } hit)
        {
            DotClicked?.Invoke(hit);
        }
        else if (IsOutsideDisc(p))
        {
            OutsideClicked?.Invoke();
        }
        else
        {
            Clicked?.Invoke();
        }
    }

    /// <summary>
    /// A scroll taking over the press, leaving the tree or being hidden drops any half-made tap.
    /// </summary>
    public override void _Notification(int what)
    {
        if (what == NotificationScrollBegin || what == NotificationExitTree
            || (what == NotificationVisibilityChanged && !IsVisibleInTree()))
        {
            _compactTap.Cancel();
        }
    }

    /// <summary>True when the point lies outside the disc; inside is the face and its dots.</summary>
    private bool IsOutsideDisc(Vector2 p)
    {
        var g = Size;
        var c = new Vector2(g.X * 0.5f, g.Y * 0.5f);
        // Uses the same inset radius as _Draw and HitDot, so "outside" means off the drawn disc.
        float r = (float)(Math.Min(g.X, g.Y) * 0.5 - AppTheme.S(1f));
        return p.DistanceTo(c) > r;
    }

    /// <summary>The direction dot under a point, if any - the dials' click-to-select gesture.</summary>
    private SasHoldMode? HitDot(Vector2 p)
    {
        var v = VesselGetter?.Invoke();
        if (v == null)
        {
            return null;
        }

        var g = Size;
        var centre = new Vector2(g.X * 0.5f, g.Y * 0.5f);
        float r = (float)(Math.Min(g.X, g.Y) * 0.5 - AppTheme.S(1f));
        // Below this radius _Draw paints nothing, so no dot can be hit either.
        if (r < 6f)
        {
            return null;
        }

        var s = v.State;
        Vec2D up = Up(v);
        // The pick radius is 16% of the face radius, but never less than 10 units. For r = 100 it
        // is 16 px, unless S(10) is larger. Each closer dot shrinks it, so the nearest dot wins.
        // On an exact tie the later-visited dot wins.
        double best = Math.Max(r * 0.16, AppTheme.S(10f));
        SasHoldMode? hit = null;
        VisitDots(v, VelocityOf(v), up, (mode, dir, _) =>
        {
            float d = p.DistanceTo(DotCentre(centre, r, up, dir));
            if (d <= best)
            {
                best = d;
                hit = mode;
            }
        });
        return hit;
    }

    /// <summary>
    /// One direction dot: its hold, its world direction, and whether SAS is currently holding it.
    /// Drawing and hit testing both walk the dots through <see cref="VisitDots"/>, so they agree.
    /// </summary>
    private delegate void DotVisitor(SasHoldMode mode, Vec2D dir, bool tracked);

    private void VisitDots(Vessel vessel, Vec2D velocity, Vec2D up, DotVisitor visit)
    {
        bool sas = vessel.State.SasEnabled;
        // With SAS off, current is Off, so no dot is reported as tracked.
        SasHoldMode current = sas ? SasAimControls.Shown(vessel) : SasHoldMode.Off;

        // Prograde and retrograde only when the vessel is moving.
        if (velocity.Length > ProgradeMinSpeed)
        {
            visit(SasHoldMode.Prograde, velocity, current == SasHoldMode.Prograde);
            visit(SasHoldMode.Retrograde, -velocity, current == SasHoldMode.Retrograde);
        }

        if (AscentDirectionGetter?.Invoke() is { } asc)
        {
            visit(SasHoldMode.Ascent, asc, current == SasHoldMode.Ascent);
        }

        if (ManeuverDirectionGetter?.Invoke() is { } m)
        {
            visit(SasHoldMode.Maneuver, m, current == SasHoldMode.Maneuver);
        }

        if (NodeDirectionGetter?.Invoke() is { } node)
        {
            visit(SasHoldMode.Node, node, current == SasHoldMode.Node);
        }

        // The radial dots appear only while SAS holds one of them.
        if (current == SasHoldMode.RadialOut)
        {
            visit(current, up, true);
        }
        else if (current == SasHoldMode.RadialIn)
        {
            visit(current, -up, true);
        }

        // The target pair shows when asked for, or while SAS holds one of them.
        bool showPair = ShowTargetPairGetter?.Invoke() ?? false;
        if (showPair
            || current is SasHoldMode.Target or SasHoldMode.AntiTarget)
        {
            if (TargetDirectionGetter?.Invoke() is { } tgt)
            {
                if (showPair
                    || current == SasHoldMode.Target)
                {
                    visit(SasHoldMode.Target, tgt, current == SasHoldMode.Target);
                }

                if (showPair
                    || current == SasHoldMode.AntiTarget)
                {
                    visit(
                        SasHoldMode.AntiTarget,
                        -tgt,
                        current == SasHoldMode.AntiTarget);
                }
            }
        }
    }

    private Vec2D Up(Vessel vessel)
    {
        // Local up is the direction away from the origin. The screen-up fallback is used at the
        // origin (|position| at or below 0.001) or between stars.
        return vessel.State.Position.LengthSquared > 1e-6 && BetweenStarsGetter?.Invoke(vessel) != true
            ? vessel.State.Position.Normalized()
            : new Vec2D(0, -1);
    }

    /// <summary>Screen centre of a direction dot: the same up-relative tilt and ring radius the dots are drawn at.</summary>
    private static Vector2 DotCentre(Vector2 centre, float r, Vec2D up, Vec2D dir)
    {
        return RingPoint(centre, r, (float)SignedAngle(up, dir.Normalized()));
    }

    private long _lastDrawKey = long.MinValue;

    public override void _Process(double delta)
    {
        // Repaint only when the hashed inputs of the drawing have changed.
        long key = DrawKey();
        if (key == _lastDrawKey)
        {
            return;
        }

        _lastDrawKey = key;
        QueueRedraw();
    }

    private long DrawKey()
    {
        // Q quantises an angle to steps of 1/2048 rad and keeps the low 16 bits. For example 1.0
        // rad gives 2048 (0x0800) and -1.0 rad gives 0xF800, so angles that differ by under about
        // 0.0005 rad hash the same and cause no repaint.
        static long Q(double a) => (long)Math.Round(a * 2048) & 0xFFFF;
        var v = VesselGetter?.Invoke();
        if (v == null)
        {
            // With no vessel the key is 0. It differs from the initial long.MinValue, so the first
            // frame still repaints once and _Draw clears TiltDegrees.
            return 0;
        }
        var s = v.State;
        Vec2D up = Up(v);
        double upAngle = Math.Atan2(up.Y, up.X);
        Vec2D vel = VelocityOf(v);
        // A speed at or below ProgradeMinSpeed maps to a fixed sentinel, so the prograde dots
        // appearing or vanishing changes the key.
        double prograde = vel.Length > ProgradeMinSpeed ? Math.Atan2(vel.Y, vel.X) : double.MaxValue;
        double maneuver = ManeuverDirectionGetter?.Invoke() is { } m ? Math.Atan2(m.Y, m.X) : double.MinValue;
        double ascent = AscentDirectionGetter?.Invoke() is { } asc ? Math.Atan2(asc.Y, asc.X) : double.MinValue;
        double node = NodeDirectionGetter?.Invoke() is { } nv ? Math.Atan2(nv.Y, nv.X) : double.MinValue;
        // Bit 0 is set here, and no later term reaches it. A live vessel's key is therefore never
        // 0, which keeps it distinct from the no-vessel key.
        long key = 1
                   | (Q(s.Angle + VesselControlFrame.NoseOffset(v)) << 1)
                   | (Q(upAngle) << 17)
                   | ((prograde == double.MaxValue ? 0xFFFF : Q(prograde)) << 33);
        // The maneuver, ascent and node fields overlap the fields above through XOR. The key is a
        // change detector, not a unique encoding, and each absent direction uses its own sentinel
        // pattern.
        key ^= (maneuver == double.MinValue ? 0x5555 : Q(maneuver)) << 47;
        key ^= (ascent == double.MinValue ? 0x3333 : Q(ascent)) << 29;
        key ^= (node == double.MinValue ? 0x7777 : Q(node)) << 11;
        key ^= ((long)(v.MapColorArgb ?? 0)) << 13;
        // Holding the SAS flag and shown hold mode in the top bits means engaging SAS or switching
        // holds repaints even if no angle moved.
        key ^= ((s.SasEnabled ? 1L : 0L) | ((long)SasAimControls.Shown(v) << 1)) << 59;
        if (s.SasEnabled && s.SasTargetValid)
        {
            // << binds tighter than ^, so this XORs two separately shifted values.
            key ^= Q(s.SasTargetAngle) << 5 ^ Q(s.SasAngleOffset) << 41;
        }

        bool showPair = ShowTargetPairGetter?.Invoke() ?? false;
        if (showPair)
        {
            key ^= 1L << 57;
        }

        // The target direction enters the key only when the target pair could be drawn.
        if ((showPair || (s.SasEnabled && s.SasMode is SasHoldMode.Target or SasHoldMode.AntiTarget))
            && TargetDirectionGetter?.Invoke() is { } dir)
        {
            key ^= Q(Math.Atan2(dir.Y, dir.X)) << 23;
        }

        return key;
    }

    public override void _Draw()
    {
        var vessel = VesselGetter?.Invoke();
        if (vessel == null)
        {
            TiltDegrees = null;
            return;
        }

        var g = Size;
        var centre = new Vector2(g.X * 0.5f, g.Y * 0.5f);
        float r = (float)(Math.Min(g.X, g.Y) * 0.5 - AppTheme.S(1f));
        if (r < 6f)
        {
            return;
        }

        var s = vessel.State;
        Vec2D up = Up(vessel);
        double noseOffset = VesselControlFrame.NoseOffset(vessel);
        double lineAngle = s.Angle + noseOffset;
        // Angle 0 maps to (0,-1), the same vector as the fallback up, so a zero angle with
        // fallback up gives a tilt of 0.
        Vec2D noseDir = new(Math.Sin(lineAngle), -Math.Cos(lineAngle));
        double a = SignedAngle(up, noseDir);
        // Positive tilt is clockwise on screen, because y grows downward.
        TiltDegrees = Mathf.RadToDeg(a);
        if (CompactKey)
        {
            DrawCompactKey(vessel, up, (float)a, s.SasEnabled);
            return;
        }
        DrawDeckFace(this, centre, r);

        // Glyph stroke and size scale with the face.
        float line = Mathf.Max(AppTheme.Deck.Hairline * 1.2f, r * 0.04f);
        float glyph = r * 0.12f;
        Vec2D? tracked = null;
        VisitDots(vessel, VelocityOf(vessel), up, (mode, dir, isTracked) =>
        {
            var col = DeckSasGlyph.ColorOf(mode);
            col.A = isTracked ? 0.95f : 0.55f;
            if (isTracked)
            {
                tracked = dir;
            }

            DeckSasGlyph.Draw(this, DotCentre(centre, r, up, dir), glyph, mode, col, line);
        });

        // While SAS holds, a bug on the rim marks the held aim: the target angle when valid,
        // otherwise the tracked dot's direction.
        if (s.SasEnabled)
        {
            float? bug = null;
            if (s.SasTargetValid)
            {
                // The SAS target angle is in the same frame as s.Angle, so it gets the same nose
                // offset as the needle.
                double target = s.SasTargetAngle + noseOffset;
                Vec2D d = new(Math.Sin(target), -Math.Cos(target));
                bug = (float)SignedAngle(up, d);
            }
            else if (tracked is { } t)
            {
                bug = (float)SignedAngle(up, t.Normalized());
            }

            if (bug is { } tilt)
            {
                DrawSasBug(this, centre, r, tilt, DeckSasGlyph.ColorOf(SasAimControls.Shown(vessel)));
            }
        }

        DrawDeckNeedle(this, centre, r, (float)a, AppTheme.Deck.Ink);
    }

    /// <summary>
    /// The compact key: a framed ring with a top tick, the hold dots on it, the nose needle,
    /// and the SAS legend beneath.
    /// </summary>
    private void DrawCompactKey(Vessel vessel, Vec2D up, float tilt, bool sasEnabled)
    {
        var frame = DeckChrome.SnapInside(this, new Rect2(Vector2.Zero, Size));
        DeckChrome.Frame(this, frame, AppTheme.Deck.Glass, AppTheme.Deck.Line);
        // SAS engaged lights the legend, the needle and the key's bar in green.
        var legend = sasEnabled ? AppTheme.Deck.Green : AppTheme.Deck.Ink;
        if (sasEnabled)
        {
            DeckChrome.LitLegend(this, frame, legend, DeckChrome.KeyBarThickness(true),
                DeckChrome.BarEdge.Bottom);
        }

        // The dial sits above centre and is capped at 36% of the height, leaving the bottom of the
        // key for the SAS legend.
        var centre = new Vector2(Size.X * 0.5f, Size.Y * 0.37f);
        float dialRadius = Mathf.Min(Size.X * 0.42f, Size.Y * 0.36f);
        float ring = dialRadius * 0.86f;
        float line = AppTheme.Deck.Hairline;

        // Ring + top tick, then every hold dot on the ring.
        DrawArc(centre, ring, 0f, Mathf.Tau, 40, AppTheme.Deck.Unit with { A = 0.55f }, line, true);
        DrawLine(
            centre + new Vector2(0, -ring - AppTheme.Deck.S(1.5f)),
            centre + new Vector2(0, -ring + AppTheme.Deck.S(2.5f)),
            AppTheme.Deck.LineStrong,
            line,
            true);
        float dot = AppTheme.Deck.S(2.4f);
        VisitDots(vessel, VelocityOf(vessel), up, (mode, dir, isTracked) =>
        {
            // This ring is not the RingPoint ring. That is harmless, because in compact mode a tap
            // never hit-tests dots.
            var dc = centre + RingDirection((float)SignedAngle(up, dir.Normalized())) * ring;
            var col = DeckSasGlyph.ColorOf(mode);
            // The held dot is drawn 1.35 times larger.
            float b = isTracked ? dot * 1.35f : dot;
            // A scrim disc one line wider sits under each dot to separate it from the ring.
            DrawCircle(dc, b + line, AppTheme.Deck.Scrim);
            // Holds pointing opposite a direction draw as hollow rings, the others as filled
            // discs.
            if (mode is SasHoldMode.Retrograde or SasHoldMode.RadialIn or SasHoldMode.AntiTarget)
            {
                DrawArc(dc, b - line * 0.5f, 0f, Mathf.Tau, 16, col, line * 1.5f, true);
            }
            else
            {
                DrawCircle(dc, b, col);
            }
        });

        DrawDeckNeedle(this, centre, ring * 0.92f, tilt, legend);
        var legendFont = AppTheme.HudBoldFont;
        int legendSize = AppTheme.Deck.FontSize(11);
        float legendWidth = legendFont.GetStringSize(
            Loc.T("SAS"),
            HorizontalAlignment.Left,
            -1,
            legendSize).X;
        DrawString(legendFont,
            new Vector2(Mathf.Round((Size.X - legendWidth) * 0.5f), Mathf.Round(Size.Y - AppTheme.Deck.S(7))),
            Loc.T("SAS"),
            HorizontalAlignment.Left,
            -1,
            legendSize,
            legend);
    }

    /// <summary>The deck gauge face: glass disc, rim and twelve ticks.</summary>
    private static void DrawDeckFace(CanvasItem canvas, Vector2 centre, float r)
    {
        float line = AppTheme.Deck.Hairline;
        canvas.DrawCircle(centre, r, AppTheme.Deck.Glass);
        canvas.DrawArc(centre, r - line * 0.5f, 0f, Mathf.Tau, 64, AppTheme.Deck.LineStrong, line, true);

        // Twelve ticks, longer and stronger at the four quarters.
        for (int i = 0; i < 12; i++)
        {
            // i = 0, 3, 6, 9 are the top, right, bottom and left ticks, because ticks step 30
            // degrees clockwise from the top.
            bool quarter = i % 3 == 0;
            float a = -Mathf.Pi * 0.5f + Mathf.Tau * i / 12f;
            var d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            float len = r * (quarter ? 0.17f : 0.09f);
            canvas.DrawLine(centre + d * (r - len), centre + d * (r - line),
                quarter ? AppTheme.Deck.LineStrong : AppTheme.Deck.Unit, line, true);
        }
    }

    /// <summary>
    /// These buffers are reused on every call to avoid per-draw allocation. Each call overwrites
    /// them in full before use.
    /// </summary>
    private static readonly Vector2[] Bug = new Vector2[3];
    private static readonly Vector2[] Wedge = new Vector2[4];
    private static readonly Vector2[] WedgeOutline = new Vector2[5];

    /// <summary>
    /// The SAS follow bug: a wedge at the rim pointing inward at the held aim, in the hold's colour.
    /// </summary>
    private static void DrawSasBug(CanvasItem canvas, Vector2 centre, float r, float tilt, Color color)
    {
        // Tilt 0 points at the top of the face, and the angle grows clockwise, as in
        // RingDirection.
        float a = -Mathf.Pi * 0.5f + tilt;
        var radial = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
        var across = new Vector2(-radial.Y, radial.X);
        // The bug is at least 2.5 deck units wide each side, so it stays visible on small faces.
        float half = Mathf.Max(AppTheme.Deck.S(2.5f), r * 0.12f);
        float depth = half * 1.25f;
        var tip = centre + radial * (r - AppTheme.Deck.Hairline);
        Bug[0] = tip + across * half;
        Bug[1] = tip - across * half;
        Bug[2] = tip - radial * depth;
        canvas.DrawColoredPolygon(Bug, color);
    }

    /// <summary>
    /// The needle: a flat arrowhead wedge filled in the given ink and outlined in the scrim.
    /// </summary>
    internal static void DrawDeckNeedle(CanvasItem canvas, Vector2 centre, float r, float tilt, Color ink)
    {
        float a = -Mathf.Pi * 0.5f + tilt;
        var dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
        var side = new Vector2(-dir.Y, dir.X);
        Vector2 P(float along, float across) => centre + dir * (r * along) + side * (r * across);
        Wedge[0] = P(0.68f, 0f);
        Wedge[1] = P(-0.4f, 0.28f);
        Wedge[2] = P(-0.2f, 0f);
        Wedge[3] = P(-0.4f, -0.28f);
        canvas.DrawColoredPolygon(Wedge, ink);
        for (int i = 0; i < Wedge.Length; i++)
        {
            WedgeOutline[i] = Wedge[i];
        }

        // The outline repeats the first point to close the wedge, which is why WedgeOutline has
        // one more slot than Wedge.
        WedgeOutline[Wedge.Length] = Wedge[0];
        canvas.DrawPolyline(WedgeOutline, AppTheme.Deck.Scrim, AppTheme.Deck.Hairline, true);
    }

    internal static void DrawFace(CanvasItem canvas, Vector2 centre, float r)
    {
        canvas.DrawCircle(centre, r, (Color)AppTheme.SurfaceFill(AppTheme.SurfaceRaised, 0.26f));
        canvas.DrawArc(centre, r, 0f, Mathf.Tau, 48,
            (Color)AppTheme.WithA(AppTheme.HudText, 0.4f), (float)Math.Max(1d, AppTheme.S(1.2)), true);

        // Twelve even ticks around the face.
        float len = r * 0.09f;
        UiColor tick = AppTheme.WithA(AppTheme.TextSecondary, 0.3f);
        for (int i = 0; i < 12; i++)
        {
            float a = -Mathf.Pi * 0.5f + Mathf.Tau * i / 12f;
            var d = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            canvas.DrawLine(centre + d * (r - len), centre + d * (r - AppTheme.S(1.5f)),
                (Color)tick, (float)Math.Max(1d, AppTheme.S(1.1f)));
        }
    }

    /// <summary>
    /// A direction dot: when tracked, a small centre disc inside a ring; otherwise a disc with its
    /// centre punched out in the canvas colour.
    /// </summary>
    internal static void DrawDirectionDot(
        CanvasItem canvas,
        Vector2 dc,
        float r,
        Color col,
        bool tracked)
    {
        Color m = AppTheme.WithA(col, 0.95f);
        // The stroke is never thinner than 1 px.
        float width = Math.Max(1f, r * 0.045f);
        if (tracked)
        {
            canvas.DrawCircle(dc, (float)Math.Max(1d, AppTheme.S(1f)), m);
            canvas.DrawArc(dc, r * 0.115f, 0f, Mathf.Tau, 24, m, width, true);
        }
        else
        {
            canvas.DrawCircle(dc, r * 0.09f, m);
            canvas.DrawCircle(dc, r * 0.045f, (Color)AppTheme.Canvas);
        }
    }

    /// <summary>Point on the SAS ring for a signed up-relative angle, the same tilt frame the disc's _Draw uses so hit tests and marks agree.</summary>
    internal static Vector2 RingPoint(Vector2 centre, float r, float tilt)
    {
        // Dots sit at 64% of the face radius, for example 64 px when r = 100, inside the rim ticks
        // and the bug.
        return centre + RingDirection(tilt) * (r * 0.64f);
    }

    /// <summary>Unit vector of a signed up-relative angle in the disc's frame - the same ticks as <see cref="RingPoint"/>.</summary>
    private static Vector2 RingDirection(float tilt)
    {
        // Tilt 0 gives (0,-1), the top of the face. Tilt π/2 gives (1,0), the right.
        float a = -Mathf.Pi * 0.5f + tilt;
        return new Vector2(Mathf.Cos(a), Mathf.Sin(a));
    }

    /// <summary>Draws the same needle as <see cref="DrawDeckNeedle"/>.</summary>
    internal static void DrawNeedle(CanvasItem canvas, Vector2 centre, float r, float tilt, Color needle)
    {
        DrawDeckNeedle(canvas, centre, r, tilt, needle);
    }

    /// <summary>
    /// The result lies in (-π, π]. For example, from up (0,-1) to (1,0) the cross product is 1 and
    /// the dot product is 0, giving +π/2, a quarter turn clockwise on screen.
    /// </summary>
    private static double SignedAngle(Vec2D from, Vec2D to)
    {
        double cross = from.X * to.Y - from.Y * to.X;
        double dot = from.X * to.X + from.Y * to.Y;
        return Math.Atan2(cross, dot);
    }
}
