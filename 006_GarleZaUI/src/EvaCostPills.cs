/*
 * Formats kilogram and count values into short labels and draws them as resource-tinted pills and
 * 40-pixel badges on any CanvasItem. Width and Draw share Amount and the same icon and gap sizes,
 * so a control sized with Width matches what Draw paints into that rect. All sizes pass through
 * AppTheme.S. Style boxes are cached per tint and rebuilt when that scale changes.
 */
using System.Collections.Generic;
using System.Globalization;
using Godot;
using GarleZa.Core.Colony;

namespace GarleZa.UI;

/// <summary>
/// Material cost pills and badges shared by cost displays so build costs
/// do not drift between screens.
/// </summary>
public static class EvaCostPills
{
    public const float PillHeight = 24;
    public const float BadgeSide = 40;
    const float IconGap = 3;

    /// <summary>
    /// Ordered largest first, because BadgeAmount takes the first unit the value reaches.
    /// </summary>
    static readonly (double Kg, string Suffix)[] BadgeMassUnits =
    {
        (1e15, "Tt"),
        (1e12, "Gt"),
        (1e9, "Mt"),
        (1e6, "kt"),
        (1000, "t"),
    };
    /// <summary>
    /// Valid only for the UI scale stored in _scale; _scale starts at 0, so the first Box call
    /// normally resets it.
    /// </summary>
    static readonly Dictionary<(Color Edge, bool CannotPay), UiStyleBox> Boxes = new();
    static float _scale;

    public static string Amount(double kg)
    {
        var c = CultureInfo.InvariantCulture;
        // Below 1000 kg whole kilograms, then tonnes with one decimal, whole tonnes from 100000
        // kg: 1500 gives 1.5t, 250000 gives 250t. 999.6 kg prints 1000kg, since the switch tests
        // the unrounded value.
        return kg >= 1000
            ? (kg / 1000).ToString(kg >= 100000 ? "0" : "0.#", c) + "t"
            : System.Math.Round(kg).ToString("0", c) + "kg";
    }

    public static float Width(ResourceKind kind, double kg, int fontSize)
    {
        _ = kind;
        float text = AppTheme.HudBoldFont.GetStringSize(Amount(kg), HorizontalAlignment.Left, -1, fontSize).X;
        // The extra 31 units hold Draw's 20-unit icon, its 3-unit gap and side padding; kind does
        // not affect the width.
        return text + AppTheme.S(31);
    }

    /// <summary>Grid-cost badge amount: one unit, as compact as 40px allows.</summary>
    public static string BadgeAmount(double kg)
    {
        var c = CultureInfo.InvariantCulture;
        foreach ((double value, string suffix) in BadgeMassUnits)
        {
            // The 0.9995 factor lifts values that would print as 1000 of the smaller unit: 999600
            // kg passes the kt threshold of 999500 and shows 1kt. Below 999.5 kg, Amount's kg
            // format is used.
            if (kg >= value * 0.9995)
            {
                return (kg / value).ToString(kg >= value * 100 ? "0" : "0.#", c) + suffix;
            }
        }
        return Amount(kg);
    }

    /// <summary>
    /// A holding amount for the 40px badge, shortened with k, M or B.
    /// </summary>
    public static string BadgeCount(int count)
    {
        var c = CultureInfo.InvariantCulture;
        if (count < 1000) return count.ToString(c);
        // The decimal is dropped from 100000 up: 1500 gives 1.5k, 123456 gives 123k.
        if (count < 1000000) return (count / 1000.0).ToString(count >= 100000 ? "0" : "0.#", c) + "k";
        if (count < 1000000000) return (count / 1000000.0).ToString("0.#", c) + "M";
        return (count / 1000000000.0).ToString("0.#", c) + "B";
    }

