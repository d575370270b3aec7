namespace GarleZa.UI.Hud;

/// <summary>One HUD sheet's rectangle, its open-button column and the edge it opens from, in
/// design units.</summary>
public readonly record struct HudSheetRegion(
    float Left, float Right, float Bottom, float Top, bool HandleAtRight,
    float KeepClearY = 0f, float ClosedHandleBottom = 0f, bool DropDown = false);
