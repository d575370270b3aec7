/*
 * Draws two axis-aligned arrows beside the active vessel, one for the horizontal and one for the
 * vertical part of its velocity, each with a speed chip, while the vessel descends close to a
 * body's surface. _Process calls TryBuildFrame every frame only to decide whether to queue a
 * redraw, and _Draw builds the frame again before rendering. TryBuildFrame runs a chain of
 * suppression checks and then projects the vessel's position and velocity into screen space. The
 * formatted label text is cached per axis under a quantised speed key, so formatting runs again
 * only when the shown value would change.
 */
using System;
using System.Globalization;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Sim;
using GarleZa.Core.Bodies;

using GarleZa.UI.Hud;
namespace GarleZa.UI;
public partial class SurfaceVelocityIndicator : Godot.Control
{
    /// <summary>
    /// Set only inside _Draw, so it reports the last drawn frame; IsActiveNow runs the full frame
    /// check on demand instead.
    /// </summary>
    public bool IsActive { get; private set; }
    public bool IsActiveNow { get { Frame frame; return TryBuildFrame(out frame); } }
    /// <summary>
    /// These are assigned from outside; with World or Camera null no frame is ever built, and a
    /// null WorldOriginGetter means a zero origin.
    /// </summary>
    public WorldState World;
    public Camera2D Camera;
    public Node2D WorldRoot;
    public Func<Vec2D> WorldOriginGetter;
    public Func<bool> IsMapVisible;
    public Func<string> StartBodyIdGetter;

    /// <summary>
    /// On a body with no atmosphere the height is 5% of the radius, clamped to 150..5000 m: radius
    /// 60000 m gives 3000 m, and radius 2000 m gives 100 m, raised to 150 m.
    /// </summary>
    public float MaxLandingArrowHeightMetres = 5000f;
    public float MinTinyBodyArrowHeightMetres = 150f;
    public float TinyBodyArrowHeightRadiusFraction = 0.05f;
    public float MinDescentSpeedMps = 0.1f;
    public float LaunchSuppressClearanceMetres = 5f;
    public float LaunchSuppressMaxDescentSpeedMps = 2f;
    /// <summary>
    /// Minimum dot product between the nose and the outward direction, so the nose must be within
    /// about 69.5 degrees of straight up to count as a launch.
    /// </summary>
    public float LaunchSuppressOutwardNoseDot = 0.35f;
    public float MinComponentSpeedMps = 0.1f;
    /// <summary>
    /// Opacity fades in as the ship's on-screen diameter grows from 8 px to 22 px.
    /// </summary>
    public float MinShipPx = 8f;
    public float ShipFadeWidthPx = 14f;
    public float SafeInsetPx = 18f;
    private const float ArrowGapPx = 32f;
    private const float ShaftWidthPx = 3f;
    private const float HeadLengthPx = 11f;
    private const float HeadWidthPx = 9f;
    private const float MinArrowLengthPx = 20f;
    private const float LabelGapPx = 8f;
    private const float DockingSuppressDistanceMetres = 55000f;
    private static readonly UiColor HorizontalColor = AppTheme.Deck.Ink;
    private static readonly UiColor VerticalColor = AppTheme.Deck.Ink;
    private static readonly UiColor LabelColor = AppTheme.Deck.Ink;
    /// <summary>
    /// Reused vertex buffers so each arrowhead draws without allocating; both arrows share them
    /// because they are drawn one after the other.
    /// </summary>
    private readonly Vector2[] _head = new Vector2[3];
    private readonly Vector2[] _headEdge = new Vector2[4];

    /// <summary>
    /// Remembers whether the previous frame drew, so one more redraw is queued after drawing stops
    /// and the old arrows get cleared.
    /// </summary>
    private bool _wasDrawing;
    /// <summary>
    /// Index 0 holds the horizontal label and index 1 the vertical one; the long.MinValue key
    /// forces formatting the first time.
    /// </summary>
    private readonly string[] _speedValue = new string[2];
    private readonly string[] _speedUnit = new string[] { "m/s", "m/s" };
    private readonly long[] _speedKey = new long[] { long.MinValue, long.MinValue };

