namespace GarleZa.UI.Hud;

/// <summary>Which column a panel sits in.</summary>
public enum HudColumn
{
    /// <summary>
    /// Left is value zero, so an unset HudColumn field means Left.
    /// </summary>
    Left,
    Right,
}
