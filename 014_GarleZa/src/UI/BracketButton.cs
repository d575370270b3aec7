using Godot;

namespace GarleZa.UI;

/// <summary>
/// Flat text button without keyboard focus that clips its text and draws its background
/// through the shared keycap chrome. <see cref="ChromeVariant"/> picks the cap the chrome
/// draws; the hover and press looks can be forced for previews.
/// </summary>
public partial class BracketButton : Button
{
    private KeycapBg _bg;
    private bool _devForceHovered;
    private bool _devForcePressed;

    /// <summary>
    /// The cap the button chrome draws. Read once in _Ready, so set it before the button
    /// enters the tree.
    /// </summary>
    public KeycapChrome.Variant ChromeVariant { get; set; }

    public BracketButton()
    {
        // Clicking this button never moves keyboard focus to it.
        FocusMode = FocusModeEnum.None;
        Flat = true;
        ClipText = true;
    }

    /// <summary>
    /// Force the hover and press looks. Applied to the chrome at once when it exists,
    /// otherwise when the chrome is attached in _Ready.
    /// </summary>
    public bool DevForceHovered
    {
        // The flag is kept so _Ready can apply it later. Before _Ready the chrome is null and only
        // the flag is stored.
        set { _devForceHovered = value; _bg?.SetHover(value ? 1f : 0f); }
    }

    public bool DevForcePressed
    {
        set { _devForcePressed = value; _bg?.SetPress(value ? 1f : 0f); }
    }

    public override void _Ready()
    {
        // ChromeVariant is read only here, so changing it later does not change the drawn cap.
        _bg = Keycap.Attach(this, ChromeVariant);
        _bg.SetHover(_devForceHovered ? 1f : 0f);
        _bg.SetPress(_devForcePressed ? 1f : 0f);
    }
}
