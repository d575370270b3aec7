using System;
using Godot;

namespace GarleZa.UI;

/// <summary>
/// Styles and places Godot's tooltip popups: the popup gets the app's tooltip box, its label the
/// tooltip font and wrapping, and the popup is moved next to its owner once it has been laid out.
/// </summary>
public static class TooltipPlacement
{
    private static readonly StringName TooltipPanelVariation = "TooltipPanel";
    private static readonly StringName TooltipLabelVariation = "TooltipLabel";
    private static readonly StringName PanelStyle = "panel";
    private static readonly StringName NormalStyle = "normal";
    private static readonly StringName FontName = "font";
    private static readonly StringName FontSizeName = "font_size";
    private static readonly StringName FontColorName = "font_color";
    private static readonly StringName LineSpacingName = "line_spacing";
    private static readonly StringName BandMeta = "rf_tooltip_band";

    /// <summary>
    /// Group of frames a placed tooltip keeps clear of horizontally.
    /// </summary>
    public static readonly StringName FrameClearGroup = "rf_tooltip_frame_clear";

    /// <summary>
    /// Owners at most this size (base pixels) are compact controls whose tooltip is always placed.
    /// Larger owners keep the default placement while the mouse is over them.
    /// </summary>
    private const float CompactOwnerWidth = 480f;
    private const float CompactOwnerHeight = 96f;

    /// <summary>Gap between an owner and its tooltip in base pixels, before density.</summary>
    private const float OwnerGap = 6f;

    /// <summary>Band metadata value: tooltips go below or above the band.</summary>
    private const int HorizontalBand = 1;

    /// <summary>Band metadata value: tooltips go beside the band.</summary>
    private const int VerticalBand = 2;

    /// <summary>Gap in base pixels a placed tooltip keeps off a <see cref="FrameClearGroup"/> frame's edge.</summary>
    private const float FrameClearance = 6f;

    /// <summary>
    /// Disables tooltips entirely: tooltip popups are freed as they enter the tree.
    /// </summary>
    public static bool Suppressed { get; set; }

    /// <summary>
    /// Wires the overrides in; nodes added later pass through the same hook, so no per-scene
    /// wiring is needed.
    /// </summary>
    public static void Install(SceneTree tree)
    {
        tree.NodeAdded += OnNodeAdded;
    }

    /// <summary>
    /// Declares a tooltip band on a container: tooltips of controls inside it are placed relative
    /// to the band, beside it when <paramref name="vertical"/>, else below or above.
    /// </summary>
    public static void MarkBand(Control band, bool vertical = false)
    {
        band.SetMeta(BandMeta, vertical ? VerticalBand : HorizontalBand);
    }

    private static void OnNodeAdded(Node node)
    {
        // A tooltip popup's label is styled and wrapped as it enters the tree.
        if (node is Label {ThemeTypeVariation: var typeVariation} label && typeVariation == TooltipLabelVariation)
        {
            var labelPopup = label.GetParent() as PopupPanel;
            // Labels using the tooltip variation outside a tooltip popup are left untouched.
            if (labelPopup is null || !IsTooltipPopup(labelPopup))
            {
                return;
            }

            // Styling must come first. WrapLongText measures with the font, size, hidden
            // characters and right margin that StyleLabel sets.
            StyleLabel(label, DensityOf(labelPopup));
            WrapLongText(label, labelPopup);
            return;
        }

        if (!IsTooltipPopup(node))
        {
            return;
        }

        var panel = (PopupPanel)node;
        if (Suppressed)
        {
            // Freed rather than hidden, so a suppressed tooltip never gets styled or placed.
            panel.QueueFree();
            return;
        }

        panel.AddThemeStyleboxOverride(PanelStyle, AppTheme.Tooltip.Box(DensityOf(panel)));
        // Deferred so the popup has done its first layout and has a size. AnchorToOwner rechecks
        // validity because the popup may be gone by then.
        Callable.From(() => AnchorToOwner(panel)).CallDeferred();
    }

    public static bool IsTooltipPopup(Node node)
    {
        return node is PopupPanel panel && panel.ThemeTypeVariation == TooltipPanelVariation;
    }

