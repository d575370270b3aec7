using Godot;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>
/// A plain value strip for the instrument deck: a dark track with a thin
/// coloured fill up to the current value. The fill turns amber below the
/// warning fraction and blinks red below the critical fraction. Also holds
/// the clock formatting used by the deck readouts.
///
/// The bar draws its own rects from the node's rect instead of relying on
/// a themed progress bar.
/// </summary>
public sealed partial class HudConditionBar : Control
{
    float _fraction = 1f;
    int _lastKey = -1;

    public float WarnFraction { get; init; }
    public float CriticalFraction { get; init; }

    public void SetFraction(float fraction, double clock)
    {
        _fraction = fraction;
        // Quantises the fraction to 1/128 steps, and below critical the low bit carries a blink
        // phase that flips every quarter second. For example, 0.5 at clock 1.3 gives 64*4 + 5%2 =
        // 257.
        int key = (int)(fraction * 128) * 4 + (fraction < CriticalFraction ? (int)(clock * 4) % 2 : 0);
        if (key == _lastKey) return;
        _lastKey = key;
        QueueRedraw();
    }

    public override void _Draw()
    {
        Rect2 rect = DeckChrome.Snap(this, new Rect2(Vector2.Zero, Size));
        DrawRect(rect, AppTheme.Deck.Track);

        Color fill;
        if (_fraction < CriticalFraction)
            fill = _lastKey % 2 != 0 ? AppTheme.Deck.Red with { A = 0.45f } : AppTheme.Deck.Red;
        else if (_fraction < WarnFraction)
            fill = AppTheme.Deck.Amber;
        else
            fill = AppTheme.Deck.TapeFill;

        // Clamping keeps out-of-range values inside the track, and zero width draws no fill.
        float width = rect.Size.X * Mathf.Clamp(_fraction, 0f, 1f);
        if (width > 0f)
            DrawRect(new Rect2(rect.Position, new Vector2(width, rect.Size.Y)), fill);
    }

    /// <summary>M:SS until an hour, then H:MM:SS; negative values show as
    /// zero.</summary>
    public static string FormatClock(double seconds)
    {
        if (seconds < 0) seconds = 0;
        // Truncates, so 59.9 shows 0:59 and 3725 shows 1:02:05.
        int total = (int)seconds;
        return total < 3600
            ? $"{total / 60}:{total % 60:00}"
            : $"{total / 3600}:{(total / 60) % 60:00}:{total % 60:00}";
    }
}
