/*
 * Paints a single staging preview tile onto a canvas. Draw lays down an optional rounded
 * background tinted by the staged action. It then draws the part artwork, dims it for some
 * ForceOff cases, and adds an action badge at the top-left and a count badge at the bottom-right.
 * The deck flag picks between two badge styles, while background and artwork are the same in both.
 * DrawArtwork works out where the part goes with FitPart, then scales from part units into that
 * rect through the canvas transform.
 */
using System;
using System.Globalization;
using Godot;
using Core = GarleZa.Core;

namespace GarleZa.UI;

/// <summary>
/// Draws one part at its fitted rect, with its background, staging badge and
/// count badge, in either the regular or the deck style.
/// </summary>
internal static class StagePartPreviewTile
{
    /// <summary>
    /// Steps run in paint order (background, artwork, dim overlay, badges), so every later layer
    /// sits on top of the earlier ones.
    /// </summary>
    public static void Draw(
        CanvasItem canvas,
        Rect2 rect,
        Core.Rocket.Parts.PartDef def,
        int count,
        bool showBackground = true,
        Core.Rocket.Blueprint.StagedAction action = default,
        bool deck = false,
        bool freeHinge = false)
    {
        if (showBackground)
        {
            // ForceOn is tinted green and ForceOff red. Every other action gets the neutral
            // surface.
            UiColor fill = action switch
            {
                Core.Rocket.Blueprint.StagedAction.ForceOn => AppTheme.WithA(AppTheme.Success, 0.22f),
                Core.Rocket.Blueprint.StagedAction.ForceOff => AppTheme.WithA(AppTheme.Danger, 0.22f),
                _ => AppTheme.WithA(AppTheme.SurfaceBright, 0.9f),
            };
            UiColor frame = action switch
            {
                Core.Rocket.Blueprint.StagedAction.ForceOn => AppTheme.WithA(AppTheme.Success, 0.7f),
                Core.Rocket.Blueprint.StagedAction.ForceOff => AppTheme.WithA(AppTheme.Danger, 0.7f),
                _ => AppTheme.WithA(AppTheme.TextDim, 0.6f),
            };
            var shape = HudChrome.RoundedRect(rect, AppTheme.S(3f));
            canvas.DrawColoredPolygon(shape, fill);
            // DrawPolyline does not close a shape, so the first point is repeated at the end to
            // close the frame outline.
            var loop = new Vector2[shape.Length + 1];
            shape.CopyTo(loop, 0);
            loop[^1] = loop[0];
            canvas.DrawPolyline(loop, frame, 1, true);
        }

        // The artwork is inset only when a background is drawn, which keeps it clear of the frame
        // line.
        Rect2 artwork = ArtworkRect(rect, showBackground);
        DrawArtwork(canvas, artwork, def, pose: null);
        // A part forced off, other than a piston or hinge, is drawn dimmed.
        if (Core.Rocket.Blueprint.StageOps.ActionBadge(def, action, freeHinge) is not null
            && action == Core.Rocket.Blueprint.StagedAction.ForceOff
            && def.Piston is null
            && def.Hinge is null)
        {
            // The overlay covers only the artwork rect, so the red background and frame stay at
            // full strength.
            canvas.DrawRect(artwork, AppTheme.WithA(AppTheme.Canvas, 0.45f));
        }

        if (deck)
            DrawDeckBadges(canvas, rect, def, count, action, freeHinge);
        else
            DrawBadges(canvas, rect, def, count, action, freeHinge);
    }

