namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>
/// The four taper insets of one tank part.
/// </summary>
/// <param name="TopLeft">Top-left corner inset in metres.</param>
/// <param name="TopRight">Top-right corner inset in metres.</param>
/// <param name="BottomLeft">Bottom-left corner inset in metres.</param>
/// <param name="BottomRight">Bottom-right corner inset in metres.</param>
public readonly record struct TankTaperInsets(
	double TopLeft, double TopRight, double BottomLeft, double BottomRight);
