using Godot;

namespace GarleZa.UI;

/// <summary>
/// Writable flat-box color slots for HUD panels and buttons.
///
/// <para>
/// Background, border and shadow colours are kept as <see cref="UiColor"/> slots
/// and written through to the inherited <c>StyleBoxFlat</c> fields. The slots are
/// seeded from the base box at construction.
/// </para>
/// </summary>
public partial class UiStyleBox : StyleBoxFlat
{
    /// <summary>
    /// The getters return these slots. The inherited StyleBoxFlat fields are the copies that get
    /// painted.
    /// </summary>
    private UiColor _background;
    private UiColor _border;
    private UiColor _shadow;

    public UiStyleBox()
    {
        AntiAliasingSize = 0.6f;

        // Seed the slot from whatever base StyleBoxFlat built, so the two writers
        // of a colour never disagree.
        _background = (UiColor)base.BgColor;
        _border = (UiColor)base.BorderColor;
        _shadow = (UiColor)base.ShadowColor;
    }

    /// <summary>Background fill.</summary>
    public UiColor BgColor
    {
        get => _background;
        set
        {
            _background = value;
            // Slot and field are written together, so the getter and the rendered box always hold
            // the same colour.
            base.BgColor = value;
        }
    }

    /// <summary>Border stroke.</summary>
    public UiColor BorderColor
    {
        get => _border;
        set
        {
            _border = value;
            base.BorderColor = value;
        }
    }

    /// <summary>Drop-shadow colour.</summary>
    public UiColor ShadowColor
    {
        get => _shadow;
        set
        {
            _shadow = value;
            base.ShadowColor = value;
        }
    }

    /// <summary>
    /// Re-reads the slots into the inherited fields, writing only those that changed.
    /// </summary>
    internal void RefreshColors()
    {
        // Read back through the base: the property getters return the slot.
        if (base.BgColor != _background.Value) base.BgColor = _background;
        // Compare against the slot's current Value so only a field that has drifted from its slot
        // is written again. An unchanged field is left alone.
        if (base.BorderColor != _border.Value) base.BorderColor = _border;
        if (base.ShadowColor != _shadow.Value) base.ShadowColor = _shadow;
    }
}
