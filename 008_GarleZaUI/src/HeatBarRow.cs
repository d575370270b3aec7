using Godot;

namespace GarleZa.UI;

/// <summary>A two-line row: name + bare temperature, then a full-width
/// temperature bar underneath. The temperature is written without °C (the
/// default unit, same convention as all HUD values). `DeckStyle` switches to
/// the shared deck bar language (<see cref="Hud.DeckBar"/>).</summary>
public partial class HeatBarRow : Control
{
    private string _name = "";
    private string _temperature = "";
    private float _fillFraction;
    private UiColor _fillColor = AppTheme.GaugeFuel;
    /// <summary>
    /// NaN never equals any number, so the first SetHeat always redraws.
    /// </summary>
    private float _lastDrawnFill = float.NaN;
    private Color _lastDrawnColor;

    public bool DeckStyle;

    internal const float BarHeight = 14;
    private const float TextPadX = 6;
    private const float NameTempGapX = 8;
    private const float NameFadePx = 14;
    private const float TrackAlpha = 0.9f;
    private static readonly Color GradedTrack = AppTheme.WithA(AppTheme.GaugeTrack.Dark, TrackAlpha);
    private static readonly UiColor TextShadow = AppTheme.WithA(AppTheme.GaugeInk, 0.85f);
    private static readonly UiColor TextColor = AppTheme.GaugeText;

    // Deck-mode fixed column geometry.
    private const float DeckLabelWidth = 76;
    private const float DeckValueWidth = 52;

    public override void _Ready()
    {
        // Lets clicks pass through to the controls beneath this row.
        MouseFilter = MouseFilterEnum.Ignore;
        // DeckStyle is read here, so setting it after _Ready changes the height only at the next
        // RefreshResponsiveLayout.
        CustomMinimumSize = new Vector2(0, RowHeight());
        // The bar spans the full width, so a resize must repaint it.
        Resized += QueueRedraw;
    }

    // Uncapped: with the stretch-mode viewport the window size is the
    // numeric-DPI signal, and the shared bar scales with the UI numeric step.
    private float RowHeight() =>
        DeckStyle ? Mathf.Ceil(Hud.DeckBar.RowHeight()) : AppTheme.S(BarHeight);

    /// <summary>Recompute after the window size changed (numeric DPI).</summary>
    public void RefreshResponsiveLayout()
    {
        CustomMinimumSize = new Vector2(0, RowHeight());
        QueueRedraw();
    }

    public void SetHeat(string name, string temperature, double fraction, UiColor fillColor)
    {
        var labelChanged = name != _name || temperature != _temperature;
        _name = name;
        _temperature = temperature;
        // Out-of-range input, e.g. 1.3, fills the bar completely.
        _fillFraction = (float)System.Math.Clamp(fraction, 0, 1);
        _fillColor = fillColor;
        // Rounds to hundredths, e.g. 0.456 becomes 0.46, so fill changes under one percent of the
        // bar compare equal.
        var rounded = Mathf.Round(_fillFraction * 100f) / 100f;
        if (labelChanged || rounded != _lastDrawnFill || fillColor != _lastDrawnColor)
        {
            QueueRedraw();
        }
    }
}
