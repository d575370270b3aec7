using Godot;
using GarleZa.Core;
using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>
/// The paint tab's two-swatch color well: a large primary swatch with a small
/// secondary overlapping its bottom-right corner, separated by a gap so the
/// (possibly alpha-composited) secondary stays legible, plus a small swap icon
/// in the gap above the secondary. Clicking the secondary swatch swaps the
/// pair; any other click opens the picker.
/// </summary>
public sealed partial class PaintColorWell : Button
{
    /// <summary>Primary swatch edge as a fraction of the well's smaller side.</summary>
    private const float PrimaryFraction = 0.62f;
    /// <summary>Secondary swatch edge, as a fraction of the well's smaller side.</summary>
    private const float SecondaryFraction = 0.44f;

    /// <summary>ARGB of the primary brush color.</summary>
    public uint Primary { get; set; }
    /// <summary>ARGB of the secondary brush color.</summary>
    public uint Secondary { get; set; }

    /// <summary>Raised for any click that does not land on the secondary swatch alone.</summary>
    public event System.Action? PrimaryPressed;
    /// <summary>Swap requested by clicking the secondary swatch.</summary>
    public event System.Action? SwapPressed;

    private Vector2 _pressPosition;

    public override void _Ready()
    {
        Flat = true;
        FocusMode = FocusModeEnum.None;
        this.AddUiStyleboxOverride("focus", AppTheme.EmptyFocus());
        // A plain click reads the position of whichever swatch it landed on;
        // this runs after _GuiInput's press, which every button fires before Pressed.
        Pressed += () =>
        {
            // Growing by the outline width lets clicks on the secondary's canvas-colored ring
            // count as the secondary.
            Rect2 secondaryHit = SecondaryRect().Grow(AppTheme.S(2));
            bool onSecondary = secondaryHit.HasPoint(_pressPosition);
            bool onPrimary = PrimaryRect().HasPoint(_pressPosition);
            // The overlap belongs to the primary, which is drawn on top, so only the uncovered
            // part of the grown secondary area swaps.
            if (onSecondary && !onPrimary) SwapPressed?.Invoke();
            else PrimaryPressed?.Invoke();
        };
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Only the press position is kept; the release position is ignored when choosing the
        // action.
        if (@event is InputEventMouseButton mouse && mouse.Pressed)
            _pressPosition = mouse.Position;
        else if (@event is InputEventScreenTouch touch && touch.Pressed)
            _pressPosition = touch.Position;
        // Button's own default mouse handling still proceeds afterward.
    }

    /// <summary>Replaces the shown colors; cheap no-op when nothing changed.</summary>
    public void SetColors(uint primary, uint secondary)
    {
        // Skipping the redraw when nothing changed lets callers set colors every frame.
        if (Primary == primary && Secondary == secondary) return;
        Primary = primary;
        Secondary = secondary;
        QueueRedraw();
    }

    private float Side => Mathf.Min(Size.X, Size.Y);
    private Vector2 Origin => (Size - new Vector2(Side, Side)) * 0.5f;

    private Rect2 PrimaryRect()
    {
        float edge = Side * PrimaryFraction;
        // Example: with Side 100 the primary spans 6..68 on both axes, and the secondary (below)
        // spans 52..96, overlapping on 52..68.
        return new Rect2(Origin + new Vector2(Side * 0.06f, Side * 0.06f), new Vector2(edge, edge));
    }

    private Rect2 SecondaryRect()
    {
        float edge = Side * SecondaryFraction;
        return new Rect2(
            Origin + new Vector2(Side * 0.96f, Side * 0.96f) - new Vector2(edge, edge),
            new Vector2(edge, edge));
    }

    public override void _Draw()
    {
        bool hovered = GetDrawMode() == DrawMode.Hover || GetDrawMode() == DrawMode.HoverPressed;

        // Secondary first so the primary swatch's border draws over the overlap.
        DrawSwatch(SecondaryRect(), Secondary, hovered);
        DrawSwatch(PrimaryRect(), Primary, hovered);

        // Swap icon in the uncovered gap between the two swatches.
        Rect2 primary = PrimaryRect(), secondary = SecondaryRect();
        int size = AppTheme.FontSize(11);
        // For Side 100 the gap runs from x 68 to 100 and from y 0 to 52, the corner above the
        // secondary and right of the primary.
        Rect2 gap = new(new Vector2(primary.End.X, Origin.Y),
            new Vector2(Origin.X + Side - primary.End.X, secondary.Position.Y - Origin.Y));
        Font font = LucideIcons.Font;
        string glyph = LucideIcons.ArrowLeftRight;
        Vector2 glyphSize = font.GetStringSize(glyph, HorizontalAlignment.Left, -1, size);
        // DrawString positions text by its baseline, so shifting down by a quarter of the glyph
        // height centers it roughly on the gap.
        Vector2 pos = gap.GetCenter() + new Vector2(-glyphSize.X * 0.5f, glyphSize.Y * 0.25f);
        DrawString(font, pos, glyph, HorizontalAlignment.Left, -1, size,
            hovered ? AppTheme.TextPrimary : AppTheme.TextSecondary);
    }

    private void DrawSwatch(Rect2 rect, uint argb, bool hovered)
    {
        float r = AppTheme.S(2);
        // The canvas-colored ring, 1.5 wider than the swatch, is the gap that keeps the
        // overlapping swatches apart.
        UiStyleBox outline = UiKit.RoundBox(AppTheme.Canvas, AppTheme.Canvas, 0, 0, 0, null, 0, r + AppTheme.S(1.5f));
        DrawStyleBox(outline, rect.Grow(AppTheme.S(1.5f)));

        Color color = DecalDraw.ColorFromArgb(argb);
        // Any color short of fully opaque gets the checker so its transparency is visible.
        if (color.A < 0.999f)
        {
            // A two-tone checker shows through a translucent swatch.
            Vector2 half = rect.Size * 0.5f;
            DrawRect(new Rect2(rect.Position, half), AppTheme.TextSecondary);
            DrawRect(new Rect2(rect.Position + half, half), AppTheme.TextSecondary);
            DrawRect(new Rect2(rect.Position + new Vector2(half.X, 0), half), AppTheme.Surface);
            DrawRect(new Rect2(rect.Position + new Vector2(0, half.Y), half), AppTheme.Surface);
        }

        UiStyleBox swatch = UiKit.RoundBox(
            (UiColor)color, AppTheme.WithA(AppTheme.TextPrimary, hovered ? 0.95f : 0.6f), 1, 0, 0, null, 0, r);
        DrawStyleBox(swatch, rect);
    }
}
