using GarleZa.Core.Maths;

namespace GarleZa.Core.Navigation.Manual;

/// <summary>
/// One bounding chord of a Lambert search, with both legs measured about the same focus.
/// </summary>
public readonly record struct LambertArc(Vec2D Departure, Vec2D Arrival);
