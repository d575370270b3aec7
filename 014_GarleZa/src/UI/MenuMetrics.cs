namespace GarleZa.UI;

/// <summary>Logical spacings of the main menu's screen stack.</summary>
internal static class MenuMetrics
{
    /// <summary>Gap between the rows of a screen shown on the menu page.</summary>
    public const float StackGapStandard = 8f;

    /// <summary>Gap between the rows of the root menu column.</summary>
    public const float StackGapCompact = 4f;
}