    private readonly record struct Frame(Vector2 ScreenPosition, Vector2 ScreenVelocity, float ShipRadiusPx, float Opacity);

    public override void _Ready()
    {
        // The control covers the whole screen but ignores the mouse, so it never blocks input to
        // what lies beneath.
        SetAnchorsAndOffsetsPreset(Godot.Control.LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta)
    {
        bool shouldDraw = TryBuildFrame(out _);
        // No redraw is needed when neither this frame nor the last one had arrows to show.
        if (!shouldDraw && !_wasDrawing)
        {
            return;
        }
        _wasDrawing = shouldDraw;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (!TryBuildFrame(out Frame frame))
        {
            IsActive = false;
            return;
        }

        IsActive = true;
        // IsActive stays true even when both screen components are too small to draw.
        if (Math.Abs(frame.ScreenVelocity.X) < MinComponentSpeedMps &&
            Math.Abs(frame.ScreenVelocity.Y) < MinComponentSpeedMps)
        {
            return;
        }

        Vector2 centre = frame.ScreenPosition;
        // The sign of each component picks the arrow's direction, and zero counts as positive;
        // DrawComponent then skips anything under the minimum speed.
        DrawComponent(
            centre,
            new Vector2(frame.ScreenVelocity.X >= 0f ? 1f : -1f, 0f),
            Math.Abs(frame.ScreenVelocity.X),
            frame.ShipRadiusPx,
            HorizontalColor,
            frame.Opacity);
        DrawComponent(
            centre,
            new Vector2(0f, frame.ScreenVelocity.Y >= 0f ? 1f : -1f),
            Math.Abs(frame.ScreenVelocity.Y),
            frame.ShipRadiusPx,
            VerticalColor,
            frame.Opacity);
    }

    private bool TryBuildFrame(out Frame frame)
    {
        frame = default;
        if (World == null || Camera == null)
        {
            return false;
        }
        if (IsMapVisible?.Invoke() == true)
        {
            return false;
        }

        // ActiveVessel is read straight after this, so an empty vessel list has to stop the check
        // here.
        if (World.Vessels.Count == 0) return false;
        if (HasCloseDockingTarget())
        {
            return false;
        }
        Vessel vessel = World.ActiveVessel;
        if (World.Galaxy.IsInterstellar(vessel.Id))
        {
            return false;
        }
        if (IsOnLaunchBody(vessel))
        {
            return false;
        }
        if (vessel.Sleeping)
        {
            return false;
        }

        VesselState state = vessel.State;
        CelestialBody body = vessel.PrimaryBody;
        double radialDistance = state.Position.Length;
        // A zero or non-finite distance would break the division that builds the outward unit
        // vector further down.
        if (radialDistance <= 1e-9 || !double.IsFinite(radialDistance))
        {
            return false;
        }

        double wrappedAngle = Math.Atan2(state.Position.Y, state.Position.X);
        double surfaceRadius = body.SurfaceRadiusAt(wrappedAngle);
        // Clearance is measured from half the vessel's height below its centre: a radial distance
        // of 600100, a surface radius of 600000 and a height of 20 give 90 m.
        double clearance = radialDistance - surfaceRadius - vessel.Height * 0.5;
        if (!double.IsFinite(clearance))
        {
            return false;
        }
        if (clearance > LandingArrowHeightMetresFor(vessel))
        {
            return false;
        }

        Vec2D outward = state.Position / radialDistance;
        // The radial part of the velocity; a negative value means the vessel is descending.
        double verticalVelocity = state.Velocity.Dot(outward);
        if (IsPoweredLaunchFromSurface(vessel, outward, clearance, verticalVelocity))
        {
            return false;
        }
        // The vessel must sink faster than 0.1 m/s, so a value of -0.05 m/s shows nothing.
        if (verticalVelocity > -MinDescentSpeedMps)
        {
            return false;
        }

        Vector2 screenVelocity = ProjectVelocityToScreen(state.Velocity);
        float shipRadiusPx = ShipRadiusPx(vessel);
        // A radius of 7 px gives a diameter of 14, so t = 6/14 ≈ 0.43 and the opacity is 1 - 0.57³
        // ≈ 0.81.
        float opacity = Fade(shipRadiusPx * 2f, MinShipPx, MinShipPx + ShipFadeWidthPx);
        if (opacity <= 0f)
        {
            return false;
        }

        frame = new Frame(ProjectToScreen(state.Position), screenVelocity, shipRadiusPx, opacity);
        return true;
    }

    private bool IsOnLaunchBody(Vessel vessel)
    {
        // A null or blank start id never suppresses; the id comparison ignores case.
        string startBodyId = StartBodyIdGetter?.Invoke();
        return !string.IsNullOrWhiteSpace(startBodyId) &&
               string.Equals(vessel.PrimaryBody.Id, startBodyId, StringComparison.OrdinalIgnoreCase);
    }

    private bool IsPoweredLaunchFromSurface(
        Vessel vessel,
        Vec2D outward,
        double clearance,
        double verticalVelocity)
    {
        // Suppression needs all of these at once: near the ground, not sinking faster than 2 m/s,
        // thrusting, and nose pointing outward.
        if (clearance > LaunchSuppressClearanceMetres)
        {
            return false;
        }
        if (verticalVelocity < -LaunchSuppressMaxDescentSpeedMps)
        {
            return false;
        }
        if (!VesselFuel.IsThrusting(vessel))
        {
            return false;
        }

        Vec2D noseDirection = FlightOrientation.NoseDirection(VesselControlFrame.NoseAngle(vessel));
        return noseDirection.Dot(outward) >= LaunchSuppressOutwardNoseDot;
    }

    private bool HasCloseDockingTarget()
    {
        if (World == null)
        {
            return false;
        }
        // Arrows are hidden while a targeted vessel around the same body is within 55 km.
        string targetId = World.NavTargetVesselId;
        if (targetId == null)
        {
            return false;
        }
        Vessel primary = World.ActiveVessel;
        Vessel target = World.ById(targetId);
        if (target == null)
        {
            return false;
        }
        // The bodies are compared by reference, not by id.
        if (primary.PrimaryBody != target.PrimaryBody)
        {
            return false;
        }
        return (target.State.Position - primary.State.Position).Length < DockingSuppressDistanceMetres;
    }

    private float LandingArrowHeightMetresFor(Vessel vessel)
    {
        CelestialBody body = vessel.PrimaryBody;
        // Any atmosphere gives the full 5000 m height, whatever the body's size.
        if (body.AtmosphereTopAltitude > 0d)
        {
            return MaxLandingArrowHeightMetres;
        }

        return Mathf.Clamp((float)(body.Radius * TinyBodyArrowHeightRadiusFraction), MinTinyBodyArrowHeightMetres, MaxLandingArrowHeightMetres);
    }

    private Vector2 ProjectVelocityToScreen(Vec2D velocity)
    {
        // Orbit-space vectors follow the camera. Orienting them to world-up
        // makes horizontal/vertical descent read as surface-relative arrows.
        float angle = -Camera.Rotation;
        float cos = (float)Math.Cos(angle);
        float sin = (float)Math.Sin(angle);
        float x = (float)velocity.X;
        float y = (float)velocity.Y;
        // This is the standard 2D rotation of (x, y) by the angle.
        return new Vector2(x * cos - y * sin, x * sin + y * cos);
    }

    private Vector2 ProjectToScreen(Vec2D world)
    {
        Vec2D origin = WorldOriginGetter?.Invoke() ?? Vec2D.Zero;
        Vector2 local = new((float)(world.X - origin.X), (float)(world.Y - origin.Y));
        // The transform comes from WorldRoot first, then from the camera's parent Node2D, and last
        // from the camera's canvas transform.
        Transform2D xform = WorldRoot?.GetGlobalTransformWithCanvas()
            ?? (Camera.GetParent() as Node2D)?.GetGlobalTransformWithCanvas()
            ?? Camera.GetCanvasTransform();
        return xform * local;
    }

    private float ShipRadiusPx(Vessel vessel)
    {
        double width = vessel.Physics?.Width ?? vessel.Width;
        double height = vessel.Physics?.Height ?? vessel.Height;
        // Half the diagonal, scaled by the horizontal zoom: a 3 by 4 m vessel at zoom 2 gives 5 *
        // 2 * 0.5 = 5 px.
        return (float)(Math.Sqrt(width * width + height * height) * Camera.Zoom.X * 0.5);
    }

    private void DrawComponent(
        Vector2 centre,
        Vector2 dir,
        double speed,
        float shipRadiusPx,
        Color color,
        float opacity)
    {
        if (speed < MinComponentSpeedMps)
        {
            return;
        }

        // The log-scaled length is multiplied by 6, with a floor of 20 px: 50 m/s gives (log2 50 +
        // 2) * 6 ≈ 45.9 px before theme scaling.
        float length = Math.Max(
            AppTheme.S(GetArrowLength((float)speed) * 6f),
            AppTheme.S(MinArrowLengthPx));
        // The arrow starts 32 px beyond the ship's radius, so it never overlaps the ship.
        float gap = AppTheme.S(ArrowGapPx) + shipRadiusPx;
        Vector2 start = centre + dir * gap;
        Vector2 tip = start + dir * length;
        ClampArrowToSafeRect(ref start, ref tip, dir, length);
        DrawAxisArrow(start, tip, AppTheme.WithA(color, opacity));
        DrawSpeedLabel(tip, dir, speed, opacity);
    }

    private void ClampArrowToSafeRect(ref Vector2 start, ref Vector2 tip, Vector2 dir, float length)
    {
        // The safe area is the control's size inset 18 px on every side, and it is never narrower
        // than 1 px.
        Rect2 safe = new(
            AppTheme.S(SafeInsetPx),
            AppTheme.S(SafeInsetPx),
            Math.Max(1f, Size.X - AppTheme.S(SafeInsetPx * 2f)),
            Math.Max(1f, Size.Y - AppTheme.S(SafeInsetPx * 2f)));
        Vector2 clampedTip = new(
            Mathf.Clamp(tip.X, safe.Position.X, safe.End.X),
            Mathf.Clamp(tip.Y, safe.Position.Y, safe.End.Y));
        // The whole arrow is shifted by the same amount the tip was clamped, so its length and
        // direction stay the same.
        Vector2 offset = clampedTip - tip;
        tip += offset;
        start += offset;
        // If the shift pushes the start out, the start is clamped and the tip rebuilt from it; the
        // tip may then sit outside the safe area again.
        if (!safe.HasPoint(start))
        {
            start = new Vector2(
                Mathf.Clamp(start.X, safe.Position.X, safe.End.X),
                Mathf.Clamp(start.Y, safe.Position.Y, safe.End.Y));
            tip = start + dir * length;
        }
    }

    private void DrawAxisArrow(Vector2 start, Vector2 tip, Color color)
    {
        Vector2 delta = tip - start;
        float length = delta.Length();
        if (length <= 0f)
        {
            return;
        }

        Vector2 dir = delta / length;
        float head = AppTheme.S(HeadLengthPx);
        float headHalf = AppTheme.S(9f);
        float shaft = AppTheme.S(ShaftWidthPx);
        Vector2 shaftEnd = tip - dir * head;
        // The outline's alpha is multiplied by the arrow's alpha, so it fades together with the
        // arrow.
        Color comic = AppTheme.WithA(AppTheme.Deck.Scrim, AppTheme.Deck.Scrim.A * color.A);
        float outline = AppTheme.Deck.Hairline * 2f;
        // The wider dark outline is drawn first so the coloured shaft covers its middle.
        DrawLine(start, shaftEnd, comic, shaft + outline * 2f, true);
        DrawLine(start, shaftEnd, color, shaft, true);

        Vector2 normal = new(-dir.Y, dir.X);
        Vector2 baseCenter = tip - dir * head;
        _head[0] = tip;
        // Each base corner sits a quarter of the head width from the axis, so the base spans half
        // of headHalf in total.
        _head[1] = baseCenter + normal * (headHalf * 0.5f);
        _head[2] = baseCenter - normal * (headHalf * 0.5f);
        _headEdge[0] = _head[0];
        _headEdge[1] = _head[1];
        _headEdge[2] = _head[2];
        // Repeating the tip closes the outline around the triangle.
        _headEdge[3] = _head[0];
        DrawPolyline(_headEdge, comic, outline * 2f, true);
        DrawColoredPolygon(_head, color);
    }

    private void DrawSpeedLabel(Vector2 anchor, Vector2 dir, double speed, float opacity)
    {
        // A vertical arrow has X exactly zero, which selects cache slot 1.
        int axis = dir.X == 0f ? 1 : 0;
        double abs = Math.Abs(speed);
        // Quantise to one decimal below 1 km/s, tens of metres at or above it.
        // The mantissa text allocates only when the quantised key changes.
        long key = !double.IsFinite(abs)
            ? long.MaxValue
            : abs >= 1000d
                ? -(long)Math.Round(abs / 10d) - 1
                : (long)Math.Round(abs * 10d);
        if (key != _speedKey[axis] || _speedValue[axis] == null)
        {
            _speedKey[axis] = key;
            FormatSpeed(abs, out _speedValue[axis], out _speedUnit[axis]);
        }
        string value = _speedValue[axis];
        string unit = _speedUnit[axis];
        Vector2 size = DeckValueChip.Measure(value, unit);
        float gap = AppTheme.S(LabelGapPx);
        Vector2 p = anchor + dir * gap;
        // The chip is placed on the far side of the tip: to the left of a left-pointing arrow,
        // above an upward one, and centred across the axis it doesn't point along.
        if (dir.X < 0f) p.X -= size.X; else if (dir.X == 0f) p.X -= size.X * 0.5f;
        if (dir.Y < 0f) p.Y -= size.Y; else if (dir.Y == 0f) p.Y -= size.Y * 0.5f;
        DeckValueChip.Draw(this, p, value, unit, LabelColor, opacity);
    }

    private static float GetArrowLength(float speed)
    {
        // The two branches meet at 1 m/s, where both give 2, so the length grows smoothly from 1.1
        // at 0.1 m/s.
        if (speed < 0.1f)
        {
            return 0f;
        }
        if (speed < 1f)
        {
            return speed + 1f;
        }
        return (float)Math.Log(speed, 2.0) + 2f;
    }

    private static float Fade(float value, float hide, float full)
    {
        if (value >= full)
        {
            return 1f;
        }
        if (value <= hide)
        {
            return 0f;
        }
        // This is a cubic ease-out: the value rises fast at first and flattens as it nears full.
        float t = (value - hide) / (full - hide);
        float u = 1f - t;
        return 1f - u * u * u;
    }

    private static void FormatSpeed(double abs, out string value, out string unit)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        if (!double.IsFinite(abs))
        {
            value = "--";
            unit = "";
        }
        else if (abs >= 1000d)
        {
            // A speed of 1234 m/s shows as "1.23" km/s; the cache key changes every 10 m/s, which
            // matches the last digit shown.
            value = (abs / 1000d).ToString("F2", inv);
            unit = "km/s";
        }
        else
        {
            value = abs.ToString("F1", inv);
            unit = "m/s";
        }
    }
}
