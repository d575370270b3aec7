/*
 * Two byte-backed enums for touch hits, with Stop and Node as zero defaults.
 */
using System.Numerics;
using RF = GarleZa;

namespace GarleZa.UI;

internal enum TouchHitFilter : byte
{
    Stop,
    Pass,
    Ignore
}

internal enum TouchHitKind : byte
{
    Node,
    CanvasItem,
    Control,
    CanvasLayer,
    Viewport
}