    internal static void DrawDeckBadges(
        CanvasItem canvas, Rect2 rect, Core.Rocket.Parts.PartDef def, int count,
        Core.Rocket.Blueprint.StagedAction action,
        bool freeHinge = false)
    {
        Font font = AppTheme.HudBoldFont;
        int fontSize = AppTheme.Deck.FontSize(10);
        float pad = AppTheme.Deck.S(2);
        // One chip height, rounded up to a whole pixel, is shared by the action chip and the count
        // chip.
        float height = Mathf.Ceil(AppTheme.LayoutFont(font).GetHeight(fontSize) + AppTheme.Deck.S(1));

        string? badge = Core.Rocket.Blueprint.StageOps.ActionBadge(def, action, freeHinge);
        if (badge is not null)
        {
            // Toggle uses the label colour, ForceOff uses red, and every other action uses green.
            bool danger = action == Core.Rocket.Blueprint.StagedAction.ForceOff;
            Color signal = action == Core.Rocket.Blueprint.StagedAction.Toggle
                ? AppTheme.Deck.Label
                : danger ? AppTheme.Deck.Red : AppTheme.Deck.Green;
            float width = Mathf.Ceil(font.GetStringSize(badge, HorizontalAlignment.Left, -1f, fontSize).X + 2 * pad);
            // The action chip is pinned to the tile's top-left corner and sized to fit its text
            // plus padding on both sides.
            Rect2 chip = new(rect.Position, new Vector2(width, height));
            Hud.DeckChrome.Frame(canvas, chip, AppTheme.Deck.Glass, new Color(signal, 0.6f));
            canvas.DrawString(font, new Vector2(chip.Position.X + pad,
                Mathf.Round(Hud.DeckChrome.CenteredBaseline(font, fontSize, chip.Position.Y, height))),
                badge, HorizontalAlignment.Left, -1, fontSize, signal);
        }

        // A count of one or less draws no chip.
        if (count > 1)
        {
            string text = "×" + count.ToString(CultureInfo.InvariantCulture);
            float width = Mathf.Ceil(font.GetStringSize(text, HorizontalAlignment.Left, -1f, fontSize).X + 2 * pad);
            // Subtracting the chip size from rect.End anchors the chip to the bottom-right corner.
            Rect2 chip = new(rect.End - new Vector2(width, height), new Vector2(width, height));
            Hud.DeckChrome.Frame(canvas, chip, AppTheme.Deck.Glass, AppTheme.Deck.Line);
            canvas.DrawString(font, new Vector2(chip.Position.X + pad,
                Mathf.Round(Hud.DeckChrome.CenteredBaseline(font, fontSize, chip.Position.Y, height))),
                text, HorizontalAlignment.Left, -1, fontSize, AppTheme.Deck.Ink);
        }
    }

    /// <summary>
    /// For example, if AppTheme.S(2.5f) returns 2.5, a 40×40 rect at (0,0) becomes a 35×35 rect at
    /// (2.5,2.5).
    /// </summary>
    internal static Rect2 ArtworkRect(Rect2 rect, bool showBackground)
    {
        float pad = showBackground ? AppTheme.S(2.5f) : 0f;
        return new Rect2(rect.Position + new Vector2(pad, pad), rect.Size - new Vector2(pad * 2, pad * 2));
    }

    internal static void DrawBadges(
        CanvasItem canvas, Rect2 rect, Core.Rocket.Parts.PartDef def, int count,
        Core.Rocket.Blueprint.StagedAction action,
        bool freeHinge = false)
    {
        // The badge text comes from the same StageOps rule as the deck style; only the colours and
        // chip drawing differ.
        String? badge = Core.Rocket.Blueprint.StageOps.ActionBadge(def, action, freeHinge);
        if (badge is not null)
        {
            bool danger = action == Core.Rocket.Blueprint.StagedAction.ForceOff;
            DrawActionBadge(canvas, rect, badge,
                action == Core.Rocket.Blueprint.StagedAction.Toggle ? AppTheme.TextDim
                : danger ? AppTheme.Danger : AppTheme.Success);
        }
        if (count > 1)
            DrawCountBadge(canvas, rect, count);
    }

    /// <summary>
    /// off maps to ForceOff, otherwise to ForceOn. This overload always uses the regular, not
    /// the deck, style.
    /// </summary>
    public static void Draw(
        CanvasItem canvas,
        Rect2 rect,
        Core.Rocket.Parts.PartDef def,
        int count,
        bool showBackground,
        bool off)
        => Draw(canvas, rect, def, count, showBackground,
            off ? Core.Rocket.Blueprint.StagedAction.ForceOff : Core.Rocket.Blueprint.StagedAction.ForceOn);

    /// <summary>
    /// Draw the part's artwork fitted to its stowed bounds within the rect,
    /// under an optional pose transform.
    /// </summary>
    internal static void DrawArtwork(CanvasItem canvas, Rect2 rect,
        Core.Rocket.Parts.PartDef def, Transform2D? pose = null)
    {
        // The pose defaults to identity. The canvas transform is left at the pose afterwards, so
        // any transform the caller set before this call is overwritten.
        Rect2 artwork = FitPart(rect, def);
        Transform2D user = pose is Transform2D p ? p : Transform2D.Identity;
        double width = def.Width, height = def.Height;
        // With a part or fitted size of zero or less there is nothing to scale by, so the preview
        // is drawn straight into the fitted rect with no transform.
        if (width <= 0 || height <= 0 || artwork.Size.X <= 0 || artwork.Size.Y <= 0)
        {
            // With no size to scale by, draw straight into the rect.
            PartPreviewDrawing.DrawPartPreview(canvas, artwork, def);
            return;
        }
        Vector2 scale = new((float)(artwork.Size.X / width), (float)(artwork.Size.Y / height));
        // In the product, the local scale and offset apply first and the caller's pose is applied
        // on top, so the part is drawn in its own Width×Height units.
        canvas.DrawSetTransformMatrix(user * new Transform2D(0f, scale, 0f, artwork.Position));
        PartPreviewDrawing.DrawPartPreview(canvas, new(0, 0, (float)width, (float)height), def);
        canvas.DrawSetTransformMatrix(user);
    }

