using System;
using System.Globalization;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Orbit;
using GarleZa.Core.Rocket.Blueprint;
using GarleZa.Core.Sim;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>
/// A compass that appears near the ship inside the vessel range and fades in as you close in. Two axes meet
/// at the ship: horizontal and vertical arrows show the relative velocity in screen space, rotated with the
/// camera. Length maps to |Δv|, and components below a small deadband are hidden.
/// </summary>
public partial class DockingIndicator : Control
{
    /// <summary>The live world. Assigned by the game view.</summary>
    public WorldState? World;
    /// <summary>Live camera. Assigned by the game view.</summary>
    public Camera2D? Camera;

    /// <summary>The map covers the scene; draw nothing.</summary>
    public Func<bool>? IsMapVisible;

    /// <summary>Live map zoom in screen px per metre — drives the zoom fade.</summary>
    public Func<double>? EffectiveZoomPxPerMetre;

    /// <summary>Screen position of a world-offset relative to the vessel — drives the Lagrange overlay.</summary>
    public Func<Vec2D, Vector2>? ScreenOfOffset;

    /// <summary>While this returns true, nothing is drawn.</summary>
    public Func<bool>? ShouldSuppress;

    /// <summary>Distance band: fully shown inside <see cref="ShowDistanceMetres"/>, faded out by
    /// <see cref="FadeStartMetres"/>. Zoom band: faded out at <see cref="HideZoomPxPerMetre"/>, fully
    /// shown from <see cref="ShowZoomPxPerMetre"/>. The zoom band applies to the Lagrange marker too.</summary>
    public float ShowDistanceMetres = 200_000;
    public float FadeStartMetres = 250_000;
    public float ShowZoomPxPerMetre = 0.04f;
    public float HideZoomPxPerMetre = 0.008f;

    /// <summary>Δv magnitude (m/s) at which axis arrow length saturates at <see cref="MaxArrowLength"/>.</summary>
    public float SaturationSpeed = 5f;
    public float MaxArrowLength = 120f;

    /// <summary>Relative speed in <c>m/s</c> above which a single arrow replaces both axes.</summary>
    public float SingleArrowSpeed = 25f;

    private const float ShaftWidth = 4f;
    private const float HeadLength = 14f;
    private const float HeadWidth = 12f;
    private const float ArrowAlpha = 0.55f;
    private const float MinMagToDraw = 0.1f;
    /// <summary>Whether the last frame drew, so one more redraw clears the overlay.</summary>
    private bool _wasDrawing;
    private static readonly UiColor VerticalColor = AppTheme.Deck.Cyan;
    private static readonly UiColor HorizontalColor = AppTheme.Deck.Cyan;
    private static readonly UiColor LabelColor = AppTheme.Deck.Ink;
    /// <summary>The Lagrange approach marker uses the deck's cyan.</summary>
    private static readonly UiColor PointColor = AppTheme.Deck.Cyan;
    /// <summary>Stacked glow discs shrink across this radius so the point has a soft edge.</summary>
    private const float PointGlowRadius = 26f;
    private const int PointGlowRings = 10;
    private const float PointGlowAlpha = 0.045f;
    /// <summary>The arrival-radius ring stays faint.</summary>
    private const float PointRingAlpha = 0.35f;
    private const float PointCoreAlpha = 0.6f;
    private const float PointLabelAlpha = 0.7f;
    private const float EdgeMargin = 28f;
    /// <summary>Vertices for the off-screen pointer; filled in <see cref="DrawEdgePointer"/>.</summary>
    private readonly Vector2[] _chevron = new Vector2[3];
    /// <summary>The label is resolved again only when the target point changes.</summary>
    private LagrangeTarget? _labelledPoint;
    private string _pointLabel = "";
    private const float StartMargin = 24f;
    /// <summary>Shortest axis arrow, so a slow ship still reads as “moving”.</summary>
    private const float MinArrowLength = 28f;

    private const string SpeedUnit = "m/s";
    /// <summary>Cached readouts, used round-robin: both axis chips plus the single dominant arrow.</summary>
    private readonly string[] _speedText = new string[3];
    /// <summary>2 dp readout ⇒ 1 cm/s; re-render when that key changes.</summary>
    private readonly int[] _speedKey = new[] { int.MinValue, int.MinValue, int.MinValue };
    private int _speedSlot;