    /// <summary>
    /// Caps a tooltip label at 400 base pixels (scaled by density) or the screen width less the
    /// popup border and margins, whichever is smaller. Labels wider than that wrap at a balanced
    /// width that keeps the line count of the capped width.
    /// </summary>
    private static void WrapLongText(Label label, PopupPanel panel)
    {
        float screen = panel.GetTree().Root.GetVisibleRect().Size.X;
        float border = panel.GetThemeStylebox(PanelStyle).GetMinimumSize().X;
        // If S(400)·density is 400, the screen 360, the border 16 and S(8) is 8, then the cap is
        // min(400, 360 − 16 − 16) = 328.
        float maxWidth = Mathf.Min(AppTheme.S(400f) * DensityOf(panel), screen - border - 2f * AppTheme.S(8f));
        // A screen too narrow for any cap, or text that already fits, leaves the label unwrapped.
        if (maxWidth <= 0f || label.GetMinimumSize().X <= maxWidth)
        {
            return;
        }

        float width = BalancedWidth(label, maxWidth);
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // The minimum width fixes the popup at the balanced width. A height of 0 lets wrapping
        // decide the line count.
        label.CustomMinimumSize = new Vector2(width, 0f);
        label.Size = new Vector2(width, 0f);
        label.UpdateMinimumSize();
    }

    /// <summary>Narrowest width (content plus the style's side margins) holding the greedy line count.</summary>
    private static float BalancedWidth(Label label, float maxWidth)
    {
        // Only the visible part is measured, so shortcut keys hidden by StyleLabel don't add
        // lines. A negative count means all characters.
        string text = label.VisibleCharacters >= 0 && label.VisibleCharacters < label.Text.Length
            ? label.Text[..label.VisibleCharacters]
            : label.Text;
        var font = label.GetThemeFont(FontName);
        int size = label.GetThemeFontSize(FontSizeName);
        float border = label.GetThemeStylebox(NormalStyle).GetMinimumSize().X;
        float content = maxWidth - border;
        if (content <= 0f)
        {
            // The side margins leave no room for text, so the cap is returned as is.
            return maxWidth;
        }

        int lines = LineCount(font, text, content, size);

        // Half the width is the lower end of the search; if it already holds the line count it
        // is taken as is, else the width is bisected between it and the cap.
        float lo = content * 0.5f;
        if (LineCount(font, text, lo, size) <= lines)
        {
            return lo + border;
        }

        // Invariant: content always holds the line count and lo never does. Starting from
        // 200..400, the 1-px rule ends the search after 8 halvings (200/256 < 1).
        for (int step = 0; step < 12 && content - lo > 1f; step++)
        {
            float mid = (lo + content) * 0.5f;
            if (LineCount(font, text, mid, size) <= lines)
            {
                content = mid;
            }
            else
            {
                lo = mid;
            }
        }

        // Rounded up with 2 px added, so the label gets at least the found width, and never more
        // than the cap.
        return Mathf.Min(maxWidth, Mathf.Ceil(content) + 2f + border);
    }

    private static int LineCount(Font font, string text, float width, int size)
    {
        float height = font.GetMultilineStringSize(
            text, HorizontalAlignment.Left, width, size,
            -1, TextServer.LineBreakFlag.Mandatory | TextServer.LineBreakFlag.WordBound | TextServer.LineBreakFlag.Adaptive,
            TextServer.JustificationFlag.Kashida | TextServer.JustificationFlag.WordBound).Y;
        // Line height is floored at 1 to avoid dividing by zero, and the result is at least 1, so
        // empty text counts as one line.
        return Mathf.Max(1, Mathf.RoundToInt(height / Mathf.Max(1f, AppTheme.LayoutFont(font).GetHeight(size))));
    }

    /// <summary>
    /// Inside a <see cref="UiStyleScope"/> pass, a popup whose owner is a Control outside any
    /// CanvasLayer takes the deck's density; every other popup draws at density 1.
    /// </summary>
    private static float DensityOf(PopupPanel panel)
    {
        if (UiStyleScope.InFlight && panel.GetParent() is Control parent && parent.GetCanvasLayerNode() == null)
        {
            return AppTheme.Deck.Density;
        }

        return 1f;
    }

