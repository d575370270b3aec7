/*
 * Defines one enum naming the grab points of a rectangle gizmo, with None meaning no handle.
 */
using Godot;
using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>
/// After None and Rotate, the corners and sides run clockwise, starting at the top-left corner.
/// </summary>
public enum RectGizmoHandle { None, Rotate, TopLeft, Top, TopRight, Right, BottomRight, Bottom, BottomLeft, Left }
