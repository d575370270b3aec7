using System;
using Godot;

namespace GarleZa.UI.Hud;

/// <summary>
/// The meter's value lane as a track: a thin fill read at a glance, graduations and numbers beside it,
/// and a caret at the value. When interactive, clicking and dragging along the track sets the value.
/// </summary>
public partial class DeckTape : Control
{
    private const float TrackThickness = 8f;
    /// <summary>The caret's zone beside the track, kept inside the control's rect.</summary>
    private const float CaretZone = 7f;
    private const float MinorTick = 3f, MajorTick = 5f;
    private const float NumberGap = 2f;
    private const float DefaultLength = 160f;

    private float _value;
    /// <summary>The value last drawn: the setter redraws only when the new value moves the fill by at
    /// least half a pixel from what is on screen.</summary>
    private float _drawnValue = float.NaN;

    /// <summary>Fires only when the pick actually MOVES -- a drag motion the snap holds still is silence.</summary>
    public Action<float> ValueChanged;

    public float Value
    {
        get => _value;
        set
        {
            // Input is clamped to 0..1 before the compare, so an out-of-range value equal to the
            // current bound returns early. The setter never fires ValueChanged.
            float v = Mathf.Clamp(value, 0, 1); if (Mathf.IsEqualApprox(v, _value)) return;
            // The gap is measured from the value last drawn, not the previous value. On a 160 px
            // tape a move of 0.002 is 0.32 px and skips the redraw, but small moves that add up to
            // half a pixel do redraw.
            _value = v;
            // An approach under half a PIXEL changes nothing on screen, so it needs no redraw.
            if (float.IsNaN(_drawnValue) || Mathf.Abs(_drawnValue - _value) * Length() >= 0.5f) QueueRedraw();
        }
    }

    private bool _horizontal = true;
    /// <summary>True: the track runs LEFT-TO-RIGHT, 0 at the left. False: the legacy vertical track.</summary>
    public bool Horizontal { get => _horizontal; set { if (_horizontal == value) return; _horizontal = value; UpdateMinimumSize(); QueueRedraw(); } }

    /// <summary>True adds the target behaviour: click and drag jump the caret and set Value. The live
    /// readout is never interactive.</summary>
    public bool Interactive { get; set; }

    /// <summary>Optional local resolution. Zero leaves the tape continuous.</summary>
    public float Step { get; set; }

    /// <summary>Optional resolution policy; when set it is used instead of <see cref="Step"/>.</summary>
    public Func<float, float> SnapValue { get; set; }

    /// <summary>
    /// Authored measurement length. With Horizontal false this is the height; with Horizontal true it
    /// is the width.
    /// </summary>
    public float DesignLength { get; set; } = DefaultLength;

    /// <summary>True draws the 0 / 50 / 100 scale numbers. False leaves them to be drawn once by the
    /// surface for a whole group of tapes, so a shared scale reads as a scale and not as five.</summary>
    public bool ShowNumbers { get; set; } = true;

    public override void _Ready()
    {
        // Interactive is read only here, so it has to be set before the node is ready for the
        // mouse filter and cursor to follow it.
        MouseFilter = Interactive ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
        if (Interactive) MouseDefaultCursorShape = CursorShape.PointingHand;
        // Every length and position below comes from Size, so a resize needs a fresh draw.
        Resized += QueueRedraw;
    }

    /// <summary>
    /// Unsubscribing on exit keeps the static deck event from calling into a tape that has left the
    /// tree.
    /// </summary>
    public override void _EnterTree() => AppTheme.Deck.Changed += OnDeckChanged;
    public override void _ExitTree() => AppTheme.Deck.Changed -= OnDeckChanged;

    private void OnDeckChanged()
    {
        // A deck change can alter scale and colours: re-measure and redraw.
        UpdateMinimumSize();
        QueueRedraw();
    }

    /// <summary>Length along the value dimension: height for a vertical tape, width for a horizontal one.</summary>
    private float Length() => Horizontal ? Size.X : Size.Y;

    /// <summary>The band the numbers claim beside the caret zone: the font's line height plus the gap.
    /// Zero when the numbers are off.</summary>
    private float NumberBand() => ShowNumbers
        ? AppTheme.LayoutFont(AppTheme.HudFont).GetHeight(AppTheme.Deck.FontSize(10)) + AppTheme.Deck.S(NumberGap)
        : 0;

    public override Vector2 _GetMinimumSize()
    {
        float cross = AppTheme.Deck.S(MajorTick * 4) + NumberBand();
        float length = AppTheme.Deck.S(DesignLength);
        return Horizontal
            ? new(length, Mathf.Ceil(cross)) // the band under the track, above the numerals
            : new(Mathf.Ceil(cross + AppTheme.Deck.S(12)), length);
    }

