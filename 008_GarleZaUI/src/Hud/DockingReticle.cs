using Godot;
using GarleZa.Core.Hud;

namespace GarleZa.UI.Hud;

/// <summary>
/// The docking reticle: a log-log deviation plot with distance to the target up the plot
/// and the signed lateral offset across it. A whisker shows where the current closing and
/// lateral speeds carry the marker, and a heading cue shows port alignment.
/// Theme values are read in the draw, which is re-run on a theme change.
/// </summary>
public partial class DockingReticle : Control
{
    private const double MaxDistance = 2000.0;
    private const double DistanceKnee = 0.5;
    private const double MaxLateral = 100.0;
    private const double LateralKnee = 0.1;
    private const double WhiskerSeconds = 10.0;
    private const float Height = 136f;
    private const float Inset = 10f;

    // The marked distances of the scale, placed by the same log mapping as the marker.
    private static readonly double[] DistanceTicks = [1.0, 10.0, 100.0, 1000.0];
    private static readonly string[] DistanceTickLabels = ["1 m", "10 m", "100 m", "1 km"];

    private bool _valid;
    private double _lateral, _distance, _alignment = double.NaN, _closing, _lateralSpeed;
    private DockingCue _alignmentCue;
    private bool _usesPorts;
    // Key of the last drawn state, so an unchanged frame is not redrawn.
    private long _drawnKey = long.MinValue;

