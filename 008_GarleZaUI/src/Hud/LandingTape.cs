using System;
using Godot;
using GarleZa.Core.Hud;
using GarleZa.UI;

namespace GarleZa.UI.Hud;

/// <summary>
/// The altitude scale of the flight instruments. The track sits at the tape's
/// right edge with 0 at the bottom, and the labels are right-aligned to its
/// left. The scale (<c>_scale</c>) holds until the trajectory climbs past it,
/// then jumps to the next "nice" value above.
/// <para />
/// The readout is the craft's height above its pad. The burn line marks the
/// stopping height: amber when the burn is urgent, magenta otherwise. A NaN
/// reading hides its marker.
/// </summary>
public partial class LandingTape : Control
{
    public override void _Ready()
    {
        // An instrument: readable, never clicked.
        MouseFilter = MouseFilterEnum.Ignore;

        // Redraw (and drop the readout cache) when the layout changes.
        Resized += () =>
        {
            _drawnKey = long.MinValue;
            QueueRedraw();
        };
    }

    public override void _EnterTree()
    {
        AppTheme.Deck.Changed += OnDeckChanged;
    }

    public override void _ExitTree()
    {
        // The theme is a shared static, so this pairs with the subscription on entry.
        AppTheme.Deck.Changed -= OnDeckChanged;
    }

    /// <summary>
    /// A theme change can change sizes, so the minimum size and the cached key are both stale.
    /// </summary>
    private void OnDeckChanged()
    {
        UpdateMinimumSize();
        _drawnKey = long.MinValue;
        QueueRedraw();
    }

    public override Vector2 _GetMinimumSize()
    {
        // Width comes from its widest label, measured.
        var font = AppTheme.HudFont;
        var labelSize = AppTheme.Deck.FontSize(AppTheme.Deck.FontLabel);
        var labelWidth = font.GetStringSize(WidestLabel, HorizontalAlignment.Left, -1,
                labelSize, justificationFlags: TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound)
            .X;
        // The 6 and 9 are the label gap and right margin that _Draw uses.
        var width = Mathf.Max(AppTheme.Deck.S((float)Width),
            labelWidth + AppTheme.Deck.S(6f) + AppTheme.Deck.S(Track) + AppTheme.Deck.S(9f));
        return new Vector2(Mathf.Ceil(width), Mathf.Ceil(AppTheme.Deck.S((float)MinHeight)));
    }

    /// <summary>The tape's width (44px), its track (6px), and its minimum
    /// height (112px).</summary>
    private const float Width = 44f;

    private const float Track = 6f;

    private const float MinHeight = 112f;

    private double _scale = 100d;

    private double _height = double.NaN;

    private double _burnHeight = double.NaN;

    private bool _burnUrgent = false;

    private string _topLabel = "100 m";

    private string _midLabel = "50 m";

    /// <summary>
    /// long.MinValue means nothing has been drawn yet. Setting it forces the next Show to redraw.
    /// </summary>
    private long _drawnKey = long.MinValue;

    // The widest label the tape can show.
    private const string WidestLabel = "500 km";

    public void Show(double height, double burnHeight, bool burnUrgent)
    {
        // The scale must fit whichever marker is higher. Math.Max returns NaN if either side is
        // NaN, so a NaN height also drops the burn from the scale choice.
        var burn = double.IsFinite(burnHeight) ? Math.Max(height, burnHeight) : height;
        // A NaN or infinite input becomes 0, so the scale never sees a non-finite value.
        var next = HudNiceScale.Hold(_scale, double.IsFinite(burn) ? burn : 0d, 10d);
        // Labels are rebuilt only when the scale changes, not on every reading.
        if (next != _scale)
        {
            _scale = next;
            _topLabel = ScaleLabel(next);
            _midLabel = ScaleLabel(next * 0.5d);
        }

        // These are stored before the early return, so a redraw from a resize or theme change
        // still uses the latest reading.
        _height = height;
        _burnHeight = burnHeight;
        _burnUrgent = burnUrgent;

        // Quantize to what actually reaches a pixel: each marker in half-pixel
        // steps, plus the scale and the urgency. Skip the redraw when nothing
        // visible changed.
        var sy = Size.Y;
        // One long stands for everything visible. Each marker is counted in half-pixel steps: with
        // a 200px tape, a height at a quarter of the scale gives round(0.25 × 200 × 2) = 100. The
        // burn marker is weighted by 4096, or adds 7 when hidden, and the scale and urgency add
        // their own terms.
        var key = (long)Math.Round(Fraction(height) * sy * 2d)
                  + (double.IsFinite(burnHeight) ? (long)Math.Round(Fraction(burnHeight) * sy * 2d) * 4096 : 7)
                  + (long)next * 31 + (burnUrgent ? 3 : 0);
        if (key == _drawnKey) return;
        _drawnKey = key;
        QueueRedraw();
    }

