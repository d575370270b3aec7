using System;
using System.Globalization;
using Godot;
using GarleZa.Core;
using GarleZa.Core.Bodies;
using static GarleZa.UI.AppTheme;

namespace GarleZa.UI;

/// <summary>
/// Height against angle over one window of terrain, drawn as a filled line with one sample per pixel column up to a cap. Samples are
/// taken again only after the terrain, the window or the size changes.
///
/// A shape mode draws an authored layer's profile over a few repetitions of its period instead of the terrain.
/// </summary>
public partial class TerrainProfileGraph : Control
{
    /// <summary>Samples never exceed this, however wide the control is.</summary>
    private const int MaximumSamples = 720;

    /// <summary>How far a press may move before its release no longer counts as a tap.</summary>
    private const float TapSlopPixels = 12f;

    private Terrain? _terrain;

    /// <summary>A second terrain drawn as a lighter outline with the current one, for comparison.</summary>
    private Terrain? _ghost;
    private float[] _ghostHeights = Array.Empty<float>();
    private Vector2[] _ghostPoints = Array.Empty<Vector2>();
    private LayeredTerrain? _shapeSource;
    private int _shapeLayer = -1;
    private double? _seaLevel;
    private double _radius = 1;
    private double _centreAngle;
    private double _window = Math.Tau;
    private bool _stale = true;
    private int _repeatsShown = 3;
    private int _repetitions = 1;
    private float[] _heights = Array.Empty<float>();
    private Vector2[] _points = Array.Empty<Vector2>();
    private Vector2[] _fill = Array.Empty<Vector2>();
    private Color[] _fillColors = Array.Empty<Color>();
    private int[] _indices = Array.Empty<int>();
    private double _low, _high;
    private double[] _markers = Array.Empty<double>();
    /// <summary>
    /// NaN means no home line is drawn.
    /// </summary>
    private double _homeAngle = double.NaN;
    private Action<double>? _picked;

    /// <summary>Where a primary press landed, held until release so a drag doesn't read as a tap.</summary>
    private Vector2? _pressedAt;

    /// <summary>The colour of the line; the fill under it is derived from it.</summary>
    public UiColor LineColor { get; set; } = AppTheme.Accent;

    /// <summary>For small views: thinner margins and line, and no labels, sea level or markers.</summary>
    public bool Compact { get; set; }

    /// <summary>Lowest and highest sampled height, in metres, of what was last drawn.</summary>
    public double LowestMetres => _low;
    public double HighestMetres => _high;

    public TerrainProfileGraph()
    {
        // This stays Ignore until EnablePicking, so the chart does not take input unless picking
        // is on.
        MouseFilter = MouseFilterEnum.Ignore;
        // Marker ticks reach below the axis, and clipping keeps them within the control.
        ClipContents = true;
    }

    /// <summary>Turns on picking: a tap or click reports the angle under it.</summary>
    public void EnablePicking(Action<double> picked)
    {
        _picked = picked;
        MouseFilter = MouseFilterEnum.Pass;
        MouseDefaultCursorShape = CursorShape.PointingHand;
    }

    /// <summary>Ticks along the axis at the given angles, and a line at the home angle.</summary>
    public void SetMarkers(double[] angles, double homeAngle)
    {
        _markers = angles;
        _homeAngle = homeAngle;
        QueueRedraw();
    }

    /// <summary>Shows terrain over a window of angle centred on the centre angle, optionally with a second terrain as an outline.</summary>
    public void ShowTerrain(Terrain terrain, double radius, double? seaLevelMetres, double centreAngle, double window, Terrain? ghost = null)
    {
        _terrain = terrain;
        _ghost = ghost;
        _shapeSource = null;
        _shapeLayer = -1;
        // The radius is only used for the width label.
        _radius = Math.Max(radius, 1);
        _seaLevel = seaLevelMetres;
        _centreAngle = centreAngle;
        // The lower bound keeps the division in FractionOf by a positive window. The upper bound
        // stops the axis from covering any angle twice.
        _window = Math.Clamp(window, 1e-9, Math.Tau);
        Invalidate();
    }