    public override void _Ready()
    {
        // Arrows are anchored at the control's centre, so filling the parent makes that the screen
        // centre.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The overlay never takes mouse input from the view beneath.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public override void _Process(double delta)
    {
        bool drawing = World != null && Camera != null
            && (World.Navigation.LagrangeTarget != null || World.NavTargetVesselId != null);
        // After drawing stops, one more QueueRedraw runs with an empty _Draw so the last arrows
        // are cleared. After that, frames are skipped.
        if (!drawing && !_wasDrawing)
        {
            return;
        }
        _wasDrawing = drawing;
        QueueRedraw();
    }

    public override void _Draw()
    {
        if (World == null)
        {
            return;
        }
        if (Camera == null)
        {
            return;
        }
        if (IsMapVisible?.Invoke() == true)
        {
            return;
        }
        if (ShouldSuppress?.Invoke() == true)
        {
            return;
        }

        // A Lagrange target gets its own approach cue.
        LagrangeTarget? lagrange = World.Navigation.LagrangeTarget;
        if (lagrange != null)
        {
            DrawLagrangeApproach(lagrange);
            return;
        }

        string? id = World.NavTargetVesselId;
        if (id == null)
        {
            return;
        }

        Vessel self = World.ActiveVessel;
        Vessel? other = World.ById(id);
        // Positions are compared only when both vessels orbit the same primary body.
        if (other == null || self.PrimaryBody != other.PrimaryBody)
        {
            return;
        }

        double rx = other.State.Position.X - self.State.Position.X;
        double ry = other.State.Position.Y - self.State.Position.Y;
        float distance = (float)Math.Sqrt(rx * rx + ry * ry);
        if (distance <= 0 || distance >= FadeStartMetres)
        {
            return;
        }

        double zoom = EffectiveZoomPxPerMetre?.Invoke() ?? 0;
        // Ramp runs backwards, e.g. 225 km → 0.5, 200 km or closer → 1.
        float opacity = FadeRamp(distance, FadeStartMetres, ShowDistanceMetres);
        // A zero zoom means no zoom callback, so only the distance fade applies.
        if (zoom > 0)
        {
            opacity *= FadeRamp((float)zoom, HideZoomPxPerMetre, ShowZoomPxPerMetre);
        }
        if (opacity <= 0)
        {
            return;
        }
        // Null when there is no physics or no zoom; the start radius then falls back to the
        // minimum gap.
        double? vesselRadiusPx = VesselScreenRadiusPx(zoom);
        // Own velocity minus the target's, so arrows point the way this ship moves relative to it.
        DrawRelativeArrows(self.State.Velocity - other.State.Velocity, opacity, vesselRadiusPx);
    }

    /// <summary>Draws the relative velocity, rotated into the camera frame, as screen-axis arrows
    /// (or a single arrow when fast), each with a speed readout.</summary>
    private void DrawRelativeArrows(Vec2D relativeVelocity, float opacity, double? vesselRadiusPx)
    {
        float rwx = (float)relativeVelocity.X;
        float rwy = (float)relativeVelocity.Y;
        // Negating the camera rotation turns the world-frame vector into screen axes.
        float angle = -Camera!.Rotation;
        float cos = (float)Math.Cos(angle);
        float sin = (float)Math.Sin(angle);
        float rvx = rwx * cos - rwy * sin;
        float rvy = rwx * sin + rwy * cos;
        float magX = Math.Abs(rvx);
        float magY = Math.Abs(rvy);
        float magTotal = (float)Math.Sqrt(rvx * rvx + rvy * rvy);
        // Each screen component below 0.1 m/s is hidden on its own.
        bool drawX = magX >= MinMagToDraw;
        bool drawY = magY >= MinMagToDraw;
        Vector2 origin = Size * 0.5f;
        float startR = ArrowStartRadius(vesselRadiusPx);
        if (!drawX && !drawY)
        {
            return;
        }

        if (magTotal > SingleArrowSpeed)
        {
            // High-speed approach: one arrow along the full relative velocity.
            Vector2 unit = new Vector2(rvx, rvy) / magTotal;
            Vector2 base_ = origin + unit * startR;
            Vector2 tip = base_ + unit * AppTheme.S(MaxArrowLength);
            DrawAxisArrow(base_, tip, WithAlpha(HorizontalColor, ArrowAlpha * opacity));
            // The readout is pushed outward only sideways and centred vertically on the tip.
            DrawSpeedLabel(tip, magTotal, opacity, unit.X >= 0f ? 1f : -1f, 0f);
        }
        else
        {
            if (drawX)
            {
                float sx = rvx >= 0f ? 1f : -1f;
                Vector2 base_ = origin + new Vector2(sx * startR, 0f);
                Vector2 tip = base_ + new Vector2(sx * LengthFor(magX), 0f);
                DrawAxisArrow(base_, tip, WithAlpha(HorizontalColor, ArrowAlpha * opacity));
                DrawSpeedLabel(tip, magX, opacity, sx, 0f);
            }

            if (drawY)
            {
                float sy = rvy >= 0f ? 1f : -1f;
                Vector2 base_ = origin + new Vector2(0f, sy * startR);
                Vector2 tip = base_ + new Vector2(0f, sy * LengthFor(magY));
                DrawAxisArrow(base_, tip, WithAlpha(VerticalColor, ArrowAlpha * opacity));
                DrawSpeedLabel(tip, magY, opacity, 0f, sy);
            }
        }
    }

    private void DrawLagrangeApproach(LagrangeTarget point)
    {
        WorldState world = World!;
        Vessel vessel = world.ActiveVessel;
        OrbitState offsetState = default;
        if (!point.TryRelativeState(world, vessel, out offsetState))
        {
            return;
        }
        double distance = offsetState.Position.Length;
        // Fade in between twice the proximity radius and the proximity radius itself.
        double proximity = LagrangeNavigation.ProximityRadius(world, point);
        // E.g. proximity 1000 m: 0 at 2000 m, 0.5 at 1500 m, 1 from 1000 m inward.
        float opacity = FadeRamp((float)distance, (float)(proximity * 2), (float)proximity);
        if (opacity <= 0)
        {
            return;
        }
        double zoom = EffectiveZoomPxPerMetre?.Invoke() ?? 0;
        // Compared by reference, so a new instance for the same point resolves its name again.
        if (!ReferenceEquals(point, _labelledPoint))
        {
            _labelledPoint = point;
            _pointLabel = point.Name(world.SolarSystem);
        }
        if (zoom > 0)
        {
            opacity *= FadeRamp((float)zoom, HideZoomPxPerMetre, ShowZoomPxPerMetre);
        }
        if (opacity <= 0)
        {
            return;
        }
        DrawLagrangePoint(offsetState.Position, distance, LagrangeNavigation.ArrivalRadiusFor(world, point), zoom, opacity);
        // The arrows show the negated relative velocity.
        DrawRelativeArrows(-offsetState.Velocity, opacity, VesselScreenRadiusPx(zoom));
    }

    /// <summary>
    /// Draws the Lagrange point at its own screen position: a soft glow, a ring at the arrival radius
    /// for this zoom, a core dot and its name. Off-screen it hands over to an edge pointer.
    /// </summary>
    private void DrawLagrangePoint(Vec2D offset, double distance, double arrivalRadius, double pxPerMetre, float opacity)
    {
        if (ScreenOfOffset == null)
        {
            return;
        }
        Vector2 at = ScreenOfOffset(offset);
        float glow = AppTheme.S(PointGlowRadius);

        // Off-screen: the halo would clip at the screen edge, so announce the point instead.
        float off = FadeRamp(OutsideDistance(at, new Rect2(Vector2.Zero, Size)), 0f, glow);
        if (off > 0f)
        {
            DrawEdgePointer(at, distance, opacity * off);
        }
        float fade = opacity * (1f - off);
        if (fade <= 0f)
        {
            return;
        }

        for (int i = 0; i < PointGlowRings; i++)
        {
            // Discs shrink from the full glow radius to a tenth of it, and their alphas stack, so
            // the centre is covered by all ten and reads brightest.
            DrawCircle(at, glow * (1f - i / (float)PointGlowRings), WithAlpha(PointColor, PointGlowAlpha * fade));
        }

        // The arrival ring shows only while it is neither tiny nor as large as the viewport.
        float arrivalDiameter = (float)(arrivalRadius * pxPerMetre);
        float viewport = Size.Length();
        float presence = FadeRamp(arrivalDiameter, AppTheme.S(6), AppTheme.S(StartMargin))
                       * FadeRamp(arrivalDiameter, viewport, viewport * PointCoreAlpha);
        // Skips arcs that would be all but invisible.
        if (presence > 0.01f)
        {
            DrawArc(at, arrivalDiameter, 0f, Mathf.Tau, 96, WithAlpha(PointColor, PointRingAlpha * fade * presence), AppTheme.S(1.5f), antialiased: true);
        }
        DrawCircle(at, AppTheme.S(2.5f), WithAlpha(PointColor, PointCoreAlpha * fade));

        DrawPointLabel(at + new Vector2(0f, glow + AppTheme.S(4f)), _pointLabel, fade);
    }

    /// <summary>Straight-line gap from a point to the nearest edge of <paramref name="rect"/> (zero inside it).</summary>
    private static float OutsideDistance(Vector2 point, Rect2 rect)
    {
        float dx = Mathf.Max(Mathf.Max(rect.Position.X - point.X, point.X - rect.End.X), 0f);
        float dy = Mathf.Max(Mathf.Max(rect.Position.Y - point.Y, point.Y - rect.End.Y), 0f);
        return Mathf.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// An off-screen point pins a chevron to the screen edge in its direction and says how far away it is.
    /// The chevron keeps the point's own cyan.
    /// </summary>
    private void DrawEdgePointer(Vector2 at, double distance, float opacity)
    {
        Vector2 center = Size * 0.5f;
        Vector2 toward = at - center;
        if (toward.LengthSquared() <= 0f)
        {
            return;
        }
        Vector2 direction = toward.Normalized();
        float margin = AppTheme.S(EdgeMargin);
        Vector2 inset = center - new Vector2(margin, margin);
        // A viewport no wider or taller than twice the margin leaves no room for the pointer.
        if (inset.X <= 0f || inset.Y <= 0f)
        {
            return;
        }
        // Distance along the direction to the inset rectangle's border; the nearer axis wins. The
        // 1e-6 floor stops axis-aligned directions dividing by zero. E.g. inset (500, 300),
        // direction (0.8, 0.6) → min(625, 500) = 500, edge at centre + (400, 300).
        float t = Mathf.Min(inset.X / Mathf.Max(Mathf.Abs(direction.X), 1e-6f), inset.Y / Mathf.Max(Mathf.Abs(direction.Y), 1e-6f));
        Vector2 edge = center + direction * t;

        float s = AppTheme.S(HeadWidth);
        Vector2 normal = new(-direction.Y, direction.X);
        _chevron[0] = edge;
        // The chevron points outward: its tip touches the edge, and its base sits one head width
        // back, spread 0.6 of that to each side.
        _chevron[1] = edge - direction * s + normal * s * 0.6f;
        _chevron[2] = edge - direction * s - normal * s * 0.6f;
        DrawColoredPolygon(_chevron, WithAlpha(PointColor, PointCoreAlpha * opacity));

        string label = $"{_pointLabel} {TelemetryPanel.FormatLength(distance)}";
        // The label sits 30 scaled px inward from the chevron tip.
        DrawPointLabel(edge - direction * AppTheme.S(30f), label, opacity);
    }

    /// <summary>Draws a deck name label centred horizontally on <paramref name="at"/>.</summary>
    private void DrawPointLabel(Vector2 at, string text, float opacity)
    {
        Vector2 size = DeckValueChip.MeasureName(text);
        DeckValueChip.DrawName(this, at - new Vector2(size.X * 0.5f, 0f), text, LabelColor, opacity);
    }

    /// <summary>Progress through a band as a 0–1 factor: 0 at <paramref name="zero"/>, 1 at
    /// <paramref name="full"/>. The bands are ordered by the value either way round, so direction falls out.</summary>
    private static float FadeRamp(float value, float zero, float full)
        => zero == full ? 1f : Mathf.Clamp((value - zero) / (full - zero), 0f, 1f);

    /// <summary>Half the loaded vessel's diagonal plus a few metres of clearance, in screen px — the ship's
    /// own extent must never count as clearance.</summary>
    private double? VesselScreenRadiusPx(double pxPerMetre)
    {
        GridBlueprintPhysics? p = World?.ActiveVessel.Physics;
        if (p is null || pxPerMetre <= 0)
        {
            return null;
        }
        double w = p.BboxMax.Item1 - p.BboxMin.Item1;
        double h = p.BboxMax.Item2 - p.BboxMin.Item2;
        // E.g. a 4 × 3 m bounding box → diagonal 5 m, half 2.5 + 3 = 5.5 m, at 0.04 px/m → 0.22
        // px.
        return (0.5 * Math.Sqrt(w * w + h * h) + 3) * pxPerMetre;
    }

    /// <summary>Arrow origin radius that clears the ship sprite and caps before the viewport edge.</summary>
    private float ArrowStartRadius(double? vesselRadiusPx)
    {
        float minGap = AppTheme.S(StartMargin);
        float shipClearance = (float)(vesselRadiusPx ?? 0) + minGap;
        float vesselLabelPad = AppTheme.S(110f);
        // Leaves room for a full-length arrow plus a 110 px label pad between the start radius and
        // the viewport's half size.
        float capFromViewport = (float)Mathf.Min(Size.X, Size.Y) * 0.5f - AppTheme.S(MaxArrowLength) - vesselLabelPad;
        // If the viewport cap falls below the minimum gap, the minimum gap wins as both bounds.
        return Mathf.Clamp(shipClearance, minGap, Mathf.Max(minGap, capFromViewport));
    }

    /// <summary>Linear length clamped between the floor and the max — grows with Δv, then saturates.</summary>
    private float LengthFor(float mag)
    {
        float t = Mathf.Clamp(mag / SaturationSpeed, 0f, 1f);
        // The 22 px base sits under MinArrowLength, so the 28 px floor rules up to about 0.31 m/s
        // at the default saturation. E.g. 2.5 m/s → t 0.5 → 22 + 49 = 71 px before scaling.
        float len = 22f + (MaxArrowLength - 22f) * t;
        return AppTheme.S(Mathf.Max(MinArrowLength, len));
    }

    /// <summary>Draws a shaft from origin to a triangular head at tip; head bites into the tip by HeadLength.</summary>
    private void DrawAxisArrow(Vector2 origin, Vector2 tip, Color color)
    {
        Vector2 axis = tip - origin;
        float length = axis.Length();
        if (length <= 0f)
        {
            return;
        }
        Vector2 unit = axis / length;
        float head = AppTheme.S(HeadLength);
        // The shaft stops where the head's base begins, so the two shapes do not overlap.
        Vector2 shaftEnd = tip - unit * head;
        DrawLine(origin, shaftEnd, color, AppTheme.S(ShaftWidth), antialiased: true);

        Vector2 perp = new Vector2(-unit.Y, unit.X);
        Vector2 neckBase = tip - unit * head;
        float halfHead = AppTheme.S(HeadWidth) * 0.5f;
        Vector2[] poly = new[]
        {
            tip,
            neckBase + perp * halfHead,
            neckBase - perp * halfHead,
        };
        DrawColoredPolygon(poly, color);
    }

    private void DrawSpeedLabel(Vector2 anchor, float mag, float opacity, float outwardX, float outwardY)
    {
        // The slot advances on every readout drawn, so each frame uses one slot (single arrow) or
        // up to two (axes). A cached string is reused only when the slot it lands on last held the
        // same key.
        int slot = _speedSlot++ % _speedText.Length;
        // The key is the speed in hundredths of m/s, e.g. 3.456 → 346, shown as "3.46"; any speed
        // that rounds to the same hundredth reuses the cached string.
        int key = Mathf.RoundToInt(mag * 100f);
        if (key != _speedKey[slot] || _speedText[slot] == null)
        {
            _speedKey[slot] = key;
            // InvariantCulture keeps the decimal point a dot whatever the player's locale.
            _speedText[slot] = (key / 100.0).ToString("0.00", CultureInfo.InvariantCulture);
        }
        string speed = _speedText[slot]!;
        // Readout clears the arrowhead on the outward side.
        Vector2 size = DeckValueChip.Measure(speed, SpeedUnit);
        // A sideways readout starts one head width beyond the tip; a vertical one starts 10 px
        // past it. The other axis is centred.
        Vector2 offset = new(outwardX == 0f ? -size.X * 0.5f : outwardX * AppTheme.S(HeadWidth),
                              outwardY == 0f ? -size.Y * 0.5f : outwardY * AppTheme.S(10f));
        // On the negative side, the chip shifts back by its own size so it ends, rather than
        // starts, at the offset.
        if (outwardX < 0f) offset.X -= size.X;
        if (outwardY < 0f) offset.Y -= size.Y;
        DeckValueChip.Draw(
            this,
            anchor + offset,
            speed,
            SpeedUnit,
            LabelColor,
            opacity);
    }

    private static Color WithAlpha(Color color, float alpha)
    {
        return new Color(color.R, color.G, color.B, alpha);
    }
}