    /// <summary>
    /// Examples: 1500 → "1.5 km", 2000 → "2 km", 50 → "50 m".
    /// </summary>
    private static string ScaleLabel(double metres)
        => metres >= 1000d ? $"{metres / 1000d:0.#} km" : $"{metres:0} m";

    /// <summary>
    /// Where 0 is at the bottom and 1 at the top. Values below zero pin to 0 and values above the
    /// scale pin to 1. With a scale of 100, a height of 25 gives 0.25.
    /// </summary>
    private double Fraction(double height)
        => double.IsFinite(height) ? Math.Clamp(height / _scale, 0d, 1d) : 0d;

    public override void _Draw()
    {
        var font = AppTheme.HudFont;
        var labelSize = AppTheme.Deck.FontSize(AppTheme.Deck.FontLabel);
        var ascent = AppTheme.LayoutFont(font).GetHeight(labelSize);

        // The track sits at the tape's right edge; half a label's height at
        // the top and bottom keeps the end labels inside the control.
        var inset = AppTheme.Deck.SnapToPixel(AppTheme.Deck.S(Track));
        var top = Mathf.Ceil(ascent * 0.5f);
        var bottom = Size.Y - Mathf.Ceil(ascent * 0.5f);
        var x = AppTheme.Deck.SnapToPixel(Size.X - inset - AppTheme.Deck.S(9f));
        // Pixel-snap the track so the markers and labels don't ride
        // sub-pixel edges.
        var track = DeckChrome.Snap(this, new Rect2(x, top, inset, bottom - top));
        var hairline = AppTheme.Deck.Hairline;

        DrawRect(track, AppTheme.Deck.Track, true);
        DeckChrome.Ticks(this, track, false, AppTheme.Deck.S(2f), AppTheme.Deck.S(4f));

        // Three labels, right-aligned, to the left of the track.
        var line = track.Position.X - AppTheme.Deck.S(6f);
        var top_ = font.GetStringSize(_topLabel, HorizontalAlignment.Left, -1, labelSize,
            justificationFlags: TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).X;
        DrawString(font, new Vector2(Mathf.Round(line - top_), Mathf.Round(top + AppTheme.LayoutFont(font).GetAscent(labelSize) * 0.5f)),
            _topLabel, HorizontalAlignment.Left, -1, labelSize, AppTheme.Deck.Unit,
            justificationFlags: TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound);
        var mid = font.GetStringSize(_midLabel, HorizontalAlignment.Left, -1, labelSize,
            justificationFlags: TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).X;
        var midY = track.Position.Y + (track.Size.Y * 0.5f);
        DrawString(font, new Vector2(Mathf.Round(line - mid), Mathf.Round(midY + AppTheme.LayoutFont(font).GetAscent(labelSize) * 0.5f - hairline)),
            _midLabel, HorizontalAlignment.Left, -1, labelSize, AppTheme.Deck.Unit,
            justificationFlags: TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound);
        var zero = font.GetStringSize("0", HorizontalAlignment.Left, -1, labelSize,
            justificationFlags: TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).X;
        DrawString(font, new Vector2(Mathf.Round(line - zero), Mathf.Round(bottom + AppTheme.LayoutFont(font).GetAscent(labelSize) * 0.5f - hairline)),
            "0", HorizontalAlignment.Left, -1, labelSize, AppTheme.Deck.Unit,
            justificationFlags: TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound);

        // The zero rule: a line crossing the track past both its sides.
        DrawRect(new Rect2(track.Position.X - AppTheme.Deck.S(4f),
                track.End.Y - hairline, track.Size.X + AppTheme.Deck.S(8f), hairline * 2f),
            AppTheme.Deck.LineStrong, true);
        if (double.IsFinite(_height))
        {
            // Track height 100 at a fraction of 0.25 puts the marker 25px above the bottom. The
            // fill runs from the marker down to zero.
            var f = track.End.Y - (float)Fraction(_height) * track.Size.Y;
            f = AppTheme.Deck.SnapToPixel(f);
            DrawRect(new Rect2(track.Position.X, f, track.Size.X, track.End.Y - f), AppTheme.Deck.TapeFill, true);
            // A filled ink triangle beside the track's right edge, pointing left.
            DeckChrome.Triangle(this, new Vector2(track.End.X + AppTheme.Deck.S(4.5f), f),
                AppTheme.Deck.S(6f), DeckChrome.Direction.Left, AppTheme.Deck.Ink);
        }

        if (double.IsFinite(_burnHeight))
        {
            // Snap like the current-height marker above.
            var by = AppTheme.Deck.SnapToPixel(track.End.Y - (float)Fraction(_burnHeight) * track.Size.Y);
            var colour = _burnUrgent ? AppTheme.Deck.Amber : AppTheme.Deck.Magenta;
            // This starts 5 units left of the track, ends at its right edge and sits two hairlines
            // tall, centred on the height.
            DrawRect(new Rect2(track.Position.X - AppTheme.Deck.S(5f), by - hairline, track.Size.X + AppTheme.Deck.S(5f), hairline * 2f), colour, true);
        }
    }
}