    /// <summary>Compact layout for a narrow column.</summary>
    public bool Compact { get; set; }

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        // Resetting the key makes the next Show redraw even if the state is unchanged.
        Resized += () => { _drawnKey = long.MinValue; QueueRedraw(); };
    }

    // Subscribed only while in the tree, so the theme event holds no freed control.
    public override void _EnterTree()
    {
        AppTheme.Deck.Changed += OnDeckChanged;
    }

    public override void _ExitTree()
    {
        AppTheme.Deck.Changed -= OnDeckChanged;
    }

    private void OnDeckChanged()
    {
        UpdateMinimumSize();
        _drawnKey = long.MinValue;
        QueueRedraw();
    }

    public override Vector2 _GetMinimumSize() => new Vector2(
        AppTheme.Deck.S(Compact ? 96 : 208), Mathf.Ceil(AppTheme.Deck.S(Compact ? 112f : Height)));

    public void Show(in DockingSummary s, in DockingAssessment verdict)
    {
        // A non-finite distance hides the marker. Non-finite lateral values and speeds count as 0,
        // so the key and the draw stay finite.
        _valid = s.HasTarget && double.IsFinite(s.Distance);
        _usesPorts = s.UsesPorts;
        _distance = s.Distance;
        _lateral = double.IsFinite(s.LateralOffset) ? s.LateralOffset : 0.0;
        _alignment = s.AlignmentAngle;
        _closing = double.IsFinite(s.ClosingSpeed) ? s.ClosingSpeed : 0.0;
        _lateralSpeed = double.IsFinite(s.LateralSpeed) ? s.LateralSpeed : 0.0;
        _alignmentCue = verdict.Alignment;
        // The key combines the marker, the whisker end, the heading in degrees and the
        // flags, so a redraw is queued only when what is drawn changes.
        var at = Marker(_lateral, _distance);
        // Distance is floored at zero so the whisker end stops at the baseline. Lateral travel is
        // not limited, but XOf clamps it to the plot edge.
        var trail = Marker(_lateral + _lateralSpeed * WhiskerSeconds, System.Math.Max(0.0, _distance - _closing * WhiskerSeconds));
        long key = (long)Mathf.Round(at.X) * 7919L + (long)Mathf.Round(at.Y) * 104729L
                 + (long)Mathf.Round(trail.X) * 31L + (long)Mathf.Round(trail.Y) * 131L
                 + (double.IsFinite(_alignment) ? (long)System.Math.Round(_alignment * 180.0 / System.Math.PI) * 1000003L : 17L)
                 + (long)_alignmentCue * 3L + (_valid ? 1L : 0L) + (_usesPorts ? 2L : 0L);
        // Positions are rounded to whole pixels, so sub-pixel motion queues no redraw.
        if (key == _drawnKey) return;
        _drawnKey = key;
        QueueRedraw();
    }

    private Rect2 Plot()
    {
        float inset = AppTheme.Deck.S(Inset);
        // Width and height are kept at least 1 so the log mapping never scales by zero or a
        // negative size.
        return new Rect2(inset, inset * 0.6f, Mathf.Max(1f, Size.X - 2f * inset), Mathf.Max(1f, Size.Y - inset * 1.6f));
    }

    /// <summary>
    /// Maps 0 to 0 and max to 1, near-linear below the knee and logarithmic above it. Negative
    /// values count as 0. For example, 10 m with knee 0.5 and max 2000 gives log10(21)/log10(4001)
    /// ≈ 0.367.
    /// </summary>
    private static float Log(double value, double knee, double max)
        => (float)(System.Math.Log10(1.0 + System.Math.Max(0.0, value) / knee)
                 / System.Math.Log10(1.0 + max / knee));

    private float YOf(double distance)
    {
        Rect2 plot = Plot();
        float fraction = Mathf.Clamp(Log(distance, DistanceKnee, MaxDistance), 0f, 1f);
        return plot.End.Y - fraction * plot.Size.Y;
    }

    private float XOf(double lateral)
    {
        Rect2 plot = Plot();
        // The fraction comes from the magnitude, and the sign picks the side, so zero lateral
        // offset sits on the center axis.
        float fraction = Mathf.Clamp(Log(System.Math.Abs(lateral), LateralKnee, MaxLateral), 0f, 1f);
        return plot.Position.X + plot.Size.X * 0.5f + System.Math.Sign(lateral) * fraction * plot.Size.X * 0.5f;
    }

    private Vector2 Marker(double lateral, double distance)
        => new Vector2(XOf(lateral), YOf(distance));

    public override void _Draw()
    {
        Rect2 plot = Plot();
        // The hairline follows the display density.
        float line = AppTheme.Deck.Hairline;
        float cx = AppTheme.Deck.SnapToPixel(plot.Position.X + plot.Size.X * 0.5f);
        float baseline = plot.End.Y;
        // The center axis and the two lateral boundary lines.
        DeckChrome.VLine(this, cx, plot.Position.Y, baseline, AppTheme.Deck.LineStrong);
        float boundary = 0.45f;
        // The boundary lines sit at lateral ±0.45 through the same mapping as the marker.
        float left = AppTheme.Deck.SnapToPixel(XOf(-boundary));
        float right = AppTheme.Deck.SnapToPixel(XOf(boundary));
        DeckChrome.VLine(this, left, plot.Position.Y, baseline, AppTheme.Deck.Line);
        DeckChrome.VLine(this, right, plot.Position.Y, baseline, AppTheme.Deck.Line);

        // The distance scale: a rung on the center axis for each marked distance, with its
        // label on the right edge.
        var axisFont = AppTheme.HudFont;
        int axisSize = AppTheme.Deck.FontSize(10);
        float rung = AppTheme.Deck.S(4f);
        for (int i = 0; i < DistanceTicks.Length; i++)
        {
            float rungY = AppTheme.Deck.SnapToPixel(YOf(DistanceTicks[i]));
            DeckChrome.HLine(this, cx - rung, cx + rung + line, rungY, AppTheme.Deck.LineStrong);
            string labelText = DistanceTickLabels[i];
            float labelWidth = axisFont.GetStringSize(labelText, HorizontalAlignment.Left, -1f, axisSize).X;
            DrawString(axisFont,
                new Vector2(Mathf.Round(plot.End.X - labelWidth), Mathf.Round(rungY + AppTheme.LayoutFont(axisFont).GetAscent(axisSize) * 0.5f - line)),
                labelText, HorizontalAlignment.Left, -1f, axisSize, AppTheme.Deck.Unit);
        }

        // The target bracket on the baseline.
        float half = AppTheme.Deck.S(9f), ties = AppTheme.Deck.S(4f), ybase = AppTheme.Deck.SnapToPixel(baseline), tiePx = line * 2f;
        DrawRect(new Rect2(cx - half, ybase, half * 2f + line, tiePx), AppTheme.Deck.Cyan);
        DrawRect(new Rect2(cx - half, ybase - ties, tiePx, ties), AppTheme.Deck.Cyan);
        DrawRect(new Rect2(cx + half + line - tiePx, ybase - ties, tiePx, ties), AppTheme.Deck.Cyan);

        // The scale and bracket are drawn even without a target.
        if (!_valid) return;
        var point = Marker(_lateral, _distance);
        var trail = Marker(_lateral + _lateralSpeed * WhiskerSeconds, System.Math.Max(0.0, _distance - _closing * WhiskerSeconds));
        // The whisker is skipped when it would be a pixel long or less.
        if ((trail - point).LengthSquared() > 1f)
            DrawLine(point, trail, AppTheme.Deck.Magenta, line * 1.5f, true);

        // A four-arm cross at the marker, open at its center.
        float r = AppTheme.Deck.S(7f), gap = AppTheme.Deck.S(2.5f);
        float bx = AppTheme.Deck.SnapToPixel(point.X), by2 = AppTheme.Deck.SnapToPixel(point.Y);
        Color reticleLine = AppTheme.Deck.Ink;
        DrawRect(new Rect2(bx - r, by2, r - gap, tiePx), reticleLine);
        DrawRect(new Rect2(bx + gap, by2, r - gap, tiePx), reticleLine);
        DrawRect(new Rect2(bx, by2 - r, tiePx, r - gap), reticleLine);
        DrawRect(new Rect2(bx, by2 + gap, tiePx, r - gap), reticleLine);

        if (_usesPorts && double.IsFinite(_alignment))
        {
            float headingSize = AppTheme.Deck.S(14f);
            float angle = (float)_alignment;
            // At angle 0 the normal points straight down, and it turns with the alignment angle.
            var normal = new Vector2(-Mathf.Sin(angle), Mathf.Cos(angle));
            var headingColor = _alignmentCue == DockingCue.Caution ? AppTheme.Deck.Amber
                : _alignmentCue == DockingCue.Nominal ? AppTheme.Deck.Green
                : AppTheme.Deck.Label;
            // The cue starts just past the cross's open center, so it does not cover the marker
            // point.
            var heading = new Vector2(bx, by2) + normal * (gap + AppTheme.Deck.S(1f));
            DrawLine(heading, heading + normal * headingSize, headingColor, line * 2f, true);
        }
    }
}
