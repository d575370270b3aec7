using Godot;
using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>
/// Transparent Godot <see cref="Control"/> that draws one arrow per thrust nozzle
/// — a line from the nozzle exit outward along its axis, with a dot at the exit — so the
/// designer can spot the arrangement at a glance, and returns them on
/// <see cref="HitTest"/> for the engine lab's editor.
/// </summary>
public partial class EngineLabPlumeHandles : Control
{
    /// <summary>
    /// Handles live in fixed arrays. Nozzles past the 64th get no handle, because Add drops them
    /// silently.
    /// </summary>
    const int MaxHandles = 64;
    const float ArrowLength = 52f;
    const float DotRadius = 6f;
    const float TipRadius = 4.5f;

    readonly Vector2[] _origins = new Vector2[MaxHandles];
    readonly Vector2[] _tips = new Vector2[MaxHandles];
    int _count;
    int _selected = -1;
    /// <summary>
    /// Counts the Adds in the current pass. _count only changes in End, so draws and hit tests
    /// between Begin and End still use the previous pass.
    /// </summary>
    int _pending;
    bool _dirty;

    /// <summary>Length of a plume arrow in screen pixels.</summary>
    public static float ArrowLengthPixels => AppTheme.S(ArrowLength);

    /// <summary>Starts a new pass over the rendered nozzles. Must be followed by one
    /// <see cref="Add"/> per nozzle, then one <see cref="End"/>.</summary>
    public void Begin() => _pending = 0;

    /// <summary>
    /// Records a handle for a nozzle the renderer positioned: the arrow runs from
    /// <paramref name="origin"/> along <paramref name="direction"/> (outward along the
    /// exit axis, unit length).
    /// </summary>
    public void Add(Vector2 origin, Vector2 direction)
    {
        if (_pending >= MaxHandles)
        {
            return;
        }

        // The tip is in screen pixels. At scale 1, origin (100,100) with direction (0,1) gives a
        // tip at (100,152).
        Vector2 tip = origin + direction * ArrowLengthPixels;

        // Only a new or moved handle dirties the redraw; the small tolerance absorbs
        // float noise between passes.
        if (_pending >= _count || _origins[_pending].DistanceSquaredTo(origin) > 0.04f ||
            _tips[_pending].DistanceSquaredTo(tip) > 0.04f)
        {
            // This is the only place positions are written. A move within 0.2px (0.04 squared)
            // keeps the stored point.
            _origins[_pending] = origin;
            _tips[_pending] = tip;
            _dirty = true;
        }

        _pending++;
    }

    /// <summary>Ends the pass: commits the handle count and the selected index, redrawing
    /// only when a handle, the count or the selection changed.</summary>
    public void End(int selected)
    {
        // A shorter pass or a new selection must redraw even when no slot moved.
        if (_pending != _count || selected != _selected)
        {
            _dirty = true;
        }

        _count = _pending;
        _selected = selected;

        if (!_dirty)
        {
            return;
        }

        _dirty = false;
        QueueRedraw();
    }

    /// <summary>Which handle a tap lands on, or <see cref="Grab.None"/> when it misses.
    /// The selected handle is tested first (its tip when at least as close as its origin),
    /// then the nearest origin of any handle within the radius.</summary>
    public Grab HitTest(Vector2 point, out int index)
    {
        float radius = EditorHandleTargets.Radius(false);
        // All distances are compared squared, which avoids square roots.
        float radiusSquared = radius * radius;
        index = -1;

        // _selected can be -1, or stale after the count shrank.
        if (_selected >= 0 && _selected < _count)
        {
            float toTip = _tips[_selected].DistanceSquaredTo(point);
            float toOrigin = _origins[_selected].DistanceSquaredTo(point);
            // With both ends in reach, the closer end wins. A tie goes to the tip.
            if (toTip <= radiusSquared && toTip <= toOrigin)
            {
                index = _selected;
                return Grab.Tip;
            }

            if (toOrigin <= radiusSquared)
            {
                index = _selected;
                return Grab.Origin;
            }
        }

        // Starting at the radius limits the search to origins in reach. Using <= lets a later
        // handle win a tie.
        float best = radiusSquared;

        for (int i = 0; i < _count; i++)
        {
            float toOrigin = _origins[i].DistanceSquaredTo(point);
            if (toOrigin <= best)
            {
                best = toOrigin;
                index = i;
            }
        }

        // Unselected handles can only be grabbed by their origin.
        return index < 0 ? Grab.None : Grab.Origin;
    }

    public override void _Draw()
    {
        var lane = AppTheme.WithA(AppTheme.SecondaryOnArtwork, 0.75f);
        var inkRing = AppTheme.WithA(AppTheme.ArtworkPreviewSurface, 0.85f);
        float dotRadius = AppTheme.S(DotRadius);

        // Unselected handles: a thin line with a ringed dot at the origin.
        for (int i = 0; i < _count; i++)
        {
            // The selected handle is drawn last, after the loop, so it sits on top of the others.
            if (i == _selected)
            {
                continue;
            }

            DrawLine(_origins[i], _tips[i], lane, AppTheme.S(1.5f), antialiased: true);
            DrawCircle(_origins[i], dotRadius * 0.8f, inkRing); // ink ring behind the lane dot
            DrawCircle(_origins[i], dotRadius * 0.55f, lane);
        }

        if (_selected < 0 || _selected >= _count)
        {
            return;
        }

        var accent = AppTheme.AccentBrightOnArtwork;
        Vector2 origin = _origins[_selected];
        Vector2 tip = _tips[_selected];
        DrawLine(origin, tip, accent, AppTheme.S(2f), antialiased: true);
        DrawCircle(origin, dotRadius + AppTheme.S(1.5f), inkRing);
        DrawCircle(origin, dotRadius, accent);
        DrawCircle(origin, dotRadius * 0.4f, inkRing);
        float tipRadius = AppTheme.S(TipRadius);
        DrawCircle(tip, tipRadius + AppTheme.S(1.5f), inkRing);
        DrawCircle(tip, tipRadius, accent);
    }

    /// <summary>What <see cref="HitTest"/> found: one of the two ends of one nozzle.</summary>
    public enum Grab
    {
        /// <summary>Missed every handle.</summary>
        None,
        /// <summary>The arrow's base — the nozzle's exit.</summary>
        Origin,
        /// <summary>The arrow's tip.</summary>
        Tip,
    }
}