    private static Rect2 FitPart(Rect2 inner, Core.Rocket.Parts.PartDef def)
    {
        // For example, with an inner rect of 100×100 at (0,0), bounds from (-5,-10) to (5,10), and
        // a Width of 10 and Height of 20: the scale is min(10,5)=5, the origin is (50,50), and the
        // result is a rect of size (50,100) at (25,0).
        var (min, max) = Core.Rocket.Parts.DeployableFraming.StowedBounds(def.Deploy, def.Width, def.Height);
        double spanX = max.X - min.X;
        double spanY = max.Y - min.Y;
        if (spanX <= 0 || spanY <= 0)
            return inner;

        // Taking the smaller ratio keeps the aspect ratio and fits the stowed bounds on both axes.
        double scale = Math.Min(inner.Size.X / spanX, inner.Size.Y / spanY);
        // Centre the bounds' centre, not the origin, so a part whose shape
        // sits off its origin still stays centred in the frame.
        Vector2 origin = inner.GetCenter()
            - new Vector2((float)((min.X + max.X) * 0.5 * scale),
                (float)((min.Y + max.Y) * 0.5 * scale));
        // The scale is set by the stowed bounds, but the returned rect covers the part's
        // Width×Height at that scale.
        Vector2 size = new((float)(def.Width * scale), (float)(def.Height * scale));
        return new Rect2(origin - size * 0.5f, size);
    }

    private static void DrawActionBadge(CanvasItem canvas, Rect2 iconRect, String text, Godot.Color badgeColor)
    {
        int fontSize = AppTheme.FontSize(11);
        float textWidth = AppTheme.HeadingFont.GetStringSize(
                text,
                HorizontalAlignment.Left,
                -1,
                fontSize)
            .X;
        // The badge is at most 42% of the icon height and never taller than S(14).
        float badgeHeight = Mathf.Round(Mathf.Min(
            iconRect.Size.Y * 0.42f,
            AppTheme.S(14f)));
        float badgeWidth = Mathf.Round(textWidth + AppTheme.S(6f));
        Rect2 badgeRect = new(
            iconRect.Position.Round(),
            new Vector2(badgeWidth, badgeHeight));
        DrawChip(canvas, badgeRect, badgeColor);
        // The text is centred across the badge width, and its baseline is placed at 78% of the
        // badge height.
        canvas.DrawString(
            AppTheme.HeadingFont,
            new Vector2(badgeRect.Position.X, badgeRect.Position.Y + badgeHeight * 0.78f),
            text,
            HorizontalAlignment.Center,
            badgeWidth,
            fontSize,
            badgeColor);
    }

    private static void DrawCountBadge(CanvasItem canvas, Rect2 iconRect, int count)
    {
        String text = count.ToString();
        int fontSize = AppTheme.FontSize(12);
        float digitWidth = AppTheme.MonoFont
            .GetStringSize(text, HorizontalAlignment.Left, -1, fontSize)
            .X;
        float badgeHeight = Mathf.Round(Mathf.Min(
            iconRect.Size.Y * 0.6f,
            AppTheme.S(17f)));
        // The width is never less than the height, so a single digit still gets a square chip.
        float badgeWidth = Mathf.Round(Mathf.Max(
            badgeHeight,
            digitWidth + AppTheme.S(6f)));
        Rect2 badgeRect = new(
            Mathf.Round(iconRect.End.X - badgeWidth),
            Mathf.Round(iconRect.End.Y - badgeHeight),
            badgeWidth,
            badgeHeight);
        DrawChip(canvas, badgeRect, AppTheme.RuleStrong);
        canvas.DrawString(
            AppTheme.MonoFont,
            new Vector2(badgeRect.Position.X, badgeRect.Position.Y + badgeHeight * 0.76f),
            text,
            HorizontalAlignment.Center,
            badgeWidth,
            fontSize,
            AppTheme.TextPrimary);
    }

    private static void DrawChip(CanvasItem canvas, Rect2 rect, Godot.Color frame)
    {
        canvas.DrawRect(rect, AppTheme.WithA(AppTheme.Canvas, 0.92f));
        // The stroke is at least one pixel wide. Shrinking the rect by half the stroke keeps the
        // centred outline inside the filled area.
        float lineWidth = Math.Max(1f, Mathf.Round(AppTheme.S(1f)));
        canvas.DrawRect(rect.Grow(-lineWidth * 0.5f), frame, false, lineWidth);
    }
}