    /// <summary>Shows an authored layer's shape over a number of repetitions of its period.</summary>
    public void ShowShape(LayeredTerrain source, int layer, int repetitions, int repeatsShown = 3)
    {
        _terrain = null;
        _shapeSource = source;
        _shapeLayer = layer;
        _seaLevel = null;
        _centreAngle = 0;
        // A zero window makes FractionOf return null for every angle.
        _window = 0;
        _repetitions = Math.Max(1, repetitions);
        _repeatsShown = Math.Max(1, repeatsShown);
        Invalidate();
    }

    private void Invalidate()
    {
        _stale = true;
        QueueRedraw();
    }

    public override void _Notification(int what)
    {
        // The sample count follows the width, so a resize needs a new sample.
        if (what == NotificationResized) Invalidate();
        base._Notification(what);
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Shape mode clears the terrain, so taps are ignored there. A width under 2 would make the
        // fraction meaningless.
        if (_picked == null || _terrain == null || Size.X < 2) return;
        var (posn, pressed) = @event switch
        {
            InputEventMouseButton { ButtonIndex: MouseButton.Left } m => ((Vector2?)m.Position, m.Pressed),
            InputEventScreenTouch t => ((Vector2?)t.Position, t.Pressed),
            _ => (null, false),
        };
        if (posn is not { } p) return;
        if (pressed) { _pressedAt = p; return; }
        // The release must land within the slop, scaled by S, of the press. The fraction is
        // clamped so a release past an edge picks the edge angle.
        if (_pressedAt is { } at && at.DistanceTo(p) <= S(TapSlopPixels)) _picked(AngleAt(Math.Clamp(p.X / Size.X, 0, 1)));
        // Cleared on every release, so a release with no recorded press never picks.
        _pressedAt = null;
    }

    /// <summary>The angle at a fraction of the way across the axis.</summary>
    private double AngleAt(double fraction) => _centreAngle + (fraction - 0.5) * _window;

    /// <summary>Where an angle falls along the axis, by its wrapped distance from the centre angle; null when it falls outside.</summary>
    private double? FractionOf(double angle)
    {
        // Shape mode sets the window to 0, so markers and the home line are never placed there. A
        // NaN home angle also ends here.
        if (!double.IsFinite(angle) || _window <= 0) return null;
        // The offset is wrapped into [-π, π], so an angle a whole turn away lands on the same
        // spot. With a full-turn window the fraction still stays within 0 to 1.
        double offset = Math.IEEERemainder(angle - _centreAngle, Math.Tau);
        double fraction = offset / _window + 0.5;
        return fraction is >= 0 and <= 1 ? fraction : null;
    }

