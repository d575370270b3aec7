using System;
using System.Collections.Generic;
using Godot;
using GarleZa.Core.Maths;
using GarleZa.Core.Rocket.Parts;
using GarleZa.Core.Sim;

namespace GarleZa.UI;

/// <summary>
/// The on-screen cue for the direction the active vessel is travelling. It is a flat-head dart on a
/// rounded track just inside the view's edge, pointing where the vessel is going, with an optional
/// label behind its tail.
///
/// It turns with the camera view rather than with the world, so it always reads as the direction the
/// player is moving on screen. It stays hidden in these cases:
///
/// <list type="bullet">
/// <item>While the map is up, while suppressed, or while no vessel is flying.</item>
/// <item>While the craft is tiny on screen. It fades in as the craft's on-screen size grows past a
/// few pixels.</item>
/// <item>While the vessel moves slower than a threshold. The threshold is much lower while a
/// parachute is open.</item>
/// </list>
///
/// The dart steps around the hud's controls. It is not drawn closer to the view's centre than a
/// keep-out distance.
/// </summary>
public partial class VelocityIndicator : Control
{
    public WorldState World;

    // The camera whose view rotation the direction follows; without one nothing is drawn.
    public Camera2D Camera;

    public Func<bool> IsMapVisible;
    public Func<bool> ShouldSuppress;

    // When set, supplies the direction to show in place of the vessel's own velocity; null from it
    // hides the dart.
    public Func<WorldState, Vec2D?> DirectionGetter;
    public Func<string> LabelGetter;
    public Func<Color> ColorGetter;

    // The track's inset from the view's edge, in px, and the radius of its corners.
    public float Inset = 12f;
    public float CornerRadius;
    public float ArrowLength = 24f;
    public float ArrowHeadWidth = 13f;
    public float ArrowHeadLength = 10f;
    public float ShaftWidth = 3.5f;
    public Color ArrowColor = AppTheme.Deck.Ink;

    // The speed at or under which the arrow hides, and the lower one used while a parachute is open.
    public float MinSpeedMs = 10f;
    public float MinSpeedMsWithParachute = 0.5f;

    // The craft's on-screen diagonal, in px, at or under which the arrow hides, and the width in px
    // of the range over which it fades in above that.
    public float MinShipPx = 8f;
    public float ShipFadeWidthPx = 14f;

    private readonly Vector2[] _arrowPoints = new Vector2[7];   // the filled dart
    private readonly Vector2[] _arrowEdge = new Vector2[8];     // the same outline closed, drawn dark under it

    // Rects the dart keeps clear of, supplied by the owner of the hud's controls. They are re-read
    // every few frames and moved into this control's coordinates. The version bumps when they change.
    public Action<List<Rect2>> CollectHudObstacles;
    private List<Rect2> _hudObstacles = new(32);
    private List<Rect2> _hudObstacleScratch = new(32);
    private int _hudObstacleVersion;
    private int _drawnObstacleVersion = -1;
    private int _hudObstacleRefresh;
    private const int HudObstacleRefreshFrames = 15;

    // The least distance from the view's centre, in px, at which the dart is still drawn.
    private const float CraftKeepOut = 80f;

    // Gap between the dart's tail and its label, in px.
    private const float LabelGap = 6f;

    // The width of the dark edge around the dart, in px.
    private const float EdgeWidth = 1.5f;

    // Clearance kept between the dart and any control rect.
    private const float HudClearance = 8f;

    // The larger of the safe area's horizontal and vertical insets, in px. They are re-read on
    // resize, so the track stays clear of the system bars.
    private float _safeX, _safeY;

    // The key the last redraw was queued for. Together with the obstacle version it gates redraws,
    // so a re-placement under unmoved vessel data still draws.
    private long _lastDrawKey = long.MinValue;

    public override void _Ready()
    {
        // Filling the parent makes Size the whole view. Ignoring the mouse lets input reach the
        // controls underneath.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        // A resize re-reads the insets and redraws against the new rect.
        Resized += () =>
        {
            ReadSafeInsets();
            QueueRedraw();
        };
        ReadSafeInsets();
    }

    // The usable band after the platform's system-bar holes, in px.
    private void ReadSafeInsets()
    {
        var (left, top, right, bottom) = UiSafeArea.InsetsPx();
        // Taking the larger side on each axis keeps the track centred on the view.
        _safeX = Math.Max(left, right);
        _safeY = Math.Max(top, bottom);
    }

