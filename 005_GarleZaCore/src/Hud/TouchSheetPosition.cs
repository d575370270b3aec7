namespace GarleZa.Core.Hud;

/// <summary>Offset and size of a dragged touch sheet.</summary>
public sealed record class TouchSheetPosition(double OffsetX, double OffsetY, double Width = 0, double Height = 0);
