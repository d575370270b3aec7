namespace GarleZa.Core.Hud;

/// <summary>The severity colour an event row is drawn in. Nominal and Caution are what the classic scripted demo
/// pinned to the nominal green and caution orange today; Info and Warning extend the same palette. One set,
/// not one per layout.</summary>
public enum HudEventTone : byte
{
    /// <summary>
    /// Info is zero, so an unset tone reads as Info, not Nominal.
    /// </summary>
    Info = 0,
    Nominal = 1,
    Caution = 2,
    Warning = 3,
}
