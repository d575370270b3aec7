/*
 * Draws a row of framed key boxes whose right end meets the control's right edge. Create fixes
 * every metric from density once. Width and _Draw both measure through ChipSize, so the width a
 * caller reserves matches what is drawn.
 */
using System;
using Godot;

namespace GarleZa.UI;

/// <summary>
/// Shortcut keys drawn as keyboard keys at the end of a tooltip, right-aligned inside the label
/// and outside its text.
/// </summary>
public partial class TooltipKeyChip : Control
{
    private string[] _keys = Array.Empty<string>();
    private float _gap;
    private int _fontSize = 1;
    private float _padX;
    private float _padY;
    /// <summary>
    /// Y of the host text's baseline; each key's text is drawn on this same baseline.
    /// </summary>
    private float _baseline;

    public static TooltipKeyChip Create(string[] keys, float density, float baseline)
    {
        var chip = new TooltipKeyChip
        {
            _keys = keys,
            _gap = AppTheme.S(4f) * density,
            _fontSize = Math.Max(1, Mathf.RoundToInt(10f * AppTheme.UiScale * density)),
            _padX = AppTheme.S(4f) * density,
            _padY = AppTheme.S(1f) * density,
            _baseline = baseline,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        // Filling the parent makes Size.X the parent's width, which _Draw uses to right-align the
        // row.
        chip.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        return chip;
    }

    public float Width
    {
        get
        {
            float width = 0f;
            for (int i = 0; i < _keys.Length; i++)
            {
                // The gap goes only between keys: keys 20 and 30 wide with gap 4 give 54.
                width += (i > 0 ? _gap : 0f) + ChipSize(_keys[i]).X;
            }

            return width;
        }
    }

    private Vector2 ChipSize(string key)
    {
        var font = AppTheme.HudFont;
        float width = font.GetStringSize(key, HorizontalAlignment.Left, -1f, _fontSize).X + 2f * _padX;
        float height = AppTheme.LayoutFont(font).GetHeight(_fontSize) + 2f * _padY;
        // Rounded up to whole pixels so the frames land on pixel edges.
        return new Vector2(Mathf.Ceil(width), Mathf.Ceil(height));
    }

    public override void _Draw()
    {
        var font = AppTheme.HudFont;
        float x = Size.X - Width;
        foreach (string key in _keys)
        {
            var size = ChipSize(key);
            float cap = AppTheme.LayoutFont(font).GetAscent(_fontSize);
            // Top sits padY above the cap line, so the text baseline below works out to _baseline;
            // the clamp at 0 pushes it lower when the baseline is too near the top.
            float top = Mathf.Max(0f, _baseline - cap - _padY);
            var rect = Hud.DeckChrome.Snap(this, new Rect2(x, top, size.X, size.Y));
            Hud.DeckChrome.Frame(this, rect, Colors.Transparent, AppTheme.TextDim);
            float textWidth = font.GetStringSize(key, HorizontalAlignment.Left, -1f, _fontSize).X;
            float baseline = rect.Position.Y + _padY + AppTheme.LayoutFont(font).GetAscent(_fontSize);
            // Centred horizontally inside the snapped frame.
            DrawString(
                font,
                new Vector2(rect.Position.X + (rect.Size.X - textWidth) * 0.5f, baseline),
                key,
                HorizontalAlignment.Left,
                -1f,
                _fontSize,
                AppTheme.TextSecondary
            );
            x += size.X + _gap;
        }
    }
}
