/*
 * Holds one glow's place and radius in light-years, its opacity and its color.
 */
using GarleZa.Core.Maths;

namespace GarleZa.Core.Galaxy;

public readonly record struct UniverseGlow(
    Vec2D PositionLightYears,
    double RadiusLightYears,
    float Alpha,
    UniverseColor Color);
