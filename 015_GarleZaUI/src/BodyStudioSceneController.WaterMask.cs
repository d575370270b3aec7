using System;
using GarleZa.Core.Bodies;
using Godot;

namespace GarleZa.UI;

internal sealed partial class BodyStudioSceneController
{
    /// <summary>
    /// Redraws the water preview of the picture under the current colour rule: pixels the rule
    /// counts as water are tinted pink, the share of water is written under it, and the bake is
    /// offered only when the picture holds both water and land.
    /// </summary>
    private void RefreshMaskPreview()
    {
        if (_maskPreview == null || !GodotObject.IsInstanceValid(_maskPreview)) return;
        var source = MaskSource();
        if (source == null) return;
        int width = source.GetWidth(), height = source.GetHeight();
        byte[] rgba = source.GetData();
        byte[] mask;
        try
        {
            mask = WaterMapBaker.ClassifyPictureMask(width, height, rgba, _waterRule);
        }
        catch (ArgumentException error)
        {
            _maskPreview.Texture = null;
            if (_maskStats != null) _maskStats.Text = error.Message;
            if (_maskBake != null) _maskBake.Disabled = true;
            return;
        }
        _maskLastStats = WaterMaskStats.Measure(mask, width, height);
        var preview = new byte[rgba.Length];
        int water = 0;
        for (int i = 0; i < mask.Length; i++)
        {
            int o = i * 4;
            // 0 marks water in the baker's mask; water is drawn MaskOverlayStrength of the way to pink.
            bool isWater = mask[i] == 0;
            if (isWater) water++;
            preview[o] = isWater ? (byte)Mathf.Lerp(rgba[o], 255, MaskOverlayStrength) : rgba[o];
            preview[o + 1] = isWater ? (byte)Mathf.Lerp(rgba[o + 1], 0, MaskOverlayStrength) : rgba[o + 1];
            preview[o + 2] = isWater ? (byte)Mathf.Lerp(rgba[o + 2], 200, MaskOverlayStrength) : rgba[o + 2];
            preview[o + 3] = 255;
        }
        _maskPreview.Texture = ImageTexture.CreateFromImage(
            Image.CreateFromData(width, height, false, Image.Format.Rgba8, preview));
        double share = mask.Length == 0 ? 0 : (double)water / mask.Length;
        if (_maskStats != null) _maskStats.Text = Loc.F("{0:0.#}% water, {1:0.#}% land", share * 100, (1 - share) * 100);
        if (_maskWarnings != null)
        {
            ClearChildren(_maskWarnings);
            foreach (string warning in BodyLookEditing.WaterMaskWarnings(_maskLastStats))
                _maskWarnings.AddChild(UiKit.BodyLabel(warning, 12, AppTheme.Warning));
        }
        if (_maskBake != null) _maskBake.Disabled = water == 0 || water == mask.Length;
    }

    /// <summary>A typed water colour becomes the picked rule, keeping the tolerance; text that is no colour
    /// gives the field back the colour in use.</summary>
    private void CommitWaterColor(LineEdit edit, string text)
    {
        if (!BodyHexColor.TryParse(text, out uint argb))
        {
            SetStatus(Loc.T("Water color: type a color as #RRGGBB"), true);
            if (GodotObject.IsInstanceValid(edit))
                edit.Text = BodyFieldText.Color(BodyHexColor.Format(_waterRule.Argb ?? 0xFF000000u));
            return;
        }
        argb |= 0xFF000000u;
        // The same colour typed again changes nothing and rebuilds nothing.
        if (_waterRule.Argb == argb) return;
        _waterRule = WaterColorRule.Picked(argb, _waterRule.Tolerance);
        MarkDirty(true);
        RebuildForm();
    }

    /// <summary>A press of the main button or a touch selects; hovering and releases do not.</summary>
    private static bool SelectsBecauseTouched(InputEvent e) =>
        e is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.Left }
        || e is InputEventScreenTouch { Pressed: true };
}
