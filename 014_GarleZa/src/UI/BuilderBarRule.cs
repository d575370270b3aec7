using Godot;

namespace GarleZa.UI;

/// <summary>
/// A thin vertical rule for the builder bar. It joins the responsive_ui group so
/// RefreshResponsiveLayout recomputes its scaled minimum size, and _Draw snaps the rule
/// to a device pixel.
/// </summary>
public partial class BuilderBarRule : Control
{
    private const float BaseHeight = 20f;

    public override void _Ready()
    {
        // The rule never takes mouse input.
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        AddToGroup("responsive_ui");
        UpdateMinimumSize();
    }

    public void RefreshResponsiveLayout()
    {
        UpdateMinimumSize();
    }

    public override Vector2 _GetMinimumSize()
    {
        // The width is rounded up so a scaled one-pixel rule never becomes zero. At scale 1.5 this
        // gives 2 wide and 30 tall.
        return new Vector2(Mathf.Ceil(AppTheme.S(1f)), Mathf.Round(AppTheme.S(BaseHeight)));
    }

    public override void _Draw()
    {
        float o = GetGlobalTransformWithCanvas().Origin.X;
        // The centre is snapped in canvas coordinates, then converted back to local, so the
        // hairline lands on a device pixel.
        float x = AppTheme.Deck.SnapToPixel(o + Size.X * 0.5f) - o;
        DrawRect(new Rect2(x, 0f, AppTheme.Deck.Hairline, Size.Y), AppTheme.Rule);
    }
}
