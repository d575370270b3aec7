/*
 * Keeps one material's on-hand amount, build need and shortage flag, and paints them as a small
 * card. Set stores the values, rebuilds the tooltip, switches between the compact and wide
 * layouts, and queues a redraw. _Draw then paints everything from the stored fields. Kind must be
 * assigned before Set or the first draw, because the tooltip, tint and icon all read it.
 * SetCardWidth changes the minimum size only in the wide layout.
 */
using Godot;
using GarleZa.Core.Colony;

namespace GarleZa.UI;

/// <summary>The material budget one build will draw from the hand reservoirs: a tinted icon, the
/// kind's name, what is on hand and what the build needs, the build's required-in-hand weight, and a
/// bar comparing the two. Over budget the bar and the need turn warning-amber and say how far short;
/// the tooltip spells the whole rule out.</summary>
public partial class EvaMaterialGauge : Control
{
    public ResourceKind Kind;
    private double _have = double.NaN, _need;
    private bool _short;
    /// <summary>
    /// Null until the first Set, so that first call never matches the unchanged check and always
    /// applies size flags and minimum size; meanwhile Compact reads false.
    /// </summary>
    private bool? _compact;
    /// <summary>
    /// Unscaled heights; AppTheme.Size and AppTheme.S convert these and the other layout numbers by
    /// the UI scale.
    /// </summary>
    internal const float Height = 58f;
    internal const float CompactHeight = 68f;
    private const float CompactMinWidth = 52f;
    private bool Compact => _compact == true;
    private float _scale;
    private float _width = 176f;

    public EvaMaterialGauge()
    {
        MouseFilter = MouseFilterEnum.Pass;
        TextureFilter = TextureFilterEnum.LinearWithMipmaps;
    }

    public void SetCardWidth(float width)
    {
        // In compact mode the width is only stored, and Set applies it if the card later switches
        // back to the wide layout.
        if (width == _width) return;
        _width = width;
        if (!Compact) CustomMinimumSize = AppTheme.Size(_width, Height);
        QueueRedraw();
    }

    /// <summary>Refreshes what is on hand and what the current build needs; a no-op when nothing
    /// changed.</summary>
    public void Set(double have, double need, bool isShort, bool compact)
    {
        // A UI scale change forces the minimum size to be recomputed even when the amounts are
        // identical.
        bool scaleChanged = _scale != AppTheme.UiScale;
        if (have.Equals(_have) && need.Equals(_need) && isShort == _short && compact == _compact && !scaleChanged) return;
        _scale = AppTheme.UiScale;
        _have = have;
        _need = need;
        _short = isShort;
        if (_compact != compact || scaleChanged)
        {
            _compact = compact;
            SizeFlagsHorizontal = compact ? SizeFlags.ExpandFill : SizeFlags.Fill;
            CustomMinimumSize = AppTheme.Size(compact ? CompactMinWidth : _width, compact ? CompactHeight : Height);
        }
        string name = Loc.T(ResourceKinds.Name(Kind));
        // Infinite stock reads as unlimited. A need above half a kilogram counts as a real build
        // need, and its shortfall is clamped at zero. Otherwise only the stock is described.
        TooltipText = double.IsPositiveInfinity(have)
            ? Loc.F("{0}: unlimited", name)
            : need > 0.5
                ? Loc.F("{0}: {1} at hand, this build uses {2}", name, Amount(have), WeldBudgetText.Tonnes(need))
                    + (isShort ? Loc.F(". {0} short", WeldBudgetText.Tonnes(System.Math.Max(0, need - have))) : "")
                : Loc.F("{0}: {1} at hand (colony stock plus crates and bins in reach)", name, Amount(have));
        QueueRedraw();
    }

    /// <summary>
    /// Amounts under half a kilogram print as "0 kg", for example 0.3 kg.
    /// </summary>
    private static string Amount(double kg) => double.IsPositiveInfinity(kg) ? "∞"
        : kg < 0.5 ? "0 kg" : WeldBudgetText.Tonnes(kg);

