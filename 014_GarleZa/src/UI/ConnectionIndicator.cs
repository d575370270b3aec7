using Godot;
using GarleZa.Net;
using GarleZa.UI.Hud;

namespace GarleZa.UI;

/// <summary>
/// A deck meter for the server connection: one stack of three bars showing how
/// strong the link is. One to three bars are lit, in green, amber or red, so the
/// gauge reads at a glance.
///
/// Beside or beneath the bars sits the latency figure: the server's ping, or "--"
/// before the first reply. A connection on a relay fallback is marked "RELAY" as a
/// second line.
///
/// The bars are drawn rather than built from text glyphs, and their size follows
/// the control's own size.
/// </summary>
public partial class ConnectionIndicator : Control
{
    static readonly string RelayTag = Loc.Mark("RELAY");

    ConnectionLevel _level;
    bool _relay;
    /// <summary>
    /// int.MinValue marks "no reading yet", so the first SetReading always differs and builds a
    /// caption. Until then "--" shows.
    /// </summary>
    int _pingMs = int.MinValue;
    string _caption = "--";

    public ConnectionIndicator()
    {
        // Ignore lets clicks pass through the gauge. FullRect makes it fill its parent.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.FullRect);
    }

    /// <summary>
    /// Takes a new reading. A repeat changes nothing and costs nothing.
    /// </summary>
    public void SetReading(ConnectionLevel level, int pingMs, bool relayFallback)
    {
        // A repeat reading returns before QueueRedraw, so polling every frame costs no redraw.
        if (level == _level && pingMs == _pingMs && relayFallback == _relay)
        {
            return;
        }

        _level = level;
        _relay = relayFallback;

        // The caption is rebuilt only when the ping changes. A level or relay change alone keeps
        // the old text.
        if (pingMs != _pingMs)
        {
            _pingMs = pingMs;
            // A negative ping means unknown. The value is passed in seconds, e.g. 250 ms becomes
            // 0.25.
            _caption = ConnectionHealthText.Ping(pingMs >= 0, pingMs / 1000.0);
        }

        QueueRedraw();
    }

