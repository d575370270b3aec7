/*
 * Styles an HSlider as a thin ruler track with a solid block thumb. Apply sets a whole-pixel
 * height, builds track and fill boxes from the current deck colours, then installs thumb textures
 * that EnsureTextures shares across all sliders. Those textures are rebuilt only when the deck
 * revision changes, so sliders styled before that change keep the older ones.
 */
using Godot;

namespace GarleZa.UI;

/// <summary>
/// Deck slider: a heavy block thumb on a thin ruler track.
/// </summary>
public static class DeckSliderStyle
{
    // Build the grabber textures once per deck revision and hand the same
    // references to every slider.
    private static int _texturesRevision = -1;
    private static Texture2D _grabber;
    private static Texture2D _grabberHot;

    /// <summary>Apply theme styles to `slider`.</summary>
    public static void Apply(HSlider slider)
    {
        // Mobile uses the touch-minimum height for a 48 px target; other platforms use the
        // deck-scaled 24.
        float g = AppTheme.IsMobile ? AppTheme.TouchMin(new Vector2(0, 48f)).Y : AppTheme.Deck.S(24f);
        // Whole pixels so the block lands crisp.
        slider.CustomMinimumSize = new Vector2(slider.CustomMinimumSize.X, Mathf.Ceil(g));

        // The floor keeps the divisor below above zero even if scaling ever returns zero.
        float line = Mathf.Max(0.01f, AppTheme.S(1f));
        StyleBoxFlat track = UiKit.RoundBox(AppTheme.Deck.Track, Colors.Transparent, 0, 0f, AppTheme.Deck.S(1.5f) / line);
        StyleBoxFlat fill = UiKit.RoundBox(AppTheme.Deck.TapeFill, Colors.Transparent, 0, 0f, AppTheme.Deck.S(1.5f) / line);
        StyleBoxFlat fillHot = UiKit.RoundBox(AppTheme.Deck.Ink, Colors.Transparent, 0, 0f, AppTheme.Deck.S(1.5f) / line);
        UiThemeBinding.AddUiStyleboxOverride(slider, "slider", track);
        UiThemeBinding.AddUiStyleboxOverride(slider, "grabber_area", fill);
        UiThemeBinding.AddUiStyleboxOverride(slider, "grabber_area_highlight", fillHot);
        EnsureTextures();
        slider.AddThemeIconOverride("grabber", _grabber);
        slider.AddThemeIconOverride("grabber_highlight", _grabberHot);
        slider.AddThemeIconOverride("grabber_disabled", _grabber);
    }

    private static void EnsureTextures()
    {
        // Starting at -1 means the first call always builds.
        if (_texturesRevision == AppTheme.Deck.Revision && _grabber != null)
            return;
        _texturesRevision = AppTheme.Deck.Revision;
        _grabber = Block(AppTheme.Deck.Ink);
        _grabberHot = Block(AppTheme.Deck.Cyan);
    }

    private static Texture2D Block(Color face)
    {
        // The 3 by 8 floor leaves at least a 1 by 6 face inside the 1 px border; at scale 1, 4 by
        // 14 gives a 2 by 12 face.
        var w = Mathf.Max(3, Mathf.RoundToInt(AppTheme.Deck.S(4f)));
        var h = Mathf.Max(8, Mathf.RoundToInt(AppTheme.Deck.S(14f)));
        Image img = Image.CreateEmpty(w, h, false, Image.Format.Rgba8);
        Color border = AppTheme.Deck.Scrim;
        // The scrim colour is forced opaque so the border reads solid.
        border.A = 1f;
        img.Fill(border);
        img.FillRect(new Rect2I(1, 1, w - 2, h - 2), face);
        return ImageTexture.CreateFromImage(img);
    }
}