    public override void _Draw()
    {
        var size = Size;
        var tint = (Color)AppTheme.Resource(Kind);
        var warn = (Color)AppTheme.Warning;
        var edge = _short ? warn : tint;
        var rect = new Rect2(Vector2.Zero, size);
        // When short, the edge switches to the warning colour, and both the fill alpha (0.16 vs
        // 0.10) and the border alpha (0.9 vs 0.5) rise.
        DrawStyleBox(AppTheme.Box(AppTheme.WithA(edge, _short ? 0.16f : 0.10f),
            AppTheme.WithA(edge, _short ? 0.9f : 0.5f), 2, 1, 0f, 0f), rect);
        // The left accent strip always keeps the resource tint, even when the card is in warning
        // state.
        DrawRect(new Rect2(AppTheme.S(1f), AppTheme.S(1f), AppTheme.S(3f), size.Y - AppTheme.S(2f)), tint);

        float pad = AppTheme.S(Compact ? 6f : 9f);
        var font = AppTheme.HudFont;
        var bold = AppTheme.HudBoldFont;
        int label = AppTheme.FontSize(11);
        int value = AppTheme.FontSize(Compact ? 12 : 13);

        float iconSize = AppTheme.S(Compact ? 28f : 40f);
        // Compact centres the icon horizontally at the top; wide centres it vertically at the
        // left.
        float iconX = Compact ? (size.X - iconSize) * 0.5f : pad + AppTheme.S(2f);
        float iconY = Compact ? AppTheme.S(3f) : (size.Y - iconSize) * 0.5f;
        EvaIcons.Draw(this, EvaIcons.Resource(Kind), new Rect2(iconX, iconY, iconSize, iconSize));

        float textX = Compact ? pad : iconX + iconSize + AppTheme.S(6f);
        float headY = AppTheme.S(Compact ? 44f : 20f);
        string hand = Amount(_have);
        float handWidth = bold.GetStringSize(hand, HorizontalAlignment.Left, -1f, value).X;
        if (!Compact)
        {
            // The name gets whatever width the right-aligned amount leaves, and it is skipped
            // entirely once that falls to 16 scaled units or less.
            float nameMaxW = size.X - textX - pad - handWidth - AppTheme.S(4f);
            if (nameMaxW > AppTheme.S(16f))
                DrawString(font, new Vector2(textX, headY - AppTheme.S(1f)), Loc.T(ResourceKinds.Tag(Kind)),
                    HorizontalAlignment.Left, nameMaxW, label, tint);
        }
        if (Compact)
        {
            DrawString(bold, new Vector2(pad, headY), hand,
                HorizontalAlignment.Center, size.X - pad * 2f, value, _short ? warn : (Color)AppTheme.TextPrimary);
        }
        else
        {
            // Right-aligns the amount by starting it at its measured width in from the right
            // padding.
            DrawString(bold, new Vector2(size.X - pad - handWidth, headY), hand,
                HorizontalAlignment.Left, -1, value, _short ? warn : (Color)AppTheme.TextPrimary);
        }

        float trackY = size.Y - AppTheme.S(7f), trackX = pad + AppTheme.S(2f);
        float trackW = size.X - trackX - pad;
        float barY = AppTheme.S(Compact ? 58f : 40f);
        float barW = size.X - textX - pad;
        if (_need > 0.5)
        {
            string usage = Compact ? "-" + WeldBudgetText.Tonnes(_need) : Loc.F("USES {0}", WeldBudgetText.Tonnes(_need));
            DrawString(font, new Vector2(textX, barY), usage, Compact ? HorizontalAlignment.Center : HorizontalAlignment.Left, barW, label, _short ? warn : tint);
            // The shortfall appears only in the wide layout with finite stock. It is drawn
            // right-aligned on the usage row only if both strings plus two spaces fit; otherwise
            // it is dropped.
            if (_short && !Compact && !double.IsPositiveInfinity(_have))
            {
                string shortText = Loc.F("SHORT {0}", Amount(_need - _have));
                if (font.GetStringSize(usage + "  " + shortText, HorizontalAlignment.Left, -1f, label).X <= barW)
                    DrawString(font, new Vector2(textX, barY), shortText, HorizontalAlignment.Right, barW, label, warn);
            }
        }
        else if (!Compact)
        {
            DrawString(font, new Vector2(textX, barY), Loc.T("AT HAND"), HorizontalAlignment.Left, barW, label, AppTheme.TextSecondary);
        }
        var track = new Rect2(trackX, trackY, trackW, AppTheme.S(2f));
        DrawRect(track, AppTheme.WithA(tint, 0.22f));
        if (_need > 0.5)
        {
            // The bar shows need as a share of stock, clamped to between 2% and 100%. For example,
            // need 2000 against have 8000 fills a quarter of the track. Zero stock or a shortfall
            // fills it fully, and infinite stock shows a 2% sliver.
            float fill = double.IsPositiveInfinity(_have) ? 0.02f
                : _have <= 0 ? 1f : (float)System.Math.Clamp(_need / _have, 0.02, 1.0);
            DrawRect(new Rect2(track.Position, new Vector2(trackW * fill, track.Size.Y)), _short ? warn : tint);
        }
    }
}