    public override void _Draw()
    {
        var size = Size;
        // A zero-sized control has nothing to draw.
        if (size.X <= 0 || size.Y <= 0)
        {
            return;
        }

        // Any other level lights no bars, and its tint falls to red.
        int lit = _level switch
        {
            ConnectionLevel.Good => 3,
            ConnectionLevel.Fair => 2,
            ConnectionLevel.Poor => 1,
            _ => 0
        };

        var tint = _level switch
        {
            ConnectionLevel.Good => AppTheme.Deck.Green,
            ConnectionLevel.Fair => AppTheme.Deck.Amber,
            _ => AppTheme.Deck.Red
        };
        var dim = AppTheme.Deck.Unit;
        var caption = _level == ConnectionLevel.Stalled ? AppTheme.Deck.Red : AppTheme.Deck.Label;

        // The font size follows the deck's own scale.
        int fontSize = AppTheme.Deck.FontSize(10);
        var font = AppTheme.HudFont;
        int lines = _relay ? 2 : 1;

        // The inset is 8% of the height, at least 1 px. A 50 px cell gets 4.
        float inset = Mathf.Max(1f, size.Y * 0.08f);

        // A tall cell gets the meter stacked instead of strung out: RELAY over the
        // bars over the latency, centred in the cell. A strip keeps the horizontal
        // arrangement.
        bool column = size.Y >= size.X * 0.8f;

        if (column)
        {
            // Shrink until the text lines plus a quarter of the height for bars fit, and both
            // strings fit the width. It stops at 6, so text may still overflow.
            while (fontSize > 6 && (lines * AppTheme.LayoutFont(font).GetHeight(fontSize)
                + size.Y * 0.25f + 2 * inset > size.Y
                   || font.GetStringSize(_relay ? Loc.T(RelayTag) : _caption,
                       HorizontalAlignment.Left, -1, fontSize).X > size.X - 2 * inset
                   || font.GetStringSize(_caption, HorizontalAlignment.Left, -1, fontSize).X
                       > size.X - 2 * inset))
            {
                fontSize--;
            }

            float lineH = AppTheme.LayoutFont(font).GetHeight(fontSize);
            float lineA = AppTheme.LayoutFont(font).GetAscent(fontSize);

            float barsTop = inset;
            if (_relay)
            {
                DrawString(font, new Vector2(0, barsTop + lineA), Loc.T(RelayTag),
                    HorizontalAlignment.Center, size.X, fontSize, AppTheme.Deck.Amber);
                barsTop += lineH;
            }

            float capTop = size.Y - inset - lineH;
            // Half an inset separates the bars from the caption.
            float barsHeight = capTop - barsTop - inset * 0.5f;
            DrawBars(lit, tint, dim, size.X * 0.5f, barsTop + barsHeight,
                barsHeight, centered: true);

            DrawString(font, new Vector2(0, capTop + lineA), _caption,
                HorizontalAlignment.Center, size.X, fontSize, caption);
            return;
        }

        // With a height of 50: barH is 42, barW is round(8.4) = 8, gap is round(4.8) = 5, and
        // barsWidth is 34.
        float barH = size.Y - 2 * inset;
        float barW = Mathf.Max(2f, Mathf.Round(barH * 0.2f));
        float gap = Mathf.Max(1f, Mathf.Round(barW * 0.6f));
        float barsWidth = 3 * barW + 2 * gap;

        float capWidth = font.GetStringSize(_caption, HorizontalAlignment.Left, -1, fontSize).X;
        if (_relay)
        {
            // Both caption lines share one column, so the wider of them sets
            // its width.
            capWidth = Mathf.Max(capWidth,
                font.GetStringSize(Loc.T(RelayTag), HorizontalAlignment.Left, -1, fontSize).X);
        }
        float gapToCaption = gap * 2f;
        // Centres bars and caption as one group. When the group is too wide, it pins to the left
        // edge.
        float left = Mathf.Max(0, (size.X - (barsWidth + gapToCaption + capWidth)) * 0.5f);

        DrawBars(lit, tint, dim, left, inset + barH, barH, centered: false);

        float lineH2 = AppTheme.LayoutFont(font).GetHeight(fontSize);
        float capX = left + barsWidth + gapToCaption;
        float capTop2 = (size.Y - lines * lineH2) * 0.5f;
        if (_relay)
        {
            DrawString(font, new Vector2(capX, capTop2 + AppTheme.LayoutFont(font).GetAscent(fontSize)),
                Loc.T(RelayTag), HorizontalAlignment.Left, -1, fontSize, AppTheme.Deck.Amber);
            capTop2 += lineH2;
        }
        DrawString(font, new Vector2(capX, capTop2 + AppTheme.LayoutFont(font).GetAscent(fontSize)),
            _caption, HorizontalAlignment.Left, -1, fontSize, caption);
    }

    /// <summary>
    /// Three bars of rising height. lit is how many take the tint, the rest are
    /// dim; x is the left edge of the run on a strip, or the middle of it when
    /// centered.
    /// </summary>
    void DrawBars(int lit, Color tint, Color dim, float x,
        float bottom, float height, bool centered)
    {
        // Same width and gap formulas as the strip layout in _Draw, which reserves barsWidth from
        // them. Change both together or the caption overlaps or drifts from the bars.
        float barW = Mathf.Max(2f, Mathf.Round(height * 0.2f));
        float gap = Mathf.Max(1f, Mathf.Round(barW * 0.6f));
        float left = centered
            ? x - (3 * barW + 2 * gap) * 0.5f
            : x;
        for (int i = 0; i < 3; i++)
        {
            // Bar heights are 40%, 70% and 100% of the height.
            float barHeight = height * (0.4f + 0.3f * i);
            var bar = DeckChrome.Snap(this,
                new Rect2(left + i * (barW + gap), bottom - barHeight, barW, barHeight));
            DrawRect(bar, i < lit ? tint : dim);
        }
    }
}