    // Applies the tooltip font, size, colour and line spacing; shortcut keys split off the text
    // are hidden from the label and drawn by a key chip in an empty right margin.
    private static void StyleLabel(Label label, float density)
    {
        int fontSize = AppTheme.Tooltip.FontSize(density);
        label.AddThemeFontOverride(FontName, AppTheme.HudFont);
        label.AddThemeFontSizeOverride(FontSizeName, fontSize);
        label.AddThemeColorOverride(FontColorName, AppTheme.Tooltip.Ink);
        label.AddThemeConstantOverride(LineSpacingName, Mathf.RoundToInt(AppTheme.S(2f) * density));

        if (!TooltipKeys.TrySplit(label.Text, out int showCharacters, out var keys))
        {
            return;
        }

        // Counts characters before shaping, matching BalancedWidth, which slices the text by the
        // same count.
        label.VisibleCharactersBehavior = TextServer.VisibleCharactersBehavior.CharsBeforeShaping;
        label.VisibleCharacters = showCharacters;
        var chip = TooltipKeyChip.Create(keys, density, AppTheme.LayoutFont(AppTheme.HudFont).GetAscent(fontSize));
        // Replaces the normal style: the right margin reserves the chip's width plus
        // S(10)·density, so wrapped text never runs under the keys.
        label.AddThemeStyleboxOverride(NormalStyle, new StyleBoxEmpty
        {
            ContentMarginRight = chip.Width + AppTheme.S(10f) * density,
        });
        label.AddChild(chip);
    }

    /// <summary>
    /// Runs after the popup's first layout: moves an embedded popup below its owner, else above
    /// (or beside a vertical band), kept inside the owner viewport's visible rect.
    /// </summary>
    private static void AnchorToOwner(PopupPanel panel)
    {
        // Only embedded popups are moved, because their Position is set in the owner viewport's
        // coordinates.
        if (!GodotObject.IsInstanceValid(panel) || !panel.Visible || !panel.IsEmbedded())
        {
            return;
        }

        if (panel.GetParent() is not Control owner || !owner.IsVisibleInTree())
        {
            return;
        }

        // The owner rect is in global canvas coordinates, the same space as the band and frame
        // rects it is compared with.
        var ownerRect = owner.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, owner.Size);

        // Owners larger than a compact control keep the default placement while the mouse is
        // over them.
        float density = DensityOf(panel);
        if (ownerRect.Size.X > AppTheme.S(CompactOwnerWidth) || ownerRect.Size.Y > AppTheme.S(CompactOwnerHeight))
        {
            if (ownerRect.HasPoint(owner.GetViewport().GetMousePosition()))
            {
                return;
            }
        }

        var bounds = owner.GetViewport().GetVisibleRect();
        var popupSize = new Vector2(panel.Size.X, panel.Size.Y);

