namespace GarleZa.Core.Rocket.Blueprint;

/// <summary>The four corner insets of a tapered fairing body, metres.</summary>
public readonly record struct FairingTaperInsets(double TopLeft, double TopRight, double BottomLeft, double BottomRight);
