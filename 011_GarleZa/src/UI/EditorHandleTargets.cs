/*
 * Supplies the pointer distance within which editor handles can be grabbed. It is scaled by the UI
 * scale and the user's clamped grab-area setting, with a larger base radius for touch or mobile.
 * PickArcEnd uses that radius to choose between an arc's two ends and its centre, and SettingRow
 * builds the slider that edits and saves the setting.
 */
using Godot;
using GarleZa.Persistence;

namespace GarleZa.UI;

/// <summary>Shared grab radii for editor handles, scaled by the user's grab-area setting.</summary>
public static class EditorHandleTargets
{
    private const float MouseRadius = 16f;
    private const float TouchRadius = 28f;

    /// <summary>
    /// With no frontend host the setting falls back to 1.0; e.g. a mouse with a setting of 1.5
    /// gives AppTheme.S(24).
    /// </summary>
    public static float Radius(bool touch = false) =>
        AppTheme.S((touch || AppTheme.IsMobile ? TouchRadius : MouseRadius)
            * (float)UserSettings.ClampEditorHandleGrabScale(FrontendHost.Current?.Settings.EditorHandleGrabScale ?? 1.0));

    /// <summary>Arc end nearest a pointer: -1 for the start, 1 for the end, 0 when the centre is closer or
    /// no visible end is within the grab radius.</summary>
    internal static int PickArcEnd(Vector2 pointer, Vector2 start, Vector2 end, Vector2 center,
        Rect2 visible, bool touch)
    {
        // Distances are compared squared. The centre is the first candidate, capped at the grab
        // radius, so an end must be nearer than both. The end check runs against the updated best,
        // so it wins only when strictly nearer than the start.
        float radius = Radius(touch), best = Mathf.Min(radius * radius, pointer.DistanceSquaredTo(center));
        int index = 0;
        if (visible.HasPoint(start) && pointer.DistanceSquaredTo(start) < best)
        {
            best = pointer.DistanceSquaredTo(start);
            index = -1;
        }
        if (visible.HasPoint(end) && pointer.DistanceSquaredTo(end) < best)
            index = 1;
        return index;
    }

    public static Control SettingRow()
    {
        var row = UiKit.RangedSliderRow(
            Loc.T("Handle grab area"),
            FrontendHost.Current?.Settings.EditorHandleGrabScale ?? 1.0,
            0.75, 2.0,
            value => { if (FrontendHost.Current is { } host) host.Settings.EditorHandleGrabScale = UserSettings.ClampEditorHandleGrabScale(value); },
            0.05,
            null,
            null,
            null,
            null,
            0.0,
            value =>
            {
                if (FrontendHost.Current is { } host)
                {
                    host.Settings.EditorHandleGrabScale = UserSettings.ClampEditorHandleGrabScale(value);
                    host.SaveSettings();
                }
            });
        row.Name = "HandleGrabArea";
        row.TooltipText = Loc.T("The invisible area around resize, rotate and point handles in the builder and editors. Larger areas are easier to grab.");
        var slider = row.GetNodeOrNull<ScrollFriendlySlider>("Controls/Slider");
        if (slider is not null)
        {
            // The setting is saved when a gesture or drag ends, not on every value change during
            // the drag.
            slider.GestureEnded += () => FrontendHost.Current?.SaveSettings();
            slider.DragEnded += _ => FrontendHost.Current?.SaveSettings();
        }
        return row;
    }
}
