namespace GarleZa.Core.Hud;

/// <summary>Which corner of the viewport a region keeps the distance from, so resizing grows it away from
/// the anchor. A region anchored at the left grows rightwards and does not move.</summary>
[System.Flags]
public enum HudResizeEdges
{
    /// <summary>
    /// Powers of two so edges combine; for example, Left | Top is 5.
    /// </summary>
    None = 0,
    Left = 1,
    Right = 2,
    Top = 4,
    Bottom = 8,
}