    public override void _Draw()
    {
        // This is recorded before drawing so the setter's half-pixel test compares against what
        // this frame shows.
        _drawnValue = _value;
        float tw = AppTheme.Deck.SnapToPixel(AppTheme.Deck.S(TrackThickness));
        float frame = AppTheme.Deck.S(CaretZone);
        Rect2 track;
        if (Horizontal)
            track = DeckChrome.Snap(this, new(0, frame, Size.X, tw)); // the track under the caret
        else
        {
            float trackX = Size.X - frame - tw; // the caret zone stays to the track's right
            track = DeckChrome.Snap(this, new(trackX, 0, tw, Size.Y));
        }
        float hairline = AppTheme.Deck.Hairline;

        // Scrim, then one fill of the value colour
        DrawRect(track, AppTheme.Deck.Scrim);
        if (_value > 0)
        {
            // The fill is inset by a hairline so the frame drawn after it still shows along the
            // fill's edge.
            var shown = track.Grow(-hairline);
            // A vertical fill grows up from the bottom. With a height of 100 and a value of 0.25,
            // it spans y 75..100 before the inset.
            Rect2 fill = Horizontal ? new(shown.Position, new(shown.Size.X * _value, shown.Size.Y))
                                    : new(shown.Position.X, shown.End.Y - shown.Size.Y * _value, shown.Size.X, shown.Size.Y * _value);
            DrawRect(fill, AppTheme.Deck.TapeFill);
        }
        DeckChrome.Frame(this, track, Colors.Transparent, AppTheme.Deck.Line);

        // Graduations and numerals.
        DeckChrome.Ticks(this, track, Horizontal, AppTheme.Deck.S(MinorTick), AppTheme.Deck.S(MajorTick));
        if (ShowNumbers) DrawNumbers(track);

        // Caret: one triangle at the value, above a horizontal track pointing down, right of a vertical
        // one pointing left.
        float capZ = AppTheme.Deck.S(CaretZone);
        if (Horizontal)
        {
            float valX = track.Position.X + _value * track.Size.X;
            DeckChrome.Triangle(this, new(valX, track.Position.Y - capZ * 0.36f), capZ, DeckChrome.Direction.Down, AppTheme.Deck.Ink);
        }
        else
        {
            float valY = track.End.Y - _value * track.Size.Y;
            DeckChrome.Triangle(this, new(track.End.X + capZ * 0.36f, valY), capZ, DeckChrome.Direction.Left, AppTheme.Deck.Ink);
        }
    }

    /// <summary>The 0 / 50 / 100 numerals, each at its fill fraction in the numbers' own band.</summary>
    private void DrawNumbers(Rect2 track)
    {
        Font font = AppTheme.HudFont;
        int size = AppTheme.Deck.FontSize(10);
        float gap = AppTheme.Deck.S(MajorTick) + AppTheme.Deck.S(NumberGap);
        for (int n = 0; n <= 2; n++)
        {
            string text = n switch { 1 => "50", 0 => "0", _ => "100" };
            float width = font.GetStringSize(text, HorizontalAlignment.Left, -1, size).X;
            Vector2 at;
            if (Horizontal)
            {
                // Each numeral is centred on its graduation, then kept inside the control. A 20 px
                // wide "100" centred at 160 on a 160 px tape starts at 150, which the clamp moves
                // to 140.
                float x = Mathf.Clamp(track.Position.X + n * 0.5f * track.Size.X - width * 0.5f, 0, Size.X - width);
                at = new(x, track.End.Y + gap + AppTheme.LayoutFont(font).GetAscent(size));
            }
            else
            {
                float y = track.End.Y - n * 0.5f * track.Size.Y;
                // Half the ascent below the graduation roughly centres the numeral on it. The
                // lower bound of one ascent keeps "100" from rising past the top edge.
                at = new(track.Position.X - gap - width, Mathf.Clamp(y + AppTheme.LayoutFont(font).GetAscent(size) * 0.5f, AppTheme.LayoutFont(font).GetAscent(size), Size.Y));
            }
            DrawString(font, at, text, HorizontalAlignment.Left, -1, size, AppTheme.Deck.Label);
        }
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (!Interactive) return; // live readout is not draggable
        if (@event is not InputEventMouseButton and not InputEventMouseMotion) return;
        if (@event is InputEventMouseButton b && b.ButtonIndex != MouseButton.Left) return;
        // A left press starts the drag and a left release ends it. This must come before the
        // motion check below.
        if (@event is InputEventMouseButton press) _dragging = press.Pressed;
        if (@event is InputEventMouseMotion && !_dragging) return;
        // The frame is sampled only at the press and reused for every motion of that drag.
        if (@event is InputEventMouseButton { Pressed: true }) _dragFrame = GetGlobalRect();
        if (@event is InputEventMouseButton { Pressed: true } or InputEventMouseMotion)
            SetFromPointer(GetGlobalTransform() * ((InputEventMouse)@event).Position);
        AcceptEvent();
    }

    private bool _dragging;
    private Rect2 _dragFrame;

    /// <summary>Turn the pointer position into the value. The drag belongs to the tape that STARTED it,
    /// so the frame is the one sampled at the press.</summary>
    private void SetFromPointer(Vector2 canvas)
    {
        // Drag-latch: the tape that STARTED dragging owns the whole drag. Use the press frame, not a
        // fresh GetGlobalRect() per motion event.
        var frame = _dragFrame;
        Vector2 at = canvas - frame.Position;
        // Max(1, ...) keeps a zero-sized frame from dividing by zero. Vertically the top is 1: a
        // pointer 50 px below the top of a 200 px frame gives 1 - 0.25 = 0.75.
        float v = Horizontal ? at.X / Mathf.Max(1, frame.Size.X) : 1 - at.Y / Mathf.Max(1, frame.Size.Y);
        v = Mathf.Clamp(v, 0, 1);
        // Snapping runs after the clamp. The Value setter clamps the snapped result again. With
        // Step 0.1, a pointer value of 0.437 becomes 0.4.
        if (SnapValue is not null) v = SnapValue(v);
        else if (Step > 0) v = Mathf.Round(v / Step) * Step;
        // A motion that the snap leaves on the same value returns here, so ValueChanged stays
        // silent.
        if (Mathf.IsEqualApprox(v, _value)) return;
        Value = v;
        QueueRedraw();
        ValueChanged?.Invoke(_value);
    }
}
