using GarleZa.Engine;

namespace GarleZa.UI;

/// <summary>Studio-only hooks for the plume preview: fixed timing while shaping, full eruption on demand.</summary>
internal static class BodyStudioPlumePreviewHooks
{
    /// <summary>Preview can force every vent to erupt.</summary>
    public static bool CanShowAllErupting => true;

    public static void Apply(PlanetVisual planet, double previewSeconds, bool allErupting)
    {
        PlanetVisualController controller = planet.Controller;
        // A fixed plume clock keeps the preview steady while shaping.
        controller.PlumeClockOverride = previewSeconds;
        // This makes every vent erupt regardless of its own timing.
        controller.PlumePreviewAllActive = allErupting;
    }
}
