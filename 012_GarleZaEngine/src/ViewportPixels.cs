using Godot;

namespace GarleZa.Engine;

// `GetVisibleRect().Size` is LOGICAL (base) pixels. The presented size is logical × stretch scale.
internal static class ViewportPixels
{
    /// <summary>
    /// E.g. a 640×360 base rect at stretch scale 2 gives 1280×720.
    /// </summary>
    internal static Vector2 Size(Viewport viewport) =>
        viewport.GetVisibleRect().Size * viewport.GetStretchTransform().Scale;
}