    private void Resample()
    {
        _stale = false;
        // One sample per pixel column, but at least 2 so that count - 1 is never zero below, and
        // at most the cap. For example, a width of 1000 gives 720 and a width of 0 gives 2.
        int count = Math.Clamp((int)Size.X, 2, MaximumSamples);
        if (_heights.Length != count)
        {
            _heights = new float[count];
            _points = new Vector2[count];
            _fill = new Vector2[count * 2];
            _fillColors = new Color[count * 2];
            // Each column i owns two fill vertices: 2i on the line and 2i+1 on the base. Two
            // triangles join them to the next column's pair. The indices depend only on the count,
            // so they are rebuilt only when the count changes.
            _indices = new int[(count - 1) * 6];
            for (int i = 0; i < count - 1; i++)
            {
                int o = i * 6, v = i * 2;
                _indices[o + 0] = v;
                _indices[o + 1] = v + 2;
                _indices[o + 2] = v + 3;
                _indices[o + 3] = v;
                _indices[o + 4] = v + 3;
                _indices[o + 5] = v + 1;
            }
        }

        _low = double.PositiveInfinity;
        _high = double.NegativeInfinity;
        for (int i = 0; i < count; i++)
        {
            double fraction = (double)i / (count - 1);
            double h;
            if (_shapeSource != null)
            {
                // For example, 8 repetitions with 3 shown sample 3τ/8 of angle.
                double span = Math.Tau * _repeatsShown / _repetitions;
                h = _shapeSource.ShapeAt(_shapeLayer, fraction * span, 0);
            }
            else
            {
                // Twice the angle between neighbouring samples. For example, a full turn over 720
                // samples gives about 0.0175.
                double step = 2 * _window / count;
                h = _terrain?.HeightAt(AngleAt(fraction), step) ?? 0;
            }
            _heights[i] = (float)h;
            if (h < _low) _low = h;
            if (h > _high) _high = h;
        }

        if (_ghost != null && _shapeSource == null)
        {
            // These are sized on their own. Drawing skips the outline if their length no longer
            // matches the main samples.
            if (_ghostHeights.Length != count)
            {
                _ghostHeights = new float[count];
                _ghostPoints = new Vector2[count];
            }
            for (int i = 0; i < count; i++)
            {
                double h = _ghost!.HeightAt(AngleAt((double)i / (count - 1)), 2 * _window / count);
                _ghostHeights[i] = (float)h;
                // The outline widens the same range, so both lines share one vertical scale.
                if (h < _low) _low = h;
                if (h > _high) _high = h;
            }
        }

        if (_shapeSource != null)
        {
            // The range always covers at least -1 to 1, so a nearly flat shape is not stretched to
            // fill the height.
            _low = Math.Min(_low, -1);
            _high = Math.Max(_high, 1);
        }
    }

