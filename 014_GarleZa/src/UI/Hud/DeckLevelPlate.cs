using Godot;

namespace GarleZa.UI.Hud;

/// <summary>Geometry and paint for a value plate: word, bar, percentage.</summary>
public static class DeckLevelPlate
{
    private const float LowLevel = 0.15f;
    /// <summary>
    /// Percent text is right-aligned, so the plate reserves room for the widest reading, 100, and
    /// its width stays fixed as the level moves.
    /// </summary>
    private const string WidestDigits = "100";

    /// <summary>The role names a plate legend column is sized for.</summary>
    public static string RoleFrom => Loc.T("FROM");

    /// <summary>see <see cref="RoleFrom"/></summary>
    public static string RoleTo => Loc.T("TO");

    /// <summary>
    /// A plate's bounds for a unit of edge <paramref name="unit"/>: 1.6 units tall, and wide enough
    /// for the legend and the widest level it can hold.
    /// </summary>
    public static Godot.Vector2 SizeFor(float unit, string word, bool role = false)
    {
        // Example: unit 20 gives height 32, and pad becomes the larger of S(5) and 6.4, rounded.
        var height = Godot.Mathf.Round(unit * 1.6f);
        var pad = PadFor(height);
        return new Godot.Vector2(
            Godot.Mathf.Ceil(pad + LegendColumn(role ? null : word) + AppTheme.Deck.S(8f)
                + ValueWidth(WidestDigits) + pad),
            height);
    }

    /// <summary>
    /// The bar colour for a level: red while isolated, the unit colour at nothing, ink normally and
    /// amber once low.
    /// </summary>
    public static Godot.Color LevelColor(float frac, bool isolated = false)
    {
        if (isolated)
        {
            return AppTheme.Deck.Red;
        }
        // A level at or below 0.001 counts as empty. The percentage uses the same threshold for
        // its unit colour.
        if (frac <= 0.001f)
        {
            return AppTheme.Deck.Unit;
        }
        // Amber applies strictly below 0.15. Exactly 0.15 still draws in ink.
        return frac < LowLevel ? AppTheme.Deck.Amber : AppTheme.Deck.Ink;
    }

    /// <summary>
    /// Paints a plate: its frame, the bar's track along the bottom, the word on the left above it,
    /// and the percentage on the right, where a full plate reads <c>100%</c> and an empty one <c>0%</c>.
    /// <paramref name="role"/>, when given, stands in for the word and takes the frame colour.
    /// </summary>
    public static void Draw(Godot.CanvasItem canvas, Godot.Rect2 plate, float frac, string word,
        Godot.Color frame, Godot.Color level, float fade, string role = null)
    {
        // A fully faded plate draws nothing at all, not even its frame.
        if (fade <= 0f)
        {
            return;
        }
        // Clamping keeps the fill inside the track and the percentage between 0 and 100.
        var f = Godot.Mathf.Clamp(frac, 0f, 1f);
        DeckChrome.Frame(canvas, plate, Fade(AppTheme.Deck.Glass, fade), Fade(frame, fade));

        var pad = PadFor(plate.Size.Y);
        // The track is 12% of the plate height, but never thinner than S(3).
        var track = Godot.Mathf.Max(AppTheme.Deck.S(3f), Godot.Mathf.Round(plate.Size.Y * 0.12f));
        var hair = AppTheme.Deck.Hairline;
        // The bar is inset by a hairline on each side and at the bottom so it stays inside the
        // frame.
        var barRect = new Godot.Rect2(
            plate.Position.X + hair, plate.End.Y - hair - track, plate.Size.X - 2f * hair, track);
        canvas.DrawRect(barRect, Fade(AppTheme.Deck.Track, fade));
        if (f > 0f)
        {
            canvas.DrawRect(new Godot.Rect2(barRect.Position, new Godot.Vector2(barRect.Size.X * f, track)),
                Fade(level, fade));
        }

        var font = AppTheme.HudFont;
        var valueSize = AppTheme.Deck.FontSize(14);
        var smallSize = AppTheme.Deck.FontSize(11);
        var cellTop = plate.Position.Y;
        // The text cell excludes the track, so the legend and value centre above the bar.
        var cellHeight = plate.Size.Y - track - hair;
        var baseline = Godot.Mathf.Round(DeckChrome.CenteredBaseline(font, valueSize, cellTop, cellHeight));

        var legend = string.IsNullOrEmpty(role) ? word : role;
        var legendColor = string.IsNullOrEmpty(role) ? AppTheme.Deck.Label : frame;
        canvas.DrawString(AppTheme.HudBoldFont, new Godot.Vector2(Godot.Mathf.Round(plate.Position.X + pad),
            baseline), legend, Godot.HorizontalAlignment.Left, -1f, LegendSize(), Fade(legendColor, fade));

        // Math.Round rounds halves to even by default, so a level of 0.125 reads 12%.
        var percent = ((int)System.Math.Round(f * 100f)).ToString();
        var mark = font.GetStringSize("%", Godot.HorizontalAlignment.Left, -1f, smallSize).X;
        var digits = font.GetStringSize(percent, Godot.HorizontalAlignment.Left, -1f, valueSize).X;
        // The % sign sits at the right pad, and the digits end one UnitGap to its left. ValueWidth
        // reserves exactly this layout.
        var right = plate.End.X - pad;
        canvas.DrawString(font, new Godot.Vector2(Godot.Mathf.Round(right - mark), baseline), "%",
            Godot.HorizontalAlignment.Left, -1f, smallSize, Fade(AppTheme.Deck.Unit, fade));
        canvas.DrawString(font, new Godot.Vector2(Godot.Mathf.Round(right - mark - UnitGap() - digits),
            baseline), percent, Godot.HorizontalAlignment.Left, -1f, valueSize,
            Fade(f <= 0.001f ? AppTheme.Deck.Unit : AppTheme.Deck.Ink, fade));
    }

    private static float PadFor(float height) =>
        Godot.Mathf.Round(Godot.Mathf.Max(AppTheme.Deck.S(5f), height * 0.2f));

    private static int LegendSize() => AppTheme.Deck.FontSize(12);

    private static float UnitGap() => AppTheme.Deck.S(1f);

    private static float LegendColumn(string word)
    {
        var font = AppTheme.HudBoldFont;
        var size = LegendSize();
        if (word is not null)
        {
            return font.GetStringSize(word, Godot.HorizontalAlignment.Left, -1f, size).X;
        }
        return Godot.Mathf.Max(font.GetStringSize(RoleFrom, Godot.HorizontalAlignment.Left, -1f, size).X,
            font.GetStringSize(RoleTo, Godot.HorizontalAlignment.Left, -1f, size).X);
    }

    private static float ValueWidth(string digits)
    {
        var font = AppTheme.HudFont;
        // The fonts and sizes (14 for digits, 11 for %) must match Draw, or the reserved width
        // will not fit the text.
        return font.GetStringSize(digits, Godot.HorizontalAlignment.Left, -1f,
            AppTheme.Deck.FontSize(14)).X + UnitGap() + font.GetStringSize("%", Godot.HorizontalAlignment.Left,
            -1f, AppTheme.Deck.FontSize(11)).X;
    }

    private static Godot.Color Fade(Godot.Color color, float fade)
    {
        var c = color;
        // Fade scales the colour's own alpha, so translucent theme colours keep their relative
        // transparency.
        c.A = color.A * fade;
        return c;
    }
}
