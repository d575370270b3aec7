using System;
using Godot;

namespace GarleZa.UI;

/// <summary>
/// Content body for a "readouts" mode tab. Wide screens lay its children out
/// side-by-side; portrait screens stack them vertically.
/// </summary>
public partial class ReadoutSettingsBody : BoxContainer
{
    public Action? Relayout;

    public override void _Ready()
    {
        AddToGroup("responsive_ui");
        RefreshResponsiveLayout();
    }

    public void RefreshResponsiveLayout()
    {
        Vertical = AppTheme.IsPortrait;
        // Relayout runs after Vertical is set, so it sees the new orientation.
        Relayout?.Invoke();
    }
}
