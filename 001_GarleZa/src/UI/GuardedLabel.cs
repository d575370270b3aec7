using Godot;

namespace GarleZa.UI;

/// <summary>
/// A label that remembers what it last rendered and only touches the scene
/// tree when something actually differs.
///
/// Assigning Label.Text unconditionally every frame makes the engine
/// re-shape and re-measure the string whether or not it changed, so a HUD
/// redrawn from a poll loop pays that cost every frame. Every comparison
/// here is a cheap read; the change itself is the expensive part.
/// </summary>
public sealed class GuardedLabel
{
    static readonly StringName FontColorName = "font_color";

    public readonly Label Label;
    string _text;
    bool   _visible;
    /// <summary>
    /// Starts null, so the first SetFontColor call always applies an override.
    /// </summary>
    UiColor? _fontColor;

    public GuardedLabel(Label label)
    {
        Label    = label;
        // Seeded from the label's current state, so a first call repeating that state writes
        // nothing.
        _text    = label.Text;
        _visible = label.Visible;
    }

    /// <summary>Sets the text only when it differs from what was last set:
    /// a string that has not moved is not measured, shaped, or queued for
    /// redraw.</summary>
    public void SetText(string value)
    {
        // The cache only sees writes made here, so changing Label.Text directly leaves it stale
        // and may suppress a later update.
        if (value == _text) return;
        _text       = value;
        Label.Text  = value;
    }

    /// <summary>Sets visibility only when it differs, so a poll loop makes
    /// no tree writes while nothing changed.</summary>
    public void SetVisible(bool value)
    {
        if (value == _visible) return;
        _visible         = value;
        Label.Visible    = value;
    }

    /// <summary>Recolours the label only when the colour differs from the
    /// last one applied, sparing the theme override call on steady
    /// frames.</summary>
    public void SetFontColor(UiColor value)
    {
        if (_fontColor == value) return;
        _fontColor = value;
        UiThemeBinding.AddUiColorOverride(Label, FontColorName, value);
    }
}