    public override void _Draw()
    {
        if (_terrain == null && _shapeSource == null) return;
        if (_stale) Resample();
        int count = _heights.Length;
        if (count < 2) return;

        float width = Size.X, height = Size.Y;
        var font = MonoFont;
        int labelSize = FontSize(11);
        float top = Compact ? 2 : labelSize + S(6);
        float bottom = height - (Compact ? 2 : labelSize + S(6));

        double low = _low, high = _high;
        // Compact mode draws no sea line, so there it does not widen the range.
        if (_seaLevel is { } sea && !Compact)
        {
            low = Math.Min(low, sea);
            high = Math.Max(high, sea);
        }
        double span = high - low;
        // Flat data would give a zero span and a division by zero below, so it is widened to 2
        // around its value.
        if (span < 1e-6) { low -= 1; high += 1; span = 2; }
        // This adds an 8% margin at each end. For example, heights from 0 to 1000 give an axis
        // from -80 to 1080.
        low -= span * 0.08;
        span *= 1.16;

        var line = (Color)LineColor;
        var fillColor = (Color)WithA(LineColor, Compact ? 0.30f : 0.26f);
        var fillBottom = (Color)WithA(LineColor, 0.04f);

        for (int i = 0; i < count; i++)
        {
            float x = (float)i / (count - 1) * width;
            // The lowest value maps to the bottom and the highest to the top.
            float y = (float)(bottom - (_heights[i] - low) / span * (bottom - top));
            _points[i] = new Vector2(x, y);
            _fill[i * 2] = _points[i];
            _fill[i * 2 + 1] = new Vector2(x, bottom);
            _fillColors[i * 2] = fillColor;
            _fillColors[i * 2 + 1] = fillBottom;
        }
        // Colours blend from the fill colour at the line to the faint colour at the base.
        RenderingServer.CanvasItemAddTriangleArray(GetCanvasItem(), _indices, _fill, _fillColors, null, null, null, default, -1);

        // The other outline, with the band between the two filled only where it lies under the current line at both ends of a column.
        if (_ghost != null && _shapeSource == null && _ghostPoints.Length == count)
        {
            for (int i = 0; i < count; i++)
                _ghostPoints[i] = new Vector2((float)i / (count - 1) * width,
                    (float)(bottom - (_ghostHeights[i] - low) / span * (bottom - top)));
            var rock = WithA(Blue, 0.22f);
            for (int i = 0; i + 1 < count; i++)
                if (_ghostPoints[i].Y > _points[i].Y + 0.5f && _ghostPoints[i + 1].Y > _points[i + 1].Y + 0.5f)
                    DrawColoredPolygon(new[] { _points[i], _points[i + 1], _ghostPoints[i + 1], _ghostPoints[i] }, (Color)rock);
            DrawPolyline(_ghostPoints, (Color)WithA(TextSecondary, 0.8f), 1.5f, true);
        }

        if (_seaLevel is { } sea2 && !Compact)
        {
            float y = (float)(bottom - (sea2 - low) / span * (bottom - top));
            DrawDashedLine(new Vector2(0, y), new Vector2(width, y), (Color)WithA(Blue, 0.8f), 1.5f, S(6));
            DrawText(Loc.T("SEA"), width - S(4), y - S(3), HorizontalAlignment.Right, Blue, labelSize);
        }

        DrawPolyline(_points, line, Compact ? 1.5f : 2f, true);

        if (Compact) return;

        // A window narrower than a whole revolution marks its centre angle.
        if (_window < Math.Tau * 0.999)
            DrawDashedLine(new Vector2(width * 0.5f, top), new Vector2(width * 0.5f, bottom), (Color)WithA(TextSecondary, 0.6f), 1f, S(4));

        // Ticks at the marker angles, and a line at the home angle.
        var goldTick = (Color)Accent;
        float tick = S(5);
        foreach (double angle in _markers)
        {
            if (FractionOf(angle) is not { } f) continue;
            float x = (float)(f * width);
            DrawColoredPolygon(new[] { new Vector2(x, bottom), new Vector2(x - tick, bottom + tick * 1.4f), new Vector2(x + tick, bottom + tick * 1.4f) }, goldTick);
        }
        if (FractionOf(_homeAngle) is { } home)
        {
            float x = (float)(home * width);
            DrawLine(new Vector2(x, top), new Vector2(x, bottom), (Color)WithA(Success, 0.5f), 1f);
            DrawText(Loc.T("LAUNCH"), x + S(3), top + labelSize, HorizontalAlignment.Left, Success, labelSize);
        }

        // The labels show the sampled extremes, not the padded axis or the sea level.
        DrawText(FormatHeight(_high), S(4), labelSize, HorizontalAlignment.Left, TextSecondary, labelSize);
        DrawText(FormatHeight(_low), S(4), height - S(2), HorizontalAlignment.Left, TextSecondary, labelSize);
        // Arc length along the surface. For example, 0.01 rad at a radius of 600000 m gives "6,000
        // km wide".
        DrawText(FormatSpan(_window * _radius), width - S(4), labelSize, HorizontalAlignment.Right, TextDim, labelSize);

        void DrawText(string text, float x, float baseline, HorizontalAlignment align, UiColor color, int size)
        {
            float textWidth = font.GetStringSize(text, HorizontalAlignment.Left, -1, size).X;
            float left = align == HorizontalAlignment.Right ? x - textWidth : x;
            DrawString(font, new Vector2(left, baseline), text, HorizontalAlignment.Left, -1, size, (Color)color);
        }
    }

    /// <summary>Signed height in metres, or in kilometres from a thousand metres up.</summary>
    internal static string FormatHeight(double metres)
    {
        if (!double.IsFinite(metres)) return "";
        // The sign uses a Unicode minus, and zero shows as "+0 m". For example, -12.34 gives
        // "−12.3 m" and 1234.5 gives "+1.23 km".
        string sign = metres < 0 ? "−" : "+";
        double abs = Math.Abs(metres);
        return abs < 1000
            ? $"{sign}{abs.ToString("0.#", CultureInfo.InvariantCulture)} m"
            : $"{sign}{(abs / 1000).ToString("0.##", CultureInfo.InvariantCulture)} km";
    }

    /// <summary>The width of the window along the surface.</summary>
    internal static string FormatSpan(double metres) => metres >= 100000
        ? Loc.F("{0} km wide", (metres / 1000).ToString("#,0", CultureInfo.InvariantCulture))
        : metres >= 1000 ? Loc.F("{0} km wide", (metres / 1000).ToString("#,0.#", CultureInfo.InvariantCulture))
            : Loc.F("{0} m wide", metres.ToString("0", CultureInfo.InvariantCulture));
}
