using Godot;
using static GarleZa.Loc;

namespace GarleZa.UI;

/// <summary>Multi-stage assignment window — the stage selector in the top
/// bar opens this, and the editor stage is switched inside it.</summary>
public static class BuilderStagingDialog
{
    public const float LandscapePhoneWidth = 300f;

    public static UiModal Open(Node parent, StagingEditorPanel editor)
    {
        bool mobile = AppTheme.IsMobile;
        // Phones get a width of 220, narrower than the calibration window's 248. Both use the same
        // right-edge placements and stay non-blocking.
        var modal = UiModal.OpenNonBlocking(parent, T("STAGING"),
            width: mobile ? 220 : 276,
            showClose: true,
            placement: UiModal.Placement.Right);
        modal.UseCompactHeaderSpacing();
        modal.Content.AddChild(editor);
        modal.EnableHeaderDrag();
        return modal;
    }
}
