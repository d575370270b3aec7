/*
 * Declares an interface for an optional local draw rectangle, and the layered part kinds.
 */
using Godot;

namespace GarleZa.Engine;

internal interface IPlanetLayerDrawRect
{
    bool TryGetLocalDrawRect(out Rect2 rect);
}

public enum LayeredPartKind
{
    EngineGimbal,
    WheelSpin,
    ControlSurface,
    PropellerSpin,
}