        float clear = AppTheme.S(OwnerGap) * density;
        var band = BandAround(owner, out bool vertical);
        var position = band is { } bandRect
            ? vertical
                ? PlaceBeside(ownerRect, bandRect, popupSize, bounds, clear)
                : Place(new Rect2(ownerRect.Position.X, bandRect.Position.Y, ownerRect.Size.X, bandRect.Size.Y), popupSize, bounds, clear)
            : Place(ownerRect, popupSize, bounds, clear);
        // Only x is adjusted for frames; y stays where placement put it.
        position.X = ClearOfFrames(panel, position, popupSize, bounds, AppTheme.S(FrameClearance) * density);
        panel.Position = new Vector2I(Mathf.RoundToInt(position.X), Mathf.RoundToInt(position.Y));
    }

    /// <summary>
    /// Shifts a popup's x so that neither of its side edges lies within <paramref name="clear"/>
    /// of a vertically overlapping <see cref="FrameClearGroup"/> frame's side edge, then clamps it
    /// to the bounds.
    /// </summary>
    private static float ClearOfFrames(PopupPanel panel, Vector2 position, Vector2 size, Rect2 bounds, float clear)
    {
        float x = position.X;
        foreach (var node in panel.GetTree().GetNodesInGroup(FrameClearGroup))
        {
            if (node is not Control frame || !frame.IsVisibleInTree())
            {
                continue;
            }

            var rect = frame.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, frame.Size);
            // Frames not overlapping the popup vertically are skipped; touching edges count as
            // overlap.
            if (position.Y > rect.End.Y || position.Y + size.Y < rect.Position.Y)
            {
                continue;
            }

            // Example: edge 100, clear 6 and x 97 gives x 106. Later frames see the shifted x, and
            // earlier frames are not rechecked.
            foreach (float edge in new[] {rect.Position.X, rect.End.X})
            {
                if (Mathf.Abs(x - edge) < clear)
                {
                    x = edge + clear;
                }
                else if (Mathf.Abs(x + size.X - edge) < clear)
                {
                    x = edge - clear - size.X;
                }
            }
        }

        // Max keeps the range valid when the popup is wider than the bounds; such a popup pins to
        // the left edge. This clamp can pull it back near a frame.
        return Mathf.Clamp(x, bounds.Position.X, Mathf.Max(bounds.Position.X, bounds.End.X - size.X));
    }

    /// <summary>
    /// The nearest ancestor container (or the owner itself) declared as a tooltip band, in global
    /// coordinates, if any.
    /// </summary>
    private static Rect2? BandAround(Control owner, out bool vertical)
    {
        // The walk stops at the first non-Control ancestor, so a band above a Window or plain Node
        // is not found.
        for (Node node = owner; node is Control control; node = node.GetParent())
        {
            if (control.HasMeta(BandMeta))
            {
                // Any value other than VerticalBand counts as horizontal.
                vertical = control.GetMeta(BandMeta).AsInt32() == VerticalBand;
                return control.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, control.Size);
            }
        }

        vertical = false;
        return null;
    }

    /// <summary>
    /// Beside a tooltip band: to the band's right, else its left, the popup's top aligned with the
    /// owner's top.
    /// </summary>
    private static Vector2 PlaceBeside(Rect2 owner, Rect2 band, Vector2 size, Rect2 bounds, float gap)
    {
        float x = band.End.X + gap;
        // Falls back to the left only when the right side overflows. The left side is not checked;
        // the clamp below keeps the popup inside the bounds.
        if (x + size.X > bounds.End.X)
        {
            x = band.Position.X - gap - size.X;
        }

        x = Mathf.Clamp(x, bounds.Position.X, Mathf.Max(bounds.Position.X, bounds.End.X - size.X));
        float y = Mathf.Clamp(owner.Position.Y, bounds.Position.Y, Mathf.Max(bounds.Position.Y, bounds.End.Y - size.Y));
        return new Vector2(x, y);
    }

    /// <summary>
    /// Below the rect if it fits, else above; right-aligned on the right half of the screen and
    /// left-aligned on the left half so the popup grows away from the near screen edge.
    /// </summary>
    public static Vector2 Place(Rect2 owner, Vector2 size, Rect2 bounds, float gap)
    {
        // Example: owner centre x 900 in bounds centred at 640 gives right alignment, x =
        // owner.End.X − size.X.
        float x = owner.GetCenter().X > bounds.GetCenter().X ? owner.End.X - size.X : owner.Position.X;
        float y = owner.End.Y + gap;
        if (y + size.Y > bounds.End.Y)
        {
            // The position above is not checked for room; the clamp pulls it down inside the top
            // edge.
            y = owner.Position.Y - gap - size.Y;
        }

        // Max keeps the range valid when the popup is larger than the bounds; it then pins to the
        // top-left.
        x = Mathf.Clamp(x, bounds.Position.X, Mathf.Max(bounds.Position.X, bounds.End.X - size.X));
        y = Mathf.Clamp(y, bounds.Position.Y, Mathf.Max(bounds.Position.Y, bounds.End.Y - size.Y));
        return new Vector2(x, y);
    }
}
