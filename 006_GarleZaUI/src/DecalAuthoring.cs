using System;
using Godot;
using GarleZa.Core.Rocket.Decal;

namespace GarleZa.UI;

/// <summary>What the builder's decal authoring shares: the fonts of text decals, their raster,
/// and the stored form of a drawn picture.</summary>
internal static class DecalAuthoring
{
    /// <summary>The dark edge behind outlined decal text.</summary>
    public static readonly Color TextOutlineColor = new(0f, 0f, 0f, 0.85f);

    /// <summary>Pixels a rasterised text decal's letters are tall.</summary>
    private const int RasterFontSize = 96;

    /// <summary>The font a text decal draws with, by its font key; unknown keys take the default.</summary>
    public static Font TextFont(string id) => DecalTextStyle.NormalizeFont(id) switch
    {
        "inter-medium" => AppTheme.DecalSansMediumFont,
        "space-grotesk" => AppTheme.DecalGroteskFont,
        "space-grotesk-bold" => AppTheme.DecalGroteskBoldFont,
        "jetbrains-mono" => AppTheme.DecalMonoFont,
        _ => AppTheme.DecalSansFont,
    };

    /// <summary>The text font with the style's weight, slant and letter spacing at
    /// <paramref name="size"/> pixels; <paramref name="fallback"/> stands in for an unknown key.</summary>
    public static FontVariation CreateTextFont(string id, bool bold, bool italic, double letterSpacing,
        int size, Font? fallback)
    {
        string key = DecalTextStyle.NormalizeFont(id);
        return new FontVariation
        {
            BaseFont = key == id || fallback == null ? TextFont(key) : fallback,
            VariationEmbolden = bold ? 0.8f : 0f,
            VariationTransform = italic ? new Transform2D(new Vector2(1f, 0f), new Vector2(0.2f, 1f), Vector2.Zero)
                : Transform2D.Identity,
            SpacingGlyph = (int)Math.Round(DecalTextStyle.NormalizeSpacing(letterSpacing) * size),
        };
    }

    /// <summary>Draws <paramref name="text"/> into a transparent picture off screen and hands it to
    /// <paramref name="done"/> once the frame has rendered; null when there is nothing to draw or
    /// the host has left the tree.</summary>
    public static void RasterizeTextAsync(Node host, string text, bool outline, Action<Image> done,
        string font = DecalTextStyle.DefaultFont, bool bold = false, bool italic = false, double letterSpacing = 0)
    {
        if (string.IsNullOrWhiteSpace(text) || !GodotObject.IsInstanceValid(host) || !host.IsInsideTree())
        {
            done(null);
            return;
        }
        FontVariation face = CreateTextFont(font, bold, italic, letterSpacing, RasterFontSize, null);
        var label = new Label { Text = text, HorizontalAlignment = HorizontalAlignment.Center };
        label.AddThemeFontOverride("font", face);
        label.AddThemeFontSizeOverride("font_size", RasterFontSize);
        label.AddThemeColorOverride("font_color", Colors.White);
        label.AddThemeConstantOverride("outline_size", outline ? RasterFontSize / 8 : 0);
        label.AddThemeColorOverride("font_outline_color", TextOutlineColor);
        Vector2 size = label.GetCombinedMinimumSize().Ceil() + new Vector2(RasterFontSize / 4, RasterFontSize / 4);
        label.Position = new Vector2(RasterFontSize / 8, RasterFontSize / 8);
        var viewport = new SubViewport
        {
            TransparentBg = true,
            Size = new Vector2I((int)size.X, (int)size.Y),
            RenderTargetUpdateMode = SubViewport.UpdateMode.Once,
        };
        viewport.AddChild(label);
        host.AddChild(viewport);
        void Grab()
        {
            RenderingServer.FramePostDraw -= Grab;
            Image image = GodotObject.IsInstanceValid(viewport) ? viewport.GetTexture().GetImage() : null;
            if (GodotObject.IsInstanceValid(viewport)) viewport.QueueFree();
            face.Dispose();
            done(image);
        }
        RenderingServer.FramePostDraw += Grab;
    }

    /// <summary>A picture as a custom decal stores it: PNG bytes in base 64.</summary>
    public static string PngBase64(Image image) => Convert.ToBase64String(image.SavePngToBuffer());
}