    public override void _Process(double delta)
    {
        // Refresh the hud's rects, then queue a redraw only when the key or the obstacles changed.
        RefreshHudObstacles();
        var key = DrawKey();
        // A redraw is needed when either the vessel summary or the obstacle set moved since the
        // last queued draw.
        if (key == _lastDrawKey && _hudObstacleVersion == _drawnObstacleVersion)
        {
            return;
        }

        _lastDrawKey = key;
        _drawnObstacleVersion = _hudObstacleVersion;
        QueueRedraw();
    }

    // Re-reads the hud's rects every few frames, in this control's coordinates, unless the map is
    // up. The version bumps only when the rects changed.
    private void RefreshHudObstacles()
    {
        if (CollectHudObstacles == null || IsMapVisible?.Invoke() == true)
        {
            return;
        }

        // The post-decrement lets the first call refresh at once. After that, one refresh runs
        // every 16th frame: 15 frames count down, and the next one reads. While the map is up the
        // counter holds.
        if (_hudObstacleRefresh-- > 0)
        {
            return;
        }

        _hudObstacleRefresh = HudObstacleRefreshFrames;
        _hudObstacleScratch.Clear();
        CollectHudObstacles(_hudObstacleScratch);
        // The collected rects are taken as global, so the control's own global origin is
        // subtracted.
        var origin = GetGlobalRect().Position;
        for (var i = 0; i < _hudObstacleScratch.Count; i++)
        {
            var rect = _hudObstacleScratch[i];
            rect.Position -= origin;
            _hudObstacleScratch[i] = rect;
        }

        // On mobile the bottom controls are covered by one full-width band.
        if (AppTheme.IsMobile)
        {
            AddBottomControlBand(_hudObstacleScratch, Size);
        }

        if (SameRects(_hudObstacleScratch, _hudObstacles))
        {
            return;
        }

        // Swapped rather than copied, so both buffers are reused.
        (_hudObstacles, _hudObstacleScratch) = (_hudObstacleScratch, _hudObstacles);
        _hudObstacleVersion++;
    }

    // Appends one full-width rect that runs from the top of the bottom controls to the bottom of
    // the view.
    private static void AddBottomControlBand(List<Rect2> rects, Vector2 size)
    {
        // The bottom controls are the rects that reach the bottom tenth of the view and are no taller
        // than a quarter of it. The band starts at the highest top among them.
        var top = float.PositiveInfinity;
        for (int count = rects.Count, i = 0; i < count; i++)
        {
            var rect = rects[i];
            // In a 1000 px tall view, a rect counts when its bottom is at or below 900 px and it
            // is at most 250 px tall.
            if (rect.End.Y >= size.Y * 0.9f && rect.Size.Y <= size.Y * 0.25f)
            {
                top = Math.Min(top, rect.Position.Y);
            }
        }

        if (float.IsFinite(top))
        {
            rects.Add(new Rect2(0f, top, size.X, size.Y - top));
        }
    }

    private static bool SameRects(List<Rect2> a, List<Rect2> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }

