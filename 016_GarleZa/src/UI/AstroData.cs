/*
 * Three enums, ShineStyle, ShineAxis and PreciseTransformKind, each with implicit values starting
 * at zero.
 */
using System.Numerics;

namespace GarleZa.UI;

internal enum ShineStyle
{
    Round,
    Panel,
    Dome
}

internal enum ShineAxis
{
    Standing,
    Lying
}

internal enum PreciseTransformKind
{
    RotateClockwise,
    RotateCounterClockwise,
    FlipHorizontal,
    FlipVertical
}
