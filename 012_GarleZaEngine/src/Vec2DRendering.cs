using Godot;
using GarleZa.Core.Maths;

namespace GarleZa.Engine;

/// <summary>Hands the simulation's double-precision vectors to Godot's float drawing types.</summary>
public static class Vec2DRendering
{
    public static Vector2 ToGodot(Vec2D v) => new((float)v.X, (float)v.Y);
}
