/*
 * Builds and redraws the live preview for the structure placement editor, reading every value from
 * the Editor field, which must be set before the node enters the tree. On ready it adds either one
 * sprite per preset piece, scaled to the piece rect, or a single sprite from Texture_ when no
 * preset exists. Sync moves and rotates the node to the editor's anchor and angle, rescales the
 * fallback sprite and queues a redraw. _Draw then paints the outline and handles in local space,
 * so they inherit that transform, and Sync must run again after each parameter change for the
 * preview to follow.
 */
using System;
using Godot;
using GarleZa.Core.Bodies.Structures;
using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>
/// Live preview for the structure placement editor. Draws the preset pieces
/// (or a picked-image fallback) overlaid with an oriented rectangle, anchor
/// dot, rotate handle, and resize handles. Redraws whenever a parameter
/// changes.
/// </summary>
internal sealed partial class PlacementPreview : Node2D
{
    public StructurePlacementEditor Editor;
    public Texture2D Texture_;
    Sprite2D _sprite;

    public override void _Ready()
    {
        ZIndex = 5;

        // When a stock preset is active, render its pieces positioned by
        // their preset rects.
        var preset = Editor.Preset;
        if (preset != null)
        {
            foreach (var piece in preset.Pieces)
            {
                var texture = StockStructureFolderLoader.LoadSharedTexture(piece.Texture);
                if (texture == null)
                    continue;
                var size = texture.GetSize();
                // Zero-sized textures or rects are skipped because the scale below divides the
                // rect by the texture size.
                if (size.X <= 0f || size.Y <= 0f)
                    continue;
                if (piece.Rect.W <= 0 || piece.Rect.H <= 0)
                    continue;
                // h is the piece's bottom height including YOffset; it is negated below because
                // Godot's y axis points down, so positive heights appear upward.
                var h = piece.Rect.Y + piece.YOffset;
                var sprite = new Sprite2D
                {
                    Texture = texture,
                    Centered = false,
                    TextureFilter = TextureFilterEnum.Linear,
                };
                // The offset puts the texture's bottom-left at the sprite origin, and the scale
                // stretches it to the rect; a 200x100 texture in a 4 by 2 rect gets scale 0.02 on
                // both axes.
                sprite.Offset = new Vector2(0f, -size.Y);
                sprite.Scale = new Vector2(
                    (float)(piece.Rect.W / size.X),
                    (float)(piece.Rect.H / size.Y));
                sprite.Position = new Vector2((float)piece.Rect.X, -(float)h);
                sprite.ZIndex = piece.ZIndex;
                // Rendering behind the parent keeps every piece beneath the outline and handles
                // drawn in _Draw.
                sprite.ShowBehindParent = true;
                AddChild(sprite);
            }
            // In this branch _sprite stays null, so Sync only moves and rotates the node.
            Sync();
            return;
        }

        _sprite = new Sprite2D
        {
            Texture = Texture_,
            Centered = false,
            TextureFilter = TextureFilterEnum.Linear,
            ShowBehindParent = true,
        };
        AddChild(_sprite);
        Sync();
    }

    /// <summary>
    /// Re-positions the node and (in the picked-image fallback only) rescales
    /// the sprite from the editor's current Width/Aspect/Angle/Tilt/anchor.
    /// </summary>
    public void Sync()
    {
        var angle = Editor.Angle;
        var anchor = Editor.Anchor();
        Position = new Vector2((float)(anchor.X - Editor.WorldOrigin.X), (float)(anchor.Y - Editor.WorldOrigin.Y));
        // Atan2(cos a, -sin a) equals a plus a quarter turn, wrapped to (-π, π], so an angle of 0
        // gives π/2 before Tilt is added.
        Rotation = (float)(Math.Atan2(Math.Cos(angle), -Math.Sin(angle)) + Editor.Tilt);
        if (Editor.Preset == null && _sprite != null)
        {
            var widthPx = Editor.Width;
            var heightPx = Editor.Width * Editor.Aspect;
            var size = _sprite.Texture.GetSize();
            if (size.X > 0f && size.Y > 0f)
            {
                _sprite.Offset = new Vector2(0f, -size.Y); // anchor at node origin = bottom-left of quad
                _sprite.Scale = new Vector2((float)(widthPx / size.X), (float)(heightPx / size.Y));
                // Shifting left by half the width centres the quad horizontally on the anchor.
                _sprite.Position = new Vector2((float)-widthPx * 0.5f, 0f);
            }
        }
        QueueRedraw();
    }