        for (var i = 0; i < a.Count; i++)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }

        return true;
    }

    // A packed summary of what the draw reads, or 0 when nothing is shown. An unchanged key means
    // there is nothing to repaint.
    private long DrawKey()
    {
        if (World == null || Camera == null)
        {
            return 0;
        }

        if (IsMapVisible?.Invoke() == true || ShouldSuppress?.Invoke() == true)
        {
            return 0;
        }

        if (!World.HasActiveVessel)
        {
            return 0;
        }

        var vessel = World.ActiveVessel;
        var state = vessel.State;
        var physics = vessel.Physics;
        if (physics == null)
        {
            return 0;
        }

        // Under a direction getter the direction is the getter's. Otherwise it is the vessel's own
        // velocity.
        const double resolution = 16d;
        Vec2D direction;
        if (DirectionGetter != null)
        {
            if (DirectionGetter(World) is not { } configured)
            {
                return 0;
            }

            direction = configured;
        }
        else
        {
            direction = World.NavigationVelocity(vessel);
        }

        var len = direction.Length;
        if (len <= 0d)
        {
            return 0;
        }

        // The on-screen angle, in 2048ths of a radian.
        var angle = (long)Math.Round((Math.Atan2(direction.Y, direction.X) - Camera.Rotation) * 2048d) & 0xFFFFL;

        // Under a getter the label's text is keyed. Otherwise the speed is keyed, in 16ths.
        var speedOrLabel = DirectionGetter != null
            ? (LabelGetter?.Invoke()?.GetHashCode() ?? 0) & 0xFFFFFFFL
            : (long)Math.Round(Math.Min(len, 1e6) * resolution) & 0xFFFFFFFL;

        // The zoom's logarithm, in 256ths, which the size fade reads.
        var closeness = (long)Math.Round(Math.Log(Math.Max(Camera.Zoom.X, 1e-12)) * 256d) & 0xFFFFL;

        // An open parachute lowers the speed threshold, so it changes what shows.
        var parachuteOpen = false;
        foreach (var (_, s) in state.ParachuteState)
        {
            if (ParachuteStates.IsOpen(s))
            {
                parachuteOpen = true;
                break;
            }
        }

        // The craft's size, which the size fade reads.
        var extent = (long)Math.Round(Math.Min(physics.Width + physics.Height, 1e5)) & 0x3FFL;

        // Bit 0 keeps every shown key nonzero, so it never equals the hidden key 0. The angle
        // fills bits 1 to 16, speed or label bits 17 to 44, and zoom bits 45 to 60.
        var key = 1L | (angle << 1) | (speedOrLabel << 17) | (closeness << 45);
        key ^= extent << 52;

        // Under a colour getter the colour is part of what the draw follows.
        if (ColorGetter != null)
        {
            // The 32-bit colour is mixed in by XOR, not given a field of its own.
            key ^= (long)ColorGetter().ToRgba32() << 20;
        }

        // Bit 62 lies above every field, so setting it leaves them untouched.
        return parachuteOpen ? key | (1L << 62) : key;
    }

    public override void _Draw()
    {
        // The colour is read before any early return, so ArrowColor follows the getter even while
        // hidden.
        if (ColorGetter != null)
        {
            ArrowColor = ColorGetter();
        }

        if (World == null || Camera == null)
        {
            return;
        }

        if (IsMapVisible?.Invoke() == true || ShouldSuppress?.Invoke() == true)
        {
            return;
        }

        if (!World.HasActiveVessel)
        {
            return;
        }

        var vessel = World.ActiveVessel;
        var state = vessel.State;
        var parachuteOpen = false;
        foreach (var (_, s) in state.ParachuteState)
        {
            if (ParachuteStates.IsOpen(s))
            {
                parachuteOpen = true;
                break;
            }
        }

        var minSpeed = parachuteOpen ? MinSpeedMsWithParachute : MinSpeedMs;
        var physics = vessel.Physics;
        if (physics == null)
        {
            return;
        }

        // The craft's diagonal on screen decides the size fade.
        var diagonal = (float)Math.Sqrt(physics.Width * physics.Width + physics.Height * physics.Height);
        var zoom = Camera.Zoom.X;
        // A craft with a 10 unit diagonal at zoom 1.5 is 15 px. That gives x = (15 − 8) / 14 = 0.5
        // and a fade of 0.875.
        var shipFade = Fade(diagonal * zoom, MinShipPx, MinShipPx + ShipFadeWidthPx);

        // A getter's direction shows at full strength. The vessel's own velocity fades in above the
        // speed threshold.
        Vec2D direction;
        float speedFade;
        if (DirectionGetter != null)
        {
            if (DirectionGetter(World) is not { } configured)
            {
                return;
            }

            direction = configured;
            speedFade = 1f;
        }
        else
        {
            // At the default 10 m/s threshold the fade runs from 10 to 13 m/s. With a parachute
            // open, 0.3 × 0.5 is floored to 1.5, so it runs from 0.5 to 2.0 m/s.
            var window = Math.Max(1.5f, 0.3f * minSpeed);
            direction = World.NavigationVelocity(vessel);
            speedFade = Fade((float)direction.Length, minSpeed, minSpeed + window);
        }

        var fade = Math.Min(shipFade, speedFade);
        if (fade <= 0f)
        {
            return;
        }

        // The direction turned into the camera's view.
        var vx = (float)direction.X;
        var vy = (float)direction.Y;
        var turn = -Camera.Rotation;
        var cos = (float)Math.Cos(turn);
        var sin = (float)Math.Sin(turn);
        var sx = vx * cos - vy * sin;
        var sy = vx * sin + vy * cos;
        var len = (float)Math.Sqrt(sx * sx + sy * sy);
        // A tiny direction can round to zero once it is narrowed to float.
        if (len <= 0f)
        {
            return;
        }

        // The direction is unit length from here on. RayRoundedRectExit relies on this.
        var dx = sx / len;
        var dy = sy / len;

        // The track is the view, inset by the margin and the safe area.
        var size = Size;
        var left = Inset + _safeX;
        var top = Inset + _safeY;
        var right = size.X - Inset - _safeX;
        var bottom = size.Y - Inset - _safeY;
        // A view smaller than twice the inset plus safe area leaves no track.
        if (right <= left || bottom <= top)
        {
            return;
        }

        var halfW = (right - left) / 2f;
        var halfH = (bottom - top) / 2f;
        var cx = (left + right) / 2f;
        var cy = (top + bottom) / 2f;
        // Capping the radius at the smaller half-size keeps the corner circles from overlapping.
        var radius = Math.Clamp(CornerRadius, 0f, Math.Min(halfW, halfH));
        var edge = RayRoundedRectExit(dx, dy, halfW, halfH, radius);
        var reach = AppTheme.S(ArrowLength / 2f + EdgeWidth) + 2f;
        // Backing off by the dart's reach keeps its tip and edge inside the track. reach is half
        // the dart plus its edge, plus 2 px.
        var t = Math.Max(0f, edge - reach);
        // Passing the edge position as maxT means the clearance can step past a rect only as far
        // as the track, never beyond it.
        t = ClearOfHud(cx, cy, dx, dy, t, reach, t);
        var at = new Vector2(cx + dx * t, cy + dy * t);
        // This catches what the ray pass left inside a rect. It may move the dart off the ray.
        at = NudgeClear(at, reach, new Rect2(left, top, right - left, bottom - top));
        // The keep-out is tested last, because clearing the hud can pull the dart toward the
        // centre.
        if (new Vector2(at.X - cx, at.Y - cy).Length() < AppTheme.Deck.S(CraftKeepOut))
        {
            return;
        }

        var angle = (float)Math.Atan2(dy, dx);
        DrawArrow(at, angle, fade);
        var label = LabelGetter?.Invoke();
        if (!string.IsNullOrEmpty(label))
        {
            DrawLabel(at, dx, dy, label, fade);
        }
    }

    private void DrawLabel(Vector2 dart, float dx, float dy, string label, float fade)
    {
        var font = AppTheme.HudFont;
        var fontSize = AppTheme.Deck.FontSize(12);
        var letters = font.GetStringSize(label, HorizontalAlignment.Center, -1, fontSize);
        // The label's centre sits behind the dart. It is far enough back along the direction that
        // its box clears the dart's tail by the label gap.
        var dist = AppTheme.S(ArrowLength / 2f) + AppTheme.Deck.S(LabelGap);
        var halfX = letters.X / 2;
        var halfY = letters.Y / 2;
        // The box's half-extents are projected onto the direction. For a 40 px wide label pointing
        // right (dx = 1), the centre sits dist + 20 px behind the dart.
        var reach = dist + Math.Abs(dx) * halfX + Math.Abs(dy) * halfY;
        var anchor = dart - new Vector2(dx, dy) * reach;
        // DrawString places text by its baseline, so the ascent moves the box's top-left corner
        // down to it.
        var pos = new Vector2(anchor.X - halfX, anchor.Y - halfY + AppTheme.LayoutFont(font).GetAscent(fontSize));
        var steps = Mathf.Max(1, Mathf.RoundToInt(AppTheme.S(2f)));
        DrawStringOutline(font, pos, label, HorizontalAlignment.Left, -1, fontSize, steps,
            AppTheme.Deck.Scrim with { A = AppTheme.Deck.Scrim.A * fade });
        DrawString(font, pos, label, HorizontalAlignment.Left, -1, fontSize,
            ArrowColor with { A = ArrowColor.A * fade });
    }

    // Adjusts the distance t along the ray from the centre so the dart clears the hud's rects. For
    // each grown rect that holds the point at t, one of two moves applies:
    // - if the ray enters the rect ahead of the centre, t backs off to that entry;
    // - if the centre lies in the grown rect but outside the rect itself, t moves out past the far
    //   side, as long as that stays within maxT.
    // The passes repeat while anything moved, at most once per rect.
    private float ClearOfHud(float cx, float cy, float dx, float dy, float t, float reach, float maxT)
    {
        // At most one pass per rect plus one, so rects that push the point back and forth still
        // stop.
        for (var pass = 0; pass <= _hudObstacles.Count; pass++)
        {
            var moved = false;
            for (var i = 0; i < _hudObstacles.Count; i++)
            {
                var box = _hudObstacles[i].Grow(reach + AppTheme.Deck.S(HudClearance));
                if (!box.HasPoint(new Vector2(cx + dx * t, cy + dy * t)))
                {
                    continue;
                }

                var entry = RayRectEntry(cx, cy, dx, dy, box);
                // A non-positive entry means the ray starts inside the grown rect.
                if (entry <= 0f)
                {
                    // The centre is inside the grown rect. Only a rect that does not itself cover
                    // the centre is stepped out of.
                    if (_hudObstacles[i].HasPoint(new Vector2(cx, cy)))
                    {
                        continue;
                    }

                    var exit = RayRectExit(cx, cy, dx, dy, box);
                    // An exit at or behind t would not move outward. One past maxT would leave the
                    // track.
                    if (exit <= t || exit > maxT)
                    {
                        continue;
                    }

                    t = exit;
                    moved = true;
                }
                else
                {
                    t = Math.Max(0f, entry);  // back off to where the ray meets the rect
                    moved = true;
                }
            }

            if (!moved)
            {
                break;
            }
        }

        return t;
    }

    // Moves the point out of any grown hud rect it sits in. It goes to the nearest side that stays
    // on the track and outside the other rects.
    private Vector2 NudgeClear(Vector2 at, float reach, Rect2 track)
    {
        var grow = reach + AppTheme.Deck.S(HudClearance);
        for (var pass = 0; pass <= _hudObstacles.Count; pass++)
        {
            var moved = false;
            for (var i = 0; i < _hudObstacles.Count; i++)
            {
                var box = _hudObstacles[i].Grow(grow);
                if (!box.HasPoint(at))
                {
                    continue;
                }

                var best = at;
                var bestD = float.PositiveInfinity;
                for (var side = 0; side < 4; side++)
                {
                    // Each candidate sits just past one side of the rect and keeps the other
                    // coordinate.
                    var candidate = side switch
                    {
                        0 => new Vector2(box.Position.X - 1f, at.Y),
                        1 => new Vector2(box.End.X + 1f, at.Y),
                        2 => new Vector2(at.X, box.Position.Y - 1f),
                        _ => new Vector2(at.X, box.End.Y + 1f)
                    };
                    // A side is taken only if it stays on the track and lands clear of every other
                    // grown rect.
                    if (!track.HasPoint(candidate) || InAnyOther(candidate, grow, i))
                    {
                        continue;
                    }

                    var d = candidate.DistanceSquaredTo(at);
                    if (d < bestD)
                    {
                        bestD = d;
                        best = candidate;
                    }
                }

                // With no free side the point stays where it is.
                if (!float.IsFinite(bestD))
                {
                    continue;
                }

                at = best;
                moved = true;
            }

            if (!moved)
            {
                break;
            }
        }

        return at;
    }

    private bool InAnyOther(Vector2 point, float grow, int except)
    {
        for (var i = 0; i < _hudObstacles.Count; i++)
        {
            if (i == except)
            {
                continue;
            }

            var box = _hudObstacles[i];
            box = box.Grow(grow);
            if (box.HasPoint(point))
            {
                return true;
            }
        }

        return false;
    }

    // Where the ray leaves an axis-aligned box, as the nearest side it crosses: the far side on
    // each axis the direction moves along.
    private static float RayRectExit(float cx, float cy, float dx, float dy, Rect2 box)
    {
        var t = float.PositiveInfinity;
        if (Math.Abs(dx) > 1e-9f)
        {
            // On each moved axis the larger slab distance is the far side. The smaller of those is
            // where the ray first leaves.
            t = Math.Min(t, Math.Max((box.Position.X - cx) / dx, (box.End.X - cx) / dx));
        }

        if (Math.Abs(dy) > 1e-9f)
        {
            t = Math.Min(t, Math.Max((box.Position.Y - cy) / dy, (box.End.Y - cy) / dy));
        }

        return t;
    }

    // Where the ray enters an axis-aligned box, as the latest of the clamps from each moved axis
    // (the slab method): negative when the origin is already inside.
    private static float RayRectEntry(float cx, float cy, float dx, float dy, Rect2 box)
    {
        var t = float.NegativeInfinity;
        if (Math.Abs(dx) > 1e-9f)
        {
            var a = (box.Position.X - cx) / dx;
            var b = (box.End.X - cx) / dx;
            t = Math.Max(t, Math.Min(a, b));
        }

        if (Math.Abs(dy) > 1e-9f)
        {
            var a = (box.Position.Y - cy) / dy;
            var b = (box.End.Y - cy) / dy;
            t = Math.Max(t, Math.Min(a, b));
        }

        return t;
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

        // A cubic ease-out across the window.
        var x = (value - hide) / (full - hide);
        var inv = 1f - x;
        return 1f - inv * inv * inv;
    }

    private void DrawArrow(Vector2 origin, float angle, float scale)
    {
        var half = ArrowLength / 2f;
        var headHalf = ArrowHeadWidth / 2f;
        var shaftHalf = ShaftWidth / 2f;
        var headBack = half - ArrowHeadLength;
        _arrowPoints[0] = new Vector2(-half, -shaftHalf);
        _arrowPoints[1] = new Vector2(headBack, -shaftHalf);
        _arrowPoints[2] = new Vector2(headBack, -headHalf);
        _arrowPoints[3] = new Vector2(half, 0f);
        _arrowPoints[4] = new Vector2(headBack, headHalf);
        _arrowPoints[5] = new Vector2(headBack, shaftHalf);
        _arrowPoints[6] = new Vector2(-half, shaftHalf);

        // The dark edge is the same outline closed into a loop. It is drawn first, so only its rim
        // past the dart shows.
        for (var i = 0; i < _arrowPoints.Length; i++)
        {
            _arrowEdge[i] = _arrowPoints[i];
        }

        // The eighth slot repeats the first point so the polyline closes.
        _arrowEdge[^1] = _arrowPoints[0];
        // The dart is authored at the reference density; the stroke widens with the device.
        var drawScale = scale * AppTheme.S(1f);
        DrawSetTransform(origin, angle, new Vector2(drawScale, drawScale));
        // The width is doubled because the fill covers the inner half, leaving EdgeWidth showing
        // outside.
        DrawPolyline(_arrowEdge, AppTheme.Deck.Scrim with { A = AppTheme.Deck.Scrim.A * scale },
            AppTheme.S(EdgeWidth) * 2f, true);
        DrawColoredPolygon(_arrowPoints, ArrowColor with { A = ArrowColor.A * scale });
        // Resetting the transform keeps the label and later draws in plain control coordinates.
        DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
    }

    // How far a ray from the centre runs before leaving a rounded rectangle centred on it.
    private static float RayRoundedRectExit(float dx, float dy, float halfW, float halfH, float r)
    {
        var ax = Math.Abs(dx);
        var ay = Math.Abs(dy);
        var tx = ax > 1e-9f ? halfW / ax : float.PositiveInfinity;
        var ty = ay > 1e-9f ? halfH / ay : float.PositiveInfinity;
        var t = Math.Min(tx, ty);
        if (r <= 0f)
        {
            return t;
        }

        var px = dx * t;
        var py = dy * t;
        var qx = halfW - r;
        var qy = halfH - r;
        // If either coordinate is within the straight part of the side, the exit lies on a flat
        // edge.
        if (Math.Abs(px) <= qx || Math.Abs(py) <= qy)
        {
            return t; // crosses a flat edge
        }

        // Past the corner: intersect the ray with the corner's circle, centred at (±qx, ±qy).
        var cx = (px >= 0f ? 1 : -1) * qx;
        var cy = (py >= 0f ? 1 : -1) * qy;
        // This is the quadratic |s·d − c|² = r². Its leading coefficient is 1 only because d is
        // unit length.
        var b = -2f * (dx * cx + dy * cy);
        var c = cx * cx + cy * cy - r * r;
        var disc = b * b - 4f * c;
        if (disc < 0f)
        {
            return t;
        }

        var sq = (float)Math.Sqrt(disc);
        var near = (-b - sq) / 2f;
        var far = (-b + sq) / 2f;
        // The far root is where the ray leaves the corner's circle. Without one, the flat-edge distance stands.
        return far > 0f ? far : (near > 0f ? near : t);
    }
}
