using Godot;
using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>
/// A huge part's placed geometry in the view: the <see cref="PartScreenBasis"/> its transform produces, plus
/// the screen rect it occupies — together the live-versus-raster decision and the raster's extent. Passed as a unit
/// to <see cref="BlueprintPartPainter.PaintBody"/>; null there leaves every path byte-identical.
/// </summary>
public readonly record struct HugePartView(PartScreenBasis Basis, Rect2 Visible);
