using Godot;
using static GarleZa.Loc;

namespace GarleZa.UI;

/// <summary>
/// SAS calibration presented as a non-blocking docked window. The calibration
/// panel itself is otherwise unchanged.
/// </summary>
public static class BuilderSasCalibrationDialog
{
    public static UiModal Open(Node parent, SasCalibrationPanel panel)
    {
        bool mobile = AppTheme.IsMobile;
        // Opens non-blocking so the editor stays usable while calibrating. Phones dock it at the
        // right edge in landscape, and desktops use the right side panel.
        var modal = UiModal.OpenNonBlocking(parent, T("CALIBRATE SAS"),
            width: mobile ? 248 : 272,
            showClose: true,
            placement: UiModal.Placement.Right);
        modal.UseCompactHeaderSpacing();
        modal.Content.AddChild(panel);
        modal.EnableHeaderDrag();
        return modal;
    }
}
