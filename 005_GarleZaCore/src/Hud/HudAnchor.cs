namespace GarleZa.Core.Hud;

/// <summary>Where something sits in the viewport. A region's memorial anchor is where it returns when it
/// closes, and where it comes back up the next time it opens.</summary>
public enum HudAnchor
{
    /// <summary>
    /// Numbered row by row across a three-by-three grid, starting at the top left.
    /// </summary>
    TopLeft = 0,
    Top = 1,
    TopRight = 2,
    Left = 3,
    Center = 4,
    Right = 5,
    BottomLeft = 6,
    Bottom = 7,
    BottomRight = 8,
}