    /// <summary>
    /// 40px grid-cost badge: resource glyph above a centered amount. Pass
    /// <paramref name="icon"/> for vector resource marks; leave it null to draw
    /// <paramref name="glyph"/> from the icon font instead.
    /// </summary>
    public static void DrawBadge(CanvasItem canvas, Rect2 rect, EvaIcons.Symbol? icon, string amount, Color tint, bool cannotPay = false, string glyph = "")
    {
        // The box always uses the payable style; cannotPay only switches the amount text to the
        // warning colour.
        canvas.DrawStyleBox(Box(tint, false), rect);
        float iconSide = AppTheme.S(18);
        var iconRect = new Rect2(rect.Position.X + (rect.Size.X - iconSide) * 0.5f, rect.Position.Y + AppTheme.S(2), iconSide, iconSide);
        if (icon != null)
        {
            EvaIcons.Draw(canvas, icon.Value, iconRect);
        }
        else
        {
            int glyphSize = AppTheme.FontSize(18);
            canvas.DrawString(LucideIcons.Font, new Vector2(iconRect.Position.X, iconRect.Position.Y + iconSide * 0.5f + LucideIcons.Font.GetAscent(glyphSize) * 0.5f),
                glyph, HorizontalAlignment.Center, iconSide, glyphSize, tint);
        }
        int amountSize = AppTheme.FontSize(11);
        canvas.DrawString(AppTheme.HudBoldFont, new Vector2(rect.Position.X + AppTheme.S(2), rect.End.Y - AppTheme.S(3)),
            amount, HorizontalAlignment.Center, rect.Size.X - AppTheme.S(4), amountSize, cannotPay ? AppTheme.Warning : AppTheme.TextPrimary);
    }

    public static void Draw(CanvasItem canvas, Rect2 rect, ResourceKind kind, double kg, bool cannotPay, int fontSize)
    {
        Color tint = AppTheme.Resource(kind);
        canvas.DrawStyleBox(Box(tint, false), rect);
        string value = Amount(kg);
        Font font = AppTheme.HudBoldFont;
        float amountWidth = font.GetStringSize(value, HorizontalAlignment.Left, -1, fontSize).X;
        float iconSide = AppTheme.S(20);
        float grouped = iconSide + AppTheme.S(3) + amountWidth;
        // Icon and text are centered as one group, but never start closer than 4 units to the left
        // edge when the rect is narrow.
        float x = rect.Position.X + Mathf.Max(AppTheme.S(4), (rect.Size.X - grouped) * 0.5f);
        float baseline = rect.Position.Y + rect.Size.Y * 0.5f + fontSize * 0.36f;
        EvaIcons.Draw(canvas, EvaIcons.Resource(kind), new Rect2(x, rect.Position.Y + (rect.Size.Y - iconSide) * 0.5f, iconSide, iconSide));
        x += iconSide + AppTheme.S(3);
        // The text width limit never drops below 1, even when the icon already reaches the right
        // edge.
        canvas.DrawString(font, new Vector2(x, baseline), value, HorizontalAlignment.Left, Mathf.Max(1, rect.End.X - x - AppTheme.S(2)), fontSize,
            cannotPay ? AppTheme.Warning : AppTheme.TextPrimary);
    }

    static UiStyleBox Box(Color edge, bool cannotPay)
    {
        // A cached box is reused only while the UI scale matches the one it was built at.
        if (Boxes.TryGetValue((edge, cannotPay), out UiStyleBox? cached) && AppTheme.S(1) == _scale)
        {
            return cached;
        }
        if (AppTheme.S(1) != _scale)
        {
            // A scale change drops every cached box, since each was built at the old scale.
            Boxes.Clear();
            _scale = AppTheme.S(1);
        }
        // cannotPay boxes get a stronger fill (alpha 0.18 vs 0.14) and edge (0.95 vs 0.55).
        return Boxes[(edge, cannotPay)] = AppTheme.Box(AppTheme.WithA(edge, cannotPay ? 0.18f : 0.14f), AppTheme.WithA(edge, cannotPay ? 0.95f : 0.55f), 2);
    }
}
