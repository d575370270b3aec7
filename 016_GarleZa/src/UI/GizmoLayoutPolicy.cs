using System;

namespace GarleZa.UI;

// Pure size->size policy for the overlay gizmo. Dot radius scales down with
// the framed shape (never below MinScale of its resolution-adjusted full
// size); the grab extent is passed through unchanged. Edge handles drop out
// below EdgeHandlesMinPx. Corner handles are always present. Pure of
// rendering state so the fit policy is testable; the overlay applies it.
public readonly record struct GizmoLayout(float DotRadius, float GrabPx, bool ShowEdges);

public static class GizmoLayoutPolicy
{
    // Extent at which the gizmo reaches its full baseline size. The frame's
    // minimum side is the binding one.
    private const float FullSizePx  = 80f;
    // Below this minimum side the side-midpoint handles are hidden.
    private const float EdgeHandlesMinPx = 40f;
    // The gizmo keeps this fraction of its full size no matter how small the
    // frame gets, so the handles stay graspable.
    private const float MinScale    = 0.4f;

    public static GizmoLayout LayoutFor(float minSidePx, float dotRadius, float grabPx, float uiScale)
    {
        // At uiScale 1 a 60px side gives 0.75, while 20px gives 0.25 and is raised to 0.4.
        float scale = Math.Clamp(minSidePx / (FullSizePx * uiScale), MinScale, 1f);
        // Edges stay shown at exactly the threshold, and also when minSidePx is NaN, since the
        // negated comparison is then true.
        bool showEdges = !(minSidePx < EdgeHandlesMinPx * uiScale);
        // Only the dot shrinks; grabPx is returned unchanged.
        return new GizmoLayout(dotRadius * scale, grabPx, showEdges);
    }
}
