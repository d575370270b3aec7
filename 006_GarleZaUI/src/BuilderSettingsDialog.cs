using Godot;
using static GarleZa.Loc;

namespace GarleZa.UI;

/// <summary>Small editor configuration window opened from the editor menu.
/// Tapping the backdrop closes it.</summary>
public static class BuilderSettingsDialog
{
    public static UiModal Open(Node parent)
    {
        // Unlike the docked calibration and staging windows, this one opens through the blocking
        // modal path.
        var modal = UiModal.Open(parent, T("BUILDER SETTINGS"), 560, true);
        modal.CloseOnBackdropTap = true;
        return modal;
    }
}