    public override void _Draw()
    {
        var widthPx = Editor.Width;
        var heightPx = Editor.Width * Editor.Aspect;
        // s is the inverse of PxPerMetre, and the sizes below are multiplied by it; at 50 px per
        // metre the idle outline is 1.5 × 0.02 = 0.03 wide.
        var s = 1.0 / Editor.PxPerMetre;
        float hr = (float)((Editor.Grabbed ? 2.5 : 1.5) * s);
        // Corners run bottom-left, bottom-right, top-right, top-left, with the bottom edge on the
        // anchor and the top at negative y.
        var corners = new[]
        {
            new Vector2((float)-widthPx * 0.5f, 0f),
            new Vector2((float)widthPx * 0.5f, 0f),
            new Vector2((float)widthPx * 0.5f, (float)-heightPx),
            new Vector2((float)-widthPx * 0.5f, (float)-heightPx),
        };
        for (var i = 0; i < 4; i++)
            DrawLine(corners[i], corners[(i + 1) % 4], AppTheme.AccentBright, hr, true);

        DrawCircle(Vector2.Zero, (float)(3.5 * s), AppTheme.AccentBright);

        float rr = (float)(StructurePlacementEditor.HandleRadiusPx * s);
        float sideR = rr * 0.75f;
        var highlight = Editor.ActiveHandle;
        if (Editor.CanTilt)
        {
            var apex = new Vector2(0f, (float)-heightPx);
            var knob = apex + new Vector2(0f, (float)(-26.0 * s));
            DrawLine(apex, knob, AppTheme.AccentBright, hr, true);
            float kr = highlight == StructurePlacementEditor.Handle.Rotate ? rr * 1.35f : rr;
            DrawCircle(knob, kr, AppTheme.AccentBright);
            // The smaller canvas-coloured disc hollows the knob into a ring.
            DrawCircle(knob, kr * 0.55f, AppTheme.Canvas);
        }
        // Fixed-geometry targets keep just the anchor/rotate controls and
        // skip the resize handles.
        if (Editor.MarkerOnly || Editor.FixedGeometry)
            return;
        foreach (var h in StructurePlacementEditor.AllHandles)
        {
            // Offsets use upward-positive heights and are negated at the point below; any handle
            // not listed falls to the anchor.
            var (hx, hy) = h switch
            {
                StructurePlacementEditor.Handle.TopLeft => (-widthPx * 0.5f, heightPx),
                StructurePlacementEditor.Handle.TopRight => (widthPx * 0.5f, heightPx),
                StructurePlacementEditor.Handle.BottomLeft => (-widthPx * 0.5f, 0.0),
                StructurePlacementEditor.Handle.BottomRight => (widthPx * 0.5f, 0.0),
                StructurePlacementEditor.Handle.Left => (-widthPx * 0.5f, heightPx * 0.5f),
                StructurePlacementEditor.Handle.Right => (widthPx * 0.5f, heightPx * 0.5f),
                StructurePlacementEditor.Handle.Top => (0.0, heightPx),
                _ => (0.0, 0.0),
            };
            // Corner handles use the full radius and side handles three quarters of it, and the
            // active handle grows by 1.35.
            float r = StructurePlacementEditor.IsCorner(h) ? rr : sideR;
            if (h == highlight)
                r *= 1.35f;
            var p = new Vector2((float)hx, (float)-hy);
            DrawCircle(p, r, AppTheme.AccentBright);
            DrawCircle(p, r * 0.55f, AppTheme.Canvas);
        }
    }
}
