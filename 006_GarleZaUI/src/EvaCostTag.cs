/*
 * Draws a card with a caption and leading icon on its top row and a row of material cost pills
 * below. Set truncates the caption, stores the items and computes a fixed-height minimum size,
 * skipping all of this when nothing visible changed. _Draw then paints the box, caption and pills
 * from the stored state. Set reads BuildIcon to size the caption icon, so BuildIcon has to be set
 * before Set.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using GarleZa.Core.Colony;

namespace GarleZa.UI;

public partial class EvaCostTag : Control
{
    const float MaxCaptionWidth = 240;
    string _caption = "";
    (ResourceKind Kind, double Kg)[] _items = System.Array.Empty<(ResourceKind, double)>();
    string _key = "";
    public string Icon { get; set; } = LucideIcons.Tag;

    /// <summary>
    /// Setting Selection or Icon queues no redraw; the change appears at the next draw.
    /// </summary>
    public bool Selection { get; set; }
    public bool BuildIcon { get; set; }

    public EvaCostTag()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
    }

    public void Set(string caption, IEnumerable<(ResourceKind Kind, double Kg)> items)
    {
        (ResourceKind, double)[] values = items.ToArray();
        // Kilograms enter the key rounded to whole numbers, so 12.3 and 12.4 kg match and skip the
        // relayout; including UI scale makes a scale change rebuild.
        string key = caption + "|" + AppTheme.UiScale + "|" + string.Join(";", values.Select(i => $"{i.Item1}:{i.Item2:0}"));
        if (key == _key)
        {
            return;
        }

        _key = key;
        _items = values;
        int font = AppTheme.FontSize(11);
        float iconWidth = values.Sum(i => EvaCostPills.Width(i.Item1, i.Item2, font) + AppTheme.S(4));
        // Captions may use the pill row's width, or 240 scaled units if that is wider.
        float captionArea = Mathf.Max(iconWidth, AppTheme.S(MaxCaptionWidth));
        while (caption.Length > 4 && AppTheme.HudFont.GetStringSize(caption, HorizontalAlignment.Left, -1, font).X > captionArea)
        {
            // Each pass cuts two characters and appends an ellipsis; after the first pass one of
            // those is the old ellipsis, so one real character goes per pass, stopping at 4
            // characters or fewer.
            caption = caption[..^2].TrimEnd() + "…";
        }
        _caption = caption;
        float captionWidth = AppTheme.HudFont.GetStringSize(caption, HorizontalAlignment.Left, -1, font).X;
        float captionHeight = BuildIcon ? AppTheme.S(24) : font;
        // Width is the wider of the pills and the icon-plus-caption line, plus 8 units of margin
        // per side; height is fixed at 58.
        CustomMinimumSize = new Vector2(Mathf.Ceil(Mathf.Max(iconWidth, captionWidth + captionHeight + AppTheme.S(4)) + AppTheme.S(16)), Mathf.Ceil(AppTheme.S(58)));
        QueueRedraw();
    }

    public override void _Draw()
    {
        Vector2 size = Size;
        DrawStyleBox(AppTheme.Box(AppTheme.SurfaceRaised, Selection ? AppTheme.Accent : AppTheme.RuleStrong), new Rect2(Vector2.Zero, size));
        int font = AppTheme.FontSize(11);
        float x = AppTheme.S(8);
        float captionHeight = BuildIcon ? AppTheme.S(24) : font;
        // Without pills the caption is centered vertically; otherwise its row is centered at 14,
        // above pills starting at 28.
        float captionY = _items.Length == 0 ? size.Y * 0.5f : AppTheme.S(14);
        float ascent = AppTheme.LayoutFont(AppTheme.HudFont).GetAscent(font);
        float descent = AppTheme.LayoutFont(AppTheme.HudFont).GetDescent(font);
        float captionBaseline = captionY + (ascent - descent) * 0.5f;
        if (BuildIcon)
        {
            EvaIcons.Draw(this, EvaIcons.Symbol.Hammer, new Rect2(x, captionY - captionHeight * 0.5f, captionHeight, captionHeight));
        }
        else
        {
            DrawString(LucideIcons.Font, new Vector2(x, captionY + (LucideIcons.Font.GetAscent(font) - LucideIcons.Font.GetDescent(font)) * 0.5f), Icon, HorizontalAlignment.Left, -1, font, AppTheme.TextSecondary);
        }
        DrawString(AppTheme.HudFont, new Vector2(x + captionHeight + AppTheme.S(4), captionBaseline), _caption, HorizontalAlignment.Left, size.X - x * 2 - captionHeight - AppTheme.S(4), font, AppTheme.TextSecondary);
        float pillX = x;
        float pillY = AppTheme.S(28);
        foreach ((ResourceKind kind, double kg) in _items)
        {
            float width = EvaCostPills.Width(kind, kg, font);
            EvaCostPills.Draw(this, new Rect2(pillX, pillY, width, AppTheme.S(EvaCostPills.PillHeight)), kind, kg, false, font);
            pillX += width + AppTheme.S(4);
        }
    }
}
