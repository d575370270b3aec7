namespace GarleZa.Core.Maths;

/// <summary>
/// Refit policy for canvases: refit when the viewport pixel size changes, or when the
/// derived column height differs by more than 0.01 from its last applied height.
/// </summary>
public static class CanvasRefitPolicy
{
    private const float HeightTolerance = 0.01f;

    public static bool ShouldRefit(
        float viewportWidth, float viewportHeight, float columnHeight,
        float lastViewportWidth, float lastViewportHeight, float lastColumnHeight)
    {
        // Viewport size is compared exactly; column height refits only on drift above 0.01.
        return viewportWidth != lastViewportWidth
            || viewportHeight != lastViewportHeight
            || MathF.Abs(columnHeight - lastColumnHeight) > HeightTolerance;
    }
}
